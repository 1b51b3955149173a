/*
 * Code-behind for the main window that turns window, layout and onboarding events into calls on
 * the view model and re-applies sizing, corner styling and background. Foreground state comes from
 * the IsVisible and WindowState changes, and the handler keeps the last reported value to skip
 * repeats. Maximizing is undone on a later dispatcher pass. Closing is always cancelled: the size
 * is saved and the window is hidden. The page panel follows PageWindowWebRequested from the
 * subscribed view model, which recreates, hides or lays out a single web view in the host panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using TalriRia.Controls;
using TalriRia.ViewModels;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Runtime.InteropServices;
using TalriRia.Services;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    private static readonly string[] NavTabNames = { "NavTab0", "NavTab1", "NavTab2", "NavTab3" };

    /// <summary>
    /// Each call re-reads DataContext, so when it is not a MainViewModel all three steps do
    /// nothing; only the payment step is awaited, and it runs after the resume and chat refresh
    /// calls.
    /// </summary>
    private async void OnWindowActivated(object? sender, EventArgs e)
    {
        (DataContext as MainViewModel)?.OnPageWindowAppResumed();
        (DataContext as MainViewModel)?.RefreshChatFreshnessIfSupportOpen();
        if (DataContext is MainViewModel __vm) await __vm.OnPaymentWindowActivated();
    }

    /// <summary>
    /// Only an OnboardingOverlay gets handlers. Each lambda reads DataContext when the event fires,
    /// so the events reach whatever view model is current at that moment. Finished and Skipped
    /// differ only in the userSkipped flag, and an auto-advance from page 2 is reported with the
    /// detail "from=2".
    /// </summary>
    private void OnOnboardingHostContent(Control? created)
    {
        if (created is not OnboardingOverlay o) return;
        o.Finished += idx => (DataContext as MainViewModel)?.FinishOnboarding(idx, userSkipped: false);
        o.Skipped += idx => (DataContext as MainViewModel)?.FinishOnboarding(idx, userSkipped: true);
        o.PageSettled += idx => (DataContext as MainViewModel)?.OnOnboardingPage(idx);
        o.DemoToggleTapped += () => (DataContext as MainViewModel)?.OnOnboardingEvent("onboarding_demo_toggle_tapped");
        o.AutoAdvanced += idx => (DataContext as MainViewModel)?.OnOnboardingEvent("onboarding_auto_advance", $"from={idx}");
    }

    private void OnContentScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        UpdateContentBottomFade();
    }

    private void OnContentAreaSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        ScaleTrafficLights(args.NewSize.Width);
    }

    private void OnCornerClipSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateCornerClip();
    }

    private void OnCornerClipRequested(object? sender, EventArgs e)
    {
        UpdateCornerClip();
    }

    private void OnCornerStyleRefresh(object? sender, EventArgs e)
    {
        // A zero style means no native corner style is used, so a refresh request does nothing.
        if (_cornerStyle != 0)
        {
            ApplyDwmCornerStyle();
        }
    }

    private void OnCornerStatePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (_cornerStyle == 0)
        {
            return;
        }

        // Posting at Background priority lets the state or visibility change settle first, so the
        // style and clip are re-applied only once the window is back to Normal and visible, not
        // while it is minimized, maximized or hidden.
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
    }

    private void OnWindowSizingRequested(object? sender, EventArgs e)
    {
        ApplyWindowSizing(true);
    }

    private void OnBackgroundThemeChanged(object? sender, EventArgs e)
    {
        ApplyWindowBackgroundBrush();
    }

    private void OnBackgroundSettingsChanged(object? sender, EventArgs e)
    {
        ApplyWindowBackgroundBrush();
    }

    private void OnSizePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // A single notification carries one property, so at most one of WindowWidth or
        // WindowHeight is updated per call.
        if (DataContext != null)
        {
            if (e.Property == WidthProperty && DataContext is ResponsiveViewModel widthVm)
            {
                widthVm.WindowWidth = Width;
            }
            else if (e.Property == HeightProperty && DataContext is ResponsiveViewModel heightVm)
            {
                heightVm.WindowHeight = Height;
            }
        }

        // Both axes run aspect enforcement and the debounced save, including changes made by code
        // rather than by the user.
        if (e.Property == WidthProperty || e.Property == HeightProperty)
        {
            EnforceAspectOnExternalResize();
            DebounceSaveWindowSize();
        }
    }

    private async void OnForegroundPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Foreground means visible and either Normal or Maximized, so a minimized window counts as
        // background. The comparison with _lastReportedForeground drops repeated visibility
        // events, so SetApplicationForegroundState and OnWindowRestored run once per real change.
        if (DataContext is MainViewModel vm && e.Property == IsVisibleProperty)
        {
            var isForeground = IsVisible && (WindowState == WindowState.Normal || WindowState == WindowState.Maximized);
            if (isForeground == _lastReportedForeground)
            {
                return;
            }

            _lastReportedForeground = isForeground;
            FileLogger.Instance.LogInfo("MainWindow", "Visibility → " + (isForeground ? "foreground (shown from tray)" : "background (hidden to tray)"));
            vm.SetApplicationForegroundState(isForeground);
            if (isForeground)
            {
                await vm.OnWindowRestored();
            }
            return;
        }

        if (DataContext != null && e.Property == WindowStateProperty && DataContext is MainViewModel stateVm)
        {
            // Logging failures are swallowed so they cannot stop the state handling below.
            try
            {
                FileLogger.Instance.LogInfo("MainWindow", "========================================");
                FileLogger.Instance.LogInfo("MainWindow", $"WINDOW STATE: {WindowState} | Size: {Width}x{Height} | Pos: {Position}");
                FileLogger.Instance.LogInfo("MainWindow", "========================================");
            }
            catch
            {
            }

            // The _isFixingMaximize guard keeps a second reset from being queued while one is
            // pending, and finally clears it even if setting the state throws. Until the posted
            // reset runs, the window is still Maximized, so the code below reports it as
            // foreground.
            if (WindowState == WindowState.Maximized && !_isFixingMaximize)
            {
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

            // Unlike the visibility branch, this reports on every state change with no dedupe, so
            // each Minimized to Normal change while visible awaits OnWindowRestored again. It also
            // updates _lastReportedForeground so the visibility branch compares against the latest
            // value.
            var isForeground = IsVisible && (WindowState == WindowState.Normal || WindowState == WindowState.Maximized);
            _lastReportedForeground = isForeground;
            stateVm.SetApplicationForegroundState(isForeground);
            if (isForeground)
            {
                FileLogger.Instance.LogInfo("MainWindow", "Window is foreground, calling OnWindowRestored()");
                await stateVm.OnWindowRestored();
                FileLogger.Instance.LogInfo("MainWindow", "OnWindowRestored() completed");
            }
            else
            {
                FileLogger.Instance.LogInfo("MainWindow", "Window is background/minimized, skipping OnWindowRestored()");
            }
            FileLogger.Instance.LogInfo("MainWindow", "========================================");
        }
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        try
        {
            // The stack trace records which code path asked for the close.
            var stackTrace = new StackTrace(true);
            FileLogger.Instance.LogInfo("MainWindow", "========================================");
            FileLogger.Instance.LogInfo("MainWindow", "🚪 CLOSING EVENT TRIGGERED");
            FileLogger.Instance.LogInfo("MainWindow", $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            FileLogger.Instance.LogInfo("MainWindow", $"WindowState: {WindowState}");
            FileLogger.Instance.LogInfo("MainWindow", $"IsVisible: {IsVisible}");
            FileLogger.Instance.LogInfo("MainWindow", "Stack trace:");
            FileLogger.Instance.LogInfo("MainWindow", stackTrace.ToString());
            FileLogger.Instance.LogInfo("MainWindow", "========================================");
        }
        catch (Exception)
        {
        }

        try
        {
            // Only a Normal window with positive dimensions is saved, so a minimized or maximized
            // size never replaces the stored size.
            if (WindowState == WindowState.Normal && Width > 0 && Height > 0)
            {
                _appSettings.SaveWindowSize(Width, Height);
                FileLogger.Instance.LogInfo("MainWindow", $"Window size saved: {Width}x{Height}");
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("MainWindow", "Failed to save window size: " + ex.Message);
        }

        // Cancelling means this handler never lets the window close; the window is only hidden and
        // the process keeps running.
        e.Cancel = true;
        FileLogger.Instance.LogInfo("MainWindow", "Hiding window (minimizing to tray)");
        Hide();
        FileLogger.Instance.LogInfo("MainWindow", "Window hidden successfully");
    }

    private void LogScreenInfo()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== Screen Information ===");

            var screens = Screens.All;
            sb.AppendLine($"Total screens: {screens.Count}");

            // Screens are numbered from 1 in the text. Bounds is the whole monitor and WorkingArea
            // leaves out space reserved by the system, such as a taskbar.
            for (int i = 0; i < screens.Count; i++)
            {
                var screen = screens[i];
                sb.AppendLine($"\nScreen {i + 1}:");
                sb.AppendLine($"  Bounds: {screen.Bounds.Width}x{screen.Bounds.Height}");
                sb.AppendLine($"  WorkingArea: {screen.WorkingArea.Width}x{screen.WorkingArea.Height}");
                sb.AppendLine($"  Primary: {screen.IsPrimary}");
                sb.AppendLine($"  Scaling: {screen.Scaling}");
            }

            sb.AppendLine($"\nInitialized Window Size:");
            sb.AppendLine($"  Width: {Width}");
            sb.AppendLine($"  Height: {Height}");
            sb.AppendLine($"  MinWidth: {MinWidth}");
            sb.AppendLine($"  MinHeight: {MinHeight}");
            LogScreen(sb.ToString());
        }
        catch (Exception)
        {
            // Silently ignore screen info errors
        }
    }

    // Custom logging to separate file for screen diagnostics
    private void LogScreen(string message)
    {
        // The timestamp is taken before any file work, so it marks when the message was produced.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var fullMessage = $"[{timestamp}] [SCREEN] {message}";

        try
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var logsDir = Path.Combine(appDataPath, "TalriRia", "Logs");
            if (!Directory.Exists(logsDir))
                Directory.CreateDirectory(logsDir);

            // One file per local calendar day; AppendAllText creates the file on the first write,
            // and any IO error drops the message.
            var logFilePath = Path.Combine(logsDir, $"screen_{DateTime.Now:yyyy-MM-dd}.log");
            File.AppendAllText(logFilePath, fullMessage + Environment.NewLine);
        }
        catch (Exception)
        {
            // Silently ignore logging errors
        }
    }


    private void SubscribePageWindow(MainViewModel? vm)
    {
        // Detaching from the previous view model first means that calling this again, even with
        // the same instance, leaves exactly one handler; passing null only detaches.
        if (_pageWindowVm != null)
        {
            _pageWindowVm.PageWindowWebRequested -= OnPageWindowWebRequested;
        }
        _pageWindowVm = vm;
        if (vm != null)
        {
            vm.PageWindowWebRequested += OnPageWindowWebRequested;
        }
    }

    private void OnPageWindowWebRequested()
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        var host = this.FindControl<Panel>("PageWindowHost");
        if (host is null)
        {
            return;
        }

        // This runs on every request, before the visibility check, so it happens even when the
        // panel is being hidden.
        var recreate = vm.ConsumePageWebRecreate();

        if (!vm.IsPageWindowVisible)
        {
            // Clearing the host drops the existing web view, so showing the panel again builds a
            // new one.
            host.Children.Clear();
            return;
        }

        if (recreate)
        {
            // The recreate path does not call ApplyPageWindowLayout, so the card keeps its current
            // row, margin and corners.
            Dispatcher.UIThread.Post(() =>
            {
                host.Children.Clear();
                CreatePageWeb(host);
            });
            return;
        }

        ApplyPageWindowLayout(vm);
        // CreatePageWeb re-checks visibility and whether the host is empty, so a panel hidden
        // within the 320 ms creates nothing. A request while a web view already exists only
        // re-applies the layout.
        DispatcherTimer.RunOnce(() => CreatePageWeb(host), TimeSpan.FromMilliseconds(320));
    }

    private void CreatePageWeb(Panel host)
    {
        if (DataContext is not MainViewModel vm || !vm.IsPageWindowVisible)
        {
            return;
        }

        // The host holds at most one web view, so repeated or overlapping create calls add
        // nothing.
        if (host.Children.Count > 0)
        {
            return;
        }

        try
        {
            var web = new WebViewControl
            {
                PageHooks = vm.PageWebHooks,
                PageBackground = vm.PageWindowBrush
            };
            // The control goes into the host before AttachPageWeb. If construction throws, nothing
            // is added; if attaching throws, the control stays in the host. Both failures go to
            // WebViewFailed.
            host.Children.Add(web);
            vm.AttachPageWeb(web);
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("PageWindow", "web view create failed", ex);
            vm.PageWebHooks.WebViewFailed();
        }
    }

    private void ApplyPageWindowLayout(MainViewModel vm)
    {
        var card = this.FindControl<Border>("PageWindowCard");
        if (card is null)
        {
            return;
        }

        // Fullscreen spans both grid rows with no margin and square corners. Half mode takes only
        // row 1 with rounded top corners of 22. The default card spans both rows, keeps a 24 unit
        // gap at the top and also rounds the top corners.
        if (vm.IsPageWindowFullscreen)
        {
            Grid.SetRow(card, 0);
            Grid.SetRowSpan(card, 2);
            card.Margin = new Thickness(0);
            card.CornerRadius = new CornerRadius(0);
            return;
        }

        if (vm.IsPageWindowHalf)
        {
            Grid.SetRow(card, 1);
            Grid.SetRowSpan(card, 1);
            card.Margin = new Thickness(0);
            card.CornerRadius = new CornerRadius(22, 22, 0, 0);
            return;
        }

        Grid.SetRow(card, 0);
        Grid.SetRowSpan(card, 2);
        card.Margin = new Thickness(0, 24, 0, 0);
        card.CornerRadius = new CornerRadius(22, 22, 0, 0);
    }

    private void OnScrollProbeClicked(object? sender, RoutedEventArgs e)
    {
    }

    private void OpenTrafficMonitor()
    {
        // Only one monitor window exists at a time; a second request brings the open one to the
        // front.
        if (_trafficMonitorWindow != null)
        {
            _trafficMonitorWindow.Activate();
            return;
        }

        if (DataContext is not MainViewModel vm) return;
        // The delegates bind to the view model present when the monitor opens, not to a later
        // DataContext.
        _trafficMonitorWindow = new TrafficMonitorWindow(
            path => vm.TrafficMonitorAsync(path),
            () => vm.DesyncStatusAsync(),
            () => vm.IsConnected);
        // Clearing the field on Closed lets the next call build a new monitor.
        _trafficMonitorWindow.Closed += (_, _) => _trafficMonitorWindow = null;
        _trafficMonitorWindow.Show();
    }
}
