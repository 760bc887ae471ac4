using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// Small vector motifs for move effects. Each motif names the piece that draws it, its colours,
/// how the move's body travels and what it leaves behind. Every piece is drawn twice: an inked
/// outline pass, then the flat pass over it.
public static partial class SignatureMotifs
{
    /// `at` is where the piece's centre lands, `s` its pixel radius, `turn` its rotation.
    public delegate void Piece(Pen pen, Vector2 at, float s, float turn, int seed);

    /// How the move's body acts when cast: `Stream` leaves toward the target, `Ground` is cast at
    /// the feet and stays, `Rise` leaves and floats upward, `Orbit` turns around its axis, `Pulse`
    /// stays on the caster and breathes its ring, `Face` is cast across the front of the target.
    public enum Flow { Stream, Ground, Rise, Orbit, Pulse, Face }

    /// A gesture carried on the body once cast: crackle, blaze or a ring, or `Afterimage` ghosting
    /// copies behind it.
    public enum Extra { None, Crackle, Blaze, Ring, Afterimage }

    /// <summary>
    /// What a motif keeps doing after the move lands, if anything.
    /// </summary>
    public enum Passive
    {
        /// <summary>
        /// Nothing stays once the move is over.
        /// </summary>
        None,
        /// Pinned on the target.
        Mark,
        /// A cloud over the target for its whole stay.
        Cloud,
        /// A gesture on the runner's own body while carrying it.
        Trail,
        /// Drawn along the ground underfoot.
        Feet,
        /// Washed over the body at low alpha.
        Glow,
        /// Flickered over the body in the motif.
        Flicker,
        /// The runner wears the motif over its own silhouette.
        Spines,
        /// Motifs rise off the runner.
        Rise,
    }

    /// One row of the vocabulary. `Trail` names the motif the move's beams carry in flight,
    /// `Caught` the motif a gripping beam pulls with.
    public sealed record Motif(
        Piece Piece,
        // The motif's own hue; null keeps the action's type colour.
        Color? Fill,
        Color Light,            // its sparks and glints
        Flow Flow,
        Extra Extra = Extra.None,
        string Trail = null,    // the beam flies in another motif
        string Caught = null,   // the gripping beam's motif
        bool Returns = false,   // body comes back along the track to the caster
        bool Aligned = false,   // beam starts in the body's own heading
        bool Back = false,      // body waits behind the target
        Passive Passive = Passive.None)
    {
        /// The motif named by Trail, or this one when there is none.
        public Motif TrailOf => Trail != null ? For(Trail) ?? this : this;
        /// <summary>
        /// Unlike TrailOf, this gives For's result as it is, with no fallback to this motif when
        /// the name is not in the table.
        /// </summary>
        public Motif CaughtOf => Caught != null ? For(Caught) : this;
        /// A clamping move's beams catch their target rather than pulling it their own way.
        public bool Clamps => Caught == "clamp";
    }

    /// <summary>
    /// Returns null for a name not in the table.
    /// </summary>
    public static Motif For(string name) => Table.GetValueOrDefault(name);

    /// Draw one motif: an inked pass, then the flat piece, at the given turn and size.
    public static void Draw(CanvasItem canvas, Motif m, Vector2 at, float s, float turn,
        int seed, Color type, float alpha = 1f, bool bold = false)
    {
        // Pieces under 2.5 px radius, or nearly invisible ones (alpha 0.05 or below), are skipped
        // outright.
        if (s < 2.5f || alpha <= 0.05f)
            return;
        // A motif with a null Fill takes the action's type colour.
        Color bodyC = m.Fill ?? type;
        // Bold doubles the ink rim from 2 px to 4 px.
        float w = bold ? 4f : 2f;
        // The ink pass must run before the flat pass, because the flat shapes are drawn over the
        // ink and hide all but its rim.
        m.Piece(new Pen(canvas, true, alpha, bodyC, m.Light, w), at, s, turn, seed);
        m.Piece(new Pen(canvas, false, alpha, bodyC, m.Light, w), at, s, turn, seed);
        // The flush draws whatever the two passes left queued before the next caller draws.
        Batch.Flush(canvas);
    }

    /// A handful of pieces drawn as one object: all the inked passes, then all the bodies, so the
    /// cloud reads as one puff.
    public static void DrawCloud(CanvasItem canvas, (Motif Motif, Vector2 At, float S, float Turn)[] pieces, Color type, float alpha = 1f)
    {
        if (alpha <= 0.05f)
            return;
        // Every piece's ink is drawn before any flat body. Overlapping pieces then hide each
        // other's inner outlines and read as one shape.
        for (int pass = 0; pass < 2; pass++)                // ink pass, then the flat pass
            for (int i = 0; i < pieces.Length; i++)
            {
                var (m, at, s, turn) = pieces[i];
                // Pieces too small to show are skipped one at a time, unlike in Draw, so the rest
                // of the cloud still draws.
                if (s < 2.5f)
                    continue;
                // The piece's index stands in as its seed, so seed-driven pieces vary across the
                // cloud but look the same from frame to frame.
                m.Piece(new Pen(canvas, pass == 0, alpha, m.Fill ?? type, m.Light, 2f), at, s, turn, i);
            }
        Batch.Flush(canvas);
    }
    /// <summary>
    /// A single batch shared by every draw in this class. Each Draw or DrawCloud flushes it before
    /// returning.
    /// </summary>
    private static readonly CircleBatch Batch = new();

    public static readonly Color Ink = new("181828");
    /// <summary>
    /// The three hues the tri star picks from by seed.
    /// </summary>
    private static readonly Color[] TriColors = { new("f08030"), new("98d8f8"), new("f8d030") }; // fire/ice/elec

