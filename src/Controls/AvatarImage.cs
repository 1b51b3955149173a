/*
 * The app's round avatar (the support chat, subscription and renewal screens show it): the
 * bundled app logo resampled by LogoResampler to the physical pixel size, clipped to a circle of
 * Size. A grey circle stands in when the logo cannot be loaded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TalriRia.Services;

namespace TalriRia.Controls;

public class AvatarImage : Control
{
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<AvatarImage, double>(nameof(Size), 40);

    private static readonly IBrush PlaceholderBrush = new SolidColorBrush(Color.FromRgb(0xAE, 0xAE, 0xB2));

    // Set after the first failed load, so a missing logo is not retried (and logged) on every render.
    private static bool _logoMissing;

    static AvatarImage()
    {
        AffectsMeasure<AvatarImage>(SizeProperty);
        AffectsRender<AvatarImage>(SizeProperty);
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        var side = Math.Min(Size, Math.Min(Bounds.Width, Bounds.Height));
        if (side <= 0) return;
        var rect = new Rect((Bounds.Width - side) / 2, (Bounds.Height - side) / 2, side, side);
        var scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        var logo = _logoMissing ? null : LogoResampler.GetAppLogo((int)Math.Ceiling(side * scaling));
        if (logo is null)
        {
            _logoMissing = true;
            context.DrawEllipse(PlaceholderBrush, null, rect);
            return;
        }
        using (context.PushGeometryClip(new EllipseGeometry(rect)))
            context.DrawImage(logo, new Rect(logo.Size), rect);
    }
}
