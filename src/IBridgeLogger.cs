/*
 * Declares logging for informational and error entries, each taking optional extra data.
 */
using System.Text.Json;

namespace Kiosk.Bridge;

public interface IBridgeLogger
{
    void Info(string message, object? data = null);
    void Error(string message, Exception? exception = null, object? data = null);
}
