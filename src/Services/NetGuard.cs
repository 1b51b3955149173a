using System;
using System.Text.Json;

namespace TalriRia.Services;

/// <summary>
/// Firewall settings: IPv6 blocking and DNS lock.
/// </summary>
public readonly record struct NetGuard(bool Ipv6Block, bool DnsLock)
{
    public static NetGuard Default => new(false, false);
}

/// <summary>
/// Reads NetGuard flags from a JSON object; anything else yields the default.
/// </summary>
public static class NetGuardRule
{
    public static NetGuard FromMain(JsonElement? field)
    {
        // A null value or any JSON kind other than an object falls back to both flags off.
        if (field is not { ValueKind: JsonValueKind.Object } block) return NetGuard.Default;
        return new NetGuard(Flag(block, "ipv6_block"), Flag(block, "dns_lock"));
    }

    /// <summary>
    /// Only a JSON true sets a flag, so a missing key, the string "true" or the number 1 all leave
    /// it off.
    /// </summary>
    private static bool Flag(JsonElement block, string name) =>
        block.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
