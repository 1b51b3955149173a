/*
 * Resolves one device ID per instance and caches it, so repeated calls return the same value. The
 * first GetVendorId call runs a fixed fallback chain under the write lock: the redundant
 * .devprofile store, then the older DPAPI-protected .hwprofile, then a fresh ID built from
 * hardware components. If that fails, it uses an ID hashed from the registry MachineGuid, and
 * finally a random GUID. Each newly produced or migrated ID is passed to
 * RedundantStorage.SaveToAllLocations. Before any of this, the constructor copies profile files
 * and registry values from the legacy folder into the current one.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Management;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading;
using TalriRia.Services.Security;

namespace TalriRia.Services
{
    /// <summary>
    /// Stable hardware ID with redundant storage (v2)
    /// Thread-safe
    /// </summary>
    public class HardwareIdService : IDisposable
    {
        /// <summary>
        /// ExecutionAndPublication lets only one thread run this factory while the others wait for
        /// the same instance. Objects built through the public constructor each have their own
        /// cache and lock, so they don't share the cached ID.
        /// </summary>
        private static readonly Lazy<HardwareIdService> _instance = new Lazy<HardwareIdService>(() =>
        {
            return new HardwareIdService(FileLogger.Instance);
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        private readonly FileLogger _logger;
        private readonly RedundantStorage _redundantStorage;
        private readonly StableHardwareId _stableHardwareId;

        /// <summary>
        /// Null means no ID has been resolved yet. GetVendorId reads and writes this field only
        /// while holding _cacheLock.
        /// </summary>
        private string? _cachedDeviceId;
        private bool _disposed;
        /// <summary>
        /// Set only by InitializeDeviceId once it returns an ID; ClearCache resets it together with
        /// _cachedDeviceId so the next lookup repeats the whole chain.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Recursion is allowed, but a thread holding the read lock still can't take the write
        /// lock, so GetVendorId releases the read lock before it enters the write lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _cacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        // Paths for migration detection
        private readonly string _oldProfilePath;

        public static HardwareIdService Instance => _instance.Value;


        public HardwareIdService(FileLogger logger)
        {
            _logger=logger??throw new ArgumentNullException(nameof(logger));
            _redundantStorage=new RedundantStorage(logger);
            _stableHardwareId=new StableHardwareId(logger);

            var programData=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // This must run before any ID lookup: it copies the old .hwprofile into the TalriRia
            // folder that _oldProfilePath points at.
            MigrateFromOldFolder(programData);
            // This points into the current folder, not the legacy one, so the v1 reader finds a
            // .hwprofile that MigrateFromOldFolder has just copied over.
            _oldProfilePath=Path.Combine(programData, "TalriRia", "System", ".hwprofile");

            _logger.LogInfo("HardwareIdService", "Initialized with redundant storage (v2)");
        }

        /// <summary>
        /// Shortens the ID for display only. A 36-character GUID such as 3f2a9c1e-... becomes
        /// "3f2a9c1e...", while an ID of 8 or fewer characters is returned unchanged.
        /// </summary>
        public string GetFormattedHardwareId()
        {
            var id = GetVendorId();
            return id.Length>8?id[..8]+"...":id;
        }


        // ===== CACHE MANAGEMENT =====

        public void ClearCache()
        {
            // The write lock keeps a GetVendorId call from reading a half-reset state and waits
            // for any lookup already running before the cache is cleared.
            _cacheLock.EnterWriteLock();
            try
            {
                _cachedDeviceId=null;
                _initialized=false;
                _logger.LogInfo("HardwareIdService", "Cache cleared");
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns the vendor_id for user-facing support display.
        /// </summary>
        public string GetVendorIdForSupport()
        {
            // Goes through the same cache, so on a cold cache this call can trigger the full
            // initialization chain.
            return GetVendorId();
        }

        // ===== PUBLIC API =====

        public string GetVendorId()
        {
            // Double-checked locking pattern
            _cacheLock.EnterReadLock();
            // Fast path: once an ID is cached, readers share the read lock and do no I/O.
            try
            {
                if (_cachedDeviceId!=null)
                    return _cachedDeviceId;
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }

            // The write lock is held for the whole initialization, including file, registry and
            // hardware queries. Concurrent callers block here and then take the cached value at
            // the second check instead of generating a second ID.
            _cacheLock.EnterWriteLock();
            try
            {
                // Check again inside write lock
                if (_cachedDeviceId!=null)
                    return _cachedDeviceId;

                _cachedDeviceId=InitializeDeviceId();
                return _cachedDeviceId;
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        // ===== INITIALIZATION =====

        private string InitializeDeviceId()
        {
            // Only returns the value already cached; it never repeats the chain while _initialized
            // is true.
            if (_initialized)
            {
                _logger.LogWarning("HardwareIdService", "InitializeDeviceId called but already initialized");
                return _cachedDeviceId??throw new InvalidOperationException("Device ID not set");
            }

            _logger.LogInfo("HardwareIdService", "Initializing Device ID...");

            // 1. TRY V2 STORAGE FIRST
            try
            {
                // A profile counts only if it carries a non-empty DeviceId. A thrown error is
                // logged and treated as "not found", so the chain moves on to migration.
                var v2Profile = _redundantStorage.LoadWithConsensus();
                if (v2Profile!=null&&!string.IsNullOrEmpty(v2Profile.DeviceId))
                {
                    _logger.LogInfo("HardwareIdService", $"Loaded existing Device ID from v2 storage (version: {v2Profile.Version})");
                    _initialized=true;
                    return v2Profile.DeviceId;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"Failed to load from RedundantStorage: {ex.Message}");
            }

            // 2. MIGRATION: Check if we have old format file
            try
            {
                // Migration is tried only when v2 storage gave nothing, so a .hwprofile left on
                // disk is ignored once a v2 profile exists.
                var migratedId = TryMigrateFromOldFormat();
                if (!string.IsNullOrEmpty(migratedId))
                {
                    _logger.LogInfo("HardwareIdService", "Successfully migrated from old format (v1 → v2)");
                    _initialized=true;
                    return migratedId;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HardwareIdService", "Migration failed", ex);
            }

            // 3. NEW USER - Generate stable ID
            _logger.LogInfo("HardwareIdService", "New user - generating stable Device ID");
            // Has no try block of its own because GenerateAndSaveNewId handles its own failures
            // and falls back to the emergency path.
            var newId = GenerateAndSaveNewId();
            _initialized=true;
            return newId;
        }

        // ===== MIGRATION =====

        private string? TryMigrateFromOldFormat()
        {
            // A missing legacy file means this is not a migration, so null sends
            // InitializeDeviceId on to generating a new ID.
            if (!File.Exists(_oldProfilePath))
            {
                _logger.LogSafe("HardwareIdService", "No old profile found - not a migration");
                return null;
            }

            _logger.LogInfo("HardwareIdService", "Found old profile (.hwprofile), attempting migration...");

            // Read old profile
            var oldProfile = TryLoadOldProfileWithBothScopes();
            if (oldProfile==null)
            {
                _logger.LogWarning("HardwareIdService", "Old profile exists but couldn't be read (DPAPI decryption failed with both scopes)");
                return null;
            }

            if (string.IsNullOrEmpty(oldProfile.DeviceId))
            {
                _logger.LogWarning("HardwareIdService", "Old profile exists but has no DeviceId");
                return null;
            }

            var existingDeviceId=oldProfile.DeviceId;
            _logger.LogInfo("HardwareIdService", $"Found existing Device ID from old profile (length: {existingDeviceId.Length})");

            // Collect if components are valid (won't be used as ID, but stored for future validation)
            StableComponents? components=null;
            // Components are optional here; on failure the profile is saved with null Components
            // and the old ID is still kept.
            try
            {
                components=_stableHardwareId.CollectComponents();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"Failed to collect hardware components: {ex.Message}");
            }

            // CreatedAt takes the old profile's LastUpdated, because the v1 format has no creation
            // time of its own.
            var newProfile=new DeviceIdProfile
            {
                DeviceId=existingDeviceId, // KEEP the same ID!
                Components=components, // Stored for future reference
                Version=2, // Mark as v2 (current redundant storage version)
                CreatedAt=oldProfile.LastUpdated, // Preserve original creation time
                LastUpdated=DateTime.UtcNow,
                MigratedAt=DateTime.UtcNow,
                LegacyDeviceId=existingDeviceId // Store what v1 was for debugging
            };

            // Save to new redundant storage locations (.devprofile files)
            try
            {
                // The .hwprofile is only read, never changed. If this save fails, the next start
                // finds no v2 profile and runs this migration again from the same file.
                _redundantStorage.SaveToAllLocations(newProfile);
                _logger.LogInfo("HardwareIdService", "Migration complete: Old Device ID preserved and saved to new redundant storage (.devprofile)");
                _logger.LogInfo("HardwareIdService", "Old .hwprofile file preserved (not modified)");
            }
            catch (Exception ex)
            {
                _logger.LogError("HardwareIdService", "Failed to save migrated profile to new storage", ex);
                // Even if saving fails, return the old ID to ensure continuity
                _logger.LogWarning("HardwareIdService", "Migration save failed but returning existing ID");
            }

            // The v1 ID is returned even when the save fails, so the device keeps its identity in
            // this session.
            return existingDeviceId;
        }

        /// <summary>
        /// Try to load old profile with both DPAPI scopes (LocalMachine and CurrentUser)
        /// This handles cases where the profile was encrypted with either scope
        /// </summary>
        private OldDeviceProfile? TryLoadOldProfileWithBothScopes()
        {
            // Expected layout: a JSON object whose Data map holds "device_profile" as base64 of a
            // DPAPI blob, and that blob decrypts to an OldDeviceProfile JSON. Default
            // System.Text.Json options match property names case-sensitively, so "Data" and
            // "DeviceId" must match exactly.
            byte[] encryptedData;

            // Read the storage JSON file
            try
            {
                var json = File.ReadAllText(_oldProfilePath, Encoding.UTF8);
                var storage = JsonSerializer.Deserialize<OldStorageData>(json);

                if (storage==null||!storage.Data.ContainsKey("device_profile"))
                {
                    _logger.LogWarning("HardwareIdService", "Old storage file doesn't contain device_profile key");
                    return null;
                }

                var base64Data = storage.Data["device_profile"];
                // Bad base64 throws FormatException, which the catch below turns into null.
                encryptedData=Convert.FromBase64String(base64Data);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"Failed to read old storage file: {ex.Message}");
                return null;
            }

            // Try DPAPI with entropy
            var entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

            // Try CurrentUser scope first (most common for user-specific data)
            try
            {
                // Unprotect succeeds only with the same entropy bytes and a matching scope that
                // were used when the blob was protected. A mismatch throws CryptographicException
                // and moves on to the LocalMachine attempt.
                var decrypted = ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.CurrentUser);
                var profile = JsonSerializer.Deserialize<OldDeviceProfile>(Encoding.UTF8.GetString(decrypted));
                // A blob that decrypts but holds no DeviceId doesn't return; it falls through to
                // the LocalMachine attempt as well.
                if (profile!=null&&!string.IsNullOrEmpty(profile.DeviceId))
                {
                    _logger.LogInfo("HardwareIdService", "Successfully read old profile with CurrentUser DPAPI scope");
                    return profile;
                }
            }
            catch (CryptographicException)
            {
                // CurrentUser scope failed, try LocalMachine
                _logger.LogSafe("HardwareIdService", "CurrentUser DPAPI scope failed, trying LocalMachine...");
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"CurrentUser DPAPI attempt failed: {ex.Message}");
            }

            // Try LocalMachine scope as fallback
            try
            {
                // Same steps as above with LocalMachine scope, which can decrypt data protected by
                // any account on this machine.
                var decrypted = ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.LocalMachine);
                var profile = JsonSerializer.Deserialize<OldDeviceProfile>(Encoding.UTF8.GetString(decrypted));
                if (profile!=null&&!string.IsNullOrEmpty(profile.DeviceId))
                {
                    _logger.LogInfo("HardwareIdService", "Successfully read old profile with LocalMachine DPAPI scope");
                    return profile;
                }
            }
            catch (CryptographicException)
            {
                // Both scopes failed
                _logger.LogWarning("HardwareIdService", "LocalMachine DPAPI scope also failed - cannot decrypt old profile");
            }
            catch (Exception ex)
            {
                _logger.LogWarning("HardwareIdService", $"LocalMachine DPAPI attempt failed: {ex.Message}");
            }

            // Reached when neither scope yields a profile with a DeviceId; the caller then logs
            // and returns null.
            return null;
        }

        // ===== NEW ID GENERATION =====

        private string GenerateAndSaveNewId()
        {
            // Any exception here sends control to the emergency path, whether it comes from
            // collecting components, generating the ID, the 8-character Substring in the log line,
            // or saving. A save failure therefore discards the generated ID, and the emergency ID
            // is returned instead.
            try
            {
                // Collect hardware components
                var components = _stableHardwareId.CollectComponents();

                // Generate stable ID
                var deviceId = _stableHardwareId.GenerateDeviceIdFromComponents(components);
                _logger.LogInfo("HardwareIdService", $"Generated new Device ID: {deviceId.Substring(0, 8)}...");

                // Save to v2 format
                var profile = new DeviceIdProfile
                {
                    DeviceId=deviceId,
                    Components=components,
                    Version=2,
                    CreatedAt=DateTime.UtcNow,
                    LastUpdated=DateTime.UtcNow
                };

                // The ID is returned only after this save succeeds.
                _redundantStorage.SaveToAllLocations(profile);
                _logger.LogInfo("HardwareIdService", "New Device ID saved to redundant storage");

                return deviceId;
            }
            catch (Exception ex)
            {
                _logger.LogError("HardwareIdService", "Failed to generate new Device ID", ex);
                // Emergency fallback - still generate a stable deterministic ID
                return GenerateEmergencyFallbackId();
            }
        }

        /// <summary>
        /// Produces an ID without hardware collection. The MachineGuid-based result is the same on
        /// every run for one Windows install, while the random GUID changes on each call. Save
        /// failures are ignored in both cases, so the returned ID may not persist.
        /// </summary>
        private string GenerateEmergencyFallbackId()
        {
            _logger.LogWarning("HardwareIdService", "Using emergency fallback ID generation");

            // Emergency fallback: use MachineGuid from registry if available
            try
            {
                // MachineGuid is the per-install value Windows keeps under this key. Null or empty
                // skips to the random ID.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var machineGuid = key?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrEmpty(machineGuid))
                {
                    // Hashing rather than using MachineGuid directly gives a deterministic
                    // UUID-shaped string.
                    var fallbackId = ComputeSimpleGuidV5(machineGuid);
                    _logger.LogWarning("HardwareIdService", $"Emergency fallback ID: {fallbackId.Substring(0, 8)}...");

                    // Save even in emergency mode
                    try
                    {
                        var emergencyProfile = new DeviceIdProfile
                        {
                            DeviceId=fallbackId,
                            Components=null, // Can't collect full components in emergency mode
                            Version=2,
                            CreatedAt=DateTime.UtcNow,
                            LastUpdated=DateTime.UtcNow
                        };
                        _redundantStorage.SaveToAllLocations(emergencyProfile);
                    }
                    catch
                    {
                        // Ignore save failures in emergency mode
                    }

                    return fallbackId;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("HardwareIdService", "Emergency fallback also failed", ex);
            }

            // Last resort: random ID (only if everything else fails)
            _logger.LogError("HardwareIdService", "CRITICAL: Generating random last-resort fallback ID!");
            // Guid.ToString() with no format uses the 36-character hyphenated "D" form, matching
            // the shape of ComputeSimpleGuidV5 output.
            var randomId = Guid.NewGuid().ToString();
            try
            {
                var lastResortProfile = new DeviceIdProfile
                {
                    DeviceId=randomId,
                    Components=null,
                    Version=2,
                    CreatedAt=DateTime.UtcNow,
                    LastUpdated=DateTime.UtcNow
                };
                _redundantStorage.SaveToAllLocations(lastResortProfile);
            }
            catch
            {
                // Ignore save failures
            }

            return randomId;
        }

        /// <summary>
        /// Builds the hash input as the namespace bytes followed by the UTF-8 input, takes the
        /// first 16 of SHA-1's 20 output bytes and stamps the UUID version and variant bits. Equal
        /// input always gives equal output.
        /// </summary>
        private string ComputeSimpleGuidV5(string input)
        {
            // Simple deterministic GUID from input (not cryptographically secure, but stable)
            var namespaceBytes = new byte[]
            {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };

            var inputBytes = Encoding.UTF8.GetBytes(input);
            var combined = new byte[namespaceBytes.Length+inputBytes.Length];
            Buffer.BlockCopy(namespaceBytes, 0, combined, 0, namespaceBytes.Length);
            Buffer.BlockCopy(inputBytes, 0, combined, namespaceBytes.Length, inputBytes.Length);

            // The algorithm has to stay fixed, because switching hashes would change every
            // fallback ID already stored.
            using var sha1 = SHA1.Create();
            var hash = sha1.ComputeHash(combined);

            var guidBytes = new byte[16];
            Array.Copy(hash, 0, guidBytes, 0, 16);

            // Version 5 and variant 10xx
            guidBytes[6]=(byte)((guidBytes[6]&0x0F)|0x50);
            // Worked example: if byte 6 is 0xA7, (0xA7 & 0x0F) | 0x50 gives 0x57, so version 5
            // shows as the first hex digit of the third group. If byte 8 is 0xF3, (0xF3 & 0x3F) |
            // 0x80 gives 0xB3, the 10xx variant.
            guidBytes[8]=(byte)((guidBytes[8]&0x3F)|0x80);

            // Formats the bytes in array order as lowercase 8-4-4-4-12 hex. new
            // Guid(bytes).ToString() would instead reorder the first three groups, so swapping to
            // it would change existing IDs.
            return $"{guidBytes[0]:x2}{guidBytes[1]:x2}{guidBytes[2]:x2}{guidBytes[3]:x2}-" +
                   $"{guidBytes[4]:x2}{guidBytes[5]:x2}-" +
                   $"{guidBytes[6]:x2}{guidBytes[7]:x2}-" +
                   $"{guidBytes[8]:x2}{guidBytes[9]:x2}-" +
                   $"{guidBytes[10]:x2}{guidBytes[11]:x2}{guidBytes[12]:x2}{guidBytes[13]:x2}{guidBytes[14]:x2}{guidBytes[15]:x2}";
        }

        // ===== MIGRATION FROM OLD NAMESPACE =====

        private void MigrateFromOldFolder(string programData)
        {
            // The outer catch keeps the constructor from failing on any migration error, but an
            // exception during the file copies skips every later step.
            try
            {
                var oldPath=Path.Combine(programData, "JalrariaVPN", "System");
                var newPath=Path.Combine(programData, "TalriRia", "System");

                // No legacy ProgramData folder means nothing is migrated at all, including the
                // AppData and registry steps below.
                if (!Directory.Exists(oldPath)) return;

                _logger.LogInfo("HardwareIdService", "Found old JalrariaVPN data folder, migrating...");

                if (!Directory.Exists(newPath))
                    Directory.CreateDirectory(newPath);

                foreach (var file in new[] { ".hwprofile", ".devprofile" })
                {
                    var src = Path.Combine(oldPath, file);
                    var dst = Path.Combine(newPath, file);
                    // Files are never overwritten: data already in the current folder wins over
                    // the legacy copy.
                    if (File.Exists(src) && !File.Exists(dst))
                    {
                        File.Copy(src, dst);
                        _logger.LogInfo("HardwareIdService", $"Migrated {file} from JalrariaVPN to TalriRia");
                    }
                }

                // Migrate .devprofile from AppData (APPDATA\JalrariaVPN → APPDATA\TalriRia)
                var oldAppData=System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalrariaVPN");
                var newAppData=System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalriRia");
                // The current AppData folder is created only when there is legacy AppData to copy
                // from.
                if (Directory.Exists(oldAppData)&&!Directory.Exists(newAppData))
                    Directory.CreateDirectory(newAppData);
                if (Directory.Exists(oldAppData))
                {
                    var srcApp=Path.Combine(oldAppData, ".devprofile");
                    var dstApp=Path.Combine(newAppData, ".devprofile");
                    if (File.Exists(srcApp)&&!File.Exists(dstApp))
                    {
                        File.Copy(srcApp, dstApp);
                        _logger.LogInfo("HardwareIdService", "Migrated .devprofile from AppData\\JalrariaVPN to AppData\\TalriRia");
                    }
                }

                // Migrate registry DeviceProfile: HKLM\SOFTWARE\JalrariaVPN → HKLM\SOFTWARE\TalriRia
                try
                {
                    // Each registry hive has its own try, so a failure in one, such as an access
                    // error on HKLM, doesn't stop the HKCU step.
                    using var oldKey=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JalrariaVPN");
                    if (oldKey!=null)
                    {
                        var oldProfile=oldKey.GetValue("DeviceProfile") as string;
                        if (!string.IsNullOrEmpty(oldProfile))
                        {
                            // CreateSubKey opens the key for writing, creating it if it doesn't
                            // exist.
                            using var newKey=Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TalriRia");
                            // An existing TalriRia value wins and is never replaced.
                            if (newKey?.GetValue("DeviceProfile")==null)
                            {
                                newKey?.SetValue("DeviceProfile", oldProfile);
                                _logger.LogInfo("HardwareIdService", $"Migrated DeviceProfile from HKLM\\JalrariaVPN to HKLM\\TalriRia");
                            }
                        }
                    }
                }
                catch { }

                // Migrate registry DeviceProfile: HKCU\SOFTWARE\JalrariaVPN → HKCU\SOFTWARE\TalriRia
                try
                {
                    using var oldKey=Registry.CurrentUser.OpenSubKey(@"SOFTWARE\JalrariaVPN");
                    if (oldKey!=null)
                    {
                        var oldProfile=oldKey.GetValue("DeviceProfile") as string;
                        if (!string.IsNullOrEmpty(oldProfile))
                        {
                            using var newKey=Registry.CurrentUser.CreateSubKey(@"SOFTWARE\TalriRia");
                            if (newKey?.GetValue("DeviceProfile")==null)
                            {
                                newKey?.SetValue("DeviceProfile", oldProfile);
                                _logger.LogInfo("HardwareIdService", $"Migrated DeviceProfile from HKCU\\JalrariaVPN to HKCU\\TalriRia");
                            }
                        }
                    }
                }
                catch { }

                _logger.LogInfo("HardwareIdService", "Migration from JalrariaVPN completed");
            }
            catch (Exception ex)
            {
                // Logged as a warning only, so ID resolution continues with whatever was copied.
                _logger.LogWarning("HardwareIdService", $"Migration from JalrariaVPN failed (non-critical): {ex.Message}");
            }
        }

        // ===== CLEANUP =====

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false and only sets the flag. The lock is disposed only through
        /// Dispose(), after which GetVendorId and ClearCache throw ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                _logger.LogInfo("HardwareIdService", "Disposing");
                _cacheLock?.Dispose();
            }

            _disposed=true;
        }

        ~HardwareIdService()
        {
            Dispose(false);
        }

        // ===== OLD STYLE CLASSES FOR MIGRATION =====

        /// <summary>
        /// Old storage data structure (for migration)
        /// </summary>
        private class OldStorageData
        {
            /// <summary>
            /// Keys come from the JSON object; only "device_profile" is read.
            /// </summary>
            public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
            public DateTime LastModified { get; set; }
        }

        /// <summary>
        /// Old device profile structure (for migration)
        /// </summary>
        private class OldDeviceProfile
        {
            public string DeviceId { get; set; } = string.Empty;
            public OldHardwareComponents? Components { get; set; }
            /// <summary>
            /// During migration this becomes the new profile's CreatedAt.
            /// </summary>
            public DateTime LastUpdated { get; set; }
        }

        /// <summary>
        /// Old hardware component structure (for migration)
        /// </summary>
        private class OldHardwareComponents
        {
            public string MachineGuid { get; set; } = string.Empty;
            public string CpuId { get; set; } = string.Empty;
            public string MacAddress { get; set; } = string.Empty;
            public string MotherboardSerial { get; set; } = string.Empty;
            public string BiosSerial { get; set; } = string.Empty;
        }
    }
}
