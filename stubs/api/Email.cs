// Stand-in for the backend HTTP API: its e-mail link, change and restore (no mail is sent).
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static TalriRia.StubApi.State;

namespace TalriRia.StubApi;

/// <summary>
/// E-mail link, change and restore. No mail is sent: the code is kept in state.email_codes and
/// printed to the console. Links live in each device's "email"; restore tokens in state.restore_tokens.
/// </summary>
public static class Email
{
    private const int CodeLength = 6, ExpiresMin = 10, ResendSec = 30, Attempts = 5, BlockMinutes = 10;
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static JsonObject Config(State state, JsonObject dev)
    {
        var c = (JsonObject)(state.Global["email"]?.DeepClone() ?? new JsonObject());
        var email = S(dev["email"]?["email"]);
        c["linked"] = B(dev["email"]?["linked"]);
        if (B(c["linked"]) && email != null) { c["email"] = email; c["email_masked"] = Mask(email); }
        return c;
    }

    public static string Mask(string email)
    {
        int at = email.IndexOf('@');
        return at <= 0 ? email : email[0] + new string('*', Math.Max(3, at - 1)) + email[at..];
    }

    private static bool Valid(string? e) =>
        e != null && e.Length <= 254 && e.IndexOf('@') is > 0 and var at && e.IndexOf('.', at) > at + 1 && !e.EndsWith('.') && !e.Contains(' ');

    private static IResult No(string typeError, string title, string message, JsonObject? extra = null, int status = 200)
    {
        var o = new JsonObject { ["status"] = false, ["type_error"] = typeError, ["title"] = title, ["message"] = message };
        State.Merge(o, extra);
        return Api.J(o, status);
    }

    private static bool Active(JsonObject dev) =>
        B(dev["subscription"]?["active"]) && L(dev["subscription"]?["expire_ts"]) is var e && (e == 0 || e > Now);

    public static IResult Start(State state, string device, JsonObject dev, JsonObject body)
    {
        var email = S(body["email"])?.Trim().ToLowerInvariant();
        var purpose = S(body["purpose"]) ?? "link";
        if (!B(state.Global["email"]?["enabled"])) return No("disabled", "Недоступно", "Привязка почты выключена");
        if (!Valid(email)) return No("bad_email", "Неверный адрес", "Проверьте адрес почты");
        bool linked = B(dev["email"]?["linked"]);
        if (purpose == "link" && linked) return No("already_linked", "Почта уже привязана", "К подписке уже привязана почта");
        if (purpose is "link" or "change" && !Active(dev)) return No("not_sub", "Нет подписки", "Почту можно привязать к активной подписке");
        if (purpose == "change" && !linked) return No("not_linked", "Почта не привязана", "Сначала привяжите почту");
        var codes = state.Map("email_codes");
        if (codes[email!] is JsonObject old && L(old["resend_at"]) > Now)
        {
            var wait = L(old["resend_at"]) - Now;
            return No("rate_limit", "Слишком часто", $"Повторить можно через {wait} с",
                new JsonObject { ["retry_after_sec"] = wait }, 429);
        }
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        codes[email!] = new JsonObject { ["code"] = code, ["purpose"] = purpose, ["device"] = device, ["issued_at"] = Now,
            ["expires_at"] = Now + ExpiresMin * 60, ["resend_at"] = Now + ResendSec, ["attempts_left"] = Attempts };
        Console.WriteLine($"[email] code for {email} ({purpose}, device {device}): {code}");
        return Api.J(new JsonObject { ["status"] = true, ["email"] = email, ["expires_min"] = ExpiresMin,
            ["resend_sec"] = ResendSec, ["code_length"] = CodeLength });
    }

