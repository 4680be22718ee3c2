/*
 * Unit tests of the pure layout logic: GridLayout choosing and sizing grids, Grid slot frames,
 * Fitting for clients that impose a ratio, ReadingOrder, SlotBook's slot bookkeeping and
 * TableRules' matching. No windows are involved; most cases hold worked numbers that show how each
 * result is derived.
 */
using PokerMosaic.Core;
using Xunit;

namespace PokerMosaic.Tests;

public class GridLayoutTests
{
    [Fact]
    public void Best_picks_the_largest_cell_and_puts_two_tables_side_by_side_on_a_wide_area()
    {
        // 3 square tables on 1000×1000: 1×3 and 3×1 give 333×333 cells, 2×2 gives 500×500.
        Assert.Equal(new Grid(2, 2, new Size(500, 500), 0, 0, 0), GridLayout.Best(3, new Rect(0, 0, 1000, 1000), 1.0, 0));
        // Stacked 1×2 would give the larger cell (725×500 against 500×345), yet two tables stand side by side.
        var two = GridLayout.Best(2, new Rect(0, 0, 1000, 1000), 1.45, 0)!;
        Assert.Equal((2, 1), (two.Cols, two.Rows));
    }

    [Fact]
    public void Best_without_ratio_remeasures_the_chosen_grid_to_fill_the_area()
    {
        // With no ratio the 2×1 grid on 1000×600 gets cells of 500×600, filling the whole area.
        Assert.Equal(new Size(500, 600), GridLayout.Best(2, new Rect(0, 0, 1000, 600), null, 0)!.Cell);
    }

    [Theory]
    [InlineData(GridAnchor.Top, 1.0, 200, 50)]
    [InlineData(GridAnchor.TopLeft, 1.0, 100, 50)]
    [InlineData(GridAnchor.Top, 2.0, 100, 50)]
    [InlineData(GridAnchor.Center, 2.0, 100, 200)]
    public void Best_places_the_grid_by_its_anchor(GridAnchor anchor, double ratio, double x, double y)
    {
        // One cell on (100,50 1000×800): 800×800 at ratio 1, 1000×500 at ratio 2.
        var grid = GridLayout.Best(1, new Rect(100, 50, 1000, 800), ratio, 0, anchor)!;
        // Ratio 1, cell 800×800: Top centres it across, 100 + (1000 − 800) / 2 = 200, TopLeft
        // keeps 100; ratio 2, cell 1000×500, fills the width, and Center gives 50 + (800 − 500) /
        // 2 = 200.
        Assert.Equal((x, y), (grid.OriginX, grid.OriginY));
    }

    [Fact]
    public void Best_is_null_when_nothing_fits()
    {
        // Zero tables give no grid.
        Assert.Null(GridLayout.Best(0, new Rect(0, 0, 1000, 1000), 1.45, 0));
        // Two cells with a gap of 20 cannot fit in a 10×10 area.
        Assert.Null(GridLayout.Best(2, new Rect(0, 0, 10, 10), 1.45, 20));
    }

    [Fact]
    public void WithCell_keeps_the_cell_only_when_the_grid_fits()
    {
        // Grid takes columns, rows, cell, gap, then origin; 2 × 495 + 10 = 1000 fits exactly,
        // while a gap of 11 needs 1001 and gives null.
        Assert.Equal(new Grid(2, 1, new Size(495, 300), 10, 0, 0), GridLayout.WithCell(2, 1, new Size(495, 300), new Rect(0, 0, 1000, 600), 10));
        Assert.Null(GridLayout.WithCell(2, 1, new Size(495, 300), new Rect(0, 0, 1000, 600), 11));
    }

    [Fact]
    public void PresetAtLeast_rounds_up_to_a_preset_and_keeps_counts_past_the_last()
    {
        // 5 rounds up to the preset 6; 25 is past the last preset and is kept as is.
        Assert.Equal(6, GridLayout.PresetAtLeast(5));
        Assert.Equal(6, GridLayout.PresetAtLeast(6));
        Assert.Equal(25, GridLayout.PresetAtLeast(25));
    }

    [Fact]
    public void FrameOfSlot_goes_row_by_row_with_the_gap()
    {
        var grid = new Grid(4, 2, new Size(100, 50), 10, 5, 7);
        // Slot 5 of 4 columns is row 1, column 1: x = 5 + 1 × (100 + 10) = 115, y = 7 + 1 × (50 +
        // 10) = 67.
        Assert.Equal(new Rect(5, 7, 100, 50), grid.FrameOfSlot(0));
        Assert.Equal(new Rect(115, 67, 100, 50), grid.FrameOfSlot(5));
    }
}

public class FittingTests
{
    [Fact]
    public void Request_shrinks_the_cell_to_an_imposed_ratio()
    {
        var cell = new Rect(0, 0, 1600, 1000);
        // At 1.45 the height stays 1000 and the width becomes 1450; at 1.8 the width stays and the
        // height 1600 / 1.8 = 888.9 becomes 888.
        Assert.Equal(new Rect(0, 0, 1450, 1000), Fitting.Request(cell, 1.45));
        Assert.Equal(new Rect(0, 0, 1600, 888), Fitting.Request(cell, 1.8));
        // 1.603 is close enough to the cell's own 1.6 to leave the cell as it is.
        Assert.Equal(cell, Fitting.Request(cell, 1.603));
        // A null or zero ratio leaves the cell unchanged.
        Assert.Equal(cell, Fitting.Request(cell, null));
        Assert.Equal(cell, Fitting.Request(cell, 0));
    }

