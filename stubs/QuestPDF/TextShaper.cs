// Stand-in replacement for the QuestPDF library, written for this project.
using System.Text;
using HarfBuzzSharp;
using SkiaSharp;

namespace QuestPDF.Drawing;

// One shaped run: glyph ids, positions relative to the line start, and the UTF-8 text with clusters.
internal sealed record GlyphRun(ushort[] Glyphs, SKPoint[] Positions, byte[] Text, uint[] Clusters);

internal sealed record ShapedLine(List<GlyphRun> Runs, float Width);

internal static class TextShaper
{
    static bool Rtl(char c) => c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';

    static bool Digit(char c) => c is >= '0' and <= '9' or >= '\u0660' and <= '\u0669' or >= '\u06F0' and <= '\u06F9';

    // 1: left-to-right (Latin letters, all digits), 2: right-to-left letters, 0: neutral.
    static int Class(char c) => Digit(c) ? 1 : Rtl(c) ? 2 : char.IsLetter(c) ? 1 : 0;

    // Direction of the first strong character; digits are not strong.
    public static bool? BaseRtl(string text)
    {
        foreach (char c in text)
            if (char.IsLetter(c)) return Rtl(c);
        return null;
    }

    // Splits a (wrapped) line into directional runs, orders them visually and shapes each one.
    public static ShapedLine Shape(string line, FontEntry font, float size, bool rtl)
    {
        int n = line.Length;
        var cls = line.Select(Class).ToArray();
        var dir = new bool[n];
        // Direction is settled per character by a simplified scheme: a run of neutrals between two
        // strong characters of the same class takes that class, and otherwise takes the line's
        // base direction; QuestPDF applies the full Unicode bidirectional algorithm.
        for (int i = 0; i < n; i++)
        {
            if (cls[i] != 0) { dir[i] = cls[i] == 2; continue; }
            int p = i, q = i;
            while (p >= 0 && cls[p] == 0) p--;
            while (q < n && cls[q] == 0) q++;
            dir[i] = p >= 0 && q < n && cls[p] == cls[q] ? cls[p] == 2 : rtl;
        }

        var spans = new List<(int Start, int End)>();
        for (int i = 0, j; i < n; i = j)
        {
            for (j = i; j < n && dir[j] == dir[i]; j++) { }
            spans.Add((i, j));
        }
        if (rtl) spans.Reverse();

        var runs = new List<GlyphRun>();
        float k = size / FontManager.Scale, x = 0;
        foreach (var (start, end) in spans)
        {
            byte[] text = Encoding.UTF8.GetBytes(line[start..end]);
            using var buffer = new HarfBuzzSharp.Buffer();
            buffer.AddUtf8(text);
            buffer.Direction = dir[start] ? Direction.RightToLeft : Direction.LeftToRight;
            buffer.GuessSegmentProperties();
            font.Hb.Shape(buffer);
            var info = buffer.GlyphInfos;
            var pos = buffer.GlyphPositions;
            var run = new GlyphRun(new ushort[info.Length], new SKPoint[info.Length], text, new uint[info.Length]);
            for (int g = 0; g < info.Length; g++)
            {
                run.Glyphs[g] = (ushort)info[g].Codepoint;
                run.Clusters[g] = info[g].Cluster;
                run.Positions[g] = new SKPoint(x + pos[g].XOffset * k, -pos[g].YOffset * k);
                x += pos[g].XAdvance * k;
            }
            runs.Add(run);
        }
        return new ShapedLine(runs, x);
    }

    // Greedy wrapping at spaces (logical order); a word wider than the line overflows.
    public static List<ShapedLine> Wrap(string text, FontEntry font, float size, bool fallbackRtl, float width)
    {
        bool rtl = BaseRtl(text) ?? fallbackRtl;
        var lines = new List<ShapedLine>();
        foreach (string paragraph in text.Replace("\r", "").Split('\n'))
        {
            string? current = null;
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = current == null ? word : current + " " + word;
                if (current?.Trim(' ').Length > 0 && Shape(candidate, font, size, rtl).Width > width + 0.01f)
                {
                    lines.Add(Shape(current.Trim(' '), font, size, rtl));
                    current = word;
                }
                else current = candidate;
            }
            lines.Add(Shape(current!.Trim(' '), font, size, rtl));
        }
        return lines;
    }
}
