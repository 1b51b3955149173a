/*
 * Produces diagnostic tags and helpers for problem reports. ProblemDiagnosticContext is made of
 * static functions. It stores a request's host and phase in Exception.Data where the request is
 * made, then reads them back in ApiErrorTags together with facts gathered along the
 * inner-exception chain, and builds tags about security software. ProblemSnapshotGate limits
 * snapshots per connection under a lock. ProcessTreeWalker walks a parent-to-children process map
 * breadth-first and reports revisited ids. RemoteIconCache fetches images by URL, keeping them
 * both in a memory dictionary and in files on disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TalriRia.Services;

// Диагностика причин типовых проблем: чистые функции + сборщики отчётов.
public static class ProblemDiagnosticContext
{
    /// <summary>
    /// Exact, case-sensitive category names; AppliesTo is a plain membership test.
    /// </summary>
    static readonly HashSet<string> Categories = new(StringComparer.Ordinal)
    {
        "api_error", "main_data_failed", "modal_error",
        "vpn_connect_failed", "vpn_disconnect_failed", "vpn_health_failed",
        "mem_high", "memory_growth", "webview_orphan", "memory_process_tree_cycle",
        "drweb_modal_shown", "drweb_modal_outcome", "drweb_warning_state",
        "webview_load_failed"
    };

    public static bool AppliesTo(string category) => Categories.Contains(category);

    // Обновляет момент подавления предупреждения (UTC).
    public static DateTime? SuppressedAtAfterChange(bool wasSuppressed, bool suppressed, DateTime? previousUtc, DateTime nowUtc)
    {
        // Only a change from not suppressed to suppressed stamps nowUtc; every other case keeps
        // previousUtc. Examples: (false, true, null, T) gives T; (true, true, T0, T) gives T0;
        // (true, false, T0, T) also gives T0, so lifting the suppression does not clear the time.
        return suppressed && !wasSuppressed ? nowUtc : previousUtc;
    }

    // Хост исходящего API-запроса (не PII).
    public static void AttachApiHost(Exception error, string? url)
    {
        try
        {
            // Only absolute URIs with a non-empty host are stored, so relative, null or malformed
            // strings leave Data unchanged. Any exception is swallowed so that tagging cannot
            // disturb the error path.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
                error.Data["talriria_api_host"] = uri.Host;
        }
        catch { }
    }

    // Фаза исходящего запроса.
    public static void AttachApiPhase(Exception error, string phase)
    {
        // The phase is stored as given; ApiErrorTags later keeps only two accepted values.
        try { error.Data["talriria_api_phase"] = phase; }
        catch { }
    }

    // Теги наблюдаемости глобальной ошибки API. apiStatusCode — код статуса из тела ответа API;
    // если он не задан или вне 100..599, берётся статус из HttpRequestException.
    // reason = тип исключения.
    public static Dictionary<string, string> ApiErrorTags(Exception exception, int? apiStatusCode = null)
    {
        // For each exception type, only the first instance found while walking from the outer
        // exception inward is kept.
        HttpRequestException? httpEx = null;
        SocketException? socketEx = null;
        AuthenticationException? authEx = null;
        Win32Exception? win32Ex = null;
        var chain = new List<string>(8);
        string? apiHost = null;
        string? apiPhase = null;
        var timedOut = false;

        // TaskCanceledException derives from OperationCanceledException, so either one anywhere in
        // the chain sets timedOut. SocketException derives from Win32Exception, so it is excluded
        // to keep win32Ex for other native errors. At most 8 type names are recorded.
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is HttpRequestException http && httpEx == null) httpEx = http;
            if (current is SocketException socket && socketEx == null) socketEx = socket;
            if (current is OperationCanceledException) timedOut = true;
            if (current is AuthenticationException tls && authEx == null) authEx = tls;
            if (current is Win32Exception win32 && current is not SocketException && win32Ex == null) win32Ex = win32;
            if (chain.Count < 8) chain.Add(current.GetType().Name);
            try
            {
                // The first valid value found in the chain wins. A host must be at most 253
                // characters and recognised by Uri.CheckHostName, and a phase must be one of the
                // two listed values. Failures while reading Data are ignored.
                if (apiHost == null && current.Data["talriria_api_host"] is string host
                    && host.Length <= 253 && Uri.CheckHostName(host) != UriHostNameType.Unknown) apiHost = host;
                if (apiPhase == null && current.Data["talriria_api_phase"] is string phase
                    && phase is "connect_headers" or "response_body") apiPhase = phase;
            }
            catch { }
        }

        // An API code outside 100..599, such as 1001, falls back to the HttpRequestException
        // status, or null if there is none. api_err then checks in order: a status gives
        // "http_404"; otherwise a cancellation gives "timeout"; otherwise 1001 gives
        // "response_parse"; otherwise it uses the HttpRequestError name or the exception type. A
        // 1001 response whose HttpRequestException carries a status therefore reports
        // http_<status>.
        var status = apiStatusCode is >= 100 and <= 599 ? apiStatusCode : httpEx?.StatusCode is { } code ? (int)code : null;
        var chainText = string.Join(">", chain);
        // The chain text is joined with ">" and cut to 200 characters. The HRESULT is formatted as
        // eight uppercase hex digits.
        var tags = new Dictionary<string, string>
        {
            ["reason"] = exception.GetType().Name,
            ["api_err"] = status is { } sc ? $"http_{sc}"
                : timedOut ? "timeout"
                : apiStatusCode == 1001 ? "response_parse"
                : httpEx?.HttpRequestError.ToString() ?? exception.GetType().Name,
            ["sock_err"] = socketEx?.SocketErrorCode.ToString() ?? "none",
            ["http_status"] = status?.ToString(CultureInfo.InvariantCulture) ?? "none",
            ["error_chain"] = chainText.Length <= 200 ? chainText : chainText[..200],
            ["error_hresult"] = $"0x{exception.HResult:X8}"
        };
        if (apiHost != null) tags["api_host"] = apiHost;
        if (apiPhase != null) tags["api_phase"] = apiPhase;

        // Классификация TLS-ошибки.
        if (authEx != null || httpEx?.HttpRequestError == HttpRequestError.SecureConnectionError)
        {
            // The TLS block runs when an AuthenticationException is in the chain or the HTTP error
            // is SecureConnectionError. The native code is cast to uint so it prints as eight hex
            // digits and compares with the unsigned constants in TlsReason.
            var native = win32Ex is null ? (uint?)null : (uint)win32Ex.NativeErrorCode;
            tags["tls_reason"] = TlsReason(authEx?.Message, native);
            if (authEx != null) tags["tls_hresult"] = $"0x{authEx.HResult:X8}";
            if (native is { } nativeCode) tags["tls_native_error"] = $"0x{nativeCode:X8}";
        }

        return tags;
    }

    // Известные TLS-причины по нативному коду schannel.
    static string TlsReason(string? message, uint? code)
    {
        // The native-code table is tried first. Only an unrecognised or missing code falls back to
        // searching the message, case-insensitively, and the first entry in list order that
        // matches wins. For example, no code and a message containing "PartialChain" gives
        // "partial_chain".
        var reason = code switch
        {
            0x80090325 => "untrusted_root",
            0x80090326 => "protocol_or_peer_alert",
            0x80090328 => "certificate_expired",
            0x80090322 => "name_mismatch",
            0x80090331 => "algorithm_mismatch",
            _ => "unknown"
        };
        // Если код не распознан — ищем причину в тексте сообщения
        if (reason == "unknown" && message != null)
        {
            foreach (var (tag, value) in new[]
            {
                ("UntrustedRoot", "untrusted_root"),
                ("PartialChain", "partial_chain"),
                ("RemoteCertificateNameMismatch", "name_mismatch"),
                ("NotTimeValid", "certificate_time_invalid"),
                ("Revoked", "certificate_revoked"),
                ("unexpected EOF", "unexpected_eof")
            })
            {
                if (message.Contains(tag, StringComparison.OrdinalIgnoreCase)) return value;
            }
        }
        return reason;
    }

    // Теги наблюдаемости внешнего защитного ПО.
    public static Dictionary<string, string> SecurityTags(
        string avNames, string avStatus, bool drwebSuppressed, DateTime? suppressedAtUtc)
    {
        // Presence is "1" when either spelling of the vendor name appears. It is "0" only when the
        // antivirus query reported exactly "ok"; otherwise it is "unknown", since a failed query
        // cannot prove absence. An Unspecified timestamp is taken as already UTC, other kinds are
        // converted, and the result is written in round-trip "O" format.
        var drwebPresent = avNames.Contains("Dr.Web", StringComparison.OrdinalIgnoreCase)
            || avNames.Contains("DrWeb", StringComparison.OrdinalIgnoreCase);
        return new Dictionary<string, string>
        {
            ["problem_diag_version"] = "1",
            ["av"] = avNames,
            ["av_query"] = avStatus,
            ["drweb_present"] = drwebPresent ? "1" : avStatus == "ok" ? "0" : "unknown",
            ["drweb_suppressed"] = drwebSuppressed ? "1" : "0",
            ["drweb_suppressed_at_utc"] = suppressedAtUtc is { } at
                ? (at.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : at.ToUniversalTime()).ToString("O", CultureInfo.InvariantCulture)
                : "unknown"
        };
    }
}

// Снимок не чаще раза в 5 минут на одно соединение; сбрасывается при смене соединения.
public sealed class ProblemSnapshotGate
{
    /// <summary>
    /// Guards _connection and _lastMs, so concurrent TryAcquire calls see a consistent pair.
    /// </summary>
    readonly object _gate = new();
    long? _connection;
    long _lastMs;

    /// <summary>
    /// Returns true and records the call when the connection differs, including the first call
    /// (when _connection is null), when at least 300000 ms (5 minutes) have passed, or when the
    /// clock went backwards. Example on connection 1: t=0 gives true, t=100000 gives false,
    /// t=300000 gives true; connection 2 at t=300001 also gives true. The unchecked subtraction
    /// wraps instead of throwing.
    /// </summary>
    public bool TryAcquire(long connection, long monotonicMs)
    {
        lock (_gate)
        {
            if (_connection == connection && unchecked(monotonicMs - _lastMs) is >= 0 and < 300_000) return false;
            _connection = connection;
            _lastMs = monotonicMs;
            return true;
        }
    }
}

// BFS от root; children — родитель → дети; repeated после visited
public static class ProcessTreeWalker
{
    /// <summary>
    /// Lazy breadth-first iterator: work happens only as the caller enumerates. The root is never
    /// yielded and each descendant is yielded at most once. A child already seen, including the
    /// root itself, goes to onRepeatedPid and is not expanded, which stops cycles. Example:
    /// children {1:[2,3], 2:[1]} from root 1 yields 2 and 3 and calls the callback with 1.
    /// </summary>
    public static IEnumerable<uint> EnumerateDescendants(
        uint root,
        IReadOnlyDictionary<uint, List<uint>> children,
        Action<uint>? onRepeatedPid = null)
    {
        var visited = new HashSet<uint> { root };
        var queue = new Queue<uint>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var pid = queue.Dequeue();
            if (!children.TryGetValue(pid, out var kids)) continue;
            foreach (var kid in kids)
            {
                if (!visited.Add(kid))
                {
                    onRepeatedPid?.Invoke(kid);
                    continue;
                }
                queue.Enqueue(kid);
                yield return kid;
            }
        }
    }
}

// Иконки по URL с кэшем на диске и в памяти
public static class RemoteIconCache
{
    /// <summary>
    /// Memory entries are keyed by the exact URL string and are never evicted. All callers share
    /// one HttpClient with a 15-second timeout.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Avalonia.Media.Imaging.Bitmap> _memory = new();
    static readonly string _cacheDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalriRia", "icons_cache");
    static readonly System.Net.Http.HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<Avalonia.Media.Imaging.Bitmap?> GetAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Lookup order is memory first, then the disk file, then the network.
        if (_memory.TryGetValue(url, out var bmp)) return bmp;

        try
        {
            var path = CachePathFor(url);
            if (System.IO.File.Exists(path))
            {
                var fromDisk = await LoadBitmapAsync(path).ConfigureAwait(false);
                // A disk file that fails to decode is ignored, and the icon is downloaded again,
                // replacing that file.
                if (fromDisk != null) { _memory[url] = fromDisk; return fromDisk; }
            }

            var bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false);
            if (bytes == null || bytes.Length == 0) return null;

            System.IO.Directory.CreateDirectory(_cacheDir);
            // The bytes are written to a .tmp file and then moved over the cache path, so that
            // path is only replaced by a fully written file.
            var tmp = path + ".tmp";
            await System.IO.File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
            System.IO.File.Move(tmp, path, overwrite: true);

            // The image is decoded from the downloaded bytes in memory. Any exception from the
            // download, file writes or decoding ends in the catch and returns null.
            using var ms = new System.IO.MemoryStream(bytes);
            var b = new Avalonia.Media.Imaging.Bitmap(ms);
            _memory[url] = b;
            return b;
        }
        catch { return null; }
    }

    // Загружает иконку и передаёт её в UI-потоке
    public static async Task LoadIntoAsync(string url, Action<Avalonia.Media.Imaging.Bitmap> assign)
    {
        // GetAsync resumes off the UI thread because of ConfigureAwait(false), so the assignment
        // is sent back through the dispatcher. A null result skips assign entirely.
        var bitmap = await GetAsync(url).ConfigureAwait(false);
        if (bitmap == null) return;
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => assign(bitmap));
    }

    static async Task<Avalonia.Media.Imaging.Bitmap?> LoadBitmapAsync(string path)
    {
        try
        {
            // Reads the whole file into memory before decoding; any read or decode failure returns
            // null.
            using var ms = new System.IO.MemoryStream(await System.IO.File.ReadAllBytesAsync(path).ConfigureAwait(false));
            return new Avalonia.Media.Imaging.Bitmap(ms);
        }
        catch { return null; }
    }

    static string CachePathFor(string url)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The file name is the 64-character uppercase hex SHA-256 of the URL's UTF-8 bytes, with
        // no extension, so a given URL always maps to the same file.
        var hash = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(url)));
        return System.IO.Path.Combine(_cacheDir, hash);
    }
}
