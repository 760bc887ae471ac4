using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>A racer on the track.</summary>
public partial class RacerNode : Node2D
{
    /// <summary>One trail mote of shape <paramref name="trail"/> aging <paramref name="p"/> 0..1 from a burst at
    /// <paramref name="at"/>, drifting along <paramref name="back"/>; <paramref name="pace"/> 0..1 scales its size and
    /// brightness, <paramref name="seed"/> varies it, <paramref name="u"/> is the pixel scale.</summary>
    private static void DrawMote(CanvasItem canvas, Trail trail, Color color, Vector2 at, Vector2 back, float p, float pace, int seed, float u)
    {
        // Alpha holds at full for the first stretch of life, then falls: at p 0.5 it is 0.7 times
        // the pace factor, reaching 0 at p 1.
        float size = (0.8f + 0.6f * pace) * u, alpha = Mathf.Min(1f, 1.4f - 1.4f * p) * (0.75f + 0.25f * pace);
        float rnd = SpeedFx.Hash(seed, 11);
        float jitter = SpeedFx.Hash(seed, 12);
        Color glow = new(color.Lightened(0.35f), alpha), shade = new(color.Darkened(0.6f), 0.7f * alpha);
        Vector2 lift = Vector2.Up;
        // The drift factor varies each mote between 0.7 and 1.3 times, so a burst spreads out
        // instead of moving as one clump.
        Vector2 drift = back * (6f + 26f * p) * (0.7f + 0.6f * rnd) * u; // the mote drifts off behind the racer
        lift *= u;
        switch (trail)
        {
            case Trail.Ember: // rising cinders, dimmed as they cool
                Vector2 ember = at + drift + lift * (6f + 26f * p) + new Vector2(3f * Mathf.Sin(p * 9f + seed), 0f) * u;
                float coal = (2.2f + 1.3f * jitter) * size * (1f - 0.5f * p);
                // The lit test is rehashed each twelfth of the mote's life, so a cinder flickers
                // between hot and cooled as it ages.
                bool lit = SpeedFx.Hash(seed, (int)(p * 12f)) > 0.25f;
                CircleBatch.Stamp(canvas, ember, coal + 1.5f, shade);
                CircleBatch.Stamp(canvas, ember, coal, lit ? new Color(1f, 0.85f, 0.4f, alpha) : glow);
                break;
            case Trail.Droplet: // hopping drops that land and pop
                // A parabola in p: the drop rises at first, tops out near p 0.27 and lands below
                // its start by p 1.
                Vector2 drop = at + drift + new Vector2(0f, -16f * p + 30f * p * p - 4f) * u;
                float dropR = 2.2f * size;
                CircleBatch.Stamp(canvas, drop, dropR + 1f, shade);
                CircleBatch.Stamp(canvas, drop, dropR, glow);
                CircleBatch.Stamp(canvas, drop + new Vector2(-0.6f, -0.6f) * dropR, dropR * 0.35f, new Color(1f, 1f, 1f, alpha));
                break;
            case Trail.Spark: // a forked bolt flash-fading behind the racer
                // Spark and Steel draw nothing in the latter part of their life, giving a short
                // flash instead of a fade.
                if (p <= 0.6f)
                {
                    Vector2 spark = at + drift * 0.6f;
                    Vector2 arc = back.Rotated(rnd * 2f - 1f) * 9f * size;
                    Vector2 throb = arc.Orthogonal() * 0.35f;
                    Vector2[] bolt = [spark, spark + arc * 0.33f + throb, spark + arc * 0.66f - throb, spark + arc];
                    canvas.DrawPolyline(bolt, shade, 2.5f * u, false);
                    canvas.DrawPolyline(bolt, new Color(1f, 0.95f, 0.5f, alpha), 1.2f * u, false);
                }
                break;
            case Trail.Leaf or Trail.Feather: // gliding fronds climbing and fading out
                bool fine = trail == Trail.Feather;
                Vector2 leaf = at + drift * 1.2f + new Vector2(5f * Mathf.Sin(p * 6f + seed), (fine ? 6 : 12) * p - 4f) * u;
                if (!fine && PixelCanvas.On)
                {
                    const string star = "Leaf_Storm_Leaf_Rotating";
                    int frame = (int)(p * 14f + seed) % 12;
                    // When the leaf sheet draws, the fallback frond is skipped; if it fails, the
                    // drawn diamond stands in.
                    if (PmdFx.Draw(canvas, star, frame, leaf.Round(), new Color(1f, 1f, 1f, alpha))) break;
                }
                Vector2 axis, other;
                Vector2[] frond;
                Color hue;
                axis = Vector2.Up.Rotated(p * (fine ? 3 : 7) + jitter * 6f) * (fine ? 6f : 4.5f) * size;
                other = axis.Orthogonal() * (fine ? 0.3f : 0.5f);
                frond = [leaf + axis, leaf + other, leaf - axis, leaf - other];
                hue = fine ? new Color(1f, 1f, 1f, alpha) : glow;
                canvas.DrawPrimitive(frond, new[] { hue, hue, hue, hue }, null, null);
                canvas.DrawPolyline([frond[0], frond[1], frond[2], frond[3], frond[0]], shade, 1.5f, false);
                break;
            case Trail.Frost or Trail.Glitter: // icy motes and reflections swirling up
                Vector2 motePoint = at + drift * 0.8f + lift * (4f + 10f * p);
                if (PixelCanvas.On)
                {
                    string mote = trail == Trail.Frost ? "Icy_Wind_Particle" : "Event_Gather_Sparkle";
                    int frame = trail == Trail.Frost ? 0 : (int)(p * 10f + seed) % 6;
                    Color tint = trail == Trail.Frost ? new Color(1f, 1f, 1f, alpha) : new Color(color.Lightened(0.6f), alpha);
                    if (PmdFx.Draw(canvas, mote, frame, motePoint.Round(), tint)) break;
                }
                float twinkle = 0.6f + 0.4f * Mathf.Sin(p * 20f + seed);
                DrawSparkle(canvas, motePoint, (trail == Trail.Frost ? 5 : 6) * size * twinkle, new Color(color.Lightened(0.5f), alpha));
                break;
            case Trail.Bubble or Trail.Wisp or Trail.Smoke: // rising rings, a mote drifting apart, or a puff
                Vector2 blob = at + drift * 0.7f + lift * (6f + 20f * p) + new Vector2(3f * Mathf.Sin(p * 7f + seed), 0f) * u;
                float blobR = (trail == Trail.Bubble ? 2.5f + 3f * p : 3f + 7f * p) * size;
                // Only bubbles try the sheet; wisps and smoke, or a bubble whose sheet fails to
                // draw, fall through to the drawn ring or puff.
                if (trail != Trail.Bubble || !PixelCanvas.On || !PmdFx.Draw(canvas, "Bubbles_Purple", (int)(p * 4f), blob.Round(), new Color(1f, 1f, 1f, alpha)))
                {
                    if (trail == Trail.Bubble)
                    {
                        canvas.DrawArc(blob, blobR, 0f, Mathf.Tau, 12, shade, 3f, false);
                        canvas.DrawArc(blob, blobR, 0f, Mathf.Tau, 12, glow, 1.5f, false);
                    }
                    else
                    {
                        Color haze = trail == Trail.Smoke ? new Color(0.2f, 0.18f, 0.22f, 1f) : color.Lightened(0.2f);
                        CircleBatch.Stamp(canvas, blob, blobR, new Color(haze, 0.45f * alpha));
                    }
                }
                break;
            case Trail.Pebble: // gravel popping up and arcing back down
                Vector2 pebble = at + drift + new Vector2(0f, -12f * p + 26f * p * p) * u;
                float pb = 3f * size;
                canvas.DrawRect(new Rect2(pebble - new Vector2(pb, pb) / 2f - Vector2.One, new Vector2(pb + 2f, pb + 2f)), shade);
                canvas.DrawRect(new Rect2(pebble - new Vector2(pb, pb) / 2f, new Vector2(pb, pb)), glow);
                break;
            case Trail.Steel: // gleams flashing up, fading
                if (p <= 0.5f)
                {
                    Vector2 gleam = at + drift * 0.5f + new Vector2(0f, 8f * p * p) * u;
                    Vector2 gl = back.Rotated((rnd - 0.5f) * 0.8f) * 8f * size;
                    canvas.DrawLine(gleam, gleam + gl, shade, 2f * u, false);
                    canvas.DrawLine(gleam, gleam + gl, new Color(1f, 1f, 1f, alpha), u, false);
                }
                break;
            case Trail.Flame: // dancing flame puffs drifting up behind
                Vector2 flame = at + drift + lift * (4f + 14f * p);
                DrawFlame(canvas, flame, 4f * size * (1f - 0.5f * p), new Color(color, alpha), new Color(color.Lightened(0.6f), alpha));
                break;
            case Trail.Heat: // flickering heat wisps above the back
                Vector2 wisp = at + drift * 0.8f + lift * (4f + 18f * p);
                canvas.DrawLine(wisp, wisp + Vector2.Up * 8f * size, shade, 2.5f * u, false);
                canvas.DrawLine(wisp, wisp + Vector2.Up * 8f * size, glow, 1.2f * u, false);
                break;
        }
    }

