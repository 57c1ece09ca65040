using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using Path = System.Windows.Shapes.Path;

namespace SomedayDesk;

/// <summary>The panel's settings pieces: the birthday and the weather place, the picture and gem choices,
/// the About cells, and the small controls they are built from.</summary>
internal sealed partial class HoneycombPanel
{
    /// <summary>How long the look sliders wait, once they stop moving, before saving.</summary>
    private static readonly TimeSpan LookSaveWait = TimeSpan.FromSeconds(1);

    /// <summary>The Style tab, a cell each: the picture, the light and the dark colors, the backdrop, how the
    /// board shows (three cells), your birthday and ZIP code, and how see-through the panel is with the glow
    /// behind its words.</summary>
    private void StyleCells(bool picture)
    {
        FrameworkElement[] pieces = [PicturePicker(), GemCell(false), GemCell(true), BackdropPicker()];
        for (int i = 0; i < pieces.Length; i++)
            Cell(PageCells[i].Row, PageCells[i].Column, "SD.Paper", pieces[i], picture, null, false);
        BoardLooks(pieces.Length, picture);
        Cell(PageCells[7].Row, PageCells[7].Column, "SD.Paper", BirthdayPicker(), picture, null, false);

        // A change shows at once; the save waits until the sliders have been still a moment.
        DispatcherTimer save = new() { Interval = LookSaveWait };
        LookSliders sliders = new(this, save);
        save.Tick += sliders.Saved;
        StackPanel looks = Titled("See-through");
        sliders.Add(looks, "See-through", LeastOpacity, 1, Solidness(), "clear", "solid",
            "How much of your desktop shows through the panel", sliders.PanelOpacity);
        StackPanel glow = Titled("Glow behind words");
        glow.Margin = new Thickness(0, 8, 0, 0);
        // Set before either slider can change, since the see-through slider moves the glow's.
        sliders.Glow = sliders.Add(glow, "Glow behind words", 0, MostGlow, PlateOpacity(), "none", "most",
            "How much the words glow, so they read over a picture", sliders.WordGlow);
        looks.Children.Add(glow);
        Cell(PageCells[8].Row, PageCells[8].Column, "SD.Paper", looks, picture, null, false);
    }

