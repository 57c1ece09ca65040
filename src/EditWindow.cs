using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace SomedayDesk;

/// <summary>
/// What a card says about itself: a modal dialog, laid out in the panel's palette, both
/// for editing a card that's already there and for a new one before it joins the board.
/// </summary>
internal sealed partial class EditWindow : Window
{
    /// <summary>
    /// Asked for the ZIP code. If it isn't set, or it returns null or an empty string, the Weather
    /// choices show a hint.
    /// </summary>
    internal static Func<string?>? ZipCode { get; set; }
    /// <summary>
    /// Given the cards split off an existing card when it's saved. If it isn't set, Open adds none.
    /// </summary>
    internal static Action<List<Widget>>? AddCards { get; set; }

    /// <summary>
    /// Whether cards of <paramref name="kind"/> are listed on the panel's Today tab, where
    /// the card's checkbox decides whether it's also shown on the board.
    /// </summary>
    public static bool ListedOnToday(WidgetKind kind) =>
        kind is WidgetKind.Goal or WidgetKind.Habits or WidgetKind.Steps
            or WidgetKind.Progress or WidgetKind.Reminders;
    private const double PreviewHeight = 170, PreviewWidth = 380;
    private readonly Widget widget;
    /// <summary>
    /// Set only by the shape pills on a new countdown: true when the Time pill is on.
    /// </summary>
    private bool asTime;
    private readonly DateOnly? birthday;
    private readonly IReadOnlyList<string> goals;
    private readonly TextBox text;
    private readonly Border textField;
    private readonly CheckBox reached;
    private readonly CheckBox onBoard;
    private readonly DatePicker date;
    private readonly ToggleButton[] countdownOrReminder;
    /// <summary>
    /// Set only by the shape pills on a new countdown: true when the Reminder pill is on.
    /// </summary>
    private bool asReminder;
    private readonly ToggleButton[] spans;
    private readonly ToggleButton[] weatherViews;
    private readonly ToggleButton[] stepsOrProgress, pcViews;
    private readonly Image preview;
    private readonly Canvas framing;
    private readonly Grid previewHolder;
    private readonly TextBlock framingHint;
    /// <summary>
    /// The crop's center as fractions of the picture, from 0 to 1 each way. (0.5, 0.5) is centered.
    /// </summary>
    private Point focus;
    private readonly Button clearPicture;
    private readonly TextBox list, amount, target, unit;
    private readonly CheckBox verses, prompts, gems, zodiac, signStrengths, numerology,
        numberStrengths;
    private readonly CheckBox[] wisdom;
    /// <summary>
    /// One row per reminder the card shows, with its repeat and its lead time.
    /// </summary>
    private readonly StackPanel reminderRows = new();
    /// <summary>
    /// This runs parallel to reminderRows' children. Removing a row takes it out of both, so saving
    /// never reads a row that's gone.
    /// </summary>
    private readonly List<ReminderRow> reminderList = [];
    private sealed class ReminderRow
    {
        /// <summary>
        /// The reminder this row was filled from, or null for a new row.
        /// </summary>
        public Reminder? Was;
        public Repeat Repeat;
        public readonly TextBox Text = new() { FontSize = 14.5, MaxLength = 80 };
        public readonly DatePicker Day = new()
        {
            SelectedDateFormat = DatePickerFormat.Short,
            Padding = new Thickness(0),
            ToolTip = "The day (type it, like 12/24, or pick it)",
        };
        public readonly TextBox Time = new() { FontSize = 14.5, MaxLength = 12, ToolTip = "Like 3:00 PM. Empty makes it a thing to do." };
        public int Before = 15;
    }
    private readonly TextBlock note, problem;
    /// <summary>
    /// The path picked in this dialog. Null with pictureCleared false means the card keeps its
    /// photo.
    /// </summary>
    private string? chosenPicture;
    /// <summary>
    /// Set when "No picture" is pressed. Choosing a picture afterwards resets it.
    /// </summary>
    private bool pictureCleared;
    /// <summary>Today's words, when this card is an inspiration: the answer box and the keep button work from them.</summary>
    private Inspiration.Day? today;
    /// <summary>
    /// The Words card made by the keep button. Open adds it to the board even when the dialog isn't
    /// saved.
    /// </summary>
    private Widget? kept;

    /// <summary>How far a kept Words card is offset from the one it came from, so the two aren't stacked exactly.</summary>
    private const int KeptOffset = 40;
    private const double WindowWidth = 420;
    private const double ReminderListHeight = 380;

