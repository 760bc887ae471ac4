using Godot;
using TorsaTec.Design;
using TorsaTec.Sim;
using System;
using System.Linq;

namespace TorsaTec.Game;

/// <summary>
/// A race about to happen: the lineup steps up a runner at a time, the runner being introduced gets a
/// moment of its own and its cry, the count comes down, and then the live race is simply allowed to go.
///
/// It steers the live race's camera to each runner in turn (through a <see cref="RaceDirector.Kind.Push"/>)
/// while it holds.
/// </summary>
public partial class RaceStart : CanvasLayer
{
    /// <summary>When the lineup starts stepping up.</summary>
    internal const double LineupFrom = 2.4;

    internal const double CountSeconds = 3;
    internal const double GoSeconds = 0.9;
    const double Step = 0.34;
    const double LineupHold = .5;
    const double SpotSeconds = 2.6;

    /// <summary>The race view this presentation introduces.</summary>
    public RaceView View = null!;
    /// <summary>The runner introduced after the lineup (−1: none).</summary>
    public int Racer = -1;
    public bool Yours;
    public int[]? Favourites;
    public int Rival = -1;
    public string RivalName = "";
    /// <summary>Seconds since the presentation began — <see cref="Skip"/> moves it.</summary>
    public double Clock { get; private set; }
    public bool Done => Clock >= GoAt;

    internal int[] Order { get; private set; } = Array.Empty<int>();
    internal int[] Gates { get; private set; } = Array.Empty<int>();

    internal int Runners => Order.Length;
    /// <summary>When the <paramref name="k"/>-th racer — counted from the lowest lane — steps up.</summary>
    internal double LineupAt(int k) => LineupFrom + k * Step;
    internal double LineupEnd => LineupFrom + Runners * Step + LineupHold;
    internal double CountFrom => LineupEnd + (Racer >= 0 ? SpotSeconds : 0);
    internal double CryAt => LineupEnd + .2;
    internal double GoAt => CountFrom + CountSeconds;

    /// <summary>The row just above the bottom of the board where a subtitle sits.</summary>
    internal Rect2 SubtitleRow
    {
        get
        {
            if (_board is null) return default;
            var size = _board.Size;
            float width = Math.Min(size.X - 80, 760);
            float height = 40;
            return new Rect2((size.X - width) / 2, size.Y - 166 - 40 - height, width, height);
        }
    }

    RaceStartBoard _board = null!;
    IntroCard _title = null!;
    AudioStreamPlayer _beep = null!, _cry = null!;
    SoundBank _bank = null!;
    string _weather = "";
    int _home = -2;

    public override void _Ready()
    {
        Layer = 12;
        // Declared first in the tree, so everything the board draws appears in front of it.
        _title = new IntroCard { MouseFilter = Control.MouseFilterEnum.Ignore };
        _title.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_title);
        _board = new RaceStartBoard { Start = this, TextureFilter = CanvasItem.TextureFilterEnum.Linear };
        _board.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_board);
        _bank = SoundBank.Load();
        AddChild(_beep = new AudioStreamPlayer { Bus = "Sfx", Stream = _bank.Jingle("placed") });
        AddChild(_cry = new AudioStreamPlayer { Bus = "Cries" });
        Begin();
    }

    /// <summary>When set, the presentation runs off this clock (seconds relative to the go) instead of
    /// frame time.</summary>
    public Func<double>? SharedClock;

    /// <summary>Start it — again: back to the beginning of the lineup.</summary>
    public void Begin()
    {
        var r = View.Result;
        // Who stands where: by each runner's lane at the start.
        var lanes = r.Frames[0].Racers.Select(f => (float)f.Lane.ToDouble()).ToArray();
        Order = Enumerable.Range(0, r.Racers.Length).OrderBy(i => lanes[i]).ToArray();
        Gates = new int[Order.Length];
        for (int k = 0; k < Order.Length; k++) Gates[Order[k]] = k + 1;
        _weather = PaddockText.WeatherName(r.Frames[0].Weather);
        _title.Setup(r);
        Clock = 0; _home = -2;
        Visible = true;
        if (!Yours) Racer = -1;
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        // On the first frame, remember whom the camera was following; a watched race introduces that runner.
        if (_home == -2)
        {
            _home = View.Follow;
            if (!Yours && Racer < 0) Racer = _home;
        }
        if (View.Paused) return;
        double was = Clock;
        Clock = SharedClock is { } lap ? Math.Max(Clock, lap() + GoAt) : Clock + delta;
        Cues(was, Clock);
        if (Clock < GoAt) Aim();
        _title.UpdateFrame(Clock, _weather, PhoneScreen.SafeArea(_title).Left);
        _board.QueueRedraw();
        if (Clock > GoAt + GoSeconds + .5) { Visible = false; SetProcess(false); }
    }

    void Cues(double was, double now)
    {
        bool Crossed(double at) => was < at && now >= at;

        if (Racer >= 0 && Crossed(CryAt))
        {
            var cry = _bank.Cry(View.Result.Racers[Racer].Species.Id);
            if (cry is not null)
            {
                _cry.Stream = cry;
                _cry.Play();
            }
        }
        // Three beeps and the go, the go pitched up.
        for (int c = 0; c <= CountSeconds; c++)
        {
            if (Crossed(CountFrom + c))
            {
                _beep.PitchScale = c < CountSeconds ? 1f : 1.5f;
                _beep.Play();
            }
        }
    }

    void Aim()
    {
        bool shows = Racer >= 0 && Clock >= LineupEnd && Clock < CountFrom - .05;
        if (shows)
        {
            if (View.StartShot?.Subjects[0] != Racer) View.StartShot = new RaceDirector.Shot(0, 1,
                RaceDirector.Kind.Push, [Racer], 45f);
        }
        else View.StartShot = null;
        // Before the lineup steps up: nobody in particular; then each runner as it steps up, then the
        // runner being introduced, then back to whom the camera followed before.
        int who = Clock < LineupFrom ? -1
            : Clock < LineupEnd ? Order[Math.Clamp((int)((Clock - LineupFrom) / Step), 0, Runners - 1)]
            : Clock < CountFrom ? Racer : _home;
        if (View.Follow == who) return;
        View.SetFollow(who < 0 ? View.Follow : who);
    }

    /// <summary>Jumps to the count; does nothing on a shared clock or once the count has begun.</summary>
    public void Skip()
    {
        if (SharedClock is null && Clock < CountFrom - .01) Clock = CountFrom - .01;
    }

    /// <summary>Accept or race-pause skips to the count while the lineup is still showing.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (!Visible || Clock >= CountFrom || SharedClock is not null) return;
        if (Controls.Accept(e) || Controls.Pressed(e, "race-pause")) { Skip(); GetViewport().SetInputAsHandled(); }
    }
}