    /// <summary>The strides and type motes thrown behind the racer, each drawn where it was thrown.</summary>
    private void DrawKicks(CanvasItem canvas)
    {
        foreach (var s in _strides)
        {
            var back = -s.Dir.Normalized();
            DrawGround(canvas, s.Kind, s.P - Position + new Vector2(0, s.V), back, new Vector2(-back.Y, back.X),
                (float)((_t - s.T) / TrailSeconds), s.Off, (int)(s.T * 60) * 31 + Info.Index, 1f);
        }
        foreach (var m in _motes)
            DrawMote(canvas, TrailOf(m.Effect), TypeColor(m.Effect), m.P - Position + new Vector2(0, m.V), -m.O.Normalized(),
                Mathf.Min(1f, (float)((_t - m.T) / m.Age)), m.Off, m.K, 1f);
    }

    /// <summary>Kicks whose particles ride the shared batched pass.</summary>
    private static bool Batched(Kick kick) => kick is Kick.Mud or >= Kick.Grass and <= Kick.Ice;

    /// <summary>One landing burst of shape <paramref name="kick"/> aging <paramref name="p"/> 0..1 at <paramref name="at"/>:
    /// <paramref name="back"/> points behind the racer, <paramref name="across"/> sideways, <paramref name="pace"/> 0..1
    /// widens the fling, <paramref name="seed"/> varies it, <paramref name="u"/> is the pixel scale.</summary>
    private static void DrawGround(CanvasItem canvas, Kick kick, Vector2 at, Vector2 back, Vector2 across, float p, float pace, int seed, float u)
    {
        float fade = 1f - p;
        Vector2 up = Vector2.Up * u;
        // Each of a burst's particles gets fixed hash offsets from its index, so the same seed
        // replays the same fling every frame; the -40 p² term pulls particles back down late in
        // life.
        Vector2 Fling(int v, float reach, float lift) => at
            + back * (4f + reach * (WaveSeconds + 0.6f * SpeedFx.Hash(seed, v)) * p) * u
            + across * (SpeedFx.Hash(seed, v + 20) - 0.5f) * RideHeight * u
            + up * (lift * (WaveSeconds + 0.6f * SpeedFx.Hash(seed, v + 40)) * p - 40f * p * p);
        // A dark wider stroke under a light one gives each line an outline, and both fade with the
        // burst.
        void Stroke(Vector2 a, Vector2 b, Color light, Color dark, float width)
        {
            canvas.DrawLine(a, b, new Color(dark, dark.A * fade), width * 1.7f * u, false);
            canvas.DrawLine(a, b, new Color(light, light.A * fade), width * u, false);
        }

        switch (kick)
        {
            case Kick.Grass: // green blades streaking back under the feet, then falling to ground
                Color grassy = new("d4ff8a"), grassDark = new(0.1f, 0.26f, 0.08f, 0.7f);
                // The blades splay sideways early and stand back up as settle drops to 0 near the
                // end.
                float settle = (1f - p) * (1f - p);
                for (int side = -1; side <= 1; side += 2)
                    for (int i = 0; i < 3; i++)
                    {
                        Vector2 a = at + across * side * (4 + 3 * i) * u + back * (2 * i) * u;
                        Vector2 b = a + up * (6 + 2 * i) * (1f - 0.6f * settle) + across * side * (7 + 2 * i) * settle * u;
                        Stroke(a, b, grassy, grassDark, 1.5f);
                    }
                for (int v = 0; v < 6; v++)
                {
                    Vector2 dot = Fling(v, 20f + 8f * pace, 34f);
                    Vector2 stem = Vector2.Up.Rotated((SpeedFx.Hash(seed, v + 60) - 0.5f) * 3f + p * 9f * (v % 2 == 0 ? 1 : -1)) * 4.5f * u;
                    Stroke(dot - stem, dot + stem, grassy, grassDark, 1.4f);
                }
                break;
            case Kick.Mud or Kick.Marsh: // colored, weighty, slower to spread, gravity keeps them low
                bool marsh = kick == Kick.Marsh;
                Color mud = new(marsh ? "2a1230" : "24160a"), muddy = new(marsh ? "9a62a4" : "8c6038");
                CircleBatch blobs = CircleBatch.Shared;
                // Squashing y to 0.38 turns the circles into flat pools lying on the tile behind
                // the feet.
                Transform2D flat = new(0f, new Vector2(1f, 0.38f), 0f, at + back * 3f * u);
                blobs.Circle(canvas, Vector2.Zero, (6f + 9f * Mathf.Sqrt(p)) * u, new Color(mud, 0.65f * fade), flat);
                blobs.Circle(canvas, Vector2.Zero, (4f + 7f * Mathf.Sqrt(p)) * u, new Color(muddy.Darkened(0.3f), 0.6f * fade), flat);
                for (int v = 0; v < 6; v++)
                {
                    Vector2 clod = Fling(v, 22f + 10f * pace, 38f);
                    float r = (2f + 1.6f * SpeedFx.Hash(seed, v + 80)) * u;
                    blobs.Circle(canvas, clod, r + 1.1f * u, new Color(mud, fade));
                    blobs.Circle(canvas, clod, r, new Color(muddy, fade));
                    blobs.Circle(canvas, clod - new Vector2(r, r) * 0.35f, r * 0.35f, new Color(muddy.Lightened(0.45f), fade));
                }
                if (marsh && p < 0.7f)
                {
                    Vector2 foamAt = at + back * 7f * u + up * (4f + 10f * p);
                    float foamR = (2.5f + 4f * p) * u;
                    blobs.Ring(canvas, foamAt, foamR, 12, new Color(mud, 0.8f * fade), 2.4f * u);
                    blobs.Ring(canvas, foamAt, foamR, 12, new Color(MarshFoam, fade), 1.2f * u);
                }
                break;
            case Kick.Sand: // a sandy dust cloud (the sheet when available, else puffs), then flying grains
                Color tan = new("fbefc8"), tanDark = new("8a6a30");
                // When the sand sheet draws, the fallback puffs loop runs zero times; its alpha
                // stays full until halfway through the burst.
                bool cloud = PixelCanvas.On && PmdFx.Draw(canvas, "Sand_Tomb_Sand", PmdFx.FrameAt("Sand_Tomb_Sand", p),
                    (at + back * (5f + 12f * Mathf.Sqrt(p)) * u + up * (6f + 4f * p)).Round(), new Color(1f, 1f, 1f, Mathf.Min(1f, 2f * fade)));
                for (int sample = 0; sample < (cloud ? 0 : 4); sample++)
                {
                    Vector2 puff = at + back * (5f + (8 + 6 * sample) * Mathf.Sqrt(p)) * u
                        + up * (2f + 4f * sample * p + 3f * sample) + across * (sample % 2 == 0 ? 1 : -1) * 3f * u;
                    float r = (4 + 2 * sample + 7f * Mathf.Sqrt(p)) * u * (0.75f + 0.35f * pace);
                    CircleBatch.Stamp(canvas, puff, r, new Color(tan, 0.55f * fade)); // lit above, shadowed below
                    CircleBatch.Stamp(canvas, puff + new Vector2(-r, -r) * 0.2f, r * 0.6f, new Color(1f, 1f, 0.96f, 0.5f * fade));
                }
                for (int v = 0; v < 6; v++)
                {
                    Vector2 grain = Fling(v, 26f + 10f * pace, 28f);
                    float q = 2.2f * u;
                    canvas.DrawRect(new Rect2(grain - new Vector2(q, q) / 2f - Vector2.One * u * 0.6f, new Vector2(q, q) + Vector2.One * u * 1.2f), new Color(tanDark, fade));
                    canvas.DrawRect(new Rect2(grain - new Vector2(q, q) / 2f, new Vector2(q, q)), new Color(tan, fade));
                }
                break;
            case Kick.Ice: // cold white streaks pelting back off the heels, then shards falling away
                Color frost = new("f4fcff"), frostEdge = new(0.25f, 0.4f, 0.58f, 0.8f);
                Stroke(at, at + back * 14f * u, frost, frostEdge, 1.2f);
                for (int v = 0; v < 6; v++)
                {
                    Vector2 flake = Fling(v, 26f + 12f * pace, 16f);
                    Vector2 axis = (back + across * (SpeedFx.Hash(seed, v + 20) - 0.5f)).Normalized() * 4f * u;
                    Stroke(flake - axis, flake + axis, frost, frostEdge, 1.5f);
                }
                // The twinkle shrinks linearly from full size to nothing by p 0.4.
                if (p < 0.4f) // a twinkle just behind the heels
                    DrawSparkle(canvas, at + back * 5f * u + up * 5f, 7f * u * (1f - p / 0.4f), new Color(1f, 1f, 1f, 0.95f));
                break;
            case Kick.Embers: // a warm coal-grey blob + rising cinders
                Color coal = new("9c908c");
                Vector2 coalAt = at + back * (6f + 8f * p) * u + up * (3f + 8f * p);
                float coalR = (4f + 7f * Mathf.Sqrt(p)) * u;
                CircleBatch coals = CircleBatch.Shared;
                coals.Circle(canvas, coalAt, coalR + 1.2f * u, new Color(coal.Darkened(0.55f), 0.45f * fade));
                coals.Circle(canvas, coalAt, coalR, new Color(coal, 0.8f * fade));
                for (int v = 0; v < 5; v++)
                {
                    Vector2 cinder = at + back * (4f + 18f * p * (0.6f + 0.8f * SpeedFx.Hash(seed, v)))
                        * u + across * (SpeedFx.Hash(seed, v + 20) - 0.5f) * RideHeight * u
                        + up * (5f + 32f * p * (0.6f + 0.8f * SpeedFx.Hash(seed, v + 40)));
                    // Offsetting the seed by the cinder index makes each cinder flicker on its own
                    // schedule.
                    bool lit = SpeedFx.Hash(seed + v, (int)(p * 14f)) > 0.3f;
                    float r = 2.8f * u * (1f - 0.4f * p);
                    coals.Circle(canvas, cinder, r + 0.7f * u, new Color(EmberRim, 0.8f * fade));
                    coals.Circle(canvas, cinder, r, new Color(lit ? EmberLit : EmberGlow, fade));
                    if (lit) coals.Circle(canvas, cinder, r * 0.45f, new Color(1, 1, 1, fade));
                }
                break;
            case Kick.Puddle: // a flat ring spreading on the tile + drops flung up and splashing down
                CircleBatch flats = CircleBatch.Shared;
                // The ring is squashed to 35 percent height so it reads as spreading flat on the
                // ground.
                Transform2D squash = new(0f, new Vector2(1f, 0.35f), 0f, at);
                float rimR = (4f + 14f * Mathf.Sqrt(p)) * u;
                flats.Ring(canvas, Vector2.Zero, rimR, 20, new Color(PuddleEdge, 0.6f * fade), 3.2f * u, squash);
                flats.Ring(canvas, Vector2.Zero, rimR, 20, new Color(1, 1, 1, 0.9f * fade), 1.6f * u, squash); // bright edge sparkle
                for (int v = 0; v < 6; v++)
                {
                    Vector2 drop = Fling(v, 12f + 8f * pace, 36f);
                    float r = 1.7f * u;
                    flats.Circle(canvas, drop, r + 0.9f * u, new Color(PuddleEdge, 0.7f * fade));
                    flats.Circle(canvas, drop, r, new Color(PuddleDrop, fade));
                }
                break;
        }
    }

