/*
 * Builds the board-side cells of the honeycomb panel: Goal, Steps and Progress cards, the add
 * palette, the display and wallpaper settings, the backdrop pills, and the paged Reached shelf
 * with actions for a chosen card. Each builder fills a StackPanel and passes it to Cell with a row
 * and column, mostly taken from PageCells, and then wires up clicks. Those clicks change the card
 * or the settings, persist with board.Saved or settings.Save, and then call into the board to
 * reach, put back or remove a card. Two fields are shared across calls: chosenReached and
 * reachedPage. They decide what the Reached page shows, and clicks that change them call Refresh
 * or go through the board. When still is set, steps render as plain text instead of checkboxes,
 * and an undated goal shows no hint.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using Path = System.Windows.Shapes.Path;

namespace SomedayDesk;

internal sealed partial class HoneycombPanel : Canvas
{
    /// <summary>A Goal card in its cell: the goal, the day it is set for, and one
    /// click marks it reached (it celebrates and goes to Reached, where Put back
    /// undoes it).</summary>
    private void GoalCell(int row, int column, Widget card, DateOnly today, bool picture)
    {
        StackPanel panel = new();
        // The seal is a 34×34 grid holding a gold-stroked circle and a star centred at (17, 18).
        // Both are painted with theme keys rather than fixed brushes.
        Grid seal = new() { Width = 34, Height = 34, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        seal.Children.Add(Theme.Paint(Theme.Paint(new Ellipse { StrokeThickness = 2 }, Shape.FillProperty, "SD.FieldBack"), Shape.StrokeProperty, "SD.Gold"));
        seal.Children.Add(Theme.Paint(new Path { Data = Star(new Point(17, 18), 10), StrokeThickness = 1.5, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round }, Shape.StrokeProperty, "SD.Gold"));
        panel.Children.Add(seal);
        TextBlock text = Words(card.Text, Theme.Display, 16, "SD.Ink", 0, 0);
        // MaxHeight 46 with word ellipsis limits long goal text to the space the cell allows. The
        // tooltip still carries the full text.
        text.MaxHeight = 46;
        text.TextTrimming = TextTrimming.WordEllipsis;
        text.ToolTip = card.Text;
        panel.Children.Add(text);
        // A dated goal shows "by" and its date in US month-day-year form. An undated goal shows an
        // empty line when still is set, and the click hint otherwise.
        panel.Children.Add(Words(card.Date is { } by ? "by " + by.ToString("MMM d, yyyy", US) : still ? "" : "Click when you've reached it", Theme.Sans, 11, "SD.SoftInk", 3, 0));
        Grid cell = Cell(row, column, "SD.Paper", panel, picture);
        EditCorner(cell, card);
        // The action sets Reached and ReachedOn before saving, so the saved board already holds
        // the reached state when board.Reach runs.
        AsButton(cell, card.Text, "Click when you've reached it: it celebrates and goes to Reached (Put back there undoes it)", () =>
        {
            card.Reached = true;
            card.ReachedOn = today;
            board.Saved();
            board.Reach(card);
        });
    }

    /// <summary>A Steps card in its cell: four of its steps at a time, starting just
    /// before the first one not done, each ticked off right here.</summary>
    private void StepsCell(int row, int column, Widget card, DateOnly today, bool picture)
    {
        // The panel is 44 less than CellWidth, so trimmed lines end inside the cell's shape.
        StackPanel panel = new() { Width = CellWidth - 44 };
        TextBlock name = Words(Glance.Short(card.Text), Theme.Sans, 13.5, "SD.Ink", 0, 4);
        name.FontWeight = FontWeights.SemiBold;
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.ToolTip = card.Text;
        panel.Children.Add(name);
        // next is the index of the first step not yet done. It is -1 when every step is done or
        // the list is empty.
        int next = card.Steps.FindIndex(st => !st.Done);
        // Lists no longer than MostSteps start at 0. Longer lists start one before the first
        // undone step, clamped so a full window always fits. With MostSteps at 4 and 10 steps,
        // first undone at 6 gives 5, so steps 5 to 8 show. When all are done, next is -1, which
        // becomes 10 and clamps to 6, the last four.
        int first = card.Steps.Count <= MostSteps ? 0 : Math.Clamp(next < 0 ? card.Steps.Count : next - 1, 0, card.Steps.Count - MostSteps);
        // The "x of y done" count is added only when some steps are hidden by the window.
        if (card.Steps.Count > MostSteps)
            panel.Children.Add(Words($"{card.Steps.Count(st => st.Done)} of {card.Steps.Count} done", Theme.Sans, 11, "SD.SoftInk", 0, 3));
        foreach (Step step in card.Steps.Skip(first).Take(MostSteps))
        {
            if (still)
            {
                // A still rendering shows a tick or a bullet, and done steps get soft ink with a
                // strikethrough.
                TextBlock line = Words((step.Done ? "✓ " : "• ") + step.Text, Theme.Sans, 12.5, step.Done ? "SD.SoftInk" : "SD.Ink", 0, 4);
                line.TextWrapping = TextWrapping.NoWrap;
                line.TextTrimming = TextTrimming.CharacterEllipsis;
                if (step.Done) line.TextDecorations = TextDecorations.Strikethrough;
                panel.Children.Add(line);
            }
            else
            {
                CheckBox box = new()
                {
                    Content = new TextBlock { Text = step.Text, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = step.Text },
                    IsChecked = step.Done,
                    Style = Theme.CheckBox,
                    Margin = new Thickness(0, 0, 0, 4),
                };
                // Tracking.SetStep records the new state and returns whether this tick made the
                // card reached. The board is saved first, then Reach runs only on that result.
                box.Click += (_, _) =>
                {
                    bool reached = Tracking.SetStep(card, step, today, box.IsChecked == true);
                    AppLog.Info("Step " + (box.IsChecked == true ? "done" : "undone"));
                    board.Saved();
                    if (reached) board.Reach(card);
                };
                panel.Children.Add(box);
            }
        }
        EditCorner(Cell(row, column, "SD.Paper", panel, picture), card);
    }

    /// <summary>The pencil in a cell's corner, for changing the card.</summary>
    private void EditCorner(Grid cell, Widget card, bool onAccent = false)
    {
        // Cards marked TodayOnly get a tooltip that also offers showing them on the board.
        Button pencil = Theme.GlyphButton("\uE70F", card.TodayOnly ? "Change it, or show it on the board too" : "Change it");
        pencil.Width = pencil.Height = 24;
        pencil.FontSize = 11;
        pencil.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        pencil.VerticalAlignment = VerticalAlignment.Top;
        // The top margin of 44 and right margin of 20 keep the pencil inside the cell's
        // upper-right edge.
        pencil.Margin = new Thickness(0, 44, 20, 0);
        if (onAccent) pencil.Foreground = System.Windows.Media.Brushes.White;
        // Marking the event handled stops the click from going on to the cell. BeginInvoke opens
        // the edit window only after the current click has finished.
        pencil.Click += (_, e) => { e.Handled = true; Dispatcher.BeginInvoke(() => EditWindow.Open(card, board)); };
        cell.Children.Add(pencil);
    }

    /// <summary>A Progress card in its cell: its ring and an Add box.</summary>
    private void ProgressCell(int row, int column, Widget card, DateOnly today, bool picture)
    {
        StackPanel panel = new() { Width = CellWidth - 44 };
        TextBlock name = Words(Glance.Short(card.Text), Theme.Sans, 13.5, "SD.Ink", 0, 4);
        name.FontWeight = FontWeights.SemiBold;
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.ToolTip = card.Text;
        panel.Children.Add(name);
        // A null Done counts as 0. The percent is floored, so 0.996 shows "99%" and "100%" appears
        // only at 1 or more.
        double portion = Tracking.Done(card) ?? 0;
        // The label pairs the amount with the target, each formatted with the card's unit. IsThere
        // decides the ring's finished look.
        FrameworkElement ring = Glance.Ring(portion,
            Math.Floor(portion * 100).ToString(US) + "%", Tracking.Amount(card.Amount, card.Unit) + " of " + Tracking.Amount(card.Target, card.Unit), Tracking.IsThere(card));
        ring.Margin = new Thickness(0);
        ring.LayoutTransform = new System.Windows.Media.ScaleTransform(ProgressRingScale, ProgressRingScale);
        panel.Children.Add(ring);
        TextBox amount = new() { FontSize = 12.5, ToolTip = "How much to add (a minus sign takes away)" };
        AutomationProperties.SetName(amount, "Add to " + card.Text);
        Button add = new() { Content = "Add", Style = Theme.Button, FontSize = 12.5, Padding = new Thickness(10, 3, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
        // The Add button and the key handler both pass the same box, card and day, so they add
        // progress the same way.
        add.Click += (_, _) => AddProgress(amount, card, today);
        amount.KeyDown += (_, e) => ProgressKeyDown(amount, card, today, e);
        DockPanel row2 = new() { Margin = new Thickness(6, 6, 6, 0) };
        // The Add button is docked right and added before the field. With DockPanel's default
        // last-child fill, the field then takes the remaining width.
        DockPanel.SetDock(add, Dock.Right);
        row2.Children.Add(add);
        row2.Children.Add(Theme.Field(amount));
        LookInk(row2);
        panel.Children.Add(row2);
        EditCorner(Cell(row, column, "SD.Paper", panel, picture), card);
    }

    /// <summary>The add palette as cells, one for each kind of widget, with blank cells after.</summary>
    private void BoardCells(bool picture)
    {
        (string Icon, string Name, string Hint, WidgetKind Kind)[] items = PanelWindow.Addable;
        // The loop stops at whichever array is shorter, so kinds beyond the number of page cells
        // get no cell.
        for (int i = 0; i < items.Length && i < PageCells.Length; i++)
        {
            (string icon, string name, string hint, WidgetKind kind) = items[i];
            (int row, int column) = PageCells[i];
            StackPanel panel = new();
            Grid ring = new() { Width = 50, Height = 50, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            ring.Children.Add(Theme.Paint(Theme.Paint(new Ellipse { StrokeThickness = 1 }, Shape.FillProperty, "SD.Pill"), Shape.StrokeProperty, "SD.Line"));
            ring.Children.Add(Theme.Paint(new TextBlock { Text = icon, FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 22, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "SD.Ink"));
            LookInk(ring);
            panel.Children.Add(ring);
            panel.Children.Add(Words(name, Theme.Display, 17, "SD.Ink", 0, 0));
            panel.Children.Add(Words("+ add", Theme.Sans, 11.5, "SD.SoftInk", 2, 0));
            Grid cell = Cell(row, column, "SD.Paper", panel, picture);
            // Clicking a palette cell hands its widget kind to controls.Add.
            AsButton(cell, "Add " + name, hint, () => controls.Add(kind));
        }
        // The leftover page cells are drawn empty so the honeycomb stays whole. If there are more
        // kinds than cells, this loop does not run.
        for (int i = items.Length; i < PageCells.Length; i++) Cell(PageCells[i].Row, PageCells[i].Column, "SD.Paper", null, picture);
    }

    /// <summary>Where the board sits, whether this panel goes into the wallpaper,
    /// and which screen it shows on.</summary>
    private void BoardLooks(int first, bool picture)
    {
        // Where the board sits: one of three ways.
        StackPanel display = Titled("Show the board");
        (string Name, string Hint, DisplayMode Mode)[] ways =
        [
            ("Behind icons", "The board becomes part of the wallpaper, behind the desktop's icons, when you close the panel; opening it brings the cards up to use", DisplayMode.BehindIcons),
            ("Under windows", "The board and this panel sit on the desktop like wallpaper, over its icons: your windows cover them, and Show desktop brings them up", DisplayMode.OnDesktop),
            ("On top", "The board and this panel above every window, all the time", DisplayMode.OnTop),
        ];
        // Each pill shows as selected when its mode equals board.Display. Clicking a pill calls
        // board.SetDisplay with the mode captured for that pill.
        for (int i = 0; i < ways.Length; i++)
        {
            (string name, string hint, DisplayMode mode) = ways[i];
            display.Children.Add(Pill(name, hint, () => board.SetDisplay(mode), board.Display == mode));
        }
        // This method uses PageCells at first, first + 1 and first + 2, so the caller must leave
        // three cells free from first.
        Cell(PageCells[first].Row, PageCells[first].Column, "SD.Paper", display, picture, null, false);
        // Behind icons can also draw this panel into the wallpaper when it closes.
        StackPanel inWallpaper = Titled("Behind icons");
        CheckBox panelsToo = Box("Put this panel in the wallpaper too", settings.PanelInWallpaper);
        panelsToo.ToolTip = "When the board is behind your icons and you close the panel, draw the panel into the wallpaper with the cards";
        // The checkbox state is saved to settings and logged as soon as it is clicked.
        panelsToo.Click += (_, _) =>
        {
            settings.PanelInWallpaper = panelsToo.IsChecked == true;
            settings.Save();
            AppLog.Info("Panel in the wallpaper: " + (settings.PanelInWallpaper ? "on" : "off"));
        };
        inWallpaper.Children.Add(panelsToo);
        inWallpaper.Children.Add(Words("When you close it. Otherwise only the cards go there.", Theme.Sans, 10.5, "SD.SoftInk", 6, 0));
        Cell(PageCells[first + 1].Row, PageCells[first + 1].Column, "SD.Paper", inWallpaper, picture, null, false);
        (int screenRow, int screenColumn) = PageCells[first + 2];
        // When controls.Screens gives no picker, that slot still gets an empty cell, so the layout
        // has no gap.
        if (controls.Screens() is { } pickScreen)
        {
            StackPanel showing = Titled("Show on");
            showing.Children.Add(Words("click a screen", Theme.Sans, 11, "SD.SoftInk", 0, 4));
            pickScreen.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            LookInk(pickScreen);
            showing.Children.Add(pickScreen);
            Cell(screenRow, screenColumn, "SD.Paper", showing, picture, null, false);
        }
        else Cell(screenRow, screenColumn, "SD.Paper", null, picture);
    }

    /// <summary>The backdrop pills.</summary>
    private FrameworkElement BackdropPicker()
    {
        StackPanel look = Titled("Backdrop");
        (string Name, string Hint, Backdrop Choice)[] choices =
        [
            ("Your own", "Clear: your own wallpaper", Backdrop.Plain),
            ("Cork", "A cork board behind the widgets", Backdrop.Cork),
            ("Morning Sky", "Daybreak behind the widgets: the sun rising over misty hills", Backdrop.MorningSky),
            ("Night Sky", "A night sky behind the widgets", Backdrop.NightSky),
        ];
        for (int i = 0; i < choices.Length; i++)
        {
            (string name, string hint, Backdrop choice) = choices[i];
            // After changing the backdrop, Refresh rebuilds the panel so the pills and the look
            // match the new choice.
            look.Children.Add(Pill(name, hint, () => { board.SetBackdrop(choice); Refresh(); }, board.Backdrop == choice));
        }
        return look;
    }

    /// <summary>What has been reached, a page at a time: a heading, the reached cards,
    /// a cell for the chosen one, and a page turner when they run over a page.</summary>
    private void ReachedCells(bool picture)
    {
        List<Widget> shelf = board.Shelf;
        // A chosen card that is no longer on the shelf is dropped, so the actions cell never shows
        // a card that has gone.
        if (chosenReached is not null && !shelf.Contains(chosenReached)) chosenReached = null;
        // The heading, with the star.
        StackPanel heading = new();
        heading.Children.Add(Theme.Paint(new Path { Data = Star(new Point(16, 16), 16), Width = ThumbSize, Height = ThumbSize, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) }, Shape.FillProperty, "SD.Gold"));
        heading.Children.Add(Words(shelf.Count == 0 ? "Nothing here yet." : shelf.Count.ToString(US) + " so far.", Theme.Display, 19, "SD.Ink", 0, 0));
        if (shelf.Count > 0)
        {
            TextBlock keep = Words("Well done.", Theme.Display, 15, "SD.SoftInk", 2, 0);
            keep.FontStyle = System.Windows.FontStyles.Italic;
            heading.Children.Add(keep);
        }
        Cell(PageCells[0].Row, PageCells[0].Column, "SD.Paper", heading, picture);
        // One cell goes to the heading and one to the message or actions cell. The rest can hold
        // reached cards.
        int perPage = PageCells.Length - 2;
        bool turning = shelf.Count > perPage;
        // When the shelf overflows, the last cell becomes the page turner, which leaves one fewer
        // card per page.
        int cardsPerPage = turning ? perPage - 1 : perPage;
        // The page count is a ceiling division with a minimum of 1. With 12 page cells, perPage is
        // 10. With 23 cards, turning is on, 9 cards fit per page, and (23 + 8) / 9 gives 3 pages.
        int shelfPages = Math.Max(1, (shelf.Count + cardsPerPage - 1) / cardsPerPage);
        // Clamping keeps reachedPage valid after the shelf shrinks. In that example, page 2 shows
        // cards 18 to 22.
        reachedPage = Math.Clamp(reachedPage, 0, shelfPages - 1);
        List<Widget> onPage = shelf.Skip(reachedPage * cardsPerPage).Take(cardsPerPage).ToList();
        int index = 1;
        foreach (Widget widget in onPage)
        {
            (int row, int column) = PageCells[index++];
            GoldCell(row, column, widget, picture);
        }
        (int sayingRow, int sayingColumn) = PageCells[index++];
        // This cell has three cases. An empty shelf gets instructions, a chosen card gets its
        // actions, and otherwise a prompt to choose one appears.
        if (shelf.Count == 0)
            Cell(sayingRow, sayingColumn, "SD.Paper", Words("When you reach a goal, click it on Today, or double-click its card, click the pencil and check \"I reached this goal\". It celebrates, then comes to rest here. Countdowns you mark done come here too.", Theme.Sans, 11.5, "SD.SoftInk", 0, 0), picture);
        else if (chosenReached is { } chosen)
            ActionsCell(sayingRow, sayingColumn, chosen, picture);
        else Cell(sayingRow, sayingColumn, "SD.Paper", Words("Click a goal to put it back on the board, share it or remove it.", Theme.Sans, 12, "SD.SoftInk", 0, 0), picture);
        // Blank cells fill up to the turner's cell when paging, or to the end of PageCells
        // otherwise.
        int lastBlank = turning ? PageCells.Length - 1 : PageCells.Length;
        while (index < lastBlank)
        {
            (int row, int column) = PageCells[index++];
            Cell(row, column, "SD.Paper", null, picture);
        }
        if (turning)
        {
            (int turnRow, int turnColumn) = PageCells[^1];
            Cell(turnRow, turnColumn, "SD.Paper",
                PageTurner(reachedPage, shelfPages, page => reachedPage = page), picture, null, false);
        }
    }

    /// <summary>One reached card in a gold cell, with when it got there: click it to choose it.</summary>
    private void GoldCell(int row, int column, Widget widget, bool picture)
    {
        // chosen compares this widget with the stored chosenReached.
        bool chosen = widget == chosenReached;
        bool countdown = widget.Kind == WidgetKind.Countdown;
        StackPanel panel = new();
        TextBlock name = Words(Glance.Short(widget.Text), Theme.Display, 16.5, "SD.GoldInk", 0, 0);
        name.FontWeight = FontWeights.SemiBold;
        name.MaxHeight = 66;
        name.TextTrimming = TextTrimming.WordEllipsis;
        panel.Children.Add(name);
        panel.Children.Add(Words(countdown ? "Done" : "Reached", Theme.Sans, 11, "SD.GoldInk", 10, 0));
        if (widget.ReachedOn is { } day)
            panel.Children.Add(Words(day.ToString("ddd, MMM d, yyyy", US), Theme.Sans, 11, "SD.GoldInk", 0, 0));
        // Gold cells use the gold fill and GoldOverPicture for the picture case.
        Grid cell = Cell(row, column, "SD.Gold", panel, picture, GoldOverPicture, false);
        if (chosen)
        {
            // The white inner band marks the chosen card. It ignores hit tests, so clicks on it
            // still reach the cell.
            Path band = new() { Data = InnerOutline(), StrokeThickness = 3, Stroke = System.Windows.Media.Brushes.White, IsHitTestVisible = false };
            cell.Children.Add(band);
        }
        AsButton(cell, widget.Text, chosen ? "Click to let it go" : "Click to put it back, share it or remove it", () =>
        {
            // Clicking toggles the choice: the chosen card is let go, and any other card becomes
            // the chosen one. Refresh then redraws the page.
            chosenReached = chosen ? null : widget;
            Refresh();
        });
    }

    /// <summary>What a chosen reached card can do: put it back, share it or remove it.</summary>
    private void ActionsCell(int row, int column, Widget widget, bool picture)
    {
        StackPanel panel = Titled(Glance.Short(widget.Text));
        // This cast relies on Titled putting its title TextBlock as the first child.
        TextBlock name = (TextBlock)panel.Children[0];
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.MaxWidth = 128;
        // The choice is cleared before PutBack, so the next rendering does not look for the moved
        // card.
        panel.Children.Add(Pill("Put back", "Put it back on the board where it was", () => { chosenReached = null; board.PutBack(widget); }, false));
        // The share caption says "done" for countdowns and "goal reached" for other kinds.
        panel.Children.Add(Pill("Share", "Share a picture of it, with the day you reached it", () => ShareWindow.Open(Sharing.Reached(board, widget), widget.Kind == WidgetKind.Countdown ? "done" : "goal reached"), false));
        panel.Children.Add(Pill("Remove", "Remove it for good", () =>
        {
            // Removal happens only after the user confirms in the dialog. Cancel returns with the
            // choice and the shelf unchanged.
            if (!AskWindow.Ask(Window.GetWindow(this), "Remove", "Remove \"" + widget.Text + "\" for good?", "Remove", "Cancel")) return;
            chosenReached = null;
            board.Remove(widget);
        }, false));
        Cell(row, column, "SD.Paper", panel, picture, null, false);
    }
}
