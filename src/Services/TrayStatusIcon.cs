/*
 * A second tray icon, next to App.axaml's, that shows the VPN state: one image while connected,
 * another while off, and the red alert image while App.SetTrayAlert(true) is in force. It exists
 * only while the tray status icon setting is on (the Settings switch adds or removes it). Every
 * call is guarded: where the platform has no tray (Linux without a status-notifier host) the icon
 * simply does not appear.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using TalriRia.ViewModels;
using TalriRia.Views;

namespace TalriRia.Services;

public static class TrayStatusIcon
{
    private const string IconOn = "avares://TalriRia/Assets/tray-icons/status_on.png";
    private const string IconOff = "avares://TalriRia/Assets/tray-icons/status_off.png";
    private const string IconAlert = "avares://TalriRia/Assets/tray-icons/status_alert.png";

    private static readonly Dictionary<string, WindowIcon> Icons = new();
    private static TrayIcon? _icon;
    private static MainViewModel? _vm;
    // Kept even before Attach, so an alert raised early shows once the icon exists.
    private static bool _alert;
    private static string? _alertTooltip;

    public static void Attach(MainViewModel vm, MainWindow window)
    {
        try
        {
            // A later Attach starts over: the old icon goes and the new view model is followed.
            if (_vm != null) Detach();
            _vm = vm;
            vm.PropertyChanged += OnVmPropertyChanged;
            // The main window closes only when the program ends; the icon goes with it.
            window.Closed += (_, _) =>
            {
                if (ReferenceEquals(_vm, vm)) Detach();
            };
            Sync();
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("TrayStatus", "status icon unavailable: " + ex.Message);
        }
    }

    /// <summary>Adds or removes the icon to match the setting, then refreshes it.</summary>
    private static void Sync()
    {
        try
        {
            bool enabled = new AppSettingsService().GetTrayStatusIconEnabled();
            if (enabled && _icon == null && Application.Current is { } app)
            {
                var icon = new TrayIcon();
                icon.Clicked += (_, _) => App.ActivateMainWindow();
                var icons = TrayIcon.GetIcons(app);
                if (icons == null)
                {
                    icons = new TrayIcons();
                    TrayIcon.SetIcons(app, icons);
                }
                icons.Add(icon);
                _icon = icon;
            }
            else if (!enabled && _icon != null)
            {
                RemoveIcon();
            }
            FileLogger.Instance.LogInfo("TrayStatus", "status icon " + (enabled ? "on" : "off"));
            Update();
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("TrayStatus", "status icon unavailable: " + ex.Message);
        }
    }

    /// <summary>alert=true shows the red icon with the tooltip (or a default one); false goes back to the VPN state.</summary>
    public static void SetAlert(bool alert, string? tooltip)
    {
        _alert = alert;
        _alertTooltip = tooltip;
        Post(Update);
    }

    private static void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The Settings switch (MainViewModel.IsTrayStatusIconEnabled) saves before it notifies.
        if (e.PropertyName == nameof(MainViewModel.IsConnected)) Post(Update);
        else if (e.PropertyName == "IsTrayStatusIconEnabled") Post(Sync);
    }

    private static void Post(Action action)
    {
        try
        {
            if (Dispatcher.UIThread.CheckAccess()) action();
            else Dispatcher.UIThread.Post(action);
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("TrayStatus", "update failed: " + ex.Message);
        }
    }

    private static void Update()
    {
        if (_icon is not { } icon) return;
        try
        {
            bool on = _vm?.IsConnected == true;
            string uri = _alert ? IconAlert : on ? IconOn : IconOff;
            if (LoadIcon(uri) is { } image) icon.Icon = image;
            icon.ToolTipText = _alert
                ? _alertTooltip ?? "Есть важное уведомление"
                : on ? "VPN включён" : "VPN выключен";
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("TrayStatus", "update failed: " + ex.Message);
        }
    }

    private static WindowIcon? LoadIcon(string uri)
    {
        if (Icons.TryGetValue(uri, out var cached)) return cached;
        try
        {
            using var stream = AssetLoader.Open(new Uri(uri));
            var image = new WindowIcon(stream);
            Icons[uri] = image;
            return image;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("TrayStatus", $"icon {uri} not loaded: {ex.Message}");
            return null;
        }
    }

    private static void RemoveIcon()
    {
        var icon = _icon;
        _icon = null;
        if (icon == null) return;
        if (Application.Current is { } app) TrayIcon.GetIcons(app)?.Remove(icon);
        icon.Dispose();
    }

    private static void Detach()
    {
        try
        {
            if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
            RemoveIcon();
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("TrayStatus", "detach failed: " + ex.Message);
        }
        _icon = null;
        _vm = null;
    }
}
