using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SomedayDesk;

/// <summary>What a card says, when it cannot fit on one.</summary>
internal static class Glance
{
    private const double RingSize = 74, RingThickness = 7;
    private const double TrackOpacity = 0.4;

    /// <summary>Every pursuit with somewhere to be: dated ones because a date comes round,
    /// the rest by how far along they are.</summary>
    internal static IEnumerable<(string Text, double? Done, string Figure)> Goals(List<Widget> cards, DateOnly today)
    {
        // Dated ones come first: that is the question being asked here -- what is still ahead.
        foreach (var w in cards.Where(w => w.Kind == WidgetKind.Countdown && !w.Reached && w.Date >= today).OrderBy(w => w.Date))
        {
            // Never negative, since past dates are filtered out. A fixed culture keeps the
            // separator the same everywhere: 1234 gives "1,234 days".
            var d = w.Date!.Value.DayNumber - today.DayNumber;
            yield return (w.Text, null, d == 0 ? "Today!" : d == 1 ? "1 day" : d.ToString("N0", US) + " days");
        }

        foreach (var w in cards.Where(w => !w.Reached && (w.Kind is WidgetKind.Steps or WidgetKind.Progress))
                               .OrderByDescending(w => Tracking.Done(w)))
        {
            // A null Tracking.Done sorts last in the descending order and is drawn as 0.
            var fraction = Tracking.Done(w).GetValueOrDefault();
            var figure = w.Kind == WidgetKind.Steps
                ? $"{w.Steps.Count(s => s.Done)} of {w.Steps.Count}"
                : Tracking.Amount(w.Amount, w.Unit);
            yield return (w.Text, fraction, figure);
        }

        foreach (var w in cards.Where(w => w.Kind == WidgetKind.Goal && !w.Reached))
            yield return (w.Text, null, "someday");
    }

    /// <summary>A card's words cut down to their first line, trimmed.</summary>
    internal static string Short(string words) => words.Split('\n')[0].Trim();

    /// <summary>How far along, drawn as a ring with the figure inside it.</summary>
    internal static FrameworkElement Ring(double fraction, string middle, string caption, bool gold)
    {
        var face = new Grid { Width = RingSize, Height = RingSize, HorizontalAlignment = HorizontalAlignment.Center };

        face.Children.Add(Theme.Paint(new Ellipse { StrokeThickness = RingThickness, Opacity = TrackOpacity }
            , Shape.StrokeProperty, "SD.Line"));

        // Zero or negative shows only the faint track.
        if (fraction > 0)
        {
            // Gold is the colour of achievement; goal rings stay coral because they live
            // on a picker card next to others that are not done yet.
            var colour = gold ? "SD.Gold" : "SD.CoralSolid";
            // Close to full, draw a whole ellipse instead: an ArcSegment whose end lands on its
            // start renders nothing.
            if (fraction >= 0.999)
                face.Children.Add(Theme.Paint(new Ellipse { StrokeThickness = RingThickness }
                    , Shape.StrokeProperty, colour));
            else
                face.Children.Add(Theme.Paint(new System.Windows.Shapes.Path
                    {
                        Data = Arc(fraction), StrokeThickness = RingThickness,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    }
                    , Shape.StrokeProperty, colour));
        }

        face.Children.Add(Theme.Paint(new TextBlock
            {
                Text = middle, FontFamily = Theme.Display,
                FontSize = middle.Length > 4 ? 17 : 21,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            }
            , TextBlock.ForegroundProperty, "SD.Ink"));

        var panel = new StackPanel { Margin = new Thickness(0, 14, 0, 8) };
        panel.Children.Add(face);
        panel.Children.Add(Theme.Paint(new TextBlock
            {
                Text = caption, FontFamily = Theme.Sans, FontSize = 12.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            }
            , TextBlock.ForegroundProperty, "SD.SoftInk"));
        return panel;
    }

    private static Geometry Arc(double fraction)
    {
        // The stroke is centred on this radius, so the arc lines up with the track's inside
        // stroke: 74/2 - 7/2 = 33.5 around centre 37.
        var r = RingSize / 2 - RingThickness / 2;
        var centre = RingSize / 2;
        var angle = fraction * 2 * Math.PI;
        // Angles run clockwise from twelve o'clock. Example: 0.25 ends at (70.5, 37).
        var end = new Point(centre + r * Math.Sin(angle), centre - r * Math.Cos(angle));
        var figure = new PathFigure { StartPoint = new Point(centre, centre - r) };
        // isLargeArc is set past the halfway mark. Without it, WPF takes the shorter way round and
        // 0.75 would look like 0.25.
        figure.Segments.Add(new ArcSegment(end, new Size(r, r), 0,
            fraction > 0.5, SweepDirection.Clockwise, isStroked: true));
        return new PathGeometry([figure]);
    }

    private static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");
}