    private string? TraverseKey => _traverse?.Move.Key;

    /// <summary>Under the ground: a dig stop, or a signature dig.</summary>
    private bool Digging => _under > 0f && (TraverseKey == "dig" || _sigDig);

    /// <summary>Collects each racer's traverse stops from a finished race: one per traverse move event, from its tick
    /// until the racer leaves that tile or is hazarded, with the tile's ground; then adds the dive and wake layers
    /// the racers need.</summary>
    public static void AddTraverses(RaceResult result, ContentPack pack, IReadOnlyList<RacerNode> racers)
    {
        IReadOnlyList<Frame> frames = result.Frames;
        foreach (RaceEvent ev in result.Events)
        {
            // Only traverse events from a move source with a real racer index count; the prefix is
            // stripped to look the move up in the content pack.
            if (ev.Kind != RaceEventKind.Move || ev.Racer < 0 || !ev.Source.StartsWith("move:", StringComparison.Ordinal)) continue;
            MoveInfo move = pack.GetMove(ev.Source["move:".Length..]);
            // Only the six traverse moves get a stop, and only when the event reads as actually
            // using that move, so a move named in the source but not used is skipped.
            if (move.Key is not ("dig" or "dive" or "surf" or "waterfall" or "fly" or "bounce")
                || RaceEventReading.UsedMove(ev) != move.Key) continue;
            // Clamps the event tick into the recorded frames so a tick past the end still reads
            // the racer's tile from the last frame; the stop then runs from the event tick until
            // the racer leaves that tile or is hazarded.
            int first = Math.Clamp(ev.Tick, 0, frames.Count - 1), tile = frames[first].Racers[ev.Racer].Segment, tick = first;
            while (tick < frames.Count && frames[tick].Racers[ev.Racer].Segment == tile && frames[tick].Racers[ev.Racer].Action != RacerAction.Wade) tick++;
            // Ticks become seconds at 20 per second, so a stop from tick 40 to tick 70 covers 2.0
            // s to 3.5 s; the tile's hazard is kept so mounds and bursts match the ground.
            racers[ev.Racer].Traverses.Add((ev.Tick / 20d, tick / 20d, move, result.Course.Segments[tile].Hazard));
        }
        foreach (RacerNode racer in racers)
        {
            // Racers with no stops get no extra layers, so their dive and wake layers stay null
            // and the later redraw calls skip them.
            if (racer.Traverses.Count == 0) continue;
            if (racer.Traverses.Exists(s => s.Move.Key == "dive"))
            {
                racer._diveLayer = new DiveLayer { Racer = racer };
                racer.AddChild(racer._diveLayer);
                // Moving the dive layer to the sprite's current index puts it just before the
                // sprite in child order, so it draws beneath the racer.
                racer.MoveChild(racer._diveLayer, racer._sprite.GetIndex());
            }
            if (racer.Traverses.Exists(s => s.Move.Key is "surf" or "waterfall" or "fly" or "bounce"))
            {
                // The wake layer sets an absolute z index of 9, so it ignores the racer's own z
                // and stacks against other absolute layers.
                racer._wakeLayer = new WakeLayer { Racer = racer, ZAsRelative = false, ZIndex = 9 };
                racer.AddChild(racer._wakeLayer);
            }
        }
    }

