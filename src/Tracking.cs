using System.Globalization;
using System.Text.Json.Serialization;

namespace SomedayDesk
{
    /// <summary>A small thing to do each day: read a book, water the plants, five kilometres.</summary>
    internal sealed class Habit
    {
        public string Name { get; set; } = "";
        /// <summary>The days it came off, whole dates.</summary>
        public List<DateOnly> Done { get; set; } = [];
    }

    /// <summary>One of a steps board's to-dos: checked off, it counts toward the board.</summary>
    internal sealed class Step
    {
        public string Text { get; set; } = "";
        /// <summary>The day it came off; cleared when unchecked, so it can be done again tomorrow.</summary>
        public DateOnly? DoneOn { get; set; }
        [JsonIgnore] public bool Done => DoneOn is not null;
    }

    /// <summary>The rules of the non-clock widgets, as pure functions — how each tracks, what
    /// it takes to reach, what counts toward a day's score. Reaching a target sets
    /// <see cref="Widget.Reached"/> and reports it once, however far past it the number goes
    /// afterwards.</summary>
    internal static class Tracking
    {
        /// <summary>How many days back a habit's ticks are kept.</summary>
        public const int DaysKept = 400;

        /// <summary>How many habits, and how many to-dos on a wall, one widget holds.</summary>
        public const int MostHabits = 8;
        public const int MostSteps = 12;

        /// <summary>
        /// Fixed culture, so formatting and parsing don't shift with the system language.
        /// </summary>
        private static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// True only the first time a widget gets there; nothing here clears Reached, so dropping
        /// back below never reports again.
        /// </summary>
        private static bool Finish(Widget widget, bool done, DateOnly today)
        {
            if (!done || widget.Reached) return false;
            widget.Reached = true;
            widget.ReachedOn = today;
            return true;
        }

        // The days a habit came off: one place decides what a day is.
        public static bool DoneOn(Habit habit, DateOnly day) => habit.Done.Contains(day);

        public static void Set(Habit habit, DateOnly day, bool done)
        {
            // Removing first keeps a day from being listed twice.
            habit.Done.Remove(day);
            if (done) habit.Done.Add(day);
            // Sorted, so the last entry is the latest tick.
            habit.Done.Sort();

            // Trimmed back from the later of the latest kept day and the day just set.
            var oldest = (habit.Done.Count > 0 && habit.Done[^1] > day ? habit.Done[^1] : day).AddDays(-DaysKept);
            habit.Done.RemoveAll(d => d < oldest);
        }

        // A run of days, today included if today's done (it is yet to be finished, not broken).
        public static int Streak(Habit habit, DateOnly today)
        {
            // A set for quick lookups as the run walks back.
            var done = habit.Done.ToHashSet();
            // Today's tick is still open, so with ticks only yesterday and the day before, the
            // streak is 2.
            var day = done.Contains(today) ? today : today.AddDays(-1);
            var run = 0;
            while (done.Contains(day)) { run++; day = day.AddDays(-1); }
            return run;
        }

        // Seven bars, the last ending on today, in order — always seven.
        public static bool[] Week(Habit habit, DateOnly today) =>
            [.. Enumerable.Range(0, 7).Select(i => DoneOn(habit, today.AddDays(i - 6)))];

        /// <summary>
        /// Zero gives an empty string, so no streak text shows.
        /// </summary>
        public static string StreakWords(int streak) => streak switch
        {
            0 => "",
            1 => "1 day",
            _ => $"{streak}-day streak"
        };

        /// <summary>Ticks one of the board's steps, and reports whether the board just came
        /// off in full (the fanfare follows the last tick, not every one).</summary>
        public static bool SetStep(Widget widget, Step step, DateOnly today, bool done)
        {
            step.DoneOn = done ? today : null;
            // A board with no steps never counts as finished, and unchecking a step leaves Reached
            // as it was.
            return Finish(widget, widget.Steps.Count > 0 && widget.Steps.All(s => s.Done), today);
        }

