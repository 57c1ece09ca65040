/*
 * Checks reminder scheduling: the next date for each repeat, moving weekday reminders off
 * weekends, and the due window from the lead time to the grace period, including snoozes. It also
 * checks the daily roll that drops finished items and moves repeats forward. The rest covers the
 * card's wording and the parsing of typed times.
 */
namespace SomedayDesk.Tests;

public class RemindersTests
{
    /// <summary>
    /// A Monday, so nearby weekend days are easy to build with AddDays.
    /// </summary>
    static readonly DateOnly Monday = new(2026, 3, 2);

    /// <summary>
    /// Next gives the first occurrence after the 10th. A daily repeat from the 1st gives the 11th,
    /// and Never returns Start even when it has passed. A monthly start on the 31st keeps to the
    /// 31st rather than drifting to the 28th. A yearly 29 February falls to the 28th in a common
    /// year.
    /// </summary>
    [Theory]
    [InlineData((int)Repeat.Never, "2026-03-01", "2026-03-01")]
    [InlineData((int)Repeat.Daily, "2026-03-01", "2026-03-11")]
    [InlineData((int)Repeat.Weekly, "2026-03-01", "2026-03-15")]
    [InlineData((int)Repeat.EveryOtherWeek, "2026-03-01", "2026-03-15")]
    [InlineData((int)Repeat.Monthly, "2026-01-31", "2026-03-31")]
    [InlineData((int)Repeat.Yearly, "2024-02-29", "2027-02-28")]
    public void NextFollowsEachRepeat(int repeat, string start, string next)
    {
        var reminder = new Reminder { Repeat = (Repeat)repeat, Start = DateOnly.Parse(start) };
        Assert.Equal(DateOnly.Parse(next), Reminders.Next(reminder, new DateOnly(2026, 3, 10)));
    }

    [Fact]
    public void WeekdaysSkipTheWeekendAndSettleMovesOffIt()
    {
        // Dated on the Saturday, the reminder is moved by Settle to the following Monday. Start
        // moves with it, so later repeats count from there.
        var reminder = new Reminder { Repeat = Repeat.Weekdays, Date = new DateOnly(2026, 3, 7) };
        Reminders.Settle(reminder, Monday);
        Assert.Equal(new DateOnly(2026, 3, 9), reminder.Date);
        Assert.Equal(reminder.Date, reminder.Start);
        // From a Friday, the next weekday is the following Monday.
        Assert.Equal(new DateOnly(2026, 3, 16), Reminders.Next(reminder, new DateOnly(2026, 3, 13)));
    }

    [Fact]
    public void DueRunsFromTheLeadTimeToTheGraceOnceAndAfterASnooze()
    {
        var at = Monday.ToDateTime(new TimeOnly(9, 0));
        var reminder = new Reminder { Date = Monday, Time = new TimeOnly(9, 0), Before = 15 };
        // Due returns the set time from Before minutes ahead of it until Grace after it. One
        // minute outside either end gives null.
        Assert.Null(Reminders.Due(reminder, at.AddMinutes(-16)));
        Assert.Equal(at, Reminders.Due(reminder, at.AddMinutes(-15)));
        Assert.Equal(at, Reminders.Due(reminder, at + Reminders.Grace));
        Assert.Null(Reminders.Due(reminder, at + Reminders.Grace + TimeSpan.FromMinutes(1)));
        // RemindedFor equal to the time marks this showing as done.
        reminder.RemindedFor = at;
        Assert.Null(Reminders.Due(reminder, at));
        // After a snooze it is due again once the snooze time passes, even three hours on, well
        // past the grace that limits a first showing.
        reminder.Snoozed = at.AddMinutes(10);
        Assert.Null(Reminders.Due(reminder, at.AddMinutes(9)));
        Assert.Equal(at, Reminders.Due(reminder, at.AddHours(3)));
        // With no time set there is nothing to be due at.
        Assert.Null(Reminders.Due(new Reminder { Date = Monday }, at));
    }

