using System.Net.NetworkInformation;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Controls;
using TalriRia.Services;
using TalriRia.Services.ServerPage;

namespace TalriRia.ViewModels;

/// <summary>
/// The server-driven pages in the page window: the launch page (/main main.launch_page, when
/// LaunchPageRule says it is due) and the profile page (/main main.profile_page, in place of the
/// Profile tab). A PageController runs the open page and this class is its window. With no web
/// engine here the page opens in the system browser (WebViewControl); its close2 commands come
/// back to the program as dismiss:// addresses (HandleDismissUri).
/// </summary>
public partial class MainViewModel : IPageWindowHost
{
    private const string LaunchSource = "launch_page";
    private const string ProfileSource = "profile_page";

    private PageController? _page;
    private string _pageSource = "";
    private Func<IReadOnlyList<string>> _pageAddresses = () => [];
    private string _pageUrl = "";
    private ulong _pageNavId;
    private readonly Dictionary<PageTimer, IDisposable> _pageTimers = new();
    private readonly LaunchDecision _launchDecision = new();

    // ---- What the page card shows around the page ----

    [ObservableProperty] private string _pageStatusText = "";
    [ObservableProperty] private bool _isPageFailed;
    [ObservableProperty] private string _pageErrorTitle = "";
    [ObservableProperty] private string _pageErrorText = "";
    [ObservableProperty] private string _pageErrorCode = "";
    [ObservableProperty] private bool _canOpenPageNative;

    [RelayCommand]
    private void ClosePage()
    {
        if (_page != null) _page.CloseByUser("button");
        else ClosePageWindow();
    }

    [RelayCommand]
    private void RetryPage() => _page?.Retry();

    [RelayCommand]
    private void OpenPageNative() => _page?.OpenNative();

    // ---- Opening ----

    /// <summary>Opens the page window on these addresses (asked again on a retry); the window's web view shows the page.</summary>
    private void OpenPageWindow(Func<IReadOnlyList<string>> addresses, PageWindowStyle style, string source)
    {
        _page?.Closed();
        PageWebHooks.Failed -= OnPageWebFailed;
        PageWebHooks.Failed += OnPageWebFailed;
        _pageSource = source;
        _pageAddresses = addresses;
        _pageUrl = "";
        IsPageWindowFullscreen = style == PageWindowStyle.Fullscreen;
        IsPageWindowHalf = style == PageWindowStyle.Half;
        _page = new PageController(this, addresses(), source);
        IsPageWindowVisible = true;
        _page.Open();
        PageWindowWebRequested?.Invoke();
    }

    private void ClosePageWindow()
    {
        _page?.Closed();
        _page = null;
        _pageWeb = null;
        _pageUrl = "";
        IsPageWindowVisible = false;
        ((IPageWindowHost)this).Changed();
        PageWindowWebRequested?.Invoke();
    }

    /// <summary>
    /// /main's launch_page, once it is due and Home is free (at most a few tries): a client screen it
    /// names (the e-mail sheet or the widget news card) or else its web page. Nothing starts within a
    /// minute of the e-mail sheet or after this launch's payment invitation.
    /// </summary>
    private void ApplyLaunchPage(JsonElement? raw)
    {
        ILaunchPageMemory memory = _settings;
        if (LaunchPageConfig.Parse(raw) is not { } config
            || LaunchPageRule.EmailSheetRecentlyShown(_lastEmailSheetMs, Environment.TickCount64, _afterPayShownThisLaunch)) return;
        if (LaunchPageRule.ScreenPlanOf(config, memory.ShownAt(), memory.ShownCount(), NowSec) is { } screen)
            ShowLaunchWhenClear(screen.Id, screen.DelayMs,
                () => LaunchPageRule.StillWanted(screen, LaunchPageConfig.Parse(MainData?.Main?.LaunchPage))
                      && LaunchPageRule.ScreenAvailable(screen.Screen, SettingsEmailConfig, EmailRows, !IsDesktopWidgetEnabled),
                () => { if (screen.Screen == "email") OpenEmailSheet("link"); else IsWidgetNewsVisible = true; });
        else if (LaunchPageRule.PagePlanOf(config, memory.ShownAt(), memory.ShownCount(), NowSec) is { } plan)
            ShowLaunchWhenClear(plan.Id, plan.DelayMs,
                () => LaunchPageRule.StillWanted(plan, LaunchPageConfig.Parse(MainData?.Main?.LaunchPage)),
                () => OpenPageWindow(() => LaunchAddresses(plan.Id), plan.Style, LaunchSource));
    }

