/*
 * Runs a side-scrolling trail stage in two variants, log hurdles or streams, which a Runway
 * spaces, scrolls and hops the workers over. Begin sizes the runway from Level and Variant.
 * Dressed adds birds at level 4, and butterflies and possibly the gate at level 5. Process
 * advances the clock _t and scrolls the hedges, birds, butterflies and gate by Host.ScrollStep.
 * DrawBack and DrawFront paint them in two layers. The gate state is shared by Dressed, Effort,
 * Process and both draw passes.
 */
namespace TorsaTec.Game;
using TorsaTec.Sim;
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

/// <summary>
/// The Trail: logs you hop, water you splash through, birds you run under and a
/// sparkle gate at the end.
/// </summary>
public sealed class TrailPiece : StagePiece
{
    public override int Variants => 2;
    public override string Name => Variant == 0 ? "logs" : "stream";
    public override string BeatSound => "DUN_Stomp";

    private Texture2D _hedge, _flowers;
    private readonly Runway _way = new();
    /// <summary>
    /// Each entry is a screen x and a kind K cycling 0, 1, 2; kind 2 draws flowers and the others
    /// draw hedge.
    /// </summary>
    private readonly List<(float X, int K)> _front = [];
    private readonly List<CampMon> _birds = [];
    /// <summary>
    /// Keeps each bird's unsnapped x, so the value that goes through Grid into Position is never
    /// fed back into the next scroll step.
    /// </summary>
    private readonly Dictionary<CampMon, float> _birdX = [];
    /// <summary>
    /// Position, constant drift velocity, a phase that offsets both the wander and the wingbeat,
    /// and tint.
    /// </summary>
    private readonly List<(Vector2 P, Vector2 Drift, float Phase, Color C)> _flutter = [];
    private double _t;
    /// <summary>
    /// A _gateX below zero means no gate. _gateRise scales pole height from 0 to 1; it starts at 1,
    /// so a gate placed by Effort is already fully raised.
    /// </summary>
    private float _gateX = -1f, _gateRise = 1f;
    /// <summary>
    /// While _t is below _gateEnd, Process slides the gate in; after that it only scrolls.
    /// </summary>
    private double _gateStart, _gateEnd;
    private bool _stacked;
    /// <summary>
    /// This is both the wrap length for birds and the x the gate slides in from.
    /// </summary>
    private const float BirdSpan = 1600f;
    private const int HedgeScale = 6;
    private static readonly string[] Birds =
    ["0016", "0163", "0021", "0177", "0276", "0396", "0278"];

    public override void Begin()
    {
        _hedge = GD.Load<Texture2D>("res://content/camp/props/hedge.png");
        _flowers = GD.Load<Texture2D>("res://content/camp/props/flowers-3.png");
        if (Variant == 0)
        {
            // Level 4 and up draws logs two high. At Level 4 this gives spacing 460 and height 44
            // + 24 + 14 = 82.
            _stacked = Level >= 4;
            _way.Spacing = 560 - 25 * Level;
            _way.Height = 44 + 6 * Level + (_stacked ? 14 : 0);
            _way.Fill(1300, 6);
            _way.TakeOff = _ => CampSound.Sfx("DUN_Tile_Step", 1.3f, -6, 0.05);
            _way.Land = m => Host.Puff(m.Position, 3);
        }
        else
        {
            // Stream gaps are fixed, while reach and jump height grow: Level 3 gives Reach 114 and
            // Height 78.
            _way.Spacing = 900;
            _way.Reach = 84 + 10 * Level;
            _way.Height = 54 + 8 * Level;
            _way.Fill(1500, 4);
            _way.TakeOff = _ => CampSound.Sfx("DUN_Tile_Step", 1.2f, -6, 0.05);
            _way.Land = m => { CampSound.Sfx("DUN_Surf", 1.3f, -8, 0.08); Host.Splash(m.Position, 6); };
        }
        // Eight props start 230 apart, from x -100 to 1510, and every third one is flowers.
        for (var i = 0; i < 8; i++) _front.Add((i * 230 - 100, i % 3));
    }

    private float LaneTop => 282;
    private float LaneBottom => 516;

