using Avalonia.Input;
using TalriRia.ViewModels;

namespace TalriRia.Views;

/// <summary>A tap on the page window's scrim closes the page, like its close button.</summary>
public partial class MainWindow
{
    private void OnPageWindowScrimClick(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel { IsPageWindowVisible: true } vm) vm.ClosePageCommand.Execute(null);
    }
}
