/*
 * Builds the main window's toast notice in code. The toast is a rounded, shadowed border whose
 * opacity and render transform are bound to its data context and animated. It holds a dock panel
 * with a coloured round icon, an optional action button and a wrapping message. The icon's colour
 * and glyph come from converters applied to the bound Type. The background, text colours and font
 * come from theme resources, and ApplyAppFont is called once for each text block.
 */
#region

using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using TalriRia.Converters;
using TalriRia.Services;

#endregion

namespace TalriRia.Views
{
    public partial class MainWindow : Window
    {
        private Control BuildToast()
        {
            var toast = new Border
            {
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(14, 10, 20, 10),
                MaxWidth = 345,
                HorizontalAlignment = HorizontalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 5 10 0 #26000000"),
                Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        // These transitions animate only changes to the bound Opacity and
                        // RenderTransform. A data context that changes those values makes the
                        // toast fade and slide, and both use 300 ms so they move together.
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(300),
                        Easing = new SineEaseInOut()
                    },
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(300),
                        Easing = new SineEaseInOut()
                    }
                }
            };
            // A resource observable keeps the background in step with theme changes, unlike a
            // one-time lookup.
            toast.Bind(Border.BackgroundProperty, toast.GetResourceObservable("ToastBg"));
            // These bindings have no source, so they resolve against whatever DataContext the
            // toast inherits where it is placed.
            toast[!Visual.OpacityProperty] = new Binding("Opacity");
            toast[!Visual.RenderTransformProperty] = new Binding("RenderTransform");

            var content = new DockPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            toast.Child = content;

            var icon = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(icon, Dock.Left);
            icon[!Border.BackgroundProperty] = new Binding("Type")
            {
                Converter = NotificationTypeToBrushConverter.Instance
            };

            var glyph = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            glyph[!TextBlock.TextProperty] = new Binding("Type")
            {
                Converter = NotificationTypeToGlyphConverter.Instance
            };
            icon.Child = glyph;
            content.Children.Add(icon);

            // The right margin of -10 pulls the button into the toast's right padding of 20,
            // leaving 10 beside it.
            var actionButton = new Button
            {
                Background = new ImmutableSolidColorBrush(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(2, 0, -10, 0),
                CornerRadius = new CornerRadius(12),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(actionButton, Dock.Right);
            // The button shows only while HasAction is true.
            actionButton[!Visual.IsVisibleProperty] = new Binding("HasAction");
            actionButton[!Button.CommandProperty] = new Binding("ActionCommand");
            // The hover tint is set on the ContentPresenter inside the button's template. The
            // background is painted there, so the fully transparent brush above applies until the
            // pointer is over the button.
            actionButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty,
                        new ImmutableSolidColorBrush(Color.FromArgb(0x1F, 0x80, 0x80, 0x80)))
                }
            });

            var actionText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            actionText[!TextBlock.TextProperty] = new Binding("ActionText");
            // The font is looked up once at build time. The foreground below follows later
            // resource changes.
            ApplyAppFont(actionText);
            actionText.Bind(TextBlock.ForegroundProperty, actionText.GetResourceObservable("AccentOrange"));
            actionButton.Content = actionText;
            content.Children.Add(actionButton);

            var message = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            message[!TextBlock.TextProperty] = new Binding("Message");
            ApplyAppFont(message);
            message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("ToastText"));
            // The message is added last so that it fills the width left between the docked icon
            // and button, widening when the button is hidden.
            content.Children.Add(message);

            return toast;
        }

        private void ApplyAppFont(TextBlock text)
        {
            // If AppFont is missing or is not a FontFamily, the text block keeps its inherited
            // font.
            if (this.TryFindResource("AppFont", out var font) && font is FontFamily family)
            {
                text.FontFamily = family;
            }
        }
    }
}
