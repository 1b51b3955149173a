/*
 * The main window's view model: the four tabs and their page names, the window's foreground
 * hooks, the bottom sheet, the dialog flags the window's key and overlay handlers read, and the
 * server-page window. The other parts of this class (MainViewModel.*.cs) hold each job's members.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Controls;
using TalriRia.Models;
using TalriRia.Services;

namespace TalriRia.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    public const string PageHome = "Главная";
    public const string PageSites = "Сайты";
    public const string PageSupport = "Поддержка";
    public const string PageSettings = "Настройки";

    private readonly VpnService _vpn;
    private readonly AppSettingsService _settings = new();

    public MainViewModel(VpnService vpnService)
    {
        _vpn = vpnService;
        WatchProactiveMessages();
        WatchAppUpdates();
        DeferredStartup.Enqueue("log_ship", () => Services.LogShip.LogShipService.Instance.Start(_vpn, () => IsConnected), 20);
        DeferredStartup.Enqueue("net_probe", () => Services.NetProbe.NetProbeService.Instance.Start(_vpn), 20);
        DeferredStartup.Enqueue("memory_watchdog", () => MemoryWatchdog.Start(() => new(!IsForeground, CurrentPage, PaymentUrl != null, IsConnected, IsConnecting)), 50);
        DeferredStartup.Enqueue("legacy_profile_cache", () => _settings.ClearLegacyProfileCache(), 100);
        DeferredStartup.Enqueue("main_data", () => _ = LoadMainData(), 20);
        DeferredStartup.Enqueue("vpn_status", () => _ = RefreshStatusAsync(), 20);
    }

    // ---- Tabs ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHomePage), nameof(IsSitesPage), nameof(IsSupportPage), nameof(IsSettingsPage), nameof(NavIndex))]
    private string _currentPage = PageHome;

    public bool IsHomePage => CurrentPage == PageHome;
    public bool IsSitesPage => CurrentPage == PageSites;
    public bool IsSupportPage => CurrentPage == PageSupport;
    public bool IsSettingsPage => CurrentPage == PageSettings;

    /// <summary>The routing tab shows only when /main's routing allows a choice of modes.</summary>
    [ObservableProperty]
    private bool _isModesTabVisible;

    /// <summary>Visible column of the current tab (the routing tab may be hidden).</summary>
    public int NavIndex => CurrentPage switch
    {
        PageSites => 1,
        PageSupport => IsModesTabVisible ? 2 : 1,
        PageSettings => IsModesTabVisible ? 3 : 2,
        _ => 0
    };

    /// <summary>Left edge of the tab indicator pill while it is dragged; null when it rests on its tab.</summary>
    [ObservableProperty]
    private double? _navDragX;

    [RelayCommand]
    private void NavigateTo(string? page)
    {
        if (page is PageHome or PageSites or PageSupport or PageSettings) CurrentPage = page;
    }

    public void NavigateToHome() => CurrentPage = PageHome;
    public void NavigateToSupport() => CurrentPage = PageSupport;
    public void NavigateToSettings() => CurrentPage = PageSettings;

    public void NavDragUpdate(double pillX, int realIndex) => NavDragX = pillX;
    public void NavDragEnd() => NavDragX = null;

    // ---- Window ----

    public bool IsForeground { get; private set; } = true;

    public void SetApplicationForegroundState(bool foreground)
    {
        IsForeground = foreground;
        FileLogger.Instance.LogInfo("MainViewModel", "foreground=" + foreground);
        if (foreground) Services.LogShip.LogShipService.Instance.OnForeground();
    }

    /// <summary>The window came back from the tray: refresh what may have gone stale.</summary>
    public async Task OnWindowRestored()
    {
        RefreshChatFreshnessIfSupportOpen();
        ShowConfigurationChangedIfFlagged();
        _launchDecision.NewLaunch();
        await RefreshMainDataIfStaleAsync();
        ApplyLaunchPage(MainData?.Main?.LaunchPage);
    }

    public event Action<int>? DebugCornerStyleRequested;
    public event Action? DebugTrafficMonitorRequested;

    // ---- Bottom sheet ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSheetOpen), nameof(IsSheetFaq), nameof(IsSheetExpandable), nameof(SheetCanvasHeight))]
    private SheetKind _sheetKind = SheetKind.None;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSheetOpen), nameof(IsSheetExpandable), nameof(SheetCanvasHeight))]
    private bool _isSheetServiceCheck;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SheetCanvasHeight))]
    private bool _isSheetExpanded;

    public bool IsSheetOpen => SheetKind != SheetKind.None || IsSheetServiceCheck;
    public bool IsSheetFaq => SheetKind == SheetKind.FaqAnswer;
    public bool IsSheetExpandable => IsSheetFaq || IsSheetServiceCheck;

    /// <summary>Height of the sheet host in canvas units: 434 normal, 596 expanded.</summary>
    public double SheetCanvasHeight => IsSheetExpandable && IsSheetExpanded ? 596 : 434;

    [RelayCommand]
    private void CloseSheet()
    {
        IsSheetExpanded = false;
        IsSheetServiceCheck = false;
        SheetKind = SheetKind.None;
    }

    // ---- Dialogs the window closes by key or by a tap on the scrim ----

    [ObservableProperty] private bool _isConfirmDialogVisible;
    [ObservableProperty] private bool _isErrorDialogVisible;
    [ObservableProperty] private string _errorDialogTitle = "";
    [ObservableProperty] private string _errorDialogMessage = "";
    [ObservableProperty] private string _errorDialogPrimaryText = "OK";
    [ObservableProperty] private string? _errorDialogSecondaryText;
    /// <summary>What the primary button does after closing the dialog (none: it only closes).</summary>
    private IAsyncRelayCommand? _errorDialogStep;

    [RelayCommand]
    private void CancelConfirmDialog() => IsConfirmDialogVisible = false;

    [RelayCommand]
    private void CloseErrorDialog() => IsErrorDialogVisible = false;

    [RelayCommand]
    private async Task ErrorDialogPrimary()
    {
        IsErrorDialogVisible = false;
        if (_errorDialogStep?.CanExecute(null) == true) await _errorDialogStep.ExecuteAsync(null);
    }

    protected void ShowError(string title, string message, string primary = "OK", string? secondary = null,
        IAsyncRelayCommand? step = null)
    {
        ErrorDialogTitle = title;
        ErrorDialogMessage = message;
        ErrorDialogPrimaryText = primary;
        ErrorDialogSecondaryText = secondary;
        _errorDialogStep = step;
        IsErrorDialogVisible = true;
        ErrorReporter.Diag("modal_error", $"{title}: {message}");
    }
}
