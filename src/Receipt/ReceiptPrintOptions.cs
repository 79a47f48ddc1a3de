namespace Kiosk.Bridge.Receipt;

/// <summary>
/// Per-print options for a receipt. Paper width defaults to 72 mm.
/// </summary>
public class ReceiptPrintOptions
{
    public bool IsCustomerCopy { get; init; }
    public bool TaxEnabled { get; init; }
    public float PaperWidthMm { get; init; } = 72f;
    public string? StoreAddress { get; init; }
    public string? StorePhone { get; init; }

    /// <summary>Card PAN mask as displayed by the POS (e.g. "1234****5678").</summary>
    public string? CardMasked { get; init; }

    /// <summary>RRN / transaction reference.</summary>
    public string? Rrn { get; init; }
}
