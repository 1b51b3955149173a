/*
 * Singleton front for GUI logging: each Log method formats a tagged line and hands it to WriteLog.
 * LogWarning and LogError also push (tag, message, isError) to the static Mirror callback, which
 * the diagnostics view sets. Instance is created lazily on first access. The log path is resolved
 * once under ProgramFiles and is only exposed through GetLogPath.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Text.Json;
using TalriRia.Models;

namespace TalriRia.Services;

/// <summary>
/// Логгер GUI. Файл `talriria.log` ведёт Service, поэтому запись здесь не выполняется;
/// предупреждения и ошибки дополнительно передаются через <see cref="Mirror"/>.
/// </summary>
public class FileLogger
{
    private static readonly Lazy<FileLogger> _instance = new(() => new FileLogger());
    private static readonly object _lock = new();

    /// <summary>Статическая ссылка на send-callback. Через неё предупреждения и ошибки передаются в UI.</summary>
    public static Action<string, string, bool>? Mirror { get; set; }

    /// <summary>
    /// Передаёт запись в <see cref="Mirror"/>. Обёртка в try, чтобы сбой
    /// обработчика (например, при обращении к dispatcher'у) не ломал логирование.
    /// </summary>
    private static void MirrorOut(string tag, string message, bool error) {
        // Copying the delegate to a local first means that if Mirror is set to null between the
        // check and the call, no NullReferenceException follows.
        var handler = Mirror;
        if (handler is null) return;
        try { handler(tag, message, error); } catch { /* never let log mirror break logging */ }
    }

    public static FileLogger Instance => _instance.Value;

    private readonly string _logFilePath;
    private const string LogFileName = "talriria.log";
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

    private FileLogger() {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        _logFilePath = Path.Combine(programFiles, "TalriRia", "Data", LogFileName);
    }

    public void Log(string tag, string message) {
        WriteLog($"[{tag}]: {message}");
    }

    public void Log(string message) {
        WriteLog(message);
    }

    public void LogError(string tag, string message, Exception? ex = null) {
        // Only ex.Message is appended and the stack trace is dropped: "Connect failed" with an
        // exception message "Timeout" becomes "Connect failed: Timeout".
        var fullMessage = ex != null ? $"{message}: {ex.Message}" : message;
        WriteLog($"[{tag}] ERROR: {fullMessage}");
        MirrorOut(tag, fullMessage, true);
    }

    public void LogInfo(string tag, string message) {
        WriteLog($"[{tag}] INFO: {message}");
    }

    /// <summary>
    /// Produces the same INFO line as LogInfo and, like it, is never mirrored to the diagnostics
    /// view.
    /// </summary>
    public void LogSafe(string tag, string message) {
        WriteLog($"[{tag}] INFO: {message}");
    }

    public void LogDebug(string tag, string message) {
        // Debug logging disabled; intentionally not forwarded в GUI Diagnostics — mirror-окно видит только проблемы.
    }

    public void LogWarning(string tag, string message) {
        WriteLog($"[{tag}] WARNING: {message}");
        MirrorOut(tag, message, false);
    }

    private void WriteLog(string message) { /* Service-owned log */ }

    public string GetLogPath() => _logFilePath;
}
