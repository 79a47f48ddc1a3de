// Stand-in replacement for the QuestPDF library, written for this project.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    internal float Width = 595, margin;
    internal float? Height = 842;
    internal TextStyle Style = new();
    internal readonly Slot Root = new();

    internal PageDescriptor() { }

    static float Points(float value, Unit unit) => unit == Unit.Millimetre ? value * 72 / 25.4f : value;

    // Fixed width; the height follows the content.
    public void ContinuousSize(float width, Unit unit = Unit.Point) => (Width, Height) = (Points(width, unit), null);
    public void Size(float width, float height, Unit unit) => (Width, Height) = (Points(width, unit), Points(height, unit));
    public void Margin(float value, Unit unit = Unit.Point) => margin = Points(value, unit);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
    public IContainer Content() => Root;

    internal void Render(SKDocument document)
    {
        var ctx = new Ctx(false, null, Style);
        float inner = Math.Max(0, Width - 2 * margin);
        float contentHeight = Root.Measure(inner, ctx).Height;
        float height = Height ?? MathF.Ceiling(contentHeight + 2 * margin);
        // Each page descriptor gives exactly one PDF page here, and content taller than a fixed
        // page height is clipped; QuestPDF instead carries overflowing content onto further pages.
        var canvas = document.BeginPage(Width, height);
        canvas.ClipRect(new SKRect(0, 0, Width, height));
        Root.Draw(canvas, new SKRect(margin, margin, margin + inner, margin + contentHeight), ctx);
        document.EndPage();
    }
}

public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();
    internal ColumnDescriptor() { }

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
    internal RowDescriptor() { }

    IContainer Add(ItemKind kind, float size)
    {
        var slot = new Slot();
        Row.Items.Add((kind, size, slot));
        return slot;
    }

    public IContainer RelativeItem(float size = 1) => Add(ItemKind.Relative, size);
    public IContainer ConstantItem(float width) => Add(ItemKind.Constant, width);
    public IContainer AutoItem() => Add(ItemKind.Auto, 0);
}

public sealed class TextDescriptor
{
    readonly Text text;
    internal TextDescriptor(Text text) => this.text = text;

    TextDescriptor Set(Func<TextStyle, TextStyle> change)
    {
        text.Style = change(text.Style);
        return this;
    }

    public TextDescriptor FontSize(float size) => Set(s => s with { Size = size });
    public TextDescriptor FontColor(string color) => Set(s => s with { Color = color });
    public TextDescriptor Bold() => Set(s => s with { Bold = true });
}

public sealed class LineDescriptor
{
    readonly Line line;
    internal LineDescriptor(Line line) => this.line = line;

    public LineDescriptor LineColor(string color)
    {
        line.Color = color;
        return this;
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
    public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
    public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
}

public static class ContainerExtensions
{
    static T Put<T>(IContainer container, T element) where T : Element => ((Slot)container).Put(element);

    public static IContainer ContentFromRightToLeft(this IContainer c) => Put(c, new RightToLeft()).Inner;
    public static IContainer AlignCenter(this IContainer c) => Put(c, new Aligned(Align.Center)).Inner;
    public static IContainer AlignLeft(this IContainer c) => Put(c, new Aligned(Align.Left)).Inner;
    public static IContainer Padding(this IContainer c, float value) => Put(c, new Padded(value, value, value, value)).Inner;
    public static IContainer PaddingTop(this IContainer c, float value) => Put(c, new Padded(0, value, 0, 0)).Inner;
    public static IContainer PaddingVertical(this IContainer c, float value) => Put(c, new Padded(0, value, 0, value)).Inner;
    public static IContainer Background(this IContainer c, string color) => Put(c, new Background(color)).Inner;
    public static IContainer Border(this IContainer c, float thickness) => Put(c, new Bordered(thickness)).Inner;
    public static IContainer Width(this IContainer c, float width) => Put(c, new FixedWidth(width)).Inner;

    // Recolours the border whose content this container is.
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (((Slot)c).Owner is not Bordered border) throw new InvalidOperationException("BorderColor must follow Border.");
        border.Color = color;
        return c;
    }

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Put(c, d.Column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Put(c, d.Row);
    }

    public static void Image(this IContainer c, byte[] png) => Put(c, new Picture(png));
    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(Put(c, new Line(thickness)));
    public static TextDescriptor Text(this IContainer c, string text) => new(Put(c, new Text(text ?? "")));
}

public static class GenerateExtensions
{
    sealed class Pages : IDocumentContainer
    {
        public readonly List<PageDescriptor> List = new();

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            List.Add(page);
        }
    }

    /// <summary>
    /// The license setting is never checked and GetMetadata is never called, so no metadata reaches
    /// the PDF; QuestPDF requires a license type to be set and writes the document metadata.
    /// </summary>
    public static byte[] GeneratePdf(this IDocument document)
    {
        var pages = new Pages();
        document.Compose(pages);
        if (pages.List.Count == 0) throw new InvalidOperationException("The document has no pages.");
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            foreach (var page in pages.List) page.Render(pdf);
            pdf.Close();
        }
        return stream.ToArray();
    }
}
