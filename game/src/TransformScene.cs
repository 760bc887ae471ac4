// Ditto. The work everyone remembers: presses a poster, thins to a sheet of
// paint on the asphalt, credits roll while it stares, and a moment later the
// left poster knows more souls than it did.

using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

public sealed class TransformScene : CutawayScene
{
    static readonly MoveSheet StrikeSheet = new("PRAS-Strike");
    // Liquid moves at 1:1, so the poster's life is a sixty-pixel block scaling
    // to the liquid's one. The block gives the copy a legible geometry, feet
    // ahead of head and one honest suggestion of an arm, before it melts.
    const float FullSeconds = 3.4f;
    const float Stare = 0.26f;
    const float Read = 0.36f;
    const float Melt = 0.62f;
    const float Puddle = 0.94f;
    const float Rise = 1.12f;
    const float Formed = 1.58f;
    const float Look = 1.62f;
    const float Clap = 1.86f;
    const int CloseW = 106;
    const int CloseH = 60;
    const int RivalFeet1 = 47;
    const int Feet1 = 57;
    const int Truck1 = 10;
    const int Horizon = 66;
    const int Fronts = 88;
    const int FarLane = 94;
    const int RivalLane = 106;
    const int Lane = 124;
    const int Line = 150;
    // Repeats: fronts every 252, stages every 300, lot every 64.
    const int FrontPeriod = 252;
    const int StagePeriod = 300;
    const int LotPeriod = 64;
    const int Period1 = 128;
    const int Burst = 0;
    // Sound stage scenery, the far bank. Raw material colours, never ramped.
    static readonly Color[] SkyStops =
    {
        SignatureArt.Rgb(192, 198, 210),
        SignatureArt.Rgb(206, 210, 220), SignatureArt.Rgb(218, 220, 226), SignatureArt.Rgb(228, 228, 230),
    };
    static readonly Color StageWall = SignatureArt.Rgb(200, 192, 178),
        StageShade = SignatureArt.Rgb(172, 166, 156), StageRoof = SignatureArt.Rgb(156, 156, 164),
        StageRoofLit = SignatureArt.Rgb(184, 184, 190), StageDoor = SignatureArt.Rgb(122, 118, 114);
    static readonly Color Tank = SignatureArt.Rgb(178, 172, 162), TankDark = SignatureArt.Rgb(140, 136, 130),
        Leg = SignatureArt.Rgb(110, 104, 100);
    static readonly Color Plank = SignatureArt.Rgb(150, 100, 64), PlankDark = SignatureArt.Rgb(118, 76, 50),
        PlankLit = SignatureArt.Rgb(178, 126, 84), Trim = SignatureArt.Rgb(222, 202, 164),
        Dark = SignatureArt.Rgb(58, 44, 42);
    static readonly Color Stone = SignatureArt.Rgb(150, 150, 160), StoneDark = SignatureArt.Rgb(118, 118, 130),
        StoneLit = SignatureArt.Rgb(178, 178, 188);
    static readonly Color Brick = SignatureArt.Rgb(166, 74, 58), BrickDark = SignatureArt.Rgb(134, 56, 48),
        Sash = SignatureArt.Rgb(232, 234, 236), Glass = SignatureArt.Rgb(92, 110, 140), GlassLit = SignatureArt.Rgb(150, 170, 196);
    static readonly Color Strut = SignatureArt.Rgb(142, 112, 82), StrutDark = SignatureArt.Rgb(104, 80, 60);
    // The lot: near tarmac, vanishing lanes, one floodlight system the whole
    // time, no scenery past ten pixels tall. Closes as the credits begin.
    static readonly Color Tarmac = SignatureArt.Rgb(126, 128, 136), TarmacDark = SignatureArt.Rgb(108, 110, 118),
        TarmacLit = SignatureArt.Rgb(148, 150, 156), Paint = SignatureArt.Rgb(238, 238, 232),
        Cable = SignatureArt.Rgb(38, 38, 46), Tape = SignatureArt.Rgb(236, 200, 60);
    static readonly Color Lamp = SignatureArt.Rgb(58, 58, 66), LampLit = SignatureArt.Rgb(255, 246, 214), Beam = SignatureArt.Rgb(255, 240, 200);
    static readonly Color Slate = SignatureArt.Rgb(42, 42, 48), SlateLit = SignatureArt.Rgb(84, 84, 92), StripeW = SignatureArt.Rgb(242, 242, 240);
    // The rival is the river of paint: a flat near-black body, no ramp, no
    // shade, and the copy's same white rim, at every scale. Sixteen channel
    // points painted five body states apart is what made the thinning read as
    // strobing (J-15609); the old shade also outweighed the face, which read
    // as weight the scene does not have.
    static readonly Color Rival = SignatureArt.Rgb(54, 56, 70), RivalRim = SignatureArt.Rgb(246, 242, 230);
    static readonly Color Sweat = SignatureArt.Rgb(160, 210, 250);

    // Painted by the master: the copy's own colours, read off the sprite's
    // first frame, so it stays Ditto.
    Color _body, _shade, _edge, _light, _face;
    int _bottom;
    Vector2I _v1, _o2;
    Vector2 _c0;
    int _width2, _height2;
    ImageTexture _back1, _lot1, _sky2, _stages2, _fronts2, _lot2;

