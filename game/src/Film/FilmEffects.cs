using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game.Film;

/// <summary>The film's ad-hoc effect kit: built in code, posed by the caller each frame,
/// cleared when a phase settles.</summary>
public sealed partial class FilmEffects : Node3D
{
    /// <summary>The flood lamp panels and their glow (glare card and beam), one of each per tower.</summary>
    private readonly List<MeshInstance3D> _floodLamps = [];
    private readonly List<Node3D> _floodGlow = [];
    /// <summary>The big moments: a glowing column straight up.</summary>
    private MeshInstance3D _column;
    /// <summary>The streak: a glowing band with a bright head, once for the main view and once for the
    /// split view.</summary>
    private MeshInstance3D _streak;
    private MeshInstance3D _streakHead;
    private MeshInstance3D _splitStreak;
    private MeshInstance3D _splitHead;
    /// <summary>The streaks' render layers, so each camera sees only its own streak.</summary>
    public const uint MainLayer = 1u << 18;
    public const uint SplitLayer = 1u << 19;
    private List<Node3D> _banners = [];
    private Godot.CpuParticles3D _sparks;
    // The fire: a near and a far emitter.
    private Godot.CpuParticles3D _flames;
    private Godot.CpuParticles3D _farFlames;
    private static Godot.StandardMaterial3D _dustMaterial;
    /// <summary>Fresh nodes kept hidden until the given process frame.</summary>
    private readonly List<(GeometryInstance3D node, ulong until)> _unseen = [];
    private Godot.MeshInstance3D _bolt;
    /// <summary>The bolt: jagged ribbons rebuilt facing the camera on every call.</summary>
    private Godot.ImmediateMesh _boltMesh;
    /// <summary>The crowd's camera flashes and the rainbow arc.</summary>
    private Godot.CpuParticles3D _flashes;
    private Godot.MeshInstance3D _rainbow;

    private static StandardMaterial3D Glow(Color c, bool add = false) => new()
    {
        ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded,
        AlbedoColor = c,
        Transparency = add ? StandardMaterial3D.TransparencyEnum.Alpha : StandardMaterial3D.TransparencyEnum.Disabled,
        BlendMode = add ? StandardMaterial3D.BlendModeEnum.Add : StandardMaterial3D.BlendModeEnum.Mix,
        CullMode = StandardMaterial3D.CullModeEnum.Disabled,
        BillboardMode = StandardMaterial3D.BillboardModeEnum.Disabled,
    };

