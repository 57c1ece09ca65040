// Stand-in for api.weather.gov (the points lookup, and a grid's period and hourly forecasts) and
// for NOAA CPC's outlook files (the 8-14 day KMZ maps and the 90-day lead KML maps), for trying
// the program's weather where those can't be reached. Everything is worked out from the place
// asked for and the clock: a seasonal normal for the latitude, a daily swing, and a day's weather
// drawn from the place and the date, so the same hour answers the same. Start it with
//   dotnet run --project stubs/Weather -- --urls http://127.0.0.1:5084
// and start the program with
//   --weather-service http://127.0.0.1:5084/ --outlook-service http://127.0.0.1:5084/
using System.Globalization;
using System.IO.Compression;
using System.Text;

var app = WebApplication.Create(args);
var invariant = CultureInfo.InvariantCulture;

// The point answers with the addresses of its two forecasts, here on the stand-in itself.
app.MapGet("/points/{latitude},{longitude}", (string latitude, string longitude, HttpRequest request) =>
{
    if (Place(latitude, longitude) is not { } place)
        return Results.NotFound();
    string grid = $"{request.Scheme}://{request.Host}{request.PathBase}/gridpoints/{Where(place)}";
    return Results.Json(new
    {
        properties = new
        {
            gridId = "STAND",
            forecast = grid + "/forecast",
            forecastHourly = grid + "/forecast/hourly",
            timeZone = $"UTC{Offset(place.Longitude):+0;-0}",
        },
    }, contentType: "application/geo+json");
});

// Fourteen periods of twelve hours, day 6 a.m. to 6 p.m. and night to 6 a.m., the first from now.
app.MapGet("/gridpoints/{latitude},{longitude}/forecast", (string latitude, string longitude) =>
{
    if (Place(latitude, longitude) is not { } place)
        return Results.NotFound();
    var now = LocalNow(place);
    var hour = new DateTimeOffset(now.Date.AddHours(now.Hour), now.Offset);
    var periods = new List<object>();
    DateTimeOffset start = hour;
    for (int number = 1; number <= 14; number++)
    {
        bool day = start.Hour is >= 6 and < 18;
        // A period runs to the next 6 a.m. or 6 p.m.
        var end = new DateTimeOffset(start.Date.AddHours(start.Hour < 6 ? 6 : start.Hour < 18 ? 18 : 30), start.Offset);
        string name = number == 1 && start.Hour < 6 ? "Overnight"
            : start.Date == now.Date ? (day ? (number == 1 && start.Hour >= 12 ? "This Afternoon" : "Today") : "Tonight")
            : start.ToString("dddd", invariant) + (day ? "" : " Night");
        // A day period gives the highest of its hours, a night the lowest, and both the likeliest
        // hour's chance.
        var date = DateOnly.FromDateTime(start.Date);
        var hours = Enumerable.Range(0, (int)(end - start).TotalHours).Select(h => start.AddHours(h)).ToList();
        var temperatures = hours.Select(h => Temperature(place, DateOnly.FromDateTime(h.Date), h.Hour)).ToList();
        int temperature = (int)Math.Round(day ? temperatures.Max() : temperatures.Min());
        int chance = hours.Max(h => Chance(place, h));
        periods.Add(Period(number, name, start, end, day, temperature, Words(chance, Cloud(place, date, day), temperature, day), chance));
        start = end;
    }
    return Results.Json(new { properties = new { periods } }, contentType: "application/geo+json");
});

// Forty-eight hours from the start of this one.
app.MapGet("/gridpoints/{latitude},{longitude}/forecast/hourly", (string latitude, string longitude) =>
{
    if (Place(latitude, longitude) is not { } place)
        return Results.NotFound();
    var now = LocalNow(place);
    var first = new DateTimeOffset(now.Date.AddHours(now.Hour), now.Offset);
    var periods = Enumerable.Range(0, 48).Select(h =>
    {
        var start = first.AddHours(h);
        var date = DateOnly.FromDateTime(start.Date);
        bool day = start.Hour is >= 6 and < 18;
        int temperature = (int)Math.Round(Temperature(place, date, start.Hour));
        int chance = Chance(place, start);
        return Period(h + 1, "", start, start.AddHours(1), day, temperature, Words(chance, Cloud(place, date, day), temperature, day), chance);
    }).ToList();
    return Results.Json(new { properties = new { periods } }, contentType: "application/geo+json");
});

