/*
 * Persists the app's per-user state as one JSON document in the roaming application-data folder,
 * and keeps it in memory as a single static AppSettings instance that every service instance
 * shares. The constructor resolves the file path, copies a legacy settings file across when only
 * the legacy one exists, records whether a settings file was present at startup, and loads the
 * cache. Every public accessor takes the shared static lock and reads or edits the cached object
 * through GetSettings. Most setters skip the write when the value is unchanged and otherwise call
 * SaveSettings, which writes through a temporary file and falls back to a direct write. The
 * support link and the resolver state pass through EncryptionService, so only ciphertext is stored
 * for them.
 */
using System;
using System.IO;
using System.Text.Json;
using TalriRia.Services.Security;

namespace TalriRia.Services
{
    /// <summary>
    /// Сервис для сохранения и загрузки пользовательских данных.
    /// Сохраняет данные в JSON файл в AppData для предотвращения потери при переустановке.
    /// </summary>
    public class AppSettingsService
    {
        /// <summary>
        /// Each instance holds its own copy of this path, but every instance builds it the same way
        /// from the application-data folder, so all instances read and write one file and share one
        /// cache.
        /// </summary>
        private readonly string _settingsFilePath;
        private readonly FileLogger _logger;
        /// <summary>
        /// Used only for the support link and the resolver state. When the constructor gets null it
        /// creates its own EncryptionService, so separate instances can hold separate encryption
        /// objects while editing the same cached settings.
        /// </summary>
        private readonly EncryptionService _encryptionService;
        /// <summary>
        /// Static, like the cache it guards, so that all instances serialize access to the shared
        /// settings. Monitor locks are re-entrant, so public methods can hold this lock while
        /// LoadSettings takes it again on the same thread.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// The one in-memory copy of settings for the whole process. The first construction fills
        /// it and SaveSettings reassigns it after a write. Setters edit the object GetSettings
        /// returns, which is this instance, so a change is visible to other callers as soon as it
        /// is assigned, before the file is written.
        /// </summary>
        private static AppSettings? _cachedSettings = null;

        /// <summary>True if settings.json existed when this app session started — used to
        /// tell a genuine first-ever launch from an upgrade. Probed before the constructor
        /// so later saves can't influence the answer.</summary>
        public static bool SettingsFileExistedAtStartup { get; private set; } = true;
        /// <summary>
        /// Set by whichever runs first, the constructor or ProbeFreshInstall. Once it is true,
        /// later probes leave SettingsFileExistedAtStartup alone. Until then the property keeps its
        /// initial value of true.
        /// </summary>
        private static bool _startupProbed = false;

        public AppSettingsService(EncryptionService? encryptionService = null)
        {
            _logger = FileLogger.Instance;
            _encryptionService = encryptionService ?? new EncryptionService();

            // Use AppData\Roaming for persistent storage that survives reinstall
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string settingsDir = Path.Combine(appDataPath, "TalriRia");
            
            // The folder must exist before the migration copy below and before SaveSettings writes
            // its temporary file, because neither File.Copy nor File.WriteAllText creates missing
            // directories.
            if (!Directory.Exists(settingsDir))
            {
                Directory.CreateDirectory(settingsDir);
                _logger.LogInfo("AppSettingsService", $"Created settings directory: {settingsDir}");
            }

            // One-time migration from the previous "MivoVex" product identity: if no
            // TalriRia settings exist but the old ones do, copy them on first launch.
            // Never fatal — a failed copy just means defaults.
            string legacyDir = Path.Combine(appDataPath, "MivoVex", "settings.json");
            string newSettings = Path.Combine(settingsDir, "settings.json");
            // The copy runs only when the target file is missing, so existing settings are never
            // overwritten. File.Copy without the overwrite flag also throws if the file appears in
            // the meantime, and the catch turns that into a warning.
            if (File.Exists(legacyDir) && !File.Exists(newSettings))
            {
                try
                {
                    File.Copy(legacyDir, newSettings);
                    _logger.LogInfo("AppSettingsService", "Migrated settings.json from MivoVex to TalriRia");
                }
                catch (Exception migEx)
                {
                    _logger.LogWarning("AppSettingsService", $"Failed to migrate settings: {migEx.Message}");
                }
            }

            _settingsFilePath = Path.Combine(settingsDir, "settings.json");
            // The migration copy runs before this probe, so an install whose only settings were in
            // the legacy folder already counts as existing here. ProbeFreshInstall gives the same
            // answer by checking both folders.
            if (!_startupProbed)
            {
                _startupProbed = true;
                SettingsFileExistedAtStartup = File.Exists(_settingsFilePath); // probe before any write
            }
            _logger.LogInfo("AppSettingsService", $"Settings file path: {_settingsFilePath} (existed at startup: {SettingsFileExistedAtStartup})");

            // Загружаем настройки при инициализации (быстрая операция)
            lock (_lockObject)
            {
                // Only the first construction in the process reads the file. Later instances reuse
                // the loaded cache as it stands and do not pick up changes made to the file on
                // disk since then.
                if (_cachedSettings == null)
                {
                    LoadSettings();
                }
            }
        }

