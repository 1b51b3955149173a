using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.ViewModels;
using TalriRia.Views;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>The routing tab: modes, sites and services, the routing data sync, the service check (jobs 24–26, 28).</summary>
public class RoutingTests
{
    private static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalriRia");

    /// <summary>The routing the VPN service stand-in holds, once it shows <paramref name="mode"/> (or after 5 s).</summary>
    private static async Task<JsonNode> ServiceRouting(string mode)
    {
        var pipe = Environment.GetEnvironmentVariable("TALRIRIA_SERVICE_PIPE") is { Length: > 0 } p ? p.Trim() : "TalriRiaManager";
        for (var i = 0; ; i++)
        {
            await using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
            await client.ConnectAsync(2000);
            await client.WriteAsync("{\"command\":\"state\",\"data\":{}}\n"u8.ToArray());
            var line = await new StreamReader(client).ReadLineAsync();
            var routing = JsonNode.Parse(line!)!["data"]!["routing"]!;
            if ((string?)routing["mode"] == mode || i == 50) return routing;
            await Task.Delay(100);
        }
    }

    private static async Task<MainViewModel> Loaded()
    {
        var vm = new MainViewModel(new VpnService());
        await vm.LoadMainData();
        Assert.NotEmpty(vm.SitesServices);
        return vm;
    }

    // ---- Each job through the view model, against the stand-ins ----

    [Fact]
    public async Task Choosing_a_mode_hands_it_to_the_VPN_service_and_smart_its_address_list()
    {
        var vm = new MainViewModel(new VpnService());

        vm.SelectMode(RoutingMode.Sites);
        Assert.Equal("sites", (string?)(await ServiceRouting("sites"))["mode"]);
        vm.SelectMode(RoutingMode.Smart);
        Assert.Equal(new GeoDataService().GetCIDRs().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length,
            (int)(await ServiceRouting("smart"))["geoipRanges"]!);
        vm.SelectMode(RoutingMode.Full);
        Assert.Equal("full", (string?)(await ServiceRouting("full"))["mode"]);
        Assert.Equal("full", new AppSettingsService().GetRoutingMode());
    }

    [Fact]
    public async Task A_user_who_never_chose_a_mode_starts_in_mains_default_and_Connect_hands_it_to_the_service()
    {
        new AppSettingsService().SaveSitesState(null!, [], []);
        await State("""{"routing":{"default_mode":0}}""");
        await State("""{"subscription":{"active":true}}""", Device);
        await new VpnService().SetRoutingModeAsync("full");
        try
        {
            var vm = await Loaded();
            Assert.Equal(RoutingMode.Smart, vm.SelectedRoutingMode);
            await vm.ToggleConnectionCommand.ExecuteAsync(null);
            Assert.True(vm.IsConnected, vm.ErrorDialogMessage);
            Assert.Equal("smart", (string?)(await ServiceRouting("smart"))["mode"]);
        }
        finally
        {
            await Service("disconnect");
            await State("""{"routing":null}""");
        }
    }

