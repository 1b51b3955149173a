using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalriRia.Services;

namespace TalriRia.Tests;

/// <summary>What the tests read and set in the stand-ins beside the program: the backend's /_test/ state and the VPN service's pipe.</summary>
static class StandIns
{
    public static readonly HttpClient Http = new();
    public static string Api => (Environment.GetEnvironmentVariable("TALRIRIA_API_URL") ?? "http://127.0.0.1:18080").TrimEnd('/');
    public static string Device => HardwareIdService.Instance.GetVendorId();

    /// <summary>The backend stand-in's state (GET), or a patch merged into it (POST): the global part, or a device's.</summary>
    public static async Task<JsonNode> State(string? patch = null, string? device = null)
    {
        var url = Api + "/_test/state" + (device == null ? "" : "?device=" + Uri.EscapeDataString(device));
        using var reply = patch == null ? await Http.GetAsync(url)
            : await Http.PostAsync(url, new StringContent(patch, Encoding.UTF8, "application/json"));
        reply.EnsureSuccessStatusCode();
        return JsonNode.Parse(await reply.Content.ReadAsStringAsync())!;
    }

    /// <summary>One command to the VPN service stand-in; returns its reply's data.</summary>
    public static async Task<JsonElement> Service(string command, object? data = null)
    {
        using var pipe = new NamedPipeClientStream(".", new VpnService().PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(2000);
        var request = JsonSerializer.SerializeToUtf8Bytes(new { command, data = data ?? new { } }).Append((byte)'\n').ToArray();
        var reply = await IpcJsonExchange.ExchangeAsync<JsonElement>(pipe, request, new JsonSerializerOptions(), () => { }, default);
        return reply.GetProperty("data");
    }
}
