// Stand-in for QuestPDF (see Infrastructure.cs): the layout elements. Each one measures itself in
// the space it is offered, draws itself into the box it is given, and the ones that can run over
// several pages (columns, tables and the plain wrappers around them) split into what fits and
// the rest.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
    public static bool CheckIfAllTextGlyphsAreAvailable { get; set; } = true;
}

/// <summary>What the elements being laid out or drawn need to know of their page.</summary>
internal static class PageContext
{
    [ThreadStatic] public static TextStyle? Style;
    [ThreadStatic] public static int Number;
    [ThreadStatic] public static int Total;

    /// <summary>
    /// A colour string that does not parse gives black in this stub, whereas QuestPDF rejects an
    /// invalid colour string with an ArgumentException.
    /// </summary>
    public static SKColor Color(string? hex) => SKColor.TryParse(hex ?? "", out var c) ? c : SKColors.Black;
}

internal abstract class Element
{
    public abstract SKSize Measure(float width, float height);
    public abstract void Draw(SKCanvas canvas, SKRect box);

    /// <summary>What fits in <paramref name="height"/> and what goes on; an element that cannot
    /// be cut goes whole, or not at all (head null).</summary>
    public virtual (Element? Head, Element? Remainder) Split(float width, float height)
        => Measure(width, float.PositiveInfinity).Height <= height + 0.01f ? (this, null) : (null, this);
}

/// <summary>A slot holding one child; subclasses change the space or draw around it.</summary>
internal class Slot : Element, IContainer
{
    public Element? Child;

    public T Set<T>(T child) where T : Element
    {
        Child = child;
        return child;
    }

    protected virtual bool Splits => true;
    protected virtual SKRect Inner(SKRect box) => box;

    protected virtual SKSize Outer(SKSize inner) => inner;

    public override SKSize Measure(float width, float height)
    {
        var space = Inner(new SKRect(0, 0, width, height));
        return Outer(Child?.Measure(Math.Max(0, space.Width), Math.Max(0, space.Height)) ?? SKSize.Empty);
    }

    public override void Draw(SKCanvas canvas, SKRect box) => Child?.Draw(canvas, Inner(box));

    public override (Element? Head, Element? Remainder) Split(float width, float height)
    {
        if (!Splits || Child is null) return base.Split(width, height);
        if (base.Split(width, height).Head is not null) return (this, null);
        var space = Inner(new SKRect(0, 0, width, height));
        var (head, rest) = Child.Split(Math.Max(0, space.Width), Math.Max(0, space.Height));
        return (head is null ? null : With(head), rest is null ? null : With(rest));
    }

    private Slot With(Element child)
    {
        var copy = (Slot)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class Padding : Slot
{
    public float Left, Top, Right, Bottom;
    protected override SKRect Inner(SKRect b) => new(b.Left + Left, b.Top + Top, b.Right - Right, b.Bottom - Bottom);
    protected override SKSize Outer(SKSize s) => new(s.Width + Left + Right, s.Height + Top + Bottom);
}

/// <summary>Fixed or bounded width and height.</summary>
internal sealed class Constrained : Slot
{
    public float? Width, Height, MaxWidth, MaxHeight;
    protected override bool Splits => Height is null && MaxHeight is null;

    protected override SKRect Inner(SKRect b)
    {
        var w = Math.Min(Width ?? b.Width, MaxWidth ?? float.PositiveInfinity);
        var h = Math.Min(Height ?? b.Height, MaxHeight ?? float.PositiveInfinity);
        return new SKRect(b.Left, b.Top, b.Left + w, b.Top + h);
    }

    protected override SKSize Outer(SKSize s) => new(Width ?? Math.Min(s.Width, MaxWidth ?? float.PositiveInfinity),
        Height ?? Math.Min(s.Height, MaxHeight ?? float.PositiveInfinity));
}

/// <summary>Places its child, at its own size, at one side or the middle of the box.</summary>
internal sealed class Align : Slot
{
    public float? X, Y; // 0 start, 0.5 middle, 1 end
    protected override bool Splits => Y is null;

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        if (Child is null) return;
        var s = Child.Measure(box.Width, box.Height);
        var w = X is null ? box.Width : Math.Min(s.Width, box.Width);
        var h = Y is null ? box.Height : Math.Min(s.Height, box.Height);
        var left = box.Left + (box.Width - w) * (X ?? 0);
        var top = box.Top + (box.Height - h) * (Y ?? 0);
        Child.Draw(canvas, new SKRect(left, top, left + w, top + h));
    }
}

internal sealed class Background : Slot
{
    public string Color = "#FFFFFF";

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        using var paint = new SKPaint { Color = PageContext.Color(Color), IsAntialias = true };
        canvas.DrawRect(box, paint);
        base.Draw(canvas, box);
    }
}

