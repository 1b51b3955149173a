using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Security;

namespace TalriRia.Services;

/// <summary>
/// Реальный HTTP-зонд: GET-запрос к сервису без редиректов и куков, с запретом кэширования
/// (Cache-Control: no-cache, no-store) и закрытием соединения (Connection: close).
/// Ответ с любым кодом означает, что сервис доступен. При ошибке вердикт выносит
/// ServiceCheckRule с учётом момента, когда встретился непроверенный сертификат.
/// Сертификат с ошибками не принимается.
/// </summary>
public sealed class HttpServiceProbe : IServiceProbe
{
    /// <summary>
    /// timeout and slowAfter are in seconds. Only cancellation by the caller forces Down; the
    /// probe's own timeout goes through VerdictAfterFailure instead.
    /// </summary>
    public async Task<ServiceCheckVerdict> CheckAsync(Uri url, double timeout,
                                                      double slowAfter,
                                                      CancellationToken cancellationToken)
    {
        var timeoutSpan = TimeSpan.FromSeconds(timeout);
        var stopwatch = Stopwatch.StartNew();
        // Set inside the certificate callback and read only in the catch block, after the request
        // has already failed.
        double? untrustedAt = null;
        try
        {
            using var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                ConnectTimeout = timeoutSpan,
                // Соединения не переиспользуются: каждая проверка идёт новым соединением.
                PooledConnectionLifetime = TimeSpan.Zero,
                // Одно соединение на сервер.
                MaxConnectionsPerServer = 1,
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = delegate (object _, System.Security.Cryptography.X509Certificates.X509Certificate? _,
                                                                    System.Security.Cryptography.X509Certificates.X509Chain? _, SslPolicyErrors errors)
                    {
                        // Returning false for any error fails the handshake, so an untrusted
                        // certificate always ends in the catch branch.
                        if (errors == SslPolicyErrors.None) return true;
                        // Запоминается момент первого сертификата, ошибки которого не
                        // мешают считать сервис достижимым; само соединение отклоняется.
                        if (ServiceCheckRule.ReachableDespite(errors))
                            untrustedAt ??= stopwatch.Elapsed.TotalSeconds;
                        return false;
                    }
                }
            };
            // The handler has its own using, so the client must not dispose it as well.
            using var client = new HttpClient(handler, disposeHandler: false)
            {
                // Длительность ограничивается отменой запроса по тому же таймауту.
                Timeout = Timeout.InfiniteTimeSpan
            };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timer covers connect, TLS and response headers. The body is never read
            // (ResponseHeadersRead), so a slow body does not count.
            cts.CancelAfter(timeoutSpan);
            async Task<HttpResponseMessage> Ask(HttpRequestMessage rq)
            {
                rq.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true
                };
                rq.Headers.ConnectionClose = true;
                return await client.SendAsync(
                    rq, HttpCompletionOption.ResponseHeadersRead, cts.Token
                ).ConfigureAwait(false);
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await Ask(request).ConfigureAwait(false);
            // Time to headers, including connection setup, since no connection is reused.
            var elapsed = stopwatch.Elapsed.TotalSeconds;
            var verdict = ServiceCheckRule.Verdict(true, elapsed, slowAfter);
            return verdict;
        }
        catch
        {
            // Checked first so that a user abort reports Down even when untrustedAt is set. The
            // internal timeout leaves cancellationToken untouched and falls through.
            if (cancellationToken.IsCancellationRequested) return ServiceCheckVerdict.Down;
            return ServiceCheckRule.VerdictAfterFailure(untrustedAt, slowAfter);
        }
    }
}
