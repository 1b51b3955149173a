/*
 * Code-behind for the home page that turns pointer events into actions on the MainViewModel found
 * in DataContext; each handler does nothing when DataContext is not a MainViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using TalriRia.ViewModels;
using System;

namespace TalriRia.Views
{
    public partial class HomePage : UserControl
    {
        public HomePage()
        {
            InitializeComponent();
        }

        private void OnMainTextClick(object sender, PointerPressedEventArgs e)
        {
            if (sender is Control control)
            {
                // Opens the control's tooltip as soon as it is pressed, without waiting for hover.
                ToolTip.SetIsOpen(control, true);
            }
        }

        private void OnInfoAlertOverlayClick(object sender, PointerPressedEventArgs e)
        {
            // The dialog is closed only while it is visible, so overlay presses at other times
            // have no effect.
            if (DataContext is MainViewModel vm && vm.IsInfoAlertDialogVisible)
            {
                vm.CloseInfoAlertDialogCommand.Execute(null);
            }
        }

        private void OnInfoAlertDialogClick(object sender, PointerPressedEventArgs e)
        {
            // Prevent propagation to overlay when clicking on the dialog content area.
            e.Handled = true;
        }

        private void OnStatusPillClick(object sender, PointerReleasedEventArgs e)
        {
            // Checking CanExecute first means a press while the command is disabled is ignored.
            if (DataContext is MainViewModel vm && vm.ShowHealthDiagnosisCommand.CanExecute(null))
            {
                vm.ShowHealthDiagnosisCommand.Execute(null);
            }
        }

        private async void OnChangeServerClick(object sender, PointerReleasedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // Both CanChangeServer and the command's CanExecute must pass before the server
                // change runs.
                if (!vm.CanChangeServer)
                {
                    return;
                }

                if (vm.ChangeServerCommand.CanExecute(null))
                {
                    await vm.ChangeServerCommand.ExecuteAsync(null);
                }
            }
        }
    }
}
