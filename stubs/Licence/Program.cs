// Stand-in for the shop's licence service (activate and check), for trying the program's
// "Remove ads" window where the real service can't be reached. It always refuses: no key
// activates, and no licence is active. Start it with
//   dotnet run --project stubs/Licence -- --urls http://127.0.0.1:5083
// and start the program with --licence-service http://127.0.0.1:5083/api/activate.
using System.Text.Json;

var app = WebApplication.Create(args);

app.MapPost("/api/activate", async (HttpRequest request) =>
{
    var key = (await Read(request, "key"))?.Trim();
    return Results.Json(new
    {
        ok = false,
        message = string.IsNullOrEmpty(key)
            ? "No key was sent."
            : $"The key {key} isn't one this shop sold, so it can't remove the ads.",
    });
});

app.MapPost("/api/check", async (HttpRequest request) =>
{
    var device = await Read(request, "device");
    return Results.Json(new
    {
        ok = true,
        active = false,
        reason = "unknown",
        message = $"This shop has no licence for device {device ?? "(none)"}.",
    });
});

app.Run();

// One property of the JSON body, whatever its case; null when the body isn't JSON or lacks it.
static async Task<string?> Read(HttpRequest request, string name)
{
    try
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        foreach (var property in body.RootElement.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value.ToString();
    }
    catch (JsonException) { }
    return null;
}
