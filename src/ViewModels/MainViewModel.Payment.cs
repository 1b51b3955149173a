using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Services;

namespace TalriRia.ViewModels;

/// <summary>Subscription and payment: the payment page, its return, consent and unsubscribe dialogs.</summary>
public partial class MainViewModel
{
    /// <summary>The payment page is shown while this is set.</summary>
    [ObservableProperty] private string? _paymentUrl;

    [RelayCommand]
    private void ClosePaymentPage() => PaymentUrl = null;

    /// <summary>The payment provider reported success: re-read /main to see the new subscription.</summary>
    public async void HandlePaymentCompleted()
    {
        PaymentUrl = null;
        await LoadMainData();
    }

    public void HandlePaymentContentReady()
    {
        SupportLogService.Instance.Log("payment_page_ready");
        HandlePaymentOpened();
    }

    /// <summary>The payment page could not open its link: the payment error page offers to try again.</summary>
    public void HandlePaymentLoadingFailed(string error)
    {
        SupportLogService.Instance.Log("payment_page_failed", error);
        var url = PaymentUrl;
        PaymentUrl = null;
        if (string.IsNullOrEmpty(url)) return;
        ShowPaymentError("Страница оплаты не открылась. Попробуйте ещё раз.", () => OpenPaymentAsync(url, inBrowser: false));
    }

    /// <summary>Back from the browser: the payment may have finished there (page or result 300).</summary>
    public async Task OnPaymentWindowActivated()
    {
        if (PaymentUrl != null || IsPaymentPending) await LoadMainData();
    }

    /// <summary>
    /// <c>dismiss://…</c> (the payment page's return link): close the payment and refresh. A
    /// <c>dismiss://close2?…</c> address is a server page's command instead.
    /// </summary>
    public async Task HandleDismissUri(string uri)
    {
        if (OnPageCommandAddress(uri)) return;
        FileLogger.Instance.LogInfo("MainViewModel", "dismiss uri received");
        PaymentUrl = null;
        IsSubscriptionPageVisible = false;
        NavigateToHome();
        await LoadMainData();
    }

    [ObservableProperty] private bool _isRecurringConsentDialogVisible;

    [RelayCommand]
    private void CloseRecurringConsent() => IsRecurringConsentDialogVisible = false;

    [ObservableProperty] private bool _isUnsubscribeDialogOpen;

    [RelayCommand]
    private void CloseUnsubscribeDialog() => IsUnsubscribeDialogOpen = false;
}
