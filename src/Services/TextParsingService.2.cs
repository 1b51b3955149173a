using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalriRia.Models;

namespace TalriRia.Services;

/// <summary>
/// Service for parsing text and detecting URLs, emails, and phone numbers
/// </summary>
public class TextParsingService
{
    // Regex patterns for detecting different types of content
    // Email: standard RFC-like pattern, case-insensitive
    private static readonly Regex EmailRegex = new(
        @"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100)); // Prevent ReDoS

    // URL: no trailing punctuation in the match,
    // and stop at quotes/angle brackets to avoid over-matching when embedded in text.
    private static readonly Regex UrlRegex = new(
        @"https?://[^\s<>""]+(?<![.,;:!?\)])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    // www URL — no leading protocol, we add https:// when opening.
    private static readonly Regex WwwRegex = new(
        @"(?:www\.)[\w.-]+(?:\.[a-z]{2,})+(?:/[^\s<>""]*)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    // Phone: international format (+7, +1, etc.), optional parentheses and dashes.
    private static readonly Regex PhoneRegex = new(
        @"\+?(?:\d{1,3}[\s\(\)-]?)?(?:\d{1,4}[\s\(\)-]?)(?:\d{1,4}[\s\(\)-]?)(?:\d{1,9})",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    // Markdown bold: **text**
    private static readonly Regex BoldRegex = new(
        @"\*\*(.+?)\*\*",
        RegexOptions.Compiled | RegexOptions.Singleline,
        TimeSpan.FromMilliseconds(500));

    /// <summary>
    /// Parse text and return RichTextContent with detected elements
    /// </summary>
    public RichTextContent Parse(string text)
    {
        var content = new RichTextContent();

        // Null or empty input returns no segments and leaves RawText unset.
        if (string.IsNullOrEmpty(text))
        {
            return content;
        }

        content.RawText = text;

        // Process bold *before* links/emails, because bold can legitimately wrap
        // a link or email ("**user@example.com**"). Match marker pairs first and
        // recurse on the inside content so inner URLs/emails are detected too.
        if (text.Contains("**"))
        {
            // On a bold timeout, the whole text goes through the link pass with its "**" markers
            // left in as plain text.
            try
            {
                var boldMatches = BoldRegex.Matches(text);
                if (boldMatches.Count > 0)
                {
                    var lastEnd = 0;
                    foreach (Match match in boldMatches)
                    {
                        if (match.Index > lastEnd)
                        {
                            // Offsets in segments returned by a recursive call are relative to the
                            // substring passed in, not to text. Recursion always ends because each
                            // call gets a strictly shorter string.
                            content.Segments.AddRange(Parse(text[lastEnd..match.Index]).Segments);
                        }
                        // Group 1 is lazy, so "**a** and **b**" gives two bold runs rather than
                        // one spanning "a** and **b".
                        foreach (var sub in Parse(match.Groups[1].Value).Segments)
                        {
                            sub.IsBold = true;
                            content.Segments.Add(sub);
                        }
                        lastEnd = match.Index + match.Length;
                    }
                    if (lastEnd < text.Length)
                    {
                        content.Segments.AddRange(Parse(text[lastEnd..]).Segments);
                    }
                    // Returning here skips the link/email/phone pass and its log line for the
                    // whole text. The pieces were already scanned by the recursive calls.
                    return content;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // Fall through with unstyled text.
            }
        }

        try
        {
            var segments = new List<TextSegment>();
            var matches = new List<(Match Match, TextSegmentType Type)>();

            // Find all matches
            matches.AddRange(FindMatches(text, EmailRegex, TextSegmentType.Email));
            matches.AddRange(FindMatches(text, UrlRegex, TextSegmentType.Link));
            matches.AddRange(FindMatches(text, WwwRegex, TextSegmentType.Link));
            // Any run of three or more digits matches, such as "123", so plain numbers become
            // phone segments unless an earlier match covers them.
            matches.AddRange(FindMatches(text, PhoneRegex, TextSegmentType.Phone));

            // Sort matches by position
            matches = matches.OrderBy(m => m.Match.Index).ToList();

            // Remove overlapping matches (keep first match)
            matches = RemoveOverlappingMatches(matches);

            if (matches.Count == 0)
            {
                // No matches, return plain text
                segments.Add(new TextSegment(TextSegmentType.Plain, text, null, 0, text.Length));
            }
            else
            {
                var lastEnd = 0;

                foreach (var (match, type) in matches)
                {
                    // Add plain text before this match
                    if (match.Index > lastEnd)
                    {
                        var plainText = text.Substring(lastEnd, match.Index - lastEnd);
                        segments.Add(new TextSegment(TextSegmentType.Plain, plainText, null, lastEnd, match.Index));
                    }

                    // Add the matched segment
                    string? actionData = type switch
                    {
                        TextSegmentType.Email => match.Value,
                        TextSegmentType.Link => NormalizeUrl(match.Value),
                        TextSegmentType.Phone => match.Value,
                        _ => match.Value
                    };

                    // Start and end here are offsets into text, with the end exclusive.
                    segments.Add(new TextSegment(type, match.Value, actionData, match.Index, match.Index + match.Length));
                    lastEnd = match.Index + match.Length;
                }

                // Add remaining plain text
                if (lastEnd < text.Length)
                {
                    var plainText = text.Substring(lastEnd);
                    segments.Add(new TextSegment(TextSegmentType.Plain, plainText, null, lastEnd, text.Length));
                }
            }

            content.Segments = segments;

            FileLogger.Instance.LogInfo("TextParsingService",
                $"Parsed text: {segments.Count} segments, {content.LinksCount} links, {content.EmailsCount} emails, {content.PhonesCount} phones");
        }
        catch (RegexMatchTimeoutException ex)
        {
            FileLogger.Instance.LogError("TextParsingService", "Regex timeout during text parsing: " + ex.Message);
            // Return plain text content
            content.Segments = new List<TextSegment> {
                new(TextSegmentType.Plain, text, null, 0, text.Length)
            };
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("TextParsingService", "Error parsing text: " + ex.Message);
            // Return plain text content
            content.Segments = new List<TextSegment> {
                new(TextSegmentType.Plain, text, null, 0, text.Length)
            };
        }

        return content;
    }

    private List<(Match Match, TextSegmentType Type)> FindMatches(string text, Regex regex, TextSegmentType type)
    {
        var matches = new List<(Match, TextSegmentType)>();

        try
        {
            // A timeout or other failure inside this loop is logged and gives no matches for this
            // pattern only. The other patterns still run.
            foreach (Match match in regex.Matches(text))
            {
                if (match.Success)
                {
                    matches.Add((match, type));
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("TextParsingService", $"Error finding matches for {type}: {ex.Message}");
        }

        return matches;
    }

    private List<(Match Match, TextSegmentType Type)> RemoveOverlappingMatches(
        List<(Match Match, TextSegmentType Type)> matches)
    {
        var result = new List<(Match, TextSegmentType)>();
        var occupiedRanges = new List<(int Start, int End)>();

        foreach (var (match, type) in matches)
        {
            // Ranges are half-open [start, end), so a match starting exactly where another ends is
            // kept.
            var isOverlapping = occupiedRanges.Any(range =>
                match.Index < range.End && (match.Index + match.Length) > range.Start);

            if (!isOverlapping)
            {
                result.Add((match, type));
                occupiedRanges.Add((match.Index, match.Index + match.Length));
            }
        }

        return result;
    }

    private string NormalizeUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
            return url;

        // If protocol is missing, add https://
        if (url.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            return "https://" + url;
        }
        // UrlRegex matches always carry a scheme, so in practice only www matches get the prefix
        // added.
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return "https://" + url;
        }

        return url;
    }

    /// <summary>
    /// Validate if a string is a valid email
    /// </summary>
    public bool IsValidEmail(string email)
    {
        // The pattern is anchored, so this is true only when the whole string is one address.
        // Null input throws inside IsMatch and is caught as false.
        try { return Regex.IsMatch(email, $@"\A(?:{EmailRegex})\z", EmailRegex.Options, EmailRegex.MatchTimeout); }
        catch { return false; }
    }

    /// <summary>
    /// Validate if a string is a valid URL
    /// </summary>
    public bool IsValidUrl(string url)
    {
        try
        {
            if (string.IsNullOrEmpty(url))
                return false;

            var uri = new Uri(url, UriKind.Absolute);
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }
        catch
        {
            return false;
        }
    }
}
