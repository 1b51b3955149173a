using System;
using System.IO;

namespace TalriRia.Services
{
    /// File logger. Disabled: WriteLog body is empty.
    public class FileLogger
    {
        private readonly string? _logFilePath;
        private const string LogFileName = "talriria.log";
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        // Lazy singleton.
        private static readonly Lazy<FileLogger?> _instance = new Lazy<FileLogger?>(() => new FileLogger());
        private static readonly object _lock = new object();

        public static FileLogger Instance => _instance.Value!;

        private FileLogger()
        {
            _logFilePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "TalriRia", "Data", LogFileName);
        }

        /// Log with tag.
        public void Log(string tag, string message) => WriteLog($"[{tag}]: {message}");

        /// Log plain message.
        public void Log(string message) => WriteLog(message);

        /// Log error.
        public void LogError(string tag, string message, System.Exception? ex = null)
        {
            string fullMessage = ex != null ? $"{message}: {ex.Message}" : message;
            WriteLog($"[{tag}] ERROR: {fullMessage}");
        }

        /// Log info.
        public void LogInfo(string tag, string message) => WriteLog($"[{tag}] INFO: {message}");

        /// Log info, same format as LogInfo.
        public void LogSafe(string tag, string message) => WriteLog($"[{tag}] INFO: {message}");

        /// Log debug.
        public void LogDebug(string tag, string message) { }

        /// Log warning.
        public void LogWarning(string tag, string message) => WriteLog($"[{tag}] WARNING: {message}");

        /// No-op: logging is disabled.
        private void WriteLog(string message) { }

        /// Path to current file log.
        public string GetLogPath() => _logFilePath ?? "";
    }
}
