using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalriRia.Services;
using TalriRia.Services.Email;
using TalriRia.Services.VpnApi;
using TalriRia.ViewModels;
using TalriRia.Views;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>The tests below set this device's subscription and e-mail in the backend stand-in, so they run alone.</summary>
[CollectionDefinition(nameof(EmailTests), DisableParallelization = true)]
public class EmailStandInCollection;

/// <summary>
/// E-mail jobs against the backend stand-in (it keeps the codes it issues): link from Settings with the sheet's
/// view, change, restore with claim, the after-payment invitation, the Home restore link and the one-time promo.
/// </summary>
[Collection(nameof(EmailTests))]
public class EmailTests
{
    private static readonly VpnService Vpn = new();
    private static ApiEmailLinkRepository Repo => new(() => Vpn.ApiClient);
    private const string Unpaid = """{"subscription":{"active":false,"expire_ts":0},"email":{"linked":false,"email":null}}""";
    private const string Paid = """{"subscription":{"active":true,"expire_ts":0},"email":{"linked":false,"email":null}}""";

    /// <summary>The code the stand-in issued for the address (it sends no mail).</summary>
    private static async Task<string> Code(string email) =>
        JsonNode.Parse(await Http.GetStringAsync(Api + "/_test/email-code?email=" + Uri.EscapeDataString(email)))!["code"]!
            .GetValue<string>();

    /// <summary>A new address per run: the stand-in limits resends to one address.</summary>
    private static string NewEmail(string name) => $"{name}.{Guid.NewGuid():N}"[..(name.Length + 9)] + "@example.ru";

    private static async Task<EmailConfig?> LinkedConfig()
    {
        var main = await Vpn.ApiClient!.GetMainAsync();
        return main.Main?.Email ?? main.Email;
    }

