/*
 * Keeps the device's DeviceConfig in memory, backed by a JSON file at a fixed path. The
 * constructor loads at once; when the file is absent, defaults are written out so the file exists
 * afterwards, and Save rewrites the whole file from the current Config.
 */
using System.Text.Json;

namespace Kiosk.Bridge;

public class ConfigStore
{
    private readonly string _path;

    public DeviceConfig Config { get; private set; } = new();

    public ConfigStore(string path)
    {
        _path = path;
        Load();
    }

    public void Load()
    {
        if (!File.Exists(_path))
        {
            Config = new DeviceConfig();
            Save();
            return;
        }

        var json = File.ReadAllText(_path);
        // A file holding the JSON literal null also yields defaults; malformed JSON throws.
        Config = JsonSerializer.Deserialize<DeviceConfig>(json) ?? new DeviceConfig();
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(_path);
        // A bare file name has no directory part: it is written in the working folder.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(Config, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(_path, json);
    }

    public record ConfigUpdateRequest(
        string? CustomerPrinter,
        string? CashierPrinter,
        PspConfig? Psp,
        bool? TaxEnabled,
        string? StoreAddress = null,
        string? StorePhone = null
    );
}
