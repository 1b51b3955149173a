/*
 * Pure helpers that decide whether a server info alert may be shown and that keep its stored state
 * small. An alert's lifetime starts when it is first shown and lasts its duration in minutes.
 * RemainingMs and IsExpired measure that lifetime against a clock value in milliseconds that the
 * caller passes in. PruneDismissed and PruneFirstShown trim the persisted InfoAlertStateData. A
 * cached alert is stored as JSON, accepted only if it was saved within the last day, and compared
 * with a fresh alert by its serialized form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services;

public static class AlertPolicy
{
    /// <summary>
    /// 30 days in milliseconds. Every time value handled in this class is in milliseconds.
    /// </summary>
    public const long DismissRetentionMs = 30L * 24 * 60 * 60 * 1000;
    public const int MaxDismissed = 20;
    public const long CacheMaxAgeMs = 24L * 60 * 60 * 1000;

    private static readonly JsonSerializerOptions CacheJsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static bool IsRenderableType(string? type)
    {
        // Case and surrounding whitespace are ignored, so " Success " counts. A null type gives
        // false.
        var t = type?.Trim().ToLowerInvariant();
        return t is "alert" or "success";
    }

    public static long? RemainingMs(long? firstShownAt, int? durationMinutes, long now)
    {
        if (firstShownAt == null || durationMinutes == null) return null;
        // E.g. first shown at 1,000,000 with 2 minutes and now 1,050,000 gives 70,000. Once the
        // end has passed, the result is clamped to 0 instead of going negative.
        return Math.Max(0, firstShownAt.Value + (long)durationMinutes.Value * 60_000L - now);
    }

    public static bool IsExpired(long? firstShownAt, int? durationMinutes, long now)
    {
        var r = RemainingMs(firstShownAt, durationMinutes, now);
        // An alert with no start time or no duration never expires, because RemainingMs then
        // returns null.
        return r == 0;
    }

    public static List<DismissedAlertRecord> PruneDismissed(
        IEnumerable<DismissedAlertRecord> records, string? currentId, long now)
    {
        var list = records.ToList();
        // Every record for the current alert is kept whatever its age, and these records count
        // against the cap of 20 before any others are chosen.
        var keptCurrent = list
            .Where(r => currentId != null && r.AlertId == currentId)
            .ToList();
        // Other records older than 30 days are dropped, and the newest dismissals fill the slots
        // that remain. With 3 current records, at most 17 others are kept.
        var keptOthers = list
            .Where(r => currentId == null || r.AlertId != currentId)
            .Where(r => now - r.DismissedAt <= DismissRetentionMs)
            .OrderByDescending(r => r.DismissedAt)
            .Take(Math.Max(0, MaxDismissed - keptCurrent.Count))
            .ToList();
        return keptCurrent.Concat(keptOthers).ToList();
    }

    public static Dictionary<string, long> PruneFirstShown(
        IReadOnlyDictionary<string, long> dates, string? currentId, long now)
    {
        // Same rule as PruneDismissed. Dictionary keys are unique, so the current alert takes at
        // most one slot.
        var keptCurrent = dates
            .Where(kv => currentId != null && kv.Key == currentId)
            .ToList();
        var keptOthers = dates
            .Where(kv => currentId == null || kv.Key != currentId)
            .Where(kv => now - kv.Value <= DismissRetentionMs)
            .OrderByDescending(kv => kv.Value)
            .Take(Math.Max(0, MaxDismissed - keptCurrent.Count))
            .ToList();
        return keptCurrent.Concat(keptOthers)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public static bool IsCacheFresh(long savedAt, long now) =>
        savedAt >= now - CacheMaxAgeMs && savedAt <= now;

    public static string SerializeAlert(InfoAlert alert) =>
        JsonSerializer.Serialize(alert, CacheJsonOpts);

    public static InfoAlert? DeserializeAlert(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Any parse failure gives null, so a corrupt cache behaves like an empty one.
            return JsonSerializer.Deserialize<InfoAlert>(json, CacheJsonOpts);
        }
        catch
        {
            return null;
        }
    }

    public static bool IsSameAlert(InfoAlert? a, InfoAlert? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return false;
        // Two separate instances match when they serialize to the same JSON, with null properties
        // left out.
        return SerializeAlert(a) == SerializeAlert(b);
    }
}

public sealed class DismissedAlertRecord
{
    [JsonPropertyName("alert_id")]
    public string AlertId { get; set; } = string.Empty;

    [JsonPropertyName("first_shown_at")]
    public long FirstShownAt { get; set; }

    [JsonPropertyName("dismissed_at")]
    public long DismissedAt { get; set; }
}

public sealed class InfoAlertStateData
{
    [JsonPropertyName("dismissed")]
    public List<DismissedAlertRecord> Dismissed { get; set; } = new();

    [JsonPropertyName("first_shown")]
    public Dictionary<string, long> FirstShown { get; set; } = new();
}