    protected override void Dressed(int level)
    {
        if (level == 4)
        {
            // birds spread across the far bank
            for (var i = 0; i < 7; i++)
            {
                // Seven birds are spaced BirdSpan / 7 ≈ 228.6 apart from x 140, filling exactly
                // one wrap span so the spacing survives wrapping.
                var b = Host.Fan(Birds[i], new Vector2(140 + i * BirdSpan / 7f, 262), 3);
                _birds.Add(b);
            }
        }
        if (level == 5)
        {
            // dressed mid-run: the gate appears ahead of the racer and rises
            if (level > Level && _gateX < 0)
            {
                _gateX = Racer.Position.X + 170;
                _gateEnd = _t;
                _gateRise = 0;
                var tw = ((Node)Host).CreateTween();
                tw.TweenMethod(Callable.From<float>(v => _gateRise = v), 0f, 1f, 0.45)
                  .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            }
            // butterflies
            var tints = new[] { new Color("fff6d8"), new Color("ffd84a"), new Color("ffb3d1"), new Color("9fd8ff") };
            // X runs 120 to 1240 in steps of 140, and y is 160 + (i*197 % 420); for example, i = 3
            // gives 591 % 420 = 171, so y is 331. Drift cycles -30, -40, -50.
            for (var i = 0; i < 9; i++)
                _flutter.Add((new Vector2(120 + i * 140, 160 + i * 197 % 420),
                              new Vector2(-30 - 10 * (i % 3), 0), i * 0.9f, tints[i % tints.Length]));
        }
    }

    /// <summary>
    /// Levels 2 to 5 return a place and drill text pair; any other level returns two empty strings.
    /// </summary>
    public override (string, string) News(int level) => level switch
    {
        2 => (GameText.Get("camp.stage.news.trail-2.place"), GameText.Get("camp.stage.news.trail-2.drill")),
        3 => (GameText.Get("camp.stage.news.trail-3.place"), GameText.Get("camp.stage.news.trail-3.drill")),
        4 => (GameText.Get("camp.stage.news.trail-4.place"), GameText.Get("camp.stage.news.trail-4.drill")),
        5 => (GameText.Get("camp.stage.news.trail-5.place"), GameText.Get("camp.stage.news.trail-5.drill")),
        _ => ("", "")
    };

    /// <summary>Where this level's landmarks are along the route.</summary>
    public override IEnumerable<Vector2> Spots(int level) => level switch
    {
        2 => Signs().Select(x => new Vector2(x, 240)),
        3 => Flags().Select(x => new Vector2(x, 240)),
        4 => _birds.Where(b => b.Position.X is > 0 and < 1300)    // only birds on screen count
            .Select(b => b.Position - new Vector2(0, 24)),
        5 => _flutter.Select(f => f.P).Append(new Vector2(_gateX, 200)),
        _ => []
    };

    /// <summary>
    /// Effort only moves the gate to BirdSpan and sets the slide window; it leaves _gateRise as it
    /// is.
    /// </summary>
    public override void Effort(int beat)
    {
        // the gate slides in from the right on the first beat, but only if the run is still going
        if (beat == 1 && Level >= 5 && !Failed) { _gateX = BirdSpan; _gateStart = _t; _gateEnd = _t + Host.Until(0.38); }
        base.Effort(beat);
    }

    public override bool Payoff()
    {
        // Every bird hops. The burst is drawn at the gate's screen position only when a gate
        // exists, and the return is always false.
        foreach (var b in _birds) b.Beat(0, "Hop");
        if (_gateX >= 0)
        {
            CampSound.Sfx("EVT_EP_Party_Poppers", 1f, -4, 0.03);
            Host.Burst(Host.ToScreen(new Vector2(_gateX, 200)), 40, new Color("ffd23f"), 2);
        }
        return false;
    }

    public override void Process(float dt)
    {
        _t += dt;
        // The runway is stepped by the scroll before workers hop over it, so they hop against this
        // frame's obstacle positions.
        _way.Step(Host.ScrollStep);
        _way.Hop(Workers, Host.Run, dt);
        for (var i = 0; i < _front.Count; i++)
        {
            // Front props move 1.7× the scroll for parallax. Wrapping adds the full loop, 8 × 230
            // = 1840, so the gaps stay 230.
            var f = _front[i]; f.X -= Host.ScrollStep * 1.7f;
            if (f.X < -160) f.X += _front.Count * 230;
            _front[i] = f;
        }
        foreach (var b in _birds)
        {
            var x = (_birdX.TryGetValue(b, out var v) ? v : b.Position.X) - Host.ScrollStep;
            // A bird stepping to x -91 reappears at 1509.
            if (x < -90) x += BirdSpan;
            _birdX[b] = x;
            b.Position = Grid(new Vector2(x, b.Position.Y));
        }
        for (var i = 0; i < _flutter.Count; i++)
        {
            var f = _flutter[i];
            // each one wanders on its own sine and scrolls, so it is never in the same place twice
            var wander = new Vector2(Mathf.Sin((float)_t * 1.3f + f.Phase) * 40, Mathf.Cos((float)_t * 1.9f + f.Phase * 2) * 30);
            f.P += (f.Drift + wander) * dt - new Vector2(Host.ScrollStep * 0.4f, 0);
            // Wrapping at -40 by 1360 re-enters at x 1320.
            if (f.P.X < -40) f.P.X += 1360;
            _flutter[i] = f;
        }
        if (_gateX >= 0)
        {
            if (_t < _gateEnd)
            {
                // U goes from 0 to 1 across the slide window; the .05 floor avoids dividing by a
                // zero-length window. The target follows the racer's current x, so the gate homes
                // in on the racer even if the racer moves.
                var u = Math.Clamp((_t - _gateStart) / Math.Max(.05, _gateEnd - _gateStart), 0, 1);
                _gateX = Mathf.Lerp(BirdSpan, Racer.Position.X - 10, (float)u);
            }
            else _gateX -= Host.ScrollStep;
        }
    }

