/*
 * Decides whether a page-load event counts as failure, when to retry automatically once the
 * network returns, and when to offer a native screen; all timings are milliseconds.
 */
namespace TalriRia.Services.ServerPage;

public static class PageLoadRule
{
    public enum Event { ProvisionalFailed, FailedAfterCommit, TimedOut }

    public const int FirstLoadTimeoutMs = 12_000;

    public const int SlowAfterMs = 4_000;

    public const int RefetchPatienceMs = 3_000;

    public const int ProgressFadeAfterMs = 8_000;

    public const int AbortGraceMs = 500;

    public const int AutoRetryLimit = 2;

    public static bool ShouldAutoRetry(bool online, bool wasOffline, int retries) =>
        online && wasOffline && retries < AutoRetryLimit;

    /// <summary>
    /// A provisional failure always counts and a failure after commit never does; a timeout counts
    /// only before the first page is shown.
    /// </summary>
    public static bool IsFailure(Event e, bool firstPageShown) => e switch
    {
        Event.ProvisionalFailed => true,
        Event.FailedAfterCommit => false,
        _ => !firstPageShown,
    };

    public static bool IsFailureStatus(int status, bool firstPageShown) =>
        status >= 500 && !firstPageShown;

    public static bool OffersNative(bool hasNativeScreen, bool pageEverShown) =>
        hasNativeScreen && !pageEverShown;
}
