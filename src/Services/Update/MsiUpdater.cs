/*
 * Runs an in-app MSI update as a static state machine. Start begins RunAsync on the thread pool,
 * which asks MsiUpdaterService to download and verify the installer while progress reports publish
 * Downloading states. It then launches msiexec elevated through cmd and shuts the application
 * down. Every state change goes through Set, which stores the state under _lock and raises
 * StateChanged on the calling thread, so handlers usually run off the UI thread. A failed download
 * becomes an Error carrying a user message and a running failure count, and a 404 or 410 also
 * raises RecheckRequested once the run ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace TalriRia.Services.Update;

/// <summary>
/// Путь обновления через MSI: скачивает установщик в кэш,
/// проверяет (размер/sha256/подпись/версия/даунгрейд),
/// затем запускает установку через UAC и закрывает приложение.
/// Стейт-машина — единственный источник состояния обновления.
/// </summary>
public static class MsiUpdater
{
    /// <summary>
    /// Guards _state, _job and _cts; StateChanged handlers are invoked after it is released.
    /// </summary>
    private static readonly object _lock = new();
    private static readonly MsiUpdaterService _service = new();
    /// <summary>
    /// The running RunAsync task; Start ignores new requests while it is not completed.
    /// </summary>
    private static Task? _job;
    /// <summary>
    /// Token source of the current run, disposed and replaced on each accepted Start and signalled
    /// by Cancel.
    /// </summary>
    private static CancellationTokenSource? _cts;
    private static State _state = new State.Idle();
    /// <summary>
    /// Failure count shown in Error states; it keeps growing across retries until Reset(true)
    /// clears it.
    /// </summary>
    private static int _errorCount;

    public abstract record State
    {
        public sealed record Idle : State;
        public sealed record Preparing : State;
        /// <summary>
        /// Percent and TotalBytes are -1 when the download size is unknown, as produced by the
        /// progress callback in RunAsync.
        /// </summary>
        public sealed record Downloading(int Percent, long DownloadedBytes, long TotalBytes) : State;
        public sealed record Installing : State;
        public sealed record Success : State;
        /// <summary>
        /// Count is _errorCount including this failure; Kind is Unknown for unexpected exceptions;
        /// Detail is the raw detail or exception message.
        /// </summary>
        public sealed record Error(string Message, int Count, MsiUpdaterService.UpdateError Kind, string Detail) : State;
    }

    /// <summary>
    /// Records are immutable, so the returned snapshot can be kept after the lock is released.
    /// </summary>
    public static State Current { get { lock (_lock) return _state; } }
    public static event Action<State>? StateChanged;

    /// <summary>Файл обновления не найден на сервере (404/410): просим перепроверить обновление.</summary>
    public static event Action? RecheckRequested;

    /// <summary>
    /// Делегат корректного завершения приложения.
    /// Вызывается через 0.8с после запуска процесса установки.
    /// </summary>
    public static Func<Task>? ShutdownApp { get; set; }

    public static bool IsActive
    {
        get
        {
            // Idle, Success and Error are inactive, which is what lets Reset and DebugSet run.
            lock (_lock) return _state is State.Preparing or State.Downloading or State.Installing;
        }
    }

    /// <summary>Запустить скачивание; повторный вызов во время активного — игнор.</summary>
    public static void Start(
        string url, Version currentVersion, string? versionName, long size, string? sha256)
    {
        CancellationToken ct;
        lock (_lock)
        {
            // A call during a run is dropped together with its arguments; it does not queue a
            // second download.
            if (_job is { IsCompleted: false }) return;
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
            // The token is captured into ct, so a later Start replacing _cts does not affect this
            // run's token.
            _job = Task.Run(() => RunAsync(url, currentVersion, versionName, size, sha256, ct));
        }
    }

    public static void Cancel()
    {
        // Only signals the token. Once the installer has started, the remaining delays use
        // CancellationToken.None, so cancelling no longer stops shutdown.
        lock (_lock) _cts?.Cancel();
    }

    /// <summary>
    /// Перевести машину в Idle (кнопки «Повторить»/«Позже»).
    /// Счётчик ошибок сбрасывается при clearErrors; во время работы сброс запрещён.
    /// </summary>
    public static void Reset(bool clearErrors = false)
    {
        // Prevents the UI from overwriting Preparing, Downloading or Installing while the job is
        // still writing states.
        if (IsActive) return;
        if (clearErrors) _errorCount = 0;
        Set(new State.Idle());
    }

    /// <summary>Debug: принудительно выставить состояние.</summary>
    public static void DebugSet(State s) { if (IsActive) return; Set(s); }

    // ─────────────────────────────────────────────────────────────────────
    //  Основной сценарий
    // ─────────────────────────────────────────────────────────────────────

    private static async Task RunAsync(
        string url, Version currentVersion, string? versionName, long size, string? sha256, CancellationToken ct)
    {
        // Evaluated in finally so RecheckRequested fires after the Error state has already been
        // published.
        bool recheck = false;
        try
        {
            Set(new State.Preparing());
            FileLogger.Instance.LogInfo("MsiUpdater",
                $"start: {url} (target='{versionName}', size={size})");
            ErrorReporter.Diag("update_download_started");

            // Throttle variables belong to this run; int.MinValue guarantees the first known-size
            // report is published.
            int lastPercent = int.MinValue;
            long lastMbBucket = -1;
            var progress = new SyncProgress<(double Fraction, long Done, long Total)>(p =>
            {
                if (p.Total > 0)
                {
                    // Example: Fraction 0.426 rounds to 43, and later reports are dropped until
                    // the rounded value changes, so roughly one state change per percent.
                    int pct = (int)Math.Round(p.Fraction * 100);
                    if (pct == lastPercent) return;
                    lastPercent = pct;
                    Set(new State.Downloading(pct, p.Done, p.Total));
                }
                else
                {
                    // размер неизвестен — обновляем раз в 1 МБ
                    long mb = p.Done / (1024 * 1024);
                    // Example: 5,500,000 bytes gives bucket 5, so nothing more is published until
                    // 6 MiB have arrived.
                    if (mb == lastMbBucket) return;
                    lastMbBucket = mb;
                    Set(new State.Downloading(-1, p.Done, -1));
                }
            });

            // A size of zero or less and a blank version name are passed as null rather than as
            // expected values.
            var result = await _service.DownloadAndVerifyAsync(
                url, currentVersion, progress, ct,
                expectedSha256: sha256,
                expectedSize: size > 0 ? size : null,
                expectedTargetVersion: string.IsNullOrWhiteSpace(versionName) ? null : versionName)
                .ConfigureAwait(false);

            if (!result.Success)
            {
                // A user cancellation returns to Idle without counting as an error.
                if (result.Error == MsiUpdaterService.UpdateError.Cancelled)
                {
                    FileLogger.Instance.LogInfo("MsiUpdater", "cancelled by user");
                    Set(new State.Idle());
                    return;
                }
                // Incremented before the Error is built, so the state's Count includes this
                // failure.
                _errorCount++;
                string msg = MapErrorMessage(result.Error, result.ErrorDetail);
                FileLogger.Instance.LogError("MsiUpdater", $"failed: {result.Error} — {result.ErrorDetail}");
                ErrorReporter.ReportFailure("inapp_update_failed",
                    $"{result.Error}: {result.ErrorDetail}",
                    new Dictionary<string, string>
                    {
                        ["stage"] = "download_verify",
                        ["error"] = result.Error.ToString(),
                    });
                Set(new State.Error(msg, _errorCount, result.Error, result.ErrorDetail));
                // Only 404 and 410 request a recheck; a 403 shows the same message but does not.
                if (result.Error == MsiUpdaterService.UpdateError.DownloadFailed &&
                    result.ErrorDetail is { } d &&
                    (d.StartsWith("http:404", StringComparison.Ordinal) ||
                     d.StartsWith("http:410", StringComparison.Ordinal)))
                    recheck = true;
                return;
            }

            FileLogger.Instance.LogInfo("MsiUpdater",
                $"verified: target={result.TargetVersion} path={result.LocalPath}" +
                (result.ReusedCache ? " (cache hit)" : ""));
            if (result.ReusedCache)
                ErrorReporter.Diag("update_cache_hit");

            // ── Установка ──
            Set(new State.Installing());
            // A declined UAC prompt surfaces as a Win32Exception with code 1223 and is handled
            // below as a return to Idle. Other launch failures reach the general handler while the
            // state is still Installing.
            LaunchInstaller(result.LocalPath!);
            ErrorReporter.Diag("update_install_started");

            // Даём установщику стартовать до закрытия приложения.
            await Task.Delay(800, CancellationToken.None).ConfigureAwait(false);

            FileLogger.Instance.LogInfo("MsiUpdater", "installer launched, shutting down app");
            // Exceptions from the shutdown delegate are swallowed so the forced exit below still
            // runs.
            if (ShutdownApp is { } shutdown)
            {
                try { await shutdown().ConfigureAwait(false); } catch { /* выходим дальше */ }
            }
            // Страховка: если корректное закрытие не случилось — принудительно.
            await Task.Delay(1500, CancellationToken.None).ConfigureAwait(false);
            FileLogger.Instance.LogInfo("MsiUpdater", "graceful shutdown timed out — Environment.Exit(0)");
            // Reached only if the process survived the graceful shutdown plus a further 1.5
            // seconds.
            Environment.Exit(0);
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown as an exception also lands in Idle and does not touch the
            // failure count.
            Set(new State.Idle());
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            FileLogger.Instance.LogInfo("MsiUpdater", "UAC declined by user (1223)");
            ErrorReporter.Diag("update_install_cancelled", "uac_declined");
            Set(new State.Idle());
        }
        catch (Exception ex)
        {
            _errorCount++;
            FileLogger.Instance.LogError("MsiUpdater", "unexpected error", ex);
            // Read before Set replaces the state, so a failed installer launch can be told apart
            // from earlier failures.
            bool wasInstalling = Current is State.Installing;
            ErrorReporter.ReportFailure("inapp_update_failed",
                ex.GetType().Name + ": " + ex.Message,
                new Dictionary<string, string>
                {
                    ["stage"] = wasInstalling ? "install_launch" : "unexpected",
                    ["error"] = ex.GetType().Name,
                });
            Set(new State.Error(
                wasInstalling
                    ? "Не удалось запустить установщик. Скачайте файл с сайта."
                    : "Ошибка: " + ex.Message,
                _errorCount, MsiUpdaterService.UpdateError.Unknown, ex.Message));
        }
        finally
        {
            if (recheck)
            {
                // A throwing subscriber is ignored so it cannot turn a finished run into an
                // unhandled task exception.
                try { RecheckRequested?.Invoke(); } catch { /* коллбек не должен валить апдейтер */ }
            }
        }
    }

    /// <summary>
    /// Builds one elevated cmd.exe command that runs msiexec passively with a verbose log in the
    /// temp folder, writes its exit code to a marker file and then starts the app executable
    /// through explorer.exe.
    /// </summary>
    private static void LaunchInstaller(string msiPath)
    {
        // cmd-обвязка — ради следа exit-кода и перезапуска приложения после установки.
        string exe = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "TalriRia.exe");
        string exitMarker = Path.Combine(Path.GetTempPath(), "talriria-update-exit.txt");
        string installLog = Path.Combine(Path.GetTempPath(), "talriria-update.log");
        // /v:on enables delayed expansion, so !errorlevel! is read after msiexec finishes rather
        // than when the line is parsed. Because & runs each step unconditionally, the marker is
        // written and the app is reopened even when msiexec fails.
        string cmdLine =
            $"/v:on /c msiexec /i \"{msiPath}\" /passive /norestart /l*v \"{installLog}\"" +
            $" & echo !errorlevel! > \"{exitMarker}\"" +
            $" & explorer.exe \"{exe}\"";
        // UseShellExecute must be true for the runas verb to trigger the UAC prompt.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = cmdLine,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    /// <summary>
    /// Public so other code can produce the same text. Any unmatched kind, including Unknown, gets
    /// a generic message with the raw detail appended.
    /// </summary>
    public static string MapErrorMessage(MsiUpdaterService.UpdateError err, string? detail)
        => err switch
        {
            MsiUpdaterService.UpdateError.DownloadFailed => DownloadErrorText(detail),
            MsiUpdaterService.UpdateError.VerificationFailed => "Подпись установщика не прошла проверку. Скачайте файл с сайта.",
            MsiUpdaterService.UpdateError.WrongSigner => "Установщик подписан неверным сертификатом. Скачайте файл с сайта.",
            MsiUpdaterService.UpdateError.VersionParseFailed => "Не удалось определить версию установщика.",
            MsiUpdaterService.UpdateError.DowngradeBlocked => "Версия в установщике не новее текущей.",
            MsiUpdaterService.UpdateError.IntegrityFailed => "Установщик не прошёл проверку целостности. Скачайте файл с сайта.",
            MsiUpdaterService.UpdateError.Cancelled => "Отменено.",
            _ => "Неизвестная ошибка. " + detail,
        };

    /// <summary>
    /// Prefixes are tested in order, so specific net: kinds win over the catch-all net: check, and
    /// a detected offline state overrides any detail. Example: "http:503" matches only the generic
    /// http: prefix and yields the server-unavailable text.
    /// </summary>
    private static string DownloadErrorText(string? detail)
    {
        bool offline = false;
        // A failure to query network availability leaves offline false, so the decision falls to
        // the detail string.
        try { offline = !NetworkInterface.GetIsNetworkAvailable(); } catch { }
        // A null detail becomes empty, matches no prefix and yields the final generic message.
        string d = detail ?? "";
        if (offline || d.StartsWith("net:dns", StringComparison.Ordinal)
                    || d.StartsWith("net:unreach", StringComparison.Ordinal))
            return "Нет подключения к интернету. Проверьте сеть и нажмите «Повторить».";
        if (d.StartsWith("net:timeout", StringComparison.Ordinal))
            return "Превышено время ожидания. Проверьте соединение и попробуйте снова.";
        if (d.StartsWith("net:tls", StringComparison.Ordinal))
            return "Ошибка защищённого соединения. Попробуйте позже или скачайте с сайта.";
        if (d.StartsWith("disk:full", StringComparison.Ordinal))
            return "Недостаточно места на диске для загрузки обновления.";
        if (d.StartsWith("http:404", StringComparison.Ordinal) ||
            d.StartsWith("http:403", StringComparison.Ordinal) ||
            d.StartsWith("http:410", StringComparison.Ordinal))
            return "Файл обновления недоступен на сервере. Попробуйте позже или скачайте с сайта.";
        if (d.StartsWith("http:", StringComparison.Ordinal))
            return "Сервер обновлений временно недоступен. Попробуйте позже.";
        if (d.StartsWith("net:", StringComparison.Ordinal))
            return "Соединение оборвалось. Проверьте сеть и нажмите «Повторить».";
        return "Не удалось скачать обновление. Попробуйте ещё раз.";
    }

    /// <summary>
    /// Negative values, such as the -1 total for an unknown size, show as a dash. Example: 1572864
    /// bytes gives 1.5 МБ, with the current culture's decimal separator.
    /// </summary>
    public static string FormatMb(long bytes) =>
        bytes < 0 ? "—" : $"{bytes / 1024.0 / 1024.0:F1} МБ";

    // ─────────────────────────────────────────────────────────────────────
    private static void Set(State s)
    {
        // The lock covers only the assignment; handlers run afterwards on whichever thread called
        // Set.
        lock (_lock) _state = s;
        try { StateChanged?.Invoke(s); }
        catch (Exception ex)
        {
            // A throwing handler is logged and does not abort the update run.
            FileLogger.Instance.LogWarning("MsiUpdater", "StateChanged handler failed: " + ex.Message);
        }
    }

    /// <summary>IProgress, колбек которого вызывается синхронно в текущем потоке (без SynchronizationContext).</summary>
    private sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _a;
        public SyncProgress(Action<T> a) => _a = a;
        /// <summary>
        /// Calls the callback directly on the reporting thread instead of posting it like
        /// Progress&lt;T&gt;, so the throttle variables are updated in the order the reports
        /// arrive.
        /// </summary>
        public void Report(T value) => _a(value);
    }
}
