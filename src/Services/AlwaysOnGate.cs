/*
 * Allows always-on only when the server field is literal true, or an object whose enabled property
 * is true. The effective state also needs the user's own switch.
 */
using System;
using System.Text.Json;

namespace TalriRia.Services;

public static class AlwaysOnGate
{
    public static bool Allowed(JsonElement? field)
    {
        if (field == null) return false;
        var v = field.Value;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.Object &&
            v.TryGetProperty("enabled", out var e) &&
            e.ValueKind == JsonValueKind.True)
            return true;
        return false;
    }

    public static bool Effective(bool allowed, bool userEnabled) => allowed && userEnabled;
}
