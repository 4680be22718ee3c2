/*
 * Keeps the windows recognised as poker tables arranged in a grid on the chosen screen. Scan
 * refreshes Tables and Others. ArrangeAll, Tick and Relayout bring the slot book up to date with
 * those tables, and then call Place. Place computes the grid, asks each window for its slot frame,
 * and schedules Verify, which compares the results, learns ratios that clients impose, re-places
 * up to four times, and sets Warning. Every delayed step runs on UI-thread timers, and verifyToken
 * lets only the latest Verify act.
 */
using PokerMosaic.Core;

namespace PokerMosaic.App;

/// <summary>Le cerveau : il relie l'observation des fenêtres (Win32) et le calcul pur (bibliothèque).</summary>
internal sealed class Tiler
{
  public Settings Settings { get; } = Settings.Load();
  /// <summary>
  /// A capacity of zero means nothing has been arranged yet; Tick, Relayout and Place all test for
  /// it.
  /// </summary>
  public SlotBook<TableKey> Book { get; private set; } = new(0);
  public List<TableWindow> Tables { get; private set; } = new();
  public List<OtherWindow> Others { get; private set; } = new();
  public Grid? Grid { get; private set; }
  public string? Warning { get; private set; }

  /// <summary>
  /// Ignored only for this session and keyed by window; IgnoredTitles in Settings is the persisted
  /// counterpart.
  /// </summary>
  private readonly HashSet<TableKey> ignoredKeys = new();
  /// <summary>
  /// Tables that are present but have no slot because the book is full. They count as seen in Tick,
  /// so they do not force a re-sync on every pass.
  /// </summary>
  private HashSet<TableKey> overflow = new();
  /// <summary>
  /// Incremented by each Place; a pending Verify carrying an older value does nothing.
  /// </summary>
  private int verifyToken;

  /// <summary>Inventaire : ce qui est table, ce qui ne l'est pas.</summary>
  public List<TableWindow> Scan()
  {
    var (tables, others) = WindowService.Scan(Settings.IgnoredTitles);
    Tables = tables.Where(t => !ignoredKeys.Contains(t.Key)).ToList();
    Others = others;
    return Tables;
  }

