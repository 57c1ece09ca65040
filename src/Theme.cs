/*
 * Builds the program's whole look from code. Use picks a light and a dark palette by name, and
 * Paint writes a frozen brush for each SD.* key into the application's resource dictionary. The
 * styles and helpers below refer to those keys through DynamicResource or SetResourceReference, so
 * a later Paint recolors every existing control without rebuilding it. The large backgrounds
 * (glows and linen) are drawn once per palette name, darkness and role, and are then shared from a
 * cache. Static styles are built when the type first initializes, in textual order, so the fonts
 * must be declared before the styles that read them. Use must run once Application.Current exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace SomedayDesk;

/// <summary>
/// The window's look, and nothing else. Colors live in the application's resources,
/// which are set anew on a change between light and dark; the controls below reach
/// them with DynamicResource.
/// </summary>
internal static class Theme
{
    /// <summary>
    /// The resource keys Paint writes. PillStyle and the other factories below spell the same keys
    /// as string literals, so renaming a key means changing both places.
    /// </summary>
    public const string Ink = "SD.Ink";
    public const string SoftInk = "SD.SoftInk";
    public const string Line = "SD.Line";
    public const string None = "SD.None";
    public const string Surface = "SD.Surface";
    public const string Header = "SD.Header";
    public const string Paper = "SD.Paper";
    public const string FieldBack = "SD.FieldBack";
    public const string Pill = "SD.Pill";
    public const string PillHover = "SD.PillHover";
    public const string PillPressed = "SD.PillPressed";
    public const string PillOn = "SD.PillOn";
    public const string Coral = "SD.Coral";
    public const string CoralHover = "SD.CoralHover";
    public const string CoralPressed = "SD.CoralPressed";
    public const string CoralSolid = "SD.CoralSolid";
    public const string Gold = "SD.Gold";
    public const string GoldInk = "SD.GoldInk";
    public const string CheckBorder = "SD.CheckBorder";
    public const string ChipQuiet = "SD.ChipQuiet";
    public const string Note = "SD.Note";
    public const string Problem = "SD.Problem";
    public const string ScreenOn = "SD.ScreenOn";
    public const string ScreenOff = "SD.ScreenOff";

    /// <summary>
    /// Paint sets this before it reads Current, so Current always agrees with the palette being
    /// painted.
    /// </summary>
    public static bool IsDark { get; private set; }

    /// <summary>
    /// Chooses between the stored light and dark palettes; Use can replace both of them.
    /// </summary>
    public static Palette Current => IsDark ? dark : light;

    /// <summary>
    /// These defaults hold only until Use replaces them with named palettes.
    /// </summary>
    private static Palette light = Palette.Light[0];
    private static Palette dark = Palette.DarkOnes[0];
    /// <summary>
    /// The palette last written to the resources. It is null before the first paint, so the first
    /// paint differs from it and raises Changed.
    /// </summary>
    private static Palette painted;

    /// <summary>
    /// Both palettes are resolved by name first, so that Paint's Current sees the new pair
    /// whichever appearance is chosen.
    /// </summary>
    public static void Use(Appearance appearance, string lightColors, string darkColors)
    {
        light = Palette.Named(lightColors, false);
        dark = Palette.Named(darkColors, true);
        Paint(appearance == Appearance.Dark);
    }

    /// <summary>
    /// Splits a 0xRRGGBB value with shifts and byte casts. For example, 0x123456 gives red 0x12,
    /// green 0x34 and blue 0x56, and the casts drop any bits above the low 24.
    /// </summary>
    private static Color Rgb(uint rgb, byte alpha = 255) =>
        Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// The brush is frozen so that a single instance can sit in the shared resources and be read by
    /// any element.
    /// </summary>
    private static Brush Solid(uint rgb, byte alpha = 255) => Frozen(new SolidColorBrush(Rgb(rgb, alpha)));

    /// <summary>
    /// Freezing makes the object read-only. The same instance is returned so that calls can be
    /// chained inline.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Raised when a paint puts up a different palette than the last one.
    /// </summary>
    public static event System.Action? Changed;

    /// <summary>
    /// The order matters here. IsDark is set first because Current reads it, and changed is taken
    /// before painted is overwritten. Each assignment replaces a dictionary entry, which makes
    /// every DynamicResource reference to that key resolve again.
    /// </summary>
    private static void Paint(bool isDark)
    {
        IsDark = isDark;
        Palette p = Current;
        // This compares with the palette painted last time, so repainting the same palette, for
        // example the same appearance again, raises no event.
        bool changed = painted != p;
        painted = p;
        ResourceDictionary r = Application.Current.Resources;
        r[None] = Brushes.Transparent;
        r[Ink] = Solid(p.Ink);
        r[SoftInk] = Solid(p.SoftInk);
        r[Line] = Solid(p.Line);
        // The body, the header and the sheet are the same glow, each in its own pair
        // of colors.
        r[Surface] = Fill(p, "surface", () => Glow(p.Middle, p.Edge, p));
        // Fill reuses the cached brush for this palette and role, so switching back to an earlier
        // palette draws no glow again.
        r[Header] = Fill(p, "header", () => Glow(p.HeaderMiddle, p.HeaderEdge, p));
        r[Paper] = Fill(p, "paper", () => Glow(p.PaperMiddle, p.PaperEdge, p));
        r[FieldBack] = Solid(p.Field);
        // A vertical gradient from the top color to the bottom color; see Sheen.
        r[Pill] = Sheen(p.PillTop, p.PillBottom);
        r[PillHover] = Sheen(p.PillHoverTop, p.PillHoverBottom);
        r[PillPressed] = Solid(p.PillPressed);
        r[PillOn] = Solid(p.PillOn);
        r[Coral] = Solid(p.Accent);
        r[CoralHover] = Solid(p.AccentHover);
        r[CoralPressed] = Solid(p.AccentPressed);
        r[CoralSolid] = Solid(p.AccentMark);
        r[CheckBorder] = Solid(p.CheckBorder);
        r[ChipQuiet] = Solid(p.ChipQuiet);
        // ScreenOn deliberately shares its color with CoralSolid: both come from the palette's
        // accent mark.
        r[ScreenOn] = Solid(p.AccentMark);
        r[ScreenOff] = Solid(p.ScreenOff);
        // These four colors do not come from the palette. Each is a fixed pair chosen only by
        // whether the palette is dark.
        r[Gold] = Solid(p.Dark ? 0xD4B36Au : 0xE8C66Eu);
        r[GoldInk] = Solid(p.Dark ? 0x2E2519u : 0x241B11u);
        r[Note] = Solid(p.Dark ? 0xA9D69Au : 0x1F4A26u);
        r[Problem] = Solid(p.Dark ? 0xF0907Eu : 0x7E2414u);
        // Raised last, so handlers find every key already holding the new brush.
        if (changed) Changed?.Invoke();
    }

    //
    // The backgrounds are painted once each and shared.
    //
    private static readonly Dictionary<(string, bool, string), Brush> fills = new();

    /// <summary>
    /// On a miss, make runs once and the assignment's value is returned, so the same brush comes
    /// back on every later call for that key. On a hit, make never runs.
    /// </summary>
    private static Brush Fill(Palette p, string which, Func<Brush> make) =>
        fills.TryGetValue((p.Name, p.Dark, which), out Brush brush)
            ? brush : fills[(p.Name, p.Dark, which)] = make();

    /// <summary>
    /// The note card's paper, drawn once per palette and shared.
    /// </summary>
    public static Brush CardPaper => Fill(Current, "card", () =>
        Linen(Current.Card, Current.Dark ? 0u : 0x5A4A30u, Current.Dark, Current.Dark ? 12 : 11));

    /// <summary>
    /// A soft radial glow from middle to edge, with a vignette and a highlight along
    /// the top, as one frozen brush.
    /// </summary>
    private static Brush Glow(uint middle, uint edge, Palette p)
    {
        // Three layers over one unit square: the palette glow, a corner shadow, and a top
        // highlight. Because the brush stretches the square over the whole element, the glow
        // follows the element's shape instead of tiling.
        bool dark = p.Dark;
        RectangleGeometry whole = new RectangleGeometry(new Rect(0, 0, 1, 1));
        DrawingGroup tile = new DrawingGroup();
        // The gradient is centred up and to the left at (0.3, 0.18). It passes the half-way mix of
        // middle and edge at 0.55 of its radius.
        tile.Children.Add(new GeometryDrawing(new RadialGradientBrush
        {
            Center = new Point(0.3, 0.18), GradientOrigin = new Point(0.3, 0.18),
            RadiusX = 1.0, RadiusY = 0.95,
            GradientStops =
            {
                new GradientStop(Rgb(middle), 0.0),
                new GradientStop(Rgb(Palette.Mix(middle, edge, 0.5)), 0.55),
                new GradientStop(Rgb(edge), 1.0),
            },
        }, null, whole));
        // A shadow toward the corners; its darkness is the palette's own.
        tile.Children.Add(new GeometryDrawing(new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5), GradientOrigin = new Point(0.5, 0.45),
            RadiusX = 0.8, RadiusY = 0.8,
            GradientStops =
            {
                new GradientStop(Rgb(0, 0), 0.6),
                new GradientStop(Rgb(dark ? 0u : p.Ink, dark ? (byte)80 : (byte)34), 1.0),
            },
        }, null, whole));
        // A highlight along the top edge.
        tile.Children.Add(new GeometryDrawing(new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(Rgb(0xFFFFFF, dark ? (byte)12 : (byte)56), 0.0), new GradientStop(Rgb(0xFFFFFF, 0), 0.22),
            },
        }, null, whole));
        // The absolute unit Viewbox matches the geometry's 0..1 square, and Stretch.Fill maps it
        // onto whatever size the element has.
        return Frozen(new DrawingBrush(tile) { Stretch = Stretch.Fill, Viewbox = new Rect(0, 0, 1, 1), ViewboxUnits = BrushMappingMode.Absolute });
    }

    /// <summary>
    /// An angle of 90 degrees runs the gradient from top to bottom.
    /// </summary>
    private static Brush Sheen(uint top, uint bottom) =>
        Frozen(new LinearGradientBrush(Rgb(top), Rgb(bottom), 90));

    /// <summary>
    /// The side of one linen tile, in device-independent units. The thread loop and the wrap logic
    /// assume this size.
    /// </summary>
    private const double LinenTile = 96;

    /// <summary>
    /// The linen every paper is woven from, one tile of baked strokes over a flat
    /// ground; cached, and repeated across the wall.
    /// </summary>
    public static Brush Linen(uint baseRgb, uint threadRgb, bool dark, int seed)
    {
        // A fixed seed makes the weave the same on every run. Every weave.Next call below consumes
        // the sequence in order, so adding, removing or reordering a call changes every later
        // stroke.
        Random weave = new Random(seed);
        // On dark grounds the white strokes' alphas are divided by 3. For example, Next(24, 52)
        // yields 24..51, which becomes 8..17.
        int damp = dark ? 3 : 1;
        DrawingGroup tile = new DrawingGroup();
        using (DrawingContext g = tile.Open())
        {
            // The flat ground goes under all the threads.
            g.DrawRectangle(Solid(baseRgb), null, new Rect(0, 0, LinenTile, LinenTile));
            // The threads, one pair every two pixels, with a light line beside them.
            for (double at = 0; at < LinenTile; at += 2)
            {
                g.DrawRectangle(Solid(threadRgb, (byte)weave.Next(12, 38)), null,
                    new Rect(0, at + 1, LinenTile, 0.8));
                g.DrawRectangle(Solid(threadRgb, (byte)weave.Next(8, 30)), null,
                    new Rect(at + 1, 0, 0.8, LinenTile));
                g.DrawRectangle(Solid(0xFFFFFF, (byte)(weave.Next(24, 52) / damp)),
                    null, new Rect(0, at, LinenTile, 0.7));
            }
            // A few slubs of thicker thread.
            for (int slubs = 0; slubs < 16; slubs++)
            {
                // Next(6) returns 0..5, so five slubs in six run across and one runs down.
                bool across = weave.Next(6) > 0;
                double along = weave.NextDouble() * LinenTile;
                // Snaps the slub to an even offset, 0..94, so it lies on the same rows as the
                // white lines.
                double at = Math.Floor(weave.NextDouble() * LinenTile / 2) * 2;
                // The length is 5 to just under 27 units, and the width is 1 to just under 1.8.
                double length = 5 + weave.NextDouble() * 22;
                double width = 1.0 + weave.NextDouble() * 0.8;
                Brush color = weave.Next(2) == 0
                    ? Solid(0xFFFFFF, (byte)(weave.Next(32, 56) / damp))
                    : Solid(threadRgb, (byte)weave.Next(14, 26));
                // drawn a second time a tile over when it runs past the edge, so the
                // strand reads the same wherever it falls in the tile
                for (int wrap = 0; wrap < 2; wrap++)
                {
                    // The first pass draws at along. The second pass shifts back one tile so that
                    // the overrun reappears from the opposite edge. For example, along 90 with
                    // length 10 reaches 100, and the second pass draws from -6 to 4.
                    double over = along - wrap * LinenTile;
                    Rect slub = across ? new Rect(over, at, length, width)
                                       : new Rect(at, over, width, length);
                    g.DrawRoundedRectangle(color, null, slub, width / 2, width / 2);
                    // A slub that ends within the tile needs only the first pass.
                    if (along + length <= LinenTile) break;
                }
            }
        }
        // The tile repeats every 96 units in both directions; see Tiled.
        return Tiled(tile, LinenTile, LinenTile);
    }

    /// <summary>
    /// The point at t on the cubic Bézier from a to d.
    /// </summary>
    private static Point Along(Point a, Point b, Point c, Point d, double t)
    {
        // The cubic Bernstein form: weights s³, 3s²t, 3st² and t³ for the four points. It gives a
        // at t = 0 and d at t = 1.
        double s = 1 - t;
        return new Point(
            s * s * s * a.X + 3 * s * s * t * b.X + 3 * s * t * t * c.X + t * t * t * d.X,
            s * s * s * a.Y + 3 * s * s * t * b.Y + 3 * s * t * t * c.Y + t * t * t * d.Y);
    }

    private static Vector Tangent(Point a, Point b, Point c, Point d, double t)
    {
        double s = 1 - t;
        // The derivative of Along's curve at t. It is a direction and speed, not a unit vector.
        return 3 * s * s * (b - a) + 6 * s * t * (c - b) + 3 * t * t * (d - c);
    }

    /// <summary>
    /// A leaf, its axis along x from 0 to size, turned by angle and moved to at.
    /// </summary>
    private static Geometry Leaf(Point at, double size, double angle)
    {
        // Two cubic curves mirrored about the x axis meet at 0 and at size. The path text is
        // formatted with the invariant culture so that decimals print with a point; a comma
        // separator would break the path syntax.
        double s = size;
        Geometry blade = Geometry.Parse(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"M 0,0 C {s * 0.28},{-s * 0.34} {s * 0.72},{-s * 0.32} {s},0 " +
            $"C {s * 0.72},{s * 0.32} {s * 0.28},{s * 0.34} 0,0 Z"));
        // The midrib is cut out of the blade rather than stroked along it.
        RectangleGeometry rib = new RectangleGeometry(new Rect(s * 0.12, -0.45, s * 0.7, 0.9));
        CombinedGeometry leaf = new CombinedGeometry(GeometryCombineMode.Exclude, blade, rib);
        TransformGroup moved = new TransformGroup();
        // A TransformGroup applies its children in order, so the leaf turns about its base at the
        // origin before it is moved to at.
        moved.Children.Add(new RotateTransform(angle));
        moved.Children.Add(new TranslateTransform(at.X, at.Y));
        leaf.Transform = moved;
        return leaf;
    }

    /// <summary>
    /// A spiral of one and a half turns that winds in toward its center.
    /// </summary>
    private static Geometry Tendril(Point at, double radius, bool clockwise)
    {
        // The spiral's centre lies radius below at, so the path starts at the top of its first
        // circle.
        PathFigure spiral = new PathFigure { StartPoint = at };
        PolyLineSegment line = new PolyLineSegment();
        const int steps = 28;
        for (int i = 1; i <= steps; i++)
        {
            double t = (double)i / steps;
            // With t from 1/28 to 1, the angle reaches 3π, which is one and a half turns. The sign
            // of the angle sets the direction.
            double angle = t * 1.5 * 2 * Math.PI * (clockwise ? 1 : -1);
            // The distance from the centre shrinks from the full radius toward a quarter of it at
            // t = 1.
            double reach = radius * (1 - 0.75 * t);
            line.Points.Add(new Point(at.X + Math.Sin(angle) * reach,
                                      at.Y + radius - Math.Cos(angle) * reach));
        }
        spiral.Segments.Add(line);
        PathGeometry path = new PathGeometry();
        path.Figures.Add(spiral);
        return path;
    }

    /// <summary>
    /// One tile of a drawing, repeated, frozen and cached.
    /// </summary>
    private static Brush Tiled(Drawing drawing, double width, double height)
    {
        // With absolute Viewport and Viewbox of the same size and no stretch, each tile is drawn
        // at exactly width by height units, starting from the element's top-left.
        DrawingBrush brush = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile, Stretch = Stretch.None,
            Viewport = new Rect(0, 0, width, height), ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, width, height),
            ViewboxUnits = BrushMappingMode.Absolute,
        };
        // The caching hint is set before freezing, because a frozen brush can no longer take
        // property changes.
        RenderOptions.SetCachingHint(brush, CachingHint.Cache);
        return Frozen(brush);
    }

    /// <summary>
    /// Tie an element's brush to a palette color, once; after that a change of colors
    /// repaints it and nothing else is asked to.
    /// </summary>
    public static T Paint<T>(this T element, DependencyProperty property, string key) where T : FrameworkElement
    {
        // The code equivalent of DynamicResource. Calling it again with another key replaces the
        // reference, which is how Field swaps border colors. It returns the element so that calls
        // can chain.
        element.SetResourceReference(property, key);
        return element;
    }

    //
    // Controls and styles.
    //
    public static readonly FontFamily Sans =
        new FontFamily("Segoe UI Variable Text, Segoe UI");

    public static readonly FontFamily Display =
        new FontFamily("Sitka Display, Georgia");

    /// <summary>
    /// The face titles are set in.
    /// </summary>
    public static readonly FontFamily Title = LoadTitle();

    public static readonly FontFamily Glyphs =
        new FontFamily("Segoe MDL2 Assets");

    /// <summary>
    /// This and the styles below are built at type initialization. PillStyle reads Sans, which is
    /// declared above them.
    /// </summary>
    public static readonly Style Button = PillStyle(
        typeof(Button), "SD.Pill", "SD.PillHover", "SD.PillPressed", "SD.Ink");

    public static readonly Style Toggle = PillStyle(
        typeof(ToggleButton), "SD.Pill", "SD.PillHover", "SD.PillPressed", "SD.Ink", on: "SD.PillOn");

    public static readonly Style Primary = MakePrimary();
    /// <summary>
    /// Transparent until hovered, when it takes the ordinary pill color.
    /// </summary>
    public static readonly Style Quiet = PillStyle(
        typeof(Button), "SD.None", "SD.Pill", "SD.PillPressed", "SD.SoftInk");
    /// <summary>
    /// The borderless style that GlyphButton gives its square buttons.
    /// </summary>
    private static readonly Style Corner = MakeCorner();
    public static readonly Style CheckBox = MakeCheckBox();
    public static readonly Style Choice = MakeChoice();
    public static readonly Style Tab = MakeTab();
    public static readonly Style ScrollBar = MakeScrollBar();
    public static readonly Style DateText = MakeDateText();

    /// <summary>
    /// Unchecked tabs are transparent with soft ink. The checked tab takes the plain pill color
    /// through on, and this trigger switches it to ink and semibold.
    /// </summary>
    private static Style MakeTab()
    {
        Style style = PillStyle(typeof(RadioButton), "SD.None", "SD.Pill", "SD.PillPressed", "SD.SoftInk",
            on: "SD.Pill", fontSize: 14.5);
        style.Triggers.Add(new Trigger
        {
            Property = ToggleButton.IsCheckedProperty, Value = true,
            Setters =
            {
                new Setter(Control.ForegroundProperty, Res("SD.Ink")),
                new Setter(Control.FontWeightProperty, FontWeights.SemiBold),
            },
        });
        return style;
    }

    private static Style MakeCheckBox()
    {
        // The row's transparent background makes the gaps between the box and the text take clicks
        // too.
        FrameworkElementFactory row = new FrameworkElementFactory(typeof(DockPanel));
        row.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        // The names "box" and "tick" are what the triggers' setters target below.
        FrameworkElementFactory box = new FrameworkElementFactory(typeof(Border), "box");
        box.SetValue(FrameworkElement.WidthProperty, 18d);
        box.SetValue(FrameworkElement.HeightProperty, 18d);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
        box.SetResourceReference(Border.BorderBrushProperty, "SD.CheckBorder");
        box.SetResourceReference(Border.BackgroundProperty, "SD.FieldBack");
        box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 9, 0));
        box.SetValue(DockPanel.DockProperty, Dock.Left);
        FrameworkElementFactory tick = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path), "tick");
        // The tick's coordinates lie within the 18-unit box.
        tick.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 3.5,8.5 L 7,12 L 13.5,4.5"));
        tick.SetValue(Shape.StrokeProperty, Brushes.White);
        tick.SetValue(Shape.StrokeThicknessProperty, 2.2);
        tick.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
        tick.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
        tick.SetValue(Shape.StrokeLineJoinProperty, PenLineJoin.Round);
        // The tick stays collapsed until the IsChecked trigger shows it.
        tick.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        box.AppendChild(tick);
        row.AppendChild(box);
        FrameworkElementFactory words = new FrameworkElementFactory(typeof(ContentPresenter));
        words.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        row.AppendChild(words);
        ControlTemplate template = new ControlTemplate(typeof(CheckBox)) { VisualTree = row };
        // Hover and keyboard focus only recolor the box's border. Checking it also fills the box,
        // which the white tick needs for contrast.
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsMouseOverProperty, Value = true,
            Setters = { new Setter(Border.BorderBrushProperty, Res("SD.CoralSolid"), "box") },
        });
        template.Triggers.Add(new Trigger
        {
            Property = ToggleButton.IsCheckedProperty, Value = true,
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res("SD.CoralSolid"), "box"),
                new Setter(Border.BorderBrushProperty, Res("SD.CoralSolid"), "box"),
                new Setter(UIElement.VisibilityProperty, Visibility.Visible, "tick"),
            },
        });
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsKeyboardFocusedProperty, Value = true,
            Setters = { new Setter(Border.BorderBrushProperty, Res("SD.CoralSolid"), "box") },
        });
        Style style = new Style(typeof(CheckBox));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Res("SD.Ink")));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, Sans));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 14.5));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        // No dashed focus rectangle is drawn; the focus trigger's coral border shows focus
        // instead.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        return style;
    }

    /// <summary>
    /// A DynamicResourceExtension used as a setter value makes each styled element resolve the key
    /// itself, so it follows later repaints.
    /// </summary>
    private static DynamicResourceExtension Res(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// The date field's text box, without a frame of its own, in the window's ink and font.
    /// </summary>
    private static Style MakeDateText()
    {
        // The template part must be named PART_ContentHost, because the text box places its
        // editing area in the element with that name.
        FrameworkElementFactory host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        Style style = new Style(typeof(DatePickerTextBox));
        style.Setters.Add(new Setter(Control.TemplateProperty,
            new ControlTemplate(typeof(DatePickerTextBox)) { VisualTree = host }));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Res("SD.Ink")));
        style.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, Res("SD.Ink")));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, Sans));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 15.0));
        return style;
    }

    private static Style MakeChoice()
    {
        // Choices look like ordinary pills, and the checked one takes the palette's PillOn color.
        Style style = PillStyle(typeof(RadioButton), "SD.Pill", "SD.PillHover", "SD.PillPressed",
            "SD.Ink", on: "SD.PillOn", fontSize: 13.5);
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 7, 8, 8)));
        return style;
    }

    private static Style MakePrimary()
    {
        // The accent pill. Its white foreground setter is added after the ink one.
        Style style = PillStyle(typeof(Button), "SD.Coral", "SD.CoralHover", "SD.CoralPressed", "SD.Ink");
        style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        return style;
    }

    private static Style MakeCorner()
    {
        // Zero padding keeps a glyph centred in GlyphButton's 28-unit square.
        Style style = PillStyle(typeof(Button), "SD.None", "SD.Pill", "SD.PillPressed", "SD.Ink",
            fontSize: 10.5);
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        return style;
    }

    /// <summary>
    /// The title face, loaded from the Fonts folder beside the program; where its file is
    /// missing, the display face.
    /// </summary>
    private static FontFamily LoadTitle()
    {
        // The Fonts folder beside the executable. The trailing separator makes the Uri name a
        // folder, so "./#..." finds the family among its files. The names after the comma are
        // fallbacks.
        string fonts = Path.Combine(AppContext.BaseDirectory, "Fonts");
        // Only the file's presence is checked. If it is absent, titles use the display face.
        return File.Exists(Path.Combine(fonts, "GreatVibes-Regular.ttf"))
            ? new FontFamily(new Uri(fonts + Path.DirectorySeparatorChar), "./#Great Vibes, Sitka Display, Georgia")
            : Display;
    }

    /// <summary>
    /// The color of the window's and the pills' shadows.
    /// </summary>
    public static readonly Color ShadowColor = Color.FromRgb(0x10, 0x22, 0x14);

    /// <summary>
    /// The title font's credit, with links to its license and to the third-party notices.
    /// </summary>
    public static TextBlock FontCredit(TextBlock block)
    {
        // Setting Text clears the earlier content, so repeated calls do not pile up inlines.
        block.Text = "";
        block.Inlines.Add("Title font: Great Vibes, by the Great Vibes Pro Project Authors, under the ");
        block.Inlines.Add(FileLink("SIL Open Font License", "Open the font's license",
            "Fonts", "GreatVibes-OFL.txt"));
        block.Inlines.Add(". ");
        block.Inlines.Add(FileLink("Third-party notices", "Open the licenses of the parts SomedayDesk is built with",
            "ThirdPartyNotices.txt"));
        return block;
    }

    /// <summary>
    /// Open an address or a file with the shell; a failure is logged, not thrown.
    /// </summary>
    public static void OpenAddress(string target)
    {
        // UseShellExecute lets the shell open web addresses and documents with their default
        // handlers. Only the two exception types listed are logged; any others still propagate.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        { BravoTra.Diagnostics.AppLog.Warn($"Opening {target}: {ex.Message}"); }
    }

    /// <summary>
    /// The license and the privacy policy, as links.
    /// </summary>
    public static TextBlock LegalLinks(TextBlock block)
    {
        // Setting Text clears the block first, as in FontCredit.
        block.Text = "";
        block.Inlines.Add(FileLink("License", "Open SomedayDesk's license agreement", "LICENSE.txt"));
        block.Inlines.Add(" · ");
        block.Inlines.Add(OpenLink("Privacy", "Open SomedayDesk's privacy policy in your browser", PrivacyUrl));
        return block;
    }

    /// <summary>
    /// A link to a file this program put next to itself.
    /// </summary>
    private static Hyperlink FileLink(string words, string tip, params string[] path) =>
        OpenLink(words, tip, Path.Combine([AppContext.BaseDirectory, .. path]));

    /// <summary>
    /// The privacy policy's address.
    /// </summary>
    public const string PrivacyUrl = "https://vendor.example/somedaydesk/privacy/";

    /// <summary>
    /// The maker's site.
    /// </summary>
    public const string CompanyUrl = "https://vendor.example/";

    /// <summary>
    /// The guide's address.
    /// </summary>
    public const string GuideUrl = "https://vendor.example/somedaydesk/guide/";

    /// <summary>
    /// A 20-unit radius rounds the ends of any pill up to 40 units tall. ShadowRoom is also the
    /// pills' horizontal padding.
    /// </summary>
    private const double PillRadius = 20;
    private const double WindowRadius = 18;
    private const double ShadowRoom = 14;
    public const double FrameRoom = 28;

    internal static Hyperlink OpenLink(string words, string tip, string target)
    {
        // The foreground is tied to Ink so the link follows palette changes instead of keeping the
        // default hyperlink color.
        Hyperlink link = new Hyperlink(new Run(words)) { ToolTip = tip };
        link.SetResourceReference(TextElement.ForegroundProperty, Ink);
        // The link opens its target through OpenAddress in its own Click handler, so a failure is
        // logged.
        link.Click += (_, _) => OpenAddress(target);
        return link;
    }

    /// <summary>
    /// Strips the control's own frame and wraps it in a themed border. The caller must place the
    /// returned Border, not the control, and the control must not already have a parent.
    /// </summary>
    public static Border Field(Control box)
    {
        box.BorderThickness = new Thickness(0);
        box.Background = Brushes.Transparent;
        box.Paint(Control.ForegroundProperty, "SD.Ink");
        if (box is TextBox text) text.Paint(TextBoxBase.CaretBrushProperty, "SD.Ink");
        box.FontFamily = Sans;
        box.Padding = new Thickness(2, 1, 2, 1);
        // The border takes over the control's margin here, and the control's own margin is zeroed
        // below, so the spacing does not double.
        Border field = new Border
        {
            BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 7, 10, 7), Margin = box.Margin, Child = box,
        }.Paint(Border.BackgroundProperty, "SD.FieldBack")
         .Paint(Border.BorderBrushProperty, "SD.Line");
        box.Margin = new Thickness(0);
        // Focus swaps the border's resource key, so the colors still track palette changes.
        box.GotKeyboardFocus += (_, _) => field.Paint(Border.BorderBrushProperty, "SD.CoralSolid");
        box.LostKeyboardFocus += (_, _) => field.Paint(Border.BorderBrushProperty, "SD.Line");
        return field;
    }

    public static TextBlock Label(string words) => new TextBlock
    {
        Text = words, FontFamily = Sans, FontSize = 14, FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 6),
    }.Paint(TextBlock.ForegroundProperty, "SD.SoftInk");

    public static TextBlock Section(string words) => new TextBlock
    {
        Text = words, FontFamily = Display, FontSize = 16, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(18, 2, 0, 7),
    }.Paint(TextBlock.ForegroundProperty, "SD.Ink");

    public static TextBlock Hint(string words) => new TextBlock
    {
        Text = words, FontFamily = Sans, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
    }.Paint(TextBlock.ForegroundProperty, "SD.SoftInk");

    /// <summary>
    /// A button that opens a list of choices under itself and shows the one picked.
    /// </summary>
    public static Button Chooser(string[] choices, int chosen, Action<int> picked,
        string tip, double fontSize = 12.5, string? label = null)
    {
        // The ?? operator reads choices[chosen] only when no label is given, so chosen must be a
        // valid index only in that case. A given label stays fixed after a pick.
        Button button = new Button
        {
            Content = (label ?? choices[chosen]) + "  ▾", Style = Button,
            FontSize = fontSize, Padding = new Thickness(10, 3, 10, 4), ToolTip = tip,
        };
        // A popped-up list is not a child of the window's tree, so a screen reader that
        // walks from the focused control finds only this button: it must announce like
        // the control it is, not like its bare current value.
        System.Windows.Automation.AutomationProperties.SetName(button, tip);
        StackPanel column = new StackPanel { Margin = new Thickness(4) };
        // StaysOpen false closes the list on a click elsewhere. AllowsTransparency lets the
        // rounded corners show.
        Popup popup = new Popup
        {
            PlacementTarget = button, Placement = PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true,
            Child = new Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1.5), Child = column,
            }.Paint(Border.BackgroundProperty, "SD.Surface")
             .Paint(Border.BorderBrushProperty, "SD.Line"),
        };
        for (int i = 0; i < choices.Length; i++)
        {
            // A copy of the loop index. Every handler would otherwise capture the single shared i,
            // which ends at choices.Length.
            int at = i;
            Button choice = new Button
            {
                Content = choices[i], Style = Quiet, FontSize = fontSize,
                Padding = new Thickness(10, 4, 10, 5),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            choice.Click += (_, _) =>
            {
                // The list closes and the caption updates before the callback runs, so the
                // callback sees the button already showing its new choice.
                popup.IsOpen = false;
                button.Content = (label ?? choices[at]) + "  ▾";
                picked(at);
            };
            column.Children.Add(choice);
        }
        button.Click += (_, _) => popup.IsOpen = true;
        return button;
    }

    /// <summary>
    /// A field with its prompt behind it: the prompt draws where the text would go
    /// and is gone the moment the field is not empty.
    /// </summary>
    public static Border HintedField(TextBox box, string hint)
    {
        // Hit testing is off so clicks on the prompt reach the text box underneath.
        TextBlock words = new TextBlock
        {
            Text = hint, IsHitTestVisible = false, Margin = new Thickness(4, 1, 0, 0),
            FontSize = box.FontSize, FontFamily = Sans, VerticalAlignment = VerticalAlignment.Center,
        }.Paint(TextBlock.ForegroundProperty, "SD.SoftInk");
        // Hides the prompt as soon as the text is not empty. The event arguments are not read,
        // which is why the first call passes null.
        void Sync(object _, TextChangedEventArgs e) =>
            words.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += Sync;
        // Run once now so a box that already holds text starts without its prompt.
        Sync(box, null!);
        Border frame = Field(box);
        Grid layers = new Grid();
        // The box is taken out of the border before it goes into the grid, because an element can
        // have only one parent. In the grid, the prompt is added second and draws over the box in
        // the same cell.
        frame.Child = null;
        layers.Children.Add(box);
        layers.Children.Add(words);
        frame.Child = layers;
        System.Windows.Automation.AutomationProperties.SetName(box, hint);
        return frame;
    }

    /// <summary>
    /// A date field that says what it is for while it's empty.
    /// </summary>
    public static Border HintedDate(DatePicker day, string hint, double fontSize)
    {
        TextBlock words = new TextBlock
        {
            Text = hint, IsHitTestVisible = false, FontSize = fontSize, FontFamily = Sans,
            Margin = new Thickness(5, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        }.Paint(TextBlock.ForegroundProperty, "SD.SoftInk");
        // Keyed on SelectedDate instead of text, so the prompt shows whenever no date is selected.
        void Sync(object _, SelectionChangedEventArgs e) =>
            words.Visibility = day.SelectedDate is null ? Visibility.Visible : Visibility.Collapsed;
        day.SelectedDateChanged += Sync;
        Sync(day, null!);
        Border frame = Field(day);
        Grid layers = new Grid();
        frame.Child = null;
        layers.Children.Add(day);
        layers.Children.Add(words);
        frame.Child = layers;
        return frame;
    }

    /// <summary>
    /// A square button showing one glyph, its tip also its accessible name.
    /// </summary>
    public static Button GlyphButton(string glyph, string tip)
    {
        // Fixed at 28 by 28 in the borderless Corner style.
        Button button = new Button
        {
            Content = glyph, ToolTip = tip, FontFamily = Glyphs,
            Width = 28, Height = 28, Style = Corner,
        };
        System.Windows.Automation.AutomationProperties.SetName(button, tip);
        return button;
    }

    /// <summary>
    /// Turns a window into a borderless, rounded frame with its own title bar and shadow.
    /// AllowsTransparency can only be set before the window is first shown, so this must run before
    /// Show.
    /// </summary>
    public static void Frame(Window window, string title, UIElement body,
        Action? close = null)
    {
        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = true;
        window.Background = Brushes.Transparent;
        window.FontFamily = Sans;
        window.Paint(Control.ForegroundProperty, "SD.Ink");
        window.Title = title;
        TextBlock name = new TextBlock
        {
            Text = title, FontFamily = Display, FontSize = 19, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(22, 0, 0, 0),
        }.Paint(TextBlock.ForegroundProperty, "SD.Ink");
        Button closing = GlyphButton("\uE8BB", "Close");
        closing.HorizontalAlignment = HorizontalAlignment.Right;
        closing.VerticalAlignment = VerticalAlignment.Center;
        closing.Margin = new Thickness(0, 0, 12, 0);
        // The caller's close action, when given, replaces the plain window close for both this
        // button and Escape.
        closing.Click += (_, _) => (close ?? window.Close)();
        Grid titleBar = new Grid { Height = 58, ClipToBounds = true }
            .Paint(Panel.BackgroundProperty, "SD.Header");
        titleBar.Children.Add(name);
        titleBar.Children.Add(closing);
        // DragMove throws unless the left button is down, hence the state check.
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) window.DragMove();
        };
        // With LastChildFill, the body fills everything below the title bar.
        DockPanel column = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(titleBar, Dock.Top);
        column.Children.Add(titleBar);
        column.Children.Add(body);
        // Clipped to follow the window's own rounding.
        Border inside = new Border { Child = column };
        // The clip radius is 17: the outer 18-unit corner less the 1-unit border. The clip is
        // rebuilt on each size change because it uses RenderSize.
        inside.SizeChanged += (_, _) => inside.Clip = new RectangleGeometry(new Rect(inside.RenderSize), 17, 17);
        // ShadowRoom's margin leaves transparent space around the border so the drop shadow, cast
        // downward, is not cut off by the window's edge.
        window.Content = new Border
            {
                Margin = new Thickness(ShadowRoom), CornerRadius = new CornerRadius(WindowRadius), BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 22, ShadowDepth = 3, Opacity = 0.28, Color = ShadowColor, Direction = 270,
                },
                Child = inside,
            }.Paint(Border.BackgroundProperty, "SD.Paper")
             .Paint(Border.BorderBrushProperty, "SD.Line");
        // KeyDown bubbles up from the focused control, so a child that handles Escape itself keeps
        // the window open.
        window.KeyDown += (_, e) =>
        {
            // Escape closes the window the way the close button does.
            if (e.Key == Key.Escape) (close ?? window.Close)();
        };
    }

    /// <summary>
    /// A thin scrollbar whose thumb is drawn in the line color.
    /// </summary>
    private static Style MakeScrollBar() => (Style)System.Windows.Markup.XamlReader.Parse(
        "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n" +
        "       xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ScrollBar\">\r\n" +
        "  <Setter Property=\"Width\" Value=\"10\" />\r\n" +
        "  <Setter Property=\"MinWidth\" Value=\"10\" />\r\n" +
        "  <Setter Property=\"Template\">\r\n" +
        "    <Setter.Value>\r\n" +
        "      <ControlTemplate TargetType=\"ScrollBar\">\r\n" +
        "        <Border Background=\"Transparent\">\r\n" +
        "          <Track x:Name=\"PART_Track\" IsDirectionReversed=\"True\">\r\n" +
        "            <Track.Thumb>\r\n" +
        "              <Thumb>\r\n" +
        "                <Thumb.Template>\r\n" +
        "                  <ControlTemplate TargetType=\"Thumb\">\r\n" +
        "                    <Border CornerRadius=\"3\" Margin=\"2,4\" Background=\"{DynamicResource SD.Line}\" />\r\n" +
        "                  </ControlTemplate>\r\n" +
        "                </Thumb.Template>\r\n" +
        "              </Thumb>\r\n" +
        "            </Track.Thumb>\r\n" +
        "          </Track>\r\n" +
        "        </Border>\r\n" +
        "      </ControlTemplate>\r\n" +
        "    </Setter.Value>\r\n" +
        "  </Setter>\r\n" +
        "</Style>");

    /// <summary>
    /// One Border named pill carries the background, taken from a resource key, and a
    /// template-bound padding around centred content. Triggers on the same property are applied in
    /// order and the later one wins, so pressed beats checked and checked beats hover. For example,
    /// a checked toggle under the mouse shows the on color, not the hover one.
    /// </summary>
    private static Style PillStyle(Type type, string fill, string hover, string pressed,
        string ink, string? on = null, double fontSize = 14.5, bool shadow = false)
    {
        FrameworkElementFactory root = new FrameworkElementFactory(typeof(Border), "pill");
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(PillRadius));
        root.SetResourceReference(Border.BackgroundProperty, fill);
        root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        if (shadow)
            root.SetValue(UIElement.EffectProperty, new DropShadowEffect
            {
                BlurRadius = 8, ShadowDepth = 1, Opacity = 0.12,
                Color = ShadowColor, Direction = 270,
            });
        FrameworkElementFactory words = new FrameworkElementFactory(typeof(ContentPresenter));
        words.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        words.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(words);
        ControlTemplate template = new ControlTemplate(type) { VisualTree = root };
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsMouseOverProperty, Value = true,
            Setters = { new Setter(Border.BackgroundProperty, Res(hover), "pill") },
        });
        if (on is not null)
            template.Triggers.Add(new Trigger
            {
                Property = ToggleButton.IsCheckedProperty, Value = true,
                Setters = { new Setter(Border.BackgroundProperty, Res(on), "pill") },
            });
        template.Triggers.Add(new Trigger
        {
            Property = ButtonBase.IsPressedProperty, Value = true,
            Setters = { new Setter(Border.BackgroundProperty, Res(pressed), "pill") },
        });
        // Disabled controls keep their colors but are drawn at half opacity.
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsEnabledProperty, Value = false,
            Setters = { new Setter(UIElement.OpacityProperty, 0.5) },
        });
        Style style = new Style(type);
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Res(ink)));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, Sans));
        style.Setters.Add(new Setter(Control.FontSizeProperty, fontSize));
        // The vertical padding is 7 above and 8 below; the horizontal padding is ShadowRoom, 14.
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(ShadowRoom, 7, ShadowRoom, 8)));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        return style;
    }
}
