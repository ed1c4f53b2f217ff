// Stand-in for QuestPDF (see Infrastructure.cs): the fluent calls that build a document, and
// GeneratePdf, which pages the content and draws it into a PDF with SkiaSharp.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = new();

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    internal void Add(PageDescriptor page) => _pages.Add(page);

    public byte[] GeneratePdf()
    {
        // Every page is cut first, so that TotalPages is known when the pages are drawn.
        var slices = new List<(PageDescriptor Page, Element Content, float Header, float Body, float Footer)>();
        PageContext.Number = PageContext.Total = 99;
        foreach (var page in _pages)
        {
            PageContext.Style = page.Style;
            var width = page.Dimensions.Width - page.Left - page.Right;
            var header = page.HeaderSlot.Measure(width, float.PositiveInfinity).Height;
            var footer = page.FooterSlot.Measure(width, float.PositiveInfinity).Height;
            var body = page.Dimensions.Height - page.Top - page.Bottom - header - footer;
            Element? remaining = page.ContentSlot;
            while (remaining is not null)
            {
                // Where not even the first part of the content fits, QuestPDF stops with a
                // DocumentLayoutException, whereas this stub carries on and puts the whole
                // remainder on one page.
                var (head, rest) = remaining.Split(width, body);
                // Content too tall for any page is drawn as it is, cut at the page's edge.
                if (head is null) (head, rest) = (remaining, null);
                slices.Add((page, head, header, body, footer));
                remaining = rest;
            }
        }

        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            for (var i = 0; i < slices.Count; i++)
            {
                var (page, content, header, body, footer) = slices[i];
                PageContext.Style = page.Style;
                PageContext.Number = i + 1;
                PageContext.Total = slices.Count;
                var canvas = pdf.BeginPage(page.Dimensions.Width, page.Dimensions.Height);
                canvas.Clear(PageContext.Color(page.Color));
                float left = page.Left, right = page.Dimensions.Width - page.Right, top = page.Top, bottom = page.Dimensions.Height - page.Bottom;
                page.HeaderSlot.Draw(canvas, new SKRect(left, top, right, top + header));
                canvas.Save();
                canvas.ClipRect(new SKRect(left, top + header, right, top + header + body));
                content.Draw(canvas, new SKRect(left, top + header, right, top + header + body));
                canvas.Restore();
                page.FooterSlot.Draw(canvas, new SKRect(left, bottom - footer, right, bottom));
                page.ForegroundSlot.Draw(canvas, new SKRect(left, top, right, bottom));
                pdf.EndPage();
            }
            pdf.Close();
        }
        return stream.ToArray();
    }
}

public static class DocumentExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((Document)document).Add(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize Dimensions = PageSizes.A4;
    internal float Left, Top, Right, Bottom;
    internal string Color = Colors.White;
    internal TextStyle Style = TextStyle.Default;
    internal readonly Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new(), ForegroundSlot = new();

    public void Size(PageSize size) => Dimensions = size;
    public void Margin(float value) => Left = Top = Right = Bottom = value;
    public void MarginHorizontal(float value) => Left = Right = value;
    public void MarginVertical(float value) => Top = Bottom = value;
    public void PageColor(string color) => Color = color;
    public void DefaultTextStyle(TextStyle style) => Style = style;
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
    public IContainer Foreground() => ForegroundSlot;
}

public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var slot = new Slot();
        Column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal readonly Row Row = new();

    public void Spacing(float value) => Row.Spacing = value;
    public IContainer RelativeItem(float size = 1) => Add(Row.Kind.Relative, size);
    public IContainer ConstantItem(float size) => Add(Row.Kind.Constant, size);
    public IContainer AutoItem() => Add(Row.Kind.Auto, 0);

    private Slot Add(Row.Kind kind, float size)
    {
        var slot = new Slot();
        Row.Items.Add((kind, size, slot));
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal readonly Table Table = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));
    public IContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table _table;
    internal TableColumnsDefinitionDescriptor(Table table) => _table = table;

    public void ConstantColumn(float width) => _table.Columns.Add((true, width));
    public void RelativeColumn(float size = 1) => _table.Columns.Add((false, size));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;
    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

    public IContainer Cell()
    {
        var slot = new Slot();
        _cells.Add(slot);
        return slot;
    }
}

public sealed class TextDescriptor
{
    internal readonly TextBlock Block = new();

    public TextSpanDescriptor Span(string text) => Add(() => text);
    public TextSpanDescriptor CurrentPageNumber() => Add(() => PageContext.Number.ToString());
    public TextSpanDescriptor TotalPages() => Add(() => PageContext.Total.ToString());
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Block.Style = style(Block.Style);

