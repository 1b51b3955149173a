using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalriRia.Services.Email
{
    /// <summary>
    /// Примерочная почты для разработки. Эмулирует шлюз по имени ящика: тот же почтовый
    /// ящик даёт тот же результат — можно проходить любую ветку по шагам. Ящик, на который
    /// выслан код, и счётчик неверных попыток лежат в EmailLinkDemoStore.
    ///
    /// Отказы старта по имени ящика: «limit» — тормоз на 45 сек; «tomorrow» — «попробуйте
    /// завтра»; «nosub» — без подписки; «unlinked» — почта не привязана; «already» — компьютер
    /// уже на другой почте; «recent» — смена через 9 ч; «off» — выключено; «long» — адрес
    /// длинный; «crash» — письмо не отправлено; «h429» — тормоз по HTTP 429; «offline» —
    /// нет связи. Ошибки восстановления: «unknown» — подписки нет; «peer» — подписка на
    /// другой почте; «toomany» — дневной лимит. «gmal.com» — опечатка, шлюз возвращает
    /// исправленный адрес. «shared» — шестизначный код.
    /// При подтверждении: «taken» — почта занята (без кода); «many» — много устройств;
    /// «gone» — подписка закончилась; при восстановлении «one» — одна подписка,
    /// «empty» — ни одной, «kin» — ни одной, но есть подписка на другой почте.
    /// </summary>
    public sealed class DemoEmailLinkRepository : IEmailLinkRepository
    {
        /// <summary>
        /// Defaults give a 600 ms pause, a no-op link callback and the shared store. Passing a
        /// store or a delay function lets tests isolate the code state and skip real waiting.
        /// </summary>
        public DemoEmailLinkRepository(
            int delayMs = 600, string? deviceEmail = null, bool noCode = false,
            Action<string>? onLinked = null, EmailLinkDemoStore? store = null,
            Func<int, Task>? delay = null)
        {
            _delayMs = delayMs;
            _deviceEmail = deviceEmail;
            NoCode = noCode;
            _onLinked = onLinked ?? (_ => { });
            _store = store ?? EmailLinkDemoStore.Shared;
            _delay = delay ?? Task.Delay;
        }

        /// <summary>Режим «без кода» — как у живого шлюза: старт сразу успешен, привязку
        /// подтверждают без ввода кода.</summary>
        public bool NoCode { get; set; }
        private readonly int _delayMs;
        private readonly string? _deviceEmail;
        private readonly Action<string> _onLinked;
        private readonly EmailLinkDemoStore _store;
        private readonly Func<int, Task> _delay;

        /// <summary>Сколько раз старт дошёл до отправки письма.</summary>
        public int Starts { get; set; }

        /// <summary>
        /// Any code made only of zeros fails the check in ConfirmAsync, so this value always counts
        /// as a wrong attempt.
        /// </summary>
        public const string WrongCode = "0000";
        /// <summary>
        /// Wrong codes 1 to 4 report 4 to 1 attempts left. The fifth clears the sent code and
        /// answers code_blocked.
        /// </summary>
        public const int MaxAttempts = 5;
        /// <summary>
        /// Counts every no-code confirm call, including refused ones.
        /// </summary>
        public int NoCodeConfirms { get; set; }

        /// <summary>Маска адреса: первая буква, «***» и домен.</summary>
        public static string MaskEmail(string email)
        {
            var at = email.IndexOf('@');
            return at > 0 ? email[0] + "***" + email[at..] : email;
        }

        // Подписки, которые предлагаются при восстановлении.
        public static readonly EmailSub SubWindows = new()
        {
            SubId = "demo-windows", Platform = "windows", Title = "Windows",
            DateSub = "24-12-2026", Active = true, Current = false, Movable = true,
        };

        public static readonly EmailSub SubCooldown = new()
        {
            SubId = "demo-wait", Platform = "windows", Title = "Windows",
            DateSub = "03-01-2027", Active = true, Current = false, Movable = false,
            Note = "восстановить можно через 9 ч",
        };

        public static readonly EmailSub SubEnded = new()
        {
            SubId = "demo-old", Platform = "windows", Title = "Windows",
            DateSub = "01-11-2026", Active = false, Current = false, Movable = false,
        };

        public const string OtherEmail = "other@mail.example";
        public const string Token = "demo-restore-token";
        /// <summary>
        /// Set by a successful restore confirm and read by ClaimAsync. Unlike the sent code, these
        /// live in this instance, not in the store.
        /// </summary>
        private string? _restoreEmail;
        private IReadOnlyList<EmailSub> _restoreSubs = Array.Empty<EmailSub>();

        private static string LocalPart(string email)
        {
            var at = email.IndexOf('@');
            return (at < 0 ? email : email[..at]).ToLowerInvariant();
        }

        /// <summary>
        /// Empty when there is no '@'.
        /// </summary>
        private static string Domain(string email)
        {
            var at = email.IndexOf('@');
            return at >= 0 ? email[(at + 1)..].ToLowerInvariant() : "";
        }

        // Длина кода: 5 цифр при восстановлении, 6 для ящика «shared», иначе 4.
        public static int CodeLengthFor(string email, EmailPurpose purpose)
            => purpose == EmailPurpose.Restore ? 5 : LocalPart(email) == "shared" ? 6 : 4;

        /// <summary>Отказ старта: Status = false, тип ошибки и тексты для окна.</summary>
        private static EmailApiResult<EmailStartResponse> StartRefusal(
            string typeError, string? title = null, string? message = null, int? waitSec = null)
            => EmailApiResult<EmailStartResponse>.Success(new EmailStartResponse
            {
                Status = false, TypeError = typeError, Title = title, Message = message,
                WaitSec = waitSec,
            });

        /// <summary>
        /// A zero or negative delay skips the delay function entirely.
        /// </summary>
        private Task Pause() => _delayMs > 0 ? _delay(_delayMs) : Task.CompletedTask;

        public async Task<EmailApiResult<EmailStartResponse>> StartAsync(string email, EmailPurpose purpose)
        {
            // Задержка как у настоящего запроса.
            await Pause();

            // Validation runs first, so an invalid address never reaches the mailbox cases and
            // never counts in Starts.
            if (!EmailAddressRules.IsEmailValid(email))
                return StartRefusal("bad_email", "Неверный адрес", "Проверьте адрес почты");

            // These cases apply to both purposes and return before Starts is counted.
            switch (LocalPart(email))
            {
                case "limit":
                    return StartRefusal("rate_limit", "Слишком часто", "Повторить можно через 45 сек.", 45);
                case "tomorrow":
                    return StartRefusal("rate_limit", "Слишком много писем", "Попробуйте завтра");
                case "nosub":
                    return StartRefusal("not_sub", "Нет подписки",
                        "Привязать почту можно, пока действует подписка.");
                case "unlinked":
                    return StartRefusal("not_linked", "Почта не привязана", "Сначала привяжите почту.");
                case "already":
                    return StartRefusal("already_linked", "Почта уже привязана",
                        "К этому компьютеру уже привязана другая почта.");
                case "recent":
                    return StartRefusal("change_limit", "Почту недавно меняли", "Сменить почту можно через 9 ч.");
                case "off":
                    return StartRefusal("disabled");
                case "long":
                    return StartRefusal("bad_email", "Слишком длинный адрес", "Укажите почту покороче.");
                case "crash":
                    // Ответ 200 с result = 500 в теле.
                    return EmailApiResult<EmailStartResponse>.Success(new EmailStartResponse
                    {
                        Result = 500, Title = "Письмо не отправилось",
                        Message = "Попробуйте ещё раз через минуту.",
                    });
                // Тормоз по HTTP 429, повтор через 30 сек.
                case "h429":
                    // Unlike the refusals above, this is an HTTP-level error with a 30 second
                    // wait, not a 200 body.
                    return EmailApiResult<EmailStartResponse>.HttpError(
                        429, "Слишком много запросов. Подождите немного.", 30);

                case "offline":
                    return EmailApiResult<EmailStartResponse>.Network();
            }

            // Отказы, которые бывают только при восстановлении.
            if (purpose == EmailPurpose.Restore)
                switch (LocalPart(email))
                {
                    case "unknown":
                        return StartRefusal("unknown_email", "Почта не найдена",
                            "К этой почте не привязана ни одна подписка. Проверьте адрес или укажите другую почту.");
                    case "peer":
                        return StartRefusal("peer_sub", "Подписка на другой почте",
                            "Под этой почтой подписки нет. Укажите почту, к которой она привязана.");
                    case "toomany":
                        return StartRefusal("unknown_limit", "Слишком много попыток",
                            "Сегодня почту проверяли слишком много раз. Попробуйте завтра.");
                }

            // Reached only after every refusal, so Starts counts starts that send a code or
            // succeed without one.
            Starts++;

            // Опечатка в домене gmail.com: шлюз возвращает исправленный адрес.
            var corrected = email.EndsWith("@gmal.com", StringComparison.OrdinalIgnoreCase)
                ? email[..^"@gmal.com".Length] + "@gmail.com"
                : null;
            // Без кода: старт сразу успешен, клиент переходит к подтверждению без кода.
            // Только при привязке.
            if (NoCode && purpose == EmailPurpose.Link)
                return EmailApiResult<EmailStartResponse>.Success(new EmailStartResponse
                    { Status = true, NoCode = true, Email = corrected });

            // Запоминаем ящик, на который выслан код, и сбрасываем счётчик неверных попыток.
            var codeEmail = corrected ?? email;
            _store.CodeEmail = codeEmail;
            _store.WrongAttempts = 0;

            // На gmail письма приходят с задержкой — показываем подсказку.
            var domain = Domain(codeEmail);
            // Checked on the corrected domain, so a gmal.com typo also gets the hint. ExpiresMin
            // 180 matches the three hours in the text.
            var slow = domain is "gmail.com" or "googlemail.com";

            return EmailApiResult<EmailStartResponse>.Success(new EmailStartResponse
            {
                Status = true, ExpiresMin = 180, ResendSec = 60,
                CodeLength = CodeLengthFor(codeEmail, purpose),
                Email = corrected,
                SlowHint = slow
                    ? $"Письма на {domain} сейчас приходят с задержкой, иногда до часа. "
                      + "Код действует 3 часа — окно можно закрыть и открыть снова, когда письмо придёт."
                    : null,
            });
        }

        private static EmailApiResult<EmailConfirmResponse> ConfirmRefusal(
            string typeError, string? title = null, string? message = null)
            => EmailApiResult<EmailConfirmResponse>.Success(new EmailConfirmResponse
                { Status = false, TypeError = typeError, Title = title, Message = message });

        public async Task<EmailApiResult<EmailConfirmResponse>> ConfirmAsync(
            string email, string code, EmailPurpose purpose, bool noCode = false)
        {
            await Pause();

            // Подтверждение без кода проходит, только пока включён режим без кода и идёт привязка.
            if (noCode)
            {
                // Counted before any check.
                NoCodeConfirms++;
                if (NoCode && purpose == EmailPurpose.Link)
                {
                    if (LocalPart(email) == "taken")
                        return ConfirmRefusal("already_linked", "Почта уже привязана",
                            "К этому компьютеру уже привязана другая почта.");
                    _onLinked(email);
                    return EmailApiResult<EmailConfirmResponse>.Success(
                        new EmailConfirmResponse { Status = true, EmailMasked = email });
                }
                // Reached when noCode is asked while the mode is off or during restore. The
                // sent-code check below is never reached on this path.
                return ConfirmRefusal("no_code");
            }

            // Код проверяется только для ящика, на который он был выслан.
            if (_store.CodeEmail != email)
                return ConfirmRefusal("no_code");

            // The comparison above is exact and case-sensitive. Length depends on the same address
            // and purpose as at start: 4 digits for linking, 6 for "shared", 5 for restore.
            var codeValid = code.Length == CodeLengthFor(email, purpose)
                && code.All(c => c is >= '0' and <= '9')
                && code.Any(c => c != '0');
            if (!codeValid)
            {
                _store.WrongAttempts++;
                // After blocking, further confirms answer no_code until a new start. A new
                // StartAsync resets the counter, so the ten minutes are only reported.
                if (_store.WrongAttempts >= MaxAttempts)
                {
                    _store.CodeEmail = null;
                    _store.WrongAttempts = 0;
                    return EmailApiResult<EmailConfirmResponse>.Success(new EmailConfirmResponse
                        { Status = false, TypeError = "code_blocked", WaitMinutes = 10 });
                }
                return EmailApiResult<EmailConfirmResponse>.Success(new EmailConfirmResponse
                    { Status = false, TypeError = "wrong_code", AttemptsLeft = MaxAttempts - _store.WrongAttempts });
            }

            // The code is spent before the refusals below, so "many" or "gone" need a new start to
            // try again.
            _store.CodeEmail = null;
            _store.WrongAttempts = 0;

            if (purpose == EmailPurpose.Link && LocalPart(email) == "many")
                return ConfirmRefusal("link_limit", "Слишком много устройств",
                    "Подписку с этой почты можно вернуть в Профиле: «Восстановить подписку».");

            // Восстановление: предлагаем выбрать подписку. «empty» и «kin» — ни одной,
            // «one» — одна, остальные ящики — три.
            if (purpose == EmailPurpose.Restore)
            {
                // A later restore confirm overwrites both, so ClaimAsync always sees the latest
                // list.
                _restoreEmail = email;
                _restoreSubs = LocalPart(email) switch
                {
                    "empty" or "kin" => Array.Empty<EmailSub>(),
                    "one" => new[] { SubWindows },
                    _ => new[] { SubWindows, SubCooldown, SubEnded },
                };
                // «kin» — подписка есть на другой почте: отдаём её маску.
                var otherEmailMasked = LocalPart(email) == "kin" ? MaskEmail(OtherEmail) : null;
                // ToList hands out a new list, not the stored array.
                return EmailApiResult<EmailConfirmResponse>.Success(new EmailConfirmResponse
                {
                    Status = true, EmailMasked = email, RestoreToken = Token,
                    Subs = _restoreSubs.ToList(), OtherEmailMasked = otherEmailMasked,
                });
            }

            // Checked only after a correct code, matching a subscription that ended while the code
            // was typed.
            if (LocalPart(email) == "gone")
                return ConfirmRefusal("not_sub", "Нет подписки",
                    "Подписка закончилась, пока вы вводили код.");
            // The link callback runs only on success paths, never on a refusal.
            _onLinked(email);
            return EmailApiResult<EmailConfirmResponse>.Success(new EmailConfirmResponse { Status = true, EmailMasked = email });
        }

        private static EmailApiResult<EmailClaimResponse> ClaimRefusal(
            string typeError, string? title = null, string? message = null)
            => EmailApiResult<EmailClaimResponse>.Success(new EmailClaimResponse
                { Status = false, TypeError = typeError, Title = title, Message = message });

        public async Task<EmailApiResult<EmailClaimResponse>> ClaimAsync(string restoreToken, string subId)
        {
            await Pause();
            var email = _restoreEmail;
            // Fails both for a foreign token and when no restore confirm succeeded on this
            // instance.
            if (restoreToken != Token || email is null)
                return ClaimRefusal("expired", "Время вышло", "Подтвердите почту ещё раз.");

            // Only subscriptions offered by the last restore confirm can be claimed. An unknown id
            // gets not_found without texts.
            var sub = _restoreSubs.FirstOrDefault(s => s.SubId == subId);
            if (sub is null)
                return ClaimRefusal("not_found");
            // Checked before the mailbox cases below, so those cases are reached only for a
            // claimable subscription.
            if (!sub.CanMove)
                return ClaimRefusal("not_sub", "Подписка закончилась",
                    "Эту подписку уже нельзя восстановить.");

            switch (LocalPart(email))
            {
                case "have":
                    return ClaimRefusal("have_sub", "Подписка уже есть",
                        "На этом компьютере уже есть подписка.");
                case "busy":
                    return ClaimRefusal("busy", "Оплата ещё не завершена",
                        "На прежнем компьютере не оплачен счёт. Повторите через 15 мин.");
                case "support":
                    return ClaimRefusal("support", "Нужна помощь поддержки",
                        "На прежнем компьютере включено автопродление картой. Напишите в поддержку — поможем перенести.");
                case "platform":
                    return ClaimRefusal("other_platform", "Перенос недоступен",
                        "Подписку можно перенести только между компьютерами с Windows.");
                case "again":
                    return ClaimRefusal("restore_limit", "Недавно восстанавливали",
                        "Восстановить подписку снова можно через 9 ч.");
                case "lost":
                    return ClaimRefusal("not_found", "Подписка не найдена",
                        "Её уже забрали или отвязали от почты.");
                // Окно выбора истекло.
                case "late":
                    return ClaimRefusal("expired", "Время вышло",
                        "Подтвердите почту ещё раз.");
            }

            // The callback runs before comparing addresses. With no device email known,
            // EmailChanged stays false.
            _onLinked(email);
            // Почта сменилась, если у компьютера уже была другая.
            var emailChanged = _deviceEmail is not null && _deviceEmail != email;

            return EmailApiResult<EmailClaimResponse>.Success(new EmailClaimResponse
            {
                Status = true, DateSub = sub.DateSub, EmailMasked = email, EmailChanged = emailChanged,
            });
        }
    }
}
