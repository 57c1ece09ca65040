using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SomedayDesk;

/// <summary>
/// The chrome for the tour: a pulsing gold ring around whatever the step is about, and one
/// line of instruction with a Skip.
///
/// The ring ignores the mouse, so while the tour is up the panel still does everything it
/// always does. The line is owned by the panel window, so it stays with it. Neither window
/// takes focus or appears in the taskbar.
/// </summary>
sealed class CoachMarks
{
    static readonly Color Gold = Color.FromRgb(243, 200, 85);
    const double GlowRoom = 18;   // where the blur has room around the outline
    const double Standoff = 8;    // gap between the panel and its line
    const double HintGap = 10;    // gap between the ring and the line under it
    const double WideRingShare = 0.6;   // how tall a wide ring is at least, against its width
    const double HintWidth = 360;       // the narrowest the line is allowed to be
    const double PulseTime = 1.1;       // one swell of the ring

    readonly Window ring, hint;
    readonly TextBlock line, under, count;
    readonly Button skip;

    public CoachMarks(Window panel, Action skipped)
    {
        line = new TextBlock { FontFamily = Theme.Display, FontSize = 18, FontWeight = FontWeights.SemiBold };
        under = new TextBlock { FontFamily = Theme.Sans, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0) };
        count = new TextBlock { FontFamily = Theme.Sans, FontSize = 11.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
        // Skip is always reachable; a tooltip names what it will do.
        skip = new Button { Style = Theme.Button, FontSize = 12.5, Padding = new Thickness(14, 3, 14, 4), MinWidth = 92 };
        Theme.Paint(line, TextBlock.ForegroundProperty, "SD.Ink");
        Theme.Paint(under, TextBlock.ForegroundProperty, "SD.SoftInk");
        Theme.Paint(count, TextBlock.ForegroundProperty, "SD.SoftInk");
        skip.Click += (_, _) => skipped();

        var outline = new Ellipse
        {
            Stroke = new SolidColorBrush(Gold), StrokeThickness = 4, Margin = new Thickness(GlowRoom),
            Effect = new DropShadowEffect { Color = Gold, BlurRadius = 16, ShadowDepth = 0, Opacity = 1 },
        };
        // With client-area animation turned off, the ring holds still.
        if (SystemParameters.ClientAreaAnimation)
            outline.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, 0.45, TimeSpan.FromSeconds(PulseTime)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });

        // Starts tiny and off screen. Show sizes and places it in device pixels through
        // SetWindowPos.
        ring = new Window
        {
            // No chrome, nothing clickable, nothing that takes focus or appears in the taskbar.
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false,
            Topmost = true, IsHitTestVisible = false, Title = "SomedayDesk tour", Content = outline,
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -32000, Top = -32000,
            Width = HintGap, Height = HintGap,
        };
        // WS_EX_NOACTIVATE | WS_EX_TRANSPARENT
        ring.SourceInitialized += (_, _) => Native.AddExStyle(new WindowInteropHelper(ring).Handle, Native.WS_EX_NOACTIVATE | 0x20);

        // With the card's MinWidth of 360, the text wraps between 360 and 380 wide instead of
        // stretching the window.
        var words = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, MaxWidth = 380 };
        line.TextWrapping = TextWrapping.Wrap;
        under.TextWrapping = TextWrapping.Wrap;
        words.Children.Add(line);
        words.Children.Add(under);
        var actions = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(22, 0, 0, 0) };
        actions.Children.Add(count);
        actions.Children.Add(skip);
        var bubble = new DockPanel();
        DockPanel.SetDock(actions, Dock.Right);
        bubble.Children.Add(actions);
        bubble.Children.Add(words);
        // The margin leaves room for the drop shadow inside the transparent, content-sized window.
        var card = new Border
        {
            CornerRadius = new CornerRadius(18), Padding = new Thickness(20, 12, 16, 12), Margin = new Thickness(HintGap),
            BorderThickness = new Thickness(1), Child = bubble, MinWidth = HintWidth,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.3, Direction = 270 },
        }.Paint(Border.BackgroundProperty, "SD.Surface").Paint(Border.BorderBrushProperty, "SD.Line");
        // Unlike the ring, the line is not Topmost; being owned by the panel keeps it above the
        // panel.
        hint = new Window
        {
            Owner = panel, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Title = "SomedayDesk tour",
            SizeToContent = SizeToContent.WidthAndHeight, Content = card,
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -32000, Top = -32000,
        };
        hint.SourceInitialized += (_, _) => Native.AddExStyle(new WindowInteropHelper(hint).Handle, Native.WS_EX_NOACTIVATE);
    }

    /// <summary>
    /// Show one step: the text, and a ring around <paramref name="target"/>, at the given
    /// scale. A null or empty target hides the ring, for the steps that point at nothing in
    /// particular.
    /// </summary>
    public void Show(string text, string smaller, string stepCount, Native.RECT? target, Native.RECT cells, double scale, Native.RECT work)
    {
        line.Text = text;
        under.Text = smaller;
        // A null count marks the closing note. The counter is hidden and the button reads "Got it"
        // instead of "Skip tour".
        count.Text = stepCount ?? "";
        count.Visibility = stepCount == null ? Visibility.Collapsed : Visibility.Visible;
        skip.Content = stepCount == null ? "Got it" : "Skip tour";
        skip.ToolTip = stepCount == null ? "Close this note" : "End the tour now; About has Show me around to see it again";
        // The label changes per step, so the automation name is reset to match it.
        AutomationProperties.SetName(skip, (string)skip.Content);
        if (!hint.IsVisible) hint.Show();
        // Forces layout so ActualWidth and ActualHeight reflect the new text before PlaceHint
        // measures them.
        hint.UpdateLayout();
        PlaceHint(cells, scale, work);

        // The line is placed before this check, so a step with no target still shows its text.
        if (target is not { Width: > 0, Height: > 0 } t)
        {
            if (ring.IsVisible) ring.Hide();
            return;
        }
        // A near-square target gets a circle; a wide one gets a ring at least WideRingShare of
        // its width tall.
        double w = t.Width, h = t.Height;
        // Height is above zero here, so the division is defined. A 80x100 target (ratio 0.8)
        // becomes a 100 circle. A 300x60 target becomes 300x180.
        double ratio = w / h;
        if (ratio is > 0.7 and < 1.4) w = h = Math.Max(w, h);
        else h = Math.Max(h, w * WideRingShare);
        // 26 DIPs of padding in device pixels. At scale 1.5 that is 39, making the ring 78 wider
        // and taller than the shape.
        double pad = 26 * scale;
        int width = (int)Math.Round(w + 2 * pad), height = (int)Math.Round(h + 2 * pad);
        // Centred on the target itself, so the extra size spreads evenly on both sides.
        int left = (int)Math.Round(t.Left + t.Width / 2.0 - width / 2.0);
        int top = (int)Math.Round(t.Top + t.Height / 2.0 - height / 2.0);
        if (!ring.IsVisible) ring.Show();
        // Topmost is reasserted on every step so the ring stays above windows raised since.
        Native.SetWindowPos(new WindowInteropHelper(ring).Handle, Native.HWND_TOPMOST, left, top, width, height, Native.SWP_NOACTIVATE);
    }

    // The card sits just under the cells, centred on them, and turns around when there is no
    // room below, then to the side: a floating line has to stay on a screen.
    void PlaceHint(Native.RECT cells, double scale, Native.RECT work)
    {
        // ActualWidth is in DIPs and the rectangles are in device pixels. A 400 DIP card at scale
        // 1.25 is 500 px.
        int w = (int)Math.Round(hint.ActualWidth * scale), h = (int)Math.Round(hint.ActualHeight * scale);
        int gap = (int)Math.Round(HintGap * scale);
        // Math.Clamp throws when min exceeds max. The Math.Max keeps the upper bound valid when
        // the card is wider than the work area.
        int left = Math.Clamp(cells.Left + cells.Width / 2 - w / 2, work.Left, Math.Max(work.Left, work.Right - w));
        int top;
        if (cells.Bottom + gap + h <= work.Bottom) top = cells.Bottom + gap;
        else if (cells.Top - gap - h >= work.Top) top = cells.Top - gap - h;
        else
        {
            // Fallback when the card fits neither below nor above: bottom-align it with the cells.
            top = Math.Max(work.Top, cells.Bottom - h - gap);
            int roomLeft = cells.Left - work.Left, roomRight = work.Right - cells.Right;
            // A side is used only if the roomier one fits the card plus the gap. Otherwise the
            // card stays across the cells, bottom-aligned within the work area.
            if (Math.Max(roomLeft, roomRight) >= w + gap)
            {
                // A tie goes to the right.
                left = roomRight >= roomLeft ? cells.Right + gap : cells.Left - gap - w;
            }
            else top = Math.Min(work.Bottom, cells.Bottom) - h;
        }
        // Only moves the window. SizeToContent owns its size, and NOZORDER leaves its place above
        // the owner.
        Native.SetWindowPos(new WindowInteropHelper(hint).Handle, IntPtr.Zero, left, top, 0, 0, Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | Native.SWP_NOSIZE);
    }

    public void Hide()
    {
        if (ring.IsVisible) ring.Hide();
        if (hint.IsVisible) hint.Hide();
    }

    /// <summary>
    /// A closed WPF window cannot be shown again, so the instance is finished after this.
    /// </summary>
    public void Close()
    {
        ring.Close();
        hint.Close();
    }
}
