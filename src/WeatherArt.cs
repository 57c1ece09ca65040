/*
 * Builds a small, fixed-size WPF drawing for one sky condition and a day or night flag, and
 * returns it as a canvas of shapes. A sun or moon is drawn first when the sky calls for one. A
 * cloud goes over it for every other sky, and a few rain, snow, storm or fog marks go below the
 * cloud. The helpers add shapes straight into the caller's canvas using the shared palette, so the
 * order of the calls is the order the shapes are painted.
 */
namespace SomedayDesk;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

/// <summary>
/// Draws weather as small vector art.
/// </summary>
internal static class WeatherArt
{
    // Flat palette.
    private static readonly Color Sun = Color.FromRgb(255, 200, 80);
    private static readonly Color Cloud = Color.FromRgb(245, 247, 250);
    private static readonly Color Edge = Color.FromRgb(154, 166, 180);
    private static readonly Color Grey = Color.FromRgb(201, 208, 218);
    private static readonly Color Drop = Color.FromRgb(74, 143, 216);
    private static readonly Color Bolt = Color.FromRgb(255, 184, 46);

    /// <summary>
    /// Every coordinate below is hand-placed inside this 50 by 40 box; the storm bolt's lowest
    /// point lands exactly on the bottom edge at y = 40.
    /// </summary>
    private const double Width = 50;
    private const double Height = 40;

    public static Canvas Draw(Weather.Sky sky, bool day)
    {
        // Turning off hit testing lets mouse input pass through the art to whatever element lies
        // beneath it.
        Canvas art = new()
        {
            Width = Width,
            Height = Height,
            IsHitTestVisible = false,
        };

        // Every sky but Clear gets a cloud, so PartlyCloudy draws both a sun or moon and a cloud.
        bool cloudy = sky != Weather.Sky.Clear;

        // The sun or moon is added before the cloud, so the cloud always paints over it. For
        // PartlyCloudy it is smaller and moved up-left to (17, 13) so it peeks out from behind.
        if (sky == Weather.Sky.Clear || sky == Weather.Sky.PartlyCloudy)
        {
            // With the larger radius 13 at (25, 20), the rays reach r + 6 = 19 from the centre.
            // That spans x 6 to 44 and y 1 to 39, which still fits the box.
            double r = sky == Weather.Sky.Clear ? 13 : 10;
            Point mid = sky == Weather.Sky.Clear
                ? new Point(25, 20)
                : new Point(17, 13);
            if (day)
            {
                SunAt(art, mid, r);
            }
            else
            {
                Canvas moon = CalendarArt.MoonAlone(0.13, r);
                // The moon canvas is offset by r on each axis, just as the sun disc is, so it is
                // placed relative to the same centre point.
                Canvas.SetLeft(moon, mid.X - r);
                Canvas.SetTop(moon, mid.Y - r);
                art.Children.Add(moon);
            }
        }

        // Only Clear gets here without a cloud, so it returns with just the sun or moon.
        if (!cloudy)
        {
            return art;
        }

        // Heavier skies get the darker grey; Snow, Fog and PartlyCloudy keep the light cloud
        // colour.
        Color color = sky is Weather.Sky.Cloudy or Weather.Sky.Rain
            or Weather.Sky.Storm
            ? Grey
            : Cloud;

        // Skies with marks beneath lift the cloud centre from y 22 to 15, so the cloud's base ends
        // near y 25 and leaves room below for the marks.
        bool low = sky is Weather.Sky.Rain or Weather.Sky.Snow
            or Weather.Sky.Storm or Weather.Sky.Fog;
        CloudAt(art, new Point(27, low ? 15 : 22), color);

        // Cloudy and PartlyCloudy match no case and draw the cloud alone.
        switch (sky)
        {
            case Weather.Sky.Rain:
                // Three drops lean left, running from x 18, 26, 34 at the top to 15, 23, 31 at the
                // bottom.
                for (int i = 0; i < 3; i++)
                {
                    art.Children.Add(new Line
                    {
                        X1 = 18 + i * 8,
                        Y1 = 28,
                        X2 = 15 + i * 8,
                        Y2 = 36,
                        Stroke = new SolidColorBrush(Drop),
                        StrokeThickness = 2,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                    });
                }
                break;

            case Weather.Sky.Snow:
                for (int i = 0; i < 3; i++)
                {
                    Ellipse flake = new()
                    {
                        Width = 4.5,
                        Height = 4.5,
                        Fill = Brushes.White,
                        Stroke = new SolidColorBrush(Edge),
                        StrokeThickness = 0.6,
                    };
                    Canvas.SetLeft(flake, 15 + i * 8);
                    // The middle flake sits lower than its neighbours to give a staggered pattern.
                    Canvas.SetTop(flake, i == 1 ? 33 : 29);
                    art.Children.Add(flake);
                }
                break;

            case Weather.Sky.Storm:
                art.Children.Add(new Polygon
                {
                    Points = new PointCollection
                    {
                        new(27, 25), new(21, 33), new(26, 33),
                        new(23, 40), new(32, 30), new(27, 30), new(30, 25),
                    },
                    Fill = new SolidColorBrush(Bolt),
                });
                break;

            case Weather.Sky.Fog:
                // This draws two bands: x 12 to 40 at y 30, then x 16 to 38 at y 35, so the lower
                // band is shorter and indented.
                for (int i = 0; i < 2; i++)
                {
                    art.Children.Add(new Line
                    {
                        X1 = 12 + i * 4,
                        Y1 = 30 + i * 5,
                        X2 = 40 - i * 2,
                        Y2 = 30 + i * 5,
                        Stroke = new SolidColorBrush(Grey),
                        StrokeThickness = 2.4,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                    });
                }
                break;
        }

        return art;
    }

