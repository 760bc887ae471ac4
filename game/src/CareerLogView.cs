using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The career's running log. Each recent turn is a group of lines: the turn itself, then the
/// chase, find, hatch, visit, answered events, evolutions and coach visit that came with it.
/// Lines that no longer fit the room are hidden.
/// </summary>
public partial class CareerLogView : ScrollContainer
{
  /// <summary>How many of the most recent turns the log tells.</summary>
  public const int Turns = 6;

  readonly VBoxContainer _groups;

  /// <summary>The lines there are, in order. The view draws what still fits and not one line more (never half a line).</summary>
  readonly List<Control> _lines = [];

  public CareerLogView()
  {
    HorizontalScrollMode = ScrollMode.Disabled;
    // The bar is hidden rather than disabled, so the container still clips its content, and Trim
    // decides which lines show.
    VerticalScrollMode = ScrollMode.ShowNever; // the log keeps its newest words in the room
    MouseFilter = MouseFilterEnum.Ignore;
    var stack = VBox(6);
    stack.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    AddChild(stack);
    stack.AddChild(CareerTheme.Text(GameText.Get("log.recent"), CareerTheme.Label, 15, CareerTheme.Muted));
    _groups = VBox(6);
    stack.AddChild(_groups);
  }

  /// <summary>
  /// The turn at the bottom edge may be half there; it is whole or it is not there at all, and
  /// the earlier lines line up above it. Trimming here, after the layout has first been allowed
  /// to settle and measure itself, is the only place the room's height is real.
  /// </summary>
  public override void _Process(double delta) => Trim();

  /// <summary>
  /// Tell it again: rebuild the log from everything that has happened. Lines are the moments
  /// themselves; later passes only trim what does not fit.
  /// </summary>
  public void Retell(CareerRun run, IReadOnlyList<TurnReport> reports, IReadOnlyList<EventResult> answers,
                   bool evolutionWaits)
  {
    // QueueFree only frees the old children at the end of the frame, so _lines is cleared at once
    // and Trim skips any line that is no longer a valid instance.
    foreach (Node n in _groups.GetChildren()) n.QueueFree();
    _lines.Clear();
    if (reports.Count == 0)
    {
      // With no reports, the text depends on the choices made: no choices means the career is just
      // starting, and otherwise the earlier turns are told elsewhere.
      var none = CareerTheme.Text(run.Choices.Count == 0 ? GameText.Get("log.starts") : GameText.Get("log.earlier"),
                                  CareerTheme.LabelSemi, 16, CareerTheme.Muted);
      _groups.AddChild(none);
      _lines.Add(none);
      if (run.Choices.Count == 0)
        // No turn yet: what is already on the board tells itself, rumours first, the rest in
        // whatever order it sits on the board.
        foreach (NoticeStatus n in run.Notices.OrderBy(n => n.Source == "rumor" ? 0 : 1))
        {
          var line = CareerLureLook.BoardLine(run, n);
          _groups.AddChild(line);
          _lines.Add(line);
        }
      return;
    }

    // If an evolution is still waiting for an answer it is already on screen as a choice, and
    // its row prints after that yes or no, not now.
    EvolutionRecord? waiting = evolutionWaits && run.State.Evolutions.Length > 0 ? run.State.Evolutions[^1] : null;
    // Walks newest first, so the latest turn sits at the top and is the last to be hidden. Only
    // the last Turns reports are told: with 10 reports and Turns = 6, i runs 9 down to 4, and with
    // 3 reports it runs 2 down to 0.
    for (int i = reports.Count - 1; i >= Math.Max(0, reports.Count - Turns); i--)
    {
      TurnReport r = reports[i];
      bool latest = i == reports.Count - 1;
      // A turn's lines belong to it together: its line, and the chase, find, hatch or visit it
      // leads to. A nested group keeps them one block and sets them just apart from the groups
      // on either side.
      var group = VBox(3);
      _groups.AddChild(group);
      Add(group, Line(Badge(r.Turn, latest), TurnText(run, r), latest));
      if (r.Chase is { } chase) Add(group, Line(WildFace(run, chase), ChaseText(run, chase), latest));
      if (r.Chase?.Find is { } found) Add(group, Line(ItemFace(found), CareerFindLook.LogText(found), latest));
      if (r.Hatch is { } hatch) Add(group, Line(HatchFace(run, hatch), HatchText(run, hatch), latest));
      if (r.Visit is { } vr) Add(group, Line(VisitFace(run, vr), VisitText(run, vr), latest));
      // Answers are matched to a turn by turn number. An answer whose turn is not among the last
      // Turns reports is never told.
      foreach (EventResult a in answers.Where(a => a.Turn == r.Turn))
      {
        // The speaker is matched by event key within the same turn. With no match, sp is null and
        // the face falls back to an empty frame. With duplicate keys, the first event wins.
        EventSpeaker? sp = r.Events.FirstOrDefault(e => e.Key == a.Key)?.Speaker;
        Add(group, Line(SpeakerFace(run, sp), AnswerText(run, a), latest));
        // A catch from an answer gets its own line, told like any other visit.
        if (a.Catch is { } ce) Add(group, Line(VisitFace(run, ce), VisitText(run, ce), latest));
      }
      foreach (EvolutionRecord e in run.State.Evolutions.Where(e => e.Turn == r.Turn && e != waiting))
        Add(group, Line(EvolutionFace(run, e), EvolutionText(run, e), latest));
      if (r.CoachVisit is { } cv) Add(group, Line(CoachFace(run), CoachVisitText(cv), latest));
    }
    // This call does nothing until the view is in the tree. The new lines have not been laid out
    // yet, so their rects are only real once _Process trims again on a later frame.
    Trim();
  }

