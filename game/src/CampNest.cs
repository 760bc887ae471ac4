/*
 * Draws two pixel-art camp props with Godot's custom drawing: a striped stall topped by item
 * icons, and an egg resting in a straw nest. CampStall loads its icon textures once in _Ready,
 * then paints the stall and icons in _Draw. CampNest's Crack, Wobble and Hatched setters store the
 * value and queue a redraw, so each repaint reads the latest fields. Its _Draw paints the straw,
 * stops there if hatched, and otherwise rotates about the nest point to draw either a per-species
 * tile or a built-in shell.
 */
using System.Linq;
using Godot;

namespace TorsaTec.Game;

public partial class CampStall : Node2D
{
    private static readonly string[]
        Wares = { "Herb_Blue", "Berry_Oran", "Claw_White", "Belt_White", "Crown_Yellow" };

    /// <summary>
    /// Starts empty so a _Draw that runs before _Ready draws no icons.
    /// </summary>
    private Texture2D[] _icons = System.Array.Empty<Texture2D>();

    public override void _Ready() =>
        _icons = Wares.Select(w => GD.Load<Texture2D>("res://content/tiles/items/" + w + ".png"))
            .ToArray();

    public override void _Draw()
    {
        var k = 2; //cell
        // With k = 2 the box spans x -60 to 60 and y -8 to 16, so it is centred horizontally on
        // the node.
        var box = new Rect2(-30 * k, -4 * k, 60 * k, 12 * k);
        DrawRect(box.Grow(k), new Color("5a2d1e"));
        // Ten stripes of 6k = 12 px exactly fill the 120 px box, starting red at s = 0.
        for (var s = 0; s < 10; s++)
        {
            DrawRect(
                new Rect2(box.Position.X + s * 6 * k, box.Position.Y, 6 * k, box.Size.Y),
                s % 2 == 0 ? new Color("d8443a") : new Color("f2e6c8"));
        }

        for (var i = 0; i < _icons.Length; i++)
        {
            var icon = _icons[i];
            // Skips a texture that failed to load instead of stopping the rest.
            if (icon == null)
            {
                continue;
            }

            // Icons sit 11.5k = 23 px apart and are 32 px square, so they overlap, and they rise
            // 12 px above the box top.
            DrawTextureRect(
                icon,
                new Rect2(box.Position.X + (2 + i * 11.5f) * k, box.Position.Y - 6 * k, 16 * k,
                    16 * k),
                false);
        }
    }
}

public partial class CampNest : Control
{
    // How cracked the shell already is, 0 (whole) to 1 (breaking open).
    private float _crack;

    private bool _hatched;

    // Which way the shell is rocked, -1 to 1.
    private float _wobble;

    public EggLook Look = new EggLook(-1, new Color("6fbf4a"));

    public float Crack
    {
        get => _crack;
        set
        {
            _crack = value;
            QueueRedraw();
        }
    }

    public float Wobble
    {
        get => _wobble;
        set
        {
            _wobble = value;
            QueueRedraw();
        }
    }

    public bool Hatched
    {
        get => _hatched;
        set
        {
            _hatched = value;
            QueueRedraw();
        }
    }

    public override void _Ready()
    {
        // Clicks are passed on to the screen behind the egg.
        MouseFilter = MouseFilterEnum.Pass;

        // Pixel art stays crisp at any scale.
        TextureFilter = TextureFilterEnum.Nearest;
        // A fixed 48x48 area that all the drawing coordinates below assume.
        var side = new Vector2(48, 48);
        Size = side;
        CustomMinimumSize = side;
    }

