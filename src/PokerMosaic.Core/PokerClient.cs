namespace PokerMosaic.Core;

/// <summary>
/// A poker client, seen by the picker. The pure layer only knows the NAME, the process
/// keywords (to recognize watchable windows) and an optional pattern for the client's
/// non-table windows; everything that drives a client belongs to the WinForms layer.
/// </summary>
public sealed record PokerClient(string Name, string[] ProcessKeywords, string? NotTablePattern = null);
