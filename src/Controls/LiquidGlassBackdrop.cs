/*
 * The glass behind the tab bar and its indicator pill. This build draws a plain translucent
 * rounded rectangle (CornerRadius) while IsActive is set, a little brighter while Press is above
 * zero.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalriRia.Controls;

public class LiquidGlassBackdrop : Control
{
    public static readonly StyledProperty<bool> IsActiveProperty =
        AvaloniaProperty.Register<LiquidGlassBackdrop, bool>(nameof(IsActive));

    /// <summary>0 at rest, 1 fully pressed.</summary>
    public static readonly StyledProperty<double> PressProperty =
        AvaloniaProperty.Register<LiquidGlassBackdrop, double>(nameof(Press));

    public static readonly StyledProperty<CornerRadius> CornerRadiusProperty =
        AvaloniaProperty.Register<LiquidGlassBackdrop, CornerRadius>(nameof(CornerRadius));

    private static readonly IPen RimPen = new Pen(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)), 1);

    static LiquidGlassBackdrop()
    {
        AffectsRender<LiquidGlassBackdrop>(IsActiveProperty, PressProperty, CornerRadiusProperty);
    }

    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public double Press
    {
        get => GetValue(PressProperty);
        set => SetValue(PressProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        if (!IsActive || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        var press = Math.Clamp(Press, 0, 1);
        var fill = new SolidColorBrush(Color.FromArgb((byte)(0x30 + 0x20 * press), 0xFF, 0xFF, 0xFF));
        context.DrawRectangle(fill, RimPen, new RoundedRect(new Rect(Bounds.Size).Deflate(0.5), CornerRadius));
    }
}
