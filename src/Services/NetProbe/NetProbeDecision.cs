/*
 * Three outcomes for a probe: send it, or skip it with a reason.
 */
namespace TalriRia.Services.NetProbe;

public enum NetProbeDecision
{
    Send,
    SkipAlreadySent,
    SkipRecentFailure
}
