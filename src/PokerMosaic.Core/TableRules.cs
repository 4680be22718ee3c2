using System;
using System.Collections.Generic;
using System.Linq;

namespace PokerMosaic.Core;

/// <summary>
/// Règles de reconnaissance d'une fenêtre de table : qui est un client, qui est une table ouverte,
/// à partir d'une <see cref="WindowInfo"/> plain-data. Pure, sans dépendance UI.
/// </summary>
public static class TableRules
{
    /// <summary>Opérateurs supportés.</summary>
    public static readonly PokerClient[] Clients =
    {
        new("Winamax", new[] { "winamax" }, null),
        new("PokerStars", new[] { "pokerstars" }, null),
        new("Betclic Poker", new[] { "betclic" }, null),
        new("PMU Poker", new[] { "pmu" }, null),
        new("Unibet Poker", new[] { "unibet" }, null)
    };

    /// <summary>Taille minimum d'une fenêtre pour être considérée comme une table.</summary>
    public static readonly Size MinimumTableSize = new(280, 180);

    /// <summary>Patron commun des fenêtres à exclure (case-insensitive). Mots français et anglais des fenêtres secondaires natives.</summary>
    public const string CommonNotTablePattern =
        @"(?i)\b(lobby|accueil|caisse|cashier|r[ée]glages|settings|pr[ée]f[ée]rences|preferences|options|historique|history|hand ?replayer|statistiques|notes|chat|connexion|login|sign in|mise [àa] jour|update)\b";

    /// <summary>Le client dont le nom de processus contient un de ses mots-clés (minuscules). Null si inconnu.</summary>
    public static PokerClient ClientForProcess(string processName)
    {
        if (string.IsNullOrEmpty(processName)) return null;
        var process = processName.ToLowerInvariant();
        // Excludes this tool's own process, so its windows are never taken for a client even if
        // its name holds a keyword.
        if (process.StartsWith("pokermosaic")) return null;
        // Substring match on the lowercased name; the first client in array order wins when
        // several keywords match.
        return Clients.FirstOrDefault(c => c.ProcessKeywords.Any(process.Contains));
    }

    /// <summary>Vrai si la fenêtre est une table ouverte du client : visible, assez grande, non dialogue, et non secondaire du client.</summary>
    public static bool IsTable(WindowInfo w, PokerClient client, ISet<string> ignoredTitles = null)
    {
        // Cheap state checks run before any title work or regex matching.
        if (w.IsMinimized || w.IsDialog) return false;
        // Both dimensions must reach the minimum: a 300x150 window fails on height alone.
        if (w.Size.Width < MinimumTableSize.Width || w.Size.Height < MinimumTableSize.Height) return false;

        var title = w.Title.Trim();
        if (title.Length == 0) return false;
        if (ignoredTitles != null && ignoredTitles.Contains(title)) return false;
        // A title equal to the client name, ignoring case, is the main client window, not a table.
        if (string.Equals(title, client.Name, StringComparison.OrdinalIgnoreCase)) return false; // fenêtre principale
        if (System.Text.RegularExpressions.Regex.IsMatch(title, CommonNotTablePattern)) return false;
        // The client-specific pattern is optional and only narrows further after the shared
        // pattern.
        if (client.NotTablePattern is { } notTable && System.Text.RegularExpressions.Regex.IsMatch(title, notTable)) return false;
        return true;
    }
}
