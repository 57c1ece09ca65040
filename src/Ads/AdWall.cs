using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SomedayDesk.Ads;

/// <summary>
/// The ad — or the intro — playing on the comb itself. A borderless window owned by the
/// panel, covering the comb's middle cells and playing the clip clipped to their outlines.
/// Its size and position come from <see cref="Comb"/> and <see cref="Board"/>, which is how
/// they agree. A pill names the ad, and another holds its sound and close buttons.
/// </summary>
internal sealed class AdWall : Window
{
    /// <summary>How long the wall takes to appear and to go away, cut to nothing when the
    /// system's client-area animations are off.</summary>
    static readonly Duration Fade = TimeSpan.FromMilliseconds(400);

    /// <summary>Behind the intro's clip: a morning sky. Plain behind an ad.</summary>
    static readonly Color IntroSkyTop = Color.FromRgb(156, 201, 232);
    static readonly Color IntroSkyBottom = Color.FromRgb(247, 227, 192);

    /// <summary>The first row of cells the wall covers.</summary>
    const int FirstRow = 1;

    /// <summary>How many rows of cells the wall covers.</summary>
    const int Rows = 3;

    /// <summary>Milliseconds the clip plays before it is shown.</summary>
    const int ShowAfter = 250;

    readonly Board board;
    readonly MediaElement media;
    readonly Grid wall;
    readonly Border sound;
    bool closing;
    bool started;

    /// <summary>How many walls are open.</summary>
    static int open;

    /// <summary>The clip ran to its end. If the user closes it first, this stays false.</summary>
    public bool Finished { get; private set; }

    /// <summary>When a wall last went away.</summary>
    public static DateTime LastClosed { get; private set; }

    public static bool Showing => open > 0;

    public event Action? Done;

    /// <summary>The cell <paramref name="skip"/> names is left out of the clip.</summary>
    public AdWall(
        Window panel,
        Board board,
        HouseAd? ad,
        string path,
        double volume,
        (int Row, int Slot)? skip,
        bool muted,
        Action<bool> mutedChanged)
    {
        this.board = board;

        Owner = panel;
        WindowStyle = WindowStyle.None;
        // Needs WindowStyle None; with the transparent background, only the clipped cells and the
        // pills cover what lies behind.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Appearing never takes focus, so Esc reaches KeyDown only once the user has activated the
        // wall.
        ShowActivated = false;
        Title = ad != null ? $"{ad.Name}: ad" : "SomedayDesk intro";

        Width = Comb.PanelWidth;
        Height = Comb.Height + 306;

        // The clip is clipped to the outlines of the covered cells, measured from the
        // wall's top left corner.
        Point top = Comb.At(FirstRow, 0) - new Vector(Comb.Width / 2, Comb.Radius);
        // Nonzero, so where two outlines overlap the area stays filled; the default EvenOdd rule
        // would cut a hole there.
        var cells = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var (row, slot) in Comb.PanelCells().Where(c
            => c.Row >= FirstRow && c.Row < FirstRow + Rows
            && (skip is not { } s || c.Row != s.Row || c.Column != s.Slot)))
            cells.Children.Add(Comb.Outline((Point)(Comb.At(row, slot) - top)));
        cells.Freeze();

        // Manual, so Play, Pause and Stop in code control the clip; it stays invisible until the
        // timer below shows it.
        media = new MediaElement
        {
            Source = new Uri(path),
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            Volume = volume,
            Stretch = Stretch.UniformToFill,
            Width = Width,
            Height = Height,
            IsMuted = muted,
            Opacity = 0,
        };
        // Finished is set before Shrink, so it is already true when Done runs after the fade.
        media.MediaEnded += (_, _) => { Finished = true; Shrink(); };
        // A failed clip ends the wall the same way, with Finished left false.
        media.MediaFailed += (_, e) =>
        {
            BravoTra.Diagnostics.AppLog.Warn(
                $"Couldn't play {(ad != null ? $"the ad's clip for {ad.Name}" : "the intro")} on the panel",
                e.ErrorException);
            Shrink();
        };

        wall = new Grid { Width = Width, Height = Height, Opacity = 0 };
        Brush sky = ad != null ? B("#FF1F2933") : new LinearGradientBrush(
            IntroSkyTop, IntroSkyBottom, 90);
        // The clip is on the border, so the sky is cut to the cells along with the clip.
        wall.Children.Add(new Border { Background = sky, Child = media, Clip = cells });

