using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Avalonia;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using TalriRia.Services;
using TalriRia.Services.Security;
using System.Linq;
using Sentry;

namespace TalriRia;

/// <summary>
/// TalriRia UI Entry Point with Single Instance Protection
/// </summary>
sealed class Program
{
    // Mutex for single instance protection
    private static System.Threading.Mutex? _mutex;
    
    // Named Pipe service for single instance
    private static SingleInstanceService? _singleInstanceService;
    
    // Mutex name for single instance
    private const string MutexName = @"Global\TalriRia_UI_SingleInstance_Mutex";

    private const string SentryDsn = "<SENTRY_DSN>";
    private const bool ForceSentryInDebug = false;
    private static IDisposable? _sentry;
    private static Task? _vendorIdTask;
    private static volatile string _vendorIdForSentry = "";
    
    public static bool StartMinimized { get; private set; } = false;
    
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    // msi.dll не входит в Microsoft.Windows.SDK.NET.Ref — объявляем вручную.
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiEnumRelatedProductsW(string lpUpgradeCode, uint dwReserved, uint iProductIndex, StringBuilder lpProductBuf);
    private const uint MB_ICONWARNING = 0x00000030;
    private const uint MB_YESNO = 0x00000004;
    private const int IDYES = 6;

    private static System.Threading.Tasks.Task? _appStartupDiagTask;
    private const int FastPathOwnerWatchMs = 1700;

    private static readonly string[] PreloadAssemblies = new[]
    {
        "Avalonia.Base", "Avalonia.Controls", "System.ObjectModel", "Avalonia.Win32",
        "CommunityToolkit.Mvvm", "MicroCom.Runtime", "WinRT.Runtime", "System.IO.Pipelines",
        "Avalonia.Desktop", "Avalonia.Skia", "Avalonia.OpenGL", "SkiaSharp",
        "Avalonia.Fonts.Inter", "System.ComponentModel", "Avalonia.Vulkan", "Avalonia.MicroCom",
        "netstandard",
        // Markup / Styles / Dialogs — settings window
        "Avalonia.Markup.Xaml", "Avalonia.Markup", "System.ComponentModel.TypeConverter",
        "Avalonia.Themes.Fluent", "Avalonia.Dialogs",
        // Text shaping (Inter font) + collections runtime
        "HarfBuzzSharp", "System.Collections.Specialized"
    };

    private static void StartAssemblyPreload()
    {
        try
        {
            var t = new Thread(() =>
            {
                foreach (var n in PreloadAssemblies)
                {
                    try { System.Reflection.Assembly.Load(n); } catch { }
                }
            }) { IsBackground = true, Name = "startup-preload" };
            t.Start();
        }
        catch { }
    }
    
