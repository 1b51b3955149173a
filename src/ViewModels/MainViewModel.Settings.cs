using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Models;
using TalriRia.Services;

namespace TalriRia.ViewModels;

/// <summary>Settings rows and the routing mode.</summary>
public partial class MainViewModel
{
    /// <summary>Settings asks to scroll to and pulse the desktop widget row.</summary>
    public event Action? DesktopWidgetRowFocusRequested;

    public void FocusDesktopWidgetRow() => DesktopWidgetRowFocusRequested?.Invoke();

    // ---- Routing mode ----

    /// <summary>The routing tab's page.</summary>
    public SitesViewModel Sites { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSmartModeEnabled))]
    private RoutingMode _selectedRoutingMode = ParseMode(new AppSettingsService().GetRoutingMode());

    /// <summary>/main's routing may force one mode.</summary>
    public bool IsModeSelectorLocked => MainData?.Routing?.ForcedMode != null;

    /// <summary>A mode can be chosen unless one is forced or /main's allowed_modes leaves it out.</summary>
    private bool CanPick(RoutingMode mode) => !IsModeSelectorLocked && MainData?.Routing?.AllowedModes?.Contains((int)mode) != false;

    public bool IsSmartModeEnabled => SelectedRoutingMode == RoutingMode.Smart;

    private static RoutingMode ParseMode(string? mode) => mode switch
    {
        "smart" => RoutingMode.Smart,
        "sites" => RoutingMode.Sites,
        _ => RoutingMode.Full
    };

    private static string ModeName(RoutingMode mode) => mode switch
    {
        RoutingMode.Smart => "smart",
        RoutingMode.Sites => "sites",
        _ => "full"
    };

    /// <summary>Chooses a routing mode, saves it and hands it to the VPN service.</summary>
    public async void SelectMode(RoutingMode mode, bool triggerAutoStart = false)
    {
        if (!CanPick(mode)) return;
        SelectedRoutingMode = mode;
        SupportLogService.Instance.Log(SupportLogService.Event.ModeChange, ModeName(mode));
        _settings.SaveSitesState(ModeName(mode), _settings.GetSitesSelectedServices(), _settings.GetSitesCustomDomains());
        await SendRoutingAsync();
    }

    // ---- Smart mode switch (Settings) with its confirm dialog ----

    [ObservableProperty] private bool _isSmartModeDialogVisible;

    /// <summary>Turning smart mode off asks first unless the user said not to ask again.</summary>
    public void RequestSmartModeToggle(bool enable)
    {
        if (enable) SelectMode(RoutingMode.Smart);
        else if (_settings.GetSmartModeSuppressAgitation()) SelectMode(RoutingMode.Full);
        else IsSmartModeDialogVisible = true;
    }

    [RelayCommand]
    private void CloseSmartModeDialog() => IsSmartModeDialogVisible = false;
}
