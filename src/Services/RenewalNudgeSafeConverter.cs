/*
 * Turns a renewal nudge config JSON value into an object, or into null instead of an exception,
 * and writes configs back through the normal serializer.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services;

/// <summary>Не даём одному сломанному полю тихо обнулить весь конфиг.</summary>
public sealed class RenewalNudgeSafeConverter : JsonConverter<RenewalNudgeConfig>
{
    public override RenewalNudgeConfig? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Buffering the whole value first leaves the reader past it even when deserialization
        // below fails.
        using var doc = JsonDocument.ParseValue(ref reader);
        // Arrays, strings, numbers and JSON null all give null here.
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return null;
        try
        {
            return JsonSerializer.Deserialize<RenewalNudgeConfig>(doc.RootElement, options);
        }
        catch
        {
            return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, RenewalNudgeConfig value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        JsonSerializer.Serialize(writer, value, options);
    }
}
