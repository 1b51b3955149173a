/*
 * Builds the quit-confirmation overlay for the main window entirely in code and returns its outer
 * Border. The tree runs from that full-area Border through a Viewbox and a fixed-size Grid to a
 * centred card with an icon, four text lines and two buttons. Visibility, the card's "shown" class
 * and both button commands bind by path against the inherited DataContext, so nothing here stores
 * state. Pointer presses on the background and on the card go to OnOverlayClick and OnDialogClick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TalriRia.Controls;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Оверлей подтверждения выхода из приложения при подключённом VPN.
    /// </summary>
    private Border BuildExitConfirmOverlay()
    {
        // Read once while the tree is built; if "AppFont" is missing or not a FontFamily, the
        // platform default font is used instead.
        var appFont = this.FindResource("AppFont") as FontFamily ?? FontFamily.Default;
        var accent = new ImmutableSolidColorBrush(0xFFFF3B30u);

        // ── Затемнённая подложка ──────────────────────────────────────────────
        var overlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };
        // Visibility follows IsExitDialogVisible on the DataContext, so the overlay is created once
        // and only shown or hidden afterwards.
        overlay.Bind(IsVisibleProperty, new Binding("IsExitDialogVisible"));
        // The background is a brush rather than null, so the whole overlay area takes hits, not
        // just its children. Direct plus Bubble means presses on any descendant also arrive here,
        // not only presses on the bare background.
        overlay.AddHandler(PointerPressedEvent,
            new EventHandler<PointerPressedEventArgs>(OnOverlayClick),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Scales the fixed design canvas uniformly to the window, so every size below is in canvas
        // units, not pixels.
        var viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
        };
        overlay.Child = viewbox;

        // Fixed at CanvasSize.XamlW by CanvasSize.XamlH, which gives the Viewbox a constant size
        // to scale from.
        var canvasGrid = new Grid
        {
            Width = CanvasSize.XamlW,
            Height = CanvasSize.XamlH,
        };
        viewbox.Child = canvasGrid;

        // ── Карточка диалога ──────────────────────────────────────────────────
        var card = new Border
        {
            BoxShadow = BoxShadows.Parse("0 12 24 0 #40000000"),
            CornerRadius = new CornerRadius(28),
            Padding = new Thickness(26),
            Width = 306,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        card.Classes.Add("dlgCard");
        // The "shown" class is added while IsExitDialogVisible is true and removed when it is false,
        // alongside the overlay's own visibility.
        card.BindClass("shown", new Binding("IsExitDialogVisible"), null);
        // A dynamic resource, so the card background follows later changes to "DialogBg"; the same
        // holds for the other DynamicResourceExtension bindings below.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("DialogBg"));
        // A press on the card reaches OnDialogClick first and then bubbles up to the overlay; that
        // handler was added without handledEventsToo, so it skips presses already marked handled.
        card.AddHandler(PointerPressedEvent,
            new EventHandler<PointerPressedEventArgs>(OnDialogClick),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        canvasGrid.Children.Add(card);

        var cardGrid = new Grid();
        card.Child = cardGrid;

        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        cardGrid.Children.Add(content);

        // ── Иконка (крестик в круге) ──────────────────────────────────────────
        var iconHost = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 24),
        };
        content.Children.Add(iconHost);

        var iconBox = new Viewbox
        {
            Width = 46,
            Height = 46,
        };
        iconHost.Child = iconBox;

        // The icon is drawn in a 24 by 24 coordinate space that the Viewbox scales up, about 1.92
        // times for its 46 units.
        var iconCanvas = new Canvas
        {
            Width = 24,
            Height = 24,
        };
        iconBox.Child = iconCanvas;

        var circle = new Ellipse
        {
            Width = 18.4,
            Height = 18.4,
            Stroke = accent,
            StrokeThickness = 1.8,
        };
        // An offset of 2.8 plus a radius of 9.2 puts the circle's centre at (12, 12), the middle
        // of the 24-unit canvas.
        Canvas.SetLeft(circle, 2.8);
        Canvas.SetTop(circle, 2.8);
        iconCanvas.Children.Add(circle);

        // Two strokes, from (8.7, 8.7) to (15.3, 15.3) and from (15.3, 8.7) to (8.7, 15.3), cross
        // at (12, 12), the circle's centre.
        var cross = new Avalonia.Controls.Shapes.Path
        {
            Stroke = accent,
            StrokeThickness = 1.9,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M8.7 8.7l6.6 6.6M15.3 8.7l-6.6 6.6"),
        };
        iconCanvas.Children.Add(cross);

        // ── Тексты ────────────────────────────────────────────────────────────
        var title = new TextBlock
        {
            Text = "Подтверждение выхода",
            FontSize = 19,
            FontWeight = FontWeight.SemiBold,
            FontFamily = appFont,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 254,
            Margin = new Thickness(0, 0, 0, 17),
        };
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        content.Children.Add(title);

        var status = new TextBlock
        {
            Text = "VPN ПОДКЛЮЧЕН",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            FontFamily = appFont,
            Foreground = this.FindResource("AccentRedLight") as IBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10),
        };
        content.Children.Add(status);

        var message = new TextBlock
        {
            FontSize = 16.5,
            FontFamily = appFont,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 254,
            LineHeight = 21,
            Margin = new Thickness(0, 0, 0, 8),
        };
        message.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        // The text goes in as a Run inside Inlines rather than through Text.
        message.Inlines!.Add(new Run
        {
            Text = "При выходе VPN будет отключён и все защищённые соединения закроются.",
        });
        content.Children.Add(message);

        var question = new TextBlock
        {
            Text = "Вы уверены?",
            FontSize = 16.5,
            FontWeight = FontWeight.SemiBold,
            FontFamily = appFont,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 25),
        };
        question.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        content.Children.Add(question);

        // ── Кнопки ────────────────────────────────────────────────────────────
        var buttons = new StackPanel
        {
            Spacing = 11,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        content.Children.Add(buttons);

        var exitButton = new Button
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu),
            FontSize = 16.5,
            FontWeight = FontWeight.SemiBold,
            FontFamily = appFont,
            CornerRadius = new CornerRadius(24),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 48,
            Content = new TextBlock
            {
                Text = "Выйти",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        exitButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("Destructive"));
        // The command resolves from the DataContext by name, so whether the button is enabled
        // follows that command's CanExecute.
        exitButton.Bind(Button.CommandProperty, new Binding("ConfirmExitCommand"));
        buttons.Children.Add(exitButton);

        var cancelButton = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            FontSize = 16.5,
            FontWeight = FontWeight.SemiBold,
            FontFamily = appFont,
            CornerRadius = new CornerRadius(24),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 46,
            Content = new TextBlock
            {
                Text = "Отмена",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        cancelButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        // Bound the same way as the quit button, to a separate CancelExitCommand.
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelExitCommand"));
        buttons.Children.Add(cancelButton);

        // Only the outer Border is returned; the caller must add it to the window for the bindings
        // to find a DataContext.
        return overlay;
    }
}
