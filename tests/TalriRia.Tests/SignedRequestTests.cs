using System.Security.Cryptography;
using System.Text;
using TalriRia.Services;
using TalriRia.Services.VpnApi;

namespace TalriRia.Tests;

/// <summary>The signing and device-id encryption go through the sytaro stand-in with the TEST keys.</summary>
public class SignedRequestTests
{
    private readonly CryptoService _crypto = new(FileLogger.Instance);

    [Theory]
    [InlineData("@sytaro:main@", 1)]
    [InlineData("@sytaro:papi@", 2)]
    [InlineData("@sytaro:support@", 3)]
    public void KeyMarkerSignsWithItsNativeKey(string marker, int keyId)
    {
        var expected = Convert.ToHexStringLower(HMACSHA256.HashData(TestEnv.Key(keyId), Encoding.UTF8.GetBytes("{\"a\":1}1700000000n0")));
        Assert.Equal(expected, _crypto.ComputeAuth("{\"a\":1}", "1700000000", "n0", marker));
    }

    [Fact]
    public void DeviceMarkerEncryptsWithTheDeviceKey()
    {
        var raw = Convert.FromBase64String(_crypto.EncodeDeviceData("device-42", Encoding.ASCII.GetBytes("@sytaro:device-aes@")));
        var plain = new byte[raw.Length - 28];
        using var aes = new AesGcm(TestEnv.Key(4), 16);
        aes.Decrypt(raw[..12], raw[12..^16], raw[^16..], plain);
        Assert.Equal("device-42", Encoding.UTF8.GetString(plain));
    }
}
