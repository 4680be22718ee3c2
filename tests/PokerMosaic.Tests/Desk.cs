using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PokerMosaic.Tests;

/// <summary>
/// The desktop of one test, on the X server of the test command: stand-in poker clients
/// (stubs/bin) that it opens and closes, starting from no settings and no log.
/// </summary>
internal sealed class Desk : IDisposable
{
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "bin"));
    public static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PokerMosaic", "settings.json");
    private readonly Dictionary<IntPtr, Process> clients = new();

    public Desk()
    {
        foreach (var file in new[] { SettingsFile, App.Log.FilePath })
            if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>Starts a stand-in client with these windows; their handles, in the same order.</summary>
    public IntPtr[] Open(string client, string options, params (string Title, string Geometry)[] windows)
    {
        var args = options + string.Concat(windows.Select(w => $" \"{w.Title}\" {w.Geometry}"));
        var process = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, client), args) { UseShellExecute = false })!;
        var handles = windows.Select(w => (IntPtr)long.Parse(Run("xdotool", $"search --sync --onlyvisible --name \"^{w.Title}$\""))).ToArray();
        foreach (var handle in handles) clients[handle] = process;
        return handles;
    }

    /// <summary>Ends the client that shows this window, and so all its windows.</summary>
    public void Close(IntPtr window)
    {
        clients[window].Kill();
        clients[window].WaitForExit();
    }

    public void Dispose()
    {
        // The test's delayed passes run out first: X gives the ids of closed windows to the next
        // test's, which these passes would move.
        if (clients.Count > 0) Pump(1600);
        foreach (var process in clients.Values.Distinct().Where(p => !p.HasExited)) { process.Kill(); process.WaitForExit(); }
    }

    public static string Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }

    /// <summary>Runs the Windows Forms timers and messages of this thread until the condition holds or time is up.</summary>
    public static void Pump(int milliseconds, Func<bool>? until = null)
    {
        var end = DateTime.Now.AddMilliseconds(milliseconds);
        while (DateTime.Now < end && !(until?.Invoke() ?? false))
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Another X client that holds Ctrl+Alt+Shift+key, until disposed.</summary>
    public sealed class HeldKey : IDisposable
    {
        private readonly IntPtr display = XOpenDisplay(null);

        public HeldKey(char key)
        {
            XGrabKey(display, XKeysymToKeycode(display, (IntPtr)char.ToLowerInvariant(key)), 4 | 8 | 1, XDefaultRootWindow(display), false, 1, 1);
            XSync(display, false);
        }

        public void Dispose() => XCloseDisplay(display);

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string? name);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
        [DllImport("libX11.so.6")] private static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);
        [DllImport("libX11.so.6")] private static extern int XSync(IntPtr display, bool discard);
    }
}