    /// <summary>Finds the traverse stop active now with its age and time left, eases the underground sink or the ride
    /// lift in and out over 0.35 s, and redraws the layers.</summary>
    private void ShowTraverse()
    {
        _traverse = null;
        // Both depths reset each frame, so outside a stop the racer sits at ground level and draws
        // no mound or lift.
        _ride = _under = 0f;
        // Every stop is scanned and the last one covering the current time wins when stops
        // overlap; End is exclusive, so a stop ending at 3.5 s is gone at exactly 3.5 s.
        foreach (var candidate in Traverses)
            if (_t >= candidate.Start && _t < candidate.End)
            {
                _traverse = (candidate.Start, candidate.End, candidate.Move, candidate.Hazard);
                _traverseAge = (float)(_t - candidate.Start);
                _traverseLeft = (float)(candidate.End - _t);
            }
        if (_traverse is { } stop)
        {
            // The ramp is set by whichever edge of the stop is nearer, reaching full depth 0.35 s
            // in; a stop shorter than 0.7 s never fully sinks or lifts.
            float edge = Mathf.Min(_traverseAge, _traverseLeft), curve = Mathf.Clamp(edge / 0.35f, 0f, 1f);
            // Smoothstep on the 0..1 ramp: 0.5 stays 0.5, 0.25 becomes about 0.16, so the motion
            // starts and ends gently.
            curve *= curve * (3f - 2f * curve); // eases the stop in and out
            switch (stop.Move.Key)
            {
                // Dig and dive sink the racer under; every other traverse move lifts it instead.
                case "dig" or "dive":
                    _under = curve;
                    break;
                default:
                    _ride = curve;
                    break;
            }
        }
        _wakeLayer?.QueueRedraw();
        _diveLayer?.QueueRedraw();
        // The dive layer's surface is a separate canvas item and needs its own redraw request.
        _diveLayer?.Surface.QueueRedraw();
    }

