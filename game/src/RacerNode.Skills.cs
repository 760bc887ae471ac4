/*
 * Draws a racer's per-skill effects (flares, speed rushes, heal crosses), keeps its skin's
 * material and particles up to date, and lays down stride marks and type motes behind it.
 * ShowSpeed runs Follow first, so _motion and _screenMotion match the current camera. It then
 * prunes and adds to _strides and _motes, sets the sprite's skew and queues the layer redraws that
 * later call into the draw methods. DrawSkills picks the flare, rush or heal for each entry in
 * SkillUses by its age. AddSkin sets up the skin once, and ShowSkin then feeds it the race moments
 * and steps its particles by the time since its last call.
 */
using System;
using Godot;
using TorsaTec.Art;
using TorsaTec.Design.Skins;
using TorsaTec.Game;
using TorsaTec.Game.Hd2d;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RacerNode : Node2D
{
    public float Speed => _speed;

    public float SpurtAge => _spurt;

    public Vector2 ScreenHeading => _screenMotion;

    /// <summary>
    /// A stat ring at the feet, a pillar of light and a ring of rays, with sparkles on top for a gold skill.
    /// A burst skill plays its own effect instead.
    /// </summary>
    void DrawSkillFlare(CanvasItem canvas, float p, Color c, bool gold, float body, float u, Vector2 feet, int seed, string stat, bool burst, bool debuff)
    {
        // Quadratic ease-out of progress: p=0.5 gives 0.75, so the ring grows quickly from 0.45
        // body and slows as it nears 1.85 body.
        float ease = 1 - (1 - p) * (1 - p);
        float ring = body * (0.45f + 1.4f * ease);
        // Maps p from 0.25–1 onto 0–1 (p=0.625 gives 0.5) and stays 0 before p=0.25, so the second
        // ring only starts a quarter of the way in.
        float late = Mathf.Clamp((p - 0.25f) / 0.75f, 0, 1);
        float lateRing = body * (0.45f + 1.4f * (1 - (1 - late) * (1 - late)));
        // DrawSkills passes burst as Seconds == 0, so skills with no duration get the stat sprite
        // effect instead of the ring and pillar.
        if (burst)
        {
            if (!debuff)
            {
                string effect = "Pfx_Skill_" + stat;
                PmdFx.Draw(canvas, effect, PmdFx.FrameAt(effect, p), feet, Colors.White, 1, false, false, 2f, float.PositiveInfinity);
            }
            // A debuff burst skips its effect but a gold one still gets sparkles, and only over
            // the first 60% of progress.
            if (!gold || p > 0.6f)
            {
                return;
            }
            for (int n = 0; n < 3; n++)
            {
                // Three sparkles a third of a turn apart, jittered by the hash so the same seed
                // places them the same way on every frame.
                float angle = Mathf.Tau * (n + SpeedFx.Hash(seed, n)) / 3;
                // The 0.7 on y flattens the orbit into an ellipse, centred 0.6 body above the feet
                // and widening with ease.
                Vector2 at = new Vector2(0, _footY - body * 0.6f) + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.7f) * body * (0.6f + 0.6f * ease);
                // Dividing by 0.6 plays the whole sparkle animation within the window the check
                // above allows.
                PmdFx.Draw(canvas, "Pfx_Sparkle", PmdFx.FrameAt("Pfx_Sparkle", p / 0.6f), at.Round(), Colors.White, 1, false, false, 2f, float.PositiveInfinity);
            }
            return;
        }
        string ringName = "Stat_" + stat + "_Ring";
        // Sprite rings are used only when the pixel canvas is on and this stat has ring frames,
        // otherwise the ring is drawn as vectors.
        if (PixelCanvas.On && PmdFx.Frames(ringName) > 0)
        {
            // The ring runs 1.4 times as fast as p (0.7 at p=0.5) and is held at 0.99 once p
            // passes about 0.71.
            PmdFx.Draw(canvas, ringName, PmdFx.FrameAt(ringName, Mathf.Min(0.99f, p * 1.4f)), feet, Colors.White, 1, false, false, 2f, float.PositiveInfinity);
            if (late > 0)
            {
                // The second ring follows late's own timeline, so it starts at p=0.25 and finishes
                // with the flare.
                PmdFx.Draw(canvas, ringName, PmdFx.FrameAt(ringName, late), feet, Colors.White, 2, false, false, 2f, float.PositiveInfinity);
            }
            // Lines scatter across at least 10 units either side, wider for a broader sprite.
            float spread = Mathf.Max(10f, _sprites.HalfWidth * 2);
            string lineName = "Stat_" + stat + "_Line";
            for (int n = 0; n < 5; n++)
            {
                // Each of the five lines starts 0.08 of progress after the one before and runs
                // over 0.6, so the last starts at p=0.32 and ends at 0.92.
                float line = (p - n * 0.08f) / 0.6f;
                // Hash offsets 40 and 50 keep these positions independent of the sparkles and rays
                // that use the same seed.
                float x = (SpeedFx.Hash(seed, n + 40) * 2 - 1) * (spread + 6);
                PmdFx.Draw(canvas, lineName, PmdFx.FrameAt(lineName, line), new Vector2(x, _footY - body * (0.35f + 0.3f * SpeedFx.Hash(seed, n + 50))), Colors.White, 1, false, true, 2f, float.PositiveInfinity);
            }
        }
        else
        {
            // Squashes y to 0.36 so the circle lies flat on the ground as an ellipse; the
            // transform is reset afterwards so the pillar and rays draw unscaled.
            canvas.DrawSetTransform(feet, 0, new Vector2(1, 0.36f));
            // Fill, dark outline and light inner ring all fade linearly with 1 - p.
            canvas.DrawCircle(Vector2.Zero, ring, new Color(c, 0.22f * (1 - p)));
            canvas.DrawArc(Vector2.Zero, ring, 0, Mathf.Tau, 40, new Color(c.Darkened(0.6f), 0.55f * (1 - p)), 7 * u);
            canvas.DrawArc(Vector2.Zero, ring, 0, Mathf.Tau, 40, new Color(c.Lightened(0.4f), 1 - p), 3.2f * u);
            if (late > 0)
            {
                canvas.DrawArc(Vector2.Zero, lateRing, 0, Mathf.Tau, 40, new Color(gold ? Colors.White : c.Lightened(0.5f), 0.75f * (1 - late)), 2 * u);
            }
            canvas.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }

        // Starts at half strength, reaches full by p=0.05 and then fades with 1 - p; at p=0.02 it
        // is 0.7 × 0.98.
        float fade = (1 - p) * Mathf.Min(1, p / 0.1f + 0.5f);
        float width = body * (0.5f + 0.3f * ease);
        // The pillar reaches 2.5 body above the feet.
        float top = _footY - body * 2.5f;
        Color glow = new Color(c.Lightened(0.3f), 0.8f * fade);
        Color clear = new Color(c, 0);
        // A trapezoid narrowing to 0.6 of its base width, with vertex colours that fade to clear
        // at the top.
        canvas.DrawPolygon(
            new Vector2[] { new(-width, _footY), new(width, _footY), new(width * 0.6f, top), new(-width * 0.6f, top) },
            new Color[] { glow, glow, clear, clear });
        Color core = new Color(1, 1, 1, 0.85f * fade);
        Color coreClear = new Color(1, 1, 1, 0);
        // A narrower white core inside the coloured pillar, with the same fade.
        canvas.DrawPolygon(
            new Vector2[] { new(-width * 0.32f, _footY), new(width * 0.32f, _footY), new(width * 0.12f, top), new(-width * 0.12f, top) },
            new Color[] { core, core, coreClear, coreClear });

        // Rays show only during the first half; left runs from 1 down to 0 across it.
        if (p < 0.5f)
        {
            float left = 1 - p / 0.5f;
            Vector2 centre = new Vector2(0, _footY - body * 0.55f);
            for (int n = 0; n < 10; n++)
            {
                // Ten rays a tenth of a turn apart, each jittered by up to half a step.
                float angle = Mathf.Tau * (n + 0.5f * SpeedFx.Hash(seed, n + 20)) / 10;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.8f);
                // The base half-width shrinks with left, while the tip moves out from 0.9 to 2.0
                // body.
                Vector2 side = new Vector2(-dir.Y, dir.X) * 2.2f * u * left;
                Vector2 inner = centre + dir * body * 0.6f;
                Vector2 outer = centre + dir * body * (0.9f + 1.1f * (1 - left));
                Color ray = new Color(c.Lightened(0.5f), 0.9f * left);
                // One triangle per ray, fading to clear at its outer point.
                canvas.DrawPrimitive(new Vector2[] { inner + side, inner - side, outer }, new Color[] { ray, ray, new Color(ray, 0) }, null);
            }
        }
        if (!gold)
        {
            return;
        }
        // Gold gets six sparkles on the same hashes as the burst sparkles, on a wider orbit that
        // grows with ease.
        for (int n = 0; n < 6; n++)
        {
            float angle = Mathf.Tau * (n + SpeedFx.Hash(seed, n)) / 6;
            Vector2 at = new Vector2(0, _footY - body * 0.55f) + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.7f) * body * (0.5f + 0.9f * ease);
            // When the pixel canvas is off, or the sprite draw returns false, a drawn cross glint
            // stands in.
            if (!PixelCanvas.On || !PmdFx.Draw(canvas, "Captivate_Sparkle", PmdFx.FrameAt("Captivate_Sparkle", p), at.Round(), Colors.White, 1, false, false, 2f, float.PositiveInfinity))
            {
                // Arms are 3 to 5 u long and shrink with 1 - p; the vertical arm is 1.3 times
                // longer.
                float arm = (3 + 2 * SpeedFx.Hash(seed, n + 9)) * u * (1 - p);
                Color glint = new Color(1, 0.96f, 0.7f, 1 - p);
                canvas.DrawLine(at - new Vector2(arm, 0), at + new Vector2(arm, 0), glint, 1.5f * u);
                canvas.DrawLine(at - new Vector2(0, arm * 1.3f), at + new Vector2(0, arm * 1.3f), glint, 1.5f * u);
            }
        }
    }

    /// <summary>Chevrons or streaks flowing off the racer's back while a speed skill lasts.</summary>
    void DrawSkillRush(CanvasItem canvas, float age, float seconds, Color c, bool accel, float body, float u, Vector2 back)
    {
        // Fades in over the first 0.25 s and out over the last 0.6 s; at age 0.1 of a 3 s skill
        // this is 0.4.
        float fade = Mathf.Min(1, age / 0.25f) * Mathf.Min(1, (seconds - age) / 0.6f);
        for (int n = 0; n < 3; n++)
        {
            // Each of the three marks loops 3.2 times a second, offset by its slot and by the
            // racer's index so racers don't pulse in step; PosMod keeps the cycle in 0–1.
            float cycle = Mathf.PosMod(age * 3.2f + n * 0.37f + Info.Index * 0.17f, 1);
            // Marks stack at 0.25, 0.5 and 0.75 body and slide back along back from 0.4 to 1.5
            // body.
            Vector2 at = new Vector2(0, _footY - body * (0.25f + 0.25f * n)) + back * body * (0.4f + 1.1f * cycle);
            // The sine is zero at both ends of the cycle, so a mark's jump back to its start isn't
            // seen.
            float alpha = fade * Mathf.Sin(Mathf.Pi * cycle);
            if (accel)
            {
                // The chevron points against back, forward along the course; a wide dark stroke
                // under a narrow light one gives an outline.
                DrawChevron(canvas, at, -back, 5 * u, new Color(c.Darkened(0.6f), 0.5f * alpha), 5 * u);
                DrawChevron(canvas, at, -back, 5 * u, new Color(c.Lightened(0.3f), alpha), 2.2f * u);
            }
            else
            {
                float length = body * (0.7f + 0.3f * n);
                if (PixelCanvas.On)
                {
                    PixelLine(canvas, at, at + back * length, new Color(c.Lightened(0.4f), alpha), new Color(c.Darkened(0.6f), alpha), true);
                }
                else
                {
                    // The dark underline runs one unit past each end of the light line.
                    canvas.DrawLine(at - back, at + back * (length + 1), new Color(c.Darkened(0.6f), 0.5f * alpha), 6 * u);
                    canvas.DrawLine(at, at + back * length, new Color(c.Lightened(0.4f), alpha), 3 * u);
                }
            }
        }
    }

    /// <summary>Each skill as it plays: the flare when it fires, the rush while a speed skill lasts, the crosses of a heal.</summary>
    void DrawSkills(CanvasItem canvas)
    {
        if (!SpeedFx.Enabled) return;
        float body = _sprites.BodyHeight * 2f;
        foreach (var (at, s) in SkillUses)
        {
            // Age is measured against this racer's clock _t. A use still in the future is skipped,
            // as is one older than max(1, Seconds), so a zero-second burst still gets its full 1 s
            // flare.
            float age = (float)(_t - at);
            if (age < 0 || age >= Math.Max(1f, s.Seconds)) continue;
            Color c = s.Tier == "gold" ? SkillGold : SkillColor(s);
            // Built from the start time in 60ths of a second plus the racer's index, so one use
            // keeps its jitter from frame to frame and two racers differ.
            int seed = (int)(at * 60) * 31 + Info.Index;
            if (age < 1f) DrawSkillFlare(canvas, age, c, s.Tier == "gold", body, 1f, new Vector2(0, _footY), seed, StatColour(s), s.Seconds == 0, s.Kind == "debuff");
            // The rush trails opposite the course motion and runs only while the skill lasts.
            if (s.Kind is "speed" or "accel" && age < s.Seconds) DrawSkillRush(canvas, age, s.Seconds, c, s.Kind == "accel", body, 1f, -_motion.Normalized());
            if (s.Kind == "recovery" && age < 1f) DrawSkillHeal(canvas, age, c, body, 1f, seed);
        }
    }

    /// <summary>A signature's heal, as the crosses a healing skill rises in, over its 1.4 s.</summary>
    void DrawHeal(CanvasItem canvas, bool front, SignatureCast cast, float a, float h, float body)
    {
        // Only the front pass draws; dividing by 1.4 turns seconds into progress, and the cast's
        // tick seeds the jitter.
        if (front) DrawSkillHeal(canvas, a / 1.4f, TypeColor(cast.Skill.Type), body, 1f, cast.Tick);
    }

    /// <summary>Rising crosses for a healing skill, or the recovery effect where pixel art has one.</summary>
    void DrawSkillHeal(CanvasItem canvas, float p, Color c, float body, float u, int seed)
    {
        // The pixel effect sits 60 units above the feet and is given whether the racer heads
        // right; if it draws, the crosses are skipped.
        if (PixelCanvas.On && PmdFx.Draw(canvas, "Pfx_Recovery", PmdFx.FrameAt("Pfx_Recovery", p), new Vector2(0, _footY - 60), Colors.White, 1, _motion.X > 0, false, 2f, float.PositiveInfinity))
        {
            return;
        }
        for (int n = 0; n < 4; n++)
        {
            // Four crosses, each starting 0.15 of progress after the last and rising over 0.55, so
            // the fourth runs from p=0.45 to 1.0.
            float rise = (p - n * 0.15f) / 0.55f;
            if (rise < 0 || rise >= 1)
            {
                continue;
            }
            // Spread ±0.45 body across the racer and shifted 0.2 body against the direction of
            // travel.
            float x = (SpeedFx.Hash(seed, n) * 2 - 1) * body * 0.45f - _motion.X * body * 0.2f;
            Vector2 at = new Vector2(x, _footY - body * (0.4f + 0.9f * rise));
            float size = (3.2f + 1.2f * SpeedFx.Hash(seed, n + 5)) * u;
            // Fades in over the first fifth of its rise, then out linearly to the top.
            float alpha = Mathf.Min(1, rise / 0.2f) * (1 - rise);
            Color outline = new Color(c.Darkened(0.6f), 0.55f * alpha);
            // Two bars form the plus; each outline bar is u larger on every side than its fill bar
            // drawn below.
            canvas.DrawRect(new Rect2(at - new Vector2(size + u, size * 0.35f + u), new Vector2(2 * (size + u), 2 * (size * 0.35f + u))), outline);
            canvas.DrawRect(new Rect2(at - new Vector2(size * 0.35f + u, size + u), new Vector2(2 * (size * 0.35f + u), 2 * (size + u))), outline);
            Color fill = new Color(c.Lightened(0.35f), alpha);
            canvas.DrawRect(new Rect2(at - new Vector2(size, size * 0.35f), new Vector2(2 * size, size * 0.7f)), fill);
            canvas.DrawRect(new Rect2(at - new Vector2(size * 0.35f, size), new Vector2(size * 0.7f, 2 * size)), fill);
        }
    }

    /// <summary>
    /// Draws a V whose point is at tip, with arms reaching size back along dir and size out to
    /// either side, so they sit at 45 degrees.
    /// </summary>
    static void DrawChevron(CanvasItem canvas, Vector2 tip, Vector2 dir, float size, Color color, float width)
    {
        Vector2 along = dir.Normalized();
        Vector2 side = new Vector2(-along.Y, along.X);
        canvas.DrawPolyline(new Vector2[] { tip - along * size + side * size, tip, tip - along * size - side * size }, color, width);
    }

    public bool SkinReacts => _skinFx?.Reacts ?? false;

    public SkinMoments SkinMoments => _skinFx?.Moments ?? default;

    /// <summary>
    /// Null without a skin effect; otherwise the same pose string ShowSkin hands the effect.
    /// </summary>
    public string? SkinPose => _skinFx == null ? null : _skinStanding ? "stand" : "run";

    void AddSkin()
    {
        // Without a skin effect for what this racer wears there is no material, particle or layer,
        // and the skin properties fall back to their defaults.
        _skinFx = SkinFx.For(SkinArt.Worn(Info), Info.Species.Sprite, "race");
        if (_skinFx == null)
        {
            return;
        }
        _skinMaterial = _skinFx.Material();
        if (_skinMaterial != null)
        {
            _sprite.Material = _skinMaterial;
        }
        // The particle layer is created only for skins with particles; ShowSkin relies on
        // _skinParticles and _skinLayer being set together.
        if (_skinFx.Particles.Length == 0)
        {
            return;
        }
        // Index × 7919 + 1 gives each racer its own particle seed.
        _skinParticles = new SkinParticles(_skinFx, Info.Index * 7919 + 1, 1f);
        _skinLayer = new SkinLayer { Racer = this };
        AddChild(_skinLayer);
        // Places the layer right after the sprite, so its particles draw just above it.
        MoveChild(_skinLayer, _sprite.GetIndex() + 1);
    }

    void ShowSkin()
    {
        // Nothing is shown until the sprite has a texture, since the material and particles are
        // read off it.
        if (_skinFx == null || _sprite.Texture == null)
        {
            return;
        }
        if (_skinFx.Reacts)
        {
            _skinFx.Moments = SkinMomentsNow();
            _skinFx.Pose = _skinStanding ? "stand" : "run";
            // Beat alternates between 1 and 0.45 on even and odd skin frames.
            _skinFx.Beat = _skinFrame % 2 == 0 ? 1f : 0.45f;
            if (_skinMaterial != null)
            {
                _skinFx.ShowMoments(_skinMaterial);
            }
        }
        if (_skinMaterial != null)
        {
            SkinFx.Show(_skinMaterial, _sprite.Texture, _fullRegion, (float)_t);
        }
        // The particles step only when the texture has a skin painting registered.
        if (_skinParticles == null || SkinArt.Of(_sprite.Texture) is not { } painting)
        {
            return;
        }
        // The float region is converted to integers to give the painting's pixel rectangle.
        Rect2I region = new Rect2I((Vector2I)_fullRegion.Position, (Vector2I)_fullRegion.Size);
        // Steps by the time since the last step; _skinAt is then moved up so the next call
        // measures from here.
        _skinParticles.Step((float)(_t - _skinAt), painting.Fx, painting.Width, (region.Position.X, region.Position.Y, region.Size.X, region.Size.Y));
        _skinAt = _t;
        _skinLayer!.QueueRedraw();
    }

    /// <summary>How strongly each race moment is playing right now: signature moves, spurts, overtakes and a win.</summary>
    SkinMoments SkinMomentsNow()
    {
        // Each moment takes the strongest of all its events, so overlapping signatures or
        // overtakes don't add up.
        float signature = 0;
        float spurt = 0;
        float overtake = 0;
        foreach (var (at, _, _) in Signatures)
        {
            signature = Math.Max(signature, SkinMoments.Burst(_t - at, 0.15, 1.6, 0.8));
        }
        foreach (var (from, until) in Spurts)
        {
            spurt = Math.Max(spurt, SkinMoments.Spell(_t, from, until, 0.4, 0.6));
        }
        foreach (double at in Overtakes)
        {
            overtake = Math.Max(overtake, SkinMoments.Burst(_t - at, 0.1, 0.6, 0.6));
        }
        // Only the first-placed racer, once finished, gets a win moment, held open with no end
        // time.
        float win = Place == 0 && FinishedAt >= 0 ? SkinMoments.Spell(_t, FinishedAt, double.MaxValue, 0.3, 0.6) : 0f;
        return new SkinMoments(signature, spurt, overtake, win, SpeedFx.Wet);
    }

    /// <summary>
    /// Tints by the first species type unless there are none or it is "normal".
    /// </summary>
    Color SpurtTint =>
        SpeedFx.Enabled && Info.Species.Types is { Length: > 0 } types && types[0] != "normal"
            ? TypeColor(types[0])
            : SpurtColor;

    /// <summary>
    /// Types with no entry get None, and ShowSpeed adds no mote for them.
    /// </summary>
    static Trail TrailOf(string type) => type switch
    {
        "fire" => Trail.Ember,
        "water" => Trail.Droplet,
        "electric" => Trail.Spark,
        "grass" or "bug" => Trail.Leaf,
        "ice" => Trail.Frost,
        "poison" => Trail.Bubble,
        "ghost" => Trail.Wisp,
        "fairy" or "psychic" => Trail.Glitter,
        "rock" or "ground" => Trail.Pebble,
        "flying" => Trail.Feather,
        "dragon" => Trail.Flame,
        "dark" => Trail.Smoke,
        "steel" => Trail.Steel,
        "fighting" => Trail.Heat,
        _ => Trail.None,
    };

    public Vector2? ScreenFrom { get; private set; }

    /// <summary>
    /// Takes the head-to-feet height, at least 16 units, and measures its length once transformed
    /// to the screen.
    /// </summary>
    public float ScreenHeight =>
        GetGlobalTransformWithCanvas()
            .BasisXform(new Vector2(0, Mathf.Max(16, _footY - _headY)))
            .Length();

    /// <summary>Where the racer's feet stand and their nose is a step ahead, in screen points.</summary>
    public (Vector2 Feet, Vector2 Nose) ScreenAcross()
    {
        Vector2 foot = Position + new Vector2(0, _footY);
        if (SpeedFx.Project is { } project)
        {
            // Under a projection the feet are projected at -1 and the nose at StepRate; each
            // point's y is moved 24 units per unit of that value's difference from Lane.
            return (project(foot + new Vector2(0, (-1 - Lane) * 24), -1), project(foot + new Vector2(0, (StepRate - Lane) * 24), StepRate));
        }
        Transform2D t = GetGlobalTransformWithCanvas();
        // Without a projection the nose is simply 100 units straight up from the feet.
        return (t * new Vector2(0, _footY), t * new Vector2(0, _footY - 100));
    }

    /// <summary>The racer's middle, where an effect on the person belongs.</summary>
    public Vector2 ScreenBody => GetGlobalTransformWithCanvas() * new Vector2(0, (_headY + _footY) / 2);

    void AddSpeed()
    {
        if (!SpeedFx.Available)
        {
            return;
        }
        // With ZIndex -1 and moved to the first child slot, the kick marks draw beneath the racer.
        _kickLayer = new TrailLayer { Racer = this, Kicks = true, ZIndex = -1 };
        AddChild(_kickLayer);
        MoveChild(_kickLayer, 0);
        AddSkills();
        AddMarks();
    }

    /// <summary>Where a screen point lands once it's the one being drawn, so every effect on a racer sits on the pixel that racer sits on.</summary>
    /// <remarks>The resting place, not where the swim offset has it right now: a particle is captured once and keeps the offset of when it was, so snapping to the moving sprite would slide every droplet from before by the distance travelled.</remarks>
    Vector2 OnGrid(Vector2 at) => PixelCanvas.Snap(at, _sprite.Position + _sprite.Offset * _sprite.Scale);

    void ShowSpeed()
    {
        // Follow runs first so that every mark laid below records the current screen heading.
        Follow();
        if (_kickLayer == null)
        {
            return;
        }
        bool on = SpeedFx.Enabled;
        // A ghost hides only its kicks; skill effects and marks still show.
        _kickLayer.Visible = on && !Ghost;
        if (_skillLayer != null)
        {
            _skillLayer.Visible = on;
        }
        if (_markLayer != null)
        {
            _markLayer.Visible = on;
        }
        if (!on)
        {
            // Turning effects off undoes the nod and the drafting build-up.
            _sprite.Skew = 0;
            _draftLevel = 0;
            return;
        }
        _pace = SpeedFx.PaceOf(_speed);
        _drive = SpeedFx.DriveOf(_speed);
        // Sleeping or between scenes, the marks fly where their clock says and this
        // racer is already somewhere else: every mote has to bleed away where it is.
        if (_t < _strideClock || _t - _strideClock > 0.3)
        {
            _strides.Clear();
            _motes.Clear();
            _draftLevel = 0;
        }
        // The previous clock is kept so the stride and mote checks can tell whether an interval
        // boundary was crossed since the last call.
        double lastShown = _strideClock;
        _strideClock = _t;
        if (Draft != null)
        {
            _lastDraft = Draft;
        }
        // Elapsed time is capped at 0.2 s so one long frame can't jump the level; drafting builds
        // over 0.4 s and drops over 0.3 s.
        float seen = (float)Math.Clamp(_t - lastShown, 0, 0.2);
        _draftLevel = Mathf.Clamp(_draftLevel + (Draft != null ? seen / 0.4f : -seen / 0.3f), 0, 1);
        _strides.RemoveAll(s => _t - s.Item1 > TrailSeconds);
        _motes.RemoveAll(m => _t - m.Item1 > 0.6f);
        RacerAction shown = _action;
        Kick kick = shown switch
        {
            RacerAction.Wade => Kick.Splash,
            RacerAction.Fly => Kick.Wind,
            RacerAction.Climb => Kick.Grit,
            _ => Kick.Dust,
        };
        // A racer on the run (or in the scene where one is), at speed, on their feet.
        bool legs = _speed > 4 && _sprite.Visible && _under < 0.5f && _phase < 0.5f && _ride < 0.5f &&
                    shown is not (RacerAction.Gate or RacerAction.Exhausted or RacerAction.Finished);
        // Walking or standing still: nothing thrown, nothing vaulted, nothing changed shape.
        bool moving = legs && !(shown == RacerAction.Wade && _speed < 8);
        _running = moving && kick == Kick.Dust && !_swimming && _hop == 0f && shown != RacerAction.Stumble;
        // Fast and flying or swimming: the wake or the backwash, where a stride would be.
        if (_hop > 0.2f || (_swimming && kick == Kick.Dust))
        {
            kick = _swimming ? Kick.Splash : Kick.Wind;
        }
        // On the ground, what it's crossing is what leaves the mark.
        if (kick == Kick.Dust)
        {
            kick = _ground switch
            {
                Hazard.TallGrass => Kick.Grass,
                Hazard.Mud => Kick.Mud,
                Hazard.Sand => Kick.Sand,
                Hazard.Ice => Kick.Ice,
                Hazard.Embers => Kick.Embers,
                Hazard.ToxicMarsh => Kick.Marsh,
                _ => SpeedFx.Wet > 0.4f && SpeedFx.Snow < 0.3f ? Kick.Puddle : Kick.Dust,
            };
        }

        // steps is 1 while _spurt is non-negative, which shortens the mote interval and raises the
        // nod.
        float steps = _spurt >= 0 ? 1 : 0;
        // Splash and wind marks fall every 0.05 s; ground strides every 0.22 s, shortening by 0.1
        // as pace rises, to 0.12 at pace 1.
        double stride = kick is Kick.Splash or Kick.Wind ? 0.05 : 0.22 - 0.1 * _pace;
        // A stride is added whenever _t crosses a multiple of the interval since the last call, or
        // when lastShown is negative; the 0.31 × index offset staggers racers.
        if (moving && (lastShown < 0 || (int)(_t / stride + Info.Index * 0.31) != (int)(lastShown / stride + Info.Index * 0.31)))
        {
            Color dust = kick switch
            {
                Kick.Splash => new Color("e8f6ff"),
                Kick.Wind => Colors.White,
                _ => SpeedFx.Snow > 0.4f ? new Color("f4f8ff") : (_look?.Floor.FloorTone ?? new Color("d8c8a0")).Lerp(new Color("f4ecd8"), 0.45f),
            };
            // Position, lane, heading and colour are stored as they are now, so the mark stays
            // where it was laid.
            _strides.Add((_t, Position, Lane, _footY, kick, dust, _drive, _screenMotion));
        }

        string[] types = Info.Species.Types;
        if (moving && types.Length > 0)
        {
            // The interval shortens with drive and spurt: at drive 0 without a spurt it is 0.17 s,
            // and at drive 1 with a spurt it is 0.04 s.
            double rate = 0.17 - 0.06 * _drive - 0.07 * steps;
            // Unlike strides, a negative lastShown adds no mote.
            if (lastShown >= 0 && (int)(_t / rate + Info.Index * 0.53) != (int)(lastShown / rate + Info.Index * 0.53))
            {
                int mote = (int)(_t * 60) * 31 + Info.Index;
                // A dual-typed species picks either of its types with even odds, seeded per mote.
                string type = types.Length > 1 && SpeedFx.Hash(mote, 3) < 0.5f ? types[1] : types[0];
                if (TrailOf(type) != Trail.None)
                {
                    _motes.Add((_t, Position, Lane, _footY, 0.15f + 0.6f * SpeedFx.Hash(mote, 4), type, Mathf.Max(_drive, steps), _screenMotion, mote));
                }
            }
        }

        RacerAction action = _action;
        bool movingForward = action is RacerAction.Run or RacerAction.Burst || (action == RacerAction.Wade && _speed > 8);
        // Leans 0.05 forward plus up to 0.12 more with pace or spurt, but only while running on
        // the ground.
        float nod = movingForward && _hop == 0 && !_swimming ? 0.05f + (0.12f * Mathf.Max(_pace, steps)) : 0;
        if (PullingUp && _hop == 0 && !_swimming)
        {
            nod = -0.06f;
        }
        // Scaled by horizontal motion, so the lean follows the facing and fades on a vertical
        // heading.
        nod *= Mathf.Clamp(_motion.X, -1, 1);
        _sprite.Skew = -nod;

        _kickLayer.QueueRedraw();
        if (_skillLayer != null)
        {
            _skillLayer.QueueRedraw();
        }

        ShowMarks();
    }

    /// <summary>
    /// The course Godot steps along and the screen it's drawn over, measured a step ahead:
    /// the world's axes are not the screen's, and every effect that carries a racer along lies along one and must do it along the other.
    /// </summary>
    void Follow()
    {
        Transform2D screen = GetGlobalTransformWithCanvas();
        // The heading pushed through the canvas transform is the fallback when there is no 3D
        // projection.
        Vector2 seen = screen.BasisXform(_heading);
        Vector2 feet = Position + new Vector2(0, _footY);
        if (SpeedFx.Project is { } project && GetViewport().GetCamera3D() is { } camera)
        {
            // With a 3D camera, the screen direction is measured by projecting the feet and a
            // point 8 units ahead, as long as the feet aren't behind the camera.
            if (!camera.IsPositionBehind(Hd2dStage.World(feet, Lane)))
            {
                Vector2 ahead = project(feet + _heading * 8, Lane) - project(feet, Lane);
                if (ahead.LengthSquared() > 0.01f)
                {
                    seen = ahead;
                }
            }
        }
        // A zero-length heading leaves the last screen and course motion as they were.
        if (seen.LengthSquared() < 1e-6f)
        {
            return;
        }
        _screenMotion = seen.Normalized();
        // Mapping the screen direction back into the node's space gives a _motion that agrees with
        // what the viewer sees.
        Vector2 course = screen.AffineInverse().BasisXform(_screenMotion);
        if (course.LengthSquared() > 1e-6f)
        {
            _motion = course.Normalized();
        }
        // Both are cleared on every call and set again only when head-on and a camera is found.
        ScreenFrom = null;
        _from = null;
        if (SpeedFx.HeadOn && GetViewport().GetCamera3D() is { } to)
        {
            Vector3 along = Hd2dStage.World(feet + _heading, Lane + _drift) - Hd2dStage.World(feet, Lane);
            // A point 1000 units behind the camera, back along the course, is unprojected to give
            // where the flow appears to come from.
            Vector3 stepStart = to.GlobalPosition - along.Normalized() * 1000;
            if (along.LengthSquared() > 1e-8f && !to.IsPositionBehind(stepStart))
            {
                ScreenFrom = to.UnprojectPosition(stepStart);
                _from = screen.AffineInverse() * ScreenFrom.Value;
            }
        }
    }
}
