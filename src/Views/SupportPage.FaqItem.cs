/*
 * Builds the visual tree for one FAQ list entry in code: a rounded, shadowed card holding a
 * full-width button, whose content is a four-column grid of icon, spacer, question text and
 * chevron. The button runs an OpenFaqCommand taken from the nearest ItemsControl's data context
 * and passes its own item as the parameter. Each item is expected to expose Icon, IconColor and
 * Question. Colors come from dynamic resources, so they follow theme changes, while the font and
 * chevron geometry are read once when the entry is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using TalriRia.Converters;

namespace TalriRia.Views;

public partial class SupportPage : UserControl
{
    private static Control BuildFaqItem()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(16.0, 16.0, 16.0, 16.0),
            BoxShadow = BoxShadows.Parse("0 3 6 0 #0A000000")
        };

        var button = new Button
        {
            BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0),
            CornerRadius = new CornerRadius(16.0, 16.0, 16.0, 16.0),
            Padding = new Thickness(16.0, 14.0, 16.0, 14.0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // The command lives on the list's data context, not on the item, so the binding climbs to
        // the nearest ItemsControl ancestor; outside an ItemsControl the button has no command.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenFaqCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty binding passes the current item itself, so the command knows which question was
        // tapped.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(Button.BackgroundProperty, new DynamicResourceExtension("CardDefault"));

        // These styles target the template's ContentPresenter. On hover the background stays at
        // CardDefault, so hovering shows no tint.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("CardDefault"))
            }
        });
        // Pressing switches to HoverMedium, and scale(1,1) keeps the card at its normal size while
        // pressed.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("HoverMedium")),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1,1)"))
            }
        });

        // Columns are a 24px icon, a 12px gap, a star column where the title takes the remaining
        // width, and an auto column sized to the chevron.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(24.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(12.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            }
        };

        var icon = new PathIcon
        {
            Width = AppleSfIcons.FaqListIconSize,
            Height = AppleSfIcons.FaqListIconSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(PathIcon.DataProperty, new Binding("Icon") { Converter = SfSymbolToGeometryConverter.Instance });
        icon.Bind(PathIcon.ForegroundProperty, new Binding("IconColor") { Converter = FaqIconColorToBrushConverter.Instance });
        grid.Children.Add(icon);

        var title = new TextBlock
        {
            FontSize = 15.0,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 2);
        title.Bind(TextBlock.TextProperty, new Binding("Question"));
        // If AppFont is missing or is not a FontFamily, the title keeps its inherited font.
        if (Application.Current?.TryFindResource("AppFont", out var font) == true && font is FontFamily fontFamily)
        {
            title.FontFamily = fontFamily;
        }
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        grid.Children.Add(title);

        var chevron = new Avalonia.Controls.Shapes.Path
        {
            Width = 7.0,
            Height = 12.0,
            Stretch = Stretch.Uniform,
            StrokeThickness = 2.0,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8.0, 0.0, 2.0, 0.0)
        };
        Grid.SetColumn(chevron, 3);
        // Without a ChevronRightStrokeGeometry resource the path has no data and the chevron draws
        // nothing, though its margin still takes space.
        if (Application.Current?.TryFindResource("ChevronRightStrokeGeometry", out var geometry) == true && geometry is Geometry chevronGeometry)
        {
            chevron.Data = chevronGeometry;
        }
        chevron.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension("FaqChevron"));
        grid.Children.Add(chevron);

        // The finished grid is the button's content, and the card wraps the button; the card is
        // what the caller receives.
        button.Content = grid;
        card.Child = button;
        return card;
    }
}
