using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalriRia.Views;

/// <summary>
/// The proactive message that the view model's JalrariaMessageCenter holds (title, text and OK),
/// built like the window's error dialog; OK shows the next queued message, if any.
/// </summary>
public partial class MainWindow
{
    private Control BuildMessageDialog()
    {
        var title = new TextBlock { FontSize = 17, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("MessageDialogTitle"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));

        var message = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding("MessageDialogText"));
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TextSecondary"));

        var ok = new Button { Content = "OK", HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("macPrimary");
        ok.Bind(Button.CommandProperty, new Binding("DismissMessageCommand"));

        return DialogOverlay("IsMessageDialogVisible", new StackPanel { Spacing = 10, Children = { title, message, ok } });
    }

    /// <summary>A centred dialog card over the scrim, shown while the view model's <paramref name="visibleWhen"/> is true.</summary>
    private Panel DialogOverlay(string visibleWhen, Control content, EventHandler<PointerPressedEventArgs>? scrimPressed = null)
    {
        var overlay = new Panel();
        overlay.Bind(IsVisibleProperty, new Binding(visibleWhen));

        var scrim = new Border();
        scrim.Bind(Border.BackgroundProperty, scrim.GetResourceObservable("BgOverlay"));
        if (scrimPressed != null) scrim.PointerPressed += scrimPressed;
        overlay.Children.Add(scrim);

        var card = new Border
        {
            Margin = new Thickness(32),
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(20),
            Child = content
        };
        card.Classes.Add("dlgCard");
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("DialogBg"));
        card.PointerPressed += OnDialogClick;
        overlay.Children.Add(card);
        return overlay;
    }
}