  void Add(VBoxContainer group, Control line) { group.AddChild(line); _lines.Add(line); }

  /// <summary>Shows the lines that fit, in order, and hides the rest.</summary>
  void Trim()
  {
    if (!IsInsideTree()) return;
    // This is the view's own bottom edge, not the content's. The content can grow past it because
    // the vertical scroll bar is never shown.
    float bottom = GetGlobalRect().End.Y; // the whole room, the bottom edge visible too
    bool out_ = false;
    foreach (Control line in _lines)
    {
      if (!GodotObject.IsInstanceValid(line)) continue;
      // out_ only ever turns on, so once one line runs past the bottom every line after it in
      // _lines is hidden too, even a shorter one that would fit. The half-pixel slack keeps
      // rounding in the rects from hiding a line that just touches the edge.
      out_ |= line.GetGlobalRect().End.Y > bottom + 0.5f; // a line that would be cut through hides, and every line after it
      // Hiding is done with a clear modulate rather than Visible, so hidden lines keep their place
      // in the layout. The rects measured on the next pass then stay the same, and the hidden
      // lines cannot reflow upward to take the space.
      var shown = out_ ? new Color(1, 1, 1, 0) : Colors.White;
      // The modulate is only written when it changes, because Trim runs every frame.
      if (line.Modulate != shown) line.Modulate = shown;
    }
  }

  static VBoxContainer VBox(int separation)
  {
    var b = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
    b.AddThemeConstantOverride("separation", separation);
    return b;
  }

  static Control Line(Control lead, string text, bool latest)
  {
    var b = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
    b.AddThemeConstantOverride("separation", 8);
    // Fixed lead column: the badge's footprint is a constant, so column starts cannot move when
    // badge content or theme metrics move.
    var column = new CenterContainer { CustomMinimumSize = new(36, 0), MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkBegin };
    column.AddChild(lead);
    b.AddChild(column);
    var t = new RichTextLabel
    {
      BbcodeEnabled = true, FitContent = true, ScrollActive = false, AutowrapMode = TextServer.AutowrapMode.WordSmart,
      SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore, Text = text
    };
    t.AddThemeFontOverride("normal_font", CareerTheme.LabelSemi);
    t.AddThemeFontOverride("bold_font", CareerTheme.Label);
    t.AddThemeFontSizeOverride("normal_font_size", CareerTheme.Size(16));
    t.AddThemeFontSizeOverride("bold_font_size", CareerTheme.Size(16));
    t.AddThemeColorOverride("default_color", latest ? CareerTheme.Ink : CareerTheme.FrameLight);
    b.AddChild(t);
    return b;
  }

  static Control Badge(int turn, bool latest)
  {
    var chip = (Control)CareerTheme.Chip(turn.ToString(CultureInfo.InvariantCulture), latest ? CareerTheme.Accent : CareerTheme.FrameMid,
                  14, latest ? CareerTheme.OnAccent : CareerTheme.Ink, 4, CareerTheme.Data);
    // This width matches the 36-wide lead column in Line.
    chip.CustomMinimumSize = new Vector2(36, 0); // same size as the species badge, so the column lines up
    return chip;
  }

  /// <summary>A key missing from the log is a missing sprite, never a half-taken message line.</summary>
  static Species? Find(CareerRun run, string? key) => key is null ? null : run.Pack.FindSpecies(key);
  static string SpeciesName(CareerRun run, string? key) => GameText.SpeciesName(run.Pack, key);

