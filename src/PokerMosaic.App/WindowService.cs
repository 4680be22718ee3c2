/*
 * Lists the top-level windows through Win32, keeps the visible ones whose owning process maps to a
 * known poker client, and splits them into tables and other windows with TableRules. It also reads
 * and sets window frames as the visible frame reported by DWM rather than the full window
 * rectangle. SetFrame measures each side's invisible border from the gap between GetWindowRect and
 * VisibleFrame, so callers only ever deal in visible frames. The class keeps no state between
 * calls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using PokerMosaic.Core;

namespace PokerMosaic.App;

/// <summary>Les fenêtres de Windows (Win32) : inventaire des clients, lecture et pose des cadres.</summary>
internal static class WindowService
{
  /// <summary>
  /// Attribute id passed to DwmGetWindowAttribute in VisibleFrame to get the frame without the
  /// invisible border.
  /// </summary>
  private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
  /// <summary>
  /// ShowWindow command that brings a minimized or maximized window back to its normal size.
  /// </summary>
  private const int SW_RESTORE = 9;
  /// <summary>
  /// Both flags keep a placement from reordering windows or taking focus away from the window the
  /// user is in.
  /// </summary>
  private const uint SWP_NOZORDER = 0x0004;
  private const uint SWP_NOACTIVATE = 0x0010;

  /// <summary>Fenêtres visibles des clients reconnus : les tables, puis les autres.</summary>
  public static (List<TableWindow>, List<OtherWindow>) Scan(ISet<string> ignoredTitles)
  {
    var tables = new List<TableWindow>();
    var others = new List<OtherWindow>();
    // EnumWindows calls the callback synchronously for each top-level window, so both lists are
    // complete when it returns.
    EnumWindows((hwnd, _) =>
    {
      // Visibility is checked first so hidden windows cost no process lookup; a null client drops
      // windows of unknown processes.
      if (IsWindowVisible(hwnd) && ClientOf(hwnd) is { } client)
      {
        var frame = VisibleFrame(hwnd);
        // "#32770" is the Win32 class name of dialog boxes, which IsTable uses to turn them away.
        var info = new WindowInfo(Title(hwnd), ClassName(hwnd) == "#32770", IsIconic(hwnd), new PokerMosaic.Core.Size(frame.Width, frame.Height));
        if (TableRules.IsTable(info, client, ignoredTitles))
        {
          // Only the table title is trimmed; the WindowInfo passed to IsTable keeps the raw title.
          tables.Add(new TableWindow(new TableKey(hwnd), client, info.Title.Trim(), frame));
        }
        else
        {
          others.Add(new OtherWindow(client, info));
        }
      }
      // Returning true asks EnumWindows to go on; false would stop the scan at this window.
      return true;
    }, IntPtr.Zero);
    return (tables, others);
  }

  private static PokerClient? ClientOf(IntPtr hwnd)
  {
    // The returned thread id is not needed, only the process id.
    GetWindowThreadProcessId(hwnd, out uint pid);
    try
    {
      using var process = Process.GetProcessById((int)pid);
      return TableRules.ClientForProcess(process.ProcessName);
    }
    catch (Exception e) when (e is ArgumentException or InvalidOperationException)
    {
      // Le processus s'est terminé entre-temps : sa fenêtre est ignorée.
      return null;
    }
  }

  private static string Title(IntPtr hwnd)
  {
    // One extra character leaves room for the terminating null, which maxCount includes; without
    // it the last character of the title would be cut.
    var text = new StringBuilder(GetWindowTextLength(hwnd) + 1);
    GetWindowText(hwnd, text, text.Capacity);
    return text.ToString();
  }

  private static string ClassName(IntPtr hwnd)
  {
    // Class names longer than 255 characters come back truncated.
    var name = new StringBuilder(256);
    GetClassName(hwnd, name, name.Capacity);
    return name.ToString();
  }

  /// <summary>Le cadre que l'utilisateur voit, sans la bordure invisible de Windows 10/11.</summary>
  public static Rect VisibleFrame(IntPtr hwnd)
  {
    // A nonzero HRESULT means DWM gave no answer; the plain window rectangle, border included, is
    // used instead.
    if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) != 0)
    {
      GetWindowRect(hwnd, out r);
    }
    return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
  }

  /// <summary>Pose le cadre visible de la fenêtre sur <paramref name="frame"/> ; faux si Windows refuse (client administrateur).</summary>
  public static bool SetFrame(IntPtr hwnd, Rect frame)
  {
    // Restoring first matters: the borders measured below and the new position belong to the
    // normal state, not to the minimized or maximized one.
    if (IsIconic(hwnd) || IsZoomed(hwnd))
    {
      ShowWindow(hwnd, SW_RESTORE);
    }
    // The invisible border is what GetWindowRect holds beyond the visible frame, on each side.
    GetWindowRect(hwnd, out RECT outer);
    var visible = VisibleFrame(hwnd);
    // Example: outer.Left 93 and visible.X 100 give a left border of 7, so placing the visible
    // frame at X 0 puts the window at X -7 and widens it by left + right.
    double left = visible.X - outer.Left, top = visible.Y - outer.Top;
    double right = outer.Right - visible.MaxX, bottom = outer.Bottom - visible.MaxY;
    // Fractional frame values are truncated by the int casts.
    return SetWindowPos(hwnd, IntPtr.Zero, (int)(frame.X - left), (int)(frame.Y - top), (int)(frame.Width + left + right), (int)(frame.Height + top + bottom),
                        SWP_NOZORDER | SWP_NOACTIVATE);
  }

  public static bool Exists(IntPtr hwnd) => IsWindow(hwnd);

  public static void Raise(IntPtr hwnd)
  {
    // A minimized window is restored first so the foreground window is actually shown.
    if (IsIconic(hwnd))
    {
      ShowWindow(hwnd, SW_RESTORE);
    }
    SetForegroundWindow(hwnd);
  }

  /// <summary>
  /// Sequential layout keeps the field order of the Win32 RECT that the native calls fill.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct RECT
  {
    public int Left, Top, Right, Bottom;
  }

  private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

  [DllImport("user32.dll")]
  private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

  [DllImport("user32.dll")]
  private static extern bool IsWindowVisible(IntPtr hwnd);

  [DllImport("user32.dll")]
  private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

  [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
  private static extern int GetWindowTextLength(IntPtr hwnd);

  [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
  private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

  [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
  private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int maxCount);

  [DllImport("user32.dll")]
  private static extern bool IsIconic(IntPtr hwnd);

  [DllImport("user32.dll")]
  private static extern bool IsZoomed(IntPtr hwnd);

  [DllImport("user32.dll")]
  private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

  [DllImport("user32.dll")]
  private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

  [DllImport("user32.dll")]
  private static extern bool IsWindow(IntPtr hwnd);

  [DllImport("user32.dll")]
  private static extern bool ShowWindow(IntPtr hwnd, int command);

  [DllImport("user32.dll")]
  private static extern bool SetForegroundWindow(IntPtr hwnd);

  /// <summary>
  /// Returns an HRESULT, 0 on success, which VisibleFrame tests.
  /// </summary>
  [DllImport("dwmapi.dll")]
  private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);
}
