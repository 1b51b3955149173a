using System.Text.Json.Serialization;

namespace TalriRia.Services;

/// <summary>
/// Server-driven marketing copy for the Home offer card. Every field is optional.
/// </summary>
public class HomeOfferConfig
{
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("title_expired")]
    public string? TitleExpired { get; set; }

    [JsonPropertyName("benefits")]
    public List<HomeOfferBenefit>? Benefits { get; set; }

    [JsonPropertyName("cta")]
    public string? Cta { get; set; }

    [JsonPropertyName("cta_expired")]
    public string? CtaExpired { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("price_line")]
    public string? PriceLine { get; set; }

    [JsonPropertyName("terms_year")]
    public string? TermsYear { get; set; }

    [JsonPropertyName("terms_year_only")]
    public string? TermsYearOnly { get; set; }

    [JsonPropertyName("terms_generic")]
    public string? TermsGeneric { get; set; }

    [JsonPropertyName("trust")]
    public string? Trust { get; set; }
}

public class HomeOfferBenefit
{
    [JsonPropertyName("icon")]
    public string? Icon { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }
}

/// <summary>
/// Starting price for the year secondary action. PlanType is the raw server value.
/// </summary>
public record OfferPrice(int PerMonthRub, string PlanType, int TotalRub, int? MonthlyPlanRub);

/// <summary>
/// Cached offer copy together with the resolved main button key, the accept flag
/// and the starting price.
/// </summary>
public class HomeOfferCache
{
    [JsonPropertyName("offer")]
    public HomeOfferConfig? Offer { get; set; }

    [JsonPropertyName("main_btn")]
    public string? MainBtn { get; set; }

    [JsonPropertyName("accept")]
    public bool Accept { get; set; }

    [JsonPropertyName("price")]
    public OfferPrice? Price { get; set; }
}
