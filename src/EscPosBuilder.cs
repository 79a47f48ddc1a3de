/*
 * Builds an ESC/POS byte stream for a receipt printer by appending commands to one in-memory
 * buffer through chained calls; ToArray returns everything written so far. Text writes ASCII bytes
 * directly, while PersianLine measures, wraps, shapes and draws the text into a bitmap with
 * SkiaSharp and HarfBuzz and appends it as a raster image. Align both sends the printer command
 * and remembers the choice in _align, so later PersianLine calls place each line inside their own
 * bitmap by the last alignment set. Typefaces are cached in a static dictionary shared by all
 * instances and guarded by a lock.
 */
using System.Text;
using HarfBuzzSharp;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Kiosk.Bridge;

/// <summary>
/// سازنده بایت‌های ESC/POS. چاپگر فونت فارسی ندارد، پس PersianLine متن را با HarfBuzz شکل‌دهی و
/// به تصویر raster تبدیل می‌کند؛ اعداد و متن لاتین داخل خط راست‌به‌چپ، چپ‌به‌راست می‌مانند.
/// </summary>
public class EscPosBuilder
{
    private const byte Esc = 0x1B, Gs = 0x1D;
    /// <summary>
    /// Keyed by the requested family name, case-insensitively; a family that resolves to the
    /// fallback is stored under the requested name, so the lookup runs once per name.
    /// </summary>
    private static readonly Dictionary<string, SKTypeface> Typefaces = new(StringComparer.OrdinalIgnoreCase);

    private readonly MemoryStream _bytes = new();
    /// <summary>
    /// 0 left, 1 center, 2 right; starts at 0 until an Align call, and PersianLine reads it to
    /// compute each line's x offset.
    /// </summary>
    private int _align;

    public EscPosBuilder Init() => Raw(Esc, (byte)'@');
    public EscPosBuilder AlignLeft() => Align(0);
    public EscPosBuilder AlignCenter() => Align(1);
    public EscPosBuilder AlignRight() => Align(2);

    public EscPosBuilder Text(string text)
    {
        // ASCII encoding turns every non-ASCII character into '?', so Persian text has to go
        // through PersianLine instead.
        _bytes.Write(Encoding.ASCII.GetBytes(text));
        return this;
    }

    /// <summary>Prints what is buffered and feeds n lines (ESC d n).</summary>
    public EscPosBuilder Ln(int lines = 1) => Raw(Esc, (byte)'d', (byte)lines);

    /// <summary>
    /// GS V with 0 asks for a full cut, with 1 a partial cut.
    /// </summary>
    public EscPosBuilder Cut(bool full = true) => Raw(Gs, (byte)'V', (byte)(full ? 0 : 1));

    public byte[] ToArray() => _bytes.ToArray();