    public override void _Draw()
    {
        // The straw mound it rests in, under the shell (2x2 pixels).
        var straw = new Color("c9a253");
        var strawDark = straw.Darkened(0.3f);
        var strawLight = straw.Lightened(0.25f);
        // Faint shadow strip under the nest.
        DrawRect(new Rect2(4, 42, 40, 4), new Color(0, 0, 0, 0.18f));
        for (var row = 0; row < 5; row += 1)
        for (var col = 0; col < 22; col += 1)
        {
            // Keeps only cells inside an ellipse centred on column 10.5 and row 2; for example,
            // column 0 in row 0 gives 0.90 + 0.59 > 1 and is skipped.
            var x = (col - 10.5f) / 11f;
            var rim = (row - 2f) / 2.6f;
            if (x * x + rim * rim > 1)
            {
                continue;
            }

            Color tone;
            // The tone follows from column and row alone, so the straw pattern stays the same on
            // every redraw.
            if (row == 0 || (col + row * 3) % 5 == 0)
            {
                tone = strawLight;
            }
            else
            {
                tone = (col * 7 + row) % 4 == 0 ? strawDark : straw;
            }

            DrawRect(new Rect2(2 + col * 2, 34 + row * 2, 2, 2), tone);
        }

        // A hatched nest shows only the empty straw.
        if (_hatched)
        {
            return;
        }

        // Then the shell, tilted in steps by the wobble.
        var tilt = Mathf.Abs(_wobble) < 0.12f ? 0
            : Mathf.Sign(_wobble) * (Mathf.Abs(_wobble) < 0.3f ? 0.2f : 0.38f);
        // Pivots about the nest's centre (24, 40), so later coordinates are relative to it; the
        // transform must be reset before each return or it stays applied.
        DrawSetTransform(new Vector2(24, 40), tilt, Vector2.One);

        // An egg with species in mind is a real per-species tile.
        if (Look.Cell >= 0)
        {
            var art = CareerEggArt.Small;
            if (art != null)
            {
                CareerEggArt.Draw(this, art, Look.Cell,
                    new Vector2(-art.Cell.X, -(art.Pad + art.Egg.Y) * 2), 2, _crack, false);
                DrawSetTransform(Vector2.Zero);
                return;
            }
        }

        var shell = CareerEggLook.Shell;
        var shade = shell.Darkened(0.14f);
        var outline = new Color("3a3426");

        // An egg shape on a 14x18 grid, wider below than above.
        bool In(int x, int y)
        {
            if (x < 0 || y < 0 || x >= 14 || y >= 18)
            {
                return false;
            }

            // The top half uses a vertical radius of 10 rows and the bottom half 7.5, around
            // centre (6.5, 10.5).
            const float cx = 6.5f, top = 10.5f;
            var ry = y < top ? 10f : 7.5f;
            var xx = (x - cx) / 6.9f;
            var yy = (y - top) / ry;
            return xx * xx + yy * yy <= 1;
        }

        var cells = new (int x, int y)[]
        {
            (1, 8), (2, 7), (3, 6), (4, 7), (5, 8), (6, 7), (7, 6), (8, 7), (9, 8), (10, 7),
            (11, 6), (12, 7)
        };

        // Cracked pixels come from ceil(crack x 12), held between 3 and 12: 0.1 gives 3, 0.5 gives
        // 6, 1 gives 12.
        var cracks = _crack <= 0.01f
            ? 0
            : Mathf.Clamp((int)Mathf.Ceil(_crack * cells.Length), 3, cells.Length);
        for (var y = 0; y < 18; y += 1)
        for (var x = 0; x < 14; x += 1)
        {
            if (!In(x, y))
            {
                continue;
            }

            // A cell with any of its four neighbours outside the shape becomes outline; In
            // returning false off the grid makes the border cells edges.
            var edge = !In(x - 1, y) || !In(x + 1, y) || !In(x, y - 1) || !In(x, y + 1);
            var tone = edge ? outline :
                x - 6.5f + (y - 10.5f) * 0.6f > 3.2f ? shade : shell;
            if (!edge && (x == 4 && y >= 4 && y <= 5 || x == 5 && y == 4))
            {
                tone = Colors.White;
            }

            // Spots apply only to inner cells, so the outline stays intact.
            if (!edge && ((x == 3 || x == 4) && y >= 9 && y <= 10 ||
                          x == 8 && y >= 12 && y <= 13 ||
                          x == 9 && (y >= 4 && y <= 5 || y == 12) ||
                          x == 10 && y == 4 || (x == 6 || x == 7) && y == 15))
            {
                tone = Look.Spots;
            }

            // The first cracks entries of the zigzag are painted in outline colour.
            for (var i = 0; i < cracks; i += 1)
            {
                var (bx, by) = cells[i];
                if (bx == x && by == y)
                {
                    tone = outline;
                }
            }

            // The 28x36 px shell spans x -14 to 14 and y -36 to 0, so its bottom rests on the
            // pivot.
            DrawRect(new Rect2(-14 + x * 2, -36 + y * 2, 2, 2), tone);
        }

        DrawSetTransform(Vector2.Zero);
    }
}
