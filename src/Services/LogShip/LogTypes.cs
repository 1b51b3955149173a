using System.Text.Json;

namespace TalriRia.Services.LogShip;

/// A pure answer to the HTTP client.
public sealed record LogHttpReply(int Status, string Body);

/// OS, hardware model and app version of the device.
public sealed record LogDevice(string Os, string Model, string App);

/// Session for a single client process: a stable id and a monotonic seq for reports.
/// StartedAt = the start of the process in Unix milliseconds.
public sealed class LogSession
{
        private long _reportSeq;

        public string Id { get; }
        public long StartedAt { get; }
        public LogSession(string id, long startedAt) { Id = id; StartedAt = startedAt; }

        public static LogSession NewProcess() =>
            new LogSession(Guid.NewGuid().ToString().ToLowerInvariant(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// Interlocked gives concurrent callers distinct values; the first call returns 1.
    /// </summary>
    public long NextReportSeq() => Interlocked.Increment(ref _reportSeq);
}

/// The HTTP reply turned into a result: 2xx = Ok, 404 / 410 / 501 = Gone, anything else or
/// no reply = Fail.
public abstract record LogSendResult
{
        /// ack_seq from the response body. A 2xx with no ack → null. A broken body is the same.
        public sealed record Ok(long? AckSeq) : LogSendResult;
        public sealed record Gone(int Code) : LogSendResult;
        public sealed record Fail(string Why) : LogSendResult;

        public static LogSendResult Interpret(LogHttpReply? reply)
        {
        // A null reply means no HTTP answer was received at all.
        if (reply is null) return new Fail("network");
        int s = reply.Status;
        if (s is >= 200 and < 300) return new Ok(AckOf(reply.Body));
        // These codes count as the endpoint being absent; every other non-2xx status, including
        // 3xx and other 5xx, is Fail.
        bool gone = s is 404 or 410 or 501;
        return gone ? new Gone(s) : new Fail("http " + s);
    }

        private static long? AckOf(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            // A body that is not valid JSON gives null, so the reply is still Ok.
            try
            {
                using var doc = JsonDocument.Parse(body);
            // ack_seq may be a JSON integer or a numeric string; a fraction, another type or an
            // out-of-range value gives null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ack_seq", out var a)
                ? a.ValueKind == JsonValueKind.Number && a.TryGetInt64(out var n) ? n
                    : a.ValueKind == JsonValueKind.String && long.TryParse(a.GetString(), out var m) ? m
                    : null
                : null;
            }
            catch { return null; }
        }
    }
