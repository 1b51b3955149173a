/*
 * JSON-bound tariff plan: a name, current and higher prices kept as strings, and a plan type.
 */
using System.Text.Json.Serialization;

namespace TalriRia.Services;

public class PlanInfo
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("price_current")]
    public string? PriceCurrent { get; set; }

    [JsonPropertyName("price_high")]
    public string? PriceHigh { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; } // "monthly" или "yearly"
}
