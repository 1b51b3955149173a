/*
 * Builds the support page's whole visual tree in code: a start screen with a help card and FAQ
 * list, and a chat screen with message history, typing indicator, quick replies and a message
 * composer. BuildLayout creates both screens, stacks them in one Panel and lets the IsChatVisible
 * and IsStartVisible bindings decide which one shows. All content comes from bindings against the
 * data context, mostly commands and collections. Theme colours are attached as dynamic resources
 * so they follow resource changes, while geometries and the font are looked up once through
 * StaticResource. The BuildChatView call has to run before the name scope is completed.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Messaging;
using TalriRia.Behaviors;
using TalriRia.Controls;
using TalriRia.Services.VpnApi;
using Path = Avalonia.Controls.Shapes.Path;

namespace TalriRia.Views;

public partial class SupportPage : UserControl
{
    /// <summary>
    /// Fixed ARGB colour rather than a theme resource, so the idle, hovered and disabled send
    /// button keeps the same backdrop in every theme.
    /// </summary>
    private static readonly IBrush MutedSendBackground = new ImmutableSolidColorBrush(0x4D808080);

    /// <summary>
    /// Order matters: BuildChatView registers ChatScrollViewer in nameScope, and only after that is
    /// the scope attached to this control and completed.
    /// </summary>
    private void BuildLayout()
    {
        // One scope for the whole page, so the named scroll viewer can be found from this control.
        var nameScope = new NameScope();

        // Page-level style, so it reaches any descendant Button carrying the chatAction class,
        // including ones generated later by item templates.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chatAction"))
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(16)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 12)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.MinWidthProperty, 260d)
            }
        });
        // The hover state only dims the template's ContentPresenter to 0.92 and keeps the
        // background from the base style.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chatAction").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.92) }
        });

        // Both views go into one Panel, so they overlap in the same space; startView comes second
        // and is drawn above chatView when both are visible.
        var chatView = BuildChatView(nameScope);
        var startView = BuildStartView();
        Content = new Panel { Children = { chatView, startView } };

        // Complete is called last, after every registration, including the one inside
        // BuildChatView.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Returns the chat screen, a 393-wide centred column whose rows hold the header and the chat
    /// body. Its side effect is registering the scroll viewer in nameScope under ChatScrollViewer.
    /// </summary>
    private Grid BuildChatView(NameScope nameScope)
    {
        // The trash glyph is drawn as a stroked path; its geometry is read once, while its stroke
        // colour stays bound to the Destructive resource.
        var trashPath = new Path { StrokeThickness = 2, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
        trashPath.SetValue(Path.DataProperty, StaticResource("SetIconTrashGeometry"));
        trashPath.Bind(Shape.StrokeProperty, Resource("Destructive"));

        // The path sits on a StickToBottomSlack-sized Canvas inside a 16×16 Viewbox, which scales
        // that canvas down to the 16-pixel icon size.
        var trashIcon = new SfIcon
        {
            Symbol = "trash",
            Size = 16,
            Weight = "semibold",
            Child = new Viewbox
            {
                Width = 16,
                Height = 16,
                Child = new Canvas { Width = StickToBottomSlack, Height = StickToBottomSlack, Children = { trashPath } }
            }
        };
        trashIcon.Bind(SfIcon.ForegroundProperty, Resource("Destructive"));

        // 36 wide with radius 18 makes the clear button a circle; it runs ClearChatCommand.
        var clearButton = new Button { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Content = trashIcon };
        clearButton.Classes.Add("roundIcon");
        clearButton.Bind(Button.CommandProperty, new Binding("ClearChatCommand"));

        // The -16 side margins cancel the outer column's 16 padding, so the header spans the full
        // 393 width.
        var header = new PushedHeader
        {
            Title = "Поддержка",
            Subtitle = "Онлайн 24/7",
            Margin = new Thickness(-16, 0, -16, 8),
            Trailing = clearButton
        };
        Grid.SetRow(header, 0);
        header.Bind(PushedHeader.BackCommandProperty, new Binding("BackCommand"));

        // A null text leaves the block empty until the ChatStartedText binding supplies it.
        var dateText = CreateText(null, 10, FontWeight.Medium, "TextSecondary");
        dateText.Bind(TextBlock.TextProperty, new Binding("ChatStartedText"));

        var dateBubble = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = dateText
        };
        dateBubble.Bind(Border.BackgroundProperty, Resource("ChatBubbleSupport"));

        // The item template ignores its arguments; each generated view gets its message through
        // the item's data context.
        var messages = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateMessagesPanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateMessageView())
        };
        messages.Bind(ItemsControl.ItemsSourceProperty, new Binding("Messages"));

        // Shown only while IsTyping is true; it holds three dots, two of them tagged d1 and d2 for
        // later animation starts.
        var typingIndicator = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(14, 10),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Height = 8,
                Children = { CreateTypingDot(null), CreateTypingDot("d1"), CreateTypingDot("d2") }
            }
        };
        typingIndicator.Bind(IsVisibleProperty, new Binding("IsTyping"));
        typingIndicator.Bind(Border.BackgroundProperty, Resource("ChatBubbleSupport"));
        // Base look shared by the dots: 8×8 and centred transform origin, so the scale animation
        // pulses each dot around its middle instead of its top-left corner.
        typingIndicator.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("typingDot"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 8d),
                new Setter(Layoutable.HeightProperty, 8d),
                new Setter(Shape.FillProperty, Resource("TextSecondary")),
                new Setter(Visual.RenderTransformOriginProperty, RelativePoint.Center)
            }
        });
        // The d1 and d2 styles start the same 1200 ms loop 200 ms and 400 ms later.
        typingIndicator.Styles.Add(CreateTypingStyle(null, TimeSpan.Zero));
        typingIndicator.Styles.Add(CreateTypingStyle("d1", TimeSpan.FromMilliseconds(200)));
        typingIndicator.Styles.Add(CreateTypingStyle("d2", TimeSpan.FromMilliseconds(400)));

        // Vertical scrolling still works with the bar hidden; horizontal scrolling is disabled, so
        // content is measured to the viewer's width.
        var chatScroll = new ScrollViewer
        {
            Name = "ChatScrollViewer",
            Padding = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            ClipToBounds = true,
            Content = new StackPanel
            {
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(16),
                Children = { dateBubble, messages, typingIndicator }
            }
        };
        Grid.SetRow(chatScroll, 1);
        // Registered by name so the viewer can be looked up through the page's name scope once the
        // scope is attached in BuildLayout.
        nameScope.Register("ChatScrollViewer", chatScroll);

        var quickReplyList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateQuickRepliesPanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateQuickReplyView())
        };
        quickReplyList.Bind(ItemsControl.ItemsSourceProperty, new Binding("QuickReplies"));

        var quickReplies = new StackPanel { Spacing = 6, Margin = new Thickness(10, 8, 10, 14), Children = { quickReplyList } };
        Grid.SetRow(quickReplies, 2);
        // The whole quick-reply strip, margins included, collapses when HasQuickReplies is false.
        quickReplies.Bind(IsVisibleProperty, new Binding("HasQuickReplies"));

        // The TextBox is made transparent and borderless; the rounded inputBorder around it draws
        // the visible field. Input is capped at 500 characters.
        var input = new TextBox
        {
            MaxLength = 500,
            FontSize = 16,
            FontWeight = FontWeight.Normal,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 0, 20, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        input.Classes.Add("ChatInput");
        input.Bind(TextBox.WatermarkProperty, new Binding("InputPlaceholder"));
        // Input is read-only while IsTyping is true, matching the send button being disabled in
        // that state.
        input.Bind(TextBox.IsReadOnlyProperty, new Binding("IsTyping"));
        input.Bind(TextBox.TextProperty, new Binding("MessageText"));
        input.SetValue(TemplatedControl.FontFamilyProperty, StaticResource("AppFont"));
        input.Bind(TemplatedControl.ForegroundProperty, Resource("TextPrimary"));
        CaretNudge.SetOffset(input, 3);

        // The theme's template border is cleared in the idle, hover and focus states so it never
        // draws over the pill. Each loop pass captures its own state value, so each style keeps
        // its own selector.
        foreach (var state in new string?[] { null, ":pointerover", ":focus", ":focus-within" })
        {
            input.Styles.Add(new Style(x => (state == null ? x.OfType<TextBox>() : x.OfType<TextBox>().Class(state))
                .Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0))
                }
            });
        }
        // The watermark gets the placeholder colour and app font so it matches the typed text.
        input.Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<TextBlock>().Name("PART_Watermark"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("ChatInputPlaceholder")),
                new Setter(TextBlock.FontFamilyProperty, StaticResource("AppFont")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Normal)
            }
        });

        // Pressing Enter in the box runs SendCommand, like the send button.
        var sendOnEnter = new KeyBinding { Gesture = new KeyGesture(Key.Enter) };
        // The KeyBinding is not in the visual tree, so input is passed as the anchor that supplies
        // the data context for resolving SendCommand.
        sendOnEnter.Bind(KeyBinding.CommandProperty, new Binding("SendCommand"), input);
        input.KeyBindings.Add(sendOnEnter);

        // MinHeight 44 and radius 22 match the 44-pixel send button, so a one-line field is a pill
        // of the same height. ClipToBounds trims the inner TextBox to the rounded corners.
        var inputBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(22),
            ClipToBounds = true,
            MinHeight = 44,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = input
        };
        Grid.SetColumn(inputBorder, 0);
        inputBorder.Bind(Border.BackgroundProperty, Resource("ChatInputBg"));
        inputBorder.Bind(Border.BorderBrushProperty, Resource("ChatInputBorder"));

        // Same pattern as the trash icon: the arrow strokes are drawn on a
        // StickToBottomSlack-sized Canvas and scaled into a 20×20 Viewbox.
        var sendIcon = new SfIcon
        {
            Symbol = "arrow.up",
            Size = 16,
            Weight = "semibold",
            Child = new Viewbox
            {
                Width = 20,
                Height = 20,
                Child = new Canvas
                {
                    Width = StickToBottomSlack,
                    Height = StickToBottomSlack,
                    Children = { CreateArrowStroke("M12 19V6"), CreateArrowStroke("M6 11l6-6 6 6") }
                }
            }
        };

        // 44×44 with radius 22 gives a circular button; bottom alignment keeps it level with the
        // field's lower edge.
        var sendButton = new Button
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Content = sendIcon
        };
        Grid.SetColumn(sendButton, 2);
        sendButton.Classes.Add("chatSend");
        // The leading ! negates IsTyping, so sending is disabled while the typing indicator is
        // shown.
        sendButton.Bind(IsEnabledProperty, new Binding("!IsTyping"));
        // The hasText class follows HasText, and the send styles use it to switch between the
        // muted and accent looks.
        sendButton.BindClass("hasText", new Binding("HasText"), null);
        sendButton.Bind(Button.CommandProperty, new Binding("SendCommand"));
        // The colour rules live in the button's own Styles, so they reach only this button and its
        // descendants.
        AddSendButtonStyles(sendButton.Styles);

        var composer = new Border
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 0, 14, 8),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,10,44"),
                Children = { inputBorder, sendButton }
            }
        };
        Grid.SetRow(composer, 3);

        // The negative margins cancel the outer column's 16 side and 8 bottom padding, so the chat
        // reaches the screen edges and bottom.
        var chatBody = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(0),
            ClipToBounds = true,
            Margin = new Thickness(-16, 0, -16, -8),
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
                Children = { chatScroll, quickReplies, composer }
            }
        };
        Grid.SetRow(chatBody, 2);

        var chatView = new Grid
        {
            Children =
            {
                new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Width = 393,
                    Padding = new Thickness(16, 0, 16, 8),
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                        Children = { header, chatBody }
                    }
                }
            }
        };
        chatView.Bind(IsVisibleProperty, new Binding("IsChatVisible"));
        chatView.Bind(Panel.BackgroundProperty, Resource("ChatCanvas"));
        return chatView;
    }

    /// <summary>
    /// Returns the landing screen: title, a centred help card with a start-chat button, then the
    /// FAQ list, shown while IsStartVisible is true.
    /// </summary>
    private Border BuildStartView()
    {
        var pageTitle = CreateText("Поддержка", 26, FontWeight.Bold, "TextPrimary");
        pageTitle.Margin = new Thickness(0, 0, 0, 12);

        var avatar = new Border
        {
            Width = 120,
            Height = 120,
            Margin = new Thickness(0, 0, 0, StickToBottomSlack),
            Child = new AvatarImage { Size = 120 }
        };

        var cardTitle = CreateText("Центр поддержки", 28, FontWeight.Bold, "TextPrimary");
        cardTitle.TextAlignment = TextAlignment.Center;

        var cardText = CreateText("Быстрые ответы на любые вопросы от нашей службы поддержки", 16, null, "TextSecondary");
        cardText.LineHeight = 19;
        cardText.TextAlignment = TextAlignment.Center;
        cardText.TextWrapping = TextWrapping.Wrap;
        // 313 is the card's inner width: 393 − 2×16 page padding − 2×4 card margin − 2×20 card
        // padding = 313.
        cardText.MaxWidth = 313;
        cardText.Margin = new Thickness(0, 12, 0, 32);

        // The chat glyph geometry is read once, while its colour stays bound to AccentFg.
        var startChatGlyph = new PathIcon { Width = 16, Height = 16 };
        startChatGlyph.SetValue(PathIcon.DataProperty, StaticResource("ChatBubbleIconGeometry"));
        startChatGlyph.Bind(TemplatedControl.ForegroundProperty, Resource("AccentFg"));

        var startChatIcon = new SfIcon
        {
            Symbol = "bubble.left.and.bubble.right.fill",
            Size = 16,
            Weight = "semibold",
            VerticalAlignment = VerticalAlignment.Center,
            Child = startChatGlyph
        };
        startChatIcon.Bind(SfIcon.ForegroundProperty, Resource("AccentFg"));

        // Passing null for the colour key leaves the label inheriting the button's AccentFg
        // foreground.
        var startChatLabel = CreateText("Начать чат", 15, FontWeight.SemiBold, null);
        startChatLabel.VerticalAlignment = VerticalAlignment.Center;

        var startChatButton = new Button
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(38, 0),
            Height = 47,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { startChatIcon, startChatLabel }
            }
        };
        startChatButton.Bind(Button.CommandProperty, new Binding("StartChatCommand"));
        startChatButton.Bind(TemplatedControl.BackgroundProperty, Resource("AccentBg"));
        startChatButton.Bind(TemplatedControl.ForegroundProperty, Resource("AccentFg"));
        // The hover and pressed setters repeat AccentBg/AccentFg on the ContentPresenter so theme
        // state colours don't replace the accent look.
        startChatButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("AccentBg")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("AccentFg"))
            }
        });
        startChatButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("AccentBg")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("AccentFg"))
            }
        });
        // Pressing shrinks the button to 96% around its centre and drops opacity to 0.85.
        startChatButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.96)")),
                new Setter(Visual.OpacityProperty, 0.85)
            }
        });
        // Matches the button itself, so the 120 ms transitions animate the shrink and fade both
        // when pressing and when releasing.
        startChatButton.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(120),
                        Easing = new CubicEaseOut()
                    },
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(120)
                    }
                })
            }
        });

        var card = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, StickToBottomSlack, 20, 32),
            Margin = new Thickness(4, 0),
            BoxShadow = BoxShadows.Parse("0 10 20 0 #14000000"),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 0,
                Children = { avatar, cardTitle, cardText, startChatButton }
            }
        };
        card.Bind(Border.BackgroundProperty, Resource("CardDefault"));

        var faqTitle = CreateText("Частые вопросы", 20, FontWeight.SemiBold, "TextPrimary");
        faqTitle.Margin = new Thickness(4, StickToBottomSlack, 0, 16);

        // The typed template expects FaqItem entries from the FaqItems collection.
        var faqList = new ItemsControl
        {
            Margin = new Thickness(4, 0),
            ItemsPanel = new FuncTemplate<Panel?>(CreateFaqPanel),
            ItemTemplate = new FuncDataTemplate<FaqItem>((_, _) => CreateFaqItemView())
        };
        faqList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FaqItems"));

        var startView = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Width = 393,
            Padding = new Thickness(16, 12, 16, 94),
            Child = new StackPanel
            {
                Spacing = 0,
                Children = { pageTitle, card, faqTitle, faqList }
            }
        };
        startView.Bind(IsVisibleProperty, new Binding("IsStartVisible"));
        return startView;
    }

    /// <summary>
    /// Style order decides precedence. The base chatSend rules give a muted look, the hasText rules
    /// after them switch to accent, and the :disabled rules come last so a disabled button looks
    /// muted even with text. For example, while IsTyping is true with text entered, the background
    /// is MutedSendBackground and the arrow strokes use TextSecondary.
    /// </summary>
    private static void AddSendButtonStyles(Styles styles)
    {
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, MutedSendBackground) }
        });
        // Descendant Path rules colour the arrow strokes inside the send icon.
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend").Descendant().OfType<Path>())
        {
            Setters = { new Setter(Shape.StrokeProperty, Resource("TextSecondary")) }
        });
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend").Class("hasText"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Resource("AccentBg")) }
        });
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend").Class("hasText").Descendant().OfType<Path>())
        {
            Setters = { new Setter(Shape.StrokeProperty, Resource("AccentFg")) }
        });
        // The hover rules set the template ContentPresenter to the same backgrounds, so hovering
        // changes neither the muted nor the accent colour.
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, MutedSendBackground) }
        });
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend").Class("hasText").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("AccentBg")) }
        });
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, MutedSendBackground) }
        });
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend").Class(":disabled").Descendant().OfType<Path>())
        {
            Setters = { new Setter(Shape.StrokeProperty, Resource("TextSecondary")) }
        });
        // The SfIcon foreground follows the same three states as the path strokes: muted, accent
        // with text, muted when disabled.
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend").Descendant().OfType<SfIcon>())
        {
            Setters = { new Setter(SfIcon.ForegroundProperty, Resource("TextSecondary")) }
        });
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend").Class("hasText").Descendant().OfType<SfIcon>())
        {
            Setters = { new Setter(SfIcon.ForegroundProperty, Resource("AccentFg")) }
        });
        styles.Add(new Style(x => x.OfType<Button>().Class("chatSend").Class(":disabled").Descendant().OfType<SfIcon>())
        {
            Setters = { new Setter(SfIcon.ForegroundProperty, Resource("TextSecondary")) }
        });
    }

    /// <summary>
    /// Builds a style for dots tagged typingDot and on, optionally narrowed by a delay class,
    /// running an endless 1200 ms sine-eased scale loop: 0.5 at start, 1 at 600 ms, back to 0.5 at
    /// 1200 ms.
    /// </summary>
    private static Style CreateTypingStyle(string? delayClass, TimeSpan delay)
    {
        var style = new Style(x => delayClass == null
            ? x.OfType<Ellipse>().Class("typingDot").Class("on")
            : x.OfType<Ellipse>().Class("typingDot").Class("on").Class(delayClass));
        style.Animations.Add(new Animation
        {
            Duration = TimeSpan.FromMilliseconds(1200),
            Delay = delay,
            IterationCount = IterationCount.Infinite,
            Easing = new SineEaseInOut(),
            Children =
            {
                CreateScaleFrame(0, 0.5),
                CreateScaleFrame(0.5, 1),
                CreateScaleFrame(1, 0.5)
            }
        });
        return style;
    }

    /// <summary>
    /// Each frame sets X and Y scale together, so the dot grows evenly.
    /// </summary>
    private static KeyFrame CreateScaleFrame(double cue, double scale) => new()
    {
        Cue = new Cue(cue),
        Setters =
        {
            new Setter(ScaleTransform.ScaleXProperty, scale),
            new Setter(ScaleTransform.ScaleYProperty, scale)
        }
    };

    /// <summary>
    /// The on class follows IsTyping, so the animation style matches only while the indicator is
    /// active.
    /// </summary>
    private static Ellipse CreateTypingDot(string? delayClass)
    {
        var dot = new Ellipse();
        dot.Classes.Add("typingDot");
        if (delayClass != null)
        {
            dot.Classes.Add(delayClass);
        }
        dot.BindClass("on", new Binding("IsTyping"), null);
        // A ScaleTransform render transform is required as the target for the ScaleTransform
        // keyframe setters.
        dot.RenderTransform = new ScaleTransform();
        return dot;
    }

    /// <summary>
    /// Stroke-only arrow segment with rounded caps and joins; its colour comes from the send-button
    /// styles.
    /// </summary>
    private static Path CreateArrowStroke(string data) => new()
    {
        Data = Geometry.Parse(data),
        StrokeThickness = 2.2,
        StrokeLineCap = PenLineCap.Round,
        StrokeJoin = PenLineJoin.Round
    };

    /// <summary>
    /// Font family is always set from AppFont. Weight and colour are applied only when given,
    /// otherwise they are inherited from the parent.
    /// </summary>
    private TextBlock CreateText(string? text, double fontSize, FontWeight? fontWeight, string? foregroundKey)
    {
        var textBlock = new TextBlock { Text = text, FontSize = fontSize };
        textBlock.SetValue(TextBlock.FontFamilyProperty, StaticResource("AppFont"));
        if (fontWeight is { } weight)
        {
            textBlock.FontWeight = weight;
        }
        if (foregroundKey != null)
        {
            textBlock.Bind(TextBlock.ForegroundProperty, Resource(foregroundKey));
        }
        return textBlock;
    }

    /// <summary>
    /// Wraps the key in a dynamic resource binding, so the bound value updates when the resource
    /// changes, such as on a theme switch.
    /// </summary>
    private static IBinding Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Resolved once at build time, first through this control's resource chain and then the
    /// application's. The value does not follow later changes, and is null if Application.Current
    /// is null.
    /// </summary>
    private object? StaticResource(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
}
