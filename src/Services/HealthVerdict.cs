namespace TalriRia.Services;

/// <summary>What the status pill's health check found wrong; None when sites open.</summary>
public enum HealthProblem { None, NoInternet, OurSide, Whitelist, SubExpired }

/// <summary>Turns the service's reachability probe into the health check's verdict.</summary>
public static class HealthVerdict
{
    /// <param name="probe">The service's probe of a domestic and a foreign site; null when the
    /// service did not answer.</param>
    /// <param name="online">The machine has a network.</param>
    /// <param name="subExpired">/main says the subscription is over.</param>
    /// <param name="tunnelHadRx">The tunnel has received bytes this session.</param>
    public static HealthProblem Of(HealthProbeResult? probe, bool online, bool subExpired, bool tunnelHadRx)
    {
        if (probe is { RuOk: true, ForeignOk: true }) return HealthProblem.None;
        if (!online) return HealthProblem.NoInternet;
        if (subExpired) return HealthProblem.SubExpired;
        if (probe == null) return HealthProblem.OurSide;
        if (!probe.RuOk && !probe.ForeignOk) return HealthProblem.NoInternet;
        // Domestic sites open and foreign ones do not: a tunnel that carried traffic earlier has
        // broken on our side; one that never did is cut off by the network's whitelist.
        if (probe.RuOk)
            return TunnelLiveness.PreferOurSideOverWhitelist(true, tunnelHadRx) ? HealthProblem.OurSide : HealthProblem.Whitelist;
        return HealthProblem.OurSide;
    }
}