  static CareerLogFace Face(Species? species, Color frame, bool shiny = false, bool dim = false) => new()
    { Art = species is null ? null : CareerArt.Portrait(species, shiny), Frame = frame, Shiny = shiny, Dim = dim };

  static Control SpeakerFace(CareerRun run, EventSpeaker? sp)
  {
    if (sp is null) return Face(null, CareerTheme.FrameMid);
    // A stable speaker shows its partner only when the index is inside the deck. An index out of
    // range falls through and is treated like a speaker found by species key.
    if (sp.Kind == SpeakerKind.Partner && sp.Partner >= 0 && sp.Partner < run.Deck.Count)
      return Face(run.Partner(sp.Partner), CareerTheme.StatColors[(int)run.PartnerSpecialty(sp.Partner).Stat]);
    Species? species = Find(run, sp.Species);
    if (sp.Rival && species is not null) return Face(species, CareerRival.Yellow, sp.Shiny);
    // A wild speaker wears the run's starting shiny flag, not a flag of its own. A species that is
    // not found gets a plain frame and no art.
    return Face(species, species is null ? CareerTheme.FrameMid : CareerTheme.TypeColor(species.Types[0]), sp.Kind == SpeakerKind.Racer && run.Start.Shiny);
  }
  static Control WildFace(CareerRun run, ChaseReport c) => Face(Find(run, c.Species), CareerWildLook.Tier(c.Rarity, c.Shiny), c.Shiny, !c.Caught);
  /// <summary>A find's own item mark.</summary>
  static Control ItemFace(ChaseFind f) =>
    new CareerItemIcon { Item = f.Item, Kind = f.Kind, CustomMinimumSize = new Vector2(22, 22) };
  static Control HatchFace(CareerRun run, EggHatch h) => Face(Find(run, h.Species), CareerEggLook.Hatched, h.Shiny);
  static Control CoachFace(CareerRun run) => Face(run.Coaches.Count > 0 ? Find(run, run.Coaches[0].Species) : null, CareerCoachLook.Pink, run.Coaches.Count > 0 && run.Coaches[0].Shiny);

  static string CoachVisitText(CoachVisitReport v)
  {
    // The stats the visit moved, each aptitude it raised, and how many hints it left.
    var seen = new List<string>();
    string stats = Stats(v.Stats);
    if (stats.Length > 0) seen.Add(stats);
    // Only "knows" lessons are listed, each as key from▶to. A key that Apts cannot parse is shown
    // raw.
    foreach (CoachVisitLine l in v.Lines.Where(l => l.Landed.Kind == CoachLessonKind.Aptitude))
      seen.Add(C(CareerTheme.Readable(CareerCoachLook.Pink), $"{(Apts.Parse(l.Landed.Key) is { } k ? Apts.Name(k) : null) ?? l.Landed.Key} {l.Landed.From}▶{l.Landed.To}"));
    int hints = v.Lines.Count(l => l.Landed.Kind == CoachLessonKind.Skill);
    if (hints > 0) seen.Add(C(CareerTheme.Muted, GameText.Format("log.hints", hints)));
    return "[b]" + C(CareerTheme.Readable(CareerCoachLook.Pink), GameText.Get("log.coaches-visited")) + "[/b] " + (seen.Count == 0 ? C(CareerTheme.Muted, GameText.Get("log.nothing-landed")) : string.Join("  ", seen));
  }

  /// <summary>
  /// A visit's face says how it was met: one found in an egg wears the egg's hatch colour,
  /// any other wears its wild rarity tier.
  /// </summary>
  static Control VisitFace(CareerRun run, ChaseReport v) => Face(Find(run, v.Species),
    v.How == "egg" ? CareerEggLook.Hatched : CareerWildLook.Tier(v.Rarity, v.Shiny), v.Shiny, !v.Caught);

  static Control EvolutionFace(CareerRun run, EvolutionRecord e)
  {
    // A cancelled evolution shows the racer it stayed as, dimmed, and a completed one shows what
    // it became.
    Species? species = Find(run, e.Cancelled ? e.From : e.To);
    return Face(species, e.Cancelled ? CareerTheme.FrameMid : species is null ? CareerTheme.Accent : CareerTheme.TypeColor(species.Types[0]),
                run.Start.Shiny, e.Cancelled);
  }

  static string C(Color c, string s) => $"[color=#{c.ToHtml(false)}]{s}[/color]";

