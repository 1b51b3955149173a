/*
 * Keeps a rolling window of up to 30 memory samples ordered by app uptime, decides when memory
 * growth is worth reporting, and renders the history and its deltas as JSON strings. Add accepts
 * only strictly increasing uptimes, cleans the page label and pins the first accepted sample as
 * the baseline. TryTakeGrowthReport and TryTakeHighRepeat share _lastReportSeconds, which allows
 * at most one report per 15 minutes of uptime. RecordThresholdReport updates that same throttle
 * from outside, and on critical reports it sets the reference sample that TryTakeHighRepeat
 * compares against. CreateExtras reads this state without changing it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TalriRia.Services;

public sealed class MemoryGrowthHistory
{
    /// <summary>
    /// Once 30 samples are held, each new sample evicts the oldest.
    /// </summary>
    private const int Capacity = 30;
    private const long GrowthWindowSeconds = 15 * 60;
    private const long ReportIntervalSeconds = 15 * 60;
    private const long GrowthMb = 256;
    /// <summary>
    /// In filtered checks a metric's current value must be at least 800 MiB, so large relative
    /// jumps from small values are ignored.
    /// </summary>
    private const long GrowthFloorMb = 800;
    /// <summary>
    /// A repeat report needs this much growth over the last critical sample, twice the normal
    /// growth step.
    /// </summary>
    private const long HighRepeatGrowthMb = 512;
    private readonly List<Sample> _samples = new(Capacity);
    /// <summary>
    /// Set by the first accepted sample and never replaced, so it outlives that sample's eviction
    /// from _samples.
    /// </summary>
    private Sample? _baseline;
    /// <summary>
    /// Only a critical threshold report, or a taken repeat, sets this; until then TryTakeHighRepeat
    /// returns false.
    /// </summary>
    private Sample? _lastHigh;
    /// <summary>
    /// Null means nothing has been reported yet, so the first interval check passes.
    /// </summary>
    private long? _lastReportSeconds;

    public sealed record Sample(
        long UptimeSeconds,
        long? AppWsMb,
        long? AppPrivateMb,
        long? ManagedMb,
        long? GcCommittedMb,
        long? WebViewWsMb,
        long? WebViewPrivateMb,
        int? WebViewCount,
        string Page,
        bool PaymentOpen,
        bool Minimized,
        bool VpnConnected = false,
        bool VpnConnecting = false,
        bool HealthChecking = false,
        bool RecurringDialogVisible = false,
        int? Handles = null,
        int? Threads = null,
        int? GdiObjects = null,
        int? UserObjects = null);

    public void Add(Sample sample)
    {
        // Dropping negative, duplicate or earlier uptimes keeps _samples sorted ascending, which
        // the backward scans and lookbacks depend on.
        if (sample.UptimeSeconds < 0 ||
            _samples.Count > 0 && sample.UptimeSeconds <= _samples[^1].UptimeSeconds)
            return;

        // Cleaning the label before the baseline is set means the baseline also carries the
        // cleaned page.
        sample = sample with { Page = SafePage(sample.Page) };
        _baseline ??= sample;
        if (_samples.Count == Capacity)
            _samples.RemoveAt(0);
        _samples.Add(sample);
    }

    public bool TryTakeGrowthReport()
    {
        if (_samples.Count < 2)
            return false;

        var current = _samples[^1];
        if (!ReportIntervalPassed(current))
            return false;

        // Scans from newest to oldest and stops past 15 minutes. For example, with current at 2000
        // s, a sample at 1000 s is 1000 s back, which is over 900, so the loop ends there.
        for (var index = _samples.Count - 2; index >= 0; index--)
        {
            var previous = _samples[index];
            if (current.UptimeSeconds - previous.UptimeSeconds > GrowthWindowSeconds)
                break;
            if (!HasGrowth(current, previous, GrowthMb, filterNormalGrowth: true))
                continue;

            // Starts a fresh 15-minute quiet period for both report kinds.
            _lastReportSeconds = current.UptimeSeconds;
            return true;
        }
        return false;
    }

    public void RecordThresholdReport(bool critical)
    {
        if (_samples.Count == 0)
            return;
        var current = _samples[^1];
        _lastReportSeconds = current.UptimeSeconds;
        if (critical)
            _lastHigh = current;
    }

    public bool TryTakeHighRepeat()
    {
        if (_samples.Count == 0 || _lastHigh is null)
            return false;

        var current = _samples[^1];
        // Requires combined app and WebView working set of at least 3000 MiB, at least 15 minutes
        // since the last high, an elapsed report interval, and 512 MiB growth without the 800 MiB
        // floor.
        if ((current.AppWsMb ?? 0) + (current.WebViewWsMb ?? 0) < 3000 ||
            current.UptimeSeconds - _lastHigh.UptimeSeconds < GrowthWindowSeconds ||
            !ReportIntervalPassed(current) ||
            !HasGrowth(current, _lastHigh, HighRepeatGrowthMb, filterNormalGrowth: false))
            return false;

        // Moves _lastHigh to the current sample, so the next repeat needs a further 512 MiB.
        RecordThresholdReport(critical: true);
        return true;
    }

    private bool ReportIntervalPassed(Sample current)
        => _lastReportSeconds is null ||
           current.UptimeSeconds - _lastReportSeconds.Value >= ReportIntervalSeconds;

    private static bool HasGrowth(Sample current, Sample previous, long minimumMb,
        bool filterNormalGrowth = false)
    {
        var floorMb = filterNormalGrowth ? GrowthFloorMb : 0;
        if (Grew(current.AppWsMb, previous.AppWsMb, minimumMb, floorMb) ||
            Grew(current.AppPrivateMb, previous.AppPrivateMb, minimumMb, floorMb) ||
            Grew(current.ManagedMb, previous.ManagedMb, minimumMb, floorMb))
            return true;

        // When the filter is on, WebView growth does not count while payment is open. App and
        // managed growth still count.
        if (filterNormalGrowth && current.PaymentOpen)
            return false;

        return Grew(current.WebViewWsMb, previous.WebViewWsMb, minimumMb, floorMb) ||
               Grew(current.WebViewPrivateMb, previous.WebViewPrivateMb, minimumMb, floorMb);
    }

    /// <summary>
    /// A missing value on either side counts as no growth. For example, 900 from 600 with a 256
    /// minimum and an 800 floor: 900 is at least 800 and the difference of 300 is at least 256, so
    /// this is true.
    /// </summary>
    private static bool Grew(long? current, long? previous, long minimumMb, long floorMb)
        => current is not null && previous is not null &&
           current.Value >= floorMb &&
           current.Value - previous.Value >= minimumMb;

    public Dictionary<string, string> CreateExtras()
    {
        var points = new List<object>(_samples.Count);
        foreach (var sample in _samples)
            points.Add(Point(sample));

        var deltas = new List<object>(4);
        if (_samples.Count > 0)
        {
            var current = _samples[^1];
            AddDelta("baseline", _baseline, current, deltas);
            AddDelta("5m", FindLookback(current, 300), current, deltas);
            AddDelta("15m", FindLookback(current, 900), current, deltas);
            AddDelta("oldest_retained", _samples[0], current, deltas);
        }

        return new Dictionary<string, string>
        {
            ["memory_history"] = JsonSerializer.Serialize(new
            {
                version = 1,
                interval_unit = "MiB",
                important_metric = "max(0, app private - last GC committed); approximate, includes runtime overhead",
                baseline = _baseline is null ? null : Point(_baseline),
                samples = points,
            }),
            ["memory_deltas"] = JsonSerializer.Serialize(deltas),
        };
    }

    /// <summary>
    /// Returns the newest sample at least `seconds` old, but only if it is no more than 120 s past
    /// that. With current at 1000 and seconds 300, a sample at 650 (350 s back) is returned. If the
    /// nearest qualifying sample is at 550 (450 s back), the result is null.
    /// </summary>
    private Sample? FindLookback(Sample current, long seconds)
    {
        for (var index = _samples.Count - 2; index >= 0; index--)
        {
            var elapsed = current.UptimeSeconds - _samples[index].UptimeSeconds;
            if (elapsed < seconds)
                continue;
            return elapsed <= seconds + 120 ? _samples[index] : null;
        }
        return null;
    }

    private static void AddDelta(string name, Sample? previous, Sample current,
        List<object> deltas)
    {
        // Skips the delta when the baseline is the current sample itself.
        if (previous is null || previous.UptimeSeconds >= current.UptimeSeconds)
            return;
        // Nullable subtraction gives null when either side is missing, so that field serializes as
        // null.
        deltas.Add(new
        {
            window = name,
            seconds = current.UptimeSeconds - previous.UptimeSeconds,
            app_ws_mb = current.AppWsMb - previous.AppWsMb,
            app_private_mb = current.AppPrivateMb - previous.AppPrivateMb,
            managed_mb = current.ManagedMb - previous.ManagedMb,
            gc_committed_mb = current.GcCommittedMb - previous.GcCommittedMb,
            non_gc_private_estimate_mb = NonGcPrivateEstimate(current) - NonGcPrivateEstimate(previous),
            webview_ws_mb = current.WebViewWsMb - previous.WebViewWsMb,
            webview_private_mb = current.WebViewPrivateMb - previous.WebViewPrivateMb,
            handles = current.Handles - previous.Handles,
            threads = current.Threads - previous.Threads,
            gdi_objects = current.GdiObjects - previous.GdiObjects,
            user_objects = current.UserObjects - previous.UserObjects,
        });
    }

    /// <summary>
    /// Clamped at zero, because GC committed memory can exceed private memory.
    /// </summary>
    private static long? NonGcPrivateEstimate(Sample sample)
        => sample.AppPrivateMb is null || sample.GcCommittedMb is null
            ? null
            : Math.Max(0, sample.AppPrivateMb.Value - sample.GcCommittedMb.Value);

    private static object Point(Sample sample)
        => new
        {
            uptime_s = sample.UptimeSeconds,
            app_ws_mb = sample.AppWsMb,
            app_private_mb = sample.AppPrivateMb,
            managed_mb = sample.ManagedMb,
            gc_committed_mb = sample.GcCommittedMb,
            non_gc_private_estimate_mb = NonGcPrivateEstimate(sample),
            webview_ws_mb = sample.WebViewWsMb,
            webview_private_mb = sample.WebViewPrivateMb,
            webview_count = sample.WebViewCount,
            handles = sample.Handles,
            threads = sample.Threads,
            gdi_objects = sample.GdiObjects,
            user_objects = sample.UserObjects,
            page = sample.Page,
            payment_open = sample.PaymentOpen,
            minimized = sample.Minimized,
            vpn_connected = sample.VpnConnected,
            vpn_connecting = sample.VpnConnecting,
            health_checking = sample.HealthChecking,
            recurring_dialog_visible = sample.RecurringDialogVisible,
        };

    private static string SafePage(string page)
    {
        // A null or empty label, one longer than 32 characters, or one with any character outside
        // letters, digits, space, underscore, hyphen and '?' becomes "?".
        if (string.IsNullOrEmpty(page) || page.Length > 32)
            return "?";
        foreach (var c in page)
            if (!char.IsLetterOrDigit(c) && c != ' ' && c != '_' && c != '-' && c != '?')
                return "?";
        return page;
    }
}
