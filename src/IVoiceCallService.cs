/*
 * Declares an asynchronous, cancellable operation that speaks text in a given language.
 */
namespace Kiosk.Bridge;

public interface IVoiceCallService
{
    Task SpeakAsync(string text, string languageCode, CancellationToken cancellationToken = default);
}