    /// <summary>Signs at fixed world spots, scrolling with the world.</summary>
    private IEnumerable<float> Signs() =>
        Enumerable.Range(0, 2).Select(i => (float)(1500 - (Host.ScrollShown + 260 + i * 850) % 1700));

    /// <summary>Ordered checkpoint flags that are always somewhere on screen, scrolling with the world.</summary>
    private IEnumerable<float> Flags() =>
        Enumerable.Range(0, 3).Select(i => (float)(1500 - (Host.ScrollShown + i * 520) % 1700));

    public override void DrawBack(CanvasItem c)
    {
        if (Dress >= 2)
            foreach (var x in Signs())
                DrawProp(c, "sign", new Vector2(x, 290), 3);
        foreach (var x in _way.Xs)
        {
            // One log is drawn per distinct worker lane y at each runway x, so workers on the same
            // lane share a log.
            if (Variant == 0)
                foreach (var y in Workers.Select(m => m.Position.Y).Distinct())
                    Log(c, x, y, _stacked);
            else Stream(c, x);
        }
        // The far pole is drawn behind everything at the top of the lane; Gate draws the near pole
        // and banner in front.
        if (_gateX >= 0) GatePole(c, new Vector2(_gateX + 50, LaneTop - 6), _gateRise);
    }

    private static void Log(CanvasItem c, float x, float y, bool stacked)
    {
        var p = Pen(c);
        // A stacked second log sits 6 right and 22 up from the first.
        for (var k = 0; k < (stacked ? 2 : 1); k++)
        {
            var off = new Vector2(k * 6, -k * 22);
            // A is the upper-right end, where the disc and ring draw the cut face; b is the
            // lower-left end.
            var a = new Vector2(x + 22, y - 26) + off;
            var b = new Vector2(x - 22, y + 2) + off;
            StagePixels.Stroke(p, a, b, new Color("6b4226"), 26);
            StagePixels.Stroke(p, a + new Vector2(0, -6), b + new Vector2(0, -6), new Color("9a6436"), 8);
            p.Disc(a, 13, new Color("c99a5b"));
            p.Ring(a, 7, new Color("8a5a30"), StagePixels.Px(p, 2));
        }
    }

    private void Stream(CanvasItem c, float x)
    {
        var p = Pen(c);
        // Width grows with level, so Level 2 gives 126.
        var w = 90 + 18 * Level;
        // The top edge is shifted +50 and the bottom -50, giving the same slant as the stones and
        // gate poles.
        var quad = new[] { new Vector2(x + 50 - w / 2, LaneTop), new Vector2(x + 50 + w / 2, LaneTop),
                           new Vector2(x - 50 + w / 2, LaneBottom), new Vector2(x - 50 - w / 2, LaneBottom) };
        StagePixels.Poly(p, quad, new Color("4aa3e8"));
        StagePixels.Stroke(p, quad[0], quad[3], new Color("2c6fb0"), 6);
        StagePixels.Stroke(p, quad[1], quad[2], new Color("2c6fb0"), 6);
        // flow
        for (var i = 0; i < 6; i++)
        {
            // Six ripples are evenly phased and move 0.6 of the bank length per second, wrapping
            // through % 1.
            var t = (float)((i / 6.0 + _t * 0.6) % 1);
            var a = quad[0].Lerp(quad[3], t) + new Vector2(20, 0);
            StagePixels.Stroke(StagePixels.Flat(p), a, a + new Vector2(w * 0.5f, -6), new Color(1, 1, 1, .55f), 3);
        }
        // stepping stones
        var n = Level >= 4 ? 2 : 3;
        // Stones sit at (0.6 + i) / (n + 0.4) along the slant. With n = 3 that is about 0.18, 0.47
        // and 0.76; with n = 2 (Level 4 and up) it is 0.25 and 0.67.
        for (var i = 0; i < n; i++)
        {
            var f = .6f + i;
            var s = new Vector2(x + 50, LaneTop).Lerp(new Vector2(x - 50, LaneBottom), f / (n + .4f));
            p.Oval(s, new Vector2(20, 9), new Color("8f8f9a"));
            p.Oval(s - new Vector2(0, 3), new Vector2(16, 6), new Color("b9b9c4"));
        }
    }

