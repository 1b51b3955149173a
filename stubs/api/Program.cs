// TalriRia.StubApi: local stand-in for the program's backend API, for development and tests.
// It listens on 127.0.0.1 (default http://127.0.0.1:18080; also HTTPS on a free port for the
// service check's probes), checks request signatures and opens
// the encrypted vendor ids with the TEST keys of stubs/test-keys.conf (env SYTARO_CONFIG
// overrides; the sytaro stand-in reads the same file), keeps per-device state and answers from it.
// Run: dotnet run --project stubs/api [-- --urls http://127.0.0.1:18080]
// Test/admin API under /_test/ (see the routes below). No real payments, mail or VPN servers.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using TalriRia.StubApi;

var builder = WebApplication.CreateBuilder(args);
// Besides the API's address, an HTTPS listener on a free loopback port with a self-signed
// certificate: the service check's probes (global.service_check, "{tls}" in its URLs) reach it.
var urls = builder.Configuration["urls"] is { Length: > 0 } given ? given : "http://127.0.0.1:18080";
builder.WebHost.UseUrls(urls + ";https://127.0.0.1:0");
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = SelfSigned()));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var crypto = Crypto.Load(builder.Configuration["keys"]);
var state = new State();
var api = new Api(state, crypto) { TlsBase = () => app.Urls.FirstOrDefault(u => u.StartsWith("https://")) };
var prefix = crypto.Str(1) is { Length: > 0 } p ? p : "/api/";
Console.WriteLine($"[stub-api] keys: {crypto.Source}; API prefix {prefix}");

// The program's calls.
app.MapPost(prefix + "support", (Delegate)((HttpContext ctx) => api.Support(ctx)));
app.MapPost(prefix + "{**name}", (HttpContext ctx, string name) => api.Signed(ctx, name));
app.MapPost("/papi/activate", (Delegate)((HttpContext ctx) => api.Papi(ctx)));
app.MapGet("/pay/{id}", api.PayPage);
app.MapGet("/store", api.StorePage);
app.MapGet("/pages/{name}", (string name) => api.ServerPage(name));
app.MapGet("/offer", api.OfferPage);
app.MapGet("/files/{name}", (string name) => Results.Bytes(api.FileBytes(name), "application/octet-stream", name));
app.MapGet("/generate_204", () => Results.StatusCode(204));

// Sentry: DSN http://<key>@127.0.0.1:18080/<project> posts here.
app.MapPost("/api/{project:int}/envelope", (HttpContext ctx, int project) => SentryIn(ctx, project, "envelope"));
app.MapPost("/api/{project:int}/store", (HttpContext ctx, int project) => SentryIn(ctx, project, "store"));

// Test/admin API.
app.MapGet("/_test/state", () => { lock (state.Lock) return Api.J(state.Root); });
app.MapPost("/_test/state", async (HttpContext ctx) =>
{
    JsonNode? patch;
    try { patch = JsonNode.Parse(await Api.ReadBody(ctx)); } catch { patch = null; }
    if (patch is not JsonObject) return Results.BadRequest("a JSON object is expected");
    var which = ctx.Request.Query["device"].ToString();
    lock (state.Lock)
    {
        JsonObject result;
        if (which.Length == 0) { State.Merge(state.Global, patch); result = state.Global; }
        else
        {
            var ids = which == "*" ? state.Devices.Select(d => d.Key).ToList()
                : which == "last" ? [State.S(state.Root["last_device"]) ?? ""] : [which];
            if (ids.Any(id => id.Length == 0)) return Results.NotFound("no device seen yet");
            result = new JsonObject();
            foreach (var id in ids)
            {
                State.Merge(state.Device(id), patch);
                result[id] = state.Devices[id]!.DeepClone();
            }
        }
        return Api.J(result);
    }
});
app.MapGet("/_test/email-code", (string email) =>
{
    lock (state.Lock)
        return state.Map("email_codes")[email.Trim().ToLowerInvariant()] is JsonObject rec
            ? Api.J(new JsonObject { ["email"] = email.Trim().ToLowerInvariant(), ["code"] = rec["code"]?.DeepClone(),
                ["purpose"] = rec["purpose"]?.DeepClone(), ["device"] = rec["device"]?.DeepClone(),
                ["expires_at"] = rec["expires_at"]?.DeepClone(), ["attempts_left"] = rec["attempts_left"]?.DeepClone() })
            : Results.NotFound();
});
app.MapGet("/_test/logs", () =>
{
    lock (state.Lock)
        return Api.J(new JsonObject { ["client_logs"] = state.List("client_logs").DeepClone(),
            ["net_probe"] = state.List("net_probe").DeepClone(), ["desync_stats"] = state.List("desync_stats").DeepClone() });
});
app.MapGet("/_test/sentry", () => { lock (state.Lock) return Api.J(new JsonObject { ["events"] = state.List("sentry").DeepClone() }); });
app.MapPost("/_test/files/{name}", async (HttpContext ctx, string name) => Api.J(api.PutFile(name, await Api.ReadBody(ctx))));

