/*
 * Builds one service row in code: a grid holding an icon, a title and subtitle, and a switch, with
 * a thin divider underneath. Every changing value comes from bindings against the row's data
 * context, so the same tree can serve each item. The icon cell stacks four 38-pixel circles in one
 * Panel, and bound visibility flags decide which ones show. Static resources are looked up once
 * through the service provider given to Build_2, while theme colours use dynamic resources and
 * follow later theme changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalriRia.Views.Sites.Groups {
    public partial class Group01 : UserControl {
        private partial class XamlClosure_11 {
            /// <summary>
            /// Returns a StackPanel rather than the grid so that the divider can sit below the row.
            /// serviceProvider must be able to resolve static resources, because every Resource
            /// call passes it to StaticResourceExtension.
            /// </summary>
            public static object Build_2(IServiceProvider serviceProvider) {
                var root = new StackPanel();

                // Column 1 holds nothing and acts as a 13-pixel gap between icon and text. The
                // star column takes whatever width the icon, gap and auto-sized switch leave.
                var row = new Grid {
                    ColumnDefinitions = new ColumnDefinitions {
                        new ColumnDefinition(new GridLength(38d, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(13d, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
                    },
                    Margin = new Thickness(14d, 11d, 14d, 11d)
                };
                root.Children.Add(row);

                // A Panel lays all its children over the same area, so the four circles share this
                // square. If more than one visibility flag is true, circles added later draw over
                // earlier ones.
                var icon = new Panel { Width = 38d, Height = 38d };
                Grid.SetColumn(icon, 0);
                row.Children.Add(icon);

                var imageCircle = CreateCircle();
                imageCircle.Bind(Border.BackgroundProperty, new Binding("IconBackground"));
                // Clipping keeps the 26-pixel image inside the circle's bounds.
                imageCircle.ClipToBounds = true;
                imageCircle.Bind(Visual.IsVisibleProperty, new Binding("HasIconImage"));
                var iconImage = new Image {
                    Width = 26d,
                    Height = 26d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                iconImage.Bind(Image.SourceProperty, new Binding("IconImage"));
                imageCircle.Child = iconImage;
                icon.Children.Add(imageCircle);

                var glyphCircle = CreateCircle();
                glyphCircle.Bind(Border.BackgroundProperty, new Binding("IconBackground"));
                glyphCircle.ClipToBounds = true;
                glyphCircle.Bind(Visual.IsVisibleProperty, new Binding("HasIconGlyph"));
                // The Viewbox scales the canvas, sized by IconGlyphSize, to 24 pixels, so glyph
                // data in any coordinate range fits. For example, an IconGlyphSize of 48 is drawn
                // at half scale.
                var glyphBox = new Viewbox {
                    Width = 24d,
                    Height = 24d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var glyphCanvas = new Canvas();
                glyphCanvas.Bind(Layoutable.WidthProperty, new Binding("IconGlyphSize"));
                glyphCanvas.Bind(Layoutable.HeightProperty, new Binding("IconGlyphSize"));
                var glyph = new Avalonia.Controls.Shapes.Path();
                glyph.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("IconGlyph"));
                // The glyph fill is fixed white whatever the theme, so it relies on IconBackground
                // for contrast.
                glyph.Fill = new ImmutableSolidColorBrush(Colors.White);
                glyphCanvas.Children.Add(glyph);
                glyphBox.Child = glyphCanvas;
                glyphCircle.Child = glyphBox;
                icon.Children.Add(glyphCircle);

                var brandCircle = CreateCircle();
                // This circle binds no background, so the brand drawing itself fills it.
                // UniformToFill can overflow the circle, and clipping trims the excess.
                brandCircle.ClipToBounds = true;
                brandCircle.Bind(Visual.IsVisibleProperty, new Binding("HasBrandIcon"));
                // Each of the three images is visible only when BrandKey matches its key. A
                // BrandKey with no match leaves the circle empty even when HasBrandIcon is true.
                var brandIcons = new Panel();
                brandIcons.Children.Add(CreateBrandImage(serviceProvider, "SvcWhatsappDrawing", "whatsapp"));
                brandIcons.Children.Add(CreateBrandImage(serviceProvider, "SvcInstagramDrawing", "instagram"));
                brandIcons.Children.Add(CreateBrandImage(serviceProvider, "SvcClaudeDrawing", "claude"));
                brandCircle.Child = brandIcons;
                icon.Children.Add(brandCircle);

                var chatgptCircle = CreateCircle();
                chatgptCircle.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SvcChatgptBg"));
                chatgptCircle.Bind(Visual.IsVisibleProperty, new Binding("IsChatgpt"));
                var chatgptBox = new Viewbox {
                    Width = 28d,
                    Height = 28d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The canvas is fixed at 512 units, so the glyph geometry is taken to lie in a 512
                // by 512 space. The 28-pixel Viewbox scales it by 28/512, about 0.055.
                var chatgptCanvas = new Canvas { Width = 512d, Height = 512d };
                var chatgptGlyph = new Avalonia.Controls.Shapes.Path {
                    Data = Resource(serviceProvider, "SvcChatgptGlyphGeometry") as Geometry
                };
                chatgptGlyph.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new DynamicResourceExtension("SvcChatgptFg"));
                chatgptCanvas.Children.Add(chatgptGlyph);
                chatgptBox.Child = chatgptCanvas;
                chatgptCircle.Child = chatgptBox;
                icon.Children.Add(chatgptCircle);

                var texts = new StackPanel {
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 2d
                };
                Grid.SetColumn(texts, 2);
                row.Children.Add(texts);

                var title = new TextBlock();
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                // Falls back to the TextBlock's current font family when AppFont does not resolve
                // to a FontFamily.
                title.FontFamily = Resource(serviceProvider, "AppFont") as FontFamily ?? title.FontFamily;
                title.FontWeight = FontWeight.Medium;
                title.FontSize = 16d;
                title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
                texts.Children.Add(title);

                var subtitle = new TextBlock();
                subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                subtitle.FontFamily = Resource(serviceProvider, "AppFont") as FontFamily ?? subtitle.FontFamily;
                subtitle.FontSize = 12d;
                subtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
                texts.Children.Add(subtitle);

                var toggle = new ToggleButton();
                Grid.SetColumn(toggle, 3);
                toggle.Classes.Add("siteSwitch");
                // TwoWay makes flipping the switch write IsEnabled back to the data context. The
                // siteSwitch class lets a style give the ToggleButton its look.
                toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled") { Mode = BindingMode.TwoWay });
                row.Children.Add(toggle);

                var divider = new Border();
                divider.Classes.Add("row-divider");
                divider.Height = 0.5;
                divider.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ModeDivider"));
                // The left inset of 65 is the 14 row margin plus the 38 icon plus the 13 gap, so
                // the divider starts under the text column.
                divider.Margin = new Thickness(65d, 0d, 0d, 0d);
                root.Children.Add(divider);

                return root;
            }

            /// <summary>
            /// A corner radius of 19, half the 38-pixel size, rounds the square into a circle.
            /// </summary>
            private static Border CreateCircle() {
                return new Border {
                    Width = 38d,
                    Height = 38d,
                    CornerRadius = new CornerRadius(19d)
                };
            }

            private static Image CreateBrandImage(IServiceProvider serviceProvider, string resourceKey, string brandKey) {
                var image = new Image {
                    Source = Resource(serviceProvider, resourceKey) as IImage,
                    Stretch = Stretch.UniformToFill
                };
                // ObjectConverters.Equal compares BrandKey with this image's brandKey and is true
                // only when they are equal.
                image.Bind(Visual.IsVisibleProperty, new Binding("BrandKey") {
                    Converter = ObjectConverters.Equal,
                    ConverterParameter = brandKey
                });
                return image;
            }

            /// <summary>
            /// Resolves the key once, when the row is built. Later changes to that resource do not
            /// reach controls built from it.
            /// </summary>
            private static object? Resource(IServiceProvider serviceProvider, string key) {
                return new StaticResourceExtension(key).ProvideValue(serviceProvider);
            }
        }
    }
}
