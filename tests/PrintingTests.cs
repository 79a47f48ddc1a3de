/*
 * Checks printing through the bridge against CUPS queues whose jobs are saved as files under
 * /var/spool/kiosk-printers/<queue>: listing printers and test pages, raw base64 jobs, PostScript
 * receipts, and the receipts printed after an approved sale. Jobs snapshots a queue folder before
 * a request, and NewJob or Service.Job then polls until the expected job appears, because a job
 * can land after the HTTP answer has returned.
 */
using System.Text;
using Xunit;

namespace Kiosk.Bridge.Tests;

[Collection("service")]
public class PrintingTests(Service service)
{
    /// <summary>
    /// Sample order with Persian and English titles, one long enough to wrap; the /pay test also
    /// uses it, and there number becomes part of the job titles and of the invoice link.
    /// </summary>
    public static object Order(string number) => new
    {
        orderNumber = number, orderDate = "1403/09/22 14:05", storeName = "کافه نمونه", serviceType = "dine-in", tableNumber = "7",
        totalAmount = 1_500_000,
        items = new object[]
        {
            new { title = "قهوه اسپرسو", qty = 2, unitPrice = 250_000 },
            new { title = "ساندویچ مرغ گریل شده با سس مخصوص و سیب‌زمینی", qty = 1, unitPrice = 650_000 },
            new { title = "Cheesecake", qty = 1, unitPrice = 350_000 }
        }
    };

    Task UsePrinters() => service.Post("/config", new { customerPrinter = "Customer", cashierPrinter = "Cashier", taxEnabled = true });

    [Fact]
    public async Task Printers_are_listed_and_tested_by_name_or_config_fallback()
    {
        // A fresh config names no printers, so a test print without a printerName has nothing to
        // fall back on and is refused with 400.
        service.RestartBridge(freshConfig: true);
        Assert.Equal(400, (await service.Post("/printers/test")).Status);

        var printers = (await service.Get("/printers")).Json!["printers"]!.AsArray().Select(p => p!.GetValue<string>());
        Assert.Contains("Customer", printers);
        Assert.Contains("Cashier", printers);

        var (status, json) = await service.Post("/printers/test", new { printerName = "NoSuchPrinter" });
        Assert.Equal(500, status);
        // The failure detail for an unknown printer must contain 1801.
        Assert.Contains("1801", json!["detail"]!.GetValue<string>());

        var before = Jobs("Customer");
        await UsePrinters();
        // With no printerName in the body, the customer printer from config is used.
        Assert.Equal("Customer", (await service.Post("/printers/test")).Json!["printer"]!.GetValue<string>());
        Assert.NotNull(NewJob("Customer", before, "Kiosk Bridge Test"));
    }

    static string[] Jobs(string queue) => Directory.GetFiles($"/var/spool/kiosk-printers/{queue}");

    /// <summary>Waits for a job that was not in <paramref name="before"/> and starts with <paramref name="start"/>.</summary>
    static string? NewJob(string queue, string[] before, string start)
    {
        // Polls up to 100 times, 100 ms apart, so about 10 seconds, and returns null instead of
        // throwing so that the caller's Assert.NotNull reports the miss.
        for (var i = 0; i < 100; i++, Thread.Sleep(100))
        {
            var text = Jobs(queue).Except(before).Select(File.ReadAllText).FirstOrDefault(t => t.StartsWith(start));
            if (text is not null) return text;
        }
        return null;
    }

    [Fact]
    public async Task Raw_print_lands_the_exact_bytes_per_copy()
    {
        await UsePrinters();
        // An 8-character id makes this run's job titles unique within the queue folders.
        var job = Guid.NewGuid().ToString("N")[..8];
        byte[] customer = { 0x1B, 0x40, 0x00, 0xFF, (byte)'A' }, cashier = Encoding.ASCII.GetBytes("cashier\n");
        await service.Post("/print", new
        {
            jobId = job,
            customer = new { mode = "raw", data = Convert.ToBase64String(customer), copies = 2 },
            cashier = new { mode = "raw", data = Convert.ToBase64String(cashier) }
        });

        // copies = 2 must land as one job holding the bytes twice, while the cashier block sets no
        // copies and gets them once.
        Assert.Equal(customer.Concat(customer), Service.Job("Customer", $"Job-{job}-Customer"));
        Assert.Equal(cashier, Service.Job("Cashier", $"Job-{job}-Cashier"));
    }

    [Fact]
    public async Task Receipt_prints_both_copies_through_the_spooler()
    {
        await UsePrinters();
        var before = new[] { Jobs("Customer"), Jobs("Cashier") };
        // The receipt endpoint renders both copies as PostScript, so each new job must start with
        // %!PS.
        Assert.Equal(200, (await service.Post("/print/receipt", Order("R-1"))).Status);

        Assert.NotNull(NewJob("Customer", before[0], "%!PS"));
        Assert.NotNull(NewJob("Cashier", before[1], "%!PS"));
    }

    [Fact]
    public async Task Approved_sale_prints_escpos_receipts_with_card_and_qr_on_the_customer_copy_only()
    {
        await UsePrinters();
        await service.Post("/config", new { psp = new { provider = "SamanKish", deviceModel = "PAX-S90", connectionType = "LAN", terminalId = "T1", merchantId = "M1", deviceSerial = "S1", ip = "127.0.0.1", port = 8888 } });
        await service.Post("/psp/mock", new { mockMode = false, mockResult = true });
        var number = "P-" + Guid.NewGuid().ToString("N")[..6];
        var print = (await service.Post("/pay", new { amount = 1_500_000, orderId = number, order = Order(number) })).Json!["print"]!;
        Assert.Equal("Customer", print["customerPrinter"]!.GetValue<string>());

        // Latin1 maps every byte to one character, so control bytes and ASCII text can be matched
        // with string asserts.
        var customer = Encoding.Latin1.GetString(Service.Job("Customer", $"RCP-{number}-C"));
        var cashier = Encoding.Latin1.GetString(Service.Job("Cashier", $"RCP-{number}-K"));
        Assert.StartsWith("\x1B@", customer);
        Assert.Contains("\x1Dv0", customer);
        // The card line and the invoice link appear only on the customer copy (title ending -C),
        // never on the cashier copy (-K).
        Assert.Contains("Card: 603799******7890", customer);
        Assert.Contains("1P0https://kioskapp.vendor.example/invoice/" + number, customer);
        Assert.DoesNotContain("Card:", cashier);
        Assert.DoesNotContain("\x1D(k", cashier);
        Assert.EndsWith("\x1DV\x00", cashier);

        // A printer that fails after the sale leaves the approval in the answer.
        await service.Post("/config", new { cashierPrinter = "Nope" });
        var (status, paid) = await service.Post("/pay", new { amount = 1_500_000, orderId = number + "-2", order = Order(number + "-2") });
        // Printers are restored before the asserts so that a failure here cannot leave later tests
        // with the broken cashier printer.
        await UsePrinters();
        Assert.Equal(200, status);
        Assert.True(paid!["result"]!["approved"]!.GetValue<bool>());
        // The sale stays approved with status 200, and only the failed copy's printer comes back
        // as null.
        Assert.Null(paid["print"]!["cashierPrinter"]);
    }
}
