namespace PokerMosaic.Core;

/// <summary>
/// Packing of N tables into a grid: candidate (cols × rows) layouts, each one measured by the cell
/// fitted by integer resize under window ratio imposition, scored by surface. With the default
/// anchor the grid is centered horizontally and aligned on the TOP edge of the area.
/// </summary>
public static class GridLayout
{
    /// <summary>Common table ratio (width/height): assumes the client imposes it.</summary>
    public const double TypicalRatio = 1.45;

    /// <summary>Preset layouts, reused after departures (occupied slots stay put).</summary>
    public static readonly int[] Presets = [1, 2, 3, 4, 6, 8, 9, 10, 12, 15, 16, 20, 24];

    /// <summary>Smallest preset that holds `count` tables.</summary>
    public static int PresetAtLeast(int count)
        => Presets.FirstOrDefault(p => p >= count, count);

    /// <summary>
    /// Best layout for `count` tables, by SURFACE: for `ratio` null, each candidate is measured with
    /// the typical ratio, then the final grid is re-measured without one; with a ratio, cells are
    /// imposed on it.
    /// </summary>
    /// <param name="area">Area made available (origin + size).</param>
    /// <param name="ratio">Imposed cell ratio (width/height), or null = trust the client.</param>
    public static Grid? Best(int count, Rect area, double? ratio, double gap, GridAnchor anchor = GridAnchor.Top)
    {
        if (count <= 0 || area.Width <= 0 || area.Height <= 0) return null;
        Grid? best = null;
        // Two tables on a wide area only try 2×1, so a stacked 1×2 can never win on surface.
        var sideBySide = count == 2 && area.Width >= area.Height;   // two tables on a wide area: side by side
        for (var cols = sideBySide ? 2 : 1; cols <= (sideBySide ? 2 : count); cols++)
        {
            // Fewest rows for this column count: 7 tables in 3 columns need 3 rows.
            var rows = (int)Math.Ceiling(count / (double)cols);
            // Skips a layout whose last row would be empty, since a smaller column count already
            // gives the same rows.
            if ((rows - 1) * cols >= count) continue;            // empty rows: already covered
            var measured = CellSize(cols, rows, area, ratio ?? TypicalRatio, gap);
            if (measured is not { } cell) continue;
            // Strictly greater keeps the earliest, fewest-columns layout on a surface tie.
            if (best is null || cell.Width * cell.Height > best.Cell.Width * best.Cell.Height)
                best = MakeGrid(cols, rows, cell, area, gap, anchor);
        }
        // without imposition, the chosen grid's cells take the whole space: re-measure it
        if (ratio is null && best is not null && CellSize(best.Cols, best.Rows, area, null, gap) is { } m)
            return MakeGrid(best.Cols, best.Rows, m, area, gap, anchor);
        // Null when no candidate produced a cell of at least one pixel.
        return best;
    }

    /// <summary>Grid with a given cell (a group's SLOTS): null if the cells don't fit the area.</summary>
    public static Grid? WithCell(int cols, int rows, Size cell, Rect area, double gap, GridAnchor anchor = GridAnchor.Top)
    {
        var usedW = cols * cell.Width + (cols - 1) * gap;
        var usedH = rows * cell.Height + (rows - 1) * gap;
        // Half a pixel of slack absorbs floating sums so a cell measured on this same area still
        // fits.
        if (usedW > area.Width + 0.5 || usedH > area.Height + 0.5) return null;
        return MakeGrid(cols, rows, cell, area, gap, anchor);
    }

    /// <summary>
    /// Integer cell fitting: columns and rows split the space evenly (rounded down to whole
    /// pixels), then with a ratio the cell is shrunk to it. Returns null if the cells don't fit.
    /// </summary>
    internal static Size? CellSize(int cols, int rows, Rect area, double? ratio, double gap)
    {
        // Floors to whole pixels; the leftover pixels stay unused and are split by centering in
        // MakeGrid.
        var w = Math.Floor((area.Width - gap * (cols - 1)) / cols);
        var h = Math.Floor((area.Height - gap * (rows - 1)) / rows);
        if (w < 1 || h < 1) return null;
        if (ratio is null or <= 0) return new Size(w, h);
        // Width limited by both the column width and the row height times the ratio, so the cell
        // fits both ways.
        var width = Math.Min(w, Math.Floor(h * ratio.Value));
        // Example: width 580 at ratio 1.45 gives height 400; 581 gives 400.69, rounded to 401.
        var height = Math.Round(width / ratio.Value, MidpointRounding.AwayFromZero);
        if (height > h)                   // rounding up may overflow the row height
        {
            height = h;
            width = Math.Floor(height * ratio.Value);
        }
        return new Size(width, height);
    }

    private static Grid MakeGrid(int cols, int rows, Size cell, Rect area, double gap, GridAnchor anchor)
    {
        var usedW = cols * cell.Width + (cols - 1) * gap;
        var usedH = rows * cell.Height + (rows - 1) * gap;
        // Centering floors the offset, so an odd leftover leaves the extra pixel on the right.
        double ox = anchor == GridAnchor.TopLeft ? area.X : Math.Floor(area.X + (area.Width - usedW) / 2);
        // Only Center moves the grid vertically; Top and TopLeft both stay on the area's top edge.
        double oy = anchor == GridAnchor.Center ? Math.Floor(area.Y + (area.Height - usedH) / 2) : area.Y;
        return new Grid(cols, rows, cell, gap, ox, oy);
    }
}
