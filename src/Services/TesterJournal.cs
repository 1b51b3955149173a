using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalriRia.Services;

/// <summary>Секции общего журнала (то, что видит только тестер).</summary>
public enum JournalSection
{
    Subscription,   // статус, цена, payment-page, оплата
    Email,          // привязка почты, перенос подписки с кода
    Avatar,         // загрузка, проверка, клиентская проверка
    Page,           // окно встроенной страницы: открыто, заголовок, закрыто
    Data,           // /main, /profile, синхронизации
    Vpn,            // тоннель, переключения, рестарты, БД, сеть
    Desync,         // DPI-обход: снимки и profile-switch бэка
    Errors          // исключения и парсинг
}

/// <summary>
/// Запись общего журнала: видна только тестеру (F2), никогда — пользователю.
/// Запись неизменяема; TimeText/SectionLabel/Line — производные,
/// вычисляются из полей и не пишутся отдельно.
/// </summary>
public sealed record JournalEntry(DateTime Time, JournalSection Section, string Text, bool IsError = false)
{
    public string TimeText => Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    public string SectionLabel => JournalText.Label(Section);
    /// <summary>
    /// The window line carries only the time of day. The date and milliseconds appear only in
    /// FileLine.
    /// </summary>
    public string Line => JournalText.Format(this);
}

/// <summary>
/// Чистые решения журнала тестера (точка F2): форматирование строки, секции,
/// распознавание событий поддержки, страницы, почты и обхода.
/// </summary>
public static class JournalText
{
    /// <summary>
    /// This limit includes the trailing ellipsis. It is applied in Clean only.
    /// </summary>
    public const int MaxTextLength = 600; // длиннее — срезаем

    /// <summary>
    /// Русская метка секции. Это же значение — в колонке секции файла-хвоста,
    /// по нему <see cref="SectionOf"/> восстанавливает секцию.
    /// </summary>
    public static string Label(JournalSection section) => section switch
    {
        JournalSection.Subscription => "Подписка",
        JournalSection.Email => "Почта",
        JournalSection.Avatar => "Фото",
        JournalSection.Page => "Страница",
        JournalSection.Data => "Данные",
        JournalSection.Vpn => "VPN",
        JournalSection.Desync => "Обход",
        _ => "Ошибки",
    };

    /// <summary>Обратное соответствие метке — для разбора файла-хвоста в колонку.</summary>
    public static JournalSection? SectionOf(string label)
    {
        // Errors has no arm of its own in Label and gets "Ошибки" through the default, so that
        // label still maps back to Errors. An unknown label gives null.
        foreach (JournalSection sec in Enum.GetValues(typeof(JournalSection)))
            if (Label(sec) == label) return sec;
        return null;
    }

    public static string Format(JournalEntry e)
        => $"{e.TimeText} · {e.SectionLabel} · {(e.IsError ? "⚠ " : "")}{e.Text}";

    /// <summary>
    /// Строка файла-хвоста: то же «время · секция · текст», но с полной датой
    /// и миллисекундами. Разбор <see cref="ParseFileLine"/> режет строку
    /// <b>по позиции</b> — ровно <c>yyyy-MM-dd HH:mm:ss.fff</c>, затем « · » и остаток.
    /// </summary>
    public static string FileLine(JournalEntry e)
        => e.Time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
           + " · " + e.SectionLabel + " · " + (e.IsError ? "⚠ " : "") + e.Text;

