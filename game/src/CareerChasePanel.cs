/*
 * Shows one wild catch attempt as an animated window built from the ChaseReport in Chase. Build
 * lays out every row once. The throw row starts transparent, and the traits, friendship and find
 * rows start hidden. _Process then advances a clock through stages tracked in _shown: first the
 * closeness bar fills, then the throw fades in and the ball wobbles, then ShowResult puts up the
 * verdict and reveals the hidden rows. ShowResult also arms a short countdown that closes the
 * panel. A click or an accept/back key jumps straight to the verdict if it is not up yet, and
 * closes the panel if it is.
 */
using System;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The whole wild catch as one window. Close to the lane, thrown, then
/// the verdict: the ball arcs over and shakes, then the result lands.
/// A click or key after the verdict dismisses it, or it goes by itself.
/// </summary>
public partial class CareerChasePanel : CareerMoment
{
    /// <summary>What the hunt came to.</summary>
    public ChaseReport Chase = null!;
    /// <summary>How slow it plays.</summary>
    public double Pace = 1;

    /// <summary>
    /// Closeness bar on a 0 to 100 scale. The tween in _Process fills it, and ShowResult snaps it
    /// to Chase.Closeness.
    /// </summary>
    private CareerBar _close = null!;
    private Label _closeText = null!;
    private CareerBallIcon _ball = null!;
    private CareerWildFace _wild = null!;
    private Label _result = null!;
    private Label _throwText = null!;
    private Control _throwRow = null!;
    private Control _friendRow = null!;
    /// <summary>
    /// This and _findRow stay null when the catch brought no traits or the camp found nothing, so
    /// ShowResult checks for null before revealing them.
    /// </summary>
    private Control? _traitsRow;
    private Control? _findRow;

    // the run: 0.2 close, 0.8 thrown, each wobble 0.34, then the verdict,
    // then it holds long enough to read before a click takes it away
    private double _clock;
    /// <summary>
    /// Stage reached: 0 means nothing has started, 1 means the close bar is filling, 2 means the
    /// throw is shown and the ball is wobbling, 3 means the verdict is up. Each _Process branch
    /// moves this forward, so it fires only once.
    /// </summary>
    private int _shown;
    /// <summary>
    /// Seconds left before the panel closes itself. A negative value means the countdown is not
    /// armed; ShowResult sets it.
    /// </summary>
    private double _closeIn = -1;

    /// <summary>The verdict is up.</summary>
    public bool Done { get; private set; }

    protected override float Width => Wide(820);