    public static IResult Confirm(State state, string device, JsonObject dev, JsonObject body)
    {
        var email = S(body["email"])?.Trim().ToLowerInvariant() ?? "";
        var purpose = S(body["purpose"]) ?? "link";
        var codes = state.Map("email_codes");
        if (B(body["no_code"]) || codes[email] is not JsonObject rec || S(rec["purpose"]) != purpose || S(rec["device"]) != device)
            return No("no_code", "Код не запрошен", "Запросите код ещё раз");
        if (L(rec["expires_at"]) < Now) { codes.Remove(email); return No("expired", "Код истёк", "Запросите новый код"); }
        if (L(rec["attempts_left"]) <= 0)
            return No("code_blocked", "Слишком много попыток", "Попробуйте позже", new JsonObject { ["wait_minutes"] = BlockMinutes });
        if (S(body["code"]) != S(rec["code"]))
        {
            long left = L(rec["attempts_left"]) - 1;
            rec["attempts_left"] = left;
            // Two nodes: one JsonNode cannot have two parents.
            if (left <= 0) { rec["resend_at"] = Now + BlockMinutes * 60; rec["expires_at"] = Now + BlockMinutes * 60; }
            return left <= 0
                ? No("code_blocked", "Слишком много попыток", "Попробуйте позже", new JsonObject { ["wait_minutes"] = BlockMinutes })
                : No("wrong_code", "Неверный код", "Проверьте код из письма", new JsonObject { ["attempts_left"] = left });
        }
        codes.Remove(email);
        var reply = new JsonObject { ["status"] = true, ["email_masked"] = Mask(email) };
        if (purpose != "restore")
        {
            dev["email"] = new JsonObject { ["linked"] = true, ["email"] = email };
            return Api.J(reply);
        }
        var subs = new JsonArray();
        foreach (var (id, node) in state.Devices)
        {
            if (node is not JsonObject d || !B(d["email"]?["linked"]) || S(d["email"]?["email"]) != email) continue;
            long exp = L(d["subscription"]?["expire_ts"]);
            if (exp == 0 && !Active(d)) continue;
            bool active = Active(d), current = id == device;
            subs.Add(new JsonObject { ["sub_id"] = "sub-" + id, ["platform"] = "windows",
                ["title"] = S(d["subscription"]?["plan"]) ?? "monthly", ["date_sub"] = Date(exp),
                ["active"] = active, ["current"] = current, ["movable"] = active && !current });
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        state.Map("restore_tokens")[token] = new JsonObject { ["email"] = email, ["device"] = device, ["expires_at"] = Now + 3600 };
        reply["restore_token"] = token;
        reply["subs"] = subs;
        return Api.J(reply);
    }

    /// <summary>Moves a subscription found by restore onto this device, with the e-mail link.</summary>
    public static IResult Claim(State state, string device, JsonObject dev, JsonObject body)
    {
        var tokens = state.Map("restore_tokens");
        var token = S(body["restore_token"]) ?? "";
        if (tokens[token] is not JsonObject t || S(t["device"]) != device) return No("not_found", "Не найдено", "Начните восстановление заново");
        if (L(t["expires_at"]) < Now) { tokens.Remove(token); return No("expired", "Истекло", "Начните восстановление заново"); }
        var subId = S(body["sub_id"]) ?? "";
        var email = S(t["email"]);
        var src = subId.StartsWith("sub-") ? state.Devices[subId[4..]] as JsonObject : null;
        if (src == null || S(src["email"]?["email"]) != email) return No("not_found", "Подписка не найдена", "Выберите подписку из списка");
        if (Active(dev)) return No("have_sub", "Подписка уже есть", "На этом устройстве уже есть активная подписка");
        if (!Active(src)) return No("not_sub", "Подписка не активна", "Эта подписка уже закончилась");
        dev["subscription"] = src["subscription"]!.DeepClone();
        dev["email"] = new JsonObject { ["linked"] = true, ["email"] = email };
        src["subscription"] = new JsonObject { ["active"] = false, ["expire_ts"] = 0, ["auto_renew"] = false, ["plan"] = S(src["subscription"]?["plan"]) };
        src["email"] = new JsonObject { ["linked"] = false, ["email"] = null };
        tokens.Remove(token);
        return Api.J(new JsonObject { ["status"] = true, ["date_sub"] = Date(L(dev["subscription"]?["expire_ts"])),
            ["email_masked"] = Mask(email!), ["email_changed"] = false });
    }

    private static string Date(long ts) => ts > 0 ? DateTimeOffset.FromUnixTimeSeconds(ts).ToString("dd-MM-yyyy") : "";
}
