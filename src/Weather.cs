using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using BravoTra.Diagnostics;

namespace SomedayDesk;

/// <summary>
/// Current conditions and the forecast for a US ZIP code, from weather.gov, which needs no key. A ZIP code is
/// resolved to its forecast office and grid once per run; after that each refresh is two requests, the hourly
/// forecast and the period forecast. The last pair read is kept on disk so it can be shown again at the next start.
/// </summary>
internal static class Weather
{
    /// <summary>How many hours ahead the hourly forecast keeps.</summary>
    public const int HoursKept = 24;

    /// <summary>A reading younger than this is not fetched again.</summary>
    private static readonly TimeSpan Recent = TimeSpan.FromMinutes(50);

    /// <summary>The chance of precipitation, in percent, from which it is called out.</summary>
    private const int Likely = 50;

    /// <summary>The largest reply read from weather.gov; <see cref="Patience"/> caps time, this caps volume.</summary>
    private const long MostBytes = 2L * 1024 * 1024;

    /// <summary>The coordinates each known ZIP code is centered near, loaded once from the bundled table.</summary>
    private static Dictionary<string, (double Latitude, double Longitude)>? zips;

    /// <summary>The last reading, its forecast, and the ZIP code they were read for.</summary>
    private static Now? latest;
    private static Forecast? latestForecast;
    private static string? latestZip;

    /// <summary>How long a fetched reading stays usable.</summary>
    public static readonly TimeSpan Freshness = TimeSpan.FromHours(3);

    /// <summary>Fires when <see cref="For"/> has something it didn't have: a reading that changed, or a place that
    /// was cleared.</summary>
    public static event Action? Changed;

    /// <summary>
    /// The current conditions for a ZIP code, if the last fetch of it is still fresh enough to use (<see cref="Freshness"/>).
    /// </summary>
    public static Now? For(string zip)
    {
        // A null ZIP code or a reading older than Freshness gives null, and the caller treats that
        // as no reading.
        if (zip is not null && zip == latestZip && latest is { } now && DateTime.Now - now.At < Freshness)
        {
            return now;
        }
        return null;
    }

    /// <summary>
    /// The hour-by-hour forecast for a ZIP code, if the last fetch of it is still fresh enough to use
    /// (<see cref="Freshness"/>).
    /// </summary>
    public static Forecast? ForecastFor(string zip)
    {
        if (zip is not null && zip == latestZip && latestForecast is { } ahead && DateTime.Now - ahead.At < Freshness)
        {
            return ahead;
        }
        return null;
    }

    /// <summary>Whether the ZIP code is one this app knows — five digits in the table it resolves against.</summary>
    public static bool Known(string zip) => Place(zip) is not null;

    /// <summary>The center of the area a ZIP code names, if the ZIP code is one this app knows.</summary>
    public static (double Latitude, double Longitude)? Place(string zip)
    {
        // The shape is checked before the table is needed, so input that isn't five digits never
        // loads it.
        if (zip.Length != 5 || !zip.All(char.IsAsciiDigit))
        {
            return null;
        }

        zips ??= LoadZips();
        return zips.TryGetValue(zip, out var point) ? point : null;
    }

