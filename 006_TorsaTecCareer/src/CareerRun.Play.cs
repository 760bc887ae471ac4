using TorsaTec.Sim;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Career;

/// The per-turn logic of a career: how an action moves the racer’s state, what a race costs and
/// earns, how the chases go, how the career ends. Everything stochastic takes its number from the
/// turn’s stream, so a turn replays exactly from its record; and everything is read from a
/// <see cref="CareerContent"/> object, so a new scenario changes none of this detail.
public sealed partial class CareerRun
{
    /// Plays one turn with the given action: rolls what the action rolls, applies it, and returns the
    /// turn's report. Throws if an event is waiting for an answer or <paramref name="action"/> isn't among
    /// <see cref="Preview"/>'s options for this turn.
    public TurnReport Play(CareerAction action)
    {
        var pending = PendingRecord;
        if (pending != null)
            throw new InvalidOperationException($"Answer the event '{pending.Key}' from turn {pending.Turn} first (ChooseEvent).");

        // Only a race needs its key to build the right option list; every other action previews
        // with an empty key. The option the chosen action stands for (style, item and moves cleared)
        // must be one of these exactly, so a caller can't invent gains or a fail percent.
        var options = Preview(action is { Kind: ActionKind.Race } ? action.RaceKey ?? "" : "");
        var chosen = options.Options.FirstOrDefault(option => option.Action == action.Option)
            ?? throw new ArgumentException($"'{action}' isn't an option on turn {State.Turn}.");
        if (action.Item != null && (action.Kind != ActionKind.Race || !CanHold(action.Item)))
            throw new ArgumentException($"'{action}': the racer can't hold '{action.Item}' (the bag has {HeldCount(action.Item)}).");
        if (action.Moves != null && action.Kind != ActionKind.Race)
            throw new ArgumentException($"'{action}' isn't a race, so it takes no moves.");
        // A race with no moves given runs the equipped ones.
        if (action.Kind == ActionKind.Race && LearnsMoves && action.Moves == null)
            action = CareerAction.Race(action.RaceKey, action.Style, action.Item, EquippedMoves);
        if (action.Moves != null && LoadoutProblem(action.Moves) is { } problem)
            throw new ArgumentException($"'{action}': {problem}");
        _learned.Clear();
        _playing = true;
        KeepForRetry(action);
        // The wild Pokémon spotted this turn is recorded once, here.
        if (CurrentWild() is (var fresh, true))
            State.Sightings = State.Sightings.Append(fresh).ToArray();
        // The turn's own stream for the action's rolls, and the conditions' rolls.
        ChaseReport wildChase = null;
        var balls = new List<BallCount>();
        // The stream is keyed by the career seed plus the turn, so replaying a turn from its
        // record draws the same numbers in the same order. Adding, removing or reordering an
        // rng.Next call changes every later roll on that turn.
        var rng = Rng.Derive(Start.Seed, ActionStream + (ulong)State.Turn);
        // The condition rolls are drawn up front, before any action roll, so the action taken
        // doesn't shift what the conditions roll at the turn's end.
        var rolls = ConditionRolls(State.Turn);
        // A copy, because the report's stat deltas are taken against this snapshot after the
        // action has changed State.Stats in place.
        var statsBefore = (int[])State.Stats.Clone();
        int energyBefore = State.Energy, spBefore = State.SkillPoints;
        Mood moodBefore = State.Mood;
        Mood? raceMood = null;
        bool failed = false, loafed = false;
        int bonded = 0, cheapBonded = 0, hinted = 0, placing = 0, fans = 0, rivalPlacing = 0;
        int[] regularPlacings = null;
        // The partners who bond-trained this turn, and those a race's cheer reached.
        IReadOnlyList<int> bondPartners = ValueList<int>.Empty, cheered = ValueList<int>.Empty;
        int bondMultiplier = 100;   // ×100
        StatBlock? statBonus = null;
        bool itemUsed = false;
        var itemsWon = new List<ItemCount>();
        ItemCount tmWon = null;
        var exp = Content.Levels.Gains;
        var level = action.Kind switch
        {
            ActionKind.Rest => exp.Rest,
            ActionKind.Picnic => exp.Picnic,
            ActionKind.Center => exp.Center,
            _ => 0
        };
        var goal = GoalOutcome.None;
        // The text lines, each tagged with the part of the screen it belongs to.
        var lines = new List<TurnLine>();
        void chase(TurnPart part, string text) => lines.Add(new TurnLine(part, text));
        switch (action.Kind)
        {
            case ActionKind.Train:
            {
                var facilityIndex = Array.FindIndex(Rules.Facilities, f => f.Key == action.Facility);
                var facility = Rules.Facilities[facilityIndex];
                failed = rng.Next(100) < chosen.FailPercent;
                // A condition that stops the racer training: the loaf is forced (design/CAREER.md §4.3),
                // and a failure doesn't add to it.
                var heldCondition = HeldIndexed.FirstOrDefault(c => c.Info.Stops == "train").Info;
                if (heldCondition != null)
                {
                    loafed = true;
                    failed = false;
                    level = exp.Failed;
                    chase(TurnPart.Action, CareerText.Format("turn.loafed", ("racer", RacerName), ("facility", CareerShown.Shown(facility)), ("condition", CareerShown.Shown(heldCondition))));
                    break;
                }
                if (failed)
                {
                    // A failure never takes a stat below zero.
                    State.Stats[(int)facility.Stat] = Math.Max(0, State.Stats[(int)facility.Stat] - Rules.Failure.StatLoss);
                    ShiftMood(-Rules.Failure.MoodLoss);
                    level = exp.Failed;
                    chase(TurnPart.Action, CareerText.Format("turn.failed", ("facility", CareerShown.Shown(facility))));
                    break;
                }
                for (var i = 0; i < 5; i++)
                    State.Stats[i] = Capped(i, chosen.Gains[i]);
                State.Energy += chosen.Energy;
                State.SkillPoints += chosen.SkillPoints;
                State.FacilityUses[facilityIndex]++;
                level = exp.Train;
                // The bond: the per-session gain, a hint's bonus on top, what the held conditions add, and
                // what the other partners' cards share.
                var bond = Content.Partners.Bond;
                var heldBond = Held.Sum(c => c.Bond);
                var shared = chosen.Partners.Sum(p => _cards[p.Index].Sum("bondShare"));
                foreach (var s in chosen.Partners)
                {
                    // Each partner gets the bond share of every other partner's card but not its
                    // own, since its own share is subtracted from the total. The result is clamped
                    // to 0 to the bond maximum.
                    var delta = bond.PerSession + (s.Hint ? Content.Partners.Hint.BondBonus : 0) + heldBond + shared - _cards[s.Index].Sum("bondShare");
                    State.Bonds[s.Index] = Math.Clamp(State.Bonds[s.Index] + delta, 0, bond.Max);
                    for (var n = 0; n < s.HintLevels && s.HintSkill != null; n++) RaiseHint(s.HintSkill);
                }
                // What the racer trained alongside this turn, so the racer can say about them (SPEECH.md).
                _trainedWith = chosen.Partners.Select(s => s.Index).ToArray();
                bonded = chosen.Partners.Count;
                cheapBonded = chosen.Partners.Count(s => s.BondTraining);
                if (cheapBonded > 0) { bondPartners = new ValueList<int>(chosen.Bonded.Select(s => s.Index).ToArray()); bondMultiplier = chosen.BondMultiplier; statBonus = chosen.BondGains; }
                hinted = chosen.Partners.Count(s => s.Hint);
                chase(TurnPart.Action,
                    bonded > 0 ? CareerText.Format("turn.trained-with", ("facility", CareerShown.Shown(facility)), ("partners", Names(chosen.Partners))) :
                    CareerText.Format("turn.trained", ("facility", CareerShown.Shown(facility))));
                if (cheapBonded > 0)
                    chase(TurnPart.Action, CareerText.Format("turn.bond-training", ("partners", Names(chosen.Bonded)), ("times", PartnerRules.Times(chosen.BondMultiplier))));
                if (hinted > 0)
                    chase(TurnPart.Action, CareerText.Format("turn.hint", hinted, ("partners", Names(chosen.Partners.Where(s => s.Hint)))));
                // The wild Pokémon chases the turn with a training check (design/WILD.md §4.4).
                if (chosen.Wild is { Chase: { } billing })
                {
                    // The chase throws at the latest sighting, which the turn appended above when
                    // a wild Pokémon was fresh.
                    var spotted = State.Sightings[^1];
                    wildChase = Throw(spotted, billing);
                    chase(TurnPart.Chase, wildChase.Text);
                }
                break;
            }
            case ActionKind.Rest:
            {
                var weights = Rules.Rest.Weights;
                var pick = rng.Next(weights.Sum());
                int option = 0;
                // The roll is a weighted pick: with weights {3,1}, a pick of 0–2 lands on option 0
                // and 3 on option 1. The loop never passes the last index, so the final option
                // takes any remainder.
                while (option < weights.Length - 1 && (pick -= weights[option]) >= 0)
                    option++;
                State.Energy += Rules.Rest.Energy[option];
                chase(TurnPart.Action, CareerText.Get("turn.rested"));
                break;
            }
            case ActionKind.Race:
            {
                var race = chosen.Race;
                raceMood = State.Mood;
                var setup = BuildRaceSetup(action.RaceKey, action.Style, action.Item, action.Moves);
                // A retry keeps the race's setup but reseeds it, so the same race is run with a
                // new roll rather than replaying the identical result.
                if (_retrying) setup = setup with { Seed = RetrySeed(State.Turn) };   // same race, fresh roll
                var result = RaceSimulator.Run(Pack, setup);   // the racer is entrant 0
                LastRace = result;
                LastSetup = setup;
                // The moves raced with become the equipped ones.
                if (LearnsMoves) State.Equipped = action.Moves.ToArray();
                // The racer is entrant 0, so its placing is the 1-based position of index 0 in the
                // placings. Rivals and regulars are offset by one because entrant 0 is the racer.
                placing = Array.IndexOf(result.Placings, 0) + 1;
                var rival = race.Rival;
                // A rival absent from the placings gives IndexOf −1, so rivalPlacing stays 0,
                // which the record later writes as null.
                if (rival != null) rivalPlacing = Array.IndexOf(result.Placings, rival.Index + 1) + 1;
                if (race.Regulars.Count > 0)
                {
                    regularPlacings = new int[Content.Scenario.Rival.Regulars.Length];
                    foreach (var r in race.Regulars)
                        regularPlacings[r.Slot] = Array.IndexOf(result.Placings, r.Index + 1) + 1;
                }
                // The item went: out of the bag, and named in the report.
                if (action.Item != null && RaceKit.ItemWent(result, 0))
                {
                    itemUsed = true;
                    Spend(action.Item);
                }
                var reward = race.Reward(placing);
                // The pickings stop at the cap (design/SKILLS.md §2): a racer at a base's cap gains nothing
                // from rewards.
                for (var i = 0; i < 5; i++) State.Stats[i] = Capped(i, reward.Stats);
                State.SkillPoints += reward.SkillPoints;
                // Pay Day coins are paid as skill points, scaled by the scenario's PayDay rate.
                var purse = RaceKit.PayDayCoins(result, 0) * Content.MoveRules.PayDay;
                State.SkillPoints += purse;
                State.Fans += reward.Fans;
                fans = reward.Fans;
                foreach (var (key, amount) in reward.Balls ?? new Dictionary<string, int>())
                    if (amount > 0)
                    {
                        State.Balls[key] = State.Balls.GetValueOrDefault(key) + amount;
                        balls.Add(new BallCount(key, Content.WildRules.BallName(key), amount));
                    }
                // Held items that land in the bag, where the scenario lets the racer hold them.
                foreach (var (key, amount) in reward.Items ?? new Dictionary<string, int>())
                    if (amount > 0 && !Start.NoItemsOrPlans && Content.Scenario.Holdable.Contains(key))
                    {
                        State.HeldItems ??= new();
                        State.HeldItems[key] = State.HeldItems.GetValueOrDefault(key) + amount;
                        itemsWon.Add(new ItemCount(key, RaceKit.ItemName(Pack, key), "held", amount));
                    }
                tmWon = TmPrize(race.Race, placing);
                level = reward.Exp;
                // A race with a cheer raises the bond of the partners the racer last trained alongside.
                if (race.Race.Cheer > 0 && !Start.NoCheer && _trainedWith.Length > 0)
                {
                    foreach (var t in _trainedWith) State.Bonds[t] = Math.Clamp(State.Bonds[t] + race.Race.Cheer, 0, Content.Partners.Bond.Max);
                    cheered = new ValueList<int>(_trainedWith);
                }
                State.Energy += Content.Scenario.Energy;
                State.Races = State.Races.Append(new RaceRecord(State.Turn, race.Race.Key, placing,
                    rivalPlacing > 0 ? rivalPlacing : (int?)null, regularPlacings, race.Rival?.Total)
                {
                    Signature = SignatureLevelsOn ? SignatureFiredAt(result) : (int?)null
                }).ToArray();
                var winner = result.Racers[result.Placings[0]].Species;
                chase(TurnPart.Race, placing == 1
                    ? CareerText.Format("turn.race.won", ("race", CareerShown.Shown(race.Race)))
                    : CareerText.Format(rivalPlacing == 1 ? "turn.race.placed-rival-won" : "turn.race.placed",
                        ("place", CareerText.Ordinal(placing)), ("field", result.Placings.Length),
                        ("race", CareerShown.Shown(race.Race)), ("rival", race.Rival?.Name),
                        ("winner", CareerText.Name("species", winner.Key, winner.Name))));
                // The rival's own result, when they didn't win.
                if (rivalPlacing > 1)
                    chase(TurnPart.Race, CareerText.Format("turn.race.rival-placed", ("rival", race.Rival.Name), ("place", CareerText.Ordinal(rivalPlacing))));
                if (itemUsed) chase(TurnPart.Race, RaceKit.UsedText(Pack, action.Item));
                if (purse > 0) chase(TurnPart.Race, CareerText.Format("turn.race.pay-day", ("points", purse)));
                var prizes = balls.Select(b => Prize("turn.ball", b.Key, b.Name, b.Count))
                    .Concat(itemsWon.Select(i => Prize("turn.item", i.Key, i.Name, i.Count)))
                    .Concat(tmWon != null ? new[] { tmWon.Name } : []).ToArray();
                if (prizes.Length > 0)
                    chase(TurnPart.Race, CareerText.Format("turn.race.prizes", ("prizes", CareerText.List(prizes, false))));
                var streak = Content.Scenario.Streak;
                // The streak counter isn't updated until after the switch, so +1 counts this race:
                // with From = 3, the third race in a row is the first that can lower the mood.
                if (State.RaceStreak + 1 >= streak.From && rng.Next(100) < streak.MoodDropChance)
                {
                    ShiftMood(-streak.MoodLoss);
                    chase(TurnPart.Race, CareerText.Format("turn.race.streak", ("n", State.RaceStreak + 1)));
                }
                if (race.Race.Goal)
                {
                    goal = race.Race.Clears(placing) ? GoalOutcome.Cleared : GoalOutcome.Missed;
                    if (goal == GoalOutcome.Missed)
                    {
                        // Setting Ended marks the career over. The venue hints below are skipped,
                        // and IsOver then awards titles instead of scheduling the next turn.
                        State.Ended = $"Finished {Ordinal(placing)} in the {race.Race.Name}; the goal was {race.Race.NeedEnglish}.";
                        chase(TurnPart.Race, CareerText.Get("turn.race.goal-missed"));
                    }
                }
                break;
            }
            case ActionKind.Center:
            {
                var cured = WorstCondition();
                State.Conditions = State.Conditions.Where(c => c != cured.Key).ToArray();
                State.Energy += Rules.Center.Energy;
                chase(TurnPart.Action, CareerText.Format("turn.center", ("center", CareerShown.ShownCenter(Content)), ("condition", CareerShown.Shown(cured))));
                break;
            }
            default:
                State.Energy += Rules.Picnic.Energy;
                ShiftMood(rng.Next(100) < Rules.Picnic.BigChance ? 2 : 1);
                chase(TurnPart.Action, CareerText.Get("turn.picnic"));
                break;
        }
        // Any turn that isn't a race breaks the streak.
        State.RaceStreak = action.Kind == ActionKind.Race ? State.RaceStreak + 1 : 0;
        // The wild Pokémon leaves after this turn if its window ended here: a last chase, unless the
        // turn already threw at it.
        if (wildChase == null && options.Wild is { Leaving: { } fleeing } && State.Sightings.Length > 0 &&
            State.Sightings[^1].StandsOn(State.Turn))
        {
            var spotted = State.Sightings[^1];
            wildChase = Throw(spotted, fleeing);
            chase(TurnPart.Chase, wildChase.Text);
        }
        // A visitor lands now, after the turn's ordinary result.
        var visitor = Visitor(action, chosen.Race, placing);
        if (visitor != null) chase(TurnPart.Visit, visitor.Text);
        // A recruit joins when the racer finishes ahead of the rival in a finals race.
        ChaseReport join = null;
        // An unplaced rival has rivalPlacing 0, which is never greater than a placing, so no
        // recruit joins in that case.
        if (rivalPlacing > placing && chosen.Race is { } racedAt && IsFinals(racedAt.Race))
        {
            join = Recruit(racedAt);
            chase(TurnPart.Recruit, join.Text);
        }
        // The egg: only a rest counts a session against it; the steps are banked, then the hatch fires
        // once at the threshold — after the turn's result, before the events.
        EggHatch hatch = null;
        // The step is only counted when every earlier condition holds, because the &&
        // short-circuits the ++. A loafed turn, a career with no egg or an egg already hatched
        // adds no step. Because the hatch records State.Hatched, it fires only once.
        if (action.Kind == ActionKind.Rest && !loafed && Start.Egg != null && State.Hatched == null
            && ++State.EggSteps >= Content.HaulRules.Eggs.Sessions)
        {
            hatch = Hatch();
            chase(TurnPart.Hatch, hatch.Text);
        }
        var friendship = Content.Events.Friendship;
        var friendshipMove = action.Kind switch
        {
            ActionKind.Train => failed || loafed ? 0 : friendship.Train,
            ActionKind.Rest => friendship.Rest,
            ActionKind.Picnic => friendship.Picnic,
            ActionKind.Race => friendship.Race,
            _ => friendship.Center
        };
        // A failed or loafed training session moves friendship by nothing. Every other action
        // moves it by its fixed amount, held to 0 to the friendship maximum.
        State.Friendship = Math.Clamp(State.Friendship + friendshipMove, 0, friendship.Max);
        // Energy is clamped only here, after every gain and loss of the turn, so the intermediate
        // sums may leave the range.
        State.Energy = Math.Clamp(State.Energy, 0, State.EnergyMax);
        var conditionsLine = ConditionsTurnEnd(rolls);
        if (conditionsLine != null) chase(TurnPart.Conditions, conditionsLine);
        // Experience is applied after the conditions resolve and before the events, so the events
        // can see whether the racer evolved this turn.
        var evolved = GainExp(level, State.Turn);
        // The moves this turn's experience taught (MOVES.md), and the ones crowded out of the pack.
        var allLearned = TakeLearned();
        if (allLearned.Count > 0) chase(TurnPart.Learned, LearnedText(allLearned));
        if (evolved != null) chase(TurnPart.Evolution, EvolvedText(evolved));
        // The career's events, raised from the turn's record.
        var events = RaiseEvent(action, chosen, failed, loafed, placing, evolved != null);
        // What next: the venue hints from where the racer stands now, none on a turn that ended the career.
        var hints = State.Ended == null ? VenueHints(State.Turn) : [];
        if (hints.Count > 0)
            chase(TurnPart.Hint, string.Join(" ", hints.Select(h => HintText(h))));
        var report = new TurnReport(State.Turn, options.Date, action, failed,
            new StatBlock(
                State.Stats[0] - statsBefore[0], State.Stats[1] - statsBefore[1],
                State.Stats[2] - statsBefore[2], State.Stats[3] - statsBefore[3], State.Stats[4] - statsBefore[4]),
            State.Energy - energyBefore, moodBefore, State.Mood, State.SkillPoints - spBefore,
            bonded, cheapBonded, hinted, action.RaceKey, placing, fans, goal, raceMood, level, State.Level, evolved, loafed, conditionsLine)
        {
            Events = new ValueList<RaisedEvent>(events.ToArray()),
            // The wild Pokémon's sighting this turn or its departure: the sheet writes the line when it's there.
            Wild = options.Wild,
            Chase = wildChase,
            // What the racer picked up.
            Balls = balls.Count == 0 ? ValueList<BallCount>.Empty : new(balls),
            Hatch = hatch,
            Visit = visitor,
            BondPartners = bondPartners, Cheered = cheered, BondMultiplier = bondMultiplier, StatBonus = statBonus,
            HeldItem = action.Item, ItemUsed = itemUsed,
            ItemsWon = itemsWon.Count == 0 ? ValueList<ItemCount>.Empty : new(itemsWon),
            TmWon = tmWon,
            Learned = allLearned,
            VenueHints = hints.Count == 0 ? ValueList<string>.Empty
                : new(hints.Select(h => HintText(h)).ToArray()),
            Recruit = join,
            RivalPlacing = rivalPlacing,
            RegularPlacings = regularPlacings == null ? ValueList<int>.Empty : new(regularPlacings),
            // What the race pays.
            Pay = chosen.Race?.Pay ?? 0,
            // The turn's text lines, each tagged with its part of the screen.
            Lines = new ValueList<TurnLine>(lines.ToArray())
        };
        _choices.Add(action.ToString());
        _playing = false;
        // The turn advances only after the report is built with the old turn number. The Coach
        // visit and signature check below look at the next turn.
        State.Turn++;
        // A finished career gets its titles; otherwise the next turn's Coach visit and signature check.
        if (IsOver)
            report = report with { Titles = new ValueList<CareerTitle>(AwardTitles()) };
        else
        {
            // The Coach's visit, on its turns, unless one is already recorded there.
            if (CoachVisitTurns.Contains(State.Turn) && CoachVisitOn(State.Turn) == null)
                report = report with { CoachVisit = CoachVisit(State.Turn) };
            if (CheckSignature(State.Turn) is { } warned)
                report = report with { SignatureCheck = warned };
        }
        // Kept for the retry buttons.
        if (_retryAction != null) _retryReport = report;
        return report;
    }

