/*
 * An SF Symbol by name. When the SF icon resources are merged (AppleSfIcons.IsActive) and hold a
 * geometry for Symbol, that glyph is drawn Size by Size in Foreground and the Child is hidden.
 * Otherwise the Child (the caller's own drawing of the same icon) is shown, or a blank of Size
 * when there is none.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using TalriRia.Converters;

namespace TalriRia.Controls;

public class SfIcon : Decorator
{
    public static readonly StyledProperty<string?> SymbolProperty =
        AvaloniaProperty.Register<SfIcon, string?>(nameof(Symbol));

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<SfIcon, double>(nameof(Size), 16);

    /// <summary>SF weight name ("regular", "medium", "semibold"); geometry glyphs have one weight.</summary>
    public static readonly StyledProperty<string?> WeightProperty =
        AvaloniaProperty.Register<SfIcon, string?>(nameof(Weight));

    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner<SfIcon>();

    private Geometry? _glyph;

    static SfIcon()
    {
        AffectsMeasure<SfIcon>(SizeProperty);
        AffectsRender<SfIcon>(ForegroundProperty);
    }

    public string? Symbol
    {
        get => GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public string? Weight
    {
        get => GetValue(WeightProperty);
        set => SetValue(WeightProperty, value);
    }

    public IBrush? Foreground
    {
        get => GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == SymbolProperty || change.Property == ChildProperty)
        {
            var hadGlyph = _glyph is not null;
            _glyph = AppleSfIcons.IsActive ? SfSymbolToGeometryConverter.Lookup(Symbol) : null;
            // The child's visibility is only touched when a glyph is or was drawn in its place.
            if (Child is not null && (hadGlyph || _glyph is not null)) Child.IsVisible = _glyph is null;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var measured = base.MeasureOverride(availableSize);
        return _glyph is null && Child is not null ? measured : new Size(Size, Size);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (_glyph is null) return;
        var glyphBounds = _glyph.Bounds;
        var longest = Math.Max(glyphBounds.Width, glyphBounds.Height);
        if (longest <= 0) return;
        var scale = Size / longest;
        // Centre the glyph's own bounds, scale them to Size, then move them to the control's centre.
        var transform = Matrix.CreateTranslation(-glyphBounds.Center.X, -glyphBounds.Center.Y)
                        * Matrix.CreateScale(scale, scale)
                        * Matrix.CreateTranslation(Bounds.Width / 2, Bounds.Height / 2);
        using (context.PushTransform(transform))
            context.DrawGeometry(Foreground, null, _glyph);
    }
}