// The week-two maps, valid from 8 to 14 days after today, as KMZ packages.
app.MapGet("/814{kind}_latest.kmz", (string kind) =>
{
    if (kind is not ("temp" or "prcp"))
        return Results.NotFound();
    var today = DateOnly.FromDateTime(DateTime.UtcNow);
    var from = today.AddDays(8);
    var to = today.AddDays(14);
    string title = $"8-14 Day {(kind == "temp" ? "Temperature" : "Precipitation")} Outlook Valid: {from.ToString("M/d/yyyy", invariant)} - {to.ToString("M/d/yyyy", invariant)}";
    using var bytes = new MemoryStream();
    using (var archive = new ZipArchive(bytes, ZipArchiveMode.Create))
    using (var writer = new StreamWriter(archive.CreateEntry($"814{kind}.kml").Open()))
        writer.Write(Map(title, kind, from.DayNumber));
    return Results.File(bytes.ToArray(), "application/vnd.google-earth.kmz");
});

// The seasonal maps: lead 1 is the three months from next month, each lead a month later.
app.MapGet("/lead{lead}_{kind}.kml", (string lead, string kind) =>
{
    if (!int.TryParse(lead, NumberStyles.None, invariant, out int ahead) || ahead is < 1 or > 13 || kind is not ("temp" or "prcp"))
        return Results.NotFound();
    var month = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1).AddMonths(ahead);
    string initials = string.Concat(Enumerable.Range(0, 3).Select(m => month.AddMonths(m).ToString("MMMM", invariant)[0]));
    string title = $"90-Day {(kind == "temp" ? "Temperature" : "Precipitation")} Outlook Valid: {initials} {month.Year}";
    return Results.Text(Map(title, kind, month.Year * 12 + month.Month), "application/vnd.google-earth.kml+xml");
});

app.Run();

// A place as two numbers, or null when they aren't a place on Earth.
static (double Latitude, double Longitude)? Place(string latitude, string longitude) =>
    double.TryParse(latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double la)
    && double.TryParse(longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double lo)
    && la is >= -90 and <= 90 && lo is >= -180 and <= 180 ? (la, lo) : null;

static string Where((double Latitude, double Longitude) place) =>
    FormattableString.Invariant($"{place.Latitude},{place.Longitude}");

// The place's standard time, one hour for each 15 degrees of longitude.
static int Offset(double longitude) => (int)Math.Round(longitude / 15);

static DateTimeOffset LocalNow((double Latitude, double Longitude) place) =>
    DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(Offset(place.Longitude)));

// A number from 0 to 1 drawn from the place, a day or an hour, and what it is for: the same
// question always draws the same number.
static double Draw((double Latitude, double Longitude) place, long when, int what)
{
    ulong mixed = (ulong)(long)(Math.Round(place.Latitude * 10) * 7919 + Math.Round(place.Longitude * 10) * 104729) ^ (ulong)when * 0x9E3779B97F4A7C15UL ^ (ulong)what * 0xC2B2AE3D27D4EB4FUL;
    mixed ^= mixed >> 33;
    mixed *= 0xFF51AFD7ED558CCDUL;
    mixed ^= mixed >> 33;
    return (mixed % 10000) / 10000.0;
}

