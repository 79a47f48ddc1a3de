namespace Kiosk.Bridge;

/// <summary>
/// The device's whole configuration, saved by ConfigStore as config.json.
/// </summary>
public record DeviceConfig
{
    public string? CustomerPrinter { get; set; }
    public string? CashierPrinter { get; set; }
    public bool TaxEnabled { get; set; }
    public string? StoreAddress { get; set; }
    public string? StorePhone { get; set; }
    public PspConfig Psp { get; set; } = new();
    public BrowserConfig Browser { get; set; } = new();
    public ActivationConfig Activation { get; set; } = new();
    /// <summary>
    /// UI settings received at activation; null until the device is activated.
    /// </summary>
    public UiConfig? Ui { get; set; }
    public VoiceCallConfig? VoiceCall { get; set; }
}
