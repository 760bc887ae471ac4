using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Game.Art;
using static TorsaTec.Game.Hd2d.Hd2dCurve;

namespace TorsaTec.Game.Hd2d;

// The stage's own body, whose file was lost: what it holds, how it is built, and the camera that
// frames the race. Recovered from its uses in the other pieces and in RaceView and IntroFilm.
public sealed partial class Hd2dStage
{
    /// <summary>World units per course pixel (24 pixels a unit).</summary>
    private const float U = Hd2dTerrain.U;
    /// <summary>The default camera pitch, in degrees down.</summary>
    public const float Pitch = 18f;
    // How near (in units) a racer must come for furniture to count as in the way, and how many racer
    // heights above the head are kept clear.
    private const float ClearReach = 14f, ClearAbove = 1.5f;
    // The weights the sky and the grade share (see Heavens and GradeOf).
    private const float NearestShare = 0.85f, StandZoom = 0.5f, MaxPullBack = 1.6f, Closer = 0.6f;
    /// <summary>How far the skyline stands above the course's mean height.</summary>
    private const float RiseDown = 0.6f;
    // The room a framing keeps round each racer on the screen, in pixels; RoomAhead also caps how
    // far along the view the look point reaches.
    private const float RoomAhead = 60f, RoomBehind = 40f, RoomAbove = 80f;

    public TrackGeometry Geometry;
    public TrackTheme Theme;
    /// <summary>Whether the caller runs <see cref="Build"/> a step at a time rather than on ready.</summary>
    public bool InSteps;

    public static float Yaw;
    public static float PullLimit;
    public static bool AboveFeed, Sweeping, SkyShot;
    public static float Aside;
    public static Vector3? Stand;
    /// <summary>The count of camera cuts; the moon re-aims on each.</summary>
    public static int Cuts;
    public static bool Hybrid => Mode == CameraMode.Hybrid;
    public static bool BigMoon { get; private set; }

    private Camera3D _camera;
    private Hd2dTerrain _terrain;
    private Hd2dFxPaint _paint;
    private ArtRacers _artRacers;
    private DirectionalLight3D _sun;
    private Godot.Environment _env;
    private ShaderMaterial _skyMat, _blurH, _blurV;
    private MeshInstance3D _heavens;
    private (WeatherMix, TrackTheme, ShaderMaterial)? _heavensFor;
    private float _skyline, _heading;
    private bool _lightning, _farLightning, _meteors, _fireworks, _bell, _darkWas;
    private (string, string, float)? _filmHour;
    private (float, float)? _filmLight;
    private float? _filmSunPitch;
    private float _filmFlash, _filmFlashLand = 1;
    private bool _filmFlashWas;
    private FilmTurn? _filmTurn;

    public override void _Ready()
    {
        if (!InSteps) BuildSteps.RunAll(Build());
    }

    /// <summary>The room, a piece a step: light and air, the camera, the terrain, the sky and the set pieces.</summary>
    public IEnumerable<object> Build()
    {
        _env = MakeEnvironment();
        AddChild(new WorldEnvironment { Environment = _env });
        _sun = new DirectionalLight3D { ShadowEnabled = true, LightEnergy = _baseSun };
        AddChild(_sun);
        _camera = new Camera3D { Current = true, Fov = Fov, Far = 1200f };
        AddChild(_camera);
        _terrain = new Hd2dTerrain { Geometry = Geometry, Theme = Theme, Bends = Bends, InSteps = InSteps };
        AddChild(_terrain);
        if (InSteps)
            foreach (var step in _terrain.Build())
                yield return step;
        yield return BuildSteps.Tick;
        FindSkyline();
        MakeHeavens();
        AddSetPieces();
    }

    /// <summary>A course point (pixels) on a lane, in the bent world, as the projected shaders place it.</summary>
    public static Vector3 World(Vector2 p, float lane) => Warp(new Vector3(p.X * U, -(p.Y - lane * 24f) * U, lane));

    /// <summary>Where a course point on a lane falls on the screen.</summary>
    public Vector2 Project(Vector2 at, float lane) => _camera.UnprojectPosition(World(at, lane));

    /// <summary>Whether a course point on a lane is in front of the camera.</summary>
    public bool Visible(Vector2 at, float lane) => !_camera.IsPositionBehind(World(at, lane));

    /// <summary>The screen's take on a course point's neighbourhood: a sprite placed there is drawn through it.</summary>
    public Transform2D Affine(Vector2 at, float lane)
    {
        var o = Project(at, lane);
        return new Transform2D(Project(at + Vector2.Right, lane) - o, Project(at + Vector2.Down, lane) - o, o);
    }

    /// <summary>The clock, the weather and the snow for this frame.</summary>
    public void Animate(double t, WeatherMix mix, float snowCover)
    {
        _terrain.Animate(t, mix, snowCover);
        Heavens(mix);
        HeavensFrame();
        AnimateSetPieces(t);
        _terrain.AnimateWild(t, _camera, DayTint, SkyShot, _framed, _sharpTop);
    }

    public void AnimateHeadOn(double t) => _terrain.AnimateHeadOn(t);

