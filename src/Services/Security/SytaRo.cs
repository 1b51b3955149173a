/*
 * Wraps the native sytaro library, so callers refer to protected keys and stored strings only by
 * integer ids. The library writes HMACs, AES-GCM ciphertext and strings into managed buffers that
 * are pinned with fixed for the length of each call. NativeReady is computed once, during static
 * initialization, by calling sytaro_string. If that call throws, the exception type and a
 * description of the DLL file and its LoadLibraryW result are kept for the log instead of
 * surfacing. GetString, Hmac and EncryptAes turn any nonzero native return code into a
 * CryptographicException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TalriRia.Services.Security;

/// <summary>
/// Protected keys and strings provided by the native sytaro library.
/// </summary>
internal static class SytaRo
{
    /// <summary>
    /// ASCII bytes of the same text as TokenDeviceAes; IsDeviceMarker compares against this exact
    /// array.
    /// </summary>
    public static readonly byte[] DeviceAesMarker = Encoding.ASCII.GetBytes("@sytaro:device-aes@");

    /// <summary>
    /// Matches only an array of exactly the marker's length and content; null or any other length
    /// returns false before any byte comparison.
    /// </summary>
    public static bool IsDeviceMarker(byte[]? key) =>
        key != null && key.Length == DeviceAesMarker.Length &&
        key.AsSpan().SequenceEqual(DeviceAesMarker);

    /// <summary>
    /// Key ids passed as keyId to sytaro_hmac and sytaro_aes_gcm through Hmac and EncryptAes.
    /// </summary>
    public const int KEY_MAIN = 1;
    public const int KEY_PAPI = 2;
    public const int KEY_SUPPORT = 3;
    public const int KEY_DEVICE = 4;
    public const int KEY_SUPPORT_AES = 5;

    /// <summary>
    /// String ids for sytaro_string and GetString.
    /// </summary>
    public const int STR_API_PATH = 1;
    public const int STR_PAPI_EXPECTED = 2;
    public const int STR_SUPPORT_MSG = 3;
    public const int STR_MANIFEST_URL = 4;
    public const int STR_DEFAULT_DOMAIN = 5;
    public const int STR_GOOGLE_URL = 6;

    public const string TokenMainKey = "@sytaro:main@";
    public const string TokenPapiKey = "@sytaro:papi@";
    public const string TokenSupportKey = "@sytaro:support@";
    public const string TokenDeviceAes = "@sytaro:device-aes@";
    public const string TokenSupportAes = "@sytaro:support-aes@";

    [DllImport("sytaro")]
    private static extern unsafe int sytaro_hmac(int keyId, byte* msg, int msgLen, byte* outHex, int outCap);
    [DllImport("sytaro")]
    private static extern unsafe int sytaro_aes_gcm(int keyId, byte* plain, int plainLen, byte* outBuf, int outCap, int* outLen);
    [DllImport("sytaro")]
    private static extern unsafe int sytaro_string(int strId, byte* outBuf, int outCap, int* outLen);

    /// <summary>
    /// Used only by DescribeNativeState to test whether the DLL file loads at all; SetLastError
    /// lets the Win32 error be read after a failed load.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string path);
    [DllImport("kernel32")] private static extern bool FreeLibrary(IntPtr h);

    // Probed once at startup: false when the native library cannot be called.
    public static readonly bool NativeReady = ProbeNativeReady();
    public static string? NativeProbeError { get; private set; }
    /// <summary>Cause of a failed probe (file state + Win32 error), for the log.</summary>
    public static string? NativeProbeDetail { get; private set; }

    /// <summary>
    /// The return code and output are discarded, so success means only that the native call did not
    /// throw; any exception, such as DllNotFoundException or EntryPointNotFoundException, makes the
    /// result false.
    /// </summary>
    private static unsafe bool ProbeNativeReady()
    {
        try
        {
            var buf = new byte[512];
            int len;
            fixed (byte* p = buf) { sytaro_string(STR_API_PATH, p, buf.Length, &len); }
            return true;
        }
        catch (Exception ex)
        {
            NativeProbeError = ex.GetType().Name;
            // Describing the failure is itself guarded, so an error here cannot escape the static
            // initializer.
            try { NativeProbeDetail = DescribeNativeState(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Example results are file_absent when sytaro.dll is not beside the app, and
    /// file_present_size=N_loadlib_err=E when the file exists but LoadLibraryW returns null; after
    /// a successful test load the handle is freed at once.
    /// </summary>
    private static string DescribeNativeState()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "sytaro.dll");
            if (!File.Exists(path)) return "file_absent";
            var size = new FileInfo(path).Length;
            var h = LoadLibraryW(path);
            if (h != IntPtr.Zero) { FreeLibrary(h); return $"file_ok_size={size}_loadlib=ok"; }
            var err = Marshal.GetLastWin32Error();
            return $"file_present_size={size}_loadlib_err={err}";
        }
        catch (Exception ex) { return "probe_fail_" + ex.GetType().Name; }
    }
    /// <summary>
    /// Reads at most 512 bytes. len is used only after rc is 0, because a nonzero code throws
    /// before decoding.
    /// </summary>
    public static unsafe string GetString(int strId)
    {
        var buf = new byte[512];
        int len;
        fixed (byte* p = buf)
        {
            int rc = sytaro_string(strId, p, buf.Length, &len);
            if (rc != 0) throw new CryptographicException($"sytaro_string failed ({rc})");
        }
        return Encoding.UTF8.GetString(buf, 0, len);
    }
    /// <summary>Lowercase hex HMAC-SHA256 of the UTF-8 message with native key <paramref name="keyId"/>.</summary>
    public static unsafe string Hmac(int keyId, string message)
    {
        var msg = Encoding.UTF8.GetBytes(message);
        // SHA-256 gives 32 bytes, which is 64 hex characters; the buffer has one extra byte of
        // capacity, and only the first 64 bytes are decoded.
        var hex = new byte[65];
        fixed (byte* m = msg)
        fixed (byte* h = hex)
        {
            int rc = sytaro_hmac(keyId, m, msg.Length, h, hex.Length);
            if (rc != 0) throw new CryptographicException($"sytaro_hmac failed ({rc})");
        }
        return Encoding.ASCII.GetString(hex, 0, 64);
    }

    /// <summary>AES-256-GCM of the UTF-8 text with native key <paramref name="keyId"/>: base64(nonce12 ‖ ciphertext ‖ tag16).</summary>
    public static unsafe string EncryptAes(int keyId, string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        // The 28 extra bytes hold the 12-byte nonce and 16-byte tag, so a 10-byte UTF-8 text needs
        // 38 bytes; only the len bytes reported by the library are base64-encoded.
        var output = new byte[data.Length + 28];
        int len;
        fixed (byte* d = data)
        fixed (byte* o = output)
        {
            int rc = sytaro_aes_gcm(keyId, d, data.Length, o, output.Length, &len);
            if (rc != 0) throw new CryptographicException($"sytaro_aes_gcm failed ({rc})");
        }
        return Convert.ToBase64String(output, 0, len);
    }
}
