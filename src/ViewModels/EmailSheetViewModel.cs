/*
 * Mirrors an EmailLinkFlow into bindable properties for a full-screen email-linking sheet, and
 * forwards user actions back to the flow. Refresh is the single place that reads the flow's step,
 * flags and inputs, asks EmailSheetPresenter for texts and layouts, and writes every property. It
 * runs on construction, on each flow PropertyChanged, on each one-second timer tick and on Start.
 * Start must be called before flow changes reach the sheet: it subscribes once and starts the
 * timer. Stop only pauses ticks, and Dispose unsubscribes and drops the timer, after which Start
 * does nothing. Async flow calls go through Run, and the window reacts through the public events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Services;
using TalriRia.Services.Email;

namespace TalriRia.ViewModels;

/// <summary>Полноэкранный sheet привязки почты: состояние по <see cref="EmailStep"/>, без окон и без DI.</summary>
public sealed partial class EmailSheetViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Clock in Unix milliseconds, read once per Refresh and handed to the presenter for code
    /// expiry, the resend countdown, the spam tip and the failure wait; it defaults to the current
    /// UTC time.
    /// </summary>
    private readonly Func<long> _nowMs;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Set only while flow handlers are attached; it also gates StepChanged inside Refresh, so the
    /// Refresh from the constructor raises no event.
    /// </summary>
    private bool _subscribed;
    private bool _disposed;
    /// <summary>
    /// Step from the previous Refresh; it is compared by runtime type only, so a new instance of
    /// the same step type does not count as a change.
    /// </summary>
    private EmailStep? _lastStep;
    /// <summary>
    /// The ChooseSub instance the Subs collection was built from, compared by reference so cards
    /// are rebuilt only for a new instance.
    /// </summary>
    private EmailStep? _subsSource;

    /// <summary>
    /// The flow is required, and Refresh fills every property here, so bindings have values before
    /// Start is called.
    /// </summary>
    public EmailSheetViewModel(EmailLinkFlow flow, bool afterPay, Func<long>? nowMs = null)
    {
        Flow = flow ?? throw new ArgumentNullException(nameof(flow));
        AfterPay = afterPay;
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Refresh();
    }

    public EmailLinkFlow Flow { get; }
    public bool AfterPay { get; }
    /// <summary>
    /// Computed from the flow, so its change is raised by hand in OnFlowPropertyChanged whenever
    /// the flow's IsBusy changes.
    /// </summary>
    public bool CanClose => !Flow.IsBusy;

    public event Action? CloseRequested;

    public event Action? GoHomeRequested;
    public event Action? SupportRequested;
    /// <summary>saved/changed с afterpay/retry — Window обновляет подписки и привязки.</summary>
    public event Action? RefreshMainRequested;
    /// <summary>TextBox на анимации обмена никогда не на экране — фокус кода переносится явно.</summary>
    public event Action? FocusCodeRequested;
    /// <summary>
    /// Raised from Start every time, and from Refresh when the step type changes while subscribed.
    /// </summary>
    public event Action? StepChanged;
    /// <summary>
    /// Raised after a Refresh in which the flow reported ShowErrorFlash as true.
    /// </summary>
    public event Action? CodeRejected;

    /// <summary>Ключ поколения шага — Window пересобирает UI ровно тогда, когда меняется оно.</summary>
    [ObservableProperty] private string _stepKey = "";

    /// <summary>
    /// Each flag is a pattern match on Flow.Step in Refresh; Saved and Changed both map to
    /// IsSuccess.
    /// </summary>
    [ObservableProperty] private bool _isEnterEmail;
    [ObservableProperty] private bool _isRestoreLinked;
    [ObservableProperty] private bool _isEnterCode;
    [ObservableProperty] private bool _isConfirmEmail;
    [ObservableProperty] private bool _isSuccess;
    [ObservableProperty] private bool _isChooseSub;
    [ObservableProperty] private bool _isNoSubs;
    [ObservableProperty] private bool _isClaimed;
    [ObservableProperty] private bool _isFailure;

    [ObservableProperty] private string _stepTitle = "";
    /// <summary>
    /// Replaced only when the parts differ by content (see SameParts), so an equal list from the
    /// presenter causes no change notification.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<EmailTextPart> _stepSubtitleParts = Array.Empty<EmailTextPart>();
    [ObservableProperty] private bool _hasStepSubtitle;
    [ObservableProperty] private bool _showSuccessIcon;
    [ObservableProperty] private bool _showSavedAvatar;
    [ObservableProperty] private string? _savedAvatarEmail;
    [ObservableProperty] private bool _showFailureIcon;
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private bool _hasNotice;

    // — шаг «ввести почту»
    [ObservableProperty] private string _emailPlaceholder = "";
    [ObservableProperty] private string _emailText = "";
    [ObservableProperty] private bool _hasEmailError;
    [ObservableProperty] private bool _slotIsError;
    [ObservableProperty] private bool _slotIsFix;
    [ObservableProperty] private bool _slotIsChips;
    [ObservableProperty] private bool _slotIsHint;
    [ObservableProperty] private string _slotText = "";
    [ObservableProperty] private string _slotFixDomain = "";
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private bool _canSend;
    /// <summary>
    /// Kept in step with the presenter's chips by SyncList, which clears and refills only when the
    /// sequence differs.
    /// </summary>
    public ObservableCollection<string> Chips { get; } = new();
    [ObservableProperty] private string _sendButtonText = "";
    [ObservableProperty] private bool _hasRestoreHint;
    [ObservableProperty] private string _restoreHint = "";
    [ObservableProperty] private string _restoreLinkedButton = "";
    [ObservableProperty] private bool _canUseOtherEmail;
    [ObservableProperty] private string _otherEmailText = "";

    // — шаг «введи код»
    [ObservableProperty] private string _sentEmail = "";
    [ObservableProperty] private string _changeTooltip = "";
    [ObservableProperty] private bool _canEditEmail;
    /// <summary>
    /// Dimmed to 0.55 while the code is being confirmed, otherwise 1.
    /// </summary>
    [ObservableProperty] private double _emailPlateOpacity = 1;

    [ObservableProperty] private string _codeText = "";
    /// <summary>
    /// Starts at 4 and is overwritten with Flow.CodeLength on the constructor's Refresh.
    /// </summary>
    [ObservableProperty] private int _codeLength = 4;
    /// <summary>
    /// The cells are recreated only when the presenter's cell count changes; otherwise the same
    /// cell objects are updated in place.
    /// </summary>
    public ObservableCollection<EmailCodeCellViewModel> CodeCells { get; } = new();
    /// <summary>
    /// Starting sizes only; RefreshCodeCells overwrites both from the presenter layout.
    /// </summary>
    [ObservableProperty] private double _codeRowWidth = 288;
    [ObservableProperty] private double _codeRowHeight = 68;
    [ObservableProperty] private double _codeRowOpacity = 1;
    [ObservableProperty] private bool _isCodeFocused;
    [ObservableProperty] private bool _isCodeChecking;
    [ObservableProperty] private bool _isCodeStatusError;
    [ObservableProperty] private bool _hasCodeStatus;
    [ObservableProperty] private string _codeStatusText = "";
    [ObservableProperty] private bool _hasCodeNotice;
    [ObservableProperty] private string _codeNotice = "";
    [ObservableProperty] private string _resendText = "";
    [ObservableProperty] private bool _canResend;
    [ObservableProperty] private string _spamTipText = "";
    [ObservableProperty] private bool _showSpamTip;

    [ObservableProperty] private string _confirmText = "";
    [ObservableProperty] private string _confirmYesText = "";
    [ObservableProperty] private string _confirmEditText = "";
    [ObservableProperty] private bool _isConfirming;
    [ObservableProperty] private bool _canConfirm;

    // — выбор подписки
    public ObservableCollection<EmailSubCardViewModel> Subs { get; } = new();
    [ObservableProperty] private string _autopayNote = "";
    [ObservableProperty] private bool _hasAutopayNote;
    [ObservableProperty] private IReadOnlyList<EmailTextPart> _otherFoundParts = Array.Empty<EmailTextPart>();
    [ObservableProperty] private bool _hasOtherFound;
    [ObservableProperty] private IReadOnlyList<EmailTextPart> _mailWillChangeParts = Array.Empty<EmailTextPart>();
    [ObservableProperty] private bool _hasMailWillChange;
    [ObservableProperty] private bool _showSubsOtherEmailLink;

    [ObservableProperty] private string _doneText = "";
    [ObservableProperty] private string _closeText = "";
    [ObservableProperty] private string _toHomeText = "";

    // — шаг «не получилось»
    [ObservableProperty] private EmailIcon _failureIcon;
    [ObservableProperty] private string _failureWaitText = "";
    [ObservableProperty] private bool _hasFailureWait;
    [ObservableProperty] private bool _showRetry;
    [ObservableProperty] private string _retryTitle = "";
    [ObservableProperty] private bool _retryEnabled;
    [ObservableProperty] private bool _retryBusy;
    [ObservableProperty] private bool _showSupport;
    [ObservableProperty] private bool _supportIsPrimary;
    [ObservableProperty] private string _supportTitle = "";
    [ObservableProperty] private bool _showClosePrimary;
    [ObservableProperty] private bool _showCloseLink;

    // — жизненный цикл -----------------------------------------------------

    public void Start()
    {
        // Once disposed the view model stays inert: no resubscription and no new timer.
        if (_disposed) return;
        // Start may be called again after Stop, so subscription and timer creation happen only
        // once and are reused.
        if (!_subscribed)
        {
            _subscribed = true;
            Flow.PropertyChanged += OnFlowPropertyChanged;
            Flow.Effect += OnFlowEffect;
        }
        if (_timer == null)
        {
            // One-second Background ticks only re-run Refresh, so time-based texts such as the
            // resend countdown, code expiry and failure wait stay current.
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTick;
        }
        _timer.Start();
        // Refresh runs first so StepChanged listeners see current properties; StepChanged is then
        // raised even if the step did not change, so the window builds UI for the current step.
        Refresh();
        StepChanged?.Invoke();
    }

    /// <summary>Пауза тиков (на Deactivated) — анимации/таймер не жрут CPU в фоне.</summary>
    public void Stop() => _timer?.Stop();

    /// <summary>Полный сброс: отписка и тик. Нужен, если VM независим от Window (новый sheet).</summary>
    public void Dispose()
    {
        // Repeat calls return here; the timer handler is detached and the flow handlers are
        // removed only if attached.
        if (_disposed) return;
        _disposed = true;
        if (_timer != null)
        {
            _timer.Stop();
            _timer.Tick -= OnTick;
            _timer = null;
        }
        if (_subscribed)
        {
            _subscribed = false;
            Flow.PropertyChanged -= OnFlowPropertyChanged;
            Flow.Effect -= OnFlowEffect;
        }
    }

    /// <summary>
    /// Each tick just recomputes everything against the current time.
    /// </summary>
    private void OnTick(object? sender, EventArgs e) => Refresh();

    private void OnFlowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EmailLinkFlow.IsBusy)) OnPropertyChanged(nameof(CanClose));
        // The flash state is captured before Refresh, and CodeRejected fires after it, so the
        // cells already carry IsError when listeners react.
        var flashed = e.PropertyName == nameof(EmailLinkFlow.ShowErrorFlash) && Flow.ShowErrorFlash;
        Refresh();
        if (flashed) CodeRejected?.Invoke();
    }

    private void OnFlowEffect(EmailEffect effect)
    {
        // Only these two effects are forwarded; any other effect value is ignored here.
        switch (effect)
        {
            case EmailEffect.FocusCode: FocusCodeRequested?.Invoke(); break;
            case EmailEffect.RefreshMain: RefreshMainRequested?.Invoke(); break;
        }
    }

    /// <summary>
    /// Focus affects which cell is active, so the cells are recomputed without a full Refresh.
    /// </summary>
    partial void OnIsCodeFocusedChanged(bool value) => RefreshCodeCells();

    // — свойства из снимка -------------------------------------------------

    private void Refresh()
    {
        // One timestamp serves every time-based calculation in this pass, so the texts agree with
        // each other.
        var now = _nowMs();
        var step = Flow.Step;
        var busy = Flow.IsBusy;

        IsEnterEmail = step is EmailStep.EnterEmail;
        IsRestoreLinked = step is EmailStep.RestoreLinked;
        IsEnterCode = step is EmailStep.EnterCode;
        IsConfirmEmail = step is EmailStep.ConfirmEmail;
        IsSuccess = step is EmailStep.Saved or EmailStep.Changed;
        IsChooseSub = step is EmailStep.ChooseSub;
        IsNoSubs = step is EmailStep.NoSubs;
        IsClaimed = step is EmailStep.Claimed;
        IsFailure = step is EmailStep.Failure;

        // — хедер/нотис (EmailChrome)
        var header = EmailSheetPresenter.Header(step, Flow.Purpose, AfterPay,
            Flow.LinkedEmail, Flow.SentEmail, Flow.NoSubsEmail, Flow.OtherEmailMasked, Flow.ClaimedEmail, Flow.ErrorInfo);
        StepTitle = header.Title;
        if (!SameParts(StepSubtitleParts, header.Subtitle)) StepSubtitleParts = header.Subtitle;
        HasStepSubtitle = header.Subtitle.Count > 0;
        // Only Saved and Changed carry an email; any other step yields null and hides the avatar.
        var savedEmail = step is EmailStep.Saved s ? s.Email : (step is EmailStep.Changed c ? c.Email : null);
        ShowSavedAvatar = !string.IsNullOrWhiteSpace(savedEmail);
        // When the avatar is hidden, SavedAvatarEmail keeps its previous value rather than being
        // cleared.
        if (ShowSavedAvatar) SavedAvatarEmail = savedEmail!.Trim();
        // The success icon and the avatar never show together; a non-blank saved email wins.
        ShowSuccessIcon = header.Icon == EmailHeaderIcon.Success && !ShowSavedAvatar;
        ShowFailureIcon = header.Icon == EmailHeaderIcon.Failure;
        // The same override notice feeds both the header notice and CodeNotice below.
        var notice = EmailTextOverrides.Notice;
        Notice = notice ?? "";
        HasNotice = !string.IsNullOrWhiteSpace(notice);
        CloseText = EmailSaveTexts.Close;
        OtherEmailText = EmailSaveTexts.OtherEmail;

        // — ввод почты
        IsSending = Flow.IsSendingCode;
        IsConfirming = Flow.IsConfirming;
        EmailPlaceholder = EmailSaveTexts.EmailPlaceholder;
        EmailText = Flow.EmailInput;
        HasEmailError = !string.IsNullOrEmpty(Flow.EmailError);
        // The slot under the email box is one of four kinds, and exactly one Slot flag follows
        // from its Kind.
        var slot = EmailSheetPresenter.EmailSlotFor(Flow.EmailError, Flow.EmailFix, Flow.DomainSuggestions);
        SlotIsError = slot.Kind == EmailSlotKind.Error;
        SlotIsFix = slot.Kind == EmailSlotKind.Fix;
        SlotIsChips = slot.Kind == EmailSlotKind.Chips;
        SlotIsHint = slot.Kind == EmailSlotKind.Hint;
        SlotText = slot.Text;
        SlotFixDomain = slot.FixDomain;
        SyncList(Chips, slot.Chips);
        SendButtonText = Flow.IsSendingCode ? EmailSaveTexts.EmailSending : EmailSaveTexts.EmailButton;
        // Sending is allowed only when the flow says the address is ready and no send is in
        // progress; SubmitEmail checks this same value.
        CanSend = Flow.IsEmailReady && !Flow.IsSendingCode;
        var restHint = EmailSheetPresenter.RestoreHint(Flow.Purpose);
        RestoreHint = restHint ?? "";
        HasRestoreHint = restHint != null;
        RestoreLinkedButton = EmailSaveTexts.RestoreLinkedButton;
        CanUseOtherEmail = !Flow.IsSendingCode && !busy;

        // — код
        SentEmail = Flow.SentEmail;
        ChangeTooltip = EmailSaveTexts.Change;
        CanEditEmail = !Flow.IsConfirming && !Flow.IsSendingCode;
        EmailPlateOpacity = Flow.IsConfirming ? 0.55 : 1;
        CodeText = Flow.CodeInput;
        CodeLength = Flow.CodeLength;
        RefreshCodeCells();
        CodeRowOpacity = Flow.IsConfirming ? 0.6 : 1;
        // Status is derived from confirming, expiry at the current time and the wrong-attempt
        // count; None hides the status row.
        var codeStatus = EmailSheetPresenter.CodeStatus(Flow.IsConfirming, Flow.IsCodeExpired(now), Flow.WrongCodeAttempts);
        IsCodeChecking = codeStatus.Kind == EmailCodeStatusKind.Checking;
        IsCodeStatusError = codeStatus.IsError;
        HasCodeStatus = codeStatus.Kind != EmailCodeStatusKind.None;
        CodeStatusText = codeStatus.Text;
        var cNotice = EmailSheetPresenter.CodeNotice(Flow.SlowHint, notice);
        CodeNotice = cNotice ?? "";
        HasCodeNotice = cNotice != null;
        // The presenter compares ResendAvailableAtMs with now, so the tick timer drives the
        // countdown text and re-enables the button.
        var resend = EmailSheetPresenter.Resend(Flow.IsSendingCode, Flow.IsConfirming, Flow.ResendAvailableAtMs, now);
        ResendText = resend.Text;
        CanResend = resend.Enabled;
        SpamTipText = EmailSaveTexts.SpamTip;
        ShowSpamTip = EmailSheetPresenter.ShowSpamTip(Flow.SlowHint, Flow.CodeSentAtMs, now);

        ConfirmText = EmailSaveTexts.ConfirmText;
        ConfirmYesText = EmailSaveTexts.ConfirmYes;
        ConfirmEditText = EmailSaveTexts.ConfirmEdit;
        CanConfirm = !Flow.IsConfirming;
        DoneText = EmailSaveTexts.Done;

        // — подписки
        if (step is EmailStep.ChooseSub chooseStep && !ReferenceEquals(_subsSource, chooseStep))
        {
            _subsSource = chooseStep;
            Subs.Clear();
            foreach (var sub in chooseStep.Subs)
                Subs.Add(new EmailSubCardViewModel(EmailSheetPresenter.SubCard(sub), Claim));
            var footer = EmailSheetPresenter.SubsFooter(chooseStep.Subs, Flow.OtherEmailMasked, Flow.LinkedEmail,
                Flow.SentEmail);
            AutopayNote = footer.AutopayNote ?? "";
            HasAutopayNote = footer.AutopayNote != null;
            OtherFoundParts = footer.OtherFound ?? Array.Empty<EmailTextPart>();
            HasOtherFound = footer.OtherFound != null;
            MailWillChangeParts = footer.MailWillChange ?? Array.Empty<EmailTextPart>();
            HasMailWillChange = footer.MailWillChange != null;
            ShowSubsOtherEmailLink = footer.ShowOtherEmailLink;
        }

        // While a claim is in progress, every card is disabled and only the card whose SubId
        // matches shows the moving text; with no claim, all cards are enabled.
        var moving = Flow.ClaimingSubId;
        foreach (var card in Subs)
        {
            card.IsMoving = moving != null && card.SubId == moving;
            card.IsEnabled = moving == null;
            card.ButtonText = card.IsMoving ? EmailSaveTexts.Moving : EmailSaveTexts.MoveHere;
        }

        ToHomeText = EmailSaveTexts.ToHome;

        // — failure
        var info = Flow.ErrorInfo;
        FailureIcon = info.Icon;
        var failure = EmailSheetPresenter.Failure(info, now, Flow.IsSendingCode);
        FailureWaitText = failure.WaitText ?? "";
        HasFailureWait = failure.WaitText != null;
        ShowRetry = failure.ShowRetry;
        RetryTitle = failure.RetryTitle;
        RetryEnabled = failure.RetryEnabled;
        RetryBusy = failure.RetryBusy;
        ShowSupport = failure.ShowSupport;
        SupportIsPrimary = failure.SupportIsPrimary;
        SupportTitle = failure.SupportTitle;
        ShowClosePrimary = failure.CloseIsPrimary;
        // Close shows either as the primary button or as a link, never both.
        ShowCloseLink = !failure.CloseIsPrimary;

        // The key is the step's type name, so two consecutive steps of the same type keep the key
        // and do not trigger a UI rebuild.
        var key = step.GetType().Name;
        var stepChanged = _lastStep == null || _lastStep.GetType() != step.GetType();
        _lastStep = step;
        StepKey = key;
        // Skipped while unsubscribed, which covers the constructor's Refresh and any Refresh after
        // Dispose.
        if (stepChanged && _subscribed) StepChanged?.Invoke();
    }

    // — плашки кода ---------------------------------------------------------

    private void RefreshCodeCells()
    {
        const double space = 345;
        // The constant is passed to the presenter as the available space for the row; the
        // presenter decides cell size, gap and font.
        var layout = EmailSheetPresenter.CodeCells(Flow.CodeLength, space);
        // Cells are replaced only when the count differs; for example, going from 4 to 6 digits
        // rebuilds six cells, and equal counts reuse them.
        if (CodeCells.Count != layout.Count)
        {
            CodeCells.Clear();
            for (int i = 0; i < layout.Count; i++) CodeCells.Add(new EmailCodeCellViewModel());
        }
        // Each cell takes its width plus one gap; with a width of 60, a gap of 12 and 4 cells, the
        // row is (60 + 12) × 4 = 288.
        CodeRowWidth = (layout.Width + layout.Gap) * layout.Count;
        CodeRowHeight = layout.Height;
        var code = Flow.CodeInput;
        // Index of the cell to highlight, computed from focus, confirming, the typed length and
        // the cell count.
        var active = EmailSheetPresenter.ActiveCodeCell(IsCodeFocused, Flow.IsConfirming, code.Length, layout.Count);
        for (int i = 0; i < CodeCells.Count; i++)
        {
            var cell = CodeCells[i];
            cell.SlotWidth = layout.Width + layout.Gap;
            cell.Width = layout.Width;
            cell.Height = layout.Height;
            cell.FontSize = layout.FontSize;
            // Cells past the typed length stay empty; each typed character goes into the cell with
            // the same index.
            cell.Digit = i < code.Length ? code[i].ToString() : "";
            // During an error flash every cell shows the error and none is active, so the
            // highlight does not compete with the flash.
            cell.IsError = Flow.ShowErrorFlash;
            cell.IsActive = !Flow.ShowErrorFlash && i == active;
        }
    }

    private static void SyncList(ObservableCollection<string> target, IReadOnlyList<string> source)
    {
        // The count check skips the element comparison when lengths differ; equal sequences leave
        // the collection untouched, so no reset notification is raised.
        if (target.Count == source.Count && target.SequenceEqual(source)) return;
        target.Clear();
        foreach (var s in source) target.Add(s);
    }

    /// <summary>
    /// Reference equality is the fast path; otherwise parts are compared element by element with
    /// their Equals.
    /// </summary>
    private static bool SameParts(IReadOnlyList<EmailTextPart> a, IReadOnlyList<EmailTextPart> b) =>
        ReferenceEquals(a, b) || a.SequenceEqual(b);

    // — команды и действия --------------------------------------------------

    public void OnEmailTyped(string? text)
    {
        // Null is treated as empty, and echoes of the flow's own value are dropped so a binding
        // round-trip does not re-enter the flow.
        if ((text ?? "") == Flow.EmailInput) return;
        Flow.OnEmailChanged(text);
    }

    /// <summary>Прямой ввод первым символом напечатается и в скрытый TextBox, и в сам шаг — оба колбэка идемпотентны.</summary>
    public void OnCodeTyped(string? text)
    {
        // The guard makes the call idempotent: the second of the two duplicate inputs matches
        // Flow.CodeInput and returns here.
        if ((text ?? "") == Flow.CodeInput) return;
        Flow.OnCodeChanged(text);
        // Raised explicitly so bindings re-read CodeText after the flow has processed the input,
        // even when the stored value is unchanged and the generated setter would not notify.
        OnPropertyChanged(nameof(CodeText));
    }

    public void SubmitEmail()
    {
        // CanSend comes from the last Refresh, so a submit while a send is running or before the
        // address is ready does nothing.
        if (CanSend) Run(() => Flow.SendCodeAsync());
    }

    /// <summary>
    /// No guard here; whether confirming is allowed is left to the flow.
    /// </summary>
    public void SubmitCode() => Run(() => Flow.ConfirmCodeAsync());

    [RelayCommand]
    private void SendCode() => SubmitEmail();

    [RelayCommand]
    private void ApplyFix() => Flow.ApplyEmailFix();

    [RelayCommand]
    private void ApplyDomain(string? domain)
    {
        if (!string.IsNullOrEmpty(domain)) Flow.ApplyDomain(domain);
    }

    [RelayCommand]
    private void EditEmail() { if (!Flow.IsConfirming) Flow.BackToEmail(); }

    /// <summary>
    /// Resend reuses the regular send and respects the countdown through CanResend.
    /// </summary>
    [RelayCommand]
    private void Resend() { if (CanResend) Run(() => Flow.SendCodeAsync()); }

    [RelayCommand]
    private void SendToLinked() { if (!Flow.IsSendingCode) Run(() => Flow.SendCodeToLinkedAsync()); }

    [RelayCommand]
    private void UseOtherEmail()
    {
        // Checked against the flow directly, not the cached CanUseOtherEmail, so the live state
        // decides.
        if (Flow.IsSendingCode || Flow.IsBusy) return;
        Flow.UseOtherEmail();
    }

    [RelayCommand]
    private void ConfirmNoCode() => Run(() => Flow.ConfirmNoCodeAsync());

    /// <summary>
    /// Handed to each subscription card as its action; the card's sub goes straight to the flow.
    /// </summary>
    private void Claim(EmailSub sub) => Run(() => Flow.ClaimAsync(sub));

    [RelayCommand]
    private void Retry() { if (RetryEnabled) Run(() => Flow.PerformRetryAsync()); }

    [RelayCommand]
    private void Support() => SupportRequested?.Invoke();

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    [RelayCommand]
    private void GoHome() => GoHomeRequested?.Invoke();

    /// <summary>async void наружу не выходит: исключение отдаём в лог.</summary>
    private static async void Run(Func<System.Threading.Tasks.Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            try { FileLogger.Instance.LogError("EmailSheet", "action failed", ex); } catch { }
        }
    }
}
