using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SomedayDesk;

/// <summary>
/// The reminder alert: a borderless window over a comb cell beside the panel, in a cell the ad
/// doesn't hold, with the reminder, its time, Done and the snooze choices.
/// </summary>
internal sealed class ReminderComb : Window
{
    /// <summary>Empty space around the card, room for its shadow, as the ad card leaves.</summary>
    private const double Room = 18;

    /// <summary>The snooze choices: how long the alert is put off, and how that is said.</summary>
    private static readonly (TimeSpan Wait, string Label)[] Snoozes =
    [
        (TimeSpan.FromMinutes(5), "5 minutes"),
        (TimeSpan.FromMinutes(15), "15 minutes"),
        (TimeSpan.FromMinutes(30), "30 minutes"),
        (TimeSpan.FromHours(1), "1 hour"),
    ];

    private readonly Board board;
    private readonly Func<(int, int)?> adCell;
    private readonly TextBlock clock = Line(12.5, FontWeights.SemiBold);
    private readonly TextBlock what = Line(16.5, FontWeights.Normal);
    private readonly TextBlock until = Line(11, FontWeights.Normal);
    private Reminder? shown;
    private (int Row, int Column)? cell;

    /// <summary>The person answered the alert: the reminder, and how long it is put off, or null when it is done.</summary>
    public event Action<Reminder, TimeSpan?>? Answered;

    public ReminderComb(Window panel, Board board, Func<(int, int)?> adCell)
    {
        this.board = board;
        this.adCell = adCell;
        Owner = panel;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Title = "Reminder";
        SizeToContent = SizeToContent.WidthAndHeight;

        what.FontFamily = Theme.Display;
        what.MaxHeight = 46;
        what.TextTrimming = TextTrimming.WordEllipsis;
        what.Margin = new Thickness(0, 1, 0, 0);
        until.Margin = new Thickness(0, 2, 0, 0);

        var bell = new TextBlock
        {
            Text = "\uE823",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6),
        }.Paint(TextBlock.ForegroundProperty, "SD.GoldInk");
        var done = new Button { Content = "Done", Style = Theme.Primary, FontSize = 12, Padding = new Thickness(12, 3, 12, 4), ToolTip = "It's done" };
        done.Click += (_, _) => Answer(null);
        var later = Theme.Chooser(Snoozes.Select(s => s.Label).ToArray(), 0, at => Answer(Snoozes[at].Wait),
            "Remind me again later", 12, "Later");
        later.Margin = new Thickness(6, 0, 0, 0);
        var answers = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        answers.Children.Add(done);
        answers.Children.Add(later);

        var stack = new StackPanel { Width = Comb.Width - 36, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(bell);
        stack.Children.Add(clock);
        stack.Children.Add(what);
        stack.Children.Add(until);
        stack.Children.Add(answers);

        var card = new System.Windows.Shapes.Path
        {
            Data = Comb.Card(0),
            StrokeThickness = 1,
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.35 },
        }.Paint(System.Windows.Shapes.Shape.FillProperty, "SD.Gold").Paint(System.Windows.Shapes.Shape.StrokeProperty, "SD.GoldInk");
        // With SizeToContent, the window is the comb plus 2 × Room each way, which leaves space
        // for the drop shadow.
        var face = new Grid { Width = Comb.Width, Height = Comb.Height, Margin = new Thickness(Room) };
        face.Children.Add(card);
        face.Children.Add(stack);
        Content = face;
    }

    /// <summary>
    /// Shows the reminder, or brings its words up to date when it is already showing; chimes when
    /// asked.
    /// </summary>
    public void Present(Reminder reminder, DateTime now, bool chime)
    {
        cell = Home();
        shown = reminder;
        clock.Text = reminder.Time is { } time ? Reminders.Clock(time) : "";
        what.Text = reminder.Text;
        string words = Reminders.Until(reminder, now);
        until.Text = words.Length != 0 ? char.ToUpperInvariant(words[0]) + words.Substring(1) : words;
        Follow();
        if (!IsVisible) Show();
        if (chime) SystemSounds.Asterisk.Play();
    }

    /// <summary>Takes the alert away.</summary>
    public void Clear()
    {
        shown = null;
        cell = null;
        if (IsVisible) Hide();
    }

    /// <summary>Moves the alert onto its cell, wherever the panel is now.</summary>
    public void Follow()
    {
        if (cell is not { } key || board.CellCorner(key.Row, key.Column) is not (var x, var y, var scale)) return;
        var handle = new WindowInteropHelper(this).EnsureHandle();
        // The window is bigger than the face by Room on each side, so it is pulled back by Room in
        // device pixels, and the face's corner lands on the cell's corner.
        var gap = (int)Math.Round(Room * scale);
        Native.SetWindowPos(handle, IntPtr.Zero, x - gap, y - gap, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }

    /// <summary>
    /// The cell the alert stands in: the one it has while that stays free, else the first free
    /// cell beside the panel that the ad doesn't hold, else a panel cell the ad doesn't hold.
    /// </summary>
    private (int Row, int Column) Home()
    {
        (int, int)? ad = adCell();
        List<(int Row, int Column)> free = board.FreeSlots().Select(s => (s.Row, s.Column)).Where(c => c != ad).ToList();
        if (cell is { } kept && free.Contains(kept)) return kept;
        return Comb.FillOrder(free, leftFirst: false).Select(c => ((int Row, int Column)?)c).FirstOrDefault()
            ?? Comb.PanelCells().First(c => c != ad);
    }

    private void Answer(TimeSpan? later)
    {
        if (shown is not { } reminder) return;
        Answered?.Invoke(reminder, later);
    }

    private static TextBlock Line(double size, FontWeight weight) => new TextBlock
    {
        FontFamily = Theme.Sans,
        FontSize = size,
        FontWeight = weight,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    }.Paint(TextBlock.ForegroundProperty, "SD.GoldInk");
}
