// Stand-in for QuestPDF (see Infrastructure.cs): text, laid out in lines that wrap at the width
// of the box, in the fonts that fontconfig has.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF;

internal sealed class Span
{
    public Func<string> Text = () => "";
    public TextStyle Style = TextStyle.Default;
}

internal sealed class TextBlock : Element
{
    public List<Span> Spans = new();
    public TextStyle Style = TextStyle.Default;

    private sealed record Piece(string Text, SKFont Font, SKColor Color, float Spacing, float Width);

    private sealed class TextLine
    {
        public List<Piece> Pieces = new();
        public float Width => Pieces.Sum(p => p.Width);
        public float Ascent => Pieces.Select(p => -p.Font.Metrics.Ascent).DefaultIfEmpty(0).Max();
        public float Height => Pieces.Select(p => p.Font.Spacing).DefaultIfEmpty(0).Max();
    }

    private static readonly Dictionary<(string, int, bool, float), SKFont> Fonts = new();
    private static HashSet<string>? _families;

    private static SKFont FontOf(TextStyle style)
    {
        var size = style.Size ?? 12;
        var weight = style.Weight ?? 400;
        var italic = style.Italic ?? false;
        lock (Fonts)
        {
            _families ??= SKFontManager.Default.FontFamilies.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The first family that the machine has, else its default.
            var family = (style.Families ?? []).FirstOrDefault(_families.Contains) ?? "";
            if (Fonts.TryGetValue((family, weight, italic, size), out var font)) return font;
            var typeface = SKTypeface.FromFamilyName(family.Length == 0 ? null : family, weight,
                (int)SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;
            return Fonts[(family, weight, italic, size)] = new SKFont(typeface, size) { Subpixel = true };
        }
    }

    private static float WidthOf(string text, SKFont font, float spacing)
        => font.MeasureText(text) + spacing * text.Length;

    private List<TextLine> Layout(float width)
    {
        var lines = new List<TextLine> { new() };
        var outer = Style.Over(PageContext.Style ?? TextStyle.Default);
        foreach (var span in Spans)
        {
            var style = span.Style.Over(outer);
            var font = FontOf(style);
            var spacing = (style.LetterSpacing ?? 0) * font.Size;
            var color = PageContext.Color(style.Color ?? "#000000");
            var paragraphs = span.Text().Replace("\r", "").Split('\n');
            for (var p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0) lines.Add(new TextLine());
                var line = lines[^1];
                // Words keep their trailing space; a word that does not fit opens a new line.
                foreach (var word in System.Text.RegularExpressions.Regex.Matches(paragraphs[p], @"\S*\s*").Select(m => m.Value).Where(w => w.Length > 0))
                {
                    var w = WidthOf(word.TrimEnd(), font, spacing);
                    if (line.Pieces.Count > 0 && line.Width + w > width + 0.01f)
                    {
                        line = new TextLine();
                        lines.Add(line);
                    }
                    line.Pieces.Add(new Piece(word, font, color, spacing, WidthOf(word, font, spacing)));
                }
                // An empty line still takes the height of its font.
                if (line.Pieces.Count == 0) line.Pieces.Add(new Piece("", font, color, spacing, 0));
            }
        }
        return lines;
    }

    private static float VisibleWidth(TextLine line)
    {
        if (line.Pieces.Count == 0) return 0;
        var last = line.Pieces[^1];
        return line.Width - last.Width + WidthOf(last.Text.TrimEnd(), last.Font, last.Spacing);
    }

    public override SKSize Measure(float width, float height)
    {
        var lines = Layout(width);
        return new SKSize(lines.Max(VisibleWidth), lines.Sum(l => l.Height));
    }

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        var y = box.Top;
        foreach (var line in Layout(box.Width))
        {
            // Every line starts at the left edge of the box in this stub, unlike QuestPDF, whose
            // text can also be centred, right-aligned or justified.
            var x = box.Left;
            var baseline = y + line.Ascent;
            foreach (var piece in line.Pieces)
            {
                using var paint = new SKPaint { Color = piece.Color, IsAntialias = true };
                if (piece.Spacing == 0)
                    canvas.DrawText(piece.Text, x, baseline, SKTextAlign.Left, piece.Font, paint);
                else
                {
                    var cx = x;
                    foreach (var ch in piece.Text.EnumerateRunes())
                    {
                        var s = ch.ToString();
                        canvas.DrawText(s, cx, baseline, SKTextAlign.Left, piece.Font, paint);
                        cx += piece.Font.MeasureText(s) + piece.Spacing;
                    }
                }
                x += piece.Width;
            }
            y += line.Height;
        }
    }
}