    private async void ShowLaunchWhenClear(string id, int delayMs, Func<bool> stillWanted, Action show)
    {
        if (!_launchDecision.TryBegin(id)) return;
        await Task.Delay(delayMs);
        for (var attempt = 0; attempt < LaunchPageRule.Attempts; attempt++)
        {
            if (attempt > 0) await Task.Delay(LaunchPageRule.RetryMs);
            if (!stillWanted()) break;
            if (!IsLaunchHomeClear) continue;
            LaunchPageMemoryOps.MarkShown(_settings, id, NowSec);
            _launchDecision.Done(id);
            show();
            return;
        }
        _launchDecision.Retry(id);
    }

    private static double NowSec => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private bool IsLaunchHomeClear => LaunchPageRule.HomeClear(IsForeground, IsHomePage, IsOnboardingPending,
        IsUpdateDialogVisible, IsSheetOpen, IsWebModalVisible || IsErrorDialogVisible || IsInfoAlertDialogVisible,
        IsPageWindowVisible, IsSubscriptionPageVisible || IsEmailSheetVisible || IsWidgetNewsVisible || RestorePromo != null);

    private IReadOnlyList<string> LaunchAddresses(string id) =>
        LaunchPageConfig.Parse(MainData?.Main?.LaunchPage) is { } c && c.Id == id
            ? PageAddresses.All(PageBridge.WebUrl(c.Link), c.Alt) : [];

    /// <summary>The profile page takes the Profile tab's place while /main names one.</summary>
    partial void OnCurrentPageChanged(string value)
    {
        if (value != PageSettings || IsPageWindowVisible
            || MainData?.Main?.ProfilePage is not { } spec || PageAddresses.Of(spec).Count == 0) return;
        OpenPageWindow(() => PageAddresses.Of(MainData?.Main?.ProfilePage), PageBridge.StyleOf(spec.WebStyle), ProfileSource);
    }

    /// <summary>A close2 address that the page in the browser sent back: its controller decides. False for any other address.</summary>
    private bool OnPageCommandAddress(string uri)
    {
        if (!PageBridge.IsCloseAddress(ParsedAddress.Parse(uri))) return false;
        if (_page != null) _page.OnNavigationStarting(uri, false, 0);
        else FileLogger.Instance.LogInfo("PageWindow", "page command with no page open");
        return true;
    }

    // ---- The web view's reports ----

    private void OnPageContentReady(WebViewControl web)
    {
        if (web != _pageWeb || _page == null) return;
        var id = _pageNavId;
        _page.OnMainResponse(200);
        _page.OnContentLoading(false, id);
        _page.OnNavigationCompleted(id, true, 0, false, false, 200);
    }

    private void OnPageLoadFailed(WebViewControl web)
    {
        if (web != _pageWeb || _page == null) return;
        _page.OnNavigationCompleted(_pageNavId, false, 0, false, !Online, 0);
    }

    private void OnPageWebFailed() => _page?.OnWebViewFailed();

    private void OnPageNetworkChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        Dispatcher.UIThread.Post(() => _page?.OnNetworkChanged(e.IsAvailable));

    // ---- IPageWindowHost: what the page's controller asks of its window ----

