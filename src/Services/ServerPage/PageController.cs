namespace TalriRia.Services.ServerPage;

public enum PageCommandKind
{
    Paywall,
    Support,
    Link,
    Refresh
}

/// <summary>
/// What error page we are currently on.
/// </summary>
public enum PageErrorKind
{
    Offline,
    Timeout,
    Server,
    NoAddress,
    Failure
}

/// <summary>Why the window went away.</summary>
public enum PageCloseReason
{
    Plain,
    Command,
    Native
}

public enum PageWindowStyle
{
    Sheet,
    Half,
    Fullscreen
}

/// <summary>
/// One-shot timers PageController keeps while the page is loading or in an error state.
/// </summary>
public enum PageTimer
{
    /// <summary>
    /// IPageWindowHost.StartTimer and CancelTimer take these values.
    /// </summary>
    Load,
    AbortGrace,
    ProgressFade
}
