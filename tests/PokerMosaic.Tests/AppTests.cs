/*
 * Drives Tiler and WindowService end to end against client processes opened through Desk,
 * comparing each window's VisibleFrame with the cells of Tiler.Grid. Each test class owns a Desk,
 * which clears the settings file and the log at start and ends its clients on dispose. xdotool
 * moves windows behind the tiler's back, and Desk.Pump runs this thread's timers so the tiler's
 * delayed second placement pass can run inside a test. The second class covers settings
 * persistence, the startup registry value and global hotkeys.
 */
using Microsoft.Win32;
using PokerMosaic.App;
using PokerMosaic.Core;
using Xunit;

namespace PokerMosaic.Tests;

/// <summary>The tray program's jobs, through Tiler and WindowService, on stand-in client windows.</summary>
public class TilerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own Desk and a clean
    /// settings and log state.
    /// </summary>
    private readonly Desk desk = new();

    public void Dispose() => desk.Dispose();

    private static Rect Frame(IntPtr window) => WindowService.VisibleFrame(window);

    /// <summary>
    /// The null-forgiving operator assumes an arrange or tick has already built a grid.
    /// </summary>
    private static Rect Cell(Tiler tiler, int slot) => tiler.Grid!.FrameOfSlot(slot);

    [Fact]
    public void ArrangeAll_puts_the_tables_in_the_cells_in_reading_order_and_leaves_the_lobby()
    {
        // Reading order decides the slots: A (top 60) and B (top 50) share the first row and go
        // left to right, C starts a second row, so slots 0, 1, 2 hold w[2], w[1], w[3]; the lobby
        // window titled like the client stays untouched.
        var w = desk.Open("winamax", "", ("Winamax", "900x600+0+0"), ("Arrange B", "640x460+700+50"),
                          ("Arrange A", "640x460+50+60"), ("Arrange C", "640x460+300+400"));
        var tiler = new Tiler();
        tiler.ArrangeAll();

        Assert.Equal(3, tiler.Tables.Count);
        Assert.Equal("Winamax", Assert.Single(tiler.Others).Info.Title);
        Assert.Equal(new[] { Cell(tiler, 0), Cell(tiler, 1), Cell(tiler, 2) }, new[] { w[2], w[1], w[3] }.Select(Frame));
        Assert.Equal(new Rect(0, 0, 900, 600), Frame(w[0]));
    }

    [Fact]
    public void Tick_places_a_new_table_in_a_free_cell_alone_and_frees_the_cell_of_a_closed_one()
    {
        var tiler = new Tiler();
        // Four slots, so both tables fit without growth.
        tiler.Settings.TableCount = 4;
        var a = desk.Open("winamax", "", ("Tick A", "640x460+50+50"))[0];
        var b = desk.Open("winamax", "", ("Tick B", "640x460+700+50"))[0];
        tiler.Tick();
        Assert.Equal(new[] { Cell(tiler, 0), Cell(tiler, 1) }, new[] { a, b }.Select(Frame));
        Desk.Pump(1600);                                      // their second pass, 1.5 s later

        desk.Close(a);
        tiler.Tick();
        // Closing A frees slot 0 only; B keeps slot 1 rather than moving down.
        Assert.Equal(new TableKey?[] { null, new(b), null, null }, tiler.Book.Slots);

        // B is moved by hand; the final assertion shows later ticks leave already placed tables
        // where the user put them.
        Desk.Run("xdotool", $"windowmove {b} 10 10");
        var c = desk.Open("winamax", "", ("Tick C", "640x460+300+500"))[0];
        tiler.Tick();
        Assert.Equal(Cell(tiler, 0), Frame(c));
        // The client moves its new table; the second pass puts it back, and only it.
        Desk.Run("xdotool", $"windowmove {c} 900 400");
        // Waits up to 2 s for the delayed pass to bring C back to cell 0.
        Desk.Pump(2000, () => Frame(c) == Cell(tiler, 0));
        Assert.Equal(Cell(tiler, 0), Frame(c));
        Assert.Equal(new Rect(10, 10, Cell(tiler, 1).Width, Cell(tiler, 1).Height), Frame(b));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Tick_past_a_full_grid_grows_it_or_leaves_the_table_out(bool grow)
    {
        var tiler = new Tiler();
        tiler.Settings.TableCount = 1;
        // A one-slot grid is full after the first table, so the second table tests the Grow
        // setting.
        tiler.Settings.Grow = grow;
        desk.Open("winamax", "", ("Full A", "640x460+50+50"));
        tiler.Tick();
        var b = desk.Open("winamax", "", ("Full B", "640x460+700+300"))[0];
        tiler.Tick();

        Assert.Equal(grow ? 2 : 1, tiler.Book.Capacity);
        // Without growth the extra table keeps the geometry it was opened with.
        Assert.Equal(grow ? Cell(tiler, 1) : new Rect(700, 300, 640, 460), Frame(b));
    }

    [Fact]
    public void Relayout_applies_the_table_count_gap_anchor_and_screen()
    {
        var w = desk.Open("winamax", "", ("Size A", "640x460+50+50"), ("Size B", "640x460+700+50"));
        var tiler = new Tiler();
        tiler.ArrangeAll();
        var screen = System.Windows.Forms.Screen.AllScreens.Last();
        tiler.Settings.TableCount = 6;
        tiler.Settings.Gap = 8;
        tiler.Settings.Anchor = GridAnchor.Center;
        tiler.Settings.Screen = screen.DeviceName;
        // Relayout applies the changed count, gap, anchor and screen to the tables already placed.
        tiler.Relayout();

        // The tables' own proportions, 640×460, stay the cells' ratio: 1.39.
        var expected = GridLayout.Best(6, Tiler.Area(screen), 1.39, 8, GridAnchor.Center)!;
        // Grid is compared as a value, so every field of the computed grid must match.
        Assert.Equal(expected, tiler.Grid);
        Assert.Equal(new[] { expected.FrameOfSlot(0), expected.FrameOfSlot(1) }, w.Select(Frame));
    }

    [Fact]
    public void Verify_learns_the_ratio_a_client_imposes_saves_it_and_places_again()
    {
        // The option makes this client refuse the requested shape and keep its own proportions.
        var table = desk.Open("pokerstars", "--ratio 1.45", ("Ratio Ohio", "640x460+300+200"))[0];
        var tiler = new Tiler();
        tiler.ArrangeAll();
        // Waits until the log shows the second attempt, after the ratio has been learned.
        Desk.Pump(3000, () => File.Exists(Log.FilePath) && File.ReadAllText(Log.FilePath).Contains("essai 2"));

        // 640 / 441 ≈ 1.4512, learned as 1.451, the same rounding Fitting.ImposedRatio shows in
        // the core tests.
        Assert.Equal(1.451, tiler.Settings.ImposedRatios["PokerStars"]);
        // Settings.Load reads the file back, so the learned ratio has been saved, not only kept in
        // memory.
        Assert.Equal(1.451, Settings.Load().ImposedRatios["PokerStars"]);
        // The second attempt asks for the cell shrunk to the learned ratio.
        Assert.Equal(Fitting.Request(Cell(tiler, 0), 1.451), Frame(table));
        var log = File.ReadAllText(Log.FilePath);
        Assert.Contains("PokerStars impose ses proportions : 1.451", log);
        Assert.Contains("essai 2", log);
    }

    [Theory]
    [InlineData("1.6", 1.6)]
    [InlineData(RatioMode.Stretch, null)]
    public void A_fixed_ratio_or_stretch_gives_the_cells_their_shape(string mode, double? ratio)
    {
        var table = desk.Open("winamax", "", ("Shape A", "640x460+50+50"))[0];
        var tiler = new Tiler();
        tiler.Settings.Ratio = mode;
        tiler.ArrangeAll();

        // "1.6" gives cells of ratio 1.6, Stretch gives none so the cell fills the area; the gap 2
        // is the default the test expects.
        Assert.Equal(GridLayout.Best(1, Tiler.Area(tiler.Screen), ratio, 2)!.FrameOfSlot(0), Frame(table));
    }

    [Fact]
    public void Ignored_tables_leave_the_mosaic_until_forgotten()
    {
        var w = desk.Open("winamax", "", ("Ignore A", "640x460+50+50"), ("Ignore B", "640x460+700+50"));
        var tiler = new Tiler();
        tiler.ArrangeAll();
        // One table is ignored by handle for the session, the other by title for good, which is
        // saved in the settings.
        tiler.IgnoreForSession(new TableKey(w[0]));
        tiler.IgnoreTitleForever("Ignore B");
        Assert.Empty(tiler.Tables);
        // SlotNumber is null for a table outside the mosaic.
        Assert.Null(tiler.SlotNumber(new TableKey(w[0])));
        Assert.Contains("Ignore B", Settings.Load().IgnoredTitles);

        tiler.ForgetIgnored();
        // Slot numbers are 1-based: forgetting the ignored tables brings both back in slots 1 and
        // 2.
        Assert.Equal(new int?[] { 1, 2 }, w.Select(h => tiler.SlotNumber(new TableKey(h))).OrderBy(n => n));
        // Forgetting also clears the titles saved in the settings file.
        Assert.Empty(Settings.Load().IgnoredTitles);
    }

    [Fact]
    public void Diagnostic_names_the_grid_the_tables_with_their_cell_and_the_other_windows()
    {
        desk.Open("winamax", "", ("Winamax", "900x600+0+0"), ("Diag A", "640x460+50+50"));
        var tiler = new Tiler();
        tiler.ArrangeAll();
        var text = tiler.Diagnostic();

        Assert.Contains($"Mosaïque : 1×1, cases {tiler.Grid!.Cell}", text);
        // A table line shows its 1-based cell, client, quoted title and frame.
        Assert.Contains($"[case 1] Winamax — « Diag A » {Cell(tiler, 0)}", text);
        // Other windows are listed with their size instead of a cell.
        Assert.Contains("Winamax — « Winamax » 900×600", text);
    }
}

