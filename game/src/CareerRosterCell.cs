/*
 * Draws one roster cell for a species and turns left clicks into pick or choose events. On ready
 * it loads the portrait and the name text once. Every redraw then paints the selection or hover
 * wash, the framed face, the portrait, one pip per type and the name, shrinking the name's font
 * size until it fits. The Selected and Dim setters queue a redraw only when the value changes.
 * Each draw clears and refills the drawn-words list, so it holds only the latest draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// One roster cell, drawn whole in one pass: frame, portrait, type pips and name.
/// Its text is also handed on through <see cref="IDrawnWords"/>, with the size it
/// was drawn at.
/// </summary>
public partial class CareerRosterCell : Control, IDrawnWords
{
    // One roster cell, drawn whole. The cell is a little larger when the player has
    // turned text up.
    private const int NameSize = 15;
    private const int FrameWidth = 88;
    /// <summary>
    /// The cell grows only when the text floor is above the name size of 15, which gives room to
    /// larger names.
    /// </summary>
    public static int CellWidth =>
        CareerTheme.TextFloor > NameSize ? 116 : 92;
    public static int CellHeight =>
        CareerTheme.TextFloor > NameSize ? 118 : 112;

    /// <summary>A single click on a cell that is not selected.</summary>
    public event Action<CareerRosterCell> Picked;

    /// <summary>A double-click, or a click on the cell already selected.</summary>
    public event Action<CareerRosterCell> Chosen;

    public Species Species;
    public Godot.Color Frame = Colors.Gray;

    private bool _hover;
    private bool _selected;
    private bool _dim;
    private Texture2D _portrait;

    public bool Selected
    {
        get => _selected;
        set { if (_selected != value) { _selected = value; QueueRedraw(); } }
    }

    /// <summary>Drawn faded, and its name is not reported as drawn.</summary>
    public bool Dim
    {
        get => _dim;
        set { if (_dim != value) { _dim = value; QueueRedraw(); } }
    }

    public override void _Ready()
    {
        // Size is read only here, so a later change of the text floor does not resize an existing
        // cell, though the drawing uses the new width.
        CustomMinimumSize = new Vector2(CellWidth, CellHeight);
        // Pass lets mouse events the cell does not accept, such as the wheel, go on to the parent
        // scroll container.
        MouseFilter = MouseFilterEnum.Pass;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        TextureFilter = TextureFilterEnum.Nearest;
        _portrait = CareerArt.Portrait(Species);
        _name = CareerSetupText.Name(Species, CareerTheme.LabelSemi);
        MouseEntered += () => { _hover = true; QueueRedraw(); };
        MouseExited += () => { _hover = false; QueueRedraw(); };
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only a left-button press counts; releases, other buttons and motion fall through
        // unaccepted.
        if (e is not InputEventMouseButton b || !b.Pressed || b.ButtonIndex != MouseButton.Left)
        {
            return;
        }
        // A click on the cell already selected acts like a double-click, so a second single click
        // confirms the choice.
        if (b.DoubleClick || _selected) Chosen?.Invoke(this);
        else Picked?.Invoke(this);
        AcceptEvent();
    }

    public override void _Draw()
    {
        float veil = _dim ? 0.35f : 1f;
        // The 88-wide face is centred: in a 92-wide cell it starts at x=2, in a 116-wide cell at
        // x=14; it is 86 high from y=2.
        Rect2 r = new((CellWidth - FrameWidth) / 2, 2, FrameWidth, 86);
        if (_selected)
        {
            Godot.StyleBoxFlat wash = new()
            {
                BgColor = CareerTheme.AccentFill,
                AntiAliasing = true,
                ShadowColor = CareerTheme.Accent with { A = 0.55f },
                ShadowSize = 8,
            };
            wash.SetCornerRadiusAll(12);
            DrawStyleBox(wash, new Rect2(0, 0, CellWidth, CellHeight));
        }
        else if (_hover)
        {
            Godot.StyleBoxFlat wash = new()
            {
                BgColor = CareerTheme.Accent with { A = 0.16f },
                AntiAliasing = true,
            };
            wash.SetCornerRadiusAll(12);
            DrawStyleBox(wash, new Rect2(0, 0, CellWidth, CellHeight));
        }
        Godot.StyleBoxFlat face = new()
        {
            BgColor = CareerTheme.Inset with { A = veil },
            BorderColor = Frame with { A = veil },
            AntiAliasing = true,
        };
        face.SetBorderWidthAll(3);
        face.SetCornerRadiusAll(9);
        DrawStyleBox(face, r);
        if (_portrait is not null)
        {
            // Takes the 38x38 region at (1,1) of the portrait and draws it doubled to 76x76 inside
            // the 4-pixel inset; nearest filtering keeps the pixels sharp.
            DrawTextureRectRegion(_portrait,
                new Rect2(r.Position.X + 4, r.Position.Y + 4, 76, 76),
                new Rect2(1, 1, 38, 38), new Color(1, 1, 1, veil));
        }
        string[] types = Species.Types;
        // Pips split the inner width of 80 evenly, so two types give two 40-wide bars near the
        // bottom of the face.
        float pipW = (r.Size.X - 8) / types.Length;
        for (int i = 0; i < types.Length; i++)
        {
            DrawRect(new Rect2(r.Position.X + 4 + i * pipW, r.End.Y - 9, pipW, 5),
                CareerTheme.TypeColor(types[i]) with { A = veil });
        }
        Godot.Font f = CareerTheme.LabelSemi;
        // The floor is never below 11, even if the theme's text floor is smaller.
        int floor = Mathf.Max(11, CareerTheme.TextFloor);
        // Start at 15, or at the floor if that is larger, then shrink one step at a time until the
        // name fits in the cell width less 4, never going below the floor.
        int size = Mathf.Max(NameSize, floor);
        while (size > floor && f.GetStringSize(_name, fontSize: size).X > CellWidth - 4) size--;
        Color shown = _selected ? CareerTheme.OnAccent : CareerTheme.Ink;
        // The baseline centres the name vertically in the strip from y=90 to the cell's bottom,
        // using the font's ascent and descent at the chosen size.
        DrawString(f, new Vector2(0, 90 + (CellHeight - 90 + f.GetAscent(size) - f.GetDescent(size)) / 2f),
            _name, HorizontalAlignment.Center, CellWidth, size, shown with { A = veil });
        _drawn.Clear();
        // Recorded only while measuring is on and the cell is not dimmed, with the size actually
        // used after shrinking.
        if (CareerMeasure.On && !_dim) _drawn.Add((_name, size));
    }

    private readonly List<(string Text, int Size)> _drawn = new();
    /// <summary>
    /// Empty until _Ready sets it from the species and the font.
    /// </summary>
    private string _name = "";
    public IReadOnlyList<(string Text, int Size)> Drawn => _drawn;
}
