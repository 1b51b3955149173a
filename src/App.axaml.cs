/*
 * Boots the desktop client and owns its tray entry points. On a classic desktop lifetime it runs
 * the startup security check, exits with a native error box when SytaRo reports its native
 * component is not ready, builds a MainViewModel over a VpnService, makes it the MainWindow's
 * DataContext, and queues the tray menu and status icon through DeferredStartup. Every tray,
 * notification and second-instance path finds the view model through
 * desktop.MainWindow.DataContext, restores and activates the window, then posts page changes to
 * the UI thread unless IsAlertUpdateMode is set. The theme is read from and written to
 * AppSettingsService and mapped onto RequestedThemeVariant. Exit warns through the view model's
 * exit dialog while connected, awaits CleanupBeforeExit, then shuts the lifetime down.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading; // For Dispatcher
using Avalonia.Platform; // Added for IPlatformHandle
using Avalonia.Themes.Fluent;
using Avalonia.Data.Core.Plugins;
using System.Linq;
using System.Threading.Tasks;
using TalriRia.ViewModels;
using TalriRia.Views;
using TalriRia.Services;
using TalriRia.Services.Security;
using System.Diagnostics; // Для Process.GetCurrentProcess()

namespace TalriRia;

public partial class App : Application
{
    // Design mode detection for XAML Previewer
    private const bool DESIGN_MODE = false; // Disabled - always use real VPN service

    // PHASE 1: Singleton pattern to access DataContext from untrusted header
    private static App? _instance;

    // PHASE 2 #6: Single instance service for safe-to-stop detection
    internal static SingleInstanceService? SingleInstance { get; set; }

    // Public getter for singleton instance
    public static App? Instance => _instance;

    /// <summary>
    /// Imported straight from user32 so a fatal message can be shown when no Avalonia window
    /// exists; the Unicode charset marshals the Cyrillic text as UTF-16 for the W entry point.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>
    /// Used only by BringMainWindowToFront to change the window's z-order; the Win32 BOOL result is
    /// marshalled to bool.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int x, int y, int cx, int cy, uint flags);
    /// <summary>
    /// In Win32, -1 as the insert-after handle puts the window into the topmost band, above every
    /// non-topmost window.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    /// <summary>
    /// -2 takes the window back out of the topmost band while leaving it above the non-topmost
    /// windows it was just raised over.
    /// </summary>
    private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
    /// <summary>
    /// These flags are OR-ed together: 0x0001 | 0x0002 | 0x0040 = 0x0043, so the zero x, y, cx and
    /// cy passed in BringMainWindowToFront are ignored and only z-order and visibility change.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_SHOWWINDOW = 0x0040;

    /// <summary>
    /// Holds the one custom tray menu that is open, or null; ShowTrayMenu closes the previous menu
    /// before storing a new one, and a menu's Closed handler clears this only while it still points
    /// at that same menu.
    /// </summary>
    private TrayMenuWindow? _trayMenu;

    /// <summary>
    /// XAML is loaded first so the Resources and Styles declared in App.axaml exist before
    /// AppleSfIcons adds its font entries to them.
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // Merge Apple SF Pro font aliases (SF Pro Display/Text) used by the
        // profile redesign. Registers a global FontFamily resource so any TextBlock
        // can <StaticResource/> them; if the bundled .ttf files are missing,
        // resolution silently falls back to the system-installed "SF Pro".
        TalriRia.Converters.AppleSfIcons.MergeInto(this.Resources);
        TalriRia.Converters.AppleSfIcons.ApplyDefaultFont(this.Styles);
    }

    /// <summary>
    /// Runs once after the framework is ready; the order below matters, because the security check
    /// and the native-component guard must pass before any window or VPN service is created.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Assigned before anything else, and under every lifetime, so the static
        // ActivateMainWindow can reach this object; until then it is null and that method does
        // nothing.
        _instance = this;

        // Apply saved theme from settings
        ApplyThemeFromSettings();

        // Everything in this block runs only under the classic desktop lifetime; under any other
        // lifetime only the theme is applied. A failed security check returns from the method
        // without creating a window and without calling the base method.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // ==================== ИНИЦИАЛИЗАЦИЯ ЗАЩИТЫ ====================
            // МИГРАЦИЯ НА SENTRY: Инициализация и проверки безопасности теперь синхронные
            // Подробности: Sentry.Init() используется в Program.Main()
            if (!SecurityChecks.PerformStartupCheck())
            {
                // Приложение завершится в экземпляре Process.GetCurrentProcess().Close()
                // после очистки (вызывается из PerformStartupCheck)
                return;
            }
            // ==============================================================

            // Initialize FileLogger to ensure log file path is set correctly
            FileLogger.Instance.LogSafe("App", "TalriRia UI Application starting (security checks passed)");

            // PRODUCTION: Always use real VPN service (no mock mode)
            // SytaRo guard: if native bridge is missing, run directly in guard screen only
            if (!SytaRo.NativeReady)
            {
                // Null probe values are replaced with "missing" and an empty string, so the log
                // line and the report text are always built from non-null parts.
                var err = SytaRo.NativeProbeError ?? "missing";
                var detail = SytaRo.NativeProbeDetail ?? "";
                FileLogger.Instance.LogError("App", $"sytaro.dll not available ({err}; {detail}) — guard screen, exiting");
                // The report is wrapped in a catch-all so a failing error reporter cannot stop the
                // message box and the exit that follow.
                try
                {
                    // The text is trimmed because detail may be empty: with err "missing" and
                    // detail "", the interpolation gives "missing " and Trim turns it into
                    // "missing".
                    ErrorReporter.ReportError("sytaro_missing", $"{err} {detail}".Trim(),
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["arch"] = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                            ["sytaro_detail"] = detail
                        });
                }
                catch { }
                // The native box blocks this thread until the user presses OK, so the exit below
                // happens only after the message has been dismissed.
                ShowFatalMessage(
                    "Не удалось загрузить компонент безопасности приложения.\n\n" +
                    "Пожалуйста, переустановите Дед Proxy.",
                    "Дед Proxy");
                // Ends the process with exit code 0 right away, without going through the desktop
                // lifetime's shutdown; no main window has been created at this point.
                Environment.Exit(0);
                return;
            }

            // Called before MainWindow creates any binding, so validation attributes on the view
            // models are not also evaluated by Avalonia's binding layer.
            DisableAvaloniaDataAnnotationValidation();
            // Declared as object, but it is always assigned a MainViewModel below, so the later
            // "is MainViewModel" checks always match.
            object viewModel;
            {
                FileLogger.Instance.LogSafe("App", "🚀 PRODUCTION: Using Real VPN Service");
                // One VpnService is created for the whole run and handed to the view model;
                // nothing in this class keeps another reference to it.
                viewModel = new MainViewModel(new VpnService());
            }

            // Every tray and activation handler below finds the view model through this window's
            // DataContext, so the DataContext must be set before the window becomes
            // desktop.MainWindow.
            var mainWindow = new MainWindow();
            mainWindow.DataContext = viewModel;
            // The desktop lifetime shows its MainWindow after this method returns; the tray work
            // queued below is attached to this window.
            desktop.MainWindow = mainWindow;
            // --minimized (autostart): the window starts hidden, the program runs in the tray.
            if (Program.StartMinimized)
            {
                void HideOnce(object? s, EventArgs e) { mainWindow.Opened -= HideOnce; mainWindow.Hide(); }
                mainWindow.Opened += HideOnce;
            }

            // Перенести отложенные тяжёлые подписки — после показа окна,
            // чтобы в критический путь старта не входил 503-ретрай трея.
            Services.DeferredStartup.Attach(mainWindow);
            // InstallTrayMenu is queued rather than called here, so the tray hook is not installed
            // during startup itself.
            Services.DeferredStartup.Enqueue("tray_menu", () => InstallTrayMenu(), 50);
            // Always true here (see the declaration of viewModel), so the status icon is always
            // attached to this view model and window.
            if (viewModel is MainViewModel statusVm)
                Services.DeferredStartup.Enqueue("tray_status",
                    () => Services.TrayStatusIcon.Attach(statusVm, mainWindow), 50);

            // Открепляемый виджет статуса — свой андокнутый прозрачный TopLevel,
            // следует за главным окном, переживает его сворачивание.
            if (viewModel is MainViewModel widgetVm)
                Views.DesktopWidgetHost.Attach(widgetVm);

            // Log MainWindow creation
            FileLogger.Instance.LogSafe("App", $"Main window initialized. Log file: {FileLogger.Instance.GetLogPath()}");

            // ==================== PERIODIC SECURITY MONITORING ====================
            // Запуск периодического мониторинга для предотвращения runtime атак
            // Проверяет на наличие инжекций и анализа на протяжении работы приложения
            SecurityChecks.StartPeriodicMonitoring();

            // Подписка на активацию из SingleInstanceService для активации окна из другого экземпляра
            if (SingleInstance != null)
            {
                // Subscribed only after MainWindow exists, because both handlers look it up; when
                // SingleInstance is null these events are never subscribed and requests from
                // another instance have no handler here.
                SingleInstance.ActivationRequested += OnActivationRequested;
                SingleInstance.DismissRequested += OnDismissRequested;
                FileLogger.Instance.LogSafe("App", "Subscribed to SingleInstance activation and dismiss events");
            }
        }

        // Reached on the success path and under non-desktop lifetimes, but not after a failed
        // security check or the native-component exit.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Any exception from the P/Invoke is swallowed, so the caller always goes on to
    /// Environment.Exit.
    /// </summary>
    private static void ShowFatalMessage(string text, string caption)
    {
        try
        {
            // MessageBox до инициализации Avalonia: NativeControlHost/Win32 хост
            // при Mica/чёрном титулбаре может показать двойной заголовок для окон
            // (Uri=null); нативный MessageBox надёжен до старта UI.
            const uint MB_OK = 0x0;
            // MB_OK | MB_ICONERROR = 0x10: one OK button with the error icon.
            const uint MB_ICONERROR = 0x10;
            // IntPtr.Zero as the owner gives the box no owner window, which suits this point,
            // where no window has been created.
            MessageBoxW(IntPtr.Zero, text, caption, MB_OK | MB_ICONERROR);
        }
        catch { }
    }

    /// <summary>
    /// Called once at startup; with no DataAnnotationsValidationPlugin registered, the loop simply
    /// removes nothing.
    /// </summary>
    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            // The matches were copied into an array first, because removing items while still
            // enumerating the OfType query over the same collection would change it during
            // enumeration.
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }

    /// <summary>
    /// Применяет сохраненную тему из настроек при старте приложения
    /// </summary>
    private void ApplyThemeFromSettings()
    {
        // Any exception, most likely from reading settings since SetTheme catches its own, is only
        // logged and RequestedThemeVariant keeps the "Default" value set in App.axaml.
        try
        {
            var settingsService = new AppSettingsService();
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
    /// Устанавливает тему приложения
    /// </summary>
    /// <param name="theme">Тема: Auto (системная), Light (светлая), Dark (темная)</param>
    public void SetTheme(AppTheme theme)
    {
        // Only maps and applies the theme; nothing is persisted here, which is what
        // SetAndSaveTheme adds. Auto and any value outside the three known cases both become
        // ThemeVariant.Default, which follows the system theme, so (AppTheme)99 takes the default
        // branch and behaves like Auto.
        try
        {
            // Остаемся на Fluent темах, которые адаптируются к системной теме
            Avalonia.Styling.ThemeVariant themeVariant;
            
            switch (theme)
            {
                case AppTheme.Auto:
                    themeVariant = Avalonia.Styling.ThemeVariant.Default; // Следует системной теме
                    break;
                case AppTheme.Light:
                    themeVariant = Avalonia.Styling.ThemeVariant.Light;
                    break;
                case AppTheme.Dark:
                    themeVariant = Avalonia.Styling.ThemeVariant.Dark;
                    break;
                default:
                    themeVariant = Avalonia.Styling.ThemeVariant.Default;
                    break;
            }

            // Применяем тему ко всему приложению
            this.RequestedThemeVariant = themeVariant;
            // Logs the property as read back after the assignment, so the log shows the variant
            // the application actually holds.
            FileLogger.Instance.LogInfo("App", $"Theme set to: {theme} (RequestedThemeVariant: {this.RequestedThemeVariant})");
        }
        catch (Exception ex)
        {
            // On failure the previous RequestedThemeVariant stays in effect.
            FileLogger.Instance.LogError("App", $"Failed to set theme: {theme}", ex);
        }
    }
    
    /// <summary>
    /// Устанавливает и сохраняет тему приложения
    /// </summary>
    /// <param name="theme">Тема: Auto (системная), Light (светлая), Dark (темная)</param>
    public void SetAndSaveTheme(AppTheme theme)
    {
        // The theme is applied before it is saved; if saving throws, the new theme stays on for
        // this session but is not stored, so the next start's ApplyThemeFromSettings restores the
        // old one.
        SetTheme(theme);
        
        try
        {
            var settingsService = new AppSettingsService();
            settingsService.SetTheme(theme);
            FileLogger.Instance.LogInfo("App", $"Theme saved: {theme}");
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("App", $"Failed to save theme: {theme}", ex);
        }
    }

    /// <summary>
    /// Получает текущую тему из настроек
    /// </summary>
    public static AppTheme GetCurrentTheme()
    {
        // Returns the stored setting, not the live RequestedThemeVariant, and falls back to Auto
        // on any exception; being static it works without an App instance.
        try
        {
            var settingsService = new AppSettingsService();
            return settingsService.GetTheme();
        }
        catch
        {
            return AppTheme.Auto;
        }
    }

    /// <summary>
    /// Обработка активации окна из другого экземпляра (например, через deeplink дубликат)
    /// </summary>
    private void OnActivationRequested(object? sender, EventArgs e)
    {
        // The window calls are posted to the UI dispatcher so they run correctly whichever thread
        // raises the event; with no desktop lifetime or no MainWindow the request is only logged.
        try
        {
            FileLogger.Instance.LogSafe("App", "Activation requested by another instance");

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow != null)
            {
                // Показать и активировать главное окно
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        // Show makes a hidden window visible, Normal undoes a minimize, and
                        // Activate then gives it focus; this order is repeated in the other
                        // handlers below.
                        desktop.MainWindow.Show();
                        desktop.MainWindow.WindowState = WindowState.Normal;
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
            FileLogger.Instance.LogError("App", "Failed to handle activation request", ex);
        }
    }

    /// <summary>
    /// PHASE 2 #5: Обработка запроса на dismiss из deeplink (fded://dismiss/)
    /// </summary>
    private void OnDismissRequested(object? sender, DismissRequestedEventArgs e)
    {
        // The outer try covers only the logging and the Post; all work on the window and the URI
        // runs inside the posted lambda with its own catch. e.Uri may be null, so its length is
        // logged as 0 in that case.
        try
        {
            FileLogger.Instance.LogInfo("App", "========================================");
            FileLogger.Instance.LogInfo("App", "🔄 DISMISS REQUESTED EVENT RECEIVED");
            FileLogger.Instance.LogInfo("App", $"URI: {e.Uri}");
            FileLogger.Instance.LogInfo("App", $"URI Length: {e.Uri?.Length ?? 0}");

            // The async lambda is passed as an Action, so it runs as async void and nothing awaits
            // it; the inner catch is the only place an exception from HandleDismissUri is
            // observed.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    FileLogger.Instance.LogInfo("App", "✅ Executing on UI thread");

                    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                    {
                        FileLogger.Instance.LogInfo("App", "Desktop lifetime found, attempting to activate window");

                        // If the DataContext is not a MainViewModel the window is left as it is
                        // and the URI is dropped after a warning.
                        var viewModel = desktop.MainWindow?.DataContext as MainViewModel;
                        if (viewModel != null)
                        {
                            FileLogger.Instance.LogInfo("App", "MainViewModel found");
                            FileLogger.Instance.LogInfo("App", "Showing main window...");
                            // The window is restored before the URI is handled, so any change
                            // HandleDismissUri makes to the UI happens in a visible, focused
                            // window.
                            desktop.MainWindow.Show();
                            desktop.MainWindow.WindowState = WindowState.Normal;
                            desktop.MainWindow.Activate();
                            desktop.MainWindow.BringIntoView();

                            FileLogger.Instance.LogInfo("App", "Main window activated, calling HandleDismissUri...");
                            // Control returns to the dispatcher during this await; the success
                            // lines below are written only after HandleDismissUri completes
                            // without throwing.
                            await viewModel.HandleDismissUri(e.Uri);

                            FileLogger.Instance.LogInfo("App", "✅ Dismiss URI processed successfully");
                            FileLogger.Instance.LogInfo("App", "========================================");
                        }
                        else
                        {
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
                    FileLogger.Instance.LogInfo("App", $"Exception: {ex.GetType().Name} - {ex.Message}");
                    FileLogger.Instance.LogInfo("App", "========================================");
                }
            });
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("App", "Failed to handle dismiss request", ex);
            FileLogger.Instance.LogInfo("App", $"Exception: {ex.GetType().Name} - {ex.Message}");
            FileLogger.Instance.LogInfo("App", "========================================");
        }
    }

    /// <summary>
    /// Handles the tray icon's Clicked from App.axaml and is also called with a null sender by
    /// ActivateMainWindow. It shows and focuses the window, then posts a switch to the home page
    /// and clears PaymentUrl unless the view model is in alert update mode; without a desktop
    /// lifetime it only writes the log lines.
    /// </summary>
    private void ShowMainWindow(object? sender, EventArgs e)
    {
        try
        {
            // Built with file information where available, so the log records which call path
            // opened the window.
            var stackTrace = new System.Diagnostics.StackTrace(true);

            FileLogger.Instance.LogInfo("App", "========================================");
            FileLogger.Instance.LogInfo("App", "👁️ SHOW MAIN WINDOW TRIGGERED (Tray Icon Click)");
            FileLogger.Instance.LogInfo("App", $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            FileLogger.Instance.LogInfo("App", $"Sender: {sender?.GetType().Name ?? "null"}");
            FileLogger.Instance.LogInfo("App", $"Stack trace:");
            FileLogger.Instance.LogInfo("App", stackTrace.ToString());

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                if (desktop.MainWindow != null)
                {
                    FileLogger.Instance.LogInfo("App", "MainWindow state before show:");
                    FileLogger.Instance.LogInfo("App", $"  - IsVisible: {desktop.MainWindow.IsVisible}");
                    FileLogger.Instance.LogInfo("App", $"  - WindowState: {desktop.MainWindow.WindowState}");

                    desktop.MainWindow.Show();
                    desktop.MainWindow.WindowState = WindowState.Normal;
                    desktop.MainWindow.Activate();
                    desktop.MainWindow.BringIntoView();

                    FileLogger.Instance.LogInfo("App", "Main window brought to front from tray");

                    // PHASE 3: Navigate to Home page when opened from tray icon
                    // Но НЕ переходим на главную, если активен режим обновления (AlertUpdate)
                    var viewModel = desktop.MainWindow.DataContext as MainViewModel;
                    if (viewModel != null)
                    {
                        // In alert update mode the current page is left alone, so the update
                        // screen stays in front.
                        if (!viewModel.IsAlertUpdateMode)
                        {
                            // Posted, so the page change runs after this handler returns; the
                            // "after show" state logged below is therefore recorded before the
                            // navigation happens.
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                // This path sets CurrentPage directly to the page string, while
                                // OpenHomePage goes through NavigateToHome.
                                try
                                {
                                    // Navigate to Home page
                                    viewModel.CurrentPage = "Главная";

                                    // Clear PaymentUrl to ensure SubscriptionPage is shown
                                    if (viewModel.PaymentUrl != null)
                                    {
                                        // Cleared only when a URL is set, and only then is the
                                        // clearing logged.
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

                    // Log window state after showing
                    FileLogger.Instance.LogInfo("App", "MainWindow state after show:");
                    FileLogger.Instance.LogInfo("App", $"  - IsVisible: {desktop.MainWindow.IsVisible}");
                    FileLogger.Instance.LogInfo("App", $"  - WindowState: {desktop.MainWindow.WindowState}");
                }
                else
                {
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
    /// Активирует главное окно (public метод для вызова из NotificationService)
    /// </summary>
    public static void ActivateMainWindow()
    {
        // Posts to the UI thread and reuses ShowMainWindow, so opening from a notification also
        // switches to the home page and clears PaymentUrl; if _instance is still null, the posted
        // work does nothing.
        try
        {
            FileLogger.Instance.LogInfo("App", "ActivateMainWindow called (from notification)");

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    _instance?.ShowMainWindow(null, EventArgs.Empty);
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
    /// Выводит главное окно на передний план через SetWindowPos (при обновлении)
    /// </summary>
    public static void BringMainWindowToFront()
    {
        // Unlike the other handlers it finds the window through Application.Current and sets
        // Normal only when the window is minimized, so a maximized window stays maximized.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (Avalonia.Application.Current?.ApplicationLifetime
                    is not IClassicDesktopStyleApplicationLifetime desktop) return;
                var window = desktop.MainWindow;
                if (window == null) return;

                window.Show();
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;

                // TryGetPlatformHandle can return null; a zero handle skips the z-order change but
                // still lets Activate run. The z-order call is Win32 only.
                var platform = window.TryGetPlatformHandle();
                var hwnd = platform?.Handle ?? IntPtr.Zero;
                if (hwnd != IntPtr.Zero && OperatingSystem.IsWindows())
                {
                    // TOPMOST→NOTOPMOST = поднять поверх всех окон без залипания
                    SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                    SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                }
                // Activated after the z-order change, so focus goes to the window that has just
                // been raised; this also runs when no native handle was found.
                window.Activate();

                FileLogger.Instance.LogInfo("App", "Main window brought to front (renewal)");
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("App", "Failed to bring main window to front", ex);
            }
        });
    }

    /// <summary>
    /// Переключает изображение значка в трее: alert=true → красный значок (срочный баннер),
    /// alert=false → обычный значок. Вызывается из MainViewModel.ApplyInfoAlert (alert типа "alert") и CloseInfoAlertDialog.
    /// </summary>
    public static void SetTrayAlert(bool alert, string? tooltip = null)
    {
        // Only forwards to TrayStatusIcon; a null tooltip is passed through unchanged.
        Services.TrayStatusIcon.SetAlert(alert, tooltip);
    }

    // MARK: - Tray menu
    private void InstallTrayMenu()
    {
        // The callback is assigned before Install, so a handler is present from the first
        // right-click the hook reports.
        Services.TrayMenuHook.RightClicked = ShowTrayMenu;
        Services.TrayMenuHook.Install();
    }

    /// <summary>
    /// Returns true only when a custom menu was shown; it returns false when there is no desktop
    /// lifetime, no MainViewModel, or an exception, and that result goes back to TrayMenuHook
    /// through RightClicked.
    /// </summary>
    private bool ShowTrayMenu(PixelRect anchor)
    {
        try
        {
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
                || desktop.MainWindow?.DataContext is not MainViewModel viewModel)
                return false;

            // Closing any previous menu first keeps at most one tray menu open.
            _trayMenu?.CloseMenu();
            var menu = new TrayMenuWindow(viewModel, anchor);
            menu.ActionRequested += OnTrayMenuAction;
            // The reference check matters when an old menu's Closed event arrives after the new
            // menu has been stored: it keeps that late event from clearing the new menu's
            // reference.
            menu.Closed += (_, _) =>
            {
                if (ReferenceEquals(_trayMenu, menu))
                {
                    _trayMenu = null;
                }
            };
            _trayMenu = menu;
            menu.Show();
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("App", "Failed to show tray menu", ex);
            // On failure it tries to close whatever menu is stored, ignoring secondary errors, and
            // then clears the field so the next right-click starts with a fresh menu.
            try
            {
                _trayMenu?.CloseMenu();
            }
            catch
            {
                // ignore
            }
            _trayMenu = null;
            return false;
        }
    }

    /// <summary>
    /// Routes the custom menu's actions to the same handlers as the App.axaml NativeMenu items,
    /// passing this as sender; ToggleVpn has no NativeMenu counterpart, and any other value does
    /// nothing.
    /// </summary>
    private void OnTrayMenuAction(TrayMenuAction action)
    {
        switch (action)
        {
            case TrayMenuAction.Home:
                OpenHomePage(this, EventArgs.Empty);
                break;
            case TrayMenuAction.Support:
                OpenSupportPage(this, EventArgs.Empty);
                break;
            case TrayMenuAction.Profile:
                OpenSettingsPage(this, EventArgs.Empty);
                break;
            case TrayMenuAction.Exit:
                ExitApplication(this, EventArgs.Empty);
                break;
            case TrayMenuAction.ToggleVpn:
                ToggleVpnFromTray();
                break;
        }
    }

    /// <summary>
    /// Runs as async void, so every exception must be caught here. In alert update mode it only
    /// reveals the window. A click while connecting or changing server is ignored, so a second
    /// toggle cannot start on top of one already running.
    /// </summary>
    private async void ToggleVpnFromTray()
    {
        try
        {
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
                || desktop.MainWindow?.DataContext is not MainViewModel viewModel)
                return;

            if (viewModel.IsAlertUpdateMode)
            {
                RevealMainWindow();
                return;
            }

            if (viewModel.IsConnecting || viewModel.IsChangingServer)
                return;

            // Captured before the command runs: if it was false and the connect attempt ends still
            // disconnected, the window is revealed; if it was true, the window is never revealed
            // after the toggle, whatever the outcome.
            bool wasConnected = viewModel.IsConnected;
            FileLogger.Instance.LogSafe("App", $"VPN toggle from tray menu (was connected: {wasConnected})");
            await viewModel.ToggleConnectionCommand.ExecuteAsync(null);

            // Прямой тоггл из трея, вне окна. Если по итогу не подключены —
            // показать окно со статусом/ошибкой.
            if (!wasConnected && !viewModel.IsConnected)
            {
                FileLogger.Instance.LogInfo("App", "Tray connect did not end connected — showing main window");
                RevealMainWindow();
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("App", "Failed to toggle VPN from tray", ex);
        }
    }

    /// <summary>
    /// Shows, restores and activates the window without BringIntoView and without navigating, so
    /// the page already shown, such as a connection error, stays in view.
    /// </summary>
    private void RevealMainWindow()
    {
        try
        {
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
                || desktop.MainWindow == null)
                return;

            desktop.MainWindow.Show();
            desktop.MainWindow.WindowState = WindowState.Normal;
            desktop.MainWindow.Activate();
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("App", "Failed to reveal main window from tray", ex);
        }
    }

    // PHASE 3: Updated to implement graceful shutdown with warning dialog
    private async void ExitApplication(object? sender, EventArgs e)
    {
        // Reached from the App.axaml menu item and from TrayMenuAction.Exit. Runs as async void,
        // so the outer catch is the only place its errors are observed. If CleanupBeforeExit
        // throws, that catch logs it and Shutdown is never called, so the application keeps
        // running.
        try
        {
            var stackTrace = new StackTrace(true);

            FileLogger.Instance.LogInfo("App", "========================================");
            FileLogger.Instance.LogInfo("App", "❌ EXIT APPLICATION TRIGGERED");
            FileLogger.Instance.LogInfo("App", $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            FileLogger.Instance.LogInfo("App", $"Sender: {sender?.GetType().Name ?? "null"}");
            FileLogger.Instance.LogInfo("App", $"Stack trace:");
            FileLogger.Instance.LogInfo("App", stackTrace.ToString());
            FileLogger.Instance.LogSafe("App", "Exit requested from tray menu");

            // Outside a classic desktop lifetime nothing beyond the log lines happens.
            var lifetime = ApplicationLifetime;
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var viewModel = desktop.MainWindow?.DataContext as MainViewModel;
                // Without a view model the cleanup and the warning dialog are skipped entirely,
                // and the application still shuts down below.
                if (viewModel != null)
                {
                    FileLogger.Instance.LogInfo("App", $"VPN IsConnected: {viewModel.IsConnected}");
                    FileLogger.Instance.LogInfo("App", $"MainWindow IsVisible: {desktop.MainWindow.IsVisible}");

                    // PHASE 3: Check VPN connection before closing (skipped in AlertUpdate mode)
                    if (viewModel.IsConnected && !viewModel.IsAlertUpdateMode)
                    {
                        FileLogger.Instance.LogInfo("App", "VPN is connected - showing window before dialog...");
                        // Show main window first
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Runs on the UI thread through InvokeAsync and is awaited, so the
                            // window is visible before the delay and the dialog that follow.
                            desktop.MainWindow.Show();
                            desktop.MainWindow.WindowState = WindowState.Normal;
                            desktop.MainWindow.Activate();
                            desktop.MainWindow.BringIntoView();
                            FileLogger.Instance.LogInfo("App", "Main window shown and activated");
                        });

                        // Small delay for window to appear
                        await Task.Delay(300);

                        FileLogger.Instance.LogInfo("App", "Showing VPN disconnect warning dialog...");
                        // Show disconnect warning dialog
                        bool userConfirmedExit = await ShowVpnDisconnectWarningFromTray(desktop.MainWindow);
                        FileLogger.Instance.LogInfo("App", $"Dialog result: {userConfirmedExit}");

                        // Cancelling returns before any cleanup, leaving the VPN connection and
                        // the application running.
                        if (!userConfirmedExit)
                        {
                            // User clicked "Cancel"
                            FileLogger.Instance.LogSafe("App", "Exit cancelled by user (VPN is connected)");
                            FileLogger.Instance.LogInfo("App", "========================================");
                            return; // Don't exit
                        }
                    }

                    FileLogger.Instance.LogSafe("App", "Performing graceful shutdown...");
                    FileLogger.Instance.LogInfo("App", "Calling CleanupBeforeExit()...");
                    // Awaited so cleanup finishes before Shutdown is requested.
                    await viewModel.CleanupBeforeExit(false);
                    FileLogger.Instance.LogInfo("App", "CleanupBeforeExit() completed successfully");
                }
                else
                {
                    FileLogger.Instance.LogWarning("App", "MainViewModel is null or MainWindow is null");
                }

                FileLogger.Instance.LogSafe("App", "Shutting down application");
                // Shuts the desktop lifetime down with exit code 0.
                desktop.Shutdown(0);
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
    /// PHASE 3: Shows VPN disconnect warning dialog when user tries to exit from tray
    /// </summary>
    private async Task<bool> ShowVpnDisconnectWarningFromTray(Window owner)
    {
        // Get DataContext from owner window
        var viewModel = owner?.DataContext as MainViewModel;

        // Turns the view model's callback-style exit dialog into a Task<bool>: true when the
        // confirm callback runs, false once IsExitDialogVisible turns false. With no MainViewModel
        // it returns false, which the caller treats as a cancelled exit. There is no timeout; the
        // caller waits until one of the two outcomes occurs.
        if (viewModel == null)
        {
            FileLogger.Instance.LogWarning("App", "Cannot show exit dialog - MainViewModel not found");
            return false;
        }

        // TrySetResult lets the first outcome win: if confirming also hides the dialog, the later
        // false is ignored and the result stays true.
        var tcs = new TaskCompletionSource<bool>();

        // Show dialog through MainViewModel
        viewModel.ShowExitDialog(async () => {
            FileLogger.Instance.LogInfo("App", "User confirmed exit from dialog");
            tcs.TrySetResult(true);
            await Task.CompletedTask;
        });

        // Track if OnCancel was called (IsExitDialogVisible becomes false)
        System.ComponentModel.PropertyChangedEventHandler propertyChangedHandler = (s, e) => {
            if (e.PropertyName == nameof(viewModel.IsExitDialogVisible) && !viewModel.IsExitDialogVisible)
            {
                FileLogger.Instance.LogInfo("App", "Exit dialog closed - checking if cancelled");
                tcs.TrySetResult(false);
            }
        };
        // Subscribed after ShowExitDialog has been called, so only later changes of
        // IsExitDialogVisible count toward the result.
        viewModel.PropertyChanged += propertyChangedHandler;

        try
        {
            FileLogger.Instance.LogInfo("App", "Waiting for exit dialog result...");
            var result = await tcs.Task;
            FileLogger.Instance.LogInfo("App", $"Exit dialog result: {result}");
            return result;
        }
        finally
        {
            // Unsubscribed in finally, so the handler never outlives this call whether the await
            // completes or throws.
            viewModel.PropertyChanged -= propertyChangedHandler;
        }
    }

    /// <summary>
    /// Does nothing unless a MainWindow with a MainViewModel exists. The window is shown at once
    /// while the page change is posted and skipped in alert update mode; the "Navigated" line is
    /// logged even when the navigation was skipped.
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
                    if (desktop.MainWindow.DataContext is MainViewModel viewModel)
                    {
                        // Show and focus window
                        desktop.MainWindow.Show();
                        desktop.MainWindow.WindowState = WindowState.Normal;
                        desktop.MainWindow.Activate();
                        desktop.MainWindow.BringIntoView();

                        // Navigate to Home page (but not if AlertUpdate mode is active)
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            try
                            {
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
    /// Built like OpenHomePage; it is reached from the NativeMenu item labelled "Профиль" and from
    /// TrayMenuAction.Profile, and it navigates through NavigateToSettings.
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
                    if (desktop.MainWindow.DataContext is MainViewModel viewModel)
                    {
                        // Show and focus window
                        desktop.MainWindow.Show();
                        desktop.MainWindow.WindowState = WindowState.Normal;
                        desktop.MainWindow.Activate();
                        desktop.MainWindow.BringIntoView();

                        // Navigate to Settings page (but not if AlertUpdate mode is active)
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
    /// Built like OpenHomePage but navigates through NavigateToSupport; in alert update mode the
    /// window is shown and the page stays unchanged.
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
                    if (desktop.MainWindow.DataContext is MainViewModel viewModel)
                    {
                        // Show and focus window
                        desktop.MainWindow.Show();
                        desktop.MainWindow.WindowState = WindowState.Normal;
                        desktop.MainWindow.Activate();
                        desktop.MainWindow.BringIntoView();

                        // Navigate to Support page (but not if AlertUpdate mode is active)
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
