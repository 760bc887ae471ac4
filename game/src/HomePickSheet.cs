/*
 * Builds a modal sheet over the menu that lets the player choose which collected species stands on
 * the home page. _Ready stacks a full-screen dim layer, a centred card with a title and close
 * button, and a scrolling grid that wraps, with one tile per species from Candidates. Picking a
 * tile goes through Pick, which writes the profile's favourite, plays the cry and asks the menu to
 * refresh and close the modal. A tap on the dim layer or the close button only calls the menu's
 * CloseModal, so the favourite stays as it was.
 */
using System;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The pick of who stands on the home page: every species in the collection, the one at
/// home marked. Choosing one puts it at home and closes the sheet; tap-outside or Close leaves it.</summary>
public partial class HomePickSheet : Control
{
    readonly MenuScreen _menu;

    public HomePickSheet(MenuScreen menu) => _menu = menu;

    public override void _Ready()
    {
        AddToGroup("plays_upright");
        var s = SheetScale.For(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // The dim layer is lighter on a light skin, and it stops the mouse so touches never reach
        // the menu underneath.
        var dim = new ColorRect { Color = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.3f : 0.5f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);
        var keepOut = MenuSheet.KeepSafe(center, this, s);
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", MenuStyle.Card(1f, 20, 20));
        center.AddChild(panel);
        var box = MenuStyle.VBox(12);
        // The card width is the canvas width less a 40 margin and the keep-out, capped at 720: a
        // 1000-wide canvas with no keep-out gets 720, and a 600-wide one gets 560.
        box.CustomMinimumSize = new Vector2(Math.Min(s.Canvas.X - 40f - keepOut.X, 720), 0);
        panel.AddChild(box);
        var head = MenuStyle.HBox(12);
        box.AddChild(head);
        var title = MenuStyle.Title(GameText.Get("menu.collection.home"), s.T(30));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var close = MenuSheet.CloseButton(s, _menu.CloseModal);
        head.AddChild(close);

        // The scroll height is the canvas height less 200, capped at 480. Horizontal scrolling is
        // off, so the flow grid wraps instead of running sideways.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true,
            CustomMinimumSize = new Vector2(0, Math.Min(s.Canvas.Y - 200f, 480f)) };
        box.AddChild(scroll);
        var grid = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        scroll.AddChild(grid);

        var home = _menu.FavouriteSpecies();
        FreeChip first = null;
        foreach (var species in Candidates(home))
        {
            var tile = new FreeChip { Stripe = false, Cursor = false, PadX = 8, PadY = 6, On = species == home, CustomMinimumSize = new Vector2(s.H(120), s.H(120)) };
            var column = MenuStyle.VBox(4);
            column.AddChild(MenuStyle.Portrait(species, 72));
            column.AddChild(MenuStyle.Caps(GameText.Name(species), s.T(12), species == home ? MenuStyle.OnAccent : MenuStyle.Ink));
            tile.AddChild(column);
            var picked = species;
            tile.Chosen += () => Pick(picked);
            grid.AddChild(tile);
            // Focus lands on the first tile unless the home species turns up, in which case its
            // tile replaces it.
            if (species == home || first == null) first = tile;
        }
        (first ?? (Control)close).CallDeferred(Control.MethodName.GrabFocus);
        MenuSheet.TapToClose(dim, _menu.CloseModal);
        MenuSheet.Open(panel, dim);
    }

    /// <summary>The collection's species in the pack, the one at home first when it is not among them.</summary>
    private Species[] Candidates(Species home)
    {
        // A collection that can't be read counts as empty, which leaves only the home species, if
        // there is one, to offer.
        var owned = CareerFiles.ReadCollection()?.Species ?? [];
        // The list keeps the pack's order, and owned keys that have no species in the pack are
        // dropped.
        var list = _menu.Pack.Species.Where(sp => owned.Contains(sp.Key)).ToList();
        if (home != null && !list.Contains(home)) list.Insert(0, home);
        return list.ToArray();
    }

    private void Pick(Species species)
    {
        // The profile is written before RefreshSoon so the refreshed home page reads the new
        // favourite.
        Profile.Favourite = species.Key;
        MenuSound.Cry(species);
        _menu.RefreshSoon();
        _menu.CloseModal();
    }
}
