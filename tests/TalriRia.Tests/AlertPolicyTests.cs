using TalriRia.Services;
using TalriRia.Services.VpnApi;

namespace TalriRia.Tests;

public class AlertPolicyTests
{
    private const long Day = 24L * 60 * 60 * 1000;

    [Theory]
    [InlineData(" Success ", true)]
    [InlineData("ALERT", true)]
    [InlineData("info", false)]
    [InlineData(null, false)]
    public void OnlyAlertAndSuccessRender(string? type, bool expected) =>
        Assert.Equal(expected, AlertPolicy.IsRenderableType(type));

    [Theory]
    [InlineData(1_000_000L, 2, 1_050_000L, 70_000L)]
    [InlineData(1_000_000L, 2, 9_000_000L, 0L)]
    [InlineData(null, 2, 1_050_000L, null)]
    public void RemainingLifetimeIsClampedAndNeedsStartAndDuration(long? firstShown, int? minutes, long now, long? expected) =>
        Assert.Equal(expected, AlertPolicy.RemainingMs(firstShown, minutes, now));

    [Theory]
    [InlineData(1_000_000L, 2, 1_120_000L, true)]
    [InlineData(1_000_000L, null, long.MaxValue, false)]
    public void ExpiresAtEndOfLifetimeOnlyWithDuration(long? firstShown, int? minutes, long now, bool expected) =>
        Assert.Equal(expected, AlertPolicy.IsExpired(firstShown, minutes, now));

    [Fact]
    public void PruneDismissedKeepsCurrentThenNewestRecentOthersUpToCap()
    {
        long now = 100 * Day;
        var records = Enumerable.Range(0, 3).Select(i => Rec("cur", i))
            .Concat(Enumerable.Range(0, 25).Select(i => Rec($"o{i}", now - i)))
            .Append(Rec("stale", now - 31 * Day));
        var kept = AlertPolicy.PruneDismissed(records, "cur", now);
        Assert.Equal(AlertPolicy.MaxDismissed, kept.Count);
        Assert.Equal(3, kept.Count(r => r.AlertId == "cur"));
        Assert.Equal(Enumerable.Range(0, 17).Select(i => $"o{i}"), kept.Where(r => r.AlertId != "cur").Select(r => r.AlertId));
    }

    [Fact]
    public void PruneFirstShownKeepsCurrentThenNewestRecentOthersUpToCap()
    {
        long now = 100 * Day;
        var dates = Enumerable.Range(0, 25).ToDictionary(i => $"o{i}", i => now - i);
        dates["cur"] = 0;
        dates["stale"] = now - 31 * Day;
        var kept = AlertPolicy.PruneFirstShown(dates, "cur", now);
        Assert.Equal(Enumerable.Range(0, 19).Select(i => $"o{i}").Append("cur").Order(), kept.Keys.Order());
    }

    [Theory]
    [InlineData(-Day, true)]
    [InlineData(-Day - 1, false)]
    [InlineData(1, false)]
    public void CacheIsFreshForOneDayUpToNow(long savedOffset, bool expected) =>
        Assert.Equal(expected, AlertPolicy.IsCacheFresh(10 * Day + savedOffset, 10 * Day));

    [Theory]
    [InlineData("{oops")]
    [InlineData("  ")]
    public void CorruptOrEmptyCacheGivesNoAlert(string json) => Assert.Null(AlertPolicy.DeserializeAlert(json));

    [Fact]
    public void AlertsAreTheSameWhenTheirContentIs()
    {
        var a = new InfoAlert { Id = "1", Type = "alert", Message = "m", DurationMinutes = 5 };
        var copy = AlertPolicy.DeserializeAlert(AlertPolicy.SerializeAlert(a));
        Assert.True(AlertPolicy.IsSameAlert(a, copy));
        copy!.Message = "other";
        Assert.False(AlertPolicy.IsSameAlert(a, copy));
    }

    private static DismissedAlertRecord Rec(string id, long at) => new() { AlertId = id, DismissedAt = at };
}
