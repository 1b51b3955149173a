/*
 * Converter that lets a malformed offer block become null instead of failing the read of the whole
 * config.
 */
using System;
using System.Text.Json.Serialization;

namespace TalriRia.Services
{
    // Битый блок оффера не роняет десериализацию всего конфига: не объект
    // или ошибка разбора — null. Запись идёт как есть.
    public class HomeOfferSafeConverter : JsonConverter<HomeOfferConfig?>
    {
        public override HomeOfferConfig? Read(
            ref System.Text.Json.Utf8JsonReader reader,
            Type typeToConvert,
            System.Text.Json.JsonSerializerOptions options)
        {
            // ParseValue consumes the entire value first, so the reader ends past it even when
            // null is returned, and the surrounding object keeps parsing.
            using var doc = System.Text.Json.JsonDocument.ParseValue(ref reader);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return null;
            try
            {
                // Deserializes from the raw text with default serializer options; any exception
                // becomes null.
                return System.Text.Json.JsonSerializer.Deserialize<HomeOfferConfig>(
                    doc.RootElement.GetRawText());
            }
            catch
            {
                return null;
            }
        }

        public override void Write(
            System.Text.Json.Utf8JsonWriter writer,
            HomeOfferConfig? value,
            System.Text.Json.JsonSerializerOptions options)
        {
            // Null is written as a JSON null; otherwise the config is serialized with default
            // options.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            System.Text.Json.JsonSerializer.Serialize(writer, value);
        }
    }
}
