// Never Gives Up: the boxer's cutaway. In the close he runs under the hall
// lamps, stalls as the one overhead flickers, then throws a focus punch in a
// burst of flame; on the stage he runs out of the lamp-lit hall into
// daylight, landing a flurry of punches as the rival behind him drops back.
namespace TorsaTec.Game;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Color = Godot.Color;
using Mathf = Godot.Mathf;
using Vector2 = Godot.Vector2;
using static SpeedFx;
using static SignatureArt;
using static CutawayCue;

public sealed class NeverGivesUpScene : CutawayScene
{
    // A straight-armed sprint with a stall in the middle: he plants under the
    // flickering lamp, wobbles on two beats, then punches his way back up.
    private const float FullSeconds = 3.4f;
    private const float Flag = 0.2f;            // run begins
    private static readonly float[] Beats = { 0.52f, 0.66f };
    private const float Stagger = 0.34f;        // the lean starts to wobble
    private const float Down = 0.44f;           // he plants and drops
    private const float Glint = 0.74f;          // the glint in his eye
    private const float Bang = 0.8f;            // the focus punch
    private const float Up = 0.86f;             // back up off it
    private static readonly float[] Punches = { 1.8f, 1.9f, 2.02f, 2.12f, 2.26f };
    private const int Fold = 11;                // top of the lamp cones
    private const float Creep = 1.3f;           // iris width against its height
    private const float Level = 1.72f;          // the rival slows
    private const float Out = 2.52f;            // clear of the hall
    private const int Soffit = 40;              // the hall's ceiling line
    private const int LampY = 46;               // lamp housings
    private const int Walk = 104;               // the walkway band
    private const int Road = 112;               // where the road starts
    private const int Feet = 126;               // boxers' feet
    private const int Portal = 200;             // the hall's mouth
    private const int PortalW = 14;             // the pillar's width
    private const int Star = 0;                 // the burst's first cel
    private const int Little = 21;              // the burst's later cel

    private Vector2I _v1;
    private ImageTexture _wall1, _mouth2;
    private Streaks _streaks2;
    private static readonly Color[] Tile = { Rgb(176, 142, 98), Rgb(198, 164, 112), Rgb(150, 118, 82) };
    private static readonly Color Grout = Rgb(104, 80, 58),
                                  Grime = Rgb(86, 68, 52),
                                  Vault = Rgb(40, 34, 34), VaultLit = Rgb(66, 54, 46),
                                  Sodium = Rgb(255, 176, 70), SodiumHot = Rgb(255, 230, 160),
                                  Housing = Rgb(54, 50, 50), Dim = Rgb(150, 104, 64),
                                  Tarmac = Rgb(56, 48, 44), TarmacLit = Rgb(84, 68, 54),
                                  LineLit = Rgb(206, 160, 86), Curb = Rgb(116, 96, 78),
                                  CurbLit = Rgb(150, 122, 92), Rock = Rgb(78, 72, 68),
                                  RockDark = Rgb(56, 52, 50), RockLit = Rgb(118, 108, 96),
                                  Moss = Rgb(76, 98, 60), Concrete = Rgb(176, 172, 160),
                                  ConcreteLit = Rgb(222, 218, 204), ConcreteDark = Rgb(124, 120, 112);
    private static readonly Color[] Noon = { Rgb(110, 172, 232), Rgb(150, 198, 240), Rgb(196, 224, 248), Rgb(236, 244, 252) };
    private static readonly Color Far = Rgb(150, 178, 200), Slope = Rgb(118, 160, 92),
                                  SlopeLit = Rgb(150, 186, 104), SlopeDark = Rgb(88, 128, 76),
                                  SunRock = Rgb(188, 170, 140), SunRoad = Rgb(132, 128, 124),
                                  SunLine = Rgb(240, 236, 220), Rail = Rgb(214, 214, 210),
                                  RailDark = Rgb(150, 150, 150);
    private static readonly Color Rival = Rgb(30, 24, 26), RivalRim = Rgb(255, 170, 70);

    private Vector2I _o2;
    private int _width2, _height2;
    private int[] _hips = System.Array.Empty<int>();
    private Vector2[] _eyes = System.Array.Empty<Vector2>();
    private Rect2[][] _gloves = System.Array.Empty<Rect2[]>();
    private Color[] _glove = System.Array.Empty<Color>();         // flame ramp, charcoal->back->mid->fore->white
    private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");
    private MoveSheet _burst = StrikeSheet;

