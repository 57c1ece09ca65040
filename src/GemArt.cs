/*
 * Builds a WPF Canvas picture of one gemstone from layered shapes, picking one of three styles by
 * the gem's name. Draw lays down a blurred shadow and, for a chosen gem, a white bloom and a ring.
 * It then hands the same canvas to Pearl, Cabochon or Faceted, which add the stone on top; later
 * children paint over earlier ones, so the order of Add calls is the stacking order. All geometry
 * is scaled by size around the point at, and colours are 0xRRGGBB values made lighter or darker
 * through Palette.Shift. Decorative layers have hit-testing turned off, leaving the stone's body
 * to take clicks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace SomedayDesk;

/// <summary>
/// A gemstone rendered by hand rather than drawn: a shaded silhouette and
/// highlight in the stone's own colour over a soft shadow.
/// </summary>
internal static class GemArt
{
    /// <summary>
    /// Gems drawn as smooth domes rather than cut facets; names must match Gem.Name exactly,
    /// including case and the apostrophe. Pearl is listed here too, but Draw catches it with its
    /// own branch first.
    /// </summary>
    static readonly HashSet<string> Domed = new(["Jade", "Pearl", "Moonstone", "Opal", "Turquoise",
        "Labradorite", "Lapis Lazuli", "Carnelian", "Tiger's Eye", "Onyx", "Malachite", "Jasper"]);

    /// <summary>
    /// at is the stone's centre and size its half-width, since facets span at.X ± size; chosen adds
    /// a bloom and a ring stroked with ring.
    /// </summary>
    public static Canvas Draw(Gems.Gem gem, Point at, double size, bool chosen, Brush ring)
    {
        var art = new Canvas();
        // The shadow goes first so everything else covers it: a flat blurred oval 1.05 size below
        // at, so size 20 gives radii 18 by 4, centred 21 px down.
        art.Children.Add(Ellipse(new Point(at.X, at.Y + size * 1.05), size * 0.9,
            size * 0.2, new SolidColorBrush(Color.FromArgb(85, 0, 0, 0)), blur: 3));

        if (chosen)
        {
            // The bloom fades from white at its centre to fully transparent, with a centre alpha
            // of 0x45 on a dark theme and 0xB0 otherwise.
            var bloom = new RadialGradientBrush(
                Color.FromArgb(Theme.IsDark ? (byte)0x45 : (byte)0xB0, 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255));
            art.Children.Add(Ellipse(new Point(at.X, at.Y), size * 1.7, size * 1.55, bloom));
            var hoop = new Ellipse { Width = size * 2.9, Height = size * 2.6,
                Stroke = ring, StrokeThickness = 1.6, IsHitTestVisible = false };
            // Left and top are half the hoop's width and height, which centres the ring on at.
            Canvas.SetLeft(hoop, at.X - size * 1.45);
            Canvas.SetTop(hoop, at.Y - size * 1.3);
            art.Children.Add(hoop);
        }

        // Pearl is tested before Domed because Domed also contains it; swapping the order would
        // draw pearls as cabochons.
        if (gem.Name == "Pearl")
            Pearl(art, gem.Color, at, size);
        else if (Domed.Contains(gem.Name))
            Cabochon(art, gem, at, size);
        else
            Faceted(art, gem.Color, at, size);
        return art;
    }

    // --- faceted: a classic cut stone of shaded facets ---

    static void Faceted(Canvas art, uint color, Point at, double size)
    {
        // P maps a point in stone units, with x from -1 to 1 and y from -0.72 to 1.05, to pixels
        // around at; with at (100,100) and size 20, P(0, 1.05) is the tip at (100,121).
        Point P(double x, double y) => new(at.X + x * size, at.Y + y * size);
        // Face fills one closed facet polygon through its corners in order and edges it with a
        // faint white seam; unlike the helper ellipses, these paths keep default hit-testing.
        void Face(uint rgb, params Point[] corners) => art.Children.Add(new Path
        {
            Data = new PathGeometry([new PathFigure(corners[0], [.. corners.Skip(1).Select(p => new LineSegment(p, true))], true)]),
            Fill = new SolidColorBrush(ColorOf(rgb)),
            Stroke = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
            StrokeThickness = 0.5, StrokeLineJoin = PenLineJoin.Round
        });

        // Shifts run from the table (+70) and left crown (+40) down to the right pavilion (-45),
        // so the light falls from the upper left.
        Face(Palette.Shift(color, 70), P(-0.5, -0.72), P(0.5, -0.72), P(0.32, -0.2), P(-0.32, -0.2));
        Face(Palette.Shift(color, 40), P(-0.5, -0.72), P(-0.32, -0.2), P(-1, -0.2));
        Face(Palette.Shift(color, 10), P(0.5, -0.72), P(1, -0.2), P(0.32, -0.2));
        Face(Palette.Shift(color, -5), P(-1, -0.2), P(-0.32, -0.2), P(0, 1.05));
        Face(Palette.Shift(color, 25), P(-0.32, -0.2), P(0.32, -0.2), P(0, 1.05));
        Face(Palette.Shift(color, -45), P(0.32, -0.2), P(1, -0.2), P(0, 1.05));
        // The outline, over the seams, so the join reads as one drawn object.
        var outline = new PathFigure(P(-0.5, -0.72), [.. new[] { P(0.5, -0.72), P(1, -0.2), P(0, 1.05), P(-1, -0.2) }.Select(p => new LineSegment(p, true))], true);
        // A transparent fill, rather than none, keeps the outline's interior hit-testable in WPF.
        art.Children.Add(new Path
        {
            Data = new PathGeometry([outline]),
            Stroke = new SolidColorBrush(ColorOf(Palette.Shift(color, -80))),
            StrokeThickness = 0.9, StrokeLineJoin = PenLineJoin.Round, Fill = Brushes.Transparent
        });
        // The star sits on the left half of the table; for size 20 its reach of 0.32 size is 6.4
        // px.
        Glint(art, P(-0.18, -0.5), size * 0.32);
    }

    // --- cabochon: a dome under a highlight ---

    static void Cabochon(Canvas art, Gems.Gem gem, Point at, double size)
    {
        // The dome is centred 0.12 size below at, on an oval of size by 0.8 size.
        var middle = new Point(at.X, at.Y + size * 0.12);
        // Gradient origin and centre sit up and left of the middle, so the lightest stop (+60)
        // lands there and the rim darkens to -45.
        var dome = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.35, 0.3), Center = new Point(0.42, 0.38),
            RadiusX = 0.7, RadiusY = 0.7,
            GradientStops =
            {
                new(ColorOf(Palette.Shift(gem.Color, 60)), 0),
                new(ColorOf(gem.Color), 0.55),
                new(ColorOf(Palette.Shift(gem.Color, -45)), 1)
            }
        };
        var outline = Ellipse(middle, size, size * 0.8, dome);
        // The body is the one layer here that takes hits, because Ellipse turns hit-testing off.
        outline.IsHitTestVisible = true;
        outline.Stroke = new SolidColorBrush(ColorOf(Palette.Shift(gem.Color, -70)));
        outline.StrokeThickness = 0.9;
        art.Children.Add(outline);

        var inside = new EllipseGeometry(middle, size, size * 0.8);
        if (gem.Name == "Opal")
            foreach (var (dx, dy, rgb) in new[] { (-0.35, .15, 0x6FD6B4u), (0.30, -0.15, 0xF29CC4u), (0.10, 0.40, 0x8AA9F0u), (-0.10, -0.35, 0xF4D27Au) })
            {
                // Each flash is a blurred oval at an offset in stone units, coloured from its
                // 0xRRGGBB value at alpha 176.
                var flash = Ellipse(new Point(middle.X + dx * size, middle.Y + dy * size),
                    size * 0.34, size * 0.26, new SolidColorBrush(Color.FromArgb(176, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)), blur: 2);
                // The clip is the stone's oval in the flash's own coordinates, so flashes near the
                // rim don't spill past it. It must follow Ellipse, which sets the Canvas position
                // that Moved reads; for middle (100,112) and size 20, the first flash sits at left
                // 86.2, top 109.8, so the clip centre is (13.8, 2.2).
                flash.Clip = Moved(inside, flash, middle, size);
                art.Children.Add(flash);
            }
        else if (gem.Name == "Labradorite")
        {
            // Labradorite gets one translucent blue sheen, offset down and right of the middle.
            art.Children.Add(Ellipse(new Point(middle.X + size * 0.1, middle.Y + size * 0.1),
                size * 0.7, size * 0.35, new SolidColorBrush(Color.FromArgb(144, 95, 176, 232)), blur: 3));
        }

        // The glint: one small hot ellipse up and to the left.
        art.Children.Add(Ellipse(new Point(middle.X - size * 0.32, middle.Y - size * 0.36),
            size * 0.34, size * 0.16, new SolidColorBrush(Color.FromArgb(192, 255, 255, 255)), blur: 1));
    }

    // --- pearl: a glowing ball under a hot glint ---

    static void Pearl(Canvas art, uint color, Point at, double size)
    {
        // The pearl is a circle of radius 0.88 size on the same lowered centre as a cabochon.
        var middle = new Point(at.X, at.Y + size * 0.12);
        // The sheen runs from white at the highlight, through the base colour, to a darker rim
        // that Palette.Mix blends with a fixed colour at 0.35.
        var sheen = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.35, 0.3), Center = new Point(0.45, 0.4),
            RadiusX = 0.65, RadiusY = 0.65,
            GradientStops =
            {
                new(Colors.White, 0),
                new(ColorOf(color), 0.5),
                new(ColorOf(Palette.Mix(Palette.Shift(color, -55), 0xC9A0A8, 0.35)), 1)
            }
        };
        var outline = Ellipse(middle, size * 0.88, size * 0.88, sheen);
        outline.IsHitTestVisible = true;
        outline.Stroke = new SolidColorBrush(ColorOf(Palette.Shift(color, -90)));
        outline.StrokeThickness = 0.9;
        art.Children.Add(outline);
        // The glint is smaller and whiter (alpha 224) than a cabochon's.
        art.Children.Add(Ellipse(new Point(middle.X - size * 0.30, middle.Y - size * 0.32),
            size * 0.22, size * 0.14, new SolidColorBrush(Color.FromArgb(224, 255, 255, 255)), blur: 1));
    }

    /// <summary>
    /// Draws a four-pointed star centred on at, with tips at reach along each axis pinched to inner
    /// corners 0.22 reach out on the diagonals; for reach 6.4 those corners sit about 1.4 px out.
    /// </summary>
    static void Glint(Canvas art, Point at, double reach) => art.Children.Add(new Path
    {
        Data = new PathGeometry([new PathFigure(new Point(at.X, at.Y - reach),
            [new LineSegment(new Point(at.X + reach * .22, at.Y - reach * .22), true),
             new LineSegment(new Point(at.X + reach, at.Y), true),
             new LineSegment(new Point(at.X + reach * .22, at.Y + reach * .22), true),
             new LineSegment(new Point(at.X, at.Y + reach), true),
             new LineSegment(new Point(at.X - reach * .22, at.Y + reach * .22), true),
             new LineSegment(new Point(at.X - reach, at.Y), true),
             new LineSegment(new Point(at.X - reach * .22, at.Y - reach * .22), true)], true)
        { IsFilled = true }]),
        Fill = new SolidColorBrush(Color.FromArgb(232, 255, 255, 255)),
        IsHitTestVisible = false
    });

    /// <summary>
    /// rx and ry are radii, so width and height double them, and the left and top offsets centre
    /// the shape on middle. Shapes come back non-hit-testable, and callers that need clicks switch
    /// it back on.
    /// </summary>
    static Ellipse Ellipse(Point middle, double rx, double ry, Brush fill, double blur = 0)
    {
        var shape = new Ellipse { Width = rx * 2, Height = ry * 2, Fill = fill, IsHitTestVisible = false };
        if (blur > 0)
            shape.Effect = new BlurEffect { Radius = blur };
        Canvas.SetLeft(shape, middle.X - rx);
        Canvas.SetTop(shape, middle.Y - ry);
        return shape;
    }

    // A clip for a highlight deep inside a stone: the stone's outline, in the flash's own coordinates.
    static Geometry Moved(EllipseGeometry inside, Ellipse flash, Point middle, double size)
        => new EllipseGeometry(
            new Point(middle.X - Canvas.GetLeft(flash), middle.Y - Canvas.GetTop(flash)),
            size, size * 0.8);

    /// <summary>
    /// Unpacks 0xRRGGBB into an opaque colour and ignores any top byte; 0x8B1E2D gives red 0x8B,
    /// green 0x1E and blue 0x2D.
    /// </summary>
    static Color ColorOf(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
