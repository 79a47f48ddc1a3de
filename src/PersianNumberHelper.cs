/*
 * Turns integers into Persian words in two steps: Parts breaks a number into spoken pieces,
 * numeric strings for each word value plus the joiner "and", and ToWords maps each piece through
 * Word and joins them with spaces. The same pieces name the files of a voice pack, so spoken and
 * written forms come from one list.
 */
namespace Kiosk.Bridge;

/// <summary>
/// عدد به حروف فارسی، مثلا ۱۲۵ → «صد و بیست و پنج».
/// </summary>
public static class PersianNumberHelper
{
    private static readonly string[] Ones =
    {
        "", "یک", "دو", "سه", "چهار", "پنج", "شش", "هفت", "هشت", "نه",
        "ده", "یازده", "دوازده", "سیزده", "چهارده", "پانزده", "شانزده", "هفده", "هجده", "نوزده"
    };

    private static readonly string[] Tens = { "", "", "بیست", "سی", "چهل", "پنجاه", "شصت", "هفتاد", "هشتاد", "نود" };

    private static readonly string[] Hundreds =
        { "", "صد", "دویست", "سیصد", "چهارصد", "پانصد", "ششصد", "هفتصد", "هشتصد", "نهصد" };

    private static readonly (long Value, string Word)[] Scales =
        { (1_000_000_000, "میلیارد"), (1_000_000, "میلیون"), (1000, "هزار") };

    public static string ToWords(int number)
    {
        if (number == 0) return "صفر";
        // Negating after widening to long keeps int.MinValue from overflowing.
        if (number < 0) return "منفی " + string.Join(" ", Parts(-(long)number).Select(Word));
        return string.Join(" ", Parts(number).Select(Word));
    }

    /// <summary>
    /// The spoken pieces of a positive number in order: word values ("100", "20", "5", "1000") and the
    /// joiner "and"; 1000 alone is «هزار», not «یک هزار». Voice packs hold one file per piece.
    /// </summary>
    public static List<string> Parts(long number)
    {
        var parts = new List<string>();
        // Scales run largest first; 2500125 gives
        // "2","1000000","and","500","1000","and","100","and","20","and","5", read as دو میلیون و
        // پانصد هزار و صد و بیست و پنج.
        foreach (var (value, _) in Scales)
        {
            if (number < value) continue;
            var group = number / value;
            number %= value;
            if (parts.Count > 0) parts.Add("and");
            // Only the thousand drops a group of one; a million still says "1" first.
            if (value != 1000 || group != 1) AddGroup(parts, group);
            parts.Add(value.ToString());
        }

        // Zero produces an empty list; ToWords handles zero itself.
        if (number > 0)
        {
            if (parts.Count > 0) parts.Add("and");
            AddGroup(parts, number);
        }

        return parts;
    }

    private static void AddGroup(List<string> parts, long group)
    {
        var rest = group % 100;
        // Hundreds, then tens and units for 20 and above, or 10 to 19 as one piece: 118 gives 100,
        // 18, 0 and 45 gives 0, 40, 5.
        var pieces = new[] { group / 100 * 100, rest >= 20 ? rest / 10 * 10 : rest, rest >= 20 ? rest % 10 : 0 };
        var first = true;
        // Zero pieces are dropped, so 105 becomes "100","and","5".
        foreach (var piece in pieces.Where(p => p > 0))
        {
            if (!first) parts.Add("and");
            parts.Add(piece.ToString());
            first = false;
        }
    }

    private static string Word(string part)
    {
        if (part == "and") return "و";
        var value = long.Parse(part);
        return value switch
        {
            < 20 => Ones[value],
            < 100 => Tens[value / 10],
            < 1000 => Hundreds[value / 100],
            _ => Scales.First(s => s.Value == value).Word
        };
    }
}
