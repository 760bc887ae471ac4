/*
 * Draws the animated set pieces for track stretches each frame: arcs between coils, spinning alarm
 * lamps, splashes, ice chips behind racers, leaves and gust curls, racer halos in dark stretches,
 * drip cues, post-win fireworks and moon placement. Most set-piece methods take a stretch, the
 * time t, the camera x and a passed predicate. They rebuild recent events from t alone: events sit
 * on fixed beats and take their variation from H with seeds made from the beat and the stretch
 * segment. Shapes go to _paint, extra light to ArtLight.Flashes, and a SetPieceCues.Call fires
 * when passed accepts an event's time.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Game.Art;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dStage : Node3D
{
    // ============================================= storybook sets

    private void Arcs(Stretch s, double t, float camX, Func<double, bool> passed)
    {
        // Coils sit every 4 units from 2 past the stretch start, so coil 0 is at X0+2 and coil 3
        // at X0+14.
        float CoilX(int coil) => s.X0 + 2f + 4f * coil;

        // Even coils top out 2.5 above the track and odd coils 3.7, so neighbouring tips alternate
        // in height; the block at 84–86 repeats this rule for drawing.
        Vector3 Coil(int coil)
        {
            float x = CoilX(coil);
            return Bent(x, TrackY(x) + (coil % 2 == 0 ? 2.5f : 3.7f), Hd2dTerrain.TrackFarZ + 0.3f);
        }

        // Coils that fit in the stretch: a 40-unit stretch gives (int)(37/4)+1 = 10 coils, the
        // last at X0+38.
        int coils = (int)((s.X1 - s.X0 - 3f) / 4f) + 1;
        // Coil index nearest the camera; it can fall outside 0..coils-1, so every later use is
        // range-checked or clamped.
        int nearest = (int)Math.Round((camX - s.X0 - 2f) / 4.0);
        // Brightest fade of any arc touching each coil this frame, added into that coil's hum at
        // 83.
        float[] glow = new float[coils];
        // Arcs are scheduled on 0.3-second beats; revisiting the current beat and the two before
        // it lets arcs that began earlier finish their life.
        int beat = (int)Math.Floor(t / 0.3f);

        for (int cycle = beat - 2; cycle <= beat; cycle++)
        {
            for (int lane = 0; lane < 2; lane++)
            {
                // The seed mixes beat, lane and segment, so each stretch differs but the same t
                // always yields the same arcs.
                int seed = cycle * 13 + lane * 5 + s.Seg;
                // Lane 1 has the lower threshold, so it fires only when H is at most 0.45, against
                // 0.8 for lane 0.
                if (H(seed, 1) > (lane == 0 ? 0.8f : 0.45f))
                    continue;
                double at = cycle * 0.3f + H(seed, 2) * 0.12f;
                float life = 0.22f + 0.3f * H(seed, 3);
                // Start coil is nearest-4 offset by (int)(H*9); picks outside the coil range are
                // dropped, not clamped.
                int from = nearest - 4 + (int)(H(seed, 4) * 9f);
                if (from < 0 || from >= coils)
                    continue;
                bool ground = H(seed, 6) < 0.35f;
                // The target is the next coil or the one after, clamped to the last coil; from the
                // last coil this makes to equal from, which only a ground strike can use.
                int to = Math.Min(coils - 1, from + 1 + (H(seed, 7) < 0.5f ? 0 : 1));
                if (!ground && to == from)
                    continue;
                // The cue check comes before the age check so the sound is keyed to the arc's
                // start time; only arcs within 16 units of the camera sound, ground strikes
                // louder.
                if (passed(at) && Math.Abs(CoilX(from) - camX) < 16f)
                    SetPieceCues.Call("arc", ground ? 0.7f : 0.5f);

                float age = (float)(t - at);
                if (age < 0f || age > life)
                    continue;
                // Full strength for 0.05 s, then linear to zero at life: with life 0.35 and age
                // 0.2 that is 1-0.15/0.30 = 0.5. The second factor picks a new H index about 30
                // times per second and drops to 0.35 on some picks, giving flicker.
                float fade = (age < 0.05f ? 1f : 1f - (age - 0.05f) / (life - 0.05f))
                    * (H(seed, 20 + (int)(age * 30f) % 9) < 0.15f ? 0.35f : 1f);
                Vector3 start = Coil(from);
                Vector3 end;
                if (ground)
                {
                    // A ground strike lands sideways of its coil by 3·(H−0.5) and is moved off the
                    // far track edge in z by 1.4 plus a seeded amount.
                    float x = CoilX(from) + 1.5f * (H(seed, 8) - 0.5f) * 2f;
                    end = Bent(x, TrackY(x) + 0.1f, Hd2dTerrain.TrackFarZ + 1.4f + 2.5f * H(seed, 9));
                }
                else
                {
                    end = Coil(to);
                }
                // Jitter changes 24 times per second of age, re-rolling the bolt shape, while the
                // seed keeps simultaneous arcs distinct.
                uint jitter = (uint)(seed * 131 + (int)(age * 24f));

                // Each arc is layered: a faint wide line, a main bolt, a thinner second bolt with
                // shifted jitter, then an end disc; ground strikes add a wide splash disc.
                _paint.Line(start, end, 1.6f, ArcEdge with { A = 0.22f * fade }, true);
                _paint.Bolt(start, end, ground ? 9 : 8, ground ? 0.14f : 0.2f, 0.22f,
                    ArcEdge with { A = 0.8f * fade }, ArcCore with { A = fade }, jitter, ground ? 3 : 2);
                _paint.Bolt(start, end, 7, 0.26f, 0.08f,
                    ArcEdge with { A = 0.5f * fade }, ArcCore with { A = 0.5f * fade }, jitter + 7u, 0);
                _paint.Disc(end, ground ? 0.45f : 0.3f, ArcCore with { A = 0.9f * fade }, ArcEdge with { A = 0.4f * fade }, true, 14);
                if (ground)
                    _paint.Disc(end, 1.1f, ArcEdge with { A = 0.4f * fade }, ArcEdge with { A = 0f }, true, 14);

                // Coil-to-coil arcs light both coils; ground strikes light only their source.
                glow[from] = Math.Max(glow[from], fade);
                if (!ground)
                    glow[to] = Math.Max(glow[to], fade);
                // A light flash sits at the arc midpoint, its colour scaled by fade.
                ArtLight.Flashes.Add(((start + end) / 2f, 9f, ArcEdge * (1.6f * fade)));
            }
        }

        // Only coils within 6 of the nearest are drawn; if nearest lies far outside the stretch
        // the loop draws nothing.
        for (int coil = Math.Max(0, nearest - 6); coil <= Math.Min(coils - 1, nearest + 6); coil++)
        {
            // Base hum is 0.3±0.12 on a sine, plus 0.7·glow; a fully lit coil can reach 1.12,
            // which is why the core alpha at 95 is capped at 1.
            float hum = 0.3f + 0.12f * Mathf.Sin((float)t * 9f + coil * 1.7f) + 0.7f * glow[coil];
            float x = CoilX(coil);
            float top = TrackY(x) + (coil % 2 == 0 ? 2.5f : 3.7f);
            float z = Hd2dTerrain.TrackFarZ + 0.3f;
            // A dark post runs 1.6 below the tip, wrapped by four rings alternating between the
            // two copper colours.
            _paint.Line(Bent(x, top - 1.6f, z), Bent(x, top, z), 0.34f, CoilPost, false);
            for (int ring = 0; ring < 4; ring++)
            {
                float y = top - 1.3f + 0.3f * ring;
                _paint.Line(Bent(x, y, z), Bent(x, y + 0.14f, z), 0.5f, ring % 2 == 0 ? Copper : CopperDark, false);
            }
            Vector3 tip = Coil(coil);
            _paint.Disc(tip, 0.8f, ArcEdge with { A = 0.4f * hum }, ArcEdge with { A = 0f }, true, 14);
            _paint.Disc(tip, 0.22f, ArcCore with { A = Mathf.Min(1f, 0.4f + hum) }, ArcEdge with { A = 0.5f * hum }, true, 8);
        }
    }

    private void Alarm(Stretch s, double t, float camX, Func<double, bool> passed)
    {
        // Alarm sweeps repeat every 2.2 s; the cue needs the camera within 6 units of the stretch.
        int sweep = (int)Math.Floor(t / 2.2);
        if (camX > s.X0 - 6f && camX < s.X1 + 6f && passed(sweep * 2.2))
            SetPieceCues.Call("alarm", 0.4f);

        Vector3 eye = _camera.GlobalPosition;
        // Lamps stand every 10 units from X0+5, and only those within 34 units of the camera are
        // drawn.
        for (float x = s.X0 + 5f; x < s.X1; x += 10f)
        {
            if (Math.Abs(x - camX) > 34f)
                continue;
            float z = Hd2dTerrain.TrackFarZ - 1.6f;
            float ground = _terrain.HeightAt(x, z);
            Vector3 foot = Bent(x, ground, z);
            Vector3 lamp = Bent(x, ground + 2.6f, z);
            _paint.Line(foot, lamp, 0.14f, new Color(0.2f, 0.2f, 0.23f, 1f), false);

            float spin = (float)t * 4.2f + x * 0.37f;
            // The lamp point and the camera are compared in unwarped space, so beam directions and
            // the view direction share one frame.
            Vector3 flat = new Vector3(x, ground + 2.6f, z);
            Vector3 toEye = (Hd2dCurve.Unwarp(eye) - flat).Normalized();
            float facing = 0f;
            // Two beams half a turn apart; facing keeps the better alignment of either beam with
            // the camera.
            for (int side = 0; side < 2; side++)
            {
                float angle = spin + side * Mathf.Pi;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 across = new Vector3(-dir.Z, 0f, dir.X);
                facing = Mathf.Max(facing, dir.Dot(toEye));
                // Each beam is a triangle from the lamp to a base 5.5 out and 0.3 down; across is
                // a unit perpendicular, so the base is 2 units wide, opaque at the lamp and clear
                // at the base.
                Vector3 reach = flat + dir * 5.5f + Vector3.Down * 0.3f;
                _paint.Tri(lamp,
                    Bent(reach.X + across.X, reach.Y, reach.Z + across.Z),
                    Bent(reach.X - across.X, reach.Y, reach.Z - across.Z),
                    AlarmRed with { A = 0.55f }, AlarmRed with { A = 0f }, AlarmRed with { A = 0f }, true);
            }

            // The fourth power keeps glare near zero until a beam points at the camera: facing 0.9
            // gives about 0.66, facing 0.5 about 0.06.
            float glare = Mathf.Pow(Mathf.Max(0f, facing), 4f);
            _paint.Disc(lamp, 0.24f, AlarmHot, AlarmRed, false, 8);
            _paint.Disc(lamp, 0.8f + 1.8f * glare, AlarmRed with { A = 0.3f + 0.6f * glare }, AlarmRed with { A = 0f }, true, 14);
            if (glare > 0.2f)
                _paint.Disc(lamp, 0.35f, AlarmHot with { A = glare }, AlarmRed with { A = 0f }, true, 8);

            // Beam is the direction of the first beam; its light is placed 3 units along it and
            // pulled off the far side in z.
            Vector3 beam = new Vector3(Mathf.Cos(spin), 0f, Mathf.Sin(spin));
            if (Math.Abs(x - camX) < 16f)
                ArtLight.Flashes.Add((Bent(x + beam.X * 3f, ground + 1.2f, z + 2.5f + Math.Abs(beam.Z) * 2f), 7.5f, AlarmRed * (0.6f + 1.4f * glare)));
        }
    }

    private void Waves(Stretch s, double t, float camX, Func<double, bool> passed)
    {
        // One splash per 1.1 s beat; the two previous beats are revisited because a splash lasts
        // 1.6 s.
        int beat = (int)Math.Floor(t / 1.1f);
        for (int cycle = beat - 2; cycle <= beat; cycle++)
        {
            int seed = cycle * 5 + s.Seg;
            double at = cycle * 1.1f + H(seed, 1) * 0.5f;
            // Splash x is camX−6 shifted by 26·H, clamped to stay 2 units inside the stretch.
            float x = Mathf.Clamp(camX - 6f + 26f * H(seed, 2), s.X0 + 2f, s.X1 - 2f);
            if (passed(at))
                SetPieceCues.Call("wave", 0.75f * Mathf.Clamp(1.3f - Math.Abs(x - camX) / 24f, 0f, 1f));

            float age = (float)(t - at);
            if (age < 0f || age > 1.6f)
                continue;
            float z = Hd2dTerrain.TrackNearZ + 2.5f;
            float ground = _terrain.HeightAt(x, z);
            float size = 1f + 0.5f * H(seed, 3);

            // Sixteen spray puffs leave in five staggered groups, each 0.04 s after the previous.
            for (int i = 0; i < 16; i++)
            {
                float up = (6f + 3f * H(seed, 10 + i)) * size;
                float back = -(1.5f + 3.5f * H(seed, 30 + i));
                float drift = (H(seed, 50 + i) - 0.5f) * 3f;
                float own = age - 0.04f * (i % 5);
                if (own < 0f)
                    continue;
                // Puffs rise with speed up and fall with the 7·own² term; once a puff drops 0.3
                // below ground it is skipped, so with up 6 it vanishes at own 1 (6−7 = −1).
                float y = ground + up * own - 7f * own * own;
                if (y < ground - 0.3f)
                    continue;
                Vector3 puffAt = Bent(x + drift * own, y, z + back * own);
                float left = 1f - own / 1.6f;
                // Puffs grow with their own age and fade as left^1.3; every third puff gets a
                // small bright highlight.
                float puff = (0.45f + 0.7f * H(seed, 70 + i)) * (0.6f + own * 1.1f);
                float alpha = 0.8f * Mathf.Pow(left, 1.3f);
                _paint.Disc(puffAt, puff / 2f, new Color(0.95f, 0.98f, 1f, alpha), new Color(0.62f, 0.8f, 0.95f, alpha * 0.35f), false, 8);
                if (i % 3 == 0)
                    _paint.Disc(puffAt + Vector3.Up * puff * 0.3f, puff * 0.25f, new Color(1f, 1f, 1f, 0.8f * left), new Color(0.8f, 0.9f, 1f, 0.3f * left), false, 6);
            }

            // Twelve droplets launch faster than the puffs, fall under 9.8, and are not staggered.
            for (int i = 0; i < 12; i++)
            {
                float up = (8f + 4f * H(seed, 90 + i)) * size;
                float back = -(3f + 4f * H(seed, 110 + i));
                float drift = (H(seed, 130 + i) - 0.5f) * 4f;
                float y = ground + up * age - 9.8f * age * age;
                if (y < ground - 0.3f)
                    continue;
                Vector3 drop = Bent(x + drift * age, y, z + back * age);
                _paint.Disc(drop, 0.09f + 0.05f * H(seed, 150 + i),
                    new Color(0.9f, 0.97f, 1f, 0.95f * (1f - age / 1.6f)),
                    new Color(0.55f, 0.75f, 0.95f, 0.7f * (1f - age / 1.6f)), false, 6);
            }
        }
    }

    private void Ice(Stretch s, double t, float camX, Func<double, bool> passed)
    {
        bool any = false;
        for (int r = 0; r < _racersAt.Count; r++)
        {
            // Chips are thrown only behind live racers inside the stretch and within 34 units of
            // the camera.
            var (at, live) = _racersAt[r];
            if (!live)
                continue;
            Vector3 flat = Hd2dCurve.Unwarp(at);
            if (flat.X < s.X0 || flat.X > s.X1 || Math.Abs(flat.X - camX) > 34f)
                continue;
            any = true;

            // back points from the current to the previous position, against the motion; with no
            // previous entry it is a small left vector. It is flattened, and a racer that has not
            // moved is skipped so Normalized never sees a zero vector.
            Vector3 back = r < _racersWas.Count ? _racersWas[r] - at : Vector3.Left * 0.1f;
            back.Y = 0f;
            if (back.LengthSquared() < 1e-6f)
                continue;
            back = back.Normalized();
            // side is horizontal and perpendicular to back, so chips spread left and right of the
            // trail.
            Vector3 side = back.Cross(Vector3.Up);

            for (int i = 0; i < 7; i++)
            {
                // Each of 7 chips loops phase 0→1 at 2.8 cycles per second, spaced by i/7 plus a
                // per-racer shift; round counts whole cycles so the spread is re-picked each loop.
                float phase = Mathf.PosMod((float)t * 2.8f + i / 7f + H(r, 3), 1f);
                int round = (int)Math.Floor(t * 2.8f + i / 7f + H(r, 3));
                float spread = (H(r * 31 + round, i) - 0.5f) * 1.2f;
                // Chips slide back from 0.3 to 1.4 units and arc up: 0.1+1.3p−1.6p² peaks near
                // 0.36 at p≈0.41 and ends at −0.2.
                Vector3 chip = at + back * (0.3f + phase * 1.1f) + side * spread * phase
                    + Vector3.Up * (0.1f + 1.3f * phase - 1.6f * phase * phase);
                float left = 1f - phase;
                // The glint lands on every third chip and moves on 12 times per second.
                bool glint = ((int)(t * 12d) + i) % 3 == 0;
                float size = 0.2f + 0.12f * H(i, r);
                _paint.Disc(chip, size * 0.6f, IceChip with { A = 0.95f * left }, IceChipDark with { A = 0.9f * left }, false, 6);
                _paint.Disc(chip + Vector3.Up * size * 0.15f, size * 0.25f, Colors.White with { A = left }, Colors.White with { A = 0.6f * left }, false, 5);
                if (glint)
                    _paint.Disc(chip, 0.3f, new Color(0.7f, 0.9f, 1f, 0.6f * left), new Color(0.7f, 0.9f, 1f, 0f), true, 8);
            }
        }

        // The ice cue uses 0.9 s beats offset by 0.3 and needs a racer in range, even if that
        // racer was skipped for not moving.
        int beat = (int)Math.Floor(t / 0.9);
        if (any && passed(beat * 0.9 + 0.3))
            SetPieceCues.Call("ice", 0.4f);
    }

    private void Gusts(Stretch s, double t, float camX, Func<double, bool> passed)
    {
        int beat = (int)Math.Floor(t / 2.4);
        // Gust cues fire every 2.4 s while the camera is within 4 units of the stretch.
        if (camX > s.X0 - 4f && camX < s.X1 + 4f && passed(beat * 2.4 + 0.2))
            SetPieceCues.Call("gust", 0.5f);

        // Leaves spin in the camera's right/up plane, so they always face the viewer.
        Vector3 right = _camera.GlobalBasis.X;
        Vector3 up = _camera.GlobalBasis.Y;

        for (int leaf = 0; leaf < 34; leaf++)
        {
            // Each of 34 leaves has its own period and clock offset; round re-seeds the leaf's
            // position each cycle while phase moves it 16 units along x.
            float period = 1.6f + 0.8f * H(leaf, 1);
            float clock = (float)t / period + H(leaf, 2);
            int round = (int)Math.Floor(clock);
            float phase = clock - round;
            int seed = leaf * 53 + round;
            float x = camX - 14f + 26f * H(seed, 3) + phase * 16f;
            if (x < s.X0 - 4f || x > s.X1 + 4f)
                continue;
            float z = -1.5f + 13f * H(seed, 4) + phase * 2f * (H(seed, 7) - 0.5f);
            float y = TrackY(x) + 0.4f + 2.6f * H(seed, 5) + 0.6f * Mathf.Sin(phase * 9f + leaf) * phase;
            Vector3 at = Bent(x, y, z);
            float spin = (float)t * (5f + 4f * H(leaf, 6)) + leaf;
            Vector3 half = (right * Mathf.Cos(spin) + up * Mathf.Sin(spin)) * 0.3f;
            // The modulo keeps the index in range should H·Length reach Length.
            Color colour = LeafColours[(int)(H(leaf, 8) * LeafColours.Length) % LeafColours.Length];
            // sin(phase·π)·2.5 capped at 1 fades a leaf in over roughly the first 13% of its cycle
            // and out over the last 13%.
            float alpha = Mathf.Min(1f, Mathf.Sin(phase * Mathf.Pi) * 2.5f);
            _paint.Line(at - half, at + half, 0.26f + 0.14f * Mathf.Abs(Mathf.Sin(spin * 0.7f)), colour with { A = alpha }, false);
        }

        // Five gust curls: the first 60% of 15 points run wavy along x, the rest wind 0.85 of a
        // turn of radius 0.55.
        for (int gust = 0; gust < 5; gust++)
        {
            float period = 1.4f + 0.5f * H(gust, 11);
            float clock = (float)t / period + H(gust, 12);
            int round = (int)Math.Floor(clock);
            float phase = clock - round;
            int seed = gust * 71 + round;
            float x = camX - 12f + 22f * H(seed, 13) + phase * 10f;
            if (x < s.X0 - 4f || x > s.X1 + 4f)
                continue;
            float z = 0.5f + 10f * H(seed, 14);
            float y = TrackY(x) + 1f + 2.2f * H(seed, 15);
            float alpha = 0.65f * Mathf.Sin(phase * Mathf.Pi);

            Vector3? last = null;
            for (int i = 0; i <= 14; i++)
            {
                float along = i / 14f;
                Vector3 point;
                if (along < 0.6f)
                {
                    point = new Vector3(x + along * 6f, y + 0.15f * Mathf.Sin(along * 8f + gust), z);
                }
                else
                {
                    // At along 0.6 the turn is 0 and x is x+3.6, the same x the straight part
                    // reaches.
                    float turn = (along - 0.6f) / 0.4f * Mathf.Tau * 0.85f;
                    point = new Vector3(x + 3.6f + 0.55f * Mathf.Sin(turn), y + 0.55f * (1f - Mathf.Cos(turn)), z);
                }
                Vector3 bent = Bent(point.X, point.Y, point.Z);
                // Segments join consecutive bent points, alpha rising along the line so the curl's
                // end is strongest.
                if (last is Vector3 previous)
                    _paint.Line(previous, bent, 0.1f, Colors.White with { A = alpha * along }, Colors.White with { A = alpha * Mathf.Min(1f, along + 0.08f) }, false);
                last = bent;
            }
        }
    }

    /// <summary>
    /// 0 until X0−10, smoothly up to 1 by X0+2, held until X1−2, and back to 0 at X1+10.
    /// </summary>
    private static float Dark(Stretch s, float camX)
    {
        return Mathf.SmoothStep(s.X0 - 10f, s.X0 + 2f, camX) * (1f - Mathf.SmoothStep(s.X1 - 2f, s.X1 + 10f, camX));
    }

    private void Glows(float dark)
    {
        // Nothing is drawn until _paint exists.
        if (_paint is null)
            return;
        Vector3 eye = _camera.GlobalPosition;
        int lead = -1;
        float leadX = float.MinValue;
        for (int r = 0; r < _racersAt.Count; r++)
        {
            var (at, live) = _racersAt[r];
            if (!live)
                continue;
            float x = Hd2dCurve.Unwarp(at).X;
            // The leader is the live racer with the largest unwarped x; ties keep the earlier
            // racer.
            if (x > leadX)
            {
                lead = r;
                leadX = x;
            }
            // The halo sits 0.6 beyond the racer from the camera and 0.6 up, its alpha scaled by
            // dark.
            Vector3 halo = at + (at - eye).Normalized() * 0.6f + Vector3.Up * 0.6f;
            _paint.Disc(halo, 1.3f, new Color(1f, 0.9f, 0.6f, 0.3f * dark), new Color(1f, 0.9f, 0.6f, 0f), true, 14);
        }
        if (lead >= 0)
        {
            var (leader, _) = _racersAt[lead];
            ArtLight.Flashes.Add((leader + Vector3.Up * 1.2f, 9f, new Color(1f, 0.92f, 0.7f, 1f) * (1.3f * dark)));
        }
    }

    private void Drips(Stretch s, double t, float camX, Func<double, bool> passed)
    {
        // Drips only cue while the camera is inside the stretch.
        if (camX < s.X0 || camX > s.X1)
            return;
        int beat = (int)Math.Floor(t / 1.7);
        // The drip time floats within each 1.7 s beat by H·1.2, and volume varies from 0.35 by
        // 0.25·H.
        if (passed(beat * 1.7 + H(beat, s.Seg) * 1.2f))
            SetPieceCues.Call("drip", 0.35f + 0.25f * H(beat, 5));
    }

    // ============================================ dusk fireworks

    private void Fireworks(Func<double, bool> passed)
    {
        // A shot launches every 0.55 s after the win; the last five are revisited because each
        // lives 1.9 s.
        double since = SinceWin;
        int latest = (int)Math.Floor(since / 0.55f);
        for (int shot = Math.Max(0, latest - 4); shot <= latest; shot++)
        {
            double launch = shot * 0.55f + 0.2 * H(shot, 1);
            // Launches grow with shot, so once one passes 14 s every later one does too.
            if (launch > 14d)
                break;
            float age = (float)(since - launch);
            if (age < 0f || age > 1.9f)
                continue;

            int key = 10000 + shot;
            // The anchor is fixed once, in the shot's first 0.1 s, and reused, so the burst stays
            // put in the world while the camera moves.
            if (age < 0.1f && !_anchors.ContainsKey(key))
            {
                Vector2 view = _camera.GetViewport().GetVisibleRect().Size;
                // The aim pixel uses 0.12+0.76·H of the view width and 0.1+0.22·H of the height,
                // measured from the top.
                Vector2 pixel = new Vector2(view.X * (0.12f + 0.76f * H(shot, 2)), view.Y * (0.1f + 0.22f * H(shot, 3)));
                Vector3 origin = _camera.ProjectRayOrigin(pixel);
                Vector3 ray = _camera.ProjectRayNormal(pixel);
                float ground = TrackY(LookX());
                float burstY = ground + 9f + 4f * H(shot, 4);
                float distance = 45f + 15f * H(shot, 4);
                // For a downward ray, distance is where the ray meets burst height: 20 units above
                // it with ray.Y −0.5 gives 40. Beyond 18 that is kept, capped at 60; otherwise 60%
                // of the way to the ground is used.
                if (ray.Y < -0.05f)
                {
                    float toBurst = (origin.Y - burstY) / -ray.Y;
                    distance = toBurst > 18f ? Mathf.Min(toBurst, 60f) : 0.6f * (origin.Y - ground) / -ray.Y;
                }
                _anchors[key] = origin + ray * distance;
                // Scale follows distance: 35 units gives 1, 60 units gives 1.71 clamped to 1.4.
                _fireScale[shot] = Mathf.Clamp(distance / 35f, 0.15f, 1.4f);
                SetPieceCues.Call("firework", 0.5f);
            }

            if (!_anchors.TryGetValue(key, out Vector3 centre))
                continue;
            float scale = _fireScale.GetValueOrDefault(shot, 1f);
            Color colour = FireworkColours[(int)(H(shot, 5) * FireworkColours.Length) % FireworkColours.Length];
            Basis facing = _camera.GlobalBasis;
            // The ring expands as 1−e^(−4.5·age), about 63% of full radius at 0.22 s.
            float radius = scale * (3.2f + 2.4f * H(shot, 6)) * (1f - Mathf.Exp(-4.5f * age));
            float fade = Mathf.Pow(1f - age / 1.9f, 1.4f);

            for (int i = 0; i < 28; i++)
            {
                // Twenty-eight sparks spread evenly round the camera's right/up plane, with a
                // small seeded wobble along its depth axis.
                float angle = Mathf.Tau * i / 28f + H(shot, 7);
                Vector3 dir = facing.X * Mathf.Cos(angle) + facing.Y * Mathf.Sin(angle)
                    + facing.Z * (H(shot * 37 + i, 8) - 0.5f) * 0.6f;
                // Heads sag with age²; tails trail 0.1 s behind at 82% of the radius.
                Vector3 head = centre + dir * radius + Vector3.Down * (scale * 1.1f * age * age);
                float trailAge = Mathf.Max(0f, age - 0.1f);
                Vector3 tail = centre + dir * radius * 0.82f + Vector3.Down * (scale * 1.1f * trailAge * trailAge);
                // After 1.045 s sparks drop out at random, re-rolled 14 times per second, so the
                // ring crackles away.
                if (age > 1.045f && H(shot * 37 + i, (int)(age * 14f)) < 0.4f)
                    continue;
                _paint.Line(tail, head, scale * 0.22f, colour with { A = 0f }, colour with { A = 0.95f * fade }, true);
                _paint.Disc(head, scale * 0.2f, colour.Lerp(Colors.White, 0.35f) with { A = fade }, colour with { A = 0.5f * fade }, true, 6);
            }

            // For 0.25 s a shrinking core flash and light show; light radius is at least 12, and
            // shots with scale under 0.6 get the lower multiplier.
            if (age < 0.25f)
            {
                _paint.Disc(centre, scale * (1.6f * (1f - age / 0.25f) + 0.2f), colour.Lerp(Colors.White, 0.6f) with { A = 0.7f }, colour with { A = 0f }, true, 14);
                ArtLight.Flashes.Add((centre, Mathf.Max(12f, 30f * scale), colour * ((scale < 0.6f ? 1f : 1.6f) * (1f - age / 0.25f))));
            }
        }
    }

    private void AimMoon()
    {
        // The moon is re-aimed only when Cuts has changed since the last aim.
        if (_moonCut == Cuts)
            return;
        _moonCut = Cuts;

        // Moon radius and the tallest range both use the 0.002 factor, so they can be compared
        // with the angles below.
        float moonRadius = 9f * _moonSize * 0.002f;
        float ridge = 0f;
        foreach (Range range in Ranges)
            ridge = Mathf.Max(ridge, range.Tall * 0.002f);

        Vector3 eye = _camera.GlobalPosition;
        // Horizon angle of the skyline at the camera's far distance, lowered by a small margin.
        float horizon = Mathf.Atan2(_skyline - eye.Y, _camera.Far) - 0.004f;
        Vector2 view = _camera.GetViewport().GetVisibleRect().Size;
        // The moon is aimed at the point 70% across and 12% down the screen; if that lies under
        // 0.05 above the horizon, the camera's flat heading turned 0.3 rad is used instead, set
        // above the ridge.
        Vector3 dir = _camera.ProjectRayNormal(new Vector2(view.X * 0.7f, view.Y * 0.12f));
        float height = Mathf.Asin(Mathf.Clamp(dir.Y, -1f, 1f)) - horizon;
        if (height < 0.05f)
        {
            Vector3 forward = -_camera.GlobalBasis.Z;
            dir = new Vector3(forward.X, 0f, forward.Z).Normalized().Rotated(Vector3.Up, -0.3f);
            height = ridge + moonRadius * 1.2f;
        }
        // However it was aimed, at least part of the moon clears the tallest ridge.
        height = Mathf.Max(height, ridge + 0.4f * moonRadius);
        // The shader gets azimuth atan2(x, −z) and the height angle.
        _skyMat.SetShaderParameter("moon_at", new Vector2(Mathf.Atan2(dir.X, -dir.Z), height));
    }

    private static Color C(string hex) => new Color(hex);

    /// Far-to-near horizon bands for the theme.
    private Range[] Ranges
    {
        get
        {
            // Every theme returns three bands; sea fills the last two with None, and unknown
            // horizons use the default bands.
            switch (Theme.Horizon)
            {
                case "peaks":
                    return new Range[]
                    {
                        new Range(62f, 120f, 1f, 1f, 0.5f, 0.5f, 0.012f, 0f, C("#8a97b0")),
                        new Range(42f, 85f, 0.8f, 0.9f, 0.62f, 0.32f, 0.03f, 0f, C("#7d7f8c")),
                        new Range(18f, 50f, 0.45f, 1f, 1f, 0.18f, 0.06f, 0.8f, C("#4f6b55")),
                    };
                case "volcano":
                    return new Range[]
                    {
                        new Range(40f, 110f, 0.85f, 1f, 1f, 0.5f, 0.012f, 0f, C("#7a6b6e")),
                        new Range(30f, 140f, 0.7f, 0.8f, 1f, 0.32f, 0.03f, 0f, C("#5e4a48")),
                        new Range(12f, 60f, 0.5f, 1f, 1f, 0.18f, 0.06f, 0f, C("#463a3a")),
                    };
                case "dunes":
                    return new Range[]
                    {
                        new Range(24f, 130f, -1f, 0.7f, 1f, 0.45f, 0.012f, 0f, C("#c99b72")),
                        new Range(11f, 90f, 0f, 1f, 1f, 0.3f, 0.03f, 0f, C("#e0b27c")),
                        new Range(6f, 60f, 0f, 1f, 1f, 0.15f, 0.06f, 0f, C("#e8c48c")),
                    };
                case "snowfield":
                    return new Range[]
                    {
                        new Range(46f, 110f, 0.9f, 1f, 0.25f, 0.45f, 0.012f, 0f, C("#9aa7bf")),
                        new Range(22f, 90f, 0.3f, 1f, 0f, 0.3f, 0.03f, 0f, C("#c9d4e6")),
                        new Range(9f, 60f, 0f, 1f, 0f, 0.15f, 0.06f, 0f, C("#dfe7f2")),
                    };
                case "sea":
                    return new Range[]
                    {
                        new Range(12f, 160f, 0.4f, 0.3f, 1f, 0.45f, 0.012f, 0.4f, C("#6f8f7a")),
                        None,
                        None,
                    };
                default:
                    return new Range[]
                    {
                        new Range(34f, 120f, 0.6f, 1f, 1f, 0.5f, 0.012f, 0f, C("#7f93ad")),
                        new Range(20f, 90f, 0.15f, 1f, 1f, 0.32f, 0.03f, 0.5f, C("#5f8a6a")),
                        new Range(11f, 60f, 0f, 1f, 1f, 0.16f, 0.06f, 0.9f, C("#4e7f4c")),
                    };
            }
        }
    }
}
