using System.Windows;

namespace SomedayDesk;

/// <summary>
/// Where a new card can stand free of the comb: inside the screen's work area, clear of
/// the cards and the panel already there.
/// </summary>
internal static class Placement
{
    /// <summary>
    /// The top left of a spot of <paramref name="size"/> inside <paramref name="work"/>, kept
    /// <paramref name="gap"/> clear of every obstacle, on the panel's open side (left of a panel
    /// on the right, right of one on the left) and as near the panel as it can be; null when
    /// no such spot is left.
    /// </summary>
    public static Point? FreeSpot(Rect work, Rect panel, bool panelOnRight, Size size,
        IReadOnlyList<Rect> obstacles, double gap)
    {
        // Candidates are tried a gap apart (at least a few pixels), nearest the panel first.
        double step = Math.Max(gap, 4);
        double nearX = panelOnRight ? panel.Left - gap - size.Width : panel.Right + gap;
        var spots = new List<Point>();
        for (double x = nearX; x >= work.Left && x + size.Width <= work.Right; x += panelOnRight ? -step : step)
            for (double y = work.Top; y + size.Height <= work.Bottom; y += step)
                spots.Add(new Point(x, y));
        foreach (var spot in spots.OrderBy(s => Distance(new Rect(s, size), panel)).ThenBy(s => Math.Abs(s.Y - panel.Top)))
        {
            var room = new Rect(spot, size);
            room.Inflate(gap, gap);
            // Edges that only touch leave the gap whole, so they don't count as a clash.
            if (!obstacles.Any(o => o.Left < room.Right && room.Left < o.Right && o.Top < room.Bottom && room.Top < o.Bottom)) return spot;
        }
        return null;
    }

    /// <summary>How far apart two rectangles are at their nearest points; 0 when they touch or overlap.</summary>
    static double Distance(Rect a, Rect b)
    {
        double across = Math.Max(0, Math.Max(b.Left - a.Right, a.Left - b.Right));
        double down = Math.Max(0, Math.Max(b.Top - a.Bottom, a.Top - b.Bottom));
        return Math.Sqrt(across * across + down * down);
    }
}
