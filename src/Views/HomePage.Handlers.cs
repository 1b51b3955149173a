/*
 * Pointer handlers for the home page forward clicks to commands on a MainViewModel read from
 * DataContext, and do nothing when the context is any other type. Marking dialog presses handled
 * stops them bubbling to ancestor handlers.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalriRia.Models;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class HomePage : UserControl
{
    public HomePage()
    {
        InitializeComponent();
        // Every row gets the same template from BuildInfoRow, ignoring the item and name scope
        // passed in.
        OfferRows.ItemTemplate = new FuncDataTemplate<HomeOfferBenefitRow>((_, _) => BuildInfoRow());
    }

    private void OnMainTextClick(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            ToolTip.SetIsOpen(control, true);
        }
    }

    private void OnInfoAlertOverlayClick(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.IsInfoAlertDialogVisible)
        {
            vm.CloseInfoAlertDialogCommand.Execute(null);
        }
    }

    private void OnInfoAlertDialogClick(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    private void OnStatusPillClick(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // Checking first means the pill only dims when the command will actually run.
        if (!vm.ShowHealthDiagnosisCommand.CanExecute(null))
        {
            return;
        }

        if (vm.IsStatusCheckEntry && sender is Border pill)
        {
            pill.Opacity = 0.45;
            // Restores full opacity after 160 ms as brief press feedback.
            DispatcherTimer.RunOnce(() => pill.Opacity = 1, System.TimeSpan.FromMilliseconds(160));
        }

        vm.ShowHealthDiagnosisCommand.Execute(null);
    }

    private async void OnChangeServerClick(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // Both this flag and the command's CanExecute must pass before it runs.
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
