// TalriRia/Services/HardwareIdService.cs
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Text.Json;
using TalriRia.Services.Security;
using Microsoft.Win32;

namespace TalriRia.Services
{
    /// <summary>
    /// Resolves one device ID per instance and caches it. The first request tries the redundant v2
    /// storage, then converts a legacy encrypted profile, then generates a new hardware-based ID.
    /// If those fail it falls back to a registry-derived or random ID. It saves whatever it returns
    /// to redundant storage when it can.
    /// </summary>
    public class HardwareIdService : IDisposable
    {
        // Lazy singleton for main instance
        private static readonly Lazy<HardwareIdService> _instance =
            new(() => new HardwareIdService(FileLogger.Instance));

        /// <summary>
        /// The shared instance is built on first access with FileLogger.Instance. Because the
        /// constructor is public, other instances can exist, each with its own cache and lock.
        /// </summary>
        public static HardwareIdService Instance => _instance.Value;

        private readonly FileLogger _logger;
        /// <summary>
        /// Guards _cachedDeviceId and _initialized. Recursion is allowed, so a thread that already
        /// holds the lock may enter it again.
        /// </summary>
        private readonly ReaderWriterLockSlim _cacheLock =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        private readonly RedundantStorage _redundantStorage;
        private readonly StableHardwareId _stableHardwareId;
        /// <summary>
        /// Null until the first successful GetVendorId. ClearCache resets it, so the next call runs
        /// the full lookup again.
        /// </summary>
        private string? _cachedDeviceId;
        private bool _disposed;
        /// <summary>
        /// Set once InitializeDeviceId returns an ID, and cleared together with the cache by
        /// ClearCache.
        /// </summary>
        private bool _initialized;
        private readonly string _oldProfilePath;

        /// <summary>
        /// The folder migration runs inside the constructor, so files it copies already exist when
        /// GetVendorId later checks the legacy profile path. Errors in it are logged and do not
        /// stop construction.
        /// </summary>
        public HardwareIdService(FileLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _redundantStorage = new RedundantStorage(logger);
            _stableHardwareId = new StableHardwareId(logger);

            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            MigrateFromOldFolder(programData);

            // The legacy encrypted profile read by TryLoadOldProfileWithBothScopes. The conversion
            // only reads this file and leaves it in place.
            _oldProfilePath = Path.Combine(programData, "TalriRia", "System", ".hwprofile");

            _logger.LogInfo("HardwareIdService", "Initialized with redundant storage (v2)");
        }

        /// <summary>
        /// Shortens the ID for display. An ID of 8 or fewer characters is returned whole, while a
        /// longer one, such as a 36-character GUID string, becomes its first 8 characters plus
        /// "...". Calling this runs the full ID lookup if nothing is cached.
        /// </summary>
        public string GetFormattedHardwareId()
        {
            var deviceId = GetVendorId();
            if (deviceId.Length <= 8)
                return deviceId;

            return $"{deviceId[..8]}...";
        }

