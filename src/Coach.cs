namespace SomedayDesk;

/// <summary>The tour's steps in order; the first is 0, since Coach never sets it.</summary>
enum CoachStep { AddGoal, SeeGoal, AddHabit, CheckHabit, MoveCard, Done, Over }

/// <summary>
/// The first-run tour: five steps that follow the user's own actions. A goal, a look at it on
/// the desktop, a habit, a habit checked off, and the gesture that pins a card. Then a quiet
/// sign that they are on their own. Each step advances when I can tell the thing happened, or
/// once it has been up long enough.
/// </summary>
readonly record struct CoachState(int Goals, int Habits, int DoneToday, bool Unpinned, bool CardOnBoard, bool Busy);

/// <summary>
/// Drives the tour from snapshots of the board. Each step compares the latest state against the
/// state captured when that step began, and times out by seconds counted in Update.
/// </summary>
sealed class Coach
{
    /// <summary>
    /// Seconds a step may stay up before it moves on by itself. This time counts only under the
    /// Busy rule in Update.
    /// </summary>
    public const double SeeGoalFor = 5;
    public const double AddHabitFor = 20;
    public const double CheckHabitFor = 20;
    public const double MoveCardFor = 12;
    public const double DoneFor = 6;

    CoachState start;
    double waited;

    public Coach(CoachState now)
    {
        start = now;
        // Fixed at construction, so the first step's wording does not change if a goal appears
        // later.
        HadGoals = now.Goals > 0;
    }

    public CoachStep Step { get; private set; }
    public bool HadGoals { get; }
    public bool Finished => Step is CoachStep.Done or CoachStep.Over;

    public void Skip() => Step = CoachStep.Over;

    /// <summary>
    /// The panel moved on to the habit once the goal was on the board, so a click advances the
    /// tour without waiting out the timer.
    /// </summary>
    public void Clicked()
    {
        // Passes the snapshot taken on entering SeeGoal, since no current state is at hand. A
        // habit added since then still counts as new.
        if (Step == CoachStep.SeeGoal) GoTo(CoachStep.AddHabit, start);
    }

    public void Update(CoachState now, double seconds)
    {
        // Time counts while the user is not busy elsewhere, and always on the steps that only
        // show something.
        if (!now.Busy || Step is CoachStep.SeeGoal or CoachStep.Done) waited += seconds;

        switch (Step)
        {
            case CoachStep.AddGoal:
                // The desktop step only makes sense when a card is on the board to look at.
                if (now.Goals > start.Goals) GoTo(now.CardOnBoard ? CoachStep.SeeGoal : CoachStep.AddHabit, now);
                break;
            case CoachStep.SeeGoal:
                if (waited >= SeeGoalFor) GoTo(CoachStep.AddHabit, now);
                break;
            case CoachStep.AddHabit:
                // Either branch leads to CheckHabit only while some habit is unchecked today. With
                // none unchecked there is nothing to click.
                if (now.Habits > start.Habits) GoTo(now.DoneToday < now.Habits ? CoachStep.CheckHabit : AfterHabits(now), now);
                else if (waited >= AddHabitFor) GoTo(now.Habits > now.DoneToday ? CoachStep.CheckHabit : AfterHabits(now), now);
                break;
            case CoachStep.CheckHabit:
                // Also ends when every habit is done, which includes having no habits at all (0 ==
                // 0).
                if (now.DoneToday > start.DoneToday || waited >= CheckHabitFor || now.Habits == now.DoneToday)
                    GoTo(AfterHabits(now), now);
                break;
            case CoachStep.MoveCard:
                // With no card on the board there is nothing to move, so the step ends at once.
                if (now.Unpinned || waited >= MoveCardFor || !now.CardOnBoard) GoTo(CoachStep.Done, now);
                break;
            case CoachStep.Done:
                // Set directly rather than through GoTo, since no later step needs a fresh
                // snapshot or timer.
                if (waited >= DoneFor) Step = CoachStep.Over;
                break;
        }
    }

    /// <summary>
    /// Offer the move gesture only when a card exists and has not already been unpinned.
    /// </summary>
    static CoachStep AfterHabits(CoachState now) =>
        now.CardOnBoard && !now.Unpinned ? CoachStep.MoveCard : CoachStep.Done;

    void GoTo(CoachStep step, CoachState now)
    {
        Step = step;
        // Each step measures change from the moment it began, not from the start of the tour.
        start = now;
        waited = 0;
    }

    // The words for the current step.
    public (string Text, string Smaller) Words => Step switch
    {
        CoachStep.AddGoal => (HadGoals ? "Add a goal" : "Add your first goal", "Type a dream in a few words"),
        CoachStep.SeeGoal => ("Your goal is on your desktop", "It stays beside the panel"),
        CoachStep.AddHabit => ("Add a habit", "Something to do each day"),
        CoachStep.CheckHabit => ("Click it when it's done today", "The cell fills, and your streak starts"),
        CoachStep.MoveCard => ("Double-click a card to move it", "Double-click it again to pin it"),
        _ => ("You're all set", "Close the panel and your board stays on the desktop"),
    };

    // Which page of the tour this is, when it is one of the five and worth naming.
    public string Count => (int)Step < 5 ? $"{(int)Step + 1} of 5" : null;
}