    protected override bool Load()
    {
        if (Species != "hitmonchan" || StrikeSheet.Sheet == null) return false;
        int n = Sprite.Count, w = Sprite.Size.X, h = Sprite.Size.Y;

        // Gloves: tally the saturated colours, then take the commonest one
        // whose hue is well clear of the body's dominant hue.
        var tally = new Dictionary<uint, int>();
        for (int i = 0; i < n; i++)
        {
            var r = Sprite.Bounds(i);
            for (int y = (int)r.Position.Y; y < (int)r.End.Y; y++)
                for (int x = (int)r.Position.X; x < (int)r.End.X; x++)
                    if (Sprite.ColorAt(i, x, y) is Color p && p.S > 0.5f && p.V > 0.45f)
                    {
                        // Packs the colour as 0xRRGGBB so identical pixels share one key; C()
                        // unpacks the same layout.
                        uint k = (uint)((p.R8 << 16) | (p.G8 << 8) | p.B8);
                        tally[k] = tally.GetValueOrDefault(k) + 1;
                    }
        }
        if (tally.Count == 0) return false;
        // A looser second tally over every third frame, used only to find the body's dominant hue.
        var hist = new Dictionary<uint, int>();
        for (int i = 0; i < n; i += 3)
        {
            var r = Sprite.Bounds(i);
            for (int y = (int)r.Position.Y; y < (int)r.End.Y; y++)
                for (int x = (int)r.Position.X; x < (int)r.End.X; x++)
                    if (Sprite.ColorAt(i, x, y) is Color p && p.S > 0.25f && p.V > 0.3f)
                    {
                        uint k = (uint)((p.R8 << 16) | (p.G8 << 8) | p.B8); hist[k] = hist.GetValueOrDefault(k) + 1;
                    }
        }
        if (hist.Count == 0) return false;
        var mode = hist.MaxBy(kv => kv.Value);
        Color modeC = C(mode.Key);
        uint orange = 0; foreach (var (k, ct) in tally)
        {
            // Hue wraps at 1, so the distance is taken the short way round: 0.95 against 0.05
            // gives 0.1, not 0.9.
            float dh = Mathf.Abs(C(k).H - modeC.H); dh = Math.Min(dh, 1f - dh);
            // The glove colour must sit at least 0.12 of the hue wheel from the body's commonest
            // colour, or the body itself would be picked.
            if (dh >= 0.12f && (orange == 0 || ct > tally[orange])) orange = k;
        }
        // Zero doubles as "none found", so a glove colour of pure black could never be chosen;
        // Load fails when no colour passes.
        if (orange == 0) return false;
        float hue = C(orange).H;
        var cols = new HashSet<uint>();
        foreach (var (k, ct) in tally)
        {
            Color c = C(k); float dh = Mathf.Abs(c.H - hue); dh = Math.Min(dh, 1f - dh);
            // Keeps glove-hued colours that occur often enough: with the glove colour counted 300
            // times, a shade needs more than 10 pixels.
            if (dh < 0.1f && ct * 30 > tally[orange]) cols.Add(k);
        }
        // The glove edges: every strongly saturated pixel in the glove's own hue.
        for (int i = 0; i < n; i++)
        {
            var r = Sprite.Bounds(i);
            for (int y = (int)r.Position.Y; y < (int)r.End.Y; y++)
                for (int x = (int)r.Position.X; x < (int)r.End.X; x++)
                    if (Sprite.ColorAt(i, x, y) is Color p && p.S > 0.6f)
                    {
                        float dh = Mathf.Abs(p.H - hue); dh = Math.Min(dh, 1f - dh);
                        if (dh < 0.1f) cols.Add((uint)((p.R8 << 16) | (p.G8 << 8) | p.B8));
                    }
        }
        // One patch list per frame, searched over the whole sprite sheet area.
        _gloves = Sprite.Patches(cols, new Rect2I(0, 0, w, h));
        for (int i = 0; i < n; i++)
        {
            var ps = new List<Rect2>(_gloves[i]);
            // Largest patches first so the two biggest survive as the two gloves; the later sort
            // puts them left to right, which the punch burst relies on.
            ps.Sort((a, b) => (b.Size.X * b.Size.Y).CompareTo(a.Size.X * a.Size.Y));
            if (ps.Count > 2) ps.RemoveRange(2, ps.Count - 2);
            ps.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
            _gloves[i] = ps.ToArray();
            // Every frame needs at least one glove; a frame without one fails the whole load
            // rather than leaving an empty entry.
            if (ps.Count == 0) return false;
        }
        // Five in its own hue, darkest to brightest: charcoal, back, mid,
        // fore, and a white-washed fore.
        var cs = new List<Color>();
        foreach (uint k in cols) cs.Add(C(k));
        cs.Sort((a, b) => Luma(a).CompareTo(Luma(b)));
        // Picks five shades from the luminance-sorted list; with 9 colours these are indices 0, 3,
        // 6 and 8, plus the brightest washed 60% towards white.
        _glove = new[]
        {
            cs[0], cs[cs.Count / 3], cs[cs.Count * 2 / 3], cs[cs.Count - 1],
            Mix(cs[cs.Count - 1], Colors.White, 0.6f),
        };
        Color[] ramp = _glove;
        _burst = StrikeSheet.Recolored(c =>
        {
            float l = Luma(c);
            // Maps the strike sheet onto the glove ramp by brightness, so the charcoal entry
            // ramp[0] is never used here.
            return l > 0.9f ? Colors.White : l > 0.75f ? ramp[4] : l > 0.55f ? ramp[3] : l > 0.35f ? ramp[2] : ramp[1];
        });

        _eyes = new Vector2[n];
        _hips = new int[n];
        for (int i = 0; i < n; i++)
        {
            var r = Sprite.Bounds(i);
            var eye = Vector2.Zero; int count = 0;
            // Only the top 40% of the frame is searched, so bright highlights lower down are not
            // taken for the eye.
            for (int y = (int)r.Position.Y; y < (int)(r.Position.Y + r.Size.Y * 0.4f); y++)
                for (int x = (int)r.Position.X; x < (int)r.End.X; x++)
                    if (Sprite.ColorAt(i, x, y) is Color c && Luma(c) > 0.92f) { eye += new Vector2(x, y); count++; }
            // Without near-white pixels the eye falls back to a point right of centre, 28% down
            // the frame.
            _eyes[i] = count > 0 ? eye / count : new Vector2(r.GetCenter().X + r.Size.X * 0.15f, r.Position.Y + r.Size.Y * 0.28f);
            // Default hip line at 70% of the height, kept if no row below shows split legs.
            _hips[i] = (int)(r.Position.Y + r.Size.Y * 0.7f);
            // The hips: the first row in the lower part where the legs split
            // into at least two runs with a gap of four pixels or more.
            for (int y = (int)(r.Position.Y + r.Size.Y * 0.6f); y < (int)r.End.Y - 4; y++)
            {
                int runs = 0, gap = 0, best = 0; bool prev = false;
                for (int x = (int)r.Position.X; x < (int)r.End.X; x++)
                {
                    bool s = Sprite.Solid(i, x, y);
                    // best records the widest gap seen before a new run starts, so a gap trailing
                    // off the right edge is never counted.
                    if (s && !prev) { runs++; best = Math.Max(best, gap); gap = 0; }
                    if (!s && runs > 0) gap++;
                    prev = s;
                }
                if (runs >= 2 && best >= 4) { _hips[i] = y; break; }
            }
        }
        return true;
    }

