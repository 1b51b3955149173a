using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TalriRia.Tests;

/// <summary>Points the sytaro stand-in at the repo's TEST keys and reads them for expected values.</summary>
static class TestEnv
{
    [DllImport("libc.so.6")]
    private static extern int setenv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Init()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SYTARO_CONFIG"))) return;
        var path = typeof(TestEnv).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "SytaroConfig").Value!;
        // The native library reads the process environment, which Environment.SetEnvironmentVariable does not change on Unix.
        if (!OperatingSystem.IsWindows()) setenv("SYTARO_CONFIG", path, 1);
        Environment.SetEnvironmentVariable("SYTARO_CONFIG", path);
    }

    public static byte[] Key(int id) => Convert.FromHexString(File.ReadLines(Environment.GetEnvironmentVariable("SYTARO_CONFIG")!)
        .Select(l => l.Trim())
        .First(l => l.StartsWith($"key.{id}="))[$"key.{id}=".Length..]);
}
