/*
 * Local stand-in for the Windows VPN service (TalriRiaManager). It keeps state, moves no traffic.
 * Listens on the named pipe TalriRiaManager (env TALRIRIA_SERVICE_PIPE overrides; on Linux the
 * Unix socket /tmp/CoreFxPipe_<name>), byte mode, any number of sequential or parallel
 * connections. Each connection carries requests {"command":"<name>","data":{...}} one per line and
 * gets one reply per line {"success":bool,"message":"...","data":{...}}.
 * State: connected or not, the key and the server taken from it, byte counters and handshake age
 * that grow while connected, routing mode with services (each with its module's domains), own
 * domains and the count of smart-mode address ranges, the desync profile and its event journal,
 * net-probe runs and the traffic-monitor accounting. `status`/`state` return it all.
 * `set_always_on` {em, scg, deadAfter} is kept as given (state.alwaysOn).
 * Tests: `test_health` {ru_ok, foreign_ok} makes health_probe fail those targets while connected
 * (a missing field clears that override).
 * Run: dotnet run --project stubs/vpnservice
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var pipeName = Environment.GetEnvironmentVariable("TALRIRIA_SERVICE_PIPE");
if (string.IsNullOrWhiteSpace(pipeName)) pipeName = "TalriRiaManager";
pipeName = pipeName.Trim();

var state = new StubState();
int connections = 0;
Console.WriteLine($"[stub-vpnservice] listening on pipe '{pipeName}'" +
                  (OperatingSystem.IsWindows() ? "" : $" (/tmp/CoreFxPipe_{pipeName})"));

while (true)
{
    var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    try
    {
        await server.WaitForConnectionAsync();
    }
    catch (Exception ex)
    {
        Console.WriteLine($"[stub-vpnservice] accept failed: {ex.Message}");
        server.Dispose();
        await Task.Delay(200);
        continue;
    }
    int id = Interlocked.Increment(ref connections);
    _ = Task.Run(() => ServeAsync(server, id));
}

async Task ServeAsync(NamedPipeServerStream pipe, int id)
{
    Log(id, "connected");
    var utf8 = new UTF8Encoding(false);
    try
    {
        using (pipe)
        using (var reader = new StreamReader(pipe, utf8, false, 4096, leaveOpen: true))
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Trim().Length == 0) continue;
                var reply = Handle(line, id);
                await pipe.WriteAsync(utf8.GetBytes(reply.ToJsonString() + "\n"));
                await pipe.FlushAsync();
            }
        }
    }
    catch (Exception ex) when (ex is IOException or ObjectDisposedException)
    {
    }
    Log(id, "closed");
}

JsonObject Handle(string line, int conn)
{
    string command = "?";
    try
    {
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        command = root.TryGetProperty("command", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString() ?? "" : "";
        var data = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
            ? d.Clone() : JsonDocument.Parse("{}").RootElement.Clone();
        var (ok, message, payload) = state.Run(command, data);
        Log(conn, $"{command} {Summary(data)} -> {(ok ? "ok" : "FAIL")} {message}");
        return new JsonObject { ["success"] = ok, ["message"] = message, ["data"] = payload };
    }
    catch (Exception ex)
    {
        Log(conn, $"{command}: bad request ({ex.GetType().Name}: {ex.Message})");
        return new JsonObject { ["success"] = false, ["message"] = "bad request: " + ex.Message, ["data"] = null };
    }
}

static string Summary(JsonElement data)
{
    var text = data.GetRawText();
    return text.Length <= 160 ? text : text[..160] + "…";
}

static void Log(int conn, string text) =>
    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} #{conn} {text}");

/// <summary>Everything the stand-in remembers. All access goes through Run under one lock.</summary>
sealed class StubState
{
    const double UpRate = 48_000, DownRate = 310_000;   // bytes per second while connected
    const int HandshakeEverySec = 120, ProbeRunMs = 1500, JournalCap = 500;

    readonly object _lock = new();
    bool _connected;
    string? _key, _server;
    long _connectedAtMs, _lastAdvanceMs;
    double _sent, _received;
    string _mode = "smart";
    string[] _services = [], _domains = [];
    Dictionary<string, string[]> _modules = new();
    int _geoipRanges;
    string? _profile;
    long _revision, _profileEpoch;
    readonly List<JsonObject> _journal = new();
    double _flows;
    long _fallbacks;
    bool _monitorOn;
    long _monitorSinceMs;
    double _direct, _vpn;
    readonly Dictionary<string, (double Direct, double Vpn)> _perService = new();
    readonly Dictionary<long, long> _probes = new();   // run id -> start ms
    bool? _ruOk, _foreignOk;                           // test_health overrides
    bool _alwaysOn, _subGuard;                         // set_always_on: em, scg
    int _deadAfter = 180;
    long _nextProbe;

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public (bool, string, JsonNode?) Run(string command, JsonElement data)
    {
        lock (_lock)
        {
            long now = Now();
            Advance(now);
            return command switch
            {
                "connect" => Connect(Str(data, "keyData"), now),
                "disconnect" => Disconnect(now),
                "get_status" => (true, "", Status()),
                "get_net_status" => (true, "", NetStatus(now)),
                "get_traffic_stats" => (true, "", TrafficStats()),
                "traffic_monitor" => TrafficMonitor(Str(data, "action"), now),
                "set_routing_mode" => SetRouting(data),
                "set_desync_profile" => SetProfile(Str(data, "bundle_json"), now),
                "desync_status" => (true, "", DesyncStatus()),
                "desync_events" => DrainEvents(),
                "desync_flush" => Flush(Str(data, "why"), now),
                "net_probe" => NetProbe(data, now),
                "health_probe" => (true, "", Health()),
                "test_health" => SetHealth(data),
                "set_always_on" => SetAlwaysOn(data),
                "status" or "state" => (true, "", State(now)),
                _ => (false, "unknown command: " + command, null),
            };
        }
    }

    /// <summary>Counters grow only for connected time; traffic-monitor totals only while its
    /// accounting is on, split by the routing mode in force at the time.</summary>
    void Advance(long now)
    {
        double dt = _connected ? Math.Max(0, now - _lastAdvanceMs) / 1000.0 : 0;
        _lastAdvanceMs = now;
        if (dt <= 0) return;
        _sent += dt * UpRate;
        _received += dt * DownRate;
        if (Active) _flows += dt * 2;
        if (!_monitorOn) return;
        double directShare = _mode switch { "full" => 0, "sites" => 0.8, _ => 0.55 };
        double down = dt * DownRate;
        _direct += down * directShare;
        _vpn += down * (1 - directShare);
        var names = MonitorServices();
        foreach (var name in names)
        {
            var (d, v) = _perService.GetValueOrDefault(name);
            _perService[name] = (d + down * directShare / names.Length, v + down * (1 - directShare) / names.Length);
        }
    }

    bool Enabled => !string.IsNullOrEmpty(_profile);
    bool EngineRunning => Enabled && _connected;
    bool Active => EngineRunning && _mode != "full";

    string[] MonitorServices() => _services.Length > 0 ? [.. _services, "other"] : ["other"];

    (bool, string, JsonNode?) Connect(string key, long now)
    {
        if (key.Trim().Length == 0) return (false, "keyData is empty", Status());
        if (_connected && key == _key) return (true, "already connected", Status());
        _key = key;
        _server = ServerOf(key);
        _connected = true;
        _connectedAtMs = _lastAdvanceMs = now;
        _sent = _received = 0;
        if (Enabled) Event(now, "engine_start", "connect");
        return (true, "connected to " + _server, Status());
    }

    (bool, string, JsonNode?) Disconnect(long now)
    {
        if (!_connected) return (true, "already disconnected", Status());
        _connected = false;
        if (Enabled) Event(now, "engine_stop", "disconnect");
        return (true, "disconnected", Status());
    }

    /// <summary>Server from keyData: an "Endpoint = host:port" line, a URI host, the part after
    /// '@', else the whole key.</summary>
    static string ServerOf(string key)
    {
        foreach (var raw in key.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase) && line.Contains('='))
                return line[(line.IndexOf('=') + 1)..].Trim();
        }
        var k = key.Trim();
        if (Uri.TryCreate(k, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
            return uri.IsDefaultPort || uri.Port < 0 ? uri.Host : $"{uri.Host}:{uri.Port}";
        int at = k.IndexOf('@');
        if (at >= 0)
        {
            var rest = k[(at + 1)..];
            int end = rest.IndexOfAny(['?', '#', '/']);
            return end >= 0 ? rest[..end] : rest;
        }
        return k;
    }

    static string HostOf(string server)
    {
        if (server.StartsWith('[') && server.IndexOf(']') is var close and > 0) return server[1..close];
        int colon = server.LastIndexOf(':');
        return colon > 0 && server.IndexOf(':') == colon ? server[..colon] : server;
    }

    JsonObject Status() => new()
    {
        ["isConnected"] = _connected,
        ["hasConfig"] = _key != null,
        ["serverIp"] = _server == null ? "" : HostOf(_server),
        ["serverName"] = _server ?? "",
        ["country"] = _server == null ? "" : "TEST",
    };

    long HandshakeAgeSec(long now) =>
        _connected ? (now - _connectedAtMs) / 1000 % HandshakeEverySec : -1;

    JsonObject NetStatus(long now)
    {
        long age = HandshakeAgeSec(now);
        return new JsonObject
        {
            ["deviceLive"] = _connected,
            ["lastHandshakeSec"] = _connected ? now / 1000 - age : 0,
            ["handshakeAgeSec"] = age,
            ["rxBytes"] = (ulong)_received,
            ["txBytes"] = (ulong)_sent,
            ["obfsMode"] = _connected ? "stub" : "",
            ["obfsVersion"] = "stub-1",
            ["modePool"] = "",
            ["keyedPrf"] = false,
            ["antiprobe"] = false,
            ["endpoint"] = _server ?? "",
            ["obfsRelease"] = "",
            ["deviceObfsKeys"] = "",
            ["peerObfsKeys"] = "",
        };
    }

    JsonObject TrafficStats() => new()
    {
        ["bytesSent"] = (long)_sent,
        ["bytesReceived"] = (long)_received,
        ["uploadSpeed"] = _connected ? UpRate : 0,
        ["downloadSpeed"] = _connected ? DownRate : 0,
    };

    (bool, string, JsonNode?) TrafficMonitor(string action, long now)
    {
        switch (action)
        {
            case "start":
                if (!_monitorOn) { _monitorOn = true; ResetMonitor(now); }
                break;
            case "reset":
                _monitorOn = true;
                ResetMonitor(now);
                break;
            case "stop":
                _monitorOn = false;
                break;
            case "get":
                break;
            default:
                return (false, "unknown action: " + action, null);
        }
        return (true, "", MonitorSnapshot(now));
    }

    void ResetMonitor(long now)
    {
        _monitorSinceMs = now;
        _direct = _vpn = 0;
        _perService.Clear();
    }

    JsonObject MonitorSnapshot(long now)
    {
        var services = new JsonArray();
        var hosts = new JsonArray();
        foreach (var name in MonitorServices())
        {
            var (d, v) = _perService.GetValueOrDefault(name);
            services.Add(new JsonObject
            {
                ["name"] = name,
                ["direct"] = new JsonObject { ["down"] = (ulong)d },
                ["vpn"] = new JsonObject { ["down"] = (ulong)v },
            });
            if (d > 0)
                hosts.Add(Host(name, "direct", (ulong)d, now));
            if (v > 0)
                hosts.Add(Host(name, "vpn", (ulong)v, now));
        }
        var snap = new JsonObject
        {
            ["enabled"] = _monitorOn,
            ["now_ms"] = now,
            ["since_ms"] = _monitorSinceMs,
            ["routing_mode"] = ModeNumber(_mode),
            ["direct"] = new JsonObject { ["down"] = (ulong)_direct },
            ["vpn"] = new JsonObject { ["down"] = (ulong)_vpn },
            ["services"] = services,
            ["hosts"] = hosts,
        };
        if (Enabled) snap["desync"] = DesyncCounters();
        return snap;
    }

    JsonObject Host(string service, string path, ulong down, long now) => new()
    {
        ["host"] = service + ".stub.test",
        ["ip"] = path == "vpn" ? "198.51.100.10" : "203.0.113.10",
        ["path"] = path,
        ["proto"] = "tcp",
        ["down"] = down,
        ["last_ms"] = _connected ? now : _lastAdvanceMs,
        ["service"] = service,
        ["desync"] = path == "direct" && Active ? "stub" : "",
    };

    static int ModeNumber(string mode) => mode switch { "full" => 1, "sites" => 2, _ => 0 };

    (bool, string, JsonNode?) SetRouting(JsonElement data)
    {
        var mode = Str(data, "mode");
        if (mode is not ("full" or "smart" or "sites")) return (false, "unknown mode: " + mode, null);
        _mode = mode;
        _services = Strs(data, "services");
        _domains = Strs(data, "domains");
        _modules = data.TryGetProperty("modules", out var m) && m.ValueKind == JsonValueKind.Object
            ? m.EnumerateObject().ToDictionary(p => p.Name, p => Lines(p.Value)) : new();
        _geoipRanges = data.TryGetProperty("geoip", out var g) ? Lines(g).Length : 0;
        return (true, "routing mode " + mode, Routing());
    }

    JsonObject Routing() => new()
    {
        ["mode"] = _mode,
        ["routing_mode"] = ModeNumber(_mode),
        ["services"] = new JsonArray(_services.Select(s => (JsonNode?)s).ToArray()),
        ["domains"] = new JsonArray(_domains.Select(s => (JsonNode?)s).ToArray()),
        ["modules"] = new JsonObject(_modules.Select(m => KeyValuePair.Create(m.Key,
            (JsonNode?)new JsonArray(m.Value.Select(d => (JsonNode?)d).ToArray())))),
        ["geoipRanges"] = _geoipRanges,
    };

    (bool, string, JsonNode?) SetProfile(string bundle, long now)
    {
        if (bundle.Trim().Length > 0)
        {
            try { using var _ = JsonDocument.Parse(bundle); }
            catch (JsonException) { return (false, "bundle_json is not JSON", ProfileReply()); }
        }
        _profile = bundle.Trim().Length > 0 ? bundle : null;
        _revision++;
        _profileEpoch = now / 1000;
        _flows = 0;
        _fallbacks = 0;
        Event(now, Enabled ? "profile_set" : "profile_cleared", $"rev={_revision} bytes={bundle.Length}");
        if (EngineRunning) Event(now, "engine_start", "profile");
        return (true, Enabled ? "profile accepted" : "profile cleared", ProfileReply());
    }

    JsonObject ProfileReply() => new()
    {
        ["revision"] = _revision,
        ["enabled"] = Enabled,
        ["active"] = Active,
    };

    JsonObject DesyncCounters() => new()
    {
        ["flows"] = (long)_flows,
        ["fallbacks"] = _fallbacks,
        ["net_kind"] = "wifi",
        ["net_metered"] = false,
        ["net_hotspot"] = false,
        ["net_src"] = "stub",
    };

    JsonObject DesyncStatus() => new()
    {
        ["enabled"] = Enabled,
        ["engine_running"] = EngineRunning,
        ["active"] = Active,
        ["revision"] = _revision,
        ["epoch"] = _profileEpoch,
        ["stats"] = DesyncCounters(),
    };

    void Event(long now, string ev, string msg)
    {
        _journal.Add(new JsonObject { ["ts"] = now, ["ev"] = ev, ["msg"] = msg });
        if (_journal.Count > JournalCap) _journal.RemoveAt(0);
    }

    /// <summary>Returns the journal oldest-first and empties it, so each entry is read once.</summary>
    (bool, string, JsonNode?) DrainEvents()
    {
        var events = new JsonArray(_journal.Select(e => (JsonNode?)e).ToArray());
        _journal.Clear();
        return (true, "", new JsonObject { ["events"] = events });
    }

    (bool, string, JsonNode?) Flush(string why, long now)
    {
        Event(now, "flush", why);
        return (true, "", new JsonObject { ["pending"] = _journal.Count });
    }

    /// <summary>start=true opens a run and returns its id; start=false reports run id: running
    /// for ProbeRunMs, then done with the observation.</summary>
    (bool, string, JsonNode?) NetProbe(JsonElement data, long now)
    {
        long id;
        if (Bool(data, "start"))
        {
            id = ++_nextProbe;
            _probes[id] = now;
        }
        else
        {
            id = data.TryGetProperty("id", out var v) && v.TryGetInt64(out var n) ? n : 0;
            if (!_probes.ContainsKey(id)) return (false, "unknown probe id " + id, null);
        }
        bool done = now - _probes[id] >= ProbeRunMs;
        var reply = new JsonObject
        {
            ["id"] = id,
            ["state"] = done ? "done" : "running",
            ["running"] = !done,
            ["done"] = done,
        };
        if (!done) return (true, "", reply);
        reply["network"] = true;
        reply["net"] = "wifi";
        reply["ipv4"] = true;
        reply["ipv6_addr"] = true;
        reply["ipv6_route"] = true;
        reply["tunnel"] = _connected;
        reply["checks"] = new JsonArray(
            new JsonObject { ["target"] = "v6-check-a.stub.test", ["ok"] = true, ["ms"] = 38 },
            new JsonObject { ["target"] = "v6-check-b.stub.test", ["ok"] = false, ["err"] = "timeout", ["ms"] = 0 });
        return (true, "", reply);
    }

    JsonObject Health() => new()
    {
        ["ru_ok"] = _connected && (_ruOk ?? true),
        ["foreign_ok"] = _connected && (_foreignOk ?? true),
    };

    (bool, string, JsonNode?) SetHealth(JsonElement data)
    {
        _ruOk = OptBool(data, "ru_ok");
        _foreignOk = OptBool(data, "foreign_ok");
        return (true, "", new JsonObject { ["ru_ok"] = _ruOk, ["foreign_ok"] = _foreignOk });
    }

    /// <summary>The UI's always-on payload: em keeps the tunnel up, scg stops it after deadAfter
    /// seconds without a live subscription (the stand-in only keeps it).</summary>
    (bool, string, JsonNode?) SetAlwaysOn(JsonElement data)
    {
        _alwaysOn = Bool(data, "em");
        _subGuard = Bool(data, "scg");
        _deadAfter = data.TryGetProperty("deadAfter", out var v) && v.TryGetInt32(out var n) && n > 0 ? n : 180;
        return (true, "always-on " + (_alwaysOn ? "on" : "off"), AlwaysOn());
    }

    JsonObject AlwaysOn() => new() { ["em"] = _alwaysOn, ["scg"] = _subGuard, ["deadAfter"] = _deadAfter };

    JsonObject State(long now) => new()
    {
        ["connected"] = _connected,
        ["key"] = _key,
        ["server"] = _server,
        ["connectedAtMs"] = _connectedAtMs,
        ["status"] = Status(),
        ["net"] = NetStatus(now),
        ["traffic"] = TrafficStats(),
        ["routing"] = Routing(),
        ["desync"] = DesyncStatus(),
        ["desyncProfile"] = _profile,
        ["health"] = Health(),
        ["alwaysOn"] = AlwaysOn(),
        ["journal"] = new JsonArray(_journal.Select(e => e.DeepClone()).ToArray()),
        ["monitor"] = MonitorSnapshot(now),
        ["probes"] = new JsonArray(_probes.Select(p => (JsonNode?)new JsonObject
        {
            ["id"] = p.Key, ["startedMs"] = p.Value, ["done"] = now - p.Value >= ProbeRunMs,
        }).ToArray()),
    };

    static string Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    static bool Bool(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    static bool? OptBool(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.ValueKind == JsonValueKind.True : null;

    /// <summary>The non-blank lines of a string (a module's domains, the address ranges).</summary>
    static string[] Lines(JsonElement v) => v.ValueKind == JsonValueKind.String
        ? v.GetString()!.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray() : [];

    static string[] Strs(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!.Trim()).Where(s => s.Length > 0).Distinct().ToArray()
            : [];
}
