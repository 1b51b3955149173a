/*
 * Turns a client ServiceCheckConfig into validated check settings and a validated item list, then
 * classifies probe results and builds the labels, ordering, sections and hints for the check
 * window. Settings takes each option only when it lies in its allowed range and otherwise uses the
 * built-in constant. It gets the list from Items, which runs Clean and falls back to Defaults when
 * no item survives. Verdict, VerdictAfterFailure and ReachableDespite classify one probe. The text
 * helpers read their strings from ServiceCheckTexts. Length limits are measured in text elements
 * through StringInfo, not in UTF-16 chars.
 */
using System.Net.Security;
using System.Text.Json;

namespace TalriRia.Services;

/// <summary>Проверка сервисов из клиентского конфига.</summary>
public static class ServiceCheckRule {
    /// <summary>
    /// Counts accepted items only; Clean stops once this many valid items are collected.
    /// </summary>
    public const int MaxItems = 20;
    public const int GroupLimit = 24;
    public const int TitleLimit = 24;
    public const int IdLimit = 24;
    public const int WindowTitleLimit = 40;
    public const int TextLimit = 80;
    public const int FooterLimit = 400;
    public const int UrlLimit = 300;
    public const string DefaultTitle = "Проверка сервисов";
    /// <summary>
    /// Fallback timeout, used when TimeoutMs is missing or outside TimeoutMinMs..TimeoutMaxMs.
    /// </summary>
    public const double TimeoutSeconds = 5.0;
    public const double SlowAfterSeconds = 1.5;
    /// <summary>
    /// Inclusive millisecond bounds that Settings accepts for SlowMs and TimeoutMs.
    /// </summary>
    public const int SlowMinMs = 300;
    public const int SlowMaxMs = 5000;
    public const int TimeoutMinMs = 1000;
    public const int TimeoutMaxMs = 15000;
    public const double CacheForSeconds = 60.0;
    public const double CooldownSeconds = 10.0;
    /// <summary>
    /// Inclusive upper bounds for CacheS and CooldownS; zero is also accepted.
    /// </summary>
    public const int CacheMaxS = 600;
    public const int CooldownMaxS = 120;
    public const string MetaDisclaimer = "Instagram и Facebook принадлежат компании Meta, признанной экстремистской и запрещённой в РФ.";
    /// <summary>
    /// IsMarked uses these ids only when no raw config item carries an explicit mark.
    /// </summary>
    public static readonly IReadOnlySet<string> MetaIds = new HashSet<string>(StringComparer.Ordinal) { "instagram", "whatsapp", "facebook" };
    /// <summary>
    /// Each row holds, separated by '|': id, title, URL, group and local flag. A malformed row
    /// would throw from new Uri or bool.Parse during static initialization.
    /// </summary>
    static readonly string[] DefaultRows = [
        "youtube|YouTube|https://www.youtube.com/generate_204|Зарубежные|false",
        "instagram|Instagram|https://www.instagram.com/favicon.ico|Зарубежные|false",
        "whatsapp|WhatsApp|https://web.whatsapp.com/|Зарубежные|false",
        "telegram|Telegram|https://web.telegram.org/|Зарубежные|false",
        "tiktok|TikTok|https://www.tiktok.com/favicon.ico|Зарубежные|false",
        "google|Google|https://www.google.com/generate_204|Зарубежные|false",
        "gosuslugi|Госуслуги|https://www.gosuslugi.ru/|Российские|true",
        "vk|ВКонтакте|https://vk.com/|Российские|true",
        "yandex|Яндекс|https://ya.ru/|Российские|true",
        "ozon|Ozon|https://www.ozon.ru/|Российские|true",
    ];

    /// <summary>
    /// Built once; Items returns this same instance whenever the config yields no valid item.
    /// </summary>
    public static readonly IReadOnlyList<ServiceCheckItem> Defaults = BuildDefaults();

    /// <summary>
    /// Counts user-perceived characters, so 'e' followed by a combining accent counts as 1 although
    /// it is 2 chars.
    /// </summary>
    static int Chars(string s) => new System.Globalization.StringInfo(s).LengthInTextElements;

