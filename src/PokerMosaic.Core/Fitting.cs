namespace PokerMosaic.Core;

/// <summary>
/// Cell fitting: some clients impose a window ratio, so a window resized to a cell whose ratio
/// does not fit lands on another size. These helpers compute the rectangle to request for an
/// imposed ratio, and detect the ratio a client imposes from the size it actually took.
/// </summary>
public static class Fitting
{
    /// <summary>Rectangle actually requested for a DPI group's cell: ratio imposition.</summary>
    /// <remarks>The 0.005 tolerance avoids imposing 16:9 on an already matching cell (16:9↔16:10).
    /// Null ratio = trust the client.</remarks>
    public static Rect Request(Rect cell, double? ratio)
    {
        // A zero or negative ratio is treated like null, so no division by a meaningless ratio
        // happens below.
        if (ratio is null or <= 0) return cell;
        var cellRatio = cell.Width / cell.Height;
        // Target wider than the cell: keep width, floor the height. Width 1600, ratio 1.45 gives
        // height 1103.
        if (ratio > cellRatio + 0.005) return cell with { Height = Math.Floor(cell.Width / ratio.Value) };
        // Target narrower than the cell: keep height, floor the width, so the result never exceeds
        // the cell.
        if (ratio < cellRatio - 0.005) return cell with { Width = Math.Floor(cell.Height * ratio.Value) };
        return cell;
    }

    /// <summary>Ratio imposed by the client, as observed (rounded at 0.001); null if the requested one was respected.</summary>
    /// <param name="requested">sent cell size</param>
    /// <param name="obtained">window size observed on the next event</param>
    public static double? ImposedRatio(Size requested, Size obtained)
    {
        if (requested.Height <= 0 || obtained.Height <= 0) return null;
        var ideal = requested.Width / requested.Height;
        var actual = obtained.Width / obtained.Height;
        // Within 1% relative difference counts as respected, absorbing the pixel rounding clients
        // apply to their own borders.
        if (Math.Abs(actual - ideal) / ideal <= 0.01) return null;        // ratio respected
        // Rounded to three decimals so repeated observations of one client yield the same ratio
        // value.
        return Math.Round(actual * 1000, MidpointRounding.AwayFromZero) / 1000;
    }
}
