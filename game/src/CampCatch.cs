/*
 * Runs one animated camp encounter between a racer and a wild mon, then shows a plate with the
 * outcome. _Ready picks the start and end spots for both walkers and builds the plate; BuildPlate
 * has to run after those spots are set, because the plate's height depends on where the mon ends
 * up. _Process moves through a numbered phase on a clock that Pace speeds up. Each phase fires its
 * cues once. ShowResult can be reached on time or by a skip, and Close fades everything out and
 * raises Done. Clicks and keys go to Advance, which either skips ahead to the result or closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// One encounter at the camp: the wild mon and the racer walk to meet, the racer throws (or the mon
// joins), and the plate reports what happened.
public partial class CampCatch : Control
{
    /// <summary>
    /// The four required members are read as soon as _Ready runs, so the creator has to set them
    /// before the node enters the tree.
    /// </summary>
    public required CareerRun Run;
    public required ChaseReport Chase;
    public required CampMon Racer;
    public required CampMon Wild;
    public Vector2 Home;
    /// <summary>
    /// Only the clamped copy, P, is ever used. The script clock advances by delta / P, so 0.5 makes
    /// every scripted time pass twice as fast.
    /// </summary>
    public double Pace = 1;            // 0.4..1: the whole animation runs at this speed
    public bool Visitor;               // wandered into camp: walks in from its spot, the plate tells its story
    public bool Interactive = true;   // off: no clicks, and the plate closes itself

    /// <summary>
    /// Turns script time into real seconds. For example, ResultAt 4.15 at Pace 0.5 comes to 2.075
    /// seconds.
    /// </summary>
    public double Seconds(double t) => t * P;
    private double P => Math.Clamp(Pace, 0.4, 1);

    public event System.Action? Done;
    public event System.Action<Vector2>? FindLeaving;  // where the kept find's icon sits as the plate goes

    /// <summary>
    /// Set once in _Ready and then read by _Process, SettleChase, BuildPlate and the miss path, so
    /// the walks and the plate placement all agree.
    /// </summary>
    private Vector2 _wildFrom, _wildTo, _racerTo;

    /// <summary>
    /// Places the walkers and builds the plate, then fades the whole control in over 0.15 real
    /// seconds, which Pace does not scale.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = Interactive ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        var wild = Wild.Position;
        // A visitor walks along a path chosen by its story source. A sleeping "rest" visitor
        // starts and ends at the same spot, so it never moves.
        if (Visitor)
        {
            (_wildFrom, _wildTo) = Chase.Source switch
            {
                "rest" => (CampLayout.ToScreen(new(132, 146)), CampLayout.ToScreen(new(132, 146))),
                "picnic" => (CampLayout.ToScreen(new(-12, 300)), CampLayout.ToScreen(new(196, 300))),
                "crowd" or "spotlight" => (CampLayout.ToScreen(CampLayout.Board + new Vector2(0, 10)), Home + new Vector2(0, -72)),
                _ => (CampLayout.ToScreen(new(-12, 190)), Home + new Vector2(-110, -36)),
            };
            Wild.Position = _wildFrom;
            // The racer stops up to 56 px short of the visitor on the side facing Home. With Home
            // (640,500) and the mon at (640,300), the racer ends at (640,356); if Home is closer
            // than 56 px, the racer's mark is Home itself.
            _racerTo = _wildTo + (Home - _wildTo).Normalized() * Math.Min(56, Home.DistanceTo(_wildTo));
            if (Asleep) Wild.Beat(0, "Sleep", "Idle");
        }
        else
        {
            // The mon steps aside to a clear spot; the racer stops short of where it stood.
            var away = (wild - Home).Normalized();
            // The mon starts where it stands now and hops 100 px to a clear spot, while the racer
            // aims 34 px short of the spot the mon left.
            _wildFrom = wild;
            _wildTo = Dodge(wild, away);
            _racerTo = wild - away * 34;
        }
        // Must come after _wildTo is known, since the plate sits low or high depending on it.
        BuildPlate();
        if (!Asleep) Wild.Beat(0, "Idle");
        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate:a", 1.0f, 0.15);
    }

    /// <summary>
    /// Keeps a point inside the area the miss exit uses. This box is looser than the one Clear
    /// checks.
    /// </summary>
    private static Vector2 Clamp(Vector2 p) => new(Math.Clamp(p.X, 40, 1240), Math.Clamp(p.Y, 70, 620));

    // A spot the walkers can reach: in bounds and off the HUD.
    private static readonly Rect2[] Hud =
    [
        new(0, 0, 330, 200),
        new(1000, 0, 280, 110),
        new(0, 630, 620, 90),
    ];
    /// <summary>
    /// A spot is clear only inside 70..1210 by 140..680 and outside all three HUD rectangles.
    /// </summary>
    private static bool Clear(Vector2 p) => p.X is >= 70f and <= 1210f
        && p.Y is >= 140f and <= 680f && !Hud.Any(r => r.HasPoint(p));

    /// <summary>
    /// Tries five 100 px steps in turn: straight away from the racer, the two diagonals, then each
    /// side. The first clear one wins.
    /// </summary>
    private static Vector2 Dodge(Vector2 spot, Vector2 away)
    {
        var side = new Vector2(-away.Y, away.X);
        foreach (var d in new[] { away, (away + side).Normalized(), (away - side).Normalized(), side, -side })
            if (Clear(spot + d * 100)) return spot + d * 100;
        // If none of the five are clear, the step straight away is clamped into a central box, so
        // the result is never outside 360..920 by 220..600.
        return new(Math.Clamp(spot.X + away.X * 100, 360, 920), Math.Clamp(spot.Y + away.Y * 100, 220, 600));
    }

    // The plate at the bottom if the mon ends up high, up top otherwise.
    private PanelContainer _plate = null!;
    /// <summary>
    /// Fills the plate: the portrait and chips, a title, then either the visitor's story or the
    /// stat face-off row, then the hidden throw line and the hidden after-lines that later phases
    /// reveal.
    /// </summary>
    private void BuildPlate()
    {
        var c = Chase;
        var tier = Visitor ? CareerVisitLook.Color(c) : CareerWildLook.Tier(c.Rarity, c.Shiny);
        _plate = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(620, 0) };
        _plate.AddThemeStyleboxOverride("panel", CareerTheme.Window(18, 12, true));
        AddChild(_plate);
        // A mon ending above y 360 would be covered by a top plate, so the plate goes to y 470
        // instead of 92.
        var high = _wildTo.Y < 360;
        // Re-centres on x 640 whenever the contents resize. The starting x of 330 is the same
        // centre for the 620 px minimum width.
        _plate.Resized += () => _plate.Position = new Vector2(640 - _plate.Size.X / 2, high ? 470 : 92);
        _plate.Position = new Vector2(330, high ? 470 : 92);
        var vb = VBox(8);
        _plate.AddChild(vb);
        var row = HBox(10);
        vb.AddChild(row);
        var sp = Run.Pack.FindSpecies(c.Species);
        var face = new CareerWildFace
        {
            Portrait = sp != null ? CareerArt.Portrait(sp, c.Shiny) : null,
            Frame = CareerWildLook.Tier(c.Rarity, c.Shiny),
            Shiny = c.Shiny,
            Face = 48,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        row.AddChild(face);
        var col = VBox(0);
        col.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        col.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(col);

        var which = HBox(6);
        col.AddChild(which);
        var rule = Run.Content.WildRules.Tier(c.Rarity);
        var shown = rule == null ? null : CareerShown.Shown(rule);
        // A rarity with a shown name uses that name; otherwise the raw rarity key is upper-cased.
        var label = (shown ?? c.Rarity).ToUpperInvariant();
        var caught = (sp != null ? GameText.Name(sp) : c.Name).ToUpperInvariant();
        // The first chip shows the visitor label, or the shiny word, or the rarity. A visitor that
        // is not shiny also gets a second chip with its plain rarity.
        var tag = Visitor ? CareerVisitLook.Label(c) : c.Shiny ? GameText.Get("camp.word.shiny") : label;
        which.AddChild(CareerTheme.Chip(tag, CareerTheme.FillFor(tier, CareerTheme.TextOn(tier), 4.5f), 14, CareerTheme.TextOn(tier)));
        if (Visitor && !c.Shiny)
        {
            var plain = CareerWildLook.Tier(c.Rarity, false);
            which.AddChild(CareerTheme.Chip(label, CareerTheme.FillFor(plain, CareerTheme.TextOn(plain), 4.5f), 14, CareerTheme.TextOn(plain)));
        }
        // Promise sources add a third chip in the lure's own colour.
        if (WildSource.IsPromise(c.Source))
        {
            var lure = CareerLureLook.Color(c.Source);
            which.AddChild(CareerTheme.Chip(CareerLureLook.Tag(c.Source), CareerTheme.FillFor(lure, CareerTheme.TextOn(lure), 4.5f), 14, CareerTheme.TextOn(lure)));
        }
        var fac = Run.Content.Rules.Facilities.FirstOrDefault(f => f.Key == c.Facility);
        var fShown = fac == null ? null : CareerShown.Shown(fac);
        var spot = Visitor ? CareerVisitLook.Where(c) : (fShown ?? c.Facility).ToUpperInvariant();
        // When the spot text is empty, the key without a "where" part is used, so no dangling
        // place name is shown.
        which.AddChild(CareerTheme.Text(GameText.Format(spot.Length > 0 ? "camp.catch.level-where" : "camp.word.level",
            CampExplain.Args(("level", c.Level), ("where", spot))), CareerTheme.Label, 15, CareerTheme.Muted));
        var title = CareerTheme.Text(Visitor
            ? GameText.Format("camp.catch.title", CampExplain.Args(("name", caught)))
            : GameText.Format("camp.catch.title-word", CampExplain.Args(("word", CareerLureLook.Word(c.Source, c.Shiny)), ("name", caught))), CareerTheme.Display, 32);
        CareerTheme.Fit(title, 520, 32, 22);
        col.AddChild(title);

        if (Visitor)
        {
            var story = CareerTheme.Text(CareerVisitLook.Story(c), CareerTheme.LabelSemi, 16, CareerTheme.Ink);
            story.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            story.CustomMinimumSize = new Vector2(580, 0);
            vb.AddChild(story);
        }
        else
        {
            var statColor = CareerTheme.StatColors[(int)c.Stat];
            var chainRow = HBox(10);
            vb.AddChild(chainRow);
            var stat = CareerTheme.Chip(CampExplain.StatWord(c.Stat).ToUpperInvariant(), CareerTheme.FillFor(statColor, null, 4.5f), 14, Colors.White);
            stat.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            chainRow.AddChild(stat);
            chainRow.AddChild(CareerTheme.Text($"{c.RacerStat}", CareerTheme.Data, 24, CareerTheme.Readable(statColor)));
            var vs = CareerTheme.Text(GameText.Get("camp.catch.vs"), CareerTheme.Label, 15, CareerTheme.Muted);
            vs.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            chainRow.AddChild(vs);
            chainRow.AddChild(CareerTheme.Text($"{c.WildStat}", CareerTheme.Data, 24));
            // The closeness bar starts at 0 and is filled by _Process as the walk goes on.
            // SettleChase then sets its final value.
            _bar = new CareerBar { CustomMinimumSize = new Vector2(150, 14), Ticks = 4, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            _bar.Set(0, 100, statColor);
            chainRow.AddChild(_bar);
            // A fixed 104 px width keeps the row from jumping as the percentage text changes
            // during the walk.
            _closeText = CareerTheme.Text(Closeness(0), CareerTheme.Label, 17);
            _closeText.CustomMinimumSize = new Vector2(104, 0);
            _closeText.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            chainRow.AddChild(_closeText);
            // A named helper takes priority, shown in the good colour. Otherwise the line depends
            // on whether the racer was beside the mon.
            var alone = CareerTheme.Text(c.Helper != null
                    ? GameText.Format("camp.catch.helper", new KeywordArgs().Set("helper", c.Helper, Tone.Plain))
                    : GameText.Get(c.Beside ? "camp.catch.beside" : "camp.catch.as-left"),
                CareerTheme.LabelSemi, 15, c.Helper != null ? CareerTheme.GoodText : CareerTheme.Muted);
            alone.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            chainRow.AddChild(alone);
        }

        // The throw line: fades in as the racer winds up. Ball icon only when a ball is thrown.
        _throwRow = HBox(10);
        // Hidden until phase 2, or until a skip sets it to opaque.
        _throwRow.Modulate = new Color(1, 1, 1, 0);
        vb.AddChild(_throwRow);
        // The ball icon depends on Chase.Ball, while the throw text below depends on How and
        // BallName.
        if (Throws)
        {
            _throwRow.AddChild(new CareerBallIcon
            {
                Ball = CareerWildLook.BallKey(c.Ball),
                CustomMinimumSize = new Vector2(30, 30),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            });
        }
        // Cases are tested in order, so friend, join, egg and event each keep their own line even
        // when no ball name is set. Only the remaining cases fall to the no-ball text when
        // BallName is null, and "shiny" is the only case that leaves out the chance.
        var how = c.How switch
        {
            "friend" => GameText.Format("camp.catch.throw.friend", CampExplain.Args(("name", caught))),
            "join" => GameText.Get("camp.catch.throw.join"),
            "egg" => GameText.Get("camp.catch.throw.egg"),
            "event" => GameText.Get("camp.catch.throw.event"),
            _ when c.BallName == null => GameText.Get("camp.catch.throw.no-ball"),
            "shiny" => GameText.Format("camp.catch.throw.shiny", CampExplain.Args(("ball", CampExplain.BallLabel(c.Ball, c.BallName)))),
            _ => GameText.Format("camp.catch.throw.ball", CampExplain.Args(("ball", CampExplain.BallLabel(c.Ball, c.BallName)), ("chance", c.Chance))),
        };
        var throwText = CareerTheme.Text(how, CareerTheme.Label, 18);
        throwText.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _throwRow.AddChild(throwText);
        _throwRow.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        // Left empty until ShowResult. Its colour is already fixed from Caught.
        _result = CareerTheme.Text("", CareerTheme.Display, 28, c.Caught ? CareerTheme.Readable(CareerTheme.Good) : CareerTheme.Readable(CareerTheme.Bad));
        _result.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _throwRow.AddChild(_result);

        // The after-lines: traits on a catch, friendship on a missed throw, and the find.
        _after = VBox(6);
        // Revealed by ShowResult only if at least one row was added below.
        _after.Visible = false;
        vb.AddChild(_after);
        // Trait rows need a catch, rolled traits and a known species. A missed throw gets the
        // friendship row instead; a mon that leaves without a throw gets neither.
        if (c.Caught && c.Traits is { } t && sp != null)
        {
            var traitRow = HBox(10);
            _after.AddChild(traitRow);
            var label2 = CareerTheme.Text(GameText.Get("camp.catch.joins-with"), CareerTheme.Label, 14, CareerTheme.Muted);
            label2.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            traitRow.AddChild(label2);
            var reel = CareerTraitsLook.Line(Run.Content, sp, t, 20, 14, true);
            // Clears the tooltips on every control inside the trait line.
            foreach (var cell in reel.FindChildren("*", "Control", true, false).OfType<Control>()) cell.TooltipText = "";
            traitRow.AddChild(reel);
            if (t.Stars >= 3 || t.Hidden)
                traitRow.AddChild(CareerTheme.Text(GameText.Get(t.Stars >= 3 ? "camp.catch.three-stars" : "camp.catch.hidden-ability"), CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Gem)));
        }
        else if (!c.Caught && Throws)
        {
            // The bar fills against the rules' friendship maximum. Reaching that maximum shows the
            // full text instead of the signed gain.
            var max = Run.Content.WildRules.Friends.Max;
            var friendRow = HBox(10);
            _after.AddChild(friendRow);
            var label2 = CareerTheme.Text(GameText.Get("camp.catch.friendship"), CareerTheme.Label, 14, CareerTheme.Muted);
            label2.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            friendRow.AddChild(label2);
            var bar = new CareerBar { CustomMinimumSize = new Vector2(160, 12), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, Ticks = 4 };
            // The light skin swaps the Gem colour for a fixed amber.
            bar.Set(c.FriendshipAfter, max, CareerTheme.Skin.Light ? new Color("e0a800") : CareerTheme.Gem);
            friendRow.AddChild(bar);
            var gain = CareerTheme.Text(
                c.FriendshipAfter >= max ? GameText.Get("camp.catch.friend-full")
                    : GameText.Format("camp.catch.friend-more", new KeywordArgs().Set("delta", CareerTheme.Signed(c.FriendshipAfter - c.FriendshipBefore), Tone.Plain)),
                CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            gain.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            friendRow.AddChild(gain);
        }

        // A find row is added whatever the outcome. Its icon is kept so Close can report where it
        // was.
        if (c.Find is { } f)
        {
            var item = CareerFindLook.Row(f, 30, 18);
            item.TooltipText = "";
            _after.AddChild(item);
            // Stays null if the find row holds no CareerItemIcon, and then Close raises no
            // FindLeaving.
            _findIcon = item.GetChildren().OfType<CareerItemIcon>().FirstOrDefault();
        }
    }
    private CareerBar _bar = null!;
    private Label _closeText = null!, _result = null!;
    private Control _throwRow = null!, _after = null!;
    private CareerItemIcon? _findIcon;
    private CampBall? _ball;
    private Vector2 _ballFrom, _ballTo, _ballGround;
    /// <summary>
    /// Most phases start only from the one before, so each one-off cue fires a single time.
    /// ShowResult jumps straight to 5, which skips any flight or wobble still to come.
    /// </summary>
    private int _phase;  // 0 waiting, 1 chase, 2 face-off, 3 ball up, 4 fall+wobble, 5 result, 6 closing

    public double ResultTime => ResultAt;
    /// <summary>
    /// With a throw, the result arrives 0.1 after the last wobble: 2.4 + 3 × 0.55 + 0.1 = 4.15 on a
    /// catch, 3.6 on a miss at 50 or more, and 3.05 below that. Without a throw it comes at 1.9.
    /// </summary>
    private double ResultAt => Throws ? WobbleAt + Wobbles * Wobble + 0.1 : 1.9;

    // The throw, the fall, then the shake: three wobbles on a catch, two on a miss at 50% or better,
    // one below that; then the result.
    private const double ChaseAt = 0.45, WindupAt = 1.45, ThrowAt = 1.7, LandAt = 2.15;
    private const double WobbleAt = 2.4, Wobble = 0.55;
    /// <summary>
    /// A throw happens exactly when Chase.Ball is set. This gates the ball icon, the flight, the
    /// wobbles and the friendship row.
    /// </summary>
    private bool Throws => Chase.Ball != null;
    /// <summary>
    /// Nested conditions: no throw gives 0 wobbles, a catch gives 3, and a miss gives 2 at chance
    /// 50 or more, otherwise 1.
    /// </summary>
    private int Wobbles => Throws ? Chase.Caught ? 3 : Chase.Chance < 50 ? 1 : 2 : 0;
    private double _t;
    /// <summary>
    /// The flight's peak lift in pixels. It is recalculated at each throw, within 30..90.
    /// </summary>
    private float _arc = 90;
    private bool _skipped, _closing, _resultShown, _off;
    /// <summary>
    /// Holds the index of the last wobble that played its click, so each wobble sounds only once.
    /// </summary>
    private int _wobbled = -1;
    /// <summary>
    /// Only a visitor from "rest" sleeps. It is never given the walk or facing beats, so it stays
    /// put.
    /// </summary>
    private bool Asleep => Visitor && Chase.Source == "rest";
    /// <summary>
    /// One entry per star: where it bursts and the script time it starts. _Process removes it 0.9
    /// after it starts.
    /// </summary>
    private readonly List<(Vector2 Pos, float T)> _stars = [];

    public override void _Process(double delta)
    {
        // Dividing by P runs the script faster at low pace, which matches Seconds for the tweens.
        _t += delta / P;
        var c = Chase;
        // Phase 1 starts at 0.05 with the exclaim sound. Only a mon met outside a visit hops.
        if (_phase == 0 && _t >= 0.05) { _phase = 1; CampSound.Sfx("EVT_Emote_Exclaim", db: -4, gap: 0.03); if (!Visitor) Wild.Beat(0, "Hop", "Idle"); }
        // _off makes the walk beats and the step sound start only once, even though this check
        // runs every frame after ChaseAt.
        if (_phase == 1 && _t >= ChaseAt && !_off)
        {
            _off = true;
            if (!Asleep) Wild.Beat(CampMon.FacingRow(_wildTo - _wildFrom), "Walk");
            Racer.Beat(CampMon.FacingRow(_racerTo - Home), "Walk");
            CampSound.Sfx("DUN_Tile_Step", db: -8, gap: 0.03);
        }
        // Within this window the eased walk lasts exactly 1.0, so k reaches 1 at 1.45, which is
        // WindupAt. The last 0.05 is overridden by SettleChase.
        if (_t >= ChaseAt && _t < 1.5)  // they meet before the throw
        {
            var k = Ease((float)Math.Clamp((_t - ChaseAt) / 1.0, 0, 1));
            // A mon dodging outside a visit goes 15% faster, so it reaches its spot at k of about
            // 0.87 while the racer is still walking.
            Wild.Position = _wildFrom.Lerp(_wildTo, Visitor ? k : Math.Min(1, k * 1.15f));
            Racer.Position = Home.Lerp(_racerTo, k);
            if (!Visitor)
            {
                // The bar grows in step with the walk. For example, closeness 80 at k 0.5 shows
                // 40.
                var closeness = c.Closeness * k;
                _bar.Set(closeness, 100, _bar.Fill);
                _closeText.Text = Closeness((int)closeness);
            }
        }
        // SettleChase snaps both walkers to their marks before they turn to face each other, so
        // the facing is worked out from their final spots.
        if (_phase == 1 && _t >= WindupAt)  // done chasing: face off, THEN throw
        {
            _phase = 2;
            SettleChase();
            var face = CampMon.FacingRow(Wild.Position- Racer.Position);
            Racer.Beat(face, "Idle");
            if (!Asleep) Wild.Beat(CampMon.FacingRow(Racer.Position - Wild.Position), "Idle");
            _throwRow.CreateTween().TweenProperty(_throwRow, "modulate:a", 1.0f, 0.15);
            if (Throws) Racer.Play(face, "Shoot", "Attack", "Charge");
        }
        // With a throw, the ball is spawned. Without one, the mon walks over to stand 46 px to the
        // racer's side, on whichever side it came from.
        if (_phase == 2 && _t >= ThrowAt)
        {
            _phase = 3;
            if (Throws)
            {
                _ball = new CampBall { Ball = CareerWildLook.BallKey(c.Ball), Size = new Vector2(24, 24) };
                AddChild(_ball);
                // As the first child, the ball is drawn before the plate and so sits behind it.
                MoveChild(_ball, 0);
                _ballFrom = Racer.Position + new Vector2(0, -Racer.Height * 0.7f);
                _ballTo = Wild.Position + new Vector2(0, -Wild.Height * 0.5f);
                _ballGround = Wild.Position + new Vector2(0, -12);
                // The arc is the topmost end point minus 120, kept within 30..90. Ends at y 300
                // and 400 give 180, which is clamped to 90, so the peak is near y 260.
                _arc = Math.Clamp(Math.Min(_ballFrom.Y, _ballTo.Y) - 120, 30, 90);
                CampSound.Sfx("DUN_Throw_Spike", db: -4, gap: 0.03);
            }
            else Wild.WalkTo(Racer.Position + new Vector2(Racer.Position.X > Wild.Position.X ? -46 : 46, 6), 0.4 * P, 0, "Hop", "Idle");
        }
        if (_ball != null && _phase == 3)
        {
            var k = (float)Math.Clamp((_t - ThrowAt) / (LandAt - ThrowAt), 0, 1);
            // 4k(1−k) is 0 at both ends and 1 at k 0.5, so the ball peaks at mid-flight with its
            // full arc.
            var p = _ballFrom.Lerp(_ballTo, k) + new Vector2(0, -_arc * 4 * k * (1 - k));
            _ball.Position = (p - _ball.Size / 2).Snapped(new Vector2(2, 2));
            _ball.PivotOffset = _ball.Size / 2;
            // Turns in quarter steps, six of them over the flight.
            _ball.Rotation = Mathf.Floor(k * 6) * Mathf.Pi / 2;
            // On landing, the mon whitens, shrinks and is hidden, which looks like it going into
            // the ball.
            if (k >= 1)
            {
                _phase = 4;
                _ball.Rotation = 0;
                CampSound.Sfx("DUN_Absorb", db: -4, gap: 0.03);
                var vanish = ((Node)Wild).CreateTween();
                vanish.TweenMethod(Callable.From((float v) => Wild.Whiten = v), 0f, 1f, 0.12);
                vanish.TweenProperty(Wild, "scale", new Vector2(0.1f, 0.1f), 0.16);
                vanish.TweenCallback(Callable.From(() => Wild.Visible = false));
            }
        }
        if (_ball != null && _phase == 4)
        {
            // The ball drops from the hit point to the ground over 0.25, ending at WobbleAt.
            // Squaring the fraction makes the fall speed up.
            var land = (float)Math.Clamp((_t - LandAt) / 0.25, 0, 1);
            _ball.Position = (_ballTo.Lerp(_ballGround, land * land) - _ball.Size / 2).Snapped(new Vector2(2, 2));
            if (_t >= WobbleAt)
            {
                var beat = _t - WobbleAt;
                // Each wobble lasts 0.55. In the first 60% it tilts 0.35, then −0.35, then 0.18,
                // and it rests for the rest of the beat.
                var wob = (int)(beat / Wobble);
                var k = (beat % Wobble) / Wobble;
                _ball.Rotation = wob >= Wobbles || k >= 0.6 ? 0 : k < 0.2 ? 0.35f : k < 0.4 ? -0.35f : 0.18f;
                // The click plays near the start of each beat and is limited by _wobbled, so a
                // frame time that overshoots the start does not play it twice.
                if (wob < Wobbles && k < 0.05 && _wobbled != wob) { _wobbled = wob; CampSound.Sfx("Toggle", pitch: 0.9f, db: -2, gap: 0.03); }
            }
        }
        // Runs once on time. A skip calls ShowResult earlier, which sets _resultShown.
        if (!_resultShown && _t >= ResultAt) ShowResult();
        // Without a player the plate closes itself after a beat to read.
        if (_resultShown && !_closing && !Interactive && _t >= ResultAt + 1.6) Close();
        // Stars last 0.9 of script time, matching the burst length in _Draw.
        for (var i = _stars.Count - 1; i >= 0; i--) if (_t - _stars[i].T > 0.9) _stars.RemoveAt(i);
        QueueRedraw();
    }

    // Both at their marks and the bar at its final closeness, as if the walk had finished.
    private void SettleChase()
    {
        // Also called by ShowResult when a skip comes before WindupAt.
        Wild.Position = _wildTo;
        Racer.Position = _racerTo;
        if (!Visitor)
        {
            _bar.Set(Chase.Closeness, 100, _bar.Fill);
            _closeText.Text = Closeness(Chase.Closeness);
        }
    }

    private static string Closeness(int percent) => GameText.Format("camp.catch.close", CampExplain.Args(("close", percent)));
    /// <summary>
    /// An ease-in-out curve: 0.25 gives 0.125, 0.5 gives 0.5, and 0.75 gives 0.875.
    /// </summary>
    private static float Ease(float k) => k < 0.5f ? 2 * k * k : 1 - (float)Math.Pow(-2 * k + 2, 2) / 2;

    /// <summary>
    /// Matches the close check in Advance, and adds the Interactive and not-already-closing
    /// conditions.
    /// </summary>
    public bool CanClose => Interactive && _resultShown && !_closing && (_t >= ResultAt + 0.4 || _skipped);
    public bool Caught => Chase.Caught;

    private void ShowResult()
    {
        // Guards against the timed call and a skip both running it.
        if (_resultShown) return;
        _resultShown = true;
        _phase = 5;
        // A skip before the face-off leaves the walkers partway along their paths and the throw
        // line hidden.
        if (_t < WindupAt)
        {
            // Skipped mid-walk: put both at their marks and show the throw line.
            SettleChase();
            _throwRow.Modulate = Colors.White;
        }
        // Moves the clock forward to the result time, so the close and auto-close timers count
        // from here even after a skip.
        _t = Math.Max(_t, ResultAt);
        var c = Chase;
        // On a catch, the "event" how reuses the join wording. A miss says the ball broke if one
        // was thrown, otherwise that the mon got away.
        _result.Text = GameText.Get(c.Caught ? c.How switch
        {
            "friend" => "camp.catch.result.friend",
            "join" => "camp.catch.result.join",
            "egg" => "camp.catch.result.egg",
            "event" => "camp.catch.result.join",
            _ => "camp.catch.result.caught",
        } : Throws ? "camp.catch.result.broke" : "camp.catch.result.away");
        // Pops in from 125% with a back ease around its centre. The pivot is set first so the
        // scale grows from the middle.
        _result.PivotOffset = _result.Size / 2;
        _result.Scale = new Vector2(1.25f, 1.25f);
        _result.CreateTween().TweenProperty(_result, "scale", Vector2.One, 0.25).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        // Nothing is shown if none of the after-lines applied.
        _after.Visible = _after.GetChildCount() > 0;
        // Puts the ball straight at rest on the ground, in case a skip cut the fall or a wobble
        // short.
        if (_ball != null) { _ball.Rotation = 0; _ball.Position = _ballGround - _ball.Size / 2; }
        if (c.Caught)
        {
            CampSound.Sfx("Click", db: -2, gap: 0.03);
            CampSound.Fanfare("JoinTeam", db: -4);
            // The stars burst from the ball's resting spot if a ball exists, otherwise from near
            // the top of the mon.
            var at = _ball != null ? _ballGround : Wild.Position + new Vector2(0, -Wild.Height * 0.6f);
            for (var i = 0; i < 6; i++) _stars.Add((at, (float)_t + i * 0.02f));
            if (_ball == null) Wild.Beat(0, "Hop", "Idle");
            Racer.Beat(0, "Hop", "Idle");
        }
        else
        {
            // Pops back out and walks off away from the racer; the ball stays, dimmed.
            CampSound.Sfx("DUN_Miss", db: -4, gap: 0.03);
            // Undoes the vanish from landing: the mon is visible, at full size and fully white,
            // then fades back to its own colours.
            Wild.Visible = true;
            Wild.Scale = Vector2.One;
            Wild.Whiten = 1;
            if (_ball != null) _ball.Modulate = new Color(1, 1, 1, 0.5f);
            // Walks 160 px straight away from the racer, clamped to bounds, and fades out over the
            // same 0.6 × P.
            var off = Clamp(Wild.Position + (Wild.Position - Racer.Position).Normalized() * 160);
            var depart = ((Node)Wild).CreateTween();
            depart.TweenMethod(Callable.From((float v) => Wild.Whiten = v), 1f, 0f, 0.25);
            depart.TweenCallback(Callable.From(() => Wild.Beat(CampMon.FacingRow(off - Wild.Position), "Walk")));
            depart.TweenProperty(Wild, "position", off, 0.6 * P);
            depart.Parallel().TweenProperty(Wild, "modulate:a", 0.0f, 0.6 * P);
            CampSound.Sfx("EVT_Emote_Sweatdrop", db: -6, gap: 0.03);
        }
        // A beat after the outcome, the find's chime.
        if (c.Find != null) GetTree().CreateTimer(0.35 * P).Timeout += () => CampSound.Sfx("Item", db: -4, gap: 0.03);
    }

    public void Close()
    {
        // Runs only once. A click and an auto-close can both reach it.
        if (_closing) return;
        _closing = true;
        _phase = 6;
        // Reports the find icon's centre only if it still exists, is visible, and is of a kind
        // that is kept. Close is called only once, so this fires at most once.
        if (_findIcon != null && GodotObject.IsInstanceValid(_findIcon) && _findIcon.IsVisibleInTree() && Chase.Find is { Kind: var kind } && FindKinds.Kept(kind))
            FindLeaving?.Invoke(_findIcon.GetGlobalRect().GetCenter());
        if (_ball != null) ((Node)_ball).CreateTween().TweenProperty(_ball, "modulate:a", 0.0f, 0.25);
        if (Chase.Caught) ((Node)Wild).CreateTween().TweenProperty(Wild, "modulate:a", 0.0f, 0.3);
        // The racer walks back in ChaseAt × P seconds.
        Racer.WalkTo(Home, ChaseAt * P, 0, "Idle");
        var t = CreateTween();
        t.TweenProperty(_plate, "modulate:a", 0.0f, 0.2);
        t.TweenInterval(0.3 * P);
        // Done fires just before this node is freed, so handlers still see a live instance.
        t.TweenCallback(Callable.From(() => { Done?.Invoke(); QueueFree(); }));
    }

    public override void _GuiInput(InputEvent e)
    {
        // The control takes mouse clicks only when Interactive is set; this check also ignores
        // everything but a left-button press.
        if (!Interactive || e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
        AcceptEvent();
        Advance();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Accept and back keys that no other node handled do the same as a click.
        if (!Interactive || !(Controls.Accept(e) || Controls.Back(e))) return;  // keyboard fallbacks
        GetViewport().SetInputAsHandled();
        Advance();
    }

    // Before the result, a click skips to it; after, once it has had its moment (or was skipped to),
    // a click closes.
    private void Advance()
    {
        // Clicks in the first 0.3 are ignored. Once the result is shown, a close needs 0.4 more,
        // unless the result came from a skip.
        if (!_resultShown) { if (_t >= 0.3) { _skipped = true; ShowResult(); } }
        else if (_t >= ResultAt + 0.4 || _skipped) Close();
    }

    public override void _Draw()
    {
        for (var s = 0; s < _stars.Count; s++)
        {
            var (pos, at) = _stars[s];
            // Stars whose staggered start is still in the future are skipped.
            var k = (float)(_t - at) / 0.9f;
            if (k < 0) continue;
            var a = s * Mathf.Tau / 6 + 0.3f;
            k = Mathf.Floor(k * 11) / 11;  // an eleven-step burst out and fade
            // Stars spread at six angles 60° apart. The radius grows from 16 to 62 px, the
            // vertical spread is squashed to 70%, and the whole burst rises 20 px.
            var p = (pos + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.7f) * (16 + 46 * k) + new Vector2(0, -20 * k)).Snapped(new Vector2(2, 2));
            // Arms shrink from 3 to 0. At step 9/11 the size is still 1, and at 10/11 it rounds to
            // 0, so the star disappears.
            var size = (int)Mathf.Round(3 * (1 - k));
            if (size < 1) continue;
            // Gold at full alpha, dropping to 0.6 from 70% of the way through.
            var c = new Color(1, 0.86f, 0.3f, k < 0.7f ? 1 : 0.6f);
            for (var arm = 1; arm <= size; arm++)  // the arms as quad rects (no asset: the cross pixels)
            {
                // For arm n, each 2×2 block is set 2n−1 px out, so three arms reach about 6 px
                // from the centre.
                DrawRect(new Rect2(p + new Vector2(2 * arm - 1, -1), 2, 2), c);
                DrawRect(new Rect2(p + new Vector2(-2 * arm - 1, -1), 2, 2), c);
                DrawRect(new Rect2(p + new Vector2(-1, 2 * arm - 1), 2, 2), c);
                DrawRect(new Rect2(p + new Vector2(-1, -2 * arm - 1), 2, 2), c);
            }
            DrawRect(new Rect2(p - new Vector2(1, 1), 2, 2), new Color(1, 1, 1, c.A));  // a steadier centre
        }
    }

    private static VBoxContainer VBox(int sep)
    {
        // Ignoring the mouse lets clicks on the plate fall through to this control's _GuiInput.
        var v = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        v.AddThemeConstantOverride("separation", sep);
        return v;
    }

    private static HBoxContainer HBox(int sep)
    {
        var h = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        h.AddThemeConstantOverride("separation", sep);
        return h;
    }
}