    private static Color C(uint k) => Color.Color8((byte)(k >> 16), (byte)(k >> 8), (byte)k);
    private static float Luma(Color c) => 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;

    public override int CloseTexel => 10;
    public override Color NameEdge => Rgb(118, 30, 18);

    public override CutawayCue[] Cues => new CutawayCue[]
    {
        Sound(0.04f, "DUN_Tile_Step", 0.4f),                // the laces
        Sound(Flag, "DUN_Speed_Down", 0.55f),                // the ref's flag
        Sound(Down, "DUN_Stomp", 0.55f),                     // he plants

        Sound(Beats[0], "DUN_Stomp", 0.4f),                  // beat one
        Sound(Beats[1], "DUN_Stomp", 0.45f),                 // beat two
        Sound(0.72f, "DUN_Reversal", 0.7f),                  // "!", pressure lifts
        Sound(Bang, "DUN_Punch", 0.85f),                     // the focus punch
        Cry(Bang + 0.04f, 0.9f),                             // and his voice
        Sound(Up, "DUN_Attack_Up", 0.6f),                    // up off it

        Sound(1.11f, "DUN_Tile_Step", 0.35f),
        Sound(Creep, "DUN_Feint", 0.35f),
        Sound(Punches[0], "DUN_Bullet_Punch", 0.6f),         // tap tap tap tap
        Sound(Punches[2], "DUN_Bullet_Punch", 0.6f),
        Sound(Punches[4], "DUN_Drain_Punch", 0.7f),          // dig in deep

        Sound(2.50f, "DUN_Morning_Sun", 0.6f),               // out into the day
        Sound(2.62f, "DUN_Stat_Up", 0.55f),
        Sound(ExitFrom, "DUN_Speed_Up", 0.55f),              // off he goes
    };

    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The stage is baked four cells larger each way than the cells it is given.
        _width2 = cells.X + 4; _height2 = cells.Y + 4;

        var a = _o2;
        int w = _v1.X + 2, b = _v1.Y + 2;
        // Everything in the close backdrop is placed from this row, 74 above the bottom;
        // PaintClose works out the same row to line the lamps up.
        int bot = b - 74;                                    // the curb row, camera-fixed
        // 24 extra columns let the wall scroll by up to one 24-pixel repeat without showing an
        // edge.
        var bk = new Bake(w + 24, b);
        bk.Gradient(0, bot + 10, Vault, VaultLit);
        Tiles(bk, bot + 10, bot + 54, 8, 5);
        Walkway(bk, bot + 54, bot + 60);
        Tarmac2(bk, bot + 60, b, bot + 66, 24);
        // Every column past the first 24 copies the column 24 to its left, so the wall repeats
        // every 24 pixels.
        var wallImg = ((Texture2D)bk.Texture()).GetImage();
        for (int y = 0; y < b; y++)
            for (int x = 24; x < bk.Width; x++)
                bk.Put(x, y, wallImg.GetPixel(x % 24, y));
        _wall1 = bk.Texture();

        var dk = new Bake(_width2 + 24, _height2);
        int mouth = a.X + Portal;
        dk.Gradient(0, a.Y + 110, Noon);
        dk.Gradient(a.Y + 110, _height2, Noon[^1], Noon[^1]);
        // A fixed seed gives the same tree spacing on every bake.
        var rng = new System.Random(4);
        for (int x = mouth; x < dk.Width; x++)               // the far hills, high and low
        {
            float h1 = 64 + 10 * Mathf.Sin(x * 0.05f) + 6 * Mathf.Sin(x * 0.13f + 1);
            for (int y = a.Y + (int)h1; y < a.Y + Road; y++)
                dk.Put(x, y, y < a.Y + (int)h1 + 2 ? Mix(Far, Colors.White, 0.3f) : Far);
            // The near slope drops 0.12 pixels for every pixel away from the mouth; the trees
            // below use the same slope so they stand on it.
            float h2 = 86 + 0.12f * (x - mouth) + 4 * Mathf.Sin(x * 0.09f);
            for (int y = a.Y + (int)h2; y < a.Y + Road; y++)
                dk.Put(x, y, y < a.Y + (int)h2 + 2 ? SlopeLit : Hash(x, y) < 0.2f ? SlopeDark : Slope);
        }
        for (int x = mouth; x < dk.Width; x += 9 + rng.Next(9))  // trees on the downslope
        {
            int y0 = a.Y + 92 + (int)(0.12f * (x - mouth)) + rng.Next(6);
            dk.Oval(x - 3, y0 - 7, x + 3, y0, SlopeDark);
            dk.Oval(x - 2, y0 - 7, x + 2, y0 - 2, Slope);
        }
        for (int x = mouth; x < dk.Width; x++)               // the road, with its centre line
            for (int y = a.Y + Road; y < _height2; y++)
            {
                float d = y - a.Y - Road;
                Color rc = d < 2 ? Concrete
                    : Hash(x, y * 7) < 0.1f ? Mix(SunRoad, Colors.Black, 0.12f) : SunRoad;
                if (d is >= 26 and < 28 && Mathf.PosMod(x, 30) < 18) rc = SunLine;
                dk.Put(x, y, rc);
            }
        for (int x = mouth; x < dk.Width; x++)               // two rail strands with their posts
        {
            dk.Put(x, a.Y + Road - 8, Rail);
            dk.Put(x, a.Y + Road - 7, RailDark);
            if (Mathf.PosMod(x, 16) < 2)
                for (int y = a.Y + Road - 8; y < a.Y + Road; y++)
                    dk.Put(x, y, Mathf.PosMod(x, 16) == 0 ? Rail : RailDark);
        }
        for (int x = 0; x < mouth; x++)                      // the hall's rock down to its soffit
        {
            for (int y = 0; y < a.Y + Soffit; y++) dk.Put(x, y, RockAt(x, y));
            for (int y = a.Y + Soffit; y < a.Y + Soffit + 8; y++)
                dk.Put(x, y, y == a.Y + Soffit ? Grime : Vault);
        }
        // The hall floor: darkened, then washed towards the light near the
        // portal.
        var bg = new Bake(mouth, _height2);
        Tiles(bg, a.Y + Soffit + 8, a.Y + Walk, 8, 5);
        Walkway(bg, a.Y + Walk, a.Y + Road);
        Tarmac2(bg, a.Y + Road, _height2, a.Y + Road + 26, 30);
        // The floor is baked apart first so its pixels can be read back and shaded before they go
        // onto the stage.
        var prePlaza = ((Texture2D)bg.Texture()).GetImage();
        for (int y = a.Y + Soffit + 8; y < _height2; y++)
            for (int x = 0; x < mouth; x++)
            {
                Color c = prePlaza.GetPixel(x, y);
                // The wash ramps up over the last 70 pixels before the mouth: 0 at mouth-70, 1 at
                // the mouth, squared for a late rise.
                float wm = Mathf.Clamp((x - (mouth - 70)) / 70f, 0f, 1f);
                c = Mix(Mix(c, Rgb(30, 24, 22), 0.25f), Mix(c, Rgb(236, 232, 220), 0.2f), wm * wm);
                dk.Put(x, y, c);
            }

