/*
 * Checks how a strength line works goals in: blank goals are ignored and trailing punctuation is
 * stripped. The goal is set in curly quotes, and long goals are cut to 47 characters plus an
 * ellipsis. With no usable goal, the line without a goal is used and Goal is null.
 */
namespace SomedayDesk.Tests;

public class StrengthsTests
{
    static readonly Strengths.Strength[] Deck =
    [
        new("Focus", "{0} needs one clear hour.", "One clear hour today."),
        new("Care", "give {0} some care.", "Give something some care."),
    ];

    [Fact]
    public void AStrengthWeavesInTheGoalsInTurn()
    {
        // Blank and empty goals leave no usable goal.
        Assert.Equal(new Strengths.Pick(Deck[1], "Give something some care.", null), Strengths.For(Deck, 1, [" ", ""]));
        var pick = Strengths.For(Deck, 1, ["learn piano!", "Swim"]);
        Assert.Equal(("Give “learn piano” some care.", "learn piano"), (pick.Line, pick.Goal));
        Assert.Equal("Swim", Strengths.For(Deck, 2, ["learn piano", "Swim"]).Goal);
        var longGoal = new string('a', 60);
        // A 60-character goal is shortened to 48 characters, 47 of them plus the ellipsis.
        Assert.Equal(new string('a', 47) + "…", Strengths.For(Deck, 0, [longGoal]).Goal);
    }
}
