/*
 * A borderless, transparent window that never takes focus covers one monitor's work area and holds
 * a canvas of widget views plus short decorative animations. The constructor styles the window and
 * calls Refresh, which rebuilds the canvas from the widget list. Refresh seats widgets lying
 * outside the work area in a waiting row, and converts every shown position from screen pixels to
 * canvas units by dividing by the monitor scale. Once the native window exists, Place pins it to
 * the work area in screen pixels, either at the bottom of the z-order or topmost. ShootingStar,
 * Bird and Celebrate add temporary elements to the same canvas and remove them when their own
 * animation or frame loop ends. The closed flag, set when the window closes, makes Close
 * idempotent and stops Celebrate's frame loop.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SomedayDesk;

internal sealed class BoardWindow : Window
{
    private readonly Canvas canvas = new();
    private readonly Board board;
    /// <summary>
    /// Monitor handle passed to Native.Scale, so Scale is looked up each time rather than cached.
    /// </summary>
    private readonly nint monitor;
    /// <summary>
    /// Work area in screen pixels; the canvas origin corresponds to its Left/Top corner.
    /// </summary>
    private readonly Native.RECT work;
    private readonly List<Widget> widgets;
    /// <summary>
    /// Seats for widgets whose own position is off this work area; rebuilt on every Refresh and
    /// consulted first by ShownAt.
    /// </summary>
    private readonly Dictionary<Widget, (int X, int Y)> waiting = [];
    /// <summary>
    /// Pixel offset between successive waiting seats, applied to both X and Y so the row runs
    /// diagonally.
    /// </summary>
    private const int WaitingStep = 36;
    private readonly bool onDesktop;
    private bool closed;

    public BoardWindow(Board board, nint monitor, Native.RECT work, List<Widget> widgets, bool onDesktop)
    {
        this.onDesktop = onDesktop;
        this.board = board;
        this.monitor = monitor;
        this.work = work;
        this.widgets = widgets;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        // Place repeats this choice at the native level with HWND_BOTTOM or HWND_TOPMOST.
        Topmost = !onDesktop;
        Title = "SomedayDesk board";
        Content = canvas;

        // Styled once the window exists; it never takes focus.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            Native.AddExStyle(handle, Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
            Place();
        };
        // Sized from DPI-unaware pixels, WPF stretches to the real monitor;
        // pin it on the next layout pass.
        Loaded += (_, _) => Place();
        Closed += (_, _) => closed = true; // async animations finish against a dead visual tree otherwise

        // Runs before the window has a handle; Refresh only needs the scale and the work area.
        Refresh();
    }

    /// <summary>
    /// Hides Window.Close, so the check applies only to calls made through a BoardWindow reference;
    /// a second call after closing does nothing.
    /// </summary>
    public void Close()
    {
        if (!closed)
        {
            base.Close();
        }
    }

    public double Scale => Native.Scale(monitor);
    public Native.RECT Work => work;
    public Board Board => board;
    /// <summary>
    /// Zero until the native window has been created, which is why PlaceAfter and Place check for
    /// it.
    /// </summary>
    public nint Handle => new WindowInteropHelper(this).Handle;

    /// <summary>
    /// Puts this window directly behind the given one in z-order, keeping position and size and not
    /// activating it; does nothing before the handle exists.
    /// </summary>
    public void PlaceAfter(nint after)
    {
        if (Handle != nint.Zero)
        {
            Native.SetWindowPos(Handle, after, 0, 0, 0, 0, Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE);
        }
    }

    private void Place()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == nint.Zero)
        {
            return;
        }
        // On the desktop the board sits at the bottom; otherwise above everything.
        Native.SetWindowPos(handle, onDesktop ? Native.HWND_BOTTOM : Native.HWND_TOPMOST, work.Left, work.Top, work.Width, work.Height, Native.SWP_NOACTIVATE);
    }

    // A thin white streak with a glowing head slides across the upper part of
    // the board and fades out; paths that would cross a widget are avoided
    // when a free one turns up within a few tries.
    private const double StarTail = 240;
    private const double StarTravel = 620;
    private const double StarSeconds = 1.1;
    private const int StarTries = 12;

    /// <summary>
    /// The path is picked up to StarTries times; with a 30° angle, dx = 620·cos30 ≈ 537 and dy =
    /// 310, so startX ranges over ActualWidth − 537 and the streak stays horizontally on the board.
    /// </summary>
    public void ShootingStar(Random random)
    {
        var duration = TimeSpan.FromSeconds(StarSeconds);
        // Widget rectangles in canvas units, the same space the star is laid out in.
        var blocked = canvas.Children.OfType<WidgetView>()
            .Select(v => new Rect(Canvas.GetLeft(v), Canvas.GetTop(v), v.ActualWidth, v.ActualHeight)).ToList();
        double angle = 0, startX = 0, startY = 0;
        for (int tries = 0; tries < StarTries; tries++)
        {
            angle = 15 + random.NextDouble() * 25;
            double dx = StarTravel * Math.Cos(angle * Math.PI / 180);
            double dy = StarTravel * Math.Sin(angle * Math.PI / 180);
            if (random.Next(2) == 0)
            {
                // dx stays positive after the flip; the animation later uses cos(180 − angle),
                // which is negative, so the star moves left by dx and down by the same dy.
                angle = 180 - angle; // left to right, or right to left
            }
            // For right-to-left paths the start is shifted right by dx so the end point still
            // lands inside the board.
            startX = random.NextDouble() * Math.Max(1, ActualWidth - dx) + (angle > 90 ? dx : 0);
            // Starts between 40 units from the top and 45% of the height, keeping the star in the
            // upper part.
            startY = 40 + random.NextDouble() * Math.Max(1, ActualHeight * 0.45 - 40);
            var path = new Rect(new Point(startX, startY), new Point(startX + (angle > 90 ? -dx : dx), startY + dy));
            // Adds a 20-unit margin on every side so a star passing close to a widget also counts
            // as blocked.
            path.Inflate(20, 20);
            if (!blocked.Any(c => c.IntersectsWith(path)))
            {
                break; // spot found (the last try happens regardless)
            }
        }

        // The tail trails behind the head, toward where it came from.
        var star = new Canvas { IsHitTestVisible = false, Opacity = 0 };
        // The negative left margin puts the tail entirely left of the origin, fading from
        // transparent to white at the head; rotation then swings it behind the direction of
        // travel.
        star.Children.Add(new Rectangle
        {
            Width = StarTail, Height = 3, RadiusX = 1.5, RadiusY = 1.5,
            Fill = new LinearGradientBrush(Color.FromArgb(0, 200, 220, 255), Colors.White, 0),
            Margin = new Thickness(-StarTail, -1.5, 0, 0),
        });
        // The head is centred on the origin by negative margins of half its size.
        star.Children.Add(new Ellipse
        {
            Width = 7, Height = 7, Fill = Brushes.White,
            Margin = new Thickness(-4, -3.5, 0, 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(200, 220, 255), BlurRadius = 16, ShadowDepth = 0, Opacity = 1 },
        });
        var slide = new TranslateTransform();
        // Rotation first aligns the streak with the travel angle; the translation then moves it in
        // the canvas's unrotated axes.
        star.RenderTransform = new TransformGroup { Children = { new RotateTransform(angle), slide } };
        Canvas.SetLeft(star, startX);
        Canvas.SetTop(star, startY);
        canvas.Children.Add(star);

        double radians = angle * Math.PI / 180;
        // Ease-in makes the star accelerate along its path.
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseIn };
        slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, StarTravel * Math.Cos(radians), duration)
        {
            EasingFunction = ease,
        });
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, StarTravel * Math.Sin(radians), duration)
        {
            EasingFunction = ease,
        });
        var show = new DoubleAnimationUsingKeyFrames { Duration = new Duration(duration) };
        show.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.15))); // fade in fast
        show.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.7))); // hang
        show.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1))); // melt away
        // The star is removed only when the fade completes, so the canvas does not accumulate
        // finished stars.
        show.Completed += (_, _) => canvas.Children.Remove(star);
        star.BeginAnimation(OpacityProperty, show);
    }

    // One to three birds flap across the upper part of the board in a loose
    // line, along the band that crosses the fewest widgets.
    private const double BirdSpan = 30;
    private const double BirdSeconds = 16;
    private const double WingbeatSeconds = 0.36;
    private const int BirdTries = 8;

    public void Bird(Random random)
    {
        // One at a time, mostly; the height that crosses the fewest widgets is kept.
        int birds = random.NextDouble() < 0.6 ? 1 : random.Next(2, 4);
        var blocked = canvas.Children.OfType<WidgetView>()
            .Select(v => new Rect(Canvas.GetLeft(v), Canvas.GetTop(v), v.ActualWidth, v.ActualHeight)).ToList();
        double band = 0;
        int best = int.MaxValue;
        // The loop stops early once a band crossing no widget is found; the first try always
        // replaces the int.MaxValue start.
        for (int tries = 0; tries < BirdTries && best > 0; tries++)
        {
            // Candidate heights run from 50 units down to 40% of the board height.
            double y = 50 + random.NextDouble() * Math.Max(1, ActualHeight * 0.4 - 50);
            // The lane starts BirdSpan above y and grows 20 units per bird to cover the flock's
            // downward stagger.
            var lane = new Rect(0, y - BirdSpan, Math.Max(1, ActualWidth), 60 + birds * 20);
            int hits = blocked.Count(c => c.IntersectsWith(lane));
            if (hits < best)
            {
                (band, best) = (y, hits);
            }
        }

        bool leftToRight = random.Next(2) == 0;
        // Starting and ending 90 units beyond the edges lets the flock enter and leave off-board.
        double startX = leftToRight ? -90 : ActualWidth + 90;
        double endX = leftToRight ? ActualWidth + 90 : -90;
        // Flight lasts 80–120% of BirdSeconds, i.e. 12.8 to 19.2 seconds.
        var duration = TimeSpan.FromSeconds(BirdSeconds * (0.8 + random.NextDouble() * 0.4));
        var ink = new SolidColorBrush(Color.FromArgb(200, 46, 42, 68));
        // Frozen so one brush can be shared by every bird and wing.
        ink.Freeze();

        var group = new Canvas { IsHitTestVisible = false, Opacity = 0 };
        for (int i = 0; i < birds; i++)
        {
            double scale = 0.85 + random.NextDouble() * 0.3;
            var bird = OneBird(ink, BirdSpan * scale, WingbeatSeconds * (0.9 + random.NextDouble() * 0.2), random.NextDouble());
            // Each following bird trails the leader by 1.6 spans (48 units at full size) against
            // the direction of flight and sits 0.55 span lower, plus up to 8 units of jitter.
            Canvas.SetLeft(bird, (leftToRight ? -1 : 1) * i * BirdSpan * 1.6);
            Canvas.SetTop(bird, i * BirdSpan * 0.55 + random.NextDouble() * 8);
            var lift = new TranslateTransform(); // a soar at its own pace
            bird.RenderTransform = lift;
            // A negative BeginTime starts each bob partway through its cycle, so the birds rise
            // and fall out of step.
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-4, 4, TimeSpan.FromSeconds(1.4 + random.NextDouble()))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                BeginTime = TimeSpan.FromSeconds(-random.NextDouble()),
            });
            group.Children.Add(bird);
        }
        var travel = new TranslateTransform();
        group.RenderTransform = travel;
        Canvas.SetLeft(group, 0);
        Canvas.SetTop(group, band);
        canvas.Children.Add(group);

        travel.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(startX, endX, duration));
        // Over the whole flight the flock drifts up or down by at most 40 units.
        travel.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, (random.NextDouble() - 0.5) * 80, duration));
        var show = new DoubleAnimationUsingKeyFrames { Duration = new Duration(duration) };
        // Fades in over the first 4% and out over the last 4%; Completed removes the flock.
        show.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.04)));
        show.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.96)));
        show.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
        show.Completed += (_, _) => canvas.Children.Remove(group);
        group.BeginAnimation(OpacityProperty, show);
    }

    // Two wings as quadratic Bezier strokes; the wing pair flaps against a
    // small still body.
    private static Canvas OneBird(Brush ink, double span, double wingbeat, double phase)
    {
        // The body sits at the origin; each wing starts there and rotates about it.
        var bird = new Canvas();
        double half = span / 2;
        // The pen only carries the brush and thickness copied onto each Path; for a 30-unit span
        // the thickness is 30/14 ≈ 2.1, never below 1.6.
        var wingPen = new Pen(ink, Math.Max(1.6, span / 14)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        wingPen.Freeze();
        foreach (int side in new[] { -1, 1 })
        {
            var wing = new StreamGeometry();
            using (var context = wing.Open())
            {
                context.BeginFigure(new Point(0, 0), false, false);
                // The wing bows upward through the control point and ends slightly above body
                // level, mirrored left and right by side.
                context.QuadraticBezierTo(new Point(side * half * 0.45, -half * 0.45), new Point(side * half, -half * 0.05), true, true);
            }
            wing.Freeze();
            var stroke = new Path { Data = wing };
            stroke.Stroke = wingPen.Brush;
            stroke.StrokeThickness = wingPen.Thickness;
            stroke.StrokeStartLineCap = PenLineCap.Round;
            stroke.StrokeEndLineCap = PenLineCap.Round;
            var flap = new RotateTransform(0, 0, 0);
            stroke.RenderTransform = flap;
            // Angles are multiplied by side, so both wings rise and fall together as mirror
            // images.
            flap.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(side * 28, side * -22, TimeSpan.FromSeconds(wingbeat))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                BeginTime = TimeSpan.FromSeconds(-phase * wingbeat * 2),
            });
            bird.Children.Add(stroke);
        }
        // Negative margins of half the width and height centre the body on the wing root.
        bird.Children.Add(new Ellipse
        {
            Width = span / 7, Height = span / 9, Fill = ink,
            Margin = new Thickness(-span / 14, -span / 18, 0, 0),
        });
        return bird;
    }

    public bool Shows(Widget widget) => widgets.Contains(widget);

    // Footprints in screen pixels: shown position plus the scaled desired size.
    public IEnumerable<(Widget Widget, Rect Area)> Footprints()
    {
        double scale = Scale;
        foreach (var view in canvas.Children.OfType<WidgetView>())
        {
            // Measuring with unbounded space makes DesiredSize reflect the view's natural size,
            // even if it has not been laid out yet.
            view.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var (shownX, shownY) = ShownAt(view.Widget);
            // Position is already in screen pixels; size is converted from layout units, e.g.
            // 200×100 at scale 1.5 gives 300×150.
            yield return (view.Widget, new Rect(
                shownX,
                shownY,
                view.DesiredSize.Width * scale, view.DesiredSize.Height * scale));
        }
    }

    public (int X, int Y) ShownAt(Widget widget)
    {
        // A widget off this work area is shown at its waiting seat.
        if (waiting.TryGetValue(widget, out var seat))
        {
            return seat;
        }
        return (widget.X, widget.Y);
    }

    /// <summary>
    /// Returns null when the widget has no view on this board.
    /// </summary>
    public WidgetView? ViewOf(Widget widget) =>
        canvas.Children.OfType<WidgetView>().FirstOrDefault(v => v.Widget == widget);

    private static readonly Color[] ConfettiColors = [
        Color.FromRgb(242, 193, 78), Color.FromRgb(232, 122, 106), Color.FromRgb(111, 183, 224),
        Color.FromRgb(142, 207, 154), Color.FromRgb(233, 155, 200), Color.FromRgb(255, 244, 214),
    ];

    // A night sky: star colors instead of party hats.
    private static readonly Color[] StarlightColors = [
        Color.FromRgb(255, 242, 207), Colors.White, Color.FromRgb(200, 220, 255), Color.FromRgb(248, 227, 160),
    ];

    private const int CelebrationPieces = 80;
    private const double Gravity = 620; // px/s²

    // The widget bursts: confetti (or stars) thrown from its middle fall and
    // fade away, while the widget shrinks and fades out at the end.
    public void Celebrate(Widget widget, Backdrop backdrop, TimeSpan length)
    {
        // Does nothing for widgets not shown here or once the window has closed.
        var view = canvas.Children.OfType<WidgetView>().FirstOrDefault(v => v.Widget == widget);
        if (view == null || closed)
        {
            return;
        }
        // Pieces burst from the horizontal middle and upper third of the view.
        var center = new Point(Canvas.GetLeft(view) + view.ActualWidth / 2, Canvas.GetTop(view) + view.ActualHeight / 3);
        bool stars = backdrop == Backdrop.NightSky;
        var random = new Random();
        var colors = stars ? StarlightColors : ConfettiColors;

        var pieces = new List<(FrameworkElement Piece, RotateTransform Spin, Vector Velocity, double Flip)>();
        for (int i = 0; i < CelebrationPieces; i++)
        {
            // Angles span ±117° around straight up, so most pieces fly upward and a few sideways
            // or down.
            double angle = -Math.PI / 2 + (random.NextDouble() - 0.5) * Math.PI * 1.3; // mostly upward
            // Confetti starts at 320–680 units/s, stars at a gentler 180–400.
            double speed = (stars ? 180 : 320) + random.NextDouble() * (stars ? 220 : 360);
            var color = colors[random.Next(colors.Length)];
            FrameworkElement piece = stars
                ? new Rectangle { Width = 5, Height = 5, Fill = new SolidColorBrush(color), // diamond
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = color, BlurRadius = 8, ShadowDepth = 0 } }
                : new Rectangle { Width = 7, Height = 11, Fill = new SolidColorBrush(color), RadiusX = 1, RadiusY = 1 };
            var spin = new RotateTransform(stars ? 45 : random.Next(360));
            piece.RenderTransform = spin;
            piece.RenderTransformOrigin = new Point(0.5, 0.5);
            piece.IsHitTestVisible = false;
            Canvas.SetLeft(piece, center.X);
            Canvas.SetTop(piece, center.Y);
            canvas.Children.Add(piece);
            // The last value is a spin rate of up to ±450 degrees per second.
            pieces.Add((piece, spin, new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed), (random.NextDouble() - 0.5) * 900));
        }

        // Frame steps are measured by wall clock, so motion keeps the same speed whatever the
        // frame rate.
        var started = DateTime.Now;
        var last = started;
        double gravity = stars ? 217 : Gravity;
        EventHandler? frame = null;
        frame = (_, _) =>
        {
            var now = DateTime.Now;
            double seconds = (now - last).TotalSeconds;
            double elapsed = (now - started).TotalSeconds;
            last = now;
            // Opacity falls linearly over the final 0.8 s; with a 3 s length, at 2.6 s elapsed
            // alpha is 0.4 / 0.8 = 0.5.
            double alpha = Math.Clamp((length.TotalSeconds - elapsed) / 0.8, 0, 1);
            for (int i = 0; i < pieces.Count; i++)
            {
                var (piece, spin, velocity, flip) = pieces[i];
                // Velocity is damped by 1.6 × dt on both axes, then gravity is added to the
                // vertical part.
                velocity = new Vector(velocity.X * (1 - 1.6 * seconds), velocity.Y * (1 - 1.6 * seconds) + gravity * seconds);
                // The tuple is a copy, so the new velocity must be written back to the list.
                pieces[i] = (piece, spin, velocity, flip);
                Canvas.SetLeft(piece, Canvas.GetLeft(piece) + velocity.X * seconds);
                Canvas.SetTop(piece, Canvas.GetTop(piece) + velocity.Y * seconds);
                spin.Angle += flip * seconds;
                piece.Opacity = stars ? alpha * (0.6 + 0.4 * Math.Sin(elapsed * 14 + i)) : alpha; // stars twinkle as they fade
            }
            // Stopping also when the window has closed keeps the handler from running against a
            // dead canvas; the handler removes itself and every piece.
            if (elapsed >= length.TotalSeconds || closed)
            {
                CompositionTarget.Rendering -= frame;
                foreach (var (piece, _, _, _) in pieces)
                {
                    canvas.Children.Remove(piece);
                }
            }
        };
        CompositionTarget.Rendering += frame;

        // The widget shrinks and fades out just before the celebration ends.
        var scale = new ScaleTransform(1, 1);
        view.RenderTransform = scale;
        view.RenderTransformOrigin = new Point(0.5, 0.5);
        var shrink = TimeSpan.FromSeconds(0.6);
        // The shrink starts 0.7 s before the end and finishes 0.1 s early; with a 3 s length it
        // runs from 2.3 s to 2.9 s.
        var shrinkStart = length - shrink - TimeSpan.FromSeconds(0.1);
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseIn };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.2, shrink) { BeginTime = shrinkStart, EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.2, shrink) { BeginTime = shrinkStart, EasingFunction = ease });
        view.BeginAnimation(OpacityProperty, new DoubleAnimation(0, shrink) { BeginTime = shrinkStart, EasingFunction = ease });
    }

    // Renders the board's widgets into a bitmap at the monitor's pixel size.
    public BitmapSource Picture()
    {
        double scale = Scale;
        // Stage size is in layout units: a 2560×1440 area at scale 1.25 gives 2048×1152.
        var stage = new Size(work.Width / scale, work.Height / scale);
        // An explicit layout pass makes the canvas current even if the window has not been shown.
        canvas.Measure(stage);
        canvas.Arrange(new Rect(stage));
        canvas.UpdateLayout();
        // A DPI of 96 × scale makes the layout-unit stage fill exactly work.Width × work.Height
        // pixels.
        var bitmap = new RenderTargetBitmap(work.Width, work.Height, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(canvas);
        // Frozen so the bitmap can be handed to other threads.
        bitmap.Freeze();
        return bitmap;
    }

    public void Refresh()
    {
        // Clearing the canvas also drops any stars, birds or confetti still on it.
        canvas.Children.Clear();
        double scale = Scale;
        waiting.Clear();
        // Widgets off this work area wait in a staggered row near its top.
        foreach (var widget in widgets.Where(w => !work.Contains(w.X, w.Y)))
        {
            // Seats cycle through 8 positions, so the ninth waiting widget shares the first seat.
            int spot = waiting.Count % 8;
            // Seat 2, for example, lies 72 pixels right of one third of the width and 152 pixels
            // below the top.
            waiting[widget] = (work.Left + work.Width / 3 + spot * WaitingStep, work.Top + 80 + spot * WaitingStep);
        }
        foreach (var widget in widgets)
        {
            var view = new WidgetView(widget, this, false);
            var (x, y) = ShownAt(widget);
            // Shown positions live on the work area; the canvas starts at its corner.
            Canvas.SetLeft(view, (x - work.Left) / scale);
            Canvas.SetTop(view, (y - work.Top) / scale);
            canvas.Children.Add(view);
        }
    }
}
