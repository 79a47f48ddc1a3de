/*
 * Immutable records that carry data for diagnostics, saving and loading raw content, printing,
 * orders and configuration updates. Positional records take every value through the constructor,
 * while the property-style records use init-only setters, so any member left out of an object
 * initializer keeps its default.
 */
namespace Kiosk.Bridge
{
    // ───────── Controle/diagnóstico ─────────
    public record PingWriteRequest(string Name);
    public record TestPrintRequest(string Mode);
    public record CheckStagesRequest(string Mode);
    /// <summary>
    /// Stages is typed as object[], so entries can have any shape and readers must check each one's
    /// runtime type.
    /// </summary>
    public record CheckStagesResponse(object[] Stages);             // flexível

    // ───────── Persistência (compat v2) ─────────
    public record SaveRequest(string RawContent);                   // body JSON {"RawContent": "..."}
    public record LoadResponse(string RawContent, string FilePath); // compat
    public record SavePathRequest(string FilePath, string RawContent);

    // ───────── Impressão ─────────
    public record PrinterInfo(string Name, string Port, bool IsLocal, bool IsDefault);
    /// <summary>
    /// Omitted arguments mean one copy, 180 dpi and "auto" density; Orientation defaults to null.
    /// </summary>
    public record PrintOptions(int Copies = 1, string Orientation = null, int Dpi = 180, string Density = "auto");
    public record PrintHtmlRequest(string Id, string Html, string Printer, PrintOptions Options);
    /// <summary>
    /// Every property is nullable, so this one shape can describe different kinds of block, each
    /// setting only the fields it uses.
    /// </summary>
    public record CustomerReceiptBlock
    {
        public string? Type { get; init; }
        public int? Labels { get; init; }
        public string? Text { get; init; }
        public string? Value { get; init; }
        public int? Width { get; init; }
        public int? Height { get; init; }
        public string? Base64 { get; init; }
    }
    public record LabelSize(int? Widthmm, int? Heightmm, int? Gapmm);
    public record PrintTestRequest(string Html, string PrinterName, LabelSize LabelSize, string? Title, int? Copies);
    /// <summary>
    /// The lowercase positional values are separate from the init properties; OrderNumber starts as
    /// an empty string rather than null.
    /// </summary>
    public record OrderDto(string id, string number, string createdAt, string channel, string displayNumber, string display)
    {
        public string OrderNumber { get; init; } = "";
        public string? OrderDate { get; init; }
        public string? StoreName { get; init; }
        public string? ServiceType { get; init; }
        public string? TableNumber { get; init; }
        public long TotalAmount { get; init; }
        public OrderItemDto[]? Items { get; init; }
    }
    public record PayWithOptionalOrder(long Amount, string OrderId, OrderDto Order);
    public record PrintRequest(string JobId, PrintPayload Customer, PrintPayload Cashier);

    public record PrintPayload(string Mode, string Data, int Copies = 1);
    public record PrintLine(string t, string o);
    public record CashierReceiptLine(string? label, string? qty, Amount? unitPrice, Amount? subtotal, Totals? totals);
    /// <summary>
    /// All three parts are nullable ints, and nothing here scales amount by decimals.
    /// </summary>
    public record Amount(int? amount, int? currency, int? decimals);
    public record Totals(object? total);

    /// <summary>
    /// Reference members without a default stay null when omitted; only TaxEnabled and VoiceCall
    /// are declared nullable.
    /// </summary>
    public record ConfigUpdateRequest
    {
        public string CustomerPrinter { get; init; }
        public string CashierPrinter { get; init; }
        public PspConfig Psp { get; init; }
        public BrowserConfig Browser { get; init; }
        public ActivationConfig Activation { get; init; }
        public bool? TaxEnabled { get; init; }
        public string StoreAddress { get; init; }
        public string StorePhone { get; init; }
        public VoiceCallConfig? VoiceCall { get; init; }
    }
}
