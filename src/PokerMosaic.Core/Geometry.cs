namespace PokerMosaic.Core;

// Geometry primitives shared by the whole application. Independent from every UI framework: the
// same types work in a WinForms coordinate system, a WPF one, and in tests.

/// <summary>Size in pixels (non negative).</summary>
public readonly record struct Size(double Width, double Height)
{
    /// <summary>
    /// Casts truncate toward zero, so 1279.9 prints as 1279; the text is for display and logs only.
    /// </summary>
    public override string ToString() => $"{(int)Width}×{(int)Height}";
}

/// <summary>An axis aligned rectangle, X right / Y down, same convention as WinForms.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Exclusive right edge: a rect at X 0 with Width 100 ends at 100, where a neighbour with no
    /// gap starts.
    /// </summary>
    public double MaxX => X + Width;

    public double MaxY => Y + Height;

    public override string ToString() => $"({(int)X},{(int)Y} {(int)Width}×{(int)Height})";
}
