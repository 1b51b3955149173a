using System;
using System.Text;
using System.Security.Cryptography;
using TalriRia.Services.Security;

namespace TalriRia.Services.Crypto
{
    /// <summary>
    /// AES-256-GCM encryption matching server-side implementation
    ///
    /// Constructed either from a base64 key or from a native key sentinel —
    /// in the latter case the key never exists as a managed byte[] at all
    /// (native AES-GCM, byte-identical wire format).
    /// </summary>
    public class DataEncoder
    {
        private readonly byte[] _encryptionKey;
        private readonly bool _useNative;
        /// <summary>
        /// Only read when _useNative is set. Then 4 selects the device key and 5 the support key.
        /// </summary>
        private readonly int _nativeKeyId = 4;

        public DataEncoder(string base64Key)
        {
            if (string.IsNullOrEmpty(base64Key))
            {
                throw new ArgumentException("Base64 key cannot be null or empty", nameof(base64Key));
            }

            // Native-key sentinels — the key never leaves native memory;
            // all ops go through SytaRo.
            if (base64Key == "@sytaro:device-aes@" || base64Key == "@sytaro:support-aes@")
            {
                _useNative = true;
                _nativeKeyId = base64Key == "@sytaro:support-aes@" ? 5 : 4;
                FileLogger.Instance.LogInfo("DataEncoder", "Initialized (native-backed AES)");
                return;
            }

            // The sentinels are matched first because '@' and ':' are not base64 characters, so
            // FromBase64String would throw FormatException on them. That exception is not caught
            // here.
            byte[] keyBytes = System.Convert.FromBase64String(base64Key);

            // AES-256 requires 32 bytes. If we got only 16, duplicate it.
            if (keyBytes.Length == 16)
            {
                byte[] doubled = new byte[32];
                Array.Copy(keyBytes, 0, doubled, 0, 16);
                Array.Copy(keyBytes, 0, doubled, 16, 16);
                keyBytes = doubled;
                FileLogger.Instance.LogInfo("DataEncoder", "16-byte key doubled to 32 bytes");
            }

            // After doubling, only 32 bytes remain valid. A 24-byte key is rejected too, and a
            // 44-character base64 string decodes to the expected 32 bytes.
            if (keyBytes.Length != 32)
            {
                throw new ArgumentException($"Key must be 16 or 32 bytes after Base64 decoding, got {keyBytes.Length} bytes", nameof(base64Key));
            }

            _encryptionKey = keyBytes;
            FileLogger.Instance.LogInfo("DataEncoder", "Initialized with 32-byte AES-256 key");
        }

        /// <summary>
        /// Encrypts data using AES-256-GCM (compatible with server-side implementation)
        /// Format: 12-byte nonce + ciphertext + 16-byte tag stored as single base64 string
        /// </summary>
        public string EncodeData(string data)
        {
            // Empty input is rejected, so the managed output is at least 12 + 1 + 16 = 29 bytes.
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentException("Data cannot be null or empty", nameof(data));
            }

            if (_useNative)
            {
                // Native AES-GCM, same nonce(12)||ciphertext||tag framing.
                return SytaRo.EncryptAes(_nativeKeyId, data);
            }

            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(data);

                // Generate random nonce (12 bytes for GCM)
                byte[] nonce = new byte[12];
                // A fresh random nonce on every call keeps a nonce from repeating under one key,
                // which GCM depends on. The same plaintext therefore encrypts differently each
                // time.
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(nonce);
                }

                // Encrypt using AES-GCM
                byte[] ciphertext = new byte[plainBytes.Length];
                byte[] tag = new byte[16];

                using (var aesGcm = new AesGcm(_encryptionKey))
                {
                    aesGcm.Encrypt(nonce, plainBytes, ciphertext, tag);
                }

                // Combine: nonce + ciphertext + tag (same as server)
                byte[] result = new byte[nonce.Length + ciphertext.Length + tag.Length];
                // GCM ciphertext is as long as the plaintext. For example, 10 UTF-8 bytes give 12
                // + 10 + 16 = 38 bytes, which is 52 base64 characters.
                Array.Copy(nonce, 0, result, 0, nonce.Length);
                Array.Copy(ciphertext, 0, result, nonce.Length, ciphertext.Length);
                Array.Copy(tag, 0, result, nonce.Length + ciphertext.Length, tag.Length);

                // Encode as base64 (same as server)
                string base64Result = System.Convert.ToBase64String(result);
                // Logs lengths only, never the plaintext or the result.
                FileLogger.Instance.LogInfo("DataEncoder", $"Encoded device data: input={data.Length} chars, output={base64Result.Length} chars (base64)");
                return base64Result;
            }
            catch (CryptographicException ex)
            {
                FileLogger.Instance.LogError("DataEncoder", "Encoding failed", ex);
                // Rethrown unchanged so the original stack stays. Any other error is wrapped
                // below, so callers only ever see CryptographicException.
                throw;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("DataEncoder", "Unexpected error during encoding", ex);
                throw new CryptographicException("Failed to encode device data", ex);
            }
        }

        /// <summary>
        /// Decrypts data using AES-256-GCM (for verification)
        /// </summary>
        public string DecodeData(string encodedBase64)
        {
            if (string.IsNullOrEmpty(encodedBase64))
            {
                throw new ArgumentException("Encoded data cannot be null or empty", nameof(encodedBase64));
            }

            try
            {
                // Malformed base64 throws FormatException, which the catch below does not log.
                byte[] encodedBytes = System.Convert.FromBase64String(encodedBase64);

                // 28 bytes is the nonce plus the tag. Input of exactly 28 bytes passes with an
                // empty ciphertext and decodes to "".
                if (encodedBytes.Length < 28) // 12 + 0 + 16
                {
                    throw new CryptographicException("Encoded data is too short");
                }

                // Extract components
                byte[] nonce = new byte[12];
                byte[] tag = new byte[16];
                byte[] ciphertext = new byte[encodedBytes.Length - 28];

                Array.Copy(encodedBytes, 0, nonce, 0, 12);
                Array.Copy(encodedBytes, 12, ciphertext, 0, ciphertext.Length);
                // The layout is fixed: nonce first, tag last, and ciphertext in between. It
                // matches EncodeData.
                Array.Copy(encodedBytes, encodedBytes.Length - 16, tag, 0, 16);

                // Decrypt
                byte[] plainBytes = new byte[ciphertext.Length];
                using (var aesGcm = new AesGcm(_encryptionKey))
                {
                    // Throws a CryptographicException if the key is wrong or any byte was altered,
                    // and no plaintext is returned then.
                    aesGcm.Decrypt(nonce, ciphertext, tag, plainBytes);
                }

                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (CryptographicException ex)
            {
                FileLogger.Instance.LogError("DataEncoder", "Decoding failed", ex);
                throw;
            }
        }
    }
}