        /// <summary>
        /// Taking the write lock waits for any reader or an in-progress initialization to finish,
        /// so a reset never interleaves with GetVendorId filling the cache.
        /// </summary>
        public void ClearCache()
        {
            _cacheLock.EnterWriteLock();
            try
            {
                _cachedDeviceId = null;
                _initialized = false;
                _logger.LogInfo("HardwareIdService", "Cache cleared");
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        public string GetVendorIdForSupport()
        {
            return GetVendorId();
        }

        /// <summary>
        /// Double-checked locking: a fast check under the read lock, then the write lock. The read
        /// lock must be released first because ReaderWriterLockSlim does not allow upgrading a read
        /// lock to a write lock. The check is repeated under the write lock because another thread
        /// may have stored an ID in between.
        /// </summary>
        public string GetVendorId()
        {
            _cacheLock.EnterReadLock();
            try
            {
                if (_cachedDeviceId != null)
                    return _cachedDeviceId;
            }
            finally { _cacheLock.ExitReadLock(); }

            _cacheLock.EnterWriteLock();
            try
            {
                if (_cachedDeviceId != null) return _cachedDeviceId;
                // InitializeDeviceId runs under the write lock, so concurrent first callers block
                // until one lookup completes and then all receive the same cached value.
                _cachedDeviceId = InitializeDeviceId();
                return _cachedDeviceId;
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Tries sources in a fixed order and stops at the first that yields a non-empty ID: v2
        /// redundant storage, then legacy profile conversion, then new generation. Exceptions from
        /// the first two are logged and the next source is tried. The last step handles its own
        /// failures through the emergency fallbacks.
        /// </summary>
        private string InitializeDeviceId()
        {
            // Guards against a repeated call. In the flow shown, GetVendorId only calls this while
            // the cache is null, and ClearCache resets both fields together.
            if (_initialized)
            {
                _logger.LogWarning("HardwareIdService", "InitializeDeviceId called but already initialized");
                return _cachedDeviceId ?? throw new InvalidOperationException("Device ID not set");
            }

            _logger.LogInfo("HardwareIdService", "Initializing Device ID...");

            try
            {
                var profile = _redundantStorage.LoadWithConsensus();

                // A profile with an empty DeviceId counts as missing, so the code moves on to the
                // legacy conversion.
                if (profile != null && !string.IsNullOrEmpty(profile.DeviceId))
                {
                    _logger.LogInfo("HardwareIdService", $"Loaded existing Device ID from v2 storage (version: {profile.Version})");
                    _initialized = true;
                    return profile.DeviceId;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"Failed to load from RedundantStorage: {ex.Message}");
            }

            try
            {
                var migratedId = TryMigrateFromOldFormat();
                if (!string.IsNullOrEmpty(migratedId))
                {
                    _logger.LogInfo("HardwareIdService", "Successfully migrated from old format (v1 → v2)");
                    _initialized = true;
                    return migratedId;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HardwareIdService", "Migration failed", ex);
            }

            _logger.LogInfo("HardwareIdService", "New user - generating stable Device ID");
            var newId = GenerateAndSaveNewId();
            _initialized = true;
            return newId;
        }

        /// <summary>
        /// Returns null when there is no legacy file, when it cannot be decrypted, or when it has
        /// no DeviceId. Otherwise the legacy ID is kept unchanged and rewritten as a version 2
        /// profile. The legacy ID is returned even if the new save fails, so the caller still gets
        /// the same value, and the conversion runs again the next time the lookup finds nothing in
        /// v2 storage.
        /// </summary>
        private string? TryMigrateFromOldFormat()
        {
            if (!System.IO.File.Exists(_oldProfilePath))
            {
                _logger.LogSafe("HardwareIdService", "No old profile found - not a migration");
                return null;
            }

            _logger.LogInfo("HardwareIdService", "Found old profile (.hwprofile), attempting migration...");

            var oldProfile = TryLoadOldProfileWithBothScopes();

            if (oldProfile == null)
            {
                _logger.LogWarning("HardwareIdService", "Old profile exists but couldn't be read (DPAPI decryption failed with both scopes)");
                return null;
            }

            if (string.IsNullOrEmpty(oldProfile.DeviceId))
            {
                _logger.LogWarning("HardwareIdService", "Old profile exists but has no DeviceId");
                return null;
            }

            var oldDeviceId = oldProfile.DeviceId;
            _logger.LogInfo("HardwareIdService", $"Found existing Device ID from old profile (length: {oldDeviceId.Length})");

            // Hardware components are optional here. If collecting them throws, the profile is
            // saved with null Components instead of abandoning the conversion.
            StableComponents? components = null;
            try
            {
                components = _stableHardwareId.CollectComponents();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"Failed to collect hardware components: {ex.Message}");
            }

            // CreatedAt takes the legacy profile's LastUpdated, and LegacyDeviceId records the
            // same value as DeviceId.
            var newProfile = new DeviceIdProfile
            {
                DeviceId = oldDeviceId,
                Components = components,
                Version = 2,
                CreatedAt = oldProfile.LastUpdated,
                LastUpdated = DateTime.UtcNow,
                MigratedAt = DateTime.UtcNow,
                LegacyDeviceId = oldDeviceId
            };

            try
            {
                _redundantStorage.SaveToAllLocations(newProfile);
                _logger.LogInfo("HardwareIdService", "Migration complete: Old Device ID preserved and saved to new redundant storage (.devprofile)");
                _logger.LogInfo("HardwareIdService", "Old .hwprofile file preserved (not modified)");
            }
            catch (Exception ex)
            {
                _logger.LogError("HardwareIdService", "Failed to save migrated profile to new storage", ex);
                _logger.LogWarning("HardwareIdService", "Migration save failed but returning existing ID");
            }

            return oldDeviceId;
        }

        /// <summary>
        /// Reads the legacy JSON wrapper and base64-decodes its "device_profile" entry. It then
        /// tries DPAPI decryption with CurrentUser scope, then with LocalMachine scope, using the
        /// same entropy bytes both times. A missing entry, unreadable JSON or bad base64 returns
        /// null before any decryption is attempted.
        /// </summary>
        private OldDeviceProfile? TryLoadOldProfileWithBothScopes()
        {
            byte[] encryptedBytes;

            try
            {
                var json = System.IO.File.ReadAllText(_oldProfilePath, System.Text.Encoding.UTF8);
                var oldStorageData = JsonSerializer.Deserialize<OldStorageData>(json);

                if (oldStorageData == null || !oldStorageData.Data.ContainsKey("device_profile"))
                {
                    _logger.LogWarning("HardwareIdService", "Old storage file doesn't contain device_profile key");
                    return null;
                }

                var base64 = oldStorageData.Data["device_profile"];
                encryptedBytes = Convert.FromBase64String(base64);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"Failed to read old storage file: {ex.Message}");
                return null;
            }

            var entropy = System.Text.Encoding.UTF8.GetBytes("MivoVex_Entropy_Salt_v1");

            try
            {
                var decrypted = ProtectedData.Unprotect(
                    encryptedBytes,
                    entropy,
                    DataProtectionScope.CurrentUser
                );

                var result = JsonSerializer.Deserialize<OldDeviceProfile>(
                    System.Text.Encoding.UTF8.GetString(decrypted));

                // If CurrentUser decryption succeeds but yields no DeviceId, control falls through
                // to the LocalMachine attempt instead of returning.
                if (result != null && !string.IsNullOrEmpty(result.DeviceId))
                {
                    _logger.LogInfo("HardwareIdService", "Successfully read old profile with CurrentUser DPAPI scope");
                    return result;
                }
            }
            catch (CryptographicException)
            {
                _logger.LogSafe("HardwareIdService", "CurrentUser DPAPI scope failed, trying LocalMachine...");
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"CurrentUser DPAPI attempt failed: {ex.Message}");
            }

            // Second attempt, for data the CurrentUser attempt could not decrypt or parse. Any
            // failure here ends with null.
            try
            {
                var decrypted = ProtectedData.Unprotect(
                    encryptedBytes,
                    entropy,
                    DataProtectionScope.LocalMachine
                );

                var result = JsonSerializer.Deserialize<OldDeviceProfile>(
                    System.Text.Encoding.UTF8.GetString(decrypted));

                if (result != null && !string.IsNullOrEmpty(result.DeviceId))
                {
                    _logger.LogInfo("HardwareIdService", "Successfully read old profile with LocalMachine DPAPI scope");
                    return result;
                }
            }
            catch (CryptographicException)
            {
                _logger.LogWarning("HardwareIdService", "LocalMachine DPAPI scope also failed - cannot decrypt old profile");
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"LocalMachine DPAPI attempt failed: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Builds the ID from collected hardware components and saves it, with those components, to
        /// redundant storage. Any exception in collection, generation, logging or saving switches
        /// to the emergency path. That path returns its own fallback ID instead of the one just
        /// generated.
        /// </summary>
        private string GenerateAndSaveNewId()
        {
            try
            {
                var components = _stableHardwareId.CollectComponents();
                var deviceId = _stableHardwareId.GenerateDeviceIdFromComponents(components);

                _logger.LogInfo("HardwareIdService", $"Generated new Device ID: {deviceId[..8]}...");

                var newProfile = new DeviceIdProfile
                {
                    DeviceId = deviceId,
                    Components = components,
                    Version = 2,
                    CreatedAt = DateTime.UtcNow,
                    LastUpdated = DateTime.UtcNow
                };

                _redundantStorage.SaveToAllLocations(newProfile);
                _logger.LogInfo("HardwareIdService", "New Device ID saved to redundant storage");

                return deviceId;
            }
            catch (Exception ex)
            {
                _logger.LogError("HardwareIdService", "Failed to generate new Device ID", ex);
                return GenerateEmergencyFallbackId();
            }
        }

        /// <summary>
        /// Prefers a deterministic ID derived from the Windows MachineGuid registry value, so
        /// repeated fallbacks on the same machine give the same ID. Only if that value is missing
        /// or cannot be read does it return a random GUID, which differs on every call unless its
        /// save succeeds and is loaded later. Save errors are swallowed in both branches because
        /// the ID is returned regardless.
        /// </summary>
        private string GenerateEmergencyFallbackId()
        {
            _logger.LogWarning("HardwareIdService", "Using emergency fallback ID generation");

            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var machineGuid = key?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrEmpty(machineGuid))
                {
                    var normalizedId = ComputeSimpleGuidV5(machineGuid);
                    _logger.LogWarning("HardwareIdService", $"Emergency fallback ID: {normalizedId[..8]}...");

                    try
                    {
                        var fallbackProfile = new DeviceIdProfile
                        {
                            DeviceId = normalizedId,
                            Components = null,
                            Version = 2,
                            CreatedAt = DateTime.UtcNow,
                            LastUpdated = DateTime.UtcNow
                        };
                        _redundantStorage.SaveToAllLocations(fallbackProfile);
                    }
                    catch { }

                    return normalizedId;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HardwareIdService", "Emergency fallback also failed", ex);
            }

            _logger.LogError("HardwareIdService", "CRITICAL: Generating random last-resort fallback ID!", null);
            var lastResort = Guid.NewGuid().ToString();

            try
            {
                var lastResortProfile = new DeviceIdProfile
                {
                    DeviceId = lastResort,
                    Components = null,
                    Version = 2,
                    CreatedAt = DateTime.UtcNow,
                    LastUpdated = DateTime.UtcNow
                };
                _redundantStorage.SaveToAllLocations(lastResortProfile);
            }
            catch { }

            return lastResort;
        }

        /// <summary>
        /// Builds a name-based GUID in the version 5 style. The 16 namespace bytes are prefixed to
        /// the UTF-8 input, the result is hashed with SHA-1, and the first 16 of the 20 hash bytes
        /// are kept. The same input therefore always yields the same string.
        /// </summary>
        private string ComputeSimpleGuidV5(string input)
        {
            byte[] namespaceBytes = {
                0xDE, 0xD0, 0x00, 0x00,
                0x00, 0x00,
                0x50, 0x00,
                0x80, 0x00,
                0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB
            };

            var inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            var combined = new byte[namespaceBytes.Length + inputBytes.Length];
            Buffer.BlockCopy(namespaceBytes, 0, combined, 0, namespaceBytes.Length);
            Buffer.BlockCopy(inputBytes, 0, combined, namespaceBytes.Length, inputBytes.Length);

            using var sha1 = SHA1.Create();
            var hash = sha1.ComputeHash(combined);

            var guidBytes = new byte[16];
            Array.Copy(hash, 0, guidBytes, 0, 16);

            // Forces the version nibble to 5 and the variant bits to binary 10. For example, a
            // byte 6 of 0xA7 becomes 0x57, and a byte 8 of 0xFF becomes 0xBF.
            guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50);
            guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);

            // Bytes are printed in array order as lowercase hex in 8-4-4-4-12 groups. A Guid built
            // from the same bytes would print its first three groups in a different byte order.
            return $"{guidBytes[0]:x2}{guidBytes[1]:x2}{guidBytes[2]:x2}{guidBytes[3]:x2}-" +
                   $"{guidBytes[4]:x2}{guidBytes[5]:x2}-" +
                   $"{guidBytes[6]:x2}{guidBytes[7]:x2}-" +
                   $"{guidBytes[8]:x2}{guidBytes[9]:x2}-" +
                   $"{guidBytes[10]:x2}{guidBytes[11]:x2}{guidBytes[12]:x2}{guidBytes[13]:x2}{guidBytes[14]:x2}{guidBytes[15]:x2}";
        }

        /// <summary>
        /// Copies profile files and registry values from the legacy-named locations into the
        /// current ones. It never overwrites anything already at the destination and never deletes
        /// the source. Each registry step has its own empty catch, so a failure there does not skip
        /// the rest. Other failures are logged as a warning and do not stop construction.
        /// </summary>
        private void MigrateFromOldFolder(string programData)
        {
            try
            {
                // Check historical root from previous build
                var mivovexRoot = Path.Combine(programData, "MivoVex");
                var oldSystemPath = Path.Combine(mivovexRoot, "System");
                var newSystemPath = Path.Combine(programData, "TalriRia", "System");

                // The destination folder is created only when the old folder exists. When it
                // doesn't, the copy loop below finds no source files and copies nothing.
                if (Directory.Exists(oldSystemPath))
                {
                    _logger.LogInfo("HardwareIdService", "Found old MivoVex data folder, migrating...");

                    if (!Directory.Exists(newSystemPath))
                        Directory.CreateDirectory(newSystemPath);
                }

                // Migrate profile backup files
                foreach (var fileName in new[] { ".hwprofile", ".devprofile" })
                {
                    var oldFile = Path.Combine(oldSystemPath, fileName);
                    var newFile = Path.Combine(newSystemPath, fileName);
                    
                    // A file already present at the destination is left as it is, so repeating
                    // this on every construction does not replace data already there.
                    if (File.Exists(oldFile) && !File.Exists(newFile))
                    {
                        File.Copy(oldFile, newFile);
                        _logger.LogInfo("HardwareIdService", $"Migrated {fileName} from MivoVex to TalriRia");
                    }
                }

                // Migrate the roaming profile file
                var oldLocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var oldAppRootDir = Path.Combine(oldLocalAppData, "MivoVex");
                var newAppRootDir = Path.Combine(oldLocalAppData, "TalriRia");

                // The destination folder is created first because the File.Copy below needs it to
                // exist.
                if (Directory.Exists(oldAppRootDir) && !Directory.Exists(newAppRootDir))
                {
                    Directory.CreateDirectory(newAppRootDir);
                }

                if (Directory.Exists(oldAppRootDir))
                {
                    var oldDevProfile = Path.Combine(oldAppRootDir, ".devprofile");
                    var newDevProfile = Path.Combine(newAppRootDir, ".devprofile");
                    
                    if (File.Exists(oldDevProfile) && !File.Exists(newDevProfile))
                    {
                        File.Copy(oldDevProfile, newDevProfile);
                        _logger.LogInfo("HardwareIdService", "Migrated .devprofile from AppData\\MivoVex to AppData\\TalriRia");
                    }
                }

                // Migrate registry key parameters (HKLM)
                try
                {
                    using var oldMachineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MivoVex");
                    if (oldMachineKey != null)
                    {
                        var value = oldMachineKey.GetValue("DeviceProfile") as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            using var newMachineKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TalriRia");
                            // The value is copied only when the new key has no DeviceProfile, so
                            // an existing value is kept. The HKCU block below follows the same
                            // rule.
                            if (newMachineKey?.GetValue("DeviceProfile") == null)
                            {
                                newMachineKey?.SetValue("DeviceProfile", value);
                                _logger.LogInfo("HardwareIdService", "Migrated DeviceProfile from HKLM\\MivoVex to HKLM\\TalriRia");
                            }
                        }
                    }
                }
                catch { }

                // Migrate registry key parameters (HKCU)
                try
                {
                    using var oldUserKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\MivoVex");
                    if (oldUserKey != null)
                    {
                        var value = oldUserKey.GetValue("DeviceProfile") as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            using var newUserKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\TalriRia");
                            if (newUserKey?.GetValue("DeviceProfile") == null)
                            {
                                newUserKey?.SetValue("DeviceProfile", value);
                                _logger.LogInfo("HardwareIdService", "Migrated DeviceProfile from HKCU\\MivoVex to HKCU\\TalriRia");
                            }
                        }
                    }
                }
                catch { }

                _logger.LogInfo("HardwareIdService", "Migration from MivoVex completed");
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"Migration from MivoVex failed (non-critical): {ex.Message}");
            }
        }

        /// <summary>
        /// Shape of the legacy JSON wrapper. Data maps keys to base64 strings, and only the
        /// "device_profile" entry is read.
        /// </summary>
        private class OldStorageData
        {
            public Dictionary<string, string> Data { get; set; } = new();
            public DateTime LastModified { get; set; }
        }

        /// <summary>
        /// The decrypted legacy profile. DeviceId becomes the kept ID, and LastUpdated becomes the
        /// new profile's CreatedAt.
        /// </summary>
        private class OldDeviceProfile
        {
            public string DeviceId { get; set; } = string.Empty;
            public OldHardwareComponents? Components { get; set; }
            public DateTime LastUpdated { get; set; }
        }

        private class OldHardwareComponents
        {
            public string MachineGuid { get; set; } = string.Empty;
            public string CpuId { get; set; } = string.Empty;
            public string MacAddress { get; set; } = string.Empty;
            public string MotherboardSerial { get; set; } = string.Empty;
            public string BiosSerial { get; set; } = string.Empty;
        }

        /// <summary>
        /// Standard dispose pattern. The lock is disposed only on explicit disposal, and the
        /// finalizer only marks the object disposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// _disposed makes repeated calls no-ops. The logger is passed in from outside and is left
        /// undisposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                _logger.LogInfo("HardwareIdService", "Disposing");
                _cacheLock?.Dispose();
            }

            _disposed = true;
        }

        ~HardwareIdService()
        {
            Dispose(false);
        }
    }
}
