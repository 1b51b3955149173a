/*
 * Persists one shared settings object as indented JSON in a settings.json file in a per-user
 * application-data folder, and every public getter and setter goes through the private
 * GetSettings, LoadSettings and SaveSettings. The cached settings object and the lock are static,
 * so all instances read and change the same AppSettings in memory. The first constructor call
 * copies a legacy settings file across when needed, records whether any earlier file existed, and
 * loads the cache. Each setter takes the lock, edits the cached object in place, usually returns
 * early when the value has not changed, often stamps LastUpdated, and then rewrites the whole
 * file. Only the support link and the resolver snapshot pass through the EncryptionService, on the
 * way in and on the way out.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using TalriRia.Services.Security;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services;

/// <summary>
/// Service for managing application settings with file persistence and atomic writes
/// </summary>
public class AppSettingsService : Email.IEmailKeyValueStore, ILaunchPageMemory
{
    /// <summary>
    /// Full path of settings.json, fixed in the constructor and used by every load and save this
    /// instance makes.
    /// </summary>
    private readonly string _settingsFilePath;
    private readonly FileLogger _logger;
    /// <summary>
    /// Encrypts and decrypts the support link and the resolver snapshot; no other value goes
    /// through it.
    /// </summary>
    private readonly EncryptionService _encryptionService;
    /// <summary>
    /// Static lock that guards the shared cache across every instance and thread. Every public
    /// member takes it before touching settings, and LoadSettings takes it again, which works
    /// because a C# lock is reentrant on the same thread.
    /// </summary>
    private static readonly object _lockObject = new();
    /// <summary>
    /// Settings object shared by the whole process, null until the first load. After that it is
    /// replaced only by LoadSettings or by a successful write in SaveSettings.
    /// </summary>
    private static AppSettings? _cachedSettings;

    /// <summary>
    /// True if the settings file already existed when this process first probed
    /// it (first instantiation) — i.e., prior history is present. False means
    /// this looks like a fresh install / deleted data (P6). Process-lifetime.
    /// </summary>
    public static bool SettingsFileExistedAtStartup { get; private set; } = true;

    /// <summary>
    /// Set by whichever runs first, the constructor or ProbeFreshInstall, so the existence check
    /// happens at most once per successful probe.
    /// </summary>
    private static bool _startupProbed;
    
    /// <summary>
    /// The steps run in a fixed order: create the folder, migrate, probe, then load. The probe
    /// therefore sees a file that migration just copied, and the load reads it.
    /// </summary>
    public AppSettingsService(EncryptionService? encryptionService = null)
    {
        _logger = FileLogger.Instance;
        // A caller can pass in an encryption service to share it; otherwise each instance builds
        // its own.
        _encryptionService = encryptionService ?? new EncryptionService();
        
        // Store in AppData for persistence across updates
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        var settingsDir = Path.Combine(appDataPath, "TalriRia");
        
        // Ensure directory exists
        if (!Directory.Exists(settingsDir))
        {
            // The folder must exist before the migration copy and before any save, because neither
            // of them creates missing folders.
            Directory.CreateDirectory(settingsDir);
            _logger.LogInfo(nameof(AppSettingsService), $"Created settings directory: {settingsDir}");
        }

        // One-time migration: MivoVex → TalriRia (settings.json only).
        // Copy (not Move) so an old install still finds its data on a downgrade / partial update;
        // the new folder wins on subsequent launches since it already exists.
        var legacyDir = Path.Combine(appDataPath, "MivoVex");
        var legacySettings = Path.Combine(legacyDir, "settings.json");
        var newSettings = Path.Combine(settingsDir, "settings.json");
        // Migration runs only when the legacy file exists and the new one does not. Once any
        // settings.json exists in the new folder, the legacy file is never read again by the
        // constructor.
        if (File.Exists(legacySettings) && !File.Exists(newSettings))
        {
            try
            {
                // Copies without overwrite; the check above ensures the target was absent when it
                // was checked.
                File.Copy(legacySettings, newSettings);
                _logger.LogInfo(nameof(AppSettingsService), "Migrated settings.json from MivoVex to TalriRia");
            }
            catch (Exception ex)
            {
                // A failed copy is only logged, and the service then starts as if there had been
                // no prior file.
                _logger.LogWarning(nameof(AppSettingsService), $"Failed to migrate settings: {ex.Message}");
            }
        }

        // Same path as newSettings above, built again for the field.
        _settingsFilePath = Path.Combine(settingsDir, "settings.json");
        // Probe fresh-install state once per process: is there a settings file at all
        // BEFORE defaults are materialized? Any file = prior history (P6 D10 wipe guard).
        if (!_startupProbed)
        {
            // This probe runs after the migration copy, so a legacy file that was just copied also
            // counts as prior history here.
            _startupProbed = true;
            SettingsFileExistedAtStartup = File.Exists(_settingsFilePath);
        }
        _logger.LogInfo(nameof(AppSettingsService), $"Settings file path: {_settingsFilePath} (existed at startup: {SettingsFileExistedAtStartup})");
        
        // Load settings into cache if not already loaded
        lock (_lockObject)
        {
            // Only the first instance loads from disk. Later instances reuse the static cache even
            // though each one has its own path field.
            if (_cachedSettings == null)
            {
                LoadSettings();
            }
        }
    }
    
    /// <summary>
    /// Get saved support link from API (decrypted from encrypted storage)
    /// </summary>
    public string? GetSupportLink()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            
            try
            {
                // Try encrypted format first
                if (!string.IsNullOrEmpty(settings.SupportLinkApiEncrypted))
                {
                    // The encrypted value takes priority. If decrypting it throws, the catch below
                    // returns null and the method does not fall back to the plaintext field.
                    var decrypted = _encryptionService.DecryptData(settings.SupportLinkApiEncrypted);
                    _logger.LogSafe(nameof(AppSettingsService), "✓ GetSupportLink: present (decrypted from encrypted storage)");
                    return decrypted;
                }
                
                // Fallback to legacy plain format (for migration)
                if (!string.IsNullOrEmpty(settings.SupportLinkApi))
                {
                    _logger.LogInfo(nameof(AppSettingsService), "GetSupportLink: using legacy plaintext format (will be migrated on save)");
                    // Legacy plaintext is returned as it is and is removed only when
                    // SaveSupportLink next writes a changed link.
                    return settings.SupportLinkApi;
                }
                
                _logger.LogSafe(nameof(AppSettingsService), "GetSupportLink: null");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(nameof(AppSettingsService), "Failed to decrypt support link", ex);
                // Any decryption failure ends as null, so callers cannot tell a corrupt stored
                // value from an absent one.
                return null;
            }
        }
    }
    
    /// <summary>
    /// Save support link from API (encrypted with DPAPI)
    /// </summary>
    public void SaveSupportLink(string supportLink)
    {
        // Null, empty or whitespace input is ignored with a warning, so this method never clears a
        // stored link.
        if (string.IsNullOrWhiteSpace(supportLink))
        {
            _logger.LogWarning(nameof(AppSettingsService), "Attempted to save empty support link");
            return;
        }
        
        lock (_lockObject)
        {
            // GetSettings runs inside the lock, so the comparison below and the save both see one
            // consistent object.
            var settings = GetSettings();
            
            try
            {
                // Check if value is changing (compare plain text)
                string? currentPlain = null;
                
                // Try to get current value from encrypted format
                if (!string.IsNullOrEmpty(settings.SupportLinkApiEncrypted))
                {
                    try
                    {
                        // A failed decrypt leaves currentPlain null. That compares unequal to any
                        // non-empty link, so the value is encrypted again and rewritten.
                        currentPlain = _encryptionService.DecryptData(settings.SupportLinkApiEncrypted);
                    }
                    catch { /* ignore decrypt error, will re-encrypt */ }
                }
                
                // Fallback to legacy format
                if (string.IsNullOrEmpty(currentPlain) && !string.IsNullOrEmpty(settings.SupportLinkApi))
                {
                    // Also covers an encrypted value that decrypted to an empty string, so the
                    // plaintext field is then used for the comparison.
                    currentPlain = settings.SupportLinkApi;
                }
                
                // The comparison is ordinal and case-sensitive, so links that differ only in
                // letter case count as a change and trigger a write.
                if (currentPlain == supportLink)
                {
                    _logger.LogInfo(nameof(AppSettingsService), "Support link unchanged, skipping save");
                    return;
                }
                
                // Encrypt and save
                settings.SupportLinkApiEncrypted = _encryptionService.EncryptData(supportLink);
                // Clearing the plaintext field on every changed save means only the encrypted form
                // is written to the file from then on.
                settings.SupportLinkApi = null; // Clear legacy plain text
                settings.SupportLinkApiVersion = "1.0";
                settings.LastUpdated = DateTime.UtcNow;
                
                SaveSettings(settings);
                _logger.LogSafe(nameof(AppSettingsService), "✓ Support link saved (encrypted)");
            }
            catch (Exception ex)
            {
                _logger.LogError(nameof(AppSettingsService), "Failed to save support link", ex);
                // Rethrows encryption errors and other errors raised inside this block. A failure
                // inside SaveSettings is caught there and never reaches this catch.
                throw;
            }
        }
    }
    
    /// <summary>
    /// Get saved conditions link from API
    /// </summary>
    public string? GetConditionsLink()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            _logger.LogSafe(nameof(AppSettingsService), $"GetConditionsLink: {(string.IsNullOrEmpty(settings.ConditionsLinkApi) ? "null" : "present")}");
            // Returned without decryption; unlike the support link, this link is stored as plain
            // text.
            return settings.ConditionsLinkApi;
        }
    }
    
    /// <summary>
    /// Save conditions link from API
    /// </summary>
    public void SaveConditionsLink(string conditionsLink)
    {
        // Blank input is ignored, so this method cannot clear a stored conditions link.
        if (string.IsNullOrWhiteSpace(conditionsLink))
        {
            _logger.LogWarning(nameof(AppSettingsService), "Attempted to save empty conditions link");
            return;
        }
        
        lock (_lockObject)
        {
            var settings = GetSettings();
            
            // Check if value is changing
            if (settings.ConditionsLinkApi == conditionsLink)
            {
                _logger.LogInfo(nameof(AppSettingsService), "Conditions link unchanged, skipping save");
                return;
            }
            
            settings.ConditionsLinkApi = conditionsLink;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogSafe(nameof(AppSettingsService), "✓ Conditions link saved");
        }
    }

    /// <summary>Last /config netLocal override (may be empty) — default applies only when null.</summary>
    public string? GetNetLocalDevice() { lock (_lockObject) return GetSettings().NetLocalDevice; }

    /// <summary>
    /// Peer counterpart of GetNetLocalDevice; null and an empty string are kept distinct.
    /// </summary>
    public string? GetNetLocalPeer() { lock (_lockObject) return GetSettings().NetLocalPeer; }

    /// <summary>Persists the local-network override lines (null = keep "no value" semantics).</summary>
    public void SetNetLocalOverride(string? devLines, string? prtLines)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Both values are stored exactly as given, including null. There is no equality check,
            // so the file is rewritten even when nothing changed.
            settings.NetLocalDevice = devLines;
            settings.NetLocalPeer = prtLines;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>FAQ cache; null on first launch.</summary>
    public List<FaqItem>? GetFaq() { lock (_lockObject) return GetSettings().FaqCache; }

    /// <summary>
    /// Replaces the whole FAQ list and always rewrites the file; a null list logs a count of 0.
    /// </summary>
    public void SaveFaq(List<FaqItem> faq)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            settings.FaqCache = faq;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogSafe(nameof(AppSettingsService), $"✓ FAQ saved ({faq?.Count ?? 0} items)");
        }
    }

    /// <summary>Dismissed update version id.</summary>
    public string? GetDismissedUpdateId() { lock (_lockObject) return GetSettings().DismissedUpdateId; }

    /// <summary>
    /// Null clears the dismissal. The comparison is ordinal, so ids such as "2.1" and "2.1.0" count
    /// as different and cause a write.
    /// </summary>
    public void SetDismissedUpdateId(string? id)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Guard: no need to rewrite settings.json if already dismissed the same version
            if (settings.DismissedUpdateId == id) return;
            settings.DismissedUpdateId = id;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    public string? GetPostUpdateNotifiedVersion() { lock (_lockObject) return GetSettings().PostUpdateNotifiedVersion; }

    /// <summary>
    /// Same guarded pattern as SetDismissedUpdateId, keyed on the version last recorded as
    /// notified.
    /// </summary>
    public void SetPostUpdateNotifiedVersion(string? version)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Guard: no need to rewrite settings.json if already recorded for this version
            if (settings.PostUpdateNotifiedVersion == version) return;
            settings.PostUpdateNotifiedVersion = version;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>Support config cache (quick-reply chips); null = use built-in defaults.</summary>
    public SupportConfig? GetSupportConfig() { lock (_lockObject) return GetSettings().SupportConfigCache; }

    /// <summary>
    /// Null is accepted and stored, which the getter's contract treats as "use built-in defaults".
    /// There is no same-value check, so every call writes.
    /// </summary>
    public void SaveSupportConfig(SupportConfig? cfg)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            settings.SupportConfigCache = cfg;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogSafe(nameof(AppSettingsService), $"✓ SupportConfig saved (quick={cfg?.QuickReplies?.Count ?? 0})");
        }
    }

    /// <summary>Pref-B flag — key changed while backgrounded, show modal on next window activate.</summary>
    public bool GetConfigurationChangedFlag()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            _logger.LogSafe(nameof(AppSettingsService), $"GetConfigurationChangedFlag: {settings.ConfigurationChangedWhileBackground}");
            return settings.ConfigurationChangedWhileBackground;
        }
    }
    
    /// <summary>
    /// Only a real flip of the flag writes the file, so repeated Set(true) calls while in the
    /// background cost a single write.
    /// </summary>
    public void SetConfigurationChangedFlag(bool value)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            
            if (settings.ConfigurationChangedWhileBackground == value)
            {
                _logger.LogInfo(nameof(AppSettingsService), "Configuration changed flag unchanged, skipping save");
                return;
            }
            
            settings.ConfigurationChangedWhileBackground = value;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), $"Configuration changed flag saved: {value}");
        }
    }
    
    /// <summary>
    /// Get current VPN Key's AmneziaWG [Interface] Address (e.g. "10.8.1.5/32") for distribution link
    /// </summary>
    public string? GetCurrentVpnKeyIP()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            _logger.LogSafe(nameof(AppSettingsService), $"GetCurrentVpnKeyIP: {(settings.CurrentVpnKeyIP != null ? "present" : "null")}");
            return settings.CurrentVpnKeyIP;
        }
    }
    
    /// <summary>
    /// Save current VPN Key AmneziaWG [Interface] Address
    /// </summary>
    public void SaveCurrentVpnKeyIP(string? keyIP)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            
            // Null is a valid value and equals a stored null, so clearing twice writes only once.
            if (settings.CurrentVpnKeyIP == keyIP)
            {
                _logger.LogInfo(nameof(AppSettingsService), "Current VPN Key IP unchanged, skipping save");
                return;
            }
            
            settings.CurrentVpnKeyIP = keyIP;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), "Current VPN Key IP saved");
        }
    }

    /// <summary>P6-MUL: persisted selected-key identity (re-select same key after relaunch).</summary>
    public string? GetCurrentVpnKeyId()
    {
        // Read without logging, unlike the IP getter above.
        lock (_lockObject) { return GetSettings().CurrentVpnKeyId; }
    }

    public void SaveCurrentVpnKeyId(string? keyId)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Ordinal string comparison; a null id clears the stored identity.
            if (settings.CurrentVpnKeyId == keyId) return;
            settings.CurrentVpnKeyId = keyId;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), "Current VPN Key identity saved");
        }
    }

    /// <summary>
    /// Get selected theme
    /// </summary>
    public AppTheme GetTheme()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            _logger.LogInfo(nameof(AppSettingsService), $"GetTheme: {settings.Theme}");
            return settings.Theme;
        }
    }
    
    /// <summary>
    /// Save selected theme
    /// </summary>
    public void SetTheme(AppTheme theme)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            
            // Enum equality; an unchanged theme skips both the write and the LastUpdated stamp.
            if (settings.Theme == theme)
            {
                _logger.LogInfo(nameof(AppSettingsService), "Theme unchanged, skipping save");
                return;
            }
            
            settings.Theme = theme;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), $"Theme saved: {theme}");
        }
    }
    
    /// <summary>
    /// Get saved window size
    /// </summary>
    public (double Width, double Height)? GetWindowSize()
    {
        lock (_lockObject)
        {
            // A size with a missing dimension, or one stored under any other WindowSizeSchema
            // value, gives null. For example, 1024x700 stored with schema 6 returns null, and the
            // caller uses its default size.
            var settings = GetSettings();
            // Only sizes saved under window-size schema v7 are honored; older ones fall back to the default size.
            if (settings.WindowWidth.HasValue && settings.WindowHeight.HasValue &&
                settings.WindowSizeSchema == 7)
            {
                _logger.LogInfo(nameof(AppSettingsService), $"GetWindowSize: {settings.WindowWidth}x{settings.WindowHeight}");
                return (settings.WindowWidth.Value, settings.WindowHeight.Value);
            }

            _logger.LogInfo(nameof(AppSettingsService), "GetWindowSize: null (using default)");
            return null;
        }
    }
    
    /// <summary>
    /// Null means the normal-update prompt has never been recorded as shown.
    /// </summary>
    public DateTime? GetNormalUpdateLastShownTime()
    {
        lock (_lockObject)
        {
            return GetSettings().NormalUpdateLastShownTime;
        }
    }

    /// <summary>
    /// Writes on every call, even with the same value; null clears the stored time.
    /// </summary>
    public void SetNormalUpdateLastShownTime(DateTime? value)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            settings.NormalUpdateLastShownTime = value;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), $"Normal update last shown time saved: {value}");
        }
    }

    /// <summary>
    /// Save window size
    /// </summary>
    public void SaveWindowSize(double width, double height)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();

            // Size unchanged (1px tolerance) AND already on schema v7 ⇒ skip the disk write. Still rewrite once when WindowSizeSchema != 7 so the schema is persisted.
            if (settings.WindowWidth.HasValue && settings.WindowHeight.HasValue &&
                settings.WindowSizeSchema == 7 &&
                Math.Abs(settings.WindowWidth.Value - width) < 1.0 &&
                Math.Abs(settings.WindowHeight.Value - height) < 1.0)
            {
                _logger.LogInfo(nameof(AppSettingsService), "Window size unchanged, skipping save");
                return;
            }

            // Worked example under schema 7: stored 800.4 and new 800.9 differ by 0.5, so the save
            // above is skipped. A new width of 801.4 differs by exactly 1.0, which is not below
            // the tolerance, so it reaches this point and is saved.
            settings.WindowWidth = width;
            settings.WindowHeight = height;
            // Stamping schema value 7 here is what makes GetWindowSize accept this size on a later
            // launch.
            settings.WindowSizeSchema = 7;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), $"Window size saved: {width}x{height}");
        }
    }
    
    public bool GetSmartModeEnabled()
    {
        lock (_lockObject)
        {
            return GetSettings().SmartModeEnabled;
        }
    }

    public void SetSmartModeEnabled(bool enabled)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Writes only when the flag actually flips, and LastUpdated is stamped only then.
            if (settings.SmartModeEnabled == enabled) return;
            settings.SmartModeEnabled = enabled;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), $"Smart mode enabled: {enabled}");
        }
    }

    /// <summary>
    /// Get current routing mode for sites panel.
    /// </summary>
    public string GetRoutingMode()
    {
        // Returned as stored; ApplyModeExperimentOnce treats a null value here as "full".
        lock (_lockObject) return GetSettings().RoutingMode;
    }

    /// <summary>True once the user has ever had Smart Routing ON (durable, write-only).</summary>
    public bool GetEverUsedSmartRouting()
    {
        lock (_lockObject) return GetSettings().EverUsedSmartRouting;
    }

    /// <summary>Record (once) that Smart Routing was ON. Write-only.</summary>
    public void SetEverUsedSmartRouting()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Once true it is never reset by any method in this class, so later calls return
            // without writing.
            if (settings.EverUsedSmartRouting) return;
            settings.EverUsedSmartRouting = true;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>
    /// One-shot mode experiment: on first call, flip a Full user to Smart mode.
    /// Returns the PREVIOUS mode when the flip happened, else null.
    /// </summary>
    public string? ApplyModeExperimentOnce()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // After the first call the flag stays set, so every later call returns null at once,
            // whatever the current mode.
            if (settings.ModeExperimentApplied) return null;
            // Set before the mode check, so a user already in another mode is also marked done and
            // will never be flipped later.
            settings.ModeExperimentApplied = true; // one-shot: never re-rolls
            // A missing mode counts as "full": a null mode gives previous = "full", the mode is
            // flipped to "smart", and "full" is returned.
            var previous = settings.RoutingMode ?? "full";
            if (previous != "full")
            {
                // Already non-Full — no flip.
                settings.LastUpdated = DateTime.UtcNow;
                // This save stores only the applied flag, so the one-shot rule still holds after a
                // restart.
                SaveSettings(settings);
                return null;
            }
            // Records the mode before the flip; this method only records it and never restores it.
            settings.PreExperimentMode = previous;
            settings.RoutingMode = "smart";
            // Both the mode string and the smart-mode boolean are set, so the two agree after the
            // flip.
            settings.SmartModeEnabled = true;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            // "full" is the only non-null value this method can return.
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
            // Null is a valid verdict and clears the stored one; an unchanged verdict skips the
            // write.
            if (settings.LastSmartVerdict == verdict) return;
            settings.LastSmartVerdict = verdict;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }
    /// <summary>Services selected in the sites panel.</summary>
    public List<string> GetSitesSelectedServices()
    {
        lock (_lockObject) return GetSettings().SitesSelectedServices;
    }

    /// <summary>
    /// Replaces the stored list with no equality check, so every call writes the file.
    /// </summary>
    public void SetSitesSelectedServices(List<string> selectedServices)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            settings.SitesSelectedServices = selectedServices;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>Catalog service keys already announced (first-sight baseline to skip existing).</summary>
    public List<string> GetSeenServiceKeys()
    {
        lock (_lockObject) return GetSettings().SeenServiceKeys;
    }

    /// <summary>
    /// Full replacement of the announced-keys list with no same-value check; every call writes.
    /// </summary>
    public void SetSeenServiceKeys(List<string> keys)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            settings.SeenServiceKeys = keys;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>
    /// Null text fields come back as empty strings, so callers never see null text. The visibility
    /// flag and timestamp are returned as stored.
    /// </summary>
    public (string title, string message, string btnText, string btnType, string btnLink, bool btnVisible, long textsTs) GetMainCardCache()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            return (settings.CardTitle ?? "", settings.CardMessage ?? "", settings.CardBtnText ?? "",
                settings.CardBtnType ?? "", settings.CardBtnLink ?? "", settings.CardBtnVisible, settings.CardTextsTs);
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
            // Unix epoch milliseconds taken at save time, returned as textsTs by GetMainCardCache.
            settings.CardTextsTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>True only after the user explicitly Done'd the panel.</summary>
    public bool GetSitesUserSelected()
    {
        lock (_lockObject) return GetSettings().SitesUserSelected;
    }

    public void SetSitesUserSelected(bool value)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.SitesUserSelected == value) return;
            settings.SitesUserSelected = value;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>
    /// Filled together with the routing mode and selected services by SaveSitesState.
    /// </summary>
    public List<string> GetSitesCustomDomains()
    {
        lock (_lockObject) return GetSettings().SitesCustomDomains;
    }

    /// <summary>Encrypted resolver snapshot (raw JSON); null if none.</summary>
    public string? GetResolverState()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Null or empty means there is no snapshot, and decryption is skipped.
            if (string.IsNullOrEmpty(settings.ResolverStateEncrypted)) return null;
            try
            {
                return _encryptionService.DecryptData(settings.ResolverStateEncrypted);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(nameof(AppSettingsService), $"Failed to decrypt resolver state: {ex.Message}");
                // A snapshot that cannot be decrypted is treated as absent rather than raised to
                // the caller.
                return null;
            }
        }
    }

    /// <summary>Persist encrypted resolver snapshot (single blob).</summary>
    public void SaveResolverState(string stateJson)
    {
        // Blank input is ignored, so this method cannot clear an existing snapshot.
        if (string.IsNullOrWhiteSpace(stateJson)) return;
        lock (_lockObject)
        {
            var settings = GetSettings();
            try
            {
                if (!string.IsNullOrEmpty(settings.ResolverStateEncrypted))
                {
                    try
                    {
                        // The write is skipped only when the stored snapshot decrypts to exactly
                        // the same JSON text. A decrypt failure falls through, so the snapshot is
                        // encrypted again and overwritten.
                        if (_encryptionService.DecryptData(settings.ResolverStateEncrypted) == stateJson) return;
                    }
                    catch { /* re-encrypt */ }
                }
                settings.ResolverStateEncrypted = _encryptionService.EncryptData(stateJson);
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
            }
            catch (Exception ex)
            {
                // Encryption failures are logged as a warning and not rethrown, unlike in
                // SaveSupportLink.
                _logger.LogWarning(nameof(AppSettingsService), $"Failed to persist resolver state: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Drops the cached profile when it is in a legacy format that needs wiping.
    /// Safe to call every launch: no-op once wiped or when there is no cached profile.
    /// </summary>
    public bool ClearLegacyProfileCache()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // LegacyProfileCache.NeedsWipe alone decides whether the stored profile blob must go.
            // When it says no, nothing is written and false is returned.
            if (!TalriRia.Services.Avatar.LegacyProfileCache.NeedsWipe(settings.ProfileCacheEncrypted))
                return false;
            try
            {
                settings.ProfileCacheEncrypted = null;
                settings.LastUpdated = DateTime.UtcNow;
                SaveSettings(settings);
                // True tells the caller that a wipe was applied during this call.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(nameof(AppSettingsService), $"Failed to wipe profile cache: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>(active, sub_expire_ts, server_time_offset_sec) cached subscription state.</summary>
    public (int active, long expireTs, long offsetSec) GetSubStateCache()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // The three cached values come back as one tuple, so callers read them all under a
            // single lock.
            return (s.SubActiveCached, s.SubExpireTsCached, s.ServerTimeOffsetSecCached);
        }
    }

    public void SetSubStateCache(int active, long expireTs, long offsetSec)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // All three values must match for the write to be skipped; a change in any one
            // rewrites all three. This path does not stamp LastUpdated.
            if (s.SubActiveCached == active && s.SubExpireTsCached == expireTs && s.ServerTimeOffsetSecCached == offsetSec) return;
            s.SubActiveCached = active; s.SubExpireTsCached = expireTs; s.ServerTimeOffsetSecCached = offsetSec;
            SaveSettings(s);
        }
    }

    /// <summary>
    /// Last shown home-layout hints. null fields = never shown.
    /// </summary>
    public (bool? chip, bool? emailRow) GetHomeLayoutHints()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Each hint is a nullable bool with three states: null means never shown, true means
            // shown as visible, false means shown as hidden.
            return (s.HomeHintChip, s.HomeHintEmailRow);
        }
    }

    /// <summary>
    /// Nullable equality treats null as equal to null and true or false as unequal to null, so the
    /// first report of either value writes once.
    /// </summary>
    public void SetHomeChipHint(bool? visible) { lock (_lockObject) { var s = GetSettings(); if (s.HomeHintChip == visible) return; s.HomeHintChip = visible; SaveSettings(s); } }
    /// <summary>
    /// Same guarded pattern as SetHomeChipHint, for the email-row hint.
    /// </summary>
    public void SetHomeEmailRowHint(bool? visible) { lock (_lockObject) { var s = GetSettings(); if (s.HomeHintEmailRow == visible) return; s.HomeHintEmailRow = visible; SaveSettings(s); } }

    /// <summary>Probe fresh-install state before any instance exists: settings in the current or the legacy folder = prior history.</summary>
    public static void ProbeFreshInstall()
    {
        // Static and needs no instance, so it can run before the first constructor. Once either
        // path has probed, it does nothing.
        if (_startupProbed) return;
        try
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            // Unlike the constructor probe, this also counts a file in the legacy folder, because
            // the migration copy has not run yet at this point.
            SettingsFileExistedAtStartup = File.Exists(Path.Combine(appDataPath, "TalriRia", "settings.json"))
                || File.Exists(Path.Combine(appDataPath, "MivoVex", "settings.json"));
            // Set only after both checks succeed. If they throw, the flag stays false and the
            // constructor probes again.
            _startupProbed = true;
        }
        catch { }
    }

    /// <summary>
    /// Zero means onboarding was never shown; any other value is the epoch milliseconds of the
    /// first show.
    /// </summary>
    public long GetOnboardingShownAt()
    {
        lock (_lockObject) return GetSettings().OnboardingShownAt;
    }

    /// <summary>Marks onboarding as shown; returns false if it was already shown.</summary>
    public bool MarkOnboardingShown()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Zero is the only "not yet shown" value. The first caller records the time and gets
            // true; every later caller gets false until ResetOnboardingShown sets it back to 0.
            if (s.OnboardingShownAt != 0) return false;
            s.OnboardingShownAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SaveSettings(s);
            return true;
        }
    }

    public bool GetHasConnectedOnce()
    {
        lock (_lockObject) return GetSettings().HasConnectedOnce;
    }

    public void SetHasConnectedOnce()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // One-way latch: no method here sets it back to false.
            if (s.HasConnectedOnce) return;
            s.HasConnectedOnce = true;
            SaveSettings(s);
        }
    }

    public long GetNotifyCapabilityReportedTs()
    {
        lock (_lockObject) { return GetSettings().NotifyCapabilityReportedTs; }
    }

    /// <summary>
    /// Writes on every call, even when the timestamp is unchanged.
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

    /// <summary>Opaque JSON blobs (callers own parsing); same-value guard prevents redundant writes.</summary>
    public string GetServiceCheckJson() { lock (_lockObject) return GetSettings().ServiceCheckJson; }
    /// <summary>
    /// Ordinal comparison of the full JSON text, so differences in whitespace or key order count as
    /// changes and trigger a write.
    /// </summary>
    public void SetServiceCheckJson(string json) { lock (_lockObject) { var s = GetSettings(); if (s.ServiceCheckJson == json) return; s.ServiceCheckJson = json; SaveSettings(s); } }
    public string GetLogShipJson() { lock (_lockObject) return GetSettings().LogShipJson; }
    /// <summary>
    /// Same same-value guard as SetServiceCheckJson.
    /// </summary>
    public void SetLogShipJson(string json) { lock (_lockObject) { var s = GetSettings(); if (s.LogShipJson == json) return; s.LogShipJson = json; SaveSettings(s); } }

    /// <summary>Per-host net_probe dedup ledger — survives restarts so the same site isn't re-reported later.</summary>
    public Dictionary<string, long>? GetNetProbeSent()
    {
        // Returns a copy, so callers can edit the map without changing the cached settings outside
        // the lock. Returns null when nothing has been recorded.
        lock (_lockObject) { var m = GetSettings().NetProbeSent; return m == null ? null : new Dictionary<string, long>(m); }
    }
    public void SetNetProbeSent(Dictionary<string, long>? sent)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // A null or empty map is stored as null, so passing an empty map and then calling
            // GetNetProbeSent gives null, not an empty map. Any other map is copied before it is
            // stored.
            s.NetProbeSent = sent == null || sent.Count == 0 ? null : new Dictionary<string, long>(sent);
            SaveSettings(s);
        }
    }

    /// <summary>Last main button name.</summary>
    public string? GetLastMainBtn() { lock (_lockObject) return GetSettings().LastMainBtn; }
    public void SetLastMainBtn(string? btn)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            if (s.LastMainBtn == btn) return;
            s.LastMainBtn = btn;
            SaveSettings(s);
        }
    }

    /// <summary>Per-key home picture flags.</summary>
    public bool GetHomePictureFlag(string key)
    {
        lock (_lockObject)
        {
            // A missing dictionary, a missing key or a stored false all give false; only a stored
            // true returns true.
            return GetSettings().HomePicture?.TryGetValue(key, out var v) == true && v;
        }
    }

    /// <summary>Merge flags (missing keys left untouched).</summary>
    public void PutHomePictureFlags(IReadOnlyDictionary<string, bool> values)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Merges into the existing dictionary in place, adding new keys and overwriting
            // changed ones; keys not in values stay as they were.
            var dict = settings.HomePicture ?? new Dictionary<string, bool>();
            // A null dictionary counts as a change, so the new dictionary is saved even when
            // values is empty.
            var changed = settings.HomePicture == null;
            foreach (var (key, v) in values)
            {
                // Example: stored {a:true} and values {a:true, b:false}. Key a is unchanged, b is
                // added, changed becomes true, and one write stores both keys.
                if (!dict.TryGetValue(key, out var prev) || prev != v)
                {
                    dict[key] = v;
                    changed = true;
                }
            }
            // No write happens when every given key already holds the given value.
            if (!changed) return;
            settings.HomePicture = dict;
            SaveSettings(settings);
        }
    }

    /// <summary>Launch-page per-page: last-shown time in unix seconds (absent = never shown).</summary>
    public Dictionary<string, double> GetLaunchPageShownAt()
    {
        // Returns a copy; a null stored map gives an empty dictionary, not null.
        lock (_lockObject) return new Dictionary<string, double>(GetSettings().LaunchPageShownAt ?? new());
    }

    /// <summary>Launch-page per-page: show count (0 = never shown).</summary>
    public Dictionary<string, int> GetLaunchPageShownCount()
    {
        lock (_lockObject) return new Dictionary<string, int>(GetSettings().LaunchPageShownCount ?? new());
    }

    /// <summary>
    /// Both maps are replaced as a whole with copies of the inputs. There is no equality check, so
    /// every call writes.
    /// </summary>
    public void SetLaunchPageShown(IReadOnlyDictionary<string, double> shownAt, IReadOnlyDictionary<string, int> shownCount)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            s.LaunchPageShownAt = new Dictionary<string, double>(shownAt);
            s.LaunchPageShownCount = new Dictionary<string, int>(shownCount);
            SaveSettings(s);
        }
    }

    IReadOnlyDictionary<string, double> ILaunchPageMemory.ShownAt() => GetLaunchPageShownAt();
    IReadOnlyDictionary<string, int> ILaunchPageMemory.ShownCount() => GetLaunchPageShownCount();
    void ILaunchPageMemory.Save(Dictionary<string, double> shownAt, Dictionary<string, int> shownCount) =>
        SetLaunchPageShown(shownAt, shownCount);

    /// <summary>Email-activation persistent state by key (null = key absent).</summary>
    public string? GetEmailValue(string key)
    {
        // Returns null both when no state dictionary exists and when the key is missing.
        lock (_lockObject) return GetSettings().EmailState is { } d && d.TryGetValue(key, out var v) ? v : null;
    }

    string? Email.IEmailKeyValueStore.Get(string key) => GetEmailValue(key);

    void Email.IEmailKeyValueStore.Set(string key, string? value) => SetEmailValue(key, value);

    public void SetEmailValue(string key, string? value)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Creates the dictionary on the cached settings on first use, even when the call then
            // returns without writing.
            var d = s.EmailState ??= new Dictionary<string, string>();
            if (value == null)
            {
                // A null value removes the key; if the key was already absent, nothing changed and
                // nothing is written.
                if (!d.Remove(key)) return;
            }
            else
            {
                // Writing the same non-null value again is skipped.
                if (d.TryGetValue(key, out var prev) && prev == value) return;
                d[key] = value;
            }
            SaveSettings(s);
        }
    }

    /// <summary>Renewal nudge gate state.</summary>
    public (long expireTs, int stages, long lastExpiredNudgeTs, int step, long stepTs) GetRenewalNudgeState()
    {
        lock (_lockObject) { var s = GetSettings(); return (s.RenewalExpireTs, s.RenewalStagesShown, s.RenewalLastExpiredNudgeTs, s.RenewalStep, s.RenewalStepTs); }
    }

    public void SetRenewalNudgeState(long expireTs, int stages, long lastExpiredNudgeTs, int step, long stepTs)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // The write is skipped only when all five fields match; any single difference rewrites
            // all five.
            if (s.RenewalExpireTs == expireTs && s.RenewalStagesShown == stages && s.RenewalLastExpiredNudgeTs == lastExpiredNudgeTs && s.RenewalStep == step && s.RenewalStepTs == stepTs) return;
            s.RenewalExpireTs = expireTs; s.RenewalStagesShown = stages; s.RenewalLastExpiredNudgeTs = lastExpiredNudgeTs; s.RenewalStep = step; s.RenewalStepTs = stepTs;
            SaveSettings(s);
        }
    }

    public bool GetUpdateCheckRowVisible()
    {
        lock (_lockObject) return GetSettings().UpdateCheckRowVisible;
    }

    public void SetUpdateCheckRowVisible(bool visible)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            if (s.UpdateCheckRowVisible == visible) return;
            s.UpdateCheckRowVisible = visible;
            SaveSettings(s);
        }
    }

    /// <summary>
    /// System tray status icon enabled flag.
    /// </summary>
    public bool GetTrayStatusIconEnabled()
    {
        lock (_lockObject) return GetSettings().TrayStatusIconEnabled;
    }

    public void SetTrayStatusIconEnabled(bool enabled)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            if (s.TrayStatusIconEnabled == enabled) return;
            s.TrayStatusIconEnabled = enabled;
            SaveSettings(s);
        }
    }

    /// <summary>
    /// Desktop widget state: enabled + topmost + position.
    /// </summary>
    public (bool enabled, bool topmost, int? x, int? y) GetDesktopWidgetState()
    {
        // X and Y stay null until SetDesktopWidgetPosition first stores a position.
        lock (_lockObject) { var s = GetSettings(); return (s.DesktopWidgetEnabled, s.DesktopWidgetTopmost, s.DesktopWidgetX, s.DesktopWidgetY); }
    }

    public void SetDesktopWidgetEnabled(bool enabled)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            if (s.DesktopWidgetEnabled == enabled) return;
            s.DesktopWidgetEnabled = enabled;
            SaveSettings(s);
        }
    }

    public void SetDesktopWidgetTopmost(bool topmost)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            if (s.DesktopWidgetTopmost == topmost) return;
            s.DesktopWidgetTopmost = topmost;
            SaveSettings(s);
        }
    }

    /// <summary>Remote config: whether the desktop widget may be enabled at all.</summary>
    public bool GetDesktopWidgetAllowed()
    {
        lock (_lockObject) return GetSettings().DesktopWidgetAllowed;
    }

    public void SetDesktopWidgetAllowed(bool allowed)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Stored independently of DesktopWidgetEnabled; this class never changes one to match
            // the other.
            if (s.DesktopWidgetAllowed == allowed) return;
            s.DesktopWidgetAllowed = allowed;
            SaveSettings(s);
        }
    }

    /// <summary>Remote desktop widget variant.</summary>
    public int GetDesktopWidgetVariant()
    {
        lock (_lockObject) return GetSettings().DesktopWidgetVariant;
    }

    public void SetDesktopWidgetVariant(int variant)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Any int is accepted and stored as given.
            if (s.DesktopWidgetVariant == variant) return;
            s.DesktopWidgetVariant = variant;
            SaveSettings(s);
        }
    }

    public void SetDesktopWidgetPosition(int x, int y)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // A stored null never equals an int, so the first saved position always writes.
            if (s.DesktopWidgetX == x && s.DesktopWidgetY == y) return;
            s.DesktopWidgetX = x;
            s.DesktopWidgetY = y;
            SaveSettings(s);
        }
    }

    /// <summary>Renewal nudge registry stored as opaque JSON.</summary>
    public string? GetRenewalNudgesJson()
    {
        lock (_lockObject) return GetSettings().RenewalNudgesJson;
    }

    public void SetRenewalNudgesJson(string? json)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Same ordinal same-value guard as the other JSON setters; null clears the registry.
            if (s.RenewalNudgesJson == json) return;
            s.RenewalNudgesJson = json;
            SaveSettings(s);
        }
    }

    public string? GetHomeOfferDebugJson()
    {
        lock (_lockObject) return GetSettings().HomeOfferDebugJson;
    }

    public void SetHomeOfferDebugJson(string? json)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Blank or whitespace JSON is stored as null. There is no equality check, so every
            // call writes.
            s.HomeOfferDebugJson = string.IsNullOrWhiteSpace(json) ? null : json;
            SaveSettings(s);
        }
    }

    /// <summary>Persisted home-offer cache (JSON).</summary>
    public string? GetHomeOfferCacheJson()
    {
        lock (_lockObject) return GetSettings().HomeOfferCacheJson;
    }

    public void SetHomeOfferCacheJson(string? json)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            if (s.HomeOfferCacheJson == json) return;
            s.HomeOfferCacheJson = json;
            SaveSettings(s);
        }
    }

    /// <summary>Reset one-time onboarding flag so it appears again.</summary>
    public void ResetOnboardingShown()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Zero is the "not shown" value that MarkOnboardingShown checks for, so its next call
            // returns true again.
            s.OnboardingShownAt = 0;
            SaveSettings(s);
        }
    }

    public long GetHealthLastVerifiedTs()
    {
        lock (_lockObject) return GetSettings().HealthLastVerifiedTs;
    }

    public void SetHealthLastVerifiedTs(long tsMs)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // Writes only when the timestamp actually changes.
            if (s.HealthLastVerifiedTs == tsMs) return;
            s.HealthLastVerifiedTs = tsMs;
            SaveSettings(s);
        }
    }

    public string? GetRoutingConfigJson()
    {
        lock (_lockObject) { return GetSettings().RoutingConfigJson; }
    }

    public void SetRoutingConfigJson(string? json)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.RoutingConfigJson == json) return;
            settings.RoutingConfigJson = json;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>Last applied smart status JSON snapshot.</summary>
    public string? GetSmartStatusConfigJson()
    {
        lock (_lockObject) { return GetSettings().SmartStatusConfigJson; }
    }

    public void SetSmartStatusConfigJson(string? json)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.SmartStatusConfigJson == json) return;
            settings.SmartStatusConfigJson = json;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>Persist mode + selected services + custom domains in one write.</summary>
    public void SaveSitesState(string routingMode, List<string> selectedServices, List<string> customDomains)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // One lock and one write keep the mode, services and domains consistent on disk,
            // instead of three separate saves.
            settings.RoutingMode          = routingMode;
            settings.SitesSelectedServices = selectedServices;
            settings.SitesCustomDomains   = customDomains;
            settings.LastUpdated          = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    // ========== Smart Mode & Recurring Consent ==========

    public bool GetSmartModeSuppressAgitation()
    {
        lock (_lockObject)
        {
            return GetSettings().SmartModeSuppressAgitation;
        }
    }

    public void SetSmartModeSuppressAgitation(bool suppressed)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.SmartModeSuppressAgitation == suppressed)
            {
                return;
            }
            settings.SmartModeSuppressAgitation = suppressed;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), $"Smart mode suppress agitation: {suppressed}");
        }
    }

    public int GetRecurringConsentShownCount()
    {
        lock (_lockObject)
        {
            return GetSettings().RecurringConsentShownCount;
        }
    }

    public void IncrementRecurringConsentShownCount()
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Each call adds one and writes, with no upper limit; the count persists across
            // restarts.
            settings.RecurringConsentShownCount++;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), $"Recurring consent modal shown count: {settings.RecurringConsentShownCount}");
        }
    }

    public bool GetAlwaysOnVpnEnabled()
    { lock (_lockObject) return GetSettings().AlwaysOnVpnEnabled; }

    public void SetAlwaysOnVpnEnabled(bool enabled)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.AlwaysOnVpnEnabled == enabled) return;
            settings.AlwaysOnVpnEnabled = enabled;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), $"Always-on VPN: {enabled}");
        }
    }

    /// <summary>Persisted always-on subscription guard state (JSON).</summary>
    public string? GetAlwaysOnSubGuardJson()
    {
        lock (_lockObject) return GetSettings().AlwaysOnSubGuardJson;
    }

    public void SetAlwaysOnSubGuardJson(string? json)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            if (s.AlwaysOnSubGuardJson == json) return;
            s.AlwaysOnSubGuardJson = json;
            SaveSettings(s);
        }
    }

    /// <summary>Renewal reminder-stage ledger (durable across restarts).</summary>
    public (long expireTs, int[] shown) GetSubGuardRemindState()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // A missing ledger comes back as an empty array, never null.
            return (s.SubGuardRemindExpireTs, s.SubGuardRemindShown ?? Array.Empty<int>());
        }
    }

    public void SetSubGuardRemindState(long expireTs, int[] shown)
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            // The comparison is element by element and order matters: stored [1,3] against new
            // [3,1] differ and cause a write. A null stored array compares as empty.
            if (s.SubGuardRemindExpireTs == expireTs && (s.SubGuardRemindShown ?? Array.Empty<int>()).AsSpan().SequenceEqual(shown)) return;
            s.SubGuardRemindExpireTs = expireTs;
            s.SubGuardRemindShown = shown;
            SaveSettings(s);
        }
    }

    public bool GetVpnConflictWarningSuppressed()
    {
        lock (_lockObject)
        {
            return GetSettings().VpnConflictWarningSuppressed;
        }
    }

    public void SetVpnConflictWarningSuppressed(bool suppressed)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.VpnConflictWarningSuppressed == suppressed)
            {
                return;
            }
            settings.VpnConflictWarningSuppressed = suppressed;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), $"VPN conflict warning suppressed: {suppressed}");
        }
    }

    public bool GetDrWebExclusionWarningSuppressed()
    {
        lock (_lockObject) { return GetSettings().DrWebExclusionWarningSuppressed; }
    }

    /// <summary>Suppressed flag + UTC time the user established it.</summary>
    public (bool suppressed, DateTime? suppressedAtUtc) GetDrWebExclusionWarningState()
    {
        lock (_lockObject)
        {
            var s = GetSettings();
            return (s.DrWebExclusionWarningSuppressed, s.DrWebExclusionWarningSuppressedAtUtc);
        }
    }

    public void SetDrWebExclusionWarningSuppressed(bool suppressed)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // An unchanged flag skips the write and keeps the earlier suppressed-at time.
            if (settings.DrWebExclusionWarningSuppressed == suppressed) return;
            // The new time comes from ProblemDiagnosticContext.SuppressedAtAfterChange, given the
            // old flag, the new flag, the old time and now. It runs before the flag is
            // overwritten, so the helper sees the previous flag.
            settings.DrWebExclusionWarningSuppressedAtUtc = ProblemDiagnosticContext.SuppressedAtAfterChange(
                settings.DrWebExclusionWarningSuppressed, suppressed, settings.DrWebExclusionWarningSuppressedAtUtc, DateTime.UtcNow);
            settings.DrWebExclusionWarningSuppressed = suppressed;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
            _logger.LogInfo(nameof(AppSettingsService), $"Dr.Web exclusion warning suppressed: {suppressed}");
        }
    }

    /// <summary>Cached backend geo-allowed flag.</summary>
    public bool GetGeopAllowedByBackend()
    {
        lock (_lockObject)
        {
            return GetSettings().GeopAllowedByBackend;
        }
    }

    public void SetGeopAllowedByBackend(bool allowed)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.GeopAllowedByBackend == allowed) return;
            settings.GeopAllowedByBackend = allowed;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>Last downloaded geoip.dat version. Null until first successful download.</summary>
    public string? GetGeoipCachedVersion()
    {
        lock (_lockObject)
        {
            return GetSettings().GeoipCachedVersion;
        }
    }

    public void SetGeoipCachedVersion(string? version)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Ordinal comparison; null clears the cached version.
            if (settings.GeoipCachedVersion == version) return;
            settings.GeoipCachedVersion = version;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    // Info-alert state (JSON blob).
    public string? GetInfoAlertState()
    {
        lock (_lockObject) { return GetSettings().InfoAlertState; }
    }

    public void SetInfoAlertState(string? state)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.InfoAlertState == state) return;
            settings.InfoAlertState = state;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    // Info-alert cache JSON with the time it was stored (epoch ms).
    public (string json, long at) GetInfoAlertCache()
    {
        // When nothing is cached, at is 0.
        lock (_lockObject) { var s = GetSettings(); return (s.InfoAlertCache, s.InfoAlertCacheAt); }
    }

    public void SetInfoAlertCache(string? json)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            // Null clears both the JSON and its time; if both are already cleared, the write is
            // skipped.
            if (json == null) { if (settings.InfoAlertCache == null && settings.InfoAlertCacheAt == 0) return; settings.InfoAlertCache = null; settings.InfoAlertCacheAt = 0; }
            else { settings.InfoAlertCache = json; settings.InfoAlertCacheAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
            // A non-null value always writes and refreshes the stored time, even when the JSON
            // text is identical, so the time reflects the latest store.
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    /// <summary>Payment-provider snapshot (JSON, not a secret).</summary>
    public string? GetPaymentSnapshot()
    {
        lock (_lockObject) { return GetSettings().PaymentSnapshot; }
    }

    public void SetPaymentSnapshot(string? json)
    {
        lock (_lockObject)
        {
            var settings = GetSettings();
            if (settings.PaymentSnapshot == json) return;
            settings.PaymentSnapshot = json;
            settings.LastUpdated = DateTime.UtcNow;
            SaveSettings(settings);
        }
    }

    // ========== Core Methods ==========
    
    private AppSettings GetSettings()
    {
        // Returns the live cached object, not a copy; setters edit it directly and then hand it to
        // SaveSettings.
        if (_cachedSettings != null)
        {
            return _cachedSettings;
        }
        
        // Every path in LoadSettings assigns a non-null object, so after this call the cache is
        // set.
        LoadSettings();
        // Return loaded settings or default if still null
        return _cachedSettings ?? new AppSettings();
    }
    
    private void LoadSettings()
    {
        lock (_lockObject)
        {
            try
            {
                // A missing file gives defaults in memory only; nothing is written until the first
                // setter saves.
                if (!File.Exists(_settingsFilePath))
                {
                    _logger.LogInfo(nameof(AppSettingsService), "Settings file not found, creating new settings");
                    _cachedSettings = new AppSettings();
                    return;
                }

                var json = File.ReadAllText(_settingsFilePath);
                
                // An empty or whitespace-only file is treated the same as a missing one.
                if (string.IsNullOrWhiteSpace(json))
                {
                    _logger.LogWarning(nameof(AppSettingsService), "Settings file is empty");
                    _cachedSettings = new AppSettings();
                    return;
                }
                
                // Property names match without regard to case, and properties in the file that
                // AppSettings lacks are ignored, which is System.Text.Json's default.
                _cachedSettings = JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                
                // Deserialize returns null for the JSON literal null, which also falls back to
                // defaults.
                if (_cachedSettings == null)
                {
                    _logger.LogWarning(nameof(AppSettingsService), "Failed to deserialize settings, using defaults");
                    _cachedSettings = new AppSettings();
                }
                else
                {
                    _logger.LogInfo(nameof(AppSettingsService), $"Settings loaded successfully (LastUpdated: {_cachedSettings.LastUpdated})");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(nameof(AppSettingsService), "Failed to load settings", ex);
                // Malformed JSON or a read error leaves defaults in memory. The broken file stays
                // on disk until the next save overwrites it.
                _cachedSettings = new AppSettings();
            }
        }
    }
    
    private void SaveSettings(AppSettings settings)
    {
        try
        {
            // The whole object is serialized on every save, so any setter rewrites every field.
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            
            // Step 1: Write to temporary file first (atomic write pattern)
            var tempFilePath = _settingsFilePath + ".tmp";
            try
            {
                // Writes to the .tmp file next to settings.json. If this write fails,
                // settings.json itself has not been touched yet.
                File.WriteAllText(tempFilePath, json);
                
                // Step 2: Replace original file with the temporary one
                if (File.Exists(_settingsFilePath))
                {
                    File.Replace(tempFilePath, _settingsFilePath, null);
                }
                else
                {
                    File.Move(tempFilePath, _settingsFilePath, overwrite: true);
                }
                // The cache is pointed at the saved object only after the file is in place.
                
                // Update cache with new settings
                _cachedSettings = settings;
                _logger.LogInfo(nameof(AppSettingsService), "Settings saved successfully (atomic write)");
            }
            catch (Exception atomicWriteEx)
            {
                // A failure in the temp write, the replace or the move switches to overwriting
                // settings.json directly.
                _logger.LogWarning(nameof(AppSettingsService), $"Atomic write failed, attempting direct write as fallback");
                
                // Fallback: try direct write without atomicity
                try
                {
                    if (File.Exists(tempFilePath))
                    {
                        // The leftover temp file is removed on a best-effort basis; a failure
                        // there is ignored so the direct write still runs.
                        try { File.Delete(tempFilePath); } catch { }
                    }
                    
                    File.WriteAllText(_settingsFilePath, json);
                    _cachedSettings = settings;
                    _logger.LogInfo(nameof(AppSettingsService), "Settings saved successfully (fallback direct write)");
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogError(nameof(AppSettingsService), "Failed to save settings (both atomic and fallback)", fallbackEx);
                    // This rethrow reaches only the outer catch below, which logs it and swallows
                    // it.
                    throw; // Re-throw to notify caller that save completely failed
                }
            }
        }
        catch (Exception ex)
        {
            // Callers never receive an exception from SaveSettings. The in-memory object they
            // edited keeps its new values even when nothing reached the disk.
            _logger.LogError(nameof(AppSettingsService), "Critical error saving settings", ex);
            // Don't throw - gracefully fail, app continues with cached settings
        }
    }
}
