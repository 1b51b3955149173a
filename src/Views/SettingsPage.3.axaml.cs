using Avalonia.Controls;
using Avalonia.Input;
using TalriRia.ViewModels;

namespace TalriRia.Views
{
    public partial class SettingsPage : UserControl
    {
        public SettingsPage()
        {
            InitializeComponent();
            if (Converters.AppleSfIcons.IsActive) Classes.Add("sfIcons");
            // Tunnel runs before the inner ToggleSwitch handles the press, so
            // the switch never flips on its own: the view model decides the
            // new state.
            SmartModeToggle.AddHandler(PointerPressedEvent, OnSmartModeTogglePressed,
                Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        private void OnSmartModeTogglePressed(object? sender, PointerPressedEventArgs e)
        {
            // Marking the press handled keeps the ToggleSwitch from also flipping itself.
            e.Handled = true;
            // Without a MainViewModel as DataContext, the press is still swallowed and the switch
            // stays as it was.
            if (DataContext is MainViewModel vm) vm.RequestSmartModeToggle(!vm.IsSmartModeEnabled);
        }
    }
}
