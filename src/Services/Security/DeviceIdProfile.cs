/*
 * Holds the device profile that RedundantStorage writes as JSON to each location; the
 * JsonPropertyName attributes set its camel-case keys, and a new instance starts at Version 2 with
 * CreatedAt and LastUpdated set to the current UTC time.
 */
using System;
using System.Text.Json.Serialization;

namespace TalriRia.Services.Security
{
    /// <summary>
    /// Stores device hardware profile for stable device identification
    /// v2 format: uses StableComponents instead of static DeviceId
    /// </summary>
    public class DeviceIdProfile
    {
        /// <summary>
        /// An empty DeviceId makes RedundantStorage treat the stored copy as invalid and overwrite
        /// it.
        /// </summary>
        [JsonPropertyName("deviceId")]
        public string DeviceId { get; set; } = string.Empty;

        [JsonPropertyName("version")]
        public int Version { get; set; } = 2;

        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// LoadWithConsensus returns the copy with the latest LastUpdated when no two stored
        /// DeviceIds agree.
        /// </summary>
        [JsonPropertyName("lastUpdated")]
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;

        [JsonPropertyName("components")]
        public StableComponents? Components { get; set; }

        [JsonPropertyName("migratedAt")]
        public DateTime? MigratedAt { get; set; }

        [JsonPropertyName("legacyDeviceId")]
        public string? LegacyDeviceId { get; set; }
    }
}
