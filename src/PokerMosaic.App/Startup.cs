/*
 * Turns launch at sign-in on or off through a per-user Run registry value that holds the quoted
 * path of the running executable. IsEnabled is true only when that value contains the current
 * path, so an entry pointing elsewhere reads as off and Toggle overwrites it.
 */
using Microsoft.Win32;

namespace PokerMosaic.App;

/// <summary>Démarrage avec Windows via la clé Run (pas de droits spéciaux requis).</summary>
internal static class Startup
{
  private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  private const string Name = "PokerMosaic";

  public static bool IsEnabled
  {
    get
    {
      using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
      // When ProcessPath is null, the value is compared against a NUL character, which a stored
      // path normally lacks.
      return key?.GetValue(Name) is string value && value.Contains(Environment.ProcessPath ?? "\0");
    }
  }

  public static void Toggle()
  {
    using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)!;
    if (IsEnabled)
    {
      key.DeleteValue(Name, throwOnMissingValue: false);
    }
    else
    {
      key.SetValue(Name, $"\"{Environment.ProcessPath}\"");
    }
  }
}
