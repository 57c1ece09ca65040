// Stands in for the crash report receiver that CrashReporter posts to (its endpoint variable,
// CALVINIX_CRASH_ENDPOINT, points at this). It accepts a report, keeps it as a numbered file and
// answers its number; a body that isn't a report is refused with 400, a body too large with 413.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

// --store <folder> keeps the reports somewhere else; --most-bytes <n> changes the size limit.
var store = Path.GetFullPath(app.Configuration["store"] ?? Path.Combine(Path.GetTempPath(), "crash-reports"));
var mostBytes = int.TryParse(app.Configuration["most-bytes"], out var limit) ? limit : 256 * 1024;
Directory.CreateDirectory(store);
var gate = new object();
string[] required = ["product", "version", "kind", "occurredAt"];

app.MapPost("/api/crash/", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    var body = await reader.ReadToEndAsync();
    if (body.Length > mostBytes)
        return Results.Json(new { error = $"The report is larger than {mostBytes} bytes." }, statusCode: 413);

    JsonObject? report;
    try { report = JsonNode.Parse(body) as JsonObject; }
    catch (JsonException) { report = null; }
    if (report is null)
        return Results.BadRequest(new { error = "The body is not a JSON object." });
    var missing = required.Where(name => report[name] is not JsonValue value || value.GetValueKind() != JsonValueKind.String).ToList();
    if (missing.Count > 0)
        return Results.BadRequest(new { error = "The report lacks " + string.Join(", ", missing) + "." });

    int id;
    lock (gate)
    {
        id = Numbers().DefaultIfEmpty(0).Max() + 1;
        report["id"] = id;
        report["receivedAt"] = DateTimeOffset.UtcNow.ToString("O");
        File.WriteAllText(Path.Combine(store, $"{id}.json"), report.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
    app.Logger.LogInformation("Report #{Id}: {Kind} from {Product} {Version}", id, report["kind"], report["product"], report["version"]);
    return Results.Json(new { id }, statusCode: 201);
});

// The reports kept so far, newest first, and one report by its number.
app.MapGet("/api/crash/", () => Results.Json(Numbers().OrderDescending().Select(id =>
{
    var report = JsonNode.Parse(File.ReadAllText(Path.Combine(store, $"{id}.json")))!;
    return new { id, kind = (string?)report["kind"], exceptionType = (string?)report["exceptionType"], receivedAt = (string?)report["receivedAt"] };
})));

app.MapGet("/api/crash/{id:int}", (int id) =>
{
    var file = Path.Combine(store, $"{id}.json");
    return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
});

app.Logger.LogInformation("Keeping crash reports in {Store}", store);
app.Run();

IEnumerable<int> Numbers() => Directory.GetFiles(store, "*.json")
    .Select(file => int.TryParse(Path.GetFileNameWithoutExtension(file), out var number) ? number : 0)
    .Where(number => number > 0);
