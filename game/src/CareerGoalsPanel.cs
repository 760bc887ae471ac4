using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

public partial class CareerGoalsPanel : CareerMoment {
  // The demo's own finger (CareerFinger); the real cursor doesn't move under
  // synthetic input.
  CareerFinger _finger;
  // The shot the tour wants next; the viewport clears it once taken.
  public string PendingShot;
  // Back, kept so the tour can click it.
  Button _back;
  // Own-goal cards, in reading order, as their band lays them out. The demo
  // clicks one and reads what it says; the order is the calendar's, not the
  // run's transcript.
  readonly List<(CalendarRace, Control)> _own = [];

  protected override float Width => Math.Min(GetViewportRect().Size.X - 32,
    CareerTheme.OnPhone(1240f, 1520f));

  protected override void Build(VBoxContainer col) {
    ZIndex = 10;
    col.AddThemeConstantOverride("separation", CareerTheme.OnPhone(10, 8));
    var goals = Run.Content.Scenario.Goals.ToList();
    // Counts the player's own goals; at zero the header shows only the plain race count.
    int own = goals.Count(g => g.Own != null);
    var header = Box(true, 14);
    col.AddChild(header);
    header.AddChild(CareerTheme.Text(GameText.Get("career.screen.goals"),
      CareerTheme.Display, 32));
    string count = GameText.Format("flow.goals.count", goals.Count);
    string label = own > 0
      ? GameText.Format("flow.goals.count-own",
          new KeywordArgs()
            .Set("goals", count, Tone.Plain)
            .Set("own", GameText.Format("flow.goals.own", own,
              new KeywordArgs().Set("racer", GameText.Name(Run.Species),
                Tone.Plain)), Tone.Plain))
      : count;
    var head = CareerTheme.Text(label, CareerTheme.LabelSemi, 16,
      CareerTheme.Muted);
    // Ellipsized rather than wrapped, so the header's height doesn't change.
    head.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
    head.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    head.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
    head.ClipText = true;
    header.AddChild(head);
    _back = new Button {
      Text = GameText.Get("calendar.back"),
      FocusMode = Control.FocusModeEnum.None,
      TooltipText = GameText.Get("calendar.back-tip"),
      CustomMinimumSize = new Vector2(CareerTheme.OnPhone(130, 170),
        CareerTheme.Phone ? Mathf.Ceil(CareerTheme.TapFloor * 44 / 44) : 48),
    };
    _back.Pressed += Close;
    header.AddChild(_back);
    // Full viewport height, so the card does not jump when it scrolls to
    // where the goal is.
    Window.CustomMinimumSize = new Vector2(Width,
      GetViewportRect().Size.Y - CareerTheme.OnPhone(28, 24));
    var scroll = new ScrollContainer {
      SizeFlagsVertical = Control.SizeFlags.ExpandFill,
      HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
    };
    col.AddChild(scroll);
    // Distinct years in ascending order, so bands read down the first column and then the second.
    var years = goals.Select(g => Run.Content.YearOf(g.Turn)).Distinct()
      .OrderBy(y => y).ToArray();
    // The calendar is taller than the screen, so the years share the width:
    // two columns of whole bands, reading down one and then the other.
    var year = Box(true, CareerTheme.OnPhone(18, 22));
    year.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    scroll.AddChild(year);
    for (int c = 0; c < 2; c++) {
      var pick = Box(false, 6);
      pick.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
      year.AddChild(pick);
      // The first column takes the larger half when the count is odd: five years split three and
      // two. The second column's Take may ask for more than remain, which Skip leaves harmless.
      foreach (var y in years.Skip(c == 0 ? 0 : (years.Length + 1) / 2)
          .Take(c == 0 ? (years.Length + 1) / 2 : years.Length)) {
        // Each year opens with its band, which leads straight into its rows.
        pick.AddChild(YearBand(y));
        foreach (var g in goals.Where(g =>
            Run.Content.YearOf(g.Turn) == y)) pick.AddChild(Row(g));
      }
    }
  }

  /// <summary>The year header the calendar wanted locally: its accent, its
  /// own screen's size, and a rule under it in the scheme's frame tone
  /// rather than a fixed dark.</summary>
  Control YearBand(int year) {
    var band = Box(true, 10);
    band.AddChild(CareerTheme.Text(year < Run.Content.Rules.Years.Length
      ? GameText.Format("camp.hud.year",
          new KeywordArgs().Set("year",
            Run.Content.YearName(year).ToUpperInvariant(), Tone.Plain))
      : Run.Content.YearName(year).ToUpperInvariant(),
      CareerTheme.Display, 20,
      CareerTheme.Readable(CareerTheme.Accent)));
    band.AddChild(new ColorRect {
      Color = CareerTheme.FrameMid,
      CustomMinimumSize = new Vector2(0, 2),
      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
      SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
      MouseFilter = Control.MouseFilterEnum.Ignore,
    });
    return band;
  }