public class SettingsStartupHotKeysTests : IDisposable
{
    private readonly Desk desk = new();

    public void Dispose() => desk.Dispose();

    [Fact]
    public void Settings_are_saved_and_loaded_back_and_an_unreadable_file_gives_the_defaults()
    {
        // Fixed(1.45) is stored as the string "1.45", as the round-trip assertion below shows.
        var settings = new Settings { TableCount = 6, Ratio = RatioMode.Fixed(1.45), Anchor = GridAnchor.Center };
        settings.ImposedRatios["PokerStars"] = 1.451;
        settings.IgnoredTitles.Add("Salon privé");
        settings.Save();
        var back = Settings.Load();
        Assert.Equal((6, "1.45", GridAnchor.Center, 1.451), (back.TableCount, back.Ratio, back.Anchor, back.ImposedRatios["PokerStars"]));
        Assert.Contains("Salon privé", back.IgnoredTitles);

        // A file that is not valid JSON makes Load return the defaults: no table count, automatic
        // ratio, automatic placement on.
        File.WriteAllText(Desk.SettingsFile, "{ pas du json");
        var defaults = Settings.Load();
        Assert.Equal((0, RatioMode.Auto, true), (defaults.TableCount, defaults.Ratio, defaults.AutoPlace));
    }

    [Fact]
    public void Startup_toggle_writes_then_removes_the_run_value()
    {
        // The per-user Run key, whose PokerMosaic value Toggle writes and removes.
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        Startup.Toggle();
        Assert.True(Startup.IsEnabled);
        using (var key = Registry.CurrentUser.OpenSubKey(run))
            Assert.NotNull(key?.GetValue("PokerMosaic"));

        Startup.Toggle();
        Assert.False(Startup.IsEnabled);
        using (var key = Registry.CurrentUser.OpenSubKey(run))
            Assert.Null(key?.GetValue("PokerMosaic"));
    }

    [Fact]
    public void A_pressed_hotkey_runs_its_action_and_one_held_elsewhere_is_reported()
    {
        // Another X client holds Ctrl+Alt+Shift+T, so registering T here must fail.
        using var held = new Desk.HeldKey('T');
        using var hotKeys = new HotKeys();
        var ran = false;
        hotKeys.Register(System.Windows.Forms.Keys.R, "R", () => ran = true);
        hotKeys.Register(System.Windows.Forms.Keys.T, "T", () => { });
        // The key is sent through the X server, as a real press would be.
        Desk.Run("xdotool", "key ctrl+alt+shift+r");
        Desk.Pump(3000, () => ran);

        Assert.True(ran);
        // Failed names the held key as the user sees it, with the French "Maj" for Shift.
        Assert.Equal(new[] { "Ctrl+Alt+Maj+T" }, hotKeys.Failed);
    }
}
