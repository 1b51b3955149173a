using Microsoft.Win32;

namespace TalriRia.Services;

/// <summary>
/// Registers the program's toast identity (AppUserModelId) with its display name and header icon,
/// so that Windows shows renewal toasts under the app's name and icon. Windows only; elsewhere it
/// does nothing.
/// </summary>
public static class RenewalToastArt
{
    public static void EnsureToastHeaderIcon(string appUserModelId)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalriRia");
            Directory.CreateDirectory(dir);
            var icon = Path.Combine(dir, "toast_icon.png");
            if (!File.Exists(icon))
            {
                using var src = Avalonia.Platform.AssetLoader.Open(new Uri("avares://TalriRia/Assets/icons/app_icon.png"));
                using var dst = File.Create(icon);
                src.CopyTo(dst);
            }
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + appUserModelId);
            key.SetValue("DisplayName", "TalriRia");
            key.SetValue("IconUri", icon);
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("RenewalToastArt", "toast icon registration failed: " + ex.Message);
        }
    }
}
