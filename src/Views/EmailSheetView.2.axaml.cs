/*
 * Builds pieces of the email sheet in code: icon geometries parsed from path markup, solid colour
 * brushes, and the panels and templated controls for chips and code cells. Chip buttons bind their
 * text and automation name to the data context itself and send clicks to the owning view's
 * OnChipClick handler. Each code cell layers a frame, an active highlight and a digit in one
 * Panel, sized and toggled through single-property bindings built by PathBinding. ApplyAppFont
 * reads the view's AppFont resource so that text uses the app font.
 */
namespace TalriRia.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

public partial class EmailSheetView : UserControl
{
    private static class SheetTemplates
    {
        /// <summary>
        /// Every icon method parses its path markup again on each call, so each caller gets its own
        /// new Geometry instance.
        /// </summary>
        public static Geometry CheckIcon() => StreamGeometry.Parse("M20 6 L9 17 L4 12");

        public static Geometry EditIcon() => StreamGeometry.Parse("M4 20 L4.9 16.1 L16.6 4.4 A2.1 2.1 0 0 1 19.6 7.4 L7.9 19.1 Z M14.5 6.5 L17.5 9.5");

        public static Geometry ClockIcon() => StreamGeometry.Parse("M12 2 A10 10 0 1 0 12 22 A10 10 0 1 0 12 2 Z M12 6 V12 L16 14");

        public static Geometry WarningIcon() => StreamGeometry.Parse("M21.73 18 L13.73 4 A2 2 0 0 0 10.25 4 L2.25 18 A2 2 0 0 0 4 21 H20 A2 2 0 0 0 21.73 18 Z M12 9 V13 M12 17 H12.01");

        public static Geometry OfflineIcon() => StreamGeometry.Parse("M12 20 H12.01 M8.5 16.43 A5 5 0 0 1 15.5 16.43 M5 12.86 A10 10 0 0 1 10.17 10.17 M19 12.86 A10 10 0 0 0 16.99 11.34 M2 8.82 A15 15 0 0 1 6.18 6.18 M22 8.82 A15 15 0 0 0 10.71 5.06 M2 2 L22 22");

        public static Geometry UserIcon() => StreamGeometry.Parse("M19 21 V19 A4 4 0 0 0 15 15 H9 A4 4 0 0 0 5 19 V21 M12 3 A4 4 0 1 0 12 11 A4 4 0 1 0 12 3 Z");

        public static Geometry VerifiedIcon() => StreamGeometry.Parse("M3.85 8.62 A4 4 0 0 1 8.63 3.85 A4 4 0 0 1 15.37 3.85 A4 4 0 0 1 20.15 8.63 A4 4 0 0 1 20.15 15.37 A4 4 0 0 1 15.38 20.15 A4 4 0 0 1 8.63 20.15 A4 4 0 0 1 3.85 15.38 A4 4 0 0 1 3.85 8.62 Z M9 12 L11 14 L15 10");

        public static Geometry LockIcon() => StreamGeometry.Parse("M5 11 H19 A2 2 0 0 1 21 13 V20 A2 2 0 0 1 19 22 H5 A2 2 0 0 1 3 20 V13 A2 2 0 0 1 5 11 Z M7 11 V7 A5 5 0 0 1 17 7 V11");

        public static Geometry ErrorIcon() => StreamGeometry.Parse("M12 2 A10 10 0 1 0 12 22 A10 10 0 1 0 12 2 Z M9 9 L15 15 M15 9 L9 15");

        /// <summary>
        /// Each call allocates a new brush, so callers never share or mutate one brush instance.
        /// </summary>
        public static IBrush ErrorBrush() => new SolidColorBrush { Color = Color.FromUInt32(4294916912U) };

        public static IBrush SuccessBrush() => new SolidColorBrush { Color = Color.FromUInt32(4281648985U) };

        public static IBrush WarningBrush() => new SolidColorBrush { Color = Color.FromUInt32(4294939904U) };

        public static Panel CreateChipsPanel() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8.0
        };

        /// <summary>
        /// Builds a chip for one item and relies on the item being the chip's data context.
        /// </summary>
        public static Control CreateChip(EmailSheetView view)
        {
            var chip = new Button();
            chip.Classes.Add("plate");
            chip.Classes.Add("chip");
            chip.Click += view.OnChipClick;
            // A compiled binding with no path binds to the data context itself, so screen readers
            // announce the raw item.
            chip.Bind(AutomationProperties.NameProperty, new CompiledBindingExtension());

            var label = new TextBlock();
            chip.Content = label;
            // The same item is shown with the format applied, so an item "sam" displays as "@sam".
            label.Bind(TextBlock.TextProperty, new CompiledBindingExtension { StringFormat = "@{0}" });
            label.FontSize = 14.0;
            label.FontWeight = FontWeight.Medium;
            ApplyAppFont(view, label);

            return chip;
        }

        public static Panel CreateCodePanel() => new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        public static Control CreateCodeCell(EmailSheetView view)
        {
            // Frame, highlight and digit are added to a plain Panel, so they overlap in the same
            // area and later children draw over earlier ones.
            var cell = new Panel();
            cell.Bind(Layoutable.WidthProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.gea()));
            cell.Bind(Layoutable.HeightProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.ged()));

            var frame = new Border();
            cell.Children.Add(frame);
            frame.Classes.Add("codeCell");
            // Adds the "error" style class to the frame while the bound value is true and removes
            // it when false.
            frame.BindClass("error", PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.geg()), null);
            frame.Bind(Layoutable.WidthProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.gej()));
            frame.Bind(Layoutable.HeightProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.ged()));
            // The frame and highlight may be bound narrower than the cell, and right alignment
            // keeps them against the cell's right edge.
            frame.HorizontalAlignment = HorizontalAlignment.Right;

            var highlight = new Border();
            cell.Children.Add(highlight);
            highlight.Classes.Add("codeActive");
            // The highlight layer sits above the frame and shows only while its bound flag is
            // true.
            highlight.Bind(Visual.IsVisibleProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.gem()));
            highlight.Bind(Layoutable.WidthProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.gej()));
            highlight.Bind(Layoutable.HeightProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.ged()));
            highlight.HorizontalAlignment = HorizontalAlignment.Right;

            var digit = new TextBlock();
            cell.Children.Add(digit);
            digit.Bind(TextBlock.TextProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.gep()));
            digit.Bind(TextBlock.FontSizeProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.ges()));
            digit.FontWeight = FontWeight.Bold;
            ApplyAppFont(view, digit);
            // Foreground follows the TextPrimary resource through an observable, so it updates if
            // that resource changes, unlike the font set once just above.
            digit.Bind(TextBlock.ForegroundProperty, digit.GetResourceObservable("TextPrimary"));
            digit.HorizontalAlignment = HorizontalAlignment.Right;
            digit.VerticalAlignment = VerticalAlignment.Bottom;

            return cell;
        }

        public static Panel CreateStackPanel() => new StackPanel
        {
            Spacing = 8.0
        };

        /// <summary>
        /// Wraps one property into a compiled binding path that reads the value from the data
        /// context and listens for change notifications.
        /// </summary>
        private static CompiledBindingExtension PathBinding(IPropertyInfo property) =>
            new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        private static void ApplyAppFont(EmailSheetView view, TextBlock text)
        {
            // If AppFont is missing or is not a FontFamily, the text keeps its inherited font.
            if (view.FindResource("AppFont") is FontFamily font)
            {
                text.FontFamily = font;
            }
        }
    }
}
