/*
 * Draws a cork board, a night sky or a morning sky into a WPF DrawingVisual, renders it at the
 * monitor's pixel size and saves it as a PNG that later calls reuse from disk. Board pictures
 * stack the board color, a picture scaled to cover the monitor and the card images at their
 * monitor-relative places, and get a new timestamped file on every call. ForgetBoardPictures then
 * deletes board files not in the keep set. Both save paths write to a temporary file and move it
 * into place, and each drawing reads from one Random seeded by monitor index, so a monitor's
 * backdrop repeats exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace SomedayDesk;

/// <summary>
/// Builds the cork wall, the night sky and the morning sky as pictures the size of a monitor,
/// and saves them to disk so they are only drawn once per backdrop, monitor and size.
/// </summary>
internal static class Backdrops
{
    /// <summary>
    /// With a 1920x1080 monitor at scale 1, the face is 1876x1036 pixels, which gives 1,943,536 ×
    /// 0.0125, truncated to 24,294 specks.
    /// </summary>
    private const double CorkSpecksPerPixel = 0.0125;
    /// <summary>
    /// A 1920x1080 night sky gets 2,073,600 × 0.0005, truncated to 1,036 stars. The morning sky
    /// uses 12% of that, which is 124.
    /// </summary>
    private const double StarsPerPixel = 0.0005;
    /// <summary>
    /// Device-independent width of the cork frame. Cork multiplies it by scale, so it is 22 pixels
    /// at scale 1 and 33 at scale 1.5.
    /// </summary>
    private const double FrameWidth = 22;
    public static string Folder => Path.Combine(Settings.DataFolder, "backdrops");
    
    public static string PictureFor(Backdrop backdrop, int monitorIndex, Native.RECT monitor, double scale)
    {
        Directory.CreateDirectory(Folder);
        // The name holds the backdrop, the monitor index and the pixel size but not the scale, so
        // a file found here is returned whatever scale is passed.
        string path = Path.Combine(Folder, $"{backdrop}-{monitorIndex}-{monitor.Width}x{monitor.Height}.png");
        if (File.Exists(path))
            return path;

        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // The seed depends only on the monitor index, so monitor 0 always uses seed 1000.
            // Every draw call takes numbers from this one generator in order, so reordering the
            // drawing steps changes the shapes. Any Backdrop other than Cork and MorningSky falls
            // to the night sky.
            Random random = new(1000 + monitorIndex);
            switch (backdrop)
            {
                case Backdrop.Cork:
                    Cork(dc, monitor.Width, monitor.Height, scale, random);
                    break;
                case Backdrop.MorningSky:
                    MorningSky(dc, monitor.Width, monitor.Height, scale, random);
                    break;
                default:
                    NightSky(dc, monitor.Width, monitor.Height, scale, random);
                    break;
            }
        }

        // At 96 DPI one drawing unit is one pixel, so the bitmap matches the monitor's pixel size
        // exactly. Scale only enlarges fine details such as specks, stars and pen widths.
        RenderTargetBitmap bitmap = new(monitor.Width, monitor.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        // The PNG is written beside the final path and then moved over it. The File.Exists check
        // above therefore finds either no file or a complete one, never a half-written file.
        string temporary = path + ".tmp";
        using (FileStream stream = File.Create(temporary))
            encoder.Save(stream);
        File.Move(temporary, path, overwrite: true);
        return path;
    }

    private const string BoardPrefix = "board-";

    /// <summary>
    /// The picture a board window shows for one monitor: the board's own color, covered by the
    /// backdrop picture or else the board's own picture, with the cards drawn over the top at
    /// their place on the monitor.
    /// </summary>
    public static string BoardPicture(int monitorIndex, Native.RECT monitor, string? backdropPicture, string? ownPicture,
        Color ownColor, IEnumerable<(Native.RECT Bounds, BitmapSource Image)> cards)
    {
        Directory.CreateDirectory(Folder);
        DrawingVisual visual = new();
        Rect whole = new(0, 0, monitor.Width, monitor.Height);
        using (DrawingContext dc = visual.RenderOpen())
        {
            // The color is painted first, so it stays visible wherever no picture is given or the
            // picture fails to load.
            dc.DrawRectangle(new SolidColorBrush(ownColor), null, whole);

            // A backdrop picture takes priority over the board's own picture when both are given.
            string? picture = backdropPicture ?? ownPicture;
            if (picture != null)
            {
                BitmapSource? image = Load(picture);
                if (image != null)
                {
                    // This is cover scaling: the larger ratio fills both directions and centers
                    // the overflow. For example, a 1000x1000 image on 1920x1080 uses ratio 1.92,
                    // is drawn 1920x1920 at y = -420, and the clip trims the extra height.
                    double scale = Math.Max((double)monitor.Width / image.PixelWidth, (double)monitor.Height / image.PixelHeight);
                    double width = image.PixelWidth * scale, height = image.PixelHeight * scale;
                    dc.PushClip(new RectangleGeometry(whole));
                    dc.DrawImage(image, new Rect((monitor.Width - width) / 2, (monitor.Height - height) / 2, width, height));
                    dc.Pop();
                }
            }

            // Card bounds are in screen coordinates and are shifted by the monitor's top-left
            // corner. A card at Left 2000 on a monitor at Left 1920 is drawn at x 80. Later cards
            // cover earlier ones.
            foreach ((Native.RECT bounds, BitmapSource card) in cards)
                dc.DrawImage(card, new Rect(bounds.Left - monitor.Left, bounds.Top - monitor.Top, bounds.Width, bounds.Height));
        }

        RenderTargetBitmap bitmap = new(monitor.Width, monitor.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        // The millisecond timestamp gives each call its own file, so old board pictures accumulate
        // until ForgetBoardPictures removes them.
        string path = Path.Combine(Folder, $"{BoardPrefix}{monitorIndex}-{DateTime.Now:yyyyMMddHHmmssfff}.png");
        string temporary = path + ".tmp";
        using (FileStream stream = File.Create(temporary))
            encoder.Save(stream);
        File.Move(temporary, path, overwrite: true);
        return path;
    }

    /// <summary>Deletes the saved board pictures, except the ones to keep.</summary>
    public static void ForgetBoardPictures(ICollection<string> keep)
    {
        if (!Directory.Exists(Folder))
            return;
        // The pattern matches board pictures only, so the cached backdrops are never deleted here.
        // Paths are tested with keep.Contains, so they must match the full Folder-based form that
        // BoardPicture returns, as that collection compares them.
        foreach (string file in Directory.EnumerateFiles(Folder, BoardPrefix + "*.png"))
        {
            if (keep.Contains(file))
                continue;
            // A file that is locked or denied is left in place and is tried again on the next
            // call.
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns null for a missing file or for any of the caught load errors, so callers fall back
    /// to the plain color.
    /// </summary>
    private static BitmapSource? Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards. Freeze makes the image read-only and usable from other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Paints a diagonal dark-brown frame, lays a lighter face inside it and scatters specks
    /// clipped to the face. It then darkens the face toward its edges and outlines it.
    /// </summary>
    private static void Cork(DrawingContext dc, int w, int h, double scale, Random random)
    {
        Rect whole = new(0, 0, w, h);
        dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(110, 72, 42), Color.FromRgb(82, 52, 29), 45), null, whole);

        double frame = FrameWidth * scale;
        Rect face = new(frame, frame, w - 2 * frame, h - 2 * frame);
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(191, 143, 92)), null, face);

        Color[] tones = [Color.FromRgb(165, 117, 70), Color.FromRgb(210, 164, 112), Color.FromRgb(150, 104, 60), Color.FromRgb(201, 154, 102), Color.FromRgb(138, 94, 53)];
        // The five speck brushes are frozen at 0.7 opacity and reused for every speck.
        SolidColorBrush[] specks = tones.Select(c => { SolidColorBrush b = new(c) { Opacity = 0.7 }; b.Freeze(); return b; }).ToArray();

        int count = (int)(face.Width * face.Height * CorkSpecksPerPixel);
        dc.PushClip(new RectangleGeometry(face));
        for (int i = 0; i < count; i++)
        {
            double x = face.X + random.NextDouble() * face.Width;
            double y = face.Y + random.NextDouble() * face.Height;
            // Radii run from 0.6 to 2.4 times scale. The vertical radius is 0.6 to 1.2 times the
            // horizontal one, so specks are irregular ovals.
            double radius = (0.6 + random.NextDouble() * 1.8) * scale;
            dc.DrawEllipse(specks[random.Next(specks.Length)], null, new Point(x, y), radius, radius * (0.6 + random.NextDouble() * 0.6));
        }

        // The brush runs from transparent at the center to a translucent dark brown. It is drawn
        // while the face clip is still pushed, so it never spills onto the frame.
        RadialGradientBrush vignette = new(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(85, 42, 24, 8)) { RadiusX = 0.75, RadiusY = 0.75 };
        dc.DrawRectangle(vignette, null, face);
        dc.Pop();

        // This outline is drawn after the clip is popped, so its 3×scale stroke straddles the face
        // edge onto the frame.
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(112, 30, 16, 4)), 3 * scale), face);
    }

    private static void NightSky(DrawingContext dc, int w, int h, double scale, Random random)
    {
        LinearGradientBrush sky = new() { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        sky.GradientStops.Add(new GradientStop(Color.FromRgb(7, 11, 30), 0));
        sky.GradientStops.Add(new GradientStop(Color.FromRgb(20, 29, 69), 0.55));
        sky.GradientStops.Add(new GradientStop(Color.FromRgb(58, 59, 110), 0.85));
        sky.GradientStops.Add(new GradientStop(Color.FromRgb(94, 74, 120), 1));
        dc.DrawRectangle(sky, null, new Rect(0, 0, w, h));

        int count = (int)(w * h * StarsPerPixel);
        for (int i = 0; i < count; i++)
        {
            double x = random.NextDouble() * w;
            // Raising the draw to the power 1.4 crowds stars toward the top, and 0.82 keeps them
            // above the hills. A draw of 0.5 gives about 0.379, which is y ≈ 0.31h.
            double y = Math.Pow(random.NextDouble(), 1.4) * h * 0.82;
            double size = random.NextDouble();
            // About 3% of stars are large with a glow, 12% are medium and the rest are small.
            double radius = (size > 0.97 ? 1.8 : size > 0.85 ? 1.1 : 0.6) * scale;
            // Opacity runs from 0.35 to 1 and grows with size and height. A size-1 star at y 0 is
            // fully opaque, while a size-0 star is at 0.35 anywhere. Each push is matched by the
            // Pop below.
            dc.PushOpacity(0.35 + 0.65 * size * (1 - y / h));
            if (size > 0.97)
            {
                RadialGradientBrush glow = new(Color.FromArgb(112, 200, 216, 255), Color.FromArgb(0, 200, 216, 255));
                dc.DrawEllipse(glow, null, new Point(x, y), radius * 5, radius * 5);
            }
            dc.DrawEllipse(Brushes.White, null, new Point(x, y), radius, radius);
            dc.Pop();
        }

        double discSize = Math.Min(w, h) * 0.045;
        Point moon = new(w * 0.78, h * 0.16);
        dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(64, 255, 244, 214), Color.FromArgb(0, 255, 244, 214)), null, moon, discSize * 3, discSize * 3);
        // The crescent is the moon disc minus a slightly smaller disc shifted up and to the right,
        // leaving a lit rim on the lower-left side.
        CombinedGeometry crescent = new(GeometryCombineMode.Exclude, new EllipseGeometry(moon, discSize, discSize), new EllipseGeometry(new Point(moon.X + discSize * 0.45, moon.Y - discSize * 0.2), discSize * 0.92, discSize * 0.92));
        dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(255, 242, 207)), null, crescent);

        // The farther, lighter range is drawn first, and the nearer, darker one lower down covers
        // its base.
        Hills(dc, w, h, h * 0.80, h * 0.06, Color.FromRgb(22, 26, 58), random);
        Hills(dc, w, h, h * 0.87, h * 0.05, Color.FromRgb(10, 13, 34), random);
    }

    private static void MorningSky(DrawingContext dc, int w, int h, double scale, Random random)
    {
        LinearGradientBrush sky = new() { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        sky.GradientStops.Add(new GradientStop(Color.FromRgb(44, 62, 120), 0));
        sky.GradientStops.Add(new GradientStop(Color.FromRgb(110, 108, 168), 0.30));
        sky.GradientStops.Add(new GradientStop(Color.FromRgb(201, 150, 180), 0.52));
        sky.GradientStops.Add(new GradientStop(Color.FromRgb(244, 182, 154), 0.68));
        sky.GradientStops.Add(new GradientStop(Color.FromRgb(255, 217, 142), 0.80));
        // The last stop is at 0.88, and the brush pads below it, so the bottom 12% keeps this pale
        // color.
        sky.GradientStops.Add(new GradientStop(Color.FromRgb(255, 236, 190), 0.88));
        dc.DrawRectangle(sky, null, new Rect(0, 0, w, h));

        int faint = (int)(w * h * StarsPerPixel * 0.12);
        for (int i = 0; i < faint; i++)
        {
            double x = random.NextDouble() * w;
            // Squaring the draw packs the faint stars toward the top within the upper quarter.
            // Their opacity falls from 0.7 at the top to zero at 0.25h.
            double y = Math.Pow(random.NextDouble(), 2.0) * h * 0.25;
            double radius = (random.NextDouble() > 0.9 ? 1.2 : 0.7) * scale;
            dc.PushOpacity(0.7 * (1 - y / (h * 0.25)));
            dc.DrawEllipse(Brushes.White, null, new Point(x, y), radius, radius);
            dc.Pop();
        }

        Point sun = new(w * 0.34, h * 0.765);
        double discSize = Math.Min(w, h) * 0.085;
        dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(144, 255, 226, 154), Color.FromArgb(0, 255, 208, 144)), null, sun, discSize * 9, discSize * 5);
        const int rays = 14;
        for (int i = 0; i < rays; i++)
        {
            // Angles run from just past π to just under 2π. With y pointing down their sines are
            // negative, so all 14 rays fan upward. For example, i = 0 gives π + 0.112 radians, and
            // each wedge spans ±0.035 radians.
            double angle = Math.PI + Math.PI * (i + 0.5) / rays;
            double spread = 0.035;
            double length = h * (0.65 + random.NextDouble() * 0.35);
            StreamGeometry wedge = new();
            using (StreamGeometryContext wc = wedge.Open())
            {
                wc.BeginFigure(sun, true, true);
                wc.LineTo(new Point(sun.X + Math.Cos(angle - spread) * length, sun.Y + Math.Sin(angle - spread) * length), false, false);
                wc.LineTo(new Point(sun.X + Math.Cos(angle + spread) * length, sun.Y + Math.Sin(angle + spread) * length), false, false);
            }
            wedge.Freeze();
            // Absolute mapping centers the fade on the sun with a radius of this ray's length, so
            // each wedge fades out toward its own tip.
            RadialGradientBrush fade = new(Color.FromArgb(34, 255, 241, 200), Color.FromArgb(0, 255, 241, 200)) { MappingMode = BrushMappingMode.Absolute, Center = sun, GradientOrigin = sun, RadiusX = length, RadiusY = length };
            dc.DrawGeometry(fade, null, wedge);
        }
        // The disc is drawn after the rays so it covers their meeting point.
        dc.DrawEllipse(new RadialGradientBrush(Color.FromRgb(255, 251, 232), Color.FromRgb(255, 224, 138)), null, sun, discSize, discSize);

        int clouds = 5 + random.Next(3);
        for (int c = 0; c < clouds; c++)
        {
            double cx = random.NextDouble() * w;
            double cy = h * (0.12 + random.NextDouble() * 0.45);
            double puff = Math.Min(w, h) * (0.05 + random.NextDouble() * 0.05);
            // Clouds below 0.35h, nearer the sun, get warmer and more opaque colors.
            bool sunlit = cy > h * 0.35;
            Color lit = sunlit ? Color.FromArgb(176, 246, 196, 200) : Color.FromArgb(144, 185, 168, 210);
            Color shaded = sunlit ? Color.FromArgb(208, 255, 214, 164) : Color.FromArgb(160, 242, 184, 192);
            LinearGradientBrush paint = new(lit, shaded, 90);
            int lobes = 5 + random.Next(4);
            GeometryGroup cloud = new() { FillRule = FillRule.Nonzero };
            for (int l = 0; l < lobes; l++)
            {
                double lx = cx + (l - lobes / 2.0) * puff * 0.75 + random.NextDouble() * puff * 0.3;
                // Lobes shrink away from the middle. With 6 lobes the center lobe keeps factor 1
                // and the end lobe l = 0 gets 1 - 3/6 = 0.5. The Nonzero group fills the union of
                // the lobes plus a flat rounded base.
                double size = puff * (0.45 + random.NextDouble() * 0.5) * (1 - Math.Abs(l - lobes / 2.0) / lobes);
                cloud.Children.Add(new EllipseGeometry(new Point(lx, cy - size * 0.4), size * 1.3, size));
            }
            cloud.Children.Add(new RectangleGeometry(new Rect(cx - puff * lobes * 0.28, cy - puff * 0.15, puff * lobes * 0.56, puff * 0.30), puff * 0.15, puff * 0.15));
            cloud.Freeze();
            dc.DrawGeometry(paint, null, cloud);
        }

        Pen pen = new(new SolidColorBrush(Color.FromArgb(176, 58, 51, 85)), 1.6 * scale) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The flock starts in the right-center upper sky. Its 3 to 5 birds sit about 34×scale
        // apart, and every other bird is lowered.
        Point flock = new(w * (0.55 + random.NextDouble() * 0.20), h * (0.28 + random.NextDouble() * 0.12));
        int birds = 3 + random.Next(3);
        for (int b = 0; b < birds; b++)
        {
            Point bird = new(flock.X + b * 34 * scale + random.NextDouble() * 18 * scale, flock.Y + (b % 2) * 14 * scale + random.NextDouble() * 10 * scale);
            double span = (10 + random.NextDouble() * 5) * scale;
            StreamGeometry wing = new();
            using (StreamGeometryContext wc = wing.Open())
            {
                wc.BeginFigure(new Point(bird.X - span, bird.Y - span * 0.3), false, false);
                // Two quadratic curves meet at the bird point to form a stroked, unfilled gull
                // shape with round ends.
                wc.QuadraticBezierTo(new Point(bird.X - span * 0.5, bird.Y - span * 0.7), bird, true, true);
                wc.QuadraticBezierTo(new Point(bird.X + span * 0.5, bird.Y - span * 0.7), new Point(bird.X + span, bird.Y - span * 0.3), true, true);
            }
            wing.Freeze();
            dc.DrawGeometry(null, pen, wing);
        }

        // The two hill ranges come first, then a haze band over the bottom 18%, then the
        // foreground range on top.
        Hills(dc, w, h, h * 0.80, h * 0.05, Color.FromRgb(185, 156, 184), random);
        Hills(dc, w, h, h * 0.86, h * 0.05, Color.FromRgb(126, 122, 158), random);
        dc.DrawRectangle(new LinearGradientBrush(Color.FromArgb(0, 255, 232, 208), Color.FromArgb(80, 255, 232, 208), 90), null, new Rect(0, h * 0.82, w, h * 0.18));
        Hills(dc, w, h, h * 0.92, h * 0.04, Color.FromRgb(70, 94, 92), random);
    }

    /// <summary>
    /// Builds a closed shape from the bottom-left corner, up to a random start height and across 4
    /// to 6 crests joined by curves. Their control points rise 0.6×height above the ends, and the
    /// shape ends at the bottom-right corner. With w 1920 and 4 crests the step is 480. Each call
    /// takes numbers from the shared generator.
    /// </summary>
    private static void Hills(DrawingContext dc, int w, int h, double baseline, double height, Color color, Random random)
    {
        StreamGeometry hills = new();
        using (StreamGeometryContext gc = hills.Open())
        {
            gc.BeginFigure(new Point(0, h), true, true);
            int crests = 4 + random.Next(3);
            double step = (double)w / crests;
            Point last = new(0, baseline - random.NextDouble() * height);
            gc.LineTo(last, false, false);
            for (int i = 1; i <= crests; i++)
            {
                Point next = new(i * step, baseline - random.NextDouble() * height);
                double mid = (last.X + next.X) / 2;
                gc.BezierTo(new Point(mid, last.Y - height * 0.6), new Point(mid, next.Y - height * 0.6), next, false, false);
                last = next;
            }
            gc.LineTo(new Point(w, h), false, false);
        }
        hills.Freeze();
        dc.DrawGeometry(new SolidColorBrush(color), null, hills);
    }
}
