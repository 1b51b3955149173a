/*
 * Converts ProfilePageSpec to and from JSON without throwing on wrongly typed fields. Read parses
 * the value into a JsonDocument, and FromElement takes link, web_style and alt only when each has
 * the expected JSON kind. Write emits only members that are not null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services.ServerPage;

/// <summary>
/// Reads the page settings field by field: fields of the wrong type are
/// ignored, alt keeps only non-empty trimmed strings.
/// </summary>
public sealed class ProfilePageSafeConverter : JsonConverter<ProfilePageSpec>
{
    public override ProfilePageSpec Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return FromElement(document.RootElement);
    }

    public static ProfilePageSpec FromElement(JsonElement root)
    {
        // A root that is not an object, such as an array, string or null, gives a null spec
        // instead of an exception.
        if (root.ValueKind != JsonValueKind.Object) return null;
        var spec = new ProfilePageSpec
        {
            Link = Text(root, "link"),
            WebStyle = Text(root, "web_style"),
        };
        if (root.TryGetProperty("alt", out var alt) && alt.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            foreach (var item in alt.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String) continue;
                // Entries are trimmed before the emptiness check, so whitespace-only strings are
                // dropped.
                var value = item.GetString()?.Trim();
                if (!string.IsNullOrEmpty(value)) list.Add(value);
            }
            // An alt array with no usable strings leaves Alt null rather than empty; for example,
            // [" ", 3] gives null.
            if (list.Count > 0) spec.Alt = list;
        }
        return spec;
    }

    private static string Text(JsonElement obj, string name)
    {
        // A missing field or one that is not a string, such as a number, reads as null.
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
        return value.GetString();
    }

    public override void Write(Utf8JsonWriter writer, ProfilePageSpec value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        // Null members are left out entirely rather than written as JSON null.
        if (value.Link != null) writer.WriteString("link", value.Link);
        if (value.WebStyle != null) writer.WriteString("web_style", value.WebStyle);
        if (value.Alt != null)
        {
            writer.WriteStartArray("alt");
            foreach (var address in value.Alt) writer.WriteStringValue(address);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }
}
