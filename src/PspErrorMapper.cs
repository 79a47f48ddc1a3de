/*
 * Turns a provider's response code and error text into a BridgeError for the kiosk page, grouping
 * several ISO 8583 codes under one category with a Persian message.
 */
namespace Kiosk.Bridge;

/// <summary>
/// Maps a terminal's response code (ISO 8583, as the Iranian switches send it) to a BridgeError.
/// A failure without a response code keeps the client's own error text.
/// </summary>
public static class PspErrorMapper
{
    public static BridgeError Map(string provider, string? rsCode, string? error)
    {
        // Blank or whitespace codes count as missing; others are trimmed so " 51" still matches.
        var rs = string.IsNullOrWhiteSpace(rsCode) ? null : rsCode.Trim();
        // A listed code picks its category; an unlisted one becomes Unknown as, for example,
        // "Sepehr: RS=99"; a missing one shows the provider and the client's error, or a generic
        // failure text when that is null too.
        var (code, message) = rs switch
        {
            "00" => (BridgeErrorCodes.None, "تراکنش موفق"),
            "17" => (BridgeErrorCodes.Cancelled, "تراکنش توسط مشتری لغو شد"),
            "12" or "13" or "30" => (BridgeErrorCodes.InvalidTransaction, "تراکنش نامعتبر است"),
            "14" or "15" or "41" or "43" or "56" or "62" => (BridgeErrorCodes.InvalidCard, "کارت نامعتبر است"),
            "33" or "54" => (BridgeErrorCodes.CardExpired, "تاریخ انقضای کارت گذشته است"),
            "51" => (BridgeErrorCodes.InsufficientFunds, "موجودی حساب کافی نیست"),
            "55" or "75" => (BridgeErrorCodes.IncorrectPin, "رمز کارت اشتباه است"),
            "57" or "58" => (BridgeErrorCodes.TerminalNotAllowed, "این تراکنش برای این پایانه مجاز نیست"),
            "61" or "65" => (BridgeErrorCodes.AmountLimitExceeded, "مبلغ از سقف مجاز بیشتر است"),
            "68" or "91" or "92" or "96" => (BridgeErrorCodes.CommunicationError, "خطا در ارتباط با سوئیچ"),
            null => (BridgeErrorCodes.Unknown, $"{provider}: {error ?? "پرداخت ناموفق"}"),
            _ => (BridgeErrorCodes.Unknown, $"{provider}: RS={rs}")
        };
        // The returned RsCode is the trimmed code, or null when none was given.
        return new BridgeError(code, message, rs);
    }
}
