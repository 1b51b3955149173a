/*
 * Keeps one device profile in three places so that losing or corrupting one copy does not lose the
 * profile: a registry value, a LocalMachine DPAPI-protected file under the common application data
 * folder, and a CurrentUser-protected file under the user's application data folder.
 * SaveToAllLocations writes every copy and throws only when none succeeds. LoadWithConsensus reads
 * all three and drops copies that are missing, unreadable or have an empty DeviceId. It then picks
 * the DeviceId held by two copies, the single survivor, or else the newest copy, and rewrites any
 * copy that differs.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalriRia.Services.Security
{
    /// <summary>
    /// Redundant triple-location storage for device hardware profile.
    /// Stores profile in 3 locations with auto-restore on mismatch or corruption.
    /// v2 format: stores StableComponents instead of legacy DeviceId string.
    /// </summary>
    public class RedundantStorage
    {
        private readonly FileLogger _logger;
        /// <summary>
        /// Full path of the ProgramData copy; it is set even when its folder could not be created,
        /// in which case reads find no file and writes return false.
        /// </summary>
        private readonly string _programDataPath;
        /// <summary>
        /// Full path of the per-user copy, which uses the same file name under the user's
        /// application data folder.
        /// </summary>
        private readonly string _appDataPath;
        /// <summary>
        /// Both hives use the same subkey path and value name; writing under HKLM needs
        /// administrator rights, HKCU does not.
        /// </summary>
        private const string RegistryPathHKLM = "SOFTWARE\\TalriRia";
        private const string RegistryPathHKCU = "SOFTWARE\\TalriRia";
        /// <summary>
        /// Name of the value that holds the JSON in both hives; HasStoredProfile and
        /// LoadFromRegistry look only at this value.
        /// </summary>
        private const string RegistryValueName = "DeviceProfile";
        /// <summary>
        /// File name shared by both file copies; AtomicFileWrite adds .tmp and .bak beside it.
        /// </summary>
        private const string ProfileFileName = ".devprofile";

        /// <summary>
        /// Initializes redundant storage paths
        /// </summary>
        public RedundantStorage(FileLogger logger)
        {
            // A null logger throws before any folder is touched, since the directory setup below
            // already reports through it.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Location 2: ProgramData (Machine scope, hidden)
            var programDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TalriRia", "System");
            // Folder failures are logged and reported inside EnsureDirectoryExists rather than
            // thrown, so construction still succeeds and the other locations stay usable.
            EnsureDirectoryExists(programDataPath, hidden: true, location: "ProgramData");
            _programDataPath = Path.Combine(programDataPath, ProfileFileName);

            // Location 3: AppData (User scope, visible in app folder)
            // Create: off Windows the folder may not exist yet, and an empty path would land in the working directory.
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                "TalriRia");
            // Unlike the ProgramData folder, this folder is left visible; only the profile file
            // inside it is later marked hidden.
            EnsureDirectoryExists(appDataPath, hidden: false, location: "AppData");
            _appDataPath = Path.Combine(appDataPath, ProfileFileName);

            _logger.LogSafe("RedundantStorage", "Initialized with 3 storage locations (v2 format)");
        }

        /// <summary>
        /// Saves device profile to all 3 locations
        /// </summary>
        public void SaveToAllLocations(DeviceIdProfile profile)
        {
            // Each location is tried in its own try block so that one failure cannot stop the
            // rest; the order is registry, AppData, then ProgramData.
            var successCount = 0;
            var errors = new List<string>();

            // Location 1: Registry
            try
            {
                // The helpers catch their own errors and return false, so errors only collects
                // exceptions that escape them; a false result just leaves successCount unchanged.
                if (SaveToRegistry(profile))
                {
                    successCount++;
                    _logger.LogSafe("RedundantStorage", "Saved to Registry");
                }
            }
            catch (Exception ex)
            {
                errors.Add($"Registry: {ex.Message}");
            }

            // Location 2: AppData
            try
            {
                if (SaveToAppData(profile))
                {
                    successCount++;
                    _logger.LogSafe("RedundantStorage", "Saved to AppData");
                }
            }
            catch (Exception ex)
            {
                errors.Add($"AppData: {ex.Message}");
            }

            // Location 3: ProgramData
            try
            {
                if (SaveToProgramData(profile))
                {
                    successCount++;
                    _logger.LogSafe("RedundantStorage", "Saved to ProgramData");
                }
            }
            catch (Exception ex)
            {
                errors.Add($"ProgramData: {ex.Message}");
            }

            // A partial save such as 1/3 is only logged; a later LoadWithConsensus rewrites the
            // missing copies from the one that was saved.
            _logger.LogInfo("RedundantStorage", $"Profile saved to {successCount}/3 locations");

            // Only a total failure throws, so callers get an InvalidOperationException when no
            // copy at all could be written.
            if (successCount == 0)
            {
                var errorMessage = string.Join("; ", errors);
                _logger.LogError("RedundantStorage",
                    $"CRITICAL: Failed to save to any location! Errors: {errorMessage}");
                throw new InvalidOperationException(
                    $"Failed to save device profile to any storage location: {errorMessage}");
            }
        }

        /// <summary>
        /// Loads profile with consensus algorithm and auto-restore
        /// </summary>
        public DeviceIdProfile? LoadWithConsensus()
        {
            // Keeps every location, including null results, because RepairStorageIfNeeded needs
            // the full list to rewrite missing and unreadable copies.
            var profiles = new List<(string location, DeviceIdProfile? profile)>();

            // Load from all locations
            profiles.Add(("ProgramData", LoadFromProgramData()));
            // Holds whichever hive LoadFromRegistry found first, HKLM before HKCU, so the two
            // registry copies count as a single vote.
            profiles.Add(("Registry", LoadFromRegistry()));
            profiles.Add(("AppData", LoadFromAppData()));

            // Filter out null or invalid profiles
            var validProfiles = profiles.Where(p => p.profile != null &&
                                                    !string.IsNullOrEmpty(p.profile.DeviceId)).ToList();

            // Nothing readable anywhere: return null and write nothing.
            if (validProfiles.Count == 0)
            {
                _logger.LogInfo("RedundantStorage", "No stored profiles found in new format");
                return null;
            }

            // Consensus: group by DeviceId, find the most common (majority)
            var grouped = validProfiles
                .GroupBy(p => p.profile!.DeviceId)
                .OrderByDescending(g => g.Count())
                .ToList();

            // Groups are ordered by size, and OrderByDescending is stable, so groups of equal size
            // keep the read order ProgramData, Registry, AppData. For example, ProgramData=A,
            // Registry=A and AppData=B give group A with 2 entries, so the ProgramData copy is
            // returned and AppData is rewritten from it.
            var consensusId = grouped.First();
            // The result is the first member of the largest group, so its other fields, such as
            // LastUpdated and Components, come from that copy even when agreeing copies differ in
            // them.
            var consensusProfile = grouped.First().First().profile!;

            _logger.LogInfo("RedundantStorage",
                $"Found {validProfiles.Count} valid profiles, consensus: {grouped.First().Count()} matching");

            // Need at least 2 of 3 locations to agree (or all if only 1 exists)
            if (consensusId.Count() >= 2 || validProfiles.Count == 1)
            {
                // Two agreeing copies, or a single surviving copy, are accepted as they are; the
                // repair rewrites every location whose DeviceId is missing or different.
                RepairStorageIfNeeded(consensusProfile, profiles);
                return consensusProfile;
            }

            // No consensus - use most recent by LastUpdated
            _logger.LogWarning("RedundantStorage",
                "No consensus - all profiles have different IDs. Using most recent.");

            // Reached when two or three copies are valid but no DeviceId appears twice, such as A,
            // B and C; the latest LastUpdated wins, and ties keep the read order.
            var profilesByRecency = validProfiles
                .OrderByDescending(p => p.profile!.LastUpdated)
                .ToList();

            var verifiedProfile = profilesByRecency.First().profile!;

            // Every other copy is then overwritten with the newest one, so if those writes succeed
            // the next load finds matching copies.
            RepairStorageIfNeeded(verifiedProfile, profiles);

            return verifiedProfile;
        }

        /// <summary>
        /// Checks if any stored profile exists
        /// </summary>
        public bool HasStoredProfile()
        {
            // Checks only that some copy exists, not that it decrypts or parses, so this can
            // return true while LoadWithConsensus returns null.
            if (File.Exists(_programDataPath))
                return true;

            // Registry errors, such as missing access rights, count as no value rather than
            // propagating.
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegistryPathHKLM);
                if (key?.GetValue(RegistryValueName) != null)
                    return true;
            }
            catch
            {
            }

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPathHKCU);
                if (key?.GetValue(RegistryValueName) != null)
                    return true;
            }
            catch
            {
            }

            // The AppData copy is checked last; the order only affects how soon the method
            // returns, not its answer.
            if (File.Exists(_appDataPath))
                return true;

            return false;
        }

        // === Private helper methods ===

        // Shared entropy for DPAPI encryption
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("MivoVex_Redundant_Storage_v2");

        /// <summary>
        /// Saves profile to ProgramData with LocalMachine DPAPI encryption
        /// </summary>
        private bool SaveToProgramData(DeviceIdProfile profile)
        {
            // Any failure, including DPAPI being unavailable, is logged and returned as false so
            // that the caller can go on with the other locations.
            try
            {
                var json = JsonSerializer.Serialize(profile, GetJsonOptions());
                var jsonBytes = Encoding.UTF8.GetBytes(json);

                byte[] encrypted;
                try
                {
                    // LocalMachine scope ties the blob to this machine rather than to one account,
                    // so any account on it can decrypt the file; Unprotect must be given the same
                    // _entropy or it fails.
                    encrypted = ProtectedData.Protect(
                        jsonBytes,
                        _entropy,
                        DataProtectionScope.LocalMachine
                    );
                }
                finally
                {
                    // Clear plaintext from memory after encryption
                    Array.Clear(jsonBytes, 0, jsonBytes.Length);
                }

                // Atomic write with backup
                return AtomicFileWrite(_programDataPath, encrypted, setHiddenReadOnly: true);
            }
            catch (Exception ex)
            {
                _logger.LogError("RedundantStorage", "Failed to save to ProgramData", ex);
                return false;
            }
        }

        /// <summary>
        /// Loads profile from ProgramData with decryption
        /// </summary>
        private DeviceIdProfile? LoadFromProgramData()
        {
            try
            {
                if (!File.Exists(_programDataPath))
                    return null;

                // The whole file is the raw DPAPI blob with no header, exactly as
                // SaveToProgramData writes it.
                var encryptedData = File.ReadAllBytes(_programDataPath);

                // A corrupted file, a blob from another machine or different entropy makes this
                // throw a CryptographicException; the catch below turns that into null, so the
                // copy is treated as invalid and later rewritten.
                var decrypted = ProtectedData.Unprotect(
                    encryptedData,
                    _entropy,
                    DataProtectionScope.LocalMachine
                );

                try
                {
                    var json = Encoding.UTF8.GetString(decrypted);
                    return JsonSerializer.Deserialize<DeviceIdProfile>(json, GetJsonOptions());
                }
                finally
                {
                    // The decrypted JSON buffer is wiped even when deserialization throws.
                    Array.Clear(decrypted, 0, decrypted.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("RedundantStorage", $"Failed to load from ProgramData: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Saves profile to Registry (both HKLM and HKCU)
        /// </summary>
        private bool SaveToRegistry(DeviceIdProfile profile)
        {
            try
            {
                // Serialized once and written to both hives as a plain JSON string, which
                // LoadFromRegistry parses without a decryption step.
                var json = JsonSerializer.Serialize(profile, GetJsonOptions());
                bool hklmSuccess = false;
                bool hkcuSuccess = false;

                // Save to HKLM for system-level persistence
                try
                {
                    // CreateSubKey opens the key if it already exists, so repeated saves overwrite
                    // the same value.
                    using var key = Registry.LocalMachine.CreateSubKey(RegistryPathHKLM);
                    if (key != null)
                    {
                        key.SetValue(RegistryValueName, json, RegistryValueKind.String);
                        hklmSuccess = true;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Non-admin cannot write to HKLM — expected, not an error
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("RedundantStorage", $"Failed to save to HKLM: {ex.Message}");
                }

                // Also save to HKCU for redundancy
                try
                {
                    // HKCU is written even when the HKLM write succeeded, so after a full save
                    // both hives hold the same JSON.
                    using var key = Registry.CurrentUser.CreateSubKey(RegistryPathHKCU);
                    if (key != null)
                    {
                        key.SetValue(RegistryValueName, json, RegistryValueKind.String);
                        hkcuSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("RedundantStorage", $"Failed to save to HKCU: {ex.Message}");
                }

                // One hive is enough for the registry to count as saved; a run without HKLM write
                // access ends with the HKCU copy only.
                return hklmSuccess || hkcuSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("RedundantStorage", $"Failed to save to Registry: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Loads profile from Registry (tries HKLM first, then HKCU)
        /// </summary>
        private DeviceIdProfile? LoadFromRegistry()
        {
            try
            {
                string? regValue = null;

                // Try HKLM first (system-wide persistence)
                try
                {
                    // HKLM wins whenever it holds a non-empty string, even if HKCU holds a
                    // different profile.
                    using var key = Registry.LocalMachine.OpenSubKey(RegistryPathHKLM);
                    regValue = key?.GetValue(RegistryValueName) as string;
                }
                catch
                {
                    // HKLM not accessible, try HKCU
                }

                // Fallback to HKCU
                if (string.IsNullOrEmpty(regValue))
                {
                    // HKCU is read only when HKLM was unreadable or missing, or held an empty or
                    // non-string value.
                    try
                    {
                        using var key = Registry.CurrentUser.OpenSubKey(RegistryPathHKCU);
                        regValue = key?.GetValue(RegistryValueName) as string;
                    }
                    catch
                    {
                        // HKCU also failed
                    }
                }

                if (string.IsNullOrEmpty(regValue))
                    return null;

                // Invalid JSON throws here, and the outer catch returns null without trying HKCU,
                // even if that copy is sound.
                return JsonSerializer.Deserialize<DeviceIdProfile>(regValue, GetJsonOptions());
            }
            catch (Exception ex)
            {
                _logger.LogWarning("RedundantStorage", $"Failed to load from Registry: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Saves profile to AppData with CurrentUser DPAPI encryption
        /// </summary>
        private bool SaveToAppData(DeviceIdProfile profile)
        {
            try
            {
                // Same JSON as the other locations, but on Windows it is protected with
                // CurrentUser scope, so only this user's account can decrypt it.
                var json = JsonSerializer.Serialize(profile, GetJsonOptions());
                var jsonBytes = Encoding.UTF8.GetBytes(json);

                byte[] encrypted;
                try
                {
                    encrypted = ProtectedData.Protect(
                        jsonBytes,
                        _entropy,
                        DataProtectionScope.CurrentUser
                    );
                }
                catch (PlatformNotSupportedException)
                {
                    // No DPAPI off Windows: the user's own folder keeps the profile as it is.
                    encrypted = (byte[])jsonBytes.Clone();
                }
                finally
                {
                    // The fallback clones the buffer because jsonBytes is zeroed here; without the
                    // clone the file would be written as all zeros.
                    Array.Clear(jsonBytes, 0, jsonBytes.Length);
                }

                // Atomic write with backup
                return AtomicFileWrite(_appDataPath, encrypted, setHiddenReadOnly: false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("RedundantStorage", $"Failed to save to AppData: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Loads profile from AppData with CurrentUser decryption
        /// </summary>
        private DeviceIdProfile? LoadFromAppData()
        {
            try
            {
                if (!File.Exists(_appDataPath))
                    return null;

                var encryptedData = File.ReadAllBytes(_appDataPath);

                byte[] decrypted;
                try
                {
                    // Off Windows, Unprotect throws PlatformNotSupportedException and the file
                    // bytes are used as plain JSON, matching the fallback in SaveToAppData; any
                    // other decryption error reaches the outer catch and yields null.
                    decrypted = ProtectedData.Unprotect(
                        encryptedData,
                        _entropy,
                        DataProtectionScope.CurrentUser
                    );
                }
                catch (PlatformNotSupportedException)
                {
                    // Written without DPAPI (see SaveToAppData).
                    decrypted = encryptedData;
                }

                try
                {
                    var json = Encoding.UTF8.GetString(decrypted);
                    return JsonSerializer.Deserialize<DeviceIdProfile>(json, GetJsonOptions());
                }
                finally
                {
                    // In the fallback case decrypted is the read buffer itself, so this also wipes
                    // the file bytes.
                    Array.Clear(decrypted, 0, decrypted.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("RedundantStorage", $"Failed to load from AppData: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Atomic file write with backup and error recovery
        /// </summary>
        private bool AtomicFileWrite(string targetPath, byte[] data, bool setHiddenReadOnly)
        {
            // Sibling names: a .tmp left by an earlier interrupted write is simply overwritten,
            // and the .bak normally exists only briefly around File.Replace.
            var tempPath = targetPath + ".tmp";
            var backupPath = targetPath + ".bak";

            try
            {
                // Write to temp file first
                File.WriteAllBytes(tempPath, data);

                // Backup existing file if it exists
                if (File.Exists(targetPath))
                {
                    // Remove read-only attribute from target if present
                    var existingAttributes = File.GetAttributes(targetPath);
                    // A read-only target, as the ProgramData copy is left after each save, would
                    // make File.Replace fail, so the flag is cleared first.
                    if ((existingAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(targetPath, existingAttributes & ~FileAttributes.ReadOnly);
                    }

                    // Replace with backup
                    File.Replace(tempPath, targetPath, backupPath, ignoreMetadataErrors: true);

                    // Clean up backup after successful replace
                    try
                    {
                        // The backup only guards the Replace step; once the new file is in place
                        // it is deleted, and a failure to delete it is ignored.
                        if (File.Exists(backupPath))
                            File.Delete(backupPath);
                    }
                    catch
                    {
                        // Backup cleanup failure is not critical
                    }
                }
                else
                {
                    // No existing file, simple move
                    File.Move(tempPath, targetPath);
                }

                // Set attributes
                if (setHiddenReadOnly)
                {
                    // Assigning attributes replaces all existing ones: the ProgramData copy ends
                    // up ReadOnly and Hidden, the AppData copy only Hidden, which is why the
                    // read-only check above matters on the next ProgramData write.
                    File.SetAttributes(targetPath, FileAttributes.ReadOnly | FileAttributes.Hidden);
                }
                else
                {
                    File.SetAttributes(targetPath, FileAttributes.Hidden);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("RedundantStorage", $"AtomicFileWrite failed for {targetPath}", ex);

                // Try to recover from backup
                try
                {
                    // The backup is restored only when the target is gone, as when Replace moved
                    // the old file aside but did not finish; an existing target is left alone.
                    if (File.Exists(backupPath) && !File.Exists(targetPath))
                    {
                        File.Move(backupPath, targetPath);
                        _logger.LogWarning("RedundantStorage", "Recovered from backup after failed write");
                    }
                }
                catch
                {
                    // Recovery also failed
                }

                // Clean up temp file
                try
                {
                    // Removes the temp file so that a failed write leaves no partial copy next to
                    // the profile.
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    // Ignore
                }

                // Returning false lets the caller count this location as failed instead of
                // aborting.
                return false;
            }
        }

        /// <summary>
        /// Repairs storage locations that don't match the valid profile
        /// </summary>
        private void RepairStorageIfNeeded(DeviceIdProfile validProfile, List<(string location, DeviceIdProfile? profile)> allProfiles)
        {
            // Walks all three locations, including those that loaded as null, and rewrites each
            // one whose DeviceId is missing or differs from validProfile; matching copies are left
            // untouched even if their other fields differ.
            foreach (var (location, profile) in allProfiles)
            {
                if (profile == null || string.IsNullOrEmpty(profile.DeviceId) ||
                    profile.DeviceId != validProfile.DeviceId)
                {
                    _logger.LogInfo("RedundantStorage", $"Repairing {location} storage...");

                    // Location names must match the strings used in LoadWithConsensus; an unknown
                    // name maps to false and is only logged as a failed repair.
                    bool repaired = location switch
                    {
                        "ProgramData" => SaveToProgramData(validProfile),
                        "Registry" => SaveToRegistry(validProfile),
                        "AppData" => SaveToAppData(validProfile),
                        _ => false
                    };

                    if (repaired)
                    {
                        _logger.LogInfo("RedundantStorage", $"{location} repaired successfully");
                    }
                    else
                    {
                        _logger.LogWarning("RedundantStorage", $"Failed to repair {location}");
                    }
                }
            }
        }

        /// <summary>
        /// Ensures directory exists with optional hidden attribute
        /// </summary>
        private void EnsureDirectoryExists(string path, bool hidden, string location)
        {
            // An existing folder is left as it is, so the hidden attribute is applied only when
            // this call creates the folder.
            if (Directory.Exists(path))
                return;

            try
            {
                var dirInfo = Directory.CreateDirectory(path);
                if (hidden)
                {
                    try
                    {
                        // Hiding is best-effort; if it fails, the created folder is still usable.
                        dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                    }
                    catch
                    {
                        // Best-effort
                    }
                }
            }
            catch (Exception ex)
            {
                // Graceful degradation: log + telemetry, do NOT rethrow.
                // Other storage locations (Registry/AppData) may still succeed.
                _logger.LogWarning("RedundantStorage",
                    $"Cannot ensure {location} dir '{path}': {ex.Message} — degrading, other locations remain");
                // Reports the failure with the location name and exception type as tags, then
                // returns normally, so the constructor finishes and that location simply fails
                // later.
                ErrorReporter.ReportError(
                    "redundant_storage_dir_init_failed",
                    $"{location}: {ex.GetType().Name}: {ex.Message}",
                    new Dictionary<string, string>
                    {
                        ["location"] = location,
                        ["exc"] = ex.GetType().Name
                    },
                    null);
            }
        }

        /// <summary>
        /// A new options object is created on each call; saving and loading both use it, so the
        /// property names written are the names read back. The camel-case policy applies to
        /// properties without an explicit JsonPropertyName.
        /// </summary>
        private static JsonSerializerOptions GetJsonOptions()
        {
            return new JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
        }
    }
}
