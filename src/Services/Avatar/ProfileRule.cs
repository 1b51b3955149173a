/*
 * Builds the profile panel header as pure functions over the email config, subscription state and
 * Unix times. Compute turns the expiry into a local date and a remaining term, then shows the
 * linked email if there is one. Without one it shows a save or restore offer, or a passive plain
 * header. TermLeft and Plural produce the Russian remaining-time wording that ProfileTexts puts
 * into the final strings.
 */
using TalriRia.Services.Email;

namespace TalriRia.Services.Avatar;

/// <summary>Заголовок и строки панели «Профиль». ЧИСТАЯ правилка.</summary>
public static class ProfileRule
{
    public const int DaysLimit = 60;

    public static bool Available(EmailConfig? config) => config?.Enabled == true;

    /// Привязанная почта (полная или маскированная); иначе null.
    public static string? Email(EmailConfig? config)
    {
        // A config that is enabled but not linked yields no email, even if addresses are present.
        if (!Available(config) || config!.Linked != true) return null;
        // Prefers the full address and falls back to the masked one. Whitespace-only values are
        // trimmed to empty and skipped.
        foreach (var raw in new[] { config.Email, config.EmailMasked })
        {
            var c = raw?.Trim();
            if (!string.IsNullOrEmpty(c)) return c;
        }
        return null;
    }

    static readonly string[] MonthsGenitive =
        { "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };

    /// <summary>
    /// Month is 1–12, so subtracting 1 indexes the 12-entry array.
    /// </summary>
    public static string FormatDate(DateTime date) => $"{date.Day} {MonthsGenitive[date.Month - 1]} {date.Year}";

    /// Русское склонение от числа: (1, "день", "дня", "дней") → 1 день, 3 дня, 5 дней.
    public static string Plural(long n, string one, string few, string many)
    {
        // Example: 21 gives m100 21 and m 1, so "one". 12 or 112 falls in 11–14 and gives "many".
        // 23 gives "few".
        var m100 = Math.Abs(n) % 100;
        var m = m100 % 10;
        return m100 is >= 11 and <= 14 ? many
             : m == 1 ? one
             : m is >= 2 and <= 4 ? few
             : many;
    }

    /// Остаток срока. До 60 дней включительно — в днях, дальше — в месяцах,
    /// от 12 месяцев — в годах и месяцах.
    public readonly record struct Term(long? Days, string Words);

    public static Term? TermLeft(DateTime now, DateTime until)
    {
        if (until <= now) return null;
        // Partial days are floored, so an expiry under a full day away returns null.
        var days = (long)Math.Floor((until - now).TotalDays);
        if (days < 1) return null;
        if (days <= DaysLimit) return new Term(days, $"{days} дн.");

        // Example: now 31 Jan, until 15 Apr is 74 days, over the limit. The calendar difference is
        // 3, but adding 3 months to 31 Jan gives 30 Apr, which is past 15 Apr. So months becomes
        // 2, giving "2 месяца".
        var months = (until.Year - now.Year) * 12 + (until.Month - now.Month);
        // Неполный последний месяц не считается.
        if (months > 0 && SafeAddMonths(now, months) > until) months--;
        // Example: 26 months gives 2 years and 2 months. A whole number of years omits the month
        // part.
        if (months >= 12)
        {
            var years = months / 12;
            var rem = months % 12;
            var yword = $"{years} {Plural(years, "год", "года", "лет")}";
            return new Term(null, rem == 0 ? yword : $"{yword} {rem} мес");
        }
        // Keeps the wording at no less than one month.
        months = Math.Max(1, months);
        return new Term(null, $"{months} {Plural(months, "месяц", "месяца", "месяцев")}");
    }

    /// Только словесный остаток срока.
    public static string? Left(DateTime now, DateTime until) => TermLeft(now, until)?.Words;

    /// <summary>
    /// An overflow past the calendar end returns MaxValue. That is always later than until, so the
    /// caller then drops one month.
    /// </summary>
    static DateTime SafeAddMonths(DateTime d, int months)
    {
        try { return d.AddMonths(months); }
        catch (ArgumentOutOfRangeException) { return DateTime.MaxValue; }
    }

    /// Хедер без данных.
    public static Header Default => new(null, "Профиль", null, null, Passive: true);

    /// Хедер: почта, если привязана; иначе оффер сохранить подписку или вернуть её по почте.
    public static Header Compute(string? email, bool active, long? expireUnix, long serverNowUnix,
        string panelTitle, TimeZoneInfo? zone = null, bool emailAvailable = true,
        ProfileOffer? offer = null)
    {
        // Both timestamps are converted in this zone so that the shown date and the term use the
        // same local calendar.
        zone ??= TimeZoneInfo.Local;
        var dateStr = "";
        Term? left = null;
        if (active && expireUnix is { } ts && ts > 0)
        {
            try
            {
                var expDate = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(ts), zone).DateTime;
                // A negative server time is clamped to the Unix epoch.
                var nowDate = TimeZoneInfo.ConvertTime(
                    DateTimeOffset.FromUnixTimeSeconds(Math.Max(0, serverNowUnix)), zone).DateTime;
                dateStr = FormatDate(expDate);
                left = TermLeft(nowDate, expDate);
            }
            catch (ArgumentOutOfRangeException) { dateStr = ""; }
        }

        // Подзаголовок хедера — действующая дата (или заголовок панели).
        var hub = active && dateStr.Length > 0
            ? ProfileTexts.Until(dateStr, left?.Days, left?.Words)
            : (Blank(panelTitle) ? null : panelTitle!.Trim());
        // A linked email always wins over any offer. The subtitle says the mail was added when
        // inactive, and gives the dated or undated saved text when active.
        if (email is not null)
        {
            var sub = !active
                ? ProfileTexts.MailAdded
                : dateStr.Length > 0
                    ? ProfileTexts.HeaderUntil(dateStr, left?.Words)
                    : ProfileTexts.MailSaved;
            return new Header(email, email, sub, hub);
        }
        if (!emailAvailable) return new Header(null, "Профиль", null, hub, Passive: true);
        // A null offer falls back to the subscription state: Save when active, Restore when not.
        // None gives a passive header.
        return offer switch
        {
            ProfileOffer.Save => new Header(null, ProfileTexts.SaveTitle, ProfileTexts.SaveSubtitle, hub),
            ProfileOffer.Restore => new Header(null, ProfileTexts.RestoreTitle, ProfileTexts.RestoreSubtitle, hub),
            null => active
                ? new Header(null, ProfileTexts.SaveTitle, ProfileTexts.SaveSubtitle, hub)
                : new Header(null, ProfileTexts.RestoreTitle, ProfileTexts.RestoreSubtitle, hub),
            _ => new Header(null, "Профиль", null, hub, Passive: true),
        };
    }

    static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);

    public readonly record struct Header(string? Email, string Title,
        string? Subtitle, string? HubSubtitle, bool Passive = false);
}
