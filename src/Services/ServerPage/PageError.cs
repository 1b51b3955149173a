namespace TalriRia.Services.ServerPage;

/// Why a server page did not open.
/// Code is always non-negative:
///   offline — magnitude of the platform error,
///   timeout — 1001–1003,
///   http    — HTTP status.
public sealed record PageError(PageErrorKind Kind, int Code)
{
    public static readonly PageError NoAddress = new(PageErrorKind.NoAddress, 0);
    public static readonly PageError TimedOut = new(PageErrorKind.Timeout, 1001);

    /// <summary>
    /// The process-lost and no-WebView cases use the Timeout kind, so they share its title and text
    /// and differ only by code.
    /// </summary>
    public static readonly PageError NoWebView = new(PageErrorKind.Timeout, 1002);

    public static readonly PageError ProcessGone = new(PageErrorKind.Timeout, 1003);

    public static PageError FromWebError(int code, bool disconnected, bool online)
    {
        // Disconnected or offline means Offline; any other web error is Failure.
        var kind = disconnected || !online ? PageErrorKind.Offline
                 : PageErrorKind.Failure;
        // A platform error of -12 is stored as 12.
        return new(kind, Math.Abs(code));
    }

    public static PageError Http(int status) => new(PageErrorKind.Server, status);
}
