using System;
using System.Security.Cryptography;
using TalriRia.Services.Security;

namespace TalriRia.Services.Crypto
{
    /// <summary>
    /// Handles HMAC-SHA256 signature for API authentication
    /// This ensures requests can be verified on the server
    ///
    /// The secret is not kept in this class; the signature is computed through
    /// the native module.
    /// </summary>
    public class AuthProvider
    {
        public AuthProvider()
        {
            FileLogger.Instance.LogInfo("AuthProvider", "Initialized (native-backed support signing)");
        }

        /// <summary>
        /// Creates a signature for the given message
        /// </summary>
        public string CreateSignature(string? message = null)
        {
            try
            {
                // With no message, the string to sign is fetched from the native module under the
                // same id 3 that selects the HMAC key.
                string msg = message ?? SytaRo.GetString(3);
                string signature = SytaRo.Hmac(3, msg);
                // Only the length is logged, never the signature.
                FileLogger.Instance.LogInfo("AuthProvider", $"Signature created (length={signature.Length})");
                return signature;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("AuthProvider", "Failed to create signature", ex);
                // Every failure, including one from the native module, reaches callers as a
                // CryptographicException with the cause as inner exception.
                throw new CryptographicException("Failed to create signature", ex);
            }
        }

        /// <summary>
        /// Gets the signature for the default message
        /// </summary>
        public string GetSignature()
        {
            return CreateSignature(null);
        }

        /// <summary>
        /// Verifies a signature for a message
        /// </summary>
        public bool VerifySignature(string message, string signature)
        {
            try
            {
                string expectedSignature = CreateSignature(message);
                // Signatures that differ only in letter case count as equal.
                bool isValid = string.Equals(expectedSignature, signature, StringComparison.OrdinalIgnoreCase);
                FileLogger.Instance.LogInfo("AuthProvider", $"Signature verification: {(isValid ? "VALID" : "INVALID")}");
                return isValid;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("AuthProvider", "Signature verification failed", ex);
                // Any failure returns false instead of throwing. A caller sees a signing error and
                // a mismatch the same way, and only the log tells them apart.
                return false;
            }
        }
    }
}
