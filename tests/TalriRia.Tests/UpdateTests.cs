using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalriRia.Services;
using TalriRia.Services.Update;
using TalriRia.Services.VpnApi;
using TalriRia.ViewModels;
using TalriRia.Views;
using UpdateError = TalriRia.Services.Update.MsiUpdaterService.UpdateError;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>The tests below set the backend stand-in's update offer and the process-wide update state, so they run alone.</summary>
[CollectionDefinition(nameof(UpdateTests), DisableParallelization = true)]
public class UpdateStateCollection;

/// <summary>App update (jobs 5, 6, 47): the check at start and from Settings, the soft dialog, the forced
/// update page, and Update's download and checks against the stand-in's file.</summary>
[Collection(nameof(UpdateTests))]
public class UpdateTests : IAsyncLifetime
{

    private static async Task<JsonNode> Post(string path, string body)
    {
        using var reply = await Http.PostAsync(Api + path, new StringContent(body, Encoding.UTF8, "application/json"));
        reply.EnsureSuccessStatusCode();
        return JsonNode.Parse(await reply.Content.ReadAsStringAsync())!;
    }

    /// <summary>The stand-in offers version 2.0.0 (this build is 1.0) as its file <paramref name="file"/>.</summary>
    private static async Task Offer(string file, string mode = "normal")
    {
        await Post("/_test/state", """{"update":null}""");
        await Post("/_test/state", $$$"""
            {"update":{"update_type":"normal","update_mode":"{{{mode}}}","update_id":"{{{Guid.NewGuid():N}}}",
             "update_title":"Новая версия","update_message":"Исправления","target_version":"2.0.0",
             "in_app_update":true,"file":"{{{file}}}","update_link":"{{{Api}}}/store"}}
            """);
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
        {
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(done());
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await Post("/_test/state", """{"update":null}""");
        AppUpdateManager.DebugSet(null);
        MsiUpdater.Reset(clearErrors: true);
    }

    // ---- Each job through the program's code, against the stand-in ----

    [AvaloniaFact]
    public async Task A_newer_soft_offer_at_start_opens_the_update_dialog_and_Later_keeps_it_away()
    {
        await Offer("TalriRia-2.0.0.msi");
        var vm = new MainViewModel(new VpnService());

        await vm.CheckAppUpdateAsync("start");
        await Until(() => vm.IsUpdateDialogVisible);
        Assert.False(vm.IsAlertUpdateMode);
        Assert.Equal("Новая версия", vm.AlertUpdate.Title);
        Assert.Equal("Исправления\n\nВерсия 2.0.0", vm.AlertUpdate.Subtitle);

        vm.DismissUpdateCommand.Execute(null);
        Assert.False(vm.IsUpdateDialogVisible);
        await vm.CheckAppUpdateAsync("start");
        Dispatcher.UIThread.RunJobs();
        Assert.False(vm.IsUpdateDialogVisible);
        Assert.Null(AppUpdateManager.Current);
    }

    [AvaloniaFact]
    public async Task A_forced_offer_shows_the_update_page_over_the_window()
    {
        await Offer("TalriRia-2.0.0.msi", mode: "blocking");
        var vm = new MainViewModel(new VpnService());
        var window = new MainWindow { DataContext = vm };
        window.Show();

        await vm.CheckAppUpdateAsync("start");
        await Until(() => window.GetVisualDescendants().OfType<AlertUpdatePage>().Any(p => p.IsEffectivelyVisible));
        Assert.True(vm.IsAlertUpdateMode);
        Assert.False(vm.IsUpdateDialogVisible);
        Assert.False(vm.AlertUpdate.CanDismiss);
    }

    [AvaloniaFact]
    public async Task The_Settings_check_with_no_newer_version_says_it_is_the_latest()
    {
        var vm = new MainViewModel(new VpnService());

        await vm.CheckForUpdatesCommand.ExecuteAsync(null);

        Assert.Equal(UpdateCheckTexts.Latest, vm.UpdateCheckStatus);
        Assert.False(vm.IsUpdateDialogVisible);
    }

    /// <summary>
    /// Update downloads the offered file and goes on to the Authenticode check, which needs Windows'
    /// wintrust.dll: here it ends in that step's own error.
    /// </summary>
    [AvaloniaFact]
    public async Task Update_downloads_the_offered_file_and_stops_at_the_Windows_signature_check()
    {
        await Offer("TalriRia-2.0.0.msi");
        var vm = new MainViewModel(new VpnService());
        await vm.CheckAppUpdateAsync("start");
        await Until(() => vm.IsUpdateDialogVisible);
        var states = new List<MsiUpdater.State>();
        MsiUpdater.StateChanged += states.Add;
        try
        {
            vm.AlertUpdate.UpdateCommand.Execute(null);
            await Until(() => vm.AlertUpdate.HasError);
        }
        finally { MsiUpdater.StateChanged -= states.Add; }

        // The whole file came.
        Assert.Contains(states, s => s is MsiUpdater.State.Downloading d && d.TotalBytes == AppUpdateManager.Current!.Size);
        var error = Assert.IsType<MsiUpdater.State.Error>(MsiUpdater.Current);
        Assert.Equal(UpdateError.VerificationFailed, error.Kind);
        Assert.Equal(MsiUpdater.MapErrorMessage(UpdateError.VerificationFailed, null), vm.AlertUpdate.StatusText);
    }

    // ---- The checks the download rests on ----

    /// <summary>Http only for the local stand-in the program talks to; any other host needs https.</summary>
    [Theory]
    [InlineData("http://example.com/TalriRia-2.0.0.msi")]
    [InlineData("http://127.0.0.2:1/TalriRia-2.0.0.msi")]
    [InlineData("ftp://127.0.0.1/TalriRia-2.0.0.msi")]
    public async Task An_msi_url_that_is_not_https_is_refused_unless_it_is_the_local_stand_in(string url)
    {
        var result = await new MsiUpdaterService().DownloadAndVerifyAsync(url, new Version(1, 0));

        Assert.Equal(UpdateError.DownloadFailed, result.Error);
        Assert.Equal("msi_url must be HTTPS absolute URL", result.ErrorDetail);
    }

    [Theory]
    [InlineData("normal", "normal", true, "https://x/a.msi", "soft", true, "native", "https://x/a.msi")]
    [InlineData(" Alert ", null, true, "https://x/a.msi", "hard", false, "native", "https://x/a.msi")]
    [InlineData("default", "blocking", false, "https://x/a.msi", "hard", false, "store", "https://x/page")]
    [InlineData("normal", "pinned", true, "", "soft", false, "store", "https://x/page")]
    public void The_backend_block_gives_level_dismissal_and_mode(string type, string? mode, bool inApp, string msi,
        string level, bool dismissible, string appMode, string url)
    {
        var u = AppUpdate.FromBackend(new UpdateInfo
        {
            UpdateType = type, UpdateMode = mode, InAppUpdate = inApp, MsiUrl = msi, UpdateLink = "https://x/page",
        })!;

        Assert.Equal((level, dismissible, appMode, url), (u.Level, u.Dismissible, u.Mode, u.Url));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("beta")]
    public void A_block_without_a_known_update_type_offers_nothing(string? type) =>
        Assert.Null(AppUpdate.FromBackend(new UpdateInfo { UpdateType = type, MsiUrl = "https://x/a.msi", InAppUpdate = true }));

    [Theory]
    [InlineData(false, true, "normal", "https://x", ManualCheckOutcome.Failed)]
    [InlineData(true, false, null, null, ManualCheckOutcome.Failed)]
    [InlineData(true, true, null, null, ManualCheckOutcome.Latest)]
    [InlineData(true, true, "beta", "https://x", ManualCheckOutcome.Latest)]
    [InlineData(true, true, "normal", " ", ManualCheckOutcome.Failed)]
    [InlineData(true, true, " Normal ", "https://x", ManualCheckOutcome.Available)]
    public void The_manual_check_tells_latest_from_failed(bool responded, bool hasBlock, string? type, string? url, ManualCheckOutcome expected) =>
        Assert.Equal(expected, ManualUpdateCheck.Outcome(responded, hasBlock, type, url));

    /// <summary>A soft background result yields to an offer accepted by hand while the updater works on it or it is the same release.</summary>
    [Theory]
    [InlineData(false, false, false, false, ManualUpdateCheck.Keep.Manual)]
    [InlineData(true, true, true, true, ManualUpdateCheck.Keep.Auto)]
    [InlineData(true, false, true, false, ManualUpdateCheck.Keep.Manual)]
    [InlineData(true, false, false, true, ManualUpdateCheck.Keep.Manual)]
    [InlineData(true, false, false, false, ManualUpdateCheck.Keep.Auto)]
    public void A_background_result_and_an_accepted_manual_offer(bool hasAuto, bool autoIsHard, bool busy, bool same, ManualUpdateCheck.Keep expected) =>
        Assert.Equal(expected, ManualUpdateCheck.AfterAutoCheck(hasAuto, true, autoIsHard, busy, same));

    [Fact]
    public void The_update_block_overrides_the_row_texts_with_non_blank_strings_only()
    {
        try
        {
            UpdateCheckTexts.Apply(JsonDocument.Parse("""
                {"update_latest":"  Всё свежее  ","update_check_failed":"   ","update_checking":7,"update_title":"x"}
                """).RootElement);
            Assert.Equal("Всё свежее", UpdateCheckTexts.Latest);
            Assert.Equal("Не удалось проверить. Попробуйте позже", UpdateCheckTexts.Failed);
            Assert.Equal("Проверяем обновления…", UpdateCheckTexts.Checking);

            UpdateCheckTexts.Apply(null);
            Assert.Equal("У вас последняя версия", UpdateCheckTexts.Latest);
        }
        finally { UpdateCheckTexts.Apply(null); }
    }
}
