using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TalriRia.Services;
using TalriRia.Services.VpnApi;
using TalriRia.ViewModels;
using static TalriRia.Services.RenewalNudgeRule;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>The tests below change this device's subscription in the backend stand-in, so they run alone.</summary>
[CollectionDefinition(nameof(SubscriptionTests), DisableParallelization = true)]
public class StandInStateCollection;

/// <summary>Buying, paying, the payment error page, My subscription and renewal reminders (jobs 29–34).</summary>
[Collection(nameof(SubscriptionTests))]
public class SubscriptionTests
{
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Also forgets an earlier test's payment attempt, which the next /main would judge.</summary>
    private static Task Unpaid()
    {
        new AppSettingsService().SetPaymentSnapshot(null);
        return State("""{"subscription":{"active":false,"expire_ts":0,"auto_renew":false}}""", Device);
    }

    private static Task Subscribed(long expireTs, bool autoRenew)
    {
        new AppSettingsService().SetPaymentSnapshot(null);
        return State($$$"""{"subscription":{"active":true,"expire_ts":{{{expireTs}}},"auto_renew":{{{(autoRenew ? "true" : "false")}}},"plan":"yearly"}}""", Device);
    }

    /// <summary>Home's main button in the buy state, a plan, the offer ticked, Pay and the auto-renewal consent.</summary>
    private static async Task<MainViewModel> PayFor(string plan)
    {
        var vm = new MainViewModel(new VpnService());
        await vm.LoadMainData();
        await vm.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.True(vm.IsSubscriptionPageVisible);
        vm.SelectPlanCommand.Execute(plan);
        vm.IsOfferAccepted = true;
        await vm.PayCommand.ExecuteAsync(null);
        Assert.True(vm.IsRecurringConsentDialogVisible);
        Assert.Null(vm.PaymentUrl);
        await vm.AutoRenewalOkCommand.ExecuteAsync(null);
        return vm;
    }

    // ---- Each job through the view model, against the stand-in ----

    [AvaloniaFact]
    public async Task Paying_for_a_chosen_plan_opens_the_stand_ins_payment_page_for_that_plan()
    {
        await Unpaid();
        var vm = await PayFor("yearly");

        Assert.StartsWith(Api + "/pay/", vm.PaymentUrl);
        var id = vm.PaymentUrl![(Api + "/pay/").Length..];
        Assert.Equal("yearly", (string?)(await State())["payments"]![id]!["plan"]);
    }

    [AvaloniaFact]
    public async Task Back_from_the_payment_main_is_read_again_and_the_unpaid_subscription_is_reported()
    {
        await Unpaid();
        var vm = await PayFor("monthly");
        vm.HandlePaymentContentReady(); // the payment page opened the browser
        vm.ClosePaymentPageCommand.Execute(null);

        // The page is closed but the payment may go on in the browser: the window's return reads /main.
        await vm.OnPaymentWindowActivated();
        Assert.Contains("не поступила", vm.PaymentMessage);
        Assert.False(vm.IsSubscriptionActive);
        await vm.HandleDismissUri("dismiss://payment");
        Assert.Null(vm.PaymentUrl);
        Assert.False(vm.IsSubscriptionPageVisible);
        Assert.False((bool)(await State())["devices"]![Device]!["subscription"]!["active"]!);
    }

