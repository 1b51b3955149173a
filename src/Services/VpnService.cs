/*
 * Plain data types passed around the VPN service layer: command results, device telemetry, probe
 * results, connection status, traffic totals, a large smart-routing diagnostics snapshot,
 * classification counts and the server list. Only NetStatusLite and HealthProbeResult pin wire
 * names with JsonPropertyName; the other types bind by property name under the serializer options
 * in use. NetStatusLite also keeps JSON fields it does not map and can flatten itself into a
 * string dictionary through ObfsTelemetry. None of these types check or relate their values, so
 * ranges and consistency depend on whoever fills them.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using TalriRia.Models;
using TalriRia.Services.VpnApi;
using Microsoft.Win32;

namespace TalriRia.Services
{
    public class CommandResponse
    {
        /// <summary>
        /// Both members take their defaults, false and null, when absent, so deserialising an empty
        /// JSON object gives a failure with no message.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// DPI-obfuscation telemetry reported by the device. <see cref="Extra"/>
    /// absorbs any field not listed here.
    /// </summary>
    public class NetStatusLite
    {
        [System.Text.Json.Serialization.JsonPropertyName("deviceLive")]
        public bool DeviceLive { get; set; }
        /// <summary>
        /// This defaults to 0 when absent, whereas HandshakeAgeSec below starts at -1. A reply
        /// without handshakeAgeSec therefore reports -1, which keeps "unknown" apart from a fresh
        /// handshake of age 0.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("lastHandshakeSec")]
        public long LastHandshakeSec { get; set; }
        /// <summary>Seconds since the last handshake, -1 when unknown.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("handshakeAgeSec")]
        public long HandshakeAgeSec { get; set; } = -1;
        /// <summary>
        /// Byte counters are ulong. TrafficStats keeps its totals as signed long, so copying a
        /// value above long.MaxValue across would overflow.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("rxBytes")]
        public ulong RxBytes { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("txBytes")]
        public ulong TxBytes { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("obfsMode")]
        public string ObfsMode { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("obfsVersion")]
        public string ObfsVersion { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("modePool")]
        public string ModePool { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("keyedPrf")]
        public bool KeyedPrf { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("antiprobe")]
        public bool Antiprobe { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("endpoint")]
        public string Endpoint { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("obfsRelease")]
        public string ObfsRelease { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("deviceObfsKeys")]
        public string DeviceObfsKeys { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("peerObfsKeys")]
        public string PeerObfsKeys { get; set; }
        /// <summary>
        /// Any JSON property that matches no member above is collected here as a raw JsonElement
        /// under its wire name. ObfsInfo hands this dictionary to ObfsTelemetry along with nine
        /// named fields, in an order that must match InfoFromNetStatus's parameters.
        /// HandshakeAgeSec, the byte counters, KeyedPrf and Antiprobe are not passed.
        /// </summary>
        [System.Text.Json.Serialization.JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }

        /// <summary>Diagnostics-bundle projection of the wire object.</summary>
        public Dictionary<string, string> ObfsInfo() =>
            ObfsTelemetry.InfoFromNetStatus(
                DeviceLive, ObfsMode, ObfsVersion, ObfsRelease, ModePool, Endpoint,
                LastHandshakeSec, DeviceObfsKeys, PeerObfsKeys, Extra);
    }

    /// <summary>
    /// Absent keys read as false, so a reply missing ru_ok looks the same as a failed probe.
    /// </summary>
    public class HealthProbeResult
    {
        [System.Text.Json.Serialization.JsonPropertyName("ru_ok")]
        public bool RuOk { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("foreign_ok")]
        public bool ForeignOk { get; set; }
    }
    /// <summary>
    /// The strings stay null until assigned, and nothing ties HasConfig or IsConnected to the
    /// server fields being filled.
    /// </summary>
    public class VpnStatus
    {
        public bool IsConnected { get; set; }
        public bool HasConfig { get; set; }
        public string ServerIp { get; set; }
        public string ServerName { get; set; }
        public string Country { get; set; }
    }

    public class TrafficStats
    {
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
        public double UploadSpeed { get; set; }  // bytes per second
        public double DownloadSpeed { get; set; } // bytes per second
    }

    /// <summary>Smart-routing diagnostics snapshot.</summary>
    public class RoutingStats
    {
        /// <summary>
        /// With no JsonPropertyName here, each member binds by property name. Mode is a bare int
        /// whose values this type does not define.
        /// </summary>
        public bool EngineActive { get; set; }
        public int Mode { get; set; }
        /// <summary>
        /// Most counters are ulong and cannot go negative. UdpSessions and ForcedVpn are signed
        /// long and PhysIfIdx is uint, so code that sums or compares them has to convert types on
        /// purpose.
        /// </summary>
        public ulong ViaVpn { get; set; }
        public ulong Direct { get; set; }
        public ulong Drops { get; set; }
        public int GeoipRanges { get; set; }
        public int ServiceCidrs { get; set; }
        public int SitesWatched { get; set; }
        public int SitesLearned { get; set; }
        public ulong SniSeen { get; set; }
        public ulong SniEmpty { get; set; }
        public ulong SniMatched { get; set; }
        // Per-policy-bucket no-match counters.
        public ulong SniUnmatchRu { get; set; }
        public ulong SniUnmatchFgn { get; set; }
        // Recently parsed SNIs.
        public string SniRecent { get; set; }
        // Split reconnect-bypass per-family counters.
        public ulong DdOkV4 { get; set; }
        public ulong DdOkV6 { get; set; }
        public ulong DdFailV4 { get; set; }
        public ulong DdFailV6 { get; set; }
        public string DdLastErr { get; set; }
        // Per-family probe state.
        public string ProbeV4 { get; set; }
        public string ProbeV6 { get; set; }
        public long UdpSessions { get; set; }
        public ulong DohPkts { get; set; }
        public uint PhysIfIdx { get; set; }
        public string PhysIfName { get; set; }
        // Connect-failure causes.
        public ulong DdErrTimeout { get; set; }
        public ulong DdErrUnreach { get; set; }
        public ulong DdErrRefused { get; set; }
        public ulong DdErrReset { get; set; }
        public ulong DdErrInval { get; set; }
        public ulong DdErrOther { get; set; }
        public ulong DdWebOk { get; set; }
        public ulong DdWebFail { get; set; }
        public ulong DdOthOk { get; set; }
        public ulong DdOthFail { get; set; }
        public ulong PhysReres { get; set; }
        public string PhysLastChange { get; set; }
        // Bind-sockets counters.
        public ulong BindFail { get; set; }
        public ulong BindTcp4 { get; set; }
        public ulong BindTcp6 { get; set; }
        public ulong BindUdp4 { get; set; }
        public ulong BindUdp6 { get; set; }
        public string BindErrLast { get; set; }
        // Probe success/fail tallies.
        public ulong ProbeOk { get; set; }
        public ulong ProbeFail { get; set; }
        public string DdOtherErr { get; set; }
        public string DdWebFailRecent { get; set; }
        // Bind fallback counters.
        public ulong FbOk { get; set; }
        public ulong FbSkip { get; set; }
        public long ForcedVpn { get; set; }
        public ulong FbRetry { get; set; }
        public ulong FbVerified { get; set; }
        public string GoVer { get; set; }

        // Self-diagnosis counters and verdicts.
        public ulong DiffRuns { get; set; }
        public ulong DiffFlaky { get; set; }
        public ulong DiffSysOk { get; set; }
        public ulong DiffTunOk { get; set; }
        public ulong DiffDead { get; set; }
        public string DiffLast { get; set; }
        public ulong BindFbOk { get; set; }
        public ulong BindFbFail { get; set; }
        public ulong BindFbNoIp { get; set; }
        public bool BindSticky { get; set; }
        public ulong WebNoResp { get; set; }
        public ulong WebResp { get; set; }
    }

    /// <summary>
    /// Neither count is checked against the other, so RuCount may exceed Total and Total may be 0.
    /// A share such as 3 of 12, giving 0.25, needs a zero guard first.
    /// </summary>
    public class ClassifyResult
    {
        public int RuCount { get; set; }
        public int Total { get; set; }
    }

    public class ServerInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Country { get; set; }
        public string Ip { get; set; }
        /// <summary>
        /// Load and Ping default to 0 when not supplied, so 0 may mean a missing value or a real
        /// reading.
        /// </summary>
        public int Load { get; set; }
        public int Ping { get; set; }
    }

    public class ServersResponse
    {
        /// <summary>
        /// This is null when the reply lacks the key, which differs from an empty array of servers.
        /// </summary>
        public ServerInfo[] Servers { get; set; }
    }
}
