/*
 * Shows a mark's glyph rows as a clickable grid of square cells and raises Changed whenever a
 * click or Resize edits them. Setting Pixels pads every row to the widest with '.' and sizes the
 * control to fit, and Resize crops or pads to a given shape through that setter. Each left click
 * moves one cell to its next glyph, and _Draw maps glyphs to Colours.
 */
using Godot;
using TorsaTec.Design.Skins;

namespace TorsaTec.Game.Designer;

/// A mark's cells, clickable: clear to colour 1 to colour 2 and back. Glyph '1' is the first
/// colour, '2' the second, '.' a clear cell.
public partial class SkinMarkGrid : Control
{
    public const int Cell = 18;
    string[] _pixels = new[] { "1" };
    uint[] _colours = { 0xFFFFFF };

    public SkinMarkGrid()
    {
        MouseFilter = MouseFilterEnum.Stop;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;   // no gap under the last row
        TooltipText = "Click a square: colour 1, colour 2, clear";
    }
    public string[] Pixels
    {
        get => _pixels;
        set
        {
            // Width is at least 1, so the rows {"1", "12."} give w = 3, become {"1..", "12."}, and
            // set a 55 by 37 minimum size; the extra pixel leaves room for the last outline.
            int w = Math.Max(1, value.DefaultIfEmpty("").Max(r => r.Length));
            _pixels = value.Length == 0 ? new[] { "." }
                : value.Select(r => r.PadRight(w, '.')).ToArray();
            CustomMinimumSize = new Vector2(w * Cell + 1, _pixels.Length * Cell + 1);
            QueueRedraw();
        }
    }

    public event System.Action<string[]>? Changed;

    public void Resize(int w, int h)
    {
        var src = _pixels;
        _pixels = Enumerable.Range(0, h)
            .Select(y => y < src.Length ? src[y] : "")
            .Select(r => (r.Length > w ? r[..w] : r).PadRight(w, '.')).ToArray();
        Pixels = _pixels;
        Changed?.Invoke(_pixels);
    }
    public uint[] Colours { get => _colours; set { _colours = value; QueueRedraw(); } }

    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } m) return;
        int x = (int)(m.Position.X / Cell), y = (int)(m.Position.Y / Cell);
        if (y < 0 || y >= _pixels.Length || x < 0 || x >= _pixels[y].Length) return;
        // A glyph other than '.' or '1' goes back to clear.
        char next = _pixels[y][x] switch { '.' => '1', '1' => '2', _ => '.' };
        var row = _pixels[y].ToCharArray();
        row[x] = next;
        _pixels[y] = new string(row);
        QueueRedraw();
        // Listeners get the grid's own array, which later clicks change in place.
        Changed?.Invoke(_pixels);
        AcceptEvent();
    }

    public override void _Draw()
    {
        for (int y = 0; y < _pixels.Length; y++)
            for (int x = 0; x < _pixels[y].Length; x++)
            {
                var rect = new Rect2(x * Cell, y * Cell, Cell, Cell);
                char g = _pixels[y][x];
                // The glyph's index is capped at the last colour, so '2' with a single colour
                // draws colour 1.
                DrawRect(rect, g == '.'
                    ? ((x + y) % 2 == 0 ? new Color(0.22f, 0.24f, 0.30f) : new Color(0.27f, 0.29f, 0.35f))
                    : SkinControls.Colour(_colours[Math.Min(g - '1', _colours.Length - 1)]));
                DrawRect(rect, new Color(0, 0, 0, 0.35f), false, 1f);
            }
    }
}
