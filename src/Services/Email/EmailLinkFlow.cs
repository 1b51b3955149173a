using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriRia.Services.Email
{
    /// <summary>
    /// Сценарий привязки, смены почты и восстановления подписки по почте: ввод адреса,
    /// запрос кода (/start), проверка кода (/confirm), при восстановлении — выбор подписки
    /// и её перенос (claim). Ошибки сервера и сети превращаются в экран ошибки с действием
    /// повтора; одноразовые действия для экрана уходят через <see cref="Effect"/>.
    /// </summary>
    public sealed class EmailLinkFlow : ObservableObject
    {
        // Timings are defaults for server fields that could be missing, and timeouts

        /// <summary>Default number of code digits.</summary>
        public const int DefaultCodeLength = 4;

        /// <summary>Maximum code length on the server.</summary>
        public const int MaxCodeLength = 8;

        /// <summary>Maximum email length known to the client; the UI may use a runtime limit.</summary>
        public const int MaxEmailLength = 254;

        /// <summary>Wrong-code attempts value when the server did not report how many are left.</summary>
        public const int AttemptsUnknown = -1;
        /// <summary>
        /// Minutes a code lives when the server does not say.
        /// </summary>
        private const int DefaultExpiresMin = 10;

        /// <summary>
        /// Seconds until resend when the server does not say.
        /// </summary>
        private const int DefaultResendSec = 60;
        /// <summary>
        /// Seconds of a rate limit when the server gives no positive wait.
        /// </summary>
        private const int DefaultRateLimitSec = 60;
        /// <summary>
        /// Minutes of a code block when the server does not say.
        /// </summary>
        private const int DefaultBlockMin = 10;

        /// <summary>The window during which a matching rate limit means duplicate sending.</summary>
        private const long JustSentWindowMs = 2 * 60 * 1000;

        /// <summary>
        /// Lifetime assumed for a code that was already sent when no deadline for it is known.
        /// </summary>
        private const int AssumedExpiresMin = 60;

        /// <summary>
        /// Wait for HTTP 429 when no positive Retry-After is given.
        /// </summary>
        private const long HttpRateLimitWaitMs = 15 * 1000;

        /// <summary>Pause before submitting the code, so the user sees the full digits.</summary>
        private const int AutoSubmitDelayMs = 200;

        /// <summary>How long the red hint stays after a wrong code, so the next attempt won't clear it.</summary>
        private const int ErrorFlashMs = 500;

        public EmailPurpose Purpose { get; }
        private readonly IEmailLinkRepository _repo;
        private readonly Func<long> _nowMs;
        private readonly Action<string> _track;
        private readonly IEmailPendingStore? _pending;

        /// <summary>Delay used before auto-submitting the code and for the wrong-code flash.</summary>
        private readonly Func<int, Task> _delay;

        /// <summary>Email length limit for this run: the full limit when restoring, otherwise the given limit clamped to 20–254.</summary>
        public int EmailLimit { get; }

        /// <summary>
        /// Address for restoration when activated from email settings. The flow then starts on
        /// the step that offers this address.
        /// </summary>
        public string? LinkedEmail { get; }

        /// <summary>
        /// The flow was resumed on the code screen from a saved pending code.
        /// </summary>
        public bool ResumedOnCode { get; }
        private EmailStep _step = new EmailStep.EnterEmail();
        private string _emailInput = "";
        private EmailErrorInfo _errorInfo = new("", "", EmailIcon.Warning, null, EmailRetry.None);

        /// <summary>Current screen of the email sheet.</summary>
        public EmailStep Step
        {
            get => _step;
            private set => SetProperty(ref _step, value);
        }

        /// <summary>The email field content; the view binds the single-line input to this value.</summary>
        public string EmailInput
        {
            get => _emailInput;
            private set
            {
                // Dependent properties are raised only when the text really changed.
                if (!SetProperty(ref _emailInput, value)) return;
                OnPropertyChanged(nameof(IsEmailReady));
                OnPropertyChanged(nameof(EmailFix));
                OnPropertyChanged(nameof(DomainSuggestions));
            }
        }
        private string? _emailError;
        private string _sentEmail = "";
        private string _codeInput = "";
        private int _codeLength = DefaultCodeLength;
        private string _noSubsEmail = "";

        /// <summary>Code-entry deadline; null cannot be expired.</summary>
        private long? _codeDeadlineMs;

        /// <summary>
        /// When the code may be requested again; this means both that sending is allowed and when
        /// the screen offers the same send after a failed wait. Null means wait has not been seen.
        /// </summary>
        private long? _resendAvailableAtMs;
        private string? _slowHint;

        /// <summary>When the current code was sent.</summary>
        private long? _codeSentAtMs;
        private bool _isSendingCode;
        private bool _isConfirming;

        /// <summary>Subscription being claimed right now.</summary>
        private string? _claimingSubId;
        /// <summary>
        /// Null hides the hint; −1 means the remaining count is unknown.
        /// </summary>
        private int? _wrongCodeAttempts;

        /// <summary>The red "wrong code" hint appears only after submit; wait it out, so the next press doesn't clear it.</summary>
        private bool _showErrorFlash;
        private string? _otherEmailMasked;
        private string? _claimedEmail;

        /// <summary>Token for claiming a subscription, received with the subscription list.</summary>
        private string? _restoreToken;

        /// <summary>The subscription list screen, to return to after a failed claim.</summary>
        private EmailStep? _subsStep;
        private Task _background = Task.CompletedTask;

        /// <summary>One-off actions for the view: hide the keyboard, focus the code, haptics.</summary>
        public event Action<EmailEffect>? Effect;

        /// <summary>
        /// Without a listener the effect is dropped.
        /// </summary>
        private void Emit(EmailEffect e) => Effect?.Invoke(e);

        /// <summary>Error under the email field, or null.</summary>
        public string? EmailError
        {
            get => _emailError;
            private set => SetProperty(ref _emailError, value);
        }

        /// <summary>
        /// The email the current code went to; the heading of the code screen shows this
        /// address, not the input field — the user may try another address first.
        /// </summary>
        public string SentEmail
        {
            get => _sentEmail;
            private set => SetProperty(ref _sentEmail, value);
        }
        public string CodeInput
        {
            get => _codeInput;
            private set => SetProperty(ref _codeInput, value);
        }
        public EmailErrorInfo ErrorInfo
        {
            get => _errorInfo;
            private set => SetProperty(ref _errorInfo, value);
        }

        /// <summary>Absolute time when the entered code is no longer valid; the code screen counts down to it.</summary>
        public long? CodeDeadlineMs
        {
            get => _codeDeadlineMs;
            private set => SetProperty(ref _codeDeadlineMs, value);
        }

        /// <summary>
        /// Absolute time when this code may be requested again. The code screen counts down to
        /// this; the sheet uses it when a failure action returns to sending.
        /// </summary>
        public long? ResendAvailableAtMs
        {
            get => _resendAvailableAtMs;
            private set => SetProperty(ref _resendAvailableAtMs, value);
        }

        /// <summary>Code digit count; the entry fields and auto-send after input use this.</summary>
        public int CodeLength
        {
            get => _codeLength;
            private set => SetProperty(ref _codeLength, value);
        }

        /// <summary>Mail provider's explanation for a long wait, for a dedicated code screen.</summary>
        public string? SlowHint
        {
            get => _slowHint;
            private set => SetProperty(ref _slowHint, value);
        }

        /// <summary>When the current code was sent.</summary>
        public long? CodeSentAtMs
        {
            get => _codeSentAtMs;
            private set => SetProperty(ref _codeSentAtMs, value);
        }
        public bool IsSendingCode
        {
            get => _isSendingCode;
            private set => SetProperty(ref _isSendingCode, value);
        }
        public bool IsConfirming
        {
            get => _isConfirming;
            // IsBusy depends on this, so it is raised with it.
            private set { if (SetProperty(ref _isConfirming, value)) OnPropertyChanged(nameof(IsBusy)); }
        }

        /// <summary>The subscription being claimed this moment, or null.</summary>
        public string? ClaimingSubId
        {
            get => _claimingSubId;
            private set { if (SetProperty(ref _claimingSubId, value)) OnPropertyChanged(nameof(IsBusy)); }
        }

        /// <summary>
        /// A code check or claim request is in progress.
        /// </summary>
        public bool IsBusy => IsConfirming || ClaimingSubId != null;
        public int? WrongCodeAttempts
        {
            get => _wrongCodeAttempts;
            private set => SetProperty(ref _wrongCodeAttempts, value);
        }
        public bool ShowErrorFlash
        {
            get => _showErrorFlash;
            private set => SetProperty(ref _showErrorFlash, value);
        }
        public string NoSubsEmail
        {
            get => _noSubsEmail;
            private set => SetProperty(ref _noSubsEmail, value);
        }
        public string? OtherEmailMasked
        {
            get => _otherEmailMasked;
            private set => SetProperty(ref _otherEmailMasked, value);
        }

        /// <summary>E-mail that already contains a restored subscription when the flow reports it.</summary>
        public string? ClaimedEmail
        {
            get => _claimedEmail;
            private set => SetProperty(ref _claimedEmail, value);
        }

        /// <summary>
        /// Stop updating UI after the sheet is closed. Later answers may still arrive, but they
        /// should not redraw or emit effects for a closed sheet.
        /// </summary>
        public void Abandon() => _abandoned = true;
        private bool _abandoned;

        /// <summary>
        /// The flow has already moved past the code screen; a late answer to a code request is ignored.
        /// </summary>
        private bool IsPastCode => Step is EmailStep.Saved or EmailStep.Changed or EmailStep.ChooseSub
            or EmailStep.NoSubs or EmailStep.Claimed;
        /// <summary>
        /// Texts of the last refusal; ShowError and ShowBadEmail consume and clear them, and each
        /// new request clears them first.
        /// </summary>
        private string? _serverTitle;
        private string? _serverMessage;

        /// <summary>
        /// Whether the sheet has already tried confirmation without a code once. One second
        /// refusal stops automatic handling and returns to the email.
        /// </summary>
        private bool _noCodeRefusedOnce;
        /// <summary>
        /// Time of the latest send that was not refused; null after a refusal, an address edit or a
        /// confirmed code.
        /// </summary>
        private long? _lastStartAtMs;

        /// <summary>
        /// The previous send; used to recognise a rate limit that answers a send made just before.
        /// </summary>
        private long? _prevStartAtMs;

        /// <summary>Email for which the current code length was received.</summary>
        private string? _codeLengthEmail;

        /// <summary>
        /// Work started in the background (auto-submit, wrong-code flash); its exceptions are swallowed.
        /// </summary>
        public Task BackgroundWork => _background;

        /// <summary>
        /// Chain <paramref name="work"/> onto the background work without waiting for it.
        /// </summary>
        private void RunInBackground(Func<Task> work)
        {
            var guarded = Guarded(work);
            // A finished chain is replaced; a running one is joined with WhenAll, so
            // BackgroundWork completes only when all queued work has. Guarded never faults, so
            // WhenAll does not either.
            _background = _background.IsCompleted
                ? guarded : Task.WhenAll(_background, guarded);
        }

        private static async Task Guarded(Func<Task> work)
        {
            // Swallowing keeps a failing delay or confirm from faulting the shared background
            // task.
            try { await work(); }
            catch { /* ignore */ }
        }

        /// <summary>Keep a pending request for restart, so a reboot does not lose a code already sent.</summary>
        private void SavePending()
        {
            try
            {
                // Null times are saved as 0.
                _pending?.Save(new EmailPending(Purpose, SentEmail,
                    CodeDeadlineMs ?? 0, ResendAvailableAtMs ?? 0, CodeSentAtMs ?? 0,
                    CodeLength, SlowHint));
            }
            catch { /* saving is optional */ }
        }

        /// <summary>
        /// Remove the pending code screen. <paramref name="keepEmail"/> keeps only the address.
        /// </summary>
        private void DropPendingCode(bool keepEmail)
        {
            if (_pending == null) return;
            try
            {
                // With the address kept, the code fields are saved as 0 so only the address is
                // restored; without an address the entry is removed.
                if (keepEmail && SentEmail.Length > 0)
                {
                    _pending.Save(new EmailPending(Purpose, SentEmail, 0, 0, 0, CodeLength, null));
                }
                else
                {
                    _pending.Clear();
                }
            }
            catch { /* ignore */ }
        }

        public EmailLinkFlow(EmailPurpose purpose, IEmailLinkRepository repo,
                             Func<long>? nowMs = null, Action<string>? track = null,
                             int maxEmailLength = MaxEmailLength,
                             string? linkedEmail = null,
                             IEmailPendingStore? pending = null,
                             Func<int, Task>? delay = null)
        {
            Purpose = purpose;
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            _track = track ?? (_ => { });
            _pending = pending;
            _delay = delay ?? (ms => Task.Delay(ms));

            // A saved code screen is resumed rather than restarted as address entry.
            EmailPending? pend = null;
            try { pend = pending?.Load(); } catch { /* ignore */ }
            // A saved entry of another purpose or with an invalid address is ignored, so it cannot
            // open this flow.
            if (pend != null && (pend.Purpose != purpose || !EmailAddressRules.IsEmailValid(pend.Email)))
            {
                pend = null;
            }

            // Restoration always uses 254; for other purposes the limit is clamped, e.g. 10
            // becomes 20 and 300 becomes 254.
            EmailLimit = purpose == EmailPurpose.Restore
                ? MaxEmailLength
                : Math.Clamp(maxEmailLength, 20, MaxEmailLength);
            var linked = linkedEmail?.Trim();
            // Only restoration uses a known address, and only if it is valid after trimming.
            LinkedEmail = purpose == EmailPurpose.Restore && EmailAddressRules.IsEmailValid(linked) ? linked : null;
            var now = _nowMs();
            if (pend != null)
            {
                _emailInput = pend.Email;
                // A saved address always fills the field, but only a live code reopens the code
                // screen.
                if (pend.CodeAlive(now))
                {
                    _sentEmail = pend.Email;
                    _codeDeadlineMs = pend.ExpiresAtMs;
                    _resendAvailableAtMs = pend.ResendAtMs;
                    _codeSentAtMs = pend.SentAtMs;
                    // Saved length is clamped to 4–8 like a fresh one.
                    _codeLength = Math.Clamp(pend.CodeLength, DefaultCodeLength, MaxCodeLength);
                    _slowHint = pend.SlowHint;
                    _codeLengthEmail = pend.Email;
                    _step = new EmailStep.EnterCode();
                }
            }

            // Known email is the default: a user who opens restoration from email settings exists,
            // so the question "do you remember the email?" wastes the first step on them. The
            // other email stays one tap away.
            if (LinkedEmail != null && _step is EmailStep.EnterEmail)
            {
                _step = new EmailStep.RestoreLinked();
            }
            // A saved send whose code is not alive but whose send time is known still seeds the
            // last-start time, so a rate limit on the first send after a restart can be matched
            // against it; a saved address alone has SentAtMs 0 and seeds nothing.
            _lastStartAtMs = pend != null && !pend.CodeAlive(now) && pend.SentAtMs > 0 ? pend.SentAtMs : null;
            ResumedOnCode = _step is EmailStep.EnterCode;
        }

        /// <summary>Whether the code deadline has passed; no deadline means not expired.</summary>
        public bool IsCodeExpired(long now) => CodeDeadlineMs is { } deadline && now >= deadline;

        /// <summary>
        /// Back from the code screen to email entry: clear the code and put the sent address back
        /// in the field, so it isn't lost.
        /// </summary>
        public void BackToEmail()
        {
            CodeInput = "";
            WrongCodeAttempts = null;
            EmailError = null;
            if (SentEmail.Length > 0)
            {
                // The address the code went to replaces the field text, which may hold another
                // typed address.
                EmailInput = SentEmail;
            }
            // The code is dropped but the address stays saved for a restart.
            DropPendingCode(keepEmail: true);
            Step = new EmailStep.EnterEmail();
        }

        /// <summary>Request a code for the linked email directly.</summary>
        public Task SendCodeToLinkedAsync() =>
            LinkedEmail != null ? SendCodeAsync(direct: LinkedEmail) : Task.CompletedTask;

        /// <summary>Start over with an empty address field instead of the known email.</summary>
        public void UseOtherEmail()
        {
            CodeInput = "";
            WrongCodeAttempts = null;
            EmailError = null;
            EmailInput = "";
            // Unlike BackToEmail, the saved address is forgotten too.
            DropPendingCode(keepEmail: false);
            Step = new EmailStep.EnterEmail();
        }

        // --- handlers ---------------------------------------------------------------

        /// <summary>
        /// New text in the email field: whitespace is dropped and the text is cut to the maximum
        /// length; an empty field forgets the saved draft of this purpose.
        /// </summary>
        public void OnEmailChanged(string? value)
        {
            var cleaned = new string((value ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            // Cut at 254, not at EmailLimit, so a longer address stays visible with the error
            // below, e.g. 25 characters with a limit of 20.
            var email = cleaned.Length > MaxEmailLength ? cleaned.Substring(0, MaxEmailLength) : cleaned;
            if (email != EmailInput)
            {
                // Any edit of the address forgets the last send time, so a later rate limit is not
                // matched to a send made for the old text.
                _lastStartAtMs = null;
            }
            EmailInput = email;
            // Clearing the field on the address step forgets the saved entry of this purpose only.
            if (email.Length == 0 && Step is EmailStep.EnterEmail)
            {
                ForgetDraftOfThisPurpose();
            }
            EmailError = email.Length > EmailLimit ? TooLongError() : null;
        }

        private void ForgetDraftOfThisPurpose()
        {
            if (_pending == null) return;
            try
            {
                var saved = _pending.Load();
                // A saved entry of another purpose is left alone.
                if (saved != null && saved.Purpose == Purpose)
                {
                    _pending.Clear();
                }
            }
            catch { /* ignore */ }
        }

        private string TooLongError() =>
            T("too_long", "Адрес длиннее {max} символов — укажите почту покороче")
                .Replace("{max}", EmailLimit.ToString(CultureInfo.InvariantCulture));

        public void ClearEmail()
        {
            EmailInput = "";
            EmailError = null;
        }

        public bool IsEmailReady => EmailAddressRules.IsEmailValid(EmailInput) && EmailInput.Length <= EmailLimit;

        /// <summary>New text in the code field; a full code is submitted after a short pause.</summary>
        public void OnCodeChanged(string value)
        {
            // Typing is ignored during a check; a null from the digit filter rejects the input and
            // leaves the field as it was.
            if (IsConfirming) return;
            var digits = EmailCodeInputRule.Digits(value, CodeLength);
            if (digits == null) return;
            CodeInput = digits;
            // New typing hides the remaining-attempts hint of the last wrong code.
            if (WrongCodeAttempts.HasValue)
            {
                WrongCodeAttempts = null;
            }
            // A full code hides the keyboard and submits after 200 ms; ConfirmCodeAsync rechecks
            // step and length, so a digit deleted during the pause cancels the submit.
            if (digits.Length == CodeLength)
            {
                Emit(EmailEffect.HideKeyboard);
                RunInBackground(async () =>
                {
                    await _delay(AutoSubmitDelayMs);
                    await ConfirmCodeAsync();
                });
            }
        }

        /// <summary>
        /// Suggested fix for an address typed in the wrong keyboard layout; null if there is none.
        /// </summary>
        public string? EmailFix => EmailAddressRules.SuggestEmailFix(EmailInput);

        /// <summary>Apply the suggested fix as if it had been typed.</summary>
        public void ApplyEmailFix()
        {
            var fixedText = EmailFix;
            // Routed through OnEmailChanged so cleaning, the length cut and the error apply.
            if (fixedText != null) OnEmailChanged(fixedText);
        }

        /// <summary>
        /// Domain suggestions for the address typed so far.
        /// </summary>
        public IReadOnlyList<string> DomainSuggestions => EmailAddressRules.EmailDomainSuggestions(EmailInput);

        /// <summary>Complete the address with the chosen domain.</summary>
        public void ApplyDomain(string domain) =>
            OnEmailChanged(EmailAddressRules.ApplyEmailDomain(EmailInput, domain));

        /// <summary>Run the action offered on the error screen.</summary>
        public Task PerformRetryAsync()
        {
            switch (ErrorInfo.Retry)
            {
                case EmailRetry.EditEmail:
                    BackToEmail();
                    break;
                case EmailRetry.SendCode:
                    return SendCodeAsync(null);
                case EmailRetry.BackToCode:
                    Step = new EmailStep.EnterCode();
                    Emit(EmailEffect.FocusCode);
                    break;
                case EmailRetry.BackToConfirm:
                    Step = new EmailStep.ConfirmEmail();
                    break;
                case EmailRetry.BackToSubs:
                    // Without a stored list the user returns to address entry.
                    Step = _subsStep ?? new EmailStep.EnterEmail();
                    break;
                case EmailRetry.None:
                    break;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Show the error screen. The server's title and text replace the local ones; the text
        /// stays local when the error counts down to a time.
        /// </summary>
        private void ShowError(EmailErrorInfo info)
        {
            // Server texts from the last refusal are used once and then cleared, so they cannot
            // leak into a later error. With a countdown the local message stays, because it
            // describes the wait.
            ErrorInfo = info with
            {
                Title = !string.IsNullOrWhiteSpace(_serverTitle) ? _serverTitle : info.Title,
                Message = string.IsNullOrWhiteSpace(_serverMessage) || info.WaitUntilMs.HasValue
                    ? info.Message
                    : _serverMessage,
            };
            _serverTitle = null;
            _serverMessage = null;
            Step = new EmailStep.Failure();
            Emit(EmailEffect.HideKeyboard);
            Emit(EmailEffect.HapticError);
        }

        private static string T(string key, string fallback) => EmailTextOverrides.Get(key, fallback);

        private static string RetryText => T("retry", "Попробовать снова");

        private static EmailErrorInfo NetworkError(EmailRetry retry, string? retryTitle = null) =>
            new(T("err_network_title", "Ошибка соединения"),
                T("err_network_text", "Проверьте интернет и попробуйте снова."),
                EmailIcon.Network, null, retry, retryTitle ?? RetryText);

        private EmailErrorInfo HttpError(int httpCode, string? serverMessage, int? retryAfterSec,
                                         EmailRetry retry, string retryTitle)
        {
            // Only 429 gets a countdown and server text; other codes show the code number and no
            // wait.
            if (httpCode != 429)
            {
                return new EmailErrorInfo(T("err_server_title", "Сервер недоступен"),
                    T("err_server_text", "Не удалось выполнить запрос (HTTP "
                        + httpCode.ToString(CultureInfo.InvariantCulture) + "). Попробуйте чуть позже."),
                    EmailIcon.Network, null, retry, retryTitle);
            }
            var title = T("err_429_title", "Слишком много запросов");
            var text = !string.IsNullOrWhiteSpace(serverMessage)
                ? serverMessage
                : T("err_429_text", "Подождите немного и попробуйте снова.");
            var now = _nowMs();
            // Retry-After in seconds, e.g. 30 gives now + 30 000; null or 0 falls back to 15 000
            // ms.
            var waitMs = retryAfterSec is > 0 ? retryAfterSec.Value * 1000L : HttpRateLimitWaitMs;
            return new EmailErrorInfo(title, text, EmailIcon.Clock, now + waitMs, retry, retryTitle);
        }

        private EmailErrorInfo DisabledError()
        {
            var title = T("err_disabled_title", "Сейчас недоступно");
            var text = Purpose switch
            {
                EmailPurpose.Restore => T("err_disabled_restore", "Восстановление подписки по почте сейчас выключено. Попробуйте позже."),
                EmailPurpose.Change => T("err_disabled_change", "Смена почты сейчас выключена. Попробуйте позже."),
                _ => T("err_disabled_link", "Привязка почты сейчас выключена. Попробуйте позже."),
            };
            return new EmailErrorInfo(title, text, EmailIcon.Warning, null, EmailRetry.None);
        }

        private static EmailErrorInfo ServerError(string? title, string? message, EmailRetry retry) =>
            new(!string.IsNullOrWhiteSpace(title) ? title : T("err_unknown_title", "Ошибка"),
                !string.IsNullOrWhiteSpace(message) ? message : T("err_unknown_text", "Произошла непредвиденная ошибка. Попробуйте позже."),
                EmailIcon.Warning, null, retry, RetryText);

        /// <summary>Errors about the state of the account rather than the request; null for other codes.</summary>
        private EmailErrorInfo? ConditionError(string? typeError)
        {
            switch (typeError)
            {
                case "not_sub":
                    var title = T("err_not_sub_title", "Нет подписки");
                    var text = Purpose != EmailPurpose.Change
                        ? T("err_not_sub_link", "Привязать почту можно только к действующей платной подписке.")
                        : T("err_not_sub_change", "Сменить почту можно, пока действует платная подписка.");
                    return new EmailErrorInfo(title, text, EmailIcon.User, null, EmailRetry.None);
                case "not_linked":
                    return new EmailErrorInfo(T("err_not_linked_title", "Почта ещё не привязана"),
                        T("err_not_linked_text", "Сначала привяжите почту: Профиль → Почта."),
                        EmailIcon.User, null, EmailRetry.None);
                case "already_linked":
                    return new EmailErrorInfo("Почта уже привязана",
                        "К этому компьютеру уже привязана другая почта. Её можно сменить в Настройках.",
                        EmailIcon.User, null, EmailRetry.None);
                case "change_limit":
                    return new EmailErrorInfo("Почту недавно меняли",
                        "Сменить почту можно не чаще раза в сутки. Попробуйте позже.",
                        EmailIcon.Clock, null, EmailRetry.None);
                default:
                    return null;
            }
        }

        /// <summary>The server rejected the address: back to the email field with its text under it.</summary>
        private void ShowBadEmail()
        {
            // Server text is preferred over the server title, then the local text; the field gets
            // back the address the server rejected.
            EmailError = !string.IsNullOrWhiteSpace(_serverMessage) ? _serverMessage
                : !string.IsNullOrWhiteSpace(_serverTitle) ? _serverTitle
                : T("bad_email", "Проверьте адрес почты");
            _serverTitle = null;
            _serverMessage = null;
            EmailInput = SentEmail;
            Step = new EmailStep.EnterEmail();
            Emit(EmailEffect.HapticError);
        }

        /// <summary>
        /// Request a code for the typed address, for <paramref name="direct"/> if given, or again
        /// for the address the last code went to. A still valid code whose resend wait is not
        /// over just returns to the code screen.
        /// </summary>
        public Task SendCodeAsync(string? direct = null)
        {
            // Drops a second request while one is in flight; IsSendingCode is set below before the
            // first await, so a double press cannot slip through.
            if (IsSendingCode) return Task.CompletedTask;
            // The address comes from the field on the email step or from direct; any other step
            // resends to the address the last code went to.
            var fromInput = Step is EmailStep.EnterEmail || direct != null;
            var email = direct ?? (fromInput ? EmailInput : SentEmail);
            // An invalid address is reported only for typed input; a resend with no valid previous
            // address does nothing.
            if (!EmailAddressRules.IsEmailValid(email))
            {
                if (fromInput)
                {
                    EmailError = T("bad_email", "Проверьте адрес почты");
                }
                return Task.CompletedTask;
            }
            // The length limit applies only to typed addresses, not to direct ones.
            if (direct == null && fromInput && email.Length > EmailLimit)
            {
                EmailError = TooLongError();
                return Task.CompletedTask;
            }
            var now = _nowMs();
            // The previous address's deadlines do not apply to a new one.
            if (email != SentEmail)
            {
                CodeDeadlineMs = null;
                ResendAvailableAtMs = null;
            }
            else if (fromInput && !IsCodeExpired(now) && CodeDeadlineMs.HasValue && ResendAvailableAtMs > now)
            {
                SavePending();
                Step = new EmailStep.EnterCode();
                Emit(EmailEffect.FocusCode);
                return Task.CompletedTask;
            }
            SentEmail = email;
            IsSendingCode = true;
            // With no code deadline known, the address and send time are saved before the request,
            // so a restart during it keeps both. A refusal drops them back to the address, and a
            // success overwrites them.
            if (!CodeDeadlineMs.HasValue)
            {
                try
                {
                    _pending?.Save(new EmailPending(Purpose, email, 0, 0, now, CodeLength, null));
                }
                catch { /* saving is optional */ }
            }
            // Shifts the send times: the rate-limit branch of HandleStart compares against the
            // send before this one.
            _prevStartAtMs = _lastStartAtMs;
            _lastStartAtMs = now;
            _serverTitle = null;
            _serverMessage = null;
            return SendCodeCoreAsync(email);
        }

        private async Task SendCodeCoreAsync(string email)
        {
            try
            {
                // Failure screens return to the code screen while the current code is still valid,
                // otherwise they offer a new send.
                var codeAlive = CodeDeadlineMs is { } deadline && deadline > _nowMs();
                var retry = codeAlive ? EmailRetry.BackToCode : EmailRetry.SendCode;
                var retryTitle = codeAlive ? T("enter_code", "Ввести код") : T("email_button", "Получить код");
                EmailApiResult<EmailStartResponse> result;
                try
                {
                    result = await _repo.StartAsync(email, Purpose);
                }
                catch
                {
                    // Any exception from the repository is treated as a network failure.
                    result = EmailApiResult<EmailStartResponse>.Network();
                }
                // After Abandon the answer changes nothing, not even the error screen.
                if (_abandoned) return;
                // The flow already moved past the code screen, e.g. a code was confirmed while
                // this request was pending; the late answer must not reopen the code screen.
                if (IsPastCode)
                {
                    _track("email_start_late_ignored");
                    return;
                }
                switch (result.Kind)
                {
                    // Success without data falls through to the network error.
                    case EmailApiResultKind.Success when result.Data != null:
                        HandleStart(result.Data);
                        return;
                    case EmailApiResultKind.HttpError:
                        _track("email_start_fail_http" + result.HttpCode.ToString(CultureInfo.InvariantCulture));
                        ShowError(HttpError(result.HttpCode, result.Message, result.RetryAfterSec, retry, retryTitle));
                        return;
                }
                _track("email_start_fail_network");
                ShowError(NetworkError(retry));
            }
            finally
            {
                IsSendingCode = false;
            }
        }

        private void HandleStart(EmailStartResponse response)
        {
            var now = _nowMs();
            if (response.Status == true)
            {
                if (EmailAddressRules.IsEmailValid(response.Email))
                {
                    SentEmail = response.Email!;
                    EmailInput = response.Email!;
                }
                // Confirmation without a code is offered only for linking; for other purposes the
                // flag is ignored and a code is expected.
                if (response.NoCode == true && Purpose == EmailPurpose.Link)
                {
                    CodeDeadlineMs = null;
                    ResendAvailableAtMs = null;
                    CodeInput = "";
                    WrongCodeAttempts = null;
                    _lastStartAtMs = null;
                    DropPendingCode(keepEmail: true);
                    _track("email_no_code_offer");
                    Step = new EmailStep.ConfirmEmail();
                    Emit(EmailEffect.HideKeyboard);
                    return;
                }
                // Missing server values fall back to defaults, e.g. no ExpiresMin and ResendSec 30
                // give a deadline of now + 600 000 and a resend time of now + 30 000.
                CodeDeadlineMs = now + (response.ExpiresMin ?? DefaultExpiresMin) * 60_000L;
                ResendAvailableAtMs = now + (response.ResendSec ?? DefaultResendSec) * 1000L;
                // Keeps the digit count in 4–8, e.g. 2 becomes 4 and 12 becomes 8.
                CodeLength = Math.Clamp(response.CodeLength ?? DefaultCodeLength, DefaultCodeLength, MaxCodeLength);
                // Records which address this length belongs to; the rate-limit branch checks it
                // before opening the code screen.
                _codeLengthEmail = SentEmail;
                SlowHint = string.IsNullOrWhiteSpace(response.SlowHint) ? null : response.SlowHint;
                CodeSentAtMs = now;
                CodeInput = "";
                WrongCodeAttempts = null;
                SavePending();
                _track("email_code_sent_" + Purpose.Wire());
                Step = new EmailStep.EnterCode();
                Emit(EmailEffect.FocusCode);
                return;
            }

            _serverTitle = response.Title;
            _serverMessage = response.Message;
            var type = response.TypeError;
            // Tracked as the error type, or "500" or "unknown" when the type is missing.
            _track("email_start_fail_" + (type ?? (response.Result == 500 ? "500" : "unknown")));
            // A refused send does not count as a send, so a limit on the next request is not read
            // as that request's answer.
            _lastStartAtMs = null;
            // The pre-send save is reduced to the address only when no code is pending; a live
            // code stays resumable.
            if (!CodeDeadlineMs.HasValue)
            {
                DropPendingCode(keepEmail: true);
            }
            switch (type)
            {
                case "bad_email":
                    ShowBadEmail();
                    return;
                case "rate_limit":
                {
                    var serverWait = response.WaitSec is > 0;
                    var waitUntil = now + (serverWait ? response.WaitSec!.Value : DefaultRateLimitSec) * 1000L;
                    var prevStart = _prevStartAtMs;

                    // A limit right after a send of ours that the server did count: the code is on its way.
                    var justSent = serverWait && Step is not EmailStep.EnterCode && prevStart.HasValue
                        && now - prevStart.Value <= JustSentWindowMs && waitUntil - now <= JustSentWindowMs;
                    // The code length was not received for this address in this run, so the code
                    // screen is not opened; the user gets a countdown and a plain send action
                    // instead.
                    if (justSent && _codeLengthEmail != SentEmail)
                    {
                        _serverTitle = null;
                        _serverMessage = null;
                        ShowError(new EmailErrorInfo("Письмо уже отправлено",
                            "Проверьте почту. Запросить код ещё раз можно после короткой паузы.",
                            EmailIcon.Clock, waitUntil, EmailRetry.SendCode, T("email_button", "Получить код")));
                        return;
                    }
                    if (justSent)
                    {
                        // A deadline already known for a live code is kept; otherwise the code is
                        // assumed to live 60 minutes from the earlier send, e.g. a send at T gives
                        // T + 3 600 000.
                        if (!(CodeDeadlineMs is { } deadline && deadline > now))
                        {
                            CodeDeadlineMs = prevStart!.Value + AssumedExpiresMin * 60_000L;
                        }
                        ResendAvailableAtMs = waitUntil;
                        // The sent time is the earlier send, not now, because this request
                        // produced no new code.
                        CodeSentAtMs = prevStart!.Value;
                        CodeInput = "";
                        WrongCodeAttempts = null;
                        SavePending();
                        _serverTitle = null;
                        _serverMessage = null;
                        Step = new EmailStep.EnterCode();
                        Emit(EmailEffect.FocusCode);
                        return;
                    }
                    // On the code screen, a limit with server text but no wait goes to an error
                    // screen that returns to the code.
                    if (Step is EmailStep.EnterCode && !serverWait && !string.IsNullOrWhiteSpace(_serverMessage))
                    {
                        ShowError(new EmailErrorInfo(T("err_limit_title", "Слишком много запросов"),
                            T("err_limit_text", "Код на эту почту уже запрашивали."),
                            EmailIcon.Clock, null, EmailRetry.BackToCode, T("enter_code", "Ввести код")));
                        return;
                    }
                    // On the code screen, a limit with a wait leaves the user there, moves the
                    // resend countdown and only buzzes.
                    if (Step is EmailStep.EnterCode)
                    {
                        ResendAvailableAtMs = waitUntil;
                        _serverTitle = null;
                        _serverMessage = null;
                        Emit(EmailEffect.HapticWarning);
                        return;
                    }
                    // With server text and no server wait, the countdown is left out so ShowError
                    // keeps the server text; a countdown keeps the local text.
                    var serverText = !serverWait && !string.IsNullOrWhiteSpace(_serverMessage);
                    ShowError(new EmailErrorInfo(T("err_limit_title", "Слишком много запросов"),
                        T("err_limit_text", "Код на эту почту уже запрашивали."),
                        EmailIcon.Clock, serverText ? null : (long?)waitUntil, EmailRetry.SendCode,
                        T("email_button", "Получить код")));
                    return;
                }
                case "not_linked":
                case "not_sub":
                case "already_linked":
                case "change_limit":
                    // The four labels match ConditionError, so it never returns null here.
                    ShowError(ConditionError(type)!);
                    Emit(EmailEffect.RefreshMain);
                    return;
                case "disabled":
                    ShowError(DisabledError());
                    Emit(EmailEffect.RefreshMain);
                    return;
                default:
                    ShowError(ServerError(response.Title, response.Message, EmailRetry.SendCode));
                    return;
            }
        }

        /// <summary>Confirm the address without a code, when the server offered it.</summary>
        public async Task ConfirmNoCodeAsync()
        {
            if (Step is not EmailStep.ConfirmEmail || IsConfirming || SentEmail.Length == 0) return;
            var email = SentEmail;
            IsConfirming = true;
            _serverTitle = null;
            _serverMessage = null;
            Task? followUp = null;
            try
            {
                EmailApiResult<EmailConfirmResponse> result;
                try
                {
                    // An empty code with true as the last argument asks the server to confirm
                    // without a code.
                    result = await _repo.ConfirmAsync(email, "", Purpose, true);
                }
                catch
                {
                    result = EmailApiResult<EmailConfirmResponse>.Network();
                }
                switch (result.Kind)
                {
                    case EmailApiResultKind.Success when result.Data != null:
                        followUp = HandleNoCodeConfirm(result.Data);
                        break;
                    case EmailApiResultKind.HttpError:
                        _track("email_confirm_fail_http" + result.HttpCode.ToString(CultureInfo.InvariantCulture));
                        ShowError(HttpError(result.HttpCode, result.Message, result.RetryAfterSec, EmailRetry.BackToConfirm, RetryText));
                        break;
                    default:
                        _track("email_confirm_fail_network");
                        ShowError(NetworkError(EmailRetry.BackToConfirm));
                        break;
                }
            }
            finally
            {
                IsConfirming = false;
            }
            // The follow-up send is awaited only after IsConfirming is reset, so IsBusy is false
            // while it runs.
            if (followUp != null)
            {
                await followUp;
            }
        }

        /// <summary>Handle the answer to a confirmation without a code; a returned task is a code request to wait for.</summary>
        private Task? HandleNoCodeConfirm(EmailConfirmResponse response)
        {
            if (response.Status == true)
            {
                _track("email_linked_no_code");
                HandleConfirm(response);
                return null;
            }
            _serverTitle = response.Title;
            _serverMessage = response.Message;
            var type = response.TypeError;
            _track("email_confirm_fail_" + (type ?? (response.Result == 500 ? "500" : "unknown")));
            switch (type)
            {
                case "no_code":
                case "expired":
                case "wrong_code":
                case "code_blocked":
                    // The first refusal falls back to sending a real code; a second one in this
                    // flow shows a generic error that returns to the address.
                    if (_noCodeRefusedOnce)
                    {
                        _serverTitle = null;
                        _serverMessage = null;
                        ShowError(ServerError(null, null, EmailRetry.EditEmail));
                        return null;
                    }
                    _noCodeRefusedOnce = true;
                    // Passing the address as direct sends from the confirm step, where the field
                    // is not shown.
                    return SendCodeAsync(SentEmail);
                case "bad_email":
                    ShowBadEmail();
                    return null;
                case "not_sub":
                case "not_linked":
                case "change_limit":
                case "already_linked":
                    ShowError(ConditionError(type)!);
                    Emit(EmailEffect.RefreshMain);
                    return null;
                case "disabled":
                    ShowError(DisabledError());
                    Emit(EmailEffect.RefreshMain);
                    return null;
                default:
                    ShowError(ServerError(response.Title, response.Message, EmailRetry.EditEmail));
                    return null;
            }
        }

        /// <summary>Check the entered code once it is complete and still valid.</summary>
        public async Task ConfirmCodeAsync()
        {
            // Only a full code on the code screen is sent, and one at a time; a resubmit during
            // the auto-submit pause is refused here.
            if (Step is not EmailStep.EnterCode || CodeInput.Length != CodeLength || IsConfirming) return;
            // An expired code is not sent; the user stays on the code screen.
            if (IsCodeExpired(_nowMs())) return;
            // Address and code are captured before the await so later edits do not change this
            // request.
            var email = SentEmail;
            var code = CodeInput;
            IsConfirming = true;
            _serverTitle = null;
            _serverMessage = null;
            try
            {
                EmailApiResult<EmailConfirmResponse> result;
                try
                {
                    result = await _repo.ConfirmAsync(email, code, Purpose, false);
                }
                catch
                {
                    result = EmailApiResult<EmailConfirmResponse>.Network();
                }
                switch (result.Kind)
                {
                    case EmailApiResultKind.Success when result.Data != null:
                        HandleConfirm(result.Data);
                        return;
                    case EmailApiResultKind.HttpError:
                        _track("email_confirm_fail_http" + result.HttpCode.ToString(CultureInfo.InvariantCulture));
                        ShowError(HttpError(result.HttpCode, result.Message, result.RetryAfterSec, EmailRetry.BackToCode,
                            T("enter_code", "Ввести код")));
                        return;
                }
                _track("email_confirm_fail_network");
                ShowError(NetworkError(EmailRetry.BackToCode));
            }
            finally
            {
                IsConfirming = false;
            }
        }

        private void HandleConfirm(EmailConfirmResponse response)
        {
            if (response.Status == true)
            {
                CodeDeadlineMs = null;
                ResendAvailableAtMs = null;
                CodeInput = "";
                _lastStartAtMs = null;
                // Restoration keeps the confirmed address saved; linking and changing forget the
                // pending entry entirely.
                DropPendingCode(keepEmail: Purpose == EmailPurpose.Restore);
                Emit(EmailEffect.HideKeyboard);
                if (Purpose == EmailPurpose.Restore)
                {
                    // Entries that are null or have no id are dropped before counting.
                    var subs = (response.Subs ?? new List<EmailSub>())
                        .Where(s => s != null && !string.IsNullOrEmpty(s.SubId))
                        .ToList();
                    var token = response.RestoreToken;
                    _track("email_restore_subs_" + subs.Count.ToString(CultureInfo.InvariantCulture));
                    // Set even when subscriptions were found.
                    NoSubsEmail = SentEmail;
                    OtherEmailMasked = string.IsNullOrWhiteSpace(response.OtherEmailMasked) ? null : response.OtherEmailMasked;
                    if (OtherEmailMasked != null)
                    {
                        _track("email_restore_other_hint");
                    }
                    // With nothing to claim the token is not needed, so no subscriptions lead to
                    // NoSubs even without one.
                    if (subs.Count == 0)
                    {
                        Step = new EmailStep.NoSubs();
                        return;
                    }
                    // Subscriptions without a token cannot be claimed, so the user is sent back to
                    // get a new code.
                    if (string.IsNullOrEmpty(token))
                    {
                        ShowError(ServerError(response.Title, response.Message, EmailRetry.SendCode));
                        return;
                    }
                    _restoreToken = token;
                    var choose = new EmailStep.ChooseSub(subs);
                    // Kept so a failed claim can return to the same list.
                    _subsStep = choose;
                    Step = choose;
                    return;
                }
                if (Purpose == EmailPurpose.Change)
                {
                    _track("email_changed");
                    Emit(EmailEffect.RefreshMain);
                    Step = new EmailStep.Changed(SentEmail);
                    Emit(EmailEffect.HapticSuccess);
                    return;
                }
                _track("email_linked");
                Emit(EmailEffect.RefreshMain);
                Step = new EmailStep.Saved(SentEmail);
                Emit(EmailEffect.HapticSuccess);
                return;
            }

            _serverTitle = response.Title;
            _serverMessage = response.Message;
            var type = response.TypeError;
            _track("email_confirm_fail_" + (type ?? (response.Result == 500 ? "500" : "unknown")));
            switch (type)
            {
                case "wrong_code":
                    // A wrong code stays on the code screen with a hint, not the error screen, so
                    // the server texts are discarded. A missing attempts count becomes −1.
                    _serverTitle = null;
                    _serverMessage = null;
                    WrongCodeAttempts = response.AttemptsLeft ?? AttemptsUnknown;
                    ShowErrorFlash = true;
                    Emit(EmailEffect.HapticError);
                    // The flash is cleared after 500 ms in the background, so the red hint
                    // outlasts the next keypress.
                    RunInBackground(async () =>
                    {
                        await _delay(ErrorFlashMs);
                        ShowErrorFlash = false;
                    });
                    CodeInput = "";
                    Emit(EmailEffect.FocusCode);
                    return;
                case "link_limit":
                    // The limit ends the code, so code state and the saved code are cleared and no
                    // retry is offered.
                    CodeDeadlineMs = null;
                    ResendAvailableAtMs = null;
                    CodeInput = "";
                    WrongCodeAttempts = null;
                    DropPendingCode(keepEmail: true);
                    ShowError(ServerError(response.Title, response.Message, EmailRetry.None));
                    return;
                case "code_blocked":
                    // The resend time is kept here; the error counts down the block, e.g. no
                    // WaitMinutes gives now + 600 000.
                    CodeDeadlineMs = null;
                    CodeInput = "";
                    DropPendingCode(keepEmail: true);
                    ShowError(new EmailErrorInfo(T("err_blocked_title", "Код заблокирован"),
                        T("err_blocked_text", "Слишком много неверных попыток. После паузы получите новый код."),
                        EmailIcon.Lock, _nowMs() + (response.WaitMinutes ?? DefaultBlockMin) * 60_000L,
                        EmailRetry.SendCode, T("new_code", "Получить новый код")));
                    return;
                case "no_code":
                case "expired":
                    CodeDeadlineMs = null;
                    CodeInput = "";
                    DropPendingCode(keepEmail: true);
                    ShowError(new EmailErrorInfo(T("err_expired_title", "Код устарел"),
                        T("err_expired_text", "Получите новый код."),
                        EmailIcon.Expired, null, EmailRetry.SendCode, T("new_code", "Получить новый код")));
                    return;
                case "bad_email":
                    CodeDeadlineMs = null;
                    ResendAvailableAtMs = null;
                    CodeInput = "";
                    WrongCodeAttempts = null;
                    DropPendingCode(keepEmail: true);
                    ShowBadEmail();
                    return;
                case "not_linked":
                case "change_limit":
                case "not_sub":
                case "already_linked":
                    CodeDeadlineMs = null;
                    ResendAvailableAtMs = null;
                    CodeInput = "";
                    DropPendingCode(keepEmail: true);
                    ShowError(ConditionError(type)!);
                    Emit(EmailEffect.RefreshMain);
                    return;
                case "disabled":
                    ShowError(DisabledError());
                    Emit(EmailEffect.RefreshMain);
                    return;
                default:
                    ShowError(ServerError(response.Title, response.Message, EmailRetry.BackToCode));
                    return;
            }
        }

        /// <summary>Transfer the chosen subscription to this computer.</summary>
        public Task ClaimAsync(EmailSub sub)
        {
            var token = _restoreToken;
            var subId = sub?.SubId;
            // One claim at a time, and only with a token, a subscription id and a movable
            // subscription.
            if (ClaimingSubId != null || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(subId) || !sub!.CanMove)
            {
                return Task.CompletedTask;
            }
            // Set before the first await, so a second tap during the request is refused by the
            // check above.
            ClaimingSubId = subId;
            _serverTitle = null;
            _serverMessage = null;
            return ClaimCoreAsync(token, subId, sub);
        }

        private async Task ClaimCoreAsync(string token, string subId, EmailSub sub)
        {
            try
            {
                EmailApiResult<EmailClaimResponse> result;
                try
                {
                    result = await _repo.ClaimAsync(token, subId);
                }
                catch
                {
                    result = EmailApiResult<EmailClaimResponse>.Network();
                }
                switch (result.Kind)
                {
                    case EmailApiResultKind.Success when result.Data != null:
                        HandleClaim(result.Data, sub);
                        return;
                    case EmailApiResultKind.HttpError:
                        // The main screen refreshes even after transport failures, since the
                        // outcome of the transfer is then unknown.
                        Emit(EmailEffect.RefreshMain);
                        _track("email_claim_fail_http" + result.HttpCode.ToString(CultureInfo.InvariantCulture));
                        ShowError(HttpError(result.HttpCode, result.Message, result.RetryAfterSec, EmailRetry.BackToSubs, RetryText));
                        return;
                }
                Emit(EmailEffect.RefreshMain);
                _track("email_claim_fail_network");
                ShowError(NetworkError(EmailRetry.BackToSubs));
            }
            finally
            {
                ClaimingSubId = null;
            }
        }

        private void HandleClaim(EmailClaimResponse response, EmailSub sub)
        {
            if (response.Status == true)
            {
                // The token is cleared on success, so a second claim is refused by ClaimAsync.
                _restoreToken = null;
                _track("email_claim_done");
                // Set only when the server reports that the account email was changed.
                ClaimedEmail = response.EmailChanged == true ? SentEmail : null;
                Emit(EmailEffect.RefreshMain);
                // The server date wins; the date from the list is the fallback.
                Step = new EmailStep.Claimed(EmailDates.FormatDateLong(response.DateSub ?? sub.DateSub));
                Emit(EmailEffect.HapticSuccess);
                return;
            }

            _serverTitle = response.Title;
            _serverMessage = response.Message;
            var type = response.TypeError;
            _track("email_claim_fail_" + (type ?? (response.Result == 500 ? "500" : "unknown")));
            // These two refusals refresh the main screen as well as showing the error.
            if (type == "have_sub" || type == "expired")
            {
                Emit(EmailEffect.RefreshMain);
            }
            switch (type)
            {
                case "have_sub":
                    ShowError(new EmailErrorInfo(T("err_have_sub_title", "Здесь уже есть подписка"),
                        T("err_have_sub_text", "Восстановить вторую можно, когда эта закончится."),
                        EmailIcon.Seal, null, EmailRetry.None));
                    return;
                case "not_found":
                    ShowError(new EmailErrorInfo(T("err_not_found_title", "Подписка не найдена"),
                        T("err_not_found_text", "Не получилось найти эту подписку. Подтвердите почту ещё раз."),
                        EmailIcon.Search, null, EmailRetry.SendCode, T("email_button", "Получить код")));
                    return;
                case "expired":
                    ShowError(new EmailErrorInfo(T("err_token_title", "Время вышло"),
                        T("err_token_text", "Подтверждение почты действует 10 минут. Получите новый код."),
                        EmailIcon.Expired, null, EmailRetry.SendCode, T("email_button", "Получить код")));
                    return;
                case "not_sub":
                    ShowError(new EmailErrorInfo(T("err_sub_ended_title", "Подписка закончилась"),
                        T("err_sub_ended_text", "Эту подписку уже нельзя восстановить — её можно продлить."),
                        EmailIcon.Expired, null, EmailRetry.BackToSubs, T("back_to_list", "К списку подписок")));
                    return;
                case "restore_limit":
                    ShowError(new EmailErrorInfo("Недавно восстанавливали",
                        "По этой почте недавно восстанавливали подписку. Попробуйте позже.",
                        EmailIcon.Clock, null, EmailRetry.BackToSubs, T("back_to_list", "К списку подписок")));
                    return;
                case "busy":
                    ShowError(new EmailErrorInfo(T("err_busy_title", "Попробуйте чуть позже"),
                        T("err_busy_text", "Сейчас восстановить подписку не получается. Попробуйте чуть позже."),
                        EmailIcon.Clock, null, EmailRetry.BackToSubs, "Повторить", true));
                    return;
                case "support":
                    ShowError(new EmailErrorInfo("Нужна помощь поддержки",
                        "Восстановить эту подписку можно только через поддержку — напишите нам.",
                        EmailIcon.User, null, EmailRetry.None, "Попробовать снова", true));
                    return;
                case "other_platform":
                    ShowError(new EmailErrorInfo("Перенос недоступен",
                        "Подписку можно перенести только между компьютерами с Windows.",
                        EmailIcon.Warning, null, EmailRetry.None));
                    return;
                case "disabled":
                    ShowError(DisabledError());
                    Emit(EmailEffect.RefreshMain);
                    return;
                default:
                    ShowError(ServerError(response.Title, response.Message, EmailRetry.BackToSubs));
                    return;
            }
        }
    }
}
