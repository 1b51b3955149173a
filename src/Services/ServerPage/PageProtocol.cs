using System.Text;

namespace TalriRia.Services.ServerPage;

/// <summary>What a profile page asks the app to do.</summary>
public sealed record PageCommand(PageCommandKind Kind, string? Url = null)
{
    /// <summary>The name of the command for the log: screen paywall, screen support, link, refresh.</summary>
    public string LogName => Kind switch
    {
        PageCommandKind.Paywall => "screen paywall",
        PageCommandKind.Support => "screen support",
        PageCommandKind.Link => "link",
        _ => "refresh",
    };

    /// <summary>Whether the command runs in place: a link or a refresh.</summary>
    public bool RunsInPlace => Kind is PageCommandKind.Refresh or PageCommandKind.Link;

    /// <summary>Whether the command leads out of the app: a link.</summary>
    public bool LeavesApp => Kind == PageCommandKind.Link;
}

/// <summary>An address split into scheme, host and query, for a string that is not a valid URI.</summary>
public sealed class ParsedAddress
{
    private readonly List<KeyValuePair<string, string>> _query;

    private ParsedAddress(string scheme, string host, List<KeyValuePair<string, string>> query)
    {
        Scheme = scheme;
        Host = host;
        _query = query;
    }

    /// <summary>The scheme in lower case.</summary>
    public string Scheme { get; }

    /// <summary>The host in lower case, without a user part or a port.</summary>
    public string Host { get; }

    /// <summary>Whether there was a query.</summary>
    public bool HasQuery => _query.Count > 0;

    /// <summary>The value of one parameter, with spaces around it removed; the first occurrence is taken.</summary>
    public string? Value(string name)
    {
        foreach (var pair in _query)
            if (pair.Key == name) return pair.Value.Trim();

        return null;
    }

    /// <summary>The address in these parts, or nothing when what came in is not an address at all: no scheme, an empty string or another char in the scheme.</summary>
    public static ParsedAddress? Parse(string? raw)
    {
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        var at = text.IndexOf("://", StringComparison.Ordinal);
        // A scheme must be non-empty, so an address starting with "://" is refused.
        if (at <= 0) return null;
        var scheme = text[..at].ToLowerInvariant();
        if (!scheme.All(IsSchemeChar)) return null;

        var rest = text[(at + 3)..];
        // The fragment is cut before the query is looked for, so a '?' after '#' never starts a
        // query, and a '#' inside a query value ends it.
        var cut = rest.IndexOf('#');
        if (cut >= 0) rest = rest[..cut];

        var question = rest.IndexOf('?');
        var head = question >= 0 ? rest[..question] : rest;
        var rawQuery = question >= 0 ? rest[(question + 1)..] : "";

        var slash = head.IndexOf('/');
        var authority = slash >= 0 ? head[..slash] : head;
        // The last '@' ends the user part, so "a@b@host" yields "host". The authority is already
        // cut at the first '/', so an '@' in the path does not count.
        var at2 = authority.LastIndexOf('@');
        if (at2 >= 0) authority = authority[(at2 + 1)..];

        string host;
        // A bracketed host keeps its brackets and drops the port: "[::1]:8080" gives "[::1]".
        // Without a closing bracket one is appended.
        if (authority.StartsWith("[", StringComparison.Ordinal))
        {
            var bracket = authority.IndexOf(']');
            host = (bracket >= 0 ? authority[..bracket] : authority) + "]";
        }
        else
        {
            var colon = authority.IndexOf(':');
            host = colon >= 0 ? authority[..colon] : authority;
        }

        var parts = new List<KeyValuePair<string, string>>();
        // The split happens before decoding, so "%26" stays inside a value. Empty pieces from "&&"
        // are skipped, a key without '=' gets an empty value, and repeated keys are all kept.
        foreach (var pair in rawQuery.Split('&'))
        {
            if (pair.Length == 0) continue;
            var eq = pair.IndexOf('=');
            parts.Add(eq < 0
                ? new KeyValuePair<string, string>(PercentDecode(pair), "")
                : new KeyValuePair<string, string>(PercentDecode(pair[..eq]), PercentDecode(pair[(eq + 1)..])));
        }

        return new ParsedAddress(scheme, host.ToLowerInvariant(), parts);
    }

