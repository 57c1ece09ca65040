namespace SomedayDesk;

/// <summary>What a card is. The numbers are stored in settings, so new kinds go at the end.</summary>
internal enum WidgetKind { Goal, Words, Photo, Countdown, Habits, Steps, Progress, Calendar, Weather, Pc, Reminders, Inspiration }

/// <summary>What a Time card shows.</summary>
internal enum CalendarSpan { Digital, Analog, Year, Month, Moon }

/// <summary>What a Weather card shows: the next hours, this week, days 8 to 14, the next 3 months, planting.</summary>
internal enum WeatherView { Hours, Week, Outlook, Season, Planting }

/// <summary>What a PC card shows.</summary>
internal enum PcView { Processor, Memory, Network, Drives, Power }

/// <summary>
/// One card on the desk: its kind, where it sits, and what each kind keeps.
/// </summary>
internal sealed class Widget
{
    /// <summary>
    /// 32 hex digits with no hyphens ("N" format), made fresh for each new Widget. It has a setter,
    /// so a stored id can replace it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public WidgetKind Kind { get; set; }

    /// <summary>What a text card says.</summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// The habits a Habits card keeps.
    /// </summary>
    public List<Habit> Habits { get; set; } = [];

    /// <summary>
    /// The reminders a Reminders card keeps.
    /// </summary>
    public List<Reminder> Reminders { get; set; } = [];

    /// <summary>
    /// The steps a Steps card keeps.
    /// </summary>
    public List<Step> Steps { get; set; } = [];

    /// <summary>
    /// Whether a tally card has reached its goal.
    /// </summary>
    public bool Reached { get; set; }

    /// <summary>
    /// When a tally card reached its goal.
    /// </summary>
    public DateOnly? ReachedOn { get; set; }

    /// <summary>
    /// A Goal card's photo.
    /// </summary>
    public string? Photo { get; set; }

    /// <summary>
    /// The point of the photo kept at the middle of the card (0–1).
    /// </summary>
    public double? FocusX { get; set; }

    /// <summary>See <see cref="FocusX" />.</summary>
    public double? FocusY { get; set; }

    /// <summary>
    /// Whether a goal card waits on the shelf rather than taking a front slot.
    /// </summary>
    public bool OnShelf { get; set; }

    /// <summary>
    /// A Calendar card's day.
    /// </summary>
    public DateOnly? Date { get; set; }

    /// <summary>
    /// A card's inspiration sources' bits.
    /// </summary>
    public InspirationSources Sources { get; set; }

    /// <summary>
    /// A card's typed answer; shown until cleared.
    /// </summary>
    public string? Answer { get; set; }

    /// <summary>
    /// When <see cref="Answer" /> was typed; cleared with it.
    /// </summary>
    public DateOnly? AnsweredOn { get; set; }

    public double Amount { get; set; }

    /// <summary>
    /// A Calendar card's span.
    /// </summary>
    public CalendarSpan Span { get; set; }

    /// <summary>
    /// A Weather card's facts to show.
    /// </summary>
    public WeatherView View { get; set; }

    /// <summary>
    /// A Computer card's gauges to show.
    /// </summary>
    public PcView Gauge { get; set; }

    /// <summary>
    /// A tally card's goal.
    /// </summary>
    public double Target { get; set; }

    /// <summary>
    /// The unit that goes with Target.
    /// </summary>
    public string? Unit { get; set; }

    /// <summary>
    /// Whether the card shows only today's things.
    /// </summary>
    public bool TodayOnly { get; set; }

    /// <summary>
    /// An explicit grid cell; null when the card has none.
    /// </summary>
    public int? Row { get; set; }

    /// <summary>
    /// The other half of Row's cell.
    /// </summary>
    public int? Column { get; set; }

    /// <summary>
    /// Where the card sits on the desk.
    /// </summary>
    public int X { get; set; }

    /// <summary>
    /// Pairs with X.
    /// </summary>
    public int Y { get; set; }
}
