using System.Windows;
using System.Windows.Media;

namespace SomedayDesk;

// Pointy-top hexagon grid. Row r, column c. Odd rows sit half a cell left of even rows.
static class Comb
{
    /// <summary>
    /// Radius runs from a centre to a tip. Gap is the space left between neighbouring outlines.
    /// </summary>
    public const double Radius = 102, Gap = 10, Corner = 14;
    public static readonly double Width = Math.Sqrt(3) * Radius; // flat to flat
    public static readonly double Height = Radius * 2;           // tip to tip

    /// <summary>
    /// C# gives -1 % 2 == -1. Adding 2 first makes row -1 come out odd, so rows above the panel
    /// shift correctly.
    /// </summary>
    static bool Odd(int row) => (row % 2 + 2) % 2 == 1;

    /// <summary>
    /// Cell centre. (0,0) is at (176.7, 102) and (1,0) at (88.3, 255). Rows step 1.5 × Radius = 153
    /// apart.
    /// </summary>
    public static Point At(int row, int column) => new(
        (Odd(row) ? Width / 2 : Width) + column * Width,
        Radius + row * 1.5 * Radius);

    public const int PanelRows = 4;

    public static readonly double PanelWidth = 5 * Width;
    /// <summary>
    /// Tip of row 0 to tip of row 3: centres span 3 × 153 = 459, plus one Height of 204, giving
    /// 663.
    /// </summary>
    public static readonly double PanelHeight = Height + 459;

    /// <summary>Cells under the panel window.</summary>
    public static IEnumerable<(int Row, int Column)> PanelCells()
    {
        // Even rows hold 4 cells and odd rows 5, so 18 cells in all. Odd rows fill the full 5 ×
        // Width.
        for (int row = 0; row < PanelRows; row++)
            for (int column = 0; column < (Odd(row) ? 5 : 4); column++)
                yield return (row, column);
    }

    /// <summary>
    /// For odd rows, the neighbours above and below are columns c-1 and c. For even rows they are c
    /// and c+1.
    /// </summary>
    public static IEnumerable<(int Row, int Column)> Neighbors(int row, int column)
    {
        yield return (row, column - 1);
        yield return (row, column + 1);
        int left = Odd(row) ? column - 1 : column;
        foreach (int r in new[] { row - 1, row + 1 })
        {
            yield return (r, left);
            yield return (r, left + 1);
        }
    }

    /// <summary>Every empty cell next to the panel or to an attached card.</summary>
    public static HashSet<(int Row, int Column)> FreeSlots(IEnumerable<(int Row, int Column)> attached)
    {
        // A set, so cards listed twice or on panel cells change nothing.
        var taken = PanelCells().Concat(attached).ToHashSet();
        return taken.SelectMany(c => Neighbors(c.Row, c.Column)).Where(c => !taken.Contains(c)).ToHashSet();
    }

    /// <summary>
    /// Fill order: nearest ring around the panel first. Within a ring, the preferred edge goes
    /// first, then the lower middle, then the other edge, then the upper middle; row and column
    /// break ties.
    /// </summary>
    public static IEnumerable<(int Row, int Column)> FillOrder(IEnumerable<(int Row, int Column)> free, bool leftFirst)
    {
        // Side ranks 0 preferred edge, 1 lower middle, 2 other edge, 3 upper middle. Edges are
        // centres within a quarter cell of the panel's sides.
        Point middle = new(PanelWidth / 2, PanelHeight / 2);
        int SideOf(Point p)
        {
            bool rightEdge = p.X > PanelWidth - Width / 4, leftEdge = p.X < Width / 4;
            if (rightEdge) return leftFirst ? 2 : 0;
            if (leftEdge) return leftFirst ? 0 : 2;
            return p.Y > middle.Y ? 1 : 3;
        }
        return free.OrderBy(c => Ring(c)).ThenBy(c => SideOf(At(c.Row, c.Column))).ThenBy(c => c.Row).ThenBy(c => c.Column);
    }

    /// <summary>
    /// Breadth-first distance from the panel: 1 for cells touching it. Panel cells, and cells
    /// beyond 49 rings, get int.MaxValue.
    /// </summary>
    static int Ring((int Row, int Column) cell)
    {
        var panel = PanelCells().ToHashSet();
        var reached = new HashSet<(int Row, int Column)>(panel);
        var wave = panel.ToList();
        for (int ring = 1; ring < 50; ring++)
        {
            // reached.Add both filters and marks, so each cell joins only the first wave that
            // reaches it.
            wave = wave.SelectMany(c => Neighbors(c.Row, c.Column)).Where(reached.Add).ToList();
            if (wave.Contains(cell)) return ring;
        }
        return int.MaxValue;
    }

    /// <summary>One closed hexagon outline, every side equal, corners eased, drawn half a gap
    /// inside the cell. <paramref name="inset"/> pulls the outline in further towards the
    /// middle.</summary>
    public static Geometry Outline(Point middle, double inset = 0, double? corner = null)
    {
        // Shrinking the radius by Gap/√3 moves every flat side in by Gap/2, so neighbours end a
        // full Gap apart. Here r ≈ 96.2.
        double r = Radius - Gap / Math.Sqrt(3) - inset;
        var verts = Enumerable.Range(0, 6).Select(k =>
            middle + new Vector(r * Math.Cos((30 + 60 * k) * Math.PI / 180), r * Math.Sin((30 + 60 * k) * Math.PI / 180))).ToArray();
        double round = corner ?? Corner;
        // Moves round units from a vertex toward a neighbour. The corner must stay under half a
        // side, or adjacent curves cross.
        Point Pull(Point from, Point to) => from + (to - from) * (round / (to - from).Length);
        // Starts on the edge just before vertex 0, so closing the figure completes that corner's
        // curve.
        var figure = new PathFigure { IsClosed = true, StartPoint = Pull(verts[0], verts[5]) };
        for (int k = 0; k < 6; k++)
        {
            Point v = verts[k];
            if (k > 0) figure.Segments.Add(new LineSegment(Pull(v, verts[k - 1]), true));
            figure.Segments.Add(new QuadraticBezierSegment(v, Pull(v, verts[(k + 1) % 6]), true));
        }
        var geometry = new PathGeometry([figure]);
        // Frozen geometry is immutable and can be shared across elements and threads.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>The same outline inside a card-sized window.</summary>
    public static Geometry Card(double inset = 0) => Outline(new Point(Width / 2, Height / 2), inset);
}
