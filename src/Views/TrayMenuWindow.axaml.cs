/*
 * Builds the tray menu window's entire visual tree in code. It sets the window chrome, registers
 * icon geometries that are built lazily, adds styles, and then creates a transparent backdrop
 * holding a host stack with two alternative cards (full and compact) and a hidden variant bar.
 * Text, switch state, enablement and status brushes are bound to the DataContext (StatusTitle,
 * IsOn, CanToggle and so on), while colours come from dynamic resources, so theme changes flow
 * through. Named elements are registered in a NameScope that is attached to the window only at the
 * end, which lets the window's handlers find Host, Card, Strict, DebugBar, DebugText and
 * IconStyleBtn by name.
 */
using System;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace TalriRia.Views;

public partial class TrayMenuWindow : Window
{
    /// <summary>
    /// Fills the given window with its controls. The order of steps matters: the icon resources
    /// must be registered before any CreateIconPath call, because that lookup happens immediately,
    /// and every name must be registered before the scope is completed at the end.
    /// </summary>
    private static void Populate(IServiceProvider serviceProvider, TrayMenuWindow window)
    {
        // Named controls are collected here first and are only attached to the window as its name
        // scope at the end of Populate.
        var nameScope = new NameScope();

        window.Title = "Дед Proxy";
        // With no system frame, no taskbar entry and Topmost set, the window behaves like a popup.
        // SizeToContent makes it exactly as large as the host plus its shadow margin.
        window.SystemDecorations = SystemDecorations.None;
        window.ShowInTaskbar = false;
        window.Topmost = true;
        window.CanResize = false;
        window.ShowActivated = true;
        window.SizeToContent = SizeToContent.WidthAndHeight;
        // Manual means the window is not centred automatically, so its Position has to be set
        // explicitly before or after showing it.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // The transparent background lets the rounded corners and the shadow margin show what lies
        // behind the window.
        window.Background = Brushes.Transparent;

        var resources = (ResourceDictionary)window.Resources;
        // Each factory runs only on the first lookup of its key, so a Build* method is called only
        // when a Path actually asks for that geometry.
        resources.AddDeferred("TrayHomeLine", _ => BuildTrayHomeLine());
        resources.AddDeferred("TrayHomeOutline", _ => BuildTrayHomeOutline());
        resources.AddDeferred("TrayHeadsetLine", _ => BuildTrayHeadsetLine());
        resources.AddDeferred("TrayHeadsetMic", _ => BuildTrayHeadsetMic());
        resources.AddDeferred("TrayProfileLine", _ => BuildTrayProfileLine());
        resources.AddDeferred("TrayChatLine", _ => BuildTrayChatLine());
        resources.AddDeferred("TrayUserLine", _ => BuildTrayUserLine());
        resources.AddDeferred("TrayExitOutline", _ => BuildTrayExitOutline());
        resources.AddDeferred("TrayExitLine", _ => BuildTrayExitLine());

        // If AppFont is missing, the reference cast of null yields null rather than throwing, and
        // that null then flows into every FontFamily setter below.
        var appFont = (FontFamily)window.FindResource("AppFont")!;

        AddStyles(window, appFont);

        // The backdrop fills the whole window, including the shadow margin. Its background is
        // transparent but not null, which keeps it hit-testable, so clicks outside the cards still
        // land on it.
        var backdrop = new Panel
        {
            Name = "Backdrop",
            Background = Brushes.Transparent
        };
        nameScope.Register("Backdrop", backdrop);
        // The Direct and Bubble strategies catch presses on the backdrop itself and presses that
        // bubble up from its children. Because handledEventsToo is left false, presses already
        // marked handled, such as those a Button consumes, are not delivered here.
        backdrop.AddHandler(InputElement.PointerPressedEvent, window.OnRootPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        window.Content = backdrop;

        // The host starts invisible and shifted 6px down. Later changes to Opacity and
        // RenderTransform animate through the transitions below, giving a fade plus a slide.
        // Margin of ShadowMargin on every side leaves room for the box shadows to render inside
        // the window bounds.
        var host = new StackPanel
        {
            Name = "Host",
            Margin = new Thickness(ShadowMargin, ShadowMargin, ShadowMargin, ShadowMargin),
            Spacing = 8,
            Opacity = 0,
            RenderTransform = TransformOperations.Parse("translateY(6px)"),
            Transitions = new Transitions
            {
                new DoubleTransition
                {
                    // The opacity fade (140ms) finishes before the 200ms slide, so the card is
                    // fully visible while it is still settling into place.
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(140),
                    Easing = new CubicEaseOut()
                },
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(200),
                    Easing = new CubicEaseOut()
                }
            }
        };
        nameScope.Register("Host", host);
        backdrop.Children.Add(host);

        // Full menu card
        var card = new Border
        {
            Name = "Card",
            Width = 300,
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 8 24 0 #33000000")
        };
        // Registered by name for lookups. The Name also makes the Card-only stroke style in
        // AddStyles apply to this card's icons.
        nameScope.Register("Card", card);
        // A dynamic resource binding, so the card repaints when the theme's BgCard or Divider
        // resource changes.
        BindResource(card, Border.BackgroundProperty, "BgCard");
        BindResource(card, Border.BorderBrushProperty, "Divider");
        host.Children.Add(card);

        var cardContent = new StackPanel { Margin = new Thickness(8) };
        card.Child = cardContent;

        var statusBox = new Border
        {
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(12),
            Transitions = new Transitions
            {
                new BrushTransition
                {
                    // When CardBackground changes with the connection status, the new brush
                    // cross-fades in over 250ms instead of switching instantly.
                    Property = Border.BackgroundProperty,
                    Duration = TimeSpan.FromMilliseconds(250)
                }
            }
        };
        statusBox.Bind(Border.BackgroundProperty, new Binding("BannerBrush"));
        cardContent.Children.Add(statusBox);

        // The star column gives the text all remaining width and the Auto column gives the switch
        // its natural width, so long titles are trimmed rather than pushing the switch out.
        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        statusBox.Child = statusGrid;

        var statusText = new Panel
        {
            Margin = new Thickness(4, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(statusText, 0);
        statusGrid.Children.Add(statusText);

        // Invisible placeholder that keeps the height of two text lines
        var sizer = new StackPanel
        {
            Spacing = 1,
            Opacity = 0,
            IsHitTestVisible = false
        };
        // These font sizes and weights mirror the title and subtitle below. If one changes without
        // the other, the box height will jump whenever the subtitle appears or disappears.
        sizer.Children.Add(new TextBlock
        {
            Text = "VPN",
            FontFamily = appFont,
            FontSize = 15.5,
            FontWeight = FontWeight.SemiBold
        });
        sizer.Children.Add(new TextBlock
        {
            Text = "VPN",
            FontFamily = appFont,
            FontSize = 12.5
        });
        // The sizer and the labels share a single Panel, so they overlap. The panel always takes
        // the sizer's two-line height, and the labels are centred within it.
        statusText.Children.Add(sizer);

        var labels = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        statusText.Children.Add(labels);

        var title = new TextBlock
        {
            FontFamily = appFont,
            FontSize = 15.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("StatusLine"));
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimary");
        labels.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontFamily = appFont,
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("HeroSub"));
        // When HasStatusSubtitle is false the subtitle collapses and the title re-centres
        // vertically, while the sizer keeps the status box from shrinking.
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasHeroSub"));
        BindResource(subtitle, TextBlock.ForegroundProperty, "TextSecondary");
        labels.Children.Add(subtitle);

        // Every CreateToggle call builds a fresh switch. The full and compact cards each get their
        // own instance, but both bind to the same IsOn and CanToggle properties, so they stay in
        // sync.
        var toggle = CreateToggle(window);
        Grid.SetColumn(toggle, 1);
        statusGrid.Children.Add(toggle);

        var navigation = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        cardContent.Children.Add(navigation);

        // All navigation buttons share OnNavClick, so the Tag string (home, support, profile,
        // exit) is the only thing that tells them apart. The compact card reuses the same tags.
        navigation.Children.Add(CreateNavButton(window, "home", "Главная", 22,
            CreateIconPath(window, "TrayHomeOutline")));

        var headsetMic = CreateIconPath(window, "TrayHeadsetMic");
        // The microphone part of the headset is a separate Path layered on the same canvas. This
        // local StrokeThickness outranks the 1.6 and 1.5 values from the line styles.
        headsetMic.StrokeThickness = 2.2;
        navigation.Children.Add(CreateNavButton(window, "support", "Поддержка", 22,
            CreateIconPath(window, "TrayHeadsetLine"), headsetMic));

        navigation.Children.Add(CreateNavButton(window, "profile", "Профиль", 22,
            CreateIconPath(window, "TrayProfileLine")));

        navigation.Children.Add(CreateDivider(new Thickness(6, 4, 6, 4)));

        navigation.Children.Add(CreateNavButton(window, "exit", "Выйти из приложения", 22,
            CreateIconPath(window, "TrayExitOutline")));

        // Compact menu card
        var strict = new Border
        {
            Name = "Strict",
            IsVisible = false,
            Width = 288,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 6 20 0 #33000000")
        };
        nameScope.Register("Strict", strict);
        BindResource(strict, Border.BackgroundProperty, "BgCard");
        BindResource(strict, Border.BorderBrushProperty, "Divider");
        host.Children.Add(strict);

        var strictContent = new StackPanel();
        strict.Child = strictContent;

        var strictHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(20, 16, 18, 16)
        };
        strictContent.Children.Add(strictHeader);

        var statusDot = new Ellipse
        {
            Width = 10,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 12, 0)
        };
        // The compact header shows status through a coloured dot bound to StatusDotBrush, together
        // with the title only; there is no subtitle line.
        statusDot.Bind(Shape.FillProperty, new Binding("StateBrush"));
        strictHeader.Children.Add(statusDot);

