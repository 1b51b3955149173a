/*
 * Reads an InfoAlert only when the incoming JSON value is an object, turning any other shape or a
 * failed object parse into null, and writes either JSON null or the serialized alert.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalriRia.Models;

namespace TalriRia.Services.VpnApi
{
    /// <summary>Dual format (object/null) → InfoAlert. NOTE: Инвариант — НЕ кидать наружу (любая ошибка → null).</summary>
    public class InfoAlertSafeConverter : JsonConverter<InfoAlert>
    {
        public override InfoAlert Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue consumes the whole value, whatever its kind, so the outer reader ends up
            // past it even on the early return below.
            using var doc = JsonDocument.ParseValue(ref reader);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            try { return JsonSerializer.Deserialize<InfoAlert>(doc.RootElement, options); }
            catch { return null; }
        }

        public override void Write(Utf8JsonWriter writer, InfoAlert value, JsonSerializerOptions options)
        {
            if (value == null) { writer.WriteNullValue(); return; }
            JsonSerializer.Serialize(writer, value, options);
        }
    }
}
