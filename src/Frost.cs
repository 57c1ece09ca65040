using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace SomedayDesk;

/// <param name="Rare">The station has no freeze dates: frost is rare there, and the dates are left empty.</param>
/// <param name="Station">How far away those days came from, for the screen's words (e.g. "19 km away").</param>
internal sealed record FrostDates(
    DateOnly Last, DateOnly LastLate, DateOnly First, DateOnly FirstEarly,
    bool Rare, string Station);

/// <summary>
/// A year's run of frost for where you are, read from the nearest of the stations bundled
/// with the app -- or nothing at all when no station is within <see cref="FarthestKm"/>.
/// <para>
/// Each station row holds its latitude, longitude and four days of the year (last spring
/// freeze, its late end, first fall freeze, its early end). A day past February 28 moves
/// one on in a leap year.
/// </para>
/// </summary>
internal static class Frost
{
    /// <summary>One station's row from the bundled file.</summary>
    private readonly record struct Station(
        double Lat, double Lon, int Last, int LastLate, int First, int FirstEarly);

    /// <summary>Beyond this a station is just the wrong place, and we say nothing.</summary>
    public const double FarthestKm = 150;

    /// <summary>
    /// The list is loaded on first use and kept. An empty list from a missing resource is kept too,
    /// so every later call returns null.
    /// </summary>
    private static List<Station>? stations;

    /// <summary>The run of frost for a ZIP in a year -- or null when the ZIP can't be placed
    /// or no station is near enough to say anything.</summary>
    public static FrostDates? For(string? zip, int year)
    {
        if (zip is null || Weather.Place(zip) is not { } place) return null;
        return At(place, year);
    }

    /// <summary>The run of frost at a spot in a year.</summary>
    public static FrostDates? At((double Lat, double Lon) place, int year)
    {
        stations ??= Load();
        if (stations.Count == 0) return null;

        var nearest = stations.MinBy(station => Km(place, (station.Lat, station.Lon)))!;
        var distance = Km(place, (nearest.Lat, nearest.Lon));
        // A station exactly 150 km away still counts.
        if (distance > FarthestKm) return null;

        // The distance is rounded to whole kilometres, so 18.6 becomes "19 km away".
        var station = $"{distance:0} km away";
        // A zero last-freeze day marks a station without freezes, and the four dates stay default.
        if (nearest.Last == 0)
            return new FrostDates(default, default, default, default, Rare: true, station);

        return new FrostDates(
            Day(year, nearest.Last), Day(year, nearest.LastLate),
            Day(year, nearest.First), Day(year, nearest.FirstEarly), Rare: false, station);
    }

    internal static DateOnly Day(int year, int dayOfYear)
    {
        var date = new DateOnly(year, 1, 1).AddDays(dayOfYear - 1);
        // Day numbers follow a 365-day year. In a leap year day 60 would land on February 29, so
        // one more day keeps it March 1, while day 59 stays February 28.
        return DateTime.IsLeapYear(year) && dayOfYear > 59 ? date.AddDays(1) : date;
    }

    /// <summary>Great-circle distance in kilometres.</summary>
    internal static double Km((double Lat, double Lon) a, (double Lat, double Lon) b)
    {
        const double RadiansPerDegree = Math.PI / 180;
        var dLat = (b.Lat - a.Lat) * RadiansPerDegree;
        var dLon = (b.Lon - a.Lon) * RadiansPerDegree;
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(a.Lat * RadiansPerDegree) * Math.Cos(b.Lat * RadiansPerDegree)
              * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 6371 is Earth's mean radius in kilometres, so one degree of latitude comes to about
        // 111.2 km.
        return 2 * 6371 * Math.Asin(Math.Sqrt(h));
    }

    private static List<Station> Load()
    {
        var all = new List<Station>(7000);
        using var raw = typeof(Frost).Assembly.GetManifestResourceStream("frost.csv.gz");
        // No bundled file means no stations, not an error.
        if (raw is null) return all;

        using var reader = new StreamReader(new GZipStream(raw, CompressionMode.Decompress));
        while (reader.ReadLine() is { } line)
        {
            var f = line.Split(',');
            // Rows with another field count or an unreadable number, such as a header, are
            // skipped.
            if (f.Length != 6) continue;
            // Invariant culture makes a decimal point read the same under any user locale.
            if (!double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)) continue;
            if (!double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) continue;
            if (!int.TryParse(f[2], out var last)) continue;
            if (!int.TryParse(f[3], out var lastLate)) continue;
            if (!int.TryParse(f[4], out var first)) continue;
            if (!int.TryParse(f[5], out var firstEarly)) continue;

            all.Add(new Station(lat, lon, last, lastLate, first, firstEarly));
        }
        return all;
    }
}
