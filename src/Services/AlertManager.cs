using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalriRia.Services;

/// <summary>
/// Tracks info alert first-seen timestamps and dismissed alerts so that:
/// - the alert only shows for DurationMinutes after it is first seen
/// - dismissed alerts never reappear until they expire from the cache
/// </summary>
public class AlertManager
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly AppSettingsService _settings;
    private InfoAlertStateData _state;
    private readonly object _lock = new();

    public AlertManager(AppSettingsService settings)
    {
        _settings = settings;
        _state = Load();
    }

    /// <summary>
    /// Decides whether the given alert should be rendered right now:
    /// - returns false if already dismissed and still in cache
    /// - returns false if DurationMinutes have passed since first display
    /// As a side effect, records first-shown timestamp for new alerts.
    /// </summary>
    public bool ShouldShowAlert(VpnApi.InfoAlert info)
    {
        lock (_lock)
        {
            // Empty/invalid alerts (null, whitespace-only message+url) must
            // never render — guards against debug_info_alert misconfiguration.
            if (!info.HasContent()) return false;

            if (!AlertPolicy.IsRenderableType(info.Type))
                return false;

            var alertId = info.Id;
            if (string.IsNullOrEmpty(alertId)) return false;

            // Hard guard against rendering dismissed alerts.
            if (_state.Dismissed.Any(d => d.AlertId == alertId))
                return false;

            if (AlertPolicy.IsExpired(GetFirstShown(alertId), info.DurationMinutes, NowMs()))
                return false;

            RegisterFirstShown(alertId);
            return true;
        }
    }

    public void DismissAlert(string alertId)
    {
        if (string.IsNullOrEmpty(alertId)) return;
        lock (_lock)
        {
            _state.Dismissed.RemoveAll(d => d.AlertId == alertId);
            _state.Dismissed.Add(new DismissedAlertRecord
            {
                AlertId = alertId,
                FirstShownAt = GetFirstShown(alertId) ?? NowMs(),
                DismissedAt = NowMs(),
            });
            Save();
        }
        FileLogger.Instance.LogInfo("AlertManager", $"Alert '{alertId}' dismissed");
    }

    /// <summary>
    /// Removes an alert from the dismissed list so the current `debug_info_alert`
    /// re-renders. Intended for the post-dismiss Undo toast — the `FirstShown`
    /// entry is left intact so the countdown stays consistent.
    /// </summary>
    public void UndoDismiss(string alertId)
    {
        if (string.IsNullOrEmpty(alertId)) return;
        lock (_lock)
        {
            if (_state.Dismissed.RemoveAll(d => d.AlertId == alertId) > 0)
                Save();
        }
        FileLogger.Instance.LogInfo("AlertManager", $"Alert '{alertId}' restored (undo dismiss)");
    }

    public long? GetTimeUntilExpirationMs(string alertId, int durationMinutes)
    {
        if (string.IsNullOrEmpty(alertId)) return null;
        lock (_lock)
        {
            return AlertPolicy.RemainingMs(GetFirstShown(alertId), durationMinutes, NowMs());
        }
    }

    /// <summary>
    /// Prunes records that no longer need to be tracked: dismissed alerts and
    /// FirstShown entries past the retention window or evicted from the top-N.
    /// The currently-displayed alert stays untouched.
    /// Persists only when something was actually removed.
    /// </summary>
    public void CleanupOldAlerts(string? currentAlertId)
    {
        lock (_lock)
        {
            var now = NowMs();
            var currentId = string.IsNullOrEmpty(currentAlertId) ? null : currentAlertId;
            var prunedDismissed = AlertPolicy.PruneDismissed(_state.Dismissed, currentId, now);
            var prunedFirstShown = AlertPolicy.PruneFirstShown(_state.FirstShown, currentId, now);
            int removed = (_state.Dismissed.Count - prunedDismissed.Count)
                        + (_state.FirstShown.Count - prunedFirstShown.Count);
            if (removed > 0)
            {
                _state.Dismissed = prunedDismissed;
                _state.FirstShown = prunedFirstShown;
                Save();
                FileLogger.Instance.LogInfo("AlertManager", $"CleanupOldAlerts: removed {removed} records");
            }
        }
    }

    private long? GetFirstShown(string alertId)
    {
        return _state.FirstShown.TryGetValue(alertId, out var v) ? v : null;
    }

    private void RegisterFirstShown(string alertId)
    {
        if (_state.FirstShown.ContainsKey(alertId)) return;
        _state.FirstShown[alertId] = NowMs();
        Save();
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private InfoAlertStateData Load()
    {
        try
        {
            var json = _settings.GetInfoAlertState();
            if (string.IsNullOrEmpty(json)) return new InfoAlertStateData();
            var parsed = JsonSerializer.Deserialize<InfoAlertStateData>(json, JsonOpts) ?? new InfoAlertStateData();
            parsed.Dismissed ??= new List<DismissedAlertRecord>();
            parsed.FirstShown ??= new Dictionary<string, long>();
            return parsed;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("AlertManager", "Failed to load info alert state", ex);
            return new InfoAlertStateData();
        }
    }

    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(_state, JsonOpts);
            _settings.SetInfoAlertState(json);
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("AlertManager", "Failed to save info alert state", ex);
        }
    }
}
