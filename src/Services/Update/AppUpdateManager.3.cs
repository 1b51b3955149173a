using TalriRia.Services.VpnApi;

namespace TalriRia.Services.Update;

/// <summary>Единый источник правды об обновлении для всех поверхностей: метаданные с бэкенда
/// + решение "показывать" (скрыто сессионно/навсегда). Публикует <see cref="Current"/>
/// и событие <see cref="Changed"/>.</summary>
public static class AppUpdateManager
{
    private static readonly object _lock = new();
    private static AppSettingsService? _settings;
    private static bool _checking;
    private static AppUpdate? _current;
    private static string? _sessionDismissedId;

    /// <summary>Текущий апдейт (null — нет/скрыт)</summary>
    public static AppUpdate? Current { get { lock (_lock) return _current; } }

    /// <summary>Меняется Current — поверхности обновляют свои отрисовки</summary>
    public static event Action<AppUpdate?>? Changed;

    public static void Init(AppSettingsService settings) => _settings = settings;

    /// <summary>Проверяет апдейт через fetch. По ответу фильтрует скрытое, публикует Current, событие Changed.
    /// Возвращает false, только если проверка уже идёт.</summary>
    public static async Task<bool> CheckAsync(
        Func<Task<CheckAppVersionResponse>> fetch,
        string trigger)
    {
        lock (_lock)
        {
            if (_checking)
            {
                FileLogger.Instance.LogInfo("AppUpdateManager", $"check skipped: already checking (trigger={trigger})");
                return false;
            }
            _checking = true;
        }
        try
        {
            var u = AppUpdate.FromBackend((await fetch().ConfigureAwait(false))?.Update);
            AppUpdate? show = null;
            if (u != null && u.Available && u.Url.Length > 0 && !IsDismissed(u.UpdateId, u.Dismissible))
                show = u;
            FileLogger.Instance.LogInfo("AppUpdateManager",
                show != null ? $"check ({trigger}): show {show}" : $"check ({trigger}): нет/скрыто");
            Set(show);
            if (show != null)
            {
                ErrorReporter.Diag("update_available", $"level={show.Level}");
                ErrorReporter.Diag("update_ui_decided", $"level={show.Level} ui={(show.IsHard ? "screen" : "banner")}");
            }
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("AppUpdateManager", $"check error ({trigger}): {ex.Message}");
            ErrorReporter.ApiError("check_app_version", ex, trigger);
            return true;
        }
        finally { lock (_lock) _checking = false; }
    }

    /// <summary>Скрыть апдейт. persist=true с непустым id — сохраняется в настройках;
    /// иначе скрыт только до конца сессии.</summary>
    public static void Dismiss(string updateId, bool persist = true)
    {
        if (persist && !string.IsNullOrEmpty(updateId)) _settings?.SetDismissedUpdateId(updateId);
        else lock (_lock) _sessionDismissedId = updateId ?? "";
        FileLogger.Instance.LogInfo("AppUpdateManager", $"dismiss id='{updateId}' persist={persist}");
        Set(null);
    }

    private static bool IsDismissed(string updateId, bool dismissible)
    {
        lock (_lock) { if (_sessionDismissedId != null && _sessionDismissedId == (updateId ?? "")) return true; }
        // не скрываемый апдейт игнорирует сохранённый флаг
        if (!dismissible || string.IsNullOrEmpty(updateId)) return false;
        return _settings?.GetDismissedUpdateId() == updateId;
    }

    /// <summary>debug: задать Current/Changed в обход backend'а</summary>
    public static void DebugSet(AppUpdate? u) => Set(u);

    private static void Set(AppUpdate? u)
    {
        lock (_lock) _current = u;
        try { Changed?.Invoke(u); }
        catch (Exception ex) { FileLogger.Instance.LogWarning("AppUpdateManager", "Changed handler failed: " + ex.Message); }
    }
}