    /// <summary>The height offset for Fly's hover and Bounce's hops (negative is up), 0 otherwise.</summary>
    private float TraverseLift => TraverseKey switch
    {
        "fly" => -44f * _ride,
        "bounce" => -34f * _ride * Mathf.Abs(Mathf.Sin(_traverseAge * Mathf.Pi / 0.6f)),
        _ => 0f,
    };

    /// <summary>The lift of the sprite while surfing or riding a waterfall, 0 otherwise.</summary>
    private float RideLift => TraverseKey switch
    {
        "surf" => RideHeight * _ride,
        "waterfall" => (SpoutHeight + 2f * Mathf.Sin((float)_t * 9f + Info.Index)) * _ride,
        _ => 0f,
    };

    /// <summary>S, M or L by the sprite's body height, picking the mound sheet.</summary>
    private string TraverseSize => _sprites.BodyHeight < 20f ? "S" : (_sprites.BodyHeight < 29f ? "M" : "L");

    /// <summary>The mound height per sprite size.</summary>
    private float MoundHeight => TraverseSize switch { "S" => 12, "M" => 16, _ => 18 };

    /// <summary>Facing left by the heading: mirrors the drawn sheets.</summary>
    private bool FacesLeft => _motion.X < 0f;

    /// <summary>A ground's mound colors: base, highlight, shadow and ring.</summary>
    private static (Color Base, Color Hi, Color Lo, Color Ring) Soil(Hazard h) => h switch
    {
        Hazard.Sand => (new("f8e0a0"), new("d8b060"), new("604010"), new("a07830")),
        Hazard.Ice => (new("f8fcff"), new("c0d8f0"), new("405870"), new("88b0d8")),
        Hazard.Embers => (new("a88878"), new("685048"), new("201010"), new("f88830")),
        Hazard.Mud => (new("a07850"), new("6c4c2c"), new("201408"), new("402c18")),
        Hazard.ToxicMarsh => (new("a888a8"), new("6c5070"), new("201020"), new("a040a0")),
        _ => (new("c89058"), new("8c5c30"), new("301c08"), new("5c3818")), // any other ground
    };