    void IPageWindowHost.Load(string url)
    {
        _pageUrl = url;
        _page?.OnNavigationStarting(url, false, ++_pageNavId);
        if (_pageWeb is not { } web) return;
        web.Url = null;
        web.Url = url;
    }

    void IPageWindowHost.StopLoading() { }

    void IPageWindowHost.GoBack() => _pageWeb?.TryGoBack();

    void IPageWindowHost.RunScript(string script) { }

    void IPageWindowHost.InstallMarker(IReadOnlyList<string> hosts) { }

    void IPageWindowHost.ResetHistory() { }

    string IPageWindowHost.CurrentUrl => _pageUrl;

    bool IPageWindowHost.IsOnline => Online;

    long IPageWindowHost.NowMs => Environment.TickCount64;

    void IPageWindowHost.StartTimer(PageTimer timer, int afterMs)
    {
        ((IPageWindowHost)this).CancelTimer(timer);
        var page = _page;
        _pageTimers[timer] = DispatcherTimer.RunOnce(() =>
        {
            _pageTimers.Remove(timer);
            page?.OnTimer(timer);
        }, TimeSpan.FromMilliseconds(afterMs));
    }

    void IPageWindowHost.CancelTimer(PageTimer timer)
    {
        if (_pageTimers.Remove(timer, out var running)) running.Dispose();
    }

    void IPageWindowHost.WatchNetwork(bool on)
    {
        NetworkChange.NetworkAvailabilityChanged -= OnPageNetworkChanged;
        if (on) NetworkChange.NetworkAvailabilityChanged += OnPageNetworkChanged;
    }

    async Task<bool> IPageWindowHost.RefetchMainAsync(int patienceMs)
    {
        var load = LoadMainData();
        await Task.WhenAny(load, Task.Delay(patienceMs));
        return load.IsCompleted && MainDataLoadingState == MainDataLoadingState.Success;
    }

    IReadOnlyList<string> IPageWindowHost.FreshAddresses() => _pageAddresses();

    bool IPageWindowHost.CanPerform(PageCommand command) => true;

    async Task<PageCommandResult> IPageWindowHost.PerformInPlaceAsync(PageCommand command)
    {
        if (command.Kind == PageCommandKind.Link) return new PageCommandResult(OpenInBrowser(command.Url!));
        await LoadMainData();
        return new PageCommandResult(MainDataLoadingState == MainDataLoadingState.Success);
    }

    bool IPageWindowHost.OpenOutside(string url) => OpenInBrowser(url);

    /// <summary>The window closes; a command it carries runs in the program: the Support tab, plan choice, a link or a refresh.</summary>
    void IPageWindowHost.CloseWindow(PageCloseReason reason, PageCommand? command)
    {
        ClosePageWindow();
        switch (command?.Kind)
        {
            case PageCommandKind.Support: NavigateToSupport(); break;
            case PageCommandKind.Paywall: _ = OpenSubscriptionPage(); break;
            case PageCommandKind.Link or PageCommandKind.Refresh: _ = ((IPageWindowHost)this).PerformInPlaceAsync(command); break;
        }
    }

    void IPageWindowHost.Changed()
    {
        var state = _page?.State;
        PageStatusText = state is PageLoadState.Loading loading ? loading.Resumed ? PageTexts.Resumed : PageTexts.Loading : "";
        IsPageFailed = state is PageLoadState.Failed;
        if (state is PageLoadState.Failed failed)
        {
            PageErrorTitle = PageTexts.Title(failed.Error.Kind);
            PageErrorText = PageTexts.Text(failed.Error.Kind);
            PageErrorCode = PageTexts.Code(failed.Error.Code);
        }
        CanOpenPageNative = _pageSource == ProfileSource && _page?.OffersNative == true;
    }

    void IPageWindowHost.Log(string message)
    {
        FileLogger.Instance.LogInfo("PageWindow", message);
        var (text, error) = JournalText.PageLog(message);
        TesterJournal.Instance.Page(text, error);
    }
}
