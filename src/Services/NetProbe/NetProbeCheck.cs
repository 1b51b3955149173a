namespace TalriRia.Services.NetProbe;

/// <summary>One IPv6 reachability check from the service's measurement.</summary>
public sealed record NetProbeCheck(string Target, bool Ok, string? Err, int Ms);
