/*
 * Handles the Today board's cards on a canvas. Typed progress, birthday and weather ZIP values are
 * checked first, then written into a card or into settings, logged, and saved, followed by a
 * rebuild or refresh where needed. Date cards work out their counts only from the date passed in.
 * Hover handlers scale a transform and fade a sheen path together. The look sliders apply a change
 * at once but restart a shared timer, so the save runs once after a burst of changes. Quick-add
 * sets or clears the adding field before each Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using Path = System.Windows.Shapes.Path;

namespace SomedayDesk;

internal sealed partial class HoneycombPanel : Canvas
{
    public sealed partial record BoardControls;

    public sealed record AppControls(Action<string> UsePicture, bool UpdatesOffered, Func<bool, Task> SetUpdates, Func<Task> SendLogs, Action OpenLogs, Action Quit, Action Tour);

    // Progress typed on a card. Nothing, or a zero, is sent back with a hint.
    private void AddProgress(TextBox amount, Widget card, DateOnly today)
    {
        // Tracking.Parse gives null for text it can't read. A null or a zero leaves the card
        // untouched and marks the box with a problem border and a tooltip hint.
        if (Tracking.Parse(amount.Text) is not { } value || value == 0)
        {
            amount.ToolTip = "Type a number, like 50 or -20.";
            // The box sits in the field Theme.Field made, whose border is the one that shows.
            Theme.Paint((Border)amount.Parent, Border.BorderBrushProperty, "SD.Problem");
            return;
        }

        // AddAmount returns whether this addition reached the card. Saved runs before Reach, so
        // the new amount is stored before the reach is shown.
        bool reached = Tracking.AddAmount(card, value, today);
        AppLog.Info("Progress added");
        Keyboard.ClearFocus();
        board.Saved();
        if (reached)
            board.Reach(card);
    }

    private void ProgressKeyDown(TextBox amount, Widget card, DateOnly today, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Marking Enter handled keeps it from reaching handlers further up. Other keys pass
        // through to the box untouched.
        e.Handled = true;
        AddProgress(amount, card, today);
    }

    private void PickBirthday(DatePicker picker)
    {
        // A cleared picker gives null. Comparing with the stored birthday skips the save and
        // rebuild both when nothing changed and when an already empty birthday is cleared again.
        DateOnly? picked = picker.SelectedDate is { } date ? DateOnly.FromDateTime(date) : null;
        if (picked == settings.Birthday)
            return;

        settings.Birthday = picked;
        settings.Save();
        AppLog.Info(picked is null ? "Birthday cleared" : "Birthday set");
        // The rebuild comes after the save, so the board is built from the new value.
        board.Rebuild();
    }

    // An empty box clears the ZIP; anything else has to be one we know.
    private void SetWeatherZip(TextBox zip, TextBlock note)
    {
        // Trimming means surrounding spaces don't count, and a box of only spaces clears the ZIP.
        string typed = zip.Text.Trim();
        if (typed.Length > 0 && !Weather.Known(typed))
        {
            note.Text = "That isn't a US ZIP code we know.";
            return;
        }

        note.Text = "";
        // An empty box is stored as null. Clearing an already cleared ZIP only wipes the note and
        // returns here.
        string? chosen = typed.Length > 0 ? typed : null;
        if (chosen == settings.WeatherZip)
            return;

        settings.WeatherZip = chosen;
        settings.Save();
        AppLog.Info(chosen is null ? "Weather ZIP cleared" : "Weather ZIP set");
        Weather.RefreshAsync(chosen);
    }

    private void ZipKeyDown(TextBox zip, TextBlock note, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        SetWeatherZip(zip, note);
    }

    private static void LiftRound(ScaleTransform lift, Path sheen, double scale)
    {
        // With animation off, the scale is left as it is and only the sheen switches. For example,
        // MenuLift above 1 gives 0.25, and going back to 1 gives 0.
        if (!Animated)
        {
            // No motion, so the glow simply switches.
            sheen.Opacity = scale > 1 ? 0.25 : 0;
            return;
        }

        // One animation drives both axes so the shape scales evenly. The sheen fades over the same
        // LiftTime.
        DoubleAnimation animation = new(scale, TimeSpan.FromMilliseconds(LiftTime)) { EasingFunction = new QuadraticEase() };
        lift.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        lift.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        sheen.BeginAnimation(OpacityProperty, new DoubleAnimation(scale > 1 ? 0.25 : 0, TimeSpan.FromMilliseconds(LiftTime)));
    }

    private static void HoverRound(Button button, ScaleTransform lift, Path sheen, bool over)
    {
        LiftRound(lift, sheen, over ? MenuLift : 1);
        // Raising the hovered button draws its enlarged shape over its neighbours. Leaving puts it
        // back at 0.
        Panel.SetZIndex(button, over ? 1 : 0);
    }

    private static void LiftCircle(ScaleTransform lift, Path sheen, double scale)
    {
        // Unlike LiftRound, there is no fallback here: with animation off, circles neither scale
        // nor show their sheen.
        if (!Animated)
            return;

        DoubleAnimation animation = new(scale, TimeSpan.FromMilliseconds(LiftTime)) { EasingFunction = new QuadraticEase() };
        lift.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        lift.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        sheen.BeginAnimation(OpacityProperty, new DoubleAnimation(scale > 1 ? LiftSheen : 0, TimeSpan.FromMilliseconds(LiftTime)));
    }

    private static void HoverCircle(ScaleTransform lift, Path sheen, bool over) => LiftCircle(lift, sheen, over ? Lift : 1);

    // The look sliders. A change shows at once and is saved once the timer runs out.
    private sealed class LookSliders(HoneycombPanel panel, DispatcherTimer save)
    {
        /// <summary>
        /// Set while PanelOpacity pushes a value into the glow slider, so that slider's handler
        /// ignores it and WordGlow stays null.
        /// </summary>
        private bool following;

        /// <summary>
        /// Must be assigned before the panel slider changes while WordGlow is null, because
        /// PanelOpacity dereferences it.
        /// </summary>
        public Slider? Glow { get; set; }

        /// <summary>
        /// Tick handler for the timer. Stopping it makes the save run once per burst of changes.
        /// </summary>
        public void Saved(object? sender, EventArgs e)
        {
            save.Stop();
            panel.settings.Save();
        }

        public void PanelOpacity(double value)
        {
            panel.settings.PanelOpacity = value;
            if (panel.settings.WordGlow is null)
            {
                // The glow follows the panel until it has been set on its own.
                following = true;
                // PlateOpacity gives the value shown, and because following is set, the glow
                // slider's handler doesn't record it as a choice.
                Glow!.Value = panel.PlateOpacity();
                following = false;
            }
        }

        /// <summary>
        /// Once this gives WordGlow a value, PanelOpacity stops moving the glow slider.
        /// </summary>
        public void WordGlow(double value) => panel.settings.WordGlow = value;

        public Slider Add(StackPanel to, string name, double least, double most, double value, string left, string right, string tip, Action<double> set)
        {
            // SmallChange and LargeChange set the keyboard steps, and IsMoveToPointEnabled moves
            // the thumb straight to a click.
            Slider slider = new()
            {
                Minimum = least,
                Maximum = most,
                Value = value,
                Width = CellWidth - SmallIcon,
                SmallChange = 0.05,
                LargeChange = 0.15,
                IsMoveToPointEnabled = true,
                ToolTip = tip
            };
            AutomationProperties.SetName(slider, name);
            // Each change is rounded to two places (0.4567 becomes 0.46) and applied at once. Stop
            // then Start restarts the timer, so every further change pushes the save back.
            slider.ValueChanged += (_, e) =>
            {
                if (following)
                    return;
                set(Math.Round(e.NewValue, 2));
                panel.ApplyBackground();
                save.Stop();
                save.Start();
            };
            to.Children.Add(slider);

            // Both end labels share the slider's width, so left and right sit under the slider's
            // two ends.
            Grid ends = new() { Width = CellWidth - SmallIcon, Margin = new Thickness(0, 2, 0, 0) };
            ends.Children.Add(Theme.Paint(new TextBlock { Text = left, FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Left }, TextBlock.ForegroundProperty, "SD.SoftInk"));
            ends.Children.Add(Theme.Paint(new TextBlock { Text = right, FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Right }, TextBlock.ForegroundProperty, "SD.SoftInk"));
            to.Children.Add(ends);
            return slider;
        }
    }

    private static FrameworkElement SeasonCard(DateOnly today)
    {
        Seasons.Next next = Seasons.After(today, null);
        // A count of 0 shows "Today", and larger counts are grouped, such as 1,234.
        FrameworkElement count = Title(next.Days == 0 ? "Today" : next.Days.ToString("N0", US));
        // Wording follows the count: 0 gives "Today it's the", 1 gives "1 day to the", and 5 gives
        // "5 days to the".
        string words = next.Days switch
        {
            0 => "it's the",
            1 => "day to the",
            _ => "days to the"
        };
        return Stack([count, Note(words, 0, 0), Heading(Seasons.Name(next.Marker), 15)]);
    }

    private static FrameworkElement DayOfYearCard(DateOnly today)
    {
        // For example, 2024 is a leap year, so the card reads "of 366 in 2024".
        int days = DateTime.IsLeapYear(today.Year) ? 366 : 365;
        return Stack([Note("Day", 0, 0), Title(today.DayOfYear.ToString(US)), Note($"of {days} in {today.Year}", 0, 0)]);
    }

    // A birthday on 29 February falls on the last day of February in other years.
    private static FrameworkElement BirthdayCard(DateOnly today, DateOnly born)
    {
        // The day is clamped to the month's length for that year. With a birthday on 29 February
        // and today at 10 March 2027, 28 February 2027 has passed, so the clamp is redone for 2028
        // and gives 29 February 2028.
        DateOnly next = new(today.Year, born.Month, Math.Min(born.Day, DateTime.DaysInMonth(today.Year, born.Month)));
        if (next < today)
            next = new(today.Year + 1, born.Month, Math.Min(born.Day, DateTime.DaysInMonth(today.Year + 1, born.Month)));

        // DayNumber difference counts whole days. A birthday today gives 0 and the greeting
        // instead of a count.
        int days = next.DayNumber - today.DayNumber;
        if (days != 0)
            return Stack([Title(days.ToString("N0", US)), Note(days == 1 ? "day to" : "days to", 0, 0), Heading("your birthday", 15)]);

        return Stack([Heading("Happy", 15), Heading("birthday!", 15)]);
    }

    private static FrameworkElement MonthLeftCard(DateOnly today)
    {
        // On 29 April this gives 30 - 29 = 1, "1 day left in April". On 30 April it gives 0 and
        // the last-day card.
        int left = DateTime.DaysInMonth(today.Year, today.Month) - today.Day;
        string month = today.ToString("MMMM", US);
        if (left != 0)
            return Stack([Title(left.ToString(US)), Note(left == 1 ? "day left in" : "days left in", 0, 0), Heading(month, 15)]);

        return Stack([Heading("The last day", 15), Note("of " + month, 0, 0)]);
    }

    /// <summary>
    /// Spares are factories, so a card is only built when it is dequeued. An empty queue gives
    /// null.
    /// </summary>
    private static FrameworkElement? NextSpare(Queue<Func<FrameworkElement>> spares) => spares.Count > 0 ? spares.Dequeue()() : null;

    /// <summary>
    /// A countdown that isn't reached and falls today or later counts, including one due today. One
    /// without a date never counts.
    /// </summary>
    private static bool Upcoming(Widget w, DateOnly today) => w.Kind == WidgetKind.Countdown && !w.Reached && w.Date is { } date && date >= today;

    /// <summary>
    /// The name comes from the group's first habit. The streak is the highest one among all habits
    /// in the group.
    /// </summary>
    private static (string Name, int Streak) LongestStreak(IGrouping<string, Habit> habits, DateOnly today) =>
        (habits.First().Name, habits.Max(h => Tracking.Streak(h, today)));

    /// <summary>
    /// The date cells in the order they are filled: the four beside the weather that every panel
    /// shows come first, then (0, 3), which stands in for the weather when there is none, and
    /// (0, 2), which only the still panel shows.
    /// </summary>
    private static readonly (int Row, int Column)[] StillOrder = [(1, 0), (1, 2), (1, 3), (1, 4), (0, 3), (0, 2)];

    /// <summary>
    /// What the date cells hold, by cell: the season, your birthday, the countdowns coming, the
    /// longest streaks, the day of the year and the days left in the month, as many as there are
    /// cells. A cell with nothing left for it has no entry.
    /// </summary>
    private Dictionary<(int Row, int Column), FrameworkElement> StillFillers(DateOnly today)
    {
        Queue<Func<FrameworkElement>> spares = new();
        spares.Enqueue(() => SeasonCard(today));
        if (settings.Birthday is { } born)
            spares.Enqueue(() => BirthdayCard(today, born));
        // Soonest first.
        foreach (Widget countdown in board.OnBoard.Where(w => Upcoming(w, today)).OrderBy(w => w.Date))
        {
            spares.Enqueue(() =>
            {
                int days = countdown.Date!.Value.DayNumber - today.DayNumber;
                return Stack([Title(days == 0 ? "Today" : days.ToString("N0", US)),
                    Note(days == 0 ? "it's" : days == 1 ? "day to" : "days to", 0, 0), Heading(Glance.Short(countdown.Text), 15)]);
            });
        }
        // Habits of the same name on several cards count as one.
        foreach ((string name, int streak) in board.OnBoard.Where(w => w.Kind == WidgetKind.Habits)
            .SelectMany(w => w.Habits).GroupBy(h => h.Name).Select(habits => LongestStreak(habits, today))
            .Where(longest => longest.Streak > 0).OrderByDescending(longest => longest.Streak).Take(MostStreaks))
        {
            spares.Enqueue(() => Stack([Title(streak.ToString("N0", US)),
                Note(streak == 1 ? "day in a row of" : "days in a row of", 0, 0), Heading(name, 15)]));
        }
        spares.Enqueue(() => DayOfYearCard(today));
        spares.Enqueue(() => MonthLeftCard(today));

        Dictionary<(int Row, int Column), FrameworkElement> fillers = [];
        foreach ((int Row, int Column) cell in StillOrder)
        {
            if (NextSpare(spares) is { } filler)
                fillers[cell] = filler;
        }
        return fillers;
    }

    /// <summary>A date cell with what the fillers hold for it, or empty when they hold nothing.</summary>
    private void StillCell(int row, int column, Dictionary<(int Row, int Column), FrameworkElement> fillers, bool picture) =>
        Cell(row, column, row == 0 ? "SD.Header" : "SD.Surface", fillers.GetValueOrDefault((row, column)), picture);

    private void StartAdding(Quick kind)
    {
        adding = kind;
        Refresh();
    }

    private void CancelAdding()
    {
        adding = null;
        Keyboard.ClearFocus();
        Refresh();
    }

    // A new habit joins the habits card already on the board, or starts one.
    private void FinishAdding(Quick kind, TextBox name, string what)
    {
        string text = name.Text.Trim();
        // A blank name keeps the quick-add open and puts focus back in the box.
        if (text.Length == 0)
        {
            name.Focus();
            return;
        }

        adding = null;
        Keyboard.ClearFocus();
        // A habit is added to the first Habits widget on the board, which is then saved because it
        // changed. With none on the board, a new one is put. Any other kind makes a Goal card.
        if (kind == Quick.Habit)
        {
            Habit habit = new() { Name = text };
            if (board.OnBoard.FirstOrDefault(w => w.Kind == WidgetKind.Habits) is { } habits)
            {
                habits.Habits.Add(habit);
                board.Saved();
            }
            else
                controls.Put(new Widget { Kind = WidgetKind.Habits, Habits = [habit] });
        }
        else
            controls.Put(new Widget { Kind = WidgetKind.Goal, Text = text });

        AppLog.Info($"Added a {what} on Today");
        Refresh();
    }

    private void AddingKeyDown(Quick kind, TextBox name, string what, KeyEventArgs e)
    {
        // Enter finishes and Escape cancels. Other keys are left to the box.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FinishAdding(kind, name, what);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelAdding();
        }
    }

    private static Grid ReminderMark(StackPanel stack)
    {
        // A fixed 34 by 34 grid is added to the stack and returned empty, for the caller to fill.
        Grid mark = new()
        {
            Width = 34,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        };
        stack.Children.Add(mark);
        return mark;
    }

    private static TextBlock ReminderText(StackPanel stack, Reminder reminder, double top = 0)
    {
        TextBlock text = Words(reminder.Text, Theme.Display, 16.5, "SD.Ink", top, 0);
        // Long text is capped at 46 high and cut at a word with an ellipsis. The tooltip keeps the
        // full text.
        text.MaxHeight = 46;
        text.TextTrimming = TextTrimming.WordEllipsis;
        text.ToolTip = reminder.Text;
        stack.Children.Add(text);
        return text;
    }

    private void ToggleDone(Reminder reminder, bool done, DateOnly today)
    {
        // The done argument is the current state: true clears DoneOn and logs "undone", while
        // false stamps today.
        reminder.DoneOn = done ? null : today;
        AppLog.Info("Reminder " + (done ? "undone" : "done"));
        board.Saved();
    }
}
