using TalriRia.Models;

namespace TalriRia.Services;

/// <summary>
/// Локальный кэш списков сервисов. `/get_session` больше не гоняет сотни
/// кил­обайт списков — присылает только version. Здесь лежит последний
/// синхронизированный снимок: <c>%APPDATA%\TalriRia\services_cache\</c>,
/// по файлу на ключ (<c>android.txt</c>, …) и <c>version.txt</c>.
/// При первом запуске кэша нет — UI подставляет встроенные fallback-списки.
/// </summary>
public static class ServiceListCache
{
    private static readonly string _cacheDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TalriRia", "services_cache");

    private static readonly string _versionFile = System.IO.Path.Combine(_cacheDir, "version.txt");

    /// <summary>Сохранённая версия списков или null, если кэша нет.</summary>
    public static string? CachedVersion()
    {
        try
        {
            return File.Exists(_versionFile) ? File.ReadAllText(_versionFile).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Строка сервисов для ключа или null (UI подставит fallback).</summary>
    public static string? ReadCached(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        try
        {
            string path = System.IO.Path.Combine(_cacheDir, SafeKey(key) + ".txt");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Если версия отличается от сохранённой — ходит в <c>/services_lists</c>
    /// и перезаписывает кэш. Ошибки и пустой ответ не трогают кэш. Возвращает,
    /// был ли кэш обновлён.
    /// </summary>
    public static async Task<bool> SyncIfChangedAsync(
        string? listsVersion, Func<Task<ServiceListsResponse?>> fetch)
    {
        if (string.IsNullOrWhiteSpace(listsVersion)) return false;
        if (CachedVersion() == listsVersion) return false;

        ServiceListsResponse? response;
        try
        {
            response = await fetch().ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
        if (response?.Services == null || response.Services.Count == 0) return false;

        try
        {
            Directory.CreateDirectory(_cacheDir);
            foreach ((string keyName, List<string> list) in response.Services)
            {
                if (string.IsNullOrWhiteSpace(keyName) || list == null || list.Count == 0) continue;
                string path = System.IO.Path.Combine(_cacheDir, SafeKey(keyName) + ".txt");
                await File.WriteAllTextAsync(path, string.Join("\n", list)).ConfigureAwait(false);
            }
            // Версию пишем последней: при падении посреди записи она останется
            // старой и следующий sync повторит попытку.
            await File.WriteAllTextAsync(_versionFile, listsVersion).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Ключ →— имя файла: буквы/цифры/-/_ как есть, остальное в _.</summary>
    private static string SafeKey(string key)
    {
        var sb = new System.Text.StringBuilder(key.Length);
        foreach (char c in key)
            sb.Append(char.IsLetterOrDigit(c) || c is '_' or '-' ? c : '_');
        return sb.ToString();
    }
}
