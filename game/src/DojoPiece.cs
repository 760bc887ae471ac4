/*
 * Sets up, animates and draws a dojo scene with two variants: pairs of workers trading punches, or
 * workers each breaking a stack of slabs. Begin places the workers and fills either _pairs or
 * _slabs, so it must run before Effort, Payoff, Fail or drawing, which all read those lists.
 * Effort drives each beat, Payoff runs the finish, Fail marks the slabs, and Process advances the
 * timers (_t, _gong, _gongRings) that the drawing methods read. Scenery grows with Dress and is
 * drawn behind the workers, except the front half of the ring, which DrawFront draws over them.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>The dojo. Two variants: the crew spars in pairs, throwing longer
/// combos as the level rises, or each one breaks a stack of slabs whose
/// material hardens with the level. Mats, a ring, four banners and the
/// master's gong dress it up as it grows; the gong rings at the day's
/// finish.</summary>
public sealed class DojoPiece : StagePiece
{
    // ---- State ------------------------------------------------------------
    private readonly List<(CampMon, CampMon?, Vector2)> _pairs = [];
    /// <summary>
    /// Filled only by the slab variant in Begin, so for sparring every slab loop in Charge, Payoff,
    /// Fail and DrawBack does nothing.
    /// </summary>
    private readonly List<Slab> _slabs = [];
    /// <summary>
    /// Age in seconds of each expanding gong ring; Process drops a ring once its age passes 1.2,
    /// and Gong maps that age onto size and fade.
    /// </summary>
    private readonly List<float> _gongRings = [];
    /// <summary>
    /// Running clock fed by Process, used for banner flutter and gong wobble.
    /// </summary>
    private double _t;
    /// <summary>
    /// Gong strength, set to 1 at Payoff and lowered by 0.8 per second in Process, so the glow and
    /// wobble fade out over about 1.25 seconds.
    /// </summary>
    private float _gong;

    /// <summary>
    /// One worker's stack of slabs, created in Begin and changed later by Charge, Payoff and Fail.
    /// </summary>
    private sealed class Slab
    {
        public CampMon Who = null!;
        public Vector2 At;
        /// <summary>
        /// Number of slabs stacked on the posts; DrawSlab draws one band per layer.
        /// </summary>
        public int Layers;
        /// <summary>
        /// Any value above zero draws a crack line across each intact layer.
        /// </summary>
        public float Crack;
        /// <summary>
        /// Runs from 0 to 1 in the Payoff tween; once above zero the layers are drawn as two flying
        /// halves instead of whole.
        /// </summary>
        public float Split;
    }

    /// <summary>
    /// Also used by Spots at level 4, so the spots there line up with the banner poles.
    /// </summary>
    private static readonly float[] BannerXs = [80, 400, 1040, 1200];
    /// <summary>
    /// Foot of the gong frame; Spots at level 5 returns a point 90 units above it.
    /// </summary>
    private static readonly Vector2 GongAt = new(820, 252);

    // ---- Piece ------------------------------------------------------------
    public override int Variants => 2;

    public override string Name =>
        Variant == 0 ? "sparring" : "slabs";

    public override string BeatSound => "DUN_Punch";

    /// <summary>Jab, jab, hook.</summary>
    private int Combo => Level < 3 ? 1 : Level < 5 ? 2 : 3;

    /// <summary>
    /// Slab hardness tier: levels up to 2 give 0, levels 3 and 4 give 1, level 5 and up give 2; it
    /// picks slab colours, finish sounds and shard colour.
    /// </summary>
    private int Material => Level <= 2 ? 0 : Level <= 4 ? 1 : 2;

    public override void Begin()
    {
        // Copied to a list so the workers can be reached by index.
        List<CampMon> fighters = Workers.ToList();
        if (Variant == 0)
        {
            // Up to four rings; a fighter without a partner gets a trunk to
            // hit, and anyone past four pairs just idles.
            (Vector2, Vector2)[] rings = [
                (At(186, 160), At(234, 160)),
                (At(96, 122), At(140, 122)),
                (At(296, 122), At(340, 122)),
                (At(96, 168), At(140, 168)),
            ];
            int r = 0;
            // Takes the workers two at a time, one ring per pair; with five workers the pairs are
            // (0,1), (2,3) and (4, none), and the loop stops after four rings.
            for (int i = 0; i < fighters.Count && r < rings.Length; i += 2, r++)
            {
                CampMon a = fighters[i];
                // The last worker of an odd count has no partner.
                CampMon? b = i + 1 < fighters.Count ? fighters[i + 1] : null;
                (Vector2 at0, Vector2 at1) = rings[r];
                a.Position = at0; a.Beat(2, "Idle");
                if (b != null)
                {
                    b.Position = at1; b.Beat(6, "Idle");
                }
                else
                {
                    // The unpartnered worker's empty spot gets a prop, and at1 is stored as home
                    // so Spar aims that worker's blows at it.
                    Host.Prop("trunk-small", at1 + new Vector2(6, 4), false, false);
                }
                _pairs.Add((a, b, at1));
            }
            // Workers from index 8 on, beyond four full pairs, stay where they are and only idle;
            // with eight or fewer workers this loop does not run.
            for (int i = rings.Length * 2; i < fighters.Count; i++)
            {
                fighters[i].Beat(0, "Idle");
            }
            return;
        }
        // Seven stations; workers past the seventh are not moved and get no slab.
        Vector2[] wall = [
            At(176, 160), At(96, 124), At(282, 124), At(64, 168), At(300, 172),
            At(190, 112), At(40, 130),
        ];
        for (int i = 0; i < fighters.Count && i < wall.Length; i++)
        {
            CampMon who = fighters[i];
            who.Position = wall[i]; who.Beat(2, "Idle");
            // The worker who is Racer gets a taller stack set a little further away.
            bool free = who == Racer;
            _slabs.Add(new Slab
            {
                Who = who,
                At = wall[i] + new Vector2(free ? 120 : 100, 0),
                Layers = free ? 1 + Level : (Level + 3) / 2,
            });
        }
    }

    /// <summary>
    /// Localized place and drill text for levels 2 to 5; any other level gets a pair of empty
    /// strings.
    /// </summary>
    public override (string, string) News(int level) =>
        level switch
        {
            2 => (GameText.Get("camp.stage.news.dojo-2.place"), GameText.Get("camp.stage.news.dojo-2.drill")),
            3 => (GameText.Get("camp.stage.news.dojo-3.place"), GameText.Get("camp.stage.news.dojo-3.drill")),
            4 => (GameText.Get("camp.stage.news.dojo-4.place"), GameText.Get("camp.stage.news.dojo-4.drill")),
            5 => (GameText.Get("camp.stage.news.dojo-5.place"), GameText.Get("camp.stage.news.dojo-5.drill")),
            _ => ("", ""),
        };

    /// <summary>
    /// Positions tied to each level's scenery; level 4 gives one point per banner and levels
    /// outside 2 to 5 give none.
    /// </summary>
    public override IEnumerable<Vector2> Spots(int level) => level switch
    {
        2 => [new Vector2(400, 380), new Vector2(860, 380), new Vector2(640, 520)],
        3 => [At(60, 70), At(372, 70), At(40, 166), At(392, 166)],
        4 => BannerXs.Select(x => new Vector2(x, 160)),
        5 => [GongAt - new Vector2(0, 90)],
        _ => [],
    };

    // ---- Beats ------------------------------------------------------------
    public override void Effort(int beat)
    {
        if (Variant == 0) { Spar(beat); return; }
        Charge(beat);
    }

    private void Spar(int beat)
    {
        // Beat 2 is the closing beat; if the piece has failed, no punches are thrown on it.
        bool lastBeat = beat == 2;
        if (lastBeat && Failed) return;
        int row = 0;
        foreach ((CampMon a, CampMon? b, Vector2 home) in _pairs)
        {
            // Alternate who throws; a pair with someone missing just punches.
            CampMon attacker = b == null || beat % 2 == 0 ? a : b;
            // A lone fighter aims at the stored home spot where its prop stands.
            Vector2 foe = attacker == a ? b?.Position ?? home : a.Position;
            int facing = Facing(attacker, foe);
            // Impact point is the midpoint between the two, raised by half the attacker's height.
            Vector2 hit = (attacker.Position + foe) / 2 - new Vector2(0, attacker.Height * 0.5f);
            CampMon? defender = attacker == a ? b : a;
            int combo = Combo;
            for (int i = 0; i < combo; i++)
            {
                // A C# for loop shares one variable across iterations, so the lambdas below need
                // their own copy of i.
                int blow = i;
                // Only the last blow of the closing beat is the big finishing hit.
                bool wind = lastBeat && blow == combo - 1;
                // Pitch rises with beat, pair and blow; beat 1, first pair, second blow gives 0.9
                // + 0.1 + 0 + 0.08 = 1.08.
                float pitch = 0.9f + 0.1f * beat + 0.05f * row + 0.08f * blow;
                // Blows in a combo start 0.13 s apart.
                Host.After(blow * 0.13, () => attacker.Play(facing,
                    wind ? ["Strike", "Attack"]
                    : blow % 2 == 1 ? ["QuickStrike", "Double", "Attack"] : ["Attack"]));
                // Each pair's impacts land 0.04 s after the previous pair's, so pairs do not
                // strike at the same moment.
                Host.After(0.16 + 0.04 * row + blow * 0.13, () =>
                {
                    CampSound.Sfx(wind ? "DUN_Close_Combat"
                        : beat == 1 || blow > 0 ? "DUN_Double_Kick" : "DUN_Punch", pitch,
                        wind ? -2 : -4, 0.04);
                    // Sparks rise 10 units per blow, and their count grows with Level: at level 4
                    // a normal hit gives (int)(8 × 1.6) = 12 and the finisher (int)(16 × 1.6) =
                    // 25.
                    Host.Burst(Host.ToScreen(hit + new Vector2(0, -10 * blow)),
                        (int)((wind ? 16 : 8) * (1 + 0.15f * Level)),
                        new Color("ffe27a"), 1);
                    Host.Shake(wind ? 10 : 5);
                    if (defender != null)
                    {
                        // The defender's position is read at impact, then pushed 16 units straight
                        // away from the attacker in 0.06 s and eased back in 0.18 s.
                        Vector2 home = defender.Position;
                        Vector2 away = (defender.Position - attacker.Position).Normalized() * 16f;
                        Tween t = defender.CreateTween();
                        t.TweenMethod(Callable.From<float>(v =>
                            defender.Position = Grid(home + away * v)), 0f, 1f, 0.06);
                        t.TweenMethod(Callable.From<float>(v =>
                            defender.Position = Grid(home + away * v)), 1f, 0f, 0.18);
                    }
                });
            }
            // One row per pair, feeding the pitch and timing offsets above.
            row++;
        }
    }

    private void Charge(int beat)
    {
        foreach (Slab s in _slabs)
        {
            // Beats 0 and 1 build up with an aura; the strike and cracks come only on a later beat
            // that has not failed.
            if (beat < 2)
            {
                s.Who.Play(2, "Charge");
                Host.Aura(s.Who, CareerTheme.TypeColor(Host.TypeOf(s.Who)));
            }
            else if (!Failed)
            {
                s.Who.Play(2, "Attack", "Strike");
                Slab slab = s;          // capture the loop variable
                Host.After(0.14, () => slab.Crack = 1f);
            }
        }
        // One sound per beat for the whole wall, not one per slab.
        CampSound.Sfx(beat < 2 ? "DUN_Focus_Energy" : "DUN_Punch",
            1f + 0.1f * beat, -4f);
        Host.Shake(beat < 2 ? 3 : 8);
    }

    // ---- The day's finish -------------------------------------------------
    public override bool Payoff()
    {
        // The gong only rings once it is built, at Dress 5, sending two rings 0.18 s apart.
        if (Dress >= 5)
        {
            _gong = 1f;
            _gongRings.Add(0f);
            Host.After(0.18, () => _gongRings.Add(0f));
            CampSound.Sfx("DUN_Heal_Bell", 0.55f, -2f);
        }
        // Sparring has nothing more to do at the finish.
        if (Variant != 1) return false;
        CampSound.Sfx(Material == 2 ? "DUN_Bullet_Punch"
            : Material == 0 ? "DUN_Cut" : "DUN_Rock_Smash", Material == 0 ? 0.8f : 1f);
        if (Material != 1) CampSound.Sfx("DUN_Rock_Smash", 1.3f, -6f);
        // No shard colour is passed for the middle tier.
        Color? breath = Material == 0 ? new Color("b07a45")
            : Material == 2 ? new Color("a6b5ca") : null;
        foreach (Slab s in _slabs)
        {
            Slab slab = s;
            // Back easing overshoots, so Split briefly passes 1 before settling.
            Host.CreateTween().TweenMethod(Callable.From<float>(v => slab.Split = v),
                0f, 1f, 0.45).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            // Shard count follows stack height: four per layer.
            Host.Shards(Host.ToScreen(s.At - new Vector2(0, 40)), s.Layers * 4, breath);
        }
        // Both variants return false.
        return false;
    }

    public override void Fail()
    {
        // Sparring leaves everything as it is; slabs get a visible crack but stay whole.
        if (Variant != 1) return;       // sparring keeps its place
        foreach (Slab s in _slabs) s.Crack = 0.3f;
    }

    public override void Process(float dt)
    {
        _t += dt;
        _gong = Mathf.MoveToward(_gong, 0f, dt * 0.8f);
        // Iterates backwards so RemoveAt does not skip the next ring.
        for (int i = _gongRings.Count - 1; i >= 0; i--)
        {
            _gongRings[i] += dt;
            if (_gongRings[i] > 1.2f) _gongRings.RemoveAt(i);
        }
    }

    // ---- The dojo ---------------------------------------------------------
    public override void DrawBack(CanvasItem c)
    {
        // Drawn back to front: mats, banners, gong, slabs, then the rear half of the ring.
        if (Dress >= 2) Mats(c);
        if (Dress >= 4) foreach (float bx in BannerXs) Banner(c, bx);
        if (Dress >= 5) Gong(c);
        foreach (Slab s in _slabs) DrawSlab(c, s, Material);
        if (Dress >= 3) Ring(c, true);
    }

    public override void DrawFront(CanvasItem c)
    {
        // The front poles and ropes go over the workers, so they appear to stand inside the ring.
        if (Dress >= 3) Ring(c, false);
    }

    private static void Mats(CanvasItem c)
    {
        PixelPen p = Pen(c);
        Color mat = new("d3c47c"), lit = new("e2d595"), line = new("5b4a2e");
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 6; col++)
            {
                // A 6 × 4 grid of 142 × 72 mats covering x 222 to 1074 and y 284 to 572.
                Rect2 m = new(222 + col * 142, 284 + row * 72, 142, 72);
                p.Box(m, mat);
                // Lighter strip along the top of each mat.
                p.Box(new Rect2(m.Position + new Vector2(10, 10), new Vector2(m.Size.X - 20, 8)), lit);
                StagePixels.Frame(p, m, line, 4);
            }
        }
    }

    private void Banner(CanvasItem c, float x)
    {
        PixelPen p = Pen(c);
        Vector2 stand = new(x, 262), top = stand - new Vector2(0, 190);
        StagePixels.Stroke(p, stand, top, new Color("4a3020"), 8);
        StagePixels.Stroke(p, top - new Vector2(34, 0), top + new Vector2(34, 0),
            new Color("4a3020"), 6);
        // The banner's x divided by 10, taken even or odd, picks which of the two colours is the
        // cloth and which the emblem.
        bool red = (int)x / 10 % 2 == 0;
        Color cloth = red ? new Color("d8324a") : new Color("f4efe6");
        Color sun = red ? new Color("f4efe6") : new Color("d8324a");
        const float w = 60;
        const float depth = 118;
        // The phase includes x so the banners do not flutter in step.
        float flutter = 5 * Mathf.Sin(StagePixels.Step(_t) * 2.4f + x);
        // Five points: two top corners, then the bottom edge with a notch 14 units up between its
        // two tips.
        Vector2[] pts = [
            top + new Vector2(-w / 2f, 4), top + new Vector2(w / 2, 4),
            top + new Vector2(w / 2 + flutter, depth),
            top + new Vector2(flutter, depth - 14f),
            top + new Vector2(-w / 2 + flutter, depth),
        ];
        StagePixels.Poly(p, pts, cloth);
        StagePixels.Strokes(StagePixels.Flat(p), pts, new Color(0, 0, 0, 0.25f),
            2, closed: true);
        // The emblem moves half as far as the hem, as if the cloth bends.
        Vector2 roundel = top + new Vector2(flutter * 0.5f, 50);
        p.Disc(roundel, 17, sun);
        StagePixels.Stroke(p, roundel - new Vector2(17, 0), roundel + new Vector2(17, 0),
            cloth, 4);
        p.Disc(roundel, 6, cloth);
        p.Disc(roundel, 3.5f, sun);
    }

    private void Gong(CanvasItem c)
    {
        PixelPen p = Pen(c);
        Color wood = new("5a3a22");
        // Upright frame and hanging cross rail.
        foreach (float ox in new[] { -78f, 78 })
        {
            StagePixels.Stroke(p, GongAt + new Vector2(ox, 0), GongAt + new Vector2(ox, -190),
                wood, 12);
        }
        StagePixels.Stroke(p, GongAt + new Vector2(-96, -186), GongAt + new Vector2(96, -186),
            wood, 14);
        StagePixels.Stroke(p, GongAt + new Vector2(-104, -196), GongAt + new Vector2(104, -196),
            new Color("2a1a10"), 6);

        Vector2 drum = GongAt + new Vector2(0, -96);
        foreach (float ox in new[] { -26f, 26 })
        {
            StagePixels.Stroke(p, GongAt + new Vector2(ox, -182),
                drum + new Vector2(ox * 0.7f, -50f), new Color("c8a060"), 3);
        }
        // Only the width wobbles; with _gong at zero the scale is exactly 1.
        float s = 1 + 0.08f * _gong * Mathf.Sin(StagePixels.Step(_t) * 40);
        p.Oval(drum, new Vector2(58 * s, 58), new Color("7a5418"));
        p.Oval(drum, new Vector2(52 * s, 52), new Color("c99a3a"));
        p.Oval(drum + new Vector2(-6, -6), new Vector2(34 * s, 34), new Color("e6c065"));
        p.Oval(drum, new Vector2(16 * s, 16), new Color("a87a28"));
        // Glow fades together with _gong.
        if (_gong > 0) p.Disc(drum, 70, new Color(1, 0.9f, 0.5f, 0.35f * _gong));
        foreach (float age in _gongRings)
        {
            // u runs from 0 to 1 over the ring's 1.2 s life; the ellipse grows from 60 to 440 by
            // 60 to 320 while fading and thinning from 8 to 2.
            float u = StagePixels.Step(age) / 1.2f;
            p.Ring(drum, new Vector2(60 + 380 * u, 60 + 260 * u),
                new Color(1, 0.88f, 0.5f, 0.7f * (1 - u)),
                StagePixels.Px(p, 6 * (1 - u) + 2));
        }
    }

    private static void DrawSlab(CanvasItem c, Slab s, int material)
    {
        // Slabs draw at one and a half times the work's scale.
        Vector2 P(float x, float y) => s.At + new Vector2(x, y) * 1.5f;
        PixelPen p = Pen(c);
        Color post = new("8d8f9c");
        (Color face, Color edge) = material switch
        {
            0 => (new Color("d39a5e"), new Color("8a5a30")),
            2 => (new Color("b7c4d6"), new Color("5d6b80")),
            _ => (new Color("d6d8e2"), new Color("6d6f7c")),
        };
        PixelPen flat = StagePixels.Flat(p);
        // Flat shadow under the posts.
        flat.Oval(s.At, new Vector2(52, 8) * 1.5f, new Color(0, 0, 0, 0.22f));
        foreach (float ox in new[] { -26f, 26 })
        {
            p.Box(new Rect2(P(ox - 12, -26), new Vector2(24, 26) * 1.5f), post);
            p.Box(new Rect2(P(ox - 12, -26), new Vector2(24, 4) * 1.5f), new Color("c5c7d2"));
        }
        // Each layer sits 12 units above the last, 18 pixels after the 1.5 scale.
        for (int layer = 0; layer < s.Layers; layer++)
        {
            float y = -36 - layer * 12;
            // A slab is drawn whole until Payoff starts to split it.
            if (s.Split <= 0f)
            {
                p.Box(new Rect2(P(-44, y), new Vector2(88, 10) * 1.5f), face);
                p.Box(new Rect2(P(-44, y + 7), new Vector2(88, 3) * 1.5f), edge);
                if (material == 0)
                {
                    StagePixels.Stroke(p, P(-40, y + 3), P(30, y + 3), edge, 2);    // grain
                }
                if (material == 2)
                {
                    StagePixels.Stroke(flat, P(-42, y + 1.5f), P(42, y + 1.5f),
                        new Color(1, 1, 1, 0.7f), 2);
                    foreach (float rx in new[] { -38, 38 }) p.Dot(P(rx, y + 5), edge, StagePixels.Px(p, 4));
                }
                // Set by Charge's strike or by Fail.
                if (s.Crack > 0f)
                    StagePixels.Strokes(p, [P(-2, y), P(4, y + 4), P(-3, y + 7), P(2, y + 9)],
                        new Color("3b3d4a"), 3);
            }
            else
            {
                // Left and right halves; both drift outward and drop as Split grows, and higher
                // layers travel further.
                for (int side = -1; side <= 1; side += 2)
                {
                    // At Split 1, layer 0 drifts 20 and drops 30, putting each half's centre 42
                    // units from the middle, 63 pixels after scaling.
                    float drift = s.Split * (20 + layer * 6);
                    float drop = s.Split * (30 + layer * 4);
                    Vector2 centre = P(side * (22 + drift), y + 5 + drop);
                    float angle = side * s.Split * (0.5f + 0.1f * layer);
                    Vector2 across = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 1.5f;
                    // Perpendicular to the tilted long axis, giving each half its 10-unit
                    // thickness.
                    Vector2 up = new(-across.Y, across.X);
                    StagePixels.Poly(p, [
                        centre - across * 22 - up * 5, centre + across * 22 - up * 5,
                        centre + across * 22 + up * 5, centre - across * 22 + up * 5,
                    ], face);
                }
            }
        }
    }

    /// <summary>Four corners: red poles and two ropes. Drawn both sides of the
    /// mons so they step in and out of the square.</summary>
    private static void Ring(CanvasItem c, bool back)
    {
        PixelPen p = Pen(c);
        // n and s are the rear corners, w and e the front ones; ropes hang 40 and 74 above each
        // corner's base.
        Vector2 n = At(60, 100), s = At(372, 100), w = At(40, 196), e = At(392, 196);
        Color red = new("e8384f");
        Color rope = new("f4efe0");
        if (back)
        {
            // The back pass draws the rear posts, the two rear ropes and the single side ropes
            // that join rear corners to front ones.
            foreach (Vector2 pole in new[] { n, s })
            {
                StagePixels.Stroke(p, pole, pole - new Vector2(0, 90), red, 10);
            }
            for (int k = 0; k < 2; k++)
            {
                StagePixels.Stroke(p, n - new Vector2(0, 40 + 34 * k), s - new Vector2(0, 40 + 34 * k),
                    rope, 4);
            }
            StagePixels.Stroke(p, n - new Vector2(0, 40), w - new Vector2(0, 40), rope, 4);
            StagePixels.Stroke(p, s - new Vector2(0, 40), e - new Vector2(0, 40), rope, 4);
        }
        else
        {
            // The front pass draws the front posts and the two front ropes over the workers.
            foreach (Vector2 pole in new[] { w, e })
            {
                StagePixels.Stroke(p, pole, pole - new Vector2(0, 90), red, 10);
            }
            for (int k = 0; k < 2; k++)
            {
                StagePixels.Stroke(p, w - new Vector2(0, 40 + 34 * k), e - new Vector2(0, 40 + 34 * k),
                    rope, 4);
            }
        }
    }
}