    internal static bool IsSchemeChar(char c)
    {
        // Non-ASCII letters and digits also pass, as char.IsLetterOrDigit accepts them.
        return char.IsLetterOrDigit(c) || c == '+' || c == '-' || c == '.';
    }

    /// <summary>Percent decoding to UTF-8, like URLComponents does; an invalid triple stays as is.</summary>
    public static string PercentDecode(string value)
    {
        if (value.IndexOf('%') < 0) return value;

        using var buffer = new MemoryStream(value.Length);
        var i = 0;
        while (i < value.Length)
        {
            var ch = value[i];
            // A '%' needs two hex digits after it. Otherwise it is copied as an ordinary
            // character.
            if (ch == '%' && i + 2 < value.Length && IsHex(value[i + 1]) && IsHex(value[i + 2]))
            {
                buffer.WriteByte((byte)Convert.ToInt32(value.Substring(i + 1, 2), 16));
                i += 3;
            }
            else
            {
                // A surrogate pair is encoded as one character, so it yields valid UTF-8 instead
                // of two separate halves.
                var step = char.IsHighSurrogate(ch) && i + 1 < value.Length ? 2 : 1;
                var chunk = Encoding.UTF8.GetBytes(value.Substring(i, step));
                buffer.Write(chunk, 0, chunk.Length);
                i += step;
            }
        }

        // The bytes are read back as UTF-8: "%C3%A9" gives "é".
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static bool IsHex(char c) => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
}

/// <summary>A page address read as a command: not the app's, an unknown command, or a known one.</summary>
public abstract record PageParsed
{
    /// <summary>The address is not the app's.</summary>
    public sealed record None : PageParsed;

    /// <summary>A command the app does not know, with the word or the reason.</summary>
    public sealed record Unknown(string What) : PageParsed;

    /// <summary>A command with a stay flag.</summary>
    public sealed record Command(PageCommand Value, bool Stay) : PageParsed;

    /// <summary>The address is not the app's.</summary>
    public static readonly PageParsed NoCommand = new None();
}

/// <summary>The markers into the page for the global: subscribed, auto subscription.</summary>
public sealed record PageMarkerState(bool Sub = false, bool? Auto = null);

/// <summary>The constants and rules of the page channel between the tariff Server-side web app and the app, v3.</summary>
public static class PageBridge
{
    /// <summary>The protocol version: the command address and the markers.</summary>
    public const int Version = 3;

    /// <summary>The host of the scheme with which the app closes the JalrariaApp window.</summary>
    public const string CloseHost = "close2";

    /// <summary>The query parameter of a control address with the command.</summary>
    public const string CommandQuery = "open";

    /// <summary>The query parameter of a control address with the marker Stay.</summary>
    public const string StayQuery = "stay";

    /// <summary>A hung request in place is repeated in place no earlier than in this amount of time.</summary>
    public const long InPlaceIntervalMs = 1000L;

    /// <summary>The script that tells the page it has been resumed.</summary>
    public const string ResumeScript = "try{window.JalrariaAppResume&&window.JalrariaAppResume();}catch(e){}";

    /// <summary>The commands the page may send.</summary>
    public static readonly IReadOnlyList<string> Commands = ["paywall", "support", "link", "refresh"];

    /// <summary>The schemes opened not in the window but in the system program set for them: a mail, a conversation in Telegram, a call.</summary>
    private static readonly HashSet<string> OutsideSchemes = new(StringComparer.Ordinal) { "mailto", "tg", "tel" };

    /// <summary>The window style from a fragment of the style banner.</summary>
    public static PageWindowStyle StyleOf(string? raw)
    {
        // A null or unknown style falls back to Sheet.
        return raw?.Trim().ToLowerInvariant() switch
        {
            "half" => PageWindowStyle.Half,
            "fullscreen" => PageWindowStyle.Fullscreen,
            _ => PageWindowStyle.Sheet,
        };
    }

