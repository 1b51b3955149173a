/*
 * Holds the one current update decision and raises Changed each time it is replaced. Background
 * checks (CheckAsync) and manual checks (CheckManualAsync) each run at most once at a time,
 * guarded by separate flags under one lock. Both parse the reply with AppUpdate.FromBackend and
 * end in Set. An offer accepted from a manual check is remembered so a later soft background
 * result can yield to it. Dismiss hides an offer for the session or persistently through
 * AppSettingsService.
 */
using System.Text.Json;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services.Update;

/// <summary>
/// Единственный источник решения о баннере/экране обновления: фоновая проверка с защитой от
/// параллельных вызовов и ручная проверка. UI подписывается на Changed и читает Current.
/// </summary>
public static class AppUpdateManager
{
    /// <summary>
    /// Null until Init runs. Every use goes through ?., so before Init, saved dismissals are
    /// neither read nor written.
    /// </summary>
    private static AppSettingsService? _settings;
    /// <summary>
    /// Changed only under _lock and cleared in finally, so a failed fetch never leaves background
    /// checks permanently skipped.
    /// </summary>
    private static bool _checking;
    private static readonly object _lock = new();
    private static AppUpdate? _current;
    /// <summary>
    /// Null means nothing is dismissed this session; an empty string matches an update that has no
    /// id.
    /// </summary>
    private static string? _sessionDismissedId; // «Позже» без сохранения — до конца сессии
    private static bool _manualChecking;     // ручная проверка уже идёт (single-flight)
    /// <summary>
    /// Kept across background checks until a background result wins, Dismiss is called with its id,
    /// or another Offer replaces it.
    /// </summary>
    private static AppUpdate? _acceptedManual; // вручную принятое предложение

    /// <summary>Текущее решение (null — обновлять нечего).</summary>
    public static AppUpdate? Current { get { lock (_lock) return _current; } }

    /// <summary>
    /// Raised synchronously on whatever thread called Set, which after ConfigureAwait(false) may be
    /// a thread-pool thread.
    /// </summary>
    public static event Action<AppUpdate?>? Changed;

    public static void Init(AppSettingsService settings) => _settings = settings;

    /// <summary>
    /// Returns false only when another background check is already running. Any check that ran,
    /// including one whose fetch threw, returns true, so callers can tell a skipped attempt from a
    /// finished one.
    /// </summary>
    public static async Task<bool> CheckAsync(Func<Task<CheckAppVersionResponse>> fetch, string trigger)
    {
        lock (_lock) { if (_checking) { FileLogger.Instance.LogInfo("AppUpdateManager", $"check skipped: already checking (trigger={trigger})"); return false; } _checking = true; }
        try
        {
            var candidate = AppUpdate.FromBackend((await fetch().ConfigureAwait(false))?.Update);
            AppUpdate? next = null;
            // FromBackend results always have Available set, so the first test acts as a null
            // check; an empty Url or a dismissed id also leaves next null.
            if (candidate is { Available: true } && candidate.Url.Length > 0 && !IsDismissed(candidate.UpdateId, candidate.Dismissible))
                next = candidate; // скрытые/dismissed — ничего не показываем
            FileLogger.Instance.LogInfo("AppUpdateManager", next != null ? $"check ({trigger}): show {next}" : $"check ({trigger}): нет/скрыто");
            // Мягкое автообновление не перебивает принятое вручную предложение, если обновлятель
            // занят или пришёл тот же релиз; пустой результат автопроверки его не гасит.
            var prevManualOffer = next;
            AppUpdate? manual; lock (_lock) manual = _acceptedManual;
            if (manual != null)
            {
                var same = next != null && ManualUpdateCheck.SameUpdate(next.UpdateId, next.VersionName, next.Url, manual.UpdateId, manual.VersionName, manual.Url);
                // Example: a manual offer 'a' was accepted, and the background check returns soft
                // 'b' while MsiUpdater is Idle. The ids differ and the updater is not busy, so the
                // result is Keep.Auto and 'a' is dropped. A hard result always wins.
                if (ManualUpdateCheck.AfterAutoCheck(next != null, true, next?.IsHard ?? false, UpdaterBusy(), same) == ManualUpdateCheck.Keep.Manual)
                {
                    if (next == null || !ReferenceEquals(next, manual))
                        FileLogger.Instance.LogInfo("AppUpdateManager", $"check ({trigger}): keep manual {manual}");
                    next = manual;
                }
                else
                    lock (_lock) { if (ReferenceEquals(_acceptedManual, manual)) _acceptedManual = null; } // решение ушло от ручного — предложение отжило
            }
            // Called on every completed check, so subscribers are notified even when the decision
            // is unchanged or null.
            Set(next);
            AppUpdate? accepted; lock (_lock) accepted = _acceptedManual;
            if (accepted != null && !ReferenceEquals(accepted, manual)) Set(accepted); // принятое вручную во время проверки остаётся показанным
            if (prevManualOffer != null) // фоновая проверка нашла показываемое предложение
            {
                ErrorReporter.Diag("update_available", "level=" + prevManualOffer.Level, null, false, null);
                ErrorReporter.Diag("update_ui_decided", "level=" + prevManualOffer.Level
                    + " ui=" + (prevManualOffer.IsHard ? "screen" : "banner"), null, false, null);
            }
            return true; // результат получен (даже «обновлений нет»)
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("AppUpdateManager", $"check error ({trigger}): {ex.Message}");
            ErrorReporter.ApiError("check_app_version", ex, trigger);
            // Current stays as it was on failure, because Set is not reached.
            return true; // сетевой/серверный сбой
        }
        finally { lock (_lock) _checking = false; }
    }

