namespace PokerMosaic.Core;

/// <summary>
/// État d'une fenêtre top-level vue par un fournisseur de fenêtres (taille,
/// titre, statut dialogue/minimisé). <see cref="WindowInfo"/> est purement plain-data.
/// </summary>
public readonly record struct WindowInfo(string Title, bool IsDialog, bool IsMinimized, Size Size);
