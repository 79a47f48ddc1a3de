// Stand-in for the store's back-office API, for running Kiosk Bridge without it: answers from the data file it is given.
// Data folder: first non-option argument, else env BACKOFFICE_DATA, else "data" next to the built dll (the sample data/
// is copied there on build). It holds data.json (devices, voiceLanguages, orders; re-read on every request) and
// packs/<packId>/*.mp3, zipped on request.
using System.IO.Compression;
using System.Text.Json.Nodes;

string? dataArg = null;
var rest = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith('-')) { rest.Add(args[i]); if (!args[i].Contains('=') && i + 1 < args.Length) rest.Add(args[++i]); }
    else if (dataArg == null) dataArg = args[i];
    else rest.Add(args[i]);
}
var dataDir = Path.GetFullPath(dataArg ?? (Environment.GetEnvironmentVariable("BACKOFFICE_DATA") is { Length: > 0 } env
    ? env : Path.Combine(AppContext.BaseDirectory, "data")));

var app = WebApplication.CreateBuilder(rest.ToArray()).Build();
app.Logger.LogInformation("Back-office stand-in serving data from {Dir}", dataDir);

JsonObject Load() => JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "data.json")))!.AsObject();
IEnumerable<JsonObject> List(string name) => (Load()[name] as JsonArray ?? []).OfType<JsonObject>();
bool Same(JsonNode? node, string? value) => string.Equals(node?.ToString(), value, StringComparison.OrdinalIgnoreCase);
IResult Ok(JsonNode? data) => Results.Json(new JsonObject { ["success"] = true, ["data"] = data });
IResult Fail(int status, string message) => Results.Json(new JsonObject { ["success"] = false, ["message"] = message }, statusCode: status);
JsonObject? Device(string code) => List("devices").FirstOrDefault(d => Same(d["code"], code));

app.MapGet("/api/device-ui/{code}", (string code) =>
{
    if (Device(code) is not { } dev) return Fail(404, $"No device with activation code '{code}'");
    var data = new JsonObject { ["deviceId"] = dev["deviceId"]?.DeepClone() };
    foreach (var (key, value) in dev["ui"] as JsonObject ?? []) data[key] = value?.DeepClone();
    return Ok(data);
});

app.MapGet("/api/menu/by-device/{code}", (string code) => Device(code) is { } dev
    ? Ok(new JsonObject { ["storeId"] = dev["storeId"]?.DeepClone(), ["deviceId"] = dev["deviceId"]?.DeepClone() })
    : Fail(404, $"No device with activation code '{code}'"));

app.MapGet("/api/voice-languages", () => Ok(Load()["voiceLanguages"]?.DeepClone() ?? new JsonArray()));

app.MapGet("/api/voice-languages/{packId}/download", (string packId) =>
{
    var dir = Path.Combine(dataDir, "packs", packId);
    if (packId is "." or ".." || packId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
        || !List("voiceLanguages").Any(v => Same(v["id"], packId)) || !Directory.Exists(dir))
        return Fail(404, $"No voice pack '{packId}'");
    using var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(dir, zip, CompressionLevel.Fastest, includeBaseDirectory: false);
    return Results.File(zip.ToArray(), "application/zip", packId + ".zip");
});

app.MapGet("/api/orders/display-language", (string? displayOrderNumber, string? storeId) =>
{
    if (!long.TryParse(displayOrderNumber, out var n)) return Fail(400, "displayOrderNumber must be a number");
    // Display numbers repeat over time, so the latest matching order (last in the file) wins.
    var order = List("orders").LastOrDefault(o => Same(o["displayOrderNumber"], n.ToString())
        && (string.IsNullOrWhiteSpace(storeId) || Same(o["storeId"], storeId)));
    return order is null
        ? Fail(404, $"No order with display number {n}" + (string.IsNullOrWhiteSpace(storeId) ? "" : $" in store '{storeId}'"))
        : Ok(new JsonObject { ["language"] = order["language"]?.DeepClone() });
});

app.MapFallback((HttpContext ctx) => Fail(404, $"No route {ctx.Request.Method} {ctx.Request.Path}"));

app.Run();
