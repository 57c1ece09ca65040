/*
 * Builds the board's hexagonal cells and the small seven-comb menu, and loads the embedded
 * pictures and day-part icons they show. Cell puts a hexagon Grid on the canvas, centred on its
 * lattice position, and records its face and plate in the fills and plates lists. AsButton later
 * moves such a cell into a hover-animated button. MenuCell lays out small combs made by SmallComb
 * and Drawn, then hands the whole menu to Cell as content. Picture and Icon share the Decoded
 * cache, where a failed load is stored as null; ShowDayPart reuses the icon images that MenuCell
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace SomedayDesk;

internal sealed partial class HoneycombPanel : Canvas
{
    // The small menu comb: seven little hexagons laid out in three rows,
    // with today's icon in the middle one.
    private void MenuCell(int row, int column, bool picture)
    {
        (double width, double step, double rise) = MenuLattice();
        // The width fits three combs plus 8. The height is one comb face (54, as in SmallComb)
        // plus two row rises for the lower rows.
        Canvas menu = new() { Width = 3 * width + 8, Height = 54 + 2 * rise };

        (string Name, double X, double Y)[] spots =
        {
            ("Style", step / 2, 0),
            ("Board", 1.5 * step, 0),
            ("Share", 0, rise),
            ("Icon", step, rise),
            ("Today", 2 * step, rise),
            ("Reached", step / 2, 2 * rise),
            ("About", 1.5 * step, 2 * rise),
        };

        // Set when any tab other than Today is checked. In that case the menu cell is drawn at 0.5
        // weight over a picture instead of the default OverPicture.
        bool anyOpen = false;
        foreach ((string name, double x, double y) in spots)
        {
            if (name == "Icon")
            {
                // If the icon for the current day part is missing, the centre spot stays empty;
                // the continue still skips the button code.
                BitmapSource? icon = Icon(TimeOfDay.Now);
                if (icon != null)
                {
                    // 2 × MenuComb is the full height of a pointy-top comb, and dividing by 0.98
                    // makes the picture about 2% bigger. The clip uses the same outline as
                    // SmallComb, so the picture takes the comb's shape.
                    double size = 2 * MenuComb / 0.98;
                    Image image = new()
                    {
                        Source = icon,
                        Width = size,
                        Height = size,
                        ToolTip = "SomedayDesk",
                        Clip = Comb.Outline(new Point(size / 2, size / 2), CellRadius - Gap / Math.Sqrt(3) - MenuComb, MenuCorner),
                    };
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                    // Recorded so ShowDayPart can swap the source when the day part changes.
                    iconImages.Add(image);
                    // Centres the image on the point SmallComb uses as its outline centre: (x +
                    // width/2, y + MenuComb).
                    Canvas.SetLeft(image, x + width / 2 - size / 2);
                    Canvas.SetTop(image, y + MenuComb - size / 2);
                    menu.Children.Add(image);
                }
                continue;
            }

            // A spot with no tab of that name falls back to the share glyph, the share tooltip and
            // an action that opens ShareWindow with the whole board.
            RadioButton? tab = tabs.GetValueOrDefault(name);
            bool open = tab?.IsChecked == true;
            anyOpen |= open && name != "Today";

            // Only the 40×40 Drawn canvases are scaled by MenuDrawing. The glyph keeps its
            // 19-point font size.
            FrameworkElement drawing = tab != null ? Drawn(name, open) : MenuGlyph("\uE72D", 19);
            if (tab != null) drawing.LayoutTransform = new ScaleTransform(MenuDrawing, MenuDrawing);

            // With a string tooltip on the tab, the result reads like "Style: <tab tooltip>";
            // otherwise it is just the name.
            string tip = tab != null
                ? name + (tab.ToolTip is string said ? ": " + said : "")
                : "Share a picture of your whole board";

            Action click = tab != null
                ? () => { tab.IsChecked = true; }
                : () => { ShareWindow.Open(Sharing.Whole(board), "board"); };

            Button comb = SmallComb(drawing, open, tab == null ? "Share your board" : name, tip, click);
            Canvas.SetLeft(comb, x);
            Canvas.SetTop(comb, y);
            menu.Children.Add(comb);
        }

        // The menu cell uses the SD.Surface fill, and glow is off, so it never gets the drop
        // shadow that Cell adds over pictures.
        Cell(row, column, "SD.Surface", menu, picture, anyOpen ? 0.5 : null, false);
    }

    // Width of one small comb, the step between neighbours and the step between rows.
    private static (double Width, double Step, double Rise) MenuLattice()
    {
        // A pointy-top hexagon of radius r is r·√3 wide. Step adds MenuGap between neighbours,
        // while the rise between rows is a fixed value rather than derived.
        double width = MenuComb * Math.Sqrt(3);
        return (width, width + MenuGap, 43.964);
    }

    private static TextBlock MenuGlyph(string glyph, double size = 19)
    {
        return Theme.Paint(new TextBlock
        {
            Text = glyph,
            FontFamily = Theme.Glyphs,
            FontSize = size,
            HorizontalAlignment = HorizontalAlignment.Center,
        }, TextBlock.ForegroundProperty, "SD.Ink");
    }

    private Button SmallComb(FrameworkElement drawing, bool open, string name, string tip, Action click)
    {
        double width = MenuLattice().Width;
        // Height 54 is the comb face height that MenuCell also uses for its canvas.
        Grid face = new() { Width = width, Height = 54 };
        Geometry outline = Comb.Outline(new Point(width / 2, MenuComb), CellRadius - Gap / Math.Sqrt(3) - MenuComb, MenuCorner);

        // Open combs are filled and stroked coral; closed ones get the paper fill with the line
        // colour as stroke.
        face.Children.Add(Theme.Paint(Theme.Paint(new Path { Data = outline, StrokeThickness = 1.2 },
            Shape.FillProperty, open ? "SD.Coral" : "SD.Paper"),
            Shape.StrokeProperty, open ? "SD.Coral" : "SD.Line"));

        // The sheen starts invisible and ignores hit tests, so clicks still reach the button while
        // HoverRound fades it in.
        Path sheen = new() { Data = outline, Fill = Brushes.White, Opacity = 0, IsHitTestVisible = false };
        face.Children.Add(sheen);

        drawing.VerticalAlignment = VerticalAlignment.Center;
        face.Children.Add(drawing);

        // The Bare template shows only the content, so the face Grid is the whole visual. Tag
        // holds the shared CellButton marker object.
        Button button = new()
        {
            Template = Bare,
            Content = face,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Tag = CellButton,
        };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();

        // With the origin at the centre, the hover scale grows the comb around its middle instead
        // of its top-left corner.
        ScaleTransform lift = new();
        button.RenderTransformOrigin = new Point(0.5, 0.5);
        button.RenderTransform = lift;
        button.MouseEnter += (_, _) => HoverRound(button, lift, sheen, true);
        button.MouseLeave += (_, _) => HoverRound(button, lift, sheen, false);
        return button;
    }

    // The line drawing inside a menu comb: a soft coral wash under an ink outline.
    private static FrameworkElement Drawn(string name, bool open)
    {
        // Gives a pointy-top hexagon path, where 0.866 ≈ √3/2. Hex(13, 13, 8) starts at (13, 5)
        // and goes to (19.928, 9). Invariant formatting keeps decimal points out of the way of the
        // commas in the path syntax.
        static string Hex(double cx, double cy, double r) => FormattableString.Invariant(
            $"M{cx},{cy - r} L{cx + r * 0.866},{cy - r / 2} L{cx + r * 0.866},{cy + r / 2} L{cx},{cy + r} L{cx - r * 0.866},{cy + r / 2} L{cx - r * 0.866},{cy - r / 2} Z");

        // All path data below uses this 40×40 coordinate space.
        Canvas canvas = new() { Width = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Center };

        switch (name)
        {
            case "Style":
                Wash("M8,15 L14,8 L26,8 L32,15 L20,33 Z");
                Stroke("M8,15 L14,8 L26,8 L32,15 L20,33 Z M8,15 H32 M14,8 L17,15 L20,33 M26,8 L23,15 L20,33 M17,15 L20,8 L23,15", false);
                break;

            case "Today":
                // The circle is one arc ending at 19.99 rather than 20, because an arc whose end
                // equals its start draws nothing.
                Wash("M20,13 A7,7 0 1 1 19.99,13 Z");
                Stroke("M20,13 A7,7 0 1 1 19.99,13 Z", false);
                // Eight rays at 45° steps run from radius 11 to 16 around (20, 20); ray 0 is
                // "M31.0,20.0 L36.0,20.0". When closed, the rays are drawn in the coral accent.
                for (int ray = 0; ray < 8; ray++)
                {
                    double angle = ray * Math.PI / 4;
                    Stroke(FormattableString.Invariant(
                        $"M{20 + Math.Cos(angle) * 11:F1},{20 + Math.Sin(angle) * 11:F1} L{20 + Math.Cos(angle) * 16:F1},{20 + Math.Sin(angle) * 16:F1}"), true);
                }
                break;

            case "Board":
                Wash(Hex(13, 13, 8));
                Stroke(Hex(13, 13, 8), false);
                // Only the first of the three hexagons gets the coral wash; the other two are
                // outlines.
                Stroke(Hex(27.5, 13, 8), false);
                Stroke(Hex(20.25, 26, 8), false);
                break;

            case "Reached":
                StringBuilder star = new();
                // Ten points 36° apart start at the top (−π/2), alternating between radius 17 and
                // 7.5 around (20, 21). Point 0 is (20.0, 4.0) and point 1 is about (24.4, 14.9).
                for (int point = 0; point < 10; point++)
                {
                    double angle = -Math.PI / 2 + point * Math.PI / 5;
                    double reach = point % 2 == 0 ? 17 : 7.5;
                    star.Append(FormattableString.Invariant(
                        $"{(point == 0 ? "M" : "L")}{20 + Math.Cos(angle) * reach:F1},{21 + Math.Sin(angle) * reach:F1} "));
                }
                star.Append('Z');
                Wash(star.ToString());
                Stroke(star.ToString(), false);
                break;

            // Any other name, such as About here, gets a radius-15 circle with a vertical stroke
            // and a short dot stroke inside.
            default:
                Wash("M20,5 A15,15 0 1 1 19.99,5 Z");
                Stroke("M20,5 A15,15 0 1 1 19.99,5 Z", false);
                Stroke("M20,18 V28 M20,12.5 V13", false);
                break;
        }

        return canvas;

        // The local functions capture canvas and open. Open combs have a coral fill, so their
        // strokes and wash switch to white to stay visible.
        Path Stroke(string data, bool accent = false)
        {
            Path path = new() { Data = Geometry.Parse(data), StrokeThickness = 2.0, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            if (open) path.Stroke = Brushes.White;
            else Theme.Paint(path, Path.StrokeProperty, accent ? "SD.Coral" : "SD.Ink");
            canvas.Children.Add(path);
            return path;
        }

        Path Wash(string data)
        {
            // The wash is fainter when open (0.35) than when closed (0.55), since it lies on the
            // coral fill.
            Path path = new() { Data = Geometry.Parse(data), Opacity = open ? 0.35 : 0.55 };
            if (open) path.Fill = Brushes.White;
            else Theme.Paint(path, Path.FillProperty, "SD.Coral");
            canvas.Children.Add(path);
            return path;
        }
    }

    // Wraps a cell already on the board into a button at the same spot.
    private void AsButton(Grid cell, string name, string tip, Action click)
    {
        // The cell must leave the panel before it can become the button's content, because a WPF
        // element can have only one logical parent.
        Children.Remove(cell);

        Button button = new()
        {
            Template = Bare,
            Content = cell,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Tag = CellButton,
        };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();

        ScaleTransform lift = new();
        Path sheen = new()
        {
            Data = Outline(new Point(CellWidth / 2, CellRadius)),
            Fill = Brushes.White,
            Opacity = 0,
            IsHitTestVisible = false,
        };
        // Index 1 puts the sheen just above the face (index 0) and under the plate and content.
        // Math.Min keeps the insert valid for an empty Children.
        cell.Children.Insert(Math.Min(1, cell.Children.Count), sheen);

        button.RenderTransformOrigin = new Point(0.5, 0.5);
        button.RenderTransform = lift;
        button.MouseEnter += (_, _) => HoverCircle(lift, sheen, true);
        button.MouseLeave += (_, _) => HoverCircle(lift, sheen, false);

        // The button takes the cell's canvas position, and only then is the cell reset to 0,0
        // inside the button. Swapping this order would lose the position.
        Canvas.SetLeft(button, Canvas.GetLeft(cell));
        Canvas.SetTop(button, Canvas.GetTop(cell));
        Canvas.SetLeft(cell, 0);
        Canvas.SetTop(cell, 0);
        Children.Add(button);
    }

    private Grid Cell(int row, int column, string fill, FrameworkElement? content, bool picture, double? overPicture = null, bool glow = true)
    {
        // At gives the cell's centre on the board. Later the Grid's top-left is set to that centre
        // minus half the width and minus the radius.
        Point centre = At(row, column);
        Point middle = new(CellWidth / 2, CellRadius);
        Grid cell = new() { Width = CellWidth, Height = 2 * CellRadius };

        // Over a picture the cell is see-through, elsewhere it is solid.
        double weight = picture ? overPicture ?? OverPicture : 1;
        // The face's opacity is its weight multiplied by Solidness(); the weight is stored next to
        // it in fills.
        Path face = Theme.Paint(Theme.Paint(new Path
        {
            Data = Outline(middle),
            StrokeThickness = 1,
            Opacity = weight * Solidness(),
        }, Shape.FillProperty, fill), Shape.StrokeProperty, "SD.Line");
        fills.Add((face, weight));
        cell.Children.Add(face);

        if (content != null)
        {
            // The plate is a radial gradient from Halo at alpha 224 to fully transparent, placed
            // behind the content. It is recorded in plates with its starting PlateOpacity().
            Ellipse plate = new()
            {
                Width = CellWidth - 8,
                Height = 160,
                IsHitTestVisible = false,
                Opacity = PlateOpacity(),
                Fill = new RadialGradientBrush(
                    Color.FromArgb(224, Halo.R, Halo.G, Halo.B),
                    Color.FromArgb(0, Halo.R, Halo.G, Halo.B))
                {
                    GradientOrigin = new Point(0.5, 0.5),
                },
            };
            plates.Add(plate);
            cell.Children.Add(plate);

            content.HorizontalAlignment = HorizontalAlignment.Center;
            content.VerticalAlignment = VerticalAlignment.Center;
            // The holder caps content at CellWidth − 28 by 168 and keeps it centred inside the
            // hexagon.
            Border holder = new()
            {
                Child = content,
                MaxWidth = CellWidth - 28,
                MaxHeight = 168,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The glow appears only over pictures, in the colour opposite the text: black when
            // lightWords is set, white otherwise.
            if (picture && glow)
            {
                holder.Effect = new DropShadowEffect
                {
                    ShadowDepth = 0,
                    BlurRadius = 8,
                    Opacity = 0.95,
                    Color = lightWords ? Colors.Black : Colors.White,
                };
            }
            cell.Children.Add(holder);
        }

        Canvas.SetLeft(cell, centre.X - CellWidth / 2);
        Canvas.SetTop(cell, centre.Y - CellRadius);
        Children.Add(cell);
        return cell;
    }

    static TextBlock Words(string words, System.Windows.Media.FontFamily font, double size, string ink, double top = 0, double bottom = 0)
    {
        return Theme.Paint(new TextBlock
        {
            Text = words,
            FontFamily = font,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, top, 0, bottom),
        }, TextBlock.ForegroundProperty, ink);
    }

    // Decodes a panel picture: full size for the tile, thumbnail width for
    // the picture list. Only one full-size picture is kept at a time.
    static BitmapSource? Picture(string name, bool thumbnail = false)
    {
        // Thumbnails are cached under their own key, so they sit alongside the full-size decode of
        // the same picture.
        string key = thumbnail ? name + ThumbKey : name;
        if (Decoded.TryGetValue(key, out BitmapSource? found)) return found;

        // A full-size load removes the entries stored under the other bare picture names.
        // Thumbnail and icon entries use different keys and stay.
        if (!thumbnail)
        {
            foreach (string other in Pictures.Where(other => other != name))
                Decoded.Remove(other);
        }

        BitmapSource? picture = null;
        try
        {
            using Stream? stream = typeof(HoneycombPanel).Assembly.GetManifestResourceStream("Pictures." + name + ".png");
            if (stream != null)
            {
                BitmapImage bitmap = new();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the using block can dispose it.
                // Freeze makes the bitmap immutable and usable from other threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // When only DecodePixelWidth is set, the height is scaled to keep the aspect
                // ratio.
                if (thumbnail) bitmap.DecodePixelWidth = ThumbPixels;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                picture = bitmap;
            }
        }
        catch (Exception bad) when (bad is IOException or NotSupportedException or FileFormatException)
        {
            // A picture that fails to decode becomes a blank tile; the warning says which one.
            BravoTra.Diagnostics.AppLog.Warn($"Panel picture {name} couldn't be read: {bad.Message}");
        }

        // A null result is cached too, so a missing or unreadable picture is not tried again.
        Decoded[key] = picture;
        return picture;
    }

    static BitmapSource? Icon(DayPart part)
    {
        // Each DayPart value has its own cache entry; the "icon:" prefix keeps these keys apart
        // from picture names.
        string key = "icon:" + part;
        if (Decoded.TryGetValue(key, out BitmapSource? found)) return found;

        BitmapSource? icon = null;
        try
        {
            using Stream? stream = typeof(HoneycombPanel).Assembly.GetManifestResourceStream(TimeOfDay.IconResource(part));
            if (stream != null)
            {
                BitmapImage image = new();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;   // the file is closed once read
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                icon = image;
            }
        }
        catch (Exception bad) when (bad is IOException or NotSupportedException or FileFormatException)
        {
            BravoTra.Diagnostics.AppLog.Warn($"Icon {part} couldn't be read: {bad.Message}");
        }

        // As with pictures, a failed or missing icon is cached as null and not reloaded.
        Decoded[key] = icon;
        return icon;
    }

    // Swaps every icon on the board to the current part of the day.
    public void ShowDayPart()
    {
        BitmapSource? icon = Icon(TimeOfDay.Now);
        // When the icon can't be loaded, the images keep their previous source instead of going
        // blank.
        if (icon == null) return;

        foreach (Image image in iconImages)
            image.Source = icon;
    }

    /// <summary>
    /// A template made of a lone ContentPresenter gives buttons no chrome. Sealing it lets one
    /// instance be shared by every button.
    /// </summary>
    static ControlTemplate MakeBare()
    {
        ControlTemplate template = new(typeof(Button));
        template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        template.Seal();
        return template;
    }

    private static readonly double CellWidth = Comb.Width;
    public static readonly double PanelWidth = Comb.PanelWidth;
    public static readonly double PanelHeight = Comb.PanelHeight;

    public static readonly string[] Pictures = { "Sunrise", "Sunset", "Spring", "Lake", "Night", "Winter", "Fall" };
    private static readonly HashSet<string> DarkPictures = new() { "Sunset", "Night" };

    private static readonly Brush DarkInk = Frozen(47, 58, 42);
    private static readonly Brush DarkSoftInk = Frozen(77, 90, 69);
    private static readonly Brush LightInk = Frozen(247, 244, 236);
    private static readonly Brush LightSoftInk = Frozen(221, 217, 206);

    private static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");
    private static readonly Dictionary<string, BitmapSource?> Decoded = new();
    private static readonly ControlTemplate Bare = MakeBare();
    /// <summary>
    /// A plain object used only as a marker in Tag, so it matches only by reference.
    /// </summary>
    private static readonly object CellButton = new();
    /// <summary>
    /// Only the cells from row 2 down that Cells() returns.
    /// </summary>
    private static readonly (int Row, int Column)[] PageCells = Cells().Where(c => c.Row >= 2).ToArray();

    // Sparkles only run while the board is on screen.
    private void Watched(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Becoming visible just restarts the timer. Hiding also removes each live sparkle from its
        // parent panel and clears the list, so nothing is left on screen.
        if (IsVisible)
        {
            sparkleTimer.Start();
            return;
        }

        sparkleTimer.Stop();
        foreach ((FrameworkElement sparkle, _, _, _, _) in twinkling)
            (sparkle.Parent as Panel)?.Children.Remove(sparkle);
        twinkling.Clear();
        twinkle.Stop();
    }

    /// <summary>
    /// Adds the parts in order into a vertical StackPanel.
    /// </summary>
    internal static StackPanel Stack(params FrameworkElement[] parts)
    {
        StackPanel panel = new();
        foreach (FrameworkElement part in parts) panel.Children.Add(part);
        return panel;
    }

    /// <summary>
    /// The text helpers fix the font, size and theme ink: Display at 34 for titles, and Sans at
    /// 11.5 in soft ink for notes.
    /// </summary>
    internal static TextBlock Title(string text) => Words(text, Theme.Display, 34.0, "SD.Ink");
    internal static TextBlock Heading(string text, double size) => Words(text, Theme.Display, size, "SD.Ink");
    internal static TextBlock Note(string text, double top = 0.0, double bottom = 0.0) => Words(text, Theme.Sans, 11.5, "SD.SoftInk", top, bottom);

    public sealed partial record BoardControls(Action<WidgetKind> Add, Func<FrameworkElement?> Screens, Action<Widget> Put);
}