    /// <summary>A ground's suffix for the dig burst and mound sheets.</summary>
    private static string SoilName(Hazard h) => h switch
    {
        Hazard.Sand => "sand",
        Hazard.Ice => "snow",
        Hazard.Embers => "ash",
        Hazard.Mud => "mud",
        Hazard.ToxicMarsh => "marsh",
        _ => "earth",
    };


    /// <summary>A looping animation frame now, with this racer's own phase offset.</summary>
    private int Loop(string sheet, float seconds) => PmdFx.FrameAt(sheet, Mathf.PosMod((float)_t + Info.Index * 0.37f, seconds) / seconds);

    /// <summary>The burst's life fraction over the first <paramref name="seconds"/> of the stop or its last 0.4 s, else -1.</summary>
    private float TraverseBurst(float seconds) =>
        _traverseAge < seconds ? _traverseAge / seconds : _traverseLeft < 0.4f ? (0.4f - _traverseLeft) / seconds : -1f;

    /// <summary>Draws a looping sheet at <paramref name="at"/>, lowered by <paramref name="sink"/> (rounded, two pixels
    /// per unit) and mirrored with the facing.</summary>
    private void DrawRisen(CanvasItem canvas, string sheet, float seconds, Vector2 at, float sink)
    {
        // Depth is rounded to whole units and doubled, so a sink of 3.4 lowers the sheet 6 pixels;
        // negative sinks are clamped to no lowering.
        float lift = Mathf.Round(Mathf.Max(0f, sink)) * 2f;
        PmdFx.Draw(canvas, sheet, Loop(sheet, seconds), at + new Vector2(0f, lift), Colors.White, 1, FacesLeft, false, 2f, at.Y + 2f);
    }