        public static bool AddAmount(Widget widget, double amount, DateOnly today)
        {
            // Negative amounts take away, but the total never goes below zero.
            widget.Amount = Math.Max(0, widget.Amount + amount);
            return Finish(widget, IsThere(widget), today);
        }

        /// <summary>
        /// A target of zero or less can never be reached.
        /// </summary>
        public static bool IsThere(Widget widget) => widget.Target > 0 && widget.Amount >= widget.Target;

        /// <summary>
        /// Clamped, so 150 of a target of 100 reads 1.
        /// </summary>
        public static double Fraction(Widget widget) =>
            widget.Target > 0 ? Math.Clamp(widget.Amount / widget.Target, 0, 1) : 0;

        /// <summary>What one widget has come to today, read the same way whatever it is:
        /// 0–1 of its work, or null where there's nothing to have reached.</summary>
        public static double? Done(Widget widget) => widget.Kind switch
        {
            WidgetKind.Steps    => widget.Steps.Count == 0 ? 0 : (double)widget.Steps.Count(s => s.Done) / widget.Steps.Count,
            WidgetKind.Progress => Fraction(widget),

            _ when widget.Reached && widget.Kind is WidgetKind.Goal or WidgetKind.Steps => 1,
            _ => null
        };

        /// <summary>The read-only summary of today across the given widgets; only the ones not
        /// yet reached count toward the average and the goals.</summary>
        public readonly record struct Summary(int HabitsDone, int Habits, int BestStreak, string? BestHabit, double? Toward, int Goals);
        public static Summary Sum(IEnumerable<Widget> onBoard, DateOnly today)
        {
            var ws = onBoard.ToList();
            var habits = ws.Where(w => w.Kind == WidgetKind.Habits).SelectMany(w => w.Habits).ToList();
            // With no habits this is the default pair, a null habit and a run of 0. On a tie, the
            // habit listed first wins.
            var (best, bestRun) = habits.Select(h => (h, run: Streak(h, today))).OrderByDescending(x => x.run).FirstOrDefault();
            // Nulls drop out, so widgets with nothing to reach don't pull the average down.
            var left = ws.Where(w => !w.Reached).Select(Done).OfType<double>().ToList();
            var goals = ws.Count(w => !w.Reached && w.Kind is WidgetKind.Goal or WidgetKind.Steps or WidgetKind.Progress);
            return new(habits.Count(h => DoneOn(h, today)), habits.Count, bestRun, bestRun > 0 ? best.Name : null, left.Count > 0 ? left.Average() : null, goals);
        }

        // 12 → "$12", 3.50 → "$3.5", and leave "3 km" alone: the unit is whatever was typed
        public static string Amount(double amount, string? unit = null)
        {
            // Whole numbers show no decimals and others one, both with US thousands commas: 1200 →
            // "1,200", 3.56 → "3.6".
            var number = amount.ToString(amount == Math.Floor(amount) ? "N0" : "N1", US);
            // A null unit is allowed and shows the bare number.
            unit = unit?.Trim();
            return string.IsNullOrEmpty(unit) ? number : (unit is "$" or "€" or "£" or "¥" ? unit + number : number + " " + unit);
        }

        /// <summary>The amount as typed: in US form, with a leading currency sign dropped and
        /// commas taken out as thousands separators (`1,200`) whatever the system language.
        /// Null for something that isn't a number, which is asked again rather than set to zero.</summary>
        public static double? Parse(string typed) =>
            double.TryParse(typed.Trim().TrimStart('$', '€', '£', '¥').Replace(",", "").Trim(), NumberStyles.Float, US, out var amount)
            && double.IsFinite(amount) ? amount : null;

        /// <summary>A habit to the line, and a wall to the cap: what was typed becomes what a
        /// widget holds. Copies fold together whatever the case.</summary>
        public static List<string> Lines(string typed, int most) =>
            typed.Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(most)
                .ToList();
    }
}
