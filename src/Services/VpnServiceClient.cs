/*
 * Client of the local VPN service (TalriRiaManager). Every call sends one line
 * {"command":"<name>","data":{...}} over a byte-mode named pipe and reads one reply line
 * {"success","message","data"} through IpcJsonExchange. Calls are serialized by a SemaphoreSlim,
 * the pipe is kept open between calls and reopened after any failure. A failure never escapes to
 * the caller: typed calls return null, command calls return a CommandResponse with Success false.
 * The pipe name is TalriRiaManager unless TALRIRIA_SERVICE_PIPE names another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services;

/// <summary>Talks to the Windows VPN service over local IPC, one request at a time.</summary>
public class VpnService
{
    private const string Tag = "VpnService";
    private const int ConnectTimeoutMs = 2000;
    private const int DefaultTimeoutMs = 15000;
    private const int ConnectCommandTimeoutMs = 45000;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _pipeName;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private NamedPipeClientStream? _pipe;
    /// <summary>Set after a logged failure, so a service that stays down is logged once and not
    /// on every poll.</summary>
    private bool _down;

    /// <summary>Signed API client for the services that post reports (NetProbe, LogShip). Null
    /// when the API configuration could not be loaded.</summary>
    public VpnApiClient? ApiClient { get; }

    public VpnService()
    {
        var name = Environment.GetEnvironmentVariable("TALRIRIA_SERVICE_PIPE");
        _pipeName = string.IsNullOrWhiteSpace(name) ? "TalriRiaManager" : name.Trim();
        try
        {
            ApiClient = new VpnApiClient(VpnApiClient.GetSharedHttpClient(), ApiConfig.LoadFromEnvironment(),
                new CryptoService(FileLogger.Instance), HardwareIdService.Instance, FileLogger.Instance);
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError(Tag, "API client unavailable", ex);
        }
    }

    /// <summary>A client of the service on another pipe (tests).</summary>
    internal VpnService(string pipeName) : this() => _pipeName = pipeName;

    /// <summary>The pipe the service listens on.</summary>
    public string PipeName => _pipeName;

    // ---- tunnel ----

    public Task<CommandResponse> ConnectAsync(string keyData) =>
        CommandAsync("connect", new { keyData }, ConnectCommandTimeoutMs);

    public Task<CommandResponse> DisconnectAsync() => CommandAsync("disconnect", null);

    public Task<VpnStatus?> GetStatusAsync() => QueryAsync<VpnStatus>("get_status", null);

    public Task<NetStatusLite?> GetNetStatusAsync() => QueryAsync<NetStatusLite>("get_net_status", null);

    /// <summary>Service-side reachability check of a domestic and a foreign target.</summary>
    public Task<HealthProbeResult?> HealthProbeAsync(int timeoutMs = 5000) =>
        QueryAsync<HealthProbeResult>("health_probe", new { timeoutMs }, timeoutMs + DefaultTimeoutMs);

    // ---- traffic ----

    public Task<TrafficStats?> GetTrafficStatsAsync() => QueryAsync<TrafficStats>("get_traffic_stats", null);

    /// <summary>Traffic-monitor snapshot. action is "start", "get", "reset" or "stop".</summary>
    public Task<JsonElement?> TrafficMonitorAsync(string action) => DataAsync("traffic_monitor", new { action });

    // ---- routing ----

    /// <summary>mode is "full", "smart" or "sites"; services are the selected service ids,
    /// domains the user's own sites, modules each service's module text (its domains, one a line)
    /// and geoip the smart mode's address list (one range a line).</summary>
    public Task<CommandResponse> SetRoutingModeAsync(string mode, IEnumerable<string>? services = null,
        IEnumerable<string>? domains = null, IDictionary<string, string?>? modules = null, string? geoip = null) =>
        CommandAsync("set_routing_mode", new
        {
            mode,
            services = services?.ToArray() ?? [],
            domains = domains?.ToArray() ?? [],
            modules,
            geoip,
        });

    // ---- always-on ----

    /// <summary>AlwaysOnSubGuard.ServicePayload: em keeps the tunnel up on its own, scg lets the
    /// service stop it once the subscription has been dead for deadAfter seconds.</summary>
    public Task<CommandResponse> SetAlwaysOnAsync(bool em, bool scg, int deadAfter) =>
        CommandAsync("set_always_on", new { em, scg, deadAfter });

    // ---- desync ----

    /// <summary>Hands the service a desync profile bundle. An empty bundle clears the profile and
    /// reports NoProfile; text that is not JSON is not sent.</summary>
    public async Task<DesyncDeliveryResult> SetDesyncProfileAsync(string bundleJson)
    {
        bundleJson ??= "";
        if (bundleJson.Trim().Length > 0 && !IsJson(bundleJson))
            return new DesyncDeliveryResult(DesyncDeliveryKind.InvalidInput);
        var reply = await SendAsync(DesyncProfileRequestData.Command,
            new DesyncProfileRequestData(bundleJson), DefaultTimeoutMs).ConfigureAwait(false);
        if (reply == null)
            return new DesyncDeliveryResult(DesyncDeliveryKind.Unavailable);
        var d = reply.Data is { ValueKind: JsonValueKind.Object } o ? o : default;
        long revision = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("revision", out var r) &&
                        r.TryGetInt64(out var rv) ? rv : 0;
        bool enabled = Flag(d, "enabled"), active = Flag(d, "active");
        if (!reply.Success)
        {
            FileLogger.Instance.LogWarning(Tag, "desync profile rejected: " + reply.Message);
            return new DesyncDeliveryResult(DesyncDeliveryKind.Rejected, revision, enabled, active);
        }
        var kind = enabled ? DesyncDeliveryKind.Accepted : DesyncDeliveryKind.NoProfile;
        return new DesyncDeliveryResult(kind, revision, enabled, active);
    }

    public Task<JsonElement?> DesyncStatusAsync() => DataAsync("desync_status", null);

    /// <summary>Journal entries written since the last call (the service drains them).</summary>
    public Task<JsonElement?> DesyncEventsAsync() => DataAsync("desync_events", null);

    /// <summary>Asks the service to write pending desync events to its journal now.</summary>
    public Task<JsonElement?> DesyncFlushAsync(string why) => DataAsync("desync_flush", new { why });

    // ---- network probe ----

    /// <summary>start=true begins a measurement (id ignored); start=false polls run id.</summary>
    public Task<JsonElement?> NetProbeAsync(bool start, long id) => DataAsync("net_probe", new { start, id });

    // ---- transport ----

    private sealed class Reply
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public JsonElement? Data { get; set; }
    }

    private async Task<CommandResponse> CommandAsync(string command, object? data, int timeoutMs = DefaultTimeoutMs)
    {
        var reply = await SendAsync(command, data, timeoutMs).ConfigureAwait(false);
        return reply == null
            ? new CommandResponse { Success = false, Message = "Служба VPN не отвечает" }
            : new CommandResponse { Success = reply.Success, Message = reply.Message };
    }

    /// <summary>The reply's data as a detached element, or null on failure or an unsuccessful
    /// reply.</summary>
    private async Task<JsonElement?> DataAsync(string command, object? data)
    {
        var reply = await SendAsync(command, data, DefaultTimeoutMs).ConfigureAwait(false);
        return reply is { Success: true, Data: { } d } ? d.Clone() : null;
    }

    private async Task<T?> QueryAsync<T>(string command, object? data, int timeoutMs = DefaultTimeoutMs)
        where T : class
    {
        var reply = await SendAsync(command, data, timeoutMs).ConfigureAwait(false);
        if (reply is not { Success: true, Data: { ValueKind: JsonValueKind.Object } d })
            return null;
        try
        {
            return d.Deserialize<T>(Json);
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning(Tag, $"{command}: bad reply data ({ex.GetType().Name})");
            return null;
        }
    }

    /// <summary>One exchange under the gate. A pipe kept from an earlier call may have been
    /// closed by a service restart, so a failure on it is retried once on a fresh pipe; a failure
    /// on a fresh pipe is final.</summary>
    private async Task<Reply?> SendAsync(string command, object? data, int timeoutMs)
    {
        byte[] request;
        try
        {
            using var ms = new MemoryStream();
            JsonSerializer.Serialize(ms, new { command, data = data ?? new { } });
            ms.WriteByte((byte)'\n');
            request = ms.ToArray();
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError(Tag, command + ": request not serializable", ex);
            return null;
        }

        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            await _gate.WaitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            if (!_down)
                FileLogger.Instance.LogWarning(Tag, command + ": timed out waiting for the previous request");
            return null;
        }
        try
        {
            for (int attempt = 0; ; attempt++)
            {
                bool reused = _pipe != null;
                try
                {
                    var pipe = _pipe ??= await OpenAsync(cts.Token).ConfigureAwait(false);
                    var reply = await IpcJsonExchange.ExchangeAsync<Reply>(pipe, request, Json,
                        Discard, cts.Token).ConfigureAwait(false);
                    if (reply == null)
                        throw new InvalidDataException("null reply");
                    if (_down)
                    {
                        _down = false;
                        FileLogger.Instance.LogInfo(Tag, "service reachable again");
                    }
                    return reply;
                }
                catch (Exception ex) when (reused && attempt == 0 && !cts.IsCancellationRequested)
                {
                    Discard();
                    FileLogger.Instance.LogDebug(Tag, $"{command}: stale pipe ({ex.GetType().Name}), reconnecting");
                }
                catch (Exception ex)
                {
                    Discard();
                    if (!_down)
                    {
                        _down = true;
                        FileLogger.Instance.LogWarning(Tag, $"{command} failed: {ex.GetType().Name}: {ex.Message}");
                    }
                    return null;
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<NamedPipeClientStream> OpenAsync(CancellationToken ct)
    {
        var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeoutMs, ct).ConfigureAwait(false);
            return pipe;
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    /// <summary>Drops the current pipe; the next request opens a new one.</summary>
    private void Discard()
    {
        var pipe = _pipe;
        _pipe = null;
        try { pipe?.Dispose(); } catch { }
    }

    private static bool IsJson(string text)
    {
        try
        {
            using var _ = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool Flag(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
