using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalriRia.Models;

namespace TalriRia.Services
{
    /// <summary>
    /// Service for parsing text content and extracting clickable elements
    /// </summary>
    public class TextParsingService
    {
        // Simple, safe regex patterns with timeout protection
        private static readonly Regex EmailRegex = new Regex(
            @"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Z|a-z]{2,}\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled,
            TimeSpan.FromMilliseconds(100)
        );

        private static readonly Regex UrlRegex = new Regex(
            // Require protocol, prevent catastrophic backtracking, and don't include trailing punctuation
            @"https?://[^\s<>""]+(?<![.,;:!?\)])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled,
            TimeSpan.FromMilliseconds(100)
        );

        private static readonly Regex WwwRegex = new Regex(
            @"(?:www\.)[\w.-]+(?:\.[a-z]{2,})+(?:/[^\s<>""]*)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled,
            TimeSpan.FromMilliseconds(100)
        );

        private static readonly Regex PhoneRegex = new Regex(
            // Simpler phone pattern to reduce catastrophic backtracking risk
            @"\+?(?:\d{1,3}[\s\(\)-]?)?(?:\d{1,4}[\s\(\)-]?)(?:\d{1,4}[\s\(\)-]?)(?:\d{1,9})",
            RegexOptions.Compiled,
            TimeSpan.FromMilliseconds(100)
        );

        private static readonly Regex BoldRegex = new Regex(
            // Simple pattern for **bold** text with timeout
            @"\*\*(.+?)\*\*",
            RegexOptions.Compiled | RegexOptions.Singleline,
            TimeSpan.FromMilliseconds(500) // Slightly longer timeout for bold parsing
        );

