using System;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using CG = Godot.Colors;

namespace TorsaTec.Game;

/// <summary>
/// The one chase, shown: who was met, how, and what leaves with you. It branches by HOW rather than asks- a wild gets its
/// throw and its wobbles, a friend gets a friendship bar instead of a ball, and a join, a gift or an egg is taken plainly
/// with no throw at all.
///
/// The roll was already taken; the throw is here only for the show, and the wobbles count how close it came.
/// </summary>
public partial class CareerVisitPanel : CareerMoment
{
    public ChaseReport Visit;
    public bool Done { get; private set; }
    /// <summary>The whole show's pace; 1.0 plays as written.</summary>
    public double Pace = 1.0;

    // The throw acts the case out where one was made- ball in, wild shakes, the ball rocks it out- one wobble short of it
    // being taken, and the realised result is named in words holding still. A wild's ball is rolled already and the animation
    // is only dressing the call; a joined one plays no throw.
    Control _throwRow, _friendRow, _traitsRow;
    CareerBallIcon _ball;
    Control _wild;
    Label _result;
    double _clock;
    int _shown;
    double _closeIn = -1;
    protected override float Width => Wide(820);

    /// <summary>
    /// These three hows bring the visitor along with no throw: no closeness chip, no wobbles.
    /// </summary>
    private bool Joins => Visit.How is "join" or "event" or "egg";