    [AvaloniaFact]
    public async Task Mains_routing_options_hide_the_tab_and_the_own_site_entry_and_keep_out_a_mode()
    {
        await State("""{"routing":{"show_mode_tab":false,"allowed_modes":[1,2],"allow_custom_domain":false}}""");
        try
        {
            var vm = await Loaded();
            var window = new MainWindow { DataContext = vm };
            window.Show();
            vm.NavigateToCommand.Execute(MainViewModel.PageSites);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();

            Assert.False(vm.IsModesTabVisible);
            Assert.False(window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "example.com").IsEffectivelyVisible);
            vm.SelectMode(RoutingMode.Full);
            vm.SelectMode(RoutingMode.Smart);
            Assert.Equal(RoutingMode.Full, vm.SelectedRoutingMode);
            window.Close();
        }
        finally
        {
            await State("""{"routing":null}""");
        }
    }

    [Fact]
    public async Task Two_services_and_an_own_site_survive_a_restart_and_reach_the_VPN_service()
    {
        var vm = await Loaded();
        foreach (var row in vm.SitesServices) row.IsEnabled = false;
        vm.SelectMode(RoutingMode.Full);
        foreach (var row in vm.SitesServices) row.IsEnabled = row.Key is "youtube" or "telegram";
        vm.NewSiteDomain = " https://www.Example.org/page ";
        await vm.AddSiteCommand.ExecuteAsync(null);

        var settings = new AppSettingsService();
        Assert.Equal(new[] { "youtube", "telegram" }, settings.GetSitesSelectedServices());
        Assert.Contains("example.org", settings.GetSitesCustomDomains());
        using (var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppData, "settings.json"))))
            Assert.Contains(file.RootElement.GetProperty("sites_custom_domains").EnumerateArray(), d => d.GetString() == "example.org");
        var routing = await ServiceRouting("sites");
        Assert.Equal(new[] { "youtube", "telegram" }, routing["services"]!.AsArray().Select(s => (string?)s));
        Assert.Contains("example.org", routing["domains"]!.AsArray().Select(s => (string?)s));

        var again = await Loaded();
        Assert.Equal(RoutingMode.Sites, again.SelectedRoutingMode);
        Assert.Equal(new[] { "youtube", "telegram" }, again.SitesServices.Where(r => r.IsEnabled).Select(r => r.Key));
        var own = Assert.Single(again.SitesCustomDomains, r => r.Domain == "example.org");
        await again.RemoveSiteCommand.ExecuteAsync(own);
        Assert.DoesNotContain("example.org", new AppSettingsService().GetSitesCustomDomains());
    }

    [Fact]
    public async Task Routing_data_sync_keeps_the_address_list_and_the_service_lists()
    {
        var api = new VpnService().ApiClient!;
        var version = "test-" + Guid.NewGuid().ToString("N");

        Assert.True(await new GeoDataService(api).SyncIfVersionChangedAsync(version, new AppSettingsService()));
        Assert.Equal(version, new AppSettingsService().GetGeoipCachedVersion());
        Assert.Equal(1200, new GeoDataService().GetCIDRs().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);

        Assert.True(await ServiceListCache.SyncIfChangedAsync(version, () => api.FetchServiceListsAsync()));
        Assert.Contains("youtube.com", ServiceListCache.ReadCached("youtube"));
        Assert.False(await ServiceListCache.SyncIfChangedAsync(version, () => throw new InvalidOperationException("no second fetch")));
    }

    [Fact]
    public async Task Service_check_lists_each_service_with_its_state_and_latency_and_a_stopped_address_fails()
    {
        int stopped;
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            stopped = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
        }
        await State($$$"""
            {"service_check":{"enabled":true,"items":[
              {"id":"youtube","title":"YouTube","url":"{tls}/generate_204","group":"Зарубежные"},
              {"id":"telegram","title":"Telegram","url":"{tls}/generate_204","group":"Зарубежные"},
              {"id":"gosuslugi","title":"Госуслуги","url":"https://127.0.0.1:{{{stopped}}}/","group":"Российские","local":true}]}}
            """);
        var vm = await Loaded();

        await vm.RunServiceCheckCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "Зарубежные", "Российские" }, vm.ServiceCheckSections.Select(s => s.Title));
        var rows = vm.ServiceCheckSections.SelectMany(s => s.Rows).ToDictionary(r => r.Item.Id);
        Assert.Equal(3, rows.Count);
        foreach (var id in new[] { "youtube", "telegram" })
        {
            Assert.True(rows[id].IsOk || rows[id].IsSlow);
            Assert.Matches(@"^\d+ мс$", rows[id].StatusDisplay);
        }
        Assert.True(rows["gosuslugi"].IsDown);
        Assert.Equal("Не отвечает", rows["gosuslugi"].StatusDisplay);
        Assert.Equal("Проверено без VPN", vm.ServiceCheckContextLine);
        Assert.Equal(ServiceCheckTexts.Defaults["hint_no_vpn"], vm.ServiceCheckHintText);
        Assert.False(vm.IsServiceCheckRecheckEnabled);
    }

    [Fact]
    public async Task With_the_vpn_up_from_an_earlier_run_and_main_failing_the_status_pill_checks_the_kept_list()
    {
        await State("""{"subscription":{"active":true}}""", Device);
        await Service("disconnect");
        await (await Loaded()).ToggleConnectionCommand.ExecuteAsync(null); // keeps /main's service check
        var url = Environment.GetEnvironmentVariable("TALRIRIA_API_URL");
        Environment.SetEnvironmentVariable("TALRIRIA_API_URL", "http://127.0.0.1:9");
        try
        {
            var vm = new MainViewModel(new VpnService());
            await vm.LoadMainData();
            // The start's vpn_status step.
            await (Task)typeof(MainViewModel).GetMethod("RefreshStatusAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, null)!;
            Assert.True(vm.IsMainError);
            Assert.True(vm.IsConnected);

            await vm.ShowHealthDiagnosisCommand.ExecuteAsync(null);
            Assert.True(vm.IsSheetServiceCheck);
            Assert.Equal(["youtube", "telegram", "discord", "gosuslugi"], vm.ServiceCheckSections.SelectMany(s => s.Rows).Select(r => r.Item.Id));
            Assert.Equal(VpnHealth.None, vm.Health);
            for (var i = 0; i < 100 && vm.IsServiceCheckRunning; i++) await Task.Delay(100);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TALRIRIA_API_URL", url);
            await Service("disconnect");
        }
    }

    [AvaloniaFact]
    public void Turning_smart_mode_off_asks_first_in_the_windows_overlay()
    {
        new AppSettingsService().SetSmartModeSuppressAgitation(false);
        var vm = new MainViewModel(new VpnService());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        vm.SelectMode(RoutingMode.Smart);
        Control Confirm() => window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "Выключить Умный режим?");

        vm.RequestSmartModeToggle(false);
        Assert.True(Confirm().IsEffectivelyVisible);
        vm.SmartModeKeepCommand.Execute(null);
        Assert.False(Confirm().IsEffectivelyVisible);
        Assert.Equal(RoutingMode.Smart, vm.SelectedRoutingMode);

        vm.RequestSmartModeToggle(false);
        vm.SmartModeDoNotShowCommand.Execute(null);
        Assert.Equal(RoutingMode.Full, vm.SelectedRoutingMode);
        vm.SelectMode(RoutingMode.Smart);
        vm.RequestSmartModeToggle(false);
        Assert.False(vm.IsSmartModeDialogVisible);
        Assert.Equal(RoutingMode.Full, vm.SelectedRoutingMode);
        new AppSettingsService().SetSmartModeSuppressAgitation(false);
    }

    // ---- The rules these jobs rest on ----

    [Theory]
    [InlineData("example.com", "example.com")]
    [InlineData("  HTTPS://www.Example.com/path?q=1 ", "example.com")]
    [InlineData("sub.example.co.uk.", "sub.example.co.uk")]
    [InlineData("ПРИМЕР.рф", "пример.рф")]
    [InlineData("xn--e1afmkfd.xn--p1ai", "пример.рф")]
    [InlineData("localhost", null)]
    [InlineData("127.0.0.1", null)]
    [InlineData("not a domain", null)]
    [InlineData("", null)]
    public void Own_sites_are_kept_as_host_names(string raw, string? expected) =>
        Assert.Equal(expected, MainViewModel.NormalizeDomain(raw));

    [Fact]
    public async Task Switching_a_service_on_moves_to_the_sites_mode_and_off_keeps_the_mode()
    {
        var vm = await Loaded();
        foreach (var row in vm.SitesServices) row.IsEnabled = false;
        vm.SelectMode(RoutingMode.Full);

        vm.SitesServices[0].IsEnabled = true;
        Assert.Equal(RoutingMode.Sites, vm.SelectedRoutingMode);
        vm.SelectMode(RoutingMode.Smart);
        vm.SitesServices[0].IsEnabled = false;
        Assert.Equal(RoutingMode.Smart, vm.SelectedRoutingMode);
        Assert.Empty(new AppSettingsService().GetSitesSelectedServices());
    }

    [Fact]
    public async Task A_too_short_address_list_keeps_the_previous_one_and_without_any_the_shipped_list_is_used()
    {
        var api = new VpnService().ApiClient!;
        var settings = new AppSettingsService();
        Assert.True(await new GeoDataService(api).SyncIfVersionChangedAsync("test-" + Guid.NewGuid().ToString("N"), settings));
        var kept = new GeoDataService().GetCIDRs();
        try
        {
            await State("""{"geoip":{"count":10}}""");
            var geo = new GeoDataService(api);
            var version = "test-" + Guid.NewGuid().ToString("N");
            Assert.False(await geo.SyncIfVersionChangedAsync(version, settings));
            Assert.NotEqual(version, settings.GetGeoipCachedVersion());
            Assert.Equal(kept, geo.GetCIDRs());
        }
        finally
        {
            await State("""{"geoip":{"count":1200}}""");
        }

        File.Delete(Path.Combine(AppData, "net_cache.dat"));
        var shipped = new GeoDataService().GetCIDRs().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.NotEmpty(shipped);
        Assert.All(shipped, line => Assert.Matches(@"^\d{1,3}(\.\d{1,3}){3}/\d{1,2}$", line.Trim()));
    }

    [Theory]
    [InlineData(true, 1.5, 1.5, ServiceCheckState.Ok, 1500)]
    [InlineData(true, 1.6, 1.5, ServiceCheckState.Slow, 1600)]
    [InlineData(true, 0.0002, 1.5, ServiceCheckState.Ok, 1)]
    [InlineData(false, 0.1, 1.5, ServiceCheckState.Down, 0)]
    [InlineData(true, -1, 1.5, ServiceCheckState.Down, 0)]
    public void A_probe_is_ok_up_to_the_slow_mark_then_slow_and_down_without_an_answer(bool responded, double seconds, double slowAfter,
        ServiceCheckState state, int ms) =>
        Assert.Equal(new ServiceCheckVerdict(state, ms), ServiceCheckRule.Verdict(responded, seconds, slowAfter));

    [Theory]
    [InlineData(0, 0, true, ServiceCheckHint.None)]
    [InlineData(2, 0, false, ServiceCheckHint.TurnOnVpn)]
    [InlineData(2, 1, true, ServiceCheckHint.ChangeServer)]
    [InlineData(2, 2, true, ServiceCheckHint.LocalOnly)]
    public void The_hint_follows_what_failed_and_whether_the_VPN_was_on(int failed, int failedLocal, bool viaVpn, ServiceCheckHint hint) =>
        Assert.Equal(hint, ServiceCheckRule.Hint(failed, failedLocal, viaVpn));

    [Fact]
    public void The_check_list_takes_only_good_https_items_and_falls_back_to_the_built_in_one()
    {
        var config = new ServiceCheckConfig
        {
            SlowMs = 5000, TimeoutMs = 2000,
            Items =
            [
                new() { Id = "a", Title = "A", Url = "http://127.0.0.1/" },
                new() { Id = "a", Title = "A", Url = "https://127.0.0.1:1/" },
                new() { Id = "a", Title = "A again", Url = "https://127.0.0.1:2/" },
                new() { Id = "B!", Title = "B", Url = "https://127.0.0.1:3/" },
            ]
        };
        var settings = ServiceCheckRule.Settings(config);

        var item = Assert.Single(settings.Items);
        Assert.Equal(new Uri("https://127.0.0.1:1/"), item.Url);
        Assert.Equal((2.0, 2.0), (settings.SlowAfter, settings.Timeout));
        Assert.Equal(ServiceCheckRule.Defaults, ServiceCheckRule.Settings(new ServiceCheckConfig { Items = [new() { Id = "x" }] }).Items);
    }

    [Fact]
    public void Failed_services_go_first_when_asked_and_sections_keep_their_first_order()
    {
        string[] ids = ["a", "b", "c", "d"];
        Assert.Equal(new[] { "b", "d", "a", "c" }, ServiceCheckRule.Order(ids, new HashSet<string> { "b", "d" }, failedFirst: true));
        Assert.Equal(ids, ServiceCheckRule.Order(ids, new HashSet<string> { "b" }, failedFirst: false));

        var sections = ServiceCheckRule.Sections(new (string Id, string? Group)[] { ("a", "RU"), ("b", null), ("c", "World"), ("d", "RU") }, r => r.Group);
        Assert.Equal(new string?[] { null, "RU", "World" }, sections.Select(s => s.Name));
        Assert.Equal(new[] { "a", "d" }, sections[1].Rows.Select(r => r.Id));
    }
}
