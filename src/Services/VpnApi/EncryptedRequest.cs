using System.Text.Json.Serialization;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Зашифрованный запрос к API
    /// </summary>
    public class EncryptedRequest
    {
        /// <summary>
        /// Зашифрованный vendor_id
        /// </summary>
        [JsonPropertyName("vendor_id")]
        public string VendorId { get; set; } = string.Empty;

        /// <summary>
        /// Зашифрованный version_info (JSON)
        /// </summary>
        [JsonPropertyName("version_info")]
        public string VersionInfo { get; set; } = string.Empty;
    }
}
