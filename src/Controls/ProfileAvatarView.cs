/*
 * The profile avatar in a circle of Size: the Photo when there is one, otherwise the first letter
 * of Email on that address's colour pair (ProfileAvatarRule), or the plain guest circle when there
 * is no e-mail either.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using TalriRia.Services.Avatar;

namespace TalriRia.Controls;

public class ProfileAvatarView : Control
{
    public static readonly StyledProperty<string?> EmailProperty =
        AvaloniaProperty.Register<ProfileAvatarView, string?>(nameof(Email));

    public static readonly StyledProperty<IImage?> PhotoProperty =
        AvaloniaProperty.Register<ProfileAvatarView, IImage?>(nameof(Photo));

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<ProfileAvatarView, double>(nameof(Size), 64);

    static ProfileAvatarView()
    {
        AffectsMeasure<ProfileAvatarView>(SizeProperty);
        AffectsRender<ProfileAvatarView>(EmailProperty, PhotoProperty, SizeProperty);
    }

    public ProfileAvatarView()
    {
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    public string? Email
    {
        get => GetValue(EmailProperty);
        set => SetValue(EmailProperty, value);
    }

    public IImage? Photo
    {
        get => GetValue(PhotoProperty);
        set => SetValue(PhotoProperty, value);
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

        if (Photo is { } photo && photo.Size.Width > 0 && photo.Size.Height > 0)
        {
            // Uniform-to-fill: the centred square of the shorter side fills the circle.
            var shorter = Math.Min(photo.Size.Width, photo.Size.Height);
            var source = new Rect((photo.Size.Width - shorter) / 2, (photo.Size.Height - shorter) / 2, shorter, shorter);
            using (context.PushGeometryClip(new EllipseGeometry(rect)))
                context.DrawImage(photo, source, rect);
            return;
        }

        var email = Email?.Trim();
        if (string.IsNullOrEmpty(email))
        {
            var guest = ProfileAvatarRule.GuestFill(ActualThemeVariant == ThemeVariant.Dark);
            context.DrawEllipse(new SolidColorBrush(Color.FromUInt32(guest)), null, rect);
            return;
        }

        var (top, bottom) = ProfileAvatarRule.Pairs[ProfileAvatarRule.PairIndex(email)];
        var fill = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(top.Item1, top.Item2, top.Item3), 0),
                new GradientStop(Color.FromRgb(bottom.Item1, bottom.Item2, bottom.Item3), 1),
            },
        };
        context.DrawEllipse(fill, null, rect);

        var letter = ProfileAvatarRule.Letter(email);
        if (letter.Length == 0) return;
        var text = new FormattedText(letter, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold), side * 0.42, Brushes.White);
        context.DrawText(text, new Point(rect.Center.X - text.Width / 2, rect.Center.Y - text.Height / 2));
    }
}
