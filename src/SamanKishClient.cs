using System.Globalization;
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;

namespace Kiosk.Bridge;

/// <summary>
/// Drives one card sale on a SamanKish terminal over LAN through the PcPos library, turning its
/// event callbacks into a single awaitable result.
/// </summary>
public class SamanKishClient
{
    private readonly DeviceConfig _config;

    public SamanKishClient(DeviceConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    /// <summary>
    /// Only LAN is accepted; orderId is not sent to the terminal. Returns a failed result for setup
    /// errors, but throws on timeout or cancellation.
    /// </summary>
    public async Task<SamanKishSaleResult> SaleAsync(long amount, string orderId, CancellationToken ct = default)
    {
        if (_config.Psp is null)
            throw new InvalidOperationException("PSP config is missing for SamanKish PCPOS");

        var p = _config.Psp;

        if (!string.Equals(p.ConnectionType, "LAN", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"ConnectionType={p.ConnectionType} پشتیبانی نمی‌شود.");

        if (string.IsNullOrWhiteSpace(p.Ip))
            throw new InvalidOperationException("IP برای LAN مشخص نشده است");

        // Task to wait for response
        var tcs = new TaskCompletionSource<SamanKishSaleResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        PcPosFactory? pcpos = null;
        try
        {
            pcpos = new PcPosFactory();
            if (!pcpos.SetLan(p.Ip))
                throw new InvalidOperationException("Cannot connect to LAN device.");

            // Logic for card swipe
            var cardSwipedFlag = false;
            // The purchase itself is sent only after this flag flips; the sending thread gives up
            // once the sale has ended (result, timeout or cancellation) without a swipe.
            pcpos.CardSwiped += delegate(PosResult cardInfo) { cardSwipedFlag = true; };

            // Event که هر بار که پاسخ سرپُز میاید هندل می‌شود
            SSPPosResultReceivedDelegate? handler = null;
            handler = (result) =>
            {
                try
                {
                    // Only response code "00" counts as approved; any other code, or null, is
                    // reported as a failure with the code in Error.
                    var approved = result.ResponseCode == "00";
                    var r = new SamanKishSaleResult
                    {
                        Approved = approved,
                        RsCode = result.ResponseCode,
                        Rrn = result.RRN,
                        CardMasked = result.CardNumberMask,
                        PaidAmount = result.PaidAmount,
                        RawResponse = result.ResponseDescription,
                        Error = approved ? null : $"RS={result.ResponseCode ?? "??"}"
                    };

                    // RS 04 at this stage can be err in initializing; wait for the actual response
                    if (result.ResponseCode != "04")
                        tcs.TrySetResult(r);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
                finally
                {
                    // هندلر را آزاد می‌کنیم
                    if (pcpos != null && tcs.Task.IsCompleted)
                        pcpos.PosResultReceived -= handler;
                }
            };

            // The handler detaches itself after the first non-"04" response, so at most one final
            // result is delivered per sale.
            pcpos.PosResultReceived += handler;

            //initialize pcpos with swiper input
            pcpos.Initialization(ResponseLanguage.Farsi, 30000, asyncType: AsyncType.NonAsync);
            // پیام آماده‌سازی را به کارتخوان می‌فرستیم
            pcpos.PosStarterPurchaseInit();
            // load the transaction to pcpos
            new Thread(() =>
                {
                    // wait till the card is swiped
                    while (!cardSwipedFlag)
                    {
                        if (tcs.Task.IsCompleted) return;
                        Thread.Sleep(50);
                    }

                    // Runs on a plain thread after the swipe; an exception thrown here fails the task.
                    try
                    {
                        pcpos.PosStarterPurchase(
                            amount: amount.ToString(CultureInfo.InvariantCulture),
                            TraceNo: "",
                            requestID: "",
                            merchantRefNo: "",
                            fixedCurrency: 0,
                            terminalNo: p.TerminalId,
                            merchantNo: "",
                            loyaltyId: null
                        );
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                })
                .Start();
        }
        catch (Exception e)
        {
            // Setup failures come back as an unapproved result rather than an exception, unlike
            // timeouts below.
            return new SamanKishSaleResult
            {
                Approved = false,
                Error = "Error while sending transaction to SamanKish PCPOS: " + e.Message,
                RawResponse = e.ToString()
            };
        }

        // Cancellation completes the task as cancelled, so the final await throws
        // OperationCanceledException.
        using var reg = ct.Register(() => { tcs.TrySetCanceled(ct); });

        // Sharing ct means cancelling also ends the delay early; the IsCompleted check keeps that
        // case from being reported as a timeout.
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(120), ct);
        var completed = await Task.WhenAny(tcs.Task, timeoutTask);

        // The timeout also ends the task, so the sending thread stops waiting for a swipe.
        if (completed == timeoutTask && !tcs.Task.IsCompleted)
            tcs.TrySetException(new TimeoutException("No response from SamanKish PCPOS within timeout."));

        var result = await tcs.Task;
        return result;
    }

    public class SamanKishSaleResult
    {
        public bool Approved { get; set; }
        public string? RsCode { get; set; }
        public string? Rrn { get; set; }
        public string? CardMasked { get; set; }
        public string? RawResponse { get; set; }
        public string? Error { get; set; }
        public string? PaidAmount { get; set; }
    }
}
