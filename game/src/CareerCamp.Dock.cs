using Godot;

namespace TorsaTec.Game;

partial class CareerCamp
{
    /// <summary>A round tile of the dock, on the row; a tile with a choice acts and hovers as that
    /// row choice, one without is wired by its caller.</summary>
    CampRoundButton TileButton(CampRowChoice? choice, CampIcon icon, Color ring, bool big)
    {
        var tile = new CampRoundButton { Icon = icon, Ring = ring, Big = big, K = _geo.K };
        tile.Size = Vector2.One * (big ? _geo.BigD : _geo.SmallD);
        if (choice is { } c)
        {
            tile.Tapped += () => RowTap(c);
            tile.Hovered += over => { if (RowLive) RowHover(over ? c : null); };
        }
        _row.AddChild(tile);
        return tile;
    }

    /// <summary>A facility spot on the row was tapped: its row choice acts.</summary>
    void OnBarTapped(int index) => RowTap((CampRowChoice)index);
}
