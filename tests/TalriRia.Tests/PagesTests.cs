using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.Services.ServerPage;
using TalriRia.Services.VpnApi;
using TalriRia.ViewModels;
using TalriRia.Views;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;
using MainData = TalriRia.Services.VpnApi.MainData;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>
/// Onboarding and the server-driven launch and profile pages (jobs 37–39),
/// through MainViewModel and the window; then the rules they rest on. The launch page test sets this
/// device's stand-in state, so the class runs with the other stand-in-state tests, alone.
/// </summary>
[Collection(nameof(SubscriptionTests))]
public class PagesTests
{
    private static Task DeviceState(string patch) => State(patch, Device);

    /// <summary>A view model whose /main names a profile page (no stand-in needed).</summary>
    private static MainViewModel WithProfilePage(string link = "https://pages.test/profile")
    {
        new AppSettingsService().MarkOnboardingShown();
        return new MainViewModel(new VpnService())
        {
            MainData = new MainResponse { Main = new MainData { ProfilePage = new ProfilePageSpec { Link = link } } }
        };
    }

    // ---- Each job through the program ----

    [AvaloniaFact]
    public void Onboarding_shows_at_first_start_and_not_again_after_Skip()
    {
        new AppSettingsService().ResetOnboardingShown();
        var vm = new MainViewModel(new VpnService());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Assert.True(window.GetVisualDescendants().OfType<OnboardingOverlay>().Single().IsEffectivelyVisible);

        vm.FinishOnboarding(0, userSkipped: true);

        Assert.DoesNotContain(window.GetVisualDescendants().OfType<OnboardingOverlay>(), o => o.IsEffectivelyVisible);
        Assert.False(new MainViewModel(new VpnService()).IsOnboardingPending);
    }

    [AvaloniaFact]
    public async Task A_launch_page_from_main_shows_once_per_its_rule()
    {
        new AppSettingsService().MarkOnboardingShown();
        var id = "test-" + Guid.NewGuid().ToString("N")[..8];
        await DeviceState($$"""{"launch_page":{"id":"{{id}}","link":"/pages/launch","delay_s":0,"max_shows":1},"info":null}""");
        try
        {
            var first = new MainViewModel(new VpnService());
            await first.LoadMainData();
            Assert.True(first.IsPageWindowVisible);
            Assert.True(first.OnPageWindowEscape());
            Assert.False(first.IsPageWindowVisible);

            var second = new MainViewModel(new VpnService());
            await second.LoadMainData();
            Assert.False(second.IsPageWindowVisible);
        }
        finally
        {
            await DeviceState("""{"launch_page":null}""");
        }
    }

    [AvaloniaFact]
    public async Task A_launch_screen_widget_shows_the_widget_news_card_whose_button_turns_the_widget_on()
    {
        new AppSettingsService().MarkOnboardingShown();
        await DeviceState($$"""{"launch_page":{"id":"test-{{Guid.NewGuid():N}}","screen":"widget","delay_s":0},"info":null}""");
        var vm = new MainViewModel(new VpnService());
        try
        {
            vm.SetDesktopWidgetEnabled(false, "test");
            var window = new MainWindow { DataContext = vm };
            window.Show();
            await vm.LoadMainData();
            Assert.True(window.GetVisualDescendants().OfType<WidgetNewsOverlay>().Single().IsEffectivelyVisible);

            vm.EnableDesktopWidgetCommand.Execute(null);

            Assert.False(vm.IsWidgetNewsVisible);
            Assert.True(vm.IsDesktopWidgetEnabled);
        }
        finally
        {
            vm.SetDesktopWidgetEnabled(false, "test");
            await DeviceState("""{"launch_page":null}""");
        }
    }

    [AvaloniaFact]
    public async Task A_launch_page_waits_while_the_email_sheet_was_open_within_a_minute()
    {
        new AppSettingsService().MarkOnboardingShown();
        await DeviceState($$"""{"launch_page":{"id":"test-{{Guid.NewGuid():N}}","link":"/pages/launch","delay_s":0},"info":null}""");
        try
        {
            var vm = new MainViewModel(new VpnService());
            vm.OpenEmailSheetCommand.Execute("link");
            vm.IsEmailSheetVisible = false;
            await vm.LoadMainData();
            Assert.False(vm.IsPageWindowVisible);
        }
        finally
        {
            await DeviceState("""{"launch_page":null}""");
        }
    }

