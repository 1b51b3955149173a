/*
 * Enforces a daily upload quota in bytes and a retry backoff after failures, with all counters
 * persisted in an ISeqStore. Times are in milliseconds; CanSend refuses while blocked or over
 * quota, OnSuccess adds the sent bytes and clears the backoff, and OnFailure sets a new block
 * time.
 */
using System;
namespace TalriRia.Services.LogShip
{
    public sealed class LogUploadPolicy
    {
        readonly ISeqStore _store;
        long _day, _sent, _failures, _blockedUntil;
        public LogUploadPolicy(ISeqStore store)
        {
            _store = store;
            _day = store.Get("day", 0); _sent = store.Get("sent", 0);
            _failures = store.Get("fail", 0); _blockedUntil = store.Get("until", 0);
        }

        public long Failures => _failures;
        public long BlockedUntil => _blockedUntil;

        public long SentToday(long now) { Roll(now); return _sent; }

        public bool CanSend(long now, int bytes, int maxKbDay)
        {
            Roll(now);
            if (now < _blockedUntil) return false;
            // With maxKbDay 64 the limit is 65536 bytes, so 65000 already sent plus 600 more is
            // refused.
            return _sent + bytes <= (long)maxKbDay * 1024;
        }

        public void OnSuccess(long now, int bytes)
        {
            Roll(now);
            _sent += bytes; _failures = 0; _blockedUntil = 0;
            Save();
        }

        public void OnFailure(long now, bool permanent)
        {
            _failures++;
            // Transient failures wait 1, 2, 4, 8, 16, 32 minutes and then stay at 60; a permanent
            // failure waits 60 minutes at once.
            long delay = permanent ? 60 : Math.Min(60L, 1L << (int)Math.Min(_failures - 1, 6));
            _blockedUntil = now + delay * 60000;
            Save();
        }

        public void Reset() { _sent = 0; _failures = 0; _blockedUntil = 0; Save(); }

        void Roll(long now)
        {
            // Whole days counted in milliseconds; a new day index resets the sent total.
            long d = now / 86400000;
            if (d != _day) { _day = d; _sent = 0; Save(); }
        }

        void Save()
        {
            _store.Put("day", _day); _store.Put("sent", _sent);
            _store.Put("fail", _failures); _store.Put("until", _blockedUntil);
        }
    }
}
