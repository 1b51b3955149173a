/*
 * Controls the TalriRiaManager Windows service from the UI process through ServiceController and
 * elevated helper processes, and returns (success, message) tuples with user-facing Russian text
 * instead of throwing. CheckServiceStatus is a synchronous probe, and InstallService reuses it
 * after the installer exits. StartService first tries an unelevated start. If that fails with any
 * code other than 1056 or 1060, it passes the Win32 code to TryStartElevated, which runs sc.exe
 * through an elevated PowerShell at most once per process, guarded by the shared static flag.
 * RestartService chains StopService and StartService with a one-second pause, and every
 * WaitForExit and WaitForStatus call runs inside Task.Run.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace TalriRia.Services;

/// <summary>
/// Управление Windows-службой TalriRiaManager: установка, запуск, остановка,
/// перезапуск. Все блокирующие вызовы обёрнуты в Task.Run — иначе заметный
/// фриз UI при install (ждём до 10 с) или stop (10 с таймаут).
/// </summary>
public class ServiceManager
{
    /// <summary>
    /// Used both as the ServiceController name and as the sc.exe argument, so every status query
    /// and every elevated command targets this one service name.
    /// </summary>
    private const string ServiceName = "TalriRiaManager";
    private const string ServiceDisplayName = "Дед Proxy Manager";
    /// <summary>
    /// Process-wide, one-way flag. TryStartElevated sets it before prompting, so after the first
    /// elevated attempt later start failures return without another UAC prompt until the app
    /// restarts. This holds whether that attempt succeeded, failed, was cancelled or threw.
    /// </summary>
    private static bool _elevatedStartTried;

    /// <summary>
    /// Security descriptor that TryStartElevated applies with sc sdset, only after an unelevated
    /// start failed with Win32 code 5. The pieces are concatenated into one string and wrapped in
    /// single quotes inside the PowerShell command.
    /// </summary>
    private const string ServiceSddl =
        "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)" +
        "(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)" +
        "(A;;CCLCSWRPWPLOCRRC;;;IU)" +
        "(A;;CCLCSWLOCRRC;;;SU)";

    /// <summary>
    /// Check if the service is installed and running.
    /// </summary>
    public static ServiceStatus CheckServiceStatus()
    {
        try
        {
            // Reading Status queries the service control manager; for a name that is not
            // registered it throws InvalidOperationException, which the first catch maps to Exists
            // = false.
            using var sc = new ServiceController(ServiceName);
            var status = sc.Status;

            // Status carries the enum name, such as Running or StopPending; IsRunning is true only
            // for Running, so pending states report false.
            return new ServiceStatus
            {
                Exists = true,
                IsRunning = status == ServiceControllerStatus.Running,
                Status = status.ToString()
            };
        }
        catch (InvalidOperationException)
        {
            return new ServiceStatus
            {
                Exists = false,
                IsRunning = false,
                Status = "Not Installed"
            };
        }
        catch (Exception ex)
        {
            // Any other failure is also reported as Exists = false, so callers can tell it from a
            // missing service only by the Error: prefix in Status.
            FileLogger.Instance.LogError("ServiceManager", "Failed to check service status", ex);
            return new ServiceStatus
            {
                Exists = false,
                IsRunning = false,
                Status = "Error: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Install the service by calling talriria.exe /installmanagerservice.
    /// </summary>
    public static async Task<(bool success, string message)> InstallService()
    {
        try
        {
            FileLogger.Instance.LogInfo("ServiceManager", "Attempting to install service...");

            // Fixed install path; a missing file fails fast with a reinstall message before any
            // UAC prompt is shown.
            string exePath = @"C:\Program Files\TalriRia\bin\talriria.exe";

            if (!File.Exists(exePath))
            {
                var notFound = "Не найден talriria.exe. Переустановите приложение.";
                FileLogger.Instance.LogError("ServiceManager", notFound);
                return (false, notFound);
            }

            // UseShellExecute with the runas verb makes Windows ask for elevation, and declining
            // the prompt surfaces as Win32Exception 1223, handled by the first catch below.
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "/installmanagerservice",
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // Process.Start returns null when no process resource is started, which is reported as
            // a start failure instead of being dereferenced.
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                var failStart = "Не удалось запустить процесс установки сервиса";
                FileLogger.Instance.LogError("ServiceManager", failStart);
                return (false, failStart);
            }

            // Ожидание в фоне — иначе UI фризит до 10 секунд.
            await Task.Run(() => process.WaitForExit(10000));
            // WaitForExit(10000) returns false on timeout without throwing, so HasExited is
            // checked afterwards; a still-running installer is killed and reported as a 10-second
            // timeout.
            if (!process.HasExited)
            {
                process.Kill();
                var timeout = "Тайм-аут установки сервиса (10 сек)";
                FileLogger.Instance.LogError("ServiceManager", timeout);
                return (false, timeout);
            }

            // Only exit code 0 counts as success; for example, exit code 3 yields the message
            // ending in (код 3).
            if (process.ExitCode != 0)
            {
                var failExit = $"Ошибка установки сервиса (код {process.ExitCode})";
                FileLogger.Instance.LogError("ServiceManager", failExit);
                return (false, failExit);
            }

            // Дополнительная задержка для надёжности
            await Task.Delay(2000);

            // After the 2-second pause the service must also be visible to ServiceController; a
            // zero exit code alone is not taken as proof of installation.
            var status = CheckServiceStatus();
            if (!status.Exists)
            {
                var notFoundAfter = "Сервис установлен, но не найден в системе";
                FileLogger.Instance.LogError("ServiceManager", notFoundAfter);
                return (false, notFoundAfter);
            }

            FileLogger.Instance.LogInfo("ServiceManager", "Service installed successfully");
            return (true, "Сервис успешно установлен");
        }
        catch (System.ComponentModel.Win32Exception w32) when (w32.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 cancelled code raised when the user declines the UAC prompt.
            var cancel = "Отменено пользователем. Требуются права администратора.";
            FileLogger.Instance.LogError("ServiceManager", cancel, w32);
            return (false, cancel);
        }
        catch (Exception ex)
        {
            var err = "Не удалось установить сервис: " + ex.Message;
            FileLogger.Instance.LogError("ServiceManager", err, ex);
            return (false, err);
        }
    }

    /// <summary>
    /// Start the Windows service.
    /// </summary>
    public static async Task<(bool success, string message)> StartService()
    {
        try
        {
            FileLogger.Instance.LogInfo("ServiceManager", "Attempting to start service...");

            using var service = new ServiceController(ServiceName);

            // Проверяем, не запущен ли уже сервис
            service.Refresh();
            // Already running counts as success and returns without calling Start.
            if (service.Status == ServiceControllerStatus.Running)
            {
                FileLogger.Instance.LogInfo("ServiceManager", "Service is already running");
                return (true, "Сервис уже запущен");
            }

            // Проверяем, не запускается ли сервис прямо сейчас
            if (service.Status == ServiceControllerStatus.StartPending)
            {
                // A start already in progress is joined, not repeated: the method only waits up to
                // 30 s for Running, and a timeout falls into the TimeoutException handler below.
                FileLogger.Instance.LogInfo("ServiceManager", "Service is already starting, waiting...");
                await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)));
                FileLogger.Instance.LogInfo("ServiceManager", "Service started successfully");
                return (true, "Сервис успешно запущен");
            }

            FileLogger.Instance.LogInfo("ServiceManager", "Starting service without elevation...");
            // Start returns once the request is accepted; the following wait polls for Running for
            // up to 30 s on a pool thread, and its TimeoutException is handled below.
            service.Start();
            await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)));
            FileLogger.Instance.LogInfo("ServiceManager", "Service started successfully");
            return (true, "Сервис успешно запущен");
        }
        catch (InvalidOperationException invalidOpEx)
        {
            // ServiceController reports the native failure as InvalidOperationException, and the
            // inner Win32Exception's code drives the branching; -1 means there was no Win32 code,
            // which DescribeStartError maps to its generic message.
            int win32Code = (invalidOpEx.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode ?? -1;
            if (win32Code == 1056) // Error: "An instance of the service is already running."
            {
                return (true, "Сервис уже запущен");
            }

            // For example, code 1058 produces the disabled-service text and is logged as
            // (win32=1058). It then goes to TryStartElevated, which adds config start= auto before
            // the start command.
            string errorMsg = DescribeStartError(win32Code);
            FileLogger.Instance.LogError("ServiceManager", $"{errorMsg} (win32={win32Code})", invalidOpEx);

            // 1060 = служба не установлена — починка требует переустановки.
            if (win32Code == 1060)
            {
                return (false, errorMsg);
            }

            // Every remaining code, including -1, gets the elevated attempt. On failure its note
            // is appended, and Trim drops the trailing space when that note is empty, as it is
            // when the attempt was already used earlier in the session.
            var (elevatedOk, elevatedInfo) = await TryStartElevated(win32Code);
            if (elevatedOk)
            {
                return (true, "Сервис запущен с правами администратора");
            }
            return (false, $"{errorMsg} {elevatedInfo}".Trim());
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            // Ожидание запуска истекло — но сервис может ещё стартовать
            FileLogger.Instance.LogWarning("ServiceManager", "Service start timed out, but may still be starting...");

            // Дополнительная проверка через 5 секунд
            await Task.Delay(5000);
            // The 30 s from WaitForStatus plus this 5 s recheck give the 35 seconds in the
            // message. Errors during the recheck are swallowed and fall through to the timeout
            // result.
            try
            {
                using var verifyService = new ServiceController(ServiceName);
                verifyService.Refresh();
                if (verifyService.Status == ServiceControllerStatus.Running)
                {
                    FileLogger.Instance.LogInfo("ServiceManager", "Service started after additional wait");
                    return (true, "Сервис успешно запущен");
                }
            }
            catch { }

            string timeoutMsg = "Тайм-аут запуска сервиса (35 сек). Служба может быть занята.";
            FileLogger.Instance.LogError("ServiceManager", timeoutMsg, null);
            return (false, timeoutMsg);
        }
        catch (System.ComponentModel.Win32Exception win32Ex)
        {
            // Ловим ошибки Win32 (например, Access Denied)
            FileLogger.Instance.LogError("ServiceManager", $"Access denied starting service: {win32Ex.Message}", win32Ex);
            // A bare Win32Exception gets this fixed message and, unlike the
            // InvalidOperationException path, no elevated attempt.
            string accessDenied = "Не удалось запустить службу. Служба автоматически перезапустится через несколько секунд.";
            return (false, accessDenied);
        }
        catch (Exception ex)
        {
            string errorMsg = "Не удалось запустить сервис: " + ex.Message;
            FileLogger.Instance.LogError("ServiceManager", errorMsg, ex);
            return (false, errorMsg);
        }
    }

    /// Понятное описание ошибки запуска (Win32 1056 обрабатывается выше).
    private static string DescribeStartError(int code) => code switch
    {
        1060 => "Служба не установлена (код 1060). Переустановите приложение.",
        1058 => "Служба отключена в системе (код 1058).",
        1053 => "Служба не ответила на запуск (код 1053): возможна блокировка Smart App Control/антивирусом или повреждённые файлы.",
        1069 => "Ошибка входа службы (код 1069).",
        1067 => "Процесс службы неожиданно завершился (код 1067).",
        2 or 3 => $"Файл службы не найден (код {code}). Переустановите приложение.",
        5 => "Нет прав на запуск службы (код 5).",
        1068 => "Не запустилась зависимая служба (код 1068).",
        _ => $"Не удалось запустить службу (код {code}).",
    };

    /// <summary>
    /// Попытка починить и запустить службу с повышением полномочий:
    /// sc config start= auto (если отключена), восстановление ACL,
    /// sc start. Объединено в одно повышение — UAC показывается один раз.
    /// Возвращает (успех, пояснение).
    /// </summary>
    private static async Task<(bool success, string info)> TryStartElevated(int code)
    {
        // An empty info string lets StartService show only its own error text.
        if (_elevatedStartTried)
            return (false, ""); // не спрашиваем UAC повторно в этой сессии
        _elevatedStartTried = true;

        try
        {
            // Commands run in order: re-enable automatic start for 1058, reset the security
            // descriptor for 5, then start; any other code runs only the start.
            var cmds = new List<string>();
            if (code == 1058) // отключена — разрешаем автозапуск
                cmds.Add($"config {ServiceName} start= auto");
            if (code == 5) // Access Denied — восстанавливаем ACL на старт
                cmds.Add($"sdset {ServiceName} '{ServiceSddl}'");
            cmds.Add($"start {ServiceName}");

            // For code 1058 this builds: & sc.exe config TalriRiaManager start= auto; & sc.exe
            // start TalriRiaManager; exit 0. The trailing exit 0 gives PowerShell a zero exit code
            // whatever sc.exe returns. The exit code is not read either way; success is judged
            // only by the service state afterwards.
            var psCommand = string.Join("; ", cmds.Select(s => "& sc.exe " + s)) + "; exit 0";
            var psStartInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + psCommand + "\"",
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            FileLogger.Instance.LogInfo("ServiceManager", $"Elevated repair: {psCommand}");
            using var p = Process.Start(psStartInfo);
            if (p == null)
                return (false, "Не удалось запустить sc.exe.");

            // Waits up to 30 s for the elevated shell; the false return of WaitForExit on timeout
            // is ignored, and the service check below runs regardless.
            await Task.Run(() => p.WaitForExit(30000));

            using var service = new ServiceController(ServiceName);
            await Task.Run(() =>
            {
                // Up to 15 more seconds for Running; a timeout or other error is swallowed because
                // the Refresh and status read that follow decide the outcome.
                try { service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); }
                catch { /* итог проверяется ниже */ }
            });
            service.Refresh();
            bool success = service.Status == ServiceControllerStatus.Running;

            FileLogger.Instance.LogInfo("ServiceManager", $"Elevated repair result: running={success}");
            // Each attempt's code and outcome is also sent through ErrorReporter under a fixed
            // event name.
            ErrorReporter.Info("manager_service_elevated_repair", $"code={code} ok={success}");
            // Success returns empty info so StartService supplies its own elevated-start message.
            return success
                ? (true, "")
                : (false, "Запуск с правами администратора не помог.");
        }
        catch (System.ComponentModel.Win32Exception w32) when (w32.NativeErrorCode == 1223)
        {
            // Declined UAC prompt: returns a cancellation note, and the session flag stays set.
            return (false, "Запуск с правами администратора отменён.");
        }
        catch (Exception ex)
        {
            // Other failures return empty info, so StartService shows only the described start
            // error.
            FileLogger.Instance.LogWarning("ServiceManager", $"Elevated repair failed: {ex.Message}");
            return (false, "");
        }
    }

    /// <summary>
    /// Stop the Windows service with async support.
    /// </summary>
    public static async Task<(bool success, string message, bool accessDenied)> StopService()
    {
        try
        {
            FileLogger.Instance.LogInfo("ServiceManager", "========================================");
            FileLogger.Instance.LogInfo("ServiceManager", "⛔ STOP SERVICE CALLED");
            FileLogger.Instance.LogInfo("ServiceManager", $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");

            // All ServiceController work runs in one Task.Run lambda that returns (success,
            // message, accessDenied); accessDenied is true only when Win32 code 5 was seen, which
            // lets callers tell a permissions problem from other failures.
            var result = await Task.Run(() =>
            {
                try
                {
                    using var service = new ServiceController(ServiceName);
                    service.Refresh();
                    FileLogger.Instance.LogInfo("ServiceManager", $"Current service status: {service.Status}");

                    // Проверяем, не остановлен ли уже сервис
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        FileLogger.Instance.LogInfo("ServiceManager", "Service is already stopped");
                        // Already stopped is success, so RestartService goes straight on to start.
                        return (true, "Сервис уже остановлен", false);
                    }

                    // Проверяем, не останавливается ли сервис прямо сейчас
                    if (service.Status == ServiceControllerStatus.StopPending)
                    {
                        FileLogger.Instance.LogInfo("ServiceManager", "Service is already stopping, waiting...");
                        // This wait is not wrapped in its own catch. Its TimeoutException is
                        // logged and rethrown by the generic catch below, then reaches the outer
                        // TimeoutException handler, which returns an English Timeout stopping
                        // service message.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        return (true, "Сервис остановлен", false);
                    }

                    FileLogger.Instance.LogInfo("ServiceManager", "Calling service.Stop()...");
                    service.Stop();
                    FileLogger.Instance.LogInfo("ServiceManager", "service.Stop() called successfully");

                    try
                    {
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        FileLogger.Instance.LogInfo("ServiceManager", "Service stopped successfully");
                        return (true, "Сервис остановлен", false);
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        // Таймаут ожидания не означает неудачу - сервис может и остановиться
                        service.Refresh();
                        // After a 10 s timeout the status is refreshed and checked once. Only
                        // Stopped counts; anything else, such as StopPending, returns failure with
                        // the current status in the message.
                        if (service.Status == ServiceControllerStatus.Stopped)
                        {
                            FileLogger.Instance.LogInfo("ServiceManager", "Service stopped (confirmed after timeout)");
                            return (true, "Сервис остановлен", false);
                        }
                        FileLogger.Instance.LogWarning("ServiceManager", $"Service stopping timeout (10s), current status: {service.Status}");
                        return (false, $"Служба не остановилась (статус: {service.Status})", false);
                    }
                }
                catch (Exception ex) when ((ex as System.ComponentModel.Win32Exception ?? ex.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == 5)
                {
                    // Access Denied (5) - у пользователя нет прав SERVICE_STOP
                    FileLogger.Instance.LogWarning("ServiceManager", "ACCESS DENIED (error code 5) - user doesn't have SERVICE_STOP permission");
                    // The filter matches code 5 whether the Win32Exception is thrown directly or
                    // wrapped as InnerException, so both shapes yield accessDenied = true.
                    return (false, "Недостаточно прав для остановки службы", true);
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError("ServiceManager", "Error in background stop: " + ex.Message, null);
                    // Rethrows so the outer handlers map the exception; awaiting the task
                    // re-raises the original exception type.
                    throw;
                }
            });

            // Item1, Item2 and Item3 are the success, message and accessDenied values.
            FileLogger.Instance.LogInfo("ServiceManager", $"Result: {result.Item1} - {result.Item2} (AccessDenied={result.Item3})");
            FileLogger.Instance.LogInfo("ServiceManager", "========================================");
            return result;
        }
        catch (System.ComponentModel.Win32Exception win32Ex) when (win32Ex.NativeErrorCode == 5)
        {
            FileLogger.Instance.LogWarning("ServiceManager", "ACCESS DENIED stopping service");
            FileLogger.Instance.LogInfo("ServiceManager", "========================================");
            return (false, "Недостаточно прав для остановки службы", true);
        }
        catch (System.ServiceProcess.TimeoutException timeoutEx)
        {
            string errorMsg = "Timeout stopping service: " + timeoutEx.Message;
            FileLogger.Instance.LogError("ServiceManager", errorMsg, timeoutEx);
            FileLogger.Instance.LogInfo("ServiceManager", "========================================");
            return (false, errorMsg, false);
        }
        catch (Exception ex)
        {
            string errorMsg = "Не удалось остановить сервис: " + ex.Message;
            FileLogger.Instance.LogError("ServiceManager", errorMsg, ex);
            FileLogger.Instance.LogInfo("ServiceManager", "========================================");
            return (false, errorMsg, false);
        }
    }

    /// <summary>
    /// Restart the Windows service.
    /// </summary>
    public static async Task<(bool success, string message)> RestartService()
    {
        FileLogger.Instance.LogInfo("ServiceManager", "Restarting service...");

        // Stop
        var (stopSuccess, stopMessage, _) = await StopService();
        // A failed stop aborts the restart, with the stop message prefixed. An already-stopped
        // service counts as stopped, so only the start then happens, and its result is returned
        // unchanged, including any elevated attempt.
        if (!stopSuccess)
        {
            return (false, "Не удалось остановить: " + stopMessage);
        }

        // Wait a moment
        await Task.Delay(1000);

        // Start
        return await StartService();
    }
}

/// <summary>
/// Service status information.
/// </summary>
public class ServiceStatus
{
    public bool Exists { get; set; }
    public bool IsRunning { get; set; }
    /// <summary>
    /// Holds the ServiceControllerStatus name, Not Installed, or Error: followed by the exception
    /// message.
    /// </summary>
    public string Status { get; set; } = string.Empty;
}
