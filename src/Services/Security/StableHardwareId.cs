using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TalriRia.Services.Security
{
    /// <summary>
    /// Hardware identification based on stable components only.
    /// Uses UUID v5 (RFC 4122 §4.3) — name-based UUID with SHA-1 hash.
    /// Stable components: SMBIOS UUID, SystemDisk Serial, MachineGuid
    /// </summary>
    public class StableHardwareId
    {
        private readonly FileLogger _logger;
        private const int MaxRetries = 3;
        private static readonly int[] RetryDelaysMs = { 500, 1000, 2000 };

        public StableHardwareId(FileLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Collects all available stable hardware components.
        /// Extended with retry for BIOS errors - up to 3 attempts per component.
        /// </summary>
        public StableComponents CollectComponents()
        {
            var components = new StableComponents();

            // SMBIOS UUID with retry
            components.SmbiosUuid = GetSmbiosUuidWithRetry();
            if (!string.IsNullOrEmpty(components.SmbiosUuid))
            {
                _logger.LogSafe("StableHardwareId", "SMBIOS UUID collected successfully");
            }

            // Disk Serial with retry
            components.DiskSerial = GetSystemDiskSerialWithRetry();
            if (!string.IsNullOrEmpty(components.DiskSerial))
            {
                _logger.LogSafe("StableHardwareId", "Disk Serial collected successfully");
            }

            // MachineGuid (immediate, no BIOS pressure)
            components.MachineGuid = GetMachineGuid();
            if (!string.IsNullOrEmpty(components.MachineGuid))
            {
                _logger.LogSafe("StableHardwareId", "MachineGuid collected successfully");
            }

            var available = components.GetAvailableCount();
            _logger.LogInfo("StableHardwareId", $"Collected {available}/3 stable components");

            return components;
        }

        /// <summary>
        /// Generates deterministic Device ID from available stable components.
        /// Changes to non-stable hardware (GPU, Network, RAM) do NOT affect this ID.
        /// </summary>
        public string GenerateDeviceId()
        {
            var components = CollectComponents();
            return GenerateDeviceIdFromComponents(components);
        }

        /// <summary>
        /// Generates Device ID from components using UUID v5 (RFC 4122 §4.3).
        /// Always uses fixed order [SmbiosUuid|DiskSerial|MachineGuid] — no sorting.
        /// This ensures determinism: same components always produce same Device ID.
        /// </summary>
        public string GenerateDeviceIdFromComponents(StableComponents components)
        {
            var available = components.GetNonEmptyComponents();
            if (available.Count == 0)
            {
                _logger.LogError("StableHardwareId", "CRITICAL: No stable hardware components available!", null);
                throw new InvalidOperationException("Cannot generate Device ID: no stable hardware components available");
            }

            // Fixed order: [SmbiosUuid|DiskSerial|MachineGuid] - no sorting
            var components_ordered = components.GetValidComponentsInOrder();
            var input = string.Join("|", components_ordered);

            _logger.LogInfo("StableHardwareId", $"Generating UUID v5 from {available.Count} components (fixed format)");

            return ComputeGuidV5(input);
        }

        /// <summary>
        /// Gets SMBIOS UUID with retry logic.
        /// </summary>
        private string GetSmbiosUuidWithRetry()
        {
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    var result = GetSmbiosUuid();
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                    if (attempt < MaxRetries)
                    {
                        _logger.LogSafe("StableHardwareId", $"SMBIOS UUID attempt {attempt} returned null, retrying...");
                        Thread.Sleep(RetryDelaysMs[attempt - 1]);
                    }
                }
                catch (Exception ex)
                {
                    if (attempt < MaxRetries)
                    {
                        _logger.LogWarning("StableHardwareId", $"SMBIOS UUID attempt {attempt} failed: {ex.Message}, retrying...");
                        Thread.Sleep(RetryDelaysMs[attempt - 1]);
                    }
                    else
                    {
                        _logger.LogError("StableHardwareId", $"SMBIOS UUID all {MaxRetries} attempts failed", ex);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Known invalid/default SMBIOS UUIDs that should be rejected.
        /// These are hardware-specific defaults that would cause collisions.
        /// </summary>
        private static readonly string[] InvalidSmbiosUuids = new[]
        {
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",  // All F's - completely invalid
            "00000000-0000-0000-0000-000000000000",  // All 0's - invalid
            "03000200-0400-0500-0006-000700080009",  // ASRock default - hardware-specific invalid
            "00020003-0004-0005-0006-000700080009"   // Other common invalid pattern
        };

        /// <summary>
        /// SMBIOS UUID from Win32_ComputerSystemProduct
        /// </summary>
        private string GetSmbiosUuid()
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (var obj in searcher.Get())
            {
                var uuid = obj["UUID"]?.ToString()?.Trim().ToUpperInvariant();
                if (!string.IsNullOrEmpty(uuid))
                {
                    // Check against known invalid UUIDs
                    if (InvalidSmbiosUuids.Contains(uuid))
                    {
                        _logger.LogWarning("StableHardwareId", $"SMBIOS UUID is invalid/default: {uuid}");
                        continue;
                    }

                    // Validate UUID format
                    if (uuid.Length >= 32 && uuid.Contains('-'))
                    {
                        return uuid;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets disk serial for SystemDisk (C:) with retry.
        /// </summary>
        private string GetSystemDiskSerialWithRetry()
        {
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    var result = GetSystemDiskSerial();
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                    if (attempt < MaxRetries)
                    {
                        _logger.LogSafe("StableHardwareId", $"Disk Serial attempt {attempt} returned null, retrying...");
                        Thread.Sleep(RetryDelaysMs[attempt - 1]);
                    }
                }
                catch (Exception ex)
                {
                    if (attempt < MaxRetries)
                    {
                        _logger.LogWarning("StableHardwareId", $"Disk Serial attempt {attempt} failed: {ex.Message}, retrying...");
                        Thread.Sleep(RetryDelaysMs[attempt - 1]);
                    }
                    else
                    {
                        _logger.LogError("StableHardwareId", $"Disk Serial all {MaxRetries} attempts failed", ex);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Disk serial for System Disk (C:).
        /// Targets the System Drive first, falling back to the first fixed physical disk.
        /// </summary>
        private string GetSystemDiskSerial()
        {
            // Get system drive letter (e.g. "C")
            try
            {
                var systemDrive = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                if (string.IsNullOrEmpty(systemDrive))
                {
                    return null;
                }

                // Strip trailing backslash and colon for WMI
                var driveLetter = systemDrive.TrimEnd('\\', ':');

                // Query the partitions of the system drive
                var diskSerial = GetDiskSerialViaLogicalDisk(driveLetter);
                if (!string.IsNullOrEmpty(diskSerial))
                {
                    return diskSerial;
                }

                // Fallback: first physical disk by DeviceID order
                diskSerial = GetFirstPhysicalDiskSerial();
                if (!string.IsNullOrEmpty(diskSerial))
                {
                    return diskSerial;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("StableHardwareId", $"GetSystemDiskSerial error: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Gets disk serial via Win32_LogicalDisk (drive letter association)
        /// </summary>
        private string GetDiskSerialViaLogicalDisk(string driveLetter)
        {
            try
            {
                // First, get the logical disk for our drive letter
                using var searcher = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{driveLetter}:'}} WHERE AssocClass=Win32_LogicalDiskToPartition"
                );

                foreach (var partition in searcher.Get())
                {
                    var partitionDeviceId = partition["DeviceID"]?.ToString();
                    if (string.IsNullOrEmpty(partitionDeviceId)) continue;

                    // Then find the physical disk for this partition
                    using var diskSearcher = new ManagementObjectSearcher(
                        $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partitionDeviceId}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition"
                    );

                    foreach (var physicalDisk in diskSearcher.Get())
                    {
                        var serial = physicalDisk["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(serial) && serial.Length >= 4)
                        {
                            return serial;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("StableHardwareId", $"GetDiskSerialViaLogicalDisk error: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Gets serial from first Win32_DiskDrive by DeviceID order
        /// This targets the system disk (usually PhysicalDrive0)
        /// </summary>
        private string GetFirstPhysicalDiskSerial()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceID, SerialNumber FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'"
                );

                var disks = new List<(string deviceId, string serial)>();

                foreach (var obj in searcher.Get())
                {
                    var serial = obj["SerialNumber"]?.ToString()?.Trim();
                    var deviceId = obj["DeviceID"]?.ToString() ?? "";

                    if (!string.IsNullOrEmpty(serial) && serial.Length >= 4)
                    {
                        disks.Add((deviceId, serial));
                    }
                }

                // Sort by DeviceID - System disk (C:) typically has lowest DeviceID
                if (disks.Count > 0)
                {
                    disks.Sort((a, b) => string.Compare(a.deviceId, b.deviceId, StringComparison.OrdinalIgnoreCase));
                    return disks[0].serial;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("StableHardwareId", $"GetFirstPhysicalDiskSerial error: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// MachineGuid from Registry
        /// HKLM\\SOFTWARE\\Microsoft\\Cryptography
        /// </summary>
        private string GetMachineGuid()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var value = key?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrEmpty(value) && value.Length >= 32)
                {
                    return value;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("StableHardwareId", $"GetMachineGuid error: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Computes GUID using UUID v5 algorithm (RFC 4122 §4.3).
        /// Uses a fixed application namespace.
        /// This is deterministic: same input always produces the same GUID.
        /// </summary>
        private string ComputeGuidV5(string input)
        {
            // RFC 4122 §4.3: SHA-1 hash of concatenated namespace + name
            // Application namespace (placeholder)
            byte[] namespaceBytes = new byte[] {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };

            // Hash input
            var inputBytes = Encoding.UTF8.GetBytes(input);

            // Concatenate namespace + name bytes
            var combined = new byte[namespaceBytes.Length + inputBytes.Length];
            Buffer.BlockCopy(namespaceBytes, 0, combined, 0, namespaceBytes.Length);
            Buffer.BlockCopy(inputBytes, 0, combined, namespaceBytes.Length, inputBytes.Length);

            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(combined);

                // Take first 16 bytes of SHA-1 for GUID
                var guidBytes = new byte[16];
                Array.Copy(hash, 0, guidBytes, 0, 16);

                // Set version to 5 (0b0101xxxx)
                guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50);

                // Set variant to RFC 4122 (10xxxxxx)
                guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);

                // Format as GUID string (lowercase, standard v5 format)
                var guid = $"{guidBytes[0]:x2}{guidBytes[1]:x2}{guidBytes[2]:x2}{guidBytes[3]:x2}" +
                           $"-{guidBytes[4]:x2}{guidBytes[5]:x2}" +
                           $"-{guidBytes[6]:x2}{guidBytes[7]:x2}" +
                           $"-{guidBytes[8]:x2}{guidBytes[9]:x2}" +
                           $"-{guidBytes[10]:x2}{guidBytes[11]:x2}{guidBytes[12]:x2}{guidBytes[13]:x2}{guidBytes[14]:x2}{guidBytes[15]:x2}";

                return guid;
            }
        }
    }

    /// <summary>
    /// Container for hardware components
    /// </summary>
    public class StableComponents
    {
        public string SmbiosUuid { get; set; }
        public string DiskSerial { get; set; }
        public string MachineGuid { get; set; }

        public int GetAvailableCount()
        {
            int count = 0;
            if (!string.IsNullOrEmpty(SmbiosUuid)) count++;
            if (!string.IsNullOrEmpty(DiskSerial)) count++;
            if (!string.IsNullOrEmpty(MachineGuid)) count++;
            return count;
        }

        /// <summary>
        /// Returns components in fixed order: SmbiosUuid|DiskSerial|MachineGuid
        /// No sorting - order must always be the same for determinism.
        /// </summary>
        public List<string> GetValidComponentsInOrder()
        {
            var parts = new List<string>();
            parts.Add(SmbiosUuid ?? "");
            parts.Add(DiskSerial ?? "");
            parts.Add(MachineGuid ?? "");
            return parts;
        }

        public List<string> GetNonEmptyComponents()
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(SmbiosUuid)) parts.Add(SmbiosUuid);
            if (!string.IsNullOrEmpty(DiskSerial)) parts.Add(DiskSerial);
            if (!string.IsNullOrEmpty(MachineGuid)) parts.Add(MachineGuid);
            return parts;
        }
    }
}