        /// <summary>
        /// Получить ссылку поддержки из API (из кеша settings.json)
        /// </summary>
        public string? GetSupportLink()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                try
                {
                    // The encrypted field takes priority over the plaintext one. If decryption
                    // throws, the catch below returns null, and the plaintext field is not tried
                    // as a fallback.
                    if (!string.IsNullOrEmpty(settings.SupportLinkApiEncrypted))
                    {
                        var decrypted = _encryptionService.DecryptData(settings.SupportLinkApiEncrypted);
                        _logger.LogSafe("AppSettingsService", "✓ GetSupportLink: present (decrypted from encrypted storage)");
                        return decrypted;
                    }
                    else if (!string.IsNullOrEmpty(settings.SupportLinkApi))
                    {
                        // The plaintext field is read only when no ciphertext is stored.
                        // SaveSupportLink sets this field to null whenever it writes a new
                        // encrypted value, so after one changing save only the encrypted form
                        // remains.
                        _logger.LogInfo("AppSettingsService", "GetSupportLink: using legacy plaintext format (will be migrated on save)");
                        return settings.SupportLinkApi;
                    }
                    else
                    {
                        _logger.LogSafe("AppSettingsService", "GetSupportLink: null");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("AppSettingsService", "Failed to decrypt support link", ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Сохранить ссылку поддержки из API в кеш settings.json
        /// </summary>
        public void SaveSupportLink(string supportLink)
        {
            // Null, empty or whitespace-only input returns before the lock is taken. The stored
            // link is kept, so this method can never erase it.
            if (string.IsNullOrWhiteSpace(supportLink))
            {
                _logger.LogWarning("AppSettingsService", "Attempted to save empty support link");
                return;
            }

            lock (_lockObject)
            {
                var settings = GetSettings();
                try
                {
                    // Recovers the current value as GetSupportLink would, with one difference: a
                    // decryption failure is swallowed here, and the code then falls back to the
                    // plaintext field, so the comparison still works for legacy data.
                    string? currentDecrypted = null;
                    if (!string.IsNullOrEmpty(settings.SupportLinkApiEncrypted))
                    {
                        try
                        {
                            currentDecrypted = _encryptionService.DecryptData(settings.SupportLinkApiEncrypted);
                        }
                        catch { }
                    }
                    if (string.IsNullOrEmpty(currentDecrypted) && !string.IsNullOrEmpty(settings.SupportLinkApi))
                    {
                        currentDecrypted = settings.SupportLinkApi;
                    }

                    // Worked case: if the stored ciphertext decrypts to the same string, nothing
                    // is written and LastUpdated stays as it was. If decryption fails and there is
                    // no plaintext copy, currentDecrypted is null, the comparison fails, and the
                    // new link is encrypted and saved over the unreadable value.
                    if (currentDecrypted == supportLink)
                    {
                        _logger.LogInfo("AppSettingsService", "Support link unchanged, skipping save");
                        return;
                    }

                    var encryptedLink = _encryptionService.EncryptData(supportLink);
                    settings.SupportLinkApiEncrypted = encryptedLink;
                    // Clearing the plaintext copy in the same save keeps the file from holding
                    // both forms of the link after any write made through this method.
                    settings.SupportLinkApi = null;
                    settings.SupportLinkApiVersion = "1.0";
                    settings.LastUpdated = DateTime.UtcNow;
                    SaveSettings(settings);
                    _logger.LogSafe("AppSettingsService", "✓ Support link saved (encrypted)");
                }
                catch (Exception ex)
                {
                    _logger.LogError("AppSettingsService", "Failed to save support link", ex);
                    // Only failures from encryption or from the field assignments reach this
                    // point. SaveSettings logs and absorbs its own write errors, so a failed disk
                    // write does not throw to the caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Получить ссылку на условия использования из кеша settings.json
        /// </summary>
        public string? GetConditionsLink()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // Logs only whether a link is present, never the link itself. The value is
                // returned exactly as stored, which may be null.
                _logger.LogSafe("AppSettingsService", $"GetConditionsLink: {(string.IsNullOrEmpty(settings.ConditionsLinkApi) ? "null" : "present")}");
                return settings.ConditionsLinkApi;
            }
        }

        /// <summary>
        /// Сохранить ссылку на условия использования в кеш settings.json
        /// </summary>
        public void SaveConditionsLink(string conditionsLink)
        {
            if (string.IsNullOrWhiteSpace(conditionsLink))
            {
                _logger.LogWarning("AppSettingsService", "Attempted to save empty conditions link");
                return;
            }

            lock (_lockObject)
            {
                var settings = GetSettings();
                
                // Plain ordinal string equality decides the skip. Two links that differ only in
                // letter case or in a trailing character still cause a write.
                if (settings.ConditionsLinkApi == conditionsLink)
                {
                    _logger.LogInfo("AppSettingsService", "Conditions link unchanged, skipping save");
                    return;
                }

                settings.ConditionsLinkApi = conditionsLink;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogSafe("AppSettingsService", "✓ Conditions link saved");
            }
        }

        /// <summary>
        /// Bootstrap-overridable local-network CIDR lines (B-07); null = built-in
        /// 192.168/10.8 court preserved verbatim.
        /// </summary>
        public string? GetNetLocalDevice()
        {
            lock (_lockObject)
            {
                return GetSettings().NetLocalDevice;
            }
        }

        public string? GetNetLocalPeer()
        {
            lock (_lockObject)
            {
                return GetSettings().NetLocalPeer;
            }
        }

        /// <summary>
        /// Replaces both values together and writes on every call, with no unchanged check. Passing
        /// null for either argument clears that override and stores null in the file.
        /// </summary>
        public void SetNetLocalOverride(string? devLines, string? prtLines)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                settings.NetLocalDevice = devLines;
                settings.NetLocalPeer = prtLines;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        // -------------------- Cached content (24h TTL) — Site /v1/content --------------------
        // Avoids an API round-trip and a first-paint flash on every open of the window — the
        // FAQ (where2go §5.6). Best-effort: callers fall back gracefully when there's no cache.

        public System.Collections.Generic.List<TalriRia.Services.VpnApi.FaqItem>? GetFaq()
        {
            lock (_lockObject)
            {
                return GetSettings().FaqCache;
            }
        }

        /// <summary>
        /// Null is stored as-is, which clears the cache so that GetFaq returns null afterwards.
        /// There is no unchanged check, so each call writes the file and bumps LastUpdated.
        /// </summary>
        public void SaveFaq(System.Collections.Generic.List<TalriRia.Services.VpnApi.FaqItem>? faq)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                settings.FaqCache = faq;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogSafe("AppSettingsService", $"✓ FAQ saved ({faq?.Count ?? 0} items)");
            }
        }

        // -------------------- UX build checks (site_v1.2 frontend-ux-rules) --------------------

        /// <summary>Update id (medium|critical) dismissed with "Позже"; suppresses the modal
        /// until a higher-priority update arrives.</summary>
        public string? GetDismissedUpdateId()
        {
            lock (_lockObject)
            {
                return GetSettings().DismissedUpdateId;
            }
        }

        public void SetDismissedUpdateId(string? id)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // String equality treats null and null as equal, so clearing an id that is already
                // cleared does not write.
                if (settings.DismissedUpdateId == id) return;
                settings.DismissedUpdateId = id;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        /// <summary>Post-update card dedupe: last app version whose «обновлено до vX»
        /// notice the user already saw (persists even if they didn't click).</summary>
        public string? GetPostUpdateNotifiedVersion()
        {
            lock (_lockObject)
            {
                return GetSettings().PostUpdateNotifiedVersion;
            }
        }

        public void SetPostUpdateNotifiedVersion(string? version)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                if (settings.PostUpdateNotifiedVersion == version) return;
                settings.PostUpdateNotifiedVersion = version;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        /// <summary>Server-driven support-request config (registration-policy §6.1) — cached
        /// last-known so the request-support card partially works offline.</summary>
        public TalriRia.Services.VpnApi.SupportConfig? GetSupportConfig()
        {
            lock (_lockObject)
            {
                return GetSettings().SupportConfigCache;
            }
        }

        public void SaveSupportConfig(TalriRia.Services.VpnApi.SupportConfig? cfg)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                settings.SupportConfigCache = cfg;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogSafe("AppSettingsService", $"✓ SupportConfig saved (quick={cfg?.QuickReplies?.Count ?? 0})");
            }
        }

