namespace TalriRia.Controls;

/// <summary>
/// The resting values of an SfTransform, as "property; value name" pairs separated by semicolons
/// (for example "Scale.ScaleX; ScaleTo00112").
/// </summary>
public class SfTransformValues
{
    public string? DoublePropertyValues { get; set; }
}
