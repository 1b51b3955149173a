namespace TalriRia.Services.Avatar;

public static class AvatarRule
{
    public const long RetryAfterMs = 30_000;

    /// <summary>С какой задержкой перечитываем фото за собой после своей смены.</summary>
    public const long LocalChangeHoldMs = 20_000;

    /// <summary>
    /// Counts failures of one version. After the first failure three automatic retries follow, and
    /// a fourth failure stops rescheduling for that version.
    /// </summary>
    public const int MaxAutoRetries = 3;
    public const string RateLimited = "rate_limited";

    public enum Sync
    {
        None,
        Clear,
        Fetch,
    }

    /// <summary>
    /// Формат: какую почту оставить при сравнении фото. Зачем: разный регистр одной почты не должен
    /// удалять свежую картинку смены почты.
    /// </summary>
    public static string Normalized(string email) => email.Trim().ToLowerInvariant();

    /// <summary>
    /// Формат: можно ли показать загруженные байты аватара почте.
    /// Зачем: память app остаётся тенью текущей почты, а не картинкой прежнего входа.
    /// Не делает: не проверяет байты и не ждёт HTTP.
    /// </summary>
    public static bool PhotoShown(
        string email, string ownerEmail, string photoEmail, bool hasImage, AvatarInfo info) =>
        email != null && Normalized(email) == ownerEmail && photoEmail == ownerEmail && hasImage &&
        info?.V != null;

    /// <summary>
    /// A non-blank server message always wins. Without one, "disabled" and rate limiting get the
    /// unavailable text and everything else gets the fallback.
    /// </summary>
    public static string RefusalText(string typeError, string message, string fallback,
        string unavailable) =>
        message?.Trim() is { Length: > 0 } clear ? clear :
        typeError == "disabled" || typeError == RateLimited ? unavailable : fallback;

    /// <summary>
    /// A missing avatar field changes nothing. A null V means the server has no photo, so a clear
    /// happens only if something is held locally. A fetch happens when the mark differs, the bytes
    /// are missing, or they belong to another email.
    /// </summary>
    public static Sync Decide(
        AvatarInfo fresh, string version, bool hasImage, string photoEmail, string ownerEmail)
    {
        if (fresh == null) return Sync.None;
        if (fresh.V == null) return version != null || hasImage ? Sync.Clear : Sync.None;
        return fresh.V == version && hasImage && photoEmail == ownerEmail ? Sync.None : Sync.Fetch;
    }

    /// <summary>
    /// Формат: метка main отстаёт от только что сохранённой. Зачем: старый кэш-файл не должен
    /// закрыть редактирование на несколько сюжетов; как только main догоняет — кэш снова действует.
    /// </summary>
    public static bool StaleAfterLocalChange(string freshVersion, string version, long nowMs,
        long holdUntilMs) =>
        nowMs < holdUntilMs && freshVersion != version;

    /// <summary>
    /// A held photo keeps this true even when Info is null or its Edit flag is off.
    /// </summary>
    public static bool Editable(AvatarInfo info, bool hasPhoto) =>
        info?.Edit == true || hasPhoto;
}
