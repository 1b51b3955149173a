using System.Security.Cryptography;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.Services.VpnApi;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;

namespace TalriRia.ViewModels;

/// <summary>
/// Notices the program raises by itself: "server updated" when /main holds another key than the
/// running tunnel's (at once in the foreground, else on the window's next restore), and the
/// proactive messages of the JalrariaMessageCenter queue (wrong device clock).
/// </summary>
public partial class MainViewModel
{
    // ---- "Server updated": /main's key is not the one the tunnel runs with ----

    /// <summary>Short fingerprint of a key, so the settings keep no key material; null for no key.</summary>
    internal static string? KeyIdOf(string? keyData) => string.IsNullOrEmpty(keyData)
        ? null
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keyData)))[..16].ToLowerInvariant();

    /// <summary>The key the service was just connected with.</summary>
    private void RememberRunningKey(string keyData) => _settings.SaveCurrentVpnKeyId(KeyIdOf(keyData));

    /// <summary>
    /// While connected, a /main key other than the running one means the server's configuration
    /// changed: the notice asks to reconnect (once per new key). With no running key known yet,
    /// /main's key is taken as the running one.
    /// </summary>
    internal void ApplyServerKey(MainResponse main)
    {
        var mainKey = KeyIdOf(main.KeyData);
        var running = _settings.GetCurrentVpnKeyId();
        if (!IsConnected || mainKey == null || mainKey == running) return;
        _settings.SaveCurrentVpnKeyId(mainKey);
        if (running == null) return;
        if (IsForeground) IsConfigurationChangedDialogVisible = true;
        else _settings.SetConfigurationChangedFlag(true);
    }

    /// <summary>A change seen while the window was hidden shows when it comes back.</summary>
    private void ShowConfigurationChangedIfFlagged()
    {
        if (_settings.GetConfigurationChangedFlag()) IsConfigurationChangedDialogVisible = true;
    }

    // ---- Proactive messages: one dialog at a time from the queue ----

    private readonly JalrariaMessageCenter _messages = new();

    [ObservableProperty] private bool _isMessageDialogVisible;
    [ObservableProperty] private string _messageDialogTitle = "";
    [ObservableProperty] private string _messageDialogText = "";

    private void WatchProactiveMessages()
    {
        _messages.CurrentChanged += () =>
        {
            var current = _messages.Current;
            MessageDialogTitle = current?.Title ?? "";
            MessageDialogText = current?.Message ?? "";
            IsMessageDialogVisible = current != null;
        };
        DeviceClockCheck.WrongChanged += wrong => Dispatcher.UIThread.Post(() => OnDeviceClockChanged(wrong));
    }

    private void OnDeviceClockChanged(bool wrong)
    {
        OnPropertyChanged(nameof(HomeTitle));
        OnPropertyChanged(nameof(HomeText));
        OnPropertyChanged(nameof(SwitchStatus));
        if (!wrong) return;
        _messages.Show(new JalrariaDialogSpec
        {
            Title = MainErrorCopy.ClockTitle,
            Message = IsConnected ? MainErrorCopy.ConnectedClockDialogMessage : MainErrorCopy.NoKeyClockDialogMessage,
            Priority = JalrariaPriority.High,
        });
    }

    [RelayCommand]
    private void DismissMessage() => _messages.DismissCurrent();
}
