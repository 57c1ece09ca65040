namespace SomedayDesk;

/// <summary>
/// The moon's phase on a day, in a zone's local days. The instants of the new moons, quarters
/// and full moons are worked out astronomically (<see cref="Utc" />), as Seasons works out the
/// solstices, so a full moon lands on the day the almanacs give.
/// </summary>
internal static class Moon
{
    /// <summary>
    /// The eight phases. Order matters: a quarter's phase is twice its number (new 0, first
    /// quarter 1, full 2, last quarter 3), and the phase between it and the next follows it.
    /// </summary>
    public enum Phase
    {
        NewMoon,
        WaxingCrescent,
        FirstQuarter,
        WaxingGibbous,
        FullMoon,
        WaningGibbous,
        LastQuarter,
        WaningCrescent,
    }

    /// <summary>
    /// The moon on one day: its phase, how far through its cycle it is (0 new, 0.25 first
    /// quarter, 0.5 full, 0.75 last quarter), the full moon's traditional name on its day, and
    /// the days to the next new and full moons, 0 on their own days.
    /// </summary>
    public readonly record struct Day(Phase Phase, double Fraction, string? Name, int DaysToNew, int DaysToFull);

    /// <summary>The full moons' traditional names, January first.</summary>
    private static readonly string[] Names =
    [
        "Wolf Moon", "Snow Moon", "Worm Moon", "Pink Moon", "Flower Moon", "Strawberry Moon",
        "Buck Moon", "Sturgeon Moon", "Harvest Moon", "Hunter's Moon", "Beaver Moon", "Cold Moon",
    ];