    /// <summary>Every ZIP code this app can look up, read from the gzipped table bundled with it, one
    /// "zip,latitude,longitude" line each, decompressed as it's read.</summary>
    private static Dictionary<string, (double Latitude, double Longitude)> LoadZips()
    {
        var found = new Dictionary<string, (double Latitude, double Longitude)>(34000);
        using var archive = typeof(Weather).Assembly.GetManifestResourceStream("zips.csv.gz");
        if (archive is null)
        {
            return found; // The resource is missing, and Known and Place answer for an empty table.
        }

        using var lines = new StreamReader(new GZipStream(archive, CompressionMode.Decompress));
        while (lines.ReadLine() is { } line)
        {
            var columns = line.Split(',');
            // Lines without exactly three columns or with coordinates that don't parse are
            // skipped. The invariant culture reads the decimal point the same whatever the user's
            // locale.
            if (columns.Length == 3 && double.TryParse(columns[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                && double.TryParse(columns[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
            {
                // If a ZIP code appears twice, its last line wins.
                found[columns[0]] = (latitude, longitude);
            }
        }
        return found;
    }

    /// <summary>The forecast and hourly forecast URLs of each ZIP code's grid, resolved once per run.</summary>
    private static readonly Dictionary<string, (string Forecast, string Hourly)> Grids = [];
    private static string SavedFolder => Path.Combine(Settings.DataFolder, "weather");

    /// <summary>A place as "latitude,longitude", each rounded to two places.</summary>
    private static string Where((double Latitude, double Longitude) place) =>
        FormattableString.Invariant($"{Math.Round(place.Latitude, 2)},{Math.Round(place.Longitude, 2)}");

    /// <summary>
    /// Puts back what <see cref="RefreshAsync"/> last kept — for the same place, and only within
    /// <see cref="Freshness"/> of when it was written.
    /// </summary>
    public static bool LoadSaved(string zip)
    {
        if (zip is null || Place(zip) is not { } place)
        {
            return false;
        }

        try
        {
            var folder = SavedFolder;
            var which = Path.Combine(folder, "place.txt");
            var hourly = Path.Combine(folder, "hourly.json");
            var forecast = Path.Combine(folder, "forecast.json");
            // The saved pair is matched by rounded coordinates, not by ZIP code, so two ZIP codes
            // whose centers round to the same spot share it. For example, 39.7456,-97.0892 is kept
            // as "39.75,-97.09".
            if (!File.Exists(which) || !File.Exists(hourly) || !File.Exists(forecast) || File.ReadAllText(which).Trim() != Where(place))
            {
                return false;
            }
            // The age is taken from hourly.json because Save writes it last, so its time marks
            // when the whole pair was finished.
            var at = File.GetLastWriteTime(hourly);
            if (DateTime.Now - at >= Freshness)
            {
                return false;
            }
            var hourlyJson = File.ReadAllText(hourly);
            var forecastJson = File.ReadAllText(forecast);
            // At is set to the file's time rather than now, so Freshness and the Recent check in
            // RefreshAsync count from the fetch and not from the start of the app. Hours that
            // ended while the app was closed are skipped; if every hour has ended, Read throws
            // FormatException and the saved pair is not used.
            latest = Read(hourlyJson, forecastJson, DateTimeOffset.Now) with { At = at };
            latestForecast = ReadForecast(hourlyJson, forecastJson, DateTimeOffset.Now) with { At = at };
            latestZip = zip;
            Changed?.Invoke();
            return true;
        }
        // A saved pair that won't read back is skipped; the next refresh fetches a new one.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            AppLog.Warn("Saved weather unreadable: " + e.Message.TrimEnd('.'));
            return false;
        }
    }

    /// <summary>
    /// Keeps a pair of <see cref="RefreshAsync"/> reads on disk beside the place they were read for — for
    /// <see cref="LoadSaved"/> to find when the app starts.
    /// </summary>
    private static void Save((double Latitude, double Longitude) place, string hourly, string forecast)
    {
        try
        {
            Directory.CreateDirectory(SavedFolder);
            File.WriteAllText(Path.Combine(SavedFolder, "forecast.json"), forecast);
            File.WriteAllText(Path.Combine(SavedFolder, "place.txt"), Where(place));
            File.WriteAllText(Path.Combine(SavedFolder, "hourly.json"), hourly); // last, since its write time is the pair's age
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Couldn't keep the weather: " + e.Message.TrimEnd('.'));
        }
    }

    /// <summary>
    /// Fetches the weather for a ZIP code: the office and grid it's in, the first time it's seen, and then the
    /// hourly and period forecasts of that grid.
    /// </summary>
    public static async Task RefreshAsync(string zip)
    {
        if (zip is null || Place(zip) is not { } place)
        {
            // An empty or unknown ZIP code clears the reading rather than leaving the last place's up.
            bool emptied = latest is not null;
            latest = null;
            latestForecast = null;
            latestZip = null;
            if (emptied)
            {
                Changed?.Invoke();
            }
            return;
        }

        // One refresh at a time, and none while the last reading of this place is still recent.
        if (busy || (zip == latestZip && latest is { } seen && DateTime.Now - seen.At < Recent))
        {
            return;
        }
        // This is set before the first await, so a second call that arrives while the requests are
        // pending returns at the busy check. The finally block clears it on every path.
        busy = true;

        try
        {
            // Grids lives only in memory, so the first refresh after each start makes three
            // requests instead of two.
            if (!Grids.TryGetValue(zip, out var grid))
            {
                // The first sight of this ZIP: weather.gov answers the ZIP code's coordinates with the URLs of
                // the forecasts for the grid it's inside.
                string downloaded = await Get(FormattableString.Invariant($"{Service}points/{Where(place)}"));
                grid = ReadPoint(downloaded);
                // Only a points reply that passes ReadPoint is kept, so one that fails is asked
                // for again on the next refresh.
                Grids[zip] = grid;
            }

            string hourly = await Get(grid.Hourly);
            string forecast = await Get(grid.Forecast);
            var now = Read(hourly, forecast, DateTimeOffset.Now);
            var ahead = ReadForecast(hourly, forecast, DateTimeOffset.Now);
            // Compared with At set aside, or every reading would differ by its own reading time.
            bool changed = latest is not { } old || zip != latestZip || old with { At = now.At } != now
                || latestForecast is not { } had || !had.Hours.SequenceEqual(ahead.Hours)
                || !had.Days.SequenceEqual(ahead.Days);
            latest = now;
            latestForecast = ahead;
            latestZip = zip;
            // The pair is saved even when nothing changed, so the file's write time, and with it
            // the saved pair's age, starts again.
            Save(place, hourly, forecast);
            if (changed)
            {
                Changed?.Invoke();
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            // A failed request, a timeout, or a reply this reading doesn't recognise.
            AppLog.Warn("Weather failed: " + (e is TaskCanceledException ? "api.weather.gov didn't answer in time" : e.Message.TrimEnd('.')));
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>Whether a refresh is already under way.</summary>
    private static bool busy;

    /// <summary>How long weather.gov gets before a read is given up on.</summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    /// <summary>The client every weather.gov request goes through.</summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = Patience,
        MaxResponseContentBufferSize = MostBytes,
    };

    /// <summary>Reads a weather.gov document as text.</summary>
    private static async Task<string> Get(string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // weather.gov asks each client to identify itself in the User-Agent.
        request.Headers.UserAgent.ParseAdd($"SomedayDesk/{UpdateCheck.Running} (contact.example)");
        request.Headers.Accept.ParseAdd("application/geo+json");
        // A timeout after Patience surfaces as TaskCanceledException. A reply larger than
        // MostBytes fails with HttpRequestException. RefreshAsync catches both.
        using var response = await Http.SendAsync(request);
        // A status outside 2xx throws HttpRequestException here, and RefreshAsync logs it.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Reads the forecast and hourly forecast URLs out of a weather.gov points document.</summary>
    internal static (string Forecast, string Hourly) ReadPoint(string json)
    {
        using var document = JsonDocument.Parse(json);
        var properties = document.RootElement.GetProperty("properties");
        string forecast = properties.GetProperty("forecast").GetString() ?? "";
        string hourly = properties.GetProperty("forecastHourly").GetString() ?? "";
        if (!forecast.StartsWith(Service, StringComparison.Ordinal) || !hourly.StartsWith(Service, StringComparison.Ordinal))
        {
            // A URL read from this document is requested next, so it must stay at weather.gov.
            throw new FormatException("The forecast isn't at api.weather.gov");
        }
        return (forecast, hourly);
    }

    /// <summary>The address of api.weather.gov, or of a server standing in for it (--weather-service).</summary>
    internal static string Service
    {
        get => service;
        // A base given without its closing slash gets one, so the paths join onto it.
        set => service = value.TrimEnd('/') + "/";
    }
    private static string service = "https://api.weather.gov/";

    /// <summary>The current conditions: the first hour not yet over, the next high and low, and any precipitation
    /// likely in the next three periods.</summary>
    internal static Now Read(string hourlyJson, string forecastJson, DateTimeOffset now)
    {
        using var detail = JsonDocument.Parse(hourlyJson);
        using var words = JsonDocument.Parse(forecastJson);

        // FirstOrDefault on JsonElement gives a default element whose ValueKind is Undefined,
        // which is why the next check is on ValueKind. An hour whose end equals now counts as
        // over.
        var first = detail.RootElement.GetProperty("properties").GetProperty("periods")
            .EnumerateArray().FirstOrDefault(p => DateTimeOffset.Parse(p.GetProperty("endTime").GetString()!, CultureInfo.InvariantCulture) > now);
        if (first.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("The hourly forecast has no hour from now on");
        }
        string conditions = first.GetProperty("shortForecast").GetString() ?? "";
        bool day = first.GetProperty("isDaytime").GetBoolean();
        int temperature = Fahrenheit(first);

        var periods = words.RootElement.GetProperty("properties").GetProperty("periods").EnumerateArray().ToList();
        int? high = null, low = null;
        string? coming = null;
        if (periods.Count > 0)
        {
            // A forecast that opens on a day period gives that day's high and the following
            // night's low. One that opens on a night, as in an evening reading, gives only a low,
            // and High stays null.
            if (periods[0].GetProperty("isDaytime").GetBoolean())
            {
                high = Fahrenheit(periods[0]);
                if (periods.Count > 1)
                {
                    low = Fahrenheit(periods[1]);
                }
            }
            else
            {
                low = Fahrenheit(periods[0]);
            }

            // Only the first three periods are searched, and the loop stops at the first likely
            // one, so the nearest period is the one named.
            foreach (var soon in periods.Take(3))
            {
                // Only likely precipitation is called out: a thunderstorm as Storms, snow as Snow, anything
                // else wet as Rain, with the name of the period it falls in.
                int percent = soon.TryGetProperty("probabilityOfPrecipitation", out var chanceProperty) && chanceProperty.ValueKind == JsonValueKind.Object
                    && chanceProperty.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : 0;
                string shortForecast = soon.GetProperty("shortForecast").GetString() ?? "";
                Sky sky = SkyOf(shortForecast);
                if (percent >= Likely && sky is Sky.Rain or Sky.Snow or Sky.Storm)
                {
                    string what = sky is Sky.Storm ? "Storms" : sky is Sky.Snow ? "Snow" : "Rain";
                    // For example, "Tuesday Night" becomes "Rain Tuesday night". An empty name
                    // leaves "Rain " here, which TrimEnd turns into "Rain".
                    coming = (what + " " + When(soon.GetProperty("name").GetString() ?? "")).TrimEnd();
                }
                if (coming is not null)
                {
                    break;
                }
            }
        }

        // The sky is judged from the raw words, while Tidy only shapes the text that is shown.
        return new Now(temperature, Tidy(conditions), SkyOf(conditions), day, high, low, coming, now.LocalDateTime);
    }

    /// <summary>The hours ahead, and the forecast's periods gathered into days.</summary>
    internal static Forecast ReadForecast(string hourlyJson, string forecastJson, DateTimeOffset now)
    {
        using var detail = JsonDocument.Parse(hourlyJson);
        using var words = JsonDocument.Parse(forecastJson);

        // At most HoursKept hours are kept, counted from the first one not yet over.
        var hours = detail.RootElement.GetProperty("properties").GetProperty("periods")
            .EnumerateArray().Where(p => DateTimeOffset.Parse(p.GetProperty("endTime").GetString()!, CultureInfo.InvariantCulture) > now)
            .Take(HoursKept)
            .Select(p => new Hour(DateTimeOffset.Parse(p.GetProperty("startTime").GetString()!, CultureInfo.InvariantCulture).LocalDateTime,
                Fahrenheit(p), SkyOf(p.GetProperty("shortForecast").GetString() ?? ""), p.GetProperty("isDaytime").GetBoolean(), Chance(p)))
            .ToList();

        var days = new List<Day>();
        foreach (var period in words.RootElement.GetProperty("properties").GetProperty("periods").EnumerateArray())
        {
            var starts = DateTimeOffset.Parse(period.GetProperty("startTime").GetString()!, CultureInfo.InvariantCulture).LocalDateTime;
            // A period belongs to the day it starts on, so the Overnight period after midnight joins today.
            var date = DateOnly.FromDateTime(starts);
            int temperature = Fahrenheit(period);
            int chance = Chance(period);
            string shortForecast = period.GetProperty("shortForecast").GetString() ?? "";
            // A date can be reached twice, once by its day period and once by its night period, in
            // either order.
            int kept = days.FindIndex(d => d.Date == date);
            if (period.GetProperty("isDaytime").GetBoolean())
            {
                var opened = new Day(date, temperature, null, SkyOf(shortForecast), Tidy(shortForecast), chance);
                if (kept < 0)
                {
                    days.Add(opened);
                }
                else
                {
                    // A day period's sky and words replace those of a night that came first. The
                    // night's low is kept, and so is the larger of the two chances.
                    days[kept] = opened with { Low = days[kept].Low, Chance = Math.Max(chance, days[kept].Chance) };
                }
            }
            else if (kept < 0)
            {
                days.Add(new Day(date, null, temperature, SkyOf(shortForecast), Tidy(shortForecast), chance));
            }
            else
            {
                // A night that follows its day only sets the low, so the day's sky and words stay.
                days[kept] = days[kept] with { Low = temperature, Chance = Math.Max(chance, days[kept].Chance) };
            }
        }

        return new Forecast(hours, days, now.LocalDateTime);
    }

    /// <summary>The likelihood of precipitation for a specific period, or 0 if the forecast doesn't give one.</summary>
    private static int Chance(JsonElement period) =>
        period.TryGetProperty("probabilityOfPrecipitation", out var chance) && chance.ValueKind == JsonValueKind.Object
        && chance.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : 0;

    /// <summary>A period's temperature in whole degrees Fahrenheit.</summary>
    private static int Fahrenheit(JsonElement period)
    {
        double value = period.GetProperty("temperature").GetDouble();
        if (period.TryGetProperty("temperatureUnit", out var unit) && unit.GetString() == "C")
        {
            // For example, 21 °C gives 69.8, which shows as 70.
            value = value * 9 / 5 + 32;
        }
        // Math.Round rounds halves to the even number, so 72.5 gives 72 and 73.5 gives 74.
        return (int)Math.Round(value);
    }

    /// <summary>A period's name as it reads inside a sentence: "tonight", "Tuesday night".</summary>
    internal static string When(string name) => name switch
    {
        "Tonight" or "Overnight" or "Today" or "This Afternoon" or "This Evening" => name.ToLower(US),
        _ when name.EndsWith(" Night", StringComparison.Ordinal) => name[..^6] + " night",
        _ => name,
    };

    /// <summary>Words with only the first capitalized: "Mostly Cloudy" is "Mostly cloudy".</summary>
    internal static string Tidy(string words) =>
        string.Join(' ', words.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select((w, i) => i == 0 ? w : w.ToLower(US)));

    /// <summary>The kind of sky a forecast's words describe, the most severe first.</summary>
    internal static Sky SkyOf(string words)
    {
        // The order of these tests decides mixed words. "Rain And Snow" is Snow, "Thunderstorms
        // And Rain" is Storm, and "Rain And Fog" is Rain. "partly" is tested before "cloud"
        // because "Partly Cloudy" contains both. Anything that matches none of them, such as
        // "Sunny", is Clear.
        var lower = words.ToLowerInvariant();
        return lower.Contains("thunder") ? Sky.Storm
            : lower.Contains("snow") || lower.Contains("flurr") || lower.Contains("sleet") || lower.Contains("ice") || lower.Contains("blizzard") ? Sky.Snow
            : lower.Contains("rain") || lower.Contains("shower") || lower.Contains("drizzle") ? Sky.Rain
            : lower.Contains("fog") || lower.Contains("haze") || lower.Contains("smoke") || lower.Contains("dust") ? Sky.Fog
            : lower.Contains("partly") || lower.Contains("mostly sunny") || lower.Contains("mostly clear") ? Sky.PartlyCloudy
            : lower.Contains("cloud") || lower.Contains("overcast") ? Sky.Cloudy
            : Sky.Clear;
    }

    /// <summary>
    /// A fixed culture keeps lowercasing the same under any user culture, so an "I" doesn't turn
    /// into a dotless "ı".
    /// </summary>
    private static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The current conditions at a place: temperature, sky, whether it's day, the next high and low, any likely
    /// precipitation coming, and when it was read.
    /// </summary>
    public readonly record struct Now(
        int Temperature,
        string Conditions,
        Sky Sky,
        bool Day,
        int? High,
        int? Low,
        string? Coming,
        DateTime At);

    /// <summary>One hour of the hourly forecast.</summary>
    public readonly record struct Hour(DateTime Start, int Temperature, Sky Sky, bool Day, int Chance);

    /// <summary>
    /// One day of the forecast: its high and low where known, and the greatest chance of precipitation of its periods.
    /// </summary>
    public readonly record struct Day(
        DateOnly Date,
        int? High,
        int? Low,
        Sky Sky,
        string Conditions,
        int Chance);

    /// <summary>The hours and days ahead, and when they were read.</summary>
    public sealed record Forecast(IReadOnlyList<Hour> Hours, IReadOnlyList<Day> Days, DateTime At);

    /// <summary>The kinds of sky a forecast can describe.</summary>
    public enum Sky
    {
        Clear,
        PartlyCloudy,
        Cloudy,
        Rain,
        Snow,
        Storm,
        Fog,
    }
}
