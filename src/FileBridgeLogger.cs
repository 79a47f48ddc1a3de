/*
 * Writes bridge log entries as one JSON object per line, appended to a file per local day in the
 * given folder.
 */
using System.Text;
using System.Text.Json;

namespace Kiosk.Bridge;

/// <summary>
/// ثبت لاگ بریج در فایل با فرمت JSON.
/// </summary>
public sealed class FileBridgeLogger : IBridgeLogger
{
    private readonly string _logDirectory;
    private readonly object _lock = new();

    public FileBridgeLogger(string logDirectory)
    {
        _logDirectory = logDirectory ?? throw new ArgumentNullException(nameof(logDirectory));
        Directory.CreateDirectory(_logDirectory);
    }

    private string GetLogFilePath()
    {
        // The local date picks the file, so writes after midnight start a new file.
        var name = $"bridge-{DateTime.Now:yyyyMMdd}.log";
        return Path.Combine(_logDirectory, name);
    }

    private void Write(string level, string message, Exception? exception, object? data)
    {
        // The exception is stored as its full ToString text, stack trace included, and data is
        // serialized by its runtime type.
        var entry = new
        {
            timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
            level,
            message,
            exception = exception?.ToString(),
            data
        };
        var json = JsonSerializer.Serialize(entry);
        // The lock only orders appends made through this instance.
        lock (_lock)
        {
            File.AppendAllText(GetLogFilePath(), json + Environment.NewLine, Encoding.UTF8);
        }
    }

    public void Info(string message, object? data = null) =>
        Write("INFO", message, null, data);

    public void Error(string message, Exception? exception = null, object? data = null) =>
        Write("ERROR", message, exception, data);
}