  /// <summary>
  /// Falls back to the primary screen when the saved device name matches no current screen,
  /// including when it is empty.
  /// </summary>
  public System.Windows.Forms.Screen Screen => System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == Settings.Screen)
                                               ?? System.Windows.Forms.Screen.PrimaryScreen!;

  public static Rect Area(System.Windows.Forms.Screen s) =>
    new(s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height);

  /// <summary>
  /// TableCount 0 means automatic: the smallest preset that holds the tables, with at least one.
  /// Otherwise the configured count is kept unless Grow is on and there are more tables. Example:
  /// configured 4 with 6 tables gives PresetAtLeast(6) with Grow on, or 4 with Grow off, leaving
  /// two tables in overflow.
  /// </summary>
  public int Capacity(int count)
  {
    int configured = Settings.TableCount;
    if (configured == 0)
    {
      return GridLayout.PresetAtLeast(Math.Max(count, 1));
    }
    return Settings.Grow && count > configured ? GridLayout.PresetAtLeast(count) : configured;
  }

  /// <summary>
  /// Automatic mode always grows, even with Grow off.
  /// </summary>
  private bool GrowAllowed => Settings.Grow || Settings.TableCount == 0;

  /// <summary>Ordre de lecture des tables visibles.</summary>
  private List<TableKey> InReadingOrder() =>
    ReadingOrder.Sorted(Tables.Select(t => (t.Key, t.Frame)), 80);

  /// <summary>Rangement initial : dans l'ordre de lecture.</summary>
  public void ArrangeAll()
  {
    Scan();
    var order = InReadingOrder();
    Book.Reset(Capacity(Tables.Count), order);
    // Tables past the capacity, in reading order, are left unplaced.
    overflow = order.Skip(Book.Capacity).ToHashSet();
    Place(Book.Occupied.ToHashSet());
  }

  /// <summary>Un passage doux : on déplace ce qui est arrivé, ce qui est parti, et le reste quand on a de la place.</summary>
  public void Tick()
  {
    Scan();
    // Nothing to do when the set of tables is unchanged and the book has been set up.
    var seen = Book.Occupied.Concat(overflow).ToHashSet();
    if (seen.SetEquals(Tables.Select(t => t.Key)) && Book.Capacity > 0)
    {
      return;
    }

    // On the first pass the book has no slots; Capacity(0) gives the preset for one table in
    // automatic mode, or the configured count otherwise.
    if (Book.Capacity == 0)
    {
      Book.Reset(Capacity(0), Array.Empty<TableKey>());
    }

    var change = Book.Sync(InReadingOrder(), GrowAllowed);
    overflow = change.Overflow.ToHashSet();
    // A change of capacity moves every cell, so every occupied slot is placed again.
    if (change.CapacityChanged)
    {
      Place(Book.Occupied.ToHashSet());
    }
    else if (change.Placed.Count > 0)
    {
      // On place tout de suite, puis on repasse plus tard sur les tables que le client a déplacées entre-temps.
      var placed = change.Placed.ToHashSet();
      Place(placed);
      // The second pass, 1.5 s later, re-places only the windows whose frame no longer matches
      // their request.
      After(1500, () => Place(placed, onlyIfMoved: true));
    }
  }

  public void Relayout()
  {
    Scan();
    if (Book.Capacity == 0)
    {
      ArrangeAll();
      return;
    }
    // The book is synced once without growth before resizing, then again with growth allowed,
    // which yields the overflow for the new capacity.
    Book.Sync(InReadingOrder(), false);
    Book.SetCapacity(Capacity(Tables.Count));
    overflow = Book.Sync(Tables.Select(t => t.Key).ToList(), GrowAllowed).Overflow.ToHashSet();
    Place(Book.Occupied.ToHashSet());
  }

  /// <summary>
  /// Each ignore operation ends with Relayout, so the change shows at once.
  /// </summary>
  public void IgnoreForSession(TableKey key)
  {
    ignoredKeys.Add(key);
    Relayout();
  }

  public void IgnoreTitleForever(string title)
  {
    Settings.IgnoredTitles.Add(title);
    Settings.Save();
    Relayout();
  }

  public void ForgetIgnored()
  {
    ignoredKeys.Clear();
    Settings.IgnoredTitles.Clear();
    Settings.Save();
    Relayout();
  }

  /// <summary>
  /// Slots are zero-based internally and one-based for display; tables without a slot give null.
  /// </summary>
  public int? SlotNumber(TableKey key) => Book.SlotOf(key) is int i ? i + 1 : null;

  /// <summary>Rapport plafond : aucun si étiré, fixe, ou médiane mesurée des tables, borné par les proportions imposées.</summary>
  private double? Ratio
  {
    // Example: sorted ratios 1.33, 1.4286 and 1.5 give a median of 1.4286, rounded to 1.43. A
    // learned imposed ratio of 1.33 for any visible client then caps the result at 1.33. In
    // stretch mode the result is the smallest imposed ratio, or null when none is known.
    get
    {
      double? mode;
      if (Settings.Ratio == RatioMode.Stretch)
      {
        mode = null;
      }
      else if (RatioMode.AsFixed(Settings.Ratio) is double fixedRatio)
      {
        mode = fixedRatio;
      }
      else
      {
        // Math.Max keeps a zero-height frame from dividing by zero.
        var ratios = Tables.Select(t => t.Frame.Width / Math.Max(t.Frame.Height, 1)).Order().ToList();
        // Arrondi au centième sans ToString("0.##"), dont l'arrondi .NET est symétrique.
        mode = ratios.Count == 0 ? GridLayout.TypicalRatio : Math.Round(ratios[ratios.Count / 2] * 100, MidpointRounding.AwayFromZero) / 100;
      }

      // Unknown client names give 0 and are filtered out.
      var imposed = Tables.Select(t => Settings.ImposedRatios.GetValueOrDefault(t.Client.Name))
                          .Where(v => v > 0).ToList();
      return imposed.Count == 0 ? mode : Math.Min(mode ?? imposed.Min(), imposed.Min());
    }
  }

  /// <summary>
  /// When a key appears twice, the first window wins.
  /// </summary>
  private Dictionary<TableKey, TableWindow> ByKey() => Tables.GroupBy(t => t.Key).ToDictionary(g => g.Key, g => g.First());

  private Rect Request(TableWindow t, int slot, Grid g)
  {
    var frame = g.FrameOfSlot(slot);
    // Passes the ratio learned for this client name, or null when none is stored.
    return Fitting.Request(frame, Settings.ImposedRatios.TryGetValue(t.Client.Name, out double ratio) ? ratio : null);
  }

  /// <summary>
  /// Demande à chaque table retenue sa case dans la mosaïque, puis lance une vérification différée.
  /// </summary>
  private void Place(HashSet<TableKey> keys, bool onlyIfMoved = false, int attempt = 1)
  {
    if (Book.Capacity == 0)
    {
      Grid = null;
      return;
    }
    // Recomputed on every call, so a screen, gap, anchor or ratio change takes effect on the next
    // placement.
    Grid? g = GridLayout.Best(Book.Capacity, Area(Screen), Ratio, Settings.Gap, Settings.Anchor);
    if (g is null)
    {
      // The previous Grid is left as it was.
      Warning = $"L'écran est trop petit pour {Book.Capacity} tables.";
      return;
    }
    Grid = g;

    var byKey = ByKey();
    var refused = new List<string>();
    for (int slot = 0; slot < Book.Slots.Count; slot++)
    {
      // Skips empty slots, keys not asked for, and windows no longer in Tables.
      if (Book.Slots[slot] is not TableKey key || !keys.Contains(key) || !byKey.TryGetValue(key, out var t))
      {
        continue;
      }
      var request = Request(t, slot, g);
      // Au second passage on ne rejoue pas les cases déjà en place.
      if (onlyIfMoved && Close(WindowService.VisibleFrame(key.Hwnd), request))
      {
        continue;
      }
      // A refused move is taken to mean the client runs elevated.
      if (!WindowService.SetFrame(key.Hwnd, request))
      {
        refused.Add(t.Client.Name);
      }
    }
    // Returning here skips verification, so no ratio is learned while moves are refused.
    if (refused.Count > 0)
    {
      Warning = $"{string.Join(", ", refused.Distinct())} tourne en administrateur : lancez Poker Mosaic en administrateur pour le ranger.";
      return;
    }
    // Starting a new token cancels any verification still pending from an earlier placement.
    int token = ++verifyToken;
    After(350, () => Verify(attempt, token));
  }

  private static bool Close(Rect a, Rect b) => Math.Abs(a.X - b.X) < 1 && Math.Abs(a.Y - b.Y) < 1 &&
                                               Math.Abs(a.Width - b.Width) < 1 && Math.Abs(a.Height - b.Height) < 1;

  private void Verify(int attempt, int token)
  {
    // Stale calls, and calls after the grid was cleared, are dropped.
    if (token != verifyToken || Grid is not Grid g)
    {
      return;
    }
    var byKey = ByKey();
    bool relearned = false;
    var stillRefused = new List<string>();
    var trace = new List<string>
    {
      $"Mosaïque {g.Cols}×{g.Rows}, cases {g.Cell}, écran {Screen.DeviceName} {Area(Screen)} — essai {attempt}",
    };
    for (int slot = 0; slot < Book.Slots.Count; slot++)
    {
      // Windows closed since the placement are skipped.
      if (Book.Slots[slot] is not TableKey key || !byKey.TryGetValue(key, out var t) || !WindowService.Exists(key.Hwnd))
      {
        continue;
      }
      var actual = WindowService.VisibleFrame(key.Hwnd);
      var request = Request(t, slot, g);
      bool honoured = Close(actual, request);
      trace.Add($"  case {slot + 1} {t.Client.Name} « {t.Title} » demandé {request} obtenu {actual}{(honoured ? "" : "  ≠")}");
      if (honoured)
      {
        continue;
      }
      // A ratio is learned only when it differs from the stored one. Meeting the same ratio again
      // counts as a refusal, which keeps the retries from looping.
      if (Fitting.ImposedRatio(new PokerMosaic.Core.Size(request.Width, request.Height), new PokerMosaic.Core.Size(actual.Width, actual.Height)) is double imposed &&
          Settings.ImposedRatios.GetValueOrDefault(t.Client.Name) != imposed)
      {
        // Un client impose ses proportions : on apprend le rapport qu'il a pris et on recommence,
        // sans jamais le forcer.
        Settings.ImposedRatios[t.Client.Name] = imposed;
        Settings.Save();
        trace.Add($"    → {t.Client.Name} impose ses proportions : {imposed}");
        relearned = true;
      }
      else
      {
        stillRefused.Add(t.Client.Name);
      }
    }
    Log.Write(trace);
    // With attempt starting at 1 and stopping below 4, there are at most four placement passes.
    if (relearned && attempt < 4)
    {
      Place(Book.Occupied.ToHashSet(), attempt: attempt + 1);
      return;
    }
    // Distinct requested sizes truncated to whole pixels; more than one means that different
    // clients got differently sized tables in identical cells.
    var goals = Enumerable.Range(0, Book.Slots.Count)
                          .Where(i => Book.Slots[i] is TableKey k && byKey.ContainsKey(k))
                          .Select(i => Request(byKey[Book.Slots[i]!], i, g))
                          .Select(f => $"{(int)f.Width}×{(int)f.Height}")
                          .ToHashSet();
    // A refusal takes precedence over the mixed-proportion note, and null clears an earlier
    // warning.
    Warning = stillRefused.Count > 0
      ? $"{string.Join(", ", stillRefused.Distinct().Order())} refuse la taille {g.Cell}."
      : goals.Count > 1
        ? "Clients aux proportions différentes : cases identiques, tables " + string.Join(" / ", goals.Order()) + "."
        : null;
  }

  private static void After(int ms, Action action)
  {
    // Minuterie à usage unique, sur le fil de l'interface.
    var timer = new System.Windows.Forms.Timer { Interval = ms };
    // The timer fires on the UI thread and is stopped and disposed before the action runs, so it
    // fires only once.
    timer.Tick += (_, _) =>
    {
      timer.Stop();
      timer.Dispose();
      action();
    };
    timer.Start();
  }

  public string Diagnostic()
  {
    // Rescans so the report shows the current windows; tables without a slot are shown as "-".
    Scan();
    var lines = new List<string>
    {
      "Poker Mosaic (Windows) — diagnostic",
      $"Écran : {Screen.DeviceName} {Area(Screen)}",
      $"Mosaïque : {(Grid is Grid g ? $"{g.Cols}×{g.Rows}, cases {g.Cell}" : "aucune")}",
      "",
      "Tables :",
    };
    foreach (var t in Tables)
    {
      lines.Add($"  [case {SlotNumber(t.Key)?.ToString() ?? "-"}] {t.Client.Name} — « {t.Title} » {t.Frame}");
    }
    lines.Add("");
    lines.Add("Autres fenêtres (non rangées) :");
    foreach (var o in Others)
    {
      lines.Add($"  {o.Client.Name} — « {o.Info.Title} » {(o.Info.IsDialog ? "dialogue " : "")}{o.Info.Size}{(o.Info.IsMinimized ? " réduite" : "")}");
    }
    return string.Join(Environment.NewLine, lines);
  }
}
