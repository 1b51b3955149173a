// Stand-in for the backend HTTP API: its TEST keys and strings, and the signature and vendor-id checks made with them.
using System.Security.Cryptography;
using System.Text;

namespace TalriRia.StubApi;

/// <summary>
/// The TEST keys and strings shared with the sytaro stand-in (`key.N=hex`, `str.N=text`), and the
/// checks the backend makes with them: HMAC-SHA256 signatures and AES-256-GCM vendor ids.
/// </summary>
public sealed class Crypto
{
    private readonly Dictionary<int, byte[]> _keys = new();
    private readonly Dictionary<int, string> _strings = new();
    public string Source { get; }

    private Crypto(string path)
    {
        Source = path;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.TrimEnd('\r');
            int eq = line.IndexOf('=');
            if (line.StartsWith('#') || eq < 0) continue;
            var name = line[..eq];
            var val = line[(eq + 1)..];
            if (name.StartsWith("key.") && int.TryParse(name[4..], out var k)) _keys[k] = Convert.FromHexString(val);
            else if (name.StartsWith("str.") && int.TryParse(name[4..], out var s)) _strings[s] = val;
        }
    }

    /// <summary>SYTARO_CONFIG, else stubs/test-keys.conf from the working directory or above the program.</summary>
    public static Crypto Load(string? explicitPath)
    {
        var candidates = new List<string?> { explicitPath, Environment.GetEnvironmentVariable("SYTARO_CONFIG"),
            Path.Combine("stubs", "test-keys.conf") };
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            candidates.Add(Path.Combine(dir.FullName, "test-keys.conf"));
            candidates.Add(Path.Combine(dir.FullName, "stubs", "test-keys.conf"));
        }
        var path = candidates.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p))
                   ?? throw new FileNotFoundException("test-keys.conf not found (set SYTARO_CONFIG)");
        return new Crypto(Path.GetFullPath(path));
    }

    public string Str(int id) => _strings.TryGetValue(id, out var s) ? s : "";

    public string HmacHex(int keyId, byte[] message) =>
        Convert.ToHexString(HMACSHA256.HashData(_keys[keyId], message)).ToLowerInvariant();

    public string HmacHex(int keyId, string message) => HmacHex(keyId, Encoding.UTF8.GetBytes(message));

    /// <summary>Lowercase hex comparison in constant time.</summary>
    public static bool SameHex(string expected, string? given) =>
        given != null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(given.Trim().ToLowerInvariant()));

    /// <summary>base64(nonce12 || ciphertext || tag16) with key.N → the text, or null if it does not open.</summary>
    public string? OpenAes(int keyId, string? b64)
    {
        try
        {
            var data = Convert.FromBase64String(b64 ?? "");
            if (data.Length < 28) return null;
            var plain = new byte[data.Length - 28];
            using var gcm = new AesGcm(_keys[keyId], 16);
            gcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plain.Length), data.AsSpan(data.Length - 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }
}
