/*
 * A small busy indicator: a three-quarter arc in Foreground that turns once every 0.9 s while
 * IsSpinning is set and the control is in a visual tree. Nothing is drawn while it is stopped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalriRia.Controls;

public class MacSpinner : Control
{
    public static readonly StyledProperty<bool> IsSpinningProperty =
        AvaloniaProperty.Register<MacSpinner, bool>(nameof(IsSpinning));

    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner<MacSpinner>();

    private const double TurnMs = 900;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly DateTime _start = DateTime.UtcNow;

    static MacSpinner()
    {
        AffectsRender<MacSpinner>(IsSpinningProperty, ForegroundProperty);
    }

    public MacSpinner()
    {
        _timer.Tick += (_, _) => InvalidateVisual();
    }

    public bool IsSpinning
    {
        get => GetValue(IsSpinningProperty);
        set => SetValue(IsSpinningProperty, value);
    }

    public IBrush? Foreground
    {
        get => GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == IsSpinningProperty) UpdateTimer();
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        UpdateTimer();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _timer.Stop();
    }

    // The timer runs only while spinning in a tree, so a hidden or removed spinner costs nothing.
    private void UpdateTimer()
    {
        if (IsSpinning && VisualRoot is not null) _timer.Start();
        else _timer.Stop();
    }

    public override void Render(DrawingContext context)
    {
        var side = Math.Min(Bounds.Width, Bounds.Height);
        if (!IsSpinning || side <= 0) return;
        var thickness = Math.Max(1.5, side * 0.11);
        var radius = (side - thickness) / 2;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var angle = (DateTime.UtcNow - _start).TotalMilliseconds / TurnMs * 2 * Math.PI;

        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(new Point(radius, 0), false);
            g.ArcTo(new Point(0, -radius), new Size(radius, radius), 0, true, SweepDirection.Clockwise);
            g.EndFigure(false);
        }
        var pen = new Pen(Foreground ?? Brushes.Gray, thickness, lineCap: PenLineCap.Round);
        var transform = Matrix.CreateRotation(angle) * Matrix.CreateTranslation(center.X, center.Y);
        using (context.PushTransform(transform))
            context.DrawGeometry(null, pen, arc);
    }
}
