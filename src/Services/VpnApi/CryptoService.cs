using System;
using System.Net.Http;
using System.Net.Security;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using TalriRia.Services;
using TalriRia.Services.Security;

namespace TalriRia.Services.VpnApi
{
    public sealed record DesyncProfileRequestData(
        [property: JsonPropertyName("bundle_json")] string BundleJson)
    {
        public const string Command = "set_desync_profile";
    }

    public class CryptoService
    {
        private readonly FileLogger _logger;

        public CryptoService(FileLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Encode device data using AES-256-GCM and Base64
        /// Kotlin: CryptoUtils.kt, AesGcm.kt
        /// </summary>
        /// <param name="deviceId">Device ID</param>
        /// <param name="aesKey">Static AES key (256 bits)</param>
        /// <returns>Base64-encoded encrypted data</returns>
        public string EncodeDeviceData(string deviceId, byte[] aesKey)
        {
            try
            {
                if (string.IsNullOrEmpty(deviceId))
                {
                    throw new ArgumentException("Device ID cannot be null or empty", nameof(deviceId));
                }

                if (SytaRo.IsDeviceMarker(aesKey))
                {
                    return SytaRo.EncryptAes(4, deviceId);
                }

                if (aesKey == null || aesKey.Length != 32)
                {
                    throw new ArgumentException("AES key must be 32 bytes for AES-256", nameof(aesKey));
                }

                // Generate IV (12 bytes for GCM)
                var iv = new byte[AesGcm.NonceByteSizes.MaxSize]; // 12 bytes
                RandomNumberGenerator.Fill(iv);

                // Encrypt the device ID
                byte[] plaintextBytes = Encoding.UTF8.GetBytes(deviceId);
                byte[] ciphertext = new byte[plaintextBytes.Length];
                byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
                try
                {
                    using (var aesGcm = new AesGcm(aesKey, tag.Length))
                    {
                        aesGcm.Encrypt(iv, plaintextBytes, ciphertext, tag);

                        // Combine: IV + ciphertext + tag
                        byte[] combined = new byte[iv.Length + ciphertext.Length + tag.Length];
                        Buffer.BlockCopy(iv, 0, combined, 0, iv.Length);
                        Buffer.BlockCopy(ciphertext, 0, combined, iv.Length, ciphertext.Length);
                        Buffer.BlockCopy(tag, 0, combined, iv.Length + ciphertext.Length, tag.Length);

                        // Convert to Base64
                        string result = Convert.ToBase64String(combined);
                        _logger.LogSafe("CryptoService", "Device data encoded successfully");
                        return result;
                    }
                }
                finally
                {
                    Array.Clear(plaintextBytes, 0, plaintextBytes.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("CryptoService", "Failed to encode device data", ex);
                throw new CryptographicException($"Failed to encode device data: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Compute authentication token using HMAC-SHA256
        /// Kotlin: CryptoUtils.kt (auth_token computation)
        /// </summary>
        /// <param name="body">Request body</param>
        /// <param name="timestamp">Timestamp in epoch seconds</param>
        /// <param name="nonce">Nonce for request</param>
        /// <param name="secretKey">Shared secret key</param>
        /// <returns>Hex-encoded HMAC-SHA256 token</returns>
        public string ComputeAuth(string body, string timestamp, string nonce, string secretKey)
        {
            try
            {
                if (string.IsNullOrEmpty(secretKey))
                {
                    throw new ArgumentException("Secret key cannot be null or empty", nameof(secretKey));
                }

                // Concatenate: body + timestamp + nonce
                string message = body + timestamp + nonce;

                switch (secretKey)
                {
                    case "@sytaro:main@":
                        return SytaRo.Hmac(1, message);
                    case "@sytaro:papi@":
                        return SytaRo.Hmac(2, message);
                    case "@sytaro:support@":
                        return SytaRo.Hmac(3, message);
                }

                // Compute HMAC-SHA256
                byte[] keyBytes = Encoding.UTF8.GetBytes(secretKey);
                byte[] messageBytes = Encoding.UTF8.GetBytes(message);
                try
                {
                    using (var hmac = new HMACSHA256(keyBytes))
                    {
                        byte[] hash = hmac.ComputeHash(messageBytes);

                        // Convert to lowercase hex string
                        string result = Convert.ToHexString(hash).ToLowerInvariant();
                        _logger.LogSafe("CryptoService", "Auth token computed successfully");
                        return result;
                    }
                }
                finally
                {
                    Array.Clear(keyBytes, 0, keyBytes.Length);
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("CryptoService", "Failed to compute auth token", ex);
                throw new CryptographicException($"Failed to compute auth token: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Generate random nonce
        /// Kotlin: CryptoUtils.kt (nonce generation)
        /// </summary>
        /// <returns>Base64-encoded random nonce</returns>
        public string GenerateNonce()
        {
            try
            {
                // Generate 32 random bytes
                byte[] nonceBytes = new byte[32];
                RandomNumberGenerator.Fill(nonceBytes);

                // Convert to Base64
                string result = Convert.ToBase64String(nonceBytes);
                _logger.LogInfo("CryptoService", "Nonce generated successfully");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError("CryptoService", "Failed to generate nonce", ex);
                throw new CryptographicException($"Failed to generate nonce: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Verify timestamp is within acceptable window (±5 minutes)
        /// Kotlin: VpnApi.kt (timestamp validation)
        /// </summary>
        /// <param name="timestamp">Timestamp in epoch seconds</param>
        /// <param name="windowSeconds">Acceptable window in seconds (default 300 = 5 minutes)</param>
        /// <returns>True if timestamp is valid</returns>
        public bool VerifyTimestamp(long timestamp, int windowSeconds = 300)
        {
            try
            {
                // Get current time in epoch seconds (UTC)
                long currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                // Calculate difference
                long difference = Math.Abs(currentTime - timestamp);

                // Check if within window
                bool isValid = difference <= windowSeconds;

                if (!isValid)
                {
                    _logger.LogWarning("CryptoService", 
                        $"Timestamp verification failed: diff={difference}s, window={windowSeconds}s");
                }

                return isValid;
            }
            catch (Exception ex)
            {
                _logger.LogError("CryptoService", "Failed to verify timestamp", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Страж часов: дата сервера из ответа сравнивается с локальным временем;
    /// расхождение ≥60 с означает, что часы устройства сбиты. Состояние доступно через
    /// <see cref="DeviceClockWrong"/> и событие <see cref="WrongChanged"/>.
    /// </summary>
    public static class DeviceClockCheck
    {
        public const long WrongAfterSec = 60;
        private static readonly object _lock = new();
        private static volatile bool _deviceClockWrong;
        public static bool DeviceClockWrong => _deviceClockWrong;
        public static event Action<bool>? WrongChanged;

        /// <summary>
        /// Расхождение (секунды, со знаком): серверное время минус середина окна запроса.
        /// null — если даты нет или время невалидно.
        /// </summary>
        public static long? SkewSeconds(DateTimeOffset? serverDate, DateTimeOffset sentAt, DateTimeOffset receivedAt)
        {
            if (serverDate == null) return null;
            if (sentAt.ToUnixTimeMilliseconds() <= 0 || receivedAt.ToUnixTimeMilliseconds() <= 0) return null;
            long localMs = (sentAt.ToUnixTimeMilliseconds() + receivedAt.ToUnixTimeMilliseconds()) / 2;
            long rawSkew = (serverDate.Value.ToUnixTimeMilliseconds() - localMs) / 1000;
            return rawSkew;
        }

        /// <summary>
        /// Расхождение ≥ 60 с — часы сбиты.
        /// </summary>
        public static bool IsWrongSkew(long skewSec) => Math.Abs(skewSec) >= WrongAfterSec;

        /// <summary>
        /// Есть ли среди статусов цепочки флаг NotTimeValid.
        /// </summary>
        public static bool HasTimeInvalidStatus(X509ChainStatusFlags[]? statuses)
        {
            if (statuses == null) return false;
            foreach (var s in statuses)
                if ((s & X509ChainStatusFlags.NotTimeValid) != 0) return true;
            return false;
        }

        /// <summary>
        /// Текущая дата вне срока [NotBefore, NotAfter] сертификата (UTC).
        /// </summary>
        public static bool IsOutsideValidity(DateTime notBeforeUtc, DateTime notAfterUtc, DateTime nowUtc)
            => nowUtc < notBeforeUtc || nowUtc > notAfterUtc;

        // Оценка часов устройства по дате из ответа сервера.
        public static void ObserveResponse(DateTimeOffset? serverDate, DateTimeOffset sentAt, DateTimeOffset receivedAt)
        {
            var skew = SkewSeconds(serverDate, sentAt, receivedAt);
            if (skew is not { } s) return;
            Update(IsWrongSkew(s), $"расхождение {s} с");
        }

        /// <summary>
        /// Если цепочка сертификата отвергнута и сертификат вне срока по текущим часам,
        /// часы устройства считаются сбитыми. Возвращает true только при отсутствии ошибок TLS.
        /// </summary>
        public static bool ObserveServerCertificate(HttpRequestMessage request,
            X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors)
        {
            try
            {
                if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                {
                    bool oot = HasTimeInvalidStatus(chain?.ChainStatus?.Select(x => x.Status).ToArray())
                        || (cert != null && IsOutsideValidity(cert.NotBefore.ToUniversalTime(),
                            cert.NotAfter.ToUniversalTime(), DateTime.UtcNow));
                    if (oot)
                        Update(true, "сертификат сервера вне срока по часам компьютера");
                }
            }
            catch { }
            return errors == SslPolicyErrors.None;
        }

        internal static void Update(bool wrong, string why)
        {
            lock (_lock) { if (wrong == _deviceClockWrong) return; _deviceClockWrong = wrong; }
            try { FileLogger.Instance.LogInfo("DeviceClockCheck", "часы устройства " + (wrong ? "сбиты" : "в порядке") + ": " + why); } catch { }
            try { WrongChanged?.Invoke(wrong); } catch { }
        }

        public static void ResetForTests() { lock (_lock) { _deviceClockWrong = false; } }
    }
}
