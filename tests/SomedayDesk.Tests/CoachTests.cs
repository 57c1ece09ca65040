/*
 * Drives Coach by passing CoachState snapshots and elapsed time to Update, then checking which
 * step it shows. The first test follows the steps in order from AddGoal to Over. The second shows
 * that time spent Busy isn't counted and that with no card on the board the desktop steps are
 * passed by.
 */
namespace SomedayDesk.Tests;

public class CoachTests
{
    [Fact]
    public void TheTourFollowsWhatThePersonDoes()
    {
        var state = new CoachState(Goals: 0, Habits: 0, DoneToday: 0, Unpinned: false, CardOnBoard: false, Busy: false);
        var coach = new Coach(state);
        Assert.Equal(CoachStep.AddGoal, coach.Step);
        Assert.Equal("Add your first goal", coach.Words.Text);
        state = state with { Goals = 1, CardOnBoard = true };
        // A goal with its card on the board leads to SeeGoal, which lasts SeeGoalFor before
        // AddHabit.
        coach.Update(state, 1);
        Assert.Equal(CoachStep.SeeGoal, coach.Step);
        coach.Update(state, Coach.SeeGoalFor);
        Assert.Equal(CoachStep.AddHabit, coach.Step);
        state = state with { Habits = 1 };
        coach.Update(state, 1);
        Assert.Equal(CoachStep.CheckHabit, coach.Step);
        state = state with { DoneToday = 1 };
        coach.Update(state, 1);
        Assert.Equal(CoachStep.MoveCard, coach.Step);
        // Unpinning completes MoveCard. Done then lasts DoneFor before Finished and Over.
        coach.Update(state with { Unpinned = true }, 1);
        Assert.Equal(CoachStep.Done, coach.Step);
        coach.Update(state, Coach.DoneFor);
        Assert.True(coach.Finished);
        Assert.Equal(CoachStep.Over, coach.Step);
    }

    [Fact]
    public void BusyTimeDoesNotCountAndNoCardSkipsTheDesktop()
    {
        var state = new CoachState(0, 0, 0, false, false, Busy: true);
        var coach = new Coach(state);
        // With CardOnBoard false, a new goal goes straight to AddHabit instead of SeeGoal.
        coach.Update(state with { Goals = 1 }, 1);
        Assert.Equal(CoachStep.AddHabit, coach.Step);
        // Twice AddHabitFor passes while Busy, yet the step holds.
        coach.Update(state with { Goals = 1 }, Coach.AddHabitFor * 2);
        Assert.Equal(CoachStep.AddHabit, coach.Step);
        // Once not busy, AddHabitFor moves on, and with no card the tour lands on Done.
        coach.Update(state with { Goals = 1, Busy = false }, Coach.AddHabitFor);
        Assert.Equal(CoachStep.Done, coach.Step);
    }
}
