/*
 * Appends a batch of lines to a log file under local application data and stamps only the first
 * line with the time, so each batch reads as one entry. A file over 1,000,000 bytes is deleted
 * first and starts over, and any exception is swallowed.
 */
namespace PokerMosaic.App;

/// <summary>Trace du rangement dans %LocalAppData%\PokerMosaic\PokerMosaic.log.</summary>
internal static class Log
{
  public static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PokerMosaic", "PokerMosaic.log");

  public static void Write(IReadOnlyList<string> lines)
  {
    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
      if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1_000_000)
      {
        File.Delete(FilePath);
      }

      var stamped = lines.Select((l, i) => i == 0 ? $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {l}" : l);
      File.AppendAllLines(FilePath, stamped);
    }
    catch
    {
      // Le journal ne doit jamais empêcher le rangement.
    }
  }
}
