using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>How a nature shapes a race horse, told plainly enough to read before the run.</summary>
public static class RaceTemperament
{
    /// <summary>The one thing the talent <b>does not</b> change, said alongside every reading of it:
    /// <see cref="Racer.PaceJitter"/> and the speed noise draw identically whoever carries the
    /// bonus, so the solid horse and the oddball run the same kind of race — the oddball just
    /// leaves a mark a player can <i>see</i>. Which is the whole point of the system.</summary>
    public static string Weight => CareerText.Get("natures.weight");

    /// <summary>A nature by its engine id, or <c>null</c> for one this build does not know — a save
    /// from a newer data set, or a hand-built roster — which is read as the race as it always was.</summary>
    public static bool Known(string nature) => nature is not null && Natures.IsNature(nature);

    /// <summary>The gist of a nature in a phrase, for the skill table: where it pushes and gives up.</summary>
    public static string? Short(string nature)
    {
        // Unknown natures and null get no reading at all, so a row can leave the cell empty
        // instead of showing a guess.
        if (!Known(nature)) return null;
        var p = Natures.Of(nature);
        if (p.IsNeutral) return CareerText.Get("natures.short.neutral");

        (string Key, int Step)[] steps =
        [
            ("power", p.Power), ("stamina", p.Stamina), ("speed", p.Speed), ("focus", p.Focus), ("guts", p.Guts),
        ];
        // Only the first raised and the first lowered stat are named, in the order of the steps
        // array. A non-neutral nature is assumed to have both a step above zero and one below, or
        // First throws.
        return CareerText.Format("natures.short",
            ("up", CareerText.Get("natures.short.up." + steps.First(s => s.Step > 0).Key)),
            ("down", CareerText.Get("natures.short.down." + steps.First(s => s.Step < 0).Key)));
    }

    /// <summary>What the nature <em>does</em> in this runner's races, the up side first, to the size it
    /// works out to — read off the same <see cref="TemperamentTuning"/> the sim applies, never a copy
    /// of it, so the page and the race cannot tell different stories.</summary>
    /// <param name="rules">The rules of the race being read — a rule that never runs says so, because
    /// the growth table is shared by every nature and an empty list reads as the nature doing nothing.</param>
    public static IReadOnlyList<string> Lines(string nature, RaceRules rules, TemperamentTuning t)
    {
        if (!Known(nature)) return [];
        var p = Natures.Of(nature);
        if (p.IsNeutral) return [CareerText.Get("natures.neutral")];

        // Insert at 0 puts each strength ahead of every line already added. With two strengths,
        // the later one in call order ends up on top.
        var lines = new List<string>();
        void Grew(int step, Func<bool, string> say)
        {
            if (step > 0) lines.Insert(0, say(true));   // strengths first, like the per-scout bands
            else if (step < 0) lines.Add(say(false));
        }
        // Guts only acts through triggered moves, so with either rule off its line says it never
        // runs instead of giving a percent.
        var fired = rules.Moves && rules.SkillTriggers;
        // With Racecraft on, the power reading also quotes Look. Both sides pass Duel through
        // PerMille, so 125 reads as 12.5 percent.
        Grew(p.Power, up => up
            ? rules.Racecraft ? CareerText.Format("natures.power.up.look", ("gap", (object)t.Gap), ("look", (object)t.Look), ("duel", RaceTemperament.PerMille(t.Duel))) : CareerText.Format("natures.power.up", ("gap", (object)t.Gap), ("duel", RaceTemperament.PerMille(t.Duel)))
            : rules.Racecraft ? CareerText.Format("natures.power.down.look", ("gap", (object)t.Gap), ("look", (object)t.Look), ("duel", RaceTemperament.PerMille(t.Duel))) : CareerText.Format("natures.power.down", ("gap", (object)t.Gap), ("duel", RaceTemperament.PerMille(t.Duel))));
        // The cover amount is only named when the race has Defending, because without it the cover
        // part never comes into play.
        Grew(p.Stamina, up => up
            ? rules.Defending ? CareerText.Format("natures.stamina.up.cover", ("hold", (object)RaceTemperament.PerMille(t.Hold)), ("cover", (object)t.Cover)) : CareerText.Format("natures.stamina.up", ("hold", (object)RaceTemperament.PerMille(t.Hold)))
            : rules.Defending ? CareerText.Format("natures.stamina.down.cover", ("hold", (object)RaceTemperament.PerMille(t.Hold)), ("cover", (object)t.Cover)) : CareerText.Format("natures.stamina.down", ("hold", (object)RaceTemperament.PerMille(t.Hold))));
        Grew(p.Speed, up => up
            ? CareerText.Format("natures.speed.up", t.StartSeconds, ("percent", (object)t.Start))
            : CareerText.Format("natures.speed.down", t.StartSeconds, ("percent", (object)t.SlowStart)));
        // The focus lines name only the rules this race actually judges, through Judged, so a
        // reduced rule set reads as smaller.
        Grew(p.Focus, up => up
            ? CareerText.Format("natures.focus.up", ("bonus", (object)t.Judge), ("judged", RaceTemperament.Judged(rules)))
            : CareerText.Format("natures.focus.down", ("bonus", (object)t.Muddle), ("judged", RaceTemperament.Judged(rules))));
        // A Hot value of exactly 200 gets its own "twice" wording instead of a plain percent.
        Grew(p.Guts, up => !fired
            ? (up ? CareerText.Get("natures.guts.up.never") : CareerText.Get("natures.guts.down.never"))
            : up
                ? CareerText.Format("natures.guts.up", ("percent", (object)t.Cool))
                : t.Hot == 200
                    ? CareerText.Get("natures.guts.down.twice")
                    : CareerText.Format("natures.guts.down", ("percent", (object)t.Hot)));
        // A nature whose steps are all zero still counts as not neutral and returns an empty list
        // here.
        return lines;
    }