  static string MoodText(Mood m) => GameText.Format("log.mood", CareerTheme.Args(("mood", Hud.MoodName(m).ToLowerInvariant())));
  static string Lv(int level) => GameText.Format("log.level", CareerTheme.Args(("level", level.ToString(CultureInfo.InvariantCulture))));
  /// <summary>Count then noun, spaced non-breaking so a number never lands alone at a line's end.</summary>
  static string Change(int n, string what) => CareerTheme.Signed(n).Replace("–", "–\u2060") + "\u00A0" + what;
  /// <summary>
  /// When all five stats moved by the same nonzero amount, one "all stats" change is shown. With s
  /// = +3,+3,+3,+3,+3 that is one green +3. Otherwise each nonzero stat is shown by itself, and an
  /// all-zero block gives "", which callers drop.
  /// </summary>
  static string Stats(StatBlock s) => s[0] != 0 && Enumerable.Range(1, 4).All(i => s[i] == s[0])
      ? C(s[0] > 0 ? CareerTheme.GoodText : CareerTheme.BadText, Change(s[0], GameText.Get("log.what.all-stats")))
      : string.Join(" ", Enumerable.Range(0, 5).Where(i => s[i] != 0).Select(i => C(CareerTheme.Readable(CareerTheme.StatColors[i]), Change(s[i], CareerTheme.StatShort[i]))));

  static string ChaseText(CareerRun run, ChaseReport c)
  {
    // A lured chase wears its lure's tag ahead of the chase's own line.
    if (WildSource.IsPromise(c.Source))
      return "[b]" + C(CareerTheme.Readable(CareerLureLook.Color(c.Source)), CareerLureLook.Tag(c.Source)) + "[/b] "
        + ChaseText(run, c with { Source = null });
    var named = CareerTheme.Args(("name", SpeciesName(run, c.Species)));
    if (!c.Caught) return "[b]" + C(CareerTheme.Readable(CareerTheme.Warn), GameText.Format("log.broke-free", named)) + "[/b]";
    if (c.How == "friend") return "[b]" + C(CareerTheme.GoodText, c.Shiny ? GameText.Format("log.came-along-shiny", named) : GameText.Format("log.came-along", named)) + "[/b]  " + C(CareerTheme.Muted, Lv(c.Level));
    // A catch in a special ball names it beside the level; the plain poké ball says nothing.
    string ball = c.Ball is null or "poke" || c.BallName is null ? "" : " · " + c.BallName;
    return "[b]" + C(CareerTheme.GoodText, c.Shiny ? GameText.Format("log.caught-shiny", named) : GameText.Format("log.caught", named)) + "[/b]  "
      + C(CareerTheme.Muted, Lv(c.Level) + ball);
  }

  static string VisitText(CareerRun run, ChaseReport v)
  {
    // A visit's head names where it came from; the rest says how it was met and at what level.
    string head = "[b]" + C(CareerTheme.Readable(CareerVisitLook.Color(v)),
      WildSource.Name(v.Source).ToUpperInvariant()) + "[/b] ";
    var named = CareerTheme.Args(("name", SpeciesName(run, v.Species)));
    string lv = C(CareerTheme.Muted, Lv(v.Level));
    string body = v.How switch
    {
      "join" or "event" => "[b]" + C(CareerTheme.GoodText, v.Shiny ? GameText.Format("log.joined-shiny", named) : GameText.Format("log.joined", named)) + "[/b]  " + lv,
      "egg" => "[b]" + C(CareerTheme.Readable(CareerEggLook.Hatched), GameText.Format("log.egg-found", named)) + "[/b]",
      "friend" => "[b]" + C(CareerTheme.GoodText, v.Shiny ? GameText.Format("log.came-along-shiny", named) : GameText.Format("log.came-along", named)) + "[/b]  " + lv,
      _ => v.Caught
        ? "[b]" + C(CareerTheme.GoodText, v.Shiny ? GameText.Format("log.caught-shiny", named) : GameText.Format("log.caught", named)) + "[/b]  "
          + C(CareerTheme.Muted, Lv(v.Level) + (v.Ball is null or "poke" || v.BallName is null ? "" : " · " + v.BallName))
        : "[b]" + C(CareerTheme.Readable(CareerTheme.Warn), GameText.Format("log.broke-free", named)) + "[/b]",
    };
    return head + body;
  }

