namespace TorsaTec.Game.Designer;

using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using TorsaTec.Design.Skins;

// One name wherever a ramp is shown. Editing a drawn one becomes the value of that slot.
/// <summary>
/// A ramp on screen. Usually a swatcher someone drew, and then saving it as a named palette is
/// the same menu as anywhere else. But one that came from the file as a name is given out as
/// that name.
/// </summary>
public partial class SkinRampField : HBoxContainer
{
    public event System.Action<JsonNode, SkinRamp>? Changed;

    // The menu is the same at every ramp.
    public SkinRampEditor Bar => _bar;
    public MenuButton PaletteMenu => _menu;

    private readonly SkinRampEditor _bar = new();
    private readonly MenuButton _menu = new() { Text = "Palette ▾", FocusMode = Control.FocusModeEnum.None, Flat = false };
    private readonly Label _link = DesignerTheme.Text("", DesignerTheme.Semi, 12, DesignerTheme.AccentInk);
    private string? _linked;
    private SkinEditContext _ctx = new();
    private string _tickKey = "";
    private List<string> _names = new();

    private const int Save = 1;
    private const int Unlink = 2;
    private const int Even = 3;
    private const int Picture = 4;
    private const int Use = 1000;

    public SkinRampField()
    {
        AddThemeConstantOverride("separation", 6);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddChild(_bar);
        var col = new VBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        col.AddThemeConstantOverride("separation", 0);
        col.AddChild(_menu);
        _link.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(_link);
        AddChild(col);
        _bar.Changed += r => Changed?.Invoke(Json(r), r);
        _menu.AboutToPopup += BuildMenu;
        _menu.GetPopup().IdPressed += id => Menu((int)id);
    }

    public void Show(JsonNode node, SkinRamp shown, SkinRampEditor.Look look, SkinEditContext ctx, string tickKey)
    {
        _ctx = ctx;
        _tickKey = tickKey;
        // A string starting with '@' is a link to a library palette; the stored name drops the
        // '@'. Any other node, including a plain string, leaves the ramp unlinked.
        _linked = node is JsonValue v && v.TryGetValue<string>(out var s) && s.StartsWith('@') ? s[1..] : null;
        _bar.Style = look;
        _bar.Ramp = shown;
        _bar.LockColours = _linked != null;
        // A linked hard or steps ramp can still move its cuts; only a smooth one takes its places
        // from the palette.
        _bar.LockPlaces = _linked != null && look == SkinRampEditor.Look.Smooth;
        _link.Text = _linked != null ? "from " + _linked : "";
        _link.TooltipText = _linked != null ? $"The library's {_linked} palette. Change it in Palettes (every skin using it changes), or Unlink it to change it here only." : "";
        _link.MouseFilter = MouseFilterEnum.Stop;
        _link.Visible = _linked != null;
        // Registered under the tick key every time it is shown, so a later Show with another
        // context replaces the last one.
        ctx.Register(tickKey, _bar);
    }

    // The ramp as it is written on disk: its name, its plain colours, or the whole smooth ramp.
    private JsonNode Json(SkinRamp r)
    {
        // A linked ramp is always written as its '@' name, whatever the bar holds, so edits to it
        // never reach the file.
        if (_linked != null) return JsonValue.Create("@" + _linked)!;
        if (_bar.Style != SkinRampEditor.Look.Smooth) return SkinControls.Plain(r.Colours);
        return r.ToJson();
    }

    public void SaveToLibrary() => Menu(Save);