    private static void SunAt(Canvas art, Point at, double r)
    {
        for (int i = 0; i < 8; i++)
        {
            // Steps of a quarter pi place eight rays 45 degrees apart. Because WPF's y axis points
            // down, they run clockwise from due east.
            double angle = i * Math.PI / 4;
            art.Children.Add(new Line
            {
                X1 = at.X + Math.Cos(angle) * (r + 2.5),
                Y1 = at.Y + Math.Sin(angle) * (r + 2.5),
                X2 = at.X + Math.Cos(angle) * (r + 6),
                Y2 = at.Y + Math.Sin(angle) * (r + 6),
                Stroke = new SolidColorBrush(Sun),
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
        }

        Ellipse disc = new()
        {
            Width = 2 * r,
            Height = 2 * r,
            Fill = new SolidColorBrush(Sun),
        };
        Canvas.SetLeft(disc, at.X - r);
        Canvas.SetTop(disc, at.Y - r);
        art.Children.Add(disc);
    }

    private static void CloudAt(Canvas art, Point at, Color color)
    {
        // Around a centre of (27, 22), the shapes are three circles centred at (18, 24), (28, 19)
        // and (38, 25) plus a rounded base spanning x 18 to 38. Outlining the group merges the
        // overlaps, so the edge stroke follows only the outer silhouette and not the inner circle
        // arcs.
        GeometryGroup cloud = new() { FillRule = FillRule.Nonzero };
        cloud.Children.Add(new EllipseGeometry(
            new Point(at.X - 9, at.Y + 2), 7.5, 7.5));
        cloud.Children.Add(new EllipseGeometry(
            new Point(at.X + 1, at.Y - 3), 10, 10));
        cloud.Children.Add(new EllipseGeometry(
            new Point(at.X + 11, at.Y + 3), 7, 7));
        cloud.Children.Add(new RectangleGeometry(
            new Rect(at.X - 9, at.Y + 1, 20, 9), 4, 4));

        art.Children.Add(new System.Windows.Shapes.Path
        {
            Data = cloud.GetOutlinedPathGeometry(),
            Fill = new SolidColorBrush(color),
            Stroke = new SolidColorBrush(Edge),
            StrokeThickness = 0.8,
        });
    }
}
