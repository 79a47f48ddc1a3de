/*
 * Holds fixed lists of supported providers, terminal models per provider and connection types, and
 * checks or canonicalizes entered names against them through one lookup that trims the input and
 * ignores case. Normalize methods let an unknown value pass through unchanged.
 */
namespace Kiosk.Bridge;

/// <summary>
/// The PSP providers, their terminal models and the connection types the bridge accepts. Lookups are
/// case-insensitive; the Normalize methods return the canonical spelling.
/// </summary>
public static class PspCatalog
{
    public static readonly string[] Providers = { "Irankish", "SamanKish", "Sepehr", "PardakhtNovin" };

    public static readonly Dictionary<string, string[]> ProviderModels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Irankish"] = new[] { "PAX-Q80", "PAX-S90" },
        ["SamanKish"] = new[] { "PAX-S90", "PAX-D210" },
        ["Sepehr"] = new[] { "PAX-S90", "PAX-D210" },
        ["PardakhtNovin"] = new[] { "PAX-S90", "PAX-D210" }
    };

    public static readonly string[] ConnectionTypes = { "LAN", "RS232", "USB" };

    public static bool IsValidProvider(string? provider) => Find(Providers, provider) is not null;

    /// <summary>
    /// Model validity depends on the provider; the provider key is matched ignoring case but not
    /// trimmed, so " Sepehr" finds no models.
    /// </summary>
    public static bool IsValidModel(string provider, string? model) =>
        ProviderModels.TryGetValue(provider, out var models) && Find(models, model) is not null;

    public static bool IsValidConn(string? connectionType) => Find(ConnectionTypes, connectionType) is not null;

    public static string NormalizeProvider(string provider) => Find(Providers, provider) ?? provider;

    public static string NormalizeModel(string provider, string model) =>
        ProviderModels.TryGetValue(provider, out var models) ? Find(models, model) ?? model : model;

    public static string NormalizeConn(string connectionType) => Find(ConnectionTypes, connectionType) ?? connectionType;

    /// <summary>
    /// Returns the listed spelling, so "  sepehr " becomes "Sepehr"; a null value matches nothing.
    /// </summary>
    private static string? Find(string[] values, string? value) =>
        values.FirstOrDefault(v => string.Equals(v, value?.Trim(), StringComparison.OrdinalIgnoreCase));
}
