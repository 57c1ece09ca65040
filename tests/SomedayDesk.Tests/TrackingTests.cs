using SomedayDesk;

namespace SomedayDesk.Tests;

public class TrackingTests
{
    [Fact]
    public void TickingAHabitCountsTheStreak()
    {
        var habit = new Habit { Name = "Read" };
        var today = new DateOnly(2026, 3, 10);
        Tracking.Set(habit, today.AddDays(-1), true);
        Tracking.Set(habit, today, true);
        Assert.Equal(2, Tracking.Streak(habit, today));
    }
}