    /// <summary>
    /// With persist false, or with an empty id, the id is kept only for this session. With persist
    /// true, the session id is left untouched and the saved id becomes the one IsDismissed compares
    /// against.
    /// </summary>
    public static void Dismiss(string updateId, bool persist = true)
    {
        if (persist && !string.IsNullOrEmpty(updateId)) _settings?.SetDismissedUpdateId(updateId);
        else lock (_lock) _sessionDismissedId = updateId ?? "";
        lock (_lock) if (_acceptedManual is { } am && am.UpdateId == (updateId ?? "")) _acceptedManual = null; // «Позже» гасит принятое вручную
        FileLogger.Instance.LogInfo("AppUpdateManager", $"dismiss id='{updateId}' persist={persist}");
        // Clears the shown decision even if the dismissed id differs from the one in Current.
        Set(null);
    }

    /// <summary>Ручная проверка идёт.</summary>
    public static bool ManualCheckRunning { get { lock (_lock) return _manualChecking; } }

    /// <summary>
    /// Ручная проверка (Settings → «Проверить обновления»): single-flight, пауза для показа
    /// «Проверяем обновления…», затем прямой запрос; сетевая/серверная ошибка означает Failed
    /// (не «обновлений нет»). debugMode != "server" — фиктивные исходы без сети.
    /// </summary>
    public static async Task<(ManualCheckOutcome Outcome, AppUpdate? Update)> CheckManualAsync(
        Func<Task<CheckAppVersionResponse>> fetch, string debugMode = "server")
    {
        // Returns Busy at once instead of waiting. The background flag is separate, so a manual
        // fetch and a background fetch can overlap.
        lock (_lock) { if (_manualChecking) return (ManualCheckOutcome.Busy, null); _manualChecking = true; }
        try
        {
            await Task.Delay(700).ConfigureAwait(false); // видимое «Проверяем обновления…» даже при моментальном ответе
            // Matching is exact and case-sensitive: a raw 'Latest' would reach the default branch
            // and build a fake soft offer, whereas DebugMode maps it to 'latest'.
            if (debugMode != "server")
            {
                await Task.Delay(700).ConfigureAwait(false);
                switch (debugMode)
                {
                    case "latest": return (ManualCheckOutcome.Latest, null);
                    case "failed": return (ManualCheckOutcome.Failed, null);
                    default:
                        // Published through Set, not Offer, so the fake offer is not remembered as
                        // accepted and the next background check can replace it.
                        var update = new AppUpdate
                        {
                            Available = true, Level = debugMode == "hard" ? "hard" : "soft", Dismissible = debugMode != "hard",
                            UpdateId = "debug_manual_" + debugMode, Mode = "store",
                            Url = "https://updates.example/dl/windows", FallbackUrl = "https://updates.example", VersionName = "9.9.9",
                            Title = "Доступно обновление", Message = "Пример ответа ручной проверки (debug).",
                        };
                        Set(update);
                        return (ManualCheckOutcome.Available, update);
                }
            }
            CheckAppVersionResponse? resp;
            // Only the fetch is wrapped here, so a thrown request becomes Failed while the outer
            // finally still clears the flag.
            try { resp = await fetch().ConfigureAwait(false); }
            catch (Exception ex)
            {
                FileLogger.Instance.LogWarning("AppUpdateManager", $"manual check error: {ex.Message}");
                ErrorReporter.ApiError("check_app_version", ex, "manual");
                return (ManualCheckOutcome.Failed, null);
            }
            var candidate = AppUpdate.FromBackend(resp?.Update);
            // Example: type 'normal' with no links gives a candidate with an empty Url, so the
            // outcome is Failed. Type 'beta' gives Latest. A reply with no update block gives
            // Failed.
            var outcome = ManualUpdateCheck.Outcome(resp != null, resp?.Update != null, resp?.Update?.UpdateType, candidate?.Url);
            FileLogger.Instance.LogInfo("AppUpdateManager", $"manual check: {outcome}" + (candidate != null ? $" {candidate}" : ""));
            // An Available outcome without a candidate is reported as Failed, so callers never
            // receive Available together with a null update.
            if (outcome != ManualCheckOutcome.Available || candidate == null)
                return (outcome == ManualCheckOutcome.Available ? ManualCheckOutcome.Failed : outcome, null);
            // The manual path skips IsDismissed entirely; Offer also clears a matching session or
            // saved dismissal.
            Offer(candidate);
            return (ManualCheckOutcome.Available, candidate);
        }
        finally { lock (_lock) _manualChecking = false; }
    }

