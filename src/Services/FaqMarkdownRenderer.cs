/*
 * Turns a backend FAQ answer into Avalonia inlines on a given TextBlock. Render normalizes line
 * endings, splits on '\n' and puts a LineBreak between lines. RenderLine uses SplitBold to cut
 * each line into bold and plain chunks, and plain chunks go through RenderPlainWithLinks. That
 * method emits coloured Runs for text and, through BuildLinkInline, an underlined clickable
 * TextBlock for each regex match. Every run gets its brush set explicitly, and a click passes the
 * matched text, unchanged, to onLinkClicked.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Collections;

namespace TalriRia.Services;

/// <summary>
/// Rendre minimal de "markdown" для FAQ-ответов бэкенда. У нас поддерживается:
///   - параграфы, разделённые пустой строкой;
///   - перенос строки внутри параграфа (→ &lt;br/&gt;);
///   - жирный `**Текст**` (ровно парой, без вложенности и переходов через \n).
/// Гиперссылки рутся в отдельную фабрику — её мы применяем непосредственно
/// к Inline-коллекции TextBlock'а извне.
///
/// Мы НЕ используем Avalonia.Controls.Markdown.TextMd, потому что его
/// дефолтные стили подгоняют цвета под ресурсы «активной темы» и на новых
/// версиях тянут жирный цвет в неожиданный оттенок. Своя нормализация +
/// явный foreground на каждом ран'е дают полный контроль над палитрой.
/// </summary>
public static partial class FaqMarkdownRenderer
{
    /// <summary>
    /// One generated regex instance is built once and shared by every call, so rendering keeps no
    /// per-call state besides the target's Inlines.
    /// </summary>
    private static readonly Regex LinkRx = LinkRxGen();

    /// <summary>Регулярка ссылок. Захватывает http(s)://, t.me/name и email через @.</summary>
    [GeneratedRegex(@"(https?://[^\s<>""]+|t\.me/[A-Za-z0-9_]+|[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,})")]
    private static partial Regex LinkRxGen();

    /// <summary>
    /// Заполняет TextBlock runs из исходника. <paramref name="target"/> должен
    /// уже иметь TextWrapping и FontFamily, мы только пишем внутрь Inlines.
    /// </summary>
    public static void Render(
        TextBlock target,
        string markdown,
        IBrush textBrush,
        IBrush linkBrush,
        Action<string>? onLinkClicked = null)
    {
        if (target is null) return;
        // Clearing first means rendering into the same TextBlock again replaces its content, and a
        // null or empty answer leaves it blank instead of keeping the old text.
        target.Inlines?.Clear();
        if (string.IsNullOrEmpty(markdown)) return;

        // Каждый "\n" → перенос строки в TextBlock.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        // For example, "a\n\nb" splits into "a", "" and "b": the empty middle line adds no runs,
        // but two LineBreaks are added, which shows a blank line between the paragraphs.
        for (int i = 0; i < lines.Length; i++)
        {
            RenderLine(target, lines[i], textBrush, linkBrush, onLinkClicked);
            if (i < lines.Length - 1)
                target.Inlines?.Add(new LineBreak());
        }
    }

    private static void RenderLine(
        TextBlock target,
        string line,
        IBrush textBrush,
        IBrush linkBrush,
        Action<string>? onLinkClicked)
    {
        // 1) Парсим жирный: `**...**` — пересекать границы строки не может,
        //    иначе в середине получится мусор из незакрытых маркеров.
        foreach (var (chunk, isBold) in SplitBold(line))
        {
            // A bold chunk becomes a single Run, so a link written inside the markers is not
            // detected and shows as plain bold text.
            if (isBold)
            {
                var run = new Run(chunk) { Foreground = textBrush, FontWeight = FontWeight.Bold };
                target.Inlines?.Add(run);
                continue;
            }
            // 2) Гиперссылки внутри обычного отрезка.
            RenderPlainWithLinks(target, chunk, textBrush, linkBrush, onLinkClicked);
        }
    }

    /// <summary>Разбивает строку на отрезки: жирные `**X**` — flag=true, остальное — false.</summary>
    private static IEnumerable<(string Chunk, bool IsBold)> SplitBold(string line)
    {
        int i = 0;
        while (i < line.Length)
        {
            // Traced on "x **y** z": open=2 and close=5, which yields ("x ", false) and ("y",
            // true) and sets i=7; then no further marker is found and (" z", false) closes the
            // line.
            int open = line.IndexOf("**", i, StringComparison.Ordinal);
            if (open < 0)
            {
                yield return (line[i..], false);
                yield break;
            }
            int close = line.IndexOf("**", open + 2, StringComparison.Ordinal);
            // An unpaired marker is not stripped: "a **b" comes back as the single plain chunk "a
            // **b", marker included.
            if (close < 0)
            {
                yield return (line[i..], false);
                yield break;
            }
            // Adjacent markers still pair up: "****" gives open=0 and close=2 and yields an empty
            // bold chunk, which adds an empty bold Run.
            if (open > i) yield return (line[i..open], false);
            int innerStart = open + 2;
            yield return (line[innerStart..close], true);
            i = close + 2;
        }
    }

    /// <summary>
    /// Разбирает обычный отрезок на ссылки (цвет и underline из linkBrush)
    /// и обычный текст (цвет из textBrush).
    /// </summary>
    private static void RenderPlainWithLinks(
        TextBlock target,
        string text,
        IBrush textBrush,
        IBrush linkBrush,
        Action<string>? onLinkClicked)
    {
        // Empty chunks occur between back-to-back bold parts and are skipped here, so no empty
        // Runs are added for them.
        if (string.IsNullOrEmpty(text)) return;
        int lastEnd = 0;
        foreach (Match m in LinkRx.Matches(text))
        {
            if (m.Index > lastEnd)
            {
                var plain = new Run(text[lastEnd..m.Index])
                {
                    Foreground = textBrush,
                };
                target.Inlines?.Add(plain);
            }
            var url = m.Value;
            // Ссылку оборачиваем в TextBlock и кладём как InlineUIContainer;
            // цвет и underline задаём прямо на нём.
            target.Inlines?.Add(BuildLinkInline(url, linkBrush, onLinkClicked, target.FontSize));
            // lastEnd moves past each match, so the next plain run starts right after the link,
            // and whatever follows the last match is emitted as the tail below.
            lastEnd = m.Index + m.Length;
        }
        if (lastEnd < text.Length)
        {
            var tail = new Run(text[lastEnd..]) { Foreground = textBrush };
            target.Inlines?.Add(tail);
        }
    }

    private static Inline BuildLinkInline(
        string url,
        IBrush linkBrush,
        Action<string>? onLinkClicked,
        double fontSize)
    {
        // The link's font size is copied from the target, so the link matches the surrounding
        // text.
        var tb = new TextBlock
        {
            Text = url,
            Foreground = linkBrush,
            FontFamily = TalriRia.Converters.AppleSfIcons.AppFont,
            FontSize = fontSize,
            TextDecorations = TextDecorations.Underline,
            // Чтобы linebreaks внутри линии выросли по высоте вместе с
            // окружающим TextBlock'ом.
            Margin = new Avalonia.Thickness(0, 0, 0, -2),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The closure captures the raw match, so the callback may receive "t.me/name" without a
        // scheme or a bare email address and has to handle those forms. With a null callback, a
        // click does nothing.
        tb.PointerPressed += (_, _) => onLinkClicked?.Invoke(url);
        return new InlineUIContainer
        {
            Child = tb,
            BaselineAlignment = BaselineAlignment.Center,
        };
    }
}
