using System;
using System.Security.Cryptography;
using System.Text;
using TalriRia.Services.Security;

namespace TalriRia.Services.Crypto
{
    /// <summary>
    /// Native-backed authentication signature generator.
    /// Uses SytaRo native module for HMAC signing.
    /// </summary>
    public class AuthProvider
    {
        public AuthProvider()
        {
            FileLogger.Instance.LogInfo("AuthProvider", "Initialized (native-backed support signing)");
        }

        /// <summary>
        /// Creates a signature using native module.
        /// </summary>
        public string CreateSignature(string message = null)
        {
            try
            {
                // Use native module for signing
                var signMaterial = message ?? SytaRo.GetString(3); // support signing material
                var signature = SytaRo.Hmac(3, signMaterial); // keyId 3 = support signing
                FileLogger.Instance.LogInfo("AuthProvider", $"Signature created (length={signature.Length})");
                return signature;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("AuthProvider", "Failed to create signature", ex);
                throw new CryptographicException("Failed to create signature", ex);
            }
        }

        /// <summary>
        /// Gets the actual signature value (same as CreateSignature for native-backed).
        /// </summary>
        public string GetSignature()
        {
            return CreateSignature();
        }

        /// <summary>
        /// Verifies a signature.
        /// </summary>
        public bool VerifySignature(string message, string signature)
        {
            try
            {
                var computedSignature = CreateSignature(message);
                var isValid = string.Equals(computedSignature, signature, StringComparison.OrdinalIgnoreCase);
                FileLogger.Instance.LogInfo("AuthProvider", $"Signature verification: {(isValid ? "VALID" : "INVALID")}");
                return isValid;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("AuthProvider", "Signature verification failed", ex);
                return false;
            }
        }
    }
}
