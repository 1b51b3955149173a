/*
 * Immutable identity for one payment attempt, flattened into string tags, with debug written as
 * "1" or "0".
 */
using System;
using System.Collections.Generic;

namespace TalriRia.Services;

/// <summary>
/// Per-attempt identity for a payment attempt, exported as tags.
/// </summary>
public sealed record PaymentAttemptContext(
    string Source,
    string Stage = "unknown",
    string Variant = "default",
    bool Debug = false)
{
    /// <summary>
    /// Each new instance gets a fresh 32-digit hex GUID with no hyphens. A with-copy keeps the
    /// original id.
    /// </summary>
    public string AttemptId { get; init; } = Guid.NewGuid().ToString("N");
    public Dictionary<string, string> ToTags() => new()
    {
        ["attempt_id"] = AttemptId,
        ["source"]     = Source,
        ["stage"]      = Stage,
        ["variant"]    = Variant,
        ["debug"]      = Debug ? "1" : "0",
    };
}
