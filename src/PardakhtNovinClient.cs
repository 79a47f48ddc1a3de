/*
 * Runs a card sale on a PardakhtNovin terminal over LAN through the Intek PCPOS library and turns
 * the terminal's reply into a PardakhtNovinSaleResult. SaleAsync sets up a new PCPOS object from
 * the PSP settings, attaches a one-shot GetResponse handler, sends the transaction, then waits on
 * a TaskCompletionSource that the handler completes. The handler reads the RS, RN and PN fields
 * with ExtractField, which tries KEY=VALUE lines before a tag-plus-length layout. The wait ends
 * with whichever comes first: the handler's result, cancellation, or a 120-second timeout.
 */
using System.Globalization;
using Intek.PcPosLibrary;

namespace Kiosk.Bridge;

public class PardakhtNovinClient
{
    private readonly DeviceConfig _config;

    /// <summary>
    /// Returns the value for a tag, or null when the message is empty or no form of the tag yields
    /// a value. In the first pass, a trimmed line that starts with the tag returns everything after
    /// its first '=', so "RS=00" gives "00"; a line ending right at its '=' is skipped.
    /// </summary>
    private static string? ExtractField(string msg, string tag)
    {
        if (string.IsNullOrEmpty(msg))
            return null;

        // 1) تلاش برای پیدا کردن فرمت KEY=VALUE در خطوط جدا
        var lines = msg.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var lineRaw in lines)
        {
            var line = lineRaw.Trim();
            if (line.Length == 0)
                continue;

            if (line.StartsWith(tag, StringComparison.OrdinalIgnoreCase))
            {
                var idx = line.IndexOf('=');
                if (idx >= 0 && idx + 1 < line.Length)
                    return line.Substring(idx + 1).Trim();
            }
        }

        // 2) فرمت فیلد بدنه PardakhtNovin (TAGLEN + value)
        var pos = msg.IndexOf(tag, StringComparison.Ordinal);
        // The offsets assume a two-character tag such as RS, RN or PN, followed by three length
        // digits. In "RS00200" the tag is at 0, "002" gives length 2, and the value is "00".
        if (pos < 0 || pos + 5 > msg.Length)
            return null;

        var lenStr = msg.Substring(pos + 2, 3);
        if (!int.TryParse(lenStr, out var len))
            return null;

        var valStart = pos + 5;
        // A declared length that runs past the end is clipped to the remaining characters; a zero
        // or negative length gives null.
        if (valStart + len > msg.Length)
            len = msg.Length - valStart;

        if (len <= 0)
            return null;