    private void BuildMenu()
    {
        var p = _menu.GetPopup(); p.Clear();
        // Names are snapshotted here because menu ids are indexes into this list; Menu reads the
        // same list, so it must not change between the popup and the click.
        _names = _ctx.Palettes.Keys.ToList();
        if (_names.Count > 0)
        {
            p.AddSeparator("Use a palette from the library");
            for (int i = 0; i < _names.Count; i++)
            {
                p.AddIconItem(SkinControls.Strip(_ctx.Palettes[_names[i]], 64, 14), _names[i], Use + i);
                // The palette already linked stays listed but cannot be picked again.
                if (_names[i] == _linked) p.SetItemDisabled(p.ItemCount - 1, true);
            }
            p.AddSeparator();
        }
        p.AddItem("Save as a new palette…", Save);
        if (_linked != null) p.AddItem("Unlink (change it here only)", Unlink);
        else
        {
            p.AddItem(_bar.Style == SkinRampEditor.Look.Hard ? "Even out the cuts" : "Even out the colours", Even);
            p.AddItem("Colours from a picture…", Picture);
            // Steps are always even, so evening them would do nothing.
            if (_bar.Style == SkinRampEditor.Look.Steps) p.SetItemDisabled(p.GetItemIndex(Even), true);
        }
    }

    // The same changes are made copy at a time, and they become the new colours.
    private void Menu(int id)
    {
        var before = _bar.Ramp;
        // Ids from Use upward are palette picks; the upper bound drops an id from a menu built
        // before the library shrank.
        if (id >= Use && id - Use < _names.Count)
        {
            _linked = _names[id - Use];
            Show(JsonValue.Create("@" + _linked)!,
                Places(_ctx.Palettes[_linked].Colours, _ctx.Palettes[_linked]), _bar.Style, _ctx, _tickKey);
            // Show sets the link but does not raise Changed, so it is raised here with the '@'
            // name.
            Changed?.Invoke(Json(_bar.Ramp), _bar.Ramp);
            return;
        }
        switch (id)
        {
            case Save:
                // Only a smooth ramp is saved with its own places; any other is spread evenly.
                _ctx.SavePalette(_bar.Style == SkinRampEditor.Look.Smooth ? before
                    : SkinRamp.Even(before.Colours), n =>
                {
                    // The link is made only once the library has taken the palette and given back
                    // its name; if saving is cancelled and the callback never runs, the ramp stays
                    // unlinked.
                    _linked = n;
                    _bar.LockColours = true;
                    _bar.LockPlaces = _bar.Style == SkinRampEditor.Look.Smooth;
                    _link.Text = "from " + n;
                    _link.Visible = true;
                    Changed?.Invoke(Json(_bar.Ramp), _bar.Ramp);
                });
                break;
            case Unlink:
                _linked = null; _bar.LockColours = _bar.LockPlaces = false;
                _link.Visible = false;
                Changed?.Invoke(Json(before), before);
                break;
            case Even:
                // Hard cuts start at 0 and step by 1/length, so none lands at 1; with 4 colours
                // they are 0, 0.25, 0.5, 0.75.
                var n = _bar.Style == SkinRampEditor.Look.Hard
                    ? new SkinRamp(before.Colours, Enumerable.Range(0, before.Length)
                        .Select(i => System.Math.Round((double)i / before.Length, 3)).ToArray())
                    : SkinRamp.Even(before.Colours);
                _bar.Ramp = n; Changed?.Invoke(Json(n), n);
                break;
            case Picture:
                // Its own places, so it reads hard or smooth as the place underneath does.
                _ctx.FromPicture(System.Math.Max(3, before.Length), c =>
                {
                    var ramp = Places(c, null); _bar.Ramp = ramp;
                    Changed?.Invoke(Json(ramp), ramp);
                });
                break;
        }
    }

    // Hard keeps the places the author chose and smooth spreads evenly; a colour changes nothing
    // but itself.
    private SkinRamp Places(uint[] colours, SkinRamp? from) => _bar.Style switch
    {
        SkinRampEditor.Look.Hard => colours.Length == _bar.Ramp.Length
            ? new SkinRamp(colours, _bar.Ramp.At.ToArray())
            // A different count: the first stays at the start and the rest spread from 0.3 to 0.9.
            : new SkinRamp(colours, Enumerable.Range(0, colours.Length)
                .Select(i => i == 0 ? 0.0 : System.Math.Round(0.3 + 0.6 * (i - 1) / System.Math.Max(1, colours.Length - 2), 3)).ToArray()),
        SkinRampEditor.Look.Steps => SkinRamp.Even(colours),
        _ => from ?? SkinRamp.Even(colours),
    };
}
