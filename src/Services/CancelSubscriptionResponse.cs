/*
 * JSON shape of a cancel-subscription reply: an integer result plus optional title and message,
 * bound by explicit names.
 */
using System.Text.Json.Serialization;

namespace TalriRia.Services
{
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