internal sealed class Border : Slot
{
    public float Left, Top, Right, Bottom;
    public string Color = "#000000";

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        base.Draw(canvas, box);
        using var paint = new SKPaint { Color = PageContext.Color(Color), IsAntialias = true };
        // Each side is drawn centred on the edge of the box.
        if (Top > 0) canvas.DrawRect(box.Left - Left / 2, box.Top - Top / 2, box.Width + (Left + Right) / 2, Top, paint);
        if (Bottom > 0) canvas.DrawRect(box.Left - Left / 2, box.Bottom - Bottom / 2, box.Width + (Left + Right) / 2, Bottom, paint);
        if (Left > 0) canvas.DrawRect(box.Left - Left / 2, box.Top - Top / 2, Left, box.Height + (Top + Bottom) / 2, paint);
        if (Right > 0) canvas.DrawRect(box.Right - Right / 2, box.Top - Top / 2, Right, box.Height + (Top + Bottom) / 2, paint);
    }
}

/// <summary>Rotates its child, at its own size, about the centre of the box.</summary>
internal sealed class Rotate : Slot
{
    public float Degrees;
    protected override bool Splits => false;

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        if (Child is null) return;
        var s = Child.Measure(box.Width, box.Height);
        canvas.Save();
        canvas.Translate(box.MidX, box.MidY);
        canvas.RotateDegrees(Degrees);
        Child.Draw(canvas, new SKRect(-s.Width / 2, -s.Height / 2, s.Width / 2, s.Height / 2));
        canvas.Restore();
    }
}

/// <summary>Keeps its content whole on one page.</summary>
internal sealed class ShowEntire : Slot
{
    protected override bool Splits => false;
}

internal sealed class Line : Element
{
    public float Thickness;
    public string Color = "#000000";

    public override SKSize Measure(float width, float height) => new(width, Thickness);

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        using var paint = new SKPaint { Color = PageContext.Color(Color), IsAntialias = true };
        canvas.DrawRect(box.Left, box.Top, box.Width, Thickness, paint);
    }
}

internal sealed class Column : Element
{
    public float Spacing;
    public List<Element> Items = new();

    public override SKSize Measure(float width, float height)
    {
        float w = 0, h = 0;
        foreach (var item in Items)
        {
            var s = item.Measure(width, float.PositiveInfinity);
            w = Math.Max(w, s.Width);
            h += s.Height;
        }
        return new SKSize(w, h + Spacing * Math.Max(0, Items.Count - 1));
    }

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        var y = box.Top;
        foreach (var item in Items)
        {
            var h = item.Measure(box.Width, float.PositiveInfinity).Height;
            item.Draw(canvas, new SKRect(box.Left, y, box.Right, y + h));
            y += h + Spacing;
        }
    }

    public override (Element? Head, Element? Remainder) Split(float width, float height)
    {
        float y = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            if (i > 0) y += Spacing;
            var h = Items[i].Measure(width, float.PositiveInfinity).Height;
            if (y + h <= height + 0.01f)
            {
                y += h;
                continue;
            }
            var (head, rest) = Items[i].Split(width, Math.Max(0, height - y));
            var first = Items.Take(i).Concat(head is null ? [] : [head]).ToList();
            var next = (rest is null ? Enumerable.Empty<Element>() : [rest]).Concat(Items.Skip(i + 1)).ToList();
            if (first.Count == 0) return (null, this);
            return (new Column { Spacing = Spacing, Items = first },
                next.Count == 0 ? null : new Column { Spacing = Spacing, Items = next });
        }
        return (this, null);
    }
}

internal sealed class Row : Element
{
    public enum Kind { Constant, Auto, Relative }
    public float Spacing;
    public List<(Kind Kind, float Size, Slot Slot)> Items = new();

    private float[] Widths(float width, float height)
    {
        var widths = new float[Items.Count];
        var left = width - Spacing * Math.Max(0, Items.Count - 1);
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Kind == Kind.Constant) left -= widths[i] = Items[i].Size;
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Kind == Kind.Auto)
                left -= widths[i] = Items[i].Slot.Measure(Math.Max(0, left), height).Width;
        var weights = Items.Where(x => x.Kind == Kind.Relative).Sum(x => x.Size);
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Kind == Kind.Relative) widths[i] = Math.Max(0, left) * Items[i].Size / weights;
        return widths;
    }

    public override SKSize Measure(float width, float height)
    {
        var widths = Widths(width, height);
        var h = Items.Select((x, i) => x.Slot.Measure(widths[i], height).Height).DefaultIfEmpty(0).Max();
        var w = Items.Any(x => x.Kind == Kind.Relative) ? width : widths.Sum() + Spacing * Math.Max(0, Items.Count - 1);
        return new SKSize(w, h);
    }

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        var widths = Widths(box.Width, box.Height);
        var x = box.Left;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Slot.Draw(canvas, new SKRect(x, box.Top, x + widths[i], box.Bottom));
            x += widths[i] + Spacing;
        }
    }
}

