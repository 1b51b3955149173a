/*
 * Keeps one persisted JSON snapshot of the subscription state taken before the shop opens, and
 * later compares the current state against it to decide whether a payment took effect.
 * SaveSnapshot stores a taken but unarmed snapshot. Arm, which the constructor also calls, marks
 * it armed. ReportIfArmed only judges armed snapshots and clears the stored copy on success or
 * expiry. Saving again overwrites the snapshot, and every read goes through Load, which treats
 * missing or malformed data as no snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services
{
    /// <summary>
    /// Telemetry tags for one attempt. AttemptId is a fresh 32-hex-digit GUID unless it is set
    /// through init, which is how a restored snapshot keeps its original id.
    /// </summary>
    public sealed record PaymentAttemptContext(
        string Source,
        string Stage = "unknown",
        string Variant = "default",
        bool Debug = false)
    {
        public string AttemptId { get; init; } = Guid.NewGuid().ToString("N");

        public Dictionary<string, string> ToTags() => new()
        {
            ["attempt_id"] = AttemptId,
            ["source"] = Source,
            ["stage"] = Stage,
            ["variant"] = Variant,
            ["debug"] = Debug ? "1" : "0",
        };
    }

    /// <summary>
    /// Remembers the subscription state just before the shop was opened, plus the attempt
    /// context needed by telemetry. The persisted copy survives app restart; attempts expire on their own.
    /// </summary>
    public class PaymentResultTracker
    {
        /// <summary>
        /// 30 minutes = 1,800,000 ms, measured from the snapshot's TsMs.
        /// </summary>
        private const long SnapTtlMs = 30 * 60 * 1000;

        /// <summary>
        /// Persisted form of an attempt. BaselineKnown is nullable so JSON without that field loads
        /// as null, which ReportIfArmed treats as true.
        /// </summary>
        private class Snapshot
        {
            [JsonPropertyName("taken")] public bool Taken { get; set; }
            [JsonPropertyName("armed")] public bool Armed { get; set; }
            [JsonPropertyName("state")] public string State { get; set; } = "none";
            [JsonPropertyName("valid_until")] public long ValidUntil { get; set; }
            [JsonPropertyName("ts_ms")] public long TsMs { get; set; }
            [JsonPropertyName("plan")] public string Plan { get; set; } = "unknown";
            [JsonPropertyName("price")] public string? Price { get; set; }
            [JsonPropertyName("baseline_known")] public bool? BaselineKnown { get; set; }
            [JsonPropertyName("attempt_id")] public string? AttemptId { get; set; }
            [JsonPropertyName("source")] public string Source { get; set; } = "unknown";
            [JsonPropertyName("stage")] public string Stage { get; set; } = "unknown";
            [JsonPropertyName("variant")] public string Variant { get; set; } = "default";
            [JsonPropertyName("debug")] public bool Debug { get; set; }
        }

        // Only these states indicate an already-active subscription.
        private static readonly string[] ActiveStates = { "active_recurring", "active_manual" };

        private readonly AppSettingsService _settings;

        private static bool IsKnownState(string? state)
            => state is "none" or "expired" or "refunded" or "blocked" or "active_recurring" or "active_manual";

        public PaymentResultTracker(AppSettingsService settings)
        {
            _settings = settings;
            // A snapshot left by an earlier instance becomes armed as soon as a new tracker is
            // built; one saved through this instance stays unarmed until Arm is called.
            Arm();
        }

        /// <summary>
        /// True for a taken snapshot within the TTL, whether or not it is armed.
        /// </summary>
        public bool HasPendingAttempt => IsCurrent(Load());

        public bool IsConfirmationPending
        {
            get
            {
                var s = Load();
                // The null-forgiving operator is backed by the pattern match in IsCurrent.
                return IsCurrent(s) && s!.Armed;
            }
        }

        /// <summary>
        /// A TsMs in the future, for example after the clock moved back, counts as not current.
        /// </summary>
        private static bool IsCurrent(Snapshot? s)
            => s is { Taken: true } && NowMs() >= s.TsMs && NowMs() - s.TsMs <= SnapTtlMs;

        private Snapshot? Load()
        {
            var raw = _settings.GetPaymentSnapshot();
            if (string.IsNullOrEmpty(raw)) return null;
            // Corrupt JSON gives null, so it is handled the same as having no attempt.
            try { return JsonSerializer.Deserialize<Snapshot>(raw); }
            catch { return null; }
        }

        private void Save(Snapshot? s)
        {
            try
            {
                // Save(null) clears the stored value; errors are swallowed, so a failed save
                // leaves the earlier value in place.
                _settings.SetPaymentSnapshot(s == null ? null : JsonSerializer.Serialize(s));
            }
            catch { /* best effort */ }
        }

        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public void SaveSnapshot(
            string? beforeState,
            long? beforeValidUntil,
            string? plan,
            double? priceRub,
            PaymentAttemptContext? context = null)
        {
            context ??= new PaymentAttemptContext("direct");
            Save(new Snapshot
            {
                Taken = true,
                Armed = false,
                State = beforeState ?? "none",
                BaselineKnown = IsKnownState(beforeState),
                ValidUntil = beforeValidUntil ?? 0,
                TsMs = NowMs(),
                Plan = string.IsNullOrEmpty(plan) ? "unknown" : plan,
                Price = priceRub is > 0 ? priceRub.Value.ToString(CultureInfo.InvariantCulture) : null,
                AttemptId = context.AttemptId,
                Source = context.Source,
                Stage = context.Stage,
                Variant = context.Variant,
                Debug = context.Debug,
            });
            FileLogger.Instance.LogInfo("PaymentResultTracker",
                $"snapshot saved before={beforeState} validUntil={beforeValidUntil} plan={plan}");
        }

        public Dictionary<string, string> GetAttemptTags()
        {
            var s = Load();
            // Does not check the TTL; tags come from any stored snapshot that has an id, otherwise
            // the result is an empty map.
            return s?.AttemptId == null
                ? new()
                : new PaymentAttemptContext(s.Source, s.Stage, s.Variant, s.Debug)
                { AttemptId = s.AttemptId }.ToTags();
        }

        /// <summary>Marks a taken, not yet armed snapshot as armed.</summary>
        public void Arm()
        {
            var s = Load();
            // Only taken, unarmed snapshots are rewritten, so calling Arm again does nothing.
            if (s is { Taken: true, Armed: false })
            {
                s.Armed = true;
                Save(s);
            }
        }

        /// <summary>
        /// Success only for a meaningful subscription change:
        /// access activated from a known inactive baseline, or validUntil grew.
        /// Once armed, the TTL alone is never success.
        /// </summary>
        public PaymentResultOutcome ReportIfArmed(string? currentState, long? currentValidUntil)
        {
            var s = Load();
            // Unarmed, untaken or missing snapshots give None and are left untouched.
            if (s == null || !s.Taken || !s.Armed) return PaymentResultOutcome.None;
            var age = NowMs() - s.TsMs;
            // Expired or future-dated attempts are cleared and reported as Cancelled.
            if (age < 0 || age > SnapTtlMs)
            {
                Save(null);
                FileLogger.Instance.LogInfo("PaymentResultTracker", "Attempt expired; no renewal attributed");
                return PaymentResultOutcome.Cancelled;
            }

            var wasActive = Array.IndexOf(ActiveStates, s.State) >= 0;
            var nowActive = currentState != null && Array.IndexOf(ActiveStates, currentState) >= 0;
            // Older snapshots without baseline_known count as known if their stored state is one
            // of the known states.
            var baselineKnown = (s.BaselineKnown ?? true) && IsKnownState(s.State);
            // Example: stored "expired" and current "active_manual" gives activated.
            var activated = baselineKnown && nowActive && !wasActive;
            // Example: stored "active_recurring" with ValidUntil 1000, current "active_recurring"
            // with 2000, gives extended. A stored ValidUntil of 0 can never extend.
            var extended = baselineKnown && nowActive && s.ValidUntil > 0
                && (currentValidUntil ?? 0) > s.ValidUntil;
            if (activated || extended)
            {
                Save(null);
                FileLogger.Instance.LogInfo("PaymentResultTracker",
                    $"success: {s.State}->{currentState} valid {s.ValidUntil}->{currentValidUntil}");
                if (!string.IsNullOrWhiteSpace(s.AttemptId))
                {
                    var tags = new PaymentAttemptContext(s.Source, s.Stage, s.Variant, s.Debug)
                    {
                        AttemptId = s.AttemptId,
                    }.ToTags();
                    tags["confirmation"] = "subscription_change";
                    tags["change"] = activated ? "activated" : "extended";
                    tags["plan"] = s.Plan;
                    // Whole seconds: 125,400 ms becomes "125".
                    tags["seconds_since_open"] = (age / 1000).ToString(CultureInfo.InvariantCulture);
                    // Telemetry is sent only when there is an attempt id; Success is returned
                    // either way.
                    ErrorReporter.Info("subscription_renewed", "Subscription change confirmed by /main", tags, null, s.AttemptId);
                }
                return PaymentResultOutcome.Success;
            }
            // The snapshot stays stored, so later calls can still succeed or expire.
            return PaymentResultOutcome.Pending;
        }

    }
}
