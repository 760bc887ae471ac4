/*
 * Holds the stage's camera and sky state: per-instance buffers and lighting baselines, static
 * camera settings shared by every stage, a table of sky presets and two camera helpers. RigFor
 * builds a rig from a Framing and the clock's view and passes it through Clearing with the
 * framing's Pack. When Stand has a value, RigFor replaces that rig with one built from the
 * standing point, or blends toward it by StandShare. Compare uses a rig, a camera position and the
 * first n racers to find a depth along the view and the half-width at that depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Game.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dStage : Node3D
{
    private readonly List<Sprite3D> _shadows = new List<Sprite3D>();
    private readonly List<Vector2> _framed = new List<Vector2>();
    private float _sharpTop = 0.4f;
    private float _pullBack = 1f;
    private readonly List<Stretch> _stretches = new List<Stretch>();
    private float _moonSize = 1f;
    public bool Bends = true;
    /// <summary>
    /// NaN compares unequal to every value, itself included, so any test against it is false until
    /// a number is assigned.
    /// </summary>
    private double _fxLast = double.NaN;
    private readonly List<(Vector3 P, bool T)> _racersAt = new List<(Vector3 P, bool T)>();
    private readonly List<Vector3> _racersWas = new List<Vector3>();
    private float _baseSun = 0.72f, _baseAir = 0.38f; private Godot.Color _baseAirColour = Godot.Colors.White;
    private int _moonCut = -1;
    private readonly Dictionary<int, Vector3> _anchors = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, float> _fireScale = new Dictionary<int, float>();

    public Godot.Color DayTint { get; private set; } = Godot.Colors.White;

    public static CameraMode Mode { get; private set; } = CameraMode.Dynamic;
    public static bool Turned = true;
    public static float Tilt = Pitch;
    public static float Nearness = 1f;
    public static float Lens = 36f;
    /// <summary>
    /// Starts as NaN like _fxLast, so float.IsNaN is the way to test it; == never matches.
    /// </summary>
    public static float HoldLineX = float.NaN;

    /// <summary>How much of Stand the camera takes over, 0..1.</summary>
    public static float StandShare = 1f;

    public static double SinceWin = double.NegativeInfinity;

    private static readonly Godot.Color Spark = new Godot.Color("fff8d0");
    private static readonly Godot.Color ArcEdge = new("ffe14a"), ArcCore = new("fffbe6");
    private static readonly Godot.Color IceChip = new("8fd3ff"), IceChipDark = new("3d8fd6");
    private static readonly Godot.Color[] LeafColours =
        { new("6fae4a"), new("9cc95a"), new("d98c3a"), new("f4a7c4"), new("c9e07a") };
    private static readonly Godot.Color AlarmRed = new("ff2a1a"), AlarmHot = new("ffd2c0");
    private static readonly Godot.Color CoilPost = new("2c3038"), Copper = new("c8783a"), CopperDark = new("7a4422");
    private static readonly Godot.Color BoltEdge = new("8fb4ff"), BoltCore = new("ffffff");
    private static readonly Godot.Color LavaHot = new("fff0a0"), LavaGlow = new("ff7a1f"), LavaDark = new("c2341a"), LavaCrust = new("4a140a");
    private static readonly Godot.Color[] FireworkColours =
        { new("ff5fa2"), new("ffd34d"), new("5fe3ff"), new("ffffff"), new("9cff5f"), new("c38bff") };

    // Skies, the weather's as well as the time's.
    private static readonly SkyLook Day = new(C("#1d6fe0"), C("#4e9cef"), C("#b9dcf6"),
        C("#ffffff"), C("#d7e9f6"), C("#a7c4df"), C("#fff3c4"),
        0.30f, 0, 0, 1.0f, C("#ffeecc"), 0.72f, -40, C("#9eadd1"), 0.38f, Godot.Colors.White);
    /// <summary>
    /// The `with` copies every Day value and replaces only the listed ones. Static initializers run
    /// in textual order within this file, so Day must stay above Cloudy, Overcast and Dust, and
    /// Night above Floodlit. Otherwise they would copy an unset value.
    /// </summary>
    private static readonly SkyLook Cloudy = Day with
    {
        Zenith = C("#0f80f5"), High = C("#52aef3"), Horizon = C("#c4e2f5"), Cover = 0.55f,
    };
    private static readonly SkyLook Dawn = new(C("#9b8de6"), C("#e08fa6"), C("#f7b37a"),
        C("#ffe1a0"), C("#e59ab8"), C("#a8709e"), C("#ffd27a"),
        0.40f, 0.35f, 0, 1.3f, C("#ffc79e"), 0.62f, -24f, C("#bfa0b4"), 0.36f, C("#fbe2d8"));
    private static readonly SkyLook Dusk = new(C("#3b3778"), C("#b3527e"), C("#f78a48"),
        C("#ffb36b"), C("#9a5a8c"), C("#5e3b6e"), C("#ff9a52"),
        0.40f, 0.12f, 0, 1.4f, C("#ffa878"), 0.58f, -22f, C("#9c7fa6"), 0.34f, C("#f7cfc4"));
    private static readonly SkyLook Night = new(C("#070d26"), C("#16224a"), C("#2f3f6e"),
        C("#8c9ccc"), C("#3c4a74"), C("#232d4f"), C("#c8d4ff"),
        0.30f, 1.0f, 1.0f, 0, C("#9fb2ff"), 0.26f, -50f, C("#52619e"), 0.32f, C("#9aa6d6"));
    private static readonly SkyLook Golden = new(C("#2f74d6"), C("#6fa6e4"), C("#f0dcb6"),
        C("#fff0c2"), C("#f0cfa8"), C("#b9958c"), C("#ffd27e"),
        0.28f, 0, 0, 1.25f, C("#ffdcb0"), 0.72f, -20f, C("#a9adc6"), 0.38f, C("#fff5ea"));
    private static readonly SkyLook Storm = new(C("#232a36"), C("#38424f"), C("#66717e"),
        C("#8a94a0"), C("#505a67"), C("#2c333e"), C("#cfd6e0"),
        1.0f, 0, 0, 0, C("#b6c4da"), 0.42f, -58f, C("#6b7891"), 0.36f, C("#c6d0e0"));
    private static readonly SkyLook Floodlit = Night with
    {
        High = C("#121c40"), Horizon = C("#2c3966"), CloudLit = C("#8e9cc8"),
        Stars = 0.45f, Moon = 0.6f, Light = C("#e6ecff"), LightEnergy = 0.46f,
        SunPitch = -64f, Ambient = C("#4d5c98"), AmbientEnergy = 0.32f, Tint = C("#cfd6f0"),
    };
    private static readonly SkyLook Haze = new(C("#7d6f6a"), C("#b08a74"), C("#e9b384"),
        C("#f1cfa6"), C("#a68e82"), C("#6e5c58"), C("#ffb070"),
        0.45f, 0, 0, 0.8f, C("#ffcc99"), 0.60f, -35f, C("#b39a8f"), 0.38f, C("#f6e4d4"));
    private static readonly SkyLook Overcast = Day with
    {
        Zenith = C("#66727f"), High = C("#8794a0"), Horizon = C("#b8c0c8"), CloudLit = C("#c9d0d6"),
        CloudBody = C("#9ea8b2"), CloudDark = C("#77818c"), Cover = 1f, SunSize = 0f,
    };
    private static readonly SkyLook Dust = Day with
    {
        Zenith = C("#a08a6c"), High = C("#c4a47a"), Horizon = C("#e6c895"),
        CloudLit = C("#f0d9ae"), CloudBody = C("#d2b484"), CloudDark = C("#a88c66"),
        Cover = 0.5f,
        SunSize = 0.6f,
    };
    private static readonly Range None = new(0f, 100f, 0f, 0f, 1f, 0f, 0f, 0f, Godot.Colors.Black);

    /// <summary>
    /// Only clock.view is read here; clock is passed by ref but nothing in this method writes to
    /// it.
    /// </summary>
    private Rig RigFor(Framing f, ref Screen clock)
    {
        Rig rig = Clearing(RigOf(f.Centre, f.Zoom, clock.view, f.Yaw, f.Tilt, f.Near, f.Lens), f.Pack);
        // With no Stand value, the cleared framed rig is returned unchanged.
        if (Stand is not Vector3 stand) return rig;
        Rig standing = StandOf(stand, f.Centre, f.Zoom, clock.view, f.Near, f.Lens);
        // Below 1, both rigs go to Between with StandShare as the weight; for example, 0.25 passes
        // (rig, standing, 0.25). At 1 or above, the standing rig replaces the framed one outright,
        // since StandShare is not clamped here.
        return StandShare < 1f ? Between(rig, standing, StandShare) : standing;
    }

    /// <summary>
    /// n must not exceed racers.Count, because the loop indexes racers[0..n-1] directly.
    /// </summary>
    private static (float A, float F) Compare(Rig view, Vector3 camera, IReadOnlyList<Vector3> racers, int n) {
        Vector3 sum = Vector3.Zero;
        for (int i = 0; i < n; i++) sum += racers[i];
        // The mean racer position minus the camera, projected onto -view.Back, gives the racers'
        // depth along the view. The 0.1 floor stops racers level with or behind the camera from
        // giving a zero or negative depth. With no racers, the rig's Distance is used instead.
        float off = n > 0
            ? Mathf.Max(0.1f, (sum / n - camera).Dot(-view.Back))
            : view.Distance;
        // F is off times the tangent of half the Lens angle in degrees: off 10 with Lens 36 gives
        // tan(18°) ≈ 0.325, so F ≈ 3.25.
        return (off, off * Mathf.Tan(Mathf.DegToRad(view.Lens / 2)));
    }
}
