/*
 * Builds one site row for a list: a thin separator stacked above a grid holding a round icon
 * badge, the site's name, an on/off switch and a remove button. Build_3 is the entry point, and
 * each helper creates one control, sets its layout and hands it to its caller, so the tree is put
 * together from the leaves up through nested calls. Content such as the name, icon, glyph and
 * switch state is bound to the row's DataContext, while the theme colours come from dynamic
 * resources. The remove button reaches past the row to the enclosing ItemsControl's DataContext
 * for its command.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System;

namespace TalriRia.Views.Sites.Groups
{
    public partial class Group01 : UserControl
    {
        private partial class XamlClosure_11
        {
            /// <summary>
            /// Stacks the separator above the row, so the line is drawn at the top edge of each row
            /// rather than below it; every call builds a fresh, unshared control tree.
            /// </summary>
            public static object Build_3(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.StackPanel();
                ((Avalonia.Controls.Panel)obj0).Children.Add(BuildSeparator(sp));
                ((Avalonia.Controls.Panel)obj0).Children.Add(BuildRow(sp));
                return obj0;
            }

            /// <summary>
            /// The separator is 0.5 units high and indented 65 from the left, so it does not span
            /// the full width under the icon column.
            /// </summary>
            static Avalonia.Controls.Border BuildSeparator(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Border();
                ((Avalonia.Layout.Layoutable)obj0).Height = 0.5;
                // A dynamic resource is used here rather than a fixed brush so the divider colour
                // follows theme changes after the control is built.
                obj0.Bind(Avalonia.Controls.Border.BackgroundProperty, new DynamicResourceExtension("ModeDivider"));
                ((Avalonia.Layout.Layoutable)obj0).Margin = new Avalonia.Thickness(65.0, 0.0, 0.0, 0.0);
                return obj0;
            }

            /// <summary>
            /// Six columns: 34 px for the icon, a 12 px spacer, a star column that takes all
            /// remaining width for the title, an auto-sized switch, another 12 px spacer and an
            /// auto-sized remove button. Columns 1 and 4 get no children and only add spacing.
            /// </summary>
            static Avalonia.Controls.Grid BuildRow(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Grid();
                obj0.ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions
                {
                    new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(34.0, Avalonia.Controls.GridUnitType.Pixel)),
                    new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(12.0, Avalonia.Controls.GridUnitType.Pixel)),
                    new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1.0, Avalonia.Controls.GridUnitType.Star)),
                    new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(0.0, Avalonia.Controls.GridUnitType.Auto)),
                    new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(12.0, Avalonia.Controls.GridUnitType.Pixel)),
                    new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(0.0, Avalonia.Controls.GridUnitType.Auto)),
                };
                ((Avalonia.Layout.Layoutable)obj0).Margin = new Avalonia.Thickness(14.0, 10.0, 12.0, 10.0);
                ((Avalonia.Controls.Panel)obj0).Children.Add(BuildIconHost(sp));
                ((Avalonia.Controls.Panel)obj0).Children.Add(BuildTitle(sp));
                ((Avalonia.Controls.Panel)obj0).Children.Add(BuildSwitch(sp));
                ((Avalonia.Controls.Panel)obj0).Children.Add(BuildRemoveButton(sp));
                return obj0;
            }

            /// <summary>
            /// Both badges share this 34x34 cell. Children added later render on top, so if HasIcon
            /// and ShowGlyph were both true the glyph badge would cover the image badge.
            /// </summary>
            static Avalonia.Controls.Panel BuildIconHost(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Panel();
                Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)obj0, 0);
                ((Avalonia.Layout.Layoutable)obj0).Width = 34.0;
                ((Avalonia.Layout.Layoutable)obj0).Height = 34.0;
                ((Avalonia.Controls.Panel)obj0).Children.Add(BuildImageBadge(sp));
                ((Avalonia.Controls.Panel)obj0).Children.Add(BuildGlyphBadge(sp));
                return obj0;
            }

            static Avalonia.Controls.Border BuildImageBadge(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Border();
                ((Avalonia.Layout.Layoutable)obj0).Width = 34.0;
                ((Avalonia.Layout.Layoutable)obj0).Height = 34.0;
                // A radius of 17 is half the 34 width and height, which turns the square border
                // into a circle.
                obj0.CornerRadius = new Avalonia.CornerRadius(17.0, 17.0, 17.0, 17.0);
                // A fixed, non-themed brush fills the badge behind the image, and ClipToBounds
                // keeps the image inside the rounded shape.
                obj0.Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u);
                ((Avalonia.Visual)obj0).ClipToBounds = true;
                // Visibility depends on the item's HasIcon value, not on whether Icon itself is
                // set.
                obj0.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasIcon"));
                obj0.Child = BuildIconImage(sp);
                return obj0;
            }

            /// <summary>
            /// The bound Icon is drawn at 20x20, centred inside the 34x34 badge, which leaves a
            /// 7-unit margin on each side.
            /// </summary>
            static Avalonia.Controls.Image BuildIconImage(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Image();
                obj0.Bind(Avalonia.Controls.Image.SourceProperty, new Binding("Icon"));
                ((Avalonia.Layout.Layoutable)obj0).Width = 20.0;
                ((Avalonia.Layout.Layoutable)obj0).Height = 20.0;
                ((Avalonia.Layout.Layoutable)obj0).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                ((Avalonia.Layout.Layoutable)obj0).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                return obj0;
            }

            static Avalonia.Controls.Border BuildGlyphBadge(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Border();
                ((Avalonia.Layout.Layoutable)obj0).Width = 34.0;
                ((Avalonia.Layout.Layoutable)obj0).Height = 34.0;
                obj0.CornerRadius = new Avalonia.CornerRadius(17.0, 17.0, 17.0, 17.0);
                // Unlike the image badge, this background comes from the item, so each site can
                // supply its own badge colour.
                obj0.Bind(Avalonia.Controls.Border.BackgroundProperty, new Binding("GlyphBackground"));
                obj0.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("ShowGlyph"));
                obj0.Child = BuildGlyphViewbox(sp);
                return obj0;
            }

            /// <summary>
            /// The Viewbox fits whatever size the canvas reports into 18x18. With the default
            /// uniform stretch, a GlyphCanvasSize of 24 is drawn at a scale of 0.75, and a size of
            /// 36 at 0.5.
            /// </summary>
            static Avalonia.Controls.Viewbox BuildGlyphViewbox(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Viewbox();
                ((Avalonia.Layout.Layoutable)obj0).Width = 18.0;
                ((Avalonia.Layout.Layoutable)obj0).Height = 18.0;
                ((Avalonia.Layout.Layoutable)obj0).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                ((Avalonia.Layout.Layoutable)obj0).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                obj0.Child = BuildGlyphCanvas(sp);
                return obj0;
            }

            static Avalonia.Controls.Canvas BuildGlyphCanvas(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Canvas();
                // Width and height both bind to the same value, so the glyph canvas stays square
                // and GlyphData should be expressed in that coordinate space.
                obj0.Bind(Avalonia.Layout.Layoutable.WidthProperty, new Binding("GlyphCanvasSize"));
                obj0.Bind(Avalonia.Layout.Layoutable.HeightProperty, new Binding("GlyphCanvasSize"));
                ((Avalonia.Controls.Panel)obj0).Children.Add(BuildGlyphPath(sp));
                return obj0;
            }

            static Avalonia.Controls.Shapes.Path BuildGlyphPath(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Shapes.Path();
                // The geometry comes from the item and is filled, not stroked, with a fixed brush.
                obj0.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("GlyphData"));
                ((Avalonia.Controls.Shapes.Shape)obj0).Fill = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u);
                return obj0;
            }

            static Avalonia.Controls.TextBlock BuildTitle(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.TextBlock();
                // Column 2 is the star column, so a long name takes the free width between the
                // icon and the switch.
                Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)obj0, 2);
                obj0.Bind(Avalonia.Controls.TextBlock.TextProperty, new Binding("Name"));
                var app = Avalonia.Application.Current;
                // The font is looked up once, when the row is built, and does not follow later
                // resource changes. If there is no current application, the resource is missing,
                // or it is not a FontFamily, the TextBlock keeps its default font.
                if (app != null && app.TryFindResource("AppFont", out var appFont) && appFont is Avalonia.Media.FontFamily fontFamily)
                    ((Avalonia.Controls.TextBlock)obj0).FontFamily = fontFamily;
                ((Avalonia.Controls.TextBlock)obj0).FontWeight = Avalonia.Media.FontWeight.Medium;
                ((Avalonia.Controls.TextBlock)obj0).FontSize = 15.0;
                // The foreground is a dynamic resource, so unlike the font it updates when the
                // theme's TextPrimary changes.
                obj0.Bind(Avalonia.Controls.TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
                ((Avalonia.Layout.Layoutable)obj0).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                return obj0;
            }

            static Avalonia.Controls.Primitives.ToggleButton BuildSwitch(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Primitives.ToggleButton();
                // The siteSwitch class is what lets a style elsewhere match this toggle and give
                // it its look.
                Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)obj0, 3);
                ((Avalonia.StyledElement)obj0).Classes.Add("siteSwitch");
                // Two-way binding writes the toggle state back to the item's IsEnabled property.
                // This is a property of the bound data, not the button's own IsEnabled.
                obj0.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("IsEnabled") { Mode = BindingMode.TwoWay });
                return obj0;
            }

            static Avalonia.Controls.Button BuildRemoveButton(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Button();
                Avalonia.Controls.Grid.SetColumn((Avalonia.Controls.Control)obj0, 5);
                // The row's DataContext is a single site, so the command is taken from the nearest
                // ancestor ItemsControl's DataContext instead. Until the button is attached under
                // such an ancestor, the binding finds no source and the command stays unset.
                obj0.Bind(Avalonia.Controls.Button.CommandProperty, new Binding("DataContext.RemoveSiteCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Avalonia.Controls.ItemsControl) }
                });
                // A binding with no path passes the row's own DataContext, the site item, as the
                // command parameter, so one shared command knows which row to remove.
                obj0.Bind(Avalonia.Controls.Button.CommandParameterProperty, new Binding());
                ((Avalonia.Layout.Layoutable)obj0).Width = 28.0;
                ((Avalonia.Layout.Layoutable)obj0).Height = 28.0;
                ((Avalonia.Controls.Primitives.TemplatedControl)obj0).CornerRadius = new Avalonia.CornerRadius(14.0, 14.0, 14.0, 14.0);
                // A corner radius of 14 on a 28x28 button makes it round, and it reuses the
                // divider colour as its fill.
                obj0.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ModeDivider"));
                ((Avalonia.Controls.Primitives.TemplatedControl)obj0).BorderThickness = new Avalonia.Thickness(0.0, 0.0, 0.0, 0.0);
                ((Avalonia.Controls.Primitives.TemplatedControl)obj0).Padding = new Avalonia.Thickness(0.0, 0.0, 0.0, 0.0);
                ((Avalonia.Layout.Layoutable)obj0).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                ((Avalonia.Controls.ContentControl)obj0).HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                ((Avalonia.Controls.ContentControl)obj0).VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
                ((Avalonia.Controls.ContentControl)obj0).Content = BuildRemoveIcon(sp);
                return obj0;
            }

            /// <summary>
            /// Symbol, Size and Weight are set as given, and a Viewbox-drawn cross is also placed
            /// as the icon's Child.
            /// </summary>
            static TalriRia.Controls.SfIcon BuildRemoveIcon(IServiceProvider sp)
            {
                var obj0 = new TalriRia.Controls.SfIcon();
                obj0.Symbol = "xmark";
                obj0.Size = 12.0;
                obj0.Weight = "semibold";
                // TextSecondary is bound dynamically here and again on the cross's stroke, so both
                // follow theme changes together.
                obj0.Bind(TalriRia.Controls.SfIcon.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
                ((Avalonia.Layout.Layoutable)obj0).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                ((Avalonia.Layout.Layoutable)obj0).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                obj0.Child = BuildCrossViewbox(sp);
                return obj0;
            }

            /// <summary>
            /// The 24x24 canvas is fitted into 16x16, a scale of 2/3, so the 2-unit stroke below
            /// renders at about 1.33 units.
            /// </summary>
            static Avalonia.Controls.Viewbox BuildCrossViewbox(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Viewbox();
                ((Avalonia.Layout.Layoutable)obj0).Width = 16.0;
                ((Avalonia.Layout.Layoutable)obj0).Height = 16.0;
                obj0.Child = BuildCrossCanvas(sp);
                return obj0;
            }

            static Avalonia.Controls.Canvas BuildCrossCanvas(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Canvas();
                ((Avalonia.Layout.Layoutable)obj0).Width = 24.0;
                ((Avalonia.Layout.Layoutable)obj0).Height = 24.0;
                ((Avalonia.Controls.Panel)obj0).Children.Add(BuildCrossPath(sp));
                return obj0;
            }

            static Avalonia.Controls.Shapes.Path BuildCrossPath(IServiceProvider sp)
            {
                var obj0 = new Avalonia.Controls.Shapes.Path();
                // Two line segments in the 24-unit canvas, from (6,6) to (18,18) and from (18,6)
                // to (6,18), which cross at the centre.
                obj0.Data = Avalonia.Media.Geometry.Parse("M6 6l12 12M18 6L6 18");
                // Stroke only, with no fill. Round caps soften the four line ends.
                obj0.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension("TextSecondary"));
                ((Avalonia.Controls.Shapes.Shape)obj0).StrokeThickness = 2.0;
                ((Avalonia.Controls.Shapes.Shape)obj0).StrokeLineCap = Avalonia.Media.PenLineCap.Round;
                return obj0;
            }
        }
    }
}
