namespace TorsaTec.Game;

using System.Collections.Generic;
using System.Linq;
using Godot;

/// <summary>
/// Stunt pieces. "AT THE FALLS": the Feebas shoal hold their breath as an electric signal drifts down
/// the river &mdash; the whole river flickers and swells, the Pole Pikachu bristles, and out of the
/// falls, dragging half the team with it, shoots an Electrode.
/// "UNDER THE FALLS": the team swims UPSTREAM under the whole waterfall, into a cave behind it,
/// while down at the base the Electrode flings upward out of the foam &mdash; and reaching a
/// surfaced Magikarp school on the way up tags each Karp with its name.
/// </summary>
public sealed class FallsPiece : StagePiece
{
    private readonly Dictionary<CampMon, Vector2> _home = new(), _swim = new();
    private readonly List<CampMon> _karp = new();
    private double _t = 0; private float _part = 0;
    private static readonly Rect2 Fall = new(558, 0, 180, 168);
    private static readonly Vector2 Pole = At(40, 132);
    public FallsPiece() { }

    public override int Variants => 2;
    public override string Name => Variant == 0 ? "upstream" : "under-the-falls";
    public override string BeatSound => "DUN_Surf";
    /// <summary>
    /// Adds 30 once Dress reaches 4, and nothing below that.
    /// </summary>
    private float Widen => Dress >= 4 ? 30 : 0;

    public override void Begin()
    {
        var crew = Workers.ToList();
        if (Variant == 0)
        {
            Vector2[] rank = { At(216, 114), At(160, 110), At(272, 110), At(118, 98),
                               At(314, 98),  At(216, 90),  At(356, 110) };
            // Stops at whichever runs out first, workers or the seven slots. Workers beyond seven
            // get no position and no swim entry.
            for (int i = 0; i < crew.Count && i < rank.Length; i++)
            {
                var k = crew[i]; k.Position = rank[i]; k.Submerge = 0.55f;
                k.Beat(4, "Walk");
                _home[k] = rank[i]; _swim[k] = rank[i];
            }
        }
        else
        {
            Racer.Position = At(216, 86); Racer.Submerge = 0.3f; Racer.Beat(0, "Charge");
            Vector2[] lane = { At(150, 150), At(282, 150), At(110, 128), At(322, 128), At(216, 176) };
            int i = 0;
            foreach (var p in Partners)
            {
                // Only five partners get a lane. The rest stay where they are and are never
                // turned.
                if (i >= lane.Length) break;
                p.Position = lane[i++]; p.Beat(Facing(p, Racer.Position), "Idle");
            }
        }
    }

    /// <summary>
    /// Any level outside 2–5 gets empty title and lead.
    /// </summary>
    public override (string, string) News(int level) => level switch
    {
        2 => (GameText.Get("camp.stage.news.falls-2.place"), GameText.Get("camp.stage.news.falls-2.drill")),
        3 => (GameText.Get("camp.stage.news.falls-3.place"), GameText.Get("camp.stage.news.falls-3.drill")),
        4 => (GameText.Get("camp.stage.news.falls-4.place"), GameText.Get("camp.stage.news.falls-4.drill")),
        5 => (GameText.Get("camp.stage.news.falls-5.place"), GameText.Get("camp.stage.news.falls-5.drill")),
        _ => ("", "")
    };

    // ------------------------------------------------------------- synchro
    public override void Effort(int beat)
    {
        // On a failed run the second beat is silent: no sound, splash or shake.
        if (beat == 2 && Failed) return;
        if (Variant == 0)
        {
            CampSound.Sfx("DUN_Surf", 0.9f + 0.1f * beat, -3f);
            foreach (var k in Workers)
            {
                var kk = k;
                if (!_swim.TryGetValue(kk, out Vector2 base0)) continue;
                var kt = kk.CreateTween();
                // This tweens the stored swim offset, not Position. It starts from the current
                // value, so each beat stacks on the last one. At Level 2 each beat lifts 26 px
                // further.
                kt.TweenMethod(Callable.From((Vector2 v) => _swim[kk] = v), base0,
                    base0 + new Vector2(0, -20 - 3 * Level), 0.18
                ).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
                Host.Splash(k.Position, 4 + Level);
            }
            Host.Shake(3 + beat);
        }
        else
        {
            CampSound.Sfx("DUN_Waterfall", 1f + 0.1f * beat, -4f);
            Racer.Play(0, "Charge");
            Host.Splash(Racer.Position, 6 + 3 * beat + Level);
            Host.Shake(3 + 2 * beat + Level * 0.5f);
            foreach (var p in Partners) p.Play(Facing(p, Racer.Position), "Hop");
        }
    }

