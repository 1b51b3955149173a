/*
 * Downloads an MSI update over HTTPS into a per-user cache folder, resuming a partial file with a
 * Range request, then checks it before it may be run. The checks are: an Authenticode check
 * through wintrust.dll, the signer certificate hash against CodeSigningTrust, size and SHA-256
 * from version.json, and a target version that must be newer than the running one. That version
 * comes from the MSI Property table, file names or version.json. DownloadAndVerifyAsync is the
 * entry point: it holds a one-slot semaphore so runs never overlap and calls the core routine,
 * retrying once without the cache when a reused cached file fails a later check. Every failed
 * check after the download deletes the file and returns a DownloadResult with an UpdateError code.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TalriRia.Services.Security;

namespace TalriRia.Services.Update;

public sealed class MsiUpdaterService
{
    /// <summary>
    /// Takes the first run of three or four dot-separated digit groups, so "setup-2.10.3.msi"
    /// yields 2.10.3 while "v1.2.msi" has only two groups and yields no match.
    /// </summary>
    private static readonly Regex VersionFromFilenameRx = new(@"(\d+\.\d+\.\d+(?:\.\d+)?)", RegexOptions.Compiled);
    // Watchdog между чанками (не overall): ловит мёртвый TCP/сервер,
    // но не рвёт нормальную докачку.
    private static readonly TimeSpan ReadIdleTimeout = TimeSpan.FromSeconds(60);
    private readonly HttpClient _http;
    // Истинно, когда текущий прогон переиспользовал уже скачанный файл из кэша.
    private bool _lastRunReusedCache;

    /// <summary>
    /// Failure codes carried in DownloadResult.Error; None is used only for success, and the outer
    /// method retries only on VersionParseFailed, DowngradeBlocked and IntegrityFailed.
    /// </summary>
    public enum UpdateError
    {
        None,
        DownloadFailed,
        VerificationFailed,
        WrongSigner,
        VersionParseFailed,
        DowngradeBlocked,
        IntegrityFailed,
        Cancelled,
        Unknown
    }

    /// <summary>
    /// Without a supplied client, builds one with a 20-second connect timeout, followed redirects
    /// and no overall request timeout, so a long download is never cut off as a whole; stalls are
    /// caught by the per-read watchdog in DownloadAsync instead. A supplied client is used as it
    /// is.
    /// </summary>
    public MsiUpdaterService(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(20),
            AllowAutoRedirect = true
        })
        { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <param name="expectedSha256">Hex SHA256 из version.json (msi_sha256). Проверяется до запуска установщика.</param>
    /// <param name="expectedSize">Размер из version.json (msi_size) — быстрая сверка до хэша.</param>
    /// <param name="expectedTargetVersion">Версия, объявленная в version.json; последний запасной источник
    /// версии и обязательное совпадение с версией в файле.</param>
    public async Task<DownloadResult> DownloadAndVerifyAsync(
        string msiUrl,
        Version currentVersion,
        IProgress<(double Percent, long BytesDone, long BytesTotal)>? progress = null,
        CancellationToken ct = default,
        string? expectedSha256 = null,
        long? expectedSize = null,
        string? expectedTargetVersion = null)
    {
        // Одновременные запуски не допускаются: второй вызов сразу получает отказ.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            return Fail(UpdateError.DownloadFailed, "another update operation is already in progress");
        try
        {
            // Cleared before each run because the core routine sets it only when it takes the
            // cache path.
            _lastRunReusedCache = false;
            var r = await DownloadAndVerifyCoreAsync(msiUrl, currentVersion, progress, ct,
                expectedSha256, expectedSize, expectedTargetVersion, allowReuse: true).ConfigureAwait(false);
            // Если переиспользованный кэш не прошёл проверку — повторяем один раз с полной загрузкой.
            if (!r.Success && _lastRunReusedCache
                && r.Error is UpdateError.VersionParseFailed or UpdateError.DowngradeBlocked
                    or UpdateError.IntegrityFailed)
            {
                // The second pass runs with allowReuse false, which deletes any existing file and
                // forces a full fresh download, so a stale cached file cannot make the update fail
                // on its own. Cancellation, download and signature failures are returned without a
                // retry.
                _lastRunReusedCache = false;
                r = await DownloadAndVerifyCoreAsync(msiUrl, currentVersion, progress, ct,
                    expectedSha256, expectedSize, expectedTargetVersion, allowReuse: false).ConfigureAwait(false);
            }
            return r;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs the steps in a fixed order: validate the URL, build the cache path, reuse or download,
    /// then signature, then size and hash, then version. Each check after the download deletes the
    /// file on failure, so a file that failed any check is not left for later reuse.
    /// </summary>
    private async Task<DownloadResult> DownloadAndVerifyCoreAsync(
        string msiUrl,
        Version currentVersion,
        IProgress<(double Percent, long BytesDone, long BytesTotal)>? progress,
        CancellationToken ct,
        string? expectedSha256,
        long? expectedSize,
        string? expectedTargetVersion,
        bool allowReuse)
    {
        if (string.IsNullOrWhiteSpace(msiUrl))
            return Fail(UpdateError.DownloadFailed, "msi_url is empty");
        // Plain HTTP is accepted only for URIs that VpnApi.DynamicDomainManager.IsLocalStandInHttp
        // approves; any other non-HTTPS or relative URL fails before anything touches the disk.
        if (!Uri.TryCreate(msiUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && !VpnApi.DynamicDomainManager.IsLocalStandInHttp(uri)))
            return Fail(UpdateError.DownloadFailed, "msi_url must be HTTPS absolute URL");

        // Resolves to the LocalApplicationData folder plus TalriRia\Updates; the Create option and
        // CreateDirectory make sure both exist before any file is written.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "TalriRia",
            "Updates");
        Directory.CreateDirectory(dir);
        // Ключ кэша — хэш URL плюс целевая версия из version.json, чтобы разные сборки
        // с одинаковым именем файла не попадали в один и тот же кэш-файл.
        var urlHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(msiUrl.Trim()))).Substring(0, 12).ToLowerInvariant();
        // The trimmed target version becomes part of the name after invalid file-name characters
        // are replaced with '_', e.g. target "2.3.0" gives "update-2.3.0-" followed by the
        // 12-character lowercase URL hash and ".msi".
        var tv = SanitizeFilename((expectedTargetVersion ?? "").Trim());
        var filename = tv.Length > 0 ? $"update-{tv}-{urlHash}.msi" : $"update-{urlHash}.msi";
        var localPath = Path.Combine(dir, filename);
        // Удаляем старые .msi (кроме целевого) — экономим диск и не даём прошлой версии путать сравнение.
        CleanupOldMsi(dir, localPath);

        string? suggestedName = null;
        Uri? finalUri = null;

        // Reuse кэша: если файл с нужным filename уже лежит на диске, его размер совпадает
        // с объявленным в version.json и подпись валидна — пропускаем загрузку целиком
        // и идём к проверкам.
        var reuseExisting = false;
        // When version.json gives no positive size, the length test is skipped and only a valid
        // signature decides reuse; an exception from the signature check counts as "do not reuse".
        if (allowReuse && File.Exists(localPath) &&
            (expectedSize is not > 0 || new FileInfo(localPath).Length == expectedSize.Value))
        {
            try { reuseExisting = WinVerifyTrustValid(localPath); }
            catch { reuseExisting = false; }
        }
        // Recorded on the instance so the outer method can tell whether a failure came from a
        // cached file and is worth one fresh attempt.
        _lastRunReusedCache = reuseExisting;
        if (reuseExisting)
        {
            // На 100% выходим, чтобы UI не показывал "0%" — файл уже готов.
            var cachedSize = new FileInfo(localPath).Length;
            // Reported as fraction 1.0 with done and total both equal to the cached length.
            progress?.Report((1.0, cachedSize, cachedSize));
        }
        else
        {
            // Существующий файл удаляем, если докачка не нужна: без reuse — всегда,
            // иначе — когда он уже не меньше объявленного размера.
            if (File.Exists(localPath))
            {
                var cached = new FileInfo(localPath).Length;
                // A file is kept only when reuse is allowed and it is still shorter than the
                // declared size or no size is known; DownloadAsync then resumes from its length.
                // Example: declared 10,000,000 bytes and 4,000,000 on disk, so the file stays and
                // the request asks for bytes from 4,000,000 on.
                if (!allowReuse || (expectedSize is > 0 &&
                    cached >= expectedSize.Value))
                    TryDelete(localPath);
            }

            try
            {
                (suggestedName, finalUri) = await DownloadAsync(uri, localPath, progress, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Mapped to Cancelled only when the caller's token fired. A watchdog timeout also
                // throws OperationCanceledException but falls to the next catch and is classified
                // as "net:timeout". In both cases the partial file stays on disk for a later
                // resume.
                return Fail(UpdateError.Cancelled, "Download cancelled by user");
            }
            catch (Exception ex)
            {
                // The detail string looks like "net:dns: <message>" or "http:404: HTTP 404 Not
                // Found".
                return Fail(UpdateError.DownloadFailed, ClassifyDownloadError(ex) + ": " + ex.Message);
            }
        }

        // 2) Verify Authenticode BEFORE exec.
        try
        {
            // Проверка отзыва сертификата не выполняется (fdwRevocationChecks = WTD_REVOKE_NONE).
            if (!WinVerifyTrustValid(localPath))
            {
                TryDelete(localPath);
                return Fail(UpdateError.VerificationFailed, "WinVerifyTrust failed — MSI is unsigned or tampered");
            }
            // Hash of the signer certificate taken from the file's Authenticode signature; it is
            // null when the certificate cannot be read.
            var thumb = GetSignerCertSha256(localPath);
            // Подписант должен быть из доверенного списка CodeSigningTrust.
            if (!CodeSigningTrust.IsTrustedSigner(thumb))
            {
                TryDelete(localPath);
                return Fail(UpdateError.WrongSigner, "MSI signed by unexpected certificate");
            }
        }
        catch (Exception ex)
        {
            TryDelete(localPath);
            return Fail(UpdateError.VerificationFailed, ex.Message);
        }

        // 2a) Integrity: size + SHA256 из version.json ДО запуска msiexec.
        try
        {
            // The size comparison runs before the hash because it is cheap; with no positive
            // declared size it is skipped.
            var actualSize = new FileInfo(localPath).Length;
            if (expectedSize is > 0 && actualSize != expectedSize.Value)
            {
                TryDelete(localPath);
                return Fail(UpdateError.IntegrityFailed,
                    $"size mismatch: expected {expectedSize.Value}, got {actualSize}");
            }
            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                // Only a 64-character hex string is compared; anything else yields null and the
                // SHA-256 comparison is skipped.
                var expected = HexToBytes(expectedSha256);
                // Неразборчивый хэш не считается несовпадением.
                if (expected != null && expected.Length == 32 &&
                    !ConstantTimeEquals(ComputeSha256(localPath), expected))
                {
                    TryDelete(localPath);
                    return Fail(UpdateError.IntegrityFailed, "msi_sha256 mismatch");
                }
            }
        }
        catch (Exception ex)
        {
            TryDelete(localPath);
            return Fail(UpdateError.IntegrityFailed, ex.Message);
        }

        // 3) TargetVersion: ProductVersion из таблицы Property MSI, затем имена файлов,
        // затем expectedTargetVersion из version.json.
        var version = ReadProductVersionFromMsi(localPath)
            ?? ExtractVersionFromFilename(suggestedName)
            ?? ExtractVersionFromFilename(Path.GetFileName(finalUri?.LocalPath ?? string.Empty))
            ?? ExtractVersionFromFilename(filename)
            ?? (Version.TryParse(expectedTargetVersion ?? string.Empty, out var evTv) ? evTv : null);
        // Reached only when the Property table, the Content-Disposition name, the final URL's file
        // name, the cache file name and the declared target version all fail to parse.
        if (version is null)
        {
            TryDelete(localPath);
            return Fail(UpdateError.VersionParseFailed,
                $"Cannot determine MSI version (property table + filenames) from '{suggestedName ?? filename}'");
        }
        if (NormalizeVersion(version) <= NormalizeVersion(currentVersion))
        {
            TryDelete(localPath);
            return Fail(UpdateError.DowngradeBlocked,
                $"Target {version} is not newer than current {currentVersion}");
        }
        // Applies only when the declared version parses. Example: version.json says 2.2.0 but the
        // MSI ProductVersion is 2.2.1, so the update fails with IntegrityFailed; for a cached file
        // that triggers the single fresh retry.
        if (!string.IsNullOrWhiteSpace(expectedTargetVersion) &&
            Version.TryParse(expectedTargetVersion, out var dl) &&
            NormalizeVersion(dl) != NormalizeVersion(version))
        {
            // Объявленная в version.json версия должна совпадать с версией в файле.
            TryDelete(localPath);
            return Fail(UpdateError.IntegrityFailed,
                $"target_version mismatch: declared {dl}, file {version}");
        }

        // ReusedCache tells the caller whether the file came from the cache or from this run's
        // download.
        return new DownloadResult(true, localPath, version, UpdateError.None, null, reuseExisting);
    }

    /// <summary>
    /// Hashes the whole file as a stream, so memory use does not grow with the MSI size.
    /// </summary>
    private static byte[] ComputeSha256(string path)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var fs = File.OpenRead(path);
        return sha.ComputeHash(fs);
    }

    /// <summary>
    /// Each pair of characters becomes one byte, so "ab01…" gives 0xAB, 0x01, …; a wrong length or
    /// any non-hex pair returns null.
    /// </summary>
    private static byte[]? HexToBytes(string hex)
    {
        hex = hex.Trim();
        if (hex.Length != 64) return null;
        var bytes = new byte[32];
        for (var i = 0; i < 32; i++)
        {
            if (!byte.TryParse(hex.AsSpan(i * 2, 2),
                    System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                return null;
        }
        return bytes;
    }

    // Normalization: '1.2.3' and '1.2.3.0' are the same version for us.
    private static Version NormalizeVersion(Version v) =>
        new(v.Major, v.Minor, v.Build < 0 ? 0 : v.Build, v.Revision < 0 ? 0 : v.Revision);

    /// <summary>
    /// Returns the Content-Disposition file name and the final request URI after redirects; both
    /// are later tried as version sources. HTTP and stream errors propagate to the caller as
    /// exceptions.
    /// </summary>
    private async Task<(string? Suggested, Uri? Final)> DownloadAsync(
        Uri uri,
        string localPath,
        IProgress<(double Percent, long BytesDone, long BytesTotal)>? progress,
        CancellationToken ct)
    {
        // A non-empty existing file turns the request into a resume with an open-ended Range
        // starting at its length.
        var existing = File.Exists(localPath) ? new FileInfo(localPath).Length : 0L;
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        if (existing > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);

        // Watchdog: таймер перезапускается перед каждым ожиданием сети.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // CancelAfter restarts the timer on each call, so the linked token fires only after 60
        // seconds with no progress or when the caller cancels.
        linked.CancelAfter(ReadIdleTimeout);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead,
                linked.Token).ConfigureAwait(false);
        // Ошибочный статус — HttpRequestException, классифицируется как сбой загрузки.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
        // If the server ignores Range and answers 200, resumed is false and the file is recreated
        // from byte zero below.
        var resumed = resp.StatusCode == HttpStatusCode.PartialContent;

        // Имя файла из Content-Disposition — один из источников версии.
        Uri? finalUri = resp.RequestMessage?.RequestUri;
        string? suggestedName = null;
        try
        {
            var cd = resp.Content.Headers.ContentDisposition;
            suggestedName = cd?.FileNameStar ?? cd?.FileName;
            suggestedName = suggestedName?.Trim('"');
        }
        catch { }
        // For a resume, Content-Length covers only the remainder. Example: 4 MB on disk plus a 206
        // with 6 MB gives a total of 10 MB, and progress starts at 0.4. A missing Content-Length
        // counts as zero.
        var total = resp.Content.Headers.ContentLength.GetValueOrDefault() + (resumed ? existing : 0);

        var totalDone = resumed ? existing : 0L;
        // Append keeps the earlier bytes only for a 206 reply; Create truncates the file for a
        // full 200 body.
        var fileMode = resumed ? FileMode.Append : FileMode.Create;
        await using (var fs = new FileStream(localPath, fileMode, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            linked.CancelAfter(ReadIdleTimeout);
            await using var sourceStream = await resp.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            var buffer = new byte[81920];
            while (true)
            {
                linked.CancelAfter(ReadIdleTimeout); // watchdog между чанками, не overall
                var read = await sourceStream.ReadAsync(buffer.AsMemory(), linked.Token).ConfigureAwait(false);
                // A zero-byte read marks the end of the body; the file is closed by the await
                // using block before returning.
                if (read <= 0) break;
                await fs.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                totalDone += read;
                // With an unknown total, the percent stays 0.0 while the byte count still
                // advances.
                progress?.Report((total > 0 ? (double)totalDone / total : 0.0, totalDone, total));
            }
        }

        return (suggestedName, finalUri);
    }

    /// <summary>
    /// Removes every other .msi in the folder; the name comparison ignores case to match Windows
    /// paths, and enumeration errors are swallowed so cleanup never stops an update.
    /// </summary>
    private static void CleanupOldMsi(string dir, string keepPath)
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*.msi"))
            {
                if (!string.Equals(f, keepPath, StringComparison.OrdinalIgnoreCase))
                    TryDelete(f);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Best effort: a locked or missing file is silently left alone.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Returns "TalriRia-Setup.msi" for blank input; otherwise each character invalid in a Windows
    /// file name becomes '_'.
    /// </summary>
    private static string SanitizeFilename(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "TalriRia-Setup.msi";
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    /// <summary>
    /// Returns null for an empty name, no regex match, or a match that Version cannot parse.
    /// </summary>
    private static System.Version? ExtractVersionFromFilename(string? filename)
    {
        if (string.IsNullOrEmpty(filename)) return null;
        var m = VersionFromFilenameRx.Match(filename);
        if (!m.Success) return null;
        return System.Version.TryParse(m.Groups[1].Value, out var v) ? v : null;
    }

    /// <summary>
    /// XORs every byte pair and ORs the results without stopping early, so the loop always runs
    /// over the full length of equal-length arrays.
    /// </summary>
    private static bool ConstantTimeEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    /// <summary>
    /// The certificate is read from the file's embedded signature; any failure, including an
    /// unsigned file, yields null.
    /// </summary>
    private static byte[]? GetSignerCertSha256(string path)
    {
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return cert.GetCertHash(HashAlgorithmName.SHA256);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Failure results never carry a path, a version or the cache flag.
    /// </summary>
    private static DownloadResult Fail(UpdateError err, string detail)
        => new(false, null, null, err, detail, false);

    /// <summary>
    /// Классификация сбоя загрузки для текста ошибки (сеть, TLS, таймаут, диск, HTTP-статус).
    /// </summary>
    private static string ClassifyDownloadError(Exception ex)
    {
        // Причина ищется по всей цепочке InnerException.
        for (var e = ex; e != null; e = e.InnerException)
        {
            // Socket codes are grouped: DNS lookup failures map to dns, timeouts to timeout,
            // unreachable or refused hosts to unreach, and anything else to transport.
            if (e is SocketException se)
                return se.SocketErrorCode switch
                {
                    SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "net:dns",
                    SocketError.TimedOut => "net:timeout",
                    SocketError.NetworkDown or SocketError.NetworkUnreachable
                        or SocketError.ConnectionRefused or SocketError.HostUnreachable => "net:unreach",
                    _ => "net:transport"
                };
            if (e is System.Security.Authentication.AuthenticationException)
                return "net:tls";
            // The watchdog's cancellation arrives here as TaskCanceledException, so a stalled read
            // reports "net:timeout".
            if (e is TaskCanceledException or OperationCanceledException or TimeoutException)
                return "net:timeout";
            if (e is IOException ie && (ie.HResult == unchecked((int)0x80070070) || ie.HResult == unchecked((int)0x80070027)))
                return "disk:full"; // ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL
            if (e is HttpRequestException hre)
            {
                // Relies on the message format thrown by DownloadAsync: "HTTP 404 Not Found" gives
                // characters 5 to 7, so the result is "http:404".
                if (hre.Message.StartsWith("HTTP ", StringComparison.Ordinal))
                    return "http:" + hre.Message[5..Math.Min(8, hre.Message.Length)];
                if (hre.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
                    hre.Message.Contains("decrypt", StringComparison.OrdinalIgnoreCase))
                    return "net:tls";
            }
        }
        // Reached when nothing in the chain matched.
        return ex is HttpRequestException or IOException ? "net:transport" : "other";
    }

    /// <summary>
    /// Returns true only when WinVerifyTrust returns 0 for the file. The path string and both
    /// structures live in unmanaged memory that is freed in finally even if a call throws.
    /// </summary>
    private static bool WinVerifyTrustValid(string path)
    {
        // Проверка Authenticode через P/Invoke в wintrust.dll.
        IntPtr pFileStr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(path);
        IntPtr pInfoData = IntPtr.Zero;
        IntPtr pTrustData = IntPtr.Zero;
        try
        {
            WINTRUST_FILE_INFO fileInfo = new() { cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = pFileStr };
            pInfoData = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<WINTRUST_FILE_INFO>());
            System.Runtime.InteropServices.Marshal.StructureToPtr(fileInfo, pInfoData, false);
            WINTRUST_DATA trustData = new()
            {
                cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = 0,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pInfoData,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_SAFER_FLAG
            };
            pTrustData = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<WINTRUST_DATA>());
            System.Runtime.InteropServices.Marshal.StructureToPtr(trustData, pTrustData, false);
            // Called with no window handle and the UI set to none, so no dialog is shown during
            // the check.
            int result = WinVerifyTrust(IntPtr.Zero, ref _actionGenericVerifyV2, pTrustData);
            // Close the trust state data.
            trustData = System.Runtime.InteropServices.Marshal.PtrToStructure<WINTRUST_DATA>(pTrustData);
            // The verify call fills hWVTStateData, so the structure is read back first; the second
            // call with the CLOSE action then releases that state. Its own result is ignored
            // because only the verify result counts.
            trustData.dwStateAction = WTD_STATEACTION_CLOSE;
            System.Runtime.InteropServices.Marshal.StructureToPtr(trustData, pTrustData, false);
            WinVerifyTrust(IntPtr.Zero, ref _actionGenericVerifyV2, pTrustData);
            return result == 0;
        }
        finally
        {
            // The unmanaged blocks are freed in reverse order of allocation; pFileStr is always
            // allocated, so it is freed without a check.
            if (pTrustData != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(pTrustData);
            if (pInfoData != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(pInfoData);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pFileStr);
        }
    }

    #region MSI property table (native)

    /// <summary>
    /// Declarations for the msi.dll calls used by ReadProductVersionFromMsi; each returns 0 on
    /// success.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiOpenDatabaseW(string szDatabasePath, IntPtr szPersist, out IntPtr phDatabase);

    [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiDatabaseOpenViewW(IntPtr hDatabase, string szQuery, out IntPtr phView);

    [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiViewExecute", ExactSpelling = true)]
    private static extern uint MsiViewExecute(IntPtr hView, IntPtr hRecord);

    [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiViewFetch", ExactSpelling = true)]
    private static extern uint MsiViewFetch(IntPtr hView, out IntPtr phRecord);

    [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiRecordGetStringW(IntPtr hRecord, uint iField, System.Text.StringBuilder szValueBuf, ref uint pcchValueBuf);

    [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiCloseHandle", ExactSpelling = true)]
    private static extern uint MsiCloseHandle(IntPtr hAny);

    /// <summary>ProductVersion из таблицы Property MSI (не зависит от имени файла).</summary>
    private static Version? ReadProductVersionFromMsi(string msiPath)
    {
        IntPtr hDb = IntPtr.Zero, hView = IntPtr.Zero, hRec = IntPtr.Zero;
        try
        {
            // Any nonzero status ends the lookup with null, which makes the caller fall back to
            // the file names.
            if (MsiOpenDatabaseW(msiPath, IntPtr.Zero, out hDb) != 0) return null;
            if (MsiDatabaseOpenViewW(hDb, "SELECT `Value` FROM `Property` WHERE `Property`='ProductVersion'", out hView) != 0) return null;
            if (MsiViewExecute(hView, IntPtr.Zero) != 0) return null;
            if (MsiViewFetch(hView, out hRec) != 0) return null;
            // The buffer holds 64 characters; a longer ProductVersion makes MsiRecordGetStringW
            // return an error, and the result is then null.
            uint size = 64; var sb = new System.Text.StringBuilder(64 + 1);
            if (MsiRecordGetStringW(hRec, 1, sb, ref size) != 0) return null;
            return Version.TryParse(sb.ToString(), out var v) ? v : null;
        }
        catch { return null; }
        finally
        {
            // Handles are closed in reverse order of opening, and only those that were actually
            // obtained.
            if (hRec != IntPtr.Zero) MsiCloseHandle(hRec);
            if (hView != IntPtr.Zero) MsiCloseHandle(hView);
            if (hDb != IntPtr.Zero) MsiCloseHandle(hDb);
        }
    }

    /// <summary>
    /// Field order and sizes must match the native WINTRUST_FILE_INFO; only the path pointer and
    /// cbStruct are set, so the file is opened by path.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Must match the native WINTRUST_DATA layout field for field, because cbStruct is computed
    /// from this struct's marshalled size and the native code reads it by offset.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Values written into WINTRUST_DATA by WinVerifyTrustValid.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_SAFER_FLAG = 0x100;

    /// <summary>
    /// Kept as a mutable static because it is passed by ref to WinVerifyTrust, and a readonly field
    /// cannot be passed that way; the same value is used for both the verify and close calls.
    /// </summary>
    private static Guid _actionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [System.Runtime.InteropServices.DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    #endregion

    // Одна операция обновления одновременно: второй вызов не ждёт, а сразу получает отказ (WaitAsync(0) → Fail).
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// On success LocalPath and TargetVersion are set and Error is None; on failure both are null
    /// and ErrorDetail holds the reason text.
    /// </summary>
    public sealed record DownloadResult(
        bool Success,
        string? LocalPath,
        Version? TargetVersion,
        UpdateError Error,
        string? ErrorDetail,
        bool ReusedCache = false);
}
