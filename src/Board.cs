using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BravoTra.Diagnostics;

namespace SomedayDesk;

/// <summary>
/// One window per shown screen for the whole board, kept just above the desktop.
///
/// Every two seconds a timer looks at the date and redraws the board when the day
/// has turned, keeps the windows in their place, may fly a shooting star or a bird,
/// and shows or hides the board when a full-screen app comes or goes.
/// </summary>
sealed class Board
{
    readonly Settings settings;
    readonly System.Windows.Threading.DispatcherTimer timer;
    DateOnly drawnFor = DateOnly.FromDateTime(DateTime.Today);
    readonly Random random = new();

    public bool PanelOpen { get; private set; } = true;
    public Board(Settings settings)
    {
        this.settings = settings;
        timer = new System.Windows.Threading.DispatcherTimer { Interval = Check };
        timer.Tick += (_, _) =>
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Only the turn of the day redraws the cards. The first tick never does, since
            // drawnFor starts at today.
            bool changed = today != drawnFor;
            if (changed)
            {
                drawnFor = today;
                foreach (var board in windows) board.Refresh();
                // The wallpaper holds a picture of the cards, so it is redrawn too.
                if (InWallpaper) ApplyBackdrop(false);
            }
            KeepOnDesktop();
            MaybeShootingStar();
            var full = Native.FullScreenAppRunning();
            // ShowOrHide runs only when the full-screen state flips, not on every check.
            if (full == fullScreen) return;
            fullScreen = full;
            ShowOrHide();
        };
        timer.Start();
        starEveryCheck = Environment.GetCommandLineArgs().Contains("--star");
        // Kept in a field: a delegate handed to a native hook must stay reachable while the hook
        // is set, or the garbage collector may reclaim it.
        foregroundChanged = (_, _, _, _, _, _, _) => KeepOnDesktop();
        foregroundHook = Native.WatchForeground(foregroundChanged);
    }

    // Ids of the cards unpinned from the board; cleared whenever the board goes
    // into the wallpaper.
    readonly HashSet<string> loose = new();
    public bool IsLoose(Widget widget) => loose.Contains(widget.Id);
    public bool AnyLoose => loose.Count > 0;
    /// <summary>The card where it is drawn now, in physical pixels, in the first
    /// visible board window that shows it.</summary>
    public Native.RECT? CardRect(Widget widget)
    {
        foreach (var board in windows)
        {
            if (!board.IsVisible) continue;
            var view = board.ViewOf(widget);
            // PointToScreen throws for a visual with no presentation source, so views not yet in a
            // shown window are passed over.
            if (view is null || !view.IsVisible || PresentationSource.FromVisual(view) is null) continue;
            var tl = view.PointToScreen(new System.Windows.Point(0, 0));
            var br = view.PointToScreen(new System.Windows.Point(view.ActualWidth, view.ActualHeight));
            // PointToScreen gives device pixels, rounded here to whole ones.
            return new Native.RECT { Left = (int)Math.Round(tl.X), Top = (int)Math.Round(tl.Y),
                                     Right = (int)Math.Round(br.X), Bottom = (int)Math.Round(br.Y) };
        }
        return null;
    }
    public void TogglePin(Widget widget)
    {
        // Remove fails only when the id was not loose, so the call flips it.
        if (!loose.Remove(widget.Id)) loose.Add(widget.Id);
        AppLog.Info(IsLoose(widget) ? "Unpinned a card" : "Pinned a card");
        Rebuild();
    }
    public bool PanelMinimized { get; private set; }
    /// <summary>The panel is open, minimized, or neither. Everything else about
    /// where the cards go and whether they are drawn follows from these two.</summary>
    public void SetPanelState(bool open, bool minimized)
    {
        // Ignored while closing, so the last state set by Quitting stands.
        if (closing || (open == PanelOpen && minimized == PanelMinimized)) return;
        bool attachedChanges = open != PanelOpen || minimized != PanelMinimized;
        // A rebuild is needed only when there are attached cards, whose showing depends on the
        // panel, or when the panel opens or closes behind the icons, which moves the board between
        // the desktop and the wallpaper.
        bool changes = attachedChanges
            ? Attached.Any() || (open != PanelOpen && settings.Display == DisplayMode.BehindIcons)
            : open != PanelOpen && settings.Display == DisplayMode.BehindIcons;
        PanelOpen = open;
        PanelMinimized = minimized;
        // Going into the wallpaper pins every card again.
        if (InWallpaper) loose.Clear();
        if (changes) Rebuild();
    }
    /// <summary>The panel's own window handle, kept in the desktop layer just above
    /// the board's windows.</summary>
    public Func<nint>? PanelLayer { get; set; }
    /// <summary>The panel's picture and where it goes, drawn into the wallpaper
    /// along with the board's.</summary>
    public Func<(Native.RECT rect, BitmapSource picture)?>? PanelPicture { get; set; }

    /// <summary>The panel's and the ad's pictures and where they stand, for a shared picture of the board.</summary>
    public Func<IReadOnlyList<(Native.RECT where, double scale, BitmapSource piece, bool isAd)>>? SharedPieces { get; set; }

    public bool Hidden => settings.BoardHidden;
    public DisplayMode Display => settings.Display;
    /// <summary>The board's windows stand on the desktop: always in that mode, and
    /// behind the icons while the panel is open.</summary>
    public bool OnDesktop => settings.Display == DisplayMode.OnDesktop
        || (settings.Display == DisplayMode.BehindIcons && PanelOpen);
    /// <summary>The board is drawn into the wallpaper: behind the icons with the panel closed.</summary>
    public bool InWallpaper => settings.Display == DisplayMode.BehindIcons && !PanelOpen;
    /// <summary>Where the panel's comb sits on the screen and at what scale; none when
    /// there is no panel for the cards to attach to.</summary>
    public Func<(int x, int y, double scale)?>? PanelComb { get; set; }

    static (int x, int y) Corner((int x, int y, double scale) panel, int row, int column)
    {
        // The cell's middle less half a card, scaled and added to the panel point, gives the
        // card's top left. If mid.X − Comb.Width/2 is 40 at scale 1.5, x is panel.x + 60.
        var mid = Comb.At(row, column);
        return ((int)Math.Round(panel.x + (mid.X - Comb.Width / 2) * panel.scale),
                (int)Math.Round(panel.y + (mid.Y - Comb.Height / 2) * panel.scale));
    }

    static bool OnScreen(int x, int y, double scale,
        IReadOnlyList<(IntPtr monitor, Native.MONITORINFO info)>? monitors = null)
    {
        // Both the top-left pixel and the bottom-right pixel (hence the −1) must lie in one
        // screen's work area, so a card straddling two screens counts as off.
        int w = (int)(Comb.Width * scale), h = (int)(Comb.Height * scale);
        return (monitors ?? Native.Monitors()).Any(m => m.info.rcWork.Contains(x, y) && m.info.rcWork.Contains(x + w - 1, y + h - 1));
    }

    /// <summary>The cards attached to the panel are left off the board while the panel
    /// is minimized, or closed unless it stays in the wallpaper.</summary>
    bool AttachedOff => PanelMinimized || (!PanelOpen && (!InWallpaper || closing || !settings.PanelInWallpaper));
    IEnumerable<Widget> Attached => OnBoard.Where(w => !w.TodayOnly && w.Row is not null && w.Column is not null);
    /// <summary>Carry every card attached to the panel to its comb cell beside the
    /// panel. A card whose cell is already taken moves to the first free cell when it
    /// sat in the ad's cell, and is detached otherwise.</summary>
    void Follow()
    {
        // With no panel to follow, nothing moves and nothing is detached.
        if (PanelComb?.Invoke() is not { } panel) return;
        // The panel's own cells and the ad's cell are never given to a card.
        var taken = Comb.PanelCells().ToHashSet();
        if (AdCell is (int adRow, int adColumn)) taken.Add((adRow, adColumn));
        foreach (var widget in Attached.ToList())
        {
            // The first card in list order keeps its cell. It moves there only when the cell lies
            // wholly on a screen; otherwise it stays where it was, still attached.
            if (taken.Add((widget.Row!.Value, widget.Column!.Value)))
            {
                var (cellX, cellY) = Corner(panel, widget.Row!.Value, widget.Column!.Value);
                if (OnScreen(cellX, cellY, panel.scale)) { widget.X = cellX; widget.Y = cellY; }
                continue;
            }
            (int row, int column)? slot = null, last = (widget.Row!.Value, widget.Column!.Value);
            if (AdCell is (int adCellRow, int adCellColumn) && last == (adCellRow, adCellColumn))
                foreach (var cell in Comb.FillOrder(Free(Attached.Where(w => w != widget)), leftFirst: false))
                {
                    var (x, y) = Corner(panel, cell.Row, cell.Column);
                    if (taken.Contains(cell) || !OnScreen(x, y, panel.scale)) continue;
                    slot = cell; widget.X = x; widget.Y = y;
                    break;
                }
            widget.Row = slot?.row;
            widget.Column = slot?.column;
            if (slot is { row: var r, column: var c }) taken.Add((r, c));
        }
    }

    /// <summary>While the panel is dragged with the mouse, the cards attached to it
    /// are made transparent; they show again when the drag ends.</summary>
    public void PanelDragStarted()
    {
        PanelDragEnded();    // a press the close happened under should not be left standing
        panelPressed = true;
    }
    public void PanelDragged()
    {
        // Cards are hidden on the first move after a press, and only once per drag.
        if (!panelPressed || ridersHidden) return;
        ridersHidden = true;
        foreach (var board in windows)
            foreach (var widget in Attached)
                if (board.ViewOf(widget) is { } view) view.Opacity = 0;
    }
    public void PanelDragEnded()
    {
        panelPressed = false;
        if (!ridersHidden) return;
        ridersHidden = false;
        foreach (var board in windows)
            foreach (var widget in Attached)
                if (board.ViewOf(widget) is { } view) view.Opacity = 1;
    }
    bool panelPressed;
    bool ridersHidden;
    /// <summary>While set, a rebuild only carries the attached cards along and
    /// leaves the board's windows as they are.</summary>
    public bool Holding { get; set; }
    public Action<bool, string>? PickGem { get; set; }
    /// <summary>The comb slot the panel's ad is sitting in, which no card may take.</summary>
    public (int row, int column)? AdCell { get; set; }

    /// <summary>The free comb cells around the given cards, without the ad's cell.</summary>
    IEnumerable<(int row, int column)> Free(IEnumerable<Widget> attached) =>
        Comb.FreeSlots(attached.Select(w => (w.Row!.Value, w.Column!.Value)))
            .Where(c => AdCell is not (var r, var col) || c.Row != r || c.Column != col);
    /// <summary>The ad's home: the first of the two cells either side of the panel
    /// that lies on a screen.</summary>
    public (int row, int column)? AdHome()
    {
        if (PanelComb?.Invoke() is not { } panel) return null;
        // The left cell is tried before the right one.
        foreach (var cell in new[] { (row: 0, column: -1), (row: 0, column: 4) })
        {
            var (x, y) = Corner(panel, cell.row, cell.column);
            if (OnScreen(x, y, panel.scale)) return cell;
        }
        return null;
    }

    public void PanelMoved()
    {
        // With nothing attached, moving the panel saves and rebuilds nothing.
        if (!Attached.Any()) return;
        Follow();
        Saved();
    }

    /// <summary>Where a card being dragged to (x, y) would snap into the comb: the
    /// free slot nearest its middle within reach; nothing otherwise.</summary>
    public Slot? SnapFor(Widget dragged, int x, int y)
    {
        if (PanelComb?.Invoke() is not { } panel) return null;
        // Half a card's width, not the whole: it shifts a top-left corner to the card's middle.
        double halfWidth = Comb.Width * panel.scale / 2;
        // At 0.6, a card 200 pixels wide snaps within 120 pixels, middle to middle.
        double reach = SnapReach * Comb.Width * panel.scale;
        var middle = new System.Windows.Point(x + halfWidth, y + Comb.Height * panel.scale / 2);
        Slot? best = null;
        double nearest = reach;
        foreach (var cell in Free(Attached.Where(w => w != dragged)))
        {
            var (cellX, cellY) = Corner(panel, cell.row, cell.column);
            double distance = (new System.Windows.Point(cellX + halfWidth, cellY + Comb.Height * panel.scale / 2) - middle).Length;
            // A cell must be strictly nearer. Of equally near cells the first wins, and one
            // exactly at reach never snaps.
            if (distance >= nearest || !OnScreen(cellX, cellY, panel.scale)) continue;
            nearest = distance;
            best = new Slot(cell.row, cell.column, cellX, cellY);
        }
        return best;
    }
    /// <summary>The comb slot a new card should take: the first free one in fill
    /// order (see <see cref="Comb.FillOrder"/>) that lies on a screen and whose
    /// middle is not under a card off the comb; none when there is no such slot.</summary>
    Slot? NextSlot(bool leftFirst)
    {
        if (PanelComb?.Invoke() is not { } panel) return null;
        // These are the footprints of cards standing free of the comb. A cell whose middle falls
        // in one is skipped, so a new card does not land on top of it.
        var footprints = windows.SelectMany(w => w.Footprints()).Where(f => f.Widget.Row is null).Select(f => f.Area).ToList();
        foreach (var cell in Comb.FillOrder(Free(Attached), leftFirst))
        {
            var (x, y) = Corner(panel, cell.Row, cell.Column);
            var middle = new System.Windows.Point(x + Comb.Width * panel.scale / 2, y + Comb.Height * panel.scale / 2);
            if (OnScreen(x, y, panel.scale) && !footprints.Any(r => r.Contains(middle)))
                return new Slot(cell.Row, cell.Column, x, y);
        }
        return null;
    }
    /// <summary>Every comb slot a new card could take right now.</summary>
    public List<Slot> FreeSlots()
    {
        if (PanelComb?.Invoke() is not { } panel) return new();
        var footprints = windows.SelectMany(w => w.Footprints()).Where(f => f.Widget.Row is null).Select(f => f.Area).ToList();
        var slots = new List<Slot>();
        foreach (var cell in Free(Attached))
        {
            var (x, y) = Corner(panel, cell.row, cell.column);
            var middle = new System.Windows.Point(x + Comb.Width * panel.scale / 2, y + Comb.Height * panel.scale / 2);
            if (OnScreen(x, y, panel.scale) && !footprints.Any(r => r.Contains(middle)))
                slots.Add(new Slot(cell.row, cell.column, x, y));
        }
        return slots;
    }

    public (int x, int y, double scale)? CellCorner(int row, int column) => PanelComb?.Invoke() is not { } panel ? null
        : (Corner(panel, row, column).x, Corner(panel, row, column).y, panel.scale);

    /// <summary>Draw the board again: close every window and create new ones where
    /// the screens and the display mode are now. Geometry is the only thing that
    /// changes; the widgets do not.</summary>
    public void Rebuild()
    {
        // This comes before the Holding check, so attached cards keep following the panel during a
        // gesture.
        Follow();
        if (Holding) return;            // the gesture is opening or closing it and will Rebuild after
        // The old windows stay up until the new ones have rendered, so the board does not blink
        // out in between.
        var old = windows.ToList();
        windows.Clear();
        var monitors = Native.Monitors();
        if (monitors.Count == 0) { Retire(old); return; }
        var primary = monitors.FirstOrDefault(m => m.info.IsPrimary);
        // When no monitor is flagged primary, the default tuple has a zero handle and the first
        // monitor stands in.
        if (primary.monitor == nint.Zero) primary = monitors[0];

        var shown = monitors.Where(m => ShowsOn(m.info.Device)).ToList();
        // With every screen turned off the board still stands on the primary. A widget
        // on no shown screen is drawn by the primary's window when that is shown, by
        // the first shown screen's otherwise.
        if (shown.Count == 0) shown.Add(primary);
        var host = shown.Any(m => m.monitor == primary.monitor) ? primary.monitor : shown[0].monitor;
        // Shelved and today-only cards are never drawn here. Attached cards are left out while
        // AttachedOff holds.
        var byScreen = settings.Widgets
            .Where(w => !w.OnShelf && !w.TodayOnly && (!AttachedOff || w.Row is null || w.Column is null))
            .ToLookup(w => shown.FindIndex(m => m.info.rcWork.Contains(w.X, w.Y)) is var i && i >= 0 ? shown[i].monitor : host);

        // One window per shown screen, over its work area, with the widgets on it.
        foreach (var (monitor, info) in shown)
        {
            var board = new BoardWindow(this, monitor, info.rcWork, byScreen[monitor].ToList(), OnDesktop);
            windows.Add(board);
        }
        ShowOrHide();
        KeepOnDesktop();
        Retire(old);
        // Behind the icons the wallpaper is redrawn from the new windows.
        if (settings.Display == DisplayMode.BehindIcons) ApplyBackdrop();
        Rebuilt?.Invoke();
    }

    /// <summary>Close the old windows once every new visible one has rendered, or
    /// after <see cref="RetireAfter"/> at the latest.</summary>
    void Retire(List<BoardWindow> old)
    {
        if (old.Count == 0) return;
        var active = windows.Where(w => w.IsVisible).ToList();
        bool done = false;
        var fallback = new System.Windows.Threading.DispatcherTimer { Interval = RetireAfter };
        void Close()
        {
            // Runs once, whichever comes first: the renders or the fallback timer.
            if (done) return;
            done = true;
            fallback.Stop();
            foreach (var board in old) board.Close();
        }
        // There is no visible new window to wait for, the board being hidden for one, so the old
        // windows go at once.
        if (active.Count == 0) { Close(); return; }
        int left = active.Count;
        // Close is posted at Background priority, so it runs after the last new window's render
        // pass has finished.
        void Rendered(object? _, EventArgs __) { if (--left == 0) Dispatcher.CurrentDispatcher.BeginInvoke(Close, System.Windows.Threading.DispatcherPriority.Background); }
        foreach (var board in active) board.ContentRendered += Rendered;
        fallback.Tick += (_, _) => Close();
        fallback.Start();
    }

    public event Action? Rebuilt;

    /// <summary>Whether the board has a window on <paramref name="device"/>.</summary>
    public bool ShowsOn(string device) => !settings.ScreensOff.Contains(device);

    /// <summary>Whether <paramref name="device"/> is the last screen the board is
    /// shown on — turning it off would take the board away, so its toggle is
    /// refused until another screen's is on again.</summary>
    public bool LastShown(string device) => ShowsOn(device)
        && Native.Monitors().Count(m => ShowsOn(m.info.Device)) == 1;

    public void ToggleScreen(string device)
    {
        if (LastShown(device)) return;          // see LastShown
        if (!settings.ScreensOff.Remove(device)) settings.ScreensOff.Add(device);
        AppLog.Info($"Show on: {device} {(ShowsOn(device) ? "on" : "off")}");
        // Saved rebuilds, which makes or drops that screen's window.
        Saved();
    }

    /// <summary>Hide the board or bring it back, and save the choice.</summary>
    public void SetHidden(bool hidden)
    {
        settings.BoardHidden = hidden;
        settings.Save();
        ShowOrHide();
        if (settings.Display == DisplayMode.BehindIcons) ApplyBackdrop();
    }

    /// <summary>The backdrop the board is drawn over.</summary>
    public Backdrop Backdrop => settings.Backdrop;
    /// <summary>A Daily inspiration card that carries several sources becomes one
    /// card per source. Only a card left with Prompts keeps its answer; new cards of
    /// a shelved card go on the shelf too, the others are returned for placing.</summary>
    public List<Widget> SplitInspiration()
    {
        var spun = new List<Widget>();
        foreach (var widget in settings.Widgets.Where(w => w.Kind == WidgetKind.Inspiration).ToList())
        {
            var kinds = Inspiration.Split(widget.Sources);
            if (kinds.Count < 2) continue;
            widget.Sources = kinds[0];
            if (kinds[0] != InspirationSources.Prompts) { widget.Answer = null; widget.AnsweredOn = null; }
            foreach (var kind in kinds.Skip(1))
            {
                var card = new Widget { Kind = WidgetKind.Inspiration, Sources = kind, TodayOnly = widget.TodayOnly };
                // New cards split from a shelved card go straight into the widgets, with the
                // reached state copied. The others are only returned.
                if (widget.OnShelf) { card.OnShelf = true; card.Reached = widget.Reached; card.ReachedOn = widget.ReachedOn; settings.Widgets.Add(card); settings.Save(); }
                else spun.Add(card);
            }
        }
        if (spun.Count > 0) AppLog.Info($"Split Daily inspiration into cards of their own: {spun.Count} more");
        return spun;
    }

    /// <summary>For every inspiration card on the board that shows the moon or the
    /// season markers, make a <see cref="CalendarSpan.Moon"/> card and take those
    /// sources off it; a card left with no source is removed. Returns the new cards.</summary>
    public List<Widget> MoveMoonToCalendar()
    {
        var made = new List<Widget>();
        const InspirationSources sky = InspirationSources.Moon | InspirationSources.SeasonMarkers;
        foreach (var widget in OnBoard.Where(w => w.Kind == WidgetKind.Inspiration
            && (w.Sources & sky) != 0).ToList())
        {
            // The calendar cards are only returned, not added to the widgets.
            made.Add(new Widget { Kind = WidgetKind.Calendar, Span = CalendarSpan.Moon });
            widget.Sources &= ~sky;
            // Other sources stay on the card. Only a card left empty is removed.
            if (widget.Sources == 0) settings.Widgets.Remove(widget);
        }
        if (made.Count > 0) AppLog.Info($"Moved the moon to a Time card: {made.Count}");
        return made;
    }

    /// <summary>When the person was born.</summary>
    public DateOnly? Birthday => settings.Birthday;

    /// <summary>The titles of the goals still open on the board.</summary>
    public IReadOnlyList<string> GoalNames => OnBoard
        .Where(w => w.Kind is WidgetKind.Goal or WidgetKind.Steps or WidgetKind.Countdown
                 && !w.Reached && !string.IsNullOrWhiteSpace(w.Text))
        .Select(w => w.Text.Trim()).ToList();

    /// <summary>Where the day's weather is asked after.</summary>
    public string WeatherZip => settings.WeatherZip;

    public void SetBackdrop(Backdrop backdrop)
    {
        if (backdrop == settings.Backdrop) return;
        AppLog.Info($"Backdrop: {backdrop}");
        settings.Backdrop = backdrop;
        settings.Save();
        ApplyBackdrop();
    }

    /// <summary>How long a call on the UI thread waits for a backdrop already being
    /// set before it gives up.</summary>
    static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(10);

    /// <summary>One wallpaper change at a time.</summary>
    static readonly object Applying = new();

    int wallpaperRequests;
    Backdrop? plainBackdrop;

    /// <summary>Set the wallpaper on a thread of its own: the backdrop alone, or with
    /// the board's pictures when the board is in the wallpaper. Only the latest
    /// request is carried out.</summary>
    public void ApplyBackdrop(bool again = false)
    {
        var ui = Dispatcher.CurrentDispatcher;
        // The pictures are taken here on the UI thread, before the work moves to another thread.
        List<(Native.RECT rect, BitmapSource picture)> cards = InWallpaper && !settings.BoardHidden
            ? windows.Select(w => (w.Work, w.Picture())).ToList() : [];
        // The panel's picture joins the board's while the board is in the wallpaper.
        if (InWallpaper && PanelPicture?.Invoke() is { } panelCard)
            cards.Add((panelCard.rect, panelCard.picture));
        // Nothing behind and the plain backdrop already up for this setting: done.
        if (cards.Count == 0 && !again && plainBackdrop == settings.Backdrop) return;
        // Null after a drawn wallpaper, so the next plain request always goes through.
        plainBackdrop = cards.Count == 0 ? settings.Backdrop : null;
        AppLog.Info(cards.Count == 0 ? "Wallpaper: the backdrop alone"
            : $"Wallpaper: the backdrop and {cards.Count} pictures");
        // Each call takes a new number. The thread draws only when its number is still the latest
        // once it holds the lock, so rapid changes collapse to the last one.
        int request = Interlocked.Increment(ref wallpaperRequests);
        // A background thread, so it never keeps the process alive on exit.
        var thread = new Thread(() => SetWallpaper(request, cards, ui)) { IsBackground = true, Name = "Backdrop" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>The actual work of <see cref="ApplyBackdrop"/>: a picture per monitor,
    /// the backdrop with the board's pictures on that monitor drawn over it.</summary>
    void SetWallpaper(int request, List<(Native.RECT rect, BitmapSource picture)> cards, Dispatcher ui)
    {
        // On the UI thread the dispatcher keeps running while it waits, and gives up
        // after QuitWait.
        if (ui.CheckAccess())
        {
            var until = DateTime.UtcNow + QuitWait;
            // On the UI thread a plain Monitor.Enter could deadlock, because the thread holding
            // Applying calls ui.Invoke, which needs this dispatcher. The lock is tried in 50 ms
            // slices instead, with the dispatcher pumped between them.
            while (!Monitor.TryEnter(Applying, 50))
                if (DateTime.UtcNow > until) return;
                else
                {
                    // The frame ends once a Background-priority item runs, so pending
                    // higher-priority work, the worker's Invoke calls among it, is processed
                    // first.
                    var frame = new System.Windows.Threading.DispatcherFrame();
                    ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                        (Func<bool>)(() => frame.Continue = false));
                    System.Windows.Threading.Dispatcher.PushFrame(frame);
                }
        }
        else Monitor.Enter(Applying);
        try
        {
            // Only the newest request draws. An older thread that gets the lock late returns
            // without touching the wallpaper.
            if (request != Volatile.Read(ref wallpaperRequests)) return; // superseded
            try
            {
                // Settings are read and written on the UI thread only, through Invoke.
                var (backdrop, own) = ui.Invoke(() => (settings.Backdrop, settings.OwnWallpaper));
                // The plain backdrop with nothing behind it: the wallpaper that was
                // there before is given back, and forgotten.
                if (backdrop == Backdrop.Plain && cards.Count == 0)
                {
                    if (own is not null) { DesktopWallpaper.Restore(own); ui.Invoke(() => { settings.OwnWallpaper = null; settings.Save(); }); }
                    Backdrops.ForgetBoardPictures([]);
                    return;
                }
                // What was there before ours, kept for the restore.
                if (own is null)
                {
                    // The first time the board takes over the wallpaper, the person's own is read
                    // and saved before anything replaces it, so the Plain branch above can give it
                    // back.
                    own = DesktopWallpaper.Read();
                    ui.Invoke(() => { settings.OwnWallpaper = own; settings.Save(); });
                }
                var monitors = Native.Monitors();
                // COLORREF order, red in the low byte: 0x00336699 gives red 0x99, green 0x66, blue
                // 0x33.
                var ownColor = System.Windows.Media.Color.FromRgb(
                    (byte)own.BackgroundColor, (byte)(own.BackgroundColor >> 8), (byte)(own.BackgroundColor >> 16));
                var showing = new List<string>();
                DesktopWallpaper.Set(
                    (id, rect) =>
                    {
                        // Which screen: the one whose top left is where the wallpaper's monitor is.
                        int i = monitors.FindIndex(m => m.info.rcMonitor.Left == rect.Left && m.info.rcMonitor.Top == rect.Top);
                        if (i < 0) return null;
                        var monitor = monitors[i].info.rcMonitor;
                        string? background = backdrop == Backdrop.Plain ? null
                            : Backdrops.PictureFor(backdrop, i, monitor, Native.Scale(monitors[i].monitor));
                        if (cards.Count == 0) return background;
                        // The person's own picture for this monitor id, if any. An empty path
                        // counts as none.
                        own.Pictures.TryGetValue(id, out var mine);
                        var path = Backdrops.BoardPicture(i, monitor, background,
                            string.IsNullOrEmpty(mine) ? null : mine, ownColor,
                            cards.Where(c => monitor.Contains(c.rect.Left, c.rect.Top)));
                        // Every path handed out is kept, so ForgetBoardPictures deletes only the
                        // ones no longer in use.
                        showing.Add(path);
                        return path;
                    });
                // What is no longer on any of the monitors is deleted.
                Backdrops.ForgetBoardPictures(showing);
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or IOException or UnauthorizedAccessException or TaskCanceledException)
            {
                // The shell or the disk refused; a cancelled task is not reported.
                if (ex is not TaskCanceledException) CrashReporter.Handled(ex, "Setting the backdrop");
            }
        }
        finally { Monitor.Exit(Applying); }
    }

    /// <summary>The app is closing: behind the icons, draw the board into the
    /// wallpaper one last time, without the cards attached to the panel, on this
    /// thread.</summary>
    public void Quitting()
    {
        // Set first: SetPanelState ignores changes from now on, and AttachedOff leaves the
        // attached cards out.
        closing = true;
        if (settings.Display != DisplayMode.BehindIcons || windows.Count == 0) return;
        // With the panel closed the board counts as in the wallpaper.
        PanelOpen = false;
        loose.Clear();
        foreach (var window in windows) window.Refresh();
        foreach (var window in windows) foreach (var widget in Attached)
            if (window.ViewOf(widget) is { } view) view.Visibility = Visibility.Collapsed;
        var pictures = settings.BoardHidden ? [] : windows.Select(w => (w.Work, w.Picture())).ToList();
        // Runs here, synchronously, with a fresh request number, so any wallpaper thread still
        // waiting is superseded. A hidden board gives no pictures, so a Plain backdrop then puts
        // the person's own wallpaper back.
        SetWallpaper(Interlocked.Increment(ref wallpaperRequests), pictures, System.Windows.Threading.Dispatcher.CurrentDispatcher);
    }
    bool closing;

    static readonly TimeSpan Check = TimeSpan.FromSeconds(2);
    /// <summary>How long a replaced board's windows are given for the new ones to
    /// take over before the old ones are closed.</summary>
    static readonly TimeSpan RetireAfter = TimeSpan.FromMilliseconds(400);
    /// <summary>How long a reached goal is celebrated on the board before it goes
    /// to the shelf.</summary>
    static readonly TimeSpan Celebration = TimeSpan.FromSeconds(2.6);

    bool fullScreen;
    /// <summary>Puts the board back in its place whenever the foreground window changes.</summary>
    readonly Native.WinEventProc foregroundChanged;
    readonly nint foregroundHook;
    const int NewWidgetStep = 36;
    const double NewWidgetGap = 14;
    /// <summary>Now and then a shooting star on the night sky, or a bird on the
    /// morning sky, over one board window — only while the board stands on the
    /// desktop. With --star every check flies one over every window on the night
    /// sky, and every <see cref="BirdTestChecks"/> checks on the morning sky.</summary>
    readonly bool starEveryCheck;
    /// <summary>
    /// Starts at zero, so the first check that qualifies flies one at once.
    /// </summary>
    int ticksToStar;
    const int BirdTestChecks = 5;
    void MaybeShootingStar()
    {
        var night = settings.Backdrop == Backdrop.NightSky;
        void Fly(BoardWindow w) { if (night) w.ShootingStar(random); else w.Bird(random); }
        bool birds = settings.Backdrop == Backdrop.MorningSky;
        if (!night && !birds || !OnDesktop || settings.BoardHidden || windows.Count == 0) return;
        // In test mode the night sky flies one every check over every window. The morning sky
        // waits BirdTestChecks checks between birds.
        if (starEveryCheck) { if (!night && --ticksToStar > 0) return; foreach (var window in windows) Fly(window); ticksToStar = BirdTestChecks; return; }
        if (--ticksToStar > 0) return;
        // Random.Next excludes the upper bound. At one check per two seconds this is 15 to 45
        // checks (30 to 90 seconds) at night, and 30 to 90 checks (1 to 3 minutes) in the morning.
        ticksToStar = night ? random.Next(15, 46) : random.Next(30, 91);
        Fly(windows[random.Next(windows.Count)]);
    }

    readonly List<BoardWindow> windows = new();

    public void SetDisplay(DisplayMode display)
    {
        if (display == settings.Display) return;
        AppLog.Info($"Display: {display}");
        bool wasBehind = settings.Display == DisplayMode.BehindIcons;
        settings.Display = display;
        settings.Save();
        Rebuild();
        // After leaving behind-the-icons, Rebuild no longer touches the wallpaper. again forces
        // the board's pictures out of it even when the plain backdrop seems already up.
        if (wasBehind) ApplyBackdrop(again: true);
    }

    /// <summary>
    /// Put a new widget in the next free comb slot beside the panel, attached to it.
    /// Without one, it goes to a free spot on the panel's screen, clear of the cards
    /// and the panel, or else beside the panel, stepped a little each time. Then save,
    /// and bring a hidden board back.
    /// </summary>
    public void Add(Widget widget, Native.RECT panel, bool panelOnRight, double scale)
    {
        if (NextSlot(panelOnRight) is (var row, var column, var x, var y))
        {
            widget.Row = row; widget.Column = column; widget.X = x; widget.Y = y;
            settings.Widgets.Add(widget);
            AppLog.Info($"Added a {widget.Kind}, attached");
            Saved();
            if (settings.BoardHidden) SetHidden(false);
            return;
        }
        var work = Native.Monitors().Select(m => m.info.rcWork)
            .FirstOrDefault(r => r.Contains(panel.Left + panel.Width / 2, panel.Top + panel.Height / 2));
        // When the panel's centre is on no work area, the default rect has zero width and the
        // panel's own rect becomes the area.
        if (work.Width == 0) work = panel;
        var obstacles = windows.SelectMany(w => w.Footprints()).Select(f => f.Area).ToList();
        // The panel itself is an obstacle too.
        obstacles.Add(new System.Windows.Rect(panel.Left, panel.Top, panel.Width, panel.Height));
        var size = new System.Windows.Size(Comb.Width * scale, Comb.Height * scale);
        var spot = Placement.FreeSpot(new System.Windows.Rect(work.Left, work.Top, work.Width, work.Height),
            new System.Windows.Rect(panel.Left, panel.Top, panel.Width, panel.Height),
            panelOnRight, size, obstacles, NewWidgetGap * scale);
        if (spot is { } where)
        {
            widget.X = (int)where.X; widget.Y = (int)where.Y;
        }
        else
        {
            // No screen to spare: beside the panel, stepping a little each time.
            int step = settings.Widgets.Count % 8;
            int ownWidth = (int)(Comb.Width * scale);
            widget.X = panelOnRight ? panel.Left - ownWidth - NewWidgetStep - step * NewWidgetStep
                                    : panel.Right + NewWidgetStep + step * NewWidgetStep;
            widget.Y = panel.Top + step * NewWidgetStep;
        }
        settings.Widgets.Add(widget);
        AppLog.Info($"Added a {widget.Kind}");
        Saved();
        if (settings.BoardHidden) SetHidden(false);
    }

    /// <summary>
    /// Put a widget on the board as it already stands — positioned, with its history.
    /// Nothing about it is measured and nothing is placed.
    /// </summary>
    public void Keep(Widget widget)
    {
        settings.Widgets.Add(widget);
        AppLog.Info($"Kept a {widget.Kind}");
        Saved();
        if (settings.BoardHidden) SetHidden(false);
    }

    /// <summary>Take a card off the board for good, with its photo; the shelf hears
    /// of it when the card was on the shelf.</summary>
    public void Remove(Widget widget)
    {
        AppLog.Info($"Removed a {widget.Kind}{(widget.OnShelf ? " from the shelf" : "")}");
        settings.Widgets.Remove(widget);
        Photos.Delete(widget.Photo);
        Saved();
        if (widget.OnShelf) ShelfChanged?.Invoke();
    }

    /// <summary>Every widget on the desk — not the shelf.</summary>
    public IEnumerable<Widget> OnBoard => settings.Widgets.Where(w => !w.OnShelf);
    /// <summary>Everything there is, shelf included.</summary>
    public IEnumerable<Widget> All => settings.Widgets;
    /// <summary>A view of the widget hung off the first board window; none when
    /// there is no window.</summary>
    public WidgetView? PictureView(Widget widget) => windows.Count == 0 ? null : new WidgetView(widget, windows[0], true);
    /// <summary>The shelf, most recently reached first.</summary>
    public List<Widget> Shelf => settings.Widgets.Where(w => w.OnShelf).OrderByDescending(w => w.ReachedOn ?? DateOnly.MinValue).ToList();
    /// <summary>The shelf changed (a goal reached, put back, removed).</summary>
    public event Action? ShelfChanged;
    /// <summary>A goal has been reached: it is celebrated on the board window that
    /// shows it (see <see cref="BoardWindow.Celebrate"/>) and then goes to the shelf.
    /// It goes straight there when the board is hidden, in the wallpaper, or has no
    /// window showing it.</summary>
    public void Reach(Widget widget)
    {
        AppLog.Info($"Reached a {widget.Kind}");
        var window = windows.FirstOrDefault(w => w.Shows(widget));
        if (settings.BoardHidden || window is null || InWallpaper)
        { ToShelf(widget); return; }
        // Posted at Loaded priority, so the celebration starts once pending layout has run.
        Dispatcher.CurrentDispatcher.BeginInvoke(
            () => window.Celebrate(widget, settings.Backdrop, Celebration),
            System.Windows.Threading.DispatcherPriority.Loaded);
        var later = new System.Windows.Threading.DispatcherTimer { Interval = Celebration };
        later.Tick += (_, _) =>
        {
            later.Stop();
            if (!settings.Widgets.Contains(widget) || !widget.Reached || widget.OnShelf) return;  // put back or removed meanwhile
            ToShelf(widget);
        };
        later.Start();
    }
    void ToShelf(Widget widget) { widget.OnShelf = true; Saved(); ShelfChanged?.Invoke(); }
    public void PutBack(Widget widget)
    {
        AppLog.Info($"Put a {widget.Kind} back from the shelf");
        widget.OnShelf = false;
        widget.Reached = false;
        widget.ReachedOn = null;
        Saved();
        ShelfChanged?.Invoke();
        // A card put back is meant to be seen: a hidden board comes back.
        if (settings.BoardHidden) SetHidden(false);
    }
    public event Action? ScreensChanged;

    /// <summary>A card was dropped: if it landed on a screen the board is not
    /// shown on, that screen is turned back on. Saved either way.</summary>
    public void Dropped(Widget widget)
    {
        // When no monitor contains the card, FirstOrDefault gives a default tuple whose Device is
        // null. The null check covers a drop off every screen.
        var device = Native.Monitors().FirstOrDefault(m => m.info.rcMonitor.Contains(widget.X, widget.Y)).info.Device;
        if (device is not null && !ShowsOn(device))
        {
            settings.ScreensOff.Remove(device);
            AppLog.Info($"Show on: {device} on (a widget was dropped there)");
            ScreensChanged?.Invoke();
        }
        Saved();
    }

    /// <summary>Save the widgets and rebuild the board.</summary>
    public void Saved()
    {
        settings.Save();
        Rebuild();
    }

    /// <summary>The app is closing: stop the timer, unhook the foreground hook and
    /// close every window.</summary>
    public void Close()
    {
        timer.Stop();
        Native.UnhookWinEvent(foregroundHook);
        foreach (var board in windows) board.Close();
        windows.Clear();
    }

    /// <summary>Put the panel and every board window back just above the desktop,
    /// the panel above the board's windows unless it is the foreground window
    /// (see <see cref="PanelLayer"/>).</summary>
    void KeepOnDesktop()
    {
        if (!OnDesktop || windows.Count == 0) return;
        var panelLayer = PanelLayer?.Invoke() ?? nint.Zero;
        var above = windows.Select(w => w.Handle).ToHashSet();
        if (panelLayer != nint.Zero) above.Add(panelLayer);
        var placeAfter = Native.AboveDesktop(above);

        // A panel in the foreground is left where it is, so it is not pushed down while in use.
        if (panelLayer != nint.Zero && Native.GetForegroundWindow() != panelLayer)
        {
            Native.SetWindowPos(panelLayer, placeAfter, 0, 0, 0, 0, Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE);
            // The board windows then go under the panel.
            placeAfter = panelLayer;
        }
        foreach (var board in windows) board.PlaceAfter(placeAfter);
    }

    /// <summary>Show the board's windows unless the board is hidden or in the
    /// wallpaper, or a full-screen app runs while the board is not on the desktop.</summary>
    void ShowOrHide()
    {
        // A full-screen app hides the windows only when the board is not standing on the desktop.
        bool show = !settings.BoardHidden && !InWallpaper
            && (!fullScreen || OnDesktop);
        foreach (var window in windows)
            if (show) window.Show();
            else window.Hide();
    }

    /// <summary>How near a free comb slot a dragged card must be to snap into it,
    /// in card widths.</summary>
    const double SnapReach = 0.6;

    /// <summary>A comb cell and the screen position of a card's top left in it.</summary>
    public readonly record struct Slot(int Row, int Column, int X, int Y);
}
