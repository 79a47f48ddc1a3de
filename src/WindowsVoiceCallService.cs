/*
 * Implements IVoiceCallService by logging each request's text and language code as
 * "windows-tts-speak", then passing the request unchanged to WindowsTtsHelper.SpeakAsync.
 */
namespace Kiosk.Bridge;

/// <summary>پیاده‌سازی فراخوانی صوتی با SAPI ویندوز.</summary>
public sealed class WindowsVoiceCallService : IVoiceCallService
{
    private readonly IBridgeLogger _log;

    public WindowsVoiceCallService(IBridgeLogger log)
    {
        _log = log;
    }

    public Task SpeakAsync(string text, string languageCode, CancellationToken cancellationToken = default)
    {
        _log.Info("windows-tts-speak", new { text, languageCode });
        return WindowsTtsHelper.SpeakAsync(text, languageCode, cancellationToken);
    }
}