    /// <summary>The moon on a day, in the zone's local days (the machine's when none is given).</summary>
    public static Day On(DateOnly day, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var turns = Around(day, zone);
        var last = turns.Last(t => t.When <= day);
        var next = turns.First(t => t.When > day);
        var toNew = turns.First(t => t.Quarter == 0 && t.When >= day).When.DayNumber - day.DayNumber;
        var toFull = turns.First(t => t.Quarter == 2 && t.When >= day).When.DayNumber - day.DayNumber;

        // A day that holds a turn takes that turn's phase and its exact place in the cycle.
        if (last.When == day)
            return new Day((Phase)(last.Quarter * 2), last.Quarter / 4d,
                last.Quarter == 2 ? Names[day.Month - 1] : null, toNew, toFull);

        // Between turns, the place in the cycle is read at local noon, a quarter from turn to turn.
        var noon = TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(new TimeOnly(12, 0)), zone);
        var part = (noon - last.Instant) / (next.Instant - last.Instant);
        return new Day((Phase)(last.Quarter * 2 + 1), (last.Quarter + part) / 4, null, toNew, toFull);
    }

    /// <summary>
    /// The moon's cycle around a day: the days from the new moon on or before it to the day
    /// before the next new moon, each with its moon.
    /// </summary>
    public static List<(DateOnly Day, Day Moon)> Cycle(DateOnly day, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var turns = Around(day, zone);
        var start = turns.Last(t => t.Quarter == 0 && t.When <= day).When;
        var end = turns.First(t => t.Quarter == 0 && t.When > start).When;
        List<(DateOnly, Day)> cycle = [];
        for (var d = start; d < end; d = d.AddDays(1)) cycle.Add((d, On(d, zone)));
        return cycle;
    }

    /// <summary>
    /// The turns from about two months before the day to two months after, in order, each in
    /// UTC and in the zone's local days.
    /// </summary>
    private static List<(int Quarter, DateTime Instant, DateOnly When)> Around(DateOnly day, TimeZoneInfo zone)
    {
        // Lunations since the new moon of 2000 January 6, which Meeus numbers 0.
        var k = Math.Floor((day.Year + (day.DayOfYear - 1) / 365.25 - 2000) * 12.3685) - 2;
        List<(int, DateTime, DateOnly)> turns = [];
        for (var i = 0; i < 20; i++)
        {
            var instant = Utc(k + i / 4 + i % 4 / 4d);
            turns.Add((i % 4, instant, DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(instant, zone))));
        }
        return turns;
    }

    /// <summary>
    /// When a turn of the moon happens, in UTC (Meeus, chapter 49): the mean instant from a
    /// polynomial in lunations, corrected by the larger periodic terms in the sun's and the
    /// moon's anomalies, the moon's argument of latitude and its node, and by the planetary terms.
    /// </summary>
    /// <param name="k">The lunation, plus 0.25 for a first quarter, 0.5 for a full moon and 0.75 for a last quarter.</param>
    public static DateTime Utc(double k)
    {
        var t = k / 1236.85;
        var t2 = t * t;
        var t3 = t2 * t;
        var t4 = t3 * t;
        var jde = 2451550.09766 + 29.530588861 * k + 0.00015437 * t2 - 0.000000150 * t3 + 0.00000000073 * t4;
        var e = 1 - 0.002516 * t - 0.0000074 * t2;
        var m = Radians(2.5534 + 29.10535670 * k - 0.0000014 * t2 - 0.00000011 * t3);
        var mPrime = Radians(201.5643 + 385.81693528 * k + 0.0107582 * t2 + 0.00001238 * t3 - 0.000000058 * t4);
        var f = Radians(160.7108 + 390.67050284 * k - 0.0016118 * t2 - 0.00000227 * t3 + 0.000000011 * t4);
        var node = Radians(124.7746 - 1.56375588 * k + 0.0020672 * t2 + 0.00000215 * t3);

        var quarter = (int)Math.Round((k - Math.Floor(k)) * 4) % 4;
        jde += quarter switch
        {
            0 => -0.40720 * Math.Sin(mPrime) + 0.17241 * e * Math.Sin(m) + 0.01608 * Math.Sin(2 * mPrime)
                 + 0.01039 * Math.Sin(2 * f) + 0.00739 * e * Math.Sin(mPrime - m) - 0.00514 * e * Math.Sin(mPrime + m)
                 + 0.00208 * e * e * Math.Sin(2 * m),
            2 => -0.40614 * Math.Sin(mPrime) + 0.17302 * e * Math.Sin(m) + 0.01614 * Math.Sin(2 * mPrime)
                 + 0.01043 * Math.Sin(2 * f) + 0.00734 * e * Math.Sin(mPrime - m) - 0.00515 * e * Math.Sin(mPrime + m)
                 + 0.00209 * e * e * Math.Sin(2 * m),
            _ => -0.62801 * Math.Sin(mPrime) + 0.17172 * e * Math.Sin(m) - 0.01183 * e * Math.Sin(mPrime + m)
                 + 0.00862 * Math.Sin(2 * mPrime) + 0.00804 * Math.Sin(2 * f) + 0.00454 * e * Math.Sin(mPrime - m)
                 + 0.00204 * e * e * Math.Sin(2 * m) - 0.00180 * Math.Sin(mPrime - 2 * f) - 0.00070 * Math.Sin(mPrime + 2 * f)
                 - 0.00040 * Math.Sin(3 * mPrime) - 0.00034 * e * Math.Sin(2 * mPrime - m) + 0.00032 * e * Math.Sin(m + 2 * f)
                 + 0.00032 * e * Math.Sin(m - 2 * f) - 0.00028 * e * e * Math.Sin(mPrime + 2 * m)
                 + 0.00027 * e * Math.Sin(2 * mPrime + m) - 0.00017 * Math.Sin(node),
        };
        if (quarter is 0 or 2)
            jde += -0.00111 * Math.Sin(mPrime - 2 * f) - 0.00057 * Math.Sin(mPrime + 2 * f) + 0.00056 * e * Math.Sin(2 * mPrime + m)
                   - 0.00042 * Math.Sin(3 * mPrime) + 0.00042 * e * Math.Sin(m + 2 * f) + 0.00038 * e * Math.Sin(m - 2 * f)
                   - 0.00024 * e * Math.Sin(2 * mPrime - m) - 0.00017 * Math.Sin(node) - 0.00007 * Math.Sin(mPrime + 2 * m);
        else
        {
            // The quarters' own correction: added at the first quarter, taken off at the last.
            var w = 0.00306 - 0.00038 * e * Math.Cos(m) + 0.00026 * Math.Cos(mPrime) - 0.00002 * Math.Cos(mPrime - m)
                    + 0.00002 * Math.Cos(mPrime + m) + 0.00002 * Math.Cos(2 * f);
            jde += quarter == 1 ? w : -w;
        }

        // The planetary terms, the same for every turn.
        jde += 0.000325 * Math.Sin(Radians(299.77 + 0.107408 * k - 0.009173 * t2));
        for (var i = 0; i < Amplitude.Length; i++) jde += Amplitude[i] * Math.Sin(Radians(Start[i] + Rate[i] * k));

        // The instant is in dynamical time, which runs ahead of UTC by about a minute (Espenak
        // and Meeus' polynomial for 2005 to 2050, in seconds).
        var years = (jde - 2451545.0) / 365.25;
        var ahead = 62.92 + 0.32217 * years + 0.005589 * years * years;
        // JD 2440587.5 is the Unix epoch, so the difference is days since 1970-01-01.
        return DateTime.SpecifyKind(DateTime.UnixEpoch.AddDays(jde - ahead / 86400 - 2440587.5), DateTimeKind.Utc);
    }

    /// <summary>
    /// Degrees to radians, wrapped into a full circle first so the large arguments stay small.
    /// </summary>
    private static double Radians(double degrees) => degrees % 360 * Math.PI / 180;

    // Meeus's planetary terms A2 to A14, chapter 49: amplitude in days, starting angle in
    // degrees, and the rate in degrees per lunation.
    private static readonly double[] Amplitude =
    [ 0.000165, 0.000164, 0.000126, 0.000110, 0.000062, 0.000060, 0.000056, 0.000047, 0.000042, 0.000040, 0.000037, 0.000035, 0.000023 ];

    /// <summary>Starting angles in degrees, index by index with Amplitude.</summary>
    private static readonly double[] Start =
    [ 251.88, 251.83, 349.42, 84.66, 141.74, 207.14, 154.84, 34.52, 207.19, 291.34, 161.72, 239.56, 331.55 ];

    /// <summary>Rates in degrees per lunation, index by index with Amplitude.</summary>
    private static readonly double[] Rate =
    [ 0.016321, 26.651886, 36.412478, 18.206239, 53.303771, 2.453732, 7.306860, 27.261239, 0.121824, 1.844379, 24.198154, 25.513099, 3.592518 ];
}
