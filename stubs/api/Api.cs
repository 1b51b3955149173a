// Stand-in for the backend HTTP API: the program's endpoints, checked and answered from the stand-in's state.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static TalriRia.StubApi.State;

namespace TalriRia.StubApi;

/// <summary>The program's endpoints: each checks the request as the real backend would, then answers from <see cref="State"/>.</summary>
public sealed class Api(State state, Crypto crypto)
{
    private sealed record Req(string Device, JsonObject Body, string Base);

    private const int ClockWindowSec = 300;
    private readonly Dictionary<string, long> _nonces = new();
    private readonly Dictionary<string, byte[]> _files = new();

    public static IResult J(JsonNode? node, int status = 200) =>
        Results.Text(node?.ToJsonString(State.Json) ?? "null", "application/json; charset=utf-8", null, status);

    private static IResult Refuse(int status, string title, string message) =>
        J(new JsonObject { ["result"] = status, ["title"] = title, ["message"] = message }, status);

    public static string BaseOf(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private string Prefix => crypto.Str(1);

    /// <summary>This stand-in's HTTPS address (https://127.0.0.1:port), once it listens.</summary>
    public Func<string?> TlsBase { get; init; } = () => null;

    public static async Task<byte[]> ReadBody(HttpContext ctx)
    {
        using var ms = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>The program sends the signature under a header name it keeps hidden: any header whose value is it.</summary>
    private static bool SignedWith(HttpContext ctx, string hex) =>
        ctx.Request.Headers.Any(header => Crypto.SameHex(hex, header.Value.ToString()));

    /// <summary>
    /// Signature = hex HMAC-SHA256(key.N, raw body + X-Timestamp + X-Nonce); the timestamp within
    /// ±5 min and the nonce unused; the id field opens with AES key.M. Otherwise a refusal.
    /// </summary>
    private (Req?, IResult?) Verify(HttpContext ctx, byte[] body, int hmacKey, int aesKey, string idField)
    {
        var h = ctx.Request.Headers;
        string ts = h["X-Timestamp"].ToString(), nonce = h["X-Nonce"].ToString();
        if (ts.Length == 0 || nonce.Length == 0)
            return (null, Refuse(401, "Ошибка подписи", "Нет времени или nonce запроса"));
        var signed = body.Concat(Encoding.UTF8.GetBytes(ts + nonce)).ToArray();
        if (!SignedWith(ctx, crypto.HmacHex(hmacKey, signed)))
            return (null, Refuse(401, "Ошибка подписи", "Подпись запроса не прошла проверку"));
        if (!long.TryParse(ts, out var t) || Math.Abs(Now - t) > ClockWindowSec)
            return (null, Refuse(401, "Ошибка времени", "Время запроса расходится с сервером больше чем на 5 минут"));
        lock (_nonces)
        {
            foreach (var old in _nonces.Where(n => n.Value < Now - 2 * ClockWindowSec).Select(n => n.Key).ToList())
                _nonces.Remove(old);
            if (!_nonces.TryAdd(nonce, Now))
                return (null, Refuse(401, "Ошибка подписи", "Повтор запроса (nonce уже был)"));
        }
        JsonObject? json;
        try { json = JsonNode.Parse(body) as JsonObject; } catch { json = null; }
        if (json == null) return (null, Refuse(400, "Ошибка запроса", "Тело запроса не JSON-объект"));
        var device = crypto.OpenAes(aesKey, S(json[idField]));
        if (string.IsNullOrEmpty(device))
            return (null, Refuse(400, "Ошибка запроса", idField + " не расшифровывается"));
        return (new Req(device, json, BaseOf(ctx)), null);
    }

    /// <summary>POST {str.1}{name}: all signed VPN-API calls and the signed log paths named by /main.</summary>
    public async Task<IResult> Signed(HttpContext ctx, string name)
    {
        var body = await ReadBody(ctx);
        string? logKind;
        lock (state.Lock) logKind = LogKind(name);
        if (logKind == null && !Handlers.Contains(name))
            return Refuse(404, "Нет такого метода", name);
        var (req, fail) = Verify(ctx, body, 1, 4, "vendor_id");
        if (fail != null) { Log(name, null, "refused"); return fail; }
        lock (state.Lock)
        {
            var dev = state.Device(req!.Device);
            dev["last_seen"] = Now;
            state.Root["last_device"] = req.Device;
            if (S(req.Body["version_info"]) is { Length: > 0 } v) dev["version_info"] = v;
            var result = logKind != null ? Record(logKind, req) : name switch
            {
                "main" => Main(req, dev),
                "getkey" => Key(req.Device, dev, change: false),
                "change_server" => Key(req.Device, dev, change: true),
                "service_lists" => ServiceLists(),
                "geoip" => Results.Text(Geoip(), "text/plain; charset=utf-8"),
                "cancel_sub_api" => Cancel(dev),
                "check_app_version" => AppVersion(req, dev),
                "st_open" => B(state.Global["store_page"])
                    ? J(new JsonObject { ["result"] = 200, ["store"] = 3, ["link"] = req.Base + "/store" })
                    : Refuse(404, "Магазин выключен", "store_page выключен"),
                "email_start" => Email.Start(state, req.Device, dev, req.Body),
                "email_confirm" => Email.Confirm(state, req.Device, dev, req.Body),
                "email_claim" => Email.Claim(state, req.Device, dev, req.Body),
                "avatar_set" => AvatarSet(dev, S(req.Body["image"])),
                "avatar_get" => J(AvatarReply(dev, withImage: true)),
                _ => AvatarDelete(dev),
            };
            Log(name, req.Device, "ok");
            return result;
        }
    }

    private static readonly HashSet<string> Handlers = ["main", "getkey", "change_server", "service_lists", "geoip",
        "cancel_sub_api", "check_app_version", "st_open", "email_start", "email_confirm", "email_claim",
        "avatar_set", "avatar_get", "avatar_delete"];

    private static void Log(string what, string? device, string outcome) =>
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {what} device={device ?? "-"} {outcome}");

    /// <summary>Which signed log path of /main this name is: client_logs, net_probe or desync_stats.</summary>
    private string? LogKind(string name)
    {
        var g = state.Global;
        bool Is(JsonNode? path) => S(path)?.TrimStart('/') == name;
        return Is(g["logs"]?["path"]) ? "client_logs" : Is(g["net_probe"]?["path"]) ? "net_probe"
            : Is(g["desync"]?["stats"]?["path"]) ? "desync_stats" : null;
    }

    private IResult Record(string kind, Req req)
    {
        var body = (JsonObject)req.Body.DeepClone();
        body.Remove("vendor_id");
        body["vendor"] = req.Device;
        body["received_at"] = Now;
        Append(state.List(kind), body);
        return J(kind == "client_logs" ? new JsonObject { ["ack_seq"] = L(req.Body["to_seq"]) } : new JsonObject { ["ok"] = true });
    }

    // ---- subscription, keys, /main ----

    private static (bool Active, long Expire, bool AutoRenew, string Plan) Sub(JsonObject dev)
    {
        var s = dev["subscription"] as JsonObject ?? new JsonObject();
        bool active = B(s["active"]);
        long exp = L(s["expire_ts"]);
        if (active && exp == 0) s["expire_ts"] = exp = Now + 30 * 86400;
        return (active && exp > Now, exp, B(s["auto_renew"]), S(s["plan"]) ?? "monthly");
    }

    private JsonObject? PlanOf(string type) =>
        (state.Global["plans"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(p => S(p["type"]) == type);

    private JsonObject? ServerOf(JsonObject dev) =>
        (state.Global["servers"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(s => S(s["id"]) == S(dev["server"]));

    private static string KeyData(JsonObject server, string device, long serial) =>
        $"# TalriRia test key: server={S(server["id"])} device={device} issue={serial}\nEndpoint = {S(server["endpoint"])}\n";

    /// <summary>getkey keeps the device's server (or gives the least used one); change_server moves it to the next one.</summary>
    private IResult Key(string device, JsonObject dev, bool change)
    {
        var (active, _, _, _) = Sub(dev);
        if (B(state.Global["keys_need_sub"], true) && !active)
            return J(new JsonObject { ["keyData"] = "", ["result"] = 500, ["title"] = "Нет активной подписки", ["message"] = "Оформите подписку, чтобы подключиться." });
        var servers = (state.Global["servers"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        if (servers.Count == 0 || (change && servers.Count < 2))
            return J(new JsonObject { ["keyData"] = "", ["result"] = 500, ["title"] = "Нет серверов", ["message"] = "Другой сервер сейчас недоступен." });
        var current = ServerOf(dev);
        var next = current == null
            ? servers.OrderBy(s => state.Devices.Count(d => S(d.Value?["server"]) == S(s["id"]))).First()
            : change ? servers[(servers.IndexOf(current) + 1) % servers.Count] : current;
        dev["server"] = S(next["id"]);
        dev["key_serial"] = L(dev["key_serial"]) + 1;
        return J(new JsonObject { ["keyData"] = KeyData(next, device, L(dev["key_serial"])), ["result"] = 200, ["title"] = "", ["message"] = "" });
    }

    private IResult Cancel(JsonObject dev)
    {
        var (active, exp, _, _) = Sub(dev);
        if (!active)
            return J(new JsonObject { ["result"] = 0, ["title"] = "Нет подписки", ["message"] = "У этого устройства нет активной подписки." });
        dev["subscription"]!["auto_renew"] = false;
        return J(new JsonObject { ["result"] = 1, ["title"] = "Автопродление отключено",
            ["message"] = "Подписка действует до " + DateTimeOffset.FromUnixTimeSeconds(exp).ToString("dd.MM.yyyy") });
    }

    private IResult Main(Req req, JsonObject dev)
    {
        var g = state.Global;
        if (req.Body["env"] is JsonObject env) dev["env"] = env.DeepClone();
        var (active, exp, autoRenew, planType) = Sub(dev);
        var server = ServerOf(dev);
        var avatar = (JsonObject)AvatarReply(dev, false)["avatar"]!.DeepClone();
        var main = new JsonObject
        {
            // The client's button types: "payment" and "exp" mean no access, anything else access.
            ["main_btn"] = active ? "connect" : exp > 0 ? "exp" : "payment",
            ["main_btn_text"] = active ? "Подключить" : exp > 0 ? "Продлить" : "Выбрать тариф",
            ["main_title"] = S(g["main_title"]),
            ["main_text"] = S(g[active ? "main_text_paid" : "main_text_unpaid"]),
            ["second_btn_visible"] = false,
            ["sub"] = active ? "1" : "0",
            ["support_link_api"] = req.Base + Prefix + "support",
            ["conditions_link"] = req.Base + "/offer",
            ["renewal_nudges"] = g["renewal_nudges"]?.DeepClone(),
            ["home_offer"] = g["home_offer"]?.DeepClone(),
            ["geoip_version"] = S(g["geoip"]?["version"]),
            ["sub_active"] = active,
            ["sub_expire_ts"] = exp,
            ["server_time"] = Now,
            ["avatar"] = avatar,
            ["email"] = Email.Config(state, dev),
            ["logs"] = g["logs"]?.DeepClone(),
            ["net_probe"] = g["net_probe"]?.DeepClone(),
            ["desync"] = g["desync"]?.DeepClone(),
            ["net_guard"] = g["net_guard"]?.DeepClone(),
            ["net_profile"] = g["net_profile"]?.DeepClone(),
            ["smart_status"] = g["smart_status"]?.DeepClone(),
            ["service_check"] = ServiceCheck(),
        };
        main["launch_page"] = PageConfig(dev["launch_page"] ?? g["launch_page"], req.Base);
        main["profile_page"] = PageConfig(dev["profile_page"] ?? g["profile_page"], req.Base);
        // Settings: always-on VPN (true, or {"enabled","sub_guard","remind_days","dead_after_s"}) and the update-check row.
        main["always_on"] = (dev["always_on"] ?? g["always_on"])?.DeepClone();
        main["update_check_row"] = (dev["update_check_row"] ?? g["update_check_row"])?.DeepClone();
        if (active && server != null)
        {
            main["key_data"] = KeyData(server, req.Device, L(dev["key_serial"]));
            main["key_ip"] = S(server["endpoint"])?.Split(':')[0];
        }
        var plan = PlanOf(planType);
        // The client's sub_panel states (SubPanelLogic).
        string panelState = active ? (autoRenew ? "active_recurring" : "active_manual") : exp > 0 ? "expired" : "none";
        var reply = new JsonObject
        {
            ["main"] = main,
            ["tariffs"] = new JsonObject
            {
                ["plans"] = g["plans"]?.DeepClone(),
                // Home shows its offer only while accept is false.
                ["accept"] = B(g["tariffs_accept"], true),
                ["agree_reccur"] = true,
                ["depend"] = new JsonObject { ["papi"] = req.Base + "/papi/activate", ["title_label"] = "Тарифы",
                    ["description_label"] = "Тестовый стенд: оплата не проводится", ["price"] = S(plan?["price_current"]) ?? "",
                    ["about_view"] = S(g["about_view"]), ["about_view_2"] = S(g["about_view_2"]) },
                ["store_page"] = new JsonObject { ["enabled"] = B(g["store_page"]) },
            },
            // global.routing may set enabled, show_mode_tab, allowed_modes (0 smart, 1 full, 2 sites), allow_custom_domain and default_mode.
            ["routing"] = new JsonObject
            {
                ["enabled"] = B(g["routing"]?["enabled"], true),
                ["show_mode_tab"] = B(g["routing"]?["show_mode_tab"], true),
                ["allowed_modes"] = g["routing"]?["allowed_modes"]?.DeepClone() ?? new JsonArray(0, 1, 2),
                ["allow_custom_domain"] = B(g["routing"]?["allow_custom_domain"], true),
                ["default_mode"] = g["routing"]?["default_mode"]?.DeepClone(),
                ["kill_switch"] = false,
                ["services"] = g["routing_services"]?.DeepClone(),
                ["lists_version"] = S(g["lists_version"]),
            },
            ["faq"] = g["faq"]?.DeepClone(),
            ["sub_panel"] = new JsonObject
            {
                ["state"] = panelState,
                ["plan_name"] = S(plan?["name"]) ?? "",
                ["price"] = S(plan?["price_current"]) ?? "",
                ["valid_until"] = exp > 0 ? exp : null,
                ["next_billing_date"] = active && autoRenew ? exp : null,
                ["auto_renew"] = active && autoRenew,
                ["can_cancel"] = active && autoRenew,
                ["primary_cta"] = panelState switch
                {
                    "none" => new JsonObject { ["text"] = "Оформить подписку", ["action"] = "buy", ["link"] = "" },
                    "expired" => new JsonObject { ["text"] = "Продлить", ["action"] = "renew", ["link"] = "" },
                    _ => new JsonObject { ["text"] = "", ["action"] = "none", ["link"] = "" },
                },
            },
            ["support_config"] = new JsonObject { ["quick_replies"] = g["quick_replies"]?.DeepClone(),
                ["manage_subscription_button"] = true, ["telegram_button"] = false, ["operator_button"] = true },
            ["sub_active"] = active,
            ["sub_expire_ts"] = exp,
            ["server_time"] = Now,
            ["email"] = Email.Config(state, dev),
        };
        if ((dev["info"] as JsonObject ?? g["info"] as JsonObject) is { } info) reply["info"] = info.DeepClone();
        return J(reply);
    }

    /// <summary>global.service_check with "{tls}" in its item URLs replaced by this stand-in's HTTPS address.</summary>
    private JsonNode? ServiceCheck()
    {
        if (state.Global["service_check"] is not JsonObject config) return null;
        var copy = (JsonObject)config.DeepClone();
        foreach (var item in (copy["items"] as JsonArray)?.OfType<JsonObject>() ?? [])
            if (S(item["url"]) is { } url) item["url"] = url.Replace("{tls}", TlsBase() ?? "");
        return copy;
    }

    private IResult ServiceLists()
    {
        var services = new JsonObject();
        foreach (var s in (state.Global["routing_services"] as JsonArray)?.OfType<JsonObject>() ?? [])
            services[S(s["key"]) ?? ""] = s["domains"]?.DeepClone();
        return J(new JsonObject { ["version"] = S(state.Global["lists_version"]), ["services"] = services });
    }

    /// <summary>global.geoip.count /24 lines, shifted by the version so each version differs.</summary>
    private string Geoip()
    {
        var g = state.Global["geoip"];
        long count = L(g?["count"], 1200), shift = (S(g?["version"]) ?? "").Sum(c => c) * 4096L;
        var sb = new StringBuilder();
        for (long i = 0; i < count; i++)
        {
            long n = i + shift;
            sb.Append(5 + n / 65536 % 90).Append('.').Append(n / 256 % 256).Append('.').Append(n % 256).Append(".0/24\n");
        }
        return sb.ToString();
    }

    // ---- update offer and its file ----

    /// <summary>
    /// global.update offered to clients older than its target_version; "file" names a /files/ entry
    /// (msi_url, size and msi_sha256 then describe it). Otherwise an update block with no
    /// update_type: the program reads that as "you have the latest version".
    /// </summary>
    private IResult AppVersion(Req req, JsonObject dev)
    {
        var u = state.Global["update"] as JsonObject;
        if (u != null && Version.TryParse(S(u["target_version"]), out var target)
                      && Version.TryParse(S(dev["version_info"]), out var have) && have >= target)
            u = null;
        if (u == null) return J(new JsonObject { ["update"] = new JsonObject(), ["request"] = "no update" });
        var offer = (JsonObject)u.DeepClone();
        if (S(offer["file"]) is { Length: > 0 } name)
        {
            offer.Remove("file");
            var bytes = FileBytes(name);
            offer["msi_url"] = req.Base + "/files/" + Uri.EscapeDataString(name);
            offer["size"] = bytes.Length;
            offer["msi_sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
        return J(new JsonObject { ["update"] = offer, ["request"] = "update" });
    }

    /// <summary>An uploaded file, else 256 KiB made from the name.</summary>
    public byte[] FileBytes(string name)
    {
        lock (_files)
        {
            if (_files.TryGetValue(name, out var b)) return b;
            var data = new byte[256 * 1024];
            var seed = Encoding.UTF8.GetBytes(name);
            for (int i = 0; i < data.Length; i += 32)
                SHA256.HashData(seed.Concat(BitConverter.GetBytes(i)).ToArray()).CopyTo(data, i);
            return _files[name] = data;
        }
    }

    public JsonObject PutFile(string name, byte[] data)
    {
        lock (_files) _files[name] = data;
        return new JsonObject { ["name"] = name, ["size"] = data.Length, ["sha256"] = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant() };
    }

    // ---- avatar ----

    private const int AvatarSide = 256, AvatarMaxKb = 300;

    private static JsonObject AvatarReply(JsonObject dev, bool withImage)
    {
        var av = dev["avatar"] as JsonObject;
        var info = new JsonObject { ["edit"] = true, ["side"] = AvatarSide, ["max_kb"] = AvatarMaxKb };
        if (av != null) info["v"] = S(av["v"]);
        var reply = new JsonObject { ["status"] = true, ["avatar"] = info };
        if (withImage && av != null) reply["image"] = S(av["image"]);
        return reply;
    }

    private static IResult AvatarSet(JsonObject dev, string? image)
    {
        byte[]? data;
        try { data = Convert.FromBase64String(image ?? ""); } catch (FormatException) { data = null; }
        if (data is not { Length: > 3 } || data[0] != 0xFF || data[1] != 0xD8 || data[2] != 0xFF)
            return J(new JsonObject { ["status"] = false, ["type_error"] = "bad_image", ["message"] = "Не получилось прочитать картинку. Выберите другую" });
        if (data.Length > AvatarMaxKb * 1024)
            return J(new JsonObject { ["status"] = false, ["type_error"] = "too_big", ["message"] = "Картинка слишком большая" });
        dev["avatar"] = new JsonObject { ["image"] = image, ["v"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x") };
        return J(AvatarReply(dev, false));
    }

    private static IResult AvatarDelete(JsonObject dev)
    {
        dev["avatar"] = null;
        return J(AvatarReply(dev, false));
    }

    // ---- support chat and PAPI ----

    /// <summary>POST {str.1}support: constant signature Hmac(key.3, str.3), vendor_id under AES key.5.</summary>
    public async Task<IResult> Support(HttpContext ctx)
    {
        var body = await ReadBody(ctx);
        if (!SignedWith(ctx, crypto.HmacHex(3, crypto.Str(3))))
        { Log("support", null, "refused"); return Refuse(401, "Ошибка подписи", "Подпись поддержки не прошла проверку"); }
        JsonObject? json;
        try { json = JsonNode.Parse(body) as JsonObject; } catch { json = null; }
        var device = crypto.OpenAes(5, S(json?["vendor_id"]));
        var text = S(json?["message_text"]);
        if (string.IsNullOrEmpty(device) || string.IsNullOrWhiteSpace(text))
            return Refuse(400, "Ошибка запроса", "vendor_id не расшифровывается или сообщение пустое");
        lock (state.Lock)
        {
            var chat = state.Device(device)["support"] as JsonArray ?? new JsonArray();
            state.Devices[device]!["support"] = chat;
            long n = chat.Count(m => S(m?["from"]) == "user") + 1;
            var shortText = text.Length > 60 ? text[..60] + "…" : text;
            var answer = $"Поддержка (тестовый стенд): получили ваше сообщение №{n} «{shortText}» ({text.Length} симв.).";
            Append(chat, new JsonObject { ["from"] = "user", ["text"] = text, ["ts"] = Now }, 500);
            Append(chat, new JsonObject { ["from"] = "support", ["text"] = answer, ["ts"] = Now }, 500);
            Log("support", device, "ok");
            return J(new JsonObject { ["response"] = answer });
        }
    }

    /// <summary>POST /papi/activate: signed with key.2, user under AES key.5; a payment page, never a paid subscription.</summary>
    public async Task<IResult> Papi(HttpContext ctx)
    {
        var (req, fail) = Verify(ctx, await ReadBody(ctx), 2, 5, "user");
        if (fail != null) { Log("papi", null, "refused"); return fail; }
        lock (state.Lock)
        {
            var type = S(req!.Body["subscribe_type"]) ?? "";
            var plan = PlanOf(type);
            if (plan == null)
                return J(new JsonObject { ["result"] = 500, ["title"] = "Тариф не найден", ["message"] = $"Нет тарифа «{type}»" });
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
            var payment = new JsonObject { ["id"] = id, ["device"] = req.Device, ["plan"] = type, ["name"] = S(plan["name"]),
                ["price"] = S(plan["price_current"]), ["created_at"] = Now, ["views"] = 0 };
            state.Map("payments")[id] = payment;
            Append((JsonArray)(state.Device(req.Device)["payments"] ??= new JsonArray()), id, 100);
            Log("papi", req.Device, "payment " + id);
            // global.pay_base moves the payment pages elsewhere (e.g. to a host that does not answer).
            var payBase = S(state.Global["pay_base"]) is { Length: > 0 } b ? b.TrimEnd('/') : req.Base;
            return J(new JsonObject { ["result"] = 200, ["link"] = payBase + "/pay/" + id, ["title"] = "", ["message"] = "" });
        }
    }

    public IResult PayPage(string id)
    {
        lock (state.Lock)
        {
            if (state.Map("payments")[id] is not JsonObject p) return Results.NotFound();
            p["views"] = L(p["views"]) + 1;
            return Html($"Оплата {Esc(S(p["name"]))}",
                $"<p>Тариф: {Esc(S(p["name"]))} — {Esc(S(p["price"]))}</p><p>Заказ {Esc(id)}.</p>" +
                "<p>Это тестовый стенд: оплата не проводится, подписка не меняется.</p>");
        }
    }

    /// <summary>The offer the subscription page links to (main.conditions_link).</summary>
    public IResult OfferPage()
    {
        lock (state.Lock)
            return Html("Оферта", "<p>Тестовый стенд: условия подписки. Оплата не проводится.</p>" + string.Concat(
                (state.Global["plans"] as JsonArray)?.OfType<JsonObject>()
                    .Select(p => $"<p>{Esc(S(p["name"]))}: {Esc(S(p["price_current"]))}, продлевается автоматически.</p>") ?? []));
    }

    /// <summary>A launch_page / profile_page config (device's, else global) with its "/..." link and alt made absolute.</summary>
    private static JsonNode? PageConfig(JsonNode? config, string baseUrl)
    {
        if (config is not JsonObject o) return null;
        var copy = (JsonObject)o.DeepClone();
        string? Abs(string? link) => link != null && link.StartsWith('/') ? baseUrl + link : link;
        if (copy["link"] is JsonValue) copy["link"] = Abs(S(copy["link"]));
        if (copy["alt"] is JsonArray alt)
            copy["alt"] = new JsonArray(alt.Select(a => (JsonNode?)Abs(S(a))).ToArray());
        return copy;
    }

    /// <summary>
    /// GET /pages/{name}: global.pages[name] as plain HTML, its buttons are close2 links in the scheme
    /// the program takes back from the browser (dismiss://close2?open=support, …); counts the views.
    /// </summary>
    public IResult ServerPage(string name)
    {
        lock (state.Lock)
        {
            if (state.Global["pages"]?[name] is not JsonObject page) return Results.NotFound();
            page["views"] = L(page["views"]) + 1;
            var buttons = (page["buttons"] as JsonArray)?.OfType<JsonObject>().Select(b =>
                $"<p><a href=\"dismiss://close2{(S(b["open"]) is { } open ? "?open=" + Uri.EscapeDataString(open) : "")}\">{Esc(S(b["text"]))}</a></p>");
            return Html(Esc(S(page["title"])), $"<p>{Esc(S(page["text"]))}</p>" + string.Concat(buttons ?? []));
        }
    }

    public IResult StorePage()
    {
        lock (state.Lock)
            return Html("Тарифы", string.Concat((state.Global["plans"] as JsonArray)?.OfType<JsonObject>()
                .Select(p => $"<p>{Esc(S(p["name"]))}: {Esc(S(p["price_current"]))}</p>") ?? []));
    }

    private static string Esc(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    private static IResult Html(string title, string body) => Results.Content(
        $"<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>",
        "text/html; charset=utf-8");
}
