using System.Globalization;
using System.Text.RegularExpressions;

namespace SomedayDesk;

/// <summary>
/// The Reminders card's rules: when the next firing happens, rolling the clock
/// over when a one-time thing is done or a repeating one moves on, finding the
/// firings the notifier needs, what the card shows, and reading the words
/// people type.
/// </summary>
internal static class Reminders
{
    /// <summary>How long after its time a timed reminder can still fire.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromHours(1);

    /// <summary>The "Remind me" choices: the choice, its label, and how it's said.</summary>
    public static readonly (Repeat Choice, string Label, string Phrase)[] Repeats =
    [
        (Repeat.Never, "Doesn't repeat", "Once"),
        (Repeat.Daily, "Every day", "Daily"),
        (Repeat.Weekdays, "Every weekday", "Weekdays"),
        (Repeat.Weekly, "Every week", "Weekly"),
        (Repeat.EveryOtherWeek, "Every 2 weeks", "Every 2 weeks"),
        (Repeat.Monthly, "Every month", "Monthly"),
        (Repeat.Yearly, "Every year", "Yearly"),
    ];

    /// <summary>The "before that time" choices: minutes ahead, and the label.</summary>
    public static readonly (int Minutes, string Label)[] Befores =
    [
        (0, "At the time"),
        (5, "5 minutes before"),
        (15, "15 minutes before"),
        (30, "30 minutes before"),
        (60, "1 hour before"),
        (1440, "1 day before"),
    ];

    // Notes and words are en-US; dates and times follow its rules.
    private static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// 15 is one of the Befores minute values, the "15 minutes before" choice.
    /// </summary>
    public const int DefaultBefore = 15;

    /// <summary>
    /// The most a card holds.
    /// </summary>
    public const int Most = 40;

    /// <summary>
    /// The card's name, when it gets one.
    /// </summary>
    public const string CardName = "Coming up";

    /// <summary>
    /// How many timed lines the card shows at once.
    /// </summary>
    public const int CardLines = 4;

    /// <summary>
    /// How far off a thing dated no time at all can be and still count as soon:
    /// three days, so a weekend's to-dos all show on Friday.
    /// </summary>
    public const int DaysAhead = 3;

    /// <summary>
    /// The next time a repeating reminder fires after the given day.
    /// </summary>
    public static DateOnly Next(Reminder reminder, DateOnly after)
    {
        // The anchor is what weekly, monthly and yearly steps count from. With no start and no
        // date it is the day after, so the next firing is then: after Mar 3 gives Mar 4.
        var anchor = reminder.Start ?? reminder.Date ?? after.AddDays(1);
        // A future anchor is itself the next firing. A one-time reminder only ever has its anchor,
        // even one already past.
        if (anchor > after || reminder.Repeat == Repeat.Never) return anchor;
        switch (reminder.Repeat)
        {
            // Daily ignores the anchor: it is always the very next day.
            case Repeat.Daily: return after.AddDays(1);
            case Repeat.Weekdays:
                // Skips the weekend, so after a Friday comes the Monday.
                var day = after.AddDays(1);
                while (day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) day = day.AddDays(1);
                return day;
            case Repeat.Weekly:
            case Repeat.EveryOtherWeek:
            {
                // Counts whole periods since the anchor, then steps one past. Anchor Mar 1, after
                // Mar 10, weekly: (9 / 7 + 1) * 7 = 14, so Mar 15. When after is the anchor
                // itself, the next one is a full period on.
                var every = reminder.Repeat == Repeat.Weekly ? 7 : 14;
                return anchor.AddDays(((after.DayNumber - anchor.DayNumber) / every + 1) * every);
            }
            // Each step counts from the anchor. An anchor of Jan 31 with after Feb 29, 2024 tries
            // Feb 29, which is not past after, then Mar 31.
            case Repeat.Monthly:
            {
                // Each step counts from the anchor, so a day clamped to a short
                // month's end comes back in the longer months.
                var months = Math.Max(0, (after.Year - anchor.Year) * 12 + after.Month - anchor.Month);
                // The estimate can land on or before after, so the loop steps until strictly
                // after.
                DateOnly next;
                while ((next = anchor.AddMonths(months)) <= after) months++;
                return next;
            }
            default: // Repeat.Yearly
            {
                // Counted from the anchor, so a Feb 29, 2024 anchor gives Feb 28 in 2025 and Feb
                // 29 again in 2028.
                var years = Math.Max(0, after.Year - anchor.Year);
                DateOnly next;
                while ((next = anchor.AddYears(years)) <= after) years++;
                return next;
            }
        }
    }

