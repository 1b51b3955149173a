/*
 * Renewal-reminder settings read from JSON. Every field is nullable, and the *Eff properties
 * supply defaults and clamp each value to a range. ResolveVariantName picks a variant name, either
 * forced by the server or assigned by a stable hash of the vendor id against the ab weights, and
 * ResolveVariant turns that name into a variant object, falling back to RenewalNudgeVariant.All.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace TalriRia.Services;

/// <summary>
/// Конфиг напоминаний о продлении.
/// Все параметры опциональны: что не задано — берётся по умолчанию.
/// </summary>
public sealed class RenewalNudgeConfig
{
    public static RenewalNudgeConfig Default { get; } = new();

    [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
    /// <summary>A/B-вариант, выбираемый сервером (если есть — приоритетнее ab).</summary>
    [JsonPropertyName("variant")] public string? Variant { get; set; }
    /// <summary>A/B-веса вариантов: { "A": 90, "B": 10 },
    /// доля = вес / сумма. Нет или пусто — вариант «default».</summary>
    [JsonPropertyName("ab")] public Dictionary<string, int>? Ab { get; set; }
    [JsonPropertyName("variants")] public Dictionary<string, RenewalNudgeVariant>? Variants { get; set; }
    [JsonPropertyName("pre_days")] public int[]? PreDays { get; set; }
    [JsonPropertyName("step_interval_minutes")] public int? StepIntervalMinutes { get; set; }
    [JsonPropertyName("today_hours")] public int? TodayHours { get; set; }
    [JsonPropertyName("expired_days")] public int? ExpiredDays { get; set; }
    [JsonPropertyName("expired_interval_hours")] public int? ExpiredIntervalHours { get; set; }
    [JsonPropertyName("skip_recurring")] public bool? SkipRecurring { get; set; }

    /// <summary>
    /// Null counts as enabled; only an explicit false disables. SkipRecurringEff follows the same
    /// rule.
    /// </summary>
    public bool IsEnabled => Enabled != false;
    public int[] PreDaysEff
    {
        get
        {
            var v = PreDays;
            // Uses 7, 3, 1 when the array is null or empty. It then keeps only values 1..60, drops
            // duplicates and sorts descending. Example: [1, 90, 3, 3, 0] gives [3, 1]. If every
            // value is filtered out, the result is empty and does not fall back to the defaults.
            int[] raw = v is { Length: > 0 } ? v : new[] { 7, 3, 1 };
            return raw.Where(x => x > 0 && x <= 60).Distinct().OrderByDescending(x => x).ToArray();
        }
    }
    /// <summary>
    /// A configured 0 becomes 1 and 5000 becomes 1440; null gives 120.
    /// </summary>
    public int StepIntervalMinutesEff => Math.Clamp(StepIntervalMinutes ?? 120, 1, 1440);
    public int TodayHoursEff => Math.Clamp(TodayHours ?? 6, 1, 23);
    public int ExpiredDaysEff => Math.Clamp(ExpiredDays ?? 7, 0, 60);
    public int ExpiredIntervalHoursEff => Math.Clamp(ExpiredIntervalHours ?? 24, 1, 168);
    public bool SkipRecurringEff => SkipRecurring != false;

    // детерминированный бакет 0..9999
    static int StableBucket(string key)
    {
        // Hashes the key with a fixed prefix, reads the first four bytes as a uint in the
        // machine's byte order, and takes it mod 10000, so the same key always gets the same
        // bucket.
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("renewal:" + key));
        return (int)(BitConverter.ToUInt32(hash, 0) % 10_000);
    }

    /// <summary>
    /// Имя варианта для этого пользователя. Серверный `variant` побеждает.
    /// Иначе `ab` распределяет детерминированно по vendor_id.
    /// </summary>
    public string ResolveVariantName(string? vendorId)
    {
        if (!string.IsNullOrWhiteSpace(Variant)) return Variant.Trim();
        // ordinal сравнение — детерминированный порядок
        var ab = (Ab?.Where(kv => kv.Value > 0).OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList())
            is { Count: > 0 } list ? list : null;
        // No positive weights, or no ab at all, selects "default".
        if (ab == null) return "default";
        var total = ab.Sum(kv => kv.Value);
        var bucket = StableBucket(vendorId ?? "");
        // Up to a total of 10000 the bucket wraps with a modulo; above that it is scaled in long
        // arithmetic to avoid overflow. Example with A=90, B=10: bucket 4567 gives point 67, which
        // is below 90, so A; bucket 4595 gives 95, then 95−90=5, which is below 10, so B.
        var point = total <= 10_000 ? bucket % total : (int)((long)bucket * total / 10_000);
        foreach (var kv in ab)
        {
            if (point < kv.Value) return kv.Key;
            point -= kv.Value;
        }
        return ab[^1].Key;
    }

    public RenewalNudgeVariant ResolveVariant(string name)
    {
        // An unknown name, missing Variants or a null entry gives RenewalNudgeVariant.All.
        return Variants != null && Variants.TryGetValue(name, out var v) && v != null
            ? v : RenewalNudgeVariant.All;
    }
}
