/*
 * Tests the bridge's browser endpoints through the shared Service fixture: browser detection,
 * saving a browser choice as a scheduled launcher task, the cross-origin rule that the saved URL
 * sets, launching the task at once, and starting the on-screen keyboard. Each test calls the
 * running service and then checks the JSON reply, or the text that the fixture's Record returns
 * for a named record. Saved settings stay in the service between tests, so tests that rely on them
 * save first. Launching and starting the keyboard finish after the reply, so those tests poll
 * their records.
 */
using Xunit;

namespace Kiosk.Bridge.Tests;

[Collection("service")]
public class BrowserTests(Service service)
{
    /// <summary>
    /// Reads back the command that the fixture recorded for the launcher task, so the save tests
    /// can compare it after each save.
    /// </summary>
    string Task() => service.Record("schtasks/kioskapp browser launcher");

    [Fact]
    public async Task Detect_lists_edge_and_chrome()
    {
        // Both browsers are listed, Edge first and then Chrome with its chrome.exe path, even
        // though neither exists on the test machine.
        var browsers = (await service.Get("/browser/detect")).Json!["browsers"]!.AsArray();
        Assert.Equal(new[] { "Edge", "Chrome" }, browsers.Select(b => b!["browser"]!.GetValue<string>()));
        Assert.EndsWith("chrome.exe", browsers[1]!["path"]!.GetValue<string>());
        Assert.All(browsers, b => Assert.False(b!["exists"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task Save_registers_the_launcher_task_with_the_browsers_kiosk_command()
    {
        // The URL and profile directory contain double quotes, and the expected command has them
        // removed, which keeps each quoted argument of cmd.exe /c intact; the lowercase name comes
        // back as Chrome.
        var saved = (await service.Post("/browser/save", new { browser = "chrome", url = "https://kiosk.example/?q=\"x\"", profileDir = "/data/\"p\"" })).Json!;
        Assert.Equal("Chrome", saved["browser"]!["browser"]!.GetValue<string>());
        Assert.Equal("cmd.exe /c \"\"C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe\" --app=\"https://kiosk.example/?q=x\" " +
                     "--user-data-dir=\"/data/p\" --profile-directory=\"Default\" --kiosk --no-first-run --disable-translate --disable-features=Translate\"",
            Task().Trim());

        // An empty body falls back to Edge with the profile C:\KioskProfile, and the task is
        // registered again with msedge.exe.
        var defaults = (await service.Post("/browser/save", new { })).Json!["browser"]!;
        Assert.Equal(("Edge", "C:\\KioskProfile"), (defaults["browser"]!.GetValue<string>(), defaults["profileDir"]!.GetValue<string>()));
        Assert.Contains("msedge.exe", Task());
    }

    [Fact]
    public async Task Only_the_kiosk_page_may_call_the_bridge_from_a_browser()
    {
        await service.Post("/browser/save", new { url = "https://kiosk.example/menu" });
        using var http = new HttpClient();
        // Sends a CORS preflight for POST /pay straight to the bridge on port 9100 and returns the
        // Access-Control-Allow-Origin value, or null when the header is absent.
        async Task<string?> AllowedOrigin(string origin)
        {
            using var preflight = new HttpRequestMessage(HttpMethod.Options, "http://127.0.0.1:9100/pay")
            {
                Headers = { { "Origin", origin }, { "Access-Control-Request-Method", "POST" } }
            };
            using var resp = await http.SendAsync(preflight);
            return resp.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
        }

        // Only the origin of the saved kiosk URL is allowed, that is its scheme and host without
        // the /menu path; any other origin gets no header.
        Assert.Equal("https://kiosk.example", await AllowedOrigin("https://kiosk.example"));
        Assert.Null(await AllowedOrigin("https://elsewhere.example"));
    }

    [Fact]
    public async Task Launch_now_runs_the_task()
    {
        await service.Post("/browser/save", new { browser = "Chrome" });
        Assert.True((await service.Post("/browser/launch-now")).Json!["triggered"]!.GetValue<bool>());
        // The task runs after the reply, so the log is polled up to 50 times at 100 ms, about five
        // seconds, before the final check.
        for (var i = 0; i < 50 && !service.Record("schtasks.log").Contains("ran"); i++) Thread.Sleep(100);
        Assert.Contains("ran\tKioskApp Browser Launcher\tcmd.exe /c \"\"C:\\Program Files\\Google\\Chrome", service.Record("schtasks.log"));
    }

    [Fact]
    public async Task Osk_starts_the_on_screen_keyboard()
    {
        Assert.Equal("osk.exe started", (await service.Post("/osk")).Json!["message"]!.GetValue<string>());
        // Starting the keyboard is awaited the same way, by polling osk.log until it has content
        // for up to about five seconds.
        for (var i = 0; i < 50 && service.Record("osk.log") == ""; i++) Thread.Sleep(100);
        Assert.StartsWith("osk started", service.Record("osk.log"));
    }
}
