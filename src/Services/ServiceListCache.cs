using TalriRia.Models;

namespace TalriRia.Services;

/// <summary>
/// Локальный кэш списков сервисов: версия списка и тексты модулей, загруженные с сервера,
/// хранятся в папке приложения в AppData.
/// </summary>
public static class ServiceListCache
{
    private static readonly string _cacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TalriRia", "services_cache");
    private static readonly string _versionFile = Path.Combine(_cacheDir, "version.txt");

    /// <summary>Версия кэшированного списка или null.</summary>
    public static string? CachedVersion()
    {
        // Any read error counts as no cache, which makes the next sync fetch again.
        try { return File.Exists(_versionFile) ? File.ReadAllText(_versionFile).Trim() : null; }
        catch { return null; }
    }

    /// <summary>Текст модуля из кэша: файл {key}.txt (нет файла — null).</summary>
    public static string? ReadCached(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        try
        {
            // SafeKey keeps the file inside _cacheDir: key "a/b" reads "a_b.txt".
            var path = Path.Combine(_cacheDir, SafeKey(key) + ".txt");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Догружает список с сервера (fetch) при смене версии (или первом запуске) и сохраняет
    /// его в кэш. Сбой сети не ломает: остаётся предыдущий кэш. Возвращает true, если кэш
    /// обновлён.
    /// </summary>
    public static async Task<bool> SyncIfChangedAsync(string? listsVersion,
                                                      Func<Task<ServiceListsResponse?>> fetch)
    {
        if (string.IsNullOrWhiteSpace(listsVersion)) return false;
        // A matching version skips the fetch entirely. The stored value is trimmed on read, but
        // listsVersion is compared as given.
        if (CachedVersion() == listsVersion) return false;
        ServiceListsResponse? lists;
        try { lists = await fetch().ConfigureAwait(false); }
        catch { return false; }
        if (lists?.Services == null || lists.Services.Count == 0) return false;
        try
        {
            Directory.CreateDirectory(_cacheDir);
            foreach (var (key, text) in lists.Services)
            {
                // Empty modules are skipped, so a file left from an earlier sync for that key
                // stays as it was.
                if (string.IsNullOrWhiteSpace(key) || text == null || text.Count == 0) continue;
                await File.WriteAllTextAsync(
                    Path.Combine(_cacheDir, SafeKey(key) + ".txt"),
                    string.Join("\n", text)).ConfigureAwait(false);
            }
            // The version is written last. If a module write throws, the old version remains and
            // the next call retries the whole list.
            await File.WriteAllTextAsync(_versionFile, listsVersion).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Anything other than a letter, digit, '_' or '-' becomes '_'. So "a.b" and "a b" both map to
    /// "a_b" and share one file, and "../x" becomes "___x".
    /// </summary>
    private static string SafeKey(string key)
    {
        var sb = new System.Text.StringBuilder(key.Length);
        foreach (var c in key)
            sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
        return sb.ToString();
    }
}
