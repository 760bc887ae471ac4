/*
 * Turns an ability's race reactions from a content pack into a short player-facing description,
 * and classifies whether an ability does anything in a race. Reactions filters the pack's reaction
 * list by the race rules. Use, Works and Text build on that filtered list together with the
 * ability's family. Line folds reactions into at most three sentences by merging related entries
 * before falling back to Phrase. Moments and MomentsOn pull ability-sourced events out of a
 * finished race.
 */
using TorsaTec.Career;
using TorsaTec.Sim;
namespace TorsaTec.Career
{
    public static class RaceAbility
    {
        /// <summary>
        /// Returns an empty list when the rules turn reactive abilities off or the pack has no
        /// entry for the key. Otherwise it drops BerryEarly and Harvest effects, so every other
        /// method here treats berry-only abilities as having no reactions.
        /// </summary>
        public static IReadOnlyList<ReactionInfo> Reactions(ContentPack pack, string ability, RaceRules rules)
        {
            return !rules.ReactiveAbilities || !pack.Reactions.TryGetValue(ability, out ReactionInfo[] v) ? Array.Empty<ReactionInfo>() : v.Where(x => x.Effect != ReactionEffect.BerryEarly && x.Effect != ReactionEffect.Harvest).ToArray();
        }
        public static AbilityUse Use(ContentPack pack, AbilityInfo a, RaceRules rules)
        {
            // Any nonzero family value counts as a family effect. The placeholder that Of builds
            // uses zero, so it never counts.
            bool family = a.Family != 0;
            bool reactive = Reactions(pack, a.Key, rules).Count > 0;
            // Four outcomes: family plus reaction gives Both, only one of them gives Family or
            // Reaction, and neither gives Nothing.
            return family ? (reactive ? AbilityUse.Both : AbilityUse.Family) : reactive ? AbilityUse.Reaction : AbilityUse.Nothing;
        }
        /// <summary>
        /// True whenever Use yields anything other than the enum's zero value.
        /// </summary>
        public static bool Works(ContentPack pack, AbilityInfo a, RaceRules rules) => Use(pack, a, rules) != 0;
        /// <summary>
        /// If the species has no ability with this key, it returns a placeholder that reuses the
        /// key for its first two fields and has zero family and weather. Callers therefore always
        /// get a non-null value.
        /// </summary>
        public static AbilityInfo Of(Species s, string key) => s.Abilities.FirstOrDefault(a => a.Key == key) ?? new AbilityInfo(key, key, false, (AbilityFamily)0, (Weather)0, Hazard.None);
        /// <summary>
        /// Collects events this racer caused through an ability; the "ability:" source prefix is
        /// matched ordinally.
        /// </summary>
        public static IReadOnlyList<RaceEvent> Moments(RaceResult race, int racer) => race.Events.Where(e => e.Racer == racer && e.Source.StartsWith("ability:", StringComparison.Ordinal)).ToList();
        /// <summary>
        /// The reverse of Moments: ability events from other racers that landed on this racer.
        /// Self-targeted events are excluded.
        /// </summary>
        public static IReadOnlyList<RaceEvent> MomentsOn(RaceResult race, int racer) => race.Events.Where(e => e.Racer != racer && e.Target == racer && e.Source.StartsWith("ability:", StringComparison.Ordinal)).ToList();
        /// <summary>
        /// Returns null only when Reactions is empty; otherwise it returns up to three sentences
        /// joined by spaces.
        /// </summary>
        public static string? Line(ContentPack pack, AbilityInfo a, RaceRules rules)
        {
            IReadOnlyList<ReactionInfo> rs = Reactions(pack, a.Key, rules);
            if (rs.Count == 0) return null;
            List<string> parts = [];
            // All unconditional immunities are merged into one capitalized sentence rather than
            // one sentence each. Two reactions with the same match give one entry after Distinct.
            List<string> immunity = rs.Where(x => x.On == ReactionTrigger.Always && x.Effect == ReactionEffect.Immune).Select(x => Immunity(x.Match)).Distinct().ToList();
            if (immunity.Count > 0) Add(CareerText.Cap(CareerText.Format("abilities.immunities", ("immunities", CareerText.List(immunity, false)))));
            List<string> speedy = [];
            // Collects the distinct types of every HitByType speed-up so they can be named
            // together in a single clause.
            List<string> pool = rs.Where(x => x.Effect == ReactionEffect.SpeedUp && x.On == ReactionTrigger.HitByType).Select(x => x.Type).Distinct().ToList();
            List<string> poolName = pool.Select(TypeName).ToList();
            foreach (ReactionInfo x in rs)
            {
                if (x.Effect != ReactionEffect.SpeedUp) continue;
                // Gate and Tick speed-ups fall to null here and are phrased later through Phrase.
                // A HitByType entry is never reached with an empty pool, because its own type is
                // in the pool.
                string? w = x.On switch
                {
                    ReactionTrigger.HitByType when x.Type == pool[0] => CareerText.Format("abilities.when.type", ("types", CareerText.List(poolName, true))),
                    ReactionTrigger.HitByMove => CareerText.Get("abilities.when.move"),
                    ReactionTrigger.HitSuper => CareerText.Get("abilities.when.super"),
                    ReactionTrigger.Intimidated => CareerText.Get("abilities.when.intimidated"),
                    ReactionTrigger.Overtaken => CareerText.Get("abilities.when.overtaken"),
                    ReactionTrigger.Overtaking => CareerText.Get("abilities.when.overtaking"),
                    ReactionTrigger.Stumble => CareerText.Get("abilities.when.stumble"),
                    _ => null
                };
                // Identical clauses from repeated triggers appear only once in the combined
                // sentence.
                if (w != null && !speedy.Contains(w)) speedy.Add(w);
            }
            // All collected speed-up conditions become one sentence, built by SpeedsUp.
            if (speedy.Count > 0) Add(SpeedsUp(CareerText.List(speedy, true)));
            // Skips the immunities and the non-Gate, non-Tick speed-ups already covered above. The
            // rest is grouped by effect, status, match and whether Seconds is positive, so
            // variants that differ only in trigger can be merged.
            foreach (IGrouping<(ReactionEffect, StatusCondition, string, bool), ReactionInfo> g in rs.Where(x => x.On != ReactionTrigger.Always || x.Effect != ReactionEffect.Immune).Where(x => !(x.Effect == ReactionEffect.SpeedUp && x.On is not (ReactionTrigger.Gate or ReactionTrigger.Tick))).GroupBy(x => (x.Effect, x.Status, x.Match, x.Seconds > 0)))
            {
                ReactionInfo first = g.First();
                if (first.Effect == ReactionEffect.WeatherSpeed)
                {
                    // A group of weather speed-ups becomes one sentence listing each distinct
                    // weather, instead of one per weather.
                    Add(CareerText.Format("abilities.weather.speed", ("weathers", CareerText.List(g.Select(x => WeatherWord(x.Weather)).Distinct().ToList(), true))));
                    continue;
                }
                // The pattern binds before &&, so this reads as (RivalStatus or RivalStamina) and
                // more than one member. An example is a contact reaction and a hit reaction with
                // the same status, which merge into one contact-or-hit sentence.
                if (first.Effect is ReactionEffect.RivalStatus or ReactionEffect.RivalStamina && g.Count() > 1)
                {
                    Add(first.Effect == ReactionEffect.RivalStatus ? CareerText.Format("abilities.contact-or-hit.status", ("verb", StatusVerb(first.Status))) : CareerText.Get("abilities.contact-or-hit.stamina"));
                    continue;
                }
                // Members that were not merged each get their own phrase; Add still drops exact
                // duplicates.
                foreach (ReactionInfo x in g) Add(Phrase(x));
            }
            // Both indexes are looked up by exact text, so this only fires when Phrase produced
            // both the all-moves boost and the lowered-accuracy sentences.
            int boostAll = parts.IndexOf(CareerText.Get("abilities.boost.all"));
            int accuracyDown = parts.IndexOf(CareerText.Get("abilities.accuracy.down"));
            if (boostAll >= 0 && accuracyDown >= 0)
            {
                // The boost sentence's slot is overwritten before the accuracy entry is removed.
                // The combined text therefore takes the boost's position whichever came first.
                parts[boostAll] = CareerText.Get("abilities.hustle");
                parts.RemoveAt(accuracyDown);
            }
            // Only the first three sentences are kept, in the order they were added: immunities,
            // then speed-ups, then grouped effects.
            return string.Join(" ", parts.Take(3));
            // Local helper shared by every step above; it ignores a sentence already present.
            void Add(string s) { if (!parts.Contains(s)) parts.Add(s); }
        }
        /// <summary>
        /// familyText is supplied by the caller and used as given for family abilities.
        /// </summary>
        public static string Text(ContentPack pack, AbilityInfo a, RaceRules rules, string familyText)
        {
            string? line = Line(pack, a, rules);
            AbilityUse use = Use(pack, a, rules);
            // The null-forgiving use of line holds because Both and Reaction require a non-empty
            // reaction list. The last branch separates a key the pack lists, but whose reactions
            // Reactions filtered out entirely, from a key with no entry at all.
            return use == AbilityUse.Both ? CareerText.Format("abilities.both", ("family", familyText), ("line", line!)) : use == AbilityUse.Reaction ? line! : use == AbilityUse.Family ? familyText : pack.Reactions.ContainsKey(a.Key) && rules.ReactiveAbilities ? CareerText.Get("abilities.berry-only") : CareerText.Get("abilities.nothing");
        }
        /// <summary>
        /// Specific trigger and effect pairs are listed before the wildcard arms. This lets, for
        /// example, a weather-triggered Cure name the weather while any other Cure gets the generic
        /// text. Unmatched pairs fall to the generic other text.
        /// </summary>
        private static string Phrase(ReactionInfo x) => (x.On, x.Effect) switch
        {
            (ReactionTrigger.Gate, ReactionEffect.SpeedUp) => CareerText.Get("abilities.gate.speed"),
            (ReactionTrigger.Gate, ReactionEffect.RivalsSlow) => CareerText.Get("abilities.gate.slow"),
            (ReactionTrigger.Contact, ReactionEffect.RivalStatus) => CareerText.Format("abilities.contact.status", ("verb", StatusVerb(x.Status))),
            (ReactionTrigger.HitByMove, ReactionEffect.RivalStatus) => CareerText.Format("abilities.hit.status", ("verb", StatusVerb(x.Status)), ("moves", MoveWord(x.Match))),
            (ReactionTrigger.Contact, ReactionEffect.RivalStamina) => CareerText.Get("abilities.contact.stamina"),
            (ReactionTrigger.HitByMove, ReactionEffect.RivalStamina) => x.Match == "drain" ? CareerText.Get("abilities.hit.drain") : CareerText.Get("abilities.hit.stamina"),
            (ReactionTrigger.Contact, ReactionEffect.RivalsSlow) => CareerText.Get("abilities.contact.slow"),
            (ReactionTrigger.HitByMove, ReactionEffect.RivalsSlow) => CareerText.Get("abilities.hit.slow"),
            (ReactionTrigger.HitByMove, ReactionEffect.DisableMove) => CareerText.Get("abilities.hit.disable"),
            (ReactionTrigger.HitByType, ReactionEffect.Absorb) => x.Amount == 0 ? CareerText.Format("abilities.absorb.none", ("type", TypeName(x.Type))) : x.Seconds > 0 ? CareerText.Format("abilities.absorb.speed", ("type", TypeName(x.Type))) : CareerText.Format("abilities.absorb.stamina", ("type", TypeName(x.Type))),
            (ReactionTrigger.HitByType, ReactionEffect.SpeedUp) => SpeedsUp(CareerText.Format("abilities.when.type", ("types", TypeName(x.Type)))),
            (ReactionTrigger.HitByMove, ReactionEffect.SpeedUp) => SpeedsUp(CareerText.Get("abilities.when.move")),
            (ReactionTrigger.HitSuper, ReactionEffect.SpeedUp) => SpeedsUp(CareerText.Get("abilities.when.super")),
            (ReactionTrigger.Intimidated, ReactionEffect.SpeedUp) => SpeedsUp(CareerText.Get("abilities.when.intimidated")),
            (ReactionTrigger.Overtaken, ReactionEffect.SpeedUp) => SpeedsUp(CareerText.Get("abilities.when.overtaken")),
            (ReactionTrigger.Overtaking, ReactionEffect.SpeedUp) => CareerText.Get("abilities.speed.each-pass"),
            (ReactionTrigger.Stumble, ReactionEffect.SpeedUp) => CareerText.Get("abilities.speed.after-stumble"),
            (ReactionTrigger.Tick, ReactionEffect.SpeedUp) => CareerText.Get("abilities.tick.speed"),
            (ReactionTrigger.InWeather, ReactionEffect.Cure) => CareerText.Format("abilities.weather.cure", ("weather", WeatherWord(x.Weather))),
            (ReactionTrigger.InWeather, ReactionEffect.Heal) => CareerText.Format("abilities.weather.heal", ("weather", WeatherWord(x.Weather))),
            (ReactionTrigger.Tick, ReactionEffect.Heal) => CareerText.Get("abilities.tick.heal"),
            (_, ReactionEffect.BoostMoves) => x.Match switch { "punch" => CareerText.Get("abilities.boost.punch"), "recoil" => CareerText.Get("abilities.boost.recoil"), "finisher" => CareerText.Get("abilities.boost.finisher"), "stab" => CareerText.Get("abilities.boost.stab"), "weak" => CareerText.Get("abilities.boost.weak"), "boost" => CareerText.Get("abilities.boost.boost"), _ => CareerText.Get("abilities.boost.all") },
            (_, ReactionEffect.NeverMiss) => CareerText.Get("abilities.never-miss"),
            (_, ReactionEffect.BypassGuard) => CareerText.Format("abilities.bypass-guard", ("move", CareerText.Name("move", "protect", "Protect"))),
            (_, ReactionEffect.ShortStumble) => CareerText.Get("abilities.short-stumble"),
            (_, ReactionEffect.StatusSpeed) => CareerText.Get("abilities.status-speed"),
            (_, ReactionEffect.Dodge) => CareerText.Get("abilities.dodge"),
            (_, ReactionEffect.Accuracy) => x.Amount >= 0 ? CareerText.Get("abilities.accuracy.up") : CareerText.Get("abilities.accuracy.down"),
            (_, ReactionEffect.Resist) => CareerText.Get("abilities.resist"),
            (_, ReactionEffect.SegmentSpeed) => x.Match switch { "climb" => CareerText.Get("abilities.segment.climb"), "fly" => CareerText.Get("abilities.segment.fly"), "swim" => CareerText.Get("abilities.segment.swim"), "hazard" => CareerText.Get("abilities.segment.hazard"), _ => CareerText.Get("abilities.segment.flat") },
            (_, ReactionEffect.IgnoreAbilities) => CareerText.Get("abilities.ignore"),
            (_, ReactionEffect.BerryEarly) => CareerText.Get("abilities.berry.early"),
            (_, ReactionEffect.Harvest) => CareerText.Get("abilities.berry.harvest"),
            (_, ReactionEffect.Cure) => CareerText.Get("abilities.cure"),
            (_, ReactionEffect.Heal) => CareerText.Get("abilities.heal"),
            _ => CareerText.Get("abilities.other")
        };
        /// <summary>
        /// Known match keys map to fixed texts; any other key is inserted raw into the generic
        /// immunity format.
        /// </summary>
        private static string Immunity(string match) => match switch { "intimidate" => CareerText.Get("abilities.immune.intimidate"), "slow" => CareerText.Get("abilities.immune.slow"), "flinch" => CareerText.Get("abilities.immune.flinch"), "firedUp" => CareerText.Get("abilities.immune.fired-up"), "confusion" => CareerText.Get("abilities.immune.confusion"), "sleep" => CareerText.Get("abilities.immune.sleep"), "paralysis" => CareerText.Get("abilities.immune.paralysis"), "burn" => CareerText.Get("abilities.immune.burn"), "poison" => CareerText.Get("abilities.immune.poison"), "status" => CareerText.Get("abilities.immune.status"), "weather" => CareerText.Get("abilities.immune.weather"), "traps" => CareerText.Get("abilities.immune.traps"), "slip" => CareerText.Get("abilities.immune.slip"), "notSuper" => CareerText.Get("abilities.immune.not-super"), _ => CareerText.Format("abilities.immune.other", ("match", match)), };
        /// <summary>
        /// Wraps one condition, or an already joined list of conditions, in the speeds-up sentence.
        /// </summary>
        private static string SpeedsUp(string when) => CareerText.Format("abilities.speed.when", ("whens", when));
        /// <summary>
        /// Statuses without a specific verb share the generic text.
        /// </summary>
        private static string StatusVerb(StatusCondition s) => s switch { StatusCondition.Paralysis => CareerText.Get("abilities.status.paralyze"), StatusCondition.Burn => CareerText.Get("abilities.status.burn"), StatusCondition.Poison => CareerText.Get("abilities.status.poison"), StatusCondition.Sleep => CareerText.Get("abilities.status.sleep"), StatusCondition.Confusion => CareerText.Get("abilities.status.confuse"), _ => CareerText.Get("abilities.status.other"), };
        /// <summary>
        /// An empty match means the reaction applies to any move.
        /// </summary>
        private static string MoveWord(string match) => match switch { "status" => CareerText.Get("abilities.moves.status"), "drain" => CareerText.Get("abilities.moves.drain"), "" => CareerText.Get("abilities.moves.any"), _ => CareerText.Format("abilities.moves.other", ("match", match)), };
        /// <summary>
        /// Every weather other than the four named ones, including the zero value, is described as
        /// clear.
        /// </summary>
        private static string WeatherWord(Weather w) => w switch { Weather.Rain => CareerText.Get("abilities.weather.rain"), Weather.Sun => CareerText.Get("abilities.weather.sun"), Weather.Sandstorm => CareerText.Get("abilities.weather.sandstorm"), Weather.Snow => CareerText.Get("abilities.weather.snow"), _ => CareerText.Get("abilities.weather.clear"), };
        /// <summary>
        /// An empty type is described as the attacker's own type. Otherwise the capitalized key,
        /// e.g. "water" becoming "Water", is passed as the third argument to CareerText.Name.
        /// </summary>
        private static string TypeName(string type) => type.Length == 0 ? CareerText.Get("abilities.type.their") : CareerText.Name("type", type, char.ToUpperInvariant(type[0]) + type[1..]);
    }
}
