using CommunityToolkit.Mvvm.ComponentModel;
using TalriRia.Services;

namespace TalriRia.ViewModels;

/// <summary>The support logs page that the Settings row "Логи" opens over the window.</summary>
public partial class MainViewModel
{
    /// <summary>The open logs page's model; null while the page is closed.</summary>
    [ObservableProperty] private SupportViewModel? _supportLogs;

    partial void OnIsSupportLogsVisibleChanged(bool value)
    {
        if (value) _ = ShowSupportLogsAsync();
        else SupportLogs = null;
    }

    /// <summary>The page appears with the log already read, so it opens scrolled to the newest lines.</summary>
    private async Task ShowSupportLogsAsync()
    {
        var logs = new SupportViewModel(SupportLogService.Instance, () => IsSupportLogsVisible = false);
        await logs.RefreshAsync();
        if (IsSupportLogsVisible) SupportLogs = logs;
    }
}