app.Run();

static X509Certificate2 SelfSigned()
{
    using var rsa = RSA.Create(2048);
    var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(System.Net.IPAddress.Loopback);
    req.CertificateExtensions.Add(san.Build());
    using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}

// Keeps what a Sentry SDK sends: each envelope item's type and payload (JSON when it parses).
async Task<IResult> SentryIn(HttpContext ctx, int project, string kind)
{
    var raw = await Api.ReadBody(ctx);
    var enc = ctx.Request.Headers.ContentEncoding.ToString();
    if (enc.Length > 0)
    {
        using Stream z = enc switch
        {
            "gzip" => new GZipStream(new MemoryStream(raw), CompressionMode.Decompress),
            "deflate" => new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress),
            "br" => new BrotliStream(new MemoryStream(raw), CompressionMode.Decompress),
            _ => new MemoryStream(raw),
        };
        using var ms = new MemoryStream();
        await z.CopyToAsync(ms);
        raw = ms.ToArray();
    }
    JsonNode? Parse(byte[] b) { try { return JsonNode.Parse(b); } catch { return Encoding.UTF8.GetString(b); } }
    var items = new JsonArray();
    JsonNode? header = null;
    if (kind == "store") items.Add(new JsonObject { ["type"] = "event", ["payload"] = Parse(raw) });
    else
    {
        int pos = 0;
        byte[] Line()
        {
            int end = Array.IndexOf(raw, (byte)'\n', pos);
            if (end < 0) end = raw.Length;
            var line = raw[pos..end];
            pos = Math.Min(raw.Length, end + 1);
            return line;
        }
        header = Parse(Line());
        while (pos < raw.Length)
        {
            var itemHeader = Parse(Line()) as JsonObject;
            if (itemHeader == null) continue;
            byte[] payload;
            if (itemHeader["length"] is { } len && State.L(len) is var n && n >= 0 && pos + n <= raw.Length)
            {
                payload = raw[pos..(pos + (int)n)];
                pos = Math.Min(raw.Length, pos + (int)n + 1);
            }
            else payload = Line();
            items.Add(new JsonObject { ["type"] = State.S(itemHeader["type"]), ["payload"] = Parse(payload) });
        }
    }
    var id = State.S(header?["event_id"]) ?? State.S((items.FirstOrDefault()?["payload"] as JsonObject)?["event_id"])
             ?? Guid.NewGuid().ToString("N");
    lock (state.Lock)
    {
        State.Append(state.List("sentry"), new JsonObject { ["received_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["project"] = project, ["kind"] = kind, ["auth"] = ctx.Request.Headers["X-Sentry-Auth"].ToString(),
            ["header"] = header?.DeepClone(), ["items"] = items }, 500);
    }
    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] sentry {kind} {items.Count} item(s)");
    return Api.J(new JsonObject { ["id"] = id });
}
