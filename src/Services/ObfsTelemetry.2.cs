using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace TalriRia.Services
{
    /// <summary>
    /// Obfuscation install/pool/pick + hop counters.
    /// </summary>
    public static class ObfsTelemetry
    {
        /// <summary>
        /// Whitelist for ParseInfoLines: a line is kept only if its key matches one of these
        /// exactly, case-sensitive and untrimmed.
        /// </summary>
        public static readonly string[] InfoKeys =
        {
            "obfs_version",
            "obfs_release",
            "obfuscation_mode",
            "mode_pool",
            "endpoint",
            "autoselect",
            "last_handshake_time_sec",
            "hop_count",
            "hop_last_reason",
            "hop_last_time_sec",
            "hop_mode_ok",
            "hop_mode_fail",
            "hop_first_handshake_ms",
        };

        /// <summary>lower snake_key → accepted JSON field names (IPC uses hopCount, etc.)</summary>
        public static class IpcField
        {
            /// <summary>
            /// Candidate JSON names are in priority order; the first one present with a scalar
            /// value wins. Only these seven keys can be filled from the extra dictionary.
            /// </summary>
            public static readonly IReadOnlyDictionary<string, string[]> ByInfoKey =
                new Dictionary<string, string[]>
                {
                    ["autoselect"] = new[] { "autoselect" },
                    ["hop_count"] = new[] { "hopCount", "hop_count" },
                    ["hop_last_reason"] = new[] { "hopLastReason", "hop_last_reason" },
                    ["hop_last_time_sec"] = new[] { "hopLastTimeSec", "hop_last_time_sec" },
                    ["hop_mode_ok"] = new[] { "hopModeOk", "hop_mode_ok" },
                    ["hop_mode_fail"] = new[] { "hopModeFail", "hop_mode_fail" },
                    ["hop_first_handshake_ms"] = new[] { "hopFirstHandshakeMs", "hop_first_handshake_ms" },
                };
        }

        /// <summary>
        /// Example: "hop_count=3\r\nfoo=1\n=x" yields only {hop_count: "3"}, because foo is not
        /// whitelisted and "=x" has an empty key. A repeated key keeps its last value. Null or
        /// empty input gives an empty map.
        /// </summary>
        public static Dictionary<string, string> ParseInfoLines(string? config)
        {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(config)) return d;
            foreach (var raw in config.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                var eq = line.IndexOf('=');
                // eq <= 0 skips lines with no '=' and lines that begin with '=', which would have
                // an empty key.
                if (eq <= 0) continue;
                var key = line.Substring(0, eq);
                if (!InfoKeys.Contains(key)) continue;
                // The split is at the first '=', so a value may itself contain '='. Only the value
                // is trimmed, so a key with a leading space fails the whitelist.
                d[key] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        public static Dictionary<string, string> InfoFromNetStatus(
            bool deviceLive,
            string? obfsMode,
            string? obfsVersion,
            string? obfsRelease,
            string? modePool,
            string? endpoint,
            long lastHandshakeSec,
            string? deviceObfsKeys,
            string? peerObfsKeys,
            IDictionary<string, JsonElement>? extra)
        {
            // A dead device yields an empty map, which PathDetails turns into null.
            if (!deviceLive)
                return new Dictionary<string, string>();

            var info = ParseInfoLines(deviceObfsKeys);
            var peer = ParseInfoLines(peerObfsKeys);
            // Peer lines override device lines that have the same key.
            foreach (var kv in peer)
                info[kv.Key] = kv.Value;

            // Null or blank arguments are skipped, so they leave any value parsed from the lines
            // in place instead of erasing it.
            void put(string key, string? v)
            {
                if (!string.IsNullOrWhiteSpace(v))
                    info[key] = v.Trim();
            }
            put("obfuscation_mode", obfsMode);
            put("obfs_version", obfsVersion);
            put("obfs_release", obfsRelease);
            put("mode_pool", modePool);
            put("endpoint", endpoint);

            // Always written, even when it is 0; HasHandshake treats 0 or a negative value as no
            // handshake.
            info["last_handshake_time_sec"] = lastHandshakeSec.ToString(CultureInfo.InvariantCulture);

            if (extra != null)
            {
                // This overlay comes last, so JSON fields win over both the line data and the
                // arguments.
                foreach (var (key, jsonKeys) in IpcField.ByInfoKey)
                {
                    foreach (var jk in jsonKeys)
                    {
                        if (!extra.TryGetValue(jk, out var el))
                            continue;
                        var text = JsonScalar(el);
                        // Objects, arrays and JSON null give null here, and the next candidate
                        // name is tried.
                        if (text != null)
                        {
                            info[key] = text;
                            break;
                        }
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Booleans become "1"/"0", which matches the autoselect == "1" checks below. Numbers keep
        /// their raw JSON text, so 1.50 stays "1.50".
        /// </summary>
        public static string? JsonScalar(JsonElement el) => el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => null,
        };

        /// <summary>
        /// Examples: "host:443" gives "443", "[::1]:51820" gives "51820", while "host", ":443",
        /// "host:" and "host:44a" all give null.
        /// </summary>
        public static string? Port(string? endpoint)
        {
            var s = endpoint?.Trim() ?? "";
            var idx = s.LastIndexOf(':');
            if (idx <= 0 || idx == s.Length - 1) return null;
            var port = s.Substring(idx + 1);
            return port.All(char.IsAsciiDigit) ? port : null;
        }

        /// <summary>
        /// A missing or unparsable hop_count counts as 0.
        /// </summary>
        public static long HopCount(IReadOnlyDictionary<string, string> info)
            => info.TryGetValue("hop_count", out var s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n
                : 0;

        public static bool HasHandshake(IReadOnlyDictionary<string, string> info)
            => info.TryGetValue("last_handshake_time_sec", out var s) && long.TryParse(s, out var n) && n > 0;

        public static string? PathDetails(IReadOnlyDictionary<string, string> info)
        {
            // An empty map gives null, which separates no data from a live map whose fields are
            // all defaults.
            if (info.Count == 0) return null;
            var parts = new List<string>();
            if (info.TryGetValue("obfuscation_mode", out var mode))
                parts.Add("mode=" + mode);
            var port = Port(info.GetValueOrDefault("endpoint"));
            if (port != null) parts.Add("port=" + port);
            // Always present: anything but "1", including a missing key, prints as auto=0.
            parts.Add("auto=" + (info.GetValueOrDefault("autoselect") == "1" ? "1" : "0"));
            if (info.TryGetValue("hop_first_handshake_ms", out var firstMs))
                parts.Add("hs_ms=" + firstMs);
            parts.Add($"hops={HopCount(info)}");
            // A reason of "none" is left out here, unlike in LiveSummary.
            if (info.TryGetValue("hop_last_reason", out var last) && last != "none")
                parts.Add("last=" + last);
            if (info.TryGetValue("hop_mode_ok", out var ok))
                parts.Add("ok=" + ok);
            if (info.TryGetValue("hop_mode_fail", out var fail))
                parts.Add("fail=" + fail);
            if (info.TryGetValue("obfs_version", out var ver))
                parts.Add("v=" + ver);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Returns null unless the hop count rose above prevHops. Example: prevHops 2 and hop_count
        /// "3" give "hops=3 reason=… mode=… port=…", each optional part appearing only if present.
        /// </summary>
        public static string? HopDetails(long prevHops, IReadOnlyDictionary<string, string> info)
        {
            var hops = HopCount(info);
            if (hops <= prevHops) return null;
            var parts = new List<string> { $"hops={hops}" };
            if (info.TryGetValue("hop_last_reason", out var reason))
                parts.Add("reason=" + reason);
            if (info.TryGetValue("obfuscation_mode", out var mode))
                parts.Add("mode=" + mode);
            var port = Port(info.GetValueOrDefault("endpoint"));
            if (port != null) parts.Add("port=" + port);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Never returns null: an empty map still gives "auto=0 hops=0".
        /// </summary>
        public static string LiveSummary(IReadOnlyDictionary<string, string> info)
        {
            var parts = new List<string>
            {
                "auto=" + (info.GetValueOrDefault("autoselect") == "1" ? "1" : "0"),
                $"hops={HopCount(info)}",
            };
            if (info.TryGetValue("hop_last_reason", out var last))
                parts.Add("last=" + last);
            if (info.TryGetValue("obfs_version", out var ver))
                parts.Add("v=" + ver);
            return string.Join(" ", parts);
        }
    }
}
