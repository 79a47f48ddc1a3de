/*
 * Holds the appearance settings a kiosk receives from the back office and keeps in
 * DeviceConfig.Ui.
 */
namespace Kiosk.Bridge;

/// <summary>
/// تنظیمات ظاهری کیوسک که از /api/device-ui دریافت می‌شود.
/// </summary>
public record UiConfig
{
    public string DeviceId { get; set; } = "";
    public UiStoreName StoreName { get; set; } = new();
    public string? Language { get; set; }
    public string? ThemeColor { get; set; }
    /// <summary>
    /// Cart and QR code default to shown, so an instance built without setting them displays both.
    /// </summary>
    public bool ShowCart { get; set; } = true;
    public bool ShowQRCode { get; set; } = true;
    public string? CategoryViewType { get; set; }
    public string? BackgroundImage { get; set; }
    public string? LogoImage { get; set; }
}
