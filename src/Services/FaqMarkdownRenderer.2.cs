/*
 * Turns a small markdown subset into inlines on an Avalonia TextBlock. Render clears the block and
 * splits the text into lines joined by LineBreak, and RenderLine separates **bold** spans from
 * plain ones. Plain spans are then scanned with LinkRx, so URLs, t.me handles and email-like
 * addresses become small clickable TextBlocks embedded through InlineUIContainer. A click passes
 * the matched text to the optional callback.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using TalriRia.Converters;

namespace TalriRia.Services;

public static class FaqMarkdownRenderer
{
    /// <summary>
    /// Three alternatives: http/https URLs running up to whitespace, an angle bracket or a quote;
    /// t.me handles; and email-like addresses whose last part has at least two letters. Punctuation
    /// right after a URL, such as a trailing period, becomes part of the match.
    /// </summary>
    private static readonly Regex LinkRx = new(
        @"(https?://[^\s<>""]+|t\.me/[A-Za-z0-9_]+|[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,})",
        RegexOptions.Compiled);

    public static void Render(
        TextBlock target, string? markdown,
        IBrush textBrush, IBrush linkBrush,
        Action<string>? onLinkClicked = null)
    {
        if (target == null) return;
        // Clearing happens before the empty check, so null or empty markdown leaves the block
        // empty instead of keeping earlier content.
        target.Inlines?.Clear();
        if (string.IsNullOrEmpty(markdown)) return;

        // CRLF is normalized first so no carriage returns remain in runs; a trailing newline
        // yields a final empty line and therefore a trailing LineBreak.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            RenderLine(target, lines[i], textBrush, linkBrush, onLinkClicked);
            if (i < lines.Length - 1)
                target.Inlines?.Add(new LineBreak());
        }
    }

    private static void RenderLine(TextBlock target, string line, IBrush textBrush, IBrush linkBrush, Action<string>? onLinkClicked)
    {
        foreach (var (segment, bold) in SplitBold(line))
        {
            if (bold)
            {
                var run = new Run(segment)
                {
                    Foreground = textBrush,
                    FontWeight = FontWeight.Bold
                };
                target.Inlines?.Add(run);
                continue;
            }
            RenderPlainWithLinks(target, segment, textBrush, linkBrush, onLinkClicked);
        }
    }

    /// <summary>
    /// Yields plain and bold segments in order, and a marker without a closing partner stays
    /// literal in the plain tail. Example: "a **b** c **d" gives ("a ", false), ("b", true), (" c
    /// **d", false).
    /// </summary>
    private static IEnumerable<(string text, bool bold)> SplitBold(string line)
    {
        int pos = 0;
        while (pos < line.Length)
        {
            int open = line.IndexOf("**", pos, StringComparison.Ordinal);
            if (open < 0) { yield return (line.Substring(pos), false); yield break; }
            int close = line.IndexOf("**", open + 2, StringComparison.Ordinal);
            if (close < 0) { yield return (line.Substring(pos), false); yield break; }
            if (open > pos) yield return (line.Substring(pos, open - pos), false);
            var content = line.Substring(open + 2, close - (open + 2));
            // Adjacent markers such as "****" yield an empty bold segment, which still adds an
            // empty bold Run.
            yield return (content, true);
            pos = close + 2;
        }
    }

    private static void RenderPlainWithLinks(TextBlock target, string text, IBrush textBrush, IBrush linkBrush, Action<string>? onLinkClicked)
    {
        if (string.IsNullOrEmpty(text)) return;

        int last = 0;
        foreach (Match m in LinkRx.Matches(text))
        {
            if (m.Index > last)
            {
                var plain = new Run(text.Substring(last, m.Index - last)) { Foreground = textBrush };
                target.Inlines?.Add(plain);
            }
            var url = m.Value;
            // The link uses the host block's font size so its text matches the surrounding runs.
            target.Inlines?.Add(BuildLinkInline(url, linkBrush, onLinkClicked, target.FontSize));
            last = m.Index + m.Length;
        }
        if (last < text.Length)
        {
            var plain = new Run(text.Substring(last)) { Foreground = textBrush };
            target.Inlines?.Add(plain);
        }
    }

    private static Inline BuildLinkInline(string url, IBrush linkBrush, Action<string>? onLinkClicked, double fontSize)
    {
        var tb = new TextBlock
        {
            Text = url,
            Foreground = linkBrush,
            FontFamily = AppleSfIcons.AppFont,
            FontSize = fontSize,
            Margin = new Avalonia.Thickness(0, 0, 0, -2),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The callback receives the matched text unchanged, so a t.me handle or email arrives
        // without any scheme added.
        tb.PointerPressed += (_, _) => onLinkClicked?.Invoke(url);
        // The TextBottom baseline and the -2 bottom margin on the inner block place the embedded
        // link on the line of the surrounding text.
        return new InlineUIContainer { Child = tb, BaselineAlignment = BaselineAlignment.TextBottom };
    }
}
