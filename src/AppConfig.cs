namespace Kiosk.Bridge;

public record PspConfig
{
    public string Provider { get; set; } = "Irankish";
    public string DeviceModel { get; set; } = "PAX-Q80";
    public string TerminalId { get; set; } = "";
    public string MerchantId { get; set; } = "";
    public string DeviceSerial { get; set; } = "";
    public string ConnectionType { get; set; } = "LAN";
    /// <summary>
    /// Ip, Port, Com, Baud and UsbPath are nullable; each applies to one ConnectionType.
    /// </summary>
    public string? Ip { get; set; }
    public int? Port { get; set; }
    public string? Com { get; set; }
    public int? Baud { get; set; }
    public string? UsbPath { get; set; }
    public bool MockMode { get; set; }
    /// <summary>
    /// Used only when MockMode is true; defaults to true, so a mock run succeeds unless this is set
    /// false.
    /// </summary>
    public bool MockResult { get; set; } = true;
}

public record SecurityConfig
{
    public bool Locked { get; set; } = false;
    public string? LockMessage { get; set; }
}
