/*
 * Plays a one-shot celebration over a card Grid by adding a hit-test-invisible overlay layer and
 * drawing the Comb.Card() outline in it with a rotating rainbow stroke. When client-area animation
 * is on, it also runs two comets, sparkles, a pop of the face and a shimmer sweep. Every timing
 * hangs off total, which is two 1150 ms laps (2300 ms), or 600 ms without motion. The overlay then
 * fades for 800 ms and removes itself. Comet and Sparkles both place things on the closed polygon
 * that Corners flattens out of the outline.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace SomedayDesk.Ads;

/// <summary>
/// 卡片上的庆祝效果：一圈七色虹光（色相旋转，最后褪去），两笔光彩沿卡片外轮廓
/// 跑 Laps 圈（一笔金一笔玫瑰，拖着粗细渐变的尾巴），一群星星在轮廓上冒头旋转着
/// 炸开，内衬上一道光掠过，卡片再弹一下。系统关闭动画时只有虹光淡入后褪掉。
/// </summary>
internal static class AdGlow
{
    private static readonly TimeSpan Lap = TimeSpan.FromMilliseconds(1150);
    private static readonly TimeSpan Fading = TimeSpan.FromMilliseconds(800);
    private const int Laps = 2;

    /// <summary>
    /// HeadShare and TailShare are fractions of the outline's perimeter; with a perimeter of 800
    /// the head dash is 56 long and the tail 192.
    /// </summary>
    private const double RimWidth = 3;
    private const double CometWidth = 4.5;
    private const double HeadShare = 0.07;
    private const double TailShare = 0.24;

    private const int SparkleCount = 22;
    /// <summary>
    /// Star sizes run from 3.5 to 8, and each star box is 6 × size, so 21 to 48 across.
    /// </summary>
    private const double SparkleLeast = 3.5, SparkleMost = 8;

    private const int TinkEvery = 4;      // 每四颗星敲一声
    private const double Bounce = 1.05;   // 弹起到 105% 再回落
    /// <summary>
    /// The last stop repeats the first so the rotating gradient and the halo colour cycle end where
    /// they began; Sparkles draws only from the first five entries, so that repeat is not
    /// double-weighted.
    /// </summary>
    private static readonly Color[] Rainbow =
    {
        Rgb(255, 216, 107), Rgb(255, 138, 101), Rgb(255, 111, 181),
        Rgb(167, 139, 250), Rgb(94, 234, 212), Rgb(255, 216, 107),
    };
    private static readonly Color Gold = Rgb(255, 226, 138), Rose = Rgb(255, 143, 200),
        White = Rgb(255, 252, 240);

    public static void Play(Grid face, bool tinks = false)
    {
        var outline = Comb.Card();
        // The overlay ignores hit testing so it never takes clicks meant for the card underneath.
        var layer = new Grid { IsHitTestVisible = false };
        face.Children.Add(layer);
        var motion = SystemParameters.ClientAreaAnimation;
        var total = motion ? TimeSpan.FromTicks(Lap.Ticks * Laps) : TimeSpan.FromMilliseconds(600);

        // 虹彩环：可旋转的渐变描边 + 光晕；关闭动画时渐变不动
        var hue = new RotateTransform(0, .5, .5);
        // The rotation is relative to the brush, centred at (.5,.5), so the diagonal gradient
        // spins in place around the rim.
        var lap = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1), RelativeTransform = hue };
        for (var i = 0; i < Rainbow.Length; i++)
            lap.GradientStops.Add(new GradientStop(Rainbow[i], (double)i / (Rainbow.Length - 1)));
        var halo = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 16, Opacity = .95, Color = Rainbow[0] };
        var rim = new Path { Data = outline, Stroke = lap, StrokeThickness = RimWidth, Opacity = 0, Effect = halo };
        layer.Children.Add(rim);
        // This fade-in runs in both modes; without motion it is the whole show before the layer
        // fades at 600 ms.
        rim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, .9, TimeSpan.FromMilliseconds(350)));

        if (motion)
        {
            // 渐变一直转到褪色结束，光晕颜色沿虹色走一遍
            hue.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, total + Fading));
            var light = new ColorAnimationUsingKeyFrames { Duration = total };
            for (var i = 0; i < Rainbow.Length; i++) light.KeyFrames.Add(new LinearColorKeyFrame(Rainbow[i], KeyTime.FromPercent((double)i / (Rainbow.Length - 1))));
            halo.BeginAnimation(DropShadowEffect.ColorProperty, light);
            // The perimeter is measured once and shared by both comets, whose dash arrays are
            // sized from it.
            var around = Length(outline);
            Comet(layer, outline, around, Gold, total, forward: true);
            Comet(layer, outline, around, Rose, total, forward: false);
            Sparkles(layer, outline, total, tinks);
            Pop(face);
            // The rim flare starts 200 ms before total, peaks 60 ms after it and ends 320 ms after
            // it, inside the fade.
            rim.BeginAnimation(Shape.StrokeThicknessProperty, new DoubleAnimation(RimWidth, 5.5, TimeSpan.FromMilliseconds(260)) { BeginTime = total - TimeSpan.FromMilliseconds(200), AutoReverse = true });
            halo.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(16, 30, TimeSpan.FromMilliseconds(260)) { BeginTime = total - TimeSpan.FromMilliseconds(200), AutoReverse = true });
            // The shimmer starts 300 ms before total so it crosses while the comets ease to a
            // stop.
            Shimmer(layer, outline, total - TimeSpan.FromMilliseconds(300));
        }
        var extinguish = new DoubleAnimation(1, 0, Fading) { BeginTime = total };
        // Only the overlay is removed; the scale transform that Pop set on the face stays in
        // place.
        extinguish.Completed += (_, _) => face.Children.Remove(layer);
        layer.BeginAnimation(UIElement.OpacityProperty, extinguish);
    }

    /// <summary>一颗光点沿轮廓跑 Laps 圈，尾巴是粗细渐变的拖影——通过 DashOffset 驱动。</summary>
    private static void Comet(Grid layer, Geometry outline, double around, Color color, TimeSpan total, bool forward)
    {
        // Decreasing the dash offset slides the pattern forward along the path, so forward comets
        // animate toward negative offsets.
        var direction = forward ? -1.0 : 1.0; // DashOffset 向负向走相当于光点沿路径正向前行
        var head = around * HeadShare;
        var tail = around * TailShare;

        // WPF measures dash lengths and offsets in multiples of stroke thickness, hence every
        // division by width. One dash plus a gap of around − length fills exactly one perimeter,
        // so each Arc shows a single segment.
        Path Arc(double width, double length, Brush brush, double opacity, Effect? effect, double behind)
        {
            var path = new Path
            {
                Data = outline, Stroke = brush, StrokeThickness = width, Opacity = opacity, Effect = effect,
                StrokeDashCap = PenLineCap.Round, StrokeDashOffset = behind / width,
            };
            path.StrokeDashArray = new DoubleCollection { length / width, (around - length) / width };
            return path;
        }

        // There are three layers: a wide faint tail, a narrower brighter tail at .55 of its
        // length, and a glowing white head. The behind values give all three the same leading end.
        // For example, going forward with tail 192 and head 56, the tail gets behind 136 and spans
        // −136..56, ending where the head's 0..56 ends.
        foreach (var path in new[]
        {
            Arc(width: 6.5, length: tail, brush: new SolidColorBrush(color), opacity: .35, effect: null, behind: forward ? tail - head : 0),
            Arc(width: CometWidth, length: tail * .55, brush: new SolidColorBrush(color), opacity: .65, effect: null, behind: forward ? tail * .55 - head : 0),
            Arc(width: CometWidth, length: head, brush: new SolidColorBrush(White), opacity: 1,
                effect: new DropShadowEffect { ShadowDepth = 0, BlurRadius = 14, Opacity = 1, Color = color }, behind: 0),
        })
        {
            layer.Children.Add(path);
            var offset = path.StrokeDashOffset;
            // The shift is Laps whole perimeters in thickness units, so each dash returns to its
            // start point. All three layers share the duration and the sine easing, so they stay
            // aligned while speeding up and slowing down.
            path.BeginAnimation(Shape.StrokeDashOffsetProperty,
                new DoubleAnimation(offset, offset + direction * around * Laps / path.StrokeThickness, total) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        }
    }

    /// <summary>
    /// 星星：随机落在轮廓的角点或边上，弹着胀开、同时转四分之一圈，再收回去。
    /// 颜色从虹里抽，每五颗有一颗白的；每四颗记下一声敲击的时刻和左右声像。
    /// </summary>
    private static void Sparkles(Grid layer, Geometry outline, TimeSpan total, bool tinks)
    {
        var plays = new List<(double seconds, double pan)>();
        var width = outline.Bounds.Width;
        var corners = Corners(outline);
        var random = new Random();
        var field = new Canvas();
        layer.Children.Add(field);
        for (var i = 0; i < SparkleCount; i++)
        {
            var anchor = random.Next(corners.Count);
            // Stars 0, 4, 8, 12, 16 and 20 sit exactly on a vertex. The rest land on the segment
            // from that vertex to the next one, and the last vertex wraps to the first.
            var spot = i % 4 == 0 ? corners[anchor] // 每隔三颗压在角上，别让角是空的
                : corners[anchor] + (corners[(anchor + 1) % corners.Count] - corners[anchor]) * random.NextDouble(); // 其余落在从该角出发的那条边上
            var size = SparkleLeast + random.NextDouble() * (SparkleMost - SparkleLeast);
            // Stars 0, 5, 10, 15 and 20 are white.
            var color = i % 5 == 0 ? White : Rainbow[random.Next(Rainbow.Length - 1)];
            var star = Star(size, color);
            // The star box is 6 × size and drawn from its centre, so shifting it by 3 × size
            // centres it on the spot.
            Canvas.SetLeft(star, spot.X - 3 * size);
            Canvas.SetTop(star, spot.Y - 3 * size);
            field.Children.Add(star);

            // The delay falls between 100 ms and total − 200 ms (100–2100 ms for 2300 ms), so
            // every star starts inside the comets' run.
            var delay = TimeSpan.FromMilliseconds(100 + random.NextDouble() * (total.TotalMilliseconds - 300));
            // Each star lives 550–899 ms.
            var life = TimeSpan.FromMilliseconds(550 + random.Next(350));
            // These casts depend on Star building its TransformGroup with the scale first and the
            // rotation second.
            var scale = (ScaleTransform)((TransformGroup)star.RenderTransform).Children[0];
            var spin = (RotateTransform)((TransformGroup)star.RenderTransform).Children[1];
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimationUsingKeyFrames
            {
                BeginTime = delay,
                Duration = life,
                KeyFrames =
                {
                    new EasingDoubleKeyFrame(0, KeyTime.FromPercent(0)),
                    new EasingDoubleKeyFrame(1.15, KeyTime.FromPercent(.35), new BackEase { EasingMode = EasingMode.EaseOut }),
                    new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1), new QuadraticEase { EasingMode = EasingMode.EaseIn }),
                },
            });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimationUsingKeyFrames
            {
                BeginTime = delay,
                Duration = life,
                KeyFrames =
                {
                    new EasingDoubleKeyFrame(0, KeyTime.FromPercent(0)),
                    new EasingDoubleKeyFrame(1.15, KeyTime.FromPercent(.35), new BackEase { EasingMode = EasingMode.EaseOut }),
                    new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1), new QuadraticEase { EasingMode = EasingMode.EaseIn }),
                },
            });
            spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, random.Next(2) == 0 ? 90 : -90, life) { BeginTime = delay });
            // Stars are built at opacity 0, and this zero-length animation holds them at 1 from
            // their delay on.
            star.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 1, TimeSpan.Zero) { BeginTime = delay }); // 到点才现身

            // The vertex stars also get the tinks, timed 20% into their life, near the swell. Pan
            // maps the outline's left edge to −.6 and its right edge to +.6, so the middle gives
            // 0; a zero-width outline gives 0 everywhere.
            if (i % TinkEvery == 0) plays.Add(((delay + life * .2).TotalSeconds, width > 0 ? (spot.X - outline.Bounds.Left) / width * 1.2 - .6 : 0));
        }
        if (tinks) Tinks.Play(plays);
    }

    private static Grid Star(double size, Color color)
    {
        var star = new Grid { Width = 6 * size, Height = 6 * size, RenderTransformOrigin = new Point(.5, .5), Opacity = 0 };
        // The glow ellipse fills the whole box, fading radially from alpha 160 to nothing.
        star.Children.Add(new Ellipse
        {
            Fill = new RadialGradientBrush(Color.FromArgb(160, color.R, color.G, color.B), Color.FromArgb(0, color.R, color.G, color.B)),
        });
        // With core as the centre, the tips sit arm away on each axis. The quadratic control
        // points only notch away from the centre pinch the sides into a four-pointed star; for
        // size 5, the centre is at 15, the tips at 6.5 and 23.5, and the controls at 15 ± .9.
        var core = 3 * size;
        var arm = 1.7 * size;
        var notch = .18 * size;
        star.Children.Add(new Path
        {
            Data = Geometry.Parse(FormattableString.Invariant($"M{core},{core - arm} Q{core + notch},{core - notch} {core + arm},{core} Q{core + notch},{core + notch} {core},{core + arm} Q{core - notch},{core + notch} {core - arm},{core} Q{core - notch},{core - notch} {core},{core - arm} Z")),
            Fill = new SolidColorBrush(Color.FromArgb(255, (byte)((color.R + 510) / 3), (byte)((color.G + 510) / 3), (byte)((color.B + 510) / 3))),
        });
        star.RenderTransform = new TransformGroup { Children = { new ScaleTransform(0, 0), new RotateTransform() } };
        return star;
    }

    /// <summary>
    /// 卡片整体弹一下确认：放大到 Bounce，再带一点回弹落回原大小。
    /// </summary>
    private static void Pop(Grid face)
    {
        var squash = new ScaleTransform();
        face.RenderTransformOrigin = new Point(.5, .5);
        // Each call replaces the face's RenderTransform with a fresh scale centred on the card.
        face.RenderTransform = squash;
        // Over 520 ms the scale rises to Bounce at 40%, then BackEase carries it slightly past 1
        // before it settles.
        var press = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(520),
            KeyFrames =
            {
                new EasingDoubleKeyFrame(1, KeyTime.FromPercent(0)),
                new EasingDoubleKeyFrame(Bounce, KeyTime.FromPercent(.4), new QuadraticEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .6 }),
            },
        };
        // One timeline drives both axes, so the card scales uniformly.
        squash.BeginAnimation(ScaleTransform.ScaleXProperty, press);
        squash.BeginAnimation(ScaleTransform.ScaleYProperty, press);
    }

    /// <summary>卡面内衬上一道从左扫到右的白光，裁在轮廓里。</summary>
    private static void Shimmer(Grid layer, Geometry outline, TimeSpan begin)
    {
        var travel = Comb.Width;
        var band = 70.0;
        // Starting at −travel keeps the band off the card until the animation begins at its own
        // start value.
        var sweep = new TranslateTransform(-travel, 0);
        var from = new LinearGradientBrush { StartPoint = new Point(0, .5), EndPoint = new Point(1, .5) };
        from.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0));
        from.GradientStops.Add(new GradientStop(Color.FromArgb(144, 255, 252, 240), .5));
        from.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
        // The band is 1.6× the card's height and tilted 18° about its own centre (band/2, .8 ×
        // height), so it still spans the card top to bottom.
        var shaft = new Rectangle
        {
            Width = band, Height = Comb.Height * 1.6, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Fill = from,
            RenderTransform = new TransformGroup { Children = { new RotateTransform(18, band / 2, Comb.Height * .8), sweep } },
        };
        // Clipping to the outline keeps the band inside the card's shape.
        var mask = new Grid { Clip = outline, Width = Comb.Width, Height = Comb.Height };
        mask.Children.Add(shaft);
        layer.Children.Add(mask);
        // X runs from −105 to travel + 70 in 650 ms, fully entering and leaving the card.
        sweep.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-band * 1.5, travel + band, TimeSpan.FromMilliseconds(650))
        { BeginTime = begin, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } });
    }

    /// <summary>轮廓拍平后的顶点——星和光沿着这个环走。</summary>
    private static List<Point> Corners(Geometry outline)
    {
        var corners = new List<Point>();
        // Flattening turns curves into polylines, so only PolyLineSegment and LineSegment points
        // are collected; any other segment adds nothing. The closing edge back to StartPoint is
        // left implicit.
        foreach (var figure in outline.GetFlattenedPathGeometry().Figures)
        {
            corners.Add(figure.StartPoint);
            foreach (var segment in figure.Segments)
                corners.AddRange(segment is PolyLineSegment poly ? poly.Points
                    : segment is LineSegment line ? new PointCollection { line.Point }
                    : []);
        }
        return corners;
    }

    private static double Length(Geometry outline)
    {
        var corners = Corners(outline);
        double length = 0;
        // The modulo adds the closing edge from the last point to the first; for a 100×50
        // rectangle with four corners the total is 300.
        for (var i = 0; i < corners.Count; i++) length += (corners[(i + 1) % corners.Count] - corners[i]).Length;
        return length;
    }

    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
}
