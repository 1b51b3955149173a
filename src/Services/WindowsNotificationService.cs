/*
 * Windows notification state. IsUserBusy asks the shell whether the user is in a fullscreen
 * application, a presentation or otherwise busy; the desktop widget hides itself while it is.
 * Everywhere else, or when the call fails, the user counts as not busy.
 */
using System.Runtime.InteropServices;

namespace TalriRia.Services;

public static class WindowsNotificationService
{
    // QUERY_USER_NOTIFICATION_STATE values that mean "do not disturb".
    private const int QUNS_BUSY = 2;
    private const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
    private const int QUNS_PRESENTATION_MODE = 4;

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    /// <summary>
    /// True while a fullscreen (or Direct3D fullscreen) app or presentation mode is running;
    /// always false off Windows.
    /// </summary>
    public static bool IsUserBusy()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            if (SHQueryUserNotificationState(out int state) != 0) return false;
            return state is QUNS_BUSY or QUNS_RUNNING_D3D_FULL_SCREEN or QUNS_PRESENTATION_MODE;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("Notifications", "user state query failed: " + ex.Message);
            return false;
        }
    }
}
