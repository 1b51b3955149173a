/*
 * Converts ServiceCheckConfig to and from JSON by hand, treating every field as optional. Read
 * parses one JSON value into a document and passes its root to FromElement, which the restore path
 * can also call directly. FromElement accepts a property only when its JSON kind matches the field
 * (string, true/false, or a number that fits in 32 bits); any other value is left null. Properties
 * it does not look up are ignored. Write and ToJson both go through WriteConfig, which emits only
 * non-null fields, so absent fields stay absent after a round trip.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services;

/// <summary>Читает и пишет конфиг проверки сервисов: неизвестные свойства пропускаются молча,
/// а поле записывается только если оно задано.</summary>
public sealed class ServiceCheckConfigSafeConverter : JsonConverter<ServiceCheckConfig> {
    public override ServiceCheckConfig? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        // ParseValue consumes the whole value, nested objects included, so the reader ends past it
        // as the serializer expects.
        using var document = JsonDocument.ParseValue(ref reader);
        return FromElement(document.RootElement);
    }

    public static ServiceCheckConfig? FromElement(JsonElement root) {
        // An array, string or null root gives a null config instead of an exception.
        if (root.ValueKind != JsonValueKind.Object) return null;
        var config = new ServiceCheckConfig {
            Enabled = Bool(root, "enabled"),
            Title = Str(root, "title"),
            SlowMs = Int(root, "slow_ms"),
            TimeoutMs = Int(root, "timeout_ms"),
            SortFailedFirst = Bool(root, "sort_failed_first"),
            CacheS = Int(root, "cache_s"),
            CooldownS = Int(root, "cooldown_s"),
            EntryStyle = Str(root, "entry_style"),
            Footer = Str(root, "footer"),
        };
        // Non-string entries inside texts are dropped one by one. If the JSON repeats a key, the
        // indexer assignment lets the later value win: {"a":"x","a":"y"} keeps "y".
        if (root.TryGetProperty("texts", out var texts) && texts.ValueKind == JsonValueKind.Object) {
            config.Texts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var prop in texts.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.String) config.Texts[prop.Name] = prop.Value.GetString()!;
        }
        if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array) {
            // An empty or all-invalid array still gives an empty list, not null, so WriteConfig
            // later emits "items":[].
            config.Items = [];
            foreach (var element in items.EnumerateArray()) {
                // Non-object elements are skipped: [1, {"id":"a"}] yields a single Item.
                if (element.ValueKind != JsonValueKind.Object) continue;
                config.Items.Add(new ServiceCheckConfig.Item {
                    Id = Str(element, "id"),
                    Title = Str(element, "title"),
                    Url = Str(element, "url"),
                    Icon = Str(element, "icon"),
                    Group = Str(element, "group"),
                    Local = Bool(element, "local"),
                    Mark = Bool(element, "mark"),
                });
            }
        }
        return config;
    }

    /// <summary>
    /// A value of the wrong kind counts as absent, so "title": 5 gives null.
    /// </summary>
    static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static bool? Bool(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;

    /// <summary>
    /// TryGetInt32 fails for fractions and out-of-range numbers, so 1.5 or 3000000000 gives null
    /// rather than throwing.
    /// </summary>
    static int? Int(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    /// <summary>Конфиг в виде JSON-строки.</summary>
    public static string ToJson(ServiceCheckConfig value) {
        using var stream = new System.IO.MemoryStream();
        // The inner using disposes the writer, which flushes it, before ToArray reads the stream;
        // otherwise the buffered bytes could be missing.
        using (var writer = new Utf8JsonWriter(stream)) WriteConfig(writer, value);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public override void Write(Utf8JsonWriter writer, ServiceCheckConfig value, JsonSerializerOptions options) {
        // A null config is written as JSON null, not as an empty object.
        if (value is null) { writer.WriteNullValue(); return; }
        WriteConfig(writer, value);
    }

    static void WriteConfig(Utf8JsonWriter writer, ServiceCheckConfig value) {
        writer.WriteStartObject();
        if (value.Enabled is { } enabled) writer.WriteBoolean("enabled", enabled);
        if (value.Title is { } title) writer.WriteString("title", title);
        if (value.SlowMs is { } slow) writer.WriteNumber("slow_ms", slow);
        if (value.TimeoutMs is { } timeout) writer.WriteNumber("timeout_ms", timeout);
        if (value.SortFailedFirst is { } onTop) writer.WriteBoolean("sort_failed_first", onTop);
        if (value.CacheS is { } cacheS) writer.WriteNumber("cache_s", cacheS);
        if (value.CooldownS is { } cooldownS) writer.WriteNumber("cooldown_s", cooldownS);
        if (value.EntryStyle is { } style) writer.WriteString("entry_style", style);
        if (value.Footer is { } footer) writer.WriteString("footer", footer);
        if (value.Texts is { } texts) {
            writer.WritePropertyName("texts");
            writer.WriteStartObject();
            // Ordinal key order makes the output identical for equal dictionaries, whatever their
            // insertion order.
            foreach (var (key, text) in texts.OrderBy(k => k.Key, StringComparer.Ordinal)) writer.WriteString(key, text);
            writer.WriteEndObject();
        }
        if (value.Items is { } rows) {
            writer.WritePropertyName("items");
            writer.WriteStartArray();
            foreach (var item in rows) {
                writer.WriteStartObject();
                if (item.Id is { } id) writer.WriteString("id", id);
                if (item.Title is { } itemTitle) writer.WriteString("title", itemTitle);
                if (item.Url is { } url) writer.WriteString("url", url);
                if (item.Icon is { } icon) writer.WriteString("icon", icon);
                if (item.Group is { } group) writer.WriteString("group", group);
                if (item.Local is { } local) writer.WriteBoolean("local", local);
                if (item.Mark is { } mark) writer.WriteBoolean("mark", mark);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }
}
