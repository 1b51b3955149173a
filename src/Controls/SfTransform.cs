/*
 * Attached description of an element's SF-style transform: its resting Values and the double
 * transitions played when it appears (DoubleIntroTransitions) and disappears
 * (DoubleOutroTransitions). The markup only records them on the element; nothing plays them.
 */
using Avalonia;

namespace TalriRia.Controls;

public class SfTransform
{
    public static readonly AttachedProperty<SfTransformValues?> ValuesProperty =
        AvaloniaProperty.RegisterAttached<SfTransform, AvaloniaObject, SfTransformValues?>("Values");

    public static readonly AttachedProperty<List<SfDoubleTransition>?> DoubleIntroTransitionsProperty =
        AvaloniaProperty.RegisterAttached<SfTransform, AvaloniaObject, List<SfDoubleTransition>?>("DoubleIntroTransitions");

    public static readonly AttachedProperty<List<SfDoubleTransition>?> DoubleOutroTransitionsProperty =
        AvaloniaProperty.RegisterAttached<SfTransform, AvaloniaObject, List<SfDoubleTransition>?>("DoubleOutroTransitions");

    private SfTransform() { }

    public static SfTransformValues? GetValues(AvaloniaObject o) => o.GetValue(ValuesProperty);
    public static void SetValues(AvaloniaObject o, SfTransformValues? value) => o.SetValue(ValuesProperty, value);

    // The getters create the lists on first use, so markup can add items to them directly.
    public static List<SfDoubleTransition> GetDoubleIntroTransitions(AvaloniaObject o) =>
        GetList(o, DoubleIntroTransitionsProperty);
    public static void SetDoubleIntroTransitions(AvaloniaObject o, List<SfDoubleTransition>? value) =>
        o.SetValue(DoubleIntroTransitionsProperty, value);

    public static List<SfDoubleTransition> GetDoubleOutroTransitions(AvaloniaObject o) =>
        GetList(o, DoubleOutroTransitionsProperty);
    public static void SetDoubleOutroTransitions(AvaloniaObject o, List<SfDoubleTransition>? value) =>
        o.SetValue(DoubleOutroTransitionsProperty, value);

    private static List<SfDoubleTransition> GetList(AvaloniaObject o, AttachedProperty<List<SfDoubleTransition>?> property)
    {
        var list = o.GetValue(property);
        if (list is null) o.SetValue(property, list = new List<SfDoubleTransition>());
        return list;
    }
}
