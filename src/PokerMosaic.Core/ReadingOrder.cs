namespace PokerMosaic.Core;

/// <summary>
/// Normal Western reading order for a wall: items whose top lies within `rowTolerance` pixels
/// of a row's first item belong to that row (title bars are never perfectly aligned between two
/// windows); rows go top to bottom, and each row is read left to right.
/// </summary>
public static class ReadingOrder
{
    /// <summary>Sorts items (key + rectangle) by the normal reading order.</summary>
    public static List<TKey> Sorted<TKey>(IEnumerable<(TKey Key, Rect Rect)> items, double rowTolerance = 80)
    {
        var rows = new List<List<(TKey Key, Rect Rect)>>();
        // Rows form from tops sorted ascending, each compared with its row's first item, not the
        // previous one, so a staircase of small offsets cannot chain into one long row.
        foreach (var item in items.OrderBy(i => i.Rect.Y))
        {
            if (rows.Count > 0 && Math.Abs(item.Rect.Y - rows[^1][0].Rect.Y) <= rowTolerance)
                rows[^1].Add(item);
            else
                rows.Add([item]);
        }
        // Each row is read left to right independently of the Y offsets inside it.
        return rows.SelectMany(r => r.OrderBy(i => i.Rect.X).Select(i => i.Key)).ToList();
    }
}
