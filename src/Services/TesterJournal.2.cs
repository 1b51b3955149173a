/*
 * Records tester-visible app activity as timestamped entries tagged by section. Entries go into a
 * bounded in-memory ring and are appended to per-day log files by a background thread.
 * TesterJournal.Add cleans the text and, under _lock, either folds a repeat or pushes the entry.
 * It then hands each file line to a BlockingCollection, which Consume drains through WriteLine
 * under _fileLock; WriteLine does the daily cleanup, size rotation and append. JournalFiles
 * supplies naming, the rotation threshold, expiry and read order, which LoadHistory also uses to
 * refill the ring. Two decorators log each email or avatar API request before the call and its
 * outcome after, returning the inner result unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalriRia.Services.Avatar;
using TalriRia.Services.Email;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services
{
    // Журнал тестера: кольцо записей в оперативке (разделы, фильтры, экспорт)
    // и файлы tester_journal_YYYY-MM-DD.log (на день, .1-ротация, 7 дней).


    // Фильтры списка: «все» — без условия; «ошибки» — записи с ошибкой; иначе — раздел.
    public static class JournalFilter
    {
        /// <summary>
        /// Keys are compared with ordinal ==, so callers must pass exactly the Chips keys; an
        /// unrecognised key matches no entry in Matches and is labelled "Все" by LabelOf.
        /// </summary>
        public const string All = "all";
        public const string ErrorsKey = "errors";

        // (ключ, подпись) — порядок кнопок.
        public static readonly IReadOnlyList<(string Key, string Label)> Chips = new[]
        {
            (All, "Все"),
            ("sub", "Подписка"), ("email", "Почта"), ("photo", "Фото"), ("page", "Страница"),
            ("data", "Данные (/main)"), ("vpn", "VPN"), ("desync", "Обход"), (ErrorsKey, "Ошибки"),
        };

        /// <summary>
        /// Only the seven section chips map to a section; "all", "errors" and any unknown key give
        /// null.
        /// </summary>
        public static JournalSection? SectionOf(string key) => key switch
        {
            "sub" => JournalSection.Subscription,
            "email" => JournalSection.Email,
            "photo" => JournalSection.Avatar,
            "page" => JournalSection.Page,
            "data" => JournalSection.Data,
            "vpn" => JournalSection.Vpn,
            "desync" => JournalSection.Desync,
            _ => null, // errors обрабатывается отдельно в Matches
        };

        public static bool Matches(JournalEntry e, string? key)
        {
            // A null or empty key is treated the same as "all", so passing no filter lists every
            // entry.
            if (string.IsNullOrEmpty(key) || key == All) return true;
            // The errors view gathers flagged entries from every section plus everything in the
            // Errors section, so Email("x", error: true) shows under both "email" and "errors".
            if (key == ErrorsKey) return e.IsError || e.Section == JournalSection.Errors;
            var s = SectionOf(key);
            // An unknown key yields a null section here and therefore an empty list rather than
            // everything.
            return s != null && e.Section == s;
        }

        public static string LabelOf(string? key)
        {
            // Linear scan of Chips; a null or unknown key falls back to the label of the "all"
            // chip.
            foreach (var (k, lab) in Chips) if (k == key) return lab;
            return "Все";
        }
    }

    // Имена файлов журнала по дням.
    public static class JournalFiles
    {
        public const string Prefix = "tester_journal_";
        /// <summary>
        /// 2 × 1024 × 1024 = 2,097,152 bytes per file; since each rotation replaces the previous .1
        /// file, a day keeps at most this much in .1.log plus the current .log.
        /// </summary>
        public const long MaxFileBytes = 2 * 1024 * 1024; // 2 МБ: день после ротации
        public const int KeepDays = 7;

        /// <summary>
        /// Invariant culture keeps the date digits in a fixed form whatever the UI culture, so
        /// DayOf can parse them back with the same pattern.
        /// </summary>
        public static string FileName(DateTime day) => Prefix + day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".log";
        public static string RotatedName(DateTime day) => Prefix + day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".1.log";

        // Ротация до записи: непустой файл, в который добавляемая строка уже не влезает.
        public static bool ShouldRotate(long currentBytes, long appendBytes, long maxBytes = MaxFileBytes)
            => currentBytes > 0 && currentBytes + appendBytes > maxBytes;

        // День файла по имени (любой суффикс после даты бьёт в этот же день — ротированный .1 тоже).
        public static DateTime? DayOf(string fileName)
        {
            var name = Path.GetFileName(fileName);
            // The ten characters after the prefix must be present for the yyyy-MM-dd slice;
            // shorter names or names without the prefix give null.
            if (!name.StartsWith(Prefix, StringComparison.Ordinal) || name.Length < Prefix.Length + 10) return null;
            // Exact parsing means tester_journal_export.txt (slice "export.txt") gives null, so
            // the export file is neither expired nor read back as history.
            return DateTime.TryParseExact(name.Substring(Prefix.Length, 10), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
        }

        // Устарели (≥KeepDays от сегодня) — к удалению. Файлы без нашего префикса и даты не трогаем.
        public static IReadOnlyList<string> Expired(IEnumerable<string> fileNames, DateTime today, int keepDays = KeepDays)
            => fileNames.Where(f => { var d = DayOf(f); return d != null && (today.Date - d.Value.Date).TotalDays >= keepDays; }).ToList();

        // Порядок чтения при загрузке: день по возрастанию, внутри дня .1.log (старые) раньше основного — хронология.
        public static IReadOnlyList<string> ReadOrder(IEnumerable<string> fileNames)
            => fileNames.Where(f => DayOf(f) != null)
                .OrderBy(f => DayOf(f)).ThenBy(f => Path.GetFileName(f).EndsWith(".1.log", StringComparison.Ordinal) ? 0 : 1).ToList();
    }

    // Кольцо записей + файл. Выключенный журнал: Add() — мгновенный no-op. Запись в файл — на фоновом потоке.
    public sealed class TesterJournal
    {
        /// <summary>
        /// Number of entries kept in memory; the constructor raises any smaller request below 10 up
        /// to 10.
        /// </summary>
        public const int DefaultCapacity = 5000;
        /// <summary>
        /// The window is measured from the first line of a run, not from the latest repeat, so one
        /// run folds for at most 60 s after its head entry.
        /// </summary>
        public const int RepeatWindowMs = 60000; // подряд одинаковую строку этого раздела сворачиваем в счётчик

        private readonly int _capacity;
        private readonly long _maxFileBytes;
        private readonly Func<DateTime> _now;
        private readonly object _fileLock = new();
        /// <summary>
        /// Null when the journal is disabled or has no folder, which turns Enqueue into a no-op and
        /// makes Flush return true immediately.
        /// </summary>
        private BlockingCollection<string> _queue;
        /// <summary>
        /// Lines queued but not yet written; changed only under lock(_idle) together with _idle,
        /// which is set when this reaches zero.
        /// </summary>
        private int _pending;
        private readonly ManualResetEventSlim _idle = new(true);
        /// <summary>
        /// Starts as default(DateTime), so the first write of every instance runs the expiry
        /// cleanup.
        /// </summary>
        private DateTime _lastCleanupDay;

        // Статическая точка входа: пересоздаёт экземпляр при смене тумблера или папки; историю грузит только при включении.
        public static TesterJournal Configure(bool enabled, string dir)
        {
            // A disabled journal ignores a change of folder, so it is only rebuilt when the switch
            // flips or, while enabled, when the folder changes. The new instance replaces
            // Instance, and callers holding the old one keep writing to its memory ring only,
            // because its file queue is closed once its queued lines are written.
            if (Instance.Enabled == enabled && (!enabled || Instance.Dir == dir)) return Instance;
            // Only the replacement becomes Instance; the old object keeps its ring and events for
            // anyone still holding it.
            var old = Instance;
            Instance = new TesterJournal(enabled, dir);
            // Completing the old queue lets its consumer thread write whatever is still queued and
            // then leave its loop.
            old._queue?.CompleteAdding();
            // History is loaded only into an enabled instance, after it is published as Instance.
            if (enabled) Instance.LoadHistory();
            return Instance;
        }

        /// <summary>
        /// Starts disabled with no folder, so every Add before the first Configure call returns at
        /// once.
        /// </summary>
        public static TesterJournal Instance { get; private set; } = new TesterJournal(false, null);

        public bool Enabled { get; }
        public string? Dir { get; }

        // Событие новой записи; вызывается с потока, добавившего запись.
        public event Action<JournalEntry>? EntryAdded;

        // Событие очистки журнала.
        public event Action? Cleared;

        // Кольцо + свёртка: вся логика под _lock.
        private readonly object _lock = new();
        /// <summary>
        /// Oldest entry first; Push trims from the front.
        /// </summary>
        private readonly LinkedList<JournalEntry> _ring = new();
        /// <summary>
        /// For each section: the entry that started the current run of identical lines and how many
        /// further copies have been folded into it.
        /// </summary>
        private readonly Dictionary<JournalSection, (JournalEntry Head, int Repeats)> _last = new();

        public TesterJournal(bool enabled, string? dir, int capacity = DefaultCapacity, long maxFileBytes = JournalFiles.MaxFileBytes, Func<DateTime>? now = null)
        {
            Enabled = enabled;
            Dir = dir;
            _capacity = Math.Max(10, capacity);
            _maxFileBytes = maxFileBytes;
            // A caller can supply the clock; otherwise local time is used for both entry times and
            // file days.
            _now = now ?? (() => DateTime.Now);
            if (enabled && !string.IsNullOrEmpty(dir))
            {
                _queue = new BlockingCollection<string>();
                // One background consumer thread per instance that has a queue; IsBackground lets
                // the process exit without waiting for it.
                new Thread(Consume) { IsBackground = true, Name = "TesterJournal" }.Start();
            }
        }

        // ------------------------------------------------------------- Публичные включатели по разделам
        public void Subscription(string text, bool error = false) => Add(JournalSection.Subscription, text, error);
        public void Email(string text, bool error = false) => Add(JournalSection.Email, text, error);
        public void Avatar(string text, bool error = false) => Add(JournalSection.Avatar, text, error);
        public void Page(string text, bool error = false) => Add(JournalSection.Page, text, error);
        public void Data(string text, bool error = false) => Add(JournalSection.Data, text, error);
        public void Vpn(string text, bool error = false) => Add(JournalSection.Vpn, text, error);
        public void Desync(string text, bool error = false) => Add(JournalSection.Desync, text, error);
        /// <summary>
        /// Always flagged as an error and filed under the Errors section.
        /// </summary>
        public void Error(string text) => Add(JournalSection.Errors, text, true);

        public void Add(JournalSection section, string? text, bool isError = false, DateTime? at = null)
        {
            if (!Enabled) return;
            try
            {
                // If JournalText.Clean leaves nothing, the call records nothing at all.
                var clean = JournalText.Clean(text);
                if (clean.Length == 0) return;
                // at lets a caller set the timestamp; otherwise the injected clock is used.
                var now = at ?? _now();
                var toWrite = new List<JournalEntry>(2);
                lock (_lock)
                {
                    if (_last.TryGetValue(section, out var lastRec))
                    {
                        // A repeat needs the same text, the same error flag and a time within the
                        // window; Math.Abs also folds when the clock has moved backwards.
                        if (lastRec.Head.Text == clean && lastRec.Head.IsError == isError
                            && Math.Abs((now - lastRec.Head.Time).TotalMilliseconds) < RepeatWindowMs)
                        {
                            // A folded repeat creates no entry, no file line and no EntryAdded
                            // event; its count lives only in _last until a different line arrives
                            // in this section.
                            _last[section] = (lastRec.Head, lastRec.Repeats + 1); // свёртываем: счётчик, не новая строка
                            return;
                        }
                        // Example: the same line three times within 60 s, then a new one; the ring
                        // holds the head, then a summary with count 2 stamped with the current
                        // time and the head's error flag, then the new line.
                        if (lastRec.Repeats > 0) // закрыли серию: строка со счётчиком
                            toWrite.Add(Push(new JournalEntry(now, section, $"↑ повторилось ещё {lastRec.Repeats} {JournalText.Plural(lastRec.Repeats, "раз", "раза", "раз")}", lastRec.Head.IsError)));
                    }
                    var added = Push(new JournalEntry(now, section, clean, isError));
                    // The new line starts a fresh run with zero repeats.
                    _last[section] = (added, 0);
                    toWrite.Add(added);
                }
                // File queueing and event handlers run after _lock is released; subscriber
                // exceptions are swallowed so one handler cannot stop the rest.
                foreach (var e in toWrite)
                {
                    Enqueue(JournalText.FileLine(e));
                    try { EntryAdded?.Invoke(e); } catch { }
                }
            }
            catch { } // журнал не роняет вызывающего
        }

        /// <summary>
        /// Callers hold _lock; the ring never grows past _capacity.
        /// </summary>
        private JournalEntry Push(JournalEntry e)
        {
            _ring.AddLast(e);
            while (_ring.Count > _capacity) _ring.RemoveFirst(); // старое уходит из оперативки, НЕ из файла
            return e;
        }

        public int Count { get { lock (_lock) return _ring.Count; } }
        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while other threads keep
        /// adding.
        /// </summary>
        public IReadOnlyList<JournalEntry> Snapshot() { lock (_lock) return _ring.ToList(); }
        /// <summary>
        /// Sorting by Time matters because entries given an explicit at, or loaded from disk, may
        /// sit in the ring out of time order.
        /// </summary>
        public IReadOnlyList<JournalEntry> Filtered(string? filterKey) => Snapshot().Where(e => JournalFilter.Matches(e, filterKey)).OrderBy(e => e.Time).ToList();

        // Выгрузка = ровно те строки, что видны в списке (после фильтра), в файловом формате.
        public string ExportText(string? filterKey, string appLine)
        {
            // Two header lines, then one FileLine per visible entry, so an export reads like the
            // log files.
            var list = Filtered(filterKey);
            var sb = new StringBuilder();
            sb.Append("Журнал тестера · ").Append(appLine).Append('\n');
            sb.Append("Фильтр: ").Append(JournalFilter.LabelOf(filterKey)).Append(" · записей: ").Append(list.Count).Append('\n');
            foreach (var e in list) sb.Append(JournalText.FileLine(e)).Append('\n');
            return sb.ToString();
        }

        // Выгрузка файлом в папку журнала: всегда tester_journal_export.txt (перезапись), возвращает путь.
        public string? ExportFile(string? filterKey, string appLine)
        {
            // Null means disabled, no folder, or a failed write.
            if (!Enabled || string.IsNullOrEmpty(Dir)) return null;
            try
            {
                Directory.CreateDirectory(Dir);
                // The name starts with the journal prefix, so Clear deletes it too, while DayOf
                // cannot parse it and it never expires.
                var path = Path.Combine(Dir, "tester_journal_export.txt");
                File.WriteAllText(path, ExportText(filterKey, appLine));
                return path;
            }
            catch { return null; }
        }

        // «Очистить журнал»: память + все файлы с префиксом журнала (включая выгрузку).
        public void Clear()
        {
            if (!Enabled) return;
            // Waits up to 2 s for queued lines so they reach disk before the files are deleted
            // instead of recreating a file afterwards.
            Flush();
            lock (_lock) { _ring.Clear(); _last.Clear(); }
            // Holding _fileLock stops WriteLine from appending or rotating while the folder is
            // being emptied.
            lock (_fileLock)
                try
                {
                    if (!string.IsNullOrEmpty(Dir) && Directory.Exists(Dir))
                        foreach (var f in Directory.GetFiles(Dir, JournalFiles.Prefix + "*")) { try { File.Delete(f); } catch { } }
                }
                catch { }
            // Fires even if some deletions failed.
            try { Cleared?.Invoke(); } catch { }
        }

        // Дождаться записи очереди в файл (не дольше timeoutMs).
        public bool Flush(int timeoutMs = 2000) => _queue == null || _idle.Wait(timeoutMs);

        /// <summary>
        /// Paired with Consume through _pending and _idle, which Flush waits on.
        /// </summary>
        private void Enqueue(string line)
        {
            if (_queue == null) return;
            try
            {
                // The count rises and _idle is reset before the line enters the queue, so Flush
                // cannot see idle between enqueueing and writing.
                lock (_idle) { _pending++; _idle.Reset(); }
                // Add throws once the queue has been completed by Configure; the catch then takes
                // the count back so Flush does not wait for a line that will never be written.
                _queue.Add(line);
            }
            catch { lock (_idle) { if (--_pending <= 0) { _pending = 0; _idle.Set(); } } }
        }

        private void Consume()
        {
            if (_queue == null) return;
            // Blocks while the queue is empty and ends only after CompleteAdding and the last
            // queued line.
            foreach (var line in _queue.GetConsumingEnumerable())
            {
                // A failed write drops that line but still counts as done, so Flush cannot hang on
                // it.
                try { WriteLine(line); } catch { }
                lock (_idle) { if (--_pending <= 0) { _pending = 0; _idle.Set(); } }
            }
        }

        private void WriteLine(string line)
        {
            if (string.IsNullOrEmpty(Dir)) return;
            lock (_fileLock)
            {
                Directory.CreateDirectory(Dir);
                // The day comes from the clock at write time, not from the entry, so a line queued
                // just before midnight and written after lands in the new day's file.
                var day = _now().Date;
                if (_lastCleanupDay != day) // раз в день — очистка устаревших (7 дней)
                {
                    _lastCleanupDay = day;
                    // With KeepDays 7, today and the six previous days survive; the .log and
                    // .1.log of an older day are deleted together.
                    foreach (var f in JournalFiles.Expired(Directory.GetFiles(Dir, JournalFiles.Prefix + "*"), day))
                    { try { File.Delete(f); } catch { } }
                }
                var path = Path.Combine(Dir, JournalFiles.FileName(day));
                // UTF-8 byte count plus one for the trailing newline, matching what AppendAllText
                // writes.
                var need = Encoding.UTF8.GetByteCount(line) + 1;
                var fi = new FileInfo(path);
                // Example: a 2,097,000-byte file and a 200-byte line give 2,097,200 > 2,097,152,
                // so it rotates; an empty file never rotates, so an oversized line still goes into
                // a fresh file.
                if (fi.Exists && JournalFiles.ShouldRotate(fi.Length, need, _maxFileBytes))
                {
                    var rotated = Path.Combine(Dir, JournalFiles.RotatedName(day));
                    // File.Move does not overwrite, so any older .1.log of the day is deleted
                    // first and its contents are lost; if the move fails, appending continues to
                    // the main file.
                    try { if (File.Exists(rotated)) File.Delete(rotated); File.Move(path, rotated); } catch { }
                }
                // The file is opened and closed for each line, so other readers can see it between
                // writes.
                File.AppendAllText(path, line + "\n", Encoding.UTF8);
            }
        }

        // Подгрузка истории с диска (до _capacity последних записей).
        public void LoadHistory()
        {
            // Without an existing folder there is nothing to load and the ring stays empty.
            if (!Enabled || string.IsNullOrEmpty(Dir) || !Directory.Exists(Dir)) return;
            try
            {
                // The *.log pattern leaves out the export .txt; ReadOrder puts each day's .1.log
                // before its .log.
                var order = JournalFiles.ReadOrder(Directory.GetFiles(Dir, JournalFiles.Prefix + "*.log"));
                var all = new List<JournalEntry>();
                foreach (var f in order)
                    try { foreach (var line in File.ReadAllLines(f, Encoding.UTF8)) if (JournalText.ParseFileLine(line) is { } e) all.Add(e); } catch { }
                // Only the newest _capacity entries are kept; loaded entries raise no EntryAdded,
                // are not queued to a file again and do not start a repeat run in _last.
                lock (_lock) foreach (var e in all.Skip(Math.Max(0, all.Count - _capacity))) Push(e);
            }
            catch { }
        }
    }

    // ===================================================================================================================
    // Декораторы: репозиторий почты и API аватарки с записью в журнал. Описание исхода не имеет права сломать действие.
    // ===================================================================================================================

    // Репозиторий почты с журналом: запрос кода, проверка кода (сам код не пишется), перенос подписки и исход каждого вызова.
    public sealed class JournalEmailRepository : IEmailLinkRepository
    {
        private readonly IEmailLinkRepository _inner;
        private readonly TesterJournal _journal;

        public JournalEmailRepository(IEmailLinkRepository inner, TesterJournal journal) { _inner = inner; _journal = journal; }

        // Журнал выключен — возвращаем inner как есть, без обёртки.
        public static IEmailLinkRepository Wrap(IEmailLinkRepository inner, TesterJournal journal)
            => journal.Enabled ? new JournalEmailRepository(inner, journal) : inner;

        /// <summary>
        /// A purpose value outside the three known ones is printed by its enum name.
        /// </summary>
        public static string PurposeText(EmailPurpose p) => p switch
        {
            EmailPurpose.Link => "привязка",
            EmailPurpose.Change => "смена",
            EmailPurpose.Restore => "восстановление",
            _ => p.ToString(),
        };

        public async Task<EmailApiResult<EmailStartResponse>> StartAsync(string email, EmailPurpose purpose)
        {
            // The request is logged before the call; the stopwatch then times only the inner call.
            _journal.Email("→ отправить код (" + PurposeText(purpose) + "): " + email);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = await _inner.StartAsync(email, purpose);
            var ms = sw.ElapsedMilliseconds;
            // Status true with NoCode gives the no-code line; Status true otherwise lists the
            // details with "—" for missing fields; any other status becomes an error-flagged
            // refusal, preferring WaitSec over RetryAfterSec.
            Report(r, ms, d => d.Status == true
                ? (d.NoCode == true
                    ? $"← сервер: без кода (адрес подтверждён раньше), {ms} мс"
                    : $"← сервер: код отправлен на {d.Email ?? email}, длина {d.CodeLength?.ToString() ?? "—"}, " +
                      $"повтор через {d.ResendSec?.ToString() ?? "—"} с, живёт {d.ExpiresMin?.ToString() ?? "—"} мин, {ms} мс", false)
                : (Refusal(d.TypeError, d.Result, d.Message, d.WaitSec ?? d.RetryAfterSec, ms), true));
            return r;
        }

        public async Task<EmailApiResult<EmailConfirmResponse>> ConfirmAsync(string email, string code, EmailPurpose purpose, bool noCode = false)
        {
            // The entered code reaches the journal only through JournalText.CodeEntered; with
            // noCode it is not mentioned at all.
            _journal.Email(noCode
                ? "→ подтвердить без кода (" + PurposeText(purpose) + "): " + email
                : $"→ проверить код ({PurposeText(purpose)}): {email}, {JournalText.CodeEntered(code)}");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = await _inner.ConfirmAsync(email, code, purpose, noCode);
            var ms = sw.ElapsedMilliseconds;
            Report(r, ms, d =>
            {
                if (d.Status == true)
                {
                    // The summary depends on the purpose: Restore counts the returned
                    // subscriptions (0 when the list is null) and notes a different masked address
                    // if the server sent one.
                    string what = purpose switch
                    {
                        EmailPurpose.Restore => $"почта подтверждена, подписок под ней: {d.Subs?.Count ?? 0}"
                            + (d.OtherEmailMasked != null ? ", на компьютере другая почта " + d.OtherEmailMasked : ""),
                        EmailPurpose.Change => "почта изменена: " + (d.EmailMasked ?? email),
                        _ => "почта привязана: " + (d.EmailMasked ?? email),
                    };
                    return ($"← сервер: {what}, {ms} мс", false);
                }
                // The remaining-attempts count is appended only when the server returned it.
                var left = d.AttemptsLeft != null ? $", попыток осталось {d.AttemptsLeft}" : "";
                return (Refusal(d.TypeError, d.Result, d.Message, d.RetryAfterSec, ms) + left, true);
            });
            return r;
        }

        public async Task<EmailApiResult<EmailClaimResponse>> ClaimAsync(string restoreToken, string subId)
        {
            // Only the subscription id is logged; restoreToken is not written.
            _journal.Email("→ перенести подписку на этот компьютер: sub_id=" + subId);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = await _inner.ClaimAsync(restoreToken, subId);
            var ms = sw.ElapsedMilliseconds;
            Report(r, ms, d => d.Status == true
                ? ($"← сервер: подписка перенесена, до {d.DateSub ?? "—"}, почта {d.EmailMasked ?? "—"}"
                  + (d.EmailChanged == true ? " (почта сменилась)" : "") + $", {ms} мс", false)
                : (Refusal(d.TypeError, d.Result, d.Message, d.RetryAfterSec, ms), true));
            return r;
        }

        /// <summary>
        /// Success with data goes to describe; HttpError logs code, message and retry delay; every
        /// other kind, including Success with null Data, is logged as a network failure.
        /// </summary>
        private void Report<T>(EmailApiResult<T> r, long ms, Func<T, (string Line, bool Error)> describe) where T : class
        {
            try
            {
                switch (r.Kind)
                {
                    case EmailApiResultKind.Success when r.Data is { } d:
                        var (line, error) = describe(d);
                        _journal.Email(line, error);
                        break;
                    case EmailApiResultKind.HttpError:
                        _journal.Email($"← HTTP {r.HttpCode}{(r.Message != null ? " «" + r.Message + "»" : "")}" +
                            $"{(r.RetryAfterSec != null ? $", повтор через {r.RetryAfterSec} с" : "")}, {ms} мс", true);
                        break;
                    default:
                        _journal.Email($"← нет ответа (сеть), {ms} мс", true);
                        break;
                }
            }
            catch { } // описание исхода не роняет вызов
        }

        /// <summary>
        /// Example: Refusal("limit", 3, "", 30, 120) gives "← отказ: type_error=limit result=3,
        /// ждать 30 с, 120 мс"; a blank message is omitted.
        /// </summary>
        internal static string Refusal(string? typeError, int? result, string? message, int? waitSec, long ms)
            => $"← отказ: type_error={typeError ?? "—"}{(result != null ? $" result={result}" : "")}"
               + (string.IsNullOrWhiteSpace(message) ? "" : " «" + message + "»")
               + (waitSec != null ? $", ждать {waitSec} с" : "") + $", {ms} мс";
    }

    // API аватарки (фото профиля) с журналом: запрос и исход каждого из трёх вызовов.
    public sealed class JournalAvatarApi : IAvatarApi
    {
        private readonly IAvatarApi _inner;
        private readonly TesterJournal _journal;

        public JournalAvatarApi(IAvatarApi inner, TesterJournal journal) { _inner = inner; _journal = journal; }

        public static IAvatarApi Wrap(IAvatarApi inner, TesterJournal journal) => journal.Enabled ? new JournalAvatarApi(inner, journal) : inner;

        public async Task<AvatarResponse?> SetAsync(string imageBase64)
        {
            // Base64 length × 3 / 4 estimates the decoded size, ignoring padding: 4000 characters
            // give 3000 bytes; null counts as 0 and is sent as an empty string.
            var bytes = (imageBase64?.Length ?? 0) * 3L / 4L;
            _journal.Avatar("→ /avatar_set: картинка " + JournalText.Kb(bytes));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = await _inner.SetAsync(imageBase64 ?? "");
            Describe("/avatar_set", r, sw.ElapsedMilliseconds);
            return r;
        }

        public async Task<AvatarResponse?> GetAsync()
        {
            _journal.Avatar("→ /avatar_get");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = await _inner.GetAsync();
            Describe("/avatar_get", r, sw.ElapsedMilliseconds);
            return r;
        }

        public async Task<AvatarResponse?> DeleteAsync()
        {
            _journal.Avatar("→ /avatar_delete");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = await _inner.DeleteAsync();
            Describe("/avatar_delete", r, sw.ElapsedMilliseconds);
            return r;
        }

        private void Describe(string what, AvatarResponse? r, long ms)
        {
            try
            {
                // A null response is logged as an error, whether the cause was the network or
                // parsing.
                if (r == null) { _journal.Avatar($"← {what}: нет ответа (сеть или разбор), {ms} мс", true); return; }
                // Any status other than true is treated as a refusal and flagged as an error.
                if (r.Status != true)
                    _journal.Avatar($"← {what}: отказ type_error={r.TypeError ?? "—"}{(string.IsNullOrWhiteSpace(r.Message) ? "" : " «" + r.Message + "»")}, {ms} мс", true);
                else
                {
                    var info = r.Info;
                    // The returned image size is estimated the same way as the upload in SetAsync;
                    // with no image the size part is left out.
                    var sizeText = r.Image != null ? ", размер " + JournalText.Kb(r.Image.Length * 3L / 4L) : "";
                    // When Info is missing, v prints "нет" and the line notes that the avatar
                    // field is absent instead of giving edit.
                    _journal.Avatar($"← {what}: ok, метка v={info?.V ?? "нет"}{sizeText}"
                        + (info != null ? ", edit=" + JournalText.YesNo(info.Edit) : ", поля avatar нет") + $", {ms} мс");
                }
            }
            catch { }
        }
    }
}