    /// <summary>
    /// Every control is built for every kind, and then only the ones for this kind are put in the
    /// window.
    /// </summary>
    private EditWindow(Widget widget, bool isNew, DateOnly? birthday = null,
        IReadOnlyList<string>? goals = null)
    {
        this.widget = widget;
        this.birthday = birthday;
        this.goals = goals!;
        bool picture = widget.Kind == WidgetKind.Photo;
        // These kinds take a single line: Return isn't accepted and there's no minimum height. A
        // caption is capped at 80 characters, and everything else at 280.
        bool single = picture
            || widget.Kind is WidgetKind.Countdown or WidgetKind.Habits
                or WidgetKind.Steps or WidgetKind.Progress or WidgetKind.Reminders;
        // This one box serves as the goal, the words, the caption, the card's name and the answer
        // to a prompt, depending on the kind.
        text = new TextBox
        {
            Text = widget.Text,
            AcceptsReturn = !single,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = single ? 0 : 80,
            MaxLength = picture ? 80 : 280,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 14),
        };
        textField = Theme.Field(text);
        reached = new CheckBox
        {
            Content = widget.Kind == WidgetKind.Goal ? "I reached this goal" : "It's done",
            IsChecked = widget.Reached,
            Margin = new Thickness(0, 0, 0, 14),
        };
        // The sentence says what coming off the board does; the title already says
        // what's being asked about.
        onBoard = new CheckBox
        {
            Content = "Also show it as a card on the board",
            IsChecked = !widget.TodayOnly,
            Margin = new Thickness(0, 4, 0, 14),
            ToolTip = "Off, it's only on the panel's Today tab, so it isn't on your desktop twice",
        };
        date = new DatePicker
        {
            Margin = new Thickness(0, 0, 0, 14),
            SelectedDateFormat = DatePickerFormat.Long,
            Padding = new Thickness(0),
        };
        // A new countdown can be a reminder or a time instead: pills on a row of
        // their own say which.
        countdownOrReminder = new[] { "Countdown", "Reminder", "Time" }.Select(name => new ToggleButton
        {
            Content = name,
            Style = Theme.Toggle,
            Margin = new Thickness(0, 0, 8, 8),
            MinWidth = 100,
        }).ToArray();
        // Each group of pills wraps on rows of its own, starting at the left like the
        // controls under them.
        weatherViews = new[] { "Next hours", "This week", "Days 8 to 14", "Next 3 months", "Planting" }
            .Select(name => new ToggleButton
            {
                Content = name,
                Style = Theme.Toggle,
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 100,
            }).ToArray();
        // Index 1 is read as Progress when a pill is clicked.
        stepsOrProgress = new[] { WidgetKind.Steps, WidgetKind.Progress }
            .Select(kind => new ToggleButton
            {
                Content = kind == WidgetKind.Steps ? "Steps" : "Progress",
                Style = Theme.Toggle,
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 100,
            }).ToArray();
        // The existing card's Gauge is cast straight to an index, so this order must follow that
        // enum's numbers.
        pcViews = new[] { "Processor", "Memory", "Network", "Drives", "Power" }
            .Select(name => new ToggleButton
            {
                Content = name,
                Style = Theme.Toggle,
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 100,
            }).ToArray();
        // These pills follow SpanOrder, not the numbers of CalendarSpan. A span missing from
        // SpanOrder gets index -1, and then no pill starts checked.
        spans = new[] { "Digital clock", "Analog clock", "This year", "This month", "The moon" }
            .Select(name => new ToggleButton
            {
                Content = name,
                Style = Theme.Toggle,
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 100,
            }).ToArray();
        preview = new Image { Stretch = Stretch.Uniform };
        // What part of the picture it shows is the card's comb, moved over a darkened
        // copy of the whole picture: losing what's outside is the point of cropping.
        framing = new Canvas
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            ToolTip = "Drag (or click) to choose what the card centers on",
        };
        // Left-aligned, so a narrower picture doesn't shift the preview.
        previewHolder = new Grid { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(2, 0, 0, 0) };
        framingHint = new TextBlock
        {
            Text = "Drag the comb to choose the part of the picture the card shows.",
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 6, 0, 0),
        };
        focus = new Point(0.5, 0.5);
        clearPicture = new Button
        {
            Content = "No picture",
            Margin = new Thickness(8, 0, 0, 0),
            Style = Theme.Quiet,
        };
        list = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 110,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 6),
        };
        amount = new TextBox { FontSize = 15 };
        target = new TextBox { FontSize = 15 };
        unit = new TextBox { FontSize = 15, MaxLength = 16 };
        verses = new CheckBox
        {
            Content = "A Bible verse (King James Version)",
            Margin = new Thickness(0, 4, 0, 4),
        };
        prompts = new CheckBox
        {
            Content = "A gratitude or intention prompt",
            Margin = new Thickness(0, 0, 0, 4),
        };
        gems = new CheckBox
        {
            Content = "A gemstone and what it's traditionally stood for",
            Margin = new Thickness(0, 0, 0, 4),
        };
        zodiac = new CheckBox
        {
            Content = "Astrology: your sign, the moon's sign and a reflection",
            Margin = new Thickness(0, 0, 0, 4),
        };
        signStrengths = new CheckBox
        {
            Content = "Your sign's strengths, worded around your goals",
            Margin = new Thickness(0, 0, 0, 4),
        };
        numerology = new CheckBox
        {
            Content = "Numerology: today's number and your Life Path",
            Margin = new Thickness(0, 0, 0, 4),
        };
        numberStrengths = new CheckBox
        {
            Content = "Your numbers' strengths, worded around your goals",
            Margin = new Thickness(0, 0, 0, 10),
        };
        // Each box is found by (int)WisdomTradition, so this list must keep the enum's order.
        wisdom = [
            WisdomBox("Christian voices (Augustine, Julian of Norwich, Thomas à Kempis)"),
            WisdomBox("Stoic philosophers (Marcus Aurelius, Epictetus)"),
            WisdomBox("Eastern wisdom (Lao Tzu, the Buddha, Confucius, Gibran)"),
            WisdomBox("American thinkers (Emerson, Thoreau, Booker T. Washington)"),
            WisdomBox("Famous Americans (Franklin, Lincoln, Twain, Alcott, Dickinson, Whitman, presidents)"),
        ];
        note = Theme.Paint(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 8) },
            TextBlock.ForegroundProperty, "SD.Note");
        problem = Theme.Paint(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 8) },
            TextBlock.ForegroundProperty, "SD.Problem");

        // A new card reads like "New goal". An existing one is capitalized, like "Goal". The
        // default arm covers Countdown.
        Title = (isNew ? "New " : "") + (widget.Kind switch
        {
            WidgetKind.Goal => isNew ? "goal" : "Goal",
            WidgetKind.Words => isNew ? "words" : "Words",
            WidgetKind.Photo => isNew ? "photo" : "Photo",
            WidgetKind.Inspiration => isNew ? "daily inspiration" : "Daily inspiration",
            WidgetKind.Habits => isNew ? "habits" : "Habits",
            WidgetKind.Steps => isNew ? "steps or progress" : "Steps to a goal",
            WidgetKind.Progress => isNew ? "progress" : "Progress",
            WidgetKind.Calendar => isNew ? "time" : "Time",
            WidgetKind.Weather => isNew ? "weather" : "Weather",
            WidgetKind.Pc => isNew ? "PC card" : "PC",
            WidgetKind.Reminders => isNew ? "reminders" : "Reminders",
            _ => isNew ? "countdown, reminder or time" : "Countdown",
        });
        // Wide enough for the Calendar card's pills and its hint on one line each,
        // with what the screen can hold.
        Width = 448;
        SizeToContent = SizeToContent.Height;
        // Styles keyed by type apply to every control of that type in the window, including
        // reminder rows added later.
        Resources.Add(typeof(CheckBox), Theme.CheckBox);
        Resources.Add(typeof(Button), Theme.Button);
        Resources.Add(typeof(DatePickerTextBox), Theme.DateText);
        Resources.Add(typeof(ScrollBar), Theme.ScrollBar);
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;

        StackPanel layout = new() { Margin = new Thickness(22, 18, 22, 20) };
        switch (widget.Kind)
        {
            case WidgetKind.Goal:
                layout.Children.Add(Label("Your goal, in a few words:"));
                layout.Children.Add(textField);
                layout.Children.Add(reached);
                break;
            case WidgetKind.Words:
                layout.Children.Add(Label("The words to keep in view:"));
                layout.Children.Add(textField);
                break;
            case WidgetKind.Habits:
                // A new card starts with a name of its own.
                if (isNew && text.Text.Length == 0) text.Text = "Daily habits";
                layout.Children.Add(Label("The card's name:"));
                layout.Children.Add(textField);
                layout.Children.Add(Label("Your habits, one on each line (up to 8):"));
                list.Text = string.Join(Environment.NewLine, widget.Habits.Select(habit => habit.Name));
                layout.Children.Add(Theme.Field(list));
                layout.Children.Add(Hint("Renaming one starts its days over; the others keep theirs."));
                break;
            case WidgetKind.Steps:
            case WidgetKind.Progress:
                // Both kinds share the goal and the steps or the amount, with a
                // pill to tell them apart (switchable while adding; an existing
                // card's kind is its own), and one box or the other shows.
                TextBlock goalLabel = Label("");
                StackPanel steps = new();
                steps.Children.Add(Label("The steps to get there, one on each line (up to 12):"));
                list.Text = string.Join(Environment.NewLine, widget.Steps.Select(step => step.Text));
                steps.Children.Add(Theme.Field(list));
                steps.Children.Add(Hint("Check them off on the panel's Today tab. When the last one's done, the goal is reached."));
                StackPanel progress = new();
                Grid numbers = new() { Margin = new Thickness(0, 0, 0, 4) };
                numbers.ColumnDefinitions.Add(new ColumnDefinition());
                numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                numbers.ColumnDefinitions.Add(new ColumnDefinition());
                numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                numbers.ColumnDefinitions.Add(new ColumnDefinition());
                // The box shows the amount as it's stored (so saving it unchanged keeps it exactly)
                // once either number is set, and "0" otherwise.
                // The goal box stays empty until a goal is set, so it asks to be filled in.
                AddNumber(numbers, 0, "So far:", amount, widget.Target > 0 || widget.Amount > 0
                    ? widget.Amount.ToString(CultureInfo.GetCultureInfo("en-US")) : "0");
                AddNumber(numbers, 2, "The goal:", target,
                    widget.Target > 0 ? widget.Target.ToString(CultureInfo.GetCultureInfo("en-US")) : "");
                AddNumber(numbers, 4, "Counted in:", unit, widget.Unit ?? "");
                progress.Children.Add(numbers);
                progress.Children.Add(Hint("Like $, miles, books or pounds (optional). Add to it on the panel's Today tab."));
                void ShowKind(WidgetKind kind)
                {
                    // The kind is written onto the widget as soon as a pill is picked, not when
                    // Save is pressed.
                    widget.Kind = kind;
                    goalLabel.Text = kind == WidgetKind.Steps ? "Your goal:" : "What you're working toward:";
                    steps.Visibility = kind == WidgetKind.Steps ? Visibility.Visible : Visibility.Collapsed;
                    progress.Visibility = kind == WidgetKind.Progress ? Visibility.Visible : Visibility.Collapsed;
                }
                // Only a new card gets the pills. An existing card keeps its own kind.
                if (isNew)
                {
                    layout.Children.Add(Pills(stepsOrProgress, widget.Kind == WidgetKind.Progress ? 1 : 0));
                    foreach (ToggleButton pill in stepsOrProgress) pill.Click += (_, _) =>
                    {
                        // This runs after the handler that Pills attached, because Pills was
                        // called first, so the checked pill has already been made the only one.
                        // Reading index 1 here gives the kind that was just picked.
                        ShowKind(stepsOrProgress[1].IsChecked == true ? WidgetKind.Progress : WidgetKind.Steps);
                        problem.Text = "";
                        text.Focus();
                    };
                }
                layout.Children.Add(goalLabel);
                layout.Children.Add(textField);
                layout.Children.Add(steps);
                layout.Children.Add(progress);
                // Called once so the right box shows even when no pill is ever clicked.
                ShowKind(widget.Kind);
                break;
            case WidgetKind.Photo:
                layout.Children.Add(Label("The picture:"));
                // The preview also lets you frame the picture: what the card shows can
                // be the whole picture (the default, centered) or only where you drag.
                layout.Children.Add(PicturePicker(canClear: false));
                layout.Children.Add(Label("Caption (optional):"));
                layout.Children.Add(textField);
                break;
            case WidgetKind.Countdown:
                // A new one can instead be a reminder or a time, picked with the
                // pills; an existing countdown shows only its own fields.
                StackPanel countdown = isNew ? new StackPanel() : layout;
                countdown.Children.Add(Label("What you're counting down to:"));
                countdown.Children.Add(textField);
                countdown.Children.Add(Label("The day:"));
                // The day is set at midnight. A card without a day leaves the picker empty.
                date.SelectedDate = widget.Date?.ToDateTime(TimeOnly.MinValue);
                countdown.Children.Add(Theme.Field(date));
                countdown.Children.Add(Label("Background picture (optional):"));
                countdown.Children.Add(PicturePicker(canClear: true));
                if (!isNew)
                    layout.Children.Add(reached);
                else
                {
                    StackPanel reminder = new() { Visibility = Visibility.Collapsed };
                    reminder.Children.Add(Label("Your reminder:"));
                    // The single reminder row. Its text box gets the focus when Reminder is
                    // picked.
                    TextBox what = AddReminderRow(null, canRemove: false);
                    reminder.Children.Add(reminderRows);
                    reminder.Children.Add(Hint("With a time, it's an appointment, and SomedayDesk reminds you before it starts. Without one, it's a thing to do: check it off on the panel's Today tab. A time with no day is today."));
                    // Passing true starts the new Time choice on the digital clock.
                    StackPanel time = TimeChoices(true);
                    time.Visibility = Visibility.Collapsed;
                    void ShowShape()
                    {
                        asReminder = countdownOrReminder[1].IsChecked == true;
                        asTime = countdownOrReminder[2].IsChecked == true;
                        countdown.Visibility = asReminder || asTime ? Visibility.Collapsed : Visibility.Visible;
                        reminder.Visibility = asReminder ? Visibility.Visible : Visibility.Collapsed;
                        time.Visibility = asTime ? Visibility.Visible : Visibility.Collapsed;
                        problem.Text = "";
                        // The Time choice has no text box, so nothing takes the focus.
                        if (!asTime) (asReminder ? what : text).Focus();
                    }
                    layout.Children.Add(Pills(countdownOrReminder, 0));
                    // As with the Steps pills, the Pills handler runs before ShowShape, so
                    // ShowShape reads the pills after the clicked one is the only one checked.
                    foreach (ToggleButton pill in countdownOrReminder) pill.Click += (_, _) => ShowShape();
                    layout.Children.Add(countdown);
                    layout.Children.Add(reminder);
                    layout.Children.Add(time);
                }
                break;
            case WidgetKind.Reminders:
                if (isNew && text.Text.Length == 0) text.Text = "Coming up";
                layout.Children.Add(Label("The card's name:"));
                layout.Children.Add(textField);
                layout.Children.Add(Label("Your reminders:"));
                foreach (Reminder reminderItem in widget.Reminders) AddReminderRow(reminderItem);
                // There's always at least one row to type in.
                if (widget.Reminders.Count == 0) AddReminderRow(null);
                // A set height is a ceiling: past it the rows scroll rather than
                // pushing the buttons off the screen.
                layout.Children.Add(new ScrollViewer
                {
                    Content = reminderRows,
                    MaxHeight = ReminderListHeight,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                });
                Button add = new()
                {
                    Content = "+ Add another",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 2, 0, 10),
                };
                add.Click += (_, _) => AddReminderRow(null).Focus();
                layout.Children.Add(add);
                layout.Children.Add(Hint("With a time, it's an appointment, and SomedayDesk reminds you before it starts. Without one, it's a thing to do: check it off on the panel's Today tab. A time with no day is today."));
                break;
            case WidgetKind.Calendar:
                layout.Children.Add(TimeChoices(isNew));
                break;
            case WidgetKind.Weather:
                layout.Children.Add(WeatherChoices(isNew));
                break;
            case WidgetKind.Pc:
                layout.Children.Add(PcChoices(isNew));
                break;
            case WidgetKind.Inspiration:
                layout.Children.Add(Label("Show something new each morning. Pick one or more: each is a card of its own."));
                verses.IsChecked = widget.Sources.HasFlag(InspirationSources.Verses);
                prompts.IsChecked = widget.Sources.HasFlag(InspirationSources.Prompts);
                gems.IsChecked = widget.Sources.HasFlag(InspirationSources.Gems);
                zodiac.IsChecked = widget.Sources.HasFlag(InspirationSources.Zodiac);
                signStrengths.IsChecked = widget.Sources.HasFlag(InspirationSources.SignStrengths);
                numerology.IsChecked = widget.Sources.HasFlag(InspirationSources.Numerology);
                numberStrengths.IsChecked = widget.Sources.HasFlag(InspirationSources.NumberStrengths);
                layout.Children.Add(verses);
                layout.Children.Add(prompts);
                layout.Children.Add(gems);
                layout.Children.Add(zodiac);
                layout.Children.Add(signStrengths);
                layout.Children.Add(numerology);
                layout.Children.Add(numberStrengths);
                layout.Children.Add(Label("Wisdom from spiritual leaders and thinkers (one card, a quote a day from those picked):"));
                foreach (WisdomTradition tradition in Enum.GetValues<WisdomTradition>())
                {
                    CheckBox box = wisdom[(int)tradition];
                    box.IsChecked = widget.Sources.HasFlag(Inspiration.Flag(tradition));
                    layout.Children.Add(box);
                }
                // The last box keeps its indent but gets a wider bottom gap before the hint.
                wisdom[^1].Margin = new Thickness(18, 0, 0, 14);
                layout.Children.Add(Hint("The moon and the seasons are on the Time card now: pick The moon there."));
                // Today's words come from the card's saved sources, so only an existing card shows
                // them.
                if (!isNew) AddToday(layout);
                break;
        }
        // The card's on/off, for each kind the Today tab lists (Goal, and the
        // rest like it), after the kind's own fields, before the buttons.
        if (ListedOnToday(widget.Kind))
            layout.Children.Add(onBoard);
        layout.Children.Add(note);
        layout.Children.Add(problem);
        layout.Children.Add(Buttons(canRemove: !isNew));
        Theme.Frame(this, Title, layout);

        Loaded += (_, _) =>
        {
            // For kinds whose fields don't include this box, it isn't in the window and the call
            // has no effect.
            text.Focus();
            text.SelectAll();
        };
    }

    /// <summary>
    /// What a Time card shows: a clock, the year, the month, or the moon and the seasons.
    /// </summary>
    private StackPanel TimeChoices(bool isNew)
    {
        StackPanel stack = new();
        stack.Children.Add(Label("Show:"));
        // Digital up front: it's what a clock means, and the default for a new card.
        stack.Children.Add(Pills(spans, isNew ? 0 : Array.IndexOf(SpanOrder, widget.Span)));
        stack.Children.Add(Hint("The clocks keep the time to the second. The year: a wheel with a mark for every day, lit gold on the days you kept your habits, with a star on each goal reached. The month: the sunsets left, with your countdowns on their days. Both fill in from your other cards. The moon: this cycle's moons around tonight's, with the full moon's name and the next solstice or equinox."));
        return stack;
    }

    /// <summary>
    /// What a Weather card shows, and a hint when the ZIP code it needs isn't set.
    /// </summary>
    private StackPanel WeatherChoices(bool isNew)
    {
        StackPanel stack = new();
        stack.Children.Add(Label(isNew ? "Show (pick one or more; each is a card of its own):" : "Show:"));
        // A new card can start with several views, the first one picked. An existing card shows
        // only its own.
        stack.Children.Add(isNew ? ManyPills(weatherViews, 0) : Pills(weatherViews, (int)widget.View));
        stack.Children.Add(Hint("Next hours and This week: the National Weather Service's forecast, which goes seven days ahead. Days 8 to 14 and Next 3 months: NOAA's outlooks, the odds of warmer, colder, wetter or drier than usual (not a day-by-day forecast). Planting: the usual last and first frost, from NOAA's 30-year records at the weather station nearest you."));
        if (string.IsNullOrEmpty(ZipCode?.Invoke()))
            stack.Children.Add(Hint("It needs your ZIP code: type it in the panel's Style tab. US places only."));
        return stack;
    }

    /// <summary>What a PC card shows, and where what it reads is stored: on this PC, and the wallpaper copy isn't live.</summary>
    private StackPanel PcChoices(bool isNew)
    {
        StackPanel stack = new();
        stack.Children.Add(Label(isNew ? "Show (pick one or more; each is a card of its own):" : "Show:"));
        stack.Children.Add(isNew ? ManyPills(pcViews, 0) : Pills(pcViews, (int)widget.Gauge));
        stack.Children.Add(Hint("Read on this PC every couple of seconds while the card shows; nothing about it leaves the PC. Behind icons, in the wallpaper, each shows what it read when the wallpaper was last drawn."));
        return stack;
    }

    /// <summary>
    /// Shows today's words, with an answer box beneath them when they're a prompt, and
    /// a button that keeps them as a Words card beside this one.
    /// </summary>
    private void AddToday(StackPanel stack)
    {
        Inspiration.Day day = Inspiration.For(widget.Sources, DateOnly.FromDateTime(DateTime.Today),
            birthday, goals);
        today = day;
        // On a day with no words, there's neither an answer box nor a keep button.
        if (day.Words is null) return;
        if (day.IsPrompt)
        {
            stack.Children.Add(Theme.Paint(new TextBlock
            {
                Text = day.Words,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 15,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(2, 4, 0, 10),
            }, TextBlock.ForegroundProperty, "SD.Ink"));
            stack.Children.Add(Label("Your answer, for today (optional):"));
            // Only an answer written today is filled in again. An answer from an earlier day
            // leaves the box empty.
            text.Text = widget.AnsweredOn == DateOnly.FromDateTime(DateTime.Today)
                ? widget.Answer ?? "" : "";
            text.MinHeight = 60;
            stack.Children.Add(textField);
        }
        Button keep = new()
        {
            Content = "Keep today's words as a Words card",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12),
            ToolTip = "Adds a Words card with them beside this one, to keep after today",
        };
        keep.Click += (_, _) =>
        {
            // The answer goes in only for a prompt. The new card is offset 40 each way, so one at
            // (100, 200) lands at (140, 240).
            kept = new Widget
            {
                Kind = WidgetKind.Words,
                Text = Inspiration.ToKeep(day, day.IsPrompt ? text.Text : null),
                X = widget.X + KeptOffset, Y = widget.Y + KeptOffset,
            };
            // It's disabled so one opening keeps the words only once.
            keep.IsEnabled = false;
            note.Text = "A Words card with today's words will be added beside this one.";
        };
        stack.Children.Add(keep);
    }

    /// <summary>
    /// None is what's left when the window closes any other way, such as Cancel or the close box.
    /// </summary>
    private enum Choice { None, Save, Remove }

    private Choice Result { get; set; }
    public List<Widget> More { get; } = [];

    /// <summary>
    /// Asks for a new card and says whether it was saved. <paramref name="more"/> holds
    /// the extra cards split off it, for the caller to add to the board.
    /// </summary>
    public static bool AskNew(Widget widget) => AskNew(widget, out _);
    public static bool AskNew(Widget widget, out List<Widget> more)
    {
        EditWindow window = new(widget, isNew: true);
        bool saved = window.Ask() == Choice.Save;
        // Anything but Save gives an empty list, never More.
        more = saved ? window.More : [];
        return saved;
    }

    public static void Open(Widget widget, Board board)
    {
        // Read before the dialog, so Reach runs only when this save newly marks the card reached.
        bool wasReached = widget.Reached;
        EditWindow window = new(widget, isNew: false, board.Birthday, board.GoalNames);
        switch (window.Ask())
        {
            case Choice.Save:
                board.Saved();
                // Cards split off this one go on the board too.
                if (window.More.Count > 0) AddCards?.Invoke(window.More);
                if (widget.Reached && !wasReached) board.Reach(widget);
                break;
            case Choice.Remove:
                board.Remove(widget);
                break;
        }
        // The kept Words card goes on the board whatever the dialog ended with, even on Cancel or
        // Remove.
        if (window.kept is not null) board.Keep(window.kept);
    }

    private Choice Ask()
    {
        ShowDialog();
        return Result;
    }

    private static TextBlock Label(string words) => Theme.Label(words);

    /// <param name="on">Which one starts checked (set once, then the clicks keep them apart).</param>
    private static FrameworkElement Pills(ToggleButton[] pills, int on)
    {
        WrapPanel row = new() { Margin = new Thickness(0, 2, 0, 6) };
        for (int i = 0; i < pills.Length; i++)
        {
            ToggleButton pill = pills[i];
            // An index outside the array, such as -1, leaves every pill unchecked.
            pill.IsChecked = i == on;
            pill.Click += (_, _) =>
            {
                foreach (ToggleButton other in pills) other.IsChecked = other == pill;
            };
            row.Children.Add(pill);
        }
        return row;
    }

    /// <summary>
    /// Pills there can be any number of at once (picking each again to leave it out):
    /// Weather's views are each their own card, and two of them are never one card.
    /// </summary>
    private static FrameworkElement ManyPills(ToggleButton[] pills, int on)
    {
        WrapPanel row = new() { Margin = new Thickness(0, 2, 0, 6) };
        for (int i = 0; i < pills.Length; i++)
        {
            pills[i].IsChecked = i == on;
            row.Children.Add(pills[i]);
        }
        return row;
    }

    /// <summary>
    /// Picking a picture shows it in the preview, and what you drag on it is the part
    /// the card shows. A portrait stays portrait, so the card can show a photo's whole
    /// height and only trim its sides.
    /// </summary>
    private FrameworkElement PicturePicker(bool canClear)
    {
        Button choose = new() { Content = "Choose picture..." };
        choose.Click += (_, _) => ChoosePicture();
        clearPicture.Visibility = canClear ? Visibility.Visible : Visibility.Collapsed;
        clearPicture.Click += (_, _) =>
        {
            chosenPicture = null;
            pictureCleared = true;
            ShowPreview(null);
        };
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 6) };
        row.Children.Add(choose);
        row.Children.Add(clearPicture);

        // Each axis missing from the card defaults to the center, 0.5.
        focus = new Point(widget.FocusX ?? 0.5, widget.FocusY ?? 0.5);
        // The picture, with the framing canvas on top of it.
        previewHolder.Children.Add(preview);
        // The framing canvas is added after the image, so it is drawn on top and receives the
        // mouse.
        previewHolder.Children.Add(framing);
        framing.MouseLeftButtonDown += (_, e) =>
        {
            // Capturing the mouse keeps a drag going past the canvas edge. MouseMove only moves
            // the crop while the mouse is captured.
            framing.CaptureMouse();
            MoveFocus(e.GetPosition(framing));
        };
        framing.MouseMove += (_, e) =>
        {
            if (framing.IsMouseCaptured) MoveFocus(e.GetPosition(framing));
        };
        framing.MouseLeftButtonUp += (_, _) => framing.ReleaseMouseCapture();
        Theme.Paint(framingHint, TextBlock.ForegroundProperty, "SD.SoftInk");
        // A card with no photo, or one that doesn't load, starts with the preview hidden.
        ShowPreview(Photos.Load(widget.Photo));

        // The preview, its hint and the buttons under it.
        StackPanel part = new();
        part.Margin = new Thickness(0, 0, 0, 10);
        part.Children.Add(previewHolder);
        part.Children.Add(framingHint);
        part.Children.Add(row);
        return part;
    }

    private void ChoosePicture()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Choose a picture",
            Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        // Any result but true means the dialog was cancelled, and nothing changes.
        if (dialog.ShowDialog(this) != true) return;
        // Preview gives null for a file it can't read. Then only the message changes, and the
        // earlier choice stands.
        BitmapSource? shown = Photos.Preview(dialog.FileName);
        if (shown is null) { problem.Text = "That file isn't a picture SomedayDesk can open. Try a JPEG or PNG."; return; }
        problem.Text = "";
        chosenPicture = dialog.FileName;
        pictureCleared = false;
        // A newly chosen picture always starts centered, whatever focus the old one had.
        focus = new Point(0.5, 0.5);
        ShowPreview(shown);
    }

    /// <summary>
    /// Shows the picture scaled to fit the preview box, with the framing over it.
    /// Nothing to show hides the preview and its hint.
    /// </summary>
    private void ShowPreview(BitmapSource? image)
    {
        preview.Source = image;
        previewHolder.Visibility = framingHint.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
        // "No picture" is disabled when nothing is shown to clear.
        clearPicture.IsEnabled = image is not null;
        if (image is null) return;
        // The picture fits the 380 by 170 box either way. For example, 4000 by 3000 gives
        // min(0.0567, 0.095) = 0.0567, shown at about 227 by 170.
        double scale = Math.Min(PreviewHeight / image.PixelHeight, PreviewWidth / image.PixelWidth);
        // The canvas is exactly the shown picture's size, so a position divided by its size is a
        // fraction of the picture.
        previewHolder.Width = framing.Width = image.PixelWidth * scale;
        previewHolder.Height = framing.Height = image.PixelHeight * scale;
        DrawFraming();
    }

    /// <summary>
    /// Moves the card's crop to center on where the picture was clicked or dragged, kept
    /// within the picture, and saves that crop's center as the focus point.
    /// </summary>
    private void MoveFocus(Point at)
    {
        // A zero size would make the fractions below divide by zero.
        if (framing.Width <= 0 || framing.Height <= 0) return;
        // The click is passed in as fractions of the preview, and Crop's rectangle comes back in
        // the same fractions.
        Rect crop = Photos.Crop(framing.Width, framing.Height,
            Comb.Width / Comb.Height, at.X / framing.Width, at.Y / framing.Height);
        // The focus is the crop's center, not the click point, so near an edge it stops where the
        // crop meets the picture's side. For example, a crop at X 0.2 with width 0.5 gives a focus
        // X of 0.45.
        focus = new Point(crop.X + crop.Width / 2, crop.Y + crop.Height / 2);
        DrawFraming();
    }

    /// <summary>The picture darkened by default, with the comb shape cut out of it where the card shows, and the comb drawn around that.</summary>
    private void DrawFraming()
    {
        framing.Children.Clear();
        double w = framing.Width, h = framing.Height;
        Rect crop = Photos.Crop(w, h, Comb.Width / Comb.Height, focus.X, focus.Y);
        // The transform below goes on a copy, leaving what Comb.Card returns untouched.
        Geometry teeth = Comb.Card(0).Clone();
        TransformGroup place = new();
        // This scales the comb from its own size to the crop's size in preview pixels, then moves
        // it to the crop's corner.
        place.Children.Add(new ScaleTransform(crop.Width * w / Comb.Width, crop.Height * h / Comb.Height));
        place.Children.Add(new TranslateTransform(crop.X * w, crop.Y * h));
        teeth.Transform = place;
        // Exclude takes the comb out of the full rectangle, leaving only the part outside it to
        // darken.
        CombinedGeometry dim = new(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, w, h)), teeth);
        // Alpha 144 of 255 is about 56% black. Neither path takes hits, so drags reach the canvas.
        framing.Children.Add(new Path { Data = dim, Fill = new SolidColorBrush(Color.FromArgb(144, 0, 0, 0)), IsHitTestVisible = false });
        framing.Children.Add(new Path { Data = teeth, Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false });
    }

    private FrameworkElement Buttons(bool canRemove)
    {
        Button save = new() { Content = "Save", IsDefault = true, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), Style = Theme.Primary };
        save.Click += (_, _) =>
        {
            // A failed save leaves the window open, with its message in problem.
            if (!TrySave()) return;
            if (ListedOnToday(widget.Kind))
                widget.TodayOnly = onBoard.IsChecked != true;
            Result = Choice.Save;
            Close();
        };
        Button cancel = new() { Content = "Cancel", IsCancel = true, Margin = new Thickness(8, 0, 0, 0), Style = Theme.Quiet };

        Button remove = new() { Content = "Remove", Style = Theme.Quiet, Visibility = canRemove ? Visibility.Visible : Visibility.Collapsed };
        Theme.Paint(remove, Control.ForegroundProperty, "SD.Problem");
        remove.Click += (_, _) => { Result = Choice.Remove; Close(); };

        // Without LastChildFill off, the buttons on the right would stretch to fill the row.
        DockPanel row = new() { LastChildFill = false, Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(remove, Dock.Left);
        row.Children.Add(remove);
        StackPanel actions = new() { Orientation = Orientation.Horizontal };
        actions.Children.Add(save);
        actions.Children.Add(cancel);
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        return row;
    }

    /// <summary>
    /// Puts a labelled number box, filled with <paramref name="value"/>, in the given
    /// column of the row.
    /// </summary>
    private void AddNumber(Grid row, int column, string label, TextBox box, string value)
    {
        box.Text = value;
        StackPanel stack = new();
        stack.Children.Add(Label(label));
        stack.Children.Add(Theme.Field(box));
        Grid.SetColumn(stack, column);
        row.Children.Add(stack);
    }

    private static TextBlock Hint(string words)
    {
        TextBlock hint = Theme.Hint(words);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new Thickness(2, 0, 0, 14);
        return hint;
    }

    /// <summary>
    /// Reads the window into the card, one branch a kind. On a problem it says what in the
    /// window and returns false, and the dialog stays open to be fixed.
    /// </summary>
    private bool TrySave()
    {
        string words = text.Text.Trim();
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        // As for Steps and Progress, the reached day is set only when the card newly becomes
        // reached.
        void SaveReached()
        {
            bool done = reached.IsChecked == true;
            if (done && !widget.Reached) widget.ReachedOn = today;
            widget.Reached = done;
        }
        // With no pill on (a span missing from SpanOrder), the card keeps its own span.
        void SaveSpan()
        {
            int on = Array.FindIndex(spans, pill => pill.IsChecked == true);
            if (on >= 0) widget.Span = SpanOrder[on];
        }
        switch (widget.Kind)
        {
            case WidgetKind.Goal:
                if (words.Length == 0) { problem.Text = "Write the goal first."; return false; }
                widget.Text = words;
                SaveReached();
                return true;
            case WidgetKind.Words:
                if (words.Length == 0) { problem.Text = "Write the words first."; return false; }
                widget.Text = words;
                return true;
            case WidgetKind.Photo:
                if (chosenPicture is null && string.IsNullOrEmpty(widget.Photo)) { problem.Text = "Choose a picture first."; return false; }
                if (!SavePicture()) return false;
                widget.Text = words;
                return true;
            case WidgetKind.Countdown when asReminder:
                // The kind changes only once the reminder is saved, so a failed save stays a countdown.
                if (!TrySaveReminders("")) return false;
                widget.Kind = WidgetKind.Reminders;
                return true;
            case WidgetKind.Countdown when asTime:
                widget.Kind = WidgetKind.Calendar;
                SaveSpan();
                return true;
            case WidgetKind.Countdown:
                if (!SavePicture()) return false;
                widget.Text = words;
                widget.Date = date.SelectedDate is { } day ? DateOnly.FromDateTime(day) : null;
                SaveReached();
                return true;
            case WidgetKind.Habits:
            case WidgetKind.Steps:
            case WidgetKind.Progress:
                return TrySaveTracking(words);
            case WidgetKind.Reminders:
                return TrySaveReminders(words);
            case WidgetKind.Calendar:
                SaveSpan();
                return true;
            case WidgetKind.Weather:
            {
                // A new card can have several views on: the first is this card, and each other
                // one a card of its own. An existing card has only its own on.
                List<WeatherView> views = [.. Enum.GetValues<WeatherView>().Where(view => WeatherPicked((int)view))];
                if (views.Count == 0) { problem.Text = "Pick at least one thing to show."; return false; }
                widget.View = views[0];
                // Cleared on every call, so repeated Save attempts don't pile up duplicate cards.
                More.Clear();
                More.AddRange(views.Skip(1).Select(view => new Widget { Kind = WidgetKind.Weather, View = view }));
                return true;
            }
            case WidgetKind.Pc:
            {
                List<PcView> gauges = [.. Enum.GetValues<PcView>().Where(gauge => PcPicked((int)gauge))];
                if (gauges.Count == 0) { problem.Text = "Pick at least one thing to show."; return false; }
                widget.Gauge = gauges[0];
                More.Clear();
                More.AddRange(gauges.Skip(1).Select(gauge => new Widget { Kind = WidgetKind.Pc, Gauge = gauge }));
                return true;
            }
            case WidgetKind.Inspiration:
                return TrySaveInspiration(words);
        }
        return true;
    }

    /// <summary>
    /// Takes the window's picture into the card: a newly chosen one is copied in and the card's
    /// old copy deleted, "No picture" deletes it, and otherwise the card keeps its own. The focus
    /// goes with the picture. False, with the problem said, when the new one can't be copied.
    /// </summary>
    private bool SavePicture()
    {
        if (chosenPicture is not null)
        {
            if (Photos.Keep(chosenPicture) is not { } stored)
            {
                problem.Text = "That picture couldn't be copied. Try another.";
                return false;
            }
            Photos.Delete(widget.Photo);
            widget.Photo = stored;
        }
        else if (pictureCleared)
        {
            Photos.Delete(widget.Photo);
            widget.Photo = null;
        }
        widget.FocusX = widget.Photo is null ? null : focus.X;
        widget.FocusY = widget.Photo is null ? null : focus.Y;
        return true;
    }

    private bool TrySaveTracking(string words)
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        if (widget.Kind == WidgetKind.Habits)
        {
            // Habits are capped at 8 lines here, and steps at 12 below.
            List<string> names = Tracking.Lines(list.Text, 8);
            if (names.Count == 0) { problem.Text = "Write at least one habit."; return false; }
            // An empty name falls back to the default name.
            widget.Text = words.Length > 0 ? words : "Daily habits";
            // A habit that kept its name keeps its days; a new one starts clean. The
            // streak is derived from its days, so it needs no saving of its own.
            widget.Habits = [.. names.Select(name =>
            {
                // Names match without regard to case, so renaming "Walk" to "walk" keeps its days.
                // If two lines share a name, both take the first match's days.
                Habit? kept = widget.Habits.FirstOrDefault(habit =>
                    string.Equals(habit.Name, name, StringComparison.OrdinalIgnoreCase));
                return kept is null ? new Habit { Name = name } : new Habit { Name = name, Done = kept.Done };
            })];
            return true;
        }
        // Habits need no goal text, but Steps and Progress cards do.
        if (words.Length == 0) { problem.Text = "Write the goal first."; return false; }
        if (widget.Kind == WidgetKind.Steps)
        {
            List<string> steps = Tracking.Lines(list.Text, 12);
            if (steps.Count == 0) { problem.Text = "Write at least one step."; return false; }
            widget.Text = words;
            widget.Steps = [.. steps.Select(text =>
            {
                Step? kept = widget.Steps.FirstOrDefault(step =>
                    string.Equals(step.Text, text, StringComparison.OrdinalIgnoreCase));
                return kept is null ? new Step { Text = text } : new Step { Text = text, DoneOn = kept.DoneOn };
            })];
            bool allDone = widget.Steps.All(step => step.Done);
            // The reached day is set only when the card newly becomes reached. It's left alone
            // otherwise.
            if (allDone && !widget.Reached) widget.ReachedOn = today;
            widget.Reached = allDone;
            return true;
        }
        double? goal = Tracking.Parse(target.Text);
        // A blank amount counts as 0.
        double? soFar = amount.Text.Trim().Length == 0 ? 0 : Tracking.Parse(amount.Text);
        // This rejects a goal that didn't parse, as well as zero or a negative number.
        if (goal is not > 0) { problem.Text = "Give the goal as a number above zero, like 5000."; return false; }
        // This rejects an amount that didn't parse, as well as a negative one.
        if (soFar is not >= 0) { problem.Text = "Give how far you've come as a number, like 1850."; return false; }
        widget.Text = words;
        widget.Target = goal.Value;
        widget.Amount = soFar.Value;
        // A blank unit is stored as null.
        widget.Unit = unit.Text.Trim().Length > 0 ? unit.Text.Trim() : null;
        bool there = Tracking.IsThere(widget);
        if (there && !widget.Reached) widget.ReachedOn = today;
        widget.Reached = there;
        return true;
    }

    /// <summary>Adds a reminder row (both the window's own and those already set), returning the one to be typed first.</summary>
    /// <param name="reminder">What the row starts filled in with, or null when it's new.</param>
    private TextBox AddReminderRow(Reminder? reminder, bool canRemove = true)
    {
        ReminderRow row = new() { Was = reminder };
        row.Text.Text = reminder?.Text ?? "";
        row.Day.SelectedDate = reminder?.Date?.ToDateTime(TimeOnly.MinValue);
        row.Time.Text = reminder?.Time is { } time ? Reminders.Clock(time) : "";
        row.Repeat = reminder?.Repeat ?? Repeat.Never;
        // Fifteen minutes matches the row's own default for a new reminder.
        row.Before = reminder?.Before ?? 15;
        // The calendar box has no text of its own for a screen reader to read, so it
        // says what it is.
        AutomationProperties.SetName(row.Day, "The day");
        StackPanel holder = new() { Margin = new Thickness(0, 0, 0, 14) };
        DockPanel whatLine = new();
        Button reminderRemove = Theme.GlyphButton("\uE711", "Take this reminder off");
        reminderRemove.Margin = new Thickness(6, 0, 0, 0);
        reminderRemove.Click += (_, _) =>
        {
            // Both lists drop the row together, so nothing removed is saved.
            reminderRows.Children.Remove(holder);
            reminderList.Remove(row);
        };
        DockPanel.SetDock(reminderRemove, Dock.Right);
        // The single row on a new reminder has no remove button, so there's always one row to fill
        // in.
        if (canRemove) whatLine.Children.Add(reminderRemove);
        whatLine.Children.Add(Theme.HintedField(row.Text, "What to remember"));
        holder.Children.Add(whatLine);
        // The day, the time, the repeat and the lead time on a line beneath it.
        WrapPanel dayLine = new() { Margin = new Thickness(0, 6, 0, 0) };
        Border day = Theme.HintedDate(row.Day, "Day", row.Text.FontSize);
        day.Width = 150;
        day.Margin = new Thickness(0, 0, 6, 6);
        dayLine.Children.Add(day);
        Border clockLine = Theme.HintedField(row.Time, "Time");
        clockLine.Width = 100;
        clockLine.Margin = new Thickness(0, 0, 6, 6);
        dayLine.Children.Add(clockLine);
        // An unknown repeat shows the first choice, but row.Repeat keeps the unknown value until
        // another choice is picked.
        Button repeatButton = Theme.Chooser(Reminders.Repeats.Select(r => r.Label).ToArray(),
            Math.Max(0, Array.FindIndex(Reminders.Repeats, r => r.Choice == row.Repeat)),
            i => row.Repeat = Reminders.Repeats[i].Choice, "How it repeats",
            fontSize: 12.5);
        repeatButton.Margin = new Thickness(0, 0, 6, 6);
        dayLine.Children.Add(repeatButton);
        // Shown only with a time (set from its box below, and when the row is
        // filled in from before): a thing to do has nothing to be reminded of.
        Button lead = Theme.Chooser(Reminders.Befores.Select(b => b.Label).ToArray(),
            Math.Max(0, Array.FindIndex(Reminders.Befores, b => b.Minutes == row.Before)),
            i => row.Before = Reminders.Befores[i].Minutes, "How long before an appointment it reminds you",
            fontSize: 12.5);
        lead.Margin = new Thickness(0, 0, 6, 6);
        dayLine.Children.Add(lead);
        void Lead() => lead.Visibility = string.IsNullOrWhiteSpace(row.Time.Text)
            ? Visibility.Collapsed : Visibility.Visible;
        // The lead time shows or hides as the time is typed or cleared.
        row.Time.TextChanged += (_, _) => Lead();
        Lead();
        holder.Children.Add(dayLine);
        reminderRows.Children.Add(holder);
        reminderList.Add(row);
        return row.Text;
    }

    /// <summary>Reads the window's reminder rows: a row with nothing in it is left out,
    /// one with a day or time but no words is asked about, and a row that is new or whose
    /// day, time, repeat or lead time changed is placed again from today with its
    /// reminded-times cleared.</summary>
    private bool TrySaveReminders(string words)
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        List<Reminder> saved = [];
        foreach (ReminderRow row in reminderList)
        {
            string note = row.Text.Text.Trim();
            string timeText = row.Time.Text.Trim();
            DateOnly? date = row.Day.SelectedDate is { } picked
                ? DateOnly.FromDateTime(picked) : null;
            // A row with nothing in it is skipped. One with a day or time but no words stops the
            // save and gets the focus.
            if (note.Length == 0)
            {
                if (timeText.Length == 0 && date is null) continue;
                problem.Text = "Write what each reminder is for.";
                row.Text.Focus();
                return false;
            }
            TimeOnly? time = null;
            if (timeText.Length > 0)
            {
                // A time that doesn't parse stops the save, with the focus on that row's time box.
                if (Reminders.ParseTime(timeText) is not { } parsed)
                {
                    problem.Text = $"Write the time for “{note}” like 3:00 PM.";
                    row.Time.Focus();
                    return false;
                }
                time = parsed;
            }
            // An existing reminder is edited in place, so the fields this row doesn't show carry
            // over.
            Reminder reminder = row.Was ?? new Reminder();
            // The wording alone doesn't count as a change, so renaming a reminder keeps its
            // reminded times, snooze and done day.
            bool changed = row.Was is null || reminder.Date != date || reminder.Time != time
                || reminder.Repeat != row.Repeat || reminder.Before != row.Before;
            reminder.Text = note;
            reminder.Date = date;
            reminder.Time = time;
            reminder.Repeat = row.Repeat;
            reminder.Before = row.Before;
            // A new or changed reminder is placed again from today and starts over;
            // one with a time is an appointment again, not a thing already done.
            if (changed)
            {
                Reminders.Settle(reminder, today);
                reminder.RemindedFor = null;
                reminder.Snoozed = null;
                // A thing to do keeps its done day. Only a reminder with a time becomes an open
                // appointment again.
                if (time is not null) reminder.DoneOn = null;
            }
            saved.Add(reminder);
        }
        if (saved.Count > Reminders.Most)
        {
            problem.Text = $"A card holds up to {Reminders.Most} reminders. Take some off, or add another Reminders card.";
            return false;
        }
        // An empty name falls back to the default name.
        widget.Text = words.Length > 0 ? words : "Coming up";
        widget.Reminders = saved;
        return true;
    }

    /// <summary>
    /// Reads the picked sources: the card keeps one (the one it already showed, when it's
    /// still picked), and each other one becomes a card of its own in More. Today's answer
    /// is kept only on a prompt card, and only when today's words are a prompt.
    /// </summary>
    private bool TrySaveInspiration(string answer)
    {
        InspirationSources asked = (verses.IsChecked == true ? InspirationSources.Verses : 0)
            | (prompts.IsChecked == true ? InspirationSources.Prompts : 0)
            | (gems.IsChecked == true ? InspirationSources.Gems : 0)
            | (zodiac.IsChecked == true ? InspirationSources.Zodiac : 0)
            | (signStrengths.IsChecked == true ? InspirationSources.SignStrengths : 0)
            | (numerology.IsChecked == true ? InspirationSources.Numerology : 0)
            | (numberStrengths.IsChecked == true ? InspirationSources.NumberStrengths : 0);
        foreach (WisdomTradition tradition in Enum.GetValues<WisdomTradition>())
            if (wisdom[(int)tradition].IsChecked == true) asked |= Inspiration.Flag(tradition);
        if (asked == 0) { problem.Text = "Pick at least one thing to show."; return false; }
        List<InspirationSources> cards = Inspiration.Split(asked);
        // The first takes the card (keeping the one already there, when it's wanted).
        InspirationSources mine = cards.FirstOrDefault(part => (part & widget.Sources) != 0);
        // None of the picked parts overlaps the old sources, so the first part takes the card.
        if (mine == 0) mine = cards[0];
        // The answer belongs only to a card whose part is exactly Prompts. Any other card loses
        // it.
        if (mine != InspirationSources.Prompts) { widget.Answer = null; widget.AnsweredOn = null; }
        else if (today is { IsPrompt: true })
        {
            widget.Answer = answer.Length > 0 ? answer : null;
            // An empty answer also clears its day, so no day is kept without an answer.
            widget.AnsweredOn = answer.Length > 0 ? DateOnly.FromDateTime(DateTime.Today) : null;
        }
        widget.Sources = mine;
        // More is cleared on every call, so repeated Save attempts don't pile up duplicate cards.
        More.Clear();
        More.AddRange(cards.Where(part => part != mine)
            .Select(part => new Widget { Kind = WidgetKind.Inspiration, Sources = part }));
        return true;
    }

    private bool WeatherPicked(int i) => weatherViews[i].IsChecked == true;

    private bool PcPicked(int i) => pcViews[i].IsChecked == true;

    private static readonly CalendarSpan[] SpanOrder =
        [CalendarSpan.Digital, CalendarSpan.Analog, CalendarSpan.Year, CalendarSpan.Month, CalendarSpan.Moon];

    /// <summary>
    /// Long names wrap, indented under the heading above them.
    /// </summary>
    private static CheckBox WisdomBox(string words) => new()
    {
        Content = new TextBlock { Text = words, TextWrapping = TextWrapping.Wrap },
        Margin = new Thickness(18, 0, 0, 4),
    };
}
