using System.Text.Json.Serialization;

namespace SomedayDesk;

/// <summary>How a reminder comes back. Never is 0, so stored reminders without the field don't repeat.</summary>
internal enum Repeat { Never, Daily, Weekdays, Weekly, EveryOtherWeek, Monthly, Yearly }

/// <summary>
/// One thing on a Reminders card: an appointment when it has a time, otherwise a to-do.
/// </summary>
internal sealed class Reminder
{
    public string Text { get; set; } = "";
    public DateOnly? Date { get; set; }
    public TimeOnly? Time { get; set; }
    public Repeat Repeat { get; set; }

    /// <summary>How many minutes before its time an appointment reminds.</summary>
    public int Before { get; set; } = Reminders.DefaultBefore;

    /// <summary>The first day of a repeating reminder, which its later days count from.</summary>
    public DateOnly? Start { get; set; }

    /// <summary>The day a to-do was ticked off.</summary>
    public DateOnly? DoneOn { get; set; }

    /// <summary>Until when the alert was put off.</summary>
    public DateTime? Snoozed { get; set; }

    /// <summary>The moment the last alert was for, so the same moment alerts once.</summary>
    public DateTime? RemindedFor { get; set; }

    /// <summary>A reminder with a time is an appointment.</summary>
    [JsonIgnore] public bool IsAppointment => Time is not null;

    /// <summary>The day and the time together, when it has both.</summary>
    [JsonIgnore] public DateTime? At => Date is { } day && Time is { } time ? day.ToDateTime(time) : null;
}
