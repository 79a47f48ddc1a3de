namespace Kiosk.Bridge;

/// <summary>
/// A payment failure as the kiosk page sees it: Code is one of BridgeErrorCodes.
/// </summary>
public record BridgeError(string Code, string Message, string? RsCode);
