/*
 * Settings view that stops the smart mode toggle from flipping itself on click and instead asks
 * the view model for the opposite state.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
        if (TalriRia.Converters.AppleSfIcons.IsActive)
            Classes.Add("sfIcons");

        // Tunnel routing runs this handler before the toggle's own press handling.
        SmartModeToggle.AddHandler(InputElement.PointerPressedEvent, OnSmartModeTogglePressed, RoutingStrategies.Tunnel);
    }

    private void OnSmartModeTogglePressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking the press handled keeps the toggle from changing its own state.
        e.Handled = true;
        if (DataContext is MainViewModel vm)
        {
            vm.RequestSmartModeToggle(!vm.IsSmartModeEnabled);
        }
    }
}
