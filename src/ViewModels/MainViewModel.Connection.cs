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
    [NotifyPropertyChangedFor(nameof(IsMainBtnEnabled), nameof(CanChangeServer), nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(ChangeServerCommand))]
    private bool _isConnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMainBtnEnabled), nameof(CanChangeServer), nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(ChangeServerCommand))]
    private bool _isConnecting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMainBtnEnabled), nameof(CanChangeServer), nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(ChangeServerCommand))]
    private bool _isDisconnecting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMainBtnEnabled), nameof(CanChangeServer), nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(ChangeServerCommand))]
    private bool _isChangingServer;

    [ObservableProperty] private string _serverName = "";

    /// <summary>The status pill opens the health check only while connected.</summary>
    public bool IsStatusCheckEntry => IsConnected;

    public bool IsMainBtnEnabled => !IsConnecting && !IsDisconnecting && !IsChangingServer;
    public bool CanChangeServer => IsConnected && IsMainBtnEnabled;

    public string StatusText =>
        IsChangingServer ? "Меняем сервер…"
        : IsConnecting ? "Подключение…"
        : IsDisconnecting ? "Отключение…"
        : IsConnected ? "Защищено" : "Выключено";

    [RelayCommand]
    private async Task ToggleConnection()
    {
        if (!IsMainBtnEnabled) return;
        if (IsConnected) await DisconnectAsync();
        else await ConnectAsync(changeServer: false);
    }

    [RelayCommand(CanExecute = nameof(CanChangeServer))]
    private Task ChangeServer() => ConnectAsync(changeServer: true);

    /// <summary>Gets a key from the backend (/getkey or /change_server) and hands it to the service.</summary>
    private async Task ConnectAsync(bool changeServer)
    {
        if (changeServer) IsChangingServer = true; else IsConnecting = true;
        try
        {
            var api = _vpn.ApiClient ?? throw new ApiException("API client unavailable");
            string? key = changeServer
                ? (await api.ChangeServerAsync()).KeyData
                : (await api.GetKeyAsync()).KeyData;
            if (string.IsNullOrEmpty(key)) throw new ApiException("Сервер не выдал ключ");
            var reply = await _vpn.ConnectAsync(key);
            if (!reply.Success)
            {
                ShowError("Не удалось подключиться", string.IsNullOrEmpty(reply.Message) ? "Служба VPN не отвечает" : reply.Message);
                return;
            }
            await RefreshStatusAsync();
            _settings.SetHasConnectedOnce();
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
        }
    }

    private async Task DisconnectAsync()
    {
        IsDisconnecting = true;
        try
        {
            var reply = await _vpn.DisconnectAsync();
            if (!reply.Success) ShowError("Не удалось отключиться", reply.Message ?? "");
            await RefreshStatusAsync();
        }
        finally { IsDisconnecting = false; }
    }

    private async Task RefreshStatusAsync()
    {
        var status = await _vpn.GetStatusAsync();
        IsConnected = status?.IsConnected == true;
        ServerName = status?.ServerName ?? "";
        OnPropertyChanged(nameof(IsStatusCheckEntry));
    }

    // ---- Health check (status pill) ----

    [ObservableProperty] private VpnHealth _health = VpnHealth.None;

    [RelayCommand]
    private async Task ShowHealthDiagnosis()
    {
        Health = VpnHealth.Checking;
        var probe = await _vpn.HealthProbeAsync();
        Health = probe is { RuOk: true, ForeignOk: true } ? VpnHealth.Protected : VpnHealth.Problem;
        if (Health == VpnHealth.Problem)
            ShowError("Проблема с подключением", probe == null ? "Служба VPN не отвечает" : "Часть сайтов недоступна. Попробуйте сменить сервер.");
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
        if (IsConnected) await _vpn.DisconnectAsync();
    }

    // ---- Traffic monitor (debug window) ----

    public Task<JsonElement?> TrafficMonitorAsync(string path) => _vpn.TrafficMonitorAsync(path);
    public Task<JsonElement?> DesyncStatusAsync() => _vpn.DesyncStatusAsync();
}
