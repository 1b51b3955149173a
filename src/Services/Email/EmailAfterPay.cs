using System.Globalization;

namespace TalriRia.Services.Email;

/// <summary>
/// The "link email" invitation after payment: pure decision logic (<see cref="ShouldPrompt"/>).
/// </summary>
public static class EmailAfterPay
{
    /// <summary>Maximum number of invitations shown.</summary>
    public const int MaxShows = 3;

    /// <summary>Minimum growth of the expiry timestamp, in seconds, that counts as a new payment.</summary>
    private const long MinGrowthS = 86_400;

    /// <summary>
    /// Whether the invitation is relevant: enabled by the backend, not already linked,
    /// the paid mode is on, the memory is initialized and the timestamp has grown by at least a day.
    /// </summary>
    public static bool ShouldPrompt(
        bool enabledByBackend,
        bool linked,
        bool paidActive,
        bool initialized,
        long lastExpireTs,
        long expireTs,
        int shownCount)
    {
        // After MaxShows invitations, this stays false no matter how the timestamp grows.
        if (!enabledByBackend || linked || !paidActive || shownCount >= MaxShows) return false;
        // Without a recorded snapshot, last reads 0, so any real timestamp would look like a day
        // of growth.
        if (!initialized) return false;
        // With last 1_000_000, 1_086_400 prompts but 1_086_399 does not.
        if (expireTs - lastExpireTs < MinGrowthS) return false;
        return true;
    }

}

/// <summary>
/// Persistent after-payment memory: the last seen <c>expire_ts</c> and the number of invitations shown,
/// kept in the key-value store.
/// </summary>
public sealed class EmailAfterPayMemory
{
    /// <summary>Last seen value of <c>expire_ts</c>. See <see cref="Initialized"/>.</summary>
    public const string KeyLastExpireTs = "email_after_pay.last_expire_ts";

    /// <summary>Number of invitations shown (<see cref="EmailAfterPay.MaxShows"/>).</summary>
    public const string KeyShown = "email_after_pay.shown";

    private readonly IEmailKeyValueStore _store;

    public EmailAfterPayMemory(IEmailKeyValueStore store) => _store = store;

    /// <summary>An <c>expire_ts</c> has been recorded at least once.</summary>
    public bool Initialized => _store.Get(KeyLastExpireTs) is not null;

    public long LastExpireTs => ReadLong(KeyLastExpireTs);

    /// <summary>
    /// Stored values are clamped to 0..int.MaxValue, and an unparsable value reads as 0.
    /// </summary>
    public int ShownCount => (int)Math.Clamp(ReadLong(KeyShown), 0, int.MaxValue);

    /// <summary>
    /// Decides whether to invite; when not inviting, records the first snapshot or any change of the timestamp
    /// (see <see cref="EmailAfterPay.ShouldPrompt"/>).
    /// </summary>
    public bool Check(bool enabledByBackend, bool linked, bool paidActive, long expireTs)
    {
        // Negative timestamps are stored as 0, the same way MarkShown stores them.
        long normalized = Math.Max(0, expireTs);
        bool initialized = Initialized;
        long last = LastExpireTs;

        bool prompt = EmailAfterPay.ShouldPrompt(
            enabledByBackend, linked, paidActive, initialized, last, normalized, ShownCount);

        // A prompting result leaves the snapshot untouched, so Check keeps returning true until
        // MarkShown records it. Growth seen while not eligible is recorded too, so two 12-hour
        // extensions never add up to a prompt.
        if (!prompt && (!initialized || normalized != last))
        {
            // First snapshot or a server rollback: store the value, so any later growth is detected again.
            WriteLong(KeyLastExpireTs, normalized);
        }

        return prompt;
    }

    /// <summary>One invitation was shown under this timestamp: remember it and count the show.</summary>
    public void MarkShown(long expireTs)
    {
        int shown = ShownCount;
        // Recording this timestamp makes the same payment need another full day of growth.
        WriteLong(KeyLastExpireTs, Math.Max(0, expireTs));
        WriteLong(KeyShown, shown + 1);
    }

    /// <summary>
    /// A missing or unparsable value reads as 0.
    /// </summary>
    private long ReadLong(string key)
        => long.TryParse(
               _store.Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v)
            ? v
            : 0L;

    private void WriteLong(string key, long value)
        => _store.Set(key, value.ToString(CultureInfo.InvariantCulture));
}
