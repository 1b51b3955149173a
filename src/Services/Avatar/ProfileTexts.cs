/*
 * Supplies the profile panel strings. Each one is read through EmailTextOverrides.Get under its
 * own key, with a built-in Russian default as fallback. The date formatters then fill the {date},
 * {days} and {left} placeholders with plain string replacement.
 */
namespace TalriRia.Services.Avatar;

using TalriRia.Services.Email;

public static class ProfileTexts
{
    /// Заголовок экрана; не переопределяется.
    public const string Title = "Профиль";

    /// <summary>
    /// Looked up again on every property access.
    /// </summary>
    static string T(string key, string fallback) => EmailTextOverrides.Get(key, fallback);

    public static string SaveTitle => T("profile_save_title", "Сохраните подписку");
    public static string SaveSubtitle => T("profile_save_subtitle", "Добавьте почту — подписка не потеряется при смене компьютера");
    public static string RestoreTitle => T("profile_restore_title", "Уже есть подписка?");
    public static string RestoreSubtitle => T("profile_restore_subtitle", "Верните её по почте с другого устройства");
    public static string MailSaved => T("profile_mail_saved", "Подписка сохранена");
    public static string MailAdded => T("profile_mail_added", "Почта добавлена");
    public static string HubRow => T("profile_hub_row", "Моя подписка");
    public static string ChangeMailRow => T("settings_change_title", "Сменить почту");

    /// "до 4 августа 2026 · ещё 12 дн." — при известном числе дней (от 1) пишется оно,
    /// иначе готовая строка остатка, если она есть.
    public static string Until(string date, long? days, string left) =>
        string.IsNullOrWhiteSpace(date)
            ? ""
            : (days is >= 1)
                ? T("profile_until_days", "до {date} · ещё {days} дн.").Replace("{date}", date).Replace("{days}", days.Value.ToString())
                : string.IsNullOrEmpty(left)
                    ? T("profile_until", "до {date}").Replace("{date}", date)
                    : T("profile_until_left", "до {date} · ещё {left}").Replace("{date}", date).Replace("{left}", left);

    /// <summary>
    /// Passes no day count, so only the left text or the date-only form can appear.
    /// </summary>
    public static string Until(string date, string left) => Until(date, null, left);

    /// <summary>
    /// Same choice as Until without a day count, using the header templates that begin with
    /// "Подписка".
    /// </summary>
    public static string HeaderUntil(string date, string left) =>
        string.IsNullOrWhiteSpace(date)
            ? ""
            : string.IsNullOrEmpty(left)
                ? T("profile_header_until", "Подписка до {date}").Replace("{date}", date)
                : T("profile_header_until_left", "Подписка до {date} · ещё {left}").Replace("{date}", date).Replace("{left}", left);
}
