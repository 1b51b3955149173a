/*
 * Turns client log events into batched uploads. Record redacts details and appends them to the
 * outbox. TickAsync checks, under one lock, that shipping is enabled, that no upload is running
 * and that the interval has passed, then claims the slot. UploadAsync then takes a batch, acks
 * all-excluded batches locally, checks the policy's quota and sends the body through a debug stub
 * or the transport. The result decides how far the outbox is acked and whether the policy records
 * a success or a failure. ApplyConfig and ForceNext reset the timing state that TickAsync reads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalriRia.Services.LogShip
{
    /// <summary>
    /// Ship-отправщик клиентского лога (спека client-log-shipping). Чистая
    /// портируемая логика: без HTTP, без Android/Avalonia — всё вводимо через
    /// конструктор. TickAsync — ОДИН запрос раз в интервал, guard
    /// <c>_uploading</c> не даёт двум перекрыться.
    /// </summary>
    public sealed class LogShipEngine
    {
        /// <summary>
        /// Sent as "platform" in every body that BuildBody produces.
        /// </summary>
        public const string Platform = "windows";
        /// <summary>
        /// Guards _cfg, _lastUploadAt, _permanentFailLogged and _uploading; outbox and policy calls
        /// made outside it are not covered.
        /// </summary>
        private readonly object _lock = new object();
        private readonly LogOutbox _outbox;
        private readonly LogUploadPolicy _policy;
        private readonly ILogShipTransport _transport;
        private readonly Func<long> _now;
        private readonly Func<LogDevice> _device;
        private readonly LogSession _session;
        private readonly long _versionCode;
        private readonly Action<string, string> _logEvent;
        private readonly Action<string> _dbg;
        /// <summary>
        /// Pairs handed to LogRedact.Clean on every Record; replaced as a whole by SetRedactNames
        /// and null until it is first called.
        /// </summary>
        private IReadOnlyList<(string From, string To)> _names;
        /// <summary>
        /// Unix ms of the last started attempt; zero lets the next tick pass the interval check.
        /// </summary>
        private long _lastUploadAt;
        /// <summary>
        /// Set by the first Gone result so api_error is reported once; cleared when shipping is
        /// switched on or forced.
        /// </summary>
        private bool _permanentFailLogged;
        /// <summary>
        /// 1 while an upload runs, 0 otherwise; a tick that finds 1 returns "busy".
        /// </summary>
        private int _uploading;
        private LogShipConfig _cfg = LogShipConfig.Off;

        public LogShipEngine(LogOutbox outbox, LogUploadPolicy policy, ILogShipTransport transport,
            Func<long> nowMs, Func<LogDevice> device, LogSession session, long versionCode,
            Action<string, string> logEvent, Action<string>? dbg = null)
        {
            _outbox = outbox; _policy = policy; _transport = transport; _now = nowMs;
            _device = device; _session = session; _versionCode = versionCode;
            _logEvent = logEvent; _dbg = dbg;
        }

        public LogShipConfig Config { get { lock (_lock) return _cfg; } }
        public LogOutbox Outbox => _outbox;
        public LogUploadPolicy Policy => _policy;
        public LogSession Session => _session;

        public void SetRedactNames(IReadOnlyList<(string From, string To)> names) => _names = names;

        /// <summary>
        /// Записывает событие: категория из ключа, детали редактируются.
        /// Чистый outbox-append; в Service ошибки проглатываются.
        /// </summary>
        public long Record(string ev, string details, long ts)
            => _outbox.Append(LogShipConfig.CategoryOf(ev), ev, LogRedact.Clean(details, _names), ts);

        /// <summary>
        /// Применить конфиг. Включение (из выключенного) сбрасывает момент
        /// последней отправки и флаг записанного постоянного сбоя.
        /// </summary>
        public void ApplyConfig(LogShipConfig c)
        {
            lock (_lock)
            {
                var was = _cfg;
                _cfg = c;
                // Only an off-to-on change resets; reapplying an enabled config keeps the interval
                // timing, so refreshed configs cause no extra uploads.
                if (c.Enabled && !was.Enabled) { _lastUploadAt = 0; _permanentFailLogged = false; }
            }
            _dbg?.Invoke("config: " + c);
        }

        public void ForceNext(bool resetPolicy)
        {
            // Zeroing _lastUploadAt lets the next tick pass the interval check, but the enabled
            // and busy checks still apply.
            lock (_lock) { _lastUploadAt = 0; _permanentFailLogged = false; if (resetPolicy) _policy.Reset(); }
        }

        /// <summary>
        /// Один тик: обычная причина не отправить (выключено, занято, интервал,
        /// лимит) возвращает статус. Не бросает исключений.
        /// </summary>
        public async Task<string> TickAsync(System.Threading.CancellationToken ct = default)
        {
            var now = _now();
            LogShipConfig cfg;
            lock (_lock)
            {
                cfg = _cfg;
                if (!cfg.Enabled) return "off";
                if (_uploading != 0) return "busy";
                // IntervalMin is in minutes: 5 gives 300000 ms, so a tick 200000 ms after the last
                // attempt returns "wait".
                if (now - _lastUploadAt < (long)cfg.IntervalMin * 60_000L) return "wait";
                // The time is stamped before uploading, so a failed or empty attempt still waits a
                // full interval.
                _lastUploadAt = now;
                // Claiming the slot inside the lock keeps two overlapping ticks from both
                // uploading.
                _uploading = 1;
            }
            // Any exception from UploadAsync becomes "error <TypeName>"; finally clears the busy
            // flag on every path.
            try { return await UploadAsync(cfg, now, ct).ConfigureAwait(false); }
            catch (Exception e) { return "error " + e.GetType().Name; }
            finally { lock (_lock) _uploading = 0; }
        }

        private async Task<string> UploadAsync(LogShipConfig c, long now, System.Threading.CancellationToken ct)
        {
            // The KB limit is turned into bytes and capped at int.MaxValue: BatchKb 64 gives
            // 65536.
            var batch = _outbox.NextBatch(c.Categories, c.BatchLines,
                (int)Math.Min((long)c.BatchKb * 1024, int.MaxValue), c.Events, c.Exclude);
            if (batch == null) return "empty";

            // Только исключённые события: ack без сети и без расхода квоты.
            if (batch.Entries.Count == 0)
            {
                _outbox.Ack(batch.ToSeq);
                _dbg?.Invoke($"skip-empty: ack={batch.ToSeq} locally");
                return "skip-empty";
            }

            // A blocked batch stays unacked and is picked up again on a later tick; no body is
            // built.
            if (!_policy.CanSend(now, batch.Bytes, c.MaxKbDay))
            {
                var why = $"skip: blocked_until={_policy.BlockedUntil} " +
                          $"sent_today={_policy.SentToday(now)} need={batch.Bytes}";
                _dbg?.Invoke(why);
                return why;
            }

            var body = BuildBody(batch, _device(), _session, _versionCode);
            LogSendResult result = c.Path.StartsWith("debug://", StringComparison.Ordinal)
                ? DebugResult(c.Path, batch.ToSeq)
                : c.Path.StartsWith('/')
                    ? LogSendResult.Interpret(await _transport.PostAsync(c.Path, body, ct).ConfigureAwait(false))
                    : new LogSendResult.Gone(0);

            switch (result)
            {
                case LogSendResult.Ok ok:
                    // The server ack is clamped to [FromSeq-1, ToSeq]. For batch 10..20, AckSeq 25
                    // acks 20, AckSeq 3 acks 9 (nothing from this batch), and no AckSeq acks 20.
                    var ack = ok.AckSeq is long acked
                        ? Math.Min(Math.Max(acked, batch.FromSeq - 1), batch.ToSeq)
                        : batch.ToSeq;
                    _outbox.Ack(ack);
                    _policy.OnSuccess(now, batch.Bytes);
                    var s = $"sent {batch.Entries.Count} [{batch.FromSeq}..{batch.ToSeq}] ack={ack} bytes={batch.Bytes}";
                    _dbg?.Invoke(s);
                    return s;
                case LogSendResult.Gone gone:
                    // Gone reports a permanent failure (true) to the policy; Fail below reports a
                    // transient one (false).
                    _policy.OnFailure(now, true);
                    // The flag is read and set together under the lock, so only one caller logs
                    // api_error.
                    bool first; lock (_lock) { first = !_permanentFailLogged; _permanentFailLogged = true; }
                    if (first) _logEvent("api_error", "client_logs http=" + gone.Code);
                    _dbg?.Invoke("gone http=" + gone.Code);
                    return "gone http=" + gone.Code;
                case LogSendResult.Fail f:
                    _policy.OnFailure(now, false);
                    var t = $"fail {f.Why} -> blocked_until={_policy.BlockedUntil}";
                    _dbg?.Invoke(t);
                    return t;
            }
            // Reached only for a result type outside the three cases above.
            return "?";
        }

        /// <summary>
        /// "ok" acks the whole batch, "noack" succeeds without an ack, "gone" acts as HTTP 404, and
        /// any other debug path fails.
        /// </summary>
        private static LogSendResult DebugResult(string path, long toSeq) => path switch
        {
            "debug://ok" => new LogSendResult.Ok(toSeq),
            "debug://noack" => new LogSendResult.Ok(null),
            "debug://gone" => new LogSendResult.Gone(404),
            _ => new LogSendResult.Fail("debug"),
        };

        /// <summary>Тело POST без полей подписи (транспорт добавляет device_id, ts, sig).</summary>
        public static Dictionary<string, object> BuildBody(LogOutbox.Batch b, LogDevice device,
            LogSession session, long versionCode) => new()
        {
            ["platform"] = Platform,
            ["version_code"] = versionCode,
            ["from_seq"] = b.FromSeq,
            ["to_seq"] = b.ToSeq,
            ["dropped"] = b.Dropped,
            ["device"] = new Dictionary<string, object>
            {
                ["os"] = device.Os, ["model"] = device.Model, ["app"] = device.App,
            },
            ["session_id"] = session.Id,
            ["started_at"] = session.StartedAt,
            ["entries"] = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(b.Entries, e =>
                new Dictionary<string, object> { ["seq"] = e.Seq, ["ts"] = e.Ts, ["cat"] = e.Cat, ["ev"] = e.Ev, ["msg"] = e.Msg })),
        };

        /// <summary>versionName X.Y.Z.W → X*1000000 + Y*10000 + Z*100 + W.</summary>
        public static long VersionCodeOf(Version? v)
        {
            // With no version, the code is 0.
            if (v == null) return 0;
            // Missing Build or Revision (-1) counts as 0: version 1.2.3 gives 1000000 + 20000 +
            // 300 = 1020300.
            return Math.Max(0, v.Major) * 1_000_000L + Math.Max(0, v.Minor) * 10_000L
                 + Math.Max(0, v.Build) * 100L + Math.Max(0, v.Revision);
        }

        /// <summary>Состояние для debug-статуса (без PII).</summary>
        public string DebugState() =>
            $"cfg=[{Config}] last={_outbox.LastSeq} acked={_outbox.AckedSeq} pending={_outbox.PendingCount()} " +
            $"dropped={_outbox.DroppedCount} bytes={_outbox.SizeBytes()} blocked_until={_policy.BlockedUntil} " +
            $"fails={_policy.Failures} sent_today={_policy.SentToday(_now())}";
    }
}
