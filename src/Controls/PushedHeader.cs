/*
 * The header row of a pushed page: a back chevron button on the left that runs BackCommand with
 * BackCommandParameter, the centred Title with an optional Subtitle under it, and an optional
 * Trailing control on the right.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace TalriRia.Controls;

public class PushedHeader : UserControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<PushedHeader, string?>(nameof(Title));

    public static readonly StyledProperty<string?> SubtitleProperty =
        AvaloniaProperty.Register<PushedHeader, string?>(nameof(Subtitle));

    public static readonly StyledProperty<Control?> TrailingProperty =
        AvaloniaProperty.Register<PushedHeader, Control?>(nameof(Trailing));

    public static readonly StyledProperty<ICommand?> BackCommandProperty =
        AvaloniaProperty.Register<PushedHeader, ICommand?>(nameof(BackCommand));

    public static readonly StyledProperty<object?> BackCommandParameterProperty =
        AvaloniaProperty.Register<PushedHeader, object?>(nameof(BackCommandParameter));

    private readonly Button _back;
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly ContentControl _trailing;

    public PushedHeader()
    {
        var chevron = new Path
        {
            Data = Geometry.Parse("M8 1 L1 8 L8 15"),
            Width = 9,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 2.4,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        chevron.Bind(Shape.StrokeProperty, new DynamicResourceExtension("TextPrimary"));

        _back = new Button
        {
            Content = chevron,
            Width = 44,
            Height = 44,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(22),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        Grid.SetColumn(_back, 0);

        _title = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        _title.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("AppFont"));

        _subtitle = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsVisible = false,
        };
        _subtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        _subtitle.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("AppFont"));

        // The titles span all three columns so they stay centred on the row whatever the widths
        // of the back button and the trailing control; the margin keeps them clear of both.
        var titles = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(56, 0),
            Children = { _title, _subtitle },
        };
        Grid.SetColumn(titles, 0);
        Grid.SetColumnSpan(titles, 3);

        _trailing = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_trailing, 2);

        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            MinHeight = 44,
            Margin = new Thickness(8, 0),
            Children = { titles, _back, _trailing },
        };
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public Control? Trailing
    {
        get => GetValue(TrailingProperty);
        set => SetValue(TrailingProperty, value);
    }

    public ICommand? BackCommand
    {
        get => GetValue(BackCommandProperty);
        set => SetValue(BackCommandProperty, value);
    }

    public object? BackCommandParameter
    {
        get => GetValue(BackCommandParameterProperty);
        set => SetValue(BackCommandParameterProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == TitleProperty)
            _title.Text = Title;
        else if (change.Property == SubtitleProperty)
        {
            _subtitle.Text = Subtitle;
            _subtitle.IsVisible = !string.IsNullOrEmpty(Subtitle);
        }
        else if (change.Property == TrailingProperty)
            _trailing.Content = Trailing;
        else if (change.Property == BackCommandProperty)
            _back.Command = BackCommand;
        else if (change.Property == BackCommandParameterProperty)
            _back.CommandParameter = BackCommandParameter;
    }
}