    /// <summary>
    /// Fills in a thing's dates before it's kept: things with a time or a repeat
    /// default the day to today; weekday-only reminders only land on weekdays; a
    /// repeating reminder remembers its first day; a one-time one forgets one
    /// carried over from another choice.
    /// </summary>
    public static void Settle(Reminder reminder, DateOnly today)
    {
        // Only untimed one-time to-dos may stay undated.
        if (reminder.Date is null && (reminder.Time is not null || reminder.Repeat != Repeat.Never)) reminder.Date = today;
        // A weekend date moves on to the Monday, so a Saturday becomes the following Monday.
        if (reminder.Repeat == Repeat.Weekdays)
            while (reminder.Date is { } stay && stay.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday)
                reminder.Date = stay.AddDays(1);
        // Start is the anchor Next and RepeatWords use. For a one-time thing they fall back to
        // Date.
        reminder.Start = reminder.Repeat == Repeat.Never ? null : reminder.Date;
    }

    /// <summary>
    /// Moves timed repeating reminders to their next time once their day is
    /// past, and done repeating to-dos to their next day. Reports false for a
    /// one-time thing that's over (an appointment whose day has passed, or a
    /// to-do done before today), so the caller drops it.
    /// </summary>
    public static bool Roll(Reminder reminder, DateOnly today)
    {
        // A done to-do is kept through the day it was done, so it can still show in today's done
        // list. An appointment with no date compares as false and is dropped.
        if (reminder.Repeat == Repeat.Never)
            return reminder.IsAppointment ? reminder.Date >= today : reminder.DoneOn is not { } done || done >= today;
        // A repeating reminder with no date takes its start, or else today.
        var date = reminder.Date ?? reminder.Start ?? today;
        if (reminder.Date is null) reminder.Date = date;
        if (reminder.Time is not null)
        {
            // Passing yesterday lets today itself be the next firing, since Next returns a day
            // strictly after. Daily dated Mar 1 on Mar 5 gives Mar 5.
            if (reminder.Date < today)
            {
                reminder.Date = Next(reminder, today.AddDays(-1));
                // The snooze belonged to the old firing.
                reminder.Snoozed = null;
            }
            return true;
        }
        // A repeating one: once done, it shows up again for each of its days.
        if (reminder.DoneOn is { } done2 && done2 < today)
        {
            // Counts from the later of the done day and the date. A weekly Monday to-do done on
            // Wednesday comes back the next Monday, not the one just passed. Date was filled in
            // above.
            reminder.Date = Next(reminder, done2 > reminder.Date! ? done2 : reminder.Date!.Value);
            reminder.DoneOn = null;
        }
        return true;
    }

    /// <summary>
    /// Rolls every reminder on a card; reports whether anything changed (and so
    /// the card needs saving), including reminders that had to be dropped.
    /// </summary>
    public static bool Roll(Widget card, DateOnly today)
    {
        var changed = false;
        // Works on a copy, because removing from the list while enumerating it would throw.
        foreach (var reminder in card.Reminders.ToList())
        {
            // These are the fields Roll can change. Tuple equality compares each one.
            var before = (reminder.Date, reminder.DoneOn, reminder.Snoozed);
            if (!Roll(reminder, today)) { card.Reminders.Remove(reminder); changed = true; }
            else if (before != (reminder.Date, reminder.DoneOn, reminder.Snoozed)) changed = true;
        }
        return changed;
    }

    /// <summary>
    /// The moment a notification is due for a timed reminder at now, or null:
    /// from its lead time until the grace after it, unless it was already
    /// reminded for that moment (see Reminder.RemindedFor); a snoozed one once
    /// the snooze is up.
    /// </summary>
    public static DateTime? Due(Reminder reminder, DateTime now)
    {
        // An untimed reminder never notifies.
        if (reminder.At is not { } when) return null;
        // Once the snooze is up it fires however late, ignoring both RemindedFor and the grace.
        if (reminder.Snoozed is { } later)
            return now >= later ? when : null;
        // Due at 9:00 with Before 15, it fires from 8:45 to 10:00. A rolled reminder has a new
        // moment, so RemindedFor no longer blocks it.
        return reminder.RemindedFor != when
            && now >= when.AddMinutes(-reminder.Before)
            && now <= when + Grace
                ? when
                : null;
    }

