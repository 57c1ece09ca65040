/*
 * Checks Zodiac.For, which names the birthday's sign, the sun's sign and the moon's sign for a day
 * in a time zone. It also checks Zodiac.CardFor, which builds a sign card and its line, weaving in
 * a goal when one is given. UTC is used as the zone throughout, so the sign changes fall on fixed
 * dates.
 */
using SomedayDesk;

namespace SomedayDesk.Tests;

public class ZodiacTests
{
    [Fact]
    public void TheSkyNamesYourSignAndTheSunsAndTheMoons()
    {
        // 2024-03-15: the sun in Pisces, the moon about 5° into Gemini at noon UTC (its mean
        // motion alone would still put it in Taurus).
        var sky = Zodiac.For(new DateOnly(2024, 3, 15), new DateOnly(1990, 7, 4), TimeZoneInfo.Utc);
        Assert.Equal((Zodiac.Sign.Cancer, Zodiac.Sign.Pisces, Zodiac.Sign.Gemini), (sky.Yours, sky.Sun, sky.Moon));
        Assert.Contains("Gemini", sky.Reflection);
        Assert.Null(Zodiac.For(new DateOnly(2024, 3, 15), null, TimeZoneInfo.Utc).Yours);
    }

    [Fact]
    public void TheSunSignTurnsWhenTheSunCrossesTheBoundary()
    {
        // The sun entered Aquarius 2024-01-20 14:07 UTC and Aries 2024-03-20 03:06 UTC.
        (DateOnly Birthday, Zodiac.Sign Sign)[] cases =
        [
            (new(2024, 1, 20), Zodiac.Sign.Capricorn), (new(2024, 1, 21), Zodiac.Sign.Aquarius),
            (new(2024, 3, 19), Zodiac.Sign.Pisces), (new(2024, 3, 20), Zodiac.Sign.Aries),
        ];
        // Passing the birthday as today as well checks the sun's sign on each side of the day it
        // changes; the expected values make 2024-01-20 still Capricorn although the crossing came
        // that afternoon.
        foreach (var (birthday, sign) in cases)
            Assert.Equal(sign, Zodiac.For(birthday, birthday, TimeZoneInfo.Utc).Yours);
    }

    [Fact]
    public void ASignCardWeavesInAGoal()
    {
        // Card 0 with a birthday is the reader's own sign, and the goal's trailing period is
        // dropped before the goal is quoted in the line.
        var card = Zodiac.CardFor(0, new DateOnly(2024, 3, 15), new DateOnly(1990, 7, 4), ["run a marathon."]);
        Assert.Equal((Zodiac.Sign.Cancer, true, "Nurture", "run a marathon"), (card.Sign, card.Yours, card.Strength.Name, card.Goal));
        Assert.Equal("Look after “run a marathon” the way you look after the people you love.", card.Line);

        // Card 1 without a birthday gives Pisces, the sun's sign on that date, and with no goal
        // the line is the strength's plain wording.
        var plain = Zodiac.CardFor(1, new DateOnly(2024, 3, 15), null, null);
        Assert.Equal((Zodiac.Sign.Pisces, false, (string?)null), (plain.Sign, plain.Yours, plain.Goal));
        Assert.Equal(plain.Strength.Plain, plain.Line);
    }
}
