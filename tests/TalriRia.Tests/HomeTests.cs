using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.Services.VpnApi;
using TalriRia.ViewModels;
using TalriRia.Views;
using MainData = TalriRia.Services.VpnApi.MainData;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>The tests below change process-wide things (the API address, the device clock verdict, this
/// device's info alert and key in the backend stand-in), so they run alone.</summary>
[CollectionDefinition(nameof(HomeTests), DisableParallelization = true)]
public class HomeStateCollection;

/// <summary>Device id, the Home card from /main, the info alert, the "server updated" notice, proactive
/// messages (wrong clock) and the error copy (Home jobs 10, 20–23).</summary>
[Collection(nameof(HomeTests))]
public class HomeTests
{
    private const string ServerUpdatedTitle = "Сервер обновлен";


    private static Window Show(MainViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>How many visible texts in the window read <paramref name="text"/>.</summary>
    private static int Shown(Window window, string text) =>
        window.GetVisualDescendants().OfType<TextBlock>().Count(t => t.Text == text && t.IsEffectivelyVisible);

    private static Button ButtonOf(Window window, string text) =>
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == text && b.IsEffectivelyVisible);

    /// <summary>A server answer whose Date is off by <paramref name="skew"/>, as the API client's handler reports it.</summary>
    private static void ServerDate(TimeSpan skew)
    {
        var now = DateTimeOffset.UtcNow;
        DeviceClockCheck.ObserveResponse(now + skew, now, now);
        Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public void Device_id_is_kept_in_the_users_program_folder_and_read_back_by_the_next_start()
    {
        var id = HardwareIdService.Instance.GetVendorId();

        Assert.Equal(id, new HardwareIdService(FileLogger.Instance).GetVendorId());
        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalriRia", ".devprofile");
        Assert.Contains(id, File.ReadAllText(profile));
    }

    [AvaloniaFact]
    public async Task Home_shows_the_card_of_the_stand_ins_main_answer_for_this_device()
    {
        await State("""{"subscription":{"active":false}}""", Device);
        var vm = new MainViewModel(new VpnService());
        var window = Show(vm);

        await vm.LoadMainDataCommand.ExecuteAsync(null);

        Assert.Equal(1, Shown(window, "TalriRia (тестовый стенд)"));
        Assert.Equal(1, Shown(window, "Подписка не оформлена. Выберите тариф, чтобы подключиться."));
    }

    [AvaloniaFact]
    public async Task Info_alert_from_main_shows_once_closes_and_stays_closed_on_the_next_start()
    {
        var id = "test-" + Guid.NewGuid().ToString("N");
        await State($$$"""{"info":{"id":"{{{id}}}","type":"alert","title":"Плановые работы","message":"Ночью возможны перерывы."}}""", Device);
        try
        {
            var vm = new MainViewModel(new VpnService());
            var window = Show(vm);
            await vm.LoadMainDataCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(1, Shown(window, "Плановые работы"));
            Assert.Equal(1, Shown(window, "Ночью возможны перерывы."));

            vm.CloseInfoAlertDialogCommand.Execute(null);
            Assert.Equal(0, Shown(window, "Плановые работы"));

            var next = new MainViewModel(new VpnService());
            await next.LoadMainDataCommand.ExecuteAsync(null);
            Assert.NotNull(next.MainData?.Info);
            Assert.False(next.IsInfoAlertDialogVisible);
        }
        finally
        {
            await State("""{"info":null}""", Device);
        }
    }

    [AvaloniaFact]
    public async Task Info_alert_shown_and_not_closed_still_shows_on_the_next_start_when_main_fails()
    {
        await State($$$"""{"info":{"id":"test-{{{Guid.NewGuid():N}}}","type":"success","title":"Новый сервер","message":"Добавлен сервер."}}""", Device);
        try { await new MainViewModel(new VpnService()).LoadMainData(); }
        finally { await State("""{"info":null}""", Device); }

        var vm = new MainViewModel(new VpnService());
        var window = Show(vm);
        await LoadWithBackendDown(vm);

        Assert.True(vm.IsMainError);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, Shown(window, "Добавлен сервер."));
        vm.CloseInfoAlertDialogCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task Info_alert_button_opens_its_url_in_the_browser_and_closes_the_alert()
    {
        var bin = Directory.CreateTempSubdirectory().FullName;
        var opened = Path.Combine(bin, "opened");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}.t && mv {opened}.t {opened}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        await State($$$"""{"info":{"id":"test-{{{Guid.NewGuid():N}}}","type":"success","title":"Новости","url":"https://example.com/news","button_text":"Читать"}}""", Device);
        try
        {
            var vm = new MainViewModel(new VpnService());
            var window = Show(vm);
            await vm.LoadMainDataCommand.ExecuteAsync(null);
            ButtonOf(window, "Читать").Command!.Execute(null);

            Assert.Equal(0, Shown(window, "Новости"));
            for (var i = 0; i < 50 && !File.Exists(opened); i++) await Task.Delay(100);
            Assert.Equal("https://example.com/news\n", File.ReadAllText(opened));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            await State("""{"info":null}""", Device);
        }
    }

    [AvaloniaFact]
    public async Task Health_problem_dialog_shows_mains_two_buttons_and_the_primary_changes_the_server()
    {
        await State("""{"service_check":{"enabled":false},"smart_status":{"texts":{"dlg_our_side_primary":"Другой сервер","dlg_our_side_secondary":"Не сейчас"}}}""");
        await State("""{"subscription":{"active":true,"expire_ts":0}}""", Device);
        var vm = new MainViewModel(new VpnService());
        var window = Show(vm);
        await vm.LoadMainDataCommand.ExecuteAsync(null);
        await vm.ToggleConnectionCommand.ExecuteAsync(null);
        var server = vm.ServerName;
        await Service("test_health", new { foreign_ok = false });
        try
        {
            await vm.ShowHealthDiagnosisCommand.ExecuteAsync(null);
            Assert.NotNull(ButtonOf(window, "Не сейчас").Command);
            await ((IAsyncRelayCommand)ButtonOf(window, "Другой сервер").Command!).ExecuteAsync(null);

            Assert.False(vm.IsErrorDialogVisible);
            Assert.NotEqual(server, vm.ServerName);
        }
        finally
        {
            await Service("test_health");
            await State("""{"service_check":{"enabled":true},"smart_status":null}""");
            await vm.ToggleConnectionCommand.ExecuteAsync(null);
        }
    }

    [AvaloniaFact]
    public async Task Server_updated_notice_shows_when_main_holds_another_key_than_the_tunnel_and_closes()
    {
        await State("""{"subscription":{"active":true,"expire_ts":0}}""", Device);
        var vm = new MainViewModel(new VpnService());
        var window = Show(vm);
        await vm.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected, vm.ErrorDialogMessage);
        try
        {
            var serial = (long)(await State())["devices"]![Device]!["key_serial"]!;
            await State($$$"""{"key_serial":{{{serial + 1}}}}""", Device);
            await vm.LoadMainDataCommand.ExecuteAsync(null);
            Assert.Equal(1, Shown(window, ServerUpdatedTitle));

            vm.CloseConfigurationChangedDialogCommand.Execute(null);
            Assert.Equal(0, Shown(window, ServerUpdatedTitle));
            await vm.LoadMainDataCommand.ExecuteAsync(null);
            Assert.Equal(0, Shown(window, ServerUpdatedTitle));
        }
        finally
        {
            await vm.ToggleConnectionCommand.ExecuteAsync(null);
        }
    }

    [AvaloniaFact]
    public void A_main_key_is_no_notice_while_disconnected_nor_when_the_running_key_is_unknown()
    {
        var settings = new AppSettingsService();
        settings.SaveCurrentVpnKeyId(null);
        var vm = new MainViewModel(new VpnService());
        var main = new MainResponse { Main = new MainData { KeyData = "key A" } };

        vm.ApplyServerKey(main);
        Assert.Null(settings.GetCurrentVpnKeyId());

        vm.IsConnected = true;
        vm.ApplyServerKey(main);
        Assert.Equal(MainViewModel.KeyIdOf("key A"), settings.GetCurrentVpnKeyId());
        vm.ApplyServerKey(new MainResponse { Main = new MainData() });
        Assert.False(vm.IsConfigurationChangedDialogVisible);
    }

    [AvaloniaFact]
    public async Task A_key_change_seen_while_the_window_is_hidden_shows_when_it_comes_back()
    {
        var settings = new AppSettingsService();
        settings.SaveCurrentVpnKeyId(MainViewModel.KeyIdOf("key A"));
        var vm = new MainViewModel(new VpnService()) { IsConnected = true };
        vm.SetApplicationForegroundState(false);

        vm.ApplyServerKey(new MainResponse { Main = new MainData { KeyData = "key B" } });
        Assert.False(vm.IsConfigurationChangedDialogVisible);
        Assert.True(settings.GetConfigurationChangedFlag());

        vm.SetApplicationForegroundState(true);
        var restored = vm.OnWindowRestored();
        Assert.True(vm.IsConfigurationChangedDialogVisible);
        vm.CloseConfigurationChangedDialogCommand.Execute(null);
        Assert.False(settings.GetConfigurationChangedFlag());
        vm.IsConnected = false;
        await restored;
    }

    [AvaloniaFact]
    public void Wrong_device_clock_shows_its_message_and_OK_closes_it()
    {
        DeviceClockCheck.ResetForTests();
        var vm = new MainViewModel(new VpnService());
        var window = Show(vm);
        try
        {
            ServerDate(TimeSpan.FromHours(2));
            Assert.Equal(1, Shown(window, MainErrorCopy.NoKeyClockDialogMessage));

            vm.DismissMessageCommand.Execute(null);
            Assert.Equal(0, Shown(window, MainErrorCopy.NoKeyClockDialogMessage));
        }
        finally
        {
            ServerDate(TimeSpan.Zero);
        }
    }

    [AvaloniaFact]
    public void Clock_message_says_the_vpn_stays_on_while_connected_and_a_repeat_is_not_queued()
    {
        DeviceClockCheck.ResetForTests();
        var vm = new MainViewModel(new VpnService()) { IsConnected = true };
        try
        {
            ServerDate(TimeSpan.FromHours(-2));
            ServerDate(TimeSpan.Zero);
            ServerDate(TimeSpan.FromHours(-2));
            Assert.Equal(MainErrorCopy.ClockTitle, vm.MessageDialogTitle);
            Assert.Equal(MainErrorCopy.ConnectedClockDialogMessage, vm.MessageDialogText);

            vm.DismissMessageCommand.Execute(null);
            Assert.False(vm.IsMessageDialogVisible);
        }
        finally
        {
            ServerDate(TimeSpan.Zero);
        }
    }

    [Fact]
    public void Message_queue_shows_one_at_a_time_higher_priority_first_and_drops_repeats()
    {
        var center = new JalrariaMessageCenter();
        static JalrariaDialogSpec Spec(string text, JalrariaPriority priority) => new() { Title = text, Message = text, Priority = priority };

        center.Show(Spec("low", JalrariaPriority.Low));
        center.Show(Spec("normal", JalrariaPriority.Normal));
        center.Show(Spec("high", JalrariaPriority.High));
        center.Show(Spec("normal", JalrariaPriority.Normal));
        center.Show(Spec("low", JalrariaPriority.Low));

        var shown = new List<string>();
        for (; center.Current != null; center.DismissCurrent()) shown.Add(center.Current.Title);
        Assert.Equal(["low", "high", "normal"], shown);
    }

    /// <summary>Loads /main with the backend's address pointing where nothing answers.</summary>
    private static async Task LoadWithBackendDown(MainViewModel vm)
    {
        var url = Environment.GetEnvironmentVariable("TALRIRIA_API_URL");
        Environment.SetEnvironmentVariable("TALRIRIA_API_URL", "http://127.0.0.1:9");
        try { await vm.LoadMainDataCommand.ExecuteAsync(null); }
        finally { Environment.SetEnvironmentVariable("TALRIRIA_API_URL", url); }
    }

    [AvaloniaFact]
    public async Task Unreachable_backend_shows_the_error_copy_and_Retry_loads_Home_once_it_answers()
    {
        var vm = new MainViewModel(new VpnService());
        var window = Show(vm);
        await LoadWithBackendDown(vm);

        Assert.Equal(1, Shown(window, MainErrorCopy.CardTitle));
        Assert.Equal(1, Shown(window, MainErrorCopy.CardMessage(NetworkInterface.GetIsNetworkAvailable(), false)));
        var retry = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Content as string == MainErrorCopy.Retry && b.IsEffectivelyVisible);
        Assert.Same(vm.LoadMainDataCommand, retry.Command);

        await vm.LoadMainDataCommand.ExecuteAsync(null);
        Assert.Equal(1, Shown(window, (string)(await State())["global"]!["main_title"]!));
        Assert.False(retry.IsEffectivelyVisible);
    }
}
