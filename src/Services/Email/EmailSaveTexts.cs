/*
 * Supplies the user-visible strings for the email binding, code entry, subscription restore,
 * promo, email change and settings screens. Each lookup starts from the built-in Russian table in
 * Defaults, then passes the key and that default to EmailTextOverrides.Get, and whatever that
 * returns becomes the text, so a server overlay only has to carry the keys it changes. Every
 * property is a thin wrapper over Get that runs on each read, so this class caches nothing and
 * each access goes back through the override lookup. Keys whose text contains {email} must go
 * through WithEmail. Texts that end in a space are prefixes, and the caller appends a value to
 * them.
 */
using System;
using System.Collections.Generic;

namespace TalriRia.Services.Email;

/// <summary>
/// Единый источник всех тексов модалок привязки почты. Намеренно не имеет
/// зависимостей от UI: одна и та же раскладка используется как во время привязки
/// после оплаты, так и позже — в настройках профиля. Это же значит, что текст можно
/// перенастроить с сервера (см. EmailTextOverrides) без перекомпиляции приложения.
/// </summary>
public static class EmailSaveTexts
{
    /// <summary>
    /// Сколько ждать на шаге ввода кода, прежде чем показать подсказку
    /// «не пришло? проверьте спам».
    /// </summary>
    public const long SpamTipAfterMs = 20_000;