    [AvaloniaFact]
    public async Task A_payment_page_that_could_not_open_leaves_no_pending_payment_after_a_restart()
    {
        await Unpaid();
        var vm = await PayFor("monthly");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName); // no xdg-open
        try { new TalriRia.Views.MainWindow { DataContext = vm }.Show(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.True(vm.IsPaymentErrorVisible);

        var next = new MainViewModel(new VpnService());
        await next.LoadMainData();
        Assert.False(next.IsPaymentPending);
        Assert.Null(next.PaymentMessage);
    }

    [AvaloniaFact]
    public async Task Unreachable_payment_host_shows_the_error_page_and_Retry_opens_it_once_it_answers()
    {
        await Unpaid();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        await State($$"""{"pay_base":"http://127.0.0.1:{{port}}"}""");
        try
        {
            var vm = await PayFor("monthly");
            Assert.Null(vm.PaymentUrl);
            Assert.True(vm.IsPaymentErrorVisible);

            using var host = new HttpListener();
            host.Prefixes.Add($"http://127.0.0.1:{port}/");
            host.Start();
            _ = Task.Run(async () => { while (host.IsListening) (await host.GetContextAsync()).Response.Close(); });
            await vm.PaymentError!.RetryCommand.ExecuteAsync(null);
            Assert.False(vm.IsPaymentErrorVisible);
            var url = vm.PaymentUrl;
            Assert.StartsWith($"http://127.0.0.1:{port}/pay/", url);

            // The payment page could not open the link (no browser): the same error page, and Retry opens it again.
            vm.HandlePaymentLoadingFailed("no browser");
            Assert.Null(vm.PaymentUrl);
            Assert.Null(vm.PaymentMessage);
            await vm.PaymentError!.RetryCommand.ExecuteAsync(null);
            Assert.Equal(url, vm.PaymentUrl);
        }
        finally
        {
            await State("""{"pay_base":null}""");
        }
    }

    [AvaloniaFact]
    public async Task My_subscription_shows_the_stand_ins_subscription_and_cancelling_turns_auto_renewal_off_there()
    {
        await Subscribed(Now + 20 * 86_400, autoRenew: true);
        try
        {
            var vm = new MainViewModel(new VpnService());
            vm.OpenSubscriptionManagementCommand.Execute(null);
            for (var i = 0; i < 200 && (vm.IsSubLoading || vm.MainData == null); i++) await Task.Delay(25);
            Assert.Equal("Подписка активна", vm.SubStatusTitleText);
            Assert.Equal("Год", vm.SubRow1Value);
            Assert.True(vm.IsSubAutoRenewOn);

            vm.CancelSubscriptionCommand.Execute(null);
            Assert.True(vm.IsUnsubscribeDialogOpen);
            await vm.ConfirmUnsubscribeCommand.ExecuteAsync(null);
            Assert.False(vm.IsUnsubscribeDialogOpen);
            Assert.False(vm.IsSubAutoRenewOn);
            Assert.False(vm.CanCancelSubscription);
            Assert.Equal(SubTexts.CancelDone, vm.SubNote);
            Assert.False(vm.MainData!.SubPanel!.AutoRenew); // what My subscription shows again while /main fails
            Assert.False((bool)(await State())["devices"]![Device]!["subscription"]!["auto_renew"]!);
        }
        finally
        {
            await Unpaid();
        }
    }

    [AvaloniaFact]
    public async Task A_subscription_ending_in_two_days_brings_up_the_renewal_window_once()
    {
        new AppSettingsService().SetRenewalNudgeState(0, 0, 0, 0, 0);
        await Subscribed(Now + 2 * 86_400 - 600, autoRenew: false);
        await State("""{"renewal_nudges":{"variants":{"default":{"toast_pre":false}}}}""");
        try
        {
            var vm = new MainViewModel(new VpnService());
            await vm.LoadMainData();
            var overlay = Assert.IsType<TalriRia.Views.RenewalOverlayWindow>(vm.RenewalOverlay);
            Assert.Equal("Подписка закончится через 2 дня", overlay.FindControl<TextBlock>("TitleText")!.Text);
            overlay.Close();
            await vm.LoadMainData();
            Assert.Null(vm.RenewalOverlay);
        }
        finally
        {
            await State("""{"renewal_nudges":null}""");
            await Unpaid();
        }
    }

    // ---- Renewal reminder rules ----

    private const long Day = 86_400, T0 = 1_800_000_000;
    private static readonly RenewalNudgeConfig Cfg = new();

    private static (RenewalNudge? Due, RenewalNudgeState Next) At(long expire, long now, RenewalNudgeState st,
        RenewalNudgeConfig? cfg = null, RenewalNudgeVariant? v = null, bool active = true, bool recurring = false) =>
        Decide(cfg ?? Cfg, v ?? RenewalNudgeVariant.All, expire, active, recurring, now, st);

    [Fact]
    public void Before_expiry_only_the_latest_rung_reached_shows_once_and_not_within_the_step_interval()
    {
        var expire = T0 + 2 * Day;
        // 7 and 3 days both passed: one reminder, for the 3-day rung.
        var (due, st) = At(expire, T0, default);
        Assert.Equal((Pre, 2, 2), (due!.Stage, due.DaysLeft, st.Stages));
        Assert.Null(At(expire, T0 + 3600 * 5, st).Due);
        // The 1-day rung 30 minutes after a reminder waits for the step interval (120 min) and stays due.
        var early = At(expire, expire - Day + 1, st with { StepTs = expire - Day - 1800 });
        Assert.Null(early.Due);
        Assert.Equal(2, early.Next.Stages);
        var oneDay = At(expire, expire - Day + 1, st).Due!;
        Assert.Equal((Pre, 1), (oneDay.Stage, oneDay.DaysLeft));
        // The last hours are the "today" rung.
        var (today, after) = At(expire, expire - 3600, st with { Stages = 3 });
        Assert.Equal(Today, today!.Stage);
        Assert.Equal(4, after.Stages);
    }

    [Fact]
    public void Auto_renewing_inactive_and_switched_off_subscriptions_get_no_reminder_before_expiry()
    {
        var expire = T0 + Day / 2;
        Assert.Null(At(expire, T0, default, recurring: true).Due);
        Assert.NotNull(At(expire, T0, default, new RenewalNudgeConfig { SkipRecurring = false }, recurring: true).Due);
        Assert.Null(At(expire, T0, default, active: false).Due);
        Assert.Null(At(expire, T0, default, new RenewalNudgeConfig { Enabled = false }).Due);
    }

    [Fact]
    public void After_expiry_the_reminder_repeats_each_interval_for_expired_days_and_a_new_expiry_starts_over()
    {
        var (first, st) = At(T0, T0 + 60, default, active: false);
        Assert.Equal(Expired, first!.Stage);
        Assert.Null(At(T0, T0 + 23 * 3600, st, active: false).Due);
        Assert.NotNull(At(T0, T0 + 60 + 24 * 3600, st, active: false).Due);
        Assert.Null(At(T0, T0 + 8 * Day, st with { LastExpiredTs = 0 }, active: false).Due);
        Assert.Null(At(T0, T0 + 60, st, active: true).Due);
        // Renewed: the next term's rungs are shown again.
        var renewed = T0 + 2 * Day;
        var (due, next) = At(renewed, T0 + 3 * 3600, st with { Stages = 4, StepTs = 0 });
        Assert.Equal((Pre, renewed), (due!.Stage, next.ExpireTs));
    }

    [Fact]
    public void Variant_flags_choose_the_surfaces_and_modal_without_fullscreen_sends_an_expired_one_to_the_page()
    {
        var full = At(T0, T0 + 60, default, active: false).Due!;
        Assert.Equal((true, true, false), (full.Toast, full.Overlay, full.Page));
        var noFullscreen = new RenewalNudgeVariant { Fullscreen = false, FullscreenPre = false };
        var expired = At(T0, T0 + 60, default, v: noFullscreen, active: false).Due!;
        Assert.Equal((true, false, true), (expired.Toast, expired.Overlay, expired.Page));
        var pre = At(T0 + Day, T0, default, v: noFullscreen).Due!;
        Assert.Equal((true, false, false), (pre.Toast, pre.Overlay, pre.Page));
        var (silent, st) = At(T0 + Day, T0, default, v: new RenewalNudgeVariant { ToastPre = false, ModalPre = false });
        Assert.Null(silent);
        Assert.Equal(3, st.Stages);
        var config = new RenewalNudgeConfig { Variants = new() { ["B"] = noFullscreen }, Ab = new() { ["A"] = 0, ["B"] = 5 } };
        Assert.Same(noFullscreen, config.ResolveVariant(config.ResolveVariantName("any-device")));
    }

    // ---- My subscription rules (SubPanelLogic) ----

    private static SubPanel Panel(string state, string cta = "none", bool canCancel = true) => new()
    {
        State = state, PlanName = "Год", Price = "1990 ₽", BillingPeriod = "год", ValidUntil = T0, CanCancel = canCancel,
        PrimaryCta = new SubPanelCta { Action = cta, Text = cta == "none" ? "" : "Кнопка" }
    };

    [Theory]
    [InlineData("none", "buy", "buy")]
    [InlineData("active_manual", "buy", "none")]
    [InlineData("active_manual", "renew", "renew")]
    [InlineData("active_recurring", "renew", "none")]
    [InlineData("expired", "support", "support")]
    public void The_panels_button_offers_buying_only_without_access_and_renewal_only_without_auto_renewal(string state, string cta, string shown) =>
        Assert.Equal(shown, SubPanelLogic.ToUi(Panel(state, cta)).CtaAction);

    [Fact]
    public void Cancelling_needs_auto_renewal_and_the_servers_flag_and_leaves_access_until_the_end()
    {
        Assert.False(SubPanelLogic.ToUi(Panel("active_recurring", canCancel: false)).CanCancel);
        Assert.False(SubPanelLogic.ToUi(Panel("active_manual")).CanCancel);
        var recurring = SubPanelLogic.ToUi(Panel("active_recurring"), _ => "d");
        Assert.Equal((true, "1990 ₽ / год", SubTexts.RowNextBilling), (recurring.CanCancel, recurring.Price, recurring.AccessLabel));

        var after = SubPanelLogic.ToUi(SubPanelLogic.AfterCancel(Panel("active_recurring")), _ => "d");
        Assert.Equal(("active_manual", false, false, "", SubTexts.RowAccessUntil, "d"),
            (after.State, after.AutoRenewOn, after.CanCancel, after.Price, after.AccessLabel, after.AccessValue));
        var expired = Panel("expired");
        Assert.Same(expired, SubPanelLogic.AfterCancel(expired));
    }

    [Theory]
    [InlineData(true, true, true, false, SubScreenMode.Content)]
    [InlineData(false, true, true, true, SubScreenMode.Loading)]
    [InlineData(false, false, true, true, SubScreenMode.Error)]
    [InlineData(false, false, false, true, SubScreenMode.Content)]
    [InlineData(false, false, false, false, SubScreenMode.Loading)]
    public void Data_on_hand_wins_over_reloading_and_errors(bool data, bool loading, bool error, bool loadedOnce, SubScreenMode mode) =>
        Assert.Equal(mode, SubPanelLogic.ScreenMode(data, loading, error, loadedOnce));

    // ---- What became of a payment (PaymentResultTracker) ----

    [Theory]
    [InlineData("none", 0L, "active_manual", 0L, PaymentResultOutcome.Success)]
    [InlineData("active_manual", 100L, "active_recurring", 200L, PaymentResultOutcome.Success)]
    [InlineData("active_manual", 100L, "active_manual", 100L, PaymentResultOutcome.Pending)]
    [InlineData("none", 0L, "none", 0L, PaymentResultOutcome.Pending)]
    [InlineData("mystery", 0L, "active_manual", 0L, PaymentResultOutcome.Pending)]
    public void Only_access_gained_from_a_known_baseline_or_a_longer_term_counts_as_paid(
        string before, long beforeUntil, string now, long nowUntil, PaymentResultOutcome outcome)
    {
        var tracker = new PaymentResultTracker(new AppSettingsService());
        tracker.SaveSnapshot(before, beforeUntil, "monthly", null);
        Assert.Equal(PaymentResultOutcome.None, tracker.ReportIfArmed(now, nowUntil));
        tracker.Arm();
        Assert.Equal(outcome, tracker.ReportIfArmed(now, nowUntil));
        Assert.Equal(outcome == PaymentResultOutcome.Pending, tracker.HasPendingAttempt);
        new AppSettingsService().SetPaymentSnapshot(null);
    }
}
