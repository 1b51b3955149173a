/*
 * Constructs, in code, a full-window modal alert layer for MainWindow and returns its root for the
 * caller to place in the visual tree. The nesting is overlay, then Viewbox, then fixed-size Grid
 * canvas, then dialog Border, then a three-row Grid holding the header, the scrolling message and
 * the action buttons. Every text, command and visibility binding has no explicit source, so it
 * resolves against the DataContext the returned control inherits. Colours come from dynamic
 * resources, so they follow later changes to those resources. Presses on the backdrop go to
 * OnInfoAlertOverlayClick, and presses on the dialog go to OnDialogClick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TalriRia.Controls;

namespace TalriRia.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>Modal info alert: dimmed overlay with a scaled dialog (title, close, message, two actions).</summary>
        private Control BuildInfoAlertOverlay()
        {
            // The as-cast yields null if AppFont is missing or is not a FontFamily. Each text
            // element then checks for null and keeps its default font instead of receiving null.
            var appFont = this.FindResource("AppFont") as FontFamily;

            // Binding IsVisible makes IsInfoAlertDialogVisible the single switch for showing or hiding
            // the whole alert, dialog included.
            var overlay = new Border();
            overlay.Bind(Visual.IsVisibleProperty, new Binding("IsInfoAlertDialogVisible"));
            // A Transparent brush is hit-testable in Avalonia, while a null background is not, so
            // this lets the backdrop receive presses anywhere outside the dialog.
            overlay.Background = Brushes.Transparent;
            overlay.PointerPressed += OnInfoAlertOverlayClick;

            // Uniform with Both scales the fixed canvas up or down to fit the window while keeping
            // its aspect ratio, so the dialog's pixel sizes stay proportional.
            var viewbox = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
            };
            overlay.Child = viewbox;

            var canvas = new Grid
            {
                Width = CanvasSize.XamlW,
                Height = CanvasSize.XamlH,
            };
            viewbox.Child = canvas;

            // PointerPressed bubbles, so a press inside the dialog reaches OnDialogClick first and
            // then the overlay's handler, unless it is marked handled on the way.
            var dialog = new Border();
            canvas.Children.Add(dialog);
            dialog.Bind(Border.BackgroundProperty, new DynamicResourceExtension("DialogBg"));
            dialog.BoxShadow = BoxShadows.Parse("0 12 24 0 #40000000");
            dialog.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderPrimary"));
            dialog.BorderThickness = new Thickness(1);
            // Together with the 28-unit side margins, the dialog's width is the smaller of 345 and
            // the canvas width minus 56. The 420 height cap is what forces long messages to
            // scroll.
            dialog.MaxWidth = 345;
            dialog.MaxHeight = 420;
            dialog.Margin = new Thickness(28, 0, 28, 0);
            dialog.VerticalAlignment = VerticalAlignment.Center;
            dialog.HorizontalAlignment = HorizontalAlignment.Center;
            dialog.CornerRadius = new CornerRadius(20);
            dialog.Padding = new Thickness(24, 20, 24, 20);
            dialog.PointerPressed += OnDialogClick;

            // The Auto rows size the header and footer to their content, and the star row gives
            // the message whatever height remains under the 420 cap.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            };
            dialog.Child = layout;

            // Header: title + close button
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            Grid.SetRow(header, 0);
            layout.Children.Add(header);

            var title = new TextBlock();
            header.Children.Add(title);
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("InfoAlertTitle"));
            title.FontSize = 18;
            title.FontWeight = FontWeight.Bold;
            if (appFont != null)
                title.FontFamily = appFont;
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            // The title wraps rather than clipping, so a long title can push the header taller.
            title.TextWrapping = TextWrapping.Wrap;
            title.VerticalAlignment = VerticalAlignment.Center;

            var closeButton = new Button();
            header.Children.Add(closeButton);
            Grid.SetColumn(closeButton, 1);
            closeButton.Bind(Button.CommandProperty, new Binding("CloseInfoAlertDialogCommand"));
            closeButton.Background = Brushes.Transparent;
            closeButton.BorderThickness = new Thickness(0);
            closeButton.Width = 28;
            closeButton.Height = 28;
            closeButton.Padding = new Thickness(0);
            // Top alignment keeps the close button level with the title's first line when the
            // title wraps onto several lines.
            closeButton.VerticalAlignment = VerticalAlignment.Top;

            var closeGlyph = new TextBlock
            {
                Text = "✕",
                FontSize = 14,
            };
            closeGlyph.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            closeGlyph.HorizontalAlignment = HorizontalAlignment.Center;
            closeGlyph.VerticalAlignment = VerticalAlignment.Center;
            closeButton.Content = closeGlyph;

            // Body: scrollable message
            var scroll = new ScrollViewer();
            layout.Children.Add(scroll);
            Grid.SetRow(scroll, 1);
            scroll.Margin = new Thickness(0, 12, 0, 0);
            // Disabling horizontal scrolling constrains the message to the dialog's width, which
            // is what lets TextWrapping break the lines.
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroll.VerticalAlignment = VerticalAlignment.Top;

            var message = new TextBlock();
            scroll.Content = message;
            message.Bind(TextBlock.TextProperty, new Binding("InfoAlertMessage"));
            message.FontSize = 14;
            if (appFont != null)
                message.FontFamily = appFont;
            message.LineHeight = 20;
            message.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            message.TextWrapping = TextWrapping.Wrap;

            // Footer: primary + secondary actions
            var actions = new StackPanel();
            layout.Children.Add(actions);
            Grid.SetRow(actions, 2);
            actions.Spacing = 8;
            actions.Margin = new Thickness(0, 20, 0, 0);

            var primaryButton = new Button();
            actions.Children.Add(primaryButton);
            primaryButton.Bind(ContentControl.ContentProperty, new Binding("InfoAlertPrimaryText"));
            primaryButton.Bind(Button.CommandProperty, new Binding("InfoAlertPrimaryCommand"));
            primaryButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BtnPrimaryBg"));
            primaryButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BtnPrimaryFg"));
            primaryButton.FontSize = 14;
            primaryButton.FontWeight = FontWeight.SemiBold;
            if (appFont != null)
                primaryButton.FontFamily = appFont;
            primaryButton.Height = 44;
            primaryButton.CornerRadius = new CornerRadius(12);
            primaryButton.BorderThickness = new Thickness(0);
            primaryButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            primaryButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            primaryButton.VerticalContentAlignment = VerticalAlignment.Center;

            var secondaryButton = new Button();
            actions.Children.Add(secondaryButton);
            secondaryButton.Bind(ContentControl.ContentProperty, new Binding("InfoAlertSecondaryText"));
            secondaryButton.Bind(Button.CommandProperty, new Binding("CloseInfoAlertDialogCommand"));
            // Only the secondary action can be hidden separately, so an alert can show a single
            // button.
            secondaryButton.Bind(Visual.IsVisibleProperty, new Binding("IsInfoAlertSecondaryVisible"));
            secondaryButton.Background = Brushes.Transparent;
            secondaryButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            secondaryButton.FontSize = 14;
            secondaryButton.FontWeight = FontWeight.Medium;
            if (appFont != null)
                secondaryButton.FontFamily = appFont;
            secondaryButton.Height = 40;
            secondaryButton.CornerRadius = new CornerRadius(12);
            secondaryButton.BorderThickness = new Thickness(0);
            secondaryButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            secondaryButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            secondaryButton.VerticalContentAlignment = VerticalAlignment.Center;

            // Only the root is returned, so the caller owns adding it above the window's other
            // content.
            return overlay;
        }
    }
}
