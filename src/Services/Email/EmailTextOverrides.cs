using System;
using System.Collections.Generic;
using System.Linq;

namespace TalriRia.Services.Email;

/// <summary>
/// Server-served text overrides for the e-mail sheet. The in-code strings
/// stay as the built-in fallbacks, so the sheet still opens with its default
/// copy until the first load lands.
/// </summary>
public static class EmailTextOverrides
{
    /// <summary>
    /// Update replaces whole collections rather than changing them. Readers therefore see either
    /// the old set or the new one.
    /// </summary>
    private static volatile IReadOnlyDictionary<string, string> _texts =
        new Dictionary<string, string>();

    private static volatile IReadOnlyList<string> _domains = Array.Empty<string>();
    private static volatile string? _notice;

    /// <summary>Free-mail domains served by the backend, trimmed and
    /// lower-cased; entries without a dot are dropped.</summary>
    public static IReadOnlyList<string> Domains => _domains;

    /// <summary>The config's "notice" text. Null when the server says
    /// nothing (field absent or blank).</summary>
    public static string? Notice => _notice;

    public static void Update(EmailConfig? config)
    {
        // A null config keeps the previous overrides. Otherwise a missing field clears its earlier
        // values.
        if (config == null) return;
        // Blank values are dropped, so Get falls back to the built-in text instead of showing an
        // empty string.
        _texts = config.Texts?
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, string>();
        var trimmed = config.Notice?.Trim();
        _notice = string.IsNullOrEmpty(trimmed) ? null : trimmed;
        // " Mail.RU " becomes "mail.ru". Null entries, empty entries and entries without a dot are
        // dropped.
        _domains = config.Domains?.Select(d => (d ?? "").Trim().ToLowerInvariant())
                       .Where(d => d.Length > 0 && d.Contains('.')).ToArray()
                   ?? Array.Empty<string>();
    }

    /// <summary>
    /// Keys match ordinally and case-sensitively.
    /// </summary>
    public static string Get(string key, string fallback) =>
        _texts.TryGetValue(key, out var value) ? value : fallback;
}
