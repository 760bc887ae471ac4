/*
 * Builds one cell per species once in Fill, indexes it by species key, and forwards each cell's
 * pick and choose events as the species. Show then hides, reorders, recolours and dims those same
 * cells to present a filtered list, and scrolls back to the top. The column count is recomputed
 * from the width on every resize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// A scrolling, column-filling grid the caller fills ONCE. Showing never rebuilds:
/// it shows a subset of the already-built cells in the given order and re-lays them
/// out.
/// </summary>
public partial class CareerRosterGrid : ScrollContainer
{
    private readonly GridContainer _grid = new() { MouseFilter = Control.MouseFilterEnum.Pass };
    /// <summary>
    /// A later species with the same key overwrites the entry here, while both cells stay children
    /// of the grid.
    /// </summary>
    private readonly Dictionary<string, CareerRosterCell> _cells = new();

    public event Action<Species> Picked;
    public event Action<Species> Chosen;
    private IReadOnlyList<Species> _shown = Array.Empty<Species>();
    public IReadOnlyList<Species> Shown => _shown;

    public override void _Ready()
    {
        HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        _grid.AddThemeConstantOverride("h_separation", 6);
        _grid.AddThemeConstantOverride("v_separation", 6);
        _grid.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddChild(_grid);
        Resized += Reflow;
    }

    public void Fill(IEnumerable<Species> roster)
    {
        foreach (Species s in roster)
        {
            CareerRosterCell cell = new() { Species = s };
            cell.Picked += c => Picked?.Invoke(c.Species);
            cell.Chosen += c => Chosen?.Invoke(c.Species);
            _grid.AddChild(cell);
            _cells[s.Key] = cell;
        }
        Reflow();
    }

    public void Show(IReadOnlyList<Species> species, Func<Species, Color> frame,
        Func<Species, bool> dim, string selected)
    {
        _shown = species;
        HashSet<string> keys = species.Select(s => s.Key).ToHashSet();
        foreach ((string key, CareerRosterCell cell) in _cells)
        {
            // Cells outside the list are hidden rather than removed, so a later Show can bring
            // them back.
            cell.Visible = keys.Contains(key);
            cell.Selected = key == selected;
        }
        for (int i = 0; i < species.Count; i++)
        {
            // Every shown species must have been passed to Fill; an unknown key throws here.
            CareerRosterCell cell = _cells[species[i].Key];
            // Moving each cell to index i makes the child order match the list; hidden cells end
            // up after them and take no grid slot.
            _grid.MoveChild(cell, i);
            cell.Frame = frame(species[i]);
            cell.Dim = dim(species[i]);
            cell.QueueRedraw();
        }
        ScrollVertical = 0;
    }

    public void Select(string key)
    {
        foreach ((string k, CareerRosterCell cell) in _cells) cell.Selected = k == key;
    }

    /// <summary>Scrolls the grid (deferred past the re-layout) so the cell is in view.</summary>
    public void Reveal(string key)
    {
        if (_cells.TryGetValue(key, out CareerRosterCell cell) && cell.Visible)
        {
            // Deferred so the scroll uses positions from after the pending re-layout.
            CallDeferred(ScrollContainer.MethodName.EnsureControlVisible, cell);
        }
    }

    private void Reflow()
    {
        float w = Size.X - 14;
        // Fits n cells with n-1 gaps of 6 into the width less 14: a 400-wide view gives w=386, and
        // (386+6)/98 gives 4 columns of 92-wide cells; never fewer than one.
        _grid.Columns = Math.Max(1, (int)((w + 6) / (CareerRosterCell.CellWidth + 6)));
    }
}