    /// <summary>
    /// QR code through the printer's own command (GS ( k, model 2); size is the module size in dots.
    /// </summary>
    public EscPosBuilder QrCode(string data, int size)
    {
        var payload = Encoding.UTF8.GetBytes(data);
        // The store command's length counts the three bytes 49, 80, 48 before the data; "ABC"
        // gives 6, sent as low byte 6 and high byte 0.
        var len = payload.Length + 3;
        // Function 65 selects the model; 50 picks model 2.
        Raw(Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0);
        // Function 67 sets the module size in dots.
        Raw(Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)size);
        // Function 69 sets the error correction level; 49 is level M.
        Raw(Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, 49);
        // Function 80 stores the data that follows, with its length as two little-endian bytes.
        Raw(Gs, (byte)'(', (byte)'k', (byte)(len % 256), (byte)(len / 256), 49, 80, 48);
        _bytes.Write(payload);
        // Function 81 prints the stored symbol.
        return Raw(Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48);
    }

    /// <summary>
    /// Draws the text (wrapped at spaces to the width in dots) into a 1-bit raster image (GS v 0),
    /// placed by the current alignment. A font family this machine lacks falls back to the bundled
    /// Vazirmatn.
    /// </summary>
    public EscPosBuilder PersianLine(string text, int width = 512, string fontFamily = "Tahoma", float fontSize = 20)
    {
        using var font = new SKFont(ResolveTypeface(fontFamily), fontSize);
        using var shaper = new SKShaper(font.Typeface);
        // Candidates are measured by shaping them and summing run widths, so wrapping uses the
        // same widths the drawing loop uses.
        var lines = Wrap(text, width, line => Shape(shaper, font, line).Sum(r => r.Width));

        // Line spacing is rounded up to whole pixel rows; with a spacing of 24.3 and three wrapped
        // lines the bitmap is 75 rows high.
        var lineHeight = (int)Math.Ceiling(font.Spacing);
        using var bitmap = new SKBitmap(width, Math.Max(1, lines.Count) * lineHeight);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            // A white background leaves only glyph pixels dark enough to pass the threshold in
            // Raster.
            canvas.Clear(SKColors.White);
            for (var i = 0; i < lines.Count; i++)
            {
                var runs = Shape(shaper, font, lines[i]);
                var total = runs.Sum(r => r.Width);
                var x = _align switch { 1 => (width - total) / 2, 2 => width - total, _ => 0f };
                // Skia reports Ascent as a negative number, so subtracting it moves the baseline
                // down from the top of row i.
                var baseline = i * lineHeight - font.Metrics.Ascent;
                // Runs come in visual order, so drawing them left to right while advancing x by
                // each run's width lays out the line.
                foreach (var run in runs)
                {
                    using var builder = new SKTextBlobBuilder();
                    var buffer = builder.AllocatePositionedRun(font, run.Glyphs.Length);
                    run.Glyphs.CopyTo(buffer.Glyphs);
                    run.Points.CopyTo(buffer.Positions);
                    using var blob = builder.Build();
                    canvas.DrawText(blob, x, baseline, paint);
                    x += run.Width;
                }
            }
        }

        return Raster(bitmap);
    }

    private EscPosBuilder Align(int align)
    {
        _align = align;
        return Raw(Esc, (byte)'a', (byte)align);
    }

    private EscPosBuilder Raw(params byte[] bytes)
    {
        _bytes.Write(bytes);
        return this;
    }

    private EscPosBuilder Raster(SKBitmap bitmap)
    {
        // Eight pixels are packed per byte, rounded up: 512 dots give 64 bytes and 510 dots also
        // give 64.
        var rowBytes = (bitmap.Width + 7) / 8;
        // GS v 0 with mode 0 (normal scale), then width in bytes and height in dots, each as two
        // little-endian bytes.
        Raw(Gs, (byte)'v', (byte)'0', 0, (byte)(rowBytes % 256), (byte)(rowBytes / 256),
            (byte)(bitmap.Height % 256), (byte)(bitmap.Height / 256));
        var row = new byte[rowBytes];
        for (var y = 0; y < bitmap.Height; y++)
        {
            Array.Clear(row);
            for (var x = 0; x < bitmap.Width; x++)
            {
                var c = bitmap.GetPixel(x, y);
                // BT.601 luminance below mid-grey becomes a printed dot; the leftmost pixel is the
                // high bit, so x 9 sets 0x40 in row[1].
                if (0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue < 128)
                    row[x / 8] |= (byte)(0x80 >> (x % 8));
            }
            _bytes.Write(row);
        }
        return this;
    }

    private static SKTypeface ResolveTypeface(string family)
    {
        lock (Typefaces)
        {
            if (!Typefaces.TryGetValue(family, out var typeface))
            {
                typeface = SKTypeface.FromFamilyName(family);
                // Null, or a typeface whose family name differs from the one asked for, is
                // replaced by the Vazirmatn file in the Fonts folder beside the application.
                if (typeface is null || !typeface.FamilyName.Equals(family, StringComparison.OrdinalIgnoreCase))
                    typeface = SKTypeface.FromFile(Path.Combine(AppContext.BaseDirectory, "Fonts", "Vazirmatn-Regular.ttf"));
                Typefaces[family] = typeface;
            }
            return typeface;
        }
    }

    /// <summary>
    /// Greedy wrapping at spaces: words join the current line while it fits; a word wider than the
    /// width alone still gets its own line unbroken, and repeated spaces yield empty words that
    /// keep the extra spaces.
    /// </summary>
    private static List<string> Wrap(string text, float width, Func<string, float> measure)
    {
        var lines = new List<string>();
        var current = "";
        foreach (var word in text.Split(' '))
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            // The length check always accepts the first word of a line, whatever its width.
            if (current.Length > 0 && measure(candidate) > width)
            {
                lines.Add(current);
                candidate = word;
            }
            current = candidate;
        }
        // The last line is always added, so the result is never empty; empty text gives one empty
        // line.
        lines.Add(current);
        return lines;
    }

    /// <summary>
    /// Glyph ids, their positions relative to the run origin, and the run's total advance width.
    /// </summary>
    private record ShapedRun(ushort[] Glyphs, SKPoint[] Points, float Width);

    /// <summary>
    /// Splits the line into direction runs in visual order and shapes each with its own direction, so
    /// numbers and Latin words keep their left-to-right order inside a right-to-left line.
    /// </summary>
    private static List<ShapedRun> Shape(SKShaper shaper, SKFont font, string line)
    {
        var runs = new List<ShapedRun>();
        foreach (var (part, rtl) in DirectionRuns(line))
        {
            using var buffer = new HarfBuzzSharp.Buffer();
            buffer.AddUtf16(part);
            buffer.Direction = rtl ? Direction.RightToLeft : Direction.LeftToRight;
            // Guessing fills in script and language but keeps the direction already set.
            buffer.GuessSegmentProperties();
            var result = shaper.Shape(buffer, 0, 0, font);
            // After shaping, the codepoints hold glyph ids, narrowed to ushort for Skia's glyph
            // buffer.
            runs.Add(new ShapedRun(result.Codepoints.Select(g => (ushort)g).ToArray(), result.Points, result.Width));
        }
        return runs;
    }

    private static List<(string Text, bool Rtl)> DirectionRuns(string line)
    {
        static bool IsDigit(char c) => char.IsAsciiDigit(c) || c is >= '\u06F0' and <= '\u06F9' or >= '\u0660' and <= '\u0669';
        // 1 is left-to-right (Latin letters and ASCII, Persian or Arabic digits), 2 is
        // right-to-left (Hebrew and Arabic blocks and presentation forms), 0 is neutral.
        static int Type(char c) => IsDigit(c) || char.IsAsciiLetter(c) ? 1
            : c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC' ? 2 : 0;

        var types = line.Select(Type).ToArray();
        // Digits are skipped here, so "123 سلام" takes its base from the Persian letters and is
        // right-to-left.
        var firstStrong = line.Where(c => !IsDigit(c)).Select(Type).FirstOrDefault(t => t != 0);
        // Left-to-right when the first strong letter is Latin; otherwise right-to-left if any
        // right-to-left character exists; a line of only neutrals and digits is left-to-right.
        var baseType = firstStrong == 1 ? 1 : line.Any(c => Type(c) == 2) ? 2 : 1;

        // A neutral takes the direction of its neighbours when both sides agree, else the line's.
        var resolved = new int[types.Length];
        for (var i = 0; i < types.Length; i++)
        {
            if (types[i] != 0) { resolved[i] = types[i]; continue; }
            var before = types.Take(i).LastOrDefault(t => t != 0);
            var after = types.Skip(i + 1).FirstOrDefault(t => t != 0);
            resolved[i] = before == after && before != 0 ? before : baseType;
        }

        var runs = new List<(string, bool)>();
        for (var start = 0; start < line.Length;)
        {
            var end = start;
            while (end < line.Length && resolved[end] == resolved[start]) end++;
            runs.Add((line[start..end], resolved[start] == 2));
            start = end;
        }
        // For "قیمت 500 تومان" the runs are "قیمت ", "500", " تومان" (the spaces sit between
        // mismatched neighbours and take the base); reversing them gives the left-to-right drawing
        // order, and each run still shapes in its own direction.
        if (baseType == 2) runs.Reverse();
        return runs;
    }
}
