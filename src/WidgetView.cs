using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using Path = System.Windows.Shapes.Path;

namespace SomedayDesk;

/// <summary>
/// One card on the board, the size of one comb cell and clipped to its outline, each kind
/// drawn with the helpers made for it. On the board a double-click pins or unpins it; a
/// loose card shows its edit border and a pencil, and a drag carries it and snaps it into
/// the comb beside the panel.
/// </summary>
internal sealed class WidgetView : Canvas
{
    /// <summary>How far the edit border stands outside the card's own outline.</summary>
    const double EditRoom = 12;
    /// <summary>The width the words of a card wrap at, clear of the outline's slanted sides.</summary>
    static readonly double TextWidth = Comb.Width - 44;
    /// <summary>How often a PC card reads Windows again while it shows.</summary>
    static readonly TimeSpan GaugeEvery = TimeSpan.FromSeconds(2);
    /// <summary>Where a drag ghost waits, off every screen, until it is wanted.</summary>
    const int Parked = -32000;
    /// <summary>How many steps a Steps card shows at a time.</summary>
    const int MostSteps = 4;
    /// <summary>How many hours the Next hours card shows.</summary>
    const int MostHours = 4;
    /// <summary>The reach of the gem on a gem card, from its middle.</summary>
    const double GemSize = 16;
    static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");

    readonly BoardWindow window;
    readonly Board board;
    readonly bool picture;
    /// <summary>The card's drawing, clipped to the comb's outline.</summary>
    readonly Grid face;

    /// <summary>Where the mouse went down, in screen pixels, while a loose card is pressed.</summary>
    Point? pressedAt;
    /// <summary>Where the card stood, in screen pixels, when it was pressed.</summary>
    (int X, int Y) startedAt;
    /// <summary>The copy that follows the mouse, and the glow on the comb slot it would snap into.</summary>
    DragGhost? ghost, glow;
    Board.Slot? snap;
    (int X, int Y) droppedAt;

    /// <summary>The card this view draws.</summary>
    public Widget Widget { get; }

    /// <summary>
    /// Draws <paramref name="widget"/> for <paramref name="window"/>; with <paramref name="picture"/>
    /// it is drawn for a bitmap, with no mouse and no timers.
    /// </summary>
    public WidgetView(Widget widget, BoardWindow window, bool picture)
    {
        Widget = widget;
        this.window = window;
        board = window.Board;
        this.picture = picture;
        Width = Comb.Width;
        Height = Comb.Height;
        face = new Grid { Width = Comb.Width, Height = Comb.Height, Clip = Comb.Card() };
        Children.Add(face);
        Draw(DateOnly.FromDateTime(DateTime.Today));
        Children.Add(new Path { Data = Comb.Card(), StrokeThickness = 1, IsHitTestVisible = false }
            .Paint(Shape.StrokeProperty, Theme.Line));
        if (picture)
        {
            IsHitTestVisible = false;
            return;
        }
        if (board.IsLoose(widget)) Loose();
        MouseLeftButtonDown += Pressed;
        MouseMove += Moved;
        MouseLeftButtonUp += Released;
        // A drag the system takes the mouse from (a window popping up, say) is let go where it started.
        LostMouseCapture += (_, _) => { if (pressedAt is not null) EndDrag(); };
    }

    /// <summary>Each kind of card, drawn on its face.</summary>
    void Draw(DateOnly today)
    {
        switch (Widget.Kind)
        {
            case WidgetKind.Goal: Goal(); break;
            case WidgetKind.Words:
                Sheet(Theme.CardPaper);
                Middle(Column(Words(Widget.Text, Theme.Display, 17, Theme.Ink)));
                break;
            case WidgetKind.Photo: Photo(); break;
            case WidgetKind.Countdown: Countdown(today); break;
            case WidgetKind.Habits: Habits(today); break;
            case WidgetKind.Steps: Steps(); break;
            case WidgetKind.Progress: Progress(); break;
            case WidgetKind.Reminders: ComingUp(); break;
            case WidgetKind.Calendar: face.Children.Add(TimeArt(today)); break;
            case WidgetKind.Weather:
                Sheet();
                Middle(WeatherCard(today));
                break;
            case WidgetKind.Pc: Gauges(); break;
            case WidgetKind.Inspiration:
                Sheet();
                Middle(Inspired(today));
                break;
        }
    }