        /// <summary>
        /// Parses text and identifies clickable segments
        /// </summary>
        /// <param name="text">Text to parse</param>
        /// <returns>Parsed content with segments</returns>
        public RichTextContent Parse(string text)
        {
            var result = new RichTextContent();
            
            if (string.IsNullOrEmpty(text))
                return result;

            result.RawText = text;
            
            // First, handle **bold** text if present (simple approach)
            if (text.Contains("**"))
            {
                try 
                {
                    var boldMatches = BoldRegex.Matches(text);
                    if (boldMatches.Count > 0)
                    {
                        int lastBoldIndex = 0;
                        
                        foreach (Match boldMatch in boldMatches)
                        {
                            // Add text before bold section
                            if (boldMatch.Index > lastBoldIndex)
                            {
                                var beforeText = text.Substring(lastBoldIndex, boldMatch.Index - lastBoldIndex);
                                result.Segments.AddRange(Parse(beforeText).Segments);
                            }
                            
                            // Add bold text with recursive parsing (for nested links)
                            var boldInnerText = boldMatch.Groups[1].Value;
                            var boldSegments = Parse(boldInnerText); // Recursive call for nested formatting
                            
                            // Mark all segments from the recursive call as bold
                            foreach (var segment in boldSegments.Segments)
                            {
                                segment.IsBold = true;
                                result.Segments.Add(segment);
                            }
                            
                            lastBoldIndex = boldMatch.Index + boldMatch.Length;
                        }
                        
                        // Add remaining text after last bold section
                        if (lastBoldIndex < text.Length)
                        {
                            var remainingText = text.Substring(lastBoldIndex);
                            result.Segments.AddRange(Parse(remainingText).Segments);
                        }
                        
                        // Return early since we handled bold parsing
                        return result;
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    // If bold parsing fails, continue with regular parsing
                }
            }

            try
            {
                var segments = new List<TextSegment>();

                // Find all matches for each type
                var matches = new List<(Match Match, TextSegmentType Type)>();
                
                // Email addresses
                matches.AddRange(FindMatches(text, EmailRegex, TextSegmentType.Email));
                
                // URLs with protocol
                matches.AddRange(FindMatches(text, UrlRegex, TextSegmentType.Link));
                
                // URLs without protocol (www.)
                matches.AddRange(FindMatches(text, WwwRegex, TextSegmentType.Link));
                
                // Phone numbers
                matches.AddRange(FindMatches(text, PhoneRegex, TextSegmentType.Phone));
                
                // Sort matches by position and remove overlapping ones
                matches = matches.OrderBy(m => m.Match.Index).ToList();
                matches = RemoveOverlappingMatches(matches);
                
                if (matches.Count == 0)
                {
                    // No special formatting found, return plain text
                    segments.Add(new TextSegment(TextSegmentType.Plain, text, null, 0, text.Length));
                }
                else
                {
                    // Build segments
                    int currentIndex = 0;
                    
                    foreach (var (match, type) in matches)
                    {
                        // Add plain text before this match
                        if (match.Index > currentIndex)
                        {
                            var plainText = text.Substring(currentIndex, match.Index - currentIndex);
                            segments.Add(new TextSegment(TextSegmentType.Plain, plainText, null, currentIndex, match.Index));
                        }
                        
                        // Add the matched segment with proper URL construction
                        string normalizedUrl;
                        switch (type)
                        {
                            case TextSegmentType.Email:
                                normalizedUrl = match.Value; // Email addresses stay as-is
                                break;
                            case TextSegmentType.Link:
                                normalizedUrl = NormalizeUrl(match.Value); // URLs get protocol normalization
                                break;
                            case TextSegmentType.Phone:
                                normalizedUrl = match.Value; // Phone numbers stay as-is for tel: links
                                break;
                            default:
                                normalizedUrl = match.Value;
                                break;
                        }
                        segments.Add(new TextSegment(type, match.Value, normalizedUrl, match.Index, match.Index + match.Length));
                        
                        currentIndex = match.Index + match.Length;
                    }
                    
                    // Add remaining plain text
                    if (currentIndex < text.Length)
                    {
                        var remainingText = text.Substring(currentIndex);
                        segments.Add(new TextSegment(TextSegmentType.Plain, remainingText, null, currentIndex, text.Length));
                    }
                }

                result.Segments = segments;
                
                FileLogger.Instance.LogInfo("TextParsingService", $"Parsed text: {segments.Count} segments, {result.LinksCount} links, {result.EmailsCount} emails, {result.PhonesCount} phones");
            }
            catch (RegexMatchTimeoutException ex)
            {
                FileLogger.Instance.LogError("TextParsingService", $"Regex timeout during text parsing: {ex.Message}");
                // Fallback to plain text if parsing times out
                result.Segments = new List<TextSegment> 
                { 
                    new TextSegment(TextSegmentType.Plain, text, null, 0, text.Length) 
                };
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("TextParsingService", $"Error parsing text: {ex.Message}");
                // Fallback to plain text if parsing fails
                result.Segments = new List<TextSegment> 
                { 
                    new TextSegment(TextSegmentType.Plain, text, null, 0, text.Length) 
                };
            }
            
            return result;
        }

        /// <summary>
        /// Finds all matches of a regex pattern in the given text
        /// </summary>
        private List<(Match Match, TextSegmentType Type)> FindMatches(string text, Regex regex, TextSegmentType type)
        {
            var matches = new List<(Match Match, TextSegmentType Type)>();
            
            try
            {
                var regexMatches = regex.Matches(text);
                foreach (Match match in regexMatches)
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

        /// <summary>
        /// Removes overlapping matches, keeping the first one found
        /// </summary>
        private List<(Match Match, TextSegmentType Type)> RemoveOverlappingMatches(List<(Match Match, TextSegmentType Type)> matches)
        {
            var result = new List<(Match Match, TextSegmentType Type)>();
            var usedRanges = new List<(int Start, int End)>();
            
            foreach (var match in matches)
            {
                var start = match.Match.Index;
                var end = match.Match.Index + match.Match.Length;
                
                // Check if this match overlaps with any previously accepted match
                bool overlaps = usedRanges.Any(range => 
                    (start < range.End && end > range.Start));
                
                if (!overlaps)
                {
                    result.Add(match);
                    usedRanges.Add((start, end));
                }
            }
            
            return result;
        }

        /// <summary>
        /// Normalizes URL by adding protocol if missing
        /// </summary>
        private string NormalizeUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
                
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
        /// Validates if a string is a valid email address
        /// </summary>
        /// <param name="email">Email to validate</param>
        /// <returns>True if valid email</returns>
        public bool IsValidEmail(string email)
        {
            try
            {
                return EmailRegex.IsMatch(email);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Validates if a string is a valid URL
        /// </summary>
        /// <param name="url">URL to validate</param>
        /// <returns>True if valid URL</returns>
        public bool IsValidUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                    return false;
                    
                return Uri.TryCreate(url, UriKind.Absolute, out Uri? result) && 
                       (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps);
            }
            catch
            {
                return false;
            }
        }
    }
}
