/*
 * Response bodies of the email API calls and the subscription items they carry. Flags go through
 * EmailLenientBoolConverter, which reads them with EmailJson.Bool, and the response classes also
 * accept numbers written as strings, so loosely typed server JSON still deserializes. Each
 * response class repeats type_error, retry_after_sec, result, title and message for describing
 * failures.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services.Email;

public sealed class EmailSub
{
    [JsonPropertyName("sub_id")] public string? SubId { get; set; }
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("date_sub")] public string? DateSub { get; set; }
    [JsonPropertyName("active")] [JsonConverter(typeof(EmailLenientBoolConverter))] public bool? Active { get; set; }
    [JsonPropertyName("current")] [JsonConverter(typeof(EmailLenientBoolConverter))] public bool? Current { get; set; }
    [JsonPropertyName("movable")] [JsonConverter(typeof(EmailLenientBoolConverter))] public bool? Movable { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    /// <summary>
    /// An explicit movable value wins. Otherwise a subscription can move unless it is known to be
    /// inactive or is the current one: with all three unset the result is true, and active false or
    /// current true gives false.
    /// </summary>
    [JsonIgnore] public bool CanMove => Movable ?? (Active != false && Current != true);
}

/// <summary>
/// Lets integer fields such as attempts_left, wait_minutes and retry_after_sec arrive as "3" as
/// well as 3.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class EmailConfirmResponse
{
    [JsonPropertyName("status")] [JsonConverter(typeof(EmailLenientBoolConverter))] public bool? Status { get; set; }
    [JsonPropertyName("email_masked")] public string? EmailMasked { get; set; }
    [JsonPropertyName("restore_token")] public string? RestoreToken { get; set; }
    [JsonPropertyName("subs")] public List<EmailSub>? Subs { get; set; }
    [JsonPropertyName("other_email_masked")] public string? OtherEmailMasked { get; set; }
    [JsonPropertyName("type_error")] public string? TypeError { get; set; }
    [JsonPropertyName("attempts_left")] public int? AttemptsLeft { get; set; }
    [JsonPropertyName("wait_minutes")] public int? WaitMinutes { get; set; }
    [JsonPropertyName("retry_after_sec")] public int? RetryAfterSec { get; set; }
    [JsonPropertyName("result")] public int? Result { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class EmailClaimResponse
{
    [JsonPropertyName("status")] [JsonConverter(typeof(EmailLenientBoolConverter))] public bool? Status { get; set; }
    [JsonPropertyName("date_sub")] public string? DateSub { get; set; }
    [JsonPropertyName("email_masked")] public string? EmailMasked { get; set; }
    [JsonPropertyName("email_changed")] [JsonConverter(typeof(EmailLenientBoolConverter))] public bool? EmailChanged { get; set; }
    [JsonPropertyName("type_error")] public string? TypeError { get; set; }
    [JsonPropertyName("retry_after_sec")] public int? RetryAfterSec { get; set; }
    [JsonPropertyName("result")] public int? Result { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>
/// The same string-to-number leniency covers expires_min, resend_sec, code_length and wait_sec.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class EmailStartResponse
{
    [JsonPropertyName("status")] [JsonConverter(typeof(EmailLenientBoolConverter))] public bool? Status { get; set; }
    [JsonPropertyName("no_code")] [JsonConverter(typeof(EmailLenientBoolConverter))] public bool? NoCode { get; set; }
    [JsonPropertyName("expires_min")] public int? ExpiresMin { get; set; }
    [JsonPropertyName("resend_sec")] public int? ResendSec { get; set; }
    [JsonPropertyName("code_length")] public int? CodeLength { get; set; }
    [JsonPropertyName("slow_hint")] public string? SlowHint { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("type_error")] public string? TypeError { get; set; }
    [JsonPropertyName("wait_sec")] public int? WaitSec { get; set; }
    [JsonPropertyName("retry_after_sec")] public int? RetryAfterSec { get; set; }
    [JsonPropertyName("result")] public int? Result { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>
/// Maps true/false, integers and the strings "true", "1", "false" and "0" to a bool; anything else
/// becomes null. Writes plain JSON booleans.
/// </summary>
public sealed class EmailLenientBoolConverter : JsonConverter<bool?>
{
    public override bool? Read(ref Utf8JsonReader reader,
        System.Type typeToConvert, JsonSerializerOptions options)
    {
        // Parsing into a document consumes the value whole, so an object or array here is skipped
        // and read as null instead of breaking deserialization.
        using var doc = JsonDocument.ParseValue(ref reader);
        return EmailJson.Bool(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, bool? value,
        JsonSerializerOptions options)
    {
        // A null flag is written as JSON null, not false.
        if (value is null) { writer.WriteNullValue(); return; }
        writer.WriteBooleanValue(value.Value);
    }
}
