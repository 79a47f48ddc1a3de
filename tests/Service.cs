/*
 * Test fixture that runs the built bridge and its helper processes and gives tests HTTP helpers
 * and access to the side effects they leave. The constructor clears the KioskApp folder, copies
 * the back office data to a temp folder, then starts the back office, the Sepehr process and the
 * bridge in that order; Start launches each built dll with dotnet and blocks until its URL
 * answers. Get and Post go to the bridge on port 9100, Job and Record read the print spool and the
 * records folder, and Dispose stops all three processes.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kiosk.Bridge.Tests;

/// <summary>
/// Every class marked [Collection("service")] shares a single Service instance.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<Service> { }

/// <summary>
/// Kiosk Bridge as stubs/start.sh runs it: the built service on 127.0.0.1:9100 with the back office,
/// the Sepehr bridge service and schtasks.exe stand-ins, and a fresh KioskApp folder.
/// </summary>
public sealed class Service : IDisposable
{
    public const string BackOfficeUrl = "http://127.0.0.1:9201", SepehrUrl = "http://127.0.0.1:9202";
    public static readonly string Root = FindRoot();
    public static readonly string KioskApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KioskApp");
    /// <summary>
    /// Name of the folder above the test output folder, so for bin/Debug/net10.0 it is Debug; the
    /// helper dlls are looked up under the same configuration.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    /// <summary>
    /// Passed to each process as STUB_RECORD_DIR, and Record reads the files written there.
    /// </summary>
    public readonly string Records = Directory.CreateTempSubdirectory("kiosk-stubs").FullName;
    /// <summary>
    /// The back office runs from this copy, so tests may edit its data without touching the source
    /// tree.
    /// </summary>
    public readonly string BackOfficeData = Directory.CreateTempSubdirectory("backoffice").FullName;
    readonly HttpClient _http = new() { BaseAddress = new Uri("http://127.0.0.1:9100"), Timeout = TimeSpan.FromMinutes(3) };
    Process? _bridge, _sepehr;
    readonly Process _backOffice;

    public Service()
    {
        // Deleting the folder means the bridge has no saved config at its first start.
        if (Directory.Exists(KioskApp)) Directory.Delete(KioskApp, true);
        CopyDirectory(Path.Combine(Root, "stubs/BackOffice/data"), BackOfficeData);
        _backOffice = Start("stubs/BackOffice", BackOfficeUrl, BackOfficeData);
        StartSepehr("00");
        RestartBridge();
    }

    /// <summary>Restarts the Sepehr bridge stand-in with the response code it answers.</summary>
    public void StartSepehr(string responseCode)
    {
        Stop(_sepehr);
        _sepehr = Start("stubs/SepehrBridge", SepehrUrl, env: ("SEPEHR_RESPONSE_CODE", responseCode));
    }

    public void RestartBridge(bool freshConfig = false)
    {
        Stop(_bridge);
        // Without config.json the next start begins from defaults; File.Delete does not throw when
        // the file is absent.
        if (freshConfig) File.Delete(Path.Combine(KioskApp, "config.json"));
        _bridge = Start("src", "http://127.0.0.1:9100");
    }

    public Task<(int Status, JsonNode? Json)> Get(string path) => Read(_http.GetAsync(path));

    public Task<(int Status, JsonNode? Json)> Post(string path, object? body = null) =>
        Read(body is null ? _http.PostAsync(path, null) : _http.PostAsJsonAsync(path, body));

    static async Task<(int, JsonNode?)> Read(Task<HttpResponseMessage> send)
    {
        using var resp = await send;
        var text = await resp.Content.ReadAsStringAsync();
        // Only bodies starting with { or [ are parsed; any other text, an empty body included,
        // becomes a JSON string value.
        return ((int)resp.StatusCode, text.Length > 0 && text[0] is '{' or '[' ? JsonNode.Parse(text) : JsonValue.Create(text));
    }

    /// <summary>Waits for the job with this title to land in the CUPS queue's folder.</summary>
    public static byte[] Job(string queue, string title)
    {
        var dir = Path.Combine("/var/spool/kiosk-printers", queue);
        // Polls about 10 seconds (100 × 100 ms) for a file whose name ends in -title, then throws
        // FileNotFoundException.
        for (var i = 0; i < 100; i++, Thread.Sleep(100))
        {
            var file = Directory.EnumerateFiles(dir).FirstOrDefault(f => f.EndsWith("-" + title));
            if (file is not null) return File.ReadAllBytes(file);
        }
        throw new FileNotFoundException($"No job '{title}' in {dir}");
    }

    /// <summary>
    /// A missing record file reads as an empty string.
    /// </summary>
    public string Record(string name) => File.Exists(Path.Combine(Records, name)) ? File.ReadAllText(Path.Combine(Records, name)) : "";

    Process Start(string project, string url, string? arg = null, params (string Key, string Value)[] env)
    {
        // The src project builds Kiosk.Bridge.dll; the others are named after their folder.
        var name = Path.GetFileName(project) == "src" ? "Kiosk.Bridge" : Path.GetFileName(project);
        var psi = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(Root, project, "bin", Configuration, "net10.0", name + ".dll"), "--urls", url } };
        if (arg is not null) psi.ArgumentList.Add(arg);
        psi.Environment["STUB_RECORD_DIR"] = Records;
        psi.Environment["KIOSK_API_BASE"] = BackOfficeUrl;
        psi.Environment["SEPEHR_BRIDGE_URL"] = SepehrUrl;
        // stubs/bin goes first on PATH so that commands the bridge runs are found there before
        // system ones.
        psi.Environment["PATH"] = Path.Combine(Root, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["Logging__LogLevel__Default"] = "Warning";
        foreach (var (key, value) in env) psi.Environment[key] = value;
        var process = Process.Start(psi)!;

        using var probe = new HttpClient();
        // Waits up to 30 seconds; any HTTP answer, even an error status, counts as started, and
        // connection failures are retried only while the process is alive, so an early exit lets
        // the exception through.
        for (var i = 0; i < 300; i++, Thread.Sleep(100))
        {
            try { probe.GetAsync(url).Wait(); return process; }
            catch (AggregateException) when (!process.HasExited) { }
        }
        throw new InvalidOperationException($"{project} did not start on {url}");
    }

    static void Stop(Process? process)
    {
        if (process is null || process.HasExited) return;
        // Kill(true) also ends the process's children.
        process.Kill(true);
        process.WaitForExit();
    }

    static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "KioskBridge.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public void Dispose()
    {
        Stop(_bridge);
        Stop(_sepehr);
        Stop(_backOffice);
    }
}