    protected override bool Load()
    {
        // Only a ditto with a loaded strike sheet gets this scene. Returning false here leaves
        // every colour field unset.
        if (Species != "ditto" || StrikeSheet.Sheet == null)
            return false;
        // _bottom is the lowest sprite row across all frames. Sinking a frame by (_bottom - its
        // top) therefore always takes it fully below one shared floor line.
        for (int i = 0; i < Sprite.Count; i++)
            _bottom = Mathf.Max(_bottom, (int)Sprite.Bounds(i).End.Y);

        // Colours are counted on frame 0 only, inside its bounds. Pixels where ColorAt yields null
        // are skipped, so only painted pixels vote.
        var count = new Dictionary<Color, int>();
        var whole = Sprite.Bounds(0);
        for (int y = (int)whole.Position.Y; y < (int)whole.End.Y; y++)
            for (int x = (int)whole.Position.X; x < (int)whole.End.X; x++)
                if (Sprite.ColorAt(0, x, y) is Color c)
                    count[c] = count.GetValueOrDefault(c) + 1;
        // With fewer than three distinct colours there is nothing to tell body, shade and rim
        // apart, so the scene declines.
        if (count.Count < 3)
            return false;
        _body = Colors.White;
        int most = 0;
        // The body is the most frequent colour. The comparison is strict, so on a tie the first
        // colour enumerated keeps it.
        foreach (var (c, n) in count)
            if (n > most) { _body = c; most = n; }
        // The eyes read off what actually is on the sprite, dark or pale.
        _face = _body;
        int n2 = 0;
        _shade = SignatureArt.Mix(_body, Colors.Black, 0.25f);
        foreach (var (c, n) in count)
        {
            // _face ends as the lowest-value colour on the sprite, which can be the body itself
            // when nothing is darker.
            if (c.V < _face.V) _face = c;
            // The shade is the most common colour at least 0.05 darker than the body and brighter
            // than 0.2. If none qualifies, the 25% black mix above stays.
            if (c.V < _body.V - 0.05f && n > n2 && c.V > 0.2f) { _shade = c; n2 = n; }
        }
        // The rim is not whatever lies two shades below: on Ditto that is the
        // eyes, stamped on a blob at their own darkness. It is the darkest
        // substantial, saturated colour beneath the body's, the ink around the mousse.
        _edge = _body;
        // Eight or more pixels are needed, so stray anti-alias pixels never become the rim. Values
        // at or below 0.15, or saturation at or below 0.2, are also excluded.
        foreach (var (c, n) in count)
            if (c.V > 0.15f && c.S > 0.2f && n >= 8 && c.V < _edge.V)
                _edge = c;
        // No qualifying rim colour: fall back to 60% of the way from body to face.
        if (_edge == _body)
            _edge = SignatureArt.Mix(_body, _face, 0.6f);
        _light = Sprite.Lightest;
        // A lightest colour equal to the body would leave no highlight, so a 45% white mix is used
        // instead.
        if (_light == _body)
            _light = SignatureArt.Mix(_body, Colors.White, 0.45f);
        return true;
    }

