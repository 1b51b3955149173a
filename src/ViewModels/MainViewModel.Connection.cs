using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.Services.VpnApi;

namespace TalriRia.ViewModels;

/// <summary>Connect, disconnect, change server, health check and quit (the VPN service jobs).</summary>
public partial class MainViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMainBtnEnabled), nameof(CanChangeServer), nameof(StatusText), nameof(SwitchStatus), nameof(IsStatusCheckEntry))]
    [NotifyCanExecuteChangedFor(nameof(ChangeServerCommand), nameof(ShowHealthDiagnosisCommand))]
    private bool _isConnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMainBtnEnabled), nameof(CanChangeServer), nameof(StatusText), nameof(SwitchStatus))]
    [NotifyCanExecuteChangedFor(nameof(ChangeServerCommand))]
    private bool _isConnecting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMainBtnEnabled), nameof(CanChangeServer), nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(ChangeServerCommand))]
    private bool _isDisconnecting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMainBtnEnabled), nameof(CanChangeServer), nameof(StatusText), nameof(SwitchStatus))]
    [NotifyCanExecuteChangedFor(nameof(ChangeServerCommand))]
    private bool _isChangingServer;

    [ObservableProperty] private string _serverName = "";

    /// <summary>The status pill opens the health check only while connected.</summary>
    public bool IsStatusCheckEntry => IsConnected;

    /// <summary>The tunnel went up or down: the support log notes it and drains the bypass events.</summary>
    partial void OnIsConnectedChanged(bool value)
    {
        SupportLogService.Instance.Log(value ? SupportLogService.Event.VpnConnected : SupportLogService.Event.VpnDisconnected);
        Services.LogShip.LogShipService.Instance.OnVpnChanged(value);
    }

    public bool IsMainBtnEnabled => !IsConnecting && !IsDisconnecting && !IsChangingServer;
    public bool CanChangeServer => IsConnected && IsMainBtnEnabled;

    public string StatusText =>
        IsChangingServer ? "Меняем сервер…"
        : IsConnecting ? "Подключение…"
        : IsDisconnecting ? "Отключение…"
        : IsConnected ? HealthStatusText : "Выключено";

    [RelayCommand]
    private async Task ToggleConnection()
    {
        if (!IsMainBtnEnabled) return;
        if (!IsConnected && IsBuyState) await OpenSubscriptionPage();
        else if (IsConnected)
        {
            SupportLogService.Instance.Log(SupportLogService.Event.VpnOff);
            await DisconnectAsync();
        }
        else
        {
            SupportLogService.Instance.Log(SupportLogService.Event.VpnOn);
            await ConnectAsync(changeServer: false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanChangeServer))]
    private Task ChangeServer() => ConnectAsync(changeServer: true);

    /// <summary>Gets a key from the backend (/getkey or /change_server) and hands it to the service.</summary>
    private async Task ConnectAsync(bool changeServer)
    {
        if (changeServer) IsChangingServer = true; else IsConnecting = true;
        var ok = false;
        try
        {
            // A service that does not answer is reported before a key is taken from the backend.
            if (await _vpn.GetStatusAsync() == null)
            {
                if (!await ShowServiceDownAsync()) return;
            }
            var api = _vpn.ApiClient ?? throw new ApiException("API client unavailable");
            string? key = changeServer
                ? (await api.ChangeServerAsync()).KeyData
                : (await api.GetKeyAsync()).KeyData;
            if (string.IsNullOrEmpty(key)) throw new ApiException("Сервер не выдал ключ");
            SupportLogService.Instance.Log(SupportLogService.Event.KeyReceived, changeServer ? "/change_server" : "/getkey");
            // A restarted service has lost the routing and the profile: both go before the tunnel comes up.
            await SendRoutingAsync();
            _desyncDelivered = null;
            if (MainData != null) await DeliverDesyncProfileAsync(MainData);
            var reply = await _vpn.ConnectAsync(key);
            if (!reply.Success)
            {
                ShowError("Не удалось подключиться", string.IsNullOrEmpty(reply.Message) ? "Служба VPN не отвечает" : reply.Message);
                return;
            }
            Health = VpnHealth.None;
            await RefreshStatusAsync();
            _settings.SetHasConnectedOnce();
            RememberRunningKey(key);
            ok = true;
        }
        catch (ApiException ex)
        {
            ShowError(string.IsNullOrEmpty(ex.Title) ? "Не удалось подключиться" : ex.Title, ex.ApiMessage ?? ex.Message);
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("MainViewModel", "connect failed", ex);
            ShowError("Не удалось подключиться", ex.Message);
        }
        finally
        {
            IsConnecting = false;
            IsChangingServer = false;
            // Each failure path has shown its error dialog by now.
            if (!ok) ErrorReporter.Diag("vpn_connect_failed", $"{ErrorDialogTitle}: {ErrorDialogMessage}");
            if (changeServer) SupportLogService.Instance.Log(SupportLogService.Event.ServerChange, ok ? "ok " + ServerName : "fail " + ErrorDialogMessage);
        }
    }

    private async Task DisconnectAsync()
    {
        IsDisconnecting = true;
        try
        {
            var reply = await _vpn.DisconnectAsync();
            if (!reply.Success)
            {
                ShowError("Не удалось отключиться", reply.Message ?? "");
                ErrorReporter.Diag("vpn_disconnect_failed", reply.Message);
            }
            Health = VpnHealth.None;
            await RefreshStatusAsync();
        }
        finally { IsDisconnecting = false; }
    }

    private async Task RefreshStatusAsync()
    {
        var status = await _vpn.GetStatusAsync();
        IsConnected = status?.IsConnected == true;
        ServerName = status?.ServerName ?? "";
    }

    // ---- Health check (status pill) ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private VpnHealth _health = VpnHealth.None;

    /// <summary>Probes a domestic and a foreign site through the service and shows what is wrong.</summary>
    [RelayCommand(CanExecute = nameof(IsStatusCheckEntry))]
    private async Task ShowHealthDiagnosis()
    {
        if (TryOpenServiceCheckFromStatus()) return;
        if (Health == VpnHealth.Checking) return;
        Health = VpnHealth.Checking;
        var probe = await _vpn.HealthProbeAsync();
        var net = await _vpn.GetNetStatusAsync();
        var problem = HealthVerdict.Of(probe, Online, MainData != null && !IsSubscriptionActive, net?.RxBytes > 0);
        ShowHealthProblem(problem);
    }

    // ---- Quit ----

    [ObservableProperty] private bool _isExitDialogVisible;
    private Func<Task>? _onExitConfirmed;

    public void ShowExitDialog(Func<Task> onConfirm)
    {
        _onExitConfirmed = onConfirm;
        IsExitDialogVisible = true;
    }

    [RelayCommand]
    private async Task ConfirmExit()
    {
        var confirmed = _onExitConfirmed;
        _onExitConfirmed = null;
        if (confirmed != null) await confirmed();
        IsExitDialogVisible = false;
    }

    [RelayCommand]
    private void CancelExit()
    {
        _onExitConfirmed = null;
        IsExitDialogVisible = false;
    }

    /// <summary>Turns the VPN off before the program exits.</summary>
    public async Task CleanupBeforeExit(bool silent)
    {
        Services.LogShip.LogShipService.Instance.MarkCleanExit();
        Services.NetProbe.NetProbeService.Instance.Stop();
        if (!IsConnected) return;
        await _vpn.DisconnectAsync();
        await RefreshStatusAsync();
    }

    // ---- Traffic monitor (debug window) ----

    public Task<JsonElement?> TrafficMonitorAsync(string path) => _vpn.TrafficMonitorAsync(path);
    public Task<JsonElement?> DesyncStatusAsync() => _vpn.DesyncStatusAsync();
}
