/*
 * Starts the desktop app: it sets up error reporting, checks that the install and the last update
 * are healthy, registers per-user integration in the registry, makes sure only one copy runs, and
 * then hands control to the Avalonia desktop lifetime. Main runs these steps in a fixed order.
 * Sentry is set up before the health checks, which report through ErrorReporter and call
 * WaitVendorIdForEvent so their events carry the id that InitSentry computes on a background task.
 * A second copy never builds the UI: it forwards a dismiss URI or an activation request to the
 * running copy and exits. The mutex and the single-instance service are static fields shared by
 * CheckSingleInstance and the cleanup in Main's finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Security.Principal;
using Avalonia;
using Avalonia.OpenGL;
using Sentry;
using TalriRia.Services;
using TalriRia.Services.Security;

namespace TalriRia;

sealed class Program
{
    /// <summary>
    /// Holds the named mutex for the whole life of the first instance. Main's finally releases it.
    /// </summary>
    private static Mutex? _mutex;
    /// <summary>
    /// On the first instance this is the listening service created in CheckSingleInstance. On a
    /// second instance it is a fresh client used only to send one request.
    /// </summary>
    private static TalriRia.Services.SingleInstanceService? _singleInstanceService;
    /// <summary>
    /// The "Global\" prefix puts the mutex in the machine-wide kernel namespace, so copies started
    /// in different user sessions see the same mutex.
    /// </summary>
    private const string MutexName = "Global\\TalriRia_UI_SingleInstance_Mutex";
    private const string SentryDsn =
        "https://SENTRY_PUBLIC_KEY@errors.example/1";
    private const bool ForceSentryInDebug = false;

    /// <summary>
    /// The handle returned by SentrySdk.Init. The Environment.Exit paths dispose it first so that
    /// queued events are flushed before the process ends.
    /// </summary>
    private static System.IDisposable? _sentry;
    /// <summary>
    /// The background vendor-id computation started in InitSentry. It stays null if InitSentry
    /// threw before starting it.
    /// </summary>
    private static System.Threading.Tasks.Task? _vendorIdTask;

    /// <summary>
    /// Set only in Main, from a --minimized or /minimized argument in any position. The setter is
    /// private, so other code can only read it.
    /// </summary>
    public static bool StartMinimized { get; private set; } = false;

    /// <summary>
    /// SW_RESTORE un-minimises a window. MB_YESNO and MB_ICONWARNING are OR-ed together for the
    /// repair question, and IDYES is the return value that means Yes was pressed.
    /// </summary>
    private const int SW_RESTORE = 9;
    private const uint MB_ICONWARNING = 0x00000030u;
    private const uint MB_YESNO = 0x00000004u;
    private const int IDYES = 6;

    /// <summary>
    /// FindWindow returns IntPtr.Zero when no top-level window has exactly this class or title. A
    /// null class means only the title is matched.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// Returns 0 on success, in which case lpProductBuf holds the product code of the related
    /// product at iProductIndex.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiEnumRelatedProductsW(
        string lpUpgradeCode, uint dwReserved, uint iProductIndex, System.Text.StringBuilder lpProductBuf);

    [STAThread]
    public static void Main(string[] args)
    {
        AppSettingsService.ProbeFreshInstall();
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.InputEncoding = System.Text.Encoding.UTF8;

        // The result is null when Sentry setup threw. Everything after this point can log to
        // Sentry but must tolerate it being absent.
        _sentry = InitSentry();
        FileLogger.Instance.LogInfo("Program", "TalriRia UI starting...");
        FileLogger.Instance.LogInfo("Program", $"Received {args.Length} arguments");
        for (int i = 0; i < args.Length; i++)
        {
            FileLogger.Instance.LogInfo("Program", $"args[{i}] = '{args[i]}'");
        }

        // --- Проверяем --minimized флаг (Windows autostart) ---
        StartMinimized = args.Any(arg =>
            arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("/minimized", StringComparison.OrdinalIgnoreCase));
        if (StartMinimized)
        {
            FileLogger.Instance.LogInfo("Program", "🚀 Starting minimized (Windows autostart mode)");
        }

        // --- Регистрируем URI схему dismiss:// в Registry ---
        try
        {
            // This runs on every start and rewrites the handler keys, so the registered command
            // follows the exe if it was moved. RegisterDismissUriScheme already catches its own
            // errors, so this catch is a second guard.
            RegisterDismissUriScheme();
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("Program", "Failed to register dismiss:// URI scheme: " + ex.Message);
        }

        // Автозапуск при входе в Windows (HKCU, без прав администратора).
        try
        {
            // A failure here only logs a warning. Startup continues without autostart.
            EnsureAutostartRegistration();
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("Program", "Failed to register autostart: " + ex.Message);
        }

        try
        {
			// If reading the exit-code file throws, the exception surfaces here and is ignored.
			// The file is still deleted by that method's finally.
			ReportPendingUpdateResult();
        }
        catch { /* best-effort, не должно ронять запуск */ }

        // At most one of these two checks goes past its first line. CheckCriticalDlls needs a
        // non-empty entry-assembly Location, and CheckLooseNatives needs it to be empty, which is
        // the single-file case. CheckLooseNatives can end the process through Environment.Exit, in
        // which case nothing after this line runs.
        try { CheckCriticalDlls(); } catch { }
        try { CheckLooseNatives(); } catch { }

        try
        {
            // This runs after the update-result check, so a finished update can produce both an
            // update-result event and an app_updated event.
            ReportVersionTransition();
        }
        catch { /* best-effort, не должно ронять запуск */ }
        // --- Парсим приходящие аргументы командной строки ---
        string? dismissUri = null;
        // Only args[0] is inspected, because the registered command line passes the URI as the
        // first argument. A --minimized flag in first position is not a dismiss URI and leaves
        // dismissUri null.
        if (args.Length > 0)
        {
            string arg = args[0];
            
            // Проверяем что это URI dismiss
            if (arg.StartsWith("dismiss://", StringComparison.OrdinalIgnoreCase))
            {
                dismissUri = arg;
                FileLogger.Instance.LogInfo("Program", "Dismiss URI detected: " + dismissUri);
            }
            else if (arg.StartsWith("dismiss:", StringComparison.OrdinalIgnoreCase))
            {
                // Браузер может вызвать без двойного слэша: dismiss:hash/xxxx
                dismissUri = arg;
                FileLogger.Instance.LogInfo("Program", "Dismiss URI detected (fallback): " + dismissUri);
            }
        }
        // --- Проверяем single-instance ---
        if (!CheckSingleInstance())
        {
            // CheckSingleInstance returns false only when another process holds the mutex. This
            // branch never builds the UI.
            FileLogger.Instance.LogInfo("Program", "Another instance detected");
            
            // Если есть dismiss URI - отправляем его в существующий instance через Named Pipe
            if (!string.IsNullOrEmpty(dismissUri))
            {
                FileLogger.Instance.LogInfo("Program", "Requesting dismiss in existing instance with URI: " + dismissUri);

                // Синхронно дожидаемся отправки.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // A new service is created here because CheckSingleInstance returns false
                    // before it creates one. The surrounding Task.Run(...).Wait() blocks Main
                    // until the pipe request finishes, so the process does not reach its return
                    // before the send completes.
                    _singleInstanceService = new SingleInstanceService();

                    // Отправляем URI в существующий instance через Named Pipe
                    if (await _singleInstanceService.RequestDismiss(dismissUri))
                    {
                        FileLogger.Instance.LogInfo("Program", "Dismiss request sent successfully");
                    }
                    else
                    {
                        // When the send fails, the dismiss URI is dropped and only the existing
                        // window is raised.
                        FileLogger.Instance.LogWarning("Program", "Failed to send dismiss request");
                        // Fallback - просто показываем существующее окно
                        BringExistingInstanceToFront();
                    }
                }).Wait();
            }
            else
            {
                FileLogger.Instance.LogInfo("Program", "Requesting activation of existing instance");
                
                // Отправляем сигнал об активации в существующий instance
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // This mirrors the dismiss branch but sends a plain activation request. It
                    // also blocks through Wait() until the request completes.
                    _singleInstanceService = new SingleInstanceService();

                    if (await _singleInstanceService.RequestActivation())
                    {
                        FileLogger.Instance.LogInfo("Program", "Existing instance activated successfully");
                    }
                    else
                    {
                        FileLogger.Instance.LogWarning("Program", "Failed to activate existing instance, trying P/Invoke");
                        
                        // Если Named Pipe не работает, пробуем P/Invoke способ
                        BringExistingInstanceToFront();
                    }
                }).Wait();
            }
            
            FileLogger.Instance.LogInfo("Program", "Exiting duplicate instance");
            // This return comes before the try/finally below, so that cleanup runs only for the
            // first instance.
            return;
        }

        FileLogger.Instance.LogInfo("Program", "First instance acquired, starting application");

        try
        {
            // Blocks until the desktop lifetime ends. The same args are passed on, so the UI can
            // read them too.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // The event is captured and flushed for up to 3 seconds before the rethrow, because
            // the rethrown exception may end the process before queued events are sent. Failures
            // while reporting are ignored so that the original exception is the one rethrown.
            try { SentrySdk.CaptureException(ex); SentrySdk.Flush(TimeSpan.FromSeconds(3)); } catch { }
            FileLogger.Instance.LogError("Program", "Fatal error in Main", ex);
            throw;
        }
        finally
        {
            // Очищаем ресурсы
            _singleInstanceService?.Dispose();
            // ReleaseMutex must be called from the thread that owns the mutex. The mutex was
            // acquired on this same Main thread, inside CheckSingleInstance.
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            FileLogger.Instance.LogInfo("Program", "TalriRia UI exiting");
        }
    }

    /// <summary>
    /// Проверить что это первый экземпляр приложения
    /// Используем две независимые техники для максимальной надежности:
    /// 1. Mutex - для синхронного захвата
    /// 2. Named Pipe - для асинхронных запросов
    /// </summary>
    private static bool CheckSingleInstance()
    {
        // Any unexpected exception in this method lets the app start (it returns true), so only a
        // confirmed live owner of the mutex blocks startup.
        try
        {
            // === Техника 1: Mutex ===
            bool createdNew;
            
            // Пробуем создать Mutex
            try
            {
                // With initiallyOwned set to true, this thread owns the mutex at once when the
                // name is new. When the name already exists, createdNew is false and no ownership
                // is granted, which is why WaitOne is needed below.
                _mutex = new Mutex(true, MutexName, out createdNew);
            }
            catch (AbandonedMutexException)
            {
                // Предыдущий экземпляр завершился некорректно (shutdown/crash)
                FileLogger.Instance.LogWarning("Program", "Acquired abandoned mutex (previous instance crashed/shutdown)");
                // Forcing createdNew to true skips the WaitOne branch and treats the mutex as
                // owned.
                createdNew = true;
            }

            // Создание прошло нормально если mutex создан НОВЫМ
            if (!createdNew)
            {
                // Mutex уже существует - пробуем захватить его
                FileLogger.Instance.LogInfo("Program", "Mutex already exists, trying WaitOne with 0ms timeout");

                // WaitOne(0) does not wait. It returns false at once while another process holds
                // the mutex, and takes the mutex if it exists but is free. An
                // AbandonedMutexException from WaitOne still gives ownership to this thread, so
                // that catch falls through to success.
                try
                {
                    // Ждем на существующий Mutex с 0ms timeout = просто проверка без ожидания
                    if (!_mutex.WaitOne(0))
                    {
                        // Другой экземпляр уже держит Mutex
                        FileLogger.Instance.LogInfo("Program", "Mutex is owned by another running instance");
                        // This is the only path in the method that returns false.
                        return false;
                    }
                    else
                    {
                        // Мутекс существовал, но был свободен
                        FileLogger.Instance.LogInfo("Program", "Acquired existing mutex");
                    }
                }
                catch (AbandonedMutexException)
                {
                    // Предыдущий экземпляр завершился некорректно - мутекс abandoned
                    FileLogger.Instance.LogWarning("Program", "Acquired abandoned mutex via WaitOne (previous instance crashed)");
                }
            }
            else
            {
                // Mutex создан новым - это первый экземпляр
                FileLogger.Instance.LogInfo("Program", "Mutex created successfully - we are the first instance");
            }
            
            // === Техника 2: Named Pipe ===
            // Создаем Named Pipe для получения активации от других экземпляров
            _singleInstanceService = new SingleInstanceService();
            
            // Пытаемся захватить этот экземпляр
            bool pipeAcquired = _singleInstanceService.TryAcquireSingleInstance().Result;
            
            // The .Result above blocks synchronously on the pipe setup. Losing the pipe does not
            // stop startup, because the mutex alone decides which copy is first.
            if (!pipeAcquired)
            {
                FileLogger.Instance.LogWarning("Program", "Failed to acquire Named Pipe, but Mutex is ours");
                // Все равно продолжаем, так как Mutex у нас
            }
            
            // Сохраняем ссылку в App для доступа из трея
            App.SingleInstance = _singleInstanceService;
            
            // Reached whenever the mutex was obtained, whether it was new, existing and free, or
            // abandoned.
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("Program", "Error checking single instance", ex);
            // В случае ошибки лучше разрешить запуск
            return true;
        }
    }

    /// <summary>
    /// Выводит существующее окно приложения на передний план
    /// </summary>
    private static void BringExistingInstanceToFront()
    {
        // Searches by exact top-level window title only: the localized title first, then the
        // Latin-script one. Any exception is logged and swallowed.
        try
        {
            // Пробуем найти по названию окна
            IntPtr hWnd = FindWindow(null, "Дед Proxy");
            
            if (hWnd == IntPtr.Zero)
            {
                // Пробуем английское название
                hWnd = FindWindow(null, "TalriRia");
            }

            if (hWnd != IntPtr.Zero)
            {
                // SW_RESTORE (9) un-minimises the window before SetForegroundWindow tries to bring
                // it to the front.
                FileLogger.Instance.LogInfo("Program", $"Found existing window with HWND: {hWnd}");
                
                // Показываем окно и выводим на передний план
                ShowWindow(hWnd, SW_RESTORE);
                SetForegroundWindow(hWnd);
                
                FileLogger.Instance.LogInfo("Program", "Existing window brought to front successfully");
            }
            else
            {
                FileLogger.Instance.LogWarning("Program", "Could not find an existing TalriRia window");
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("Program", "Failed to bring existing instance to front", ex);
        }
    }

    /// <summary>
    /// Автозапуск при входе в Windows: ключ HKCU\...\Run\TalriRia c "--minimized".
    /// Идемпотентно: пишем только если отсутствует или указывает на другой путь —
    /// чтобы не дёргать реестр при каждом запуске, и чтобы поправить ключ после
    /// переустановки в другую папку.
    /// </summary>
    private static void EnsureAutostartRegistration()
    {
        // The path comes from the process's main module. When it cannot be resolved, nothing is
        // registered.
        var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
        if (string.IsNullOrEmpty(exePath))
            return;

        // Example: an exe at C:\Apps\UI\app.exe gives "C:\Apps\UI\app.exe" --minimized, with the
        // path in quotes. The quotes keep a path with spaces as one token, and Main recognises the
        // flag.
        var desired = "\"" + exePath + "\" --minimized";
        // CreateSubKey opens the key, or creates it if missing, with write access.
        using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", true);
        if (run == null)
            return;

        var current = run.GetValue("TalriRia") as string;
        // Uses an ordinal, case-insensitive comparison. A missing value is null and never matches,
        // so it gets written.
        if (string.Equals(current, desired, StringComparison.OrdinalIgnoreCase))
            return;

        run.SetValue("TalriRia", desired, Microsoft.Win32.RegistryValueKind.String);
        FileLogger.Instance.LogInfo("Program", "Autostart registered: " + desired);
    }

    /// <summary>
    /// vendor_id считается в фоне параллельно запуску.
    /// Перед отправкой события ждём его не дольше 5с.
    /// </summary>
    private static void WaitVendorIdForEvent()
    {
        // Returns at once if the task is null or already finished. After 5000 ms it gives up and
        // the event is sent without the vendor id. Exceptions are ignored.
        try { _vendorIdTask?.Wait(5000); } catch { }
    }

    /// <summary>
    /// Читает код выхода msiexec, оставшийся после прошлого обновления, и отправляет его в телеметрию.
    /// Файл удаляется в любом случае — чтобы один результат не ушёл дважды.
    /// Коды 0 и 1602 отправляются как info, остальные — как сбой, с сообщением пользователю.
    /// </summary>
private static void ReportPendingUpdateResult()
{
    // A fixed file name in the current user's temp folder. A missing file means there is nothing
    // to report.
    var path = Path.Combine(Path.GetTempPath(), "talriria-update-exit.txt");
    if (!File.Exists(path)) return;

    string raw;
    // The delete in the finally runs even when the read throws. In that case the read exception
    // still propagates to Main's catch.
    try { raw = File.ReadAllText(path).Trim(); }
    finally { try { File.Delete(path); } catch { } }

    // Content that is not a number, including empty content, ends the method silently after the
    // file is already gone.
    if (!int.TryParse(raw, out var code)) return;

    FileLogger.Instance.LogInfo("Program", $"Last in-app update msiexec exit code: {code}");

    WaitVendorIdForEvent();

    // Only codes 0 and 3010 clear the downloaded msi files. Every other code leaves them in place.
    if (code == 0 || code == 3010) ClearUpdateCache();

    // Codes 0 and 1602 are reported as info and show no dialog.
    if (code == 0) { ErrorReporter.Info("inapp_update_result", "exit=0"); return; }
    if (code == 1602) { ErrorReporter.Info("inapp_update_result", "exit=1602 (cancelled)"); return; }

    // Every other code, 3010 included, is reported as a failure and shows the dialog below. The
    // log entry is the literal %TEMP% text, not an expanded path.
    ErrorReporter.ReportFailure("inapp_update_result", $"exit={code}", new Dictionary<string, string>
    {
        ["code"] = code.ToString(),
        ["log"]  = "%TEMP%\\talriria-update.log",
    });

    // Example: 1620 shares the corrupted-installer text with 1619, while an unlisted code such as
    // 5 gets the generic text with "код 5" filled in.
    var text = code switch
    {
        1618 => "Обновление не установилось: в этот момент шла другая установка Windows.\nДождитесь её окончания и нажмите «Обновить» ещё раз.",
        1619 or 1620 => "Обновление не установилось: файл установщика повреждён.\nНажмите «Обновить» ещё раз — файл скачается заново.",
        3010 => "Обновление Дед Proxy установлено, но части файлов нужна перезагрузка компьютера.\nПожалуйста, перезагрузите ПК — иначе приложение может работать нестабильно.",
        _ => $"Обновление не установилось (код {code}).\nПопробуйте ещё раз или скачайте установщик с сайта.",
    };
    // MB_ICONWARNING alone gives a single OK button. There is no owner window yet, and the dialog
    // blocks startup until it is closed.
    MessageBoxW(IntPtr.Zero, text, "Дед Proxy — обновление", MB_ICONWARNING);
}

/// <summary>
/// Удаляет оставшиеся msi в %LocalAppData%\TalriRia\Updates.
/// Сам каталог сохраняется.
/// </summary>
private static void ClearUpdateCache()
{
    try
    {
        // Uses the same LocalAppData root folder as the version state file and the Sentry cache.
        var updatesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalriRia", "Updates");
        if (!Directory.Exists(updatesDir)) return;
        // Deletes only top-level *.msi files. A file that fails to delete is skipped so the rest
        // are still removed.
        foreach (var f in Directory.EnumerateFiles(updatesDir, "*.msi"))
            try { File.Delete(f); } catch { }
    }
    catch { /* best-effort, не валит запуск */ }
}

/// <summary>
/// Если запущена версия, отличная от записанной в state-файле, сообщает об обновлении.
/// Best-effort целиком.
/// </summary>
private static void ReportVersionTransition()
{
    var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
    var stateFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                           "TalriRia", "last_run_ver.txt");
    var previous = "";
    try
    {
        // If the read fails, previous stays "", which is handled like a first run.
        if (System.IO.File.Exists(stateFile)) previous = System.IO.File.ReadAllText(stateFile).Trim();
    }
    catch { }

    // When the versions match, nothing is written or reported.
    if (previous == current) return;

    // If the write fails, the method returns without an event. With no stored version, the same
    // difference would appear on every later start.
    try
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(stateFile)!);
        System.IO.File.WriteAllText(stateFile, current);
    }
    catch { return; }

    // On a first run the file is written but no event is sent.
    if (string.IsNullOrEmpty(previous)) return; // первый запуск не событие

    WaitVendorIdForEvent();
    // Example: a stored "2.5.0" with "2.5.1" running sends "2.5.0->2.5.1", tagged from_ver=2.5.0
    // and to_ver=2.5.1.
    ErrorReporter.Info("app_updated", previous + "->" + current,
        new Dictionary<string, string> { ["from_ver"] = previous, ["to_ver"] = current });
    try { TalriRia.Services.SupportLogService.Instance.Log("app_update", previous + "->" + current); } catch { }
}

