/*
 * Builds a LaunchPageConfig from an optional JSON object, taking each key only when its JSON type
 * matches and leaving it null otherwise, so a wrong-typed value never throws. The alt list and the
 * screen name are cleaned: blank entries are dropped and text is trimmed, with screen also
 * lowercased.
 */
#nullable enable

using System.Collections.Generic;
using System.Text.Json;

namespace TalriRia.Services;

/// <summary>The keys read from the launch_page configuration value.</summary>
public sealed record LaunchPageConfig(
    string? Id = null,
    string? Link = null,
    string? WebStyle = null,
    IReadOnlyList<string>? Alt = null,
    double? EveryHours = null,
    double? DelayS = null,
    string? Screen = null,
    double? MaxShows = null)
{
    /// <summary>Null when absent or not a JSON object.</summary>
    public static LaunchPageConfig? Parse(JsonElement? raw)
    {
        if (raw is null || raw.Value.ValueKind != JsonValueKind.Object)
            return null;
        var o = raw.Value;

        List<string>? alt = null;
        if (o.TryGetProperty("alt", out var altRaw)
                && altRaw.ValueKind == JsonValueKind.Array)
        {
            alt = new List<string>();
            foreach (var item in altRaw.EnumerateArray())
            {
                // Non-string entries are skipped and whitespace-only strings are dropped, so an
                // alt array with no usable entries still yields an empty list, not null.
                if (item.ValueKind != JsonValueKind.String) continue;
                var s = item.GetString();
                if (s is not null && s.Trim().Length > 0) alt.Add(s.Trim());
            }
        }

        string? Text(string name) =>
            o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        // A number that TryGetDouble rejects counts as absent.
        double? Number(string name) =>
            o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                && v.TryGetDouble(out var d) ? d : null;

        // A screen value of only spaces trims to empty and becomes null.
        var screen = Text("screen")?.Trim().ToLowerInvariant();
        return new(
            Id: Text("id"),
            Link: Text("link"),
            WebStyle: Text("web_style"),
            Alt: alt,
            EveryHours: Number("every_hours"),
            DelayS: Number("delay_s"),
            Screen: string.IsNullOrEmpty(screen) ? null : screen,
            MaxShows: Number("max_shows"));
    }
}
