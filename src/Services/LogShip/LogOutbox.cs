/*
 * Keeps a JSON-lines outbox of log entries, each stamped with a sequence number, and tracks how
 * far a receiver has acknowledged them. The next-sequence, acked and dropped counters are kept in
 * an ISeqStore so they survive restarts; the constructor loads them and then reconciles them with
 * the file. Append adds a line and trims the file once it passes the size cap, NextBatch hands out
 * pending entries past the acked point, and Ack moves that point forward and rewrites the file to
 * keep only the tail. Each rewrite starts with a last_seq marker line, so a restarted instance
 * does not reissue a sequence already used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
namespace TalriRia.Services.LogShip
{
    public sealed class LogOutbox
    {
        public const string FileName = "outbox.jsonl";
        readonly string _file; readonly long _maxBytes; readonly ISeqStore _store;
        /// <summary>
        /// _nextSeq is the number the next Append will use, so LastSeq is one below it; _dropped
        /// counts entries Shrink discarded since the last Ack.
        /// </summary>
        long _nextSeq, _acked, _dropped; readonly object _lock = new();
        public int RepairedCount { get; }

        public LogOutbox(string dir, long maxBytes, ISeqStore store)
        {
            try { Directory.CreateDirectory(dir); } catch { }
            _file = Path.Combine(dir, FileName);
            _maxBytes = maxBytes; _store = store;
            _nextSeq = store.Get("seq", 1); _acked = store.Get("acked", 0); _dropped = store.Get("dropped", 0);
            // Number of entries Reconcile had to renumber at startup.
            RepairedCount = Reconcile();
        }

        public long AckedSeq { get { lock (_lock) return _acked; } }
        public long LastSeq { get { lock (_lock) return _nextSeq - 1; } }
        public long DroppedCount { get { lock (_lock) return _dropped; } }

        public long SizeBytes()
        {
            // A missing or unreadable file counts as 0 bytes.
            try { return new FileInfo(_file).Exists ? new FileInfo(_file).Length : 0; } catch { return 0; }
        }

        public int PendingCount()
        {
            // Reads and parses the whole file on each call.
            lock (_lock) return ReadAll().Count(e => e.Seq > _acked);
        }

        // Mark-последний сам восстанавливает сиротские Append (но не сдвигает назад — окно исчерпано).
        int Reconcile()
        {
            lock (_lock)
            {
                string[] raw;
                try { if (!File.Exists(_file)) return 0; raw = File.ReadAllLines(_file); } catch { return 0; }
                var keep = new List<LogEntry>();
                long maxSeq = 0, markPrev = 0; int reasked = 0;
                foreach (var line in raw)
                {
                    if (line.Length == 0) continue;
                    var mv = MarkValue(line);
                    // A marker line only raises the floor for the next sequence and is not kept as
                    // an entry.
                    if (mv is { } m) { markPrev = Math.Max(markPrev, m); continue; }
                    var e = LogEntry.FromLine(line); if (e is null) continue;
                    // Entries must strictly ascend; one not above the running maximum gets max+1,
                    // e.g. seqs 5, 6, 6, 3 become 5, 6, 7, 8 with two renumbered.
                    if (e.Seq > maxSeq) { keep.Add(e); maxSeq = e.Seq; continue; }
                    maxSeq++; keep.Add(e with { Seq = maxSeq }); reasked++;
                }
                // The largest of the stored counter, one past the highest entry, one past the
                // marker and one past acked, so the counter never moves backward.
                var next = Math.Max(Math.Max(_nextSeq, maxSeq + 1), Math.Max(markPrev + 1, _acked + 1));
                if (next != _nextSeq) { _nextSeq = next; _store.Put("seq", _nextSeq); }
                // The file is rewritten only when something was renumbered; a failed rewrite
                // leaves it as it was.
                if (reasked > 0) try { Rewrite(keep); } catch { }
                return reasked;
            }
        }

        static long? MarkValue(string line)
        {
            // A prefix check avoids a JSON parse on ordinary entry lines.
            if (!line.StartsWith("{\"last_seq\":", StringComparison.Ordinal)) return null;
            try
            {
                using var d = JsonDocument.Parse(line);
                return d.RootElement.TryGetProperty("last_seq", out var v) && v.TryGetInt64(out var m) ? m : null;
            }
            catch { return null; }
        }

        public long Append(string cat, string ev, string msg, long ts)
        {
            lock (_lock)
            {
                var seq = _nextSeq++;
                // The counter is persisted before the write, so a failed write costs a sequence
                // number rather than reusing one; the sequence is returned either way.
                _store.Put("seq", _nextSeq);
                try
                {
                    File.AppendAllText(_file, new LogEntry(seq, ts, cat, ev, msg).ToLine() + "\n", new UTF8Encoding(false));
                    if (SizeBytes() > _maxBytes) Shrink();
                }
                catch { }
                return seq;
            }
        }

        public Batch? NextBatch(IReadOnlySet<string> categories, int maxLines, int maxBytes,
                                IReadOnlySet<string>? events = null, IReadOnlySet<string>? exclude = null)
        {
            lock (_lock)
            {
                var pend = ReadAll().Where(e => e.Seq > _acked).ToList();
                if (pend.Count == 0) return null;
                var take = new List<LogEntry>(); int bytes = 0;
                var fromSeq = pend[0].Seq; var toSeq = fromSeq;
                foreach (var e in pend)
                {
                    // A null set disables that check; an entry failing any check is skipped yet
                    // still moves toSeq, so acking ToSeq clears it too.
                    if (!(categories == null || categories.Contains(e.Cat))
                        || !(events == null || events.Contains(e.Ev))
                        || !(exclude == null || !exclude.Contains(e.Ev)))
                    { toSeq = e.Seq; continue; }
                    var b = e.Bytes;
                    // The first matching entry is always taken, even if it alone exceeds maxBytes
                    // or maxLines is zero.
                    if (take.Count > 0 && (take.Count >= maxLines || bytes + b > maxBytes)) break;
                    take.Add(e); bytes += b; toSeq = e.Seq;
                }
                // Entries can be empty when every pending entry was filtered out, while
                // FromSeq..ToSeq still spans them.
                return new Batch(fromSeq, toSeq, take, bytes, _dropped);
            }
        }

        public void Ack(long seq)
        {
            lock (_lock)
            {
                // Stale or repeated acks are ignored, and the value is clamped to the last issued
                // sequence.
                if (seq <= _acked) return;
                _acked = Math.Min(seq, _nextSeq - 1);
                _store.Put("acked", _acked); _dropped = 0; _store.Put("dropped", 0);
                // Хвост по seq.
                try { Rewrite(ReadAll(true).Where(e => e.Seq > _acked).ToList()); } catch { }
            }
        }

        List<LogEntry> ReadAll(bool strict = false)
        {
            var list = new List<LogEntry>();
            try
            {
                if (!File.Exists(_file)) return list;
                foreach (var line in File.ReadAllLines(_file))
                {
                    if (line.Length == 0) continue;
                    // Marker lines are bookkeeping, not entries.
                    if (MarkValue(line) is not null) continue;
                    if (LogEntry.FromLine(line) is { } e) list.Add(e);
                }
            }
            catch { if (strict) throw; }
            return list;
        }

        void Rewrite(List<LogEntry> entries)
        {
            var sb = new StringBuilder();
            // The marker records the last issued sequence for Reconcile after a restart.
            sb.Append("{\"last_seq\":").Append(_nextSeq - 1).Append("}\n");
            foreach (var e in entries) sb.Append(e.ToLine()).Append('\n');
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            // Writing a temp file and moving it over the outbox replaces the whole file in one
            // step.
            File.Move(tmp, _file, true);
        }

        void Shrink()
        {
            var pend = ReadAll(true).Where(e => e.Seq > _acked).ToList();
            // Keeps the newest pending entries that fit three quarters of the cap; with a
            // 1000-byte cap the budget is 750, so of three 300-byte entries the newest two stay.
            var budget = _maxBytes * 3 / 4;
            var keep = new List<LogEntry>();
            for (int i = pend.Count - 1; i >= 0; i--)
            {
                var b = pend[i].Bytes;
                if (budget - b < 0) break;
                budget -= b; keep.Add(pend[i]);
            }
            keep.Reverse();
            var dropped = pend.Count - keep.Count;
            if (dropped > 0)
            {
                _dropped += dropped; _store.Put("dropped", _dropped);
                // Dropped entries count as acknowledged: acked moves to just before the oldest
                // kept entry, or to the last issued sequence when none remain.
                _acked = keep.Count > 0 ? keep[0].Seq - 1 : _nextSeq - 1;
                _store.Put("acked", _acked);
            }
            Rewrite(keep);
        }

        public sealed record Batch(long FromSeq, long ToSeq, IReadOnlyList<LogEntry> Entries, int Bytes, long Dropped);
    }
}
