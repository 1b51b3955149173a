/*
 * Shared JSON helpers: serializer options, a guarded parse for response bodies, and lenient
 * readers that turn a JsonElement into a bool, string or int, yielding null on anything
 * unexpected.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services.Email;

public static class EmailJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public static T? TryParse<T>(string body) where T : class
    {
        // Blank bodies, non-object roots and malformed JSON all give null; exceptions other than
        // the two caught below propagate.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            return JsonSerializer.Deserialize<T>(doc.RootElement, Options);
        }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>
    /// Integers count as true when nonzero, while 1.5 gives null. Strings are trimmed and
    /// lowercased, so " TRUE " is true and "yes" is null.
    /// </summary>
    internal static bool? Bool(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => v.TryGetInt64(out var l) ? l != 0 : null,
        JsonValueKind.String => v.GetString()?.Trim().ToLowerInvariant() switch
        {
            "true" or "1" => true,
            "false" or "0" => false,
            _ => null,
        },
        _ => null,
    };

    internal static string? Str(JsonElement v) =>
        v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Numbers with a fraction or outside int range give null. Strings are parsed with invariant
    /// culture, so " 42 " gives 42.
    /// </summary>
    internal static int? Int(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.TryGetInt32(out var n) ? n : null,
        JsonValueKind.String => int.TryParse(v.GetString(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null,
        _ => null,
    };
}
