using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The page-load transition: a filled sheet over the screen, a hopping ball,
/// a title and a detail line, and a bar running along a rail. Loading =
/// curtain drops, loads happen behind it, curtain on the new screen lifts.
/// Input-blocking while up so nobody clicks into a half-built screen.
/// Fixed point size (it's waiting, not chrome that should scale).
/// </summary>
public partial class LoadingCurtain : CanvasLayer
{
    string _title = "";
    string _detail = "";
    Label _titleLabel, _detailLabel;
    Control _runner;
    TextureRect _ball;
    double _hopTime;
    const float BallSize = 128, Hop = 12;
    bool _lifting;
    /// <summary>
    /// True from Drop until Lift clears the static, not only while the curtain is in the tree; the
    /// add is deferred, so there is a frame where Up is true but nothing shows.
    /// </summary>
    public static bool Up => _up is not null;

    static LoadingCurtain? _up;

    /// <summary>Drop the curtain now, on top of everything.</summary>
    public static void Drop(Node from, string title, string detail = null!)
    {
        detail ??= GameText.Get("race.loading.detail");
        // A second Drop while one is up only changes the text, so there is at most one curtain at
        // a time.
        if (_up is not null) { _up.Retitle(title, detail); return; }
        _up = new LoadingCurtain { Layer = 120, _title = title, _detail = detail };
        // A whoosh under the drop, but only while no camp sound is playing.
        if (CampSound.Current is null)
            MenuSound.Play("whoosh");
        // Deferred because Drop may be called while the tree is busy; _up is set first so a Lift
        // before the add still finds it.
        from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, _up);
    }

    /// <summary>Lift it. After the new screen has loaded behind it.</summary>
    public static void Lift()
    {
        var c = _up;
        if (c is null) return;
        _up = null;
        c._lifting = true;   // stops the ball and lets input through
        // Lifted before the deferred add landed: nothing has drawn yet, so free it without a fade.
        if (!c.IsInsideTree()) { c.QueueFree(); return; }
        var tw = c.CreateTween();
        // Fade the *children* out; the layer itself has no modulate to tween.
        foreach (Node child in c.GetChildren())
            if (child is CanvasItem item)
                tw.Parallel().TweenProperty(item, "modulate:a", 0f, 0.25);
        // Runs after the parallel fades, so the node is freed only once every child has reached
        // zero alpha.
        tw.TweenCallback(Callable.From(c.QueueFree));
    }

    /// <summary>
    /// Run work in the background while the ball hops, then carry on with
    /// its result on the main thread.
    /// </summary>
    public static void Run<T>(Node owner, Func<T> work, Action<T> then)
    {
        Watch(owner, Background.Run(work), then);
    }

    /// <summary>
    /// The same, with the work split into ticks by a generator
    /// (<see cref="Background.RunInTicks{T}"/>), run in slices of about 40 ms.
    /// </summary>
    public static void Run<T>(Node owner, System.Collections.Generic.IEnumerable<T> ticks, Action<T> then)
        where T : class
    {
        Watch(owner, Background.RunInTicks(owner, ticks, 40), then);
    }

    static void Watch<T>(Node owner, System.Threading.Tasks.Task<T> task, Action<T> then)
    {
        var tree = owner.GetTree();
        void Check()
        {
            // Polled once per frame; it stops early if the owner has been freed, even with the
            // task still running.
            if (!task.IsCompleted && GodotObject.IsInstanceValid(owner)) return;
            tree.ProcessFrame -= Check;
            // A successful result leaves the curtain up for the new screen to lift; a failure, a
            // cancel or a freed owner lifts it here.
            if (!task.IsCompletedSuccessfully || !GodotObject.IsInstanceValid(owner)) Lift();
            // GetResult rethrows a faulted task's exception here on the main thread; a cancelled
            // task or a freed owner skips then.
            if (GodotObject.IsInstanceValid(owner) && !task.IsCanceled) then(task.GetAwaiter().GetResult());
        }
        tree.ProcessFrame += Check;
    }

    public override void _Ready()
    {
        var back = new ColorRect
        {
            Color = new Color("0c0d10"),
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        back.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(back);

        var pack = new VBoxContainer();
        pack.Alignment = BoxContainer.AlignmentMode.Center;
        pack.MouseFilter = Control.MouseFilterEnum.Ignore;
        var col = pack;
        col.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        col.AddThemeConstantOverride("separation", 10);
        AddChild(col);

        var stage = new Control
        {
            CustomMinimumSize = new Vector2(0, 140),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _ball = MenuStyle.Ball(BallSize);
        stage.AddChild(_ball);
        stage.Resized += PlaceBall;
        col.AddChild(stage);

        col.AddChild(_titleLabel = Text(_title, UiTheme.Display, 40, Colors.White));
        col.AddChild(_detailLabel = Text(_detail, UiTheme.Label, 20, new Color(1, 1, 1, 0.6f)));

        var line = new Control
        {
            CustomMinimumSize = new Vector2(0, 26),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        col.AddChild(line);
        _runner = line;
        line.Draw += DrawRunner;
    }

    static Label Text(string text, Font font, int size, Color color)
    {
        var l = new Label
        {
            Text = text, HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        l.AddThemeFontOverride("font", font);
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    void Retitle(string title, string detail)
    {
        _title = title;
        _detail = detail;
        if (_titleLabel is not null) _titleLabel.Text = title;
        if (_detailLabel is not null) _detailLabel.Text = detail;
    }

    public override void _Input(InputEvent e)
    {
        // Swallows every input event while up; the full-rect backdrop with MouseFilter Stop also
        // catches mouse hits for Controls below.
        if (!_lifting) GetViewport().SetInputAsHandled();
    }

    public override void _Process(double delta)
    {
        if (_lifting) return;   // fading out; leave the ball where it is
        _hopTime += delta;
        _runner.QueueRedraw();
        PlaceBall();
    }

    // The ball hops in place, centred on the stage: a sine arc over the first
    // 60% of each 0.9 s cycle, resting for the remainder.
    void PlaceBall()
    {
        if (_ball.GetParent() is not Control stage) return;
        // For example, at 1.17 s, t = 0.27 / 0.9 = 0.3 and u = sin(0.5π) = 1, so the ball is at
        // its peak (y = 0). When resting, u = 0 and y = Hop.
        float t = (float)(_hopTime % 0.9 / 0.9);
        float u = t < 0.6f ? Mathf.Sin(t / 0.6f * Mathf.Pi) : 0;
        _ball.Position = new Vector2(
            Mathf.Round((stage.Size.X - BallSize) / 2),
            Mathf.Round(Hop * (1 - u)));
    }

    void DrawRunner()
    {
        // The rail is at most 360 px, with 24 px kept clear at each side on narrow screens.
        float len = Mathf.Min(360, _runner.Size.X - 48);
        float x = (_runner.Size.X - len) / 2;
        float y = _runner.Size.Y / 2;
        _runner.DrawLine(new Vector2(x, y), new Vector2(x + len, y),
            new Color(1, 1, 1, 0.18f), 2);
        // A gold bar eases along the rail, wrapping every 1.4 s.
        float lap = 1400;
        // Driven by the wall clock, not _hopTime, so the bar keeps its place across redraws. For
        // example, at 2100 ms, s = 700 / 1400 = 0.5.
        float s = (Time.GetTicksMsec() % (ulong)lap) / lap;
        // The bar is 56 px wide, so it travels len - 56 to end flush with the rail's right end.
        float bx = x + Mathf.SmoothStep(0, 1, s) * (len - 56);
        _runner.DrawRect(new Rect2(bx, y - 3, 56, 6), UiTheme.Gold);
    }
}
