/*
 * Builds the main window's debug overlay entirely in code: a dark card at the bottom centre with
 * three rows for window opacity, window size and visual aids. BuildDebugOverlayPanel assembles the
 * tree, and the small static factories below supply the repeated pieces, each returning a new
 * control on every call. Nothing here handles events. Every value and action reaches the view
 * model through bindings whose paths resolve against the DataContext the panel inherits once the
 * caller inserts the returned Border into the window's visual tree.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Platform;
using Avalonia.Threading;
using TalriRia.Converters;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Collections;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using TalriRia;
using Color = Avalonia.Media.Color;
using Brushes = Avalonia.Media.Brushes;
using Point = Avalonia.Point;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;

namespace TalriRia.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the root Border of the overlay, which the caller must add to a parent. Until the
        /// Border is attached under a DataContext that exposes the bound paths, its bindings have
        /// no source and the controls keep their default values.
        /// </summary>
        private static Border BuildDebugOverlayPanel(INameScope nameScope)
        {
            // Colours throughout are ARGB values, so 0xF0000000 is black at alpha 240 of 255:
            // nearly opaque, letting a little of the window show through.
            var panel = new Border
            {
                Name = "DebugOverlayPanel",
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20),
                Background = new ImmutableSolidColorBrush(0xF0000000),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12)
            };
            // With a null scope, registration is skipped and the panel cannot be found by the name
            // "DebugOverlayPanel" through that scope, although its Name property is still set.
            nameScope?.Register("DebugOverlayPanel", panel);
            // The view model controls visibility, so closing the overlay only hides this tree and
            // never removes it.
            panel.Bind(Visual.IsVisibleProperty, new Binding("IsDebugOverlayVisible"));
            // This opacity applies to the overlay card alone and is separate from WindowOpacity,
            // which the controls below bind for the whole window.
            panel.Bind(Visual.OpacityProperty, new Binding("DebugOverlayOpacity"));

            var content = new StackPanel { Spacing = 10 };
            panel.Child = content;

            // Header row: title, window opacity controls, close button
            var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            content.Children.Add(headerRow);

            headerRow.Children.Add(new TextBlock
            {
                Text = "🔧 DEBUG",
                Foreground = new ImmutableSolidColorBrush(0xFFFADC51),
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });
            headerRow.Children.Add(CreateDebugSeparator());

            // The step buttons, the text readout and the slider are three views of one
            // window-opacity value, so a change made through any of them shows up in the other two
            // through the shared view model.
            var opacityControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            headerRow.Children.Add(opacityControls);
            opacityControls.Children.Add(CreateDebugCaption("Opacity:"));
            opacityControls.Children.Add(CreateDebugStepButton("−", "DecreaseWindowOpacityCommand"));

            var opacityText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // One-way display of formatted text. The view model decides the format, and the
            // MinWidth of 50 on the wrapper keeps the row from jumping as the text length changes.
            opacityText.Bind(TextBlock.TextProperty, new Binding("WindowOpacityText"));
            opacityControls.Children.Add(new Border
            {
                Background = new ImmutableSolidColorBrush(0x20FFFFFF),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2),
                MinWidth = 50,
                Child = opacityText
            });

            opacityControls.Children.Add(CreateDebugStepButton("+", "IncreaseWindowOpacityCommand"));

            // With the range set to 0.1 through 1, dragging can never reach zero. The window
            // therefore stays at least faintly visible, and the overlay controls on it stay
            // visible too.
            var opacitySlider = new Slider
            {
                Minimum = 0.1,
                Maximum = 1,
                Width = 80,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFFFADC51)
            };
            // Slider.Value binds two-way by default, so each drag writes WindowOpacity straight
            // back to the view model without a command.
            opacitySlider.Bind(RangeBase.ValueProperty, new Binding("WindowOpacity"));
            opacityControls.Children.Add(opacitySlider);

            headerRow.Children.Add(CreateDebugSeparator());

            var closeButton = new Button
            {
                Content = "✕",
                Width = 24,
                Height = 24,
                FontSize = 12,
                Background = new ImmutableSolidColorBrush(0x40FF5555),
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(0)
            };
            // The close action goes only through the view model command, which is expected to
            // clear IsDebugOverlayVisible and so hide the panel through the binding above.
            closeButton.Bind(Button.CommandProperty, new Binding("CloseDebugOverlayCommand"));
            ToolTip.SetTip(closeButton, "Закрыть (F11)");
            headerRow.Children.Add(closeButton);

            // Size row: width, height, reset size, size info
            var sizeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            content.Children.Add(sizeRow);

            // Width and height are edited as text, so parsing and applying the typed values happen
            // in the view model properties bound by path, not in the TextBox.
            var widthGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            widthGroup.Children.Add(CreateDebugCaption("Width:"));
            widthGroup.Children.Add(CreateDebugSizeBox("DebugWindowWidthText"));
            sizeRow.Children.Add(widthGroup);

            var heightGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            heightGroup.Children.Add(CreateDebugCaption("Height:"));
            heightGroup.Children.Add(CreateDebugSizeBox("DebugWindowHeightText"));
            sizeRow.Children.Add(heightGroup);

            sizeRow.Children.Add(CreateDebugSeparator());

            // The label and tooltip state the target size as literal text, while the size actually
            // applied comes from ResetWindowSizeCommand. If that size ever changes, these strings
            // must be updated by hand.
            var resetSizeButton = new Button
            {
                Content = "↺ 1442×800",
                Background = new ImmutableSolidColorBrush(0x30FADC51),
                Foreground = new ImmutableSolidColorBrush(0xFFFADC51),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 4, 10, 4),
                BorderThickness = new Thickness(0)
            };
            resetSizeButton.Bind(Button.CommandProperty, new Binding("ResetWindowSizeCommand"));
            ToolTip.SetTip(resetSizeButton, "Сбросить размер окна на 1442×800");
            sizeRow.Children.Add(resetSizeButton);

            var sizeInfoText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0x80FFFFFF),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The view model supplies read-only size information, shown dimmed at alpha 0x80 to
            // set it apart from the editable boxes.
            sizeInfoText.Bind(TextBlock.TextProperty, new Binding("WindowSizeInfo"));
            sizeRow.Children.Add(new Border
            {
                Background = new ImmutableSolidColorBrush(0x15FFFFFF),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Child = sizeInfoText
            });

            // This is a static hint label only; none of the methods here attach any key handling.
            sizeRow.Children.Add(new TextBlock
            {
                Text = "←↑↓→ move",
                Foreground = new ImmutableSolidColorBrush(0x60FFFFFF),
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Visualization row: borders, invert, reset all
            var visualRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            content.Children.Add(visualRow);

            // Each toggle binds one boolean path for both its checked state and its fill colour,
            // so ShowElementBorders and InvertColors must be settable bool properties on the view
            // model.
            visualRow.Children.Add(CreateDebugToggle("🔲", "Borders", "ShowElementBorders", "Показать границы элементов"));
            visualRow.Children.Add(CreateDebugToggle("🔄", "Invert", "InvertColors", "Инвертировать цвета"));
            visualRow.Children.Add(CreateDebugSeparator());

            var resetAllButton = new Button
            {
                Content = "Reset All",
                Background = new ImmutableSolidColorBrush(0x40FF5555),
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 10,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                BorderThickness = new Thickness(0)
            };
            // Resetting the visual aids is left entirely to the command. The toggles update their
            // appearance only if that command changes the bound booleans the toggles observe.
            resetAllButton.Bind(Button.CommandProperty, new Binding("ResetDebugVisualizationsCommand"));
            ToolTip.SetTip(resetAllButton, "Сбросить все визуализации");
            visualRow.Children.Add(resetAllButton);

            return panel;
        }

        /// <summary>
        /// A new Border is created on every call because an Avalonia control can have only one
        /// visual parent. A single shared separator instance could not appear in several rows.
        /// </summary>
        private static Border CreateDebugSeparator()
        {
            return new Border
            {
                Width = 1,
                Height = 20,
                Background = new ImmutableSolidColorBrush(0x40FFFFFF)
            };
        }

        /// <summary>
        /// Shared style for row captions such as "Opacity:", so every label keeps the same light
        /// grey, size and vertical centring.
        /// </summary>
        private static TextBlock CreateDebugCaption(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new ImmutableSolidColorBrush(0xFFCCCCCC),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Builds a fixed 24×24 square button whose Command is bound by path, so the same factory
        /// serves both the decrease and the increase actions.
        /// </summary>
        private static Button CreateDebugStepButton(string content, string commandPath)
        {
            var button = new Button
            {
                Content = content,
                Width = 24,
                Height = 24,
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Background = new ImmutableSolidColorBrush(0x30FFFFFF),
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }

        /// <summary>
        /// Builds a fixed-size, centred text box bound to the given path. TextBox.Text binds
        /// two-way by default, so edits flow back to the view model.
        /// </summary>
        private static TextBox CreateDebugSizeBox(string textPath)
        {
            var textBox = new TextBox();
            textBox.Bind(TextBox.TextProperty, new Binding(textPath));
            textBox.Width = 65;
            textBox.Height = 26;
            textBox.FontSize = 12;
            textBox.Background = new ImmutableSolidColorBrush(0x20FFFFFF);
            textBox.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
            textBox.BorderThickness = new Thickness(1);
            textBox.BorderBrush = new ImmutableSolidColorBrush(0x40FFFFFF);
            textBox.CornerRadius = new CornerRadius(4);
            textBox.Padding = new Thickness(6, 2, 6, 2);
            textBox.TextAlignment = TextAlignment.Center;
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
            return textBox;
        }

        /// <summary>
        /// Builds a ToggleButton whose content is an icon beside a label, driven by one bound
        /// boolean path and carrying the given tooltip.
        /// </summary>
        private static ToggleButton CreateDebugToggle(string icon, string label, string checkedPath, string tip)
        {
            var toggle = new ToggleButton();
            // IsChecked binds two-way, so clicking the toggle flips the view model boolean, and a
            // reset performed in the view model unchecks the button.
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath));
            // Binding Background to the same boolean through BoolToDebugButtonBrushConverter makes
            // the fill follow the bound value, including changes made elsewhere such as by the
            // Reset All command.
            toggle.Bind(TemplatedControl.BackgroundProperty, new Binding(checkedPath)
            {
                Converter = BoolToDebugButtonBrushConverter.Instance
            });
            toggle.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
            toggle.FontSize = 11;
            toggle.CornerRadius = new CornerRadius(4);
            toggle.Padding = new Thickness(8, 4, 8, 4);
            toggle.BorderThickness = new Thickness(0);
            ToolTip.SetTip(toggle, tip);

            // The icon is drawn at size 10, while the label inherits the toggle's FontSize of 11.
            var toggleContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            toggleContent.Children.Add(new TextBlock { Text = icon, FontSize = 10 });
            toggleContent.Children.Add(new TextBlock { Text = label });
            toggle.Content = toggleContent;
            return toggle;
        }
    }
}
