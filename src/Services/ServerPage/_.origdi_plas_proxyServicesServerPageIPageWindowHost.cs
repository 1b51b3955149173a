/*
 * Declares the calls a page window host offers for driving an embedded page: loading, stopping,
 * going back, running scripts and resetting history, reading the current URL, online state and
 * clock, starting and cancelling named timers, watching the network, refetching and getting
 * addresses, and checking, running or opening commands before closing. The enums name window
 * styles, close reasons, timers, command kinds and error kinds.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalriRia.Services.ServerPage;

public interface IPageWindowHost
{
    void Load(string url);
    void StopLoading();
    void GoBack();
    void RunScript(string script);
    void InstallMarker(IReadOnlyList<string> hosts);
    void ResetHistory();

    string CurrentUrl { get; }
    bool IsOnline { get; }
    long NowMs { get; }

    void StartTimer(PageTimer timer, int afterMs);
    void CancelTimer(PageTimer timer);
    void WatchNetwork(bool on);

    Task<bool> RefetchMainAsync(int patienceMs);
    /// <summary>
    /// The result is nullable, so callers must handle null before using any addresses.
    /// </summary>
    IReadOnlyList<string>? FreshAddresses();

    bool CanPerform(PageCommand command);
    Task<PageCommandResult> PerformInPlaceAsync(PageCommand command);
    bool OpenOutside(string url);
    void CloseWindow(PageCloseReason reason, PageCommand command);

    void Changed();

    void Log(string message);
}

public enum PageWindowStyle
{
    Sheet,
    Half,
    Fullscreen
}

public enum PageCloseReason
{
    Plain,
    Command,
    Native
}

public enum PageTimer
{
    Load,
    AbortGrace,
    ProgressFade
}

public enum PageCommandKind
{
    Paywall,
    Support,
    Link,
    Refresh,
    CheckUpdate
}

public enum PageErrorKind
{
    Offline,
    Timeout,
    Server,
    NoAddress
}