        var strictTitle = new TextBlock
        {
            FontFamily = appFont,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(strictTitle, 1);
        strictTitle.Bind(TextBlock.TextProperty, new Binding("StatusLine"));
        BindResource(strictTitle, TextBlock.ForegroundProperty, "TextPrimary");
        strictHeader.Children.Add(strictTitle);

        var strictToggle = CreateToggle(window);
        Grid.SetColumn(strictToggle, 2);
        strictToggle.Margin = new Thickness(10, 0, 0, 0);
        strictHeader.Children.Add(strictToggle);

        strictContent.Children.Add(CreateDivider(new Thickness(10, 0, 10, 0)));

        var strictNavigation = new StackPanel { Margin = new Thickness(6) };
        strictContent.Children.Add(strictNavigation);

        // The compact card uses a different icon set drawn at 20px, and the Card-scoped style does
        // not reach it, so its strokes stay at 1.6.
        strictNavigation.Children.Add(CreateNavButton(window, "home", "Главная", 20,
            CreateIconPath(window, "TrayHomeLine")));
        strictNavigation.Children.Add(CreateNavButton(window, "support", "Поддержка", 20,
            CreateIconPath(window, "TrayChatLine")));
        strictNavigation.Children.Add(CreateNavButton(window, "profile", "Профиль", 20,
            CreateIconPath(window, "TrayUserLine")));

        strictContent.Children.Add(CreateDivider(new Thickness(10, 0, 10, 0)));

        var strictExit = new StackPanel { Margin = new Thickness(6) };
        strictContent.Children.Add(strictExit);

        strictExit.Children.Add(CreateNavButton(window, "exit", "Выйти из приложения", 20,
            CreateIconPath(window, "TrayExitLine")));

        // Variant switcher
        var debugBar = new Border
        {
            Name = "DebugBar",
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 4 12 0 #33000000"),
            Padding = new Thickness(4)
        };
        nameScope.Register("DebugBar", debugBar);
        BindResource(debugBar, Border.BackgroundProperty, "BgCard");
        BindResource(debugBar, Border.BorderBrushProperty, "Divider");
        host.Children.Add(debugBar);

        var debugRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        debugBar.Child = debugRow;

        var previousButton = new Button { Content = "‹" };
        previousButton.Classes.Add("dbgArrow");
        // The previous and next arrows step through the design variants through the window's
        // OnPrevVariant and OnNextVariant handlers.
        previousButton.AddHandler(Button.ClickEvent, window.OnPrevVariant, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        debugRow.Children.Add(previousButton);

        // The Text of DebugText is never bound. It is registered by name so code can write the
        // current variant label into it, and MinWidth 190 keeps the bar from resizing as labels
        // change.
        var debugText = new TextBlock
        {
            Name = "DebugText",
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 190,
            TextAlignment = TextAlignment.Center,
            FontFamily = appFont,
            FontSize = 12.5
        };
        nameScope.Register("DebugText", debugText);
        BindResource(debugText, TextBlock.ForegroundProperty, "TextPrimary");
        debugRow.Children.Add(debugText);

        var nextButton = new Button { Content = "›" };
        nextButton.Classes.Add("dbgArrow");
        nextButton.AddHandler(Button.ClickEvent, window.OnNextVariant, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        debugRow.Children.Add(nextButton);

        // A local Width of NaN overrides the 30px width from the dbgArrow style, so this button
        // sizes to its text. Its Content is left unset here and filled in by name.
        var iconStyleButton = new Button
        {
            Name = "IconStyleBtn",
            Width = double.NaN,
            Padding = new Thickness(8, 0, 8, 0),
            FontFamily = appFont,
            FontSize = 12.5
        };
        nameScope.Register("IconStyleBtn", iconStyleButton);
        iconStyleButton.Classes.Add("dbgArrow");
        iconStyleButton.AddHandler(Button.ClickEvent, window.OnIconStyleClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        debugRow.Children.Add(iconStyleButton);

        // The scope is attached to the window and then completed, so every name registration has
        // to happen above this point.
        NameScope.SetNameScope(window, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Styles added to window.Styles apply to every descendant. Setters that take a
    /// DynamicResourceExtension track theme resources the same way BindResource does.
    /// </summary>
    private static void AddStyles(TrayMenuWindow window, FontFamily appFont)
    {
        // Navigation rows are 40px tall, stretch to the full card width, align their icon and
        // label to the left, and have the focus adorner removed.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("nav"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimary")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
                new Setter(Layoutable.HeightProperty, 40d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.FontFamilyProperty, appFont),
                new Setter(TemplatedControl.FontSizeProperty, 15d),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Control.FocusAdornerProperty, null)
            }
        });

        // Hover, pressed and focus states are styled on the template's ContentPresenter, because
        // that is where the button theme paints its own state brushes. Setting Button.Background
        // alone would be covered by those brushes.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("nav").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("RoundBtnBg")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("TextPrimary"))
            }
        });

        window.Styles.Add(new Style(x => x.OfType<Button>().Class("nav").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("RoundBtnBg")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("TextPrimary"))
            }
        });

        window.Styles.Add(new Style(x => x.OfType<Button>().Class("nav").Class(":focus-visible").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("RoundBtnBg"))
            }
        });

        // This is the base look for icon strokes: theme text colour, 1.6 thickness, and round caps
        // and joins.
        window.Styles.Add(new Style(x => x.OfType<Path>().Class("line"))
        {
            Setters =
            {
                new Setter(Shape.StrokeProperty, new DynamicResourceExtension("TextPrimary")),
                new Setter(Shape.StrokeThicknessProperty, 1.6),
                new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round),
                new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round)
            }
        });

        // This selector is more specific, so icons inside the Border named Card get a 1.5 stroke
        // while the compact card keeps 1.6. A local StrokeThickness still outranks both.
        window.Styles.Add(new Style(x => x.OfType<Border>().Name("Card").Descendant().OfType<Path>().Class("line"))
        {
            Setters =
            {
                new Setter(Shape.StrokeThicknessProperty, 1.5)
            }
        });

        // The switch button has no chrome of its own. The presenter states below stay transparent
        // on hover, press and disable, so only the track layers are ever visible.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("sw"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(13)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Control.FocusAdornerProperty, null),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        window.Styles.Add(new Style(x => x.OfType<Button>().Class("sw").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
            }
        });

        window.Styles.Add(new Style(x => x.OfType<Button>().Class("sw").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
            }
        });

        window.Styles.Add(new Style(x => x.OfType<Button>().Class("sw").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
            }
        });

        // When CanToggle is false the whole switch is dimmed to 0.55 opacity.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("sw").Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.55)
            }
        });

        // Worked example: the track is 46px wide and the knob is 22px with a 2px margin, so when
        // off it spans x 2 to 24. The on class shifts it by 20px to span 22 to 44, leaving the
        // same 2px gap at the right edge.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("swKnob"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateX(0px)")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(220),
                        Easing = new CubicEaseOut()
                    }
                })
            }
        });

        window.Styles.Add(new Style(x => x.OfType<Border>().Class("swKnob").Class("on"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateX(20px)"))
            }
        });

        // The on-track layer fades in over the off-track in 220ms, matching the knob slide so both
        // finish together.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("swOn"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0d),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(220),
                        Easing = new CubicEaseOut()
                    }
                })
            }
        });

        window.Styles.Add(new Style(x => x.OfType<Border>().Class("swOn").Class("on"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d)
            }
        });

        window.Styles.Add(new Style(x => x.OfType<Button>().Class("dbgArrow"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 30d),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimary")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.FontSizeProperty, 16d),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Control.FocusAdornerProperty, null)
            }
        });

        window.Styles.Add(new Style(x => x.OfType<Button>().Class("dbgArrow").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("RoundBtnBg")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("TextPrimary"))
            }
        });
    }

    /// <summary>
    /// Builds one switch: a Button whose content is a Panel holding three overlapping layers, in z
    /// order off-track, on-track and knob. The on state is shown purely through style classes.
    /// </summary>
    private static Button CreateToggle(TrayMenuWindow window)
    {
        var toggle = new Button();
        toggle.Classes.Add("sw");
        // Binding IsEnabled to CanToggle blocks clicks while toggling is not allowed and triggers
        // the dimmed disabled style.
        toggle.Bind(InputElement.IsEnabledProperty, new Binding("CanToggle"));
        toggle.AddHandler(Button.ClickEvent, window.OnToggleClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var track = new Panel
        {
            Width = 46,
            Height = 26
        };
        toggle.Content = track;

        var trackOff = new Border { CornerRadius = new CornerRadius(13) };
        BindResource(trackOff, Border.BackgroundProperty, "SwitchTrackOff");
        track.Children.Add(trackOff);

        // This is a fixed colour rather than a theme resource, so it looks the same in every
        // theme.
        var trackOn = new Border
        {
            CornerRadius = new CornerRadius(13),
            Background = new ImmutableSolidColorBrush(0xFF34C759)
        };
        trackOn.Classes.Add("swOn");
        // BindClass adds the on class while IsOn is true and removes it while it is false, and
        // that drives the opacity and translate styles defined in AddStyles.
        trackOn.BindClass("on", new Binding("IsOn"), null!);
        track.Children.Add(trackOn);

        var knob = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = Brushes.White,
            Margin = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            BoxShadow = BoxShadows.Parse("0 1 3 0 #40000000")
        };
        knob.Classes.Add("swKnob");
        knob.BindClass("on", new Binding("IsOn"), null!);
        track.Children.Add(knob);

        return toggle;
    }

    /// <summary>
    /// Icon paths are drawn in a 20 by 20 coordinate space, and the Viewbox scales them to
    /// iconSize. For example, 22 gives a 1.1 scale, so a 1.5 stroke renders about 1.65 wide, while
    /// 20 draws at 1:1.
    /// </summary>
    private static Button CreateNavButton(TrayMenuWindow window, string tag, string text, double iconSize, params Path[] iconPaths)
    {
        var button = new Button { Tag = tag };
        button.Classes.Add("nav");
        button.AddHandler(Button.ClickEvent, window.OnNavClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16
        };
        button.Content = content;

        var canvas = new Canvas
        {
            Width = 20,
            Height = 20
        };
        // Several paths can be layered in one canvas. A control can have only one parent, so every
        // use needs its own Path from CreateIconPath.
        foreach (var path in iconPaths)
        {
            canvas.Children.Add(path);
        }

        content.Children.Add(new Viewbox
        {
            Width = iconSize,
            Height = iconSize,
            Child = canvas
        });

        content.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        });

        return button;
    }

    private static Path CreateIconPath(TrayMenuWindow window, string resourceKey)
    {
        // If the key is missing or does not hold a Geometry, Data becomes null and the icon draws
        // nothing, with no exception.
        var path = new Path { Data = window.FindResource(resourceKey) as Geometry };
        path.Classes.Add("line");
        return path;
    }

    /// <summary>
    /// Produces a 1px horizontal rule in the theme's Divider colour, with the caller choosing the
    /// inset through the margin.
    /// </summary>
    private static Border CreateDivider(Thickness margin)
    {
        var divider = new Border
        {
            Height = 1,
            Margin = margin
        };
        BindResource(divider, Border.BackgroundProperty, "Divider");
        return divider;
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        // The dynamic resource resolves once the target is in the tree and updates whenever the
        // resource changes, which is why theme switches need no extra code.
        target.Bind(property, new DynamicResourceExtension(resourceKey));
    }
}