    public override void DrawFront(CanvasItem c)
    {
        var p = Pen(c);
        var t = StagePixels.Step(_t);
        foreach (var (x, k) in _front)
        {
            var tex = k == 2 ? _flowers : _hedge;
            // The texture is centred on x with its bottom at y 740; flowers scale 3× and hedges
            // HedgeScale×.
            var size = tex.GetSize() * (k == 2 ? 3 : HedgeScale);
            c.DrawTextureRect(tex, new Rect2(StagePixels.Grid(new Vector2(x - size.X / 2, 740 - size.Y)), size), false);
        }
        if (Dress >= 3)
            for (var i = 0; i < 3; i++)
            {
                // Flag i takes the i-th value of Flags, which is recomputed from ScrollShown on
                // each call.
                var b = new Vector2(Flags().ElementAt(i), LaneTop + 4);
                StagePixels.Stroke(p, b, b - new Vector2(0, 70), new Color("6b4226"), 6);
                StagePixels.Poly(p, [b - new Vector2(0, 70), b - new Vector2(-46, 56), b - new Vector2(0, 42)],
                    i % 2 == 0 ? new Color("e8384f") : new Color("ffd23f"));
            }
        if (_gateX >= 0) Gate(c, t);
        foreach (var (pos, _, phase, col) in _flutter)
        {
            // a sine wingbeat
            var wing = 0.25f + 0.75f * Mathf.Abs(Mathf.Sin(t * 14f + phase));
            foreach (var side in new float[] { -1, 1 })
            {
                StagePixels.Poly(p, [pos, pos + new Vector2(side * 24 * wing, -20), pos + new Vector2(side * 20 * wing, 4)], col);
                StagePixels.Poly(p, [pos, pos + new Vector2(side * 15 * wing, 17), pos + new Vector2(side * 6 * wing, 5)], col.Darkened(.15f));
            }
            StagePixels.Stroke(p, pos - new Vector2(0, 10), pos + new Vector2(0, 9), new Color("3a2a1a"), 3);
        }
    }

    /// <summary>The gate's frame, in its own foot-anchored layout so raising it is one number.</summary>
    private static void GatePole(CanvasItem c, Vector2 foot, float rise)
    {
        var p = Pen(c);
        // With rise at 0 the pole has no height, and at 1 it reaches 210.
        StagePixels.Stroke(p, foot, foot - new Vector2(0, 210 * rise), new Color("5a3a20"), 14);
        StagePixels.Stroke(p, foot - new Vector2(3, 0), foot - new Vector2(3, 210 * rise), new Color("8a5a30"), 6);
    }

    private void Gate(CanvasItem c, float t)
    {
        var p = Pen(c);
        // The banner spans from the far pole's top to the near pole's top and hangs 46 below.
        var top = new Vector2(_gateX + 50, LaneTop - 6 - 210 * _gateRise);
        var foot = new Vector2(_gateX - 50, LaneBottom + 10);
        var topFoot = foot - new Vector2(0, 210 * _gateRise);
        GatePole(c, foot, _gateRise);
        var off = new Vector2(0, 46);
        StagePixels.Poly(p, [top, topFoot, topFoot + off, top + off], new Color("e8384f"));
        StagePixels.Strokes(p, [top, topFoot, topFoot + off, top + off], Colors.White, 5, true);
        // Five pennants hang between the poles and alternate yellow and white.
        for (int i = 1; i < 6; i++)
        {
            var a = top.Lerp(topFoot, i / 6f) + off;
            // Each pennant tip sways ±4 with its own phase i.
            var wob = 4 * Mathf.Sin(t * 8 + i);
            StagePixels.Poly(p, [a - new Vector2(10, 0), a + new Vector2(10, 0), a + new Vector2(wob, 26)],
                i % 2 == 0 ? new Color("ffd23f") : Colors.White);
        }
    }
}
