/*
 * Turns one sale request into a SaleResponse: mock mode answers at once from MockResult; otherwise
 * the provider name picks a client whose result is copied field by field into the shared response
 * shape. Exceptions from the clients are logged and turned into Ok=false with the exception
 * message, so a caller gets a response instead of an exception.
 */
using System.Security.Cryptography;

namespace Kiosk.Bridge;

/// <summary>
/// Sends a sale to the configured provider's PC-POS client. In MockMode no terminal is touched and
/// MockResult decides the outcome. Client errors and timeouts come back as a failed response.
/// </summary>
public static class PspConnector
{
    /// <summary>
    /// Address of the Sepehr bridge service; the setting overrides the local default.
    /// </summary>
    private static readonly string SepehrBridgeUrl =
        Environment.GetEnvironmentVariable("SEPEHR_BRIDGE_URL") ?? "http://127.0.0.1:8050";

    public static async Task<SaleResponse> SendSaleAsync(DeviceConfig config, long amount, string orderId, IBridgeLogger log)
    {
        var psp = config.Psp;

        if (psp.MockMode)
        {
            log.Info("psp-mock-sale", new { orderId, amount, psp.MockResult });
            // An approved mock sale gets RsCode "00" and random RRN and STAN digits; a declined
            // one carries only Error text and no response code.
            return psp.MockResult
                ? new SaleResponse { Ok = true, RsCode = "00", Rrn = RandomDigits(12), Stan = RandomDigits(6) }
                : new SaleResponse { Ok = false, Error = "Mock mode: sale declined (MockResult=false)" };
        }

        try
        {
            // The match is exact and case-sensitive, unlike PspCatalog lookups, so "sepehr" falls
            // to the default; Irankish, listed in the catalog, also reaches the default.
            switch (psp.Provider)
            {
                case "SamanKish":
                    var saman = await new SamanKishClient(config).SaleAsync(amount, orderId);
                    // Real sales fill no Stan; only the mock sets it.
                    return new SaleResponse { Ok = saman.Approved, RsCode = saman.RsCode, Rrn = saman.Rrn, CardMasked = saman.CardMasked, Error = saman.Error };

                case "Sepehr":
                    // The Sepehr client also gets the bridge address read once from the
                    // environment.
                    var sepehr = await new SepehrBridgeClient(config, SepehrBridgeUrl).SaleAsync(amount, orderId);
                    return new SaleResponse { Ok = sepehr.Approved, RsCode = sepehr.RsCode, Rrn = sepehr.Rrn, CardMasked = sepehr.CardMasked, Error = sepehr.Error };

                case "PardakhtNovin":
                    var novin = await new PardakhtNovinClient(config).SaleAsync(amount, orderId);
                    return new SaleResponse { Ok = novin.Approved, RsCode = novin.RsCode, Rrn = novin.Rrn, CardMasked = novin.CardMasked, Error = novin.Error };

                default:
                    return new SaleResponse { Ok = false, Error = "This provider has no PC-POS client in the bridge." };
            }
        }
        catch (Exception ex)
        {
            log.Error("psp-sale-error", ex, new { provider = psp.Provider, orderId, amount });
            return new SaleResponse { Ok = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Each digit is drawn separately from the cryptographic generator, so leading zeros are kept
    /// in the string.
    /// </summary>
    private static string RandomDigits(int count) =>
        string.Concat(Enumerable.Range(0, count).Select(_ => RandomNumberGenerator.GetInt32(10)));

    public class SaleResponse
    {
        public bool Ok { get; set; }
        public string? Rrn { get; set; }
        public string? Stan { get; set; }
        public string? RsCode { get; set; }
        public string? Error { get; set; }
        public string? CardMasked { get; set; }
    }
}
