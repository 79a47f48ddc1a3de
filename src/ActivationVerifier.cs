/*
 * Fetches a device's UI settings from the kiosk API by activation code and turns the raw JSON
 * reply into a UiVerifyResult. VerifyAsync builds the URL from ApiBase, sends an unauthenticated
 * GET through one shared HttpClient, checks the HTTP status and the success flag, then copies
 * fields into a UiConfig with defaults for missing flags. NormalizeUrl makes relative image paths
 * absolute against the same base. Failures, thrown exceptions included, come back as a result with
 * Ok false and an Error text instead of an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kiosk.Bridge;

/// <summary>
/// بررسی فعال‌سازی دستگاه: GET به /api/device-ui/:activationCode (بدون auth)، اعتبارسنجی پاسخ و برگرداندن تنظیمات UI.
/// </summary>
public static class ActivationVerifier
{
    /// <summary>
    /// Read once at type initialization; trailing slashes are trimmed so the URL built later never
    /// gets a double slash, and the fallback applies only when the variable is unset.
    /// </summary>
    private static readonly string? ApiBase = Environment.GetEnvironmentVariable("KIOSK_API_BASE")?.TrimEnd('/')
                                               ?? "http://kiosk-api.example";
    /// <summary>
    /// One client is shared by all calls; a request running past ten seconds throws and ends up in
    /// the catch below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// ActivationCode را به API /api/device-ui/:activationCode می‌فرستد و نتیجه را برمی‌گرداند.
    /// </summary>
    public static async Task<UiVerifyResult> VerifyAsync(string activationCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            return UiVerifyResult.Fail("ActivationCode is empty");
        }

        // Escaping keeps the code a single path segment, so characters such as a slash or question
        // mark cannot change the route.
        var url = $"{ApiBase}/api/device-ui/{Uri.EscapeDataString(activationCode)}";
        try
        {
            using var resp = await Http.GetAsync(url, ct);
            var json = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // The response body is kept in the error so the server's explanation reaches the
                // caller.
                return UiVerifyResult.Fail($"HTTP {(int)resp.StatusCode}: {json}");
            }

            var data = JsonSerializer.Deserialize<DeviceUiResponse>(json, JsonOptions());
            if (data == null)
            {
                return UiVerifyResult.Fail("Invalid JSON");
            }

            // A missing success flag counts as failure, just like false.
            if (data.Success != true || data.Data == null)
            {
                return UiVerifyResult.Fail("API returned success=false or data=null");
            }

            var d = data.Data;
            var backgroundUrl = NormalizeUrl(ApiBase!, d.BackgroundImage);
            var logoUrl = NormalizeUrl(ApiBase!, d.LogoImage);

            var result = new UiVerifyResult
            {
                Ok = true,
                DeviceId = d.DeviceId ?? "",
                Ui = new UiConfig
                {
                    DeviceId = d.DeviceId ?? "",
                    StoreName = new UiStoreName
                    {
                        Fa = d.StoreName?.Fa,
                        En = d.StoreName?.En,
                        Ar = d.StoreName?.Ar
                    },
                    Language = d.Language,
                    ThemeColor = d.ThemeColor,
                    ShowCart = d.ShowCart ?? true,
                    ShowQRCode = d.ShowQRCode ?? true,
                    CategoryViewType = d.CategoryViewType,
                    BackgroundImage = backgroundUrl,
                    LogoImage = logoUrl
                }
            };

            return result;
        }
        catch (Exception ex)
        {
            // Covers network errors, timeouts, cancellation through ct and malformed JSON alike.
            return UiVerifyResult.Fail(ex.Message);
        }
    }

    private static string? NormalizeUrl(string apiBase, string? pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl)) return pathOrUrl;
        if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return pathOrUrl;
        }

        // A base that is not an HTTP URL cannot anchor the path, so the value is returned as
        // given.
        if (!apiBase.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return pathOrUrl;
        return apiBase.TrimEnd('/') + pathOrUrl;
    }

    private static JsonSerializerOptions JsonOptions() => new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

/// <summary>پاسخ خام GET /api/device-ui/:code (اندپوینت عمومی بدون auth)</summary>
public class DeviceUiResponse
{
    [JsonPropertyName("success")]
    public bool? Success { get; set; }

    [JsonPropertyName("data")]
    public DeviceUiData? Data { get; set; }
}

public class DeviceUiData
{
    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("storeName")]
    public DeviceUiStoreName? StoreName { get; set; }

    [JsonPropertyName("language")]
    public string? Language { get; set; }

    [JsonPropertyName("themeColor")]
    public string? ThemeColor { get; set; }

    [JsonPropertyName("showCart")]
    public bool? ShowCart { get; set; }

    [JsonPropertyName("showQRCode")]
    public bool? ShowQRCode { get; set; }

    [JsonPropertyName("categoryViewType")]
    public string? CategoryViewType { get; set; }

    [JsonPropertyName("backgroundImage")]
    public string? BackgroundImage { get; set; }

    [JsonPropertyName("logoImage")]
    public string? LogoImage { get; set; }
}

public class DeviceUiStoreName
{
    [JsonPropertyName("fa")]
    public string? Fa { get; set; }

    [JsonPropertyName("en")]
    public string? En { get; set; }

    [JsonPropertyName("ar")]
    public string? Ar { get; set; }
}

public class UiVerifyResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string DeviceId { get; set; } = "";
    public UiConfig Ui { get; set; } = new();

    /// <summary>
    /// Failure results keep an empty DeviceId and a default UiConfig, so callers must check Ok
    /// before reading them.
    /// </summary>
    public static UiVerifyResult Fail(string err) => new() { Ok = false, Error = err };
}
