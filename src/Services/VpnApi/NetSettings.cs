/*
 * Holds a network profile read from JSON and turns it into "key=value" text lines. DeviceLines
 * covers the mode, the two feature flags, the header group and the timing group, while PeerLines
 * covers only the ports group. Every setting is nullable, and a line is emitted only for a value
 * that is present, so an absent JSON field leaves its key out instead of writing a default. A
 * nested group that is null is skipped whole. The converter makes a non-object or unreadable
 * profile value come back as null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services.VpnApi
{
    public class NetProfile
    {
        [JsonPropertyName("mode")] public int? Mode { get; set; }
        [JsonPropertyName("mode_pool")] public string ModePool { get; set; }
        [JsonPropertyName("feature_a")] public bool? FeatureA { get; set; }
        [JsonPropertyName("feature_b")] public bool? FeatureB { get; set; }
        [JsonPropertyName("header")] public NetHeader Header { get; set; }
        [JsonPropertyName("timing")] public NetTiming Timing { get; set; }
        [JsonPropertyName("ports")] public NetPorts Ports { get; set; }

        /// <summary>
        /// Booleans are written as "on" or "off" here; autoselect in PeerLines is the one flag
        /// written as 1 or 0 instead.
        /// </summary>
        static string Sw(bool b) => b ? "on" : "off";
        /// <summary>
        /// Formats a list as "min-max", so [40, 80] gives "40-80". Only the first two elements are
        /// read, and a null or shorter list gives null, which callers treat as "omit this key".
        /// </summary>
        static string Rng(List<int> r) => (r == null || r.Count < 2) ? null : (r[0] + "-" + r[1]);

        /// <summary>
        /// Lines come out in a fixed order: mode and feature flags, then header keys, then timing
        /// keys. An empty list means nothing was set.
        /// </summary>
        public List<string> DeviceLines()
        {
            var o = new List<string>();
            if (Mode.HasValue) o.Add("obfuscation_mode=" + Mode.Value);
            // A whitespace-only pool is dropped and a kept value is trimmed, unlike port_pool in
            // PeerLines, which is written as given.
            if (!string.IsNullOrWhiteSpace(ModePool)) o.Add("mode_pool=" + ModePool.Trim());
            if (FeatureA.HasValue) o.Add("keyed_prf=" + Sw(FeatureA.Value));
            if (FeatureB.HasValue) o.Add("antiprobe=" + Sw(FeatureB.Value));

            var h = Header;
            if (h != null)
            {
                string v;
                if ((v = Rng(h.IdA)) != null) o.Add("emit_dcid_len=" + v);
                if ((v = Rng(h.IdB)) != null) o.Add("emit_scid_len=" + v);
                // Spin is copied verbatim; unlike ModePool, a whitespace-only string still
                // produces a line here.
                if (!string.IsNullOrEmpty(h.Spin)) o.Add("emit_spin=" + h.Spin);
                if ((v = Rng(h.PadA)) != null) o.Add("emit_pad_handshake=" + v);
                if ((v = Rng(h.PadB)) != null) o.Add("emit_pad_transport=" + v);
                if (h.PadFirst.HasValue) o.Add("emit_first_n_padding=" + h.PadFirst.Value);
                if (h.Mtu.HasValue) o.Add("emit_mtu_budget=" + h.Mtu.Value);
                if (h.MtuCap.HasValue) o.Add("emit_inner_mtu_cap=" + h.MtuCap.Value);
                if (h.Version.HasValue) o.Add("emit_profile_version=" + h.Version.Value);
            }

            var t = Timing;
            if (t != null)
            {
                if (t.Jitter.HasValue) o.Add("timing_keepalive_jitter=" + t.Jitter.Value);
                // The type pattern both rejects a null range and binds the formatted text in one
                // step.
                if (Rng(t.Rekey) is string rk) o.Add("timing_rekey=" + rk);
                if (t.RtxBase.HasValue) o.Add("timing_retransmit_base=" + t.RtxBase.Value);
                if (t.RtxCap.HasValue) o.Add("timing_retransmit_cap=" + t.RtxCap.Value);
                if (t.RtxGiveup.HasValue) o.Add("timing_retransmit_giveup=" + t.RtxGiveup.Value);
                if (t.Version.HasValue) o.Add("timing_profile_version=" + t.Version.Value);
            }
            return o;
        }

        /// <summary>
        /// Returns an empty list when the ports group is absent, so callers can iterate the result
        /// without a null check.
        /// </summary>
        public List<string> PeerLines()
        {
            var o = new List<string>();
            var p = Ports;
            if (p == null) return o;
            if (!string.IsNullOrWhiteSpace(p.Pool)) o.Add("port_pool=" + p.Pool);
            if (p.Enabled.HasValue) o.Add("hop_enabled=" + Sw(p.Enabled.Value));
            if (p.OnFail.HasValue) o.Add("hop_on_nohandshake=" + Sw(p.OnFail.Value));
            if (p.IntervalMin.HasValue) o.Add("hop_interval_min=" + p.IntervalMin.Value);
            if (p.IntervalMax.HasValue) o.Add("hop_interval_max=" + p.IntervalMax.Value);
            if (p.FailCount.HasValue) o.Add("hop_fail_threshold=" + p.FailCount.Value);
            // Written as 1 or 0, not on/off like the other flags.
            if (p.Autoselect.HasValue) o.Add("autoselect=" + (p.Autoselect.Value ? 1 : 0));
            if (p.SilenceTimeout.HasValue) o.Add("hop_silence_timeout=" + p.SilenceTimeout.Value);
            return o;
        }
    }

    public class NetHeader
    {
        [JsonPropertyName("id_a")] public List<int> IdA { get; set; }
        [JsonPropertyName("id_b")] public List<int> IdB { get; set; }
        [JsonPropertyName("spin")] public string Spin { get; set; }
        [JsonPropertyName("pad_a")] public List<int> PadA { get; set; }
        [JsonPropertyName("pad_b")] public List<int> PadB { get; set; }
        [JsonPropertyName("pad_first")] public int? PadFirst { get; set; }
        [JsonPropertyName("mtu")] public int? Mtu { get; set; }
        [JsonPropertyName("mtu_cap")] public int? MtuCap { get; set; }
        [JsonPropertyName("version")] public int? Version { get; set; }
    }

    public class NetTiming
    {
        [JsonPropertyName("jitter")] public int? Jitter { get; set; }
        [JsonPropertyName("rekey")] public List<int> Rekey { get; set; }
        [JsonPropertyName("rtx_base")] public int? RtxBase { get; set; }
        [JsonPropertyName("rtx_cap")] public int? RtxCap { get; set; }
        [JsonPropertyName("rtx_giveup")] public int? RtxGiveup { get; set; }
        [JsonPropertyName("version")] public int? Version { get; set; }
    }

    public class NetPorts
    {
        [JsonPropertyName("pool")] public string Pool { get; set; }
        [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
        [JsonPropertyName("on_fail")] public bool? OnFail { get; set; }
        [JsonPropertyName("interval_min")] public int? IntervalMin { get; set; }
        [JsonPropertyName("interval_max")] public int? IntervalMax { get; set; }
        [JsonPropertyName("fail_count")] public int? FailCount { get; set; }
        [JsonPropertyName("autoselect")] public bool? Autoselect { get; set; }
        [JsonPropertyName("silence_timeout")] public int? SilenceTimeout { get; set; }
    }

    /// <summary>
    /// Parses the value into a JsonDocument first so the reader always moves past the whole value,
    /// even when it is then rejected. A non-object such as a string, number or array yields null
    /// without attempting deserialization.
    /// </summary>
    public class NetProfileSafeConverter : JsonConverter<NetProfile>
    {
        public override NetProfile Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using (var doc = JsonDocument.ParseValue(ref reader))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    return null;

                try
                {
                    // Deserializes again from the raw text with the same options; any exception
                    // thrown during that step is caught and becomes null.
                    return JsonSerializer.Deserialize<NetProfile>(doc.RootElement.GetRawText(), options);
                }
                catch
                {
                    return null;
                }
            }
        }

        public override void Write(Utf8JsonWriter writer, NetProfile value, JsonSerializerOptions options)
        {
            // A null profile is written as JSON null; any other value goes through the regular
            // serializer with the same options.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            JsonSerializer.Serialize(writer, value, options);
        }
    }
}
