/*
 * Shows a borderless card in a board comb that advertises one house product at a time, and
 * sometimes opens that product's clip in an AdWall player. Update is the single entry point: it
 * checks MayShow, claims the board's ad cell, rotates the ad when asked, positions the card with
 * Follow and starts both timers. The five-minute mover timer rotates the ad while no clip is open.
 * The five-second commercials timer calls MaybeCommercial, which opens a clip only after its waits
 * and the saved NextCommercial time allow it. The chosen ad index, the mute flag and the next clip
 * time are saved in Settings.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using BravoTra.UI;
using SomedayDesk.Licensing;

namespace SomedayDesk.Ads;

/// <summary>The advert card: a borderless window over a comb of the board that shows one of the
/// house's other products and, now and then, plays its clip. Runs its own slow timers.</summary>
sealed class AdComb : Window
{
    /// <summary>
    /// Interval of the mover timer: the ad rotates every five minutes unless a clip is open.
    /// </summary>
    static readonly TimeSpan MoveEvery = TimeSpan.FromMinutes(5);
    // How long the clip waits after the card shows up before it plays, and how long between
    // plays after it finished or was closed.
    static readonly TimeSpan OpenedWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Wait before the next automatic clip after one was asked for or watched to its end.
    /// </summary>
    static readonly TimeSpan CommercialGap = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Wait after an automatic clip that was closed before it finished; also the largest wait
    /// MaybeCommercial will honour.
    /// </summary>
    static readonly TimeSpan ClosedGap = TimeSpan.FromMinutes(10);
    /// <summary>
    /// How often the commercials timer checks whether a clip is due; it does not start one itself.
    /// </summary>
    static readonly TimeSpan CommercialLook = TimeSpan.FromSeconds(5);
    const double Room = 18;                  // empty space around the card, room for its shadow
    const string Ink = "#FF1B232B", Soft = "#FF5B6670", Teal = "#FF1E6B78";

    readonly Window panel;
    readonly Board board;
    readonly Settings settings;
    readonly AdFree adFree;
    /// <summary>
    /// Both timers run only while the card may show; Update starts them, and the hide branch and
    /// Closed stop them.
    /// </summary>
    readonly DispatcherTimer mover = new() { Interval = MoveEvery }, commercials = new() { Interval = CommercialLook };
    /// <summary>
    /// Asked before an automatic clip starts; while it returns true, no clip opens on its own.
    /// </summary>
    readonly Func<bool> busy;
    /// <summary>
    /// Set when the card goes from hidden to shown, so OpenedWait counts from that moment.
    /// </summary>
    DateTime opened;
    /// <summary>
    /// Whether the open clip was asked for by a click; the Done handler reads it to choose the next
    /// gap.
    /// </summary>
    bool asked;
    readonly Grid face;
    (int, int)? cell;
    HouseAd? ad;
    /// <summary>
    /// The open clip player; while it is set, no second clip opens and the ad does not rotate.
    /// </summary>
    AdWall? player;
    /// <summary>
    /// The loudspeaker button of the current card, or null when the current ad has no clip.
    /// </summary>
    Border? speaker;

    const double IconGap = 8;                // the space between the icon and the buttons beside it

    public AdComb(Window panel, Board board, Settings settings, AdFree adFree, Func<bool> busy)
    {
        this.panel = panel;
        this.board = board;
        this.settings = settings;
        this.adFree = adFree;
        this.busy = busy;
        commercials.Tick += (_, _) => MaybeCommercial();
        Owner = panel;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Title = "Ad";
        SizeToContent = SizeToContent.WidthAndHeight;
        // The face is one comb in size with Room on every side, so SizeToContent makes the window
        // Comb.Width + 36 by Comb.Height + 36.
        face = new Grid { Width = Comb.Width, Height = Comb.Height, Margin = new Thickness(Room) };
        Content = face;
        mover.Tick += (_, _) => Update(moveOn: player is null);
        // A change in the ad-free state redraws with a fresh ad, or hides the card once the ads
        // are removed. Posting at Background priority runs it on the dispatcher.
        adFree.Changed += () => Dispatcher.BeginInvoke(() => Update(moveOn: true), DispatcherPriority.Background);
        // The first Update is posted rather than called, so it runs after construction finishes.
        Dispatcher.BeginInvoke(() => Update(moveOn: true), DispatcherPriority.Background);
        Closed += (_, _) => { mover.Stop(); commercials.Stop(); };
    }

    /// <summary>
    /// Callers see no cell while the card is hidden, even though the field may still be set.
    /// </summary>
    public (int, int)? Cell => IsVisible ? cell : null;

    /// <summary>The card only shows while the ads aren't removed, the board isn't holding anything,
    /// and the panel is out and has a comb for it.</summary>
    bool MayShow => !adFree.Removed && !board.Holding && panel.IsVisible
        && panel.WindowState != WindowState.Minimized && board.PanelComb?.Invoke() is not null;

    /// <summary>
    /// With moveOn set, or when no ad has been drawn yet, the next house ad is drawn. Otherwise
    /// only the position and the timers are refreshed.
    /// </summary>
    public void Update(bool moveOn = false)
    {
        // Hidden branch: stops both timers, shrinks any open player and forgets the cell.
        if (!MayShow)
        {
            mover.Stop();
            commercials.Stop();
            player?.Shrink();
            if (IsVisible) Hide();
            cell = null;
            // The board's ad cell is cleared only when the ads are gone for good, not when the
            // panel is merely minimised or busy.
            if (adFree.Removed && board.AdCell is not null)
            {
                board.AdCell = null;         // stop showing the sponsored comb
                Dispatcher.BeginInvoke(board.Rebuild);
            }
            return;
        }
        var home = board.AdHome();
        // The board is rebuilt only when its ad cell changes, and the rebuild is posted so it runs
        // after this method returns.
        if (board.AdCell != home)
        {
            board.AdCell = home;
            Dispatcher.BeginInvoke(board.Rebuild);
        }
        // Without a home on the board, the card falls back to HouseAds.IconCell.
        cell = home ?? HouseAds.IconCell;
        if (moveOn || ad is null)
        {
            // The index is saved, so the rotation carries on from the same place in the next run.
            settings.AdIndex = HouseAds.Next(settings.AdIndex);
            settings.Save();
            ad = HouseAds.All[settings.AdIndex];
            Draw(ad);
            AppLog.Info("Ad shown: " + ad.Name);
        }
        // Follow runs before Show, so a newly shown card appears at its cell and not at its
        // previous position.
        Follow();
        if (!IsVisible)
        {
            opened = DateTime.Now;
            Show();
        }
        if (!mover.IsEnabled) mover.Start();
        if (!commercials.IsEnabled) commercials.Start();
    }

    /// <summary>Now and then the clip opens on its own and plays. It waits out the first moments
    /// after the card shows up or another clip closed, and until the next one is due.</summary>
    void MaybeCommercial()
    {
        // Every wait is checked on each tick: no player, no other AdWall showing, at least ten
        // seconds since the card opened and since the last AdWall closed, and the host not busy.
        var now = DateTime.Now;
        if (player is not null || AdWall.Showing || ad is null || !MayShow || now - opened < OpenedWait
            || now - AdWall.LastClosed < OpenedWait || busy()) return;
        // A due time counts only while it lies within ClosedGap of now. For example, due in 7
        // minutes returns, but due in 30 minutes lets the clip play.
        if (settings.NextCommercial is { } due && now < due && due - now <= ClosedGap) return;
        // Ads without a clip file on disk never play automatically.
        var clip = ClipOf(ad!);
        if (clip is null) return;
        Expand(ad!, clip, asked: false);
    }

    /// <summary>
    /// Gives the clip's full path under the app's Ads\Video folder only if the file exists;
    /// otherwise it gives null.
    /// </summary>
    static string? ClipOf(HouseAd ad) =>
        ad.Video is { } file && File.Exists(Path.Combine(AppContext.BaseDirectory, "Ads", "Video", file))
            ? Path.Combine(AppContext.BaseDirectory, "Ads", "Video", file) : null;

    public void Follow()
    {
        // Does nothing without a cell or when the board gives no corner for it.
        if (cell is not { } key || board.CellCorner(key.Item1, key.Item2) is not (var x, var y, var scale)) return;
        // EnsureHandle creates the window handle if needed, so the card can be placed before its
        // first Show.
        var handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        // The face sits Room device-independent units inside the window, scaled to pixels. At
        // scale 1.5, the 18-unit margin becomes 27 pixels, so the window is moved 27 pixels up and
        // left of the cell's corner.
        var gap = (int)Math.Round(Room * scale);    // the card's own face starts this far in
        Native.SetWindowPos(handle, IntPtr.Zero, x - gap, y - gap, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
        player?.Follow();
    }

    /// <summary>The card: a white card over a faint shadow, an icon, a name, a line, and the
    /// chance to get it (which, on the Store version, opens the Store).</summary>
    void Draw(HouseAd ad)
    {
        // Each Draw rebuilds the whole card from scratch.
        face.Children.Clear();

        var card = new System.Windows.Shapes.Path { Data = Comb.Card(0), Fill = Brushes.White,
            Stroke = B("#FFC9D0D7"), StrokeThickness = 1,
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.35 } };
        face.Children.Add(card);

        var stack = new StackPanel { Width = Comb.Width - 36, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var tag = new Border { Background = B(Ink), CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 0, 5, 1),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new TextBlock { Text = "Ad", FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White } };
        var labelRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 5) };
        labelRow.Children.Add(tag);
        labelRow.Children.Add(new TextBlock { Text = "More from us", FontSize = 10, Foreground = B(Soft),
            Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        stack.Children.Add(labelRow);

        // Cleared so that ShowMuted and SetMuted never touch the previous ad's button.
        speaker = null;
        var iconRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // The icon is loaded as an application resource under Ads/.
        var icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Ads/" + ad.Icon)),
            Width = 40, Height = 40, Margin = new Thickness(IconGap, 0, IconGap, 0) };
        if (ClipOf(ad) is { } clip)          // only an ad with a clip gets the loudspeaker and the watch button
        {
            speaker = Round("\uE767", "Mute the ads");
            speaker.MouseLeftButtonUp += (_, e) => { e.Handled = true; SetMuted(!settings.AdsMuted); };
            ShowMuted();
            var watch = Round("\uE768", "Watch " + ad.Name);
            watch.MouseLeftButtonUp += (_, e) => { e.Handled = true; Expand(ad, clip); };
            icon.Cursor = Cursors.Hand;
            icon.ToolTip = "Watch " + ad.Name;
            icon.MouseLeftButtonUp += (_, e) => { e.Handled = true; Expand(ad, clip); };
            iconRow.Children.Add(speaker);
            iconRow.Children.Add(icon);
            iconRow.Children.Add(watch);
        }
        else iconRow.Children.Add(icon);
        stack.Children.Add(iconRow);

        stack.Children.Add(new TextBlock { Text = ad.Name, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = B(Ink), TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 1) });
        stack.Children.Add(new TextBlock { Text = ad.Line, FontSize = 10, Foreground = B(Soft),
               TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxHeight = 28,
               TextTrimming = TextTrimming.WordEllipsis, ToolTip = ad.Line });

        // "Get it" on a little teal pill, "Remove ads" as a text link.
        var pill = new Border { Background = B(Teal), CornerRadius = new CornerRadius(10), Padding = new Thickness(11, 2, 11, 3),
            Cursor = Cursors.Hand,
            ToolTip = adFree.FromStore && ad.StoreId is not null ? "See " + ad.Name + " in the Microsoft Store" : "See " + ad.Name + " on our website",
            Child = new TextBlock { Text = "Get it", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White } };
        pill.MouseLeftButtonUp += (_, e) => { e.Handled = true; Open(ad); };
        var remove = new TextBlock { Text = "Remove ads", FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = B(Teal), TextDecorations = TextDecorations.Underline,
            Cursor = Cursors.Hand, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "Take the ads away for good" };
        remove.MouseLeftButtonUp += (_, e) => { e.Handled = true; RemoveAdsWindow.Open(adFree); };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(pill);
        row.Children.Add(remove);
        stack.Children.Add(row);

        face.Children.Add(stack);
    }

    /// <summary>
    /// The default asked: true marks a click; MaybeCommercial passes false. The player gets
    /// SetMuted so that muting inside it also updates the saved setting and this card.
    /// </summary>
    void Expand(HouseAd ad, string clip, bool asked = true)
    {
        // Only one clip at a time, and never while the card may not show.
        if (player is not null || !MayShow) return;
        this.asked = asked;
        AppLog.Info("Ad expanded: " + ad.Name);
        // The player is anchored to the card's cell only if that cell is one of the panel's cells;
        // otherwise it gets null.
        var at = cell is { } c && Comb.PanelCells().Contains(c) ? c : (((int, int)?)null);
        player = new AdWall(panel, board, ad, clip, 0.8, at, settings.AdsMuted, SetMuted);
        player.Done += () =>
        {
            // Finished must be read before player is cleared on the next line.
            var seen = player?.Finished == true;
            if (seen) LightUp();
            player = null;
            // A clip that was asked for or watched through waits 5 minutes; one closed early
            // without asking waits 10.
            settings.NextCommercial = DateTime.Now + (this.asked || seen ? CommercialGap : ClosedGap);
            settings.Save();
        };
        player.Show();
        // IntPtr.Zero as the insert-after handle is HWND_TOP, and with no SWP_NOZORDER flag the
        // card moves above the newly shown player without moving, resizing or activating.
        Native.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle, IntPtr.Zero, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);   // lift the card back on top
    }

    // Only lit while the card is showing.
    void LightUp()
    {
        // The glyph plays with sound unless the ads are muted.
        if (IsVisible) AdGlow.Play(face, !settings.AdsMuted);
    }

    /// <summary>
    /// Saves the flag, passes it to any open player and refreshes the loudspeaker glyph.
    /// </summary>
    void SetMuted(bool muted)
    {
        settings.AdsMuted = muted;
        settings.Save();
        if (player is not null) player.Muted = muted;
        ShowMuted();
    }

    void ShowMuted()
    {
        // Ads without a clip have no speaker to update.
        if (speaker is null) return;
        ((TextBlock)speaker.Child).Text = settings.AdsMuted ? "\uE74F" : "\uE767";
        speaker.ToolTip = settings.AdsMuted ? "Sound on for the ads" : "Mute the ads";
    }

    void Open(HouseAd ad)
    {
        AppLog.Info("Ad opened: " + ad.Name);
        // UseShellExecute hands the link to the shell's default handler. Link chooses its target
        // by whether the app came from the Store.
        try { Process.Start(new ProcessStartInfo(ad.Link(adFree.FromStore)) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        { AppLog.Warn("Couldn't open the ad's page", e); }
    }

    /// <summary>A little round button with an icon glyph: the loudspeaker and the watch button.</summary>
    static Border Round(string glyph, string tip) => new()
    {
        Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
        Background = B("#FFEEF1F4"), BorderBrush = B("#FFC9D0D7"), BorderThickness = new Thickness(1),
        Cursor = Cursors.Hand, ToolTip = tip, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Child = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 10, Foreground = B(Ink),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
    };

    /// <summary>
    /// Parses an ARGB hex string such as "#FF1E6B78" into a brush.
    /// </summary>
    static System.Windows.Media.SolidColorBrush B(string color) =>
        (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
}
