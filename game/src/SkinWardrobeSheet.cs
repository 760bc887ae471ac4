/*
 * Builds a modal sheet that lists every skin from SkinWardrobe.Progress, split into tabs by slot,
 * and lets the player wear a won one. _Ready reads the owned species once, lays out the dim
 * backdrop, the centred panel, a header with the won/total count, the tab chips and a scrolling
 * list, then picks the opening tab and calls ShowTab. ShowTab empties the list and adds one Row
 * per skin in that tab. A row's Chosen handler wears the skin on the species ShowOn picks, raises
 * Changed and calls ShowTab again, so the worn tag and the focus are rebuilt from fresh state.
 * _owned must be filled before any row is built, because ShowOn and LookCount read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;
using DesignSkin = TorsaTec.Design.Skins.Skin;

namespace TorsaTec.Game;

/// <summary>
/// The wardrobe: every skin with how far it is won, a tab a kind of skin (the plain looks, the rare
/// shinies, the specials). A won skin is worn by choosing it, on the first racer of the collection
/// it fits. Tap-outside or Close dismisses it.
/// </summary>
public partial class SkinWardrobeSheet : Control
{
    readonly MenuScreen _menu;
    readonly ContentPack _pack;
    SheetScale _s;
    VBoxContainer _list;
    /// <summary>
    /// Starts empty rather than null, so a row built before _Ready sees no owned species instead of
    /// failing.
    /// </summary>
    IReadOnlyList<Species> _owned = [];
    /// <summary>
    /// Each chip is paired with its tab name so ShowTab can light only the chip whose name matches.
    /// </summary>
    readonly List<(string Tab, SettingChip Chip)> _tabs = [];

    /// <summary>The skin to open on, by key.</summary>
    public string OpenSkin;
    /// <summary>The tab to open on: "looks", or a skin slot ("rare-shiny", "special").</summary>
    public string OpenTab;

    /// <summary>A skin was put on.</summary>
    public event Action Changed;

    public SkinWardrobeSheet(MenuScreen menu)
    {
        _menu = menu;
        _pack = menu.Pack;
    }

    /// <summary>The species the collection holds, in pack order.</summary>
    public static IReadOnlyList<Species> Owned(ContentPack pack)
    {
        // If either the collection or its species list is null, the key list is empty, and Owned
        // returns an empty array.
        var keys = CareerFiles.ReadCollection()?.Species ?? [];
        // Filtering pack.Species rather than mapping the keys keeps pack order, drops keys the
        // pack does not have, and lists a species only once even if its key repeats.
        return pack.Species.Where(s => keys.Contains(s.Key)).ToArray();
    }

    /// <summary>Who shows a skin: the first owned species it fits, else any species it fits, else none.</summary>
    public static Species ShowOn(ContentPack pack, DesignSkin skin, IReadOnlyList<Species> owned) =>
        owned.FirstOrDefault(s => skin.Fits(s.Id)) ?? pack.Species.FirstOrDefault(s => skin.Fits(s.Id));

    /// <summary>The skins won, and all the skins, that fit a species the collection holds.</summary>
    public static (int Looks, int Spaces) LookCount(ContentPack pack, IReadOnlyList<Species> owned)
    {
        // Skins that fit no owned species count in neither number; for example, with 10 skins of
        // which 6 fit an owned species and 4 of those are earned, the result is (4, 6).
        var fitting = SkinWardrobe.Progress(pack).Where(p => owned.Any(s => p.Skin.Fits(s.Id))).ToArray();
        return (fitting.Count(p => p.Earned), fitting.Length);
    }

    /// <summary>
    /// A skin with no slot goes under the "looks" tab.
    /// </summary>
    static string TabOf(DesignSkin skin) => skin.Slot ?? "looks";

    public override void _Ready()
    {
        AddToGroup("plays_upright");
        _s = SheetScale.For(this);
        _owned = Owned(_pack);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // The dim layer stops the mouse so that taps on it reach TapToClose and do not fall
        // through. It is lighter (alpha 0.3) under a light skin and 0.5 otherwise.
        var dim = new ColorRect { Color = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.3f : 0.5f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);
        var keepOut = MenuSheet.KeepSafe(center, this, _s);
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", MenuStyle.Card(1f, 20, 20));
        center.AddChild(panel);
        var box = MenuStyle.VBox(12);
        // The width is the canvas width less a 40 margin and the keep-out width, capped at 760; a
        // 700-wide canvas with a keep-out of 20 gives 640.
        box.CustomMinimumSize = new Vector2(Math.Min(_s.Canvas.X - 40f - keepOut.X, 760), 0);
        panel.AddChild(box);
        var head = MenuStyle.HBox(12);
        box.AddChild(head);
        var title = MenuStyle.Title(GameText.Get("menu.collection.skins"), _s.T(30));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var (looks, spaces) = LookCount(_pack, _owned);
        head.AddChild(MenuStyle.Caps(GameText.Format("skins.progress", new KeywordArgs().Set("have", looks.ToString()).Set("need", spaces.ToString())), _s.T(13)));
        var close = MenuSheet.CloseButton(_s, _menu.CloseModal);
        head.AddChild(close);

        var progress = SkinWardrobe.Progress(_pack);
        // Distinct keeps the order in which slots first appear in the progress list, so tabs
        // follow skin order.
        var tabNames = progress.Select(p => TabOf(p.Skin)).Distinct().ToList();
        var tabRow = MenuStyle.HBox(6);
        box.AddChild(tabRow);
        foreach (var tab in tabNames)
        {
            var chip = new SettingChip { Text = GameText.Get("skins.tab." + tab) };
            var shown = tab;
            chip.Clicked += () => ShowTab(shown);
            tabRow.AddChild(chip);
            _tabs.Add((tab, chip));
        }
        // With only one tab there is nothing to switch between, so the chip row is hidden.
        tabRow.Visible = tabNames.Count > 1;

        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true,
            CustomMinimumSize = new Vector2(0, Math.Min(_s.Canvas.Y - 220f, 460f)) };
        box.AddChild(scroll);
        _list = MenuStyle.VBox(6);
        _list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(_list);

        // The opening tab is chosen in this order: the tab of OpenSkin if that key is found;
        // otherwise OpenTab if it names an existing tab; otherwise the first tab. With no skins at
        // all this is null, so no chip lights and the list stays empty.
        var openTab = OpenSkin != null && progress.FirstOrDefault(p => p.Skin.Key == OpenSkin) is { } open ? TabOf(open.Skin)
            : OpenTab != null && tabNames.Contains(OpenTab) ? OpenTab : tabNames.FirstOrDefault();
        ShowTab(openTab);
        // With no rows there is nothing else to focus, so the close button takes focus. The call
        // is deferred, like the row focus in ShowTab.
        if (_list.GetChildCount() == 0) close.CallDeferred(Control.MethodName.GrabFocus);
        MenuSheet.TapToClose(dim, _menu.CloseModal);
        MenuSheet.Open(panel, dim);
    }

    void ShowTab(string tab)
    {
        foreach (var (name, chip) in _tabs) chip.On = name == tab;
        foreach (var child in _list.GetChildren())
        {
            // The child is removed before QueueFree so that the old rows leave the list at once
            // rather than at the end of the frame.
            _list.RemoveChild(child);
            child.QueueFree();
        }
        MenuCard focus = null;
        foreach (var progress in SkinWardrobe.Progress(_pack).Where(p => TabOf(p.Skin) == tab))
        {
            var row = Row(progress);
            _list.AddChild(row);
            // The first row gets focus unless a row matches OpenSkin; that row then wins.
            if (focus == null || progress.Skin.Key == OpenSkin) focus = row;
        }
        focus?.CallDeferred(Control.MethodName.GrabFocus);
    }

    MenuCard Row(Design.Skins.SkinProgress progress)
    {
        var skin = progress.Skin;
        // This is null when no species fits the skin. The row then shows no portrait, and choosing
        // it does nothing.
        var on = ShowOn(_pack, skin, _owned);
        var row = new MenuCard { Stripe = false, PadX = 12, PadY = 6, Dim = !progress.Earned };
        var line = MenuStyle.HBox(10);
        row.AddChild(line);
        if (on != null) line.AddChild(MenuStyle.Portrait(on, 48, false, progress.Earned ? skin.Key : null));
        var words = MenuStyle.VBox(2);
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(words);
        words.AddChild(MenuStyle.Title(GameText.Name(skin), _s.T(18)));
        // An earned skin shows its blurb. A locked skin shows its unlock text, or the generic
        // locked text when Unlock returns null.
        words.AddChild(MenuStyle.Para(progress.Earned ? GameText.Blurb(skin) : GameText.Unlock(skin) ?? GameText.Get("skins.locked"), _s.T(13), MenuStyle.Muted));
        // The worn tag shows only for an earned skin that is the current pick of the species
        // shown. Otherwise, a locked skin with progress text shows a count with Have clamped to
        // Need, so 5 of 3 reads as 3/3.
        if (on != null && progress.Earned && SkinWardrobe.Pick(on.Key) == skin.Key)
            line.AddChild(MenuStyle.Tag(GameText.Get("skins.worn")));
        else if (progress.Text != null && !progress.Earned)
            line.AddChild(MenuStyle.Caps(GameText.Format("skins.progress", new KeywordArgs()
                .Set("have", Math.Min(progress.Have, progress.Need).ToString()).Set("need", progress.Need.ToString())), _s.T(13)));
        row.Chosen += () =>
        {
            // Only a won skin can be put on, and only on a racer it fits.
            if (!progress.Earned || on == null) return;
            SkinWardrobe.Wear(on.Key, skin.Key);
            SkinWardrobe.See(skin.Key);
            MenuSound.Cry(on);
            Changed?.Invoke();
            // Setting OpenSkin makes the rebuilt list in ShowTab focus this row again.
            OpenSkin = skin.Key;
            ShowTab(TabOf(skin));
        };
        return row;
    }
}
