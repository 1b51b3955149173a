using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace TalriRia.Services.ClientEnvironment;

/// <summary>
/// Reads this machine's environment for the /main request and applies the OFF levers that /main
/// sends back (<c>env_off</c>, <c>env_apps_off</c>). ClientEnv holds the policy; this class only
/// probes. Windows-only facts (default browser) are skipped elsewhere.
/// </summary>
public static class ClientEnvReader
{
    private static volatile bool _off;
    private static volatile bool _appsOff;

    public static void ApplyLevers(JsonElement? envOff, JsonElement? envAppsOff)
    {
        _off = ClientEnv.IsOff(envOff);
        _appsOff = ClientEnv.IsOff(envAppsOff);
    }

    public static JsonObject? ForRequest() => ClientEnv.ForRequest(_off, () => ClientEnv.Compose(Read(), withApps: !_appsOff));

    private static ClientEnv.Raw Read()
    {
        var os = Environment.OSVersion.Version;
        var culture = CultureInfo.CurrentCulture;
        return new ClientEnv.Raw
        {
            OsMajor = OperatingSystem.IsWindows() ? (os.Build >= 22000 ? "11" : "10") : null,
            Build = OperatingSystem.IsWindows() ? os.Build.ToString(CultureInfo.InvariantCulture) : null,
            Arch = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "x64", Architecture.Arm64 => "arm64", Architecture.X86 => "x86", _ => null
            },
            Languages = new[] { CultureInfo.CurrentUICulture.Name },
            Format = culture.Name,
            TimeZone = TimeZoneInfo.Local.Id,
            Hour24 = !culture.DateTimeFormat.ShortTimePattern.Contains('t'),
            Cores = Environment.ProcessorCount,
            RamMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024),
#if DEBUG
            Channel = "debug",
#else
            Channel = "release",
#endif
            DefaultBrowser = DefaultBrowser(),
            Antivirus = (SecurityEnvironment.AvNames ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries),
        };
    }

    private static string? DefaultBrowser()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
            return ProductCatalog.FromProgId(key?.GetValue("ProgId") as string);
        }
        catch { return null; }
    }
}