    /// <summary>
    /// Over-limit text is rejected, not truncated. With limit 40, a 41-element title gives null and
    /// the caller uses its default.
    /// </summary>
    internal static string? TrimToLimit(string? raw, int limit) {
        var value = raw?.Trim();
        return !string.IsNullOrEmpty(value) && Chars(value) <= limit ? value : null;
    }

    static IReadOnlyList<ServiceCheckItem> BuildDefaults() =>
        DefaultRows.Select(row => {
            var cols = row.Split('|');
            // Only these defaults set Group and Local; Icon stays unset.
            return new ServiceCheckItem(cols[0], cols[1], new Uri(cols[2])) { Group = cols[3], Local = bool.Parse(cols[4]) };
        }).ToList();

    /// <summary>Вид иконки плитки по id или null.</summary>
    public static ServiceCheckIconLook? IconLook(string id) => id switch {
        "youtube"   => new ServiceCheckIconLook("ic_svc_youtube",   "#FF0000", "#FFFFFF", 17),
        "telegram"  => new ServiceCheckIconLook("ic_svc_telegram",  "#229ED9", "#FFFFFF", 16),
        "tiktok"    => new ServiceCheckIconLook("ic_svc_tiktok",    "#111111", "#FFFFFF", 16),
        "discord"   => new ServiceCheckIconLook("ic_svc_discord",   "#5865F2", "#FFFFFF", 18),
        "x"         => new ServiceCheckIconLook("ic_svc_x",         "#000000", "#FFFFFF", 15),
        "deepseek"  => new ServiceCheckIconLook("ic_svc_deepseek",  "#4D6BFE", "#FFFFFF", 18),
        "ozon"      => new ServiceCheckIconLook("ic_svc_ozon",      "#005BFF", "#FFFFFF", 22),
        "chatgpt"   => new ServiceCheckIconLook("ic_svc_chatgpt",   "#FFFFFF", "#000000", 21),
        "google"    => new ServiceCheckIconLook("ic_svc_google",    "#FFFFFF", null,      17),
        "gosuslugi" => new ServiceCheckIconLook("ic_svc_gosuslugi", "#FFFFFF", null,      23),
        "instagram" => new ServiceCheckIconLook("ic_svc_instagram", null,      null,      28),
        "whatsapp"  => new ServiceCheckIconLook("ic_svc_whatsapp",  "#25D366", null,      28),
        "claude"    => new ServiceCheckIconLook("ic_svc_claude",    "#D97757", null,      28),
        "facebook" or "yandex" or "sber" or "vk" or "tbank" or "avito" => new ServiceCheckIconLook("svc_" + id, null, null, 28),
        _           => null,
    };

    /// <summary>
    /// Holds the same 19 ids that IconLook maps to a look.
    /// </summary>
    public static readonly string[] IconIds = ["youtube", "telegram", "tiktok", "discord", "x", "deepseek", "ozon", "chatgpt",
        "google", "gosuslugi", "instagram", "whatsapp", "claude", "vk", "yandex", "sber", "tbank", "avito", "facebook"];

