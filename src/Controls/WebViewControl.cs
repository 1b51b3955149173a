/*
 * The embedded web page of the payment page, the web modal and the server-page window. This build
 * has no web engine, so the control takes the code's own fallback: each new Url is opened in the
 * system browser and the control shows a short note with the address. A `dismiss://` address is
 * the payment provider's "finished" signal and raises PaymentCompleted instead. ContentReady is
 * raised once the browser has been started, LoadingFailed (with the error text) when it could not
 * be. A server-page window (PageHooks set) whose host gives it no Url right after attaching is
 * told that its web view failed.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using TalriRia.Services;
using TalriRia.ViewModels;

namespace TalriRia.Controls;

public class WebViewControl : UserControl
{
    public static readonly StyledProperty<string?> UrlProperty =
        AvaloniaProperty.Register<WebViewControl, string?>(nameof(Url));

    /// <summary>The colour the host paints behind the page.</summary>
    public static readonly StyledProperty<IBrush?> PageBackgroundProperty =
        AvaloniaProperty.Register<WebViewControl, IBrush?>(nameof(PageBackground));

    private readonly TextBlock _note;
    private string? _openedUrl;

    public event EventHandler? PaymentCompleted;
    public event EventHandler? ContentReady;
    /// <summary>Back pressed with no page history left; never raised without a web engine.</summary>
    public event EventHandler? BackExitRequested;
    public event EventHandler<string>? LoadingFailed;

    public WebViewControl()
    {
        _note = new TextBlock
        {
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
        };
        _note.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        Content = _note;
    }

    public string? Url
    {
        get => GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public IBrush? PageBackground
    {
        get => GetValue(PageBackgroundProperty);
        set => SetValue(PageBackgroundProperty, value);
    }

    /// <summary>The server-page window's callbacks.</summary>
    public PageWebHooks? PageHooks { get; set; }

    /// <summary>Goes one page back in the page's history; there is none here.</summary>
    public bool TryGoBack() => false;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == UrlProperty && VisualRoot is not null) Open();
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Open();
        // Posted, so the host finishes attaching this control (and may give it the page's Url)
        // before it hears of the failure.
        if (PageHooks is { } hooks)
            Dispatcher.UIThread.Post(() => { if (string.IsNullOrEmpty(Url)) hooks.WebViewFailed(); });
    }

    /// <summary>Opens the current Url once; re-attaching or setting the same Url again does nothing.</summary>
    private void Open()
    {
        var url = Url;
        if (string.IsNullOrEmpty(url))
        {
            _openedUrl = null;
            _note.Text = null;
            return;
        }
        if (url == _openedUrl) return;
        _openedUrl = url;

        if (url.StartsWith("dismiss://", StringComparison.OrdinalIgnoreCase))
        {
            PaymentCompleted?.Invoke(this, EventArgs.Empty);
            return;
        }

        _note.Text = "Страница открыта в браузере:\n" + url;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("WebViewControl", $"browser open failed: {ex.Message}");
            _note.Text = "Не удалось открыть страницу:\n" + url;
            LoadingFailed?.Invoke(this, ex.Message);
            return;
        }
        ContentReady?.Invoke(this, EventArgs.Empty);
    }
}
