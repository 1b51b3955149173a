/*
 * Probes a payment URL's host in three steps: DNS lookup, TCP connect to port 443, then a TLS
 * handshake. Each step runs only if the previous one succeeded. Every outcome, including failures,
 * comes back as a short string in ProbeResult instead of an exception. The 4, 5 and 6 second caps
 * bound the whole probe at about 15 seconds.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TalriRia.Services;

/// <summary>
/// Probes payment-host reachability so we can tell a tunnel problem from a
/// payment-provider outage. Whole probe is under ~15s.
/// </summary>
internal static class PaymentDiagnostics
{
    public sealed record ProbeResult(string Host, string Dns, string Tcp, string Tls)
    {
        public string Summary => $"host={Host} dns={Dns} tcp={Tcp} tls={Tls}";
    }

    public static async Task<ProbeResult> ProbeAsync(string paymentUrl)
    {
        // Starts as "?" so the outer catch still has a host value if the URL check itself throws.
        var host = "?";
        try
        {
            // An empty or non-absolute URL marks every stage as skip.
            if (string.IsNullOrEmpty(paymentUrl) || !Uri.TryCreate(paymentUrl, UriKind.Absolute, out var uri))
                return new ProbeResult("no-url", "skip", "skip", "skip");

            host = uri.Host;
            IPAddress[]? ips = null;
            string dns;
            try
            {
                var dnsTask = Dns.GetHostAddressesAsync(host);
                // The delay caps the wait at 4000 ms. The lookup gets no token, so it is left
                // running rather than cancelled.
                if (await Task.WhenAny(dnsTask, Task.Delay(4000)) != dnsTask)
                    dns = "timeout";
                else
                {
                    ips = await dnsTask;
                    dns = ips.Length > 0 ? $"ok:{ips.Length}" : "empty";
                }
            }
            catch (SocketException ex) { dns = $"fail:{ex.SocketErrorCode}"; }

            // TCP and TLS are skipped after a timeout, a failure or an empty address list.
            if (ips is null || ips.Length == 0)
                return new ProbeResult(host, dns, "skip", "skip");

            using var tcp = new TcpClient();
            try
            {
                using var cts = new CancellationTokenSource(5000);
                // Connects by host name rather than to the addresses resolved above.
                await tcp.ConnectAsync(host, 443, cts.Token);
            }
            catch (OperationCanceledException) { return new ProbeResult(host, dns, "timeout", "skip"); }
            catch (SocketException ex) { return new ProbeResult(host, dns, $"fail:{ex.SocketErrorCode}", "skip"); }

            string tls;
            try
            {
                // Disposing the SslStream also closes the network stream under it.
                using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
                using var cts = new CancellationTokenSource(6000);
                // TargetHost supplies the name used for SNI and certificate validation. A
                // certificate rejection lands in the general catch, e.g.
                // "fail:AuthenticationException".
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cts.Token);
                tls = $"ok:{ssl.SslProtocol}";
            }
            catch (OperationCanceledException) { tls = "timeout"; }
            catch (System.IO.IOException ex) { tls = "reset:" + (ex.InnerException?.GetType().Name ?? ex.GetType().Name); }
            catch (Exception ex) { tls = "fail:" + ex.GetType().Name; }

            return new ProbeResult(host, dns, "ok", tls);
        }
        catch (Exception ex) { return new ProbeResult(host, "probe-error:" + ex.GetType().Name, "?", "?"); }
    }
}
