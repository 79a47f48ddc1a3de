// Stand-in for Windows speech synthesis (SAPI): "speaks" by appending "<voice>\t<text>" to $STUB_RECORD_DIR/speech.log.
using System.Collections.ObjectModel;
using System.Globalization;

namespace System.Speech.Synthesis;

public class VoiceInfo
{
    internal VoiceInfo(string name, string culture) { Name = name; Culture = new CultureInfo(culture); }
    public string Name { get; }
    public CultureInfo Culture { get; }
}

public class InstalledVoice
{
    internal InstalledVoice(VoiceInfo info) => VoiceInfo = info;
    public bool Enabled { get; } = true;
    public VoiceInfo VoiceInfo { get; }
}

public sealed class SpeechSynthesizer : IDisposable
{
    static readonly Lock LogLock = new();
    /// <summary>
    /// A fixed set of three voices, whatever the machine has installed; the real class lists the
    /// voices installed in Windows.
    /// </summary>
    readonly ReadOnlyCollection<InstalledVoice> _voices = new[]
    {
        new InstalledVoice(new VoiceInfo("Kiosk Persian", "fa-IR")),
        new InstalledVoice(new VoiceInfo("Kiosk English", "en-US")),
        new InstalledVoice(new VoiceInfo("Kiosk Arabic", "ar-SA")),
    }.AsReadOnly();
    InstalledVoice? _selected;

    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
    {
        return _voices;
    }

    public void SelectVoice(string name)
    {
        _selected = _voices.FirstOrDefault(v => v.VoiceInfo.Name == name)
                    ?? throw new ArgumentException($"No installed voice named '{name}'.", nameof(name));
    }

    public void Speak(string text)
    {
        var dir = Environment.GetEnvironmentVariable("STUB_RECORD_DIR") is { Length: > 0 } d ? d : "/tmp/kiosk-stubs";
        var line = (_selected ?? _voices[0]).VoiceInfo.Name + "\t" + text.ReplaceLineEndings(" ") + "\n";
        lock (LogLock)
        {
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "speech.log"), line);
        }
    }

    public void Dispose() { }
}
