using System;
using System.Security.Cryptography;
using System.Text;
using TalriRia.Services.Security;

namespace TalriRia.Services.Crypto
{
    /// <summary>
    /// Encrypts device data for backend requests.
    /// Native-backed: Uses SytaRo native module for AES encryption
    /// with keys that never leave native memory.
    /// </summary>
    public class DataEncoder
    {
        // Key only for legacy (pre-native) encrypted data
        private readonly byte[] _encryptionKey;
        private readonly bool _useNative;
        private readonly int _nativeKeyId = 4; // device-aes

        /// <summary>
        /// Creates DataEncoder.
        /// For native-backed: uses keyId directly, no keys exposed to managed code.
        /// For legacy: decodes the Base64 key (16-byte keys are doubled to 32 bytes).
        /// </summary>
        public DataEncoder(string base64Key)
        {
            if (string.IsNullOrEmpty(base64Key))
                throw new ArgumentException("Base64 key cannot be null or empty", nameof(base64Key));

            // Native-backed: use keyId directly from native secret store
            if (base64Key == "@sytaro:device-aes@" || base64Key == "@sytaro:support-aes@")
            {
                _useNative = true;
                _nativeKeyId = base64Key == "@sytaro:support-aes@" ? 5 : 4;
                FileLogger.Instance.LogInfo("DataEncoder", "Initialized (native-backed AES)");
                return;
            }

            // Legacy fallback: derive key from base64
            var keyBytes = Convert.FromBase64String(base64Key);
            if (keyBytes.Length == 16)
            {
                var expandedKey = new byte[32];
                Array.Copy(keyBytes, 0, expandedKey, 0, 16);
                Array.Copy(keyBytes, 0, expandedKey, 16, 16);
                keyBytes = expandedKey;
                FileLogger.Instance.LogInfo("DataEncoder", "16-byte key doubled to 32 bytes");
            }
            if (keyBytes.Length != 32)
                throw new ArgumentException($"Key must be 16 or 32 bytes after Base64 decoding, got {keyBytes.Length} bytes", nameof(base64Key));
            _encryptionKey = keyBytes;
            FileLogger.Instance.LogInfo("DataEncoder", "Initialized with 32-byte AES-256 key");
        }

        /// <summary>
        /// Encrypts data using AES-256-GCM. Native-backed when available.
        /// </summary>
        public string EncodeData(string data)
        {
            if (string.IsNullOrEmpty(data))
                throw new ArgumentException("Data cannot be null or empty", nameof(data));

            // Native-backed: encrypt through native module
            if (_useNative)
            {
                return SytaRo.EncryptAes(_nativeKeyId, data);
            }

            // Legacy fallback: direct AES-GCM with local key
            try
            {
                var dataBytes = Encoding.UTF8.GetBytes(data);
                var nonce = new byte[12];
                using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(nonce); }
                var ciphertext = new byte[dataBytes.Length];
                var tag = new byte[16];
                using (var aesGcm = new AesGcm(_encryptionKey))
                {
                    aesGcm.Encrypt(nonce, dataBytes, ciphertext, tag);
                }
                var result = new byte[nonce.Length + ciphertext.Length + tag.Length];
                Array.Copy(nonce, 0, result, 0, nonce.Length);
                Array.Copy(ciphertext, 0, result, nonce.Length, ciphertext.Length);
                Array.Copy(tag, 0, result, nonce.Length + ciphertext.Length, tag.Length);
                var encoded = Convert.ToBase64String(result);
                FileLogger.Instance.LogInfo("DataEncoder", $"Encoded device data: input={data.Length} chars, output={encoded.Length} chars (base64)");
                return encoded;
            }
            catch (CryptographicException ex)
            {
                FileLogger.Instance.LogError("DataEncoder", $"Encoding failed", ex);
                throw;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("DataEncoder", $"Unexpected error during encoding", ex);
                throw new CryptographicException("Failed to encode device data", ex);
            }
        }

        /// <summary>
        /// Decodes Base64 encoded AES-GCM data with the local key.
        /// </summary>
        public string DecodeData(string encodedBase64)
        {
            if (string.IsNullOrEmpty(encodedBase64))
                throw new ArgumentException("Encoded data cannot be null or empty", nameof(encodedBase64));

            // Legacy Base64 path
            try
            {
                var encryptedData = Convert.FromBase64String(encodedBase64);
                if (encryptedData.Length < 12 + 16)
                    throw new CryptographicException("Encoded data is too short");
                var nonce = new byte[12];
                var tag = new byte[16];
                var ciphertext = new byte[encryptedData.Length - 12 - 16];
                Array.Copy(encryptedData, 0, nonce, 0, 12);
                Array.Copy(encryptedData, 12, ciphertext, 0, ciphertext.Length);
                Array.Copy(encryptedData, encryptedData.Length - 16, tag, 0, 16);
                var decrypted = new byte[ciphertext.Length];
                using (var aesGcm = new AesGcm(_encryptionKey))
                {
                    aesGcm.Decrypt(nonce, ciphertext, tag, decrypted);
                }
                return Encoding.UTF8.GetString(decrypted);
            }
            catch (CryptographicException ex)
            {
                FileLogger.Instance.LogError("DataEncoder", $"Decoding failed", ex);
                throw;
            }
        }
    }
}