    /// The motif vocabulary, by name.
    private static readonly Dictionary<string, Motif> Table = new()
    {
        ["bolt"]     = new(Bolt, new("f8d030"), new("fff8c0"), Flow.Stream, Extra.Crackle),
        ["wind"]     = new(Ribbon, null, Colors.White, Flow.Stream),
        ["streak"]   = new(Streak, new("f8f8ff"), new("a8d0f8"), Flow.Stream, Extra.Afterimage, Aligned: true),
        ["dust"]     = new(Puff, new("d8c0a0"), new("f0e4d0"), Flow.Ground),
        ["flame"]    = new(Flame, SignatureArt.Red, SignatureArt.Orange, Flow.Stream, Extra.Blaze),
        ["tri"]      = new(Tri, null, Colors.White, Flow.Orbit),
        ["shadow"]   = new(Wisp, new("584078"), new("a088c8"), Flow.Stream),
        ["splash"]   = new(Drop, new("6890f0"), new("c8e0ff"), Flow.Ground),
        ["dragon"]   = new(Flame, new("5038c8"), new("88a0f8"), Flow.Orbit),
        ["note"]     = new(Note, null, Colors.White, Flow.Rise, Caught: "zzz"),
        ["water"]    = new(Orb, new("3898f8"), new("a8e0ff"), Flow.Orbit, Extra.Ring),
        ["needle"]   = new(Pin, new("e0e0e8"), Colors.White, Flow.Stream, Aligned: true),
        ["zzz"]      = new(Zee, new("c8d8ff"), Colors.White, Flow.Rise, Trail: "streak"),
        ["psychic"]  = new(Rings, new("f85888"), new("ffc0d8"), Flow.Pulse),
        ["bone"]     = new(Bone, new("f0e8d8"), Colors.White, Flow.Orbit, Caught: "", Returns: true),
        ["blast"]    = new(Ember, SignatureArt.Orange, SignatureArt.Yellow, Flow.Stream),
        ["berry"]    = new(Berry, new("3870d8"), new("58b040"), Flow.Rise, Trail: "leek"),
        ["spike"]    = new(Spike, new("8878a0"), new("d0c8e8"), Flow.Stream, Aligned: true, Back: true),
        ["fireball"] = new(Fireball, SignatureArt.Orange, SignatureArt.Red, Flow.Stream, Caught: "flame", Aligned: true),
        ["pincer"]   = new(Jaw, new("d8d0c0"), new("f8f0e0"), Flow.Orbit, Caught: "clamp"),
        ["vine"]     = new(Vine, new("58a838"), new("98d870"), Flow.Stream),
        ["egg"]      = new(Shell, new("f8f0e0"), new("f8b8d0"), Flow.Stream, Trail: "pink"),
        ["spore"]    = new(Spores, new("e0a048"), new("f8d890"), Flow.Orbit),
        ["whisker"]  = new(Whiskers, Colors.White, Colors.White, Flow.Face),
        ["rock"]     = new(Rock, new("a89878"), new("d0c8a8"), Flow.Ground),
        ["heart"]    = new(Heart, new("f05878"), new("ffc0d0"), Flow.Rise),
        ["sand"]     = new(Grains, new("f0d080"), new("fff0b0"), Flow.Stream),
        ["sun"]      = new(Sun, new("f8d838"), new("fff8d0"), Flow.Stream, Trail: "beam", Passive: Passive.Rise),
        ["dig"]      = new(Clod, new("8c5c30"), new("c89058"), Flow.Ground),
        ["slash"]    = new(Crescent, new("f0f0f8"), Colors.White, Flow.Stream, Aligned: true),
        ["coin"]     = new(Coin, new("f8c030"), new("fff0a0"), Flow.Rise),
        ["wall"]     = new(Panel, new(0.78f, 0.95f, 1f, 0.5f), Colors.White, Flow.Face),
        ["tongue"]   = new(Tongue, new("e05070"), new("ffb0c0"), Flow.Face),
        ["copy"]     = new(Puff, new("c8a0e8"), new("f0e0ff"), Flow.Rise),
        ["anger"]    = new(Anger, new("e83838"), new("ff9090"), Flow.Rise, Passive: Passive.Mark),
        ["daze"]     = new(Query, new("f8e070"), Colors.White, Flow.Rise, Passive: Passive.Mark),
        ["eyes"]     = new(Eyes, Colors.White, new("303048"), Flow.Face, Passive: Passive.Mark),
        ["glare"]    = new(Glare, new("f8e048"), new("c02040"), Flow.Face, Passive: Passive.Mark),
        ["fist"]     = new(Fist, new("f0c8a0"), new("fff0e0"), Flow.Rise, Passive: Passive.Mark),
        ["gas"]      = new(Puff, new("a070c0"), new("d0b0e8"), Flow.Rise, Passive: Passive.Cloud),
        ["jelly"]    = new(Tentacle, new("6890f0"), new("f05050"), Flow.Stream, Passive: Passive.Trail),
        ["magnet"]   = new(Zap, new("f8e048"), new("88c8ff"), Flow.Ground, Passive: Passive.Feet),
        ["moon"]     = new(Moon, new("f8e8a0"), Colors.White, Flow.Rise, Passive: Passive.Feet),
        ["spines"]   = new(Spike, new("a058c0"), new("e0b8f0"), Flow.Stream, Passive: Passive.Spines, Aligned: true),
        ["pollen"]   = new(Spores, new("f8d848"), new("fff8c0"), Flow.Stream, Passive: Passive.Trail),
        ["scale"]    = new(Scale, new("e0e8f8"), Colors.White, Flow.Stream, Passive: Passive.Trail),
        ["snow"]     = new(Flake, new("c8ecff"), Colors.White, Flow.Rise, Passive: Passive.Feet),
        ["glitch"]   = new(Blocks, null, Colors.White, Flow.Face, Passive: Passive.Flicker),
        ["core"]     = new(Gem, new("e83048"), new("ffb0b8"), Flow.Face, Passive: Passive.Glow),
        ["rush"]     = new(Chevron, null, Colors.White, Flow.Stream),
        ["pass"]     = new(Arrow, null, Colors.White, Flow.Rise),
        ["heal"]     = new(Plus, null, Colors.White, Flow.Rise),
        ["terrain"]  = new(Ribbon, null, Colors.White, Flow.Orbit),
        ["contact"]  = new(Spike, null, Colors.White, Flow.Pulse, Aligned: true),
        ["aura"]     = new(Rings, null, Colors.White, Flow.Pulse),
        ["guard"]    = new(Crest, null, Colors.White, Flow.Face),
        ["focus"]    = new(Sparkle, null, Colors.White, Flow.Rise),
        ["power"]    = new(Pow, null, Colors.White, Flow.Face),
        ["pinch"]    = new(Bang, null, Colors.White, Flow.Rise),
        ["items"]    = new(Berry, null, new("58b040"), Flow.Rise),
        ["leek"]     = new(Streak, new("98d048"), new("e0f8b0"), Flow.Stream, Aligned: true),
        ["pink"]     = new(Streak, new("f8a0c8"), new("ffe0f0"), Flow.Stream, Aligned: true),
        ["fire"]     = new(Puff, SignatureArt.Orange, SignatureArt.Yellow, Flow.Rise),
        ["smoke"]    = new(Puff, new("74747e"), new("a8a8b4"), Flow.Rise),
        ["beam"]     = new(Streak, new("fff4a0"), Colors.White, Flow.Stream, Aligned: true),
        ["sparkle"]  = new(Sparkle, Colors.White, Colors.White, Flow.Rise),
        ["dust-cloud"] = new(Puff, new("ecd498"), new("fff4d8"), Flow.Ground),
    };

