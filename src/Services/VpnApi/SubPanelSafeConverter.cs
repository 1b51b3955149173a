/*
 * Turns the optional sub_panel value into a SubPanel, or into null when it is not an object or
 * cannot be deserialized, and writes null or the panel back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services.VpnApi
{
    /// <summary>Dual format (object/null) → SubPanel. NOTE: Инвариант — НЕ кидать наружу (любая ошибка → null).</summary>
    public class SubPanelSafeConverter : JsonConverter<SubPanel>
    {
        public override SubPanel Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Default options apply here, so a wrong type in any field, e.g. "auto_renew": "1",
            // throws and the whole panel becomes null.
            try { return JsonSerializer.Deserialize<SubPanel>(doc.RootElement.GetRawText()); }
            catch { return null; }
        }

        public override void Write(Utf8JsonWriter writer, SubPanel value, JsonSerializerOptions options)
        {
            if (value is null) { writer.WriteNullValue(); return; }
            JsonSerializer.Serialize(writer, value);
        }
    }
}
