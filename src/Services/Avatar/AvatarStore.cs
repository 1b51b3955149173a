/*
 * Keeps the current account's avatar in memory and as photo.jpg plus photo.json, which holds the
 * version mark and the owner email. Load restores that pair at start. OnMain passes each
 * description from main to Apply, which uses AvatarRule.Decide to keep, clear or download the
 * picture. Downloads, uploads and removals go through the injected IAvatarApi and end in Save or
 * ClearLocal, which update the files and the Image, Version and PhotoEmail properties together.
 * Retries go through the injected scheduler to Reconcile, which replays the last OnMain call.
 */
using System.Text.Json;
using TalriRia.Services;

namespace TalriRia.Services.Avatar;

/// <summary>Текущий аватар почты и локальная копия фото на компьютере.</summary>
public sealed class AvatarStore
{
    private readonly string _dir;
    private readonly Func<IAvatarApi> _api;
    private readonly Func<byte[], bool> _canDecode;
    private readonly Func<long> _nowMs;
    private readonly Action<long, Action> _schedule;
    private readonly Action<string> _log;
    /// <summary>
    /// Holds the last line sent through JournalOnce, so an identical line is not repeated.
    /// </summary>
    private string _lastJournal;
    /// <summary>
    /// Set while FetchAsync runs, so a fetch started meanwhile returns at once.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// While a scheduled Reconcile is pending, PlanReconcile ignores new requests.
    /// </summary>
    private bool _retryPlanned;
    /// <summary>
    /// Time, version and count of the last failed download; FetchAsync uses them to wait
    /// RetryAfterMs before asking for the same version again.
    /// </summary>
    private long _failedAtMs;
    private string _failedVersion;
    private int _failedCount;
    /// <summary>До этого момента main мог ещё не увидеть только что загруженное фото.</summary>
    private long _localChangeUntilMs;
    /// <summary>
    /// False until the first OnMain, so until then Reconcile has nothing to replay.
    /// </summary>
    private bool _mainKnown;
    private AvatarInfo _lastFresh;
    private string _lastEmail;

    public event Action Changed;

    /// <summary>Формат: картинка JPEG. Зачем переносить байты без кодека в Services.</summary>
    public byte[] Image { get; private set; }

    public AvatarInfo Info { get; private set; }
    public bool Busy { get; private set; }
    public string OwnerEmail { get; private set; }
    public string PhotoEmail { get; private set; }
    public string Version { get; private set; }
    /// <summary>
    /// Called after a successful upload or removal, so main can be asked for a new description.
    /// </summary>
    public Action RefreshMain { get; set; }
    /// <summary>
    /// The flag is true only for the download failures written by Failed.
    /// </summary>
    public Action<string, bool> Journal { get; set; }

    public AvatarStore(string dir, Func<IAvatarApi> api, Func<byte[], bool> canDecode,
        Func<long> nowMs, Action<long, Action> schedule, Action<string> log = null)
    {
        _dir = dir;
        _api = api;
        _canDecode = canDecode;
        _nowMs = nowMs;
        _schedule = schedule;
        _log = log;
    }

    private string PhotoPath => Path.Combine(_dir, "photo.jpg");
    private string MetaPath => Path.Combine(_dir, "photo.json");

