using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using TalriRia.Controls;

namespace TalriRia.Views
{
    public partial class MainWindow : Window
    {
        private Control BuildAutoRenewalDialog()
        {
            var appFont = this.FindResource("AppFont") as FontFamily ?? FontFamily.Default;

            var overlay = new Border
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                Focusable = true
            };
            overlay.Bind(Visual.IsVisibleProperty, new Binding("IsAutoRecurringDialogVisible"));
            overlay.AddHandler(InputElement.PointerPressedEvent, OnConsentOverlayClick,
                RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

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

            var card = new Border();
            canvasGrid.Children.Add(card);
            card.Classes.Add("dlgCard");
            card.BindClass("shown", new Binding("IsAutoRecurringDialogVisible"), null);
            BindResource(card, Border.BackgroundProperty, "DialogBg");
            card.BoxShadow = BoxShadows.Parse("0 12 24 0 #40000000");
            card.Width = 306;
            card.CornerRadius = new CornerRadius(28);
            card.Padding = new Thickness(26);
            card.Margin = new Thickness(24, 0, 24, 0);
            card.HorizontalAlignment = HorizontalAlignment.Center;
            card.VerticalAlignment = VerticalAlignment.Center;
            card.AddHandler(InputElement.PointerPressedEvent, OnDialogClick,
                RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

            var cardGrid = new Grid();
            card.Child = cardGrid;

            var stack = new StackPanel();
            cardGrid.Children.Add(stack);

            var icon = new Canvas
            {
                Width = 80,
                Height = 72,
                Margin = new Thickness(0, 0, 0, 18),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            stack.Children.Add(icon);

            var body = AddCalendarRect(icon, 4, 14, 54, 48, 7, "RecurCalBody");
            BindResource(body, Shape.StrokeProperty, "RecurCalStroke");
            body.StrokeThickness = 1.5;
            AddCalendarRect(icon, 4, 14, 54, 18, 7, "RecurCalHeader");
            AddCalendarRect(icon, 4, 26, 54, 6, 0, "RecurCalHeader");
            AddCalendarRect(icon, 18, 9, 4, 12, 2, "RecurCalBracket");
            AddCalendarRect(icon, 40, 9, 4, 12, 2, "RecurCalBracket");
            AddCalendarRect(icon, 22, 19, 18, 3, 1.5, "RecurCalMonth");
            AddCalendarRect(icon, 11, 38, 6, 5, 1.5, "RecurCalCell");
            AddCalendarRect(icon, 21, 38, 6, 5, 1.5, "RecurCalCell");
            AddCalendarRect(icon, 31, 38, 6, 5, 1.5, "RecurCalToday");
            AddCalendarRect(icon, 41, 38, 6, 5, 1.5, "RecurCalCell");
            AddCalendarRect(icon, 11, 48, 6, 5, 1.5, "RecurCalCell");
            AddCalendarRect(icon, 21, 48, 6, 5, 1.5, "RecurCalCell");
            AddCalendarRect(icon, 31, 48, 6, 5, 1.5, "RecurCalCell");
            AddCalendarRect(icon, 41, 48, 6, 5, 1.5, "RecurCalCell");

            var loop = new Path();
            icon.Children.Add(loop);
            loop.Classes.Add("renewalLoop");
            loop.BindClass("spinning", new Binding("IsAutoRecurringDialogVisible"), null);
            BindResource(loop, Shape.StrokeProperty, "RecurCalLoop");
            loop.StrokeThickness = 2.5;
            loop.StrokeLineCap = PenLineCap.Round;
            loop.StrokeJoin = PenLineJoin.Round;
            loop.StrokeDashArray = new AvaloniaList<double> { 48 };
            loop.StrokeDashOffset = 48;
            loop.Data = Geometry.Parse("M 62,20 C 74,20 78,34 70,46 C 64,55 54,58 44,56");

            var spinStyle = new Style(x => x.OfType<Path>().Class("renewalLoop").Class("spinning"));
            spinStyle.Animations.Add(new Animation
            {
                Duration = TimeSpan.FromTicks(24000000L),
                IterationCount = IterationCount.Infinite,
                Easing = new CubicEaseOut(),
                Children =
                {
                    new KeyFrame
                    {
                        Cue = new Cue(0.0),
                        Setters = { new Setter(Shape.StrokeDashOffsetProperty, 48d) }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(0.6),
                        Setters = { new Setter(Shape.StrokeDashOffsetProperty, 0d) }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1.0),
                        Setters = { new Setter(Shape.StrokeDashOffsetProperty, 0d) }
                    }
                }
            });
            loop.Styles.Add(spinStyle);

            var arrow = new Path();
            icon.Children.Add(arrow);
            BindResource(arrow, Shape.StrokeProperty, "RecurCalLoop");
            arrow.StrokeThickness = 2.5;
            arrow.StrokeLineCap = PenLineCap.Round;
            arrow.StrokeJoin = PenLineJoin.Round;
            arrow.Data = Geometry.Parse("M 40,52 L 44,56 L 48,51");

            var title = new TextBlock
            {
                Text = "Автоматическое продление",
                FontSize = 21,
                FontWeight = FontWeight.SemiBold,
                FontFamily = appFont
            };
            stack.Children.Add(title);
            BindResource(title, TextBlock.ForegroundProperty, "TextPrimary");
            title.TextAlignment = TextAlignment.Center;
            title.TextWrapping = TextWrapping.Wrap;
            title.Margin = new Thickness(0, 0, 0, 17);

            var description = new TextBlock
            {
                Text = "После оплаты подписка будет продлеваться автоматически — доступ не прервётся, и вам не нужно платить вручную.",
                FontSize = 16.5,
                FontFamily = appFont,
                LineHeight = 21
            };
            stack.Children.Add(description);
            BindResource(description, TextBlock.ForegroundProperty, "TextMuted");
            description.TextAlignment = TextAlignment.Center;
            description.TextWrapping = TextWrapping.Wrap;
            description.Margin = new Thickness(0, 0, 0, 12);

            var hint = new TextBlock
            {
                Text = "Отключить автосписание можно в любой момент: «Профиль» → «Моя подписка».",
                FontSize = 16.5,
                FontFamily = appFont,
                LineHeight = 21
            };
            stack.Children.Add(hint);
            BindResource(hint, TextBlock.ForegroundProperty, "TextMuted");
            hint.TextAlignment = TextAlignment.Center;
            hint.TextWrapping = TextWrapping.Wrap;
            hint.Margin = new Thickness(0, 0, 0, 2);

            var okButton = new Button();
            stack.Children.Add(okButton);
            BindResource(okButton, TemplatedControl.BackgroundProperty, "BtnPrimaryBg");
            BindResource(okButton, TemplatedControl.ForegroundProperty, "BtnPrimaryFg");
            okButton.FontSize = 16.5;
            okButton.FontWeight = FontWeight.SemiBold;
            okButton.FontFamily = appFont;
            okButton.Height = 48;
            okButton.CornerRadius = new CornerRadius(24);
            okButton.BorderThickness = new Thickness(0);
            okButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            okButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            okButton.VerticalContentAlignment = VerticalAlignment.Center;
            okButton.Margin = new Thickness(0, 22, 0, 0);
            okButton.Bind(Button.CommandProperty, new Binding("AutoRenewalOkCommand"));
            okButton.Content = new TextBlock
            {
                Text = "Продолжить",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var cancelButton = new Button();
            stack.Children.Add(cancelButton);
            cancelButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            BindResource(cancelButton, TemplatedControl.ForegroundProperty, "TextSecondary");
            cancelButton.FontSize = 16.5;
            cancelButton.FontWeight = FontWeight.SemiBold;
            cancelButton.FontFamily = appFont;
            cancelButton.Height = 48;
            cancelButton.CornerRadius = new CornerRadius(24);
            cancelButton.BorderThickness = new Thickness(0);
            cancelButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            cancelButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            cancelButton.VerticalContentAlignment = VerticalAlignment.Center;
            cancelButton.Margin = new Thickness(0, 8, 0, 0);
            cancelButton.Bind(Button.CommandProperty, new Binding("AutoRenewalCancelCommand"));
            cancelButton.Content = new TextBlock
            {
                Text = "Отмена",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            return overlay;
        }

        private static Rectangle AddCalendarRect(Canvas canvas, double left, double top, double width, double height, double radius, string fillKey)
        {
            var rect = new Rectangle
            {
                Width = width,
                Height = height,
                RadiusX = radius,
                RadiusY = radius
            };
            canvas.Children.Add(rect);
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
            BindResource(rect, Shape.FillProperty, fillKey);
            return rect;
        }
    }
}
