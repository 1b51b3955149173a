using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sentry;
using TalriRia.Services;
using TalriRia.Services.LogShip;
using TalriRia.Services.NetProbe;
using TalriRia.ViewModels;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>Background jobs (50–53, 7): log shipping, the network probe, error reports, the memory watchdog,
/// and the rules they rest on.</summary>
public class BackgroundTests
{

    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(200))
        {
            var value = await read();
            if (done(value) || DateTime.UtcNow > end) return value;
        }
    }

    private static async Task<JsonNode> StandIn(string path) => JsonNode.Parse(await Http.GetStringAsync(Api + path))!;

    [Fact]
    public async Task Log_outbox_ships_redacted_lines_to_the_stand_in()
    {
        LogShipService.Instance.Start(new VpnService(), () => false);
        var session = LogSession.NewProcess();
        var engine = new LogShipEngine(
            new LogOutbox(Directory.CreateTempSubdirectory("logship").FullName, 1 << 20, new MemorySeqStore()),
            new LogUploadPolicy(new MemorySeqStore()), new LogShipService.Transport(LogShipService.Instance),
            () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), () => new LogDevice("os", "model", "app"),
            session, 1, (_, _) => { });
        engine.SetRedactNames([("test-host", "<host>")]);
        engine.ApplyConfig(LogShipConfig.ParseJson("""{"enabled":true,"path":"/client_logs"}"""));
        engine.Record("vpn_on", @"on test-host by jo@example.com from C:\Users\Jo Smith\app token=s3cr3t", 1);
        engine.Record("app_env", "build=1", 2);

        Assert.StartsWith("sent 2 [1..2]", await engine.TickAsync());
        Assert.Equal(0, engine.Outbox.PendingCount());
        var batch = (await StandIn("/_test/logs"))["client_logs"]!.AsArray()
            .Single(b => (string?)b!["session_id"] == session.Id)!;
        Assert.Equal(Device, (string?)batch["vendor"]);
        Assert.Equal(["vpn", "app"], batch["entries"]!.AsArray().Select(e => (string)e!["cat"]!));
        Assert.Equal(@"on <host> by <mail> from C:\Users\<user>\app token=<hid>", (string?)batch["entries"]![0]!["msg"]);
        // A base URL override is where the signed post goes, not the current domain.
        var elsewhere = await new VpnService().ApiClient!.PostSignedAsync("client_logs", new Dictionary<string, object>(), default, Api + "/elsewhere/");
        Assert.Equal(404, elsewhere!.Status);
    }

    [Fact]
    public async Task Bypass_events_of_a_disconnect_still_reach_the_support_log_and_the_journal_once()
    {
        MainViewModel.StartTesterJournal(); // it loads what earlier runs left in the journal's folder
        try
        {
            await State("""{"subscription":{"active":true}}""", Device);
            await Service("disconnect");
            await Service("desync_events"); // what earlier tests left in the service's journal
            var since = DateTime.Now;
            var vpn = new VpnService();
            var vm = new MainViewModel(vpn);
            LogShipService.Instance.Start(vpn, () => vm.IsConnected);
            await vm.LoadMainData(); // its bypass profile goes to the service at Connect
            await vm.ToggleConnectionCommand.ExecuteAsync(null);
            await vm.ToggleConnectionCommand.ExecuteAsync(null);
            Assert.False(vm.IsConnected);

            var stops = await Until(() => Task.FromResult(TesterJournal.Instance.Filtered("desync")
                .Count(e => e.Time >= since && e.Text == "engine_stop: disconnect")), n => n > 0);
            Assert.Equal(1, stops);
            Assert.DoesNotContain(TesterJournal.Instance.Snapshot(), e => e.Time >= since && e.Text.StartsWith("desync_"));
            SupportLogService.Instance.WaitIdle(2000);
            Assert.Contains(" desync_engine_stop disconnect\n", SupportLogService.Instance.ExportText());
        }
        finally { TesterJournal.Configure(false, ""); }
    }

    [Fact]
    public async Task Net_probe_goes_out_once_per_network_per_day()
    {
        new AppSettingsService().SetNetProbeSent(null); // a new day for this device
        var since = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        async Task<int> Sent() => (await StandIn("/_test/logs"))["net_probe"]!.AsArray()
            .Count(p => (string?)p!["vendor"] == Device && (long)p["received_at"]! >= since);
        using var block = JsonDocument.Parse("""{"enabled":true,"path":"/net_probe"}""");
        NetProbeService.Instance.Start(new VpnService());

        NetProbeService.Instance.ApplyMain(block.RootElement);
        Assert.Equal(1, await Until(Sent, n => n > 0));
        var marks = await Until(() => Task.FromResult(new AppSettingsService().GetNetProbeSent()), m => m != null);
        Assert.Contains(marks!.Keys, k => k.StartsWith("wifi|"));

        // Another pass on the same network (as after a network change): measured, not sent.
        var runs = await Until(ProbeRuns, n => n > 0);
        NetProbeService.Instance.ApplyMain(block.RootElement);
        await Until(ProbeRuns, n => n > runs);
        await Task.Delay(2500);
        Assert.Equal(1, await Sent());
    }

    /// <summary>Finished measurements in the VPN service stand-in.</summary>
    private static async Task<int> ProbeRuns() =>
        (await Service("state")).GetProperty("probes").EnumerateArray().Count(p => p.GetProperty("done").GetBoolean());

    [Fact]
    public async Task Error_reports_reach_the_stand_in_when_the_dsn_setting_points_there()
    {
        Assert.Null(TalriRia.Program.InitSentry()); // the built-in placeholder: Sentry stays off
        var marker = Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable("TALRIRIA_SENTRY_DSN", $"http://testkey@{new Uri(Api).Authority}/15");
        try
        {
            using (TalriRia.Program.InitSentry())
            {
                ErrorReporter.ApiError("main", new HttpRequestException("refused " + marker), "test");
                await SentrySdk.FlushAsync(TimeSpan.FromSeconds(10));
            }
        }
        finally { Environment.SetEnvironmentVariable("TALRIRIA_SENTRY_DSN", null); }

        var events = await Until(async () => (await StandIn("/_test/sentry"))["events"]!.AsArray()
            .Where(e => (int?)e!["project"] == 15)
            .SelectMany(e => e!["items"]!.AsArray()).Select(i => i!["payload"] as JsonObject)
            .Where(p => p?["logentry"]?["message"]?.ToString().Contains(marker) == true).ToList(), l => l.Count > 0);
        var tags = Assert.Single(events)!["tags"]!;
        Assert.Equal("api_error", (string?)tags["category"]);
        Assert.Equal(("main", "test"), ((string?)tags["endpoint"], (string?)tags["trigger"]));
    }

    [Fact]
    public async Task A_connect_that_fails_with_the_service_down_is_reported_with_the_problem_context()
    {
        Environment.SetEnvironmentVariable("TALRIRIA_SENTRY_DSN", $"http://testkey@{new Uri(Api).Authority}/16");
        try
        {
            using (TalriRia.Program.InitSentry())
            {
                var vm = new MainViewModel(new VpnService("TalriRia_absent_" + Guid.NewGuid().ToString("N")));
                await vm.ToggleConnectionCommand.ExecuteAsync(null);
                await SentrySdk.FlushAsync(TimeSpan.FromSeconds(10));
            }
        }
        finally { Environment.SetEnvironmentVariable("TALRIRIA_SENTRY_DSN", null); }

        var tags = await Until(async () => (await StandIn("/_test/sentry"))["events"]!.AsArray()
            .Where(e => (int?)e!["project"] == 16)
            .SelectMany(e => e!["items"]!.AsArray()).Select(i => i!["payload"]?["tags"])
            .Where(t => (string?)t?["category"] == "vpn_connect_failed").ToList(), l => l.Count > 0);
        Assert.Equal("1", (string?)Assert.Single(tags)!["problem_diag_version"]);
        Assert.NotNull(tags[0]!["drweb_present"]);
    }

    [Theory]
    [InlineData("mail jo.smith+x@mail.example.ru", "mail <mail>")]
    [InlineData("Authorization: Bearer abc.def", "Authorization=<hid>")]
    [InlineData(@"C:\Users\Jo Smith\AppData\x.log", @"C:\Users\<user>\AppData\x.log")]
    [InlineData("call +79161234567 or 89161234567, not 1.89161234567", "call <tel> or <tel>, not 1.89161234567")]
    [InlineData("id 123456789012345 v1.123456789012345", "id <id> v1.123456789012345")]
    [InlineData("t=QUJDREVGR0hJSktMTU5PUFFSU1RVVldYWVo0NTY3ODk= ok", "t=<tok> ok")]
    [InlineData("GET https://h.example/p?key=1&user=jo done", "GET https://h.example/p?… done")]
    public void Log_lines_lose_what_identifies_the_user(string line, string shipped) =>
        Assert.Equal(shipped, LogRedact.Clean(line));

    [Fact]
    public void Log_lines_are_cut_and_names_are_replaced_whole()
    {
        var words = string.Concat(Enumerable.Repeat("ab ", 150));
        Assert.Equal(words[..LogRedact.MaxLen] + "…", LogRedact.Clean(words));
        Assert.Equal("ab <user>@<host> host-pcs malice",
            LogRedact.Clean("ab alice@host-pc host-pcs malice", [("ab", "<x>"), ("Alice", "<user>"), ("HOST-PC", "<host>")]));
    }

    [Fact]
    public void Daily_log_quota_holds_until_the_next_day_and_survives_a_restart()
    {
        const long Day = 86_400_000;
        var store = new MemorySeqStore();
        var policy = new LogUploadPolicy(store);
        Assert.True(policy.CanSend(Day, 16 * 1024, 16));
        policy.OnSuccess(Day, 16 * 1024 - 10);
        var restarted = new LogUploadPolicy(store);
        Assert.True(restarted.CanSend(Day + 1, 10, 16));
        Assert.False(restarted.CanSend(Day + 1, 11, 16));
        Assert.True(restarted.CanSend(2 * Day, 16 * 1024, 16));
    }

    [Fact]
    public void Failed_log_uploads_back_off_up_to_an_hour_and_a_success_clears_it()
    {
        var policy = new LogUploadPolicy(new MemorySeqStore());
        var waits = new List<long>();
        for (var i = 0; i < 8; i++) { policy.OnFailure(0, false); waits.Add(policy.BlockedUntil / 60_000); }
        Assert.Equal([1L, 2, 4, 8, 16, 32, 60, 60], waits);
        Assert.False(policy.CanSend(59 * 60_000, 1, 512));
        policy.OnSuccess(0, 1);
        Assert.True(policy.CanSend(1, 1, 512));
        policy.OnFailure(0, permanent: true);
        Assert.Equal(60 * 60_000, policy.BlockedUntil);
    }

    [Fact]
    public void Memory_growth_is_reported_above_800_MB_at_most_every_15_minutes()
    {
        static MemoryGrowthHistory.Sample At(long s, long mb) => new(s, mb, mb, 100, 100, null, null, null, "home", false, false);
        var history = new MemoryGrowthHistory();
        history.Add(At(0, 300));
        history.Add(At(60, 700));
        Assert.False(history.TryTakeGrowthReport()); // +400 MB but below the floor
        history.Add(At(120, 1000));
        Assert.True(history.TryTakeGrowthReport());
        history.Add(At(180, 1400));
        Assert.False(history.TryTakeGrowthReport()); // reported a minute ago
        history.Add(At(1020, 1700));
        Assert.True(history.TryTakeGrowthReport());
    }
}
