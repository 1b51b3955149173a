using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.Services.VpnApi;

namespace TalriRia.ViewModels;

/// <summary>
/// Buying a subscription (SubscriptionPage: plans from /main <c>tariffs</c>, the offer, Pay through
/// PAPI, the auto-renewal consent, the payment error page) and My subscription
/// (SubscriptionManagementPage over /main <c>sub_panel</c>, cancelling auto-renewal).
/// Both follow MainData through <see cref="ApplySubscriptionData"/>, which runs after each /main
/// load and when either screen opens.
/// </summary>
public partial class MainViewModel
{
    // ---- Opening, leaving ----

    [ObservableProperty] private bool _isSubscriptionPageVisible;

    /// <summary>/main's main_btn "payment" or "exp" (no access): Home's main button buys instead of connecting.</summary>
    public bool IsBuyState => MainData?.MainBtn is "payment" or "exp";

    /// <summary>
    /// Opens plan choice: the store page from /st_open when /main turns it on and it gives a link,
    /// else the program's own subscription page.
    /// </summary>
    [RelayCommand]
    public async Task OpenSubscriptionPage()
    {
        if (MainData?.Tariffs?.StorePage?.Enabled == true && _vpn.ApiClient is { } api)
        {
            var store = await api.StOpenAsync();
            if (!string.IsNullOrEmpty(store?.Link))
            {
                OpenInBrowser(store.Link);
                return;
            }
            if (store is { Result: 500 })
            {
                ShowError(store.Title ?? "Ошибка", store.Message ?? "");
                return;
            }
        }
        IsSubscriptionManagementVisible = false;
        PaymentMessage = null;
        ApplySubscriptionData();
        IsSubscriptionPageVisible = true;
    }

    /// <summary>The page header's back: closes the subscription screens and shows the page named.</summary>
    [RelayCommand]
    private void Navigate(string? page)
    {
        IsSubscriptionPageVisible = false;
        IsSubscriptionManagementVisible = false;
        NavigateToCommand.Execute(page);
    }

    /// <summary>My subscription's back.</summary>
    [RelayCommand]
    private void GoBack() => IsSubscriptionManagementVisible = false;

    /// <summary>My subscription reads /main afresh each time it opens.</summary>
    partial void OnIsSubscriptionManagementVisibleChanged(bool value)
    {
        if (!value) return;
        _subResultNote = null;
        _ = ReloadSubscriptionAsync();
    }

    /// <summary>Takes the subscription parts of MainData: plans, sub_panel, the payment's outcome.</summary>
    private void ApplySubscriptionData()
    {
        var tariffs = MainData?.Tariffs;
        var plans = tariffs?.Plans
            .Select((p, i) => SubscriptionPlanViewModel.From(p, tariffs.Labels?.ElementAtOrDefault(i)))
            .OfType<SubscriptionPlanViewModel>().ToList() ?? [];
        Plans.Clear();
        foreach (var plan in plans) Plans.Add(plan);
        if (SelectedPlan == null) SelectedPlanId = null;

        _subPanel = MainData?.SubPanel;
        SubTexts.Update(_subPanel?.Texts);
        _subLoadedOnce |= MainData != null;
        ReportPaymentResult();

        foreach (var name in SubscriptionProperties) OnPropertyChanged(name);
        PayCommand.NotifyCanExecuteChanged();
    }

    private static readonly string[] SubscriptionProperties =
    [
        nameof(PlansHeader), nameof(UserName), nameof(SubscriptionStatusText), nameof(SelectedPlan), nameof(CanPay), nameof(PayButtonText),
        nameof(SubStatusTitleText), nameof(SubStatusIsGreen), nameof(SubStatusIsOrange), nameof(SubStatusIsRed),
        nameof(SubStatusIsSecondary), nameof(IsSubLoading), nameof(HasSubLoadError), nameof(SubLoadErrorMessage),
        nameof(SubRetryButtonText), nameof(SubSubtitleText), nameof(HasSubSubtitle), nameof(HasSubPlan),
        nameof(SubRow1Label), nameof(SubRow1Value), nameof(SubRow1Visible), nameof(SubRow2Label), nameof(SubRow2Value),
        nameof(SubRow2Visible), nameof(SubRow3Label), nameof(SubRow3Value), nameof(SubRow3Visible),
        nameof(SubAutoRenewVisible), nameof(SubAutoRenewLabel), nameof(SubAutoRenewText), nameof(IsSubAutoRenewOn),
        nameof(SubNote), nameof(HasSubNote), nameof(CanCancelSubscription), nameof(SubCancelButtonText),
        nameof(HasSubCta), nameof(SubCtaText), nameof(UnsubscribeTitle), nameof(UnsubscribeMessage),
        nameof(UnsubscribeConfirmText), nameof(UnsubscribeCancelText)
    ];

