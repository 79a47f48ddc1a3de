/*
 * Holds fixed string codes naming outcome and failure kinds, such as cancellation, card, PIN,
 * amount-limit and communication errors. Each value is its own name written in upper snake case.
 */
namespace Kiosk.Bridge;

public static class BridgeErrorCodes
{
    public const string None = "NONE";
    public const string Unknown = "UNKNOWN";
    public const string Cancelled = "CANCELLED";
    public const string InvalidTransaction = "INVALID_TRANSACTION";
    public const string CommunicationError = "COMMUNICATION_ERROR";
    public const string InsufficientFunds = "INSUFFICIENT_FUNDS";
    public const string CardExpired = "CARD_EXPIRED";
    public const string IncorrectPin = "INCORRECT_PIN";
    public const string InvalidCard = "INVALID_CARD";
    public const string TerminalNotAllowed = "TERMINAL_NOT_ALLOWED";
    public const string AmountLimitExceeded = "AMOUNT_LIMIT_EXCEEDED";
}
