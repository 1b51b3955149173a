using System;
using System.Text.Json;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TalriRia.Services.LogShip;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services.NetProbe;

/// <summary>
/// Drives the client network probe: applies the probe block from the main
/// config, watches for network changes, has the service measure, and sends a
/// record through the signed POST path when its key is due.
/// </summary>
public sealed class NetProbeService
{
    private static readonly Lazy<NetProbeService> _instance = new(() => new NetProbeService());

    public static NetProbeService Instance => _instance.Value;

    private readonly object _lock = new();
    private readonly long _versionCode = LogShipEngine.VersionCodeOf(Assembly.GetExecutingAssembly().GetName().Version);

    private const int DebounceMs = 3000;   // a network change fires address/availability repeatedly
    private const int PollStepMs = 400;
    /// <summary>
    /// At most 20 polls of 400 ms. A measurement still running after that gives no record.
    /// </summary>
    private const int PollMaxMs = 8000;
    private const int PostTimeoutMs = 30000;

    private NetProbeService() { }

    private VpnService? _vpn;
    private volatile NetProbeConfig? _cfg;
    private CancellationTokenSource? _pending;
    /// <summary>
    /// Created on the first pass from the saved settings. Passes never overlap, so it is created
    /// only once.
    /// </summary>
    private NetProbeThrottle _throttle = null!;
    private bool _subscribed;
    private int _running;     // 0/1; if another pass is requested while one runs, retry afterwards
    private int _again;
    private volatile bool _stopped;

    public void Start(VpnService vpn)
    {
        _vpn = vpn;
    }

    /// <summary>
    /// Applies the probe block from the main config. Null turns it all off and
    /// frees the listeners; otherwise the current network is measured at once.
    /// </summary>
    public void ApplyMain(JsonElement? block)
    {
        // Stop is final. Once it has run, a later config is ignored.
        if (_stopped)
        {
            return;
        }
        try
        {
            NetProbeConfig? cfg = NetProbeConfig.Parse(block);
            lock (_lock)
            {
                if (_stopped)
                {
                    return;
                }
                _cfg = cfg;
                if (cfg == null)
                {
                    Unsubscribe();
                    _pending?.Cancel();
                    _pending = null;
                    return;
                }
                Subscribe();
            }

            // Runs outside the lock and replaces any pending debounced pass, so the current
            // network is measured without delay.
            Schedule(0);
        }
        catch (Exception e)
        {
            FileLogger.Instance.LogWarning("NetProbe", "apply failed: " + e.GetType().Name);
        }
    }

    public void Stop()
    {
        _stopped = true;
        lock (_lock)
        {
            _cfg = null;
            Unsubscribe();
            _pending?.Cancel();
            _pending = null;
        }
    }

