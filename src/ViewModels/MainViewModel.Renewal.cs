using System.Diagnostics;
using Avalonia.Threading;
using TalriRia.Services;
using TalriRia.Views;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;

namespace TalriRia.ViewModels;

/// <summary>
/// Renewal reminders (/main <c>renewal_nudges</c>): after each /main load and every quarter of an
/// hour, <see cref="RenewalNudgeRule"/> decides whether one is due; it shows as a desktop notification
/// (RenewalToast), the RenewalOverlayWindow and/or the renewal page that RenewalPageServer serves on
/// 127.0.0.1. Renew there brings the window up on the subscription page. No block in /main, no reminders.
/// </summary>
public partial class MainViewModel
{
    private RenewalNudgeConfig? _renewalConfig;
    private DispatcherTimer? _renewalTimer;
    private bool _renewalPageHooked;

    /// <summary>The reminder window on screen, if any.</summary>
    internal RenewalOverlayWindow? RenewalOverlay { get; private set; }

    private void ApplyRenewalNudges(MainResponse main)
    {
        _renewalConfig = main.Main?.RenewalNudges;
        if (_renewalConfig != null && _renewalTimer == null)
        {
            _renewalTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
            _renewalTimer.Tick += (_, _) => CheckRenewalNudges();
            _renewalTimer.Start();
        }
        CheckRenewalNudges();
    }

    private void CheckRenewalNudges()
    {
        var cfg = _renewalConfig;
        if (cfg == null || MainData == null) return;
        var variantName = cfg.ResolveVariantName(HardwareIdService.Instance.GetVendorId());
        var s = _settings.GetRenewalNudgeState();
        var (due, next) = RenewalNudgeRule.Decide(cfg, cfg.ResolveVariant(variantName),
            MainData.Main?.SubExpireTs ?? MainData.SubExpireTs ?? 0, IsSubscriptionActive,
            MainData.SubPanel?.State == "active_recurring", DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            new RenewalNudgeState(s.expireTs, s.stages, s.lastExpiredNudgeTs, s.step, s.stepTs));
        _settings.SetRenewalNudgeState(next.ExpireTs, next.Stages, next.LastExpiredTs, next.Step, next.StepTs);
        if (due == null) return;

        SupportLogService.Instance.Log("renewal_nudge",
            $"stage={due.Stage} days={due.DaysLeft} variant={variantName} toast={due.Toast} overlay={due.Overlay} page={due.Page}");
        var title = RenewalNudgeRule.Title(due);
        var message = RenewalNudgeRule.Message(due);
        if (due.Toast) ShowRenewalToast(new RenewalToast(due.Stage, title, message, next.Step > 1) { Variant = variantName });
        if (due.Page)
        {
            if (!_renewalPageHooked)
            {
                _renewalPageHooked = true;
                RenewalPageServer.Instance.OpenAppRequested += () => Dispatcher.UIThread.Post(OpenRenewal);
            }
            RenewalPageServer.Instance.OpenInBrowser(due.Stage);
        }
        if (due.Overlay) ShowRenewalOverlay(title, message);
    }

    /// <summary>Windows toasts need an API this build lacks; elsewhere the desktop's notify-send shows it.</summary>
    private static void ShowRenewalToast(RenewalToast toast)
    {
        if (OperatingSystem.IsWindows())
        {
            FileLogger.Instance.LogInfo("Renewal", $"toast ({toast.Stage}) not shown: no toast API");
            return;
        }
        try
        {
            var start = new ProcessStartInfo("notify-send") { UseShellExecute = false };
            foreach (var arg in new[] { "-a", "TalriRia", toast.Title, toast.Message }) start.ArgumentList.Add(arg);
            Process.Start(start)?.Dispose();
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("Renewal", $"toast not shown: {ex.Message}");
        }
    }

    private void ShowRenewalOverlay(string title, string message)
    {
        if (RenewalOverlay != null) return;
        var window = new RenewalOverlayWindow(title, message);
        window.Closed += (_, _) =>
        {
            RenewalOverlay = null;
            SupportLogService.Instance.Log("renewal_overlay", $"result={window.Result} shown_s={(int)window.ShownFor.TotalSeconds}");
            if (window.Result == "renew") OpenRenewal();
        };
        RenewalOverlay = window;
        window.Show();
    }

    /// <summary>Renew (overlay) or "Открыть приложение" (page): the window comes up on the plans.</summary>
    private void OpenRenewal()
    {
        App.BringMainWindowToFront();
        _ = OpenSubscriptionPage();
    }
}