    /// <summary>
    /// Обратный путь <see cref="FileLine"/>: время + секция + текст строки файла-хвоста.
    /// Нелепица на входе (не та длина, не тот формат даты, неизвестная метка) —
    /// <c>null</c>.
    /// </summary>
    public static JournalEntry? ParseFileLine(string line)
    {
        const string FmtTime = "yyyy-MM-dd HH:mm:ss.fff"; // 23 символа
        // The 27-character floor only protects the span slice: 23 for the timestamp plus 4 more.
        // Short or malformed remainders are rejected by the checks that follow.
        if (string.IsNullOrEmpty(line) || line.Length < FmtTime.Length + 4)
            return null;
        if (!DateTime.TryParseExact(line.AsSpan(0, FmtTime.Length), FmtTime,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t))
            return null;
        string rest = line[FmtTime.Length..];
        if (!rest.StartsWith(" · ", StringComparison.Ordinal))
            return null;
        rest = rest[3..];
        // Labels never contain " · ", so the first separator after the label ends it, and the text
        // may itself contain " · ".
        int sep = rest.IndexOf(" · ", StringComparison.Ordinal);
        // A separator at 0 means an empty label, which maps to no section.
        if (sep <= 0)
            return null;
        JournalSection? section = SectionOf(rest[..sep]);
        if (section == null)
            return null;
        string text = rest[(sep + 3)..];
        // The two-character "⚠ " is the same prefix FileLine writes for IsError.
        bool err = text.StartsWith("⚠ ", StringComparison.Ordinal);
        if (err) text = text[2..];
        return new JournalEntry(t, section.Value, text, err);
    }

    /// <summary>
    /// Санитайз: всё в одну строку (переносы — как ⏎, чтобы строка была читаемой
    /// и в журнале окна F2, и в файле), длинное — срезается, код — маскируется.
    /// </summary>
    public static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Only a CRLF pair becomes " ⏎ ". A lone LF, a lone CR and tabs turn into plain spaces.
        // Trim runs after replacement, so breaks at the edges vanish.
        string t = text.Replace("\r\n", " ⏎ ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();
        // Masking runs before truncation, so a code that straddles the cut is still hidden. Only
        // the keyword and separator are kept, and quotes around the value are swallowed: "code:
        // 123456" and "кода='ab-12'" become "code: ***" and "кода=***". A value shorter than three
        // characters is not masked. Matching ignores case.
        t = CodeKeyRegex.Replace(t, "$1$2***");
        // The result is exactly 600 characters: 599 kept plus the ellipsis.
        if (t.Length > MaxTextLength) t = t[..(MaxTextLength - 1)] + "…";
        return t;
    }

    /// <summary>
    /// «код введён, N цифр» из самого кода — сам код не пишется никуда.
    /// Для <c>null</c> — ноль цифр.
    /// </summary>
    public static string CodeEntered(string? code)
    {
        // Only digits are counted, so "12-34" reports 4. A null code reports "0 цифр".
        int n = code != null ? code.Count(char.IsDigit) : 0;
        return $"код введён, {n} {Plural(n, "цифра", "цифры", "цифр")}";
    }

    public static string Plural(int n, string one, string few, string many)
    {
        // The choice goes by the last two digits: 1 and 21 give one; 2–4 and 22 give few; 0, 5,
        // 11–14 and 111 give many.
        int m = Math.Abs(n) % 100, m1 = m % 10;
        return m is >= 11 and <= 14 ? many : m1 == 1 ? one : m1 is >= 2 and <= 4 ? few : many;
    }

    /// <summary>
    /// Только host страницы в нижнем регистре: схема, путь, query, фрагмент и
    /// данные входа перед «@» отбрасываются.
    /// </summary>
    public static string HostOnly(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "—"; // прочерк — «адреса нет»
        string s = url.Trim();
        int i = s.IndexOf("://", StringComparison.Ordinal);
        if (i >= 0) s = s[(i + 3)..];
        int j = s.IndexOfAny(new[] { '/', '?', '#' });
        if (j >= 0) s = s[..j];
        int at = s.LastIndexOf('@');
        if (at >= 0) s = s[(at + 1)..];
        return s.Length == 0 ? "—" : s.ToLowerInvariant();
    }

