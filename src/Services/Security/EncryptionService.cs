using System.Security.Cryptography;
using System.Text;

namespace TalriRia.Services.Security;

/// <summary>
/// Encrypts values kept on disk (settings) and signs request bodies. The key is derived by the
/// native library (HMAC with its main key), so it never stands in the program; AES-256-GCM,
/// base64(nonce12 ‖ ciphertext ‖ tag16).
/// </summary>
public sealed class EncryptionService
{
    private byte[]? _key;

    private byte[] Key => _key ??= Convert.FromHexString(SytaRo.Hmac(SytaRo.KEY_MAIN, "talriria-local-data"));

    public string EncryptData(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var output = new byte[12 + data.Length + 16];
        var nonce = output.AsSpan(0, 12);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key, 16);
        aes.Encrypt(nonce, data, output.AsSpan(12, data.Length), output.AsSpan(12 + data.Length));
        return Convert.ToBase64String(output);
    }

    public string DecryptData(string encrypted)
    {
        var input = Convert.FromBase64String(encrypted);
        var plain = new byte[input.Length - 28];
        using var aes = new AesGcm(Key, 16);
        aes.Decrypt(input.AsSpan(0, 12), input.AsSpan(12, plain.Length), input.AsSpan(12 + plain.Length), plain);
        return Encoding.UTF8.GetString(plain);
    }

    public byte[] ComputeHmac(byte[] data) => HMACSHA256.HashData(Key, data);
}