    private static async Task Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 400 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(done(), what);
    }

    [AvaloniaFact]
    public async Task Settings_offer_opens_the_sheet_a_wrong_code_is_refused_and_the_stand_ins_code_links()
    {
        var email = NewEmail("link");
        new AppSettingsService().SetEmailValue(KeyValueEmailPendingStore.Key, null);
        await State(Paid, Device);
        try
        {
            var vm = new MainViewModel(Vpn);
            await vm.LoadMainData();
            Assert.True(vm.IsProfileOfferTappable);
            vm.OpenProfileOfferCommand.Execute(null);
            var sheet = vm.EmailSheet!;
            Assert.Equal(EmailPurpose.Link, sheet.Flow.Purpose);
            var view = new EmailSheetView { DataContext = sheet };
            new Window { Content = view }.Show();

            view.FindControl<TextBox>("EmailField")!.Text = email;
            Dispatcher.UIThread.RunJobs();
            sheet.SendCodeCommand.Execute(null);
            await Until(() => sheet.IsEnterCode, "the code step");
            var code = await Code(email);
            view.FindControl<TextBox>("CodeField")!.Text = code == "000000" ? "111111" : "000000";
            await Until(() => sheet.CodeStatusText.Length > 0 && !sheet.IsCodeChecking, "the wrong-code status");
            Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(),
                t => t.Text == "Неверный код. Осталось попыток: 4" && t.IsEffectivelyVisible);

            view.FindControl<TextBox>("CodeField")!.Text = code;
            await Until(() => sheet.IsSuccess, "the saved step");
            await Until(() => vm.ProfileTitle == email, "the Settings header shows the address");
            sheet.CloseCommand.Execute(null);
            Assert.Null(vm.EmailSheet);
        }
        finally { await State(Unpaid, Device); }
    }

    [Fact]
    public async Task Change_replaces_the_linked_address()
    {
        var next = NewEmail("next");
        await State($$$"""{"subscription":{"active":true,"expire_ts":0},"email":{"linked":true,"email":"{{{NewEmail("old")}}}"}}""", Device);
        try
        {
            var flow = new EmailLinkFlow(EmailPurpose.Change, Repo);
            flow.OnEmailChanged(next);
            await flow.SendCodeAsync();
            flow.OnCodeChanged(await Code(next));
            await flow.BackgroundWork;

            Assert.Equal(new EmailStep.Changed(next), flow.Step);
            Assert.Equal(next, (await LinkedConfig())!.Email);
        }
        finally { await State(Unpaid, Device); }
    }

    [Fact]
    public async Task Restore_finds_the_subscription_under_the_address_and_moves_it_here()
    {
        var email = NewEmail("restore");
        var donor = "email-test-donor-" + Guid.NewGuid().ToString("N")[..8];
        var expire = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        await State($$$"""{"subscription":{"active":true,"expire_ts":{{{expire}}}},"email":{"linked":true,"email":"{{{email}}}"}}""", donor);
        await State(Unpaid, Device);
        try
        {
            var flow = new EmailLinkFlow(EmailPurpose.Restore, Repo);
            flow.OnEmailChanged(email);
            await flow.SendCodeAsync();
            flow.OnCodeChanged(await Code(email));
            await flow.BackgroundWork;
            var sub = Assert.Single(Assert.IsType<EmailStep.ChooseSub>(flow.Step).Subs);
            await flow.ClaimAsync(sub);

            Assert.IsType<EmailStep.Claimed>(flow.Step);
            var main = await Vpn.ApiClient!.GetMainAsync();
            Assert.True(main.Main?.SubActive == true || main.SubActive == true);
            Assert.Equal(email, (main.Main?.Email ?? main.Email)!.Email);
        }
        finally { await State(Unpaid, Device); }
    }

    [AvaloniaFact]
    public async Task A_payment_that_extends_the_subscription_invites_once_to_link_the_email()
    {
        var settings = new AppSettingsService();
        settings.SetEmailValue(EmailAfterPayMemory.KeyLastExpireTs, null);
        settings.SetEmailValue(EmailAfterPayMemory.KeyShown, null);
        var expire = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        await State("""{"email":{"after_pay_prompt":true}}""");
        await State($$$"""{"subscription":{"active":true,"expire_ts":{{{expire}}}},"email":{"linked":false,"email":null}}""", Device);
        try
        {
            var vm = new MainViewModel(Vpn);
            await vm.LoadMainData();
            Assert.Null(vm.EmailSheet);

            await State($$$"""{"subscription":{"expire_ts":{{{expire + 2 * 86400}}}}}""", Device);
            await vm.LoadMainData();
            Assert.True(vm.EmailSheet!.AfterPay);
            Assert.Equal(EmailSaveTexts.AfterPaySubtitle, EmailSheetPresenter.PlainText(vm.EmailSheet.StepSubtitleParts));
            vm.EmailSheet.CloseCommand.Execute(null);

            await vm.LoadMainData();
            Assert.Null(vm.EmailSheet);
        }
        finally
        {
            await State("""{"email":{"after_pay_prompt":false}}""");
            await State(Unpaid, Device);
        }
    }

    [AvaloniaFact]
    public async Task Without_a_subscription_Home_links_to_restore_and_the_promo_shows_once()
    {
        var settings = new AppSettingsService();
        settings.MarkOnboardingShown();
        settings.SetEmailValue("restore_promo.seen", null);
        await State(Unpaid, Device);

        var vm = new MainViewModel(Vpn);
        await vm.LoadMainData();
        var home = new HomePage { DataContext = vm };
        new Window { Content = home }.Show();
        var link = home.GetVisualDescendants().OfType<Button>().Single(b => "restore".Equals(b.CommandParameter));
        Assert.True(link.IsEffectivelyVisible);
        await Until(() => vm.RestorePromo != null, "the promo");

        vm.RestorePromo!.PromoLaterCommand.Execute(null);
        Assert.Null(vm.RestorePromo);
        link.Command!.Execute(link.CommandParameter);
        Assert.Equal(EmailPurpose.Restore, vm.EmailSheet!.Flow.Purpose);

        var again = new MainViewModel(Vpn);
        await again.LoadMainData();
        await Task.Delay(RestorePromoRule.DelayMs * 3);
        Assert.Null(again.RestorePromo);
    }
}

/// <summary>The rules the e-mail jobs rest on.</summary>
public class EmailRuleTests
{
    private sealed class MemoryStore : Dictionary<string, string>, IEmailKeyValueStore
    {
        public string? Get(string key) => TryGetValue(key, out var v) ? v : null;

        public void Set(string key, string? value)
        {
            if (value == null) Remove(key);
            else this[key] = value;
        }
    }

    /// <summary>Counts requests; answers every one with a network failure.</summary>
    private sealed class CountingRepo : IEmailLinkRepository
    {
        public int Calls;

        public Task<EmailApiResult<EmailStartResponse>> StartAsync(string email, EmailPurpose purpose)
        { Calls++; return Task.FromResult(EmailApiResult<EmailStartResponse>.Network()); }

        public Task<EmailApiResult<EmailConfirmResponse>> ConfirmAsync(string email, string code, EmailPurpose purpose, bool noCode = false)
        { Calls++; return Task.FromResult(EmailApiResult<EmailConfirmResponse>.Network()); }

        public Task<EmailApiResult<EmailClaimResponse>> ClaimAsync(string restoreToken, string subId)
        { Calls++; return Task.FromResult(EmailApiResult<EmailClaimResponse>.Network()); }
    }

