/*
 * Keeps one pending email code as a single JSON string under one key in the key-value store,
 * mapping the record to a private DTO with snake_case property names. Load returns null for a
 * missing, blank, malformed or incomplete value, so callers treat a bad entry the same as no
 * pending code. Save and Clear swallow any exception from the store or the serializer.
 * WaitingForCode loads through the given store and reports only a link-purpose code whose expiry
 * is still ahead.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services.Email;

/// <summary><see cref="IEmailPendingStore"/> kept as one JSON value in the key-value store (<c>email_link_pending</c>).</summary>
public sealed class KeyValueEmailPendingStore : IEmailPendingStore
{
    /// <summary>Key in the key-value store.</summary>
    public const string Key = "email_link_pending";

    private readonly IEmailKeyValueStore _store;

    public KeyValueEmailPendingStore(IEmailKeyValueStore store) => _store = store;

    public EmailPending? Load()
    {
        try
        {
            string? raw = _store.Get(Key);
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // Malformed JSON makes Deserialize throw; the catch below turns that into null.
            Dto? dto = JsonSerializer.Deserialize<Dto>(raw);
            // An entry without an email cannot be resumed, so it is rejected like a missing one.
            if (dto is null || string.IsNullOrWhiteSpace(dto.Email)) return null;

            EmailPurpose? task = EmailPurposeExtensions.ParsePurpose(dto.Purpose);
            if (task is null) return null;

            // A missing code_length falls back to 4 cells. Missing deadlines deserialize as 0, so
            // CodeAlive is false for any positive time.
            return new EmailPending(
                task.Value, dto.Email, dto.ExpiresAt, dto.ResendAt, dto.SentAt,
                dto.CodeLength ?? 4, dto.SlowHint);
        }
        catch
        {
            // Corrupted JSON is treated the same as no pending code.
            return null;
        }
    }

    public void Save(EmailPending pending)
    {
        try
        {
            _store.Set(Key, JsonSerializer.Serialize(new Dto
            {
                Purpose = pending.Purpose.Wire(),
                Email = pending.Email,
                ExpiresAt = pending.ExpiresAtMs,
                ResendAt = pending.ResendAtMs,
                SentAt = pending.SentAtMs,
                CodeLength = pending.CodeLength,
                SlowHint = pending.SlowHint,
            }));
        }
        catch
        {
        }
    }

    public void Clear()
    {
        // Load treats a null or whitespace value as no pending code.
        try { _store.Set(Key, null); } catch { }
    }

    /// <summary>UX flag: there is a pending <b>unconfirmed link code</b> still alive.</summary>
    public static bool WaitingForCode(IEmailPendingStore store, long nowMs)
    {
        var pending = store.Load();
        // With ExpiresAtMs 1000, a nowMs of 1000 already gives false because the comparison is
        // strict.
        return pending is not null && pending.Purpose == EmailPurpose.Link && pending.CodeAlive(nowMs);
    }

    /// <inheritdoc cref="WaitingForCode(IEmailPendingStore,long)" />
    public static bool WaitingForCode(IEmailKeyValueStore store, long nowMs)
        => WaitingForCode(new KeyValueEmailPendingStore(store), nowMs);

    /// <summary>JSON form: an internal contract of the client, not a wire format.</summary>
    private sealed class Dto
    {
        [JsonPropertyName("purpose")] public string? Purpose { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
        [JsonPropertyName("resend_at")] public long ResendAt { get; set; }
        [JsonPropertyName("sent_at")] public long SentAt { get; set; }
        /// <summary>
        /// This is nullable so an absent field can be told apart from 0 and defaulted in Load.
        /// </summary>
        [JsonPropertyName("code_length")] public int? CodeLength { get; set; }
        [JsonPropertyName("slow_hint")] public string? SlowHint { get; set; }
    }
}
