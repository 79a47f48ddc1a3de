/*
 * Builds the receipt PDF in-process with QuestPDF and rasterises it at 72 dpi, so that pixel
 * coordinates equal points, then measures the page width, how the height grows with items and
 * wrapping, and where the black header row and its columns fall.
 */
using Kiosk.Bridge.Receipt;
using PDFtoImage;
using QuestPDF.Fluent;
using SkiaSharp;
using Xunit;

namespace Kiosk.Bridge.Tests;

public class ReceiptLayoutTests
{
    /// <summary>
    /// Registers the Persian font from the source tree once, before the first receipt in this class
    /// is generated.
    /// </summary>
    static ReceiptLayoutTests() =>
        QuestPDF.Drawing.FontManager.RegisterFont(File.OpenRead(Path.Combine(Service.Root, "src/Fonts/Vazirmatn-Regular.ttf")));

    /// <summary>The receipt as PdfThermalPrinter sees it, at 72 dpi so that one pixel is one point.</summary>
    static SKBitmap Render(params OrderItemDto[] items)
    {
        var order = new OrderDto("1", "1", "", "", "", "") { OrderNumber = "1001", TableNumber = "7", ServiceType = "takeaway", TotalAmount = 90_000, Items = items };
        var pdf = new ReceiptDocument(order, new ReceiptPrintOptions { TaxEnabled = true, StorePhone = "021-1234", StoreAddress = "تهران" }).GeneratePdf();
        return Conversion.ToImage(pdf, options: new RenderOptions(Dpi: 72));
    }

    /// <summary>
    /// A pixel counts as ink when its red channel is below 128, half the range.
    /// </summary>
    static bool Dark(SKBitmap bmp, int x, int y) => bmp.GetPixel(x, y).Red < 128;

    [Fact]
    public void Receipt_lays_out_right_to_left_on_a_continuous_72mm_page()
    {
        var item = new OrderItemDto("چای", 1, 30_000);
        using var one = Render(item);
        using var three = Render(item, item, item);
        using var wrapped = Render(new OrderItemDto("ساندویچ مرغ گریل شده با سس مخصوص و سیب", 1, 30_000));

        // 204 points is 72 mm at 72 points per inch: 72 / 25.4 × 72 ≈ 204.1.
        Assert.Equal(204, one.Width);
        Assert.True(three.Height > one.Height + 30, "page height follows the items");
        Assert.True(wrapped.Height > one.Height + 8, "a long title wraps onto a second line");
        var lastInk = Enumerable.Range(0, one.Height).Last(y => Enumerable.Range(0, one.Width).Any(x => Dark(one, x, y)));
        // The page must end 4 to 12 points below the last ink, showing that its height follows the
        // content.
        Assert.InRange(one.Height - lastInk, 4, 12);

        // The black header row spans the content width (page less 6 pt margins) ...
        var header = Enumerable.Range(0, one.Height).First(y => Enumerable.Range(6, 192).All(x => Dark(one, x, y) && Dark(one, x, y + 3)));
        Assert.False(Dark(one, 3, header + 2) || Dark(one, 201, header + 2));
        // ... with its title column on the right and the 65 pt price column on the left.
        var white = Enumerable.Range(6, 192).Where(x => Enumerable.Range(header, 14).Any(y => !Dark(one, x, y))).ToList();
        Assert.Contains(white, x => x > 170);
        Assert.Contains(white, x => x < 40);
        Assert.DoesNotContain(white, x => x is > 110 and < 150);
    }
}
