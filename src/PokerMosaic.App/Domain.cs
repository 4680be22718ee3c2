using PokerMosaic.Core;

namespace PokerMosaic.App;

/// <summary>Identifiant d'une table : le handle de sa fenêtre.</summary>
public sealed record TableKey(IntPtr Hwnd);

/// <summary>Une table vue par Windows.</summary>
public sealed record TableWindow(TableKey Key, PokerClient Client, string Title, Rect Frame);

/// <summary>Une autre fenêtre d'un client.</summary>
public sealed record OtherWindow(PokerClient Client, WindowInfo Info);
