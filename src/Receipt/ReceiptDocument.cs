/*
 * Builds a right-to-left receipt as a QuestPDF document from an order and print options. Compose
 * lays out one page of configured width and open height: a store header, the order number and
 * service type, a Persian-calendar timestamp with an optional table, an item table, a totals box
 * and, for customer copies, a card/RRN line and a QR code. Numbers are shown with Persian digits
 * through ToPersianDigits. Tax and the grand total are derived from the order total. All inputs
 * are fixed at construction, so repeated Compose calls render the same receipt.
 */
using System.Text;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Kiosk.Bridge.Receipt;

public class ReceiptDocument : IDocument
{
    private readonly OrderDto _order;
    private readonly ReceiptPrintOptions _options;
    /// <summary>
    /// Captured once so every Compose call prints the same time; when no time is passed in, it is
    /// the local time at construction.
    /// </summary>
    private readonly DateTime _printedAt;

    private const string SiteUrl = "https://shop.example";

    /// <summary>
    /// Converts millimetres to PDF points at about 2.834 points per millimetre, so 80 mm paper
    /// gives 226.72 points.
    /// </summary>
    private static float Mm(float value)
    {
        return value * 2.834f;
    }

    public ReceiptDocument(OrderDto order, ReceiptPrintOptions options, DateTime? printedAt = null)
    {
        _order = order;
        _options = options;
        _printedAt = printedAt ?? DateTime.Now;
    }

    /// <summary>
    /// Ten percent of the order total, rounded to a whole unit with halves rounded away from zero.
    /// For example, a total of 12,345 gives 1,234.5, which becomes 1,235. The value is zero when
    /// tax is disabled.
    /// </summary>
    private long Tax => _options.TaxEnabled
        ? (long)Math.Round(_order.TotalAmount * 0.10m, MidpointRounding.AwayFromZero)
        : 0L;

    /// <summary>
    /// Continuing that example, 12,345 + 1,235 = 13,580; when tax is off this equals the order
    /// total.
    /// </summary>
    private long GrandTotal => _order.TotalAmount + Tax;

    /// <summary>
    /// Maps the three known service codes to Persian labels; any other value, null included, gives
    /// an empty label.
    /// </summary>
    private string ServiceType => _order.ServiceType switch
    {
        "dine-in" => "سرو در سالن",
        "takeaway" => "بیرون‌بر",
        "delivery" => "ارسال",
        _ => ""
    };

    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

    /// <summary>
    /// Indexed by digit value, so the character at position n is the Persian form of n.
    /// </summary>
    private static readonly char[] PersianDigits =
        { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };

    /// <summary>
    /// Replaces only ASCII 0 to 9 and leaves every other character unchanged, including commas,
    /// slashes, colons and letters, so "1,250" keeps its comma. Null or empty input is returned as
    /// is.
    /// </summary>
    private static string ToPersianDigits(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        var sb = new StringBuilder(input.Length);
        foreach (char c in input)
            sb.Append(c is >= '0' and <= '9' ? PersianDigits[c - '0'] : c);
        return sb.ToString();
    }

