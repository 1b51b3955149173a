/*
 * Builds in code the Smart mode confirmation as one overlay whose visibility follows
 * IsSmartModeDialogVisible. The overlay holds a fixed-size canvas that a Viewbox scales, and on
 * it a centred card with an icon, a title, two paragraphs and three buttons. Helper methods give
 * the text and buttons a shared font and sizing. Every theme-dependent brush goes through
 * BindConfirmResource, so it follows resource changes. The buttons hold no click logic; each binds
 * its Command to a path on the inherited DataContext.
 */
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using TalriRia;
using System.Text.Json;
using TalriRia.Services;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using TalriRia.Controls;
using TalriRia.ViewModels;
using Avalonia.Layout;
using Avalonia.Media.Transformation;
using System.ServiceProcess;
using Avalonia.Platform;
using Avalonia.Data;
using Avalonia.Media.Immutable;
using AppColor = global::Avalonia.Media.Color;
using AppCornerRadius = global::Avalonia.CornerRadius;
using AppIBrush = global::Avalonia.Media.IBrush;
using AppPixel = global::Avalonia.PixelPoint;
using AppSize = global::Avalonia.Size;
using AppDispatcher = global::Avalonia.Threading.Dispatcher;
using AppImage = global::Avalonia.Controls.Image;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    // Прозрачный слой поверх окна с карточкой подтверждения выключения Умного режима.
    private Border BuildSmartModeConfirmOverlay()
    {
        // The alpha byte 00 makes this white fully transparent while still hit-testable, so
        // presses anywhere on the layer reach OnSmartModeOverlayClick; with a null background they
        // would pass through empty areas.
        var overlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        };
        overlay.Bind(Visual.IsVisibleProperty, new Binding("IsSmartModeDialogVisible"));
        overlay.PointerPressed += OnSmartModeOverlayClick;

        // Sized in design units; the Viewbox below scales it uniformly, so the card keeps its
        // proportions at any window size, growing as well as shrinking.
        var canvasGrid = new Grid
        {
            Width = CanvasSize.XamlW,
            Height = CanvasSize.XamlH
        };
        overlay.Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            Child = canvasGrid
        };

        // Content width is 306 − 28 − 28 = 250.
        var card = new Border
        {
            BoxShadow = BoxShadows.Parse("0 12 24 0 #40000000"),
            CornerRadius = new AppCornerRadius(24),
            Width = 306,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(28, 30, 28, 24)
        };
        card.Classes.Add("dlgCard");
        // Adds the "shown" class while IsSmartModeDialogVisible is true and removes it when
        // false, so styles on .dlgCard.shown react to the same flag as the overlay's visibility.
        card.BindClass("shown", new Binding("IsSmartModeDialogVisible"), null);
        BindConfirmResource(card, Border.BackgroundProperty, "DialogBg");
        // PointerPressed bubbles, so a press on the card reaches OnDialogClick first and then the
        // overlay's handler unless it is marked handled on the way.
        card.PointerPressed += OnDialogClick;
        canvasGrid.Children.Add(card);

        // Row 0 holds the header and row 1 the buttons; each Auto row takes its content's height.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        card.Child = layout;

        var header = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(header, 0);
        layout.Children.Add(header);

        // The order of adds sets the vertical order: icon, title, then the two paragraphs.
        header.Children.Add(CreateSmartModeConfirmIcon());

        var title = new TextBlock
        {
            Text = "Выключить Умный режим?",
            FontSize = 21,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 17)
        };
        // If the AppFont resource is missing, the title keeps the default font.
        if (FindAppFont() is FontFamily titleFont)
            title.FontFamily = titleFont;
        BindConfirmResource(title, TextBlock.ForegroundProperty, "TextPrimary");
        header.Children.Add(title);

        // Bottom margins of 8 and then 25 leave a small gap between the paragraphs and a larger
        // one before the buttons.
        header.Children.Add(CreateSmartModeConfirmBodyText(
            "С Умным режимом российские сайты — банки, Госуслуги, маркетплейсы — работают напрямую, без VPN.", 8));
        header.Children.Add(CreateSmartModeConfirmBodyText(
            "Без него эти сайты могут блокировать доступ или не открываться.", 25));

        var buttons = new StackPanel
        {
            Spacing = 11
        };
        Grid.SetRow(buttons, 1);
        layout.Children.Add(buttons);

        var powerOffButton = CreateSmartModeConfirmButton("Выключить", 48, "SmartModeOffCommand");
        BindConfirmResource(powerOffButton, TemplatedControl.BackgroundProperty, "Destructive");
        // Opaque white set once, not bound to a resource, so it stays white on the Destructive
        // background in every theme.
        powerOffButton.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
        buttons.Children.Add(powerOffButton);

        var keepButton = CreateSmartModeConfirmButton("Оставить", 48, "SmartModeKeepCommand");
        BindConfirmResource(keepButton, TemplatedControl.BackgroundProperty, "BtnPrimaryBg");
        BindConfirmResource(keepButton, TemplatedControl.ForegroundProperty, "BtnPrimaryFg");
        buttons.Children.Add(keepButton);

        // Two units lower than the other buttons; the transparent background leaves only the text
        // visible.
        var doNotShowButton = CreateSmartModeConfirmButton("Больше не показывать", 46, "SmartModeDoNotShowCommand");
        doNotShowButton.Background = new ImmutableSolidColorBrush(0x00FFFFFF);
        BindConfirmResource(doNotShowButton, TemplatedControl.ForegroundProperty, "TextSecondary");
        buttons.Children.Add(doNotShowButton);

        return overlay;
    }

    // Значок предупреждения: треугольник с восклицательным знаком.
    private Border CreateSmartModeConfirmIcon()
    {
        // The path coordinates below are in this 24×24 space.
        var icon = new Canvas
        {
            Width = 24,
            Height = 24
        };

        var triangle = new Path
        {
            StrokeThickness = 1.8,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M12 3.5 1.8 21h20.4L12 3.5Z")
        };
        // All three parts bind to DialogIconBrand, so they recolour together.
        BindConfirmResource(triangle, Shape.StrokeProperty, "DialogIconBrand");
        icon.Children.Add(triangle);

        var bar = new Path
        {
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M12 9.5v5")
        };
        BindConfirmResource(bar, Shape.StrokeProperty, "DialogIconBrand");
        icon.Children.Add(bar);

        var dot = new Ellipse
        {
            Width = 2.3,
            Height = 2.3
        };
        // The dot's centre is 10.85 + 2.3 / 2 = 12 across, the same x as the bar, and 16.65 + 1.15
        // = 17.8 down, below the bar's end at 14.5.
        Canvas.SetLeft(dot, 10.85);
        Canvas.SetTop(dot, 16.65);
        BindConfirmResource(dot, Shape.FillProperty, "DialogIconBrand");
        icon.Children.Add(dot);

        // The Viewbox scales the 24-unit canvas to 46, about 1.92 times.
        return new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new AppCornerRadius(22),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 24),
            Child = new Viewbox
            {
                Width = 46,
                Height = 46,
                Child = icon
            }
        };
    }

    /// <summary>
    /// Paragraphs wrap within 254 units; bottomMargin sets the gap below each one.
    /// </summary>
    private TextBlock CreateSmartModeConfirmBodyText(string text, double bottomMargin)
    {
        var body = new TextBlock
        {
            Text = text,
            FontSize = 16.5,
            FontWeight = FontWeight.Normal,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 254,
            LineHeight = 21,
            Margin = new Thickness(0, 0, 0, bottomMargin)
        };
        if (FindAppFont() is FontFamily bodyFont)
            body.FontFamily = bodyFont;
        BindConfirmResource(body, TextBlock.ForegroundProperty, "TextSecondary");
        return body;
    }

    /// <summary>
    /// Height varies per button; commandPath is a binding path resolved against the DataContext
    /// when the button is in the tree.
    /// </summary>
    private Button CreateSmartModeConfirmButton(string text, double height, string commandPath)
    {
        var button = new Button
        {
            FontSize = 16.5,
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new AppCornerRadius(24),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = height,
            Content = new TextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        if (FindAppFont() is FontFamily buttonFont)
            button.FontFamily = buttonFont;
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// FindResource searches from the window up to the application resources; the as-cast yields
    /// null when the key is absent or holds something other than a FontFamily.
    /// </summary>
    private FontFamily? FindAppFont()
    {
        return this.FindResource("AppFont") as FontFamily;
    }

    private static void BindConfirmResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // The observable gives the resource's current value and gives it again when it changes,
        // for example on a theme switch, so bound properties update without rebuilding the dialog.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
