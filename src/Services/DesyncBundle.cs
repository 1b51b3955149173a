using System.Text.Json;
using System.Text.Json.Nodes;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services;

/// <summary>
/// The bundle that the service's set_desync_profile takes: /main's DPI-bypass block (main.desync),
/// its firewall flags (main.net_guard) and the transport profile (net_profile, main's copy first).
/// Empty when /main sends none of them, which clears the service's profile.
/// </summary>
public static class DesyncBundle
{
    public static string Of(VpnApi.MainResponse main)
    {
        var m = main.Main;
        var desync = m?.Desync is { ValueKind: JsonValueKind.Object } d ? JsonNode.Parse(d.GetRawText()) : null;
        NetGuard? guard = m?.NetGuard is { ValueKind: JsonValueKind.Object } ? NetGuardRule.FromMain(m.NetGuard) : null;
        var profile = m?.NetProfile ?? main.NetProfile;
        if (desync == null && guard == null && profile == null) return "";
        return new JsonObject
        {
            ["desync"] = desync,
            ["net_guard"] = guard is { } g ? new JsonObject { ["ipv6_block"] = g.Ipv6Block, ["dns_lock"] = g.DnsLock } : null,
            ["net_profile"] = profile == null ? null : JsonSerializer.SerializeToNode(profile),
        }.ToJsonString();
    }
}
