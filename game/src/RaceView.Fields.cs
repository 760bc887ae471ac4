using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// One watched race: a top-down oval, the six racers moving along each in their lane.
// The simulator decides each race completely up front, so this is a PLAYER over the
// recorded frames.
public partial class RaceView : Node2D
{
    /// <summary>
    /// A value of -1 marks an unset choice, as with the other -1 index fields here.
    /// </summary>
    private int _checkCuts = -1;
    private bool[] _contenders = System.Array.Empty<bool>();
    private float _tilt = 0.3f;
    private string _bendLook = "both";
    private readonly float[] _lift = new float[64];
    private readonly List<RacerNode> _racers = new();
    private readonly List<ObstacleProp> _props = new();
    private ShaderMaterial _ground = new() { Shader = GD.Load<global::Godot.Shader>("res://shaders/ground_weather.gdshader") };
    private float _speed = 1f;
    private int _follow = -1;  // who the camera watches
    private int _statAt = -1;
    /// <summary>
    /// Each entry pairs a race time with the playback speed to switch to at that time.
    /// </summary>
    private readonly System.Collections.Generic.Queue<(double time, float speed)> _speedAt = new();
    private int _rider = -1;
    public string CourseKey = "indigo-grand-prix";
    public ulong Seed = 15;
    public bool TypeDuels = true;
    double _quitAt = -1;
    private readonly Queue<(double time, string text)> _taps = new();
    private int _followArg = -1;
    private float _followZoom = 1f;
    private int _playerArg = -1;
    readonly Queue<double> _shotTimes = new();
    private bool _hd2d = true;
    private readonly System.Collections.Generic.Dictionary<Godot.Node2D, Godot.Node2D> _slots = new();
    private readonly System.Collections.Generic.List<System.ValueTuple<Godot.Node2D, System.Func<(Godot.Vector2 form, float angle)>>> _anchored = new();
    private int _ghostOf = -1;
    private readonly List<Control> _footPanels = new();
    public int Yours { get; private set; } = -1;
    private string[] _hides = System.Array.Empty<string>();
    private float[] _lean = System.Array.Empty<float>();
    private float[] _forward = System.Array.Empty<float>();
    private int[] _shift = System.Array.Empty<int>();
    private bool[] _back = System.Array.Empty<bool>();
    /// <summary>
    /// NaN stands for no lean time yet; any comparison with it is false until a real time is
    /// stored.
    /// </summary>
    private double _leanAt = double.NaN;
    private float _leanMost = 18f;
    private float _steerMost = 45f;
    private string _vision = "normal";

    public static readonly string[] Hours = {
        "day", "cloudy", "dawn", "dusk", "night", "haze", "golden", "storm", "floodlit",
    };
    /// <summary>
    /// Highlight names, ordered from the start of a race to its finish.
    /// </summary>
    public static readonly string[] Moments = { "gates", "signature", "spurt", "overtake", "win" };

    // Distance between two stage points on the ground plane, ignoring height.
    internal static float FlatDistance(Vector3 a, Vector3 b)
    {
        // Only X and Z count, so two points stacked at different heights are zero apart.
        return new Vector2(a.X - b.X, a.Z - b.Z).Length();
    }

    // Where a racer stands in the stage at a given race time, lifted by the given height.
    private Vector3 RacerWorldAt(int racer, double t, float up)
    {
        // Race time maps to frames at 20 per second, so t = 2.5 reads frame 50; the clamp holds
        // times before the start on frame 0 and times past the end on the last frame, so a
        // finished racer stays put.
        var frame = _result.Frames[Math.Clamp((int)(t * 20d), 0, _result.Frames.Count - 1)].Racers[racer];
        float lane = (float)frame.Lane.ToDouble();
        var (spot, angle) = _geometry.RacerSpot(frame.Pos.ToDouble(), lane, frame.OnAlt, frame.Segment);
        // The height is taken off the 2D spot's Y before conversion, so a larger up draws the
        // racer higher on the stage.
        return Hd2d.Hd2dStage.World(spot - new Vector2(0f, up), angle);
    }
}
