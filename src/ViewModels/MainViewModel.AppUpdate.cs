using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Services;
using TalriRia.Services.Update;
using TalriRia.Services.VpnApi;

namespace TalriRia.ViewModels;

/// <summary>
/// App update (jobs 5, 6, 47): /check_app_version at start and from the Settings row through
/// AppUpdateManager, whose decision shows here: a soft offer as the update dialog, a hard one as
/// the blocking update page (IsAlertUpdateMode). Update and the download's progress live in
/// AlertUpdate.
/// </summary>
public partial class MainViewModel
{
    /// <summary>The offer on screen; the update page binds it, the update dialog its members.</summary>
    public AlertUpdateViewModel AlertUpdate { get; } = new();

    private void WatchAppUpdates()
    {
        AppUpdateManager.Init(_settings);
        AppUpdateManager.Changed += update => Dispatcher.UIThread.Post(() => ShowUpdate(update));
        MsiUpdater.StateChanged += state => Dispatcher.UIThread.Post(() => AlertUpdate.Apply(state));
        // The file is gone from the server (404/410): the offer may have changed.
        MsiUpdater.RecheckRequested += () => _ = CheckAppUpdateAsync("recheck");
        DeferredStartup.Enqueue("update_check", () => _ = CheckAppUpdateAsync("start"));
    }

    /// <summary>The background check; false when there is no API client or a check already runs.</summary>
    internal Task<bool> CheckAppUpdateAsync(string trigger)
    {
        var api = _vpn.ApiClient;
        return api == null ? Task.FromResult(false) : AppUpdateManager.CheckAsync(() => FetchAppVersion(api), trigger);
    }

    /// <summary>/check_app_version; its update block also carries the update-check row's texts.</summary>
    private static async Task<CheckAppVersionResponse> FetchAppVersion(VpnApiClient api)
    {
        var reply = await api.CheckAppVersionAsync().ConfigureAwait(false);
        UpdateCheckTexts.Apply(reply.Update is { } block ? JsonSerializer.SerializeToElement(block) : null);
        return reply;
    }

    private void ShowUpdate(AppUpdate? update)
    {
        AlertUpdate.Show(update);
        IsAlertUpdateMode = update is { IsHard: true };
        IsUpdateDialogVisible = update is { IsHard: false };
    }

    /// <summary>«Позже»: this offer is not shown again (AppUpdateManager keeps its id).</summary>
    [RelayCommand]
    private void DismissUpdate()
    {
        if (AlertUpdate.Offer is not { Dismissible: true } offer) return;
        IsUpdateDialogVisible = false;
        AppUpdateManager.Dismiss(offer.UpdateId);
    }
}
