namespace TalriRia.Services.Email;

/// <summary>
/// The failure screen's decisions: wait text and the retry, support and close buttons.
/// </summary>
public sealed record EmailFailureView(
    string WaitText,
    bool   ShowRetry,
    string RetryTitle,
    bool   RetryEnabled,
    bool   RetryBusy,
    bool   ShowSupport,
    bool   SupportIsPrimary,
    string SupportTitle,
    bool   CloseIsPrimary,
    string CloseTitle);