    private static string? NotBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    // ---- Subscription page ----

    public ObservableCollection<SubscriptionPlanViewModel> Plans { get; } = new();

    public string PlansHeader => NotBlank(MainData?.Tariffs?.Depend?.TitleLabel) ?? "Выберите тариф";

    public string UserName => ProfileTitle;

    public string SubscriptionStatusText
    {
        get
        {
            if (MainData == null) return "";
            var expire = MainData.Main?.SubExpireTs ?? MainData.SubExpireTs;
            var date = SubPanelLogic.FormatDateRu(expire);
            if (IsSubscriptionActive) return date == "" ? "Подписка активна" : "Подписка активна до " + date;
            return date == "" ? "Подписка не оформлена" : "Подписка закончилась " + date;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPlan), nameof(CanPay), nameof(PayButtonText))]
    [NotifyCanExecuteChangedFor(nameof(PayCommand))]
    private string? _selectedPlanId;

    public SubscriptionPlanViewModel? SelectedPlan => Plans.FirstOrDefault(p => p.Id == SelectedPlanId);

    [RelayCommand]
    private void SelectPlan(string? id) => SelectedPlanId = id;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPay))]
    [NotifyCanExecuteChangedFor(nameof(PayCommand))]
    private bool _isOfferAccepted;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPay), nameof(PayButtonText))]
    [NotifyCanExecuteChangedFor(nameof(PayCommand))]
    private bool _isPaying;

    public bool CanPay => SelectedPlan != null && IsOfferAccepted && !IsPaying;

    public string PayButtonText => IsPaying ? "Открываем оплату…"
        : SelectedPlan is { } plan ? "Оплатить " + plan.Price
        : "Выберите тариф";

    /// <summary>The line under Pay: the payment's error or what became of it.</summary>
    [ObservableProperty] private string? _paymentMessage;

    [RelayCommand]
    private void OpenOffer()
    {
        var link = NotBlank(MainData?.Main?.ConditionsLinkApi) ?? NotBlank(_settings.GetConditionsLink());
        if (link != null) OpenInBrowser(link);
        else FileLogger.Instance.LogWarning("MainViewModel", "offer: no conditions link known");
    }

    /// <summary>Pay asks for consent to auto-renewal first when /main's tariffs.agree_reccur says so.</summary>
    [RelayCommand(CanExecute = nameof(CanPay))]
    private async Task Pay()
    {
        if (MainData?.Tariffs?.AgreeReccur == true)
        {
            _settings.IncrementRecurringConsentShownCount();
            IsRecurringConsentDialogVisible = true;
            return;
        }
        await StartPaymentAsync();
    }

    [RelayCommand]
    private async Task AutoRenewalOk()
    {
        IsRecurringConsentDialogVisible = false;
        await StartPaymentAsync();
    }

    [RelayCommand]
    private void AutoRenewalCancel() => IsRecurringConsentDialogVisible = false;

    /// <summary>Asks PAPI (tariffs.depend.papi) for a payment link and opens it.</summary>
    private async Task StartPaymentAsync()
    {
        var plan = SelectedPlan;
        if (plan == null || IsPaying) return;
        if (_vpn.ApiClient is not { } api)
        {
            PaymentMessage = "Оплата сейчас недоступна. Попробуйте позже.";
            return;
        }

        IsPaying = true;
        PaymentMessage = null;
        try
        {
            var result = await new PaymentService(api, FileLogger.Instance)
                .CreatePaymentAsync(MainData?.Tariffs?.Depend?.PAPI ?? "", plan.Id);
            if (!result.IsSuccess)
            {
                PaymentMessage = string.Join("\n", new[] { result.ErrorTitle, result.ErrorMessage }.Where(s => !string.IsNullOrWhiteSpace(s)));
                return;
            }
            await OpenPaymentAsync(result.PaymentUrl, result.OpenInDefaultBrowser);
        }
        finally
        {
            IsPaying = false;
        }
    }

    // ---- Opening the payment, its error page ----

    private static readonly HttpClient PaymentProbeClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPaymentErrorVisible))]
    private PaymentErrorViewModel? _paymentError;

    public bool IsPaymentErrorVisible => PaymentError != null;

    /// <summary>
    /// Opens the link (result 200 in the payment page, 300 in the browser) once its host answers;
    /// otherwise the payment error page offers to try again.
    /// </summary>
    private async Task OpenPaymentAsync(string url, bool inBrowser)
    {
        if (!await PaymentHostAnswersAsync(url))
        {
            _ = LogPaymentProbeAsync(url);
            ShowPaymentError("Сервер оплаты не отвечает. Проверьте подключение к интернету и попробуйте ещё раз.",
                () => OpenPaymentAsync(url, inBrowser));
            return;
        }
        PaymentError = null;
        if (!inBrowser) PaymentUrl = url;
        else if (OpenInBrowser(url)) HandlePaymentOpened();
    }

    /// <summary>The payment page opened: the attempt is saved only now, so a page that could not open leaves none.</summary>
    private void HandlePaymentOpened()
    {
        PaymentMessage = "Оплата открыта в браузере. После оплаты вернитесь в приложение.";
        PaymentTracker.SaveSnapshot(TrackedSubState(), TrackedValidUntil(), SelectedPlan?.Id, null, new PaymentAttemptContext("subscription_page"));
        SupportLogService.Instance.Log(SupportLogService.Event.PaymentPageOpen, SelectedPlan?.Id);
        PaymentTracker.Arm();
    }

    private void ShowPaymentError(string message, Func<Task> retry) =>
        PaymentError = new PaymentErrorViewModel(message, retry, () => PaymentError = null);

    /// <summary>Any HTTP answer counts; HEAD, so the page itself is not fetched. Other schemes are not checked.</summary>
    private static async Task<bool> PaymentHostAnswersAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return true;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, uri);
            using var response = await PaymentProbeClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            FileLogger.Instance.LogWarning("MainViewModel", $"payment host: {ex.Message}");
            return false;
        }
    }

    private static async Task LogPaymentProbeAsync(string url)
    {
        var probe = await PaymentDiagnostics.ProbeAsync(url);
        SupportLogService.Instance.Log("payment_host_unreachable", probe.Summary);
    }

    // ---- What became of the payment (seen in /main) ----

    private PaymentResultTracker? _paymentTracker;
    private PaymentResultTracker PaymentTracker => _paymentTracker ??= new PaymentResultTracker(_settings);

    /// <summary>A payment was opened and /main has not shown its result yet.</summary>
    public bool IsPaymentPending => PaymentTracker.HasPendingAttempt;

    private string TrackedSubState()
    {
        var state = _subPanel?.State ?? "none";
        if (IsSubscriptionActive) return SubPanelLogic.IsActive(state) ? state : "active_manual";
        return state is "expired" or "refunded" or "blocked" ? state : "none";
    }

    private long? TrackedValidUntil() => _subPanel?.ValidUntil ?? MainData?.Main?.SubExpireTs ?? MainData?.SubExpireTs;

    private void ReportPaymentResult()
    {
        if (MainData == null) return;
        switch (PaymentTracker.ReportIfArmed(TrackedSubState(), TrackedValidUntil()))
        {
            case PaymentResultOutcome.Success:
                SupportLogService.Instance.Log(SupportLogService.Event.SubscriptionPurchased);
                PaymentMessage = null;
                IsSubscriptionPageVisible = false;
                break;
            case PaymentResultOutcome.Pending:
                PaymentMessage = "Оплата пока не поступила. Если вы уже оплатили, подписка появится в течение нескольких минут.";
                break;
        }
    }

    // ---- My subscription (sub_panel) ----

    private SubPanel? _subPanel;
    private bool _subLoading;
    private bool _subLoadFailed;
    private bool _subLoadedOnce;
    /// <summary>The result of cancelling, shown in place of the server's note.</summary>
    private string? _subResultNote;

    private SubScreenMode SubMode => SubPanelLogic.ScreenMode(_subPanel != null, _subLoading, _subLoadFailed, _subLoadedOnce);
    private bool SubContent => SubMode == SubScreenMode.Content;
    private SubPanelUi SubUi => _subPanel != null ? SubPanelLogic.ToUi(_subPanel) : new SubPanelUi();
    private string SubColor => SubContent ? SubPanelLogic.StateColorKey(SubUi.State) : "text";

    public string SubStatusTitleText => SubMode switch
    {
        SubScreenMode.Loading => SubTexts.Loading,
        SubScreenMode.Error => SubTexts.LoadErrorTitle,
        _ => NotBlank(SubUi.Title) ?? SubPanelLogic.StateLabel(SubUi.State)
    };

    public bool SubStatusIsGreen => SubColor == "green";
    public bool SubStatusIsOrange => SubColor == "orange";
    public bool SubStatusIsRed => SubColor == "red";
    public bool SubStatusIsSecondary => SubColor == "text";

    public bool IsSubLoading => _subLoading;
    public bool HasSubLoadError => SubMode == SubScreenMode.Error;
    public string SubLoadErrorMessage => SubTexts.LoadErrorText;
    public string SubRetryButtonText => SubTexts.Retry;

    public string SubSubtitleText => SubUi.Subtitle;
    public bool HasSubSubtitle => SubContent && NotBlank(SubUi.Subtitle) != null;

    public bool HasSubPlan => SubContent && SubUi.ShowPlanCard;

    public string SubRow1Label => SubTexts.RowPlan;
    public string SubRow1Value => SubUi.PlanName;
    public bool SubRow1Visible => NotBlank(SubUi.PlanName) != null;
    public string SubRow2Label => SubTexts.RowPrice;
    public string SubRow2Value => SubUi.Price;
    public bool SubRow2Visible => NotBlank(SubUi.Price) != null;
    public string SubRow3Label => SubUi.AccessLabel;
    public string SubRow3Value => SubUi.AccessValue;
    public bool SubRow3Visible => NotBlank(SubUi.AccessLabel) != null && NotBlank(SubUi.AccessValue) != null;

    public bool SubAutoRenewVisible => HasSubPlan;
    public string SubAutoRenewLabel => SubTexts.RowAutoRenew;
    public string SubAutoRenewText => SubUi.AutoRenewOn ? SubTexts.AutoRenewOn : SubTexts.AutoRenewOff;
    public bool IsSubAutoRenewOn => SubUi.AutoRenewOn;

    public string SubNote => _subResultNote ?? SubUi.Note;
    public bool HasSubNote => SubContent && NotBlank(SubNote) != null;

    public bool HasSubCta => SubContent && SubUi.CtaAction != "none";
    public string SubCtaText => SubUi.CtaText;

    [RelayCommand]
    private async Task SubCta()
    {
        switch (SubUi.CtaAction)
        {
            case "buy" or "renew":
                await OpenSubscriptionPage();
                break;
            case "support":
                IsSubscriptionManagementVisible = false;
                NavigateToSupport();
                break;
        }
    }

    [RelayCommand]
    private Task RetrySubLoad() => ReloadSubscriptionAsync();

    private async Task ReloadSubscriptionAsync()
    {
        if (_subLoading) return;
        _subLoading = true;
        _subLoadFailed = false;
        ApplySubscriptionData();
        await LoadMainData();
        _subLoading = false;
        _subLoadFailed = MainDataLoadingState == MainDataLoadingState.Error;
        ApplySubscriptionData();
    }

    // ---- Cancelling auto-renewal ----

    public bool CanCancelSubscription => SubContent && SubUi.CanCancel;
    public string SubCancelButtonText => SubUi.CancelText;

    public string UnsubscribeTitle => SubTexts.CancelTitle;
    public string UnsubscribeMessage => SubTexts.CancelText(SubUi.AccessValue);
    public string UnsubscribeConfirmText => SubTexts.CancelConfirm;
    public string UnsubscribeCancelText => SubTexts.CancelKeep;

    [ObservableProperty] private bool _isUnsubscribing;

    [RelayCommand]
    private void CancelSubscription() => IsUnsubscribeDialogOpen = true;

    /// <summary>/cancel_sub_api; on success the panel turns to "access until" without renewal.</summary>
    [RelayCommand]
    private async Task ConfirmUnsubscribe()
    {
        if (IsUnsubscribing) return;
        if (_vpn.ApiClient is not { } api)
        {
            IsUnsubscribeDialogOpen = false;
            ShowError(SubTexts.NetErrorTitle, SubTexts.NetErrorText);
            return;
        }

        IsUnsubscribing = true;
        CancelSubscriptionOutcome outcome;
        using (var service = new SubscriptionService(api))
            outcome = await service.CancelSubscriptionOutcomeAsync();
        IsUnsubscribing = false;
        IsUnsubscribeDialogOpen = false;

        if (outcome.IsDone)
        {
            if (MainData?.SubPanel is { } panel) _subPanel = MainData.SubPanel = SubPanelLogic.AfterCancel(panel);
            _subResultNote = SubTexts.CancelDone;
            foreach (var name in SubscriptionProperties) OnPropertyChanged(name);
        }
        else if (outcome.IsNetwork)
            ShowError(SubTexts.NetErrorTitle, SubTexts.NetErrorText);
        else
            ShowError(NotBlank(outcome.Title) ?? SubTexts.CancelFailTitle, NotBlank(outcome.Message) ?? SubTexts.CancelFailText);
    }
}