  static string HatchText(CareerRun run, EggHatch h) =>
    "[b]" + C(CareerTheme.Readable(CareerEggLook.Hatched), h.Shiny ? GameText.Format("log.hatched-shiny", CareerTheme.Args(("name", SpeciesName(run, h.Species)))) : GameText.Format("log.hatched", CareerTheme.Args(("name", SpeciesName(run, h.Species))))) + "[/b]"
    + (h.SkillName is not null ? "  " + C(CareerTheme.Muted, GameText.Format("log.hint-skill", CareerTheme.Args(("skill", run.Pack.Skills.TryGetValue(h.Skill ?? "", out SkillInfo skill) ? GameText.Name(skill) : h.SkillName)))) : "");

  static string AnswerText(CareerRun run, EventResult a)
  {
    var parts = new List<string>();
    // Stat gains that came from the evolution jump are taken out here, because EvolutionText
    // already counts them.
    string stats = Stats(CareerMoment.WithoutJump(a.Change, a.Evolution?.Jump));
    if (stats.Length > 0) parts.Add(stats);
    if (a.EnergyChange != 0) parts.Add(C(a.EnergyChange > 0 ? CareerTheme.Good : CareerTheme.Readable(CareerTheme.Warn), Change(a.EnergyChange, GameText.Get("log.what.energy"))));
    if (a.MoodAfter != a.MoodBefore) parts.Add(C(CareerTheme.Readable(CareerTheme.MoodColor(a.MoodAfter)), MoodText(a.MoodAfter)));
    if (a.SkillPoints != 0) parts.Add(Change(a.SkillPoints, GameText.Get("log.what.skill-pts")));
    EventOutcomeView o = a.Outcome;
    if (o.Bond != 0) parts.Add(Change(o.Bond, GameText.Get("log.what.bond")));
    if (o.BondAll != 0) parts.Add(Change(o.BondAll, GameText.Get("log.what.bond-all")));
    if (o.Hint != 0 && o.HintSkill is not null)
      parts.Add(GameText.Format("log.hint-skill", CareerTheme.Args(("skill", run.Pack.Skills.TryGetValue(o.HintSkill, out var sk) ? GameText.Name(sk) : o.HintSkill))));
    EventRules rules = run.Content.Events;
    foreach (string k in a.Added) parts.Add(C(rules.Condition(k)?.Good == true ? CareerTheme.GoodText : CareerTheme.BadText, GameText.Format("log.got", CareerTheme.Args(("condition", rules.ConditionName(k))))));
    foreach (string k in a.Cured) parts.Add(C(CareerTheme.GoodText, GameText.Format("log.cured", CareerTheme.Args(("condition", rules.ConditionName(k))))));
    // The item the answer put in the bag, named in its rarity's colour.
    if (a.Item is not null)
      parts.Add(C(CareerTheme.Readable(CareerFindLook.Color(a.Item)),
                  GameText.Format("log.into-bag", CareerTheme.Args(("item", a.Outcome.ItemName ?? a.Item)))));
    return "[b]" + a.Title + "[/b] " + C(CareerTheme.Muted, "· " + a.Label) + (parts.Count > 0 ? "  " + string.Join("  ", parts) : "");
  }

  static string EvolutionText(CareerRun run, EvolutionRecord e)
  {
    // The stone name is looked up before the early returns, because both the cancelled line and
    // the evolved line use it.
    string? stone = e.Item is null ? null : run.Content.WildRules.FindRule.Name(e.Item);
    if (e.Everstone) return "[b]" + GameText.Format("log.evo.everstone", CareerTheme.Args(("racer", SpeciesName(run, e.From)))) + "[/b]  " + C(CareerTheme.Muted, GameText.Get("log.evo.no-more"));
    if (e.Cancelled) return "[b]" + GameText.Format("log.evo.stopped", CareerTheme.Args(("racer", SpeciesName(run, e.From)))) + "[/b]" + (stone is not null ? "  " + C(CareerTheme.Muted, GameText.Format("log.evo.kept", CareerTheme.Args(("stone", stone)))) : "");
    // With no jump, the stat total is 0 and the stats note is left out.
    int n = e.Jump is { } jump ? CareerMoment.Total(jump) : 0;
    return "[b]" + C(CareerTheme.Readable(CareerTheme.Accent), GameText.Format("log.evo.evolved", CareerTheme.Args(("to", SpeciesName(run, e.To))))) + "[/b]"
      + (stone is not null ? "  " + C(CareerTheme.Readable(CareerFindLook.Color(e.Item)), stone) : "") + (n != 0 ? "  " + C(CareerTheme.GoodText, GameText.Format("log.evo.stats", CareerTheme.Args(("n", CareerTheme.Signed(n))))) : "");
  }
}
