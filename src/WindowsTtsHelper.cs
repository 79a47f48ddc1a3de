/*
 * Speaks text through Windows SAPI, using an installed voice chosen by language. SpeakAsync
 * reduces the language code to two letters, then on a thread-pool task creates a synthesizer,
 * picks an enabled voice via PickVoiceForLanguage and speaks synchronously.
 */
using System.Speech.Synthesis;

namespace Kiosk.Bridge;

/// <summary>
/// فراخوانی TTS ویندوز.
/// </summary>
public static class WindowsTtsHelper
{
    public static Task SpeakAsync(string text, string languageCode, CancellationToken cancellationToken = default)
    {
        // Blank text completes at once without creating a synthesizer.
        if (string.IsNullOrWhiteSpace(text))
            return Task.CompletedTask;

        var lang = NormalizeLanguageCode(languageCode);

        // SpeechSynthesizer.Speak blocking است؛ در یک تسک جدا اجرا می‌کنیم.
        return Task.Run(() =>
        {
            // A new synthesizer is created per call and disposed after speaking. The token only
            // keeps the task from starting; it does not interrupt speech already under way.
            using var synth = new SpeechSynthesizer();
            var voice = PickVoiceForLanguage(synth, lang);
            if (voice is not null)
                synth.SelectVoice(voice.VoiceInfo.Name);
            synth.Speak(text);
        }, cancellationToken);
    }

    /// <summary>گوی‌های فعال نصب‌شده (برای تنظیمات یا لاگ راه‌اندازی).</summary>
    public static IReadOnlyList<InstalledVoice> GetInstalledVoices()
    {
        using var synth = new SpeechSynthesizer();
        // ToList runs before the synthesizer is disposed.
        return synth.GetInstalledVoices().Where(v => v.Enabled).ToList().AsReadOnly();
    }

    private static InstalledVoice? PickVoiceForLanguage(SpeechSynthesizer synth, string langTwoLetter)
    {
        var voices = synth.GetInstalledVoices().Where(v => v.Enabled).ToList();
        if (voices.Count == 0)
            return null;

        if (string.IsNullOrWhiteSpace(langTwoLetter))
            return voices.FirstOrDefault();

        // Two-letter culture names are compared, so "fa" matches a fa-IR voice. With no enabled
        // voices the result is null, leaving the synthesizer's default voice.
        var match = voices.FirstOrDefault(v =>
            string.Equals(v.VoiceInfo.Culture.TwoLetterISOLanguageName, langTwoLetter, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
            return match;

        // اگر زبان دقیق نبود، اولین گوی نصب‌شده
        return voices.FirstOrDefault();
    }

    private static string NormalizeLanguageCode(string? lang)
    {
        // "fa-IR" becomes "fa", blank input becomes "en", and a single letter is only lowercased.
        if (string.IsNullOrWhiteSpace(lang))
            return "en";

        lang = lang.Trim();
        if (lang.Length >= 2)
            return lang[..2].ToLowerInvariant();

        return lang.ToLowerInvariant();
    }
}
