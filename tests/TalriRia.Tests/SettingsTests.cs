using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalriRia.Services;
using TalriRia.Services.Avatar;
using TalriRia.Services.Email;
using TalriRia.ViewModels;
using TalriRia.Views;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>The tests below change this device's always-on state in the stand-ins, so they run alone.</summary>
[CollectionDefinition(nameof(SettingsTests), DisableParallelization = true)]
public class SettingsStandInCollection;

/// <summary>The Settings tab (jobs 35, 45, 47's row, 49) through its page and MainViewModel, then the rules they rest on.</summary>
[Collection(nameof(SettingsTests))]
public class SettingsTests
{
    /// <summary>What the VPN service stand-in was last told about always-on.</summary>
    private static async Task<string> ServiceAlwaysOn() => (await Service("state")).GetProperty("alwaysOn").GetRawText();

    private static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (await done()) return;
        }
        throw new TimeoutException();
    }

    private static SettingsPage Page(MainViewModel vm)
    {
        var page = new SettingsPage { DataContext = vm };
        new Window { Content = page }.Show();
        Dispatcher.UIThread.RunJobs();
        return page;
    }

    // ---- Each job through the Settings page / view model ----

    [AvaloniaFact]
    public void Dark_theme_is_applied_at_once_saved_and_applied_again_at_the_next_start()
    {
        var app = Application.Current!;
        var page = Page(new MainViewModel(new VpnService()));
        try
        {
            page.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = (int)AppTheme.Dark;

            Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
            Assert.Equal(AppTheme.Dark, new AppSettingsService().GetTheme());
            app.RequestedThemeVariant = ThemeVariant.Default;
            typeof(App).GetMethod("ApplyThemeFromSettings", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, null);
            Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
        }
        finally { ((App)app).SetAndSaveTheme(AppTheme.Auto); }
    }

    [AvaloniaFact]
    public async Task Always_on_is_kept_where_the_server_allows_it_and_refused_where_it_does_not()
    {
        try
        {
            await State("""{"always_on":{"enabled":true,"sub_guard":true,"dead_after_s":300}}""", Device);
            var vm = new MainViewModel(new VpnService());
            await vm.LoadMainData();
            vm.IsAlwaysOnVpnEnabled = true;
            await Until(async () => await ServiceAlwaysOn() == """{"em":true,"scg":true,"deadAfter":300}""");

            var next = new MainViewModel(new VpnService());
            await next.LoadMainData();
            Assert.True(next.IsAlwaysOnVpnEnabled);

            await State("""{"always_on":false}""", Device);
            await next.LoadMainData();
            Assert.False(next.IsAlwaysOnAllowed);
            next.IsAlwaysOnVpnEnabled = true;
            Assert.False(next.IsAlwaysOnVpnEnabled);
            await Until(async () => await ServiceAlwaysOn() == """{"em":false,"scg":false,"deadAfter":180}""");
        }
        finally
        {
            await State("""{"always_on":null}""", Device);
            new AppSettingsService().SetAlwaysOnVpnEnabled(false);
        }
    }

    [AvaloniaFact]
    public void Tray_status_icon_switch_is_saved_and_read_at_the_next_start()
    {
        var vm = new MainViewModel(new VpnService());
        var tray = Page(vm).GetVisualDescendants().OfType<ToggleSwitch>()
            .Single(t => t.GetVisualParent() is Grid g && g.Children.OfType<TextBlock>().Any(b => b.Text == "Значок статуса в трее"));
        try
        {
            tray.IsChecked = false;

            Assert.False(vm.IsTrayStatusIconEnabled);
            Assert.False(new AppSettingsService().GetTrayStatusIconEnabled());
            Assert.False(new MainViewModel(new VpnService()).IsTrayStatusIconEnabled);
        }
        finally { vm.SetTrayStatusIconEnabled(true); }
    }

    [AvaloniaFact]
    public async Task Window_size_is_kept_to_the_portrait_aspect_and_opens_at_it_next_start()
    {
        var vm = new MainViewModel(new VpnService());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var width = window.Width >= 400 ? 380 : 420;

        // A resize off the aspect, as the window manager hands it on: the width, then the height.
        window.Width = width;
        Dispatcher.UIThread.RunJobs();
        window.Height = 500;
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(width, window.Width);
        Assert.True(window.Height > 600, window.Height.ToString());
        await Until(() => Task.FromResult(new AppSettingsService().GetWindowSize()?.Width == width));
        var next = new MainWindow { DataContext = vm };
        next.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((window.Width, window.Height), (next.Width, next.Height));
    }

    [AvaloniaFact]
    public async Task Update_check_row_follows_main_and_reports_the_latest_version()
    {
        try
        {
            var vm = new MainViewModel(new VpnService());
            await State("""{"update_check_row":false}""", Device);
            await vm.LoadMainData();
            Assert.False(vm.IsUpdateCheckRowVisible);

            await State("""{"update_check_row":true}""", Device);
            await vm.LoadMainData();
            Assert.True(vm.IsUpdateCheckRowVisible);
            await vm.CheckForUpdatesCommand.ExecuteAsync(null);
            Assert.Equal(Services.Update.UpdateCheckTexts.Latest, vm.UpdateCheckStatus);
        }
        finally { await State("""{"update_check_row":null}""", Device); }
    }

    // ---- AlwaysOnGate and AlwaysOnSubGuard ----

    private static JsonElement? Field(string? json) => json == null ? null : JsonDocument.Parse(json).RootElement;

    [Theory]
    [InlineData("true", true)]
    [InlineData("""{"enabled":true,"sub_guard":false}""", true)]
    [InlineData(null, false)]
    [InlineData("false", false)]
    [InlineData("\"true\"", false)]
    [InlineData("1", false)]
    [InlineData("""{"enabled":"true"}""", false)]
    [InlineData("""{"sub_guard":true}""", false)]
    public void Gate_allows_only_a_literal_true_or_enabled_true(string? json, bool allowed)
    {
        Assert.Equal(allowed, AlwaysOnGate.Allowed(Field(json)));
        Assert.Equal(allowed, AlwaysOnGate.Effective(AlwaysOnGate.Allowed(Field(json)), true));
        Assert.False(AlwaysOnGate.Effective(AlwaysOnGate.Allowed(Field(json)), false));
    }

    [Fact]
    public void Guard_config_takes_what_is_valid_one_field_at_a_time_and_survives_storage()
    {
        var cfg = AlwaysOnSubGuardConfig.Parse(Field("""{"sub_guard":true,"remind_days":[5,0,"2",5,1,31,7,9,3,2],"dead_after_s":90.9}"""));
        Assert.True(cfg.SubGuard);
        Assert.Equal([9, 7, 5, 3, 1], cfg.RemindDays);
        Assert.Equal(90, cfg.DeadAfterS);
        Assert.Equal(cfg, AlwaysOnSubGuardConfig.FromJson(cfg.ToJson()));

        var loose = AlwaysOnSubGuardConfig.Parse(Field("""{"sub_guard":"true","remind_days":[0,40],"dead_after_s":5000}"""));
        Assert.Equal(new AlwaysOnSubGuardConfig(false, [3, 1], 1800), loose);
        Assert.Equal(60, AlwaysOnSubGuardConfig.Parse(Field("""{"dead_after_s":20}""")).DeadAfterS);
        Assert.Equal(AlwaysOnSubGuardConfig.Off, AlwaysOnSubGuardConfig.Parse(Field("true")));
        Assert.Equal(AlwaysOnSubGuardConfig.Off, AlwaysOnSubGuardConfig.FromJson("{broken"));
        Assert.NotSame(AlwaysOnSubGuardConfig.DefaultRemindDays, AlwaysOnSubGuardConfig.DefaultRemindDays);
    }

    [Fact]
    public void Service_payload_needs_the_gate_and_the_switch_and_the_guard_its_server_flag()
    {
        var guard = new AlwaysOnSubGuardConfig(true, [3, 1], 300);
        Assert.Equal((true, true, 300), AlwaysOnSubGuard.ServicePayload(true, true, guard));
        Assert.Equal((true, false, 180), AlwaysOnSubGuard.ServicePayload(true, true, guard with { SubGuard = false }));
        Assert.Equal((false, false, 180), AlwaysOnSubGuard.ServicePayload(false, true, guard));
        Assert.Equal((false, false, 180), AlwaysOnSubGuard.ServicePayload(true, false, guard));
        Assert.True(AlwaysOnSubGuard.Active(true, true, guard));
        Assert.False(AlwaysOnSubGuard.Active(true, true, guard with { SubGuard = false }));
    }

    [Fact]
    public void Reminder_is_due_once_for_the_smallest_threshold_crossed()
    {
        const long now = 1_000_000_000, day = 86_400;
        int[] days = [3, 1];
        Assert.Equal((3, 3), AlwaysOnSubGuard.DueReminder(now + day * 5 / 2, now, days, []));
        Assert.Equal((1, 1), AlwaysOnSubGuard.DueReminder(now + day / 2, now, days, []));
        Assert.Null(AlwaysOnSubGuard.DueReminder(now + day * 4, now, days, []));
        Assert.Null(AlwaysOnSubGuard.DueReminder(now - 1, now, days, []));
        Assert.Null(AlwaysOnSubGuard.DueReminder(0, now, days, []));
        // A reminder at 1 day also stands for the 3-day one.
        var shown = AlwaysOnSubGuard.MarkShown(days, [], 1);
        Assert.Equal([3, 1], shown);
        Assert.Null(AlwaysOnSubGuard.DueReminder(now + day / 2, now, days, shown));
        Assert.Equal([3], AlwaysOnSubGuard.MarkShown(days, [], 3));
    }

    [Theory]
    [InlineData(false, false, false, true, true, true)]
    [InlineData(false, false, false, false, true, false)]
    [InlineData(true, true, true, false, false, true)]
    [InlineData(true, false, true, false, false, false)]
    [InlineData(true, true, false, false, false, false)]
    [InlineData(false, true, true, false, false, false)]
    public void Reminder_is_left_to_renewal_nudges_or_to_a_recurring_subscription(
        bool enabled, bool preToast, bool preDays, bool skipRecurring, bool recurring, bool skip) =>
        Assert.Equal(skip, AlwaysOnSubGuard.SkipForRenewalNudges(enabled, preToast, preDays, skipRecurring, recurring));

    [Theory]
    [InlineData(0, "Подписка закончится через 1 день")]
    [InlineData(2, "Подписка закончится через 2 дня")]
    [InlineData(5, "Подписка закончится через 5 дней")]
    [InlineData(11, "Подписка закончится через 11 дней")]
    [InlineData(21, "Подписка закончится через 21 день")]
    [InlineData(112, "Подписка закончится через 112 дней")]
    public void Reminder_title_counts_days_in_russian(int days, string title) =>
        Assert.Equal(title, AlwaysOnSubGuard.ReminderTitle(days));

    // ---- ProfileRule (the header) ----

    private static EmailConfig Mail(bool linked, string? email = null, string? masked = null, bool enabled = true) =>
        new() { Enabled = enabled, Linked = linked, Email = email, EmailMasked = masked };

    [Fact]
    public void Header_email_is_the_linked_address_full_first_else_masked()
    {
        Assert.Equal("a@b.ru", ProfileRule.Email(Mail(true, " a@b.ru ", "a***@b.ru")));
        Assert.Equal("a***@b.ru", ProfileRule.Email(Mail(true, "  ", "a***@b.ru")));
        Assert.Null(ProfileRule.Email(Mail(false, "a@b.ru")));
        Assert.Null(ProfileRule.Email(Mail(true, "a@b.ru", enabled: false)));
    }

    [Theory]
    [InlineData("2026-01-10", "2026-01-10T20:00", null)]
    [InlineData("2026-01-10", "2026-03-11", "60 дн.")]
    [InlineData("2026-01-10", "2026-04-05", "2 месяца")]
    [InlineData("2026-01-10", "2027-03-10", "1 год 2 мес")]
    [InlineData("2026-01-10", "2028-01-10", "2 года")]
    public void Term_left_is_in_days_up_to_60_then_in_whole_months_and_years(string now, string until, string? words) =>
        Assert.Equal(words, ProfileRule.Left(DateTime.Parse(now), DateTime.Parse(until)));

    [Fact]
    public void Header_shows_the_email_or_offers_to_save_or_restore()
    {
        var utc = TimeZoneInfo.Utc;
        long now = new DateTimeOffset(2026, 8, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        long expire = now + 3 * 86_400;

        var linked = ProfileRule.Compute("a@b.ru", true, expire, now, "", utc);
        Assert.Equal(("a@b.ru", false), (linked.Title, linked.Passive));
        Assert.Contains("4 августа 2026", linked.Subtitle);
        Assert.Equal(ProfileTexts.SaveTitle, ProfileRule.Compute(null, true, expire, now, "", utc).Title);
        Assert.Equal(ProfileTexts.RestoreTitle, ProfileRule.Compute(null, false, null, now, "Панель", utc).Title);
        Assert.Equal("Панель", ProfileRule.Compute(null, false, null, now, " Панель ", utc).HubSubtitle);
        Assert.True(ProfileRule.Compute(null, true, expire, now, "", utc, emailAvailable: false).Passive);
        Assert.True(ProfileRule.Compute(null, true, expire, now, "", utc, offer: ProfileOffer.None).Passive);
    }
}
