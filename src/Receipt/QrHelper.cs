using System.Drawing.Imaging;
using QRCoder;

namespace Kiosk.Bridge.Receipt;

/// <summary>Tiny wrapper that produces a PNG byte[] for a QR code.</summary>
public static class QrHelper
{
    public static byte[] Generate(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        using var qr = new QRCode(data);
        // At 10 pixels per module a version-1 QR code (21 modules) plus its quiet zone comes out a
        // few hundred pixels square. Error-correction level Q can recover about 25% damage.
        using var bmp = qr.GetGraphic(pixelsPerModule: 10);

        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
