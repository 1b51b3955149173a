/*
 * Builds the home page's list entry rows in code: each row is a hairline divider stacked above a
 * grid holding an icon tile and a title. All bindings carry no explicit source, so each row reads
 * ShowDivider, IconData and Title from whatever DataContext it is given. Colours come from the
 * TextPrimary resource, while the font is resolved once when the row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using TalriRia.Services;
using TalriRia.ViewModels;
using SettingsJson = TalriRia.Models.SimpleJsonSettings;

namespace TalriRia.Views
{
    public partial class HomePage : UserControl
    {
        public HomePage()
        {
            InitializeComponent();
        }

        private Control BuildEntryRow()
        {
            // The divider is stacked above the row's content, so it shows as a separator between
            // consecutive entries.
            var root = new StackPanel();

            // The left margin of 38 equals the 28 icon column plus the 10 gap, so the line starts
            // under the title rather than under the icon.
            var divider = new Border
            {
                Height = 1,
                Margin = new Thickness(38, 0, 0, 0),
                Background = new ImmutableSolidColorBrush(0x1F808080)
            };
            divider.Bind(IsVisibleProperty, new Binding("ShowDivider"));
            root.Children.Add(divider);

            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("28,10,*"),
                Margin = new Thickness(0, 8, 0, 8)
            };
            root.Children.Add(row);

            var iconTile = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(8),
                Background = new ImmutableSolidColorBrush(0x1F808080),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconTile, 0);
            row.Children.Add(iconTile);

            // Icon geometry laid out on the 24x24 canvas is scaled into this 18x18 box by a factor
            // of 0.75, so a point at 24 is drawn at 18.
            var iconBox = new Viewbox
            {
                Width = 18,
                Height = 18
            };
            iconTile.Child = iconBox;

            var iconCanvas = new Canvas
            {
                Width = 24,
                Height = 24
            };
            iconBox.Child = iconCanvas;

            var iconPath = new Path
            {
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            };
            iconPath.Bind(Path.DataProperty, new Binding("IconData"));
            // This is a dynamic resource binding, so the stroke keeps following TextPrimary if
            // that resource changes after the row is built.
            iconPath.Bind(Shape.StrokeProperty, new DynamicResourceExtension("TextPrimary"));
            iconCanvas.Children.Add(iconPath);

            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                FontSize = 14,
                LineHeight = 19
            };
            Grid.SetColumn(title, 2);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Unlike the brushes, the font is looked up only once, here; if no AppFont FontFamily
            // is found, the title keeps its inherited font.
            if (this.TryFindResource("AppFont", out var font) && font is FontFamily fontFamily)
            {
                title.FontFamily = fontFamily;
            }
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            row.Children.Add(title);

            return root;
        }
    }
}
