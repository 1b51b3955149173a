/*
 * Drives one service through the Windows service control manager: it reads the service's state,
 * installs it by running the installed executable with elevation, and starts, stops or restarts
 * it. Each public method catches its own exceptions, logs through FileLogger and returns a success
 * flag with a user-facing Russian message instead of throwing. On other systems,
 * CheckServiceStatus probes a named pipe instead. When a start fails, StartService may hand over
 * to TryStartElevated, which repairs the service with sc.exe commands in one elevated PowerShell
 * run, at most once per process. RestartService chains StopService and StartService.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using TalriRia;

namespace TalriRia.Services;

/// <summary>
/// Manages the TalriRia service lifecycle
/// </summary>
public class ServiceManager
{
    /// <summary>
    /// Used for every ServiceController here and as the default pipe name off Windows; the sc.exe
    /// commands in TryStartElevated spell the same name literally, so a rename must change both.
    /// </summary>
    private const string ServiceName = "TalriRiaManager";
    private const string ServiceDisplayName = "Дед Proxy Manager";
    /// <summary>
    /// Set before the elevated repair is attempted, so a cancelled or failed attempt also uses up
    /// the single try for the rest of the process.
    /// </summary>
    private static bool _elevatedStartTried;

    /// <summary>
    /// Security descriptor that the elevated repair applies with sc.exe sdset, only when the
    /// original start failed with code 5.
    /// </summary>
    private const string ServiceSddl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPWPLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";

    /// <summary>
    /// Checks if the service exists and is running
    /// </summary>
    public static ServiceStatus CheckServiceStatus(string? pipeName = null)
    {
        // The explicit pipeName only matters on this branch; on Windows the service is always
        // looked up by ServiceName.
        if (!OperatingSystem.IsWindows()) return PipeStatus(pipeName ?? ServiceName);
        try
        {
            // ServiceController does not contact the service manager until Status is read, so a
            // missing service surfaces on the next line as InvalidOperationException.
            using var sc = new ServiceController(ServiceName);
            var status = sc.Status;
            return new ServiceStatus
            {
                Exists = true,
                IsRunning = status == ServiceControllerStatus.Running,
                Status = status.ToString()
            };
        }
        catch (InvalidOperationException)
        {
            // Service doesn't exist
            return new ServiceStatus
            {
                Exists = false,
                IsRunning = false,
                Status = "Not Installed"
            };
        }
        catch (Exception ex)
        {
            // Any other failure is reported as a not-installed service, with the exception text
            // kept in Status so callers can tell the two cases apart.
            FileLogger.Instance.LogError("ServiceManager", "Failed to check service status", ex);
            return new ServiceStatus
            {
                Exists = false,
                IsRunning = false,
                Status = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Without the Windows service manager the service is whatever listens on its pipe (the
    /// stand-in): running when the pipe takes a connection, stopped when only its socket file is
    /// left, not installed otherwise.
    /// </summary>
    private static ServiceStatus PipeStatus(string pipeName)
    {
        try
        {
            // "." is the local machine.
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            // Waits at most 500 ms; a timeout or refused connection lands in the catch below, so a
            // slow listener reads as stopped.
            pipe.Connect(500);
            return new ServiceStatus { Exists = true, IsRunning = true, Status = "Running" };
        }
        catch (Exception)
        {
            // .NET backs named pipes outside Windows with a Unix socket file in the temp folder
            // under this prefix, which can outlive the listener.
            bool exists = File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName));
            return new ServiceStatus { Exists = exists, IsRunning = false, Status = exists ? "Stopped" : "Not Installed" };
        }
    }

    /// <summary>
    /// Installs the service by invoking the installed executable with /installmanagerservice argument
    /// </summary>
    public static async Task<(bool success, string message)> InstallService()
    {
        try
        {
            FileLogger.Instance.LogInfo("ServiceManager", "Attempting to install service...");

            // Installed executable path
            var exePath = "C:\\Program Files\\TalriRia\\bin\\talriria.exe";

            // The check runs before elevation so a missing executable does not cost the user a UAC
            // prompt.
            if (!File.Exists(exePath))
            {
                var missingMsg = "Не найден talriria.exe. Переустановите приложение.";
                FileLogger.Instance.LogError("ServiceManager", missingMsg);
                return (false, missingMsg);
            }

            // Start process with elevation
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "/installmanagerservice",
                UseShellExecute = true,
                Verb = "runas", // Request elevation
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // UseShellExecute must be true for the runas verb to raise the elevation prompt;
            // cancelling it throws Win32Exception 1223, caught at the end.
            using var process = Process.Start(psi);
            if (process == null)
            {
                var processErrorMsg = "Не удалось запустить процесс установки сервиса";
                FileLogger.Instance.LogError("ServiceManager", processErrorMsg);
                return (false, processErrorMsg);
            }

            // Wait with timeout (10 sec)
            await Task.Run(() => process.WaitForExit(10000));

            // WaitForExit's own result is ignored; HasExited decides, and an installer still
            // running after 10 s is killed and treated as failed.
            if (!process.HasExited)
            {
                process.Kill();
                var timeoutMsg = "Тайм-аут установки сервиса (10 сек)";
                FileLogger.Instance.LogError("ServiceManager", timeoutMsg);
                return (false, timeoutMsg);
            }

            // The installer reports its outcome through the exit code; any nonzero value is an
            // error.
            if (process.ExitCode != 0)
            {
                var errorMsg = $"Ошибка установки сервиса (код {process.ExitCode})";
                FileLogger.Instance.LogError("ServiceManager", errorMsg);
                return (false, errorMsg);
            }

            // Wait for service to be registered
            await Task.Delay(2000);

            // Verify service exists
            var status = CheckServiceStatus();
            // Called without a pipe name, so on Windows this asks the service manager whether the
            // service is now registered.
            if (!status.Exists)
            {
                var notFoundMsg = "Сервис установлен, но не найден в системе";
                FileLogger.Instance.LogError("ServiceManager", notFoundMsg);
                return (false, notFoundMsg);
            }

            FileLogger.Instance.LogInfo("ServiceManager", "Service installed successfully");
            return (true, "Сервис успешно установлен");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // User cancelled UAC
            var msg = "Отменено пользователем. Требуются права администратора.";
            FileLogger.Instance.LogError("ServiceManager", msg, ex);
            return (false, msg);
        }
        catch (Exception ex)
        {
            var message = $"Не удалось установить сервис: {ex.Message}";
            FileLogger.Instance.LogError("ServiceManager", message, ex);
            return (false, message);
        }
    }

    /// <summary>
    /// Starts the TalriRia service
    /// </summary>
    public static async Task<(bool success, string message)> StartService()
    {
        // Catch order matters: InvalidOperationException carries the Win32 start error,
        // TimeoutException comes from WaitForStatus, and other errors end up in the last two
        // handlers.
        try
        {
            FileLogger.Instance.LogInfo("ServiceManager", "Attempting to start service...");

            // A single controller is reused, so Refresh is needed before Status is read to get the
            // current state, not a cached one.
            using var service = new ServiceController(ServiceName);

            // Check if already running
            service.Refresh();
            if (service.Status == ServiceControllerStatus.Running)
            {
                FileLogger.Instance.LogInfo("ServiceManager", "Service is already running");
                return (true, "Сервис уже запущен");
            }

            // Check if already starting
            if (service.Status == ServiceControllerStatus.StartPending)
            {
                FileLogger.Instance.LogInfo("ServiceManager", "Service is already starting, waiting...");
                // If the pending start does not finish within 30 s, WaitForStatus throws
                // TimeoutException and the timeout handler below takes over.
                await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)));
                FileLogger.Instance.LogInfo("ServiceManager", "Service started successfully");
                return (true, "Сервис успешно запущен");
            }

            FileLogger.Instance.LogInfo("ServiceManager", "Starting service without elevation...");

            // Start sends the request without waiting; failures arrive as
            // InvalidOperationException wrapping a Win32Exception.
            service.Start();
            
            // Ждем запуска с более длинным таймаутом
            await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)));

            FileLogger.Instance.LogInfo("ServiceManager", "Service started successfully");
            return (true, "Сервис успешно запущен");
        }
        catch (InvalidOperationException ex)
        {
            // Сервис не установлен (1060): повторный старт не поможет, нужна переустановка;
            // сервис уже запущен (1056) — считается успехом.
            var startWin32 = (ex.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode ?? -1;
            // With no inner Win32Exception the code is -1 and the default text of
            // DescribeStartError is used.
            if (startWin32 == 1056)
                return (true, "Сервис уже запущен");
            // Example: code 1058 gives the disabled-service text, is logged with win32=1058, and
            // is then passed to TryStartElevated, which enables the service before starting it.
            var errorMsg = DescribeStartError(startWin32);
            FileLogger.Instance.LogError("ServiceManager", $"{errorMsg} (win32={startWin32})", ex);
            // Code 1060 returns before any elevation attempt, so no UAC prompt is shown.
            if (startWin32 == 1060)
                return (false, errorMsg);
            // Попытка запуска с повышением прав с восстановлением конфигурации:
            // 1058 — сервис отключен (`config start= auto`), 5 — слетел DACL
            // службы (`sdset`).
            var repair = await TryStartElevated(startWin32);
            // A failed repair still returns errorMsg; when the repair message is empty, as after
            // the one attempt is used up, Trim drops the trailing space.
            if (repair.success)
                return (true, "Сервис запущен с правами администратора");
            return (false, $"{errorMsg} {repair.message}".Trim());
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            // Gives the service 5 more seconds after the 30 s wait, which is where the 35 s in the
            // message comes from.
            FileLogger.Instance.LogWarning("ServiceManager", "Service start timed out, but may still be starting...");
            await Task.Delay(5000);
            try
            {
                using var sc = new ServiceController(ServiceName);
                sc.Refresh();
                // A new controller is read here; errors while checking are ignored and fall
                // through to the timeout message.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    FileLogger.Instance.LogInfo("ServiceManager", "Service started after additional wait");
                    return (true, "Сервис успешно запущен");
                }
            }
            catch { }
            var timeoutMsg = "Тайм-аут запуска сервиса (35 сек). Служба может быть занята.";
            FileLogger.Instance.LogError("ServiceManager", timeoutMsg);
            return (false, timeoutMsg);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Reached for Win32Exception thrown directly rather than wrapped in
            // InvalidOperationException.
            FileLogger.Instance.LogError("ServiceManager", $"Access denied starting service: {ex.Message}", ex);
            var restartMsg = "Не удалось запустить службу. Служба автоматически перезапустится через несколько секунд.";
            return (false, restartMsg);
        }
        catch (Exception ex)
        {
            var message = $"Не удалось запустить сервис: {ex.Message}";
            FileLogger.Instance.LogError("ServiceManager", message, ex);
            return (false, message);
        }
    }

    /// <summary>
    /// Turns a Win32 start error into user text; codes 2 and 3 share one message, and unlisted
    /// codes, including -1, show the number.
    /// </summary>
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
        _ => $"Не удалось запустить службу (код {code})."
    };

    // Одна попытка за сеанс: команды sc.exe выполняются одним PowerShell-процессом
    // с повышением прав (одно окно UAC).
    private static async Task<(bool success, string message)> TryStartElevated(int originalError)
    {
        // Returns an empty message so StartService shows only the original error text.
        if (_elevatedStartTried) return (false, "");
        _elevatedStartTried = true;
        try
        {
            var steps = new System.Collections.Generic.List<string>();
            // Steps depend on the original error: 1058 re-enables automatic start, 5 rewrites the
            // service's security descriptor, and every case ends with a start.
            if (originalError == 1058)
                steps.Add("config TalriRiaManager start= auto");
            if (originalError == 5)
                steps.Add("sdset TalriRiaManager '" + ServiceSddl + "'");
            steps.Add("start TalriRiaManager");
            // For 1058: "& sc.exe config TalriRiaManager start= auto; & sc.exe start
            // TalriRiaManager; exit 0". The exit code is never read; the service status below
            // decides.
            var script = string.Join("; ", steps.Select(static s => "& sc.exe " + s)) + "; exit 0";
            // Same elevation pattern as InstallService: UseShellExecute with the runas verb shows
            // one UAC prompt for the whole script.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + script + "\"",
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            FileLogger.Instance.LogInfo("ServiceManager", $"Elevated repair: {script}");
            using var proc = Process.Start(psi);
            if (proc == null)
                return (false, "Не удалось запустить sc.exe.");
            // Waits up to 30 s for the script; the process outcome is not read, the service state
            // decides.
            await Task.Run(() => proc.WaitForExit(30000));
            using var sc = new ServiceController(ServiceName);
            // Ждём перехода службы в состояние Running.
            await Task.Run(() => { try { sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); } catch { } });
            sc.Refresh();
            var ok = sc.Status == ServiceControllerStatus.Running;
            FileLogger.Instance.LogInfo("ServiceManager", $"Elevated repair result: running={ok}");
            // Sends the original error code and the outcome to ErrorReporter.
            ErrorReporter.Info("manager_service_elevated_repair", $"code={originalError} ok={ok}");
            return ok ? (true, "") : (false, "Запуск с правами администратора не помог.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the cancelled UAC prompt, as in InstallService.
            return (false, "Запуск с правами администратора отменён.");
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("ServiceManager", $"Elevated repair failed: {ex.Message}");
            return (false, "");
        }
    }

    /// <summary>
    /// Stops the TalriRia service
    /// </summary>
    public static async Task<(bool success, string message, bool accessDenied)> StopService()
    {
        // The third tuple element tells callers that the failure was a missing stop permission
        // rather than some other error.
        try
        {
            FileLogger.Instance.LogInfo("ServiceManager", "========================================");
            FileLogger.Instance.LogInfo("ServiceManager", "⛔ STOP SERVICE CALLED");
            FileLogger.Instance.LogInfo("ServiceManager", $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");

            // Blocking service calls run on a thread-pool thread so the awaiting caller's thread
            // is not held.
            var result = await Task.Run(() =>
            {
                try
                {
                    // Do the actual stop in background thread to avoid UI freeze
                    using var service = new ServiceController(ServiceName);

                    // Refresh status first
                    service.Refresh();
                    FileLogger.Instance.LogInfo("ServiceManager", $"Current service status: {service.Status}");

                    // Status is read after the Refresh above; a service that is already stopped
                    // counts as success.
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        FileLogger.Instance.LogInfo("ServiceManager", "Service is already stopped");
                        return (true, "Сервис уже остановлен", false);
                    }

                    // Check if stopping
                    if (service.Status == ServiceControllerStatus.StopPending)
                    {
                        FileLogger.Instance.LogInfo("ServiceManager", "Service is already stopping, waiting...");
                        // A timeout here is not caught by the inner handler; the catch-all below
                        // logs it and rethrows it, and the outer TimeoutException handler returns
                        // the failure.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        return (true, "Сервис остановлен", false);
                    }

                    FileLogger.Instance.LogInfo("ServiceManager", "Calling service.Stop()...");
                    service.Stop();
                    FileLogger.Instance.LogInfo("ServiceManager", "service.Stop() called successfully");

                    // Wait for service to stop
                    try
                    {
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        FileLogger.Instance.LogInfo("ServiceManager", "Service stopped successfully");
                        return (true, "Сервис остановлен", false);
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        // Service might be stopping - check status again
                        service.Refresh();
                        // A stop that finishes just after the 10 s wait is still reported as
                        // success.
                        if (service.Status == ServiceControllerStatus.Stopped)
                        {
                            FileLogger.Instance.LogInfo("ServiceManager", "Service stopped (confirmed after timeout)");
                            return (true, "Сервис остановлен", false);
                        }

                        FileLogger.Instance.LogWarning("ServiceManager", $"Service stopping timeout (10s), current status: {service.Status}");
                        return (false, $"Служба не остановилась (статус: {service.Status})", false);
                    }
                }
                catch (InvalidOperationException winEx) when ((winEx.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == 5)
                {
                    // The error arrives as InvalidOperationException with an inner Win32Exception
                    // code 5; it is marked so callers can ask for more rights instead of retrying.
                    FileLogger.Instance.LogWarning("ServiceManager", "ACCESS DENIED (error code 5) - user doesn't have SERVICE_STOP permission");
                    // Return special error code for access denied
                    return (false, "Недостаточно прав для остановки службы", true);
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError("ServiceManager", $"Error in background stop: {ex.Message}");
                    // Rethrown so the outer handlers below produce the final tuple and the closing
                    // log line.
                    throw;
                }
            });

            // Item1, Item2 and Item3 are the success flag, message and access-denied flag of the
            // tuple built above.
            FileLogger.Instance.LogInfo("ServiceManager", $"Result: {result.Item1} - {result.Item2} (AccessDenied={result.Item3})");
            FileLogger.Instance.LogInfo("ServiceManager", "========================================");

            return result;
        }
        catch (System.ComponentModel.Win32Exception winEx) when (winEx.NativeErrorCode == 5)
        {
            // Access denied
            FileLogger.Instance.LogWarning("ServiceManager", "ACCESS DENIED stopping service");
            FileLogger.Instance.LogInfo("ServiceManager", "========================================");
            return (false, "Недостаточно прав для остановки службы", true);
        }
        catch (System.ServiceProcess.TimeoutException ex)
        {
            var timeoutMsg = $"Timeout stopping service: {ex.Message}";
            FileLogger.Instance.LogError("ServiceManager", timeoutMsg, ex);
            FileLogger.Instance.LogInfo("ServiceManager", "========================================");
            return (false, timeoutMsg, false);
        }
        catch (Exception ex)
        {
            var message = $"Не удалось остановить сервис: {ex.Message}";
            FileLogger.Instance.LogError("ServiceManager", message, ex);
            FileLogger.Instance.LogInfo("ServiceManager", "========================================");
            return (false, message, false);
        }
    }

    /// <summary>
    /// Restarts the TalriRia service
    /// </summary>
    public static async Task<(bool success, string message)> RestartService()
    {
        FileLogger.Instance.LogInfo("ServiceManager", "Restarting service...");

        // Stop first
        var (stopSuccess, stopMessage, _) = await StopService();
        // The access-denied flag is dropped here; any failed stop ends the restart without a start
        // attempt.
        if (!stopSuccess)
        {
            return (false, $"Не удалось остановить: {stopMessage}");
        }

        // Wait a bit
        await Task.Delay(1000);

        // Start
        return await StartService();
    }
}

/// <summary>
/// Represents the status of the TalriRia service
/// </summary>
public class ServiceStatus
{
    /// <summary>
    /// True when the service manager knows the service, or off Windows when the pipe or its socket
    /// file is there.
    /// </summary>
    public bool Exists { get; set; }
    public bool IsRunning { get; set; }
    /// <summary>
    /// Holds a ServiceControllerStatus name such as Running, or "Not Installed", "Stopped" or
    /// "Error: " with the exception text.
    /// </summary>
    public string Status { get; set; } = string.Empty;
}
