/*
 * Keeps a portrait desktop window locked to one aspect ratio, sizes it from the screen's work area
 * and saved settings, and reports foreground and background changes to a MainViewModel. The
 * constructor wires everything: view-model events, Avalonia property handlers, a Win32
 * window-procedure hook and deferred page warm-ups. Aspect is enforced on two paths. The hook
 * rewrites the drag rectangle during a user resize, and EnforceAspectOnExternalResize snaps any
 * other size change. They share _sizingEdge so the second path stays idle while a drag is in
 * progress. SnapToAspect is the single place that turns a preferred width into a clamped width and
 * height pair, and both paths call it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Services;
using TalriRia.ViewModels;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;

namespace TalriRia.Views;

public partial class MainWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Starts true, so the first hide is reported as a change. A show that arrives while the flag
    /// is already true is ignored by the visibility handler.
    /// </summary>
    private bool _lastReportedForeground = true;

    public MainWindow()
    {
        InitializeComponent();

        // Each activation tells the view model the app resumed and refreshes chat freshness, then
        // awaits the payment-window hook. DataContext is re-read every time, so a replaced view
        // model receives the calls. An open e-mail sheet ticks only while the window is active.
        Activated += async (_, _) =>
        {
            (DataContext as MainViewModel)?.OnPageWindowAppResumed();
            (DataContext as MainViewModel)?.RefreshChatFreshnessIfSupportOpen();
            (DataContext as MainViewModel)?.EmailSheet?.Start();
            if (DataContext is MainViewModel vm)
            {
                await vm.OnPaymentWindowActivated();
            }
        };
        Deactivated += (_, _) => (DataContext as MainViewModel)?.EmailSheet?.Stop();

        // Runs each time the host creates its content. Any content that is not an
        // OnboardingOverlay is ignored.
        OnboardingHost.ContentCreated += created =>
        {
            if (created is not OnboardingOverlay overlay) return;
            // Finished and Skipped both end onboarding through FinishOnboarding. The boolean tells
            // them apart: false for finished, true for skipped.
            overlay.Finished += i => (DataContext as MainViewModel)?.FinishOnboarding(i, false);
            overlay.Skipped += i => (DataContext as MainViewModel)?.FinishOnboarding(i, true);
            overlay.PageSettled += i => (DataContext as MainViewModel)?.OnOnboardingPage(i);
            overlay.DemoToggleTapped += () => (DataContext as MainViewModel)?.OnOnboardingEvent("onboarding_demo_toggle_tapped", null);
            // The page index travels as a "from=N" detail string. The demo-toggle event sends null
            // instead.
            overlay.AutoAdvanced += i => (DataContext as MainViewModel)?.OnOnboardingEvent("onboarding_auto_advance", $"from={i}");
        };

        // AddHandler with Bubble receives key presses only after child controls have had a chance
        // to handle them.
        DataContextChanged += OnRootDataContextChanged;
        AddHandler(KeyDownEvent, OnRootKeyDown, RoutingStrategies.Bubble);

        // FindControl may return null. In that case the bottom fade is never refreshed on scroll.
        var contentScroll = this.FindControl<ScrollViewer>("ContentScroll");
        if (contentScroll != null)
        {
            contentScroll.ScrollChanged += (_, _) => UpdateContentBottomFade();
        }

        // Only the traffic-light scale follows the window width. The corner clip follows the root
        // panel size and the DPI scaling instead.
        SizeChanged += (_, args) => ScaleTrafficLights(args.NewSize.Width);
        RootPanel.SizeChanged += (_, _) => UpdateCornerClip();
        ScalingChanged += (_, _) => UpdateCornerClip();

        // The field initializer has already set _cornerStyle to 2 before this body runs, so the
        // custom corner visuals are applied at startup.
        if (_cornerStyle != 0)
        {
            ApplyCornerVisuals();
        }
        Opened += (_, _) =>
        {
            if (_cornerStyle != 0) ApplyDwmCornerStyle();
        };
        // The DWM corner style is re-applied after a state or visibility change. The work is
        // posted at Background priority so it runs once the change has settled, and only when the
        // window is Normal and visible.
        PropertyChanged += (_, e) =>
        {
            if (_cornerStyle == 0) return;
            if (e.Property == WindowStateProperty || e.Property == IsVisibleProperty)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (WindowState == WindowState.Normal && IsVisible)
                    {
                        ApplyDwmCornerStyle();
                        CornerClipChanged?.Invoke();
                    }
                }, DispatcherPriority.Background);
            }
        };

        // cornerVm holds the view model currently subscribed to. Switching DataContext detaches
        // the old one first, so debug handlers never pile up across view models.
        MainViewModel? cornerVm = null;
        DataContextChanged += (_, _) =>
        {
            if (cornerVm != null)
            {
                cornerVm.DebugCornerStyleRequested -= ApplyCornerStyle;
                cornerVm.DebugTrafficMonitorRequested -= OpenTrafficMonitor;
            }
            cornerVm = DataContext as MainViewModel;
            if (cornerVm != null)
            {
                cornerVm.DebugCornerStyleRequested += ApplyCornerStyle;
                cornerVm.DebugTrafficMonitorRequested += OpenTrafficMonitor;
            }
        };

        try
        {
            // Any failure here is swallowed, so window construction continues either way.
            SetDisplayAutoRotationPreferences(1u);
        }
        catch { }

        // Must be created before InitializeWindowSize, because ApplyWindowSizing reads the saved
        // size from it. The Closing handler and the debounced save also write through it.
        _appSettings = new AppSettingsService(null);
        InitializeWindowSize();
        // Runs a second, authoritative sizing pass once the window is on its real screen. Only
        // that pass may re-center the window.
        Opened += (_, _) => ApplyWindowSizing(true);

        try
        {
            // If registering the hook fails, there is no drag-time aspect constraint.
            // EnforceAspectOnExternalResize still snaps the size after each change.
            Win32Properties.AddWndProcHookCallback(this, AspectRatioWndProcHook);
        }
        catch { }

        Opened += (_, _) => ApplyWindowBackgroundBrush();
        Opened += (_, _) => RenewalToastArt.EnsureToastHeaderIcon("TalriRia.App");
        // The background brush is rebuilt on every theme switch as well as on open.
        ActualThemeVariantChanged += (_, _) => ApplyWindowBackgroundBrush();

        LogScreenInfo();

        // Warm up the pages in the background so the first navigation is fast.
        DeferredStartup.Enqueue("warm_home", () => { _ = new HomePage(); }, 100);
        DeferredStartup.Enqueue("warm_settings", () => { _ = new SettingsPage(); }, 100);
        DeferredStartup.Enqueue("warm_support", () => { _ = new SupportPage(); }, 100);
        DeferredStartup.Enqueue("warm_sub", () => { _ = new SubscriptionPage(); }, 100);
        DeferredStartup.Enqueue("warm_submgmt", () => { _ = new SubscriptionManagementPage(); }, 100);
        DeferredStartup.Enqueue("warm_sites", () => { _ = new Sites.SitesPage(); }, 100);
        // Enabling the tab-bar glass is queued on the same deferred queue as the page warm-ups,
        // but with its own numeric argument.
        DeferredStartup.Enqueue("tabbar_glass", EnableTabBarGlass, 10);

        // Every Width or Height change is mirrored to a ResponsiveViewModel, checked against the
        // aspect, and restarts the 500 ms save debounce.
        PropertyChanged += (_, e) =>
        {
            if (DataContext is ResponsiveViewModel responsive)
            {
                if (e.Property == WidthProperty)
                    responsive.WindowWidth = Width;
                else if (e.Property == HeightProperty)
                    responsive.WindowHeight = Height;
            }
            if (e.Property == WidthProperty || e.Property == HeightProperty)
            {
                EnforceAspectOnExternalResize();
                DebounceSaveWindowSize();
            }
        };

        // Handles two properties. IsVisible changes are deduplicated against
        // _lastReportedForeground. WindowState changes are logged, undo maximize, and always
        // report.
        PropertyChanged += async (_, e) =>
        {
            if (DataContext is MainViewModel vm && e.Property == IsVisibleProperty)
            {
                // Maximized counts as foreground even though that state is reverted below, so a
                // brief maximize never reads as background.
                bool foreground = IsVisible && (WindowState == WindowState.Normal || WindowState == WindowState.Maximized);
                if (foreground == _lastReportedForeground) return;
                _lastReportedForeground = foreground;
                Services.FileLogger.Instance.LogInfo("MainWindow",
                    "Visibility → " + (foreground ? "foreground (shown from tray)" : "background (hidden to tray)"));
                vm.SetApplicationForegroundState(foreground);
                if (foreground)
                {
                    await vm.OnWindowRestored();
                }
                // Returning here keeps the WindowState branch from also running for a visibility
                // change.
                return;
            }

            if (DataContext != null && e.Property == WindowStateProperty && DataContext is MainViewModel stateVm)
            {
                try
                {
                    Services.FileLogger.Instance.LogInfo("MainWindow", "========================================");
                    Services.FileLogger.Instance.LogInfo("MainWindow", $"WINDOW STATE: {WindowState} | Size: {Width}x{Height} | Pos: {Position}");
                    Services.FileLogger.Instance.LogInfo("MainWindow", "========================================");
                }
                catch { }

                // Maximizing is not allowed: drop straight back to the normal state.
                if (WindowState == WindowState.Maximized && !_isFixingMaximize)
                {
                    // The flag stops the posted revert from re-triggering this branch. It also
                    // lets FixMaximizedBounds maximize deliberately without being undone here.
                    _isFixingMaximize = true;
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            WindowState = WindowState.Normal;
                        }
                        finally
                        {
                            _isFixingMaximize = false;
                        }
                    }, DispatcherPriority.Background);
                }

                // No deduplication here. The flag is still updated so that the next visibility
                // change is compared with this latest report.
                bool foreground = IsVisible && (WindowState == WindowState.Normal || WindowState == WindowState.Maximized);
                _lastReportedForeground = foreground;
                stateVm.SetApplicationForegroundState(foreground);
                if (foreground)
                {
                    Services.FileLogger.Instance.LogInfo("MainWindow", "Window is foreground, calling OnWindowRestored()");
                    await stateVm.OnWindowRestored();
                    Services.FileLogger.Instance.LogInfo("MainWindow", "OnWindowRestored() completed");
                }
                else
                {
                    Services.FileLogger.Instance.LogInfo("MainWindow", "Window is background/minimized, skipping OnWindowRestored()");
                }
                Services.FileLogger.Instance.LogInfo("MainWindow", "========================================");
            }
        };

        // The stack trace is logged so the caller that asked to close can be identified. A logging
        // failure cannot stop the hide.
        Closing += (_, e) =>
        {
            try
            {
                var trace = new StackTrace(true);
                Services.FileLogger.Instance.LogInfo("MainWindow", "========================================");
                Services.FileLogger.Instance.LogInfo("MainWindow", "🚪 CLOSING EVENT TRIGGERED");
                Services.FileLogger.Instance.LogInfo("MainWindow", $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                Services.FileLogger.Instance.LogInfo("MainWindow", $"WindowState: {WindowState}");
                Services.FileLogger.Instance.LogInfo("MainWindow", $"IsVisible: {IsVisible}");
                Services.FileLogger.Instance.LogInfo("MainWindow", "Stack trace:");
                Services.FileLogger.Instance.LogInfo("MainWindow", trace.ToString());
                Services.FileLogger.Instance.LogInfo("MainWindow", "========================================");
            }
            catch (Exception) { }

            try
            {
                // Saved directly rather than through the 500 ms debounce. A minimized or
                // zero-sized window is never written.
                if (WindowState == WindowState.Normal && Width > 0 && Height > 0)
                {
                    _appSettings.SaveWindowSize(Width, Height);
                    Services.FileLogger.Instance.LogInfo("MainWindow", $"Window size saved: {Width}x{Height}");
                }
            }
            catch (Exception ex)
            {
                Services.FileLogger.Instance.LogWarning("MainWindow", "Failed to save window size: " + ex.Message);
            }

            // Closing only hides the window; the app keeps running in the tray.
            e.Cancel = true;
            Services.FileLogger.Instance.LogInfo("MainWindow", "Hiding window (minimizing to tray)");
            // Hide flips IsVisible. The visibility handler then reports background to the view
            // model, unless the window was already reported as background.
            Hide();
            Services.FileLogger.Instance.LogInfo("MainWindow", "Window hidden successfully");
        };
    }

    /// <summary>
    /// Height is the header strip plus the width scaled by CanvasH/CanvasW. For example, with a 40
    /// strip and a 1:2 canvas, a width of 400 gives 40 + 800 = 840.
    /// </summary>
    private double HeightForWidth(double w) => HeaderStrip + w * CanvasH / CanvasW;

    /// <summary>Corner-button scale from the window width, capped at 2x.
    /// Re-applied on resize.</summary>
    private void ScaleTrafficLights(double width)
    {
        if (width <= 0) return;
        // Scales against CanvasW. A width of 1.5×CanvasW gives a scale of 1.5, and 3×CanvasW is
        // held at 2.
        double s = Math.Min(2, width / CanvasW);
        TrafficLights.RenderTransform = new ScaleTransform(s, s);
    }

    /// <summary>
    /// Inverse of HeightForWidth: the header strip is removed before scaling. With the same 40
    /// strip and 1:2 canvas, a height of 840 gives (840 − 40) / 2 = 400.
    /// </summary>
    private double WidthForHeight(double h) => (h - HeaderStrip) * CanvasW / CanvasH;

    private void EnforceAspectOnExternalResize()
    {
        // Skipped while a snap is already queued, while a drag edge is active (the hook owns that
        // resize), and when the window is not Normal.
        if (_aspectFixPending || _sizingEdge != 0 || WindowState != WindowState.Normal) return;
        double w = ClientSize.Width;
        double h = ClientSize.Height;
        if (w <= 1 || h <= 1) return;
        // A 1.5 tolerance absorbs rounding. For example, a width of 400 with a height of 841
        // against an expected 840 is left alone.
        if (Math.Abs(h - HeightForWidth(w)) <= 1.5) return;  // already at aspect (incl. min corner)
        _aspectFixPending = true;
        // The snap is posted rather than applied inside the property change, so the new Width and
        // Height do not re-enter this handler mid-update. The state is re-checked when the post
        // runs.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (_sizingEdge == 0 && WindowState == WindowState.Normal)
                {
                    var (cw, ch) = SnapToAspect(ClientSize.Width);
                    // Each dimension is written only when it is off by more than 1. Because of
                    // that, a snapped size does not trigger another correction.
                    if (Math.Abs(ClientSize.Width - cw) > 1) Width = cw;
                    if (Math.Abs(ClientSize.Height - ch) > 1) Height = ch;
                }
            }
            finally { _aspectFixPending = false; }
        }, DispatcherPriority.Background);
    }

    /// <summary>Snap (width, height) to the portrait aspect, preferring <paramref name="desiredW"/>
    /// and clamping both dimensions to the window's current min/max.</summary>
    private (double W, double H) SnapToAspect(double desiredW)
    {
        // Width is clamped to [MinWidth, MaxWidth] first and height is derived from it. If the
        // height falls outside its own range, height wins and width is re-derived. For example, if
        // the derived height exceeds MaxHeight, height becomes MaxHeight and width becomes
        // WidthForHeight(MaxHeight), but never below MinWidth.
        double w = Math.Max(MinWidth, Math.Min(desiredW, MaxWidth));
        double h = HeightForWidth(w);
        if (h > MaxHeight) { h = MaxHeight; w = Math.Max(MinWidth, WidthForHeight(h)); }
        if (h < MinHeight) { h = MinHeight; w = Math.Min(WidthForHeight(h), MaxWidth); }
        // Both values are rounded, so callers compare and assign whole logical units.
        return (Math.Round(w), Math.Round(h));
    }

    // Win32 hook that keeps the window on the portrait aspect while the user resizes it.
    private nint AspectRatioWndProcHook(nint hWnd, uint msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case 0x000F: // WM_PAINT: remember the client size that was painted
            {
                if (GetClientRect(hWnd, out var painted))
                {
                    // The painted client size tells WM_ERASEBKGND which strips a growing resize
                    // has exposed before Avalonia repaints them.
                    _paintedW = painted.Right - painted.Left;
                    _paintedH = painted.Bottom - painted.Top;
                }
                break;
            }
            case 0x0014: // WM_ERASEBKGND
            {
                if (_cornerStyle != 0)
                {
                    // With custom corners, erasing is suppressed entirely by reporting the
                    // background as already erased.
                    handled = true;
                    return 1;
                }
                // Without a brush, or if the client rectangle cannot be read, erasing falls back
                // to default handling.
                if (_bgBrush != IntPtr.Zero && GetClientRect(hWnd, out var client))
                {
                    int clientW = client.Right - client.Left;
                    int clientH = client.Bottom - client.Top;
                    // Fill the strips exposed beyond the last painted size.
                    if (clientW > _paintedW)
                    {
                        var right = new RECT { Left = _paintedW, Top = 0, Right = clientW, Bottom = clientH };
                        FillRect(wParam, ref right, _bgBrush);
                    }
                    if (clientH > _paintedH)
                    {
                        var bottom = new RECT { Left = 0, Top = _paintedH, Right = clientW, Bottom = clientH };
                        FillRect(wParam, ref bottom, _bgBrush);
                    }
                    handled = true;
                    return 1;
                }
                break;
            }
            case 0x0024: // WM_GETMINMAXINFO
            {
                // When the limits are written, the message is marked handled and returns 0.
                // Otherwise the system supplies its own min/max track sizes.
                if (ApplyTrackSizeLimits(hWnd, lParam))
                {
                    handled = true;
                    return 0;
                }
                break;
            }
            case 0x0231: // WM_ENTERSIZEMOVE
            {
                // Clears any stale edge at the start of a move or resize. A plain move never sends
                // WM_SIZING, so the edge stays 0.
                _sizingEdge = 0;
                break;
            }
            case 0x0214: // WM_SIZING
            {
                // The edge is stored even when the window is not Normal. That keeps
                // EnforceAspectOnExternalResize idle until WM_EXITSIZEMOVE clears it.
                _sizingEdge = wParam.ToInt32();
                if (WindowState == WindowState.Normal && ConstrainSizingRect(_sizingEdge, lParam))
                {
                    handled = true;
                    return 1;
                }
                break;
            }
            case 0x0232: // WM_EXITSIZEMOVE: settle on the exact aspect from the final border
            {
                int edge = _sizingEdge;
                _sizingEdge = 0;
                if (edge != 0 && WindowState == WindowState.Normal)
                {
                    // A top or bottom drag changes height, so width is derived from height. Every
                    // other edge lets width lead.
                    bool heightLeads = edge == 3 || edge == 6;  // top or bottom edge
                    // Posted so the final ClientSize has been applied before it is read and
                    // snapped.
                    Dispatcher.UIThread.Post(() =>
                    {
                        double cw = ClientSize.Width;
                        double ch = ClientSize.Height;
                        if (cw <= 0 || ch <= 0) return;
                        var (tw, th) = SnapToAspect(heightLeads ? WidthForHeight(ch) : cw);
                        if (Math.Abs(cw - tw) > 1) Width = tw;
                        if (Math.Abs(ch - th) > 1) Height = th;
                    });
                }
                break;
            }
        }
        return 0;
    }

    /// <summary>Writes the min/max track sizes (client bounds plus the non-client frame,
    /// in physical pixels) into the MINMAXINFO at <paramref name="lParam"/>.</summary>
    private bool ApplyTrackSizeLimits(nint hWnd, nint lParam)
    {
        try
        {
            // Returns false until both minimums are positive, so the system defaults stay in force
            // before the first sizing pass.
            if (MinWidth <= 0 || MinHeight <= 0) return false;
            double scale = RenderScaling > 0 ? RenderScaling : 1;
            int frameW = 0;
            int frameH = 0;
            if (GetWindowRect(hWnd, out var windowRect) && GetClientRect(hWnd, out var clientRect))
            {
                // The frame is the window rectangle minus the client rectangle, in physical
                // pixels. It stays 0 if either rectangle cannot be read.
                frameW = Math.Max(0, windowRect.Right - windowRect.Left - (clientRect.Right - clientRect.Left));
                frameH = Math.Max(0, windowRect.Bottom - windowRect.Top - (clientRect.Bottom - clientRect.Top));
            }
            var info = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            // The logical minimum is converted to physical pixels and the frame added back. For
            // example, MinWidth 360 at scale 1.5 with a 16 px frame gives 540 + 16 = 556.
            info.ptMinTrackSize.X = (int)Math.Round(MinWidth * scale) + frameW;
            info.ptMinTrackSize.Y = (int)Math.Round(MinHeight * scale) + frameH;
            // An infinite or non-positive maximum leaves the system's max track size untouched.
            if (!double.IsInfinity(MaxWidth) && MaxWidth > 0)
                info.ptMaxTrackSize.X = (int)Math.Round(MaxWidth * scale) + frameW;
            if (!double.IsInfinity(MaxHeight) && MaxHeight > 0)
                info.ptMaxTrackSize.Y = (int)Math.Round(MaxHeight * scale) + frameH;
            Marshal.StructureToPtr(info, lParam, false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Rewrites the live drag rectangle so the client area stays on the aspect,
    /// keeping the edge opposite the dragged one fixed.</summary>
    private bool ConstrainSizingRect(int edge, nint lParam)
    {
        try
        {
            // Only the eight Win32 WMSZ edge codes (1–8) are handled. Any other value leaves the
            // drag rectangle as it is.
            if (edge < 1 || edge > 8) return false;
            var rect = Marshal.PtrToStructure<RECT>(lParam);
            double scale = RenderScaling > 0 ? RenderScaling : 1;
            // Frame thickness here is in logical units, from FrameSize minus ClientSize. When
            // FrameSize is null it falls back to 0.
            double frameW = (FrameSize?.Width ?? ClientSize.Width) - ClientSize.Width;
            double frameH = (FrameSize?.Height ?? ClientSize.Height) - ClientSize.Height;
            if (frameW < 0) frameW = 0;
            if (frameH < 0) frameH = 0;
            // The physical drag rectangle is converted to a logical client size before snapping.
            // For example, 560 px at scale 1.4 with a 0 frame gives 400.
            double clientW = (rect.Right - rect.Left) / scale - frameW;
            double clientH = (rect.Bottom - rect.Top) / scale - frameH;
            bool heightLeads = edge == 3 || edge == 6;  // top or bottom edge
            var (w, h) = SnapToAspect(heightLeads ? WidthForHeight(clientH) : clientW);
            int pxW = (int)Math.Round((w + frameW) * scale);
            int pxH = (int)Math.Round((h + frameH) * scale);
            // An unchanged rectangle returns false, so the message is not marked handled.
            if (pxW == rect.Right - rect.Left && pxH == rect.Bottom - rect.Top) return false;

            // By WMSZ numbering, 1, 4 and 7 are the left-side edges and 3, 4 and 5 the top-side
            // edges. Those sides move, and the opposite side stays anchored.
            bool moveLeft = edge == 1 || edge == 4 || edge == 7;
            bool moveTop = edge == 3 || edge == 4 || edge == 5;
            if (moveLeft) rect.Left = rect.Right - pxW;
            else rect.Right = rect.Left + pxW;
            if (moveTop) rect.Top = rect.Bottom - pxH;
            else rect.Bottom = rect.Top + pxH;
            Marshal.StructureToPtr(rect, lParam, false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void InitializeWindowSize()
    {
        ApplyWindowSizing(false);
    }

    /// <summary>
    /// Derives the min/max bounds from the portrait aspect and the screen's work area,
    /// then applies the saved (or default) size.
    ///
    /// Called at startup with <paramref name="authoritative"/>=false, and again once the
    /// window has opened with <paramref name="authoritative"/>=true, when it is on its
    /// real screen. Only the authoritative pass re-centers the window.
    /// </summary>
    private void ApplyWindowSizing(bool authoritative)
    {
        Avalonia.Platform.Screen? screen;
        double waW, waH;
        try
        {
            // The authoritative pass uses the window's own screen; the initial pass
            // uses Primary (or the first screen).
            screen = authoritative ? this.Screens.ScreenFromWindow(this) : null;
            // A missing or non-positive-scaling screen skips sizing entirely, and MinWidth and
            // MaxWidth stay as they were.
            screen ??= this.Screens.Primary ?? this.Screens.All.FirstOrDefault();
            if (screen == null || screen.Scaling <= 0) { LogScreen($"ApplyWindowSizing(auth={authoritative}): screen unavailable, skipped"); return; }
            var wa = screen.WorkingArea;
            waW = wa.Width / screen.Scaling;   // workarea is in physical px
            waH = wa.Height / screen.Scaling;  // -> logical
        }
        catch { return; }

        // The width is taken as the one whose height fills 90% of the work area. The next line
        // does the same with 80% of it.
        double hCap = WidthForHeight(waH * 0.9);          // height capped to 90% of the work area
        double dismissCap = WidthForHeight(waH * 0.8);
        // The floor width is the smallest of DefaultWindowWidth, hCap and dismissCap, but never
        // below FloorWindowWidth. On a short screen the floor therefore shrinks, down to
        // FloorWindowWidth.
        double floorW = Math.Max(FloorWindowWidth, Math.Min(DefaultWindowWidth, Math.Min(hCap, dismissCap)));
        MinWidth = Math.Round(floorW);
        MinHeight = Math.Round(HeightForWidth(floorW));
        // The upper width is the smallest of CeilWindowWidth, hCap, AbsMaxWidth and 90% of the
        // work-area width. It is never allowed below the floor, so MaxWidth is always at least
        // MinWidth.
        double absCap = Math.Max(floorW, Math.Min(CeilWindowWidth, Math.Min(hCap, Math.Min(AbsMaxWidth, waW * 0.9))));
        double absCapH = HeightForWidth(absCap);
        // Portrait: the external-resize enforce path clamps against MaxWidth/MaxHeight.
        MaxWidth = Math.Round(absCap);
        MaxHeight = Math.Round(absCapH);
        double? saved = null;
        try
        {
            var p = _appSettings.GetWindowSize();
            // A stored width outside [FloorWindowWidth, AbsMaxWidth] is ignored, and the floor
            // width is used instead.
            if (p.HasValue && p.Value.Width >= FloorWindowWidth && p.Value.Width <= AbsMaxWidth)
                saved = p.Value.Width;
            // Migrate the retired smaller default (<= 353, never deliberately saved).
            if (saved.HasValue && saved.Value <= 353 && floorW < DefaultWindowWidth)
                saved = null;
        }
        catch { }

        // A saved width is capped at absCap before snapping, so a size saved on a larger screen
        // shrinks to fit this one.
        var (tw, th) = saved.HasValue
            ? SnapToAspect(Math.Min(saved.Value, absCap))
            : SnapToAspect(floorW);
        // Compared before assignment. Re-centering happens only when this pass actually changed
        // the size.
        bool changed = Math.Abs(Width - tw) > 1 || Math.Abs(Height - th) > 1;
        Width = tw;
        Height = th;
        if (authoritative && changed && WindowState == WindowState.Normal)
        {
            try
            {
                // Center in the work area of the window's own screen (physical pixels).
                var ownScreen = this.Screens.ScreenFromWindow(this) ?? this.Screens.Primary;
                if (ownScreen != null)
                {
                    var wa = ownScreen.WorkingArea; double scale = ownScreen.Scaling;
                    // Work-area coordinates are physical, so the logical size is scaled before
                    // centering. For example, a 1920-wide area at scale 1.5 with tw 400 gives X +
                    // (1920 − 600) / 2 = X + 660.
                    Position = new PixelPoint(
                        wa.X + (int)((wa.Width - tw * scale) / 2),
                        wa.Y + (int)((wa.Height - th * scale) / 2));
                }
            }
            catch { }
        }
        LogScreen($"Portrait window size: {tw}x{th} max={absCap:F0}x{absCapH:F0} " +
                  $"(workarea {waW:F0}x{waH:F0}, auth={authoritative})");
    }

    /// <summary>
    /// Debounced save of window size (saves only after 500ms of no changes).
    /// </summary>
    private void DebounceSaveWindowSize()
    {
        if (WindowState != WindowState.Normal || Width <= 0 || Height <= 0)
            return;
            
        // Each call disposes the previous timer and starts a fresh one-shot, so only the last
        // change in a burst is saved.
        _resizeSaveTimer?.Stop();
        _resizeSaveTimer?.Dispose();
        
        _resizeSaveTimer = new System.Timers.Timer(500);
        _resizeSaveTimer.AutoReset = false;
        _resizeSaveTimer.Elapsed += (s, e) =>
        {
            try
            {
                // Elapsed fires on a thread-pool thread. The save is posted to the UI thread, and
                // the window state is re-checked there.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (WindowState == WindowState.Normal && Width > 0 && Height > 0)
                    {
                        _appSettings.SaveWindowSize(Width, Height);
                    }
                });
            }
            catch { /* Ignore - Timer may be disposed or dispatcher unavailable */ }
        };
        _resizeSaveTimer.Start();
    }

    // Manual maximize bounds correction
    private void FixMaximizedBounds()
    {
        // Acts only on a maximized window and never while a correction is already in flight.
        if (_isFixingMaximize || WindowState != WindowState.Maximized) return;

        try
        {
            // Get actual working area for this window
            var screen = this.Screens.ScreenFromWindow(this) ?? this.Screens.Primary;
            if (screen == null) return;

            var workingArea = screen.WorkingArea;
            var scale = screen.Scaling;
            
            // Convert to logical pixels
            var logicalX = (int)(workingArea.X / scale);
            var logicalY = (int)(workingArea.Y / scale);
            var logicalWidth = (int)(workingArea.Width / scale);
            var logicalHeight = (int)(workingArea.Height / scale);

            // Check if window bounds exceed working area
            if (   Width < logicalWidth - 50 
                || Height < logicalHeight - 50 
                || Position.X > logicalX + 50 
                || Position.Y > logicalY + 50)
            {
                Services.FileLogger.Instance.LogWarning("MainWindow",
                    $"FixMaximizedBounds: correcting! Window={Width}x{Height} at {Position}, " +
                    $"WorkArea={logicalWidth}x{logicalHeight} at ({logicalX},{logicalY})");

                // Set across the restore and re-maximize, so the WindowState handler does not
                // immediately revert the maximize.
                _isFixingMaximize = true;

                try
                {
                    // Temporarily restore, set correct bounds, then maximize
                    WindowState = WindowState.Normal;
                    Position = new PixelPoint(workingArea.X, workingArea.Y);
                    Width = logicalWidth;
                    Height = logicalHeight;
                    WindowState = WindowState.Maximized;
                }
                finally
                {
                    _isFixingMaximize = false;
                }
            }
        }
        catch (Exception ex)
        {
            Services.FileLogger.Instance.LogError("MainWindow", "FixMaximizedBounds failed: " + ex.Message);
        }
    }

    private void OnChangeServerClick(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.ChangeServerCommand.Execute(null);
        }
    }

    private void OnOverlayClick(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Only the first visible dialog is cancelled, in the order confirm, exit, update. A
            // tap with none of these visible does nothing.
            if (vm.IsConfirmDialogVisible)
                vm.CancelConfirmDialogCommand.Execute(null);
            else if (vm.IsExitDialogVisible)
                vm.CancelExitCommand.Execute(null);
            else if (vm.IsUpdateCloseVisible)
                vm.CancelUpdateDialogCommand.Execute(null);
        }
    }

    private void OnSmartModeOverlayClick(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Closes the smart-mode dialog on any backdrop tap, without checking whether it is
            // visible.
            vm.CloseSmartModeDialogCommand.Execute(null);
        }
    }

    private void OnDialogClick(object? sender, PointerPressedEventArgs e)
    {
        // Prevent click from propagating to overlay
        e.Handled = true;
    }

    // Tap on the scrim (outside the dialog panel) dismisses the active dialog.
    // The panel handles its own taps (OnDialogClick), so only the scrim reaches here.
    private void OnScrimClick(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Same first-match order as OnOverlayClick, but it covers the error and smart-mode dialogs
        // instead of the update dialog.
        if (vm.IsConfirmDialogVisible)        vm.CancelConfirmDialogCommand.Execute(null);
        else if (vm.IsExitDialogVisible)      vm.CancelExitCommand.Execute(null);
        else if (vm.IsErrorDialogVisible)     vm.CloseErrorDialogCommand.Execute(null);
        else if (vm.IsSmartModeDialogVisible) vm.CloseSmartModeDialogCommand.Execute(null);
    }
}