    /// <summary>
    /// Показ предложения из ручной проверки. Принятое вручную не перебивается мягкими
    /// фоновыми решениями (CheckAsync уважает _acceptedManual).
    /// </summary>
    public static void Offer(AppUpdate update)
    {
        lock (_lock)
        {
            _acceptedManual = update;
            if (_sessionDismissedId != null && _sessionDismissedId == update.UpdateId) _sessionDismissedId = null;
        }
        // Runs outside the lock. A saved dismissal is cleared only when it matches this non-empty
        // id; a different saved id stays in place.
        if (!string.IsNullOrEmpty(update.UpdateId) && _settings?.GetDismissedUpdateId() == update.UpdateId)
            _settings?.SetDismissedUpdateId(null); // ручное принятие снимает сохранённый dismiss того же id
        FileLogger.Instance.LogInfo("AppUpdateManager", $"manual offer accepted: {update}");
        Set(update);
    }

    /// <summary>
    /// Обновлятель уже качает/устанавливает — авто-проверка не должна снова открыть
    /// предложение поверх.
    /// </summary>
    private static bool UpdaterBusy() => MsiUpdater.Current is not (MsiUpdater.State.Idle or MsiUpdater.State.Success);

    /// <summary>
    /// Example: after a session dismissal of 'x', even a hard update 'x' stays hidden until
    /// restart, because the session test comes before the dismissible test. A saved dismissal of
    /// 'x' hides only a soft 'x'.
    /// </summary>
    private static bool IsDismissed(string updateId, bool dismissible)
    {
        string? s; lock (_lock) s = _sessionDismissedId;
        if (s != null && s == (updateId ?? "")) return true;
        if (!dismissible || string.IsNullOrEmpty(updateId)) return false; // hard не прячется навсегда — каждый запуск
        return _settings?.GetDismissedUpdateId() == updateId; // soft — с сохранённой памятью
    }

    /// <summary>Фиктивное решение об обновлении для визуальной проверки баннера/экрана.</summary>
    public static void DebugSet(AppUpdate? u) => Set(u);

    /// <summary>
    /// The field is written under the lock, but the event is raised after the lock is released, so
    /// handlers never run while it is held.
    /// </summary>
    private static void Set(AppUpdate? u)
    {
        lock (_lock) _current = u;
        try { Changed?.Invoke(u); } catch (Exception ex) { FileLogger.Instance.LogWarning("AppUpdateManager", $"Changed handler failed: {ex.Message}"); }
    }
}

