/*
 * Closes the unsubscribe dialog of a MainViewModel data context when Enter or Escape is pressed or
 * the overlay is pressed, and marks presses inside the dialog as handled.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class SubscriptionManagementPage : UserControl
{
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        // Keys are consumed only while the dialog is open; otherwise they pass on unhandled.
        if (vm.IsUnsubscribeDialogOpen)
        {
            if (e.Key == Key.Enter)
            {
                vm.CloseUnsubscribeDialogCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                vm.CloseUnsubscribeDialogCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void OnOverlayPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.CloseUnsubscribeDialogCommand.Execute(null);
    }
    /// <summary>
    /// Marking the press handled stops it from bubbling further up the visual tree.
    /// </summary>
    private void OnDialogPointerPressed(object? sender, PointerPressedEventArgs e) => e.Handled = true;
}
