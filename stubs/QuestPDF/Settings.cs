// Stand-in replacement for the QuestPDF library, written for this project.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType License { get; set; }
}