    /// <summary>Whether the address is the app's control address.</summary>
    public static bool IsCloseAddress(ParsedAddress? address)
    {
        // Any scheme other than http and https works with the close host. The scheme is already
        // lower case, so "HTTP" is caught too.
        return address is not null
            && address.Scheme != "http"
            && address.Scheme != "https"
            && address.Host == CloseHost;
    }

    /// <summary>The command word of an address, through the same narrowing as the refusal in the log.</summary>
    public static string RawWord(ParsedAddress? address) => Js((address?.Value(CommandQuery) ?? "").ToLowerInvariant())[..][..Math.Min(40, Js((address?.Value(CommandQuery) ?? "").ToLowerInvariant()).Length)];

    /// <summary>The command from a strictly parsed address of the app; an address of another kind and an address without a command are not a command.</summary>
    public static PageParsed Parse(string? raw) => ParseAddress(ParsedAddress.Parse(raw));

    /// <summary>Like the string match, but the address is given already.</summary>
    public static PageParsed ParseAddress(ParsedAddress? address)
    {
        if (address is null || !IsCloseAddress(address)) return PageParsed.NoCommand;

        // The word is lowercased, so "PayWall" matches. A missing or empty word is no command at
        // all rather than Unknown.
        var word = address.Value(CommandQuery)?.ToLowerInvariant();
        if (string.IsNullOrEmpty(word)) return PageParsed.NoCommand;

        // Only the exact value "1" sets Stay. Paywall and support always ignore it.
        var stay = address.Value(StayQuery) == "1";
        switch (word)
        {
            case "paywall": return new PageParsed.Command(new PageCommand(PageCommandKind.Paywall), false);
            case "support": return new PageParsed.Command(new PageCommand(PageCommandKind.Support), false);
            case "link":
            {
                var u = WebUrl(address.Value("url"));
                return u is null ? new PageParsed.Unknown("link url") : new PageParsed.Command(new PageCommand(PageCommandKind.Link, u), stay);
            }
            case "refresh": return new PageParsed.Command(new PageCommand(PageCommandKind.Refresh), stay);
            // An unknown word is cut to 40 characters but not passed through Js.
            default: return new PageParsed.Unknown(word.Length > 40 ? word[..40] : word);
        }
    }

    private static bool IsUrlChar(char c)
    {
        // The '!'..'~' range limits this to printable ASCII, because IsLetterOrDigit alone would
        // also pass non-ASCII letters. A space is always encoded.
        return c is >= '!' and <= '~' && (char.IsLetterOrDigit(c) || UrlSafe.IndexOf(c) >= 0);
    }

    /// <summary>
    /// '%' counts as allowed, so existing escapes like "%41" are not encoded a second time.
    /// </summary>
    private const string UrlSafe = "-._~:/?#[]@!$&'()*+,;=%";

    /// <summary>The link only as a valid web URL with its own host.</summary>
    public static string? WebUrl(string? raw)
    {
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text)) return null;

        // Encoding comes before parsing, so the returned link is the escaped form, not the raw
        // text. Its scheme casing is kept even though the check compares the lowercased scheme.
        var encoded = PercentEncoded(text);
        var address = ParsedAddress.Parse(encoded);
        if (address is null) return null;
        if (address.Scheme != "https" && address.Scheme != "http") return null;

