using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.Services.VpnApi;
using TalriRia.ViewModels;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;
using TalriRia.Views;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>Connect, change server, disconnect, health check, quit, the bypass profile and the
/// traffic monitor through MainViewModel against both stand-ins; then the rules they rest on.</summary>
public class ConnectionTests
{
    /// <summary>A paid device and the service off.</summary>
    private static async Task<MainViewModel> Ready()
    {
        await State("""{"subscription":{"active":true}}""", Device);
        await Service("disconnect");
        return new MainViewModel(new VpnService());
    }

    /// <summary>Then Connect on Home.</summary>
    private static async Task<MainViewModel> Connected()
    {
        var vm = await Ready();
        await vm.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected, vm.ErrorDialogMessage);
        return vm;
    }

    private static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(50))
        {
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            if (await done()) return;
        }
        throw new TimeoutException();
    }

    [Fact]
    public async Task Connect_hands_the_key_from_the_backend_to_the_service()
    {
        var vm = await Connected();

        var state = await Service("state");
        var serial = (long)(await State())["devices"]![Device]!["key_serial"]!;
        Assert.True(state.GetProperty("connected").GetBoolean());
        Assert.Contains($"device={Device} issue={serial}\n", state.GetProperty("key").GetString());
        Assert.Equal(state.GetProperty("server").GetString(), vm.ServerName);
        Assert.Equal("Защищено", vm.StatusText);
    }

    [Fact]
    public async Task Change_server_reconnects_to_the_next_server_and_shows_it()
    {
        var vm = await Connected();
        var before = vm.ServerName;

        await vm.ChangeServerCommand.ExecuteAsync(null);

        Assert.True(vm.IsConnected);
        Assert.NotEqual(before, vm.ServerName);
        Assert.Equal((await Service("state")).GetProperty("server").GetString(), vm.ServerName);
    }

    [Fact]
    public async Task Disconnect_turns_the_service_off()
    {
        var vm = await Connected();

        await vm.ToggleConnectionCommand.ExecuteAsync(null);

        Assert.False(vm.IsConnected);
        Assert.Equal("Выключено", vm.StatusText);
        Assert.False((await Service("state")).GetProperty("connected").GetBoolean());
    }

    /// <summary>The support log keeps at most 15 lines of one event a minute and the suite connects more often:
    /// these events start a fresh minute.</summary>
    private static void FreshRateWindows(IEnumerable<string> events)
    {
        SupportLogService.Instance.WaitIdle(2000);
        var rates = (System.Collections.IDictionary)typeof(SupportLogService)
            .GetField("_rates", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(SupportLogService.Instance)!;
        foreach (var ev in events)
            if (rates[ev] is { } rate) rate.GetType().GetField("WindowStart")!.SetValue(rate, 0L);
    }

    [Fact]
    public async Task Connect_change_server_and_disconnect_leave_their_events_in_the_support_log_and_the_journal()
    {
        var vm = await Ready();
        string[] events = ["vpn_on", "key_received", "vpn_connected", "server_change", "vpn_off", "vpn_disconnected"];
        FreshRateWindows(events);
        var marker = Guid.NewGuid().ToString("N");
        SupportLogService.Instance.Log("test_marker", marker);
        MainViewModel.StartTesterJournal();
        try
        {
            var since = DateTime.Now;

            await vm.ToggleConnectionCommand.ExecuteAsync(null);
            await vm.ChangeServerCommand.ExecuteAsync(null);
            await vm.ToggleConnectionCommand.ExecuteAsync(null);

            SupportLogService.Instance.WaitIdle(2000);
            var text = SupportLogService.Instance.ExportText();
            var lines = text[text.LastIndexOf(marker)..].Split('\n').Skip(1).Select(l => l.Split(' ')).Where(p => p.Length > 2 && events.Contains(p[2])).ToList();
            Assert.Equal(["vpn_on", "key_received", "vpn_connected", "key_received", "server_change", "vpn_off", "vpn_disconnected"],
                lines.Select(p => p[2]));
            Assert.Equal("ok", lines[4][3]);
            Assert.Contains(TesterJournal.Instance.Filtered("vpn"), e => e.Time >= since && e.Text == "человек включил VPN");
        }
        finally { TesterJournal.Configure(false, ""); }
    }

    [Fact]
    public async Task Connect_without_the_service_ends_in_the_error_dialog()
    {
        var vm = new MainViewModel(new VpnService("TalriRia_absent_" + Guid.NewGuid().ToString("N")));

        await vm.ToggleConnectionCommand.ExecuteAsync(null);

        Assert.False(vm.IsConnected);
        Assert.True(vm.IsErrorDialogVisible);
        Assert.Equal("Служба VPN не установлена. Переустановите приложение.", vm.ErrorDialogMessage);
    }

    [Fact]
    public async Task Health_check_reports_protected_then_the_problem_the_probe_finds()
    {
        var vm = await Connected();
        await State("""{"service_check":{"enabled":false}}""");
        try { await vm.LoadMainData(); } // the pill runs the health check while the kept service-check lever is off
        finally { await State("""{"service_check":{"enabled":true}}"""); }
        await vm.ShowHealthDiagnosisCommand.ExecuteAsync(null);
        Assert.Equal(VpnHealth.Protected, vm.Health);
        Assert.False(vm.IsErrorDialogVisible);

        await Service("test_health", new { foreign_ok = false });
        try
        {
            await vm.ShowHealthDiagnosisCommand.ExecuteAsync(null);
        }
        finally
        {
            await Service("test_health");
        }
        Assert.Equal(VpnHealth.Problem, vm.Health);
        Assert.Equal("Проблема с сервером", vm.StatusText);
        Assert.Equal("Проблема на нашей стороне", vm.ErrorDialogTitle);
    }

    private static object? Invoke(App app, string handler, params object?[] args) =>
        typeof(App).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, args);

    [AvaloniaFact]
    public async Task Tray_switch_turns_the_vpn_on_and_off()
    {
        var vm = await Ready();
        var app = (App)Application.Current!;
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // The tray handlers look for the window in a desktop lifetime; the headless App has none and
        // refuses one after start, so the field is set (the lifetime is never started).
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        using var desktop = new ClassicDesktopStyleApplicationLifetime { MainWindow = window };
        lifetime.SetValue(app, desktop);
        try
        {
            Invoke(app, "OnTrayMenuAction", TrayMenuAction.ToggleVpn);
            await Until(async () => vm.IsConnected && (await Service("state")).GetProperty("connected").GetBoolean());
            Invoke(app, "OnTrayMenuAction", TrayMenuAction.ToggleVpn);
            await Until(async () => !vm.IsConnected && !(await Service("state")).GetProperty("connected").GetBoolean());
        }
        finally { lifetime.SetValue(app, null); }
    }

    [AvaloniaFact]
    public async Task Quit_while_connected_asks_then_disconnects()
    {
        var vm = await Connected();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Button? Quit() => window.GetVisualDescendants().OfType<Button>()
            .SingleOrDefault(b => b.IsEffectivelyVisible && (b.Content as TextBlock)?.Text == "Выйти");
        Assert.Null(Quit());

        // App.ExitApplication's question while connected, then its cleanup (Shutdown is left out).
        var asked = (Task<bool>)Invoke((App)Application.Current!, "ShowVpnDisconnectWarningFromTray", window)!;
        Quit()!.Command!.Execute(null);
        Assert.True(await asked);
        await vm.CleanupBeforeExit(false);
        // The quit stops the log shipping and the net probe for good; the tests after this one share the process.
        foreach (object s in new object[] { Services.LogShip.LogShipService.Instance, Services.NetProbe.NetProbeService.Instance })
            s.GetType().GetField("_stopped", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(s, false);

        Assert.False(vm.IsExitDialogVisible);
        Assert.False(vm.IsConnected);
        Assert.False((await Service("state")).GetProperty("connected").GetBoolean());
    }

    [Fact]
    public async Task Main_hands_its_bypass_and_firewall_profile_to_the_service()
    {
        await State("""{"net_guard":{"ipv6_block":true,"dns_lock":"yes"}}""");
        await Service("set_desync_profile", new { bundle_json = "" });
        try
        {
            await new MainViewModel(new VpnService()).LoadMainDataCommand.ExecuteAsync(null);

            var bundle = default(JsonElement);
            await Until(async () => (await Service("state")).GetProperty("desyncProfile") is { ValueKind: JsonValueKind.String } p
                && (bundle = JsonDocument.Parse(p.GetString()!).RootElement).GetProperty("net_guard").GetProperty("ipv6_block").GetBoolean());
            Assert.False(bundle.GetProperty("net_guard").GetProperty("dns_lock").GetBoolean());
            Assert.Equal("/desync_stats", bundle.GetProperty("desync").GetProperty("stats").GetProperty("path").GetString());
        }
        finally
        {
            await State("""{"net_guard":null}""");
        }
    }

    [Fact]
    public async Task Connect_gives_a_restarted_service_the_routing_with_its_lists_and_the_bypass_profile_again()
    {
        new AppSettingsService().SaveSitesState("sites", ["telegram", "discord"], ["пример.рф"]);
        await ServiceListCache.SyncIfChangedAsync("test-" + Guid.NewGuid().ToString("N"), () => new VpnService().ApiClient!.FetchServiceListsAsync());
        var vm = await Ready();
        await Service("set_desync_profile", new { bundle_json = "" });
        await vm.LoadMainData();
        await Until(async () => (await Service("state")).GetProperty("desync").GetProperty("enabled").GetBoolean());
        // What a restarted service holds.
        await Service("set_routing_mode", new { mode = "smart" });
        await Service("set_desync_profile", new { bundle_json = "" });

        await vm.ToggleConnectionCommand.ExecuteAsync(null);

        var state = await Service("state");
        var routing = state.GetProperty("routing");
        Assert.Equal("sites", routing.GetProperty("mode").GetString());
        Assert.Equal("telegram.org t.me", string.Join(" ", routing.GetProperty("modules").GetProperty("telegram").EnumerateArray()));
        Assert.Equal(3, routing.GetProperty("modules").GetProperty("discord").GetArrayLength());
        Assert.Equal("xn--e1afmkfd.xn--p1ai", routing.GetProperty("domains")[0].GetString());
        Assert.True(state.GetProperty("desync").GetProperty("enabled").GetBoolean());
    }

    [AvaloniaFact]
    public async Task Traffic_monitor_window_runs_the_service_accounting_while_open()
    {
        var vm = new MainViewModel(new VpnService());
        var window = new MainWindow { DataContext = vm };
        window.Show();

        await Service("traffic_monitor", new { action = "stop" });
        vm.RequestTrafficMonitor();
        var monitor = (Window)typeof(MainWindow).GetField("_trafficMonitorWindow", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(window)!;
        Assert.IsType<TrafficMonitorWindow>(monitor);
        await Until(async () => (await Service("state")).GetProperty("monitor").GetProperty("enabled").GetBoolean());

        monitor.Close();
        await Until(async () => !(await Service("state")).GetProperty("monitor").GetProperty("enabled").GetBoolean());
    }

    // ---- Rules ----

    [Fact]
    public void ServiceManager_reports_the_stand_in_running_and_a_leftover_pipe_as_stopped()
    {
        Assert.Equal("Running", ServiceManager.CheckServiceStatus(new VpnService().PipeName).Status);

        var name = "TalriRia_gone_" + Guid.NewGuid().ToString("N");
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name);
        File.WriteAllText(socket, "");
        try
        {
            var status = ServiceManager.CheckServiceStatus(name);
            Assert.True(status.Exists);
            Assert.False(status.IsRunning);
            Assert.Equal("Stopped", status.Status);
        }
        finally { File.Delete(socket); }
    }

    [Fact]
    public async Task The_client_reopens_the_pipe_after_the_service_restarts()
    {
        var name = "TalriRia_test_" + Guid.NewGuid().ToString("N");
        var server = Task.Run(async () =>
        {
            // Each connection answers one request and closes, as a restarted service drops its pipes.
            for (var i = 0; i < 2; i++)
            {
                using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await reader.ReadLineAsync();
                await pipe.WriteAsync("{\"success\":true,\"data\":{\"isConnected\":true,\"serverName\":\"s\"}}\n"u8.ToArray());
                await pipe.FlushAsync();
            }
        });
        var vpn = new VpnService(name);

        Assert.True((await vpn.GetStatusAsync())!.IsConnected);
        Assert.True((await vpn.GetStatusAsync())!.IsConnected);
        await server.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Theory]
    [InlineData("{\"a\":1}\r\n", null)]
    [InlineData("{\"a\":1}\n \r\n\t", null)]
    [InlineData("{\"a\":1}", typeof(EndOfStreamException))]
    [InlineData("\n", typeof(InvalidDataException))]
    [InlineData("{\"a\":1}\n{}\n", typeof(InvalidDataException))]
    [InlineData("{\"a\":\"12345\"}\n", typeof(InvalidDataException))]
    [InlineData("\"\u00C3(\"\n", typeof(DecoderFallbackException))]
    public async Task Ipc_reply_is_one_non_empty_utf8_line_within_the_cap(string wire, Type? error)
    {
        // 12 bytes of payload at most; the input's chars are its bytes.
        var read = IpcJsonResponseReader.ReadAsync(new MemoryStream(Encoding.Latin1.GetBytes(wire)), default, 12);
        if (error == null) Assert.Equal("{\"a\":1}", await read);
        else Assert.IsAssignableFrom(error, await Record.ExceptionAsync(() => read));
    }

    [Theory]
    [InlineData(-2, 10, 0, 120000, 5000, 1e9, false)]   // handshake age unknown: never suspect
    [InlineData(500, 10, 5, 120000, 5000, 1e9, false)]  // replies come back
    [InlineData(500, 0, 0, 120000, 5000, 1e9, false)]   // nothing sent
    [InlineData(-1, 10, 0, 120000, 5000, 29999, false)] // no handshake yet, inside the 30 s grace
    [InlineData(-1, 10, 0, 120000, 5000, 30000, true)]
    [InlineData(-1, 10, 0, 120000, 60000, 45000, false)] // the grace stretches to the window
    [InlineData(150, 10, 0, 120000, 150000, 0, false)]  // older than stale, not than the window
    [InlineData(151, 10, 0, 120000, 150000, 0, true)]
    public void Tunnel_is_dead_when_packets_go_out_unanswered_past_the_limits(
        long hsAgeSec, long dTx, long dRx, int staleMs, double windowMs, double sinceStartMs, bool dead) =>
        Assert.Equal(dead, TunnelLiveness.IsDead(hsAgeSec, dTx, dRx, staleMs, windowMs, sinceStartMs));

    [Theory]
    //          answered ru     foreign online subExp hadRx
    [InlineData(true,    true,  true,   false, true,  false, HealthProblem.None)]  // sites open: nothing else counts
    [InlineData(true,    false, false,  false, true,  true,  HealthProblem.NoInternet)]  // offline first
    [InlineData(true,    false, false,  true,  true,  true,  HealthProblem.SubExpired)]
    [InlineData(false,   false, false,  true,  false, true,  HealthProblem.OurSide)]  // the service did not answer
    [InlineData(true,    false, false,  true,  false, true,  HealthProblem.NoInternet)]
    [InlineData(true,    true,  false,  true,  false, true,  HealthProblem.OurSide)]  // the tunnel worked before
    [InlineData(true,    true,  false,  true,  false, false, HealthProblem.Whitelist)]  // it never did
    [InlineData(true,    false, true,   true,  false, true,  HealthProblem.OurSide)]  // only domestic sites fail
    public void Health_verdict_from_the_probe(bool answered, bool ruOk, bool foreignOk, bool online, bool subExpired,
        bool hadRx, HealthProblem expected)
    {
        var probe = answered ? new HealthProbeResult { RuOk = ruOk, ForeignOk = foreignOk } : null;
        Assert.Equal(expected, HealthVerdict.Of(probe, online, subExpired, hadRx));
    }

    [Theory]
    [InlineData(null, null, true, MonitorHealthLevel.Error, "Служба не отвечает")]
    [InlineData("{\"enabled\":false}", "{}", true, MonitorHealthLevel.Warning, "Учёт трафика выключен")]
    [InlineData("{\"enabled\":true}", null, true, MonitorHealthLevel.Error, "В службе нет движка обхода")]
    [InlineData("{\"enabled\":true}", "{\"enabled\":true}", false, MonitorHealthLevel.Warning, "VPN не подключён")]
    [InlineData("{\"enabled\":true,\"routing_mode\":1}", "{\"enabled\":true}", true, MonitorHealthLevel.Warning, "Режим «Полный»")]
    [InlineData("{\"enabled\":true}", "{\"enabled\":false}", true, MonitorHealthLevel.Error, "Нет профиля обхода")]
    [InlineData("{\"enabled\":true}", "{\"enabled\":true,\"engine_running\":true}", true, MonitorHealthLevel.Warning, "Обход выключен движком")]
    [InlineData("{\"enabled\":true,\"hosts\":[{\"host\":\"a\",\"path\":\"direct\",\"down\":100}]}", "{\"enabled\":true,\"engine_running\":true,\"active\":true}", true, MonitorHealthLevel.Waiting, "Обход включён, ждёт трафика")]
    [InlineData("{\"enabled\":true,\"vpn\":{\"down\":300},\"direct\":{\"down\":100},\"hosts\":[{\"host\":\"a\",\"path\":\"direct\",\"down\":100,\"desync\":\"split\"}]}", "{\"enabled\":true,\"engine_running\":true,\"active\":true}", true, MonitorHealthLevel.Ok, "Обход работает")]
    public void Monitor_health_names_the_first_thing_that_stops_the_bypass(string? snapshot, string? status, bool connected,
        MonitorHealthLevel level, string title)
    {
        var model = new TrafficMonitorModel();
        model.Update(Json(snapshot), Json(status), connected);
        Assert.Equal((level, title), (model.Health.Level, model.Health.Title));
        if (level == MonitorHealthLevel.Ok) Assert.StartsWith("25% ", model.Health.Detail);
    }

    private static JsonElement? Json(string? text) => text == null ? null : JsonDocument.Parse(text).RootElement;

    [Fact]
    public void Bypass_bundle_is_empty_without_a_profile_and_takes_mains_net_profile_first()
    {
        Assert.Equal("", DesyncBundle.Of(new MainResponse { Main = new MainData() }));

        var bundle = JsonDocument.Parse(DesyncBundle.Of(new MainResponse
        {
            Main = new MainData { NetProfile = new NetProfile { Mode = 2 }, NetGuard = Json("{\"dns_lock\":true}") },
            NetProfile = new NetProfile { Mode = 1 },
        })).RootElement;
        Assert.Equal(2, bundle.GetProperty("net_profile").GetProperty("mode").GetInt32());
        Assert.True(bundle.GetProperty("net_guard").GetProperty("dns_lock").GetBoolean());
        Assert.Equal(JsonValueKind.Null, bundle.GetProperty("desync").ValueKind);
    }
}