    private TextSpanDescriptor Add(Func<string> text)
    {
        var span = new Span { Text = text };
        Block.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly Span _span;
    internal TextSpanDescriptor(Span span) => _span = span;

    private TextSpanDescriptor With(Func<TextStyle, TextStyle> change)
    {
        _span.Style = change(_span.Style);
        return this;
    }

    public TextSpanDescriptor FontSize(float size) => With(s => s.FontSize(size));
    public TextSpanDescriptor FontColor(string color) => With(s => s.FontColor(color));
    public TextSpanDescriptor FontFamily(params string[] families) => With(s => s.FontFamily(families));
    public TextSpanDescriptor LetterSpacing(float spacing) => With(s => s with { LetterSpacing = spacing });
    public TextSpanDescriptor Italic() => With(s => s with { Italic = true });
    public TextSpanDescriptor Medium() => With(s => s with { Weight = 500 });
    public TextSpanDescriptor SemiBold() => With(s => s with { Weight = 600 });
    public TextSpanDescriptor Bold() => With(s => s with { Weight = 700 });
    public TextSpanDescriptor ExtraBold() => With(s => s with { Weight = 800 });
    public TextSpanDescriptor Black() => With(s => s with { Weight = 900 });
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
    public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
    public static TextStyle FontFamily(this TextStyle style, params string[] families) => style with { Families = families };
}

public sealed class ImageDescriptor
{
    /// <summary>
    /// This does nothing in this stub, because every Picture is already scaled to fit its box with
    /// its aspect kept, which is the placement FitArea asks of QuestPDF.
    /// </summary>
    public ImageDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    private readonly Line _line;
    internal LineDescriptor(Line line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        _line.Color = color;
        return this;
    }
}

public static class ContainerExtensions
{
    private static T Put<T>(IContainer container, T element) where T : Element => ((Slot)container).Set(element);

    public static IContainer Padding(this IContainer c, float v) => Put(c, new Padding { Left = v, Top = v, Right = v, Bottom = v });
    public static IContainer PaddingHorizontal(this IContainer c, float v) => Put(c, new Padding { Left = v, Right = v });
    public static IContainer PaddingVertical(this IContainer c, float v) => Put(c, new Padding { Top = v, Bottom = v });
    public static IContainer PaddingTop(this IContainer c, float v) => Put(c, new Padding { Top = v });
    public static IContainer PaddingBottom(this IContainer c, float v) => Put(c, new Padding { Bottom = v });
    public static IContainer PaddingLeft(this IContainer c, float v) => Put(c, new Padding { Left = v });
    public static IContainer PaddingRight(this IContainer c, float v) => Put(c, new Padding { Right = v });

    public static IContainer Width(this IContainer c, float v) => Put(c, new Constrained { Width = v });
    public static IContainer Height(this IContainer c, float v) => Put(c, new Constrained { Height = v });
    public static IContainer MaxWidth(this IContainer c, float v) => Put(c, new Constrained { MaxWidth = v });
    public static IContainer MaxHeight(this IContainer c, float v) => Put(c, new Constrained { MaxHeight = v });

    public static IContainer AlignLeft(this IContainer c) => Put(c, new Align { X = 0 });
    public static IContainer AlignCenter(this IContainer c) => Put(c, new Align { X = 0.5f });
    public static IContainer AlignRight(this IContainer c) => Put(c, new Align { X = 1 });
    public static IContainer AlignMiddle(this IContainer c) => Put(c, new Align { Y = 0.5f });
    public static IContainer AlignBottom(this IContainer c) => Put(c, new Align { Y = 1 });

    public static IContainer Background(this IContainer c, string color) => Put(c, new Background { Color = color });
    public static IContainer Border(this IContainer c, float v) => Put(c, new Border { Left = v, Top = v, Right = v, Bottom = v });
    public static IContainer BorderBottom(this IContainer c, float v) => Put(c, new Border { Bottom = v });

    /// <summary>The colour of the border just set.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (c is Border border) border.Color = color;
        return c;
    }

    public static IContainer Rotate(this IContainer c, float degrees) => Put(c, new Rotate { Degrees = degrees });
    public static IContainer ShowEntire(this IContainer c) => Put(c, new ShowEntire());

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(Put(c, new Line { Thickness = thickness }));

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Put(c, column.Column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Put(c, row.Row);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Put(c, table.Table);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var text = new TextDescriptor();
        handler(text);
        Put(c, text.Block);
    }

    public static TextSpanDescriptor Text(this IContainer c, string text)
    {
        var descriptor = new TextDescriptor();
        Put(c, descriptor.Block);
        return descriptor.Span(text);
    }

    public static ImageDescriptor Image(this IContainer c, byte[] data)
    {
        Put(c, new Picture { Image = SKImage.FromEncodedData(data) });
        return new ImageDescriptor();
    }

    public static void Svg(this IContainer c, string svg) => Put(c, new SvgImage { Source = _ => svg });
    public static void Svg(this IContainer c, Func<Size, string> svg) => Put(c, new SvgImage { Source = svg, FillsBox = true });
}
