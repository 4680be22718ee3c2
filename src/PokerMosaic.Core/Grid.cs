namespace PokerMosaic.Core;

/// <summary>A placed grid: cols × rows cells of a fixed size, separated by a gap, from an origin.</summary>
public sealed record Grid(int Cols, int Rows, Size Cell, double Gap, double OriginX, double OriginY)
{
    /// <summary>Number of cells.</summary>
    public int Capacity => Cols * Rows;

    /// <summary>Frame of a slot, in row-major order (left to right, then top to bottom).</summary>
    public Rect FrameOfSlot(int index)
    {
        // Indices at or beyond Capacity give rows past the bottom; nothing here bounds the index.
        var col = index % Cols;
        var row = index / Cols;
        // Each step adds one cell plus one gap, so slot 5 in a 4-column grid sits at col 1, row 1,
        // one cell+gap right and down from the origin.
        return new Rect(OriginX + col * (Cell.Width + Gap), OriginY + row * (Cell.Height + Gap), Cell.Width, Cell.Height);
    }
}