    /// <summary>The whole reading of a nature as one block of lines — its short reading, how it shapes
    /// the runner, the one thing it never changes — for the places a single string is the fit: a
    /// tooltip, a detail pane, anywhere a run's announcements are not. <see cref="Lines"/> is the same
    /// reading split into its growths, for the places that want to show them apart.</summary>
    public static string Explain(string nature, RaceRules rules, TemperamentTuning t)
    {
        if (!Known(nature)) return "";
        // The displayed name comes from the text table, with the engine name as the fallback.
        var head = CareerText.Format("natures.explain", ("name", CareerText.Name("nature", nature, Natures.Name(nature))), ("short", Short(nature)));
        // The Weight line always closes the block, so every full reading repeats what the nature
        // never changes.
        return head + "\n" + string.Join("\n", Lines(nature, rules, t)) + "\n" + Weight;
    }

    /// <summary>How a runner's temperament spoke in a race, as the lines the reader reads after it —
    /// few enough to tell apart, which is the point: the nature that barely changed anything should
    /// be <i>quiet</i>, not catastrophic, and the one that did should name what it did. Empty when
    /// nothing it did stayed distinct from the noise.</summary>
    public static IReadOnlyList<string> Calls(RaceResult race, int racer) =>
        race.Events.Where(e => e.Racer == racer && e.Source.StartsWith("temperament:", StringComparison.Ordinal))
            .Select(e => e.Source switch
            {
                "temperament:start" => RaceEventReading.JumpedStart(e) ? CareerText.Get("natures.call.quick") : CareerText.Get("natures.call.slow"),
                "temperament:dive" => CareerText.Get("natures.call.dive"),
                "temperament:wait" => CareerText.Get("natures.call.wait"),
                "temperament:cool" => CareerText.Get("natures.call.cool"),
                "temperament:hot" => CareerText.Get("natures.call.hot"),
                _ => e.Source[12..],
            })
            .ToList();

    /// <summary>What the Focus bonus <i>has to</i> say about — only the rules the race actually ran,
    /// which is the whole reading of it. Empty of the optional rules, it says the race honestly.</summary>
    private static string Judged(RaceRules rules)
    {
        // The order of these checks is the order the rules are listed to the reader.
        var heard = new List<string>();
        if (rules.LatePacing) heard.Add(CareerText.Get("natures.judged.spurt"));
        if (rules.Corners) heard.Add(CareerText.Get("natures.judged.bends"));
        // Moves count only when they can fire, the same test Lines uses for guts.
        if (rules.Moves && rules.SkillTriggers) heard.Add(CareerText.Get("natures.judged.moves"));
        if (rules.Skills) heard.Add(CareerText.Get("natures.judged.skills"));
        if (rules.RaceReading) heard.Add(CareerText.Get("natures.judged.ahead"));
        if (rules.BoxEscape) heard.Add(CareerText.Get("natures.judged.box"));
        // With no optional rule on, a single whole-race phrase stands in for an empty list.
        return heard.Count == 0 ? CareerText.Get("natures.judged.race") : CareerText.List(heard, false);
    }

    /// <summary>
    /// The value is in tenths of a percent: 125 gives 12.5 and 120 gives 12. Abs keeps a negative
    /// remainder from printing a minus sign after the point.
    /// </summary>
    private static string PerMille(int v) => v % 10 == 0
        ? CareerText.Format("natures.percent", ("whole", (object)(v / 10)))
        : CareerText.Format("natures.percent.tenths", ("whole", (object)(v / 10)), ("tenth", (object)Math.Abs(v % 10)));
}