    private void Subscribe()
    {
        // Repeated ApplyMain calls must not attach the handlers twice, or every change would be
        // handled twice.
        if (_subscribed)
        {
            return;
        }
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
            _subscribed = true;
        }
        catch (Exception e)
        {
            FileLogger.Instance.LogWarning("NetProbe", "network subscribe failed: " + e.GetType().Name);
        }
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
        {
            return;
        }
        // Cleared before removal, so a removal that throws is not attempted again.
        _subscribed = false;
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
        }
        catch
        {
            // ignored
        }
    }

    private void OnAddressChanged(object? sender, EventArgs e) => OnNetworkChanged();

    private void OnAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e) =>
        OnNetworkChanged();

    private void OnNetworkChanged()
    {
        if (_cfg != null && !_stopped)
        {
            // Each event cancels the pending pass and restarts the delay, so a burst of changes
            // gives one pass 3 s after the last event.
            Schedule(DebounceMs);
        }
    }

    /// <summary>
    /// Runs one pass after the delay, cancelling whichever was pending.
    /// </summary>
    private void Schedule(int delayMs)
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            if (_cfg == null || _stopped)
            {
                return;
            }
            _pending?.Cancel();
            cts = _pending = new CancellationTokenSource();
        }

        _ = Task.Run(async () =>
        {
            try
            {
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs, cts.Token).ConfigureAwait(false);
                }
                // The zero-delay path skips Task.Delay, so cancellation is checked here as well.
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                await RunOnceAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // superseded or stopped
            }
            catch (Exception e)
            {
                FileLogger.Instance.LogWarning("NetProbe", "probe failed: " + e.GetType().Name);
            }
        });
    }

    private async Task RunOnceAsync()
    {
        // Only one pass runs at a time. Requests made during a pass set _again, and any number of
        // them collapse into a single rerun from the finally block.
        if (Interlocked.Exchange(ref _running, 1) != 0)
        {
            Interlocked.Exchange(ref _again, 1);
            return;
        }
        try
        {
            // Read once, so the checks below and the measurement use the same values even if
            // another thread changes them.
            NetProbeConfig? cfg0 = _cfg;
            VpnService? vpn0 = _vpn;
            if (cfg0 == null || vpn0 == null || _stopped)
            {
                return;
            }

            NetProbeResult? result = await MeasureAsync(vpn0).ConfigureAwait(false);
            if (result == null || _stopped)
            {
                return;
            }

            // The config may have been cleared while the checks ran.
            NetProbeConfig? cfg = _cfg;
            if (cfg == null)
            {
                return;
            }

            _throttle ??= new NetProbeThrottle(new AppSettingsService().GetNetProbeSent());
            NetProbeThrottle throttle = _throttle;

            string key = result.Key;
            NetProbeDecision decision = throttle.Decide(key, Now());
            if (decision != NetProbeDecision.Send)
            {
                return;
            }

            VpnApiClient? api = vpn0.ApiClient;
            if (api == null)
            {
                return;
            }

            using var cts = new CancellationTokenSource(PostTimeoutMs);
            // Sent without a session.
            LogHttpReply? reply = await api.PostSignedAsync(cfg.Path, result.BodyFields(_versionCode), cts.Token).ConfigureAwait(false);
            // Read the time again after the post. The send can take up to 30 s, and that time must
            // not count against the key's window.
            if (throttle.OnReply(key, Now(), reply?.Status))
            {
                PersistSent(throttle);
            }
            string what = result.Summary() + " sent=" + (reply == null ? "err" : reply.Status.ToString());
            FileLogger.Instance.LogInfo("NetProbe", what);
            SupportLogService.Instance.Log("net_probe", what);
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
            // _running is cleared first, so the rescheduled pass can claim it rather than set
            // _again once more.
            if (Interlocked.Exchange(ref _again, 0) != 0)
            {
                Schedule(0);
            }
        }
    }

    /// <summary>
    /// Starts a measurement on the service and polls its status until it is no
    /// longer running, PollMaxMs has passed, or the probe is stopped.
    /// </summary>
    private async Task<NetProbeResult?> MeasureAsync(VpnService vpn)
    {
        JsonElement? status = await vpn.NetProbeAsync(true, 0L).ConfigureAwait(false);
        NetProbeProgress progress = NetProbeProgress.Of(status);
        for (int waited = 0; progress.Running && waited < PollMaxMs && !_stopped; waited += PollStepMs)
        {
            await Task.Delay(PollStepMs).ConfigureAwait(false);
            // Only the first call starts a measurement. Later calls ask for status using the id
            // from the last reply.
            status = await vpn.NetProbeAsync(false, progress.Id).ConfigureAwait(false);
            progress = NetProbeProgress.Of(status);
        }

        return NetProbeResult.FromService(status);
    }

    /// <summary>
    /// This is wall-clock time, which can jump backwards. The throttle ignores timestamps that lie
    /// in the future.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Writes the sent-state to the settings (AppSettingsService.SetNetProbeSent).
    /// Only reached on a 2xx reply, so a failed send cannot mark a network done.
    /// </summary>
    private static void PersistSent(NetProbeThrottle throttle)
    {
        try
        {
            new AppSettingsService().SetNetProbeSent(throttle.Snapshot());
        }
        catch
        {
            // unwritable settings: measuring and sending continue, and a restart
            // may resend one already delivered.
        }
    }
}
