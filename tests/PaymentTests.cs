/*
 * Drives the running bridge over HTTP to check its payment side: the catalog of providers, models
 * and connection types, saving and validating the PSP block of /config, taxed and declined sales
 * in mock mode, approved and declined sales through each provider's terminal client, and the LAN
 * ping. Psp builds the PSP block the tests start from, and UseTerminal installs it with mock mode
 * off so that /pay goes to the terminal client. All tests share one bridge process, so each one
 * sets the config and mock state it relies on instead of assuming what an earlier test left.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Kiosk.Bridge.Tests;

/// <summary>
/// Joins the shared Service fixture, so these tests run one at a time against the same bridge,
/// config file and terminal processes as the other classes in the collection.
/// </summary>
[Collection("service")]
public class PaymentTests(Service service)
{
    static object Psp(string provider, string model = "PAX-S90", string conn = "LAN", string? ip = "127.0.0.1", int? port = 8888,
        string terminal = "T1001", string? com = null, int? baud = null) =>
        new { provider, deviceModel = model, connectionType = conn, terminalId = terminal, merchantId = "M1", deviceSerial = "SN1", ip, port, com, baud };

    /// <summary>
    /// Mock mode is switched off after the config is saved, so the next /pay talks to the
    /// provider's client; the 200 check stops a refused PSP block from quietly leaving the previous
    /// terminal in place.
    /// </summary>
    async Task UseTerminal(string provider, string model = "PAX-S90")
    {
        Assert.Equal(200, (await service.Post("/config", new { psp = Psp(provider, model) })).Status);
        await service.Post("/psp/mock", new { mockMode = false, mockResult = true });
    }

    [Fact]
    public async Task Basic_endpoints_answer()
    {
        // The root answers plain text, which Service.Read wraps as a JSON string value instead of
        // parsing it.
        Assert.Equal("Hello World!", (await service.Get("/")).Json!.GetValue<string>());
        Assert.Equal("ok", (await service.Get("/version")).Json!["status"]!.GetValue<string>());
        Assert.EndsWith("config.json", (await service.Get("/health")).Json!["cfgPath"]!.GetValue<string>());
    }

    [Fact]
    public async Task Catalog_endpoints_list_providers_models_and_connection_types()
    {
        Assert.Contains("SamanKish", (await service.Get("/psp/providers")).Json!["providers"]!.AsArray().Select(p => p!.GetValue<string>()));
        // Provider lookup ignores case: asking for samankish answers with the canonical SamanKish,
        // while an unknown provider is a 400.
        var models = await service.Get("/psp/models?provider=samankish");
        Assert.Equal("SamanKish", models.Json!["provider"]!.GetValue<string>());
        Assert.Equal(400, (await service.Get("/psp/models?provider=Nobody")).Status);
        Assert.Equal(3, (await service.Get("/psp/connection-types")).Json!["types"]!.AsArray().Count);
    }

    [Fact]
    public async Task Config_is_saved_normalized_and_read_back_after_a_restart()
    {
        // Sends padded values and lower-case provider, model and connection names so the read-back
        // can show that saving trims and canonicalises them.
        var (status, _) = await service.Post("/config", new
        {
            customerPrinter = " Customer ", cashierPrinter = "Cashier", taxEnabled = true, storeAddress = "تهران", storePhone = "021-1234",
            browser = new { browser = "Chrome", url = "https://kiosk.example/", profileDir = "/tmp/profile" },
            activation = new { activationCode = " CODE-1 " },
            psp = Psp("sepehr", "pax-d210", "lan", terminal: " T9 ")
        });
        Assert.Equal(200, status);

        // Restarting the bridge shows that the values were written to disk and read back, not only
        // held in memory.
        service.RestartBridge();
        var cfg = (await service.Get("/config")).Json!;
        Assert.Equal("Customer", cfg["customerPrinter"]!.GetValue<string>());
        Assert.Equal("CODE-1", cfg["activation"]!["activationCode"]!.GetValue<string>());
        Assert.Equal("/tmp/profile", cfg["browser"]!["profileDir"]!.GetValue<string>());
        Assert.Equal(("Sepehr", "PAX-D210", "LAN", "T9"), (cfg["psp"]!["provider"]!.GetValue<string>(), cfg["psp"]!["deviceModel"]!.GetValue<string>(),
            cfg["psp"]!["connectionType"]!.GetValue<string>(), cfg["psp"]!["terminalId"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Config_refuses_invalid_psp_blocks()
    {
        // Posts a config holding only the given PSP block, requires a 400 and returns the error
        // text for the caller to compare.
        async Task<string> Refused(object psp)
        {
            var (status, json) = await service.Post("/config", new { psp });
            Assert.Equal(400, status);
            return json!["error"]!.GetValue<string>();
        }

        Assert.Equal("Invalid provider", await Refused(Psp("Nobody")));
        Assert.Equal("Invalid deviceModel", await Refused(Psp("SamanKish", "PAX-Q80")));
        Assert.Equal("Invalid connectionType", await Refused(Psp("SamanKish", conn: "WIFI")));
        // An empty terminal id fails the identifier check; only the start of that message is
        // fixed.
        Assert.StartsWith("Missing required identifiers", await Refused(Psp("SamanKish", terminal: "")));
        // LAN needs both ip and port and RS232 needs both com and baud; each of these two cases
        // leaves exactly one of the pair out.
        Assert.Equal("LAN requires Ip and Port", await Refused(Psp("SamanKish", port: null)));
        Assert.Equal("RS232 requires Com and Baud", await Refused(Psp("SamanKish", conn: "RS232", com: "/dev/ttyS0")));
    }

    [Fact]
    public async Task Mock_sale_adds_tax_when_enabled_and_maps_a_decline()
    {
        // In mock mode /pay answers without a terminal, and mockResult chooses approval or
        // decline.
        await service.Post("/psp/mock", new { mockMode = true, mockResult = true });
        await service.Post("/config", new { taxEnabled = true });
        var taxed = (await service.Post("/pay", new { amount = 12345, orderId = "M-1" })).Json!;
        Assert.Equal("ok", taxed["status"]!.GetValue<string>());
        // With tax on, 12345 must come back as 13580, that is with 1235 added.
        Assert.Equal(13580, taxed["result"]!["amount"]!.GetValue<long>());

        await service.Post("/config", new { taxEnabled = false });
        Assert.Equal(12345, (await service.Post("/pay", new { amount = 12345, orderId = "M-2" })).Json!["result"]!["amount"]!.GetValue<long>());

        // A mock decline has no terminal response code, so it maps to Unknown, with a message that
        // names the mock.
        await service.Post("/psp/mock", new { mockMode = true, mockResult = false });
        var declined = (await service.Post("/pay", new { amount = 500, orderId = "M-3" })).Json!;
        Assert.Equal("failed", declined["status"]!.GetValue<string>());
        Assert.Equal(BridgeErrorCodes.Unknown, declined["result"]!["errorCode"]!.GetValue<string>());
        Assert.Contains("Mock", declined["result"]!["errorMessage"]!.GetValue<string>());

        // A zero amount and a missing orderId are both refused with 400.
        Assert.Equal(400, (await service.Post("/pay", new { amount = 0, orderId = "M-4" })).Status);
        Assert.Equal(400, (await service.Post("/pay", new { amount = 10 })).Status);
    }

    [Theory]
    [InlineData("SamanKish")]
    [InlineData("Sepehr")]
    [InlineData("PardakhtNovin")]
    public async Task Sale_is_approved_through_the_providers_terminal(string provider)
    {
        await UseTerminal(provider);
        await service.Post("/config", new { taxEnabled = false });
        // Tax is off, so the approved amount must equal the 70000 that was sent.
        var result = (await service.Post("/pay", new { amount = 70000, orderId = "T-" + provider })).Json!["result"]!;

        Assert.True(result["approved"]!.GetValue<bool>());
        Assert.Equal(70000, result["amount"]!.GetValue<long>());
        // The RRN and masked card come from the provider's terminal process, and pspName joins
        // provider and model with a slash.
        Assert.Matches("^[0-9]{12}$", result["rrn"]!.GetValue<string>());
        Assert.Equal("603799******7890", result["cardMasked"]!.GetValue<string>());
        Assert.Equal(provider + "/PAX-S90", result["pspName"]!.GetValue<string>());
    }

    [Fact]
    public async Task Terminal_decline_fails_with_the_mapped_error_and_irankish_has_no_client()
    {
        // Restarts the stubs/SepehrBridge process to answer 51 so the decline path can be checked;
        // the finally block puts 00 back so later tests are approved again even when an assertion
        // here fails.
        service.StartSepehr("51");
        try
        {
            await UseTerminal("Sepehr");
            var declined = (await service.Post("/pay", new { amount = 9000, orderId = "D-1" })).Json!;
            Assert.Equal("failed", declined["status"]!.GetValue<string>());
            Assert.Equal(("51", BridgeErrorCodes.InsufficientFunds), (declined["result"]!["rsCode"]!.GetValue<string>(), declined["result"]!["errorCode"]!.GetValue<string>()));
        }
        finally
        {
            service.StartSepehr("00");
        }

        // A PAX-Q80 terminal under Irankish is accepted by /config, but /pay then fails with a
        // message saying there is no PC-POS client.
        await UseTerminal("Irankish", "PAX-Q80");
        var refused = (await service.Post("/pay", new { amount = 9000, orderId = "D-2" })).Json!;
        Assert.Equal("failed", refused["status"]!.GetValue<string>());
        Assert.Contains("no PC-POS client", refused["result"]!["errorMessage"]!.GetValue<string>());
    }

    [Fact]
    public async Task Ping_reaches_a_lan_terminal_and_reports_one_that_is_not_there()
    {
        // Port 0 lets the OS pick a free port, which is read back and written into the LAN config
        // so that ping has a listener to connect to.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        await service.Post("/config", new { psp = Psp("Sepehr", port: port) });
        Assert.True((await service.Get("/psp/ping")).Json!["ok"]!.GetValue<bool>());

        // Once the listener stops nothing answers on that port, so ping reports status 400 with ok
        // false.
        listener.Stop();
        var (status, json) = await service.Get("/psp/ping");
        Assert.Equal(400, status);
        Assert.False(json!["ok"]!.GetValue<bool>());
    }
}