internal sealed class Table : Element
{
    public List<(bool Constant, float Size)> Columns = new();
    public List<Slot> HeaderCells = new();
    public List<Slot> Cells = new();

    private float[] Widths(float width)
    {
        var left = width - Columns.Where(c => c.Constant).Sum(c => c.Size);
        var weights = Columns.Where(c => !c.Constant).Sum(c => c.Size);
        return Columns.Select(c => c.Constant ? c.Size : Math.Max(0, left) * c.Size / weights).ToArray();
    }

    private List<List<Slot>> Rows(List<Slot> cells) => cells.Chunk(Math.Max(1, Columns.Count)).Select(r => r.ToList()).ToList();

    private static float Height(List<Slot> row, float[] widths)
        => row.Select((c, i) => c.Measure(widths[i], float.PositiveInfinity).Height).DefaultIfEmpty(0).Max();

    public override SKSize Measure(float width, float height)
    {
        var widths = Widths(width);
        return new SKSize(width, Rows(HeaderCells).Concat(Rows(Cells)).Sum(r => Height(r, widths)));
    }

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        var widths = Widths(box.Width);
        var y = box.Top;
        foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
        {
            var h = Height(row, widths);
            var x = box.Left;
            for (var i = 0; i < row.Count; i++)
            {
                row[i].Draw(canvas, new SKRect(x, y, x + widths[i], y + h));
                x += widths[i];
            }
            y += h;
        }
    }

    /// <summary>Whole rows go on while they fit, under the header repeated on each page.</summary>
    public override (Element? Head, Element? Remainder) Split(float width, float height)
    {
        var widths = Widths(width);
        var y = Rows(HeaderCells).Sum(r => Height(r, widths));
        var rows = Rows(Cells);
        var fit = 0;
        for (; fit < rows.Count; fit++)
        {
            var h = Height(rows[fit], widths);
            if (y + h > height + 0.01f) break;
            y += h;
        }
        if (fit == rows.Count) return (this, null);
        if (fit == 0) return (null, this);
        return (new Table { Columns = Columns, HeaderCells = HeaderCells, Cells = rows.Take(fit).SelectMany(r => r).ToList() },
            new Table { Columns = Columns, HeaderCells = HeaderCells, Cells = rows.Skip(fit).SelectMany(r => r).ToList() });
    }
}

/// <summary>A PNG or JPEG scaled into its box, keeping its aspect.</summary>
internal sealed class Picture : Element
{
    public SKImage? Image;

    public override SKSize Measure(float width, float height)
    {
        if (Image is null) return SKSize.Empty;
        var scale = Math.Min(width / Image.Width, height / Image.Height);
        return new SKSize(Image.Width * scale, Image.Height * scale);
    }

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        if (Image is null) return;
        var s = Measure(box.Width, box.Height);
        var target = SKRect.Create(box.Left + (box.Width - s.Width) / 2, box.Top + (box.Height - s.Height) / 2, s.Width, s.Height);
        canvas.DrawImage(Image, target, new SKSamplingOptions(SKFilterMode.Linear));
    }
}

/// <summary>An SVG scaled into its box; the callback form gets the box's size.</summary>
internal sealed class SvgImage : Element
{
    public Func<Size, string> Source = _ => "";
    public bool FillsBox;

    private string? _text;
    private Svg.Skia.SKSvg? _svg;

    /// <summary>The element is measured several times before it is drawn: the same text is parsed once.</summary>
    private SKPicture? Load(string text)
    {
        if (_svg is null || text != _text)
        {
            _svg?.Dispose();
            _svg = new Svg.Skia.SKSvg();
            _svg.FromSvg(text);
            _text = text;
        }
        return _svg.Picture;
    }

    public override SKSize Measure(float width, float height)
    {
        if (FillsBox) return new SKSize(width, float.IsInfinity(height) ? width : height);
        var picture = Load(Source(new Size(width, height)));
        if (picture is null || picture.CullRect.Width <= 0) return SKSize.Empty;
        var r = picture.CullRect;
        var scale = Math.Min(width / r.Width, height / r.Height);
        return new SKSize(r.Width * scale, r.Height * scale);
    }

    public override void Draw(SKCanvas canvas, SKRect box)
    {
        var picture = Load(Source(new Size(box.Width, box.Height)));
        if (picture is null || picture.CullRect.Width <= 0 || picture.CullRect.Height <= 0) return;
        var r = picture.CullRect;
        var scale = Math.Min(box.Width / r.Width, box.Height / r.Height);
        canvas.Save();
        canvas.Translate(box.Left + (box.Width - r.Width * scale) / 2, box.Top + (box.Height - r.Height * scale) / 2);
        canvas.Scale(scale);
        canvas.Translate(-r.Left, -r.Top);
        canvas.DrawPicture(picture);
        canvas.Restore();
    }
}
