/*
 * Supplies a list of CIDR ranges as one newline-separated string and keeps it in memory after the
 * first load. GetCIDRs looks in memory, then a file under the roaming application data folder,
 * then a resource embedded in the assembly. SyncIfVersionChangedAsync compares a backend version
 * string with the one stored in AppSettingsService. When they differ, it downloads fresh data
 * through VpnApiClient, accepts it only if it has enough lines, and writes it with
 * SaveCacheAtomic. The constructor creates the cache folder and renames an older cache file before
 * any read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services
{
    /// Service for serving RU CIDR data.
    /// Backend control via /ping (geoipVersion) — lazy fetch only when changed.
    /// Fallback: embedded resource.
    public class GeoDataService
    {
        private readonly FileLogger _logger;
        private readonly string _cacheFilePath;
        private readonly string _cacheDir;
        private readonly VpnApiClient? _apiClient;

        /// <summary>
        /// This in-memory copy is shared by GetCIDRs, UpdateCIDRs and the sync. Null means not
        /// loaded, and the next GetCIDRs then goes back to disk or the embedded resource.
        /// </summary>
        private string? _cachedCidrs;
        /// <summary>
        /// Set while a sync runs so that overlapping SyncIfVersionChangedAsync calls return false
        /// instead of fetching again.
        /// </summary>
        private volatile bool _isFetching;
        /// <summary>
        /// Minimum number of non-blank lines a downloaded list needs before it replaces the cache.
        /// </summary>
        private const int MIN_CIDR_LINES = 1000;

        public GeoDataService(VpnApiClient? apiClient = null)
        {
            _logger = FileLogger.Instance;
            _apiClient = apiClient;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _cacheDir = Path.Combine(appDataPath, "TalriRia");
            _cacheFilePath = Path.Combine(_cacheDir, "net_cache.dat");
            // Folder and migration failures are not fatal: GetCIDRs can still use the embedded
            // resource, and SaveCacheAtomic only logs its own failures.
            try
            {
                if (!Directory.Exists(_cacheDir))
                    Directory.CreateDirectory(_cacheDir);
                MigrateOldCache();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("GeoDataService", $"Cache dir init failed ('{_cacheDir}'): {ex.Message} — falling back to embedded CIDRs");
                ErrorReporter.ReportFailure("geodata_cache_dir_init_failed", $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        /// Get CIDR data from local cache or embedded resource.
        public string GetCIDRs()
        {
            // Once loaded, the string is returned without reading the disk, so a changed file is
            // only seen after _cachedCidrs is reset or replaced.
            if (_cachedCidrs != null)
                return _cachedCidrs;

            try
            {
                if (File.Exists(_cacheFilePath))
                {
                    string cached = File.ReadAllText(_cacheFilePath);
                    // A blank cache file counts as missing, and the method falls through to the
                    // embedded resource.
                    if (!string.IsNullOrWhiteSpace(cached))
                    {
                        _cachedCidrs = cached;
                        _logger.LogInfo("GeoDataService", $"Loaded CIDRs from cache ({cached.Length} bytes)");
                        return _cachedCidrs;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("GeoDataService", $"Failed to read cache: {ex.Message}");
            }

            try
            {
                // A null stream means the resource is absent and leads to the empty-string result
                // below.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalriRia.Resources.ru_cidrs.txt"))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            string embedded = reader.ReadToEnd();
                            if (!string.IsNullOrWhiteSpace(embedded))
                            {
                                _cachedCidrs = embedded;
                                _logger.LogInfo("GeoDataService", $"Loaded CIDRs from embedded resource ({embedded.Length} bytes)");
                                return _cachedCidrs;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("GeoDataService", $"Failed to load embedded resource: {ex.Message}");
            }

            _logger.LogWarning("GeoDataService", "No CIDR data available");
            // The no-data result is an empty string rather than null.
            return "";
        }

        /// Replace CIDR data: cache + in-memory update.
        public void UpdateCIDRs(string cidrs)
        {
            // Blank input is ignored, so memory and disk keep the previous list.
            if (string.IsNullOrWhiteSpace(cidrs))
            return;

            _cachedCidrs = cidrs;
            SaveCacheAtomic(cidrs);
        }

        /// Lazy fetch GeoIP when geoipVersion from /ping != cached.
        /// 1. Try backend /geoip
        /// 2. Fallback: embedded resource
        /// Defense-in-depth: if data too small or request fails → fallback.
        public async Task<bool> SyncIfVersionChangedAsync(string backendVersion, AppSettingsService appSettings)
        {
            if (string.IsNullOrEmpty(backendVersion))
                return false;

            string? cachedVersion = appSettings.GetGeoipCachedVersion();
            // A null stored version never equals the non-empty backend version, so the first run
            // with a version always tries to sync.
            if (cachedVersion == backendVersion)
                return false;

            if (_isFetching)
                return false;

            _isFetching = true;
            try
            {
                _logger.LogInfo("GeoDataService", $"GeoIP version changed: {cachedVersion ?? "null"} -> {backendVersion}");

                if (_apiClient != null)
                {
                    try
                    {
                        string? data = await _apiClient.FetchGeoipAsync();
                        if (data != null)
                        {
                            // Only non-blank lines are counted, so trailing newlines don't inflate
                            // the total; for example "a\n\nb\n" counts 2.
                            int lineCount = data.Split('\n').Count(l => !string.IsNullOrWhiteSpace(l));
                            if (lineCount >= MIN_CIDR_LINES)
                            {
                                _logger.LogInfo("GeoDataService", $"/geoip returned {lineCount} CIDRs, saving to cache");
                                _cachedCidrs = data;
                                SaveCacheAtomic(data);
                                // Storing the version makes later pings with the same version
                                // return early.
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

                _logger.LogInfo("GeoDataService", "Falling back to embedded resource");
                // Clearing memory makes GetCIDRs reread the disk cache first. It uses the embedded
                // resource only when that file is missing or blank.
                _cachedCidrs = null;
                string cidrs = GetCIDRs();
                // With an API client present, the stored version stays unchanged, so the next ping
                // with the same version tries the download again.
                if (_apiClient == null)
                    appSettings.SetGeoipCachedVersion(backendVersion);
                _logger.LogInfo("GeoDataService", $"GeoIP fallback for version {backendVersion}, CIDRs: {cidrs.Length} bytes");
                // Returns true only when there is no API client and the data is non-empty; a
                // failed or rejected download reports false.
                return _apiClient == null && !string.IsNullOrEmpty(cidrs);
            }
            finally
            {
                // Reset in finally so that an exception or an early return does not leave the flag
                // set.
                _isFetching = false;
            }
        }

        /// Atomic write through tmp + Move. Best-effort: failures are only logged.
        private void SaveCacheAtomic(string data)
        {
            try
            {
                // The data is written to a sibling .tmp file and then moved over the target, so
                // the cache file is replaced by one move rather than written in place.
                string tmpPath = _cacheFilePath + ".tmp";
                File.WriteAllText(tmpPath, data);
                File.Move(tmpPath, _cacheFilePath, overwrite: true);
                _logger.LogInfo("GeoDataService", $"CIDRs saved to cache ({data.Length} bytes)");
            }
            catch (Exception ex)
            {
                _logger.LogWarning("GeoDataService", $"Failed to save cache: {ex.Message}");
            }
        }

        private void MigrateOldCache()
        {
            try
            {
                string oldPath = Path.Combine(_cacheDir, "ru_cidrs_cache.txt");
                // The old file is moved only when the new one is absent; if both exist, the new
                // file is kept and the old one is deleted.
                if (File.Exists(oldPath) && !File.Exists(_cacheFilePath))
                {
                    File.Move(oldPath, _cacheFilePath);
                    _logger.LogInfo("GeoDataService", "Migrated cache: ru_cidrs_cache.txt -> net_cache.dat");
                }
                else if (File.Exists(oldPath) && File.Exists(_cacheFilePath))
                {
                    File.Delete(oldPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("GeoDataService", $"Cache migration failed: {ex.Message}");
            }
        }

    }
}
