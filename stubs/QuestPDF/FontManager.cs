// Stand-in replacement for the QuestPDF library, written for this project.
using HarfBuzzSharp;
using SkiaSharp;

namespace QuestPDF.Drawing;

internal sealed record FontEntry(string Family, SKTypeface Typeface, HarfBuzzSharp.Font Hb);

public static class FontManager
{
    // HarfBuzz works in units of 1/Scale of the font size, so advance * size / Scale is in points.
    internal const int Scale = 1 << 16;
    static readonly List<FontEntry> Fonts = new();

    public static void RegisterFont(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        byte[] bytes = copy.ToArray();
        var typeface = SKTypeface.FromData(SKData.CreateCopy(bytes))
            ?? throw new ArgumentException("The stream does not hold a font Skia can read.", nameof(stream));
        using var blob = Blob.FromStream(new MemoryStream(bytes));
        using var face = new Face(blob, 0);
        var hb = new HarfBuzzSharp.Font(face);
        hb.SetFunctionsOpenType();
        hb.SetScale(Scale, Scale);
        lock (Fonts) Fonts.Add(new FontEntry(typeface.FamilyName, typeface, hb));
    }

    // Registered fonts only, never system fonts: the family if known, else the first one registered.
    internal static FontEntry Find(string? family)
    {
        lock (Fonts)
            return Fonts.FirstOrDefault(f => string.Equals(f.Family, family, StringComparison.OrdinalIgnoreCase))
                ?? Fonts.FirstOrDefault()
                ?? throw new InvalidOperationException("No font registered: call FontManager.RegisterFont first.");
    }
}
