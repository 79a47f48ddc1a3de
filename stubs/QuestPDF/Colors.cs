// Stand-in replacement for the QuestPDF library, written for this project.
namespace QuestPDF.Helpers;

public static class Colors
{
    public const string Black = "#000000";
    public const string White = "#FFFFFF";

    public static class Grey
    {
        public const string Lighten2 = "#E0E0E0";
        public const string Lighten3 = "#EEEEEE";
    }
}
