/*
 * Starts the Avalonia desktop application and serves as the hub for window, tray and theme
 * actions. Startup runs in a fixed order: load the XAML and AppleSfIcons resources, store the
 * static instance, apply the saved theme, and pass the security check and the SytaRo native probe.
 * Only then does it build MainWindow around a MainViewModel holding a VpnService, start periodic
 * monitoring and attach the single-instance events. Afterwards the window helpers and tray
 * handlers find that same MainWindow through the desktop lifetime, post their work onto the UI
 * thread, and drive navigation or shutdown through its MainViewModel. Theme reads and writes build
 * a new AppSettingsService on every call, and the tray alert swaps between two cached icons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using TalriRia.Converters;
using TalriRia.Services;
using TalriRia.Services.Security;
using TalriRia.ViewModels;
using TalriRia.Views;

namespace TalriRia {
    /// <summary>
    /// The static members are the entry points other code can call without holding a reference to
    /// the App; the instance members are startup steps and event handlers that all act on the
    /// single MainWindow.
    /// </summary>
    public class App : Application
    {
        private const bool DESIGN_MODE = false;  // PRODUCTION: Real service
        /// <summary>
        /// Set at the start of OnFrameworkInitializationCompleted; until then Instance returns null
        /// and ActivateMainWindow quietly does nothing.
        /// </summary>
        private static App _instance;
        /// <summary>
        /// Must be assigned before OnFrameworkInitializationCompleted runs: the activation and
        /// dismiss handlers are attached only if it is non-null at that point, and a later
        /// assignment attaches nothing.
        /// </summary>
        internal static SingleInstanceService SingleInstance { get; set; }

        // SetWindowPos: топ-таб Win32 для BringMainWindowToFront
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// Passed to SetWindowPos as hWndInsertAfter: HWND_TOPMOST (-1) lifts the window above all
        /// non-topmost windows, and HWND_NOTOPMOST (-2) moves it back to the normal band while it
        /// stays at the top of that band.
        /// </summary>
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        /// <summary>
        /// Combined as SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW = 0x0043, so the zero x, y, cx and
        /// cy arguments are ignored and only the z-order and visibility change.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Win32 import used only by BringMainWindowToFront, which does not check the bool it
        /// returns.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr hWndInsertAfter,
            int x, int y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Put back whenever SetTrayAlert is called with alert false, replacing any alert tooltip
        /// that was showing.
        /// </summary>
        private const string TrayTooltipDefault = "Дед Proxy - Нажмите для открытия";
        /// <summary>
        /// Captured from the first tray icon on the first SetTrayAlert call, whether alert is true
        /// or false, and used later to remove the badge.
        /// </summary>
        private static WindowIcon _trayNormalIcon;
        /// <summary>
        /// Built once by BuildTrayAlertIcon and then reused; it stays null if the build failed, so
        /// the next alert call tries again.
        /// </summary>
        private static WindowIcon _trayAlertIcon;

        /// <summary>
        /// Returns null until OnFrameworkInitializationCompleted has run.
        /// </summary>
        public static App Instance => _instance;

        // MessageBoxW keeps a startup failure legible before any Avalonia window exists.
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxW")]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        /// <summary>
        /// Any exception from the native call is swallowed so that a failure to show the box cannot
        /// stop the exit that follows it; IntPtr.Zero as owner leaves the box without an owner,
        /// since no window exists yet.
        /// </summary>
        private static void ShowFatalMessage(string text, string caption)
        {
            try { MessageBoxW(IntPtr.Zero, text, caption, 0x10 /* MB_ICONERROR */); } catch { }
        }

        public override void Initialize()
        {
            // The App's XAML is loaded first so that Resources and Styles exist before the icon
            // resources and the default font are merged into them.
            AvaloniaXamlLoader.Load(this);

            // 🎨 Apple SF Symbols: ресурсы иконок и шрифт по умолчанию.
            AppleSfIcons.MergeInto(Resources);
            AppleSfIcons.ApplyDefaultFont(Styles);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Stored before any other step so that static helpers posted by later steps can
            // already reach this instance.
            _instance = this;
            // Applied before the main window is created so that the window opens in the saved
            // theme; a failure here is only logged.
            ApplyThemeFromSettings();

            // Everything in this block runs only under the classic desktop lifetime; with any
            // other lifetime no window is created and only the base call runs.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // SECURITY: Проверка окружения перед запуском приложения
                if (!SecurityChecks.PerformStartupCheck())
                {
                    // A failed check returns before the window, the monitoring and the
                    // single-instance hooks are created, and it also skips the base call at the
                    // end.
                    return;
                }

                FileLogger.Instance.LogSafe("App", "TalriRia UI Application starting (security checks passed)");

                // sytaro.dll is required: without it the app reports the error and exits.
                if (!SytaRo.NativeReady)
                {
                    // Null probe values become "missing" and an empty detail, so the log line and
                    // the report text can always be built; Trim removes the trailing space when
                    // the detail is empty.
                    var nerr = SytaRo.NativeProbeError ?? "missing";
                    var ndetail = SytaRo.NativeProbeDetail ?? "";
                    FileLogger.Instance.LogError("App", $"sytaro.dll not available ({nerr}; {ndetail}) — guard screen, exiting", null);
                    // Reporting the error is best effort: any exception from it is swallowed so
                    // the user still sees the message box and the process still exits.
                    try
                    {
                        ErrorReporter.ReportError("sytaro_missing", (nerr + " " + ndetail).Trim(),
                            new System.Collections.Generic.Dictionary<string, string> {
                                ["arch"] = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                                ["sytaro_detail"] = ndetail,
                            }, null);
                    }
                    catch { }
                    // The native message box is used because no Avalonia window has been created
                    // at this point.
                    ShowFatalMessage(
                        "Не удалось загрузить компонент безопасности приложения.\n\nПожалуйста, переустановите Дед Proxy.",
                        "Дед Proxy");
                    // MessageBoxW blocks until the user dismisses it, so the process ends with
                    // code 0 only after the message has been read.
                    Environment.Exit(0);
                    return;
                }
                // The validators are removed before the window and its bindings exist, so no
                // binding ever picks up the DataAnnotations validator.
                DisableAvaloniaDataAnnotationValidation();
                FileLogger.Instance.LogSafe("App", "🚀 PRODUCTION: Using Real VPN Service");
                // The view model owns the VpnService; all tray, activation and exit handlers later
                // find this same instance through MainWindow.DataContext.
                var mainViewModel = new TalriRia.ViewModels.MainViewModel(new VpnService());
                
                // Assigning MainWindow hands the window to the desktop lifetime, which shows it
                // once the lifetime starts.
                desktop.MainWindow = new MainWindow
                {
                    DataContext = mainViewModel
                };
                
                FileLogger.Instance.LogSafe("App", "Main window initialized. Log file: " + FileLogger.Instance.GetLogPath());

                // Monitoring starts only on the path where the startup check passed and the native
                // probe succeeded.
                SecurityChecks.StartPeriodicMonitoring();

                // Single instance activation: another launch asked us to pop the main window.
                if (SingleInstance != null)
                {
                    // Both handlers run their window work through Dispatcher.UIThread.Post, so the
                    // events can be raised from any thread.
                    SingleInstance.ActivationRequested += OnActivationRequested;
                    SingleInstance.DismissRequested += OnDismissRequested;
                    FileLogger.Instance.LogSafe("App", "Subscribed to SingleInstance activation and dismiss events");
                }
            }

            base.OnFrameworkInitializationCompleted();
        }
        
        private void DisableAvaloniaDataAnnotationValidation()
        {
            // ToArray copies the matching plugins first, because removing items from
            // DataValidators while OfType is still enumerating it would break the enumeration.
            var dataValidationPluginsToRemove = BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();
            foreach (var plugin in dataValidationPluginsToRemove)
            {
                BindingPlugins.DataValidators.Remove(plugin);
            }
        }
        
        /// <summary>
        /// Apply theme from settings on startup
        /// </summary>
        private void ApplyThemeFromSettings()
        {
            try
            {
                // If reading the settings throws, the catch leaves RequestedThemeVariant as the
                // XAML set it.
                var settingsService = new AppSettingsService(null);
                var theme = settingsService.GetTheme();
                SetTheme(theme);
                FileLogger.Instance.LogInfo("App", $"Theme applied from settings: {theme}");
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", "Failed to apply theme from settings, using default", ex);
            }
        }
        
        /// <summary>
        /// Set application theme (Auto/Light/Dark)
        /// </summary>
        public void SetTheme(AppTheme theme)
        {
            try
            {
                // For example, AppTheme.Dark maps to ThemeVariant.Dark, while Auto and any value
                // outside the three named ones map to ThemeVariant.Default, which lets Avalonia
                // follow the platform theme.
                ThemeVariant variant = theme switch
                {
                    AppTheme.Auto => ThemeVariant.Default,   // Follow system theme (auto-adaptive)
                    AppTheme.Light => ThemeVariant.Light,    // Force light theme
                    AppTheme.Dark => ThemeVariant.Dark,      // Force dark theme
                    _ => ThemeVariant.Default
                };
                
                // Setting RequestedThemeVariant on the Application reaches every window and
                // control that inherits its theme.
                this.RequestedThemeVariant = variant;
                
                FileLogger.Instance.LogInfo("App", $"Theme set to: {theme} (RequestedThemeVariant: {this.RequestedThemeVariant})");
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", $"Failed to set theme: {theme}", ex);
            }
        }
        
        /// <summary>
        /// Save and apply theme
        /// </summary>
        public void SetAndSaveTheme(AppTheme theme)
        {
            // Apply theme
            SetTheme(theme);
            
            // Save to settings
            try
            {
                // The theme has already been applied at this point, so a save failure keeps it for
                // this session while the next start falls back to the stored value.
                var settingsService = new AppSettingsService(null);
                settingsService.SetTheme(theme);
                FileLogger.Instance.LogInfo("App", $"Theme saved: {theme}");
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", $"Failed to save theme: {theme}", ex);
            }
        }
        
        /// <summary>
        /// Get current theme from settings
        /// </summary>
        public static AppTheme GetCurrentTheme()
        {
            try
            {
                // Any exception while reading the settings yields AppTheme.Auto, which SetTheme
                // maps to the same Default variant.
                var settingsService = new AppSettingsService(null);
                return settingsService.GetTheme();
            }
            catch
            {
                return AppTheme.Auto;
            }
        }

        /// <summary>
        /// Handle activation requests from other instances (Electron-style single instance)
        /// </summary>
        private void OnActivationRequested(object sender, EventArgs e)
        {
            try
            {
                FileLogger.Instance.LogSafe("App", "Activation requested by another instance");
                
                // The null check on MainWindow happens on the calling thread; the show, restore
                // and activate steps run later on the UI thread.
                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
                    desktop.MainWindow != null)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            // Порядок: Show → Restore → Activate
                            desktop.MainWindow.Show();
                            // Show has just made a window that was hidden to the tray visible;
                            // setting Normal now undoes minimization so that Activate focuses a
                            // visible, restored window.
                            desktop.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                            desktop.MainWindow.Activate();
                            desktop.MainWindow.BringIntoView();
                            
                            FileLogger.Instance.LogSafe("App", "Main window activated from another instance request");
                        }
                        catch (Exception ex)
                        {
                            FileLogger.Instance.LogError("App", "Failed to activate main window from UI thread", ex);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // This catches only failures that happen before posting; errors inside the posted
                // lambda are logged by its own catch.
                FileLogger.Instance.LogError("App", "Failed to handle activation request", ex);
            }
        }

        /// <summary>
        /// Handle dismiss requests from other instances (deep link)
        /// </summary>
        private void OnDismissRequested(object sender, DismissRequestedEventArgs e)
        {
            try
            {
                // The banner lines frame this request's entries so the log can be read as one
                // block.
                FileLogger.Instance.LogInfo("App", "========================================");
                FileLogger.Instance.LogInfo("App", "🔄 DISMISS REQUESTED EVENT RECEIVED");
                FileLogger.Instance.LogInfo("App", "URI: " + e.Uri);
                // A null URI is logged with length 0 and is still passed on to HandleDismissUri.
                FileLogger.Instance.LogInfo("App", $"URI Length: {e.Uri?.Length ?? 0}");
                
                // Async lambda posted to the UI thread; because HandleDismissUri is awaited inside
                // the try, its exceptions reach the inner catch rather than escaping to the
                // dispatcher.
                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        FileLogger.Instance.LogInfo("App", "✅ Executing on UI thread");
                        
                        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                        {
                            FileLogger.Instance.LogInfo("App", "Desktop lifetime found, attempting to activate window");
                            
                            // Получаем MainViewModel для обработки URI
                            if (desktop.MainWindow?.DataContext is MainViewModel viewModel)
                            {
                                FileLogger.Instance.LogInfo("App", "MainViewModel found");
                                FileLogger.Instance.LogInfo("App", "Showing main window...");
                                
                                // Явный Show() перед нормализацией: окно может быть скрыто (tray)
                                desktop.MainWindow.Show();
                                
                                // "Нормализуем" окно: Normal + Activate + BringIntoView
                                desktop.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                                desktop.MainWindow.Activate();
                                desktop.MainWindow.BringIntoView();
                                
                                // The window is shown and focused before the URI is handled, so
                                // any on-screen change that HandleDismissUri makes is visible.
                                FileLogger.Instance.LogInfo("App", "Main window activated, calling HandleDismissUri...");
                                
                                // Обработка dismiss URI напрямую
                                await viewModel.HandleDismissUri(e.Uri);
                                
                                FileLogger.Instance.LogInfo("App", "✅ Dismiss URI processed successfully");
                                FileLogger.Instance.LogInfo("App", "========================================");
                            }
                            else
                            {
                                // Without a MainViewModel the URI is dropped and the window is
                                // left untouched.
                                FileLogger.Instance.LogWarning("App", "MainViewModel not found in DataContext");
                                FileLogger.Instance.LogInfo("App", "========================================");
                            }
                        }
                        else
                        {
                            FileLogger.Instance.LogWarning("App", "Desktop lifetime not found");
                            FileLogger.Instance.LogInfo("App", "========================================");
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Instance.LogError("App", "Failed to handle dismiss request on UI thread", ex);
                        FileLogger.Instance.LogInfo("App", "Exception: " + ex.GetType().Name + " - " + ex.Message);
                        FileLogger.Instance.LogInfo("App", "========================================");
                    }
                });
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", "Failed to handle dismiss request", ex);
                FileLogger.Instance.LogInfo("App", "Exception: " + ex.GetType().Name + " - " + ex.Message);
                FileLogger.Instance.LogInfo("App", "========================================");
            }
        }

        /// <summary>
        /// Logs a full stack trace and the window state before and after on every call, then shows,
        /// restores and focuses MainWindow; ActivateMainWindow posts this same method.
        /// </summary>
        private void ShowMainWindow(object? sender, EventArgs e)
        {
            try
            {
                // StackTrace(true) includes file and line details where symbols are available, so
                // the log records which caller triggered the show.
                var stackTrace = new StackTrace(true);
                FileLogger.Instance.LogInfo("App", "========================================");
                FileLogger.Instance.LogInfo("App", "👁️ SHOW MAIN WINDOW TRIGGERED (Tray Icon Click)");
                FileLogger.Instance.LogInfo("App", $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                // Sender is null when the call comes through ActivateMainWindow, so that path logs
                // "null".
                FileLogger.Instance.LogInfo("App", $"Sender: {sender?.GetType().Name ?? "null"}");
                FileLogger.Instance.LogInfo("App", "Stack trace:");
                FileLogger.Instance.LogInfo("App", stackTrace.ToString());
                
                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    if (desktop.MainWindow != null)
                    {
                        FileLogger.Instance.LogInfo("App", "MainWindow state before show:");
                        FileLogger.Instance.LogInfo("App", $"  - IsVisible: {desktop.MainWindow.IsVisible}");
                        FileLogger.Instance.LogInfo("App", $"  - WindowState: {desktop.MainWindow.WindowState}");
                        
                        desktop.MainWindow.Show();
                        desktop.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal; // Restore if minimized
                        desktop.MainWindow.Activate(); // Bring to front
                        desktop.MainWindow.BringIntoView();
                        
                        FileLogger.Instance.LogInfo("App", "Main window brought to front from tray");
                        
                        // Navigate to home page when tray icon is clicked
                        if (desktop.MainWindow.DataContext is MainViewModel viewModel)
                        {
                            // Проверяем, не открыт ли AlertUpdate режим
                            bool isAlertMode = viewModel.IsAlertUpdateMode;
                            
                            // In alert update mode the current page is kept, so navigation does
                            // not hide the alert.
                            if (!isAlertMode)
                            {
                                // Deferred so the window is ready
                                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                {
                                    try
                                    {
                                        viewModel.CurrentPage = "Главная"; // Navigate to home
                                        
                                        // Очищаем PaymentUrl чтобы не показывать страницу оплаты
                                        if (viewModel.PaymentUrl != null)
                                        {
                                            // The value is reset only when it is set, so the log
                                            // entry always marks a real change.
                                            viewModel.PaymentUrl = null;
                                            FileLogger.Instance.LogInfo("App", "PaymentUrl cleared after tray icon click");
                                        }
                                        
                                        FileLogger.Instance.LogInfo("App", "✅ Navigated to home page after tray icon click");
                                    }
                                    catch (Exception ex)
                                    {
                                        FileLogger.Instance.LogError("App", "Failed to navigate to home from tray", ex);
                                    }
                                });
                            }
                            else
                            {
                                FileLogger.Instance.LogInfo("App", "⚠️ AlertUpdate mode active - not navigating to home");
                            }
                        }
                        
                        // Logged while the navigation is still only posted, so this state reflects
                        // Show, Normal and Activate but not the page change.
                        FileLogger.Instance.LogInfo("App", "MainWindow state after show:");
                        FileLogger.Instance.LogInfo("App", $"  - IsVisible: {desktop.MainWindow.IsVisible}");
                        FileLogger.Instance.LogInfo("App", $"  - WindowState: {desktop.MainWindow.WindowState}");
                    }
                    else
                    {
                        // With no MainWindow nothing is shown, but the closing banner is still
                        // written.
                        FileLogger.Instance.LogWarning("App", "MainWindow is null!");
                    }
                }
                
                FileLogger.Instance.LogInfo("App", "========================================");
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", "Failed to show main window from tray", ex);
            }
        }

        /// <summary>
        /// Activate and show main window (for toast notification clicks)
        /// </summary>
        public static void ActivateMainWindow()
        {
            // Always posts, even when the caller is already on the UI thread, so ShowMainWindow
            // runs after the current dispatcher work; if _instance is still null at that point the
            // request is dropped without a log entry.
            try
            {
                FileLogger.Instance.LogInfo("App", "ActivateMainWindow called (from notification)");
                
                // Use the public method that handles UI thread
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        if (_instance != null)
                        {
                            _instance.ShowMainWindow(null, EventArgs.Empty);
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Instance.LogError("App", "Failed to show window in UI thread", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", "Failed to activate main window from notification", ex);
            }
        }

        /// <summary>
        /// Bring main window to front (used when renewal invoice is ready)
        /// </summary>
        public static void BringMainWindowToFront()
        {
            // All of the work, including the native calls, runs inside the posted lambda, so
            // callers on any thread can use it and any failure is logged instead of thrown.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                        && desktop.MainWindow is { } w)
                    {
                        w.Show();
                        // Only a minimized window is restored; a maximized window keeps its state,
                        // unlike the other show paths, which always force Normal.
                        if (w.WindowState == Avalonia.Controls.WindowState.Minimized)
                            w.WindowState = Avalonia.Controls.WindowState.Normal;

                        // Win32 topmost hack: SetForegroundWindow often ignored if not owner
                        var h = w.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
                        // Without a native handle the z-order is not changed, but Activate still
                        // runs.
                        if (h != IntPtr.Zero)
                        {
                            // Setting topmost and then clearing it at once raises the window above
                            // the others without leaving it pinned; swapping the two calls would
                            // leave the window always on top.
                            SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                            SetWindowPos(h, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                        }

                        // Activate runs last, once the window is already at the top of the
                        // z-order.
                        w.Activate();
                        FileLogger.Instance.LogInfo("App", "Main window brought to front (renewal)");
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError("App", "Failed to bring main window to front", ex);
                }
            });
        }

        /// <summary>
        /// Single tray color scheme: neutral icon + red dot in a white ring when alert is on.
        /// Removing the badge restores the neutral icon.
        /// </summary>
        public static void SetTrayAlert(bool alert, string tooltip = null)
        {
            // The change is posted to the UI thread, so the call can come from any thread, and the
            // icon and tooltip change only after it returns.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Only the first tray icon registered on the Application is changed; with no
                    // Application or no tray icons the call does nothing.
                    var icons = Application.Current == null ? null : TrayIcon.GetIcons(Application.Current);
                    if (icons == null || icons.Count == 0) return;
                    var tray = icons[0];

                    // Captured before any icon is swapped in, so even when the first call is an
                    // alert the icon read here is still the normal one.
                    if (_trayNormalIcon == null)
                        _trayNormalIcon = tray.Icon;

                    if (alert)
                    {
                        if (_trayAlertIcon == null)
                            _trayAlertIcon = BuildTrayAlertIcon();

                        // If the badge icon could not be built, the current icon stays but the
                        // alert tooltip is still applied.
                        if (_trayAlertIcon != null)
                            tray.Icon = _trayAlertIcon;
                        // A null tooltip falls back to the built-in text about the expired
                        // subscription.
                        tray.ToolTipText = tooltip ?? "Дед Proxy — подписка закончилась";
                    }
                    else
                    {
                        // This stays null only if the tray had no icon when it was first captured;
                        // in that case only the tooltip is reset.
                        if (_trayNormalIcon != null)
                            tray.Icon = _trayNormalIcon;
                        tray.ToolTipText = TrayTooltipDefault;
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError("App", "Failed to update tray alert", ex);
                }
            });
        }

        /// <summary>
        /// Composite tray alert icon: app.ico + white circle with a red dot in the bottom-right corner.
        /// </summary>
        private static WindowIcon BuildTrayAlertIcon()
        {
            try
            {
                // The icon is read from the embedded assets on each build; SetTrayAlert caches the
                // result, so a successful build happens only once.
                using var stream = AssetLoader.Open(new Uri("avares://TalriRia/Assets/app.ico"));
                using var bmp = new Bitmap(stream);
                // Geometry in a 64-pixel square: the outer radius is 33.28 / 2 = 16.64 and the
                // center is 47.36, so 47.36 + 16.64 = 64 and the white circle touches the right
                // and bottom edges; the inner radius of 12.8 leaves a white ring 16.64 - 12.8 =
                // 3.84 pixels wide.
                const double size = 64;
                const double badgeOuter = 33.28;   // white circle diameter
                const double badgeInner = 25.6;    // inner dot diameter
                const double badgeCenter = 47.36;  // circle touches the bottom-right edges

                // At 96 DPI one device-independent unit equals one pixel, so the drawing
                // coordinates below map directly onto the 64 x 64 pixel grid.
                var renderTarget = new RenderTargetBitmap(
                    new Avalonia.PixelSize((int)size, (int)size),
                    new Avalonia.Vector(96, 96));

                using (var ctx = renderTarget.CreateDrawingContext())
                {
                    // The icon is scaled to fill the whole 64 x 64 area first, so the badge drawn
                    // afterwards covers its bottom-right part.
                    ctx.DrawImage(bmp, new Rect(0, 0, size, size));

                    var cx = badgeCenter;
                    var cy = badgeCenter;
                    var center = new Avalonia.Point(cx, cy);

                    // White outer circle
                    ctx.DrawEllipse(
                        Brushes.White,
                        null,
                        center,
                        badgeOuter / 2,
                        badgeOuter / 2);

                    // Red inner dot
                    var redBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF3B30"), 1.0);
                    // Drawn after the white circle and on the same center, so it sits inside it
                    // and leaves the ring visible.
                    ctx.DrawEllipse(
                        redBrush,
                        null,
                        center,
                        badgeInner / 2,
                        badgeInner / 2);
                }

                return new WindowIcon(renderTarget);
            }
            catch (Exception ex)
            {
                // Returning null makes SetTrayAlert keep the current icon and try the build again
                // on the next alert.
                FileLogger.Instance.LogError("App", "Failed to build tray alert icon", ex);
                return null;
            }
        }

        /// <summary>
        /// This method is async void, so its caller cannot await it; the outer try/catch keeps any
        /// failure, including one from the awaited steps, from escaping.
        /// </summary>
        private async void ExitApplication(object? sender, EventArgs e)
        {
            try
            {
                var stackTrace = new StackTrace(true);
                FileLogger.Instance.LogInfo("App", "========================================");
                FileLogger.Instance.LogInfo("App", "❌ EXIT APPLICATION TRIGGERED");
                FileLogger.Instance.LogInfo("App", $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                FileLogger.Instance.LogInfo("App", $"Sender: {sender?.GetType().Name ?? "null"}");
                FileLogger.Instance.LogInfo("App", "Stack trace:");
                FileLogger.Instance.LogInfo("App", stackTrace.ToString());
                
                FileLogger.Instance.LogSafe("App", "Exit requested from tray menu");

                // Without a MainViewModel the dialog and the cleanup are skipped, but the
                // application still shuts down.
                var lifetime = ApplicationLifetime;
                if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    // Get MainViewModel to access VPN state and cleanup
                    if (desktop.MainWindow?.DataContext is TalriRia.ViewModels.MainViewModel viewModel)
                    {
                        // Check if VPN is connected and show warning dialog
                        FileLogger.Instance.LogInfo("App", $"VPN IsConnected: {viewModel.IsConnected}");
                        FileLogger.Instance.LogInfo("App", $"MainWindow IsVisible: {desktop.MainWindow.IsVisible}");
                        
                        // The warning appears only when the VPN is connected and alert update mode
                        // is off; in every other case the exit goes straight to cleanup.
                        if (viewModel.IsConnected && !viewModel.IsAlertUpdateMode)
                        {
                            FileLogger.Instance.LogInfo("App", "VPN is connected - showing window before dialog...");
                            
                            // Ensure main window is visible and in focus
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                // InvokeAsync is awaited, so the window is visible and focused
                                // before the pause and the dialog begin.
                                desktop.MainWindow.Show();
                                desktop.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                                desktop.MainWindow.Activate();
                                desktop.MainWindow.BringIntoView();
                                FileLogger.Instance.LogInfo("App", "Main window shown and activated");
                            });
                            
                            // Wait a bit for window to fully render
                            await Task.Delay(300);
                            
                            // The 300 ms pause before this point gives the restored window time to
                            // render before the dialog appears over it.
                            FileLogger.Instance.LogInfo("App", "Showing VPN disconnect warning dialog...");
                            // This waits until the user confirms or closes the dialog; false,
                            // which is also returned when no view model is found, cancels the
                            // exit.
                            var result = await ShowVpnDisconnectWarningFromTray(desktop.MainWindow);
                            
                            FileLogger.Instance.LogInfo("App", $"Dialog result: {result}");
                            
                            if (!result)
                            {
                                FileLogger.Instance.LogSafe("App", "Exit cancelled by user (VPN is connected)");
                                FileLogger.Instance.LogInfo("App", "========================================");
                                return; // User cancelled, don't exit
                            }
                        }

                        FileLogger.Instance.LogSafe("App", "Performing graceful shutdown...");

                        FileLogger.Instance.LogInfo("App", "Calling CleanupBeforeExit()...");
                        // Awaited so that shutdown starts only after cleanup finishes; if cleanup
                        // throws, the catch logs it and Shutdown is never called.
                        await viewModel.CleanupBeforeExit();
                        FileLogger.Instance.LogInfo("App", "CleanupBeforeExit() completed successfully");
                    }
                    else
                    {
                        FileLogger.Instance.LogWarning("App", "MainViewModel is null or MainWindow is null");
                    }

                    // Выход из приложения только после завершения CleanupBeforeExit
                    FileLogger.Instance.LogSafe("App", "Shutting down application");
                    // Reached only when no dialog was needed or the dialog returned true.
                    desktop.Shutdown();
                    FileLogger.Instance.LogInfo("App", "Shutdown() called");
                }
                
                FileLogger.Instance.LogInfo("App", "========================================");
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", "Failed to exit application", ex);
                FileLogger.Instance.LogInfo("App", "========================================");
            }
        }
        
        /// <summary>
        /// Shows VPN disconnect warning dialog from tray menu.
        /// Returns true if user confirmed, false if cancelled.
        /// </summary>
        private async Task<bool> ShowVpnDisconnectWarningFromTray(Window owner)
        {
            // Get MainViewModel
            if (owner?.DataContext is not MainViewModel viewModel)
            {
                // ExitApplication treats false as a cancel, so the app stays open whenever the
                // dialog cannot be shown.
                FileLogger.Instance.LogWarning("App", "Cannot show exit dialog - MainViewModel not found");
                // If we can't show dialog, cancel the exit
                return false;
            }

            // Set either by the confirm callback (true) or by the dialog becoming hidden (false);
            // TrySetResult keeps whichever comes first and ignores the other.
            var tcs = new TaskCompletionSource<bool>();
            
            // ShowExitDialog runs before the PropertyChanged handler is attached, so the handler
            // sees only visibility changes that happen after the dialog opens.
            viewModel.ShowExitDialog(async () =>
            {
                FileLogger.Instance.LogInfo("App", "User confirmed exit from dialog");
                tcs.TrySetResult(true);
                await Task.CompletedTask;
            });

            // Subscribe to dialog dismissal
            void PropertyChangedHandler(object? s, PropertyChangedEventArgs e)
            {
                // Only the change to hidden counts; a change to visible is ignored.
                if (e.PropertyName == nameof(viewModel.IsExitDialogVisible))
                {
                    // Dialog was closed - check if it was cancelled or confirmed
                    if (!viewModel.IsExitDialogVisible)
                    {
                        // Closed without confirmation means the user cancelled
                        FileLogger.Instance.LogInfo("App", "Exit dialog closed - checking if cancelled");
                        tcs.TrySetResult(false);
                    }
                }
            }

            viewModel.PropertyChanged += PropertyChangedHandler;

            try
            {
                FileLogger.Instance.LogInfo("App", "Waiting for exit dialog result...");
                // If the dialog is never confirmed or hidden, this await never completes and the
                // exit stays pending.
                var dialogResult = await tcs.Task;
                FileLogger.Instance.LogInfo("App", $"Exit dialog result: {dialogResult}");
                return dialogResult;
            }
            finally
            {
                // Detaching in finally keeps repeated exit attempts from piling up handlers on the
                // long-lived view model.
                viewModel.PropertyChanged -= PropertyChangedHandler;
            }
        }
        
                /// <summary>
                /// Shows the main window and, unless alert update mode is active, navigates home;
                /// the settings and support handlers below follow the same pattern with a different
                /// target.
                /// </summary>
                private void OpenHomePage(object? sender, EventArgs e)
        {
            try
            {
                FileLogger.Instance.LogSafe("App", "Opening home page from tray menu");
                
                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    if (desktop.MainWindow != null)
                    {
                        var viewModel = desktop.MainWindow.DataContext as TalriRia.ViewModels.MainViewModel;
                        // With no MainViewModel the window is not shown at all.
                        if (viewModel != null)
                        {
                            desktop.MainWindow.Show();
                            desktop.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                            desktop.MainWindow.Activate();
                            desktop.MainWindow.BringIntoView();
                            
                            // Navigation is posted so it runs after the show and activate calls
                            // above have been processed.
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                try
                                {
                                    // In alert update mode navigation is skipped, but the success
                                    // line is still logged.
                                    if (!viewModel.IsAlertUpdateMode)
                                    {
                                        viewModel.NavigateToHome();
                                    }
                                    
                                    FileLogger.Instance.LogSafe("App", "Navigated to home page");
                                }
                                catch (Exception ex)
                                {
                                    FileLogger.Instance.LogError("App", "Failed to navigate to home", ex);
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", "Failed to open home page from tray", ex);
            }
        }
        
        /// <summary>
        /// Same sequence as OpenHomePage, with NavigateToSettings as the target and the same skip
        /// in alert update mode.
        /// </summary>
        private void OpenSettingsPage(object? sender, EventArgs e)
        {
            try
            {
                FileLogger.Instance.LogSafe("App", "Opening settings page from tray menu");
                
                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    if (desktop.MainWindow != null)
                    {
                        var viewModel = desktop.MainWindow.DataContext as TalriRia.ViewModels.MainViewModel;
                        if (viewModel != null)
                        {
                            desktop.MainWindow.Show();
                            desktop.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                            desktop.MainWindow.Activate();
                            desktop.MainWindow.BringIntoView();
                            
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                try
                                {
                                    if (!viewModel.IsAlertUpdateMode)
                                    {
                                        viewModel.NavigateToSettings();
                                    }
                                    
                                    FileLogger.Instance.LogSafe("App", "Navigated to settings page");
                                }
                                catch (Exception ex)
                                {
                                    FileLogger.Instance.LogError("App", "Failed to navigate to settings", ex);
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", "Failed to open settings page from tray", ex);
            }
        }
        
        /// <summary>
        /// Same sequence as OpenHomePage, with NavigateToSupport as the target and the same skip in
        /// alert update mode.
        /// </summary>
        private void OpenSupportPage(object? sender, EventArgs e)
        {
            try
            {
                FileLogger.Instance.LogSafe("App", "Opening support page from tray menu");
                
                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    if (desktop.MainWindow != null)
                    {
                        var viewModel = desktop.MainWindow.DataContext as TalriRia.ViewModels.MainViewModel;
                        if (viewModel != null)
                        {
                            desktop.MainWindow.Show();
                            desktop.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                            desktop.MainWindow.Activate();
                            desktop.MainWindow.BringIntoView();
                            
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                try
                                {
                                    if (!viewModel.IsAlertUpdateMode)
                                    {
                                        viewModel.NavigateToSupport();
                                    }
                                    
                                    FileLogger.Instance.LogSafe("App", "Navigated to support page");
                                }
                                catch (Exception ex)
                                {
                                    FileLogger.Instance.LogError("App", "Failed to navigate to support", ex);
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", "Failed to open support page from tray", ex);
            }
        }
    }
}
