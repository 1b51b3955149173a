/*
 * Holds and applies the server settings that guard an always-on VPN against an ending
 * subscription. Parse turns a loosely typed JSON field into a config, falling back to defaults one
 * field at a time. ToJson and FromJson round-trip the config through the same property names for
 * local storage. AlwaysOnSubGuard combines the config with the gate and the user's switch, builds
 * the flags sent to the service, and picks which reminder threshold is due. The remaining members
 * build Russian reminder texts with the correct plural form for days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services;

public sealed record AlwaysOnSubGuardConfig(
    bool SubGuard,
    int[] RemindDays,
    int DeadAfterS
)
{
    public const int DefaultDeadAfterS = 180;
    public const int MinDeadAfterS = 60;
    public const int MaxDeadAfterS = 30 * 60;
    public const int MaxRemindValues = 5;

    /// <summary>
    /// A new array is returned on every access, so a caller that modifies it cannot change the
    /// defaults.
    /// </summary>
    public static int[] DefaultRemindDays => new[] { 3, 1 };

    public static AlwaysOnSubGuardConfig Off => new(false, DefaultRemindDays, DefaultDeadAfterS);

    public static AlwaysOnSubGuardConfig Parse(JsonElement? field)
    {
        // Anything but a JSON object, including null, turns the guard off with the default
        // reminders and timeout.
        if (field == null || field.Value.ValueKind != JsonValueKind.Object)
            return Off;
        var o = field.Value;
        // Only literal true enables the guard. A string "true" or the number 1 does not.
        var subGuard = o.TryGetProperty("sub_guard", out var sg) &&
                       sg.ValueKind == JsonValueKind.True;
        var remindDays = o.TryGetProperty("remind_days", out var rd)
            ? ParseRemindDays(rd)
            : DefaultRemindDays;
        var deadAfter = o.TryGetProperty("dead_after_s", out var da)
            ? ParseDeadAfter(da)
            : DefaultDeadAfterS;
        return new AlwaysOnSubGuardConfig(subGuard, remindDays, deadAfter);
    }

    internal static int[] ParseRemindDays(JsonElement e)
    {

        // Example: [5, 0, "2", 5, 1] gives [5, 1]. Out-of-range, non-number and repeated entries
        // are skipped, at most five values are taken, and the result is sorted largest first. A
        // non-array, or an array with nothing valid, gives [3, 1].
        if (e.ValueKind != JsonValueKind.Array) return DefaultRemindDays;
        var days = new List<int>();
        foreach (var item in e.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number) continue;
            if (!item.TryGetInt32(out var d)) continue;
            if (d < 1 || d > 30) continue;
            if (days.Contains(d)) continue;
            days.Add(d);
            if (days.Count == MaxRemindValues) break;
        }
        return days.Count == 0
            ? DefaultRemindDays
            : days.OrderByDescending(d => d).ToArray();
    }

    internal static int ParseDeadAfter(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Number) return DefaultDeadAfterS;
        // The value is read as a double so fractions are accepted. The clamp and cast then give 90
        // for 90.9, 60 for 20 and 1800 for 5000.
        if (!e.TryGetDouble(out var raw)) return DefaultDeadAfterS;
        if (double.IsNaN(raw)) return DefaultDeadAfterS;
        return (int)Math.Clamp(raw, MinDeadAfterS, MaxDeadAfterS);
    }

    /// <summary>
    /// Shape written by ToJson. It uses the property names that Parse reads, so FromJson restores
    /// an equal config.
    /// </summary>
    private sealed class Stored
    {
        [JsonPropertyName("sub_guard")]
        public bool SubGuard { get; set; }

        [JsonPropertyName("remind_days")]
        public int[] RemindDays { get; set; } = [];

        [JsonPropertyName("dead_after_s")]
        public int DeadAfterS { get; set; }
    }

    public string ToJson() =>
        JsonSerializer.Serialize(new Stored { SubGuard = SubGuard, RemindDays = RemindDays, DeadAfterS = DeadAfterS });

    public static AlwaysOnSubGuardConfig FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Off;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The root is cloned because the document is disposed on return, and an uncloned
            // element would no longer be usable.
            return Parse(doc.RootElement.Clone());
        }
        catch
        {
            return Off;
        }
    }

    /// <summary>
    /// A record's generated equality would compare the array by reference. This compares its
    /// contents, so two parses of the same data are equal.
    /// </summary>
    public bool Equals(AlwaysOnSubGuardConfig? other) =>
        other is not null &&
        SubGuard == other.SubGuard &&
        DeadAfterS == other.DeadAfterS &&
        RemindDays.SequenceEqual(other.RemindDays);

    /// <summary>
    /// Only the array length is hashed, which stays consistent with the content-based Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(SubGuard, DeadAfterS, RemindDays.Length);
}

public static class AlwaysOnSubGuard
{
    public const string ReminderMessage =
        "После этого VPN не сможет включаться сам.";
    public const string DeletedTitle =
        "VPN выключен: подписка закончилась";

    public static bool Active(bool allowed, bool userEnabled, AlwaysOnSubGuardConfig cfg) =>
        allowed && userEnabled && cfg.SubGuard;

    /// <summary>
    /// em is the effective always-on state, and scg also requires the server's sub_guard. When scg
    /// is off, the default 180 is sent instead of the configured timeout.
    /// </summary>
    public static (bool em, bool scg, int deadAfter) ServicePayload(
        bool allowed,
        bool userEnabled,
        AlwaysOnSubGuardConfig cfg)
    {
        var em = AlwaysOnGate.Effective(allowed, userEnabled);
        var scg = em && cfg.SubGuard;
        return (em, scg, scg ? cfg.DeadAfterS : AlwaysOnSubGuardConfig.DefaultDeadAfterS);
    }

    public static (int ThresholdDays, int DaysLeft)? DueReminder(
        long expireTs,
        long nowServer,
        IReadOnlyList<int> remindDays,
        IReadOnlyCollection<int> shown)
    {
        var secondsLeft = expireTs - nowServer;
        // An expiry that is unknown (0 or negative) or already passed gives no reminder.
        if (expireTs <= 0 || secondsLeft <= 0) return null;
        int? smallest = null;
        // Picks the smallest threshold the remaining time has crossed. With 2.5 days left and [3,
        // 1], only 3 qualifies, giving (3, 3) after rounding up. With 0.5 days left the result is
        // (1, 1).
        foreach (var d in remindDays)
        {
            if (secondsLeft <= d * 86_400L && (smallest == null || d < smallest))
                smallest = d;
        }
        // If that threshold was already shown, nothing is returned, even when a larger threshold
        // that has not been shown was also crossed.
        if (!smallest.HasValue || shown.Contains(smallest.Value))
            return null;
        var daysLeft = (int)Math.Max(1, Math.Ceiling(secondsLeft / 86_400.0));
        return (smallest.Value, daysLeft);
    }

    public static int[] MarkShown(
        IReadOnlyList<int> remindDays,
        IEnumerable<int> shown,
        int threshold)
    {
        // Marks the threshold and every larger one as shown. So a first reminder at 1 day with [3,
        // 1] also suppresses the 3-day one. The result is distinct and sorted largest first.
        return shown
            .Concat(remindDays.Where(d => d >= threshold))
            .Distinct()
            .OrderByDescending(d => d)
            .ToArray();
    }

    public static bool SkipForRenewalNudges(
        bool renewalEnabled,
        bool renewalPreToast,
        bool renewalHasPreDays,
        bool skipRecurring,
        bool isRecurring)
    {
        // Skips when the subscription is recurring and skipRecurring is set, or whenever renewal
        // is enabled with a pre-toast and pre-days configured.
        if (skipRecurring && isRecurring) return true;
        return renewalEnabled && renewalPreToast && renewalHasPreDays;
    }

    public static string ReminderTitle(int days)
    {
        // Values below 1 are shown as 1.
        var n = Math.Max(1, days);
        return $"Подписка закончится через {n} {RuDays(n)}";
    }

    public static string RuDays(int n)
    {
        // The mod100 checks follow the Russian plural rules. 1, 21 and 101 take the first form; 2
        // to 4 and 22 to 24 take the second; 11 to 14 and all other values take the third.
        var mod10 = n % 10;
        var mod100 = n % 100;
        if (mod10 == 1 && mod100 != 11) return "день";
        if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return "дня";
        return "дней";
    }
}
