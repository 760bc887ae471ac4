/*
 * Plays a teleport cutaway in two shots, each baked once and then painted per frame. Load picks
 * the species' Look, whose Mind and hop table drive the sound cues, flashes, ripple size, camera
 * and the sleep or solve extras. Bake depends on that Look through Close: it centres a 160 by 90
 * design frame in the close area, bakes the close texture and petals, and then bakes the wide
 * garden texture and its leaves. PaintClose slides the close texture into view and shows the
 * creature readying and blinking out at Fold. PaintStage pans a window of the garden texture to
 * follow the hops and blinks the sprite in and out at each one, while Paper lets all baking use
 * scene coordinates on an offset bake.
 */
using System;
using System.Collections.Generic;
using Godot;
using Color = Godot.Color;
using Rect = Godot.Rect2;

namespace TorsaTec.Game;

/// <summary>
/// Teleport: the Pokemon readies the move in close-up, or sleeps through it, and then hops lane by lane
/// across a hedged garden of white gravel, passing through the gaps in the hedges.
/// </summary>
public sealed class TeleportScene : CutawayScene
{
    private const float Settle = 0.5f;
    /// <summary>
    /// Time the move starts in the close shot; the glow, spoon rings and puffs in PaintClose count
    /// from here, and the kinesis cue sounds at it.
    /// </summary>
    private const float Think = 0.48f;
    /// <summary>
    /// Time the creature blinks out of the close shot; the flash, the shake window, the blink and
    /// the spreading ring are all timed against it.
    /// </summary>
    private const float Fold = 0.86f;

    /// <summary>
    /// Vertical distance between lane tops, so LaneTop(lane) is 100 + 60 × lane; it also sets how
    /// many leaves each lane gets and the spread of the receding posts.
    /// </summary>
    private const int Pitch = 60;
    /// <summary>
    /// A lane's hedge has a sunlit top TopH rows deep and a face FaceH rows below that; Y0 is lane
    /// 0's top and Horizon the base line of the far bushes in the wide shot.
    /// </summary>
    private const int TopH = 12, FaceH = 20, Y0 = 100, Horizon = 24;
    /// <summary>
    /// The long lane hedges stop at this x; from here to x 362 the hedge band is lawn, with the
    /// round end cap and cone standing there.
    /// </summary>
    private const int Gate = 356;

    private Look _look;
    /// <summary>
    /// One array of spoon boxes per entry returned by Sprite.Patches, picked by frame in Spoons; it
    /// stays empty for a sleeping Look.
    /// </summary>
    private Rect[][] _spoons = [];
    /// <summary>
    /// Leaf specks along the lane hedge tops in stage coordinates; Ripple lights them as its edge
    /// passes.
    /// </summary>
    private Vector2[] _leaves = [];
    /// <summary>
    /// Petal start in close design units before Close scaling, lift speed in design units per
    /// second, and sway phase in radians.
    /// </summary>
    private (Vector2 From, float Fall, float Sway)[] _petals = [];