    private EvolutionReport GainExp(int exp, int turn)
    {
        var before = State.Level;
        State.Exp += Math.Max(0, exp);
        // The level never drops, even if the level table gives a lower level for the experience
        // held.
        State.Level = Math.Max(before, Content.Levels.LevelFor(State.Exp));
        if (State.Level > before) LearnMoves(before, State.Level);
        // At most one evolution per turn: no evolution happens without a level gained this call,
        // or if one is already recorded for this turn.
        if (State.Level == before || State.Evolutions.Any(e => e.Turn == turn)) return null;
        return Due(State.Level, State.StatBlock, turn) is (var into, var why) ? Evolve(into, Content.Evolutions.Text(why), turn, null) : null;
    }

    private EvolutionReport Evolve(string into, string why, int turn, string eventKey, string item = null)
    {
        if (item != null) TakeItem(item);
        var from = Species;
        var to = Pack.GetSpecies(into);
        State.Species = to.Key;
        Rerank();
        var intended = Content.Evolution.Jump(from, to);
        var now = new int[5];
        for (var i = 0; i < 5; i++)
        {
            var was = State.Stats[i];
            // The species jump is applied through the cap, so the recorded jump holds only what
            // actually landed. It is null when nothing changed.
            State.Stats[i] = Capped(i, intended[i]);
            now[i] = State.Stats[i] - was;
        }
        StatBlock jump = now.Any(x => x != 0) ? new(now[0], now[1], now[2], now[3], now[4]) : null;
        State.Evolutions = State.Evolutions.Append(
            new EvolutionRecord(turn, from.Key, to.Key, State.Level, false, eventKey, jump, item, false)).ToArray();
        return new EvolutionReport(from.Key, from.Name, to.Key, to.Name, State.Level, why, jump, item);
    }

    /// The stat jump an evolution from <paramref name="from"/> to <paramref name="to"/> would make, held
    /// to the caps <paramref name="to"/> ranks with.
    public StatBlock EvolutionJump(Species from, Species to)
    {
        var intended = Content.Evolution.Jump(from, to);
        var caps = Ranked(to).Item1;
        int Gain(int x)
        {
            var was = State.Stats[x];
            // An intended value of 4 means the stat jumps straight to the new species' cap. Any
            // other value is added to the current stat and held to that cap. As in Evolve, the
            // stat never drops, and the gain is measured from the current stat.
            var now = Math.Max(was, Math.Min(intended[x] == 4 ? caps[x] : was + intended[x], caps[x]));
            return now - was;
        }
        return new(Gain(0), Gain(1), Gain(2), Gain(3), Gain(4));
    }
}
