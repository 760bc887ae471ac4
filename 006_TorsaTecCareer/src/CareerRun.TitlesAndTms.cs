using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed partial class CareerRun
{
    private static readonly StatBlock Zero = new StatBlock(0, 0, 0, 0, 0);
    private static readonly Regex StandInStart = new Regex(@"(^|[.!?]\s+)\{rival\}");
    public static readonly JsonSerializerOptions SaveOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };
    private static readonly AptitudeSteps NoSteps = new AptitudeSteps(0, 0, 0);
    private static readonly (SegmentKind Kind, string Skill)[] MovementSkills =
    {
        (SegmentKind.Swim, "strong-swimmer"),
        (SegmentKind.Fly, "updraft-rider"),
        (SegmentKind.Climb, "sure-footed"),
    };

    /// <summary>The racer's titles, in rulebook order.</summary>
    public IReadOnlyList<CareerTitle> Titles => State.Titles?.Select(Content.TitleOf).ToArray() ?? (IReadOnlyList<CareerTitle>)Array.Empty<CareerTitle>();

    /// <summary>Where her run stands toward every scenario title, in rulebook order: what counts toward each and what is done or still open.</summary>
    public IReadOnlyList<TitleStanding> TitleStandings() => Content.Titles.Select(Standing).ToArray();

    /// <summary>One title's place in the run: what is done, what is still open, and whether it is still one the run can win.</summary>
    public TitleStanding Standing(TitleRule rule)
    {
        var all = Content.TitleRaces(rule, Pack);
        // A result counts when its placing is from 1 up to the title's Place; placing 0 or below
        // never counts, and a result whose race is not on the scenario calendar is dropped by
        // OfType.
        var counted = State.Races.Where(r => r.Placing >= 1 && r.Placing <= rule.Place).Select(r => Content.Scenario.RaceOf(r)).OfType<CalendarRace>().Where(r => Content.TitleCounts(rule, r, Pack)).ToList();
        var now = State.Turn;
        var over = IsOver;
        // The wins required: one per distinct `each` value, a flat count, or every one of the title's races.
        int need, have;
        bool winnable;
        List<string> left;
        if (rule.Each is { } each)
        {
            var values = all.Select(r => Content.TitleValue(each, r, Pack)).Distinct().ToList();
            var got = counted.Select(r => Content.TitleValue(each, r, Pack)).ToHashSet();
            var open = values.Where(v => !got.Contains(v)).ToList();
            need = values.Count; have = need - open.Count;
            // An open value stays winnable only while some race carrying that value still falls on
            // or after the current turn; a value whose races are all past makes the title
            // unwinnable.
            winnable = open.All(v => all.Any(r => r.Turn >= now && Content.TitleValue(each, r, Pack) == v));
            left = open.Select(v => Content.TitleValueName(each, v)).ToList();
        }
        else if (rule.Count > 0)
        {
            // A title counted in wins: any `Count` wins among its races settle it.
            var awarded = all.Where(r => r.Turn >= now).Select(r => r.Turn).Distinct().Count();
            need = rule.Count; have = Math.Min(counted.Count, rule.Count);
            // Winnable when the wins already counted plus one per remaining race turn can still
            // reach Count; counted wins beyond Count still add here even though have is capped.
            winnable = counted.Count + awarded >= rule.Count;
            left = have >= need ? new List<string>() : new List<string> { CareerText.Format("titles.more", ("count", need - have)) };
        }
        else
        {
            // A race is done only when a counted win matches both its turn and its key, so winning
            // the same race in another year does not close this one.
            var open = all.Where(r => !counted.Any(c => c.Turn == r.Turn && c.Key == r.Key)).ToList();
            need = all.Count; have = need - open.Count;
            winnable = open.All(r => r.Turn >= now);
            // When a race comes round more than once in the run, a race left names its year as well.
            var twice = all.GroupBy(r => r.Key).Any(g => g.Count() > 1);
            left = open.Select(r => twice ? CareerText.Format("titles.race-year", ("race", CareerShown.Shown(r)), ("year", Content.YearName(Content.YearOf(r.Turn)))) : CareerShown.Shown(r)).ToList();
        }
        // need > 0 keeps a title whose race list is empty from counting as earned when have and
        // need are both zero.
        var earned = need > 0 && have >= need;
        // An earned title stays open even after the run is over; an unearned one is open only
        // while the run goes on and the title is still winnable.
        return new TitleStanding(rule, have, need, earned, earned || (!over && winnable), left);
    }

    /// <summary>The titles a race she is about to enter would count toward.</summary>
    public IReadOnlyList<TitleStanding> CountsToward(CalendarRace race) => CountsToward(race, TitleStandings());

    /// <summary>The last-invitation stake the race carries: its title and how many of its races are left from this one on — `null` when the race carries none.</summary>
    public (TitleRule Title, int Races)? FinalsStake(CalendarRace race)
    {
        // Only a race in the run's final year can carry the stake, and only for a title every run offers, won at first place, whose named races include it.
        if (race.Turn > Content.Rules.Turns || Content.YearOf(race.Turn) < Content.Rules.Years.Length) return null;
        foreach (var rule in Content.Titles)
        {
            // The first matching title in rulebook order wins; later titles are not checked once
            // one returns.
            if (!(rule.EveryRun && rule.Place == 1 && rule.Races is { Length: > 0 } span && span.Contains(race.Key))) continue;
            var all = Content.TitleRaces(rule, Pack);
            if (!all.Any(r => r.Turn == race.Turn && r.Key == race.Key)) continue;
            // The last invitation when every one of the title's races before this one was won.
            var earlier = all.Where(r => r.Turn < race.Turn).ToList();
            // The stake applies only while every earlier race of the title was won at first place;
            // one earlier race that was lost or skipped drops the stake for that title.
            if (!earlier.All(r => State.Races.Any(x => x.Turn == r.Turn && x.Key == r.Key && x.Placing == 1))) continue;
            // The count includes this race. For example, with races on turns 60, 66 and 72 and
            // this one on 66, the count is 2.
            return (rule, all.Count(r => r.Turn >= race.Turn));
        }
        return null;
    }

    /// <summary>The titles each race ahead would count toward, keyed by turn and race, for titles that name their races. Read close to the running turn; a spent race is no longer counted.</summary>
    public IReadOnlyDictionary<(int Turn, string Key), IReadOnlyList<TitleStanding>> TitleMarks()
    {
        var marks = new Dictionary<(int, string), IReadOnlyList<TitleStanding>>();
        // An empty map means no marks: a finished run, or a pack with no titles.
        if (IsOver || Content.Titles.Count == 0) return marks;
        var standings = TitleStandings().Where(s => s.Rule.Races is { Length: > 0 }).ToArray();
        foreach (var race in Content.Scenario.Races.Where(r => r.Turn >= State.Turn))
        {
            var counted = CountsToward(race, standings);
            if (counted is { Count: > 0 }) marks[(race.Turn, race.Key)] = counted;
        }
        return marks;
    }

    /// <summary>The open titles, out of the given standings, that a race still to be run would count toward.</summary>
    private IReadOnlyList<TitleStanding> CountsToward(CalendarRace race, IReadOnlyList<TitleStanding> standings)
    {
        // A race already past, or one not offered, counts toward nothing, and neither does any
        // race once the run is over.
        if (IsOver || race.Turn < State.Turn || !Content.Offered(race)) return Array.Empty<TitleStanding>();
        var counted = new List<TitleStanding>();
        foreach (var standing in standings)
        {
            if (standing.Earned || !standing.Open) continue;
            if (!Content.TitleCounts(standing.Rule, race, Pack)) continue;
            // For a per-value title, the race counts only if its value is still among the unwon
            // values, so a second win at a value already taken is not marked.
            if (standing.Rule.Each is { } each && !standing.Left.Contains(Content.TitleValueName(each, Content.TitleValue(each, race, Pack)))) continue;
            counted.Add(standing);
        }
        return counted;
    }

    /// <summary>Awards every earned title in rulebook order, each granting its stat pay as far as the caps allow, and records them.</summary>
    private IReadOnlyList<CareerTitle> AwardTitles()
    {
        var records = new List<TitleRecord>();
        foreach (var rule in Content.Titles)
        {
            if (!Standing(rule).Earned) continue;
            // Five entries, one for each stat in the StatBlock.
            var granted = new int[5];
            for (var i = 0; i < 5; i++)
            {
                var before = State.Stats[i];
                // Capped applies the stat caps, so granted records the change that actually
                // happened and not the listed pay. For example, pay 20 with 8 left below the cap
                // records 8.
                State.Stats[i] = Capped(i, rule.PayList[i]);
                granted[i] = State.Stats[i] - before;
            }
            records.Add(new TitleRecord(rule.Key, granted));
        }
        // null rather than an empty array when nothing was earned, so Titles reads as empty
        // through its null check.
        State.Titles = records.Count == 0 ? null : records.ToArray();
        return Titles;
    }

    /// <summary>Does the pack hide and pay TM finds out? Off when the run is started without them, and where the pack carries no TMs.</summary>
    public bool PaysTms => !Start.NoTms && Content.WildRules.FindRule.ItemList.Any(i => i.Kind == "tm");

    /// <summary>Is this choice a TM being taught (`use:tm-{item}`)?</summary>
    public static bool IsTeach(string choice) => choice.StartsWith("use:tm-", StringComparison.Ordinal);

    /// <summary>Every TM in her bag that the pack knows, as it would be used now.</summary>
    public IReadOnlyList<TmOffer> Tms => Content.WildRules.FindRule.ItemList.Where(i => i.Kind == "tm" && State.Items.GetValueOrDefault(i.Key) > 0).Select(i => TmFor(i.Key)).OfType<TmOffer>().ToArray();

    /// <summary>What one of her TMs would do if it were used now — `null` when the bag holds none or the pack doesn't know it. CanUse is whether it would: a known TM blocked here still waits in the bag, so the note can say why.</summary>
    public TmOffer? TmFor(string item)
    {
        if (State.Items.GetValueOrDefault(item) is <= 0
            || Content.WildRules.FindRule.Item(item) is not { Kind: "tm" } i
            || i.Move is not { } moveKey
            || Pack.Moves.FirstOrDefault(m => m.Key == moveKey) is not { } move)
            return null;
        // The block reasons are checked in order: no race moves at all, then a move already known,
        // then a species that cannot learn it.
        var block = LearnsMoves
            ? LearnedMoves.Contains(moveKey) ? TmBlock.Knows
                : i.Teaches(State.Species) ? TmBlock.None : TmBlock.CantLearn
            : TmBlock.NoMoves;
        return new TmOffer(item, i.Shown, i.Number, moveKey, CareerText.Name("move", moveKey, move.Name), move.Type, move.Family, State.Items.GetValueOrDefault(item), block,
            block == TmBlock.None && EquippedMoves.Count < 4, UsePrefix + item);
    }

    /// <summary>Teach her what a TM carries: the move joins what she knows, equipped while fewer than four are, and the TM goes.</summary>
    public LearnedMove UseTm(string item)
    {
        // A pending event must be answered first, so a TM cannot be used in the middle of a
        // choice.
        if (PendingRecord is { } record)
            throw new InvalidOperationException($"Answer the event '{record.Key}' from turn {record.Turn} first (ChooseEvent).");
        if (IsOver) throw new InvalidOperationException("The career is over: a TM left in the bag goes to the collection.");
        if (TmFor(item) is not { } offer)
            throw new ArgumentException($"The bag holds no TM '{item}' to use.");
        if (!offer.CanUse)
        {
            var why = offer.Block switch
            {
                TmBlock.NoMoves => Species.Name + " doesn't learn race moves in this career.",
                TmBlock.Knows => Species.Name + " knows " + offer.MoveName + " already.",
                _ => $"{Species.Name} can't learn {offer.MoveName} from {offer.Name}.",
            };
            throw new ArgumentException(why);
        }
        State.Moves = LearnedMoves.Append(offer.Move).ToArray();
        if (offer.Equips) State.Equipped = EquippedMoves.Append(offer.Move).ToArray();
        TakeItem(item);
        // The use is recorded among the choices only after the move, the equipped list and the bag
        // have all changed.
        _choices.Add(offer.Use);
        return new LearnedMove(offer.Move, Pack.GetMove(offer.Move).Name, offer.Equips, RacerName);
    }

    /// <summary>Use an item from the bag: a TM is taught (UseTm), anything else goes to UseStone.</summary>
    public void Use(string item)
    {
        if (Content.WildRules.FindRule.Item(item) is { Kind: "tm" }) UseTm(item);
        else UseStone(item);
    }

    /// <summary>The turn's TM find, or `null` when none comes: off its own stream, a chance that depends on whether the wild one was caught, then an item drawn from the camp's table for a camp sighting, else the facility's. The TM goes to the bag and the finds; `Teaches` names its move when she can use it now.</summary>
    private ChaseFind? TmFind(WildSighting w, bool caught)
    {
        if (!PaysTms) return null;
        var rule = Content.WildRules.FindRule;
        var tmRule = rule.TmRule;
        // Each turn has its own derived stream, so the TM roll does not shift the other draws from
        // the seed for that turn.
        var roll = Rng.Derive(Start.Seed, TmFindStream + (ulong)State.Turn);
        var chance = roll.Next(100);
        // Both values are drawn before the chance is checked, so a roll that finds nothing uses
        // the stream the same way as a roll that finds something.
        var pick = roll.NextULong();
        // A camp sighting uses the camp table only when that table has entries; otherwise it falls
        // back to the facility's table.
        var bySpecies = w.Source == "camp" && tmRule.Table("camp").Length > 0;
        var table = bySpecies ? tmRule.Table("camp") : tmRule.Table(w.Facility);
        if (chance >= tmRule.Chance(caught) || table.Length == 0) return null;
        var (entries, weights) = FindDraw(table, tmRule.Fit, false);
        // A drawn entry that is not a TM item gives no find, and nothing goes to the bag or the
        // finds.
        if (rule.Item(entries[PickIndex(weights, pick)].Item) is not { Kind: "tm" } i) return null;
        var fits = FindFits(i.Key);
        State.Finds = State.Finds.Append(new WildFind(State.Turn, w.Facility, i.Key, caught)).ToArray();
        GiveItem(i.Key);
        var offer = TmFor(i.Key);
        // The move is named only when the TM can be taught now; otherwise the text just says it
        // went to the bag.
        var text = offer is { CanUse: true }
            ? CareerText.Format("turn.find.tm", ("item", i.Shown), ("racer", RacerName), ("move", offer.MoveName))
            : CareerText.Format("turn.find.bag", ("item", i.Shown));
        return new ChaseFind(i.Key, i.Shown, i.Kind, 0, 0, 0, caught, null, null, text) { Teaches = offer is { CanUse: true } ? offer.Move : null, Fits = fits };
    }

    /// <summary>The race's TM prize for a win, or `null`: the race's own TM when it names one, else a roll off its own stream against the tier's win chance and a draw from the venue's table. The TM goes to the bag.</summary>
    private ItemCount? TmPrize(CalendarRace race, int placing)
    {
        if (!PaysTms || placing != 1) return null;
        var rule = Content.WildRules.FindRule;
        var key = race.Tm;
        if (key == null)
        {
            var draws = rule.TmRule;
            var chance = draws.Win(race.Tier);
            var prize = draws.Venue(Content.Tracks.VenueOf(race.Course)?.Key);
            if (chance <= 0 || prize.Length == 0) return null;
            // The prize stream is separate from the find stream, so a find and a prize on the same
            // turn do not share draws.
            var roll = Rng.Derive(Start.Seed, TmPrizeStream + (ulong)State.Turn);
            var chance100 = roll.Next(100);
            var pick = roll.NextULong();
            if (chance100 >= chance) return null;
            key = prize[PickIndex(prize.Select(e => e.Weight).ToList(), pick)].Item;
        }
        // Whether it is the race's own TM or a drawn one, a key that is not a TM item gives no
        // prize.
        if (rule.Item(key) is not { Kind: "tm" } item) return null;
        GiveItem(item.Key);
        return new ItemCount(item.Key, item.Shown, item.Kind, 1, false);
    }

}
