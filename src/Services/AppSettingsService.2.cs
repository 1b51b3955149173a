/*
 * Stores the app's settings as one JSON file in the roaming application-data folder and exposes
 * typed getters and setters for each stored value. The file is parsed once into a static
 * AppSettings instance that every instance of the service shares. Each public method takes the
 * static lock and reads or changes that cached object through GetSettings. Setters then write the
 * whole object back through SaveSettings, and many of them return early when the value has not
 * changed, so the file is not rewritten. The support link and the resolver state are stored
 * encrypted through EncryptionService and decrypted when read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using TalriRia.Services.Avatar;
using TalriRia.Services.Security;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services;

/// <summary>
/// Service for managing application settings stored in local file
/// </summary>
public class AppSettingsService
{
    /// <summary>
    /// Static, so one lock serializes every settings read and write across all instances in the
    /// process. C# locks are reentrant, which lets the constructor hold this lock while
    /// LoadSettings takes it again on the same thread.
    /// </summary>
    private static readonly object _lockObject = new();
    private readonly string _settingsFilePath;
    private readonly FileLogger _logger;
    private readonly EncryptionService _encryptionService;
    /// <summary>
    /// Process-wide cache of the parsed file. Setters change this same object in place before
    /// calling SaveSettings. Other callers therefore see a change as soon as it is assigned, and
    /// the change stays in memory even when the later file write fails and is only logged.
    /// </summary>
    private static AppSettings? _cachedSettings;
    /// <summary>
    /// Whichever runs first, ProbeFreshInstall or the constructor, sets this. After that, neither
    /// of them changes SettingsFileExistedAtStartup again.
    /// </summary>
    private static bool _startupProbed;

    /// <summary>
    /// Builds the settings path, creates the folder when needed, copies a legacy settings file
    /// across, latches the startup-existence flag, and loads the static cache if no earlier
    /// instance has done so. Directory creation is not inside a try, so a failure there reaches the
    /// caller. Migration errors are only logged.
    /// </summary>
    public AppSettingsService(EncryptionService? encryptionService = null)
    {
        _logger = FileLogger.Instance;
        // An injected EncryptionService is used as given; otherwise this instance creates its own.
        _encryptionService = encryptionService ?? new EncryptionService();

        // Get settings file path: %AppData%\TalriRia\settings.json
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var mivoVexPath = Path.Combine(appDataPath, "TalriRia");

        // Create directory if it doesn't exist
        if (!Directory.Exists(mivoVexPath))
        {
            Directory.CreateDirectory(mivoVexPath);
            _logger.LogInfo("AppSettingsService", $"Created settings directory: {mivoVexPath}");
        }

        // Migrate old settings from MivoVex folder to TalriRia on first run
        var oldPath = Path.Combine(appDataPath, "MivoVex", "settings.json");
        var newPath = Path.Combine(mivoVexPath, "settings.json");
        // Copies only when the new file is missing, so existing TalriRia settings are never
        // overwritten. The old file is left where it is.
        if (File.Exists(oldPath) && !File.Exists(newPath))
        {
            try
            {
                // File.Copy is called without overwrite, and the check above limits it to the case
                // where the new file is absent. If the target appears in between, Copy throws and
                // the catch below logs a warning instead of stopping construction.
                File.Copy(oldPath, newPath);
                _logger.LogInfo("AppSettingsService", "Migrated settings.json from MivoVex to TalriRia");
            }
            catch (Exception migrationEx)
            {
                _logger.LogWarning("AppSettingsService", $"Failed to migrate settings: {migrationEx.Message}");
            }
        }

        // This is the same path as newPath. It is assigned after the migration, so the existence
        // check below already sees a settings file that was just copied across.
        _settingsFilePath = Path.Combine(mivoVexPath, "settings.json");

        if (!_startupProbed)
        {
            _startupProbed = true;
            // This runs after the migration copy, so a user who only had the legacy file still
            // counts as an existing install. If ProbeFreshInstall ran earlier, _startupProbed is
            // already true and its result, which checked both folders, is kept.
            SettingsFileExistedAtStartup = File.Exists(_settingsFilePath);
        }

        _logger.LogInfo("AppSettingsService", $"Settings file path: {_settingsFilePath} (existed at startup: {SettingsFileExistedAtStartup})");

        // Load settings immediately
        lock (_lockObject)
        {
            // The cache is static, so only the first instance constructed in the process reads the
            // file; later instances reuse what is already loaded.
            if (_cachedSettings == null)
            {
                LoadSettings();
            }
        }
    }

    #region Support Link

    /// <summary>
    /// Get cached Support API link
    /// </summary>
    public string? GetSupportLink()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();

            // The try covers both branches. If the encrypted field is set but DecryptData throws,
            // the catch returns null and the plaintext field is never consulted. The legacy
            // plaintext field is only reached when the encrypted field is null or empty.
            try
            {
                // Prefer encrypted format
                if (!string.IsNullOrEmpty(settings.SupportLinkApiEncrypted))
                {
                    var decrypted = _encryptionService.DecryptData(settings.SupportLinkApiEncrypted);
                    _logger.LogSafe("AppSettingsService", "✓ GetSupportLink: present (decrypted from encrypted storage)");
                    return decrypted;
                }

                // Fallback to legacy plaintext format
                if (!string.IsNullOrEmpty(settings.SupportLinkApi))
                {
                    _logger.LogInfo("AppSettingsService", "GetSupportLink: using legacy plaintext format (will be migrated on save)");
                    return settings.SupportLinkApi;
                }

                _logger.LogSafe("AppSettingsService", "GetSupportLink: null");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError("AppSettingsService", "Failed to decrypt support link", ex);
                return null;
            }
        }
    }

    /// <summary>
    /// Save Support API link to settings (encrypted)
    /// </summary>
    public void SaveSupportLink(string? supportLink)
    {
        // Null, empty or whitespace-only input is logged and ignored before the lock is taken, so
        // this method can replace the stored link but never clear it.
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
                // Skip if unchanged (decrypt existing value to compare)
                string? current = null;
                // A failed decryption is swallowed and leaves current null. The comparison then
                // falls back to the legacy plaintext value, or, when that is empty too, treats the
                // new link as changed.
                if (!string.IsNullOrEmpty(settings.SupportLinkApiEncrypted))
                {
                    try
                    {
                        current = _encryptionService.DecryptData(settings.SupportLinkApiEncrypted);
                    }
                    catch { }
                }
                if (string.IsNullOrEmpty(current) && !string.IsNullOrEmpty(settings.SupportLinkApi))
                {
                    current = settings.SupportLinkApi;
                }

                // Ordinal comparison of plaintext forms. For example, if "a" is stored encrypted
                // and "a" is passed, the method returns without writing. If "b" is passed, it is
                // encrypted, the plaintext field is cleared, and the file is saved.
                if (current == supportLink)
                {
                    _logger.LogInfo("AppSettingsService", "Support link unchanged, skipping save");
                    return;
                }

                // Encrypt and save
                settings.SupportLinkApiEncrypted = _encryptionService.EncryptData(supportLink);
                settings.SupportLinkApi = null; // Clear plaintext (migration)
                settings.SupportLinkApiVersion = "1.0";
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);

                _logger.LogSafe("AppSettingsService", "✓ Support link saved (encrypted)");
            }
            catch (Exception ex)
            {
                _logger.LogError("AppSettingsService", "Failed to save support link", ex);
                // Rethrows to the caller. SaveSettings catches and logs its own failures, so an
                // exception that reaches here comes from EncryptData or another step before the
                // save.
                throw;
            }
        }
    }

    #endregion

    #region Conditions Link

    /// <summary>
    /// Get cached Conditions API link
    /// </summary>
    public string? GetConditionsLink()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Only logs whether the link is present, not its value. The link is kept in plaintext,
            // unlike the support link.
            _logger.LogSafe("AppSettingsService", $"GetConditionsLink: {(string.IsNullOrEmpty(settings.ConditionsLinkApi) ? "null" : "present")}");
            return settings.ConditionsLinkApi;
        }
    }

    /// <summary>
    /// Save Conditions API link to settings
    /// </summary>
    public void SaveConditionsLink(string? conditionsLink)
    {
        // Blank input is ignored, so the stored conditions link can be replaced but not cleared
        // through this method.
        if (string.IsNullOrWhiteSpace(conditionsLink))
        {
            _logger.LogWarning("AppSettingsService", "Attempted to save empty conditions link");
            return;
        }

        lock (_lockObject)
        {
            var settings = GetSettings();

            // Skip if unchanged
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

    #endregion

    #region Net-checks overrides

    public string? GetNetLocalDevice()
    {
        // Returns the stored value directly; it is null until SetNetLocalOverride has stored
        // something.
        lock (_lockObject) { return GetSettings().NetLocalDevice; }
    }

    public string? GetNetLocalPeer()
    {
        lock (_lockObject) { return GetSettings().NetLocalPeer; }
    }

    /// <summary>
    /// Writes both values together with no check for changes, so every call rewrites the file.
    /// Passing null for either argument stores null for that field.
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

    #endregion

    #region FAQ

    public List<FaqItem>? GetFaq()
    {
        lock (_lockObject) { return GetSettings().FaqCache; }
    }

    /// <summary>
    /// Stores the list as given, null included, and always saves. The log counts null as 0 items.
    /// </summary>
    public void SaveFaq(List<FaqItem>? faq)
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

    #endregion

    #region Update dismissal + post-update notification

    public string? GetDismissedUpdateId()
    {
        lock (_lockObject) { return GetSettings().DismissedUpdateId; }
    }

    /// <summary>
    /// A repeated id returns without writing. Null is stored like any other value, which clears the
    /// dismissal.
    /// </summary>
    public void SetDismissedUpdateId(string? id)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.DismissedUpdateId == id) return;
            settings.DismissedUpdateId = id;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    public string? GetPostUpdateNotifiedVersion()
    {
        lock (_lockObject) { return GetSettings().PostUpdateNotifiedVersion; }
    }

    /// <summary>
    /// Same pattern as SetDismissedUpdateId: an equal value skips the write, and null clears the
    /// stored version.
    /// </summary>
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

    #endregion

    #region SupportConfig (server home screen)

    public SupportConfig? GetSupportConfig()
    {
        lock (_lockObject) { return GetSettings().SupportConfigCache; }
    }

    /// <summary>
    /// Always saves, even when cfg is null. The log line counts quick replies, and a null config or
    /// list shows as 0.
    /// </summary>
    public void SaveSupportConfig(SupportConfig? cfg)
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

    #endregion

    #region Flags and Status

    /// <summary>
    /// Get configuration changed while background flag
    /// </summary>
    public bool GetConfigurationChangedFlag()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            _logger.LogSafe("AppSettingsService", $"GetConfigurationChangedFlag: {settings.ConfigurationChangedWhileBackground}");
            return settings.ConfigurationChangedWhileBackground;
        }
    }

    /// <summary>
    /// Set configuration changed while background flag
    /// </summary>
    public void SetConfigurationChangedFlag(bool value)
    {
        // Skips the write when the flag already holds the requested value, so repeated calls with
        // the same value cost no file I/O.
        lock (_lockObject)
        {
            var settings = GetSettings();

            // Skip if unchanged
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
    /// Get current VPN Key IP
    /// </summary>
    public string? GetCurrentVpnKeyIP()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();

            _logger.LogSafe("AppSettingsService", $"GetCurrentVpnKeyIP: {(settings.CurrentVpnKeyIP != null ? "present" : "null")}");
            return settings.CurrentVpnKeyIP;
        }
    }

    /// <summary>
    /// Save current VPN Key IP
    /// </summary>
    public void SaveCurrentVpnKeyIP(string? keyIP)
    {
        // Null is a valid value here and clears the stored IP. The write is skipped only when the
        // new value equals the stored one.
        lock (_lockObject)
        {
            var settings = GetSettings();

            // Skip if unchanged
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

    /// <summary>
    /// Current VPN Key identity (key_id), used to spot a switch to a different key.
    /// </summary>
    public string? GetCurrentVpnKeyId()
    {
        lock (_lockObject) { return GetSettings().CurrentVpnKeyId; }
    }

    /// <summary>
    /// The key identity is kept separately from the key IP. Storing the same key_id again returns
    /// before any write or log.
    /// </summary>
    public void SaveCurrentVpnKeyId(string? keyId)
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

    #endregion

    #region UI Preferences

    /// <summary>
    /// Get UI theme preference
    /// </summary>
    public AppTheme GetTheme()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            _logger.LogInfo("AppSettingsService", $"GetTheme: {settings.Theme}");
            return settings.Theme;
        }
    }

    /// <summary>
    /// Save UI theme preference
    /// </summary>
    public void SetTheme(AppTheme theme)
    {
        lock (_lockObject)
        {
            // Compares against the stored enum value, so setting the current theme again neither
            // saves nor logs "Theme saved".
            var settings = GetSettings();

            // Skip if unchanged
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

    #endregion

    #region Window Size

    /// <summary>
    /// Get saved window size
    /// </summary>
    public (double Width, double Height)? GetWindowSize()
    {
        lock (_lockObject)
        {
            // Both dimensions must be present. A stored width without a height, or the reverse,
            // also returns null, just as an old schema does.
            var settings = GetSettings();

            // Sizes saved under any schema other than 7 are treated as unset,
            // so the launcher applies the default size.
            if (settings.WindowWidth.HasValue && settings.WindowHeight.HasValue
                && settings.WindowSizeSchema == 7)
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
        lock (_lockObject) { return GetSettings().NormalUpdateLastShownTime; }
    }

    /// <summary>
    /// No check for changes: every call saves, including a null value that clears the stored time.
    /// </summary>
    public void SetNormalUpdateLastShownTime(DateTime? value)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            settings.NormalUpdateLastShownTime = value;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo("AppSettingsService", $"Normal update last shown time saved: {value}");
        }
    }

    /// <summary>
    /// Save window size
    /// </summary>
    public void SaveWindowSize(double width, double height)
    {
        lock (_lockObject)
        {
            // Sizes within one unit count as unchanged. For example, a stored 800x600 under schema
            // 7 with an incoming 800.4x599.7 skips the save. An incoming 801x600 saves. Any stored
            // size under a different schema is always overwritten, and the schema is set to 7.
            var settings = GetSettings();

            // Skip if unchanged
            if (settings.WindowWidth.HasValue && settings.WindowHeight.HasValue &&
                settings.WindowSizeSchema == 7 &&
                Math.Abs(settings.WindowWidth.Value - width) < 1 &&
                Math.Abs(settings.WindowHeight.Value - height) < 1)
            {
                _logger.LogInfo("AppSettingsService", "Window size unchanged, skipping save");
                return;
            }

            settings.WindowWidth = width;
            settings.WindowHeight = height;
            settings.WindowSizeSchema = 7; // marks the size as saved under the current schema
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);

            _logger.LogInfo("AppSettingsService", $"Window size saved: {width}x{height}");
        }
    }

    #endregion

    #region Smart mode and sites

    public bool GetSmartModeEnabled()
    {
        lock (_lockObject) { return GetSettings().SmartModeEnabled; }
    }

    public void SetSmartModeEnabled(bool enabled)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // A one-step guard: an equal value returns without saving or logging.
            if (settings.SmartModeEnabled == enabled) return;
            settings.SmartModeEnabled = enabled;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo("AppSettingsService", $"Smart mode enabled: {enabled}");
        }
    }

    public string? GetRoutingMode()
    {
        lock (_lockObject) { return GetSettings().RoutingMode; }
    }

    public bool GetEverUsedSmartRouting()
    {
        lock (_lockObject) { return GetSettings().EverUsedSmartRouting; }
    }

    /// <summary>
    /// A one-way latch. Once true it returns immediately, and this class offers no call that sets
    /// it back to false.
    /// </summary>
    public void SetEverUsedSmartRouting()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.EverUsedSmartRouting) return;
            settings.EverUsedSmartRouting = true;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>
    /// One-shot sweep that moves Full-Mode users into Smart Mode. Idempotent.
    /// Returns the previous mode name when the migration moved the user, null
    /// when it was a no-op (already applied, or user was on a non-Full mode).
    /// Only <c>ModeExperimentApplied</c> tracks that the sweep has run.
    /// </summary>
    public string? ApplyModeExperimentOnce()
    {
        // Worked cases: RoutingMode null or "full" leads to PreExperimentMode "full", RoutingMode
        // "smart", SmartModeEnabled true, and "full" is returned. RoutingMode "smart" only records
        // the marker and returns null. Any later call finds ModeExperimentApplied set and returns
        // null without touching the file.
        lock (_lockObject)
        {
            var s = GetSettings();
            if (s.ModeExperimentApplied) return null;

            // Set before the mode check so that both branches persist the applied marker in their
            // single save.
            s.ModeExperimentApplied = true;
            // A routing mode that was never set counts as full, so users with no stored mode are
            // moved to smart as well.
            var previous = s.RoutingMode ?? "full";
            if (previous != "full")
            {
                // Still mark applied so we don't keep re-checking.
                s.LastUpdated = DateTime.UtcNow;
                SaveSettings(s);
                return null;
            }

            // Keep the user's previous mode, then switch both the routing mode
            // and the smart mode flag on.
            s.PreExperimentMode = previous;
            s.RoutingMode = "smart";
            s.SmartModeEnabled = true;
            s.LastUpdated = DateTime.UtcNow;
            SaveSettings(s);
            return previous;
        }
    }

    public string? GetLastSmartVerdict()
    {
        lock (_lockObject) { return GetSettings().LastSmartVerdict; }
    }

    public void SetLastSmartVerdict(string? verdict)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // An unchanged verdict skips the write. Null is stored to clear it.
            if (settings.LastSmartVerdict == verdict) return;
            settings.LastSmartVerdict = verdict;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    public List<string>? GetSitesSelectedServices()
    {
        lock (_lockObject) { return GetSettings().SitesSelectedServices; }
    }

    /// <summary>
    /// No check for changes: the list is stored as given, null included, and the file is rewritten
    /// on every call.
    /// </summary>
    public void SetSitesSelectedServices(List<string>? selectedServices)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            settings.SitesSelectedServices = selectedServices;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    // Keys of every catalog service the user has seen. Null = not tracked yet.
    public List<string>? GetSeenServiceKeys()
    {
        lock (_lockObject) { return GetSettings().SeenServiceKeys; }
    }

    /// <summary>
    /// Same as SetSitesSelectedServices: always saves, and null puts the value back to its
    /// untracked state.
    /// </summary>
    public void SetSeenServiceKeys(List<string>? keys)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            settings.SeenServiceKeys = keys;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    // Last-good Main-screen card, returned together with its save-time marker.
    public (string Title, string Message, string BtnText, string BtnType, string BtnLink, bool BtnVisible, long Ts) GetMainCardCache()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Null card strings come back as empty strings, so a caller cannot tell an unset field
            // from one saved as blank. Ts is the save-time stamp set by SetMainCardCache.
            return (s.CardTitle ?? "", s.CardMessage ?? "", s.CardBtnText ?? "", s.CardBtnType ?? "", s.CardBtnLink ?? "", s.CardBtnVisible, s.CardTextsTs);
        }
    }

    public void SetMainCardCache(string title, string message, string btnText, string btnType, string btnLink, bool btnVisible)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            settings.CardTitle = title;
            settings.CardMessage = message;
            settings.CardBtnText = btnText;
            settings.CardBtnType = btnType;
            settings.CardBtnLink = btnLink;
            settings.CardBtnVisible = btnVisible;
            // Unix milliseconds taken at save time. GetMainCardCache returns it as Ts so that
            // callers can judge how old the cached card is.
            settings.CardTextsTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    // Whether the user has explicitly configured the site presets.
    public bool GetSitesUserSelected()
    {
        lock (_lockObject) { return GetSettings().SitesUserSelected; }
    }

    public void SetSitesUserSelected(bool value)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // A repeated value skips the write.
            if (settings.SitesUserSelected == value) return;
            settings.SitesUserSelected = value;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }
    /// <summary>
    /// In this class the custom domains are written by SaveSitesState, together with the routing
    /// mode and the selected services.
    /// </summary>
    public List<string>? GetSitesCustomDomains()
    {
        lock (_lockObject) { return GetSettings().SitesCustomDomains; }
    }

    // DNS resolver persistence — same encrypted-blob convention as support_link.
    // Opaque JSON to keep AppSettingsService ignorant of the resolver's types.
    public string? GetResolverState()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Returns null both when nothing is stored and, through the catch below, when
            // decryption fails. Callers cannot tell these two cases apart.
            if (string.IsNullOrEmpty(s.ResolverStateEncrypted)) return null;
            try { return _encryptionService.DecryptData(s.ResolverStateEncrypted); }
            catch (Exception ex)
            {
                _logger.LogWarning("AppSettingsService", "Failed to decrypt resolver state: " + ex.Message);
                return null;
            }
        }
    }

    public void SaveResolverState(string? stateJson)
    {
        // Blank input is ignored, so this method cannot clear a stored resolver state.
        if (string.IsNullOrWhiteSpace(stateJson)) return;
        lock (_lockObject)
        {
            var s = GetSettings();
            try
            {
                if (!string.IsNullOrEmpty(s.ResolverStateEncrypted))
                {
                    // Compares the decrypted plaintext so that an identical state causes neither
                    // re-encryption nor a file write. A decryption failure is swallowed and the
                    // stored blob is then overwritten.
                    try { if (_encryptionService.DecryptData(s.ResolverStateEncrypted) == stateJson) return; }
                    catch { }
                }
                s.ResolverStateEncrypted = _encryptionService.EncryptData(stateJson);
                s.LastUpdated = DateTime.UtcNow;
                SaveSettings(s);
            }
            catch (Exception ex)
            {
                // Failures here are logged as warnings and not rethrown, unlike in
                // SaveSupportLink.
                _logger.LogWarning("AppSettingsService", "Failed to persist resolver state: " + ex.Message);
            }
        }
    }

    // One-shot eviction of legacy saved profile cache entries.
    public bool ClearLegacyProfileCache()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // LegacyProfileCache.NeedsWipe decides whether anything is cleared. When it returns
            // false, the method returns false without changing or saving the settings.
            if (!LegacyProfileCache.NeedsWipe(s.ProfileCacheEncrypted)) return false;
            try
            {
                // SaveSettings logs I/O errors rather than throwing them, so a true result means
                // the cached field was cleared and a save was attempted.
                s.ProfileCacheEncrypted = null;
                s.LastUpdated = DateTime.UtcNow;
                SaveSettings(s);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("AppSettingsService", "Failed to wipe profile cache: " + ex.Message);
                return false;
            }
        }
    }

    #endregion

    // Encrypted-profile grace-window cache
    public (int Active, long ExpireTs, long OffsetSec) GetSubStateCache()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Returns the cached values as stored, with no decryption or conversion.
            return (s.SubActiveCached, s.SubExpireTsCached, s.ServerTimeOffsetSecCached);
        }
    }

    public void SetSubStateCache(int active, long expireTs, long offsetSec)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // All three values must match for the write to be skipped; a change to any one of them
            // rewrites the file.
            if (s.SubActiveCached == active && s.SubExpireTsCached == expireTs && s.ServerTimeOffsetSecCached == offsetSec) return;
            s.SubActiveCached = active;
            s.SubExpireTsCached = expireTs;
            s.ServerTimeOffsetSecCached = offsetSec;
            SaveSettings(s);
        }
    }

    // Latched once, either by ProbeFreshInstall or by the first constructor run:
    // a missing file then means "fresh install".
    public static bool SettingsFileExistedAtStartup { get; private set; } = true;

    /// <summary>
    /// Checks for a settings file in either the current (TalriRia) or legacy (MivoVex)
    /// data folder, latching the result into <see cref="SettingsFileExistedAtStartup"/>.
    /// Must run before LoadSettings() writes an empty settings file.
    /// </summary>
    public static void ProbeFreshInstall()
    {
        // Example: if only the legacy MivoVex settings.json exists, the flag stays true and the
        // user is not treated as a fresh install; if neither file exists, it becomes false.
        // Returns at once when a constructor or an earlier probe has already latched the flag.
        if (_startupProbed) return;
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            SettingsFileExistedAtStartup = File.Exists(Path.Combine(appData, "TalriRia", "settings.json"))
                                           || File.Exists(Path.Combine(appData, "MivoVex", "settings.json"));
            // The marker is set only after both checks succeed. If a lookup throws, the flag keeps
            // its default of true and the next constructor can still latch it.
            _startupProbed = true;
        }
        catch { /* leave the default true */ }
    }

    // First-run chip: 0 = not yet shown. MarkOnboardingShown() returns true only
    // for the first caller, so it may be called unconditionally.
    public long GetOnboardingShownAt() { lock (_lockObject) { return GetSettings().OnboardingShownAt; } }
    public bool MarkOnboardingShown()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Any non-zero timestamp means the chip was already shown, so every caller after the
            // first gets false and nothing is written.
            if (s.OnboardingShownAt != 0) return false;
            // Unix milliseconds, so the stored value is never 0 after this line.
            // ResetOnboardingShown writes 0 to allow the chip to show again.
            s.OnboardingShownAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SaveSettings(s);
            return true;
        }
    }

    // Latches true after the first successful tunnel connect. Never resets here.
    public bool GetHasConnectedOnce() { lock (_lockObject) { return GetSettings().HasConnectedOnce; } }
    public void SetHasConnectedOnce()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // A one-way latch: once true, later calls return before touching the file.
            if (s.HasConnectedOnce) return;
            s.HasConnectedOnce = true;
            SaveSettings(s);
        }
    }

    // Persisted state of the email flow. Flat key/value object inside AppSettings; null value == remove.
    public string? GetEmailValue(string key)
    {
        // Returns null when the dictionary is absent or the key is missing. SetEmailValue removes
        // a key instead of storing null, so a null result always means no entry.
        lock (_lockObject) { return GetSettings().EmailState != null && GetSettings().EmailState!.TryGetValue(key, out var v) ? v : null; }
    }

    public void SetEmailValue(string key, string? value)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            var dict = s.EmailState ??= new Dictionary<string, string>();
            // Removing a key that is not there returns without saving. The ??= above still
            // attaches an empty dictionary to the cached settings, and it is written with the next
            // save.
            if (value == null) { if (!dict.Remove(key)) return; }
            else
            {
                // An equal value for the same key skips the write; any other value is added or
                // replaces the old one.
                if (dict.TryGetValue(key, out var cur) && cur == value) return;
                dict[key] = value;
            }
            SaveSettings(s);
        }
    }

    // Renewal-nudge persisted state: expiry, stages shown, last expired-nudge
    // marker and the current step with its timestamp.
    public (long ExpireTs, int StagesShown, long LastExpiredNudgeTs, int Step, long StepTs) GetRenewalNudgeState()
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
            // The write is skipped only when all five fields match; a change to any single field
            // saves all five together.
            if (s.RenewalExpireTs == expireTs && s.RenewalStagesShown == stages && s.RenewalLastExpiredNudgeTs == lastExpiredNudgeTs
                && s.RenewalStep == step && s.RenewalStepTs == stepTs) return;
            s.RenewalExpireTs = expireTs;
            s.RenewalStagesShown = stages;
            s.RenewalLastExpiredNudgeTs = lastExpiredNudgeTs;
            s.RenewalStep = step;
            s.RenewalStepTs = stepTs;
            SaveSettings(s);
        }
    }

    // The per-key nudge config from the last key verify, stored verbatim.
    public string? GetRenewalNudgesJson()
    {
        lock (_lockObject) { return GetSettings().RenewalNudgesJson; }
    }

    public void SetRenewalNudgesJson(string? json)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Stored verbatim with no parsing, so even JSON that differs only in whitespace counts
            // as a change and is saved.
            if (s.RenewalNudgesJson == json) return;
            s.RenewalNudgesJson = json;
            SaveSettings(s);
        }
    }

    // Diagnostic-engine shared state.

    /// <summary>Unix-ms instant the notify-capability event was reported (0 = never).</summary>
    public long GetNotifyCapabilityReportedTs()
    {
        lock (_lockObject) { return GetSettings().NotifyCapabilityReportedTs; }
    }

    /// <summary>
    /// No check for changes: every call rewrites the file, including calls that pass the same
    /// timestamp.
    /// </summary>
    public void SetNotifyCapabilityReportedTs(long ts)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            s.NotifyCapabilityReportedTs = ts;
            SaveSettings(s);
        }
    }

    /// <summary>The last full service-check set as JSON.</summary>
    public string? GetServiceCheckJson()
    {
        lock (_lockObject) { return GetSettings().ServiceCheckJson; }
    }

    public void SetServiceCheckJson(string? json)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // An equal JSON string skips the write, and null clears the stored check set.
            if (s.ServiceCheckJson == json) return;
            s.ServiceCheckJson = json;
            SaveSettings(s);
        }
    }

    /// <summary>Log-ship state as JSON.</summary>
    public string? GetLogShipJson()
    {
        lock (_lockObject) { return GetSettings().LogShipJson; }
    }

    public void SetLogShipJson(string? json)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            if (s.LogShipJson == json) return;
            s.LogShipJson = json;
            SaveSettings(s);
        }
    }

    // Net-probe "already reported" markers — survives restarts.
    public Dictionary<string, long>? GetNetProbeSent()
    {
        lock (_lockObject)
        {
            var m = GetSettings().NetProbeSent;
            // Returns a copy, so callers can change the result without changing the cached
            // settings until they pass it back to SetNetProbeSent.
            return m == null ? null : new Dictionary<string, long>(m);
        }
    }

    public void SetNetProbeSent(Dictionary<string, long>? sent)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Stores a copy of the input. An empty dictionary is stored as null, so after
            // SetNetProbeSent(new()) GetNetProbeSent returns null, not an empty map.
            settings.NetProbeSent = sent == null || sent.Count == 0 ? null : new Dictionary<string, long>(sent);
            SaveSettings(settings);
        }
    }

    /// <summary>Diagnostics log of what the home-offer evaluation decided.
    /// Blank input clears it.</summary>
    public string? GetHomeOfferDebugJson()
    {
        lock (_lockObject) { return GetSettings().HomeOfferDebugJson; }
    }

    public void SetHomeOfferDebugJson(string? json)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Whitespace-only input is stored as null. Every call saves, with no check for
            // changes.
            s.HomeOfferDebugJson = string.IsNullOrWhiteSpace(json) ? null : json;
            SaveSettings(s);
        }
    }

    /// <summary>Last-successful-build snapshot of the home-offer pool.</summary>
    public string? GetHomeOfferCacheJson()
    {
        lock (_lockObject) { return GetSettings().HomeOfferCacheJson; }
    }

    public void SetHomeOfferCacheJson(string? json)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // An identical snapshot skips the write; null clears the cache.
            if (s.HomeOfferCacheJson == json) return;
            s.HomeOfferCacheJson = json;
            SaveSettings(s);
        }
    }

    /// <summary>Forces the first-run onboarding chip to show again by zeroing
    /// the shown marker — the complement of MarkOnboardingShown.</summary>
    public void ResetOnboardingShown()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // After this save, the next MarkOnboardingShown call returns true again and stamps a
            // new time.
            s.OnboardingShownAt = 0L;
            SaveSettings(s);
        }
    }

    /// <summary>Unix-ms instant of the last verified health check; 0 = never verified.</summary>
    public long GetHealthLastVerifiedTs()
    {
        lock (_lockObject) { return GetSettings().HealthLastVerifiedTs; }
    }

    public void SetHealthLastVerifiedTs(long tsMs)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // An equal timestamp skips the write. Passing 0 marks the health check as never
            // verified.
            if (s.HealthLastVerifiedTs == tsMs) return;
            s.HealthLastVerifiedTs = tsMs;
            SaveSettings(s);
        }
    }

    // Verify-time client routing rule cache.
    public string? GetRoutingConfigJson()
    {
        lock (_lockObject) { return GetSettings().RoutingConfigJson; }
    }

    public void SetRoutingConfigJson(string? json)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // An unchanged JSON string skips the write; any other value, null included, is stored
            // as given.
            if (settings.RoutingConfigJson == json) return;
            settings.RoutingConfigJson = json;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    public string? GetSmartStatusConfigJson()
    {
        lock (_lockObject) { return GetSettings().SmartStatusConfigJson; }
    }

    public void SetSmartStatusConfigJson(string? json)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Same pattern as SetRoutingConfigJson: an equal string returns early, anything else
            // is stored and saved.
            if (settings.SmartStatusConfigJson == json) return;
            settings.SmartStatusConfigJson = json;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    // Atomic Sites-state write: mode + services + domains are saved as one
    // settings.json generation.
    public void SaveSitesState(string routingMode, List<string>? selectedServices, List<string>? customDomains)
    {
        // Sets all three fields and calls SaveSettings once, so the file never holds a new mode
        // with old lists. Calling the separate setters instead would write the file three times.
        // There is no check for changes here.
        lock (_lockObject)
        {
            var settings = GetSettings();
            settings.RoutingMode = routingMode;
            settings.SitesSelectedServices = selectedServices;
            settings.SitesCustomDomains = customDomains;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    public bool GetSmartModeSuppressAgitation()
    {
        lock (_lockObject) { return GetSettings().SmartModeSuppressAgitation; }
    }

    public void SetSmartModeSuppressAgitation(bool suppressed)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // A repeated value returns early, so the log line appears only on a real change.
            if (settings.SmartModeSuppressAgitation == suppressed) return;
            settings.SmartModeSuppressAgitation = suppressed;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo("AppSettingsService", $"Smart mode suppress agitation: {suppressed}");
        }
    }

    // Recurring consent modal — shown count survives restarts
    public int GetRecurringConsentShownCount()
    {
        lock (_lockObject) { return GetSettings().RecurringConsentShownCount; }
    }

    /// <summary>
    /// Increments the persisted "consent modal shown" count.
    /// </summary>
    public void IncrementRecurringConsentShownCount()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Incremented in the shared cached object and then saved; there is no upper bound or
            // reset in this class.
            settings.RecurringConsentShownCount++;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo("AppSettingsService", $"Recurring consent modal shown count: {settings.RecurringConsentShownCount}");
        }
    }

    // VPN conflict warning
    public bool GetVpnConflictWarningSuppressed()
    {
        lock (_lockObject) { return GetSettings().VpnConflictWarningSuppressed; }
    }

    public void SetVpnConflictWarningSuppressed(bool suppressed)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // A repeated value returns before the save and the log line.
            if (settings.VpnConflictWarningSuppressed == suppressed) return;
            settings.VpnConflictWarningSuppressed = suppressed;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo("AppSettingsService", $"VPN conflict warning suppressed: {suppressed}");
        }
    }

    // Dr.Web / other endpoint AV exclusion warning
    public bool GetDrWebExclusionWarningSuppressed()
    {
        lock (_lockObject) { return GetSettings().DrWebExclusionWarningSuppressed; }
    }

    public (bool Suppressed, DateTime? SuppressedAtUtc) GetDrWebExclusionWarningState()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            return (settings.DrWebExclusionWarningSuppressed, settings.DrWebExclusionWarningSuppressedAtUtc);
        }
    }

    public void SetDrWebExclusionWarningSuppressed(bool suppressed)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.DrWebExclusionWarningSuppressed == suppressed) return;
            // The suppression timestamp is computed from the old flag, the new flag, the old
            // timestamp and the current UTC time before the flag is overwritten, so the helper
            // still sees the previous state.
            settings.DrWebExclusionWarningSuppressedAtUtc = ProblemDiagnosticContext.SuppressedAtAfterChange(
                previous: settings.DrWebExclusionWarningSuppressed,
                current: suppressed,
                previousSuppressedAtUtc: settings.DrWebExclusionWarningSuppressedAtUtc,
                utcNow: DateTime.UtcNow);
            settings.DrWebExclusionWarningSuppressed = suppressed;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo("AppSettingsService", $"Dr.Web exclusion warning suppressed: {suppressed}");
        }
    }

    // Backend-managed geo-restriction (geop_allowed_by_backend)
    public bool GetGeopAllowedByBackend()
    {
        lock (_lockObject) { return GetSettings().GeopAllowedByBackend; }
    }

    public void SetGeopAllowedByBackend(bool allowed)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // A repeated value skips the write.
            if (settings.GeopAllowedByBackend == allowed) return;
            settings.GeopAllowedByBackend = allowed;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    // ==================== GeoIP auto-download ====================

    public string? GetGeoipCachedVersion()
    {
        lock (_lockObject) { return GetSettings().GeoipCachedVersion; }
    }

    public void SetGeoipCachedVersion(string? version)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // An equal version string skips the write; null clears the stored version.
            if (settings.GeoipCachedVersion == version) return;
            settings.GeoipCachedVersion = version;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    // ==================== Info alert state/cache ====================

    /// <summary>
    /// Persisted id|shownAt string: "" = normal, "id|0" = acknowledged,
    /// "id|ms" = Snoozed-window end.
    /// </summary>
    public string? GetInfoAlertState()
    {
        lock (_lockObject) { return GetSettings().InfoAlertState; }
    }

    public void SetInfoAlertState(string? state)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // An equal state string skips the write.
            if (settings.InfoAlertState == state) return;
            settings.InfoAlertState = state;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>Cached raw alert JSON + when it was fetched.</summary>
    public (string? Json, long Ms) GetInfoAlertCache()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Ms is the Unix-millisecond fetch time set by SetInfoAlertCache, and 0 after a clear.
            return (settings.InfoAlertCache, settings.InfoAlertCacheAt);
        }
    }

    public void SetInfoAlertCache(string? json)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (json == null)
            {
                // Clearing a cache that is already clear returns without a write. Every non-null
                // call saves and restamps the fetch time, even when the JSON is identical, so the
                // timestamp tracks the latest fetch.
                if (settings.InfoAlertCache == null && settings.InfoAlertCacheAt == 0) return;
                settings.InfoAlertCache = null;
                settings.InfoAlertCacheAt = 0;
            }
            else
            {
                settings.InfoAlertCache = json;
                settings.InfoAlertCacheAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>Payment status snapshot JSON.</summary>
    public string? GetPaymentSnapshot()
    {
        lock (_lockObject) { return GetSettings().PaymentSnapshot; }
    }

    public void SetPaymentSnapshot(string? json)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // An identical snapshot skips the write; null clears it.
            if (settings.PaymentSnapshot == json) return;
            settings.PaymentSnapshot = json;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    #region Private Helper Methods

    /// <summary>
    /// Get cached settings (uses static cache)
    /// </summary>
    private AppSettings GetSettings()
    {
        // Takes no lock of its own. Every caller in this class already holds _lockObject, which
        // keeps the check and the load together.
        if (_cachedSettings != null)
        {
            return _cachedSettings!;
        }

        LoadSettings();
        // LoadSettings assigns a non-null cache on each path shown below, so this fallback only
        // matters if the cache is still null after it.
        return _cachedSettings ?? new AppSettings();
    }

    /// <summary>
    /// Load settings from file
    /// </summary>
    private void LoadSettings()
    {
        // Never creates the file. A missing or empty file only yields default settings in memory,
        // and the first SaveSettings call writes the file to disk.
        lock (_lockObject)
        {
            try
            {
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

                // Case-insensitive matching lets keys load even when their casing differs from the
                // property names that SaveSettings writes.
                _cachedSettings = JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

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
                // Any read or parse error, such as malformed JSON, replaces the cache with
                // defaults. The file on disk is left as it is until the next save overwrites it.
                _cachedSettings = new AppSettings();
            }
        }
    }

    /// <summary>
    /// Save settings to file (atomic write with temp file)
    /// </summary>
    private void SaveSettings(AppSettings settings)
    {
        // The caller must hold _lockObject, because this method replaces the static cache and
        // reuses one fixed temp path. Failures are logged and not thrown, so callers always
        // continue with the object they changed.
        try
        {
            // Indented output with default property names; LoadSettings reads it back with
            // case-insensitive matching.
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Atomic write: write to temp file, then rename
            var tempPath = _settingsFilePath + ".tmp";
            
            try
            {
                // The temp file sits next to the target with a fixed .tmp suffix, and a leftover
                // from an earlier run is overwritten here.
                File.WriteAllText(tempPath, json);

                // Replace old file in one step if it exists
                if (File.Exists(_settingsFilePath))
                {
                    // File.Replace swaps the temp file into place with no backup file, because the
                    // third argument is null. File.Move with overwrite handles the first save,
                    // when there is no target yet.
                    File.Replace(tempPath, _settingsFilePath, null);
                }
                else
                {
                    // Rename temp file to settings file
                    File.Move(tempPath, _settingsFilePath, true);
                }
                
                // Update cache
                _cachedSettings = settings;

                _logger.LogInfo("AppSettingsService", "Settings saved successfully (atomic write)");
            }
            catch
            {
                // Fallback to direct write if atomic operation fails
                _logger.LogWarning("AppSettingsService", "Atomic write failed, attempting direct write as fallback");
                
                try
                {
                    // Clean up temp file if it exists
                    if (File.Exists(tempPath))
                    {
                        // Removes any leftover temp file before the direct write. A failed delete
                        // is ignored so that it cannot block the fallback.
                        try { File.Delete(tempPath); } catch { }
                    }
                    
                    // Fallback: the same JSON is written straight to the settings path, and the
                    // cache is updated only if that write succeeds.
                    File.WriteAllText(_settingsFilePath, json);
                    _cachedSettings = settings;
                    _logger.LogInfo("AppSettingsService", "Settings saved successfully (fallback direct write)");
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogError("AppSettingsService", "Failed to save settings (both atomic and fallback)", fallbackEx);
                    // Rethrown only as far as the outer catch, which logs the error again and
                    // returns, so SaveSettings itself does not throw for write failures.
                    throw;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("AppSettingsService", "Critical error saving settings", ex);
            // Don't throw to prevent app crashes - log and continue with cached settings
        }
    }

    #endregion
}
