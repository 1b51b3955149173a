/*
 * A process-wide singleton wires the ship engine to outbox and policy files under the support data
 * directory and loads the last saved config. Start arms a timer that first fires after 5 s and
 * then every 10 s. Each tick saves process state, drains desync events while connected or inside
 * the post-disconnect window, logs the network class, posts due desync stats, and finally runs the
 * engine's upload tick. ApplyMain stores and applies server config and then kicks an immediate
 * tick. Interlocked flags allow one tick and one drain at a time, and _stopped, set by
 * MarkCleanExit, stops further work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalriRia.Services.LogShip
{
    /// <summary>
    /// Клиент-лог: отправка журнала в API. Периодика: тик 10 с крутит
    /// process-state/desync-drain/net_class/stats/upload вместе.
    /// Ошибка отправки не прерывает и не меняет VPN.
    /// </summary>
    public sealed class LogShipService
    {
        /// <summary>
        /// ExecutionAndPublication builds the instance once, even when first touched from several
        /// threads.
        /// </summary>
        private static readonly Lazy<LogShipService> _instance = new(() => new LogShipService(), LazyThreadSafetyMode.ExecutionAndPublication);
        public static LogShipService Instance => _instance.Value;

        private static readonly bool Debug = false;

        /// <summary>
        /// A 2 MiB cap passed to LogOutbox.
        /// </summary>
        private const long OutboxMax = 2L * 1024 * 1024;
        private const int TickMs = 10_000;
        private const long NetClassEveryMs = 60_000;
        /// <summary>
        /// Size cap for status.txt; a larger file is deleted before the next append.
        /// </summary>
        private const long StatusMax = 64L * 1024;

        private readonly LogSession _session = LogSession.NewProcess();
        private readonly string _dir;
        private readonly LogShipEngine _engine;
        private readonly string _version4; // X.Y.Z.W
        private readonly long _versionCode;
        private readonly string _channel; // release|test
        private System.Threading.Timer? _timer;
        /// <summary>
        /// The ints are flags switched with Interlocked.Exchange; 1 means taken.
        /// </summary>
        private int _ticking;
        private int _started;
        private VpnService? _vpn;
        private Func<bool> _isConnected = () => false;
        /// <summary>
        /// Volatile because timer and thread-pool threads read flags set by lifecycle calls.
        /// </summary>
        private volatile bool _vpnUp;
        /// <summary>
        /// Unix ms until which ticks keep draining after the VPN goes down; read and written
        /// through Interlocked.
        /// </summary>
        private long _drainUntil;
        private long _lastNetClassAt;
        private string? _lastNetClass;
        private int _draining;
        private volatile bool _stopped;
        private string? _baseUrlOverride;
        private System.Text.Json.Nodes.JsonObject? _env;
        private readonly object _statsLock = new();
        private readonly DesyncStatsSchedule _stats = new();
        private readonly object _processLock = new();

        /// <summary>Лента событий десинка (ms, ev, details) для панели Журнал.</summary>
        public event Action<long, string, string>? DesyncEvent;

        private LogShipService()
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            _version4 = ver == null ? "0.0.0.0" : $"{ver.Major}.{ver.Minor}.{Math.Max(0, ver.Build)}.{Math.Max(0, ver.Revision)}";
            _versionCode = LogShipEngine.VersionCodeOf(ver);
            _channel = TestHooks.ShowDevPanel ? "test" : "release";
            _dir = Path.Combine(SupportLogService.Instance.DataDir, "logship");
            // A single state.json backs both the outbox sequence numbers and the policy, whose
            // keys get the "p_" prefix.
            var seqStore = new FileSeqStore(Path.Combine(_dir, "state.json"));
            var outbox = new LogOutbox(_dir, OutboxMax, seqStore);
            var policy = new LogUploadPolicy(seqStore.WithPrefix("p_"));
            _engine = new LogShipEngine(outbox, policy, new Transport(this),
                () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Device, _session, _versionCode,
                (ev, d) => SupportLogService.Instance.Log(ev, d), Dbg);
            // The current user name and machine name are replaced by placeholders in every
            // recorded detail.
            _engine.SetRedactNames(new List<(string From, string To)>
            {
                (Environment.UserName, "<user>"),
                (Environment.MachineName, "<host>"),
            });
            if (outbox.RepairedCount > 0)
                Dbg($"outbox repaired: renumbered={outbox.RepairedCount} last={outbox.LastSeq}");
            try
            {
                // A throw here leaves the engine on its initial config.
                _engine.ApplyConfig(LogShipConfig.ParseJson(
                    new AppSettingsService().GetLogShipJson(), Debug));
            }
            catch { /* первый запуск / недоступен профиль — конфиг Off */ }
        }

        public LogSession Session => _session;
        public LogShipConfig Config => _engine.Config;
        public bool TraceOn => _engine.Config.Trace;

        // ---- фасад фиксации ----

        /// <summary>Записать событие в outbox с ИСХОДНЫМ моментом. Любая ошибка
        /// проглатывается: фиксация не ломает действие оператора.</summary>
        public void Record(string ev, string details, long tsMs)
        {
            // Errors are swallowed so that recording never breaks the caller's action.
            try { _engine.Record(ev, details, tsMs); }
            catch { }
        }

        /// <summary>Trace: строка smart_trace в журнал, только если в конфиге
        /// включён trace.</summary>
        public void Trace(string kind, params (string Key, object? Value)[] fields)
        {
            // Checked before formatting, so a disabled trace builds no string.
            if (!TraceOn)
                return;
            try
            {
                SupportLogService.Instance.Log(SmartTraceFormat.Event,
                    SmartTraceFormat.Line(kind, fields));
            }
            catch { }
        }

        // ---- жизненный цикл ----

        public void Start(VpnService vpn, Func<bool> isConnected)
        {
            _vpn = vpn;
            _isConnected = isConnected;
            // _vpn and _isConnected are replaced on every call, but only the first call logs
            // process start and creates the timer.
            if (Interlocked.Exchange(ref _started, 1) != 0)
                return;
            try { LogProcessStart(); } catch { }
            // The callback discards the task; an overlapping tick is turned away by _ticking.
            _timer = new Timer((_) => { _ = TickAsync(); }, null, 5_000, TickMs);
        }

        /// <summary>logs + desync из main-ответа API.</summary>
        public void ApplyMain(JsonElement? logs, JsonElement? desync)
        {
            try
            {
                // Only an object "logs" is persisted; anything else stores null.
                var raw = logs is { ValueKind: JsonValueKind.Object } je ? je.GetRawText() : null;
                try { new AppSettingsService().SetLogShipJson(raw); } catch { }
                _engine.ApplyConfig(LogShipConfig.Parse(logs, Debug));
                // The stats schedule is reconfigured under _statsLock with the current time.
                lock (_statsLock) _stats.Configure(DesyncStatsConfig.FromDesync(desync), Now());
            }
            catch { /* parse/IO не ломает VPN-потоки */ }
            // Kick runs even when parsing failed, so a tick is tried at once.
            Kick();
        }

        public void OnForeground() => Kick();

        /// <summary>VPN поднялся/упал: drain событий десинка; при подъёме сетевой
        /// класс пишется заново, при падении — окно drain 15 с.</summary>
        public void OnVpnChanged(bool up)
        {
            if (_stopped)
                return;
            _vpnUp = up;
            if (up)
            {
                // Clearing the last class and its time makes the next connected tick log
                // network_class even if the class is unchanged.
                _lastNetClass = null;
                _lastNetClassAt = 0; // сетевой класс подъёма пишется сразу
            }
            else
                Interlocked.Exchange(ref _drainUntil, Now() + 15_000);
            // The drain runs off the caller's thread. After a drop, a second drain 2 s later picks
            // up late events. A drain that overlaps a running one returns at once.
            _ = Task.Run(async () =>
            {
                await DrainAsync().ConfigureAwait(false);
                if (!up)
                {
                    await Task.Delay(2000).ConfigureAwait(false);
                    await DrainAsync().ConfigureAwait(false); // поздние события до выхода
                }
            });
        }

        /// <summary>Перед снимком: flush событий десинка (до 1,5 с), drain и
        /// ожидание простоя журнала.</summary>
        public async Task FreshenAsync(string why)
        {
            try
            {
                var vpn = _vpn;
                if (vpn != null && _isConnected())
                {
                    var flush = vpn.DesyncFlushAsync(why);
                    // The flush is bounded at 1.5 s, and the drain runs only if the flush finished
                    // in time.
                    var done = await Task.WhenAny(flush, Task.Delay(1500)).ConfigureAwait(false);
                    if (done == flush) await DrainAsync().ConfigureAwait(false);
                }
                // WaitIdle runs on a pool thread so this await does not block the caller.
                await Task.Run(() => SupportLogService.Instance.WaitIdle(1500)).ConfigureAwait(false);
            }
            catch { /* diagnostic-only */ }
        }

        /// <summary>Чистое закрытие: последний снимок процесса с exit.</summary>
        public void MarkCleanExit()
        {
            // Set before the exit save, so later "run" saves and drains are skipped.
            _stopped = true;
            try { _timer?.Dispose(); } catch { }
            try { SaveProcessState("exit"); } catch { }
        }

        private void Kick()
        {
            if (!_stopped)
                _ = Task.Run(() => TickAsync());
        }

        // ---- тик: touch + drain + net_class + отправщик ----

        /// <summary>
        /// Тик 10 с: process-state, drain, net_class (раз в минуту), desync_stats,
        /// отправщик. Один тик за раз; исключения не выходят из фоновой задачи.
        /// </summary>
        private async Task TickAsync()
        {
            // Timer ticks and Kick can overlap; the one that finds the flag set returns without
            // work.
            if (_stopped || Interlocked.Exchange(ref _ticking, 1) != 0)
                return;
            try
            {
                SaveProcessState("run");
                var now = Now();
                var connected = SafeConnected();
                // Drains while connected, or after a drop until _drainUntil passes.
                if (connected || now < Interlocked.Read(ref _drainUntil))
                    await DrainAsync().ConfigureAwait(false);
                if (connected)
                    await NetClassAsync(now).ConfigureAwait(false);
                await StatsAsync(now, connected).ConfigureAwait(false);
                var r = await _engine.TickAsync().ConfigureAwait(false);
                // Only "error" results are logged; "off", "wait", "busy" and the others stay
                // silent.
                if (r.StartsWith("error", StringComparison.Ordinal))
                    Dbg("tick: " + r);
            }
            catch (Exception e) { Dbg("tick error " + e.GetType().Name); }
            finally { Interlocked.Exchange(ref _ticking, 0); }
        }

        private async Task DrainAsync()
        {
            var vpn = _vpn;
            // One drain at a time; concurrent callers return at once instead of waiting.
            if (vpn == null || _stopped || Interlocked.Exchange(ref _draining, 1) != 0)
                return;
            try
            {
                var st = await vpn.DesyncEventsAsync().ConfigureAwait(false);
                foreach (var (ms, ev, d) in DesyncEventFeed.Parse(st))
                {
                    var name = DesyncEventFeed.EventName(ev);
                    // Events for which EventName gives null are skipped.
                    if (name == null)
                        continue;
                    // A timestamp of 0 or less falls back to the current local time.
                    var t = ms > 0
                        ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime
                        : DateTime.Now;
                    // The tester journal takes the event from DesyncEvent alone, in its bypass section.
                    SupportLogService.Instance.LogAt(name, d, t, journal: false);
                    // A handler exception is swallowed, so the remaining events are still
                    // delivered.
                    try { DesyncEvent?.Invoke(ms, ev, d); } catch { }
                }
            }
            catch { /* неактивный движок / отсутствие поля */ }
            finally { Interlocked.Exchange(ref _draining, 0); }
        }

        private async Task NetClassAsync(long now)
        {
            var vpn = _vpn;
            // Throttled to once per 60000 ms; the time is stamped before the status call, so a
            // failing call also waits a minute.
            if (vpn == null || now - _lastNetClassAt < NetClassEveryMs)
                return;
            _lastNetClassAt = now;
            var cls = DesyncEventFeed.NetClassLine(
                await vpn.DesyncStatusAsync().ConfigureAwait(false));
            // Only a new, non-null class is logged; repeated identical classes produce one entry.
            if (cls != null && cls != _lastNetClass)
            {
                _lastNetClass = cls;
                SupportLogService.Instance.Log("network_class", cls);
            }
        }

        private async Task StatsAsync(long now, bool connected)
        {
            DesyncStatsConfig? due;
            // Null means no stats report is due now.
            lock (_statsLock) due = _stats.TakeDue(now);
            var vpn = _vpn;
            if (due == null || vpn == null || !connected)
                return;
            var status = await vpn.DesyncStatusAsync().ConfigureAwait(false);
            // No upload while bypass is inactive or the status is missing.
            if (!DesyncEventFeed.BypassActive(status) || status == null)
            {
                Dbg("desync_stats skip: bypass off");
                return; // bypass off: без upload
            }
            // Missing or non-object stats become an empty object.
            var stats = status.Value.TryGetProperty("stats", out var s) &&
                        s.ValueKind == JsonValueKind.Object
                ? s.Clone()
                : System.Text.Json.JsonDocument.Parse("{}").RootElement.Clone();
            // Epoch is included only when it is an integer.
            long? epoch = status.Value.TryGetProperty("epoch", out var e) &&
                          e.TryGetInt64(out var ep) ? ep : null;
            var body = DesyncStatsSchedule.BuildBody(stats,
                DesyncStatsSchedule.NetOf(stats), _session, _session.NextReportSeq(),
                Now(), _versionCode, BuildText(), epoch);
            var reply = await PostAsync(due.Path, body, CancellationToken.None)
                .ConfigureAwait(false);
            // A null reply is logged as a network failure, 2xx as ok, and any other status with
            // its code.
            var msg = reply == null
                ? "upload failed: network"
                : reply.Status >= 200 && reply.Status < 300
                    ? $"upload ok"
                    : $"upload failed: HTTP {reply.Status}";
            SupportLogService.Instance.Log("desync_stats", msg);
            Dbg("desync_stats " + msg);
        }

        // ---- транспорт + окружение ----

        private Task<LogHttpReply?> PostAsync(string path,
            IReadOnlyDictionary<string, object> fields, CancellationToken ct)
        {
            var vpn = _vpn;
            var api = vpn?.ApiClient;
            // Without a VPN or API client this yields a null reply instead of throwing.
            if (api == null)
                return Task.FromResult<LogHttpReply?>(null);
            return api.PostSignedAsync(path, fields, ct, _baseUrlOverride);
        }

        private System.Text.Json.Nodes.JsonObject? Env()
        {
            // The environment is read once and cached; after a throw, _env stays null and the next
            // call tries again.
            try { return _env ??= TalriRia.Services.ClientEnvironment.ClientEnvReader.ForRequest(); }
            catch { return null; }
        }

        private LogDevice Device()
        {
            var env = Env();
            // Returns the property text, or null when the env is missing or the key is absent or
            // null.
            string? G(string k) => env != null && env.TryGetPropertyValue(k, out var v) && v != null
                ? v.ToString() : null;
            return new LogDevice(
                "Windows " + (G("osv") ?? "?") + " " + (G("build") ?? Environment.OSVersion.Version.ToString()),
                G("dev") ?? "unknown",
                $"{_version4} ({_versionCode}) {_channel}");
        }

        /// <summary>Строка сборки: версия, время записи exe (dd.MM.yyyy_HH:mm), канал.</summary>
        private string BuildText()
        {
            string dt = "?";
            try
            {
                var process = Environment.ProcessPath;
                if (process != null)
                    dt = File.GetLastWriteTime(process).ToString("dd.MM.yyyy_HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { }
            return $"{_version4} {dt} {_channel}";
        }

        // ---- process.json: состояние процесса для следующего запуска ----

        private string ProcessFile => Path.Combine(_dir, "process.json");

        /// <summary>Момент загрузки системы (Unix ms): сейчас минус
        /// Environment.TickCount64.</summary>
        private static long BootMs()
            => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Environment.TickCount64;

        private void LogProcessStart()
        {
            // prev stays null when the file is missing or unreadable, and PrevExitDetails still
            // gets it.
            AppProcessState prev = null;
            try
            {
                if (File.Exists(ProcessFile))
                    prev = AppProcessState.FromJson(File.ReadAllText(ProcessFile));
            }
            catch { }
            var prevEntry = AppProcessState.PrevExitDetails(prev, Now(), BootMs(), _version4);
            if (prevEntry != null)
                SupportLogService.Instance.Log("app_prev_exit", prevEntry);
            // Saved only after the previous state is read; saving first would overwrite what the
            // previous-exit entry needs.
            SaveProcessState("run");
            // app_env через ~3 с от старта, вне потока вызова.
            _ = Task.Run(async () =>
            {
                // app_env is logged about 3 s later on a pool thread, and its errors are
                // swallowed.
                await Task.Delay(3000).ConfigureAwait(false);
                try
                {
                    SupportLogService.Instance.Log("app_env",
                        AppProcessState.AppEnvDetails(Env(), BuildText()));
                }
                catch { }
            });
        }

        private void SaveProcessState(string phase)
        {
            // После чистого выхода поздний тик не перезаписывает состояние на run.
            if (phase == "run" && _stopped)
                return;
            // Serializes writes from ticks and MarkCleanExit.
            lock (_processLock)
            {
                try
                {
                    Directory.CreateDirectory(_dir);
                    var st = new AppProcessState(Now(), phase, SafeConnected(), BootMs(), _version4);
                    // Writing to a .tmp file and then moving it over process.json means a reader
                    // sees either the old or the new whole file.
                    var tmp = ProcessFile + ".tmp";
                    File.WriteAllText(tmp, st.ToJson());
                    File.Move(tmp, ProcessFile, overwrite: true);
                }
                catch { }
            }
        }

        private bool SafeConnected()
        {
            // Connected if the callback says so or the last OnVpnChanged was up; a throwing
            // callback falls back to _vpnUp.
            try { return _isConnected() || _vpnUp; } catch { return _vpnUp; }
        }

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private void Dbg(string s)
        {
            if (!Debug)
                return;
            try
            {
                var f = Path.Combine(_dir, "status.txt");
                var info = new FileInfo(f);
                // When status.txt passes 64 KiB it is deleted, and the line starts a new file.
                if (info.Exists && info.Length > StatusMax)
                    info.Delete();
                File.AppendAllText(f, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}\n");
            }
            catch { }
        }

        /// <summary>
        /// Adds the session id and stats schedule to the engine's state string.
        /// </summary>
        public string DebugState() => _engine.DebugState()
            + $" session={_session.Id} stats_due={_stats.DueAt} stats={_stats.Config}";

        /// <summary>
        /// Engine posts go through the service's PostAsync, so uploads use the VPN's signed API
        /// client.
        /// </summary>
        internal sealed class Transport : ILogShipTransport
        {
            private readonly LogShipService _s;
            public Transport(LogShipService s) => _s = s;
            public Task<LogHttpReply?> PostAsync(string path, IReadOnlyDictionary<string, object> fields, CancellationToken ct)
                => _s.PostAsync(path, fields, ct);
        }
    }
}
