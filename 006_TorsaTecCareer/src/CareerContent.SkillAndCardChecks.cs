/*
 * Checks the career content against a content pack and collects each mismatch as a readable
 * message in a list instead of throwing. CheckSkills covers hint facilities and skills, hint
 * discounts, skill upgrade targets and the skill score. CheckCards checks each card sheet's
 * fields, effects, hints and story, then hands the same problems list to CheckGrowth for that
 * card. After the per-card loop it adds the cross-card rules: where star skills sit, caps on how
 * many cards share a gold or a white, partner scale values and the bond pace problems. Gold and
 * white are decided only by a skill's tier in the pack, "gold" or "normal".
 */
namespace TorsaTec.Career;

public sealed partial class CareerContent
{
    /// <summary>Checks the hint facilities and skills, the hint level discounts, skill upgrades and the skill score against the content pack.</summary>
    public IReadOnlyList<string> CheckSkills(TorsaTec.Sim.ContentPack pack)
    {
        var problems = new List<string>();
        HintRules hint = Partners.Hint;

        // A null skill map counts as empty, and each facility key must match one of
        // Rules.Facilities.
        foreach (var (facility, skills) in hint.Skills ?? new())
        {
            if (Rules.Facilities.All(f => f.Key != facility))
                problems.Add($"hint skills: unknown facility '{facility}'");
            foreach (string key in skills.Where(k => !pack.Skills.ContainsKey(k)))
                problems.Add($"hint skills for {facility}: unknown skill '{key}'");
        }

        // Discounts must stay within 0-100 and never drop from one level to the next; for [10, 20,
        // 15] only level 3 is reported, and messages count levels from 1.
        int[] lv = hint.Levels ?? [];
        for (int i = 0; i < lv.Length; i++)
            if (lv[i] is < 0 or > 100 || i > 0 && lv[i] < lv[i - 1])
                problems.Add($"hint level {i + 1}: discount {lv[i]}% doesn't fit");

        // A null Upgrades means the skill upgrades nothing; any other value must be a key in the
        // pack.
        foreach (var s in pack.Skills.Values.Where(s => s.Upgrades is not null && !pack.Skills.ContainsKey(s.Upgrades!)))
            problems.Add(s.Name + " upgrades unknown skill '" + s.Upgrades + "'");

        if (Scenario.SkillScore < 0) problems.Add("skillScore is negative");

        return problems;
    }

