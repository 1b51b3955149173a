/*
 * Keeps a per-day support event log on disk and exports it as text. Callers on any thread enqueue
 * events through Log or LogAt; one background thread drains the queue, applies a per-event rate
 * limit, forwards each accepted event to LogShipService, appends it to the day file, then trims
 * that file and older files to size budgets. WaitIdle lets a caller block until everything queued
 * before it has been written. Once a smart_trace event is written, larger size limits apply for
 * the rest of the process. ExportText, ExportFilePath and Clear read, package or wipe the folder
 * that ResolveDir picks and caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using TalriRia.Services.LogShip;

namespace TalriRia.Services
{
    public sealed class SupportLogService
    {
        /// <summary>
        /// Single shared instance; its constructor starts the consumer thread, so the first access
        /// to Instance begins draining.
        /// </summary>
        public static SupportLogService Instance { get; } = new SupportLogService();

        private const string DirName = "support_logs";
        /// <summary>
        /// Day files whose date lies more than this many days before now are deleted by Cleanup.
        /// </summary>
        private const long TtlDays = 30;
        private const string ExportFile = "mivovex_support_log.txt";

        /// <summary>
        /// Each event name may be written at most RateMax times per 60-second window. A day file is
        /// allowed 256 KiB and trimmed down to 192 KiB; all day files together are held to 1 MiB.
        /// </summary>
        private const long RateWindowMs = 60000;
        private const int RateMax = 15;
        private const long DayMaxBytes = 262144;
        private const long DayKeepBytes = 196608;
        private const long TotalMaxBytes = 1048576;

        /// <summary>
        /// smart_trace events get 600 lines per window; other events keep RateMax. After a
        /// smart_trace has been written, a day file may reach 2 MiB and is trimmed to 1.5 MiB, with
        /// 8 MiB in total.
        /// </summary>
        private const int TraceRateMax = 600;
        private const long TraceDayMaxBytes = 2097152;
        private const long TraceDayKeepBytes = 1572864;
        private const long TraceTotalMaxBytes = 8388608;
        /// <summary>
        /// Set on the consumer thread when a smart_trace is written and never cleared, switching
        /// TrimDay and Cleanup to the larger limits.
        /// </summary>
        private volatile bool _traceSeen;
        /// <summary>
        /// Log folder cached by the first ResolveDir call.
        /// </summary>
        private string? _dir;

        /// <summary>
        /// Event names written into log lines; several also appear as literals in the Noise set and
        /// in direct comparisons in this class.
        /// </summary>
        public static class Event
        {
            public const string AppOpen = "app_open";
            public const string PaymentPageOpen = "payment_page_open";
            public const string SubscriptionPurchased = "subscription_purchased";
            public const string ServerChange = "server_change";
            public const string KeyReceived = "key_received";
            public const string VpnOn = "vpn_on";
            public const string VpnOff = "vpn_off";
            public const string VpnConnected = "vpn_connected";
            public const string VpnDisconnected = "vpn_disconnected";
            public const string VpnTraffic = "vpn_traffic";
            public const string VpnVerified = "vpn_verified";
            public const string VpnVerifyFail = "vpn_verify_fail";
            public const string VpnRepair = "vpn_repair";
            public const string VpnDiagnosis = "vpn_diagnosis";
            public const string SubVerify = "sub_verify";
            public const string NetworkLost = "network_lost";
            public const string NetworkRestored = "network_restored";
            public const string ModeChange = "mode_change";
            public const string ApiError = "api_error";
            public const string MemoryDiagnostic = "memory_diagnostic";
            public const string WarningSuppression = "warning_suppression";
            public const string AppUpdate = "app_update";
            public const string LogTrimmed = "log_trimmed";
            public const string VpnPath = "vpn_path";
            public const string VpnHop = "vpn_hop";
            public const string AppEnv = "app_env";
            public const string AppPrevExit = "app_prev_exit";
            public const string LogCleared = "log_cleared";
            public const string SmartTrace = "smart_trace";
            public const string DesyncStats = "desync_stats";
            public const string ServiceCheck = "service_check";
            public const string NetworkClass = "network_class";
            public const string NetProbe = "net_probe";
        }

        private SupportLogService()
        {
            // Field initializers run before this body, so the queue already exists when the thread
            // starts; as a background thread it does not keep the process alive, and WaitIdle lets
            // a caller wait for pending writes first.
            new Thread(Consume) { IsBackground = true, Name = "SupportLog" }.Start();
        }

        /// <summary>
        /// Producer-consumer queue between callers and the consumer thread; the Journal flag is
        /// only used by LogAt at call time, and the consumer ignores it.
        /// </summary>
        private readonly BlockingCollection<(string Ev, string? Det, DateTime At, bool Journal)> _queue = new();

        /// <summary>
        /// Per-event rate state, touched only on the consumer thread, so it needs no locking.
        /// </summary>
        private readonly Dictionary<string, Rate> _rates = new Dictionary<string, Rate>();

        public void Log(string ev, string? details = null)
        {
            LogAt(ev, details, DateTime.Now);
        }

        /// <summary>
        /// Any exception from adding to the queue is swallowed. Mirroring to TesterJournal runs
        /// right away on the caller's thread, so it is not subject to the consumer's rate limit;
        /// smart_trace events and journal=false calls skip it.
        /// </summary>
        public void LogAt(string ev, string? details, DateTime at, bool journal = true)
        {
            try { _queue.Add((ev, details, at, journal)); } catch { }
            if (!journal || ev == "smart_trace")
                return;
            try
            {
                var j = TesterJournal.Instance;
                if (j.Enabled)
                {
                    // A null result means the event has no journal entry.
                    var e = JournalText.FromSupportEvent(ev, details);
                    if (e != null)
                        j.Add(e.Value.Item1, e.Value.Item2, e.Value.Item3);
                }
            }
            catch { }
        }

        /// <summary>
        /// Queue marker for WaitIdle; the leading NUL keeps it apart from the snake_case event
        /// names, and it is never written to a file.
        /// </summary>
        private const string BarrierEvent = "\0barrier";

        /// <summary>
        /// Returns true once every event queued before this call has been processed, false on
        /// timeout or error. The waiter goes into _barrier before the marker enters the queue, so
        /// the consumer finds one when it reaches the marker. Example: after three Log calls,
        /// WaitIdle(2000) returns true as soon as those three writes finish.
        /// </summary>
        public bool WaitIdle(int timeoutMs)
        {
            try
            {
                using var ev = new ManualResetEventSlim(false);
                _barrier.Enqueue(ev);
                _queue.Add((BarrierEvent, null, DateTime.Now, false));
                return ev.Wait(timeoutMs);
            }
            catch
            {
                return false;
            }
        }

        private readonly ConcurrentQueue<ManualResetEventSlim> _barrier =
            new ConcurrentQueue<ManualResetEventSlim>();

        /// <summary>Каталог журнала поддержки: ResolveDir() совпадает с тем, куда пишет лог (CommonAppData → LocalAppData fallback).</summary>
        public string DataDir
        {
            // The parent of the log folder is returned, which is also where ExportFilePath writes
            // its file.
            get { string d = ResolveDir(); return Directory.GetParent(d)?.FullName ?? d; }
        }

        /// <summary>
        /// Runs for the life of the process on the SupportLog thread, one item at a time, so
        /// WriteOne and all file work are serialized; an exception from one write is swallowed so
        /// the loop keeps going.
        /// </summary>
        private void Consume()
        {
            foreach (var (ev, det, at, _) in _queue.GetConsumingEnumerable())
            {
                if (ev == BarrierEvent)
                {
                    // Setting wakes the WaitIdle caller; a waiter that its caller already disposed
                    // after a timeout throws, and the catch absorbs that.
                    if (_barrier.TryDequeue(out var waiter))
                        try { waiter.Set(); } catch { }
                    continue;
                }
                try { WriteOne(ev, det, at); }
                catch { }
            }
        }

        /// <summary>
        /// Invariant culture keeps timestamps and file names in this fixed form whatever the user's
        /// locale, which ParseDay and name-ordered sorting depend on.
        /// </summary>
        private static string Ts(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        private static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Applies the rate limit, then appends one line, preceded by skip summaries, to the
        /// event's day file. Example: the 16th vpn_on within one window is dropped and counted; the
        /// next vpn_on written after the window resets carries skipped=N, while any other event
        /// written earlier first emits a separate "vpn_on skipped=N" line.
        /// </summary>
        private void WriteOne(string ev, string? details, DateTime now)
        {
            if (!_rates.TryGetValue(ev, out var rate))
            {
                rate = new Rate();
                _rates[ev] = rate;
            }
            // The window is fixed, not sliding: it restarts when an event arrives 60 s or more
            // after it began. A new Rate starts with WindowStart 0, so the first event opens a
            // fresh window.
            long nowMs = new DateTimeOffset(now).ToUnixTimeMilliseconds();
            if (nowMs - rate.WindowStart >= RateWindowMs)
            {
                rate.WindowStart = nowMs;
                rate.Count = 0;
            }
            int burst = ev == "smart_trace" ? TraceRateMax : RateMax;
            // desync_snap is never dropped, though it still counts toward the window.
            if (ev != "desync_snap" && rate.Count >= burst)
            {
                rate.Skipped++;
                return;
            }
            rate.Count++;
            if (ev == "smart_trace") _traceSeen = true;

            // Only events that pass the rate limit are forwarded, and a failure there does not
            // stop the local write.
            try { LogShipService.Instance.Record(ev, details, nowMs); } catch { }

            string dir = ResolveDir();
            Directory.CreateDirectory(dir);
            // Cleanup runs on every write, before the append, against the files as they stand now.
            Cleanup(dir);

            string ts = Ts(now);
            var sb = new StringBuilder();
            // Skip counts of other events are flushed as lines of their own, so drops are reported
            // whenever any other event is written.
            foreach (var kv in _rates)
            {
                if (kv.Key == ev) continue;
                if (kv.Value.Skipped > 0)
                {
                    sb.Append(ts).Append(' ').Append(kv.Key).Append(" skipped=")
                        .Append(kv.Value.Skipped).Append('\n');
                    kv.Value.Skipped = 0;
                }
            }
            sb.Append(ts).Append(' ').Append(ev);
            if (!string.IsNullOrEmpty(details)) sb.Append(' ').Append(details);
            if (rate.Skipped > 0)
            {
                sb.Append(" skipped=").Append(rate.Skipped);
                rate.Skipped = 0;
            }
            sb.Append('\n');

            // The file name comes from the event's own timestamp, so LogAt with an earlier time
            // writes into that day's file.
            string file = Path.Combine(dir, Day(now) + ".log");
            File.AppendAllText(file, sb.ToString());
            // Size is checked after every append.
            TrimDay(file, now, _traceSeen);
        }

        /// <summary>
        /// Lines of these events are the first to go when a day file is trimmed.
        /// </summary>
        private static readonly HashSet<string> Noise = new() { "vpn_traffic", "network_lost", "network_restored", "vpn_verified", "vpn_hop", "smart_trace" };

        private sealed class Rate { public long WindowStart; public int Count; public int Skipped; }

        /// <summary>
        /// When the file is over its limit, every non-noise line is kept and what remains of the
        /// keep budget is filled with noise lines from newest to oldest, skipping any that no
        /// longer fit. Example with 192 KiB: non-noise lines totalling 150,000 bytes leave 46,608
        /// bytes for noise. A log_trimmed line is put first, outside the budget.
        /// </summary>
        private static void TrimDay(string file, DateTime now, bool big)
        {
            var fi = new FileInfo(file);
            if (!fi.Exists || fi.Length <= (big ? TraceDayMaxBytes : DayMaxBytes)) return;
            var all = File.ReadAllText(file).Split('\n').Where(l => l.Length > 0).ToArray();
            var isNoise = new bool[all.Length];
            for (int i = 0; i < all.Length; i++) isNoise[i] = Noise.Contains(EventOf(all[i]));
            long budget = big ? TraceDayKeepBytes : DayKeepBytes;
            // The +1 counts each line's newline.
            for (int i = 0; i < all.Length; i++) if (!isNoise[i]) budget -= all[i].Length + 1;
            var keep = new bool[all.Length];
            for (int i = all.Length - 1; i >= 0; i--)
            {
                if (!isNoise[i]) keep[i] = true;
                else if (budget >= all[i].Length + 1) { budget -= all[i].Length + 1; keep[i] = true; }
            }
            // Non-noise lines alone exceed the budget, so kept lines are dropped from the oldest
            // end, noise or not, until the budget is back to zero or above.
            if (budget < 0)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    if (!keep[i]) continue;
                    budget += all[i].Length + 1;
                    keep[i] = false;
                    if (budget >= 0) break;
                }
            }
            var sb = new StringBuilder();
            sb.Append(Ts(now)).Append(' ').Append(Event.LogTrimmed).Append('\n');
            for (int i = 0; i < all.Length; i++) if (keep[i]) sb.Append(all[i]).Append('\n');
            File.WriteAllText(file, sb.ToString());
        }

        /// <summary>
        /// Lines start with a date and a time, so the event name is the third space-separated field
        /// and details stay in the fourth part; a line with fewer than three fields yields an empty
        /// name, which is never noise.
        /// </summary>
        private static string EventOf(string line)
        {
            var p = line.Split(' ', 4);
            return p.Length > 2 ? p[2] : "";
        }

        /// <summary>
        /// Builds a report: an ID line, an app and OS line, every day file in name order, and, when
        /// the problem context holds the suppression flag, one synthesized warning_suppression line
        /// marked source=export with missing keys printed as unknown. Any failure returns just "ID:
        /// unknown".
        /// </summary>
        public string ExportText()
        {
            try
            {
                string vid;
                // The vendor ID falls back to unknown when reading it throws or returns empty.
                try { vid = HardwareIdService.Instance.GetVendorId(); } catch { vid = "unknown"; }
                if (string.IsNullOrEmpty(vid)) vid = "unknown";
                string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
                string app = $"App: Windows {version}, OS {Environment.OSVersion.Version}";

                string dir = ResolveDir();
                string log = "";
                if (Directory.Exists(dir))
                {
                    var files = new DirectoryInfo(dir).GetFiles("*.log")
                        .OrderBy(f => f.Name);
                    var sb = new StringBuilder();
                    foreach (var f in files)
                    {
                        try { sb.Append(File.ReadAllText(f.FullName)); }
                        catch { }
                    }
                    log = sb.ToString();
                }
                var ctx = ErrorReporter.GetProblemContext();
                string suppression = "";
                if (ctx.TryGetValue("drweb_suppressed", out string? drweb))
                {
                    ctx.TryGetValue("drweb_suppressed_at_utc", out string? dAt);
                    ctx.TryGetValue("av", out string? av);
                    ctx.TryGetValue("av_query", out string? avq);
                    suppression = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Event.WarningSuppression} " +
                                  $"drweb_suppressed={drweb} at_utc={dAt ?? "unknown"} " +
                                  $"av={av ?? "unknown"} av_query={avq ?? "unknown"} source=export\n";
                }
                return $"ID: {vid}\n{app}\n{log}{suppression}";
            }
            catch
            {
                return "ID: unknown\n";
            }
        }

        /// <summary>
        /// Writes the export next to the log folder, overwriting any earlier one, and returns its
        /// path, or null on any failure.
        /// </summary>
        public string? ExportFilePath()
        {
            try
            {
                string dir = ResolveDir();
                Directory.CreateDirectory(dir);
                string path = Path.Combine(Directory.GetParent(dir)?.FullName ?? dir, ExportFile);
                File.WriteAllText(path, ExportText());
                return path;
            }
            catch { return null; }
        }

        /// <summary>
        /// Deletes every file in the log folder, not only .log files, plus the export file, each
        /// delete failing silently; then queues log_cleared as a new entry. Rate state is left as
        /// it was.
        /// </summary>
        public void Clear()
        {
            try
            {
                string dir = ResolveDir();
                if (Directory.Exists(dir))
                {
                    foreach (var f in Directory.GetFiles(dir))
                        try { File.Delete(f); } catch { }
                }
                string exp = Path.Combine(Directory.GetParent(dir)?.FullName ?? dir, ExportFile);
                try { File.Delete(exp); } catch { }
            }
            catch { }
            Log(Event.LogCleared);
        }

        /// <summary>
        /// Walks day files newest first, deleting any whose day began more than TtlDays ago and any
        /// older file larger than what is left of the total budget; only kept files reduce the
        /// budget, and the newest file is never removed for size. Example with 1 MiB: a newest file
        /// of 300,000 bytes leaves 748,576; a next file of 800,000 is deleted, and a following
        /// 100,000 still fits, leaving 648,576.
        /// </summary>
        private void Cleanup(string dir)
        {
            try
            {
                long ttlCutoff = DateTimeOffset.Now.ToUnixTimeMilliseconds() - TtlDays * 86400_000;
                var files = new DirectoryInfo(dir).GetFiles("*.log")
                    .OrderByDescending(f => f.Name).ToArray();
                long budget = _traceSeen ? TraceTotalMaxBytes : TotalMaxBytes;
                for (int i = 0; i < files.Length; i++)
                {
                    var f = files[i];
                    long? day = ParseDay(Path.GetFileNameWithoutExtension(f.Name));
                    long size = f.Length;
                    // Files whose names do not parse as dates get no day and never expire.
                    bool expired = day != null && day.Value < ttlCutoff;
                    bool overBudget = i > 0 && size > budget;
                    if (expired || overBudget)
                    {
                        try { f.Delete(); } catch { }
                        continue;
                    }
                    budget -= size;
                }
            }
            catch { }
        }

        private static long? ParseDay(string name)
        {
            if (DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
            {
                // Local midnight of the named day in Unix milliseconds, comparable with the
                // local-time cutoff.
                return new DateTimeOffset(d, TimeZoneInfo.Local.GetUtcOffset(d)).ToUnixTimeMilliseconds();
            }
            return null;
        }

        /// <summary>
        /// The result is cached in _dir after the first call, so the folder is not probed again.
        /// </summary>
        private string ResolveDir()
        {
            if (_dir != null) return _dir;
            string primary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalriRia", DirName);
            // The machine-wide folder is Windows' ProgramData; elsewhere it is a system folder
            // (/usr/share), so the per-user one under the home folder is used.
            if (OperatingSystem.IsWindows() && TryWritable(primary))
            {
                _dir = primary;
                return _dir;
            }
            // Errors creating the fallback are swallowed; later writes meet any failure inside
            // their own try blocks.
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TalriRia", DirName);
            try { Directory.CreateDirectory(fallback); } catch { }
            _dir = fallback;
            return _dir;
        }

        /// <summary>
        /// Shows the folder can be written by creating it, writing an empty probe file and deleting
        /// it; any exception gives false.
        /// </summary>
        private static bool TryWritable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".write_probe");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }
    }
}