    /// <summary>Байты строкой в КБ.</summary>
    public static string Kb(long bytes) => (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " КБ";

    /// <summary><c>true</c> → «да», <c>false</c> → «нет», <c>null</c> → «—» (нет ключа).</summary>
    public static string YesNo(bool? v) => v == true ? "да" : v == false ? "нет" : "—";

    /// <summary>
    /// Строка журнала «окно встроенной страницы (F2)». Секция — Page; текст —
    /// русское описание события окна и признак ошибки.
    /// </summary>
    public static (string Text, bool IsError) PageLog(string message)
    {
        string m = message ?? "";
        // полный отказ host честно виден в F2
        if (m.StartsWith("cmd rejected unknown ", StringComparison.Ordinal))
            return ("команда страницы отклонена: неизвестная «" + m[21..] + "»", true);
        if (m == "cmd rejected foreign page")
            return ("команда отклонена: пришла не со своей страницы", true);
        if (m == "cmd rejected frame")
            return ("команда отклонена: пришла из вложенного фрейма", true);

        // The three exact rejection forms above must be matched first, since they also start with
        // "cmd ".
        if (m.StartsWith("cmd ", StringComparison.Ordinal))
        {
            // Suffixes are peeled in a fixed order: " refused" at the very end, then a " failed:"
            // split, then " stay=1". "cmd link stay=1" logs link with stay=1, and "cmd refresh
            // refused" logs a refusal. The failure text keeps its colon, so it reads "сбой: …".
            string body = m[4..];
            bool refused = body.EndsWith(" refused", StringComparison.Ordinal);
            if (refused) body = body[..^8];
            int f = body.IndexOf(" failed:", StringComparison.Ordinal);
            if (f >= 0)
                return ("команда страницы " + CommandName(body[..f]) + ": сбой" + body[(f + 7)..], true);
            bool stay = body.EndsWith(" stay=1", StringComparison.Ordinal);
            if (stay) body = body[..^7];
            if (refused)
                return ("команда страницы " + CommandName(body) + ": сейчас нельзя (отказ)", true);
            return ("команда страницы: " + CommandName(body) + ", stay=" + (stay ? "1 (окно остаётся)" : "0 (окно закрывается)"), false);
        }

        if (m.StartsWith("page fail ", StringComparison.Ordinal))
            return ("страница не открылась: " + m[10..], true);
        if (m.StartsWith("page refetch failed", StringComparison.Ordinal))
            return ("перечитать /main для страницы не удалось" + m[19..], true);
        if (m.StartsWith("page nav to scheme ", StringComparison.Ordinal))
            return ("переход на схему " + m[19..], false);
        int closedAt = m.IndexOf(" closed: ", StringComparison.Ordinal);
        // A " closed: " part counts only after the "page " prefix. Unknown close reasons are shown
        // raw.
        if (m.StartsWith("page ", StringComparison.Ordinal) && closedAt > 0)
        {
            string how = m[(closedAt + 9)..];
            string label = how switch
            {
                "cross" => "крестик",
                "scrim" => "клик мимо окна",
                "esc" => "Esc",
                "by page" => "по странице (dismiss)",
                "open native" => "«Открыть без страницы»",
                _ => how,
            };
            return ("закрыть окно: " + label, false);
        }
        // всё прочее — как есть
        return (m, false);
    }

    /// <summary>Имя команды страницы + пояснение по-русски.</summary>
    private static string CommandName(string logName) => logName switch
    {
        "screen paywall" => "paywall (оплата)",
        "screen support" => "support (поддержка)",
        "link" => "link (внешняя ссылка)",
        "refresh" => "refresh (перечитать /main)",
        _ => logName,
    };

    /// <summary>
    /// Событие <c>/support</c> в строку журнала. Возвращает null, когда событие
    /// в журнал не пишется.
    /// </summary>
    public static (JournalSection Section, string Text, bool IsError)? FromSupportEvent(string ev, string? details)
    {
        // Details get a leading space, so texts read "label" plus " details". The error flags
        // below are case-sensitive substring tests on this tail, so "fail" also matches "failed".
        string tail = string.IsNullOrWhiteSpace(details) ? "" : " " + details.Trim();
        switch (ev)
        {
            case "app_open":
                return (JournalSection.Data, "запуск приложения" + tail, false);
            case "payment_page_open":
                return (JournalSection.Subscription, "открыта страница оплаты" + tail, false);
            case "subscription_purchased":
                return (JournalSection.Subscription, "оплата подтверждена /main: подписка куплена" + tail, false);
            case "server_change":
                return (JournalSection.Vpn, "смена сервера:" + tail, tail.Contains("fail"));
            case "key_received":
                return (JournalSection.Vpn, "получен ключ VPN" + tail, false);
            case "vpn_on":
                return (JournalSection.Vpn, "человек включил VPN" + tail, false);
            case "vpn_off":
                return (JournalSection.Vpn, "человек выключил VPN" + tail, false);
            case "vpn_connected":
                return (JournalSection.Vpn, "туннель поднялся" + tail, false);
            case "vpn_disconnected":
                return (JournalSection.Vpn, "туннель опустился" + tail, false);
            case "vpn_traffic":
                return null;
            case "vpn_verified":
                return (JournalSection.Vpn, "проверка: трафик идёт через VPN" + tail, false);
            case "vpn_verify_fail":
                return (JournalSection.Vpn, "трафик не идёт (проверка не прошла):" + tail, true);
            case "vpn_repair":
                return (JournalSection.Vpn, "тихая починка туннеля (vpn_repair)" + tail, false);
            case "vpn_diagnosis":
                return (JournalSection.Vpn, "диагноз:" + tail, true);
            case "sub_verify":
                return (JournalSection.Subscription, "проверка подписки:" + tail, tail.Contains("error") || tail.Contains("expired"));
            case "network_lost":
                return (JournalSection.Vpn, "сеть пропала" + tail, false);
            case "network_restored":
                return (JournalSection.Vpn, "сеть вернулась" + tail, false);
            case "mode_change":
                return (JournalSection.Vpn, "режим:" + tail, false);
            case "api_error":
                return (JournalSection.Errors, "ошибка API:" + tail, true);
            case "vpn_path":
                return (JournalSection.Vpn, "путь подключения:" + tail, false);
            case "vpn_hop":
                return (JournalSection.Vpn, "переезд на другую пару:" + tail, false);
            case "desync_stats":
                return (JournalSection.Desync, "статистика обхода на бэк:" + tail, tail.Contains("failed"));
            case "network_class":
                return (JournalSection.Vpn, "сеть по данным службы:" + tail, false);
            case "app_prev_exit":
                return (JournalSection.Data, "прошлый запуск:" + tail, tail.Contains("reason=crash"));
            case "app_env":
                return (JournalSection.Data, "окружение:" + tail, false);
            case "service_check":
            case "log_cleared":
            case "smart_trace":
                return null; // техническая дорожка — в журнал не пишется
            case "memory_diagnostic":
            case "log_trimmed":
            case "warning_suppression":
                return null; // служебное событие — в журнал не пишется
            // Unknown events are not dropped. They land in Vpn under their raw event name.
            default:
                return (JournalSection.Vpn, ev + tail, false);
        }
    }

    /// <summary>
    /// Секция записи прикладного источника. <paramref name="message"/> — форматированное
    /// сообщение записи (<c>[Avatar] метод: ...</c>), поэтому распознавание по его началу.
    /// </summary>
    public static JournalSection SectionForTag(string? tag, string? message)
    {
        string t = tag ?? "";
        string m = message ?? "";
        // Order decides overlaps: Avatar before Email, then Data before Desync and Subscription. A
        // message mentioning both "/main" and "desync" goes to Data. PageWindow is recognised by
        // tag only, and anything unmatched falls into Errors.
        if (t == "Avatar" || m.StartsWith("[Avatar]", StringComparison.Ordinal)) return JournalSection.Avatar;
        if (t == "PageWindow") return JournalSection.Page; // окно страницы, своя секция журнала тестера
        if (t == "Email" || m.StartsWith("[Email]", StringComparison.Ordinal)) return JournalSection.Email;
        if (m.Contains("/main", StringComparison.Ordinal) || m.Contains("Main data", StringComparison.Ordinal))
            return JournalSection.Data;
        if (m.Contains("desync", StringComparison.OrdinalIgnoreCase)) return JournalSection.Desync;
        if (m.Contains("Payment", StringComparison.Ordinal) || m.Contains("Storefront", StringComparison.Ordinal)
            || m.Contains("[SubPanel]", StringComparison.Ordinal))
            return JournalSection.Subscription;
        return JournalSection.Errors;
    }

    /// <summary>Строки журнала процесса обхода из массива <c>events</c> снимка.</summary>
    public static IReadOnlyList<(long TimeMs, string Ev, string Msg)> ParseDesyncEvents(JsonElement? data)
    {
        var list = new List<(long, string, string)>();
        try
        {
            // A null or non-object snapshot, or a missing or non-array "events", yields an empty
            // list.
            if (data is not { ValueKind: JsonValueKind.Object } d) return list;
            if (!d.TryGetProperty("events", out JsonElement evs) || evs.ValueKind != JsonValueKind.Array) return list;
            foreach (JsonElement ev in evs.EnumerateArray())
            {
                if (ev.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-integer "ts" becomes 0. Entries without a string "ev" are
                // skipped, and a missing "msg" becomes "".
                long ts = ev.TryGetProperty("ts", out JsonElement tsEl) && tsEl.ValueKind == JsonValueKind.Number
                    && tsEl.TryGetInt64(out long v) ? v : 0;
                string e = ev.TryGetProperty("ev", out JsonElement e1) && e1.ValueKind == JsonValueKind.String ? e1.GetString() ?? "" : "";
                string m = ev.TryGetProperty("msg", out JsonElement e2) && e2.ValueKind == JsonValueKind.String ? e2.GetString() ?? "" : "";
                if (e.Length > 0) list.Add((ts, e, m));
            }
        }
        catch { /* битый снимок — ноль строк, не исключение */ }
        return list;
    }

    /// <summary>
    /// Строка журнала события процесса обхода — секция <see cref="JournalSection.Desync"/>;
    /// <c>null</c> — событие молчит. IsError — только для явных провалов
    /// (preflight с ошибкой, Telegram-реле down).
    /// </summary>
    public static (string Text, bool IsError)? DesyncEvent(string ev, string msg)
    {
        switch (ev)
        {
            case "snap":
            case "summary_ctx":
                return null; // служебка движка
            case "bytecut":
                // When both phrases appear, "remembered for this network" wins over "early cut".
                bool mem = msg.Contains("remembered for this network", StringComparison.Ordinal);
                bool early = msg.Contains("early cut", StringComparison.Ordinal);
                string why = mem ? "запомнено для этой сети" : early ? "ранний обрыв сразу после рукопожатия" : "прямые соединения рвутся";
                return ("Discord/сервис через сервер (" + why + "): " + msg, false);
            case "net_tunnel":
                return (msg.StartsWith("on", StringComparison.Ordinal) ? "вся сеть в туннель: " + msg
                    : msg.StartsWith("off", StringComparison.Ordinal) ? "вся сеть снова напрямую: " + msg : "net_tunnel: " + msg, false);
            case "netsel":
                return ("смена сети: " + msg, false);
            case "profile":
                return ("профиль обхода: " + msg, false);
            case "state":
                return ("состояние: " + msg, false);
            case "summary":
                return ("сводка: " + msg, false);
            case "video":
                return ("видео: " + msg, false);
            case "api_path":
                return ("путь API: " + msg, false);
            case "tg_relay":
                // Only a message beginning with "down" is an error.
                return ("Telegram-реле: " + msg, msg.StartsWith("down", StringComparison.Ordinal));
            case "preflight":
                return ("проверка узла: " + msg, PreflightFailed(msg));
            default:
                return (ev + ": " + msg, false);
        }
    }

    /// <summary>
    /// Телеметрия почты как строка журнала: по имени трека — русское описание
    /// итога и признак ошибки.
    /// </summary>
    public static (string Text, bool IsError) EmailTrack(string name)
    {
        string n = name ?? "";
        if (n.StartsWith("email_sheet_open_", StringComparison.Ordinal))
        {
            string rest = n[17..]; // after "email_sheet_open_"
            // The first underscore splits the rest in two: "email_sheet_open_settings_google"
            // gives "settings" and "google". With no underscore, or a leading one, the whole rest
            // is shown.
            int u = rest.IndexOf('_');
            return u <= 0 ? ("окно почты открыто: " + rest, false)
                : ("окно почты открыто: " + rest[..u] + ", вход " + rest[(u + 1)..], false);
        }
        if (n.StartsWith("email_code_sent_", StringComparison.Ordinal))
            return ("итог: код отправлен (" + n[16..] + ")", false);
        if (n.StartsWith("email_start_fail_", StringComparison.Ordinal))
            return ("итог: код не отправлен — " + n[17..], true);
        if (n.StartsWith("email_confirm_fail_", StringComparison.Ordinal))
            return ("итог: проверка не прошла — " + n[19..], true);
        if (n.StartsWith("email_claim_fail_", StringComparison.Ordinal))
            return ("итог: перенос не удался — " + n[17..], true);
        if (n.StartsWith("email_restore_subs_", StringComparison.Ordinal))
            return ("итог: подписок под почтой — " + n[19..], false);
        return n switch
        {
            "email_linked" => ("итог: почта привязана", false),
            "email_linked_no_code" => ("итог: почта привязана без кода", false),
            "email_changed" => ("итог: почта изменена", false),
            "email_claim_done" => ("итог: подписка перенесена на этот компьютер", false),
            "email_no_code_offer" => ("сервер предложил привязку без кода («Это ваша почта?»)", false),
            "email_restore_other_hint" => ("на компьютере привязана другая почта (подсказка)", false),
            "email_start_late_ignored" => ("поздний ответ на отправку кода проигнорирован", false),
            _ => (n, false),
        };
    }

    /// <summary>err=… в хвосте события preflight — только не прочерк и не пусто.</summary>
    private static bool PreflightFailed(string msg)
    {
        // Only the last "err=" counts, and only its first word. "err=- rtt=40" is not a failure,
        // "err=timeout rtt=0" is, and a message without "err=" never is.
        int i = msg.LastIndexOf("err=", StringComparison.Ordinal);
        if (i < 0) return false;
        string err = msg[(i + 4)..].Trim();
        int sp = err.IndexOf(' ');
        if (sp >= 0) err = err[..sp];
        return err.Length > 0 && err != "-";
    }

    // «сводка /main» — одна строка: факты из фиксированного состава; блока почты
    // нет — «нет блока», неизвестное значение — прочерком.
    public static string MainSummary(string trigger, long ms,
        bool? subActive, string? sub, string? subPanelState,
        bool? emailEnabled, bool? emailLinked, bool? emailChangeEnabled,
        string? avatarV, bool avatarPresent, bool profilePage,
        bool? keyDeleteRow, bool? logsInSettings, bool desync, bool netGuard)
    {
        var sb = new StringBuilder();
        sb.Append("/main ok (").Append(trigger).Append(", ").Append(ms).Append(" мс): ");
        sb.Append("sub_active=").Append(YesNo(subActive));
        if (!string.IsNullOrEmpty(sub)) sb.Append(" sub=").Append(sub);
        if (!string.IsNullOrEmpty(subPanelState)) sb.Append(" sub_panel=").Append(subPanelState);
        sb.Append("; email: ");
        // A null emailEnabled means the block is absent, and the linked and change flags are then
        // not printed at all.
        if (emailEnabled is null)
            sb.Append("нет блока");
        else
            sb.Append("enabled=").Append(YesNo(emailEnabled)).Append(" linked=").Append(YesNo(emailLinked))
              .Append(" change=").Append(YesNo(emailChangeEnabled));
        // avatarPresent decides. A present avatar with no version prints "v=—".
        sb.Append("; avatar: ").Append(!avatarPresent ? "нет" : "v=" + (avatarV ?? "—"));
        sb.Append("; profile_page=").Append(profilePage ? "есть" : "нет");
        sb.Append(" key_delete_row=").Append(YesNo(keyDeleteRow));
        sb.Append(" logs.show_in_settings=").Append(YesNo(logsInSettings));
        sb.Append(" desync=").Append(desync ? "есть" : "нет");
        sb.Append(" net_guard=").Append(netGuard ? "есть" : "нет");
        return sb.ToString();
    }

    // без capture-группы для самого кода — сам код в журнал не идёт
    private static readonly Regex CodeKeyRegex = new(
        "(?i)\\b(code|otp|pin|код(?:а)?)(\\s*[=:]\\s*)[\"']?[0-9A-Za-z\\-]{3,}[\"']?",
        RegexOptions.CultureInvariant);
}

/// <summary>
/// Правило записи в общий журнал: одно на точку входа, чтобы release по
/// построению не копил ничего.
/// </summary>
public static class JournalGate
{
    /// <summary>
    /// A release build without the tester flag gets false, so nothing is journaled.
    /// </summary>
    public static bool Enabled(bool debugBuild, bool testerBuild) => debugBuild || testerBuild;
}
