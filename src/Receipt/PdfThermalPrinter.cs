/*
 * Prints a PDF on a Windows printer as a single hard-edged black-and-white image. Print renders
 * the PDF with PDFtoImage at the given dpi, moves the Skia bitmap into a 24-bit GDI+ bitmap
 * through an in-memory PNG, and thresholds every pixel to pure black or white. It sizes the paper
 * to the image, and the PrintPage handler draws the image once at its physical size, so each
 * rendered pixel covers 1/dpi inch on paper.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using PDFtoImage;
using SkiaSharp;

namespace Kiosk.Bridge.Receipt;

/// <summary>Renders a PDF to 1-bit monochrome and sends it to a Windows printer.</summary>
public static class PdfThermalPrinter
{
    public const int DefaultDpi = 180;

    public static void Print(byte[] pdfBytes, string printerName, string jobName, int dpi = DefaultDpi)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new ArgumentException("Printer name is empty.", nameof(printerName));

        using var skBitmap = Conversion.ToImage(pdfBytes, options: new RenderOptions(Dpi: dpi));

        using var gdiBitmap = SkBitmapToGdiBitmap(skBitmap);
        using var mono = ThresholdToBlackAndWhite(gdiBitmap);

        using var doc = new PrintDocument();
        doc.PrinterSettings = new PrinterSettings { PrinterName = printerName };
        doc.DocumentName = jobName;

        // Validity is checked after the printer name is set, so a missing or misspelled printer
        // fails here before any page setup.
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException($"Printer '{printerName}' was not found or is not valid.");

        // Paper sizes are in hundredths of an inch: a 512-pixel-wide image at 180 dpi gives 512 /
        // 180 × 100 ≈ 284.4, rounded to 284.
        var widthHundredthsInch = (int)Math.Round(mono.Width / (double)dpi * 100.0);
        var heightHundredthsInch = (int)Math.Round(mono.Height / (double)dpi * 100.0);

        doc.DefaultPageSettings.PaperSize = new PaperSize("Receipt", widthHundredthsInch, heightHundredthsInch);
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.OriginAtMargins = false;

        doc.PrintPage += (_, e) =>
        {
            if (e.Graphics is null) return;

            // Nearest-neighbor sampling, a half-pixel offset and no smoothing stop the thresholded
            // pixels from being blended back into gray when scaled to printer resolution.
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

            // A printer Graphics uses hundredths of an inch by default, so this size matches the
            // paper size computed above.
            e.Graphics.DrawImage(
                mono,
                0, 0,
                mono.Width * 100f / dpi,
                mono.Height * 100f / dpi);

            e.HasMorePages = false;
        };

        doc.Print();
    }

    /// <summary>
    /// The PNG round trip hands the pixels to GDI+. The Clone gives a copy that doesn't depend on
    /// the stream, which a stream-loaded Bitmap needs kept open, and it fixes the 3-bytes-per-pixel
    /// layout that ThresholdToBlackAndWhite assumes.
    /// </summary>
    private static Bitmap SkBitmapToGdiBitmap(SKBitmap skBitmap)
    {
        using var image = SKImage.FromBitmap(skBitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var memStream = new MemoryStream(data.ToArray());
        using (var src = new Bitmap(memStream))
        {
            return src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format24bppRgb);
        }
    }

    /// <summary>Force a pure black/white bitmap to avoid anti-aliased gray pixels.</summary>
    private static Bitmap ThresholdToBlackAndWhite(Bitmap source, byte threshold = 190)
    {
        var w = source.Width;
        var h = source.Height;

        var result = new Bitmap(w, h, PixelFormat.Format24bppRgb);

        var srcData = source.LockBits(
            new Rectangle(0, 0, w, h),
            ImageLockMode.ReadOnly,
            PixelFormat.Format24bppRgb);
        var dstData = result.LockBits(
            new Rectangle(0, 0, w, h),
            ImageLockMode.WriteOnly,
            PixelFormat.Format24bppRgb);

        try
        {
            var srcStride = srcData.Stride;
            var dstStride = dstData.Stride;
            // Rows are addressed by Stride, which can include padding past w × 3 bytes. Padding
            // bytes in dstBuf stay zero.
            var srcBuf = new byte[srcStride * h];
            var dstBuf = new byte[dstStride * h];

            System.Runtime.InteropServices.Marshal.Copy(srcData.Scan0, srcBuf, 0, srcBuf.Length);

            for (var y = 0; y < h; y++)
            {
                var srcRow = y * srcStride;
                var dstRow = y * dstStride;
                for (var x = 0; x < w; x++)
                {
                    var si = srcRow + x * 3;
                    // 24bpp pixels are stored as blue, green, red, hence the reversed offsets.
                    var r = srcBuf[si + 2];
                    var g = srcBuf[si + 1];
                    var b = srcBuf[si];

                    // These are Rec. 601 luma weights. With a threshold of 190, mid-gray 128 turns
                    // black and light gray 200 turns white.
                    var lum = 0.299 * r + 0.587 * g + 0.114 * b;
                    var v = lum < threshold ? (byte)0 : (byte)255;

                    var di = dstRow + x * 3;
                    dstBuf[di] = v;
                    dstBuf[di + 1] = v;
                    dstBuf[di + 2] = v;
                }
            }

            System.Runtime.InteropServices.Marshal.Copy(dstBuf, 0, dstData.Scan0, dstBuf.Length);
        }
        finally
        {
            // Both bitmaps are unlocked even if a copy throws.
            source.UnlockBits(srcData);
            result.UnlockBits(dstData);
        }

        return result;
    }
}