/// <summary>
/// Чистые части ручной проверки обновлений.
/// </summary>
public static class ManualUpdateCheck
{
    // Известные типы обновления; неизвестный заявленный тип даёт Latest.
    private static readonly HashSet<string> KnownTypes = new(StringComparer.Ordinal) { "alert", "default", "normal" };
    /// <summary>
    /// Only a JSON literal true shows the row; a missing value, false, the string "true" and
    /// numbers all hide it.
    /// </summary>
    public static bool RowVisible(System.Text.Json.JsonElement? flag)
        => flag is { ValueKind: System.Text.Json.JsonValueKind.True };
    /// <summary>
    /// Исход ручной проверки. responded=false или hasUpdateKey=false → Failed; неизвестный
    /// тип → Latest; известный тип без url → Failed.
    /// </summary>
    public static ManualCheckOutcome Outcome(bool responded, bool hasUpdateKey, string? updateType, string? url)
    {
        if (!responded || !hasUpdateKey) return ManualCheckOutcome.Failed;
        if (!KnownTypes.Contains((updateType ?? "").Trim().ToLowerInvariant())) return ManualCheckOutcome.Latest;
        return string.IsNullOrWhiteSpace(url) ? ManualCheckOutcome.Failed : ManualCheckOutcome.Available;
    }
    /// <summary>Результат страницы по исходу ручной проверки.</summary>
    public static (bool Available, string ManualCheck) PageResult(ManualCheckOutcome outcome) => outcome switch
    {
        ManualCheckOutcome.Available => (true, "available"),
        ManualCheckOutcome.Latest => (true, "latest"),
        ManualCheckOutcome.Busy => (false, "busy"),
        _ => (false, "failed"),
    };
    /// <summary>Решение о показе предложения после свежей автопроверки.</summary>
    public enum Keep { Auto, Manual }
    /// <summary>
    /// Хард из авто-проверки всегда главнее; мягкое авто уступает ручному предложению,
    /// если обновлятель занят или пришёл тот же релиз.
    /// </summary>
    public static Keep AfterAutoCheck(bool hasAuto, bool hasManual, bool autoIsHard, bool updaterBusy, bool same)
    {
        if (!hasManual) return Keep.Auto;
        if (!hasAuto) return Keep.Manual; // пустая авто-проверка принятое вручную предложение не гасит
        if (autoIsHard) return Keep.Auto;
        return updaterBusy || same ? Keep.Manual : Keep.Auto;
    }
    /// <summary>Тот же релиз: id при наличии любого id; иначе версия+url.</summary>
    public static bool SameUpdate(string? idA, string? versionA, string? urlA, string? idB, string? versionB, string? urlB)
    {
        // Example: ids 'a' and '' differ, because one non-empty id is enough to compare by id. Two
        // empty ids with equal version and url strings match, compared ordinally and
        // case-sensitively.
        idA ??= ""; idB ??= "";
        if (idA.Length > 0 || idB.Length > 0) return idA == idB;
        return string.Equals(versionA ?? "", versionB ?? ""
            , StringComparison.Ordinal) && string.Equals(urlA ?? "", urlB ?? ""
            , StringComparison.Ordinal);
    }
    /// <summary>
    /// Текст предложения: сообщение и строка «Версия &lt;имя&gt;», разделённые пустой строкой;
    /// null, если обе части пусты.
    /// </summary>
    public static string? Message(string? message, string? versionName)
{
        // Example: message ' Fix ' and version '2.0' give 'Fix', a blank line, then the version
        // line. Whitespace-only parts are dropped.
        var msg = message?.Trim(); var ver = versionName?.Trim();
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(msg)) lines.Add(msg);
        if (!string.IsNullOrEmpty(ver)) lines.Add($"Версия {ver}");
        return lines.Count == 0 ? null : string.Join("\n\n", lines);
    }
    /// <summary>
    /// Нормализует debug-режим ручной проверки; неизвестные значения дают "server".
    /// </summary>
    public static string DebugMode(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "available" or "soft" => "available",
        "hard" => "hard",
        "latest" => "latest",
        "failed" or "fail" => "failed",
        _ => "server",
    };
}
