using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Services;

namespace TalriRia.ViewModels;

/// <summary>The support logs page: the exported support log and its copy, save, clear and folder actions.</summary>
public partial class SupportViewModel : ViewModelBase
{
    private readonly SupportLogService _logs;
    private readonly Action _close;

    [ObservableProperty] private string _logsText = "";

    /// <summary>Size of the log, or what the last action did.</summary>
    [ObservableProperty] private string _logsInfo = "";

    public SupportViewModel(SupportLogService logs, Action close)
    {
        _logs = logs;
        _close = close;
    }

    /// <summary>The clipboard of the window that shows the page (set by the window).</summary>
    public IClipboard? Clipboard { get; set; }

    /// <summary>Reads the log again once the bypass events are drained and the entries still queued are written.</summary>
    public async Task RefreshAsync()
    {
        await Services.LogShip.LogShipService.Instance.FreshenAsync("support_logs");
        LogsText = await Task.Run(() => _logs.ExportText());
        LogsInfo = $"{LogsText.Count(c => c == '\n')} строк · {LogsText.Length / 1024.0:0.#} КБ";
    }

    [RelayCommand]
    private void CloseLogs() => _close();

    [RelayCommand]
    private async Task CopyLogs()
    {
        if (Clipboard == null)
        {
            LogsInfo = "Буфер обмена недоступен";
            return;
        }
        await Clipboard.SetTextAsync(LogsText);
        LogsInfo = "Лог скопирован";
    }

    [RelayCommand]
    private void SaveLogs() =>
        LogsInfo = _logs.ExportFilePath() is { } path ? "Сохранено: " + path : "Не удалось сохранить лог";

    [RelayCommand]
    private void OpenLogsFolder() => MainViewModel.OpenInBrowser(_logs.DataDir);

    [RelayCommand]
    private Task ClearLogs()
    {
        _logs.Clear();
        return RefreshAsync();
    }
}
