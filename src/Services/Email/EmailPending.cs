namespace TalriRia.Services.Email;

/// <summary>
/// A sent email code and its deadlines. Kept between process restarts, since sending the code
/// and entering it are separate user steps.
/// </summary>
public sealed record EmailPending(
    EmailPurpose Purpose,
    string Email,
    long ExpiresAtMs,
    long ResendAtMs,
    long SentAtMs,
    int CodeLength,
    string? SlowHint
)
{
    /// <summary>Code is still valid according to the known deadlines.</summary>
    public bool CodeAlive(long nowMs) => ExpiresAtMs > nowMs;
}
