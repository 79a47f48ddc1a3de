// Stand-in replacement for the QuestPDF library, written for this project.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal enum Align { Left, Center, Right }

// What an element inherits from its ancestors while being measured and drawn.
internal readonly record struct Ctx(bool Rtl, Align? Align, TextStyle Style);

internal abstract class Element
{
    // Natural size when given at most `width`.
    public abstract SKSize Measure(float width, Ctx c);
    public abstract void Draw(SKCanvas canvas, SKRect r, Ctx c);

    protected static SKPaint Paint(string color, SKPaintStyle style = SKPaintStyle.Fill, float stroke = 0) =>
        new() { Color = SKColor.Parse(color), Style = style, StrokeWidth = stroke, IsAntialias = true };
}

// The IContainer handed to callers: an empty slot that takes exactly one child.
internal sealed class Slot : Element, IContainer
{
    public Element? Child;
    public Element? Owner;

    public T Put<T>(T element) where T : Element
    {
        // Like QuestPDF, this refuses a second child, but it throws InvalidOperationException
        // where QuestPDF throws its own DocumentComposeException.
        if (Child != null) throw new InvalidOperationException("This container already has content.");
        Child = element;
        return element;
    }

    public override SKSize Measure(float width, Ctx c) => Child?.Measure(width, c) ?? SKSize.Empty;
    public override void Draw(SKCanvas canvas, SKRect r, Ctx c) => Child?.Draw(canvas, r, c);
}

// An element with a single child slot; by default it passes everything through.
internal class Wrapper : Element
{
    public readonly Slot Inner = new();
    public Wrapper() => Inner.Owner = this;
    protected virtual Ctx Adjust(Ctx c) => c;
    public override SKSize Measure(float width, Ctx c) => Inner.Measure(width, Adjust(c));
    public override void Draw(SKCanvas canvas, SKRect r, Ctx c) => Inner.Draw(canvas, r, Adjust(c));
}

internal sealed class RightToLeft : Wrapper
{
    protected override Ctx Adjust(Ctx c) => c with { Rtl = true };
}

// Shrinks the child to its natural width and places it; text inside follows the same alignment.
internal sealed class Aligned(Align align) : Wrapper
{
    protected override Ctx Adjust(Ctx c) => c with { Align = align };

    public override void Draw(SKCanvas canvas, SKRect r, Ctx c)
    {
        float w = Math.Min(r.Width, Measure(r.Width, c).Width);
        float x = align == Align.Left ? r.Left : align == Align.Center ? r.Left + (r.Width - w) / 2 : r.Right - w;
        base.Draw(canvas, new SKRect(x, r.Top, x + w, r.Bottom), c);
    }
}

internal sealed class Padded(float left, float top, float right, float bottom) : Wrapper
{
    public override SKSize Measure(float width, Ctx c)
    {
        var s = base.Measure(Math.Max(0, width - left - right), c);
        return new SKSize(s.Width + left + right, s.Height + top + bottom);
    }

    public override void Draw(SKCanvas canvas, SKRect r, Ctx c) =>
        base.Draw(canvas, new SKRect(r.Left + left, r.Top + top, Math.Max(r.Left + left, r.Right - right), Math.Max(r.Top + top, r.Bottom - bottom)), c);
}

internal sealed class Background(string color) : Wrapper
{
    public override void Draw(SKCanvas canvas, SKRect r, Ctx c)
    {
        using (var paint = Paint(color)) canvas.DrawRect(r, paint);
        base.Draw(canvas, r, c);
    }
}

// Strokes its rectangle (inset by half the thickness so it stays inside) over the child.
internal sealed class Bordered(float thickness) : Wrapper
{
    public string Color = "#000000";

    public override void Draw(SKCanvas canvas, SKRect r, Ctx c)
    {
        base.Draw(canvas, r, c);
        using var paint = Paint(Color, SKPaintStyle.Stroke, thickness);
        float h = thickness / 2;
        canvas.DrawRect(new SKRect(r.Left + h, r.Top + h, r.Right - h, r.Bottom - h), paint);
    }
}

internal sealed class FixedWidth(float width) : Wrapper
{
    public override SKSize Measure(float available, Ctx c)
    {
        float w = Math.Min(width, available);
        return new SKSize(w, base.Measure(w, c).Height);
    }

    public override void Draw(SKCanvas canvas, SKRect r, Ctx c)
    {
        float w = Math.Min(width, r.Width);
        var align = c.Align ?? (c.Rtl ? Align.Right : Align.Left);
        float x = align == Align.Left ? r.Left : align == Align.Center ? r.Left + (r.Width - w) / 2 : r.Right - w;
        base.Draw(canvas, new SKRect(x, r.Top, x + w, r.Bottom), c);
    }
}

internal sealed class Line(float thickness) : Element
{
    public string Color = "#000000";

    public override SKSize Measure(float width, Ctx c) => new(width, thickness);

    public override void Draw(SKCanvas canvas, SKRect r, Ctx c)
    {
        using var paint = Paint(Color);
        canvas.DrawRect(new SKRect(r.Left, r.Top, r.Right, r.Top + thickness), paint);
    }
}

// Scales the picture to the available width, keeping its aspect ratio.
internal sealed class Picture(byte[] data) : Element
{
    readonly SKImage image = SKImage.FromBitmap(SKBitmap.Decode(data)
        ?? throw new ArgumentException("The image could not be decoded.", nameof(data)));

    public override SKSize Measure(float width, Ctx c) => new(width, width * image.Height / image.Width);

