using Avalonia.Media;

namespace TalriRia.Models;

public class HomeOfferBenefitRow
{
    public string Text { get; init; } = "";
    public Geometry Icon { get; init; }
    public bool ShowDivider { get; init; }
}