    public override int CloseTexel => 12;
    public override Color NameEdge => SignatureArt.Rgb(70, 30, 110);
    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.02f, "DUN_Tile_Step", 0.25f), // The license, writing itself onto the play area.
        CutawayCue.Sound(Stare, "DUN_Identify", 0.5f), // Locks on. Oracle does not know the count, and here it does.
        CutawayCue.Sound(Read, "DUN_Lock-On", 0.45f), // A projection, not a noise: Fender's closing card, early.
        CutawayCue.Sound(Melt, "DUN_Sludge", 0.6f), // Gengar's identical closer, condensed to one second. The copy's intro is their own ethereal cry.
        CutawayCue.Cry(0.68f, 0.75f), // Ugh, at several times the speed, and gendered to the derby's copy.
        CutawayCue.Sound(0.9f, "DUN_Absorb", 0.4f), // In. Trap's beat, early.
        CutawayCue.Sound(Rise, "DUN_Sludge", 0.55f), // Burn's sludge, shaped against the last two syllables of the riser: Transform is the only move black is fire-immune to, so it is the move that still moves even on black.
        CutawayCue.Sound(1.30f, "DUN_Double_Team", 0.55f), // Four pulses one bar after the rise reads as a quad once: Double Team, on Recover's signature.
        CutawayCue.Sound(Formed, "DUN_Stat_Up_2", 0.45f), // Then if that was Recover, this is its heart.
        CutawayCue.Sound(1.78f, "DUN_Stat_Up", 0.4f), // This one is Recover's own second.
        CutawayCue.Sound(Clap, "DUN_Rock_Smash", 0.6f), // A Ditto right in front of you: the foldery's own first-move spike, louder, as the install clap.
        CutawayCue.Sound(1.90f, "DUN_Speed_Up", 0.45f), // Gallade's Quick Attack, a bar early as the burst. The truck is aboard.
        CutawayCue.Sound(1.96f, "DUN_Tile_Step", 0.35f), // And out, both feet.
        CutawayCue.Sound(2.5f, "DUN_Bounced", 0.3f), // The aftermath, quiet in the dark: Recover's bounce.
        CutawayCue.Cry(2.9f, 0.55f), // One more. Solo, mixed down, nobody calling.
    };

    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Centres the 106 by 60 block and floors it, so an odd remainder goes right and down.
        // Cells 201 wide give (201 - 106) / 2 = 47.5, floored to 47.
        _c0 = new Vector2(Mathf.Floor((_v1.X - CloseW) / 2f), Mathf.Floor((_v1.Y - CloseH) / 2f));
        _o2 = LayoutAt(cells);
        // Four extra pixels each way, so the tiled chase textures reach past the visible edge.
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        var at = _o2;

        // The lot is wider than the morph: truck at four past the morph's
        // right, the run to a minute off its left edge plus the vanish.
        int w = _v1.X + Truck1 + 4, top = _v1.Y + 2;
        // The stage foot sits 40 pixels below the top of the centred block. The lot texture starts
        // at that same row.
        int stage1Foot = (int)_c0.Y + 40;
        var sky = new SignatureArt.Bake(w, stage1Foot);
        sky.Gradient(0, stage1Foot, SkyStops);
        SoundStage(sky, (int)_c0.X - 30, stage1Foot - 4, 1, 100);
        Saloon(sky, (int)_c0.X + 58, stage1Foot, 1);
        _back1 = sky.Texture();
        // The deck runs from the stage foot to two pixels past the close's height.
        var deck = new SignatureArt.Bake(w, top - stage1Foot);
        Lot(deck, 2, false);
        _lot1 = deck.Texture();

        // The chase. Scenery sits far off: the sound stages and the water
        // tower in the far bank, the saloon, the castle and the town houses
        // ahead of the lot. Each re-spawns out of sight, and each has its own
        // speed, which is all the parallax there is.
        var sky2 = new SignatureArt.Bake(_width2, at.Y + Fronts + 2);
        sky2.Gradient(0, at.Y + Horizon + 4, SkyStops);
        // Below the horizon the sky is filled with stage shade, so gaps between tiled stages never
        // show sky colour.
        for (int y = at.Y + Horizon + 4; y < sky2.Height; y++)
            for (int x = 0; x < sky2.Width; x++)
                sky2.Put(x, y, StageShade);
        _sky2 = sky2.Texture();
        // This texture is exactly StagePeriod wide so it tiles seamlessly. The water tower at 262
        // spans 261 to 283, inside the 300.
        var stage = new SignatureArt.Bake(StagePeriod, at.Y + Fronts + 2);
        SoundStage(stage, Truck1, at.Y + Horizon + 8, 1, 120);
        SoundStage(stage, Line, at.Y + Horizon + 8, 1, 96);
        WaterTower(stage, 262, at.Y + Horizon + 8);
        for (int y = at.Y + Horizon + 8; y < stage.Height; y++)
            for (int x = 0; x < stage.Width; x++)
                stage.Put(x, y, (x / 3 + y) % 11 == 0 ? StageDoor : StageShade);
        _stages2 = stage.Texture();
        // FrontPeriod 252 holds all three fronts. The town houses' strut ends at 168 + 74 + 10 =
        // 252, exactly the tile edge.
        var fronts = new SignatureArt.Bake(FrontPeriod, at.Y + Fronts + 2);
        Saloon(fronts, 6, at.Y + Fronts, 1);
        Castle(fronts, 92, at.Y + Fronts);
        TownHouses(fronts, 168, at.Y + Fronts);
        _fronts2 = fronts.Texture();
        // The chase lot fills from the fronts' foot to the bottom of the padded height.
        var lot2 = new SignatureArt.Bake(LotPeriod, _height2 - at.Y - Fronts);
        Lot(lot2, 1, true);
        _lot2 = lot2.Texture();
    }

    /// <summary>
    /// s scales every measure and w is the width in pixels. The wall is 26*s tall under a
    /// half-ellipse roof up to Truck1*s high.
    /// </summary>
    static void SoundStage(SignatureArt.Bake b, int x0, int foot, int s, int w)
    {
        const int wall1 = 26;
        // The gallery set starts at the foot, not beneath it.
        for (int y = foot - wall1 * s; y < foot; y++)
            for (int x = x0; x < x0 + w; x++)
                b.Put(x, y, (x - x0) % (12 * s) == 0 ? StageShade : StageWall);
        // The roof runs one s past each wall end for an overhang. u spans -1 to 1 across the wall,
        // giving the ellipse shape.
        for (int dx = x0 - s; dx < x0 + w + s; dx++)
        {
            float u = (dx - x0) / (float)w * 2 - 1;
            int top = foot - wall1 * s - (int)(Truck1 * s * Mathf.Sqrt(Mathf.Max(0, 1 - u * u)));
            for (int y = top; y < foot - wall1 * s; y++)
                b.Put(dx, y, y < top + s ? StageRoofLit : StageRoof);
            b.Put(dx, foot - wall1 * s, StageShade);
        }
        // A door 16*s wide sits a third of the way in, two thirds of the wall tall, with a seam at
        // its midpoint.
        for (int y = foot - wall1 * s * 2 / 3; y < foot; y++)
            for (int x = x0 + w / 3; x < x0 + w / 3 + 16 * s; x++)
                b.Put(x, y, x - x0 - w / 3 == 8 * s ? StageShade : StageDoor);
    }

    // The water tower, a tank on crossed legs.
    static void WaterTower(SignatureArt.Bake b, int x0, int foot)
    {
        for (int y = foot - 30; y < foot; y++) { b.Put(x0 + 2, y, Leg); b.Put(x0 + 17, y, Leg); }
        b.Line(new[] { new Vector2(x0 + 2, foot - 4), new Vector2(x0 + 17, foot - 22) }, Leg);
        b.Line(new[] { new Vector2(x0 + 17, foot - 4), new Vector2(x0 + 2, foot - 22) }, Leg);
        for (int y = foot - 46; y < foot - 30; y++)
            for (int x = x0; x < x0 + 20; x++)
                b.Put(x, y, x > x0 + 14 ? TankDark : Tank);
        b.Polygon(new[] { new Vector2(x0 - 1, foot - 46), new Vector2(x0 + 10, foot - 54),
            new Vector2(x0 + 21, foot - 46) }, TankDark);
    }

    static void Saloon(SignatureArt.Bake b, int x0, int foot, int s)
    {
        // The saloon is one lot tile wide because it shares the constant.
        const int w1 = LotPeriod;
        const int h1 = 44;
        b.Line(new[] { new Vector2(x0 + w1 * s, foot - h1 * s + 6 * s), new Vector2(x0 + w1 * s + 12 * s, foot) }, StrutDark);
        b.Line(new[] { new Vector2(x0 + w1 * s + 1, foot - h1 * s + 6 * s), new Vector2(x0 + w1 * s + 13 * s, foot) }, Strut);
        // Plank walls with horizontal planking and a few nail landmarks.
        for (int y = foot - h1 * s; y < foot; y++)
            for (int x = x0; x < x0 + w1 * s; x++)
            {
                // Planks are 3*s tall, and every fourth row from row 1 is lit. Nail marks recur
                // every 19*s, shifted 7 per row so they stagger.
                int row = (y - (foot - h1 * s)) / (3 * s);
                var colour = (y - (foot - h1 * s)) % (3 * s) == 0 ? PlankDark : row % 4 == 1 ? PlankLit : Plank;
                if ((x - x0 + row * 7) % (19 * s) == 0) colour = PlankDark;
                b.Put(x, y, colour);
            }
        // Porch roof: trim band, overhang shadow.
        for (int x = x0 + 8 * s; x < x0 + w1 * s - 8 * s; x++)
            for (int y = foot - h1 * s - 6 * s; y < foot - h1 * s; y++)
                b.Put(x, y, y == foot - h1 * s - 6 * s ? Trim : Plank);
        for (int x = x0; x < x0 + w1 * s; x++)
        {
            b.Put(x, foot - h1 * s, Trim);
            b.Put(x, foot - h1 * s * 11 / 20, Trim); // Balcony rail height, a cable line.
        }
        for (int x = x0; x < x0 + w1 * s; x += 4 * s)
            for (int y = foot - h1 * s * 11 / 20 - 5 * s; y < foot - h1 * s * 11 / 20; y++)
                b.Put(x, y, Trim);
        // Two windows by the door.
        foreach (int wx in new[] { Truck1, 42 })
            for (int y = foot - h1 * s + 6 * s; y < foot - h1 * s + 15 * s; y++)
                for (int x = x0 + wx * s; x < x0 + (wx + Truck1) * s; x++)
                    b.Put(x, y, x - x0 - wx * s == 5 * s ? Trim : Dark);
        // The studio door in the middle, ticket window lit.
        for (int y = foot - 14 * s; y < foot; y++)
            for (int x = x0 + 26 * s; x < x0 + 38 * s; x++)
                b.Put(x, y, y < foot - 12 * s || y > foot - 4 * s ? Dark
                    : (x - x0 - 26 * s) % (6 * s) == 0 ? Trim : PlankLit);
    }

    static void Castle(SignatureArt.Bake b, int x0, int foot)
    {
        const int w1 = 62, h1 = 52;
        b.Line(new[] { new Vector2(x0 - 1, foot - h1 + 10), new Vector2(x0 - 12, foot) }, StrutDark);
        for (int y = foot - h1; y < foot; y++)
            for (int x = x0; x < x0 + w1; x++)
            {
                int row = (y - (foot - h1)) / 4;
                // Stones are 4 rows tall and 8 wide, with alternate rows offset by 4 for a running
                // bond.
                bool joint = (y - (foot - h1)) % 4 == 0 || (x - x0 + row % 2 * 4) % 8 == 0;
                b.Put(x, y, joint ? StoneDark : (x + y) % 13 == 0 ? StoneLit : Stone);
            }
        for (int x = x0; x < x0 + w1; x += 10)
            for (int y = foot - h1 - 6; y < foot - h1; y++)
                for (int dx = 0; dx < 6; dx++)
                    b.Put(x + dx, y, dx == 0 ? StoneLit : Stone);
        // The arch: a dark void the fifes play out of, speakers at the mouth.
        for (int y = foot - 28; y < foot; y++)
            for (int x = x0 + 19; x < x0 + 43; x++)
            {
                // The arch is an ellipse of radius 12 by 10 centred 31 in and 18 up. Everything
                // below that centre row is filled solid, giving straight jambs.
                float u = (x - x0 - 31) / 12f, v = (y - (foot - 18)) / 10f;
                if (y >= foot - 18 || u * u + v * v <= 1)
                    b.Put(x, y, (x - x0) % 4 == 0 ? Dark : SignatureArt.Rgb(78, 60, 48));
            }
    }

    static void TownHouses(SignatureArt.Bake b, int x0, int foot)
    {
        const int w1 = 74, h1 = 58;
        b.Line(new[] { new Vector2(x0 + w1, foot - h1 + 8), new Vector2(x0 + w1 + 10, foot) }, StrutDark);
        for (int y = foot - h1; y < foot; y++)
            for (int x = x0; x < x0 + w1; x++)
            {
                // Bricks are 3 tall and 6 wide, with alternate courses offset by 3.
                bool course = (y - (foot - h1)) % 3 == 0 || (x - x0 + (y - (foot - h1)) / 3 % 2 * 3) % 6 == 0;
                b.Put(x, y, course ? BrickDark : Brick);
            }
        // A stone plinth and a white cornice.
        for (int x = x0 - 2; x < x0 + w1 + 2; x++) { b.Put(x, foot - h1, Sash); b.Put(x, foot - h1 + 1, StoneDark); }
        // Four-over-two windows, a sash cross through each.
        for (int wx = 0; wx < 4; wx++)
            for (int wy = 0; wy < 2; wy++)
            {
                // Windows are 10 by 12 on an 18 by 20 grid. Sash lines run at columns 0 and 9 and
                // rows 0, 6 and 11; the upper-left 4 by 4 catches light.
                int x = x0 + 5 + wx * 18, y = foot - h1 + 8 + wy * 20;
                for (int yy = y; yy < y + 12; yy++)
                    for (int xx = x; xx < x + Truck1; xx++)
                        b.Put(xx, yy, xx == x || xx == x + 9 || yy == y || yy == y + 11 || yy == y + 6 ? Sash
                            : yy < y + 4 && xx < x + 4 ? GlassLit : Glass);
            }
        const int dw1 = 10, dh1 = 12;
        for (int y = foot - dh1; y < foot; y++)
            for (int x = x0 + (w1 - dw1) / 2; x < x0 + (w1 + dw1) / 2; x++)
                b.Put(x, y, x == x0 + (w1 - dw1) / 2 || x == x0 + (w1 + dw1) / 2 - 1 ? Sash : Dark);
    }

    // Pavement and lane lines: near-invariant noise an order of magnitude
    // quieter than either strike, and overhead cables with tape markers.
    static void Lot(SignatureArt.Bake b, int s, bool lanes)
    {
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < b.Width; x++)
            {
                // The hash is seeded with s, so the close and chase lots get different noise from
                // the same code.
                float n = SpeedFx.Hash(x * 5 + s, y * 3);
                var c = n < 0.14f ? TarmacDark : n > 0.88f ? TarmacLit : Tarmac;
                if (y < 2) c = y == 0 ? StoneDark : StoneLit; // A curb, where the tarmac meets the kerb.
                // Lane dashes are 10 on and 6 off in a 16-pixel cycle. The 64-wide chase tile
                // holds four whole cycles, so dashes run on across tiles.
                if (lanes && y is 10 or 24 or 44 && x % 16 < Truck1) c = Paint;
                b.Put(x, y, c);
            }
        // The close cable hangs at row 6 and the chase cable at row 28. Only the chase cable is
        // drawn two pixels thick.
        int route = s == 2 ? 6 : 28; // Overhead cables: one party sagging, the other on a high line.
        for (int x = 0; x < b.Width; x++)
        {
            // A whole number of sine periods spans the width, so the wire meets itself at the tile
            // seam: two periods for s 2, one for s 1.
            int wire = route + (int)Mathf.Round(2 * Mathf.Sin(x * Mathf.Pi * 2 / b.Width * (s == 2 ? 2 : 1)));
            b.Put(x, wire, Cable);
            if (s == 1) b.Put(x, wire + 1, Cable);
            if (x % 40 == 20)
                for (int dx = -2; dx <= 2; dx++) b.Put(x + dx, wire + (dx == 0 ? 0 : 0), Tape);
        }
    }

    // Small figures, a lot of them: a Ditto painted one full and whole, head,
    // hands and both feet on the floor, for the copy as much as a rival.
    static void Figure(PixelPen pen, Vector2 feet, float s, int step, bool crouch,
        bool back, Color fill, Vector2 shift, float form = 1, float wobble = 0, float t = 0)
    {
        // Every body point is placed relative to a midpoint 12*s above the feet.
        Vector2 mid = feet + new Vector2(0, -12 * s);
        Vector2 P(float x, float y, int i = 0) =>
            (mid + new Vector2(x, y) * s + shift + Wob(i, wobble, t)).Floor();
        // Legs and the lower swing grow over form 0.45 to 0.85, and the upper pieces over 0.25 to
        // 0.6. At form 0.65, whole is 0.5 and arms is 1.
        form = Mathf.Clamp(form, 0, 1);
        int thick = Mathf.Max(1, (int)(3 * s));
        float whole = Mathf.Clamp((form - 0.45f) / 0.4f, 0, 1);
        float arms = Mathf.Clamp((form - 0.25f) / 0.35f, 0, 1);
        if (whole > 0)
            foreach (float side in new[] { -1f, 1f })
            {
                // Each side's stride flips with step and with side, so the two legs always
                // alternate.
                bool rear = (step + (side > 0 ? 1 : 0)) % 2 == 0;
                var hip = new Vector2(side * 2, 2);
                Vector2 full, knee;
                if (!crouch)
                {
                    knee = new Vector2(side * 2 + (rear ? 4 : -3), 6);
                    full = new Vector2(side * 2 + (rear ? 6 : -4), 12);
                }
                else
                {
                    knee = new Vector2(side * 2 + 4, 5);
                    full = new Vector2(side * 3 + 1, 12);
                }
                // With whole at 0 the knee collapses onto the hip and the foot sits straight below
                // it. Part-formed legs grow out of a stump.
                knee = hip.Lerp(knee, whole);
                full = new Vector2(side * 2, 12).Lerp(full, whole);
                pen.Line(P(hip.X, hip.Y, 1), P(knee.X, knee.Y, 2), fill, thick);
                pen.Line(P(knee.X, knee.Y, 2), P(full.X, full.Y, 3), fill, thick);
                pen.Oval(P(full.X + 1, full.Y + 1, 3), new Vector2(3f, 1.5f) * s * whole, fill);
            }
        if (whole > 0) // The arms, hanging, never backward.
        {
            Vector2 a = crouch ? new Vector2(-6, 0) : new Vector2(-8, -2 + step % 2 * 2);
            Vector2 b = crouch ? new Vector2(8, 2) : new Vector2(8, -3 - step % 2 * 2);
            pen.Line(P(-3, -8, 4), P(Mathf.Lerp(-3, a.X, whole), Mathf.Lerp(-6, a.Y, whole), 5), fill, thick);
            pen.Line(P(3, -8, 4), P(Mathf.Lerp(3, b.X, whole), Mathf.Lerp(-6, b.Y, whole), 6), fill, thick);
        }
        var head = new Vector2(Mathf.Lerp(8, 7, form), Mathf.Lerp(6 + 10 * Mathf.Min(1, form * 3), 8, form));
        float pitch = crouch ? 2 : 0;
        pen.Blob(new (Vector2, Vector2)[]
        {
            (P(0, Mathf.Lerp(12 - head.Y, -6 + pitch, form), 7), head * s),
            (P(1, Mathf.Lerp(8f, pitch, form), 8), new Vector2(Mathf.Lerp(9, 6, form), 5) * s),
        }, fill);
        // The upper disc and oval scale with arms. The spike only appears once arms reaches
        // exactly 1.
        if (arms > 0)
        {
            float face = back ? -1 : 1;
            float low = crouch ? 2f : 0;
            var arm = P(3 * face + low, -17 + pitch, 9);
            pen.Disc(arm, 6 * s * arms, fill);
            pen.Oval(arm + new Vector2(6 * face, 1) * s * arms, new Vector2(3.5f, 2.5f) * s * arms, fill);
            if (arms >= 1)
                pen.Polygon(new[] { arm + new Vector2(-4 * face, -3) * s, arm + new Vector2(-6 * face, -11) * s, arm + new Vector2(0, -5) * s }, fill);
        }
    }

    // The shimmer while a figure forms: a rounded jitter per body point.
    static Vector2 Wob(int i, float wobble, float t)
        => wobble <= 0 ? Vector2.Zero
            : new Vector2(Mathf.Round(wobble * Mathf.Sin(t * 37 + i * 1.7f)),
                Mathf.Round(wobble * 0.5f * Mathf.Sin(t * 29 + i)));

    /// <summary>
    /// This matches the figure's upper disc: -17 from a mid 12 above the feet gives -29, with the
    /// crouch and facing shifts included.
    /// </summary>
    static Vector2 HeadAt(Vector2 feet, float s, bool crouch, bool back)
        => feet + new Vector2((back ? -3 : 3) + (crouch ? 2 : 0), -29 + (crouch ? 2 : 0)) * s;

    // A start line slanting down the tarmac, one painted row at a time.
    static void StartLine(PixelPen pen, Vector2 top, float tall, int wide)
    {
        // Each painted row moves 0.35 pixel left, so the line slants one pixel every three rows or
        // so.
        for (int d = 0; d < tall; d++)
            pen.Box(new Rect2((top + new Vector2(-d * 0.35f, d)).Floor(), new Vector2(wide, 1)), Paint);
    }

    // The rival does not thin. A Ditto rim-lit on two sides is the riddle
    // answered before it is asked: the same ink, the same way, every step, and
    // at three px tall the copy melts at his speed while the rim keeps it legible.
    static void DrawRival(PixelPen pen, Vector2 feet, float s, int step, bool crouch, bool back = false)
    {
        // The rim is drawn one pixel up and right, then the body goes over it. Only those two
        // sides show white.
        Figure(pen, feet, s, step, crouch, back, RivalRim, new Vector2(1, -1));
        Figure(pen, feet, s, step, crouch, back, Rival, Vector2.Zero);
        pen.Dot((HeadAt(feet, s, crouch, back) + new Vector2(back ? -4 : 4, -1) * s).Floor(), Colors.White);
    }

    void DrawCopy(PixelPen pen, Vector2 feet, float s, int step, bool crouch,
        float form, float wobble, float t)
    {
        // Four one-pixel offsets in the edge colour give a full outline under the body.
        foreach (var d in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1) })
            Figure(pen, feet, s, step, crouch, false, _edge, d, form, wobble, t);
        Figure(pen, feet, s, step, crouch, false, _body, Vector2.Zero, form, wobble, t);
        float pitch = crouch ? 2 : 0;
        var light = (feet + new Vector2(-2, -22 + pitch) * s).Floor();
        pen.Oval(light, new Vector2(3, 2) * s * Mathf.Max(0.3f, form), _light);
        pen.Oval((feet + new Vector2(2, -9 + pitch) * s).Floor(), new Vector2(4, 1.5f) * s * Mathf.Max(0.3f, form), _shade);
        // Eyes and mouth need form at 0.6 or more, so a part-formed copy shows none.
        if (form < 0.6f)
            return; // The eyes go first: form melting before the signature does.
        var head = HeadAt(feet, s, crouch, false).Floor();
        pen.Oval(head + new Vector2(s * -2, -3 * s), new Vector2(2, 1.5f) * s, _light);
        // The eye pixel size is at least 1 even when s is below 1.
        int px = Mathf.Max(1, (int)s);
        pen.Dot(head + new Vector2(s, -s), _face, px);
        pen.Dot(head + new Vector2(s * 5, -s), _face, px);
        pen.Line(head + new Vector2(s * 2, 2 * s), head + new Vector2(s * 4, 2 * s), _face, px);
        pen.Dot(head + new Vector2(s, s), _face, px);
        pen.Dot(head + new Vector2(s * 5, s), _face, px);
    }

    // The kind Recover leaves her in: a sheet of paint on black, stretched
    // ellipses stepping off its own rim. Three pixels tall.
    void DrawPuddle(PixelPen pen, Vector2 at, float rx, float ry, float t, bool face, int s = 1)
    {
        // The width breathes by up to 0.6 pixel either way.
        float adjust = Mathf.Sin(t * 26) * 0.6f;
        pen.Oval(at, new(rx + 1 + adjust, ry + 1), _edge);
        pen.Oval(at + new Vector2(0, -0.5f), new(rx + adjust, ry), _body);
        pen.Oval(at + new Vector2(-rx * 0.3f, -ry * 0.4f), new(rx * 0.4f, Mathf.Max(1, ry * 0.3f)), _light);
        pen.Oval(at + new Vector2(rx * 0.25f, ry * 0.3f), new(rx * 0.5f, Mathf.Max(1, ry * 0.35f)), _shade);
        if (!face)
            return;
        // The eyes last, sunk into the middle of the sheet, in the same snap.
        var eye = at.Floor() + new Vector2(0, -Mathf.Round(ry * 0.2f));
        pen.Dot(eye + new Vector2(-3 * s, 0), _face, s);
        pen.Dot(eye + new Vector2(3 * s, 0), _face, s);
        pen.Line(eye + new Vector2(-s, 2 * s), eye + new Vector2(s, 2 * s), _face, s);
    }

    static float TruckBy(float t)
        => Mathf.Round(Truck1 * SignatureArt.EaseBoth((t - 0.05f) / 0.95f));

    public override void PaintClose(CanvasItem c, float t)
    {
        float by = TruckBy(t);
        // The sound stage drifts at half the pace of the lot in front of it,
        // which is the whole of parallax here.
        var pen = Pen(c);
        var at = _c0 - new Vector2(by, 0);
        int stage1Foot = (int)_c0.Y + 40;
        // Half the truck offset, rounded, so the back moves in whole pixels.
        c.DrawTexture(_back1, new Vector2(-Mathf.Round(by * 0.5f), 0));
        c.DrawTexture(_lot1, new Vector2(-by, stage1Foot));
        // The spot: a slab of run-out sound stage light across the tarmac,
        // hard over a yard of ramp and out past the far lane, so the running
        // figures are lit rather than black-on-black, and the host is never
        // black at all. The close never fell off a stage; this is only
        // standing in one.
        var spot = at + new Vector2(10, 12);
        var beamLit = Beam with { A = 0.16f };
        pen.Polygon(new[] { spot + new Vector2(2, 2), spot + new Vector2(6, 0),
            spot + new Vector2(64, 48), spot + new Vector2(24, 48) }, beamLit);
        pen.Box(new Rect2(spot + new Vector2(-1, 4), new Vector2(2, 60)), Lamp);
        pen.Box(new Rect2(spot + new Vector2(-4, -3), new Vector2(9, 7)), Lamp);
        pen.Box(new Rect2(spot + new Vector2(3, -2), new Vector2(2, 5)), LampLit);

        // The only paint left is the truck's start line. Every figure and the
        // copy is whole, so no piece of her is defined by the stripe.
        StartLine(pen, at + new Vector2(100, stage1Foot - _c0.Y), 60 - (stage1Foot - _c0.Y) + 2, 4);

        // The rival stands on the near lane, a shade larger than life.
        var rival = (at + new Vector2(48, RivalFeet1)).Floor();
        float rivalScale = 1.15f;
        pen.Oval(rival + new Vector2(1, 1), new Vector2(10, 2), TarmacDark);
        DrawRival(pen, rival, rivalScale, 0, t > 0.12f);
        // The cutaway: the copy fills from the ground up under a blocky bar,
        // drawn over where she stood, so his eyes slide down her to black.
        float reading = (t - Read) / Stare;
        if (reading is >= 0 and < 1)
        {
            // The bar starts about 39 pixels above the feet at scale 1.15. It travels 41.4 pixels,
            // ending just below the feet.
            float top = rival.Y - 36 * rivalScale * 0.95f + 36 * rivalScale * reading;
            var bar = new Rect2(rival.X - 16, top - 3, 34, 6);
            var barLit = _light with { A = 0.25f };
            pen.Box(bar, barLit);
            pen.Box(new Rect2(rival.X - 16, top, 34, 1), _light);
            for (int i = 0; i < 5; i++)
                pen.Dot(new Vector2(rival.X - 14 + SpeedFx.Hash(i, SignatureArt.Step(t, 20)) * 30, top - 2 + i % 3).Floor(), Colors.White);
        }
        // Four puddles were Nidoking's work: water is the classic wrong
        // answer to anything invisible, and four puddles washing across
        // that runway read as the weakness move it was borrowed from
        // (J-15515). One condenses, and that one simply sits.
        int frame = t < Melt ? SignatureArt.Step(t, 10) : 0;
        var rect = Sprite.Bounds(frame);
        // The liquid comes in fast and heavy, a big drop and a decay; the
        // copy's own work, common to every cut, reads at its own speed.
        float liquid = SignatureArt.EaseIn(Mathf.Clamp((t - Melt) / 0.32f, 0, 1));
        // The eased coordinate the sprite sinks by, in sheet pixels.
        float drop = Mathf.Round(liquid * (_bottom - rect.Position.Y));
        var beside = at + new Vector2(Feet1 + 19, Feet1);
        // Places the sprite so its lowest row lands on beside. Before the melt it jitters by a
        // rounded -1, 0 or 1 pixel.
        var rest = (beside - new Vector2(Mathf.Round(rect.GetCenter().X), _bottom)
            + new Vector2(t < Melt ? Mathf.Round(Mathf.Sin(t * 20) * 0.6f) : 0, drop)).Floor();
        // The puddle widens from 0.42 to 0.66 of the sprite width as the sink completes, and grows
        // from 2 to 5 tall.
        float puddleX = Mathf.Lerp(rect.Size.X * 0.42f, rect.Size.X * 0.66f, liquid);
        float puddleY = Mathf.Lerp(2, 5, liquid);
        // The puddle draws first: the copy's own work is walking into it, and a
        // symbolic prop stepped out of is never the real one.
        if (t >= Melt)
            DrawPuddle(pen, beside.Floor(), puddleX, puddleY, t, t >= 0.9f, 2);
        if (liquid < 1)
            Sprite.Draw(c, frame, rest, Colors.White, false, 0, (int)Mathf.Round(_bottom - drop));
        // Drips run down her as she sinks, longer the further she has gone.
        if (t >= Melt && liquid < 1)
            for (int i = 0; i < 4; i++)
            {
                // Four drips are spread evenly, 4 pixels in from each side. Odd-indexed drips grow
                // twice as fast.
                float x = rest.X + rect.Position.X + 4 + i * (rect.Size.X - 8) / 3;
                float length = 2 + 4 * liquid * (1 + i % 2);
                float top = beside.Y - (rect.Size.Y - drop) * 0.6f;
                pen.Box(new Rect2(new Vector2(x, top).Floor(), new Vector2(2, length)), _body);
                pen.Dot(new Vector2(x, top + length).Floor(), _shade, 2);
            }
        // The glint as she is read.
        if (t >= Stare && t < 0.48f)
        {
            var glint = rest + new Vector2(rect.GetCenter().X - 2, rect.Position.Y + 9);
            pen.Sparkle(glint, 2 + SignatureArt.Step(t - Stare, 14) % 2, Colors.White, _light);
        }
        // And the tail of her own drools, streaming down behind the copy while
        // what is left of her runs.
        if (t >= Melt)
            for (int i = 0; i < 3; i++)
            {
                // Each drip loops every 0.4 s, offset by 0.37 of a cycle per index. It rises 8
                // pixels and fades as it grows.
                float phase = Mathf.PosMod(t * 2.5f + i * 0.37f, 1);
                var drip = (beside + new Vector2(-8 + i * 8, -2 - 8 * phase)).Floor();
                float size = 1 + phase;
                pen.Ring(drip, size, _light with { A = 1 - phase });
            }
    }

    // The camera: a short burst after the clap, a steady pan, then a soft
    // stop into the exit.
    static float Cam(float t)
    {
        // The pan eases up to 170 px/s over 0.3 s. Both branches agree at the join: 170 * 0.09 /
        // 0.6 = 25.5 and 170 * 0.15 = 25.5.
        float go = t - Clap;
        if (go <= 0)
            return 0;
        float drive = 0.3f, speed = 170;
        // Capping go at 1.09 s holds the pan at 170 * (1.09 - 0.15) = 159.8.
        go = Mathf.Min(go, 1.09f);
        float truck = go < drive ? speed * go * go / (2 * drive) : speed * (go - drive / 2);
        // From ExitFrom the stop adds a decelerating term that reaches 170 * (0.2 - 0.1) = 17 more
        // pixels after 0.2 s.
        float stop = Mathf.Clamp(t - ExitFrom, 0, 0.2f);
        return Mathf.Round(truck + speed * (stop - stop * stop / (2 * 0.2f)));
    }

    static float Run(float t, float pace)
    {
        float go = t - Clap;
        if (go <= 0)
            return 0;
        float drive = 0.22f;
        // A runner gets the same ramp over 0.22 s at its own pace. From ExitFrom it gains up to
        // 320 more pixels, eased over 0.45 s.
        float lap = go < drive ? pace * go * go / (2 * drive) : pace * (go - drive / 2);
        return lap + Truck1 * 32 * SignatureArt.EaseIn((t - ExitFrom) / 0.45f);
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // The ceremony ends deliberately, a box set down: an overshoot, one
        // wobble, and a long glide into the frame. The exit adds on its own.
        float settle = Mathf.Clamp((t - CardFrom) / 0.4f, 0, 1);
        // The overshoot starts at screen width plus 50. It decays with the cube of the remaining
        // time and swings with the cosine over 0.4 s.
        float rock = (screen.X + 50) * Mathf.Pow(1 - settle, 3) * Mathf.Cos(settle * 7.5f);
        return new Vector2(Snap(rock + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), 0);
    }

    public override Vector2I StageView(float t)
    {
        // The truck hitting its mark: two sharp frames, alternating, decaying,
        // summed in the render between CanvasItems, never on the sprite.
        float hit = t - Clap;
        // The shake lasts only the first 0.1 s after the clap, flipping sideways at 24 steps a
        // second.
        if (hit < 0 || hit >= 0.1f)
            return Vector2I.Zero;
        return new Vector2I(Jolt(SignatureArt.Step(t, 24) % 2 == 0 ? 1 : -1),
            Jolt(1));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        float by = Cam(t);
        var pen = Pen(c);
        var at = (Vector2)_o2 - new Vector2(by, 0);
        // Parallax: the stages at a quarter of the camera's pace, the fronts
        // at seven tenths, the lot at full.
        c.DrawTexture(_sky2, Vector2.Zero);
        // PosMod keeps each first tile start in (-period, 0], so tiles always cover from the left
        // edge. The +40 and +30 offset each layer's phase.
        for (float x = -Mathf.PosMod(Mathf.Round(by * 0.25f) + 40, StagePeriod); x < _width2; x += StagePeriod)
            c.DrawTexture(_stages2, new Vector2(x, 0));
        for (float x = -Mathf.PosMod(Mathf.Round(by * 0.7f) + 30, FrontPeriod); x < _width2; x += FrontPeriod)
            c.DrawTexture(_fronts2, new Vector2(x, 0));
        for (float x = -Mathf.PosMod(Mathf.Round(by), LotPeriod); x < _width2; x += LotPeriod)
            c.DrawTexture(_lot2, new Vector2(x, _o2.Y + Fronts));
        // The run's start line under her, the spot over her.
        StartLine(pen, at + new Vector2(150, 90), _height2 - _o2.Y - Fronts, 3);
        foreach (float x in new[] { 60f, 214 })
        {
            var head = at + new Vector2(x, 42);
            var beam = Beam with { A = 0.14f };
            pen.Polygon(new[] { head + new Vector2(2, 3), head + new Vector2(6, 1),
                head + new Vector2(x < 100 ? 96 : Truck1, 86), head + new Vector2(x < 100 ? 40 : -50, 86) }, beam);
            pen.Box(new Rect2(head + new Vector2(-1, 4), new Vector2(2, 44)), Lamp);
            pen.Line(head + new Vector2(0, 47), head + new Vector2(-6, 52), Lamp);
            pen.Line(head + new Vector2(0, 47), head + new Vector2(6, 52), Lamp);
            pen.Box(new Rect2(head + new Vector2(-4, -2), new Vector2(9, 6)), Lamp);
            pen.Box(new Rect2(head + new Vector2(x < 100 ? 3 : -4, -1), new Vector2(2, 4)), LampLit);
        }

        // The truck, nosed that way, which is where Transform runs; the
        // stripes tell her which end she is lost at.
        var truck = (at + new Vector2(172, 58)).Floor();
        // The shutter bar: up on the clap of the start, down on the
        // finish, the sign that these racers still have to run.
        pen.Box(new Rect2(truck + new Vector2(12, 14), new Vector2(2, 30)), Lamp);
        pen.Line(truck + new Vector2(13, 42), truck + new Vector2(5, 50), Lamp);
        pen.Line(truck + new Vector2(13, 42), truck + new Vector2(21, 50), Lamp);
        pen.Box(new Rect2(truck, new Vector2(26, 16)), Slate);
        pen.Box(new Rect2(truck + new Vector2(1, 1), new Vector2(24, 1)), SlateLit);
        for (int i = 0; i < 3; i++)
            pen.Box(new Rect2(truck + new Vector2(3, 5 + i * 4), new Vector2(20, 1)), SlateLit);
        // The board turns over THEN, and not a tick early: the credits
        // read it before Transform can yet.
        float flip = t < 1.74f ? 0.5f : t < Clap
            ? 0.5f + 0.15f * Mathf.Sin((t - Clap + 0.12f) / 0.12f * Mathf.Pi)
            - 0.5f * SignatureArt.EaseIn((t - Clap + 0.12f) / 0.12f) : 0;
        var board = truck + new Vector2(0, -1);
        for (int i = 0; i < 26; i++)
            pen.Box(new Rect2((board + new Vector2(i, 0).Rotated(-flip)).Floor()
                + new Vector2(0, -3), new Vector2(1, 3)), (i / 4) % 2 == 0 ? StripeW : Slate);
        // The crack at the start: the stripes blank and the digits read for
        // an instant in the poster's typeface before they turn over.
        if (t >= Clap && t < Clap + 0.18f)
            StrikeSheet.Draw(c, 0, (truck + new Vector2(14, -2)).Floor(),
                48, false, 0, 96, new Color(1, 1, 1, 1 - (t - Clap) / 0.18f));
        // Both burn on the clap. The rival owns the lot by a lane and a half;
        // this is Transform's lot, and she is lined up on the stripe.
        foreach (var (start, pace, row) in new[] { (90f, 182f, 0), (58f, 176f, 1) })
        {
            var runner = (at + new Vector2(start + Run(t, pace), FarLane - row * 3)).Floor();
            pen.Oval(runner + new Vector2(1, 1), new Vector2(7, 1.5f), TarmacDark);
            DrawRival(pen, runner, 1, SignatureArt.Step(t, 12) + row, t < Clap);
        }
        float start1 = 180f;
        float music = 1.4f;
        const float back = 0;
        var rival = (at + new Vector2(140 + Run(t, start1), back + RivalLane)).Floor();
        bool smile = t >= Look && t < Look + 0.18f;
        pen.Oval(rival + new Vector2(1, 1), new Vector2(10, 2), TarmacDark);
        DrawRival(pen, rival, music, SignatureArt.Step(t, 12), t < Clap);
        if (smile) // Sweat, for a beat, not an identified one, and two startle lines.
        {
            for (int i = 0; i < 2; i++)
            {
                float phase = Mathf.PosMod((t - Look) * 4 + i * 0.5f, 1);
                pen.Dot((rival + new Vector2(14 + 2 * phase, -42 + 6 * phase)).Floor(),
                    Sweat with { A = 1 - phase }, 2);
            }
            pen.Line(rival + new Vector2(-8, -48), rival + new Vector2(-11, -53), Rival, 2);
            pen.Line(rival + new Vector2(18, -48), rival + new Vector2(21, -53), Rival, 2);
        }
        // The car: load, set, go on a sharp staccato burst.
        float recoil = t > Clap ? -10 * Mathf.Min(1, (t - Clap) / 1.3f) : 0;
        var other = (at + new Vector2(116 + Run(t, start1) + recoil, back + RivalLane + 18)).Floor();
        // form eases in over Rise to Formed, 1.12 to 1.58 s.
        float form = SignatureArt.EaseOut(Mathf.Clamp((t - Rise) / (Formed - Rise), 0, 1));
        pen.Oval(other + new Vector2(1, 1), new Vector2(10 + 4 * (1 - form), 2), TarmacDark);
        // The same scar as when ditto lands there, two steps back of the new one.
        if (t < Rise + 0.3f)
        {
            // The puddle shrinks from radius 15 to 8 over 0.3 s. Its eyes show only until 1.17.
            float fade = Mathf.Clamp((t - Rise) / 0.3f, 0, 1);
            DrawPuddle(pen, other + new Vector2(0, -1),
                15 * (1 - fade) + 8 * fade, 3, t, t < 1.17f);
        }
        if (t >= Rise)
        {
            // The car dissolves on its feet, so the shimmer still has width to
            // scatter; later it flickers between two copies, not folds.
            float scatter = t < 1.73f ? 2.5f * (1 - form) + 0.8f
                : SignatureArt.Step(t, 5) % 5 == 0 ? 1 : 0;
            DrawCopy(pen, other, music, SignatureArt.Step(t, 12), t < Clap, form, scatter, t);
            if (t < Formed)
                for (int i = 0; i < 3; i++)
                {
                    // Three flecks per 0.33-s loop climb from the feet toward the forming head.
                    float phase = Mathf.PosMod((t - Rise) * 3 + i * 0.33f, 1);
                    pen.Box(new Rect2((other + new Vector2(-8 + i * 8, -34 * form + 32 * phase)).Floor(),
                        new Vector2(1, 2)), _body);
                }
            // The sparkle: a little four twice, then gone.
            if (t >= Formed && t < Formed + 0.2f)
            {
                float sparkle = (t - Formed) / 0.2f;
                pen.Sparkle((other + new Vector2(14, -44)).Floor(),
                    3 - (int)(2 * sparkle), Colors.White, _light);
            }
        }

        // Dust: a soft kick-up the same frames the footsteps already land on,
        // at both feet, so there is more world even when the copy holds still.
        if (t >= Clap)
            foreach (var feet in new[] { rival, other })
                for (int i = 0; i < 3; i++)
                {
                    // Three dust puffs per 0.29-s loop drift back and up, grow from 1.5 to 4, and
                    // fade.
                    float phase = Mathf.PosMod(t * 3.5f + i * 0.33f, 1);
                    var dust = (feet + new Vector2(-6 - 16 * phase, -1 - 3 * phase)).Floor();
                    float size = 1.5f + 2.5f * phase;
                    pen.Disc(dust, size, TarmacLit with { A = 0.6f * (1 - phase) });
                }
    }

    // Three short flashes: the melt, the formed copy, and the clap.
    public override float Flash(float t)
        => t >= Melt && t < 0.66f ? Bright(0.2f)
            : t >= Formed && t < 1.63f ? Bright(0.3f)
            : t >= Clap && t < Clap + 0.06f ? Bright(0.5f)
            : 0;
}
