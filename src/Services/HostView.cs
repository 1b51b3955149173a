/*
 * Declares a sealed record of thirteen positional values with init-only properties and value-based
 * equality.
 */
using System.Collections.Concurrent;

namespace TalriRia.Services;

public sealed record HostView(
    string Service, string Host, string Ip,
    bool Direct, bool Dead,
    string Reason, string Strategy, string Proto,
    ulong Down, double Rate, long AgoMs,
    bool Quic, bool Noise);
