using System;
using System.Collections.Generic;
using System.Linq;

namespace TalriRia.Services.NetProbe;

/// <summary>
/// The once-per-network-per-day rule, with restart persistence. A record is sent
/// for a key at most once per ResendMs; the same key again inside that window is
/// skipped. A different key bypasses the window and goes out at once.
///
/// A failed send gets a separate, much shorter back-off (FailRetryMs), so a key
/// is not held back for a day because the transport was down when it was due.
///
/// The memory of successful sends can be restored from a saved map and taken
/// back out with Snapshot, so it survives restarts.
/// </summary>
public sealed class NetProbeThrottle
{
    /// <summary>
    /// 86,400,000 ms. Inside this window, a key that was sent successfully is skipped.
    /// </summary>
    public const long ResendMs = 24L * 60 * 60 * 1000; // at most once per this, per key
    /// <summary>
    /// 600,000 ms. Inside this window, the key that last failed is not retried.
    /// </summary>
    public const long FailRetryMs = 10L * 60 * 1000;   // between attempts that failed
    public const int MaxKeys = 16;

    private readonly Dictionary<string, long> _acked = new(StringComparer.Ordinal);

    private string? _failKey;
    private long _failAt;

    public NetProbeThrottle(IReadOnlyDictionary<string, long>? saved = null)
    {
        if (saved == null)
        {
            return;
        }
        foreach (KeyValuePair<string, long> kv in saved)
        {
            if (!string.IsNullOrEmpty(kv.Key))
            {
                // Saved timestamps are taken as they are, and only empty keys are dropped. No
                // pruning runs here, so a restored map can hold more than MaxKeys entries until
                // the next successful send.
                _acked[kv.Key] = kv.Value;
            }
        }
    }

    /// <summary>Decides before a send; changes no state.</summary>
    public NetProbeDecision Decide(string key, long nowMs)
    {
        // A timestamp later than now, from a clock that went backwards, does not suppress the
        // send.
        if (_acked.TryGetValue(key, out long at) && nowMs >= at && nowMs - at < ResendMs)
        {
            return NetProbeDecision.SkipAlreadySent;
        }

        // Only the most recent failure is remembered. A failure on another key replaces it, and
        // that earlier key can then be sent at once.
        if (_failKey == key && nowMs >= _failAt && nowMs - _failAt < FailRetryMs)
        {
            return NetProbeDecision.SkipRecentFailure;
        }

        return NetProbeDecision.Send;
    }

    /// <summary>
    /// Folds a send reply into that memory: 2xx is recorded as done for a day,
    /// anything else briefly back-off'd.
    /// </summary>
    public bool OnReply(string key, long nowMs, int? httpStatus)
    {
        // A null status, meaning no reply at all, counts as a failure.
        if (httpStatus is >= 200 and < 300)
        {
            // A success on another key leaves this key's back-off in place.
            if (_failKey == key)
            {
                _failKey = null;
            }

            _acked[key] = nowMs;
            Prune(nowMs);
            return true;
        }

        _failKey = key;
        _failAt = nowMs;
        return false;
    }

    /// <summary>The memory to persist; copied, so the store sees a stable map.</summary>
    public Dictionary<string, long> Snapshot() => new(_acked, StringComparer.Ordinal);

    /// <summary>
    /// Drops anything older than a day and anything from a clock that has gone
    /// backwards, and caps the count by dropping the oldest.
    /// </summary>
    private void Prune(long nowMs)
    {
        foreach (string stale in _acked
            .Where(kv => nowMs - kv.Value >= ResendMs || kv.Value > nowMs)
            .Select(kv => kv.Key)
            .ToList())
        {
            _acked.Remove(stale);
        }

        while (_acked.Count > MaxKeys)
        {
            // The oldest entries go first. Ties are broken by ordinal key order, so the same map
            // always prunes the same way.
            _acked.Remove(_acked.OrderBy(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).First().Key);
        }
    }
}
