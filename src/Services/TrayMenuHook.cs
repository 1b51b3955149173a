/*
 * Catches the right click on the program's tray icons on Windows so App can show its own menu
 * window instead of the NativeMenu. Avalonia's Win32 backend delivers the tray callback
 * (WM_USER + 1024, wParam = icon id, lParam = mouse message) to its hidden message-only window
 * "AvaloniaMessageWindow <guid>"; Install subclasses that window, and on WM_RBUTTONUP asks
 * RightClicked with the icon's screen rectangle. When it returns true the message is swallowed,
 * otherwise Avalonia handles it as before and shows the NativeMenu. Anywhere else, or if the
 * window is not found, Install only logs: App.axaml's NativeMenu then serves the right click.
 */
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;

namespace TalriRia.Services;

public static class TrayMenuHook
{
    /// <summary>Gets the clicked icon's rectangle in screen pixels; true = a custom menu was shown.</summary>
    public static Func<PixelRect, bool>? RightClicked { get; set; }

    private const uint WM_TRAYMOUSE = 0x0400 + 1024;
    private const int WM_RBUTTONUP = 0x0205;
    private const int GWLP_WNDPROC = -4;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    private delegate IntPtr WndProcDelegate(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    // The delegate must stay reachable for as long as the window uses it.
    private static WndProcDelegate? _proc;
    private static IntPtr _oldProc;

    [StructLayout(LayoutKind.Sequential)]
    private struct NOTIFYICONIDENTIFIER
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID;
        public Guid guidItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowExW(IntPtr parent, IntPtr childAfter, string? className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(IntPtr hWnd, StringBuilder name, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
    private static extern IntPtr CallWindowProc(IntPtr prev, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER identifier, out RECT rect);

    /// <summary>Call on the UI thread, after the tray icons exist.</summary>
    public static void Install()
    {
        if (!OperatingSystem.IsWindows())
        {
            FileLogger.Instance.LogInfo("TrayMenuHook", "not Windows: the tray's NativeMenu serves right click");
            return;
        }
        if (_proc != null) return;
        try
        {
            IntPtr hwnd = FindMessageWindow();
            if (hwnd == IntPtr.Zero)
            {
                FileLogger.Instance.LogWarning("TrayMenuHook", "Avalonia message window not found; NativeMenu stays");
                return;
            }
            _proc = HookProc;
            _oldProc = SetWindowLongPtr(hwnd, GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(_proc));
            if (_oldProc == IntPtr.Zero)
            {
                _proc = null;
                FileLogger.Instance.LogWarning("TrayMenuHook", "subclassing failed; NativeMenu stays");
                return;
            }
            FileLogger.Instance.LogInfo("TrayMenuHook", "installed");
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("TrayMenuHook", "install failed", ex);
        }
    }

    private static IntPtr FindMessageWindow()
    {
        uint pid = (uint)Environment.ProcessId;
        var name = new StringBuilder(256);
        IntPtr hwnd = IntPtr.Zero;
        while ((hwnd = FindWindowExW(HWND_MESSAGE, hwnd, null, null)) != IntPtr.Zero)
        {
            GetWindowThreadProcessId(hwnd, out uint owner);
            if (owner != pid) continue;
            name.Clear();
            GetClassNameW(hwnd, name, name.Capacity);
            if (name.ToString().StartsWith("AvaloniaMessageWindow", StringComparison.Ordinal)) return hwnd;
        }
        return IntPtr.Zero;
    }

    private static IntPtr HookProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WM_TRAYMOUSE && (lParam.ToInt64() & 0xFFFF) == WM_RBUTTONUP && RightClicked is { } handler)
        {
            try
            {
                if (handler(IconRect(hWnd, (uint)wParam.ToInt64()))) return IntPtr.Zero;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("TrayMenuHook", "right click handler failed", ex);
            }
        }
        return CallWindowProc(_oldProc, hWnd, msg, wParam, lParam);
    }

    /// <summary>The icon's rectangle from the shell, else a 1-pixel rectangle at the cursor.</summary>
    private static PixelRect IconRect(IntPtr hWnd, uint id)
    {
        var identifier = new NOTIFYICONIDENTIFIER
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONIDENTIFIER>(),
            hWnd = hWnd,
            uID = id
        };
        if (Shell_NotifyIconGetRect(ref identifier, out RECT r) == 0 && r.Right > r.Left && r.Bottom > r.Top)
            return new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        return GetCursorPos(out POINT p) ? new PixelRect(p.X, p.Y, 1, 1) : default;
    }
}
