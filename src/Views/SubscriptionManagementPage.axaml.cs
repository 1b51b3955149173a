/*
 * Closes the unsubscribe dialog of a MainViewModel data context from input: Enter or Escape close
 * it only while it is open, and an overlay press closes it unconditionally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class SubscriptionManagementPage : UserControl
{
    public SubscriptionManagementPage()
    {
        InitializeComponent();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // With the dialog closed, keys return unhandled so other controls still receive them.
        if (!viewModel.IsUnsubscribeDialogOpen)
        {
            return;
        }

        if (e.Key is Key.Enter)
        {
            viewModel.CloseUnsubscribeDialogCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key is not Key.Escape)
        {
            return;
        }

        viewModel.CloseUnsubscribeDialogCommand.Execute(null);
        e.Handled = true;
    }

    private void OnOverlayPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.CloseUnsubscribeDialogCommand.Execute(null);
        }
    }

    /// <summary>
    /// Marking the press handled stops bubbling handlers on ancestors from reacting to it, so a
    /// click inside the dialog is not treated as an overlay click.
    /// </summary>
    private void OnDialogPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }
}