/// <summary>
/// Критические managed-DLL обязаны лежать рядом с EXE. При их отсутствии —
/// отчёт в телеметрию и диалог пользователю.
/// </summary>
private static void CheckCriticalDlls()
{
    // Location is empty in a single-file build. In that case this check is skipped and
    // CheckLooseNatives runs instead.
    if (string.IsNullOrEmpty(System.Reflection.Assembly.GetEntryAssembly()?.Location)) return;

    // Each name is looked up in AppContext.BaseDirectory, the folder the app runs from.
    var critical = new[]
    {
        "WinRT.Runtime.dll", "SkiaSharp.dll", "HarfBuzzSharp.dll", "Avalonia.Win32.dll",
        "Avalonia.Controls.dll", "Avalonia.OpenGL.dll",
    };

    var missing = new System.Collections.Generic.List<string>();
    foreach (var name in critical)
        if (!System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, name)))
            missing.Add(name);
    // If nothing is missing, there is no report and no dialog.
    if (missing.Count == 0) return;

    string missingCsv = string.Join(",", missing);
    FileLogger.Instance.LogError("Program", "CRITICAL DLLs missing: " + missingCsv);

    WaitVendorIdForEvent();
    // The report is sent before the dialog, which blocks until closed. Startup then continues with
    // the files still missing.
    ErrorReporter.ReportError("upgrade_broken",
        "missing: " + missingCsv,
        new Dictionary<string, string> { ["missing"] = missingCsv });

    MessageBoxW(IntPtr.Zero,
        "Похоже, последнее обновление Дед Proxy не завершилось корректно.\n\n" +
        "1. Перезагрузите компьютер — обычно файлы восстанавливаются автоматически.\n" +
        "2. Если не помогло — переустановите приложение с сайта.",
        "Дед Proxy — требуется перезагрузка", MB_ICONWARNING);
}

    /// <summary>
    /// Нативные библиотеки рядом с EXE (single-file сборка). При их отсутствии — отчёт и,
    /// в зависимости от места запуска, перезапуск установленной копии, сообщение о
    /// необходимости установки или предложение восстановить установку через msiexec.
    /// </summary>
    private static void CheckLooseNatives()
    {
        // This is the opposite condition to CheckCriticalDlls, so this check runs only when the
        // entry-assembly Location is empty.
        if (!string.IsNullOrEmpty(System.Reflection.Assembly.GetEntryAssembly()?.Location)) return;

        // InstalledCopyIsComplete checks the same three names in the install folder.
        var needed = new[] { "libSkiaSharp.dll", "libHarfBuzzSharp.dll", "av_libglesv2.dll" };
        var missing = new System.Collections.Generic.List<string>();
        foreach (var name in needed)
            if (!System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, name)))
                missing.Add(name);
        // bin\talriria.exe проверяется, только если каталог bin существует
        try
        {
            // Example: a base of C:\P\App\UI\ resolves to C:\P\App\bin\talriria.exe, because
            // GetFullPath collapses the "..".
            var binExe = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                AppContext.BaseDirectory, "..", "bin", "talriria.exe"));
            // A missing bin folder is not reported. Only an existing bin folder without its exe
            // adds an entry.
            if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(binExe)) && !System.IO.File.Exists(binExe))
                missing.Add("bin\\talriria.exe");
        }
        catch { }
        if (missing.Count == 0)
            return;

        var missingCsv = string.Join(",", missing);
        FileLogger.Instance.LogError("Program", "Loose native libraries missing: " + missingCsv);

        WaitVendorIdForEvent();

        var avNames = "";
        // Any failure reading the names leaves the report field empty.
        try { avNames = TalriRia.Services.SecurityEnvironment.AvNames ?? ""; } catch { }
        // Besides the label, this returns whether the app runs from the install folder and the
        // expected installed exe path.
        var launchDir = ClassifyLaunchDir(out var inInstallDir, out var installedExe);

        // Пропала хотя бы одна нативная dll (а не только bin\talriria.exe).
        bool managedAlive = missing.Exists(m => m.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));

        // If a .dll is missing and the app was launched outside the install folder, the action is
        // relaunch_installed when the installed copy is complete, otherwise not_installed. Every
        // other case, including a missing bin exe only, is repair. Example: run from Downloads
        // with libSkiaSharp.dll missing and a complete installed copy gives relaunch_installed.
        var action = "repair";
        if (managedAlive && !inInstallDir)
            action = InstalledCopyIsComplete(installedExe) ? "relaunch_installed" : "not_installed";

        // Every outcome is reported before anything is acted on, so the chosen action is recorded
        // even if the process exits next.
        ErrorReporter.ReportError("native_missing",
            "missing: " + missingCsv, new Dictionary<string, string>
            { ["missing"] = missingCsv, ["av"] = avNames,
              ["launch_dir"] = launchDir, ["native_action"] = action });

        // Запуск вне каталога установки при целой установленной копии — перезапускаем её.
        if (action == "relaunch_installed")
        {
            FileLogger.Instance.LogInfo("Program", "native_missing: started outside install dir (" + launchDir + ") — relaunching installed copy");
            try
            {
                // Started through the shell with the install folder as the working directory.
                // Disposing Sentry flushes queued events before Exit(0) ends this process without
                // building the UI.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installedExe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(installedExe),
                });
                try { _sentry?.Dispose(); } catch { }
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // If the start fails, the method falls through. The action is still
                // relaunch_installed, so the not_installed block is skipped and the repair path
                // below runs.
                FileLogger.Instance.LogError("Program", "native_missing: relaunch of installed copy failed", ex);
            }
        }

        // Запуск вне каталога установки, а установленной копии нет.
        if (action == "not_installed")
        {
            // After the user presses OK, the process exits with code 4 and no UI.
            MessageBoxW(IntPtr.Zero,
                "Дед Proxy запущен без установки: отдельный файл TalriRia.exe работать не будет.\n\n" +
                "Скачайте установщик с сайта download.example и установите приложение — потом запускайте " +
                "его ярлыком на рабочем столе или из меню «Пуск».",
                "Дед Proxy — нужна установка", MB_ICONWARNING);
            try { _sentry?.Dispose(); } catch { }
            Environment.Exit(4);
        }

        string? productCode = null;
        // Any exception from the lookup counts as not found.
        try { productCode = FindInstalledProductCode(); } catch { }
        FileLogger.Instance.LogInfo("Program", "native_missing: product code = '" + (productCode ?? "not found") + "'");

        // A missing code, or one that is not a GUID, shows the reinstall message and returns.
        // Startup then continues with the files still missing.
        if (string.IsNullOrEmpty(productCode) || !Guid.TryParse(productCode, out _))
        {
            MessageBoxW(IntPtr.Zero,
                "Повреждена установка Дед Proxy: не хватает файлов " + missingCsv + ".\n\n" +
                "Переустановите приложение с сайта.",
                "Дед Proxy — повреждена установка", MB_ICONWARNING);
            return;
        }

        var answer = MessageBoxW(IntPtr.Zero,
            "Повреждена установка Дед Proxy: не хватает файлов " + missingCsv + ".\n\n" +
            "Восстановить установку сейчас? Потребуется подтверждение прав администратора, " +
            "приложение перезапустится само.",
            "Дед Proxy — повреждена установка", MB_YESNO | MB_ICONWARNING);
        // Any answer other than Yes, including closing the dialog, returns and startup continues.
        if (answer != IDYES)
        {
            FileLogger.Instance.LogInfo("Program", "native_missing: user declined repair");
            return;
        }

        // Falls back to the exe name in the base folder when ProcessPath is null.
        var talriRiaExe = Environment.ProcessPath ?? System.IO.Path.Combine(AppContext.BaseDirectory, "TalriRia.exe");
        var logPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "talriria-repair.log");
        // /fp — переустановка файлов уже установленного продукта; после неё приложение
        // запускается снова через explorer.
        var args = $"/c msiexec /fp {productCode} /passive /norestart /l*v \"{logPath}\""
                 + $" & explorer.exe \"{talriRiaExe}\"";
        // cmd's "&" runs explorer once msiexec has returned, whatever its result, so the app
        // restarts after the repair. /fp reinstalls the product's files, /passive shows progress
        // only, /norestart suppresses reboots, and /l*v writes a verbose log.
        try
        {
            // The runas verb together with UseShellExecute asks for UAC elevation, so the msiexec
            // started from cmd also runs elevated.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            });
            FileLogger.Instance.LogInfo("Program", "native_missing: repair launched, exiting");
            ErrorReporter.ReportFailure("native_repair_launched", missingCsv);
            try { _sentry?.Dispose(); } catch { }
            // Exit code 3. The app comes back only through the explorer relaunch at the end of the
            // cmd line.
            Environment.Exit(3);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is ERROR_CANCELLED, which is raised when the user declines the UAC prompt. It
            // is only logged, and startup continues without a dialog.
            FileLogger.Instance.LogInfo("Program", "native_missing: UAC declined");
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("Program", "native_missing: repair launch failed", ex);
            // Any other launch failure shows this message, and startup then continues.
            MessageBoxW(IntPtr.Zero, "Не удалось запустить восстановление. Переустановите приложение с сайта.",
                "Дед Proxy — повреждена установка", MB_ICONWARNING);
        }
    }

    /// <summary>
    /// Written by the background vendor-id task and read in BeforeSend on the threads that send
    /// events. volatile makes the written id visible to those threads. An empty value means no user
    /// id is attached.
    /// </summary>
    private static volatile string _vendorIdForSentry = "";

    // Откуда запущено приложение: каталог установки или одна из типичных внешних папок.
    private static string ClassifyLaunchDir(out bool inInstallDir, out string installedExe)
    {
        // The expected install path under Program Files. It is used both for the classification
        // and as the relaunch target in CheckLooseNatives.
        installedExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                    "TalriRia", "UI", "TalriRia.exe");
        // Starts as true, so an exception yields "unknown" with inInstallDir true, which steers
        // CheckLooseNatives to repair.
        inInstallDir = true;
        try
        {
            // BaseDirectory ends with a separator, so it is trimmed to compare equal to the
            // GetDirectoryName output.
            var dir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
            var installDir = Path.GetDirectoryName(installedExe)!;
            // A sibling bin folder also counts as the install folder, even when the path is not
            // under Program Files.
            inInstallDir = string.Equals(dir, installDir, StringComparison.OrdinalIgnoreCase)
                        || Directory.Exists(Path.Combine(dir, "..", "bin"));
            if (inInstallDir) return "install_dir";

            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Prefix comparison after trimming the root's trailing backslash. A null or empty root
            // never matches.
            bool under(string? root) => !string.IsNullOrEmpty(root)
                && dir.StartsWith(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            // The checks run in order, so the first match wins. Example: ...\Downloads\Telegram
            // Desktop\ returns "telegram", not "downloads".
            if (dir.Contains("Telegram", StringComparison.OrdinalIgnoreCase)) return "telegram";
            if (under(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))) return "desktop";
            if (under(Path.Combine(profile, "Downloads"))) return "downloads";
            if (under(Path.GetTempPath())) return "temp";
            if (dir.Contains("OneDrive", StringComparison.OrdinalIgnoreCase)) return "onedrive";
            return "other";
        }
        catch { return "unknown"; }
    }

    // Установленная копия целая, если на месте EXE и нативные библиотеки рядом с ним.
    private static bool InstalledCopyIsComplete(string installedExe)
    {
        // Any exception counts as incomplete, which makes CheckLooseNatives choose not_installed.
        try
        {
            if (!File.Exists(installedExe)) return false;
            var root = Path.GetDirectoryName(installedExe)!;
            foreach (var n in new[] { "libSkiaSharp.dll", "libHarfBuzzSharp.dll", "av_libglesv2.dll" })
                if (!File.Exists(Path.Combine(root, n))) return false;
            return true;
        }
        catch { return false; }
    }

    // MsiEnumRelatedProductsW (msi.dll) по upgrade-коду инсталлятора.
    // Публичный API, без админских прав. Код говорит ровно об установке с этим UpgradeCode.
    private static string? FindInstalledProductCode()
    {
        // 39 characters fit a 38-character braced GUID plus the terminator. Index 0 asks for the
        // first related product. Any non-zero return, including "none found", gives null.
        var sb = new System.Text.StringBuilder(39);
        return MsiEnumRelatedProductsW("{A1B2C3D4-E5F6-4A5B-8C9D-0E1F2A3B4C5D}", 0, 0, sb) == 0
            ? sb.ToString() : null;
    }

    // ─────────────────────────────────────────────────────────────
    //  Registry URI Scheme Registration для dismiss://
    //  Браузер будет вызывать: dismiss://hash/value
    //  Мы регистрируем это в реестре чтобы Windows знал что делать
    // ─────────────────────────────────────────────────────────────

    private static void RegisterDismissUriScheme()
    {
        try
        {
            // Получаем путь к текущему исполняемому файлу
            string? appPath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(appPath))
            {
                TalriRia.Services.FileLogger.Instance.LogWarning("Program", "Could not determine application path for URI scheme registration");
                return;
            }

            TalriRia.Services.FileLogger.Instance.LogInfo("Program", "Registering dismiss:// scheme for: " + appPath);

            // Используем HKEY_LOCAL_MACHINE если есть права админа, иначе HKEY_CURRENT_USER
            string? registryPath = null;

            // HKLM is tried first. An UnauthorizedAccessException, or a null key, falls through to
            // HKCU. Other exceptions go to the outer catch and skip HKCU.
            try
            {
                // Пробуем HKEY_LOCAL_MACHINE (требует админ)
                Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
                registryPath = @"Software\Classes\dismiss";
                
                using (Microsoft.Win32.RegistryKey? dismissKey = localMachine.CreateSubKey(registryPath))
                {
                    if (dismissKey != null)
                    {
                        UpdateRegistryEntry(dismissKey, appPath);
                        TalriRia.Services.FileLogger.Instance.LogInfo("Program", "Registered in HKEY_LOCAL_MACHINE");
                        // The return keeps HKCU untouched once HKLM succeeded.
                        return;
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Нет админ прав, пробуем CurrentUser
                TalriRia.Services.FileLogger.Instance.LogWarning("Program", "No admin rights, using HKEY_CURRENT_USER");
            }

            // Используем HKEY_CURRENT_USER (не требует админ прав)
            Microsoft.Win32.RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser;
            registryPath = @"Software\Classes\dismiss";
            
            using (Microsoft.Win32.RegistryKey? dismissKey = currentUser.CreateSubKey(registryPath))
            {
                if (dismissKey != null)
                {
                    UpdateRegistryEntry(dismissKey, appPath);
                    TalriRia.Services.FileLogger.Instance.LogInfo("Program", "Registered in HKEY_CURRENT_USER");
                }
            }
        }
        catch (Exception ex)
        {
            TalriRia.Services.FileLogger.Instance.LogError("Program", "Failed to register URI scheme", ex);
        }
    }

    /// <summary>
    /// Every write here is unconditional, so each start overwrites the values with the current exe
    /// path.
    /// </summary>
    private static void UpdateRegistryEntry(Microsoft.Win32.RegistryKey key, string appPath)
    {
        // Устанавливаем default value - описание протокола
        key.SetValue("", "TalriRia Dismiss Protocol Handler", Microsoft.Win32.RegistryValueKind.String);

        // Указываем URL Protocol - это маркер для браузера
        key.SetValue("URL Protocol", "", Microsoft.Win32.RegistryValueKind.String);

        // EditFlags (для Windows 10+)
        key.SetValue("EditFlags", 0, Microsoft.Win32.RegistryValueKind.DWord);

        // Иконка
        using (Microsoft.Win32.RegistryKey? iconKey = key.CreateSubKey("DefaultIcon"))
        {
            // ",0" selects the first icon resource in the exe.
            iconKey.SetValue("", "\"" + appPath + "\",0", Microsoft.Win32.RegistryValueKind.String);
            TalriRia.Services.FileLogger.Instance.LogInfo("Program", "Registry DefaultIcon set");
        }

        // Команда запуска
        // %1 будет заменено на полный URI: dismiss://hash/value
        using (Microsoft.Win32.RegistryKey? cmdKey = key.CreateSubKey(@"shell\open\command"))
        {
            string cmdStr = "\"" + appPath + "\" \"%1\"";
            cmdKey.SetValue("", cmdStr, Microsoft.Win32.RegistryValueKind.String);
            TalriRia.Services.FileLogger.Instance.LogInfo("Program", "Registry command set: " + cmdStr);
        }

        // ddeexec - пустая DDE-команда
        using (Microsoft.Win32.RegistryKey? ddeKey = key.CreateSubKey(@"shell\open\ddeexec"))
        {
            // An empty default value under shell\open\ddeexec.
            ddeKey.SetValue("", "", Microsoft.Win32.RegistryValueKind.String);
            TalriRia.Services.FileLogger.Instance.LogInfo("Program", "Registry DDEEXEC configured");
        }
    }

    private static System.IDisposable? InitSentry()
    {
        // enabled is fixed at true, so the method returns null only through its catch.
        var enabled = true;
        var env      = "production";
        if (!enabled) return null;

        try
        {
            // The full four-part version goes into the release name, unlike the three-part version
            // stored by ReportVersionTransition.
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            var disp = SentrySdk.Init(o =>
            {
                o.Dsn = SentryDsn;
                o.Release = $"talriria@{ver}";
                o.Environment = env;
                // Без трекинга сессий и трейсов; очередь событий — в AppData.
                o.AutoSessionTracking = false;
                // Global mode shares one scope across all threads, so the vendor_id tag set by the
                // background task applies to events from any thread.
                o.IsGlobalModeEnabled = true;
                o.TracesSampleRate = 0.0;
                // SendDefaultPii — pii=off.
                o.SendDefaultPii = false;
                o.CaptureFailedRequests = false;
                o.MaxBreadcrumbs = 50;
                // Events are cached on disk under LocalAppData before they are sent.
                o.CacheDirectoryPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalriRia", "SentryCache");

                // Runs for each event before it is sent. Returning the event, rather than null,
                // means nothing is dropped.
                o.SetBeforeSend(ev =>
                {
                    // Обезличивание: без имени машины и списка модулей, пользователь — только vendor_id.
                    ev.ServerName = null;
                    // The user object is replaced as a whole, so only the id survives. It stays
                    // empty until the background task stores a vendor id.
                    ev.User = !string.IsNullOrEmpty(_vendorIdForSentry)
                        ? new Sentry.SentryUser { Id = _vendorIdForSentry }
                        : new Sentry.SentryUser();
                    try { ev.Modules.Clear(); } catch { }
                    return ev;
                });
            });
            // The static tags are set straight after Init, so they apply to every later event,
            // including the startup diagnostic below.
            ApplyStaticDiagnostics();
            // Отмечаем открытие приложения в журнале поддержки.
            try { TalriRia.Services.SupportLogService.Instance.Log("app_open"); } catch { }
            // vendor_id считается в фоне, чтобы не задерживать запуск, и добавляется тегом в scope.
            _vendorIdTask = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Runs on the thread pool. An empty id leaves both the tag and the event user
                    // unset.
                    var vid = HardwareIdService.Instance.GetVendorId();
                    if (string.IsNullOrEmpty(vid)) return;
                    _vendorIdForSentry = vid;
                    SentrySdk.ConfigureScope(scope => scope.SetTag("vendor_id", vid));
                }
                catch { }
            });

            try
            {
                var ver2 = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
                // Sent right after the vendor-id task starts, so this event may go out without
                // vendor_id.
                ErrorReporter.Diag("app_startup", "TalriRia v" + ver2 + " запущен",
                    new Dictionary<string, string> { ["version"] = ver2, ["adapters"] = ErrorReporter.DescribeNetworkAdapters() }, false);
            }
            catch { }

            return disp;
        }
        catch { return null; }
    }

    // Статические теги окружения для всех событий Sentry.
    private static void ApplyStaticDiagnostics()
    {
        try
        {
            // Each value is read inside its own try with "unknown" as the default, so one failure
            // does not drop the other tags.
            var winBuild = "unknown";
            try
            {
                var osv = System.Environment.OSVersion;
                // Only the build number is kept, for example "22631".
                winBuild = osv.Version.Build.ToString();
            }
            catch { }

            var elevated = "unknown";
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                var pr = new System.Security.Principal.WindowsPrincipal(id);
                // Under UAC, IsInRole(Administrator) is true only for an elevated token, so the
                // tag is "1" for elevated processes and "0" otherwise.
                elevated = pr.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator) ? "1" : "0";
            }
            catch { }

            var sytaroPresent   = "unknown";
            var arch            = "unknown";
            var sytaroError     = "";
            var sytaroDetail    = "";
            try { sytaroPresent = TalriRia.Services.Security.SytaRo.NativeReady ? "1" : "0"; } catch { }
            try { arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } catch { }
            // Причина, по которой NativeReady = false.
            try { sytaroError = TalriRia.Services.Security.SytaRo.NativeProbeError ?? ""; } catch { }
            try { sytaroDetail = TalriRia.Services.Security.SytaRo.NativeProbeDetail ?? ""; } catch { }

            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("win_build", winBuild);
                scope.SetTag("is_elevated", elevated);
                scope.SetTag("sytaro_present", sytaroPresent);
                scope.SetTag("arch", arch);
                // The two optional tags are set only when they have a value, so events do not
                // carry empty sytaro_* tags.
                if (!string.IsNullOrEmpty(sytaroError))  scope.SetTag("sytaro_error",  sytaroError);
                if (!string.IsNullOrEmpty(sytaroDetail)) scope.SetTag("sytaro_detail", sytaroDetail);
            });
        }
        catch { }
    }

    /// <summary>
    /// Default Win32 platform options, applied through With in BuildAvaloniaApp.
    /// </summary>
    private static Avalonia.Win32PlatformOptions Win32Options() => new();

    /// <summary>
    /// Main calls this to start the UI: it picks the platform automatically, applies the Win32
    /// options, adds the Inter font and sends Avalonia's logs to Trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(Win32Options())
            .WithInterFont()
            .LogToTrace();
}
