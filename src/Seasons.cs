namespace SomedayDesk;

/// <summary>
/// The year's fixed markers: New Year's Day, the solstices and equinoxes, by
/// year (<see cref="Utc" />).
/// </summary>
internal static class Seasons
{
    /// <summary>What a marker is: a turn of the year, or a turn of a season.</summary>
    public enum Marker
    {
        /// <summary>
        /// Order matters: Year casts i + 1 to a Marker for Utc's which = i. NewYear must stay 0,
        /// and the turns must follow in March, June, September, December order.
        /// </summary>
        NewYear,
        SpringEquinox,
        SummerSolstice,
        FallEquinox,
        WinterSolstice,
    }

    /// <summary>The name people say for each marker.</summary>
    public static string Name(Marker marker) => marker switch
    {
        Marker.NewYear => "New Year's Day",
        Marker.SpringEquinox => "Spring equinox",
        Marker.SummerSolstice => "Summer solstice",
        Marker.FallEquinox => "Fall equinox",
        _ => "Winter solstice",
    };

    /// <summary>
    /// An encouraging note for each: what the day is for.
    /// </summary>
    public static string Note(Marker marker) => marker switch
    {
        Marker.NewYear => "A fresh page for your board",
        Marker.SpringEquinox => "Day and night in balance: a season for planting new goals",
        Marker.SummerSolstice => "The longest day: let your goals grow in the light",
        Marker.FallEquinox => "Day and night in balance again: a time to gather what's grown",
        _ => "The longest night: from here, the light returns",
    };

    /// <summary>
    /// The next marker on or after the given day, in the given zone's local
    /// days.
    /// </summary>
    public static Next After(DateOnly day, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        // Next year's markers are included so a day after the December turn still finds next New
        // Year's Day. A marker on the day itself counts, with Days 0.
        var upcoming = Year(day.Year, zone).Concat(Year(day.Year + 1, zone))
            .Where(m => m.When >= day)
            .OrderBy(m => m.When)
            .First();
        // Dec 25 to Jan 1 gives 7.
        return new(upcoming.Marker, upcoming.When.DayNumber - day.DayNumber);
    }

    /// <summary>
    /// The marker a card shows: its name, and how many days away.
    /// </summary>
    public readonly record struct Next(Marker Marker, int Days);

    /// <summary>
    /// The year's markers in the zone's local days: January 1, then the four
    /// turns of the seasons.
    /// </summary>
    public static IEnumerable<(Marker Marker, DateOnly When)> Year(int year, TimeZoneInfo zone)
    {
        // New Year's Day is a calendar date, so it needs no zone conversion.
        yield return (Marker.NewYear, new DateOnly(year, 1, 1));
        for (var i = 0; i < 4; i++)
            yield return ((Marker)(i + 1), DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(Utc(year, i), zone)));
    }

    /// <summary>
    /// When a season's turn happens in a year, in UTC (Meeus, chapter 27): the
    /// mean instant from a polynomial in millennia from 2000, corrected by the
    /// largest periodic terms.
    /// </summary>
    /// <param name="which">0 = March, 1 = June, 2 = September, 3 = December.</param>
    public static DateTime Utc(int year, int which)
    {
        // Millennia from 2000: year 2025 gives 0.025.
        var y = (year - 2000) / 1000d;
        var jde0 = which switch
        {
            0 => 2451623.80984 + 365242.37404 * y + 0.05169 * y * y - 0.00411 * y * y * y - 0.00057 * y * y * y * y,
            1 => 2451716.56767 + 365241.62603 * y + 0.00325 * y * y + 0.00888 * y * y * y - 0.00030 * y * y * y * y,
            2 => 2451810.21715 + 365242.01767 * y - 0.11575 * y * y + 0.00337 * y * y * y + 0.00078 * y * y * y * y,
            _ => 2451900.05952 + 365242.74049 * y - 0.06223 * y * y - 0.00823 * y * y * y + 0.00032 * y * y * y * y,
        };

        // Julian centuries from JD 2451545.0.
        var t = (jde0 - 2451545.0) / 36525d;
        var m = Radians(35999.373 * t - 2.47);
        var e = 1 + 0.0334 * Math.Cos(m) + 0.0007 * Math.Cos(2 * m);
        var perturbation = 0d;
        // B and C are indexed by A's length, so all three must stay the same length.
        for (var i = 0; i < A.Length; i++) perturbation += A[i] * Math.Cos(Radians(B[i] + C[i] * t));
        var instant = jde0 + (0.00001 * perturbation) / e;
        // JD 2440587.5 is the Unix epoch, so the difference is days since 1970-01-01.
        return DateTime.SpecifyKind(DateTime.UnixEpoch.AddDays(instant - 2440587.5), DateTimeKind.Utc);
    }

    /// <summary>
    /// Degrees to radians, wrapped into a full circle first: the trig
    /// functions need radians, and wrapping keeps the large arguments small;
    /// the sine and cosine only look at the angle modulo 360 degrees anyway.
    /// </summary>
    private static double Radians(double degrees) => degrees % 360 * Math.PI / 180;

    // Meeus's periodic terms, chapter 27: amplitude, starting angle in
    // degrees, and the rate in degrees per century.
    private static readonly double[] A =
    [ 485, 203, 199, 182, 156, 136, 77, 74, 70, 58, 52, 50, 45, 44, 29, 18, 17, 16, 14, 12, 12, 12, 9, 8 ];

    /// <summary>
    /// Starting angles in degrees, index by index with A.
    /// </summary>
    private static readonly double[] B =
    [ 324.96, 337.23, 342.08, 27.85, 73.14, 171.52, 222.54, 296.72, 243.58, 119.81, 297.17, 21.02,
      247.54, 325.15, 60.93, 155.12, 288.79, 198.04, 199.76, 95.39, 287.11, 320.81, 227.73, 15.45 ];

    /// <summary>
    /// Rates in degrees per century, index by index with A.
    /// </summary>
    private static readonly double[] C =
    [ 1934.136, 32964.467, 20.186, 445267.112, 45036.886, 22518.443, 65928.934, 3034.906, 9037.513,
      33718.147, 150.678, 2281.226, 29929.562, 31555.956, 4443.417, 67555.328, 4562.452, 62894.029,
      31436.921, 14577.848, 31931.756, 34777.259, 1222.114, 16859.074 ];
}
