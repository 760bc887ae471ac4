/*
 * Animates a cutaway for the two species listed in Looks, in a close view and a stage view, with
 * each frame computed from the time t. Load runs first. It finds the rightmost solid pixel in the
 * middle rows of each sprite frame, erases a box of pixels around it into a bare copy, and takes
 * whisker colours from the erased pixels. Bake renders the static sky, houses, clouds, lawn and
 * fence layers to textures for a given cell size, and the two Paint methods draw those textures
 * plus the moving parts for time t. Every random layout is seeded, so repeated calls with the same
 * t draw the same picture. Cues and both Paint methods read _look and the tip table, so Load must
 * succeed before them, and Bake must run before painting.
 */
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

public sealed class WhiskersScene : CutawayScene
{
    /// <summary>
    /// A new array is built on each read, and one entry depends on _look.Curls, so this is only
    /// valid after Load has set _look. Curly looks get a step sound 0.30 s after the second hop,
    /// when Pose drops the creature into the basket; the others get a wind sound at Gust, when the
    /// sock starts to fly.
    /// </summary>
    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.04f, "DUN_Tailwind", 0.3f),
        CutawayCue.Sound(Comes, "DUN_Tile_Step", 0.4f),
        CutawayCue.Sound(0.41f, "DUN_Hit_Neutral", 0.9f),
        CutawayCue.Sound(0.45f, "DUN_Bounced", 0.85f),
        CutawayCue.Cry(Bump + 0.12f, 0.75f),
        CutawayCue.Sound(0.62f, "DUN_Confused", 0.55f),
        CutawayCue.Sound(0.78f, "DUN_Speed_Down", 0.7f),
        CutawayCue.Sound(Hops[0] - 0.05f, "DUN_Bounced", 0.45f),
        CutawayCue.Sound(Hops[1] - 0.05f, "DUN_Bounced", 0.45f),
        CutawayCue.Sound(1.79f, "DUN_Speed_Down", 0.45f),
        _look.Curls ? CutawayCue.Sound(Hops[1] + 0.30f, "DUN_Tile_Step", 0.7f) : CutawayCue.Sound(Gust, "DUN_Tailwind", 0.5f),
        CutawayCue.Sound(Hops[2] - 0.05f, "DUN_Bounced", 0.45f),
        CutawayCue.Sound(3.00f, "DUN_Confused", 0.35f),
    };

    /// <summary>
    /// Times in seconds on the cutaway clock. Comes is when the runner enters the close view, Bump
    /// is the impact, LeapTime is the runner's jump after it, Gust starts the stage wind pulse, and
    /// HopTime is half the width of each stage leap. Several of these values are also reused as
    /// plain factors further down.
    /// </summary>
    private const float FullSeconds = 3.4f;
    private const float Comes = 0.2f;
    private const float Bump = 0.42f;
    private const float LeapTime = 0.34f;
    private const float Gust = 1.98f;
    private const float HopTime = 0.16f;
    /// <summary>
    /// Stage positions in pixels, measured from the stage layout origin _o2. Start is the
    /// creature's x when the stage begins. Rail, BoardFoot, Path, Ground and Eaves are rows under
    /// that origin.
    /// </summary>
    private const float Start = 108.0f;
    private const int Rail = 100;
    private const int BoardFoot = 124;
    private const int Path = 146;
    private const int Ground = 84;
    private const int Eaves = 32;
    /// <summary>
    /// PanMost matches the 24 that Pan multiplies its ease by. The stage textures are widened by
    /// this much so the front layer, which moves by the full pan, never shows its right edge.
    /// </summary>
    private const int PanMost = 24;
    /// <summary>
    /// Parallax factors: the back texture moves at 0.45 of the pan and the washing line at 0.7,
    /// while the front layer moves at the full pan.
    /// </summary>
    private const float BackRate = 0.45f;
    private const float LineRate = 0.7f;
    private const int BasketX = 140;
    private const int BasketY = 115;
    private const int Duck = 6;
    /// <summary>
    /// Frame index on the Strike sheet drawn at the impact point.
    /// </summary>
    private const int Spark = 21;
    /// <summary>
    /// Times of the three stage leaps. Each one drives a runner, a wobble in Pose and a bounce cue.
    /// </summary>
    private static readonly float[] Hops = { 1.30f, 1.78f, 2.38f };
    private static readonly MoveSheet Status = new("PRAS-Status");
    private static readonly MoveSheet Strike = new("PRAS-Strike");

    /// <summary>
    /// Keyed by species. Load fails for any species missing here, so only these two entries can
    /// play.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["rattata"] = new Look(10, true, 14, 3, 2, 3, new[] { -1, 2, 5 }, 18.0f),
        ["raticate"] = new Look(8, false, 15, 8, 3, 13, new[] { 0, 5, 10 }, 15.0f),
    };
    /// <summary>
    /// Set only by a successful Load. Almost every drawing method reads it.
    /// </summary>
    private Look _look;
    /// <summary>
    /// A copy of the sprite with the whisker box made transparent, so procedural whiskers can be
    /// drawn in its place.
    /// </summary>
    private BattleSprite _bare;

    /// <summary>
    /// Returns false, leaving the scene unset, when the species has no Look or either effect sheet
    /// is missing.
    /// </summary>
    protected override bool Load()
    {
        if (!Looks.TryGetValue(Species, out Look? look) || Status.Sheet == null || Strike.Sheet == null)
        {
            return false;
        }
        _look = look;

        // For each frame, finds the rightmost solid pixel in the rows from 30% to 66% of the
        // bounding box height, starting from the box centre. The inner scan runs leftward from the
        // right edge and stops at the first solid pixel still right of the current tip, so the tip
        // only moves right. A tie keeps the earlier, higher row. If no solid pixel lies right of
        // the centre, the tip stays at the centre.
        _tips = new Vector2I[Sprite.Count];
        for (int f = 0; f < Sprite.Count; f++)
        {
            Rect2 box = Sprite.Bounds(f);
            var tip = new Vector2I((int)box.GetCenter().X, (int)box.GetCenter().Y);
            for (int y = (int)(box.Position.Y + box.Size.Y * 0.30f); y <= (int)(box.Position.Y + box.Size.Y * 0.66f); y++)
            {
                for (int x = (int)box.End.X; x > tip.X; x--)
                {
                    if (Sprite.Solid(f, x, y))
                    {
                        tip = new Vector2I(x, y);
                        break;
                    }
                }
            }
            _tips[f] = tip;
        }
        var counts = new Dictionary<uint, int>();
        // Pixels inside the whisker box are counted by colour key and replaced with transparent.
        // Returning null for the other pixels hands them back to Painted unchanged.
        _bare = Sprite.Painted((f, p, c) => { if (!Whisker(f, p)) return null; counts[c] = counts.GetValueOrDefault(c) + 1; return Colors.Transparent; });
        var then = new List<(Color color, int n)>();
        foreach (var (c, n) in counts)
        {
            // Reads the key's low 24 bits as red, green and blue bytes.
            Color color = Color.Color8((byte)(c >> 16), (byte)((c >> 8) & 255), (byte)(c & 255));
            // Dull or dark colours, such as outlines, are dropped so they cannot be chosen as the
            // whisker tint.
            if (color.S > 0.25f && color.V > 0.2f)
            {
                then.Add((color, n));
            }
        }
        // Keeps the three most frequent erased colours that pass the filter.
        then.Sort((a, b) => b.n.CompareTo(a.n));
        if (then.Count > 3)
        {
            then.RemoveRange(3, then.Count - 3);
        }

        // Fallback when no erased colour qualifies: the sprite's lightest colour, with a rim mixed
        // 60% toward black.
        _whisker = Sprite.Lightest;
        _whiskerEdge = SignatureArt.Mix(_whisker, Colors.Black, 0.6f);
        if (then.Count > 0)
        {
            // Among the kept colours, the brightest becomes the strand and the darkest becomes its
            // one-pixel shadow. With three candidates the middle one is ignored.
            then.Sort((a, b) => b.color.Luminance.CompareTo(a.color.Luminance));
            Color tint = then[0].color;
            Color rim = then[^1].color;
            _whisker = tint;
            _whiskerEdge = rim;
            if (then.Count == 1)
            {
                _whiskerEdge = SignatureArt.Mix(_whisker, Colors.Black, 0.5f); // One shade only: a dark rim.
            }
        }

        return true;
    }

    /// <summary>
    /// Whisker strand and shadow colours, chosen in Load.
    /// </summary>
    private Color _whisker, _whiskerEdge;
    /// <summary>
    /// Tip pixel per sprite frame. Whisker, Root and Crown index it with PosMod, so any frame
    /// number wraps into range.
    /// </summary>
    private Vector2I[] _tips = System.Array.Empty<Vector2I>();
    /// <summary>
    /// The three cloud textures baked in Bake and shared by both views.
    /// </summary>
    private ImageTexture[] _clouds = System.Array.Empty<ImageTexture>();

    /// <summary>
    /// Also divides speeds and sizes in Truck and PaintClose, through k8 = 8 / Texel.
    /// </summary>
    public override int CloseTexel => _look.Texel;

    public override Color NameEdge => SignatureArt.Rgb(96, 60, 30);

    /// <summary>
    /// True for pixels right of tip.X − Out and within Above rows over to Below rows under the tip.
    /// The box has no right limit, so everything past the tip in those rows is erased.
    /// </summary>
    private bool Whisker(int frame, Vector2I p)
    {
        Vector2I t = _tips[Mathf.PosMod(frame, _tips.Length)];
        return p.X > t.X - _look.Out && p.Y >= t.Y - _look.Above && p.Y <= t.Y + _look.Below;
    }

    /// <summary>
    /// Bake's results. _v1 is the close view's cell size, _o2 is the stage origin, _width2 and
    /// _height2 are the stage size plus a 4-pixel margin, and the four textures are the static
    /// layers.
    /// </summary>
    private Vector2I _v1;
    private Vector2I _o2; private int _width2, _height2; private ImageTexture? _sky1, _houses1, _back2, _front2;

    /// <summary>
    /// Must run before either Paint method, and again whenever the cell size changes, because every
    /// layer size comes from cells.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        // The close view is 2 pixels larger in each axis than its cells. CloseView's base offset
        // of (1,1) uses that margin to shake without showing an edge.
        int floor = _v1.Y + 2;
        var bake = new SignatureArt.Bake(_v1.X + 2, floor);
        bake.Gradient(0, floor, Sky);
        _sky1 = bake.Texture();

        // The houses strip is about twice the view width plus 40, so PaintClose can scroll it by
        // parallax and wrap it. It fills the lower 84% of the view, with eaves at 20% of the
        // height.
        var b = new SignatureArt.Bake(_v1.X * 2 + 40, (int)(floor * 0.84f));
        Terrace(b, b.Height, (int)(floor * Comes), 1, Linen);
        _houses1 = b.Texture();
        _clouds = new ImageTexture[3];
        // Three clouds of width 26, 40 and 54. Each bake is 6 pixels wider and half as tall plus
        // 4, leaving room for the lobes.
        for (int part = 0; part < 3; part++)
        {
            int width = 26 + 14 * part;
            var cloud = new SignatureArt.Bake(width + 6, width / 2 + 4);
            Cumulus(cloud, 3, cloud.Height - 2, width, 11 + part);
            _clouds[part] = cloud.Texture();
        }

        // The stage layers are wider than the view by PanMost + 8, so they can slide left by the
        // pan.
        int backWidth = _width2 + PanMost + 8;
        int backHeight = _height2;
        int ground = _o2.Y + Ground;
        var back = new SignatureArt.Bake(backWidth, backHeight);
        back.Gradient(0, ground, Sky);
        Terrace(back, ground, _o2.Y + Eaves, 1, Linen);
        back.Gradient(ground, backHeight, LawnDark, Lawn, Lawn);
        for (int x = 0; x < backWidth; x++)
            for (int y = ground; y < backHeight; y++)
            {
                // Speckles the lawn with lighter pixels in diagonal bands where (x/9 + y/3) is a
                // multiple of 4, skipping about half of them by hash.
                if (((x / 9) + (y / 3)) % 4 == 0 && SpeedFx.Hash(x, y) < 0.5f)
                {
                    back.Put(x, y, LawnLit);
                }
            }

        Shrubs(back, ground + 2, 7);
        _back2 = back.Texture();

        var front = new SignatureArt.Bake(backWidth, backHeight);
        int rail = _o2.Y + Rail;
        int board = _o2.Y + BoardFoot;
        // Mows stripes into the front lawn: only every other 12-column band gets light rows, and
        // each band's rows are offset by its index.
        front.Gradient(board, backHeight, LawnDark, Lawn, LawnLit, Lawn);
        for (int x = 0; x < backWidth; x++)
        {
            for (int y = board; y < backHeight; y++)
            {
                if ((x / 12) % 2 == 0 && ((y + x / 12) % 3) == 0)
                {
                    front.Put(x, y, LawnLit);
                }
            }
        }
        for (int x = 0; x < backWidth; x++)
            for (int y = board; y < board + 6; y++)
            {
                // A 6-row strip at the board line: soil with dark flecks where the hash falls
                // below Comes, and a dark lawn row at the bottom.
                front.Put(x, y, y == board + 5 ? LawnDark : SpeedFx.Hash(x, y + 3) < Comes ? WoodGap : Soil);
            }

        // Fixed seed 5, so the flowers and flagstones land in the same places on every bake.
        var random = new System.Random(5);
        for (int x = 2; x < backWidth; x += 3 + random.Next(4))
        {
            Color petal = new[] { SignatureArt.Rgb(250, 230, 90), SignatureArt.Rgb(240, 110, 120), SignatureArt.Rgb(250, 250, 250), SignatureArt.Rgb(200, 140, 230) }[(int)random.Next(4)];
            // Each flower is a green stem pixel with a two-pixel bloom above it, starting 1 to 3
            // rows under the board line.
            int top = board + 1 + random.Next(3);
            front.Put(x, top - 1, HedgeLit);
            front.Put(x, top - 2, petal);
            front.Put(x + 1, top - 2, petal);
        }
        int flagFoot = _o2.Y + Path;
        for (int x = -6; x < backWidth; x += 22 + random.Next(6))
        {
            // A flagstone drawn dark, then lighter 1 row higher and 2 rows shorter, which leaves a
            // dark lower edge.
            front.Oval(x, flagFoot, x + 15, flagFoot + 6, FlagDark);
            front.Oval(x, flagFoot - 1, x + 15, flagFoot + 4, Flag);
        }
        // Drawn last, so the fence covers anything earlier that falls between the rail and the
        // board.
        Fence(front, rail, board, backWidth);
        _front2 = front.Texture();
    }

    /// <summary>
    /// Paints three passes of overlapping ellipses: dark, then shade, then white. Every pass
    /// reseeds with the same seed, so all three use the same lobe radii. Each later pass moves 0.6
    /// px right and 1.2 px up and is 10% smaller, so darker edges remain along the bottom and left.
    /// </summary>
    private static void Cumulus(SignatureArt.Bake bake, float x, int floor, float width, int seed)
    {
        // Lobe count, at least 3. Widths 26, 40 and 54 give 3, 5 and 7 lobes.
        int width2 = System.Math.Max(3, (int)(width / 7));
        for (int layer = 0; layer < 3; layer++)
        {
            var b = new System.Random(seed);
            for (int i = 0; i < width2; i++)
            {
                float s = (i + 0.5f) / width2;
                float dip = Mathf.Sin(s * Mathf.Pi);
                // The sine bump makes the middle lobes largest, with a random ±15% size. For width
                // 26, the middle lobe of three has s = 0.5 and dip = 1, so r ≈ 26 × 0.26 ≈ 6.8
                // before the random factor.
                float r = width * (0.12f + 0.14f * dip) * (0.85f + 0.3f * (float)b.NextDouble());
                float cx = x + s * width;
                float cy = floor - r * (0.3f + 0.5f * dip);
                Color colour = layer == 1 ? CloudShade : layer == 0 ? CloudDark : Cloud;
                float lift = layer * 1.2f;
                float flat = 1.0f - layer * 0.1f;
                // Each pass is cut off at floor − layer, giving the cloud a flat base.
                for (int y = (int)(cy - r); y <= System.Math.Min(floor - layer, (int)(cy + r)); y++)
                {
                    for (int px = (int)(cx - r); px <= (int)(cx + r); px++)
                    {
                        float u = (px + 0.5f - cx - layer * 0.6f) / (r * flat);
                        float v = (y + 0.5f - cy + lift) / (r * 0.78f * flat);
                        if (u * u + v * v <= 1.0f)
                        {
                            bake.Put(px, y, colour);
                        }
                    }
                }
            }
        }
    }

    private static readonly Color[] Sky =
    {
        SignatureArt.Rgb(92, 160, 230),
        SignatureArt.Rgb(124, 184, 240),
        SignatureArt.Rgb(166, 210, 246),
        SignatureArt.Rgb(206, 232, 250),
    };

    private static readonly Color Cloud = SignatureArt.Rgb(252, 252, 255);

    private static readonly Color CloudShade = SignatureArt.Rgb(212, 226, 244);

    private static readonly Color CloudDark = SignatureArt.Rgb(178, 198, 228);

    private static readonly Color[] Brick = { SignatureArt.Rgb(168, 84, 64), SignatureArt.Rgb(150, 74, 58), SignatureArt.Rgb(182, 100, 72) };

    private static readonly Color Mortar = SignatureArt.Rgb(196, 160, 140);

    private static readonly Color Slate = SignatureArt.Rgb(86, 96, 120);

    private static readonly Color SlateLit = SignatureArt.Rgb(118, 130, 156);

    private static readonly Color SlateDark = SignatureArt.Rgb(62, 70, 92);

    private static readonly Color Sash = SignatureArt.Rgb(240, 236, 226);

    private static readonly Color Glass = SignatureArt.Rgb(54, 70, 96);

    private static readonly Color GlassLit = SignatureArt.Rgb(150, 190, 226);

    private static readonly Color Pipe = SignatureArt.Rgb(40, 40, 48);

    private static readonly Color Pot = SignatureArt.Rgb(196, 110, 70);

    private static readonly Color Lawn = SignatureArt.Rgb(104, 170, 72);

    private static readonly Color LawnLit = SignatureArt.Rgb(132, 192, 86);

    private static readonly Color LawnDark = SignatureArt.Rgb(76, 138, 60);

    private static readonly Color Hedge = SignatureArt.Rgb(54, 110, 58);

    private static readonly Color HedgeLit = SignatureArt.Rgb(80, 140, 66);

    private static readonly Color Wood = SignatureArt.Rgb(150, 104, 66);

    private static readonly Color WoodLit = SignatureArt.Rgb(184, 136, 90);

    private static readonly Color WoodDark = SignatureArt.Rgb(108, 72, 48);

    private static readonly Color WoodGap = SignatureArt.Rgb(62, 42, 32);

    private static readonly Color Soil = SignatureArt.Rgb(98, 70, 52);

    private static readonly Color Flag = SignatureArt.Rgb(176, 168, 156);

    private static readonly Color FlagDark = SignatureArt.Rgb(140, 132, 124);

    private static readonly Color Wicker = SignatureArt.Rgb(196, 152, 92);

    private static readonly Color WickerDark = SignatureArt.Rgb(150, 108, 60);

    private static readonly Color WickerLit = SignatureArt.Rgb(226, 190, 128);

    private static readonly Color Rival = SignatureArt.Rgb(58, 54, 80);

    private static readonly Color RivalRim = SignatureArt.Rgb(170, 186, 220);

    private static readonly Color Sweat = SignatureArt.Rgb(130, 196, 250);

    private static readonly Color SweatLit = SignatureArt.Rgb(230, 246, 255);

    private static readonly Color Rope = SignatureArt.Rgb(236, 232, 222);

    private static readonly Color PegWood = SignatureArt.Rgb(206, 170, 120);

    private static readonly Color[] Linen =
    {
        SignatureArt.Rgb(250, 250, 252),
        SignatureArt.Rgb(176, 214, 246),
        SignatureArt.Rgb(250, 188, 196),
        SignatureArt.Rgb(250, 230, 140),
        SignatureArt.Rgb(170, 230, 196),
    };

    private static readonly Color Sock = SignatureArt.Rgb(236, 92, 84);

    private static readonly Color SockStripe = SignatureArt.Rgb(252, 244, 236);

    /// <summary>
    /// Draws a row of houses from left to right until the bake's width is covered, starting 0 to 19
    /// px off the left edge. The generator is seeded from scale, so the same scale always gives the
    /// same street.
    /// </summary>
    private static void Terrace(SignatureArt.Bake bake, int foot, int eaves, int scale, Color[] linen)
    {
        var random = new System.Random(17 + scale);
        int left = -random.Next(20);
        int house = 0;
        while (left < bake.Width)
        {
            // With scale 1 this gives (42..55)/2 + 10, so 31 to 37 pixels wide. Integer division
            // rounds down.
            int width = (42 + random.Next(14)) * scale / 2 + 10;
            // The roof starts 4 to 6 rows above the eaves at scale 1, but never above row 4.
            int roof = System.Math.Max(4, eaves - (9 + random.Next(4)) * scale / 2);
            Color brick = Brick[house % Brick.Length];
            for (int y = roof; y < eaves; y++)
            {
                for (int x = left; x < left + width; x++)
                {
                    // Slate roof with a lit top row and, every 2×scale rows, a row of hashed
                    // darker tiles.
                    bake.Put(x, y, y == roof ? SlateLit : (y - roof) % (2 * scale) == 0 && SpeedFx.Hash(x / (3 * scale), y) < 0.6f ? SlateDark : Slate);
                }
            }

            // The chimney stack sits 4×scale in from the right end and is 7×scale wide, so it
            // reaches past the house into the next plot. That next house overwrites the overlap.
            int stackX = left + width - 4 * scale;
            int stackWidth = 7 * scale;
            int stackTop = roof - 8 * scale;
            for (int y = stackTop; y < roof + 1; y++)
            {
                for (int x = stackX; x < stackX + stackWidth; x++)
                {
                    bake.Put(x, y, y == stackTop ? Mortar : (y - stackTop) % (2 * scale) == 0 ? SignatureArt.Mix(brick, Mortar, 0.4f) : brick);
                }
            }

            for (int pot = 0; pot < 2; pot++)
            {
                int potX = stackX + scale + pot * 3 * scale;
                for (int y = stackTop - 3 * scale; y < stackTop; y++)
                {
                    for (int x = potX; x < potX + 2 * scale; x++)
                    {
                        bake.Put(x, y, x == potX ? SignatureArt.Mix(Pot, Colors.White, 0.25f) : Pot);
                    }
                }
            }

            for (int y = eaves; y < foot; y++)
            {
                for (int x = left; x < left + width; x++)
                {
                    // Running-bond brick: the last row of each 2×scale course is mortar, and
                    // vertical joints every 6×scale shift by 3×scale on alternate courses. About a
                    // fifth of the hash cells, by the 0.2 threshold, get a darker brick.
                    bool course = (y - eaves) % (2 * scale) == 2 * scale - 1;
                    bool joint = (x + (y - eaves) / (2 * scale) % 2 * 3 * scale) % (6 * scale) == 0;
                    Color colour = course || joint
                        ? SignatureArt.Mix(brick, Mortar, 0.45f)
                        : SpeedFx.Hash(x / (3 * scale), y / (2 * scale) + house) < 0.2f ? SignatureArt.Mix(brick, Colors.Black, 0.1f) : brick;
                    bake.Put(x, y, colour);
                }
            }

            for (int x = left; x < left + width; x++)
            {
                bake.Put(x, eaves, SlateDark);
            }

            int paneWidth = 8 * scale;
            int paneHeight = 11 * scale;
            int upper = eaves + 4 * scale;
            int lower = upper + paneHeight + 6 * scale;
            // Candidate windows at upper left, upper right and lower left. Any window whose bottom
            // would fall within 2 rows of the foot is skipped, which drops the lower window on
            // short walls. At scale 1 the upper row sits at eaves + 4 and the lower at eaves + 21.
            foreach ((int wx, int wy) in new[] { (left + 6 * scale, upper), (left + width - 6 * scale - paneWidth - 4 * scale, upper), (left + 6 * scale, lower) })
            {
                if (wy + paneHeight > foot - 2)
                {
                    continue;
                }

                for (int y = wy - 1; y <= wy + paneHeight; y++)
                {
                    for (int x = wx - 1; x <= wx + paneWidth; x++)
                    {
                        bool frame = x == wx - 1 || x == wx + paneWidth || y == wy - 1 || y == wy + paneHeight || y == wy + paneHeight / 2;
                        // Panes are framed with a sash bar at half height. A diagonal band where x
                        // − wx + (y − wy)/2 < 3×scale is drawn as lit glass.
                        bake.Put(x, y, frame ? Sash : x - wx + (y - wy) / 2 < 3 * scale ? GlassLit : Glass);
                    }
                }

                for (int x = wx - 2; x <= wx + paneWidth + 1; x++)
                {
                    bake.Put(x, wy + paneHeight + 1, Mortar);
                }
            }

            int doorX = left + width - 6 * scale - 8 * scale;
            int doorTop = foot - 15 * scale;
            for (int y = doorTop; y < foot; y++)
            {
                for (int x = doorX; x < doorX + 7 * scale; x++)
                {
                    // Door colours come from the linen palette, offset by house index, so
                    // neighbouring doors differ.
                    bake.Put(x, y, x == doorX || y == doorTop
                        ? SignatureArt.Mix(linen[house % linen.Length], Colors.Black, 0.45f)
                        : SignatureArt.Mix(linen[(house + 2) % linen.Length], Colors.Black, 0.25f));
                }
            }

            for (int y = eaves; y < foot; y++)
            {
                bake.Put(left + width - 2 * scale, y, Pipe);
            }

            left += width;
            house++;
        }
    }

    /// <summary>
    /// Every 30 to 69 pixels along the ground, seeded: one time in three an 18-pixel block with
    /// three grey rows on top and wood slats every fourth column, otherwise a hedge oval with a
    /// lighter inner oval.
    /// </summary>
    private static void Shrubs(SignatureArt.Bake bake, int ground, int seed)
    {
        var random = new System.Random(seed);
        int x = random.Next(20);
        while (x < bake.Width)
        {
            if (random.Next(3) == 0)
            {
                for (int y = ground - 14; y < ground + 4; y++)
                {
                    for (int px = x; px < x + 18; px++)
                    {
                        bake.Put(px, y, y < ground - 11
                            ? (y == ground - 14 ? SignatureArt.Rgb(90, 90, 96) : SignatureArt.Rgb(60, 60, 70))
                            : (px - x) % 4 == 0 ? WoodDark : Wood);
                    }
                }
            }
            else
            {
                int r = 5 + random.Next(5);
                bake.Oval(x - r, ground - r * 2 + 4, x + r, ground + 4, Hedge);
                bake.Oval(x - r + 2, ground - r * 2 + 4, x + r - 2, ground - 2, HedgeLit);
            }

            x += 30 + random.Next(40);
        }
    }

    /// <summary>
    /// Planks repeat every 7 columns: a lit first column, a dark sixth, a gap seventh. Rare dark
    /// knots are picked by hash per 7×5 cell. The plank loop starts at rail + 3, and that row is
    /// then overwritten with the gap colour as the rail's underside.
    /// </summary>
    private static void Fence(SignatureArt.Bake bake, int rail, int foot, int width)
    {
        for (int x = 0; x < width; x++)
        {
            for (int y = rail + 3; y < foot; y++)
            {
                int plank = x % 7;
                Color colour = plank == 6 ? WoodGap : plank == 5 ? WoodDark : plank == 0 ? WoodLit : Wood;
                if (plank != 6 && SpeedFx.Hash(x / 7, y / 5) < 0.06f)
                {
                    colour = WoodDark;
                }

                bake.Put(x, y, colour);
            }

            bake.Put(x, rail, WoodLit);
            bake.Put(x, rail + 1, Wood);
            bake.Put(x, rail + 2, WoodDark);
            bake.Put(x, rail + 3, WoodGap);
        }

        // Posts every 49 pixels from x = 18, 4 wide, rising 2 rows above the rail.
        for (int post = 18; post < width; post += 49)
        {
            for (int y = rail - 2; y < foot; y++)
            {
                for (int x = post; x < post + 4; x++)
                {
                    bake.Put(x, y, y < rail
                        ? (y == rail - 2 ? WoodLit : Wood)
                        : x == post ? WoodLit : x == post + 3 ? WoodDark : Wood);
                }
            }
        }
    }

    /// <summary>
    /// Draws a sagging rope and the garments pegged along it at time t. The generator is reseeded
    /// with 23 on every call, so for the same span and size each frame hangs the same garments in
    /// the same order, and only their sway changes with t and gust.
    /// </summary>
    private static void Washing(PixelPen pen, float x0, float x1, float top, float sag, float t, float size, float gust)
    {
        // Parabolic rope: the sag factor 4f(1−f) is 0 at both ends and 1 at mid-span. For example,
        // with top 40 and sag 9, the midpoint is at 49.
        float Y(float x) => top + sag * 4.0f * ((x - x0) / (x1 - x0)) * (1.0f - (x - x0) / (x1 - x0));
        for (float x = x0; x < x1; x += 3.0f)
        {
            // The rope is drawn as 3-pixel segments, with the last one clamped to x1.
            pen.Line(new Vector2(x, Y(x)).Floor(), new Vector2(System.Math.Min(x1, x + 3.0f), Y(System.Math.Min(x1, x + 3.0f))).Floor(), Rope);
        }

        var b = new System.Random(23);
        float pos = x0 + 6.0f * size;
        int i = 0;
        // Stops when fewer than 10×size pixels remain before the far post.
        while (pos < x1 - 10.0f * size)
        {
            int style = b.Next(5);
            Color color = Linen[(i * 3 + style) % Linen.Length];
            // Width and height per style, scaled by size. Style 3 is the smallest, at 4×7.
            float wide = new[] { 22, 11, 10, 4, 13 }[style] * size;
            float tall = new[] { 24, 13, 18, 7, 15 }[style] * size;
            float phase = i * 1.3f;
            // Horizontal blow grows with v², so lower parts swing further. Each garment's phase is
            // offset by its index so they sway out of step. The gust adds to the blow.
            float blow = (4.0f + 3.0f * Mathf.Sin(t * 5.0f + phase) + 6.0f * gust) * size;
            float y0 = Y(pos);
            float y1 = Y(pos + wide);
            // Maps garment-local (u across, v down) to pixels. The top follows the rope between
            // the two pegs, the hem ripples with t, and the gust shortens the cloth by up to 18%
            // at the hem.
            Vector2 P(float u, float v) => new Vector2(
                pos + u * wide + blow * v * v + Mathf.Sin(t * 11.0f + phase + u * 3.0f) * v * size,
                Mathf.Lerp(y0, y1, u) + v * tall * (1.0f - 0.18f * gust * v)).Floor();
            if (style == 1)
            {
                // Style 1 is an eight-point outline with side flaps at 35% down and a seam line
                // down the middle.
                pen.Polygon(new[] { P(0, 0), P(1, 0), P(1.3f, 0.35f), P(1, 0.4f), P(1, 1), P(0, 1), P(0, 0.4f), P(-0.25f, 0.35f) }, color);
                pen.Line(P(0.5f, 0.05f), P(0.5f, 0.9f), SignatureArt.Mix(color, Colors.Black, 0.15f));
            }
            else if (style == 2)
            {
                // Style 2 splits into two legs, meeting 30% down between u = 0.42 and 0.58.
                pen.Polygon(new[] { P(0, 0), P(1, 0), P(1, 1), P(0.58f, 1), P(0.5f, 0.3f), P(0.42f, 1), P(0, 1) }, color);
            }
            else
            {
                // The other styles are a rectangle with a moving hem and a crease line. Style 3
                // also gets a stripe at 40% down.
                pen.Polygon(new[] { P(0, 0), P(1, 0), P(1, 0.95f), P(0.75f, 1.02f + 0.04f * Mathf.Sin(t * 9.0f + phase)), P(0.5f, 0.97f), P(0.25f, 1.03f), P(0, 1) }, color);
                pen.Line(P(0.62f, 0.05f), P(0.66f, 0.9f), SignatureArt.Mix(color, Colors.Black, 0.14f));
                if (style == 3)
                {
                    pen.Line(P(0, 0.4f), P(1, 0.4f), SockStripe);
                }
            }

            pen.Dot(P(0, 0), PegWood);
            pen.Dot(P(1, 0), PegWood);
            // Gap to the next garment is 5 to 10 units of size.
            pos += wide + (5 + b.Next(6)) * size;
            i++;
        }
    }

    /// <summary>
    /// Draws the dark silhouette twice: first shifted up one pixel in the rim colour, then in
    /// place, which leaves a one-pixel light edge along the top. step alternates the leg pairs and
    /// flicks the trailing line. tuck &gt; 0 pulls the feet outward and up; at tuck = 1 they sit
    /// level with the hips.
    /// </summary>
    private static void Runner(PixelPen pen, Vector2 mid, float s, int step, float tuck)
    {
        foreach ((Vector2 offset, Color colour) in new[] { (new Vector2(0, -1), RivalRim), (Vector2.Zero, Rival) })
        {
            Vector2 m = mid + offset;
            Vector2 P(float x, float y) => (m + new Vector2(x, y) * s).Floor();
            pen.Oval(m, new Vector2(11, 6) * s, colour);
            Vector2 head = P(12, -6);
            pen.Disc(head, 5 * s, colour);
            pen.Polygon(new[] { head + new Vector2(-2, -3) * s, head + new Vector2(-4, -11) * s, head + new Vector2(2, -4) * s }, colour);
            pen.Polygon(new[] { head + new Vector2(3, -2) * s, head + new Vector2(9, 1) * s, head + new Vector2(3, 3) * s }, colour);
            pen.Line(P(-10, -2), P(-17, -6 + step * 2), colour, System.Math.Max(1, (int)(2 * s)));
            foreach ((float legX, int pair) in new[] { (-7f, 0), (-4f, 1), (5f, 1), (8f, 0) })
            {
                bool forward = (pair + step) % 2 == 0;
                Vector2 hip = P(legX, 3);
                Vector2 foot = tuck > 0
                    ? P(legX + (legX < 0 ? -6 : 6) * tuck, 3 + 6 * (1 - tuck))
                    : P(legX + (forward ? 4 : -3), 11);
                pen.Line(hip, foot, colour, System.Math.Max(1, (int)(2.5f * s)));
            }
        }

        pen.Dot((mid + new Vector2(14, -7) * s).Floor(), RivalRim, System.Math.Max(1, (int)s));
    }

    /// <summary>
    /// Whisker roots sit at the left edge of the erased box, Out pixels left of the tip, and the
    /// Look's three row offsets pick their heights.
    /// </summary>
    private Vector2 Root(int frame, int i)
    {
        Vector2I tip = _tips[Mathf.PosMod(frame, _tips.Length)];
        return new Vector2(tip.X - _look.Out, tip.Y + _look.Roots[i]);
    }

    /// <summary>
    /// Builds three strands, each a list of floored points, from roots(w) and fans them by the
    /// spread table plus angle. boing scales a fast wobble of heading, curl pace and kink size; at
    /// boing 0 the strands are still apart from angle. The third strand is 2 points shorter.
    /// </summary>
    private void DrawWhiskers(PixelPen pen, System.Func<int, Vector2> roots, float boing, float angle, float t)
    {
        var lines = new List<Vector2[]>();
        float[] spread = { -0.62f, 0.08f, 0.78f };
        for (int w = 0; w < 3; w++)
        {
            Vector2 root = roots(w);
            int length = _look.Long - (w == 2 ? 2 : 0);
            var points = new Vector2[length + 1];
            float heading = spread[w] + angle + 0.3f + 0.25f * boing * Mathf.Sin(t * 30 + w * 2);
            var along = new Vector2(Mathf.Cos(heading), Mathf.Sin(heading));
            var across = new Vector2(-along.Y, along.X);
            for (int j = 0; j <= length; j++)
            {
                float k = (float)j / length;
                if (_look.Curls)
                {
                    float pace = 0.55f * (1 + 0.6f * boing * Mathf.Sin(t * 40 + w * 2));
                    float turn = j * 1.25f;
                    float curl = j < 2 ? 0 : 2.2f;
                    // Curly strands loop with radius 2.2 at 1.25 radians per point. Curling starts
                    // at the third point, and alternate strands curl to opposite sides.
                    points[j] = root + along * (j * pace + curl * (1 - Mathf.Cos(turn))) + across * (curl * Mathf.Sin(turn) * (w % 2 == 0 ? 1 : -1));
                }
                else
                {
                    // Straight strands zigzag, switching side every two points. The offset grows
                    // from 1.2 to 2.8 pixels along the strand.
                    float kink = j < 2 ? 0 : ((j + w) / 2 % 2 == 0 ? 1 : -1) * (1.2f + 1.6f * k) * (1 + 0.7f * boing * Mathf.Sin(t * 36 + w * 2));
                    points[j] = root + along * j + across * kink;
                }

                points[j] = points[j].Floor();
            }

            lines.Add(points);
        }

        // Every shadow is drawn before any strand, so no shadow lands on top of a neighbouring
        // strand.
        foreach (Vector2[] line in lines)
        {
            var shadow = new Vector2[line.Length];
            for (int j = 0; j < line.Length; j++)
            {
                shadow[j] = line[j] + Vector2.Down;
            }

            pen.Path(shadow, _whiskerEdge);
        }

        foreach (Vector2[] line in lines)
        {
            pen.Path(line, _whisker);
        }
    }

    /// <summary>
    /// Distance the close scene has scrolled by time t. Before Bump it moves at the full speed.
    /// After Bump the speed decays exponentially (rate 7) toward the slow speed, with position and
    /// speed both continuous at the join. For Texel 10, speed is 56 px/s, so at Bump the distance
    /// is 23.52, and the decay later adds at most (56 − 3.2)/7 ≈ 7.5 px on top of the slow drift.
    /// </summary>
    private float Truck(float t)
    {
        float speed = 560.0f / _look.Texel;
        float slow = 32.0f / _look.Texel;
        if (t < Bump)
        {
            return speed * t;
        }

        float since = t - Bump;
        return speed * Bump + slow * since + (speed - slow) / 7.0f * (1.0f - Mathf.Exp(-7.0f * since));
    }

    /// <summary>
    /// For 0.14 s after Bump, shakes around the (1,1) base: x flips ±jolt on every 30 Hz step, and
    /// y adds jolt on every third step.
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        float since = t - Bump;
        if (since < 0f || since >= 0.14f)
        {
            return new Vector2I(1, 1);
        }

        int jolt = Jolt(1);
        return new Vector2I(1 + ((SignatureArt.Step(t, 30f) % 2 == 0) ? jolt : -jolt), 1 + ((SignatureArt.Step(t, 30f) % 3 == 0) ? jolt : 0));
    }

    public override void PaintClose(CanvasItem board, float t)
    {
        // w and floor include the 2-pixel margin from Bake. k8 rescales sizes so that Texel 8
        // draws at 1:1 and Texel 10 at 0.8.
        int w = _v1.X + 2;
        int floor = _v1.Y + 2;
        float k8 = 8.0f / _look.Texel;
        PixelPen pen = Pen(board);
        float track = Truck(t);
        float since = t - Bump;
        board.DrawTexture(_sky1, Vector2.Zero);
        for (int part = 0; part < 4; part++)
        {
            ImageTexture cloud = _clouds[part % 3];
            // Four clouds from three textures drift with both time and scroll. They wrap over w +
            // 60 and are shifted 50 left, so each one leaves and re-enters off screen.
            float x = Mathf.PosMod(part * 61 - track * 0.06f - t * 5, w + 60) - 50;
            board.DrawTexture(cloud, new Vector2(Mathf.Round(x), Mathf.Round(floor * 0.04f + (part % 2) * 6)));
        }

        // The houses scroll at 0.15 of the truck distance and wrap within the strip's extra width.
        float hx = -Mathf.Round(Mathf.PosMod(track * 0.15f, _houses1.GetWidth() - w - 2));
        board.DrawTexture(_houses1, new Vector2(hx, floor - _houses1.GetHeight()));
        // The washing line scrolls at half speed, wrapping every 220 px. It is drawn from its 30
        // px offset on, with masts at both span ends.
        float cartX = -Mathf.PosMod(track * 0.5f, 220) - 40;
        Vector2 mast = new Vector2(cartX + 30, floor * 0.08f);
        Vector2 mast0 = mast.Floor();
        mast = new Vector2(cartX + 30, floor);
        pen.Line(mast0, mast.Floor(), WoodDark, 2);
        // Both spans are 220 wide at the same size, so with Washing's fixed seed they hang
        // identical garments. Passing t + 2 to the second span only shifts its sway.
        Washing(pen, cartX + 30, cartX + 250, Mathf.Round(floor * 0.1f), floor * CloseFrom, t, 1.2f * k8 + 0.4f, 0f);
        Washing(pen, cartX + 250, cartX + 470, Mathf.Round(floor * 0.1f), floor * CloseFrom, t + 2, 1.2f * k8 + 0.4f, 0f);
        mast = new Vector2(cartX + 250, floor * 0.08f);
        Vector2 mast1 = mast.Floor();
        mast = new Vector2(cartX + 250, (float)floor);
        pen.Line(mast1, mast.Floor(), WoodDark, 2);
        int rail = (int)(floor * 0.78f);
        DrawCloseFence(pen, w, floor, rail, track, k8);
        // Animation steps at 22 per second while moving and 7 after the impact.
        int frame = t < Bump ? SignatureArt.Step(t, 22) : SignatureArt.Step(t, 7);
        Rect2 box = Sprite.Bounds(frame);
        // The sprite's bottom centre sits at 42% of the view width, reusing Bump's value as that
        // fraction.
        float ride = Mathf.Round(w * Bump);
        // After impact, the creature slides up to 10×k8 pixels right, with the ease's input
        // reaching 1 after 0.18 s.
        float reel = since > 0f ? 10.0f * k8 * SignatureArt.EaseOut(since / 0.18f) : 0f;
        // The tilt is a damped rocking from the impact plus a slower sway whose ease starts Comes
        // seconds after the bump.
        float angle = since > 0.0f
            ? 0.32f * Mathf.Exp(-since * 5.0f) * Mathf.Cos(since * 22.0f) + 0.1f * Mathf.Sin(t * 9.0f) * SignatureArt.EaseOut((since - Comes) / 0.3f)
            : 0.0f;
        // A small hop of up to 6×k8 pixels during the first HopTime after impact.
        float air = since > 0.0f && since < HopTime ? -6.0f * k8 * Mathf.Sin(Mathf.Pi * since / HopTime) : 0.0f;
        Vector2 at = new Vector2(ride + reel - box.GetCenter().X, rail + 1 - box.End.Y + air).Floor();
        Vector2 pivot = at + new Vector2(box.GetCenter().X, box.End.Y);
        (since > 0.0f ? _bare : Sprite).DrawTurned(board, frame, at, Colors.White, angle, pivot);
        if (since > 0f)
        {
            // Each root is rotated with the sprite around the same pivot, so the whiskers stay
            // attached while it tilts.
            DrawWhiskers(pen, i => Turn(at + Root(frame, i), pivot, angle), Mathf.Exp(-since * 4), angle, t);
        }

        // Before 0.52 s, four dust puffs each cycle every 0.2 s, staggered by a quarter cycle,
        // drifting back and up while they grow and fade from 0.7 alpha.
        if (t < 0.52f)
        {
            for (int i = 0; i < 4; i++)
            {
                float life = Mathf.PosMod(t * 5 + i * 0.25f, 1);
                mast = new Vector2(pivot.X - box.Size.X * 0.4f - life * 14 * k8, rail - 1 - life * 3 * k8);
                Vector2 at2 = mast.Floor();
                Color dust = SignatureArt.Rgb(214, 196, 170);
                dust.A = 0.7f * (1 - life);
                pen.Disc(at2, (1 + life * 2) * k8, dust);
            }
        }

        // The runner enters at Comes and approaches until it reaches 8×scale left of the sprite at
        // Bump. After that it moves right fast enough to cover half the sprite plus 8×scale in
        // 0.17 s, arcing over by the sprite height less 4×scale during LeapTime. Feet tuck while
        // airborne.
        if (t >= Comes)
        {
            float scale = 1.25f * k8;
            float x = at.X + (float)box.Position.X - 8 * scale;
            float rx = since < 0 ? Mathf.Lerp(-30 * scale, x, (t - Comes) / (Bump - Comes)) : x + (box.Size.X * 0.5f + 8 * scale) / 0.17f * since;
            float lift = since > 0.0f && since < LeapTime ? ((float)box.Size.Y - 4 * scale) * Mathf.Sin(Mathf.Pi * since / LeapTime) : 0.0f;
            int wind = SignatureArt.Step(t, 14f) % 2;
            mast = new Vector2(rx, rail - 10 * scale - lift);
            if (rx < w + 30 * scale)
            {
                Runner(pen, mast, scale, wind, lift > 0.0f ? 1 : 0);
            }
        }

        // During the first 0.12 s after impact, a Strike frame at the sprite's left edge and a
        // white ring that grows and fades to zero alpha.
        if (since >= 0f && since < 0.12f)
        {
            mast = at + new Vector2((float)box.Position.X + 2, box.GetCenter().Y);
            Vector2 spark = mast.Floor();
            Strike.Draw(board, Spark, spark, 48, false);
            Color flash = Colors.White;
            flash.A = 1 - since / 0.12f;
            pen.Ring(spark, 4 + since * 120 * k8, flash);
        }

        // Status icons begin circling above the head 0.1 s after impact. The sweat drop is visible
        // while its input (t − 0.72)/0.3 lies in [0, 1).
        Vector2 crown = Turn(at + Crown(frame), pivot, angle);
        Ducks(board, crown + new Vector2(0, -6 * k8), box.Size.X * Bump, t, since - 0.1f);
        SweatDrop(pen, crown + new Vector2((float)box.Size.X * 0.3f, 6 * k8), (t - 0.72f) / 0.3f);
    }

    /// <summary>
    /// Rotates p around the floored pivot. Tilts under 0.01 radian return p unchanged.
    /// </summary>
    private static Vector2 Turn(Vector2 p, Vector2 pivot, float angle)
    {
        if (Mathf.Abs(angle) < 0.01f)
        {
            return p;
        }

        Vector2 q = p - pivot.Floor();
        float cos = Mathf.Cos(angle);
        float sin = Mathf.Sin(angle);
        return pivot.Floor() + new Vector2(q.X * cos - q.Y * sin, q.X * sin + q.Y * cos);
    }

    /// <summary>
    /// s is the scroll distance. Each plank is filled, then given a lit left column, a dark
    /// second-to-last column and a gap column. The first plank starts one spacing left of the edge
    /// so the scroll never shows a hole.
    /// </summary>
    private static void DrawCloseFence(PixelPen pen, int w, int h, int rail, float s, float k8)
    {
        float spacing = Mathf.Round(11.0f * k8);
        for (float x = -Mathf.PosMod(s, spacing) - spacing; x < w + spacing; x += spacing)
        {
            pen.Box(new Rect2(Mathf.Floor(x), rail + 3, spacing - 1, h - rail - 3), Wood);
            pen.Box(new Rect2(Mathf.Floor(x), rail + 3, 1, h - rail - 3), WoodLit);
            pen.Box(new Rect2(Mathf.Floor(x) + spacing - 2, rail + 3, 1, h - rail - 3), WoodDark);
            pen.Box(new Rect2(Mathf.Floor(x) + spacing - 1, rail + 3, 1, h - rail - 3), WoodGap);
            // The plank index in scrolled coordinates stays the same while a plank moves, so its
            // knot (chosen by hash for about 40% of indices) and the knot's height travel with it
            // instead of flickering.
            int post = Mathf.FloorToInt((x + s) / spacing);
            if (SpeedFx.Hash(post, 3) < 0.4f)
            {
                pen.Dot(new Vector2(Mathf.Floor(x) + 3, rail + 8 + (int)(SpeedFx.Hash(post, 4) * (h - rail - 12))), WoodDark, 2);
            }
        }

        pen.Box(new Rect2(0, rail, w, 1), WoodLit);
        pen.Box(new Rect2(0, rail + 1, w, 1), Wood);
        pen.Box(new Rect2(0, rail + 2, w, 1), WoodDark);
        float crossbar = Mathf.Round(90.0f * k8);
        // Posts repeat every 90×k8 pixels, starting 60% of a spacing in, and rise 3 rows above the
        // rail.
        float x1 = -Mathf.PosMod(s, crossbar) + crossbar * 0.6f;
        while (x1 < w + 8)
        {
            pen.Box(new Rect2(Mathf.Floor(x1), rail - 3, Mathf.Round(5.0f * k8), h - rail + 3), Wood);
            pen.Box(new Rect2(Mathf.Floor(x1), rail - 3, Mathf.Round(5.0f * k8), 1), WoodLit);
            pen.Box(new Rect2(Mathf.Floor(x1), rail - 3, 1, h - rail + 3), WoodLit);
            x1 += crossbar;
        }
    }

    private static float Pan(float t) => Mathf.Round(24.0f * SignatureArt.EaseBoth((t - StageFrom) / 2.2f));

    /// <summary>
    /// Stage position and tilt for time t. reel is true only while the curly look sits in the
    /// basket, which tells PaintStage to clip the sprite and draw the basket front over it. The
    /// base x walks at Walk px/s from Start and adds 26 px/s after ExitFrom.
    /// </summary>
    private (Vector2 at, float angle, bool reel) Pose(float t)
    {
        float since = t - StageFrom;
        float x = Start + _look.Walk * since + (t > ExitFrom ? 26.0f * (t - ExitFrom) : 0.0f);
        // Two sway terms use HopTime's and CloseFrom's values as amplitudes. Each hop then adds a
        // damped wobble for 0.4 s.
        float angle = HopTime * Mathf.Sin(t * 8.5f) + CloseFrom * Mathf.Sin(t * 21);
        foreach (float hop in Hops)
        {
            float c = t - hop;
            if (c is > 0f and < 0.40f)
            {
                angle += 0.25f * Mathf.Exp(-c * 6) * Mathf.Sin(c * 26);
            }
        }

        // Straight-whiskered looks, and every look before the second hop, just walk at row 101.
        if (!_look.Curls || t < Hops[1])
        {
            return (new Vector2(x, 101), angle, false);
        }

        float since2 = t - Hops[1];
        // front is where the walk would be at the second hop. snap has x = BasketX, and ground is
        // below the basket rim, so the creature sinks inside.
        var front = new Vector2(Start + _look.Walk * (Hops[1] - StageFrom), 101);
        var snap = new Vector2(140, 111);
        var ground = new Vector2(140, 135);
        if (since2 < 0.30f)
        {
            float s = since2 / 0.30f;
            // Over 0.3 s the creature arcs from front to snap, rising 22 px at mid-flight, while
            // its tilt blends into a full eased turn.
            return (front.Lerp(snap, s) - new Vector2(0, 22 * Mathf.Sin(Mathf.Pi * s)), s >= 1 ? 0 : angle * (1 - s) + Mathf.Tau * SignatureArt.EaseIn(s), false);
        }

        if (since2 < 0.62f)
        {
            float c = since2 - 0.30f;
            // A drop from snap to ground whose ease input reaches 1 after 0.06 s. Then a 3 px
            // bounce, fading with exp(−6c), starts only once the drop is done because of the
            // clamp. reel stays true throughout.
            return (snap.Lerp(ground, SignatureArt.EaseIn(c / 0.06f)) + new Vector2(0, -3 * Mathf.Abs(Mathf.Sin(c * 14)) * Mathf.Exp(-c * 6) * Mathf.Clamp(c / 0.06f - 1, 0, 1)), 0, true);
        }

        float hop0 = since2 - 0.62f;
        var launch = new Vector2(158, 101);
        if (hop0 < 0.24f)
        {
            float s = hop0 / 0.24f;
            // It jumps out to launch with a 16 px arc over 0.24 s, still drawn as reel.
            return (ground.Lerp(launch, SignatureArt.EaseOut(s)) - new Vector2(0, 16 * Mathf.Sin(Mathf.Pi * s)), 0, true);
        }

        // After the jump it walks on from launch at the look's pace, plus the exit speed.
        float hop9 = (hop0 - 0.24f) * _look.Walk + (t > ExitFrom ? (t - ExitFrom) * 26.0f : 0.0f);
        return (launch + new Vector2(hop9, 0), angle, false);
    }

    public override void PaintStage(CanvasItem board, float t)
    {
        Vector2I o = _o2;
        PixelPen pen = Pen(board);
        // Layers from back to front: parallax lawn, drifting clouds, washing line, front fence
        // layer, basket back, then the creature, runners, icons, sock and sweat.
        float pan = Pan(t);
        board.DrawTexture(_back2, new Vector2(-Mathf.Round(pan * BackRate), 0));
        for (int part = 0; part < 4; part++)
        {
            float x = Mathf.PosMod(part * 97 + t * 14 - pan * 0.3f, _width2 + 80) - 60;
            board.DrawTexture(_clouds[(part + 1) % 3], new Vector2(Mathf.Round(x), Mathf.Round(o.Y + 2 + (part % 2) * 12)));
        }

        // A wind pulse: its ease input reaches 1 0.1 s after Gust, then it decays at rate 3.
        float wind = t >= Gust ? Mathf.Exp(-(t - Gust) * 3) * SignatureArt.EaseOut((t - Gust) / 0.1f) : 0.0f;
        float fb = o.X - Mathf.Round(pan * LineRate);
        foreach (float xs in new[] { fb + 14f, fb + 314f })
        {
            pen.Box(new Rect2(Mathf.Floor(xs), o.Y + Eaves + 2, 2, 66), WoodDark);
        }

        Washing(pen, fb + 15f, fb + 315f, o.Y + Eaves + 6, 9, t, 1.25f, wind);
        float frontX = -pan;
        board.DrawTexture(_front2, new Vector2(frontX, 0));
        var basket = new Vector2(o.X + BasketX + frontX, o.Y + BasketY);
        // The basket back is always drawn. Its front is drawn before the creature normally, but
        // after it while reel is set, so it covers the part of the body inside.
        DrawBasket(pen, basket, true);
        if (!Pose(t).reel)
        {
            DrawBasket(pen, basket, false);
        }

        (Vector2 at, float angle, bool reel) pose = Pose(t);
        Vector2 at = pose.at;
        float angle = pose.angle;
        bool reel = pose.reel;
        Vector2 pos = (Vector2)o + at + new Vector2(frontX, 0);
        int frame = reel ? SignatureArt.Step(t, 3) : SignatureArt.Step(t, 6);
        Rect2 box = Sprite.Bounds(frame);
        Vector2 baseAt = (pos - new Vector2(box.GetCenter().X, box.End.Y)).Floor();
        Vector2 pivot = baseAt + new Vector2(box.GetCenter().X, box.End.Y);
        // hideAt is the basket rim's row within the sprite. cut means the rim crosses the sprite,
        // and then the bare sprite is drawn without tilt, with hideAt passed as Draw's last
        // argument.
        int hideAt = (int)(basket.Y - baseAt.Y);
        bool cut = reel && hideAt < box.End.Y;
        if (cut)
        {
            _bare.Draw(board, frame, baseAt, Colors.White, false, 0, hideAt);
        }
        else
        {
            _bare.DrawTurned(board, frame, baseAt, Colors.White, angle, pivot);
        }

        // Whiskers are skipped while cut if their first root is at or under one row above the rim.
        if (!cut || baseAt.Y + Root(frame, 0).Y < basket.Y - 1)
        {
            DrawWhiskers(pen, i => Turn(baseAt + Root(frame, i), pivot, angle), 0, angle, t);
        }

        if (reel)
        {
            DrawBasket(pen, basket, false);
        }

        // For the curly look, during the LineRate (0.7) seconds starting when it drops into the
        // basket, six scraps of linen fly out with hashed upward angles and speeds of 40 to 70. A
        // 110×fly² term pulls them down, and they are drawn only while above the rim plus 2.
        if (_look.Curls)
        {
            float fly = t - Hops[1] - 0.3f;
            if (fly is >= 0 and < LineRate)
            {
                for (int i = 0; i < 6; i++)
                {
                    float a = -Mathf.Pi * (0.2f + 0.6f * SpeedFx.Hash(i, 2));
                    float r = 40 + 30 * SpeedFx.Hash(i, 3);
                    Vector2 bit = basket + new Vector2(Mathf.Cos(a) * r * fly, -6 + Mathf.Sin(a) * r * fly + 110 * fly * fly);
                    if (bit.Y < basket.Y + 2)
                    {
                        pen.Box(new Rect2(bit.Floor(), new Vector2(3 + i % 3, 2 + i % 2)), Linen[i % Linen.Length]);
                    }
                }
            }
        }

        // One runner per hop, passing the creature's hop-time x at 150 px/s. sock is false only
        // for the curly look's third hop; that runner aims at where the walk would be, not the
        // basket pose, and runs without leaping.
        for (int pop = 0; pop < Hops.Length; pop++)
        {
            float c = t - Hops[pop];
            bool sock = !_look.Curls || pop != 2;
            float mid = sock ? Pose(Hops[pop]).at.X : Start + _look.Walk * (Hops[pop] - StageFrom);
            Vector2 rivalAt = (Vector2)o + new Vector2(mid + c * 150 + frontX, 88 - (sock ? LeapFrog(c, box.Size.Y) : 0.0f));
            if (!(rivalAt.X < -30) && !(rivalAt.X > _width2 + 30))
            {
                Runner(pen, rivalAt, 1.2f, SignatureArt.Step(t, 12f) % 2, sock && Mathf.Abs(c) < HopTime ? 1 : 0);
            }
        }

        Vector2 crown = Turn(baseAt + Crown(frame), pivot, angle);
        // Icons hide once the head is under the rim during the cut.
        if (!cut || crown.Y < basket.Y - 4)
        {
            Ducks(board, crown + new Vector2(0, -5), box.Size.X * 0.36f, t, 1.0f);
        }

        // The curly look wears the sock from the moment it leaves the basket. The others catch it
        // from the washing line: starting at Gust, over Bump seconds, along a wiggling arc while
        // spinning, after which it sits on the head.
        if (_look.Curls)
        {
            if (t >= Hops[1] + 0.62f)
            {
                DrawSock(pen, crown + new Vector2(0, -2), 1 + Mathf.Sin(t * 8), angle - 0.3f);
            }
        }
        else if (t >= Gust)
        {
            float fly = (t - Gust) / Bump;
            var from = new Vector2(fb + 150, o.Y + 66);
            var to = crown + new Vector2(0, -2);
            Vector2 at2 = fly < 1 ? from.Lerp(to, SignatureArt.EaseOut(fly)) + new Vector2(10 * Mathf.Sin(fly * 9), -14 * Mathf.Sin(Mathf.Pi * fly)) : to;
            DrawSock(pen, at2, fly < 1 ? 2 * Mathf.Sin(t * 20) : 1 + Mathf.Sin(t * 8), fly < 1 ? t * 9 : angle - 0.3f);
        }

        // PosMod makes the drop repeat every 0.9 s, visible for the first 0.6 s of each cycle.
        SweatDrop(pen, crown + new Vector2((float)box.Size.X * 0.32f, 5), Mathf.PosMod(t - 1.2f, 0.9f) / 0.6f);
    }

    /// <summary>
    /// Leap height is zero outside ±HopTime and a cosine peak of tall + 6 at c = 0. For tall 30
    /// that is 36 at the hop time and about 25.5 at c = 0.08.
    /// </summary>
    private static float LeapFrog(float c, float tall)
    {
        if (!(Mathf.Abs(c) < HopTime))
        {
            return 0f;
        }

        return (tall + 6) * Mathf.Cos(Mathf.Pi * 0.5f * c / HopTime);
    }

    /// <summary>
    /// back draws the shadow, rim and linen inside. The front is a trapezoid, 30 px wide at the top
    /// and 24 at the bottom, with staggered weave dashes and a two-tone rim.
    /// </summary>
    private static void DrawBasket(PixelPen pen, Vector2 at, bool back)
    {
        Vector2 o = at.Floor();
        if (back)
        {
            pen.Oval(o + new Vector2(0, 12), new Vector2(17, 3), LawnDark);
            pen.Oval(o, new Vector2(15, 3), WickerDark);
            pen.Oval(o + new Vector2(0, 1), new Vector2(13, 2), Linen[1]);
            pen.Dot(o + new Vector2(-6, 0), Linen[0], 2);
            pen.Dot(o + new Vector2(4, 0), Linen[2], 2);
            return;
        }

        pen.Polygon(new[] { o + new Vector2(-15, 0), o + new Vector2(15, 0), o + new Vector2(12, 12), o + new Vector2(-12, 12) }, Wicker);
        for (int y = 2; y < 12; y += 3)
        {
            for (int x = -14 + y / 3 % 2 * 2; x < 14; x += 4)
            {
                pen.Box(new Rect2(o.X + x, o.Y + y, 2, 1), WickerDark);
            }
        }

        pen.Box(new Rect2(o.X - 15, o.Y - 1, 31, 2), WickerLit);
        pen.Box(new Rect2(o.X - 15, o.Y + 1, 31, 1), WickerDark);
    }

    /// <summary>
    /// Three Status icons 120° apart circle over the head at 7 rad/s on an ellipse three tenths as
    /// tall as it is wide. The ellipse opens as since goes from 0 to Comes, and nothing draws for
    /// negative since.
    /// </summary>
    private static void Ducks(CanvasItem c, Vector2 over, float reach, float t, float since)
    {
        if (since < 0.0f)
        {
            return;
        }

        float open = SignatureArt.EaseOut(since / Comes);
        for (int i = 0; i < 3; i++)
        {
            float a = t * 7 + i * Mathf.Pi * 2.0f / 3.0f;
            Vector2 star = over + new Vector2(Mathf.Cos(a) * reach * open, Mathf.Sin(a) * reach * 0.3f * open);
            // The icon frame is 6, 7 or 8 depending on sin(a). Since cos(a + π/2) equals −sin(a),
            // frame 6 is mirrored exactly when sin(a) is between 0 and 0.5.
            int bob = Mathf.Sin(a) > 0.5f ? 1 : (Mathf.Sin(a) < -0.5f ? 2 : 0);
            bool mirror = bob == 0 && Mathf.Cos(a + Mathf.Pi * 0.5f) < 0.0f;
            Status.Draw(c, 6 + bob, star.Floor(), 50, mirror, 0);
        }
    }

    /// <summary>
    /// Draws nothing unless 0 ≤ g &lt; 1. The drop slides 4 px down as g rises.
    /// </summary>
    private static void SweatDrop(PixelPen pen, Vector2 at, float g)
    {
        if (g < 0 || g >= 1)
        {
            return;
        }

        Vector2 drop = (at + new Vector2(0, 4 * g)).Floor();
        pen.Polygon(new[] { drop + new Vector2(0, -4), drop + new Vector2(2, -1), drop + new Vector2(2, 1), drop + new Vector2(-2, 1), drop + new Vector2(-2, -1) }, Sweat);
        pen.Dot(drop + new Vector2(-1, -1), SweatLit);
    }

    /// <summary>
    /// The sock is built in local points rotated by spin around the floored anchor. flop stretches
    /// the toe.
    /// </summary>
    private static void DrawSock(PixelPen pen, Vector2 at, float flop, float spin)
    {
        Vector2 o = at.Floor();
        Vector2 R(float x, float y)
        {
            float co = Mathf.Cos(spin), si = Mathf.Sin(spin);
            return (o + new Vector2(x * co - y * si, x * si + y * co)).Floor();
        }
        pen.Polygon(new[] { R(-2, -3), R(2, -3), R(2, 3 + flop), R(-2, 3) }, Sock);
        pen.Polygon(new[] { R(-2, 2), R(2, 2 + flop), R(5 + flop, 3 + flop), R(5 + flop, 5 + flop), R(-2, 5) }, Sock);
        pen.Line(R(-2, -2), R(2, -2), SockStripe);
        pen.Line(R(-2, 0), R(2, 0), SockStripe);
    }

    /// <summary>
    /// Topmost solid pixel in the column 45% of the way from the box centre to the tip. Falls back
    /// to the box top if the column is empty.
    /// </summary>
    private Vector2 Crown(int frame)
    {
        Rect2 box = Sprite.Bounds(frame);
        Vector2I tip = _tips[Mathf.PosMod(frame, _tips.Length)];
        int x = (int)Mathf.Lerp((float)box.GetCenter().X, (float)tip.X, 0.45f);
        for (int y = (int)box.Position.Y; y < (int)box.End.Y; y++)
        {
            if (Sprite.Solid(frame, x, y))
            {
                return new Vector2(x, y);
            }
        }

        return new Vector2(x, box.Position.Y);
    }

    /// <summary>
    /// Only the curly look shakes the stage: vertically, during the 0.3 to 0.4 s after the second
    /// hop, when it lands in the basket.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        float since = t - Hops[1];
        if (!_look.Curls || since < 0.3f || since >= 0.4f)
        {
            return Vector2I.Zero;
        }

        return new Vector2I(0, Jolt((SignatureArt.Step(t, 30f) % 2 == 0) ? 1 : -1));
    }

    /// <summary>
    /// A 0.04 s flash starting at the impact.
    /// </summary>
    public override float Flash(float t) => t >= Bump && t < Bump + 0.04f ? Bright(0.25f) : 0f;

    /// <summary>
    /// The card slides in from screen.X + 50 to the right, with the ease input reaching 1 0.3 s
    /// after CardFrom. From 2.2 s it drops 12 px (ease input reaching 1 at 2.32) and then springs
    /// back up to 4 px over HopTime. After ExitFrom it slides a full screen width as its ease input
    /// goes to 1 over Comes seconds.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float open = (screen.X + 50.0f) * (1.0f - SignatureArt.EaseOut((t - CardFrom) / 0.3f));
        float snap = t < 2.2f ? 0.0f : 12.0f * SignatureArt.EaseOut((t - 2.2f) / 0.12f) - 4.0f * Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - 2.32f) / HopTime, 0.0f, 1.0f));
        return new Vector2(Snap(open + screen.X * SignatureArt.EaseIn((t - ExitFrom) / Comes)), Snap(snap));
    }

    public WhiskersScene()
    {
    }

    /// <summary>
    /// Per-species tuning: Texel scales the close view, Curls picks the curly whiskers and the
    /// basket path, Long is the whisker point count, Out/Above/Below size the erased box around the
    /// tip, Roots gives three root row offsets, and Walk is the stage pace in px/s.
    /// </summary>
    private sealed record Look(int Texel, bool Curls, int Long, int Out, int Above, int Below, int[] Roots, float Walk);
}
