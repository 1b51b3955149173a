using System.Management;

namespace TalriRia.Services;

/// <summary>
/// Antivirus products registered with Windows Security Center (WMI SecurityCenter2), for problem
/// reports. Null where they can't be read (not Windows, WMI refused).
/// </summary>
public static class SecurityEnvironment
{
    private static readonly Lazy<string?> Names = new(Query);

    public static string? AvNames => Names.Value;

    /// <summary>"ok" when the query ran, else why it did not.</summary>
    public static string AvStatus { get; private set; } = "not_queried";

    private static string? Query()
    {
        if (!OperatingSystem.IsWindows()) { AvStatus = "unsupported"; return null; }
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct");
            var names = searcher.Get().Cast<ManagementObject>().Select(o => o["displayName"]?.ToString())
                .Where(n => !string.IsNullOrEmpty(n)).Distinct();
            AvStatus = "ok";
            return string.Join(",", names);
        }
        catch (Exception ex)
        {
            AvStatus = "error_" + ex.GetType().Name;
            return null;
        }
    }
}