        return address.Host.Length == 0 ? null : encoded;
    }

    /// <summary>Whether the page has opened over a secure connection; everything else is not.</summary>
    public static bool IsHttps(string url) => ParsedAddress.Parse(url)?.Scheme == "https";

    /// <summary>The address with nothing but the characters of a valid URL: other characters are encoded in UTF-8 into percent escapes, everything else is left as it is.</summary>
    public static string PercentEncoded(string raw)
    {
        if (raw.All(IsUrlChar)) return raw;

        var text = new StringBuilder(raw.Length + 16);
        var i = 0;
        while (i < raw.Length)
        {
            var ch = raw[i];
            if (IsUrlChar(ch))
            {
                text.Append(ch);
                i++;
            }
            else
            {
                var step = char.IsHighSurrogate(ch) && i + 1 < raw.Length ? 2 : 1;
                foreach (var b in Encoding.UTF8.GetBytes(raw.Substring(i, step)))
                    text.Append('%').Append("0123456789ABCDEF"[b >> 4 & 0xF]).Append("0123456789ABCDEF"[b & 0xF]);
                i += step;
            }
        }

        return text.ToString();
    }

    /// <summary>The host of the address in lower case.</summary>
    public static string? Host(string? url)
    {
        var host = ParsedAddress.Parse(url)?.Host;
        return string.IsNullOrEmpty(host) ? null : host;
    }

    /// <summary>The scheme of the address in lower case, without looking at what is after it: both the host and the slashes are left out.</summary>
    public static string? Scheme(string? url)
    {
        var text = url?.Trim();
        if (string.IsNullOrEmpty(text)) return null;

        // The scheme ends at the first ':' and does not require "//", so "mailto:x" and "tel:+1"
        // both give a scheme.
        var at = text.IndexOf(':');
        if (at <= 0) return null;

        var scheme = text[..at].ToLowerInvariant();
        return scheme.All(ParsedAddress.IsSchemeChar) ? scheme : null;
    }

    /// <summary>Whether the address is one of the schemes the app hands over to the system program instead of the window: a mail, a conversation in Telegram, a call.</summary>
    public static bool OpensOutside(string? url)
    {
        var scheme = Scheme(url);
        return scheme is not null && OutsideSchemes.Contains(scheme);
    }

    /// <summary>Whether the address belongs to the collection of the app's hosts; without an address there is no host.</summary>
    public static bool IsOwnPage(string? page, ICollection<string> trustedHosts)
    {
        var host = Host(page);
        // The host is exact and lower case, so subdomains do not match, and entries must be lower
        // case unless the collection ignores case.
        return host is not null && trustedHosts.Contains(host);
    }

    /// <summary>Whether a command is taken from a navigation: only in the main frame of the app's own page, to a trusted host, and after a redirect only when the last request went to a trusted host.</summary>
    public static bool CommandFromOwnPage(bool mainFrame, bool redirect, bool ownPageNow, string? navHost, string? lastRequestHost, ICollection<string> trustedHosts)
    {
        if (!mainFrame || !ownPageNow) return false;

        // A navigation with no host passes this check. Only a redirect needs a trusted last
        // request host.
        if (navHost is not null && !trustedHosts.Contains(navHost)) return false;
        return !redirect || lastRequestHost is not null && trustedHosts.Contains(lastRequestHost);
    }

    /// <summary>Whether to repeat the command now: not while the previous one is running, and not earlier than Interval after the last repeat; and one that leads out of the app not earlier than Interval after the page has opened.</summary>
    public static bool InPlaceAllowed(bool busy, long sinceLastMs, long sinceActiveMs, bool leavesApp)
    {
        // With the 1000 ms interval, 999 ms since the last repeat refuses and 1000 allows.
        if (busy || sinceLastMs < InPlaceIntervalMs) return false;
        return !leavesApp || sinceActiveMs >= InPlaceIntervalMs;
    }

    /// <summary>The script that puts the markers into the global, only in the top window; the object is defined once and closed against change.</summary>
    public static string MarkerScript(string app, string theme, string lang, PageMarkerState state, IEnumerable<string>? hosts = null)
    {
        var body = MarkerBody(app, theme, lang, state);
        var gate = "";

        // The markers go only to pages on the given hosts.
        if (hosts is not null)
        {
            // Hosts pass through Js as well, so brackets and colons are removed. An empty host
            // list makes indexOf always -1, and no page gets the markers.
            var list = string.Join(",", hosts.Select(host => "\"" + Js(host) + "\""));
            gate = "if([" + list + "].indexOf((location.hostname||'').toLowerCase())===-1)return;";
        }

        // The top-window check comes before the host gate. Any exception while reading window.top
        // also skips the markers.
        return "(function(){try{if(window.top!==window)return;}catch(e){return;}" + gate + body + "})();";
    }

    /// <summary>The markers themselves: version, commands and screens, platform, app, theme, language, subscription and the auto subscription state.</summary>
    private static string MarkerBody(string app, string theme, string lang, PageMarkerState state)
    {
        var va = string.Join(",", Commands.Select(c => "\"" + Js(c) + "\""));
        var auto = state.Auto is null ? "null" : state.Auto.Value ? "true" : "false";

        // The property is neither writable nor configurable, so a second run in the same document
        // throws inside the try and the first values stay; new sub or auto state does not reach an
        // already marked page.
        return "try{Object.defineProperty(window,'JalrariaApp',{value:Object.freeze({store:" + Version
               + ",commands:Object.freeze([" + va + "]),screens:Object.freeze([])"
               + ",os:\"windows\",app:\"" + Js(app) + "\",theme:\"" + Js(theme) + "\",lang:\"" + Js(lang) + "\""
               + ",sub:" + (state.Sub ? "true" : "false") + ",auto:" + auto + ",haptics:false}),"
               + "writable:false,configurable:false});}catch(e){}";
    }

    /// <summary>The preference name of the window theme: system or explicit dark and light.</summary>
    public static string ThemeName(string? setting, bool systemDark)
    {
        // The match is case-sensitive: "Dark", "system" or null all follow the system setting.
        return setting switch
        {
            "dark" => "dark",
            "light" => "light",
            _ => systemDark ? "dark" : "light",
        };
    }

    /// <summary>The script that reports the result of a command to the page.</summary>
    public static string ResultScript(string word, bool ok, string reason)
    {
        // Word and reason pass through Js, so spaces and punctuation are dropped: the reason "link
        // url" reaches the page as "linkurl".
        return "try{window.JalrariaAppResult&&window.JalrariaAppResult({cmd:\"" + Js(word) + "\",ok:" + (ok ? "true" : "false")
               + ",reason:\"" + Js(reason) + "\"});}catch(e){}";
    }

    /// <summary>Escapes a value for substitution into quotes of a script: letters, numbers, dot, underscore and hyphen are left as they are, anything else is removed.</summary>
    public static string Js(string value)
    {
        var text = new StringBuilder(value.Length);
        foreach (var ch in value)
            if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-') text.Append(ch);
        return text.ToString();
    }
}

