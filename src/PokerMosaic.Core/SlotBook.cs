namespace PokerMosaic.Core;

/// <summary>
/// Stable order ("slots") of the tables in a group's cell grid: departures free their slot
/// without recentering, new arrivals take a free slot if one is available and are inserted in
/// reading order otherwise (existing ones keep their slots).
/// </summary>
/// <typeparam name="TKey">Table identity (the window handle in the WinForms layer, a stable id in tests).</typeparam>
public sealed class SlotBook<TKey> where TKey : class
{
    private readonly List<TKey?> slots;

    /// <param name="capacity">Initial number of slots (free grid cells).</param>
    public SlotBook(int capacity)
    {
        // A negative capacity gives an empty book rather than throwing.
        slots = Enumerable.Repeat<TKey?>(null, Math.Max(capacity, 0)).ToList();
    }

    /// <summary>Result of a synchronization: what happened, so the host can update its recordings.</summary>
    public sealed class Change
    {
        /// <summary>Keys placed into a free slot, in placement order.</summary>
        public List<TKey> Placed { get; } = [];
        /// <summary>Keys whose slot was freed (no longer present).</summary>
        public List<TKey> Freed { get; } = [];
        /// <summary>True when the book grew to hold the newcomers.</summary>
        public bool CapacityChanged { get; set; }
        /// <summary>Newcomers that found no free slot.</summary>
        public List<TKey> Overflow { get; } = [];
    }

    /// <summary>Read-only view of the slots, in index order (null = free slot).</summary>
    public IReadOnlyList<TKey?> Slots => slots;

    /// <summary>Current number of slots.</summary>
    public int Capacity => slots.Count;

    /// <summary>Placed keys, in slot order.</summary>
    public IReadOnlyList<TKey> Occupied => slots.Where(k => k is not null).Select(k => k!).ToList();

    /// <summary>Zero-based slot index of a key, or null if absent.</summary>
    public int? SlotOf(TKey key)
    {
        // Reference or Equals comparison on TKey; a key appears at most once because Sync only
        // places keys that SlotOf reports absent.
        var i = slots.IndexOf(key);
        return i < 0 ? null : i;
    }

    /// <summary>
    /// Synchronizes the book with the set of currently live keys: departures free their slot,
    /// newcomers take a free slot (or accumulate in <see cref="Change.Overflow"/> if <paramref name="grow"/>
    /// is false and the book is full). Nothing else moves.
    /// </summary>
    /// <param name="present">Live keys, in reading order (existing ones keep their slots).</param>
    /// <param name="grow">When true, newcomers that do not fit trigger a capacity jump (to the
    /// smallest preset holding occupied + newcomers) and are placed in newcomer order.</param>
    public Change Sync(IReadOnlyList<TKey> present, bool grow)
    {
        var change = new Change();
        // Duplicates in present collapse here, but the newcomer list below still comes from the
        // raw list.
        var presentSet = new HashSet<TKey>(present);

        // Departures free their slot (no recentering).
        for (var s = 0; s < slots.Count; s++)
            if (slots[s] is { } key && !presentSet.Contains(key))
            {
                change.Freed.Add(key);
                slots[s] = null;
            }

        // Computed after departures, so only keys truly without a slot count as newcomers.
        var newcomers = present.Where(k => SlotOf(k) is null).ToList();
        var free = slots.Count(s => s is null);

        if (grow && newcomers.Count > free)
        {
            // Growth targets the preset, not the exact count: 5 occupied plus 2 newcomers jumps to
            // 8 slots.
            var capacity = GridLayout.PresetAtLeast(Occupied.Count + newcomers.Count);
            // Above the largest preset PresetAtLeast returns the count itself, so the capacity
            // still suffices.
            slots.AddRange(Enumerable.Repeat<TKey?>(null, capacity - slots.Count));
            change.CapacityChanged = true;
        }

        foreach (var key in newcomers)
        {
            // Lowest free index first, so newcomers fill holes left by departures before appended
            // slots.
            var s = slots.IndexOf(null);
            if (s >= 0)
            {
                slots[s] = key;
                change.Placed.Add(key);
            }
            else change.Overflow.Add(key);
        }
        return change;
    }

    /// <summary>
    /// Reloading mode: empties the book to the given capacity, then puts the recorded keys back
    /// into the slots in order.
    /// </summary>
    /// <param name="capacity">Target number of slots.</param>
    /// <param name="order">Recorded keys, slot by slot (0, 1, 2...); extra keys are ignored.</param>
    public void Reset(int capacity, IEnumerable<TKey> order)
    {
        slots.Clear();
        slots.AddRange(Enumerable.Repeat<TKey?>(null, Math.Max(capacity, 0)));
        var i = 0;
        foreach (var key in order)
        {
            // Keys past the capacity are dropped silently; missing keys leave trailing slots free.
            if (i >= slots.Count) break;
            slots[i++] = key;
        }
    }

    /// <summary>
    /// Changes capacity, preserving the occupied slots' indices: grows by appending free slots,
    /// otherwise truncates (keys beyond the new size move into free slots below it; those that
    /// find none are dropped).
    /// </summary>
    /// <param name="capacity">Target capacity.</param>
    public void SetCapacity(int capacity)
    {
        // Keys in the first capacity slots keep their exact indices.
        var kept = slots.Take(capacity).ToList();
        var extra = slots.Skip(capacity).Where(k => k is not null).ToList();
        while (kept.Count < capacity) kept.Add(null);
        // Overflowing keys refill free slots from the lowest index, in their former order.
        foreach (var key in extra)
        {
            var s = kept.IndexOf(null);
            // No free slot left: this and every later extra key are lost from the book.
            if (s < 0) break;
            kept[s] = key;
        }
        slots.Clear();
        slots.AddRange(kept);
    }
}