    /// A pen for one pass: the ink pass draws only rimmed marks, widened by the rim, in the ink
    /// colour; the flat pass draws every mark in its own colour.
    public readonly struct Pen
    {
        public readonly CanvasItem Canvas;
        public readonly bool Ink;
        public readonly float Alpha;
        public readonly Color Fill;
        public readonly Color Light;
        private readonly float Rim;

        public Pen(CanvasItem canvas, bool ink, float alpha, Color fill, Color light, float rim = 2f)
        {
            Canvas = canvas;
            Ink = ink;
            Alpha = alpha;
            Fill = fill;
            Light = light;
            Rim = rim;
        }

        /// <summary>
        /// The ink pass ignores the mark's own colour and draws in the shared ink colour at the
        /// pen's alpha. The flat pass multiplies the colour's own alpha by the pen's, so a
        /// translucent fill such as the "wall" pane stays translucent.
        /// </summary>
        private Color C(Color c) => Ink ? new Color(SignatureMotifs.Ink, Alpha) : new Color(c, c.A * Alpha);

        public void Disc(Vector2 at, float r, Color c, bool rim = true)
        {
            // A mark drawn with rim false is skipped on the ink pass, so it gets no outline. Discs
            // under half a pixel are dropped on both passes.
            if (Ink && !rim || r < 0.5f)
                return;
            // On the ink pass the disc grows by the rim width, so the flat disc drawn later leaves
            // a ring of ink that is exactly Rim pixels wide.
            float radius = Ink ? r + Rim : r;
            // While the batch holds queued marks, the disc joins the queue so it keeps its place
            // in the drawing order. Stamping it directly would put it out of order with the queued
            // polygons and lines.
            if (Batch.Pending)
            {
                Batch.Circle(Canvas, at, radius, C(c), null);
                return;
            }
            CircleBatch.Stamp(Canvas, at, radius, C(c));
        }

        public void Poly(Vector2[] points, Color c, bool rim = true)
        {
            if (Ink && !rim)
                return;
            if (Ink)
            {
                // The outline path is closed back onto its first point so the corner where it
                // starts gets ink too.
                var closed = new Vector2[points.Length + 1];
                points.CopyTo(closed, 0);
                closed[^1] = points[0];
                // The line is twice the rim width because only its outer half shows once the flat
                // polygon covers the inner half.
                Batch.Polyline(closed, C(c), 2f * Rim);
            }
            // On the ink pass the polygon is also filled in ink colour, so no gaps show inside the
            // outline.
            Batch.Polygon(points, C(c));
        }

        public void Path(Vector2[] points, float width, Color c, bool rim = true)
        {
            // A path needs at least two points; with fewer there is no direction for the ends.
            if (Ink && !rim || points.Length < 2)
                return;
            if (Ink)
            {
                // The points are cloned so that lengthening the ends does not change the caller's
                // array, which the flat pass may reuse.
                points = (Vector2[])points.Clone();
                // Each end is pushed outward by Rim along the path's own direction, so the ink
                // shows past the stroke's ends as well as along its sides.
                points[0] += (points[0] - points[1]).Normalized() * Rim;
                points[^1] += (points[^1] - points[^2]).Normalized() * Rim;
            }
            // On the ink pass the stroke is widened by Rim on each side. For example, a 3 px
            // stroke with a 2 px rim gets a 7 px ink line underneath.
            Batch.Polyline(points, C(c), Ink ? width + 2f * Rim : width);
        }

        public void Line(Vector2 from, Vector2 to, float width, Color c, bool rim = true) =>
            Path(new[] { from, to }, width, c, rim);

        public void Ring(Vector2 at, float r, float width, Color c, bool rim = true)
        {
            if (Ink && !rim || r < 1f)
                return;
            // The ring is drawn with 24 segments. Rings under one pixel in radius are skipped.
            Batch.Ring(Canvas, at, r, 24, C(c), Ink ? width + 2f * Rim : width, null);
        }
    }