    [AvaloniaFact]
    public async Task The_profile_pages_close2_support_command_opens_the_Support_tab()
    {
        var vm = WithProfilePage();
        vm.NavigateToCommand.Execute(MainViewModel.PageSettings);
        Assert.True(vm.IsPageWindowVisible);

        await vm.HandleDismissUri("dismiss://close2?open=support");

        Assert.False(vm.IsPageWindowVisible);
        Assert.True(vm.IsSupportPage);
    }

    // ---- Rules and branches ----

    [AvaloniaTheory]
    [InlineData("dismiss://close2", false)]
    [InlineData("dismiss://close2?open=nonsense", true)]
    [InlineData("dismiss://close2?open=paywall", false)]
    public async Task Page_addresses_close_the_page_reject_unknown_commands_and_open_plan_choice(string uri, bool stillOpen)
    {
        var vm = WithProfilePage();
        vm.NavigateToCommand.Execute(MainViewModel.PageSettings);

        await vm.HandleDismissUri(uri);

        Assert.Equal(stillOpen, vm.IsPageWindowVisible);
        Assert.True(vm.IsSettingsPage);
        Assert.Equal(uri.EndsWith("paywall"), vm.IsSubscriptionPageVisible);
    }

    [AvaloniaFact]
    public async Task A_close2_address_with_no_page_open_does_nothing()
    {
        var vm = WithProfilePage();
        await vm.HandleDismissUri("dismiss://close2?open=support");
        Assert.True(vm.IsHomePage);
    }

    [AvaloniaFact]
    public void A_page_that_cannot_be_shown_offers_retry_and_the_native_profile()
    {
        var vm = WithProfilePage();
        vm.NavigateToCommand.Execute(MainViewModel.PageSettings);

        vm.PageWebHooks.WebViewFailed();

        Assert.True(vm.IsPageFailed);
        Assert.Equal(PageTexts.Title(PageErrorKind.Timeout), vm.PageErrorTitle);
        Assert.Equal("Код: WEB-1002", vm.PageErrorCode);
        Assert.True(vm.CanOpenPageNative);
        vm.OpenPageNativeCommand.Execute(null);
        Assert.False(vm.IsPageWindowVisible);
        Assert.True(vm.IsSettingsPage);
    }

    [Fact]
    public void Launch_page_plans_need_an_id_a_web_link_and_no_client_screen()
    {
        var none = new Dictionary<string, double>();
        var zero = new Dictionary<string, int>();
        LaunchPageRule.PagePlan? Plan(string json) =>
            LaunchPageRule.PagePlanOf(LaunchPageConfig.Parse(JsonDocument.Parse(json).RootElement)!, none, zero, 1000);

        var plan = Plan("""{"id":"a","link":"https://p.test/x","web_style":"half","alt":["https://q.test/","http://r.test/"],"delay_s":45}""")!;
        Assert.Equal(["https://p.test/x", "https://q.test/"], plan.Addresses);
        Assert.Equal(PageWindowStyle.Half, plan.Style);
        Assert.Equal(30000, plan.DelayMs);
        Assert.Null(Plan("""{"link":"https://p.test/x"}"""));
        Assert.Null(Plan("""{"id":"a","link":"ftp://p.test/x"}"""));
        Assert.Null(Plan("""{"id":"a","link":"https://p.test/x","screen":"email"}"""));
    }

    [Theory]
    [InlineData(null, null, 0, 2000, true)]         // never shown
    [InlineData(null, null, 1, 1_000_000, false)]   // shown, no interval: never again
    [InlineData(24.0, null, 1, 1000 + 86399, false)]
    [InlineData(24.0, null, 1, 1000 + 86400, true)]
    [InlineData(24.0, 2.0, 2, 1_000_000, false)]    // show limit reached
    public void Launch_pages_are_due_by_interval_and_show_limit(double? everyHours, double? maxShows, int shownCount, double nowSec, bool due)
    {
        var config = new LaunchPageConfig(Id: "a", EveryHours: everyHours, MaxShows: maxShows);
        var shownAt = shownCount == 0 ? new Dictionary<string, double>() : new Dictionary<string, double> { ["a"] = 1000 };
        Assert.Equal(due, LaunchPageRule.Due(config, "a", shownAt, new Dictionary<string, int> { ["a"] = shownCount }, nowSec));
    }

    [Theory]
    [InlineData("dismiss://close2?open=Support", PageCommandKind.Support)]
    [InlineData("x-app://close2?open=link&url=https://p.test/a&stay=1", PageCommandKind.Link)]
    public void Close2_addresses_in_any_app_scheme_carry_a_command(string uri, PageCommandKind kind) =>
        Assert.Equal(kind, Assert.IsType<PageParsed.Command>(PageBridge.Parse(uri)).Value.Kind);
}