    /// <summary>
    /// Today's reminders: timed ones first (by time of day), then things with
    /// no time still to do, due soon (in the next few days) or not dated, then
    /// things finished today.
    /// </summary>
    public static List<Reminder> OnToday(IEnumerable<Reminder> reminders, DateOnly today)
    {
        // Materialized once, because it is walked three times.
        var all = reminders.ToList();
        var timed = all.Where(r => r.IsAppointment && r.Date == today).OrderBy(r => r.Time);
        // Three days on: on Monday this is Thursday, inclusive. Overdue dated to-dos also pass the
        // test.
        var ahead = today.AddDays(DaysAhead);
        // Undated to-dos sort after every dated one.
        var later = all.Where(r => r.Time is null && r.DoneOn is null && (r.Date is null || r.Date <= ahead))
                       .OrderBy(r => r.Date ?? DateOnly.MaxValue);
        // Only things done today. Older done ones were dropped or moved on by Roll.
        var done = all.Where(r => r.Time is null && r.DoneOn == today);
        return [.. timed, .. later, .. done];
    }

    /// <summary>
    /// What's coming up next: timed things still to come and to-dos not yet
    /// done, ordered by when (undated and overdue to-dos at the end of today,
    /// later ones at the end of their day); each tagged with its slot for the
    /// rows.
    /// </summary>
    public static List<(string Slot, string Text)> ComingUp(IEnumerable<Reminder> reminders, DateTime now)
    {
        // 23:59 puts to-dos after today's timed things but before tomorrow's.
        var today = DateOnly.FromDateTime(now);
        var endOfToday = today.ToDateTime(new TimeOnly(23, 59));
        return reminders
            .Where(r => r.IsAppointment
                ? r.At >= now
                : r.DoneOn is null)
            .Select(r => (start: r.At ?? (r.Date is { } dated && dated > today ? dated.ToDateTime(new TimeOnly(23, 59)) : endOfToday), reminder: r))
            .OrderBy(x => x.start)
            .Select(x => (Short(x.reminder, today), x.reminder.Text))
            .ToList();
    }

    /// <summary>The time first (today's reminders order by it); otherwise which day</summary>
    private static string Short(Reminder reminder, DateOnly today)
    {
        // Undated, overdue or today's: the clock time if there is one, else "To do".
        if (reminder.Date is not { } day || day <= today)
            return reminder.Time is { } at ? Clock(at) : "To do";
        // Two to six days out shows the weekday, like "Thu". From a week on it shows "Mar 14".
        return day == today.AddDays(1)
            ? "Tomorrow"
            : day.DayNumber - today.DayNumber < 7 ? day.ToString("ddd", US) : day.ToString("MMM d", US);
    }

    /// <summary>
    /// How a time of day reads everywhere, like "8:30 PM".
    /// </summary>
    public static string Clock(TimeOnly time) => time.ToString("h:mm tt", US);

    /// <summary>
    /// The words under a timed reminder's card: "in 25 minutes" (once started:
    /// "started 5 minutes ago" for the first hour, then "earlier today"), "now",
    /// "in about 2 hours", "tomorrow", or another day's date.
    /// </summary>
    public static string Until(Reminder reminder, DateTime now)
    {
        // Untimed reminders get no words.
        if (reminder.At is not { } when) return "";
        var minutes = (when - now).TotalMinutes;
        var day = DateOnly.FromDateTime(when);
        var today = DateOnly.FromDateTime(now);
        // The day is checked first, so at 11:30 PM a reminder at 12:10 AM reads "tomorrow", not
        // "in 40 minutes".
        if (day > today) return day == today.AddDays(1) ? "tomorrow" : "on " + day.ToString("ddd, MMM d", US);
        // Counted as started from one minute past. 59.6 minutes late rounds to 60 and reads
        // "earlier today".
        if (minutes <= -1) // started: minutes ago for the first hour, then earlier today
        {
            var late = (int)Math.Round(-minutes);
            return late < 60 ? $"started {Minutes(late)} ago" : "earlier today";
        }
        if (minutes < 1) return "now"; // just started, or just about to: not "in 0 minutes"
        // Ceiling means 24.2 minutes reads "in 25 minutes".
        if (minutes < 60) return $"in {Minutes((int)Math.Ceiling(minutes))}";
        // Math.Round sends halves to even: 90 minutes is 2 hours, 150 minutes is also 2.
        var hours = (int)Math.Round(minutes / 60);
        return hours == 1 ? "in about an hour" : $"in about {hours} hours";
    }

