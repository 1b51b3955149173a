/*
 * Wrapped text built from a RichTextContent: plain segments as plain runs, links, e-mail
 * addresses and phone numbers as underlined runs. A click on one of those runs the matching
 * command (LinkClickedCommand, EmailClickedCommand or PhoneClickedCommand) with the segment's Url
 * as the parameter; the pointer turns into a hand over them.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using TalriRia.Models;

namespace TalriRia.Controls;

public class RichTextBlock : TextBlock
{
    public static readonly StyledProperty<RichTextContent?> RichContentProperty =
        AvaloniaProperty.Register<RichTextBlock, RichTextContent?>(nameof(RichContent));

    public static readonly StyledProperty<ICommand?> LinkClickedCommandProperty =
        AvaloniaProperty.Register<RichTextBlock, ICommand?>(nameof(LinkClickedCommand));

    public static readonly StyledProperty<ICommand?> EmailClickedCommandProperty =
        AvaloniaProperty.Register<RichTextBlock, ICommand?>(nameof(EmailClickedCommand));

    public static readonly StyledProperty<ICommand?> PhoneClickedCommandProperty =
        AvaloniaProperty.Register<RichTextBlock, ICommand?>(nameof(PhoneClickedCommand));

    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);

    /// <summary>Each interactive segment with its character range in the built text.</summary>
    private readonly List<(int Start, int End, TextSegment Segment)> _links = new();

    public RichTextBlock()
    {
        TextWrapping = TextWrapping.Wrap;
        // A background makes the whole block, not only its glyphs, receive the pointer.
        Background = Brushes.Transparent;
    }

    // Styles written for TextBlock apply to this control as well.
    protected override Type StyleKeyOverride => typeof(TextBlock);

    public RichTextContent? RichContent
    {
        get => GetValue(RichContentProperty);
        set => SetValue(RichContentProperty, value);
    }

    public ICommand? LinkClickedCommand
    {
        get => GetValue(LinkClickedCommandProperty);
        set => SetValue(LinkClickedCommandProperty, value);
    }

    public ICommand? EmailClickedCommand
    {
        get => GetValue(EmailClickedCommandProperty);
        set => SetValue(EmailClickedCommandProperty, value);
    }

    public ICommand? PhoneClickedCommand
    {
        get => GetValue(PhoneClickedCommandProperty);
        set => SetValue(PhoneClickedCommandProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == RichContentProperty) Rebuild();
    }

    private void Rebuild()
    {
        _links.Clear();
        var inlines = new InlineCollection();
        var position = 0;
        foreach (var segment in RichContent?.Segments ?? new List<TextSegment>())
        {
            if (string.IsNullOrEmpty(segment.Text)) continue;
            var run = new Run(segment.Text);
            if (segment.IsBold) run.FontWeight = FontWeight.Bold;
            if (segment.IsInteractive)
            {
                run.TextDecorations = Avalonia.Media.TextDecorations.Underline;
                _links.Add((position, position + segment.Text.Length, segment));
            }
            inlines.Add(run);
            position += segment.Text.Length;
        }
        Inlines = inlines;
    }

    private TextSegment? LinkAt(PointerEventArgs e)
    {
        if (_links.Count == 0) return null;
        var point = e.GetPosition(this) - new Point(Padding.Left, Padding.Top);
        // HitTestPoint reports IsInside only on the first line of wrapped text, so the segment's own
        // rectangles decide whether the point is on it.
        var position = TextLayout.HitTestPoint(point).TextPosition;
        foreach (var (start, end, segment) in _links)
            if (position >= start && position < end && TextLayout.HitTestTextRange(start, end - start).Any(r => r.Contains(point)))
                return segment;
        return null;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Cursor = LinkAt(e) is null ? null : HandCursor;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.InitialPressMouseButton != MouseButton.Left || LinkAt(e) is not { } segment) return;
        var command = segment.Type switch
        {
            TextSegmentType.Link => LinkClickedCommand,
            TextSegmentType.Email => EmailClickedCommand,
            TextSegmentType.Phone => PhoneClickedCommand,
            _ => null
        };
        var parameter = segment.Url ?? segment.Text;
        if (command?.CanExecute(parameter) == true)
        {
            command.Execute(parameter);
            e.Handled = true;
        }
    }
}
