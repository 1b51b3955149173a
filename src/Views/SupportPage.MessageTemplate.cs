/*
 * Builds, in code, the chat row template for the support page. Each row holds both a left-hand
 * support layout and a right-hand user layout, and IsVisible bindings on IsUser show exactly one
 * of them. Message fields come through compiled bindings on the row's data context. Button
 * commands come from the view-model of the nearest hosting ItemsControl. Colours mostly come from
 * dynamic resources, so they follow theme changes. Shared helpers build the action-button grid,
 * its texts, chevron and stroked icon paths.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using TalriRia.Controls;
using TalriRia.Converters;
using TalriRia.Models;
using TalriRia.ViewModels;
using ShapePath = Avalonia.Controls.Shapes.Path;
using SupportMessage = TalriRia.Models.ChatMessage;

namespace TalriRia.Views;

public partial class SupportPage : UserControl
{
    // Builds the chat row for one SupportMessage: the support bubble with its
    // action buttons on the left, or the user's bubble with status and retry
    // on the right.
    private FuncDataTemplate<SupportMessage>? _supportMessageTemplate;

    /// <summary>
    /// The template is created on first read and cached, so every row of the list uses the same
    /// FuncDataTemplate. Its builder ignores both of its arguments and builds a fresh control tree
    /// for each row.
    /// </summary>
    public IDataTemplate SupportMessageTemplate =>
        _supportMessageTemplate ??= new FuncDataTemplate<SupportMessage>((_, _) => BuildSupportMessageItem());

    /// <summary>
    /// These three brushes are fixed and do not follow resources, unlike most colours here. The
    /// operator and the Telegram buttons therefore keep these colours in every theme.
    /// </summary>
    private static readonly IBrush OperatorActionBrush = new ImmutableSolidColorBrush(0xFF34C759u);
    private static readonly IBrush TelegramActionBrush = new ImmutableSolidColorBrush(0xFF229ED9u);
    private static readonly IBrush ActionIconBoxBrush = new ImmutableSolidColorBrush(0x29FFFFFFu);

    /// <summary>
    /// The font is looked up again on each read. It falls back to the default family when the
    /// resource is missing or is not a FontFamily.
    /// </summary>
    private FontFamily AppFont => this.FindResource("AppFont") as FontFamily ?? FontFamily.Default;

    /// <summary>
    /// Builds a read-only one-step binding from the row's SupportMessage to one of its properties,
    /// using the INPC accessor. The name must match the name raised in PropertyChanged, or the
    /// bound value will not refresh when the message changes. The getter casts the data context to
    /// SupportMessage, so it expects rows bound to that type.
    /// </summary>
    private static CompiledBindingExtension MessageBinding<T>(string name, Func<SupportMessage, T> getter, bool negate = false)
    {
        var builder = new CompiledBindingPathBuilder();
        // With negate set, a Not step is added to the path, so a true property yields false. The
        // support side uses this to hide itself when IsUser is true.
        if (negate)
            builder = builder.Not();
        return new CompiledBindingExtension(builder
            .Property(new ClrPropertyInfo(name, o => getter((SupportMessage)o), null, typeof(T)),
                PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Build());
    }

    // Commands live on the page view-model, reached through the hosting ItemsControl.
    private static CompiledBindingExtension PageCommandBinding(string name, Func<MainViewModel, ICommand?> getter) =>
        new(new CompiledBindingPathBuilder()
            .Ancestor(typeof(ItemsControl), 0)
            .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
            .TypeCast<MainViewModel>()
            .Property(new ClrPropertyInfo(name, o => getter((MainViewModel)o), null, typeof(ICommand)),
                PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Build());

    /// <summary>
    /// The support side and the user side are stacked in one Panel. This works because their
    /// visibility bindings on IsUser are opposite, so only one of them takes part in layout.
    /// </summary>
    private Control BuildSupportMessageItem()
    {
        var root = new Panel();
        root.Children.Add(BuildSupportSide());
        root.Children.Add(BuildUserSide());
        return root;
    }

    /// <summary>
    /// Builds the left column: the bubble, then a row with the avatar and the time, then the three
    /// action buttons. Each button hides itself through its own Show flag.
    /// </summary>
    private Control BuildSupportSide()
    {
        var side = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 6,
            MaxWidth = 309,
        };
        side.Bind(Visual.IsVisibleProperty, MessageBinding(nameof(SupportMessage.IsUser), m => m.IsUser, negate: true));

        // The left margin of 34 equals the avatar row's 2 px margin plus the 32 px avatar, so the
        // bubble starts where the avatar ends.
        var bubble = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(34, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        bubble.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ChatBubbleSupport"));

        var bubbleText = new RichTextBlock
        {
            FontFamily = AppFont,
            FontSize = 13,
        };
        // The rich text is bound to FormattedContent rather than Text. Link, e-mail and phone
        // clicks inside it are routed to three page-level commands.
        bubbleText.Bind(RichTextBlock.RichContentProperty,
            MessageBinding(nameof(SupportMessage.FormattedContent), m => m.FormattedContent));
        bubbleText.Bind(RichTextBlock.LinkClickedCommandProperty,
            PageCommandBinding(nameof(MainViewModel.OpenLinkingCommand), vm => vm.OpenLinkingCommand));
        bubbleText.Bind(RichTextBlock.EmailClickedCommandProperty,
            PageCommandBinding(nameof(MainViewModel.CopyEmailCommand), vm => vm.CopyEmailCommand));
        bubbleText.Bind(RichTextBlock.PhoneClickedCommandProperty,
            PageCommandBinding(nameof(MainViewModel.CopyPhoneCommand), vm => vm.CopyPhoneCommand));
        // The foreground comes from a dynamic resource, so a theme switch recolours existing rows
        // without rebuilding them.
        bubbleText.Bind(RichTextBlock.ForegroundProperty, new DynamicResourceExtension("ChatTextSupport"));
        bubble.Child = bubbleText;
        side.Children.Add(bubble);

        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(2, 0, 0, 0),
        };
        // The avatar has no binding, so every support message shows the same AvatarImage.
        line.Children.Add(new AvatarImage { Size = 32, Width = 32, Height = 32 });
        var timeText = new TextBlock
        {
            FontSize = 10,
            FontFamily = AppFont,
            VerticalAlignment = VerticalAlignment.Center,
        };
        timeText.Bind(TextBlock.TextProperty,
            MessageBinding(nameof(SupportMessage.TimeFormatted), m => m.TimeFormatted));
        timeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ChatTimeSupport"));
        line.Children.Add(timeText);
        side.Children.Add(line);

        // The order in which the buttons are added sets their top-to-bottom order. Hidden buttons
        // take no space, so the 8 px spacing only applies between the visible ones.
        var actions = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 2, 0, 0),
        };
        actions.Children.Add(BuildSubscriptionAction());
        actions.Children.Add(BuildOperatorAction());
        actions.Children.Add(BuildTelegramAction());
        side.Children.Add(actions);

        return side;
    }

    /// <summary>
    /// The subscription button takes its background and text colours from the accent resources. Its
    /// null foreground arguments make the texts and chevron follow AccentFg as well.
    /// </summary>
    private Button BuildSubscriptionAction()
    {
        var button = new Button();
        button.Bind(Visual.IsVisibleProperty,
            MessageBinding(nameof(SupportMessage.ShowManageButton), m => m.ShowManageButton));
        button.Classes.Add("chatAction");
        button.Bind(Button.BackgroundProperty, new DynamicResourceExtension("AccentBg"));
        button.Bind(Button.ForegroundProperty, new DynamicResourceExtension("AccentFg"));
        // No CommandParameter is bound here, so this command receives null, unlike the operator
        // and Telegram buttons.
        button.Bind(Button.CommandProperty,
            PageCommandBinding(nameof(MainViewModel.OpenSubscriptionCommand), vm => vm.OpenSubscriptionCommand));

        var iconBox = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
        };
        iconBox.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ChatManageIconBg"));
        var icon = new SfIcon
        {
            Symbol = "creditcard",
            Size = 16,
            Weight = "semibold",
        };
        icon.Bind(SfIcon.ForegroundProperty, new DynamicResourceExtension("AccentFg"));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The geometry is drawn as a stroked path inside the icon, tinted with the same AccentFg
        // resource as the icon itself.
        var iconPath = BuildStrokePath("SetIconSubscriptionGeometry", 18, 18);
        iconPath.Bind(Shape.StrokeProperty, new DynamicResourceExtension("AccentFg"));
        icon.Child = iconPath;
        iconBox.Child = icon;

        button.Content = BuildActionGrid(
            iconBox,
            BuildActionTexts("Управление подпиской", "Тариф, автопродление, отмена", null),
            BuildActionChevron(null));
        return button;
    }

    private Button BuildOperatorAction()
    {
        var button = new Button();
        button.Bind(Visual.IsVisibleProperty,
            MessageBinding(nameof(SupportMessage.ShowOperatorButton), m => m.ShowOperatorButton));
        button.Classes.Add("chatAction");
        button.Background = OperatorActionBrush;
        button.Foreground = Brushes.White;
        // An empty compiled binding targets the data context itself, so the command receives the
        // SupportMessage of this row.
        button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());
        button.Bind(Button.CommandProperty,
            PageCommandBinding(nameof(MainViewModel.OpenLiveOperatorCommand), vm => vm.OpenLiveOperatorCommand));

        var iconBox = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Background = ActionIconBoxBrush,
        };
        var icon = new SfIcon
        {
            Symbol = "person.fill",
            Size = 16,
            Weight = "semibold",
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The operator button uses fixed white for the icon, texts and chevron, so it does not
        // react to theme changes.
        var iconPath = BuildStrokePath("UserStrokeGeometry", 18, 18);
        iconPath.Stroke = Brushes.White;
        icon.Child = iconPath;
        iconBox.Child = icon;

        button.Content = BuildActionGrid(
            iconBox,
            BuildActionTexts("Живой оператор", "Открыть чат с поддержкой", Brushes.White),
            BuildActionChevron(Brushes.White));
        return button;
    }

    private Button BuildTelegramAction()
    {
        var button = new Button();
        button.Bind(Visual.IsVisibleProperty,
            MessageBinding(nameof(SupportMessage.ShowTelegramButton), m => m.ShowTelegramButton));
        button.Classes.Add("chatAction");
        button.Background = TelegramActionBrush;
        button.Foreground = Brushes.White;
        button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());
        button.Bind(Button.CommandProperty,
            PageCommandBinding(nameof(MainViewModel.OpenTelegramSupportCommand), vm => vm.OpenTelegramSupportCommand));

        var iconBox = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Background = ActionIconBoxBrush,
        };
        // Unlike the other two buttons, this one places the path straight into the icon box, with
        // no SfIcon wrapper. It must centre the path itself.
        var iconPath = BuildStrokePath("SetIconTelegramGeometry", 18, 18);
        iconPath.Stroke = Brushes.White;
        iconPath.HorizontalAlignment = HorizontalAlignment.Center;
        iconPath.VerticalAlignment = VerticalAlignment.Center;
        iconBox.Child = iconPath;

        button.Content = BuildActionGrid(
            iconBox,
            BuildActionTexts("Поддержка в Telegram", "Живой оператор, ответим быстро", Brushes.White),
            BuildActionChevron(Brushes.White));
        return button;
    }

    /// <summary>
    /// The columns are a 36 px icon, a 12 px empty spacer in column 1, the texts in the remaining
    /// star width, and the chevron at its own Auto width. Long titles are squeezed, not the
    /// chevron.
    /// </summary>
    private static Grid BuildActionGrid(Control iconBox, Control texts, Control chevron)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("36,12,*,Auto") };
        Grid.SetColumn(iconBox, 0);
        Grid.SetColumn(texts, 2);
        Grid.SetColumn(chevron, 3);
        grid.Children.Add(iconBox);
        grid.Children.Add(texts);
        grid.Children.Add(chevron);
        return grid;
    }

    // A null foreground follows the accent resource; otherwise the brush is fixed.
    private static void ApplyActionForeground(AvaloniaObject target, AvaloniaProperty property, IBrush? foreground)
    {
        // Binding to the resource keeps the colour live when the theme changes. SetValue fixes the
        // colour for callers that pass an explicit brush.
        if (foreground is null)
            target.Bind(property, new DynamicResourceExtension("AccentFg"));
        else
            target.SetValue(property, foreground);
    }

    /// <summary>
    /// The title and subtitle share one foreground rule. The subtitle is only dimmed through
    /// Opacity 0.75, so it stays the same hue.
    /// </summary>
    private StackPanel BuildActionTexts(string title, string subtitle, IBrush? foreground)
    {
        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            FontFamily = AppFont,
        };
        ApplyActionForeground(titleText, TextBlock.ForegroundProperty, foreground);
        texts.Children.Add(titleText);

        var subtitleText = new TextBlock
        {
            Text = subtitle,
            FontSize = 11,
            FontFamily = AppFont,
            Opacity = 0.75,
        };
        ApplyActionForeground(subtitleText, TextBlock.ForegroundProperty, foreground);
        texts.Children.Add(subtitleText);
        return texts;
    }

    /// <summary>
    /// The chevron and its stroked path both get the foreground through ApplyActionForeground. With
    /// a null brush, both track AccentFg.
    /// </summary>
    private SfIcon BuildActionChevron(IBrush? foreground)
    {
        var chevron = new SfIcon
        {
            Symbol = "chevron.right",
            Size = 13,
            Weight = "semibold",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Opacity = 0.65,
        };
        ApplyActionForeground(chevron, SfIcon.ForegroundProperty, foreground);
        // The 7 by 12 box gives the chevron its narrow shape. Uniform stretch scales the geometry
        // to fit inside that box without distortion.
        var chevronPath = BuildStrokePath("ChevronRightStrokeGeometry", 7, 12);
        ApplyActionForeground(chevronPath, Shape.StrokeProperty, foreground);
        chevron.Child = chevronPath;
        return chevron;
    }

    /// <summary>
    /// The geometry is looked up by resource key on each call. If the key is missing or is not a
    /// Geometry, Data is null and the path draws nothing. A uniform stretch scales the shape into
    /// width by height, with a 2 px round-capped stroke.
    /// </summary>
    private ShapePath BuildStrokePath(string geometryKey, double width, double height) => new()
    {
        Data = this.FindResource(geometryKey) as Geometry,
        Width = width,
        Height = height,
        Stretch = Stretch.Uniform,
        StrokeThickness = 2,
        StrokeLineCap = PenLineCap.Round,
        StrokeJoin = PenLineJoin.Round,
    };

    /// <summary>
    /// Builds the right column. A row holds the sending spinner, the bubble and a status mark,
    /// followed by the time and then a failure block shown only when IsError is true.
    /// </summary>
    private Control BuildUserSide()
    {
        var side = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        side.Bind(Visual.IsVisibleProperty, MessageBinding(nameof(SupportMessage.IsUser), m => m.IsUser));
        side.Spacing = 4;

        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        // IsSending drives both spinning and visibility. The spinner animates only while it can be
        // seen, and it leaves no gap once the message is sent.
        var spinner = new MacSpinner
        {
            Width = 19,
            Height = 19,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        spinner.Bind(MacSpinner.IsSpinningProperty,
            MessageBinding(nameof(SupportMessage.IsSending), m => m.IsSending));
        spinner.Bind(Visual.IsVisibleProperty,
            MessageBinding(nameof(SupportMessage.IsSending), m => m.IsSending));
        spinner.Bind(MacSpinner.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        line.Children.Add(spinner);

        var bubble = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(14, 10, 14, 10),
            MaxWidth = 275,
        };
        bubble.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ChatBubbleUser"));
        var bubbleText = new TextBlock
        {
            FontFamily = AppFont,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        };
        bubbleText.Bind(TextBlock.TextProperty, MessageBinding(nameof(SupportMessage.Text), m => m.Text));
        bubbleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ChatTextUser"));
        bubble.Child = bubbleText;
        line.Children.Add(bubble);

        // Two bindings to the same Status property are created because each binding carries only
        // one converter. One turns the status into a glyph, the other into a brush.
        var statusIcon = MessageBinding(nameof(SupportMessage.Status), m => m.Status);
        statusIcon.Converter = MessageStatusIconConverter.Instance;
        var statusColor = MessageBinding(nameof(SupportMessage.Status), m => m.Status);
        statusColor.Converter = MessageStatusColorConverter.Instance;
        var statusMark = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        statusMark.Bind(TextBlock.TextProperty, statusIcon);
        statusMark.Bind(TextBlock.ForegroundProperty, statusColor);
        line.Children.Add(statusMark);
        side.Children.Add(line);

        // The 20 px right margin shifts the time inward so that it lines up under the bubble
        // rather than under the status mark.
        var timeText = new TextBlock
        {
            FontSize = 10,
            FontFamily = AppFont,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 20, 0),
        };
        timeText.Bind(TextBlock.TextProperty,
            MessageBinding(nameof(SupportMessage.TimeFormatted), m => m.TimeFormatted));
        timeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ChatTimeUser"));
        side.Children.Add(timeText);

        // The warning text and the retry button share one container bound to IsError. Both appear
        // and disappear together.
        var failure = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        failure.Bind(Visual.IsVisibleProperty, MessageBinding(nameof(SupportMessage.IsError), m => m.IsError));

        var failureText = new TextBlock
        {
            Text = "⚠\uFE0F Не удалось отправить",
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            FontFamily = AppFont,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        failureText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Destructive"));
        failure.Children.Add(failureText);
        failure.Children.Add(BuildRetryButton());
        side.Children.Add(failure);

        return side;
    }

    /// <summary>
    /// Builds an outlined retry button whose border, icon and label all follow the Destructive
    /// resource. Its command receives the current SupportMessage.
    /// </summary>
    private Button BuildRetryButton()
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(14),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        button.Bind(Button.CommandProperty,
            PageCommandBinding(nameof(MainViewModel.RetrySupportMessageCommand), vm => vm.RetrySupportMessageCommand));
        button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());
        button.Bind(Button.BorderBrushProperty, new DynamicResourceExtension("Destructive"));
        // The style targets the ContentPresenter inside the button template while the pointer is
        // over the button. It keeps the background transparent and the border Destructive on
        // hover, overriding the theme's own hover look.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("Destructive")),
            },
        });

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };

        var icon = new SfIcon
        {
            Symbol = "arrow.clockwise",
            Size = 11,
            Weight = "semibold",
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(SfIcon.ForegroundProperty, new DynamicResourceExtension("Destructive"));
        // The path data is given inline, with no resource lookup. Its coordinates are laid out in
        // the canvas space below.
        var arrow = new ShapePath
        {
            Data = Geometry.Parse("M21 12a9 9 0 1 1-2.64-6.36M21 3v6h-6"),
            StrokeThickness = 2.4,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        arrow.Bind(Shape.StrokeProperty, new DynamicResourceExtension("Destructive"));
        // The canvas fixes a 24 by 24 drawing space. The Viewbox then scales it to 11 by 11, a
        // factor of about 0.46, to match the icon size.
        var canvas = new Canvas
        {
            Width = 24,
            Height = 24,
        };
        canvas.Children.Add(arrow);
        icon.Child = new Viewbox
        {
            Width = 11,
            Height = 11,
            Child = canvas,
        };
        content.Children.Add(icon);

        // The label shares the Destructive foreground with the icon and the border, so the whole
        // button recolours together.
        var label = new TextBlock
        {
            Text = "Повторить",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            FontFamily = AppFont,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Destructive"));
        content.Children.Add(label);

        button.Content = content;
        return button;
    }
}
