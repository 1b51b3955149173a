/*
 * Gathers connection telemetry into one flat string-to-string info dictionary and turns it into
 * compact one-line log summaries. InfoFromNetStatus builds the dictionary in layers. It starts
 * with the device key=value block parsed by ParseInfoLines, lets the peer block override it, then
 * overlays non-blank status strings, the handshake time and chosen fields from the extra JSON map.
 * PathDetails, HopDetails and LiveSummary only read that dictionary. Line parsing keeps only keys
 * listed in InfoKeys, so the firewall keys can arrive only through the extra map. The summaries
 * log the endpoint's port, never the full address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalriRia.Services;

/// <summary>
/// Snapshot of obfuscation telemetry as reported by the device and peer.
/// </summary>
public static class ObfsTelemetry
{
    /// <summary>
    /// Known info keys, including 'hop_first_handshake_ms'.
    /// </summary>
    public static readonly string[] InfoKeys =
    {
        "obfs_version", "obfs_release", "obfuscation_mode", "mode_pool", "endpoint",
        "autoselect", "last_handshake_time_sec",
        "hop_count", "hop_last_reason", "hop_last_time_sec", "hop_mode_ok", "hop_mode_fail",
        "hop_first_handshake_ms",
    };

    /// <summary>
    /// Firewall status flags, read from the top-level IPC fields.
    /// </summary>
    public static readonly (string InfoKey, string TelemetryKey)[] FirewallFields =
    {
        ("fw_on",         "fwOn"),
        ("fw_ipv6_block", "fwIPv6Block"),
        ("fw_dns_lock",   "fwDNSLock"),
        ("fw_error",      "fwError"),
    };

    /// <summary>
    /// Field-name lookup covers both the camelCase the IPC writer emits
    /// and the snake_case some builds still use.
    /// </summary>
    public static class IpcField
    {
        /// <summary>
        /// Aliases are tried in array order and the first one that yields a scalar wins, so
        /// hopCount beats hop_count when both are present.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string[]> ByInfoKey = new Dictionary<string, string[]>
        {
            ["autoselect"]          = new[] { "autoselect" },
            ["hop_count"]           = new[] { "hopCount",   "hop_count"   },
            ["hop_last_reason"]     = new[] { "hopLastReason", "hop_last_reason" },
            ["hop_last_time_sec"]   = new[] { "hopLastTimeSec", "hop_last_time_sec" },
            ["hop_mode_ok"]         = new[] { "hopModeOk",  "hop_mode_ok" },
            ["hop_mode_fail"]       = new[] { "hopModeFail", "hop_mode_fail" },
            ["hop_first_handshake_ms"] = new[] { "hopFirstHandshakeMs", "hop_first_handshake_ms" },
        };
    }

    /// <summary>Parse the `key=value\n` info block.</summary>
    public static Dictionary<string, string> ParseInfoLines(string? config)
    {
        var info = new Dictionary<string, string>();
        // Null or empty input gives an empty dictionary instead of throwing.
        if (string.IsNullOrEmpty(config)) return info;
        foreach (var raw in config.Split('\n'))
        {
            // Stripping a trailing carriage return makes CRLF input parse the same as LF input.
            var line = raw.TrimEnd('\r');
            var eq = line.IndexOf('=');
            // Skips lines with no '=' and lines that start with '=', which would give an empty
            // key.
            if (eq <= 0) continue;
            var key = line.Substring(0, eq);
            // The key is matched exactly and is not trimmed, so " hop_count=3" is dropped like any
            // unknown key.
            if (!InfoKeys.Contains(key)) continue;
            // The split is at the first '=', so "endpoint=a=b" gives the value "a=b". A repeated
            // key keeps its last value.
            info[key] = line[(eq + 1)..].Trim();
        }
        return info;
    }

    /// <summary>
    /// Build info from IPC NetStatus knobs. Never invents values when the device
    /// is not connected — returns empty.
    /// </summary>
    public static Dictionary<string, string> InfoFromNetStatus(
        bool deviceLive,
        string obfsMode,
        string obfsVersion,
        string obfsRelease,
        string modePool,
        string endpoint,
        long lastHandshakeSec,
        string deviceObfsKeys,
        string peerObfsKeys,
        IDictionary<string, JsonElement>? extra)
    {
        if (!deviceLive)
            return new Dictionary<string, string>();

        // The device block is parsed first and the peer's entries are copied over it, so the peer
        // value wins on any shared key.
        var info = ParseInfoLines(deviceObfsKeys);
        foreach (var kv in ParseInfoLines(peerObfsKeys))
            info[kv.Key] = kv.Value;

        // Writes only non-blank values, trimmed, so an empty status string leaves any value from
        // the key blocks in place.
        static void set(Dictionary<string, string> i, string key, string? v)
        {
            if (!string.IsNullOrWhiteSpace(v))
                i[key] = v.Trim();
        }
        set(info, "obfuscation_mode", obfsMode);
        set(info, "obfs_version", obfsVersion);
        set(info, "obfs_release", obfsRelease);
        set(info, "mode_pool", modePool);
        set(info, "endpoint", endpoint);
        // Unlike the fields above, this one is always written, even as "0". HasHandshake reads 0
        // as no handshake yet.
        info["last_handshake_time_sec"] = lastHandshakeSec.ToString(System.Globalization.CultureInfo.InvariantCulture);

        if (extra is not null)
        {
            foreach (var (infoKey, aliases) in IpcField.ByInfoKey)
            {
                foreach (var alias in aliases)
                {
                    if (!extra.TryGetValue(alias, out var el)) continue;
                    // JsonScalar returns null for objects, arrays and JSON null, so such an alias
                    // is passed over and the next alias is tried.
                    var s = JsonScalar(el);
                    if (s is not null) { info[infoKey] = s; break; }
                }
            }
            foreach (var (infoKey, telKey) in FirewallFields)
            {
                // Firewall fields are looked up only by their camelCase telemetry key. Empty
                // strings are ignored, and values are cut to 160 characters.
                if (!extra.TryGetValue(telKey, out var el)) continue;
                var s = JsonScalar(el);
                if (s is not null && s.Length > 0)
                    info[infoKey] = s.Length > 160 ? s[..160] : s;
            }
        }

        return info;
    }

    /// <summary>Scalar extractor; booleans become "1"/"0".</summary>
    public static string? JsonScalar(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.GetRawText(),
        JsonValueKind.True   => "1",
        JsonValueKind.False  => "0",
        _                    => null,
    };

    /// <summary>Port-only string for compact logging (no full IP).</summary>
    public static string? Port(string? endpoint)
    {
        var ep = (endpoint ?? "").Trim();
        var colon = ep.LastIndexOf(':');
        if (colon <= 0 || colon == ep.Length - 1) return null;
        var port = ep[(colon + 1)..];
        // A non-numeric tail such as "host:https" returns null rather than a port.
        if (!port.All(char.IsAsciiDigit)) return null;
        return port;
    }

    /// <summary>
    /// A missing or unparsable hop_count counts as 0 hops.
    /// </summary>
    public static long HopCount(IReadOnlyDictionary<string, string> info) =>
        info.TryGetValue("hop_count", out var v) && long.TryParse(v, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n
            : 0;

    /// <summary>
    /// A missing, unparsable, zero or negative time means no handshake.
    /// </summary>
    public static bool HasHandshake(IReadOnlyDictionary<string, string> info) =>
        info.TryGetValue("last_handshake_time_sec", out var v)
        && long.TryParse(v, out var n) && n > 0;

    /// <summary>Single line for first ConnStatus after hasInfo — compact, no secrets.</summary>
    public static string? PathDetails(IReadOnlyDictionary<string, string> info)
    {
        // Returns null only for an empty dictionary. Otherwise at least auto and hops are written.
        if (info.Count == 0) return null;

        var parts = new List<string>();

        if (info.TryGetValue("obfuscation_mode", out var mode))
            parts.Add($"mode={mode}");
        if (Port(info.GetValueOrDefault("endpoint")) is { } port)
            parts.Add($"port={port}");

        parts.Add($"auto={(info.GetValueOrDefault("autoselect") == "1" ? "1" : "0")}");
        if (info.TryGetValue("hop_first_handshake_ms", out var hsMs))
            parts.Add($"hs_ms={hsMs}");
        parts.Add($"hops={HopCount(info)}");
        // A reason of "none" is left out to keep the line short.
        if (info.TryGetValue("hop_last_reason", out var lr) && lr != "none")
            parts.Add($"last={lr}");
        if (info.TryGetValue("hop_mode_ok", out var ok))
            parts.Add($"ok={ok}");
        if (info.TryGetValue("hop_mode_fail", out var fail))
            parts.Add($"fail={fail}");
        if (info.TryGetValue("obfs_version", out var ver))
            parts.Add($"v={ver}");

        // The other firewall flags are logged only when fw_on is present.
        if (info.TryGetValue("fw_on", out var fwOn))
        {
            parts.Add($"fw={fwOn}");
            if (info.TryGetValue("fw_ipv6_block", out var v6b))
                parts.Add($"v6b={v6b}");
            if (info.TryGetValue("fw_dns_lock", out var dnsl))
                parts.Add($"dnsl={dnsl}");
            if (info.TryGetValue("fw_error", out var fwErr) && fwErr.Length > 0)
                parts.Add($"fw_err={(fwErr.Length > 80 ? fwErr[..80] : fwErr).Replace(' ', '_')}");
        }

        return string.Join(" ", parts);
    }

    /// <summary>Single line when hopCount increases.</summary>
    public static string? HopDetails(long prevHops, IReadOnlyDictionary<string, string> info)
    {
        var hops = HopCount(info);
        // Logs only on a strict rise. With prevHops 2, a count of 2 gives null and 3 gives "hops=3
        // …". A missing hop_count reads as 0 and never logs.
        if (hops <= prevHops) return null;

        var parts = new List<string> { $"hops={hops}" };
        if (info.TryGetValue("hop_last_reason", out var reason))
            parts.Add($"reason={reason}");
        if (info.TryGetValue("obfuscation_mode", out var mode))
            parts.Add($"mode={mode}");
        if (Port(info.GetValueOrDefault("endpoint")) is { } port)
            parts.Add($"port={port}");
        return string.Join(" ", parts);
    }

    /// <summary>Per-poll hint for HasInfo→HasInfo updates.</summary>
    public static string LiveSummary(IReadOnlyDictionary<string, string> info)
    {
        // Always returns auto and hops. Unlike PathDetails, it also prints last=none.
        var parts = new[] { "auto=" + (info.GetValueOrDefault("autoselect") == "1" ? "1" : "0"), $"hops={HopCount(info)}" };
        if (info.TryGetValue("hop_last_reason", out var lr))
            parts = parts.Concat(new[] { "last=" + lr }).ToArray();
        if (info.TryGetValue("obfs_version", out var ver))
            parts = parts.Concat(new[] { "v=" + ver }).ToArray();
        return string.Join(" ", parts);
    }
}
