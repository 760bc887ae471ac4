/*
 * Stages the shrine training scene in two variants. Begin seats the workers and seeds either
 * lanterns (variant 0) or an even ring of orbs (variant 1). Effort reacts to each beat by spawning
 * aura rings or letting each worker take an orb, and Payoff flashes a light pillar in variant 0.
 * Process advances the shared lists every frame: lantern and wisp drift, orb orbit and regrowth,
 * and ring ageing and removal. DrawBack and DrawFront render those lists plus the level-gated
 * candles, rope and gate.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Shrine — aura training. Two variants: meditation (a seated ring round the
/// stone, aura rings and a pillar of light) and orbs (a kneeling circle takes
/// the spirit orbs circling the stone). Dressing grows with the level.
/// </summary>
public sealed class ShrinePiece : StagePiece
{
    /// <summary>
    /// Every position in the piece is an offset from this stone centre, so moving it moves the
    /// candles, rope, gate, orbit and pillar together.
    /// </summary>
    private static readonly Vector2 Stone = new(648, 318);
    private static readonly Vector2[] Candles = new[]
    {
        new Vector2(-214, -20), new Vector2(-172, 2), new Vector2(-130, 20),
        new Vector2(130, 20), new Vector2(172, 2), new Vector2(214, -20),
        new Vector2(-62, 34), new Vector2(62, 34),
    };
    /// <summary>
    /// These lists hold value tuples, so Process copies each entry out, changes it and writes it
    /// back.
    /// </summary>
    private readonly List<(Vector2 At, float Size, float Phase)> _lanterns = new();
    /// <summary>
    /// Age is set to 1 by a take and wound back toward 0 in Process. DrawFront skips the orb while
    /// Age is above 0.95.
    /// </summary>
    private readonly List<(float Angle, float Age)> _orbs = new(); // age>0 = just taken, growing back
    /// <summary>
    /// A ring's age counts up in seconds, and Process removes the ring once its age passes 1.2.
    /// </summary>
    private readonly List<(float Age, Color Tone)> _rings = new();
    private readonly List<(Vector2 At, float Phase)> _wisps = new();
    /// <summary>
    /// Taken from the racer's type in Begin, and it tints every aura ring.
    /// </summary>
    private Color _aura = Colors.White;
    /// <summary>
    /// Pillar strength from 0 to 1, driven only by the Payoff tween.
    /// </summary>
    private float _pillar;
    private double _t;

    public override int Variants => 2;
    public override string Name => Variant == 0 ? "meditation" : "orbs";
    public override string BeatSound => "DUN_Psych_Up";

    public override void Begin()
    {
        _aura = CareerTheme.TypeColor(Host.TypeOf(Racer));
        var team = Workers.ToList();
        if (Variant == 0)
        {
            // Seated round the stone, facing it.
            for (int k = 0; k < team.Count; k++)
            {
                // Worker 0 sits straight below the stone at π/2, and later workers alternate sides
                // in widening steps. For example k=1 gets +0.62 rad, k=2 gets −0.62 and k=3 gets
                // +1.24, so the ring fills outward from the front.
                float a = Mathf.Pi / 2 + (k == 0 ? 0 : ((k % 2 == 1 ? 1 : -1) * ((k + 1) / 2) * 0.62f));
                // The seat ellipse is 230 by 110, shifted 40 down, and snapped with Grid.
                team[k].Position = Grid(Stone + new Vector2(Mathf.Cos(a) * 230, Mathf.Sin(a) * 110 + 40));
                // Workers without a Sit animation fall back to Idle.
                team[k].Beat(Facing(team[k], Stone), team[k].Has("Sit") ? "Sit" : "Idle");
            }

            for (int i = 0; i < 5 + 2 * Level; i++) // lanterns rise out of the treeline
                _lanterns.Add((new Vector2(90 + i * 263 % 1120, 120 + i * 197 % 640), 50f + (i % 4) * 12, i * 1.3f));
            return;
        }

        // Orbs: a kneeling circle, one each.
        var seats = new[]
        {
            At(216, 172), At(140, 160), At(292, 160), At(96, 132), At(336, 132), At(216, 188), At(366, 160),
        };
        // Workers beyond the seventh seat keep their positions.
        for (int k = 0; k < team.Count && k < seats.Length; k++)
        {
            team[k].Position = seats[k];
            team[k].Beat(Facing(team[k], Stone), "Idle");
        }

        // Orbs start evenly spaced, so at Level 1 the four orbs sit a quarter turn apart.
        int orbs = 3 + Level;
        for (int i = 0; i < orbs; i++)
            _orbs.Add((i * Mathf.Tau / orbs, 0));
    }

    protected override void Dressed(int level)
    {
        // Props are added only when this is called with level 3, and wisps only with level 5.
        // Other levels change nothing here.
        if (level == 3)
        {
            Host.Prop("fairy-ring", Stone + new Vector2(0, 66), true, false);
            foreach (float x in new[] { -150f, 150f })
                Host.Prop("pot", Stone + new Vector2(x, 30), false, false);
        }

        if (level == 5)
            for (int i = 0; i < 14; i++) // wisps drift the grounds
                _wisps.Add((new Vector2(80 + i * 331 % 1140, 80 + i * 173 % 600), i * 0.7f));
    }

    /// <summary>
    /// Levels outside 2–5 return a pair of empty strings.
    /// </summary>
    public override (string, string) News(int level) => level switch
    {
        2 => (GameText.Get("camp.stage.news.shrine-2.place"), GameText.Get("camp.stage.news.shrine-2.drill")),
        3 => (GameText.Get("camp.stage.news.shrine-3.place"), GameText.Get("camp.stage.news.shrine-3.drill")),
        4 => (GameText.Get("camp.stage.news.shrine-4.place"), GameText.Get("camp.stage.news.shrine-4.drill")),
        5 => (GameText.Get("camp.stage.news.shrine-5.place"), GameText.Get("camp.stage.news.shrine-5.drill")),
        _ => ("", ""),
    };

    /// <summary>
    /// Level 2 yields eight spots, one 20 above each candle foot. Levels outside 2–5 yield none.
    /// </summary>
    public override IEnumerable<Vector2> Spots(int level) => level switch
    {
        2 => Candles.Select(o => Stone + o - new Vector2(0, 20)), // over each flame, kneeling
        3 => new[] { Stone + new Vector2(0, 70), Stone + new Vector2(-150, 0), Stone + new Vector2(150, 0) },
        4 => new[] { Stone + new Vector2(-70, -60), Stone + new Vector2(0, -50), Stone + new Vector2(70, -60) },
        5 => new[] { Stone + new Vector2(-210, -120), Stone + new Vector2(0, -250), Stone + new Vector2(210, -120) },
        _ => System.Array.Empty<Vector2>(),
    };

    /// <summary>Where an orb sits on its orbit above the stone.</summary>
    private Vector2 OrbAt(float angle) => Stone + new Vector2(Mathf.Cos(angle) * 220, Mathf.Sin(angle) * 70 - 110);

    public override void Effort(int beat)
    {
        // A failed attempt skips beat 2 entirely, with no sound and no animation.
        if (beat == 2 && Failed)
            return;

        // Pitch rises by 0.1 per beat, so beat 2 plays at 1.1.
        CampSound.Sfx(Variant == 0 ? "DUN_Psych_Up" : "DUN_Kinesis", 0.9f + 0.1f * beat, -4f);
        if (Variant == 0)
        {
            _rings.Add((0, _aura));
            // From level 4, a second, lighter ring follows 0.15 seconds later.
            if (Level >= 4)
                Host.After(0.15, () => _rings.Add((0, _aura.Lightened(0.4f))));

            foreach (var mon in Workers)
                mon.Play(Facing(mon, Stone), "Charge");
            return;
        }

        // Each kneeler takes the orb nearest to it.
        int s = 0;
        foreach (var mon in Workers)
        {
            // Picks the index of the orb whose current orbit position is closest to the worker, so
            // two kneelers can pick the same orb.
            int orb = System.Linq.Enumerable.Range(0, _orbs.Count)
                .OrderBy(j => OrbAt(_orbs[j].Angle).DistanceTo(mon.Position)).First();
            var spot = OrbAt(_orbs[orb].Angle);
            mon.Play(Facing(mon, spot), "Shoot", "Attack");
            int takeIt = orb;
            var tone = CareerTheme.TypeColor(Host.TypeOf(mon));
            // Takes are staggered by 0.05 seconds per kneeler, starting at 0.18, so the third one
            // fires at 0.28. The orb's position for the burst is read when the callback runs.
            Host.After(0.18 + 0.05 * s++, () =>
            {
                // Setting Age to 1 starts the regrowth that Process winds back down.
                _orbs[takeIt] = (_orbs[takeIt].Angle, 1f);
                Host.Burst(Host.ToScreen(OrbAt(_orbs[takeIt].Angle)), 10, tone);
                CampSound.Sfx("_UNK_DUN_Twinkle", 1.2f + 0.1f * takeIt, -6f, 0.04);
            });
        }
    }

    public override bool Payoff()
    {
        if (Variant == 0)
        {
            CampSound.Sfx("_UNK_DUN_Spreading_Light", 1, -2f);
            var bloom = Host.CreateTween();
            // The two tweeners run in sequence: the pillar rises to full over 0.3 s, then, after a
            // further 0.4 s, fades over 1.2 s.
            bloom.TweenMethod(Callable.From<float>(v => _pillar = v), 0f, 1f, 0.3);
            bloom.TweenMethod(Callable.From<float>(v => _pillar = v), 1f, 0f, 1.2).SetDelay(0.4);
            foreach (var mon in Workers)
            {
                var m = mon;
                var flash = m.CreateTween();
                // Each worker whitens to 0.6 over 0.15 s and back over 0.5 s, on its own tween.
                flash.TweenMethod(Callable.From<float>(v => m.Whiten = v), 0f, 0.6f, 0.15);
                flash.TweenMethod(Callable.From<float>(v => m.Whiten = v), 0.6f, 0f, 0.5);
            }
        }

        // Always returns false, in both variants.
        return false;
    }

    public override void Process(float dt)
    {
        _t += dt;
        for (int i = 0; i < _lanterns.Count; i++) // float mostly up, sway a little
        {
            var lt = _lanterns[i];
            // Sideways sway stays within 10 px/s, and the upward speed equals Size in px/s.
            lt.At += new Vector2(Mathf.Sin((float)_t * 0.8f + lt.Phase) * 10 * dt, -lt.Size * 1 * dt);
            // A lantern that passes y=−60 wraps back to y=780 and keeps its x.
            if (lt.At.Y < -60)
                lt.At = new Vector2(lt.At.X, 780);
            _lanterns[i] = lt;
        }

        for (int i = 0; i < _orbs.Count; i++) // drift round; a taken orb grows back
        {
            var o = _orbs[i];
            // Orbit speed grows with level: 0.5 rad/s plus 0.12 rad/s per level.
            o.Angle += dt * (0.5f + 0.12f * Level);
            // Regrowth from 1 back to 0 takes 1/1.6, about 0.63 seconds.
            o.Age = Mathf.MoveToward(o.Age, 0f, dt * 1.6f);
            _orbs[i] = o;
        }

        // Walks backwards so that RemoveAt cannot shift entries that have not been visited yet.
        for (int i = _rings.Count - 1; i >= 0; i--)
        {
            var r = _rings[i];
            r.Age += dt;
            if (r.Age > 1.2f)
                _rings.RemoveAt(i);
            else
                _rings[i] = r;
        }

        for (int i = 0; i < _wisps.Count; i++) // slow drift, level 5
        {
            var w = _wisps[i];
            w.At += new Vector2(Mathf.Sin((float)_t * 1.1f + w.Phase) * 18 * dt, -22 * dt);
            // Wisps wrap from above y=−20 back to y=740 and keep their x.
            if (w.At.Y < -20)
                w.At = new Vector2(w.At.X, 740);
            _wisps[i] = w;
        }
    }

    public override void DrawBack(CanvasItem c)
    {
        var pen = Pen(c);
        float t = StagePixels.Step(_t);
        // Layers paint back to front: gate, then rope, then candles, then the rings on top.
        if (Dress >= 5)
            Torii(pen);

        if (Dress >= 4) // the straw rope stretched over the stone
            Rope(pen, t);

        if (Dress >= 2)
            for (int i = 0; i < Candles.Length; i++)
                Candle(pen, Stone + Candles[i], i, t);

        foreach (var (age, tone) in _rings)
        {
            // u runs from 0 to 1 over a ring's life. The ellipse grows from 60×24 to 480×194,
            // alpha falls from 0.8 to 0, and the width argument thins from 10 to 2.
            float u = StagePixels.Step(age) / 1.2f;
            pen.Ring(Stone + new Vector2(0, 30), new Vector2(60 + 420 * u, 24 + 170 * u),
                new Color(tone, 0.8f * (1 - u)), StagePixels.Px(pen, 8f * (1 - u) + 2), 0);
        }
    }

    private static void Candle(PixelPen pen, Vector2 foot, int i, float t)
    {
        // Flame scale stays within 0.8–1.0, and i·1.7 offsets each candle's flicker.
        float flame = 0.8f + 0.2f * Mathf.Sin(t * 11 + i * 1.7f); // steplocked
        StagePixels.Flat(pen).Oval(foot, new Vector2(12, 5), new Color(0, 0, 0, 0.2f));
        pen.Box(new Rect2(foot - new Vector2(6, 26), new Vector2(12, 26)), new Color("f4ead0"));
        pen.Box(new Rect2(foot - new Vector2(6, 6), new Vector2(12, 6)), new Color("d8c9a6"));
        var wick = foot - new Vector2(0, 28);
        pen.Disc(wick - new Vector2(0, 6), 18 * flame, new Color(1f, 0.8f, 0.4f, 0.16f));
        StagePixels.Poly(pen, new[] { wick + new Vector2(-5, 0), wick + new Vector2(0, -16 * flame), wick + new Vector2(5, 0), wick + new Vector2(0, 4f) }, new Color("ffb23f"));
        StagePixels.Poly(pen, new[] { wick + new Vector2(-2.5f, 0), wick + new Vector2(0, -9 * flame), wick + new Vector2(2.5f, 0) }, new Color("fff3b0"));
    }

    /// <summary>
    /// The rope curve for u in 0..1 spans 196 in x, centred on the stone. It sags by 72·u(1−u), so
    /// at u=0.5 it hangs 18 lower than at its ends.
    /// </summary>
    internal static Vector2 RopeAt(float u) => Stone + new Vector2(-98 + 196 * u, -58 + 72 * u * (1 - u));

    private static void Rope(PixelPen pen, float t)
    {
        // 25 samples give 24 segments along the curve.
        var cords = System.Linq.Enumerable.Range(0, 25).Select(i => RopeAt(i / 24f)).ToArray();
        StagePixels.Strokes(pen, cords, new Color("8a7038"), 18, false); // shadow side down
        StagePixels.Strokes(pen, cords, new Color("d8c27a"), 13, false);
        var twist = new Color("a88c4a");
        int twistPitch = StagePixels.Px(pen, 8);
        int twistSpan = StagePixels.Px(pen, 13);
        // The twist is painted one texel column at a time, between the cells of the rope's two
        // ends.
        int x0 = pen.Cell(RopeAt(0)).X;
        int x1 = pen.Cell(RopeAt(1)).X;
        for (int x = x0; x <= x1; x++)
        {
            // Samples the curve at each column's centre to find the rope's y there.
            float y = RopeAt((x - x0 + 0.5f) / (x1 - x0 + 1)).Y;
            // Converts that y to a texel row so that the twistSpan rows are centred on it.
            int top = Mathf.CeilToInt((y - pen.Corner.Y) / pen.Texel - twistSpan / 2f - 0.5f);
            // PosMod(3x−2r, 3·twistPitch) < 3 marks a narrow band that repeats every twistPitch
            // columns and shifts two columns for every three rows, which draws slanted twist
            // lines.
            for (int r = top; r < top + twistSpan; r++)
                if (Mathf.PosMod(3 * x - 2 * r, 3 * twistPitch) < 3)
                    pen.Row(x, r, 1, twist);
        }

        // Four paper streamers hang at fixed points along the rope, each swaying up to 3 px either
        // way.
        foreach (float at in new[] { 0.2f, 0.4f, 0.6f, 0.8f })
        {
            var p = RopeAt(at) + new Vector2(0, 6);
            float off = 3 * Mathf.Sin(t * 2 + at * 9); // steplocked sway
            var shape = new[] // white paper with a zigzag edge
            {
                p + new Vector2(-6, 0), p + new Vector2(6, 0), p + new Vector2(6 + off, 12),
                p + new Vector2(-2 + off, 12), p + new Vector2(8 + off, 26), p + new Vector2(-4 + off, 26),
                p + new Vector2(6 + off, 40), p + new Vector2(-8 + off, 30), p + new Vector2(-10 + off, 16),
                p + new Vector2(-2 + off, 16),
            };
            StagePixels.Poly(pen, shape, Colors.White);
        }
    }

    private static void Torii(PixelPen pen)
    {
        // Vermilion gate framing the shrine from L5.
        var red = new Color("d8324a");
        var dark = new Color("2a1a1a");
        // The lintel sits 30 above the stone. Each post runs from y=96 down to it, with a dark
        // block at its foot.
        float lintel = Stone.Y - 30;
        foreach (float x in new[] { -210f, 210f })
        {
            pen.Box(new Rect2(Stone.X + x - 13, 96, 26, lintel - 96), red);
            pen.Box(new Rect2(Stone.X + x - 17, lintel - 16, 34, 16), dark);
        }

        pen.Box(new Rect2(Stone.X - 240, 128, 480, 20), red);
        pen.Box(new Rect2(Stone.X - 14, 96, 28, 36), red);
        pen.Box(new Rect2(Stone.X - 270, 84, 540, 18), red);
        StagePixels.Poly(pen, new[] { new Vector2(Stone.X - 300, 58), new Vector2(Stone.X, 70), new Vector2(Stone.X + 300, 58), new Vector2(Stone.X + 286, 80), new Vector2(Stone.X, 88), new Vector2(Stone.X - 286, 80) }, dark);
    }

    public override void DrawFront(CanvasItem c)
    {
        var pen = Pen(c);
        float t = StagePixels.Step(_t);
        foreach (var lt in _lanterns)
        {
            var at = lt.At;
            float flare = 0.8f + 0.2f * Mathf.Sin(t * 9 + lt.Phase); // steplocked
            pen.Disc(at, 60, new Color(1f, 0.75f, 0.35f, 0.08f * flare));
            pen.Disc(at, 38, new Color(1f, 0.8f, 0.4f, 0.14f * flare));
            var paper = new Color(0.95f, 0.45f, 0.22f, 1f);
            pen.Oval(at, new Vector2(21, 27), paper);
            pen.Oval(at, new Vector2(13, 22), paper.Lerp(new Color(1f, 0.85f, 0.5f), flare));
            pen.Box(new Rect2(at - new Vector2(11, 31), new Vector2(22, 7)), new Color("5a2c18")); // ribs
            pen.Box(new Rect2(at + new Vector2(-9, 24), new Vector2(18, 6)), new Color("5a2c18"));
            StagePixels.Stroke(pen, at + new Vector2(0, 30), at + new Vector2(0, 39), new Color("e8384f"), 3); // wick tag
        }

        // From level 5, the orbs use the gold palette.
        bool gold = Level >= 5;
        foreach (var (angle0, age) in _orbs)
        {
            float angle = angle0;
            // ride shrinks as Age rises, so a freshly taken orb draws small: size goes from 18
            // down toward 2.
            float ride = 1 - StagePixels.Step(age);
            var at = OrbAt(angle);
            float size = 16f * ride + 2;
            if (age > 0.95f)
                continue;

            pen.Disc(at, size * 2.2f, gold ? new Color(1f, 0.85f, 0.4f, 0.22f) : new Color(0.7f, 0.85f, 1f, 0.18f));
            var body = StagePixels.Flat(pen);
            body.Disc(at, size, gold ? new Color(1f, 0.84f, 0.35f, 0.95f) : new Color(0.75f, 0.9f, 1f, 0.9f));
            pen.Disc(at, size * 0.45f, Colors.White);
        }

        foreach (var (at, phase) in _wisps)
        {
            float flare = 0.6f + 0.4f * Mathf.Sin(t * 3 + phase);
            pen.Disc(at, 16, new Color(0.7f, 0.95f, 1f, 0.12f * flare));
            pen.Disc(at, 6, new Color(0.85f, 1f, 1f, 0.8f * flare));
        }

        if (_pillar > 0)
        {
            // The half-width grows by 15 per level and scales with _pillar, so at Level 2 and full
            // strength half is 120.
            float half = (90 + 15 * Level) * _pillar, fade = 0.14f * _pillar;
            for (int k = 0; k < 4; k++) // banded so the up-close glow edge steps
            {
                // The bands are disjoint strips 0.2·half wide, working inward from the edge. The
                // last band (k=3) is one solid box covering the central 0.4·half on each side.
                float outer = half * (1f - k * 0.2f), inner = k < 3 ? half * (1f - (k + 1) * 0.2f) : 0f;
                // Alpha compounds inward as 1−(1−fade)^(k+1), giving 0.14, 0.26, 0.36 and 0.45
                // from edge to centre at full strength.
                var tone = new Color(1f, 0.97f, 0.8f, 1f - Mathf.Pow(1f - fade, k + 1));
                if (inner <= 0)
                    pen.Box(new Rect2(Stone.X - outer, -20, 2 * outer, Stone.Y + 40), tone);
                else
                {
                    pen.Box(new Rect2(Stone.X - outer, -20, outer - inner, Stone.Y + 40), tone);
                    pen.Box(new Rect2(Stone.X + inner, -20, outer - inner, Stone.Y + 40), tone);
                }
            }
        }
    }
}
