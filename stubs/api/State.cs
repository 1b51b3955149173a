// Stand-in for the backend HTTP API: what it knows, kept in memory as one JSON tree.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalriRia.StubApi;

/// <summary>
/// All the stand-in knows, as one JSON tree: "global" settings, "devices" by vendor id, and what
/// clients sent (client_logs, net_probe, desync_stats, sentry, email_codes, restore_tokens).
/// Callers hold <see cref="Lock"/> while they read or change it.
/// </summary>
public sealed class State
{
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public readonly object Lock = new();
    public JsonObject Root { get; } = Defaults();

    public JsonObject Global => (JsonObject)Root["global"]!;
    public JsonObject Devices => (JsonObject)Root["devices"]!;
    public JsonArray List(string name) => Root[name] as JsonArray ?? (JsonArray)(Root[name] = new JsonArray());
    public JsonObject Map(string name) => Root[name] as JsonObject ?? (JsonObject)(Root[name] = new JsonObject());

    /// <summary>The device's record; a new one starts unpaid.</summary>
    public JsonObject Device(string id)
    {
        if (Devices[id] is JsonObject d) return d;
        d = new JsonObject
        {
            ["subscription"] = new JsonObject { ["active"] = false, ["expire_ts"] = 0, ["auto_renew"] = false, ["plan"] = "monthly" },
            ["server"] = null, ["key_serial"] = 0, ["info"] = null,
            ["email"] = new JsonObject { ["linked"] = false, ["email"] = null },
            ["avatar"] = null, ["support"] = new JsonArray(), ["payments"] = new JsonArray()
        };
        Devices[id] = d;
        Root["last_device"] = id;
        return d;
    }

    /// <summary>Appends to a list and keeps its newest <paramref name="cap"/> items.</summary>
    public static void Append(JsonArray list, JsonNode item, int cap = 2000)
    {
        list.Add(item);
        while (list.Count > cap) list.RemoveAt(0);
    }

    /// <summary>JSON merge patch (RFC 7386): objects merge, null removes, anything else replaces.</summary>
    public static void Merge(JsonObject target, JsonNode? patch)
    {
        if (patch is not JsonObject p) return;
        foreach (var (key, value) in p.ToList())
        {
            if (value is null) target.Remove(key);
            else if (value is JsonObject vo && target[key] is JsonObject to) Merge(to, vo);
            else target[key] = value.DeepClone();
        }
    }

    public static bool B(JsonNode? n, bool def = false) => n is JsonValue v
        ? v.ToJsonString().Trim('"') switch { "true" or "1" => true, "false" or "0" => false, _ => def }
        : def;

