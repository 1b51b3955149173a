/*
 * Builds one information row in code. An optional divider sits above a grid that holds a rounded
 * icon tile and up to two lines of wrapped text. ShowDivider, IconData and Text come from bindings
 * on the inherited DataContext. The icon stroke and text colour follow the TextPrimary resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using TalriRia.Services;
using PathGeometry = Avalonia.Media.Geometry;

namespace TalriRia.Views;

public partial class HomePage : UserControl
{
    private Control BuildInfoRow()
    {
        var row = new StackPanel();

        // The left margin of 38 equals the 28-wide icon column plus the 10-wide gap, so the
        // divider starts where the text starts.
        var separator = new Border
        {
            Height = 1,
            Margin = new Thickness(38, 0, 0, 0),
            Background = new ImmutableSolidColorBrush(0x1F808080)
        };
        separator.Bind(Visual.IsVisibleProperty, new Binding("ShowDivider"));
        row.Children.Add(separator);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,10,*"),
            Margin = new Thickness(0, 8, 0, 8)
        };
        row.Children.Add(grid);

        var iconPath = new Avalonia.Controls.Shapes.Path
        {
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        iconPath.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("IconData"));
        // A resource observable updates the stroke whenever TextPrimary's value changes, not just
        // at build time.
        iconPath.Bind(Shape.StrokeProperty, iconPath.GetResourceObservable("TextPrimary"));

        // The 24x24 canvas gives the path a fixed coordinate space, and the 18x18 Viewbox scales
        // it by 0.75 (18/24) to fit inside the 28-wide tile.
        var canvas = new Canvas
        {
            Width = 24,
            Height = 24
        };
        canvas.Children.Add(iconPath);

        var iconBox = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Background = new ImmutableSolidColorBrush(0x1F808080),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Viewbox
            {
                Width = 18,
                Height = 18,
                Child = canvas
            }
        };
        Grid.SetColumn(iconBox, 0);
        grid.Children.Add(iconBox);

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            FontSize = 14,
            LineHeight = 19
        };
        Grid.SetColumn(text, 2);
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        // AppFont is looked up once here and is applied only if it resolves to a FontFamily.
        // Otherwise the inherited font stays, and later changes to the resource are not tracked.
        if (this.TryFindResource("AppFont", out var appFont) && appFont is FontFamily fontFamily)
        {
            text.FontFamily = fontFamily;
        }
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextPrimary"));
        grid.Children.Add(text);

        return row;
    }
}
