/*
 * Closes the recurring consent dialog through the view model when its overlay is pressed, and
 * stops presses on the dialog from bubbling further.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace TalriRia.Views;

public partial class SubscriptionPage : UserControl
{
    public SubscriptionPage()
    {
        InitializeComponent();
    }

    private void OnConsentOverlayPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ViewModels.MainViewModel vm)
            vm.CloseRecurringConsentCommand.Execute(null);
    }

    private void OnConsentDialogPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Marking the press handled ends its bubbling, so handlers on ancestor elements never see
        // it.
        e.Handled = true;
    }
}
