/*
 * Deserializes config.email through EmailConfig.FromJson, so a malformed email section becomes
 * null instead of failing the surrounding config.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services.Email;

/// <summary>Неожиданный тип в config.email больше не ломает весь config.</summary>
public sealed class EmailConfigSafeConverter : JsonConverter<EmailConfig?>
{
    public override EmailConfig? Read(ref Utf8JsonReader reader,
        System.Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value and leaves the reader past it, even when FromJson
        // then throws and null is returned.
        using var doc = JsonDocument.ParseValue(ref reader);
        try { return EmailConfig.FromJson(doc.RootElement); }
        catch { return null; }
    }

    public override void Write(Utf8JsonWriter writer, EmailConfig? value,
        JsonSerializerOptions options)
    {
        if (value is null) { writer.WriteNullValue(); return; }
        JsonSerializer.Serialize(writer, value, options);
    }
}