    /// <summary>
    /// Frames the race: the 2D camera's point and zoom, the view, the racers to keep in frame, where
    /// on the screen they are aimed, how far to move this frame, the standings and feed panels, the
    /// open band (top, bottom), and the shots eased out of and into with the share between them.
    /// </summary>
    public void Look(Vector2 camera, float zoom, Vector2 view, IReadOnlyList<Vector3> pick, Vector2 aim, float pan,
        Rect2 standings, Rect2 feed, Vector2 open, Framing? left, Framing? right, float share)
    {
        if (!float.IsNaN(HoldLineX)) camera.X = Mathf.Min(camera.X, HoldLineX);
        var screen = new Screen { aim = aim, standings = standings, feed = feed, view = view, open = open,
            centre = camera, ground = Geometry.MainY(Mathf.Clamp(camera.X, 0, Geometry.TotalX)) };
        var own = new Framing(camera, zoom, Yaw, Tilt, Nearness, PullLimit, pick, Lens);
        Rig rig = (left, right) switch
        {
            ({ } l, { } r) => Between(RigFor(l, ref screen), RigFor(r, ref screen), share),
            (_, { } r) => RigFor(r, ref screen),
            ({ } l, _) => RigFor(l, ref screen),
            _ => RigFor(own, ref screen),
        };
        var (offset, pull, kept) = FitPack(rig, pick, (right ?? own).PullLimit, ref screen);
        _pullBack = Mathf.Lerp(_pullBack, pull, Mathf.Clamp(pan, 0, 1));
        _camera.Rotation = rig.Rotation;
        _camera.Fov = rig.Lens;
        _camera.Position = rig.Look + offset + rig.Back * rig.Distance * _pullBack;
        float x = Unwarp(rig.Look).X;
        _heading = Heading(x);
        SunHeading = Mathf.RadToDeg(_heading);
        _sun.DirectionalShadowMaxDistance = 60 + rig.Distance * _pullBack;
        _terrain.HeadOn = YawFromSide(x) > 67.5f;
        Hd2dProjection.SetCamera(_camera, view);
        Hd2dSight.Update(_camera, view, x);
        _framed.Clear();
        foreach (var p in pick)
            if (!_camera.IsPositionBehind(p)) _framed.Add(_camera.UnprojectPosition(p));
        var (top, foot) = BodySpan(pick, kept, ref screen);
        _sharpTop = top;
        if (_blurV == null) return;
        foreach (var pass in new[] { _blurH, _blurV })
        {
            pass.SetShaderParameter("focus", (top + foot) / 2);
            pass.SetShaderParameter("band", Mathf.Max(0.05f, foot - top));
        }
    }

    /// <summary>The rig of a framing: looking at the course point from the yaw and the tilt, as far
    /// back as the 2D camera's zoom shows the view, drawn in by the nearness.</summary>
    private Rig RigOf(Vector2 centre, float zoom, Vector2 view, float yaw, float tilt, float near, float lens)
    {
        var look = World(centre, 5.5f);
        var rotation = new Vector3(-Mathf.DegToRad(tilt), (Turned ? Heading(centre.X * U) : 0) - Mathf.DegToRad(yaw), 0);
        float distance = view.Y / Mathf.Max(zoom, 0.01f) * U / 2 / Mathf.Tan(Mathf.DegToRad(lens / 2)) / Mathf.Max(near, 0.01f);
        return Oriented(look, new Basis(Quaternion.FromEuler(rotation)), distance, lens);
    }

    /// <summary>The rig looking from a stand at the course point.</summary>
    private Rig StandOf(Vector3 stand, Vector2 centre, float zoom, Vector2 view, float near, float lens)
    {
        var look = World(centre, 5.5f);
        var way = stand - look;
        if (way.LengthSquared() < 1e-6f) return RigOf(centre, zoom, view, 0, Tilt, near, lens);
        return Oriented(look, Basis.LookingAt(-way.Normalized(), Vector3.Up), way.Length(), lens);
    }

    private static Rig Oriented(Vector3 look, Basis b, float distance, float lens) =>
        new(look, b.Z, b.Y, b.X, distance, b.GetEuler(), lens);

    /// <summary>The way from one rig to another, w of it (0..1).</summary>
    private static Rig Between(Rig a, Rig b, float w)
    {
        var q = new Basis(Quaternion.FromEuler(a.Rotation)).GetRotationQuaternion()
            .Slerp(new Basis(Quaternion.FromEuler(b.Rotation)).GetRotationQuaternion(), w);
        return Oriented(a.Look.Lerp(b.Look, w), new Basis(q), Mathf.Lerp(a.Distance, b.Distance, w), Mathf.Lerp(a.Lens, b.Lens, w));
    }

    /// <summary>The rig drawn in until no racer of the pack is seen through the grandstand.</summary>
    private Rig Clearing(Rig rig, IReadOnlyList<Vector3> pack)
    {
        for (int step = 0; step < 8; step++)
        {
            var eye = rig.Look + rig.Back * rig.Distance;
            bool blocked = false;
            foreach (var p in pack)
                blocked |= ThroughGrandstand(eye, p);
            if (!blocked) break;
            rig = rig with { Distance = rig.Distance * 0.85f };
        }
        return rig;
    }

    private const string BlurShader = """
shader_type canvas_item;
uniform sampler2D screen : hint_screen_texture, filter_linear;
uniform vec2 dir;
uniform bool grade;
uniform float focus = 0.55;
uniform float band = 2.0;
uniform float radius = 2.2;
uniform vec3 lift = vec3(1.0);
uniform vec3 gain = vec3(1.0);
uniform float sat = 1.0;
void fragment() {
    float off = clamp((abs(SCREEN_UV.y - focus) - band * 0.5) * 4.0, 0.0, 1.0) * radius;
    vec3 c = vec3(0.0);
    for (int i = -2; i <= 2; i++) c += texture(screen, SCREEN_UV + dir * float(i) * off * SCREEN_PIXEL_SIZE).rgb;
    c /= 5.0;
    if (grade) {
        c = mix(c * lift, c * gain, clamp(c, 0.0, 1.0));
        c = mix(vec3(dot(c, vec3(0.299, 0.587, 0.114))), c, sat);
        c *= 1.0 - 0.3 * pow(length(SCREEN_UV - 0.5) * 1.2, 2.0);
    }
    COLOR = vec4(c, 1.0);
}
""";
}
