using System.Net.NetworkInformation;
using Sentry;

namespace TalriRia.Services;

/// <summary>
/// The program's reports over the Sentry SDK that Program initialises: errors, failures, info and
/// diagnostic events with a category, a message and tags. Each report is also written to the log.
/// When Sentry is off (no valid DSN) the SDK drops the events.
/// </summary>
public static class ErrorReporter
{
    public static void ReportError(string category, string message,
        Dictionary<string, string>? extra = null, Dictionary<string, string>? history = null)
        => Send(SentryLevel.Error, category, message, extra, history);

    public static void ReportFailure(string category, string message,
        Dictionary<string, string>? extra = null, Dictionary<string, string>? history = null)
        => Send(SentryLevel.Warning, category, message, extra, history);

    public static void Info(string category, string message,
        Dictionary<string, string>? extra = null, Dictionary<string, string>? history = null, string? attemptId = null)
    {
        if (attemptId != null) (extra = extra != null ? new(extra) : new())["attempt_id"] = attemptId;
        Send(SentryLevel.Info, category, message, extra, history);
    }

    /// <summary>Diagnostic event; <paramref name="withContext"/> adds the problem context tags.</summary>
    public static void Diag(string category, string? message = null,
        Dictionary<string, string>? extra = null, bool withContext = true, Dictionary<string, string>? history = null)
    {
        if (withContext && ProblemDiagnosticContext.AppliesTo(category))
        {
            extra = extra != null ? new(extra) : new();
            foreach (var (k, v) in GetProblemContext()) extra.TryAdd(k, v);
        }
        Send(SentryLevel.Info, category, message ?? category, extra, history);
    }

    public static void ApiError(string endpoint, Exception ex, string trigger)
    {
        var tags = ProblemDiagnosticContext.ApiErrorTags(ex);
        tags["endpoint"] = endpoint;
        tags["trigger"] = trigger;
        Send(SentryLevel.Error, "api_error", $"{endpoint}: {ex.GetType().Name}: {ex.Message}", tags, null);
    }

    /// <summary>Security-software facts attached to problem reports.</summary>
    public static IDictionary<string, string> GetProblemContext()
    {
        var names = "";
        try { names = SecurityEnvironment.AvNames ?? ""; } catch { }
        var (suppressed, at) = (false, (DateTime?)null);
        try { (suppressed, at) = new AppSettingsService().GetDrWebExclusionWarningState(); } catch { }
        return ProblemDiagnosticContext.SecurityTags(names, SecurityEnvironment.AvStatus, suppressed, at);
    }

    /// <summary>Short list of the network adapters that are up: "name:type".</summary>
    public static string DescribeNetworkAdapters()
    {
        try
        {
            return string.Join(";", NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Select(n => $"{n.Name}:{n.NetworkInterfaceType}"));
        }
        catch (Exception ex) { return "error_" + ex.GetType().Name; }
    }

    private static void Send(SentryLevel level, string category, string message,
        Dictionary<string, string>? extra, Dictionary<string, string>? history)
    {
        try
        {
            FileLogger.Instance.LogInfo("ErrorReporter", $"[{level}] {category}: {message}");
            SentrySdk.CaptureMessage($"{category}: {message}", scope =>
            {
                scope.SetTag("category", category);
                if (extra != null) foreach (var (k, v) in extra) scope.SetTag(k, v ?? "");
                if (history != null) foreach (var (k, v) in history) scope.SetExtra(k, v);
            }, level);
        }
        catch { }
    }
}
