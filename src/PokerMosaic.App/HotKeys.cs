/*
 * Registers system-wide keyboard shortcuts on a captionless native window and runs the matching
 * action when Windows sends that window a WM_HOTKEY message. Each Register call takes a fresh id.
 * Ids that register are mapped to their actions, and failures are kept in Failed under their
 * display label. WndProc looks up the id carried in WParam, and Dispose unregisters every mapped
 * id before letting go of the handle.
 */
using System.Windows.Forms;

namespace PokerMosaic.App;

/// <summary>Raccourcis clavier globaux.</summary>
internal sealed class HotKeys : NativeWindow, IDisposable
{
  private const int WM_HOTKEY = 0x0312;
  private const uint MOD_ALT = 0x0001;
  private const uint MOD_CONTROL = 0x0002;
  private const uint MOD_SHIFT = 0x0004;
  /// <summary>
  /// With this flag, holding the keys down fires the shortcut once rather than repeatedly.
  /// </summary>
  private const uint MOD_NOREPEAT = 0x4000;

  /// <summary>Ctrl+Alt+Maj+touche, sans répétition.</summary>
  public const uint Modifiers = MOD_CONTROL | MOD_ALT | MOD_SHIFT | MOD_NOREPEAT;

  /// <summary>
  /// Display prefix matching Modifiers, used to name shortcuts that failed to register.
  /// </summary>
  public const string Label = "Ctrl+Alt+Maj+";

  private readonly Dictionary<int, Action> handlers = new();
  private int nextId = 1;
  public List<string> Failed { get; } = new();

  /// <summary>
  /// The handle must exist before any Register call, because RegisterHotKey binds each shortcut to
  /// it.
  /// </summary>
  public HotKeys() => CreateHandle(new CreateParams { Caption = "" });

  public void Register(Keys key, string label, Action action)
  {
    // The id is used up even when registration fails, so ids are never reused.
    int id = nextId++;
    if (RegisterHotKey(Handle, id, Modifiers, (uint)key))
    {
      handlers[id] = action;
    }
    else
    {
      Failed.Add(Label + label);
    }
  }

  protected override void WndProc(ref Message m)
  {
    // WParam holds the id given at registration; ids that are not in the map are ignored.
    if (m.Msg == WM_HOTKEY && handlers.TryGetValue((int)m.WParam, out Action? action))
    {
      action();
    }

    base.WndProc(ref m);
  }

  public void Dispose()
  {
    // Only successfully registered ids are in the map, so only those are unregistered.
    foreach (int id in handlers.Keys)
    {
      UnregisterHotKey(Handle, id);
    }

    // Released, not destroyed: under Mono, DestroyHandle throws for a NativeWindow that is no
    // control; Quit ends the program right after, and the window with it.
    ReleaseHandle();
  }

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
