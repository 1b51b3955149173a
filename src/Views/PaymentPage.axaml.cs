/*
 * Hosts a payment web view and forwards its events to the MainViewModel found in DataContext. The
 * constructor subscribes to four web view events, and each handler does nothing when DataContext
 * is not a MainViewModel. Back navigation first tries the web view's own history and closes the
 * payment page through the view model only when that fails.
 */
using System;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Controls;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class PaymentPage : UserControl
{
    public PaymentPage()
    {
        // Reuses OnBackClick, which never reads its sender or event arguments, so null is passed
        // for both.
        BackCommand = new RelayCommand(() => OnBackClick(null, null!));
        InitializeComponent();

        WebViewControl.PaymentCompleted += OnPaymentCompleted;
        WebViewControl.LoadingFailed += OnLoadingFailed;
        WebViewControl.ContentReady += OnContentReady;
        WebViewControl.BackExitRequested += OnBackExitRequested;
    }

    public ICommand BackCommand { get; }

    private void OnPaymentCompleted(object? sender, EventArgs args)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.HandlePaymentCompleted();
        }
    }

    private void OnLoadingFailed(object? sender, string errorMessage)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.HandlePaymentLoadingFailed(errorMessage);
        }
    }

    private void OnBackExitRequested(object? sender, EventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.ClosePaymentPageCommand.Execute(null);
        }
    }

    private void OnBackClick(object? sender, RoutedEventArgs e)
    {
        // A true result means the web view stepped back itself, so the page stays open.
        if (WebViewControl.TryGoBack())
        {
            return;
        }
        
        if (DataContext is MainViewModel vm)
        {
            vm.ClosePaymentPageCommand.Execute(null);
        }
    }

    private void OnContentReady(object? sender, EventArgs args)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.HandlePaymentContentReady();
        }
    }
}
