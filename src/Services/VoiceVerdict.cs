using System.Collections.Generic;

namespace TalriRia.Services;

// What the health panel shows for one service. Pure data; the view only lays it out.
public sealed record ServiceView(
    string Key,
    string Name,
    ServicePath Path,
    ulong DirectDown,
    ulong VpnDown,
    double DirectRate,
    double VpnRate,
    double DirectShare,
    string Reason,
    string Strategy,
    ulong QuicDown);

// What the health panel shows for one host.
public sealed record HostView(
    string Service,
    string Host,
    string Ip,
    bool Direct,
    bool Dead,
    string Reason,
    string Strategy,
    string Proto,
    ulong Down,
    double Rate,
    long AgoMs,
    bool Quic,
    bool Noise,
    bool Voice = false);

// What the health panel shows for the machine's calling. `Direct`/`Vpn` are the per-path
// totals and `Flows` lists the live flows. Pure data.
public sealed record VoiceView(
    VoiceVerdict Verdict,
    int WindowSec,
    VoicePathView Direct,
    VoicePathView Vpn,
    IReadOnlyList<string> Flows);

/// <summary>How voice traffic (calls) goes, as the traffic monitor judges it.</summary>
public enum VoiceVerdict { None, Unknown, Direct, DirectNoReply, Server, Mixed }
