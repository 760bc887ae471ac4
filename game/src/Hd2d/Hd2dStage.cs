using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using TorsaTec.Game.Art;
using TorsaTec.Sim;
using static TorsaTec.Game.Hd2d.Hd2dCurve;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// The whole HD-2D room: terrain, grandstand, sky, the set pieces, the depth of field and the
/// colour grade, and the camera that ties them to the race.
/// </summary>
public sealed partial class Hd2dStage : Node3D
{
    /// <summary>Each racer's shadow: its own sprite, casting in the scene's light.</summary>
    public void Shadow(int i, Sprite2D body, Vector3 at, bool visible)
    {
        // Shadow sprites are grown lazily to cover index i and are never removed; hidden racers
        // keep their sprite.
        while (_shadows.Count <= i)
        {
            var sh = new Sprite3D { PixelSize = 2f * U, Billboard = BaseMaterial3D.BillboardModeEnum.FixedY,
                AlphaCut = SpriteBase3D.AlphaCutMode.Discard, TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
                RegionEnabled = true, Centered = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
                Layers = 524289u };
            AddChild(sh);
            _shadows.Add(sh);
        }
        var s = _shadows[i];
        visible &= body.Texture != null && body.IsVisibleInTree();
        NoteRacer(i, at, visible);
        s.Visible = visible;
        if (ArtRacers.On)
        {
            // (re)open on demand: a freed one can hide behind a valid reference
            if (_artRacers == null || !GodotObject.IsInstanceValid(_artRacers))
            {
                _artRacers = ArtRacers.Of(this);
            }
            _artRacers.Place(i, body, at, visible, _camera);
        }
        if (!visible)
        {
            return;
        }
        // The same texture, casting its shadow in the same light as everything else.
        s.Texture = body.Texture;
        s.RegionRect = body.RegionRect;
        s.FlipH = body.FlipH;
        // The offset flips Y and lifts by the region height, because a Sprite3D's Y runs up while
        // the 2D body's runs down.
        s.Offset = new Vector2(body.Offset.X, -body.Offset.Y - body.RegionRect.Size.Y);
        // its own sideways, swung to the road's
        var right = body.Position.X == 0 ? Vector3.Right : new Basis(Vector3.Up, Heading(Unwarp(at).X)) * Vector3.Right;
        s.Position = at + (right * body.Position.X + Vector3.Down * body.Position.Y) * U;
    }

    /// <summary>The picture's light, air and haze.</summary>
    private static Godot.Environment MakeEnvironment() => new()
    {
        BackgroundMode = Godot.Environment.BGMode.Color,
        BackgroundColor = new Color(0.62f, 0.75f, 0.9f),
        ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled,
        AmbientLightSource = Godot.Environment.AmbientSource.Color,
        AmbientLightColor = new Color(0.62f, 0.68f, 0.82f),
        AmbientLightEnergy = 0.38f,
        TonemapMode = Godot.Environment.ToneMapper.Filmic,
        FogEnabled = true,
        FogLightColor = new Color(0.8f, 0.86f, 0.95f),
        FogMode = Godot.Environment.FogModeEnum.Depth,
        FogDensity = 0.7f, FogDepthBegin = 40f, FogDepthEnd = 300f, FogDepthCurve = 1.2f,
        FogSkyAffect = 0f,
        AdjustmentEnabled = true,
        AdjustmentSaturation = 0.95f,
        AdjustmentContrast = 1.05f
    };