    public override void Draw(SKCanvas canvas, SKRect r, Ctx c) =>
        canvas.DrawImage(image, new SKRect(r.Left, r.Top, r.Right, r.Top + Measure(r.Width, c).Height),
            new SKSamplingOptions(SKFilterMode.Nearest));
}

internal sealed class Column : Element
{
    public readonly List<Slot> Items = new();
    public float Spacing;

    public override SKSize Measure(float width, Ctx c)
    {
        float w = 0, h = 0;
        foreach (var item in Items)
        {
            var s = item.Measure(width, c);
            w = Math.Max(w, s.Width);
            h += s.Height;
        }
        return new SKSize(w, h + Spacing * Math.Max(0, Items.Count - 1));
    }

    public override void Draw(SKCanvas canvas, SKRect r, Ctx c)
    {
        float y = r.Top;
        foreach (var item in Items)
        {
            float h = item.Measure(r.Width, c).Height;
            item.Draw(canvas, new SKRect(r.Left, y, r.Right, y + h), c);
            y += h + Spacing;
        }
    }
}

internal enum ItemKind { Relative, Constant, Auto }

internal sealed class Row : Element
{
    public readonly List<(ItemKind Kind, float Size, Slot Slot)> Items = new();

    // Constant and auto items take their width; relative ones share the rest by their size.
    float[] Widths(float width, Ctx c, out bool hasRelative)
    {
        var widths = new float[Items.Count];
        float used = 0, total = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var (kind, size, slot) = Items[i];
            widths[i] = kind switch { ItemKind.Constant => size, ItemKind.Auto => slot.Measure(width, c).Width, _ => 0 };
            used += widths[i];
            if (kind == ItemKind.Relative) total += size;
        }
        float rest = Math.Max(0, width - used);
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Kind == ItemKind.Relative && total > 0) widths[i] = rest * Items[i].Size / total;
        hasRelative = total > 0;
        return widths;
    }

    public override SKSize Measure(float width, Ctx c)
    {
        var widths = Widths(width, c, out bool hasRelative);
        float h = 0;
        for (int i = 0; i < Items.Count; i++) h = Math.Max(h, Items[i].Slot.Measure(widths[i], c).Height);
        return new SKSize(hasRelative ? width : Math.Min(width, widths.Sum()), h);
    }

    public override void Draw(SKCanvas canvas, SKRect r, Ctx c)
    {
        var widths = Widths(r.Width, c, out _);
        float x = c.Rtl ? r.Right : r.Left;
        for (int i = 0; i < Items.Count; i++)
        {
            float left = c.Rtl ? x - widths[i] : x;
            Items[i].Slot.Draw(canvas, new SKRect(left, r.Top, left + widths[i], r.Bottom), c);
            x += c.Rtl ? -widths[i] : widths[i];
        }
    }
}

internal sealed class Text(string text) : Element
{
    public TextStyle Style = new();
    (float Width, Ctx Ctx, List<ShapedLine> Lines)? cache;

    (FontEntry Font, float Size, TextStyle Style) Resolve(Ctx c)
    {
        var s = c.Style.Over(Style);
        return (FontManager.Find(s.Family), s.Size ?? 12, s);
    }

    /// <summary>
    /// Bold is drawn by emboldening the registered typeface, whereas QuestPDF picks a bold-weight
    /// font of the family when one is registered.
    /// </summary>
    SKFont MakeFont(FontEntry f, float size, TextStyle s) =>
        new(f.Typeface, size) { Embolden = s.Bold == true, Subpixel = true, Edging = SKFontEdging.Antialias };

    List<ShapedLine> Lines(float width, Ctx c)
    {
        if (cache is { } k && k.Width == width && k.Ctx == c) return k.Lines;
        var (font, size, _) = Resolve(c);
        var lines = text.Length == 0 ? new List<ShapedLine>() : TextShaper.Wrap(text, font, size, c.Rtl, width);
        cache = (width, c, lines);
        return lines;
    }

    float LineHeight(Ctx c, out float ascent)
    {
        var (font, size, s) = Resolve(c);
        using var f = MakeFont(font, size, s);
        var m = f.Metrics;
        ascent = -m.Ascent;
        return m.Descent - m.Ascent + m.Leading;
    }

    public override SKSize Measure(float width, Ctx c)
    {
        var lines = Lines(width, c);
        return new SKSize(lines.Count == 0 ? 0 : lines.Max(l => l.Width), lines.Count * LineHeight(c, out _));
    }

    public override void Draw(SKCanvas canvas, SKRect r, Ctx c)
    {
        var (font, size, s) = Resolve(c);
        using var skFont = MakeFont(font, size, s);
        using var paint = Paint(s.Color ?? "#000000");
        float lineHeight = LineHeight(c, out float ascent), y = r.Top + ascent;
        var align = c.Align ?? (c.Rtl ? Align.Right : Align.Left);
        foreach (var line in Lines(r.Width, c))
        {
            float x = align == Align.Left ? r.Left : align == Align.Center ? r.Left + (r.Width - line.Width) / 2 : r.Right - line.Width;
            using var builder = new SKTextBlobBuilder();
            foreach (var run in line.Runs.Where(run => run.Glyphs.Length > 0))
            {
                var buffer = builder.AllocatePositionedTextRun(skFont, run.Glyphs.Length, run.Text.Length, null);
                buffer.SetGlyphs(run.Glyphs);
                buffer.SetPositions(run.Positions);
                buffer.SetText(run.Text);
                buffer.SetClusters(run.Clusters);
            }
            using var blob = builder.Build();
            if (blob != null) canvas.DrawText(blob, x, y, paint);
            y += lineHeight;
        }
    }
}