    /// <summary>A goal on the note card's paper: the seal, the goal, and the day it is set for.</summary>
    void Goal()
    {
        Sheet(Theme.CardPaper);
        Grid seal = new() { Width = 34, Height = 34, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        seal.Children.Add(new Ellipse { StrokeThickness = 2 }.Paint(Shape.FillProperty, Theme.FieldBack).Paint(Shape.StrokeProperty, Theme.Gold));
        seal.Children.Add(new Path { Data = HoneycombPanel.Star(new Point(17, 18), 10), StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round }
            .Paint(Shape.StrokeProperty, Theme.Gold));
        var goal = Words(Widget.Text, Theme.Display, 16, Theme.Ink);
        goal.MaxHeight = 66;
        goal.TextTrimming = TextTrimming.WordEllipsis;
        goal.ToolTip = Widget.Text;
        var column = Column(seal, goal);
        if (Widget.Date is { } by) column.Children.Add(Words("by " + by.ToString("MMM d, yyyy", US), Theme.Sans, 11, Theme.SoftInk, 3));
        Middle(column);
    }

    /// <summary>A photo, cropped to the card around its focus, and its caption.</summary>
    void Photo()
    {
        if (PhotoFill() is { } photo) face.Children.Add(photo);
        else Sheet();
        if (string.IsNullOrWhiteSpace(Widget.Text)) return;
        var caption = Words(Widget.Text, Theme.Sans, 12.5, Theme.Ink);
        caption.Width = TextWidth - 20;
        caption.VerticalAlignment = VerticalAlignment.Bottom;
        caption.Margin = new Thickness(0, 0, 0, 34);
        OverPhoto(caption);
        face.Children.Add(caption);
    }

    /// <summary>The days left to a countdown as the glance words them, its day, over its picture when it has one.</summary>
    void Countdown(DateOnly today)
    {
        var photo = PhotoFill();
        if (photo is not null) face.Children.Add(photo);
        else Sheet();
        var column = Column();
        if (Glance.Goals([Widget], today).Select(g => g.Figure).FirstOrDefault() is { } left)
            column.Children.Add(Words(left, Theme.Display, 30, Theme.Ink));
        column.Children.Add(Words(Widget.Text, Theme.Display, 15, Theme.Ink, 2));
        if (Widget.Date is { } day) column.Children.Add(Words(day.ToString("ddd, MMM d, yyyy", US), Theme.Sans, 11, Theme.SoftInk, 3));
        if (photo is not null) OverPhoto(column);
        Middle(column);
    }

    /// <summary>Each habit with its last seven days, today's last, and its streak.</summary>
    void Habits(DateOnly today)
    {
        Sheet();
        var column = Column(Title(Widget.Text));
        foreach (var habit in Widget.Habits)
        {
            var name = Words(habit.Name, Theme.Sans, 12, Theme.Ink, 4, 2);
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            column.Children.Add(name);
            StackPanel week = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (bool done in Tracking.Week(habit, today))
                week.Children.Add(new Ellipse { Width = 8, Height = 8, StrokeThickness = 1, Margin = new Thickness(1.5, 0, 1.5, 0), VerticalAlignment = VerticalAlignment.Center }
                    .Paint(Shape.FillProperty, done ? Theme.CoralSolid : Theme.FieldBack)
                    .Paint(Shape.StrokeProperty, done ? Theme.CoralSolid : Theme.CheckBorder));
            string streak = Tracking.StreakWords(Tracking.Streak(habit, today));
            if (streak.Length > 0) week.Children.Add(Words(streak, Theme.Sans, 10, Theme.SoftInk, 0, 0, 5));
            column.Children.Add(week);
        }
        Middle(column);
    }

    /// <summary>A Steps card: how many are done of how many, and the steps around the first one still open.</summary>
    void Steps()
    {
        Sheet();
        var steps = Widget.Steps;
        var column = Column(Title(Widget.Text), Words($"{steps.Count(s => s.Done)} of {steps.Count}", Theme.Sans, 11, Theme.SoftInk, 0, 4));
        int next = steps.FindIndex(s => !s.Done);
        // As on the panel's Today tab: the window starts one before the first step not done, so
        // the last one ticked stays in view; with all done it holds the last ones.
        int first = steps.Count <= MostSteps ? 0 : Math.Clamp(next < 0 ? steps.Count : next - 1, 0, steps.Count - MostSteps);
        foreach (var step in steps.Skip(first).Take(MostSteps))
        {
            var line = Words((step.Done ? "✓ " : "• ") + step.Text, Theme.Sans, 12.5, step.Done ? Theme.SoftInk : Theme.Ink, 0, 3);
            line.TextWrapping = TextWrapping.NoWrap;
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            if (step.Done) line.TextDecorations = TextDecorations.Strikethrough;
            column.Children.Add(line);
        }
        Middle(column);
    }

    /// <summary>A Progress card: its ring, with the amount of the target under it.</summary>
    void Progress()
    {
        Sheet();
        double done = Tracking.Done(Widget) ?? 0;
        var ring = Glance.Ring(done, Math.Floor(done * 100).ToString(US) + "%",
            Tracking.Amount(Widget.Amount, Widget.Unit) + " of " + Tracking.Amount(Widget.Target, Widget.Unit), Widget.Reached);
        Middle(Column(Title(Widget.Text), ring));
    }

    /// <summary>A Reminders card: its name, and the first of what is coming up.</summary>
    void ComingUp()
    {
        Sheet();
        var column = Column(Title(Widget.Text));
        var lines = Reminders.ComingUp(Widget.Reminders, DateTime.Now).Take(Reminders.CardLines).ToList();
        foreach (var (slot, text) in lines)
        {
            DockPanel row = new() { Margin = new Thickness(0, 2, 0, 2) };
            var when = Words(slot, Theme.Sans, 11, Theme.SoftInk);
            when.FontWeight = FontWeights.SemiBold;
            when.Margin = new Thickness(0, 0, 6, 0);
            DockPanel.SetDock(when, Dock.Left);
            row.Children.Add(when);
            var what = Words(text, Theme.Sans, 12, Theme.Ink);
            what.TextWrapping = TextWrapping.NoWrap;
            what.TextTrimming = TextTrimming.CharacterEllipsis;
            what.TextAlignment = TextAlignment.Left;
            what.HorizontalAlignment = HorizontalAlignment.Left;
            row.Children.Add(what);
            column.Children.Add(row);
        }
        if (lines.Count == 0) column.Children.Add(Words("Nothing coming up", Theme.Sans, 12, Theme.SoftInk, 4));
        Middle(column);
    }

    /// <summary>A Time card by its span; the year and the month are painted from every card, the shelf's reached goals among them.</summary>
    FrameworkElement TimeArt(DateOnly today)
    {
        bool dark = Theme.IsDark;
        return Widget.Span switch
        {
            CalendarSpan.Digital => CalendarArt.Digital(dark),
            CalendarSpan.Analog => CalendarArt.Analog(dark),
            CalendarSpan.Year => CalendarArt.Year(Calendar.For(board.All, Calendar.YearStart(today), Calendar.YearEnd(today), today), today, dark),
            CalendarSpan.Month => CalendarArt.Month(Calendar.For(board.All, Calendar.MonthStart(today), Calendar.MonthEnd(today), today), today, dark),
            _ => CalendarArt.Moon(today, dark),
        };
    }

    /// <summary>A Weather card by its view, or a line saying what it still needs.</summary>
    FrameworkElement WeatherCard(DateOnly today)
    {
        var column = Column(Title(Widget.View switch
        {
            WeatherView.Hours => "Next hours",
            WeatherView.Week => "This week",
            WeatherView.Outlook => "Days 8 to 14",
            WeatherView.Season => "Next 3 months",
            _ => "Planting",
        }));
        string zip = board.WeatherZip;
        if (string.IsNullOrEmpty(zip))
        {
            column.Children.Add(HoneycombPanel.Note("Type your ZIP code in the panel's Style tab."));
            return column;
        }
        var place = Weather.Place(zip);
        var forecast = Weather.ForecastFor(zip);
        switch (Widget.View)
        {
            case WeatherView.Hours or WeatherView.Week when forecast is null:
                column.Children.Add(HoneycombPanel.Note("The forecast hasn't come in yet."));
                break;
            case WeatherView.Hours:
                StackPanel hours = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                // The hour under way and the ones after it.
                foreach (var hour in forecast!.Hours.Where(h => h.Start.AddHours(1) > DateTime.Now).Take(MostHours))
                {
                    var art = WeatherArt.Draw(hour.Sky, hour.Day);
                    art.LayoutTransform = new ScaleTransform(0.7, 0.7);
                    art.HorizontalAlignment = HorizontalAlignment.Center;
                    hours.Children.Add(new StackPanel { Width = TextWidth / MostHours, Children =
                    {
                        Words(hour.Start.ToString("h tt", US), Theme.Sans, 10.5, Theme.SoftInk),
                        art,
                        Words(hour.Temperature.ToString(US) + "°", Theme.Sans, 13, Theme.Ink),
                    } });
                }
                column.Children.Add(hours);
                break;
            case WeatherView.Week:
                foreach (var day in forecast!.Days.Take(7))
                {
                    DockPanel row = new();
                    var name = Words(day.Date == today ? "Today" : day.Date.ToString("ddd", US), Theme.Sans, 11.5, Theme.Ink);
                    name.Width = 40;
                    name.TextAlignment = TextAlignment.Left;
                    DockPanel.SetDock(name, Dock.Left);
                    row.Children.Add(name);
                    var art = WeatherArt.Draw(day.Sky, true);
                    art.LayoutTransform = new ScaleTransform(0.45, 0.45);
                    art.ToolTip = day.Conditions;
                    DockPanel.SetDock(art, Dock.Left);
                    row.Children.Add(art);
                    var degrees = Words($"{Degrees(day.High)} / {Degrees(day.Low)}", Theme.Sans, 11.5, Theme.Ink);
                    degrees.TextAlignment = TextAlignment.Right;
                    degrees.HorizontalAlignment = HorizontalAlignment.Right;
                    row.Children.Add(degrees);
                    column.Children.Add(row);
                }
                break;
            case WeatherView.Outlook:
                if (Outlooks.Week2For(place) is { } week2) Leanings(column, week2);
                else column.Children.Add(HoneycombPanel.Note("NOAA's outlook hasn't come in yet."));
                break;
            case WeatherView.Season:
                var seasons = Outlooks.SeasonsFor(place);
                foreach (var season in seasons) Leanings(column, season);
                if (seasons.Count == 0) column.Children.Add(HoneycombPanel.Note("NOAA's outlooks haven't come in yet."));
                break;
            default:
                var frost = Frost.For(zip, today.Year);
                if (frost is null)
                {
                    column.Children.Add(HoneycombPanel.Note("No weather station is near enough to say."));
                    break;
                }
                if (frost.Rare)
                    column.Children.Add(Words("Frost is rare here.", Theme.Display, 15, Theme.Ink, 4));
                else
                {
                    column.Children.Add(HoneycombPanel.Note("Last frost, usually", 2));
                    column.Children.Add(Words(frost.Last.ToString("MMM d", US), Theme.Display, 17, Theme.Ink));
                    column.Children.Add(HoneycombPanel.Note("as late as " + frost.LastLate.ToString("MMM d", US)));
                    column.Children.Add(HoneycombPanel.Note("First frost, usually", 6));
                    column.Children.Add(Words(frost.First.ToString("MMM d", US), Theme.Display, 17, Theme.Ink));
                    column.Children.Add(HoneycombPanel.Note("as early as " + frost.FirstEarly.ToString("MMM d", US)));
                }
                column.Children.Add(HoneycombPanel.Note("A station " + frost.Station, 4));
                break;
        }
        return column;
    }

    /// <summary>One outlook's period and how its temperature and its rain and snow lean.</summary>
    static void Leanings(StackPanel column, Outlook outlook)
    {
        var period = Words(outlook.Period, Theme.Sans, 11, Theme.SoftInk, 3);
        period.FontWeight = FontWeights.SemiBold;
        column.Children.Add(period);
        column.Children.Add(Words(Leaning(outlook.Temperature, "warmer", "colder"), Theme.Sans, 12, Theme.Ink));
        column.Children.Add(Words(Leaning(outlook.Precipitation, "wetter", "drier"), Theme.Sans, 12, Theme.Ink));
    }

    /// <summary>How the odds lean, against what is usual.</summary>
    static string Leaning(Odds odds, string above, string below) => odds.Lean switch
    {
        Lean.Above => $"{odds.Chance}% odds {above} than usual",
        Lean.Below => $"{odds.Chance}% odds {below} than usual",
        Lean.Near => "Near normal",
        _ => "Equal chances either way",
    };

    static string Degrees(int? temperature) => temperature is { } t ? t.ToString(US) + "°" : "–";

    /// <summary>A PC card: its gauge, read again every little while it shows.</summary>
    void Gauges()
    {
        Sheet();
        Border gauge = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        void Read() => gauge.Child = Gauge();
        Read();
        Middle(gauge);
        if (picture) return;
        DispatcherTimer timer = new() { Interval = GaugeEvery };
        timer.Tick += (_, _) => Read();
        Loaded += (_, _) => timer.Start();
        Unloaded += (_, _) => timer.Stop();
    }

    /// <summary>What the PC card's gauge reads now.</summary>
    FrameworkElement Gauge()
    {
        switch (Widget.Gauge)
        {
            case PcView.Processor:
                return PcGauges.Processor() is { } load
                    ? Glance.Ring(load, Percent(load), "Processor", false)
                    : Column(Title("Processor"), HoneycombPanel.Note("Windows didn't say how busy it is."));
            case PcView.Memory:
                if (PcGauges.Memory() is not { Total: > 0 } memory) return Column(Title("Memory"), HoneycombPanel.Note("Windows didn't say how much is in use."));
                double used = (double)memory.Used / memory.Total;
                return Glance.Ring(used, Percent(used), $"Memory: {Bytes(memory.Used)} of {Bytes(memory.Total)}", false);
            case PcView.Network:
                var (down, up) = PcGauges.Network();
                return Column(Title("Network"),
                    Words("↓ " + Bytes(down) + "/s", Theme.Display, 19, Theme.Ink, 4),
                    Words("↑ " + Bytes(up) + "/s", Theme.Display, 19, Theme.Ink, 2),
                    HoneycombPanel.Note("coming in and going out", 4));
            case PcView.Drives:
                var column = Column(Title("Drives"));
                foreach (var drive in PcGauges.Drives().Take(4))
                {
                    column.Children.Add(Words($"{drive.Name}  {Bytes(drive.Free)} free of {Bytes(drive.Size)}", Theme.Sans, 11, Theme.Ink, 4, 2));
                    Grid bar = new() { Width = TextWidth - 20, Height = 6 };
                    bar.Children.Add(new Rectangle { RadiusX = 3, RadiusY = 3 }.Paint(Shape.FillProperty, Theme.Line));
                    bar.Children.Add(new Rectangle
                    {
                        RadiusX = 3, RadiusY = 3, HorizontalAlignment = HorizontalAlignment.Left,
                        Width = drive.Size > 0 ? (TextWidth - 20) * (drive.Size - drive.Free) / drive.Size : 0,
                    }.Paint(Shape.FillProperty, Theme.CoralSolid));
                    column.Children.Add(bar);
                }
                return column;
            default:
                if (PcGauges.Battery() is not { } power) return Column(Title("Power"), HoneycombPanel.Note("Windows didn't say."));
                if (power.Charge is not { } charge)
                    return Column(Title("Power"), Words(power.Plugged ? "Plugged in" : "On battery", Theme.Display, 17, Theme.Ink, 4), HoneycombPanel.Note("No battery to read"));
                string state = power.Charging ? "Charging" : power.Plugged ? "Plugged in"
                    : power.Left is { } left ? $"On battery, {(int)left.TotalHours} h {left.Minutes} min left" : "On battery";
                return Glance.Ring(charge / 100.0, charge.ToString(US) + "%", state, false);
        }
    }

    static string Percent(double share) => Math.Round(share * 100).ToString(US) + "%";

    /// <summary>A number of bytes in the unit that keeps it short: 1.5 GB, 820 KB.</summary>
    static string Bytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int unit = 0;
        while (bytes >= 1000 && unit < units.Length - 1) { bytes /= 1024; unit++; }
        return bytes.ToString(bytes < 10 && unit > 0 ? "0.#" : "0", US) + " " + units[unit];
    }

