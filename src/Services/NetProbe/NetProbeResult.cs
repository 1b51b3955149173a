using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalriRia.Services.NetProbe;

/// <summary>
/// One network observation as reported by the service: the kind of network,
/// whether IPv6 has an address and a route, whether the IPv6 checks got a
/// reply, whether IPv4 is up, and whether the tunnel was up.
/// </summary>
public sealed record NetProbeResult(
    string Net,
    string Mccmnc,
    bool Ipv6Addr,
    bool Ipv6Route,
    bool? Ipv6Ok,
    bool Ipv4,
    IReadOnlyList<NetProbeCheck>? Checks,
    bool Tunnel = false)
{
    /// <summary>
    /// Only these network kinds reach the key; any other value from the service is reported as
    /// "other", so unknown kinds do not create new keys.
    /// </summary>
    private static readonly HashSet<string> Nets =
        new(StringComparer.Ordinal) { "wifi", "mobile", "other" };

    /// <summary>
    /// An error string outside this set is reported as "error", so an unexpected value from the
    /// service never reaches the report or the key.
    /// </summary>
    private static readonly HashSet<string> Errors =
        new(StringComparer.Ordinal)
        {
            "timeout", "unreachable", "refused", "reset", "denied", "error"
        };

    // IPv6 is complete only with both an address and a route.
    public bool Ipv6 => Ipv6Addr && Ipv6Route;

    /// <summary>
    /// What a record is keyed by for the once-per-network-per-day rule: the same
    /// observation is sent at most once a day; a different observation goes out
    /// at once.
    /// </summary>
    public string Key => $"{Net}|{Mccmnc}|{B(Ipv6Addr)}|{B(Ipv6Route)}|{(Ipv6Ok is null ? "-" : B(Ipv6Ok.Value))}|{B(Ipv4)}";

    /// <summary>
    /// ipv6_ok means "a check ran and a reply arrived", so only a measured failure
    /// is false, and a run in which every attempt is denied is unmeasured.
    /// </summary>
    public static bool? Summarize(IReadOnlyList<NetProbeCheck>? checks)
    {
        // No checks means IPv6 was not measured, either because there is no address and route or
        // because no usable check came back. This is null, not a failure.
        if (checks == null || checks.Count == 0)
        {
            return null;
        }

        // One reply is enough. For example, [timeout, ok] gives true.
        if (checks.Any(c => c.Ok))
        {
            return true;
        }

        // Only a run where every check was denied counts as unmeasured. [denied, timeout] is still
        // a measured failure and gives false.
        if (checks.All(c => c.Err == "denied"))
        {
            return null;
        }

        return false;
    }

    /// <summary>
    /// Builds the observation from the NetProbe element of the service's status
    /// reply; null while the measurement is not done or there is no network.
    /// </summary>
    public static NetProbeResult? FromService(JsonElement? reply)
    {
        if (reply is null || reply.Value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        JsonElement o = reply.Value;

        // tunnel is not part of the key.
        bool tunnel = Flag(o, "tunnel");

        NetProbeProgress progress = NetProbeProgress.Of(reply);
        // A finished measurement without a network gives no record, so nothing is keyed or sent
        // for an offline state.
        if (!progress.Done || !Flag(o, "network"))
        {
            return null;
        }

        string net = o.TryGetProperty("net", out JsonElement nv)
            && nv.ValueKind == JsonValueKind.String
            && Nets.Contains(nv.GetString() ?? "")
                ? nv.GetString()!
                : "other";

        bool addr = Flag(o, "ipv6_addr");
        bool route = Flag(o, "ipv6_route");

        List<NetProbeCheck>? checks = null;
        // Checks are read only when IPv6 is complete. Otherwise Checks stays null and Ipv6Ok is
        // null, whatever the service sent.
        if (addr && route
            && o.TryGetProperty("checks", out JsonElement cArr)
            && cArr.ValueKind == JsonValueKind.Array)
        {
            checks = [];
            foreach (JsonElement c in cArr.EnumerateArray())
            {
                // Entries that are not objects or have no target are skipped. An array holding
                // only such entries gives an empty list, which Summarize treats as unmeasured.
                if (c.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                string? host = c.TryGetProperty("target", out JsonElement t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString()
                    : null;
                if (string.IsNullOrEmpty(host))
                {
                    continue;
                }

                bool ok = Flag(c, "ok");
                string? err = null;
                if (!ok)
                {
                    err = c.TryGetProperty("err", out JsonElement e) && e.ValueKind == JsonValueKind.String
                        ? e.GetString()
                        : null;
                    if (err == null || !Errors.Contains(err))
                    {
                        err = "error";
                    }
                }

                // A missing, fractional or out-of-range value becomes 0. A negative value becomes
                // 0, and anything above int.MaxValue is capped there.
                int ms = c.TryGetProperty("ms", out JsonElement m)
                    && m.ValueKind == JsonValueKind.Number
                    && m.TryGetInt64(out long ms64)
                        ? (int)Math.Clamp(ms64, 0, int.MaxValue)
                        : 0;

                checks.Add(new NetProbeCheck(host!, ok, err, ms));
            }
        }

        // Mccmnc is always empty here, so on this platform the key varies only by network kind and
        // the IPv6/IPv4 flags, for example "wifi||1|1|1|1".
        return new NetProbeResult(net, "", addr, route, Summarize(checks), Flag(o, "ipv4"), checks, tunnel);
    }

    private static bool Flag(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;

    /// <summary>The body of the report.</summary>
    public IReadOnlyDictionary<string, object?> BodyFields(long versionCode) => new Dictionary<string, object?>
    {
        ["platform"] = Platform,
        ["version_code"] = versionCode,
        ["net"] = Net,
        ["mccmnc"] = Mccmnc,
        ["ipv6"] = Ipv6,
        ["ipv6_addr"] = Ipv6Addr,
        ["ipv6_route"] = Ipv6Route,
        ["ipv6_ok"] = Ipv6Ok,
        ["ipv4"] = Ipv4,
        ["ipv6_checks"] = Checks?
            .Select(c => new Dictionary<string, object?>
            {
                ["target"] = c.Target,
                ["ok"] = c.Ok,
                ["err"] = c.Err,
                ["ms"] = c.Ms,
            })
            .ToList(),
    };

    /// <summary>
    /// This is a log line. Unlike the key, it includes the tunnel state and each check, and an
    /// error left null is shown as "error".
    /// </summary>
    public string Summary()
    {
        string checks = Checks == null
            ? ""
            : " checks=" + string.Join(",", Checks.Select(c => c.Target + ":" + (c.Ok ? "ok" : (c.Err ?? "error"))));
        return $"net={Net} v6={B(Ipv6)} addr={B(Ipv6Addr)} route={B(Ipv6Route)} ok={(Ipv6Ok is null ? "-" : B(Ipv6Ok.Value))} v4={B(Ipv4)} vpn={B(Tunnel)}{checks}";
    }

    private static string B(bool v) => v ? "1" : "0";

    public const string Platform = "windows";
}
