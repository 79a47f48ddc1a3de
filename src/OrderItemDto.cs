namespace Kiosk.Bridge;

/// <summary>
/// One order line; UnitPrice is in rials.
/// </summary>
public record OrderItemDto(string? Title, int Qty, long UnitPrice);
