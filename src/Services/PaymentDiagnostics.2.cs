/*
 * Checks how far a connection to a payment URL's host gets, in three stages: DNS lookup, TCP
 * connect to port 443, then a TLS handshake. Probing stops at the first stage that cannot go on,
 * and the stages after it are marked "skip". Each stage's outcome becomes a short status string in
 * a ProbeResult, and every path returns a result instead of throwing.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TalriRia.Services
{
    /// <summary>
    /// Lightweight network diagnostics for payment-related URLs. Helps pinpoint whether a
    /// "link not loading" report is a DNS, firewall or TLS issue.
    /// </summary>
    internal static class PaymentDiagnostics
    {
        public sealed record ProbeResult(string Host, string Dns, string Tcp, string Tls)
        {
            /// <summary>
            /// Example: "host=h dns=ok:2 tcp=ok tls=ok:Tls13".
            /// </summary>
            public string Summary => $"host={Host} dns={Dns} tcp={Tcp} tls={Tls}";
        }

        /// <summary>DNS + TCP 443 + TLS handshake against the host of <paramref name="paymentUrl"/>.</summary>
        public static async Task<ProbeResult> ProbeAsync(string? paymentUrl)
        {
            // Starts as "?" so the outer catch can still report a host if it fails before the URL
            // is parsed.
            var host = "?";
            try
            {
                // Only absolute URLs are probed; empty or relative input skips all stages.
                if (string.IsNullOrEmpty(paymentUrl) || !System.Uri.TryCreate(paymentUrl, System.UriKind.Absolute, out var uri))
                    return new ProbeResult("no-url", "skip", "skip", "skip");
                host = uri.Host;

                IPAddress[]? ips = null;
                string dns;
                try
                {
                    var dnsTask = Dns.GetHostAddressesAsync(host);
                    // 4-second limit via WhenAny. The lookup is not cancelled, only no longer
                    // awaited, and ips stays null, so TCP and TLS are skipped.
                    if (await Task.WhenAny(dnsTask, Task.Delay(4000)) != dnsTask)
                        dns = "timeout";
                    else
                    {
                        ips = await dnsTask;
                        dns = ips.Length > 0 ? $"ok:{ips.Length}" : "empty";
                    }
                }
                catch (SocketException ex)
                {
                    dns = $"fail:{ex.SocketErrorCode}";
                }

                // Timeout, an empty answer or a DNS failure all leave no addresses.
                if (ips == null || ips.Length == 0)
                    return new ProbeResult(host, dns, Tcp: "skip", Tls: "skip");

                using var tcp = new TcpClient();
                try
                {
                    using var tcpCts = new System.Threading.CancellationTokenSource(5000);
                    // Connects by host name, not to the addresses found above, with a 5-second
                    // cancellation limit.
                    await tcp.ConnectAsync(host, 443, tcpCts.Token);
                }
                catch (System.OperationCanceledException)
                {
                    return new ProbeResult(host, dns, Tcp: "timeout", Tls: "skip");
                }
                catch (SocketException ex)
                {
                    return new ProbeResult(host, dns, Tcp: $"fail:{ex.SocketErrorCode}", Tls: "skip");
                }

                string tls;
                try
                {
                    // leaveInnerStreamOpen false makes disposing the SslStream close the network
                    // stream as well.
                    using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
                    using var tlsCts = new System.Threading.CancellationTokenSource(6000);
                    // TargetHost sets the SNI name and the name the server certificate is
                    // validated against.
                    await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, tlsCts.Token);
                    tls = $"ok:{ssl.SslProtocol}";
                }
                catch (System.OperationCanceledException)
                {
                    tls = "timeout";
                }
                catch (System.IO.IOException ex)
                {
                    // The inner exception's type is reported when there is one, since that usually
                    // names the real cause.
                    tls = "reset:" + (ex.InnerException?.GetType().Name ?? ex.GetType().Name);
                }
                catch (System.Exception ex)
                {
                    tls = "fail:" + ex.GetType().Name;
                }

                // Tcp is "ok" only on this path, after the connect has succeeded.
                return new ProbeResult(host, dns, "ok", tls);
            }
            catch (System.Exception ex)
            {
                // Unexpected errors land in the dns field, and tcp and tls become "?".
                return new ProbeResult(host, "probe-error:" + ex.GetType().Name, "?", "?");
            }
        }
    }
}
