/*
 * Wrapped text of a FAQ answer: FaqMarkdownRenderer fills it from Markdown with the theme's
 * TextPrimary and FaqLink brushes, again whenever the text or the theme changes. A click on a link
 * runs LinkCommand with the link as an address: "t.me/name" and bare hosts get https://, e-mail
 * addresses mailto:.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using TalriRia.Services;

namespace TalriRia.Controls;

public class FaqAnswerText : TextBlock
{
    public static readonly StyledProperty<string?> MarkdownProperty =
        AvaloniaProperty.Register<FaqAnswerText, string?>(nameof(Markdown));

    public static readonly StyledProperty<ICommand?> LinkCommandProperty =
        AvaloniaProperty.Register<FaqAnswerText, ICommand?>(nameof(LinkCommand));

    public FaqAnswerText()
    {
        TextWrapping = TextWrapping.Wrap;
        Inlines = new InlineCollection();
        ActualThemeVariantChanged += (_, _) => Render();
    }

    // Styles written for TextBlock apply to this control as well.
    protected override Type StyleKeyOverride => typeof(TextBlock);

    public string? Markdown
    {
        get => GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    public ICommand? LinkCommand
    {
        get => GetValue(LinkCommandProperty);
        set => SetValue(LinkCommandProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == MarkdownProperty) Render();
    }

    private void Render() =>
        FaqMarkdownRenderer.Render(this, Markdown ?? "", Brush("TextPrimary"), Brush("FaqLink"), OnLinkClicked);

    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : Foreground ?? Brushes.Gray;

    private void OnLinkClicked(string link)
    {
        var address = link.Contains("://") ? link : link.Contains('@') ? "mailto:" + link : "https://" + link;
        if (LinkCommand?.CanExecute(address) == true) LinkCommand.Execute(address);
    }
}
