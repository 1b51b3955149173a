using TalriRia.Models;
using TalriRia.Services;

namespace TalriRia.Tests;

public class TextParsingServiceTests
{
    private readonly TextParsingService _parser = new();

    [Fact]
    public void EmptyTextGivesNoSegments() => Assert.Empty(_parser.Parse("").Segments);

    [Fact]
    public void TextWithoutMatchesIsOnePlainSegment()
    {
        var s = Assert.Single(_parser.Parse("just words").Segments);
        Assert.Equal((TextSegmentType.Plain, "just words", 0, 10), (s.Type, s.Text, s.StartIndex, s.EndIndex));
    }

    [Theory]
    [InlineData("mail a.b@example.org now", TextSegmentType.Email, "a.b@example.org", "a.b@example.org")]
    [InlineData("see https://example.org/x.", TextSegmentType.Link, "https://example.org/x", "https://example.org/x")]
    [InlineData("see www.example.org/x now", TextSegmentType.Link, "www.example.org/x", "https://www.example.org/x")]
    [InlineData("call +78005553535 now", TextSegmentType.Phone, "+78005553535", "+78005553535")]
    public void MatchBecomesTypedSegmentBetweenPlainOnes(string text, TextSegmentType type, string shown, string url)
    {
        var segments = _parser.Parse(text).Segments;
        var hit = Assert.Single(segments, s => s.Type != TextSegmentType.Plain);
        Assert.Equal((type, shown, url), (hit.Type, hit.Text, hit.Url));
        Assert.Equal(text.IndexOf(shown), hit.StartIndex);
        Assert.Equal(hit.StartIndex + shown.Length, hit.EndIndex);
        Assert.Equal(text, string.Concat(segments.Select(s => s.Text)));
    }

    [Fact]
    public void EarliestMatchWinsOverlaps()
    {
        var s = Assert.Single(_parser.Parse("https://example.org/12345").Segments);
        Assert.Equal(TextSegmentType.Link, s.Type);
    }

    [Fact]
    public void BoldSpansLoseTheirMarkersAndKeepLinks()
    {
        var segments = _parser.Parse("a **b https://example.org** c").Segments;
        Assert.Equal(new[] { ("a ", false, TextSegmentType.Plain), ("b ", true, TextSegmentType.Plain),
                ("https://example.org", true, TextSegmentType.Link), (" c", false, TextSegmentType.Plain) },
            segments.Select(s => (s.Text, s.IsBold, s.Type)));
    }
}
