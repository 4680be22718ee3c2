namespace PokerMosaic.App;

internal static class Program
{
  [STAThread]
  private static void Main()
  {
    using Mutex mutex = new(true, @"PokerMosaic.SingleInstance", out bool ours);
    // A second launch finds the named mutex already owned and exits at once, leaving the running
    // tray instance alone.
    if (!ours)
    {
      return;
    }

    // Per-monitor DPI is declared in App.config (DpiAwareness), so screen work areas and window
    // frames are in physical pixels.
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new TrayApp());
  }
}