    /// <summary>Корректный <c>https://</c> URL без учётных данных в ссылке.</summary>
    public static Uri? ParseUrl(string? raw) {
        var text = (raw ?? "").Trim();
        // The length check uses raw chars before parsing, so a URL over 300 chars is rejected even
        // if it would parse.
        if (text.Length == 0 || text.Length > UrlLimit) return null;
        if (!text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || text.Length <= 8 || text[8] == '/') return null;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return null;
        // The parsed scheme is checked again, independent of the prefix test.
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return null;
        if (string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo)) return null;
        return uri;
    }

    /// <summary>
    /// Allows only lowercase ASCII letters, digits and '_': "YouTube" and "you-tube" both fail.
    /// </summary>
    static bool IsIdChars(string id) => id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'z' or '_');

    /// <summary>Годные пункты из конфига клиента или пустой список.</summary>
    public static IReadOnlyList<ServiceCheckItem> Clean(IEnumerable<ServiceCheckConfig.Item>? raw) {
        var outList = new List<ServiceCheckItem>();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in raw ?? []) {
            // Invalid entries take no slot, so a 21st valid item is dropped while earlier bad ones
            // are not counted.
            if (outList.Count >= MaxItems) break;
            if (item is null) continue;
            var id = (item.Id ?? "").Trim();
            var title = (item.Title ?? "").Trim();
            if (id.Length == 0 || Chars(id) > IdLimit || !IsIdChars(id)) continue;
            // Only the first valid use of an id is kept. The id is recorded at the Add below,
            // after the URL check, so an earlier entry with a bad URL does not block a later entry
            // with the same id.
            if (title.Length == 0 || Chars(title) > TitleLimit || identifiers.Contains(id)) continue;
            var uri = ParseUrl(item.Url);
            if (uri is null) continue;
            identifiers.Add(id);
            var group = item.Group?.Trim();
            outList.Add(new ServiceCheckItem(id, title, uri) {
                Icon = ParseUrl(item.Icon),
                Group = !string.IsNullOrEmpty(group) && Chars(group) <= GroupLimit ? group : null,
                Local = item.Local ?? false,
                Marked = item.Mark ?? false,
            });
        }
        return outList;
    }

    /// <summary>Плашка из конфига: нет значения — стандартная, пустая строка — выключена, иначе свой текст.</summary>
    public static ServiceCheckFooter Footer(string? raw) {
        // Null means the standard footer, whitespace means off. Text over FooterLimit falls back
        // to standard rather than being cut.
        if (raw is null) return ServiceCheckFooter.Standard;
        var text = raw.Trim();
        if (text.Length == 0) return ServiceCheckFooter.Off;
        if (Chars(text) > FooterLimit) return ServiceCheckFooter.Standard;
        return ServiceCheckFooter.OwnText(text);
    }

    /// <summary>Пометки: явные, а без них встроенные Meta.</summary>
    public static bool IsMarked(ServiceCheckItem item, bool explicitMarks) =>
        explicitMarks ? item.Marked : MetaIds.Contains(item.Id);

    /// <summary>Текст плашки, которую дорисовывает клиент, или null, если она не нужна.</summary>
    public static string? FooterText(ServiceCheckSettings settings, string? modesDisclaimer) {
        // With no marked item no footer is shown, whatever its kind.
        if (!settings.Items.Any(i => IsMarked(i, settings.ExplicitMarks))) return null;
        // For the standard kind, a non-blank modesDisclaimer is used trimmed; otherwise
        // MetaDisclaimer.
        return settings.Footer.Kind switch {
            ServiceCheckFooterKind.Off => null,
            ServiceCheckFooterKind.Own => settings.Footer.Text,
            _ => string.IsNullOrWhiteSpace(modesDisclaimer) ? MetaDisclaimer : (modesDisclaimer ?? "").Trim(),
        };
    }

    /// <summary>Вход в проверку в виде пилюли.</summary>
    public static bool EntryPill(string? value) =>
        string.Equals(value?.Trim(), "pill", StringComparison.OrdinalIgnoreCase);

    /// <summary>Можно ли показать прошлые результаты вместо новой проверки.</summary>
    public static bool CacheUsable(double age, double cacheFor, bool sameVpn) =>
        sameVpn && cacheFor > 0 && age >= 0 && age <= cacheFor;

    /// <summary>Сколько секунд ещё ждать до повторной проверки.</summary>
    public static double CooldownLeft(double? sinceLast, double cooldown) =>
        sinceLast is { } since && !(since < 0) && !(cooldown <= 0) ? Math.Max(0, cooldown - since) : 0;

    /// <summary>Вердикт по ответу сервиса и времени ответа.</summary>
    public static ServiceCheckVerdict Verdict(bool responded, double seconds, double slowAfter = SlowAfterSeconds) {
        // A missing response, a negative time or NaN is Down.
        if (!responded || seconds < 0 || double.IsNaN(seconds)) return ServiceCheckVerdict.Down;
        // Rounds half away from zero and never goes below 1: 1.2345 s gives 1235 ms, 0.0004 s
        // gives 1 ms. The comparison is strict, so exactly 1.5 s is Ok.
        var ms = Math.Max(1, (int)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero));
        return seconds > slowAfter ? ServiceCheckVerdict.Slow(ms) : ServiceCheckVerdict.Ok(ms);
    }

    /// <summary>Вердикт после сбоя: сервис ответил, хотя сертификат не прошёл проверку.</summary>
    public static ServiceCheckVerdict VerdictAfterFailure(double? reachedUntrustedAfter, double slowAfter = SlowAfterSeconds) =>
        reachedUntrustedAfter is { } seconds ? Verdict(true, seconds, slowAfter) : ServiceCheckVerdict.Down;

    /// <summary>Сервис отвечает, а ошибки касаются только имени или цепочки сертификата.</summary>
    public static bool ReachableDespite(SslPolicyErrors errors) =>
        errors != SslPolicyErrors.None
        && (errors & ~(SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors)) == 0;

    /// <summary>Секции списка: несгруппированное первым, дальше группы в порядке первого появления.</summary>
    public static IReadOnlyList<(string? Name, IReadOnlyList<T> Rows)> Sections<T>(IEnumerable<T> rows, Func<T, string?> group) {
        // Groups are compared ordinally, so "a" and "A" form separate sections, and an
        // empty-string group is a section, not plain. Example: groups [null, A, B, null, A] give
        // (null, [r0, r3]), (A, [r1, r4]), (B, [r2]).
        var order = new List<string>();
        var byGroup = new Dictionary<string, List<T>>(StringComparer.Ordinal);
        var plain = new List<T>();
        foreach (var r in rows) {
            var g = group(r);
            if (g is null) {
                plain.Add(r);
                continue;
            }
            if (!byGroup.TryGetValue(g, out var arr)) {
                order.Add(g);
                byGroup[g] = arr = [];
            }
            arr.Add(r);
        }
        var outList = new List<(string?, IReadOnlyList<T>)>();
        // The unnamed section appears only when some row has no group.
        if (plain.Count > 0) outList.Add((null, plain));
        outList.AddRange(order.Select(name => (name, (IReadOnlyList<T>)byGroup[name])));
        return outList;
    }

    /// <summary>Подсказка под плиткой по итогам проверки.</summary>
    public static ServiceCheckHint Hint(int failed, int failedLocal, bool viaVpn) {
        // LocalOnly is chosen only when every failure is local: failed 3, failedLocal 3 gives
        // LocalOnly, while failedLocal 2 gives ChangeServer. Without VPN, any failure asks to turn
        // it on.
        if (failed <= 0) return ServiceCheckHint.None;
        if (!viaVpn) return ServiceCheckHint.TurnOnVpn;
        return failedLocal < failed ? ServiceCheckHint.ChangeServer : ServiceCheckHint.LocalOnly;
    }

    /// <summary>
    /// Maps a hint to its text key; None gives null.
    /// </summary>
    public static string? HintKey(ServiceCheckHint hint) => hint switch {
        ServiceCheckHint.LocalOnly => "hint_ru",
        ServiceCheckHint.ChangeServer => "hint_vpn",
        ServiceCheckHint.TurnOnVpn => "hint_no_vpn",
        _ => null,
    };

    /// <summary>Список проверки; встроенные строки, если в конфиге нет ни одной годной.</summary>
    public static IReadOnlyList<ServiceCheckItem> Items(ServiceCheckConfig? config) {
        // A null config, or one with no valid item, gives the built-in list.
        var cleaned = Clean(config?.Items);
        return cleaned.Count > 0 ? cleaned : Defaults;
    }

    /// <summary>Опции проверки; нет конфига или нет годного значения, берётся встроенное.</summary>
    public static ServiceCheckSettings Settings(ServiceCheckConfig? config) {
        var texts = new ServiceCheckTexts();
        foreach (var key in ServiceCheckTexts.Keys)
            if (config?.Texts is { } t && t.TryGetValue(key, out var own) && TrimToLimit(own, TextLimit) is { } text) texts.Own[key] = text;
        // SlowMs 2000 gives 2.0 s; 100 is out of range and gives 1.5 s.
        var slow = config?.SlowMs is >= SlowMinMs and <= SlowMaxMs ? config.SlowMs.Value / 1000.0 : SlowAfterSeconds;
        var timeout = config?.TimeoutMs is >= TimeoutMinMs and <= TimeoutMaxMs ? config.TimeoutMs.Value / 1000.0 : TimeoutSeconds;
        var title = TrimToLimit(config?.Title, WindowTitleLimit) ?? DefaultTitle;
        // Slow is capped by the timeout: SlowMs 5000 with TimeoutMs 3000 gives 3.0 s.
        var slower = Math.Min(slow, timeout);
        var onTop = config?.SortFailedFirst ?? false;
        // A zero here is accepted. CacheUsable needs cacheFor > 0, so zero turns the cache off; a
        // zero cooldown makes CooldownLeft return 0.
        var cacheS = config?.CacheS is >= 0 and <= CacheMaxS ? (double)config.CacheS.Value : CacheForSeconds;
        var cooldownS = config?.CooldownS is >= 0 and <= CooldownMaxS ? (double)config.CooldownS.Value : CooldownSeconds;
        var pill = EntryPill(config?.EntryStyle);
        var footer = Footer(config?.Footer);
        // Reads the raw items, including those Clean rejects, so a mark on a rejected item still
        // switches every item to explicit marks.
        var explicitMarks = config?.Items?.Any(i => i?.Mark is not null) ?? false;
        // Items(config) runs Clean again on the same raw items.
        return new ServiceCheckSettings(title, slower, timeout, onTop, cacheS, cooldownS, pill, footer, explicitMarks, texts, Items(config));
    }

    /// <summary>Порядок строк: при <c>failedFirst</c> сначала недоступные, дальше остальные, без перестановок внутри.</summary>
    public static IReadOnlyList<string> Order(IReadOnlyList<string> ids, IReadOnlySet<string> down, bool failedFirst) {
        // Returns the caller's list instance unchanged.
        if (!failedFirst) return ids;
        // Both passes keep input order: ids [a, b, c, d] with down {c, a} give [a, c, b, d].
        return ids.Where(down.Contains).Concat(ids.Where(i => !down.Contains(i))).ToList();
    }

    /// <summary>Верхняя строчка окна проверки.</summary>
    public static string Status(ServiceCheckTexts texts, bool running, bool viaVpn, int? memoryAgeSeconds) {
        if (running) return texts[viaVpn ? "checking_vpn" : "checking_no_vpn"];
        var key = texts[viaVpn ? "checked_vpn" : "checked_no_vpn"];
        // An age of 0 is shown as 1; a null age adds no suffix.
        return memoryAgeSeconds is { } age ? $"{key} · {texts.Ago(Math.Max(1, age))}" : key;
    }

    /// <summary>Кнопка: обратный отсчёт, пока повтор недоступен.</summary>
    public static string RetryText(ServiceCheckTexts texts, bool running, int cooldownLeft) =>
        running || cooldownLeft <= 0 ? texts["retry"] : texts.RetryIn(cooldownLeft);

    /// <summary>Короткая подпись бейджа по вердикту или <c>null</c>.</summary>
    public static string? StatusText(ServiceCheckTexts texts, ServiceCheckVerdict? v) => v?.State switch {
        ServiceCheckState.Ok => texts["ok"],
        ServiceCheckState.Slow => texts["slow"],
        ServiceCheckState.Down => texts["fail"],
        _ => null,
    };

    /// <summary>
    /// Only Ok and Slow carry a time; Down and null give null.
    /// </summary>
    public static string? MsText(ServiceCheckTexts texts, ServiceCheckVerdict? v) =>
        v is { State: ServiceCheckState.Ok or ServiceCheckState.Slow } ok ? texts.Ms(ok.Ms) : null;

    /// <summary>Первая видимая буква заголовка в верхнем регистре.</summary>
    public static string Letter(string? title) {
        var trimmed = (title ?? "").Trim();
        if (trimmed.Length == 0) return "";
        // Takes a whole text element, so a base letter and its combining mark stay together.
        // Whitespace-only input returns "" at the check above.
        var first = new System.Globalization.StringInfo(trimmed).SubstringByTextElements(0, 1);
        return first.ToUpperInvariant();
    }

    /// <summary>Открывать ли проверку с полоски статуса.</summary>
    public static bool OpensCheck(bool leverOn, bool connected, bool smartStatusOn, bool healthProblem) =>
        leverOn && connected && !(smartStatusOn && healthProblem);
}
