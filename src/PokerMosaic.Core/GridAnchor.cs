namespace PokerMosaic.Core;

/// <summary>
/// Point d'ancrage de la grille.
/// </summary>
public enum GridAnchor
{
    /// <summary>Ancrage en haut.</summary>
    Top,
    /// <summary>Ancrage haut-gauche.</summary>
    TopLeft,
    /// <summary>Ancrage au centre.</summary>
    Center
}
