using System.Text.Json.Serialization;

namespace TalriRia.Models;

/// <summary>
/// Сервис маршрутизации — плоская строка без иконки и категории
/// </summary>
public class RoutingService
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("domains")]
    public string[] Domains { get; set; } = [];

    [JsonPropertyName("cidrs")]
    public string? Cidrs { get; set; }
}
