using System.Text.Json.Serialization;

namespace TalriRia.Services.VpnApi
{
    /// <summary>One FAQ entry from /main (<c>faq</c>), cached in AppSettings.FaqCache.</summary>
    public class FaqItem
    {
        [JsonPropertyName("question")] public string Question { get; set; } = "";
        [JsonPropertyName("answer")] public string Answer { get; set; } = "";
        /// <summary>SF symbol name of the row icon.</summary>
        [JsonPropertyName("icon")] public string? Icon { get; set; }
        [JsonPropertyName("icon_color")] public string? IconColor { get; set; }
    }
}
