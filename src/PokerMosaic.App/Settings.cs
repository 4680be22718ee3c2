using System.Text.Json;
using PokerMosaic.Core;

namespace PokerMosaic.App;

/// <summary>Valeurs numériques d'un réglage « Réf. » : le rapport largeur/hauteur d'une table réelle.</summary>
public static class RatioMode
{
  public const string Auto = "auto";
  public const string Stretch = "stretch";

  /// <summary>
  /// Invariant culture and at most three decimals, so 1.45 is stored as "1.45" whatever the user's
  /// locale.
  /// </summary>
  public static string Fixed(double r) => r.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>
  /// Anything that is not a positive number, including "auto" and "stretch", yields null.
  /// </summary>
  public static double? AsFixed(string mode) =>
    double.TryParse(mode, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r) && r > 0 ? r : null;
}

/// <summary>Préférences utilisateur mémorisées en JSON dans %AppData%\PokerMosaic.</summary>
public sealed class Settings
{
  private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PokerMosaic");
  private static readonly string FilePath = Path.Combine(Dir, "settings.json");
  private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

  /// <summary>
  /// Zero means no fixed count: Tiler.Capacity then picks the smallest preset that holds the open
  /// tables.
  /// </summary>
  public int TableCount { get; set; }
  public bool AutoPlace { get; set; } = true;
  public bool Grow { get; set; } = true;
  public double Gap { get; set; } = 2;
  /// <summary>« auto », « stretch » ou un rapport largeur/hauteur en nombre.</summary>
  public string Ratio { get; set; } = RatioMode.Auto;
  public GridAnchor Anchor { get; set; }
  /// <summary>Nom de périphérique de l'écran choisi ; vide = écran principal.</summary>
  public string Screen { get; set; } = "";
  /// <summary>Proportions imposées par le client, apprises et mémorisées.</summary>
  public Dictionary<string, double> ImposedRatios { get; set; } = new();
  /// <summary>Titres de fenêtres qu'il faut laisser où elles sont.</summary>
  public HashSet<string> IgnoredTitles { get; set; } = new();

  public static Settings Load()
  {
    try
    {
      // A missing, unreadable or malformed file falls back to defaults instead of stopping
      // startup.
      return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
    }
    catch
    {
      return new();
    }
  }

  public void Save()
  {
    try
    {
      Directory.CreateDirectory(Dir);
      File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
    catch
    {
      // Les préférences sont confort, pas correctness : une erreur ne doit jamais gêner le rangement.
    }
  }
}