        return msg.Substring(valStart, len);
    }

    public PardakhtNovinClient(DeviceConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// ارسال تراکنش فروش به PardakhtNovin LAN
    /// amount: مبلغ به ریال
    /// orderId: فعلاً استفاده‌ای ندارد ولی برای سازگاری تابع نگه می‌داریم
    /// </summary>
    public async Task<PardakhtNovinSaleResult> SaleAsync(
        long amount,
        string orderId,
        CancellationToken ct = default)
    {
        if (_config.Psp is null)
            throw new InvalidOperationException("PSP config is missing for PardakhtNovin");

        var p = _config.Psp;

        var pcpos = new PCPOS();

        // Only LAN is accepted; any other ConnectionType, including null, throws before a handler
        // is attached or anything is sent. A missing port becomes 0.
        if (string.Equals(p.ConnectionType, "LAN", StringComparison.OrdinalIgnoreCase))
        {
            pcpos.ConnectionType = PCPOS.cnType.Lan;
            pcpos.Ip = p.Ip;
            pcpos.Port = p.Port ?? 0;
        }
        else
        {
            throw new NotSupportedException("PardakhtNovin: فقط ConnectionType=LAN فعلاً پشتیبانی می‌شود.");
        }

        // مبلغ به ریال
        pcpos.Amount = amount.ToString(CultureInfo.InvariantCulture);

        // TerminalID اگر در کانفیگ ست شده باشد
        if (!string.IsNullOrWhiteSpace(p.TerminalId))
            pcpos.TerminalID = p.TerminalId;

        // RunContinuationsAsynchronously keeps the code awaiting this task from running inline on
        // the thread that raises GetResponse.
        var tcs = new TaskCompletionSource<PardakhtNovinSaleResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        void handler(string raw)
        {
            try
            {
                string parsed = "";
                try
                {
                    // If parsing throws or yields null, parsed stays empty and the raw string is
                    // searched instead.
                    parsed = pcpos.Response?.GetParsedResp(raw) ?? "";
                }
                catch
                {
                    // اگر GetParsedResp نشد، پایین‌تر از raw استفاده می‌کنیم
                }

                // بررسی نشانه‌های خطا در متن parsed
                var okFromText = true;
                if (!string.IsNullOrEmpty(parsed))
                {
                    var low = parsed.ToLowerInvariant();
                    if (low.Contains("error") || low.Contains("failed") || low.Contains("ناموفق"))
                        okFromText = false;
                }

                // انتخاب متن خام برای پیدا کردن فیلدها
                var src = string.IsNullOrEmpty(parsed) ? (raw ?? "") : parsed;

                // --- استخراج فیلدها از TAGLEN / KEY=VALUE ---

                var rs = ExtractField(src, "RS");
                // Only an exact "00" or "00200" counts as approved. A missing RS field gives the
                // Error "RS=??".
                var approved = rs == "00" || rs == "00200";

                var rrn = ExtractField(src, "RN");
                var maskedPan = ExtractField(src, "PN");

                var result = new PardakhtNovinSaleResult
                {
                    Approved = approved,
                    Amount = amount,
                    RsCode = rs,
                    RawResponse = src,
                    Rrn = string.IsNullOrWhiteSpace(rrn) ? null : rrn,
                    CardMasked = string.IsNullOrWhiteSpace(maskedPan) ? null : maskedPan,

                    Error = approved ? null : $"RS={rs ?? "??"}"
                };

                // TrySetResult and TrySetException do nothing if cancellation has already
                // completed the task, so the first outcome wins.
                tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
            finally
            {
                // هندلر را از event جدا کن تا دوباره event نیاید
                pcpos.GetResponse -= handler;
            }
        }

        // ثبت event
        pcpos.GetResponse += handler;

        // ارسال تراکنش
        try
        {
            pcpos.send_transaction();
        }
        catch (Exception ex)
        {
            // On a send failure the handler is detached before rethrowing, because the caller gets
            // this exception instead of the task.
            pcpos.GetResponse -= handler;
            throw new InvalidOperationException("Error while sending transaction to PardakhtNovin", ex);
        }

        // timeout داخلی مثل SEPEHR
        using var ctReg = ct.Register(() =>
        {
            // در صورت دستوری کنسل کردن
            tcs.TrySetCanceled(ct);
        });

        // Task.Delay shares the token, so cancellation ends both tasks. Then tcs is already
        // cancelled, and the await below throws an OperationCanceledException rather than the
        // timeout.
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(120), ct);
        var done = await Task.WhenAny(tcs.Task, timeoutTask);

        // A timeout throws without completing tcs. The IsCompleted check lets a reply that arrived
        // by then still be returned.
        if (done == timeoutTask && !tcs.Task.IsCompleted)
            throw new TimeoutException("No response from POS (PardakhtNovin) within timeout.");

        var res = await tcs.Task;
        return res;
    }

    /// <summary>
    /// Amount echoes the requested amount rather than a value read from the terminal. RawResponse
    /// holds the text that was searched, which is the parsed text if there was any, otherwise the
    /// raw reply.
    /// </summary>
    public class PardakhtNovinSaleResult
    {
        public bool Approved { get; set; }
        public long Amount { get; set; }
        public string? RsCode { get; set; }
        public string? Rrn { get; set; }
        public string? CardMasked { get; set; }
        public string? RawResponse { get; set; }
        public string? Error { get; set; }
    }
}
