// Stands in for the update service that UpdateCheck reads version.json from (the program's
// --update-service <url> points at this). It keeps the versions published to it and answers the
// newest one; --latest <version> publishes one at start, POST /releases publishes more.
using System.Collections.Concurrent;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var releases = new ConcurrentDictionary<Version, string?>();
if (app.Configuration["latest"] is { } first)
{
    if (!Version.TryParse(first.TrimStart('v', 'V'), out var version))
        throw new ArgumentException($"--latest \"{first}\" is not a version.");
    releases[version] = app.Configuration["page"];
}

// version.json: the newest version published, and its page when one was given.
app.MapGet("/version.json", () =>
{
    if (releases.IsEmpty) return Results.NotFound(new { error = "No version has been published yet." });
    var newest = releases.Keys.Max()!;
    return releases[newest] is { } page
        ? Results.Json(new { version = newest.ToString(), page })
        : Results.Json(new { version = newest.ToString() });
});

// Publishes a version: { "version": "1.2.0", "page": "https://..." }.
app.MapPost("/releases", (Release release) =>
{
    if (!Version.TryParse(release.Version?.TrimStart('v', 'V'), out var version))
        return Results.BadRequest(new { error = $"\"{release.Version}\" is not a version." });
    releases[version] = release.Page;
    app.Logger.LogInformation("Published {Version}", version);
    return Results.Created("/version.json", new { version = version.ToString() });
});

// Every version published, newest first.
app.MapGet("/releases", () => releases.OrderByDescending(release => release.Key)
    .Select(release => new { version = release.Key.ToString(), page = release.Value }));

app.Run();

/// <summary>A version posted to /releases.</summary>
sealed record Release(string? Version, string? Page);
