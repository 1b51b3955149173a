/*
 * Builds in code the cancel-subscription confirmation overlay for the main window. Every part is
 * bound by name to the window's data context: the open flag, the texts, two commands and the
 * in-progress flag. IsUnsubscribeConfirmOpen drives the overlay's visibility and the card's
 * "shown" class. IsUnsubscribing disables both buttons and swaps the confirm label for a spinner.
 * BindResource supplies the brushes and LookupAppFont the fonts, and the detached tree that comes
 * back only picks up its data context once the caller places it in the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using TalriRia.Controls;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    // Full-window overlay asking the user to confirm cancelling the subscription.
    private Border BuildUnsubscribeOverlay()
    {
        // Setting any Background, even a see-through one, makes the border hit-testable, so
        // presses outside the card land here instead of reaching the app underneath.
        var overlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Focusable = true,
        };
        overlay.Bind(IsVisibleProperty, new Binding("IsUnsubscribeConfirmOpen"));
        // The handler is registered for Direct and Bubble routes, so it sees presses raised on the
        // overlay itself and presses bubbling up from anything inside it.
        overlay.AddHandler(PointerPressedEvent, OnUnsubscribeOverlayClick,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var avatar = new AvatarImage
        {
            Size = 48,
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var title = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            FontFamily = LookupAppFont(),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 12, 0, 8),
        };
        // Title and message are set only through bindings, so they stay empty until the data
        // context supplies them.
        title.Bind(TextBlock.TextProperty, new Binding("UnsubscribeTitle"));
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimary");

        var message = new TextBlock
        {
            FontSize = 14,
            FontFamily = LookupAppFont(),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            LineHeight = 19,
            Margin = new Thickness(0, 0, 0, 16),
        };
        BindResource(message, TextBlock.ForegroundProperty, "TextSecondary");
        message.Bind(TextBlock.TextProperty, new Binding("UnsubscribeMessage"));

        // Keep-subscription button.
        var cancelText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        cancelText.Bind(TextBlock.TextProperty, new Binding("UnsubscribeCancelText"));

        var cancelButton = new Button
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            FontFamily = LookupAppFont(),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 46,
            Content = cancelText,
        };
        BindResource(cancelButton, Button.BackgroundProperty, "BtnPrimaryBg");
        BindResource(cancelButton, Button.ForegroundProperty, "BtnPrimaryFg");
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelUnsubscribeCommand"));
        // The "!" prefix negates the bound flag, so the button is enabled only while no
        // cancellation request is running.
        cancelButton.Bind(IsEnabledProperty, new Binding("!IsUnsubscribing"));

        // Destructive confirm button; shows a spinner while the request runs.
        var confirmText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        confirmText.Bind(TextBlock.TextProperty, new Binding("UnsubscribeConfirmText"));
        // Label and spinner bind the same flag with opposite sense, so exactly one of them is
        // visible in the shared Panel at any time.
        confirmText.Bind(IsVisibleProperty, new Binding("!IsUnsubscribing"));

        var spinner = new MacSpinner
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(Colors.White),
        };
        // The spinner is bound to spin only while it is visible, so it is not left animating while
        // hidden.
        spinner.Bind(MacSpinner.IsSpinningProperty, new Binding("IsUnsubscribing"));
        spinner.Bind(IsVisibleProperty, new Binding("IsUnsubscribing"));

        // A Panel stacks its children in the same cell, letting label and spinner occupy one spot
        // without changing the button's size.
        var confirmContent = new Panel();
        confirmContent.Children.Add(confirmText);
        confirmContent.Children.Add(spinner);

        var confirmButton = new Button
        {
            Foreground = new ImmutableSolidColorBrush(Colors.White),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            FontFamily = LookupAppFont(),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 46,
            Content = confirmContent,
        };
        confirmButton.Classes.Add("unsubConfirm");
        BindResource(confirmButton, Button.BackgroundProperty, "Destructive");
        confirmButton.Bind(IsEnabledProperty, new Binding("!IsUnsubscribing"));
        confirmButton.Bind(Button.CommandProperty, new Binding("ConfirmUnsubscribeCommand"));

        // Keep the red fill while the button is disabled during the request.
        var disabledStyle = new Style(x => x.OfType<Button>().Class("unsubConfirm").Class(":disabled")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        // The selector reaches into the button's template for the content presenter named
        // PART_ContentPresenter, which is what the disabled state paints. The style sits in this
        // button's own Styles, so no other button is affected.
        disabledStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty,
            new ImmutableSolidColorBrush(0xFFCC0000u)));
        confirmButton.Styles.Add(disabledStyle);

        var buttons = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(confirmButton);

        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        content.Children.Add(avatar);
        content.Children.Add(title);
        content.Children.Add(message);
        content.Children.Add(buttons);

        var cardGrid = new Grid();
        cardGrid.Children.Add(content);

        var card = new Border
        {
            BoxShadow = BoxShadows.Parse("0 12 24 0 #40000000"),
            Width = 306,
            CornerRadius = new CornerRadius(28),
            Padding = new Thickness(26),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = cardGrid,
        };
        card.Classes.Add("dlgCard");
        // The "shown" class is added and removed as the open flag changes, so styles keyed on
        // dlgCard.shown can react when the dialog opens.
        card.BindClass("shown", new Binding("IsUnsubscribeConfirmOpen"), null);
        BindResource(card, Border.BackgroundProperty, "DialogBg");
        // Presses on the card go to their own handler before bubbling further, keeping clicks
        // inside the card distinct from clicks on the backdrop.
        card.AddHandler(PointerPressedEvent, OnDialogClick,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The card is laid out on a fixed-size canvas of CanvasSize.XamlW by XamlH. The uniform
        // Viewbox then scales that canvas up or down to the window while keeping its proportions.
        var canvas = new Grid
        {
            Width = CanvasSize.XamlW,
            Height = CanvasSize.XamlH,
        };
        canvas.Children.Add(card);

        overlay.Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            Child = canvas,
        };
        return overlay;
    }

    /// <summary>
    /// The resource lookup walks up from the window to the application resources. If the key is
    /// missing or does not hold a FontFamily, the font falls back to FontFamily.Default.
    /// </summary>
    private FontFamily LookupAppFont() =>
        this.FindResource("AppFont") as FontFamily ?? FontFamily.Default;

    /// <summary>
    /// A dynamic resource binding re-reads the key whenever the resource changes, so brushes follow
    /// theme switches without rebuilding the overlay.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));
}
