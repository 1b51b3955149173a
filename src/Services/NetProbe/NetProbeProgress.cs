using System.Text.Json;

namespace TalriRia.Services.NetProbe;

/// <summary>Progress fields of a service measurement reply: <c>running</c>, <c>done</c>, <c>id</c>.</summary>
public readonly record struct NetProbeProgress(bool Running, bool Done, long Id)
{
    public static NetProbeProgress Of(JsonElement? reply)
    {
        if (reply is not { ValueKind: JsonValueKind.Object } o) return default;
        return new NetProbeProgress(Flag(o, "running"), Flag(o, "done"),
            o.TryGetProperty("id", out var id) && id.TryGetInt64(out var v) ? v : 0L);
    }

    private static bool Flag(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
