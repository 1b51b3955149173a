/*
 * Supplies the CIDR list as text and keeps it current. GetCIDRs returns the in-memory copy, or
 * loads net_cache.dat from AppData, then the embedded ru_cidrs.txt resource, else returns an empty
 * string. SyncIfVersionChangedAsync compares the backend's GeoIP version with the one stored in
 * AppSettingsService. On a change it fetches from the API client and accepts the data only with at
 * least MIN_CIDR_LINES non-blank lines, storing it in memory and through SaveCacheAtomic. The
 * constructor creates the cache folder and moves an older cache file into place before any read.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace TalriRia.Services;

public class GeoDataService
{
    private readonly FileLogger _logger;
    private readonly string _cacheFilePath;
    private readonly string _cacheDir;
    private readonly VpnApi.VpnApiClient? _apiClient;
    /// <summary>
    /// Null means not loaded yet; once set, GetCIDRs returns it without touching disk until the
    /// sync fallback resets it.
    /// </summary>
    private string? _cachedCidrs;
    /// <summary>
    /// While a sync is running, further sync calls return false at once; volatile makes the latest
    /// value visible across threads.
    /// </summary>
    private volatile bool _isFetching;
    /// <summary>
    /// A response with 999 non-blank lines is rejected and the embedded fallback is used instead.
    /// </summary>
    private const int MIN_CIDR_LINES = 1000;

    public GeoDataService(VpnApi.VpnApiClient? apiClient = null)
    {
        _logger = FileLogger.Instance;
        _apiClient = apiClient;

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _cacheDir = Path.Combine(appData, "TalriRia");
        _cacheFilePath = Path.Combine(_cacheDir, "net_cache.dat");

        // Failures here are logged and reported but not rethrown, so construction still succeeds
        // and later reads fall through to the embedded resource.
        try
        {
            if (!Directory.Exists(_cacheDir)) Directory.CreateDirectory(_cacheDir);
            MigrateOldCache();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("GeoDataService", $"Cache dir init failed ('{_cacheDir}'): {ex.Message} — falling back to embedded CIDRs");
            ErrorReporter.ReportFailure("geodata_cache_dir_init_failed", ex.GetType().Name + ": " + ex.Message);
        }
    }

    public string GetCIDRs()
    {
        if (_cachedCidrs is not null)
            return _cachedCidrs;

        try
        {
            if (File.Exists(_cacheFilePath))
            {
                var text = File.ReadAllText(_cacheFilePath);
                // A whitespace-only cache file counts as missing and falls through to the embedded
                // resource.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    _cachedCidrs = text;
                    _logger.LogInfo("GeoDataService", $"Loaded CIDRs from cache ({text.Length} bytes)");
                    return _cachedCidrs;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("GeoDataService", "Failed to read cache: " + ex.Message);
        }

        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The name must match the embedded manifest name exactly; if the resource is missing
            // the stream is null and this step is skipped.
            using var stream = assembly.GetManifestResourceStream("TalriRia.Resources.ru_cidrs.txt");
            if (stream is not null)
            {
                using var reader = new System.IO.StreamReader(stream);
                var text = reader.ReadToEnd();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    _cachedCidrs = text;
                    _logger.LogInfo("GeoDataService", $"Loaded CIDRs from embedded resource ({text.Length} bytes)");
                    return _cachedCidrs;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("GeoDataService", "Failed to load embedded resource: " + ex.Message);
        }

        _logger.LogWarning("GeoDataService", "No CIDR data available");
        // Callers always get an empty string, never null, when no source had data.
        return "";
    }

    public void UpdateCIDRs(string cidrs)
    {
        // Blank input is ignored, so an empty update can never wipe the in-memory copy or the
        // file.
        if (string.IsNullOrWhiteSpace(cidrs)) return;

        _cachedCidrs = cidrs;
        SaveCacheAtomic(cidrs);
    }

    /// <summary>
    /// Checks if GeoIP version has changed and syncs/refetches CIDRs.
    /// Primary: /geoip endpoint (JSON with cidrs + dat_url).
    /// Fallback: embedded resource (zero network).
    /// </summary>
    public async System.Threading.Tasks.Task<bool> SyncIfVersionChangedAsync(string backendVersion, AppSettingsService appSettings)
    {
        if (string.IsNullOrEmpty(backendVersion))
            return false;

        var cachedVersion = appSettings.GetGeoipCachedVersion();
        // A null stored version, as on first run, differs from any non-empty backend version, so a
        // sync runs.
        if (cachedVersion == backendVersion)
            return false;

        if (_isFetching)
            return false;

        _isFetching = true;
        try
        {
            _logger.LogInfo("GeoDataService", $"GeoIP version changed: {cachedVersion ?? "null"} -> {backendVersion}");

            // Primary: /geoip endpoint
            if (_apiClient != null)
            {
                try
                {
                    var cidrs = await _apiClient.FetchGeoipAsync();
                    if (cidrs != null)
                    {
                        var lineCount = cidrs.Split('\n').Count(l => !string.IsNullOrWhiteSpace(l));
                        if (lineCount >= MIN_CIDR_LINES)
                        {
                            _logger.LogInfo("GeoDataService", $"/geoip returned {lineCount} CIDRs, saving to cache");
                            _cachedCidrs = cidrs;
                            SaveCacheAtomic(cidrs);
                            // The version is stored even if SaveCacheAtomic failed, since a save
                            // failure is only logged.
                            appSettings.SetGeoipCachedVersion(backendVersion);
                            return true;
                        }
                        else
                        {
                            _logger.LogWarning("GeoDataService", $"/geoip data too small: {lineCount} lines (min {MIN_CIDR_LINES}), using fallback");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("GeoDataService", $"/geoip fetch failed: {ex.Message}");
                }
            }

            // Fallback: embedded resource
            _logger.LogInfo("GeoDataService", "Falling back to embedded resource");
            // GetCIDRs reads the cache file before the embedded resource, so an existing
            // net_cache.dat is reloaded here ahead of the embedded list.
            _cachedCidrs = null; // Reset cache to force embedded load
            var result = GetCIDRs();
            // With a backend to ask, the version is not recorded on the fallback path, so the same
            // version is fetched again next time; the result is then false.
            if (_apiClient == null)
                appSettings.SetGeoipCachedVersion(backendVersion);
            _logger.LogInfo("GeoDataService", $"GeoIP fallback for version {backendVersion}, CIDRs: {result.Length} bytes");
            return _apiClient == null && !string.IsNullOrEmpty(result);
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so the flag can't stay
            // set.
            _isFetching = false;
        }
    }

    private void SaveCacheAtomic(string data)
    {
        try
        {
            var tempPath = _cacheFilePath + ".tmp";
            // The full text goes to a .tmp file first and then replaces the cache in one move, so
            // a failed write leaves the previous cache file intact.
            File.WriteAllText(tempPath, data);
            File.Move(tempPath, _cacheFilePath, overwrite: true);
            _logger.LogInfo("GeoDataService", $"CIDRs saved to cache ({data.Length} bytes)");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("GeoDataService", "Failed to save cache: " + ex.Message);
        }
    }

    /// <summary>
    /// Миграция: если есть старый ru_cidrs_cache.txt и нет net_cache.dat,
    /// переименовываем старый → новый.
    /// </summary>
    private void MigrateOldCache()
    {
        try
        {
            var oldFile = Path.Combine(_cacheDir, "ru_cidrs_cache.txt");
            if (File.Exists(oldFile) && !File.Exists(_cacheFilePath))
            {
                File.Move(oldFile, _cacheFilePath);
                _logger.LogInfo("GeoDataService", "Migrated cache: ru_cidrs_cache.txt -> net_cache.dat");
            }
            else if (File.Exists(oldFile) && File.Exists(_cacheFilePath))
            {
                // When both files exist, the new cache wins and the old file is only deleted.
                File.Delete(oldFile);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("GeoDataService", "Cache migration failed: " + ex.Message);
        }
    }

}