/// <summary>Links for the flow toolbar: only addresses with the secure protocol, no more than three.</summary>
public static class PageAddresses
{
    public const int AltLimit = 3;

    /// <summary>The alternate addresses strictly over HTTPS: not more than three, in the order of the list.</summary>
    public static List<string> Alternates(IEnumerable<string>? raw)
    {
        var list = new List<string>();
        if (raw is null) return list;

        foreach (var item in raw)
        {
            var url = PageBridge.WebUrl(item);
            if (url is null || !PageBridge.IsHttps(url)) continue;

            list.Add(url);
            // Only accepted links count toward the limit. Invalid or plain-HTTP ones are skipped
            // without using a slot.
            if (list.Count == AltLimit) break;
        }

        return list;
    }

    /// <summary>The main address first and then the alternates without repeats.</summary>
    public static List<string> All(string? primary, IEnumerable<string>? alt)
    {
        var list = new List<string>();
        // Without a main address the list is empty, even when alternates exist.
        if (primary is null) return list;

        list.Add(primary);
        foreach (var url in Alternates(alt))
            if (url != primary && !list.Contains(url)) list.Add(url);

        return list;
    }

    /// <summary>The addresses of the page from a profile instruction: the main one and the alternates, only strictly over HTTPS.</summary>
    public static List<string> Of(ProfilePageSpec? spec) => spec is null ? [] : All(PageBridge.WebUrl(spec.Link), spec.Alt);
}