// Degrees Fahrenheit at an hour of a day: the latitude's yearly normal, its season (coldest in
// late January, turned round south of the equator), the day's own lean, and the daily swing
// (warmest at 3 p.m.).
static double Temperature((double Latitude, double Longitude) place, DateOnly date, int hour)
{
    double latitude = Math.Abs(place.Latitude);
    double normal = 95 - 1.1 * latitude;
    double reach = Math.Max(2, 0.55 * latitude - 5);
    double season = -Math.Cos(2 * Math.PI * (date.DayOfYear - 20) / 365.25) * Math.Sign(place.Latitude);
    // Each day's lean holds at its noon and slides into the next day's, so midnight brings no jump.
    double at = date.DayNumber + (hour - 12) / 24.0;
    long before = (long)Math.Floor(at);
    double lean = ((Draw(place, before, 1) * (before + 1 - at) + Draw(place, before + 1, 1) * (at - before)) - 0.5) * 16;
    double swing = 9 * Math.Cos(2 * Math.PI * (hour - 15) / 24);
    return normal + reach * season + lean + swing;
}

// The chance of precipitation in an hour: the day's wetness, a little different each hour.
static int Chance((double Latitude, double Longitude) place, DateTimeOffset hour)
{
    var date = DateOnly.FromDateTime(hour.Date);
    double wet = Draw(place, date.DayNumber, 2);
    double chance = wet < 0.55 ? wet * 20 : (wet - 0.55) * 200 + Draw(place, date.DayNumber * 24 + hour.Hour, 3) * 15;
    return (int)Math.Clamp(Math.Round(chance / 10) * 10, 0, 100);
}

// How cloudy a half day is, from 0 (clear) to 4 (overcast).
static int Cloud((double Latitude, double Longitude) place, DateOnly date, bool day) =>
    (int)(Draw(place, date.DayNumber, day ? 4 : 5) * 5);

// The forecast's words for a chance, a sky and a temperature.
static string Words(int chance, int cloud, int temperature, bool day)
{
    string what = temperature <= 32 ? "Snow Showers" : temperature >= 75 ? "Showers And Thunderstorms" : "Rain Showers";
    if (chance >= 60)
        return what;
    if (chance >= 30)
        return (chance < 40 ? "Slight Chance " : "Chance ") + what;
    return cloud switch
    {
        0 => day ? "Sunny" : "Clear",
        1 => day ? "Mostly Sunny" : "Mostly Clear",
        2 => day ? "Partly Sunny" : "Partly Cloudy",
        3 => "Mostly Cloudy",
        _ => "Cloudy",
    };
}

static object Period(int number, string name, DateTimeOffset start, DateTimeOffset end, bool day, int temperature, string words, int chance) => new
{
    number,
    name,
    startTime = start,
    endTime = end,
    isDaytime = day,
    temperature,
    temperatureUnit = "F",
    probabilityOfPrecipitation = new { unitCode = "wmoUnit:percent", value = chance },
    shortForecast = words,
};

// An outlook map: the country and its neighbours cut into squares of five degrees, each shaded
// by how the odds lean there. The lean drifts with the map's period, so each period draws
// its own map, and every place asked for lies inside one of the squares.
static string Map(string title, string kind, int period)
{
    var kml = new StringBuilder();
    kml.Append("""<?xml version="1.0" encoding="UTF-8"?><kml xmlns="http://www.opengis.net/kml/2.2"><Document>""");
    kml.Append("<name>").Append(title).Append("</name>");
    double drift = period * (kind == "temp" ? 3.7 : 5.3);
    for (int south = 15; south < 75; south += 5)
    {
        for (int west = -180; west < -60; west += 5)
        {
            double latitude = south + 2.5, longitude = west + 2.5;
            double field = Math.Sin((longitude + drift) / 17) * Math.Cos((latitude - drift / 3) / 11);
            int chance = 33 + (int)(Math.Abs(field) * 45);
            string lean = field > 0.3 ? "Above" : field < -0.3 ? "Below" : Math.Abs(field) < 0.08 && kind == "temp" ? "Near" : "EC";
            if (lean == "EC")
                chance = 33;
            kml.Append("<Placemark><name>").Append(chance).Append("% Chance of ").Append(lean).Append("</name><Polygon><outerBoundaryIs><LinearRing><coordinates>");
            kml.Append(FormattableString.Invariant($"{west},{south} {west + 5},{south} {west + 5},{south + 5} {west},{south + 5} {west},{south}"));
            kml.Append("</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>");
        }
    }
    kml.Append("</Document></kml>");
    return kml.ToString();
}
