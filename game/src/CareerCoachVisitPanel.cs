namespace TorsaTec.Game;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Career;
using Godot;
using Sim;

/// <summary>
/// WHO TRAINED YOU ON THE DAY. One row per methods coach, the lessons they
/// landed beside them. It runs on a clock like <see cref="CareerAnnouncePanel"/>:
/// a row lands, a beat, the next, a beat, until every coach has had their say.
///
/// It has no outcome to weigh and never holds the player: a tap shows the
/// whole room at once, and a tap after that closes it.
/// </summary>
public partial class CareerCoachVisitPanel : CareerMoment
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>PLAYTEST-COACH-VISIT: the rhythm's speed dial, 1 is normal.</summary>
    public double Pace = 1;

    /// <summary>The day's visit report.</summary>
    public CoachVisitReport Visit;

    private readonly List<Control> _rows = [];
    private double _clock;
    private int _shown;
    private double _closeIn = -1;

    /// <summary>Every row has landed. The room has no button of its own: a tap
    /// closes it.</summary>
    public bool Done { get; private set; }

    protected override float Width => Wide(820f);

    /// <summary>The pause before each row reads.</summary>
    private double Step => Math.Clamp(Pace, .2, 1.4) * .28;

    protected override void Build(VBoxContainer col)
    {
        // Pass lets a tap on the window reach this panel's _GuiInput instead of being stopped at
        // the window.
        Window.MouseFilter = Control.MouseFilterEnum.Pass;
        col.AddThemeConstantOverride("separation", CareerTheme.OnPhone(10, 8));

        BoxContainer head = Box(true, 14);
        col.AddChild(head);
        PanelContainer chip = CareerTheme.Chip(GameText.Get("setup.screen.coaches.caption"), CareerCoachLook.Pink, 16, Colors.White);
        chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        head.AddChild(chip);
        BoxContainer title = Box(false, -2);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(title);
        Label heading = CareerTheme.Text(GameText.Get("flow.coach-visit.title"), CareerTheme.Display, 34);
        heading.ClipText = true;
        title.AddChild(heading);
        title.AddChild(CareerTheme.Text(
            GameText.Format("flow.coach-visit.sub", new KeywordArgs().Set("date", Run.Date(Visit.Turn).ToUpperInvariant())),
            CareerTheme.Label, 15, CareerTheme.Muted));

        // One row per methods coach that spoke. Built hidden: the clock reveals
        // them one by one.
        BoxContainer rows = Box(false, CareerTheme.OnPhone(8, 6));
        col.AddChild(rows);
        foreach (CoachMember coach in CoachLift.MembersOf(Run.Coaches))
        {
            // Lines are matched to coaches by Place, and coaches with no lines get no row, so
            // _rows holds only coaches who spoke, in roster order.
            List<CoachVisitLine> said = Visit.Lines.Where(l => l.Member.Place == coach.Place).ToList();
            if (said.Count == 0) continue;
            Control row = MemberRow(coach, said);
            // Rows start transparent so the clock in _Process can reveal them one at a time.
            row.Modulate = new Color(1, 1, 1, 0);
            rows.AddChild(row);
            _rows.Add(row);
        }
        if (_rows.Count == 0)
            rows.AddChild(Para(GameText.Get("flow.coach-visit.nothing"), CareerTheme.LabelSemi, 18, CareerTheme.Muted));

        // What the day made of it: the stat gains, and the lessons that were
        // steps.
        StatBlock g = Visit.Stats;
        // This is the sum across all five stats, so a gain in one stat can be offset by a loss in
        // another; the label only shows when the net is above zero.
        int gained = g.Speed + g.Stamina + g.Power + g.Guts + g.Focus;
        BoxContainer summary = Box(true, 10);
        col.AddChild(summary);
        if (gained > 0)
        {
            Label stats = CareerTheme.Text(
                GameText.Format("flow.coach-visit.stats", new KeywordArgs().Set("n", gained.ToString(Inv))),
                CareerTheme.Data, 20, CareerTheme.Readable(CareerTheme.Good));
            stats.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            summary.AddChild(stats);
        }
        int steps = Visit.Lines.Count(l => l.Landed.Kind == CoachLessonKind.Aptitude);
        if (steps > 0)
        {
            Label bounty = CareerTheme.Text(GameText.Format("flow.coach-visit.steps", steps), CareerTheme.Data, 20,
                CareerTheme.Readable(CareerCoachLook.Pink));
            bounty.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            summary.AddChild(bounty);
        }
        int? next = Run.NextCoachVisit;
        Label upcoming = CareerTheme.Text(
            next is int at && at != Visit.Turn
                ? GameText.Format("flow.coach-visit.next", new KeywordArgs().Set("date", Run.Date(at)))
                : GameText.Get("flow.coach-visit.last"),
            CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        upcoming.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        upcoming.HorizontalAlignment = HorizontalAlignment.Right;
        upcoming.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        summary.AddChild(upcoming);

        // With no rows there is nothing to reveal, so the first tap closes the panel.
        if (_rows.Count == 0) Done = true;

        CareerRankLook.TapAll(col);
    }

    /// <summary>A methods coach, their face and the lessons they landed. A mentor
    /// is labelled by whom it mentors, the others by their coach number.</summary>
    private Control MemberRow(CoachMember coach, List<CoachVisitLine> lines)
    {
        BoxContainer row = Box(true, 10);
        Species sp = Run.Pack.FindSpecies(coach.Card.Species);
        CareerWildFace face = new()
        {
            Portrait = sp == null ? null : CareerArt.Portrait(sp, coach.Card.Shiny),
            Frame = sp == null ? CareerTheme.Muted : CareerTheme.TypeColor(sp.Types[0]),
            Shiny = coach.Card.Shiny,
            Face = CareerTheme.OnPhone(48, 40),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        row.AddChild(face);
        BoxContainer who = Box(false, 0);
        who.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(170, 150), 0);
        who.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(who);
        BoxContainer name = Box(true, 6);
        who.AddChild(name);
        Label nameLabel = CareerTheme.Text(CareerCoachLook.Name(Run.Pack, coach.Card.Species).ToUpperInvariant(),
            CareerTheme.Label, 17);
        nameLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        name.AddChild(nameLabel);
        CoachChemistry chemistry = Run.Chemistry.FirstOrDefault(c => c.Place == coach.Place);
        if (chemistry != null)
            name.AddChild(CareerChemistryLook.Chip(Run.Content, GameText.Name(Run.Species), chemistry, coach.Mentor, 13, false));
        who.AddChild(CareerTheme.Text(coach.Mentor
            ? GameText.Format("flow.coach-visit.mentor-of", new KeywordArgs().Set("name", CareerCoachLook.Name(Run.Pack, coach.Of.Species).ToUpperInvariant()))
            : GameText.Format("coach.picker.coach-n", new KeywordArgs().Set("n", (coach.Place / 3 + 1).ToString(Inv))),
            CareerTheme.Label, 13, CareerTheme.Muted));

        HFlowContainer notes = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        notes.AddThemeConstantOverride("h_separation", 6);
        notes.AddThemeConstantOverride("v_separation", 4);
        row.AddChild(notes);
        foreach (CoachVisitLine l in lines) notes.AddChild(LessonChip(l));
        return row;
    }

    /// <summary>One lesson, as the chip a landed lesson wears.</summary>
    private Control LessonChip(CoachVisitLine l) =>
        CareerSparkLook.Landed(Run, l.Landed, 15);

    public override void _Process(double delta)
    {
        _clock += delta;
        while (_shown < _rows.Count && _clock >= Step * (_shown + 1)) Pop(_rows[_shown++]);
        // Once the clock has landed the last row, ShowAll only sets Done; it skips no rows because
        // _shown already equals the count. An empty room is marked Done in Build instead, which is
        // why the count check is here.
        if (!Done && _shown >= _rows.Count && _rows.Count > 0) ShowAll();
        // _closeIn starts at -1 and nothing shown sets it, so this countdown only runs once some
        // other path gives it a positive value, and it only counts down while the panel is
        // interactive.
        if (_closeIn <= 0 || !Interactive) return;
        _closeIn -= delta;
        if (_closeIn <= 0) Close();
    }

    private static void Pop(Control row)
    {
        // Restarts from invisible and 18px to the right, then slides back to the starting x while
        // fading in; the fade ends before the slide so the Back easing overshoot reads on a row
        // that is already visible.
        row.Modulate = new Color(1, 1, 1, 0);
        row.Position += new Vector2(18, 0);
        Tween t = row.CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Back);
        t.TweenProperty(row, "modulate:a", 1.0, .18);
        t.TweenProperty(row, "position:x", row.Position.X - 18, .25);
    }

    /// <summary>The whole room at once: a tap that comes early, or the clock
    /// running out of rows.</summary>
    private void ShowAll()
    {
        // Rows still due to the clock snap straight to full alpha with no tween; rows already
        // popped keep their running tweens.
        foreach (Control row in _rows.Skip(_shown)) row.Modulate = Colors.White;
        // Moving _shown to the end stops the clock from popping these rows again on a later frame.
        _shown = _rows.Count;
        Done = true;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (!Interactive || e is not InputEventMouseButton { Pressed: true }) return;
        // The first tap only reveals and the second closes, so one quick tap never skips the room
        // unseen.
        if (Done) Close();
        else ShowAll();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Interactive || !(Controls.Accept(e) || Controls.Back(e))) return;
        // Accept and Back are consumed here so they do not also reach panels underneath.
        GetViewport().SetInputAsHandled();
        if (Done) Close();
        else ShowAll();
    }
}
