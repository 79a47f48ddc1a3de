namespace Kiosk.Bridge;

/// <summary>
/// نام فروشگاه به سه زبان.
/// </summary>
public record UiStoreName
{
    public string? Fa { get; set; }
    public string? En { get; set; }
    public string? Ar { get; set; }
}
