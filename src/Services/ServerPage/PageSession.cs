/*
 * Drives one service page window through the Loading, Shown and Failed states without touching the
 * platform. Every action goes out through IPageWindowHost, and the host reports navigation events,
 * timers, network changes and process loss back through the public On* methods. Open loads the
 * first address. A failure before any page commits moves on to the next address, while a failure
 * after a page was shown goes to Failed, which may watch the network and retry automatically.
 * Events are matched against _navId so that late events from a superseded navigation are ignored.
 * A commit needs both a usable status and non-error content, and the first committed host is
 * trusted and sealed into the marker. After Closed, the handlers and user actions return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalriRia.Services.ServerPage;

/// <summary>
/// The whole lifecycle of a service page window: loading, failover between
/// addresses, retries, navigation filtering and page commands.
/// Platform-free: everything the window can do arrives as an IPageWindowHost call,
/// everything the window learns arrives as a call on this class.
/// </summary>
public sealed class PageController
{
    private readonly IPageWindowHost _host;
    private readonly string _sourceName;
    private List<string> _addresses;
    /// <summary>
    /// Position in _addresses used for failover; it restarts at 0 whenever the list is loaded
    /// again.
    /// </summary>
    private int _addressIndex;
    private bool _closed;
    private bool _opened;
    /// <summary>
    /// Set together with _firstPageCommitted in Committed. This flag switches failures from trying
    /// the next address to showing Failed, and lets back history count.
    /// </summary>
    private bool _firstPageDone;
    /// <summary>
    /// Gates the one-time trusting of the first committed host and the first SealMarker.
    /// </summary>
    private bool _firstPageCommitted;
    /// <summary>
    /// Once sealed, any host added later in StartLoading re-installs the marker.
    /// </summary>
    private bool _markerSealed;
    private readonly HashSet<string> _trustedHosts = new(StringComparer.Ordinal);
    /// <summary>
    /// The address that Retry and OnProcessGone reload. It follows redirects and page navigations,
    /// not only the configured addresses.
    /// </summary>
    private string _lastRequestedUrl;
    /// <summary>
    /// Counts automatic retries after an offline failure; StartNetworkWatch stops watching once
    /// this reaches 2.
    /// </summary>
    private int _autoRetries;
    private bool _sawOffline;
    private bool _watchingNetwork;
    /// <summary>
    /// Allows one automatic reload per process loss; a successful navigation completion clears it.
    /// </summary>
    private bool _reloadedAfterTermination;
    /// <summary>
    /// Incremented by each RetryFromMainAsync, so only the latest refetch may apply its result.
    /// </summary>
    private int _retryToken;
    /// <summary>
    /// IsCurrent compares each incoming navigation id with this value, so an id of 0 matches
    /// nothing.
    /// </summary>
    private ulong _navId;           // 0 between navigations
    private bool _navStatusKnown;
    private bool _navContentLoading;
    private bool _navCommitted;
    /// <summary>
    /// Host of the last http(s) navigation that started, handed to PageBridge.CommandFromOwnPage;
    /// StayOnPage resets it to the host still displayed.
    /// </summary>
    private string _navHost;
    private bool _inPlaceBusy;
    /// <summary>
    /// Null until the first in-place command; RunCommand treats null as unlimited time since the
    /// last one.
    /// </summary>
    private long? _lastInPlaceAt;
    /// <summary>
    /// Set at Open and on resume from the background; RunCommand passes the time since then to
    /// InPlaceAllowed.
    /// </summary>
    private long _lastActiveAt;

    /// <summary>
    /// A failure held back for the 500 ms AbortGrace window. A new navigation, a download or Closed
    /// drops it before it becomes a failure.
    /// </summary>
    private (ulong Nav, int WebError, bool Disconnected)? _abortedNav;
    private bool _navIsDownload;

    public PageLoadState State { get; private set; } = new PageLoadState.Loading();
    public int Attempt { get; private set; }
    public bool CanGoBack { get; private set; }
    public bool PageEverShown { get; private set; }
    public bool BarActive { get; private set; }
    public bool IsClosed => _closed;
    public bool IsFailed => State is PageLoadState.Failed;
    public bool BackEnabled => PageHeaderRule.BackEnabled(BackAction);
    /// <summary>
    /// History only counts once the first page is done, because Committed resets host history until
    /// then.
    /// </summary>
    private PageCloseRule.Back BackAction => PageCloseRule.Decide(CanGoBack && _firstPageDone, IsFailed, true);

    /// <summary>The current page is one of the trusted hosts.</summary>
    public bool OwnPageNow => !_closed && IsOwnPageNow();

    /// <summary>Offered on a failed load.</summary>
    public bool OffersNative => IsFailed && PageLoadRule.OffersNative(
        true, PageEverShown);

    /// <summary>Hosts the session loaded on purpose.</summary>
    public IReadOnlyCollection<string> TrustedHosts => _trustedHosts;

    /// <param name="addresses">Where to load from, in order.</param>
    /// <param name="sourceName">For operator logs.</param>
    public PageController(IPageWindowHost host, IEnumerable<string> addresses, string sourceName = "profile_page")
    {
        _host = host;
        _sourceName = sourceName;
        // Addresses that PageBridge.WebUrl rejects are dropped here, so an input with only such
        // addresses leaves the list empty and Open goes straight to Retry.
        _addresses = addresses.Select(PageBridge.WebUrl).Where(a => a != null).ToList();
    }

    /// <summary>Call when the window is ready. Idempotent. Installs the marker
    /// and starts the first load or the failure state.</summary>
    public void Open()
    {
        // The marker is installed with null before any host is trusted; SealMarker replaces it
        // after the first commit. With no addresses, Retry refetches them from the host instead of
        // failing at once.
        if (_opened) return;
        _opened = true;
        _lastActiveAt = _host.NowMs;
        _host.InstallMarker(null);
        if (_addresses.Count == 0) { Retry(); return; }
        SetState(new PageLoadState.Loading());
        _addressIndex = 0;
        // newAttempt true makes this first try Attempt 1.
        StartLoading(_addresses[0], true);
    }

    /// <summary>Window actually destroyed. Clears every pending timer. Idempotent.</summary>
    public void Closed()
    {
        // Resetting _navId makes any late navigation event fail IsCurrent, and dropping
        // _abortedNav means a timer that still fires cannot report a failure.
        if (_closed) return;
        _closed = true;
        _navId = 0;
        _host.CancelTimer(PageTimer.Load);
        _host.CancelTimer(PageTimer.ProgressFade);
        _host.CancelTimer(PageTimer.AbortGrace);
        _abortedNav = null;
        StopNetworkWatch();
    }

    /// <summary>The user closes the window.</summary>
    public void CloseByUser(string how)
    {
        if (_closed) return;
        _host.Log($"page {_sourceName} closed: {how}");
        // _closed is not set here; it becomes true only when the host reports the destruction
        // through Closed.
        _host.CloseWindow(PageCloseReason.Plain);
    }

    /// <summary>Closes the window so the native page can be shown instead.</summary>
    public void OpenNative()
    {
        if (_closed || !OffersNative) return;
        _host.Log($"page {_sourceName} closed: open native");
        _host.CloseWindow(PageCloseReason.Native);
    }

    /// <summary>Back: goes back in history when possible; otherwise Esc (not the
    /// header button) closes the window.</summary>
    public void Back(bool fromHeader)
    {
        if (_closed) return;
        if (BackAction == PageCloseRule.Back.History)
        {
            // Going back from Failed counts as a new attempt with the 12000 ms load timer, so a
            // back navigation that never commits still times out into a failure.
            if (IsFailed)
            {
                StopNetworkWatch();
                Attempt++;
                SetState(new PageLoadState.Loading());
                _host.StartTimer(PageTimer.Load, 12000);
            }
            _host.GoBack();
            return;
        }
        // A header back press with no history does nothing; only Esc closes the window.
        if (!fromHeader) CloseByUser("esc");
    }

    // -------- navigation --------

    /// <summary>True = cancelled here, false = let the navigation proceed.</summary>
    public bool OnNavigationStarting(string uri, bool redirect, ulong navigationId)
    {
        if (_closed) return true;
        // Any new navigation cancels a pending abort grace, so the earlier abort is never reported
        // as a failure.
        if (_abortedNav != null) { _abortedNav = null; _host.CancelTimer(PageTimer.AbortGrace); }
        var parsed = ParsedAddress.Parse(uri);
        if (parsed == null)
        {
            // For unparsable addresses, about, data and blob are allowed to load as untracked
            // navigations with id 0, which no later event matches. Every other scheme is cancelled
            // and may be opened outside.
            var raw = PageBridge.Scheme(uri) ?? "";
            if (raw is "about" or "data" or "blob")
            {
                if (!redirect) BeginNavigation(0);
                return false;
            }
            if (PageBridge.OpensOutside(uri)) _host.OpenOutside(uri);
            return true;
        }
        var scheme = parsed.Scheme;
        if (scheme == "http" || scheme == "https")
        {
            // dv_ext=1 asks to open the link outside. If the host cannot do that, the link loads
            // in the page as usual.
            if (parsed.Value("dv_ext") == "1" && _host.OpenOutside(uri)) return true;
            if (parsed.Host.Length > 0) _navHost = parsed.Host;
            // A redirect carries on the current navigation; a tracked one takes the new id, and an
            // untracked one (id 0) stays untracked.
            if (!redirect) BeginNavigation(navigationId);
            else if (_navId != 0) _navId = navigationId;
            var normalized = PageBridge.WebUrl(uri);
            if (normalized != null) _lastRequestedUrl = normalized;
            return false;
        }
        // Other schemes that are not a close address never load in the window.
        if (!PageBridge.IsCloseAddress(parsed))
        {
            if (PageBridge.OpensOutside(uri)) _host.OpenOutside(uri);
            else _host.Log($"page nav to scheme {PageBridge.Js(parsed.Scheme)} cancelled");
            return true;
        }
        // On a close address, a parsed command runs only when CommandFromOwnPage accepts the
        // current page and host. A rejected command, or a close address carrying no command,
        // closes the window instead.
        var parsedPage = PageBridge.ParseAddress(parsed);
        if (parsedPage is not PageParsed.None)
        {
            if (PageBridge.CommandFromOwnPage(
                    true, redirect, IsOwnPageNow(), _navHost, _navHost, _trustedHosts))
            {
                var word = PageBridge.RawWord(parsed);
                if (parsedPage is PageParsed.Command byPage)
                    RunCommand(byPage.Value, byPage.Stay, word);
                else if (parsedPage is PageParsed.Unknown unknown)
                {
                    _host.Log($"cmd rejected unknown {unknown.What}");
                    // The page is told an unknown command failed instead of the window closing.
                    ReportResult(word, new PageCommandResult(false, "unknown"));
                }
                return true;
            }
            _host.Log("cmd rejected foreign page");
        }
        _host.Log($"page {_sourceName} closed: by page");
        _host.CloseWindow(PageCloseReason.Plain);
        return true; // navigation never happens
    }

    /// <summary>Status of the main response. 3xx is ignored; a failure status
    /// fails the load; otherwise the status is known and the page may commit.</summary>
    public void OnMainResponse(int status)
    {
        if (_closed || _navId == 0) return;
        // 3xx responses are intermediate; commit waits for a final status.
        if (status is >= 300 and < 400) return;
        if (PageLoadRule.IsFailureStatus(status, _firstPageDone))
        {
            Abandon();
            _host.StopLoading();
            FirstPageFailed(PageError.Http(status));
            return;
        }
        _navStatusKnown = true;
        // A commit needs both this status and OnContentLoading, and whichever arrives second calls
        // Committed.
        if (_navContentLoading) Committed();
    }

    /// <summary>Content started loading. An error page is not the page.</summary>
    public void OnContentLoading(bool isErrorPage, ulong navigationId)
    {
        if (!IsCurrent(navigationId) || isErrorPage) return;
        _navContentLoading = true;
        if (_navStatusKnown) Committed();
    }

    public void OnDomContentLoaded(ulong navigationId)
    {
        // Repeats the commit only when both conditions already hold; Committed ignores repeats
        // within the same navigation.
        if (!IsCurrent(navigationId) || !_navContentLoading || !_navStatusKnown) return;
        Committed();
    }

    /// <summary>A response became a download. Returns whether the current page
    /// is our own.</summary>
    public bool OnDownloadStarting()
    {
        if (_closed) return false;
        // Marks the navigation as a download so that its later failed completion keeps the shown
        // page; a pending abort is settled the same way at once.
        _navIsDownload = true;
        if (_abortedNav != null)
        {
            _abortedNav = null;
            _host.CancelTimer(PageTimer.AbortGrace);
            StayOnPage();
        }
        return IsOwnPageNow();
    }

    /// <summary>The page stays where it was instead of navigating.</summary>
    private void StayOnPage()
    {
        // OnNavigationStarting had already moved _navHost to the abandoned target, so it is set
        // back to the host still displayed.
        var host = PageBridge.Host(_host.CurrentUrl);
        if (host != null) _navHost = host;
        FinishBar();
    }

    /// <summary>Close address arriving from a sub-frame: closes the window,
    /// commands from frames are rejected.</summary>
    public void OnFrameNavigation(string uri)
    {
        if (_closed) return;
        var parsed = ParsedAddress.Parse(uri);
        if (parsed == null || !PageBridge.IsCloseAddress(parsed)) return;
        // Commands from frames are only logged; the window closes either way.
        if (PageBridge.ParseAddress(parsed) is not PageParsed.None) _host.Log("cmd rejected frame");
        _host.Log($"page {_sourceName} closed: by page");
        _host.CloseWindow(PageCloseReason.Plain);
    }

    public void OnNavigationCompleted(
        ulong navigationId, bool success, int webErrorCode, bool canceled, bool disconnected,
        int httpStatus, bool aborted = false)
    {
        if (!IsCurrent(navigationId)) return;
        // When IsFailureStatus rejects the status, the load fails as it does in OnMainResponse;
        // otherwise the error response is committed as the page.
        if (httpStatus >= 400)
        {
            if (PageLoadRule.IsFailureStatus(httpStatus, _firstPageDone))
            {
                Abandon();
                _host.StopLoading();
                FirstPageFailed(PageError.Http(httpStatus));
            }
            else
            {
                Committed();
                FinishBar();
            }
            return;
        }
        if (success)
        {
            Committed();
            // A successful completion re-arms the single automatic reload after process loss.
            _reloadedAfterTermination = false;
            FinishBar();
            return;
        }
        if (canceled)
        {
            // A cancelled navigation never fails the window; a shown page simply stays.
            if (_firstPageDone && State is PageLoadState.Shown) StayOnPage();
            return;
        }
        // A download takes the response from the page that was being viewed.
        if (_navIsDownload && _firstPageDone && State is PageLoadState.Shown)
        {
            StayOnPage();
            return;
        }
        // An abort of an uncommitted navigation over a shown page is held for 500 ms; OnTimer
        // turns it into a failure only if the same navigation is still current then.
        if (aborted && _firstPageDone && !_navCommitted && State is PageLoadState.Shown)
        {
            _abortedNav = (navigationId, webErrorCode, disconnected);
            _host.StartTimer(PageTimer.AbortGrace, 500);
            return;
        }
        // PageLoadRule decides by whether the navigation had committed; a non-failure only hides
        // the progress bar.
        if (!PageLoadRule.IsFailure(_navCommitted ? PageLoadRule.Event.FailedAfterCommit : PageLoadRule.Event.ProvisionalFailed, _firstPageDone)) { FinishBar(); return; }
        Abandon();
        FirstPageFailed(PageError.FromWebError(webErrorCode, disconnected, _host.IsOnline));
    }

    public void OnHistoryChanged(bool canGoBack)
    {
        if (_closed || CanGoBack == canGoBack) return;
        CanGoBack = canGoBack;
        _host.Changed();
    }

    public void OnProcessGone()
    {
        if (_closed) return;
        // One automatic reload per streak of process losses. For example, a loss, a reload, then a
        // second loss before any successful completion shows ProcessGone.
        bool reload = !_reloadedAfterTermination;
        _reloadedAfterTermination = true;
        var last = _lastRequestedUrl;
        if (reload && last != null)
        {
            Attempt++;
            SetState(new PageLoadState.Loading());
            Abandon();
            _host.StartTimer(PageTimer.Load, 12000);
            _host.Load(last);
        }
        else ShowFailure(PageError.ProcessGone);
    }

    /// <summary>The web view could not be created — a native failure screen.</summary>
    public void OnWebViewFailed()
    {
        if (_closed) return;
        Abandon();
        ShowFailure(PageError.NoWebView);
    }

    public void OnTimer(PageTimer timer)
    {
        if (_closed) return;
        // ProgressFade hides the bar after 8000 ms even if the navigation never completes.
        if (timer == PageTimer.ProgressFade) { FinishBar(); return; }
        if (timer == PageTimer.AbortGrace)
        {
            // The held abort is used up first, so a repeated timer reports it at most once.
            if (_abortedNav is { } aborted) _abortedNav = null; else return;
            if (!IsCurrent(aborted.Nav)) return;
            Abandon();
            FirstPageFailed(PageError.FromWebError(aborted.WebError, aborted.Disconnected, _host.IsOnline));
            return;
        }
        // The Load timer fails the load only while the state is still Loading; a late fire during
        // Shown or Failed is ignored.
        if (State is not PageLoadState.Loading) return;
        Abandon();
        _host.StopLoading();
        FirstPageFailed(PageError.TimedOut);
    }

    public void OnNetworkChanged(bool online)
    {
        if (_closed || !_watchingNetwork) return;
        // ShouldAutoRetry also gets whether an offline state was seen, and a switch to offline is
        // recorded for the next check. Only a Failed state with an Offline error is retried, and
        // each retry counts toward the limit in StartNetworkWatch.
        if (!PageLoadRule.ShouldAutoRetry(online, _sawOffline, _autoRetries))
        {
            if (!online) _sawOffline = true;
            return;
        }
        if (State is not PageLoadState.Failed f || f.Error == null || f.Error.Kind != PageErrorKind.Offline) return;
        _autoRetries++;
        Retry(resumed: true);
    }

    public void OnAppResumed(bool fromBackground = true)
    {
        if (_closed) return;
        if (fromBackground) _lastActiveAt = _host.NowMs;
        // The script runs only in a committed, shown page on a trusted host, and its own try/catch
        // keeps page errors inside the page.
        if (_firstPageCommitted && State is PageLoadState.Shown && IsOwnPageNow())
        {
            _host.RunScript(
                "try{window.JalrariaAppResume&&window.JalrariaAppResume();}catch(e){}");
        }
    }

    /// <summary>Reload: once a page was shown, the last address is reloaded;
    /// otherwise the addresses are fetched again first.</summary>
    public void Retry(bool resumed = false)
    {
        if (_closed) return;
        StopNetworkWatch();
        Attempt++;
        SetState(new PageLoadState.Loading(resumed));
        var last = _lastRequestedUrl;
        // Once a page has been shown, the last URL is reloaded directly. Before that, the
        // addresses are refreshed through RetryFromMainAsync, whose Task is not awaited.
        if (_firstPageDone && last != null)
        {
            Abandon();
            _host.StartTimer(PageTimer.Load, 12000);
            _host.Load(last);
            return;
        }
        _ = RetryFromMainAsync();
    }

    private async Task RetryFromMainAsync()
    {
        // Two quick Retry calls give tokens 1 and 2. When the first refetch finishes, 1 ≠ 2, so it
        // returns and only the second goes on.
        int token = ++_retryToken;
        try { await _host.RefetchMainAsync(3000); }
        catch (Exception ex) { _host.Log($"page refetch failed: {ex.GetType().Name}"); }
        // Closed, superseded, or no longer loading: a late result must not
        // replace what the user is already looking at.
        if (_closed || token != _retryToken || State is not PageLoadState.Loading) return;
        var fresh = _host.FreshAddresses();
        // An empty fresh list keeps the previous addresses. newAttempt is false because Retry
        // already counted this attempt.
        if (fresh.Count > 0) _addresses = fresh.ToList();
        if (_addresses.Count == 0) { ShowFailure(PageError.NoAddress); return; }
        _addressIndex = 0;
        StartLoading(_addresses[0], false);
    }

    // -------- load machinery --------

    private void StartLoading(string url, bool newAttempt = true)
    {
        var host = PageBridge.Host(url);
        // Every address that is loaded trusts its host even before it commits, and a host added
        // after sealing re-installs the marker to include it.
        if (host != null && _trustedHosts.Add(host) && _markerSealed)
            SealMarker(); // late address
        _lastRequestedUrl = url;
        if (newAttempt)
        {
            Attempt++;
            if (!_closed) _host.Changed();
        }
        // Abandon sets _navId to 0, so events from the previous navigation stop matching; the load
        // timer restarts at 12000 ms.
        Abandon();
        _host.CancelTimer(PageTimer.Load);
        _host.StartTimer(PageTimer.Load, 12000);
        _host.Load(url);
    }

    /// <summary>A load failed: before the first page was shown the next address
    /// is tried; when none is left, or a page was already shown, the failure
    /// state is shown.</summary>
    private void FirstPageFailed(PageError error)
    {
        // With three addresses, a failure at index 0 is logged and index 1 loads as a new attempt,
        // while a failure at index 2 shows Failed.
        _host.CancelTimer(PageTimer.Load);
        if (_firstPageDone)
        {
            ShowFailure(error);
            return;
        }
        if (_addressIndex + 1 < _addresses.Count)
        {
            LogFailure(error);
            _addressIndex++;
            StartLoading(_addresses[_addressIndex], true);
            return;
        }
        ShowFailure(error);
    }

    private void ShowFailure(PageError error)
    {
        _host.CancelTimer(PageTimer.Load);
        // The bar is hidden without notifying because SetState notifies right after; an Offline
        // failure starts the network watch for automatic retry.
        FinishBar(notify: false);
        LogFailure(error);
        SetState(new PageLoadState.Failed(error));
        if (error.Kind == PageErrorKind.Offline) StartNetworkWatch();
    }

    private void LogFailure(PageError error)
    {
        _host.Log($"page fail {_sourceName} {PageBridge.Host(_lastRequestedUrl) ?? "-"} WEB-{error.Code}");
    }

    /// <summary>Content of the current navigation is ready: the first page
    /// trusts its host, seals the marker and resets history.</summary>
    private void Committed()
    {
        // A commit needs a tracked navigation and a current URL that PageBridge.WebUrl accepts;
        // otherwise nothing is recorded.
        if (_closed || _navId == 0) return;
        var current = _host.CurrentUrl;
        if (PageBridge.WebUrl(current) == null) return;
        // first is true only once per navigation, so commit calls from the response, content and
        // completion events do not restart the bar.
        bool first = !_navCommitted;
        _navCommitted = true;
        if (!_firstPageCommitted)
        {
            _firstPageCommitted = true;
            var host = PageBridge.Host(current);
            if (host != null) _trustedHosts.Add(host);
            SealMarker();
        }
        // Host history is reset on every commit until the first page is done.
        if (!_firstPageDone) _host.ResetHistory();
        _host.CancelTimer(PageTimer.Load);
        _firstPageDone = true;
        StopNetworkWatch();
        PageEverShown = true;
        bool shown = State is PageLoadState.Shown;
        if (first)
        {
            // Drop the previous deadline before arming a new one.
            BarActive = true;
            _host.CancelTimer(PageTimer.ProgressFade);
            _host.StartTimer(PageTimer.ProgressFade, 8000);
        }
        // Entering Shown notifies through SetState; a page that is already shown notifies only
        // when the bar restarts.
        if (!shown)
            SetState(new PageLoadState.Shown());
        else if (first)
            _host.Changed();
    }

    /// <summary>Hides the progress bar.</summary>
    private void FinishBar(bool notify = true)
    {
        if (!BarActive) return;
        BarActive = false;
        _host.CancelTimer(PageTimer.ProgressFade);
        // notify false lets a caller that is about to call SetState avoid a second Changed.
        if (notify && !_closed) _host.Changed();
    }

    private void BeginNavigation(ulong navigationId)
    {
        // Resets the per-navigation flags; an id of 0 leaves no navigation tracked.
        _navId = navigationId;
        _navIsDownload = false;
        _navStatusKnown = false;
        _navContentLoading = false;
        _navCommitted = false;
    }

    /// <summary>Forget any in-flight navigation (superseded by a reload or timeout).</summary>
    private void Abandon() => BeginNavigation(0);

    private bool IsCurrent(ulong navigationId) =>
        !_closed && _navId != 0 && _navId == navigationId;

    private bool IsOwnPageNow() => PageBridge.IsOwnPage(_host.CurrentUrl, _trustedHosts);

    /// <summary>Every state change goes through here.</summary>
    private void SetState(PageLoadState state)
    {
        State = state;
        if (!_closed) _host.Changed();
    }

    private void StartNetworkWatch()
    {
        // No watch starts after two automatic retries; _sawOffline starts from the current
        // connectivity.
        if (_watchingNetwork || _autoRetries >= 2) return;
        _sawOffline = !_host.IsOnline;
        _watchingNetwork = true;
        _host.WatchNetwork(true);
    }

    private void StopNetworkWatch()
    {
        if (!_watchingNetwork) return;
        _watchingNetwork = false;
        _host.WatchNetwork(false);
    }

    /// <summary>Installs the marker with the trusted hosts, sorted.</summary>
    private void SealMarker()
    {
        _markerSealed = true;
        // Sorting ordinally gives the same list for the same hosts whatever order they were added
        // in.
        _host.InstallMarker(_trustedHosts.OrderBy(h => h, StringComparer.Ordinal).ToList());
    }

    private void RunCommand(PageCommand command, bool stay, string word)
    {
        var now = _host.NowMs;
        if (command.RunsInPlace)
        {
            // With no earlier in-place command, the elapsed time is long.MaxValue; InPlaceAllowed
            // also gets the time since the app was last active.
            var sinceLast = _lastInPlaceAt is { } lastAt ? now - lastAt : long.MaxValue;
            if (!PageBridge.InPlaceAllowed(_inPlaceBusy, sinceLast, now - _lastActiveAt, command.LeavesApp))
            {
                _host.Log($"cmd {command.LogName} refused");
                ReportResult(word, new PageCommandResult(false, "busy"));
                return;
            }
            _lastInPlaceAt = now;
            _host.Log($"cmd {command.LogName}{(stay ? " stay=1" : "")}");
            // stay keeps the window open and runs the command asynchronously, and _inPlaceBusy
            // blocks further in-place commands until it ends. Without stay, the window closes
            // carrying the command.
            if (stay) { _inPlaceBusy = true; _ = RunInPlaceAsync(command, word); }
            else _host.CloseWindow(PageCloseReason.Command, command);
            return;
        }
        // Commands that are not in place run only if the host can perform them, and they always
        // close the window.
        if (_host.CanPerform(command))
        {
            _host.Log($"cmd {command.LogName}");
            _host.CloseWindow(PageCloseReason.Command, command);
        }
        else
        {
            _host.Log($"cmd {command.LogName} refused");
            ReportResult(word, new PageCommandResult(false, "refused"));
        }
    }

    private async Task RunInPlaceAsync(PageCommand command, string word)
    {
        PageCommandResult result;
        try { result = await _host.PerformInPlaceAsync(command); }
        catch (Exception ex) { _host.Log($"cmd {command.LogName} failed: {ex.GetType().Name}"); result = new PageCommandResult(false, "failed"); }
        // Busy is cleared on success and also after an exception, which becomes a "failed" result.
        _inPlaceBusy = false;
        ReportResult(word, result);
    }

    private void ReportResult(string word, PageCommandResult result)
    {
        // Results are delivered only while the window is open and showing a trusted host;
        // otherwise they are dropped.
        if (_closed || !IsOwnPageNow()) return;
        _host.RunScript(PageBridge.ResultScript(word, result.Ok, result.Reason));
    }
}
