using System.Text.Json.Serialization;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Server info alert from /main (<c>info</c>), shown as an overlay on Home; AlertManager decides
    /// whether it is shown.
    /// </summary>
    public class InfoAlert
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("button_text")] public string? ButtonText { get; set; }
        [JsonPropertyName("duration_minutes")] public int? DurationMinutes { get; set; }

        public bool HasContent() => !string.IsNullOrWhiteSpace(Message) || !string.IsNullOrWhiteSpace(Url);
    }
}
