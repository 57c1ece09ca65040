using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SomedayDesk;

/// <summary>
/// The pictures there are to share: the whole board as it stands on the screens, or one reached
/// card with the day it was reached.
/// </summary>
internal static class Sharing
{
    /// <summary>The room around a shared card.</summary>
    private const double Room = 24;

    /// <summary>A shared card is drawn at twice its size, so it stays sharp.</summary>
    private const double CardScale = 2;

    private static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The board's windows with their cards, and over them the panel and the ad, each where it
    /// stands on the screens, on the theme's surface: one picture, pixel for pixel, of the part
    /// of the screens they cover.
    /// </summary>
    public static BitmapSource Whole(Board board)
    {
        List<(Native.RECT Where, BitmapSource Picture)> pieces = [.. Application.Current.Windows.OfType<BoardWindow>()
            .Where(window => window.Board == board && window.IsVisible)
            .Select(window => (window.Work, window.Picture()))];
        if (board.SharedPieces?.Invoke() is { } shared)
            pieces.AddRange(shared.Select(piece => (piece.where, piece.piece)));

        int left = pieces.Count == 0 ? 0 : pieces.Min(piece => piece.Where.Left);
        int top = pieces.Count == 0 ? 0 : pieces.Min(piece => piece.Where.Top);
        int right = pieces.Count == 0 ? 1 : pieces.Max(piece => piece.Where.Right);
        int bottom = pieces.Count == 0 ? 1 : pieces.Max(piece => piece.Where.Bottom);
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(Application.Current.TryFindResource("SD.Surface") as Brush ?? Brushes.White,
                null, new Rect(0, 0, right - left, bottom - top));
            // Drawn at 96 DPI, one unit is one pixel, so each piece goes at its pixel place.
            foreach ((Native.RECT where, BitmapSource picture) in pieces)
                context.DrawImage(picture, new Rect(where.Left - left, where.Top - top, where.Width, where.Height));
        }
        RenderTargetBitmap bitmap = new(right - left, bottom - top, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The card as the board draws it, with the day it was reached (or, for a countdown, marked
    /// done) under it, on the theme's surface. Without a board window to draw it with, the day
    /// alone.
    /// </summary>
    public static BitmapSource Reached(Board board, Widget widget)
    {
        StackPanel sheet = new();
        if (board.PictureView(widget) is { } view)
            sheet.Children.Add(view);
        string reached = widget.Kind == WidgetKind.Countdown ? "Done" : "Reached";
        sheet.Children.Add(new TextBlock
        {
            Text = widget.ReachedOn is { } day ? reached + " " + day.ToString("dddd, MMMM d, yyyy", US) : reached,
            FontFamily = Theme.Display, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
        }.Paint(TextBlock.ForegroundProperty, "SD.Ink"));
        Border page = new Border { Padding = new Thickness(Room), Child = sheet }
            .Paint(Border.BackgroundProperty, "SD.Surface");

        // Not in any window, so its layout is run here before it is drawn.
        page.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        page.Arrange(new Rect(page.DesiredSize));
        page.UpdateLayout();
        RenderTargetBitmap bitmap = new((int)Math.Ceiling(page.ActualWidth * CardScale), (int)Math.Ceiling(page.ActualHeight * CardScale),
            96 * CardScale, 96 * CardScale, PixelFormats.Pbgra32);
        bitmap.Render(page);
        bitmap.Freeze();
        return bitmap;
    }
}
