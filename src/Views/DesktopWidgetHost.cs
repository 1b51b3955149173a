/*
 * Keeps one DesktopWidgetWindow in step with MainViewModel.IsDesktopWidgetEnabled: shown while the
 * flag is true, closed when it turns false. Changes may come from any thread, so the work is
 * posted to the UI thread; a failure is logged and never stops the program.
 */
using System.ComponentModel;
using Avalonia.Threading;
using TalriRia.Services;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public static class DesktopWidgetHost
{
    private static MainViewModel? _vm;
    private static DesktopWidgetWindow? _window;

    public static void Attach(MainViewModel vm)
    {
        // A later Attach starts over: the old view model's widget closes.
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        var old = _window;
        _window = null;
        try { old?.CloseWidget(); }
        catch (Exception ex) { FileLogger.Instance.LogError("DesktopWidget", "old widget close failed", ex); }
        _vm = vm;
        vm.PropertyChanged += OnVmPropertyChanged;
        // Posted, so a widget enabled at startup opens after the main window.
        Dispatcher.UIThread.Post(Sync);
    }

    private static void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsDesktopWidgetEnabled)) Dispatcher.UIThread.Post(Sync);
    }

    private static void Sync()
    {
        if (_vm is not { } vm) return;
        try
        {
            if (vm.IsDesktopWidgetEnabled && _window == null)
            {
                var window = new DesktopWidgetWindow(vm);
                window.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_window, window)) _window = null;
                };
                _window = window;
                window.Show();
                FileLogger.Instance.LogInfo("DesktopWidget", "shown");
            }
            else if (!vm.IsDesktopWidgetEnabled && _window is { } open)
            {
                _window = null;
                open.CloseWidget();
                FileLogger.Instance.LogInfo("DesktopWidget", "closed");
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("DesktopWidget", "widget show/close failed", ex);
        }
    }
}