    [Theory]
    [InlineData("ivan@@mail.ru", 254, "Проверьте адрес почты")]
    [InlineData("ivan@mail", 254, "Проверьте адрес почты")]
    [InlineData("ivan.ivanov@mail.example.ru", 20, "Адрес длиннее 20 символов — укажите почту покороче")]
    public async Task A_malformed_or_too_long_address_is_refused_before_any_request(string email, int limit, string error)
    {
        var repo = new CountingRepo();
        var flow = new EmailLinkFlow(EmailPurpose.Link, repo, maxEmailLength: limit);
        flow.OnEmailChanged(email);
        await flow.SendCodeAsync();

        Assert.Equal(0, repo.Calls);
        Assert.Equal(error, flow.EmailError);
        Assert.IsType<EmailStep.EnterEmail>(flow.Step);
    }

    [Fact]
    public void A_live_pending_code_of_the_same_purpose_reopens_the_code_screen_after_a_restart()
    {
        var store = new KeyValueEmailPendingStore(new MemoryStore());
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        store.Save(new EmailPending(EmailPurpose.Link, "ivan@mail.ru", now + 60_000, now + 30_000, now, 6, null));

        var resumed = new EmailLinkFlow(EmailPurpose.Link, new CountingRepo(), pending: store);
        Assert.IsType<EmailStep.EnterCode>(resumed.Step);
        Assert.Equal(("ivan@mail.ru", 6), (resumed.SentEmail, resumed.CodeLength));
        Assert.IsType<EmailStep.EnterEmail>(new EmailLinkFlow(EmailPurpose.Restore, new CountingRepo(), pending: store).Step);

        store.Save(new EmailPending(EmailPurpose.Link, "ivan@mail.ru", now - 1, 0, now - 600_000, 6, null));
        var expired = new EmailLinkFlow(EmailPurpose.Link, new CountingRepo(), pending: store);
        Assert.IsType<EmailStep.EnterEmail>(expired.Step);
        Assert.Equal("ivan@mail.ru", expired.EmailInput);
    }

    [Theory]
    [InlineData("12 34-56", 6, "123456")]
    [InlineData("1234567", 6, "123456")]
    [InlineData("١٢٣٤", 4, "1234")]
    [InlineData("12a4", 6, null)]
    [InlineData("+1234", 6, null)]
    [InlineData(null, 4, "")]
    public void Code_input_keeps_digits_drops_separators_and_refuses_other_characters(string? typed, int length, string? expected) =>
        Assert.Equal(expected, EmailCodeInputRule.Digits(typed, length));

    [Theory]
    [InlineData(true, true, 2, EmailCodeStatusKind.Checking, "Проверяем…", false)]
    [InlineData(false, true, 2, EmailCodeStatusKind.Expired, "Код устарел — получите новый", true)]
    [InlineData(false, false, -1, EmailCodeStatusKind.Wrong, "Неверный код", false)]
    [InlineData(false, false, 3, EmailCodeStatusKind.Wrong, "Неверный код. Осталось попыток: 3", false)]
    [InlineData(false, false, null, EmailCodeStatusKind.None, "", false)]
    public void Code_status_puts_checking_before_expiry_before_a_wrong_code(bool confirming, bool expired, int? wrong,
        EmailCodeStatusKind kind, string text, bool isError)
    {
        var status = EmailSheetPresenter.CodeStatus(confirming, expired, wrong);
        Assert.Equal((kind, text, isError), (status.Kind, status.Text, status.IsError));
    }

    [Theory]
    [InlineData(true, false, 5_000L, "Отправляем…", false)]
    [InlineData(false, false, 1_500L, "Отправить ещё раз через 0:02", false)]
    [InlineData(false, true, 0L, "Отправить ещё раз", false)]
    [InlineData(false, false, -1L, "Отправить ещё раз", true)]
    public void Resend_waits_out_its_countdown_and_a_running_check(bool sending, bool confirming, long inMs, string text, bool enabled)
    {
        const long now = 1_000_000;
        Assert.Equal(new EmailResendLink(text, enabled), EmailSheetPresenter.Resend(sending, confirming, now + inMs, now));
    }

    [Fact]
    public void Failure_buttons_retry_after_the_wait_and_close_is_primary_only_without_retry_or_support()
    {
        const long now = 1_000_000;
        var waiting = EmailSheetPresenter.Failure(new EmailErrorInfo("t", "m", EmailIcon.Lock, now + 30_000, EmailRetry.SendCode), now, false);
        Assert.Equal(("Можно повторить через 0:30", true, false, false), (waiting.WaitText, waiting.ShowRetry, waiting.RetryEnabled, waiting.CloseIsPrimary));

        var support = EmailSheetPresenter.Failure(new EmailErrorInfo("t", "m", Support: true), now, false);
        Assert.Equal((false, true, false), (support.ShowRetry, support.SupportIsPrimary, support.CloseIsPrimary));

        var none = EmailSheetPresenter.Failure(new EmailErrorInfo("t", "m"), now, false);
        Assert.Null(none.WaitText);
        Assert.True(none.CloseIsPrimary);
    }

