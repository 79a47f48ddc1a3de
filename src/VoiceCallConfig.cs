namespace Kiosk.Bridge;

/// <summary>
/// تنظیمات اعلام صوتی شماره نوبت؛ یک پروفایل برای هر زبان.
/// </summary>
public record VoiceCallConfig
{
    public bool Enabled { get; set; }
    public string? DefaultLanguage { get; set; }
    public List<VoiceLanguageProfile> Profiles { get; set; } = new();
}
