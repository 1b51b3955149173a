using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalriRia.Services.ServerPage;

/// <summary>
/// Everything PageController needs from its native window.
/// </summary>
public interface IPageWindowHost
{
    void Load(string url);
    void StopLoading();
    void GoBack();
    void RunScript(string script);

    /// <summary>Inject the page marker for the given hosts.</summary>
    void InstallMarker(IReadOnlyList<string> hosts);
    /// <summary>Clear browsing history.</summary>
    void ResetHistory();
    string CurrentUrl { get; }

    /// <summary>
    /// This is the Online flag that WatchNetwork checks periodically while watching is on.
    /// </summary>
    bool IsOnline { get; }

    /// <summary>Monotonic milliseconds.</summary>
    long NowMs { get; }

    /// <summary>
    /// afterMs uses the same millisecond unit as NowMs. Each PageTimer value names one one-shot
    /// timer, so CancelTimer takes that same value.
    /// </summary>
    void StartTimer(PageTimer timer, int afterMs);
    void CancelTimer(PageTimer timer);
    /// <summary>Start/stop the periodic Online flag checks.</summary>
    void WatchNetwork(bool on);

    /// <summary>Fetch main server config now, independent of navigation.</summary>
    Task<bool> RefetchMainAsync(int patienceMs);
    IReadOnlyList<string> FreshAddresses();

    bool CanPerform(PageCommand command);
    Task<PageCommandResult> PerformInPlaceAsync(PageCommand command);
    /// <summary>Hand a page URL to the system browser.</summary>
    bool OpenOutside(string url);
    /// <summary>Closes the window; a Command close carries the command to run.</summary>
    void CloseWindow(PageCloseReason reason, PageCommand? command = null);

    void Changed();
    void Log(string message);
}