    /// <summary>A Daily inspiration card: today's words and their credit, with the gem, the sky,
    /// the sign or the numbers they come from, and a prompt's answer.</summary>
    FrameworkElement Inspired(DateOnly today)
    {
        var day = Inspiration.For(Widget.Sources, today, board.Birthday, board.GoalNames);
        var column = Column();
        // Nothing picked to show gives no words.
        if (day.Words is null)
        {
            column.Children.Add(HoneycombPanel.Note("Pick what it shows with the pencil."));
            return column;
        }
        if (day.Gem is { } gem) column.Children.Add(GemPicker(gem));
        else if (day.Sky is { } sky)
        {
            if (sky.Yours is { } yours) column.Children.Add(HoneycombPanel.Note("You: " + yours, 0, 2));
            column.Children.Add(HoneycombPanel.Note($"Sun in {sky.Sun} · Moon in {sky.Moon}", 0, 6));
        }
        else if (day.Sign is { } sign)
            column.Children.Add(HoneycombPanel.Note((sign.Yours ? "Your sign: " : "Today's sign: ") + sign.Sign + " · " + sign.Strength.Name, 0, 6));
        else if (day.NumberStrength is { } number)
        {
            column.Children.Add(Words(number.Number.ToString(US), Theme.Display, 26, Theme.Ink));
            column.Children.Add(HoneycombPanel.Note((number.Yours ? "Your Life Path: " : "Today's number: ") + number.Name + " · " + number.Strength.Name, 0, 6));
        }
        else if (day.Numbers is { } numbers)
        {
            column.Children.Add(Words(numbers.DayNumber.ToString(US), Theme.Display, 26, Theme.Ink));
            column.Children.Add(HoneycombPanel.Note(numbers.Personal ? "Your personal day" : "Today's number", 0, numbers.LifePathName is null ? 6 : 0));
            if (numbers.LifePathName is { } path) column.Children.Add(HoneycombPanel.Note($"Life Path {numbers.LifePath}: {path}", 0, 6));
        }
        var words = Words(day.Words, Theme.Display, 14.5, Theme.Ink);
        if (day.IsPrompt) words.FontStyle = FontStyles.Italic;
        column.Children.Add(words);
        string? credit = day.Reference ?? (day.Author is { } author ? author + (day.Work is { } work ? ", " + work : "") : null);
        if (credit is not null) column.Children.Add(HoneycombPanel.Note("— " + credit, 6));
        // Only an answer written today goes with today's prompt.
        if (day.IsPrompt && Widget.AnsweredOn == today && !string.IsNullOrWhiteSpace(Widget.Answer))
            column.Children.Add(Words(Widget.Answer.Trim(), Theme.Sans, 12.5, Theme.Ink, 6));
        return column;
    }