    /// <summary>The venue's light: a flood lamp tower per pair of points, aimed outward and down, each
    /// with a glare card and a beam; then the column, the streaks, the sparks and the fire.</summary>
    public void Build(IReadOnlyList<(Vector3 from, Vector3 to)> towers)
    {
        var metal = new StandardMaterial3D { AlbedoColor = new Color(0.36f, 0.38f, 0.44f) };
        foreach (var tower in towers)
        {
            // Each tower pair gives the pole's foot (from) and a point whose horizontal bearing
            // sets the direction the lamp faces (to).
            var body = new Node3D { Position = tower.from };
            AddChild(body);
            // The pole is 34 units tall and centred 17 up, so it stands on the foot. The lamp arm
            // sits at its top.
            body.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(1, 34, 1) }, Position = new Vector3(0, 17, 0), MaterialOverride = metal });
            var arm = new Node3D { Position = new Vector3(0, 34, 0) };
            body.AddChild(arm);
            var outward = new Vector3(tower.to.X - tower.from.X, 0, tower.to.Z - tower.from.Z);
            // The arm's −Z axis aims at a point 10 units outward and 5 down from the arm, so the
            // lamp tilts about 27° below the horizontal.
            arm.LookAt(tower.from + new Vector3(0, 34, 0) + outward.Normalized() * 10 + Vector3.Down * 5, Vector3.Up); // faces outward and aims down
            arm.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(10, 5.5f, 0.8f) }, MaterialOverride = metal });
            // The lamp panel sits 0.46 in front of the housing's centre, just past its front face,
            // which lies 0.4 out.
            var lamp = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(9.2f, 4.8f, 0.1f) }, Position = new Vector3(0, 0, -0.46f), MaterialOverride = Glow(new Color(1.0f, 0.98f, 0.9f)), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            arm.AddChild(lamp);
            _floodLamps.Add(lamp);
            var tint = new Node3D();
            arm.AddChild(tint);
            tint.AddChild(new MeshInstance3D { Mesh = new QuadMesh { Size = new Vector2(30, 30) }, Position = new Vector3(0, 0, -1.2f), MaterialOverride = Glare(), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            // The beam: an open tapered cone down the lamp's aim.
            tint.AddChild(new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 16f, BottomRadius = 4.2f, Height = 78, RadialSegments = 20, CapTop = false, CapBottom = false }, Position = new Vector3(0, 0, -39.6f), RotationDegrees = new Vector3(-90, 0, 0), MaterialOverride = Beam(), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            _floodGlow.Add(tint);
        }
        _column = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 1.1f, BottomRadius = 1.4f, Height = 60, RadialSegments = 16, CapTop = false, CapBottom = false }, MaterialOverride = Glow(new Color(1f, 1f, 0.92f, 0.85f), add: true), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
        ((StandardMaterial3D)_column.MaterialOverride).CullMode = StandardMaterial3D.CullModeEnum.Front;
        AddChild(_column);
        var white = Glow(Colors.White, add: true);
        // The streak's band: clear at its tail, warm at its head.
        white.AlbedoTexture = new GradientTexture2D
        {
            Gradient = new Gradient { Offsets = [0, 1], Colors = [new Color(1, 0.3f, 0.05f, 0), new Color(1, 0.62f, 0.25f, 1)] },
            Width = 64, Height = 4,
        };
        _streak = new MeshInstance3D { Mesh = new QuadMesh { Size = Vector2.One }, MaterialOverride = white, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
        AddChild(_streak);
        _streakHead = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 8, Rings = 4 }, MaterialOverride = Glow(new Color(1f, 0.9f, 0.6f)), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
        AddChild(_streakHead);
        _streak.Layers = _streakHead.Layers = MainLayer;
        // A copy for the split view, on its own layer.
        _splitStreak = (MeshInstance3D)_streak.Duplicate();
        _splitHead = (MeshInstance3D)_streakHead.Duplicate();
        _splitStreak.Layers = _splitHead.Layers = SplitLayer;
        AddChild(_splitStreak); AddChild(_splitHead);
        _sparks = new Godot.CpuParticles3D
        {
            Amount = 90, Lifetime = 1.8, Preprocess = 1.8, Emitting = false,
            Mesh = new QuadMesh { Size = new Vector2(0.09f, 0.09f), Material = Glow(new Color(1f, 0.62f, 0.2f)) },
            Direction = Vector3.Up, Spread = 18, InitialVelocityMin = 1.5f, InitialVelocityMax = 3.2f,
            Gravity = new Vector3(0, 0.6f, 0), EmissionShape = Godot.CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.4f,
            LocalCoords = false, ParticleFlagAlignY = false, ScaleAmountMin = 0.6f, ScaleAmountMax = 1.4f,
        };
        _sparks.Mesh.SurfaceSetMaterial(0, Glow(new Color(1f, 0.62f, 0.2f)));
        AddChild(_sparks);
        // The fire: soft cloud puffs on a warm ramp, shrinking as they rise; the far emitter is a copy of the near one.
        _flames = new Godot.CpuParticles3D
        {
            Amount = 40, Lifetime = 0.7, Preprocess = 0.7, Emitting = false,
            Mesh = new QuadMesh { Size = new Vector2(0.42f, 0.42f), Material = Speck(add: false, texture: Cloud()) },
            Direction = Vector3.Up, Spread = 10, InitialVelocityMin = 0.7f, InitialVelocityMax = 1.4f,
            Gravity = new Vector3(0, 0.5f, 0), EmissionShape = Godot.CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.3f,
            LocalCoords = false, ScaleAmountMin = 0.8f, ScaleAmountMax = 1.4f, ColorRamp = FireRamp(),
            DrawOrder = Godot.CpuParticles3D.DrawOrderEnum.Lifetime,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ScaleAmountCurve = new Curve(),
        };
        // Puffs start at full size and shrink to a fifth by the end of their life.
        _flames.ScaleAmountCurve.AddPoint(new Vector2(0, 1), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        _flames.ScaleAmountCurve.AddPoint(new Vector2(1, 0.2f), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        AddChild(_flames);
        // The far fire is a copy of the near emitter, with the same ramp, size curve and settings,
        // and is placed on its own.
        _farFlames = (Godot.CpuParticles3D)_flames.Duplicate();
        AddChild(_farFlames);
    }

    /// <summary>A banner across the lanes: two poles with knobs and a cloth with trim and the text
    /// on both faces.</summary>
    public void Banner(Vector3 left, Vector3 right, float up, string text)
    {
        var soft = new StandardMaterial3D { AlbedoColor = new Color(0.86f, 0.86f, 0.84f) };
        // The cloth hangs from the same height on both poles, up above the higher foot, so uneven
        // ground does not tilt it.
        var top = Mathf.Max(left.Y, right.Y) + up;
        foreach (var p in new[] { left, right })
        {
            // Each pole rises 0.4 past the cloth's top, and its knob sits at the pole's top.
            var height = top - p.Y + 0.4f;
            AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.1f, BottomRadius = 0.12f, Height = height, RadialSegments = 8 },
                Position = p + new Vector3(0, height / 2, 0), MaterialOverride = soft,
            });
            AddChild(new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.17f, Height = 0.34f, RadialSegments = 8, Rings = 4 },
                Position = p + new Vector3(0, height, 0), MaterialOverride = soft,
            });
        }
        var at = new Vector3((left.X + right.X) / 2, top, (left.Z + right.Z) / 2);
        var across = new Vector3(right.X - left.X, 0, right.Z - left.Z);
        // The cloth is 0.5 shorter than the span between the poles.
        var length = across.Length() - 0.5f;
        var pivot = new Node3D { Position = at };
        AddChild(pivot);
        // The pivot looks across the span, so its X axis runs along the banner and the cloth box
        // lies between the poles.
        pivot.LookAt(at + across.Normalized().Cross(Vector3.Up), Vector3.Up); // aligned along the span
        var cord = new StandardMaterial3D { AlbedoColor = new Color(0.82f, 0.12f, 0.14f) };
        var trim = new StandardMaterial3D { AlbedoColor = new Color(1.0f, 0.82f, 0.18f) };
        pivot.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(length, 1.5f, 0.06f) }, Position = new Vector3(0, -0.75f, 0), MaterialOverride = cord });
        foreach (var y in new[] { -0.08f, -1.42f }) pivot.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(length, 0.14f, 0.08f) }, Position = new Vector3(0, y, 0), MaterialOverride = trim });
        var kanit = GD.Load<Font>("res://content/fonts/Kanit-BlackItalic.ttf");
        // One label sits just in front of each face of the 0.06-thick cloth. The back one is
        // turned 180°, so the text reads correctly from both sides even though each label is
        // single-sided.
        foreach (var side in new[] { 1f, -1f }) pivot.AddChild(new Label3D
        {
            Text = text, Font = kanit, FontSize = 160, PixelSize = 0.0065f, Modulate = new Color(1, 0.85f, 0.2f),
            OutlineSize = 28, OutlineModulate = new Color(0.25f, 0.05f, 0.05f), DoubleSided = false, Shaded = false,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
            Position = new Vector3(0, -0.75f, side * 0.05f), RotationDegrees = new Vector3(0, side > 0 ? 0 : 180, 0),
        });
        _banners.Add(pivot);
    }

    /// <summary>The banner sway, phase-shifted per banner.</summary>
    public void Wave(double t)
    {
        for (var i = 0; i < _banners.Count; i++)
        {
            // The sway is two sines, giving up to 9.5° about the pivot's X axis. Adding the index
            // to each phase keeps neighbouring banners out of step.
            var sway = 7f * Mathf.Sin((float)t * 2.1f + i) + 2.5f * Mathf.Sin((float)t * 5.3f + 1.7f * i);
            var spin = _banners[i].Rotation;
            // Only the X rotation is changed. The Y turn set by the pivot's LookAt is kept.
            _banners[i].Rotation = new Vector3(Mathf.DegToRad(sway), spin.Y, spin.Z);
        }
    }

    // ── floodlights ──
    public void Floods(int lit)
    {
        // Lamps are lit from the end of the list. For example, with 6 towers and lit = 2, only the
        // last two towers show their lamp, glare and beam. The two lists are built in step in
        // Build, so the same index always means the same tower.
        for (var i = 0; i < _floodLamps.Count; i++)
            _floodLamps[_floodLamps.Count - 1 - i].Visible = _floodGlow[_floodGlow.Count - 1 - i].Visible = i < lit;
    }

    /// <summary>The flood lamps' glare: a soft billboarded radial glow, hot at the centre.</summary>
    internal static StandardMaterial3D Glare()
    {
        var glare = Glow(Colors.White, add: true);
        glare.BillboardMode = StandardMaterial3D.BillboardModeEnum.Enabled;
        glare.AlbedoTexture = new GradientTexture2D
        {
            Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(0.5f, 0f),
            Width = 64, Height = 64,
            Gradient = new Gradient
            {
                Offsets = [0, 0.12f, 0.35f, 1],
                Colors = [new Color(1, 1, 0.95f, 0.95f), new Color(1, 0.98f, 0.9f, 0.55f), new Color(0.9f, 0.95f, 1, 0.16f), new Color(0.8f, 0.88f, 1, 0f)],
            },
        };
        return glare;
    }

    /// <summary>The floodlit cone: a faint glow, clear at one end and brightest at the other.</summary>
    private static StandardMaterial3D Beam()
    {
        var beam = Glow(Colors.White, add: true);
        beam.AlbedoTexture = new GradientTexture2D
        {
            FillFrom = new Vector2(0, 0), FillTo = new Vector2(0, 1), Width = 4, Height = 64,
            Gradient = new Gradient { Offsets = [0, 1], Colors = [new Color(0.85f, 0.9f, 1, 0), new Color(1, 1, 0.95f, 0.13f)] },
        };
        return beam;
    }

    // ── the light column ──
    public void Column(Vector3 at, float w)
    {
        // Below a weight of 0.01 the column is hidden and nothing else is updated.
        _column.Visible = w > 0.01f;
        if (!_column.Visible) return;
        // The column reaches full height at w = 2/3, while its width keeps growing with w.
        var t = Mathf.Min(1f, w * 1.5f); // grows fast
        // The 60-unit cylinder is centred on its origin, so lifting it by half its scaled height,
        // 30·t, keeps its foot on the place. For example, at w = 0.4, t is 0.6, the column is 36
        // units tall, and its width scale is 0.43.
        _column.GlobalPosition = at + new Vector3(0, 30 * t, 0);
        _column.Scale = new Vector3(0.25f + 0.45f * w, t, 0.25f + 0.45f * w);
        ((StandardMaterial3D)_column.MaterialOverride).AlbedoColor = new Color(1, 1, 0.92f, Mathf.Clamp(w, 0, 1) * 0.7f);
    }

    /// <summary>The streak across the view at progress <paramref name="w"/>, for the main camera and,
    /// when given, the split camera; without one the split streak is hidden.</summary>
    public void Streak(Camera3D camera, float w, Camera3D split = null)
    {
        // The main viewport's size is used for both streaks, so the split camera's points are
        // placed on the full-width screen and then shifted left by the width that lies outside the
        // split viewport.
        var view = camera.GetViewport().GetVisibleRect().Size;
        Lay(_streak, _streakHead, camera, w, view, 0);
        if (split != null) Lay(_splitStreak, _splitHead, split, w, view, view.X - split.GetViewport().GetVisibleRect().Size.X);
        else _splitStreak.Visible = _splitHead.Visible = false;
    }

    /// <summary>Lays one streak and its head along screen points projected into the camera's world;
    /// <paramref name="left"/> shifts the points into a split view.</summary>
    private static void Lay(MeshInstance3D streak, MeshInstance3D head, Camera3D camera, float w, Vector2 view, float left)
    {
        // Maps progress k to a screen point, from 5% off the left edge at 36% height to 5% off the
        // right edge at 14% height, so the streak rises as it crosses. Subtracting left moves the
        // point into the split viewport's own coordinates.
        Vector2 At(float k) => new(view.X * Mathf.Lerp(-0.05f, 1.05f, k) - left, view.Y * Mathf.Lerp(0.36f, 0.14f, k));
        // The tail trails the head by 0.4 in progress, so the band stays visible until w reaches
        // 1.4, when its tail has also left the screen. The head is gone once w reaches 1.
        streak.Visible = w > 0f && w < 1.4f;
        head.Visible = w > 0f && w < 1f;
        if (!streak.Visible) return;
        // This is the world size of one screen pixel at depth 160: the visible height there is
        // 2·160·tan(fov/2), divided by the view height. For example, with a 70° fov and a
        // 720-pixel view it is about 0.31 units per pixel.
        var scale = 320f * Mathf.Tan(Mathf.DegToRad(camera.Fov / 2f)) / view.Y;
        // Both ends are projected at the same depth of 160, so the band lies in one plane in front
        // of the camera. The head's progress is capped at 1.05, the right-hand end of At.
        var far = camera.ProjectPosition(At(Mathf.Min(w, 1.05f)), 160f);
        var near = camera.ProjectPosition(At(Mathf.Max(0, w - 0.4f)), 160f);
        // Stretched along the near-to-far bearing, thin across the view, facing the camera.
        var mid = (far + near) / 2;
        var axis = (far - near).Normalized();
        var view2 = (camera.GlobalPosition - mid).Normalized();
        var side = view2.Cross(axis).Normalized();
        // The axis is rebuilt from side and view2 so that the three basis vectors are
        // perpendicular even when the band does not lie square to the view.
        axis = side.Cross(view2);
        // The unit quad is stretched to the band's length along the axis and to 4 pixels across,
        // with its face toward the camera.
        streak.GlobalTransform = new Transform3D(new Basis(axis * far.DistanceTo(near), side * 4f * scale, view2), mid);
        head.GlobalPosition = far;
        head.Scale = Vector3.One * 12f * scale; // a constant size on screen
    }

    public void Sparks(Vector3? at)
    {
        if (at != null) _sparks.GlobalPosition = at.Value;
        // Restart is called only on a switch from off to on. Moving a running emitter each frame
        // therefore does not clear its particles.
        if (at != null && !_sparks.Emitting) _sparks.Restart(); // a fresh start restarts the burst
        _sparks.Emitting = at != null;
        _sparks.Visible = at != null;
    }

    /// <summary>The fire: near and far, each off when its place is null.</summary>
    public void Flames(Vector3? at, Vector3? far = null)
    {
        Burn(_flames, at);
        Burn(_farFlames, far);
    }

    private static void Burn(Godot.CpuParticles3D flames, Vector3? at)
    {
        if (at != null) flames.GlobalPosition = at.Value;
        // As with the sparks, restarting only on a switch from off to on keeps the flames
        // continuous while the caller moves them every frame.
        if (at != null && !flames.Emitting) flames.Restart();
        flames.Emitting = at != null;
        flames.Visible = at != null;
    }

    /// <summary>A one-shot dust cloud at a place, tinted and sized; freed when the phase settles.</summary>
    public void Dust(Vector3 at, float size, Color tint)
    {
        // The base dust color is multiplied by the tint, so a white tint leaves it unchanged.
        var color = new Color(0.8f, 0.72f, 0.58f) * tint;
        var col = new Gradient
        {
            Offsets = [0, 0.12f, 0.5f, 1],
            Colors = [new Color(color, 0f), new Color(color, 0.75f), new Color(color, 0.5f), new Color(color, 0f)],
        };
        // MaxValue is 2 so that the curve can hold the 1.7 end point.
        var magnitude = new Curve
        { // expand, rise, settle
            MaxValue = 2,
        };
        magnitude.AddPoint(new Vector2(0f, 0.5f), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        magnitude.AddPoint(new Vector2(0.4f, 1.1f), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        magnitude.AddPoint(new Vector2(1f, 1.7f), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        var cloud = new Godot.CpuParticles3D
        {
            Amount = Math.Max(4, (int)(16 * size)), Lifetime = 1.6, OneShot = true, Explosiveness = 0.85f, Emitting = false,
            Mesh = new QuadMesh { Size = Vector2.One * 1.5f * size, Material = DustMaterial() },
            Direction = Vector3.Up, Spread = 75, InitialVelocityMin = 0.8f * size, InitialVelocityMax = 2.6f * size,
            Gravity = new Vector3(0, -0.3f, 0), DampingMin = 2, DampingMax = 2.6f,
            EmissionShape = Godot.CpuParticles3D.EmissionShapeEnum.Box, EmissionBoxExtents = new Vector3(1.2f * size, 0.1f, 2.5f * size),
            ScaleAmountMin = 0.7f, ScaleAmountMax = 1.3f, ScaleAmountCurve = magnitude,
            ColorRamp = col, AngleMin = 0, AngleMax = 360, LocalCoords = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(cloud);
        cloud.GlobalPosition = at;
        cloud.Restart();
        // The cloud stays hidden for six process frames after it starts.
        Unseen(cloud); // hidden for its first frames
        _dust.Add(cloud);
    }

    /// <summary>The dust's mote: the cloud texture on a shared, vertex-colored particle billboard.</summary>
    private static StandardMaterial3D DustMaterial() => _dustMaterial ??= new StandardMaterial3D
    {
        ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded,
        VertexColorUseAsAlbedo = true, Transparency = StandardMaterial3D.TransparencyEnum.Alpha,
        BillboardMode = StandardMaterial3D.BillboardModeEnum.Particles,
        CullMode = StandardMaterial3D.CullModeEnum.Disabled, TextureFilter = StandardMaterial3D.TextureFilterEnum.Nearest,
        AlbedoTexture = Cloud(),
    };

    /// <summary>Hides a fresh node for a few process frames by pushing its visibility range out of reach;
    /// <see cref="_Process"/> puts it back.</summary>
    private void Unseen(GeometryInstance3D node, int frames = 6)
    {
        // A visibility range that begins a billion units away keeps the node from drawing at any
        // camera distance, while it still simulates.
        node.VisibilityRangeBegin = 1e9f;
        _unseen.Add((node, Engine.GetProcessFrames() + (ulong)frames));
    }

    public override void _Process(double delta)
    {
        var now = Engine.GetProcessFrames();
        // The loop walks backward so that RemoveAt does not skip the entry after a removed one.
        for (var i = _unseen.Count - 1; i >= 0; i--)
        {
            var (node, until) = _unseen[i];
            // Nodes freed in the meantime, for example by Settle, are dropped without being
            // touched.
            var gone = !GodotObject.IsInstanceValid(node);
            if (gone || now >= until)
            {
                if (!gone) node.VisibilityRangeBegin = 0; // visible again
                _unseen.RemoveAt(i);
            }
        }
    }

    /// <summary>At phase end every burst and dust cloud is freed and the held effects are cleared.</summary>
    public void Settle()
    {
        // Dust clouds and bursts are freed here. Held streams and the other effects are cleared in
        // SettlePass.
        foreach (var dust in _dust) dust.QueueFree();
        _dust.Clear();
        SettlePass();
    }

    /// <summary>A particle mote material: vertex-colored, billboarded, optionally additive and textured.</summary>
    private static StandardMaterial3D Speck(bool add, Texture2D texture = null) => new()
    {
        ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded,
        VertexColorUseAsAlbedo = true,
        Transparency = StandardMaterial3D.TransparencyEnum.Alpha,
        BlendMode = add ? StandardMaterial3D.BlendModeEnum.Add : StandardMaterial3D.BlendModeEnum.Mix,
        BillboardMode = StandardMaterial3D.BillboardModeEnum.Particles,
        CullMode = StandardMaterial3D.CullModeEnum.Disabled,
        TextureFilter = StandardMaterial3D.TextureFilterEnum.Nearest,
        AlbedoTexture = texture,
    };

    private static Gradient FireRamp() => Ramp(
        (0, new Color(1f, 0.96f, 0.62f)), (0.3f, new Color(1f, 0.74f, 0.22f)),
        (0.7f, new Color(0.96f, 0.36f, 0.08f, 0.92f)), (1, new Color(0.62f, 0.1f, 0.04f, 0f)));

    private static Gradient Ramp(params (float at, Color color)[] stops) => new()
    {
        Offsets = Array.ConvertAll(stops, s => s.at),
        Colors = Array.ConvertAll(stops, s => s.color),
    };

    /// <summary>A size curve over a particle's life: start, at 30 %, end.</summary>
    private static Curve Grow(float from, float mid, float to)
    {
        // MaxValue is raised to the largest point, and never below 1, so no point is clipped by
        // the curve's range.
        var curve = new Curve { MaxValue = Mathf.Max(1f, Mathf.Max(from, Mathf.Max(mid, to))) };
        curve.AddPoint(new Vector2(0, from), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        curve.AddPoint(new Vector2(0.3f, mid), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        curve.AddPoint(new Vector2(1, to), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        return curve;
    }

    /// <summary>The glint: a small four-point star with short diagonals and a faint halo.</summary>
    private static Texture2D Star()
    {
        // The texture is built once and shared by every caller.
        if (_star != null) return _star;
        var img = Image.CreateEmpty(15, 15, false, Image.Format.Rgba8);
        for (var y = 0; y < 15; y++) for (var x = 0; x < 15; x++)
        {
            var dx = Math.Abs(x - 7); var dy = Math.Abs(y - 7);
            var tone = 0f;
            if (dx <= 1 && dy <= 1) tone = 1f; // the core
            else if (dx == 0 && dy <= 7 || dy == 0 && dx <= 7) tone = 1f - Math.Max(dx, dy) / 9f; // the four rays
            else if (dx == dy && dx <= 2) tone = 0.8f; // the short diagonals
            else if (dx * dx + dy * dy <= 10) tone = 0.3f; // the halo
            img.SetPixel(x, y, new Color(1, 1, 1, tone));
        }
        return _star = ImageTexture.CreateFromImage(img);
    }
    private static Texture2D _star;

    /// <summary>The dust clouds and one-shot bursts alive until the phase settles.</summary>
    private readonly List<Godot.CpuParticles3D> _dust = [];

    // The light shafts: a glowing card and its drifting motes, one pair per shaft.
    private readonly List<(Godot.MeshInstance3D streak, Godot.CpuParticles3D strips)> _shafts = [];

    /// <summary>The held streams by figure: their kind, size and emitter.</summary>
    private readonly Dictionary<int, (string Kind, float Size, Godot.CpuParticles3D Node)> _streams = [];

    /// <summary>The held streams, one per figure: an emitter is rebuilt when its kind or size changes,
    /// emits while it has a place and stops where it stands once its figure is no longer listed.
    /// An unknown kind shows nothing.</summary>
    public void Streams(IReadOnlyList<(int figure, string kind, float size, Vector3? at)> streams)
    {
        var wanted = new HashSet<int>();
        foreach (var (figure, kind, size, at) in streams)
        {
            wanted.Add(figure);
            // A held emitter is rebuilt only when its kind changes or its size changes by any
            // amount. Otherwise the same emitter keeps running and is only moved and switched on
            // or off.
            if (!_streams.TryGetValue(figure, out var held) || held.Kind != kind || held.Size != size)
            {
                if (_streams.TryGetValue(figure, out var old)) { old.Node.QueueFree(); _streams.Remove(figure); }
                var burst = Stream(kind, size);
                if (burst == null) continue;
                AddChild(burst);
                _streams[figure] = held = (kind, size, burst);
                // The position is set before the first emitting frame so that the first particles
                // start at the place and not at the origin.
                if (at != null) burst.GlobalPosition = at.Value;
            }
            held.Node.Emitting = at != null;
            if (at != null) held.Node.GlobalPosition = at.Value;
        }
        // Figures missing from this call stop emitting but keep their node, so particles already
        // out finish their life where they are.
        foreach (var (figure, (_, _, node)) in _streams)
            if (!wanted.Contains(figure)) node.Emitting = false; // recede where it stands
    }

    private static Godot.CpuParticles3D Stream(string kind, float size) => kind switch
    {
        "flame" => Make(40, 0.4f, 0.3f * size, true,
            Ramp((0, new Color(1f, 0.95f, 0.5f)), (0.35f, new Color(1f, 0.55f, 0.12f, 0.95f)), (1f, new Color(0.8f, 0.12f, 0.04f, 0f))),
            v: (0.3f, 0.9f), spread: 25, gravity: 1.2f, radius: 0.2f * size, explode: 0, scale: Grow(1, 0.9f, 0.2f)),
        "spray" => Make(26, 0.5f, 0.07f * size, false,
            Ramp((0, new Color(0.95f, 0.98f, 1f)), (0.7f, new Color(0.8f, 0.9f, 1f, 0.8f)), (1f, new Color(0.8f, 0.9f, 1f, 0f))),
            v: (1.5f * size, 3.2f * size), spread: 55, gravity: -10, radius: 0.35f * size, explode: 0),
        "steam" => Make(16, 1.1f, 0.26f * size, false,
            Ramp((0, new Color(1, 1, 1, 0.55f)), (1, new Color(1, 1, 1, 0f))),
            v: (0.3f, 0.7f), spread: 20, gravity: 0.3f, damping: 0.3f, radius: 0.1f * size, explode: 0, scale: Grow(0.4f, 0.9f, 1.3f)),
        "sparkle" => Make(40, 0.9f, 0.12f * size, true,
            Ramp((0, Colors.White), (0.5f, new Color(1f, 0.95f, 0.7f, 1f)), (1, new Color(1f, 0.9f, 0.6f, 0f))),
            Star(), v: (0.4f * size, 1.3f * size), spread: 30, radius: 0.45f * size, explode: 0),
        "embers" => Make(40, 2.4f, 0.09f * size, false,
            Ramp((0, new Color(1f, 0.97f, 0.7f, 1f)), (0.45f, new Color(1f, 0.72f, 0.25f, 1f)), (0.85f, new Color(0.95f, 0.35f, 0.08f, 1f)), (1f, new Color(0.6f, 0.12f, 0.05f, 0f))),
            v: (0.6f * size, 1.6f * size), spread: 25, gravity: 0.2f, radius: 2 * size, explode: 0),
        _ => null,
    };

    private static Godot.CpuParticles3D Make(int amount, float life, float size, bool add, Gradient ramp, Texture2D texture = null, (float, float)? v = null, float spread = 0, float gravity = 0, float damping = 0, float radius = 0, float explode = 1, Curve scale = null) => new()
    {
        Amount = Math.Max(1, amount), Lifetime = life, Explosiveness = explode, LocalCoords = false,
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        Mesh = new QuadMesh { Size = Vector2.One * size, Material = Speck(add, texture) }, Direction = Vector3.Up,
        Spread = spread, Gravity = new Vector3(0, gravity, 0), DampingMin = damping, DampingMax = damping,
        InitialVelocityMin = v?.Item1 ?? 0, InitialVelocityMax = v?.Item2 ?? 0, ColorRamp = ramp,
        EmissionShape = radius > 0 ? Godot.CpuParticles3D.EmissionShapeEnum.Sphere : Godot.CpuParticles3D.EmissionShapeEnum.Point, EmissionSphereRadius = radius,
        ScaleAmountMin = 0.7f, ScaleAmountMax = 1.3f, ScaleAmountCurve = scale,
    };

    // ── the bolt ──
    // A jagged line from top to foot with one fork off its fourth point, drawn as camera-facing ribbons:
    // a wide faint glow under a thin white core; the jitter follows the seed.
    public void Bolt(Vector3 top, Vector3 foot, int seed, bool on, Camera3D camera)
    {
        if (_bolt == null)
        {
            _boltMesh = new ImmediateMesh();
            var m = Glow(new Color(0.95f, 0.97f, 1f), add: true);
            m.VertexColorUseAsAlbedo = true; // each ribbon carries its own color
            m.Transparency = StandardMaterial3D.TransparencyEnum.Alpha;
            m.BlendMode = StandardMaterial3D.BlendModeEnum.Add;
            _bolt = new MeshInstance3D { Mesh = _boltMesh, MaterialOverride = m, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            AddChild(_bolt);
        }
        _bolt.Visible = on;
        if (!on) return;
        // The generator is seeded from the caller's seed, so the same seed always gives the same
        // bolt shape.
        var rng = new RandomNumberGenerator { Seed = (ulong)seed };
        var down = foot - top;
        var length = down.Length();
        // The jitter runs perpendicular to both the bolt and the line toward the camera, so the
        // kinks show sideways on screen.
        var across = down.Cross(camera.GlobalPosition - (top + foot) / 2).Normalized();
        var main = new List<Vector3> { top };
        // There are eight inner points, evenly spaced down the bolt, each pushed sideways by up to
        // 7% of its length. Together with top and foot the line has ten points.
        for (var k = 1; k < 9; k++) main.Add(top + down * k / 9f + across * rng.RandfRange(-0.07f, 0.07f) * length);
        main.Add(foot);
        var fork = new List<Vector3> { main[3] }; // one branch off the upper span
        // The fork takes three steps of 0.9 of a main segment downward, each drifting 6–11% of the
        // length to one side.
        for (var k = 1; k <= 3; k++) fork.Add(fork[fork.Count - 1] + down / 9f * 0.9f + across * length * (0.06f + rng.RandfRange(0f, 0.05f)));
        _boltMesh.ClearSurfaces();
        _boltMesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
        // The widths scale with the bolt's length, so a longer bolt is proportionally thicker.
        var thin = length * 0.009f;
        // The wide glow strips are drawn before the thin white core so that the core lies on top.
        Strip(main, thin * 3.5f, new Color(0.62f, 0.62f, 1f, 0.35f)); // the glow
        Strip(fork, thin * 2.5f, new Color(0.62f, 0.62f, 1f, 0.25f));
        Strip(main, thin, Colors.White); // the core
        Strip(fork, thin * 0.6f, Colors.White);
        _boltMesh.SurfaceEnd();
        void Strip(List<Vector3> pts, float w, Color c)
        {
            for (var i = 0; i + 1 < pts.Count; i++)
            {
                var p0 = pts[i]; var p1 = pts[i + 1];
                var tangent = p1 - p0;
                // Each segment's side vector is perpendicular to the segment and to the line
                // toward the camera, so every quad faces the viewer.
                var side = tangent.Cross(camera.GlobalPosition - p0).Normalized() * w / 2; // facing the camera
                // Each segment is two triangles, six vertices, all colored alike.
                foreach (var v in new[] { p0 - side, p0 + side, p1 + side, p0 - side, p1 + side, p1 - side })
                {
                    _boltMesh.SurfaceSetColor(c);
                    _boltMesh.SurfaceAddVertex(v);
                }
            }
        }
    }

    // ── the crowd's flashes and the rainbow ──
    /// <summary>Camera flashes popping at random inside a box over the crowd, at a rate per second;
    /// off when the box is null.</summary>
    public void CrowdFlashes(Transform3D? box, Vector3 half, float rate, float size)
    {
        if (_flashes == null)
        {
            _flashes = Make(2, 0.12f, 1f, true, Ramp((0, Colors.White), (1, new Color(1, 1, 1, 0.4f))), Star(), explode: 0, scale: Grow(1, 0.8f, 0.2f));
            // The box transform and extents are set every frame, and local coordinates make the
            // flashes move with the box.
            _flashes.LocalCoords = true;
            _flashes.EmissionShape = Godot.CpuParticles3D.EmissionShapeEnum.Box;
            AddChild(_flashes);
        }
        _flashes.Emitting = _flashes.Visible = box != null;
        if (box == null) return;
        _flashes.GlobalTransform = box.Value;
        _flashes.EmissionBoxExtents = half;
        // The emitter holds rate × lifetime particles, so it keeps about that many flashes per
        // second. For example, a rate of 50 over 0.12 s gives 6, and at least 1 is always kept.
        var amount = Math.Max(1, (int)Mathf.Round(rate * _flashes.Lifetime));
        if (_flashes.Amount != amount) _flashes.Amount = amount; // only on change, so the emitter is not reset every frame
        ((QuadMesh)_flashes.Mesh).Size = Vector2.One * size;
    }

    /// <summary>The rainbow: an upright arc standing on its place, scaled to its radius, faded by strength.</summary>
    public void Rainbow(Vector3 at, float radius, float strength)
    {
        if (_rainbow == null)
        {
            var arc = new StandardMaterial3D
            {
                ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = StandardMaterial3D.TransparencyEnum.Alpha,
                BillboardMode = StandardMaterial3D.BillboardModeEnum.FixedY,
                CullMode = StandardMaterial3D.CullModeEnum.Disabled,
                TextureFilter = StandardMaterial3D.TextureFilterEnum.Nearest,
                AlbedoTexture = RainbowTexture(),
                BillboardKeepScale = true,
            };
            // The quad is twice as wide as it is tall and is offset up by half its height, so its
            // bottom edge stands on the place. Scaling it by the radius gives an arc spanning 2 ×
            // radius.
            _rainbow = new MeshInstance3D { Mesh = new QuadMesh { Size = new Vector2(2, 1), CenterOffset = new Vector3(0, 0.5f, 0) }, MaterialOverride = arc, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            AddChild(_rainbow);
        }
        // Below a strength of 0.01 the rainbow is hidden and left unposed.
        _rainbow.Visible = strength > 0.01f;
        if (!_rainbow.Visible) return;
        _rainbow.GlobalPosition = at;
        _rainbow.Scale = Vector3.One * radius;
        ((StandardMaterial3D)_rainbow.MaterialOverride).AlbedoColor = new Color(1, 1, 1, Mathf.Clamp(strength, 0, 1));
    }

    /// <summary>Frees the held streams and hides the bolt, the flashes, the rainbow and the shafts.</summary>
    private void SettlePass()
    {
        // Freed streams are also dropped from the dictionary, so the next Streams call builds
        // fresh emitters.
        foreach (var b in _streams.Values) b.Node.QueueFree();
        _streams.Clear();
        if (_bolt != null) _bolt.Visible = false;
        if (_flashes != null) _flashes.Emitting = _flashes.Visible = false;
        if (_rainbow != null) _rainbow.Visible = false;
        foreach (var (streak, strips) in _shafts) { streak.Visible = false; strips.Emitting = strips.Visible = false; }
    }

    /// <summary>The cloud's texture: five overlapping discs merged into one soft puff, solid inside and
    /// dithered at the rim.</summary>
    internal static Texture2D Cloud()
    {
        if (_cloudTex != null) return _cloudTex;
        var r = new[] { (12f, 13f, 7.5f), (8f, 10f, 5f), (16f, 9f, 5.5f), (7f, 15f, 4.5f), (17f, 16f, 5f) }; // the discs
        var img = Image.CreateEmpty(24, 24, false, Image.Format.Rgba8);
        for (var y = 0; y < 24; y++) for (var x = 0; x < 24; x++)
        {
            var inside = 0f; // the strongest disc cover
            // Each pixel takes its strongest cover from any disc: 1 at a disc's centre, falling to
            // 0 at its rim.
            foreach (var (cx, cy, rr) in r) inside = Math.Max(inside, 1f - Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy)) / rr);
            // The alpha has three solid steps, and the thin outer rim alternates in a checker
            // pattern between 0.35 and 0.15.
            var tone = inside > 0.5f ? 0.9f : inside > 0.22f ? 0.6f : inside > 0.04f ? ((x + y) % 2 == 0 ? 0.35f : 0.15f) : 0f;
            img.SetPixel(x, y, new Color(1, 1, 1, tone));
        }
        return _cloudTex = ImageTexture.CreateFromImage(img);
    }
    private static Texture2D _cloudTex;

    /// <summary>The shaft's mask: soft at the sides and ends, rippled across, quantized to six steps.</summary>
    private static Texture2D ShaftTexture()
    {
        if (_shaftTex != null) return _shaftTex;
        var img = Image.CreateEmpty(32, 64, false, Image.Format.Rgba8);
        for (var y = 0; y < 64; y++) for (var x = 0; x < 32; x++)
        {
            var lx = (x + 0.5f) / 32; var ly = (y + 0.5f) / 64; // lx across the shaft, ly along it
            // across fades in over the outer 30% of each side, and along fades in over the first
            // 15% and out over the last 55%.
            var across = Mathf.SmoothStep(0, 0.3f, lx) * Mathf.SmoothStep(0, 0.3f, 1 - lx);
            var along = Mathf.SmoothStep(0, 0.15f, ly) * (1 - Mathf.SmoothStep(0.45f, 1, ly));
            var wave = 0.72f + 0.28f * Mathf.Sin(lx * 23 + 1.3f) * Mathf.Sin(lx * 9); // the ripple across
            // Alpha is floored to sixths, so any product below 1/6 is clear.
            var tone = Mathf.Floor(across * along * wave * 6) / 6; // six steps
            img.SetPixel(x, y, new Color(1, 1, 1, tone));
        }
        return _shaftTex = ImageTexture.CreateFromImage(img);
    }
    private static Texture2D _shaftTex;

    /// <summary>The rainbow: six concentric bands on a half disc, stronger toward the top, alpha in
    /// four steps.</summary>
    private static Texture2D RainbowTexture()
    {
        if (_rainbowTex != null) return _rainbowTex;
        string[] id = ["#ff4a4a", "#ffa040", "#ffe85a", "#5ad86a", "#4aa8ff", "#a070ff"];
        var img = Image.CreateEmpty(128, 64, false, Image.Format.Rgba8);
        for (var y = 0; y < 64; y++) for (var x = 0; x < 128; x++)
        {
            // The disc's centre is at the bottom middle of the image, and dy grows upward.
            var dx = x + 0.5f - 64; var dy = 64 - (y + 0.5f);
            var radius = Mathf.Sqrt(dx * dx + dy * dy);
            // Each band is 2.5 pixels wide, working inward from radius 61. The six bands cover
            // radii above 46 and up to 61, and everything else is transparent.
            var band = (int)Mathf.Floor((61 - radius) / 2.5f); // band 0 outermost
            if (band < 0 || band >= id.Length) { img.SetPixel(x, y, Colors.Transparent); continue; }
            // dy / radius is the sine of the pixel's angle above the base. The bands reach full
            // strength from about 0.45 upward, and the alpha is quantized to quarters with a
            // maximum of 0.7.
            var sky = Mathf.SmoothStep(0, 0.45f, dy / radius); // stronger toward the top
            var color = new Color(id[band]) with { A = Mathf.Floor(sky * 4) / 4 * 0.7f };
            img.SetPixel(x, y, color);
        }
        return _rainbowTex = ImageTexture.CreateFromImage(img);
    }
    private static Texture2D _rainbowTex;

    /// <summary>The light shafts: a glowing card per shaft, running from its place along the light and
    /// turned toward the camera, with motes drifting inside while its strips are on.</summary>
    public void Shafts(IReadOnlyList<(Vector3 at, float across, float length, float alpha, bool strips)> shafts, Vector3 light, Camera3D camera)
    {
        // The pool only grows. Cards beyond the number of shafts requested in this call are hidden
        // by the loop below.
        while (_shafts.Count < shafts.Count)
        {
            var glow = Glow(new Color(1, 0.93f, 0.75f), add: true);
            glow.AlbedoTexture = ShaftTexture();
            glow.TextureFilter = StandardMaterial3D.TextureFilterEnum.Nearest;
            var card = new MeshInstance3D { Mesh = new QuadMesh { Size = Vector2.One }, MaterialOverride = glow, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            AddChild(card);
            // The motes: a local box over the card, drifting sideways without gravity.
            var strips = new Godot.CpuParticles3D
            {
                Amount = 60, Lifetime = 5, Preprocess = 5, LocalCoords = true, Emitting = false, Visible = false,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, EmissionShape = Godot.CpuParticles3D.EmissionShapeEnum.Box,
                Direction = Vector3.Right, Spread = 180, Gravity = Vector3.Zero,
                ColorRamp = Ramp((0, new Color(1, 0.95f, 0.8f, 0f)), (0.2f, new Color(1, 0.95f, 0.8f, 0.9f)), (0.8f, new Color(1, 0.95f, 0.8f, 0.9f)), (1f, new Color(1, 0.95f, 0.8f, 0f))),
                ScaleAmountMin = 0.6f, ScaleAmountMax = 1.4f,
                Mesh = new QuadMesh { Size = Vector2.One, Material = Speck(add: true) },
            };
            AddChild(strips);
            _shafts.Add((card, strips));
        }
        var beam = light.Normalized(); // the shaft's direction
        for (var i = 0; i < _shafts.Count; i++)
        {
            var (card, strips) = _shafts[i];
            // A shaft is drawn only if it was requested in this call and its alpha is above 0.01.
            var on = i < shafts.Count && shafts[i].alpha > 0.01f;
            card.Visible = on;
            if (!on) { strips.Emitting = strips.Visible = false; continue; }
            var (at, across, length, alpha, streaks) = shafts[i];
            var center = at + beam * length / 2; // the shaft's middle
            var side = beam.Cross(camera.GlobalPosition - center);
            // When the camera looks straight along the beam the cross product vanishes, so the
            // world up vector stands in for the camera direction.
            if (side.LengthSquared() < 1e-6f) side = beam.Cross(Vector3.Up);
            side = side.Normalized();
            var top = side.Cross(beam).Normalized(); // the card's normal, toward the camera
            // The card's width is scaled to across and its height to length. Its Y axis runs
            // against the beam, so the texture's ends line up with the shaft's ends.
            card.GlobalTransform = new Transform3D(new Basis(side * across, -beam * length, top), center);
            ((StandardMaterial3D)card.MaterialOverride).AlbedoColor = new Color(1, 0.93f, 0.75f, Mathf.Clamp(alpha, 0, 1));
            strips.Visible = strips.Emitting = streaks;
            if (streaks) // re-posed while on: the box spans the card
            {
                strips.GlobalTransform = new Transform3D(new Basis(side, -beam, top), center);
                // The mote box covers the inner 64% of the card's width and 80% of its length, and
                // it is as deep as it is wide.
                strips.EmissionBoxExtents = new Vector3(across * 0.32f, length * 0.4f, across * 0.32f);
                strips.InitialVelocityMin = across * 0.01f;
                strips.InitialVelocityMax = across * 0.05f;
                ((QuadMesh)strips.Mesh).Size = Vector2.One * across * 0.018f;
            }
        }
    }

    // A one-shot burst by kind at a place; it stays on the dust list until the phase settles.
    // Sparks come with a glint on top.
    public void Burst(Vector3 at, string kind, float size)
    {
        var node = kind switch
        {
            "sparks" => Make(16, 0.3f, 0.09f * size, false,
                Ramp((0, Colors.White), (0.3f, new Color(1, 0.93f, 0.45f)), (0.75f, new Color(1f, 0.6f, 0.15f)), (1, new Color(1f, 0.45f, 0.1f, 0f))),
                null, (4.5f * size, 8 * size), 180, -9, 12),
            "splash" => Make((int)(34 * size), 0.9f, 0.1f * size, false,
                Ramp((0, new Color(0.92f, 0.97f, 1)), (0.6f, new Color(0.75f, 0.88f, 1, 0.85f)), (1f, new Color(0.75f, 0.88f, 1, 0f))),
                null, (3, 6.5f), 28, -13, 0, 0.4f, 0.85f),
            "glint" => Make(1, 0.4f, 1.3f * size, true,
                Ramp((0, Colors.White), (1, new Color(1, 1, 1, 0.6f))),
                Star(), scale: Grow(0, 1, 0)),
            "pop" => Make(30, 1.5f, 0.07f * size, true,
                Ramp((0, new Color(1f, 0.95f, 0.6f)), (0.4f, new Color(1f, 0.6f, 0.15f)), (1, new Color(0.8f, 0.15f, 0.05f, 0f))),
                null, (1.5f, 4.2f), 35, 0.4f, 0.8f),
            "flare" => Make(30, 0.6f, 0.4f * size, false,
                FireRamp(), Cloud(),
                (0.8f, 2.6f), spread: 70, gravity: 1, radius: 0.2f, explode: 0.75f, scale: Grow(1, 1, 0.2f)),
            "puff" => Make(10, 1.3f, 0.35f * size, false,
                Ramp((0, new Color(1f, 1f, 1, 0.6f)), (1, new Color(1f, 1f, 1, 0f))),
                null, (0.4f, 0.9f), 25, 0.2f, 0.5f, explode: 0.6f, scale: Grow(0.4f, 0.9f, 1.4f)),
            _ => null,
        };
        if (node == null) return;
        // Every burst is made one-shot and is restarted only after it has been placed, so it goes
        // off once at the place.
        node.Emitting = false; node.OneShot = true;
        AddChild(node);
        node.GlobalPosition = at;
        node.Restart();
        _dust.Add(node);
        // A sparks burst adds a glint burst at the same place. A glint burst adds nothing further,
        // so the recursion is only one level deep.
        if (kind == "sparks") Burst(at, "glint", size);
    }
}