    /// <summary>
    /// Groups thousands with commas under the invariant culture before the digits are converted, so
    /// 1250000 becomes 1,250,000 and then its Persian-digit form.
    /// </summary>
    private static string FormatAmount(long value) =>
        ToPersianDigits(value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));

    private static string FormatQty(int value) =>
        ToPersianDigits(value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Reads each part through PersianCalendar rather than the Gregorian fields of the DateTime. It
    /// pads them as yyyy/MM/dd HH:mm and then converts the digits. Seconds are not shown.
    /// </summary>
    private static string ToPersianDateTime(DateTime date)
    {
        var pc = new System.Globalization.PersianCalendar();
        string result =
            $"{pc.GetYear(date):0000}/{pc.GetMonth(date):00}/{pc.GetDayOfMonth(date):00} {pc.GetHour(date):00}:{pc.GetMinute(date):00}";
        return ToPersianDigits(result);
    }

    /// <summary>
    /// Encodes the text at error-correction level Q and returns PNG bytes with each module drawn 10
    /// pixels wide. The generator and QR data are disposed once the bytes are produced.
    /// </summary>
    private byte[] GenerateQrCode(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        var qrCode = new PngByteQRCode(data);
        return qrCode.GetGraphic(10);
    }

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            // Continuous size fixes only the width, so the page grows in height to fit every item
            // instead of breaking onto new pages.
            page.ContinuousSize(Mm(_options.PaperWidthMm));
            page.Margin(6);

            page
                .DefaultTextStyle(x => x
                    .FontFamily("Vazirmatn")
                    .FontSize(9)
                    .FontColor(Colors.Black));

            // With right-to-left flow, the first item in a row sits at the right edge, so
            // AlignLeft pushes the second item to the far side.
            page
                .Content()
                .ContentFromRightToLeft()
                .Column(col =>
                {
                    col.Spacing(4);

                    col.Item().Column(header =>
                    {
                        // Falls back to a fixed Persian store name when the order's name is null,
                        // empty or only whitespace.
                        string storeName = string.IsNullOrWhiteSpace(_order.StoreName) ? "فروشگاه شما" : _order.StoreName;

                        header.Item()
                            .AlignCenter()
                            .Text(storeName)
                            .FontSize(15);

                        // Phone and address lines appear only when set. The phone is converted to
                        // Persian digits; the address is printed as given.
                        if (!string.IsNullOrEmpty(_options.StorePhone))
                        {
                            header.Item()
                                .AlignCenter()
                                .PaddingTop(1)
                                .Text(ToPersianDigits(_options.StorePhone))
                                .FontSize(8);
                        }

                        if (!string.IsNullOrEmpty(_options.StoreAddress))
                        {
                            header.Item()
                                .AlignCenter()
                                .Text(_options.StoreAddress)
                                .FontSize(8);
                        }
                    });

                    col.Item()
                        .PaddingTop(2)
                        .LineHorizontal(1)
                        .LineColor(Colors.Black);

                    col.Item().Row(r =>
                    {
                        r.RelativeItem()
                            .Text($"شماره: {ToPersianDigits(_order.OrderNumber)}");

                        r.RelativeItem()
                            .AlignLeft()
                            .Text(ServiceType);
                    });

                    col.Item().Row(r =>
                    {
                        r.RelativeItem()
                            .Text(ToPersianDateTime(_printedAt));

                        // Without a table number, this row holds only the timestamp.
                        if (!string.IsNullOrEmpty(_order.TableNumber))
                        {
                            r.RelativeItem()
                                .AlignLeft()
                                .Text($"میز: {ToPersianDigits(_order.TableNumber)}");
                        }
                    });

                    col.Item()
                        .PaddingVertical(2)
                        .LineHorizontal(0.75f)
                        .LineColor(Colors.Grey.Lighten2);

                    // These column widths, a flexible title plus 28 and 65 points, are repeated in
                    // each item row below so values line up under their headings.
                    col.Item()
                        .Background(Colors.Black)
                        .Padding(4)
                        .Row(row =>
                        {
                            row.RelativeItem()
                                .Text("عنوان")
                                .FontColor(Colors.White);

                            row.ConstantItem(28)
                                .AlignCenter()
                                .Text("تعداد")
                                .FontColor(Colors.White);

                            row.ConstantItem(65)
                                .AlignLeft()
                                .Text("قیمت")
                                .FontColor(Colors.White);
                        });

                    // A null item list still prints the header row, with no item rows beneath it.
                    foreach (var item in _order.Items ?? Enumerable.Empty<OrderItemDto>())
                    {
                        string title = item.Title ?? "";
                        // Titles longer than 40 characters are cut to their first 40. Each row
                        // shows quantity and unit price, not a line total.
                        if (title.Length > 40) title = title.Substring(0, 40);

                        col.Item()
                            .PaddingVertical(2)
                            .Row(row =>
                            {
                                row.RelativeItem()
                                    .Text(title);

                                row.ConstantItem(28)
                                    .AlignCenter()
                                    .Text(FormatQty(item.Qty));

                                row.ConstantItem(65)
                                    .AlignLeft()
                                    .Text(FormatAmount(item.UnitPrice));
                            });

                        col.Item()
                            .LineHorizontal(0.5f)
                            .LineColor(Colors.Grey.Lighten3);
                    }

                    // The subtotal, the optional tax row and the payable amount all come from the
                    // properties above, so the printed figures always add up.
                    col.Item()
                        .PaddingTop(6)
                        .Border(1)
                        .BorderColor(Colors.Black)
                        .Padding(6)
                        .Column(total =>
                        {
                            total.Spacing(2);

                            total.Item().Row(r =>
                            {
                                r.RelativeItem()
                                    .Text("جمع سفارش");

                                r.AutoItem()
                                    .Text($"{FormatAmount(_order.TotalAmount)} ریال");
                            });

                            if (_options.TaxEnabled)
                            {
                                total.Item().Row(r =>
                                {
                                    r.RelativeItem()
                                        .Text("مالیات بر ارزش‌افزوده");

                                    r.AutoItem()
                                        .Text($"{FormatAmount(Tax)} ریال");
                                });
                            }

                            total.Item()
                                .PaddingVertical(1)
                                .LineHorizontal(0.75f)
                                .LineColor(Colors.Black);

                            total.Item().Row(r =>
                            {
                                r.RelativeItem()
                                    .Text("قابل پرداخت")
                                    .FontSize(12);

                                r.AutoItem()
                                    .Text($"{FormatAmount(GrandTotal)} ریال")
                                    .FontSize(12);
                            });
                        });

                    // Printed only on customer copies when at least one of card or RRN is present;
                    // a missing value is shown as a dash.
                    if (_options.IsCustomerCopy)
                    {
                        if (!string.IsNullOrWhiteSpace(_options.CardMasked) ||
                            !string.IsNullOrWhiteSpace(_options.Rrn))
                        {
                            string card = string.IsNullOrWhiteSpace(_options.CardMasked) ? "-" : _options.CardMasked;
                            string rrn = string.IsNullOrWhiteSpace(_options.Rrn) ? "-" : _options.Rrn;

                            col.Item()
                                .PaddingTop(4)
                                .AlignLeft()
                                .Text($"Card: {card}   RRN: {rrn}")
                                .FontSize(8);
                        }
                    }

                    if (_options.IsCustomerCopy)
                    {
                        col.Item()
                            .PaddingTop(8)
                            .AlignCenter()
                            .Column(qr =>
                            {
                                // The encoded invoice address uses the raw order number with ASCII
                                // digits, while the caption below shows only the site address.
                                byte[] qrBytes = GenerateQrCode($"https://kiosk.shop.example/invoice/{_order.OrderNumber}");

                                qr.Item()
                                    .Width(75)
                                    .Image(qrBytes);

                                qr.Item()
                                    .PaddingTop(2)
                                    .Text(SiteUrl)
                                    .FontSize(7);
                            });
                    }

                    // The closing thanks line is printed on every copy.
                    col.Item()
                        .PaddingTop(6)
                        .AlignCenter()
                        .Text("با تشکر از خرید شما")
                        .FontSize(9);
                });
        });
    }
}
