/*
 * Turns each service traffic snapshot and bypass-engine status, both as JSON, into the display
 * state of the traffic window: totals, per-host and per-service rows with rates, engine counters
 * and one health verdict. Update is the single entry point and runs in a fixed order: totals
 * first, then BuildHosts fills Hosts, which BypassDown and BuildServices both read, and Judge runs
 * last because it reads those results. Rates are the difference between this snapshot's byte
 * counters and those remembered from the previous call in _prevTotals, _prevHosts and
 * _prevServices, divided by the elapsed time. Small static helpers read JSON fields with defaults
 * of 0, false or an empty string, and format bytes, rates and durations with a decimal comma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace TalriRia.Services;

/// <summary>Итог окна «Трафик»: считается из снимка службы и статуса движка обхода.</summary>
public sealed class TrafficMonitorModel
{
    public IReadOnlyList<ServiceView> Services { get; private set; } = Array.Empty<ServiceView>();

    public IReadOnlyList<HostView> Hosts { get; private set; } = Array.Empty<HostView>();
    /// <summary>
    /// Before the first Update the window shows the Waiting level.
    /// </summary>
    public MonitorHealth Health { get; private set; } = new(MonitorHealthLevel.Waiting, "Запуск…", "");
    public bool AccountingOn { get; private set; }
    public string ModeName { get; private set; } = "";
    /// <summary>
    /// Sum of the down bytes of direct hosts that used a strategy or QUIC, recomputed on each
    /// Update from Hosts; plain direct hosts are not counted.
    /// </summary>
    public ulong BypassDown { get; private set; }
    public ulong DirectDown { get; private set; }
    public ulong VpnDown { get; private set; }
    /// <summary>Скорость прямого пути сейчас, байт/с — из разницы снимков.</summary>
    public double DirectRate { get; private set; }
    public double VpnRate { get; private set; }
    /// <summary>
    /// Text built by FormatDuration from now_ms minus since_ms in the snapshot.
    /// </summary>
    public string Duration { get; private set; } = "";

    /// <summary>Счётчики движка. Пусто, пока в снимке нет данных движка.</summary>
    public IReadOnlyList<(string Name, string Value)> EngineCounters { get; private set; }
        = Array.Empty<(string Name, string Value)>();

    /// <summary>
    /// Empty when the snapshot has no desync object or that object has no sys object.
    /// </summary>
    public string FallbackMode { get; private set; } = "";

    /// <summary>База счётчиков flows/fallbacks берётся на первом снимке; если счётчик
    /// движка откатился назад (перезапуск), база выставляется заново.</summary>
    private long? _baseFlows;
    /// <summary>
    /// Judge subtracts this base from the current fallbacks count to show fallbacks since the base
    /// was taken.
    /// </summary>
    private long? _baseFallbacks;
    /// <summary>Прошлые значения для подсчёта скорости.</summary>
    private (ulong, ulong, long) _prevTotals;
    /// <summary>
    /// Keyed by the host|ip|path|proto key from BuildHosts; stale keys are removed only once the
    /// map holds more than 2000 entries.
    /// </summary>
    private readonly Dictionary<string, (ulong down, long atMs)> _prevHosts = new();
    /// <summary>Прошлые значения по сервисам для подсчёта скорости.</summary>
    private readonly Dictionary<string, (ulong direct, ulong vpn, long atMs)> _prevServices = new();

    /// <summary>Закреплённые сервисы идут первыми и видны всегда.</summary>
    public static readonly string[] PinnedServices = { "youtube", "discord", "instagram" };

    /// <summary>Сбрасывает прошлые значения: после перезапуска службы счётчики начинаются с нуля.</summary>
    public void Reset()
    {
        _prevHosts.Clear();
        _prevServices.Clear();
        _prevTotals = default;
        // With the bases null, the next snapshot that carries a desync object becomes the new
        // base.
        _baseFlows = _baseFallbacks = null;
        DirectRate = VpnRate = 0;
    }

    /// <summary>
    /// status is passed unchanged to Judge, and vpnConnected only affects the health verdict, not
    /// the counters.
    /// </summary>
    public void Update(JsonElement? snapshot, JsonElement? status, bool vpnConnected)
    {
        // A null or non-object snapshot switches the window to an error state and zeroes counters
        // and rates, but leaves ModeName, Duration, FallbackMode and the previous-sample maps as
        // they were.
        if (snapshot is not { ValueKind: JsonValueKind.Object } s)
        {
            Health = new(MonitorHealthLevel.Error, "Служба не отвечает",
                "Нет данных о трафике: служба TalriRiaManager остановлена или старая. "
                + "Пересоберите службу и перезапустите её.");
            AccountingOn = false;
            _baseFlows = _baseFallbacks = null;
            BypassDown = DirectDown = VpnDown = 0;
            DirectRate = VpnRate = 0;
            Hosts = Array.Empty<HostView>();
            // Hosts is emptied first so the rows built here have no reasons or strategies; with
            // hasSnapshot false only the three pinned services appear, all Idle, and _prevServices
            // is not touched.
            Services = BuildServices(default, false, 0);
            EngineCounters = Array.Empty<(string, string)>();
            return;
        }

        AccountingOn = Bool(s, "enabled");
        long now = Long(s, "now_ms");
        int mode = (int)Long(s, "routing_mode");
        ModeName = ModeTitle(mode);
        // A negative difference is clamped to 0 by FormatDuration.
        Duration = FormatDuration(now - Long(s, "since_ms"));

        DirectDown = Bytes(s, "direct", "down");
        VpnDown    = Bytes(s, "vpn", "down");
        // Example: previous direct 1,000,000 bytes at 10,000 ms, now 1,500,000 at 12,000 ms gives
        // 500,000 / 2 = 250,000 B/s; a counter that went backwards yields 0 through Delta instead
        // of a negative rate.
        if (_prevTotals.Item3 > 0 && now > _prevTotals.Item3)
        {
            double sec = (now - _prevTotals.Item3) / 1000.0;
            DirectRate = Delta(DirectDown, _prevTotals.Item1) / sec;
            VpnRate    = Delta(VpnDown, _prevTotals.Item2) / sec;
        }
        else DirectRate = VpnRate = 0;
        // Stored only after the rates are computed, so the next call compares against this
        // snapshot.
        _prevTotals = (DirectDown, VpnDown, now);

        // Must come before BypassDown and BuildServices, which read the Hosts property just set
        // here.
        Hosts = BuildHosts(s, now);
        BypassDown = Hosts.Where(h => h.Direct && (h.Strategy.Length > 0 || h.Quic)).Aggregate(0UL, (a, h) => a + h.Down);
        Services = BuildServices(s, true, now);

        // d is true only when the snapshot has a desync object; without it the counters are empty
        // and the bases are kept.
        var d = s.TryGetProperty("desync", out var de) && de.ValueKind == JsonValueKind.Object;
        EngineCounters = d ? BuildCounters(de) : Array.Empty<(string, string)>();
        FallbackMode = d ? FallbackTitle(de) : "";
        if (d)
        {
            // If either engine counter dropped below its base, both bases are dropped and taken
            // again from this snapshot. Example: base fallbacks 12 and current 3 gives a new base
            // of 3, so Judge shows 0 new fallbacks instead of a negative count.
            if (Long(de, "flows") < (_baseFlows ?? 0) || Long(de, "fallbacks") < (_baseFallbacks ?? 0))
                _baseFlows = _baseFallbacks = null;
            _baseFlows ??= Long(de, "flows");
            _baseFallbacks ??= Long(de, "fallbacks");
        }

        // Runs last because Judge reads AccountingOn, BypassDown, DirectDown, VpnDown and
        // _baseFallbacks as updated above.
        Health = Judge(status, vpnConnected, mode, d ? de : null);
    }

    // ── состояние и разбор JSON ──────────────────────────────────────────────

    private MonitorHealth Judge(JsonElement? status, bool vpnConnected, int mode, JsonElement? engine)
    {
        // The checks run in order and the first that fails decides the verdict, so a disabled
        // accounting hides every later problem.
        if (!AccountingOn)
            return new(MonitorHealthLevel.Warning, "Учёт трафика выключен",
                "Служба выключила учёт (перезапуск или долгая пауза). Окно включает его заново — подождите секунду.");
        if (status is not { ValueKind: JsonValueKind.Object })
            return new(MonitorHealthLevel.Error, "В службе нет движка обхода",
                "Служба не отвечает на desync_status: она собрана без DESYNC. Пересоберите службу из текущей ветки.");
        if (!vpnConnected)
            return new(MonitorHealthLevel.Warning, "VPN не подключён", "Обход работает только при включённом VPN. Подключитесь.");
        // Mode 1 is the one ModeTitle names «Полный».
        if (mode == 1)
            return new(MonitorHealthLevel.Warning, "Режим «Полный»", "Весь трафик идёт через сервер, обход не используется. Включите «Умный» или «По сайтам».");

        var desync = status.Value;
        if (!Bool(desync, "enabled"))
            return new(MonitorHealthLevel.Error, "Нет профиля обхода",
                "Движок есть, но профиль не загружен: бэкенд не прислал main.desync, тестовый профиль не включён.");
        if (!Bool(desync, "engine_running"))
            return new(MonitorHealthLevel.Error, "Движок не запущен", "Профиль загружен, но движок не поднят в туннеле. Переподключите VPN.");
        if (!Bool(desync, "active"))
            return new(MonitorHealthLevel.Warning, "Обход выключен движком",
                "Профиль и движок есть, но прямой путь сейчас выключен. Смотрите счётчики в «Подробнее».");

        long fb    = engine is { } fe ? Long(fe, "fallbacks") : 0;
        // When no base exists, fb minus fb gives 0. Example: base 5 and current 8 gives 3
        // fallbacks to report.
        long newFb    = Math.Max(0, fb    - (_baseFallbacks ?? fb));

        if (BypassDown == 0)
            return new(MonitorHealthLevel.Waiting, "Обход включён, ждёт трафика",
                "Откройте YouTube, Discord или Instagram — здесь появится, куда пошёл трафик."
                + (newFb > 0 ? $" Откатов на сервер: {newFb}." : ""));

        // Example: BypassDown 30 MB with 40 MB direct and 60 MB VPN gives 30%; with both totals at
        // zero the share is 0.
        double pct = DirectDown + VpnDown > 0
            ? 100.0 * BypassDown / (DirectDown + VpnDown) : 0;
        return new(MonitorHealthLevel.Ok, "Обход работает",
            pct.ToString("0", CultureInfo.InvariantCulture) + "% трафика идёт напрямую обходом · " + FormatBytes(BypassDown));
    }

    /// <summary>
    /// With hasSnapshot false the services array is not read and _prevServices keeps its samples.
    /// </summary>
    private IReadOnlyList<ServiceView> BuildServices(JsonElement s, bool hasSnapshot, long now)
    {
        var cur = new Dictionary<string, (ulong direct, ulong vpn)>();
        if (hasSnapshot && s.TryGetProperty("services", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var it in arr.EnumerateArray())
            {
                string name = Str(it, "name");
                // Entries without a name are skipped; a repeated name keeps the values of its last
                // entry.
                if (name.Length > 0)
                    cur[name] = (Bytes(it, "direct", "down"), Bytes(it, "vpn", "down"));
            }

        // Pinned services come first in their fixed order, then the remaining services by total
        // bytes descending, with "other" placed after every named one.
        var keys = new List<string>(PinnedServices);
        foreach (var k in cur.Keys.OrderBy(k => k == "other" ? 1 : 0).ThenByDescending(k => cur[k].Item1 + cur[k].Item2))
            if (!keys.Contains(k)) keys.Add(k);

        var list = new List<ServiceView>();
        foreach (var key in keys)
        {
            // A key absent from the snapshot, such as an unseen pinned service, gets (0, 0).
            cur.TryGetValue(key, out var t);
            double srDirect = 0, srVpn = 0;
            // A rate needs a stored sample for this key and time that moved forward; otherwise
            // both rates stay 0.
            if (_prevServices.TryGetValue(key, out var p) && now > p.atMs)
            {
                double sec = (now - p.atMs) / 1000.0;
                srDirect = Delta(t.direct, p.direct) / sec;
                srVpn = Delta(t.vpn, p.vpn) / sec;
            }
            if (hasSnapshot) _prevServices[key] = (t.direct, t.vpn, now);

            // Without a measured rate the cumulative totals decide the path. Example: 9 MB direct
            // and 1 MB via VPN with no rate gives a share of 0.9, so the path is Direct rather
            // than Idle.
            double dSpeed = srDirect + srVpn > 0 ? srDirect : t.direct;
            double sSpeed = srDirect + srVpn > 0 ? srVpn : t.vpn;
            double share = dSpeed + sSpeed > 0 ? dSpeed / (dSpeed + sSpeed) : 0;
            // Share at or above 0.9 is Direct, at or below 0.1 is Server, anything between is
            // Mixed, and no traffic at all is Idle.
            var path = (dSpeed + sSpeed <= 0 ? ServicePath.Idle
                     : share >= 0.9 ? ServicePath.Direct
                     : share <= 0.1 ? ServicePath.Server
                     : ServicePath.Mixed);

            // Uses the Hosts built earlier in the same Update.
            var hosts = Hosts.Where(h => h.Service == key).ToList();
            // sent is the reason with the most bytes among VPN hosts; quic is the strategy with
            // the most bytes among direct non-QUIC hosts; via is the byte sum of direct QUIC
            // hosts.
            string sent = Dominant(hosts.Where(h => !h.Direct), h => h.Reason);
            string quic = Dominant(hosts.Where(h => h.Direct && !h.Quic), h => h.Strategy);
            ulong via   = hosts.Where(h => h.Direct && h.Quic).Aggregate(0UL, (a, h) => a + h.Down);

            list.Add(new ServiceView(key, ServiceTitle(key), path, t.direct, t.vpn, srDirect, srVpn, share, sent, quic, via));
        }
        return list;
    }

    /// <summary>Какая причина или стратегия преобладает по байтам, а не по числу хостов.</summary>
    private static string Dominant(IEnumerable<HostView> hosts, Func<HostView, string> pick)
        => hosts.Where(h => pick(h).Length > 0)
                .GroupBy(pick)
                .Select(g => (Name: g.Key, Down: g.Aggregate(0UL, (a, h) => a + h.Down)))
                .OrderByDescending(x => x.Down)
                .Select(x => x.Name)
                .FirstOrDefault() ?? "";

    /// <summary>
    /// Returns an empty list when the snapshot has no hosts array; each entry's rate is measured
    /// against the previous sample with the same key.
    /// </summary>
    private IReadOnlyList<HostView> BuildHosts(JsonElement s, long now)
    {
        var list = new List<HostView>();
        if (!s.TryGetProperty("hosts", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;

        var seen = new HashSet<string>();
        foreach (var it in arr.EnumerateArray())
        {
            string host = Str(it, "host");
            string ip   = Str(it, "ip");
            string path = Str(it, "path");
            string proto = Str(it, "proto");
            // A negative down value is clamped to 0 before the cast to ulong.
            ulong down  = (ulong)Math.Max(0, Long(it, "down"));
            // The same host seen over another path or protocol forms a separate key, so each
            // combination has its own rate.
            string key  = host + "|" + ip + "|" + path + "|" + proto;
            seen.Add(key);

            double speed = 0;
            if (_prevHosts.TryGetValue(key, out var p) && now > p.atMs)
                speed = Delta(down, p.down) / ((now - p.atMs) / 1000.0);
            // The sample is stored even when no rate could be computed, so the next snapshot can
            // measure one.
            _prevHosts[key] = (down, now);

            long last = Long(it, "last_ms");
            // Any path other than "vpn", including a missing one, counts as direct.
            bool direct = path != "vpn";
            string service = Str(it, "service");
            string desync = Str(it, "desync");
            // over marks a direct UDP/443 flow that has a strategy or belongs to a named service
            // other than "other"; for such flows the strategy text is blanked and over is passed
            // on as its own flag.
            bool over = direct && proto == "udp/443"
                && (desync.Length > 0 || (service.Length > 0 && service != "other"));
            // VPN hosts get a readable reason from WhyText and direct hosts an empty one; the age
            // is now minus last_ms clamped at 0, or -1 when last_ms is missing or zero.
            list.Add(new HostView(
                service,
                host.Length > 0 ? host : ip,
                ip,
                direct,
                Bool(it, "dead_node"),
                direct ? "" : WhyText(Str(it, "why")),
                over ? "" : desync,
                proto,
                down,
                speed,
                last > 0 ? Math.Max(0, now - last) : -1,
                over,
                IsNoise(proto, ip)));
        }
        // A flow that retired from the engine's ring disappears here too — without
        // this _prevHosts held one entry per site for the whole process lifetime.
        if (_prevHosts.Count > 2000)
            foreach (var k in _prevHosts.Keys.ToList())
                if (!seen.Contains(k)) _prevHosts.Remove(k);
        return list;
    }

    /// <summary>Служебное: DNS по 53/853, NetBIOS 137/138, SSDP 1900, mDNS 5353, LLMNR 5355,
    /// multicast/широковещание и link-local адреса.</summary>
    public static bool IsNoise(string proto, string ip)
    {
        // Ports are matched as suffixes of the protocol string, for example "udp/53" or "tcp/853".
        foreach (var p in new[] { "/53", "/853", "/137", "/138", "/1900", "/5353", "/5355" })
            if (proto.EndsWith(p, StringComparison.Ordinal)) return true;
        // An address that does not parse is not treated as noise.
        if (!IPAddress.TryParse(ip, out var a)) return false;
        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return a.IsIPv6Multicast || a.IsIPv6LinkLocal;
        var b = a.GetAddressBytes();
        return b[0] >= 224 || b[3] == 255 || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>
    /// Builds fourteen rows in a fixed display order; missing fields show as 0 or empty text, and
    /// flows and fallbacks are the raw engine totals, not counts since the base.
    /// </summary>
    private static IReadOnlyList<(string Name, string Value)> BuildCounters(JsonElement d)
    {
        return new List<(string, string)>
        {
            ("Сеть", NetTitle(d)),
            ("Запасной путь QUIC", FallbackTitle(d)),
            ("QUIC напрямую",
                $"{Long(d, "quic_ok")} из {Long(d, "quic_flows")} потоков · "
                + $"{FormatBytes((ulong)Math.Max(0, Long(d, "quic_down")))}"),
            ("«Авто»: только TCP", AutoTcpOnly(d)),
            ("Путь API", PathWord(Str(d, "api_path"))),
            ("Видео", PathWord(Str(d, "vid_mode"))),
            ("Победивший приём", Str(d, "winner")),
            ("Соединений в обход", Long(d, "flows").ToString(CultureInfo.InvariantCulture)),
            ("Откатов на сервер", Long(d, "fallbacks").ToString(CultureInfo.InvariantCulture)),
            ("Сбросов «заморозки»", Long(d, "freeze_resets").ToString(CultureInfo.InvariantCulture)),
            ("Мёртвых узлов", $"{Long(d, "dead_marks")} (отказов {Long(d, "dead_rejects")})"),
            ("QUIC отбито", Long(d, "quic_rejects").ToString(CultureInfo.InvariantCulture)),
            ("Выучено адресов", Long(d, "learned_ips").ToString(CultureInfo.InvariantCulture)),
            ("Среднее рукопожатие", Long(d, "avg_hs_ms").ToString(CultureInfo.InvariantCulture) + " мс"),
        };
    }

    public static string NetTitle(JsonElement d)
    {
        string kind = Str(d, "net_kind");
        string kindWord = kind switch
        {
            "wifi"  => "Wi-Fi",
            "mobile" => "мобильная (WWAN)",
            "" => "",
            _ => "другая (Ethernet/USB)"
        };
        // An empty net_kind makes the whole title empty, even when the other network fields are
        // set.
        if (kindWord.Length == 0) return "";
        var parts = new List<string> { kindWord };
        // The hotspot flag takes precedence, so a metered note is added only when there is no
        // hotspot.
        if (Bool(d, "net_hotspot")) parts.Add("лимитная → раздача (hotspot)");
        else if (Bool(d, "net_metered")) parts.Add("лимитная");
        string overlay = Str(d, "overlay");
        if (overlay.Length > 0) parts.Add("профиль: " + overlay);
        string how = Str(d, "net_src");
        if (how.Length > 0) parts.Add(how);
        return string.Join(" · ", parts);
    }

    public static string FallbackTitle(JsonElement d)
    {
        // Reads the sys object inside the desync data; a missing one gives an empty title.
        if (!d.TryGetProperty("sys", out var app) || app.ValueKind != JsonValueKind.Object) return "";
        // A quic_fake of zero or below means off; any other quic_when value than the two listed
        // shows as «всегда».
        if (Long(app, "quic_fake") <= 0) return "выкл";
        return Str(app, "quic_when") switch
        {
            "tcp_dead" => "при отказе",
            "auto" => "авто",
            _ => "всегда"
        };
    }

    private static string AutoTcpOnly(JsonElement d)
    {
        if (!d.TryGetProperty("auto", out var auto) || auto.ValueKind != JsonValueKind.Object) return "";
        if (!auto.TryGetProperty("tcp_only", out var arr) || arr.ValueKind != JsonValueKind.Array) return "";
        var names = arr.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
        // A missing auto or tcp_only gives empty text, while a present but empty list shows «нет».
        return names.Count != 0 ? string.Join(", ", names) : "нет";
    }

    /// <summary>
    /// Unknown values are shown as received.
    /// </summary>
    public static string PathWord(string v)
        => v switch { "direct" => "напрямую", "server" => "через сервер", "auto" => "авто", "direct-first" => "сначала напрямую", "" => "", _ => v };

    /// <summary>
    /// Only direct hosts that are not dead, not over QUIC and have no strategy count as plain
    /// direct.
    /// </summary>
    public static bool IsPlainDirect(HostView h) =>
        h.Direct && !h.Dead && !h.Quic && h.Strategy.Length == 0;

    public static string ServiceTitle(string key) => key switch
    {
        "youtube" => "YouTube",
        "discord" => "Discord",
        "instagram" => "Instagram",
        "telegram" => "Telegram",
        "google" => "Google",
        "other" => "Остальное",
        _ => key
    };

    /// <summary>
    /// Mode numbers outside 0 to 2 are shown as the bare number.
    /// </summary>
    public static string ModeTitle(int mode) => mode switch
    {
        0 => "Умный",
        1 => "Полный",
        2 => "По сайтам",
        _ => mode.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Idle and any other value both show «Нет трафика».
    /// </summary>
    public static string PathTitle(ServicePath path) => path switch
    {
        ServicePath.Direct => "Напрямую",
        ServicePath.Server => "Через сервер",
        ServicePath.Mixed => "Частично напрямую",
        _ => "Нет трафика",
    };

    public static string WhyText(string why)
    {
        switch (why)
        {
            case "": return "";
            case "fallback": return "узел молчал, откат";
            case "dns_via_vpn": return "DNS через сервер";
            case "full_mode": return "режим «Полный»";
            case "smart_non_ru": return "не российский адрес";
            case "service_cidr": return "сеть сервиса";
            case "sites": return "выбран в «По сайтам»";
            case "desync:off": return "обход выключен";
            case "desync:mode_full": return "режим «Полный»";
            case "desync:vpn_host": return "API через сервер";
            case "desync:vid_server": return "откат видео на сервер";
            case "desync:dead": return "мёртвый узел";
            case "desync:cooloff": return "обход не пробил узел";
            case "desync:class": return "глухая сеть адресов";
            case "desync:net_tunnel": return "на этой сети всё через сервер";
            case "desync:pinned": return "закреплено за сервером до обхода";
            case "desync:first": return "адрес ещё не выучен";
            case "desync:foreign": return "глухая площадка";
            case "desync:bytecut": return "обрыв ТСПУ (по объёму или сразу после рукопожатия)";
            default:
                // A "site:" prefix is replaced by the word «сайт», so "site:abc" becomes "сайт
                // abc"; any other unknown code is returned unchanged.
                if (why.StartsWith("site:", StringComparison.Ordinal))
                    return "сайт " + why.Substring(5);
                return why;
        }
    }

    /// <summary>
    /// Uses 1024-based units. Example: 1536 bytes gives "1,5 КБ", and gigabytes get two decimal
    /// places.
    /// </summary>
    public static string FormatBytes(ulong b)
    {
        if (b < 1024) return b.ToString() + " Б";
        if (b < 1048576) return Ru((b / 1024.0).ToString("0.0", CultureInfo.InvariantCulture)) + " КБ";
        if (b < 1073741824) return Ru((b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture)) + " МБ";
        return Ru((b / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture)) + " ГБ";
    }

    public static string FormatRate(double bytesPerSec)
    {
        if (bytesPerSec <= 0) return "0";
        // Below 0.1 Mbit/s (12,500 B/s) the rate is shown in KB/s with a minimum of 1. Example:
        // 5,000 B/s gives "5 КБ/с", while 1,000,000 B/s gives "8,0 Мбит/с".
        double mbit = bytesPerSec * 8 / 1e6;
        if (!(mbit >= 0.1))
            return Math.Max(1, bytesPerSec / 1024).ToString("0", CultureInfo.InvariantCulture) + " КБ/с";
        return Ru(mbit.ToString("0.0", CultureInfo.InvariantCulture)) + " Мбит/с";
    }

    /// <summary>
    /// A rate of zero or below shows only the total.
    /// </summary>
    public static string FormatAmount(ulong total, double rate)
        => rate > 0 ? FormatBytes(total) + " · " + FormatRate(rate) : FormatBytes(total);

    /// <summary>
    /// Numbers are formatted with the invariant culture and the dot is then swapped for a comma, so
    /// the output does not depend on the current culture.
    /// </summary>
    private static string Ru(string invariantNumber) => invariantNumber.Replace('.', ',');

    /// <summary>
    /// Example: 125,000 ms gives "2 мин 5 с" and 3,725,000 ms gives "1 ч 2 мин"; seconds are
    /// dropped once an hour is reached.
    /// </summary>
    public static string FormatDuration(long ms)
    {
        if (ms < 0) ms = 0;
        var t = TimeSpan.FromMilliseconds(ms);
        if (t.TotalSeconds < 60) return ((int)t.TotalSeconds).ToString() + " с";
        if (t.TotalMinutes < 60) return $"{(int)t.TotalMinutes} мин {t.Seconds} с";
        return $"{(int)t.TotalHours} ч {t.Minutes} мин";
    }

    /// <summary>
    /// A counter that went down, as after a restart, yields 0 instead of wrapping around the
    /// unsigned range.
    /// </summary>
    private static ulong Delta(ulong now, ulong prev) => now < prev ? 0 : now - prev;

    /// <summary>
    /// A missing field, a non-number or a value that is not a whole number fitting in a long all
    /// read as 0.
    /// </summary>
    private static long Long(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>
    /// Reads e[obj][name] as an unsigned count; a missing object, a non-number or a negative value
    /// gives 0.
    /// </summary>
    private static ulong Bytes(JsonElement e, string obj, string name)
        => e.TryGetProperty(obj, out var o) && o.ValueKind == JsonValueKind.Object
           && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
           && v.TryGetUInt64(out var n) ? n : 0;

    /// <summary>
    /// Only a JSON true counts; a string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing field or a non-string value reads as an empty string.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
