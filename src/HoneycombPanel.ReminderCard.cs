/*
 * Runs the Reminders card, which adds a reminder in place on the panel. Open and Close set the
 * panel's addingReminder flag and then call Refresh. Close and a successful Add also clear
 * keyboard focus. Add checks the typed text and the optional time, then builds a Reminder and
 * settles it against today's date. It appends the reminder to the board's first Reminders widget,
 * or puts a new "Coming up" widget when there is none. Enter and Escape act like the Add and Close
 * buttons.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BravoTra.Diagnostics;

namespace SomedayDesk;

/// <summary>
/// The panel's marks and quick adds, and the Reminders card that adds a reminder in place.
/// </summary>
internal sealed partial class HoneycombPanel : Canvas
{
    /// <summary>The icon a hexagon wears, and its accent.</summary>
    public enum Mark { AddGoal, AddHabit, Habit }

    private enum Quick { Habit, Goal }

    #region Adding, in place

    /// <summary>
    /// The open Reminders card, and what is being typed into it.
    /// </summary>
    private sealed class ReminderCard
    {
        public HoneycombPanel Panel;
        public Repeat repeat;
        public TextBox what;
        public TextBox time;
        public Border timeField;
        public DatePicker day;
        public KeyEventHandler keyHandler;

        internal void Open(object sender, RoutedEventArgs e)
        {
            Panel.addingReminder = true;
            Panel.Refresh();
        }

        internal void PickRepeat(int index)
        {
            // The index is a position in Reminders.Repeats, and its Choice is stored for Add to
            // copy into the new reminder.
            repeat = Reminders.Repeats[index].Choice;
        }

        internal void Close()
        {
            Panel.addingReminder = false;
            Keyboard.ClearFocus();
            Panel.Refresh();
        }

        internal void Add()
        {
            string text = what.Text.Trim();
            // Text that is empty or only spaces adds nothing, and the card stays open with focus
            // back in the text box.
            if (text.Length == 0)
            {
                what.Focus();
                return;
            }

            TimeOnly? at = null;
            // A blank time field leaves at null, so the reminder has no time and is logged as a
            // thing to do.
            if (time.Text.Trim().Length > 0)
            {
                at = Reminders.ParseTime(time.Text);
                // A time that cannot be parsed gets a hint tooltip and the problem brush, and
                // nothing is added.
                if (!at.HasValue)
                {
                    time.ToolTip = "Write the time like 3:00 PM.";
                    // Focus first: taking focus repaints the field's border.
                    time.Focus();
                    Theme.Paint(timeField, Border.BorderBrushProperty, "SD.Problem");
                    return;
                }
            }

            DateOnly today = DateOnly.FromDateTime(DateTime.Today);
            Reminder reminder = new Reminder { Text = text, Time = at, Repeat = repeat };
            // With no date picked, Date stays null.
            reminder.Date = day.SelectedDate is DateTime picked ? DateOnly.FromDateTime(picked) : null;
            Reminders.Settle(reminder, today);

            Panel.addingReminder = false;
            Keyboard.ClearFocus();

            // Only the first Reminders widget takes the reminder, and board.Saved() follows the
            // list change.
            Widget widget = Panel.board.OnBoard.FirstOrDefault(w => w.Kind == WidgetKind.Reminders);
            if (widget != null)
            {
                widget.Reminders.Add(reminder);
                Panel.board.Saved();
            }
            else
            {
                Panel.controls.Put(new Widget
                {
                    Kind = WidgetKind.Reminders,
                    Text = "Coming up",
                    Reminders = [reminder],
                });
            }

            AppLog.Info("Added " + (reminder.Time.HasValue ? "an appointment" : "a thing to do") + " on Today");
            Panel.Refresh();
        }

        internal void AddClicked(object sender, RoutedEventArgs e)
        {
            Add();
        }

        internal void CloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        internal void KeyPressed(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key handled keeps Enter and Escape from reaching other handlers.
                e.Handled = true;
                Add();
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        internal void Loaded(object sender, RoutedEventArgs e)
        {
            what.Focus();
        }
    }

    #endregion
}
