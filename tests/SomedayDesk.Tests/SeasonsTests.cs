/*
 * Checks the season turns in a year: New Year's Day, then the two equinoxes and two solstices,
 * each on its local date for the zone. After gives the next turn with the days left, 0 on the day
 * itself.
 */
namespace SomedayDesk.Tests;

public class SeasonsTests
{
    [Fact]
    public void TheTurnsOfTheSeasonsFallOnTheirPublishedDays()
    {
        var turns = Seasons.Year(2024, TimeZoneInfo.Utc).ToList();
        Assert.Equal(
            [new DateOnly(2024, 1, 1), new(2024, 3, 20), new(2024, 6, 20), new(2024, 9, 22), new(2024, 12, 21)],
            turns.Select(t => t.When));
        // The June solstice's UTC time must be within five minutes.
        Assert.True(Math.Abs((Seasons.Utc(2024, 1) - new DateTime(2024, 6, 20, 20, 51, 0, DateTimeKind.Utc)).TotalMinutes) < 5);
        var tokyo = TimeZoneInfo.CreateCustomTimeZone("Plus nine", TimeSpan.FromHours(9), "Plus nine", "Plus nine");
        // Nine hours ahead of UTC, the late-evening solstice falls on the next local day.
        Assert.Equal(new DateOnly(2024, 6, 21), Seasons.Year(2024, tokyo).ToList()[2].When);
        Assert.Equal(new Seasons.Next(Seasons.Marker.NewYear, 7), Seasons.After(new DateOnly(2024, 12, 25), TimeZoneInfo.Utc));
        Assert.Equal(new Seasons.Next(Seasons.Marker.WinterSolstice, 0), Seasons.After(new DateOnly(2024, 12, 21), TimeZoneInfo.Utc));
    }
}
