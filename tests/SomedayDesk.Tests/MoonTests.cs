/*
 * Checks moon phases against known new, full and quarter moons. The cycle around a day runs from
 * the previous new moon's day to the day before the next one. A day's phase depends on the zone's
 * local date. Fraction, DaysToNew, DaysToFull and the full moon's name are checked, along with the
 * notes Inspiration words from them.
 */
using SomedayDesk;

namespace SomedayDesk.Tests;

public class MoonTests
{
    /// <summary>
    /// An IANA zone id, so the machine running the tests must know it.
    /// </summary>
    private static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

    [Fact]
    public void TheTimeCardsCycleRunsFromNewMoonToNewMoon()
    {
        // New moons 2024-04-08 18:21 and 2024-05-08 03:22 UTC; full moon 2024-04-23 23:49 UTC.
        var cycle = Moon.Cycle(new DateOnly(2024, 4, 20), TimeZoneInfo.Utc);
        Assert.Equal(new DateOnly(2024, 4, 8), cycle[0].Day);
        // The cycle ends the day before the next new moon, not on it.
        Assert.Equal(new DateOnly(2024, 5, 7), cycle[^1].Day);
        Assert.Equal(Moon.Phase.NewMoon, cycle[0].Moon.Phase);
        var full = Assert.Single(cycle, c => c.Moon.Phase == Moon.Phase.FullMoon);
        Assert.Equal(new DateOnly(2024, 4, 23), full.Day);
        Assert.Equal("The Pink Moon", Inspiration.MoonHeading(full.Moon));
    }

    [Fact]
    public void NewAndFullMoonsLandOnThePublishedDaysInEachZone()
    {
        // Full moon 2024-06-22 01:08 UTC, which is still June 21 in New York.
        Assert.Equal(Moon.Phase.FullMoon, Moon.On(new DateOnly(2024, 6, 22), TimeZoneInfo.Utc).Phase);
        // In UTC the day before is still waxing gibbous, one day from full, and carries no name.
        var eve = Moon.On(new DateOnly(2024, 6, 21), TimeZoneInfo.Utc);
        Assert.Equal((Moon.Phase.WaxingGibbous, 1, (string?)null), (eve.Phase, eve.DaysToFull, eve.Name));
        // The same instant falls on the earlier local date in New York, so that day is the full
        // moon. Fraction 0.5 marks full.
        var full = Moon.On(new DateOnly(2024, 6, 21), NewYork);
        Assert.Equal((Moon.Phase.FullMoon, 0.5, "Strawberry Moon"), (full.Phase, full.Fraction, full.Name));

        // New moon 2024-12-30 22:27 UTC, 17:27 in New York; the one before, 2024-12-01 06:21 UTC.
        foreach (var zone in new[] { TimeZoneInfo.Utc, NewYork })
        {
            var dark = Moon.On(new DateOnly(2024, 12, 30), zone);
            // On the new moon's own day, Fraction and DaysToNew are both 0.
            Assert.Equal((Moon.Phase.NewMoon, 0d, 0), (dark.Phase, dark.Fraction, dark.DaysToNew));
            Assert.Equal(Moon.Phase.NewMoon, Moon.On(new DateOnly(2024, 12, 1), zone).Phase);
            // The day after the earlier new moon counts 28 whole local days to the next one.
            Assert.Equal(28, Moon.On(new DateOnly(2024, 12, 2), zone).DaysToNew);
        }
    }

    [Fact]
    public void BetweenTheTurnsThePhaseAndFractionFollowTheCycle()
    {
        // Last quarter 2024-05-01 11:27 UTC, new moon 2024-05-08 03:22 UTC.
        var waning = Moon.On(new DateOnly(2024, 5, 4), TimeZoneInfo.Utc);
        Assert.Equal(Moon.Phase.WaningCrescent, waning.Phase);
        // Fraction runs 0 at new and 0.5 at full. A waning crescent therefore lies between 0.75
        // and 1.
        Assert.InRange(waning.Fraction, 0.75, 1);
        Assert.Equal(4, waning.DaysToNew);
        // MoonNote words DaysToNew directly.
        Assert.Equal("New moon in 4 days", Inspiration.MoonNote(waning));
        Assert.Equal(Moon.Phase.LastQuarter, Moon.On(new DateOnly(2024, 5, 1), TimeZoneInfo.Utc).Phase);
    }
}
