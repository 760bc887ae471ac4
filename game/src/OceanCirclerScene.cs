/*
 * Renders a two-part cutaway, a close-up of the racer crossing open sea and a stage where it rides
 * the top of a turning globe while the sky cycles through the day. Load picks the species' Look,
 * which Close and Flies read. Bake then uses it to size and prebake the backdrop, sea strip,
 * twelve skies and globe texture that the two Paint methods draw every frame. Both Paint methods
 * are pure functions of time t; every random layout comes from fixed seeds or SpeedFx.Hash, so
 * repeated frames match.
 */
namespace TorsaTec.Game;

using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

/// <summary>
/// The cutaway for the Dratini line. Render-only. In close-up the racer
/// crosses open sea; on stage it circles a small globe while the day
/// turns. Dratini and Dragonair ride the water; Dragonite flies over it.
/// </summary>
public sealed class OceanCirclerScene : CutawayScene
{
    /// <summary>
    /// Per species: the texel and how high the sprite rises above the
    /// surface — 0 where it flies.
    /// </summary>
    private sealed record Look(int Texel, int Rows);

    /// <summary>
    /// A species missing from this table makes Load return false, so the scene is not used for it.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["dratini"] = new(10, 36),
        ["dragonair"] = new(8, 52),
        ["dragonite"] = new(6, 0),
    };

    /// <summary>
    /// Close-up time at which the racer bolts off to the right (see Racing) and the waterfall cue
    /// fires.
    /// </summary>
    private const float Surge = 0.86f;
    /// <summary>
    /// Globe centre in stage space, offset by _o2; with Radius 246 the globe's top sits at y 352 -
    /// 246 = 106.
    /// </summary>
    private const int CentreX = 160;
    private const int CentreY = 352;
    private const int Radius = 246;
    /// <summary>
    /// Stage x of the racer's reference point before the exit trail is added.
    /// </summary>
    private const int RacerX = 148;
    /// <summary>
    /// First of five spray frames in the Water sheet; callers add a step mod 5, so frames 19 to 23
    /// are used.
    /// </summary>
    private const int Spray = 19;
    private const int Drop = 3;

    /// <summary>
    /// Set by Load and read by Close, Flies and the sprite placement, so Load must run before Bake.
    /// </summary>
    private OceanCirclerScene.Look _look;
    private ImageTexture _back1;
    private ImageTexture _sea1;
    private ImageTexture _globe;
    /// <summary>
    /// _o2 is the stage layout offset from LayoutAt; _cells1 is the close-up size from CloseCells,
    /// both set in Bake.
    /// </summary>
    private Vector2I _o2;
    private Vector2I _cells1;
    /// <summary>
    /// How far the close-up backdrop pans during the whip; the backdrop is baked this much wider
    /// than the screen.
    /// </summary>
    private int _pan;
    /// <summary>
    /// Close-up waterline row, 80% of the way down the close-up.
    /// </summary>
    private int _water1;
    private int _width;

    /// <summary>
    /// Fails when the species has no Look or the water move sheet has no sheet loaded, since every
    /// paint path draws from Water.
    /// </summary>
    protected override bool Load()
    {
        if (!Looks.TryGetValue(Species, out var look) || Water.Sheet == null)
        {
            return false;
        }

        _look = look;
        return true;
    }

    /// <summary>
    /// A Rows of 0 marks the flyer; it is drawn above the water with no clip.
    /// </summary>
    private bool Flies => _look.Rows == 0;
    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(46, 28, 110);

    /// <summary>
    /// Supplies the spray and wake sprites drawn in both views.
    /// </summary>
    private static readonly MoveSheet Water = new("PRAS-Water");

    /// <summary>Its own surf: the foam, the wake.</summary>
    private static readonly Color Foam = SignatureArt.Rgb(236, 248, 255);

    private static readonly Color Glint = SignatureArt.Rgb(255, 240, 196);

    /// <summary>
    /// Night and morning sounds are timed with At so they land on those days of the stage cycle:
    /// At(0.5) is StageFrom + 0.627 and At(0.8) is StageFrom + 1.197.
    /// </summary>
    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0f, "DUN_Surf", 0.6f),
        CutawayCue.Sound(WhipFrom, "DUN_Aerial_Ace", 0.8f),
        CutawayCue.Sound(WhipTo, Flies ? "DUN_Fly" : "DUN_Aqua_Tail", 0.55f),
        CutawayCue.Sound(Surge, "DUN_Waterfall", 0.6f),
        CutawayCue.Sound(1.07f, "DUN_Dragon_Dance", 0.7f),
        CutawayCue.Cry(1.33f, 0.9f),
        CutawayCue.Sound(At(0.5f), "DUN_Moonlight", 0.45f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
        CutawayCue.Sound(At(0.8f), Species == "dragonair" ? "DUN_Heal_Bell" : "DUN_Morning_Sun", 0.5f),
        CutawayCue.Sound(2.9f, "DUN_Dragon_Rush", 0.8f),
    };

    /// <summary>
    /// Converts a distance given at texel 8 to this species' close-up scale, e.g. Close(56) is 45
    /// at texel 10 and 75 at texel 6.
    /// </summary>
    private int Close(float x)
        => Mathf.RoundToInt(x * 8f / _look.Texel);

    /// <summary>
    /// Number of prebaked sky textures; the stage sky snaps to the nearest of these rather than
    /// blending every frame.
    /// </summary>
    private const int Skies = 12;

    /// <summary>
    /// The whip pan runs from WhipFrom to WhipTo; several day-based tints also reuse these numbers
    /// as day positions.
    /// </summary>
    private const float WhipFrom = 0.24f;
    private const float WhipTo = 0.48f;
    /// <summary>
    /// Radians the globe turns per unit of stage time; the rim tint also uses 0.75 as the dusk day
    /// position.
    /// </summary>
    private const float Spin = 0.75f;

    /// <summary>
    /// Maps stage time to a day fraction: the stage opens at 0.17 and one full day takes 1.9 time
    /// units. Phase rounds this to the nearest of the twelve skies, e.g. day 0.17 gives floor(2.04
    /// + 0.5) = phase 2.
    /// </summary>
    private static float Day(float t) => 0.17f + (t - StageFrom) / 1.9f;

    /// <summary>The stage time that shows a given day, inverting
    /// <see cref="Day"/>.</summary>
    private static float At(float day) => StageFrom + (day - 0.17f) * 1.9f;

    /// <summary>The sky a stage time shows.</summary>
    private static int Phase(float t)
        => Mathf.PosMod(Mathf.FloorToInt(Day(t) * Skies + 0.5f), Skies);

    /// <summary>
    /// Four gradient stops per time of day.
    /// </summary>
    private static readonly (float At, Color[] Stops)[] Keys =
    {
        (0.0f, new[] { SignatureArt.Rgb(36, 104, 206), SignatureArt.Rgb(80, 156, 236), SignatureArt.Rgb(150, 206, 248), SignatureArt.Rgb(206, 236, 252) }),
        (0.20f, new[] { SignatureArt.Rgb(54, 70, 150), SignatureArt.Rgb(140, 108, 170), SignatureArt.Rgb(244, 150, 110), SignatureArt.Rgb(255, 210, 130) }),
        (0.30f, new[] { SignatureArt.Rgb(24, 26, 74), SignatureArt.Rgb(80, 46, 110), SignatureArt.Rgb(186, 80, 96), SignatureArt.Rgb(240, 140, 90) }),
        (0.50f, new[] { SignatureArt.Rgb(4, 6, 22), SignatureArt.Rgb(10, 16, 46), SignatureArt.Rgb(20, 30, 76), SignatureArt.Rgb(36, 50, 108) }),
        (0.70f, new[] { SignatureArt.Rgb(28, 34, 92), SignatureArt.Rgb(110, 84, 150), SignatureArt.Rgb(236, 150, 150), SignatureArt.Rgb(255, 206, 160) }),
        (0.82f, new[] { SignatureArt.Rgb(70, 130, 214), SignatureArt.Rgb(130, 178, 236), SignatureArt.Rgb(226, 214, 220), SignatureArt.Rgb(255, 226, 180) }),
        (1.0f, new[] { SignatureArt.Rgb(36, 104, 206), SignatureArt.Rgb(80, 156, 236), SignatureArt.Rgb(150, 206, 248), SignatureArt.Rgb(206, 236, 252) }),
    };

    /// <summary>
    /// Wraps day into [0,1), walks to the Keys segment that holds it (capped at the last segment),
    /// and mixes each of the four stops by the fraction f through it. Example: day 0.4 lands in the
    /// 0.30 to 0.50 segment with f = 0.5, halfway between dusk and night.
    /// </summary>
    private static Color[] Stops(float day)
    {
        day = Mathf.PosMod(day, 1f);
        var i = 0;
        while (i < Keys.Length - 2 && day > Keys[i + 1].At) i++;
        // Keys' first and last entries match, so the mix is continuous across the wrap from 1.0
        // back to 0.
        var f = (day - Keys[i].At) / (Keys[i + 1].At - Keys[i].At);
        var result = new Color[4];
        for (var k = 0; k < 4; k++)
        {
            result[k] = SignatureArt.Mix(Keys[i].Stops[k], Keys[i + 1].Stops[k], f);
        }

        return result;
    }

    /// <summary>
    /// Zero until a quarter-day from midnight, full for days within 0.09375 of 0.5; e.g. day 0.35
    /// gives 1.6 - 0.96 = 0.64.
    /// </summary>
    private static float Dark(float day) => Mathf.Clamp(1.6f - 6.4f * Mathf.Abs(Mathf.PosMod(day, 1f) - 0.5f), 0f, 1f);

    /// <summary>
    /// The tint that modulates globe, props and racer: a warm orange that peaks near day 0.24 and
    /// 0.76, then blended toward a cold blue by Dark.
    /// </summary>
    private static Color Light(float day)
    {
        var d = Mathf.PosMod(day, 1f);
        var dark = Dark(day);
        // Warmth falls to zero 1/9 of a day away from 0.24 or 0.76 (WhipTo + 0.28).
        var flap = Mathf.Clamp(1f - Mathf.Min(Mathf.Abs(d - WhipFrom), Mathf.Abs(d - (WhipTo + 0.28f))) * 9f, 0f, 1f);
        var warmth = new Color(1f, 1f - 0.18f * flap, 1f - 0.30f * flap);
        return warmth.Lerp(new Color(0.4f, 0.46f, 0.7f), dark);
    }

    /// <summary>
    /// Starts empty so the field is never null before Bake fills it; PaintStage indexes it and
    /// needs Bake to have run.
    /// </summary>
    private ImageTexture[] _skies = Array.Empty<ImageTexture>();

    /// <summary>
    /// Prebakes every texture for a given cell size; rerun it when the size changes, since the
    /// paint methods use its sizes and offsets.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _cells1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        var outer = _width = cells.X + 4;
        var outerHeight = cells.Y + 4;
        // The backdrop and sea strip are drawn at close-up scale, so the pan distance goes through
        // Close.
        _pan = Close(56);
        var horizon = (int)(_cells1.Y * 0.44f);
        _water1 = (int)(_cells1.Y * 0.80f);

        // The close-up backdrop: a low sun over the horizon.
        var back = new SignatureArt.Bake(_cells1.X + _pan, horizon + 1);
        // The close-up sky ends one row below the horizon so no gap shows where the sea texture
        // starts.
        back.Gradient(0, horizon + 1, new[]
        {
            SignatureArt.Rgb(66, 92, 168),
            SignatureArt.Rgb(150, 124, 170),
            SignatureArt.Rgb(240, 160, 112),
            SignatureArt.Rgb(255, 210, 136),
        });
        // Placed _pan further right so that, after the full pan shifts the backdrop left by _pan,
        // the sun sits at 70% of the screen width.
        var sun = new Vector2I((int)(_cells1.X * 0.70f) + _pan, horizon - Close(6));
        back.Oval(sun.X - Close(14), sun.Y - Close(14), sun.X + Close(14), sun.Y + Close(14), SignatureArt.Rgb(255, 214, 140));
        back.Oval(sun.X - Close(10), sun.Y - Close(10), sun.X + Close(10), sun.Y + Close(10), SignatureArt.Rgb(255, 238, 186));
        Streaky(back, horizon, Close(1));
        _back1 = back.Texture();

        // Twice the screen width so PaintClose can scroll it with a modulo and always cover the
        // screen.
        var sea = new SignatureArt.Bake(_cells1.X * 2, _cells1.Y - horizon);
        // Passes the sun's on-screen x after the pan, so the glitter lines up under the sun once
        // the whip ends.
        Sea(sea, sun.X - _pan, Close(1));
        _sea1 = sea.Texture();

        // Twelve skies, one per phase of the day.
        _skies = new ImageTexture[Skies];
        // Sky i shows day i/12, the same spacing Phase rounds to.
        for (var i = 0; i < Skies; i++)
        {
            var d = i / (float)Skies;
            var bake = new SignatureArt.Bake(outer, outerHeight);
            var sky = Stops(d);
            bake.Gradient(0, _o2.Y + 150, sky);
            // Below the horizon the last stop runs on flat.
            bake.Gradient(_o2.Y + 150, outerHeight, new[] { sky[^1], sky[^1] });
            // Each sky reseeds with 31 and draws the same sequence, so stars keep the same places
            // across phases; only the Dark threshold decides which show, so darker skies show a
            // superset of the stars in lighter ones.
            var rng = new Random(31);
            var dk = Dark(d);
            for (var s = 0; s < outer * outerHeight / 90; s++)
            {
                var x = rng.Next(outer);
                var y = rng.Next(_o2.Y + 140);
                if (rng.NextDouble() < dk)
                {
                    bake.Put(x, y, rng.Next(3) == 0 ? Colors.White : SignatureArt.Rgb(160, 170, 220));
                }
            }

            _skies[i] = bake.Texture();
        }

        // The globe, from its top down to the foot of the screen.
        var moon = new SignatureArt.Bake(outer, outerHeight - (_o2.Y + CentreY - Radius) + 2);
        // The offset puts the globe's centre Radius rows down in the texture, so the disc's top
        // touches row 0; PaintStage draws the texture at the globe's top.
        Globe(moon, _o2 + new Vector2I(CentreX, CentreY) - new Vector2I(0, _o2.Y + CentreY - Radius));
        _globe = moon.Texture();
    }

    /// <summary>
    /// Draws horizon-lit cloud streaks, one per 24 scaled pixels of width, each a long pink band
    /// with a half-length brighter band above.
    /// </summary>
    private static void Streaky(SignatureArt.Bake bake, int horizon, int scale)
    {
        var rng = new Random(8);
        for (var i = 0; i < bake.Width / (24 * scale); i++)
        {
            var x = rng.Next(bake.Width);
            // Streaks sit between 25% and 85% of the way down to the horizon.
            var y = (int)(horizon * (0.25f + 0.6f * (float)rng.NextDouble()));
            var len = (18 + rng.Next(30)) * scale;
            bake.Oval(x - len, y, x + len, y + scale, SignatureArt.Rgb(250, 176, 150));
            bake.Oval(x - len / 2, y - scale, x + len / 2, y, SignatureArt.Rgb(255, 214, 170));
        }
    }

    /// <summary>
    /// Fills the sea strip with a gradient, scattered wave dashes and sun glitter; Random(5) is
    /// shared by both passes, so the result is fixed.
    /// </summary>
    private static void Sea(SignatureArt.Bake bake, int sunX, int scale)
    {
        bake.Gradient(0, bake.Height, new[]
        {
            SignatureArt.Rgb(236, 170, 128),
            SignatureArt.Rgb(132, 120, 156),
            SignatureArt.Rgb(52, 84, 150),
            SignatureArt.Rgb(24, 52, 110),
        });

        var rng = new Random(5);
        for (var i = 0; i < bake.Width * bake.Height / 40; i++)
        {
            // Rows 1 to Height-1, leaving row 0 as the clean gradient edge at the horizon.
            var y = 1 + rng.Next(Math.Max(1, bake.Height - 1));
            var x = rng.Next(bake.Width);
            // 2*y/Height is integer division: 0 in the upper half and 1 in the lower, so dashes
            // below mid-strip are twice as long.
            var len = (2 + rng.Next(5)) * scale * (1 + 2 * y / Math.Max(1, bake.Height));
            var shade = rng.Next(3) == 0 ? SignatureArt.Rgb(150, 170, 220) : SignatureArt.Rgb(40, 74, 140);
            for (var k = 0; k < len; k++)
            {
                // Wrapping x keeps both halves of the strip tileable for the scrolling modulo.
                bake.Put((x + k) % bake.Width, y, shade);
            }
        }

        // The sun's glitter on every other row, spreading with depth.
        for (var y = 1; y < bake.Height; y += 2)
        {
            for (var side = 0; side < 2; side++)
            {
                // Jitter spreads by half a pixel per row, so the glitter column widens with depth;
                // rows near the top stay tight under the sun.
                var offs = (3 + y * 0.5f) * scale;
                // A second glitter column one half-width along repeats the first, so it shows
                // whichever half of the strip is on screen.
                var start = sunX + side * bake.Width / 2 + (int)((rng.NextDouble() * 2 - 1) * offs);
                var len = (2 + rng.Next(4)) * scale;
                for (var k = 0; k < len; k++)
                {
                    bake.Put((start + k) % bake.Width, y, y < bake.Height / 3 ? SignatureArt.Rgb(255, 236, 180) : SignatureArt.Rgb(250, 196, 130));
                }
            }
        }
    }

    /// <summary>
    /// Paints a disc of Radius around centre with concentric shade bands by distance from the rim,
    /// clipped to the bake's width.
    /// </summary>
    private static void Globe(SignatureArt.Bake bake, Vector2I centre)
    {
        var colours = new[]
        {
            SignatureArt.Rgb(120, 190, 236),
            SignatureArt.Rgb(70, 150, 220),
            SignatureArt.Rgb(44, 118, 200),
            SignatureArt.Rgb(32, 92, 176),
            SignatureArt.Rgb(26, 72, 150),
        };
        for (var y = 0; y < bake.Height; y++)
        {
            var dy = y - centre.Y;
            if (Mathf.Abs(dy) > Radius)
            {
                continue;
            }

            // Half the chord at this row gives the span of x to fill.
            var half = (int)Mathf.Sqrt(Radius * Radius - dy * dy);
            for (var x = Math.Max(0, centre.X - half); x <= Math.Min(bake.Width - 1, centre.X + half); x++)
            {
                // A ±1 offset on alternating pixels dithers the band borders instead of leaving
                // hard circles.
                var checker = ((x + y) & 1) == 0 ? 1 : -1;
                var depth = Radius - new Vector2(x - centre.X, dy).Length() + checker;
                // Example: a pixel 10 in from the rim has depth 9 to 11, band 2; the rim itself
                // takes the lightest colour and the deep interior the darkest.
                var band = depth < 2 ? 0 : depth < 6 ? 1 : depth < 16 ? 2 : depth < 34 ? 3 : 4;
                bake.Put(x, y, colours[band]);
            }
        }
    }

    /// <summary>
    /// The eased pan is scaled over a span equal to WhipFrom (0.24), so it runs from t 0.24 to
    /// 0.48, which is WhipTo.
    /// </summary>
    private float Whip(float t) => Mathf.Round(_pan * SignatureArt.EaseBoth((t - WhipFrom) / WhipFrom));

    /// <summary>The racer in close-up: in from the left, then off on the surge.</summary>
    private float Racing(float t)
    {
        // The racer's resting x: its sprite centred in the close-up.
        var land = Mathf.Floor(_cells1.X * 0.5f - Sprite.Size.X * 0.5f);
        // The entry starts 0.04 before the whip and completes at WhipTo, moving from fully off the
        // left edge (less Close(10)) to the rest point.
        var u = SignatureArt.EaseOut((t - WhipFrom + 0.04f) / (WhipTo - WhipFrom + 0.04f));
        var skim = Mathf.Sin(t * 5f) * 1f;
        // The last term carries the racer 160 pixels right over the 0.2 after Surge.
        return Mathf.Round(Mathf.Lerp(-Sprite.Size.X - Close(10), land, u) + skim + 160f * SignatureArt.EaseIn((t - Surge) / 0.2f));
    }

    /// <summary>
    /// Draws the close-up: panned backdrop, scrolling sea, speed lines during the whip, then the
    /// racer with spray, foam and wake.
    /// </summary>
    public override void PaintClose(CanvasItem canvas, float t)
    {
        var whip = Whip(t);
        canvas.DrawTexture(_back1, new Vector2(-whip, 0));

        var horizon = (int)(_cells1.Y * 0.44f);
        // During the whip the sea moves 1.6 times the backdrop pan for parallax; afterwards it
        // keeps scrolling from _pan × 1.6 at Close(220) per time unit (176 for Dratini).
        var seam = t < WhipTo ? whip * 1.6f : _pan * 1.6f + (t - WhipTo) * Close(220);
        // The modulo by one screen width picks the offset within the double-width sea strip, so it
        // never runs out.
        canvas.DrawTexture(_sea1, new Vector2(-Mathf.PosMod(Mathf.Floor(seam), _cells1.X), horizon));
        var pen = Pen(canvas);

        var flash = (t - WhipFrom) / (WhipTo - WhipFrom);
        // Speed lines show only through the middle 70% of the whip.
        if (flash > 0.15f && flash < 0.85f)
        {
            for (var i = 0; i < 26; i++)
            {
                // Row and x are rehashed on each 1/30 step so lines flicker to new places, while
                // length uses a fixed hash per line.
                var y = Mathf.Floor(SpeedFx.Hash(i, SignatureArt.Step(t, 30)) * _cells1.Y);
                var len = Close(14 + 26 * SpeedFx.Hash(i, 3));
                var col = y < horizon ? SignatureArt.Rgb(250, 200, 160) : SignatureArt.Rgb(120, 140, 190);
                pen.Row((int)(SpeedFx.Hash(i, 5 + SignatureArt.Step(t, 30)) * _cells1.X), (int)y, (int)len, col with { A = 0.7f });
            }
        }

        // Sprite frame index, advancing 16 per time unit.
        var step = SignatureArt.Step(t, 16);
        var land = Racing(t);
        var bounds = Sprite.Bounds(step);

        if (Flies)
        {
            // The flyer's feet stay Close(4) above the waterline with a one-pixel bob.
            var at = new Vector2(land, _water1 - Sprite.Size.Y - Close(4) + Mathf.Round(Mathf.Sin(t * 7f) * 1f));
            Sprite.Draw(canvas, step, at, Colors.White, false, 0);
            for (var i = 0; i < 3; i++)
            {
                // Three spray puffs trail under the flyer's centre, Close(16) apart, each on a
                // different frame of the five.
                Water.Draw(canvas, Spray + (SignatureArt.Step(t, 12) + i) % 5, new Vector2(at.X + bounds.GetCenter().X - i * Close(16), _water1 + 2), 48, false, 0, 96);
            }
        }
        else
        {
            // The swimmer's top sits Rows above the waterline; the clip argument keeps only the
            // part above the water.
            var at = new Vector2(land, _water1 - _look.Rows + Mathf.Round(Mathf.Sin(t * 6f) * 1f));
            Sprite.Draw(canvas, step, at, Colors.White, false, 0, _water1 - (int)at.Y);
            // A foam line across the sprite's visible width, two pixels wider each side, marks
            // where it meets the water.
            pen.Row((int)(at.X + bounds.Position.X - 2), _water1, (int)bounds.Size.X + 4, Foam);

            for (var i = 0; i < 4; i++)
            {
                // Four wake dashes behind the body, alternating row and colour, jiggled by up to
                // two pixels per step.
                pen.Row((int)(at.X + bounds.Position.X) - Close(8) * (i + 1) - SignatureArt.Step(t, 12) % 3, _water1 + (i % 2), Close(6), i % 2 == 0 ? Foam : SignatureArt.Rgb(170, 200, 236));
            }

            // Bow spray, drawn flipped at the sprite's leading edge.
            Water.Draw(canvas, Spray + SignatureArt.Step(t, 12) % 5, new Vector2(at.X + bounds.End.X + Close(2), _water1 - Close(4)), 48, true, 0, 96);
        }

        // The wake, trailing the racer once the whip is done.
        for (var i = 0; i < 5 && t > WhipTo; i++)
        {
            // Each wake puff cycles 0 to 1 every 2/3 time units, sliding back up to Close(80) and
            // arcing up to Close(8) at mid-cycle; the 0.21 offsets stagger the five.
            var back = Mathf.PosMod(t * 1.5f + i * 0.21f, 1f);
            Water.Draw(canvas, 3 + i % 5, new Vector2(land + Sprite.Size.X * 0.6f - back * Close(80), _water1 - Close(2) - Mathf.Sin(back * Mathf.Pi) * Close(8)).Floor(), 48, false, 0, 96);
        }
    }

    /// <summary>
    /// Point on a circle Radius + height around the globe centre; angle 0 is straight up and
    /// positive angles go right. Negative heights land inside the globe.
    /// </summary>
    private Vector2 Round(float angle, float height)
        => _o2 + new Vector2(CentreX + (Radius + height) * Mathf.Sin(angle), CentreY - (Radius + height) * Mathf.Cos(angle));

    /// <summary>
    /// The globe's top-edge y at a stage-local x; beyond the rim the root clamps to 0 and the
    /// centre's height comes back.
    /// </summary>
    private float Surface(float x)
        => _o2.Y + CentreY - Mathf.Sqrt(Math.Max(0, Radius * Radius - (x - CentreX) * (x - CentreX)));

    /// <summary>
    /// Globe rotation in radians since the stage began; props subtract it to drift left.
    /// </summary>
    private static float Turned(float t) => Spin * (t - StageFrom);

    /// <summary>
    /// The name card slides in from 50 past the right edge to 0 over 0.25 after CardFrom, then
    /// leaves left by a full screen width over 0.22 after ExitFrom; it never moves vertically.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
        => new(Snap(Mathf.Lerp(screen.X + 50f, 0, SignatureArt.EaseOut((t - CardFrom) / 0.25f)) - screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.22f)), 0f);

    /// <summary>
    /// Draws the stage back to front: sky, sun and moon, optional rainbow, globe, rim, surface
    /// props, then the racer with its foam, trails and spray.
    /// </summary>
    public override void PaintStage(CanvasItem canvas, float t)
    {
        var day = Day(t);
        var turned = Turned(t);

        // Light uses the rounded phase, not the exact day, so the tint steps in time with the
        // prebaked sky.
        var light = Light(Phase(t) / (float)Skies);

        // The world, in steps — once per phase.
        canvas.DrawTexture(_skies[Phase(t)], Vector2.Zero);

        // Sun and moon, half a day apart.
        var pen = Pen(canvas);
        // Along spans 0 to 2 per day and Body skips anything past 1.1, so each body shows about
        // half the day. The sun rises at day 0.75 and sets by 0.30; the moon, offset half a day,
        // rises at 0.25 and is overhead at 0.5.
        Body(pen, Mathf.PosMod(day + 0.25f, 1f) * 2f, true);
        Body(pen, Mathf.PosMod(day - 0.25f, 1f) * 2f, false);

        // Dragonair's rainbow ring round the globe, late in the day.
        if (Species == "dragonair" && Mathf.PosMod(day, 1f) > 0.70f && t < 3.35f)
        {
            // The ring fades in over days 0.70 to 0.85 and is cut off after t 3.35. It is drawn
            // before the globe, which hides its lower part.
            var emerge = SignatureArt.EaseOut((Mathf.PosMod(day, 1f) - 0.70f) / 0.15f);
            var hues = new[]
            {
                SignatureArt.Rgb(240, 80, 80),
                SignatureArt.Rgb(250, 160, 60),
                SignatureArt.Rgb(250, 230, 90),
                SignatureArt.Rgb(110, 210, 110),
                SignatureArt.Rgb(90, 150, 240),
                SignatureArt.Rgb(150, 110, 220),
            };
            for (var k = 0; k < hues.Length; k++)
            {
                // Six concentric rings, radius 298 shrinking by 2 each.
                pen.Ring(_o2 + new Vector2I(CentreX, CentreY), new Vector2I(298 - k * 2, 298 - k * 2), hues[k] with { A = 0.55f * emerge }, 2, -1);
            }
        }

        // The globe texture starts at the globe's top and is tinted by the stepped light.
        canvas.DrawTexture(_globe, new Vector2(0, _o2.Y + CentreY - Radius), light);

        // The globe's rim warms towards dawn and dusk.
        var crown = SignatureArt.Mix(SignatureArt.Rgb(170, 220, 255), SignatureArt.Rgb(255, 170, 120), Mathf.Clamp(1f - Mathf.Min(Mathf.Abs(Mathf.PosMod(day, 1f) - 0.25f), Mathf.Abs(Mathf.PosMod(day, 1f) - Spin)) * 8f, 0f, 1f)) * light;
        // Radius 248 puts the rim just outside the globe's edge; its colour warms within 1/8 of a
        // day of 0.25 or 0.75.
        pen.Ring(_o2 + new Vector2I(CentreX, CentreY), new Vector2I(248, 248), crown with { A = 0.8f }, 2, -1);

        // The water turns under the racer.
        for (var i = 0; i < 16; i++)
        {
            // Wraps each fleck's angle into [-1.2, 1.2) so it re-enters on the right after leaving
            // on the left.
            var fore = Mathf.PosMod(i * 0.37f - turned + 0.9f, 2.4f) - 1.2f;
            // Flecks sit 6 to 56 pixels inside the globe's edge.
            var high = 6f + SpeedFx.Hash(i, 91) * 50;
            var p = Round(fore, -high);
            pen.Row((int)p.X, (int)p.Y, 3 + (int)(SpeedFx.Hash(i, 92) * 4), Foam * light with { A = 0.7f });
        }

        for (var i = 0; i < 5; i++)
        {
            // The 3.1 wrap exceeds the visible ±1.1 arc, so islands spend part of each cycle
            // hidden below the horizon.
            Island(pen, Mathf.PosMod(0.5f + i * 0.62f - turned, 3.1f) - 1.2f, i, light);
        }

        if (Species == "dragonite")
        {
            // The ship appears for Dragonite only, with its lamp driven by the true darkness, not
            // the stepped light.
            Ship(pen, Mathf.PosMod(0.85f - turned, 3.1f) - 1.2f, t, light, Dark(day));
        }

        for (var i = 0; i < 7; i++)
        {
            // Clouds drift 1.25 times faster than the surface and float 20 to 50 above it.
            Cloud(pen, Mathf.PosMod(0.2f + i * 0.45f - turned * 1.25f, 3.1f) - 1.2f, 20f + SpeedFx.Hash(i, 93) * 30, i, light);
        }

        // The racer holds the top of the globe, then leaves on the exit.
        var trail = 340f * SignatureArt.EaseIn((t - ExitFrom) / 0.4f);
        // Stage frame index, 18 per time unit.
        var step = SignatureArt.Step(t, 18);
        var bounds = Sprite.Bounds(step);
        var racer = RacerX + trail;
        var clip = int.MaxValue;
        Vector2 at;
        if (Flies)
        {
            // The flyer holds stage height 82 for its feet, bobs ±2, and climbs a quarter of its
            // trail distance as it leaves.
            at = _o2 + new Vector2(racer - bounds.GetCenter().X, 82 - Sprite.Size.Y + Mathf.Round(Mathf.Sin(t * 6f) * 2f) - trail * 0.25f);
        }
        else
        {
            var surface = Surface(racer);
            // The swimmer rides the surface at its x and shows Rows above it; clip is the visible
            // height above the water.
            at = new Vector2(_o2.X + racer - bounds.GetCenter().X, Mathf.Floor(surface - _look.Rows) + Mathf.Round(Mathf.Sin(t * 6f)));
            clip = (int)(surface - at.Y);
        }

        // Flooring before the trail copies and spray keeps every sprite on whole pixels.
        at = at.Floor();

        for (var i = 0; i < 8; i++)
        {
            // Eight foam dashes behind the racer, nine pixels apart, with the whole set creeping 0
            // to 9 pixels back and repeating.
            var sway = 10f + i * 9 + Mathf.PosMod(t * 40, 9f);
            var p = _o2.X + racer - bounds.Size.X * 0.4f - sway;
            pen.Row((int)p, (int)Surface(p - _o2.X) - i % 2, Math.Max(1, 6 - i / 2), Foam * light);
        }

        // Dratini leaves a fading image of itself on the water behind.
        if (Species == "dratini" && t >= 1.9f && t < 2.9f)
        {
            // Over t 1.9 to 2.9 the afterimage drifts from 30 to 90 pixels behind, fading from
            // 0.45 alpha to 0. It is reseated on the surface at its own x, so it follows the curve
            // down.
            var lift = (t - 1.9f) / 1f;
            var loose = at - new Vector2(Mathf.Round(30 + 60 * lift), 0);
            var below = Surface(loose.X - _o2.X + bounds.GetCenter().X);
            loose.Y = Mathf.Floor(below - _look.Rows);
            Sprite.Draw(canvas, step, loose, new Color(1, 1, 1, 0.45f * (1 - lift)), true, 0, (int)(below - loose.Y));
        }

        // Exit trail copies, 18 pixels apart, drawn farthest and faintest first (1/7 up to 3/7
        // alpha); the flyer's copies also sit 4 pixels lower per step back.
        for (var i = 3; i >= 1 && trail > 0; i--)
        {
            Sprite.Draw(canvas, step, at - new Vector2(i * 18, Flies ? -i * 4 : 0), light with { A = (4 - i) / 7f }, false, 0, clip);
        }

        Sprite.Draw(canvas, step, at, light, false, 0, clip);

        if (!Flies)
        {
            // Spray ahead of the swimmer, 5 above the surface at its x.
            Water.Draw(canvas, Spray + SignatureArt.Step(t, 12) % 5, new Vector2(at.X + bounds.End.X + 4, Surface(racer) - 5), 48, true, 0, 96);
        }
        else
        {
            for (var i = 0; i < 6; i++)
            {
                // Speed streaks behind the flyer.
                var y = at.Y + bounds.Position.Y + 8 + i * bounds.Size.Y / 7;
                // Streak lengths of 14 to 26 are rehashed 24 times per time unit; the streaks are
                // spaced down the sprite's height.
                var len = 14 + 12 * SpeedFx.Hash(i, SignatureArt.Step(t, 24));
                pen.Row((int)(at.X + bounds.Position.X - len - 4 - SpeedFx.Hash(i, 95) * 10), (int)y, (int)len, Foam with { A = 0.7f });
            }
        }
    }

    /// <summary>The sun or the moon, arcing over the globe.</summary>
    private void Body(PixelPen pen, float along, bool sun)
    {
        // Past 1.1 the body is hidden; up to 1.1 it can still be drawn, set low behind the globe.
        if (along > 1.1f)
        {
            return;
        }

        // X runs from -10 at rise to 330 at along 1.
        var x = -10f + along * 340f;
        // The body starts and ends 14 below the globe's edge and peaks 110 above it. At along 0.5,
        // x is 160 and y is _o2.Y + 10.
        var y = Surface(Mathf.Clamp(x, -60, 380)) + 14f - 110f * Mathf.Sin(Mathf.Pi * Mathf.Clamp(along, 0, 1));
        // Surface already includes _o2.Y, so it is taken back out before adding _o2.
        var centre = (_o2 + new Vector2(x, y - _o2.Y)).Floor();
        if (sun)
        {
            // Sun: a translucent halo under two solid discs.
            pen.Disc(centre, 15, SignatureArt.Rgb(255, 214, 140) with { A = 0.6f });
            pen.Disc(centre, 11, SignatureArt.Rgb(255, 238, 190));
            pen.Disc(centre, 9, Colors.White);
        }
        else
        {
            pen.Disc(centre, 10, SignatureArt.Rgb(150, 160, 210) with { A = 0.4f });
            pen.Disc(centre, 7, SignatureArt.Rgb(246, 242, 214));
            // The offset grey disc covered by a slightly smaller cream one leaves a thin shaded
            // crescent on the moon.
            pen.Disc(centre + new Vector2(3, -2), 6, SignatureArt.Rgb(200, 196, 180));
            pen.Disc(centre + new Vector2(3, -2), 5, SignatureArt.Rgb(246, 242, 214));
        }
    }

    /// <summary>
    /// Draws an island standing out from the globe at angle, built on local up and along axes so it
    /// tilts with the curve; it is skipped beyond ±1.1.
    /// </summary>
    private void Island(PixelPen pen, float angle, int seed, Color light)
    {
        if (Mathf.Abs(angle) > 1.1f)
        {
            return;
        }

        // Up points away from the globe centre and along is its tangent.
        var up = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
        var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        // Seeds 0 to 4 give spans 8, 13, 9, 14, 10 and rises 3, 4, 5, 3, 4.
        var span = 8f + seed * 5 % 9;
        var rise = 3f + seed % 3;
        var centre = Round(angle, 0);
        pen.Polygon(new[] { centre - along * (span + 2), centre - along * span + up * 2, centre + along * span + up * 2, centre + along * (span + 2) }, SignatureArt.Rgb(240, 222, 160) * light);
        pen.Polygon(new[] { centre - along * span + up * 2, centre - along * (span * 0.5f) + up * (rise + 2), centre + along * (span * 0.4f) + up * (rise + 2), centre + along * span + up * 2 }, SignatureArt.Rgb(80, 170, 80) * light);

        // Even seeds get a palm whose trunk leans 2 along and carries two pairs of fronds.
        if (seed % 2 == 0)
        {
            var top = centre + up * (rise + 9) + along * 2;
            pen.Line(centre + up * (rise + 1), top, SignatureArt.Rgb(140, 100, 60) * light, 1);
            for (var s = -1; s <= 1; s += 2)
            {
                pen.Line(top, top + along * (5 * s) + up * 1, SignatureArt.Rgb(60, 150, 70) * light, 1);
                pen.Line(top, top + along * (4 * s) - up * 2, SignatureArt.Rgb(60, 150, 70) * light, 1);
            }
        }
    }

    /// <summary>
    /// A three-oval cloud at height above the surface, skipped beyond ±1.1; seeds 0 to 6 give spans
    /// 8, 15, 14, 13, 12, 11, 10.
    /// </summary>
    private void Cloud(PixelPen pen, float angle, float height, int seed, Color light)
    {
        if (Mathf.Abs(angle) > 1.1f)
        {
            return;
        }

        var at = Round(angle, height).Floor();
        var span = 8 + seed * 7 % 8;
        pen.Oval(at + new Vector2(0, 1), new Vector2(span, 3), SignatureArt.Rgb(200, 214, 236) * light);
        pen.Oval(at + new Vector2(-span * 0.3f, -1), new Vector2(span * 0.6f, 3), Colors.White * light);
        pen.Oval(at + new Vector2(span * 0.25f, -2), new Vector2(span * 0.45f, 3), Colors.White * light);
    }

    /// <summary>
    /// A small sailing ship on the surface with a rounded bob of -1, 0 or 1 along up.
    /// </summary>
    private void Ship(PixelPen pen, float angle, float t, Color light, float dark)
    {
        if (Mathf.Abs(angle) > 1.1f)
        {
            return;
        }

        var up = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
        var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        var centre = Round(angle, 0) + up * Mathf.Round(Mathf.Sin(t * 5));
        // The hull is 18 wide at deck height 4 and 12 at the waterline; the mast runs from 4 to 18
        // up, with a sail on each side.
        pen.Polygon(new[] { centre - along * 9 + up * 4, centre + along * 9 + up * 4, centre + along * 6, centre - along * 6 }, SignatureArt.Rgb(140, 80, 50) * light);
        pen.Line(centre + up * 4, centre + up * 18, SignatureArt.Rgb(100, 70, 40) * light, 1);
        pen.Polygon(new[] { centre + up * 17 + along, centre + up * 6 + along, centre + up * 6 + along * 8 }, SignatureArt.Rgb(244, 240, 226) * light);
        pen.Polygon(new[] { centre + up * 15 - along, centre + up * 7 - along, centre + up * 7 - along * 6 }, SignatureArt.Rgb(230, 226, 210) * light);

        // The lamp glows towards night.
        if (dark > 0.2f)
        {
            // The lamp sits at the stern; its glow's alpha rises with darkness once darkness
            // passes 0.2.
            var lamp = (centre + up * 6 - along * 8).Floor();
            pen.Disc(lamp, 3, SignatureArt.Rgb(255, 210, 100) with { A = 0.5f * dark });
            pen.Dot(lamp, SignatureArt.Rgb(255, 240, 160), 1);
        }
    }
}
