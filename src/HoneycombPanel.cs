/*
 * Rebuilds a honeycomb of hexagonal cells on a WPF canvas each time Refresh runs, discarding every
 * child and the per-refresh lists of fills, plates, marks and icons, then redrawing from the
 * settings and the checked tab. Each refresh picks the word ink from the panel picture or the
 * theme. It then lays a shadowed fill clipped to the union of all cell outlines, a sparkle layer
 * above it, the header row, a second row of fillers, and finally the cells of whichever tab is
 * checked. Tab checks, DrawStill and the board's Rebuilt and ShelfChanged events all trigger a
 * refresh, and the board events queue theirs on the dispatcher. ApplyBackground changes only
 * opacities, relying on the elements the last Refresh kept. Two timers animate sparkles: one
 * offers a chance to add a star each second, the other animates live stars at twelve frames a
 * second and stops once none remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace SomedayDesk;

/// <summary>
/// The panel as a honeycomb: every part of the app is one cell, drawn over your picture
/// or the theme's surface.
/// </summary>
internal sealed partial class HoneycombPanel : Canvas
{
    const double CellRadius = 102, Gap = 10;
    const double OverPicture = 0.28;
    const double OpenTabOverPicture = 0.85;
    /// <summary>Whether the words are drawn light, over a dark picture or a dark theme.</summary>
    bool lightWords;

    /// <summary>
    /// Freezing makes the brush read-only, so one instance can be shared by any number of elements.
    /// </summary>
    static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Put the current theme's words on an element, in place of the ink the panel's
    /// picture chose.
    /// </summary>
    static void LookInk(FrameworkElement element)
    {
        // Copying the application-level brushes into the element's own resources means lookups
        // inside it find them before the panel-level ink that Refresh sets for a picture; a key
        // the application lacks leaves the element unchanged.
        foreach (var key in new[] { "SD.Ink", "SD.SoftInk" })
        {
            if (Application.Current.TryFindResource(key) is Brush ink)
                element.Resources[key] = ink;
        }
    }

    /// <summary>
    /// Follows the Windows client-area animation setting; Sparkle adds nothing while it is off.
    /// </summary>
    static bool Animated => SystemParameters.ClientAreaAnimation;

    readonly Board board;
    readonly Settings settings;
    readonly IReadOnlyDictionary<string, RadioButton> tabs;
    readonly FrameworkElement chip;             // the minimize-and-close pair, reused
    readonly TextBlock greetingSource;
    readonly Action minimize, close;
    readonly Action<bool, string> pickGem;

    readonly BoardControls controls;
    readonly AppControls app;

    public HoneycombPanel(Board board, Settings settings,
        IReadOnlyDictionary<string, RadioButton> tabs, FrameworkElement chip, TextBlock greeting,
        Action minimize, Action close, Action<bool, string> pickGem, BoardControls controls, AppControls app)
    {
        this.controls = controls;
        this.app = app;
        this.board = board;
        this.settings = settings;
        this.tabs = tabs;
        this.chip = chip;
        greetingSource = greeting;
        this.minimize = minimize;
        this.close = close;
        this.pickGem = pickGem;
        Width = PanelWidth;
        Height = PanelHeight;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        foreach (var tab in tabs.Values)
            tab.Checked += (_, _) => Refresh();
        // The refresh is queued rather than run inside the event; when it is skipped because a
        // text box has focus, nothing here retries it, and the next tab check or shelf change
        // redraws.
        board.Rebuilt += () => Dispatcher.BeginInvoke(() =>
        {
            // Rebuilding clears the cells, so while you are typing in one the next save
            // would land on a detached cell.
            if (IsKeyboardFocusWithin && Keyboard.FocusedElement is TextBox) return;
            Refresh();
        });
        board.ShelfChanged += () => Dispatcher.BeginInvoke(Refresh);
        sparkleTimer.Tick += (_, _) => Sparkle();
        twinkle.Tick += (_, _) => Twinkle();
        IsVisibleChanged += Watched;
    }
    #region Sparkles

    Canvas? sparkles;                          // the layer the sparkles fall on
    /// <summary>
    /// With a chance of 0.15 every 1000 ms, a star appears on average about once every 6.7 seconds.
    /// </summary>
    readonly DispatcherTimer sparkleTimer = new() { Interval = TimeSpan.FromMilliseconds(SparkleEvery) };
    readonly Random random = new();
    /// <summary>
    /// One frame every 1/12 second, about 83 ms.
    /// </summary>
    readonly DispatcherTimer twinkle = new() { Interval = TimeSpan.FromSeconds(1.0 / SparkleFrames) };
    /// <summary>
    /// Born is UTC creation time and Turn the total spin, 45 or -45 degrees, that a star reaches at
    /// the end of its life.
    /// </summary>
    readonly List<(FrameworkElement Star, ScaleTransform Scale, RotateTransform Spin, DateTime Born, double Turn)> twinkling = [];
    const double SparkleEvery = 1000;          // a chance to appear, every so often
    const double SparkleChance = 0.15;         // of showing at each chance
    const double SparkleLife = 1.8;            // how long each one lasts
    const int SparkleFrames = 12;              // how smooth its twinkle is

    #endregion

    Grid? under;                                // the panel's fill, behind everything
    /// <summary>
    /// Each fill keeps its own base opacity so ApplyBackground can multiply it by Solidness again
    /// without a rebuild.
    /// </summary>
    readonly List<(Path Fill, double Opacity)> fills = [];
    /// <summary>
    /// Ellipses behind words whose opacity follows PlateOpacity.
    /// </summary>
    readonly List<Ellipse> plates = [];
    readonly Dictionary<Mark, FrameworkElement> marks = [];
    const double Lift = 1.03, LiftTime = 160;  // how far, and how fast
    const double LiftSheen = 0.12;

    /// <summary>
    /// When set, Refresh draws the still version: no menu cell, fillers and weather in the header,
    /// Today's cells, and every control hidden.
    /// </summary>
    bool still;

    /// <summary>See through, down to.</summary>
    public const double LeastOpacity = 0.15;
    /// <summary>The glow behind words, up to.</summary>
    public const double MostGlow = 0.9;

    bool weatherUp;
    const double SmallIcon = 56;
    const int MostStreaks = 3;
    Quick? adding;
    bool addingReminder;
    int todayPage;
    const int MostSteps = 4;
    const double ProgressRingScale = 0.8;
    const double PillWidth = 118;
    Widget? chosenReached;
    int reachedPage;
    const double GoldOverPicture = 0.9;
    const double ThumbSize = 32;
    const int ThumbPixels = 160;
    const string ThumbKey = "#thumb";
    const double ThumbGap = 4;
    const double RingShare = 0.94;
    const int MostGoals = 3;
    const double GemSize = 10;
    const double GemStep = 30;

    private const double MenuComb = 27;
    private const double MenuGap = 4;
    private const double MenuDrawing = 0.7;
    private const double MenuCorner = 4;
    const double MenuLift = 1.12;

    const double IconHexagon = 0.49;
    private readonly List<Image> iconImages = [];

    /// <summary>
    /// A WPF element can have only one logical parent, and the reused chip still sits in the
    /// previous menu grid after a refresh, so it must be detached before it is added again; parents
    /// of any other kind are left as they are.
    /// </summary>
    public static void Unparent(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Decorator decorator:
                decorator.Child = null;
                break;
            case Panel panel:
                panel.Children.Remove(element);
                break;
            case ContentControl content:
                content.Content = null;
                break;
        }
    }

    static Point At(int row, int column) => Comb.At(row, column);

    static IEnumerable<(int Row, int Column)> Cells() => Comb.PanelCells();

    static Geometry Outline(Point middle) => Comb.Outline(middle, 0, null);

    public void DrawStill(bool on)
    {
        still = on;
        Refresh();
    }

    /// <summary>
    /// Recurses through the logical tree, collapsing every button, text box or date picker whose
    /// Tag is not CellButton; a collapsed control's own children are not visited.
    /// </summary>
    static void HideControls(DependencyObject element)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
        {
            if (child is UIElement control
                && control is ButtonBase or TextBoxBase or DatePicker
                && (control as FrameworkElement)?.Tag != CellButton)
            {
                control.Visibility = Visibility.Collapsed;
                continue;
            }
            HideControls(child);
        }
    }

    /// <summary>
    /// The opposite of the word colour, so a halo contrasts with the words it surrounds.
    /// </summary>
    Color Halo => lightWords ? Colors.Black : Colors.White;

    /// <summary>
    /// An explicit WordGlow is clamped to 0–0.9; otherwise the glow grows as the panel turns
    /// see-through: PanelOpacity 0.5 gives (1-0.5)/0.85*0.9 ≈ 0.53, the floor of 0.15 gives 0.9,
    /// and fully solid gives 0.
    /// </summary>
    double PlateOpacity() => settings.WordGlow is { } glow
        ? Math.Clamp(glow, 0, MostGlow)
        : (1 - Solidness()) / OpenTabOverPicture * MostGlow;

    /// <summary>
    /// Keeps the panel between 0.15 and fully opaque, whatever the setting holds.
    /// </summary>
    double Solidness() => Math.Clamp(settings.PanelOpacity, LeastOpacity, 1);

    void ApplyBackground()
    {
        if (under != null)
            under.Opacity = Solidness();
        foreach (var (fill, opacity) in fills)
            fill.Opacity = opacity * Solidness();
        foreach (var plate in plates)
            plate.Opacity = PlateOpacity();
    }

    /// <summary>
    /// Returns the marked element's bounds in screen coordinates, or null when no such mark was
    /// drawn this refresh, it is hidden, or it is not connected to a presentation source, since
    /// PointToScreen throws for a disconnected visual; corners are rounded to whole pixels.
    /// </summary>
    public Native.RECT? Where(Mark mark)
    {
        if (!marks.TryGetValue(mark, out var element) || !element.IsVisible
            || PresentationSource.FromVisual(element) == null)
            return null;
        var topLeft = element.PointToScreen(new Point(0, 0));
        var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        return new Native.RECT
        {
            Left = (int)Math.Round(topLeft.X), Top = (int)Math.Round(topLeft.Y),
            Right = (int)Math.Round(bottomRight.X), Bottom = (int)Math.Round(bottomRight.Y)
        };
    }

    /// <summary>
    /// True while a quick add holds a value in adding.
    /// </summary>
    public bool Adding => adding.HasValue;

    public void Refresh()
    {
        // Old children are discarded, so marks and icon images pointing into them are cleared too;
        // the order of Children.Add below sets the stacking, with the fill lowest, the sparkles
        // next and the cells on top.
        Children.Clear();
        marks.Clear();
        iconImages.Clear();
        // The Style tab is never drawn in still mode.
        var style = !still && tabs["Style"].IsChecked == true;
        var name = settings.PanelPicture;
        var picture = name != null ? Picture(name, false) : null;
        // With a picture, ink is chosen by whether the picture is in DarkPictures; without one,
        // the panel-level ink is removed so the theme's application-level brushes apply.
        if (picture != null)
        {
            lightWords = DarkPictures.Contains(settings.PanelPicture!);
            Resources["SD.Ink"] = lightWords ? LightInk : DarkInk;
            Resources["SD.SoftInk"] = lightWords ? LightSoftInk : DarkSoftInk;
        }
        else
        {
            lightWords = Theme.IsDark;
            Resources.Remove("SD.Ink");
            Resources.Remove("SD.SoftInk");
        }
        var hasPicture = picture != null;

        // Nonzero fill merges every cell outline into one shape, used as the clip for the picture
        // and the sparkle layer.
        var outline = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var (row, column) in Cells())
            outline.Children.Add(Outline(At(row, column)));
        outline.Freeze();
        fills.Clear();
        plates.Clear();

        // Not hit-testable, so clicks pass through to the cells above; its opacity is the panel's
        // solidness.
        under = new Grid { Width = PanelWidth, Height = PanelHeight, IsHitTestVisible = false, Opacity = Solidness() };
        under.Effect = new DropShadowEffect
        {
            BlurRadius = 14, ShadowDepth = 3, Opacity = 0.3, Color = Theme.ShadowColor, Direction = 270
        };
        if (picture != null)
            under.Children.Add(new Image
            {
                Source = picture, Stretch = Stretch.UniformToFill,
                Width = PanelWidth, Height = PanelHeight, Clip = outline
            });
        else
            under.Children.Add(Theme.Paint(new Path { Data = outline }, Shape.FillProperty, "SD.Surface"));
        Children.Add(under);

        // Clipped to the comb so stars never draw outside the cells.
        sparkles = new Canvas { Width = PanelWidth, Height = PanelHeight, IsHitTestVisible = false, Clip = outline };
        Children.Add(sparkles);

        var weather = Weather.For(settings.WeatherZip);
        weatherUp = weather.HasValue;
        // The live panel puts the menu in the first cell; the still one shows the weather there,
        // or the time-of-day icon when no weather is known.
        if (!still)
            MenuCell(0, 0, hasPicture);
        else
        {
            var header = Cell(0, 0, "SD.Header", weatherUp ? WeatherLines(weather!.Value, true) : null, hasPicture, null, true);
            if (!weatherUp)
            {
                var icon = Icon(TimeOfDay.Now);
                if (icon != null)
                {
                    // Sizes the image so its hexagonal clip fills the cell: (102 - 10/√3)/0.49 ≈
                    // (102 - 5.77)/0.49 ≈ 196.4.
                    var size = (CellRadius - Gap / Math.Sqrt(3)) / IconHexagon;
                    var image = new Image
                    {
                        Source = icon, Width = size, Height = size,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        Clip = Outline(new Point(size / 2, size / 2))
                    };
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                    iconImages.Add(image);
                    header.Children.Add(image);
                }
            }
        }

        var title = new StackPanel();
        // In still mode with weather the first cell holds the forecast, so the icon moves here,
        // above the name, at 56.
        if (still && weatherUp)
        {
            var icon = Icon(TimeOfDay.Now);
            if (icon != null)
            {
                var size = still ? SmallIcon : 44;
                var image = new Image
                {
                    Source = icon, Width = size, Height = size,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4)
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                iconImages.Add(image);
                title.Children.Add(image);
            }
        }
        // Still mode draws a larger name with no gap, since no greeting follows it in this cell.
        title.Children.Add(TitleMark(still ? 40 : 34, still ? 0 : 4));
        if (!still)
            title.Children.Add(Greeting(19));
        Cell(0, 1, "SD.Header", title, hasPicture, null, true);

        var fillers = still ? StillFillers(DateOnly.FromDateTime(DateTime.Today)) : null;
        if (fillers != null)
        {
            StillCell(0, 2, fillers, hasPicture);
            StillCell(0, 3, fillers, hasPicture);
        }
        else
            TitleButtons(hasPicture);

        if (fillers != null)
        {
            // In still mode the greeting takes the second cell of row one, and fillers surround
            // it.
            for (var column = 0; column < 5; column++)
            {
                if (column == 1)
                    Cell(1, column, "SD.Surface", Greeting(24), hasPicture, null, true);
                else
                    StillCell(1, column, fillers, hasPicture);
            }
        }
        else
        {
            // The live panel keeps the greeting in the title cell, so the filler for (1,0) moves
            // to (1,1), and (1,0) takes the weather or else the filler meant for (0,3), which the
            // live panel uses for the window menu.
            var moved = StillFillers(DateOnly.FromDateTime(DateTime.Today));
            moved[(1, 1)] = moved.GetValueOrDefault((1, 0))!;
            moved[(1, 0)] = weather is { } now ? WeatherLines(now, true) : moved.GetValueOrDefault((0, 3))!;
            for (var column = 0; column < 5; column++)
                StillCell(1, column, moved, hasPicture);
        }

        // Style wins over every other tab, still mode always shows Today, and About is drawn when
        // no other checked tab matches.
        if (style)
            StyleCells(hasPicture);
        else if (still || tabs["Today"].IsChecked == true)
            TodayCells(hasPicture);
        else if (tabs["Board"].IsChecked == true)
            BoardCells(hasPicture);
        else if (tabs["Reached"].IsChecked == true)
            ReachedCells(hasPicture);
        else
            AboutCells(hasPicture);

        // Runs last so it reaches the controls of every cell just built.
        if (still)
            HideControls(this);
    }

    /// <summary>
    /// Checking a tab's radio button raises its Checked event, which triggers a full Refresh; the
    /// second cell pairs small minimize and close combs with the reused chip.
    /// </summary>
    private void TitleButtons(bool picture)
    {
        var buttons = new StackPanel { Width = CellWidth - ThumbSize };
        var today = new Button
        {
            Content = "Check off today", Style = Theme.Primary, FontSize = 13,
            Padding = new Thickness(6, 7, 6, 8), Margin = new Thickness(0, 0, 0, 8),
            ToolTip = "Check off today's habits and steps, and add to your progress"
        };
        today.Click += (_, _) => tabs["Today"].IsChecked = true;
        var add = new Button
        {
            Content = "Add to your board", Style = Theme.Button, FontSize = 13,
            Padding = new Thickness(6, 7, 6, 8),
            ToolTip = "Add a goal, words, a photo or something to track"
        };
        add.Click += (_, _) => tabs["Board"].IsChecked = true;
        buttons.Children.Add(today);
        buttons.Children.Add(add);
        LookInk(buttons);
        Cell(0, 2, "SD.Header", buttons, picture, null, false);

        // The two small combs sit one step apart, at half a step and one and a half steps across
        // the menu grid.
        var (width, step, rise) = MenuLattice();
        var menu = new Grid { Width = 3 * width + 8, Height = 54 + 2 * rise };
        var pair = new Canvas();
        var shrink = SmallComb(MenuGlyph("\uE921", 14), false, "Minimize", "Minimize", minimize);
        var shut = SmallComb(MenuGlyph("\uE8BB", 14), false, "Close", "Close the panel (the board stays on your desktop)", close);
        Canvas.SetLeft(shrink, step / 2);
        Canvas.SetLeft(shut, 1.5 * step);
        pair.Children.Add(shrink);
        pair.Children.Add(shut);
        menu.Children.Add(pair);
        // Detached here because the chip still belongs to the previous refresh's menu grid.
        Unparent(chip);
        chip.Margin = new Thickness(0);
        chip.HorizontalAlignment = HorizontalAlignment.Center;
        chip.VerticalAlignment = VerticalAlignment.Center;
        LookInk(chip);
        menu.Children.Add(chip);
        Cell(0, 3, "SD.Header", menu, picture, null, true);
    }

    /// <summary>
    /// The name is coral over light backgrounds and takes the ink colour over dark ones; DownOnly
    /// lets the Viewbox shrink it to fit CellWidth - 36 but never enlarge it.
    /// </summary>
    private FrameworkElement TitleMark(double size, double below)
    {
        var name = Theme.Paint(new TextBlock
        {
            Text = "SomedayDesk", FontFamily = Theme.Title, FontSize = size,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, below)
        }, TextBlock.ForegroundProperty, lightWords ? "SD.Ink" : "SD.Coral");
        return new Viewbox
        {
            Child = name, StretchDirection = StretchDirection.DownOnly, MaxWidth = CellWidth - 36
        };
    }

    /// <summary>
    /// Places a star at a random angle and distance up to three quarters of the radius from a
    /// random cell's centre, sized 5 to 11. The star grid is 6 × size across and middle is 3 ×
    /// size, its centre, so subtracting middle centres it on the point. Size 8 gives a 48-wide
    /// grid, arms of 12.8 and a pinch of 1.44 drawing the four curved points.
    /// </summary>
    private void Sparkle()
    {
        if (sparkles == null || !Animated || random.NextDouble() > SparkleChance) return;
        var cells = Cells().ToList();
        var (row, column) = cells[random.Next(cells.Count)];
        var center = At(row, column);
        var spread = random.NextDouble() * 2 * Math.PI;
        var reach = random.NextDouble() * CellRadius * 0.75;
        var point = new Point(center.X + Math.Cos(spread) * reach, center.Y + Math.Sin(spread) * reach);
        var size = 5.0 + random.NextDouble() * 6;
        const byte GlowAlpha = 112;
        var star = new Grid { Width = 6 * size, Height = 6 * size, RenderTransformOrigin = new Point(0.5, 0.5), Opacity = 0, IsHitTestVisible = false };
        star.Children.Add(new Ellipse { Width = 6 * size, Height = 6 * size,
            Fill = new RadialGradientBrush(Color.FromArgb(GlowAlpha, 0xFF, 0xF3, 0xD0), Color.FromArgb(0, 0xFF, 0xF3, 0xD0)) });
        const double middleShare = 3, armShare = 1.6, sharpness = 0.18;
        var middle = middleShare * size;
        var arm = armShare * size;
        var pinch = sharpness * size;
        star.Children.Add(new Path
        {
            Data = Geometry.Parse(FormattableString.Invariant(
                $"M{middle},{middle - arm} Q{middle + pinch},{middle - pinch} {middle + arm},{middle} Q{middle + pinch},{middle + pinch} {middle},{middle + arm} Q{middle - pinch},{middle + pinch} {middle - arm},{middle} Q{middle - pinch},{middle - pinch} {middle},{middle - arm} Z")),
            Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xFC, 0xF0))
        });
        var spin = new RotateTransform();
        var grow = new ScaleTransform();
        star.RenderTransform = new TransformGroup { Children = { grow, spin } };
        Canvas.SetLeft(star, point.X - middle);
        Canvas.SetTop(star, point.Y - middle);
        sparkles.Children.Add(star);
        twinkling.Add((star, grow, spin, DateTime.UtcNow, random.Next(2) == 0 ? 45 : -45));
        // Drawn once at once so the star's first frame already has its starting opacity and scale.
        Twinkle();
        twinkle.Start();
    }

    /// <summary>
    /// Walks backward so RemoveAt does not skip the next star. Over 1.8 s the wave rises by a sine
    /// for the first 40% and falls by a cosine after: at 0.4 it is 1, at 0.7 it is cos(π/4) ≈ 0.71.
    /// Opacity peaks at 0.95 and scale runs from 0.3 to 1.0.
    /// </summary>
    private void Twinkle()
    {
        var now = DateTime.UtcNow;
        for (var i = twinkling.Count - 1; i >= 0; i--)
        {
            var (star, grow, spin, born, turn) = twinkling[i];
            var passed = (now - born).TotalSeconds / SparkleLife;
            if (passed >= 1)
            {
                (star.Parent as Panel)?.Children.Remove(star);
                twinkling.RemoveAt(i);
                continue;
            }
            var wave = passed < 0.4 ? Math.Sin(passed / 0.4 * Math.PI / 2) : Math.Cos((passed - 0.4) / 0.6 * Math.PI / 2);
            star.Opacity = 0.95 * wave;
            grow.ScaleX = grow.ScaleY = 0.3 + MenuDrawing * wave;
            spin.Angle = turn * passed;
        }
        if (twinkling.Count == 0) twinkle.Stop();
    }

    /// <summary>
    /// The greeting PanelWindow keeps, bound to it, so the words change when the part of the day
    /// does.
    /// </summary>
    private TextBlock Greeting(double size)
    {
        var words = Words("", Theme.Display, size, "SD.SoftInk");
        // Each refresh makes a new text block bound to the same source, so the window's greeting
        // changes appear without redrawing.
        words.SetBinding(TextBlock.TextProperty, new Binding(nameof(TextBlock.Text)) { Source = greetingSource });
        return words;
    }

    /// <summary>
    /// The weather now: the sky drawn above it when asked, the temperature, the conditions, the
    /// high and the low, and any rain, snow or storms coming.
    /// </summary>
    private static FrameworkElement WeatherLines(Weather.Now now, bool drawn)
    {
        var lines = new StackPanel();
        if (drawn)
        {
            var sky = WeatherArt.Draw(now.Sky, now.Day);
            sky.HorizontalAlignment = HorizontalAlignment.Center;
            lines.Children.Add(sky);
        }
        // Numbers are written with the US culture, so they read the same whatever the machine's
        // region.
        lines.Children.Add(Heading(now.Temperature.ToString(US) + "°", 26));
        lines.Children.Add(Note(now.Conditions));
        // A reading taken in the evening has a low and no high; either one alone is shown.
        string?[] range = [now.High is { } high ? "High " + high.ToString(US) + "°" : null,
            now.Low is { } low ? "Low " + low.ToString(US) + "°" : null];
        // The range line is left out when both are missing; a high of 71 alone reads "High 71°".
        if (range.Any(part => part is not null))
            lines.Children.Add(Note(string.Join(" · ", range.OfType<string>()), 2));
        if (now.Coming is { } coming)
            lines.Children.Add(Note(coming, 2));
        return lines;
    }
}