    private static string Minutes(int n) => n == 1 ? "1 minute" : $"{n} minutes";

    /// <summary>The words under an untimed reminder's card: when it's dated.</summary>
    public static string DueWords(Reminder reminder, DateOnly today)
    {
        // Done wins over any date.
        if (reminder.DoneOn is not null) return "done";
        if (reminder.Date is not { } due) return "";
        if (due == today) return "today";
        if (due == today.AddDays(1)) return "tomorrow";
        // Older days read "from Mon, Mar 3"; later days read "by Fri, Mar 7".
        if (due == today.AddDays(-1)) return "from yesterday";
        return (due < today ? "from " : "by ") + due.ToString("ddd, MMM d", US);
    }

    /// <summary>The words under a repeating reminder's card: when it comes back.</summary>
    public static string RepeatWords(Reminder reminder)
    {
        // The same anchor Next counts from, so the words match the firings. Undated weekly,
        // monthly or yearly reminders get no words.
        var anchor = reminder.Start ?? reminder.Date;
        return reminder.Repeat switch
        {
            Repeat.Daily => "every day",
            Repeat.Weekdays => "every weekday",
            Repeat.Weekly when anchor is { } day => $"every {day.DayOfWeek}",
            Repeat.EveryOtherWeek when anchor is { } day => $"every other {day.DayOfWeek}",
            Repeat.Monthly when anchor is { } day => "monthly on the " + Ordinal(day.Day),
            Repeat.Yearly when anchor is { } day => "every year on " + day.ToString("MMM d", US),
            _ => "",
        };
    }

    /// <summary>"2nd", "3rd", "11th": a day of the month, said out loud.</summary>
    private static string Ordinal(int n)
    {
        // 11, 12 and 13 take "th" whatever their last digit, while 21 and 22 read 21st and 22nd.
        var suffix = (n % 100 is 11 or 12 or 13) ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return n + suffix;
    }

    /// <summary>
    /// The colon is optional, so "830" reads as 8:30 and "1230" as 12:30. The dots in "p.m." are
    /// optional too.
    /// </summary>
    private static readonly Regex TimeShape = new(
        @"^(\d{1,2})(?::?(\d{2}))?\s*([ap])?\.?\s*m?\.?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads a typed time into a time of day: "8", "8:30", "8:30 pm",
    /// "8:30pm", "noon", or "midnight". Without an "am"/"pm", bare hours from
    /// 1 to 6 read as afternoon or evening (3 means 3pm) and everything else as
    /// given. Null for anything else.
    /// </summary>
    public static TimeOnly? ParseTime(string typed)
    {
        var text = typed.Trim();
        if (text.Equals("noon", StringComparison.OrdinalIgnoreCase)) return new TimeOnly(12, 0);
        if (text.Equals("midnight", StringComparison.OrdinalIgnoreCase)) return new TimeOnly(0, 0);
        var match = TimeShape.Match(text);
        if (!match.Success) return null;
        // The group holds only digits, so the parse cannot fail.
        var hour = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var minute = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        // \d{2} also lets 60 to 99 through, so those are rejected here.
        if (minute > 59) return null;
        if (match.Groups[3].Success)
        {
            // With am or pm only 1 to 12 is accepted, so "0pm" and "13pm" give null.
            if (hour is < 1 or > 12) return null;
            var pm = char.ToLowerInvariant(match.Groups[3].Value[0]) == 'p';
            // 12am becomes 0, 12pm stays 12, 8pm becomes 20.
            hour = hour % 12 + (pm ? 12 : 0);
        }
        else
        {
            if (hour > 23) return null;
            // "6:30" reads 18:30, "7" stays 7 AM, and "0" stays midnight.
            if (hour is >= 1 and <= 6) hour += 12; // 3 means 3pm
        }
        return new TimeOnly(hour, minute);
    }
}