    public static long L(JsonNode? n, long def = 0)
    {
        if (n is not JsonValue v) return def;
        var text = v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
        return long.TryParse(text, out var l) ? l
            : double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var d) ? (long)d : def;
    }

    public static string? S(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString()
        : null;

    private static JsonObject Defaults() => new()
    {
        ["global"] = new JsonObject
        {
            ["main_title"] = "TalriRia (тестовый стенд)",
            ["main_text_paid"] = "Подписка активна. Нажмите «Подключить».",
            ["main_text_unpaid"] = "Подписка не оформлена. Выберите тариф, чтобы подключиться.",
            ["keys_need_sub"] = true,
            ["servers"] = new JsonArray(
                Server("srv-1", "Тест-1", "127.0.0.11:51820"),
                Server("srv-2", "Тест-2", "127.0.0.12:51820"),
                Server("srv-3", "Тест-3", "127.0.0.13:51820")),
            ["plans"] = new JsonArray(
                Plan("Месяц", "199 ₽", "299 ₽", "monthly"),
                Plan("Год", "1990 ₽", "3588 ₽", "yearly")),
            ["routing_services"] = new JsonArray(
                Service("youtube", "YouTube", "youtube.com", "googlevideo.com", "ytimg.com"),
                Service("telegram", "Telegram", "telegram.org", "t.me"),
                Service("discord", "Discord", "discord.com", "discord.gg", "discordapp.com")),
            ["lists_version"] = "1",
            ["service_check"] = new JsonObject
            {
                ["enabled"] = true,
                ["items"] = new JsonArray(
                    Probe("youtube", "YouTube", "{tls}/generate_204", "Зарубежные"),
                    Probe("telegram", "Telegram", "{tls}/generate_204", "Зарубежные"),
                    Probe("discord", "Discord", "{tls}/generate_204", "Зарубежные"),
                    Probe("gosuslugi", "Госуслуги", "https://127.0.0.1:9/", "Российские", local: true)),
            },
            ["geoip"] = new JsonObject { ["version"] = "1", ["count"] = 1200 },
            ["faq"] = new JsonArray(
                new JsonObject { ["question"] = "Как подключиться?", ["answer"] = "Нажмите кнопку на главном экране." },
                new JsonObject { ["question"] = "Как отменить подписку?", ["answer"] = "Откройте «Моя подписка» и отключите автопродление." }),
            ["quick_replies"] = new JsonArray(
                new JsonObject { ["id"] = "no_connect", ["label"] = "Не подключается", ["query"] = "Не могу подключиться" },
                new JsonObject { ["id"] = "payment", ["label"] = "Оплата", ["query"] = "Вопрос по оплате" }),
            ["email"] = new JsonObject
            {
                ["enabled"] = true, ["restore_mode"] = "email", ["settings_save"] = true, ["settings_linked"] = true,
                ["settings_restore"] = true, ["home_restore"] = true, ["change_enabled"] = true, ["banner"] = false,
                ["domains"] = new JsonArray("gmail.com", "mail.ru", "yandex.ru")
            },
            ["logs"] = new JsonObject { ["enabled"] = true, ["interval_min"] = 1, ["path"] = "/client_logs" },
            ["net_probe"] = new JsonObject { ["enabled"] = true, ["path"] = "/net_probe" },
            ["desync"] = new JsonObject { ["stats"] = new JsonObject { ["path"] = "/desync_stats", ["minutes"] = 5 } },
            ["store_page"] = false,
            // The About sheet's texts (tariffs.depend about_view, about_view_2).
            ["about_view"] = "Тестовый стенд: защищённое соединение через серверы стенда.",
            ["about_view_2"] = "Подписка продлевается автоматически; отключить продление можно в «Моя подписка».",
            ["pay_base"] = null,
            ["renewal_nudges"] = null,
            ["home_offer"] = null,
            ["tariffs_accept"] = true,
            ["info"] = null,
            ["update"] = null,
            // Server-driven pages: main.launch_page / main.profile_page configs ("/pages/…" links are
            // made absolute) and the pages GET /pages/{name} serves.
            // Settings rows (main.always_on, main.update_check_row); a device's own value wins.
            ["always_on"] = null,
            ["update_check_row"] = true,
            ["launch_page"] = null,
            ["profile_page"] = null,
            ["pages"] = new JsonObject
            {
                ["launch"] = ServerPage("Новое в приложении", "Тестовая страница запуска со стенда.",
                    ("Написать в поддержку", "support"), ("Выбрать тариф", "paywall"), ("Закрыть", null)),
                ["profile"] = ServerPage("Профиль", "Тестовая страница профиля со стенда.",
                    ("Написать в поддержку", "support"), ("Закрыть", null))
            }
        },
        ["devices"] = new JsonObject(),
        ["last_device"] = null
    };

    private static JsonObject ServerPage(string title, string text, params (string Text, string? Open)[] buttons) =>
        new() { ["title"] = title, ["text"] = text, ["buttons"] = new JsonArray(buttons.Select(b =>
            (JsonNode?)new JsonObject { ["text"] = b.Text, ["open"] = b.Open }).ToArray()) };

    private static JsonObject Server(string id, string name, string endpoint) =>
        new() { ["id"] = id, ["name"] = name, ["endpoint"] = endpoint };

    private static JsonObject Plan(string name, string price, string high, string type) =>
        new() { ["name"] = name, ["price_current"] = price, ["price_high"] = high, ["type"] = type };

    /// <summary>A service-check item; "{tls}" in the URL stands for the stand-in's HTTPS address.</summary>
    private static JsonObject Probe(string id, string title, string url, string group, bool local = false) =>
        new() { ["id"] = id, ["title"] = title, ["url"] = url, ["group"] = group, ["local"] = local };

    private static JsonObject Service(string key, string name, params string[] domains) =>
        new() { ["key"] = key, ["name"] = name, ["domains"] = new JsonArray(domains.Select(d => (JsonNode?)d).ToArray()) };
}
