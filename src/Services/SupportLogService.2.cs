using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services
{
    /// <summary>
    /// Support log — UX-action trace for support (support-log.md).
    /// Queue-based: Log() enqueues; a background thread writes. All writes serialized on one consumer thread,
    /// so no two writes ever run concurrently — no locks, no thread race.
    /// Bounded per-event rate (15/min) so fast network flapping can't spam. Events are short, fixed-code, no
    /// personal data (only vendor_id), no URLs/paths/IP literals. Daily files: support_logs/YYYY-MM-DD.log.
    /// Day files are size-bounded (~256KB) by dropping low-value noise lines first; the
    /// total log stays under 1MB.
    /// </summary>
    public sealed class SupportLogService
    {
        public static SupportLogService Instance { get; } = new SupportLogService();

        /// <summary>Fixed event codes — the complete UX taxonomy.</summary>
        public static class Event
        {
            // screens
            public const string AppOpen = "app_open";
            public const string PaymentPageOpen = "payment_page_open";
            // tariff purchased / changed in the store
            public const string SubscriptionPurchased = "subscription_purchased";
            // user switched the active server, regardless of result
            public const string ServerChange = "server_change";
            // a resource/magicLink payload was processed — updated or unchanged; payload itself is never logged
            public const string KeyReceived = "key_received";
            // user pressed the VPN toggle
            public const string VpnOn = "vpn_on";
            public const string VpnOff = "vpn_off";
            // actual tunnel state transitions
            public const string VpnConnected = "vpn_connected";
            public const string VpnDisconnected = "vpn_disconnected";
            // tunnel-activity snapshot.
            // Disambiguates "tunnel up but blocked traffic" from "tunnel up and carrying traffic" in support logs.
            public const string VpnTraffic = "vpn_traffic";
            // post-connect verification: shows whether the endpoint was still reachable after connecting
            public const string VpnVerified = "vpn_verified";
            public const string VpnVerifyFail = "vpn_verify_fail";
            // automatic reconnect after a confirmed verification failure
            public const string VpnRepair = "vpn_repair";
            // classified probe after verification and repair both failed
            public const string VpnDiagnosis = "vpn_diagnosis";
            // launch-time subscription check delta
            public const string SubVerify = "sub_verify";
            // network loss and recovery
            public const string NetworkLost = "network_lost";
            public const string NetworkRestored = "network_restored";
            // user picked a different behaviour mode
            public const string ModeChange = "mode_change";
            // API domain exhausted all chain members
            public const string ApiError = "api_error";
            // memory anomaly diagnostic
            public const string MemoryDiagnostic = "memory_diagnostic";
            // Dr.Web suppression state; appended as a synthetic line at export time.
            public const string WarningSuppression = "warning_suppression";
            // app-update pipeline milestone
            public const string AppUpdate = "app_update";
            // Written at the top of a day file each time it is trimmed for size.
            public const string LogTrimmed = "log_trimmed";
            // post-connect / repair / diagnosis traffic probe outcomes.
            public const string VpnPath = "vpn_path";

            // Per-domain chain step after a failure.
            public const string VpnHop = "vpn_hop";
        }

        private sealed class Rate
        {
            public long WindowStart;
            public int Count;
            public int Skipped; // suppressed count, folded into the next note
        }

        private string? _dir;
        private readonly BlockingCollection<(string ev, string? details, DateTime when)> _queue = new();
        // Touched only by the consumer thread — no locking needed.
        private readonly Dictionary<string, Rate> _rates = new();

        private SupportLogService()
        {
            new Thread(Consume) { IsBackground = true, Name = "SupportLog" }.Start();
        }

        /// <summary>Record a user-action event. Fire-and-forget: enqueue is non-blocking and never throws.</summary>
        public void Log(string ev, string? details = null)
        {
            try { _queue.Add((ev, details, DateTime.Now)); } catch { /* never break the app on completed or disposed queue */ }
        }

        private void Consume()
        {
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try { WriteOne(item.ev, item.details, item.when); } catch { /* ignore */ }
            }
        }

        private static string Ts(DateTime d)
            => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        private static string Day(DateTime d)
            => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private void WriteOne(string? ev, string? details, DateTime now)
        {
            if (!_rates.TryGetValue(ev!, out var st)) { st = new Rate(); _rates[ev!] = st; }
            long nowMs = new DateTimeOffset(now).ToUnixTimeMilliseconds();

            // Bounded per event: at most RateMax per RateWindowMs; over-limit is suppressed but counted.
            if (nowMs - st.WindowStart >= RateWindowMs) { st.WindowStart = nowMs; st.Count = 0; }
            if (st.Count >= RateMax) { st.Skipped++; return; }
            st.Count++;

            var dir = ResolveDir();
            System.IO.Directory.CreateDirectory(dir);
            Cleanup(dir);

            var sb = new StringBuilder();
            var ts = Ts(now);
            // flush any suppressed counts from other events as a note (Skipped → skipped)
            foreach (var kv in _rates)
            {
                if (kv.Key != ev && kv.Value.Skipped > 0)
                {
                    sb.Append(ts).Append(' ').Append(kv.Key).Append(" skipped=").Append(kv.Value.Skipped).Append('\n');
                    kv.Value.Skipped = 0;
                }
            }
            sb.Append(ts).Append(' ').Append(ev);
            if (!string.IsNullOrEmpty(details)) sb.Append(' ').Append(details);
            if (st.Skipped > 0) { sb.Append(" skipped=").Append(st.Skipped); st.Skipped = 0; }
            sb.Append('\n');

            var file = System.IO.Path.Combine(dir, Day(now) + ".log");
            System.IO.File.AppendAllText(file, sb.ToString());

            // keep this day's file bounded
            TrimDay(file, now);
        }

        /// <summary>
        /// Trim a day log when it exceeds DayMaxBytes; the rewritten file starts with a log_trimmed line.
        /// First pass: keep all high-value lines and the newest noise lines (vpn_traffic, network_lost,
        /// network_restored, vpn_verified, vpn_hop) that still fit in DayKeepBytes.
        /// Second pass: drop high-value lines only if first pass still over the cap, oldest-first.
        /// </summary>
        private static void TrimDay(string file, DateTime now)
        {
            var fi = new System.IO.FileInfo(file);
            if (!fi.Exists || fi.Length <= DayMaxBytes) return;

            var lines = System.IO.File.ReadAllText(file)
                .Split('\n')
                .Where(l => l.Length > 0)
                .ToArray();

            var isNoise = new bool[lines.Length];
            for (int k = 0; k < lines.Length; k++)
                isNoise[k] = Noise.Contains(EventOf(lines[k]));

            long keep = DayKeepBytes;
            for (int k = 0; k < lines.Length; k++)
                if (!isNoise[k]) keep -= lines[k].Length + 1;

            var kept = new bool[lines.Length];
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (!isNoise[i]) { kept[i] = true; continue; }
                if (keep >= lines[i].Length + 1) { keep -= lines[i].Length + 1; kept[i] = true; }
            }

            if (keep < 0)
            {
                for (int k = 0; k < lines.Length; k++)
                {
                    if (!kept[k]) continue;
                    keep += lines[k].Length + 1;
                    kept[k] = false;
                    if (keep >= 0) break;
                }
            }

            var sb = new StringBuilder();
            sb.Append(Ts(now)).Append(' ').Append(Event.LogTrimmed).Append('\n');
            for (int k = 0; k < lines.Length; k++)
                if (kept[k]) sb.Append(lines[k]).Append('\n');

            System.IO.File.WriteAllText(file, sb.ToString());
        }

        /// <summary>Event code of an existing log line ("ts event ..."); empty if malformed.</summary>
        private static string EventOf(string line)
        {
            var parts = line.Split(' ', 4);
            return parts.Length > 2 ? parts[2] : "";
        }

        // -------- export (support_log.md / support-log.md) --------

        /// <summary>
        /// Export text: first line "ID: &lt;vendorid&gt;", then the app/OS version line, then the day files
        /// in chronological order, then the current suppression state if any.
        /// Always returns something (at minimum the ID line) so the caller can show it in a dialog.
        /// </summary>
        public string ExportText()
        {
            try
            {
                string id;
                try { id = HardwareIdService.Instance.GetVendorId(); }
                catch { id = "unknown"; }
                if (string.IsNullOrEmpty(id)) id = "unknown";

                // Client version line at the top of every export — support sees "what app version"
                // alongside the event stream.
                var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
                var versionLine = $"App: Windows {ver}, OS {Environment.OSVersion.Version}";

                var dir = ResolveDir();
                var logsDay = "";
                if (System.IO.Directory.Exists(dir))
                {
                    // day files are "yyyy-MM-dd.log" — ordinal string sort == chronological
                    var files = new System.IO.DirectoryInfo(dir).GetFiles("*.log").OrderBy(f => f.Name).ToArray();
                    var sb = new System.Text.StringBuilder();
                    foreach (var f in files)
                    {
                        try { sb.Append(System.IO.File.ReadAllText(f.FullName)); } catch { /* skip unreadable */ }
                    }
                    logsDay = sb.ToString();
                }

                // Current Dr.Web suppression window — appended as a synthetic event line
                // at export time.
                var ctx = ErrorReporter.GetProblemContext();
                var suppressLine = "";
                if (ctx.TryGetValue("drweb_suppressed", out var sv))
                {
                    ctx.TryGetValue("drweb_suppressed_at_utc", out var sat);
                    ctx.TryGetValue("av", out var av);
                    ctx.TryGetValue("av_query", out var avq);
                    suppressLine = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Event.WarningSuppression} " +
                                   $"drweb_suppressed={sv} at_utc={sat ?? "unknown"} " +
                                   $"av={av ?? "unknown"} av_query={avq ?? "unknown"} source=export\n";
                }

                return $"ID: {id}\n{versionLine}\n{logsDay}{suppressLine}";
            }
            catch { return "ID: unknown\n"; }
        }

        /// <summary>Export to a fixed file always overwritten; returns its path, or null if it could not be written.</summary>
        public string? ExportFilePath()
        {
            try
            {
                var dir = ResolveDir();
                System.IO.Directory.CreateDirectory(dir);
                // Always overwritten; placed next to the log dir.
                var logs = System.IO.Directory.GetParent(dir)?.FullName ?? dir;
                var path = System.IO.Path.Combine(logs, ExportFile);
                System.IO.File.WriteAllText(path, ExportText());
                return path;
            }
            catch { return null; }
        }

        /// <summary>Clear the support log: delete every file in the log folder and the export file. Never fails.</summary>
        public void Clear()
        {
            try
            {
                var dir = ResolveDir();
                if (System.IO.Directory.Exists(dir))
                {
                    foreach (var f in System.IO.Directory.GetFiles(dir))
                    {
                        try { System.IO.File.Delete(f); } catch { /* ignore */ }
                    }
                }
                var logs = System.IO.Directory.GetParent(dir)?.FullName ?? dir;
                var ef = System.IO.Path.Combine(logs, ExportFile);
                try { System.IO.File.Delete(ef); } catch { /* ignore */ }
            }
            catch { /* ignore */ }
        }

        // -------- rolling retention: day files older than 30 days or total folder > 1MB --------

        /// <summary>
        /// Keep the folder within the rolling bound. Day files are date-named ("yyyy-MM-dd.log"),
        /// so order by that name descending == newest first: the most recent day is always kept even if it
        /// alone exceeds TotalMaxBytes.
        /// </summary>
        private void Cleanup(string dir)
        {
            try
            {
                long ttlMs = DateTimeOffset.Now.ToUnixTimeMilliseconds() - TtlDays * 24 * 60 * 60 * 1000;
                var files = new System.IO.DirectoryInfo(dir).GetFiles("*.log")
                    .OrderByDescending(f => f.Name)
                    .ToArray();
                long total = TotalMaxBytes;
                for (int i = 0; i < files.Length; i++)
                {
                    var f = files[i];
                    long? day = ParseDay(System.IO.Path.GetFileNameWithoutExtension(f.Name));
                    long len = f.Length;
                    bool stale = day != null && day < ttlMs;
                    bool overBudget = i > 0 && len > total;
                    if (stale || overBudget)
                    {
                        try { f.Delete(); } catch { /* ignore */ }
                        continue;
                    }
                    total -= len;
                }
            }
            catch { /* cleanup must never fail the app */ }
        }

        /// <summary>"yyyy-MM-dd" → the day's start in unix ms (local midnight); null for a non-day name.</summary>
        private static long? ParseDay(string name)
        {
            if (DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return new DateTimeOffset(d, TimeZoneInfo.Local.GetUtcOffset(d)).ToUnixTimeMilliseconds();
            return null;
        }

        private string ResolveDir()
        {
            if (_dir != null) return _dir;
            // 1) Machine-shared log folder — every account on the machine sees the same log.
            var shared = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TalriRia", DirName);
            if (TryWritable(shared)) { _dir = shared; return _dir; }
            // 2) Per-user fallback when shared location is not writable.
            var fb = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalriRia", DirName);
            try { System.IO.Directory.CreateDirectory(fb); } catch { /* ignore */ }
            // Dir may be unwritable; the consumer's try/catch will eat it.
            _dir = fb; return _dir;
        }

        private static bool TryWritable(string dir)
        {
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                var probe = System.IO.Path.Combine(dir, ".write_probe");
                System.IO.File.WriteAllText(probe, "");
                System.IO.File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        // -------- rolling retention constants --------
        private const string DirName = "support_logs";
        private const long TtlDays = 30L;

        // noise-first retention: trim day file over DayMaxBytes down to DayKeepBytes by dropping
        // vpn_traffic / network_lost / network_restored / vpn_verified / vpn_hop lines first (oldest first),
        // only then high-value.
        private static readonly HashSet<string> Noise = new(StringComparer.Ordinal)
        {
            Event.VpnTraffic,
            Event.NetworkLost,
            Event.NetworkRestored,
            Event.VpnVerified,
            Event.VpnHop,
        };

        private const long DayMaxBytes = 256L * 1024;
        private const long DayKeepBytes = 192L * 1024;
        private const long TotalMaxBytes = 1024L * 1024;

        private const string ExportFile = "mivovex_support_log.txt";

        // per-event rate limit on the background consumer
        private const long RateWindowMs = 60_000;
        private const int RateMax = 15;
    }
}
