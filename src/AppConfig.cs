/*
 * Holds settings records for the payment terminal, lock state, activation and branding, and
 * browser launch, each property carrying a default so a partly filled instance stays usable.
 */
namespace Kiosk.Bridge;

/// <summary>
/// As a record with settable properties, instances compare by value over every property yet can
/// still be changed in place.
/// </summary>
public record PspConfig
{
    public string Provider { get; set; } = "Irankish";
    public string DeviceModel { get; set; } = "PAX-Q80";
    public string TerminalId { get; set; } = "";
    public string MerchantId { get; set; } = "";
    public string DeviceSerial { get; set; } = "";
    public string ConnectionType { get; set; } = "LAN";
    /// <summary>
    /// Ip through UsbPath are nullable, so null means not set, as distinct from an empty string or
    /// zero.
    /// </summary>
    public string? Ip { get; set; }
    public int? Port { get; set; }
    public string? Com { get; set; }
    public int? Baud { get; set; }
    public string? UsbPath { get; set; }
    public bool MockMode { get; set; }
    public bool MockResult { get; set; } = true;
}

public record SecurityConfig
{
    public bool Locked { get; set; } = false;
    public string? LockMessage { get; set; }
}

public record ActivationConfig
{
    public bool Activated { get; set; }
    public string ActivationCode { get; set; } = "";
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Stays null until assigned, while the identifier strings above default to empty text instead.
    /// </summary>
    public DateTime? ActivatedAt { get; set; }
    public string StoreNameFa { get; set; } = "Kiosk Store";
    public string StoreNameEn { get; set; } = "Kiosk Store";
    public string StoreNameAr { get; set; } = "Kiosk Store";
    public string Language { get; set; } = "fa";
    public string ThemeColor { get; set; } = "#007bff";
    public string LogoImage { get; set; } = "Images/StoreImages/Logo_Kiosk.png";
    public string BackgroundImage { get; set; } = "Images/StoreImages/Background.jpg";
    public string StoreId { get; set; } = "";
}

public record BrowserConfig
{
    public string Browser { get; set; }    = "Edge";
    public string Url { get; set; }        = "https://kiosk-web.example/";
    public string ProfileDir { get; set; } = @"C:\KioskProfile";
    public bool KioskMode { get; set; }    = true;
    public bool AutoStart { get; set; }    = true;
}
