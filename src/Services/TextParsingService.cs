/*
 * Splits message text into typed segments. Bold spans marked with double asterisks are taken out
 * first, and each piece is parsed again recursively. E-mail, URL, www and phone patterns are then
 * matched over the remaining text and merged in start order. Overlaps are dropped so the earliest
 * match wins, and the gaps between matches become plain segments. Every regex has a match timeout,
 * and a parsing failure falls back to one plain segment covering the whole text, so non-empty
 * input always yields usable content.
 */
using System.Text.RegularExpressions;
using TalriRia.Models;

namespace TalriRia.Services;

/// <summary>
/// Service for parsing text and extracting links, emails, and phone numbers.
/// </summary>
public partial class TextParsingService
{
    // Regex patterns for parsing
    private static readonly Regex EmailRegex = EmailRegexGen();
    private static readonly Regex UrlRegex = UrlRegexGen();
    private static readonly Regex WwwRegex = WwwRegexGen();
    /// <summary>
    /// The phone pattern needs at least three digit groups, with optional separators and an
    /// optional plus and leading group. So "+78005553535" matches whole, and any three-digit run
    /// such as "123" matches too.
    /// </summary>
    private static readonly Regex PhoneRegex = PhoneRegexGen();
    private static readonly Regex BoldRegex = BoldRegexGen();

    /// <summary>
    /// All generated patterns share a 100 ms match timeout (500 ms for bold). A timeout surfaces as
    /// RegexMatchTimeoutException when the matches are enumerated.
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", RegexOptions.IgnoreCase, 100, "en-US")]
    private static partial Regex EmailRegexGen();

    [GeneratedRegex(@"https?://[^\s<>""]+(?<![.,;:!?\)])", RegexOptions.IgnoreCase, 100, "en-US")]
    private static partial Regex UrlRegexGen();

    [GeneratedRegex(@"(?:www\.)[\w.-]+(?:\.[a-z]{2,})+(?:/[^\s<>""]*)?", RegexOptions.IgnoreCase, 100, "en-US")]
    private static partial Regex WwwRegexGen();

    // Phone: +7 800 555-35-35, +78005553535, 8505 3535, etc.
    [GeneratedRegex(@"\+?(?:\d{1,3}[\s\(\)-]?)?(?:\d{1,4}[\s\(\)-]?)(?:\d{1,4}[\s\(\)-]?)(?:\d{1,4}[\s\(\)-]?)?(?:\d{1,9})", RegexOptions.None, 100)]
    private static partial Regex PhoneRegexGen();

    /// <summary>
    /// The lazy group pairs each opening ** with the nearest following **. Singleline lets a bold
    /// span cross line breaks.
    /// </summary>
    [GeneratedRegex(@"\*\*(.+?)\*\*", RegexOptions.Singleline, 500)]
    private static partial Regex BoldRegexGen();
    