    [Theory]
    [InlineData("bad", "ivan@gmail.ru", EmailSlotKind.Error, "bad")]
    [InlineData(null, "ivan@gmail.com", EmailSlotKind.Fix, "@gmail.com?")]
    [InlineData(null, null, EmailSlotKind.Chips, "")]
    public void The_field_slot_shows_an_error_before_a_fix_before_domain_chips(string? error, string? fix, EmailSlotKind kind, string shown)
    {
        var slot = EmailSheetPresenter.EmailSlotFor(error, fix, ["gmail.com"]);
        Assert.Equal((kind, shown), (slot.Kind, slot.Kind == EmailSlotKind.Fix ? slot.FixDomain : slot.Text));
        Assert.Equal(EmailSlotKind.Hint, EmailSheetPresenter.EmailSlotFor(null, null, []).Kind);
    }

    [Theory]
    [InlineData(4, 12, 60, 68, 30)]
    [InlineData(6, 12, 47, 53, 30)]
    [InlineData(8, 8, 36, 48, 24)]
    [InlineData(12, 8, 36, 48, 24)]
    public void Code_cells_fit_the_sheet_width(int length, double gap, double width, double height, double font)
    {
        var cells = EmailSheetPresenter.CodeCells(length);
        Assert.Equal((gap, width, height, font), (cells.Gap, cells.Width, cells.Height, cells.FontSize));
        Assert.True((cells.Width + cells.Gap) * cells.Count - cells.Gap <= EmailSheetPresenter.ContentWidth);
    }

    [Theory]
    [InlineData(83, "1:23")]
    [InlineData(3720, "1 ч 2 мин")]
    [InlineData(3600, "1 ч")]
    [InlineData(-5, "0:00")]
    public void Countdown_reads_minutes_and_seconds_under_an_hour(long seconds, string text) =>
        Assert.Equal(text, EmailSheetPresenter.CountdownText(seconds));

    private static EmailConfig Restorable(bool? settingsRestore = true) =>
        new() { Enabled = true, RestoreMode = "email", SettingsRestore = settingsRestore, HomeRestoreFlag = true };

    [Theory]
    [InlineData(false, true, false, false, false, RestorePromoDecision.NotNow)]
    [InlineData(true, true, true, false, false, RestorePromoDecision.NotThisLaunch)]
    [InlineData(true, false, true, false, false, RestorePromoDecision.NotNow)]
    [InlineData(true, false, false, true, true, RestorePromoDecision.NotThisLaunch)]
    [InlineData(true, false, false, true, false, RestorePromoDecision.Show)]
    [InlineData(true, false, false, false, true, RestorePromoDecision.Show)]
    public void Restore_promo_waits_for_no_subscription_and_not_the_offer_after_onboarding(
        bool config, bool seen, bool active, bool afterOnboarding, bool homeOffer, RestorePromoDecision expected) =>
        Assert.Equal(expected, RestorePromoRule.Decide(config ? Restorable() : null, seen, active, afterOnboarding, homeOffer));

    [Fact]
    public void Restore_promo_needs_restoring_on_in_settings()
    {
        Assert.Equal(RestorePromoDecision.NotNow, RestorePromoRule.Decide(Restorable(null), false, false, false, false));
        Assert.Equal(RestorePromoDecision.NotNow,
            RestorePromoRule.Decide(new EmailConfig { Enabled = true, RestoreMode = "id", SettingsRestore = true }, false, false, false, false));
    }

    [Theory]
    [InlineData(false, false, false, true)]
    [InlineData(false, false, true, false)]
    [InlineData(true, false, false, false)]
    [InlineData(true, true, false, true)]
    public void Home_restore_link_shows_without_a_subscription_once_the_card_has_loaded_or_with_the_offer(
        bool active, bool offer, bool cardLoading, bool shown) =>
        Assert.Equal(shown, EmailEntryPoints.Compute(Restorable(), active, false, offer, false, cardLoading).HomeRestoreLink);

    [Fact]
    public void After_payment_the_invitation_needs_a_day_of_growth_and_stops_after_three_shows()
    {
        var memory = new EmailAfterPayMemory(new MemoryStore());
        const long t = 1_800_000_000;
        Assert.False(memory.Check(true, false, true, t));
        Assert.False(memory.Check(true, false, true, t + 86_399));
        var expire = t + 86_399 + 86_400;
        Assert.False(memory.Check(true, true, true, expire));

        expire += 86_400;
        for (var shown = 0; shown < EmailAfterPay.MaxShows; shown++)
        {
            Assert.True(memory.Check(true, false, true, expire), $"show {shown + 1}");
            memory.MarkShown(expire);
            Assert.False(memory.Check(true, false, true, expire));
            expire += 86_400;
        }
        Assert.False(memory.Check(true, false, true, expire + 86_400));
    }
}
