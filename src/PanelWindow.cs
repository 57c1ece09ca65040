/*
 * Runs the app's borderless, transparent control panel: a HoneycombPanel of tabs inside a shadow
 * margin, an update chip, a map for picking screens, the onboarding tour and reminder alerts, all
 * tied to a Board that draws the desktop cards. The constructor reads command-line options, builds
 * the tabs, starts timers for the greeting, weather and reminders, and hooks window events.
 * Started runs once the native handle exists: it places the window, tries the intro, and creates
 * the ad and reminder windows that follow the panel. Board calls back through delegates for the
 * panel's screen position, snapshots for the wallpaper and palette picks. Closing only hides to
 * the tray unless Quit has set the quitting flag, which several other actions also check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using SomedayDesk.Ads;
using SomedayDesk.Licensing;

namespace SomedayDesk;

/// <summary>The app's panel: the tabs, the update chip, the tour and the reminders' alerts.</summary>
internal sealed class PanelWindow : Window
{
    /// <summary>
    /// Transparent margin in device-independent units on every side of the honeycomb. The window
    /// size adds it twice, and pixel math multiplies it by the monitor scale: at 150% scale, 10
    /// becomes 15 pixels.
    /// </summary>
    private const double ShadowRoom = 10d;
    /// <summary>
    /// Place keeps a saved position only if the point 40 pixels right of and 20 pixels below its
    /// top-left corner lies in some monitor's work area.
    /// </summary>
    private const int GrabMargin = 40;
    /// <summary>
    /// Passed to AdWall as the intro video's volume.
    /// </summary>
    private const double IntroVolume = 0.5;
    /// <summary>
    /// Width of the screen map; its height is 5/12 of this, so 130 gives about 54.2.
    /// </summary>
    private const double ScreenMapWidth = 130d;

    /// <summary>
    /// WatchDisplays reacts to a display change, and to a setting change only when wParam is the
    /// work-area setting.
    /// </summary>
    private const int WmDisplayChange = 0x7E;
    private const int WmSettingChange = 0x1A;
    private const int SpiSetWorkArea = 0x2F;

    /// <summary>
    /// SetWindowPos flags; they are single bits, so they combine with a bitwise OR.
    /// </summary>
    private const uint NoSize = 0x1;
    private const uint NoMove = 0x2;
    private const uint NoZOrder = 0x4;
    private const uint NoActivate = 0x10;

    private readonly Settings settings;
    private readonly Board board;
    /// <summary>
    /// Kept so ShelfLabel can put the shelf count into this tab's label.
    /// </summary>
    private readonly RadioButton reachedTab;
    private readonly TrayIcon tray = new TrayIcon();
    /// <summary>
    /// Set once by Quit. It lets Closing through, and makes StartTour, ShowPanel, ReminderTick,
    /// PanelPicture and ShowAlert do nothing.
    /// </summary>
    private bool quitting;
    private readonly UpdateCheck updates;
    /// <summary>
    /// Tabs keyed by their exact label. HoneycombPanel receives the same dictionary, and "Today" is
    /// looked up in it to test which tab is checked.
    /// </summary>
    private readonly Dictionary<string, RadioButton> named = new Dictionary<string, RadioButton>();
    private readonly HoneycombPanel honeycomb;
    /// <summary>
    /// Both values come from Arg, so each is null when its option is absent.
    /// </summary>
    private readonly AdFree adFree = new AdFree(Arg("--licence-folder"), Arg("--licence-service"));
    /// <summary>
    /// Null until Started creates it, so every use before then goes through ?. .
    /// </summary>
    private AdComb ad;

    /// <summary>
    /// Its content is the dot and text row built in the constructor; ShowUpdate sets its colors,
    /// text and tooltip.
    /// </summary>
    private readonly Button chip = new Button
    {
        VerticalAlignment = VerticalAlignment.Center,
        Cursor = Cursors.Hand,
        Template = PillLook,
        FontFamily = Theme.Sans,
        FontSize = 12d,
    };

    private readonly Ellipse chipDot = new Ellipse
    {
        Width = 7d,
        Height = 7d,
        Margin = new Thickness(0d, 0d, 6d, 0d),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly TextBlock chipText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock greeting = new TextBlock();

    /// <summary>
    /// The three tour fields are set together by StartTour and cleared together by EndTour; a
    /// non-null coach means a tour is running, and Busy then reports true.
    /// </summary>
    private Coach coach;
    private CoachMarks coachMarks;
    private DispatcherTimer coachClock;

    /// <summary>
    /// Set only once PlayIntro gets past its checks, so the intro is tried until the panel first
    /// has a position and is not minimized.
    /// </summary>
    private bool introDone;
    /// <summary>
    /// When true, AfterIntro starts the tour once and then clears it.
    /// </summary>
    private bool tourAfterIntro;
    /// <summary>
    /// Non-null only while the intro video is up; StartDrag refuses to move the panel during that
    /// time.
    /// </summary>
    private AdWall intro;

    /// <summary>
    /// Created in Started; until then ShowAlert does nothing.
    /// </summary>
    private ReminderComb reminderComb;
    /// <summary>
    /// Ordered queue of fired reminders. Only the first is presented, and one that fires again is
    /// moved to the back.
    /// </summary>
    private readonly List<Reminder> waiting = new List<Reminder>();
    /// <summary>
    /// When each waiting reminder last fired. A snoozed one can fire after its time's grace is
    /// over, so its alert stays for the grace from that moment.
    /// </summary>
    private readonly Dictionary<Reminder, DateTime> firedAt = new Dictionary<Reminder, DateTime>();
    /// <summary>
    /// Last texts ReminderTick built. They start null, so the first tick only records them and
    /// neither rebuilds the board nor refreshes the panel.
    /// </summary>
    private string comingUpShown;
    private string todayShown;
    /// <summary>
    /// The (place, outlook wanted, season wanted) triple last handed to Outlooks.RefreshAsync,
    /// compared by RefreshOutlooks to skip repeats.
    /// </summary>
    private ((double, double)?, bool, bool) outlooksWanted;

    /// <summary>
    /// Every "First" span is a timer's initial delay; its first tick switches the interval to the
    /// matching "Every" span.
    /// </summary>
    private static readonly TimeSpan GreetingEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CoachTick = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// Dot colors: green-ish when up to date, muted for other states, accent when an update is
    /// available.
    /// </summary>
    private static readonly Brush ChipLatest = new SolidColorBrush(Color.FromRgb(111, 191, 140));
    private static readonly Brush ChipDim = new SolidColorBrush(Color.FromRgb(205, 191, 168));
    private static readonly Brush ChipAccentDot = new SolidColorBrush(Color.FromRgb(194, 106, 69));
    /// <summary>
    /// Static, so both templates exist before the chip's initializer reads PillLook.
    /// </summary>
    private static readonly ControlTemplate PillLook = MakePillLook();
    private static readonly ControlTemplate ScreenLook = MakeScreenLook();
    private static readonly TimeSpan WeatherFirst = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WeatherEvery = TimeSpan.FromHours(1);
    private static readonly TimeSpan ReminderFirst = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ReminderEvery = TimeSpan.FromSeconds(15);

    /// <summary>The cards the Board tab offers: glyph, label, tooltip and kind.</summary>
    internal static readonly (string, string, string, WidgetKind)[] Addable =
    {
        ("\uE7C1", "Goal", "Add a goal card to the board", WidgetKind.Goal),
        ("\uE8D2", "Words", "Add a quote, an affirmation or a word for the year", WidgetKind.Words),
        ("\uE91B", "Photo", "Add a picture from your PC", WidgetKind.Photo),
        ("\uE917", "Date", "Count the days to a trip, a race, a move; or a reminder of an appointment or a thing to do; or the time: a clock, the year's days or the month's sunsets left, lit by your habits and goals, or the moon's cycle", WidgetKind.Countdown),
        ("\uECAD", "Habits", "Habits to keep each day, with this week's days and your streaks", WidgetKind.Habits),
        ("\uE9D5", "Steps and progress", "A goal broken into steps to check off, or counted toward a number: money saved, miles run, books read", WidgetKind.Steps),
        ("\uE753", "Weather", "The weather where you are: the next hours, this week, the odds for the weeks and months ahead, and frost dates for planting", WidgetKind.Weather),
        ("\uE7F4", "PC", "Your PC: how busy the processor is, memory in use, the network's speeds, the drives' free space and the battery", WidgetKind.Pc),
        ("\uE706", "Inspiration", "Daily inspiration: a verse, a prompt, a quote or a gem, new each morning", WidgetKind.Inspiration),
    };

    /// <summary>
    /// Finds the option by exact, case-sensitive match and returns the argument after it. For "app
    /// --licence-folder x" it returns "x"; it returns null if the option is missing or is the last
    /// argument.
    /// </summary>
    private static string Arg(string name)
    {
        string[] args = Environment.GetCommandLineArgs();
        int at = Array.IndexOf(args, name);
        if (at < 0 || at + 1 >= args.Length) return null;
        return args[at + 1];
    }

    public PanelWindow(Settings settings)
    {
        // The same Settings object is shared with Board and HoneycombPanel, so changes made here
        // are seen there before any save.
        this.settings = settings;
        settings.BoardHidden = false;
        // Three stored picture names are mapped to others before anything reads PanelPicture.
        if (settings.PanelPicture == "Horses") settings.PanelPicture = "Lake";
        if (settings.PanelPicture == "Cat") settings.PanelPicture = "Night";
        if (settings.PanelPicture == "Fence") settings.PanelPicture = "Spring";

        board = new Board(settings);
        // After each rebuild BringToFront re-asserts the panel's topmost state.
        board.Rebuilt += BringToFront;
        // honeycomb is assigned further down, so ?. covers the event arriving before then.
        board.ScreensChanged += () => honeycomb?.Refresh();
        updates = new UpdateCheck(settings.CheckForUpdates, ArgumentAfter("--update-service"));
        // The static service addresses change only when the option is given; otherwise Weather and
        // Outlooks keep their own.
        if (ArgumentAfter("--weather-service") is string weatherService) Weather.Service = weatherService;
        if (ArgumentAfter("--outlook-service") is string outlookService) Outlooks.Service = outlookService;

        Title = "SomedayDesk";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        // Keyed by type, so these become the implicit styles for every scrollbar and date box
        // inside the window.
        Resources.Add(typeof(ScrollBar), Theme.ScrollBar);
        Resources.Add(typeof(DatePickerTextBox), Theme.DateText);

        var holder = new StackPanel();
        RadioButton Tab(string name, string tip)
        {
            // All tabs share one group, so checking one unchecks the others; named lets callers
            // find a tab by its label.
            var tab = new RadioButton { Content = name, GroupName = "PanelTabs", ToolTip = tip };
            holder.Children.Add(tab);
            named[name] = tab;
            return tab;
        }

        Tab("Style", "The looks, the picture and the backdrop; your birthday, and how the board shows");
        RadioButton today = Tab("Today", "Today at a glance, and checking off your habits and steps");
        Tab("Board", "Add to your board");
        reachedTab = Tab("Reached", "The goals you've reached and the countdowns you've marked done");
        Tab("About", "The version, updates, support and Quit");
        // Today is the default; --tab replaces it only if its value matches a label exactly, case
        // included, though the option name itself matches in any case.
        today.IsChecked = true;
        string wanted = ArgumentAfter("--tab");
        if (wanted != null && named.TryGetValue(wanted, out RadioButton asked))
            asked.IsChecked = true;

        board.ShelfChanged += ShelfLabel;
        // Labels the tab once now; afterwards ShelfChanged keeps it current.
        ShelfLabel();

        // HoneycombPanel gets the shared tabs, chip and greeting plus callbacks into this window
        // for minimizing, hiding, picking palettes, adding cards and app actions.
        honeycomb = new HoneycombPanel(
            board, settings, named, chip, greeting,
            () => WindowState = WindowState.Minimized,
            HideToTray,
            PickGem,
            new HoneycombPanel.BoardControls(Add, PickerIfManyScreens, Put),
            new HoneycombPanel.AppControls(UsePicture, updates.IsOffered, updates.SetEnabledAsync, SendLogs, OpenLogFolder, Quit, StartTour));
        honeycomb.Margin = new Thickness(ShadowRoom);
        honeycomb.Refresh();
        Content = honeycomb;
        // Window size is the panel size plus the shadow margin on both sides.
        Width = HoneycombPanel.PanelWidth + 2 * ShadowRoom;
        Height = HoneycombPanel.PanelHeight + 2 * ShadowRoom;

        // Theme.Changed is static and would keep this window reachable, so the handler is removed
        // on Closed.
        Action themeRefresh = () => honeycomb.Refresh();
        Theme.Changed += themeRefresh;
        Closed += (_, _) => Theme.Changed -= themeRefresh;

        // Shown now, then checked every five minutes; ShowGreeting only changes anything when the
        // text differs.
        ShowGreeting();
        var clock = new DispatcherTimer { Interval = GreetingEvery };
        clock.Tick += (_, _) => ShowGreeting();
        clock.Start();
        Closed += (_, _) => clock.Stop();

        var weatherClock = new DispatcherTimer { Interval = WeatherFirst };
        // First tick after 5 seconds, then hourly. RefreshAsync is not awaited; results arrive
        // through Weather.Changed.
        weatherClock.Tick += (_, _) =>
        {
            weatherClock.Interval = WeatherEvery;
            Weather.RefreshAsync(settings.WeatherZip);
            RefreshOutlooks(false);
        };
        weatherClock.Start();

        var reminderClock = new DispatcherTimer { Interval = ReminderFirst };
        // First check 3 seconds after start, then every 15 seconds.
        reminderClock.Tick += (_, _) =>
        {
            reminderClock.Interval = ReminderEvery;
            ReminderTick();
        };
        reminderClock.Start();
        Closed += (_, _) => reminderClock.Stop();

        // BeginInvoke queues ShowWeather on this window's dispatcher, so it runs on the UI thread
        // whichever thread raises the events.
        Action weatherChanged = () => Dispatcher.BeginInvoke(new Action(ShowWeather));
        Weather.Changed += weatherChanged;
        Outlooks.Changed += weatherChanged;
        // EditWindow reads the ZIP code lazily and hands extra cards back through AddBeside.
        EditWindow.ZipCode = () => settings.WeatherZip;
        EditWindow.AddCards = AddBeside;
        // Saved weather for the ZIP is loaded first, and the outlook request is made from the
        // current cards.
        Weather.LoadSaved(settings.WeatherZip);
        RefreshOutlooks(false);
        Closed += (_, _) =>
        {
            weatherClock.Stop();
            Weather.Changed -= weatherChanged;
            Outlooks.Changed -= weatherChanged;
        };

        MouseLeftButtonDown += StartDrag;
        // Tells the board whether the panel is showing and whether it is minimized, updates the
        // ad, and brings up or clears the reminder alert. The first time the panel becomes
        // visible, the intro is tried at idle priority after layout.
        IsVisibleChanged += (_, _) =>
        {
            board.SetPanelState(IsVisible && WindowState != WindowState.Minimized, WindowState == WindowState.Minimized);
            ad?.Update(IsVisible);
            RemindersShown();
            if (IsVisible && !introDone)
                Dispatcher.BeginInvoke(new Action(PlayIntro), DispatcherPriority.ApplicationIdle);
        };
        // Minimizing or restoring needs the same updates as a visibility change, except for the
        // intro.
        StateChanged += (_, _) =>
        {
            board.SetPanelState(IsVisible && WindowState != WindowState.Minimized, WindowState == WindowState.Minimized);
            ad?.Update(WindowState != WindowState.Minimized);
            RemindersShown();
        };

        // The board gets the panel's handle only when it is not in OnTop mode and the panel is
        // visible with a handle; otherwise it gets zero.
        board.PanelLayer = () =>
            board.Display == DisplayMode.OnTop || !IsVisible || Handle == IntPtr.Zero ? IntPtr.Zero : Handle;
        board.PanelPicture = PanelPicture;
        board.SharedPieces = SharedPieces;
        board.PickGem = PickGem;
        board.PanelComb = PanelComb;
        // The native handle first exists here, and Started depends on it.
        SourceInitialized += (_, _) => Started();

        var chipRow = new StackPanel { Orientation = Orientation.Horizontal };
        chipRow.Children.Add(chipDot);
        chipRow.Children.Add(chipText);
        chip.Content = chipRow;
        chip.Click += async (_, _) => await ChipClicked();
        updates.Changed += ShowUpdate;
        ShowUpdate();
        // Update checks begin only after the window has loaded.
        Loaded += (_, _) => updates.Start();

        // Someone who already has cards is counted as onboarded and saved, so the tour does not
        // start on its own for them.
        if (!settings.Onboarded && settings.Widgets.Count > 0)
        {
            settings.Onboarded = true;
            settings.Save();
        }
        // The tour follows the intro for anyone not yet onboarded, or when --tutorial is given in
        // any case.
        tourAfterIntro = !settings.Onboarded
            || Environment.GetCommandLineArgs().Contains("--tutorial", StringComparer.OrdinalIgnoreCase);
        // The preview event tunnels, so the coach sees every left click before a control handles
        // it.
        PreviewMouseLeftButtonDown += (_, _) => coach?.Clicked();
        KeyDown += (_, e) =>
        {
            // Escape ends a running tour as skipped and saves the onboarded flag, unless a control
            // already handled the key.
            if (e.Key == Key.Escape && coach != null && !e.Handled)
            {
                e.Handled = true;
                EndTour(true, true);
            }
        };
        Loaded += async (_, _) => await adFree.RefreshAsync();

        Action redraw = () => board.Rebuild();
        Theme.Changed += redraw;
        tray.Open += ShowPanel;
        tray.Quit += Quit;
        // Alt+F4 and other close requests only hide the panel to the tray; Quit sets quitting
        // first so its Close goes through.
        Closing += (_, e) =>
        {
            if (quitting) return;
            e.Cancel = true;
            HideToTray();
        };
        Closed += (_, _) =>
        {
            tray.Dispose();
            Theme.Changed -= redraw;
            updates.Stop();
            board.Close();
        };
    }

    /// <summary>
    /// Zero until SourceInitialized, which several members check before calling native code.
    /// </summary>
    private nint Handle => new WindowInteropHelper(this).Handle;

    private FrameworkElement PickerIfManyScreens()
    {
        // With one monitor, or before the handle exists, there is no map and the result is null.
        if (Native.Monitors().Count <= 1 || Handle == IntPtr.Zero) return null;
        return ScreenPicker(ScreenMapWidth, ScreenMapWidth * 5 / 12);
    }

    private void Started()
    {
        // Place runs first so the window has a position; PlayIntro's check of board.PanelComb
        // needs that.
        Place();
        PlayIntro();
        honeycomb.Refresh();
        HwndSource.FromHwnd(Handle).AddHook(WatchDisplays);
        board.Rebuild();
        // The ad window needs the board and the first rebuild; the reminder window gets the ad's
        // cell through a lambda, so it reads the current value each time.
        ad = new AdComb(this, board, settings, adFree, Busy);
        adFree.Changed += () => Dispatcher.BeginInvoke(new Action(honeycomb.Refresh));
        board.Rebuilt += () => Dispatcher.BeginInvoke(new Action(() => ad?.Update(false)));
        reminderComb = new ReminderComb(this, board, () => ad?.Cell);
        reminderComb.Answered += AnswerReminder;
        // After each board rebuild the alert is placed again and outlooks are asked for only if
        // the wanted set changed.
        board.Rebuilt += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            ShowAlert(false);
            RefreshOutlooks(true);
        }));
        // Cards the board hands back from these two steps are placed next to the panel.
        AddBeside(board.MoveMoonToCalendar());
        AddBeside(board.SplitInspiration());
    }

    private (int, int, double)? PanelComb()
    {
        // Null when there is no handle or the panel is minimized.
        if (Handle == IntPtr.Zero || WindowState == WindowState.Minimized) return null;
        Native.GetWindowRectOf(Handle, out Native.RECT rect);
        double scale = Native.Scale(Native.MonitorOf(Handle));
        // Returns the top-left of the visible panel in pixels, inside the shadow margin. Window
        // left at 100 with scale 1.5 gives room 15 and x 115.
        int room = (int)Math.Round(ShadowRoom * scale);
        return (rect.Left + room, rect.Top + room, scale);
    }

    private void StartDrag(object sender, MouseButtonEventArgs e)
    {
        // Only a press starts a drag, and never while the intro plays.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        if (intro != null) return;
        // Walks up from the clicked element, through the visual tree for visuals and the logical
        // tree for others such as text runs; any Slider above it keeps the drag off so the slider
        // can be used.
        for (var element = e.OriginalSource as DependencyObject; element != null;
             element = element is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
        {
            if (element is Slider) return;
        }
        // DragMove blocks until the button is released; Dragged forwards each move meanwhile, and
        // the finally blocks detach it and end the board's drag even if a step throws.
        board.PanelDragStarted();
        LocationChanged += Dragged;
        try
        {
            DragMove();
        }
        finally
        {
            LocationChanged -= Dragged;
        }
        try
        {
            Dropped();
        }
        finally
        {
            board.PanelDragEnded();
        }
    }

    private void Dragged(object sender, EventArgs e)
    {
        board.PanelDragged();
        ad?.Follow();
        reminderComb?.Follow();
    }

    private void Dropped()
    {
        // A click without a move leaves the position equal to the saved one and changes nothing.
        Native.GetWindowRectOf(Handle, out Native.RECT rect);
        if (settings.PanelX == rect.Left && settings.PanelY == rect.Top) return;
        // The new top-left is saved, then the panel, board, ad and alert are re-laid for the new
        // spot.
        settings.PanelX = rect.Left;
        settings.PanelY = rect.Top;
        settings.Save();
        honeycomb.Refresh();
        board.PanelMoved();
        ad?.Update(false);
        ShowAlert(false);
    }

    private void StartTour()
    {
        // A running tour is ended without saving the onboarded flag; the panel is shown on the
        // Today tab, where the first steps point.
        if (quitting) return;
        if (coach != null) EndTour(false, false);
        ShowPanel();
        named["Today"].IsChecked = true;
        coach = new Coach(TourState());
        coachMarks = new CoachMarks(this, () => EndTour(true, true));
        // Ticks every 120 ms and passes the real seconds since the previous tick, so the coach's
        // timing does not depend on how evenly ticks arrive.
        coachClock = new DispatcherTimer { Interval = CoachTick };
        DateTime last = DateTime.UtcNow;
        coachClock.Tick += (_, _) =>
        {
            DateTime now = DateTime.UtcNow;
            double seconds = (now - last).TotalSeconds;
            last = now;
            TourTick(seconds);
        };
        coachClock.Start();
        AppLog.Info("Tour started");
        // A tick with zero seconds shows the first mark at once.
        TourTick(0d);
    }

    private void PlayIntro()
    {
        // Both early returns leave introDone false, so a later call from Started or a visibility
        // change tries again.
        if (introDone || WindowState == WindowState.Minimized) return;
        if (board.PanelComb == null || !board.PanelComb().HasValue) return;
        introDone = true;
        string video = System.IO.Path.Combine(AppContext.BaseDirectory, "Intro", "intro.mp4");
        // Without the setting, with --no-intro, or without the video file, the tour check runs at
        // once.
        if (!settings.PlayIntro
            || Environment.GetCommandLineArgs().Contains("--no-intro", StringComparer.OrdinalIgnoreCase)
            || !System.IO.File.Exists(video))
        {
            AfterIntro();
            return;
        }
        // The board holds off while the video plays; AfterIntro releases it and rebuilds.
        board.Holding = true;
        intro = new AdWall(this, board, null, video, IntroVolume, null, false, _ => { });
        intro.Done += () =>
        {
            intro = null;
            AfterIntro();
        };
        intro.ShowNow();
    }

    /// <summary>
    /// Called once, either straight from PlayIntro or when the video's Done fires.
    /// </summary>
    private void AfterIntro()
    {
        if (board.Holding)
        {
            board.Holding = false;
            board.Rebuild();
        }
        if (!tourAfterIntro) return;
        tourAfterIntro = false;
        // Idle priority lets the rebuilt board settle before the tour measures card positions.
        Dispatcher.BeginInvoke(new Action(StartTour), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// True while a text box inside the panel has keyboard focus; refreshes that would disturb
    /// typing wait while it is.
    /// </summary>
    private bool TypingInPanel =>
        Keyboard.FocusedElement is TextBox box && box.IsDescendantOf(honeycomb);

    private bool Busy()
    {
        // True while the panel is adding a card, a tour runs, any edit window is open, or the user
        // is typing in the panel. AdComb receives it.
        if (!honeycomb.Adding && coach == null && !Application.Current.Windows.OfType<EditWindow>().Any())
            return TypingInPanel;
        return true;
    }

    private CoachState TourState()
    {
        // Goal, Steps and Progress cards count as goals, shelved ones included; habits are
        // gathered across every habit card and counted as done for today.
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        List<Habit> habits = settings.Widgets
            .Where(w => w.Kind == WidgetKind.Habits)
            .SelectMany(w => w.Habits)
            .ToList();
        bool editing = Application.Current.Windows.OfType<EditWindow>().Any();
        return new CoachState(
            settings.Widgets.Count(w => w.Kind is WidgetKind.Goal or WidgetKind.Steps or WidgetKind.Progress),
            habits.Count,
            habits.Count(h => Tracking.DoneOn(h, today)),
            board.AnyLoose,
            TourCard() != null,
            editing || honeycomb.Adding);
    }

    private Widget TourCard()
    {
        // Among cards the board currently shows with a rectangle, the last goal-like one is
        // preferred, then the last card of any kind; null when none is shown.
        List<Widget> shown = board.OnBoard.Where(w => board.CardRect(w).HasValue).ToList();
        return shown.LastOrDefault(w => w.Kind is WidgetKind.Goal or WidgetKind.Steps or WidgetKind.Progress)
            ?? shown.LastOrDefault();
    }

    private void TourTick(double seconds)
    {
        if (coach == null || coachMarks == null) return;
        // The coach sees a fresh state and the elapsed seconds on every tick. Finishing marks
        // onboarding done even before the Over step ends the tour.
        coach.Update(TourState(), seconds);
        if (coach.Finished && !settings.Onboarded)
        {
            settings.Onboarded = true;
            settings.Save();
        }
        if (coach.Step == CoachStep.Over)
        {
            EndTour(false, true);
            return;
        }
        // Marks are hidden, and the tour kept, while the panel cannot be seen or an edit window is
        // open.
        if (!IsVisible || WindowState == WindowState.Minimized || Handle == IntPtr.Zero
            || Application.Current.Windows.OfType<EditWindow>().Any())
        {
            coachMarks.Hide();
            return;
        }

        Native.RECT? target;
        // Add steps point at marks inside the panel, the check step at a habit, and the goal and
        // move steps at the tour card; other steps have no target.
        switch (coach.Step)
        {
            case CoachStep.AddGoal:
                target = honeycomb.Where(HoneycombPanel.Mark.AddGoal);
                break;
            case CoachStep.AddHabit:
                target = honeycomb.Where(HoneycombPanel.Mark.AddHabit);
                break;
            case CoachStep.CheckHabit:
                target = honeycomb.Where(HoneycombPanel.Mark.Habit);
                break;
            case CoachStep.SeeGoal:
            case CoachStep.MoveCard:
                Widget card = TourCard();
                target = card == null ? null : board.CardRect(card);
                break;
            default:
                target = null;
                break;
        }

        var (title, words) = coach.Words;
        double scale = Native.Scale(Native.MonitorOf(Handle));
        Native.GetWindowRectOf(Handle, out Native.RECT outer);
        int room = (int)Math.Round(ShadowRoom * scale);
        // The panel rectangle excludes the shadow margin, scaled to pixels like PanelComb.
        var panel = new Native.RECT
        {
            Left = outer.Left + room,
            Top = outer.Top + room,
            Right = outer.Right - room,
            Bottom = outer.Bottom - room,
        };
        // The marks are kept within the work area of the monitor that holds the panel.
        Native.RECT work = Native.Monitors().FirstOrDefault(m => m.Item1 == Native.MonitorOf(Handle)).Item2.rcWork;
        coachMarks.Show(title, words, coach.Count, target, panel, scale, work);
    }

    private void EndTour(bool skipped, bool save = true)
    {
        // Safe to call with no tour running; it logs only when a coach existed. With save set,
        // onboarding is marked done and saved.
        coachClock?.Stop();
        coachClock = null;
        coachMarks?.Close();
        coachMarks = null;
        if (coach != null)
            AppLog.Info(skipped ? $"Tour skipped at {coach.Step}" : "Tour finished");
        coach = null;
        if (save && !settings.Onboarded)
        {
            settings.Onboarded = true;
            settings.Save();
        }
    }

    private bool OnRight
    {
        get
        {
            // Compares the panel's center with the work area's center on its monitor: work area 0
            // to 1920 and panel at 1500 with width 400 gives 1700 against 960, so true. New cards
            // are placed using it.
            Native.GetWindowRectOf(Handle, out Native.RECT rect);
            Native.RECT work = Native.Monitors().FirstOrDefault(m => m.Item1 == Native.MonitorOf(Handle)).Item2.rcWork;
            return rect.Left + rect.Width / 2 > work.Left + work.Width / 2;
        }
    }

    private static (nint, Native.MONITORINFO) Primary()
    {
        // The monitor flagged primary, or the first listed monitor when none is flagged.
        List<(nint, Native.MONITORINFO)> monitors = Native.Monitors();
        var primary = monitors.FirstOrDefault(m => m.Item2.IsPrimary);
        if (primary.Item1 == IntPtr.Zero) return monitors[0];
        return primary;
    }

    private (Native.RECT, BitmapSource)? PanelPicture()
    {
        // Null when quitting, when the panel is not part of the wallpaper, before the handle
        // exists, or when the content is not an element.
        if (quitting || !settings.PanelInWallpaper || Handle == IntPtr.Zero || Content is not FrameworkElement root)
            return null;
        Native.GetWindowRectOf(Handle, out Native.RECT rect);
        // Windows parks minimized windows near -32000, so that position or an empty size means
        // there is nothing to capture.
        if (rect.Width <= 0 || rect.Height <= 0 || rect.Left <= -32000) return null;
        double scale = Native.Scale(Native.MonitorOf(Handle));
        var size = new Size(rect.Width / scale, rect.Height / scale);
        // The panel draws still while it is captured; finally restores normal drawing even if
        // rendering throws.
        honeycomb.DrawStill(true);
        try
        {
            root.UpdateLayout();
            return (rect, Render(root, rect, size, scale));
        }
        finally
        {
            honeycomb.DrawStill(false);
        }
    }

    private List<(Native.RECT, double, BitmapSource, bool)> SharedPieces()
    {
        // Snapshots of the panel and of the ad window, each with its rectangle, scale and a flag
        // telling the ad apart; hidden, contentless or minimized windows are skipped.
        var pieces = new List<(Native.RECT, double, BitmapSource, bool)>();
        foreach (var (window, isAd) in new (Window, bool)[] { (this, false), (ad, true) })
        {
            if (window == null || !window.IsVisible) continue;
            if (window.Content is not FrameworkElement root) continue;
            nint hwnd = new WindowInteropHelper(window).Handle;
            Native.GetWindowRectOf(hwnd, out Native.RECT rect);
            if (rect.Width > 0 && rect.Height > 0 && rect.Left > -32000)
            {
                double scale = Native.Scale(Native.MonitorOf(hwnd));
                pieces.Add((rect, scale, Render(root, rect, new Size(rect.Width / scale, rect.Height / scale), scale), isAd));
            }
        }
        return pieces;
    }

    private static BitmapSource Render(FrameworkElement root, Native.RECT rect, Size size, double scale)
    {
        // The element is painted through an unstretched VisualBrush clipped to the top-left of its
        // size, so only the window's own area is drawn.
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            var brush = new VisualBrush(root)
            {
                Stretch = Stretch.None,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(size),
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
            };
            context.DrawRectangle(brush, null, new Rect(size));
        }
        // DPI is 96 times the scale, so the size in device-independent units fills the pixel size:
        // at 1.5, a 600-pixel rect is 400 units at 144 DPI, giving 600 pixels.
        var bitmap = new RenderTargetBitmap(rect.Width, rect.Height, 96d * scale, 96d * scale, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // A frozen bitmap cannot change and can be read from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    private void Place()
    {
        var (monitor, info) = Primary();
        double scale = Native.Scale(monitor);
        // Size in pixels on the primary monitor: 400 units at 1.25 is 500 pixels.
        int width = (int)(Width * scale);
        int height = (int)(Height * scale);
        Native.RECT work = info.rcWork;
        Topmost = board.Display == DisplayMode.OnTop;
        // A saved position is reused, moving only, if its grab point lies in any monitor's work
        // area.
        if (settings.PanelX is int px && settings.PanelY is int py
            && Native.Monitors().Any(m => m.Item2.rcWork.Contains(px + GrabMargin, py + 20)))
        {
            Native.SetWindowPos(Handle, IntPtr.Zero, px, py, 0, 0, NoSize | NoZOrder | NoActivate);
            return;
        }
        // Otherwise the panel is centred on the primary work area: 1920 wide with a 500-pixel
        // panel gives left 710.
        Native.SetWindowPos(Handle, IntPtr.Zero,
            work.Left + (work.Width - width) / 2, work.Top + (work.Height - height) / 2,
            width, height, NoZOrder | NoActivate);
    }

    private void BringToFront()
    {
        // Topmost follows the display mode; in OnTop mode SetWindowPos puts the panel back at the
        // top without moving, sizing or activating it.
        Topmost = board.Display == DisplayMode.OnTop;
        if (Topmost && Handle != IntPtr.Zero)
            Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0, NoSize | NoMove | NoActivate);
    }

    private nint WatchDisplays(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // && binds tighter than ||, so a setting change counts only for the work area, while any
        // display change counts.
        if (msg == WmDisplayChange || msg == WmSettingChange && wParam == SpiSetWorkArea)
        {
            // Deferred so the work runs after the message returns; then the panel is placed again
            // and the board rebuilt with its backdrop.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Place();
                honeycomb.Refresh();
                board.Rebuild();
                board.ApplyBackdrop(true);
            }));
        }
        // handled is left alone, so WPF still processes every message.
        return IntPtr.Zero;
    }

    private void Put(Widget widget)
    {
        // Places an existing card next to the panel, on the side OnRight reports.
        Native.GetWindowRectOf(Handle, out Native.RECT rect);
        board.Add(widget, rect, OnRight, Native.Scale(Native.MonitorOf(Handle)));
    }

    private void Add(WidgetKind kind)
    {
        var widget = new Widget { Kind = kind };
        // The dialog may fill the card and return extra cards in more; cancelling adds nothing.
        if (!EditWindow.AskNew(widget, out List<Widget> more)) return;
        // A new reminder joins the first reminder list not on the shelf, if there is one, instead
        // of becoming another card.
        if (widget.Kind == WidgetKind.Reminders)
        {
            Widget list = settings.Widgets.FirstOrDefault(w => w.Kind == WidgetKind.Reminders && !w.OnShelf);
            if (list != null)
            {
                list.Reminders.AddRange(widget.Reminders);
                AppLog.Info("Added a reminder from Board");
                board.Saved();
                return;
            }
        }
        // The new card is placed first, then any extras.
        AddBeside(more.Prepend(widget));
    }

    private void AddBeside(IEnumerable<Widget> cards)
    {
        // The panel rectangle is read again for each card.
        foreach (Widget card in cards)
        {
            Native.GetWindowRectOf(Handle, out Native.RECT rect);
            board.Add(card, rect, OnRight, Native.Scale(Native.MonitorOf(Handle)));
        }
    }

    private void PickColors(bool dark, string name)
    {
        // Choosing the palette already in use changes nothing; otherwise it is saved and the theme
        // reapplied with both palettes.
        if ((dark ? settings.DarkColors : settings.LightColors) == name) return;
        if (dark)
            settings.DarkColors = name;
        else
            settings.LightColors = name;
        settings.Save();
        AppLog.Info((dark ? "Dark" : "Light") + " colors: " + name);
        Theme.Use(settings.Appearance, settings.LightColors, settings.DarkColors);
    }

    private void PickGem(bool dark, string name)
    {
        PickColors(dark, name);
        // If the picked palette belongs to the other mode, the look switches to that mode.
        if (Theme.IsDark != dark)
            UseAppearance(dark ? Appearance.Dark : Appearance.Light);
        honeycomb.Refresh();
    }

    private void UsePicture(string name)
    {
        settings.PanelPicture = name;
        settings.Save();
        // A null name clears the picture and is logged as none.
        AppLog.Info("Panel picture: " + (name ?? "none"));
        honeycomb.Refresh();
    }

    private void HideToTray()
    {
        Hide();
        AppLog.Info("Panel closed to the notification area");
        // The note about the tray appears only the first time, and that is saved.
        if (settings.TrayNoteShown) return;
        settings.TrayNoteShown = true;
        settings.Save();
        tray.Note("SomedayDesk is still running",
            "Your board stays on the desktop. Click SomedayDesk's icon by the clock to open the panel, or right-click it to quit.",
            true);
    }

    public void ShowPanel()
    {
        if (quitting) return;
        Show();
        // Showing alone leaves a minimized panel minimized, so it is restored first.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    public void Quit()
    {
        if (quitting) return;
        // The flag is set first so Closing lets Close through. The tour ends without marking
        // onboarding, the ad and board shut down, then the app exits.
        quitting = true;
        AppLog.Info("Quit");
        EndTour(false, false);
        ad?.Close();
        board.Quitting();
        Close();
        Application.Current.Shutdown();
    }

    private void UseAppearance(Appearance appearance)
    {
        settings.Appearance = appearance;
        settings.Save();
        Theme.Use(appearance, settings.LightColors, settings.DarkColors);
        AppLog.Info($"Look: {appearance}");
    }

    private static ControlTemplate MakePillLook()
    {
        // The template's border takes its background from the button through a binding, so
        // Theme.Paint on the button colors it; the presenter shows the button's content.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9d));
        border.SetValue(Border.PaddingProperty, new Thickness(8d, 2d, 9d, 3d));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    private void ShowUpdate()
    {
        string version = $"v{UpdateCheck.Running}";
        // The check time uses US formatting, for example "3:07 PM"; without a check the note is
        // empty.
        string checkedNote = updates.CheckedAt is DateTime at
            ? " Checked at " + at.ToString("h:mm tt", CultureInfo.GetCultureInfo("en-US")) + "."
            : "";
        // Each update state picks the chip's text, colors, weight, dot, tooltip and accessible
        // name; states not listed get the last tooltip.
        bool available = updates.State == UpdateCheck.Status.Available;
        chipText.Text = available ? "Update available" : version;
        Theme.Paint(chip, Control.BackgroundProperty, available ? "SD.Gold" : "SD.ChipQuiet");
        Theme.Paint(chip, Control.ForegroundProperty, available ? "SD.GoldInk" : "SD.SoftInk");
        chipText.FontWeight = available ? FontWeights.SemiBold : FontWeights.Normal;
        chipDot.Fill = available ? ChipAccentDot : updates.State == UpdateCheck.Status.Latest ? ChipLatest : ChipDim;

        string tip = updates.State switch
        {
            UpdateCheck.Status.Available => $"SomedayDesk v{updates.Newest} is out; this is {version}. Click to open SomedayDesk's page and download it. Installing it keeps your board.",
            UpdateCheck.Status.Latest => $"SomedayDesk {version} is the newest version.{checkedNote} Click to check again.",
            UpdateCheck.Status.Checking => "Asking updates.someday.example whether there's a newer SomedayDesk...",
            UpdateCheck.Status.NotYet => "SomedayDesk " + version + ". It will look for a newer version in a moment. Click to check now.",
            UpdateCheck.Status.Unknown => $"SomedayDesk {version}. Couldn't check for a newer version: {updates.Problem}.{checkedNote} Click to try again.",
            UpdateCheck.Status.Off => "SomedayDesk " + version + ". Looking for new versions is off (About). Click to check once now.",
            _ => "SomedayDesk " + version + ", from the Microsoft Store, which keeps it up to date.",
        };
        chip.ToolTip = tip;
        AutomationProperties.SetName(chip, available ? $"Update available: {updates.Newest}" : $"Version {UpdateCheck.Running}");
        AutomationProperties.SetHelpText(chip, tip);
    }

    private async Task ChipClicked()
    {
        // Unless an update is available, a click checks again now; otherwise it opens the update
        // page through the shell.
        if (updates.State != UpdateCheck.Status.Available)
        {
            await updates.CheckAsync(true);
            return;
        }
        AppLog.Info("Opening SomedayDesk's page for the update");
        try
        {
            Process.Start(new ProcessStartInfo(updates.PageUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
        {
            AppLog.Warn("Couldn't open SomedayDesk's page", ex);
            AskWindow.Tell(this, "Update available", "The new version is on SomedayDesk's page: " + updates.PageUrl);
        }
    }

    private static string ArgumentAfter(string name)
    {
        string[] args = Environment.GetCommandLineArgs();
        // Like Arg, but the option name matches in any case: "--TAB Board" yields "Board".
        int at = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (at < 0 || at + 1 >= args.Length) return null;
        return args[at + 1];
    }

    private async Task SendLogs()
    {
        AppLog.Info("Send logs to support");
        var (outcome, report) = await CrashReporter.SendLogsAsync();
        // A sent report thanks the user with its number; a failure offers the log folder; other
        // outcomes show nothing.
        if (outcome == SendLogsOutcome.Sent)
        {
            AskWindow.Tell(this, "Send logs to support", $"Thanks! Your logs were sent (report #{report}).");
        }
        else if (outcome == SendLogsOutcome.Failed
                 && AskWindow.Ask(this, "Send logs to support",
                     "Your logs couldn't be sent right now. Open the folder they're in, so you can email them to support@someday.example?",
                     "Open the folder", "Not now"))
        {
            OpenLogFolder();
        }
    }

    private static void OpenLogFolder()
    {
        try
        {
            // A failure to start Explorer is only logged.
            Process.Start("explorer.exe", AppLog.Folder);
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
        {
            AppLog.Warn("Couldn't open the log folder", ex);
        }
    }

    private static ControlTemplate MakeScreenLook()
    {
        // Same shape as the chip template, with smaller corners and a fixed border.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4d));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1d));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(185, 168, 142)));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    /// <summary>A small map of the screens, each a button that turns the board on or off there.</summary>
    private FrameworkElement ScreenPicker(double width, double height)
    {
        // The map's scale fits the bounding box of all monitors into the given size: two 1920 by
        // 1080 screens side by side make 3840 by 1080, so zoom is min(130/3840, 54.2/1080), about
        // 0.034, and the map is about 130 by 37.
        List<(nint, Native.MONITORINFO)> screens = Native.Monitors();
        nint primary = Primary().Item1;
        nint here = Native.MonitorOf(Handle);
        bool onRight = OnRight;
        double left = screens.Min(m => m.Item2.rcMonitor.Left);
        double top = screens.Min(m => m.Item2.rcMonitor.Top);
        double right = screens.Max(m => m.Item2.rcMonitor.Right);
        double bottom = screens.Max(m => m.Item2.rcMonitor.Bottom);
        double zoom = Math.Min(width / (right - left), height / (bottom - top));
        var shows = new List<Action>();
        var map = new Canvas
        {
            Width = (right - left) * zoom,
            Height = (bottom - top) * zoom,
            Margin = new Thickness(0d, 4d, 0d, 4d),
        };

        for (int n = 0; n < screens.Count; n++)
        {
            var (monitor, info) = screens[n];
            bool main = monitor == primary;
            bool on = board.ShowsOn(info.Device);
            var face = new Grid();
            var number = new TextBlock
            {
                Text = $"{n + 1}",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            face.Children.Add(number);
            // The monitor holding the panel gets a small white marker at its top left or top
            // right, on the side the panel sits.
            if (monitor == here)
            {
                face.Children.Add(new Border
                {
                    Width = 9d,
                    Height = 6d,
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(1d),
                    Margin = new Thickness(3d),
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = onRight ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                });
            }
            // Each button is 4 units smaller than its screen's scaled size, leaving gaps, but
            // never below 10.
            var screen = new Button
            {
                Width = Math.Max(10d, info.rcMonitor.Width * zoom - 4d),
                Height = Math.Max(10d, info.rcMonitor.Height * zoom - 4d),
                Content = face,
                Template = ScreenLook,
                Cursor = Cursors.Hand,
            };
            string device = info.Device;
            string name = main ? $"Screen {n + 1} (your main screen)" : $"Screen {n + 1}";

            // Paints one button for on or off and sets its tooltip and accessible name; an on
            // screen that is the last shown one says it cannot be turned off.
            void Show(bool showing)
            {
                Theme.Paint(screen, Control.BackgroundProperty, showing ? "SD.ScreenOn" : "SD.ScreenOff");
                if (showing)
                    number.Foreground = Brushes.White;
                else
                    Theme.Paint(number, TextBlock.ForegroundProperty, "SD.SoftInk");
                screen.ToolTip = !showing
                    ? name + ": click to show the board here"
                    : board.LastShown(device)
                        ? name + ": the board needs at least one screen; turn another on first"
                        : name + ": click to leave it out";
                AutomationProperties.SetName(screen, name + (showing ? " (on)" : " (off)"));
            }

            Show(on);
            // Toggling one screen can change another's last-shown tooltip, so every button is
            // repainted from the board's current state.
            screen.Click += (_, _) =>
            {
                board.ToggleScreen(device);
                foreach (Action show in shows) show();
            };
            shows.Add(() => Show(board.ShowsOn(device)));
            // Positions are offsets from the bounding box's top-left times zoom.
            Canvas.SetLeft(screen, (info.rcMonitor.Left - left) * zoom);
            Canvas.SetTop(screen, (info.rcMonitor.Top - top) * zoom);
            map.Children.Add(screen);
        }
        return map;
    }

    private void ShelfLabel()
    {
        int count = board.Shelf.Count;
        // Shows the shelf count in brackets, or the bare label when it is empty.
        reachedTab.Content = count == 0 ? "Reached" : $"Reached ({count})";
    }

    /// <summary>
    /// Showing means visible and not minimized.
    /// </summary>
    private bool PanelShowing => IsVisible && WindowState != WindowState.Minimized;

    private void ReminderTick()
    {
        if (quitting) return;
        DateTime now = DateTime.Now;
        DateOnly today = DateOnly.FromDateTime(now);
        List<Widget> lists = settings.Widgets.Where(w => w.Kind == WidgetKind.Reminders).ToList();
        bool rolled = false;
        bool reminded = false;
        bool chime = false;

        // Every list is rolled, shelved ones included; only unshelved lists fire reminders.
        foreach (Widget list in lists)
            rolled |= Reminders.Roll(list, today);

        foreach (Widget list in lists.Where(c => !c.OnShelf))
        {
            foreach (Reminder reminder in list.Reminders)
            {
                // A due reminder records the time it was due for, loses its snooze, stamps its
                // fire time and goes to the back of the queue.
                if (Reminders.Due(reminder, now) is not DateTime due) continue;
                reminder.RemindedFor = due;
                reminder.Snoozed = null;
                firedAt[reminder] = now;
                reminded = true;
                waiting.Remove(reminder);
                waiting.Add(reminder);
                AppLog.Info("Reminder due");
                // With the panel showing, the alert chimes; otherwise a tray note gives the text,
                // the clock time and the capitalized time left.
                if (PanelShowing)
                    chime = true;
                else
                    tray.Note(reminder.Text + " at " + Reminders.Clock(reminder.Time.Value), Capital(Reminders.Until(reminder, now)), false);
            }
        }

        HashSet<Reminder> all = lists.SelectMany(c => c.Reminders).ToHashSet();
        // A reminder stays waiting only while it is still in some list, has a time, is not past
        // that time, or the moment it fired if later, plus Reminders.Grace, and is not snoozed
        // into the future. Snoozing removes it here until Due returns it again.
        waiting.RemoveAll(r =>
        {
            // The deadline is the later of the reminder's time and its fire time, plus the grace.
            // Due at 9:00 but fired at 9:20 after a snooze, it stays until 9:20 plus the grace,
            // not 9:00 plus the grace.
            if (all.Contains(r) && r.At is DateTime at
                && !(now > (firedAt.GetValueOrDefault(r) is var fired && fired > at ? fired : at) + Reminders.Grace))
                return r.Snoozed is DateTime snoozed && snoozed > now;
            firedAt.Remove(r);
            return true;
        });

        // A roll goes through the board's save path, which also covers firing; firing alone saves
        // the settings.
        if (rolled)
            board.Saved();
        else if (reminded)
            settings.Save();
        ShowAlert(chime);

        // Up to four coming reminders per unshelved list not set to today only; a change since the
        // last tick rebuilds the board, unless a roll already did.
        string comingUp = string.Join("\n", lists
            .Where(c => !c.OnShelf && !c.TodayOnly)
            .SelectMany(c => Reminders.ComingUp(c.Reminders, now).Take(4))
            .Select(l => l.Item1 + " " + l.Item2));
        if (comingUpShown != null && comingUp != comingUpShown && !rolled)
            board.Rebuild();
        comingUpShown = comingUp;

        // Today's text also notes whether each reminder is within its lead time. It is recorded
        // only when the panel shows the Today tab and nobody is typing, so a missed change is
        // caught on a later tick.
        string todayText = string.Join("\n", Reminders
            .OnToday(lists.Where(c => !c.OnShelf).SelectMany(c => c.Reminders), today)
            .Select(r => $"{r.Text} {Reminders.Until(r, now)} {r.At is DateTime at && now >= at.AddMinutes(-r.Before)}"));
        if (todayText != todayShown && PanelShowing && named["Today"].IsChecked.GetValueOrDefault() && !TypingInPanel)
        {
            if (todayShown != null) honeycomb.Refresh();
            todayShown = todayText;
        }
    }

    private void RemindersShown()
    {
        // Becoming visible runs a tick soon, so a waiting alert shows; hiding clears it.
        if (PanelShowing && reminderComb != null)
        {
            Dispatcher.BeginInvoke(new Action(ReminderTick));
            return;
        }
        ShowAlert(false);
    }

    /// <summary>
    /// Capitalizes only the first character: "in 5 minutes" becomes "In 5 minutes"; an empty string
    /// comes back unchanged.
    /// </summary>
    private static string Capital(string words) =>
        words.Length != 0 ? char.ToUpperInvariant(words[0]) + words.Substring(1) : words;

    private void ShowAlert(bool chime)
    {
        if (reminderComb == null) return;
        // Nothing is shown while the panel is hidden or minimized, the queue is empty, or the app
        // is quitting; otherwise the queue's head is presented.
        if (!PanelShowing || waiting.Count == 0 || quitting)
        {
            reminderComb.Clear();
            return;
        }
        reminderComb.Present(waiting[0], DateTime.Now, chime);
    }

    private void AnswerReminder(Reminder reminder, TimeSpan? later)
    {
        // Answering removes the reminder; putting it off sets a snooze, which keeps it out of the
        // queue until Due returns it. Then the next one shows.
        waiting.Remove(reminder);
        if (later is TimeSpan wait)
            reminder.Snoozed = DateTime.Now + wait;
        AppLog.Info(later is TimeSpan put ? $"Reminder put off {put.TotalMinutes:0} minutes" : "Reminder done");
        settings.Save();
        ShowAlert(false);
    }

    private void ShowWeather()
    {
        // The panel refreshes when the Today tab is checked or ads are off, but not during typing.
        if ((named["Today"].IsChecked.GetValueOrDefault() || adFree.NoAds) && !TypingInPanel)
            honeycomb.Refresh();
        // With weather cards unshelved the board is rebuilt; otherwise only the backdrop is
        // reapplied, when the panel is in the wallpaper.
        if (WeatherCards().Any())
        {
            board.Rebuild();
            return;
        }
        if (board.InWallpaper && settings.PanelInWallpaper)
            board.ApplyBackdrop(false);
    }

    private IEnumerable<Widget> WeatherCards() =>
        settings.Widgets.Where(w => w.Kind == WidgetKind.Weather && !w.OnShelf);

    /// <summary>
    /// The wanted triple is the place for the saved ZIP, or null, and whether any unshelved weather
    /// card shows the outlook or the season view.
    /// </summary>
    private void RefreshOutlooks(bool onlyIfChanged = false)
    {
        List<Widget> cards = WeatherCards().ToList();
        string zip = settings.WeatherZip;
        (double, double)? place = zip == null ? null : Weather.Place(zip);
        ((double, double)?, bool, bool) wanted = (
            place,
            cards.Any(w => w.View == WeatherView.Outlook),
            cards.Any(w => w.View == WeatherView.Season));
        // With onlyIfChanged, an unchanged triple makes no call.
        if (onlyIfChanged && wanted == outlooksWanted) return;
        // Outlooks drops a call while it is busy, so the wishes are recorded only when it takes them.
        // A clear it always takes.
        if (Outlooks.Busy && place != null && (wanted.Item2 || wanted.Item3)) return;
        outlooksWanted = wanted;
        Outlooks.RefreshAsync(wanted.Item1, wanted.Item2, wanted.Item3);
    }

    private void ShowGreeting()
    {
        // The first greeting only sets the text; a later change also updates the panel's part of
        // day and, if the panel is in the wallpaper, the backdrop.
        string text = TimeOfDay.Greeting(TimeOfDay.Now);
        if (greeting.Text == text) return;
        bool changed = !string.IsNullOrEmpty(greeting.Text);
        greeting.Text = text;
        if (changed) honeycomb.ShowDayPart();
        if (changed && board.InWallpaper && settings.PanelInWallpaper)
            board.ApplyBackdrop(false);
    }
}
