/*
 * Masks likely sensitive pieces of free text and caps the result at MaxLen characters.
 * Replacements run in a fixed order: caller-supplied names, user profile paths, key/value secrets,
 * e-mail addresses, phone numbers, long digit runs, long token-like strings, then query strings,
 * and each pattern sees the placeholders left by earlier ones.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace TalriRia.Services.LogShip
{
    public static class LogRedact
    {
        public const int MaxLen = 400;

        /// <summary>
        /// Keeps the key word and replaces the value, including an optional Bearer or Basic scheme,
        /// so "token: abc" becomes "token=&lt;hid&gt;".
        /// </summary>
        static readonly Regex SecretKv = new(@"(?i)\b(token|key|secret|password|passwd|pass|authorization|bearer|cookie|session|auth)\b\s*[=:]\s*(?:(?:bearer|basic)\s+)?\S+", RegexOptions.CultureInvariant);
        static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);
        // «Телефон» — 8/+7 + 10 цифр.
        static readonly Regex Phone = new(@"(?<![\w.+])(\+7|8)\d{10}(?!\d)", RegexOptions.CultureInvariant);
        /// <summary>
        /// 15 to 20 digits not touching a word character or a dot.
        /// </summary>
        static readonly Regex LongId = new(@"(?<![\w.])\d{15,20}(?![\w.])", RegexOptions.CultureInvariant);
        /// <summary>
        /// 32 or more characters of the base64 or URL-safe alphabet, with up to two '=' of padding.
        /// </summary>
        static readonly Regex LongTok = new(@"(?<![A-Za-z0-9/+.-])[A-Za-z0-9+/_-]{32,}={0,2}(?![A-Za-z0-9/+.-])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Everything from '?' up to the next whitespace.
        /// </summary>
        static readonly Regex Query = new(@"\?[^\s]+", RegexOptions.CultureInvariant);
        // Пути пользователя экранируются ДО Query.Replace (чтобы не съедать пути в query): C:\Users\<user>.
        static readonly Regex UserPath = new(@"(?i)([A-Z]:\\Users\\)(?:[^\\\r\n\x22'<>|:]+(?=\\)|[^\\\s\x22']+)", RegexOptions.CultureInvariant);

        public static string Clean(string? s, IReadOnlyList<(string Name, string Repl)>? names = null)
        {
            // Null and empty input both yield an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            var t = s;
            // Имена → стабильный ярлык; учитываются только имена длиной ≥3.
            if (names is not null)
                foreach (var (name, repl) in names)
                    if (!string.IsNullOrEmpty(name) && name.Length >= 3)
                        t = Regex.Replace(t, @"(?<![A-Za-z0-9_-])" + Regex.Escape(name) + @"(?![A-Za-z0-9_-])", repl, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Only the folder name after Users is masked; the drive and Users prefix are kept.
            t = UserPath.Replace(t, m => m.Groups[1].Value + "<user>");
            t = SecretKv.Replace(t, m => m.Groups[1].Value + "=<hid>");
            t = Email.Replace(t, "<mail>");
            t = Phone.Replace(t, "<tel>");
            t = LongId.Replace(t, "<id>");
            t = LongTok.Replace(t, "<tok>");
            t = Query.Replace(t, "?…");
            // Truncation runs after masking, so placeholders count toward the limit and the result
            // can be MaxLen plus one character with the ellipsis.
            if (t.Length > MaxLen) t = t[..MaxLen] + "…";
            return t;
        }
    }
}
