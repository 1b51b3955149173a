/*
 * Builds one info row's visual tree in code and holds the settings record for a picture animation.
 * The row stacks a thin divider above a three-column grid: an icon tile, a gap column sized by
 * IconTextGap, and wrapping text. Every changing value is bound by name to the row's data context,
 * so any object exposing ShowDivider, Icon and Text can drive it.
 */
using System;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TalriRia.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace TalriRia.Views;

public partial class HomePage : UserControl
{
    /// <summary>Width of the gap column between an info row's icon tile and its text.</summary>
    private const double IconTextGap = 10;

    /// <summary>
    /// Set and Curve have defaults, so they are never null on a new instance; Done has no default
    /// and stays null until assigned.
    /// </summary>
    private sealed class PictureTween
    {
        public double From;
        public double To;
        public double Ms;
        public long StartTs;
        public Easing Curve = new LinearEasing();
        public Action<double> Set = _ => { };
        public Action Done;
    }

    private static Control BuildInfoRow()
    {
        var row = new StackPanel();

        // The left margin indents the divider past the 28-pixel icon column, and it shares its
        // faint translucent grey with the icon tile.
        var divider = new Border
        {
            Height = 1,
            Margin = new Thickness(38, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromUInt32(0x1F808080))
        };
        // When ShowDivider is false the border is not drawn and takes no space in the StackPanel,
        // so the grid moves up.
        divider.Bind(Visual.IsVisibleProperty, new Binding("ShowDivider"));
        row.Children.Add(divider);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(28, GridUnitType.Pixel),
                new ColumnDefinition(IconTextGap, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star)
            },
            Margin = new Thickness(0, 8, 0, 8)
        };

        var iconTile = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromUInt32(0x1F808080)),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(iconTile, 0);

        var icon = new Path
        {
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        icon.Bind(Path.DataProperty, new Binding("Icon"));
        icon[!Shape.StrokeProperty] = new DynamicResourceExtension("TextPrimary");

        // Icon data is drawn in 24-unit coordinates, and the Viewbox scales it to 18 pixels, so a
        // stroke of 2 shows as 1.5.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(icon);

        iconTile.Child = new Viewbox
        {
            Width = 18,
            Height = 18,
            Child = canvas
        };
        grid.Children.Add(iconTile);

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
        // The font is looked up once at build time; if it is missing or not a FontFamily, the
        // default font stays.
        if (Application.Current != null
            && Application.Current.TryFindResource("AppFont", out var font)
            && font is FontFamily family)
        {
            text.FontFamily = family;
        }
        // A dynamic resource lets the text colour follow TextPrimary when theme resources change.
        text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary");
        grid.Children.Add(text);

        row.Children.Add(grid);
        return row;
    }
}