    /// <summary>
    /// Значения по умолчанию на русском. На сервере хранится только overlay с
    /// переопределениями — то, что здесь не переопределено, так и останется здесь.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["email_title"]           = "Привяжите почту",
        ["email_subtitle"]        = "По ней вы восстановите подписку на другом компьютере с Windows. Пароль не нужен.",
        ["email_placeholder"]     = "name@mail.ru",
        ["email_button"]          = "Получить код",
        ["email_sending"]         = "Отправляем…",
        ["meant"]                 = "Возможно, вы имели в виду ",
        ["email_hint"]            = "Пришлём на неё код подтверждения",
        ["after_pay_subtitle"]    = "Подписка активна. Привяжите почту — по ней вы восстановите подписку на другом компьютере с Windows.",
        ["code_title"]            = "Код из письма",
        ["sent_to"]               = "Отправили на ",
        ["change"]                = "Изменить",
        ["checking"]              = "Проверяем…",
        ["expired"]               = "Код устарел — получите новый",
        ["wrong"]                 = "Неверный код",
        ["wrong_left"]            = "Неверный код. Осталось попыток: ",
        ["resend"]                = "Отправить ещё раз",
        ["resend_in"]             = "Отправить ещё раз через ",
        ["resending"]             = "Отправляем…",
        ["spam_tip"]              = "Не пришло? Проверьте папку «Спам»",
        ["confirm_title"]         = "Это ваша почта?",
        ["confirm_text"]          = "По ней вы восстановите подписку на другом компьютере с Windows. Проверьте, что в адресе нет ошибок.",
        ["confirm_yes"]           = "Да, привязать",
        ["confirm_edit"]          = "Изменить",
        ["saved_title"]           = "Почта привязана",
        ["saved_text"]            = "Подписку можно восстановить на другом компьютере с Windows по почте ",
        ["done"]                  = "Готово",
        ["close"]                 = "Закрыть",
        ["restore_title"]         = "Восстановить подписку",
        ["restore_subtitle"]      = "Введите почту, к которой привязана подписка на Windows",
        ["restore_by_id_prefix"]  = "Не привязывали почту? ",
        ["restore_by_id"]         = "По ID устройства",
        ["restore_linked_subtitle"]= "Отправим код на {email}",
        ["restore_linked_button"] = "Получить код",
        ["no_subs_at"]            = "На {email} подписок нет. Возможно, подписка привязана к другой почте.",
        ["other_found"]           = "Подписка есть на вашей почте {email} — введите её, чтобы получить код.",
        ["restored_email"]        = "Почта этого компьютера теперь {email}.",
        ["restore_hint"]          = "Почту привязывают в Профиле прежнего компьютера",
        ["subs_title"]            = "Ваши подписки",
        ["subs_subtitle"]         = "Под почтой ",
        ["move_here"]             = "Восстановить здесь",
        ["moving"]                = "Восстанавливаем…",
        ["sub_until"]             = "до ",
        ["sub_ended"]             = "закончилась ",
        ["sub_here"]              = "уже на этом компьютере",
        ["sub_later"]             = "восстановление с других платформ появится позже",
        ["no_subs_title"]         = "Подписок не нашли",
        ["no_subs_text"]          = "Под этой почтой нет подписок. Проверьте адрес — возможно, привязана другая почта.",
        ["other_email"]           = "Другая почта",
        ["restore_autopay_note"]  = "Автопродление выключится и включится при следующей оплате.",
        ["restored_title"]        = "Подписка восстановлена",
        ["restored_until"]        = "Действует до ",
        ["restored_old"]          = "На прежнем компьютере она отключена.",
        ["to_home"]               = "На главную",
        ["promo_title"]           = "Уже есть подписка?",
        ["promo_subtitle"]        = "Подписка с другого компьютера с Windows переедет сюда по почте — платить заново не нужно",
        ["promo_step1_title"]     = "Введите почту",
        ["promo_step1_text"]      = "К которой привязана подписка",
        ["promo_step2_title"]     = "Введите код из письма",
        ["promo_step2_text"]      = "Пришлём его на эту почту",
        ["promo_step3_title"]     = "Выберите подписку",
        ["promo_step3_text"]      = "Она переедет на этот компьютер",
        ["promo_later"]           = "Не сейчас",
        ["home_restore_prefix"]   = "Уже есть подписка? ",
        ["home_restore_link"]     = "Восстановить по почте",
        ["change_title"]          = "Новая почта",
        ["change_subtitle"]       = "Она заменит прежнюю почту этого компьютера",
        ["changed_title"]         = "Почта изменена",
        ["changed_text"]          = "Теперь подписка привязана к ",
        ["change_soon"]           = "Сменить почту пока нельзя — эта возможность появится позже",
        ["wait"]                  = "Можно повторить через ",
        ["row_title"]             = "Привяжите почту",
        ["row_subtitle"]          = "Чтобы восстановить подписку на другом компьютере с Windows",
        ["row_wait_title"]        = "Введите код из письма",
        ["row_wait_subtitle"]     = "Осталось подтвердить почту",
        ["settings_title"]        = "Почта",
        ["settings_subtitle"]     = "Привязать",
        ["settings_linked_title"] = "Почта",
        ["support_button"]        = "Написать в поддержку",
    };

    /// <summary>
    /// Текст по ключу: серверное переопределение, иначе значение по умолчанию.
    /// </summary>
    public static string Get(string key)
    {
        // Defaults compares keys with StringComparer.Ordinal, so lookups are case-sensitive:
        // "Email_Title" misses "email_title". A missing key does not throw; it sends an empty
        // string onward as the fallback, so a mistyped key shows up as blank text rather than an
        // error.
        string fallback = Defaults.TryGetValue(key, out string? value) ? value : "";
        // The default is resolved before the override call, so the override layer always receives
        // a concrete fallback string, and its result is returned unchanged.
        return EmailTextOverrides.Get(key, fallback);
    }

    /// <summary>
    /// Replaces every ordinal, case-sensitive occurrence of the literal token "{email}". A null
    /// email becomes an empty string, and a template without the token comes back unchanged. A null
    /// template throws, because Replace is called on it directly.
    /// </summary>
    public static string WithEmail(string template, string email)
        => template.Replace("{email}", email ?? "", StringComparison.Ordinal);

    // Удобные свойства — чтобы ViewModel читала яснее.
    public static string EmailTitle => Get("email_title");
    public static string EmailSubtitle => Get("email_subtitle");
    public static string EmailPlaceholder => Get("email_placeholder");
    public static string EmailButton => Get("email_button");
    public static string EmailSending => Get("email_sending");
    /// <summary>
    /// Ends with a trailing space, so the suggested corrected address is appended right after
    /// "Возможно, вы имели в виду ".
    /// </summary>
    public static string Meant => Get("meant");
    public static string EmailHint => Get("email_hint");

    /// <summary>
    /// Used in place of EmailSubtitle when binding follows a payment; its default text opens by
    /// saying the subscription is already active.
    /// </summary>
    public static string AfterPaySubtitle => Get("after_pay_subtitle");

    /// <summary>
    /// Strings for the step where the user types the code from the email.
    /// </summary>
    public static string CodeTitle => Get("code_title");
    public static string SentTo => Get("sent_to");
    public static string Change => Get("change");
    public static string Checking => Get("checking");
    public static string Expired => Get("expired");
    public static string Wrong => Get("wrong");
    /// <summary>
    /// Ends with ": ", so the caller appends the number of attempts left; for example, 2 yields
    /// "Неверный код. Осталось попыток: 2".
    /// </summary>
    public static string WrongLeft => Get("wrong_left");
    public static string Resend => Get("resend");
    /// <summary>
    /// A prefix ending in "через "; the remaining countdown is appended by the caller before
    /// resending is allowed again.
    /// </summary>
    public static string ResendIn => Get("resend_in");
    public static string Resending => Get("resending");
    /// <summary>
    /// Displayed only after SpamTipAfterMs has passed on the code step; 20_000 ms is 20 seconds.
    /// </summary>
    public static string SpamTip => Get("spam_tip");

    /// <summary>
    /// Strings for the confirmation dialog, where the user checks the typed address for mistakes
    /// before binding it.
    /// </summary>
    public static string ConfirmTitle => Get("confirm_title");
    public static string ConfirmText => Get("confirm_text");
    public static string ConfirmYes => Get("confirm_yes");
    public static string ConfirmEdit => Get("confirm_edit");

    public static string SavedTitle => Get("saved_title");
    /// <summary>
    /// Unlike the restore texts below, this one is a plain prefix and not a {email} template, so
    /// the address is appended after "по почте ".
    /// </summary>
    public static string SavedText => Get("saved_text");
    public static string Done => Get("done");
    public static string Close => Get("close");

    /// <summary>
    /// Strings for the entry screen of restoring by email, with a link to fall back to restoring by
    /// device ID.
    /// </summary>
    public static string RestoreTitle => Get("restore_title");
    public static string RestoreSubtitle => Get("restore_subtitle");
    public static string RestoreByIdPrefix => Get("restore_by_id_prefix");
    public static string RestoreById => Get("restore_by_id");

    /// <summary>
    /// This group holds most of the {email} templates: RestoreLinkedSubtitle, NoSubsAt, OtherFound
    /// and RestoredEmail. Without WithEmail, the raw token would reach the screen.
    /// </summary>
    public static string RestoreLinkedSubtitle => Get("restore_linked_subtitle");
    public static string RestoreLinkedButton => Get("restore_linked_button");
    public static string NoSubsAt => Get("no_subs_at");
    public static string OtherFound => Get("other_found");
    public static string RestoredEmail => Get("restored_email");
    public static string RestoreHint => Get("restore_hint");

    /// <summary>
    /// Strings for the list of subscriptions found under an address; SubsSubtitle is a prefix that
    /// the address follows.
    /// </summary>
    public static string SubsTitle => Get("subs_title");
    public static string SubsSubtitle => Get("subs_subtitle");
    public static string MoveHere => Get("move_here");
    public static string Moving => Get("moving");
    /// <summary>
    /// SubUntil ("до ") and SubEnded ("закончилась ") are prefixes for an end date that the caller
    /// appends.
    /// </summary>
    public static string SubUntil => Get("sub_until");
    public static string SubEnded => Get("sub_ended");
    public static string SubHere => Get("sub_here");
    public static string SubLater => Get("sub_later");
    public static string NoSubsTitle => Get("no_subs_title");
    public static string NoSubsText => Get("no_subs_text");
    public static string OtherEmail => Get("other_email");

    /// <summary>
    /// Strings for the result screen after a subscription has moved to this computer.
    /// </summary>
    public static string RestoreAutopayNote => Get("restore_autopay_note");
    public static string RestoredTitle => Get("restored_title");
    /// <summary>
    /// A prefix followed by the new expiry date of the restored subscription.
    /// </summary>
    public static string RestoredUntil => Get("restored_until");
    public static string RestoredOld => Get("restored_old");
    public static string ToHome => Get("to_home");

    /// <summary>
    /// The promo shows three numbered steps, each with a title and a text: enter the email, enter
    /// the code, choose the subscription.
    /// </summary>
    public static string PromoTitle => Get("promo_title");
    public static string PromoSubtitle => Get("promo_subtitle");
    public static string PromoStep1Title => Get("promo_step1_title");
    public static string PromoStep1Text => Get("promo_step1_text");
    public static string PromoStep2Title => Get("promo_step2_title");
    public static string PromoStep2Text => Get("promo_step2_text");
    public static string PromoStep3Title => Get("promo_step3_title");
    public static string PromoStep3Text => Get("promo_step3_text");
    public static string PromoLater => Get("promo_later");

    /// <summary>
    /// HomeRestorePrefix and HomeRestoreLink are meant to sit side by side; the prefix ends in a
    /// space so the link text follows directly.
    /// </summary>
    public static string HomeRestorePrefix => Get("home_restore_prefix");
    public static string HomeRestoreLink => Get("home_restore_link");

    /// <summary>
    /// Strings for replacing the bound address. ChangeSoon carries the default text saying that
    /// changing it is not yet possible.
    /// </summary>
    public static string ChangeTitle => Get("change_title");
    public static string ChangeSubtitle => Get("change_subtitle");
    public static string ChangedTitle => Get("changed_title");
    public static string ChangedText => Get("changed_text");
    public static string ChangeSoon => Get("change_soon");
    /// <summary>
    /// A prefix ending in "через "; the caller appends the remaining wait time.
    /// </summary>
    public static string Wait => Get("wait");

    /// <summary>
    /// Strings for a row that prompts binding; the "wait" pair covers the state where a code was
    /// sent but not yet confirmed.
    /// </summary>
    public static string RowTitle => Get("row_title");
    public static string RowSubtitle => Get("row_subtitle");
    public static string RowWaitTitle => Get("row_wait_title");
    public static string RowWaitSubtitle => Get("row_wait_subtitle");

    public static string SettingsTitle => Get("settings_title");
    public static string SettingsSubtitle => Get("settings_subtitle");
    /// <summary>
    /// Defaults to the same "Почта" as SettingsTitle, but as a separate key the overlay can give
    /// the linked and unlinked states different titles.
    /// </summary>
    public static string SettingsLinkedTitle => Get("settings_linked_title");
    /// <summary>
    /// The last key in Defaults; a new text needs an entry there and, if wanted, a property here,
    /// or Get falls back to an empty string.
    /// </summary>
    public static string SupportButton => Get("support_button");
}
