using System;
using System.Threading.Tasks;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services.Update;

/// <summary>
/// Обёртка над <see cref="AppUpdate"/>: проверка, дедупликация, dismiss.
/// Порт Android <c>AppUpdateManager</c> (<c>ALREADY_CHECKING</c>,
/// persist <c>app_update_dismissed_id</c>) + <c>AppUpdateCoordinator.dismiss</c>.
/// </summary>
public static class AppUpdateManager
{
    /// <summary>
    /// Guards _checking, _current and _sessionDismissedId. Fetch and Changed handlers run outside
    /// it.
    /// </summary>
    private static readonly object _lock = new();
    private static AppSettingsService _settings;
    private static bool _checking;
    private static AppUpdate _current;
    // Только сессия (persist=false, например неудачная автоустановка): не
    // сохраняется в settings, но снимает именно эту версию до следующего
    // запуска. Без этого баннер вернулся бы сразу
    // же: файл в кэше остаётся, getUpdateId то же.
    private static string _sessionDismissedId;

    /// <summary>
    /// Текущее обновление. Любой read-путь должен брать здесь — Android:
    /// "one observable source of truth".
    /// </summary>
    public static AppUpdate Current { get { lock (_lock) return _current; } }

    /// <summary>Смена Current. null = обновления нет/скрыто.</summary>
    public static event Action<AppUpdate> Changed;

    public static void Init(AppSettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Проверка обновления. <paramref name="fetch"/> — реализация
    /// транспорта (VpnApiClient.CheckAppVersionAsync).
    /// trigger только для логов (startup/connect/disconnect/reconnect/resume/manual).
    /// </summary>
    public static async Task<bool> CheckAsync(Func<Task<CheckAppVersionResponse>> fetch, string trigger)
    {
        // Test and set happen under one lock, so only one check runs at a time. A concurrent call
        // returns false without fetching.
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
            // After ConfigureAwait(false), Set and the Changed handlers may run on a thread-pool
            // thread, not the UI thread.
            var resp = await fetch().ConfigureAwait(false);
            var normalized = AppUpdate.FromBackend(resp?.Update);
            AppUpdate next = null;
            // Anything not shown sets Current to null, so an earlier notice disappears once the
            // server stops sending one.
            if (normalized != null && normalized.Available
                && normalized.Url.Length > 0
                && !IsDismissed(normalized.UpdateId, normalized.Dismissible))
            {
                next = normalized;
            }
            FileLogger.Instance.LogInfo("AppUpdateManager",
                next != null ? $"check ({trigger}): show {next}" : $"check ({trigger}): нет/скрыто");
            Set(next);

            // Диагностика: факт, что available-update дошёл до клиента,
            // и то, какой UI он выбрал.
            if (next != null)
            {
                ErrorReporter.Diag("update_available", $"level={next.Level}");
                ErrorReporter.Diag("update_ui_decided", $"level={next.Level} ui={(next.IsHard ? "screen" : "banner")}");
            }
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("AppUpdateManager", $"check error ({trigger}): {ex.Message}");
            // Только отказ транспорта, НЕ «сервер ответил без блока
            // обновления» (ответ-без-апдейта штатен).
            ErrorReporter.ApiError("check_app_version", ex, trigger);
            // A failed fetch still returns true and leaves Current as it was. False only means the
            // call was skipped as a duplicate.
            return true;
        }
        finally
        {
            // Reset in finally so an exception cannot leave _checking set and block every later
            // check.
            lock (_lock) _checking = false;
        }
    }

    /// <summary>
    /// Закрыть баннер. persist=false — только эта сессия (неудачная
    /// автоустановка).
    /// </summary>
    public static void Dismiss(string updateId, bool persist = true)
    {
        // Persisting needs a non-empty id. With an empty id, even persist=true falls through to
        // the session slot, replacing any earlier session id.
        if (persist && !string.IsNullOrEmpty(updateId)) _settings?.SetDismissedUpdateId(updateId);
        else { lock (_lock) _sessionDismissedId = updateId ?? ""; }
        FileLogger.Instance.LogInfo("AppUpdateManager", $"dismiss id='{updateId}' persist={persist}");
        Set(null);
    }

    /// <summary>Сессионный dismiss ловит тот же id; сохранённый — только dismissible обновление того же id (Android isDismissed).</summary>
    private static bool IsDismissed(string updateId, bool dismissible)
    {
        string session;
        lock (_lock) session = _sessionDismissedId;
        // A session dismiss hides even hard or pinned updates. The saved id hides only dismissible
        // ones. Example: saved id "42" and a blocking update "42" arrives, so it is still shown.
        if (session != null && session == (updateId ?? "")) return true;
        if (!dismissible || string.IsNullOrEmpty(updateId)) return false;
        return _settings?.GetDismissedUpdateId() == updateId;
    }

    /// <summary>Подставить значения без сервера.</summary>
    public static void DebugSet(AppUpdate u) => Set(u);

    private static void Set(AppUpdate u)
    {
        lock (_lock) _current = u;
        // A throwing handler is logged and swallowed so it cannot fail CheckAsync or Dismiss.
        // Subscribers after it are not called.
        try { Changed?.Invoke(u); }
        catch (Exception ex) { FileLogger.Instance.LogWarning("AppUpdateManager", $"Changed handler failed: {ex.Message}"); }
    }
}
