/*
 * Runs the tray-icon application that drives a Tiler. Tray double-clicks, global hotkeys, a
 * one-second timer and display-change events all lead to tiler calls such as ArrangeAll, Tick and
 * Relayout. Settings edits go through Choose, ToggleAutoPlace or Change, which each mutate
 * tiler.Settings, save them, then re-arrange or relayout. The context menu is rebuilt from scratch
 * on each opening, after a fresh tiler.Scan, so its checkmarks and table list match the current
 * state. Quit undoes the constructor's registrations before ending the message loop.
 */
using System.Drawing;
using PokerMosaic.Core;

namespace PokerMosaic.App;

/// <summary>
/// As an ApplicationContext it keeps the message loop alive until ExitThread is called in Quit.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon icon;
    private readonly Tiler tiler = new();
    private readonly HotKeys hotKeys = new();
    private readonly ContextMenuStrip menu = new();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so tiler and icon are only touched from
    /// the same thread as the menu and hotkey handlers.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };

    public TrayApp()
    {
        using var stream = typeof(TrayApp).Assembly.GetManifestResourceStream("PokerMosaic.ico");
        icon = new NotifyIcon
        {
            Icon = new Icon(stream!, SystemInformation.SmallIconSize),
            Text = "Poker Mosaic",
            ContextMenuStrip = menu,
            Visible = true,
        };
        icon.DoubleClick += (_, _) => ArrangeNow();

        // The placeholder gives the strip an item before its first opening; BuildMenu replaces it
        // each time.
        menu.Items.Add("Poker Mosaic"); // remplacé à l'ouverture du menu
        // Cancel is reset to false after the rebuild so the menu opens showing the new items.
        menu.Opening += (_, e) => { BuildMenu(); e.Cancel = false; };

        // Raccourcis globaux : ils permettent de mosaïquer sans toucher la souris.
        hotKeys.Register(Keys.R, "R", ArrangeNow);
        // Each registration is listed by its label in hotKeys.Failed if it cannot be taken, which
        // BuildMenu reports.
        hotKeys.Register(Keys.P, "P", ToggleAutoPlace);
        for (int n = 0; n <= 9; n++)
        {
            // Digit keys 1 to 9 pick that many tables and 0 picks 10, so n = 0 gives Choose(10)
            // and n = 3 gives Choose(3); the per-iteration local gives each lambda its own value
            // instead of the shared loop variable.
            int count = n == 0 ? 10 : n;
            // Keys.D0 to Keys.D9 have the same numeric values as the characters '0' to '9', so the
            // cast picks the digit key.
            hotKeys.Register((Keys)('0' + n), n.ToString(), () => Choose(count));
        }

        // SystemEvents is static and would keep this instance referenced, hence the matching
        // unsubscribe in Quit.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplayChanged;

        timer.Tick += (_, _) => Tick();
        timer.Start();
    }

    private void OnDisplayChanged(object? sender, EventArgs e) => tiler.Relayout();

    // ----- appelé toutes les secondes -----

    private void Tick()
    {
        // The timer keeps running while auto-placement is off; ticks then do nothing, and the icon
        // text is not refreshed.
        if (!tiler.Settings.AutoPlace) return;
        tiler.Tick();
        UpdateIcon();
    }

    private void UpdateIcon()
    {
        int count = tiler.Tables.Count;
        // For example, 1 table gives "Poker Mosaic — 1 table" and 3 give "Poker Mosaic — 3
        // tables".
        icon.Text = count == 0 ? "Poker Mosaic" : $"Poker Mosaic — {count} table{(count > 1 ? "s" : "")}";
    }

    private void ArrangeNow()
    {
        tiler.ArrangeAll();
        UpdateIcon();
    }

    private void ToggleAutoPlace()
    {
        tiler.Settings.AutoPlace = !tiler.Settings.AutoPlace;
        tiler.Settings.Save();
        // Turning auto-placement on arranges at once; turning it off leaves the windows where they
        // are.
        if (tiler.Settings.AutoPlace) ArrangeNow();
    }

    /// <summary>
    /// A count of 0 is the "Auto" choice, one cell per table; unlike Change, this calls ArrangeAll
    /// rather than Relayout.
    /// </summary>
    private void Choose(int count)
    {
        tiler.Settings.TableCount = count;
        tiler.Settings.Save();
        ArrangeNow();
    }

    /// <summary>
    /// Shared path for menu edits: mutate, persist, then relayout with the new settings.
    /// </summary>
    private void Change(Action<Settings> edit)
    {
        edit(tiler.Settings);
        tiler.Settings.Save();
        tiler.Relayout();
    }

    // ----- le menu, reconstruit à chaque ouverture pour refléter l'état courant -----

    private void BuildMenu()
    {
        menu.Items.Clear();
        var settings = tiler.Settings;
        // Rescanning before reading Tables keeps the summary, icon text and detected-table list in
        // step.
        tiler.Scan();
        UpdateIcon();

        // État.
        int count = tiler.Tables.Count;
        string summary = count == 0 ? "Aucune table ouverte" : $"{count} table{(count > 1 ? "s" : "")} détectée{(count > 1 ? "s" : "")}";
        if (tiler.Grid is { } grid) summary += $" · {grid.Cols}×{grid.Rows}, {grid.Cell}";
        menu.Items.Add(Disabled(summary));
        if (tiler.Warning is { } warning) menu.Items.Add(Disabled("⚠ " + warning));
        if (hotKeys.Failed.Count > 0)
            menu.Items.Add(Disabled("⚠ Raccourcis déjà pris par un autre programme : " + string.Join(", ", hotKeys.Failed)));
        menu.Items.Add(new ToolStripSeparator());

        // Actions.
        menu.Items.Add(Item("Ranger les tables maintenant", ArrangeNow, shortcut: "Ctrl+Alt+Maj+R", bold: true));
        menu.Items.Add(Item("Placer automatiquement les nouvelles tables", ToggleAutoPlace, on: settings.AutoPlace, shortcut: "Ctrl+Alt+Maj+P"));
        menu.Items.Add(Item("Agrandir la mosaïque quand elle est pleine", () => Change(s => s.Grow = !s.Grow), on: settings.Grow));
        menu.Items.Add(new ToolStripSeparator());

        // Organisation.
        var organization = Submenu("Mosaïque");
        organization.DropDownItems.Add(Item("Auto : autant de cases que de tables", () => Choose(0), on: settings.TableCount == 0));
        organization.DropDownItems.Add(new ToolStripSeparator());
        // Preset labels are computed on the target screen's area with TypicalRatio and the Top
        // anchor, not with the user's Ratio and Anchor settings.
        var area = Tiler.Area(tiler.Screen);
        foreach (int n in GridLayout.Presets)
        {
            string name = $"{n} table{(n > 1 ? "s" : "")}";
            if (GridLayout.Best(n, area, GridLayout.TypicalRatio, settings.Gap, GridAnchor.Top) is { } g)
                name += $"  —  {g.Cols}×{g.Rows}";
            // n % 10 shows 10 as "0", matching the hotkey loop; presets above 10 have no shortcut.
            organization.DropDownItems.Add(Item(name, () => Choose(n), on: settings.TableCount == n, shortcut: n <= 10 ? $"Ctrl+Alt+Maj+{n % 10}" : null));
        }
        menu.Items.Add(organization);

        // Écran cible.
        var screens = Submenu("Écran");
        // Screens are numbered from 1 in AllScreens order; the device name, not the number, is
        // stored and used for the checkmark.
        int index = 1;
        foreach (var current in Screen.AllScreens)
        {
            string name = $"Écran {index++} ({current.Bounds.Width}×{current.Bounds.Height})" + (current.Primary ? ", principal" : "");
            string device = current.DeviceName;
            screens.DropDownItems.Add(Item(name, () => Change(s => s.Screen = device), on: tiler.Screen.DeviceName == device));
        }
        menu.Items.Add(screens);

        // Espacement.
        var gaps = Submenu("Écart entre les tables");
        foreach (int gap in new[] { 0, 2, 4, 8, 12 })
            gaps.DropDownItems.Add(Item(gap == 0 ? "Aucun (bord à bord)" : $"{gap} pixels", () => Change(s => s.Gap = gap), on: (int)settings.Gap == gap));
        menu.Items.Add(gaps);

        // Proportion.
        var ratios = Submenu("Proportions des tables");
        foreach (var (name, mode) in new[]
        {
            ("Auto : garder celles des tables", RatioMode.Auto),
            ("4:3 (1,33)", RatioMode.Fixed(4.0 / 3.0)),
            ("1,45 (format courant des tables)", RatioMode.Fixed(GridLayout.TypicalRatio)),
            ("16:10 (1,6)", RatioMode.Fixed(1.6)),
            ("Remplir les cases (peut déformer)", RatioMode.Stretch),
        })
        {
            ratios.DropDownItems.Add(Item(name, () => Change(s => s.Ratio = mode), on: settings.Ratio == mode));
        }
        if (settings.ImposedRatios.Count > 0)
        {
            ratios.DropDownItems.Add(new ToolStripSeparator());
            // Imposed ratios are listed sorted by key, each with two decimals.
            ratios.DropDownItems.Add(Disabled("Imposées par les clients : " + string.Join(", ", settings.ImposedRatios.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} {kv.Value:0.00}"))));
            ratios.DropDownItems.Add(Item("Oublier ces proportions", () => Change(s => s.ImposedRatios.Clear())));
        }
        menu.Items.Add(ratios);

        // Ancrage.
        var anchors = Submenu("Position de la mosaïque");
        foreach (var (name, anchor) in new[] { ("En haut, centrée", GridAnchor.Top), ("En haut à gauche", GridAnchor.TopLeft), ("Au centre de l'écran", GridAnchor.Center) })
            anchors.DropDownItems.Add(Item(name, () => Change(s => s.Anchor = anchor), on: settings.Anchor == anchor));
        menu.Items.Add(anchors);
        menu.Items.Add(new ToolStripSeparator());

        // Tables détectées.
        var detected = Submenu("Tables détectées");
        if (tiler.Tables.Count == 0) detected.DropDownItems.Add(Disabled("Aucune table"));
        // Tables without a slot get 99, so they sort after numbered cells; slots 2, none, 1 list
        // as 1, 2, then the unplaced one.
        foreach (var table in tiler.Tables.OrderBy(t => tiler.SlotNumber(t.Key) ?? 99))
        {
            string where = tiler.SlotNumber(table.Key) is { } n ? $"Case {n}" : "Hors mosaïque";
            var entry = Submenu($"{where} · {table.Client.Name} · {Short(table.Title, 40)}");
            entry.DropDownItems.Add(Item("Afficher", () => WindowService.Raise(table.Key.Hwnd)));
            entry.DropDownItems.Add(Item("Ce n'est pas une table (pour cette session)", () => tiler.IgnoreForSession(table.Key)));
            entry.DropDownItems.Add(Item($"Ne plus jamais ranger « {Short(table.Title, 30)} »", () => tiler.IgnoreTitleForever(table.Title)));
            detected.DropDownItems.Add(entry);
        }
        if (settings.IgnoredTitles.Count > 0)
        {
            detected.DropDownItems.Add(new ToolStripSeparator());
            detected.DropDownItems.Add(Item($"Réafficher les fenêtres ignorées ({settings.IgnoredTitles.Count})", tiler.ForgetIgnored));
        }
        menu.Items.Add(detected);

        menu.Items.Add(Item("Copier le diagnostic", () => System.Windows.Forms.Clipboard.SetText(tiler.Diagnostic())));
        menu.Items.Add(Item("Ouvrir le journal des rangements", OpenLog));
        menu.Items.Add(Item("Lancer au démarrage de Windows", Startup.Toggle, on: Startup.IsEnabled));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item("Quitter Poker Mosaic", Quit));
    }

    private static void OpenLog()
    {
        if (File.Exists(Log.FilePath))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Log.FilePath) { UseShellExecute = true });
        else
            System.Windows.Forms.MessageBox.Show("Aucun rangement n'a encore été fait.", "Poker Mosaic");
    }

    private void Quit()
    {
        // Stopping the timer first prevents a Tick from reaching the tiler during shutdown.
        timer.Stop();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        hotKeys.Dispose();
        // Hiding the icon before disposing it removes it from the tray at once.
        icon.Visible = false;
        icon.Dispose();
        ExitThread();
    }

    // ----- construction des entrées -----

    private static ToolStripMenuItem Item(string text, Action action, bool on = false, string? shortcut = null, bool bold = false)
    {
        // ShortcutKeyDisplayString only shows text; the keys themselves are handled by the global
        // hotkeys.
        var item = new ToolStripMenuItem(text) { Checked = on, ShortcutKeyDisplayString = shortcut };
        if (bold) item.Font = new Font(item.Font, FontStyle.Bold);
        item.Click += (_, _) => action();
        return item;
    }

    private static ToolStripMenuItem Submenu(string text) => new(text);

    private static ToolStripMenuItem Disabled(string text) => new(text) { Enabled = false };

    /// <summary>
    /// The result is at most n characters including the ellipsis: Short("abcdef", 4) gives "abc…".
    /// </summary>
    private static string Short(string s, int n) => s.Length <= n ? s : s[..(n - 1)] + "…";
}
