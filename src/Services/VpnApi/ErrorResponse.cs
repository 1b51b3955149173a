using System.Text.Json.Serialization;

namespace TalriRia.Services.VpnApi
{
    /// <summary>Body of a non-2xx API reply.</summary>
    public class ErrorResponse
    {
        [JsonPropertyName("request")] public string? Request { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}
