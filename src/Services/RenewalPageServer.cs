/*
 * Serves a one-button renewal page from a loopback HTTP listener and turns a click on it into the
 * OpenAppRequested event. OpenInBrowser starts the listener on first use through EnsureStarted,
 * which picks a random port and path token, then opens the default browser at that URL. AcceptLoop
 * hands each connection to Handle, which answers by request path and refreshes the last-hit time.
 * IdleWatch checks that time once a minute and calls Stop after 30 quiet minutes; the next open
 * then starts a fresh listener with a new port and token.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalriRia.Services;

/// <summary>
/// Локальный https-free мост: обычная страница продления в браузере с одной кнопкой,
/// которая открывает наше нативное окно.
/// </summary>
public sealed class RenewalPageServer
{
    /// <summary>
    /// Non-null while the server runs; set and cleared only under _lock, together with _cts.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private readonly object _lock = new();
    /// <summary>
    /// Path segment that every served URL must contain; any other path gets 404.
    /// </summary>
    private string _token = "";

    /// <summary>Короткая страница: кнопка открывает приложение.</summary>
    private const string PageHtml = """
        <!doctype html>
        <html lang="ru">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>Подписка закончилась — Дед Proxy</title>
        <style>
          :root { --bg:#F2F2F7; --card:#FFFFFF; --text:#1C1C1E; --sub:#6C6C70; --accent:#F9D22D; --accent-fg:#1C1C1E; }
          @media (prefers-color-scheme: dark) {
            :root { --bg:#000000; --card:#1C1C1E; --text:#FFFFFF; --sub:#AEAEB2; }
          }
          * { box-sizing:border-box; }
          body { margin:0; min-height:100vh; display:flex; align-items:center; justify-content:center;
                 background:var(--bg); color:var(--text); padding:16px;
                 font-family:"Segoe UI Variable","Segoe UI",system-ui,sans-serif; }
          .card { background:var(--card); border-radius:26px; padding:40px 32px 32px; max-width:440px; width:100%;
                  text-align:center; box-shadow:0 10px 40px rgba(0,0,0,.08); }
          .badge { width:72px; height:72px; border-radius:50%; background:var(--accent); margin:0 auto 22px;
                   display:flex; align-items:center; justify-content:center; font-size:34px; }
          h1 { font-size:26px; margin:0 0 12px; font-weight:700; }
          p { font-size:16px; line-height:1.45; color:var(--sub); margin:0 0 28px; }
          button { width:100%; border:0; border-radius:16px; padding:16px; font-size:17px; font-weight:600;
                   background:var(--accent); color:var(--accent-fg); cursor:pointer; font-family:inherit; }
          button:hover { filter:brightness(1.04); }
          button:disabled { opacity:.6; cursor:default; }
          .note { font-size:13px; margin:18px 0 0; }
        </style>
        </head>
        <body>
          <div class="card">
            <div class="badge">🔒</div>
            <h1>Подписка закончилась</h1>
            <p>VPN «Дед Proxy» больше не защищает соединение. Продлите подписку — это займёт минуту.</p>
            <button id="open">Открыть приложение</button>
            <p class="note" id="note"></p>
          </div>
        <script>
          const btn = document.getElementById('open');
          btn.addEventListener('click', async () => {
            btn.disabled = true;
            try {
              await fetch('open', { cache: 'no-store' });
              document.getElementById('note').textContent = 'Приложение открыто — продлите подписку в нём.';
            } catch (e) {
              document.getElementById('note').textContent = 'Не получилось — откройте «Дед Proxy» из трея у часов.';
              btn.disabled = false;
            }
          });
        </script>
        </body>
        </html>
        """;

    /// <summary>Сервер живёт, пока открыта страница, + 30 мин ленивости.</summary>
    private static readonly TimeSpan IdleLifetime = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Time of the last request or EnsureStarted call, read and written under _lock.
    /// </summary>
    private DateTime _lastHitUtc;

    /// <summary>Пользователь нажал «Открыть приложение» на странице.</summary>
    public event Action? OpenAppRequested;

    public static RenewalPageServer Instance { get; } = new();
    private RenewalPageServer() { }

    /// <summary>Открыть страницу в обычном браузере.</summary>
    public void OpenInBrowser(string reason)
    {
        try
        {
            // Reuses the running listener if there is one, so repeated calls open the same URL.
            var url = EnsureStarted();
            FileLogger.Instance.LogInfo("RenewalPage", $"Opening renewal page in browser ({reason})");
            // UseShellExecute lets the OS open the http URL in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures are only logged; the caller gets no exception.
            FileLogger.Instance.LogError("RenewalPage", "Failed to open renewal page", ex);
        }
    }

    /// <summary>Поднимает сервер на живущем потоке процесса (не на окне, которое может закрыться).</summary>
    private string EnsureStarted()
    {
        lock (_lock)
        {
            _lastHitUtc = DateTime.UtcNow;
            if (_listener == null)
            {
                // First 16 hex characters of a GUID formatted without dashes.
                _token = Guid.NewGuid().ToString("N")[..16];
                // Port 0 lets the OS choose a free port, read back below from LocalEndpoint.
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                _cts = new CancellationTokenSource();
                // Locals capture this listener and token so both loops keep working on their own
                // run even after Stop clears the fields.
                var listener = _listener;
                var ct = _cts.Token;

                _ = Task.Run(() => AcceptLoop(listener, ct));
                _ = Task.Run(() => IdleWatch(ct));
            }
            var port = ((IPEndPoint)_listener!.LocalEndpoint).Port;
            return $"http://127.0.0.1:{port}/r/{_token}/";
        }
    }

    /// <summary>Гасим сервер после IdleLifetime тишины — не висеть портом вечно.</summary>
    private void Stop()
    {
        lock (_lock)
        {
            // Cancelling wakes IdleWatch and the pending accept, and stopping the listener frees
            // the port; errors are ignored so the fields are always cleared.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            _listener = null;
            _cts = null;
        }
    }

    private async Task IdleWatch(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Throws OperationCanceledException once Stop cancels, which ends the loop
                // quietly.
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
                DateTime last;
                lock (_lock) last = _lastHitUtc;
                // Example: last hit at 10:00 UTC, a check at 10:31 sees 31 minutes and stops the
                // server.
                if (DateTime.UtcNow - last > IdleLifetime)
                {
                    Stop();
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Any failure, including cancellation or the listener being stopped, ends the
                // loop.
                client = await listener.AcceptTcpClientAsync(ct);
            }
            catch
            {
                break;
            }
            // Each connection runs on its own task so a slow client does not hold up accepting
            // others.
            _ = Task.Run(() => Handle(client));
        }
    }

    private async Task Handle(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 5000;
                var stream = client.GetStream();
                var buf = new byte[4096];
                // Only one read of up to 4096 bytes is made; the request line has to arrive in it.
                var n = await stream.ReadAsync(buf);
                if (n <= 0) return;
                var head = Encoding.ASCII.GetString(buf, 0, n);
                // Example: "GET /r/T/open HTTP/1.1" splits into three words, giving path
                // /r/T/open; a line with no space falls back to /.
                var firstLine = head.Split("\r\n")[0].Split(' ');
                var path = firstLine.Length > 1 ? firstLine[1] : "/";

                // Any request, even one answered with 404, keeps the server alive.
                lock (_lock) _lastHitUtc = DateTime.UtcNow;

                var pagePath = $"/r/{_token}/";
                // Exact string match, so a query string or a missing trailing slash gets 404.
                if (path == pagePath)
                {
                    await Write(stream, "200 OK", "text/html; charset=utf-8", PageHtml);
                }
                else if (path == pagePath + "open")
                {
                    FileLogger.Instance.LogInfo("RenewalPage", "Open app requested from renewal page");
                    // Invoked on the connection's pool thread, not on any UI thread.
                    OpenAppRequested?.Invoke();
                    await Write(stream, "200 OK", "text/plain; charset=utf-8", "ok");
                }
                else
                {
                    await Write(stream, "404 Not Found", "text/plain; charset=utf-8", "not found");
                }
            }
            catch
            {
                // клиент отвалился
            }
        }
    }

    private static async Task Write(NetworkStream stream, string status, string contentType, string body)
    {
        // Content-Length counts UTF-8 bytes, not characters, since the page text holds multi-byte
        // Cyrillic.
        var bytes = Encoding.UTF8.GetBytes(body);
        // Connection: close matches Handle disposing the client after this one response.
        var head = $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {bytes.Length}\r\n" +
                   $"Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(bytes);
    }
}
