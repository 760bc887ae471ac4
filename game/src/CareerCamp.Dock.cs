using System.Linq;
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

    /// <summary>The race tip's card: the race's watcher rows as the camp card ends with them,
    /// built when the tip opens; none when there are none.</summary>
    Control RaceCard(TorsaTec.Career.RacePreview race)
    {
        var rows = VBox(6);
        WatchRows(rows, race);
        return rows.GetChildCount() > 0 ? rows : null;
    }

    /// <summary>The rest tile's tip once the guide has shown training: the energy now against its
    /// top, since resting with energy to spare loses a turn of training.</summary>
    CampTipText StayActiveTip() => new(GameText.Get("camp.row.rest").ToUpperInvariant(),
        GameText.Format("camp.row.stay-active", CampExplain.Args(("energy", _run.State.Energy), ("max", _run.State.EnergyMax))),
        GameText.Get("camp.row.rest-sub"), CareerTheme.Good);

    /// <summary>The shop tile's tip: the skill points in hand, how many skills they buy now, and
    /// with cheapest the cheapest of them.</summary>
    CampTipText ShopTip(bool cheapest)
    {
        var buy = _run.Shop().Where(s => s.CanBuy).OrderBy(s => s.Price).ToList();
        var body = GameText.Format("camp.row.shop-sub", CampExplain.Args(("sp", _run.State.SkillPoints)));
        if (cheapest && buy.Count > 0)
            body += "\n" + GameText.Format("camp.shop.card-cheapest", _run.State.SkillPoints,
                CampExplain.Args(("skill", GameText.Name(buy[0].Skill)), ("price", buy[0].Price)));
        return new(GameText.Get("camp.row.shop").ToUpperInvariant(), body,
            buy.Count > 0 && !_run.IsOver ? GameText.Format("camp.shop.tag-buy", CampExplain.Args(("n", buy.Count))) : null,
            new Color("2fae6b"));
    }
}
