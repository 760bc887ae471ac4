/*
 * Paints a two-part special-move cutaway from textures baked once. Load picks a per-species look
 * and builds an ink-toned copy of the sprite. Bake then draws the table, the close-up scroll and a
 * 2,600-pixel landscape. PaintClose and PaintStage only blit those textures and draw sprites and
 * effects for time t. Close scales close-up sizes by the look's texel, so Load must succeed before
 * Bake, and Bake must run before either paint method. On the stage the runner's feet follow the
 * same Hills curve the ground was baked from, offset by the pan.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A special-move cutaway in ink-painting style. In the close-up a scroll
/// unrolls across a lacquer table; the creature, painted in ink, turns to
/// colour behind a gold rule, barks, and leaps away trailing after-images.
/// On the stage it runs over a long painted landscape that pans past from
/// dusk through night and the dark hour to dawn, with a tower at each end.
/// </summary>
public sealed class LegendaryExtremeSpeedScene : CutawayScene
{
    /// <summary>
    /// The close-up pixel size comes from the species' look, so it is only valid after Load has set
    /// _look.
    /// </summary>
    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(120, 30, 24);

    /// <summary>
    /// Texel divides every close-up measurement in Close; Bound is the stage bounce height in
    /// pixels; Strides is bounces per second, since |sin(s·Strides·π)| repeats every 1/Strides s.
    /// </summary>
    private sealed record Look(int Texel, float Bound, float Strides);
    /// <summary>
    /// From and To are painting columns relative to the layout's x origin; OrbAt is likewise
    /// relative to that origin; Moon adds a halo, a pale inner spot and a star field.
    /// </summary>
    private sealed record Panel(
        int From, int To, Color Paper, Color Far, Color Mid, Color Ink,
        Color Orb, Vector2I OrbAt, int OrbR, bool Moon);

    /// <summary>
    /// Load fails if this sheet has no image; PaintClose draws its cells 0, 1 and 2 as the three
    /// strokes of the bark.
    /// </summary>
    private static readonly MoveSheet Bark = new("PRAS-Roar");

    /// <summary>
    /// Only species listed here get the cutaway; any other species makes Load return false.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["growlithe"] = new(9, 5f, 7f),
        ["arcanine"] = new(7, 12f, 3.6f),
    };

    // The ink palette: the sprite's colours are mapped by brightness onto
    // five ink tones.
    private static readonly Color InkBlack = SignatureArt.Rgb(30, 28, 34);
    /// <summary>
    /// Ink maps luminance below 0.18, 0.42, 0.66 and 0.86 onto these tones in order from black to
    /// pale.
    /// </summary>
    private static readonly Color InkDark = SignatureArt.Rgb(70, 66, 70);
    private static readonly Color InkMid = SignatureArt.Rgb(124, 118, 116);
    private static readonly Color InkWash = SignatureArt.Rgb(178, 170, 158);
    private static readonly Color InkPale = SignatureArt.Rgb(222, 212, 192);
    /// <summary>
    /// Paper fills the close-up scroll; PaperBlank is the brightest paper, used for highlights and
    /// the joint threads.
    /// </summary>
    private static readonly Color Paper = SignatureArt.Rgb(236, 224, 196);
    private static readonly Color PaperBlank = SignatureArt.Rgb(246, 238, 216);
    private static readonly Color Stain = SignatureArt.Rgb(220, 200, 160);
    private static readonly Color Seal = SignatureArt.Rgb(186, 40, 36);
    /// <summary>
    /// Silk and SilkDark alternate row by row in the brocade mounts, with Gold rails and GoldLight
    /// knots.
    /// </summary>
    private static readonly Color Silk = SignatureArt.Rgb(34, 40, 76);
    private static readonly Color SilkDark = SignatureArt.Rgb(22, 26, 52);
    private static readonly Color Gold = SignatureArt.Rgb(214, 172, 80);
    private static readonly Color GoldLight = SignatureArt.Rgb(250, 222, 140);
    /// <summary>
    /// Lacquer, Grain and LacquerLit make up the table texture drawn under the unrolling scroll.
    /// </summary>
    private static readonly Color Lacquer = SignatureArt.Rgb(46, 18, 16);
    private static readonly Color Grain = SignatureArt.Rgb(62, 26, 20);
    private static readonly Color LacquerLit = SignatureArt.Rgb(96, 44, 34);
    private static readonly Color Rod = SignatureArt.Rgb(70, 36, 22);

    // Dusk, evening, the dark hour with the moon, and dawn.
    private static readonly Panel[] Panels =
    {
        new(0, Dusk, SignatureArt.Rgb(238, 226, 198), SignatureArt.Rgb(206, 198, 182),
            SignatureArt.Rgb(150, 144, 138), SignatureArt.Rgb(52, 50, 54),
            SignatureArt.Rgb(204, 60, 46), new Vector2I(236, 40), 13, false),
        new(Dusk, Night, SignatureArt.Rgb(236, 206, 168), SignatureArt.Rgb(208, 172, 140),
            SignatureArt.Rgb(142, 110, 96), SignatureArt.Rgb(52, 40, 40),
            SignatureArt.Rgb(214, 84, 50), new Vector2I(500, 96), 16, false),
        new(Night, Dawn, SignatureArt.Rgb(76, 82, 114), SignatureArt.Rgb(98, 104, 136),
            SignatureArt.Rgb(60, 64, 94), SignatureArt.Rgb(24, 26, 42),
            SignatureArt.Rgb(242, 234, 206), new Vector2I(820, 36), 12, true),
        new(Dawn, 2_600, SignatureArt.Rgb(242, 224, 208), SignatureArt.Rgb(214, 192, 186),
            SignatureArt.Rgb(156, 132, 132), SignatureArt.Rgb(54, 46, 52),
            SignatureArt.Rgb(220, 70, 56), new Vector2I(1210, 98), 14, false),
    };

    /// <summary>
    /// Times are seconds into the cutaway; two cues are tied to Flood and to ExitFrom + 0.11, so
    /// moving those moments moves their sounds with them.
    /// </summary>
    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.05f, "DUN_Silver_Wind"),
        CutawayCue.Sound(0.46f, "DUN_Leer", 0.6f),
        CutawayCue.Cry(),
        CutawayCue.Sound(Flood, "DUN_Morning_Sun"),
        CutawayCue.Sound(0.8f, "DUN_Speed_Up", 0.8f),
        CutawayCue.Sound(ExitFrom + 0.11f, "DUN_Tailwind", 0.7f),
        CutawayCue.Sound(1.8f, "DUN_Stat_Up", 0.5f),
        CutawayCue.Sound(2f, "DUN_Moonlight", 0.5f),
        CutawayCue.Sound(2.45f, "DUN_Morning_Sun", 0.45f),
        CutawayCue.Sound(2.93f, "DUN_Giga_Impact", 0.7f),
    };

    // Timings of the close-up, in seconds, and the layout of the painting.
    private const float Unrolled = 0.46f;
    /// <summary>
    /// The glint starts at 0.48 s and lasts 0.24 s, but the draw code also ends it at Leap.
    /// </summary>
    private const float Glint = 0.48f;
    /// <summary>
    /// Flood starts the colour sweep and the bark; the sweep takes 0.24 s and so is complete at
    /// 0.80 s, before Leap.
    /// </summary>
    private const float Flood = 0.56f;
    /// <summary>
    /// From Leap on, the close-up shows the full-colour sprite arcing away instead of the ink
    /// sweep.
    /// </summary>
    private const float Leap = 0.82f;
    /// <summary>
    /// Painting columns where each panel starts: dusk covers 0–360, evening 360–640, the dark hour
    /// 640–1,000 and dawn runs on to the texture's end.
    /// </summary>
    private const int Dusk = 360, Night = 640, Dawn = 1_000;
    /// <summary>
    /// Rows relative to the layout's y origin: the paper band between PaperTop and PaperBottom, the
    /// base ground line, and the runner's resting screen x.
    /// </summary>
    private const int PaperTop = 14, PaperBottom = 166, Ground = 116, RacerAt = 118;
    /// <summary>
    /// Set by Load; Close, CloseTexel and the stage bounce all read it.
    /// </summary>
    private Look _look;
    /// <summary>
    /// Ink-toned copy of the sprite; it is null until Load succeeds, which is why the close-up
    /// dereferences it with !.
    /// </summary>
    private BattleSprite? _ink;

    /// <summary>
    /// Returning false leaves _look and _ink unset, so nothing else in the scene may run after a
    /// failed Load.
    /// </summary>
    protected override bool Load()
    {
        // Both the species' look and the bark sheet are required; either one missing aborts the
        // cutaway.
        if (!Looks.TryGetValue(Species, out var look) || Bark.Sheet == null)
            return false;
        _look = look;
        // Every sprite colour passes through Ink, giving a five-tone monochrome version for the
        // close-up.
        _ink = Sprite.Recolored(Ink);
        return true;
    }

    /// <summary>
    /// Reduces a colour to brightness and posterises it. For example, grey (0.5, 0.5, 0.5) has
    /// luminance 0.5, which falls between 0.42 and 0.66 and becomes InkMid.
    /// </summary>
    private static Color Ink(Color c)
    {
        // Weights of 0.3, 0.59 and 0.11 make green count most and blue least toward brightness.
        float lum = 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;
        return lum < 0.18f ? InkBlack
            : lum < 0.42f ? InkDark
            : lum < 0.66f ? InkMid
            : lum < 0.86f ? InkWash
            : InkPale;
    }

    /// <summary>
    /// Converts a size designed at texel 8 into close-up cells: Close(12) is 12 for texel 8,
    /// round(96/7 = 13.7) = 14 for texel 7 and round(96/9 = 10.7) = 11 for texel 9.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

    /// <summary>
    /// Draws every static picture once, so the paint methods only position textures. Seeds are
    /// fixed, so each bake of the same size gives the same image.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        // The close-up canvas is two cells larger each way than the cell count reported for it.
        _v1 = CloseCells(cells);
        int w = _v1.X + 2, h = _v1.Y + 2;
        // PaintClose recomputes top and bottom from the same formula; the two must stay in step or
        // the rolled edge will not line up with the scroll.
        int top = Close(12f), bottom = h - Close(12f);
        // The rock's flat top row; PaintClose stands the creature one row below it, on the rock's
        // dark rim.
        _rock1 = bottom - Close(16f);

        var table = new SignatureArt.Bake(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // A nested sine gives wavy horizontal grain; where it peaks above 0.82 the darker
                // grain colour shows.
                float grain = Mathf.Sin(y * 0.9f + Mathf.Sin(x * 0.05f + y * 0.1f) * 3f);
                // (x + 2y) % 97 < 3 lays thin diagonal highlight lines every 97 steps across the
                // lacquer.
                table.Put(x, y, grain > 0.82f ? Grain
                    : (x + 2 * y) % 97 < 3 ? LacquerLit : Lacquer);
            }
        _table1 = table.Texture();

        var scroll = new SignatureArt.Bake(w, h);
        // Silk mounts of Close(6) rows sit just above top and just below bottom; the paper between
        // them is filled afterwards.
        Brocade(scroll, top - Close(6f), top, 62);
        Brocade(scroll, bottom, bottom + Close(6f), 63);
        for (int y = top; y < bottom; y++)
            for (int x = 0; x < w; x++)
                scroll.Put(x, y, Paper);
        // Borrows the dusk panel's hill colours but keeps the scroll's own paper colour for fades
        // and mists.
        var panel = Panels[0] with { Paper = Paper };
        // The far range stands at 62% of the paper height and the near range at 80%. Each is
        // followed by a mist band higher up that repaints paper across its slopes.
        Peaks(scroll, 0, w, (int)(top + (bottom - top) * 0.62f),
            Close(34f), Close(12f), panel.Far, panel.Paper, 64);
        Mists(scroll, 0, w, (int)(top + (bottom - top) * 0.52f), Close(4f),
            panel.Paper, 65);
        Peaks(scroll, 0, w, (int)(top + (bottom - top) * 0.8f),
            Close(22f), Close(9f), panel.Mid, panel.Paper, 66);
        Mists(scroll, 0, w, (int)(top + (bottom - top) * 0.74f), Close(3f),
            panel.Paper, 67);
        // The rock spans 24% to 66% of the width and runs from _rock1 down to the paper's bottom
        // edge.
        Rock(scroll, (int)(w * 0.24f), (int)(w * 0.66f), _rock1, bottom, 68);
        Pine(scroll, Close(30f), bottom - Close(4f), Close(44f),
            InkBlack, InkDark, 69);
        Brushwork(scroll, w - Close(22f), top + Close(6f),
            bottom - Close(28f), Close(3f), 70);
        Chop(scroll, w - Close(24f), bottom - Close(22f), Close(9f));
        // The dusk sun sits at 78% of the width, Close(18) below the paper top, with a radius of
        // Close(8).
        Orb(scroll, new Vector2I((int)(w * 0.78f), top + Close(18f)),
            Close(8f), Panels[0].Orb, false, Paper);
        // Stains are scattered last so they lie over all the painted shapes.
        Age(scroll, 0, w, top, bottom, 71);
        _scroll1 = scroll.Texture();
        // The streak effect covers only the paper band; PaintClose starts it at Leap.
        _streaks1 = new SignatureArt.Streaks(26,
            new Rect2(0, top, w, bottom - top), 72, Close(1100f),
            new[] { Colors.White, GoldLight, PaperBlank },
            Close(16f), Close(60f));

        // The second picture: 360px of dusk, 280 of evening, 360 of the dark
        // hour, then dawn into a tower again.
        _o2 = LayoutAt(cells);
        // Four cells of margin each way keep the pan and the bounce from exposing an edge.
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        // Texture width; it has to outlast the furthest pan plus the screen width, or the stage
        // would run off its right edge.
        int pw = 2600;
        // Panel columns are offset by the layout's x origin, so panel positions line up with where
        // the runner is drawn.
        int sx = _o2.X;
        var painting = new SignatureArt.Bake(pw, _height2);
        // Brocade fills from the texture top down to the paper and from the paper bottom to the
        // texture's last row.
        Brocade(painting, 0, _o2.Y + PaperTop, 81);
        Brocade(painting, _o2.Y + PaperBottom, _height2, 82);
        foreach (var p in Panels)
        {
            // Columns are clamped to the texture, so a panel starting before column 0 or ending
            // past 2,600 is cut rather than wrapping.
            int a = Math.Max(0, sx + p.From);
            int b = Math.Min(pw, sx + p.To);
            for (int y = _o2.Y + PaperTop; y < _o2.Y + PaperBottom; y++)
                for (int x = a; x < b; x++)
                    painting.Put(x, y, p.Paper);
            // The sun or moon is drawn before the hills, so the ranges can overlap it.
            Orb(painting, new Vector2I(sx + p.OrbAt.X, _o2.Y + p.OrbAt.Y),
                p.OrbR, p.Orb, p.Moon, p.Paper);
            if (p.Moon)
            {
                // Under the moon the sky is sown with stars.
                var stars = new Random(83);
                // A fixed seed gives the same 40 stars every bake; they fall within 3 to 62 rows
                // below the paper top, and every fourth star is white.
                for (int i = 0; i < 40; i++)
                    painting.Put(a + stars.Next(b - a),
                        _o2.Y + PaperTop + 3 + stars.Next(60),
                        i % 4 == 0 ? Colors.White : SignatureArt.Rgb(214, 214, 226));
            }
            // Seeds offset by p.From give each panel a different but repeatable range.
            Peaks(painting, a, b, _o2.Y + 104, 70, 26, p.Far, p.Paper, 84 + p.From);
            Mists(painting, a, b, _o2.Y + 78, 3, p.Paper, 85 + p.From);
            Peaks(painting, a, b, _o2.Y + 126, 52, 18, p.Mid, p.Paper, 86 + p.From);
            Mists(painting, a, b, _o2.Y + 108, 2, p.Paper, 87 + p.From);
            // Only the second panel, starting at Dusk, gets crows; their x positions are absolute
            // columns, so with sx added they fall inside 360–640.
            if (p.From == Dusk)
                // Crows over the hills as night takes hold.
                foreach (var (cx, cy) in new[] { (430, 50), (446, 58), (462, 46), (540, 64), (556, 56) })
                    Crow(painting, sx + cx, _o2.Y + cy, p.Ink);
            // Panel From 0 is the first panel; its tower stands on the flat base ground line at
            // column 300.
            if (p.From == 0)
                // The tower at dusk: small and square against the sky.
                Pagoda(painting, sx + 300, _o2.Y + Ground, p.Ink, p.Mid);
            // The dawn tower stands at column 1,460, with its foot at row 120 rather than Ground.
            if (p.From == Dawn)
                // The dawn picture has the tower again.
                Pagoda(painting, sx + 1460, _o2.Y + 120, p.Ink, p.Mid);
            // Pines are spaced 60 to 149 columns apart, starting 20 to 49 columns into the panel
            // and stopping 10 short of its end.
            var pines = new Random(88 + p.From);
            for (int x = a + 20 + pines.Next(30); x < b - 10;
                 x += 60 + pines.Next(90))
                Pine(painting, x,
                    _o2.Y + Ground + (int)Hills(x - sx) - 1,
                    22 + pines.Next(16), p.Ink,
                    SignatureArt.Mix(p.Ink, p.Mid, 0.5f), pines.Next(Dawn));
            // The ground: an ink line, then bands falling off into shade.
            for (int x = a; x < b; x++)
            {
                // The ground line follows Hills of the column relative to sx. PaintStage places
                // the feet with the same function, so the runner tracks this line.
                int by = _o2.Y + Ground + (int)Hills(x - sx);
                for (int y = by; y < _o2.Y + PaperBottom; y++)
                {
                    // d is the depth below the ground line. Rows 0–2 are ink, with row 2 sometimes
                    // mid tone. Rows 3–5 split between mid tone and a half mix. Rows 6–11 are
                    // speckled with a paler mix. Below that lies the far colour washed into paper.
                    int d = y - by;
                    // The hash depends on column, row and panel, so the speckle is fixed per bake
                    // but differs between panels.
                    float roll = SpeedFx.Hash(x * 31 + y, p.From + 7);
                    Color c = d < 3
                        ? d == 2 && roll < 0.3f ? p.Mid : p.Ink
                        : d < 6
                            ? roll < 0.5f ? p.Mid
                            : SignatureArt.Mix(p.Mid, p.Paper, 0.5f)
                            : d < 12 && roll < 0.25f
                                ? SignatureArt.Mix(p.Mid, p.Paper, 0.6f)
                                : SignatureArt.Mix(p.Far, p.Paper, 0.6f);
                    painting.Put(x, y, c);
                }
            }
            // Each panel gets its own brushwork and seal.
            Brushwork(painting, a + 12, _o2.Y + PaperTop + 8,
                _o2.Y + PaperTop + 60, 2, 89 + p.From);
            // A seven-pixel seal sits 10 columns into each panel, just under its brushwork.
            Chop(painting, a + 10, _o2.Y + PaperTop + 64, 7);
            // Stain count scales with the panel's area: one per 400 square pixels.
            Age(painting, a, b, _o2.Y + PaperTop, _o2.Y + PaperBottom, 90 + p.From);
            // The joint between panels: a shadow line and a pale thread
            // beside it.
            for (int y = _o2.Y + PaperTop; y < _o2.Y + PaperBottom; y++)
            {
                // Drawn last so the joint cuts cleanly across hills, ground and stains at the
                // panel's first two columns.
                painting.Put(a, y,
                    SignatureArt.Mix(p.Paper, InkDark, 0.35f));
                painting.Put(a + 1, y,
                    SignatureArt.Mix(p.Paper, PaperBlank, 0.6f));
            }
        }
        // The streaks here use fixed pixel sizes, not Close, because the stage is not scaled by
        // the texel.
        _painting2 = painting.Texture();
        // The streak rectangle starts four rows under the paper top and is 144 rows tall, inside
        // the paper band.
        _streaks2 = new SignatureArt.Streaks(34,
            new Rect2(0, _o2.Y + PaperTop + 4, _width2, 144), 91, 1_300f,
            new[] { Colors.White, GoldLight, PaperBlank },
            16f, 70f);
    }

    /// <summary>
    /// A sum of two rounded sines, bounded by ±9 pixels. The slow term at 0.011 gives long rolls
    /// and the faster term adds small bumps.
    /// </summary>
    private static float Hills(float x) =>
        Mathf.Round(6f * Mathf.Sin(x * 0.011f) + 3f * Mathf.Sin(x * 0.029f + 1f));

    /// <summary>
    /// The seed is not read. The pattern depends only on position, so the upper and lower mounts
    /// differ only in where they start.
    /// </summary>
    private static void Brocade(SignatureArt.Bake b, int y0, int y1, int seed)
    {
        // Rows are clamped to the bake, so a band reaching past the top or bottom is simply cut.
        for (int y = Math.Max(0, y0); y < Math.Min(b.Height, y1); y++)
            for (int x = 0; x < b.Width; x++)
            {
                // Gold rails run along the band's first and last rows.
                bool rail = y == y0 || y == y1 - 1;
                // Two diagonal lattices every 8 pixels; adding 800 keeps x − y non-negative for
                // widths up to 800, so the modulo is well defined there.
                bool diaper = (x + y) % 8 == 0 || (x - y + 800) % 8 == 0;
                // A knot sits where the lattice centres fall, every 8 pixels at offset 4 from the
                // band's first row and column.
                bool knot = x % 8 == 4 && (y - y0) % 8 == 4;
                b.Put(x, y, rail ? Gold
                    : knot ? GoldLight
                    : diaper ? SignatureArt.Mix(Silk, Gold, 0.35f)
                    : (y - y0) % 2 == 0 ? Silk : SilkDark);
            }
    }

    /// <summary>
    /// Builds a ridge line per column from overlapping rounded peaks, then fills downward through
    /// dithered tones to foot + fade, leaving the palest band as paper.
    /// </summary>
    private static void Peaks(SignatureArt.Bake b, int x0, int x1, int foot, int rise,
        int fade, Color ink, Color paper, int seed)
    {
        var rng = new Random(seed);
        // One entry per column holds the highest ridge row so far; float.MaxValue marks a column
        // no peak has reached.
        var peaks = new float[x1 - x0];
        Array.Fill(peaks, float.MaxValue);
        // Peak centres start up to 40 columns before the range and run 40 past it, so the ends are
        // not bare; spacing is 14 plus up to half the rise.
        for (int c = -rng.Next(40); c < x1 - x0 + 40; c += 14 + rng.Next(Math.Max(1, rise / 2)))
        {
            // Height is 40% to 99% of rise, and the half-width is 30% to 59% of that height.
            float h = rise * (0.4f + rng.Next(60) / 100f);
            float w = h * (0.3f + rng.Next(30) / 100f);
            for (int x = (int)(c - w); x <= c + w; x++)
                if (x >= 0 && x < peaks.Length)
                {
                    float u = Math.Abs(x - c) / w;
                    // 1 − u³ keeps the top broad and drops sharply near the edges. Taking the
                    // minimum keeps the taller peak where two overlap.
                    peaks[x] = Math.Min(peaks[x], foot - h * (1 - u * u * u));
                }
        }
        for (int x = 0; x < peaks.Length; x++)
        {
            // Columns with no peak, or a ridge at or below the foot, are left untouched.
            if (peaks[x] >= foot) continue;
            int h = (int)peaks[x];
            for (int y = Math.Max(0, h); y < Math.Min(b.Height, foot + fade); y++)
            {
                // Dark, then mostly paper: the ranges never rob the lettering
                // and the figures of their air.
                float t = Mathf.Clamp((float)(y - h) / Math.Max(1, fade), 0f, 1f) * 3f;
                // t runs from 0 to 3 over fade rows, so each band is a third of the fade.
                int band = (int)t;
                // The fractional part of t is compared with a 2×2 ordered-dither threshold of
                // 0.125 to 0.875. For example, with t = 1.6 an even column on an even row moves to
                // band 2, but an odd column on an odd row stays in band 1. x0 + x & 1 parses as
                // (x0 + x) & 1.
                if (t - band > ((x0 + x & 1) * 2 + (y & 1)) / 4f + 0.125f) band++;
                Color c = band switch
                {
                    0 => ink,
                    1 => SignatureArt.Mix(ink, paper, 0.4f),
                    _ => SignatureArt.Mix(ink, paper, 0.72f),
                };
                // Band 3 is never drawn, so the lowest part of each range shows the paper beneath.
                if (band < 3)
                {
                    // About 18% of columns, chosen by hash, keep full ink down to 1.2 × fade below
                    // the ridge, making vertical contour strokes.
                    if (band > 0 && SpeedFx.Hash((x0 + x) * 13, seed) < 0.18f
                        && y - h < fade * 1.2f)
                        c = ink; // the peaks carry their own ink lines
                    b.Put(x0 + x, y, c);
                }
            }
        }
    }

    /// <summary>
    /// Paints a wavy band of the panel's paper over what is already drawn, so it has to come after
    /// the range it should cut.
    /// </summary>
    private static void Mists(SignatureArt.Bake b, int x0, int x1, int y, int thick,
        Color paper, int seed)
    {
        // The phase is a whole number from 0 to 99 drawn from the seed, so different seeds move
        // the waves sideways.
        float phase = new Random(seed).Next(100);
        for (int x = x0; x < x1; x++)
        {
            // The band's top wanders by up to 1.4 × thick around y.
            float bank = Mathf.Sin(x * 0.045f + phase) * thick
                + Mathf.Sin(x * 0.13f) * thick * 0.4f;
            int top = y + (int)bank;
            // Its depth varies around thick by up to 60%.
            int reach = thick + (int)(Mathf.Sin(x * CloseFrom + phase * 2) * thick * 0.6f);
            for (int yy = top; yy < top + reach; yy++)
                b.Put(x, yy, paper);
        }
    }

    /// <summary>
    /// Fills a low mound from x0 to x1 down to bottom. Its centre top is at y, and toward both ends
    /// it drops by up to 16% of the span.
    /// </summary>
    private static void Rock(SignatureArt.Bake b, int x0, int x1, int y, int bottom,
        int seed)
    {
        float span = x1 - x0;
        for (int x = x0; x < x1; x++)
        {
            float u = (x - x0) / span;
            // |2u − 1| is 0 at the middle and 1 at the ends; the 2.5 power keeps the top flat and
            // drops the shoulders.
            int top = y + (int)(Math.Pow(Math.Abs(u * 2 - 1), 2.5) * span * 0.16f);
            for (int yy = top; yy < bottom; yy++)
            {
                // A silhouette, but not a cut-out: one dark line, then a
                // longer belt of ink tone paling into scattered wash,
                // the lit hill paling more - the peaks' own language.
                int d = yy - top;
                float roll = SpeedFx.Hash(x * 17 + yy, seed);
                // Rows 0–1 are black and rows 2–4 mostly dark. Below that, the rightmost quarter
                // (u > 0.75) gets more mid tone than the rest, which is mostly wash.
                Color c = d < 2 ? InkBlack
                    : d < 5 ? roll < 0.4f ? InkDark : InkMid
                    : u > 0.75f && roll < 0.6f ? InkMid
                    : roll < 0.12f ? InkMid : InkWash;
                b.Put(x, yy, c);
            }
        }
    }

    /// <summary>
    /// The seed only jitters branch heights; the stem and branch positions depend on x, foot and
    /// height alone.
    /// </summary>
    private static void Pine(SignatureArt.Bake b, int x, int foot, int height, Color ink,
        Color soft, int seed)
    {
        var rng = new Random(seed);
        // The stem is a three-point bent line that leans right halfway up and tips back left at
        // the top.
        var stem = new[]
        {
            new Vector2(x, foot),
            new Vector2(x + height * 0.12f, foot - height * 0.5f),
            new Vector2(x - height * 0.05f, foot - height),
        };
        b.Line(stem, ink);
        // A second line, one pixel right, thickens the lower half of the trunk.
        b.Line(new[] { stem[0] + Vector2.Right, stem[1] + Vector2.Right }, ink);
        for (int i = 0; i < 4; i++)
        {
            // Branches sit at 0.35, 0.55, 0.75 and 0.95 of the stem, and each lies on the segment
            // that contains it.
            float u = 0.35f + i * 0.2f;
            var branch = u < 0.5f
                ? stem[0].Lerp(stem[1], u * 2) : stem[1].Lerp(stem[2], u * 2 - 1);
            int reach = (int)(height * (0.42f - i * CloseFrom));
            // Sides alternate, starting to the right.
            int side = i % 2 == 0 ? 1 : -1;
            var tip = branch + new Vector2(side * reach, -2 - rng.Next(3));
            b.Line(new[] { branch, tip }, ink);
            // A soft oval under a narrower ink oval makes each foliage pad, from the branch root
            // to its tip.
            b.Oval((int)Math.Min(branch.X, tip.X) - 1, (int)tip.Y - 3,
                (int)Math.Max(branch.X, tip.X) + 1, (int)tip.Y + 1, soft);
            b.Oval((int)Math.Min(branch.X, tip.X) + 1, (int)tip.Y - 3,
                (int)Math.Max(branch.X, tip.X) - 1, (int)tip.Y, ink);
        }
    }

    /// <summary>
    /// Columns of short ink strokes imitating writing. Each row is size × 3 + 1 pixels tall and
    /// holds 2 to 4 strokes that run across, down or down-right.
    /// </summary>
    private static void Brushwork(SignatureArt.Bake b, int x, int y0, int y1, int size, int seed)
    {
        var rng = new Random(seed);
        // The bound y1 − size × 3 keeps the last row's strokes from starting past y1.
        for (int y = y0; y < y1 - size * 3; y += size * 3 + 1)
            for (int i = 0; i < 2 + rng.Next(3); i++)
            {
                var at = new Vector2(x + rng.Next(size * 3), y + rng.Next(size * 2));
                var dir = rng.Next(3) switch
                {
                    0 => new Vector2(size * 2, 0),
                    1 => new Vector2(0, size * 2),
                    _ => new Vector2(size, size * 2),
                };
                b.Line(new[] { at, at + dir }, InkBlack);
            }
    }

    /// <summary>
    /// A red square seal. Pale carved lines run down the middle column and across the rows at one
    /// and two thirds of its height, inset one pixel and broken wherever (px + py) % 3 == 0. At
    /// size 7 that is column 3 and rows 2 and 4.
    /// </summary>
    private static void Chop(SignatureArt.Bake b, int x, int y, int size)
    {
        for (int j = y; j < y + size; j++)
            for (int i = x; i < x + size; i++)
            {
                int px = i - x, py = j - y;
                bool line = px > 0 && py > 0 && px < size - 1 && py < size - 1
                    && (px == size / 2 || py == size / 3 || py == size * 2 / 3)
                    && (px + py) % 3 != 0;
                b.Put(i, j, line
                    ? SignatureArt.Rgb(232, 200, 180) // the carving shows pale
                    : Seal);
            }
    }

    /// <summary>
    /// The moon gets a faint halo 4 pixels wider than its disc and a softer spot offset toward the
    /// upper left. The sun is a plain disc.
    /// </summary>
    private static void Orb(SignatureArt.Bake b, Vector2I at, int r, Color orb, bool moon, Color paper)
    {
        if (moon)
            b.Oval(at.X - r - 4, at.Y - r - 4, at.X + r + 4, at.Y + r + 4,
                SignatureArt.Mix(paper, Colors.White, 0.18f));
        b.Oval(at.X - r, at.Y - r, at.X + r, at.Y + r, orb);
        if (moon)
            b.Oval(at.X - r / 3, at.Y - r / 2, at.X + r / 5, at.Y,
                SignatureArt.Mix(orb, paper, 0.25f));
    }

    /// <summary>
    /// A five-point V about nine pixels wide, with the left wing lower than the right.
    /// </summary>
    private static void Crow(SignatureArt.Bake b, int x, int y, Color ink)
    {
        b.Line(new[]
        {
            new Vector2(x - 4, y - 2), new Vector2(x - 1, y), new Vector2(x, y + 1),
            new Vector2(x + 1, y), new Vector2(x + 4, y - 3),
        }, ink);
    }

    // A small four-tiered pagoda in the panel's ink.
    private static void Pagoda(SignatureArt.Bake b, int x, int foot, Color ink,
        Color wash)
    {
        // Each tier is 7 pixels above the last, and its half-width shrinks by 2, from 11 down to
        // 5.
        for (int tier = 0; tier < 4; tier++)
        {
            int y = foot - tier * 7;
            int r = 11 - tier * 2;
            // The wall is drawn in wash and then the wider eave in ink over its top, with single
            // upturned pixels at the eave corners.
            b.Polygon(new[]
            {
                new Vector2(x - r + 2, y - 4), new Vector2(x + r - 2, y - 4),
                new Vector2(x + r - 2, y), new Vector2(x - r + 2, y),
            }, wash);
            b.Polygon(new[]
            {
                new Vector2(x - r - 2, y - 6), new Vector2(x + r + 2, y - 6),
                new Vector2(x + r - 1, y - 4), new Vector2(x - r + 1, y - 4),
            }, ink);
            b.Put(x - r - 3, y - 7, ink);
            b.Put(x + r + 2, y - 7, ink);
        }
        // The spire stands 26 to 34 pixels above the foot, on the top tier whose eave reaches 27
        // pixels up.
        b.Line(new[] { new Vector2(x, foot - 34), new Vector2(x, foot - 26) }, ink);
    }

    // A soft scatter of stains - the aging of the paper.
    private static void Age(SignatureArt.Bake b, int x0, int x1, int y0, int y1, int seed)
    {
        var rng = new Random(seed);
        // With the close-up's area the count scales with the paper's size. Max(1, …) keeps
        // rng.Next valid for a zero-width range, but the loop does not run then.
        for (int i = 0; i < (x1 - x0) * (y1 - y0) / 400; i++)
        {
            int x = x0 + rng.Next(Math.Max(1, x1 - x0));
            int y = y0 + rng.Next(Math.Max(1, y1 - y0));
            b.Put(x, y, Stain);
            // A third of the stains are doubled sideways.
            if (rng.Next(3) == 0) b.Put(x + 1, y, Stain);
        }
    }

    // --- Close-up ---------------------------------------------------------

    private int _width2, _height2, _rock1;
    /// <summary>
    /// Assigned only by Bake; both paint methods draw them, so Bake must have run first.
    /// </summary>
    private ImageTexture _table1 = null!, _scroll1 = null!, _painting2 = null!;
    private SignatureArt.Streaks _streaks1, _streaks2;
    /// <summary>
    /// _v1 is the close-up cell count and _o2 the stage layout's origin; Bake stores both.
    /// </summary>
    private Vector2I _v1, _o2;

    /// <summary>
    /// The rolled edge's x eases from Close(26) to Close(18) past the canvas width over the first
    /// 0.46 s and then stays there. At texel 7 it starts at column 30.
    /// </summary>
    private float Roll(float t) => Mathf.Round(Mathf.Lerp(Close(26f),
        _v1.X + Close(18f), SignatureArt.EaseBoth(Mathf.Clamp(t / Unrolled, 0f, 1f))));

    public override void PaintClose(CanvasItem c, float t)
    {
        // These repeat Bake's formulas exactly, so the rolled edge tracks the baked scroll.
        int w = _v1.X + 2, h = _v1.Y + 2;
        int top = Close(12f), bottom = h - Close(12f);
        float roll = Roll(t);
        var pen = Pen(c);
        c.DrawTexture(_table1, Vector2.Zero);
        if (roll > 0f)
            // Only what has been unrolled is shown.
            c.DrawTextureRectRegion(_scroll1, new Rect2(0, 0, roll, h),
                new Rect2(0, 0, roll, h));

        // The sprite animates at 12 frames per second in the close-up.
        int frame = SignatureArt.Step(t, 12);
        var box = Sprite.Bounds(frame);
        // The figure is centred at 45% of the width and stands with its lowest row on _rock1 + 1.
        var foot = new Vector2(Mathf.Floor(w * 0.45f - box.GetCenter().X),
            _rock1 + 1 - box.End.Y);

        // While the scroll is unrolling, the ink figure is clipped to the unrolled part.
        var clip = new Rect2(0, 0, roll, h);
        float leap = t - Leap;
        if (leap < 0f)
        {
            // The ink gives way to colour behind a gold rule that sweeps
            // across the body.
            float p = Mathf.Clamp((t - Flood) / 0.24f, 0f, 1f);
            if (p <= 0f)
                _ink!.DrawClipped(c, frame, foot, Colors.White, clip);
            else
            {
                // edge eases from 2 px before the box's left side to 2 px past its right side.
                // rule mirrors it, moving from right to left: at p = 0 it is 2 px past the right
                // side, so all is ink, and at p = 1 it is 2 px before the left side, so all is
                // colour.
                float edge = foot.X + box.Position.X - 2
                    + (box.Size.X + 4) * SignatureArt.EaseOut(p);
                float rule = foot.X + box.End.X + 2 - (edge - foot.X - box.Position.X + 2);
                // Ink is drawn left of the rule and colour right of it, so colour reaches the side
                // nearer the glint and mouth first.
                _ink!.DrawClipped(c, frame, foot, Colors.White, new Rect2(0, 0, rule, h));
                Sprite.DrawClipped(c, frame, foot, Colors.White, new Rect2(rule, 0, w - rule, h));
                // A two-pixel gold outline marks the rule while the sweep is still moving.
                if (p < 1f)
                    Sprite.DrawClipped(c, frame, foot, GoldLight,
                        new Rect2(rule - 1, 0, 2, h), frontOutline: true);
            }
        }
        else Sprite.Draw(c, frame, foot, PaperBlank);

        // The rolled-up edge of the scroll: a shadow, the paper curling
        // away, silk above and below and the rod at its ends.
        if (roll < w + Close(4f))
        {
            // The curl is Close(10) columns wide, with a drop shadow three columns wide just past
            // it.
            int band = Close(10f);
            var shade = new Rect2(roll + band, top - Close(6f), Close(3f), bottom - top + Close(12f));
            var shadow = SignatureArt.Rgb(24, 8, 8); shadow.A = 0.6f;
            pen.Box(shade, shadow);
            // Along the curl the paper shades from blank through paper to wash, and the silk gets
            // a gold sheen on its first 30%.
            for (int d = 0; d < band; d++)
            {
                float u = d / (float)band;
                var wash = u < 0.2f ? PaperBlank
                    : u < 0.55f ? Paper
                    : u < 0.8f ? SignatureArt.Mix(Paper, InkWash, 0.5f)
                    : InkWash;
                pen.Box(new Rect2(roll + d, top, 1, bottom - top), wash);
                pen.Box(new Rect2(roll + d, top - Close(6f), 1, Close(6f)),
                    u < 0.3f ? SignatureArt.Mix(Silk, Gold, 0.4f) : Silk);
                pen.Box(new Rect2(roll + d, bottom, 1, Close(6f)),
                    u < 0.3f ? SignatureArt.Mix(Silk, Gold, 0.4f) : Silk);
            }
            // Rods cap the curl above and below the silk, each with a one-pixel gold line on its
            // outer edge.
            pen.Box(new Rect2(roll + 1, top - Close(10f), band - 2, Close(4f)), Rod);
            pen.Box(new Rect2(roll + 1, bottom + Close(6f), band - 2, Close(4f)), Rod);
            pen.Box(new Rect2(roll + 1, top - Close(11f), band - 2, 1), Gold);
            pen.Box(new Rect2(roll + 1, bottom + Close(10f), band - 2, 1), Gold);
        }

        // The sparkle: a gold glint near the head before the colour floods in.
        var glint = (foot + new Vector2(box.End.X - box.Size.X * 0.16f,
            box.Position.Y + box.Size.Y * 0.2f)).Floor();
        float sp = t - Glint;
        if (sp is >= 0f and < 0.24f && leap < 0f)
        {
            // The sparkle count starts at 2 plus a 50-per-second step for the first 0.06 s. It
            // then counts down from 4 at 20 steps per second, never below 1.
            int n = sp < 0.06f ? 2 + SignatureArt.Step(sp, 50f) : Mathf.Max(1, 4 - SignatureArt.Step(sp, 20f));
            pen.Sparkle(glint, n, Gold, Colors.White, InkBlack);
        }

        // The bark: the roar's three strokes flicker in front of the head.
        if (t >= Flood && t < Leap)
        {
            var mouth = (foot + new Vector2(box.End.X + 2,
                box.Position.Y + box.Size.Y * 0.32f)).Floor();
            // A 14-per-second step mod 3 shakes the middle stroke by 0 to 2 pixels.
            int shake = SignatureArt.Step(t - Flood, 14f) % 3;
            // The strokes blink on alternate 24-per-second steps.
            if (SignatureArt.Step(t, 24f) % 2 == 0)
            {
                Bark.Draw(c, 0, mouth + new Vector2(Close(8f), -Close(6f)), 48, false, 0, 96);
                Bark.Draw(c, 1, mouth + new Vector2(Close(10f) + shake, 0f), 48, false, 0, 96);
                Bark.Draw(c, 2, mouth + new Vector2(Close(8f), Close(6f)), 48, false, 0, 96);
            }
        }

        // The leap: the creature turns as it arcs up and away, trailing
        // fading after-images, with a flash at the take-off.
        if (leap >= 0f)
        {
            // The arc is a parabola. At texel 8 and leap = 0.5 it moves 75 right and 90 up (−110 +
            // 20), and it keeps rising until leap = 1.375.
            var landing = (foot + new Vector2(Close(150f) * leap,
                -Close(220f) * leap + Close(80f) * leap * leap)).Floor();
            // The turn reaches −0.4 radians 0.08 s after take-off and holds.
            float spin = -0.4f * Mathf.Clamp(leap / 0.08f, 0f, 1f);
            // After-images are drawn back to front. Each step back sits Close(10) further left and
            // Close(14) lower, with alpha 1/6, 2/6 and 3/6 from oldest to newest.
            for (int i = 3; i >= 1; i--)
            {
                var at = landing - new Vector2(i * Close(10f), -i * Close(14f));
                Sprite.DrawTurned(c, frame, at,
                    new Color(1, 1, 1, (4 - i) / 6f), spin, at + box.GetCenter(),
                    frontOutline: true);
            }
            Sprite.DrawTurned(c, frame, landing, Colors.White,
                spin, landing + box.GetCenter());
            // A bright overlay covers the first 0.05 s of the leap; the stage repeats it so the
            // cut is bridged.
            if (leap < 0.05f)
                Sprite.DrawTurned(c, frame, landing, new Color(1, 1, 1, Bright(0.7f)),
                    spin, landing + box.GetCenter(),
                    frontOutline: true);
            // Streak count rises from 0 toward 26 as the eased leap / 0.15 grows.
            _streaks1.Draw(c, t, Vector2.Zero,
                (int)(26 * SignatureArt.EaseOut(leap / 0.15f)));
        }
    }

    // --- Stage --------------------------------------------------------------
    // The painting pans past while the creature runs near one spot.

    private static float Pan(float t)
    {
        // The pan accelerates: at p = 1 s it has moved 300 + 220 = 520 pixels. Before StageFrom, p
        // is clamped to 0.
        float p = Mathf.Max(0f, t - StageFrom);
        return Mathf.Round(300f * p + 220f * p * p);
    }

    /// <summary>
    /// The card starts off screen by screen.X + 50 and eases into place over 0.1 s after CardFrom.
    /// From ExitFrom it eases out to the right by screen.X, with a fixed 104-pixel shift to the
    /// left throughout.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen) =>
        new(Snap(-(screen.X + 50) * (1 - SignatureArt.EaseOut(Mathf.Clamp((t - CardFrom) / 0.1f, 0f, 1f)))
            + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.12f)) - 104f, 0f);

    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        float pan = Pan(t);
        float p = t - StageFrom;
        var pen = Pen(c);

        // The painting behind, panning away.
        c.DrawTexture(_painting2, new Vector2(-pan, 0f));

        // The stage animates at 24 frames per second, twice the close-up rate.
        int frame = SignatureArt.Step(t, 24f);
        var box = Sprite.Bounds(frame);
        float lateral = Mathf.Max(0f, t - ExitFrom);
        // The runner holds RacerAt until ExitFrom and then accelerates right. For example, 0.2 s
        // after ExitFrom it is at 118 + 36 + 32 = 186.
        float screenX = RacerAt + 900f * lateral * lateral + 160f * lateral;
        // A texture column is its screen x plus the pan, so Hills(sx + Pan(time)) is the ground
        // height under the runner. The bounce subtracts |sin| × Bound: Arcanine rises up to 12 px
        // about every 0.28 s, Growlithe 5 px every 0.14 s.
        float Feet(float sx, float time) => o.Y + Ground + Hills(sx + Pan(time))
            - Mathf.Abs(Mathf.Sin((time - StageFrom) * _look.Strides * Mathf.Pi)) * _look.Bound;
        // Lean with the slope of the ground under the runner.
        float Lean(float time) => Mathf.Atan(
            (Hills(screenX + Pan(time) + 6f) - Hills(screenX + Pan(time) - 6f)) / 12f);

        // The runner settles in from below and behind as the stage opens.
        float settle = SignatureArt.EaseOut(Mathf.Clamp(p / 0.2f, 0f, 1f));
        // Over the first 0.2 s of the stage the runner eases in from 60 px behind and 40 px below
        // its running place.
        float jog = screenX - 60f * (1 - settle);
        var foot = (new Vector2(o.X + jog, Feet(screenX, t) - 40f * (1 - settle))
            - new Vector2(box.GetCenter().X, box.End.Y)).Floor();
        // Despite its name, this holds the y of the box's vertical centre, which the flare and the
        // burst are anchored to.
        float width = foot.Y + box.GetCenter().Y;
        // The flare starts 8 pixels inside the body's trailing edge.
        var left = new Vector2(foot.X + box.Position.X + 8, width);

        // A white and gold flare streams back from the body.
        pen.Polygon(new[]
        {
            left + new Vector2(0, -box.Size.Y * 0.3f),
            left + new Vector2(-150, -2),
            left + new Vector2(-150, 2),
            left + new Vector2(0, box.Size.Y * 0.3f),
        }, new Color(1, 1, 1, 0.7f));
        // An inner gold flare, narrower and shorter, sits over the white one.
        pen.Polygon(new[]
        {
            left + new Vector2(0, -box.Size.Y * 0.12f),
            left + new Vector2(-110, -1),
            left + new Vector2(-110, 1),
            left + new Vector2(0, box.Size.Y * 0.12f),
        }, new Color(GoldLight.R, GoldLight.G, GoldLight.B, 0.8f));

        // Four after-images trail behind, each a little earlier in the stride.
        for (int i = 4; i >= 1; i--)
        {
            // After-image i is drawn 22 × i pixels behind, using the pose, bounce and lean from
            // 0.035 × i s earlier. Alpha runs 0.1 to 0.4 from farthest to nearest. These use
            // screenX directly, without the settle offset.
            float earlier = i * 0.035f;
            var trail = (new Vector2(o.X + screenX - i * 22, Feet(screenX, t - earlier))
                - new Vector2(box.GetCenter().X, box.End.Y)).Floor();
            Sprite.DrawTurned(c, SignatureArt.Step(t - earlier, 24f), trail,
                new Color(1, 1, 1, (5 - i) / 10f), Lean(t - earlier),
                trail + box.GetCenter(), frontOutline: true);
        }
        Sprite.DrawTurned(c, frame, foot, Colors.White, Lean(t), foot + box.GetCenter());
        if (p < 0.05f)
            // The same flash frame bridges the cut from close-up to stage.
            Sprite.DrawTurned(c, frame, foot, new Color(1, 1, 1, Bright(0.6f)), Lean(t),
                foot + box.GetCenter(),
                frontOutline: true);
        // Stage streaks ramp from 0 to 34 over the first 0.3 s of the stage.
        _streaks2.Draw(c, t, Vector2.Zero, (int)(34 * SignatureArt.EaseOut(Mathf.Clamp(p / 0.3f, 0f, 1f))));

        // A ring bursts where the creature leaves.
        if (lateral > 0f && lateral < 0.3f)
        {
            float u = lateral / 0.3f;
            // The ring is centred on the resting position, so it stays put while the runner
            // leaves.
            var burst = (new Vector2(o.X + RacerAt, width)).Floor();
            // Over 0.3 s the outer white ring grows from 10×8 to 70×48 radius and the inner gold
            // ring from 6×5 to 46×31, both fading to transparent.
            pen.Ring(burst, new Vector2(10 + 60 * u, 8 + 40 * u), new Color(1, 1, 1, 1 - u), width: 2);
            pen.Ring(burst, new Vector2(6 + 40 * u, 5 + 26 * u),
                new Color(GoldLight.R, GoldLight.G, GoldLight.B, 1 - u));
        }
    }

    /// <summary>
    /// Three flash windows: the glint from 0.48 to 0.52 s, the jump from 0.82 to 0.87 s, and the
    /// run away from ExitFrom to 2.99 s. At any other time there is no flash.
    /// </summary>
    public override float Flash(float t) =>
        t is >= Glint and < 0.52f ? Bright(0.25f) // the glint's moment
        : t is >= Leap and < 0.87f ? Bright(0.35f) // the burst of the jump
        : t is >= ExitFrom and < 2.99f ? Bright(0.3f) // the run away
        : 0f;
}
