using System.Text.Json.Serialization;

namespace TalriRia.Services
{
    /// <summary>
    /// JSON response body of the subscription cancel request
    /// </summary>
    public class CancelSubscriptionResponse
    {
        [JsonPropertyName("result")]
        public int Result { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
