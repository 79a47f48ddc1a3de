/*
 * Sends a sale to an HTTP bridge service instead of driving a terminal directly. SaleAsync posts
 * the terminal IP, TerminalId, port and amount as JSON to the /sale/ endpoint under the configured
 * URL, then reads a SepehrSaleResult back from the service. Missing configuration throws, while
 * any failure in the HTTP exchange comes back as an unapproved result.
 */
using System.Net.Http.Json;

namespace Kiosk.Bridge;

public class SepehrBridgeClient
{
    private readonly HttpClient _client;
    private readonly string _apiUrl;
    private readonly DeviceConfig _config;

    public SepehrBridgeClient(DeviceConfig config, string apiUrl)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _client = new HttpClient();
        _apiUrl = apiUrl.TrimEnd('/');
    }

    public async Task<SepehrSaleResult> SaleAsync(
        long? amountOverride = null,
        string? orderIdOverride = null,
        CancellationToken ct = default)
    {
        if (_config.Psp is null)
            throw new InvalidOperationException("PSP config is missing for Sepehr");

        // PSP config
        var psp = _config.Psp;

        // These checks throw before any request is made. A missing port is sent as null.
        var terminalIp = psp.Ip ?? throw new InvalidOperationException("IP کارتخوان در DeviceConfig تنظیم نشده است");
        var terminalId = psp.TerminalId ?? throw new InvalidOperationException("TerminalID در DeviceConfig تنظیم نشده است");

        var merchantId = "";
        var port = psp.Port;
        // A null amount is sent as 0. orderId and merchantId are always sent as empty strings.
        var amount = amountOverride ?? 0;
        var orderId = "";

        var payload = new
        {
            ip = terminalIp,
            amount = amount,
            orderId = orderId,
            terminalId = terminalId,
            merchantId = merchantId,
            port = port
        };

        try
        {
            var resp = await _client.PostAsJsonAsync(_apiUrl + "/sale/", payload, ct);
            resp.EnsureSuccessStatusCode();
            var res = await resp.Content.ReadFromJsonAsync<SepehrSaleResult>(cancellationToken: ct);
            if (res is null)
                throw new InvalidOperationException("پاسخ سرویس SEPEHR خالی بود");
            return res;
        }
        catch (Exception ex)
        {
            // Every exception from the try ends here as Approved=false with its message, including
            // a non-success status, an empty body and cancellation. Callers must check Approved
            // rather than catch.
            return new SepehrSaleResult
            {
                Approved = false,
                Amount = amount,
                Error = ex.Message,
                RawResponse = ex.ToString()
            };
        }
    }

    public class SepehrSaleResult
    {
        public bool Approved { get; set; }
        public long Amount { get; set; }
        public string? RsCode { get; set; }
        public string? Rrn { get; set; }
        public string? CardMasked { get; set; }
        public string? RawResponse { get; set; }
        public string? Error { get; set; }
        public string? PaidAmount { get; set; }
    }
}
