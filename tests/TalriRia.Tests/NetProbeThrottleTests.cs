using TalriRia.Services.NetProbe;

namespace TalriRia.Tests;

public class NetProbeThrottleTests
{
    [Fact]
    public void SentKeyIsSkippedForADayOtherKeysAreNot()
    {
        var t = new NetProbeThrottle();
        t.OnReply("wifi", 0, 204);
        Assert.Equal(NetProbeDecision.SkipAlreadySent, t.Decide("wifi", NetProbeThrottle.ResendMs - 1));
        Assert.Equal(NetProbeDecision.Send, t.Decide("wifi", NetProbeThrottle.ResendMs));
        Assert.Equal(NetProbeDecision.Send, t.Decide("lan", 1));
    }

    [Fact]
    public void FailedKeyBacksOffBriefly()
    {
        var t = new NetProbeThrottle();
        Assert.False(t.OnReply("wifi", 0, null));
        Assert.Equal(NetProbeDecision.SkipRecentFailure, t.Decide("wifi", NetProbeThrottle.FailRetryMs - 1));
        Assert.Equal(NetProbeDecision.Send, t.Decide("wifi", NetProbeThrottle.FailRetryMs));
    }

    [Fact]
    public void OnlyTheLastFailureIsRemembered()
    {
        var t = new NetProbeThrottle();
        t.OnReply("wifi", 0, 500);
        t.OnReply("lan", 1, 500);
        Assert.Equal(NetProbeDecision.Send, t.Decide("wifi", 2));
    }

    [Theory]
    [InlineData(1001, NetProbeDecision.SkipAlreadySent)]
    [InlineData(999, NetProbeDecision.Send)]
    public void RestoredSendsCountUnlessTheClockWentBack(long now, NetProbeDecision expected) =>
        Assert.Equal(expected, new NetProbeThrottle(new Dictionary<string, long> { ["wifi"] = 1000 }).Decide("wifi", now));

    [Fact]
    public void SuccessDropsStaleEntries()
    {
        var t = new NetProbeThrottle(new Dictionary<string, long> { ["old"] = 0, ["ahead"] = 2 * NetProbeThrottle.ResendMs });
        t.OnReply("new", NetProbeThrottle.ResendMs, 200);
        Assert.Equal(new[] { "new" }, t.Snapshot().Keys);
    }

    [Fact]
    public void MemoryIsCappedByDroppingTheOldest()
    {
        var t = new NetProbeThrottle();
        for (int i = 0; i <= NetProbeThrottle.MaxKeys; i++) t.OnReply($"k{i}", i, 200);
        var kept = t.Snapshot();
        Assert.Equal(NetProbeThrottle.MaxKeys, kept.Count);
        Assert.DoesNotContain("k0", kept.Keys);
    }
}
