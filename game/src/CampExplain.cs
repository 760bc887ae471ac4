#if !TORSATEC_CONTENT_TESTS
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A meaning behind a UI word — everything the player could hover for "what does
/// that mean?". One place to explain a grade, a stat, or a pill instead of bespoke
/// wording at each site. Title (may be empty), body, optional foot, optional accent.
/// </summary>
public static class CampExplain
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// Stat keys in CareerRun.State.Stats order.
    static readonly string[] StatKeys =
        ["speed", "stamina", "power", "guts", "focus"];

    /// <summary>Populated keyword arguments — the words for tip bodies, which carry tokens.</summary>
    internal static KeywordArgs Args(params (string key, object value)[] values)
    {
        var args = new KeywordArgs();
        foreach (var (key, value) in values)
            args.Set(key, value is int whole ? N(whole) : Convert.ToString(value, Inv) ?? "");
        return args;
    }

    static string N(int n) => n.ToString("N0", Inv);

    /// <summary>The spoken ball name (camp.ball.*), else the ball's own designer name.</summary>
    internal static string BallLabel(string key, string english) =>
        key switch
        {
            "poke" => GameText.Get("camp.ball.poke").ToUpperInvariant(),
            "great" => GameText.Get("camp.ball.great").ToUpperInvariant(),
            "ultra" => GameText.Get("camp.ball.ultra").ToUpperInvariant(),
            _ => CareerWildLook.BallName(english ?? key ?? "", null),
        };

    internal static string StatWord(int i) => GameText.Term(StatKeys[i]);

    internal static string StatShort(int i) => i switch
    {
        0 => GameText.Get("camp.sheet.stat-short.speed"),
        1 => GameText.Get("camp.sheet.stat-short.stamina"),
        2 => GameText.Get("camp.sheet.stat-short.power"),
        3 => GameText.Get("camp.sheet.stat-short.guts"),
        _ => GameText.Get("camp.sheet.stat-short.focus"),
    };

    internal static string StatWord(Stat stat) => GameText.Term(stat.ToString().ToLowerInvariant());

    /// <summary>A running surface's spoken name — the face card's kind pill speaks these too.</summary>
    internal static string TerrainLabel(Apt apt) => apt switch
    {
        Apt.Swim => GameText.Get("paddock.kind.swim"),
        Apt.Fly => GameText.Get("paddock.kind.fly"),
        Apt.Climb => GameText.Get("paddock.kind.climb"),
        _ => GameText.Get("paddock.kind.run"),
    };

    static string Pct(int hundredths)
    {
        int tenths = (Math.Abs(hundredths) + 5) / 10;
        string magnitude = tenths % 10 == 0
            ? GameText.Format("camp.tip.pct.whole", Args(("whole", tenths / 10)))
            : GameText.Format("camp.tip.pct.tenths", Args(("whole", tenths / 10), ("tenth", tenths % 10)));
        return hundredths >= 0 ? magnitude : "–" + magnitude;
    }

    /// <summary>A ball with its count, spoken whole: "2 poke balls" / "1 great ball".</summary>
    static string BallPhrase(CareerRun run, string key, int count) => key switch
    {
        "poke" => GameText.Format("turn.ball.poke", count),
        "great" => GameText.Format("turn.ball.great", count),
        "ultra" => GameText.Format("turn.ball.ultra", count),
        _ => GameText.Format("turn.ball.other", count, new KeywordArgs().Set("name", run.Content.WildRules.BallName(key))),
    };

    public static CampTipText Stat(CareerRun run, int i)
    {
        int value = run.State.Stats[i], cap = run.Caps[i], growth = run.Growth[i];
        string what = i switch
        {
            0 => GameText.Get("camp.tip.stat.speed"),
            1 => GameText.Get("camp.tip.stat.stamina"),
            2 => GameText.Get("camp.tip.stat.power"),
            3 => GameText.Get("camp.tip.stat.guts"),
            _ => GameText.Format("camp.tip.stat.focus", Args(("ready", SkillTriggers.ReadyChance(value)))),
        };
        string name = StatWord(i).ToLowerInvariant();

        var spoken = new List<string> { GameText.Format("camp.tip.stat.cap", Args(("value", value), ("cap", cap))) };
        spoken.Add(growth == 0 ? GameText.Get("camp.tip.stat.no-growth")
            : growth > 0 ? GameText.Format("camp.tip.stat.growth-up", Args(("growth", growth), ("stat", name)))
            : GameText.Format("camp.tip.stat.growth-down", Args(("growth", -growth), ("stat", name))));

        NatureInfo nature = run.Content.Individual.Nature(run.Start.Nature);
        if (nature is not null && !nature.Neutral && ((int)nature.Up == i || (int)nature.Down == i))
            spoken.Add(GameText.Format((int)nature.Up == i ? "camp.tip.stat.nature-up" : "camp.tip.stat.nature-down",
                Args(("nature", GameText.NatureName(nature.Key)), ("step", run.Content.Individual.NatureStep))));

        var trains = run.Content.Rules.Facilities.Where(f => (int)f.Stat == i)
            .Select(f => CareerShown.Shown(f)).ToList();
        if (trains.Count > 0)
            spoken.Add(GameText.Format("camp.tip.stat.trains", Args(("facility", GameText.List(trains)))));

        return new CampTipText(StatWord(i).ToUpperInvariant(), what, string.Join(" ", spoken),
            CareerTheme.StatColors[i]);
    }

    public static CampTipText Terrain(CareerRun run, string name, string doing, Grade g)
    {
        GradeTuning t = run.Pack.Tuning.Grades;
        string what = doing switch
        {
            "swimming" => GameText.Get("camp.tip.terrain.doing.swim"),
            "flying" => GameText.Get("camp.tip.terrain.doing.fly"),
            "climbing" => GameText.Get("camp.tip.terrain.doing.climb"),
            "running" => GameText.Get("camp.tip.terrain.doing.run"),
            _ => doing,
        };
        Apt apt = doing switch
        {
            "swimming" => Apt.Swim,
            "flying" => Apt.Fly,
            "climbing" => Apt.Climb,
            _ => Apt.Run,
        };
        return new CampTipText(
            $"{name} {g}",
            GameText.Format("camp.tip.terrain.body", Args(
                    ("doing", what), ("speed", t.Speed[(int)g]), ("drain", t.Drain[(int)g])))
                + Coached(run, apt, g),
            GameText.Format("camp.tip.terrain.foot", Args(
                    ("s-speed", t.Speed[0]), ("s-drain", t.Drain[0]),
                    ("g-speed", t.Speed[7]), ("g-drain", t.Drain[7]))),
            GradeColor(g));
    }

    /// The sheet's own phrase for what the coach raised on this row, if it did — asks
    /// the same question the mark does, so mark and words cannot disagree.
    static string Coached(CareerRun run, Apt a, Grade g) =>
        CareerCoachLook.RaisedFrom(run, a, g).HasValue ? CareerCoachLook.From(run, a) : "";

    public static CampTipText TerrainCaption() => new(
        GameText.Get("camp.sheet.row.terrain"), GameText.Get("camp.tip.terrain.caption"));

    public static CampTipText Distance(CareerRun run, string name, DistanceClass c, Grade g)
    {
        GradeTuning t = run.Pack.Tuning.Grades;
        string word = Hud.DistanceName(c);
        string range = c switch
        {
            DistanceClass.Sprint => GameText.Get("camp.tip.distance.range.sprint"),
            DistanceClass.Mile => GameText.Get("camp.tip.distance.range.mile"),
            DistanceClass.Medium => GameText.Get("camp.tip.distance.range.medium"),
            _ => GameText.Get("camp.tip.distance.range.long"),
        };
        return new CampTipText(
            $"{word.ToUpperInvariant()} {g}",
            GameText.Format("camp.tip.distance.body", Args(
                    ("distance", word.ToLowerInvariant()), ("range", range), ("speed", t.Distance[(int)g])))
                + Coached(run, Apts.Of(c), g),
            GameText.Format("camp.tip.distance.foot", Args(("s", t.Distance[0]), ("g", t.Distance[7]))),
            GradeColor(g));
    }

    public static CampTipText DistanceCaption() => new(
        GameText.Get("camp.sheet.row.distance"), GameText.Get("camp.tip.distance.caption"));

    public static CampTipText Style(CareerRun run, RunningStyle s)
    {
        static string Pct(int perMille) => CareerTheme.Signed((int)Math.Round((perMille - 1000) / 10.0)) + "%";
        StyleTuning tuning = run.Pack.Tuning.Styles.For(s);
        string what = s switch
        {
            RunningStyle.FrontRunner => GameText.Get("camp.tip.style.front-runner"),
            RunningStyle.PaceChaser => GameText.Get("camp.tip.style.pace-chaser"),
            RunningStyle.LateSurger => GameText.Get("camp.tip.style.late-surger"),
            _ => GameText.Get("camp.tip.style.end-closer"),
        };
        string numbers =
            GameText.Format("camp.tip.style.numbers", Args(
                    ("e-speed", Pct(tuning.Speed[0])), ("e-drain", Pct(tuning.Drain[0])),
                    ("l-speed", Pct(tuning.Speed[2])), ("l-drain", Pct(tuning.Drain[2]))));
        bool proven = run.StyleGrades != null;
        return new CampTipText(
            Hud.StyleName(s).ToUpperInvariant(),
            what + " " + numbers,
            proven ? GameText.Get("styles.sheet.runs") : GameText.Get("camp.tip.style.build"));
    }

    public static CampTipText Ability(CareerRun run, AbilityInfo a)
    {
        var others = run.Species.Abilities.Where(x => x.Key != a.Key)
            .Select(x => x.Hidden ? GameText.Format("camp.tip.ability.hidden", Args(("name", GameText.Name(x)))) : GameText.Name(x)).ToList();
        string why = run.Start.Ability is not null
            ? (a.Hidden ? GameText.Get("camp.tip.ability.why-hidden") : GameText.Get("camp.tip.ability.why-own"))
            : GameText.Get("camp.tip.ability.why-default");
        return new CampTipText(
            GameText.Name(a).ToUpperInvariant(),
            CampRacerSheet.AbilityWords(run, a),
            others.Count == 0
                ? (run.Start.Ability is not null ? why : null)
                : GameText.Format("camp.tip.ability.others", Args(
                        ("abilities", GameText.List(others)), ("why", why))));
    }

    /// <summary>How the racer evolves: on a level, at an event, or otherwise.</summary>
    public static CampTipText Evolution(string to, EvolutionCondition c)
    {
        string what = c.FiresOnLevel
            ? GameText.Get("camp.tip.evolution.level")
            : c.Kind is "item" or "held-item" or "trade" or "friendship"
                ? GameText.Get("camp.tip.evolution.event")
                : GameText.Get("camp.tip.evolution.other");
        return new CampTipText(
            GameText.Format("camp.tip.evolution.title", Args(("to", to.ToUpperInvariant()))),
            what, GameText.Get("camp.tip.evolution.foot"));
    }

    public static CampTipText Skill(CareerRun run, SkillInfo k)
    {
        string ready = k.Passive ? GameText.Get("camp.tip.skill.passive") : GameText.Format("camp.tip.skill.ready", Args(("chance", SkillTriggers.ReadyChance(run.State.Stats[4])))); // a passive is automatic
        // The shop's words, same as the list and the picker.
        string what = CampShop.Describe(k, run.Pack);
        return new CampTipText(GameText.Name(k).ToUpperInvariant(), what, ready,
            Accent: k.Tier == "gold" ? new Color("e8a800") : (Color?)null);
    }

    public static CampTipText Condition(ConditionInfo c)
    {
        string sign = c.Good ? GameText.Get("camp.tip.condition.good") : GameText.Get("camp.tip.condition.bad");
        string effect = c.WearOff > 0 ? sign + " " + GameText.Format("camp.tip.condition.wear-off", Args(("chance", c.WearOff))) : sign;
        return new CampTipText(CareerShown.Shown(c).ToUpperInvariant(), CareerShown.ShownText(c), effect,
            Accent: c.Good ? CareerTheme.Good : CareerTheme.Bad);
    }

    /// <summary>The partner tip's lines in plain words, whole sentences.</summary>
    public readonly record struct PartnerWords(
        string TurnsUp, string Adds, string Bond, string Grows, string Foot);

    public static CampTipText Partner(CareerRun run, int j)
    {
        PartnerWords w = PartnerLines(run, j);
        return new CampTipText(
            GameText.Name(run.Partner(j)).ToUpperInvariant(),
            $"{w.TurnsUp} {w.Adds} {w.Bond}{w.Grows}",
            w.Foot,
            Accent: run.PartnerCard(j).Own ? CareerCardLook.RoleColor(run.PartnerCard(j).Role) : null,
            Extra: () => CampCards.Sheet(run, j));
    }

    public static PartnerWords PartnerLines(CareerRun run, int j)
    {
        Facility focus = run.PartnerSpecialty(j);
        PartnerRules p = run.Content.Partners;
        CardView view = run.PartnerCard(j);
        int bond = run.State.Bonds[j];
        string bondLine = bond >= p.Bond.BondTrainingAt
            ? GameText.Format("camp.tip.partner.bond-high", Args(("facility", CareerShown.Shown(focus)), ("pct", Pct(view.BondTrainingH))))
            : GameText.Format("camp.tip.partner.bond-low", Args(("at", p.Bond.BondTrainingAt), ("facility", CareerShown.Shown(focus)), ("pct", Pct(view.BondTrainingH))));
        // A partner with a non-neutral nature also names what it pays more and less.
        string adds;
        NatureInfo pn = run.PartnerNature(j);
        if (pn is not null && !pn.Neutral)
        {
            var extra = run.PartnerBonusH(j);
            adds = GameText.Format("camp.tip.partner.adds-nature", Args(
                    ("pct", Pct(view.TrainingH)), ("nature", GameText.NatureName(pn.Key)),
                    ("up-pct", Pct(extra[(int)pn.Up])), ("up", StatWord(pn.Up.Value)),
                    ("down-pct", Pct(extra[(int)pn.Down])), ("down", StatWord(pn.Down.Value))));
        }
        else
            adds = GameText.Format("camp.tip.partner.adds", Args(("pct", Pct(view.TrainingH))));
        var backsTo = new[] { CareerCardLook.RaisedLine(view, run.Pack), CareerCardLook.EvolvesLine(view, run.Content, run.Pack) }.Where(w => w is not null);
        string grows = string.Concat(backsTo.Select(w => " " + w + "."));
        if (CareerCardLook.BoostLine(view) is { } boost)
            grows += " " + CareerCardLook.Plain(boost);
        var gauge = Args(("gauge", bond), ("max", p.Bond.Max), ("level", run.Deck[j].BondLevel));
        return new PartnerWords(
            TurnsUp: GameText.Format("camp.tip.partner.turns-up", Args(("facility", CareerShown.Shown(focus)))),
            Adds: adds,
            Bond: bondLine,
            Grows: grows,
            Foot: GameText.Format(view.GoldFrame ? "camp.tip.partner.foot-top" : "camp.tip.partner.foot", gauge));
    }

    public static CampTipText Level(CareerRun run)
    {
        LevelProgress p = run.Progress;
        return new CampTipText(
            GameText.Format("camp.tip.level.title", Args(("level", p.Level))),
            GameText.Get("camp.tip.level.body"),
            p.Level >= p.MaxLevel
                ? GameText.Get("camp.tip.level.top")
                : GameText.Format("camp.tip.level.next", Args(("exp", p.ToNext), ("level", p.Level + 1))));
    }

    public static CampTipText Record(CareerRun run)
    {
        int goals = run.Content.Scenario.Goals.Count();
        return new CampTipText(
            GameText.Get("camp.tip.record.title"),
            GameText.Format("camp.tip.record.body", Args(("cleared", run.GoalsCleared), ("goals", goals))),
            GameText.Format("camp.tip.record.foot", run.State.Fans, Args(("n", run.State.Fans))));
    }

    public static CampTipText Score(CareerRun run)
    {
        ScenarioRules sc = run.Content.Scenario;
        return new CampTipText(
            GameText.Format("camp.tip.score.title", Args(("score", run.Score()))),
            GameText.Format("camp.tip.score.body", Args(
                    ("total", run.State.StatTotal), ("points", sc.GoalPoints),
                    ("sum", sc.GoalPoints * run.GoalsCleared), ("skills", run.SkillScore))),
            GameText.Format("camp.tip.score.foot", Args(("grade", run.Grade()))));
    }

    public static CampTipText Mood(CareerRun run)
    {
        Mood m = run.State.Mood;
        int[] thresholds = run.Content.Rules.MoodPercent;
        return new CampTipText(
            GameText.Format("camp.tip.mood.title", Args(("mood", Hud.MoodName(m).ToUpperInvariant()))),
            GameText.Format("camp.tip.mood.body", Args((
                    "now", thresholds[(int)m]), ("awful", thresholds[0]), ("great", thresholds[thresholds.Length - 1]))),
            GameText.Get("camp.tip.mood.foot"),
            Accent: CareerTheme.MoodColor(m));
    }

    public static CampTipText Energy(CareerRun run)
    {
        CareerState s = run.State;
        Facility[] facilities = run.Content.Rules.Facilities;
        int low = facilities.Min(x => x.FailStart);
        int high = facilities.Max(x => x.FailStart);
        string where = CareerShown.Shown(facilities.First(x => x.FailStart == low));
        return new CampTipText(
            GameText.Format("camp.tip.energy.title", Args(("energy", s.Energy), ("max", s.EnergyMax))),
            GameText.Format("camp.tip.energy.body", Args(("high", high), ("low", low), ("facility", where))),
            GameText.Get("camp.tip.energy.foot"));
    }

    public static CampTipText Goal(CareerRun run)
    {
        CalendarRace r = run.NextGoal;
        if (r is null) return new CampTipText(GameText.Get("camp.tip.goal.title"), GameText.Get("camp.tip.goal.none"));
        int wait = r.Turn - run.State.Turn;
        return new CampTipText(
            CareerShown.Shown(r).ToUpperInvariant(),
            GameText.Format("camp.tip.goal.body", Args(("need", r.NeedText))),
            wait == 0 ? GameText.Get("camp.tip.goal.today") : GameText.Format("camp.tip.goal.on-turn", wait, Args(("turn", r.Turn), ("n", wait))),
            Accent: new Color("f2b600"));
    }

    public static CampTipText Nature(CareerRun run)
    {
        IndividualRules rules = run.Content.Individual;
        NatureInfo n = rules.Nature(run.Start.Nature);
        if (n is null) return new CampTipText(GameText.Get("camp.tip.nature.none.title"), GameText.Get("camp.tip.nature.none.body"));
        string title = GameText.Format("camp.tip.nature.title", Args(("nature", GameText.NatureName(n.Key).ToUpperInvariant())));
        if (n.Neutral)
            return new CampTipText(title, GameText.Get("camp.tip.nature.neutral"), GameText.Get("camp.tip.nature.foot"));
        return new CampTipText(title, GameText.Format("camp.tip.nature.body", Args(
                ("up", StatWord(n.Up.Value)), ("down", StatWord(n.Down.Value)), ("step", rules.NatureStep))), GameText.Get("camp.tip.nature.foot"));
    }

    public static CampTipText Stars(CareerRun run)
    {
        IndividualRules rules = run.Content.Individual;
        int stars = Math.Max(1, run.Start.Stars);
        int bonus = rules.StartBonus(stars);
        int cap = rules.StarRule.Caps * (stars - 1);
        string boost = stars <= 1
            ? GameText.Get("camp.tip.stars.one")
            : GameText.Format("camp.tip.stars.more", Args(("bonus", bonus), ("caps", cap)));
        return new CampTipText(
            GameText.Format("camp.tip.stars.title", Args(("stars", stars), ("max", rules.MaxStars))),
            boost, GameText.Get("camp.tip.stars.foot"), Accent: CareerTheme.Gem);
    }

    public static CampTipText Ball(CareerRun run, BallCount b)
    {
        WildRules wild = run.Content.WildRules;
        int rate = wild.Ball(b.Key)?.Rate ?? 100;
        int plainest = wild.BallList.FirstOrDefault()?.Rate ?? 100;
        string count = b.Count < 0 ? GameText.Get("camp.tip.ball.any")
            : b.Count == 0 ? GameText.Get("camp.tip.ball.none")
            : GameText.Format("camp.tip.ball.count", Args(("count", b.Count)));
        string odds = b.Count < 0 ? GameText.Get("camp.tip.ball.body-poke")
            : GameText.Format("camp.tip.ball.body", Args(("times", (rate * 100 / Math.Max(1, plainest) / 100.0).ToString("0.#", Inv))));
        return new CampTipText(CareerWildLook.BallName(b.Name), odds,
            b.Count >= 0 ? count + " " + GameText.Get("camp.tip.ball.keeps") : count);
    }

    public static CampTipText Item(CareerRun run, ItemCount i)
    {
        if (i.Kind == "tm" && run.TmFor(i.Key) is { } tm) return Tm(run, tm);
        Color accent = CareerFindLook.Color(i.Key);
        string name = GameText.Name("item", i.Key, i.Name).ToUpperInvariant();
        if (i.Kind == "everstone")
            return new CampTipText(name,
                i.Held ? GameText.Get("camp.tip.item.everstone-held") : GameText.Get("camp.tip.item.everstone"),
                GameText.Format("camp.tip.item.everstone-foot", Args(("count", i.Count))), Accent: accent);
        // Names the species this item may still evolve, if any.
        StoneOffer stone = run.Stones.FirstOrDefault(s => s.Item == i.Key);
        string say = stone is not null
            ? GameText.Format("camp.tip.item.stone-now", Args(("from", GameText.SpeciesName(run.Pack, stone.From)), ("to", GameText.SpeciesName(run.Pack, stone.To))))
            : GameText.Get("camp.tip.item.stone-none");
        return new CampTipText(name, say, GameText.Format("camp.tip.item.stone-foot", Args(("count", i.Count))), Accent: accent);
    }

    public static CampTipText Tm(CareerRun run, TmOffer t)
    {
        MoveInfo move = run.Pack.GetMove(t.Move);
        var args = Args(("racer", GameText.SpeciesName(run.Pack, run.State.Species)), ("move", t.MoveName), ("type", GameText.TypeName(t.Type)));
        string what = GameText.Format(MoveWords.AboutKey(move), MoveWords.Args(move, MoveWords.OwnType(move, run.Species.Types), GameText.Find));
        string reason = run.IsOver ? GameText.Get("camp.tip.tm.over")
            : GameText.Format(t.Block switch
            {
                TmBlock.None => "camp.tip.tm.can",
                TmBlock.Knows => "camp.tip.tm.knows",
                TmBlock.NoMoves => "camp.tip.tm.no-moves",
                _ => "camp.tip.tm.cant",
            }, args);
        return new CampTipText(t.Name.ToUpperInvariant(), $"{GameText.TypeName(t.Type)} · {what} {reason}",
            GameText.Format("camp.tip.tm.foot", Args(("count", t.Count), ("kept", run.Content.HaulRules.Items))),
            Accent: CareerFindLook.Color(t.Item));
    }

    public static CampTipText Stone(CareerRun run, StoneOffer s)
    {
        string count = GameText.Format("camp.tip.stone.caps", Args(("after", s.Caps.Sum()), ("before", s.CapsNow.Sum())));
        string jump = s.Jump is { } ? GameText.Format("camp.tip.stone.jump", Args(("jump", CareerTheme.Signed(CareerMoment.Total(s.Jump))))) + " " : "";
        return new CampTipText(
            GameText.Format("camp.tip.stone.title", Args(("name", GameText.Name("item", s.Item, s.Name).ToUpperInvariant()))),
            GameText.Format("camp.tip.stone.body", Args(("from", GameText.SpeciesName(run.Pack, s.From)), ("to", GameText.SpeciesName(run.Pack, s.To)))),
            jump + count, Accent: CareerFindLook.Color(s.Item));
    }

    public static CampTipText Catch(CareerRun run, WildCatch c)
    {
        Species sp = run.Pack.FindSpecies(c.Species);
        string name = GameText.SpeciesName(run.Pack, c.Species);
        string how = c.How switch
        {
            "shiny" => GameText.Get("camp.tip.catch.shiny"),
            "friend" => GameText.Get("camp.tip.catch.friend"),
            "join" => GameText.Get("camp.tip.catch.join"),
            "event" => GameText.Get("camp.tip.catch.event"),
            "egg" => GameText.Get("camp.tip.catch.egg"),
            _ => c.Ball is { } b
                ? GameText.Format("camp.tip.catch.ball", Args(("ball", BallPhrase(run, b, 1))))
                : GameText.Get("camp.tip.catch.caught"),
        };
        string what = c.Traits is { } t ? CareerTraitsLook.Words(run.Content, sp, t) + "." : "";
        return new CampTipText(
            name.ToUpperInvariant() + (c.Shiny ? " ★" : ""),
            GameText.Format("camp.tip.catch.body", Args(("level", c.Level), ("where", run.Where(c)), ("turn", c.Turn))) + " " + how,
            (what + " " + GameText.Get("camp.tip.catch.joins")).Trim(),
            Accent: CareerWildLook.Tier(CareerVisitLook.Rarity(run, c), c.Shiny));
    }

    public static CampTipText Caught(CareerRun run)
    {
        int met = run.Met, caught = run.Catches.Count;
        return new CampTipText(GameText.Get("camp.tip.caught.title"), GameText.Get("camp.tip.caught.body"),
            met == 0 ? GameText.Get("camp.tip.caught.none") : GameText.Format("camp.tip.caught.foot", Args(("caught", caught), ("met", met))));
    }

    public static CampTipText Egg(CareerRun run, EggStatus e)
    {
        string name = GameText.SpeciesName(run.Pack, e.Egg.Species).ToUpperInvariant();
        // Whose egg it is: the egg's own parent when known, else the parent's name.
        string parent = e.Egg.Parent is { } mom ? GameText.SpeciesName(run.Pack, mom) : e.ParentName;
        var spoken = new List<string>
        {
            e.IsHatched ? (parent is not null ? GameText.Format("camp.tip.egg.hatched-from", Args(("parent", parent))) : GameText.Get("camp.tip.egg.hatched"))
                : (parent is not null
                    ? GameText.Format("camp.tip.egg.waiting-from", Args(("parent", parent), ("needed", e.Needed), ("steps", e.Steps)))
                    : GameText.Format("camp.tip.egg.waiting", Args(("needed", e.Needed), ("steps", e.Steps)))),
        };
        if (!e.IsHatched && e.SkillName is not null)
            spoken.Add(GameText.Format("camp.tip.egg.hint", Args(("skill", CareerEggLook.SkillOf(run, e.Egg.Skill, e.SkillName)), ("hint", e.Hint))));
        if (e.Egg.Inherits) spoken.Add(GameText.Format("camp.tip.egg.inherits", Args(("words", CareerEggLook.InheritsWords(run, e.Egg)))));
        return new CampTipText(GameText.Format("camp.tip.egg.title", Args(("name", name))),
            string.Join(" ", spoken), GameText.Get("camp.tip.egg.foot"), Accent: CareerEggLook.Hatched);
    }

    public static CampTipText Notice(CareerRun run, NoticeStatus n)
    {
        string how = n.Source == "lure" ? GameText.Get("camp.tip.notice.lure") : GameText.Get("camp.tip.notice.rumor");
        return new CampTipText(GameText.Format("camp.tip.notice.title", Args(("tag", CareerLureLook.Tag(n.Source)), ("name", n.Name.ToUpperInvariant()))),
            n.Text + " " + how, GameText.Get("camp.tip.notice.foot"),
            Accent: CareerLureLook.Color(n.Source));
    }

    public static CampTipText Wild(CareerRun run, WildSpot w)
    {
        string Ball(ChasePreview c)
        {
            string label = c.How switch
            {
                "shiny" => GameText.Get("camp.tip.wild.ball.shiny"),
                "friend" => GameText.Get("camp.tip.wild.ball.friend"),
                _ when c.Ball is "poke" or "great" or "ultra" or "master" => GameText.Format("camp.tip.wild.ball." + c.Ball, new KeywordArgs().Set("chance", c.Chance.ToString(Inv))),
                _ => GameText.Format("camp.tip.wild.ball.other", new KeywordArgs().Set("ball", c.BallName ?? c.Ball ?? "").Set("chance", c.Chance.ToString(Inv))),
            };
            return label;
        }
        var spoken = new List<string>();
        if (w.Source == "lure") spoken.Add(GameText.Get("camp.tip.wild.from-lure"));
        else if (w.Source == "rumor") spoken.Add(GameText.Get("camp.tip.wild.from-rumor"));
        // Three rarity classes have their own sentence; any other speaks as "other".
        string rarity = w.Rarity is "common" or "uncommon" or "rare" ? w.Rarity : "other";
        spoken.Add(GameText.Format("camp.tip.wild." + rarity, new KeywordArgs().Set("level", w.Level.ToString(Inv))));
        spoken.Add(w.TurnsLeft <= 1 ? GameText.Get("camp.tip.wild.last-turn") : GameText.Format("camp.tip.wild.stays", w.TurnsLeft));
        spoken.Add(w.Chase is { } ok
            ? GameText.Format("camp.tip.wild.chase", new KeywordArgs().Set("facility", w.FacilityName).Set("gains", run.Content.WildRules.Training.ToString(Inv)).Set("ball", Ball(ok)))
            : GameText.Get("camp.tip.wild.no-chase"));
        spoken.Add(w.Leaving is { } left ? GameText.Format("camp.tip.wild.leaving", new KeywordArgs().Set("ball", Ball(left))) : GameText.Get("camp.tip.wild.one-chase"));
        if (w.Friendship > 0) spoken.Add(GameText.Format("camp.tip.wild.friendship", new KeywordArgs().Set("value", w.Friendship.ToString(Inv)).Set("max", run.Content.WildRules.Friends.Max.ToString(Inv))));
        string name = GameText.SpeciesName(run.Pack, w.Species).ToUpperInvariant();
        string title = GameText.Format(w.Shiny ? "camp.tip.wild.title-shiny" : "camp.tip.wild.title", new KeywordArgs().Set("name", name));
        string body = string.Join(" ", spoken);
        string foot = w.Chase is { } c
            ? GameText.Format("camp.tip.wild.foot", new KeywordArgs().Set("stat", GameText.Term(c.Stat.ToString().ToLowerInvariant())).Set("racer", N(c.RacerStat)).Set("wild", N(c.WildStat)).Set("close", c.Closeness.ToString(Inv)))
            : null;
        return new CampTipText(title, body, foot, CareerWildLook.Tier(w.Rarity, w.Shiny));
    }

    static string Racer(CareerRun run) => CareerSetupText.Name(run.Species);

    public static CampTipText Tier(CareerRun run, RaceTier tier, RaceReward win)
    {
        RaceTier[] all = run.Content.Scenario.Tiers;
        RaceTier low = all.MinBy(t => t.Strength)!, top = all.MaxBy(t => t.Strength)!;
        string payout = win.Balls is { Count: > 0 } b
            ? GameText.Format("camp.tip.tier.pays-balls", Args((
                    "stats", win.Stats), ("points", win.SkillPoints), ("fans", win.Fans),
                    ("balls", GameText.List(b.Select(x => BallPhrase(run, x.Key, x.Value)).ToList()))))
            : GameText.Format("camp.tip.tier.pays", Args(
                    ("stats", win.Stats), ("points", win.SkillPoints), ("fans", win.Fans)));
        TierEntry e = tier.Gate;
        string entry = e.Maiden ? GameText.Get("camp.tip.tier.entry.maiden")
            : e.Win && e.Fans > 0 ? GameText.Format("camp.tip.tier.entry.win-fans", Args(("fans", e.Fans)))
            : e.Win ? GameText.Get("camp.tip.tier.entry.win")
            : e.Fans > 0 ? GameText.Format("camp.tip.tier.entry.fans", Args(("fans", e.Fans)))
            : GameText.Get("camp.tip.tier.entry.open");
        Color accent = CareerRacePicker.TierColors(tier).Item1;
        return new CampTipText(
            GameText.Format("camp.tip.tier.title", Args(("name", CareerShown.Shown(tier).ToUpperInvariant()))),
            GameText.Format("camp.tip.tier.field", Args(
                    ("strength", tier.Strength), ("low", CareerShown.Shown(low)), ("low-pct", low.Strength),
                    ("high", CareerShown.Shown(top)), ("high-pct", top.Strength))) + " " + payout,
            entry, Accent: tier.Maiden || accent == CareerTheme.Inset ? (Color?)null : accent);
    }

    public static CampTipText Gate(CareerRun run, RaceTier tier, RaceGate gate, RacePreview best)
    {
        string pays = best is null ? GameText.Get("camp.tip.gate.pays-any")
            : GameText.Format("camp.tip.gate.pays", Args(("race", CareerShown.Shown(best.Race)), ("fans", best.Reward(1).Fans)));
        if (gate.Kind != "win")
            return new CampTipText(gate.Text.ToUpperInvariant(),
                GameText.Format("camp.tip.gate.fans", Args(("tier", CareerShown.Shown(tier)), ("need", gate.Need), ("racer", Racer(run)), ("have", gate.Have), ("togo", gate.Need - gate.Have))), pays, Accent: CareerTheme.Bad);
        return new CampTipText(gate.Text.ToUpperInvariant(),
            GameText.Format("camp.tip.gate.win", Args(("tier", CareerShown.Shown(tier)), ("racer", Racer(run)))),
            GameText.Get("camp.tip.gate.win-foot"), Accent: CareerTheme.Bad);
    }

    public static CampTipText Year(CalendarRace race, string year) => new(
        YearTitle(year),
        GameText.Format("camp.tip.year.body", Args(("race", CareerShown.Shown(race)), ("year", year))));

    internal static string YearTitle(string year) =>
        GameText.Format("camp.tip.year.title", Args(("year", year.ToUpperInvariant())));

    /// <summary>The race date shown and spoken: "Y1 · EARLY JULY", or the finale's own span.</summary>
    internal static (string Head, string Span) DateParts(CareerContent content, int turn)
    {
        CareerRules r = content.Rules;
        if (turn > r.Turns) return (GameText.Get("scenario.date.finals").ToUpperInvariant(), "");
        int y = (turn - 1) / r.TurnsPerYear;
        if (y >= r.Years.Length)
            return (CareerShown.ShownFinale(content.Scenario).ToUpperInvariant(),
                GameText.Format("camp.hud.week", Args(("week", turn - r.Years.Length * r.TurnsPerYear))));
        return (GameText.Format("camp.hud.year", Args(("year", CareerShown.YearShown(content, y).ToUpperInvariant()))), content.HalfMonth(turn));
    }

    public static CampTipText Fans(CareerRun run, RaceTier tier, int fans, int bonus, int pay = 0)
    {
        int plain = tier.For(1).Fans;
        string podium = pay != 0 && run.Difficulty is { } d
            ? GameText.Format("camp.tip.fans.field", Args(("pct", CareerDifficultyLook.Pct(pay)), ("level", CareerShown.Shown(d)))) : "";
        // Which part of what counts: deck alone reads as a mystery once a pot gives fans too.
        string why = bonus > 0
            ? podium != "" ? GameText.Format("camp.tip.fans.why-bonus-field", Args(("bonus", bonus), ("field", podium))) : GameText.Format("camp.tip.fans.why-bonus", Args(("bonus", bonus)))
            : podium != "" ? podium : (fans > plain ? GameText.Get("camp.tip.fans.why-deck") : null);
        int top = tier.For(3).Fans;
        string body = why is null
            ? GameText.Format("camp.tip.fans.body", Args(("fans", fans), ("top3", top)))
            : GameText.Format("camp.tip.fans.body-why", Args(("fans", fans), ("plain", plain), ("tier", CareerShown.Shown(tier)), ("why", why), ("top3", top)));
        var gates = run.Content.Scenario.Tiers.Where(t => t.Gate.Fans > 0)
            .Select(t => GameText.Format("camp.tip.fans.gate", Args(("tier", CareerShown.Shown(t)), ("fans", t.Gate.Fans)))).ToList();
        string foot = GameText.Format("camp.tip.fans.foot-has", Args(("racer", Racer(run)), ("fans", run.State.Fans)));
        return new CampTipText(GameText.Format("camp.tip.fans.title", (long)fans, Args(("n", fans))), body,
            gates.Count > 0 ? GameText.Format("camp.tip.fans.foot-gates", Args(("gates", GameText.List(gates)))) + " " + foot : foot);
    }

    public static CampTipText Favourite(CareerRun run, RacePreview r) => new(
        GameText.Format("camp.tip.favourite.title", Args(("rank", r.Favourite))),
        GameText.Format("camp.tip.favourite.body", Args(("racer", Racer(run)), ("place", GameText.Ordinal(r.Favourite)), ("total", r.Rivals.Count + 1))),
        GameText.Format("camp.tip.favourite.foot", Args(("total", r.Total), ("field", r.FieldStrength), ("best", r.TopRival))));

    public static CampTipText Turns(Course course) => new(CourseWords.Handed(course), CourseWords.List(course),
        Extra: () => new CourseThumb { Course = course, Width = 2.6f, Pad = 4f, Edge = CareerTheme.FrameDark, CustomMinimumSize = new Vector2(330, 140) });

    public static CampTipText Savvy(CareerRun run, FieldSavvy s) => new(
        CareerSavvyLook.ChipText(s),
        GameText.Format("camp.tip.savvy.body", Args(("mean", s.Mean), ("max", 1000), ("low", s.Low), ("high", s.High))), GameText.Get("camp.tip.savvy.foot"),
        Accent: CareerSavvyLook.Color(run.Content.Scenario.Savvy, s));

    /// <summary>The "% mood risk" pill: every race past the streak's threshold runs a
    /// chance to drop the racer's mood, on top of whatever the race itself says.</summary>
    public static CampTipText MoodRisk(CareerRun run, int risk)
    {
        StreakRules st = run.Content.Scenario.Streak;
        return new CampTipText(
            GameText.Format("camp.tip.mood-risk.title", Args(("risk", risk))),
            GameText.Format("camp.tip.mood-risk.body", (long)run.State.RaceStreak,
                    Args(("racer", Racer(run)), ("from", st.From), ("chance", st.MoodDropChance))),
            GameText.Get("camp.tip.mood-risk.foot"),
            Accent: CareerTheme.Warn);
    }

    public static Color GradeColor(Grade g) => g switch
    {
        Grade.S => new Color("e8a800"), Grade.A => new Color("f08a1c"), Grade.B => new Color("e5559f"),
        Grade.C => new Color("2fae6b"), Grade.D => new Color("2f7cf6"), Grade.E => new Color("8b5cf6"),
        Grade.F => new Color("8a94aa"), _ => new Color("6b7280"),
    };
}
#endif
