/*
 * Checks digit reduction and the numbers built on it. 29 reduces to the master number 11, while
 * passing false lets 38 go on past 11 to 2. With no birthday, only the universal day number is
 * given.
 */
namespace SomedayDesk.Tests;

public class NumerologyTests
{
    [Fact]
    public void TheNumbersReduceKeepingMasters()
    {
        Assert.Equal(11, Numerology.Reduce(29));
        Assert.Equal(2, Numerology.Reduce(38, false));
        Assert.Equal(1, Numerology.PersonalDay(new DateOnly(1990, 7, 4), new DateOnly(2024, 3, 15)));
        Assert.Equal(22, Numerology.LifePath(new DateOnly(1982, 9, 29)));
        var today = Numerology.For(new DateOnly(2024, 3, 15), null);
        Assert.Equal((null, false), (today.LifePath, today.Personal));
        Assert.Equal(Numerology.UniversalDay(new DateOnly(2024, 3, 15)), today.DayNumber);
        Assert.Null(today.LifePathName);
    }
}
