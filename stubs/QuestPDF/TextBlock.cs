/*
 * Stand-in for QuestPDF's text element: spans of text with their own styles, wrapped into lines
 * at spaces (a word wider than the line is broken between characters), measured with PDFsharp's
 * XGraphics.MeasureString and drawn on a common baseline per line. Spans holding Arabic or Hebrew
 * letters are set in DejaVu Sans, which has those glyphs; RightToLeft shapes and orders them.
 */
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>
/// Lays out styled spans for the PDF renderer. Measure and Draw both call Layout, whose lines are
/// kept in _cache and reused while the width and the page style stay the same. Layout lays each
/// span's style over the block's style and the page's, splits the text into words, spaces and line
/// breaks, and fills lines up to the width. It drops spaces at line ends and puts right-to-left
/// runs in visual order. Draw then sets each piece on its line's baseline and moves down by the
/// line's height, taken from its tallest font.
/// </summary>
internal sealed class TextSpan
{
    public required string Text { get; init; }
    public TextStyle Style { get; set; } = TextStyle.Default;
}

internal sealed class TextBlock : Element
{
    public const string RightToLeftFamily = "DejaVu Sans";

    private readonly record struct Piece(string Text, XFont Font, XColor Color, double Width);

    private sealed record Line(List<Piece> Pieces, double Width, double Ascent, double Height);

    private (double Width, TextStyle Style, List<Line> Lines)? _cache;

    public List<TextSpan> Spans { get; } = new();
    public TextStyle Style { get; set; } = TextStyle.Default;

    public override SpacePlan Measure(LayoutContext context, XSize available)
    {
        var lines = Layout(context, available.Width);
        var height = lines.Sum(line => line.Height);
        return height > available.Height + Epsilon
            ? SpacePlan.Wrap
            : new SpacePlan(Fit.Full, lines.Count == 0 ? 0 : lines.Max(line => line.Width), height);
    }

    public override void Draw(LayoutContext context, XRect area)
    {
        var y = area.Y;
        foreach (var line in Layout(context, area.Width))
        {
            var x = area.X;
            foreach (var piece in line.Pieces)
            {
                context.Graphics.DrawString(piece.Text, piece.Font, new XSolidBrush(piece.Color), x, y + line.Ascent, XStringFormats.BaseLineLeft);
                x += piece.Width;
            }

            y += line.Height;
        }
    }

    private List<Line> Layout(LayoutContext context, double maxWidth)
    {
        if (_cache is { } cache && cache.Width == maxWidth && cache.Style == context.PageStyle)
            return cache.Lines;

        var lines = new List<Line>();
        var current = new List<Piece>();
        double width = 0;
        XFont? lastFont = null;

        void EndLine()
        {
            while (current.Count > 0 && string.IsNullOrWhiteSpace(current[^1].Text))
            {
                width -= current[^1].Width;
                current.RemoveAt(current.Count - 1);
            }

            var fonts = current.Select(piece => piece.Font).DefaultIfEmpty(lastFont!).ToList();
            ToVisualOrder(current);
            lines.Add(new Line(current, width, fonts.Max(Ascent), fonts.Max(LineHeight)));
            current = new List<Piece>();
            width = 0;
        }

        foreach (var span in Spans)
        {
            var style = span.Style.Over(Style).Over(context.PageStyle);
            var rightToLeft = span.Text.Any(RightToLeft.IsRightToLeft);
            var family = rightToLeft ? RightToLeftFamily : style.Family ?? "Arial";
            var font = context.Font(family, style.Size ?? 12, style.IsBold ?? false);
            var color = StyledBox.ToXColor(style.Color ?? "#000000");
            lastFont = font;

            foreach (var token in Tokens(rightToLeft ? RightToLeft.Shape(span.Text) : span.Text))
            {
                if (token == "\n")
                {
                    EndLine();
                    continue;
                }

                var tokenWidth = context.Graphics.MeasureString(token, font).Width;
                if (token.Trim().Length == 0)
                {
                    if (current.Count > 0)
                    {
                        current.Add(new Piece(token, font, color, tokenWidth));
                        width += tokenWidth;
                    }

                    continue;
                }

                if (width + tokenWidth > maxWidth + Epsilon && current.Count > 0)
                    EndLine();

                // A word wider than a whole line is split between characters.
                var rest = token;
                while (width + context.Graphics.MeasureString(rest, font).Width > maxWidth + Epsilon && rest.Length > 1)
                {
                    var take = 1;
                    while (take < rest.Length && width + context.Graphics.MeasureString(rest[..(take + 1)], font).Width <= maxWidth + Epsilon)
                        take++;
                    current.Add(new Piece(rest[..take], font, color, context.Graphics.MeasureString(rest[..take], font).Width));
                    width += current[^1].Width;
                    EndLine();
                    rest = rest[take..];
                }

                var restWidth = context.Graphics.MeasureString(rest, font).Width;
                current.Add(new Piece(rest, font, color, restWidth));
                width += restWidth;
            }
        }

        if (current.Count > 0 || lines.Count == 0 && lastFont is not null)
            EndLine();

        _cache = (maxWidth, context.PageStyle, lines);
        return lines;
    }

    /// <summary>
    /// Turns round each run of right-to-left words in a line, with the spaces between them, and the
    /// letters of each such word.
    /// </summary>
    private static void ToVisualOrder(List<Piece> line)
    {
        for (var start = 0; start < line.Count; start++)
        {
            if (!line[start].Text.Any(RightToLeft.IsRightToLeft))
                continue;
            var end = start;
            for (var i = start + 1; i < line.Count && (line[i].Text.Any(RightToLeft.IsRightToLeft) || line[i].Text.Trim().Length == 0); i++)
            {
                if (line[i].Text.Trim().Length > 0)
                    end = i;
            }

            line.Reverse(start, end - start + 1);
            for (var i = start; i <= end; i++)
                line[i] = line[i] with { Text = RightToLeft.Reverse(line[i].Text) };
            start = end;
        }
    }

    /// <summary>
    /// Words, runs of spaces and line breaks, in order.
    /// </summary>
    private static IEnumerable<string> Tokens(string text)
    {
        var start = 0;
        for (var index = 1; index <= text.Length; index++)
        {
            if (index == text.Length || text[index] == '\n' || text[index - 1] == '\n' || char.IsWhiteSpace(text[index]) != char.IsWhiteSpace(text[index - 1]))
            {
                yield return text[start..index];
                start = index;
            }
        }
    }

    private static double Ascent(XFont font) => font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm;

    private static double LineHeight(XFont font) => font.Size * (font.Metrics.Ascent + font.Metrics.Descent) / font.Metrics.UnitsPerEm;
}
