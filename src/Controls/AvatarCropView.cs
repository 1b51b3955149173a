/*
 * The avatar crop stage: Source drawn at Zoom, shifted by OffsetX/OffsetY from the centre, under a
 * dimmed frame with a clear circle of Diameter in the middle. Dragging moves the picture, the
 * wheel zooms around the pointer and a double tap toggles between 1 and DoubleTapZoom; every
 * change goes through AvatarCropRule, so the picture always covers the circle. ImageWidth and
 * ImageHeight are the picture's pixel size (Source's own size when they are 0).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TalriRia.Services.Avatar;

namespace TalriRia.Controls;

public class AvatarCropView : Control
{
    public static readonly StyledProperty<IImage?> SourceProperty =
        AvaloniaProperty.Register<AvatarCropView, IImage?>(nameof(Source));

    public static readonly StyledProperty<double> DiameterProperty =
        AvaloniaProperty.Register<AvatarCropView, double>(nameof(Diameter));

    public static readonly StyledProperty<int> ImageWidthProperty =
        AvaloniaProperty.Register<AvatarCropView, int>(nameof(ImageWidth));

    public static readonly StyledProperty<int> ImageHeightProperty =
        AvaloniaProperty.Register<AvatarCropView, int>(nameof(ImageHeight));

    public static readonly StyledProperty<double> OffsetXProperty =
        AvaloniaProperty.Register<AvatarCropView, double>(nameof(OffsetX));

    public static readonly StyledProperty<double> OffsetYProperty =
        AvaloniaProperty.Register<AvatarCropView, double>(nameof(OffsetY));

    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<AvatarCropView, double>(nameof(Zoom), 1);

    private static readonly IBrush ShadeBrush = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));
    private static readonly IPen RingPen = new Pen(new SolidColorBrush(Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF)), 1);

    private Point? _dragStart;
    private (double X, double Y) _dragOffset;

    static AvatarCropView()
    {
        AffectsRender<AvatarCropView>(SourceProperty, DiameterProperty, ImageWidthProperty,
            ImageHeightProperty, OffsetXProperty, OffsetYProperty, ZoomProperty);
    }

    public AvatarCropView()
    {
        ClipToBounds = true;
        DoubleTapped += (_, e) =>
        {
            var next = AvatarCropRule.Zoom(Zoom) > 1 ? 1 : AvatarCropRule.DoubleTapZoom;
            ZoomAt(next, e.GetPosition(this));
        };
    }

    public IImage? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public double Diameter
    {
        get => GetValue(DiameterProperty);
        set => SetValue(DiameterProperty, value);
    }

    public int ImageWidth
    {
        get => GetValue(ImageWidthProperty);
        set => SetValue(ImageWidthProperty, value);
    }

    public int ImageHeight
    {
        get => GetValue(ImageHeightProperty);
        set => SetValue(ImageHeightProperty, value);
    }

    public double OffsetX
    {
        get => GetValue(OffsetXProperty);
        set => SetValue(OffsetXProperty, value);
    }

    public double OffsetY
    {
        get => GetValue(OffsetYProperty);
        set => SetValue(OffsetYProperty, value);
    }

    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    private int PixelW => ImageWidth > 0 ? ImageWidth : (int)(Source?.Size.Width ?? 0);
    private int PixelH => ImageHeight > 0 ? ImageHeight : (int)(Source?.Size.Height ?? 0);
    private double Circle => Diameter > 0 ? Diameter : Math.Min(Bounds.Width, Bounds.Height) * 0.8;
    private Point Center => new(Bounds.Width / 2, Bounds.Height / 2);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // A zoom from outside (the slider) can leave an offset that uncovers the circle.
        if (change.Property == ZoomProperty) SetOffset(OffsetX, OffsetY);
    }

    private void SetOffset(double x, double y)
    {
        var (clampedX, clampedY) = AvatarCropRule.ClampOffset(x, y, PixelW, PixelH, Circle, Zoom);
        OffsetX = clampedX;
        OffsetY = clampedY;
    }

    private void ZoomAt(double nextZoom, Point pointer)
    {
        var (x, y, zoom) = AvatarCropRule.ZoomAround(OffsetX, OffsetY, Zoom, nextZoom,
            pointer.X - Center.X, pointer.Y - Center.Y, PixelW, PixelH, Circle);
        // The offsets are set first, so the Zoom change handler clamps the final pair.
        OffsetX = x;
        OffsetY = y;
        Zoom = zoom;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragStart = e.GetPosition(this);
        _dragOffset = (OffsetX, OffsetY);
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragStart is not { } start) return;
        var moved = e.GetPosition(this) - start;
        SetOffset(_dragOffset.X + moved.X, _dragOffset.Y + moved.Y);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragStart = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _dragStart = null;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        ZoomAt(AvatarCropRule.Zoom(Zoom) * Math.Pow(AvatarCropRule.WheelStep, e.Delta.Y), e.GetPosition(this));
        e.Handled = true;
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // A transparent fill makes the whole area take the pointer.
        context.FillRectangle(Brushes.Transparent, bounds);
        var diameter = Circle;
        if (diameter <= 0) return;

        if (Source is { } source && PixelW > 0 && PixelH > 0)
        {
            var scale = AvatarCropRule.Scale(PixelW, PixelH, diameter, AvatarCropRule.Zoom(Zoom));
            var width = PixelW * scale;
            var height = PixelH * scale;
            var dest = new Rect(Center.X + OffsetX - width / 2, Center.Y + OffsetY - height / 2, width, height);
            context.DrawImage(source, new Rect(source.Size), dest);
        }

        var circle = new Rect(Center.X - diameter / 2, Center.Y - diameter / 2, diameter, diameter);
        var shade = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(bounds), new EllipseGeometry(circle));
        context.DrawGeometry(ShadeBrush, null, shade);
        context.DrawEllipse(null, RingPen, circle);
    }
}
