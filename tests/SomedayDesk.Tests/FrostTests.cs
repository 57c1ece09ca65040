/*
 * Checks frost dates looked up by ZIP code or by coordinates. The tests cover dates held steady
 * across a leap day, the station distance wording, the rare-frost flag, and null when no station
 * is near.
 */
namespace SomedayDesk.Tests;

public class FrostTests
{
    [Fact]
    public void ADayPastFebruaryMovesOneOnInALeapYear()
    {
        var leap = Frost.For("02108", 2024)!;
        var plain = Frost.For("02108", 2025)!;

        // Boston's last freeze is day 93: April 3 in both years, though a leap year's day 93 is April 2.
        Assert.Equal((new DateOnly(2024, 4, 3), new DateOnly(2024, 11, 14)), (leap.Last, leap.First));
        Assert.Equal((new DateOnly(2025, 4, 3), new DateOnly(2025, 11, 14)), (plain.Last, plain.First));
        // Station is a distance phrase, not a station name.
        Assert.Equal(("5 km away", false), (leap.Station, leap.Rare));
        Assert.Equal(new DateOnly(2024, 2, 28), Frost.Day(2024, 59));
    }

    [Fact]
    public void FrostIsRareInMiamiAndNothingIsSaidFarFromAnyStation()
    {
        var miami = Frost.For("33131", 2025)!;
        Assert.True(miami.Rare);
        // Where frost is rare no last-freeze date is given, so Last stays at its default.
        Assert.Equal(default, miami.Last);

        // An unknown ZIP code and a point in the open Atlantic both give null rather than a guess.
        Assert.Null(Frost.For("99999", 2025));
        Assert.Null(Frost.At((0, -30), 2025));
    }
}