    [STAThread]
    public static void Main(string[] args)
    {
        if (TryFastActivateExistingInstance(args)) return;

        // Прогреваем нативный слой до того, как кто-то спросит NativeReady.
        // Выполняем в background задаче — она не блокирует Main.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try { _ = SytaRo.NativeReady; } catch { }
        });

        TalriRia.Services.AppSettingsService.ProbeFreshInstall();
        TalriRia.ViewModels.MainViewModel.StartTesterJournal();
        Console.OutputEncoding = Encoding.UTF8;
        Console.InputEncoding = Encoding.UTF8;
        _sentry = InitSentry();
        
        // Запускаем фоновый preload managed-сборок ДО любой работы с файлами/рендером.
        StartAssemblyPreload();
        
        FileLogger.Instance.LogInfo("Program", "TalriRia UI starting...");
                FileLogger.Instance.LogInfo("Program", $"Received {args.Length} arguments");

        for (var i = 0; i < args.Length; i++)
        {
            FileLogger.Instance.LogInfo("Program", $"args[{i}] = '{args[i]}'");
        }

        // Check for minimized flag (no cmd.exe intermediary!)
        StartMinimized = args.Any(arg => 
            arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase) || 
            arg.Equals("/minimized", StringComparison.OrdinalIgnoreCase));
        
        if (StartMinimized)
        {
            FileLogger.Instance.LogInfo("Program", "🚀 Starting minimized (Windows autostart mode)");
        }

        var registryTask = System.Threading.Tasks.Task.Run(() =>
        {
            try { RegisterDismissUriScheme(); }
            catch (Exception ex) { FileLogger.Instance.LogWarning("Program", $"Failed to register dismiss:// URI scheme: {ex.Message}"); }
            try { EnsureAutostartRegistration(); }
            catch (Exception ex) { FileLogger.Instance.LogWarning("Program", $"Failed to register autostart: {ex.Message}"); }
        });

        // Прошлый установщик завершился — разбираем его exit code.
        try { ReportPendingUpdateResult(); } catch { }

        try { CheckCriticalDlls(); } catch { }
        try { CheckLooseNatives(); } catch { }

        try { ReportVersionTransition(); } catch { }

        // Check for dismiss quick action BEFORE pipe check (Named Pipes can't transfer quick actions efficiently)
        string? dismissUri = ParseDismissUri(args);
        
        // Check SINGLE INSTANCE using Mutex FIRST (most reliable)
        // This is MANDATORY - no exceptions even in debug!
        if (!CheckSingleInstance())
        {
            // ANOTHER INSTANCE IS ALREADY RUNNING!
            ActivateExistingInstance(dismissUri);
            
            try { registryTask.Wait(3000); } catch { }
            try { _appStartupDiagTask?.Wait(1500); } catch { }
            FileLogger.Instance.LogInfo("Program", "Exiting duplicate instance");
            return; // Exit - другое приложение уже запущено
        }

        FileLogger.Instance.LogInfo("Program", "First instance acquired, starting application");

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
            return;
        }
        catch (Exception ex)
        {
            // Last-resort автоотчёт о необработанном падении до выхода — иначе Sentry бы это потерял.
            try { SentrySdk.CaptureException(ex); SentrySdk.Flush(System.TimeSpan.FromSeconds(3)); } catch { }
            FileLogger.Instance.LogError("Program", "Fatal error in Main", ex);

            throw;
        }
        finally
        {
            // Cleanup
            _singleInstanceService?.Dispose();
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            FileLogger.Instance.LogInfo("Program", "TalriRia UI exiting");
        }
    }
    
    /// <summary>
    /// Parse dismiss:// URI from arguments
    /// Windows passes URI as first argument when launching via protocol handler
    /// </summary>
    private static string? ParseDismissUri(string[] args)
    {
        if (args.Length == 0)
            return null;
        
        var arg = args[0];
        if (arg.StartsWith("dismiss://", StringComparison.OrdinalIgnoreCase) ||
            arg.StartsWith("dismiss:", StringComparison.OrdinalIgnoreCase))
        {
            FileLogger.Instance.LogInfo("Program", $"Dismiss URI detected: {arg}");
            return arg;
        }
        
        return null;
    }
    
    /// <summary>
    /// Activate existing instance and optionally request dismiss
    /// </summary>
    private static void ActivateExistingInstance(string? dismissUri)
    {
        FileLogger.Instance.LogInfo("Program", "Another instance detected");
        
        // If dismiss URI is provided, send it to existing instance
        if (!string.IsNullOrEmpty(dismissUri))
        {
            FileLogger.Instance.LogInfo("Program", $"Requesting dismiss in existing instance with URI: {dismissUri}");
            
            // Синхронно (Task.Run + Wait): важно, чтобы dismiss точно ушёл
            // в существующий instance, даже если наш процесс вот-вот завершится.
            Task.Run(async () =>
            {
                // Try to send dismiss request via Named Pipe
                _singleInstanceService = new SingleInstanceService();
                if (await _singleInstanceService.RequestDismiss(dismissUri))
                {
                    FileLogger.Instance.LogInfo("Program", "Dismiss request sent successfully");
                }
                else
                {
                    FileLogger.Instance.LogWarning("Program", "Failed to send dismiss request");
                    // Fallback to window activation
                    BringExistingInstanceToFront();
                }
            }).Wait();
        }
        else
        {
            // No dismiss URI - just activate existing window
            FileLogger.Instance.LogInfo("Program", "Requesting activation of existing instance");
            
            Task.Run(async () =>
            {
                // Try Named Pipe activation first
                _singleInstanceService = new SingleInstanceService();
                if (await _singleInstanceService.RequestActivation())
                {
                    FileLogger.Instance.LogInfo("Program", "Existing instance activated successfully");
                }
                else
                {
                    FileLogger.Instance.LogWarning("Program", "Failed to activate existing instance, trying P/Invoke");
                    // Fallback to P/Invoke
                    BringExistingInstanceToFront();
                }
            }).Wait();
        }
    }

    /// <summary>
    /// Fast path для вторичного запуска: если та же версия уже запускалась и владелец mutex жив,
    /// активируем его и завершаемся. Иначе — обычный Main.
    /// </summary>
    private static bool TryFastActivateExistingInstance(string[] args)
    {
        try
        {
            if (File.Exists(Path.Combine(Path.GetTempPath(), "talriria-update-exit.txt")))
                return false;
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
            var verPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TalriRia", "last_run_ver.txt");
            if (!File.Exists(verPath) || File.ReadAllText(verPath).Trim() != ver)
                return false;

            if (!Mutex.TryOpenExisting(MutexName, out var existing))
                return false;

            using (existing)
            {
                bool owned;
                try { owned = existing.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (owned) { try { existing.ReleaseMutex(); } catch { } return false; }

                ActivateExistingInstance(ParseDismissUri(args));
                bool acquired;
                try { acquired = existing.WaitOne(FastPathOwnerWatchMs); }
                catch (AbandonedMutexException) { acquired = true; }
                if (acquired) { try { existing.ReleaseMutex(); } catch { } try { _singleInstanceService?.Dispose(); } catch { } _singleInstanceService = null; return false; }
            }
            return true;
        }
        catch { return false; } // любая ошибка — обычный Main
    }

        /// <summary>
    /// Check single instance using Named Mutex
    /// </summary>
    /// <returns>True if this is the first instance</returns>
    private static bool CheckSingleInstance()
    {
        try
        {
            // Try to acquire existing mutex (if another instance owns it)
            // If mutex doesn't exist, we create it in this process
            bool createdNew;
            try
            {
                _mutex = new Mutex(true, MutexName, out createdNew);
            }
            catch (AbandonedMutexException)
            {
                // Previous process crashed while holding the mutex; acquire it ourselves.
                FileLogger.Instance.LogWarning("Program", "Acquired abandoned mutex (previous instance crashed/shutdown)");
                createdNew = true;
            }
            
            // Если createdNew == false, мьютекс уже существует — проверяем, жив ли его владелец.
            if (!createdNew)
            {
                // Пробуем захватить мьютекс с таймаутом 0 (не ждем, сразу проверяем)
                // Если другой процесс жив, WaitOne вернет false
                try
                {
                    if (!_mutex.WaitOne(0))
                    {
                        FileLogger.Instance.LogInfo("Program", "Mutex is owned by another running instance");
                        return false;
                    }
                    FileLogger.Instance.LogInfo("Program", "Acquired existing mutex");
                }
                catch (AbandonedMutexException)
                {
                    // Мьютекс был брошен предыдущим процессом. Просто продолжаем работу.
                    FileLogger.Instance.LogWarning("Program", "Acquired abandoned mutex via WaitOne (previous instance crashed)");
                }
            }
            else
            {
                FileLogger.Instance.LogInfo("Program", "Mutex created successfully - we are the first instance");
            }
            
            _singleInstanceService = new SingleInstanceService();
            if (!_singleInstanceService.TryAcquireSingleInstance().Result)
            {
                FileLogger.Instance.LogWarning("Program", "Failed to acquire Named Pipe, but Mutex is ours");
            }
            // Сохраняем ссылку для использования в MainWindow
            App.SingleInstance = _singleInstanceService;
            
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("Program", "Error checking single instance", ex);
            return true;
        }
    }
    
    /// <summary>
    /// Bring existing TalriRia window to front using P/Invoke
    /// </summary>
    private static void BringExistingInstanceToFront()
    {
        try
        {
            var hWnd = FindWindow(null, "Дед Proxy");
            if (hWnd == IntPtr.Zero)
            {
                // Try English title
                hWnd = FindWindow(null, "TalriRia");
            }
            
            if (hWnd != IntPtr.Zero)
            {
                FileLogger.Instance.LogInfo("Program", $"Found existing window with HWND: {hWnd}");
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

    private static void EnsureAutostartRegistration()
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        if (string.IsNullOrEmpty(exePath))
            return;
        var entry = $"\"{exePath}\" --minimized";
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        if (key is null)
            return;
        if (string.Equals(key.GetValue("TalriRia") as string, entry, StringComparison.OrdinalIgnoreCase))
            return;
        key.SetValue("TalriRia", entry, RegistryValueKind.String);
        FileLogger.Instance.LogInfo("Program", $"Autostart registered: {entry}");
    }

    /// <summary>
    /// Ждём VendorId для Sentry (user.id) не дольше 5 секунд.
    /// </summary>
    private static void WaitVendorIdForEvent()
    {
        try { _vendorIdTask?.Wait(5000); } catch { }
    }

    /// <summary>
    /// In-app обновление сохраняет exit-код msiexec во временный файл маркера. При следующем запуске
    /// читаем результат: успех / понятное сообщение об ошибке / отмену.
    /// </summary>
    private static void ReportPendingUpdateResult()
    {
        var marker = Path.Combine(Path.GetTempPath(), "talriria-update-exit.txt");
        if (!File.Exists(marker))
            return;
        string raw;
        try { raw = File.ReadAllText(marker).Trim(); } finally { try { File.Delete(marker); } catch { } }
        if (!int.TryParse(raw, out var code))
            return;
        FileLogger.Instance.LogInfo("Program", $"Last in-app update msiexec exit code: {code}");
        WaitVendorIdForEvent();
        if (code == 0 || code == 3010) ClearUpdateCache();
        if (code == 0)
        {
            ErrorReporter.Info("inapp_update_result", "exit=0");
            return;
        }
        if (code == 1602)
        {
            ErrorReporter.Info("inapp_update_result", "exit=1602 (cancelled)");
            return;
        }
        ErrorReporter.ReportFailure("inapp_update_result", $"exit={code}",
            new() { ["code"] = code.ToString(), ["log"] = "%TEMP%\\talriria-update.log" });
        string msg = code switch
        {
            1618 => "Обновление не установилось: в этот момент шла другая установка Windows.\nДождитесь её окончания и нажмите «Обновить» ещё раз.",
            1619 or 1620 =>
                "Обновление не установилось: файл установщика повреждён.\nНажмите «Обновить» ещё раз — файл скачается заново.",
            3010 => "Обновление Дед Proxy установлено, но части файлов нужна перезагрузка компьютера.\nПожалуйста, перезагрузите ПК — иначе приложение может работать нестабильно.",
            _ => $"Обновление не установилось (код {code}).\nПопробуйте ещё раз или скачайте установщик с сайта."
        };
        MessageBoxW(IntPtr.Zero, msg, "Дед Proxy — обновление", MB_ICONWARNING);
    }

    /// <summary>
    /// Чистит кэш скачанных msi после успешной установки.
    /// </summary>
    private static void ClearUpdateCache()
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "TalriRia", "Updates");
            if (!Directory.Exists(dir))
                return;
            foreach (var f in Directory.EnumerateFiles(dir, "*.msi"))
            {
                try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    // Версия (major.minor.build) этого бинаря сравнивается с маркером последнего запуска.
    private static void ReportVersionTransition()
    {
        var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TalriRia", "last_run_ver.txt");
        string last = "";
        try { if (File.Exists(path)) last = File.ReadAllText(path).Trim(); } catch { }
        if (last == current)
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, current);
        }
        catch { return; }
        if (string.IsNullOrEmpty(last))
            return; // первый запуск — не переход
        WaitVendorIdForEvent();
        ErrorReporter.Info("app_updated", $"{last}->{current}",
            new() { ["from_ver"] = last, ["to_ver"] = current });
        try { SupportLogService.Instance.Log("app_update", $"{last}->{current}"); } catch { }
    }

    /// <summary>
    /// Проверка целостности установки: критические DLL должны лежать рядом с приложением.
    /// </summary>
    private static void CheckCriticalDlls()
    {
        // The list is the Windows install's (WinRT, Avalonia.Win32): elsewhere it can only raise a false alarm.
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(System.Reflection.Assembly.GetEntryAssembly()?.Location))
            return;
        string[] required =
        {
            "WinRT.Runtime.dll", "SkiaSharp.dll", "HarfBuzzSharp.dll",
            "Avalonia.Win32.dll", "Avalonia.Controls.dll", "Avalonia.OpenGL.dll"
        };
        var missing = new List<string>();
        foreach (string dll in required)
        {
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, dll)))
                missing.Add(dll);
        }
        if (missing.Count == 0)
            return;
        var names = string.Join(",", missing);
        FileLogger.Instance.LogError("Program", $"CRITICAL DLLs missing: {names}");
        // Event first (the dialog below may block for minutes if the user ignores the machine).
        WaitVendorIdForEvent();
        ErrorReporter.ReportError("upgrade_broken", $"missing: {names}", new() { ["missing"] = names });
        MessageBoxW(IntPtr.Zero, "Похоже, последнее обновление Дед Proxy не завершилось корректно.\n\n" +
            "1. Перезагрузите компьютер — обычно файлы восстанавливаются автоматически.\n" +
            "2. Если не помогло — переустановите приложение с сайта.",
            "Дед Proxy — требуется перезагрузка", MB_ICONWARNING);
        return;
    }

    // ===== Авто-восстановление установки (native_missing) =====
    private static void CheckLooseNatives()
    {
        if (!string.IsNullOrEmpty(System.Reflection.Assembly.GetEntryAssembly()?.Location))
            return;

        string[] nativeLibraries = { "libSkiaSharp.dll", "libHarfBuzzSharp.dll", "av_libglesv2.dll" };
        var missingFiles = new List<string>();
        foreach (string dll in nativeLibraries)
        {
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, dll)))
                missingFiles.Add(dll);
        }
        // Есть папка bin рядом, но нет бинарника движка.
        try
        {
            var pubPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "bin", "talriria.exe"));
            if (Directory.Exists(Path.GetDirectoryName(pubPath)) && !File.Exists(pubPath))
                missingFiles.Add("bin\\talriria.exe");
        }
        catch { }
        if (missingFiles.Count == 0)
            return;
        string missing = string.Join(",", missingFiles);
        FileLogger.Instance.LogError("Program", $"Loose native libraries missing: {missing}");
        // Сначала событие, потом диалог.
        WaitVendorIdForEvent();
        string av = "";
        try { av = SecurityEnvironment.AvNames ?? ""; } catch { }
        string launchDir = ClassifyLaunchDir(out bool inInstallDir, out string installedExe);
        bool dllMissing = missingFiles.Exists(m => m.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
        string action = "repair";
        if (dllMissing && !inInstallDir)
        {
            action = InstalledCopyIsComplete(installedExe) ? "relaunch_installed" : "not_installed";
        }
        ErrorReporter.ReportError("native_missing", $"missing: {missing}",
            new() { ["missing"] = missing, ["av"] = av, ["launch_dir"] = launchDir, ["native_action"] = action });

        if (action == "relaunch_installed")
        {
            FileLogger.Instance.LogInfo("Program", $"native_missing: started outside install dir ({launchDir}) — relaunching installed copy");
            try
            {
                Process.Start(new ProcessStartInfo(installedExe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installedExe) });
                try { _appStartupDiagTask?.Wait(1500); } catch { }
                try { _sentry?.Dispose(); } catch { }
                Environment.Exit(0);
                return;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("Program", "native_missing: relaunch of installed copy failed", ex);
            }
        }

        if (action == "not_installed")
        {
            MessageBoxW(IntPtr.Zero,
                "Дед Proxy запущен без установки: отдельный файл TalriRia.exe работать не будет.\n\n" +
                "Скачайте установщик с сайта vendor-downloads.example и установите приложение — потом запускайте его ярлыком на рабочем столе или из меню «Пуск».",
                "Дед Proxy — нужна установка", MB_ICONWARNING);
            try { _sentry?.Dispose(); } catch { }
            Environment.Exit(4);
            return;
        }

        // ProductCode установленного пакета по UpgradeCode — стандартный MSI repair.
        string? productCode = null;
        try { productCode = FindInstalledProductCode(); } catch { }
        FileLogger.Instance.LogInfo("Program", $"native_missing: product code = '{productCode ?? "not found"}'");
        if (string.IsNullOrEmpty(productCode))
        {
            MessageBoxW(IntPtr.Zero,
                $"Повреждена установка Дед Proxy: не хватает файлов {missing}.\n\n" +
                "Переустановите приложение с сайта.",
                "Дед Proxy — повреждена установка", MB_ICONWARNING);
            return;
        }

        int retry = MessageBoxW(IntPtr.Zero,
            $"Повреждена установка Дед Proxy: не хватает файлов {missing}.\n\n" +
            "Восстановить установку сейчас? Потребуется подтверждение прав администратора, приложение перезапустится само.",
            "Дед Proxy — повреждена установка", MB_YESNO | MB_ICONWARNING);
        if (retry != IDYES)
        {
            FileLogger.Instance.LogInfo("Program", "native_missing: user declined repair");
            return;
        }

        // После repair приложение запускается заново.
        string exePath = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "TalriRia.exe");
        string repairLog = Path.Combine(Path.GetTempPath(), "talriria-repair.log");
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c msiexec /fp {productCode} /passive /norestart /l*v \"{repairLog}\"" +
                            $" & explorer.exe \"{exePath}\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            FileLogger.Instance.LogInfo("Program", "native_missing: repair launched, exiting");
            ErrorReporter.ReportFailure("native_repair_launched", $"{missing}");
            try { _sentry?.Dispose(); } catch { }
            Environment.Exit(3);
        }
        catch (System.ComponentModel.Win32Exception uac) when (uac.NativeErrorCode == 1223)
        {
            FileLogger.Instance.LogInfo("Program", "native_missing: UAC declined");
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("Program", "native_missing: repair launch failed", ex);
            MessageBoxW(IntPtr.Zero,
                "Не удалось запустить восстановление. Переустановите приложение с сайта.",
                "Дед Proxy — повреждена установка", MB_ICONWARNING);
        }
    }

    /// <summary>Куда сейчас привели запуск: если не в installedExe-папку, классируем источник.</summary>
    private static string ClassifyLaunchDir(out bool inInstallDir, out string installedExe)
    {
        installedExe = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TalriRia", "UI", "TalriRia.exe");
        inInstallDir = true;
        try
        {
            string dir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
            string installedDir = Path.GetDirectoryName(installedExe)!;
            inInstallDir = string.Equals(dir, installedDir, StringComparison.OrdinalIgnoreCase)
                           || Directory.Exists(Path.Combine(dir, "..", "bin"));
            if (inInstallDir)
                return "install_dir";
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (dir.IndexOf("Telegram", StringComparison.OrdinalIgnoreCase) >= 0)
                return "telegram";
            if (InRoot(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), dir))
                return "desktop";
            if (InRoot(Path.Combine(profile, "Downloads"), dir))
                return "downloads";
            if (InRoot(Path.GetTempPath(), dir))
                return "temp";
            if (dir.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0)
                return "onedrive";
            return "other";
        }
        catch
        {
            return "unknown";
        }

        static bool InRoot(string root, string path) =>
            !string.IsNullOrEmpty(root) && path.StartsWith(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Installed copy exists and has all native libraries next to it.</summary>
    private static bool InstalledCopyIsComplete(string installedExe)
    {
        try
        {
            if (!File.Exists(installedExe))
                return false;
            string dir = Path.GetDirectoryName(installedExe)!;
            foreach (string dll in new[] { "libSkiaSharp.dll", "libHarfBuzzSharp.dll", "av_libglesv2.dll" })
            {
                if (!File.Exists(Path.Combine(dir, dll)))
                    return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>ProductCode установленного пакета через фиксированный UpgradeCode — стандартный API MSI.</summary>
    private static string? FindInstalledProductCode()
    {
        var sb = new StringBuilder(39);
        if (MsiEnumRelatedProductsW("{A1B2C3D4-E5F6-4A5B-8C9D-0E1F2A3B4C5D}", 0, 0, sb) != 0)
            return null;
        return sb.ToString();
    }

    /// <summary>
    /// Register dismiss:// URI scheme for Quick Dismiss notifications
    /// </summary>
private static void RegisterDismissUriScheme()
    {
        try
        {
            // Get current application executable path
            var appPath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (string.IsNullOrEmpty(appPath))
            {
                FileLogger.Instance.LogWarning("Program", "Could not determine application path for URI scheme registration");
                return;
            }
            
            FileLogger.Instance.LogInfo("Program", $"Registering dismiss:// scheme for: {appPath}");
            
            // Try HKEY_LOCAL_MACHINE first (requires admin)
            string hklmPath = @"Software\Classes\dismiss";
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(hklmPath);
                if (key != null)
                {
                    UpdateRegistryEntry(key, appPath);
                    FileLogger.Instance.LogInfo("Program", "Registered in HKEY_LOCAL_MACHINE");
                    return;
                }
            }
            catch (UnauthorizedAccessException)
            {
                FileLogger.Instance.LogWarning("Program", "No admin rights, using HKEY_CURRENT_USER");
            }
            
            // Fallback to HKEY_CURRENT_USER (user-specific, no admin needed)
            string hkcuPath = @"Software\Classes\dismiss";
            using var keyUser = Registry.CurrentUser.CreateSubKey(hkcuPath);
            if (keyUser != null)
            {
                UpdateRegistryEntry(keyUser, appPath);
                FileLogger.Instance.LogInfo("Program", "Registered in HKEY_CURRENT_USER");
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("Program", "Failed to register URI scheme", ex);
        }
    }
    
    /// <summary>
    /// Update registry entry for dismiss:// URI scheme
    /// </summary>
    private static void UpdateRegistryEntry(RegistryKey key, string appPath)
    {
        key.SetValue("", "TalriRia Dismiss Protocol Handler", RegistryValueKind.String);
        key.SetValue("URL Protocol", "", RegistryValueKind.String);
        key.SetValue("EditFlags", 0, RegistryValueKind.DWord);
        
        using (var iconKey = key.CreateSubKey("DefaultIcon"))
        {
            iconKey.SetValue("", $"\"{appPath}\",0", RegistryValueKind.String);
            FileLogger.Instance.LogInfo("Program", "Registry DefaultIcon set");
        }
        
        using (var commandKey = key.CreateSubKey(@"shell\open\command"))
        {
            // Pass the URI directly to the application
            var command = $"\"{appPath}\" \"%1\"";
            commandKey.SetValue("", command, RegistryValueKind.String);
            FileLogger.Instance.LogInfo("Program", $"Registry command set: {command}");
        }
        
        using (var ddeKey = key.CreateSubKey(@"shell\open\ddeexec"))
        {
            ddeKey.SetValue("", "", RegistryValueKind.String);
            FileLogger.Instance.LogInfo("Program", "Registry DDEEXEC configured");
        }
    }

    internal static IDisposable? InitSentry()
    {
        // A run can point Sentry elsewhere (e.g. the backend stand-in): env TALRIRIA_SENTRY_DSN.
        var dsn = Environment.GetEnvironmentVariable("TALRIRIA_SENTRY_DSN") is { Length: > 0 } set ? set.Trim() : SentryDsn;
        if (string.IsNullOrWhiteSpace(dsn))
            return null;

#if DEBUG
        if (!ForceSentryInDebug && dsn == SentryDsn)
            return null;
#endif

        var env = "production";
        try
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            var disposable = SentrySdk.Init(o =>
            {
                o.Dsn = dsn;
                o.Release = $"talriria@{ver}";
                o.Environment = env;
                o.AutoSessionTracking = false;   // Дед Proxy — трей-приложение; сессии здесь не нужны —
                                                // только точечные события ошибок/отчётов.

                o.IsGlobalModeEnabled = true;
                o.TracesSampleRate = 0.0;        // perf transactions off; events still go through
                o.SendDefaultPii = false;
                o.CaptureFailedRequests = false;
                o.MaxBreadcrumbs = 50;
                o.AttachStacktrace = false;
                o.InitCacheFlushTimeout = TimeSpan.Zero;
                o.CacheDirectoryPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                    "TalriRia", "SentryCache");

                // Список загруженных сборок (Modules) не отправляем — чистим вручную.
                o.SetBeforeSend(e =>
                {
                    e.ServerName = null;
                    e.User = !string.IsNullOrEmpty(_vendorIdForSentry) ? new SentryUser { Id = _vendorIdForSentry } : new SentryUser();
                    try { e.Modules.Clear(); } catch { }
                    return e;
                });
            });

            ApplyStaticDiagnostics();
            try { SupportLogService.Instance.Log("app_open"); } catch { }
            // VendorId получаем в фоне, чтобы не задерживать запуск.
            _vendorIdTask = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    string vid = HardwareIdService.Instance.GetVendorId();
                    if (string.IsNullOrEmpty(vid))
                        return;
                    _vendorIdForSentry = vid;
                    SentrySdk.ConfigureScope(scope => scope.SetTag("vendor_id", vid));
                }
                catch { }
            });
            // Один диагностический дамп запуска: версия + сетевые адаптеры.
            _appStartupDiagTask = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    string v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
                    ErrorReporter.Diag("app_startup", $"TalriRia v{v} запущен",
                        new Dictionary<string, string> { ["version"] = v, ["adapters"] = ErrorReporter.DescribeNetworkAdapters() });
                }
                catch { }
            });
            return disposable;
        }
        catch
        {
            return null; // telemetry is best-effort; never block startup
        }
    }

    /// <summary>
    /// Static platform / sytaro / arch facets on the scope so Sentry auto-tags every event.
    /// </summary>
    private static void ApplyStaticDiagnostics()
    {
        try
        {
            string winBuild = "unknown";
            try { winBuild = Environment.OSVersion.Version.Build.ToString(); } catch { }
            string elevated = "unknown";
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                var p = new System.Security.Principal.WindowsPrincipal(id);
                elevated = p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator) ? "1" : "0";
            }
            catch { }
            string sytaroPresent = "unknown", arch = "unknown", sytaroError = "", sytaroDetail = "";
            try { sytaroPresent = SytaRo.NativeReady ? "1" : "0"; } catch { }
            try { arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } catch { }
            try { sytaroError = SytaRo.NativeProbeError ?? ""; } catch { }
            try { sytaroDetail = SytaRo.NativeProbeDetail ?? ""; } catch { }
            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("win_build", winBuild);
                scope.SetTag("is_elevated", elevated);
                scope.SetTag("sytaro_present", sytaroPresent);
                scope.SetTag("arch", arch);
                if (!string.IsNullOrEmpty(sytaroError)) scope.SetTag("sytaro_error", sytaroError);
                if (!string.IsNullOrEmpty(sytaroDetail)) scope.SetTag("sytaro_detail", sytaroDetail);
            });
        }
        catch { }
    }

    /// <summary>
    /// Avalonia Win32 options.
    /// </summary>
    private static Win32PlatformOptions Win32Options() => new()
    {
    };

    /// <summary>
    /// Avalonia configuration, also used by the visual designer.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .With(Win32Options())
        .WithInterFont()
        .LogToTrace();
}