    /// <summary>The water splash at a stop's start and end.</summary>
    private void DrawSplash(CanvasItem canvas)
    {
        float p = TraverseBurst(0.6f);
        if (p >= 0f) PmdFx.Draw(canvas, "Pfx_Water_Splash", PmdFx.FrameAt("Pfx_Water_Splash", p), Vector2.Zero, Colors.White, 1, FacesLeft, false);
    }

    /// <summary>The ground-matched dig burst at life <paramref name="p"/>.</summary>
    private void DrawDigBurst(CanvasItem canvas, float p, Hazard ground)
    {
        string sheet = "Pfx_Dig_Burst_" + SoilName(ground);
        PmdFx.Draw(canvas, sheet, PmdFx.FrameAt(sheet, p), Vector2.Zero, Colors.White, 1, FacesLeft, false);
    }

    /// <summary>The dig mound: the ground-matched mound sheet while underground, shaking while attacking, and the dig
    /// burst at the stop's start and end.</summary>
    private void DrawMound()
    {
        // The stop's recorded hazard takes precedence over the current ground so the mound keeps
        // matching the tile the dig began on.
        Hazard ground = _traverse?.Hazard ?? _ground;
        // While attacking, the mound jitters between x offsets of -2 and +2, flipping 30 times a
        // second.
        float heat = _action == RacerAction.Burst ? (int)(_t * 30) % 2 * 4 - 2 : 0f;
        // Below 0.05 the racer has barely started sinking, so the mound is left out rather than
        // drawn almost fully lowered.
        if (_under > 0.05f)
            DrawRisen(_fx, "Pfx_Dig_Mound_" + SoilName(ground) + "_" + TraverseSize, 0.5f, new Vector2(heat, 0f), 
                (1f - _under) * RideHeight);
        if (_traverse == null) return;
        float dug = TraverseBurst(0.6f);
        if (dug >= 0f) DrawDigBurst(_fx, dug, ground);
    }
}