        // Name the ad, so that what is being played reads as an ad and not as the wallpaper.
        var creative = (Point)(Comb.At(FirstRow, 0) - top);
        var corner = (Point)(Comb.At(FirstRow, 4) - top);
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(new Border
        {
            Background = B("#FF1B232B"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 0, 5, 1),
            Child = new TextBlock { Text = "Ad", FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White },
        });
        title.Children.Add(new TextBlock
        {
            Text = ad?.Name ?? "", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = B("#FF1B232B"),
            Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        var label = Pill(title);
        if (ad != null)
            Place(label, creative);

        sound = Round("\uE767", "Sound off");
        // Set only after sound exists, since the setter writes the glyph into sound's text block.
        Muted = muted;
        sound.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            Muted = !media.IsMuted;
            mutedChanged(media.IsMuted);    //so a mute made here outlasts the ad
        };
        var close = Round("\uE711", "Close (Esc)");
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; Shrink(); }; //Shrink, not Close: it fades out first
        media.MediaOpened += (_, _) =>
        {
            media.Position = TimeSpan.Zero;     //the ad always begins at its beginning
            media.Play();

            //Nothing on screen until the clip has played a moment.
            var show = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(ShowAfter),
            };
            // Stopped on its first tick, so the clip is revealed once, at full opacity with no
            // fade.
            show.Tick += (_, _) => { show.Stop(); media.Opacity = 1; };
            show.Start();

            // HasAudio is only known once the clip has opened, hence the check here.
            if (!media.HasAudio || ad == null)
                sound.Visibility = Visibility.Collapsed;   //nothing to unmute behind the intro, or in a clip without sound
        };

        var band = new StackPanel { Orientation = Orientation.Horizontal };
        band.Children.Add(sound);
        band.Children.Add(close);
        var pill = Pill(band);
        Place(pill, corner);

        Content = wall;
        Loaded += (_, _) =>
        {
            if (started) return;
            started = true;
            Follow();
            Begin();
            wall.BeginAnimation(OpacityProperty, new DoubleAnimation(1, Time));
        };
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Shrink();
        };
        // Counted from construction, not from showing; only Closed takes a wall back off, so
        // Showing holds until then.
        open++;
        // Done runs last, so its handlers already see the count lowered, LastClosed set and the
        // file released.
        Closed += (_, _) =>
        {
            media.Close();                                          //releases the handle on the file
            media.Source = null;
            open--;
            LastClosed = DateTime.Now;
            Done?.Invoke();
        };
    }

    /// <summary>Whether the clip is muted, shown on the sound button.</summary>
    public bool Muted
    {
        get => media.IsMuted;
        set
        {
            media.IsMuted = value;
            ((TextBlock)sound.Child).Text = value ? "\uE74F" : "\uE767";
            sound.ToolTip = value ? "Sound on" : "Sound off";
        }
    }

    static Duration Time => SystemParameters.ClientAreaAnimation ? Fade : new Duration(TimeSpan.Zero);

    /// <summary>Puts a pill on the wall, centred on the given point's X and above it.</summary>
    void Place(FrameworkElement pill, Point middle)
    {
        var overlay = new Canvas { IsHitTestVisible = true };
        // ActualWidth is known only once the pill has been laid out, so placing waits for Loaded.
        pill.Loaded += (_, _) =>
        {
            Canvas.SetLeft(pill, middle.X - pill.ActualWidth / 2);
            Canvas.SetTop(pill, middle.Y - 63.24);
        };
        overlay.Children.Add(pill);
        wall.Children.Add(overlay);
    }

    /// <summary>Put up and played through, not waiting on the window's own loading.</summary>
    public void ShowNow()
    {
        // Set before Show, so the Loaded that Show raises neither repeats Follow and Begin nor
        // fades the wall in again.
        started = true;
        wall.Opacity = 1;
        Show();
        Follow();
        Begin();
    }

    /// <summary>Holds the clip paused; MediaOpened starts it from the top.</summary>
    void Begin()
    {
        media.Pause();
    }

    /// <summary>Where the comb is right now.</summary>
    public void Follow()
    {
        // With no corner for the row, the wall stays where it was.
        if (board.CellCorner(FirstRow, 0) is not (var x, var y, _)) return;
        // NOSIZE keeps WPF's size and NOACTIVATE leaves focus where it is; EnsureHandle lets this
        // run before the window is shown.
        Native.SetWindowPos(new WindowInteropHelper(this).EnsureHandle(), IntPtr.Zero, x, y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Fades the wall out, then stops the clip and closes. Only this ends one.
    /// </summary>
    public void Shrink()
    {
        // End of clip, failure, the close button and Esc all lead here; only the first call fades
        // and closes.
        if (closing) return;
        closing = true;

        var fade = new DoubleAnimation(0, Time);
        fade.Completed += (_, _) =>
        {
            // Stopped only after the fade, so the picture and sound last through it.
            media.Stop();
            Close();
        };
        wall.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// The pill a control sits in over the wall: light, with a shadow lifting it off
    /// whatever it lands on.
    /// </summary>
    static Border Pill(FrameworkElement child) => new()
    {
        Background = B("#F0FFFFFF"),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(8, 4, 8, 4),
        Child = child,
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.3 },
    };

    /// <summary>An icon-font push button: round, its own tint of the pill.</summary>
    static Border Round(string glyph, string tip) => new()
    {
        Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
        Background = B("#FFEEF1F4"), Margin = new Thickness(2, 0, 2, 0),
        Cursor = Cursors.Hand, ToolTip = tip,
        Child = new TextBlock
        {
            Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 11, Foreground = B("#FF1B232B"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>
    /// The hex is ARGB: "#F0FFFFFF" is white at 240/255, about 94% opaque.
    /// </summary>
    static System.Windows.Media.SolidColorBrush B(string color)
        => (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
}