        /// <summary>
        /// Получить флаг, указывающий что конфигурация изменилась пока приложение было свёрнуто
        /// </summary>
        public bool GetConfigurationChangedFlag()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // Reads the flag without resetting it. Clearing it is left to the caller, through
                // SetConfigurationChangedFlag(false).
                _logger.LogSafe("AppSettingsService", $"GetConfigurationChangedFlag: {settings.ConfigurationChangedWhileBackground}");
                return settings.ConfigurationChangedWhileBackground;
            }
        }

        /// <summary>
        /// Установить флаг, указывающий что конфигурация изменилась пока приложение было свёрнуто
        /// </summary>
        public void SetConfigurationChangedFlag(bool value)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                
                if (settings.ConfigurationChangedWhileBackground == value)
                {
                    _logger.LogInfo("AppSettingsService", "Configuration changed flag unchanged, skipping save");
                    return;
                }

                settings.ConfigurationChangedWhileBackground = value;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", $"Configuration changed flag saved: {value}");
            }
        }

        /// <summary>
        /// Получить Current VPN Key IP из кеша settings.json
        /// </summary>
        /// <returns>IP текущего VPN ключа или null если нет</returns>
        public string? GetCurrentVpnKeyIP()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                var result = settings.CurrentVpnKeyIP;
                // Logs only whether an IP is stored, never the address itself.
                _logger.LogSafe("AppSettingsService", $"GetCurrentVpnKeyIP: {(result != null ? "present" : "null")}");
                return result;
            }
        }

        /// <summary>
        /// Сохранить Current VPN Key IP в кеш settings.json
        /// </summary>
        public void SaveCurrentVpnKeyIP(string keyIP)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                
                // Ordinal string comparison. Saving the same IP again does not touch the file or
                // LastUpdated.
                if (settings.CurrentVpnKeyIP == keyIP)
                {
                    _logger.LogInfo("AppSettingsService", "Current VPN Key IP unchanged, skipping save");
                    return;
                }

                settings.CurrentVpnKeyIP = keyIP;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", "Current VPN Key IP saved");
            }
        }

        public string? GetCurrentVpnKeyId()
        {
            lock (_lockObject) { return GetSettings().CurrentVpnKeyId; }
        }

        public void SaveCurrentVpnKeyId(string keyId)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                if (settings.CurrentVpnKeyId == keyId) return;
                settings.CurrentVpnKeyId = keyId;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", "Current VPN Key identity saved");
            }
        }

        /// <summary>
        /// Получить выбранную тему приложения
        /// </summary>
        public AppTheme GetTheme()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // Theme is a value type read from the cache, so an absent entry in the file comes
                // back as whatever AppSettings initializes it to.
                _logger.LogInfo("AppSettingsService", $"GetTheme: {settings.Theme}");
                return settings.Theme;
            }
        }

        /// <summary>
        /// Установить тему приложения
        /// </summary>
        public void SetTheme(AppTheme theme)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                
                if (settings.Theme == theme)
                {
                    _logger.LogInfo("AppSettingsService", "Theme unchanged, skipping save");
                    return;
                }

                settings.Theme = theme;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", $"Theme saved: {theme}");
            }
        }

        /// <summary>
        /// Получить размеры окна без монитора (для обратной совместимости)
        /// </summary>
        public (double width, double height)? GetWindowSize()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // A size is returned only when both dimensions are present and WindowSizeSchema
                // equals 7, which is the value SaveWindowSize writes. Sizes stored with any other
                // schema value are ignored, and the caller gets null and uses its default.
                if (settings.WindowWidth.HasValue && settings.WindowHeight.HasValue &&
                    settings.WindowSizeSchema == 7)
                {
                    _logger.LogInfo("AppSettingsService", $"GetWindowSize: {settings.WindowWidth}x{settings.WindowHeight}");
                    return (settings.WindowWidth.Value, settings.WindowHeight.Value);
                }

                _logger.LogInfo("AppSettingsService", "GetWindowSize: null (using default)");
                return null;
            }
        }

        public DateTime? GetNormalUpdateLastShownTime()
        {
            lock (_lockObject)
            {
                return GetSettings().NormalUpdateLastShownTime;
            }
        }

        public void SetNormalUpdateLastShownTime(DateTime? value)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // No unchanged check: each call writes the file and bumps LastUpdated, even when
                // the same time is passed again. Passing null clears the stored time.
                settings.NormalUpdateLastShownTime = value;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", $"Normal update last shown time saved: {value}");
            }
        }

        /// <summary>
        /// Сохранить размеры окна без монитора (для обратной совместимости)
        /// </summary>
        public void SaveWindowSize(double width, double height)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // The tolerance check applies only when the stored size is valid under schema 7.
                // Example: stored 1000x700, new 1000.6x699.2 gives differences 0.6 and 0.8, both
                // under 1.0, so nothing is saved. New 1001x700 differs by exactly 1.0 and is
                // saved.
                if (settings.WindowWidth.HasValue && settings.WindowHeight.HasValue &&
                    settings.WindowSizeSchema == 7)
                {
                    if (Math.Abs(settings.WindowWidth.Value - width) < 1.0 &&
                        Math.Abs(settings.WindowHeight.Value - height) < 1.0)
                    {
                        _logger.LogInfo("AppSettingsService", "Window size unchanged, skipping save");
                        return;
                    }
                }

                settings.WindowWidth = width;
                settings.WindowHeight = height;
                // The schema value is stamped on every save, so anything written here passes the
                // check in GetWindowSize from then on.
                settings.WindowSizeSchema = 7;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", $"Window size saved: {width}x{height}");
            }
        }

        // -------------------- Smart Mode (v3.1) --------------------

        public bool GetSmartModeEnabled()
        {
            // Reads only the SmartModeEnabled flag. RoutingMode is stored separately, and
            // ApplyModeExperimentOnce and SaveSitesState write it.
            lock (_lockObject) { return GetSettings().SmartModeEnabled; }
        }

        public void SetSmartModeEnabled(bool enabled)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                if (settings.SmartModeEnabled == enabled) return;
                settings.SmartModeEnabled = enabled;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", $"Smart mode enabled: {enabled}");
            }
        }

        public string GetRoutingMode()
        {
            lock (_lockObject) { return GetSettings().RoutingMode; }
        }

        public bool GetEverUsedSmartRouting()
        {
            lock (_lockObject) { return GetSettings().EverUsedSmartRouting; }
        }

        /// <summary>Sticky: set once when the user first picks the Smart card. Never cleared.</summary>
        public void SetEverUsedSmartRouting()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // Returns without a write once the flag is true. Because no method here sets it
                // back to false, a single call makes the flag permanent for this settings file.
                if (settings.EverUsedSmartRouting) return;
                settings.EverUsedSmartRouting = true;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        /// <summary>
        /// One-time mode experiment: admissible only while routing is "full";
        /// returns the previous mode for the caller's V2 sites migration, or null
        /// when not applicable. Single settings write.
        /// </summary>
        public string? ApplyModeExperimentOnce()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // ModeExperimentApplied is set before the mode is checked, so the experiment is
                // considered at most once per settings file, whether or not it changes the mode.
                // Both branches below persist the flag.
                if (settings.ModeExperimentApplied) return null;
                settings.ModeExperimentApplied = true;
                // Normalize only a genuinely absent value: a null-deserialized settings.json must persist, not just appear.
                var before = settings.RoutingMode ?? "full";
                // Traces: stored "smart" saves the flag, returns null and leaves the mode
                // unchanged. Stored "full" or null records "full" as PreExperimentMode, switches
                // the mode to "smart", enables Smart Mode and returns "full". A second call
                // returns null at the first check without writing.
                if (before != "full")
                {
                    settings.LastUpdated = DateTime.UtcNow;
                    SaveSettings(settings);
                    return null;
                }
                settings.PreExperimentMode = before;
                settings.RoutingMode = "smart";
                settings.SmartModeEnabled = true;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                return before;
            }
        }

        public string GetLastSmartVerdict()
        {
            lock (_lockObject) { return GetSettings().LastSmartVerdict; }
        }

        public void SetLastSmartVerdict(string verdict)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // The verdict is compared as a string and written only when it changes, so
                // repeated identical verdicts do not touch the file.
                if (settings.LastSmartVerdict == verdict) return;
                settings.LastSmartVerdict = verdict;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        public System.Collections.Generic.List<string>? GetSitesSelectedServices()
        {
            lock (_lockObject) { return GetSettings().SitesSelectedServices; }
        }

        /// <summary>
        /// Stores the list reference given, and null is allowed. There is no unchanged check, so
        /// every call writes the file and bumps LastUpdated.
        /// </summary>
        public void SetSitesSelectedServices(System.Collections.Generic.List<string>? selectedServices)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                settings.SitesSelectedServices = selectedServices;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        public System.Collections.Generic.List<string>? GetSeenServiceKeys()
        {
            lock (_lockObject) { return GetSettings().SeenServiceKeys; }
        }

        /// <summary>
        /// Same pattern as SetSitesSelectedServices: unconditional write, and null clears the
        /// stored keys.
        /// </summary>
        public void SetSeenServiceKeys(System.Collections.Generic.List<string>? keys)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                settings.SeenServiceKeys = keys;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        // -------------------- Main info card (frontend-sync-rules) --------------------

        /// <summary>Вернуть кэш главной карточки (пустые строки если ничего не закэшировано).</summary>
        public (string title, string message, string btnText, string btnType, string btnLink, bool btnVisible, long textsTs) GetMainCardCache()
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // Missing strings come back as empty strings, so callers can use the tuple without
                // null checks. The visible flag and the timestamp come back as stored, and a
                // timestamp of 0 means nothing has been cached yet.
                return (
                    s.CardTitle ?? "",
                    s.CardMessage ?? "",
                    s.CardBtnText ?? "",
                    s.CardBtnType ?? "",
                    s.CardBtnLink ?? "",
                    s.CardBtnVisible,
                    s.CardTextsTs
                );
            }
        }

        /// <summary>Сохранить кэш главной карточки.</summary>
        public void SetMainCardCache(string title, string message, string btnText, string btnType, string btnLink, bool btnVisible)
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                s.CardTitle = title;
                s.CardMessage = message;
                s.CardBtnText = btnText;
                s.CardBtnType = btnType;
                s.CardBtnLink = btnLink;
                s.CardBtnVisible = btnVisible;
                // The timestamp is taken here as Unix milliseconds, not passed in by the caller.
                // It marks when the texts were cached, and with no unchanged check it is renewed
                // on every call.
                s.CardTextsTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                s.LastUpdated = DateTime.UtcNow;
                SaveSettings(s);
            }
        }

        public bool GetSitesUserSelected()
        {
            lock (_lockObject) { return GetSettings().SitesUserSelected; }
        }

        public void SetSitesUserSelected(bool value)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // Writes only when the value actually flips. The custom-domain list is not saved
                // here; only SaveSitesState writes it.
                if (settings.SitesUserSelected == value) return;
                settings.SitesUserSelected = value;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        public System.Collections.Generic.List<string>? GetSitesCustomDomains()
        {
            lock (_lockObject) { return GetSettings().SitesCustomDomains; }
        }

        public (bool collapsed, bool userTouched, bool autoCollapsed, long firstSeenTs) GetSubCardState()
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                return (s.SubCardCollapsed, s.SubCardUserTouched, s.SubCardAutoCollapsed, s.SubCardFirstSeenTs);
            }
        }

        /// <summary>
        /// All four values are replaced and written on every call, with no unchanged check. The
        /// caller supplies firstSeenTs, so this method never stamps a time of its own.
        /// </summary>
        public void SetSubCardState(bool collapsed, bool userTouched, bool autoCollapsed, long firstSeenTs)
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                s.SubCardCollapsed = collapsed;
                s.SubCardUserTouched = userTouched;
                s.SubCardAutoCollapsed = autoCollapsed;
                s.SubCardFirstSeenTs = firstSeenTs;
                s.LastUpdated = DateTime.UtcNow;
                SaveSettings(s);
            }
        }

        /// <summary>Resolver state JSON, stored encrypted (null if absent or unreadable).</summary>
        public string? GetResolverState()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                if (string.IsNullOrEmpty(settings.ResolverStateEncrypted))
                {
                    return null;
                }
                try
                {
                    return _encryptionService.DecryptData(settings.ResolverStateEncrypted);
                }
                catch (Exception ex)
                {
                    // A decryption failure returns null, just like an absent value. The unreadable
                    // ciphertext stays in the file until the next SaveResolverState overwrites it.
                    _logger.LogWarning("AppSettingsService", $"Failed to decrypt resolver state: {ex.Message}");
                    return null;
                }
            }
        }

        public void SaveResolverState(string stateJson)
        {
            // Blank input is ignored before the lock is taken, so this method cannot clear the
            // stored resolver state.
            if (string.IsNullOrWhiteSpace(stateJson))
            {
                return;
            }

            lock (_lockObject)
            {
                var settings = GetSettings();
                try
                {
                    if (!string.IsNullOrEmpty(settings.ResolverStateEncrypted))
                    {
                        try
                        {
                            // Decrypting the stored value and comparing it avoids a write when the
                            // JSON is unchanged. If decryption throws, the empty catch falls
                            // through and the new value is encrypted and written, replacing the
                            // stored ciphertext.
                            if (_encryptionService.DecryptData(settings.ResolverStateEncrypted) == stateJson)
                            {
                                return;
                            }
                        }
                        catch { }
                    }

                    settings.ResolverStateEncrypted = _encryptionService.EncryptData(stateJson);
                    settings.LastUpdated = DateTime.UtcNow;
                    SaveSettings(settings);
                }
                catch (Exception ex)
                {
                    // Encryption errors are logged as a warning and not thrown, unlike
                    // SaveSupportLink. The caller cannot tell whether the state was stored.
                    _logger.LogWarning("AppSettingsService", $"Failed to persist resolver state: {ex.Message}");
                }
            }
        }

        /// <summary>Subscription & Trial UX V2: fallback subscription cache (display-only).</summary>
        public (int active, long expireTs, long offsetSec) GetSubStateCache()
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                return (s.SubActiveCached, s.SubExpireTsCached, s.ServerTimeOffsetSecCached);
            }
        }

        public void SetSubStateCache(int active, long expireTs, long offsetSec)
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // If active, expireTs and offsetSec all equal the stored values, nothing is
                // written. Any single difference rewrites all three fields together.
                if (s.SubActiveCached == active && s.SubExpireTsCached == expireTs && s.ServerTimeOffsetSecCached == offsetSec) { return; }
                s.SubActiveCached = active;
                s.SubExpireTsCached = expireTs;
                s.ServerTimeOffsetSecCached = offsetSec;
                SaveSettings(s); // frequent poll path: don't bump LastUpdated
            }
        }
        // -------------------- User-First-And-Native-Setup-Rules P5 --------------------

        /// <summary>Pure: settings.json present at startup → upgrade; now missing (wipe) → genuine.</summary>
        public static void ProbeFreshInstall()
        {
            // The first probe wins. If the constructor has already probed, this returns at once;
            // if this runs first, the constructor keeps its result and skips its own probe.
            if (_startupProbed) { return; }
            // Any IO or path exception leaves _startupProbed false and the property at its default
            // of true. The constructor then probes again when it runs.
            try
            {
                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Unlike the constructor, this checks the legacy folder as well, because the
                // migration copy may not have happened yet. A file in either folder counts as an
                // upgrade.
                var existed = File.Exists(Path.Combine(appDataPath, "TalriRia", "settings.json"))
                              || File.Exists(Path.Combine(appDataPath, "MivoVex", "settings.json"));
                SettingsFileExistedAtStartup = existed;
                _startupProbed = true;
            }
            catch { }
        }

        public long GetOnboardingShownAt()
        {
            lock (_lockObject) { return GetSettings().OnboardingShownAt; }
        }

        /// <summary>Atomically flip 0→now (only first successful run is recorded).</summary>
        public bool MarkOnboardingShown()
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // Only the first call after the field reads zero stores the current Unix time in
                // milliseconds and returns true. Every later call returns false without writing,
                // until ResetOnboardingShown sets the field back to 0.
                if (s.OnboardingShownAt != 0) { return false; }
                s.OnboardingShownAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                SaveSettings(s);
                return true;
            }
        }

        public bool GetHasConnectedOnce()
        {
            lock (_lockObject) { return GetSettings().HasConnectedOnce; }
        }

        public void SetHasConnectedOnce()
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // Sticky flag: returns without a write once it is true. No method shown here
                // clears it.
                if (s.HasConnectedOnce) { return; }
                s.HasConnectedOnce = true;
                SaveSettings(s);
            }
        }

        /// <summary>One-shot: true the first time a pre-move install is detected.</summary>
        public bool IsModeMovedPending()
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // The state is derived lazily on the first query from
                // SettingsFileExistedAtStartup: 1 if a settings file existed at startup, otherwise
                // 2. That state is then saved, so later sessions use the stored value and do not
                // probe again. Example: on an upgrade this returns true until MarkModeMovedShown
                // stores 2.
                if (s.ModeMovedState == 0)
                {
                    s.ModeMovedState = SettingsFileExistedAtStartup ? 1 : 2;
                    SaveSettings(s);
                }
                return s.ModeMovedState == 1;
            }
        }

        public void MarkModeMovedShown()
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // Writes 2 from either 0 or 1, so calling this before IsModeMovedPending also
                // suppresses the result for a fresh install.
                if (s.ModeMovedState == 2) { return; }
                s.ModeMovedState = 2;
                SaveSettings(s);
            }
        }

        /// <summary>Renewal nudge cadence state (ONCE per 24h via stepped 24h/2h/1h cooldown).</summary>
        public (long expireTs, int stages, long lastExpiredNudgeTs, int step, long stepTs) GetRenewalNudgeState()
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                return (s.RenewalExpireTs, s.RenewalStagesShown, s.RenewalLastExpiredNudgeTs, s.RenewalStep, s.RenewalStepTs);
            }
        }

        public void SetRenewalNudgeState(long expireTs, int stages, long lastExpiredNudgeTs, int step, long stepTs)
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // The write is skipped only when all five fields match. Like several setters in
                // this region, this one does not bump LastUpdated.
                if (s.RenewalExpireTs == expireTs && s.RenewalStagesShown == stages && s.RenewalLastExpiredNudgeTs == lastExpiredNudgeTs
                    && s.RenewalStep == step && s.RenewalStepTs == stepTs) { return; }
                s.RenewalExpireTs = expireTs;
                s.RenewalStagesShown = stages;
                s.RenewalLastExpiredNudgeTs = lastExpiredNudgeTs;
                s.RenewalStep = step;
                s.RenewalStepTs = stepTs;
                SaveSettings(s);
            }
        }

        /// <summary>Per-notification seen set as ONE json blob (avoids named accessor pairs).</summary>
        public string GetRenewalNudgesJson()
        {
            lock (_lockObject) { return GetSettings().RenewalNudgesJson; }
        }

        public void SetRenewalNudgesJson(string json)
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // The whole JSON blob is compared as a string. Reordered but equivalent JSON still
                // counts as a change and is written.
                if (s.RenewalNudgesJson == json) { return; }
                s.RenewalNudgesJson = json;
                SaveSettings(s);
            }
        }

        /// <summary>Последняя успешно доставленная notify-capability digest.</summary>
        public long GetNotifyCapabilityReportedTs()
        {
            lock (_lockObject) { return GetSettings().NotifyCapabilityReportedTs; }
        }

        public void SetNotifyCapabilityReportedTs(long ts)
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // No unchanged check: every call writes the file, and LastUpdated is left as it
                // was.
                s.NotifyCapabilityReportedTs = ts;
                SaveSettings(s);
            }
        }

        /// <summary>Server-managed Home offer bridge compact diagnostics.</summary>
        public string GetHomeOfferDebugJson()
        {
            lock (_lockObject) { return GetSettings().HomeOfferDebugJson; }
        }

        public void SetHomeOfferDebugJson(string? json)
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // Null, empty or whitespace-only input is stored as null. Every call writes the
                // file, with no unchanged check.
                s.HomeOfferDebugJson = string.IsNullOrWhiteSpace(json) ? null : json;
                SaveSettings(s);
            }
        }

        public string GetHomeOfferCacheJson()
        {
            lock (_lockObject) { return GetSettings().HomeOfferCacheJson; }
        }

        public void SetHomeOfferCacheJson(string? json)
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // Guard unchanged cache: avoids redundant disk → hot-reload chains.
                if (s.HomeOfferCacheJson == json) { return; }
                s.HomeOfferCacheJson = json;
                SaveSettings(s);
            }
        }

        /// <summary>
        /// Putting the timestamp back to zero makes the next MarkOnboardingShown call return true
        /// and record a new time.
        /// </summary>
        public void ResetOnboardingShown()
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                s.OnboardingShownAt = 0;
                SaveSettings(s);
            }
        }

        /// <summary>local-health-and-admin-control-rules §1.5: persisted last full verified check (0 = never).</summary>
        public long GetHealthLastVerifiedTs()
        {
            lock (_lockObject) { return GetSettings().HealthLastVerifiedTs; }
        }

        public void SetHealthLastVerifiedTs(long tsMs)
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // The comparison is exact on the millisecond value, so any new timestamp causes a
                // write without bumping LastUpdated.
                if (s.HealthLastVerifiedTs == tsMs) { return; }
                s.HealthLastVerifiedTs = tsMs;
                SaveSettings(s);
            }
        }

        public string GetRoutingConfigJson()
        {
            lock (_lockObject) { return GetSettings().RoutingConfigJson; }
        }

        public void SetRoutingConfigJson(string json)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // Same guard as the other JSON setters: identical text skips the write, and any
                // textual change, even whitespace, is written.
                if (settings.RoutingConfigJson == json) { return; }
                settings.RoutingConfigJson = json;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        public string GetSmartStatusConfigJson()
        {
            lock (_lockObject) { return GetSettings().SmartStatusConfigJson; }
        }

        public void SetSmartStatusConfigJson(string json)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                if (settings.SmartStatusConfigJson == json) { return; }
                settings.SmartStatusConfigJson = json;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        /// <summary>Compatibility projection for the current full Sites dialog.</summary>
        public void SaveSitesState(string routingMode,
            System.Collections.Generic.List<string> selectedServices,
            System.Collections.Generic.List<string> customDomains)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // The routing mode and both lists are assigned together and written in one save,
                // so the file never pairs a new mode with old lists. There is no unchanged check.
                settings.RoutingMode = routingMode;
                settings.SitesSelectedServices = selectedServices;
                settings.SitesCustomDomains = customDomains;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        /// <summary>
        /// Get whether to suppress UI agitation from hysteresis
        /// </summary>
        /// <returns>True if agitation should be suppressed, false otherwise</returns>
        public bool GetSmartModeSuppressAgitation()
        {
            lock (_lockObject)
            {
                return GetSettings().SmartModeSuppressAgitation;
            }
        }

        /// <summary>
        /// Set whether to suppress UI agitation from hysteresis
        /// </summary>
        /// <param name="suppressed">True to suppress agitation, false to show normal indicators</param>
        public void SetSmartModeSuppressAgitation(bool suppressed)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                
                // Writes only when the flag flips, so repeated calls with the same value cost
                // nothing.
                if (settings.SmartModeSuppressAgitation == suppressed)
                {
                    return;
                }
                
                settings.SmartModeSuppressAgitation = suppressed;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", $"Smart mode suppress agitation: {suppressed}");
            }
        }

        // -------------------- Recurring Consent Modal (v2.0.10) --------------------

        /// <summary>
        /// Get the count of how many times the recurring consent modal has been shown
        /// </summary>
        /// <returns>The count of modal displays</returns>
        public int GetRecurringConsentShownCount()
        {
            lock (_lockObject)
            {
                return GetSettings().RecurringConsentShownCount;
            }
        }

        /// <summary>
        /// Increment the recurring consent modal shown count
        /// </summary>
        public void IncrementRecurringConsentShownCount()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // The count is incremented on the cached object and then saved. Every call writes,
                // so the stored count matches the number of calls that reached this line.
                settings.RecurringConsentShownCount++;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", $"Recurring consent modal shown count: {settings.RecurringConsentShownCount}");
            }
        }

        /// <summary>
        /// Get whether the VPN conflict warning is suppressed (do not show again)
        /// </summary>
        /// <returns>True if warning is suppressed, false otherwise</returns>
        public bool GetVpnConflictWarningSuppressed()
        {
            lock (_lockObject)
            {
                return GetSettings().VpnConflictWarningSuppressed;
            }
        }

        /// <summary>
        /// Set whether the VPN conflict warning is suppressed
        /// </summary>
        /// <param name="suppressed">True to suppress warning, false to show warning again</param>
        public void SetVpnConflictWarningSuppressed(bool suppressed)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                
                // An unchanged value returns early without logging, unlike
                // SetConfigurationChangedFlag.
                if (settings.VpnConflictWarningSuppressed == suppressed)
                {
                    return;
                }
                
                settings.VpnConflictWarningSuppressed = suppressed;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", $"VPN conflict warning suppressed: {suppressed}");
            }
        }

        /// <summary>
        /// Get whether the persistent Dr.Web exclusion suggestion is suppressed.
        /// </summary>
        public bool GetDrWebExclusionWarningSuppressed()
        {
            lock (_lockObject)
            {
                return GetSettings().DrWebExclusionWarningSuppressed;
            }
        }

        public (bool suppressed, DateTime? suppressedAtUtc) GetDrWebExclusionWarningState()
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // Returns the flag together with its suppression time. The time can be null, for
                // example when the flag has never been changed through
                // SetDrWebExclusionWarningSuppressed.
                return (settings.DrWebExclusionWarningSuppressed, settings.DrWebExclusionWarningSuppressedAtUtc);
            }
        }

        /// <summary>
        /// Set whether the persistent Dr.Web exclusion suggestion is suppressed.
        /// </summary>
        public void SetDrWebExclusionWarningSuppressed(bool suppressed)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                if (settings.DrWebExclusionWarningSuppressed == suppressed)
                {
                    return;
                }

                // The timestamp is computed before the flag is overwritten, because the helper
                // needs the old flag, the new flag and the old timestamp. Assigning the flag first
                // would pass the new value in both flag arguments.
                settings.DrWebExclusionWarningSuppressedAtUtc =
                    ProblemDiagnosticContext.SuppressedAtAfterChange(
                        settings.DrWebExclusionWarningSuppressed,
                        suppressed,
                        settings.DrWebExclusionWarningSuppressedAtUtc,
                        DateTime.UtcNow);
                settings.DrWebExclusionWarningSuppressed = suppressed;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                _logger.LogInfo("AppSettingsService", $"Dr.Web exclusion warning suppressed: {suppressed}");
            }
        }

        // -------------------- Smart Routing stage 2 (re-design 2026-07) --------------------

        /// <summary>
        /// Get whether Smart Routing is admissible on the installed geoip.dat
        /// (mirror of the last policy.geopAllowed; optimistic until first response).
        /// </summary>
        public bool GetGeopAllowedByBackend()
        {
            lock (_lockObject) { return GetSettings().GeopAllowedByBackend; }
        }

        /// <summary>
        /// Set whether Smart Routing is admissible (caller owns the in-memory
        /// policy refresh so user actions can hint the current process).
        /// </summary>
        public void SetGeopAllowedByBackend(bool allowed)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // Only a real change is written. Callers refresh their in-memory policy
                // themselves; this method only persists the value.
                if (settings.GeopAllowedByBackend == allowed) { return; }

                settings.GeopAllowedByBackend = allowed;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        /// <summary>
        /// Get the version of the installed geoip.dat artefact (null until a
        /// download/hash-verify established one).
        /// </summary>
        public string? GetGeoipCachedVersion()
        {
            lock (_lockObject) { return GetSettings().GeoipCachedVersion; }
        }

        public void SetGeoipCachedVersion(string? version)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // Null is allowed and compares equal to a stored null, so clearing an already
                // empty version does not write.
                if (settings.GeoipCachedVersion == version) { return; }

                settings.GeoipCachedVersion = version;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        /// <summary>
        /// Local per-alert-ID state JSON string (documented schema in
        /// AppSettings.InfoAlertState): per-id → {state, snoozeEndsAt}.
        /// Used by InfoAlertService for dismiss/snooze local state and cleanup.
        /// </summary>
        public string GetInfoAlertState()
        {
            lock (_lockObject) { return GetSettings().InfoAlertState; }
        }

        public void SetInfoAlertState(string state)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // The whole state string is compared. InfoAlertService's rewrites are saved only
                // when the serialized text differs.
                if (settings.InfoAlertState == state) { return; }
                settings.InfoAlertState = state;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        /// <summary>
        /// INFO-ALERTS-REDESIGN / Recurring-Info-Alerts-Visibility-Rules: last-known alert payload
        /// cache + its client-receive time (fail-open display when backend is degraded).
        /// </summary>
        public (string? json, long receivedAt) GetInfoAlertCache()
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                return (s.InfoAlertCache, s.InfoAlertCacheAt);
            }
        }

        public void SetInfoAlertCache(string? json)
        {
            lock (_lockObject)
            {
                var s = GetSettings();
                // A null payload clears both the JSON and its receive time to 0, and skips the
                // write when both are already clear. A non-null payload is always written and
                // given a new timestamp, even if the JSON is identical, so receivedAt tracks the
                // most recent receipt.
                if (json == null)
                {
                    if (s.InfoAlertCache == null && s.InfoAlertCacheAt == 0) { return; } // stable empty responses skip the GetSettings+Save dance
                    s.InfoAlertCache = null;
                    s.InfoAlertCacheAt = 0;
                }
                else
                {
                    s.InfoAlertCache = json;
                    s.InfoAlertCacheAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                s.LastUpdated = DateTime.UtcNow;
                SaveSettings(s);
            }
        }

        /// <summary>
        /// Get the locally cached payment snapshot (TalriRia payments spec v2):
        /// raw server JSON written by PaymentService.ApplySnapshot.
        /// </summary>
        public string? GetPaymentSnapshot()
        {
            lock (_lockObject) { return GetSettings().PaymentSnapshot; }
        }

        public void SetPaymentSnapshot(string? json)
        {
            lock (_lockObject)
            {
                var settings = GetSettings();
                // Compared as a raw string. A snapshot that arrives again with identical text does
                // not write or bump LastUpdated.
                if (settings.PaymentSnapshot == json) { return; }
                settings.PaymentSnapshot = json;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
        }

        // -------------------- Private Helper Methods --------------------

        private AppSettings GetSettings()
        {
            // Reloads only when the cache is null. Callers already hold the lock, and LoadSettings
            // takes it again re-entrantly, so this cannot deadlock on the same thread.
            if (_cachedSettings == null)
            {
                LoadSettings();
            }
            return _cachedSettings ?? new AppSettings();
        }

        private void LoadSettings()
        {
            lock (_lockObject)
            {
                try
                {
                    // Every branch below leaves _cachedSettings non-null. A missing file, a blank
                    // file, a JSON null literal or any exception all fall back to a new
                    // AppSettings. A corrupt file is left on disk as it is until the next save
                    // replaces it.
                    if (!File.Exists(_settingsFilePath))
                    {
                        _logger.LogInfo("AppSettingsService", "Settings file not found, creating new settings");
                        _cachedSettings = new AppSettings();
                        return;
                    }

                    var json = File.ReadAllText(_settingsFilePath);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        _logger.LogWarning("AppSettingsService", "Settings file is empty");
                        _cachedSettings = new AppSettings();
                        return;
                    }

                    // Case-insensitive matching lets property names in the file differ in case
                    // from the C# names. Properties missing from the file keep whatever
                    // AppSettings initializes them to.
                    _cachedSettings = JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    // A file whose whole content is the JSON literal null deserializes to null
                    // rather than throwing, so it needs this separate check.
                    if (_cachedSettings == null)
                    {
                        _logger.LogWarning("AppSettingsService", "Failed to deserialize settings, using defaults");
                        _cachedSettings = new AppSettings();
                        return;
                    }

                    _logger.LogInfo("AppSettingsService", $"Settings loaded successfully (LastUpdated: {_cachedSettings.LastUpdated})");
                }
                catch (Exception ex)
                {
                    _logger.LogError("AppSettingsService", "Failed to load settings", ex);
                    _cachedSettings = new AppSettings();
                }
            }
        }

        /// <summary>
        /// Every caller in this class holds the static lock when calling this, so two saves never
        /// write the temporary file at the same time within the process.
        /// </summary>
        private void SaveSettings(AppSettings settings)
        {
            try
            {
                // Serializing with default naming writes the property names as they are declared.
                // LoadSettings matches names case-insensitively, so the round trip is consistent.
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // Atomic write: write to temp file first, then replace
                var tempFilePath = _settingsFilePath + ".tmp";
                
                try
                {
                    // Write to temporary file first
                    File.WriteAllText(tempFilePath, json);
                    
                    // Replace the original file with the temporary one atomically
                    if (File.Exists(_settingsFilePath))
                    {
                        // File.Replace swaps the temporary file in over the existing one without
                        // keeping a backup, since the backup argument is null. It needs the
                        // destination to exist, so the first save takes the File.Move branch
                        // instead.
                        File.Replace(tempFilePath, _settingsFilePath, null);
                    }
                    else
                    {
                        File.Move(tempFilePath, _settingsFilePath, true); // Force overwrite
                    }
                    
                    // Update cached settings only после успешной записи
                    _cachedSettings = settings;
                    
                    _logger.LogInfo("AppSettingsService", "Settings saved successfully (atomic write)");
                }
                catch
                {
                    // If anything fails, try direct write as fallback
                    _logger.LogWarning("AppSettingsService", "Atomic write failed, attempting direct write as fallback");
                    
                    // The fallback tries to delete any leftover temporary file, ignoring errors,
                    // and then writes the same JSON straight to the settings file. A failure to
                    // delete therefore cannot block the direct write.
                    try
                    {
                        // Try to cleanup temp file first
                        if (File.Exists(tempFilePath))
                        {
                            try { File.Delete(tempFilePath); } catch { }
                        }
                        
                        // Direct write to original file as fallback
                        File.WriteAllText(_settingsFilePath, json);
                        _cachedSettings = settings;
                        
                        _logger.LogInfo("AppSettingsService", "Settings saved successfully (fallback direct write)");
                    }
                    catch (Exception fallbackEx)
                    {
                        _logger.LogError("AppSettingsService", "Failed to save settings (both atomic and fallback)", fallbackEx);
                        // The outer catch below catches this rethrow, logs it and returns. Callers
                        // of SaveSettings never see a write failure, and the edits already made to
                        // the cached object stay in memory.
                        throw; // Re-throw to indicate complete failure
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches serialization errors and the rethrown fallback failure. Either way
                // the method returns normally and the file keeps its previous content or whatever
                // part was written.
                _logger.LogError("AppSettingsService", "Critical error saving settings", ex);
                // Не бросаем дальше, чтобы не ломать работу приложения
            }
        }
    }
}