  Control Row(CalendarRace g) {
    bool own = g.Own != null;
    var color = CareerOwnGoalLook.Color(Run, g);
    var shell = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
    // Both fills are faint: the plain one the shared row tone, the own-goal
    // one a mix toward its own color.
    var fill = !own
      ? CareerTheme.Inset with { A = CareerTheme.Skin.Light ? 0.75f : 0.6f }
      : CareerTheme.WindowFill.Lerp(color, CareerTheme.Skin.Light ? 0.14f : 0.12f);
    // Flat, so the edge bar can carry its radius: a corner with two radii
    // leaves a wedge of flat bar past the rounded fill, which reads as the
    // rail sticking out past the card.
    var box = CareerTheme.Box(fill, own ? color : null, 10, 5,
      radius: Math.Max(4, CareerTheme.Skin.Radius - 4));
    // Only own goals get the wide left edge, which carries the goal's color as a rail.
    if (own) box.BorderWidthLeft = 10;
    shell.AddThemeStyleboxOverride("panel", box);
    // A goal that lapsed without a record is dimmed; one that was run shows
    // its result instead.
    var ran = Run.State.Races.LastOrDefault(r => r.Turn == g.Turn && r.Key == g.Key);
    // A goal with no recorded run is dimmed once the run has ended or its turn has passed; a goal
    // still ahead keeps full strength.
    if (ran == null && (Run.IsOver || g.Turn < Run.State.Turn))
      shell.Modulate = new Color(1, 1, 1, 0.5f);
    var row = Box(true, 10);
    shell.AddChild(row);
    var when = Box(false, 0);
    when.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(104, 118), 0);
    when.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
    row.AddChild(when);
    when.AddChild(CareerTheme.Text(CareerScreenWords.Short(Run.Content, g.Turn),
      CareerTheme.Label, 15));
    when.AddChild(CareerTheme.Text(
      GameText.Format("calendar.turn",
        new KeywordArgs().Set("turn", g.Turn.ToString(), Tone.Plain)),
      CareerTheme.DataMedium, 13, CareerTheme.Muted));
    var what = Box(false, 0);
    what.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    row.AddChild(what);
    // The title and the own-goal badge share a row, above the venue and the
    // reason.
    var head = Box(true, 8);
    what.AddChild(head);
    var title = CareerTheme.Text(CareerShown.Shown(g), CareerTheme.Label, 18);
    title.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
    head.AddChild(title);
    if (own) head.AddChild(CareerOwnGoalLook.Chip(Run, g, false, 13, 7));
    head.AddChild(new Control { MouseFilter = Control.MouseFilterEnum.Ignore,
      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
    var title2 = Run.Content.PackFor(Run.Pack).GetCourse(g.Course);
    var course = CareerTheme.Text(Run.Content.Venue(title2).Label,
      CareerTheme.LabelSemi, 14, CareerTheme.Muted);
    course.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
    course.ClipText = true;
    what.AddChild(course);
    if (own) {
      var reason = CareerTheme.Text(CareerOwnGoalLook.Reason(Run, g),
        CareerTheme.LabelSemi, 14, CareerTheme.Readable(color));
      reason.AutowrapMode = TextServer.AutowrapMode.WordSmart;
      reason.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
      what.AddChild(reason);
    }
    var verdict = Box(true, 6);
    verdict.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
    row.AddChild(verdict);
    verdict.AddChild(CareerTheme.Chip(g.NeedText.ToUpperInvariant(),
      CareerTheme.Gem, 13));
    // A run goal shows its placing, in the good tone when it clears the requirement and as a
    // missed placing in the bad tone otherwise. An unrun goal gets a chip only when it is the next
    // goal, matched on both turn and key, and it reads as today when that turn is the current one.
    PanelContainer result = ran is { } rr
      ? CareerTheme.Chip(g.Clears(rr.Placing)
          ? GameText.Ordinal(rr.Placing).ToUpperInvariant()
          : GameText.Format("flow.goals.missed",
              new KeywordArgs().Set("place",
                GameText.Ordinal(rr.Placing).ToUpperInvariant(), Tone.Plain)),
          g.Clears(rr.Placing) ? CareerTheme.Good : CareerTheme.Bad, 13)
      : Run.NextGoal is { } next && next.Turn == g.Turn &&
          next.Key == g.Key ? CareerTheme.Chip(
            next.Turn == Run.State.Turn
              ? GameText.Get("flow.goals.today")
              : GameText.Get("flow.goals.next"),
            CareerTheme.Accent, 13,
            CareerTheme.OnAccent)
        : null;
    if (result != null) verdict.AddChild(result);
    if (own) {
      CareerOwnGoalLook.Explains(shell, CareerOwnGoalLook.Why(Run, g));
      // Cards are added in the order Build creates them, which is year by year and column by
      // column, so the tour's index follows that layout.
      _own.Add((g, shell));
    }
    return shell;
  }

  public override void _UnhandledInput(InputEvent e) {
    // Keys close the screen only while it is interactive; the tour's pushed input relies on the
    // back button instead.
    if (!Interactive) return;
    if (e.IsActionPressed("ui_cancel") || e is InputEventKey {
      Pressed: true, Echo: false
    } k && (k.Keycode is Key.B or Key.G or Key.Escape)) {
      GetViewport().SetInputAsHandled();
      Close();
    }
  }

  // The finger follows the pointer events the tour pushes.
  public override void _Input(InputEvent e) {
    // Without a tour running there is no finger, and pointer events pass through untouched.
    if (_finger == null) return;
    if (e is InputEventMouseButton m && m.ButtonIndex == MouseButton.Left)
      _finger.Press(m.Position, m.Pressed);
    else if (e is InputEventMouseMotion mm) _finger.Move(mm.Position);
  }

  /// <summary>The tour: the goals, then one own goal opened for its reading,
  /// then back. `why` names the own goal to open: its reading, not its card,
  /// is what the player asked about; a run with none ends on back.</summary>
  public async void Demo(Vector2 from, int why) {
    _finger = new CareerFinger { ZIndex = 50 };
    AddChild(_finger);
    // From the corner, not the card: the shot waits out the open animation.
    _finger.Move(from);
    if (!await Wait(2.2)) return;
    if (!await Shot("goals")) return;
    // A negative index or a run with no own goals skips the reading and goes straight back.
    if (why >= 0 && _own.Count > 0) {
      // An index past the end clamps to the last own goal, so any non-negative value opens some
      // card when at least one exists.
      var card = _own[Math.Min(why, _own.Count - 1)].Item2;
      if (!await TapOn(card)) return;
      // Past the card's own arrival, so the reading is on screen.
      if (!await Wait(2.6)) return;
      if (!await Shot("goals-why")) return;
      if (!await Wait(0.4)) return;
      if (!await TapOn(_back)) return;
      if (!await Wait(0.2)) return;
      // And again, if the first click went to the reading rather than back.
      if (!IsQueuedForDeletion()) await TapOn(_back);
      return;
    }
    if (!await Wait(0.6)) return;
    await TapOn(_back);
  }

  async Task<bool> Wait(double seconds) {
    if (!IsInsideTree()) return false;
    await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
    // The timer can outlive this node, so validity and tree membership are checked again after the
    // await.
    return GodotObject.IsInstanceValid(this) && IsInsideTree();
  }

  async Task<bool> Frame() {
    if (!IsInsideTree()) return false;
    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    return GodotObject.IsInstanceValid(this) && IsInsideTree();
  }

  /// <summary>Asks the viewport for a shot and waits until it is taken;
  /// false once this screen has left the tree.</summary>
  async Task<bool> Shot(string name) {
    PendingShot = name;
    // Polls once per frame until the viewport clears the name; if the screen leaves the tree
    // first, the tour stops.
    while (PendingShot != null) {
      if (!await Frame()) return false;
    }
    return true;
  }

  void Push(InputEvent e) => GetViewport().PushInput(e, true);

  /// <summary>A move, then a click, on the control. Every `await` is
  /// checked: `back` frees this screen, so a tour that carried on past the
  /// close would be pushing input into whatever screen comes next.</summary>
  async Task<bool> TapOn(Control c) {
    var r = c.GetGlobalRect();
    // A button is clicked where it is; an own goal reopens for its reading,
    // so the finger stops where the title does. The lean (ease out) makes
    // her land on the thing rather than arrive passing it, and a dwell over
    // it is what the player reads as having pointed rather than flown by.
    var to = c is Button ? r.GetCenter()
      : new Vector2(r.Position.X + Math.Min(60f, r.Size.X / 2f), r.GetCenter().Y);
    const int steps = 12;
    // Continue, not the corner she parked in two clicks ago: a hop arcs true
    // or it reads as a different mouse.
    var from = _finger?.Position ?? to;
    for (int i = 1; i <= steps; i++) {
      float t = i / (float)steps;
      // Ease out: 1 - (1 - t)^2 gives 0.31 of the distance at the second of 12 steps, and 1 at the
      // last.
      var p = from.Lerp(to, 1f - (1f - t) * (1f - t));
      // One motion event per frame, so the hover reaches the control before the press arrives.
      Push(new InputEventMouseMotion { Position = p, GlobalPosition = p });
      if (!await Frame()) return false;
    }
    if (!await Wait(0.2)) return false;
    Push(new InputEventMouseButton {
      Position = to, GlobalPosition = to, ButtonIndex = MouseButton.Left,
      Pressed = true, ButtonMask = MouseButtonMask.Left,
    });
    // Press and release are separate events about 0.12 seconds apart, so a handler that reacts on
    // release sees a real click.
    if (!await Wait(0.12)) return false;
    Push(new InputEventMouseButton {
      Position = to, GlobalPosition = to, ButtonIndex = MouseButton.Left,
      Pressed = false,
    });
    // Past the dwell the card shows, so the shot sees the press land.
    return await Wait(0.2);
  }
}
