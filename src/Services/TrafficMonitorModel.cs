/*
 * Turns periodic JSON traffic snapshots into display-ready state: byte totals, per-second rates,
 * per-service and per-host rows, a voice-call summary, engine counters and a health verdict.
 * Update is the single entry point. It overwrites every public property and keeps the previous
 * cumulative counters with their timestamps, so the next call can turn differences into rates. It
 * builds Hosts before Services, because service rows read the fresh Hosts list to pick a dominant
 * reason and strategy. Reset drops the stored history so rates start from zero again, and the
 * static formatters and caption maps can be used without an instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace TalriRia.Services;

// Модель окна «Трафик» — БЕЗ Avalonia. Скорость считается на этой стороне — байты кумулятивны.
public sealed class TrafficMonitorModel
{
    (ulong Direct, ulong Vpn, long TsMs) _prevTotals;

    /// <summary>
    /// Keyed by "host|ip|path|proto". Holds the last cumulative download and the snapshot time.
    /// Pruned only once it grows past 2000 entries.
    /// </summary>
    readonly Dictionary<string, (ulong Down, long TsMs)> _prevHosts = new();
    /// <summary>
    /// Despite the field names, Down stores the direct total and Up stores the via-server total, as
    /// written in BuildServices.
    /// </summary>
    readonly Dictionary<string, (ulong Down, ulong Up, long TsMs)> _prevServices = new();

    // Базы счётчиков движка: снимаются, когда служба не отвечает или её счётчики пошли заново.
    long? _baseFlows;
    /// <summary>
    /// Both stay null until a snapshot carries a desync block. Then they capture the counters at
    /// that moment, so Judge can count fallbacks since then.
    /// </summary>
    long? _baseFallbacks;

    /// <summary>
    /// Stays at Waiting until the first Update replaces it.
    /// </summary>
    public MonitorHealth Health { get; private set; } = new(MonitorHealthLevel.Waiting, "Запуск…", "");
    public string ModeName { get; private set; } = "";
    public string Duration { get; private set; } = "";
    public bool AccountingOn { get; private set; }
    public ulong BypassDown { get; private set; }
    public ulong DirectDown { get; private set; }
    public ulong VpnDown { get; private set; }
    public double DirectRate { get; private set; }
    public double VpnRate { get; private set; }
    public IReadOnlyList<ServiceView> Services { get; private set; } = [];
    public IReadOnlyList<HostView> Hosts { get; private set; } = [];
    public VoiceView Voice { get; private set; } = EmptyVoice;
    public IReadOnlyList<(string Name, string Value)> EngineCounters { get; private set; } = [];
    public string FallbackMode { get; private set; } = "";

    // Сервисы, которые видны всегда (нулевой счётчик — тоже ответ «жив ли»). Остальные
    // всплывают из живого снимка.
    public static readonly string[] PinnedServices = ["youtube", "discord", "instagram"];

    /// <summary>
    /// The -1 in the sixth slot means "no last packet time", the same marker VoicePath produces
    /// when a timestamp is missing.
    /// </summary>
    static readonly VoicePathView EmptyVoicePath = new(0, 0, 0, 0, 0, -1, 0, 0, 0, 0, 0, 0);
    /// <summary>
    /// Unknown verdict with a 10 second window, the same window BuildVoice falls back to when
    /// window_s is absent or not positive.
    /// </summary>
    static readonly VoiceView EmptyVoice = new(VoiceVerdict.Unknown, 10, EmptyVoicePath, EmptyVoicePath, []);

    /// <summary>
    /// Only rate history and engine baselines are cleared. Displayed totals, Hosts, Services and
    /// Health keep their last values until the next Update.
    /// </summary>
    public void Reset()
    {
        _prevHosts.Clear();
        _prevServices.Clear();
        _prevTotals = default;
        _baseFlows = _baseFallbacks = null;
        DirectRate = VpnRate = 0;
    }

    // status — ответ desync_status. Он может отсутствовать: старая служба его не знает —
    // модель это переживает.
    public void Update(JsonElement? snapshot, JsonElement? status, bool vpnConnected)
    {
        // A missing or non-object snapshot blanks every figure and reports Error.
        if (snapshot is not { ValueKind: JsonValueKind.Object } s)
        {
            Health = new(MonitorHealthLevel.Error, "Служба не отвечает",
                "Нет данных о трафике: служба TalriRiaManager остановлена или старая. Пересоберите службу и перезапустите её.");
            AccountingOn = false;
            _baseFlows = _baseFallbacks = null;
            DirectDown = VpnDown = BypassDown = 0;
            DirectRate = VpnRate = 0;
            Hosts = [];
            Voice = EmptyVoice;
            // The default element with hasSnapshot false still yields the pinned services at zero.
            // Because now is 0, no rate is computed and no history is written.
            Services = BuildServices(default, false, 0);
            EngineCounters = [];
            return;
        }

        // Absent or mistyped fields read as false, 0 or empty through the helpers below, so a
        // partial snapshot never throws here.
        AccountingOn = Bool(s, "enabled");
        long now = Long(s, "now_ms");
        int mode = (int)Long(s, "routing_mode");

        ModeName = ModeTitle(mode);
        // A since_ms later than now_ms gives a negative span, which FormatDuration shows as 0
        // seconds.
        Duration = FormatDuration(now - Long(s, "since_ms"));

        DirectDown = Bytes(s, "direct", "down");
        VpnDown = Bytes(s, "vpn", "down");

        // A rate needs a stored earlier snapshot and a later timestamp. Example: direct goes from
        // 5,000,000 to 6,000,000 bytes over 2000 ms, giving 500,000 B/s. The first call, or a
        // repeated now_ms, gives 0.
        if (_prevTotals.TsMs > 0 && now > _prevTotals.TsMs)
        {
            double elapsed = (now - _prevTotals.TsMs) / 1000.0;
            DirectRate = Delta(DirectDown, _prevTotals.Direct) / elapsed;
            VpnRate = Delta(VpnDown, _prevTotals.Vpn) / elapsed;
        }
        else
            DirectRate = VpnRate = 0;

        // Saved only after the rates use the old values. Overwriting first would make every delta
        // zero.
        _prevTotals = (DirectDown, VpnDown, now);

        Hosts = BuildHosts(s, now);
        Voice = BuildVoice(s, now);
        // Counts direct hosts that used a desync strategy or QUIC. The Quic term is needed because
        // BuildHosts blanks Strategy for QUIC hosts. Plain direct traffic without a strategy is
        // not counted as bypass.
        BypassDown = Hosts.Where(h => h.Direct && (h.Strategy.Length > 0 || h.Quic)).Aggregate(0UL, (a, h) => a + h.Down);
        // Must run after Hosts is assigned, since BuildServices filters Hosts per service.
        Services = BuildServices(s, true, now);

        bool hasDesync = s.TryGetProperty("desync", out JsonElement d) && d.ValueKind == JsonValueKind.Object;
        EngineCounters = hasDesync ? BuildCounters(d) : [];

        FallbackMode = hasDesync ? FallbackTitle(d) : "";

        if (hasDesync)
        {
            // счётчики живут в памяти демона; при перезапуске службы они на нуле.
            if (Long(d, "flows") < (_baseFlows ?? 0) || Long(d, "fallbacks") < (_baseFallbacks ?? 0))
                _baseFlows = _baseFallbacks = null;
            _baseFlows ??= Long(d, "flows");
            _baseFallbacks ??= Long(d, "fallbacks");
        }

        // Judge runs last, so it sees the totals, BypassDown and the fallback baseline already
        // updated for this snapshot.
        Health = Judge(status, vpnConnected, mode, hasDesync ? d : null);
    }

    /// <summary>
    /// Checks go in a fixed order and the first failing one decides the verdict. Accounting off
    /// outranks a missing status, which outranks a disconnected VPN, mode 1, and the engine flags.
    /// </summary>
    MonitorHealth Judge(JsonElement? status, bool vpnConnected, int mode, JsonElement? engine)
    {
        if (!AccountingOn)
            return new(MonitorHealthLevel.Warning, "Учёт трафика выключен",
                "Служба выключила учёт (перезапуск или долгая пауза). Окно включает его заново — подождите секунду.");

        if (status is not { ValueKind: JsonValueKind.Object } st)
            return new(MonitorHealthLevel.Error, "В службе нет движка обхода",
                "Служба не отвечает на desync_status: она собрана без DESYNC. Пересоберите службу из текущей ветки.");

        if (!vpnConnected)
            return new(MonitorHealthLevel.Warning, "VPN не подключён", "Обход работает только при включённом VPN. Подключитесь.");

        if (mode == 1)
            return new(MonitorHealthLevel.Warning, "Режим «Полный»", "Весь трафик идёт через сервер, обход не используется. Включите «Умный» или «По сайтам».");

        if (!Bool(st, "enabled"))
            return new(MonitorHealthLevel.Error, "Нет профиля обхода",
                "Движок есть, но профиль не загружен: бэкенд не прислал main.desync, тестовый профиль не включён.");
        if (!Bool(st, "engine_running"))
            return new(MonitorHealthLevel.Error, "Движок не запущен", "Профиль загружен, но движок не поднят в туннеле. Переподключите VPN.");
        if (!Bool(st, "active"))
            return new(MonitorHealthLevel.Warning, "Обход выключен движком",
                "Профиль и движок есть, но прямой путь сейчас выключен. Смотрите счётчики в «Подробнее».");

        long fallbacks = engine is { } e ? Long(e, "fallbacks") : 0;
        // Fallbacks since the baseline, never negative. With baseline 7 and 12 now this is 5.
        // Without a baseline the current value is subtracted from itself, giving 0.
        long deaf = Math.Max(0L, fallbacks - (_baseFallbacks ?? fallbacks));

        if (BypassDown == 0)
            return new(MonitorHealthLevel.Waiting, "Обход включён, ждёт трафика",
                "Откройте YouTube, Discord или Instagram — здесь появится, куда пошёл трафик."
                    + (deaf > 0 ? $" Откатов на сервер: {deaf}." : ""));

        // The share uses cumulative totals, not rates. Example: bypass 300 MB out of 800 MB direct
        // plus 200 MB via server shows 30%.
        double share = DirectDown + VpnDown > 0 ? 100.0 * BypassDown / (DirectDown + VpnDown) : 0;
        return new(MonitorHealthLevel.Ok, "Обход работает",
            share.ToString("0", CultureInfo.InvariantCulture) + "% трафика идёт напрямую обходом · " + FormatBytes(BypassDown));
    }

    IReadOnlyList<ServiceView> BuildServices(JsonElement s, bool hasSnapshot, long now)
    {
        // Rows with an empty name are skipped. A repeated name keeps the last entry.
        var rows = new Dictionary<string, (ulong Direct, ulong Vpn)>();
        if (hasSnapshot && s.TryGetProperty("services", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in arr.EnumerateArray())
            {
                string name = Str(e, "name");
                if (name.Length != 0)
                    rows[name] = (Bytes(e, "direct", "down"), Bytes(e, "vpn", "down"));
            }

        var keys = new List<string>(PinnedServices);
        // Order is pinned services first in their fixed order, then the rest by total bytes
        // descending, with "other" always after named services.
        foreach (string k in rows.Keys.OrderBy(k => k == "other" ? 1 : 0).ThenByDescending(k => rows[k].Direct + rows[k].Vpn))
            if (!keys.Contains(k))
                keys.Add(k);

        var list = new List<ServiceView>();
        foreach (string key in keys)
        {
            // A pinned service missing from the snapshot gets (0, 0).
            rows.TryGetValue(key, out var cur);
            double directRate = 0, vpnRate = 0;
            if (_prevServices.TryGetValue(key, out var prev) && now > prev.TsMs)
            {
                double elapsed = (now - prev.TsMs) / 1000.0;
                directRate = Delta(cur.Direct, prev.Down) / elapsed;
                vpnRate = Delta(cur.Vpn, prev.Up) / elapsed;
            }
            // History is written only for a real snapshot, so the "service not responding" path
            // leaves earlier totals in place.
            if (hasSnapshot)
                _prevServices[key] = (cur.Direct, cur.Vpn, now);

            // Any positive rate makes the path follow current rates. Otherwise it follows lifetime
            // totals. Example: no rates, with direct 950 and vpn 50, gives share 0.95, which is
            // Direct.
            double direct = directRate + vpnRate > 0 ? directRate : cur.Direct;
            double vpn = directRate + vpnRate > 0 ? vpnRate : cur.Vpn;
            double share = direct + vpn > 0 ? direct / (direct + vpn) : 0;
            // At least 0.9 direct is Direct, at most 0.1 is Server, anything between is Mixed, and
            // no bytes at all is None.
            ServicePath path = direct + vpn <= 0 ? ServicePath.None
                : share >= 0.9 ? ServicePath.Direct
                : share <= 0.1 ? ServicePath.Server
                : ServicePath.Mixed;

            var hostsOf = Hosts.Where(h => h.Service == key).ToList();
            // The reason comes only from via-server hosts and the strategy only from direct
            // non-QUIC hosts. Direct QUIC bytes are summed separately.
            string reason = Dominant(hostsOf.Where(h => !h.Direct), h => h.Reason);
            string strategy = Dominant(hostsOf.Where(h => h.Direct && !h.Quic), h => h.Strategy);
            ulong quicDown = hostsOf.Where(h => h.Direct && h.Quic).Aggregate(0UL, (a, h) => a + h.Down);

            // The share passed on is whichever one the path was judged by, rate-based or
            // total-based.
            list.Add(new ServiceView(key, ServiceTitle(key), path, cur.Direct, cur.Vpn, directRate, vpnRate, share, reason, strategy, quicDown));
        }
        return list;
    }

    /// <summary>
    /// Empty values are ignored, and the value whose hosts downloaded the most wins. With a tie,
    /// the stable sort keeps the value seen first. With nothing left, the result is an empty
    /// string.
    /// </summary>
    static string Dominant(IEnumerable<HostView> hosts, Func<HostView, string> pick) =>
        hosts.Where(h => pick(h).Length > 0)
            .GroupBy(pick)
            .Select(g => (Key: g.Key, Down: g.Aggregate(0UL, (a, h) => a + h.Down)))
            .OrderByDescending(x => x.Down)
            .Select(x => x.Key)
            .FirstOrDefault() ?? "";

    IReadOnlyList<HostView> BuildHosts(JsonElement s, long now)
    {
        var list = new List<HostView>();
        // With no hosts array the list is empty and the rate history is left untouched.
        if (!s.TryGetProperty("hosts", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
            return list;

        var seen = new HashSet<string>();
        foreach (JsonElement e in arr.EnumerateArray())
        {
            string host = Str(e, "host");
            string ip = Str(e, "ip");
            string path = Str(e, "path");
            string proto = Str(e, "proto");
            ulong down = U(e, "down");
            // All four parts form the key, so one host reached over different paths or protocols
            // gets separate rates.
            string key = host + "|" + ip + "|" + path + "|" + proto;
            // Collected only for the pruning step at the end.
            seen.Add(key);

            double rate = 0;
            if (_prevHosts.TryGetValue(key, out var prev) && now > prev.TsMs)
                rate = Delta(down, prev.Down) / ((now - prev.TsMs) / 1000.0);
            _prevHosts[key] = (down, now);

            long last = Long(e, "last_ms");
            // Anything other than exactly "vpn", including an empty path, counts as direct.
            bool direct = path != "vpn";
            string service = Str(e, "service");
            string strategy = Str(e, "desync");
            bool voice = Bool(e, "voice");
            // Since && binds tighter than ||, QUIC needs: not voice, direct, and udp/443, plus
            // either a strategy or a service name other than "other".
            bool quic = !voice && direct && proto == "udp/443" &&
                (strategy.Length > 0 || service.Length > 0 && service != "other");

            // Shown name falls back to the IP. Reason text is kept only for server-path hosts, and
            // the strategy is cleared for QUIC. Age is -1 when last_ms is absent.
            list.Add(new HostView(service, host.Length > 0 ? host : ip, ip, direct, Bool(e, "dead_node"),
                direct ? "" : WhyText(Str(e, "why")), quic ? "" : strategy, proto, down, rate,
                last > 0 ? Math.Max(0L, now - last) : -1, quic, IsNoise(proto, ip), voice));
        }

        // Keys missing from this snapshot are dropped only above 2000 entries, so briefly absent
        // hosts usually keep their rate history.
        if (_prevHosts.Count > 2000)
            foreach (string k in _prevHosts.Keys.ToList())
                if (!seen.Contains(k))
                    _prevHosts.Remove(k);

        return list;
    }

    static VoiceView BuildVoice(JsonElement s, long now)
    {
        // Without a verdict property the whole voice block counts as absent.
        if (!s.TryGetProperty("discord_av", out JsonElement av) || av.ValueKind != JsonValueKind.Object ||
            !av.TryGetProperty("verdict", out _))
            return EmptyVoice;

        // Any unrecognised verdict string becomes Unknown.
        VoiceVerdict verdict = Str(av, "verdict") switch
        {
            "direct" => VoiceVerdict.Direct,
            "direct_noreply" => VoiceVerdict.DirectNoReply,
            "server" => VoiceVerdict.Server,
            "mixed" => VoiceVerdict.Mixed,
            "none" => VoiceVerdict.None,
            _ => VoiceVerdict.Unknown,
        };

        var flows = new List<string>();
        if (av.TryGetProperty("flows", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (JsonElement f in arr.EnumerateArray())
            {
                string path = Str(f, "path");
                string pathText = path switch
                {
                    "direct" => "напрямую",
                    "vpn" => "через сервер",
                    "mixed" => "оба пути",
                    _ => path,
                };
                // Up and down are added into one figure per path for the flow line.
                ulong direct = U(f, "direct_up") + U(f, "direct_down");
                ulong vpn = U(f, "vpn_up") + U(f, "vpn_down");
                flows.Add($"{Str(f, "remote")} · {pathText} · напрямую {FormatBytes(direct)} / через сервер {FormatBytes(vpn)} · опознан: {VoiceWhy(Str(f, "why"))}");
            }

        long window = Long(av, "window_s");
        // A missing or non-positive window_s falls back to 10.
        return new VoiceView(verdict, window > 0 ? (int)window : 10,
            VoicePath(av, "direct", now), VoicePath(av, "vpn", now), flows);
    }

    static VoicePathView VoicePath(JsonElement av, string name, long now)
    {
        if (!av.TryGetProperty(name, out JsonElement p) || p.ValueKind != JsonValueKind.Object)
            return EmptyVoicePath;

        long last = Long(p, "last_ms");
        // Age is -1 unless both last_ms and now are positive, and it is clamped to 0 when last_ms
        // is ahead of now.
        return new VoicePathView(U(p, "up"), U(p, "down"), Long(p, "pkt_up"), Long(p, "pkt_down"), (int)Long(p, "flows"),
            last > 0 && now > 0 ? Math.Max(0L, now - last) : -1,
            U(p, "recent_up"), U(p, "recent_down"),
            Bytes(p, "audio", "up"), Bytes(p, "audio", "down"),
            Bytes(p, "video", "up"), Bytes(p, "video", "down"));
    }

    /// <summary>
    /// Unknown codes are shown as they arrive.
    /// </summary>
    public static string VoiceWhy(string why) => why switch
    {
        "engine" => "движок голоса",
        "ipdisc" => "IP Discovery",
        "ip" => "известный голосовой сервер",
        "port" => "порт голоса Discord + RTP",
        "name" => "адрес Discord по имени + RTP",
        _ => why,
    };

    public static string VoiceVerdictTitle(VoiceVerdict v) => v switch
    {
        VoiceVerdict.Direct => "НАПРЯМУЮ",
        VoiceVerdict.DirectNoReply => "НАПРЯМУЮ, НО БЕЗ ОТВЕТА",
        VoiceVerdict.Server => "ЧЕРЕЗ СЕРВЕР",
        VoiceVerdict.Mixed => "СМЕШАННО",
        VoiceVerdict.None => "нет звонка",
        _ => "служба не считает (старая)",
    };

    public static string UpDown(ulong up, ulong down) =>
        FormatBytes(up) + " ↑ / " + FormatBytes(down) + " ↓";

    /// <summary>
    /// Flags traffic by port suffix first. The leading slash keeps "udp/1053" from matching "/53".
    /// A value that is not an IP address counts as not noise.
    /// </summary>
    public static bool IsNoise(string proto, string ip)
    {
        foreach (string port in new[] { "/53", "/853", "/137", "/138", "/1900", "/5353", "/5355" })
            if (proto.EndsWith(port, StringComparison.Ordinal))
                return true;

        if (!IPAddress.TryParse(ip, out IPAddress? addr))
            return false;

        if (addr.AddressFamily == AddressFamily.InterNetworkV6)
            return addr.IsIPv6Multicast || addr.IsIPv6LinkLocal;

        byte[] b = addr.GetAddressBytes();
        // For IPv4, a first octet of 224 or more covers multicast and above. Any address ending in
        // .255 is treated as broadcast, and 169.254 is link-local.
        return b[0] >= 224 || b[3] == 255 || b[0] == 169 && b[1] == 254;
    }

    /// <summary>
    /// Rows keep this fixed order. Missing numbers show as 0 and missing strings as empty text.
    /// </summary>
    static IReadOnlyList<(string Name, string Value)> BuildCounters(JsonElement d) => new List<(string, string)>
    {
        ("Сеть", NetTitle(d)),
        ("Запасной путь QUIC", FallbackTitle(d)),
        ("QUIC напрямую", $"{Long(d, "quic_ok")} из {Long(d, "quic_flows")} потоков · {FormatBytes(U(d, "quic_down"))}"),
        ("«Авто»: только TCP", AutoTcpOnly(d)),
        ("Путь API (режим движка, не замер)", PathWord(Str(d, "api_path"))),
        ("Видео (режим движка, не замер)", PathWord(Str(d, "vid_mode"))),
        ("Победивший приём", Str(d, "winner")),
        ("Соединений в обход", Long(d, "flows").ToString(CultureInfo.InvariantCulture)),
        ("Откатов на сервер", Long(d, "fallbacks").ToString(CultureInfo.InvariantCulture)),
        ("Сбросов «заморозки»", Long(d, "freeze_resets").ToString(CultureInfo.InvariantCulture)),
        ("Мёртвых узлов", $"{Long(d, "dead_marks")} (отказов {Long(d, "dead_rejects")})"),
        ("QUIC отбито", Long(d, "quic_rejects").ToString(CultureInfo.InvariantCulture)),
        ("Выучено адресов", Long(d, "learned_ips").ToString(CultureInfo.InvariantCulture)),
        ("Среднее рукопожатие", Long(d, "avg_hs_ms").ToString(CultureInfo.InvariantCulture) + " мс"),
    };

    public static string NetTitle(JsonElement d)
    {
        // An empty net_kind blanks the whole line. Any other unrecognised kind is shown as
        // "other".
        string kind = Str(d, "net_kind") switch
        {
            "wifi" => "Wi-Fi",
            "mobile" => "мобильная (WWAN)",
            "" => "",
            _ => "другая (Ethernet/USB)",
        };
        if (kind.Length == 0)
            return "";

        var parts = new List<string> { kind };
        // Hotspot takes precedence, so a metered hotspot shows only the hotspot wording.
        if (Bool(d, "net_hotspot"))
            parts.Add("лимитная → раздача (hotspot)");
        else if (Bool(d, "net_metered"))
            parts.Add("лимитная");

        string overlay = Str(d, "overlay");
        if (overlay.Length > 0)
            parts.Add("профиль: " + overlay);

        string source = Str(d, "net_src");
        if (source.Length > 0)
            parts.Add(source);

        return string.Join(" · ", parts);
    }

    public static string FallbackTitle(JsonElement d)
    {
        // Returns empty without a sys object. Zero or negative quic_fake means off, and any
        // quic_when other than the two listed means always.
        if (!d.TryGetProperty("sys", out JsonElement sys) || sys.ValueKind != JsonValueKind.Object)
            return "";
        if (Long(sys, "quic_fake") <= 0)
            return "выкл";

        return Str(sys, "quic_when") switch
        {
            "tcp_dead" => "при отказе",
            "auto" => "авто",
            _ => "всегда",
        };
    }

    static string AutoTcpOnly(JsonElement d)
    {
        if (!d.TryGetProperty("auto", out JsonElement auto) || auto.ValueKind != JsonValueKind.Object)
            return "";
        if (!auto.TryGetProperty("tcp_only", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
            return "";

        var names = arr.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
        // An array with no non-empty names shows "нет", while a missing array shows nothing.
        return names.Count != 0 ? string.Join(", ", names) : "нет";
    }

    public static string PathWord(string v) => v switch
    {
        "direct" => "напрямую",
        "server" => "через сервер",
        "auto" => "авто",
        "direct-first" => "сначала напрямую",
        "" => "",
        _ => v,
    };

    /// <summary>
    /// True only for direct, live hosts that used no QUIC, voice or desync strategy.
    /// </summary>
    public static bool IsPlainDirect(HostView h) =>
        h.Direct && !h.Dead && !h.Quic && !h.Voice && h.Strategy.Length == 0;

    public static string ServiceTitle(string key) => key switch
    {
        "youtube" => "YouTube",
        "discord" => "Discord",
        "instagram" => "Instagram",
        "telegram" => "Telegram",
        "google" => "Google",
        "other" => "Остальное",
        _ => key,
    };

    public static string ModeTitle(int mode) => mode switch
    {
        0 => "Умный",
        1 => "Полный",
        2 => "По сайтам",
        _ => mode.ToString(CultureInfo.InvariantCulture),
    };

    public static string PathTitle(ServicePath path) => path switch
    {
        ServicePath.Direct => "Напрямую",
        ServicePath.Server => "Через сервер",
        ServicePath.Mixed => "Частично напрямую",
        _ => "Нет трафика",
    };

    public static string WhyText(string why) => why switch
    {
        "" => "",
        "fallback" => "узел молчал, откат",
        "dns_via_vpn" => "DNS через сервер",
        "full_mode" => "режим «Полный»",
        "smart_non_ru" => "не российский адрес",
        "service_cidr" => "сеть сервиса",
        "sites" => "выбран в «По сайтам»",
        "desync:off" => "обход выключен",
        "desync:mode_full" => "режим «Полный»",
        "desync:vpn_host" => "API через сервер",
        "desync:vid_server" => "откат видео на сервер",
        "desync:dead" => "мёртвый узел",
        "desync:cooloff" => "обход не пробил узел",
        "desync:class" => "глухая сеть адресов",
        "desync:net_tunnel" => "на этой сети всё через сервер",
        "desync:pinned" => "закреплено за сервером до обхода",
        "desync:first" => "адрес ещё не выучен",
        "desync:foreign" => "глухая площадка",
        "desync:bytecut" => "обрыв ТСПУ (по объёму или сразу после рукопожатия)",
        _ when why.StartsWith("site:", StringComparison.Ordinal) => "сайт " + why.Substring(5),
        _ => why,
    };

    /// <summary>
    /// Uses 1024-based steps with a comma decimal. Example: 1536 bytes becomes "1,5 КБ".
    /// </summary>
    public static string FormatBytes(ulong b)
    {
        if (b < 1024)
            return b.ToString() + " Б";
        if (b < 1024 * 1024)
            return Ru((b / 1024.0).ToString("0.0", CultureInfo.InvariantCulture)) + " КБ";
        if (b < 1024 * 1024 * 1024)
            return Ru((b / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture)) + " МБ";
        return Ru((b / (1024.0 * 1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture)) + " ГБ";
    }

    /// <summary>
    /// Speeds are decimal megabits. Below 0.1 Mbit/s they switch to KB/s with a floor of 1.
    /// Example: 10,000 B/s is 0.08 Mbit/s, so it shows "10 КБ/с". 12,500 B/s shows "0,1 Мбит/с".
    /// </summary>
    public static string FormatRate(double bytesPerSec)
    {
        if (bytesPerSec <= 0)
            return "0";

        double mbit = bytesPerSec * 8 / 1_000_000;
        return mbit >= 0.1
            ? Ru(mbit.ToString("0.0", CultureInfo.InvariantCulture)) + " Мбит/с"
            : Math.Max(1.0, bytesPerSec / 1024).ToString("0", CultureInfo.InvariantCulture) + " КБ/с";
    }

    /// <summary>
    /// The rate is appended only when it is positive.
    /// </summary>
    public static string FormatAmount(ulong total, double rate) =>
        rate > 0 ? FormatBytes(total) + " · " + FormatRate(rate) : FormatBytes(total);

    /// <summary>
    /// Formats are built with the invariant culture first, then the point is swapped for a comma.
    /// </summary>
    static string Ru(string invariantNumber) => invariantNumber.Replace('.', ',');

    /// <summary>
    /// Example: 3,725,000 ms is 1 h 2 min 5 s and shows "1 ч 2 мин", because seconds are dropped
    /// past the hour.
    /// </summary>
    public static string FormatDuration(long ms)
    {
        if (ms < 0)
            ms = 0;

        TimeSpan t = TimeSpan.FromMilliseconds(ms);
        if (t.TotalSeconds < 60)
            return ((int)t.TotalSeconds).ToString() + " с";
        if (t.TotalMinutes < 60)
            return $"{(int)t.TotalMinutes} мин {t.Seconds} с";
        return $"{(int)t.TotalHours} ч {t.Minutes} мин";
    }

    /// <summary>
    /// A counter that went down after a restart yields 0 instead of wrapping around to a huge
    /// unsigned value.
    /// </summary>
    static ulong Delta(ulong now, ulong prev) => now < prev ? 0 : now - prev;

    /// <summary>
    /// Non-numbers, fractions and values outside the long range all read as 0.
    /// </summary>
    static long Long(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : 0;

    /// <summary>
    /// Reads obj.name as an unsigned count. A missing object or a negative value gives 0.
    /// </summary>
    static ulong Bytes(JsonElement e, string obj, string name) =>
        e.TryGetProperty(obj, out JsonElement o) && o.ValueKind == JsonValueKind.Object &&
        o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out ulong n)
            ? n
            : 0;

    /// <summary>
    /// Negative values become 0, and numbers above the long range also read as 0 through Long.
    /// </summary>
    static ulong U(JsonElement e, string name) => (ulong)Math.Max(0L, Long(e, name));

    /// <summary>
    /// Only a JSON true counts. Strings like "true" and the number 1 read as false.
    /// </summary>
    static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;

    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
