/*
 * Turns one log record into a single compact JSON line with keys in the fixed order seq, ts, cat,
 * ev, msg, and parses such a line back, yielding null for malformed input.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TalriRia.Services.LogShip;

/// <summary>One NDJSON log record. Field order pinned: seq,ts,cat,ev,msg.</summary>
public sealed record LogEntry(long Seq, long Ts, string Cat, string Ev, string Msg)
{
    internal static readonly JsonWriterOptions WriterOptions =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>This record's serialized JSON line (without trailing newline).</summary>
    public string ToLine()
    {
        using var ms = new MemoryStream();
        // The inner using disposes the writer, which flushes it into ms before ToArray reads the
        // buffer.
        using (var w = new Utf8JsonWriter(ms, WriterOptions))
        {
            w.WriteStartObject();
            w.WriteNumber("seq", Seq);
            w.WriteNumber("ts", Ts);
            w.WriteString("cat", Cat);
            w.WriteString("ev", Ev);
            w.WriteString("msg", Msg);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Serialized bytes incl. trailing \n. Cap by bytes, never line count.</summary>
    public int Bytes => Encoding.UTF8.GetByteCount(ToLine()) + 1;

    /// <summary>
    /// Null on invalid JSON, a non-object root, or a seq or ts that is not an integer fitting long
    /// (1.5 fails). A string seq makes TryGetInt64 throw, which the catch turns into null.
    /// </summary>
    public static LogEntry? FromLine(string line)
    {
        try
        {
            using var d = JsonDocument.Parse(line);
            var r = d.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return null;
            if (!r.TryGetProperty("seq", out var sq) || !sq.TryGetInt64(out var seq)) return null;
            if (!r.TryGetProperty("ts", out var t) || !t.TryGetInt64(out var ts)) return null;
            if (!r.TryGetProperty("cat", out var cat) || cat.ValueKind != JsonValueKind.String) return null;
            if (!r.TryGetProperty("ev", out var ev) || ev.ValueKind != JsonValueKind.String) return null;
            // A missing or non-string msg reads as empty.
            var msg = r.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
            return new LogEntry(seq, ts, cat.GetString()!, ev.GetString()!, msg);
        }
        catch { return null; }
    }
}
