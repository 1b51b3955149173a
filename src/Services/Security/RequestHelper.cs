using System;
using System.Security.Cryptography;
using System.Text;

namespace TalriRia.Services.Security
{
    /// <summary>
    /// Helper class for computing encrypted authentication headers.
    /// Uses HMAC-SHA256 for signing and obfuscated header names.
    /// </summary>
    public static class RequestHelper
    {
        /// <summary>
        /// Decodes base64 header names at runtime
        /// </summary>
        public static string GetHeader(int index)
        {
            switch (index)
            {
                case 1:
                    return Decode("WC1ITUFDLVNpZ25hdHVyZQ==");
                case 2:
                    return Decode("WC1UaW1lc3RhbXA=");          // X-Timestamp
                case 3:
                    return Decode("WC1Ob25jZQ==");              // X-Nonce
                case 4:
                    return Decode("VXNlci1BZ2VudA==");          // User-Agent
                default:
                    return string.Empty;
            }
        }

        private static string Decode(string encoded)
        {
            try
            {
                var bytes = Convert.FromBase64String(encoded);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Prepares message by concatenating body, timestamp, and nonce
        /// </summary>
        public static string PrepareMessage(string body, string timestamp, string nonce)
        {
            return body + timestamp + nonce;
        }

        /// <summary>
        /// Converts string message to UTF8 bytes
        /// </summary>
        public static byte[] MessageToBytes(string message)
        {
            return Encoding.UTF8.GetBytes(message);
        }

        /// <summary>
        /// Computes HMAC-SHA256 hash of message bytes using secret key
        /// </summary>
        public static byte[] ComputeHashWithKey(byte[] messageBytes, byte[] keyBytes)
        {
            using var hmac = new HMACSHA256(keyBytes);
            return hmac.ComputeHash(messageBytes);
        }

        /// <summary>
        /// Converts hash bytes to lowercase hex string
        /// </summary>
        public static string HashToHex(byte[] hashBytes)
        {
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        /// <summary>
        /// Computes HMAC-SHA256 authentication hash for API request.
        /// </summary>
        public static string ComputeAuthObfuscated(string body, string timestamp, string nonce, string secretKey)
        {
            var message = PrepareMessage(body, timestamp, nonce);
            var msgBytes = MessageToBytes(message);
            var keyBytes = System.Text.Encoding.UTF8.GetBytes(secretKey);
            try
            {
                var hash = ComputeHashWithKey(msgBytes, keyBytes);
                return HashToHex(hash);
            }
            finally
            {
                Array.Clear(msgBytes, 0, msgBytes.Length);
                Array.Clear(keyBytes, 0, keyBytes.Length);
            }
        }
    }
}
