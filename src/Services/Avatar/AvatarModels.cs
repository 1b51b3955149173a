/*
 * Reads avatar server responses from JSON strictly, so a field of the wrong type becomes null
 * instead of an error. AvatarResponse.Parse reads the top-level object and hands its "avatar"
 * element to AvatarInfo.Parse. AvatarInfoSafeConverter wraps the same parse for JsonSerializer,
 * and WriteJson writes back only the fields that are set.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TalriRia.Services.Avatar;

/// <summary>Параметры аватара из ответа сервера.</summary>
public sealed record AvatarInfo(
    string? V = null,
    bool? Edit = null,
    int? Side = null,
    int? MaxKb = null)
{
    /// <summary>Строгий разбор: поле неверного типа, пустая строка или нецелое число — null.</summary>
    public static AvatarInfo? Parse(JsonElement? element)
    {
        // A missing element, or any value other than an object, gives null rather than an empty
        // AvatarInfo.
        if (element is not { ValueKind: JsonValueKind.Object } o) return null;
        return new AvatarInfo(
            V: S(o, "v"), Edit: B(o, "edit"), Side: I(o, "side"), MaxKb: I(o, "max_kb"));
    }

    public void WriteJson(Utf8JsonWriter w)
    {
        w.WriteStartObject();
        // Unset fields are left out rather than written as null.
        if (Edit.HasValue) w.WriteBoolean("edit", Edit.Value);
        if (Side.HasValue) w.WriteNumber("side", Side.Value);
        if (MaxKb.HasValue) w.WriteNumber("max_kb", MaxKb.Value);
        if (V != null) w.WriteString("v", V);
        w.WriteEndObject();
    }

    /// <summary>
    /// An empty string is treated like a missing key.
    /// </summary>
    static string? S(JsonElement o, string key) =>
        o.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String
            && e.GetString() is { Length: > 0 } s ? s : null;

    static bool? B(JsonElement o, string key) =>
        o.TryGetProperty(key, out var e) ? e.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;

    static int? I(JsonElement o, string key)
    {
        if (!o.TryGetProperty(key, out var e)) return null;
        if (e.ValueKind != JsonValueKind.Number) return null;
        if (!e.TryGetDouble(out var d)) return null;
        // Integral doubles only: 3.0 gives 3, while 3.5 or 2e9 give null. The ±1e9 bound keeps the
        // int cast in range.
        if (d != Math.Floor(d) || !(d >= -1e9) || !(d <= 1e9)) return null;
        return (int)d;
    }
}

/// <summary>Битый объект avatar даёт null, а не исключение, и не портит остальной ответ.</summary>
public sealed class AvatarInfoSafeConverter : JsonConverter<AvatarInfo>
{
    public override AvatarInfo? Read(ref Utf8JsonReader reader, Type typeToConvert,
                                     JsonSerializerOptions options)
    {
        try
        {
            // ParseValue consumes the whole value from the reader, so a rejected avatar leaves the
            // reader past it, and the rest of the response still deserializes.
            using var el = JsonDocument.ParseValue(ref reader);
            return AvatarInfo.Parse(el.RootElement);
        }
        catch
        {
            return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, AvatarInfo? value,
                               JsonSerializerOptions options)
    {
        if (value == null) writer.WriteNullValue();
        else value.WriteJson(writer);
    }
}

/// <summary>Ответ сервера на операции с аватаром; status — строгий флаг (только true/false).</summary>
public sealed class AvatarResponse
{
    /// <summary>
    /// Null means the key was missing or not a boolean, which is distinct from false.
    /// </summary>
    public bool? Status { get; init; }
    public string? TypeError { get; init; }
    public string? Message { get; init; }
    public AvatarInfo? Info { get; init; }
    public string? Image { get; init; }

    public static AvatarResponse? Parse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            bool? ParseBool(string key)
            {
                if (!root.TryGetProperty(key, out var e)) return null;
                return e.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }
            string? ParseString(string key) =>
                root.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() : null;
            // An "avatar" value that is not an object still reaches Parse, which turns it into a
            // null Info.
            JsonElement? avatarEl =
                root.TryGetProperty("avatar", out var av) ? av : null;
            return new AvatarResponse
            {
                Status = ParseBool("status"),
                TypeError = ParseString("type_error"),
                Message = ParseString("message"),
                Info = AvatarInfo.Parse(avatarEl),
                Image = ParseString("image"),
            };
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here; it gives null just like blank input.
            return null;
        }
    }
}
