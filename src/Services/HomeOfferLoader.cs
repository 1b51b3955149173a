/*
 * Data types for a home-screen offer and its cached state, mapped to JSON with System.Text.Json.
 * JsonPropertyName attributes map snake_case keys such as "title_expired" and "main_btn" onto the
 * C# properties.
 */
namespace TalriRia.Services;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

public class HomeOfferConfig
{
    /// <summary>
    /// Nullable, so a missing "enabled" key can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("title_expired")] public string? TitleExpired { get; set; }
    [JsonPropertyName("benefits")] public List<HomeOfferBenefit>? Benefits { get; set; }
    [JsonPropertyName("cta")] public string? Cta { get; set; }
    [JsonPropertyName("cta_expired")] public string? CtaExpired { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }

    [JsonPropertyName("price_line")] public string? PriceLine { get; set; }
    [JsonPropertyName("terms_year")] public string? TermsYear { get; set; }
    [JsonPropertyName("terms_year_only")] public string? TermsYearOnly { get; set; }
    [JsonPropertyName("terms_generic")] public string? TermsGeneric { get; set; }
    [JsonPropertyName("trust")] public string? Trust { get; set; }
}

public class HomeOfferBenefit
{
    [JsonPropertyName("icon")] public string? Icon { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
}

/// <summary>
/// Has no JsonPropertyName attributes, so under default serializer options its JSON names are the
/// names as written, such as PerMonthRub. MonthlyPlanRub is its only nullable number.
/// </summary>
public record OfferPrice(int PerMonthRub, string PlanType, int TotalRub, int? MonthlyPlanRub);

public class HomeOfferCache
{
    [JsonPropertyName("offer")] public HomeOfferConfig? Offer { get; set; }
    [JsonPropertyName("main_btn")] public string? MainBtn { get; set; }
    /// <summary>
    /// Unlike Enabled, this is non-nullable, so a missing "accept" key deserializes as false.
    /// </summary>
    [JsonPropertyName("accept")] public bool Accept { get; set; }
    [JsonPropertyName("price")] public OfferPrice? Price { get; set; }
}

/// <summary>
/// Unlike HomeOfferBenefit, both of its values are non-nullable strings.
/// </summary>
public record OfferBenefit(string IconKey, string Text);
