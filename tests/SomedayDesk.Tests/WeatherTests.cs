/*
 * Exercises Weather's ZIP lookup, its refresh from a service that answers like weather.gov, its
 * keeping of a forecast when a refresh fails, and ReadForecast on its own. Each test instance
 * points Settings.DataFolder at a new temp folder. The refresh tests point the static
 * Weather.Service at a Server, which is a loopback HttpListener that records every requested path
 * and answers from Forecasts. Forecasts builds its replies from the current clock with Periods and
 * Period, so the expected hours and days line up whenever the tests run.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SomedayDesk.Tests;

public class WeatherTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with its own new data folder.
    /// </summary>
    public WeatherTests()
    {
        Settings.DataFolder = Directory.CreateTempSubdirectory("weather-tests").FullName;
    }

    [Fact]
    public void ZipCodesAreLookedUpByFiveDigitsKeepingTheirLeadingZeros()
    {
        Assert.True(Weather.Known("60601"));
        Assert.Equal((42.355097, -71.065737), Weather.Place("02108"));
        Assert.NotNull(Weather.Place("00901"));
        Assert.All(["59715", "96813", "99501", "04101"], zip => Assert.True(Weather.Known(zip)));
        // A four-digit code is not padded, so the leading zero is required; letters and codes not
        // in the table are rejected.
        Assert.False(Weather.Known("2108"));
        Assert.False(Weather.Known("99999"));
        Assert.False(Weather.Known("0210x"));
    }

    [Fact]
    public async Task ARefreshGoesFromThePointThroughBothForecastsToTheReading()
    {
        using var server = new Server(Forecasts);
        Weather.Service = server.Address;
        await Weather.RefreshAsync("02108");

        // The point path carries the place rounded to two decimals: 42.355097 becomes 42.36 and
        // -71.065737 becomes -71.07.
        Assert.Equal("/points/42.36,-71.07", server.Asked[0]);
        var now = Assert.IsType<Weather.Now>(Weather.For("02108"));
        // The hour already over is skipped.
        Assert.Equal((51, "Partly cloudy", Weather.Sky.PartlyCloudy), (now.Temperature, now.Conditions, now.Sky));
        // High and low come from the Today and Tonight periods, 61 and 45, and Coming reflects the
        // Tonight period's rain showers.
        Assert.Equal((61, 45, "Rain tonight"), (now.High, now.Low, now.Coming));
        var ahead = Assert.IsType<Weather.Forecast>(Weather.ForecastFor("02108"));
        Assert.Equal(Weather.HoursKept, ahead.Hours.Count);
        Assert.Equal(51, ahead.Hours[0].Temperature);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The first day's chance of 70 matches the Tonight period rather than Today's 10, and
        // words are lowercased after their first letter, so "Mostly Cloudy" becomes "Mostly
        // cloudy".
        Assert.Equal(
            [new(today, 61, 45, Weather.Sky.Clear, "Sunny", 70), new(today.AddDays(1), 64, 48, Weather.Sky.Cloudy, "Mostly cloudy", 20)],
            ahead.Days);
        Assert.Null(Weather.For("60601"));
    }

    [Fact]
    public async Task AnErrorReplyKeepsTheLastForecast()
    {
        using var server = new Server(Forecasts);
        Weather.Service = server.Address;
        // The first refresh succeeds and stores a forecast for 75201 to compare against after the
        // failure.
        await Weather.RefreshAsync("75201");
        var kept = Weather.ForecastFor("75201");
        Assert.NotNull(kept);

        server.Failing = true;
        await Weather.RefreshAsync("77002");
        // With every reply failing, a refresh for another code leaves the earlier forecast as the
        // very same object and stores nothing for the new code.
        Assert.Same(kept, Weather.ForecastFor("75201"));
        Assert.NotNull(Weather.For("75201"));
        Assert.Null(Weather.ForecastFor("77002"));
    }

    [Fact]
    public void TheOvernightPeriodJoinsTodayRatherThanAddingYesterday()
    {
        var day = new DateTime(2026, 3, 10);
        string forecast = Periods(
            Period("Overnight", day.AddHours(2), day.AddHours(6), false, 40, "Clear", 0),
            Period("Today", day.AddHours(6), day.AddHours(18), true, 60, "Sunny", 0),
            Period("Tonight", day.AddHours(18), day.AddHours(30), false, 42, "Clear", 0));
        // A single hourly period at 02:00 is enough because only the days are checked.
        string hourly = Periods(Period("", day.AddHours(2), day.AddHours(3), false, 40, "Clear", 0));

        var read = Weather.ReadForecast(hourly, forecast, new DateTimeOffset(day.AddHours(2)));

        // The Overnight period at 02:00 yields no day of its own; the one day takes Today's high
        // 60 and Tonight's low 42, not the overnight 40.
        var only = Assert.Single(read.Days);
        Assert.Equal((DateOnly.FromDateTime(day), 60, 42), (only.Date, only.High, only.Low));
    }

    /// <summary>Answers like weather.gov: the point, then its two forecasts, from the test's clock.</summary>
    private static string? Forecasts(string path, string address)
    {
        // hour is the start of the current clock hour, so the hourly periods run from one hour
        // before it (i = -1, 50°) to 28 hours after, and the current one (i = 0) reads 51°.
        var hour = DateTime.Today.AddHours(DateTime.Now.Hour);
        var today = DateTime.Today;
        // The point reply embeds the server's own address in both forecast links, so the follow-up
        // requests reach the same Server; any other path gets null and so a 404.
        return path switch
        {
            _ when path.StartsWith("/points/", StringComparison.Ordinal) =>
                $$$"""{"properties":{"forecast":"{{{address}}}gridpoints/BOX/71,90/forecast","forecastHourly":"{{{address}}}gridpoints/BOX/71,90/forecast/hourly"}}""",
            "/gridpoints/BOX/71,90/forecast/hourly" => Periods(Enumerable.Range(-1, 30)
                .Select(i => Period("", hour.AddHours(i), hour.AddHours(i + 1), true, 51 + i, "Partly Cloudy", 10)).ToArray()),
            "/gridpoints/BOX/71,90/forecast" => Periods(
                Period("Today", today.AddHours(6), today.AddHours(18), true, 61, "Sunny", 10),
                Period("Tonight", today.AddHours(18), today.AddHours(30), false, 45, "Rain Showers", 70),
                Period("Tuesday", today.AddHours(30), today.AddHours(42), true, 64, "Mostly Cloudy", 20),
                Period("Tuesday Night", today.AddHours(42), today.AddHours(54), false, 48, "Mostly Cloudy", 20)),
            _ => null,
        };
    }

    /// <summary>
    /// Wraps period objects in the properties.periods array that both forecast replies share.
    /// </summary>
    private static string Periods(params string[] periods) =>
        """{"properties":{"periods":[""" + string.Join(',', periods) + "]}}";

    /// <summary>
    /// Times are written with the machine's local UTC offset, which DateTimeOffset applies to a
    /// DateTime that is not marked as UTC.
    /// </summary>
    private static string Period(string name, DateTime start, DateTime end, bool day, int temperature, string words, int chance) =>
        $$$"""
        {"name":"{{{name}}}","startTime":"{{{new DateTimeOffset(start):yyyy-MM-ddTHH:mm:sszzz}}}","endTime":"{{{new DateTimeOffset(end):yyyy-MM-ddTHH:mm:sszzz}}}",
         "isDaytime":{{{(day ? "true" : "false")}}},"temperature":{{{temperature}}},"temperatureUnit":"F","shortForecast":"{{{words}}}",
         "probabilityOfPrecipitation":{"unitCode":"wmoUnit:percent","value":{{{chance}}}}}
        """;

    /// <summary>A server on 127.0.0.1 that answers each path from a function, or 404.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new();

        public Server(Func<string, string, string?> answer)
        {
            // A TcpListener on port 0 borrows a free port number and then releases it for the
            // HttpListener prefix.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            listener.Prefixes.Add(Address);
            listener.Start();
            // Requests are served one at a time in the background while the listener is listening.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    string path = context.Request.Url!.AbsolutePath;
                    Asked.Add(path);
                    // Failing skips the answer function and gives 500; otherwise a null answer
                    // gives 404 with an empty body.
                    string? body = Failing ? null : answer(path, Address);
                    context.Response.StatusCode = body is null ? (Failing ? 500 : 404) : 200;
                    byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public string Address { get; }
        public List<string> Asked { get; } = [];
        public bool Failing { get; set; }

        public void Dispose() => listener.Close();
    }
}
