/*
 * Produces a fixed sample receipt that uses no order data. It is one 80 by 200 mm page with a
 * title, the current time, a hard-coded item and price between two rules, and a closing line.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Kiosk.Bridge.Receipt;

public class TestDocument : IDocument
{
    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            // Unlike ReceiptDocument, the height is fixed, so content taller than 200 mm would
            // continue on another page.
            page.Size(80, 200, Unit.Millimetre);
            page.Margin(3, Unit.Millimetre);

            page.DefaultTextStyle(x => x.FontSize(11));

            page.Content().Column(col =>
            {
                col.Item().AlignCenter().Text("Hello QuestPDF").FontSize(18).Bold();
                col.Item().Text("First Receipt");
                // The time is read when Compose runs. The slashes and colons follow the current
                // culture's separators.
                col.Item().Text(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));

                col.Item().LineHorizontal(1);

                col.Item().Text("Test Item");
                col.Item().Text("100,000 ریال");

                col.Item().LineHorizontal(1);

                col.Item().AlignCenter().Text("Thank You");
            });
        });
    }
}
