/*
 * Builds the modal dialog's visual tree in code and returns its outermost element, so the caller
 * receives one ready control. A transparent full-window overlay holds a Viewbox that scales a
 * fixed-size canvas. The canvas centres a card containing an icon, a title, scrolling message text
 * and one of two button rows. Visibility, text, commands and theme brushes come from bindings
 * against the data context, so the view-model's ConfirmMode, AddMode and IsVisible values switch
 * the layout without rebuilding it. Pointer presses on the card and on the overlay are both routed
 * to handlers on the owning MainWindow.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using TalriRia.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_13
    {
        /// <summary>
        /// Called with a service provider that must supply an IRootObjectProvider whose root is a
        /// MainWindow, because resources and click handlers are taken from that window.
        /// </summary>
        public static object Build_16(IServiceProvider p)
        {
            var root = (MainWindow)((IRootObjectProvider)p.GetService(typeof(IRootObjectProvider))!).RootObject;
            // Looked up once and reused for every text element below; a missing resource or one of
            // the wrong type yields null through the as-cast, and each use is guarded so the theme
            // font is then kept.
            var appFont = root.FindResource("AppFont") as FontFamily;
            var trashGeometry = root.FindResource("SetIconTrashGeometry") as Geometry;

            // A fully transparent brush (alpha 0x00) instead of no background, so the overlay
            // still takes hit tests and receives presses over empty areas.
            var overlay = new Border
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
            };
            overlay.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
            // Presses on the card bubble up to here after the card's own handler runs, so both
            // window handlers fire for a card press unless OnDialogClick marks the event handled.
            overlay.AddHandler(InputElement.PointerPressedEvent, root.OnOverlayClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Uniform stretch in both directions scales the fixed design canvas up or down to the
            // window while keeping its aspect ratio, so the card's pixel sizes below are canvas
            // units rather than screen pixels.
            var viewbox = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both
            };
            overlay.Child = viewbox;

            var canvasGrid = new Grid
            {
                Width = CanvasSize.XamlW,
                Height = CanvasSize.XamlH
            };
            viewbox.Child = canvasGrid;

            // Width 306 minus 26 of padding on each side leaves 254 for content, which is why the
            // title, message and buttons are capped at MaxWidth 254.
            var card = new Border
            {
                BoxShadow = BoxShadows.Parse("0 12 24 0 #40000000"),
                CornerRadius = new CornerRadius(28),
                Width = 306,
                Padding = new Thickness(26),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            card.Classes.Add("dlgCard");
            // Adds or removes the "shown" class as IsVisible changes, so styles for dlgCard can
            // react to opening and closing.
            card.BindClass("shown", new Binding("IsVisible"), null);
            // A dynamic resource rather than a fixed brush, so the card repaints when the DialogBg
            // resource changes, for example on a theme switch.
            card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("DialogBg"));
            card.AddHandler(InputElement.PointerPressedEvent, root.OnDialogClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            canvasGrid.Children.Add(card);

            var cardGrid = new Grid();
            card.Child = cardGrid;

            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            cardGrid.Children.Add(content);

            var iconHolder = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(22),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 24)
            };
            // ShowIcon hides the whole icon area, including its 24-pixel bottom margin, so the
            // title moves up when no icon is wanted.
            iconHolder.Bind(Visual.IsVisibleProperty, new Binding("ShowIcon"));
            content.Children.Add(iconHolder);

            var iconPanel = new Panel();
            iconHolder.Child = iconPanel;

            var warningBox = new Viewbox
            {
                Width = 46,
                Height = 46
            };
            // Shown only when ConfirmMode is false; the trash icon below binds the opposite value,
            // so exactly one of the two icons is visible.
            warningBox.Bind(Visual.IsVisibleProperty, new Binding("!ConfirmMode"));
            iconPanel.Children.Add(warningBox);

            // The icon is drawn in a 24 by 24 coordinate space and the 46 by 46 Viewbox scales it
            // by about 1.92.
            var warningCanvas = new Canvas
            {
                Width = 24,
                Height = 24
            };
            warningBox.Child = warningCanvas;

            var triangle = new Path
            {
                StrokeThickness = 1.8,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse("M12 3.5 1.8 21h20.4L12 3.5Z")
            };
            triangle.Bind(Shape.StrokeProperty, new DynamicResourceExtension("DialogIconBrand"));
            warningCanvas.Children.Add(triangle);

            var bar = new Path
            {
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M12 9.5v5")
            };
            bar.Bind(Shape.StrokeProperty, new DynamicResourceExtension("DialogIconBrand"));
            warningCanvas.Children.Add(bar);

            // The 2.3-wide dot placed at 10.85, 16.65 has its centre at 12, 17.8, which lines it
            // up on the x = 12 axis of the vertical bar and below the bar's end at y = 14.5.
            var dot = new Ellipse
            {
                Width = 2.3,
                Height = 2.3
            };
            Canvas.SetLeft(dot, 10.85);
            Canvas.SetTop(dot, 16.65);
            dot.Bind(Shape.FillProperty, new DynamicResourceExtension("DialogIconBrand"));
            warningCanvas.Children.Add(dot);

            // Visible only in ConfirmMode and coloured by the Destructive resource, the same brush
            // the destructive button uses.
            var trashIcon = new SfIcon
            {
                Symbol = "trash",
                Size = 34,
                Weight = "semibold"
            };
            trashIcon.Bind(SfIcon.ForegroundProperty, new DynamicResourceExtension("Destructive"));
            trashIcon.Bind(Visual.IsVisibleProperty, new Binding("ConfirmMode"));
            iconPanel.Children.Add(trashIcon);

            var trashBox = new Viewbox
            {
                Width = 46,
                Height = 46
            };
            // The SfIcon is also given a child Viewbox holding a path built from the
            // SetIconTrashGeometry resource, using the same 24-unit canvas and 46-pixel scaling as
            // the warning icon.
            trashIcon.Child = trashBox;

            var trashCanvas = new Canvas
            {
                Width = 24,
                Height = 24
            };
            trashBox.Child = trashCanvas;

            var trashPath = new Path
            {
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            };
            // When the geometry resource is missing, the path keeps no data and draws nothing
            // instead of failing.
            if (trashGeometry != null)
                trashPath.Data = trashGeometry;
            trashPath.Bind(Shape.StrokeProperty, new DynamicResourceExtension("Destructive"));
            trashCanvas.Children.Add(trashPath);

            var title = new TextBlock
            {
                FontSize = 21,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 254,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The path "sheetTitle" is case-sensitive and must match the view-model property name
            // exactly.
            title.Bind(TextBlock.TextProperty, new Binding("sheetTitle"));
            if (appFont != null)
                title.FontFamily = appFont;
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            content.Children.Add(title);

            // Horizontal scrolling is disabled so the message wraps to width; the vertical bar is
            // hidden but still scrolls, and at LineHeight 21 the 180 cap shows about eight lines
            // (8 × 21 = 168) before scrolling starts.
            var textScroller = new ScrollViewer
            {
                MaxHeight = 180,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                Margin = new Thickness(0, 0, 0, 25)
            };
            content.Children.Add(textScroller);

            var text = new TextBlock
            {
                FontSize = 16.5,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21,
                MaxWidth = 254
            };
            text.Bind(TextBlock.TextProperty, new Binding("sheetText"));
            if (appFont != null)
                text.FontFamily = appFont;
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            textScroller.Content = text;

            // Save-mode buttons, shown only when ConfirmMode is false; they share SaveCommand and
            // CancelCommand with the confirm row, so the view-model handles both modes through the
            // same commands.
            var saveButtons = new StackPanel
            {
                Spacing = 11,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            saveButtons.Bind(Visual.IsVisibleProperty, new Binding("!ConfirmMode"));
            content.Children.Add(saveButtons);

            var saveButton = new Button
            {
                FontSize = 16.5,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(24),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 48,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            saveButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BtnPrimaryBg"));
            saveButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BtnPrimaryFg"));
            if (appFont != null)
                saveButton.FontFamily = appFont;
            // The command's CanExecute, if it has one, also enables or disables this button.
            saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
            saveButtons.Children.Add(saveButton);

            var saveText = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            saveText.Bind(TextBlock.TextProperty, new Binding("ctaPrimary"));
            saveButton.Content = saveText;

            var cancelButton = new Button
            {
                FontSize = 16.5,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(24),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 48,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // In AddMode this row offers only the save action, and the row collapses to one
            // button.
            cancelButton.Bind(Visual.IsVisibleProperty, new Binding("!AddMode"));
            cancelButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CancelBtnBg"));
            cancelButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("CancelBtnFg"));
            if (appFont != null)
                cancelButton.FontFamily = appFont;
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
            saveButtons.Children.Add(cancelButton);

            var cancelText = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            cancelText.Bind(TextBlock.TextProperty, new Binding("ctaCancel"));
            cancelButton.Content = cancelText;

            // Side-by-side row for ConfirmMode: two equal star columns with a fixed 13-pixel gap
            // between them, so with a 254-wide row each button gets (254 − 13) / 2 = 120.5.
            var confirmButtons = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(13, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                }
            };
            confirmButtons.Bind(Visual.IsVisibleProperty, new Binding("ConfirmMode"));
            content.Children.Add(confirmButtons);

            var confirmCancelButton = new Button
            {
                FontSize = 16.5,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(24),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 48,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Column 0 takes the cancel button and column 2 the destructive one; column 1 stays
            // empty as the gap.
            Grid.SetColumn(confirmCancelButton, 0);
            confirmCancelButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CancelBtnBg"));
            confirmCancelButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("CancelBtnFg"));
            if (appFont != null)
                confirmCancelButton.FontFamily = appFont;
            confirmCancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
            confirmButtons.Children.Add(confirmCancelButton);

            var confirmCancelText = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            confirmCancelText.Bind(TextBlock.TextProperty, new Binding("ctaCancel"));
            confirmCancelButton.Content = confirmCancelText;

            var destructiveButton = new Button
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                FontSize = 16.5,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(24),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 48,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(destructiveButton, 2);
            destructiveButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Destructive"));
            if (appFont != null)
                destructiveButton.FontFamily = appFont;
            // The destructive action runs SaveCommand, so confirming and saving go through the
            // same view-model command and the mode decides what it does.
            destructiveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));

            // Targets the ContentPresenter inside the button template while the pointer is over
            // it, replacing the theme's hover background with the Destructive brush at 0.9 opacity
            // so the button stays red with only a slight fade.
            var hoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>());
            hoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Destructive")));
            hoverStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.9));
            // Added to this button's own Styles, so the hover rule reaches only this button and
            // its template, not the other buttons in the dialog.
            destructiveButton.Styles.Add(hoverStyle);
            confirmButtons.Children.Add(destructiveButton);

            var destructiveText = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Uses the same ctaPrimary text as the save button, so one view-model string labels
            // the main action in either mode.
            destructiveText.Bind(TextBlock.TextProperty, new Binding("ctaPrimary"));
            destructiveButton.Content = destructiveText;

            // The overlay is the root of everything built above; returning it hands the whole
            // dialog tree to the caller.
            return overlay;
        }
    }
}