    /// <summary>
    /// The photo is restored only when both files exist, the meta has a non-empty string v, and the
    /// bytes pass the size limit and canDecode; in every other case the properties stay unchanged.
    /// </summary>
    public void Load()
    {
        try
        {
            if (!File.Exists(MetaPath) || !File.Exists(PhotoPath)) return;
            using var meta = JsonDocument.Parse(File.ReadAllText(MetaPath));
            var root = meta.RootElement;
            var version = root.TryGetProperty("v", out var item) && item.ValueKind == JsonValueKind.String
                ? item.GetString() : null;
            var email = root.TryGetProperty("email", out var tied) && tied.ValueKind == JsonValueKind.String
                ? tied.GetString() : null;
            if (string.IsNullOrEmpty(version)) return;
            var bytes = ReadBounded(PhotoPath);
            if (bytes == null || !_canDecode(bytes)) return;
            Version = version;
            Image = bytes;
            PhotoEmail = email;
        }
        catch (Exception ex)
        {
            // Read or parse errors are only logged, and the store starts without a photo.
            _log?.Invoke("avatar load failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Формат: байты фото с диска или null, если файла нет, он пустой или больше предела.
    /// </summary>
    private static byte[] ReadBounded(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length == 0 || file.Length > 1_100_000) return null;
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Формат: изображение текущего аккаунта. Зачем: панель не должна показать чужое фото
    /// только потому, что метка совпала со старым кэшем.
    /// </summary>
    public byte[] PhotoFor(string email) =>
        AvatarRule.PhotoShown(email, OwnerEmail, PhotoEmail, Image != null, Info) ? Image : null;

    public bool CanEdit => Info?.Edit == true;
    public bool HasPhoto => Image != null && Info?.V != null && PhotoEmail == OwnerEmail;
    public int UploadSide => AvatarImageRule.Side(Info?.Side);
    public int UploadMaxBytes => AvatarImageRule.MaxBytes(Info?.MaxKb);

    /// <summary>
    /// A null email passes null for both the description and the owner; Decide then returns None,
    /// so the files on disk stay.
    /// </summary>
    public void OnMain(AvatarInfo fresh, string email)
    {
        _mainKnown = true;
        _lastFresh = fresh;
        _lastEmail = email;
        Apply(email == null ? null : fresh, email == null ? null : AvatarRule.Normalized(email));
    }

    /// <summary>Формат: отложенный повтор выбранного события.</summary>
    public void Reconcile()
    {
        if (!_mainKnown) return;
        OnMain(_lastFresh, _lastEmail);
    }

    private void Apply(AvatarInfo fresh, string owner)
    {
        var now = _nowMs();
        // During the hold after an own upload or removal, main may report a mark that differs from
        // the local one; that answer is deferred. Example: an upload at 0 holds until 20000; a
        // stale mark at 5000 is rechecked after 20000 − 5000 + 500 = 15500 ms.
        if (AvatarRule.StaleAfterLocalChange(fresh?.V, Version, now, _localChangeUntilMs))
        {
            JournalOnce($"/main: метка {fresh?.V ?? "нет"} старше своей смены — пока не принимаем");
            PlanReconcile(_localChangeUntilMs - now + 500);
            return;
        }

        // The properties are set before Decide, so the decision and any download started from it
        // see the new owner.
        var changed = OwnerEmail != owner || Info != fresh;
        OwnerEmail = owner;
        Info = fresh;
        var sync = AvatarRule.Decide(fresh, Version, Image != null, PhotoEmail, OwnerEmail);
        // Формат: строчка дневника о том, КАКИЕ числа привели к решению.
        // Зачем: если картинка «есть у всех, а у пользователя нет», одного слова
        // «решение None» не хватает — надо видеть, чего именно не хватает: метка
        // с main, метка на этом компьютере (или ее тень на диске), или байты аватара.
        // Без этой строчки каждая такая жалоба — угадывание вслепую (главное правило).
        JournalOnce("/main: метка " + (fresh == null ? "— (поля avatar нет)" : fresh.V ?? "нет") +
            ", почта-владелец " + (owner ?? "нет") + ", " +
            "на компьютере v=" + (Version ?? "нет") +
            " (почта " + (PhotoEmail ?? "нет") + ") → решение " + sync);
        // Clear always counts as a change. Fetch is not awaited; it raises Changed itself when it
        // finishes.
        switch (sync)
        {
            case AvatarRule.Sync.Clear:
                ClearLocal();
                changed = true;
                break;
            case AvatarRule.Sync.Fetch:
                var wanted = fresh?.V;
                if (wanted != null) _ = FetchAsync(wanted);
                break;
        }

        if (changed) Changed?.Invoke();
    }

    private void JournalOnce(string text)
    {
        if (Journal == null || text == _lastJournal) return;
        _lastJournal = text;
        Journal(text, false);
    }

    private void PlanReconcile(long delayMs)
    {
        if (_retryPlanned) return;
        _retryPlanned = true;
        // Delays below 500 ms are raised to 500. The flag is cleared before Reconcile, so that run
        // can plan the next retry.
        _schedule(Math.Max(500, delayMs), () =>
        {
            _retryPlanned = false;
            Reconcile();
        });
    }

    private async Task FetchAsync(string wanted, bool fromRetry = false)
    {
        // A call made during a running download is dropped; the running one re-checks in its
        // finally block.
        if (_loading) return;
        var now = _nowMs();
        // If the same version failed less than RetryAfterMs ago, no request is sent; a reconcile
        // is planned for when the wait ends, while the count is at most MaxAutoRetries. Example: a
        // failure at 10000 and a call at 25000 give 15000 ms.
        if (_failedVersion == wanted && now - _failedAtMs < AvatarRule.RetryAfterMs)
        {
            if (_failedCount <= AvatarRule.MaxAutoRetries)
                PlanReconcile(AvatarRule.RetryAfterMs - (now - _failedAtMs));
            return;
        }

        _loading = true;
        // If the account switches while the request is awaited, the answer is discarded.
        var owner = OwnerEmail;
        try
        {
            AvatarResponse response;
            try { response = await _api().GetAsync(); }
            catch { response = null; }
            if (OwnerEmail != owner) return;
            if (response?.Status != true)
            {
                Failed(wanted);
                return;
            }

            var info = response.Info;
            var current = info?.V;
            // A success without a mark means main has no photo, so the local copy is removed.
            if (current == null)
            {
                if (info != null) Info = info;
                ClearLocal();
                Changed?.Invoke();
                return;
            }

            byte[] decoded = null;
            try { if (response.Image != null) decoded = Convert.FromBase64String(response.Image); }
            catch (FormatException) { decoded = null; }
            // Missing, non-base64, empty, over-limit or undecodable data counts as a failure for
            // this version, not as a clear.
            if (decoded == null || decoded.Length == 0 ||
                decoded.Length > 1_100_000 || !_canDecode(decoded))
            {
                Failed(wanted);
                return;
            }

            Info = info;
            Save(decoded, current);
            Changed?.Invoke();
        }
        finally
        {
            // If the owner changed, the last OnMain is replayed. Otherwise, while the description
            // names a mark this owner's cache lacks, another reconcile is planned: 1000 ms for a
            // new mark, and RetryAfterMs for a failed one until MaxAutoRetries is passed.
            _loading = false;
            if (OwnerEmail != owner) Reconcile();
            else if (Info?.V is { } newest &&
                     (newest != Version || Image == null || PhotoEmail != OwnerEmail))
            {
                var sameFailure = _failedVersion == newest;
                if (!sameFailure || _failedCount <= AvatarRule.MaxAutoRetries)
                    PlanReconcile(sameFailure ? AvatarRule.RetryAfterMs : 1000);
            }
        }
    }

    private void Failed(string wanted)
    {
        // The count restarts at 1 when a different version fails; Save resets it to 0.
        _failedCount = _failedVersion == wanted ? _failedCount + 1 : 1;
        _failedVersion = wanted;
        _failedAtMs = _nowMs();
        _log?.Invoke($"avatar fetch failed ({_failedCount})");
        Journal?.Invoke($"картинка v={wanted} не скачалась (попытка {_failedCount})", true);
    }

    /// <summary>Возвращает текст ошибки или null.</summary>
    public async Task<string> UploadAsync(byte[] jpeg)
    {
        if (Busy) return null;
        SetBusy(true);
        try
        {
            // The size limit comes from the description's MaxKb through AvatarImageRule and is
            // checked before any request.
            if (jpeg.Length == 0 || jpeg.Length > UploadMaxBytes)
                return AvatarTexts.FailOpen;
            AvatarResponse response;
            try { response = await _api().SetAsync(Convert.ToBase64String(jpeg)); }
            catch { response = null; }
            if (response == null) return AvatarTexts.FailNetwork;
            var info = response.Info;
            var mark = info?.V;
            // A success without a mark is treated as a refusal; the server message wins, then the
            // unavailable text for disabled or rate-limited, otherwise the network text.
            if (response.Status != true || mark == null)
                return AvatarRule.RefusalText(response.TypeError, response.Message,
                    AvatarTexts.FailNetwork, AvatarTexts.FailUnavailable);

            // Starts the hold, so a /main answer still carrying the previous mark does not undo
            // this upload.
            _localChangeUntilMs = _nowMs() + AvatarRule.LocalChangeHoldMs;
            Info = info;
            Save(jpeg, mark);
            Changed?.Invoke();
            RefreshMain?.Invoke();
            return null;
        }
        finally { SetBusy(false); }
    }

    public async Task<string> RemoveAsync()
    {
        if (Busy) return null;
        SetBusy(true);
        try
        {
            AvatarResponse response;
            try { response = await _api().DeleteAsync(); }
            catch { response = null; }
            // No server message is passed, so only the error code chooses between the remove text
            // and the unavailable text.
            if (response?.Status != true)
                return AvatarRule.RefusalText(response?.TypeError, null,
                    AvatarTexts.FailRemove, AvatarTexts.FailUnavailable);

            _localChangeUntilMs = _nowMs() + AvatarRule.LocalChangeHoldMs;
            ClearLocal();
            // If the answer has no description, the old one is kept with its mark cleared, so
            // HasPhoto and PhotoShown become false.
            Info = response.Info ?? (Info == null ? null : Info with { V = null });
            Changed?.Invoke();
            RefreshMain?.Invoke();
            return null;
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool value)
    {
        if (Busy == value) return;
        Busy = value;
        Changed?.Invoke();
    }

    /// <summary>
    /// Writes the photo and then the meta, each through a temp file moved over the target. If the
    /// photo write fails, the meta is deleted, so a later Load finds no pair. Memory is updated
    /// either way, and the failure counters are reset.
    /// </summary>
    private void Save(byte[] data, string mark)
    {
        var photoWritten = false;
        try
        {
            Directory.CreateDirectory(_dir);
            var temp = Path.Combine(_dir, "photo.tmp");
            File.WriteAllBytes(temp, data);
            File.Move(temp, PhotoPath, true);
            photoWritten = true;
        }
        catch (Exception ex) { _log?.Invoke("avatar save failed: " + ex.GetType().Name); }

        try
        {
            if (photoWritten)
            {
                using var buffer = new MemoryStream();
                using (var writer = new Utf8JsonWriter(buffer))
                {
                    writer.WriteStartObject();
                    writer.WriteString("v", mark);
                    if (OwnerEmail != null) writer.WriteString("email", OwnerEmail);
                    writer.WriteEndObject();
                }
                var temp = Path.Combine(_dir, "photo.json.tmp");
                File.WriteAllBytes(temp, buffer.ToArray());
                File.Move(temp, MetaPath, true);
            }
            else if (File.Exists(MetaPath)) File.Delete(MetaPath);
        }
        catch (Exception ex) { _log?.Invoke("avatar meta save failed: " + ex.GetType().Name); }

        PhotoEmail = OwnerEmail;
        Version = mark;
        Image = data;
        _failedVersion = null;
        _failedCount = 0;
    }

    /// <summary>
    /// File errors are ignored, and memory is cleared even when a delete fails.
    /// </summary>
    private void ClearLocal()
    {
        try { if (File.Exists(PhotoPath)) File.Delete(PhotoPath); } catch { }
        try { if (File.Exists(MetaPath)) File.Delete(MetaPath); } catch { }
        PhotoEmail = null;
        Version = null;
        Image = null;
    }
}
