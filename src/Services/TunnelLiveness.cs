using System;

namespace TalriRia.Services;

/// <summary>Tunnel health from packet deltas and handshake age that the telemetry
/// already publishes.</summary>
public static class TunnelLiveness
{
    /// <summary>How long a tunnel without any handshake is given after start.</summary>
    public const int NoHandshakeGraceMs = 30000;

    /// <summary>Handshake-age sentinels reported by the engine: unknown and never.</summary>
    public const long HsUnknown = -2;
    /// <summary>
    /// An unknown age is never suspect.
    /// </summary>
    public const long HsNever = -1;

    /// <summary>Packets go out, nothing comes back, and the handshake is missing or stale.</summary>
    public static bool IsSuspect(long hsAgeSec, long dTx, long dRx, int staleMs) =>
        dTx > 0 && dRx <= 0 && hsAgeSec != HsUnknown
        && (hsAgeSec == HsNever || hsAgeSec * 1000 > staleMs);

    /// <summary>Suspicion becomes a verdict only after the grace period (no handshake yet)
    /// or once the handshake is older than both the stale limit and the window.</summary>
    public static bool IsDead(long hsAgeSec, long dTx, long dRx, int staleMs, double windowMs, double sinceTunnelStartMs)
    {
        if (!IsSuspect(hsAgeSec, dTx, dRx, staleMs)) return false;
        // Without a handshake, the wait is the larger of 30 s and the window. Otherwise the age
        // must exceed both limits. Example: stale 120 000 and window 150 000 means older than 150
        // s.
        return hsAgeSec == HsNever
            ? sinceTunnelStartMs >= Math.Max(NoHandshakeGraceMs, windowMs)
            : hsAgeSec * 1000 > Math.Max(staleMs, windowMs);
    }

    /// <summary>
    /// While recovering, green is held back only while packets go out and none come in.
    /// </summary>
    public static bool BlocksDirectGreen(bool suspect, bool recovering, long dTx, long dRx) =>
        suspect || (recovering && dTx > 0 && dRx == 0);

    /// <summary>
    /// Applies only when the tunnel received something earlier this session.
    /// </summary>
    public static bool PreferOurSideOverWhitelist(bool tunnelDead, bool tunnelHadRxThisSession) =>
        tunnelDead && tunnelHadRxThisSession;
}
