/*
 * Validates, corrects and completes email addresses typed by the user. IsEmailValid gives a yes/no
 * check. SuggestEmailFix proposes a known domain in place of a misspelled one.
 * EmailDomainSuggestions and ApplyEmailDomain drive domain completion: the first lists candidate
 * domains for the text typed so far, and the second puts the chosen one after the local part. The
 * two completion methods split the input at the first '@', while the typo fix splits at the last.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalriRia.Services.Email;

/// <summary>
/// Проверка и подсказки для ввода email.
/// </summary>
public static class EmailAddressRules
{
    private static readonly Regex EmailRegex =
        new(@"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)+\z", RegexOptions.CultureInvariant);

    /// <summary>Типичные опечатки. Ключ — уже указанный неверный домен.</summary>
    private static readonly Dictionary<string, string> DomainTypos = new(System.StringComparer.Ordinal)
    {
        ["gmail.ru"] = "gmail.com",
        ["gmai.com"] = "gmail.com",
        ["gmial.com"] = "gmail.com",
        ["gmal.com"] = "gmail.com",
        ["gmail.co"] = "gmail.com",
        ["gmail.con"] = "gmail.com",
        ["gmail.cmo"] = "gmail.com",
        ["gamil.com"] = "gmail.com",
        ["gnail.com"] = "gmail.com",
        ["gmail.comm"] = "gmail.com",
        ["mail.ri"] = "mail.ru",
        ["mail.ry"] = "mail.ru",
        ["mail.rui"] = "mail.ru",
        ["maill.ru"] = "mail.ru",
        ["mai.ru"] = "mail.ru",
        ["meil.ru"] = "mail.ru",
        ["mail.tu"] = "mail.ru",
        ["yandex.ri"] = "yandex.ru",
        ["yandex.ry"] = "yandex.ru",
        ["yadex.ru"] = "yandex.ru",
        ["yandx.ru"] = "yandex.ru",
        ["jandex.ru"] = "yandex.ru",
        ["yandeks.ru"] = "yandex.ru",
        ["ya.ri"] = "ya.ru",
        ["inbox.ri"] = "inbox.ru",
        ["bk.ri"] = "bk.ru",
        ["list.ri"] = "list.ru",
        ["rambler.ri"] = "rambler.ru",
        ["ramber.ru"] = "rambler.ru",
        ["icloud.con"] = "icloud.com",
        ["icoud.com"] = "icloud.com",
        ["iclod.com"] = "icloud.com",
        ["outlok.com"] = "outlook.com",
        ["outloo.com"] = "outlook.com",
        ["outlook.con"] = "outlook.com",
        ["hotmal.com"] = "hotmail.com",
        ["hotmai.com"] = "hotmail.com",
    };

    /// <summary>
    /// Fallback pool used by EmailDomainSuggestions whenever EmailTextOverrides.Domains is empty;
    /// suggestions come back in this order.
    /// </summary>
    private static readonly IReadOnlyList<string> QuickDomains = new[]
        { "gmail.com", "mail.ru", "yandex.ru", "icloud.com", "bk.ru", "list.ru", "inbox.ru", "ya.ru", "rambler.ru", "outlook.com" };

    public static bool IsEmailValid(string? email)
    {
        // Inputs longer than 254 characters are rejected before the regex runs.
        if (email is null || email.Length > 254) return false;
        return EmailRegex.IsMatch(email);
    }

    /// <summary>Подсказка про опечатку в домене или null, если адрес выглядит нормально.</summary>
    public static string? SuggestEmailFix(string? email)
    {
        if (email is null) return null;
        var at = email.LastIndexOf('@');
        // at < 1 covers both a missing '@' (-1) and an '@' at the very start (0).
        if (at < 1) return null;
        var domain = email[(at + 1)..].ToLowerInvariant();
        if (!DomainTypos.TryGetValue(domain, out var fix)) return null;
        return email[..(at + 1)] + fix;
    }

    /// <summary>Список доменов для подсказок: с API или встроенный запасной.</summary>
    public static IReadOnlyList<string> EmailDomainSuggestions(string? input)
    {
        input ??= "";
        // Domains from the server replace the built-in list entirely as soon as there is at least
        // one.
        var pool = EmailTextOverrides.Domains.Count > 0
            ? EmailTextOverrides.Domains
            : QuickDomains;
        var at = input.IndexOf('@');
        // Before any '@' is typed, the whole pool is offered.
        if (at < 0) return pool;
        var part = input[(at + 1)..].ToLowerInvariant();
        // A second '@' after the first means no domain can complete the input.
        if (part.Contains('@')) return System.Array.Empty<string>();
        return pool.Where(d => d.StartsWith(part, System.StringComparison.Ordinal) && d != part).ToArray();
    }

    /// <summary>Подменяет домен, сохраняя часть до @.</summary>
    public static string ApplyEmailDomain(string? input, string domain)
    {
        input ??= "";
        var at = input.IndexOf('@');
        var local = at < 0 ? input : input[..at];
        return local + "@" + domain;
    }
}
