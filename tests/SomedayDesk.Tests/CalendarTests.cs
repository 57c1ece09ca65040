/*
 * Checks Calendar.For over March 2026 with today on the 10th, covering kept habit days, reached
 * goals and countdowns still ahead, and checks the two day counts.
 */
namespace SomedayDesk.Tests;

public class CalendarTests
{
    [Fact]
    public void ForMarksKeptDaysReachedGoalsAndCountdownsAhead()
    {
        var today = new DateOnly(2026, 3, 10);
        var from = new DateOnly(2026, 3, 1);
        var to = new DateOnly(2026, 3, 31);
        var cards = new List<Widget>
        {
            new() { Kind = WidgetKind.Habits, Habits = [new() { Done = [today, today.AddDays(-1)] }, new() { Done = [today] }] },
            new() { Kind = WidgetKind.Goal, Text = " Run a marathon ", Reached = true, ReachedOn = today.AddDays(-2) },
            new() { Kind = WidgetKind.Steps, Text = "", Reached = true, ReachedOn = today.AddDays(-3) },
            new() { Kind = WidgetKind.Words, Text = "not a goal", Reached = true, ReachedOn = today },
            new() { Kind = WidgetKind.Countdown, Text = "Trip", Date = today.AddDays(5) },
            new() { Kind = WidgetKind.Countdown, Text = "Gone", Date = today.AddDays(-1) },
        };
        var days = Calendar.For(cards, from, to, today);
        Assert.Equal(1, days.KeptOn(today));
        // Only one of the two habits was done yesterday, so the kept share is 1 of 2, which is
        // 0.5.
        Assert.Equal(0.5, days.KeptOn(today.AddDays(-1)));
        Assert.Equal(0, days.KeptOn(today.AddDays(-5)));
        // The reached Words card is left out. Blank goal text becomes "A goal", padded text is
        // trimmed, and marks come oldest first.
        Assert.Equal([new("A goal", today.AddDays(-3)), new("Run a marathon", today.AddDays(-2))], days.Reached);
        // The countdown dated yesterday is dropped.
        Assert.Equal([new Calendar.Mark("Trip", today.AddDays(5))], days.Ahead);
        Assert.True(days.HasHabits);
        // 10 March is day 69 of 2026, and 365 - 69 = 296. 22 counts 10 to 31 March, today
        // included.
        Assert.Equal(296, Calendar.SunrisesAhead(today));
        Assert.Equal(22, Calendar.SunsetsLeft(today));
    }
}