        // The portal's pillar, banded every ten rows.
        for (int y = 0; y < a.Y + Road; y++)
            for (int x = mouth; x < mouth + PortalW; x++)
            {
                int px = x - mouth;
                dk.Put(x, y, px < 2 ? ConcreteDark
                    : px < 4 ? Concrete
                    : px >= PortalW - 2 ? ConcreteLit
                    : y % 10 == 0 ? ConcreteDark : Concrete);
            }

        for (int x = mouth - 6; x < mouth + PortalW + 4; x++)   // the soffit, lit on its upper edge
            for (int y = a.Y + Soffit - 12; y < a.Y + Soffit - 6; y++)
                dk.Put(x, y, y == a.Y + Soffit - 12 ? ConcreteLit : Concrete);
        for (int x = mouth + PortalW; x < dk.Width; x++)       // the wall's silhouette carries on out
        {
            // The ridge climbs half a pixel for each pixel past the pillar, so the rock thins out
            // into the daylight.
            float ridge = a.Y + 22 - 0.5f * (x - mouth - PortalW) + 5 * Mathf.Sin(x * 0.2f);
            for (int y = 0; y < (int)ridge; y++)
                dk.Put(x, y, Mix(RockAt(x, y), SunRock, 0.55f));
            // Clamped at zero so a ridge that has risen above the top draws no moss rows off the
            // image.
            for (int y = System.Math.Max(0, (int)ridge - 2); y < (int)ridge; y++) dk.Put(x, y, Moss);
        }
        _mouth2 = dk.Texture();

