namespace Kiosk.Bridge;

/// <summary>
/// Engine "file" plays the language's voice pack; any other engine speaks PhraseTemplate with Windows TTS.
/// </summary>
public record VoiceLanguageProfile
{
    public string? Language { get; set; }
    public string? Engine { get; set; } = "file";
    public bool PlayPreTone { get; set; } = true;
    public string? FilePackId { get; set; }
    public string? PhraseTemplate { get; set; }
}
