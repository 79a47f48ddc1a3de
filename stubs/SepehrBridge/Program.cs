// Stand-in for the Sepehr bridge service (the HTTP service that drives the card terminal), for running Kiosk Bridge
// without a terminal. POST /sale/ answers like the terminal would: approved ("00") unless the environment variable
// SEPEHR_RESPONSE_CODE names another response code; the card read is PCPOS_CARD_NUMBER (default 6037991234567890),
// returned masked. Both settings are read on every request.
var app = WebApplication.CreateBuilder(args).Build();

// Each sale gets the next reference number, starting from a random 12-digit value.
var rrnSeq = Random.Shared.NextInt64(100_000_000_000, 900_000_000_000);

app.MapPost("/sale", (SaleRequest req) =>
{
    if (req.Amount <= 0) return Results.BadRequest(new { approved = false, amount = req.Amount, error = "amount must be greater than zero" });
    if (string.IsNullOrWhiteSpace(req.TerminalId)) return Results.BadRequest(new { approved = false, amount = req.Amount, error = "terminalId is required" });

    var code = Environment.GetEnvironmentVariable("SEPEHR_RESPONSE_CODE")?.Trim() is { Length: > 0 } c ? c : "00";
    var approved = code == "00";
    var rrn = Interlocked.Increment(ref rrnSeq).ToString("D12");
    var card = new string((Environment.GetEnvironmentVariable("PCPOS_CARD_NUMBER") is { Length: > 0 } p ? p : "6037991234567890")
        .Where(char.IsAsciiDigit).ToArray());
    var masked = card.Length > 10
        ? card[..6] + new string('*', card.Length - 10) + card[^4..]
        : new string('*', Math.Max(0, card.Length - 4)) + card[Math.Max(0, card.Length - 4)..];

    return Results.Ok(new SaleResult(
        Approved: approved,
        Amount: req.Amount,
        RsCode: code,
        Rrn: rrn,
        CardMasked: masked,
        RawResponse: $"terminal {req.Ip}:{req.Port} TID={req.TerminalId} RS={code} AMT={req.Amount} RRN={rrn} PAN={masked}",
        Error: approved ? null : $"RS={code}",
        PaidAmount: approved ? req.Amount.ToString() : null));
});

app.Run();

record SaleRequest(string? Ip, long Amount, string? OrderId, string? TerminalId, string? MerchantId, int? Port);

record SaleResult(bool Approved, long Amount, string RsCode, string Rrn, string CardMasked, string RawResponse, string? Error, string? PaidAmount);
