/*
 * Plays one training session as a timed show on a Godot Control. _Ready builds a shakeable,
 * Y-sorted world layer holding the Racer, the partners and a StagePiece that dresses the set. It
 * then calls Plan, which queues cues at fractions of Seconds and sorts them. Each frame _Process
 * advances a session clock scaled by _speed, fires due cues, After actions and stat-card counters,
 * moves particles and asks for a redraw. A good session slows the ground, lands a payoff with a
 * banner, counts cards up, stamps a grade and may grow a facility upgrade; a failed one plays a
 * hurt beat and loss cards. Finish raises Done once, fades the node out and frees it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The visual payoff of a training session: the trainer's Pokémon working the facility's set-dressing,
/// partners filling their bond gauges, stat cards counting up and a closing stamp - or a failure beat
/// with the stats that were lost when the session went wrong.
/// <para>
/// When training upgraded the facility, the same sequence upgrades the place too: the HUD clears, the
/// new props pop in, and a callout names what is now here.
/// </para>
/// </summary>
public partial class TrainingStage : Control
{
    /// <summary>
    /// Its positions (Racer, Slots, the pool) are in art pixels and are multiplied by 3 when
    /// placed.
    /// </summary>
    public required CampLayout.Stage Stage;
    public required string FacilityName;
    public required Species Racer;
    public bool Shiny;
    public required IReadOnlyList<StagePartner> Partners;
    public required TurnReport Report;
    /// <summary>1-based month, used for the season grade.</summary>
    public int Month;
    /// <summary>
    /// Length of the session on the session clock. Cue fractions are multiplied by it, so 0.38
    /// lands at 0.912 s with the default 2.4. After a Hurry the same span passes three times
    /// faster.
    /// </summary>
    public double Seconds = 2.4;
    /// <summary>
    /// When above zero, a level-up pop shows this number.
    /// </summary>
    public int LevelUp;
    /// <summary>
    /// Set when a wipe has already brought the stage on screen; _Ready then skips its fade-in.
    /// </summary>
    public bool Wiped;
    /// <summary>The Trainer's current level at this place.</summary>
    public int Level = 1;
    /// <summary>A level the facility gained this week, or 0; when non-zero the session shows the upgrade.</summary>
    public int FacilityUp;
    /// <summary>This session ran at the Camp trainer rather than at a facility.</summary>
    public bool Camp;
    /// <summary>
    /// Colour of the upgrade callout's fill and of the burst it lands with.
    /// </summary>
    public Color Tint = CareerTheme.Accent;
    /// <summary>
    /// Any int is accepted; _Ready wraps it into the piece's own range of variants.
    /// </summary>
    public int Variant;

    /// <summary>Fired once the session ends.</summary>
    public event Action? Done;

    /// <summary>Fraction of the session at which the piece's payoff lands.</summary>
    internal const double PayoffFraction = 0.38;
    /// <summary>Vertical centre of the stat cards.</summary>
    public const float CardY = 612f;

    /// <summary>
    /// Background picture, loaded in _Ready from Stage.Picture; _Draw draws nothing while it is
    /// null.
    /// </summary>
    private Texture2D? _ground;
    /// <summary>
    /// Session clock in seconds. Each frame advances it by delta times _speed, and cues, After
    /// deadlines and card counters all compare against it.
    /// </summary>
    private double _time;
    /// <summary>
    /// 1 until the player hurries, then 3 for the rest of the session.
    /// </summary>
    private double _speed = 1;
    /// <summary>
    /// Sum of every ScrollStep. ScrollShown reads it, and so does _Draw for the looping ground.
    /// </summary>
    private double _scroll;
    /// <summary>
    /// Phase of the streak lines, advanced at 900 px per second times the run pace.
    /// </summary>
    private double _lines;
    /// <summary>
    /// 1 at full pace. Tweens take it to 0 before the payoff, or on failure, which stops both the
    /// streaks and the scroll.
    /// </summary>
    private float _run = 1;
    /// <summary>
    /// Actions with absolute deadlines on _time, added by After and removed once they have run.
    /// </summary>
    private readonly List<(double At, Action A)> _later = new();
    /// <summary>
    /// Parent of the set-dressing and the Pokémon. _Process sets its position each frame to the
    /// stage corner plus the shake offset.
    /// </summary>
    private Node2D? _world;
    private Node2D? _front;
    // The partners on the field, with the data they came from.
    private readonly List<(CampMon M, StagePartner P)> _mons = new();
    /// <summary>
    /// Set in _Ready before anything reads it; Actors leaves it out while the Racer is loafing.
    /// </summary>
    private CampMon? _racer;
    /// <summary>
    /// Topmost layer, which draws the Over particles. Banners, cards, pops and the callout are
    /// moved to its index so they sit just beneath it.
    /// </summary>
    private Control? _top;
    /// <summary>
    /// Assigned in _Ready; the null-forgiving initialiser only lasts until then.
    /// </summary>
    private StagePiece _piece = null!;
    /// <summary>
    /// Cues from At, sorted by time once planning ends. _cue is the index of the next one not yet
    /// fired.
    /// </summary>
    private readonly List<(double At, Action A)> _cues = new();
    private int _cue;
    /// <summary>
    /// Shake amplitude in px. _Process decays it at 40 per real second and turns it into a random
    /// offset for the world layer.
    /// </summary>
    private float _shake;
    /// <summary>
    /// Fixed seed, so each session starts from the same random sequence.
    /// </summary>
    private readonly RandomNumberGenerator _rng = new() { Seed = 5 };
    /// <summary>
    /// Live particles. DrawBits draws them on either the stage or _top, depending on Over.
    /// </summary>
    private readonly List<Bit> _bits = new();
    /// <summary>
    /// HUD nodes that Upgrade fades out before the facility grows in.
    /// </summary>
    private readonly List<CanvasItem> _hud = new();
    /// <summary>
    /// One closure per stat card, polled each frame. A closure returns true when it has finished
    /// counting, and is then dropped.
    /// </summary>
    private readonly List<Func<bool>> _counters = new();
    /// <summary>
    /// Set by the first Finish so that later calls do nothing.
    /// </summary>
    private bool _done;
    /// <summary>
    /// True only while _piece.Upgrade runs, so that any Prop or Fan it adds pops in.
    /// </summary>
    private bool _upgrading;

    /// <summary>The name of the set-dressing piece on show.</summary>
    public string PieceName => _piece.Name;

    /// <summary>The acting Racer - the one who gets the set-dressing pushed at it.</summary>
    internal CampMon? RacerMon => _racer;
    /// <summary>The partners on the field.</summary>
    internal IReadOnlyList<CampMon> PartnerMons => _mons.Select(x => x.M).ToList();
    /// <summary>Everyone who is on the field, Racer included.</summary>
    internal IEnumerable<CampMon> Workers => Actors();

    /// <summary>How fast the ground travels, as a factor of the normal pace.</summary>
    internal float Run { get => _run; set => _run = value; }
    /// <summary>Total scroll this frame, in px.</summary>
    internal float ScrollStep { get; private set; }
    /// <summary>Total scroll since the session began, in px.</summary>
    internal double ScrollTotal => _scroll;
    /// <summary>The scroll the run background actually uses, held to whole steps of three px on the pixel
    /// canvas so the looping ground does not skitter underneath the Pokémon.</summary>
    internal double ScrollShown => PixelCanvas.On ? Math.Floor(_scroll / 3) * 3 : _scroll;
    /// <summary>Seconds (of wall clock) until the session has reached a fraction of its length.</summary>
    internal double Until(double fraction) => Math.Max(0, fraction * Seconds - _time);
    /// <summary>
    /// Adds the world layer's current offset, shake included, so a world point becomes a point on
    /// this Control.
    /// </summary>
    internal Vector2 ToScreen(Vector2 world) => world + _world!.Position;
    /// <summary>
    /// Only ever raises the shake; a smaller amount leaves a stronger shake running.
    /// </summary>
    internal void Shake(float amount) => _shake = Math.Max(_shake, amount);

    /// <summary>
    /// The deadline sits on the session clock, so a Hurry brings it in sooner as well.
    /// </summary>
    internal void After(double seconds, Action a) => _later.Add((_time + seconds, a));

    /// <summary>The first type of a Pokémon on the field, for the particles it gives off.</summary>
    internal string TypeOf(CampMon m)
    {
        // The Racer is matched by reference; its first type comes from the Racer species.
        if (m == _racer) return Racer.Types[0];
        foreach (var (one, partner) in _mons)
            if (one == m) return partner.Species.Types[0];
        // Any Pokémon not on the field falls back to "normal", which TypeBurst handles in its
        // default case.
        return "normal";
    }

    /// <summary>
    /// Adds a piece of set-dressing to the field and returns it, so the piece can animate it. Every one
    /// is a pixel-art prop at three times its size, anchored at its feet so it reads as a thing <i>on</i>
    /// the ground. <paramref name="under"/> puts it on the floor layer beneath the Pokémon.
    /// </summary>
    internal Sprite2D Prop(string name, Vector2 feet, bool under = false, bool flip = false)
    {
        // The texture's size sets the anchor offset, so the prop stands at its bottom centre.
        var tex = GD.Load<Texture2D>($"res://content/camp/props/{name}.png");
        // Puts the bottom-centre of the texture at the node origin, which is the feet point.
        var offset = new Vector2(-tex.GetWidth() / 2f, -tex.GetHeight());
        var scale = 3;
        // Snaps the scaled art's top-left corner to the pixel grid, then adds the offset back.
        // Example: a 32×24 prop has an offset of (-16,-24), scaled to (-48,-72); feet at (200,300)
        // grid the corner at (152,228), and the position comes back to (200,300) if that corner is
        // already on the grid.
        var s = new Sprite2D
        {
            Texture = tex,
            Centered = false,
            Offset = offset,
            FlipH = flip,
            Scale = new Vector2(scale, scale),
            Position = StagePixels.Grid(feet + offset * scale) - offset * scale,
            ZIndex = under ? -1 : 0,
            ZAsRelative = true,
        };
        // Goes on the Y-sorted world layer so it sorts among the Pokémon. A ZIndex of -1 keeps an
        // under prop below them.
        _world!.AddChild(s);
        // Only props added during an upgrade animate in.
        if (_upgrading) PopIn(s);
        return s;
    }

    /// <summary>
    /// A Pokémon watching or demonstrating at the spot under training, on an idle-and-hop loop.
    /// </summary>
    internal CampMon Fan(string sprite, Vector2 feet, int scale = 3)
    {
        var mon = CampMon.Make(sprite, scale);
        mon.Position = StagePixels.Grid(feet);
        // A random phase between 0 and 120 keeps several fans from hopping in step.
        mon.Phase = _rng.RandiRange(0, 120);
        mon.Beat(0, 1, new[] { "Idle", "Hop", "Idle" });
        _world!.AddChild(mon);
        if (_upgrading) PopIn(mon);
        return mon;
    }

    /// <summary>Scale the art up from nothing - used for the new things the place is gaining.</summary>
    private void PopIn(Node2D n)
    {
        // Remembers the target scale, starts from zero, then tweens progress from 0 to 1. Back
        // easing overshoots past full size before settling.
        var to = n.Scale;
        n.Scale = Vector2.Zero;
        var s = 3;
        // On the pixel canvas, progress is rounded to thirds: v = 0.4 gives round(1.2)/3 = 1/3. A
        // random delay of up to 0.2 s staggers several props.
        n.CreateTween().TweenMethod(Callable.From<float>(v =>
            n.Scale = to * (PixelCanvas.On ? Mathf.Round(v * s) / s : v)), 0f, 1f, 0.35)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out).SetDelay(_rng.RandfRange(0, 0.2f));
    }

    /// <summary>
    /// Read from the report, so the same session always follows the same branch.
    /// </summary>
    private bool Failed => Report.Failed;
    /// <summary>
    /// Sums only the gains across the five stats. Changes of {5,-2,0,8,3} give 16, because the loss
    /// counts as 0.
    /// </summary>
    private int Total => Enumerable.Range(0, 5).Sum(i => Math.Max(0, Report.Change[i]));

    public override void _Ready()
    {
        // Fills the parent. Stop keeps clicks on this Control, so _GuiInput sees them.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // The picture name is used both to load the ground and to pick the StagePiece.
        _ground = GD.Load<Texture2D>($"res://content/camp/{Stage.Picture}.png");
        var season = Seasons.Of(Month);
        // The season grade goes on this Control's material; _front reuses the same material
        // further down.
        Material = Seasons.Grade(season);
        var scale = 3;

        // The world layer holds everything that runs past - the set-dressing, the trainer and every
        // partner - so it can be shaken whole and Y-sorted as one. HUD stays put.
        _world = new Node2D { YSortEnabled = true, Position = new Vector2(-8, 0) };
        // Added first, so every later child draws above the Pokémon.
        AddChild(_world);

        // A loafing Racer sleeps. It is also left out of Actors and of the hop beats, and the
        // banner and stamp treat it as loafing.
        var loafed = Report.Loafed;
        _racer = CampMon.Make(Racer, Shiny, scale);
        // Layout positions are in art pixels, scaled by 3 like the sprites.
        _racer.Position = Stage.Racer * scale;
        if (loafed) _racer.Beat(0, new[] { "Sleep" });
        else _racer.Beat(Stage.Row, Stage.Beat);
        _world.AddChild(_racer);

        // Each partner works beside the Racer, with its bond gauge over it.
        for (var i = 0; i < Partners.Count && i < Stage.Slots.Length; i++)
        {
            // Partners past the number of Stage.Slots are never placed, and _mons holds only the
            // placed ones.
            var p = Partners[i];
            var mon = CampMon.Make(p.Species, false, scale);
            mon.Position = Stage.Slots[i] * scale;
            // Phases of 17, 34, 51… keep partners out of step with one another.
            mon.Phase = 17 * (i + 1);
            mon.Beat(Stage.Row, Stage.Beat);
            // The gauge starts at the earlier bond value; Plan tweens it to the later value at
            // 0.52 of the session.
            mon.Gauge = p.BondBefore;
            mon.GaugeColor = p.Gauge;
            mon.GaugeRole = p.Role;
            mon.GaugeGold = p.Gold;
            _world.AddChild(mon);
            _mons.Add((mon, p));
        }

        // Host, Level and Variant are all set before Begin and DressUp, since these may read them
        // and call back into this node.
        _piece = StagePiece.For(Stage.Picture);
        _piece.Host = this;
        _piece.Level = Level;
        // A double modulo keeps negative values in range. Example: Variant -1 with 3 variants
        // gives ((-1 % 3) + 3) % 3 = 2.
        _piece.Variant = ((Variant % _piece.Variants) + _piece.Variants) % _piece.Variants;
        _piece.Begin();
        _piece.DressUp();

        // Anything a piece draws in front of the Pokémon goes on a node above them in the Y-sort.
        _front = new Node2D { Material = Material };
        // The piece redraws its front layer on each redraw of _front, and _Process keeps _front at
        // the world layer's position.
        _front.Draw += () => _piece.DrawFront(_front);
        AddChild(_front);

        // Added after _front, so the season effect draws above the Pokémon and the front props.
        AddChild(new SeasonFx { Season = season });

        // The place is named, with the Trainer's level on the same line.
        var tag = CareerTheme.Text(GameText.Format(Camp ? "camp.stage.place-camp" : "camp.stage.place",
            new KeywordArgs().Set("facility", FacilityName.ToUpperInvariant(), Tone.Plain)
                .Set("level", Level.ToString(CultureInfo.InvariantCulture),
                    Tone.Plain)),
            CareerTheme.Label, 18, Colors.White);
        // Fixed spot under the banner band, which starts at y 24 and is 80 tall.
        tag.Position = new Vector2(24, 112);
        tag.AddThemeColorOverride("font_outline_color", new Color(0.1f, 0.12f, 0.2f));
        tag.AddThemeConstantOverride("outline_size", 6);
        AddChild(tag);

        // HUD layer: particles flying over the banners, stat cards and the stamp.
        _top = new Control { MouseFilter = MouseFilterEnum.Ignore };
        // Fills the screen and ignores the mouse, so input still reaches this Control.
        _top.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Draws only particles marked Over, above all the HUD panels.
        _top.Draw += () => DrawBits(_top, over: true);
        // Added last of the fixed layers; later HUD nodes are moved to its index to stay beneath
        // it.
        AddChild(_top);

        // Needs _piece, _racer and _mons ready, because the cues it queues refer to them.
        Plan();

        // Unless a wipe already brought the stage on screen, it fades in.
        if (!Wiped) { Modulate = new Color(1, 1, 1, 0); CreateTween().TweenProperty(this, "modulate:a", 1.0, 0.18); }
    }

    /// <summary>
    /// Converts a fraction to seconds on the session clock. Cues must be added before the sort at
    /// the end of planning, because _cue walks the list in order.
    /// </summary>
    private void At(double fraction, Action a) => _cues.Add((fraction * Seconds, a));

    // ---- the set-dressing run: a view of the drill playing out -------------

    private void Plan()
    {
        // The place's own atmosphere, if it has one.
        var sound = Sounds();
        // An empty name means the place has no atmosphere sound.
        if (sound.Place != "")
            At(0, () => CampSound.Sfx(sound.Place, 1f, -10, 0.03));

        // Three effort beats; on a failed session the last one gives way to the wipe.
        for (var i = 0; i < 3; i++)
        {
            // A copy of the loop variable for the closure; without it, every cue would see the
            // final value, 3.
            var beat = i;
            // The beats fire at 0.06, 0.17 and 0.28 of the session.
            At(0.06 + i * 0.11, () =>
            {
                if (Failed && beat == 2) return;  // the wipe lands in its place
                _piece.Effort(beat);
                // The first beat gets no particles. Beat 1 sends 7 bits per actor and beat 2 sends
                // 9.
                if (beat > 0) foreach (var m in Actors()) TypeBurst(m, beat);
            });
        }

        // A failed session takes its own plan and skips everything below.
        if (Failed) { PlanFailed(); return; }

        // The ground slows to a stop before the payoff lands...
        At(0.32, () =>
        {
            // Stages that do not run have no ground speed to bring down.
            if (!Stage.Runs) return;
            // Tweens run on real time, so this 0.3 s slowdown is not shortened by a Hurry.
            CreateTween().TweenMethod(Callable.From<float>(v => _run = v), _run, 0f, 0.3)
                .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        });
        At(PayoffFraction, () =>
        {
            // Returns whether the piece holds a pose of its own.
            var held = _piece.Payoff();
            CampSound.Sfx("EVT_Battle_Flash", 1f, -5, 0.03);
            Flash(new Color(1, 1, 1, 0.85f), 0.25);
            // Set outright rather than raised through Shake.
            _shake = 12;
            if (!held)
            {
                // If the piece holds no pose of its own, everyone hops instead.
                if (!Report.Loafed) _racer!.Beat(0, new[] { "Hop", "Idle" });
                foreach (var (m, _) in _mons) m.Beat(0, new[] { "Hop", "Idle" });
            }
            Banner();
            // Kind 2 cycles accent, white and the given colour, and falls under gravity.
            Burst(new Vector2(640, 64), 18, CareerTheme.Accent, 2, over: true);
        });

        // ...and then the money: one card per stat that gained, counting up.
        var wins = Enumerable.Range(0, 5).Where(i => Report.Change[i] > 0)
            .OrderBy(i => Report.Change[i]).ToList();
        // Gains are sorted ascending, so the largest lands last and wins[^1] marks it Big. OrderBy
        // is stable, so equal gains keep stat order. With no gains the loop never runs, so
        // wins[^1] is never read.
        var cards = new List<(string Label, int Value, Color Color, bool Big)>();
        foreach (var i in wins) cards.Add((CampExplain.StatShort(i), Report.Change[i], CareerTheme.StatColors[i], i == wins[^1]));
        // The skill card goes in front of all the stat cards and is never big.
        if (Report.SkillPoints > 0) cards.Insert(0, ("SKILL", Report.SkillPoints, new Color("8a94aa"), false));
        const float W = 210, Gap = 18;
        // Row width: 3 cards give 3 × 210 + 2 × 18 = 666 px.
        var total = cards.Count * W + (cards.Count - 1) * Gap;
        for (var i = 0; i < cards.Count; i++)
        {
            var (label, value, color, big) = cards[i];
            // Centres the row in 1280 px; with 3 cards the first left edge is (1280 - 666) / 2 =
            // 307. at holds the left edge and the vertical centre.
            var at = new Vector2((1280 - total) / 2 + i * (W + Gap), CardY);
            // Cards appear at 0.46, 0.54, 0.62 and so on, each counting for 0.18 of the session.
            var t = 0.46 + i * 0.08;
            // Copied for the closure, like beat above.
            var index = i;
            At(t, () => Card(label, value, color, big, at, 0.18 * Seconds, index));
        }

        // Partners ping in with a bond chip over them, and a hint mark when they taught something.
        At(0.52, () =>
        {
            // Only partners whose bond rose get the gauge tween, the chip and the twinkle.
            foreach (var (m, p) in _mons)
            {
                if (p.BondAfter > p.BondBefore)
                {
                    // A local copy, so the tween's closure updates this partner and no other.
                    var mon = m;
                    CreateTween().TweenMethod(Callable.From<float>(v => mon.Gauge = v), p.BondBefore, p.BondAfter,
                        Seconds * 0.25).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                    Pop(GameText.Get("camp.event.chip.bond"), Head(m) + new Vector2(-46, 0), new Color("ff8fb0"), 24);
                    CampSound.Sfx("_UNK_DUN_Twinkle", 1.1f, -6, 0.1);
                }
                // The hint mark sits above and left of the bond chip, so both can show at once.
                if (p.Hint) { Pop(GameText.Get("camp.stage.hint"), Head(m) + new Vector2(-34, -34), new Color("e8384f"), 28); CampSound.Sfx("EVT_Emote_Exclaim", 1f, -2, 0.1); }
            }
        });

        // Example: 3 cards give 0.46 + 0.24 + 0.18 = 0.88, so the stamp is capped at 0.8.
        var payoffEnd = 0.46 + cards.Count * 0.08 + 0.18;
        At(Math.Min(0.8, payoffEnd), Stamp);

        // The level-up pop follows the stamp by 0.08 of the session, but no later than 0.86.
        if (LevelUp > 0)
            At(Math.Min(0.86, payoffEnd + 0.08), () =>
            {
                Pop(GameText.Format("camp.stage.level-up", new KeywordArgs().Set("level",
                    LevelUp.ToString(CultureInfo.InvariantCulture), Tone.Plain)), new Vector2(1000, 116), CareerTheme.Accent, 34);
                CampSound.Fanfare("LevelUp", -3);
            });

        // An upgraded facility is shown while the session is still running, so the player sees what
        // training has unlocked; the session is held open long enough to read the callout.
        if (FacilityUp > 0)
        {
            // Begins later when a level-up is also showing.
            var begin = LevelUp > 0 ? 0.95 : 0.9;
            // Scales with the session length between 1 and 2.2 s. With Seconds 2.4 the hold is 2.4
            // / 4.2 × 2.2 ≈ 1.26 s, so Finish lands at 0.9 + 0.52 ≈ 1.42 of the session. Fractions
            // past 1 simply keep it open.
            var hold = Math.Clamp(Seconds / 4.2 * 2.2, 1.0, 2.2);
            At(begin, Upgrade);
            At(begin + hold / Seconds, Finish);
        }
        else At(0.93, Finish);
        // List.Sort is not stable, so cues at equal times may run in either order.
        _cues.Sort((a, b) => a.At.CompareTo(b.At));
    }

    /// <summary>Clears the HUD, then grows the facility's new level in with a flash and names it.</summary>
    private void Upgrade()
    {
        // Fades rather than frees; items already freed are skipped.
        foreach (var item in _hud)
            if (IsInstanceValid(item)) item.CreateTween().TweenProperty(item, "modulate:a", 0f, 0.2);
        // Waits until the 0.2 s fade has ended.
        After(0.22, () =>
        {
            // The flag brackets the call, so anything the piece adds for the new level pops in
            // instead of appearing outright.
            _upgrading = true;
            _piece.Upgrade(FacilityUp);
            _upgrading = false;
            Flash(new Color(1, 1, 1, 0.9f), 0.45);
            _shake = 10;
            CampSound.Sfx("_UNK_DUN_Spreading_Light", 1f, -3, 0.03);
            CampSound.Fanfare("Item", -2);
            // The spots are in world coordinates and are converted to screen points for the HUD
            // particles.
            foreach (var spot in _piece.Spots(FacilityUp)) Burst(ToScreen(spot), 16, new Color("fff3b0"), 1, over: true);
            if (!Report.Loafed) _racer!.Beat(0, new[] { "Hop", "Idle" });
            foreach (var (m, _) in _mons) m.Beat(0, new[] { "Hop", "Idle" });
            // The callout follows after the flash and the hops.
            Callout();
        });
    }

    /// <summary>A card naming the facility's new level and what it now trains, rising in from below.</summary>
    private void Callout()
    {
        // 940 × 172 card, centred horizontally.
        const float w = 940, h = 172;
        var tint = Tint;
        var ink = CareerTheme.TextOn(tint);
        var fill = CareerTheme.FillFor(tint, ink, 4.7f);
        // Starts just below the visible band, then rises to y 532 further down.
        var node = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(w, h),
            Position = new Vector2(640 - w / 2, CampLayout.ScreenIn(this).End.Y), PivotOffset = new Vector2(w, h) / 2,
        };
        const int border = 5;
        const float marginX = 28;
        var style = new StyleBoxFlat
        {
            BgColor = new Color(fill, 0.96f), BorderColor = Colors.White,
            CornerRadiusTopLeft = 16, CornerRadiusTopRight = 16, CornerRadiusBottomLeft = 16, CornerRadiusBottomRight = 16,
            BorderWidthBottom = border, BorderWidthTop = border, BorderWidthLeft = border, BorderWidthRight = border,
            ContentMarginLeft = marginX, ContentMarginRight = marginX,
            ShadowColor = new Color(0, 0, 0, 0.4f), ShadowSize = 8, ShadowOffset = new Vector2(0, 6),
            AntiAliasing = true,
        };
        // A skewed skin tilts the card to match the other panels.
        if (CareerTheme.Skin.Skew != 0) style.Skew = new Vector2(CareerTheme.Skin.Skew, 0);
        node.AddThemeStyleboxOverride("panel", style);
        var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        box.AddThemeConstantOverride("separation", 0);
        node.AddChild(box);
        // The title and the level dots share a row; the new level and the new drill sit on their own lines underneath.
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 18);
        box.AddChild(row);
        row.AddChild(CareerTheme.Text(GameText.Format("camp.stage.upgraded", new KeywordArgs()
            .Set("facility", FacilityName.ToUpperInvariant(), Tone.Plain)), CareerTheme.Display, 46, ink));

        var levelRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        levelRow.AddThemeConstantOverride("separation", 6);
        row.AddChild(levelRow);
        // Five dots. Those up to FacilityUp are filled, and only the dot for the new level pops
        // from 2.4× to 1× after 0.3 s. Above 5, all five fill and none pops.
        for (var k = 1; k <= 5; k++)
        {
            var dot = new Panel
            {
                MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(24, 24), PivotOffset = new Vector2(12, 12),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            dot.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = k <= FacilityUp ? Colors.White : new Color(1, 1, 1, 0), BorderColor = Colors.White, AntiAliasing = true,
                BorderWidthBottom = 3, BorderWidthTop = 3, BorderWidthLeft = 3, BorderWidthRight = 3,
                CornerRadiusTopLeft = 12, CornerRadiusTopRight = 12, CornerRadiusBottomLeft = 12, CornerRadiusBottomRight = 12,
            });
            levelRow.AddChild(dot);
            if (k != FacilityUp) continue;
            dot.Scale = new Vector2(2.4f, 2.4f);
            dot.CreateTween().TweenProperty(dot, "scale", Vector2.One, 0.35).SetTrans(Tween.TransitionType.Back)
                .SetEase(Tween.EaseType.Out).SetDelay(0.3);
        }

        // What the new level added, in the words the place is known by.
        var (area, newDrill) = _piece.News(FacilityUp);
        var level = CareerTheme.Text(GameText.Format("camp.stage.new-here", new KeywordArgs()
            .Set("level", FacilityUp.ToString(CultureInfo.InvariantCulture), Tone.Plain)
            .Set("place", area, Tone.Plain)), CareerTheme.Label, 26, ink);
        level.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(level);
        if (newDrill != "")
        {
            var drill = CareerTheme.Text(GameText.Format("camp.stage.from-now", new KeywordArgs().Set("drill", newDrill, Tone.Plain)), CareerTheme.Label, 22, ink);
            drill.HorizontalAlignment = HorizontalAlignment.Center;
            box.AddChild(drill);
        }

        AddChild(node);
        // Keeps the card beneath the top particle layer, like the other HUD.
        MoveChild(node, _top!.GetIndex());
        var arrive = node.CreateTween();
        // The burst is chained to run once the rise ends.
        arrive.TweenProperty(node, "position:y", 532f, 0.3).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        arrive.TweenCallback(Callable.From(() => Burst(new Vector2(640, 620), 30, Tint.Lightened(0.3f), 2, over: true)));
    }

    // ---- failure ------------------------------------------------------------

    private void PlanFailed()
    {
        // A quicker 0.15 s stop, just before the failure beat.
        if (Stage.Runs)
            At(0.27, () => CreateTween().TweenMethod(Callable.From<float>(v => _run = v), _run, 0f, 0.15));
        // Lands at 0.30, in place of the third effort beat at 0.28, which returns early on
        // failure.
        At(0.30, () =>
        {
            _piece.Fail();
            CampSound.Sfx("DUN_Hit_Neutral", 0.8f, 0f, 0.03);
            CampSound.Sfx("EVT_Minigame_Wrong", 1f, -2, 0.03);
            _shake = 14;
            _racer!.Beat(0, new[] { "Hurt", "Idle" });
            foreach (var (m, _) in _mons) m.Beat(0, new[] { "Hurt", "Idle" });
            Puff(_racer.Position, 8);
            // Greys the whole world layer over 0.3 s.
            CreateTween().TweenProperty(_world!, "modulate", new Color(0.62f, 0.62f, 0.7f), 0.3);
            Banner();
        });
        // A sweat drop, then a card for each stat that was lost.
        At(0.42, () => CampSound.Sfx("EVT_Emote_Sweatdrop", 1f, -3, 0.03));
        // Losses stay in stat order; none of them is big.
        var losses = Enumerable.Range(0, 5).Where(i => Report.Change[i] < 0).ToList();
        for (var i = 0; i < losses.Count; i++)
        {
            var stat = losses[i]; var index = i;
            // Cards step by 228 px from 640 - count × 114: two losses put their left edges at 412
            // and 640. Losses count for 0.12 of the session.
            At(0.50 + i * 0.08, () => Card(CampExplain.StatShort(stat), Report.Change[stat], CareerTheme.Bad, false,
                new Vector2(640 - (losses.Count * 114) + index * 228, CardY), 0.12 * Seconds, index));
        }
        // A failed session always finishes at 0.93.
        At(0.93, Finish);
        _cues.Sort((a, b) => a.At.CompareTo(b.At));
    }

    /// <summary>The piece's beat sound and the place's own atmosphere, if it has one.</summary>
    private (string Beat, string Place) Sounds()
    {
        var beat = _piece.BeatSound;
        // A waterfall should be heard as one.
        var place = Stage.Picture == "waterfall" ? "DUN_Waterfall" : "";
        return (beat, place);
    }

    // ---- animation ----------------------------------------------------------

    private IEnumerable<CampMon> Actors()
    { if (!Report.Loafed) yield return _racer!; foreach (var (m, _) in _mons) yield return m; }

    /// <summary>
    /// A screen point 26 px above the top of the Pokémon's height, including the world offset.
    /// </summary>
    private Vector2 Head(CampMon m) => m.Position + _world!.Position - new Vector2(0, m.Height + 26);

    private void Banner()
    {
        // Picked in priority order: loafing, failure, bond training, two or more partners, one
        // partner, then plain.
        var text = Report.Loafed ? GameText.Get("camp.stage.loafing")
            : Failed ? GameText.Get("camp.stage.went-wrong")
            : Report.BondTrainings > 0 ? GameText.Get("camp.stage.bond-training")
            : Partners.Count >= 2 ? GameText.Get("camp.stage.team-training")
            : Partners.Count == 1 ? GameText.Get("camp.stage.together") : GameText.Get("camp.stage.good-training");
        // Colours check failure before loafing, unlike the text above.
        var color = Failed ? CareerTheme.Bad
            : Report.Loafed ? CareerTheme.Muted
            : Report.BondTrainings > 0 ? new Color("ff8a1f") : CareerTheme.Accent;
        // Adjusted through FillFor against white text, which is the colour the label uses.
        color = CareerTheme.FillFor(color, Colors.White, 3.5f);

        // Spans the visible stage, not the whole viewport.
        var band = CampLayout.ScreenIn(this);

        // Spans the visible band at y 24, 80 tall, pivoting at its centre for the scale-in.
        var panel = new Panel { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(band.Position.X, 24), Size = new Vector2(band.Size.X, 80), PivotOffset = new Vector2(band.Size.X / 2f, 40) };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color(color, 0.94f) });
        AddChild(panel);
        // Listed so that an upgrade fades it out.
        _hud.Add(panel);
        // Moved under the top particle layer.
        MoveChild(panel, _top!.GetIndex());
        var l = CareerTheme.Text(text, CareerTheme.Display, 54, Colors.White);
        l.HorizontalAlignment = HorizontalAlignment.Center;
        l.VerticalAlignment = VerticalAlignment.Center;
        l.Size = panel.Size;
        l.PivotOffset = panel.Size / 2;
        l.AddThemeColorOverride("font_shadow_color", color.Darkened(0.35f));
        l.AddThemeConstantOverride("shadow_offset_y", 4);
        panel.AddChild(l);

        var t = panel.CreateTween();
        if (Failed)
        {
            // A lopsided drop rather than a scale-in.
            panel.Position = new Vector2(band.Position.X, -90);
            // Bounces down from y -90, then tilts slightly over 0.4 s.
            t.TweenProperty(panel, "position", new Vector2(band.Position.X, 24), 0.32)
                .SetTrans(Tween.TransitionType.Bounce).SetEase(Tween.EaseType.Out);
            t.TweenProperty(panel, "rotation", -0.03f, 0.4);
        }
        else
        {
            // The panel opens from zero height while the label shrinks from 2.2× at the same time.
            panel.Scale = new Vector2(1, 0); l.Scale = new Vector2(2.2f, 2.2f);
            t.TweenProperty(panel, "scale", Vector2.One, 0.12).SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.Out);
            t.Parallel().TweenProperty(l, "scale", Vector2.One, 0.22).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }
    }

    private void Card(string label, int value, Color color, bool big, Vector2 at, double seconds, int index)
    {
        // The card for the largest gain is taller, with a bigger number.
        var size = new Vector2(210, big ? 132 : 116);
        // Legible over its own fill - see CareerTheme.FillFor.
        var ink = CareerTheme.TextOn(color);
        // The ink is chosen first, then the fill is adjusted against it, so the text stays
        // readable.
        color = CareerTheme.FillFor(color, ink, 4.55f);
        // at is the left edge and the vertical centre.
        var card = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Size = size, Position = at - new Vector2(0, size.Y / 2), PivotOffset = size / 2 };
        const int radius = 14;
        const int border = 4;
        var box = new StyleBoxFlat { BgColor = color, BorderColor = Colors.White,
            CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius,
            BorderWidthBottom = border, BorderWidthTop = border, BorderWidthLeft = border, BorderWidthRight = border,
            ShadowColor = new Color(0, 0, 0, 0.35f), ShadowSize = 6, ShadowOffset = new Vector2(0, 5), AntiAliasing = true };
        if (CareerTheme.Skin.Skew != 0) box.Skew = new Vector2(CareerTheme.Skin.Skew, 0);
        card.AddThemeStyleboxOverride("panel", box);
        var b = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        // A negative gap tightens the label against the large number.
        b.AddThemeConstantOverride("separation", -6);
        card.AddChild(b);
        var l = CareerTheme.Text(label, CareerTheme.Label, 22, ink);
        l.HorizontalAlignment = HorizontalAlignment.Center;
        b.AddChild(l);
        // The number starts at the value's sign, ±1, and the counter below replaces it.
        var num = CareerTheme.Text(CareerTheme.Signed(System.Math.Sign(value)), CareerTheme.Display, big ? 76 : 64, ink);
        num.HorizontalAlignment = HorizontalAlignment.Center;
        b.AddChild(num);
        AddChild(card);
        MoveChild(card, _top!.GetIndex());
        _hud.Add(card);
        // Grows from 0.2× while fading in.
        card.Scale = new Vector2(0.2f, 0.2f); card.Modulate = new Color(1, 1, 1, 0);
        var t = card.CreateTween();
        t.TweenProperty(card, "scale", Vector2.One, 0.18).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        t.Parallel().TweenProperty(card, "modulate:a", 1.0, 0.1);
        // Each later card's pop sounds higher.
        CampSound.Sfx("EVT_Emote_Exclaim", 1.4f + 0.1f * index, -8, 0.05);

        // Counts up to the magnitude; the sign is applied when the text is set.
        var n = Math.Abs(value);
        var shown = 0;
        // The start is taken from the session clock, so a Hurry speeds the count while its length
        // stays fixed.
        var t0 = _time;
        _counters.Add(() =>
        {
            var f = Math.Clamp((_time - t0) / seconds, 0, 1);
            // Quadratic ease-out: with n = 12, f = 0.5 gives 12 × 0.75 = 9.
            var v = (int)Math.Round(n * (1 - Math.Pow(1 - f, 2)));
            // Updates the text, and ticks for gains, only when the shown whole number changes.
            if (v != shown)
            {
                shown = v;
                num.Text = CareerTheme.Signed(Math.Sign(value) * v);
                if (value > 0)
                    CampSound.Sfx("Select", 1f + 0.6f * (float)f + 0.08f * index, -8, 0.035);
            }
            // Returning false keeps the counter polled on the next frame.
            if (f < 1) return false;
            // The settle pop plays once, on the frame the count completes.
            var t2 = card.CreateTween();
            card.Scale = new Vector2(1.25f, 1.25f);
            t2.TweenProperty(card, "scale", Vector2.One, 0.22).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            if (value > 0)
            {
                CampSound.Sfx(big ? "DUN_Stat_Up_3" : "DUN_Stat_Up", 1f + 0.06f * index, big ? 0 : -4, 0.05);
                Burst(card.Position + size / 2, big ? 26 : 14, color, 1, over: true);
                // Only the big card adds a shake.
                if (big) _shake = Math.Max(_shake, 7);
            }
            else CampSound.Sfx("DUN_Stat_Down", 1f, -2, 0.05);
            // Returning true removes this counter from _counters.
            return true;
        });
    }

    private void Stamp()
    {
        // Adds 6 per bond training and 3 per hint to the gains. Example: 12 gained plus one of
        // each gives 21, which is great.
        var total = Total + Report.BondTrainings * 6 + Report.Hints * 3;
        string text;
        // A loafing session gets no stamp at all.
        if (Report.Loafed) text = "";
        else if (total >= 30) text = GameText.Get("camp.stage.stamp.amazing");
        else if (total >= 18) text = GameText.Get("camp.stage.stamp.great");
        else text = GameText.Get("camp.stage.stamp.good");
        if (text == "") return;
        // The same 30 and 18 thresholds pick the colour, size and sounds.
        var color = total >= 30 ? new Color("ff4f8b") : total >= 18 ? new Color("ff8a1f") : new Color("2fa4ff");
        color = CareerTheme.FillFor(color, Colors.White, 3.1f);
        var l = CareerTheme.Text(text, CareerTheme.Display, total >= 30 ? 112 : 96, Colors.White);
        l.AddThemeColorOverride("font_outline_color", color);
        l.AddThemeConstantOverride("outline_size", 22);
        l.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.35f));
        l.AddThemeConstantOverride("shadow_offset_y", 8);
        l.HorizontalAlignment = HorizontalAlignment.Center;
        // Centred: (1280 - 700) / 2 = 290, at y 140.
        l.Size = new Vector2(700, 140); l.Position = new Vector2((1280 - 700) / 2, 140);
        l.PivotOffset = l.Size / 2; l.Rotation = -0.12f;
        // Starts at 3× and invisible, then slams down to 1× in 0.16 s.
        l.Scale = new Vector2(3, 3); l.Modulate = new Color(1, 1, 1, 0);
        AddChild(l);
        MoveChild(l, _top!.GetIndex());
        _hud.Add(l);
        var t = l.CreateTween();
        t.TweenProperty(l, "scale", Vector2.One, 0.16).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        t.Parallel().TweenProperty(l, "modulate:a", 1.0, 0.1);
        // The shake, burst and sounds wait for the slam to land.
        t.TweenCallback(Callable.From(() =>
        {
            _shake = Math.Max(_shake, total >= 30 ? 14 : 9);
            Burst(new Vector2(640, 210), total >= 30 ? 60 : 30, color, 2, over: true);
            if (total >= 30) { CampSound.Fanfare("RankUp", -2); CampSound.Sfx("EVT_EP_Party_Poppers", 1f, -4, 0.03); }
            else CampSound.Sfx("EVT_Minigame_Correct", 1f, -2, 0.03);
            if (total >= 18) CampSound.Sfx("EVT_Applause_Cheer", 1f, -12, 0.03);
        }));
        // Then grows slowly to 1.06× over 0.5 s.
        t.TweenProperty(l, "scale", new Vector2(1.06f, 1.06f), 0.5);
    }

    private void Pop(string text, Vector2 at, Color color, int size)
    {
        var outline = new Color("1f2a44");
        // Picks an ink readable on the colour with the dark outline as a fallback, at a 4.5 ratio.
        var ink = CareerTheme.LegibleOn(color, 4.5f, false, new[] { outline });
        var l = CareerTheme.Text(text, CareerTheme.Display, size, ink);
        l.AddThemeColorOverride("font_outline_color", outline);
        // The outline grows with size but is never thinner than 6.
        l.AddThemeConstantOverride("outline_size", Math.Max(6, size / 6));
        // Rises 20 px into place, then drifts 14 px up for at least 0.3 s.
        l.Position = at + new Vector2(0, 20); l.Modulate = new Color(1, 1, 1, 0);
        AddChild(l);
        MoveChild(l, _top!.GetIndex());
        _hud.Add(l);
        var t = l.CreateTween();
        t.TweenProperty(l, "modulate:a", 1.0, 0.1);
        t.Parallel().TweenProperty(l, "position", at, 0.26).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        t.TweenProperty(l, "position", at + new Vector2(0, -14), Math.Max(0.3, Seconds * 0.35));
    }

    private void Flash(Color c, double seconds)
    {
        // Added last, so the flash covers everything already on stage.
        var f = CampLayout.Bleed(new ColorRect { Color = c, MouseFilter = MouseFilterEnum.Ignore });
        AddChild(f);
        var t = f.CreateTween();
        t.TweenProperty(f, "color:a", 0.0, seconds);
        // Frees itself once the flash has faded.
        t.TweenCallback(Callable.From(f.QueueFree));
    }

    private void Finish()
    {
        // Both a Finish cue and the fallback in _Process can reach here.
        if (_done) return;
        _done = true;
        // Done fires before the fade-out, not after the node is freed.
        Done?.Invoke();
        var t = CreateTween();
        t.TweenProperty(this, "modulate:a", 0.0, 0.25);
        t.TweenCallback(Callable.From(QueueFree));
    }

    // ---- particles ----------------------------------------------------------

    private sealed class Bit
    {
        /// <summary>
        /// Kind selects the shape in DrawBits, and Over picks the layer. Drag multiplies the
        /// velocity once per frame; Gravity adds px per second squared.
        /// </summary>
        public Vector2 At, V; public float Size, Spin, Life, Age, Gravity = 0, Drag = 0.94f;
        public Color Color; public int Kind; public bool Over;
    }

    internal void Puff(Vector2 feet, int n = 3)
    {
        // Feet are world coordinates, converted so particles live in screen space.
        var at = ToScreen(feet);
        // Dust drifts up with drag 0.9 and lives half a second.
        for (var i = 0; i < n; i++) _bits.Add(new Bit { At = at + new Vector2(_rng.RandfRange(-30, 30), _rng.RandfRange(-6, 4)),
            V = new Vector2(_rng.RandfRange(-90, 90), _rng.RandfRange(-60, -20)), Size = _rng.RandfRange(8, 16), Life = 0.5f, Color = new Color(0.95f, 0.9f, 0.8f, 0.8f), Kind = 0, Drag = 0.9f });
    }

    internal void Splash(Vector2 feet, int n)
    {
        var at = ToScreen(feet);
        // Drops are thrown upward and fall back under gravity 1300.
        for (var i = 0; i < n; i++) _bits.Add(new Bit { At = at + new Vector2(_rng.RandfRange(-26, 26), -4),
            V = new Vector2(_rng.RandfRange(-140, 140), _rng.RandfRange(-420, -200)), Size = _rng.RandfRange(6, 11), Life = 0.7f, Color = new Color(0.85f, 0.95f, 1f, 0.95f), Kind = 3, Gravity = 1300, Over = true });
        _bits.Add(new Bit { At = at, Size = 30, Life = 0.5f, Color = new Color(1, 1, 1, 0.8f), Kind = 7 });  // spreading ring
    }

    internal void Drop(CampMon m)
    {
        // Starts beside the head and arcs right under gravity 600.
        var at = Head(m) + new Vector2(m.Height * 0.3f, 30);
        _bits.Add(new Bit { At = at, V = new Vector2(60, -80), Size = 9, Life = 0.6f, Color = new Color("8fd3ff"), Kind = 3, Over = true, Gravity = 600 });
    }

    internal void Burst(Vector2 at, int n, Color color, int kind = 0, bool over = false)
    {
        for (var i = 0; i < n; i++)
        {
            // A random direction and a speed of 160 to 520 px/s send bits out evenly in every
            // direction.
            var a = _rng.RandfRange(0, Mathf.Tau);
            var s = _rng.RandfRange(160, 520);
            // Kind 2 cycles accent, white and the given colour; other kinds lighten the given
            // colour at random.
            var c = kind == 2 && i % 3 == 0 ? CareerTheme.Accent : kind == 2 && i % 3 == 1 ? Colors.White : color.Lightened(_rng.RandfRange(0, 0.4f));
            _bits.Add(new Bit { At = at, V = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * s, Size = _rng.RandfRange(7, 14), Spin = _rng.RandfRange(-8, 8), Life = _rng.RandfRange(0.5f, 0.9f), Color = c, Kind = kind, Over = over, Gravity = kind == 2 ? 600 : 0 });
        }
    }

    internal void Shards(Vector2 at, int n, Color? color = null)
    {
        // A grey default when no colour is given.
        var c0 = color ?? new Color("b9bbc6");
        for (var i = 0; i < n; i++) _bits.Add(new Bit { At = at + new Vector2(_rng.RandfRange(-30, 30), _rng.RandfRange(-20, 10)),
            V = new Vector2(_rng.RandfRange(-380, 380), _rng.RandfRange(-520, -160)), Size = _rng.RandfRange(6, 13), Spin = _rng.RandfRange(-10, 10), Life = _rng.RandfRange(0.6f, 1.0f), Color = c0.Darkened(_rng.RandfRange(0, 0.3f)), Kind = 8, Gravity = 1400, Drag = 0.98f, Over = true });
    }

    internal void Aura(CampMon m, Color color)
    {
        var at = ToScreen(m.Position);
        // Twelve motes rise over the Pokémon's height, above a flat ring at its feet.
        for (var i = 0; i < 12; i++) _bits.Add(new Bit { At = at + new Vector2(_rng.RandfRange(-40, 40), _rng.RandfRange(-m.Height, 0)),
            V = new Vector2(0, _rng.RandfRange(-160, -80)), Size = _rng.RandfRange(4, 8), Life = 0.6f, Color = color.Lightened(0.3f), Kind = 4, Drag = 0.99f, Over = true });
        _bits.Add(new Bit { At = at - new Vector2(0, 4), Size = 40, Life = 0.45f, Color = color, Kind = 7 });
    }

    private void TypeBurst(CampMon m, int beat)
    {
        var type = TypeOf(m);
        var color = CareerTheme.TypeColor(type);
        // Centred a little above the middle of the body, allowing for Lift.
        var at = ToScreen(m.Position) - new Vector2(0, m.Height * 0.55f + m.Lift);
        // Beat 1 gives 7 bits and beat 2 gives 9.
        var n = 5 + beat * 2;
        for (var i = 0; i < n; i++)
        {
            var a = _rng.RandfRange(0, Mathf.Tau);
            var bit = new Bit { At = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 18, Size = _rng.RandfRange(5, 9),
                Life = _rng.RandfRange(0.45f, 0.8f), Color = color.Lightened(0.15f), Over = true };
            switch (type)
            {
                case "fire": bit.Kind = 4; bit.V = new Vector2(_rng.RandfRange(-60, 60), _rng.RandfRange(-260, -120));
                    bit.Color = new Color(1, _rng.RandfRange(0.4f, 0.8f), 0.2f); bit.Drag = 0.97f; break;
                case "water" or "ice": bit.Kind = 3; bit.V = new Vector2(_rng.RandfRange(-160, 160), _rng.RandfRange(-300, -120)); bit.Gravity = 1000; break;
                case "electric": bit.Kind = 6; bit.V = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * _rng.RandfRange(140, 260); bit.Color = new Color("ffe94a"); bit.Life = 0.3f; break;
                case "grass" or "bug": bit.Kind = 5; bit.V = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * _rng.RandfRange(80, 200); bit.Spin = _rng.RandfRange(-8, 8); bit.Gravity = 160; break;
                // Only the first three rings are kept, at sizes 20, 26 and 32; continue skips
                // adding the rest.
                case "fairy" or "ghost" or "psychic" or "dragon": bit.Kind = 7; bit.At = at; bit.Size = 20 + i * 6; bit.Life = 0.5f + i * 0.04f;
                    if (i > 2) continue; break;
                case "rock" or "steel" or "ground": bit.Kind = 8; bit.V = new Vector2(_rng.RandfRange(-200, 200), _rng.RandfRange(-320, -140)); bit.Gravity = 1200; bit.Spin = _rng.RandfRange(-10, 10); break;
                // Any other type, "normal" included, sends out twinkles.
                default: bit.Kind = 1; bit.V = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * _rng.RandfRange(120, 240); break;
            }
            _bits.Add(bit);
        }
    }

    // ---- input / spin-up ----------------------------------------------------

    public override void _GuiInput(InputEvent e)
    {
        // A press or touch on the stage hurries it; a release does nothing.
        if (e is InputEventMouseButton { Pressed: true } or InputEventScreenTouch { Pressed: true }) Hurry();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only events that Controls.Accept approves hurry the session, and those are then marked
        // handled.
        if (!Controls.Accept(e)) return;
        Hurry();
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Speeds the session up threefold.</summary>
    private void Hurry() => _speed = 3;

    public override void _Process(double delta)
    {
        _time += delta * _speed;

        // the ground scrolls at the run pace
        ScrollStep = (float)(delta * _speed * _run * 80 * 3);
        // 80 × 3 px per second at full pace: at 60 fps with _run 1 that is 4 px per frame, tripled
        // after a Hurry.
        _scroll += ScrollStep;
        // The piece runs on the scaled time as well.
        _piece.Process((float)(delta * _speed));

        // Runs backwards so removal is safe. Entries an action adds go on the end, beyond the
        // index, and wait for a later frame.
        for (var i = _later.Count - 1; i >= 0; i--)
            if (_later[i].At <= _time) { var f = _later[i].A; _later.RemoveAt(i); f(); }

        // streak lines along the run, scrolling with it
        _lines += delta * _speed * _run * 900;
        while (_cue < _cues.Count && _cues[_cue].At <= _time) _cues[_cue++].A();
        // Stat counters return false while still counting.
        for (var i = _counters.Count - 1; i >= 0; i--) if (_counters[i]()) _counters.RemoveAt(i);
        // Ends the session on the frame the last cue has run, if no Finish cue has already ended
        // it.
        if (_cue >= _cues.Count && !_done) Finish();

        // Decays on real time: a shake of 12 dies out in 0.3 s.
        _shake = Mathf.MoveToward(_shake, 0, (float)delta * 40);
        // Whole-pixel offset, so a shake does not put the Pokémon on half pixels.
        var quake = _shake > 0.1f ? new Vector2(_rng.RandfRange(-1f, 1f), _rng.RandfRange(-1f, 1f)) * _shake : Vector2.Zero;
        // Replaces the starting position set in _Ready, and snaps the shake offset to the pixel
        // grid.
        _world!.Position = StagePixels.Corner + StagePixels.Grid(quake);
        _front!.Position = _world.Position;

        // Particles age and move on real time, unaffected by a Hurry.
        var d = (float)delta;
        for (var i = _bits.Count - 1; i >= 0; i--)
        {
            var b = _bits[i]; b.Age += d;
            if (b.Age >= b.Life) { _bits.RemoveAt(i); continue; }
            // A simple per-frame step: move, apply drag, then add gravity.
            b.At += b.V * d; b.V *= b.Drag; b.V += new Vector2(0, b.Gravity * d);
        }
        // The stage, _top and _front each redraw every frame.
        QueueRedraw();
        _top!.QueueRedraw();
        _front.QueueRedraw();
    }

    public override void _Draw()
    {
        // Nothing is drawn until _ready has loaded the ground.
        if (_ground == null) return;
        var s = 3;
        // The picture is drawn at 3×, like the sprites.
        var size = _ground.GetSize() * s;
        var origin = _world!.Position;
        var imageTopLeft = origin - CampLayout.Margin(_ground, CampLayout.StagePicture) * s;
        var view = CampLayout.ScreenIn(this);

        // The ground loops only on a running stage with a good, non-loafing session; otherwise the
        // picture stays still.
        if (Stage.Runs && !Failed && !Report.Loafed)
        {
            var shown = (float)(ScrollShown % size.X);
            // Steps back to the first tile at or left of the view edge. Example: size 960, image
            // left 0, scroll 100, view left 0 gives x = -100, and tiles repeat at 860 and beyond.
            var x = imageTopLeft.X - shown - Mathf.Ceil((imageTopLeft.X - shown - view.Position.X) / size.X) * size.X;
            while (x < view.End.X)
            {
                DrawTextureRect(_ground, new Rect2(new Vector2(x, imageTopLeft.Y), size), false);
                x += size.X;
            }
            var air = StagePixels.Pen(this, StagePixels.Corner);
            var width = view.Size.X + 420;
            // Six lines at y 200 to 550, fading with the pace, and hidden below 0.05.
            for (var i = 0; _run > 0.05f && i < 6; i++)
            {
                float ly = 200 + i * 70;
                // Each line wraps over the view width plus 420, offset by 397 px so they stagger.
                var lx = view.End.X + 120 - (float)((_lines + i * 397) % width);
                StagePixels.Streak(air, new Vector2(lx, ly), 120, 3, new Color(1, 1, 1, 0.35f * _run));
            }
        }
        else DrawTextureRect(_ground, new Rect2(imageTopLeft, size), false);

        if (Stage.Falls)
        {
            // Falling water: a pool with streaks running down it and a foam oval at its foot.
            var air = StagePixels.Flat(StagePixels.Pen(this, origin));
            // The pool's art spot, 60 × 56 at (186,0), scaled by 3.
            var pool = new Rect2(origin + new Vector2(186, 0) * s, new Vector2(60, 56) * s);
            // Grows the pool up to the top of the view, snapped to 3 px, when the view reaches
            // above it.
            if (view.Position.Y < pool.Position.Y)
                pool = pool.Expand(new Vector2(pool.Position.X, Mathf.Floor(view.Position.Y / s) * s));
            DrawRect(pool, new Color("7cc8ff"));
            for (var i = 0; i < 9; i++)
            {
                // Nine streaks across the pool; each wraps its fall within the pool height at 260
                // px per session second.
                var x = pool.Position.X + 8 + i * (pool.Size.X - 16) / 8;
                var fall = (float)((_time * 260 + i * 37) % pool.Size.Y);
                StagePixels.Stroke(air, new Vector2(x, pool.Position.Y + fall), new Vector2(x, pool.Position.Y + Math.Min(pool.Size.Y, fall + 30) - 1), new Color(1, 1, 1, 0.8f), 4f);
            }
            // A foam oval at the foot whose height wobbles.
            air.Oval(new Vector2(pool.GetCenter().X, pool.End.Y),
                new Vector2(pool.Size.X * 0.62f, 12 + 3 * Mathf.Sin(StagePixels.Step(_time) * 9)), new Color(1, 1, 1, 0.85f));
        }

        // The piece's back layer in world space, then the particles that sit under the HUD.
        DrawSetTransform(origin, 0, null);
        // The back layer is drawn in world space, then the transform is reset for the particles.
        _piece.DrawBack(this);
        DrawSetTransform(Vector2.Zero);
        // Drawn by the Control itself, so these particles sit under its children, the Pokémon
        // included.
        DrawBits(this, over: false);
    }

    private void DrawBits(CanvasItem on, bool over)
    {
        var pen = StagePixels.Pen(on, StagePixels.Corner);
        foreach (var b in _bits)
        {
            if (b.Over != over) continue;
            var f = StagePixels.Step(b.Age);
            // a goes from 1 down to 0 over the particle's life.
            var a = 1 - f / b.Life;
            // Fully opaque while a is at least 0.625, then fades out.
            var c = new Color(b.Color, b.Color.A * Math.Min(1, a * 1.6f));
            switch (b.Kind)
            {
                case 0:  // drifting dust
                    pen.Disc(b.At, b.Size * (1.4f - 0.6f * a), new Color(c, c.A * 0.7f)); break;
                case 1:  // 4-point twinkle
                    StagePixels.Twinkle(pen, b.At, (b.Size * a + 1f) * 1.6f, c.A >= 0.5f ? new Color(c, 1) : c); break;
                case 2:  // wood chip
                    var rot = b.Spin * f;
                    // The chip flattens as it turns, but never below 0.15 of its size.
                    StagePixels.Chip(pen, b.At, b.Size, b.Size * Mathf.Max(0.15f, 0.5f * Mathf.Abs(Mathf.Cos(rot * 2))), rot, c);
                    break;
                case 3:  // water / sweat drop
                    StagePixels.Tear(pen, b.At, b.Size, c); break;
                case 4:  // flame: a soft glow around a core
                    pen.Disc(b.At, b.Size * (0.6f + 0.6f * a) * 1.8f, new Color(c, c.A * 0.25f));
                    pen.Disc(b.At, b.Size * (0.4f + 0.6f * a), c); break;
                case 5:  // leaf
                    StagePixels.Leaf(pen, b.At, b.Spin * f, b.Size, b.Size * 0.45f, c); break;
                case 6:  // spark
                    // A zigzag along the spark's direction of travel, twice its size on each side.
                    var u = b.V.Normalized() * b.Size * 2;
                    StagePixels.Strokes(pen, new[] { b.At - u, b.At - u * 0.3f + new Vector2(-u.Y, u.X) * 0.35f,
                        b.At + u * 0.3f - new Vector2(-u.Y, u.X) * 0.35f, b.At + u }, c, 3f, closed: false); break;
                case 7:  // ring
                    // Grows from its size to twice that as a falls, squashed flat, with the line
                    // thinning.
                    var ring = b.Size * (2 - a);
                    pen.Ring(b.At, new Vector2(ring, ring * 0.4f), c, StagePixels.Px(pen, 2 + 4 * a));
                    break;
                case 8: StagePixels.Chip(pen, b.At, b.Size * 1.7f, b.Size * 1.2f, b.Spin * f, c, broken: true); break;  // rubble
            }
        }
    }
}