    /// <summary>The day's gem, ringed when its colors are the ones in use; a click takes its colors.</summary>
    FrameworkElement GemPicker(Gems.Gem gem)
    {
        var palette = Palette.ForGem(gem.Name);
        bool chosen = palette is not null && palette == Theme.Current;
        var ring = TryFindResource(Theme.Ink) as Brush ?? Brushes.Black;
        var art = GemArt.Draw(gem, new Point(GemSize * 1.5, GemSize * 1.5), GemSize, chosen, ring);
        art.Width = art.Height = GemSize * 3;
        art.HorizontalAlignment = HorizontalAlignment.Center;
        art.Margin = new Thickness(0, 0, 0, 6);
        if (picture || palette is null) return art;
        art.Cursor = Cursors.Hand;
        art.ToolTip = $"Use {gem.Name}'s colors ({(palette.Dark ? "dark" : "light")} look)";
        // The press is handled too, so it starts no drag and no double-click.
        art.MouseLeftButtonDown += (_, e) => e.Handled = true;
        art.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            board.PickGem?.Invoke(palette.Dark, gem.Name);
        };
        return art;
    }

    /// <summary>The card's picture, cropped to the card around its focus; null when it has none or it won't load.</summary>
    Rectangle? PhotoFill()
    {
        if (Photos.Load(Widget.Photo) is not { } image) return null;
        Rect crop = Photos.Crop(image.PixelWidth, image.PixelHeight, Comb.Width / Comb.Height, Widget.FocusX ?? 0.5, Widget.FocusY ?? 0.5);
        return new Rectangle
        {
            Fill = new ImageBrush(image) { Viewbox = crop, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Stretch = Stretch.Fill },
        };
    }

    /// <summary>Words over a picture: white, with a dark glow to stand out from it.</summary>
    static void OverPhoto(FrameworkElement words)
    {
        if (words is TextBlock one) one.Foreground = Brushes.White;
        else foreach (var text in LogicalTreeHelper.GetChildren(words).OfType<TextBlock>()) text.Foreground = Brushes.White;
        words.Effect = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 8, Opacity = 0.95, Color = Colors.Black };
    }

    /// <summary>The card's paper under everything else: the theme's, or the one given.</summary>
    void Sheet(Brush? paper = null)
    {
        Rectangle sheet = new();
        if (paper is not null) sheet.Fill = paper;
        else sheet.Paint(Shape.FillProperty, Theme.Paper);
        face.Children.Add(sheet);
    }

    /// <summary>Puts what the card says in its middle, shrunk to fit when it runs over.</summary>
    void Middle(FrameworkElement content)
    {
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        face.Children.Add(new Viewbox
        {
            Child = content, StretchDirection = StretchDirection.DownOnly,
            MaxWidth = Comb.Width - 28, MaxHeight = Comb.Height - 40,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
    }

    static StackPanel Column(params FrameworkElement[] parts)
    {
        StackPanel column = new() { Width = TextWidth };
        foreach (var part in parts) column.Children.Add(part);
        return column;
    }

    static TextBlock Words(string words, FontFamily font, double size, string ink, double top = 0, double bottom = 0, double left = 0) =>
        new TextBlock
        {
            Text = words, FontFamily = font, FontSize = size,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(left, top, 0, bottom),
        }.Paint(TextBlock.ForegroundProperty, ink);

    /// <summary>A card's name on one line, the whole of it in the tooltip.</summary>
    static TextBlock Title(string words)
    {
        var title = Words(Glance.Short(words), Theme.Sans, 13.5, Theme.Ink, 0, 4);
        title.FontWeight = FontWeights.SemiBold;
        title.TextWrapping = TextWrapping.NoWrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.ToolTip = words;
        return title;
    }

    /// <summary>A loose card: its edit border, and the pencil that opens the editor.</summary>
    void Loose()
    {
        Cursor = Cursors.SizeAll;
        Children.Add(new Path { Data = Comb.Card(-EditRoom), StrokeThickness = 2, StrokeDashArray = [4, 3], IsHitTestVisible = false }
            .Paint(Shape.StrokeProperty, Theme.CoralSolid));
        Button pencil = Theme.GlyphButton("\uE70F", "Change it");
        pencil.Width = pencil.Height = 24;
        pencil.FontSize = 11;
        SetLeft(pencil, Comb.Width - 44);
        SetTop(pencil, 44);
        // The editor opens once this click is over, as it does from the panel.
        pencil.Click += (_, e) => { e.Handled = true; Dispatcher.BeginInvoke(() => EditWindow.Open(Widget, board)); };
        Children.Add(pencil);
    }

    void Pressed(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            e.Handled = true;
            EndDrag();
            board.TogglePin(Widget);
            return;
        }
        // Only a loose card moves.
        if (!board.IsLoose(Widget)) return;
        pressedAt = PointToScreen(e.GetPosition(this));
        startedAt = window.ShownAt(Widget);
        CaptureMouse();
        e.Handled = true;
    }

    void Moved(object sender, MouseEventArgs e)
    {
        if (pressedAt is not { } from || !IsMouseCaptured) return;
        // Screen pixels, as the card's own position is kept.
        var moved = PointToScreen(e.GetPosition(this)) - from;
        if (ghost is null)
        {
            // A small slip of the hand is not a drag.
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The glow first, so the card's copy shows above it.
            glow = DragGhost.Glow();
            ghost = DragGhost.Of(Widget, window, this);
            Opacity = 0;
        }
        droppedAt = ((int)Math.Round(startedAt.X + moved.X), (int)Math.Round(startedAt.Y + moved.Y));
        snap = board.SnapFor(Widget, droppedAt.X, droppedAt.Y);
        glow!.MoveTo(snap?.X ?? Parked, snap?.Y ?? Parked);
        ghost.MoveTo(droppedAt.X, droppedAt.Y);
    }

    void Released(object sender, MouseButtonEventArgs e)
    {
        if (pressedAt is null) return;
        bool dragged = ghost is not null;
        EndDrag();
        if (!dragged) return;
        e.Handled = true;
        // Into the comb slot it snapped to, attached to the panel, or free where it was let go.
        Widget.Row = snap?.Row;
        Widget.Column = snap?.Column;
        Widget.X = snap?.X ?? droppedAt.X;
        Widget.Y = snap?.Y ?? droppedAt.Y;
        AppLog.Info(snap is null ? "Moved a card" : "Snapped a card beside the panel");
        board.Dropped(Widget);
    }

    /// <summary>Lets the mouse go and takes the drag's copies away.</summary>
    void EndDrag()
    {
        pressedAt = null;
        ghost?.Close();
        glow?.Close();
        ghost = glow = null;
        Opacity = 1;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }
}