    [Fact]
    public void ImposedRatio_is_the_ratio_taken_unless_the_request_was_kept()
    {
        // Asked for 640×460, the window took 640×441: 640 / 441 ≈ 1.4512, reported as 1.451.
        Assert.Equal(1.451, Fitting.ImposedRatio(new Size(640, 460), new Size(640, 441)));
        // 639×459 is within tolerance of the request, so no ratio is imposed.
        Assert.Null(Fitting.ImposedRatio(new Size(640, 460), new Size(639, 459)));
        // A zero height gives no ratio.
        Assert.Null(Fitting.ImposedRatio(new Size(640, 460), new Size(640, 0)));
    }
}

public class ReadingOrderTests
{
    [Fact]
    public void Sorted_reads_rows_by_their_first_top_then_left_to_right()
    {
        // b joins a's row (70 ≤ 80); c is 140 below a, so it starts a row though only 70 below b.
        var items = new[]
        {
            ("a", new Rect(500, 0, 10, 10)), ("b", new Rect(0, 70, 10, 10)),
            ("c", new Rect(900, 140, 10, 10)), ("d", new Rect(100, 200, 10, 10)),
        };
        Assert.Equal(new[] { "b", "a", "d", "c" }, ReadingOrder.Sorted(items));
    }
}

public class SlotBookTests
{
    [Fact]
    public void Sync_frees_departures_and_fills_the_lowest_free_slot_without_moving_the_others()
    {
        var book = new SlotBook<string>(2);
        // Capacity 2: a and b take the slots, c overflows.
        var first = book.Sync(["a", "b", "c"], grow: false);
        Assert.Equal(new[] { "a", "b" }, book.Slots);
        Assert.Equal(new[] { "c" }, first.Overflow);

        // a leaves, its slot 0 is freed and filled by c, while b stays in slot 1.
        var second = book.Sync(["b", "c"], grow: false);
        Assert.Equal(new[] { "c", "b" }, book.Slots);
        Assert.Equal(new[] { "a" }, second.Freed);
        Assert.False(second.CapacityChanged);
    }

    [Fact]
    public void Sync_with_growth_jumps_to_the_preset_holding_everyone()
    {
        var book = new SlotBook<string>(2);
        book.Sync(["a", "b"], grow: true);
        // Five keys with growth jump to 6 slots, the preset at least 5, the last one empty.
        var change = book.Sync(["a", "b", "c", "d", "e"], grow: true);
        Assert.True(change.CapacityChanged);
        Assert.Equal(new[] { "a", "b", "c", "d", "e", null }, book.Slots);
        Assert.Empty(change.Overflow);
    }

    [Fact]
    public void Reset_puts_the_recorded_order_back_within_the_capacity()
    {
        var book = new SlotBook<string>(5);
        // Reset keeps only the first three keys within capacity 3 and pads a shorter order with
        // nulls.
        book.Reset(3, ["x", "y", "z", "w"]);
        Assert.Equal(new[] { "x", "y", "z" }, book.Slots);
        book.Reset(3, ["x"]);
        Assert.Equal(new[] { "x", null, null }, book.Slots);
    }

    [Fact]
    public void SetCapacity_keeps_indices_and_moves_extra_keys_into_free_slots_below()
    {
        var book = new SlotBook<string>(4);
        book.Reset(4, ["a", "b", "c", "d"]);
        book.Sync(["a", "c", "d"], grow: false);             // a, -, c, d
        book.SetCapacity(2);
        Assert.Equal(new[] { "a", "c" }, book.Slots);        // c moves down, d finds no room
        // Growing again does not bring back d, which found no room at capacity 2.
        book.SetCapacity(3);
        Assert.Equal(new[] { "a", "c", null }, book.Slots);
    }
}

public class TableRulesTests
{
    [Fact]
    public void ClientForProcess_matches_keywords_and_leaves_out_this_tool()
    {
        Assert.Equal("Winamax", TableRules.ClientForProcess("Winamax")?.Name);
        // Matching works on keywords: a process name that only contains PokerStars still counts.
        Assert.Equal("PokerStars", TableRules.ClientForProcess("PokerStarsUpdate")?.Name);
        // The tool's own processes are left out even when their name holds a client keyword.
        Assert.Null(TableRules.ClientForProcess("PokerMosaic-winamax"));
        Assert.Null(TableRules.ClientForProcess("notepad"));
        Assert.Null(TableRules.ClientForProcess(""));
    }

    [Fact]
    public void IsTable_keeps_large_plain_windows_with_a_table_title()
    {
        // The first client is the one whose name matches "WINAMAX" and "Winamax Lobby", which are
        // turned away as lobby titles.
        var client = TableRules.Clients[0];
        var table = new WindowInfo("Table Paris 01 ", false, false, new Size(640, 460));
        Assert.True(TableRules.IsTable(table, client));
        Assert.False(TableRules.IsTable(table with { IsMinimized = true }, client));
        Assert.False(TableRules.IsTable(table with { IsDialog = true }, client));
        Assert.False(TableRules.IsTable(table with { Size = new Size(300, 150) }, client));
        Assert.False(TableRules.IsTable(table with { Title = "  " }, client));
        // The ignored-title set holds the title without its trailing space and still matches.
        Assert.False(TableRules.IsTable(table, client, new HashSet<string> { "Table Paris 01" }));
        Assert.False(TableRules.IsTable(table with { Title = "WINAMAX" }, client));
        Assert.False(TableRules.IsTable(table with { Title = "Winamax Lobby" }, client));
        // A title starting with the client's third argument, "Tournoi", is not taken as a table.
        Assert.False(TableRules.IsTable(table with { Title = "Tournoi 5" }, new PokerClient("X", ["x"], "Tournoi")));
    }
}