    /// <summary>The depth of field and the grade (tinted shadows and highlights, a soft
    /// vignette).</summary>
    public CanvasLayer MakePostFx(int layer)
    {
        var canvas = new CanvasLayer { Layer = layer };
        var shader = new Shader { Code = BlurShader };
        ShaderMaterial Pass(Vector2 dir, bool grade)
        {
            var m = new ShaderMaterial { Shader = shader };
            m.SetShaderParameter("dir", dir);
            m.SetShaderParameter("grade", grade);
            var rect = new ColorRect { Material = m, MouseFilter = Control.MouseFilterEnum.Ignore };
            rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            canvas.AddChild(rect);
            return m;
        }
        _blurH = Pass(new Vector2(1, 0), false);
        // The copy lets the vertical pass read the horizontal pass's result, so the two passes
        // make a separable blur. The grade is applied once, on the last pass.
        canvas.AddChild(new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport });
        _blurV = Pass(new Vector2(0, 1), true);
        return canvas;
    }

    /// <summary>
    /// Which furniture stands in somebody's way at any of these moments: close enough to a
    /// racer, and on the screen overlapping a racer's own rectangle. Indices only.
    /// </summary>
    public List<int> InTheWay(IReadOnlyList<Moment> moments)
    {
        var hit = new List<int>();
        var boxes = _terrain.FurnitureBoxes;
        var seen = new List<Rect2>();
        for (int i = 0; i < boxes.Count; i++)
        {
            var b = boxes[i];
            var center = b.GetCenter();
            foreach (var m in moments)
            {
                bool near = false;
                foreach (var (feet, _) in m.Racers)
                {
                    near |= feet.DistanceTo(center) < ClearReach;
                }
                if (!near)
                {
                    continue;
                }
                var onScreen = OnScreen(b, m.Moved);
                if (onScreen == null)
                {
                    continue;
                }
                seen.Clear();
                foreach (var (feet, top) in m.Racers)
                {
                    var round = Round(feet - m.Moved, top - m.Moved);
                    if (round != null)
                    {
                        seen.Add(round.Value);
                    }
                }
                // A box counts as in the way at the first moment it overlaps a padded racer
                // rectangle. The break stops checking further moments for that box.
                if (seen.Exists(r => r.Intersects(onScreen.Value, false)))
                {
                    hit.Add(i);
                    break;
                }
            }
        }
        return hit;
    }

    /// <summary>Each furniture box's opacity, by index.</summary>
    public void FadeFurniture(IReadOnlyDictionary<int, float> fades) => _terrain.FadeFurniture(fades);

    /// <summary>The box's eight corners on the screen, at this look's bend; null while any is
    /// behind the camera.</summary>
    private Rect2? OnScreen(Aabb box, Vector3 moved)
    {
        Rect2? rect = null;
        for (int p = 0; p < 8; p++)
        {
            var c = box.GetEndpoint(p) - moved;
            if (_camera.IsPositionBehind(c))
            {
                return null;
            }
            var u = _camera.UnprojectPosition(c);
            // The rectangle starts at the first corner with zero size and grows to take in the
            // other seven.
            rect = rect == null ? new Rect2(u, Vector2.Zero) : rect.Value.Expand(u);
        }
        return rect;
    }

    /// <summary>A racer as the screen has it: the feet and the head, padded by its own height
    /// left and right, and above.</summary>
    private Rect2? Round(Vector3 feet, Vector3 top)
    {
        if (_camera.IsPositionBehind(feet) || _camera.IsPositionBehind(top))
        {
            return null;
        }
        var position = _camera.UnprojectPosition(feet);
        var head = _camera.UnprojectPosition(top);
        float size = position.DistanceTo(head);
        float pad = 1.0f * size;
        var left = Mathf.Min(position.X, head.X) - pad;
        var right = Mathf.Max(position.X, head.X) + pad;
        // Vertical padding above the head is ClearAbove racer-heights; nothing is added below the
        // feet.
        var top_ = Mathf.Min(position.Y, head.Y) - ClearAbove * size;
        return new Rect2(left, top_, right - left, Mathf.Max(position.Y, head.Y) - top_);
    }

    /// <summary>Whether each look's own effects are held off.</summary>
    public bool FilmCalm { get; set; }

    /// <summary>The camera shots aim.</summary>
    public Camera3D FilmCamera => _camera;

    /// <summary>
    /// The room's light for a shot: the hour's two slots and the blend between them (0 at the
    /// first, 1 at the second), sun and ambient scales, and the sun's pitch (null follows the
    /// turn). A change of hour or scales rebuilds the sky.
    /// </summary>
    public void FilmLight(string from, string to, float w, float sun = 1, float air = 1, float? sunPitch = null)
    {
        var hour = (from, to, Mathf.Clamp(w, 0, 1));
        // Scales at exactly 1 are stored as null, so leaving them unset and passing 1 explicitly
        // compare equal and don't rebuild the sky.
        var light = sun != 1 || air != 1 ? ((float, float)?)(sun, air) : null;
        if (_filmHour != hour || _filmLight != light)
        {
            _heavensFor = null;
        }
        _filmHour = hour;
        _filmLight = light;
        _filmSunPitch = sunPitch;
    }

    /// <summary>The direction the sun shines.</summary>
    public Vector3 SunLight => -_sun.GlobalTransform.Basis.Z;

    /// <summary>A shot's own flash, and how much of it lands on the ground.</summary>
    public void FilmFlash(float flash, float land = 1)
    {
        _filmFlash = Mathf.Clamp(flash, 0, 1);
        _filmFlashLand = land;
    }

    /// <summary>The sky's turn for a shot; a change rebuilds the sky.</summary>
    public void FilmSky(FilmTurn? turn)
    {
        if (_filmTurn == turn)
        {
            return;
        }
        _filmTurn = turn;
        _heavensFor = null;
    }

    /// <summary>
    /// Sets the frame: the eye, what it looks at, the lens, the roll and the depth of field.
    /// On the road, the sun and the sight follow the course where the camera looks.
    /// </summary>
    public void Film(Vector3 eye, Vector3 at, float lens, Vector2 view, bool road, float roll = 0, float focus = 0.55f,
        float band = 1, float? sunTurn = null, float radius = 2.2f)
    {
        _camera.Position = eye;
        if (!eye.IsEqualApprox(at))
        {
            var dir = (at - eye).Normalized();
            // When looking almost straight up or down, Forward is used as the up vector, because
            // LookAt fails when the direction is parallel to up.
            var up = Mathf.Abs(dir.Dot(Vector3.Up)) > 0.995f ? Vector3.Forward : Vector3.Up;
            _camera.LookAt(at, up);
        }
        if (roll != 0)
        {
            _camera.RotateObjectLocal(Vector3.Back, Mathf.DegToRad(roll));
        }
        _camera.Fov = Mathf.Clamp(lens, 2, 120);
        float x = road ? Unwarp(at).X : 0;
        _heading = road ? Heading(x) : 0;
        SunHeading = sunTurn ?? (road ? Mathf.RadToDeg(_heading) : 0);
        // Shadow reach grows with the eye-to-target distance, so distant framings still shadow the
        // subject.
        _sun.DirectionalShadowMaxDistance = 60 + eye.DistanceTo(at);
        _terrain.HeadOn = road && YawFromSide(x) > 67.5f;
        Hd2dProjection.SetCamera(_camera, view);
        if (road)
        {
            Hd2dSight.Update(_camera, view, x);
        }
        if (_blurV == null)
        {
            return;
        }
        foreach (var pass in new[] { _blurH, _blurV })
        {
            pass.SetShaderParameter("focus", focus);
            // A band of 1 or more becomes 2, which in effect disables the blur falloff; smaller
            // bands are halved and never below 0.05.
            pass.SetShaderParameter("band", band >= 1 ? 2f : Mathf.Max(0.05f, band / 2));
            pass.SetShaderParameter("radius", radius);
        }
    }

    /// <summary>All the furniture shown or faded away at once.</summary>
    public void FilmFurniture(bool shown)
    {
        var fades = new Dictionary<int, float>();
        for (int i = 0; i < _terrain.FurnitureBoxes.Count; i++)
        {
            fades[i] = shown ? 0 : 1;
        }
        _terrain.FadeFurniture(fades);
    }

    /// <summary>How far the camera looks along the course at this point, in degrees: 0 from
    /// the side, 90 straight down the track.</summary>
    public float YawFromSide(float x)
    {
        var along = Warp(new Vector3(x + 1, 0, 5.5f)) - Warp(new Vector3(x, 0, 5.5f));
        var look = -_camera.GlobalBasis.Z;
        along.Y = look.Y = 0;
        if (along.LengthSquared() < 1e-6f || look.LengthSquared() < 1e-6f)
        {
            return 0;
        }
        // The absolute dot product makes facing up or down the track give the same angle, 0–90.
        return Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(Mathf.Abs(along.Normalized().Dot(look.Normalized())), 0, 1)));
    }

    /// <summary>The ground's height at a course point.</summary>
    public float Ground(float x, float z) => _terrain.HeightAt(x, z);

    public Node3D Terrain => _terrain;

    /// <summary>Whether the line between two points passes through the grandstand.</summary>
    public bool ThroughGrandstand(Vector3 from, Vector3 to)
    {
        var way = to - from;
        float length = way.Length();
        if (length < 0.001f)
        {
            return _terrain.InGrandstand(Unwarp(from));
        }
        // Samples every 0.5 units and stops one unit short of "to", so an end point just inside
        // the stand does not count.
        for (float d = 0; d < length - 1; d += 0.5f)
        {
            if (_terrain.InGrandstand(Unwarp(from + way * (d / length))))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The run's set pieces from the theme: lightning, a big moon, meteors, fireworks and a
    /// bell, and each look's own effects.
    /// </summary>
    private void AddSetPieces()
    {
        SetPieceCues.Clear();
        ArtLight.Flashes.Clear();
        foreach (var entry in Words(Theme.Fx))
        {
            var w = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (w[0])
            {
                case "lightning": _lightning = true; _farLightning = w.Length > 1 && w[1] == "far"; break;
                case "moon": _moonSize = w.Length > 1 && float.TryParse(w[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var d) ? d : 3f; break;
                case "meteors": _meteors = true; break;
                case "fireworks": _fireworks = true; break;
                case "bell": _bell = true; break;
            }
        }
        // each look's own effects, over its stretch of the course
        var course = Geometry;
        for (int i = 0; i < course.Course.Segments.Length && i < Theme.Looks.Length; i++)
        {
            foreach (var word in Words(Theme.Looks[i].Fx))
            {
                if (!Enum.TryParse<Fx>(word, true, out var kind))
                {
                    continue;
                }
                // A stretch spans the segment's start to the next segment's start, so StartX must
                // hold one more entry than the segments used.
                _stretches.Add(new Stretch(kind, i, course.StartX[i] * U, course.StartX[i + 1] * U));
            }
        }
        // The painter is created only when something draws with it; users call it through ?. or
        // check for null.
        if (_stretches.Count > 0 || _lightning || _fireworks)
        {
            _paint = new Hd2dFxPaint();
            AddChild(_paint);
        }
        BigMoon = _moonSize > 1;
        _skyMat.SetShaderParameter("moon_size", _moonSize);
        _skyMat.SetShaderParameter("meteors", _meteors ? 1f : 0f);
    }

    private static IEnumerable<string> Words(string list) =>
        list?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];

    // A steady pseudo-random value for two numbers.
    private static float H(int a, int b) => Hd2dFxPaint.Hash((uint)a, (uint)b);

    private float TrackY(float x) => _terrain.HeightAt(x, 5f);

    private static Vector3 Bent(float x, float y, float z) => Warp(new Vector3(x, y, z));

    /// <summary>Every effect's frame and every cue, at the shot's clock.</summary>
    private void AnimateSetPieces(double t)
    {
        // A backward jump of more than half a second counts as a restart, so cached bolt anchors
        // and firework scales are dropped and rebuilt for the replayed strikes.
        if (t < _fxLast - 0.5) // the clock restarted (a shot rewound): start the regular strikes over
        {
            _anchors.Clear();
            _fireScale.Clear();
        }
        // Cues fire only for a small forward step. On the first call (_fxLast NaN), after a
        // rewind, or after a jump of half a second or more, nothing sounds, so a seek never fires
        // a burst of stale cues.
        bool cues = !double.IsNaN(_fxLast) && t > _fxLast && t - _fxLast < 0.5;
        // where the clock stood at the last Update
        double was = _fxLast;
        _fxLast = t;
        // whether a cue's moment fell between the last Update and this one
        bool Passed(double at) => cues && at > was && at <= t;
        ArtLight.Flashes.Clear();
        float look = LookX();
        _paint?.Begin(_camera);
        float pop = _lightning ? Lightning(t, Passed) : 0;
        float white = Mathf.Max(pop, _filmFlash * _filmFlashLand);
        float flash = Mathf.Max(pop, _filmFlash);
        float dark = 0;
        foreach (var s in _stretches)
        {
            // A stretch's effects run only while the look point is within 44 units of its span, so
            // they can start before the camera reaches it. FilmCalm mutes them all.
            if (FilmCalm || look < s.X0 - 34f - 10 || look > s.X1 + 34f + 10)
            {
                continue;
            }
            switch (s.Kind)
            {
                case Fx.Arcs:
                    Arcs(s, t, look, Passed);
                    break;
                case Fx.Alarm:
                    Alarm(s, t, look, Passed);
                    break;
                case Fx.Waves:
                    Waves(s, t, look, Passed);
                    break;
                case Fx.Ice:
                    Ice(s, t, look, Passed);
                    break;
                case Fx.Lava:
                    Lava(s, t, look, Passed);
                    break;
                case Fx.Gusts:
                    Gusts(s, t, look, Passed);
                    break;
                case Fx.Dark:
                    dark = Mathf.Max(dark, Dark(s, look));
                    break;
                case Fx.Drips:
                    Drips(s, t, look, Passed);
                    break;
            }
        }
        if (_fireworks && SinceWin >= 0) // only after the win
        {
            Fireworks(Passed);
        }
        if (_bell)
        {
            // One bell per 11 s window, at a hashed offset of 3–7 s into it.
            int r = (int)Math.Floor(t / 11);
            if (Passed(r * 11 + 3 + H(r, 91) * 4))
            {
                SetPieceCues.Call("bell", 0.45f);
            }
        }
        if (dark > 0)
        {
            Glows(dark);
        }
        _paint?.End();
        // Lights are rewritten only while an effect is active, and once more on the frame after
        // dark or a film flash ends, so they settle back to the base values noted by NoteLight.
        if (_lightning || dark > 0 || _darkWas || _filmFlash > 0 || _filmFlashWas)
        {
            _filmFlashWas = _filmFlash > 0;
            _sun.LightEnergy = _baseSun * (1 + 1.7f * white) * (1 - 0.88f * dark);
            _env.AmbientLightEnergy = _baseAir * (1 + 2f * white) * (1 - 0.7f * dark);
            _env.AmbientLightColor = _baseAirColour.Lerp(new Color(0.82f, 0.88f, 1f), Mathf.Min(1, white));
            _skyMat.SetShaderParameter("flash", flash);
            _darkWas = dark > 0;
        }
        if (_moonSize > 1)
        {
            AimMoon();
        }
        // the sky's meteors face the camera's bearing
        if (_meteors)
        {
            var here = -_camera.GlobalBasis.Z;
            _skyMat.SetShaderParameter("view_az", Mathf.Atan2(here.X, -here.Z));
            const double Period = 2.3;
            int n = (int)Math.Floor(t / Period);
            double src = n * Period;
            if (Passed(src + 0.1))
            {
                SetPieceCues.Call("meteor", 0.25f);
            }
        }
        _racersWas.Clear();
        foreach (var (at, _) in _racersAt)
        {
            _racersWas.Add(at); // this frame's, for the next
        }
    }

    /// <summary>The course coordinate where the camera's view meets the track, no further than
    /// the room ahead (30 along the view when it doesn't look down).</summary>
    private float LookX()
    {
        var from = _camera.GlobalPosition;
        var toward = -_camera.GlobalBasis.Z;
        float x = Unwarp(from).X;
        float up = from.Y - TrackY(x);
        // Looking down, the view ray is followed until it reaches track height, capped at
        // RoomAhead. Level or upward views use a fixed 30.
        float t = toward.Y < -0.05f ? Mathf.Min(up / -toward.Y, RoomAhead) : 30;
        return Unwarp(from + toward * t).X;
    }

    /// <summary>This look's spot under each racer, and whether it is shown.</summary>
    private void NoteRacer(int i, Vector3 at, bool shown)
    {
        while (_racersAt.Count <= i)
        {
            _racersAt.Add((Vector3.Zero, false));
        }
        _racersAt[i] = (at, shown);
    }

    /// <summary>The room's resting light, the level every flash returns to.</summary>
    private void NoteLight()
    {
        float s = _sun.LightEnergy, g = _env.AmbientLightEnergy;
        var c = _env.AmbientLightColor;
        _baseSun = s;
        _baseAir = g;
        _baseAirColour = c;
    }

    /// <summary>When the k-th strike falls: far storms strike seldom.</summary>
    private double StrikeAt(int k)
    {
        double at = 2.5;
        float gap = _farLightning ? 9f : 4.5f;
        float spread = _farLightning ? 8f : 4.5f;
        for (int i = 0; i < k; i++)
        {
            // The first strike falls at 2.5 s. Near storms then strike every 4.5–9 s and far
            // storms every 9–17 s.
            at += gap + spread * H(i, 17);
        }
        return at;
    }

    /// <summary>The current strike's flash strength, its crack and thunder cues, and a near
    /// strike's bolt.</summary>
    private float Lightning(double t, Func<double, bool> passed)
    {
        int n = 0;
        // StrikeAt is rebuilt from zero for each k, so this scan costs grows with the square of
        // the strike count. Strike times come from a fixed hash, so they are the same on every
        // replay.
        while (StrikeAt(n + 1) <= t)
        {
            n++;
        }
        double start = StrikeAt(n);
        float age = (float)(t - start);
        // Flash shape: full for 0.07 s, a dip to 0.25 until 0.12 s, back to 0.85 until 0.2 s, then
        // an exponential fall. At age 0.5 that is 0.85·e^(−2.7) ≈ 0.057, and it is cut to zero
        // after 0.7 s.
        float pop = age < 0 ? 0 : age < 0.07f ? 1 : age < 0.12f ? 0.25f : age < 0.2f ? 0.85f : 0.85f * Mathf.Exp(-(age - 0.2f) * 9);
        if (age > 0.7f)
        {
            pop = 0;
        }
        if (_farLightning)
        {
            pop *= 0.35f;
        }
        // Both the previous strike and the current one are checked, because thunder can trail its
        // strike by up to 1.65 s, past the next strike's start.
        for (int k = Math.Max(0, n - 1); k <= n; k++)
        {
            double at = StrikeAt(k);
            // For a near storm, "far" (0..1) sets the crack's volume and how late the thunder
            // comes. A far storm always takes the full delay and never cracks.
            float far = _farLightning ? 1 : H(k, 23);
            if (passed(at) && !_farLightning)
            {
                SetPieceCues.Call("crack", 0.55f * (1 - far * 0.6f));
            }
            if (passed(at + 0.35 + far * 1.3))
            {
                SetPieceCues.Call("thunder", _farLightning ? 0.45f : 0.95f - far * 0.35f);
            }
        }
        // No bolt is drawn for far storms, without a painter, outside the first 0.32 s, or during
        // the 0.07–0.12 s dip, which matches the flash flicker.
        if (_farLightning || _paint == null || age < 0 || age > 0.32f || (age > 0.07f && age < 0.12f))
        {
            return pop;
        }
        // The anchor is cached per strike, so the bolt stays at one world spot while the camera
        // moves during its short life.
        if (!_anchors.TryGetValue(n, out var ground))
        {
            var size = _camera.GetViewport().GetVisibleRect().Size;
            var spot = new Vector2(size.X * (0.15f + 0.7f * H(n, 29)), size.Y * 0.04f);
            _anchors[n] = ground = _camera.ProjectPosition(spot, 60 + 35 * H(n, 31));
        }
        var top = ground + Vector3.Up * 55;
        var bottom = ground + Vector3.Down * 45;
        // The bolt holds full strength to 0.2 s, then fades linearly to zero at 0.32 s, where
        // drawing stops.
        float fade = age < 0.2f ? 1 : 1 - (age - 0.2f) / 0.12f;
        // The seed steps every 1/20 s, so the bolt's zigzag re-forms a few times in its life
        // rather than every frame.
        uint seed = (uint)(n * 977 + (int)(age * 20));
        var glow = BoltEdge;
        glow.A = 0.18f * fade;
        _paint.Line(top, bottom, 5, glow, true);
        var edge = BoltEdge;
        edge.A = 0.8f * fade;
        var core = BoltCore;
        core.A = fade;
        _paint.Bolt(top, bottom, 14, 0.07f, 1, edge, core, (uint)(n * 31) + seed % 2u, 4);
        return pop;
    }
}