    /// Points given as x,y pairs in units of `s`, rotated by `turn` about `at`.
    private static Vector2[] Shape(Vector2 at, float s, float turn, params float[] xy)
    {
        // An odd trailing value in xy is ignored, because the count rounds down to whole pairs.
        var pts = new Vector2[xy.Length / 2];
        for (int i = 0; i < pts.Length; i++)
            pts[i] = at + new Vector2(xy[2 * i], xy[2 * i + 1]).Rotated(turn) * s;
        return pts;
    }

    private static Vector2 Pt(Vector2 at, float s, float turn, float x, float y) =>
        at + new Vector2(x, y).Rotated(turn) * s;

    /// <summary>
    /// Stroke widths scale with the size but never drop below min. For example, Width(10, 0.2)
    /// gives 3, not 2.
    /// </summary>
    private static float Width(float s, float k, float min = 3f) => Mathf.Max(min, s * k);

    // ----- the pieces: every motif resolves into these ---------------------------------------

    /// A lightning bolt with a glint near its top.
    private static void Bolt(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn, -0.15f, -1f, 0.55f, -1f, 0.15f, -0.25f, 0.6f, -0.25f, -0.35f, 1f,
            -0.05f, 0.1f, -0.5f, 0.1f), p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, 0.18f, -0.75f), s * 0.13f, p.Light, rim: false);
    }

    /// A streak with a long tail and a lighter core.
    private static void Streak(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn, 0.75f, -0.24f, 1f, 0f, 0.75f, 0.24f, -2.2f, 0f), p.Fill, rim: true);
        p.Poly(Shape(at, s, turn, 0.7f, -0.1f, 0.88f, 0f, 0.7f, 0.1f, -1.2f, 0f), p.Light, rim: false);
    }

    /// A puff: three lumps and a highlight.
    private static void Puff(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Disc(Pt(at, s, turn, -0.4f, 0.15f), s * 0.5f, p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, 0.38f, 0.2f), s * 0.45f, p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, 0f, -0.2f), s * 0.58f, p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, -0.12f, -0.36f), s * 0.26f, p.Light, rim: false);
    }

    /// A four-pointed star in one of three hues picked by seed, with a white centre.
    private static void Tri(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var pts = new Vector2[8];
        for (int i = 0; i < 8; i++)
            pts[i] = at + Vector2.Right.Rotated(turn + i * Mathf.Pi / 4f) * s * (i % 2 == 0 ? 1f : 0.32f);
        // Wrapping the remainder into 0..2 keeps negative seeds in range. For example, seed -1
        // gives ((-1 % 3) + 3) % 3 = 2.
        p.Poly(pts, TriColors[((seed % 3) + 3) % 3], rim: true);
        p.Disc(at, s * 0.2f, Colors.White, rim: false);
    }

    /// A wisp: a waving tail under a round head with two white eyes.
    private static void Wisp(Pen p, Vector2 at, float s, float turn, int seed)
    {
        // The wisp is drawn at turn 0 so its head stays upright. Here turn only sways the tail tip
        // through the sine, together with the seed.
        p.Poly(Shape(at, s, 0f, -0.5f, 0f, 0.5f, 0f,
            0.35f * Mathf.Sin(seed + turn * 3f), 1.15f), p.Fill, rim: true);
        p.Disc(Pt(at, s, 0f, 0f, -0.15f), s * 0.55f, p.Fill, rim: true);
        p.Disc(Pt(at, s, 0f, -0.2f, -0.25f), s * 0.13f, Colors.White, rim: false);
        p.Disc(Pt(at, s, 0f, 0.17f, -0.25f), s * 0.13f, Colors.White, rim: false);
    }

    /// A drop with a white glint.
    private static void Drop(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Disc(Pt(at, s, turn, 0f, 0.25f), s * 0.55f, p.Fill, rim: true);
        p.Poly(Shape(at, s, turn, -0.5f, 0.1f, 0f, -1f, 0.5f, 0.1f), p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, -0.2f, 0.15f), s * 0.16f, Colors.White, rim: false);
    }

    /// ♪: a tilted oval head, a stem and a flag, with a white glint on the head.
    private static void Note(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var head = new Vector2[10];
        Vector2 centre = Pt(at, s, turn, -0.28f, 0.55f);
        for (int i = 0; i < head.Length; i++)
        {
            float a = i * Mathf.Tau / head.Length;
            head[i] = centre + new Vector2(Mathf.Cos(a) * 0.42f, Mathf.Sin(a) * 0.3f).Rotated(turn - 0.45f) * s;
        }
        p.Line(Pt(at, s, turn, 0.08f, 0.5f), Pt(at, s, turn, 0.08f, -0.95f),
            Width(s, 0.18f, 2.5f), p.Fill, rim: true);
        p.Poly(Shape(at, s, turn, 0.08f, -0.95f, 0.6f, -0.6f, 0.55f, -0.38f, 0.08f, -0.62f), p.Fill, rim: true);
        p.Poly(head, p.Fill, rim: true);
        p.Disc(centre + new Vector2(-0.12f, -0.08f) * s, s * 0.1f, Colors.White, rim: false);
    }

    /// A bubble with a light inner disc and a white glint.
    private static void Orb(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Disc(at, s * 0.6f, p.Fill, rim: true);
        p.Disc(at + new Vector2(0.12f, 0.12f) * s, s * 0.3f, p.Light, rim: false);
        p.Disc(at + new Vector2(-0.22f, -0.22f) * s, s * 0.17f, Colors.White, rim: false);
    }

    /// A needle with a coloured bead at its eye.
    private static void Pin(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn,
            1.1f, 0f, -0.5f, 0.15f, -0.75f, 0f, -0.5f, -0.15f), p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, -0.8f, 0f), s * 0.2f, new("a8b820"), rim: true);
    }

    /// Z: one stroke, turned only slightly with the creature.
    private static void Zee(Pen p, Vector2 at, float s, float turn, int seed)
    {
        // Only 30% of turn is applied, so the letter stays legible as the creature turns.
        p.Path(Shape(at, s, turn * 0.3f,
            -0.45f, -0.5f, 0.45f, -0.5f, -0.45f, 0.5f, 0.45f, 0.5f), Width(s, 0.24f, 3f), p.Fill, rim: true);
    }

    /// A ring with a light line along it.
    private static void Rings(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Ring(at, s * 0.8f, Width(s, 0.16f, 3f), p.Fill, rim: true);
        p.Ring(at, s * 0.8f, 1.5f, p.Light, rim: false);
    }

    /// A bone: a shaft with two knobs at each end.
    private static void Bone(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Line(Pt(at, s, turn, -0.6f, 0f), Pt(at, s, turn, 0.6f, 0f), Width(s, 0.3f, 3f), p.Fill, rim: true);
        foreach (var (ex, ey) in new[] { (-0.68f, -0.2f), (-0.68f, 0.2f), (0.68f, -0.2f), (0.68f, 0.2f) })
            p.Disc(Pt(at, s, turn, ex, ey), s * 0.24f, p.Fill, rim: true);
    }

    /// A four-pointed burst with a light core.
    private static void Ember(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var pts = new Vector2[8];
        for (int i = 0; i < 8; i++)
            pts[i] = at + Vector2.Right.Rotated(turn + i * Mathf.Pi / 4f) * s * (i % 2 == 0 ? 0.8f : 0.3f);
        p.Poly(pts, p.Fill, rim: true);
        p.Disc(at, s * 0.24f, p.Light, rim: false);
    }

    /// A berry with its leaf.
    private static void Berry(Pen p, Vector2 at, float s, float turn, int seed)
    {
        // The leaf is drawn first so the berry disc covers its base.
        p.Poly(Shape(at, s, turn, 0f, -0.45f, 0.55f, -0.9f, 0.2f, -0.38f), p.Light, rim: true);
        p.Disc(Pt(at, s, turn, 0f, 0.1f), s * 0.6f, p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, -0.22f, -0.08f), s * 0.15f, Colors.White, rim: false);
    }

    /// A spike pointing along its heading, with a light inner barb.
    private static void Spike(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn, 1f, 0f, -0.55f, 0.5f, -0.55f, -0.5f), p.Fill, rim: true);
        p.Poly(Shape(at, s, turn, 0.6f, 0f, -0.3f, 0.18f, -0.3f, -0.1f), p.Light, rim: false);
    }

    /// A fireball: a ball with a tail that wags with the seed.
    private static void Fireball(Pen p, Vector2 at, float s, float turn, int seed)
    {
        // The tail is drawn before the ball so the ball covers its root.
        p.Poly(Shape(at, s, turn,
            -0.2f, -0.52f, -1.5f, 0.1f * (seed % 3 - 1), -0.2f, 0.52f), p.Light, rim: true);
        p.Disc(at, s * 0.6f, p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, 0.12f, -0.05f), s * 0.3f, SignatureArt.Yellow, rim: false);
    }

    /// A curved jaw with a light edge.
    private static void Jaw(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn,
            -0.75f, 0.55f, -0.7f, -0.1f, -0.4f, -0.6f, 0.1f, -0.85f, 0.65f, -0.75f,
            0.15f, -0.55f, -0.2f, -0.3f, -0.35f, 0.1f, -0.35f, 0.6f), p.Fill, rim: true);
        p.Path(Shape(at, s, turn,
            -0.55f, 0.3f, -0.5f, -0.2f, -0.2f, -0.55f), 1.5f, p.Light, rim: false);
    }

    /// A wavy vine ending in a leaf.
    private static void Vine(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Path(Shape(at, s, turn, -1f, 0.1f, -0.5f, -0.25f, 0f, 0.05f, 0.5f, 0.3f, 0.95f, 0f),
            Width(s, 0.2f, 3f), p.Fill, rim: true);
        p.Poly(Shape(at, s, turn, 0.9f, 0f, 1.35f, -0.35f, 1.2f, 0.1f), p.Light, rim: true);
    }

    /// A cracked shell: the lower half with a zigzag top edge.
    private static void Shell(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn,
            -0.75f, 0f, -0.65f, 0.4f, -0.35f, 0.65f, 0f, 0.72f, 0.35f, 0.65f,
            0.65f, 0.4f, 0.75f, 0f, 0.45f, -0.3f, 0.22f, 0f, 0f, -0.3f, -0.22f, 0f,
            -0.45f, -0.3f), p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, -0.3f, 0.35f), s * 0.12f, p.Light, rim: false);   // the shell's glint
    }

    /// Five spore discs with a light core.
    private static void Spores(Pen p, Vector2 at, float s, float turn, int seed)
    {
        foreach (var (ex, ey, r) in new[] { (0f, 0f, 0.32f), (0.55f, 0.3f, 0.24f), (-0.5f, 0.28f, 0.26f),
            (0.18f, -0.55f, 0.22f), (-0.32f, -0.45f, 0.18f) })
            p.Disc(Pt(at, s, turn, ex, ey), s * r, p.Fill, rim: true);
        p.Disc(at, s * 0.14f, p.Light, rim: false);
    }

    /// Three whiskers fanning out from the centre.
    private static void Whiskers(Pen p, Vector2 at, float s, float turn, int seed)
    {
        foreach (float dy in new[] { -0.4f, 0f, 0.4f })
            p.Line(at, Pt(at, s, turn, 1.05f, dy), 2f, p.Fill, rim: true);
    }

    /// A rock with a light facet.
    private static void Rock(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn,
            -0.7f, 0.3f, -0.5f, -0.45f, 0.1f, -0.7f, 0.65f, -0.2f, 0.55f, 0.45f,
            -0.1f, 0.6f), p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, -0.15f, -0.25f), s * 0.2f, p.Light, rim: false);
    }

    /// ♡: two lobes over a wedge, with a white glint.
    private static void Heart(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Disc(Pt(at, s, turn, -0.33f, -0.2f), s * 0.4f, p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, 0.33f, -0.2f), s * 0.4f, p.Fill, rim: true);
        p.Poly(Shape(at, s, turn, -0.7f, -0.05f, 0.7f, -0.05f, 0f, 0.78f),
            p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, -0.38f, -0.32f), s * 0.13f, Colors.White, rim: false);
    }

    /// A closed crescent: an outer arc and back along an inner one, with the blade's glint.
    private static void Crescent(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var pts = new Vector2[18];
        for (int i = 0; i <= 8; i++)
        {
            float u = i / 8f, a = Mathf.Lerp(-1.25f, 1.25f, u);   // wide arc to wide arc
            pts[i] = Pt(at, s, turn, Mathf.Cos(a) * 1.1f - 0.5f, Mathf.Sin(a) * 1.1f);
            pts[17 - i] = Pt(at, s, turn, Mathf.Cos(a) * 0.75f - 0.38f, Mathf.Sin(a) * 0.95f);
        }
        p.Poly(pts, p.Fill, rim: true);
        p.Path(Shape(at, s, turn, 0.32f, -0.6f, 0.58f, 0f, 0.32f, 0.6f),
            1.5f, p.Light, rim: false);                    // the blade's glint
    }
    /// ▤: a translucent pane with its frame and two glint lines.
    private static void Panel(Pen p, Vector2 at, float s, float turn, int seed)
    {
        // The pane ignores turn, so walls always stand upright.
        var pts = Shape(at, s, 0f, -0.32f, -1f, 0.32f, -0.88f, 0.32f, 1f, -0.32f, 0.88f);
        // The pane has no rim, so nothing is drawn for it on the ink pass. Only its frame path
        // below is outlined.
        p.Poly(pts, p.Fill, rim: false);
        // The frame repeats its first corner so the outline closes.
        p.Path(new[] { pts[0], pts[1], pts[2], pts[3], pts[0] },
            Width(s, 0.06f, 2f), p.Light, rim: true);
        p.Line(Pt(at, s, 0f, -0.2f, -0.3f), Pt(at, s, 0f, 0.18f, -0.62f),
            Width(s, 0.08f, 2f), p.Light, rim: false);
        p.Line(Pt(at, s, 0f, -0.2f, 0.05f), Pt(at, s, 0f, 0.05f, -0.15f),
            Width(s, 0.05f, 1.5f), p.Light, rim: false);
    }

    /// A thin four-pointed sparkle with a pink centre.
    private static void Sparkle(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var pts = new Vector2[8];
        for (int i = 0; i < 8; i++)
            pts[i] = at + Vector2.Up.Rotated(turn + i * Mathf.Pi / 4f) * s * (i % 2 == 0 ? 1f : 0.22f);
        p.Poly(pts, p.Fill, rim: true);
        p.Disc(at, s * 0.16f, new("f8a8d0"), rim: false);
    }

    /// The anger mark: four bent strokes on the diagonals.
    private static void Anger(Pen p, Vector2 at, float s, float turn, int seed)
    {
        for (int i = 0; i < 4; i++)
        {
            float a = turn + i * Mathf.Pi / 2f + Mathf.Pi / 4f;        // the four diagonal spokes
            var d = Vector2.Right.Rotated(a);
            var dp = d.Orthogonal();
            p.Path(new[] { at + d * s * 0.95f + dp * s * 0.3f, at + d * s * 0.45f + dp * s * 0.32f,
                at + d * s * 0.3f, at + d * s * 0.45f - dp * s * 0.32f, at + d * s * 0.95f - dp * s * 0.3f }, Width(s, 0.2f, 2.5f), p.Fill, rim: true);
        }
    }

    /// ?: an open hook over a dot.
    private static void Query(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var pts = new System.Collections.Generic.List<Vector2>();
        const int n = 6;
        for (int i = 0; i < n; i++)
        {
            float a = Mathf.Pi * (1.05f + i * 0.27f);                  // open arc from below-left around the top
            pts.Add(Pt(at, s, turn, Mathf.Cos(a) * 0.45f, -0.45f + Mathf.Sin(a) * 0.42f));
        }
        pts.Add(Pt(at, s, turn, 0f, 0.3f));                            // the stroke down toward the dot
        // The last arc point is replaced so the hook bends in toward the centre before the stroke
        // drops to the dot.
        pts[5] = Pt(at, s, turn, 0.15f, -0.05f);
        p.Path(pts.ToArray(), Width(s, 0.24f, 3f), p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, 0f, 0.75f), Width(s, 0.15f, 2f), p.Fill, rim: true);
    }

    /// Two eyes side by side, pupils shifted toward `turn` (clamped to ±1), a catch-light each.
    private static void Eyes(Pen p, Vector2 at, float s, float turn, int seed)
    {
        // Here turn is a gaze direction rather than an angle. Values beyond ±1 shift the pupils no
        // further than 0.18 of the size.
        float look = Mathf.Clamp(turn, -1f, 1f);
        foreach (float cx in new[] { -0.42f, 0.42f })
        {
            var c = at + new Vector2(cx * s, 0f);
            p.Disc(c, s * 0.42f, p.Fill, rim: true);
            p.Disc(c + new Vector2(look * s * 0.18f, s * 0.05f), s * 0.2f, p.Light, rim: false);
            p.Disc(c + new Vector2(look * s * 0.18f - s * 0.06f, -s * 0.03f), s * 0.07f, Colors.White, rim: false);
        }
    }

    /// Two narrowed glaring eyes, each with a slit.
    private static void Glare(Pen p, Vector2 at, float s, float turn, int seed)
    {
        foreach (float side in new[] { -1f, 1f })
        {
            var c = at + new Vector2(side * s * 0.45f, 0f);
            // The x coordinates are mirrored by side, so the two eyes slant toward each other.
            var pts = Shape(c, s, 0f, -0.38f * side, -0.18f, 0.38f * side, 0.02f, 0.3f * side, 0.2f, -0.32f * side, 0.18f);
            p.Poly(pts, p.Fill, rim: true);
            p.Line(at + new Vector2(side * s * 0.45f, -s * 0.1f),
                at + new Vector2(side * s * 0.45f, s * 0.16f),
                Width(s, 0.1f, 1.5f), p.Light, rim: false);   // the slit
        }
    }

    /// A waving tentacle with a light tip.
    private static void Tentacle(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var pts = new Vector2[7];
        for (int i = 0; i < pts.Length; i++)
        {
            float u = (float)i / (pts.Length - 1);
            // The wave grows with u, so the end at +1 stays still while the tip at -1 swings the
            // most.
            pts[i] = Pt(at, s, turn, 1f - 2f * u, 0.22f * Mathf.Sin(u * 5f + seed + turn * 3f) * u);
        }
        p.Path(pts, Width(s, 0.16f, 2f), p.Fill, rim: true);
        // The tip sits on the last point of the path, at the free end of the tentacle.
        p.Disc(pts[^1], Width(s, 0.12f, 1.5f), p.Light, rim: true);
    }

    /// A zigzag spark, tilted and recoloured by seed.
    private static void Zap(Pen p, Vector2 at, float s, float turn, int seed)
    {
        // Odd seeds tilt the spark by an extra half radian. Every seed that is a multiple of three
        // takes the light colour.
        p.Path(Shape(at, s, turn + seed % 2 * 0.5f,
            -0.6f, -0.5f, 0.1f, -0.15f, -0.2f, 0.1f, 0.6f, 0.5f), Width(s, 0.16f, 2f),
            seed % 3 == 0 ? p.Light : p.Fill, rim: true);
    }

    /// A crescent moon with a small light spot.
    private static void Moon(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var pts = new Vector2[16];
        for (int i = 0; i < 8; i++)
        {
            float a = Mathf.Lerp(-2.3f, 2.3f, i / 7f);                 // wide arc outer...
            pts[i] = Pt(at, s, turn, Mathf.Cos(a) * 0.7f, Mathf.Sin(a) * 0.7f);
            // The inner arc is shifted right by 0.2 and squashed, so the crescent is thickest on
            // the left.
            pts[15 - i] = Pt(at, s, turn, Mathf.Cos(a) * 0.45f + 0.2f, Mathf.Sin(a) * 0.5f);   // ...and back inner
        }
        p.Poly(pts, p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, -0.45f, -0.2f), s * 0.1f, p.Light, rim: false);
    }

    /// ◆: a scale, pink on odd seeds.
    private static void Scale(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn, 0f, -0.6f, 0.38f, 0f, 0f, 0.6f, -0.38f, 0f),
            seed % 2 == 0 ? p.Fill : new Color("f8c8e8"), rim: true);
        p.Disc(Pt(at, s, turn, -0.08f, -0.15f), s * 0.1f, p.Light, rim: false);
    }

    /// A snowflake: three crossed strokes and a light centre.
    private static void Flake(Pen p, Vector2 at, float s, float turn, int seed)
    {
        for (int i = 0; i < 3; i++)
        {
            var d = Vector2.Right.Rotated(turn + i * Mathf.Pi / 3f) * s * 0.7f;
            p.Line(at - d, at + d, Width(s, 0.14f, 2f), p.Fill, rim: true);
        }
        p.Disc(at, s * 0.14f, p.Light, rim: false);
    }

    /// Five glitch blocks in colours picked by seed, drawn on the flat pass only.
    private static void Blocks(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var hues = new[] { new Color("f838a0"), new Color("38f0e0"), new Color("f8f048"), new Color("5050f8") };
        for (int i = 0; i < 5; i++)
        {
            // Addition binds tighter than &, so this is (seed*7 + i*13) & 15: a cell 0..15 in a
            // 4×4 grid, with column c % 4 and row c / 4.
            int c = seed * 7 + i * 13 & 15;
            var o = new Vector2((c % 4 - 1.5f) * 0.55f - 0.3f, (c / 4 - 1.5f) * 0.45f) * s;
            float w = s * (0.5f + 0.35f * (i % 2)), hh = s * 0.3f;
            // The & 3 keeps the index in 0..3, even for negative seeds.
            var col = hues[(seed + i) & 3];
            // The blocks draw nothing on the ink pass, so they have no outline.
            if (!p.Ink)
            {
                // Queued marks are flushed first, so the rectangle, drawn straight onto the
                // canvas, lands above them in order.
                Batch.Flush(p.Canvas);
                // Positions and sizes are rounded to whole pixels so the blocks keep hard edges.
                p.Canvas.DrawRect(new Rect2((at + o).Round(), new Vector2(w, hh).Round()), new Color(col, p.Alpha), true, -1f, false);
            }
        }
    }

    /// An octagonal gem with a light facet and a white glint.
    private static void Gem(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var pts = new Vector2[8];
        for (int i = 0; i < 8; i++)
            pts[i] = at + Vector2.Right.Rotated(i * Mathf.Pi / 4f + Mathf.Pi / 8f) * s * 0.6f;
        p.Poly(pts, p.Fill, rim: true);
        p.Disc(at + new Vector2(-0.15f, -0.15f) * s, s * 0.18f, p.Light, rim: false);
        p.Disc(at + new Vector2(-0.22f, -0.22f) * s, s * 0.07f, Colors.White, rim: false);
    }

    /// A drift of sand with three loose grains.
    private static void Grains(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn,
            -1.05f, 0.15f, -0.55f, -0.32f, 0.15f, -0.42f, 0.9f, -0.1f,
            0.55f, 0.02f, 0.05f, -0.08f, -0.5f, 0.05f), p.Fill, rim: true);
        p.Path(Shape(at, s, turn,
            -0.6f, -0.18f, 0.1f, -0.28f, 0.6f, -0.12f), 1.5f, p.Light, rim: false);  // the ridge
        foreach (var (gx, gy) in new[] { (-0.3f, 0.45f), (0.4f, 0.35f), (0.9f, -0.35f) })
            p.Disc(Pt(at, s, turn, gx, gy), s * 0.13f, p.Light, rim: true);          // loose grains
    }

    /// A chevron pointing along its heading.
    private static void Chevron(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn, 0.6f, 0f, -0.15f, 0.7f, -0.6f, 0.7f,
            0.15f, 0f, -0.6f, -0.7f, -0.15f, -0.7f), p.Fill, rim: true);
        p.Path(Shape(at, s, turn, -0.1f, -0.55f, 0.45f, 0f, -0.1f, 0.55f),
            Width(s, 0.08f, 1.5f), p.Light, rim: false);   // the facet's glint
    }

    /// An arrow pointing up.
    private static void Arrow(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn,
            0f, -0.9f, 0.65f, -0.15f, 0.25f, -0.15f, 0.25f, 0.8f, -0.25f, 0.8f,
            -0.25f, -0.15f, -0.65f, -0.15f), p.Fill, rim: true);
        p.Path(Shape(at, s, turn, -0.05f, -0.65f, -0.05f, 0.6f),
            Width(s, 0.08f, 1.5f), p.Light, rim: false);
    }

    /// ✚: a plus with a light spot.
    private static void Plus(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn,
            -0.22f, -0.75f, 0.22f, -0.75f, 0.22f, -0.22f, 0.75f, -0.22f, 0.75f, 0.22f,
            0.22f, 0.22f, 0.22f, 0.75f, -0.22f, 0.75f, -0.22f, 0.22f, -0.75f, 0.22f,
            -0.75f, -0.22f, -0.22f, -0.22f), p.Fill, rim: true);
        p.Disc(Pt(at, s, turn, -0.05f, -0.45f), s * 0.1f, p.Light, rim: false);
    }

    /// ⛨: a shield with a light bar across its top.
    private static void Crest(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn,
            -0.65f, -0.75f, 0.65f, -0.75f, 0.6f, 0.05f, 0f, 0.85f, -0.6f, 0.05f),
            p.Fill, rim: true);
        p.Path(Shape(at, s, turn, -0.4f, -0.45f, 0.4f, -0.45f), Width(s, 0.12f, 1.5f), p.Light, rim: false);
    }

    /// ✸: an eight-pointed burst whose points alternate in length by seed, with a light centre.
    private static void Pow(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var pts = new Vector2[16];
        for (int i = 0; i < pts.Length; i++)
            pts[i] = at + Vector2.Up.Rotated(turn + i * Mathf.Tau / pts.Length) *
                s * (i % 2 == 0 ? 0.95f - 0.15f * ((i / 2 + seed) % 2) : 0.45f);
        p.Poly(pts, p.Fill, rim: true);
        p.Disc(at, s * 0.22f, p.Light, rim: false);
    }

    /// !: stem + dot.
    private static void Bang(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn, -0.28f, -0.9f, 0.28f, -0.9f, 0.14f, 0.35f,
            -0.14f, 0.35f), p.Fill, rim: true);
        // The dot's radius has a 2 px floor so it stays visible on small pieces.
        p.Disc(Pt(at, s, turn, 0f, 0.72f), Width(s, 0.17f, 2f), p.Fill, rim: true);
        p.Path(Shape(at, s, turn, -0.08f, -0.7f, -0.04f, -0.1f),
            Width(s, 0.08f, 1.5f), p.Light, rim: false);
    }
}
