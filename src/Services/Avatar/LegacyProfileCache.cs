namespace TalriRia.Services.Avatar;

/// Старый зашифрованный кэш профиля в настройках.
public static class LegacyProfileCache
{
    /// <summary>
    /// Stored settings are looked up by this key, so renaming it would leave old entries unwiped.
    /// </summary>
    public const string SettingsKey = "profile_cache_encrypted";

    /// Запись есть и непустая: true — её надо зачистить.
    public static bool NeedsWipe(string? stored) => !string.IsNullOrEmpty(stored);
}
