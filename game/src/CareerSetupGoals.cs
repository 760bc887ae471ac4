using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The career setup page's goal board for one racer: the scenario's goals as
/// rows in two balanced columns, each with the grades the racer brings to its course,
/// and a line naming the goals left off the board.</summary>
public partial class CareerSetupGoals : VBoxContainer
{
    /// <summary>How many goals the board features when it is not showing them all.</summary>
    public const int Rows = 10;
    /// <summary>The scenario's goals for this racer at the given difficulty, eased for a
    /// first career where asked.</summary>
    public static ScenarioRules Goals(CareerContent content, Species racer, string difficulty, bool first = false)
        => content.GoalsFor(racer.Key, difficulty, first);

    /// <summary>"Name : Goals", the page's one heading line.</summary>
    public static string Title(Species racer) => GameText.Format("career.goals.title",
        new KeywordArgs().Set("racer", CareerSetupText.Name(racer).ToUpperInvariant(), Tone.Plain));

    /// <summary>The line under the heading: the goal count and the two distances the
    /// goals are built on for this racer, then the ease of a first career or of the
    /// chosen level where there is one.</summary>
    public static string Sub(CareerContent content, ContentPack pack, Species racer, string difficulty,
        bool first = false)
    {
        var goals = Goals(content, racer, difficulty, first).Goals.ToArray();
        var scenario = content.GradesFor(pack);
        var race = content.PackFor(pack);
        var built = GoalBoard.BuiltOn(d => scenario.Of(racer, Apts.Of(d)),
            goals.Select(g => race.GetCourse(g.Course).DistanceClass));
        // An unknown difficulty falls back to the default level; with no difficulty table at all
        // the level is null and the plain line is shown.
        var level = content.Scenario.Difficulty?.Get(difficulty) ?? content.Scenario.Difficulty?.DefaultLevel;
        var f = new KeywordArgs().Set("count", goals.Length.ToString(CultureInfo.InvariantCulture), Tone.Plain)
            .Set("first", built[0].ToString(), Tone.Plain)
            .Set("second", built[1].ToString(), Tone.Plain);
        // The first-career wording needs both a positive first-career setting and at least one
        // goal actually eased for it; otherwise the chosen level's wording applies.
        if (first && content.Scenario.Difficulty is { FirstCareer: > 0 } fc
            && goals.Any(g => g.FirstEased > 0))
            return GameText.Format("career.goals.sub-first", f.Set("n",
                goals.Max(g => g.Eased).ToString(CultureInfo.InvariantCulture), Tone.Plain));
        // A level whose ease is zero or negative reads the same as having no level.
        return level == null || level.Ease <= 0
            ? GameText.Format("career.goals.sub", f)
            : GameText.Format("career.goals.sub-eased", f
                .Set("level", CareerShown.Shown(level), Tone.Plain)
                .Set("n", level.Ease.ToString(CultureInfo.InvariantCulture), Tone.Plain));
    }

