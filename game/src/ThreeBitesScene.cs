/*
 * Plays a two-part cutaway in Godot. In the close-up, an eclipse darkens the scene and jaws bite.
 * On a side-scrolling track, the racer's three timed bites land on a stone block, on itself or on
 * rival silhouettes, and then dawn sends it off. Load picks a Look by species, and that look's
 * texel, kind, bite times and dawn time drive the cue list, screen shakes, flashes and every
 * drawing method. Load must succeed before Bake, because Close scales by the look's texel. Bake
 * must run before any painting, because it sets the layout fields and bakes matching day and night
 * textures for both parts.
 */
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>Signature cutaway for the three-headed line. In the close-up an
/// eclipse falls and the jaws bite. On the track each bite lands on the
/// drum, on itself or on a rival, and the racer runs off at dawn.</summary>
public sealed class ThreeBitesScene : CutawayScene
{
    /// <summary>
    /// The texel size is also the divisor in Close(x). At texel 10 one layout unit is 0.8 pixels,
    /// so Close(40) is 32. At texel 6, Close(40) is 53.
    /// </summary>
    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(58, 18, 74);

    /// <summary>
    /// The cues are built from fixed timings, then the per-bite and per-kind extras are appended
    /// out of time order, so the list is sorted by At before it is returned.
    /// </summary>
    public override CutawayCue[] Cues
    {
        get
        {
            // The dawn cue is tied to the look's Ring, so it moves with it; for hydreigon, Ring
            // 2.30 puts it at 2.28. The final cue at 2.89 picks its sound by kind.
            var cues = new List<CutawayCue>
            {
                // The stare and the eclipse, then the cry before the bite.
                CutawayCue.Sound(0f, "DUN_Mean_Look", 0.5f),
                CutawayCue.Sound(0.46f, "DUN_Curse", 0.75f),
                CutawayCue.Cry(0.7f, Chomp),
                // The bite, the card sliding in, and the power-up.
                CutawayCue.Sound(Chomp, "DUN_Bullet_Punch", Chomp),
                CutawayCue.Sound(1.07f, "DUN_Shadow_Sneak", 0.4f),
                CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.45f),
                // Dawn breaks on the track.
                CutawayCue.Sound(_look.Ring - 0.02f, "DUN_Morning_Sun", 0.7f),
                // Then off.
                CutawayCue.Sound(2.89f, _look.Kind == Kind.Three ? "DUN_Dragon_Rush" : "DUN_Speed_Up", 0.7f),
            };
            // Each stage bite gets a sound 0.03 s before it lands. For deino, the drum bite at 1.4
            // gives a Rock_Smash at 1.37, and the Beside bite at 1.8 gives a punch at 1.77.
            foreach (var (at, target) in _look.Bites)
            {
                // Each bite: stone cracking on the drum, a punch otherwise.
                cues.Add(CutawayCue.Sound(at - 0.03f,
                    target == Target.Drum ? "DUN_Rock_Smash" : "DUN_Bullet_Punch", 0.85f));
                // A rival that is hit gets a second, lower thump.
                if (target is not (Target.Drum or Target.Self))
                {
                    // Only Back, Beside and Ahead reach this point. The thump comes 0.08 s after
                    // the bite, so deino's Beside bite at 1.8 adds one at 1.88.
                    cues.Add(CutawayCue.Sound(at + 0.08f, "DUN_Hit_Neutral", 0.6f));
                }
            }

            // The squabble in the close-up.
            if (_look.Kind == Kind.Squabble)
            {
                // This falls inside the 0.30 to 0.50 window in which PaintClose jitters the
                // two-headed racer.
                cues.Add(CutawayCue.Sound(0.32f, "DUN_Hit_Neutral", 0.5f));
            }
            // A second cry after the last bite of the three-headed one.
            if (_look.Kind == Kind.Three)
            {
                // This is the only cue added for Kind.Three beyond the shared list; it falls at
                // 2.0, after hydreigon's last bite at 1.88.
                cues.Add(CutawayCue.Cry(2.0f, 0.75f));
            }
            // List.Sort is not a stable sort, so cues that share the same At may come out in
            // either order.
            cues.Sort((a, b) => a.At.CompareTo(b.At));
            return cues.ToArray();
        }
    }

    /// <summary>
    /// This stays null until Load succeeds. Everything that reads it, including Close and therefore
    /// Bake, depends on that call having run first.
    /// </summary>
    private ThreeBitesScene.Look _look;

    /// <summary>
    /// In the draws below, frame 0 is placed above the bite point and frame 1 below it, and frames
    /// 2 to 4 are the falling chips. Load refuses to run when this sheet has no texture.
    /// </summary>
    private static readonly MoveSheet Jaws = new("PRAS-Bite");
    /// <summary>
    /// Keyed by species. Any other key makes Load fail. Each entry lists its three bites in rising
    /// time order. DrumAt reads Bites[0] as the drum bite, which holds for deino, the only look
    /// with a drum bite.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["deino"] = new Look(10, Kind.Blind, 12, 0,
            [(1.4f, Target.Drum), (1.8f, Target.Beside), (2.18f, Target.Ahead)], 2.46f),
        ["zweilous"] = new Look(8, Kind.Squabble, 12, 0,
            [(1.4f, Target.Self), (1.8f, Target.Back), (2.18f, Target.Ahead)], 2.46f),
        ["hydreigon"] = new Look(6, Kind.Three, 10, 10,
            [(1.44f, Target.Back), (1.66f, Target.Beside), (1.88f, Target.Ahead)], 2.30f),
    };

    /// <summary>
    /// Gives each rival target its x and height on the stage and the silhouette shape it draws
    /// with. Drum and Self have no entry: Victim returns before the lookup for Drum, and every
    /// caller skips Self.
    /// </summary>
    private static readonly Dictionary<Target, (float X, int H, int Step)> Rivals = new()
    {
        [Target.Back] = (40, 126, 0),
        [Target.Beside] = (196, 112, 2),
        [Target.Ahead] = (252, 121, 1),
    };

    /// <summary>
    /// Texel scales the close layout through Close. Fps drives Frame. Fly, when above zero, makes
    /// the racer hover in both parts. Ring is the time dawn breaks on the track.
    /// </summary>
    private sealed record Look(
        int Texel,
        Kind Kind,
        float Fps,
        float Fly, // height it hovers above the ground
        (float At, Target Bites)[] Bites,
        float Ring); // when dawn breaks on the track

    /// <summary>
    /// Blind adds the drum on the track and head flashes in the close-up. Squabble adds jitter and
    /// the Bicker burst. Three adds a second cry and a different departure sound.
    /// </summary>
    private enum Kind
    {
        Blind,
        Squabble,
        Three,
    }

    /// <summary>
    /// Drum and Self are bites that hit no rival. The other three each name a lane position in
    /// Rivals.
    /// </summary>
    private enum Target
    {
        Drum,
        Self,
        Back,
        Beside,
        Ahead,
    }

    // Sandstone ruins under a day sky, and the same ruins at eclipse-night
    // with a sunset rim.
    private static readonly Color[] SkyDay =
    [
        SignatureArt.Rgb(64, 120, 210), SignatureArt.Rgb(104, 160, 228),
        SignatureArt.Rgb(156, 196, 236), SignatureArt.Rgb(204, 222, 238),
    ];
    /// <summary>
    /// The night sky has six stops against the day sky's four, so its lowest stops carry the sunset
    /// rim down to the horizon.
    /// </summary>
    private static readonly Color[] SkyDark =
    [
        SignatureArt.Rgb(8, 8, 28), SignatureArt.Rgb(16, 14, 46),
        SignatureArt.Rgb(34, 24, 70), SignatureArt.Rgb(76, 40, 92),
        SignatureArt.Rgb(156, 72, 88), SignatureArt.Rgb(236, 136, 86),
    ];
    /// <summary>
    /// Each day colour here pairs with a dark one below. The bakes choose between them with the
    /// dark flag, while the track drawing blends them by the Day factor.
    /// </summary>
    private static readonly Color StoneDay = SignatureArt.Rgb(212, 188, 150);
    private static readonly Color StoneShadeDay = SignatureArt.Rgb(152, 126, 108);
    private static readonly Color JointDay = SignatureArt.Rgb(118, 98, 88);
    private static readonly Color FarDay = SignatureArt.Rgb(140, 152, 186);
    private static readonly Color StoneDark = SignatureArt.Rgb(48, 42, 70);
    private static readonly Color StoneShadeDark = SignatureArt.Rgb(28, 24, 44);
    private static readonly Color JointDark = SignatureArt.Rgb(18, 16, 30);
    private static readonly Color FarDark = SignatureArt.Rgb(34, 22, 50);
    private static readonly Color Rim = SignatureArt.Rgb(214, 116, 92);

    /// <summary>
    /// Tints the twinkling stars in both the close-up and the stage sky.
    /// </summary>
    private static readonly Color Cold = SignatureArt.Rgb(150, 160, 214);
    /// <summary>
    /// Shape, ShapeRim and ShapeTop colour the rival silhouettes at night; by day they are mixed
    /// toward duller greys.
    /// </summary>
    private static readonly Color Shape = SignatureArt.Rgb(16, 14, 28);
    private static readonly Color ShapeRim = SignatureArt.Rgb(236, 142, 96);
    private static readonly Color ShapeTop = SignatureArt.Rgb(120, 126, 186);
    private static readonly Color Corona = SignatureArt.Rgb(226, 234, 255);
    private static readonly Color CoronaBlue = SignatureArt.Rgb(150, 170, 236);
    /// <summary>
    /// The moon disc drawn over the corona, which hides the inner ends of the rays.
    /// </summary>
    private static readonly Color Moon = SignatureArt.Rgb(6, 6, 18);
    private static readonly Color Sun = SignatureArt.Rgb(255, 250, 222);

    /// <summary>
    /// Draws the track's sun at a fixed offset from the layout origin. It stays an eclipse corona
    /// until 0.06 s past dawn, and then becomes a sun that the moon slowly uncovers.
    /// </summary>
    private void Sky2(PixelPen pen, float t, float day)
    {
        var sun2 = (Vector2)_o2 + new Vector2(238, 34);
        float into = t - _look.Ring;
        // Until dawn, the corona; just before it, a bright flare on the rim.
        if (into < 0.06f)
        {
            Corona1(pen, sun2, 9, t);
            if (into > -0.12f)
            {
                // The spike sits on the rim at -0.9 radians, up and to the right. The flare grows
                // from 0 to 1 across the last 0.12 s before Ring: at 0.06 s before Ring its disc
                // has radius 3, alpha 0.75, and rays reaching 23 pixels.
                var spike = (sun2 + Vector2.FromAngle(-0.9f) * 9).Floor();
                float grow = Mathf.Clamp((into + 0.12f) / 0.12f, 0f, 1f);
                pen.Disc(spike, 1 + 4 * grow, Colors.White with { A = 0.5f + 0.5f * grow });
                // Four rays at right angles, tilted 0.2 radians. Each is drawn through the spike
                // to both sides, so the flare shows eight arms.
                for (int i = 0; i < 4; i++)
                {
                    var reach = Vector2.FromAngle(i * Mathf.Pi / 2f + 0.2f) * (8 + 30 * grow);
                    pen.Line(spike - reach, spike + reach, Colors.White with { A = 0.8f }, 1);
                }
            }
            return;
        }

        // After the break the moon slides off the sun.
        float out_ = Mathf.Clamp(into / 0.6f, 0f, 1f);
        // Over 0.6 s the moon's centre moves from (-2.25, 2.7) to (-7.65, 7.2) relative to the
        // sun, uncovering it down and to the left. The glare rises with daylight from 0.2 to 1.
        var bitten = sun2 + new Vector2(-2.25f - 5.4f * out_, 2.7f + 4.5f * out_);
        Bitten(pen, sun2, 9, bitten, 0.2f + 0.8f * day);
    }

    /// <summary>
    /// Returns the time of the first bite aimed at the target, or false with when set to 0 if the
    /// look never bites it. This overload takes a Target and is distinct from the static drawing
    /// Bitten.
    /// </summary>
    private bool Bitten(Target target, out float when)
    {
        foreach (var (at, bit) in _look.Bites)
        {
            if (bit == target) { when = at; return true; }
        }
        when = 0;
        return false;
    }

    /// <summary>
    /// Places the block so its base is at x 148 exactly when the first bite lands, and scrolls it
    /// left at the ground's speed from Along. With Speed 170, the block sits at x 182 when t is 0.2
    /// s before the bite.
    /// </summary>
    private Vector2 DrumAt(float t)
    {
        float at = _look.Bites[0].At;
        float x = 148 - (Along(t) - Along(at));
        return (Vector2)_o2 + new Vector2(x, Lane + 1);
    }

    /// <summary>The stone block on the track that gets bitten, cracking and
    /// shedding chips.</summary>
    private void Drum(PixelPen pen, CanvasItem c, float t)
    {
        // The block is 24 pixels wide, so it is skipped only once it is fully off screen, with
        // margin to spare.
        var m = DrumAt(t).Floor();
        if (m.X < -30 || m.X > _width2 + 30) return;
        float day = Day(t);
        var stone = SignatureArt.Mix(StoneDark, StoneDay, day);
        var shade = SignatureArt.Mix(StoneShadeDark, StoneShadeDay, day);
        // Body 24 by 14 pixels above the base. The bottom 3 rows are shaded, the top row is lit,
        // and an oval rounds the west end.
        pen.Box(new Rect2(m + new Vector2(-12, -14), new Vector2(24, 14)), stone);
        pen.Box(new Rect2(m + new Vector2(-12, -3), new Vector2(24, 3)), shade);
        pen.Box(new Rect2(m + new Vector2(-12, -14), new Vector2(24, 1)), SignatureArt.Mix(Rim, StoneDay, day));
        pen.Oval(m + new Vector2(-12, -7), new Vector2(3, 7), shade);
        // Jointing.
        for (int x = -8; x < 12; x += 4)
        {
            // Vertical joints at x -8, -4, 0, 4 and 8 from the centre.
            pen.Line(m + new Vector2(x, -13), m + new Vector2(x, -4), shade, 1);
        }

        float since = t - _look.Bites[0].At;
        // Before the first bite, the block is drawn whole.
        if (since <= 0) return;
        // The bite taken out of its west end.
        pen.Polygon(
        [
            m + new Vector2(-12, -12), m + new Vector2(-7, -9),
            m + new Vector2(-10, -7), m + new Vector2(-6, -4), m + new Vector2(-12, -2),
        ], SignatureArt.Mix(JointDark, JointDay, day));
        // For half a second after the bite, six chips fly out from the west end. Each has its own
        // start velocity, plus a fall of 160 times since squared. For i 0 at since 0.25, the
        // offset is (-7.5, -12.5) plus 10 down, giving (-7.5, -2.5).
        if (since < 0.5f)
        {
            for (int i = 0; i < 6; i++)
            {
                var start = new Vector2(-30 - i * 12, -50 + i * 9);
                pen.Box(new Rect2((m + new Vector2(-12, -8) + start * since + new Vector2(0, 160 * since * since)).Floor(), new Vector2(2, 2)),
                    i % 2 == 0 ? stone : SignatureArt.Mix(Rim, StoneDay, day));
            }
        }
    }

    /// <summary>
    /// Adds a one-pixel baseline drop. From 0.88 to 1.02, around Chomp, the parity of
    /// SignatureArt.Step(t, 30) decides whether x gets Jolt(1) and y Jolt(0) or the other way
    /// round, so the shake switches axis each step.
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        // A shake while the jaws bite.
        float along = t - Chomp;
        if (along is > -0.02f and < 0.12f)
        {
            int n = CutawayScene.Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 1 : 0);
            return new Vector2I(n, CutawayScene.Jolt(SignatureArt.Step(t, 30) % 2 != 0 ? 1 : 0) + 1);
        }
        return new Vector2I(0, 1);
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        // These match the size BakeClose gave both close textures, so regions copied from _dark1
        // line up pixel for pixel.
        int w = _v1.X + 2, h = _v1.Y + 2;
        var pen = CutawayScene.Pen(c);

        // Day underneath, night fading over it in steps.
        c.DrawTexture(_day1, Vector2.Zero);
        // Dimming gives 0 until t 0.325, then 0.25 until 0.5, then 0.5, so the night overlay never
        // goes past half before the sweep.
        float dim = Dimming(t);
        if (dim > 0)
        {
            c.DrawTexture(_dark1, Vector2.Zero, Colors.White with { A = dim });
        }

        // The sweep: a slanted edge crosses from the east and leaves the
        // night picture behind it, with a half-bright seam along the edge.
        float cut = t < SweepFrom ? _v1.X + Close(40) :
            Mathf.Lerp(_v1.X + Close(40), -Close(40), (t - SweepFrom) / 0.12f);
        // From SweepTo the edge is pinned at -Close(60) rather than left to the Lerp, which is not
        // clamped. At exactly SweepTo the Lerp gives -Close(40).
        if (t >= SweepTo)
        {
            cut = -Close(60);
        }
        // The per-row copy runs only once the edge has moved in from its starting place.
        if (cut < _v1.X + Close(40))
        {
            for (int y = 0; y < h; y++)
            {
                // The edge shifts half a pixel per row, so rows below the middle reach further
                // right. Everything right of the edge is copied from the night picture at full
                // strength, and the eight layout units to its left at half alpha. Source and
                // target rectangles are the same, so the night image stays aligned with the day
                // one.
                float edge = Mathf.Clamp(Mathf.Floor(cut + (y - h * 0.5f) * 0.5f), 0, w);
                float from = Mathf.Max(0, edge - Close(8));
                if (edge < w)
                {
                    c.DrawTextureRectRegion(_dark1,
                        new Rect2(edge, y, w - edge, 1), new Rect2(edge, y, w - edge, 1), default, false, true);
                }
                if (edge > from)
                {
                    c.DrawTextureRectRegion(_dark1,
                        new Rect2(from, y, edge - from, 1), new Rect2(from, y, edge - from, 1),
                        Colors.White with { A = 0.5f }, false, true);
                }
            }
        }

        // Night begins at 0.58, partway through the sweep, which runs from 0.5 to 0.62. From then
        // on the sun is a corona.
        bool night = t >= 0.58f;
        var sun = Close(108, 18);
        float sunR = Close(6);
        if (night)
        {
            // Twinkling stars, and the sun a ringed corona.
            foreach (var p in _stars1)
            {
                // Each star goes dark on one step in five. The time is offset by the star's x, so
                // the stars blink out of step with each other.
                if (SignatureArt.Step(t + p.X, 6) % 5 != 0)
                {
                    pen.Dot(p, SignatureArt.Mix(Cold, Colors.White, 0.5f));
                }
            }
            Corona1(pen, sun, sunR, t);
        }
        else
        {
            // Cover rises from 0 at CloseFrom to 1 after 0.51 s. The moon starts 2.1 radii right
            // and 0.4 up from the sun and slides onto it, while the glare fades with 1 - done.
            float done = Cover(t);
            var moon = sun + new Vector2(sunR * 2.1f, -sunR * 0.4f) * (1 - done);
            Bitten(pen, sun, sunR, moon, 1 - done);
        }

        // The racer, tinted as the night comes.
        int step = Frame(t);
        // Frame 0's bounds are used for every frame. The tint follows the stepped dim of 0 to 0.5
        // until night, then jumps to the full night colour.
        var box = Sprite.Bounds(0);
        var ceiling = Colors.White.Lerp(SignatureArt.Rgb(126, 118, 170), night ? 1f : Mathf.Max(dim, 0));
        var left = Close(72, 84);
        // A hovering racer is lifted by Close(Fly times 0.6), plus a rounded sine bob of up to
        // Close(2). A racer that does not fly stands on the point.
        float lift = _look.Fly > 0
            ? Close(_look.Fly * 0.6f) + Mathf.Round(Mathf.Sin(t * 4) * Close(2))
            : 0f;
        // The sprite is centred horizontally on the point, with the bottom of its bounds resting
        // there.
        var place = new Vector2(
            Mathf.Floor(left.X - box.GetCenter().X),
            Mathf.Floor(left.Y - box.End.Y - lift));
        bool flashA = false;
        float jolt = 0;
        // Kind.Three has no case, so it keeps no flash and no jolt.
        switch (_look.Kind)
        {
            // The blind one flashes and shakes its head.
            case Kind.Blind:
                // Flashes between 0.26 and 0.42 and again between 0.56 and 0.66. Between them,
                // from 0.42 to 0.5, one half sine shakes it up to Close(3) sideways.
                flashA = t > 0.26f && t < 0.42f || t > 0.56f && t < 0.66f;
                if (t > 0.42f && t < 0.5f)
                {
                    jolt = Close(3) * Mathf.Sin((t - 0.42f) / 0.08f * Mathf.Pi);
                }
                break;
            // The two heads quarrel, jittering side to side.
            case Kind.Squabble:
                if (t > 0.30f && t < 0.50f)
                {
                    // From 0.30 to 0.50 it flips between plus and minus Close(1) on each step at
                    // rate 20.
                    jolt = SignatureArt.Step(t, 20) % 2 == 0 ? Close(1) : -Close(1);
                }
                break;
        }
        if (!night)
        {
            // The ground shadow is drawn only by day. Its alpha of 0.5 falls with the dim, down to
            // 0.25 at half dim.
            var shadow = left + new Vector2(Close(4), 1);
            var half = new Vector2(box.Size.X * 0.4f, Close(3));
            pen.Oval(shadow, half, SignatureArt.Rgb(60, 50, 60) with { A = 0.5f * (1 - dim) });
        }
        // It is knocked back by the bite.
        float recoil = t > Chomp + 0.12f ? Close(4) * SignatureArt.EaseOut((t - Chomp - 0.12f) / 0.1f) : 0;
        // After Chomp + 0.12 the racer is pushed Close(4) right by the bite, eased in over the
        // first 0.1 s. The head shake and the recoil add together.
        Sprite.Draw(c, step, place + new Vector2(jolt + recoil, 0), ceiling, false, 0, int.MaxValue, flashA);
        // The burst window is 0.30 to 0.56, longer than the 0.30 to 0.50 jitter. Bicker's own
        // clock starts at 0, and its unit is kept at least one pixel.
        if (_look.Kind == Kind.Squabble && t > 0.30f && t < 0.56f)
        {
            Bicker(pen, t - 0.30f, place + new Vector2(jolt, 0), box, Mathf.Max(1, Close(1)));
        }

        // The jaws close from above and below; on the bite three chips fall
        // out between them.
        if (t > Chomp - 0.1f)
        {
            // The jaws start Close(40) above and below the frame centre 0.1 s before Chomp and
            // ease together, meeting exactly at Chomp.
            float bite = SignatureArt.EaseIn(Mathf.Clamp((t - (Chomp - 0.1f)) / 0.1f, 0f, 1f));
            var gap = new Vector2(w / 2f, h * 0.5f);
            float take = Close(40) * (1 - bite);
            Jaws.Draw(c, 0, (gap - new Vector2(0, take)).Floor(), 48, false, 0, 96, Colors.White);
            Jaws.Draw(c, 1, (gap + new Vector2(0, take)).Floor(), 48, false, 0, 96, Colors.White);
            // For 0.28 s after the bite, the three chips sit Close(18) apart and fall Close(6)
            // times 40 pixels a second.
            if (t > Chomp && t < Chomp + 0.28f)
            {
                for (int i = 2; i <= 4; i++)
                {
                    Jaws.Draw(c, i, (gap + new Vector2((i - 3) * Close(18), Close(6) * (t - Chomp) * 40)).Floor(),
                        48, false, 0, 96, null);
                }
            }
        }
    }

    /// <summary>
    /// Rasterises a square of side 4.6 r around the sun, testing each pixel centre. Pixels beyond
    /// the glow or under the moon are skipped, and the moon is taken to have the sun's radius plus
    /// 0.3. Inside r the sun is opaque; the glow is glare times 0.45 out to 1.5 r and glare times
    /// 0.2 beyond. With r 9, a pixel 12 away gets glare times 0.45.
    /// </summary>
    private static void Bitten(PixelPen pen, Vector2 sun, float r, Vector2 moon, float glare)
    {
        float glow = r * 2.3f;
        for (int y = (int)(sun.Y - glow); y <= (int)(sun.Y + glow); y++)
        {
            for (int x = (int)(sun.X - glow); x <= (int)(sun.X + glow); x++)
            {
                var q = new Vector2(x + 0.5f, y + 0.5f);
                float dist = q.DistanceTo(sun);
                if (dist > glow || q.DistanceTo(moon) <= r + 0.3f) continue;
                var g = dist <= r
                    ? Sun
                    : Sun with { A = glare * (dist <= r * 1.5f ? 0.45f : 0.2f) };
                pen.Dot(new Vector2(x, y), g);
            }
        }
    }

    /// <summary>
    /// Two soft discs, then ten rays spaced 36 degrees apart. Odd rays are turned a further 0.12
    /// radians, and their reach cycles 1.6, 2.3 and 3.0 radii by i mod 3, with a 0.15 r shimmer
    /// over time. The white ring and dark disc go on last so the rays seem to come from behind the
    /// moon.
    /// </summary>
    private static void Corona1(PixelPen pen, Vector2 at, float r, float t)
    {
        pen.Disc(at, r * 2.6f, CoronaBlue with { A = 0.18f });
        pen.Disc(at, r * 1.8f, Corona with { A = 0.3f });
        for (int i = 0; i < 10; i++)
        {
            float a = i * Mathf.Pi * 2 / 10 + 0.3f + (i % 2) * 0.12f;
            float reach = r * (1.6f + (i % 3) * 0.7f + 0.15f * Mathf.Sin(t * 3 + i));
            var root = (at + Vector2.FromAngle(a) * r).Floor();
            var tip = (at + Vector2.FromAngle(a) * reach).Floor();
            pen.Line(root, tip, Corona with { A = 0.55f });
        }
        pen.Ring(at, r + 1, Colors.White);
        pen.Disc(at, r, Moon);
        // Two red glints on the rim.
        pen.Dot((at + Vector2.FromAngle(-0.6f) * (r + 1)).Floor(), SignatureArt.Rgb(255, 90, 110), 2);
        pen.Dot((at + Vector2.FromAngle(2.3f) * (r + 1)).Floor(), SignatureArt.Rgb(255, 120, 130), 1);
    }

    /// <summary>A squabble over the sprite: a flickering burst, flying
    /// specks and two anger marks.</summary>
    private static void Bicker(PixelPen pen, float u, Vector2 at, Rect2 box, int unit)
    {
        // Marks a point halfway across and a fifth of the way down the sprite's bounds, relative
        // to where the sprite is drawn.
        var sky = (at + new Vector2(box.Position.X + box.Size.X * 0.5f, box.Position.Y + box.Size.Y * 0.2f)).Floor();
        // The burst, on two beats of three.
        if (SignatureArt.Step(u, 12) % 3 != 2)
        {
            // The burst is skipped on every third step at rate 12. Its size alternates between 3
            // and 5 units.
            pen.Sparkle(sky, unit * (3 + (SignatureArt.Step(u, 12) % 2) * 2),
                Colors.White, SignatureArt.Rgb(255, 236, 140), SignatureArt.Rgb(255, 160, 80));
        }
        // Three specks thrown up and falling back.
        for (int k = 0; k < 3; k++)
        {
            // Each speck loops every 0.25 s, with the loops staggered by CloseFrom. At unit 1 and
            // age 0.25, a speck is 3.5 pixels out to its side and 2.5 up: 10 up, less 7.5 of fall.
            float age = Mathf.PosMod(u - k * CloseFrom, 0.25f);
            var drift = sky + new Vector2((k - 1) * unit * 14 * age * 4, -unit * 10 * age * 4 + unit * 30 * age * age * 4);
            pen.Box(new Rect2(drift.Floor(), new Vector2(unit, unit * 2)), Colors.White);
        }
        // Shown on alternate steps at rate 10. The four strokes around each mark point outward,
        // one along each axis, set off to form a pinwheel.
        if (SignatureArt.Step(u, 10) % 2 == 0)
        {
            // The anger marks, blinking.
            foreach (var at2 in new[]
            {
                at + new Vector2(box.Position.X + box.Size.X * 0.22f, box.Position.Y + unit),
                at + new Vector2(box.Position.X + box.Size.X * 0.74f, box.Position.Y),
            })
            {
                var p = at2.Floor();
                int s = unit, l = unit * 3;
                pen.Line(p + new Vector2(-l, -s), p + new Vector2(-s, -s), SignatureArt.Rgb(255, 72, 72), unit);
                pen.Line(p + new Vector2(s, -l), p + new Vector2(s, -s), SignatureArt.Rgb(255, 72, 72), unit);
                pen.Line(p + new Vector2(l, s), p + new Vector2(s, s), SignatureArt.Rgb(255, 72, 72), unit);
                pen.Line(p + new Vector2(-s, l), p + new Vector2(-s, s), SignatureArt.Rgb(255, 72, 72), unit);
            }
        }
    }

    protected override bool Load()
    {
        // Fails for any species missing from Looks or when the jaw sheet has no texture. In that
        // case _look stays unset, and nothing that reads it may run.
        if (!Looks.TryGetValue(Species, out Look? look) || Jaws.Sheet is null) return false;
        _look = look;
        return true;
    }

    /// <summary>
    /// The close-up's sweep window and bite time, in seconds from the start.
    /// </summary>
    private const float SweepFrom = 0.5f;
    private const float SweepTo = 0.62f;
    private const float Chomp = 0.9f;
    /// <summary>
    /// Horizon, Lane and RacerX are pixel offsets from the stage origin. Speed is the ground scroll
    /// in pixels per second. Period is the width at which Row wraps the ground, equal to the
    /// 640-pixel strips baked in BakeStage.
    /// </summary>
    private const int Horizon = 104;
    private const int Lane = 124;
    private const int Behind = 112;
    private const int RacerX = 118;
    private const float Speed = 170;
    private const float Period = 640;

    /// <summary>
    /// Star positions in close-view pixels, filled with a fixed seed in Bake.
    /// </summary>
    private Godot.Vector2[] _stars1 = System.Array.Empty<Godot.Vector2>();
    /// <summary>
    /// Holds CloseCells(cells). Both close textures are two pixels larger than this in each
    /// direction.
    /// </summary>
    private Vector2I _v1;
    private Vector2I _o2;
    private int _width2;
    private int _height2;
    /// <summary>
    /// The top-left of the 160 by 90 layout, centred in the close view. Close(x, y) adds it to
    /// every layout point.
    /// </summary>
    private Vector2 _c0;
    private ImageTexture _day1 = null!;
    private ImageTexture _dark1 = null!;
    private Godot.ImageTexture _skyDay2 = null!;
    private Godot.ImageTexture _skyDark2 = null!;
    private Godot.ImageTexture _farDay2 = null!;
    private Godot.ImageTexture _farDark2 = null!;
    private Godot.ImageTexture _midDay2 = null!;
    private Godot.ImageTexture _midDark2 = null!;
    private Godot.ImageTexture _groundDay2 = null!;
    private Godot.ImageTexture _groundDark2 = null!;

    /// <summary>A point of the 160×90 close layout, in close-view pixels.</summary>
    private Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));
    /// <summary>
    /// Rounds layout units times 8 over the texel. Texel 8 maps units one to one, and at texel 10,
    /// Close(14) is 11.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8 / _look.Texel);
    private int Frame(float t) => SignatureArt.Step(t, _look.Fps);

    /// <summary>
    /// _v1 must be set before _c0, and both before the close bakes, because Close(x, y) reads _c0.
    /// Every random source uses a fixed seed, so the day and dark bakes draw identical shapes and
    /// the sweep can swap one for the other without a seam.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _c0 = new Vector2(
            Mathf.Floor((_v1.X + 2 - Close(160)) / 2f),
            Mathf.Floor((_v1.Y + 2 - Close(90)) / 2f));
        _day1 = BakeClose(false);
        _dark1 = BakeClose(true);
        var rnd = new System.Random(71);
        _stars1 = new Vector2[30];
        for (int i = 0; i < _stars1.Length; i++)
        {
            // The stars fall in the upper part of the close view, down to layout row 50 plus the
            // top offset.
            _stars1[i] = new Vector2(rnd.Next(_v1.X + 2), rnd.Next((int)Close(0, 50).Y));
        }

        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        (_skyDay2, _farDay2, _midDay2, _groundDay2) = BakeStage(false);
        (_skyDark2, _farDark2, _midDark2, _groundDark2) = BakeStage(true);
    }

    private ImageTexture BakeClose(bool dark)
    {
        int w = _v1.X + 2, h = _v1.Y + 2;
        var b = new SignatureArt.Bake(w, h);
        // Sky down to the horizon.
        int line = (int)Close(0, 60).Y;
        // The sky gradient runs through the horizon row at layout row 60.
        b.Gradient(0, line + 1, dark ? SkyDark : SkyDay);

        // A low range of far hills.
        var peak = dark ? FarDark : FarDay;
        // Hills step 10 to 24 layout units apart. Each is a trapezoid 14 to 34 units half-wide and
        // 2 to 7 tall. The seed is the same in both bakes, so night hills sit exactly on day
        // hills.
        var r = new System.Random(72);
        for (int x = 0; x < w; x += Close(10) + r.Next(Close(14) + 1))
        {
            int half = Close(14) + r.Next(Close(20) + 1);
            int tall = Close(2) + r.Next(Close(5) + 1);
            b.Polygon([new Vector2(x - half, line + 1), new Vector2(x - half * 0.6f, line - tall),
                new Vector2(x + half * 0.6f, line - tall), new Vector2(x + half, line + 1)], peak);
        }

        // The paved ground and two ruined columns.
        Flagstones(b, line, h, dark, Close(1), 0, 73);
        var stone = dark ? StoneDark : StoneDay;
        var shade = dark ? StoneShadeDark : StoneShadeDay;
        Column(b, Close(4, 0).X, Close(22, 0).X, Close(0, 10).Y, Close(0, 72).Y, stone, shade, dark, 74, Close(1));
        Column(b, Close(140, 0).X, Close(156, 0).X, Close(0, 24).Y, Close(0, 68).Y, stone, shade, dark, 75, Close(1));

        // A broken arch at the east edge, and three fallen blocks.
        var arch = new List<Vector2>();
        // Nine points on the outer radius, from straight above the centre at layout (160, 52)
        // round 0.32 pi to the left. The inner radius then returns from the far end, closing the
        // arch band.
        for (int i = 0; i <= 8; i++)
        {
            float a = Mathf.Pi * (0.50f + 0.32f / 8 * i);
            arch.Add(Close(160, 52) + new Vector2(Mathf.Cos(a) * Close(30), -Mathf.Sin(a) * Close(30)));
        }
        for (int i = 8; i >= 0; i--)
        {
            float a = Mathf.Pi * (0.50f + 0.32f / 8 * i);
            arch.Add(Close(160, 52) + new Vector2(Mathf.Cos(a) * Close(22), -Mathf.Sin(a) * Close(22)));
        }
        b.Polygon(arch.ToArray(), shade);
        // The first nine points are the outer curve. Thickened by Close(2), they give a lit top
        // edge that is stone by day and rim at night.
        b.Polygon(Thick(arch.GetRange(0, 9).ToArray(), Close(2)), dark ? Rim : stone);
        // Each block is a shaded trapezoid at layout (kx, ky), bitX half-wide and bitR tall, with
        // a lighter strip across its top.
        foreach (var (kx, ky, bitX, bitR) in new[] { (34f, 80f, 9f, 5f), (118f, 76f, 7f, 4f), (150f, 86f, 12f, 6f) })
        {
            var q = Close(kx, ky);
            b.Polygon([q + new Vector2(-Close(bitX), 0), q + new Vector2(-Close(bitX) + Close(2), -Close(bitR)),
                q + new Vector2(Close(bitX) - Close(1), -Close(bitR)), q + new Vector2(Close(bitX), 0)], shade);
            b.Polygon([q + new Vector2(-Close(bitX) + Close(2), -Close(bitR)), q + new Vector2(Close(bitX) - Close(1), -Close(bitR)),
                q + new Vector2(Close(bitX) - Close(2), -Close(bitR) + Mathf.Max(1, Close(2))),
                q + new Vector2(-Close(bitX) + Close(3), -Close(bitR) + Mathf.Max(1, Close(2)))], dark ? Rim : stone);
        }

        return b.Texture();
    }

    /// <summary>A ruined column: a broken top edge, joints in vertical bands,
    /// light on the west side by day and a warm rim on the east by night.</summary>
    private static void Column(SignatureArt.Bake b, float x0, float x1, float top, float foot,
        Color stone, Color shade, bool dark, int seed, int unit)
    {
        // The outline runs along the base, across seven top points each dropped at random by up to
        // half the span, which gives a broken top, and back down the other side. The shade fill
        // goes down first, under the banded fill.
        var r = new System.Random(seed);
        float span = x1 - x0;
        var pts = new List<Vector2> { new(x0, foot) };
        for (int i = 0; i <= 6; i++)
        {
            pts.Add(new Vector2(x0 + span * i / 6, top + r.Next(Mathf.Max(1, (int)(span * 0.5f)))));
        }
        pts.Add(new Vector2(x1, foot));
        b.Polygon(pts.ToArray(), shade);

        for (int y = (int)top; y < (int)foot; y++)
        {
            for (int x = (int)x0; x < (int)x1; x++)
            {
                float across = (x - x0) / span;
                // Joint bands are max(2, 3 unit) pixels wide and alternate. By day the western 55
                // percent is lit; at night the eastern 18 percent is rim.
                bool joint = (int)((x - x0) / Mathf.Max(2, unit * 3)) % 2 == 1;
                Color c = dark
                    ? across > 0.82f ? Rim : (joint ? SignatureArt.Mix(StoneDark, StoneShadeDark, 0.5f) : StoneDark)
                    : across < 0.55f ? (joint ? SignatureArt.Mix(stone, shade, 0.25f) : stone) : (joint ? SignatureArt.Mix(shade, JointDay, 0.3f) : shade);
                // The fill loops over the full bounding box, so this test keeps it inside the
                // broken outline.
                if (InsidePoly(pts, new Vector2(x + 0.5f, y + 0.5f)))
                {
                    b.Put(x, y, c);
                }
            }
        }
        // The plinth, with a lit top edge.
        b.Polygon([new Vector2(x0 - unit * 2, foot), new Vector2(x0 - unit * 2, foot - unit * 3),
            new Vector2(x1 + unit * 2, foot - unit * 3), new Vector2(x1 + unit * 2, foot)],
            dark ? StoneShadeDark : shade);
        // The plinth overhangs two units on each side and is three units tall; its top unit gets
        // the lit colour.
        b.Polygon([new Vector2(x0 - unit * 2, foot - unit * 3), new Vector2(x1 + unit * 2, foot - unit * 3),
            new Vector2(x1 + unit * 2, foot - unit * 2), new Vector2(x0 - unit * 2, foot - unit * 2)],
            dark ? Rim : stone);
    }

    /// <summary>Turns a line into a band by walking it back a little lower.</summary>
    private static Vector2[] Thick(Vector2[] line, float width)
    {
        // The points come back in reverse, shifted down by the width, so the result is a closed
        // band. The nine arch points become an eighteen-point polygon.
        var pts = new List<Vector2>(line);
        for (int i = line.Length - 1; i >= 0; i--)
        {
            pts.Add(line[i] + new Vector2(0, width));
        }
        return pts.ToArray();
    }

    /// <summary>
    /// Even-odd ray test. Only edges that cross q's row are considered, so the division never hits
    /// equal Y values. Each crossing to the right of q flips the result.
    /// </summary>
    private static bool InsidePoly(List<Vector2> poly, Vector2 q)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            if ((poly[i].Y > q.Y) == (poly[j].Y > q.Y))
            {
                continue;
            }
            if (q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>Paving in courses that grow wider towards the bottom, each
    /// course's joints staggered, with the odd split slab.</summary>
    private static void Flagstones(SignatureArt.Bake b, int horizon, int bottom, bool dark, int unit, int shiftX, int seed)
    {
        var stone = dark ? StoneDark : StoneDay;
        var joint = dark ? JointDark : JointDay;
        // Courses start one row under the horizon. Each course is 1.32 times the last plus 0.4, so
        // with unit 2 they run 2, 3.04, 4.41 and so on. Each slab is 3.2 courses wide.
        float top = horizon + 1;
        float course = Mathf.Max(1, unit);
        int n = 0;
        while (top < bottom)
        {
            float next = top + course;
            float pitch = course * 3.2f;
            // Shifts the joints of course n by (37 n mod 11) elevenths of a slab, so neighbouring
            // courses do not line up.
            float stagger = n * 37 % 11 * pitch / 11f;
            for (int y = (int)top; y < (int)next && y < bottom; y++)
            {
                for (int x = 0; x < b.Width; x++)
                {
                    float across = (x + shiftX + stagger) % pitch;
                    var color = stone;
                    if (dark)
                    {
                        // The sunset glow on the nearest rows to the horizon.
                        color = SignatureArt.Mix(color, SignatureArt.Rgb(120, 66, 80),
                            Mathf.Round(Mathf.Clamp(1f - (y - horizon) / 22f / Mathf.Max(1, unit), 0f, 1f) * 3f) / 4f);
                    }
                    else if ((int)((x + shiftX + stagger) / pitch) % 3 == 1)
                    {
                        // By day, every third slab across a course is lighter.
                        color = SignatureArt.Mix(stone, SignatureArt.Rgb(196, 170, 138), 0.5f);
                    }
                    if (y == (int)top || across < 1f)
                    {
                        color = joint;
                    }
                    // A slab is split by a centre joint when its hashed index and course give more
                    // than 0.85. The joint skips the top two rows, which already hold the course
                    // joint.
                    if (SpeedFx.Hash((int)((x + shiftX + stagger) / pitch) * 13 + seed, n) > 0.85f
                        && Mathf.Abs(across - pitch * 0.5f) < 1f && y > top + 1f)
                    {
                        color = joint;
                    }
                    b.Put(x, y, color);
                }
            }
            top = next;
            course = course * 1.32f + 0.4f;
            n++;
        }
    }

    private (ImageTexture Sky, ImageTexture Far, ImageTexture Mid, ImageTexture Ground) BakeStage(bool dark)
    {
        // The sky and its stars are screen-wide and drawn once. The far hills, mid colonnade and
        // ground are 640-pixel strips that are tiled and scrolled.
        var o = _o2;
        int row0 = o.Y + Horizon;
        var sky = new SignatureArt.Bake(_width2, row0 + 2);
        sky.Gradient(0, row0 + 2, dark ? SkyDark : SkyDay);
        if (dark)
        {
            var rs = new System.Random(76);
            for (int i = 0; i < 70; i++)
            {
                int x = rs.Next(_width2);
                // Random stars stay at least 30 rows above the horizon row.
                int y = rs.Next(row0 - 30);
                sky.Put(x, y, i % 9 == 0 ? Colors.White : SignatureArt.Mix(Cold, Colors.White, 0.4f));
            }
            // One bright star.
            sky.Put(o.X + 60, o.Y + 22, Colors.White);
            sky.Put(o.X + 61, o.Y + 22, Colors.White);
            sky.Put(o.X + 60, o.Y + 23, Colors.White);
            sky.Put(o.X + 61, o.Y + 23, Colors.White);
        }

        // Far hills and three distant towers, wrapping at the strip's width.
        int wide = 640;
        var far = new SignatureArt.Bake(wide, row0 + 2);
        var peak = dark ? FarDark : FarDay;
        var rf = new System.Random(77);
        // Hills start 40 pixels before the strip and run 40 past it. PolygonWrap repeats any part
        // that spills over one edge at the other, so the tiled strip has no seam.
        for (int x = -40; x < wide + 40; x += 30 + rf.Next(40))
        {
            int half = 30 + rf.Next(50);
            int tall = 4 + rf.Next(10);
            PolygonWrap(far, [new Vector2(x - half, row0 + 2), new Vector2(x - half * 0.7f, row0 - tall),
                new Vector2(x + half * 0.6f, row0 - tall - 1), new Vector2(x + half, row0 + 2)], peak);
        }
        foreach (var (x, tall, thick) in new[] { (120, 58, 14), (420, 34, 10), (560, 22, 18) })
        {
            int top = row0 - tall;
            var pts = new List<Vector2> { new(x - thick / 2f, row0) };
            // Each tower seeds its jagged top with its own x.
            var rt = new System.Random(x);
            for (int i = 0; i <= 4; i++)
            {
                pts.Add(new Vector2(x - thick / 2f + thick * i / 4f, top + rt.Next(6)));
            }
            pts.Add(new Vector2(x + thick / 2f, row0));
            PolygonWrap(far, pts.ToArray(),
                SignatureArt.Mix(peak, dark ? SignatureArt.Rgb(10, 6, 20) : SignatureArt.Rgb(110, 122, 160), 0.5f));
            // Its windows, lit at night.
            for (int y = top + 8; y < row0 - 4; y += 7)
            {
                // One window every 7 rows, from 8 below the tower top to 4 above the horizon.
                far.Put(x, y, dark ? SignatureArt.Rgb(236, 136, 86) : SignatureArt.Rgb(170, 180, 206));
            }
        }

        // A colonnade along the track, every third column whole with a lintel.
        var mid = new SignatureArt.Bake(wide, row0 + 8);
        var rm = new System.Random(78);
        int foot = row0 + 4;
        // Columns stand 44 to 53 pixels apart. Only every third one (n mod 3 is 0) is whole with a
        // flat top at origin y + 30, and a lintel needs n also even, so one column in six. Broken
        // tops fall 40 to 75 below the origin.
        for (int x = 18, n = 0; x < wide; x += 44 + rm.Next(10), n++)
        {
            bool broken = n % 3 != 0;
            int top = broken ? o.Y + 40 + rm.Next(36) : o.Y + 30;
            ColumnSmall(mid, x, top, foot, broken, dark, 80 + n);
            if (!broken && n % 2 == 0)
            {
                for (int k = 0; k < 2; k++)
                {
                    // The first layer spans from top - 6 and the second covers it from top - 5, so
                    // the lit colour shows as a single row.
                    mid.Polygon([new Vector2(x - 8, top - 6 + k), new Vector2(x + 30, top - 6 + k),
                        new Vector2(x + 30, top - 2), new Vector2(x - 8, top - 2)],
                        dark ? k == 0 ? Rim : StoneShadeDark : k == 0 ? StoneDay : StoneShadeDay);
                }
            }
        }
        // A stylobate under the colonnade, with a lit top row just above it.
        mid.Polygon([new Vector2(0, foot - 2), new Vector2(wide, foot - 2),
            new Vector2(wide, foot + 4), new Vector2(0, foot + 4)], dark ? StoneShadeDark : StoneShadeDay);
        mid.Polygon([new Vector2(0, foot - 3), new Vector2(wide, foot - 3),
            new Vector2(wide, foot - 2), new Vector2(0, foot - 2)], dark ? Rim : StoneDay);

        var ground = new SignatureArt.Bake(wide, _height2 - row0 + 2);
        // The ground starts its paving at row 0. Row later maps screen row row0 + r to texture row
        // r.
        Flagstones(ground, 0, ground.Height, dark, 2, 0, 79);
        return (sky.Texture(), far.Texture(), mid.Texture(), ground.Texture());
    }

    /// <summary>A polygon drawn three times, one strip-width apart, so it
    /// wraps across the seam.</summary>
    private static void PolygonWrap(SignatureArt.Bake b, Vector2[] p, Color c)
    {
        // Copies shifted by one strip width left and right carry any part that crosses an edge
        // onto the opposite edge.
        b.Polygon(p, c);
        b.Polygon(System.Array.ConvertAll(p, v => v - new Vector2(b.Width, 0)), c);
        b.Polygon(System.Array.ConvertAll(p, v => v + new Vector2(b.Width, 0)), c);
    }

    private static void ColumnSmall(SignatureArt.Bake b, int x, int top, int foot, bool broken, bool dark, int seed)
    {
        // A column is 12 pixels wide. A broken column gets five jagged top points up to 6 below
        // the top; a whole one gets a flat top and a capital 3 pixels wider on each side.
        var r = new System.Random(seed);
        int width = 12;
        var pts = new List<Vector2> { new(x, foot) };
        if (broken)
        {
            for (int i = 0; i <= 4; i++)
            {
                pts.Add(new Vector2(x + width * i / 4f, top + r.Next(7)));
            }
        }
        else
        {
            pts.Add(new Vector2(x, top));
            pts.Add(new Vector2(x + width, top));
        }
        pts.Add(new Vector2(x + width, foot));
        for (int y = top - 8; y < foot; y++)
        {
            for (int px = x; px < x + width; px++)
            {
                if (InsidePoly(pts, new Vector2(px + 0.5f, y + 0.5f)))
                {
                    int across = px - x;
                    // By day the west 6 pixels are lit. At night the east 2 pixels are rim. Every
                    // third pixel across is a joint line.
                    var color = dark
                        ? across >= width - 2 ? Rim : across % 3 == 1 ? StoneShadeDark : StoneDark
                        : across < 6 ? (across % 3 == 1 ? SignatureArt.Mix(StoneDay, StoneShadeDay, 0.3f) : StoneDay)
                        : (across % 3 == 1 ? JointDay : StoneShadeDay);
                    b.Put(px, y, color);
                }
            }
        }
        if (!broken)
        {
            // The capital.
            b.Polygon([new Vector2(x - 3, top), new Vector2(x + width + 3, top),
                new Vector2(x + width + 2, top + 4), new Vector2(x - 2, top + 4)], dark ? StoneShadeDark : StoneShadeDay);
            b.Polygon([new Vector2(x - 3, top), new Vector2(x + width + 3, top),
                new Vector2(x + width + 3, top + 1), new Vector2(x - 3, top + 1)], dark ? Rim : StoneDay);
        }
    }

    /// <summary>How far the moon has slid over the sun.</summary>
    private static float Cover(float t) => Mathf.Clamp((t - CloseFrom) / 0.51f, 0, 1);

    /// <summary>Night over the close-up, in two steps up to half.</summary>
    private static float Dimming(float t) =>
        Mathf.Floor(Mathf.Clamp((t - 0.15f) / 0.35f, 0, 1) * 2) / 4;

    /// <summary>
    /// Scroll distance: a steady Speed from StageFrom, plus a squared speed-up starting 0.1 s after
    /// dawn. For hydreigon, with Ring 2.30, that adds 90 times 0.2 squared, or 3.6 pixels, at t
    /// 2.6.
    /// </summary>
    private float Along(float t) =>
        Speed * (t - StageFrom) + (t > _look.Ring + 0.1f ? 90 * (t - _look.Ring - 0.1f) * (t - _look.Ring - 0.1f) : 0);

    /// <summary>Daylight on the track after dawn, in quarter steps.</summary>
    private float Day(float t) =>
        Mathf.Floor(Mathf.Clamp((t - _look.Ring - 0.04f) / 0.4f, 0, 1) * 4) / 4;

    /// <summary>
    /// For 0.14 s after each bite, the stage shakes by Jolt(1) for a self-bite or Jolt(2)
    /// otherwise. Step parity flips x, and every third step drops y. The first bite still inside
    /// its window gives the result.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        foreach (var (at, target) in _look.Bites)
        {
            float into = t - at;
            if (into >= 0 && into < 0.14f)
            {
                int step = CutawayScene.Jolt(target == Target.Self ? 1 : 2);
                return new Vector2I(SignatureArt.Step(t, 30) % 2 == 0 ? step : -step, SignatureArt.Step(t, 30) % 3 == 0 ? step : 0);
            }
        }
        return Vector2I.Zero;
    }

    /// <summary>The name card slides in from the left with a small bounce
    /// and leaves to the right.</summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // The card starts screen width plus 60 to the left and eases in over 0.12 s. A 16-pixel
        // half-sine bounce follows over the next 0.12 s. From ExitFrom, a screen-width push eases
        // it off over 0.2 s.
        float into = t - CardFrom;
        return new Vector2(CutawayScene.Snap(-(screen.X + 60) * (1 - SignatureArt.EaseOut(into / 0.12f))
            + (into > 0.12f && into < 0.24f ? 16 * Mathf.Sin((into - 0.12f) / 0.12f * Mathf.Pi) : 0)
            + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), 0);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = CutawayScene.Pen(c);
        var o = _o2;
        // Along and Day are computed once per frame and shared by every layer and actor below.
        float along = Along(t);
        float day = Day(t);

        int row0 = o.Y + Horizon;

        // The sky, then the far and middle layers scrolling at their own rates.
        Layer(c, _skyDark2, _skyDay2, day, 0, 0, false);
        // The sun sits over the sky layer but under the far hills.
        Sky2(pen, t, day);
        Layer(c, _farDark2, _farDay2, day, along * 0.10f, 0, true);
        Layer(c, _midDark2, _midDay2, day, along * 0.42f, 0, true);

        // The ground row by row, each scrolling faster the nearer it is.
        for (int y = row0; y < _height2; y++)
        {
            // Relative to the lane row, plus 8 so the horizon still moves. With Lane 124 and
            // Horizon 104, the horizon row scrolls at 8/28 of Along, the lane row at exactly Along
            // (matching the drum), and rows below it faster.
            float nearness = (y - row0 + 8f) / (o.Y + Lane - row0 + 8f);
            int row = y - row0;
            float off = Mathf.PosMod(Mathf.Round(along * nearness), Period);
            Row(c, _groundDark2, _groundDay2, day, row, y, off);
        }

        // The stone block the blind one bites.
        if (_look.Kind == Kind.Blind)
        {
            // Only the Blind look has a drum bite to show.
            Drum(pen, c, t);
        }

        // The racer is tinted until the day comes back.
        var tone = Colors.White.Lerp(SignatureArt.Rgb(126, 118, 170), 1 - day);

        // The rival in the far lane, behind the racer.
        foreach (var target in new[] { Target.Beside })
        {
            // A rival appears only if this look bites its target. Deino has no Back bite, so no
            // rival runs in that lane.
            if (Bitten(target, out float at)) Rival(pen, c, t, target, at, day);
        }

        // Drawn between the two rival loops, so it covers the Beside rival and is covered by Back
        // and Ahead.
        Runner(c, pen, t, tone);

        // The rivals in the near lanes, in front of it.
        foreach (var target in new[] { Target.Back, Target.Ahead })
        {
            if (Bitten(target, out float at)) Rival(pen, c, t, target, at, day);
        }

        // The jaws snap shut on each bitten rival or the drum.
        foreach (var (at, bit) in _look.Bites)
        {
            float into = t - at;
            // Each pair of jaws shows from 0.1 s before a bite to 0.16 s after. A self-bite gets
            // none.
            if (into < -0.10f || into > 0.16f || bit == Target.Self) continue;
            // Taken at the bitten victim's current place, so the jaws follow a rival as it drops
            // back.
            var at2 = Victim(bit, t, at) + new Vector2(0, -2);
            // The jaws start 16 pixels apart and meet when the bite lands. The extra line above
            // them fades alpha from 1 to 0 between 0.06 and 0.16 s after.
            float half = SignatureArt.EaseIn(Mathf.Clamp((into + 0.1f) / 0.10f, 0, 1));
            float off = 16 * (1 - half);
            // They fade out shortly after closing.
            float dim = into > 0.06f ? 1 - (into - 0.06f) / 0.10f : 1;
            Jaws.Draw(c, 0, (at2 - new Vector2(0, off)).Floor(), 48, false, 0, 96,
                Colors.White with { A = dim });
            Jaws.Draw(c, 1, (at2 + new Vector2(0, off)).Floor(), 48, false, 0, 96,
                Colors.White with { A = dim });
        }
    }

    /// <summary>Draws a layer dark, with its day copy faded over it; tiled
    /// layers scroll and repeat across the width.</summary>
    private void Layer(CanvasItem c, Texture2D dark, Texture2D light, float day, float scroll, float y, bool tile)
    {
        // The dark copy always goes down at full strength. The day copy goes over it at alpha day,
        // and is skipped while day is 0.
        foreach (var (tex, amount) in new[] { (dark, 1f), (light, day) })
        {
            if (amount <= 0) continue;
            var tone = Colors.White with { A = amount };
            if (!tile)
            {
                c.DrawTexture(tex, new Vector2(0, y), tone);
                continue;
            }
            float wide = tex.GetWidth();
            // Tiling starts at minus the scroll wrapped to the texture width. A scroll of 700 on a
            // 640-wide strip starts at -60, and copies repeat until past the stage width.
            float x = -Mathf.PosMod(Mathf.Round(scroll), wide);
            for (; x < _width2; x += wide)
            {
                c.DrawTexture(tex, new Vector2(x, y), tone);
            }
        }
    }

    private void Row(CanvasItem c, Texture2D dark, Godot.Texture2D light, float day, int row, int y, float off)
    {
        // Rows below the ground texture's height are left undrawn.
        if (row >= dark.GetHeight()) return;
        foreach (var (tex, amount) in new[] { (dark, 1f), (light, day) })
        {
            if (amount <= 0) continue;
            var tone = Colors.White with { A = amount };
            // Copies the first span from column off to the end of the Period, then whole periods
            // from column 0. With off 600 and a stage 800 wide, that gives 40 pixels, then 640 at
            // x 40, then 120 at x 680. The texture must be Period wide.
            float wrap = Mathf.Min(_width2, Period - off);
            c.DrawTextureRectRegion(tex, new Rect2(0, y, wrap, 1), new Rect2(off, row, wrap, 1), tone, false, true);
            for (float x = wrap; x < _width2; x += Period)
            {
                c.DrawTextureRectRegion(tex, new Rect2(x, y, Mathf.Min(Period, _width2 - x), 1),
                    new Rect2(0, row, Mathf.Min(Period, _width2 - x), 1), tone, false, true);
            }
        }
    }

    /// <summary>Where a bite lands: the drum on its block, a rival in its
    /// lane, falling back once bitten.</summary>
    private Vector2 Victim(Target target, float t, float bitten = float.MaxValue)
    {
        // The drum's bite point is 6 pixels above the base of the block.
        if (target == Target.Drum) return DrumAt(t) + new Vector2(0, -6);
        var (wallX, h, step) = Rivals[target];
        // The default bitten of float.MaxValue makes since 0, so the rival keeps its lane until it
        // is bitten. Drop-back begins 0.06 s after the bite.
        float since = Mathf.Max(0, t - bitten - 0.06f);
        // Dropping back after the bite, faster and faster.
        float lag = 70 * since + 420 * since * since;
        // The running bob.
        float shake = Mathf.Abs(Mathf.Sin(t * 13 + wallX)) * 2f;
        return (Vector2)_o2 + new Vector2(wallX - lag, h - 13 - shake);
    }

    private void Rival(PixelPen pen, CanvasItem c, float t, Target target, float bitten, float day)
    {
        var mid = Victim(target, t, bitten).Floor();
        // Once it has fallen well behind the left edge, it is no longer drawn.
        if (mid.X < -60) return;
        int shape = Rivals[target].Step;
        float since = t - bitten;
        // Drawn all white for the first 0.06 s after the bite, matching the flash.
        bool white = since is >= 0 and < 0.06f;
        // It reels back once when bitten, and its gait slows.
        float reel = since > 0 && since < 0.30f ? -0.3f * Mathf.Sin(since / 0.30f * Mathf.Pi) : 0f;
        int gait = SignatureArt.Step(t + shape * 0.13f, since > 0.10f ? 8 : 14) % 2;
        var fill = white ? Colors.White : SignatureArt.Mix(Shape, SignatureArt.Rgb(74, 64, 78), day);
        // The rim outline is drawn one pixel lower and the highlight one up and left, both under
        // the fill, so only one-pixel edges show.
        foreach (var (off, color) in new[]
        {
            (new Vector2(0, 1), white ? Colors.White : SignatureArt.Mix(ShapeRim, SignatureArt.Rgb(74, 64, 78), day)),
            (new Vector2(-1, -1), white ? Colors.White : SignatureArt.Mix(ShapeTop, SignatureArt.Rgb(120, 110, 110), day)),
            (Vector2.Zero, fill),
        })
        {
            Silhouette(pen, mid + off, shape, gait, reel, color);
        }

        // The eye.
        if (!white)
        {
            // The eye is white before the bite and turns yellow from 0.06 s after it.
            pen.Dot((mid + EyeOf(shape)).Floor(), since > 0.06f ? SignatureArt.Rgb(255, 220, 120) : Colors.White);
        }

        // Dizzy stars circling its head.
        if (since > 0.08f && since < Chomp)
        {
            for (int i = 0; i < 3; i++)
            {
                var orbit = Vector2.FromAngle(t * 9 + i * Mathf.Pi * 2 / 3) * new Vector2(7, 2);
                var p = (mid + EyeOf(shape) + new Vector2(-2, -9) + orbit).Floor();
                pen.Sparkle(p, 1, SignatureArt.Rgb(255, 236, 140));
            }
        }
    }

    /// <summary>
    /// Each offset sits on the head drawn in Silhouette: shape 0's head at (16, -12), shape 2's at
    /// (9, -17), and shape 1's body disc.
    /// </summary>
    private static Vector2 EyeOf(int shape) => shape switch
    {
        0 => new Vector2(16, -13),
        1 => new Vector2(5, -6),
        _ => new Vector2(9, -16),
    };

    /// <summary>A rival's simple outline in one of three shapes.</summary>
    private static void Silhouette(PixelPen pen, Vector2 mid, int shape, int step, float reel, Color color)
    {
        // Reel moves only the head and ears. Step picks which legs are forward.
        var reelV = new Vector2(reel * 10, 0);
        switch (shape)
        {
            case 0: // bug
                pen.Oval(mid, new Vector2(12, 6), color);
                pen.Line(mid + new Vector2(8, -3), mid + new Vector2(14, -11) + reelV, color, 3);
                pen.Oval(mid + new Vector2(16, -12) + reelV, new Vector2(5, 3), color);
                pen.Line(mid + new Vector2(15, -14) + reelV, mid + new Vector2(11, -21) + reelV, color, 1);
                pen.Line(mid + new Vector2(17, -14) + reelV, mid + new Vector2(16, -21) + reelV, color, 1);
                pen.Line(mid + new Vector2(-11, -2), mid + new Vector2(-17, -6), color, 2);
                foreach (var (x, toward) in new[] { (-8f, 0), (-4, 1), (6, 1), (9, 0) })
                {
                    // The four legs carry alternating flags, so each step moves two legs forward
                    // and two back.
                    bool ahead = (toward + step) % 2 == 0;
                    pen.Line(mid + new Vector2(x, 4), mid + new Vector2(x + (ahead ? 4 : -3), 13), color, 2);
                }
                break;
            case 1: // hatchling
                pen.Disc(mid, 9, color);
                pen.Polygon([mid + new Vector2(-6, -6), mid + new Vector2(-8, -16) + reelV, mid + new Vector2(-2, -8)], color);
                pen.Polygon([mid + new Vector2(2, -8), mid + new Vector2(5, -17) + reelV, mid + new Vector2(7, -5)], color);
                pen.Line(mid + new Vector2(-3, 7), mid + new Vector2(step == 0 ? -6 : 0, 13), color, 3);
                pen.Line(mid + new Vector2(3, 7), mid + new Vector2(step == 0 ? 5 : 1, 13), color, 3);
                pen.Line(mid + new Vector2(7, 0), mid + new Vector2(12, step == 0 ? -2 : 3), color, 2);
                break;
            default: // stood
                pen.Oval(mid + new Vector2(0, -2), new Vector2(9, 6), color);
                pen.Line(mid + new Vector2(5, -5), mid + new Vector2(9, -15) + reelV, color, 2);
                pen.Oval(mid + new Vector2(9, -17) + reelV, new Vector2(3, 3), color);
                pen.Line(mid + new Vector2(11, -17) + reelV, mid + new Vector2(16, -16) + reelV, color, 1);
                pen.Line(mid + new Vector2(7, -20) + reelV, mid + new Vector2(4, -24) + reelV, color, 1);
                pen.Polygon([mid + new Vector2(-8, -4), mid + new Vector2(-16, -9), mid + new Vector2(-9, 1)], color);
                pen.Line(mid + new Vector2(-2, 3), mid + new Vector2(step == 0 ? -6 : 2, 13), color, 1);
                pen.Line(mid + new Vector2(2, 3), mid + new Vector2(step == 0 ? 5 : -1, 13), color, 1);
                break;
        }
    }

    /// <summary>The racer on the track: it runs or hovers in its lane, lunges
    /// at each bite and speeds off after dawn.</summary>
    private void Runner(CanvasItem c, PixelPen pen, float t, Color tone)
    {
        int step = Frame(t);
        var box = Sprite.Bounds(0);
        // Bobbing as it runs, or hovering if it flies.
        float wallX = RacerX;
        // The shadow below uses Lane, not the lifted height, so a hovering racer's shadow stays on
        // the ground.
        float wallY = Lane;
        if (_look.Fly > 0)
        {
            wallY -= _look.Fly + Mathf.Round(Mathf.Sin(t * 5) * 2);
        }
        else
        {
            wallY -= Mathf.Round(Mathf.Abs(Mathf.Sin(t * 12)) * 2);
        }
        bool flash = false;
        foreach (var (at, bit) in _look.Bites)
        {
            // Each bite's lunge runs from 0.1 s before to 0.16 s after it, peaking 0.03 s after.
            // For Ahead at 1.88 and t 1.91, into is 0.5 and the racer is 22 pixels forward.
            // Overlapping bites add together.
            float into = (t - at + 0.1f) / 0.26f;
            if (into <= 0 || into >= 1) continue;
            float dip = Mathf.Sin(into * Mathf.Pi);
            switch (bit)
            {
                case Target.Back:
                    wallX -= 16 * dip;
                    // On a Back bite the racer lunges backwards, flashing for most of the lunge.
                    flash = into < 0.85f;
                    break;
                case Target.Beside:
                    wallX += 10 * dip;
                    wallY -= 6 * dip;
                    break;
                case Target.Ahead:
                    wallX += 22 * dip;
                    break;
                case Target.Drum:
                    wallX += 8 * dip;
                    break;
                case Target.Self:
                    // A self-bite does not dip; it only jitters 2 pixels each way for the whole
                    // window.
                    wallX += (SignatureArt.Step(t, 24) % 2 == 0 ? 1 : -1) * 2;
                    break;
            }
        }

        // After dawn it speeds off to the right.
        {
            float leave = t - _look.Ring - 0.15f;
            if (leave > 0)
            {
                // From 0.15 s after dawn, the racer accelerates away at 50 pixels per second plus
                // 260 times leave squared.
                wallX += 50 * leave + 260 * leave * leave;
            }
        }
        var mid = (Vector2)_o2 + new Vector2(wallX, Lane);
        // Its shadow, then the sprite over it.
        {
            // The sprite is placed bottom-centre on the racer's possibly lifted position.
            var place = (Vector2)_o2 + new Vector2(wallX, wallY)
                - new Vector2(box.GetCenter().X, box.End.Y);
            var m = mid.Floor() + new Vector2(0, 1);
            var half = new Vector2(box.Size.X * 0.36f, 2);
            pen.Oval(m, half, SignatureArt.Rgb(10, 8, 18) with { A = 0.55f });
            Sprite.Draw(c, step, place.Floor(), tone, false, 0, int.MaxValue, flash);

            foreach (var (at, bit) in _look.Bites)
            {
                float into = t - at;
                // Biting itself, it squabbles.
                if (bit == Target.Self && into > -0.08f && into < 0.30f)
                {
                    // Bicker's clock starts at 0, 0.08 s before the self-bite, and runs until 0.30
                    // s after it.
                    Bicker(pen, into + 0.08f, place.Floor(), box, 1);
                }
                // A white flash on each landed bite.
                if (bit != Target.Self && into >= 0 && into < 0.05f)
                {
                    // For the first 0.05 s after each landed bite, a second white copy of the
                    // frame is drawn over the racer at alpha Bright(0.3).
                    Sprite.Draw(c, step, place.Floor(), Colors.White with
                    {
                        A = CutawayScene.Bright(0.3f)
                    }, true, 0, int.MaxValue, flash);
                }
            }
        }
    }

    /// <summary>
    /// The first window that matches wins: the close bite, then the sweep, then dawn, and lastly
    /// the 0.03 s flash of each landed bite.
    /// </summary>
    public override float Flash(float t)
    {
        // The bite in the close-up, then the sweep.
        if (t is >= Chomp and < 0.95f) return CutawayScene.Bright(0.6f);
        if (t is >= 0.60f and < 0.64f) return CutawayScene.Bright(0.12f);
        // Dawn: a white flash that fades.
        float over = t - _look.Ring;
        // The dawn flash fades linearly from 0.55 to 0 over 0.08 s.
        if (over is >= 0 and < 0.08f) return CutawayScene.Bright(0.55f * (1 - over / 0.08f));
        foreach (var (at, b) in _look.Bites)
        {
            if (b != Target.Self && t >= at && t < at + 0.03f) return CutawayScene.Bright(0.18f);
        }
        return 0;
    }
}
