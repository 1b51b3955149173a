using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalriRia.ViewModels;

/// <summary>The desktop widget's state, kept in settings.</summary>
public partial class MainViewModel
{
    [ObservableProperty] private int _desktopWidgetVariant = new Services.AppSettingsService().GetDesktopWidgetVariant();
    [ObservableProperty] private bool _isDesktopWidgetEnabled = new Services.AppSettingsService().GetDesktopWidgetState().enabled;
    [ObservableProperty] private bool _isDesktopWidgetTopmost = new Services.AppSettingsService().GetDesktopWidgetState().topmost;

    partial void OnDesktopWidgetVariantChanged(int value) => _settings.SetDesktopWidgetVariant(value);

    public (int? x, int? y) GetDesktopWidgetPosition()
    {
        var s = _settings.GetDesktopWidgetState();
        return (s.x, s.y);
    }

    public void SaveDesktopWidgetPosition(int x, int y) => _settings.SetDesktopWidgetPosition(x, y);

    public void SetDesktopWidgetEnabled(bool enabled, string source)
    {
        _settings.SetDesktopWidgetEnabled(enabled);
        IsDesktopWidgetEnabled = enabled;
        Services.SupportLogService.Instance.Log("desktop_widget", $"enabled={enabled} from={source}");
    }

    public void SetDesktopWidgetTopmost(bool topmost)
    {
        _settings.SetDesktopWidgetTopmost(topmost);
        IsDesktopWidgetTopmost = topmost;
    }

    // ---- Commands the widget card binds (DesktopWidgetWindow.axaml, WidgetV8) ----

    /// <summary>The widget's VPN button: the same command as the home page's switch.</summary>
    public IAsyncRelayCommand ToggleCommand => ToggleConnectionCommand;

    /// <summary>The widget's server button: changes the server (enabled only while connected).</summary>
    public IAsyncRelayCommand OpenServerCommand => ChangeServerCommand;

    [RelayCommand]
    private void OpenApp() => App.ActivateMainWindow();

    /// <summary>The widget news card (WidgetNewsOverlay) that a launch_page screen "widget" shows.</summary>
    [ObservableProperty] private bool _isWidgetNewsVisible;

    [RelayCommand]
    private void EnableDesktopWidget()
    {
        IsWidgetNewsVisible = false;
        SetDesktopWidgetEnabled(true, "widget_news");
    }

    [RelayCommand]
    private void DismissWidgetNews() => IsWidgetNewsVisible = false;

    [RelayCommand]
    private void RemoveDesktopWidget() => SetDesktopWidgetEnabled(false, "widget");
}