    public override bool Payoff()
    {
        foreach (var c in _karp) Host.Splash(c.Position, 4);      // schools part for whatever's coming
        if (Variant == 0)
        {
            CampSound.Sfx("DUN_Dive", 1.2f, -2f);
            float lift = 60 + 12 * Level;
            foreach (var k in Workers)
            {
                var kk = k;
                Host.Splash(k.Position, 8 + Level);
                var t = kk.CreateTween();
                t.TweenMethod(Callable.From((float v) =>
                {
                    kk.Lift = StagePixels.Grid(lift * Mathf.Sin(v * Mathf.Pi));
                    // The sine arc is 0 at both ends and peaks at v = 0.5. At Level 1 the peak is
                    // 72 px. Only the middle 70% of the flight leaves the water.
                    kk.Submerge = (v < 0.15f || v > 0.85f) ? 0.5f : 0f;   // out in the air only mid-flight
                }), 0f, 1f, 0.7);
                // Runs after the arc finishes and restores the same 0.55 submerge that Begin set.
                t.TweenCallback(Callable.From(() => { kk.Submerge = 0.55f; Host.Splash(kk.Position, 6); }));
                k.Beat(0, "Hop", "Idle");
            }
            // Only the upstream variant returns true. Under-the-falls falls through to false.
            return true;
        }
        else
        {
            CampSound.Sfx("DUN_Surf", 0.8f);
            Host.Splash(Racer.Position, 16 + 2 * Level);
            // The tween belongs to the Host node, so it keeps running regardless of any single
            // racer.
            var t = ((Node)Host).CreateTween();
            t.TweenMethod(Callable.From((float v) => _part = v), 0f, 1f, 0.35)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }
        return false;
    }

    // ------------------------------------------------------ shared art

    /// <summary>The toss line: two rows of float buoys across the pool, barely bobbing.</summary>
    private static void Buoys(PixelPen pen, float t)
    {
        foreach (var (y, a, b) in new[] { (66f, 66f, 366f), (96f, 112f, 330f) })
        {
            var l = At(a, y); var r = At(b, y);
            StagePixels.Stroke(pen, l, r, new Color("f4efe0"), 3f);           // the rope
            // There is one gap per 18 px of rope: 300/18 gives 16 on the back row, 218/18 gives 12
            // on the front. The loop draws n + 1 buoys, so both rope ends get one.
            int n = (int)((b - a) / 18f);
            for (int i = 0; i <= n; i++)
            {
                // Phase steps 0.8 per buoy, so neighbours bob out of step by up to 3 px.
                var p = l.Lerp(r, i / (float)n) + new Vector2(0, 3f * Mathf.Sin(t * 3f + i * 0.8f));
                pen.Oval(p, new Vector2(11, 7), i % 2 == 0 ? new Color("e8384f") : new Color("f6f1e6"));
                pen.Oval(p - new Vector2(0, 2), new Vector2(6, 3), new Color(1f, 1f, 1f, 0.6f));  // specular
            }
        }
    }

    /// <summary>THE STREAMER: the striped tassel dragging off the Pole, a wavy pole stretching out with it.</summary>
    private static void Streamers(PixelPen pen, float t)
    {
        // The knot sits 300 px straight above the Pole.
        var knot = Pole - new Vector2(0, 300);
        StagePixels.Stroke(pen, Pole, knot, new Color("6b4a2a"), 8f);
        pen.Disc(knot, 10f, new Color("ffd23f"));
        Color[] stripes = { new("e8384f"), new("2f7fe0"), new("ff9a2f") };
        for (int s = 0; s < 3; s++)                             // three jets, offset as if the wind changes
        {
            var off = knot + new Vector2(6, 34 + s * 76);
            // Each lower jet is shorter and thinner: sweep 196/168/140, width 34/30/26.
            float sweep = 196 - s * 28, w = 34 - s * 4;
            var up = new List<Vector2>(); var down = new List<Vector2>();
            for (int i = 0; i <= 10; i++)
            {
                float f = i / 10f;
                float wob = 9f * f * Mathf.Sin(t * 6f - f * 5f + s);           // the wave walks out along it
                // By the tip the half-width has shrunk to 55% of its root value.
                float h = w / 2f * (1f - 0.45f * f);                           // ... and the ribbon thins
                var p = off + new Vector2(f * sweep, wob);
                up.Add(p - new Vector2(0, h)); down.Add(p + new Vector2(0, h));
            }
            var tip = off + new Vector2(sweep, 9f * Mathf.Sin(t * 6f - 5 + s));
            // The bottom edge is reversed so the polygon walks out along the top and back along
            // the bottom, without crossing itself.
            down.Reverse();
            // The three tip points cut a swallow-tail notch 12 px deep.
            StagePixels.Poly(pen, up.Concat(new[] { tip + new Vector2(26, -16), tip + new Vector2(12, 0), tip + new Vector2(26, 16) }).Concat(down).ToArray(), stripes[s]);
            // j = 2, 4, 6, 8 gives four highlight arcs, each following the same wave as the ribbon
            // at that point.
            for (int j = 2; j < 9; j += 2)                                     // a brighter stripe down the middle
            {
                var p = off + new Vector2(j / 10f * sweep, 9f * (j / 10f) * Mathf.Sin(t * 6f - j / 2f + s));
                StagePixels.Arc(pen, p, w * 0.32f, -1.2f, 1.2f, stripes[s].Lightened(0.35f), 3f);
            }
            pen.Disc(off + new Vector2(14, -3), 6f, Colors.White);
            pen.Dot(off + new Vector2(15, -3), new Color("1f2a44"), StagePixels.Px(pen, 5));
            StagePixels.Stroke(pen, off - new Vector2(0, w / 2), off + new Vector2(0, w / 2), Colors.White, 4f);
        }
    }
}