    /// <inheritdoc/>
    protected override bool Load()
    {
        // Fails before anything is stored if the species has no Look or either move sheet has no
        // Sheet; _look is only set on success.
        if (!Looks.TryGetValue(Species, out var look) || Streak.Sheet == null || Rings.Sheet == null)
            return false;
        _look = look;
        // The spoon search scans only the top two thirds of the sprite sheet's height for the two
        // listed colours and keeps patches at least 4 wide and 6 tall; a sleeping Look skips it,
        // so Spoons yields nothing and no spoon rings or sparkles are drawn.
        if (look.Mind != Mind.Sleep)
            _spoons = System.Array.ConvertAll(
                Sprite.Patches(new HashSet<uint> { 0xDEDEDEu, 0xB5B5B5u }, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y * 2 / 3)),
                found => System.Array.FindAll(found, box => box.Size.X >= 4 && box.Size.Y >= 6));
        return true;
    }

    /// <summary>
    /// Sleep adds the Zs and a later cry and keeps the ripple smallest; Waves gives the widest,
    /// thicker ripple; Solve adds the route line and its cue.
    /// </summary>
    private enum Mind { Sleep, Waves, Solve }

    /// <summary>One Pokemon's trip, cut against both the path it takes and the hops it makes along it.</summary>
    /// <param name="Hops">When each hop lands, where along the lane, which lane, and how fast it drifts on afterwards.</param>
    private sealed record Look(int Texel, Mind Mind, float Fps, float Hover,
        (float From, float To, int Lane, float Rise)[] Hops);

    /// <summary>
    /// Streak draws the flash inside Blink; Rings draws the echoes trailing from the spoons in the
    /// close shot.
    /// </summary>
    private static readonly MoveSheet Streak = new("PRAS-Teleport");
    private static readonly MoveSheet Rings = new("PRAS-Psybeam");

    /// <summary>
    /// Every Look's first hop lands at 1.08s at x 118 in lane 0. Hops must stay in rising From
    /// order for HopAt. A nonzero Rise makes the creature glide after that landing, as in kadabra's
    /// last hop, and also turns on its hover there.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["abra"] = new(8, Mind.Sleep, 9f, 0, [(1.08f, 118, 0, 0), (1.42f, 172, 1, 0), (1.84f, 180, 2, 0),
            (2.24f, 244, 2, 0), (2.62f, 310, 2, 0)]),
        ["kadabra"] = new(7, Mind.Waves, 14f, 3, [(1.08f, 118, 0, 0), (1.44f, 178, 1, 0), (1.80f, 182, 2, 165)]),
        ["alakazam"] = new(6, Mind.Solve, 14f, 4, [(1.08f, 118, 0, 0), (1.62f, 172, 2, 180)]),
    };

    /// <summary>
    /// Sky gradient from top to bottom; the wide shot skips the first, deepest stop.
    /// </summary>
    private static readonly Color[] SkyStops =
    [
        SignatureArt.Rgb(40, 92, 196), SignatureArt.Rgb(62, 128, 220), SignatureArt.Rgb(104, 166, 236),
        SignatureArt.Rgb(168, 208, 244), SignatureArt.Rgb(214, 232, 246),
    ];
    /// <summary>
    /// Hedge tones from deepest shade to full sun, chosen per pixel by hash in Hedge and in the
    /// right-hand jaws.
    /// </summary>
    private static readonly Color HedgeDeep = SignatureArt.Rgb(22, 58, 38);
    private static readonly Color HedgeDark = SignatureArt.Rgb(34, 84, 44);
    private static readonly Color HedgeMid = SignatureArt.Rgb(52, 114, 50);
    private static readonly Color HedgeLit = SignatureArt.Rgb(92, 152, 64);
    private static readonly Color HedgeSun = SignatureArt.Rgb(156, 200, 92);
    private static readonly Color Gravel = SignatureArt.Rgb(226, 210, 172);
    private static readonly Color GravelDark = SignatureArt.Rgb(192, 172, 136);
    private static readonly Color GravelLit = SignatureArt.Rgb(244, 234, 208);
    private static readonly Color Shade = SignatureArt.Rgb(150, 136, 118);
    private static readonly Color Lawn = SignatureArt.Rgb(110, 172, 72);
    private static readonly Color LawnStripe = SignatureArt.Rgb(132, 190, 84);
    private static readonly Color Stone = SignatureArt.Rgb(236, 230, 214);
    private static readonly Color StoneShade = SignatureArt.Rgb(176, 168, 160);
    private static readonly Color Haze = SignatureArt.Rgb(186, 214, 226);
    private static readonly Color Far = SignatureArt.Rgb(122, 150, 172);
    private static readonly Color FarLit = SignatureArt.Rgb(168, 190, 206);
    private static readonly Color Pink = SignatureArt.Rgb(255, 122, 214);
    private static readonly Color Violet = SignatureArt.Rgb(176, 112, 250);
    private static readonly Color Lilac = SignatureArt.Rgb(252, 206, 255);

    // Hedges that run across a lane: the lane, and the x they stand at.
    private static readonly (int Lane, int X)[] Across =
    [
        (0, 30), (0, 176), (0, 290), (1, 96), (1, 252), (2, 48), (3, 128), (3, 236),
        (4, 72), (4, 200), (4, 310), (5, 150), (5, 260),
    ];

    // The gaps in the long hedges, one per lane: the lane, and the x the gap starts at.
    private static readonly (int Lane, int X)[] Gaps = [(1, 62), (2, 150), (3, 300), (4, 180), (5, 40)];

    /// <inheritdoc/>
    public override int CloseTexel => _look.Texel;

    /// <inheritdoc/>
    public override Color NameEdge => SignatureArt.Rgb(78, Horizon, 96);

    // -- close --

    /// <inheritdoc/>
    public override CutawayCue[] Cues
    {
        // Builds a new list on each read, so the per-hop cues follow the current Look.
        get
        {
            // The second cue is a snore for a sleeping Look and the creature's cry otherwise; the
            // fixed cue at 2.91 sounds near the exit.
            var cues = new List<CutawayCue>
            {
                CutawayCue.Sound(0.00f, "DUN_Morning_Sun", 0.35f),
                _look.Mind == Mind.Sleep ? CutawayCue.Sound(0.20f, "DUN_Sleep", 0.6f) : CutawayCue.Cry(0.3f, 0.85f),
                CutawayCue.Sound(Think, "DUN_Kinesis", 0.7f),
                CutawayCue.Sound(Fold - 0.03f, "DUN_Double_Team", 0.8f),
                CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.5f),
                CutawayCue.Sound(2.91f, "DUN_Double_Team", 0.8f),
            };
            // Timed with the route line in Solve, which starts drawing at 1.24s.
            if (_look.Mind == Mind.Solve) cues.Add(CutawayCue.Sound(1.24f, "DUN_Identify", 0.8f));
            if (_look.Mind == Mind.Sleep) cues.Add(CutawayCue.Cry(1.95f, 0.7f));
            // one of these per jump, not per second: the snap is the whole sound of it and a second one
            // an instant later just muddies it
            foreach (var hop in _look.Hops)
            {
                // Hops landing after 1.2s, which here is every hop but the first at 1.08, get a
                // snap 0.06s before they land; Waves uses a different sound and Sleep plays
                // quieter.
                if (hop.From > 1.2f)
                    cues.Add(CutawayCue.Sound(hop.From - 0.06f,
                        _look.Mind == Mind.Waves ? "DUN_Confusion" : "DUN_Double_Team",
                        _look.Mind == Mind.Sleep ? 0.45f : 0.7f));
            }
            // Needed because the species and hop cues are appended after the fixed ones; abra's
            // snap at 1.36 would otherwise follow the 1.79 and 2.91 cues.
            cues.Sort((a, b) => a.At.CompareTo(b.At));
            return [.. cues];
        }
    }

    /// <summary>
    /// Size of the close area in cells, taken from CloseCells.
    /// </summary>
    private Vector2I _closeCells;
    /// <summary>
    /// Cell offset of the design frame's origin inside the close texture.
    /// </summary>
    private Vector2 _c0;
    private ImageTexture _close;

    /// <summary>
    /// Converts close design units to cells at this Look's scale, x × 8 / Texel, rounded. With
    /// Texel 8 it is unchanged; with Texel 6, 160 becomes 213, so a smaller Texel zooms in.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8 / _look.Texel);
    /// <summary>
    /// Each axis is rounded on its own before _c0 is added, so points land on whole cells.
    /// </summary>
    private Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));

    /// <summary>
    /// Sprite frame index for time t at the Look's frame rate.
    /// </summary>
    private int Frame(float t) => SignatureArt.Step(t, _look.Fps);

    /// <inheritdoc/>
    public override void Bake(Vector2I cells)
    {
        _closeCells = CloseCells(cells);

        // Centres the 160 by 90 design frame in an area two cells wider and taller than
        // _closeCells; 200 cells across with Texel 8 gives (202 − 160) / 2 = 21.
        _c0 = new Vector2(Mathf.Floor((_closeCells.X + 2 - Close(160)) / 2f), Mathf.Floor((_closeCells.Y + 2 - Close(90)) / 2f));
        // Must follow the _c0 assignment, since every Close(x, y) inside it adds _c0.
        BakeClose();

        // The world bake's origin and the window later painted from it are four cells larger than
        // cells on each axis.
        _stageOrigin = LayoutAt(cells);
        _stageWidth = cells.X + 4;
        _stageHeight = cells.Y + 4;
        BakeWorld();
    }

    /// <summary>
    /// Extra rows baked above the close frame; Rise starts the shot this far up and eases it down
    /// to zero.
    /// </summary>
    private int Up => Close(40);

    private void BakeClose()
    {
        // The bake is exactly as wide as the padded close area and Up rows taller, so the sky
        // above the frame can slide in.
        int left = _closeCells.X + 2, width = left, top = _closeCells.Y + 2 + Up;
        // With origin (0, Up), scene row −Up is bake row 0.
        var p = new Paper(width, top, new Vector2I(0, Up));
        // Design rows 20, 26 and 60 in cells: the skyline, the hedge face and the start of the
        // path.
        float palace = Close(0, 20).Y, brow = Close(0, 26).Y, path = Close(0, 60).Y;
        p.Gradient(-Up, (int)palace + 2, SkyStops);
        Cumulus(p, Close(116, -2), Close(30), 51);
        Cumulus(p, Close(20, 8), Close(14), 52);

        var foot = Close(36, 18);
        Palace(p, foot, 8f / _look.Texel);

        // A far row of bushes along the skyline, kept clear around the palace.
        var rnd = new System.Random(53);
        // The first bush row runs from design x 64 to the right edge; the second fills the left
        // part but skips anything within Close(26) of the palace centre. Both draw from one
        // generator, so the left row depends on how many draws the right one took.
        int x = (int)Close(64, 0).X;
        while (x < left)
        {
            int r = Close(6) + rnd.Next(Close(5) + 1);
            p.Oval(x - r, (int)palace - r - rnd.Next(Close(4) + 1), x + r, (int)palace + 2, SignatureArt.Mix(Far, HedgeMid, 0.25f));
            x += Close(9) + rnd.Next(Close(8) + 1);
        }
        x = 0;
        while (x < (int)Close(64, 0).X)
        {
            int r = Close(4) + rnd.Next(Close(3) + 1);
            if (Mathf.Abs(x - foot.X) > Close(26))
                p.Oval(x - r, (int)palace - r, x + r, (int)palace + 2, SignatureArt.Mix(Far, HedgeMid, 0.25f));
            x += Close(11) + rnd.Next(Close(8) + 1);
        }

        int seed = 54;
        // Hedge band from skyline to path across the whole bake, then gravel down to the bottom
        // edge.
        Hedge(p, p.MinX, p.MaxX, (int)palace, (int)brow, (int)path, seed);
        // The first Close(4) gravel rows under the hedge are shaded linearly; Floor rounds to
        // quarters, so with Close(4) = 4 the rows get 1, 0.75, 0.5 and 0.25.
        Floor(p, p.MinX, p.MaxX, (int)path, p.MaxY, 55,
            d => d < Close(4) ? 1f - d / (float)Close(4) : 0);

        // The hedge on the right swings round toward the viewer and closes the field.
        float gateRight = Close(124, 0).X;
        // Five corners: the gate at the skyline, up to the right edge at design row 4, down to the
        // bottom right, left along the bottom to design x 140, and back up to the gate at the path
        // row.
        var jaws = new[] { new Vector2(gateRight, palace), new(left + 1, Close(0, 4).Y), new(left + 1, top),
            new(Close(140, 0).X, top), new(gateRight, path) };
        // Visits every bake pixel right of the gate and tests its centre against the polygon.
        for (int v = -Up; v < top - Up; v++)
        for (int jx = (int)gateRight; jx < left; jx++)
        {
            if (!Inside(jaws, new Vector2(jx + 0.5f, v + 0.5f))) continue;
            // Tone is hashed on blocks Close(3) wide and Close(2) tall, so blotches scale with the
            // zoom; Math.Max keeps the divisor at 1 when Close rounds to 0.
            float tone = SpeedFx.Hash(jx / Math.Max(1, Close(3)) * 31 + v / Math.Max(1, Close(2)), 57);
            var tint = tone > 0.7f ? HedgeLit : tone > 0.3f ? HedgeMid : HedgeDark;
            if (SpeedFx.Hash(jx * 7, v * 13) > 0.93f) tint = HedgeSun;
            // A pixel whose left neighbour is outside gets sun and the one after it gets lit,
            // giving a two-pixel bright rim on the inner edge.
            if (!Inside(jaws, new Vector2(jx - 0.5f, v + 0.5f))) tint = HedgeSun;
            else if (!Inside(jaws, new Vector2(jx - 1.5f, v + 0.5f))) tint = HedgeLit;
            p.Put(jx, v, tint);
        }
        // A sunlit crest along the top edge, drawn above the line from the skyline at the gate to
        // design row 4 at the right edge; it thickens from Close(3) to Close(3) + Close(5) rows
        // across.
        for (int jx = (int)gateRight; jx < left; jx++)
        {
            float t = (jx - gateRight) / (left - gateRight);
            int sky = (int)Godot.Mathf.Lerp(palace, Close(0, 4).Y, t);
            for (int h = Close(3) + (int)(t * Close(5)); h > 0; h--)
                p.Put(jx, sky - h, h < 2 ? HedgeLit : HedgeSun);
        }

        _close = p.B.Texture();

        // Seeded once, so the course the petals fall down is the same whoever is watching.
        var petals = new System.Random(58);
        // Eighteen petals start within design x 4..155 and y 22..57, lift at 8..21 units per
        // second and sway with a phase up to 6 radians.
        _petals = new (Vector2, float, float)[18];
        for (int i = 0; i < _petals.Length; i++) _petals[i] =
            (new Vector2(petals.Next(4, 156), 22 + petals.Next(36)), 8 + petals.Next(14), (float)petals.NextDouble() * 6);
    }

    /// <summary>
    /// The palace on the horizon: a long low wall with its windows, a lit coping, a gatehouse and a
    /// domed tower with a spire, all scaled by <paramref name="k"/>.
    /// </summary>
    private static void Palace(Paper p, Vector2 foot, float k)
    {
        // X scales a design length by k and rounds; foot.X is used as the centre line and foot.Y
        // as the ground row. The wide shot passes k = 1, the close shot 8 / Texel to match Close.
        int X(float v) => (int)Mathf.Round(v * k);
        int bottom = (int)foot.X, ground = (int)foot.Y;
        var glow = SignatureArt.Mix(FarLit, Colors.White, 0.45f);
        p.Polygon([new(bottom - X(72), ground), new(bottom - X(72), ground - X(10)),
                   new(bottom + X(72), ground - X(10)), new(bottom + X(72), ground)], FarLit);
        // The step and the width keep floors of 2 and 1, so the window loops still advance and
        // draw when X rounds small.
        for (int x = bottom - X(68); x < bottom + X(68); x += Math.Max(2, X(5)))
            p.Polygon([new(x, ground - X(8)), new(x + Math.Max(1, X(2)), ground - X(8)),
                       new(x + Math.Max(1, X(2)), ground - X(3)), new(x, ground - X(3))], Far);
        p.Polygon([new(bottom - X(74), ground - X(10)), new(bottom + X(74), ground - X(10)),
                   new(bottom + X(74), ground - X(12)), new(bottom - X(74), ground - X(12))], glow);
        p.Polygon([new(bottom - X(11), ground - X(12)), new(bottom - X(11), ground - X(17)),
                   new(bottom + X(11), ground - X(17)), new(bottom + X(11), ground - X(12))], FarLit);
        for (int x = bottom - X(9); x < bottom + X(9); x += Math.Max(2, X(4)))
            p.Line(new(x, ground - X(16)), new(x, ground - X(13)), Far);
        // The dome is a half-tone oval, its left part lit over it, then a highlight inside.
        p.Oval(bottom - X(11), ground - X(29), bottom + X(11), ground - X(17), SignatureArt.Mix(FarLit, Far, 0.5f));
        p.Oval(bottom - X(11), ground - X(29), bottom + X(4), ground - X(17), FarLit);
        p.Oval(bottom - X(9), ground - X(28), bottom - X(2), ground - X(21), glow);
        p.Polygon([new(bottom - X(2), ground - X(29)), new(bottom - X(2), ground - X(33)),
                   new(bottom + X(2), ground - X(33)), new(bottom + X(2), ground - X(29))], FarLit);
        p.Line(new(bottom, ground - X(33)), new(bottom, ground - X(37)), Far);
    }

    private static void Cumulus(Paper p, Vector2 at, int size, int seed)
    {
        // Seeded, so each cloud bakes the same every time.
        var rnd = new System.Random(seed);
        var puffs = new List<(Vector2 Centre, int Radius)>();
        // Nine puffs along an arch: along runs 0 to 1, x spreads over 2.2 × size, and the lift is
        // greatest mid-arch, falling to a fifth at the ends. With size 30 the middle puff rises 27
        // plus up to 7 more, and radii run 10 to 17.
        for (int i = 0; i < 9; i++)
        {
            float along = i / 8f;
            puffs.Add((at + new Vector2((along - 0.5f) * size * 2.2f + rnd.Next(-size / 5, size / 5 + 1),
                -size * 0.9f * (1 - Mathf.Abs(along - 0.5f) * 1.6f) - rnd.Next(size / 4 + 1)),
                Math.Max(2, size / 3 + rnd.Next(size / 4 + 1))));
        }
        // Shaded underside along the bottom of the mass, drawn in two bands so the lift shows.
        foreach (var (centre, radius) in puffs)
            p.Oval((int)centre.X - radius, (int)centre.Y - radius + 2, (int)centre.X + radius, (int)centre.Y + radius + 2,
                SignatureArt.Rgb(182, 204, 232));
        // The body sits two rows above the shade pass and is trimmed by 1 on the right and 2 at
        // the bottom, so a band of shade shows beneath.
        foreach (var (centre, radius) in puffs)
            p.Oval((int)centre.X - radius, (int)centre.Y - radius, (int)centre.X + radius - 1, (int)centre.Y + radius - 2,
                SignatureArt.Rgb(236, 244, 252));
        // One catch of light on the upper left, because a light source is what makes the drift read as volume.
        foreach (var (centre, radius) in puffs)
            p.Oval((int)centre.X - radius + 1, (int)centre.Y - radius, (int)centre.X + radius / 3, (int)centre.Y, Colors.White);
        // A flat oval across the base evens out the bottom of the mass.
        p.Oval((int)at.X - size, (int)at.Y - 2, (int)at.X + size, (int)at.Y + Math.Max(2, size / 6),
            SignatureArt.Rgb(196, 214, 238));
    }

    /// <summary>
    /// Fills rows top to foot − 1 over x0..x1, clipped to the paper. With face equal to foot the
    /// whole block uses the sunlit scheme, which the posts and cross hedges rely on.
    /// </summary>
    private static void Hedge(Paper p, int x0, int x1, int top, int face, int foot, int seed,
        float haze = 0)
    {
        // A sunlit top down to the face, then the darker body of the hedge below it.
        for (int y = top; y < foot; y++)
        for (int x = Math.Max(p.MinX, x0); x < Math.Min(p.MaxX, x1); x++)
        {
            // wobble is hashed on 2 by 2 blocks to make clumps; grit is per pixel, for rare
            // flecks.
            float wobble = SpeedFx.Hash((x >> 1) * 131 + (y >> 1) * 7 + seed, seed);
            float grit = SpeedFx.Hash(x * 3 + seed, y * 5);
            Color tint;
            if (y < face)
            {
                tint = y == top ? HedgeSun
                     : wobble > 0.55f ? HedgeLit
                     : wobble > 0.15f ? SignatureArt.Mix(HedgeLit, HedgeSun, 0.35f) : HedgeMid;
            }
            else
            {
                float here = (y - face) / (float)Math.Max(1, foot - face);
                // here runs from 0 at the face toward 1 at the foot, lowering the threshold from
                // 0.66 toward 0.36, so mid-green clumps grow more common lower down.
                tint = wobble > 0.66f - here * 0.3f ? HedgeMid : wobble > 0.25f ? HedgeDark : HedgeDeep;
                if (y == face) tint = HedgeDark;
                if (y >= foot - 1) tint = HedgeDeep;
            }
            // Only hashes above 0.95 fleck, brighter in the top than in the face.
            if (grit > 0.95f) tint = y < face ? SignatureArt.Mix(HedgeSun, Colors.White, 0.4f) : HedgeLit;
            p.Put(x, y, haze > 0 ? SignatureArt.Mix(tint, Haze, haze) : tint);
        }
    }

    private static void Floor(Paper p, int x0, int x1, int y0, int y1, int seed,
        System.Func<int, float>? shade = null, float haze = 0)
    {
        for (int y = y0; y < y1; y++)
        {
            // shade gets the row offset from y0 and returns how far to mix toward Shade; without
            // it nothing is shaded.
            float shadow = shade?.Invoke(y - y0) ?? 0;
            for (int x = Math.Max(p.MinX, x0); x < Math.Min(p.MaxX, x1); x++)
            {
                var tint = GravelAt(x, y, seed);
                // Rounded to quarter steps, so shadows come in at most four bands.
                if (shadow > 0) tint = SignatureArt.Mix(tint, Shade, Mathf.Round(shadow * 4) / 4);
                p.Put(x, y, haze > 0 ? SignatureArt.Mix(tint, Haze, haze) : tint);
            }
        }
    }

    private static Color GravelAt(int x, int y, int seed)
    {
        // Above 0.9 is light and below 0.12 dark; otherwise every fourth diagonal, (y + x / 9) % 4
        // == 0, is half darkened where speck is below 0.5.
        float speck = SpeedFx.Hash(x * 17 + seed, y * 29 + seed);
        if (speck > 0.9f) return GravelLit;
        if (speck < 0.12f) return GravelDark;
        return (y + (int)(x / 9)) % 4 == 0 && speck < 0.5f ? SignatureArt.Mix(Gravel, GravelDark, 0.5f) : Gravel;
    }

    private static bool Inside(Vector2[] poly, Vector2 q)
    {
        // Even-odd ray test: each edge crossing q's row to the right of q flips the result. The
        // first condition means the edge spans q's row, so its two ends differ in y and the
        // division never divides by zero.
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y)
                && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    // -- stage: lanes of gravel with rows of live hedge between them, gaps as doors --

    private static int LaneTop(int lane) => Y0 + lane * Pitch;
    /// <summary>
    /// Feet sit 22 rows below the lane hedge's foot: lane 0 at 154, lane 1 at 214, lane 2 at 274.
    /// </summary>
    private static int Feet(int lane) => LaneTop(lane) + TopH + FaceH + 22;

    /// <summary>
    /// From LayoutAt; it is both the world bake's paper origin and, less the camera, the screen
    /// offset of world coordinates in PaintStage.
    /// </summary>
    private Vector2I _stageOrigin;
    private int _stageWidth, _stageHeight;
    private ImageTexture _world;

    private void BakeWorld()
    {
        var o = _stageOrigin;
        // The bake reaches x 596 and 240 rows past the stage height, leaving room for the camera,
        // which for these hop tables pans right up to 220 and down to 156.
        var p = new Paper(596 + o.X, _stageHeight + 240, o);
        p.Gradient(-o.Y, 26, [SkyStops[1], SkyStops[2], SkyStops[3], SkyStops[4]]);
        Cumulus(p, new(250, 21), 16, 61);
        Cumulus(p, new(52, 18), 9, 62);

        // A far row of bushes along the horizon.
        var rnd = new System.Random(63);
        // Bushes of radius 3 to 6, 5 to 11 apart, all with their base on row 26.
        for (int x = p.MinX; x < p.MaxX; x += 5 + rnd.Next(7))
        {
            int r = 3 + rnd.Next(4);
            p.Oval(x - r, Horizon - r - rnd.Next(3), x + r, 26, SignatureArt.Mix(Far, HedgeMid, 0.3f));
        }

        Palace(p, new(150, 25), 1);

        // Rows of hedge receding toward the horizon, each shallower and hazier than the one before it.
        float near = 100, depth = 60;
        int row = 0;
        while (near > 25)
        {
            depth *= 0.58f;
            float far = Math.Max(25f, near - depth);
            float scale = depth / 60;
            // Haze is 0.1 + 0.4 × (1 − scale), clamped at 0.5; the nearest row gets about 0.27.
            float haze = Mathf.Clamp(0.1f + (1 - scale) * 0.4f, 0, 0.5f);
            int top = (int)far;
            // Face at 36% and foot at 78% of the band; gravel fills the rest down to near.
            int face = (int)(far + (near - far) * 0.36f) + 1;
            int foot = (int)(far + (near - far) * 0.78f) + 1;
            int shadow = Math.Max(1, (int)(7 * scale));
            Floor(p, p.MinX, 362, foot, (int)near, 64 + row, d => d < shadow ? 0.65f : 0, haze);
            Hedge(p, p.MinX, Gate, top, face, foot, 65 + row, haze);
            var posts = new System.Random(66 + row);
            // Posts cross each row's gravel, 30 to 89 apart from a random start, each at least 2
            // wide with a shadow at least 1 wide to its right; with face and foot both at near,
            // Hedge draws them in the sunlit scheme.
            for (int x = p.MinX + posts.Next(40); x < 346; x += 30 + posts.Next(Pitch))
            {
                int width = Math.Max(2, (int)(12 * scale));
                for (int y = foot; y < (int)near; y++)
                for (int sx = x + width; sx < x + width + Math.Max(1, (int)(7 * scale)); sx++)
                    p.Put(sx, y, SignatureArt.Mix(SignatureArt.Mix(GravelAt(sx, y, 64 + row), Shade, 0.6f), Haze, haze));
                Hedge(p, x, x + width, top, (int)near, (int)near, 67 + row, haze);
            }
            // Past x 362 the whole band is lawn in 14-wide stripes; between Gate and 362 only the
            // hedge part is, leaving gravel below.
            for (int x = 362; x < p.MaxX; x++)
            for (int y = top; y < (int)near; y++)
                p.Put(x, y, SignatureArt.Mix(x / 14 % 2 == 0 ? Lawn : LawnStripe, Haze, haze));
            for (int x = Gate; x < 362; x++)
            for (int y = top; y < foot; y++)
                p.Put(x, y, SignatureArt.Mix(x / 14 % 2 == 0 ? Lawn : LawnStripe, Haze, haze));
            // Each row sits directly on top of the last.
            near = far;
            row++;
        }

        // The lanes themselves: a hedge along the top of each, its gaps, and the lawn past the gate.
        for (int lane = 0; LaneTop(lane) < p.MaxY; lane++)
        {
            int top = LaneTop(lane), face = top + TopH, foot = face + FaceH, next = top + Pitch;
            // Seven rows of 0.65 shadow under the hedge, then one at 0.3, which Floor rounds to
            // 0.25.
            Floor(p, p.MinX, 362, foot, next, 70 + lane, d => d < 7 ? 0.65f : d == 7 ? 0.3f : 0);
            Hedge(p, p.MinX, Gate, top, face, foot, 80 + lane);
            // Lane 0 has no gap; the others get a 24-wide gravel opening through the hedge rows,
            // dark on both sides.
            foreach (var (gapLane, start) in Gaps)
            {
                if (gapLane != lane) continue;
                Floor(p, start, start + 24, top, foot, 90 + lane);
                for (int v = top; v < foot; v++)
                {
                    p.Put(start, v, HedgeDeep);
                    p.Put(start + 23, v, HedgeDark);
                }
            }
            // Right of x 362 the lane is lawn, with a gravel walk from 4 rows under the hedge foot
            // to 4 rows above the next lane.
            for (int y = top; y < next; y++)
            for (int x = 362; x < p.MaxX; x++)
                p.Put(x, y, y >= foot + 4 && y < next - 4 ? GravelAt(x, y, 95) : x / 14 % 2 == 0 ? Lawn : LawnStripe);
            for (int y = top; y < foot; y++)
            for (int x = Gate; x < 362; x++)
                p.Put(x, y, x / 14 % 2 == 0 ? Lawn : LawnStripe);
            // A rounded end cap where each long hedge stops, with a cone in front of it.
            p.Oval(350, top, 362, foot - 1, HedgeMid);
            p.Oval(350, top, 359, face + 1, HedgeSun);
            Cone(p, new(356, face + 3));
        }

        // Short hedges standing across a lane, each with its shadow on the gravel.
        foreach (var (lane, x) in Across)
        {
            // The shadow is 8 wide to the right, narrowing by one pixel every two rows once 18
            // rows below the foot; lanes run 28 rows from foot to next, so the last row keeps 4.
            int top = LaneTop(lane), foot = top + TopH + FaceH, next = top + Pitch;
            for (int y = foot; y < next; y++)
            for (int sx = x + 12; sx < x + 20 - Math.Max(0, y - foot - 18) / 2; sx++)
                p.Put(sx, y, SignatureArt.Mix(GravelAt(sx, y, 70 + lane), Shade, 0.65f));
            // Face and foot both at next, so the cross hedge is sunlit from top to bottom, then
            // edged sun on the left and mid on the right.
            Hedge(p, x, x + 12, top, next, next, 100 + x);
            for (int y = top; y < next; y++)
            {
                p.Put(x + 11, y, HedgeMid);
                p.Put(x, y, HedgeSun);
            }
        }

        // A stone ornament on the lawn past the gate in lane 1: shaded base, rim, two blue ovals,
        // a short column and a cap.
        var plate = new Vector2(474, LaneTop(1) + 16);
        p.Oval((int)plate.X - 26, (int)plate.Y - 6, (int)plate.X + 26, (int)plate.Y + 9, StoneShade);
        p.Oval((int)plate.X - 25, (int)plate.Y - 7, (int)plate.X + 25, (int)plate.Y + 6, Stone);
        p.Oval((int)plate.X - 21, (int)plate.Y - 5, (int)plate.X + 21, (int)plate.Y + 3, SignatureArt.Rgb(110, 172, 222));
        p.Oval((int)plate.X - 16, (int)plate.Y - 4, (int)plate.X + 4, (int)plate.Y + 1, SignatureArt.Rgb(176, 220, 246));
        p.Polygon([plate + new Vector2(-3, 0), plate + new Vector2(-2, -12), plate + new Vector2(2, -12),
                   plate + new Vector2(3, 0)], Stone);
        p.Oval((int)plate.X - 7, (int)plate.Y - 15, (int)plate.X + 7, (int)plate.Y - 11, Stone);

        _world = p.B.Texture();

        // Reseeds the shared generator; five lanes of 60 leaves, x 0..351 and 1..10 rows under
        // each lane top, within the hedge's sunlit top.
        rnd = new System.Random(69);
        var leaves = new List<Vector2>();
        for (int lane = 0; lane < 5; lane++)
            for (int i = 0; i < Pitch; i++)
                leaves.Add(new(rnd.Next(352), LaneTop(lane) + 1 + rnd.Next(10)));
        _leaves = [.. leaves];
    }

    private static void Cone(Paper p, Vector2 foot)
    {
        // A stone pot with its right half shaded, then a dark cone, its left part lit, and a sun
        // streak.
        p.Polygon([foot + new Vector2(-5, 0), foot + new Vector2(5, 0), foot + new Vector2(4, 6),
                   foot + new Vector2(-4, 6)], Stone);
        p.Polygon([foot + new Vector2(1, 0), foot + new Vector2(5, 0), foot + new Vector2(4, 6),
                   foot + new Vector2(1, 6)], StoneShade);
        p.Polygon([foot + new Vector2(-6, 0), foot + new Vector2(0, -26), foot + new Vector2(6, 0)],
            HedgeDark);
        p.Polygon([foot + new Vector2(-6, 0), foot + new Vector2(0, -26), foot + new Vector2(-1, 0)],
            HedgeLit);
        p.Line(foot + new Vector2(-1, -23), foot + new Vector2(-4, -6), HedgeSun);
    }

    // -- the close cut --

    private float Rise(float t) => Mathf.Round(Up * (1 - SignatureArt.EaseBoth((t - CloseFrom) / 0.43f)));

    /// <inheritdoc/>
    public override Vector2I CloseView(float t)
    {
        // A short shake around the fold.
        return t is > 0.8f and < 0.92f ? new(Jolt((int)(SignatureArt.Step(t, 30) % 2)), 1) : new(0, 1);
    }

    /// <inheritdoc/>
    public override void PaintClose(CanvasItem c, float t)
    {
        // Rise is Up at CloseFrom and eases to 0 over 0.43s; drawing the texture at rise − Up
        // first shows the rows above the frame, then settles on it.
        float rise = Rise(t);
        var pen = Pen(c);
        var here = new Vector2(0, rise);
        c.DrawTexture(_close, here - new Vector2(0, Up));

        int frame = Frame(t);
        // Frame 0's bounds serve every frame, so the anchor stays put while frames change.
        var ch = Sprite.Bounds(0);
        // Feet at design (64, 84); over puts the bounds' bottom centre there, bobbing one cell
        // only when Hover is nonzero.
        var at = Close(64, 84) + here;
        float hover = _look.Hover > 0 ? Mathf.Round(Mathf.Sin(t * 5) * Close(1)) : 0;
        var over = new Vector2(Mathf.Floor(at.X - ch.GetCenter().X), at.Y - ch.End.Y + hover);
        var body = over + ch.GetCenter();
        // woke is time since the move began; fold is negative until the fold.
        float woke = t - Think, fold = t - Fold;
        // The shadow lasts until 0.04s after the fold.
        if (fold < 0.04f) pen.Oval(at + new Vector2(Close(3), 1), new(ch.Size.X * 0.36f, Close(3)), Shade with { A = 0.7f });
        // The plain sprite stops 0.1s before the fold, where Blink takes over.
        if (fold < -0.1f) Sprite.Draw(c, frame, over);
        if (woke > 0 && fold < 0)
        {
            // The pink overlay pulses at 26 radians per second and ramps in over the first 0.15s.
            float pulse = 0.5f + 0.5f * Mathf.Sin(woke * 26);
            if (fold < -0.1f) Sprite.Draw(c, frame, over, Pink with { A = Bright(0.12f + 0.2f * pulse * Mathf.Min(1, woke / 0.15f)) }, flash: true);
            foreach (var box in Spoons(frame))
            {
                var hand = over + box.GetCenter();
                // Rings fly away from the body, leftward for a spoon left of its centre.
                float to = hand.X < body.X ? -1 : 1;
                // Five echoes 0.08s apart, each living 0.4s, moving Close(200) per second outward
                // and Close(50) up while fading.
                for (int n = 0; n < 5; n++)
                {
                    float back = woke - n * 0.08f;
                    if (back is < 0 or > 0.4f) continue;
                    var best = hand + new Vector2(to * Close(200) * back, -Close(50) * back);
                    Rings.Draw(c, Math.Min(3, (int)(back / CloseFrom)), best.Floor(), 48, false, 0, 96,
                        Colors.White with { A = 1 - back / 0.4f });
                }
                pen.Sparkle((hand).Floor(), Close(3) + SignatureArt.Step(t, 12) % 2 * Close(1),
                    Colors.White, Lilac, Pink);
            }
            // Three rings 0.11s apart, centred a quarter of the sprite's height above its centre,
            // growing over 0.36s and fading to clear.
            for (int n = 0; n < 3; n++)
            {
                float puff = woke - n * 0.11f;
                if (puff < 0) continue;
                float lives = Mathf.Clamp(puff / 0.36f, 0, 1);
                var centre = body - new Vector2(0, ch.Size.Y * 0.25f);
                var at2 = centre.Floor();
                var size = new Vector2(ch.Size.X * (0.4f + 1.4f * lives), ch.Size.Y * (0.25f + 0.9f * lives));
                pen.Ring(at2, size, SignatureArt.Mix(Pink, Violet, lives) with { A = 0.8f * (1 - lives) }, Math.Max(1, Close(2)));
            }
        }
        // A few petals go past on this side as well, so the stillness in the middle is not the whole.
        if (woke > 0.1f)
        {
            foreach (var from in _petals)
            {
                float ago = woke - 0.1f;
                // Petals rise at their own speed for 0.45s, then sink at 10 units per second: with
                // Fall 10 one is 4.5 units up at 0.45s and 1 unit below its start at 1s.
                float fall = ago < 0.45f ? from.Fall * ago : from.Fall * 0.45f - 10 * (ago - 0.45f);
                var spot = Close(from.From.X + 3 * Mathf.Sin(from.Sway + ago * 6), from.From.Y - fall) + here;
                // Each petal flips between wide and tall at 10 steps per second, offset by its
                // phase.
                bool wide = SignatureArt.Step(t + from.Sway, 10) % 2 == 0;
                pen.Box(new(spot.Floor(), new(wide ? Close(2) : 1, wide ? 1 : Close(2))),
                    (int)(from.Sway * 10) % 3 == 0 ? HedgeSun : HedgeLit);
            }
        }
        // The sleeping Zs go on through the windup until the fold.
        if (_look.Mind == Mind.Sleep && fold < 0)
            Zs(pen, t, body + new Vector2(ch.Size.X * 0.2f, -ch.Size.Y * 0.45f), Close(1));
        // The fold is a blink out of the close shot.
        if (fold is > -0.1f and < 0.2f) Blink(c, pen, frame, over, ch, -fold, Math.Max(1, Close(1)));

        // A ring spreads from where the Pokemon stood once it is gone.
        if (fold is > 0.05f and < 0.3f)
        {
            // p runs 0 to 1 over 0.25s as the ring widens and fades.
            float p = (fold - 0.05f) / 0.25f;
            pen.Ring(at.Floor(), new Vector2(Close(6) + Close(50) * p, Close(2) + Close(8) * p),
                Lilac with { A = 0.8f * (1 - p) }, Math.Max(1, Close(1)));
        }
    }

    /// <summary>
    /// The spoons in this frame's hand. They are found by colour in the art, so this comes a frame at a time.
    /// </summary>
    private Rect[] Spoons(int frame)
        => _spoons.Length > 0 ? _spoons[Mathf.PosMod(frame, _spoons.Length)] : [];

    /// <summary>The blink that takes the Pokemon away, or brings it back when <paramref name="coming"/>.</summary>
    private void Blink(CanvasItem c, PixelPen pen, int frame, Vector2 at, Rect ch, float left, int width, bool coming = false)
    {
        // Progress 0 to 1 over 0.1s: leaving, left is the time still to go, so the strip narrows
        // from full width to nothing; coming, −left is time since landing, so it widens from
        // nothing.
        float left_ = coming ? Mathf.Clamp(-left / 0.10f, 0, 1) : Mathf.Clamp(left / 0.10f, 0, 1);
        var centre = at + ch.GetCenter();
        // Clipped to a centred vertical strip; coming, the plain sprite shows under a white flash
        // that fades as the strip widens.
        if (left_ is > 0.02f and < 1)
        {
            float half = Mathf.Max(1, ch.Size.X * 0.5f * left_);
            var through = new Rect(new(Mathf.Floor(centre.X - half), at.Y - 2), new(Mathf.Ceil(half * 2), Sprite.Size.Y + 4));
            if (coming) Sprite.DrawClipped(c, frame, at, Colors.White, through, flash: false);
            Sprite.DrawClipped(c, frame, at, Colors.White with { A = coming ? 1 - left_ : 1 }, through, flash: true);
        }
        var due = coming ? -left : -left;
        // Coming, the streak stays full until 0.04s after landing and is gone by 0.12s; leaving,
        // it appears 0.06s before the moment, stays full to it, then fades out by 0.12s after.
        float seen = coming ? Mathf.Clamp(1 - (-left - 0.04f) / 0.08f, 0, 1) : Mathf.Clamp(1 + left / 0.12f, 0, 1);
        if ((coming ? -left < 0.12f : left < 0.06f) && seen > 0)
        {
            // The streak uses frame 1 within 0.04s of the moment, frame 0 otherwise.
            Streak.Draw(c, Mathf.Abs(due) < 0.04f ? 1 : 0, centre.Floor(), 48, false, 0, 96, Colors.White with { A = seen });
            // When leaving, the line lengthens by 5 sprite heights per second after the moment.
            float reach = ch.Size.Y * (0.55f + (coming ? 0 : Math.Max(0, -left) * 5));
            pen.Line((new Vector2(centre.X, centre.Y - reach)).Floor(),
                (new Vector2(centre.X, centre.Y + reach * 0.65f)).Floor(), Lilac with { A = seen }, width);
        }
    }

    private static void Zs(PixelPen pen, float t, Vector2 from, int size, float since = 0)
    {
        // Three deep, each drifting up and fading over its own cycle.
        for (int i = 0; i < 3; i++)
        {
            // Three Zs 0.45s apart from since, each on a 1.35s cycle, drifting right with a sine
            // wobble and up 22 × size per cycle unit, fading to clear by its end.
            float age = t - since - i * 0.45f;
            if (age < 0) continue;
            float cycle = Mathf.PosMod(age, 1.35f);
            var at = (from + new Vector2(cycle * 10 * size + Mathf.Sin(cycle * 5) * 2 * size,
                -cycle * 22 * size)).Floor();
            float scale = 2 + i % 2;
            var d = Colors.White;
            d.A = 1 - (cycle / 1.35f);
            int w = (int)(scale * size) + 1;
            // Top bar, diagonal back to the lower left, bottom bar: the three strokes of a Z.
            pen.Line(at, at + new Vector2(w, 0), d, Math.Max(1, size / 2 + 1));
            pen.Line(at + new Vector2(w, 0), at + new Vector2(0, w), d, Math.Max(1, size / 2 + 1));
            pen.Line(at + new Vector2(0, w), at + new Vector2(w, w), d, Math.Max(1, size / 2 + 1));
        }
    }

    // -- stage --

    private int HopAt(float t)
    {
        // Index of the last hop whose From has passed, or −1 before the first; this relies on From
        // rising through the table.
        int at = -1;
        for (int i = 0; i < _look.Hops.Length; i++)
            if (t >= _look.Hops[i].From) at = i;
        return at;
    }

    /// <summary>
    /// A hop is left at the next hop's landing, or at ExitFrom for the last.
    /// </summary>
    private float Leaves(int hop) => hop + 1 < _look.Hops.Length ? _look.Hops[hop + 1].From : ExitFrom;

    /// <summary>Where the Pokemon's feet are: at its landing, and drifting along the lane after it.</summary>
    private Vector2 Where(float t)
    {
        // Before the first hop, hop 0 stands in.
        var (from, x, lane, rise) = _look.Hops[Math.Max(0, HopAt(t))];
        // The glide starts 0.12s after landing and speeds slightly: kadabra's last hop at t 2.30
        // gives glide 0.38 and x 182 + 62.7 + 3.6 ≈ 248, on lane 2's feet row 274.
        float glide = Mathf.Max(0, t - from - 0.12f);
        return new(x + rise * glide + rise * 0.15f * glide * glide, Feet(lane));
    }

    /// <summary>
    /// The camera eases down to each lane and along to each landing as the hops come, following any drift.
    /// </summary>
    private Vector2 Camera(float t)
    {
        float upto = 0;
        foreach (var hop in _look.Hops)
        {
            // Camera height per lane: 0 for lane 0, Feet(1) − 140 = 74 for lane 1, otherwise Feet
            // − 118, so 156 for lane 2.
            float feet = hop.Lane == 0 ? 0 : Feet(hop.Lane) - (hop.Lane == 1 ? 140 : 118);
            // Each hop's blend starts 0.10s before it lands and runs 0.28s; lerping from the
            // running value lets later hops take over from earlier ones.
            float wait = SignatureArt.EaseBoth((t - hop.From + 0.10f) / 0.28f);
            if (wait > 0) upto = Mathf.Lerp(upto, feet, wait);
        }
        float outto = 0;
        foreach (var hop in _look.Hops)
        {
            float wait = SignatureArt.EaseBoth((t - hop.From + 0.10f) / 0.28f);
            if (wait > 0) outto = Mathf.Lerp(outto, hop.To, wait);
        }
        var now = _look.Hops[Math.Max(0, HopAt(t))];
        // Adds the drift since landing and keeps the feet 140 right of the window's left edge,
        // clamped to 0..220; abra's last landing at 310 gives 170.
        outto = Mathf.Clamp(outto + Where(t).X - now.To - 140, 0, 220);
        return new(Mathf.Round(outto), Mathf.Round(upto));
    }

    /// <inheritdoc/>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // For 0.14s after CardFrom the card shifts by twice the screen width on alternate steps at
        // 30 per second, flickering in; after ExitFrom it flickers for 0.12s and then stays
        // shifted.
        float here = t - CardFrom, out_ = t - ExitFrom;
        return (here < 0.14f && SignatureArt.Step(here, 30) % 2 == 0) || (out_ > 0 && (out_ > 0.12f || SignatureArt.Step(out_, 30) % 2 == 1))
            ? new(screen.X * 2, 0) : Vector2.Zero;
    }

    /// <inheritdoc/>
    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = Pen(c);
        var cam = Camera(t);
        // Adding place maps a world point to the screen, since the window starts at column cam of
        // a texture offset by the origin.
        var place = (Vector2)_stageOrigin - cam;
        c.DrawTextureRectRegion(_world, new(0, 0, _stageWidth, _stageHeight), new(cam, new(_stageWidth, _stageHeight)));

        // The ripple comes from where the hop leaves, so it trails just behind.
        for (int i = 0; i < _look.Hops.Length; i++)
        {
            // Each hop's ripple starts 0.10s before it is left and lives 0.6s, centred 20 above
            // where the feet were 0.11s before leaving; reach is 240 for Waves, 70 for Sleep and
            // 150 for Solve, eased out.
            float from = Leaves(i), age = t - from + 0.10f;
            if (age is < 0 or > 0.6f) continue;
            float reach = (_look.Mind == Mind.Waves ? 240 : _look.Mind == Mind.Sleep ? 70 : 150) * SignatureArt.EaseOut(age / 0.6f);
            Ripple(pen, Where(from - 0.11f) + place - new Vector2(0, 20), reach, age / 0.6f, place);
        }

        if (_look.Mind == Mind.Solve) Solve(pen, t, place);

        int frame = Frame(t), hop = HopAt(t);
        var ch = Sprite.Bounds(0);
        var at = Where(t);
        if (hop >= 0)
        {
            float wait = t - _look.Hops[hop].From, left = Leaves(hop) - t;
            // A drifting landing hovers and bobs; a still one stays put.
            float hover = _look.Hops[hop].Rise > 0 && wait > 0.12f ? _look.Hover + Mathf.Round(Mathf.Sin(t * 12)) : 0;
            var rest = at + place - new Vector2(ch.GetCenter().X, ch.End.Y + hover);
            var over = rest.Floor();
            // The shadow shows while the hop has time left, faint in the first 0.1s, and narrows
            // by half the hover.
            if (left > 0) { rest = at + place + new Vector2(2, 1); pen.Oval(rest.Floor(), new(ch.Size.X * 0.34f - hover * 0.5f, 3), Shade with { A = wait < 0.1f ? 0.3f : 0.6f }); }
            // The full sprite shows only from 0.1s after landing until 0.1s before leaving; the
            // blinks cover both gaps.
            if (wait >= 0.1f && left > 0.1f)
            {
                Sprite.Draw(c, frame, over);
                // A lilac landing flash fading out between 0.10s and 0.18s.
                if (wait < 0.18f)
                    Sprite.Draw(c, frame, over, Lilac with { A = Bright(0.7f * (1 - (wait - 0.10f) / 0.08f)) }, flash: true);
                // Pink builds over the last 0.2s to 0.4 at 0.1s left; Sleep skips it.
                if (left < 0.20f && _look.Mind != Mind.Sleep)
                    Sprite.Draw(c, frame, over, Pink with { A = Bright(0.4f * (1 - (left - 0.10f) / 0.10f)) }, flash: true);
                foreach (var box in Spoons(frame))
                {
                    // With 0.32s or more to go, sparkles show on one step in four at 6 per second;
                    // nearer the hop, on every frame.
                    if (left >= 0.32f && SignatureArt.Step(t, 6) % 4 != 0) continue;
                    rest = over + box.GetCenter();
                    pen.Sparkle(rest.Floor(), 2 + SignatureArt.Step(t, 12) % 2,
                        Colors.White, Lilac, Pink);
                }
                // Passing the hop's From restarts the Zs at each landing.
                if (_look.Mind == Mind.Sleep)
                    Zs(pen, t, over + ch.GetCenter() + new Vector2(6, -ch.Size.Y * 0.4f), 1, _look.Hops[hop].From);
            }
            // Coming blink in the first 0.16s after landing, leaving blink in the last 0.1s.
            if (wait < 0.16f) Blink(c, pen, frame, over, ch, -wait, 1, coming: true);
            if (left < 0.1f) Blink(c, pen, frame, over, ch, left, 1);
        }

        // The ZZZ left behind at each spot a sleeping Abra hops away from drift on for a moment.
        for (int i = 0; i < _look.Hops.Length; i++)
        {
            float from = Leaves(i), age = t - from;
            if (age is < 0 or > 0.5f) continue;
            var land = Where(from - 0.11f) + place;
            // Only a sleeping Look leaves Zs, and never for the last hop, which ends in the exit.
            if ((_look.Mind != Mind.Sleep) || i + 1 >= _look.Hops.Length) continue;
            var at3 = land - new Vector2(ch.GetCenter().X, ch.End.Y) + ch.GetCenter() + new Vector2(6, -ch.Size.Y * 0.4f);
            // The Zs' clock runs at half speed after leaving, so they linger where the creature
            // was.
            Zs(pen, from - 0.01f + age * 0.5f, at3, 1, _look.Hops[i].From);
        }

        // The exit burst plays from ExitFrom until 3.25s.
        if (t >= ExitFrom && t < 3.25f)
        {
            float here = Mathf.Clamp((t - ExitFrom) / 0.3f, 0, 1);
            var arrival = at + place - new Vector2(0, ch.Size.Y * 0.5f);
            var centre = (at + place).Floor();
            // The ring grows over 0.3s from 8 by 2 to 78 by 12, fading as it goes.
            var size = new Vector2(8 + 70 * here, 2 + 10 * here);
            pen.Ring(centre, size, Lilac with { A = 0.9f * (1 - here) });
            for (int n = 0; n < 6; n++)
            {
                var pos = Vector2.FromAngle(n * Mathf.Tau / 6 + 0.3f) * (6 + 40 * SignatureArt.EaseOut(here));
                // At 20 steps per second, the two sparkles matching the step mod 3 are skipped, so
                // they twinkle in turn; their size falls from 3 to 1.
                if (SignatureArt.Step(t, 20) % 3 == n % 3) continue;
                pen.Sparkle((arrival + pos * new Vector2(1, 0.7f)).Floor(), 3 - (int)(here * 2),
                    Colors.White, Lilac, Pink);
            }
        }
    }

    /// <summary>One ring per hop, 0.6s of life, lighting the leaves on the ground as its edge passes them.</summary>
    private void Ripple(PixelPen pen, Vector2 from, float reach, float g, Vector2 origin)
    {
        var centre = from.Floor();
        // The ring is 0.42 times as tall as it is wide.
        var size = new Vector2(reach, reach * 0.42f);
        var arc = SignatureArt.Mix(Pink, Violet, g) with { A = 0.85f * (1 - g) };
        pen.Ring(centre, size, arc, _look.Mind == Mind.Waves ? 2 : 1);
        // A second ring 10 inside appears once reach passes 30.
        if (reach > 30)
            pen.Ring(from.Floor(), new Vector2(reach - 10, (reach - 10) * 0.42f), Lilac with { A = 0.5f * (1 - g) });

        foreach (var leaf in _leaves)
        {
            var at = leaf + origin;
            // Scaling y by 2.3809524, about 1 / 0.42, measures each leaf's distance in the ring's
            // own shape; leaves within 18 inside the edge get a sun-over-shade tick.
            float lane = ((at - from) * new Vector2(1, 2.3809524f)).Length();
            if (lane > reach || lane < reach - 18) continue;
            pen.Box(new((at - new Vector2(0, 2)).Floor(), new(2, 1)), HedgeSun);
            pen.Box(new(at.Floor(), new(2, 1)), HedgeDeep);
        }
    }

    /// <summary>
    /// Alakazam works out the way ahead: a line drawn along the lanes in 0.3s from its first footing to
    /// the far end, fading out as the card comes in.
    /// </summary>
    private void Solve(PixelPen pen, float t, Vector2 origin)
    {
        // Drawn only from 1.24s to 2.10s.
        if (t < 1.24f || t > 2.10f) return;
        // Corners sit 6 above the feet of lanes 0 to 2: back from 118 to 74, down through lane 1's
        // gap (62..85), along to 162, down through lane 2's gap (150..173), then out to 556.
        float a = Feet(0) - 6, b = Feet(1) - 6, c = Feet(2) - 6;
        var corners = new[] { new Vector2(118, a), new Vector2(74, a), new Vector2(74, b),
                              new Vector2(162, b), new Vector2(162, c), new Vector2(556, c) };
        float total = 0; for (int i = 1; i < corners.Length; i++) total += (corners[i] - corners[i - 1]).Length();
        // The line grows to full length over 0.3s, eased; fade runs from CardFrom over 0.35s.
        float built = total * SignatureArt.EaseOut((t - 1.24f) / 0.3f);
        float fade = Mathf.Clamp((t - CardFrom) / 0.35f, 0, 1);
        float run = 0; var point = corners[0] + origin;
        // Each segment is drawn up to built; run counts whole segment lengths, so the loop stops
        // after the partial one.
        for (int i = 1; i < corners.Length && run < built; i++)
        {
            float length = (corners[i] - corners[i - 1]).Length();
            float upto = Mathf.Min(length, built - run);
            var from = corners[i - 1] + origin;
            var to = from + (corners[i] - corners[i - 1]) * (upto / length);
            var shadow1 = from.Floor() - new Vector2(1, 1);
            var shadow2 = to.Floor() - new Vector2(1, 1);
            // A pink underlay three wide, shifted one up and left, under a white one-wide line.
            pen.Line(shadow1, shadow2, Pink with { A = 0.6f * (1 - fade) }, 3);
            pen.Line(from.Floor(), to.Floor(), Colors.White with { A = 1 - fade }, 1);
            point = to;
            run += length;
        }
        // A spark rides the tip while the line is still growing.
        if (built < total)
            pen.Sparkle(point.Floor(), 4, Colors.White, Lilac, Pink);
    }

    /// <summary>Flashes at the fold, at each later hop, and at the exit.</summary>
    public override float Flash(float t)
    {
        // The fold flash lasts 0.04s; each landing after 1.2s flashes for 0.03s, dimmer for Sleep;
        // the exit flash lasts until 2.99s.
        if (t is >= Fold and < Fold + 0.04f) return Bright(0.3f);
        foreach (var hop in _look.Hops)
            if (hop.From > 1.2f && t >= hop.From && t < hop.From + 0.03f) return Bright(_look.Mind == Mind.Sleep ? 0.08f : 0.16f);
        return t >= ExitFrom && t < 2.99f ? Bright(0.25f) : 0;
    }

    /// <summary>A bake with its origin shifted, so scene coordinates can be drawn directly.</summary>
    private sealed class Paper
    {
        /// <summary>
        /// B holds the pixels; O shifts scene coordinates to bake pixels.
        /// </summary>
        public readonly SignatureArt.Bake B;
        public readonly Vector2I O;

        public Paper(int width, int height, Vector2I o)
        {
            B = new SignatureArt.Bake(width, height);
            O = o;
        }

        /// <summary>
        /// MinX and MaxX bound the scene columns the bake covers; MaxY is one past its last scene
        /// row, with no matching MinY.
        /// </summary>
        public int MinX => -O.X;
        public int MaxX => B.Width - O.X;
        public int MaxY => B.Height - O.Y;

        /// <summary>
        /// Every drawing call adds O, so callers work in scene coordinates.
        /// </summary>
        public void Put(int x, int y, Color c) => B.Put(x + O.X, y + O.Y, c);

        public void Oval(int x0, int y0, int x1, int y1, Color c) => B.Oval(x0 + O.X, y0 + O.Y, x1 + O.X, y1 + O.Y, c);

        public void Polygon(Vector2[] p, Color c) => B.Polygon(System.Array.ConvertAll(p, v => v + (Vector2)O), c);

        public void Line(Vector2 a, Vector2 b, Color c) => B.Line([a + (Vector2)O, b + (Vector2)O], c);

        public void Gradient(int y0, int y1, Color[] stops) => B.Gradient(y0 + O.Y, y1 + O.Y, stops);
    }
}