        // Streaks for the run out, in the lamps' colours.
        _streaks2 = new Streaks(24, new Rect2(0, a.Y + Soffit, _width2, 120), Little, 300, new[] { Sodium, Dim }, 6, 20);
    }

    // The hall's rock: noise blocks, with darker seams along two waves.
    private static Color RockAt(int x, int y)
    {
        // Integer divisions make the noise come in blocks roughly 6 by 5 pixels.
        float n = Hash(x / 6 + y / 5 * 37, y / 4 * 11);
        if (Mathf.Sin(x * 0.11f + y * 0.21f) + 0.6f * Mathf.Sin(x * 0.05f - y * 0.17f) > 1.25f) return RockDark;
        return n < 0.18f ? RockDark : n > 0.86f ? RockLit : Rock;
    }

    // The tile floor: tiles in three tones with grout between, grime creeping
    // over the lower part.
    private static void Tiles(Bake b, int y0, int y1, int tw, int th)
    {
        for (int y = y0; y < y1; y++)
            for (int x = 0; x < b.Width; x++)
            {
                int c = (y - y0) / th;
                // The last row and column of each tile cell are grout, so a tile of 8 by 5 shows 7
                // by 4 pixels of colour.
                bool gap = (y - y0) % th == th - 1 || x % tw == tw - 1;
                // Multiplying by 2.99 keeps the index within 0 to 2 when the hash is just below 1.
                Color cc = gap ? Grout : Tile[(int)(Hash((x / tw) * 7 + 3, c * 13) * 2.99f)];
                if (!gap && (y - y0) % th == 0) cc = Mix(cc, Colors.White, 0.1f);
                float df = (y - y0) / (float)(y1 - y0);
                // Grime only starts past 55% of the band and creeps further in towards the bottom.
                if (df > 0.55f && df - 0.55f > Hash(x, y) * 0.8f) cc = Mix(cc, Grime, 0.5f);
                b.Put(x, y, cc);
            }
    }

    // The walkway band: a lit curb edge, pavers, and a grimy foot.
    private static void Walkway(Bake b, int y0, int y1)
    {
        for (int y = y0; y < y1; y++)
            for (int x = 0; x < b.Width; x++)
                b.Put(x, y, y == y0 ? CurbLit
                    : y == y1 - 1 ? Grime
                    : x % PortalW == 0 ? Grout : Curb);
    }

    /// <summary>
    /// Tarmac with sparse lit flecks and a dashed line two rows thick starting at row `line`, lit
    /// for three fifths of each `every` stretch.
    /// </summary>
    private static void Tarmac2(Bake b, int y0, int y1, int line, int every)
    {
        for (int y = y0; y < y1; y++)
            for (int x = 0; x < b.Width; x++)
            {
                Color c = Hash(x, y * 5) < 0.12f ? TarmacLit : Tarmac;
                if (y - line is >= 0 and < 2 && x % every < every * 3 / 5) c = LineLit;
                b.Put(x, y, c);
            }
    }

    // A boxer frame, leaned about its foot and optionally knelt at the hips.
    private void DrawBoxer(CanvasItem c, int frame, Vector2 at, int kneel, float lean, Color light, bool white = false)
    {
        frame = Mathf.PosMod(frame, Sprite.Count);
        at = at.Floor();
        var r = Sprite.Bounds(frame);
        // The pivot is the centre of the frame's foot, so the lean turns him about where he
        // stands.
        var pivot = (at + new Vector2(r.GetCenter().X, r.End.Y)).Floor();
        bool ang = Mathf.Abs(lean) >= 0.01f;
        // With a transform set, drawing is relative to the pivot, so the position is moved into
        // that space.
        if (ang) { c.DrawSetTransform(pivot, lean); at -= pivot; }
        int hip = _hips[frame];
        // Kneeling draws the body above the hip lowered by `kneel`, then the legs from below the
        // hip in place, so he sinks without his feet moving.
        if (kneel > 0) { Sprite.Draw(c, frame, at + new Vector2(0, kneel), light, white, 0, hip); Sprite.Draw(c, frame, at, light, white, hip + kneel); }
        else Sprite.Draw(c, frame, at, light, white);
        if (ang) c.DrawSetTransform(Vector2.Zero, 0);
    }

    /// <summary>
    /// Maps a point on the sprite to the screen the same way DrawBoxer draws it, with the kneel and
    /// the lean, so effects stay fixed to him.
    /// </summary>
    private Vector2 Point(int frame, Vector2 at, int kneel, float lean, Vector2 p)
    {
        frame = Mathf.PosMod(frame, Sprite.Count);
        var r = Sprite.Bounds(frame);
        var pivot = (at.Floor() + new Vector2(r.GetCenter().X, r.End.Y)).Floor();
        // Only points above the hip line drop with the kneel, as in DrawBoxer.
        var pt = at.Floor() + p + new Vector2(0, p.Y < _hips[frame] ? kneel : 0);
        if (Mathf.Abs(lean) < 0.01f) return pt;
        var d = pt - pivot; float ca = Mathf.Cos(lean), sa = Mathf.Sin(lean);
        return pivot + new Vector2(d.X * ca - d.Y * sa, d.X * sa + d.Y * ca);
    }

    // A flame tongue on each glove, rooted low on the glove; k scales it.
    private void Blaze(PixelPen pen, int frame, Vector2 at, int kneel, float lean, float k, float t, float bend)
    {
        if (k <= 0) return;
        frame = Mathf.PosMod(frame, Sprite.Count);
        var ramp = new[] { _glove[1], _glove[2], _glove[3], _glove[4] };
        foreach (var g in _gloves[frame])
        {
            var foot = Point(frame, at, kneel, lean, g.GetCenter() + new Vector2(0, g.Size.Y * 0.3f));
            SignatureArt.Tongue(pen, foot.X, foot.Y, (g.Size.Y + 10) * k * Flicker((int)g.Position.X, t, 0.2f),
                (g.Size.X + 2) * k, bend, 1f, ramp);
        }
    }

    // The rival: drawn in near-black with an orange rim offset up and right.
    // Feet at the given point.
    private static void DrawRival(PixelPen pen, Vector2 feet, float s, int step, float rim)
    {
        // The rim copy is drawn first, offset up and right, so the dark figure covers it except
        // along that edge.
        foreach (var (o, c) in new[] { (new Vector2(1, -1), RivalRim with { A = rim }), (Vector2.Zero, Rival) })
        {
            Vector2 Pt(float x, float y) => (feet + o + new Vector2(x, y) * s).Floor();
            int th = Math.Max(1, (int)(3 * s));
            pen.Polygon(new[] { Pt(-8, -30), Pt(2, -36), Pt(9, -30), Pt(8, -16), Pt(-2, -13), Pt(-9, -19) }, c);
            pen.Disc(Pt(6, -39), 6 * s, c);
            pen.Polygon(new[] { Pt(1, -43), Pt(-1, -51), Pt(5, -44) }, c);
            pen.Polygon(new[] { Pt(9, -42), Pt(13, -49), Pt(12, -40) }, c);
            bool a = step % 2 == 0;
            pen.Line(Pt(-3, -14), a ? Pt(7, -1) : Pt(-7, -1), c, th);
            pen.Line(Pt(1, -14), a ? Pt(-6, 0) : Pt(8, 0), c, th);
            pen.Line(Pt(5, -29), a ? Pt(14, -24) : Pt(12, -20), c, th);
        }
    }

    // A sweat drop flung from `from` along v, falling as it goes.
    private static readonly Color Sweat = Rgb(200, 232, 255);
    private static void Drop(PixelPen pen, Vector2 from, Vector2 v, float g, float size)
    {
        // g is how far along the flight it is; outside 0 to 1 the drop is not drawn.
        if (g < 0 || g >= 1) return;
        // Falls with g squared; a size-2 drop falls twice as far, 60 pixels by the end.
        var p = (from + v * g + new Vector2(0, 30 * g * g * size)).Floor();
        pen.Dot(p, Sweat, Math.Max(1, (int)size));
        pen.Dot(p + new Vector2(0, -1), Colors.White, 1);
    }

    // ── The close ────────────────────────────────────

    private static float CloseSpeed(float t) => t switch
    {
        < Flag => 70f,
        < Down => Mathf.Lerp(70, 0, (t - Flag) / (Down - Flag)),  // planting
        < Up => 0f,
        _ => 80f * EaseIn((t - Up) / Flag),          // up off it
    };
    private static float CloseRun(float t)
    {
        // Adds the speed up in 1/120 s steps, so the cost grows with t; the wall, lamps and this
        // all rely on the same distance.
        float x = 0; for (float u = 0; u < t; u += 1 / 120f) x += CloseSpeed(u) / 120f;
        return x;
    }
    public override Vector2I CloseView(float t)
    {
        // The view shakes while he plants and again for a moment after the punch.
        bool dip = t is >= Down and < 0.5f || (t is >= Bang and < 0.9f);
        return dip ? new Vector2I(1 + Jolt(Step(t, 30) % 2 == 0 ? 1 : -1), 1) : new Vector2I(1, 1);  // the dip
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        var v = _v1;
        int w = v.X + 2, b = v.Y + 2;
        PixelPen pen = Pen(c);
        int bot = b - 74;
        float run = CloseRun(t);
        // The wall repeats every 24 pixels, so only the remainder of the distance is needed.
        c.DrawTexture(_wall1, new Vector2(-Mathf.PosMod(Mathf.Round(run), 24), 0));
        float mx = Mathf.Floor(w * 0.42f), lit = 1f;      // the lamps, every 70 pixels
        // Lamps 70 apart, with one extra on each side so none appear or vanish at the edges.
        for (float x = -Mathf.PosMod(run, 70) - 70 + 20; x < w + 70; x += 70)
        {
            float e = 1f;
            // Only the lamp within 35 pixels of the boxer flickers, and only until the punch.
            if (Mathf.Abs(x - mx) < 35 && t is >= 0.4f and < Bang)
                e = (Step(t, 20) % 5 == 0) ? 0.6f : 0.12f;   // flickering, mostly out
            pen.Box(new Rect2(x - 6, bot + 6, 12, 3), Housing);
            pen.Box(new Rect2(x - 5, bot + 9, 10, 2), e > 0.5f ? SodiumHot : Dim);
            if (e > 0.05f)
            {
                pen.Polygon(new Vector2[] { new(x - 5, bot + Fold), new(x + 5, bot + Fold), new(x + 26, bot + 60), new(x - 26, bot + 60) }, Sodium with { A = 0.14f * e });
                pen.Oval(new Vector2(x, bot + 64), new Vector2(26, 4), Sodium with { A = 0.22f * e });
            }
            // lit falls as the nearest working lamp gets closer; 42 pixels off or a dark lamp
            // counts as no light.
            lit = Mathf.Min(lit, Mathf.Abs(x - mx) / 42f + (1 - e));
        }
        float il = Mathf.Clamp(1 - lit, 0, 1);
        var curb = Mix(Rgb(176, 120, 82), Rgb(255, 228, 188), il);

        float boost = t < Up ? Step(t, t < Flag ? 14 : 8) : Step(t, 16);
        var rb = Sprite.Bounds((int)boost);
        // A bob while running, the dip at the hips through the stall, and a
        // lean that wobbles on the beats and swings back after the glint.
        float kn = t < Down ? Step(t, t < Flag ? 7 : 4) % 2 * (t < Flag ? 1 : 2) : 0;
        // The 11-pixel kneel comes in over 0.06 s on planting and goes again over 0.08 s once he's
        // up.
        float dip = t < Down ? 0 : t < Up
            ? (float)Math.Round(11 * EaseOut((t - Down) / 0.06f))
            : (float)Math.Round(11 * (1 - EaseOut((t - Up) / 0.08f)));
        float lean = t < Flag ? 0.06f
            : t < Stagger ? 0.06f + 0.1f * (t - Flag) / 0.14f
            : t < Down ? 0.16f + 0.08f * Mathf.Sin((t - Stagger) * 40)
            : t < Glint ? 0.3f + 0.05f * (t - Down)
            : t < Up ? Mathf.Lerp(0.3f, -0.04f, EaseOut((t - Glint) / 0.1f))
            : 0.02f;
        // Through the wobble he shifts one pixel left and right on alternate steps.
        var at = new Vector2(mx - rb.GetCenter().X + (t is >= Stagger and < Down ? Step(t, 12) % 2 * 2 - 1 : 0), b - 74 + 66 - rb.End.Y + kn);
        var ctr = new Vector2(mx, bot + 66);
        pen.Oval(ctr, new Vector2(14, 2), Rgb(24, 18, 16) with { A = 0.5f });
        DrawBoxer(c, (int)boost, at, (int)dip, lean, curb);
        // A grey wash over him through the run, fading out after the glint.
        if (t is >= Flag and < Up)
            DrawBoxer(c, (int)boost, at, (int)dip, lean, Rgb(120, 120, 130) with
            { A = 0.35f * Mathf.Clamp((t - Flag) / 0.3f, 0, 1) * (t < Glint ? 1 : 1 - (t - Glint) / (Up - Glint)) }, white: true);
        // Sweat flicked off his head through the run.
        for (int i = 0; i < 9; i++)
        {
            float u = 0.1f + i * 0.05f;
            if (u > 0.56f) break;
            var head = Point((int)boost, at, (int)dip, lean, _eyes[Mathf.PosMod((int)boost, _eyes.Length)] + new Vector2(-2, -6));
            Drop(pen, head, new Vector2(-14 - 10 * Hash(i, 3), -12 + 10 * Hash(i, 4)), (t - u) / 0.35f, 1f + i % 2);
        }
        // The fire: the gloves' tongues light on the hit, then die down.
        float flame = t < Bang ? 0 : t < 0.96f ? EaseOut((t - Bang) / 0.08f) : Mathf.Lerp(1, 0.45f, (t - Up - 0.1f) / 0.2f);
        Blaze(pen, (int)boost, at, (int)dip, lean, flame * 0.9f, t, -2);
        // The punch: one burst between the gloves, with a ring spreading from it.
        int rs = Mathf.PosMod((int)boost, Sprite.Count);
        if (t >= Bang && t < 1.0f && _gloves[rs].Length > 0)
        {
            // The burst sits midway between the first and last glove, that is between the
            // outermost gloves.
            var first = _gloves[rs]; var post = Point((int)boost, at, (int)dip, lean, (first[0].GetCenter() + first[^1].GetCenter()) / 2);
            _burst.Draw(c, 0, post.Floor(), 48, false, 0, 96, new Color(1, 1, 1, 1 - (t - Bang) / 0.2f));
            var p = post.Floor(); float r = 6 + 160 * (t - Bang);
            pen.Ring(p, r, Colors.White with { A = 0.7f * (1 - (t - Bang) / 0.2f) }, 2);
        }
        if (t is >= Glint and < Up)
            pen.Sparkle(Point((int)boost, at, (int)dip, lean,
                _eyes[Mathf.PosMod((int)boost, _eyes.Length)]).Floor() + new Vector2(1, -1), 2 + (int)((t - Glint) / 0.04f) % 2 * 2, Colors.White, Colors.White);

        // The iris: an ellipse closing in from the flag, tightening on each
        // beat, and opening again after the punch.
        float vig = 0;
        if (t >= Flag && t < Bang)
        {
            // The iris closes over 0.24 s to 0.35, each beat adds up to 0.22, easing back by 30%
            // after; it opens fully within 0.12 s of the punch.
            vig = Mathf.Clamp((t - Flag) / 0.24f, 0, 1) * 0.35f;
            foreach (float beat in Beats)
            {
                float u = t - beat;
                if (u >= 0) vig += 0.22f * (u < 0.06f ? EaseOut(u / 0.06f) : 1 - 0.3f * Math.Min(1, (u - 0.06f) / 0.1f));
            }
        }
        else if (t >= Bang) vig = Math.Max(0f, 0.7f - (t - Bang) / 0.12f * 0.7f);
        if (vig > 0)
        {
            // The iris is 1.3 times wider than it is tall and centred on the soffit above him.
            var centre = new Vector2(mx, bot + Soffit); float r = b * (StageFrom - 0.75f * vig), cr = r * Creep;
            for (int y = 0; y < b; y++)
            {
                // Half-width of the ellipse on this row; rows above or below it are fully dark.
                float d = y + 0.5f - centre.Y, k = d * d < r * r ? cr * Mathf.Sqrt(1 - d * d / (r * r)) : 0;
                int l1 = (int)Mathf.Max(0, centre.X - k), r1 = (int)Mathf.Min(w, centre.X + k);
                if (l1 > 0) pen.Box(new Rect2(0, y, l1, 1), Rgb(6, 4, 4));
                if (r1 < w) pen.Box(new Rect2(r1, y, w - r1, 1), Rgb(6, 4, 4));
                float rim = 3;
                // A half-dark 3-pixel band on the inner edge of each side softens the iris.
                if (k > 0) { pen.Box(new Rect2(l1, y, Math.Min(rim, k), 1), Rgb(6, 4, 4) with { A = 0.5f }); pen.Box(new Rect2(Math.Max(l1, r1 - rim), y, Math.Min(rim, k), 1), Rgb(6, 4, 4) with { A = 0.5f }); }
            }
        }
    }

    // ── The stage ────────────────────────────────────

    private static float RacerX(float t)
    {
        float x = 26f;                          // just inside the mouth
        for (float u = StageFrom; u < t; u += 1 / 120f)
        {
            // He jogs at 40, speeds to 150 in the half second after the first punch, and shoots
            // off once he exits.
            float v = u < Punches[0] ? 40f
                : u < Out ? Mathf.Lerp(40f, 150, EaseOut((u - Punches[0]) / 0.5f))
                : u < ExitFrom ? 150 : 150f + 900f * (u - ExitFrom);
            x += v / 120f;
        }
        return x;
    }
    // The rival's own run: a quick clip until the flats, then he slows and
    // drops back once the punches start.
    private static float RivalX(float t)
    {
        float x = -40f;                        // just behind the camera
        for (float u = 0.9f; u < t; u += 1 / 120f)
        {
            // The rival runs at 120 until Level, slows to 45, then to 20 over 0.3 s from the third
            // punch.
            float v = u < Level ? 120f
                : u < Punches[2] ? 45f
                : Mathf.Lerp(45f, 20f, Mathf.Clamp((u - Punches[2]) / 0.3f, 0, 1));
            x += v / 120f;
        }
        return x;
    }

    public override Vector2I StageView(float t)
    {
        foreach (float p in Punches) if (t >= p && t < p + 0.05f) return new Vector2I(Jolt(1), 0);
        return Vector2I.Zero;
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        PixelPen pen = Pen(c);
        c.DrawTexture(_mouth2, Vector2.Zero);
        int mouth = o.X + Portal;
        // The hall's lamps, every 56 pixels up to the portal.
        for (int hx = o.X + 18; hx < o.X + Portal - 10; hx += 56)
        {
            pen.Box(new Rect2(hx - 5, o.Y + LampY - 6, 10, 3), Housing);
            pen.Box(new Rect2(hx - 4, o.Y + LampY - 3, 8, 2), SodiumHot);
            pen.Polygon(new Vector2[] { new(hx - 4, o.Y + LampY - 1), new(hx + 4, o.Y + LampY - 1), new(hx + 22, o.Y + Road + 6), new(hx - 22, o.Y + Road + 6) }, Sodium with { A = 0.12f });
            pen.Oval(new Vector2(hx, o.Y + Road + 10), new Vector2(24, 5), Sodium with { A = 0.2f });
        }
        // A white wash over the hall's last stretch as he comes out.
        float blend = EaseOut((t - Out + 0.1f) / 0.2f) * (1 - EaseIn((t - Out - 0.2f) / 0.5f));
        if (blend > 0f)
        {
            for (int k = 0; k < 6; k++) pen.Box(new Rect2(o.X + Portal - 8 * (k + 1), o.Y + Soffit + 8,
                8, _height2 - o.Y - Soffit - 8), Colors.White with { A = 0.3f * blend * (1 - k / 6f) });
        }

        float lx = RivalX(t);
        // The rival is hidden until he has run clear of where he starts, behind the camera.
        if (t >= 0.9f && lx > -40f)
        {
            // A cosine with a 56-pixel period, the same as the lamp spacing and 18 from their
            // start, is brightest right under a lamp.
            float lit = 0.5f + 0.5f * Mathf.Cos(((lx - 18) / 56) * Mathf.Tau);   // brightest under each lamp
            DrawRival(pen, new Vector2(o.X + lx, o.Y + Feet - 2), 1,
                Step(t, t < Level ? 12 : 7), 0.35f + 0.6f * lit);
        }

        float x = RacerX(t);
        int f = Step(t, 14);
        var r = Sprite.Bounds(f);
        // Picks the latest punch still within 0.08 s, which pushes him 3 pixels forward.
        int hit = -1; for (int i = 0; i < Punches.Length; i++) if (t >= Punches[i] && t < Punches[i] + 0.08f) hit = i;
        float lean = hit >= 0 ? 3.0f : 0;
        float lean2 = t < Punches[0] ? 0.1f + 0.05f * Mathf.Sin(t * 9) : t < Out ? 0.12f : 0.06f;
        float kn = Step(t, t < Punches[0] ? 5 : 10) % 2 * (t < Punches[0] ? 2 : 1);
        var at = new Vector2(o.X + x - r.GetCenter().X + lean, o.Y + Feet - r.End.Y + kn);
        // He turns white over the 50 pixels starting 30 before the mouth.
        float hero = Mathf.Clamp((o.X + x - (mouth - 30)) / 50, 0, 1);
        float facing = 0.5f + 0.5f * Mathf.Cos(((x - 18) / 56) * Mathf.Tau);  // brightest under each lamp
        var curb = Mix(Mix(Rgb(170, 116, 80), Rgb(255, 214, 160), facing), Colors.White, hero);
        var fp = new Vector2(o.X + x, o.Y + Feet);
        pen.Oval(fp, new Vector2(12, 2), Rgb(20, 16, 14) with { A = 0.5f * (1 - hero * 0.4f) });
        if (t >= ExitFrom)                 // fading after-images on the way out
            for (int k = 2; k >= 1; k--)
                DrawBoxer(c, f, at - new Vector2(k * PortalW, 0), 0, lean2, _glove[3] with { A = 0.18f * (3 - k) }, true);
        DrawBoxer(c, f, at, 0, lean2, curb);
        Blaze(pen, f, at, 0, lean2, t < Punches[0] ? 0.35f : 0.55f + (hit >= 0 ? 0.3f : 0f), t, -6);
        // A little burst at each punch.
        for (int i = 0; i < Punches.Length; i++)
        {
            float pt = t - Punches[i];
            if (pt is < 0 or >= 0.16f) continue;
            int gloveFrame = Mathf.PosMod(f, Sprite.Count);
            if (_gloves[gloveFrame].Length == 0) break;
            // The punches take the gloves in turn.
            var g = _gloves[gloveFrame][i % _gloves[gloveFrame].Length];
            var pt2 = Point(f, at, 0, lean2, g.GetCenter()) + new Vector2(12 + 40 * pt, -2 + i % 2 * 4);
            _burst.Draw(c, pt < 0.05f ? 0 : Little, pt2.Floor(), 48, false, 0, 96, new Color(1, 1, 1, 1 - pt / 0.16f));
            for (int k = 0; k < 3; k++)    // short pale smears behind the star
                pen.Line(pt2 + new Vector2(-14 - k * 3, -3 + k * 3), pt2 + new Vector2(-6 - k * 3, -3 + k * 3),
                    _glove[3] with { A = (1 - pt / 0.16f) }, 1);
        }
        for (int i = 0; i < 6; i++)            // sweat off his head along the run
        {
            float u = StageFrom + i * 0.14f;
            if (u > Out) break;
            var head = Point(f, at, 0, lean2, _eyes[Mathf.PosMod(f, _eyes.Length)] + new Vector2(-3, -5));
            Drop(pen, head, new Vector2(-12, -8 + 6 * Hash(i, 9)), (t - u) / 0.3f, 1);
        }
        // As he clears the hall: rays fanning out from the portal's edge.
        float after = t - Out;
        if (after is >= 0 and < 0.4f)
        {
            var cen = new Vector2(mouth + PortalW, o.Y + 80);
            for (int i = 0; i < 10; i++)
            {
                float a = Mathf.Pi * (-0.5f + i / 9f);
                float rr = 40 + 60 * EaseOut(after / 0.3f);
                var inner = cen + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 18;
                var outer = cen + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
                pen.Line(inner, outer, Colors.White with { A = 0.6f * (1 - after / 0.4f) }, 1);
            }
        }
        if (t >= ExitFrom) _streaks2.Draw(c, t, Vector2.Zero, 12, null);
    }

    public override float Flash(float t)
    {
        if (t is >= Bang and < 0.85f) return Bright(0.35f);
        // The flash on leaving the hall drops from 0.45 to zero over 0.08 s.
        if (t is >= Out and < 2.6f) return Bright(0.45f * (1 - (t - Out) / 0.08f));
        return 0;
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float d = t - CardFrom;
        // The card slides in from off screen in 0.08 s, kicks 60 pixels left and back, shaking,
        // then stays until the exit slides it away.
        float s = d < 0.08f ? -(screen.X + 50) * (1 - EaseOut(d / 0.08f))
            : d < 0.14f ? -60 * EaseOut((d - 0.08f) / 0.06f)
            : d < 0.2f ? -60 * (1 - EaseOut((d - 0.14f) / 0.06f)) + Jolt(Step(t, 30) % 2 == 0 ? 6 : 0) : 0;
        return new Vector2(Snap(s + screen.X * EaseIn((t - ExitFrom) / 0.2f)), 0);
    }
}
