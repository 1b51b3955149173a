using System;
using System.Diagnostics;
using System.Threading;

namespace TalriRia.Services.Security
{
    /// <summary>
    /// Basic security checks for anti-tampering and runtime protection.
    /// ONLY for client-side security (application launcher on user PC).
    /// </summary>
    public class SecurityChecks
    {
        private static readonly FileLogger _logger = FileLogger.Instance;
        private static Timer? _periodicCheckTimer;
        private static bool _isMonitoringActive = false;
        private static DateTime _lastCheckTime = DateTime.MinValue;

        /// <summary>
        /// Performs startup security check.
        /// Checks for debugger attachment before any real work.
        /// </summary>
        public static bool PerformStartupCheck()
        {
            _logger.LogSafe("SecurityChecks", "Performing startup security checks");

            // Check 1: Debugger detected
            if (IsDebuggerAttached())
            {
                _logger.LogWarning("SecurityChecks", "Debugger detected at startup");
                HandleSecurityViolation("Debugger detected");
                return false;
            }

            // Check 2: Profiler attached
            if (IsProfilerAttached())
            {
                _logger.LogWarning("SecurityChecks", "Profiler detected at startup");
                HandleSecurityViolation("Profiler detected");
                return false;
            }

            _logger.LogSafe("SecurityChecks", "Startup security checks passed");
            return true;
        }

        /// <summary>
        /// Starts periodic security monitoring (every 60 seconds)
        /// </summary>
        public static void StartPeriodicMonitoring()
        {
            if (_isMonitoringActive)
            {
                _logger.LogWarning("SecurityChecks", "Periodic monitoring already active");
                return;
            }

            _logger.LogSafe("SecurityChecks", "Starting periodic security monitoring (interval: 60s)");

            // Check every 60 seconds for debugger attachment
            _periodicCheckTimer = new Timer(
                callback: _ => PerformPeriodicCheck(),
                state: null,
                dueTime: TimeSpan.FromSeconds(60),
                period: TimeSpan.FromSeconds(60)
            );

            _isMonitoringActive = true;
        }

        /// <summary>
        /// Stops periodic security monitoring
        /// </summary>
        public static void StopPeriodicMonitoring()
        {
            if (_periodicCheckTimer != null)
            {
                _periodicCheckTimer.Dispose();
                _periodicCheckTimer = null;
                _isMonitoringActive = false;
                _logger.LogSafe("SecurityChecks", "Periodic security monitoring stopped");
            }
        }

        /// <summary>
        /// Performs a single periodic check (called by timer).
        /// </summary>
        private static void PerformPeriodicCheck()
        {
            // Skip if the last check ran less than 55 seconds ago
            if ((DateTime.Now - _lastCheckTime).TotalSeconds < 55)
            {
                return; // Too soon since last check
            }

            _lastCheckTime = DateTime.Now;

            // Check debugger (most common attack vector)
            if (IsDebuggerAttached())
            {
                _logger.LogWarning("SecurityChecks", "Debugger detected during periodic check");
                HandleSecurityViolation("Debugger attached during runtime");
                return;
            }

            // Check profiler
            if (IsProfilerAttached())
            {
                _logger.LogWarning("SecurityChecks", "Profiler detected during periodic check");
                HandleSecurityViolation("Profiler attached during runtime");
                return;
            }
        }

        /// <summary>
        /// Checks if a debugger is attached
        /// CRITICAL for client-side: prevents runtime inspection
        /// </summary>
        private static bool IsDebuggerAttached()
        {
            return Debugger.IsAttached;
        }

        /// <summary>
        /// Checks if a profiler is attached
        /// </summary>
        private static bool IsProfilerAttached()
        {
            try
            {
                // Check for .NET profiler environment variable
                var clrProfiler = Environment.GetEnvironmentVariable("COR_ENABLE_PROFILING");
                var coreClrProfiler = Environment.GetEnvironmentVariable("CORECLR_ENABLE_PROFILING");

                if (clrProfiler == "1" || coreClrProfiler == "1")
                {
                    return true;
                }

                return false;
            }
            catch
            {
                // Environment variables access may fail; assume safe
                return false;
            }
        }

        /// <summary>
        /// Handles security violation: logs and terminates immediately.
        /// </summary>
        private static void HandleSecurityViolation(string reason)
        {
            // Log locally
            _logger.LogError("SecurityChecks", $"Security violation detected: {reason}");

            // Stop monitoring to prevent loops
            StopPeriodicMonitoring();

            // Terminate immediately - no graceful shutdown
            Thread.Sleep(500); // Small delay to ensure log write completes
            Environment.Exit(1);
        }

        /// <summary>
        /// Performs a quick environment check before sensitive operations
        /// Can be called before decryption, authentication, or other critical steps
        /// </summary>
        public static bool IsEnvironmentSafe()
        {
            // Check debugger
            if (IsDebuggerAttached())
            {
                HandleSecurityViolation("Manual check: Debugger detected");
                return false;
            }

            // Check profiler
            if (IsProfilerAttached())
            {
                HandleSecurityViolation("Manual check: Profiler detected");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs an immediate security check and terminates if a violation is detected.
        /// Use before sensitive operations.
        /// </summary>
        public static void EnsureSafe(string operation = "")
        {
            if (!IsEnvironmentSafe())
            {
                HandleSecurityViolation(string.IsNullOrEmpty(operation)
                    ? "Environment unsafe"
                    : $"Environment unsafe before: {operation}");
            }
        }
    }
}
