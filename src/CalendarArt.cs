/*
 * Builds the vector pictures for the panels: a year dial, a month landscape, a moon ring, a date
 * card, and digital and analog clocks, each on a gradient canvas the size of a panel with light
 * and dark palettes. Each public method starts from Sky, then layers shapes through small helpers
 * (Mark, Dot, Ring, Glow, Star, Text, Letter, MoonFace), so shapes added later sit on top. Dial
 * positions come from OnRing, which turns a fraction of a full turn into a point around Middle.
 * The two clocks register a DispatcherTimer through Ticking that rewrites their text and hands
 * while the canvas is loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SomedayDesk;

/// <summary>
/// The pictures on the panels, drawn as vector shapes on a canvas the size of a panel, in a
/// light and a dark version.
/// </summary>
internal static class CalendarArt
{
    /// <summary>
    /// Panel dimensions come from Comb, and every canvas, centering calculation and ring position
    /// below depends on them.
    /// </summary>
    private static readonly double Width = Comb.Width;
    private static readonly double Height = Comb.Height;
    /// <summary>
    /// The centre that OnRing, the clock hands and the centred text all measure from.
    /// </summary>
    private static readonly Point Middle = new(Comb.Width / 2.0, Comb.Height / 2.0);
    private static readonly FontFamily Serif = new("Georgia");
    /// <summary>
    /// Every date and number is formatted with this culture, so month letters, weekday names and
    /// AM/PM read the same whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");

    // The year is a dial of its days: stars are goals, ticks are days, the sun is today.
    private sealed record YearColors(
        Color Top, Color Bottom, Color Ink, Color Soft,
        Color Kept, Color Faint, Color Ring, Color Glow, Color Today, Color Star, Color Ahead);

    /// <summary>
    /// Fields are positional, in the record's order: Top, Bottom, Ink, Soft, Kept, Faint, Ring,
    /// Glow, Today, Star, Ahead.
    /// </summary>
    private static readonly YearColors LightYear = new(
        Rgb(230, 236, 248),
        Rgb(247, 224, 210),
        Rgb(46, 42, 64),
        Rgb(90, 82, 108),
        Rgb(224, 147, 42),
        Rgb(180, 171, 194),
        Rgb(156, 147, 174),
        Rgb(255, 194, 88),
        Rgb(245, 168, 46),
        Rgb(200, 122, 16),
        Rgb(63, 126, 184));

    private static readonly YearColors DarkYear = new(
        Rgb(29, 36, 68),
        Rgb(74, 59, 94),
        Rgb(251, 233, 200),
        Rgb(217, 201, 214),
        Rgb(246, 193, 92),
        Rgb(140, 128, 158),
        Rgb(176, 162, 190),
        Rgb(255, 215, 140),
        Rgb(255, 241, 200),
        Rgb(255, 224, 144),
        Rgb(169, 214, 232));

    // Month: the sky from top to bottom, and the ground below the horizon.
    private static readonly (Color Top, Color Bottom, Color Horizon) LightMonth = (
        Rgb(91, 108, 184), Rgb(244, 179, 142), Color.FromArgb(150, 59, 64, 122));
    private static readonly (Color Top, Color Bottom, Color Horizon) DarkMonth = (
        Rgb(34, 40, 88), Rgb(156, 94, 112), Color.FromArgb(176, 20, 24, 64));

    private static readonly Color MonthInk = Rgb(255, 244, 228);
    private static readonly Color MonthSoft = Rgb(255, 230, 210);

    private static readonly Color Sun = Rgb(255, 217, 122);
    private static readonly Color SunToday = Rgb(255, 241, 200);
    private static readonly Color SunGlow = Rgb(255, 215, 140);
    private static readonly Color CountdownRing = Rgb(200, 78, 62);
    private static readonly Color Gone = Rgb(255, 226, 176);

    // The moon's panel: the sky behind it, and the moon itself.
    private static readonly (Color Top, Color Bottom) LightMoonSky = (Rgb(70, 85, 156), Rgb(150, 134, 194));
    private static readonly (Color Top, Color Bottom) DarkMoonSky = (Rgb(18, 22, 54), Rgb(52, 46, 94));
    private static readonly Color MoonLit = Rgb(255, 244, 216);
    private static readonly Color MoonShade = Color.FromArgb(192, 30, 34, 72);
    private static readonly Color MoonGlow = Rgb(255, 240, 192);

    private const double YearRing = 64;
    private const double DayMark = 9;
    private const double LetterRing = 49;
    private const double Horizon = 128;
    private const double MonthMargin = 22;
    private const double HighestSun = 58;

    private const double MoonRing = 63;
    private const double MoonToday = 17;
    private const double FaceRing = 66;
    private const double HourHand = 34;
    private const double MinuteHand = 52;
    private const double SecondHand = 56;

    private static Color Rgb(byte r, byte g, byte b)
    {
        return Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// Turn 0 is straight up and the angle grows clockwise, because screen y grows downward. For
    /// example, turn 0.25 gives (Middle.X + radius, Middle.Y), and turn 0.5 gives the point
    /// straight below the middle.
    /// </summary>
    private static Point OnRing(double radius, double turn)
    {
        return new Point(Middle.X + radius * Math.Sin(2.0 * Math.PI * turn), Middle.Y - radius * Math.Cos(2.0 * Math.PI * turn));
    }

    public static Canvas Year(Calendar.Days days, DateOnly today, bool dark)
    {
        YearColors colors = dark ? DarkYear : LightYear;
        Canvas canvas = Sky(colors.Top, colors.Bottom);
        // Inclusive count of days in the span, so a span covering one whole year has 365 or 366
        // days.
        int count = days.To.DayNumber - days.From.DayNumber + 1;

        // Places a day at the middle of its own slice of the ring. With count 365 the first day
        // sits at 0.5/365 of a turn, so the first day and the last day never share the top.
        static double Turn(DateOnly day, int count, Calendar.Days days)
        {
            return (day.DayNumber - days.From.DayNumber + 0.5) / count;
        }

        // Days that have a goal, reached or ahead, get a star instead of a tick, and today gets
        // the sun, so none of these are drawn twice.
        HashSet<DateOnly> marked = days.Reached.Select(m => m.Day).Concat(days.Ahead.Select(m => m.Day)).ToHashSet();
        for (DateOnly day = days.From; day <= days.To; day = day.AddDays(1))
        {
            if (!marked.Contains(day) && day != today)
            {
                double turn = Turn(day, count, days);
                Point inner = OnRing(59.5, turn);
                Point outer = OnRing(59.5 + DayMark, turn);
                // Past days are coloured by time kept, and today and later days get a faint
                // ring-coloured tick.
                if (day < today)
                {
                    // A past day's mark is as firm as the time kept on it.
                    double kept = days.KeptOn(day);
                    // Opacity grows with the kept value: 0.5 gives 0.55 + 0.225 = 0.775 and 1
                    // gives full opacity. A day with nothing kept is drawn at 0.55 in the faint
                    // colour.
                    Mark(canvas, inner, outer, kept > 0 ? colors.Kept : colors.Faint,
                        kept > 0 ? 0.55 + 0.45 * kept : 0.55);
                }
                else
                {
                    Mark(canvas, inner, outer, colors.Ring, 0.3);
                }
            }
        }

        // Goals on the same day are grouped, so one star is drawn for the day and its tooltip
        // names every goal.
        foreach (IGrouping<DateOnly, Calendar.Mark> group in days.Reached.GroupBy(m => m.Day))
        {
            Point point = OnRing(YearRing, Turn(group.Key, count, days));
            Glow(canvas, point, 9, colors.Glow, 0.7);
            Star(canvas, point, 5, colors.Star, Tip(group, "reached"));
        }

        // Days that already carry a reached star are skipped here, so a coming-up star is never
        // stacked over it.
        foreach (IGrouping<DateOnly, Calendar.Mark> group in days.Ahead.GroupBy(m => m.Day)
                                                                .Where(g => !days.Reached.Any(m => m.Day == g.Key)))
        {
            Point point = OnRing(YearRing, Turn(group.Key, count, days));
            Star(canvas, point, 5, colors.Ahead, Tip(group, "coming up"));
        }

        // The sun is added after the stars so it sits on top of any star on the same spot.
        Point sun = OnRing(YearRing, Turn(today, count, days));
        Glow(canvas, sun, 11, colors.Glow, 0.9);
        Dot(canvas, sun, 4, colors.Today, 1, "Today, " + today.ToString("MMM d", US));

        for (int month = 1; month <= 12; month++)
        {
            // Each month's letter goes at the position of its 15th within the From..To span, which
            // puts it roughly mid-slice. "JFMAMJJASOND" is indexed by month - 1.
            DateOnly day = new(today.Year, month, 15);
            Letter(canvas, "JFMAMJJASOND"[month - 1].ToString(), OnRing(LetterRing, Turn(day, count, days)), 8.5, colors.Soft);
        }

        // The year and the sunrises still ahead in it, in the middle of the dial.
        Text(canvas, today.Year.ToString(US), Middle.Y - MonthMargin, 18, colors.Ink, true);
        int sunrises = Calendar.SunrisesAhead(today);
        Text(canvas, $"{sunrises:N0} {(sunrises == 1 ? "sunrise" : "sunrises")}", Middle.Y + 1, 10, colors.Soft);
        Text(canvas, "ahead", Middle.Y + 13, 10, colors.Soft);
        return canvas;
    }

    public static Canvas Month(Calendar.Days days, DateOnly today, bool dark)
    {
        (Color top, Color bottom, Color horizon) = dark ? DarkMonth : LightMonth;
        Canvas canvas = Sky(top, bottom);
        int sunsets = Calendar.SunsetsLeft(today);
        string name = today.ToString("MMMM", US);
        Text(canvas, sunsets == 1 ? "The last sunset" : $"{sunsets} sunsets left", 30, 14, MonthInk, true);
        Text(canvas, $"in {name}", 49, 10.5, MonthSoft);

        // The last day number in the span sets the month's length, and the days are spread so that
        // day 1 lands on the left margin and day `last` on the right margin.
        int last = days.To.Day;
        double step = (Width - 2 * MonthMargin) / (last - 1);
        double X(int day) { return MonthMargin + (day - 1) * step; }

        // The ground fills the panel from the horizon line down, in the translucent horizon
        // colour.
        Rectangle ground = new() { Width = Width, Height = Height - Horizon, Fill = new SolidColorBrush(horizon) };
        Canvas.SetTop(ground, Horizon);
        canvas.Children.Add(ground);
        canvas.Children.Add(new Line { X1 = 0, X2 = Width, Y1 = Horizon, Y2 = Horizon, Stroke = Solid(MonthSoft), StrokeThickness = 1, Opacity = 0.75 });

        // The days already lived lie below the horizon, a star where a goal was reached.
        ILookup<DateOnly, Calendar.Mark> reached = days.Reached.ToLookup(m => m.Day);
        // Only days before today go below the horizon, all on one row at y = 140, which is 12
        // below the horizon.
        for (int earlier = 1; earlier < today.Day; earlier++)
        {
            DateOnly day = new(today.Year, today.Month, earlier);
            Point at = new(X(earlier), 140);
            double kept = days.KeptOn(day);
            // A reached day shows a star and no dot. Other past days get a dot, plus a glow that
            // grows with kept time.
            if (reached.Contains(day))
            {
                Glow(canvas, at, 7, SunGlow, 0.8);
                Star(canvas, at, 4, SunToday, Tip(reached[day], "reached"));
            }
            else
            {
                if (kept > 0)
                {
                    Glow(canvas, at, 5, SunGlow, 0.35 + 0.5 * kept);
                }

                // Brighter when time was kept on the day, faint when not.
                Dot(canvas, at, 1.8, Gone, kept > 0 ? 0.9 : 0.4, day.ToString("ddd, MMM d", US));
            }
        }

        // The days to come as suns climbing toward the month's end, drawn from the last day
        // back to today so today's sun lies on top.
        ILookup<DateOnly, Calendar.Mark> ahead = days.Ahead.ToLookup(m => m.Day);
        // Drawn from the last day back to today, so today's sun is added last and lies above its
        // neighbours.
        for (int later = last; later >= today.Day; later--)
        {
            DateOnly day = new(today.Year, today.Month, later);
            // x runs from 0 at today to 1 at the month's last day. When today is the last day,
            // only today is drawn and x is set to 0, which avoids dividing by zero.
            double x = (last == today.Day) ? 0 : (double)(later - today.Day) / (last - today.Day);
            bool isToday = later == today.Day;
            // Later suns climb along Math.Pow(x, 0.8), which rises fastest near today. For
            // example, with last 30 and today the 10th, day 20 has x = 0.5, 0.5^0.8 ≈ 0.574, so y
            // ≈ 128 - 10 - 33.3 = 84.7. Today's own sun sits just above the horizon at 122.
            Point at = new(X(later), isToday ? Horizon - 6 : Horizon - 10 - HighestSun * Math.Pow(x, 0.8));
            if (isToday)
            {
                Glow(canvas, at, 14, SunGlow, 0.95);
            }

            string tip = isToday ? "Today's sunset" : day.ToString("ddd, MMM d", US);
            // A day with goals ahead replaces the plain date tooltip with the goals' names and the
            // date.
            if (ahead.Contains(day))
            {
                // Every goal falling that day, not the first alone.
                tip = string.Join(", ", ahead[day].Select(m => m.Name)) + ", " + day.ToString("MMM d", US);
            }

            Dot(canvas, at, isToday ? 4.5 : 2.6, isToday ? SunToday : Sun, 1, tip);
            if (ahead.Contains(day))
            {
                // The red countdown ring is 2.2 wider than the sun it circles, whichever size that
                // sun is.
                Ring(canvas, at, (isToday ? 4.5 : 2.6) + 2.2, CountdownRing, 1, 1.4);
            }
        }

        Text(canvas, Subtitle(days, today), 154, 10, MonthSoft);
        return canvas;
    }

    public static Canvas Moon(DateOnly today, bool dark)
    {
        (Color top, Color bottom) = dark ? DarkMoonSky : LightMoonSky;
        Canvas canvas = Sky(top, bottom);

        // The moon's cycle on a ring around the panel's middle, each day drawn in its phase.
        List<(DateOnly, Moon.Day)> cycle = SomedayDesk.Moon.Cycle(today, null);
        for (int i = 0; i < cycle.Count; i++)
        {
            (DateOnly day, Moon.Day moon) = cycle[i];
            // Entries are spaced evenly and in order around the ring, each at the middle of its
            // own slice, as on the year dial.
            Point at = OnRing(MoonRing, (i + 0.5) / cycle.Count);
            bool isToday = day == today;
            if (isToday)
            {
                Glow(canvas, at, 10, MoonGlow, 0.85);
            }

            string tip = day.ToString("ddd, MMM d", US) + ": " + Inspiration.PhaseName(moon.Phase).ToLowerInvariant() +
                         (moon.Name != null ? ", the " + moon.Name : "");
            // Today's face is drawn larger (5.2 against 4) as well as glowing.
            MoonFace(canvas, at, isToday ? 5.2 : 4, moon.Fraction, tip);
        }

        // Tonight's moon is drawn large above the middle, and its heading doubles as the face's
        // tooltip.
        Moon.Day tonight = SomedayDesk.Moon.On(today, null);
        Point mid = new(Middle.X, Middle.Y - 30);
        Glow(canvas, mid, 26, MoonGlow, 0.35);
        MoonFace(canvas, mid, MoonToday, tonight.Fraction, Inspiration.MoonHeading(tonight));
        Text(canvas, Inspiration.MoonHeading(tonight), Middle.Y - 8, 11.5, MonthInk, true);
        Text(canvas, Inspiration.MoonNote(tonight), Middle.Y + 8, 8.5, MonthSoft, false, 92);

        // The next turning point of the year, with its full name and date in the tooltip.
        Seasons.Next next = Seasons.After(today, null);
        // A Days value of 0 reads "today", 1 reads "tomorrow", and any other count reads "in N
        // days". The tooltip adds that many days to today to show the actual date.
        string when = next.Days == 0 ? "today" : next.Days == 1 ? "tomorrow" : $"in {next.Days} days";
        Text(canvas, ShortName(next.Marker) + " " + when, Middle.Y + 36, 8.5, MonthSoft).ToolTip =
            Seasons.Name(next.Marker) + ", " + today.AddDays(next.Days).ToString("dddd, MMMM d", US);
        return canvas;
    }

    /// <summary>
    /// The upcoming marker in the panel's own short words — the tooltip carries the full
    /// name and the actual date.
    /// </summary>
    private static string ShortName(Seasons.Marker marker)
    {
        // Any marker other than New Year's or the two solstices falls to the default arm and reads
        // "Equinox".
        return marker switch
        {
            Seasons.Marker.NewYear => "New Year's",
            Seasons.Marker.SummerSolstice or Seasons.Marker.WinterSolstice => "Solstice",
            _ => "Equinox",
        };
    }

    /// <summary>
    /// The moon by itself: <see cref="MoonFace"/> at its middle, without sky behind it.
    /// </summary>
    public static Canvas MoonAlone(double fraction, double radius)
    {
        // The canvas is exactly the disc's bounding square, and hit testing is off, so it passes
        // mouse input through and shows no tooltip.
        Canvas canvas = new() { Width = radius * 2, Height = radius * 2, IsHitTestVisible = false };
        MoonFace(canvas, new(radius, radius), radius, fraction, null);
        return canvas;
    }

    /// <summary>
    /// The moon in its phase: a shaded disc, and over it the lit part, bounded by the rim on
    /// one side and the curve of the terminator on the other.
    /// </summary>
    private static void MoonFace(Canvas canvas, Point at, double radius, double fraction, string tip)
    {
        // k scales the terminator's width. At fraction 0, k = 1 and the terminator lies on the
        // rim, so nothing is lit. At 0.25, k = 0, giving a straight terminator and the right half
        // lit. At 0.5, with side -1 and k = -1, the terminator reaches the opposite rim and the
        // full disc is lit. At 0.75 the left half is lit.
        double k = Math.Cos(2.0 * Math.PI * fraction);
        // Below half the cycle the rim half is on the right, and from half on it is on the left.
        double side = fraction < 0.5 ? 1 : -1;
        const int steps = 32;

        List<Point> rim = [];
        List<Point> limb = [];
        for (int i = 0; i <= steps; i++)
        {
            // Angles run from -π/2 to π/2, so each list goes from the top of the disc to the
            // bottom. Every terminator point is its rim point pulled toward the centre line by k.
            double angle = -Math.PI / 2 + Math.PI * i / steps;
            double y = at.Y + radius * Math.Sin(angle);
            double z = radius * Math.Cos(angle);
            rim.Add(new(at.X + side * z, y));
            limb.Add(new(at.X + side * k * z, y));
        }

        // Reversing the terminator points makes the outline go down the rim and back up the
        // terminator, closing one non-crossing lit region.
        limb.Reverse();
        PathFigure figure = new() { StartPoint = rim[0], IsClosed = true };
        figure.Segments.Add(new PolyLineSegment(rim.Skip(1).Concat(limb), true));

        // The shaded disc carries the tooltip, and the lit path above it has hit testing off so
        // the tooltip still shows over the lit part.
        Ellipse under = new() { Width = radius * 2, Height = radius * 2, Fill = Solid(MoonShade), Stroke = Solid(MoonLit), StrokeThickness = 0.4, Opacity = 0.9, ToolTip = tip };
        Canvas.SetLeft(under, at.X - radius);
        Canvas.SetTop(under, at.Y - radius);
        canvas.Children.Add(under);

        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Fill = Solid(MoonLit),
            Data = new PathGeometry([figure]),
            IsHitTestVisible = false
        });
    }

    private static void Mark(Canvas canvas, Point inner, Point outer, Color color, double opacity)
    {
        canvas.Children.Add(new Line { X1 = inner.X, Y1 = inner.Y, X2 = outer.X, Y2 = outer.Y, Stroke = Solid(color), StrokeThickness = 1, Opacity = opacity, IsHitTestVisible = false });
    }

    private static void Letter(Canvas canvas, string words, Point at, double size, Color color)
    {
        TextBlock text = new() { Text = words, FontFamily = Theme.Sans, FontSize = size, Foreground = Solid(color) };
        // Measuring with unlimited space gives the text's natural size, which is used to centre
        // the letter on the point instead of hanging it from its top-left corner.
        text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(text, at.X - text.DesiredSize.Width / 2);
        Canvas.SetTop(text, at.Y - text.DesiredSize.Height / 2);
        canvas.Children.Add(text);
    }

    private static string Subtitle(Calendar.Days days, DateOnly today)
    {
        // When goals lie ahead, the subtitle counts down to the first entry in Ahead. Otherwise it
        // counts the month's reached goals, and with neither it falls back to a fixed line.
        if (days.Ahead.Count > 0)
        {
            Calendar.Mark first = days.Ahead[0];
            int away = first.Day.DayNumber - today.DayNumber;
            return away == 0
                ? Shorten(first.Name) + " is today"
                : $"{Shorten(first.Name)} in {away} {(away == 1 ? "day" : "days")}";
        }

        if (days.Reached.Count > 0)
        {
            return days.Reached.Count == 1
                ? "A goal reached this month"
                : $"{days.Reached.Count} goals reached this month";
        }

        return "Make them count";
    }

    /// <summary>
    /// Names every goal in the group and takes the date from the first one. Callers pass marks
    /// grouped by day, so every mark in the group shares that date.
    /// </summary>
    private static string Tip(IEnumerable<Calendar.Mark> marks, string what)
    {
        List<Calendar.Mark> all = marks.ToList();
        return string.Join(", ", all.Select(m => m.Name)) + ": " + what + ", " + all[0].Day.ToString("ddd, MMM d", US);
    }

    private static string Shorten(string words)
    {
        // Names of up to 28 characters stay whole. A 29-character name becomes its first 27
        // characters, trailing spaces removed, and an ellipsis.
        return words.Length > 28 ? words[..27].TrimEnd() + "…" : words;
    }

    private static SolidColorBrush Solid(Color color)
    {
        return new(color);
    }

    /// <summary>
    /// Today: the weekday above the day, the month and year below.
    /// </summary>
    public static Canvas Today(DateTime now, bool dark)
    {
        YearColors colors = dark ? DarkYear : LightYear;
        Canvas canvas = Sky(colors.Top, colors.Bottom);
        // The glow is weaker in the dark palette, at 0.18 against 0.28, presumably so it does not
        // wash out the lighter dark-theme text.
        Glow(canvas, new(Middle.X, Middle.Y - 6), 70, colors.Glow, dark ? 0.18 : 0.28);
        Text(canvas, now.ToString("dddd", US), Middle.Y - 46, 12, colors.Soft);
        Text(canvas, now.Day.ToString(US), Middle.Y - 30, 44, colors.Ink, true);
        Text(canvas, now.ToString("MMMM yyyy", US), Middle.Y + 24, 11, colors.Soft);
        return canvas;
    }

    /// <summary>
    /// The hour: a face with no hands — the time written large, kept current once a second
    /// while it is shown, and the day and date below it.
    /// </summary>
    public static Canvas Digital(bool dark)
    {
        YearColors colors = dark ? DarkYear : LightYear;
        Canvas canvas = Sky(colors.Top, colors.Bottom);
        Glow(canvas, new(Middle.X, Middle.Y - 6), 70, colors.Glow, dark ? 0.18 : 0.28);

        // The time and the AM/PM designator are both bottom-aligned in a horizontal stack. The
        // margin lifts the small designator by 9 so it lines up near the baseline of the large
        // digits.
        TextBlock time = new()
        {
            FontFamily = Theme.Display,
            FontSize = 44,
            Foreground = Solid(colors.Ink),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        TextBlock half = new()
        {
            FontFamily = Theme.Sans,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Solid(colors.Kept),
            Margin = new(4, 0, 0, 9),
            VerticalAlignment = VerticalAlignment.Bottom
        };

        StackPanel digits = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        digits.Children.Add(time);
        digits.Children.Add(half);

        // A grid as wide as the panel centres the stack, because a canvas does not centre its
        // children by itself.
        Grid face = new() { Width = Width };
        face.Children.Add(digits);
        Canvas.SetTop(face, Middle.Y - 44);
        canvas.Children.Add(face);

        // Day and date start empty and are filled on the first call of the Ticking callback.
        TextBlock day = Text(canvas, "", Middle.Y + 14, 11, colors.Soft);
        TextBlock date = Text(canvas, "", Middle.Y + 29, 11, colors.Soft);

        Ticking(canvas, now =>
        {
            time.Text = now.ToString("h:mm", US);
            half.Text = now.ToString("tt", US);
            day.Text = now.ToString("dddd", US);
            date.Text = now.ToString("MMMM d", US);
        }, TimeSpan.FromSeconds(1));
        return canvas;
    }

    /// <summary>
    /// The time of day: a clock face with hour, minute and second hands, turning once a
    /// second while it is shown and stopped otherwise.
    /// </summary>
    public static Canvas Analog(bool dark)
    {
        YearColors colors = dark ? DarkYear : LightYear;
        Canvas canvas = Sky(colors.Top, colors.Bottom);
        Glow(canvas, Middle, 74, colors.Glow, dark ? 0.12 : 0.2);

        // Minute ticks, hours longer, quarters longest.
        for (int tick = 0; tick < 60; tick++)
        {
            bool hour = tick % 5 == 0;
            // Ticks at 0, 15, 30 and 45 are 10 long, the other five-minute ticks are 7, and the
            // rest are 3. Every tick ends at FaceRing and reaches inward by its length.
            double length = tick % 15 == 0 ? 10 : hour ? 7 : 3;
            Mark(canvas, OnRing(FaceRing - length, tick / 60.0), OnRing(FaceRing, tick / 60.0),
                hour ? colors.Ink : colors.Soft, hour ? 0.9 : 0.5);
        }

        // The date, above the middle of the face.
        TextBlock day = Text(canvas, "", Middle.Y - 36, 9, colors.Soft);

        // Each hand is drawn pointing at twelve, with a short tail of 15% of its length past the
        // centre, and turns about Middle through a RotateTransform whose angle the timer sets.
        Line Hand(double length, double thickness, Color color)
        {
            Line line = new()
            {
                X1 = Middle.X,
                Y1 = Middle.Y + length * 0.15,
                X2 = Middle.X,
                Y2 = Middle.Y - length,
                StrokeThickness = thickness,
                Stroke = Solid(color),
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false,
                RenderTransform = new RotateTransform(0, Middle.X, Middle.Y)
            };
            canvas.Children.Add(line);
            return line;
        }

        Line hours = Hand(HourHand, 5, colors.Ink);
        Line minutes = Hand(MinuteHand, 3.5, colors.Ink);
        Line seconds = Hand(SecondHand, 1.2, colors.Kept);
        // The centre dot is added after the hands so it covers where they meet.
        Dot(canvas, Middle, 4, colors.Kept, 1);

        Ticking(canvas, now =>
        {
            ((RotateTransform)hours.RenderTransform).Angle = (now.Hour % 12 + now.Minute / 60.0) * 30;
            ((RotateTransform)minutes.RenderTransform).Angle = (now.Minute + now.Second / 60.0) * 6;
            ((RotateTransform)seconds.RenderTransform).Angle = now.Second * 6;
            day.Text = now.ToString("ddd MMM d", US);
            canvas.ToolTip = now.ToString("h:mm tt, dddd, MMMM d", US);
        }, TimeSpan.FromSeconds(1));
        return canvas;
    }

    /// <summary>
    /// A panel that keeps time: shown now, then again at every interval while it is loaded,
    /// and stopped when it is unloaded or no longer on screen.
    /// </summary>
    private static void Ticking(Canvas canvas, Action<DateTime> show, TimeSpan every)
    {
        // Called once right away, so the panel shows the correct time even before it is loaded or
        // the timer has fired.
        show(DateTime.Now);
        // Background priority places the ticks below input and rendering work in the dispatcher
        // queue.
        DispatcherTimer timer = new(DispatcherPriority.Background) { Interval = every };
        timer.Tick += (_, _) =>
        {
            // A canvas that is no longer connected to a presentation source stops its own timer,
            // which covers cases where Unloaded is not raised.
            if (PresentationSource.FromVisual(canvas) == null)
            {
                timer.Stop();
            }
            else
            {
                show(DateTime.Now);
            }
        };
        // Loading redraws at once and then starts the timer, so a panel shown again after being
        // unloaded resumes with the current time instead of the old one.
        canvas.Loaded += (_, _) => { show(DateTime.Now); timer.Start(); };
        canvas.Unloaded += (_, _) => timer.Stop();
    }

    private static Canvas Sky(Color top, Color bottom)
    {
        // A gradient angle of 90 degrees runs the brush from top to bottom, so Top is the upper
        // colour of the panel.
        return new Canvas { Width = Width, Height = Height, Background = new LinearGradientBrush(top, bottom, 90) };
    }

    private static TextBlock Text(Canvas canvas, string words, double y, double size, Color color, bool serif = false, double? wrapWidth = null)
    {
        // Text spans the panel's width and is centred. Passing wrapWidth narrows the block and
        // turns on wrapping, and the block is still centred horizontally. The returned block lets
        // callers update its text later or attach a tooltip.
        TextBlock text = new()
        {
            Text = words,
            Width = wrapWidth ?? Width,
            TextWrapping = wrapWidth.HasValue ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Center,
            FontFamily = serif ? Serif : Theme.Sans,
            FontWeight = serif ? FontWeights.SemiBold : FontWeights.Normal,
            FontSize = size,
            Foreground = Solid(color)
        };
        Canvas.SetLeft(text, (Width - text.Width) / 2);
        Canvas.SetTop(text, y);
        canvas.Children.Add(text);
        return text;
    }

    private static void Dot(Canvas canvas, Point at, double radius, Color color, double opacity, string tip = null)
    {
        Ellipse dot = new() { Width = radius * 2, Height = radius * 2, Fill = Solid(color), Opacity = opacity, ToolTip = tip };
        Canvas.SetLeft(dot, at.X - radius);
        Canvas.SetTop(dot, at.Y - radius);
        canvas.Children.Add(dot);
    }

    private static void Ring(Canvas canvas, Point at, double radius, Color color, double opacity, double thickness)
    {
        Ellipse ring = new() { Width = radius * 2, Height = radius * 2, Stroke = Solid(color), StrokeThickness = thickness, Opacity = opacity, IsHitTestVisible = false };
        Canvas.SetLeft(ring, at.X - radius);
        Canvas.SetTop(ring, at.Y - radius);
        canvas.Children.Add(ring);
    }

    /// <summary>
    /// A light: a soft disc fading outward.
    /// </summary>
    private static void Glow(Canvas canvas, Point at, double radius, Color color, double strength)
    {
        // The centre alpha is 255 times strength and fades to fully transparent at the edge. For
        // example, strength 0.7 gives a centre alpha of 178.
        RadialGradientBrush brush = new(Color.FromArgb((byte)(255 * strength), color.R, color.G, color.B), Color.FromArgb(0, color.R, color.G, color.B));
        Ellipse halo = new() { Width = radius * 2, Height = radius * 2, Fill = brush, IsHitTestVisible = false };
        Canvas.SetLeft(halo, at.X - radius);
        Canvas.SetTop(halo, at.Y - radius);
        canvas.Children.Add(halo);
    }

    private static void Star(Canvas canvas, Point at, double radius, Color color, string tip)
    {
        System.Windows.Shapes.Path star = new() { Data = StarShape(at, radius), Fill = Solid(color), ToolTip = tip };
        canvas.Children.Add(star);
    }

    private static Geometry StarShape(Point at, double radius)
    {
        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            // Ten points alternate between the full radius and 0.42 of it, 36 degrees apart,
            // starting at the top, which gives a five-pointed star.
            for (int i = 0; i < 10; i++)
            {
                double angle = -Math.PI / 2 + i * Math.PI / 5;
                double length = i % 2 == 0 ? radius : radius * 0.42;
                Point point = new(at.X + length * Math.Cos(angle), at.Y + length * Math.Sin(angle));
                if (i == 0)
                {
                    // The figure is filled and closed, and its segments are not stroked, so only
                    // the fill shows.
                    context.BeginFigure(point, true, true);
                }
                else
                {
                    context.LineTo(point, false, false);
                }
            }
        }
        // Freezing makes the geometry unchangeable and cheaper to render.
        geometry.Freeze();
        return geometry;
    }
}
