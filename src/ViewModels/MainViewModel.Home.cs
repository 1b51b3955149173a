using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Services;
using TalriRia.Services.VpnApi;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;

namespace TalriRia.ViewModels;

/// <summary>The main data from the backend (/main) and the Home card built from it.</summary>
public partial class MainViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMainLoading), nameof(IsMainError), nameof(HomeTitle), nameof(HomeText), nameof(IsHomeButtonVisible), nameof(SwitchStatus))]
    private MainDataLoadingState _mainDataLoadingState = MainDataLoadingState.Initial;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HomeTitle), nameof(HomeText), nameof(IsHomeButtonVisible), nameof(HomeButtonText), nameof(IsSubscriptionActive), nameof(SwitchStatus), nameof(IsCustomDomainAllowed))]
    private MainResponse? _mainData;

    private DateTime _mainLoadedAt;

    public bool IsMainLoading => MainDataLoadingState is MainDataLoadingState.Initial or MainDataLoadingState.Loading;
    public bool IsMainError => MainDataLoadingState == MainDataLoadingState.Error;
    public bool IsSubscriptionActive => MainData?.Main?.SubActive == true || MainData?.SubActive == true;

    private bool LoadingShown => HomeCardRules.LoadingShown(IsMainLoading, IsMainError);

    public string HomeTitle => IsMainError
        ? (MainErrorCopy.ClockWrongOnline(Online, DeviceClockCheck.DeviceClockWrong) ? MainErrorCopy.ClockTitle : MainErrorCopy.CardTitle)
        : HomeCardRules.Title(LoadingShown, MainData?.Main?.MainTitle, IsSubscriptionActive);

    public string HomeText => IsMainError
        ? MainErrorCopy.CardMessage(Online, DeviceClockCheck.DeviceClockWrong)
        : LoadingShown ? "" : HomeCardRules.Text(MainData?.Main?.MainText);

    public bool IsHomeButtonVisible => HomeCardRules.ButtonVisible(MainData?.Main?.SecondBtnVisible == true && !string.IsNullOrEmpty(MainData?.Main?.SecondBtnText), LoadingShown);
    public string HomeButtonText => MainData?.Main?.SecondBtnText ?? "";

    /// <summary>Status line under the switch when it is blocked; empty when it is not.</summary>
    public string SwitchStatus
    {
        get
        {
            var block = SwitchBlockRule.Compute(IsChangingServer, IsConnected, IsConnecting, false,
                MainDataLoadingState == MainDataLoadingState.Success, MainDataLoadingState == MainDataLoadingState.Loading, IsMainError, Online);
            return SwitchBlockRule.Status(block, DeviceClockCheck.DeviceClockWrong, MainErrorCopy.ClockTitle) ?? "";
        }
    }

    private static bool Online
    {
        get { try { return NetworkInterface.GetIsNetworkAvailable(); } catch { return true; } }
    }

    /// <summary>Loads /main; on failure Home shows the program's own error copy.</summary>
    [RelayCommand]
    public async Task LoadMainData()
    {
        var api = _vpn.ApiClient;
        MainDataLoadingState = MainDataLoadingState.Loading;
        try
        {
            if (api == null) throw new InvalidOperationException("API client unavailable");
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var main = await api.GetMainAsync();
            MainData = main;
            _mainLoadedAt = DateTime.UtcNow;
            MainDataLoadingState = MainDataLoadingState.Success;
            ApplyMainData(main);
            if (TesterJournal.Instance.Enabled) TesterJournal.Instance.Data(MainSummary(main, watch.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("MainViewModel", "/main failed", ex);
            ErrorReporter.Diag("main_data_failed", $"{ex.GetType().Name}: {ex.Message}");
            MainDataLoadingState = MainDataLoadingState.Error;
            var (cachedAlert, cachedAt) = _settings.GetInfoAlertCache();
            if (AlertPolicy.IsCacheFresh(cachedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) ApplyInfoAlert(AlertPolicy.DeserializeAlert(cachedAlert));
        }
    }

    /// <summary>The tester journal's one line on the /main just applied.</summary>
    private string MainSummary(MainResponse main, long ms)
    {
        var m = main.Main;
        var email = SettingsEmailConfig;
        bool? keyDeleteRow = m?.KeyDeleteRow is { ValueKind: System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False } k
            ? k.GetBoolean() : null;
        return JournalText.MainSummary("load", ms, m?.SubActive ?? main.SubActive, m?.Sub, main.SubPanel?.State,
            email?.Enabled, email?.Linked, email?.ChangeEnabled, m?.Avatar?.V, m?.Avatar != null, m?.ProfilePage != null,
            keyDeleteRow, m?.Logs is { } logs ? Services.Avatar.ProfileRows.LogsFlag(logs) : null, m?.Desync != null, m?.NetGuard != null);
    }

    private Task RefreshMainDataIfStaleAsync() =>
        MainDataLoadingState != MainDataLoadingState.Loading && DateTime.UtcNow - _mainLoadedAt > TimeSpan.FromMinutes(5)
            ? LoadMainData() : Task.CompletedTask;

    /// <summary>Hands each part of /main to the job that uses it.</summary>
    private void ApplyMainData(MainResponse main)
    {
        IsModesTabVisible = main.Routing is { Enabled: true, ShowModeTab: true };
        ApplyInfoAlert(main.Info);
        _settings.SetInfoAlertCache(main.Info == null ? null : AlertPolicy.SerializeAlert(main.Info));
        ApplyServerKey(main);
        ApplyLaunchPage(main.Main?.LaunchPage);
        ApplyRouting(main);
        _ = DeliverDesyncProfileAsync(main);
        ApplyEmail();
        ApplySubscriptionData();
        ApplyRenewalNudges(main);
        ApplyAvatar(main);
        ApplySettingsRows(main);
        Services.LogShip.LogShipService.Instance.ApplyMain(main.Main?.Logs, main.Main?.Desync);
        Services.NetProbe.NetProbeService.Instance.ApplyMain(main.Main?.NetProbe);
    }

    // ---- Server info alert ----

    private readonly AlertManager _alerts = new(new AppSettingsService());

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InfoAlertPrimaryText), nameof(IsInfoAlertSecondaryVisible))]
    private InfoAlert? _shownAlert;

    [ObservableProperty] private bool _isInfoAlertDialogVisible;
    [ObservableProperty] private string _infoAlertTitle = "";
    [ObservableProperty] private string _infoAlertMessage = "";

    /// <summary>The server's button_text opens the alert's url; with no url (and for the always-on reminder) the
    /// button only closes.</summary>
    public string InfoAlertPrimaryText => ShownAlert?.ButtonText ?? (IsInfoAlertSecondaryVisible ? "Открыть" : "Понятно");
    public bool IsInfoAlertSecondaryVisible => !string.IsNullOrWhiteSpace(ShownAlert?.Url);
    public string InfoAlertSecondaryText => "Закрыть";

    private void ApplyInfoAlert(InfoAlert? alert)
    {
        _alerts.CleanupOldAlerts(alert?.Id);
        if (alert == null || !_alerts.ShouldShowAlert(alert)) return;
        ShownAlert = alert;
        InfoAlertTitle = alert.Title ?? "";
        InfoAlertMessage = alert.Message ?? alert.Url ?? "";
        IsInfoAlertDialogVisible = true;
        // An "alert" (not "success") is urgent: the tray status icon turns red until it is closed.
        App.SetTrayAlert(string.Equals(alert.Type?.Trim(), "alert", StringComparison.OrdinalIgnoreCase), alert.Title);
    }

    [RelayCommand]
    private void CloseInfoAlertDialog()
    {
        IsInfoAlertDialogVisible = false;
        App.SetTrayAlert(false);
        if (ShownAlert != null) _alerts.DismissAlert(ShownAlert.Id);
        ShownAlert = null;
    }

    [RelayCommand]
    private void InfoAlertPrimary()
    {
        var url = ShownAlert?.Url;
        CloseInfoAlertDialog();
        if (!string.IsNullOrWhiteSpace(url)) OpenInBrowser(url);
    }

    // ---- "Configuration changed": reconnect to apply ----

    [ObservableProperty] private bool _isConfigurationChangedDialogVisible;

    [RelayCommand]
    private void CloseConfigurationChangedDialog()
    {
        IsConfigurationChangedDialogVisible = false;
        _settings.SetConfigurationChangedFlag(false);
    }
}
