/*
 * Reads the home-offer config so that a non-object value, or any failed deserialization, gives
 * null instead of an error. Writing emits either null or the plainly serialized object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services;

/// <summary>
/// Чтение KV: значение вида "{}" или невалидный JSON — null вместо ошибки парсинга ответа.
/// </summary>
public class HomeOfferSafeConverter : JsonConverter<HomeOfferConfig?>
{
    public override HomeOfferConfig? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Parsing the whole value first moves the reader past it, as a converter must, even when
        // Read returns null.
        using var doc = JsonDocument.ParseValue(ref reader);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return null;
        try
        {
            // Deserializes the object's raw text without the caller's options; any exception
            // becomes null.
            return JsonSerializer.Deserialize<HomeOfferConfig>(doc.RootElement.GetRawText());
        }
        catch
        {
            return null;
        }
    }

    public override void Write(
        Utf8JsonWriter writer, HomeOfferConfig? value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        JsonSerializer.Serialize(writer, value);
    }
}
