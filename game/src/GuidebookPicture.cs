using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A Guidebook card's picture: its layers drawn over one another in a square well ringed in the
/// keyword's colour. A locked card shows the same picture as a dark silhouette. Layers with no art
/// of their own (stats, grades, phases...) are drawn as their word on a chip.
/// </summary>
public partial class GuidebookPicture : PanelContainer
{
    public IReadOnlyList<PictureLayer> Layers = [];
    public Color Edge = Colors.White;
    public bool Locked;
    public float Side = 128;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(Side, Side);
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        var box = new StyleBoxFlat { BgColor = MenuStyle.Inset, BorderColor = Edge, AntiAliasing = true };
        box.SetBorderWidthAll(3);
        box.SetCornerRadiusAll(14);
        AddThemeStyleboxOverride("panel", box);
        // Every layer fills the same square, one over the other.
        var stack = new Control { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(Side, Side) };
        if (Locked) stack.Modulate = new Color(0, 0, 0, 0.6f);
        AddChild(stack);
        var size = (int)(Side * 0.8f);
        foreach (var layer in Layers)
        {
            var art = Layer(layer, size);
            if (art == null) continue;
            var centre = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
            centre.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            centre.AddChild(art);
            stack.AddChild(centre);
        }
    }

    private static Control Layer(PictureLayer layer, int size)
    {
        switch (layer.Kind)
        {
            case "mon" or "rival":
                return GameContent.LoadPack().FindSpecies(layer.Arg) is { } species ? MenuStyle.Portrait(species, size) : null;
            case "group":
                var row = MenuStyle.HBox(2);
                var each = GuidebookIndex.GroupSpecies(layer);
                foreach (var key in each)
                    if (GameContent.LoadPack().FindSpecies(key) is { } one)
                        row.AddChild(MenuStyle.Portrait(one, size / System.Math.Max(1, each.Length)));
                return row;
            case "icon":
                return MenuStyle.HasIcon(layer.Arg) ? MenuStyle.IconRect(layer.Arg, MenuStyle.Ink, size / 2f) : null;
            case "tex":
                return GameContent.Texture(layer.Arg) is { } texture
                    ? new TextureRect
                    {
                        Texture = texture, CustomMinimumSize = new Vector2(size, size),
                        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                        TextureFilter = TextureFilterEnum.Nearest, MouseFilter = MouseFilterEnum.Ignore,
                    }
                    : null;
            case "fx":
                return null;
            default:
                return MenuStyle.Chip((layer.Arg.Length > 0 ? layer.Arg : layer.Kind).ToUpperInvariant(), MenuStyle.Mid, MenuStyle.Ink, 14);
        }
    }
}
