using System;
using System.Collections.Generic;
using System.Linq;

namespace SomedayDesk;

/// <summary>
/// The bounds of the current year and month, how many of their days are behind or
/// ahead, and what the calendar has to paint for a range of days: how much of the
/// habits was kept each day, what was reached on which day, and which countdowns
/// are still due.
/// </summary>
static class Calendar
{
    /// <summary>The first day of the current year.</summary>
    public static DateOnly YearStart(DateOnly today) => new(today.Year, 1, 1);

    /// <summary>The last day of the current year, paired with YearStart.</summary>
    public static DateOnly YearEnd(DateOnly today) => new(today.Year, 12, 31);

    /// <summary>The first day of the current month.</summary>
    public static DateOnly MonthStart(DateOnly today) => new(today.Year, today.Month, 1);

    /// <summary>The last day of the current month, paired with MonthStart.</summary>
    public static DateOnly MonthEnd(DateOnly today)
        => new(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));

    /// <summary>
    /// How many sunrises of this year have gone by today, counting today itself.
    /// On 1 January this is 1, not 0.
    /// </summary>
    public static int SunrisesBehind(DateOnly today) => today.DayOfYear;

    /// <summary>How many sunrises of this year are still ahead, counting none of today's.</summary>
    public static int SunrisesAhead(DateOnly today)
        => (DateTime.IsLeapYear(today.Year) ? 366 : 365) - today.DayOfYear;

    /// <summary>
    /// How many of this month's days are still ahead, today included. Unlike
    /// SunrisesBehind this counts today as left, not as gone.
    /// </summary>
    public static int SunsetsLeft(DateOnly today)
        => DateTime.DaysInMonth(today.Year, today.Month) - today.Day + 1;

    /// <summary>
    /// What the calendar paints between from and to: for each day up to today, the
    /// share of all habits that were kept on it; the goals, countdowns, lists and plans
    /// reached inside the range, on the day they were reached; and the countdowns not
    /// yet reached whose date falls in the range and is today or later.
    /// </summary>
    public static Days For(IEnumerable<Widget> all, DateOnly from, DateOnly to, DateOnly today)
    {
        // The widgets are read once into a list because the sequence is walked three times below.
        // A lazy source would otherwise be enumerated again for each pass.
        var shown = all.ToList();

        // What was kept, per day: how many habits were done that day out of all of them.
        var habits = shown.Where(w => w.Kind == WidgetKind.Habits)
                          .SelectMany(w => w.Habits).ToList();
        // Only days with at least one habit done get an entry. Every other day is left out rather
        // than stored as 0.
        var share = new Dictionary<DateOnly, double>();
        // Each habit's done days are made distinct first, so a day logged twice on one habit still
        // counts once. Days outside the range or after today are dropped, so they read as 0
        // through KeptOn. For example, with 4 habits of which 3 were done on a day, that day's
        // share is 0.75. Math.Min keeps every share within 0 to 1.
        if (habits.Count > 0)
            foreach (var group in habits.SelectMany(h => h.Done.Distinct())
                                         .Where(d => d >= from && d <= to && d <= today)
                                         .GroupBy(d => d))
                share[group.Key] = Math.Min(1.0, group.Count() / (double)habits.Count);

        // Reached, on the day it was reached.
        var reached = shown
            .Where(w => w.Reached
                     && w.ReachedOn is { } day && day >= from && day <= to
                     && (w.Kind == WidgetKind.Goal || w.Kind == WidgetKind.Countdown
                         || w.Kind == WidgetKind.Steps || w.Kind == WidgetKind.Progress))
            .Select(w => new Mark(Name(w), w.ReachedOn!.Value))
            .OrderBy(m => m.Day)
            .ToList();

        // Still ahead, today included.
        var ahead = shown
            .Where(w => w.Kind == WidgetKind.Countdown
                     && !w.Reached
                     && w.Date is { } due && due >= today && due >= from && due <= to)
            .Select(w => new Mark(Name(w), w.Date!.Value))
            .OrderBy(m => m.Day)
            .ToList();

        // HasHabits is the only way to tell "none kept" from "nothing to keep". With no habits,
        // Kept is empty and every day reads 0 either way.
        return new Days(from, to, share, reached, ahead, habits.Count > 0);
    }

    /// <summary>
    /// What to call something in the calendar: what it says, or what it is of when it
    /// has nothing to say, so that a day marked and left blank still names itself rather
    /// than coming out unnamed.
    /// </summary>
    static string Name(Widget widget) => widget.Text.Trim().Length > 0
        ? widget.Text.Trim().ReplaceLineEndings(" ")
        : widget.Kind == WidgetKind.Countdown ? "A countdown" : "A goal";

    /// <summary>
    /// A day something was reached on or is due on. The name is what it said, or what
    /// it is of when it had nothing to say.
    /// </summary>
    public readonly record struct Mark(string Name, DateOnly Day);

    /// <summary>
    /// What the calendar has to paint: what was kept each day, what was reached and what
    /// is still ahead.
    /// </summary>
    public sealed record Days(DateOnly From, DateOnly To,
                              IReadOnlyDictionary<DateOnly, double> Kept,
                              IReadOnlyList<Mark> Reached,
                              IReadOnlyList<Mark> Ahead,
                              bool HasHabits)
    {
        /// <summary>How much of the habits was kept on a day, 0 where nothing was kept.</summary>
        public double KeptOn(DateOnly day) => Kept.TryGetValue(day, out var share) ? share : 0.0;
    }
}
