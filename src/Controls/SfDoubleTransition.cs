using Avalonia.Animation.Easings;

namespace TalriRia.Controls;

/// <summary>
/// One animated double in an SfTransform intro or outro: the transform property named by
/// PropertyUri (for example "Scale.ScaleX") goes from FromValue to ToValue over Duration.
/// </summary>
public class SfDoubleTransition
{
    public string? PropertyUri { get; set; }
    public double FromValue { get; set; }
    public double ToValue { get; set; }
    public TimeSpan Duration { get; set; }
    public Easing? Easing { get; set; }
}
