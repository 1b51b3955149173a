/*
 * Turns pointer and focus events from this view into routing-mode changes on the MainViewModel
 * held in DataContext. Handlers do nothing when DataContext is not that view model, and mode
 * changes are skipped while the selector is locked. Accepted changes call SelectMode with
 * auto-start requested; the banner handler navigates home instead.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using TalriRia.Controls;
using TalriRia.Models;
using TalriRia.ViewModels;

namespace TalriRia.Views.Sites.Groups;

public partial class Group01 : UserControl
{
    public Group01()
    {
        InitializeComponent();
    }

    private void OnModeCardPressed(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        // Each mode card carries its mode as a string Tag, and senders without one are ignored.
        if (sender is not Control controlSender || controlSender.Tag is not string tag)
            return;

        if (vm.IsModeSelectorLocked)
            return;

        // Any tag other than "smart" or "sites" falls back to Full, including a misspelt tag.
        var mode = tag switch
        {
            "smart" => RoutingMode.Smart,
            "sites" => RoutingMode.Sites,
            _ => RoutingMode.Full,
        };

        vm.SelectMode(mode, triggerAutoStart: true);
    }

    private void OnVpnOffBannerPressed(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        vm.NavigateToHome();
    }

    private void OnSitesListInteraction(object? sender, PointerReleasedEventArgs e)
    {
        ActivateSitesMode();
    }

    private void OnCustomDomainGotFocus(object? sender, GotFocusEventArgs e)
    {
        ActivateSitesMode();
    }

    private void ActivateSitesMode()
    {
        if (DataContext is not MainViewModel vm)
            return;

        // When Sites is already selected, repeated list clicks or refocusing the domain box don't
        // call SelectMode again.
        if (vm.IsModeSelectorLocked || vm.SelectedRoutingMode == RoutingMode.Sites)
            return;

        vm.SelectMode(RoutingMode.Sites, triggerAutoStart: true);
    }
}
