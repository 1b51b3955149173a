/*
 * Samples memory and handle usage of the current process and its msedgewebview2 descendant
 * processes once a minute, adds each sample to a growth history, and sends diagnostic reports when
 * conditions are met. Start installs a timer whose callback, Tick, gathers process counters, the
 * host-supplied UI context and GC info into one sample. Tick then decides on an orphaned-WebView
 * report and at most one of a threshold, continued-growth or growth report. ReportSnapshot writes
 * each report to the support log and the error reporter. All state is static and shared across
 * ticks, and an interlocked flag keeps ticks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using Timer = System.Threading.Timer;

namespace TalriRia.Services;

public static class MemoryWatchdog
{
    /// <summary>
    /// UI state the host supplies on each tick; only Minimized, Page and PaymentOpen are required,
    /// and the rest default to false.
    /// </summary>
    public sealed record Ctx(bool Minimized, string Page, bool PaymentOpen,
        bool VpnConnected = false, bool VpnConnecting = false,
        bool HealthChecking = false, bool RecurringDialogVisible = false);

    /// <summary>
    /// Starts when the class's static fields are initialized, so reported uptime need not match
    /// process start.
    /// </summary>
    private static readonly Stopwatch _uptime = Stopwatch.StartNew();
    private static readonly MemoryGrowthHistory _history = new();
    private static Timer? _timer;
    private static Func<Ctx>? _ctx;
    // (total MB, level name, report as error)
    private static readonly (int, string, bool)[] Levels =
        { (800, "800mb", false), (1500, "1500mb", false), (3000, "3000mb", true) };
    /// <summary>
    /// Holds one past the index of the highest level reported; level i can fire only while this is
    /// &lt;= i. Example: a first tick at 1600 MB fires level 1 and sets this to 2, so the 800 MB
    /// level can never fire afterwards.
    /// </summary>
    private static int _maxLevelSent = 0; // все пороги могут сработать за жизнь процесса
    private static bool _orphanSent = false;
    /// <summary>
    /// MaxValue means payment is open or no closed tick has been seen yet; otherwise it holds the
    /// first tick time at which payment was seen closed.
    /// </summary>
    private static DateTime _paymentClosedUtc = DateTime.MaxValue;
    private static bool _treeRepeatSent = false;
    /// <summary>
    /// 0 or 1, flipped with Interlocked so a timer callback that starts while another is still
    /// running returns at once.
    /// </summary>
    private static int _tickRunning;
    /// <summary>
    /// The failure value CreateToolhelp32Snapshot returns instead of a handle.
    /// </summary>
    private static readonly nint INVALID_HANDLE_VALUE = new(-1);
    private const uint TH32CS_SNAPPROCESS = 0x2;

    [DllImport("user32.dll", SetLastError = true)] private static extern uint GetGuiResources(nint hProcess, uint uiFlags);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool Process32FirstW(nint hSnapshot, ref PROCESSENTRY32W lppe);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool Process32NextW(nint hSnapshot, ref PROCESSENTRY32W lppe);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint hObject);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        /// <summary>
        /// Field order and sizes must match the native PROCESSENTRY32W layout, because dwSize and
        /// the sequential marshalling rely on it; th32DefaultHeapID is pointer-sized.
        /// </summary>
        public uint dwSize; public uint cntUsage; public uint th32ProcessID; public nint th32DefaultHeapID;
        public uint th32ModuleID; public uint cntThreads; public uint th32ParentProcessID;
        public int pcPriClassBase; public uint dwFlags;
        /// <summary>
        /// Must keep the native struct's fixed character buffer length, or the marshalled size and
        /// every later field would shift.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    public static void Start(Func<Ctx> ctx)
    {
        // A second call is ignored, and the first context delegate stays in use.
        if (_timer != null) return;
        _ctx = ctx;
        // First tick after two minutes, then one every minute; the static field keeps the timer
        // alive.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(1));
    }

    private static void Tick()
    {
        if (Interlocked.CompareExchange(ref _tickRunning, 1, 0) != 0) return;
        try { using var self = Process.GetCurrentProcess();
            // Refresh discards cached process data so the reads below are current; it goes through
            // Read so a failure does not end the tick.
            _ = Read(() => { self.Refresh(); return true; });
            long? ws = Read(() => self.WorkingSet64);         // WorkingSet = private + shared + MMF (images, memory-mapped data)
            long? priv = Read(() => self.PrivateMemorySize64);
            // Our own start time lets ReadWebView drop descendants that started earlier; when it
            // is unreadable, no process is filtered by age.
            var webview = ReadWebView(self.Id, Read(() => self.StartTime));
            Ctx ui;
            // With no delegate registered or a throwing one, a placeholder context with page "?"
            // is used.
            try { ui = _ctx?.Invoke() ?? new Ctx(false, "?", false); }
            catch { ui = new Ctx(false, "?", false); }
            GCMemoryInfo? gc = Read(() => GC.GetGCMemoryInfo());
            // Each counter is read separately, so one failure nulls only that field; the checked
            // casts turn a GetGuiResources value beyond int range into an exception and thus null.
            var sample = new MemoryGrowthHistory.Sample(
                UptimeSeconds: (long)_uptime.Elapsed.TotalSeconds,
                AppWsMb: Mb(ws),
                AppPrivateMb: Mb(priv),
                ManagedMb: Mb(Read(() => GC.GetTotalMemory(false))),
                GcCommittedMb: Mb(gc?.TotalCommittedBytes),
                WebViewWsMb: webview.WorkingSetMb,
                WebViewPrivateMb: webview.PrivateMb,
                WebViewCount: webview.Count,
                Page: ui.Page,
                PaymentOpen: ui.PaymentOpen,
                Minimized: ui.Minimized,
                VpnConnected: ui.VpnConnected,
                VpnConnecting: ui.VpnConnecting,
                HealthChecking: ui.HealthChecking,
                RecurringDialogVisible: ui.RecurringDialogVisible,
                Handles: Read(() => self.HandleCount),
                Threads: Read(() => self.Threads.Count),
                GdiObjects: Read(() => checked((int)GetGuiResources(self.Handle, 0))),
                UserObjects: Read(() => checked((int)GetGuiResources(self.Handle, 1))));
            _history.Add(sample);
            var now = DateTime.UtcNow;
            // Example: payment is seen closed at 10:00, so the orphan check fails at 10:01 and at
            // 10:02 (not more than two minutes) and can first pass at 10:03.
            if (ui.PaymentOpen) _paymentClosedUtc = DateTime.MaxValue;
            else if (_paymentClosedUtc == DateTime.MaxValue) _paymentClosedUtc = now;

            // Sent at most once per process lifetime.
            if (!_orphanSent && webview.Count > 0 && !ui.PaymentOpen &&
                now - _paymentClosedUtc > TimeSpan.FromMinutes(2))
            {
                _orphanSent = true;
                ReportSnapshot("webview_orphan", 3, false,
                    $"procs={Number(webview.Count)} ws={Number(webview.WorkingSetMb)}MB page={ui.Page}",
                    sample, gc);
            }
            // Missing values count as zero, so an unreadable counter can only lower the total.
            long total = (sample.AppWsMb ?? 0) + (sample.WebViewWsMb ?? 0);
            bool firedThreshold = false;
            // Scanning from the highest level means only the highest newly crossed level is
            // reported in a tick. Example: 3200 MB with nothing sent yet fires the 3000 MB level
            // and sets _maxLevelSent to 3.
            for (int i = Levels.Length - 1; i >= 0; i--)
            {
                if (total >= Levels[i].Item1 && _maxLevelSent <= i)
                {
                    // Break without touching _maxLevelSent, so the 800 MB level can still fire
                    // once payment is closed.
                    if (i == 0 && ui.PaymentOpen) break; // payment-window 800MB noise; dedup state intact
                    _maxLevelSent = i + 1;
                    _history.RecordThresholdReport(Levels[i].Item3);
                    ReportSnapshot("mem_high", 1, Levels[i].Item3,
                        $"total={total}MB app={Number(sample.AppWsMb)}MB wv={Number(webview.WorkingSetMb)}MB×{Number(webview.Count)} up={sample.UptimeSeconds / 3600}h",
                        sample, gc, Levels[i].Item2);
                    firedThreshold = true;
                    break;
                }
            }
            // Neither TryTake call runs on a tick that sent a threshold report, and the growth
            // check is skipped when a repeat report is taken.
            if (!firedThreshold && _history.TryTakeHighRepeat())
            {
                ReportSnapshot("mem_high", 1, true,
                    $"total={total}MB app={Number(sample.AppWsMb)}MB private={Number(sample.AppPrivateMb)}MB continued_growth=1",
                    sample, gc, "3000mb", repeat: true);
            }
            else if (!firedThreshold && _history.TryTakeGrowthReport())
            {
                ReportSnapshot("memory_growth", 2, false,
                    $"app={Number(sample.AppWsMb)}MB private={Number(sample.AppPrivateMb)}MB managed={Number(sample.ManagedMb)}MB wv={Number(webview.WorkingSetMb)}MB growth_window_min=15",
                    sample, gc);
            }
        }
        catch { }
        finally { Volatile.Write(ref _tickRunning, 0); }
    }

    /// <summary>
    /// Sends one report both ways: a key=value line to the support log, and the same figures as a
    /// dictionary to ErrorReporter, where error chooses ReportError over ReportFailure. The two
    /// parts sit in separate try blocks, so a logging failure still lets the report go out.
    /// </summary>
    private static void ReportSnapshot(
        string category,
        int kind,
        bool error,
        string detail,
        MemoryGrowthHistory.Sample sample,
        GCMemoryInfo? gc,
        string? level = null,
        bool repeat = false)
    {
        try
        {
            // Missing values are written as -1 here, while the dictionary below uses "unknown".
            SupportLogService.Instance.Log("memory_diagnostic",
                $"kind={kind} repeat={(repeat ? 1 : 0)} " +
                $"uptime_s={sample.UptimeSeconds} " +
                $"app_ws_mb={sample.AppWsMb ?? -1} app_private_mb={sample.AppPrivateMb ?? -1} " +
                $"managed_mb={sample.ManagedMb ?? -1} gc_committed_mb={sample.GcCommittedMb ?? -1} " +
                $"wv_ws_mb={sample.WebViewWsMb ?? -1} wv_private_mb={sample.WebViewPrivateMb ?? -1} " +
                $"wv_count={sample.WebViewCount ?? -1} handles={sample.Handles ?? -1} threads={sample.Threads ?? -1} " +
                $"gdi={sample.GdiObjects ?? -1} user={sample.UserObjects ?? -1} " +
                $"payment={(sample.PaymentOpen ? 1 : 0)} minimized={(sample.Minimized ? 1 : 0)} vpn={(sample.VpnConnected ? 1 : 0)}");
        }
        catch { }

        try
        {
            // GC figures not kept in the sample are read again at report time, so they can differ
            // slightly from the values in the sample.
            var extra = new Dictionary<string, string>
            {
                ["app_ws_mb"] = Number(sample.AppWsMb),
                ["app_pb_mb"] = Number(sample.AppPrivateMb),
                ["wv_ws_mb"] = Number(sample.WebViewWsMb),
                ["wv_private_mb"] = Number(sample.WebViewPrivateMb),
                ["wv_count"] = Number(sample.WebViewCount),
                ["uptime_h"] = (sample.UptimeSeconds / 3600).ToString(CultureInfo.InvariantCulture),
                ["uptime_s"] = sample.UptimeSeconds.ToString(CultureInfo.InvariantCulture),
                ["minimized"] = sample.Minimized ? "1" : "0",
                ["payment_open"] = sample.PaymentOpen ? "1" : "0",
                ["page"] = sample.Page,
                ["managed_mb"] = Number(sample.ManagedMb),
                ["gc_heap_mb"] = Number(Mb(gc?.HeapSizeBytes)),
                ["gc_committed_mb"] = Number(sample.GcCommittedMb),
                ["gc_fragmented_mb"] = Number(Mb(gc?.FragmentedBytes)),
                ["gc_gen2"] = Number(Read(() => GC.CollectionCount(2))),
                ["allocated_mb"] = Number(Mb(Read(() => GC.GetTotalAllocatedBytes())))
            };
            extra["process_handles"] = Number(sample.Handles);
            extra["process_threads"] = Number(sample.Threads);
            extra["gdi_objects"] = Number(sample.GdiObjects);
            extra["user_objects"] = Number(sample.UserObjects);
            extra["vpn_connected"] = sample.VpnConnected ? "1" : "0";
            extra["vpn_connecting"] = sample.VpnConnecting ? "1" : "0";
            extra["health_checking"] = sample.HealthChecking ? "1" : "0";
            extra["recurring_dialog"] = sample.RecurringDialogVisible ? "1" : "0";
            if (level != null) extra["level"] = level;
            if (repeat) extra["continued_growth"] = "1";
            Dictionary<string, string> historyExtras;
            // If the history cannot build its extras, a marker entry replaces them so the report
            // is still sent.
            try { historyExtras = _history.CreateExtras(); }
            catch { historyExtras = new Dictionary<string, string> { ["memory_history_unavailable"] = "1" }; }

            if (error) ErrorReporter.ReportError(category, detail, extra, historyExtras);
            else ErrorReporter.ReportFailure(category, detail, extra, historyExtras);
        }
        catch { }
    }

    /// <summary>Reads the owned WebView2 process tree by its Toolhelp32 parent chain.
    /// Unlike enumerating every msedgewebview2 by name, this excludes same-executable
    /// WebView2 runtimes owned by other programs such as ScreenPal/Gemini/Cursor.</summary>
    private static (long? WorkingSetMb, long? PrivateMb, int? Count) ReadWebView(int rootPid, DateTime? selfStart)
    {
        try
        {
            // A null list means the snapshot was incomplete, so all three results stay null
            // instead of showing zero memory.
            var pids = DescendantPids(rootPid);
            if (pids == null) return (null, null, null);
            long ws = 0;
            long priv = 0;
            int count = 0;
            // These flags stay true only if every matching process was read. A single failure
            // nulls its whole sum instead of giving a partial total.
            bool anyWs = true;
            bool anyPriv = true;
            bool anyProcess = true;
            foreach (int pid in pids)
            {
                // Any exception here, such as a process that exited after the snapshot or an
                // unreadable StartTime, nulls all three results.
                try
                {
                    using var process = Process.GetProcessById(pid);
                    if (!process.ProcessName.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase)) continue;
                    if (selfStart.HasValue && process.StartTime < selfStart.Value) continue; // PID reused by an unrelated process
                    count++;
                    long? process_ws = Read(() => process.WorkingSet64);
                    long? process_priv = Read(() => process.PrivateMemorySize64);
                    if (process_ws.HasValue) ws += process_ws.Value; else anyWs = false;
                    if (process_priv.HasValue) priv += process_priv.Value; else anyPriv = false;
                }
                catch { anyProcess = anyWs = anyPriv = false; }
            }
            return (anyWs ? Mb(ws) : null, anyPriv ? Mb(priv) : null, anyProcess ? count : null);
        }
        catch { return (null, null, null); }
    }

    /// <summary>
    /// Limited to value types so a failed read can come back as null.
    /// </summary>
    private static T? Read<T>(Func<T> read) where T : struct
    {
        try { return read(); } catch { return null; }
    }

    /// <summary>
    /// Integer division truncates. Example: 1,572,863 bytes gives 1 MB.
    /// </summary>
    private static long? Mb(long? bytes) => bytes.HasValue ? bytes.Value / (1024 * 1024) : null;
    /// <summary>
    /// Null becomes "unknown" so reports show that a read failed rather than a zero.
    /// </summary>
    private static string Number(long? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "unknown";

    /// <summary>Descendant PIDs of a process via a single toolhelp snapshot (parent links).
    /// Returns null when no complete snapshot exists, so data loss is never presented as
    /// zero memory.</summary>
    private static List<int>? DescendantPids(int rootPid)
    {
        var result = new List<int>();
        var childrenByParent = new Dictionary<uint, List<uint>>();
        // Takes one snapshot of all processes, so every parent link comes from the same moment.
        nint snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snapshot == INVALID_HANDLE_VALUE) return null;
        try
        {
            // dwSize must be set before the first call, or Process32FirstW fails.
            var pe = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W)) };
            if (!Process32FirstW(snapshot, ref pe)) return null;
            do
            {
                // Builds a map from each parent PID to its child PIDs, which the walker below
                // follows down from rootPid.
                if (!childrenByParent.TryGetValue(pe.th32ParentProcessID, out var siblings))
                    childrenByParent[pe.th32ParentProcessID] = siblings = new List<uint>();
                siblings.Add(pe.th32ProcessID);
            } while (Process32NextW(snapshot, ref pe));
            if (Marshal.GetLastWin32Error() != 18) return null; // only ERROR_NO_MORE_FILES is complete
        }
        finally { CloseHandle(snapshot); }

        // Counts each time the walker invokes the callback for a repeated edge.
        int repeated = 0;
        foreach (uint pid in ProcessTreeWalker.EnumerateDescendants(
            (uint)rootPid, childrenByParent, _ => repeated++))
            result.Add((int)pid);
        // Sent at most once per process lifetime, while the descendants found are still returned.
        if (repeated > 0 && !_treeRepeatSent)
        {
            _treeRepeatSent = true;
            ErrorReporter.ReportFailure("memory_process_tree_cycle", $"repeated_edges={repeated}",
                new Dictionary<string, string> { ["repeated_edges"] = repeated.ToString() });
        }
        return result;
    }
}