    /// <summary>Checks the card sheets against the content pack: species, roles, skill packages, effects, hints, stories, star skills and how many cards share a skill.</summary>
    public IReadOnlyList<string> CheckCards(TorsaTec.Sim.ContentPack pack)
    {
        var problems = new List<string>();
        // With no sheets every later check is skipped, including the star skill rule, the caps and
        // the bond pace problems, so the result is empty.
        if (Cards.Sheets.Count == 0) return problems;

        // ToDictionary throws on a repeated species key, so duplicate species stop the whole
        // check.
        var species = pack.Species.ToDictionary(s => s.Key!);
        foreach (var s in pack.Species.Where(s => !Cards.Sheets.ContainsKey(s.Key!)))
            problems.Add($"{s.Key}: no card");

        foreach (var (key, c) in Cards.Sheets)
        {
            // A sheet for a species missing from the roster is reported once, and its other
            // checks, CheckGrowth included, are skipped.
            if (!species.ContainsKey(key)) { problems.Add($"{key}: not a roster species"); continue; }
            if (!CardRoles.All.Contains(c.Role)) problems.Add($"{key}: unknown role '{c.Role}'");
            if (!CardPackages.All.Contains(c.Skills)) problems.Add($"{key}: unknown skill package '{c.Skills}'");
            // Both percentages are inclusive ranges, so 50 and 150 pass; either one out of range
            // gives a single message that shows both.
            if (c.TrainingPct is < 50 or > 150 || c.BondTrainingPct is < 50 or > 150)
                problems.Add($"{key}: sizes {c.TrainingPct}%/{c.BondTrainingPct}% outside 50-150%");
            if (c.StartGaugePlus < 0 || c.StartGaugePlus > Partners.Bond.Max)
                problems.Add($"{key}: startGaugePlus {c.StartGaugePlus} outside 0-{Partners.Bond.Max}");

            foreach (CardEffect kv in c.EffectList)
            {
                if (!CardEffects.All.Contains(kv.Kind)) problems.Add($"{key}: unknown effect '{kv.Kind}'");
                if (kv.Value <= 0) problems.Add($"{key}: {kv.Kind} value {kv.Value} isn't above 0");
                // From is the bond level at which the effect switches on and must lie within
                // 1..BondLevelMax.
                if (kv.From < 1 || kv.From > Partners.BondLevelMax)
                    problems.Add($"{key}: {kv.Kind} switches on at bond level {kv.From}, outside 1-{Partners.BondLevelMax}");
                // The kick stat is parsed case-insensitively as a Stat name, and the parsed value
                // is discarded.
                if (kv.Kind == "kick" && !Enum.TryParse(kv.Stat, true, out Stat _))
                    problems.Add($"{key}: kick without a stat ('{kv.Stat}')");
                // A guard or light of 100% or more is reported, since it would take off
                // everything.
                if (kv.Kind is "guard" or "light" && kv.Value >= 100)
                    problems.Add($"{key}: {kv.Kind} {kv.Value}% takes everything off");
            }
            // Duplicates are grouped by kind and stat, so kicks on two different stats pass while
            // two on the same stat do not; each group is reported once, however many copies it
            // has.
            foreach (var add in c.EffectList.GroupBy(kv => (kv.Kind, kv.Stat)).Where(g => g.Count() > 1))
                problems.Add($"{key}: {add.Key.Kind} twice");

            foreach (string hint in c.HintList.Where(h => !White(h)))
                problems.Add($"{key}: hint '{hint}' isn't a white skill");
            // One message covers any number of repeated hints.
            if (c.HintList.Distinct().Count() != c.HintList.Count) problems.Add($"{key}: a hint twice");

            if (c.Story is { } story)
            {
                // Gold and ChoiceGold are both optional; OfType drops the nulls before the tier
                // check.
                foreach (string gold in new[] { story.Gold, story.ChoiceGold }.OfType<string>().Where(g => !Gold(g)))
                    problems.Add($"{key}: story gold '{gold}' isn't a gold skill");
                // The lookup below runs only after Gold has confirmed the key exists, so the
                // indexer can't miss; egg is the white that the gold upgrades from.
                if (story.Gold is not null && Gold(story.Gold))
                {
                    string? egg = pack.Skills[story.Gold].Upgrades;
                    // If the gold upgrades from nothing, any fallback that is set is reported,
                    // because it can't equal null.
                    if (story.Fallback is not null && story.Fallback != egg)
                        problems.Add($"{key}: story fallback '{story.Fallback}' isn't {story.Gold}'s white '{egg}'");
                    if (egg is not null && !c.HintList.Contains(egg))
                        problems.Add($"{key}: hints don't include its gold's white '{egg}'");
                }
                if (story.Star is not null)
                {
                    // The star must exist and be flagged Star, and only then is its owner compared
                    // with this card's key.
                    if (!pack.Skills.TryGetValue(story.Star, out var star) || !star.Star) problems.Add($"{key}: story star '{story.Star}' isn't a star skill");
                    else if (star.Partner != key)
                        problems.Add($"{key}: story star '{story.Star}' is {star.Partner}'s");
                    // This check runs whether or not the star itself passed, because a star always
                    // needs a gold to replace.
                    if (story.Gold is null) problems.Add($"{key}: story star '{story.Star}' without the gold it takes the place of");
                }
                // A missing gate is allowed; any gate that is set must be "always", "success" or
                // "choice".
                if (story.Gate is not null and not ("always" or "success" or "choice")) problems.Add($"{key}: unknown story gate '{story.Gate}'");
                // The Whites list and the single White are checked together, and null entries are
                // dropped.
                foreach (string white in (story.Whites ?? []).Append(story.White).OfType<string>().Where(w => !White(w)))
                    problems.Add($"{key}: story white '{white}' isn't a white skill");
            }

            // The local White function is passed as a delegate, so CheckGrowth uses the same tier
            // test.
            CheckGrowth(key, c, problems, White, pack);
        }

        // Star skills: each is a gold of its own, on its partner's card and on no other.
        foreach (TorsaTec.Sim.SkillInfo s in pack.Skills.Values.Where(s => s.Star))
        {
            // A star skill must have gold tier and must not upgrade from another skill.
            if (s.Tier != "gold" || s.Upgrades is not null)
                problems.Add($"star skill '{s.Key}' isn't a gold of its own");
            // The sheets that carry a Star effect naming this skill are found, with case ignored
            // in the comparison.
            string[] on = Cards.Sheets.Where(p => p.Value.EffectList.Any(
                kv => kv.Kind == CardEffects.Star && string.Equals(kv.Skill, s.Key, StringComparison.OrdinalIgnoreCase))).Select(p => p.Key).ToArray();
            // The comparison with a one-item array needs exactly one such card, and it must be the
            // partner's; the partner's card plus one more card still fails.
            if (!on.SequenceEqual([s.Partner!]))
                problems.Add($"star skill '{s.Key}' is on {(on.Length == 0 ? "no card" : string.Join(", ", on))}, not {s.Partner}'s alone");
        }

        // Overshare: a gold or a white on too many cards.
        string[] skillCards = pack.Skills.Values.Where(s => s.Tier != "twilight" && s.Key != Partners.SpecialSkill && !s.Star).Select(s => s.Key).ToArray();
        string[] whites = pack.Skills.Values.Where(s => White(s.Key)).Select(s => s.Key).ToArray();
        // For each gold, this counts how many card sheets list it.
        var count = Cards.Sheets.Values.SelectMany(c => c.Gold).GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());
        // The cap is the ceiling of 1.3 times the total divided by the number of eligible skills,
        // counting skills that sit on no card. With 40 listings over 20 skills: (520 + 199) / 200
        // = 3, the ceiling of 2.6.
        if (skillCards.Length > 0 && count.Count > 0)
        {
            // A gold may be on 1.3 times the average number of cards, rounded up.
            int cap = (count.Values.Sum() * 13 + skillCards.Length * 10 - 1) / (skillCards.Length * 10);
            // Only counts strictly above the cap are reported.
            foreach (var (skill, n) in count.Where(c => c.Value > cap))
                problems.Add($"gold '{skill}' is on {n} cards, over its cap {cap}");
        }
        var hints = Cards.Sheets.Values.SelectMany(c => c.HintList).GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());
        // The same ceiling with 1.5 over all white skills applies here: 30 hints over 12 whites
        // gives (450 + 119) / 120 = 4, the ceiling of 3.75.
        if (whites.Length > 0 && hints.Count > 0)
        {
            // A white may be on 1.5 times the average number of hint lists, rounded up.
            int cap = (hints.Values.Sum() * 15 + whites.Length * 10 - 1) / (whites.Length * 10);
            foreach (var (skill, n) in hints.Where(c => c.Value > cap))
                problems.Add($"white '{skill}' is on {n} hint lists, over its cap {cap}");
        }

        if (Partners.CardRule.EffectScale < 0) problems.Add($"partners.json cards.effectScale {Partners.CardRule.EffectScale} is below 0");
        if (Partners.EvolveBoost < 0) problems.Add($"partners.json evolveBoost {Partners.EvolveBoost} is below 0");

        // Bond pace problems are appended last, after all card problems.
        problems.AddRange(BondPaceBeforeProblems());

        return problems;

        // A key missing from the pack is neither gold nor white.
        bool Gold(string skill) => pack.Skills.TryGetValue(skill, out var s) && s.Tier == "gold";
        bool White(string skill) => pack.Skills.TryGetValue(skill, out var s) && s.Tier == "normal";
    }

    /// <summary>A card's growth, checked against the story it came out of and the line behind it: the chain, the evolution, and a form raised from an earlier form of the same line.</summary>
    /// <param name="white">Whether a skill key is a white skill.</param>
    private void CheckGrowth(string key, CardSheet c, List<string> problems, Func<string, bool> white, TorsaTec.Sim.ContentPack pack)
    {
        {
            // Every perk goes through CardEffect.Validate with the kick kind, and each error is
            // prefixed with the card key and the perk's place.
            void PerkIn(string place, CardEffect p)
            {
                foreach (string e in p.Validate(CardEffects.Kick)) problems.Add($"{key}: {place}: {e}");
            }

            if (c.Grows is { } grows) PerkIn("grows", grows);
            // A Grows perk is validated even when it is then reported as useless on a card that
            // never evolves.
            if (c.Grows is not null && c.Evolves is null) problems.Add($"{key}: a Grows perk on a card that doesn't evolve");

            if (c.Stays is { } stays)
            {
                // The stays perk is wrapped as an effect switching on at level 1 so the same
                // validator can check its kind and value.
                PerkIn("stays", new CardEffect(stays.Kind, stays.Value, 1));
                if (c.Evolves is null) problems.Add($"{key}: a stays perk on a card that doesn't evolve");
            }

            string? line = StoryLineOf(key);
            // Story stays null when the card's species has no story line; the later steps depend
            // on that.
            EventInfo[]? story = line is not null ? Events.LineChains[line] : null;

            if (c.Evolves is { } ev)
            {
                if (ev.Into.Length == 0) problems.Add($"{key}: evolves into nothing");
                // Each target must be recorded in evolutions.json as evolving from this exact
                // card.
                foreach (string to in ev.Into.Where(k => Evolutions.Into(k) is null || Evolutions.Into(k)!.From != key))
                    problems.Add($"{key}: evolves into '{to}', not a next form in evolutions.json");

                // Step counts from 1 and must point at a story event that has an evolve version;
                // step 3 in a two-event story is reported.
                if (story is null) problems.Add($"{key}: evolves, but its line has no line story in events.json");
                else if (ev.Step is < 1 || ev.Step > story.Length || story[ev.Step - 1].Version is not { } step)
                    problems.Add($"{key}: evolves at story step {ev.Step}, which has no evolve version in {line}'s line story");
                else
                {
                    if (!step.Choices.Any(x => x.Evolves)) problems.Add($"{key}: {story[ev.Step - 1].Key}'s evolve version has no choice that evolves it");
                    // FindIndex gives -1 when no choice stays, and choices count from 0, so a
                    // stays perk then fails unless its Choice is also -1.
                    int stayChoice = Array.FindIndex(step.Choices, x => x.Stays);
                    if (c.Stays is { } perk && stayChoice != perk.Choice)
                        problems.Add($"{key}: its stays perk is choice {perk.Choice}, but {story[ev.Step - 1].Key}'s stays choice is {stayChoice}");
                    // This is the reverse case: a stays choice in the story needs a stays perk on
                    // the card.
                    if (c.Stays is null && stayChoice >= 0) problems.Add($"{key}: {story[ev.Step - 1].Key} has a stays choice, but the card has no stays perk");
                }
            }

            // A form raised from an earlier form of its line.
            foreach (var (from, raised) in c.Raised ?? new System.Collections.Generic.Dictionary<string, CardRaised>())
            {
                bool earlier = false;
                // This walks back through the evolution records from this card. For A to B to C
                // with C raised from A, B is tested first and then A, and the loop stops once a
                // match is found or the chain ends.
                for (string? at = key; Evolutions.Into(at!) is { } step && !earlier; at = step.From)
                    earlier = step.From == from;
                if (!earlier) problems.Add($"{key}: raised from '{from}', not an earlier form of its line");
                if (raised.Signature < 1) problems.Add($"{key}: raised from {from}: signature {raised.Signature} isn't above 0");
                if (c.EffectList.Count == 0) problems.Add($"{key}: raised from {from}, but the card has no signature");
                if (raised.Grows is { } grows1) PerkIn($"raised from {from}: grows", grows1);
                // A null kick list counts as empty.
                CardEffect[] kicks = raised.Kicks ?? [];
                foreach (CardEffect k2 in kicks)
                {
                    PerkIn("raised from " + from + ": kick", k2);
                    if (k2.Kind != "kick") problems.Add($"{key}: raised from {from}: an evolved kick of kind '{k2.Kind}'");
                }
                // Evolved kicks belong only on a final form.
                if (kicks.Length > 0 && c.Evolves is not null) problems.Add($"{key}: an evolved kick on a form that evolves again");
                // A raised form's kicks are on the facility stat of the form it was raised from.
                if (kicks.Length > 0 && earlier && Rules.Facilities.Length > 0 && pack.FindSpecies(from) is { } part)
                {
                    // The expected stat is that of the facility at the index that Specialty gives
                    // for the earlier form's species.
                    string mine = Rules.Facilities[Specialty(part)].Stat.ToString();
                    foreach (CardEffect k in kicks.Where(k => !string.Equals(k.Stat, mine, StringComparison.OrdinalIgnoreCase)))
                        problems.Add($"{key}: raised from {from}: evolved kick on {k.Stat}, not {from}'s facility stat {mine}");
                }
                // Each added hint must be a white that the card's own hint list doesn't already
                // contain.
                foreach (string h in raised.AddsHints ?? [])
                {
                    if (!white(h)) problems.Add($"{key}: raised from {from}: hint '{h}' isn't a white skill");
                    if (c.HintList.Contains(h)) problems.Add($"{key}: raised from {from}: brings hint '{h}' the card already has");
                }
            }

            // Raised or growing cards need a line story even when they don't evolve themselves.
            if (story is null && (c.Raised is not null || c.Grows is not null))
                problems.Add($"{key}: a growing card, but its line has no line story in events.json");
        }
    }
}
