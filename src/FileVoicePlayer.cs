using System.Runtime.InteropServices;
using System.Text;

namespace Kiosk.Bridge;

/// <summary>
/// پخش شماره نوبت از روی وویس‌پک mp3 هر زبان با MCI ویندوز (winmm).
/// A pack holds "pretone.mp3", "and.mp3" and one file per number word ("1.mp3" … "19.mp3", "20.mp3" …
/// "90.mp3", "100.mp3" … "900.mp3", "1000.mp3", "1000000.mp3"), as PersianNumberHelper.Parts names them.
/// </summary>
public static class FileVoicePlayer
{
    private const string Alias = "kioskvoice";
    private static readonly object Gate = new();

    [DllImport("winmm.dll", EntryPoint = "mciSendStringA", CharSet = CharSet.Ansi)]
    private static extern int mciSendString(string command, StringBuilder? returnValue, int returnLength, IntPtr hwndCallback);

    public static string GetPackRoot(string language) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KioskApp", "VoicePacks", language);

    /// <summary>
    /// Plays the pre-tone (when asked) and then the files that speak the number, one after another.
    /// Throws before playing anything when the pack lacks a needed file.
    /// </summary>
    public static Task PlayNumberAsync(string language, int number, bool playPreTone, IBridgeLogger log)
    {
        var root = GetPackRoot(language);
        var names = (playPreTone ? new[] { "pretone" } : Array.Empty<string>()).Concat(PersianNumberHelper.Parts(number));
        var files = names.Select(n => Path.Combine(root, n + ".mp3")).ToList();

        var missing = files.FirstOrDefault(f => !File.Exists(f));
        if (missing is not null)
            throw new FileNotFoundException($"Voice pack '{language}' has no {Path.GetFileName(missing)} (in {root}).", missing);

        log.Info("voice-file-play", new { language, number, files = files.Select(Path.GetFileName) });

        // One sound device: calls take turns.
        return Task.Run(() =>
        {
            lock (Gate)
            {
                foreach (var file in files)
                {
                    Mci($"open \"{file}\" type mpegvideo alias {Alias}");
                    try
                    {
                        Mci($"play {Alias} wait");
                    }
                    finally
                    {
                        mciSendString($"close {Alias}", null, 0, IntPtr.Zero);
                    }
                }
            }
        });
    }

    private static void Mci(string command)
    {
        var error = mciSendString(command, null, 0, IntPtr.Zero);
        if (error != 0)
            throw new InvalidOperationException($"MCI error {error}: {command}");
    }
}