    protected override void Build(VBoxContainer col)
    {
        // The throw story is what happens anyway, and a click anywhere settles it.
        Window.MouseFilter = MouseFilterEnum.Pass;
        var v = Visit;
        var shade = CareerVisitLook.Color(v);
        // Tier colours the wild's frame and its rarity chip; a shiny changes it.
        var tier = CareerWildLook.Tier(v.Rarity, v.Shiny);
        var egg = v.How == "egg";
        var name = GameText.SpeciesName(Run.Pack, v.Species);

        var head = Box(true, 12);
        col.AddChild(head);
        var chip = CareerTheme.Chip(CareerVisitLook.Label(v), shade, 16, CareerTheme.TextOn(shade), 10, null);
        chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(chip);
        var title = CareerTheme.Text(egg ? GameText.Get("visit.title.egg")
            : GameText.Format("wild.chase.title", CareerTheme.Args(("word", GameText.Get(v.Shiny ? "lure.word.shiny" : "lure.word.wild")), ("name", name.ToUpperInvariant()))),
            CareerTheme.Display, 34);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        title.ClipText = true;
        head.AddChild(title);
        var where = CareerTheme.Text(egg ? CareerVisitLook.Where(v)
            : GameText.Format("wild.chase.where", CareerTheme.Args(("level", v.Level.ToString()), ("where", CareerVisitLook.Where(v)))),
            CareerTheme.Label, 16, CareerTheme.Muted);
        where.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(where);

        // Two named figures with a story between them- what was seen, and then what leaves with you.
        var vs = Box(true, 18);
        col.AddChild(vs);
        var you = Run.Species;
        vs.AddChild(Side(new CareerWildFace { Portrait = CareerArt.Portrait(you, Run.Start.Shiny), Frame = CareerTheme.TypeColor(you.Types[0]), Face = 96 }, GameText.Name(you)));
        var story = Box(false, 8);
        story.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        story.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        vs.AddChild(story);
        story.AddChild(Para(CareerVisitLook.Story(v), CareerTheme.LabelSemi, 18));
        var tags = Box(true, 8);
        story.AddChild(tags);
        if (!egg)
        {
            var wild = Run.Content.WildRules.Tier(v.Rarity);
            // Falls back to the raw rarity key when content has no tier of that name.
            var tierName = CareerWildLook.TierName(wild?.Name ?? v.Rarity, v.Rarity);
            tags.AddChild(CareerTheme.Chip(v.Shiny ? GameText.Get("lure.word.shiny") : tierName.ToUpperInvariant(), tier, 14, CareerTheme.TextOn(tier)));
        }
        if (Joins)
        {
            tags.AddChild(CareerTheme.Chip(GameText.Get("visit.chip.no-throw"), CareerTheme.Good, 14, CG.White));
        }
        else
        {
            tags.AddChild(CareerTheme.Chip(GameText.Format("wild.chase.close", CareerTheme.Args(("n", v.Closeness.ToString()))), CareerTheme.FrameMid, 14, CareerTheme.Ink));
            // Status is read in hundredths: 150 shows as "1.5", and 100 or below shows no chip.
            if (v.Status > 100)
                tags.AddChild(CareerTheme.Chip(GameText.Format("visit.chip.asleep", CareerTheme.Args(("x", (v.Status / 100.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)))), CareerVisitLook.Color(v), 14, CG.White));
            if (v.Source == "spotlight")
                tags.AddChild(CareerTheme.Chip(GameText.Get("visit.chip.wary"), CareerTheme.Warn, 14, CareerTheme.TextOn(CareerTheme.Warn)));
        }

        var visitor = Find(v.Species);
        string who;
        if (egg)
        {
            _wild = new CareerEggIcon { Look = CareerEggLook.Of(Run.Pack, v.Species), CustomMinimumSize = new Vector2(80, 98) };
            who = GameText.Format("visit.egg-name", CareerTheme.Args(("name", name)));
        }
        else
        {
            // A species missing from content still gets a framed face, only without a portrait.
            _wild = new CareerWildFace { Portrait = visitor != null ? CareerArt.Portrait(visitor, v.Shiny) : null, Frame = tier, Shiny = v.Shiny, Face = 96 };
            who = name.ToUpperInvariant();
        }
        vs.AddChild(Side(_wild, who));

        // The act- and the throw only where one was made; a join is plainly the visitor joining.
        var act = Box(true, 14);
        _throwRow = act;
        col.AddChild(act);
        // Starts fully transparent; _Process fades it in once 0.5 * P has passed.
        act.Modulate = new Color(1, 1, 1, 0);
        var cap = CareerTheme.Text(Joins ? GameText.Get(egg ? "visit.cap.egg" : "visit.cap.no-throw") : GameText.Get(v.How == "friend" ? "wild.chase.friendship" : "wild.chase.throw"), CareerTheme.Label, 16, CareerTheme.Muted);
        cap.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        act.AddChild(cap);
        // Only a throw that had a ball gets an icon, and without _ball there are no wobbles.
        if (v.Ball != null)
        {
            _ball = new CareerBallIcon { Ball = CareerWildLook.BallKey(v.Ball), CustomMinimumSize = new Vector2(46, 46), SizeFlagsVertical = SizeFlags.ShrinkCenter };
            act.AddChild(_ball);
        }
        var summary = v.How switch
        {
            "join" => GameText.Format("visit.throw.join", CareerTheme.Args(("name", name.ToUpperInvariant()))),
            "event" => GameText.Format("visit.throw.event", CareerTheme.Args(("name", name.ToUpperInvariant()))),
            "egg" => GameText.Get("visit.throw.egg"),
            "friend" => GameText.Format("wild.chase.trusts", CareerTheme.Args(("name", name.ToUpperInvariant()))),
            _ => v.BallName != null
                ? (v.How == "shiny" ? GameText.Format("wild.chase.ball-shiny", CareerTheme.Args(("ball", CareerWildLook.BallName(v.BallName, v.Ball))))
                    : GameText.Format("wild.chase.ball-chance", CareerTheme.Args(("ball", CareerWildLook.BallName(v.BallName, v.Ball)), ("chance", v.Chance.ToString()))))
                : GameText.Get("wild.chase.no-ball"),
        };
        var line = CareerTheme.Text(summary, CareerTheme.Label, 20);
        line.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        act.AddChild(line);
        act.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        _result = CareerTheme.Text("", CareerTheme.Display, 30, v.Caught ? CareerTheme.GoodText : CareerTheme.BadText);
        _result.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        act.AddChild(_result);
        // The line it brings- said where the caught one appears, which at release reads as the line it was blank without.
        if (v.Caught && v.Traits is { } traits && visitor != null)
        {
            var lineup = Box(true, 12);
            _traitsRow = lineup;
            lineup.Visible = false;
            col.AddChild(lineup);
            var left = CareerTheme.Text(GameText.Get("wild.chase.joins-with"), CareerTheme.Label, 15, CareerTheme.Muted);
            left.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            lineup.AddChild(left);
            var words = CareerTraitsLook.Line(Run.Content, visitor, traits, 24, 16);
            words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            lineup.AddChild(words);
            lineup.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
            // A three-star line takes the note over a hidden trait when both hold; only one note
            // is shown.
            if (traits.Stars >= 3 || traits.Hidden)
            {
                var note = CareerTheme.Text(GameText.Get(traits.Stars >= 3 ? "wild.chase.three-stars" : "wild.chase.hidden"), CareerTheme.Label, 16, CareerTheme.Readable(CareerTheme.Gem));
                note.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                lineup.AddChild(note);
            }
            lineup.TooltipText = CareerTraitsLook.Words(Run.Content, visitor, traits);
        }

        // And the friendship- a line of its own, still out of sight until the throw has landed.
        var bond = Box(true, 10);
        _friendRow = bond;
        bond.Visible = false;
        col.AddChild(bond);
        if (!v.Caught)
        {
            var maxF = Run.Content.WildRules.Friends.Max;
            var friendsLbl = CareerTheme.Text(GameText.Format("wild.chase.friendship-of", CareerTheme.Args(("name", name.ToUpperInvariant()))), CareerTheme.Label, 15, CareerTheme.Muted);
            friendsLbl.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            bond.AddChild(friendsLbl);
            var bar = new CareerBar { CustomMinimumSize = new Vector2(220, 14), SizeFlagsVertical = SizeFlags.ShrinkCenter, Ticks = 4 };
            bar.Set(v.FriendshipAfter, maxF, CareerTheme.Skin.Light ? new Color("e0a800") : CareerTheme.Gem, 0);
            bond.AddChild(bar);
            bond.AddChild(CareerTheme.Text($"{v.FriendshipAfter}/{maxF}", CareerTheme.Data, 18));
            // Once friendship reaches the maximum, the gain is replaced by a plain "full" word.
            var gain = CareerTheme.Text(v.FriendshipAfter >= maxF ? GameText.Get("wild.chase.full") : GameText.Format("wild.chase.kept", CareerTheme.Args(("n", CareerTheme.Signed(v.FriendshipAfter - v.FriendshipBefore)))), CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            gain.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            bond.AddChild(gain);
        }
    }

    /// <summary>A face over a name, held in place, so the two stories side by side.</summary>
    static Control Side(Control face, string name)
    {
        var b = Box(false, 4);
        b.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        face.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        b.AddChild(face);
        var l = CareerTheme.Text(name.ToUpperInvariant(), CareerTheme.Label, 16);
        l.HorizontalAlignment = HorizontalAlignment.Center;
        l.CustomMinimumSize = new Vector2(110, 0);
        b.AddChild(l);
        return b;
    }

    /// <summary>
    /// Wobbles follow the already-rolled result, never the other way: a catch shakes three times, a
    /// miss with Chance under 50 shakes once, any other miss twice. No ball, or a join, gives zero
    /// and skips the throw animation entirely.
    /// </summary>
    int Wobbles => _ball != null && !Joins ? (Visit.Caught ? 3 : Visit.Chance < 50 ? 1 : 2) : 0;

    /// <summary>The show's own pace, clamped.</summary>
    double P => Math.Clamp(Pace, 0.2, 1.4);

    public override void _Process(double delta)
    {
        _clock += delta;
        // The stage moves 0 → 1 → 2 and is never set back, so each step fires once however many
        // frames pass after its time.
        if (_shown == 0 && _clock >= 0.5 * P)
        {
            _shown = 1;
            // The fade-in runs a fixed 0.15 seconds regardless of pace; the result threshold adds
            // the same unscaled 0.15.
            _throwRow.CreateTween().TweenProperty(_throwRow, "modulate:a", 1.0, 0.15);
            if (Wobbles > 0 && _ball != null)
            {
                _wild.CreateTween().TweenProperty(_wild, "modulate:a", 0.3, 0.15 * P);
                var twist = _ball.CreateTween();
                for (var i = 0; i < Wobbles; i++)
                {
                    twist.TweenProperty(_ball, "rotation", 0.45f, 0.1 * P).SetTrans(Tween.TransitionType.Sine);
                    twist.TweenProperty(_ball, "rotation", -0.45f, 0.14 * P).SetTrans(Tween.TransitionType.Sine);
                    twist.TweenProperty(_ball, "rotation", 0.0f, 0.1 * P).SetTrans(Tween.TransitionType.Sine);
                }
            }
        }
        else if (_shown == 1 && _clock >= 0.5 * P + Wobbles * 0.34 * P + 0.15)
            ShowResult();
        // The auto-close only counts down while the panel is interactive, so a panel that is only
        // being shown holds its result on screen.
        if (_closeIn > 0 && Interactive)
        {
            _closeIn -= delta;
            if (_closeIn <= 0) Close();
        }
    }

    void ShowResult()
    {
        // A click, a key and the clock can all arrive here; Done makes the reveal run once, so the
        // close countdown and the pop tweens don't restart.
        if (Done) return;
        _shown = 2;
        Done = true;
        // Forced fully opaque because a skip can come before the fade-in tween has finished.
        _throwRow.Modulate = CG.White;
        var v = Visit;
        _result.Text = v.How switch
        {
            "join" or "event" => GameText.Get("visit.result.joined"),
            "egg" => GameText.Get("visit.result.egg"),
            "friend" => GameText.Get("wild.result.along"),
            _ => v.Caught ? GameText.Get("wild.result.caught") : GameText.Get(v.Ball is null ? "wild.result.away" : "wild.result.broke"),
        };
        // Skipping mid-throw can leave the ball tilted; setting Rotation to zero settles it
        // whatever the wobble tween had reached.
        if (_ball != null) _ball.Rotation = 0; // a caught one is taken settled, not left mid-wobble
        if (v.Caught)
        {
            if (_ball != null && Wobbles > 0)
            {
                // Kept dimmed so the catch reads as the wild being inside the ball, which then
                // pops from 1.25 back to full size.
                _wild.Modulate = new Color(1, 1, 1, 0.3f);
                _ball.Scale = new Vector2(1.25f, 1.25f);
                _ball.CreateTween().TweenProperty(_ball, "scale", Vector2.One, 0.25).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            }
            else _wild.Modulate = CG.White;
            if (_traitsRow != null)
            {
                _traitsRow.Visible = true;
                _traitsRow.Modulate = new Color(1, 1, 1, 0);
                _traitsRow.CreateTween().TweenProperty(_traitsRow, "modulate:a", 1.0, 0.2);
            }
        }
        else
        {
            _wild.Modulate = CG.White;
            if (_ball != null) _ball.Modulate = new Color(1, 1, 1, 0.35f);
            // Built in Build only when not caught, so it is never shown empty; on a catch it stays
            // hidden and the traits row is revealed instead.
            _friendRow.Visible = true;
        }
        _result.Scale = new Vector2(1.2f, 1.2f);
        // The label grows when its text is filled in, so the pivot is kept at its centre on every
        // resize; otherwise the scale pop would swell from a corner.
        _result.Resized += () => _result.PivotOffset = _result.Size / 2;
        // Set once now as well, for a label whose size is already final and so may not resize
        // again.
        _result.PivotOffset = _result.Size / 2;
        _result.CreateTween().TweenProperty(_result, "scale", Vector2.One, 0.25).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        // Counted in real seconds from the reveal and not scaled by P, so a fast show still leaves
        // the result up this long.
        _closeIn = 2.2;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (Interactive && e is InputEventMouseButton mb && mb.Pressed)
        {
            // A click that lands while the throw is still in the air is the player asking it plainly- so it goes.
            if (Done) Close();
            else ShowResult();
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Interactive || !(Controls.Accept(e) || Controls.Back(e))) return;
        // Marked handled so the same key doesn't also act on screens below.
        GetViewport().SetInputAsHandled();
        if (Done) Close();
        else ShowResult();
    }
}
