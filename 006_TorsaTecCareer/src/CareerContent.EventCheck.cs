/*
 * Checks one event from a content pack's events and records every rule it breaks as a readable
 * line in a shared problems list, so nothing throws and one event can report many problems. An
 * EventCheck instance holds what each check compares against: the career content, the pack, the
 * list it reports into, the set of keys seen so far, the known condition keys and the known action
 * names. CheckEvent is called once per event, with chain set for a line story step, which swaps in
 * stricter or different rules. CheckConditions validates condition-key lists, and EventKinds
 * supplies the accepted kinds and which of them evolve.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// The content of a career run, held in data files (a content pack's career.json), not code.
/// </summary>
public sealed partial class CareerContent
{
    private sealed partial class EventCheck
    {
        /// <summary>
        /// No check returns early, so every rule is tested; chain switches off the kind and weight
        /// rules and switches on the speaker, storyChoice and evolve-version rules of a chain step.
        /// </summary>
        internal void CheckEvent(EventInfo e, bool chain)
        {
            // A blank key is still added to keys below, so a second blank key also reports "used
            // twice".
            if (string.IsNullOrWhiteSpace(e.Key) || e.Key.Contains(':'))
                problems.Add("event '" + e.Key + "': a key can't be empty or hold ':'");
            // keys lives beyond this call, so only the second and later events with a key are
            // reported, never the first.
            if (!keys.Add(e.Key))
                problems.Add("event " + e.Key + ": the key is used twice");
            // A chain step's kind is never checked against EventKinds.All.
            if (!chain && !EventKinds.All.Contains(e.Kind))
                problems.Add($"event {e.Key}: unknown kind '{e.Kind}'");
            if (string.IsNullOrWhiteSpace(e.Title) || string.IsNullOrWhiteSpace(e.Text))
                problems.Add("event " + e.Key + ": no title or text");

            // Any speaker other than these three role names must be a species key in the pack.
            bool knownSpeaker = e.Speaker == "racer" || e.Speaker == "partner" || e.Speaker == "rival";
            if (!knownSpeaker && pack.FindSpecies(e.Speaker) == null)
                problems.Add($"event {e.Key}: unknown speaker '{e.Speaker}'");
            // For example, a rival event with speakerName set but stranger null, or with a
            // stranger that isn't a species, is reported.
            if (e.Speaker == "rival" && (e.Stranger == null || pack.FindSpecies(e.Stranger) == null || string.IsNullOrWhiteSpace(e.SpeakerName)))
                problems.Add("event " + e.Key + ": a rival event needs its stand-in, a stranger species and a speakerName, for a career without a rival");
            if (e.Speaker != "rival" && e.Stranger != null)
                problems.Add("event " + e.Key + ": only a rival event takes a stranger");
            if (chain && e.Speaker != "partner")
                problems.Add("event " + e.Key + ": a chain step's speaker is its partner");

            // Weight is ignored for chain steps; a weight of 0 is reported like a negative one.
            if (!chain && e.Weight <= 0)
                problems.Add($"event {e.Key}: weight {e.Weight} never fires");
            // Max and Cooldown are nullable, and a comparison with null is false, so an absent
            // value passes.
            if (e.Max < 0 || e.Cooldown < 0)
                problems.Add("event " + e.Key + ": a negative max or cooldown");
            if (chain && (e.Max.HasValue || e.Cooldown.HasValue || e.Once))
                problems.Add("event " + e.Key + ": a chain step comes once; it takes no max, cooldown or once");
            if (e.Once && e.Max.HasValue)
                problems.Add("event " + e.Key + ": once and max both say how often it comes");

            // storyChoice must index both the step's choices and its version's choices: with 3
            // choices, storyChoice 3 fails; on a non-chain event, any value fails.
            if (e.StoryChoice is int storyChoice
                && (!chain || storyChoice < 0 || storyChoice >= e.Choices.Length
                    || (e.Version != null && storyChoice >= e.Version.Choices.Length)))
                problems.Add($"event {e.Key}: storyChoice {storyChoice} isn't a choice of a chain step");

            // A null After list counts as empty.
            foreach (var action in e.After ?? Array.Empty<string>())
            {
                if (!actions.Contains(action))
                    problems.Add($"event {e.Key}: unknown action '{action}'");
            }

            if (e.MaxPlacing < 0 || e.MinPlacing < 0)
                problems.Add("event " + e.Key + ": a negative placing");
            // The race rule applies only when After is given; with no After list, a placing
            // passes.
            if ((e.MaxPlacing > 0 || e.MinPlacing > 0) && e.After != null && !e.After.Contains("race"))
                problems.Add("event " + e.Key + ": a placing only fits after a race");
            // A maxPlacing of 0 means no upper bound: minPlacing 5 with maxPlacing 3 fails, as
            // does a minPlacing above the field size.
            if (e.MinPlacing > content.Scenario.Field.Size || (e.MaxPlacing > 0 && e.MinPlacing > e.MaxPlacing))
                problems.Add($"event {e.Key}: no placing fits minPlacing {e.MinPlacing}{(e.MaxPlacing > 0 ? $" and maxPlacing {e.MaxPlacing}" : "")}");

            // held is true, so "bad" and "good" are accepted here.
            CheckConditions("event " + e.Key + " needs", e.Needs, true);
            CheckConditions("event " + e.Key + " without", e.Without, true);

            bool evolves = EventKinds.Evolves(e.Kind);
            var version = e.Version;
            // A kind that evolves must have a non-version Evolve choice, and other kinds must not:
            // a "stone" event with Evolve null gets "needs", and an "event" with a plain Evolve
            // gets "only an evolution event has".
            if (evolves != (e.Evolve != null && !e.Evolve.IsVersion))
                problems.Add($"event {e.Key}: {(evolves ? "an evolution event needs" : "only an evolution event has")} an evolve choice");
            if (version != null && !chain)
                problems.Add("event " + e.Key + ": only a line story step has an evolve version");

            // The event's own Evolve joins the scan below only when it isn't a version, so
            // Evolves, Stays and Into are accepted only on choices of e.Version.
            var ownEvolve = e.Evolve == null || e.Evolve.IsVersion
                ? Array.Empty<EventChoiceInfo>()
                : new EventChoiceInfo[] { e.Evolve };
            foreach (var choice in e.Choices.Concat(ownEvolve).Where(c => c.Evolves || c.Stays || c.Into != null))
                problems.Add($"event {e.Key}, '{choice.Label}': evolves, stays and into belong to a line story step's evolve version");

            if (version != null)
            {
                // The version's choices stand in for the step's choices one for one, so the counts
                // must match.
                if (version.Choices.Length != e.Choices.Length)
                    problems.Add($"event {e.Key}: its evolve version has {version.Choices.Length} choices, the step {e.Choices.Length}");
                // For example, with 72 career turns, fromTurn 0 or 73 fails, as does any turn
                // listed in Camp.
                if (version.FromTurn < 1 || version.FromTurn > content.Rules.Turns || content.Rules.Camp.Contains(version.FromTurn))
                    problems.Add($"event {e.Key}: its evolve version's fromTurn {version.FromTurn} isn't a career turn outside summer camp");
                if (string.IsNullOrWhiteSpace(version.Text))
                    problems.Add("event " + e.Key + ": its evolve version has no text");
                foreach (var choice in version.Choices.Where(c => c.Into != null && !c.Evolves))
                    problems.Add($"event {e.Key}, '{choice.Label}': into without evolves");
                foreach (var choice in version.Choices.Where(c => c.Evolves && c.Stays))
                    problems.Add($"event {e.Key}, '{choice.Label}': evolves and stays both");
                // At least one version choice must set Evolves.
                if (!version.Choices.Any(c => c.Evolves))
                    problems.Add("event " + e.Key + ": its evolve version has no choice that evolves the partner");
            }

            // Bag is rejected on every step choice, every version choice and the version itself,
            // leaving e.Evolve as the only place for it.
            if (e.Choices.Concat(version?.Choices ?? Array.Empty<EventChoiceInfo>()).Any(c => c.Bag) || (version != null && version.Bag))
                problems.Add("event " + e.Key + ": only an evolve choice hands an item over into the bag");

            // A bag evolve choice is allowed only on a stone event.
            if (e.Evolve != null && e.Evolve.Bag)
            {
                if (e.Kind != "stone")
                {
                    problems.Add("event " + e.Key + ": only a stone event's evolve choice finds an item for the bag");
                }
                else
                {
                    // Collects every distinct item named by any evolution condition in the whole
                    // content, not just items tied to this event.
                    var items = content.Evolutions.All
                        .SelectMany(evolution => evolution.Conditions)
                        .Select(condition => condition.Item)
                        .OfType<string>()
                        .Distinct();
                    // These checks don't depend on this event, so a bad item is reported again for
                    // each stone event with a bag evolve choice.
                    foreach (var item in items)
                    {
                        var find = content.WildRules.FindRule.Item(item);
                        if (find == null || find.Kind != "stone")
                            problems.Add($"event {e.Key}: '{item}' (evolutions.json) isn't a stone in career.json's wild.finds, so the bag can't hold it");
                    }
                }
            }

            // An event whose only choice is Evolve counts as having one choice.
            if (e.Choices.Length + (e.Evolve != null ? 1 : 0) == 0)
                problems.Add("event " + e.Key + ": no choices");

            // When a version exists, its choices are checked in place of e.Evolve, so e.Evolve's
            // label and outcomes go unchecked here.
            var moreChoices = version?.Choices
                ?? (e.Evolve != null ? new EventChoiceInfo[] { e.Evolve } : Array.Empty<EventChoiceInfo>());
            foreach (var choice in e.Choices.Concat(moreChoices))
            {
                if (string.IsNullOrWhiteSpace(choice.Label))
                    problems.Add("event " + e.Key + ": a choice without a label");

                var outcomes = choice.Outcomes;
                // Null or empty outcomes skip this check; chances of 60 and 30 report 90.
                if (outcomes != null && outcomes.Length > 0 && outcomes.Sum(o => o.Chance) != 100)
                    problems.Add($"event {e.Key}, '{choice.Label}': outcome chances add up to {outcomes.Sum(o => o.Chance)}, not 100");

                // Once a choice has outcomes, any effect set on the choice itself is reported,
                // because the outcomes carry its effects.
                if (choice.Outcomes != null && choice.Outcomes.Length > 0
                    && (choice.Stats != null || choice.All != 0 || choice.Energy != 0 || choice.Mood != 0
                        || choice.SkillPoints != 0 || choice.Bond != 0 || choice.BondAll != 0 || choice.Hint != 0
                        || choice.Exp != 0 || choice.Friendship != 0 || choice.Add != null || choice.Cure != null
                        || choice.Text != null || choice.Style != null))
                    problems.Add($"event {e.Key}, '{choice.Label}': a choice with outcomes gives nothing of its own (put it in each outcome)");

                foreach (var outcome in choice.Each)
                {
                    // held is false for added conditions, so "bad" and "good" are unknown here,
                    // while the cure list below accepts them.
                    CheckConditions($"event {e.Key}, '{choice.Label}'", outcome.Add, false);
                    CheckConditions($"event {e.Key}, '{choice.Label}'", outcome.Cure, true);
                    // Bond is allowed only when the speaker is "partner".
                    if (outcome.Bond != 0 && e.Speaker != "partner")
                        problems.Add($"event {e.Key}, '{choice.Label}': bond goes to a speaking partner");
                    // A style that Apts.Parse can't read fails the pattern and is reported just
                    // like a parsed style that isn't a running style.
                    if (outcome.Style != null && (Apts.Parse(outcome.Style) is not Apt style || !Apts.IsStyle(style)))
                        problems.Add($"event {e.Key}, '{choice.Label}': style '{outcome.Style}' isn't a running style (front, pace, late, end)");
                }
            }

            var catchInfo = e.Catch;
            if (catchInfo != null)
            {
                // Both bounds are inclusive, so 0 and 100 pass.
                if (catchInfo.Chance < 0 || catchInfo.Chance > 100)
                    problems.Add($"event {e.Key} catch: chance {catchInfo.Chance} is outside 0-100");
                if (catchInfo.Species == null && catchInfo.Pool == null)
                    problems.Add("event " + e.Key + " catch: name a species or a pool");
                if (catchInfo.Species != null)
                {
                    // The species must exist in the pack and must not be legendary.
                    Species species = pack.Species.FirstOrDefault(s => s.Key == catchInfo.Species);
                    if (species == null || species.Legendary)
                        problems.Add($"event {e.Key} catch: '{catchInfo.Species}' isn't a playable species");
                }
                // A pool must name the key of one of the rules' facilities.
                if (catchInfo.Pool != null && content.Rules.Facilities.All(f => f.Key != catchInfo.Pool))
                    problems.Add($"event {e.Key} catch: unknown pool facility '{catchInfo.Pool}'");
                if (catchInfo.Level < 0 || catchInfo.Level > 100)
                    problems.Add($"event {e.Key} catch: level {catchInfo.Level} is outside 0-100");
            }
        }
    }
}

public sealed partial class CareerContent
{
    /// <summary>One pass of the event checks: what they report into and what they check against.</summary>
    private sealed partial class EventCheck(CareerContent content, ContentPack pack, List<string> problems,
        HashSet<string> keys, HashSet<string> conditions, string[] actions)
    {
        /// <summary>A problem for each condition key in the list that events.json's conditions don't hold;
        /// "bad" and "good" stand for any held condition where <paramref name="held"/> says the list asks about held ones.</summary>
        private void CheckConditions(string where, string[]? list, bool held)
        {
            // A null list checks nothing; "bad" and "good" are accepted only when held is true.
            foreach (var key in list ?? [])
                if (!conditions.Contains(key) && !(held && key is "bad" or "good"))
                    problems.Add($"{where}: unknown condition '{key}'");
        }
    }
}

/// <summary>The kinds of events.json's events.</summary>
public static class EventKinds
{
    public const string Plain = "event";
    public const string Stone = "stone";
    public const string Trade = "trade";
    public const string Friendship = "friendship";
    /// <summary>An event that replays one already lived.</summary>
    public const string Rewatch = "rewatch";

    public static readonly string[] All = [Plain, Stone, Trade, Friendship, Rewatch];

    /// <summary>Whether an event of this kind evolves the racer.</summary>
    public static bool Evolves(string? kind) => kind is Stone or Trade or Friendship;
}