    /// <summary>
    /// Builds the layout top to bottom: the header, the opposed faces with the stat stripe, the
    /// throw row, then the optional traits, friendship and find rows. Only the header and the
    /// stripe are visible at first.
    /// </summary>
    protected override void Build(VBoxContainer col)
    {
        // With Pass, mouse events on the window propagate on to its parent controls instead of
        // stopping at the window.
        Window.MouseFilter = MouseFilterEnum.Pass;
        var c = Chase;
        var tier = CareerWildLook.Tier(c.Rarity, c.Shiny);
        var rarity = CareerWildLook.TierName(
            Run.Content.WildRules.Tier(c.Rarity)?.Name ?? c.Rarity, c.Rarity);
        var facility = Run.Content.Rules.Facilities.FirstOrDefault(f => f.Key == c.Facility);
        // Uses the raw facility key when the facility is not found or has no shown name.
        var where = (facility == null ? null : CareerShown.Shown(facility)) ?? c.Facility;
        var name = GameText.SpeciesName(Run.Pack, c.Species);

        // what this was, where, how tough
        var head = Box(true, 14);
        col.AddChild(head);
        var chip = CareerTheme.Chip(
            c.Shiny ? GameText.Get("lure.word.shiny") : rarity.ToUpperInvariant(),
            tier, 16, CareerTheme.TextOn(tier), padX: 10);
        chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(chip);
        if (WildSource.IsPromise(c.Source))
        {
            var route = CareerLureLook.Color(c.Source);
            var tag = CareerTheme.Chip(
                CareerLureLook.Tag(c.Source), route, 16, CareerTheme.TextOn(route), padX: 10);
            tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            head.AddChild(tag);
        }
        var title = CareerTheme.Text(
            GameText.Format("wild.chase.title",
                CareerTheme.Args(("word", CareerLureLook.Word(c.Source, c.Shiny)), ("name", name.ToUpperInvariant()))),
            CareerTheme.Display, 34);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        title.ClipText = true;
        head.AddChild(title);
        var level = CareerTheme.Text(
            GameText.Format("wild.chase.where",
                CareerTheme.Args(("level", c.Level.ToString()), ("where", where.ToUpperInvariant()))),
            CareerTheme.Label, 16, CareerTheme.Muted);
        level.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(level);

        // you, and it, across a stripe
        var opposed = Box(true, 18);
        col.AddChild(opposed);
        var fight = Run.PendingEvolution;
        // While an evolution is pending, the racer is drawn as its pre-evolution species. If that
        // species cannot be found, Run.Species is used.
        var mine = fight == null ? Run.Species : Find(fight.From) ?? Run.Species;
        opposed.AddChild(Side(new CareerWildFace
        {
            Portrait = CareerArt.Portrait(mine, Run.Start.Shiny),
            Frame = CareerTheme.TypeColor(mine.Types[0]),
            Face = 96
        }, GameText.Name(mine)));

        var stripe = Box(false, 6);
        stripe.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        stripe.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        opposed.AddChild(stripe);
        // The stat's numeric value indexes both StatColors and StatNames.
        var stat = (int)c.Stat;
        var accent = CareerTheme.StatColors[stat];
        var top = Box(true, 8);
        stripe.AddChild(top);
        top.AddChild(CareerTheme.Text(GameText.Get("wild.chase.cap"), CareerTheme.Label, 16, CareerTheme.Muted));
        top.AddChild(CareerTheme.Chip(CareerTheme.StatNames[stat], accent, 15, Colors.White, padX: 8));
        var place = CareerTheme.Text(
            c.Beside
                ? GameText.Get("wild.chase.beside")
                : GameText.Format("wild.chase.left", CareerTheme.Args(("facility", where))),
            CareerTheme.LabelSemi, 16, CareerTheme.Muted);
        place.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        top.AddChild(place);
        var nums = Box(true, 10);
        stripe.AddChild(nums);
        nums.AddChild(CareerTheme.Text($"{c.RacerStat}", CareerTheme.Data, 30, CareerTheme.Readable(accent)));
        var vs = CareerTheme.Text(GameText.Get("wild.chase.vs"), CareerTheme.Label, 17, CareerTheme.Muted);
        vs.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        vs.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        vs.HorizontalAlignment = HorizontalAlignment.Center;
        nums.AddChild(vs);
        nums.AddChild(CareerTheme.Text($"{c.WildStat}", CareerTheme.Data, 30));
        _close = new CareerBar { CustomMinimumSize = new Vector2(0, 18), Ticks = 4 };
        // Starts empty, in the accent colour. Later Set calls pass _close.Fill back in, so the
        // colour is kept.
        _close.Set(0, 100, accent);
        stripe.AddChild(_close);
        var read = Box(true, 8);
        stripe.AddChild(read);
        _closeText = CareerTheme.Text("", CareerTheme.Label, 19);
        read.AddChild(_closeText);
        if (c.Helper != null)
        {
            var helped = CareerTheme.Text(
                GameText.Format("wild.chase.helped", CareerTheme.Args(("helper", c.Helper))),
                CareerTheme.LabelSemi, 16, CareerTheme.GoodText);
            helped.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            read.AddChild(helped);
        }
        _wild = new CareerWildFace
        {
            Portrait = Find(c.Species) is { } w ? CareerArt.Portrait(w, c.Shiny) : null,
            Frame = tier,
            Shiny = c.Shiny,
            Face = 96
        };
        opposed.AddChild(Side(_wild, name));

        // after the close read: the throw between them, then the verdict
        var throwRow = Box(true, 14);
        _throwRow = throwRow;
        col.AddChild(throwRow);
        // Zero alpha rather than Visible = false keeps the row's layout space, so the window does
        // not resize when the row fades in.
        throwRow.Modulate = new Color(1, 1, 1, 0);
        var how = CareerTheme.Text(
            GameText.Get(c.How == "friend" ? "wild.chase.friendship" : "wild.chase.throw"),
            CareerTheme.Label, 16, CareerTheme.Muted);
        how.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        throwRow.AddChild(how);
        // The ball is hidden when there is no ball, which is also the case in which Wobbles is
        // zero and no shake runs.
        _ball = new CareerBallIcon
        {
            Ball = CareerWildLook.BallKey(c.Ball),
            CustomMinimumSize = new Vector2(46, 46),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Visible = c.Ball != null
        };
        throwRow.AddChild(_ball);
        // Picks the throw line. A friend catch gets the trust line. With no ball name, the no-ball
        // line is used. A shiny throw names the ball without a chance. Anything else names the
        // ball and its chance; for example, Chance 40 reads as the chance line with 40.
        var throwText = c.How == "friend"
            ? GameText.Format("wild.chase.trusts", CareerTheme.Args(("name", name.ToUpperInvariant())))
            : c.BallName == null ? GameText.Get("wild.chase.no-ball")
            : c.How == "shiny"
                ? GameText.Format("wild.chase.ball-shiny",
                    CareerTheme.Args(("ball", CareerWildLook.BallName(c.BallName, c.Ball))))
                : GameText.Format("wild.chase.ball-chance",
                    CareerTheme.Args(("ball", CareerWildLook.BallName(c.BallName, c.Ball)), ("chance", $"{c.Chance}")));
        _throwText = CareerTheme.Text(throwText, CareerTheme.Label, 20);
        _throwText.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        throwRow.AddChild(_throwText);
        // The spacer takes the spare width, which pushes _result to the right edge.
        throwRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        // The colour is fixed here from Caught, and the text stays empty until ShowResult fills
        // it.
        _result = CareerTheme.Text("", CareerTheme.Display, 30,
            c.Caught ? CareerTheme.GoodText : CareerTheme.BadText);
        _result.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        throwRow.AddChild(_result);

        // what the catch brought along - after the verdict it rises in,
        // because the fight is what lands first
        if (c.Caught && c.Traits is { } traits && Find(c.Species) is { } caught)
        {
            var brought = Box(true, 12);
            _traitsRow = brought;
            brought.Visible = false;
            col.AddChild(brought);
            var lead = CareerTheme.Text(GameText.Get("wild.chase.joins-with"),
                CareerTheme.Label, 15, CareerTheme.Muted);
            lead.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            brought.AddChild(lead);
            var line = CareerTraitsLook.Line(Run.Content, caught, traits, 24, 16, true);
            line.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            brought.AddChild(line);
            brought.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
            // When a catch has three or more stars and is also hidden, the three-star label wins.
            if (traits.Stars >= 3 || traits.Hidden)
            {
                var gem = CareerTheme.Text(
                    GameText.Get(traits.Stars >= 3 ? "wild.chase.three-stars" : "wild.chase.hidden"),
                    CareerTheme.Label, 16, CareerTheme.Readable(CareerTheme.Gem));
                gem.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                brought.AddChild(gem);
            }
            brought.TooltipText = CareerTraitsLook.Words(Run.Content, caught, traits);
        }

        // a miss: where you stand with them now
        var friend = Box(true, 10);
        _friendRow = friend;
        friend.Visible = false;
        col.AddChild(friend);
        if (!c.Caught)
        {
            var cap = Run.Content.WildRules.Friends.Max;
            var of = CareerTheme.Text(
                GameText.Format("wild.chase.friendship-of", CareerTheme.Args(("name", name.ToUpperInvariant()))),
                CareerTheme.Label, 15, CareerTheme.Muted);
            of.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            friend.AddChild(of);
            var bar = new CareerBar { CustomMinimumSize = new Vector2(220, 14), SizeFlagsVertical = SizeFlags.ShrinkCenter, Ticks = 4 };
            // The light skin uses a fixed amber fill; other skins use the gem colour.
            bar.Set(c.FriendshipAfter, cap, CareerTheme.Skin.Light ? new Color("e0a800") : CareerTheme.Gem);
            friend.AddChild(bar);
            friend.AddChild(CareerTheme.Text($"{c.FriendshipAfter}/{cap}", CareerTheme.Data, 18));
            // At or above the cap, this reads as full. Otherwise it shows the change passed
            // through Signed; for example, before 3 and after 5 gives 2.
            var kept = CareerTheme.Text(
                c.FriendshipAfter >= cap
                    ? GameText.Get("wild.chase.full")
                    : GameText.Format("wild.chase.kept", CareerTheme.Args(("n", CareerTheme.Signed(c.FriendshipAfter - c.FriendshipBefore)))),
                CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            kept.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            friend.AddChild(kept);
        }

        // what the camp gathered along the way
        if (c.Find is { } find)
        {
            // Kept hidden until the verdict, when ShowResult fades it in.
            _findRow = CareerFindLook.Row(find, 40, 22);
            _findRow.Visible = false;
            col.AddChild(_findRow);
        }
    }

    /// <summary>
    /// Stacks a face over its upper-cased name. The 110 minimum width gives both sides at least the
    /// same label width.
    /// </summary>
    private static Control Side(CareerWildFace face, string name)
    {
        var box = Box(false, 4);
        box.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        face.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        box.AddChild(face);
        var label = CareerTheme.Text(name.ToUpperInvariant(), CareerTheme.Label, 16);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.CustomMinimumSize = new Vector2(110, 0);
        box.AddChild(label);
        return box;
    }

    // No ball, no shake; a break shakes once or twice, a catch three times.
    private int Wobbles => Chase.Ball == null ? 0 : !Chase.Caught ? Chase.Chance < 50 ? 1 : 2 : 3;
    // Pace held between 0.2 and 1.4.
    private double P => Math.Clamp(Pace, 0.2, 1.4);

    /// <summary>
    /// The stages are chained with else-if, so at most one stage advances per frame, and every
    /// stage time scales with P. At Pace 1 with a miss at Chance 40 (one wobble), the close bar
    /// starts at 0.2 s, the throw at 0.8 s, and the verdict comes at 0.8 + 0.34 + 0.15 = 1.29 s. At
    /// Pace 0.5 these become 0.1 s, 0.4 s and 0.72 s.
    /// </summary>
    public override void _Process(double delta)
    {
        _clock += delta;
        if (_shown == 0 && _clock >= 0.2 * P)
        {
            _shown = 1;
            var eye = CreateTween();
            // Counts the bar from 0 up to Closeness over 0.5·P seconds, easing out. The label
            // shows the value truncated to an int.
            eye.TweenMethod(Callable.From((float v) =>
            {
                _close.Set(v, 100, _close.Fill);
                _closeText.Text = GameText.Format("wild.chase.close", CareerTheme.Args(("n", $"{(int)v}")));
            }), 0f, (float)Chase.Closeness, 0.5 * P)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        }
        else if (_shown == 1 && _clock >= 0.8 * P)
        {
            _shown = 2;
            // The 0.15 s fade is not scaled by P.
            _throwRow.CreateTween().TweenProperty(_throwRow, "modulate:a", 1.0, 0.15);
            if (Wobbles > 0)
            {
                // The wild face dims to 0.3 alpha while the ball shakes.
                _wild.CreateTween().TweenProperty(_wild, "modulate:a", 0.3, 0.15 * P);
                var ball = _ball.CreateTween();
                // Tweeners on one Tween run in sequence. Each wobble tilts right, swings left,
                // then returns to centre, taking 0.10 + 0.14 + 0.10 = 0.34·P seconds, which is the
                // per-wobble term in the verdict time.
                for (var i = 0; i < Wobbles; i++)
                {
                    ball.TweenProperty(_ball, "rotation", 0.45f, 0.10 * P).SetTrans(Tween.TransitionType.Sine);
                    ball.TweenProperty(_ball, "rotation", -0.45f, 0.14 * P).SetTrans(Tween.TransitionType.Sine);
                    ball.TweenProperty(_ball, "rotation", 0f, 0.10 * P).SetTrans(Tween.TransitionType.Sine);
                }
            }
        }
        else if (_shown == 2 && _clock >= 0.8 * P + Wobbles * 0.34 * P + 0.15)
        {
            ShowResult();
        }
        // The countdown only runs while Interactive, so time spent non-interactive does not count
        // toward closing.
        if (_closeIn > 0 && Interactive)
        {
            _closeIn -= delta;
            if (_closeIn <= 0) Close();
        }
    }

    /// <summary>
    /// The Done guard makes repeat calls do nothing. The bar, label, throw row and ball rotation
    /// are snapped to their final values, so skipping early ends in the same state as letting the
    /// run finish.
    /// </summary>
    private void ShowResult()
    {
        if (Done) return;
        _shown = 3;
        Done = true;
        _close.Set(Chase.Closeness, 100, _close.Fill);
        _closeText.Text = GameText.Format("wild.chase.close", CareerTheme.Args(("n", $"{Chase.Closeness}")));
        _throwRow.Modulate = Colors.White;
        _ball.Rotation = 0;
        var c = Chase;
        // The result word depends on the outcome. A friend catch reads as along, another catch as
        // caught, a miss with no ball as away, and a miss with a ball as broke.
        _result.Text = c.Caught
            ? GameText.Get(c.How == "friend" ? "wild.result.along" : "wild.result.caught")
            : GameText.Get(c.Ball == null ? "wild.result.away" : "wild.result.broke");
        if (c.Caught)
        {
            // On a catch the wild face stays dimmed, as if inside the ball. A friend catch
            // restores full opacity just below.
            _wild.Modulate = new Color(1, 1, 1, 0.3f);
            _ball.Scale = new Vector2(1.25f, 1.25f);
            _ball.CreateTween().TweenProperty(_ball, "scale", Vector2.One, 0.25)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            if (c.How == "friend")
                _wild.Modulate = Colors.White;
            // what came back alongside it is the reward: it rises in once
            // the thrown ball has landed, not with the verdict word
            if (_traitsRow != null)
            {
                // Made visible at zero alpha, then faded in, so it appears after the verdict word
                // rather than together with it.
                _traitsRow.Visible = true;
                _traitsRow.Modulate = new Color(1, 1, 1, 0);
                _traitsRow.CreateTween().TweenProperty(_traitsRow, "modulate:a", 1.0, 0.2);
            }
        }
        else
        {
            // On a miss, the wild face is shown at full opacity, the ball fades, and the
            // friendship row appears.
            _wild.Modulate = Colors.White;
            _ball.Modulate = new Color(1, 1, 1, 0.35f);
            _friendRow.Visible = true;
        }
        if (_findRow != null)
        {
            _findRow.Visible = true;
            _findRow.Modulate = new Color(1, 1, 1, 0);
            // Fades in over 0.25 s, after a 0.15 s delay.
            _findRow.CreateTween().TweenProperty(_findRow, "modulate:a", 1.0, 0.25).SetDelay(0.15);
        }
        _result.Scale = new Vector2(1.2f, 1.2f);
        // The pivot is set now and again on every resize, because the label's size can change
        // after its text is set. Keeping the pivot centred makes the scale pop grow from the
        // middle.
        _result.Resized += () => _result.PivotOffset = _result.Size / 2;
        _result.PivotOffset = _result.Size / 2;
        _result.CreateTween().TweenProperty(_result, "scale", Vector2.One, 0.25)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        // it closes by itself a little after the verdict, while it has the input
        _closeIn = 2.2;
    }

    /// <summary>
    /// Only mouse-button presses count. The first press skips to the verdict, and a press after
    /// that closes the panel.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (!Interactive || e is not InputEventMouseButton { Pressed: true }) return;
        if (Done) Close();
        else ShowResult();
    }

    /// <summary>
    /// Accept and back keys act like a click. Marking the input handled stops other nodes from also
    /// acting on the same press.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (!Interactive || !(Controls.Accept(e) || Controls.Back(e))) return;
        GetViewport().SetInputAsHandled();
        if (Done) Close();
        else ShowResult();
    }
}
