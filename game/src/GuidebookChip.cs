using Godot;

namespace TorsaTec.Game;

/// <summary>
/// One keyword in the Guidebook: a tag in the index, or a pill in a page's links. Drawn at
/// <see cref="Drawn"/> pixels high inside a tap area <see cref="Tall"/> high; a locked one is
/// muted behind a lock, a new one carries the NEW mark, the selected one is filled.
/// </summary>
public partial class GuidebookChip : Button
{
    public string Id = "";
    public bool Pill;
    public int FontSize = 17;
    public int Drawn = 38;
    public int Tall = 38;
    public Color? Ink;

    private bool _locked, _new, _selected;

    public bool Locked { get => _locked; set { _locked = value; Paint(); } }
    public bool New { get => _new; set { _new = value; Paint(); } }
    public bool Selected { get => _selected; set { _selected = value; Paint(); } }

    public override void _Ready()
    {
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        CustomMinimumSize = new Vector2(0, Tall);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        AddThemeFontOverride("font", MenuStyle.Tracked(MenuStyle.Label, 1));
        AddThemeFontSizeOverride("font_size", FontSize);
        var ring = new StyleBoxFlat { DrawCenter = false, BorderColor = MenuStyle.Skin.Accent, AntiAliasing = true };
        ring.SetBorderWidthAll(2);
        ring.SetCornerRadiusAll(Pill ? Drawn / 2 + 2 : 10);
        ring.ExpandMarginTop = ring.ExpandMarginBottom = 2 - (Tall - Drawn) / 2f;
        ring.ExpandMarginLeft = ring.ExpandMarginRight = 2;
        AddThemeStyleboxOverride("focus", ring);
        Paint();
    }

    private void Paint()
    {
        if (!IsInsideTree()) return;
        var skin = MenuStyle.Skin;
        Text = GameText.Term(Id) + (_new ? "  " + GameText.Get("guide.book.new").ToUpperInvariant() : "");
        Icon = _locked ? MenuStyle.Icon("lock") : null;
        var recess = skin.Light ? skin.Inset : skin.FrameMid;
        var fill = _selected ? MenuStyle.AccentFill : recess;
        // The box is drawn shorter than the tap area by the same amount above and below.
        StyleBoxFlat Box(Color c)
        {
            var b = KeywordLook.Box(c, Pill ? Drawn / 2 : 10, Pill ? 14 : 12, 0);
            b.ExpandMarginTop = b.ExpandMarginBottom = -(Tall - Drawn) / 2f;
            return b;
        }
        AddThemeStyleboxOverride("normal", Box(fill));
        AddThemeStyleboxOverride("hover", Box(_selected ? fill : recess.Lerp(skin.Accent, 0.15f)));
        AddThemeStyleboxOverride("pressed", Box(MenuStyle.AccentFill));
        AddThemeStyleboxOverride("hover_pressed", Box(MenuStyle.AccentFill));
        var ink = _selected ? skin.OnAccent : _locked ? skin.Muted : Ink ?? skin.Ink;
        foreach (var have in new[] { "font_color", "font_hover_color", "font_focus_color", "icon_normal_color", "icon_hover_color", "icon_focus_color" })
            AddThemeColorOverride(have, ink);
        AddThemeColorOverride("font_pressed_color", skin.OnAccent);
        AddThemeColorOverride("font_hover_pressed_color", skin.OnAccent);
    }
}
