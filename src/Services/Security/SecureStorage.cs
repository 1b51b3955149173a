/*
 * Keeps named values in one JSON file under the common application data folder. Each value is
 * serialized to JSON, protected with DPAPI for the current user and stored as a Base64 string in a
 * key-to-string map. Every public call first reads the whole file; SaveEncrypted and Delete then
 * write the whole map back, SaveEncrypted through a temp file that replaces the old one. Failures
 * after construction are logged and returned as false or default rather than thrown, and after
 * each write the file is left read-only and hidden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalriRia.Services.Security
{
    /// <summary>
    /// Secure storage for sensitive data with Windows DPAPI encryption.
    /// Data is encrypted with CurrentUser scope in C:\ProgramData\TalriRia\System\.hwprofile
    /// </summary>
    public class SecureStorage
    {
        /// <summary>
        /// Constant path of the single storage file that all keys share.
        /// </summary>
        private readonly string _storagePath;
        private readonly FileLogger _logger;

        // Shared entropy for DPAPI encryption
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("MivoVex_Entropy_Salt_v1");

        /// <summary>
        /// Storage data structure
        /// </summary>
        private class StorageData
        {
            /// <summary>
            /// Maps each caller key to a Base64 DPAPI blob, never to plain JSON.
            /// </summary>
            public Dictionary<string, string> Data { get; set; } = new();
            public DateTime LastModified { get; set; } = DateTime.UtcNow;
        }

        /// <summary>
        /// Unlike RedundantStorage, a failure to create or hide the folder is not caught here, so
        /// the constructor throws.
        /// </summary>
        public SecureStorage()
        {
            _logger = FileLogger.Instance;

            // Storage directory in machine-wide ProgramData
            var systemDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TalriRia", "System");

            // Create directory if not exists
            if (!Directory.Exists(systemDir))
            {
                // The folder is hidden only when this call creates it.
                var dirInfo = Directory.CreateDirectory(systemDir);
                dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }

            _storagePath = Path.Combine(systemDir, ".hwprofile");
            _logger.LogSafe("SecureStorage", $"Initialized (path: {systemDir})");
        }

        /// <summary>
        /// Saves value encrypted with Windows DPAPI (CurrentUser scope)
        /// </summary>
        public bool SaveEncrypted<T>(string key, T value)
        {
            try
            {
                // Starts from the existing map so that other keys survive; a missing or
                // unparseable file yields an empty map, and saving it then drops whatever the old
                // file held.
                var storage = LoadStorageFile() ?? new StorageData();

                // Serialized with default options, so LoadEncrypted must be called with a type T
                // that deserializes from this JSON.
                var json = JsonSerializer.Serialize(value);
                var bytes = Encoding.UTF8.GetBytes(json);

                try
                {
                    // Use CurrentUser scope with shared entropy
                    var encryptedBytes = ProtectedData.Protect(
                        bytes,
                        _entropy,
                        DataProtectionScope.CurrentUser
                    );

                    // Replaces any earlier value stored under the same key.
                    storage.Data[key] = Convert.ToBase64String(encryptedBytes);
                    storage.LastModified = DateTime.UtcNow;
                    // If the write throws, the outer catch logs the error and the method returns
                    // false.
                    SaveStorageFileAtomic(storage);

                    _logger.LogSafe("SecureStorage", $"Data saved (key: {key})");
                    return true;
                }
                finally
                {
                    // Clear plaintext bytes from memory after encryption
                    Array.Clear(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("SecureStorage", $"Failed to save data (key: {key})", ex);
                return false;
            }
        }

        /// <summary>
        /// Loads and decrypts data from storage with CurrentUser DPAPI scope
        /// </summary>
        public T? LoadEncrypted<T>(string key)
        {
            try
            {
                var storage = LoadStorageFile();

                // A missing file and a missing key look the same to the caller: both return
                // default.
                if (storage == null || !storage.Data.ContainsKey(key))
                {
                    _logger.LogSafe("SecureStorage", $"Data not found (key: {key})");
                    return default;
                }

                // Invalid Base64 throws FormatException here, and the outer catch turns it into
                // default.
                var encryptedBytes = Convert.FromBase64String(storage.Data[key]);

                try
                {
                    // Decrypt with CurrentUser scope - must match SaveEncrypted
                    var decryptedBytes = ProtectedData.Unprotect(
                        encryptedBytes,
                        _entropy,
                        DataProtectionScope.CurrentUser
                    );

                    try
                    {
                        var json = Encoding.UTF8.GetString(decryptedBytes);
                        var result = JsonSerializer.Deserialize<T>(json);
                        _logger.LogSafe("SecureStorage", $"Data loaded (key: {key})");
                        return result;
                    }
                    finally
                    {
                        // Clear plaintext from memory after deserialization
                        Array.Clear(decryptedBytes, 0, decryptedBytes.Length);
                    }
                }
                catch (CryptographicException ex)
                {
                    // Decryption failed - profile mismatch or corrupted data
                    _logger.LogError("SecureStorage", $"Decryption failed (key: {key}) - data may be corrupted or profile mismatch", ex);
                    // Data written by another Windows account or with different entropy cannot be
                    // decrypted under CurrentUser scope, so it ends here as default.
                    return default;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("SecureStorage", $"Failed to load data (key: {key})", ex);
                return default;
            }
        }

        /// <summary>
        /// Checks if secure storage exists
        /// </summary>
        public bool Exists(string key)
        {
            // Tests only that the key is present, not that its value decrypts.
            try
            {
                var storage = LoadStorageFile();
                return storage != null && storage.Data.ContainsKey(key);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes data from secure storage
        /// </summary>
        public bool Delete(string key)
        {
            try
            {
                var storage = LoadStorageFile();
                if (storage == null)
                    return false;

                // Deleting a missing key leaves the file untouched and returns false.
                var removed = storage.Data.Remove(key);
                if (removed)
                {
                    storage.LastModified = DateTime.UtcNow;
                    // This path writes the file in place rather than through the temp file that
                    // SaveEncrypted uses.
                    SaveStorageFile(storage);
                    _logger.LogSafe("SecureStorage", $"Data deleted (key: {key})");
                }

                return removed;
            }
            catch (Exception ex)
            {
                _logger.LogError("SecureStorage", $"Failed to delete data (key: {key})", ex);
                return false;
            }
        }

        /// <summary>
        /// Clears all data from secure storage
        /// </summary>
        public bool Clear()
        {
            try
            {
                // Deletes the whole file, not just its keys; the read-only flag set by the save
                // methods is cleared first, because File.Delete fails on a read-only file.
                if (File.Exists(_storagePath))
                {
                    File.SetAttributes(_storagePath, FileAttributes.Normal);
                    File.Delete(_storagePath);
                    _logger.LogSafe("SecureStorage", "All data cleared");
                }
                // Also returns true when there was no file to clear.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("SecureStorage", "Failed to clear storage", ex);
                return false;
            }
        }

        /// <summary>
        /// Loads storage file
        /// </summary>
        private StorageData? LoadStorageFile()
        {
            // No file means no data, so null is returned without reading.
            if (!File.Exists(_storagePath))
                return null;

            try
            {
                var json = File.ReadAllText(_storagePath, Encoding.UTF8);
                return JsonSerializer.Deserialize<StorageData>(json);
            }
            catch (JsonException ex)
            {
                // Only malformed JSON is caught here; I/O errors such as access denied propagate
                // to the catch block of the public caller.
                _logger.LogError("SecureStorage", "Failed to load storage file", ex);
                return null;
            }
        }

        /// <summary>
        /// Saves storage file via temp file, then replaces the existing one
        /// </summary>
        private void SaveStorageFileAtomic(StorageData storage)
        {
            try
            {
                var json = JsonSerializer.Serialize(storage, new JsonSerializerOptions
                {
                    WriteIndented = false
                });

                // File.Replace needs both files on the same volume, which a sibling path gives; an
                // old .tmp is simply overwritten.
                var tempPath = _storagePath + ".tmp";

                // Write to temp file first
                File.WriteAllText(tempPath, json, Encoding.UTF8);

                // Replace the existing file in one step, or move the temp file into place
                if (File.Exists(_storagePath))
                {
                    // Clears the read-only flag that the previous save left, so Replace can
                    // overwrite the file.
                    File.SetAttributes(_storagePath, FileAttributes.Normal);
                    // No backup file is kept, so the old contents are gone once the replace
                    // succeeds.
                    File.Replace(tempPath, _storagePath, null);
                }
                else
                {
                    // With overwrite set to false, a file that appeared after the Exists check
                    // raises an error instead of being replaced.
                    File.Move(tempPath, _storagePath, overwrite: false);
                }

                // Hide the file and make it read-only
                var fileInfo = new FileInfo(_storagePath);
                // Set after every write so that the file stays hidden and read-only between saves.
                fileInfo.Attributes = FileAttributes.ReadOnly | FileAttributes.Hidden;

                _logger.LogSafe("SecureStorage", "Storage file saved (atomic operation)");
            }
            catch (Exception ex)
            {
                _logger.LogError("SecureStorage", "Failed to save storage file (atomic)", ex);
                // Rethrown so that SaveEncrypted returns false instead of reporting success.
                throw;
            }
        }

        /// <summary>
        /// Saves storage file (legacy - non-atomic)
        /// </summary>
        [Obsolete("Use SaveStorageFileAtomic instead")]
        private void SaveStorageFile(StorageData storage)
        {
            var json = JsonSerializer.Serialize(storage, new JsonSerializerOptions
            {
                WriteIndented = false
            });

            // The read-only flag from the last save is cleared before the in-place write, then set
            // again below.
            if (File.Exists(_storagePath))
                File.SetAttributes(_storagePath, FileAttributes.Normal);
            File.WriteAllText(_storagePath, json, Encoding.UTF8);

            // Hide the file and make it read-only
            var fileInfo = new FileInfo(_storagePath);
            fileInfo.Attributes = FileAttributes.ReadOnly | FileAttributes.Hidden;
        }
    }
}
