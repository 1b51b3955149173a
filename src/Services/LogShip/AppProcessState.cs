using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalriRia.Services.LogShip;

/// <summary>
/// Last-known process state persisted across app runs. Lets the next app session say WHY the
/// previous one ended — clean user-quit, app self-update, or OS/reboot — instead of a blank
/// gap.
/// </summary>
public sealed record AppProcessState(long T, string Phase, bool Vpn, long Boot, string Ver)
{
    public const string PhaseRun = "run";
    public const string PhaseExit = "exit";

    /// <summary>
    /// These keys must match the names FromJson reads back, or a saved state loads as zeros and
    /// empty strings.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["t"] = T,
        ["phase"] = Phase,
        ["vpn"] = Vpn,
        ["boot"] = Boot,
        ["ver"] = Ver,
    });

    /// <summary>Strict-parse; null on missing/corrupt — first run or a hand-edit must never crash
    /// the exit path.</summary>
    public static AppProcessState? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var d = JsonDocument.Parse(json);
            var o = d.RootElement;
            // A missing or non-integer field reads as 0, which PrevExitDetails treats as unknown.
            long Long(string k) => o.TryGetProperty(k, out var e) && e.TryGetInt64(out var v) ? v : 0;
            string Str(string k) => o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() ?? "" : "";
            return new AppProcessState(
                Long("t"), Str("phase"),
                o.TryGetProperty("vpn", out var vv) && vv.ValueKind == JsonValueKind.True,
                Long("boot"), Str("ver"));
        }
        catch { return null; }
    }

    /// <summary>app_prev_exit line for the PREVIOUS ended session, diagnosed against this boot.
    /// A boot-time change means the machine restarted, then a version change means an update,
    /// then a clean exit phase means user-quit, and a crash (last state was not "exit") is the
    /// catch-all. Null when there's no previous state, e.g. first run.</summary>
    public static string? PrevExitDetails(AppProcessState? prev, long nowMs, long bootMs, string ver)
    {
        // A T of zero or less means no usable timestamp was stored, so the state counts as absent.
        if (prev is null || prev.T <= 0) return null;
        // Order sets precedence: reboot beats version change, which beats exit phase. The 120 000
        // ms tolerance absorbs drift in the derived boot time; e.g. Boot 1 000 000 vs 1 090 000
        // differs by 90 s, so no reboot. A zero Boot skips the check.
        var reason = prev.Boot > 0 && Math.Abs(prev.Boot - bootMs) > 120_000 ? "reboot"
            : prev.Ver.Length > 0 && prev.Ver != ver ? "app_update"
            : prev.Phase == PhaseExit ? "user_requested"
            : "crash";
        // Clamped so a clock moved backwards never prints a negative age; e.g. now 5 000, T 65 000
        // gives -60, shown as 0s.
        var ago = Math.Max(0, (nowMs - prev.T) / 1000);
        return $"reason={reason} ago={ago}s state=vpn={(prev.Vpn ? "on" : "off")}" +
               $" t={prev.T / 1000} desc=last_phase_{(prev.Phase.Length > 0 ? prev.Phase : "unknown")}" +
               $" prev_ver={(prev.Ver.Length > 0 ? prev.Ver : "-")}";
    }

    /// <summary>One-shot app_env line for the current build. Only the listed keys are written;
    /// the env's "build" key is written as os_build.</summary>
    public static string AppEnvDetails(JsonObject? env, string build)
    {
        var sb = new System.Text.StringBuilder("build=").Append(build.Replace(' ', '_'));
        if (env is null) return sb.Append(" env=-").ToString();
        foreach (var key in new[] { "ch", "osv", "build", "dver", "ed", "arch", "kind", "cores", "ram",
            "conn", "v6", "ovpn", "wv", "av", "dark" })
        {
            if (!env.TryGetPropertyValue(key, out var node) || node is null) continue;
            var v = node is JsonArray a ? string.Join(",", a)
                : node.GetValueKind() == JsonValueKind.True ? "1"
                : node.GetValueKind() == JsonValueKind.False ? "0"
                : node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>()
                : node.ToJsonString();
            // Empty values are dropped, and spaces become underscores so each key=value stays one
            // space-delimited token.
            if (v.Length > 0) sb.Append(' ').Append(key == "build" ? "os_build" : key).Append('=').Append(v.Replace(' ', '_'));
        }
        return sb.ToString();
    }
}
