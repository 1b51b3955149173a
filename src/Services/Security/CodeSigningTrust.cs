using System.Security.Cryptography;

namespace TalriRia.Services.Security;

internal static class CodeSigningTrust
{
    /// <summary>
    /// SHA-256 fingerprints of the Authenticode leaf certificates, in
    /// issue order: previous first, renewed second.
    /// </summary>
    private static readonly byte[] PreviousCertSha256 =
    [
        0xC8, 0xAB, 0xAF, 0x85, 0x9B, 0x0F, 0x56, 0xC0,
        0xCF, 0x94, 0x0C, 0xE7, 0xD9, 0x2D, 0x5F, 0x41,
        0xE5, 0xD7, 0xA4, 0x04, 0x1A, 0xC7, 0x35, 0x6B,
        0xDB, 0x1B, 0x59, 0xCF, 0x8C, 0xA5, 0x66, 0x6E
    ];

    private static readonly byte[] RenewedCertSha256 =
    [
        0x26, 0x82, 0x10, 0x3D, 0xA4, 0x8F, 0x99, 0xB4,
        0xAD, 0x75, 0xB1, 0x90, 0x43, 0x1D, 0x70, 0xDC,
        0x5D, 0x1F, 0x4E, 0xA3, 0x1E, 0xEE, 0x0D, 0x4D,
        0xFB, 0xA3, 0x3F, 0x69, 0xD3, 0x7D, 0x3B, 0xAA
    ];

    /// <summary>
    /// True when the presented signer-cert fingerprint equals either of the
    /// two pinned ones. False for any other certificate and for a malformed
    /// fingerprint.
    /// </summary>
    internal static bool IsTrustedSigner(byte[] signerSha256)
    {
        // Null or any length other than 32 is rejected. The non-short-circuit | runs both
        // constant-time comparisons, so timing does not show which pin matched.
        return signerSha256 is { Length: 32 } &&
               (CryptographicOperations.FixedTimeEquals(signerSha256, PreviousCertSha256) |
                CryptographicOperations.FixedTimeEquals(signerSha256, RenewedCertSha256));
    }
}