    /// <summary>Your birthday and the ZIP code for the weather, each in its own field, both kept on this PC.</summary>
    private FrameworkElement BirthdayPicker()
    {
        StackPanel picking = Titled("Your birthday");
        // The birthday is a date only; midnight turns it into the DateTime the picker needs.
        DatePicker picker = new DatePicker { SelectedDateFormat = DatePickerFormat.Short,
            SelectedDate = settings.Birthday?.ToDateTime(TimeOnly.MinValue),
            DisplayDateEnd = DateTime.Today, ToolTip = "Type it (like 3/14/1985) or pick it",
            Width = PillWidth };
        // With no birthday yet, the calendar opens thirty years back instead of on today.
        if (settings.Birthday is null) picker.DisplayDate = DateTime.Today.AddYears(-30);
        AutomationProperties.SetName(picker, "Your birthday");
        picker.SelectedDateChanged += (_, _) => { PickBirthday(picker); Refresh(); };
        Border box = Theme.Field(picker);
        box.HorizontalAlignment = HorizontalAlignment.Center;
        LookInk(box);
        picking.Children.Add(box);
        StackPanel place = Titled("ZIP code for the weather");
        place.Margin = new Thickness(0, 10, 0, 0);
        // MaxLength caps the typing at five characters; it doesn't limit them to digits.
        TextBox zip = new TextBox { Text = settings.WeatherZip ?? "", MaxLength = 5, Width = 80,
            TextAlignment = TextAlignment.Center,
            ToolTip = "Your US ZIP code, for the weather on Today. Leave it empty for no weather." };
        AutomationProperties.SetName(zip, "ZIP code for the weather");
        Border zipBox = Theme.Field(zip);
        zipBox.HorizontalAlignment = HorizontalAlignment.Center;
        LookInk(zipBox);
        place.Children.Add(zipBox);
        TextBlock note = Words("", Theme.Sans, 10.5, "SD.SoftInk", 4, bottom: 0);
        place.Children.Add(note);
        zip.LostKeyboardFocus += (_, _) => SetWeatherZip(zip, note);
        // Clearing focus raises LostKeyboardFocus too, so SetWeatherZip runs twice on Return and has to
        // be harmless to repeat.
        zip.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) { SetWeatherZip(zip, note); Keyboard.ClearFocus(); } };
        picking.Children.Add(place);
        picking.ToolTip = "Your birthday is for your sign and your numbers on Daily inspiration; "
            + "the ZIP code for the weather. Both are kept only on this PC.";
        return picking;
    }

    /// <summary>The picture choice: None, which leaves the cells in the look's own colors, then each picture
    /// of the pack as a small cell. The chosen one is outlined in ink and named under the cells.</summary>
    private FrameworkElement PicturePicker()
    {
        StackPanel panel = Titled("Picture");
        // Rows overlap by a quarter of the hexagon's height so the points nest: rowStep is 36.8 *
        // 0.75 + 3.48 = 31.08, and three rows stand 2 * 31.08 + 36.8 = 98.96 tall.
        double cell = ThumbSize, tall = 36.8, step = cell + ThumbGap, rowStep = tall * 0.75 + 3.48;
        int[] rows = [3, 2, 3];
        Canvas layout = new()
        {
            Width = rows[0] * cell + 8, Height = (rows.Length - 1) * rowStep + tall,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0),
        };
        Brush ink = (Brush)FindResource("SD.Ink");
        int index = 0;
        // None goes first, taking slot 0 of row 0; its null also matches a PanelPicture of null,
        // so None is outlined when no picture is set.
        foreach (string? name in Enumerable.Prepend<string?>(Pictures, null))
        {
            int row = 0, slot = index;                       // this cell's row, and its slot within it
            while (row < rows.Length - 1 && slot >= rows[row]) slot -= rows[row++];
            index++;
            bool chosen = settings.PanelPicture == name;
            Grid shown = new() { Width = cell, Height = tall };
            Geometry miniature = MiniCell(shown.Width, shown.Height);
            Path border = new() { Data = miniature, StrokeThickness = chosen ? 2.5 : 1 };
            // When the picture doesn't load, the cell is painted like None.
            if (name is not null && Picture(name, true) is { } image)
                border.Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            else
                Theme.Paint(border, Shape.FillProperty, "SD.Surface");
            if (chosen) border.Stroke = ink;
            else Theme.Paint(border, Shape.StrokeProperty, "SD.Line");
            shown.Children.Add(border);
            Button pick = new()
            {
                Template = Bare, Content = shown, Cursor = Cursors.Hand,
                ToolTip = name ?? "No picture: the cells in the look's own colors",
            };
            AutomationProperties.SetName(pick, name ?? "No picture");
            pick.Click += (_, _) => app.UsePicture(name);
            // Shorter rows shift right by half a step per missing cell, so row 1's two cells sit
            // in the gaps of row 0's three, making a honeycomb.
            Canvas.SetLeft(pick, (rows[0] - rows[row]) * step / 2d + slot * step);
            Canvas.SetTop(pick, row * rowStep);
            layout.Children.Add(pick);
        }
        panel.Children.Add(layout);
        TextBlock chosenName = Words(settings.PanelPicture ?? "None", Theme.Display, 13.5, "SD.Ink", 2, bottom: 0);
        chosenName.FontStyle = FontStyles.Italic;
        panel.Children.Add(chosenName);
        return panel;
    }

    /// A pointy-topped hexagon filling the given box, the outline of a picture thumbnail.
    private static System.Windows.Media.Geometry MiniCell(double width, double height)
    {
        // The slanted sides meet the upright ones a quarter of the height in from top and bottom:
        // for a 36.8 box, at 9.2 and 27.6.
        Point[] points = [new(width / 2, 0), new(width, height / 4), new(width, height * 3 / 4),
            new(width / 2, height), new(0, height * 3 / 4), new(0, height / 4)];
        PathFigure figure = new() { IsClosed = true, StartPoint = points[0] };
        foreach (Point point in points.Skip(1)) figure.Segments.Add(new LineSegment(point, true));
        PathGeometry geometry = new([figure]);
        // Frozen, it can't be changed afterwards and can be shared between shapes.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>The About page: name, version and maker in the middle cell, then the cells for updates,
    /// crash reports, support, the tour, the font credit and quitting; the other cells stay empty.</summary>
    private void AboutCells(bool picture)
    {
        StackPanel name = new();
        name.Children.Add(Words("SomedayDesk", Theme.Title, 26, "SD.Ink", 0, bottom: 0));
        name.Children.Add(Words($"Version {UpdateCheck.Running}", Theme.Sans, 12, "SD.Ink", 2, bottom: 0));
        TextBlock credit = Words("", Theme.Sans, 11, "SD.SoftInk", 4, bottom: 0);
        credit.Inlines.Add("by ");
        credit.Inlines.Add(Theme.OpenLink("Bluefern Studio", "Open Bluefern Studio's website in your browser",
            Theme.CompanyUrl));
        name.Children.Add(credit);
        // The privacy policy and the terms sit under all of it.
        name.Children.Add(Theme.LegalLinks(Words("", Theme.Sans, 11, "SD.SoftInk", 4, bottom: 0)));
        // The loading screen at start-up, off if it's in your way: a tick box like the others
        // below, carrying the setting the same instant it's clicked.
        CheckBox intro = Box("Play intro at start", settings.PlayIntro);
        intro.Margin = new Thickness(0, 6, 0, 0);
        intro.Click += (_, _) =>
        {
            // A box with no state counts as off.
            settings.PlayIntro = intro.IsChecked ?? false;
            settings.Save();
            AppLog.Info("Play intro at start: " + (settings.PlayIntro ? "on" : "off"));
        };
        name.Children.Add(intro);
        (int Row, int Column)[] below = PageCells.Where(c => c.Row == PageCells[^1].Row).ToArray();
        (int Row, int Column)[] above = PageCells.Where(c => c.Row != PageCells[^1].Row).ToArray();
        (int Row, int Column) updates = below[0], crash = below[1], middle = below[2], support = below[3],
            tour = above[1], creditCell = above[2];
        Cell(middle.Row, middle.Column, "SD.Paper", name, picture);
        // The last cell is left out here because Quit fills it; every cell not given content is
        // still drawn as empty paper, so the honeycomb has no holes.
        foreach ((int row, int column) in PageCells[..^1])
            if ((row, column) != updates && (row, column) != crash && (row, column) != middle && (row, column) != support
                && (row, column) != creditCell && (row, column) != tour)
                Cell(row, column, "SD.Paper", null, picture);
        // With updates not offered, that cell is drawn empty rather than missing.
        if (!app.UpdatesOffered) Cell(updates.Row, updates.Column, "SD.Paper", null, picture);
        if (app.UpdatesOffered)
        {
            StackPanel gettingUpdates = Titled("Updates");
            CheckBox check = Box("Check for new versions", settings.CheckForUpdates);
            check.Click += async (_, _) =>
            {
                bool on = check.IsChecked ?? false;
                settings.CheckForUpdates = on;
                // The choice is saved and logged before the await, so it is stored whatever
                // SetUpdates then does.
                settings.Save();
                AppLog.Info("Check for new versions: " + (on ? "on" : "off"));
                await app.SetUpdates(on);
            };
            gettingUpdates.Children.Add(check);
            gettingUpdates.Children.Add(Words("Asks our website now and then; sends nothing about you.", Theme.Sans, 10.5, "SD.SoftInk", 6));
            Cell(updates.Row, updates.Column, "SD.Paper", gettingUpdates, picture, glow: false);
        }
        StackPanel crashes = Titled("Crash reports");
        // Not yet chosen shows as unticked.
        CheckBox autoSend = Box("Send them automatically", CrashReporter.AutoSend ?? false);
        // This choice is stored by CrashReporter, not in settings, so no settings.Save here.
        autoSend.Click += (_, _) => CrashReporter.AutoSend = autoSend.IsChecked ?? false;
        crashes.Children.Add(autoSend);
        crashes.Children.Add(Words("Otherwise you're asked each time something goes wrong.", Theme.Sans, 10.5, "SD.SoftInk", 6));
        Cell(crash.Row, crash.Column, "SD.Paper", crashes, picture, glow: false);
        StackPanel supports = Titled("Support");
        supports.Children.Add(Pill("Send logs...", "Send SomedayDesk's log to Bluefern Studio, to help with a problem",
            async () => await app.SendLogs()));
        supports.Children.Add(Pill("Open log folder", "Show the log files in File Explorer", app.OpenLogs));
        Cell(support.Row, support.Column, "SD.Paper", supports, picture, glow: false);
        // New here: redo the small tour, for anyone who dismissed it.
        StackPanel newHere = Titled("New here?");
        newHere.Children.Add(Pill("Show me around",
            "The short tour of adding a goal and a habit, from the start", app.Tour));
        newHere.Children.Add(Pill("Read the guide",
            "Open SomedayDesk's guide in your browser: how to use it, every setting, and answers",
            () => Theme.OpenAddress(Theme.GuideUrl)));
        Cell(tour.Row, tour.Column, "SD.Paper", newHere, picture, glow: false);
        Cell(creditCell.Row, creditCell.Column, "SD.Paper", Theme.FontCredit(
            Words("", Theme.Sans, 10.5, "SD.SoftInk")), picture);
        StackPanel quit = Titled("Quit");
        quit.Children.Add(Words("Closing the panel leaves the board on your desktop. Quit takes it off too.", Theme.Sans, 10.5, "SD.SoftInk", 0, 6));
        quit.Children.Add(Pill("Quit SomedayDesk", "Close the panel and take the board off the desktop", app.Quit));
        (int Row, int Column) quitCell = PageCells[^1];
        Cell(quitCell.Row, quitCell.Column, "SD.Paper", quit, picture, glow: false);
    }

    /// <summary>A tick box with its words as the label, wrapped to a button's width and centered in its cell.</summary>
    private static CheckBox Box(string words, bool on) => new()
    {
        Content = new TextBlock { Text = words, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = PillWidth },
        Style = Theme.CheckBox, IsChecked = on, HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// A five-pointed star, point straight up, centered on the given middle.
    internal static Geometry Star(Point middle, double radius)
    {
        PathFigure figure = new() { IsClosed = true };
        for (int point = 0; point < 10; point++)
        {
            // Ten points 36 degrees apart, alternating full radius and 0.45 of it; starting at -90
            // degrees puts point 0 at (middle.X, middle.Y - radius), straight up since y grows
            // downward.
            double r = point % 2 == 0 ? radius : radius * 0.45, angle = (-90 + 36.0 * point) * System.Math.PI / 180;
            Point spot = new(middle.X + r * System.Math.Cos(angle), middle.Y + r * System.Math.Sin(angle));
            if (point == 0) figure.StartPoint = spot;
            else figure.Segments.Add(new LineSegment(spot, true));
        }
        PathGeometry geometry = new([figure]);
        geometry.Freeze();
        return geometry;
    }

    /// A cell's outline shrunk to its inner share, around the cell's own middle.
    private static Geometry InnerOutline()
    {
        // Cloned so the transform goes on a copy, not on the geometry Outline returned.
        Geometry inner = Outline(new Point(CellWidth / 2, CellRadius)).Clone();
        // Scaled around the point the outline was drawn about, so the inner ring stays centered in
        // the cell.
        inner.Transform = new ScaleTransform(RingShare, RingShare, CellWidth / 2, CellRadius);
        inner.Freeze();
        return inner;
    }

    /// <summary>Back and More around "page of pages"; each turns the page and redraws the panel.</summary>
    private FrameworkElement PageTurner(int page, int pageCount, Action<int> turn)
    {
        StackPanel turner = new() { Orientation = Orientation.Horizontal };
        Button back = Theme.GlyphButton("\uE76B", "Back");
        // Back is off on the first page and More on the last; with a pageCount of zero both are
        // off and the text reads "1 of 0".
        back.IsEnabled = page > 0;
        // The page turns before Refresh so the redraw shows the new page.
        back.Click += (_, _) => { turn(page - 1); Refresh(); };
        Button more = Theme.GlyphButton("\uE76C", "More");
        more.IsEnabled = page < pageCount - 1;
        more.Click += (_, _) => { turn(page + 1); Refresh(); };
        TextBlock where = Words($"{page + 1} of {pageCount}", Theme.Sans, 12.5, "SD.Ink", 0, bottom: 0);
        where.VerticalAlignment = VerticalAlignment.Center;
        where.Margin = new Thickness(8, 0, 8, 0);
        turner.Children.Add(back);
        turner.Children.Add(where);
        turner.Children.Add(more);
        return turner;
    }

    /// <summary>A cell's column under its heading, the heading haloed so it reads over a picture.</summary>
    private StackPanel Titled(string heading)
    {
        StackPanel titled = new();
        TextBlock words = Words(heading, Theme.Sans, 13, "SD.Ink", 0, 5);
        words.FontWeight = FontWeights.SemiBold;
        words.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            ShadowDepth = 0, BlurRadius = 8, Opacity = 0.95,
            Color = lightWords ? Colors.Black : Colors.White,
        };
        titled.Children.Add(words);
        return titled;
    }

    /// <summary>A settings button of the house width; the primary style when it's the one to press.</summary>
    private static Button Pill(object content, string tip, Action click, bool on = false)
    {
        Button pill = new()
        {
            Content = content, ToolTip = tip, Style = on ? Theme.Primary : Theme.Button, FontSize = 12,
            Width = PillWidth, Padding = new Thickness(6, 2, 6, 3), Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Only text content gives the button an automation name here.
        if (content is string text) AutomationProperties.SetName(pill, text);
        pill.Click += (_, _) => click();
        LookInk(pill);
        return pill;
    }

    /// <summary>The gems of the light or the dark looks, three to a row; a click picks that look's colors.</summary>
    private FrameworkElement GemCell(bool dark)
    {
        Palette[] looks = dark ? Palette.DarkOnes : Palette.Light;
        string chosen = Palette.Named(dark ? settings.DarkColors : settings.LightColors, dark).Name;
        StackPanel cell = new();
        cell.Children.Add(Theme.Paint(new TextBlock
        {
            Text = dark ? "\uE708" : "\uE706", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4),
            ToolTip = dark ? "Dark look" : "Light look",
        }, TextBlock.ForegroundProperty, "SD.SoftInk"));
        // One row per three looks, rounded up: seven looks make three rows.
        Canvas gems = new() { Width = 90, Height = Math.Ceiling(looks.Length / 3d) * GemStep };
        Brush ink = (Brush)FindResource("SD.Ink");
        for (int i = 0; i < looks.Length; i++)
        {
            Palette palette = looks[i];
            // A gem is outlined only in the set of the look now showing, though its name is still
            // written under the other set.
            bool on = palette.Name == chosen && dark == Theme.IsDark;
            // Look i sits in column i % 3 and row i / 3; look 4 is centered at 1.5 GemStep across
            // and down.
            Canvas gem = GemArt.Draw(palette.Gem, new Point(GemStep * (i % 3 + 0.5), GemStep * (i / 3 + 0.5)), GemSize, on, ink);
            gem.Cursor = Cursors.Hand;
            gem.ToolTip = Gems.Sentence(palette.Gem) + " (" + (dark ? "dark" : "light") + " look)";
            AutomationProperties.SetName(gem, palette.Name + " colors, " + (dark ? "dark" : "light") + " look");
            // The press is handled too, so neither half of the click reaches what lies under the
            // gems.
            gem.MouseLeftButtonDown += (_, e) => e.Handled = true;
            gem.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                pickGem(dark, palette.Name);
            };
            gems.Children.Add(gem);
        }
        cell.Children.Add(gems);
        TextBlock chosenName = Words(chosen, Theme.Display, 13.5, "SD.Ink", 2, bottom: 0);
        chosenName.FontStyle = FontStyles.Italic;
        cell.Children.Add(chosenName);
        return cell;
    }
}