    /// <summary>The page's goal board: the goals split in two balanced columns inside a
    /// scroll. <paramref name="all"/> shows every goal, otherwise the board's featured
    /// set (<see cref="Rows"/> of them); the goals left off are named on one line below
    /// with their turns.</summary>
    public static CareerSetupGoals For(CareerContent content, ContentPack pack, Species racer, bool all,
        string difficulty, bool first = false)
    {
        // The board ignores the mouse while the scroll passes it on, so wheel and drag reach the
        // scroll without the board catching clicks.
        var container = new CareerSetupGoals { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ExpandFill };
        container.AddThemeConstantOverride("separation", 6);
        var board = Goals(content, racer, difficulty, first);
        var goals = board.Goals.ToArray();
        var shown = all ? goals : GoalBoard.Featured(board, Rows).ToArray();
        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass
        };
        container.AddChild(scroll);
        var columns = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore
        };
        columns.AddThemeConstantOverride("separation", 14);
        scroll.AddChild(columns);
        // Rounds up so the left column takes the odd goal: 7 shown gives half 4, left holds 4 and
        // right 3; with none shown both columns stay empty.
        var half = (shown.Length + 1) / 2;
        for (var column = 0; column < 2; column++)
        {
            var stack = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                MouseFilter = MouseFilterEnum.Ignore
            };
            stack.AddThemeConstantOverride("separation", 6);
            columns.AddChild(stack);
            // Skip and Take keep the goals in board order down the left column, then down the
            // right.
            foreach (var goal in shown.Skip(column * half).Take(half))
                stack.AddChild(Row(content, pack, racer, board, goal));
        }
        // Goals left off are found by membership in the shown set, so with all shown this is empty
        // and no extra line is added; a goal appearing twice in the scenario counts as shown if
        // either copy is.
        var thinOn = goals.Where(g => !shown.Contains(g)).ToArray();
        if (thinOn.Length > 0)
        {
            var thinLine = new HBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore
            };
            // The spacing reuses Rows, so changing the featured count also changes this gap and
            // the row gap below.
            thinLine.AddThemeConstantOverride("separation", CareerSetupGoals.Rows);
            container.AddChild(thinLine);
            thinLine.AddChild(CareerTheme.Text(GameText.Get("career.goals.also").ToUpperInvariant(),
                CareerTheme.Label, 13, CareerTheme.Muted));
            var items = CareerTheme.Text(string.Join(" · ", thinOn.Select(g => GameText.Format("career.goals.at",
                new KeywordArgs().Set("race", CareerShown.Shown(g), Tone.Plain)
                    .Set("turn", g.Turn.ToString(CultureInfo.InvariantCulture), Tone.Plain)))),
                CareerTheme.LabelSemi, 14, CareerTheme.Ink);
            items.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            // Trimming with an ellipsis and clipping keep a long list of left-off goals on one
            // line instead of widening the board.
            items.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            items.ClipText = true;
            thinLine.AddChild(items);
        }
        return container;
    }

    /// <summary>The name of the year a goal's turn falls in; past the regular years the
    /// finale is named by its last word.</summary>
    private static string Year(CareerContent content, int turn)
    {
        var year = content.YearOf(turn);
        var name = content.YearName(year);
        // Only a year past the regular years whose name equals the finale is shortened, to the
        // text after its last space: a name with no space comes back whole.
        return year >= content.Rules.Years.Length && name == content.Scenario.Finale
            ? name.Split(' ')[^1] : name;
    }

    /// <summary>What a goal owes and its colour: a run, a win, or a place in the top
    /// few, the deeper places in a darker frame.</summary>
    private static (string words, Color fill) Need(CalendarRace g) => g.Need switch
    {
        0 => (GameText.Get("career.goals.need-run"), CareerTheme.FrameMid),
        1 => (GameText.Get("career.goals.need-win"), CareerTheme.Gem),
        <= 5 => (GameText.Format("career.goals.need-top", new KeywordArgs()
            .Set("n", g.Need.ToString(CultureInfo.InvariantCulture), Tone.Plain)), CareerTheme.Accent),
        _ => (GameText.Format("career.goals.need-top", new KeywordArgs()
            .Set("n", g.Need.ToString(CultureInfo.InvariantCulture), Tone.Plain)), CareerTheme.FrameDark)
    };

    private static Color Amber { get => KeywordLook.RoleColor("grade"); }

    /// <summary>One goal: the turn with its year under it, the race and its tags, the
    /// racer's grades for the course and the goal's reason, the rival where one rides,
    /// and what the goal owes.</summary>
    private static Control Row(CareerContent content, ContentPack pack, Species racer,
        ScenarioRules scenario, CalendarRace g)
    {
        var changed = g.Own is { Changed: true };
        var weak = g.Own is { Weak: true };
        var big = scenario.IsBig(g);
        // A weak spot outranks an own change for the border colour when a goal is both.
        var ink = weak ? Amber : changed ? CareerTheme.Accent : CareerTheme.FrameMid;
        // A weak spot takes a warm tint, a big race the window's fill.
        var card = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var fill = weak
            ? CareerTheme.Inset.Lerp(Amber, CareerTheme.Skin.Light ? .12f : .16f)
            : big ? CareerTheme.WindowFill : CareerTheme.Inset;
        // The corner radius sits two below the skin's but never under 6.
        var style = CareerTheme.Box(fill, null, Rows, 5, false, System.Math.Max(6, CareerTheme.Skin.Radius - 2));
        style.BorderColor = ink;
        style.BorderWidthLeft = 6;
        if (big)
        {
            // A big race lifts off the page: a thin border all round and a shadow under the row.
            style.ShadowColor = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.14f : 0.40f);
            style.ShadowSize = 6; style.ShadowOffset = new Vector2(0, 2);
            // SetBorderWidthAll resets the left edge to 1, so the 6-wide accent edge has to be set
            // again after it.
            style.SetBorderWidthAll(1); style.BorderWidthLeft = 6;
        }
        card.AddThemeStyleboxOverride("panel", style);
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", CareerSetupGoals.Rows);
        card.AddChild(row);
        var turnCell = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(64, 0)
        };
        // Negative separation tucks the year up close under the turn number.
        turnCell.AddThemeConstantOverride("separation", -2);
        row.AddChild(turnCell);
        turnCell.AddChild(CareerTheme.Text(GameText.Format("career.goals.turn",
            new KeywordArgs().Set("turn", g.Turn.ToString(CultureInfo.InvariantCulture), Tone.Plain)),
            CareerTheme.Data, 19));
        turnCell.AddChild(CareerTheme.Text(Year(content, g.Turn), CareerTheme.LabelSemi, 12, CareerTheme.Muted));
        var info = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        info.AddThemeConstantOverride("separation", 2);
        row.AddChild(info);
        var top = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        top.AddThemeConstantOverride("separation", 8);
        info.AddChild(top);
        var what = CareerTheme.Text(CareerShown.Shown(g), CareerTheme.Label, 19);
        what.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        what.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        top.AddChild(what);
        if (changed) top.AddChild(Tag("own-goal", GameText.Get("career.goals.tag-own"), CareerTheme.Accent));
        if (weak) top.AddChild(Tag("weak-spot", GameText.Get("career.goals.tag-weak"), Amber));
        var course = content.PackFor(pack).GetCourse(g.Course);
        var grades = content.GradesFor(pack);
        var meta = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        meta.AddThemeConstantOverride("separation", 8);
        info.AddChild(meta);
        var apt = Apts.Of(course.DistanceClass);
        // Only the distance chip carries a keyword link; the route chip passes null and renders as
        // plain text.
        meta.AddChild(GradeChip(CareerCoachLook.AptName(apt), grades.Of(racer, apt), "distance"));
        // A course with a route aptitude of its own gets that grade beside the distance's.
        var route = Apts.RouteOf(course);
        // The distance chip always shows; the route chip is added only when the course's route
        // aptitude is something other than distance, so no grade shows twice.
        if (route != Apt.Run) meta.AddChild(GradeChip(CareerCoachLook.AptName(route), grades.Of(racer, route), null));
        // A rival rides only on big races the rival does not sit out; a scenario with no rival
        // rules counts as not sitting out, since the null result is not true.
        var rival = big && scenario.Rival?.SitsOut(g) != true ? RivalMatch.RivalFor(content, pack, racer.Key) : null;
        // On the scenario's last goal the rival is the reason; otherwise the goal's own.
        var why = rival != null && scenario.Goals.LastOrDefault() is { } day
                  && day.Turn == g.Turn && day.Key == g.Key
            ? GameText.Get("career.goals.rival-why").Replace("{rival}", rival.Name)
            : OwnGoalWords.Reason(g, GameText.Find, racer.Key);
        // An empty or null reason adds nothing, leaving just the grade chips on the meta line.
        if (why is { Length: > 0 })
        {
            var need = KeywordLine.Of(why, CareerTheme.LabelSemi, CareerTheme.Size(15), CareerTheme.Muted);
            need.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            need.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            meta.AddChild(need);
        }
        if (rival != null)
        {
            // The rival's name rides on the row in the rival's colour.
            var self = Tag("rival", rival.Name, CareerRival.Yellow);
            self.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(self);
        }
        var (words, needFill) = Need(g);
        var chip = CareerTheme.Chip(words, needFill, 15, null, 8, CareerTheme.Label);
        chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // A fixed minimum width keeps the need chips lined up in one column from row to row.
        chip.CustomMinimumSize = new Vector2(92, 0);
        row.AddChild(chip);
        return card;
    }

    /// <summary>A small keyword pill for the own-goal, weak-spot and rival tags, its text
    /// in the colour that reads on the fill.</summary>
    private static Control Tag(string keyword, string words, Color fill)
    {
        var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        var ink = CareerTheme.TextOn(fill);
        // The pill's fill is adjusted against its ink to a 4.55 contrast target, so the tag text
        // stays legible whatever colour is passed in.
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.FillFor(fill, ink, 4.55f), null, 7, 1, false, 6));
        chip.AddChild(new KeywordLink
        {
            Id = keyword, Words = words, Upper = true, Style = KeywordStyle.OnChip, Ink = ink,
            Font = CareerTheme.Label, FontSize = CareerTheme.Size(12), HitPad = 6
        });
        return chip;
    }

    /// <summary>A course's track word beside the grade the racer's aptitude earns there;
    /// with a keyword the word is a link.</summary>
    private static Control GradeChip(string what, Grade grade, string? keyword)
    {
        var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.WindowFill, CareerTheme.FrameMid, 6, 0, false, 6));
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 5);
        chip.AddChild(row);
        if (keyword != null)
            row.AddChild(new KeywordLink
            {
                Id = keyword, Words = what, Font = CareerTheme.Label, FontSize = CareerTheme.Size(13),
                Ink = CareerTheme.Ink, HitPad = 6
            });
        else
            row.AddChild(CareerTheme.Text(what, CareerTheme.Label, 13));
        var gradeText = CareerTheme.Text(grade.ToString(), CareerTheme.Display, 15, PaddockText.GradeInk(grade));
        gradeText.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(gradeText);
        return chip;
    }
}
