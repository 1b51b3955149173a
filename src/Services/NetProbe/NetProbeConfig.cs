using System.Text.Json;

namespace TalriRia.Services.NetProbe;

/// <summary>
/// The <c>net_probe</c> block of /main: where to send measurements. Null (probing off) when the
/// block is missing, not an object, switched off, or names no path.
/// </summary>
public sealed class NetProbeConfig
{
    public string Path { get; }

    private NetProbeConfig(string path) => Path = path;

    public static NetProbeConfig? Parse(JsonElement? block)
    {
        if (block is not { ValueKind: JsonValueKind.Object } o) return null;
        if (o.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False) return null;
        return o.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String
               && !string.IsNullOrWhiteSpace(p.GetString())
            ? new NetProbeConfig(p.GetString()!)
            : null;
    }
}