    [Fact]
    public void RollDropsWhatIsOverAndMovesRepeatsOn()
    {
        var card = new Widget
        {
            Kind = WidgetKind.Reminders,
            Reminders =
            [
                new() { Text = "past appointment", Date = Monday.AddDays(-1), Time = new TimeOnly(8, 0) },
                new() { Text = "done yesterday", DoneOn = Monday.AddDays(-1) },
                new() { Text = "done today", DoneOn = Monday },
                new() { Text = "daily", Repeat = Repeat.Daily, Date = Monday.AddDays(-3), Time = new TimeOnly(7, 0), Snoozed = DateTime.MinValue },
                new() { Text = "weekly to-do", Repeat = Repeat.Weekly, Start = Monday.AddDays(-7), Date = Monday.AddDays(-7), DoneOn = Monday.AddDays(-5) },
            ],
        };
        // True means the list changed. The past timed appointment and the item done yesterday are
        // dropped, while the item done today stays.
        Assert.True(Reminders.Roll(card, Monday));
        Assert.Equal(["done today", "daily", "weekly to-do"], card.Reminders.Select(r => r.Text));
        // The daily repeat from three days ago moves to today, and its snooze is cleared.
        Assert.Equal(Monday, card.Reminders[1].Date);
        Assert.Null(card.Reminders[1].Snoozed);
        // The weekly to-do, done five days ago, moves on a week to today and is reopened.
        Assert.Equal(Monday, card.Reminders[2].Date);
        Assert.Null(card.Reminders[2].DoneOn);
        // A second roll on the same day changes nothing.
        Assert.False(Reminders.Roll(card, Monday));
    }

    [Fact]
    public void TheCardWordsItsReminders()
    {
        var now = Monday.ToDateTime(new TimeOnly(8, 0));
        var list = new List<Reminder>
        {
            new() { Text = "later", Date = Monday.AddDays(9) },
            new() { Text = "call", Date = Monday, Time = new TimeOnly(9, 30) },
            new() { Text = "shop" },
            new() { Text = "over", Date = Monday, Time = new TimeOnly(7, 0) },
            new() { Text = "tomorrow", Date = Monday.AddDays(1), Time = new TimeOnly(7, 0) },
        };
        // At 8:00 the 7:00 item is already over and is left out. Today's timed items come first,
        // then undated to-dos, then tomorrow, then later days by short date.
        Assert.Equal([("9:30 AM", "call"), ("To do", "shop"), ("Tomorrow", "tomorrow"), ("Mar 11", "later")],
            Reminders.ComingUp(list, now));
        // 1 hour 30 minutes away is rounded to about 2 hours.
        Assert.Equal("in about 2 hours", Reminders.Until(list[1], now));
        // The time passed is 7:05, five minutes after the 7:00 start.
        Assert.Equal("started 5 minutes ago", Reminders.Until(list[3], now.AddHours(-1).AddMinutes(5)));
        Assert.Equal("from yesterday", Reminders.DueWords(new Reminder { Date = Monday.AddDays(-1) }, Monday));
        Assert.Equal("monthly on the 22nd", Reminders.RepeatWords(new Reminder { Repeat = Repeat.Monthly, Start = new DateOnly(2026, 3, 22) }));
        // Today's item and the undated to-do are kept; the one nine days away is dropped.
        Assert.Equal(["call", "shop"], Reminders.OnToday(list.Take(3), Monday).Select(r => r.Text));
    }

    /// <summary>
    /// Digits with no colon split into hour and minutes, so "830" is 8:30, while a lone "3" is read
    /// as 3 PM.
    /// </summary>
    [Theory]
    [InlineData("830", 8, 30)]
    [InlineData("3", 15, 0)]
    [InlineData("12am", 0, 0)]
    [InlineData("8:30 p.m.", 20, 30)]
    [InlineData("noon", 12, 0)]
    public void ParseTimeReadsTypedTimes(string typed, int hour, int minute) =>
        Assert.Equal(new TimeOnly(hour, minute), Reminders.ParseTime(typed));

    /// <summary>
    /// Refused: an hour above 12 marked pm, minutes above 59, and words other than noon.
    /// </summary>
    [Theory]
    [InlineData("13pm")]
    [InlineData("9:75")]
    [InlineData("soon")]
    public void ParseTimeRefusesOthers(string typed) => Assert.Null(Reminders.ParseTime(typed));
}