    /// <summary>
    /// Parse text and extract segments with links, emails, phones
    /// </summary>
    public RichTextContent Parse(string? text)
    {
        // Null or empty input returns this fresh object without setting RawText or adding any
        // segment.
        var content = new RichTextContent();
        
        if (string.IsNullOrEmpty(text))
        {
            return content;
        }
        
        content.RawText = text;
        
        // Parse bold text if present
        if (text.Contains("**"))
        {
            // A bold timeout is swallowed below, so parsing falls through to the pattern pass on
            // the whole text, with the asterisks kept as plain text.
            try
            {
                var boldMatches = BoldRegex.Matches(text);
                if (boldMatches.Count > 0)
                {
                    // lastIndex marks the end of the previous bold match. Text between matches is
                    // parsed on its own, so links there still become segments.
                    int lastIndex = 0;
                    foreach (Match match in boldMatches)
                    {
                        if (match.Index > lastIndex)
                        {
                            var beforeMatch = text.Substring(lastIndex, match.Index - lastIndex);
                            content.Segments.AddRange(Parse(beforeMatch).Segments);
                        }
                        // Recursively parse content inside bold
                        var boldContent = Parse(match.Groups[1].Value).Segments;
                        foreach (var seg in boldContent)
                        {
                            seg.IsBold = true;
                            content.Segments.Add(seg);
                        }
                        // The next region starts right after the closing **, so the markers never
                        // appear in any segment.
                        lastIndex = match.Index + match.Length;
                    }
                    if (lastIndex < text.Length)
                    {
                        content.Segments.AddRange(Parse(text.Substring(lastIndex)).Segments);
                    }
                    // Returning here skips the pattern pass on the full text, which would
                    // otherwise replace these segments with ones built from the raw text,
                    // asterisks included.
                    return content;
                }
            }
            catch (RegexMatchTimeoutException) { }
        }
        
        try
        {
            var allSegments = new List<TextSegment>();
            
            // Find all matches with their positions
            var matches = new List<(Match match, TextSegmentType type)>();
            
            matches.AddRange(FindMatches(text, EmailRegex, TextSegmentType.Email));
            
            // Find URLs
            matches.AddRange(FindMatches(text, UrlRegex, TextSegmentType.Link));
            
            // Find www. URLs (only if not already matched as https:// URL)
            matches.AddRange(FindMatches(text, WwwRegex, TextSegmentType.Link));
            
            // Find phones
            matches.AddRange(FindMatches(text, PhoneRegex, TextSegmentType.Phone));
            
            // Sort by position
            matches = matches.OrderBy(m => m.match.Index).ToList();
            
            // Remove overlapping matches (keep first one)
            matches = RemoveOverlappingMatches(matches);
            
            // If no matches, return plain text
            if (matches.Count == 0)
            {
                allSegments.Add(new TextSegment(TextSegmentType.Plain, text, null, 0, text.Length));
            }
            else
            {
                // Build segments
                int currentIndex = 0;
                
                // Overlaps are already removed, so each match starts at or after currentIndex and
                // the substring lengths below are never negative.
                foreach (var (match, type) in matches)
                {
                    // Add plain text before this match
                    if (match.Index > currentIndex)
                    {
                        var plainText = text.Substring(currentIndex, match.Index - currentIndex);
                        allSegments.Add(new TextSegment(TextSegmentType.Plain, plainText, 
                            null, currentIndex, match.Index));
                    }
                    
                    // Add the match with appropriate type
                    var normalizedUrl = type switch
                    {
                        TextSegmentType.Email => match.Value,
                        TextSegmentType.Link => NormalizeUrl(match.Value),
                        TextSegmentType.Phone => match.Value,
                        _ => match.Value
                    };
                    
                    // Each segment keeps the visible text and a separate target: links get a
                    // protocol prefix, while e-mails and phones pass through unchanged. Start and
                    // end are offsets into this text, with end exclusive.
                    allSegments.Add(new TextSegment(type, match.Value, normalizedUrl, match.Index, match.Index + match.Length));
                    
                    currentIndex = match.Index + match.Length;
                }
                
                // Add remaining plain text
                if (currentIndex < text.Length)
                {
                    var remainingText = text.Substring(currentIndex);
                    allSegments.Add(new TextSegment(TextSegmentType.Plain, remainingText, 
                        null, currentIndex, text.Length));
                }
            }
            
            content.Segments = allSegments;

            FileLogger.Instance.LogInfo("TextParsingService", 
                $"Parsed text: {allSegments.Count} segments, {content.LinksCount} links, {content.EmailsCount} emails, {content.PhonesCount} phones");
        }
        catch (RegexMatchTimeoutException ex)
        {
            FileLogger.Instance.LogError("TextParsingService", $"Regex timeout during text parsing: {ex.Message}");
            
            // Return plain text on timeout
            content.Segments = new List<TextSegment>
            {
                new TextSegment(TextSegmentType.Plain, text, null, 0, text.Length)
            };
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("TextParsingService", $"Error parsing text: {ex.Message}");
            
            // Return plain text on error
            content.Segments = new List<TextSegment>
            {
                new TextSegment(TextSegmentType.Plain, text, null, 0, text.Length)
            };
        }
        
        return content;
    }
    
    private List<(Match match, TextSegmentType type)> FindMatches(
        string text, Regex regex, TextSegmentType type)
    {
        var results = new List<(Match, TextSegmentType)>();
        
        try
        {
            // Any exception for one pattern, including a timeout while enumerating, is logged and
            // yields an empty list, so the other patterns still contribute.
            var matches = regex.Matches(text);
            foreach (Match match in matches)
            {
                if (match.Success)
                {
                    results.Add((match, type));
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("TextParsingService", $"Error finding matches for {type}: {ex.Message}");
        }
        
        return results;
    }
    
    private List<(Match match, TextSegmentType type)> RemoveOverlappingMatches(
        List<(Match match, TextSegmentType type)> matches)
    {
        var result = new List<(Match, TextSegmentType)>();
        var usedRanges = new List<(int start, int end)>();
        
        foreach (var (match, type) in matches)
        {
            // Check if this match overlaps with any used range
            bool overlaps = usedRanges.Any(range => 
                match.Index < range.end && (match.Index + match.Length) > range.start);
            
            if (!overlaps)
            {
                result.Add((match, type));
                usedRanges.Add((match.Index, match.Index + match.Length));
            }
        }
        
        return result;
    }
    
    private string? NormalizeUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
            return url;
            
        // Make sure URL has a protocol
        if (url.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            return "https://" + url;
        }
        
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }
        
        return "https://" + url;
    }
    
    /// <summary>
    /// Check if an email address is valid
    /// </summary>
    public bool IsValidEmail(string email)
    {
        try
        {
            // IsMatch throws on null input or on timeout, and the catch turns both into false. The
            // pattern is anchored, so only a string that is one whole address passes.
            return Regex.IsMatch(email, $@"\A(?:{EmailRegex})\z", EmailRegex.Options, EmailRegex.MatchTimeout);
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Check if a URL is valid
    /// </summary>
    public bool IsValidUrl(string url)
    {
        try
        {
            if (string.IsNullOrEmpty(url))
                return false;
                
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && 
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
        catch
        {
            return false;
        }
    }
}
