/*
 * Switches the window between sharp and rounded chrome, and paints the native background.
 * ApplyCornerStyle stores the style, then ApplyCornerVisuals sets transparency and background,
 * pushes the matching DWM attributes and reshapes the frame. After that the window is resized
 * while keeping the width it had before the switch. CornerClip repeats UpdateCornerClip's radius
 * formula so other layers can match the shape, and the static CornerClipChanged event tells them
 * when to read it again. ApplyWindowBackgroundBrush copies the BgPrimary colour into the native
 * window-class brush. The remaining fields hold sizing, sheet-gesture, navigation and scroll state
 * used by other members of this class.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.ViewModels;
using System;
using Avalonia.Platform;
using System.Runtime.InteropServices;
using TimersDoubleLabel = System.Timers.Timer;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    private readonly AppSettingsService _appSettings;
    private TimersDoubleLabel? _resizeSaveTimer;
    private bool _isFixingMaximize;

    // Enable landscape orientation on Windows tablets
    private const uint ORIENTATION_PREFERENCE_LANDSCAPE = 1;

    [DllImport("user32.dll")]
    private static extern bool SetDisplayAutoRotationPreferences(uint dwOrientation);

    // Background color defense. The window class brush is replaced with
    // BgPrimary so no palette can ever show white while native gaps are resized.
    private const int GCLP_HBRBACKGROUND = -10;
    /// <summary>
    /// Replaces the background brush stored on the window class, which Windows uses when it erases
    /// the client area.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW", SetLastError = true)] private static extern nint SetClassLongPtr(nint hWnd, int nIndex, nint dwNewLong);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hWnd, out RECT lpRect);
    [DllImport("user32.dll")] private static extern int FillRect(nint hDC, ref RECT lprc, nint hbr);
    [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(uint crColor);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint hObject);
    private const int WM_ERASEBKGND = 0x0014;
    private const int WM_PAINT = 0x000F;
    /// <summary>
    /// The GDI brush currently installed on the window class; this window owns it and deletes it
    /// only after a replacement is installed.
    /// </summary>
    private nint _bgBrush;
    private int _paintedW, _paintedH;

    // Corner style — macOS-like window chrome.
    // 0 = default (sharp edges, rely on the OS window border).
    // 1 = rounded (17.5 px radius at canvas width, DWM non-client rendering still enabled).
    // 2 = rounded (same radius, DWM non-client rendering disabled for a fully clean look).
    private const double MacCornerRadius = 17.5;
    private const int DWMWA_NCRENDERING_POLICY = 2;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMNCRP_DISABLED = 1;
    private const int DWMNCRP_ENABLED = 2;
    private const int DWMWCP_DEFAULT = 0;
    private const int DWMWCP_DONOTROUND = 1;
    private const int DWMWA_COLOR_NONE = -2;
    private const int DWMWA_COLOR_DEFAULT = -1;
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Also serves as the highest valid style: ApplyCornerStyle rejects anything above it, and
    /// ApplyDwmCornerStyle compares with &gt;= against it.
    /// </summary>
    private const int DefaultCornerStyle = 2;
    private int _cornerStyle = DefaultCornerStyle;

    private void ApplyCornerStyle(int style)
    {
        // Out-of-range values such as -1 or 3 return with nothing changed and nothing logged.
        if (style < 0 || style > DefaultCornerStyle) return;

        // Preserve the current outer window width across the style switch.
        // Only the OUTER window dimensions matter to the user. Radius scales linearly
        // with width (MacCornerRadius = 17.5), and the border stroke is a fixed visual
        // ~1 device pixel on screen — both handled by the render layer, not the window size.
        var targetW = Width;

        // Must be stored first, because ApplyCornerVisuals, ApplyDwmCornerStyle and
        // UpdateCornerClip all read _cornerStyle rather than taking the style as an argument.
        _cornerStyle = style;
        ApplyCornerVisuals();
        ApplyWindowSizing(authoritative: true);

        // Uses the width captured before the visual and sizing steps ran, so the user's width, not
        // one produced along the way, decides the final size.
        var (w, h) = SnapToAspect(targetW);
        Width = w;
        Height = h;
        ScaleTrafficLights(w);
        FileLogger.Instance.LogInfo("MainWindow", $"Corner style → {style} (window {w}x{h})");
    }

    private void ApplyCornerVisuals()
    {
        // Only style 0 is sharp; styles 1 and 2 both get rounded corners and differ only in their
        // DWM settings.
        bool hasCorners = _cornerStyle != 0;

        // TransparencyLevelHint provides per-pixel alpha for the real macOS-style rounded
        // corners; without it the titlebar strip paints opaque white over the transparent
        // area even after ExtendClientArea(transparent).
        TransparencyLevelHint = hasCorners
            ? new[] { WindowTransparencyLevel.Transparent }
            : Array.Empty<WindowTransparencyLevel>();

        // Rounded styles need a transparent window so the area outside the clipped corners shows
        // through. Style 0 binds to the BgPrimary resource, so its background follows theme
        // changes.
        if (hasCorners)
            Background = Brushes.Transparent;
        else
            Bind(BackgroundProperty, this.GetResourceObservable("BgPrimary"));

        ApplyDwmCornerStyle();
        UpdateCornerClip();
    }

    private void ApplyDwmCornerStyle()
    {
        try
        {
            // The handle is zero before the native window exists; in that case nothing is set and
            // a later call must apply the attributes.
            var handle = this.TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (handle == nint.Zero) return;

            // Style 2 disables non-client rendering and asks for no rounding; style 1 keeps
            // non-client rendering and the default corner preference.
            int ncRendering     = _cornerStyle >= DefaultCornerStyle ? DWMNCRP_DISABLED : DWMNCRP_ENABLED;
            int cornerPrefValue = _cornerStyle >= DefaultCornerStyle ? DWMWCP_DONOTROUND : DWMWCP_DEFAULT;
            // Only style 0 keeps the default border colour; both rounded styles ask DWM to draw no
            // border, leaving WindowOutline as the visible edge.
            int borderColorVal  = _cornerStyle == 0 ? DWMWA_COLOR_DEFAULT : DWMWA_COLOR_NONE;

            // Return codes are ignored, so an unsupported attribute silently leaves that setting
            // unchanged.
            DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPrefValue, sizeof(int));
            DwmSetWindowAttribute(handle, DWMWA_BORDER_COLOR,             ref borderColorVal,  sizeof(int));
            DwmSetWindowAttribute(handle, DWMWA_NCRENDERING_POLICY,       ref ncRendering,     sizeof(int));
        }
        catch
        {
            // DWM attribute unavailable — UpdateCornerClip still shapes the window.
        }
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    private void UpdateCornerClip()
    {
        // Bounds are zero before the first layout pass, which sends the call down the sharp branch
        // below even for rounded styles.
        var dim = RootPanel.Bounds.Size;

        WindowOutline.IsVisible        = _cornerStyle != 0;
        WindowOutline.BorderThickness  = new Thickness(WindowOutlineInset);

        // RootPanel is never clipped; the rounded shape comes from WindowFrame's corner radius
        // together with ClipToBounds.
        RootPanel.Clip = null;

        if (_cornerStyle == 0 || dim.Width <= 0)
        {
            WindowFrame.ClipToBounds = false;
            WindowFrame.CornerRadius = default;
            WindowOutline.CornerRadius = default;
            // Raised on both paths so listeners read CornerClip again even when corners are turned
            // off.
            CornerClipChanged?.Invoke();
            return;
        }

        // The radius scales with panel width against the 393-wide canvas; for example, a panel 352
        // wide gives 17.5 × 352 / 393 ≈ 15.68.
        var radius = MacCornerRadius * dim.Width / CanvasW;
        WindowFrame.CornerRadius = new CornerRadius(radius);
        WindowFrame.ClipToBounds = true;
        WindowOutline.CornerRadius = new CornerRadius(radius);
        CornerClipChanged?.Invoke();
    }

    /// <summary>
    /// Thickness of <see cref="WindowOutline"/> — the canvas-outlines-the-visual
    /// line. Sized at ~1 device pixel (edge-aligned, never blurry) so the border
    /// hugs the rendered shape on every monitor, HiDPI included.
    /// </summary>
    public double WindowOutlineInset =>
        _cornerStyle == 0 ? 0 : 1.0 / (RenderScaling > 0 ? RenderScaling : 1);

    /// <summary>
    /// Clip geometry applied by <see cref="UpdateCornerClip"/> — reused by sibling
    /// chrome layers so they can replicate the same outer shape.
    /// </summary>
    public (Rect Bounds, double Radius) CornerClip
    {
        get
        {
            // Recomputed on every read with the same formula and zero-width guard as
            // UpdateCornerClip, so callers always get the radius for the current bounds; the rect
            // starts at 0,0.
            var dim = RootPanel.Bounds.Size;
            var radius = _cornerStyle == 0 || dim.Width <= 0
                ? 0
                : MacCornerRadius * dim.Width / CanvasW;
            return (new Rect(dim), radius);
        }
    }

    /// <summary>Fires whenever <see cref="CornerClip"/>'s radius may have changed.</summary>
    public static event Action? CornerClipChanged;

    /// <summary>
    /// Does nothing when there is no native handle yet, or when BgPrimary for the current theme
    /// variant is missing or is not a solid colour brush.
    /// </summary>
    private void ApplyWindowBackgroundBrush()
    {
        try
        {
            var handle = this.TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (handle == nint.Zero) return;

            if (!this.TryFindResource("BgPrimary", ActualThemeVariant, out var resource) || resource is not ISolidColorBrush bgBrush)
                return;

            var color = bgBrush.Color;
            // GDI expects red in the low byte, then green, then blue, and alpha is dropped; for
            // example, R=0x12, G=0x34, B=0x56 packs to 0x563412.
            var nativeBrush = CreateSolidBrush(color.R | (uint)color.G << 8 | (uint)color.B << 16);
            if (nativeBrush == nint.Zero) return;

            // The new brush is installed before the old one is deleted, so the class never refers
            // to a freed brush.
            SetClassLongPtr(handle, GCLP_HBRBACKGROUND, nativeBrush);
            if (_bgBrush != nint.Zero)
                DeleteObject(_bgBrush);
            _bgBrush = nativeBrush;
        }
        catch
        {
        }
    }

    private const double AbsMaxWidth = 1000;
    private const double AbsMaxHeight = 1500;
    private const double HeaderStrip = 32;
    /// <summary>
    /// The design canvas size; UpdateCornerClip and CornerClip scale MacCornerRadius by the panel
    /// width relative to CanvasW.
    /// </summary>
    private const double CanvasW = 393.0;
    private const double CanvasH = 640.0;
    private const double DefaultWindowWidth = 352;
    // Window is user-resizable between these two.
    private const double FloorWindowWidth = 288;
    /// <summary>
    /// Together with FloorWindowWidth, this bounds the user-resizable width to 288 to 458, with 352
    /// as the default.
    /// </summary>
    private const double CeilWindowWidth = 458;
    private bool _aspectFixPending;

    // WM_SIZING.wParam — which edge/corner the user is dragging (WMSZ_*).
    private const int WMSZ_LEFT = 1, WMSZ_RIGHT = 2, WMSZ_TOP = 3, WMSZ_BOTTOM = 6,
                      WMSZ_TOPLEFT = 4, WMSZ_TOPRIGHT = 5, WMSZ_BOTTOMLEFT = 7, WMSZ_BOTTOMRIGHT = 8;
    /// <summary>
    /// Holds the WMSZ_* value of the edge being dragged, from the constants above, and 0 when no
    /// resize drag is in progress.
    /// </summary>
    private int _sizingEdge; // 0 = not dragging
    private const int WM_GETMINMAXINFO = 0x0024;
    private const int WM_SIZING = 0x0214;          // 532 — about to resize
    private const int WM_ENTERSIZEMOVE = 0x0231;   // 561 — drag/resize begins
    private const int WM_EXITSIZEMOVE = 0x0232;    // 562 — drag/resize ends

    private const double SheetDragStartThreshold = 6;
    private const double SheetDismissDistance = 110;
    private const double SheetDismissVelocity = 0.8;
    private const double SheetSnapDistance = 30;
    private const double SheetSnapVelocity = 0.4;
    private Point? _sheetDragStart;
    private bool _sheetDragging;
    private double _sheetDragDy;
    private double _sheetScale;
    private double _sheetBaseHeight;
    private bool _sheetExpandable;
    private Transitions? _sheetCardTransitions;
    private ulong _sheetLastMoveTs;
    private double _sheetLastMoveY;
    private double _sheetVelocity;

    private MainViewModel? _modalSubscribedVm;
    private bool _navDrag;
    private bool _navReselectOnRelease;
    private readonly Stopwatch _navPressClock = new();

    private ScrollViewer? _scrollTopSv;
    private double _scrollTopFrom;
    private double _scrollTopLast;
    private double _scrollTopDurationMs;
    private readonly Stopwatch _scrollTopClock = new();

    private const double NavTabMagnify = 0.12;
    private const double NavTabEaseMs = 60;
    private bool _navMagnify;
    private double _navMagnifyLevel;
    private bool _navScaleLoop;
    private readonly Stopwatch _navScaleClock = new();
    private double _navScaleLastMs;

    private MainViewModel? _pageWindowVm;
    private TrafficMonitorWindow? _trafficMonitorWindow;
}
