/*
 * Checks habit ticks, streaks and the week view, and the trimming of ticks older than DaysKept. It
 * also covers reaching a steps card when its last step is ticked, typed amounts for progress
 * cards, and the summary across cards. Set, SetStep and AddAmount change the habit or card passed
 * in. SetStep and AddAmount return true only on the call that reaches.
 */
namespace SomedayDesk.Tests;

public class TrackingTests
{
    static readonly DateOnly Today = new(2026, 3, 10);

    [Fact]
    public void TickingAHabitCountsTheStreakAndTheWeek()
    {
        var habit = new Habit { Name = "Read" };
        Tracking.Set(habit, Today.AddDays(-2), true);
        Tracking.Set(habit, Today.AddDays(-1), true);
        // The two days before today count even though today is not ticked yet.
        Assert.Equal(2, Tracking.Streak(habit, Today));
        Tracking.Set(habit, Today, true);
        // Ticking the same day twice still gives a streak of 3, not 4.
        Tracking.Set(habit, Today, true);
        Assert.Equal(3, Tracking.Streak(habit, Today));
        // Seven days ending today, oldest first.
        Assert.Equal([false, false, false, false, true, true, true], Tracking.Week(habit, Today));
        Tracking.Set(habit, Today.AddDays(-1), false);
        // Unticking yesterday breaks the run, leaving only today.
        Assert.Equal(1, Tracking.Streak(habit, Today));
        Assert.Equal("3-day streak", Tracking.StreakWords(3));
    }

    [Fact]
    public void OldTicksAreTrimmedAfterFourHundredDays()
    {
        var habit = new Habit();
        // A tick one day past DaysKept is trimmed once a later tick is set. One exactly DaysKept
        // old stays, and ticks are held in date order.
        Tracking.Set(habit, Today.AddDays(-Tracking.DaysKept - 1), true);
        Tracking.Set(habit, Today.AddDays(-Tracking.DaysKept), true);
        Tracking.Set(habit, Today, true);
        Assert.Equal([Today.AddDays(-Tracking.DaysKept), Today], habit.Done);
    }

    [Fact]
    public void TheLastStepReachesTheCardOnce()
    {
        var card = new Widget { Kind = WidgetKind.Steps, Steps = [new() { Text = "a" }, new() { Text = "b" }] };
        Assert.False(Tracking.SetStep(card, card.Steps[0], Today, true));
        // Only the tick that completes every step returns true and stamps ReachedOn.
        Assert.True(Tracking.SetStep(card, card.Steps[1], Today, true));
        Assert.Equal(Today, card.ReachedOn);
        // Unticking does not undo Reached.
        Assert.False(Tracking.SetStep(card, card.Steps[1], Today, false));
        Assert.True(card.Reached);
        // Ticking again on a later day neither reports again nor moves ReachedOn.
        Assert.False(Tracking.SetStep(card, card.Steps[1], Today.AddDays(1), true));
        Assert.Equal(Today, card.ReachedOn);
        // Done counts the ticked steps, one after the untick.
        Assert.Equal(1, Tracking.Done(card));
    }

    [Fact]
    public void ProgressParsesTypedAmountsAndReachesItsTargetOnce()
    {
        // Parse strips currency signs, group separators and spaces, and refuses words and NaN.
        Assert.Equal(1200, Tracking.Parse("$1,200"));
        Assert.Equal(-3.5, Tracking.Parse(" -3.5 "));
        Assert.Null(Tracking.Parse("lots"));
        Assert.Null(Tracking.Parse("NaN"));

        var card = new Widget { Kind = WidgetKind.Progress, Target = 1000, Unit = "$" };
        // A negative amount with nothing added yet leaves Amount at 0 and does not reach the
        // target.
        Assert.False(Tracking.AddAmount(card, -50, Today));
        Assert.Equal(0, card.Amount);
        // Crossing the 1000 target returns true once; the next addition returns false.
        Assert.True(Tracking.AddAmount(card, 1200, Today));
        Assert.False(Tracking.AddAmount(card, 10, Today));
        // "$" is put before the number with group separators. " km " is trimmed and put after it,
        // and 3.56 rounds to one decimal place.
        Assert.Equal("$1,210", Tracking.Amount(card.Amount, card.Unit));
        Assert.Equal("3.6 km", Tracking.Amount(3.56, " km "));
        Assert.Equal("12", Tracking.Amount(12));
        // At 1210 of 1000 the fraction is capped at 1.
        Assert.Equal(1, Tracking.Fraction(card));
    }

    [Fact]
    public void TheSummaryCountsOnlyWhatIsStillOpen()
    {
        var habit = new Habit { Name = "Walk", Done = [Today.AddDays(-1), Today] };
        var cards = new List<Widget>
        {
            new() { Kind = WidgetKind.Habits, Habits = [habit, new Habit { Name = "Swim" }] },
            new() { Kind = WidgetKind.Progress, Target = 10, Amount = 5 },
            new() { Kind = WidgetKind.Goal, Text = "Someday" },
            new() { Kind = WidgetKind.Goal, Reached = true },
        };
        var sum = Tracking.Sum(cards, Today);
        // One of the two habits is ticked today, and Walk's two-day run is the best streak.
        Assert.Equal((1, 2, 2, "Walk"), (sum.HabitsDone, sum.Habits, sum.BestStreak, sum.BestHabit));
        // Half way: 5 of 10.
        Assert.Equal(0.5, sum.Toward);
        Assert.Equal(2, sum.Goals);
        // Blank lines are dropped, along with later repeats that differ only in case. The first
        // spelling of each line is kept.
        Assert.Equal(["Read", "swim"], Tracking.Lines("Read\n  \nswim\nREAD\nSwim\n", 8));
    }
}
