using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalriRia.Services;

/// <summary>
/// Pure decision logic for info alerts (no I/O, no mutable state), so it can
/// be unit-tested in isolation. Callers pass the current time explicitly.
/// </summary>
public static class AlertPolicy
{
    /// <summary>Dismissed and first-shown records are kept for this long.</summary>
    public const long DismissRetentionMs = 30L * 24 * 60 * 60 * 1000; // 30 days

    /// <summary>State safety net: only the N most recently dismissed/touched records are kept.</summary>
    public const int MaxDismissed = 20;

    /// <summary>A cached alert is considered stale after this age.</summary>
    public const long CacheMaxAgeMs = 24L * 60 * 60 * 1000; // 1 day

    private static readonly JsonSerializerOptions CacheJsonOpts = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static bool IsRenderableType(string? type)
    {
        var normalized = type?.Trim().ToLowerInvariant();
        return normalized == "alert" || normalized == "success";
    }

    /// <summary>Milliseconds left until <paramref name="durationMinutes"/> pass since first display; 0 when elapsed; null when either is unset.</summary>
    public static long? RemainingMs(long? firstShownAt, int? durationMinutes, long now)
    {
        if (firstShownAt is null || durationMinutes is null) return null;
        return System.Math.Max(0, firstShownAt.Value + (long)durationMinutes.Value * 60_000 - now);
    }

    /// <summary>True once durationMinutes passed since first display. Conservatively false when durationMinutes is unset.</summary>
    public static bool IsExpired(long? firstShownAt, int? durationMinutes, long now)
        => RemainingMs(firstShownAt, durationMinutes, now) == 0L;

    /// <summary>
    /// Keeps the current alert always, drops past-retention records and
    /// records evicted by the <see cref="MaxDismissed"/> newest-first cap.
    /// </summary>
    public static List<DismissedAlertRecord> PruneDismissed(
        IEnumerable<DismissedAlertRecord> records, string? currentId, long now)
    {
        var all = records.ToList();
        var keep = all.Where(r => currentId is not null && r.AlertId == currentId).ToList();
        var others = all
            .Where(r => currentId is null || r.AlertId != currentId)
            .Where(r => now - r.DismissedAt <= DismissRetentionMs)
            .OrderByDescending(r => r.DismissedAt)
            .Take(System.Math.Max(0, MaxDismissed - keep.Count));
        return keep.Concat(others).ToList();
    }

    /// <summary>
    /// Keeps the current alert's entry always, drops entries older than
    /// <see cref="DismissRetentionMs"/> and anything evicted by the
    /// <see cref="MaxDismissed"/> newest-first cap.
    /// </summary>
    public static Dictionary<string, long> PruneFirstShown(
        IReadOnlyDictionary<string, long> dates, string? currentId, long now)
    {
        var keep = dates.Where(kv => currentId is not null && kv.Key == currentId).ToList();
        var others = dates
            .Where(kv => currentId is null || kv.Key != currentId)
            .Where(kv => now - kv.Value <= DismissRetentionMs)
            .OrderByDescending(kv => kv.Value)
            .Take(System.Math.Max(0, MaxDismissed - keep.Count));
        return keep.Concat(others).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public static bool IsCacheFresh(long savedAt, long now)
        => savedAt >= now - CacheMaxAgeMs && savedAt <= now;

    public static string SerializeAlert(VpnApi.InfoAlert alert)
        => JsonSerializer.Serialize(alert, CacheJsonOpts);

    public static VpnApi.InfoAlert? DeserializeAlert(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<VpnApi.InfoAlert>(json, CacheJsonOpts);
        }
        catch
        {
            return null;
        }
    }

    public static bool IsSameAlert(VpnApi.InfoAlert? a, VpnApi.InfoAlert? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;
        return SerializeAlert(a) == SerializeAlert(b);
    }
}
