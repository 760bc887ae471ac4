/*
 * Validates a workspace's game content and returns every problem found as an Issue tagged with a
 * severity, an area, a file, a place and a message, or an empty list when there are none. Run
 * first parses every JSON file in the game and source content, and if any of them fails it returns
 * those errors alone. It then loads the race pack and the career, turning load failures into
 * errors, and stops if the pack is missing. With the pack loaded it runs a fixed sequence of
 * checks, each appending through the shared Adder to one list, so the issue order follows the
 * check order. Signature checks go through CheckKinds, which hands each part to a small validator
 * that takes an error callback.
 */
using System.Text.Json;
using TorsaTec.Career;
using TorsaTec.Design.Courses;
using TorsaTec.Design.Jsonc;
using TorsaTec.Design.Racers;
using TorsaTec.Design.Rules;
using TorsaTec.Sim;

namespace TorsaTec.Design;

/// <summary>
/// Checks the game's files as the game would read them. The game starts with the problems
/// these find, so run it before play does (`content check`).
/// </summary>
public static partial class ContentCheck
{
    /// <summary>
    /// Every check reports through this shape: severity, the area of the game, the file to open,
    /// where in that file, and the message. Run passes its local Add, so every check appends to the
    /// one list Run returns.
    /// </summary>
    private delegate void Adder(Severity s, string area, string file, string where, string message);

    /// <summary>The problems in the workspace's game, and empty when there are none.</summary>
    public static IReadOnlyList<Issue> Run(ContentWorkspace ws)
    {
        var issues = new List<Issue>();
        void Add(Severity s, string area, string file, string where, string message) =>
            issues.Add(new Issue(s, area, file, where, message));

        // A file that won't parse first, as its own class of problem.
        foreach (var path in ws.List("game/content", "*.json", recursive: true).Concat(ws.List("content-src", "*.json", recursive: true)))
        {
            // Every JSON file under the game's content and the source content is parsed as JSONC,
            // except files inside a sprites folder, which this pass leaves out.
            if (path.Contains("/sprites/")) continue;
            // Only JsoncException is caught here. Each parse failure becomes one Files error named
            // by the file's bare name, and the loop goes on, so every broken file is listed in one
            // run.
            try { JsoncDocument.Parse(ws.Read(path)); }
            catch (JsoncException ex) { Add(Severity.Error, "Files", path, Path.GetFileName(path), ex.Message); }
        }
        // Any file that won't parse ends the check with only these errors. The loaders and checks
        // below read many of the same files, and CheckFlight and CheckCourses parse theirs without
        // a try, counting on this pass having found every syntax error first.
        if (issues.Count > 0) return issues;

        ContentPack? pack = null;
        // The race pack and the career are loaded in separate tries, so a broken career still lets
        // every race check run, and both failures are listed when both loads fail. Plain reduces
        // each exception to one sentence.
        try { pack = WorkspaceContent.Pack(ws, true); }
        catch (Exception ex) { Add(Severity.Error, "Race content", "game/content/pokemon", "Loading", Plain(ex)); }
        CareerContent? career = null;
        try { career = WorkspaceContent.Career(ws); }
        catch (Exception ex) { Add(Severity.Error, "Career", "game/content/career", "Loading", Plain(ex)); }
        // Every check below needs the pack, so without it only the load errors come back. A
        // missing career only skips CheckCareer at the end.
        if (pack is null) return issues;

        // Species by key, for the checks that turn a key into a display name or test roster
        // membership. ToDictionary throws on a repeated key, so the pack must hold each species
        // key once for the check to finish.
        var species = pack.Species.ToDictionary(s => s.Key);
        // Name falls back to the key itself when the species is unknown, so career messages still
        // say which entry they mean.
        string Name(string key) => species.TryGetValue(key, out var s) ? s.Name : key;

        // The checks run in this fixed order and share nothing but the issue list and the species
        // lookup. Their order only decides the order of the report.
        CheckRacers(ws, pack, Add);
        CheckSkills(pack, species, Add);
        CheckMoves(pack, species, Add);
        CheckReactions(pack, Add);
        CheckMoveTable(ws, Add);
        CheckAbilityTable(ws, Add);
        CheckRuleSets(ws, Add);
        CheckCornerSkills(pack, Add);
        CheckAptitudes(pack, species, Add);
        CheckStyleTuning(pack, Add);
        CheckFlight(ws, pack, Add);
        CheckRelease(ws, pack, Add);
        CheckCourses(ws, pack, Add);
        if (career is not null) CheckCareer(career, pack, species, Name, Add);
        return issues;
    }

    // -- The racers: the list behind everything else. -------------------------------------

    private static void CheckRacers(ContentWorkspace ws, ContentPack pack, Adder add)
    {
        // The corrections first: a typo there makes a racer on the roster look never imported.
        RacerBook book;
        // RacerBook.Load reports a bad overrides file as a FormatException. That one error ends
        // the racer checks, and the return also skips the roster, sprite and grade tests further
        // down until the overrides read.
        try { book = RacerBook.Load(ws); }
        catch (FormatException ex) { add(Severity.Error, "Racers", "content-src/pokemon/overrides.json", "Overrides", ex.Message); return; }
        // An override or a phase name is stale when book.Get finds no racer by that name. A bad
        // override is an error, while a bad phase name is only a warning.
        foreach (var name in book.Overrides.Species.Keys.Where(k => book.Get(k) is null))
            add(Severity.Error, "Racers", "content-src/pokemon/overrides.json", name, $"overrides.json corrects '{name}', which isn't on the roster. Fix the name or remove the entry.");
        foreach (var name in book.Overrides.Phase.Where(k => book.Get(k) is null))
            add(Severity.Warning, "Racers", "content-src/pokemon/overrides.json", name, $"The phase list names '{name}', which isn't on the roster.");
        // Stale yields one record per field that differs between species.json and what
        // overrides.json asks for. Grouping by racer folds all of one racer's differences into a
        // single error that lists each field as what it has and what it should be.
        foreach (var stale in book.Stale().GroupBy(s => s.Racer))
            add(Severity.Error, "Racers", "game/content/pokemon/species.json", stale.Key.Species.Name,
                $"species.json is behind overrides.json ({string.Join(", ", stale.Select(s => $"{RacerFields.Label(s.Field)} {RacerFields.Show(s.Field, s.Have)} should be {RacerFields.Show(s.Field, s.Want)}"))}). Press Sync in the Designer's Racers tool or run `-- content sync`.");
        // roster.txt is read as one key per line. Lines are trimmed, blank lines and lines
        // starting with # are skipped, and the set drops repeats. Splitting on the newline alone
        // still works for CRLF files, because Trim removes the carriage return.
        var roster = ws.Read("content-src/pokemon/roster.txt").Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#')).ToHashSet();
        foreach (var s in pack.Species)
        {
            // Each species goes through every test below. Several tests can fire for one racer,
            // and each becomes its own issue.
            if (!roster.Contains(s.Key))
                add(Severity.Error, "Racers", "game/content/pokemon/species.json", s.Name, "In species.json but not in roster.txt. Add it to the roster or run `-- import`.");
            if (s.Legendary)
                add(Severity.Error, "Racers", "game/content/pokemon/species.json", s.Name, "Legendary and mythical Pokemon aren't playable racers yet.");
            // Sprites and portraits are tested on disk through the workspace's full path, not
            // through the pack. A racer counts as having sprites when its sprite folder holds
            // AnimData.xml.
            if (!File.Exists(ws.FullPath($"game/content/pokemon/sprites/{s.Sprite}/AnimData.xml")))
                add(Severity.Error, "Racers", "game/content/pokemon/species.json", s.Name, $"No sprites in sprites/{s.Sprite}. Run `-- sprites`.");
            if (!File.Exists(ws.FullPath($"game/content/pokemon/portraits/{s.Sprite}.png")))
                add(Severity.Error, "Racers", "game/content/pokemon/species.json", s.Name, $"No portrait at portraits/{s.Sprite}.png. Run `-- sprites`.");
            // Only a missing learnset entry warns; an entry with an empty list passes this test.
            if (!pack.Learnsets.ContainsKey(s.Key))
                add(Severity.Warning, "Racers", "game/content/pokemon/moves.json", s.Name, "Learns no race moves. Run `-- moves`.");
            var grades = s.Grades;
            // The best of the four movement grades is the smallest Grade value, so this test
            // treats lower values as better grades. Example: run E, swim F, fly G and climb F give
            // a minimum of E and a warning; changing run to C gives a minimum of C and no warning.
            if (new[] { grades.Run, grades.Swim, grades.Fly, grades.Climb }.Min() >= Grade.E)
                add(Severity.Warning, "Racers", "game/content/pokemon/species.json", s.Name,
                    $"No movement grade better than E (run {grades.Run}, swim {grades.Swim}, fly {grades.Fly}, climb {grades.Climb}): it can't keep up anywhere.");
        }
        // The reverse of the first test: roster keys that have no imported species.
        foreach (var key in roster.Where(k => !pack.Species.Any(s => s.Key == k)))
            add(Severity.Error, "Racers", "content-src/pokemon/roster.txt", key, "On the roster but not imported. Run `-- import`, `-- moves` and `-- sprites` (tools/roster-pass.sh does all three).");
    }

    // -- Skills, signatures and items. -----------------------------------------------------

    private static void Condition(ContentPack pack, string when, string area, string file, string where, Adder add,
        bool required = true)
    {
        // Checks one condition string and reports under the caller's area, file and where. Blank
        // text is an error only when required is true. Passive skills pass required false, so a
        // passive may leave its when out.
        if (string.IsNullOrWhiteSpace(when))
        {
            if (required) add(Severity.Error, area, file, where, "Has no condition (when). Write one such as \"phase == 2 & order >= 3\".");
            return;
        }
        Trigger trigger;
        // A condition that fails to parse gets one error quoting the text and the parser's
        // message. Checking stops there, because there are no keys to test.
        try { trigger = Trigger.Parse(when); }
        catch (FormatException ex) { add(Severity.Error, area, file, where, $"Its condition \"{when}\" doesn't read: {ex.Message}"); return; }
        // Keys are the words the condition names after field_ or near_. Each key that FieldKey
        // rejects is reported as its own error.
        foreach (var key in trigger.Keys.Where(k => !FieldKey(pack, k)))
            add(Severity.Error, area, file, where,
                $"Its condition \"{when}\" names '{key}' after field_ or near_, which isn't a type, a species, or bigger, smaller, stronger or weaker.");
    }

    /// <summary>
    /// True when the condition parses and reads the given variable. Blank or unparseable text
    /// counts as not reading it, because Condition already reports the parse error for the same
    /// text.
    /// </summary>
    private static bool Reads(string? when, Trigger.Var word)
    {
        if (string.IsNullOrWhiteSpace(when)) return false;
        try { return Trigger.Parse(when).Reads(word); }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// A key is good when it is one of the relative words, a type in the type chart, or a species
    /// key in the pack.
    /// </summary>
    private static bool FieldKey(ContentPack pack, string key) =>
        Trigger.Relative.Contains(key) || pack.TypeChart.Types.Contains(key)
        || pack.Species.Any(s => s.Key == key);

    /// <summary>A condition every alternative of which is on the late race, so a passive it stands in for may fire with it.</summary>
    private static bool LateRaceOnly(string when)
    {
        // A condition that won't parse counts as late-race only, so this test adds no second error
        // on top of the parse error that Condition reports.
        Trigger t;
        try { t = Trigger.Parse(when); }
        catch (FormatException) { return true; }
        // Two tests must both pass. First, every clause of every alternative reads phase and
        // nothing else. Second, evaluating with phase 0, 1 and 2 (all other variables 0) holds
        // only at 2. Example: "phase == 2" gives false, false, true and passes; "phase >= 1" gives
        // false, true, true and fails; "phase == 2 & order >= 3" fails the first test.
        return t.Alternatives.All(a => a.All(c => c.Var == Trigger.Var.Phase))
            && Enumerable.Range(0, 3).Select(p => t.Holds(v => v == Trigger.Var.Phase ? p : 0)).SequenceEqual(new[] { false, false, true });
    }

    private static void CheckSkills(ContentPack pack, Dictionary<string, Species> species, Adder add)
    {
        // Each skill is tested on its own, and one skill can collect several errors.
        foreach (var s in pack.Skills.Values)
        {
            Condition(pack, s.When, "Skills", "game/content/pokemon/skills.json", s.Name, add, !s.Passive);
            // Tier must be exactly normal or gold. String patterns compare case-sensitively, so
            // Gold fails.
            if (s.Tier is not ("normal" or "gold"))
                add(Severity.Error, "Skills", "game/content/pokemon/skills.json", s.Name, $"Tier '{s.Tier}' should be normal or gold.");
            // Kind, style and distance are checked against the fixed lists at the end of the
            // class. Style and distance may be null, which leaves them unchecked.
            if (!SkillKinds.Contains(s.Kind))
                add(Severity.Error, "Skills", "game/content/pokemon/skills.json", s.Name, $"Kind '{s.Kind}' should be one of {string.Join(", ", SkillKinds)}.");
            if (s.Style is not null && !Styles.Contains(s.Style))
                add(Severity.Error, "Skills", "game/content/pokemon/skills.json", s.Name, $"Style '{s.Style}' should be one of {string.Join(", ", Styles)}.");
            if (s.Distance is not null && !Distances.Contains(s.Distance))
                add(Severity.Error, "Skills", "game/content/pokemon/skills.json", s.Name, $"Distance '{s.Distance}' should be one of {string.Join(", ", Distances)}.");
            // Weather is parsed case-insensitively against the Weather enum, so rain and Rain both
            // pass.
            if (s.Weather is not null && !Enum.TryParse(s.Weather, true, out Weather _))
                add(Severity.Error, "Skills", "game/content/pokemon/skills.json", s.Name, $"Weather '{s.Weather}' isn't a weather.");
            // An empty when on a passive is allowed; any other when on a passive must pass
            // LateRaceOnly.
            if (s.Passive && s.When != "" && !LateRaceOnly(s.When))
                add(Severity.Error, "Skills", "game/content/pokemon/skills.json", s.Name, "A passive skill's when '" + s.When + "' should name the late race and nothing else (phase == 2).");
            if (s.Handed is not null and not ("left" or "right"))
                add(Severity.Error, "Skills", "game/content/pokemon/skills.json", s.Name, $"Handed '{s.Handed}' should be left or right.");
            // A venue counts only if some course in the pack carries it. Otherwise the skill can
            // never ready, which is a warning rather than an error.
            if (s.Venue is not null && !pack.Courses.Any(c => c.Venue == s.Venue))
                add(Severity.Warning, "Skills", "game/content/pokemon/skills.json", s.Name, $"Venue '{s.Venue}' has no course, so it never readies.");
            // Upgrades must name another skill key in the pack. Upgrading while not gold is only a
            // warning, and a skill can get both reports.
            if (s.Upgrades is not null && !pack.Skills.ContainsKey(s.Upgrades))
                add(Severity.Error, "Skills", "game/content/pokemon/skills.json", s.Name, $"Upgrades '{s.Upgrades}', which isn't a skill.");
            if (s.Upgrades is not null && s.Tier != "gold")
                add(Severity.Warning, "Skills", "game/content/pokemon/skills.json", s.Name, "Only a gold skill upgrades a white one.");
        }
        var seen = new Dictionary<(string, bool), string>(); // (species, Pokedex?) -> signature already there
        foreach (var s in pack.Signatures)
        {
            Condition(pack, s.When, "Signatures", "game/content/pokemon/signatures.json", s.Name, add);
            if (!pack.TypeChart.Types.Contains(s.Type))
                add(Severity.Error, "Signatures", "game/content/pokemon/signatures.json", s.Name, $"Type '{s.Type}' isn't a type.");
            // An empty species list is an error. The loop below then does nothing, so no repeat
            // errors follow for this signature.
            if (s.Species.Length == 0)
                add(Severity.Error, "Signatures", "game/content/pokemon/signatures.json", s.Name, "Names no species. Add the evolution line it belongs to.");
            // A signature counts as dex when it has any Kinds set. A species may hold one dex and
            // one plain signature, so the repeat test keys on the species together with that flag.
            var dex = s.Kinds != SignatureKinds.None;
            foreach (var key in s.Species)
            {
                // A species missing from the roster only warns, but it still counts toward the
                // repeat test.
                if (!species.ContainsKey(key)) add(Severity.Warning, "Signatures", "game/content/pokemon/signatures.json", s.Name, $"Names '{key}', which isn't on the roster.");
                // The list applies each entry in turn and the last one set wins, so a repeat hides an earlier line.
                if (seen.TryGetValue((key, dex), out var earlier))
                    add(Severity.Error, "Signatures", "game/content/pokemon/signatures.json", s.Name, $"{key} already has {earlier}; a species gets one {(dex ? "Pokédex" : "plain")} signature.");
                else seen[(key, dex)] = s.Name;
            }
            // Every signature's effect parts go through CheckKinds, whatever errors came before.
            CheckKinds(s, pack, "game/content/pokemon/signatures.json", add);
        }
        // Each type in the chart needs a type default signature; a type with none gets a warning
        // with the type as its where. Type default signatures then get only their condition
        // checked.
        foreach (var type in pack.TypeChart.Types.Where(t => pack.TypeSignatures.All(s => s.Type != t)))
            add(Severity.Warning, "Signatures", "game/content/pokemon/signatures.json", type, $"No type default signature for {type}: its lines without their own signature get none.");
        foreach (var s in pack.TypeSignatures) Condition(pack, s.When, "Signatures", "game/content/pokemon/signatures.json", s.Name, add);

        foreach (var item in pack.Items)
        {
            // An item with an empty type has no type and passes; any other type must be in the
            // chart.
            if (item.Type != "" && !pack.TypeChart.Types.Contains(item.Type))
                add(Severity.Error, "Items", "game/content/pokemon/items.json", item.Name, $"Type '{item.Type}' isn't a type.");
        }
        // The name screen reads by name, and two items under one name shadow the second.
        foreach (var key in pack.Items.GroupBy(i => i.Key).Where(g => g.Count() > 1).Select(g => g.Key))
            add(Severity.Error, "Items", "game/content/pokemon/items.json", key, "Two items share this key.");
    }

    /// <summary>What a signature does, and whether what it does can be done at all.</summary>
    private static void CheckKinds(SignatureInfo sig, ContentPack pack, string file, Adder add)
    {
        // Error reports under the Signatures area with the signature's name. Every helper below
        // gets either this or add, so all findings for one signature share that where.
        void Error(string text) => add(Severity.Error, "Signatures", file, sig.Name, text);

        // A charge's while condition is required, so a charge with none is an error. The keys of
        // its weather map are matched case-insensitively against the Weather enum, and a missing
        // map is treated as empty.
        if (sig.Charge is SignatureCharge charge)
        {
            Condition(pack, charge.While, "Signatures", file, sig.Name, add);
            if (charge.Seconds <= 0) Error("A charge needs seconds to charge.");
            foreach (var key in (charge.Weather ?? new()).Keys.Where(w => !Enum.TryParse<Weather>(w, true, out _)))
                Error($"Charge weather '{key}' isn't a weather.");
        }
        if (sig.Stack is SignatureStack stack)
        {
            // The stack trigger must be exactly one of four words. A stack's while condition is
            // optional, and an empty one is skipped.
            if (stack.On is not ("passed" or "passing" or "bump" or "second"))
                Error($"Stack on '{stack.On}' should be passed, passing, bump or second.");
            if (stack.Cap < 1) Error("A stack needs a cap of 1 or more.");
            if (stack.While != "") Condition(pack, stack.While, "Signatures", file, sig.Name, add);
            // A growing stack feeds the burst that is already running. The signature therefore
            // needs seconds, and the stack needs speed or seconds to add. Example: signature
            // seconds 4, stack speed 2 and cap 5 pass; a stack cap of 12 fails the cap limit.
            if (stack.Grow)
            {
                if (sig.Seconds <= 0)
                    Error("A growing stack grows its burst while it runs: give the signature seconds, so it has a burst from the moment it fires.");
                if (stack is { Speed: 0, Seconds: 0 })
                    Error("A growing stack adds its speed and seconds to the running burst, and it has neither: give it speed or seconds.");
                if (stack.Speed is < 0 or > 5 || stack.Seconds is < 0 or > 5)
                    Error("A growing stack adds 0 to 5 % speed and 0 to 5 seconds a stack.");
                if (stack.Cap > 10) Error("A growing stack has a cap of 1 to 10 stacks.");
            }
        }

        // A release needs blocked seconds above 0. A reach needs lanes of 0 or more and metres
        // above 0.
        if (sig.Release is SignatureRelease release)
            if (release.Blocked <= 0) Error("A release needs blocked seconds.");
        if (sig.Reach is SignatureReach reach)
            if (reach.Lanes < 0 || reach.Metres <= 0) Error("A reach needs lanes (0 or more) and metres.");
        // majors are the effects that land on rivals when the signature fires. keepers adds a push
        // and the clause effects that act on rivals while a clause holds. Several rules below
        // require one of these before a reach, throw, prefer, flier or rivals setting may stand.
        var majors = sig.Slow > 0 || sig.Flier > 0 || sig.Blind || sig.RivalSpurt is not null || sig.Calm || sig.Sap is not null;
        var keepers = majors || (sig.Push is not null || (sig.Always?.Any(c => c.Push is not null || c.RivalSpurt is not null || c.Calm
            || c.Shield is { Study: > 0 } || c.Sap is { By: null or "reach" }) ?? false));
        // A reach is an error when neither set has anything, since a reach on its own hits no one.
        if (sig.Reach is not null && !majors && !keepers)
            Error("A reach only works with slow, flier, blind or a push, or a rival spurt, calm, a shield's study or a sap.");
        if (sig.Reach?.Side is not null and not ("ahead" or "behind"))
            Error($"A reach's side is \"ahead\" or \"behind\", not \"{sig.Reach.Side}\".");
        // A throw needs a positive reach and one of the major effects. The throw count is checked
        // separately, so a throw with both faults gets two errors.
        if (sig.Throw is SignatureThrow th && (th.Reach <= 0 || !majors)) Error("A throw needs reach, and slow, flier, blind, a rival spurt, calm or a sap.");
        if (sig.Throw is { Count: < 1 or > 3 }) Error("A throw hits 1 to 3 racers (count).");
        // Spent fade and bump are percents from 0 to 100. Spent seconds may be 0, which the
        // message reads as lasting to the line.
        if (sig.Spent is SignatureSpent spent && (spent.Fade is < 0 or > 100 || spent.Bump is < 0 or > 100))
            Error("Spent fade and bump are percents, 0 to 100.");
        if (sig.Spent is { Seconds: < 0 }) Error("Spent seconds are 0 (to the line) or more.");
        if (sig.Before is SignatureBefore before && (before.Speed is < -30 or > 30 || before.Drain is < 0 or > 300))
            Error("Before: speed is -30 to 30 % and drain 0 to 300 %.");
        if (sig.Aura is SignatureAura aura && (aura.Seconds < 0 || aura.Bump is < 0 or > 50))
            Error("An aura's seconds are 0 (to the line) or more, and its bump 0 to 50 %.");
        // The property pattern matches only when an aura exists, so a signature without an aura
        // skips this test. An aura with bump 0 must be unmarked to do anything.
        if (sig.Aura is { Bump: 0, Unmarked: false }) Error("An aura needs a bump or unmarked.");
        if (sig.Flier is < 0 or > 100) Error("Flier is the slow for racers in the air, 0 to 100 %.");
        // Prefer and flier only redirect the signature's slow, so they need a major effect or a
        // throw. Prefer keys that aren't on the roster only warn, one warning per key.
        if ((sig.Prefer is not null || sig.Flier is not null) && !majors && sig.Throw is null)
            Error("Prefer and flier only change who its slow hits: it needs slow, a throw or blind.");
        foreach (var key in (sig.Prefer ?? []).Where(k => pack.Species.All(s => s.Key != k)))
            add(Severity.Warning, "Signatures", file, sig.Name, $"Prefers '{key}', which isn't on the roster.");
        if (sig.After is not null and not ("berry" or "grab"))
            Error($"After '{sig.After}' should be berry or grab.");
        // With after grab, the signature fires right after it grabs an item, so some clause must
        // grab. At least one grabbing clause must also grab before the signature fires, meaning
        // its phase is anything other than after, null included.
        if (sig.After == "grab")
        {
            var grabs = (sig.Always ?? []).Where(c => c.Grab is not null).ToList();
            if (grabs.Count == 0)
                Error("It fires right after it grabs an item off the track, and none of its clauses grabs: give one a grab.");
            else if (grabs.All(c => c.Phase == "after"))
                Error("It fires right after it grabs an item off the track, and its clauses grab only once it has fired: it never fires.");
        }
        // Weather keys here are compared exactly with the enum names in lower case, so rain passes
        // while Rain is reported.
        foreach (var (name, weather) in sig.Weather ?? new())
        {
            if (!Enum.GetNames<Weather>().Any(n => n.ToLowerInvariant() == name))
                Error($"Weather '{name}' isn't a weather (clear, rain, sun, sandstorm or snow).");
            if (weather.Seconds is < 0 or > 400)
                Error($"In {name} its seconds are a percent of the usual ones, 0 to 400.");
            if (weather.Uses is < 1 or > 3)
                Error($"In {name} it fires 1 to 3 times (uses).");
            if (weather.Speed is < -20 or > 20)
                Error($"In {name} its all-race speed is a percent, -20 to 20.");
            // A spent signature fades to the line, so more than one use in any weather is an
            // error. The same rule for the signature's own uses appears further down.
            if (weather.Uses > 1 && sig.Spent is not null)
                Error("A spent signature fades to the line, so it can't fire again (uses).");
        }
        if (sig.Push is { } push) CheckPush(push, "Push", Error);
        if (sig.RivalSpurt is { } rs) CheckSpurt(rs, "Its rival spurt", Error);
        // Rival spurt, fired-up and calm all last the signature's seconds, so each of them needs
        // seconds above 0.
        if (sig.RivalSpurt is not null && sig.Seconds <= 0) Error("Its rival spurt lasts its seconds: give it seconds.");
        if ((sig.FiredUp || sig.Calm) && sig.Seconds <= 0)
            Error($"Its {(sig.FiredUp ? "fired-up" : "calm")} lasts its seconds: give it seconds.");
        // The signature's own sap lands as it fires, so by, which says how a clause's sap reaches
        // rivals, must be left out here.
        if (sig.Sap is { } ms) { CheckSap(ms, "Its sap", Error); if (ms.By is not null) Error("Its sap lands on the rivals it hits as it fires: by is for a clause's sap."); }
        if (sig.Rivals is { } rivals)
        {
            CheckRivals(pack, rivals, "Its rivals", Error);
            // Rivals narrow who the firing effects reach, so the signature needs at least one of
            // them: a major effect, a push, a throw, or an aura with a positive bump. Double only
            // doubles slow, flier slow, an aura's bump or a sap, so it needs one of those.
            if (!majors && sig.Push is null && sig.Throw is null && !(sig.Aura?.Bump > 0))
                Error("Its rivals narrow who its slow, throw, blind, rival spurt, calm, sap, push and aura's bump reach as it fires, and it has none of them (a clause's rivals go in the clause).");
            if (rivals.Double is { Length: > 0 } && sig.Slow <= 0 && !(sig.Flier is > 0) && sig.Sap is null && !(sig.Aura?.Bump > 0))
                Error("Its rivals' double doubles its slow, flier slow, aura's bump or sap, and it has none of them.");
        }
        if (sig.Uses is < 1 or > 3) Error("It fires 1 to 3 times a race (uses).");
        if (sig.Uses > 1 && sig.Spent is not null)
            Error("A spent signature fades to the line, so it can't fire again (uses).");

        // running is true when the signature has a burst, from its own seconds or its stack's.
        // With no stack, comparing the null value gives false, so only the signature's own seconds
        // count.
        var running = sig.Seconds > 0 || sig.Stack?.Seconds > 0;
        // Until ends the burst early. Blank text is an error rather than a skip, written text goes
        // through Condition, and in both cases running must be true.
        if (sig.Until is { } until)
        {
            if (string.IsNullOrWhiteSpace(until))
                Error("Its until is empty: write a condition such as \"near_nidoqueen\", or leave it out.");
            else Condition(pack, until, "Signatures", file, sig.Name, add);
            if (!running) Error("Its until ends its burst early, and it has no burst: give it seconds.");
        }
        // A jump and a blink both move the racer as it fires, so one signature may have only one
        // of them.
        if (sig.Jump is { } jump)
        {
            CheckJump(jump, "Its jump", Error);
            if (sig.Blink) Error("A blink and a jump both move it at once as it fires: give it one of them.");
        }
        if (sig.Grades is { } grades) CheckGrades(grades, Error);
        // A hold aims at the racer right behind, 1 to 10 m back, and lasts the signature's
        // seconds, which must also be 1 to 10. A throw also aims at one rival, so it can't share
        // the signature with a hold.
        if (sig.Hold is { } hold)
        {
            if (hold.Metres is not (>= 1 and <= 10)) Error("Its hold is on the racer right behind it, 1 to 10 m back (metres; left out, 3).");
            if (sig.Seconds is not (>= 1 and <= 10)) Error("Its hold lasts its seconds: give it 1 to 10.");
            if (sig.Throw is not null) Error("A throw and a hold each aim at one rival as it fires: give it one of them.");
        }
        // A copy must copy grades, style or both. Its of, when given, must be exactly beside.
        if (sig.Copy is { } copy)
        {
            if (copy is { Grades: false, Style: false }) Error("Its copy copies nothing: give it grades (true), style (true) or both.");
            if (copy.Of is { } of && of != "beside") Error($"Its copy's of is \"beside\" (the racer next to it at the gate: inside it, or outside it from the rail), not \"{of}\".");
        }
        // Brings names the weather the signature brings to the race, so clear isn't allowed, and
        // the match is case-sensitive.
        if (sig.Brings is { } weather2 && !new[] { "rain", "sun", "sandstorm", "snow" }.Contains(weather2))
            Error($"It brings '{weather2}': name the weather it brings to the race, rain, sun, sandstorm or snow.");

        // Counts the clauses that have a chase. A lock picks the rival and a chase runs after it,
        // so a lock needs at least one chasing clause. A chase that follows the line or keeps pace
        // needs a lock, while a chase with only only set passes without one.
        var chasing = (sig.Always ?? []).Count(c => c.Chase is not null);
        if (sig.Lock is { } lockOn)
        {
            // SignatureLock.All holds the lock words the game accepts; the message names passer.
            if (!SignatureLock.All.Contains(lockOn))
                Error($"Its lock is '{lockOn}': the one it knows is \"passer\" (the first rival to pass it).");
            if (sig.Throw is not null) Error("A lock and a throw both pick a rival as it fires: give it one of them.");
            if (chasing == 0) Error("Its lock picks a rival and nothing chases it: give a clause a chase (line, keep or only).");
        }
        else if (chasing > 0 && sig.Always!.Any(c => c.Chase is { Line: true } or { Keep: > 0 }))
            Error("A clause's chase runs after the rival its lock picks, and it has no lock: give it \"lock\": \"passer\".");

        // One clock runs through the burst: its when judges (bursting) while it's off and its until while it's on.
        if (new[] { sig.When, sig.Until }.Any(w => Reads(w, Trigger.Var.Bursting)))
            Error("Its when and until can't read bursting: it fires only while its burst isn't running, and its until is read only while it is.");
        else if (!running && (sig.Always ?? []).Any(c => Reads(c.When, Trigger.Var.Bursting) || Reads(c.Until, Trigger.Var.Bursting)))
            Error("A clause reads bursting, and it has no burst: give it seconds.");

        // Clauses are numbered from 1 in messages, in the order they are written.
        foreach (var (clause, n) in (sig.Always ?? []).Select((x, i) => (x, i + 1)))
        {
            // An empty clause when is allowed and skipped. A clause until still needs a when,
            // since it ends what the when starts.
            if (clause.When != "") Condition(pack, clause.When, "Signatures", file, sig.Name, add);
            if (clause.Until is { } cuntil)
            {
                if (string.IsNullOrWhiteSpace(cuntil)) Error($"Always clause {n}: its until is empty: write a condition such as \"overtaking\", or leave it out.");
                else Condition(pack, cuntil, "Signatures", file, sig.Name, add);
                if (clause.When == "") Error($"Always clause {n}: its until ends what its when starts, and it has no when (to hold only while the until doesn't, write that as its when, such as \"!overtaking\").");
            }
            if (clause.Phase is not null and not ("before" or "after"))
                Error($"Always clause {n}: phase is \"before\" or \"after\", not \"{clause.Phase}\".");
            // The clause ranges are speed -30 to 30, drain -300 to 100 and accel -50 to 100. Any
            // one of them out of range gives the single combined error.
            if (clause.Speed is < -30 or > 30 || clause.Drain is < -300 or > 100 || clause.Accel is < -50 or > 100)
                Error($"Always clause {n}: speed is -30 to 30 %, drain -300 to 100 % and accel -50 to 100 %.");
            if (clause.Wade is < 0 or > 100 || clause.Bend is < 0 or > 100 || clause.Floor is < 0 or > 100)
                Error($"Always clause {n}: wade, bend and floor are percents, 0 to 100.");
            if (clause.Climb is < 0 or > 100) Error($"Always clause {n}: climb is a percent of what a climb costs it, 0 to 100.");
            if (clause.Aura && sig.Aura is null) Error($"Always clause {n} switches its aura, but it has no aura part.");
            // bumped scales what being bumped costs the racer, with 100 as the usual, so slow 100
            // and push 100 together change nothing. Example: slow 50 with push 100 halves the slow
            // part and passes.
            if (clause.Bumped is { } bumped)
            {
                if (bumped.Slow is < 0 or > 300 || bumped.Push is < 0 or > 300)
                    Error($"Always clause {n}: bumped slow and push are percents of a bump's cost, 0 to 300.");
                if (bumped.From is not null and not ("front" or "side" or "behind"))
                    Error($"Always clause {n}: bumped from is \"front\", \"side\" or \"behind\", not \"{bumped.From}\".");
                if (bumped is { Slow: 100, Push: 100 }) Error($"Always clause {n}: bumped changes nothing: give it slow or push.");
            }
            // bumps uses the same scale for the bumps the racer gives. Its no-change test runs
            // even when the range test has already failed.
            if (clause.Bumps is { } b2 && (b2.Slow is < 0 or > 300 || b2.Push is < 0 or > 300))
                Error($"Always clause {n}: bumps slow and push are percents of a bump's cost, 0 to 300.");
            if (clause.Bumps is { Slow: 100, Push: 100 }) Error($"Always clause {n}: bumps changes nothing: give it slow or push.");
            // Slip is the tenths of a second a box costs before the racer slips out. With box 0 a
            // box already costs nothing, so a slip then has no effect. When slip is out of range,
            // only the range error is reported.
            if (clause.Lanes is { } lanes)
            {
                if (lanes.Shift is < 0 or > 300 || lanes.Gap is < 0 or > 300 || lanes.Box is < 0 or > 300)
                    Error($"Always clause {n}: lanes shift, gap and box are percents of the usual, 0 to 300.");
                if (lanes.Look is < 0 or > 300) Error($"Always clause {n}: lanes look is a percent of how far ahead it looks, 0 to 300.");
                if (lanes.Slip is < 0 or > 100)
                    Error($"Always clause {n}: lanes slip is the tenths of a second a box costs it before it slips out, 0 to 100 (0: no slip).");
                else if (lanes is { Slip: > 0, Box: 0 })
                    Error($"Always clause {n}: lanes slip with box 0 changes nothing: a box already costs it nothing.");
                // SignatureLanes is compared by value against a record that holds the neutral
                // settings; a lanes part equal to it changes nothing.
                if (lanes == new SignatureLanes(100, 100, 100, false, 100, 0)) Error($"Always clause {n}: lanes changes nothing: give it shift, gap, box, look, slip or inside.");
            }
            if (clause.Push is { } cpush)
            {
                CheckPush(cpush, $"Always clause {n}: push", Error);
                // A clause's push works while the clause holds, so its seconds must be 0.
                // CheckPush still applies its own range checks first.
                if (cpush.Seconds != 0) Error($"Always clause {n}: a clause's push works while the clause holds, so it has no seconds.");
            }
            if (clause.Spurt is { } cspurt) CheckSpurt(cspurt, $"Always clause {n}: its spurt", Error);
            if (clause.RivalSpurt is { } rspurt) CheckSpurt(rspurt, $"Always clause {n}: its rival spurt", Error);
            // A clause shield is checked with add rather than Error, because CheckShield may run
            // Condition on its regrow text.
            if (clause.Shield is { } cs) CheckShield(pack, cs, $"Always clause {n}", file, sig.Name, add);
            // Covered and drafts each have three states: null leaves them out, true repeats how
            // every racer runs and is an error, and only false changes anything.
            if (clause.Covered == true) Error($"Always clause {n}: covered true is how every racer runs; only false (no rival covers it) changes anything.");
            if (clause.Drafts == true) Error($"Always clause {n}: drafts true is how every racer runs; only false (drafting does nothing for it) changes anything.");
            if (clause.Drafted is { } dr && (dr.Slow is < 0 or > 30 || dr.Drain is < 0 or > 100))
                Error($"Always clause {n}: drafted slow is 0 to 30 % and drain 0 to 100 %.");
            // A drafted part with both slow and drain at 0 does nothing.
            if (clause.Drafted is { Slow: 0, Drain: 0 }) Error($"Always clause {n}: drafted changes nothing: give it slow or drain.");
            if (clause.Sap is { } cms)
            {
                var which = $"Always clause {n}: its sap";
                CheckSap(cms, which, Error);
                // By says how a clause's sap reaches rivals, and null counts as reach. Bump and
                // pass take stamina at once and may burn for seconds. Reach, drafting and drafted
                // burn only while they reach, so now and seconds must be 0 for them. A sap by
                // drafted must steal, because a plain burn on the racers drafting it is drafted's
                // drain.
                if (cms.By is not (null or "reach" or "bump" or "pass" or "drafting" or "drafted")) Error($"{which} reaches rivals by \"reach\", \"bump\", \"pass\", \"drafting\" or \"drafted\", not \"{cms.By}\".");
                else
                {
                    if (cms.By is not ("bump" or "pass"))
                    {
                        if (cms.Now > 0) Error($"{which} takes stamina at once only on a bump or a pass (by); by {cms.By ?? "reach"} it burns.");
                        if (cms.Seconds > 0) Error($"{which} burns while it reaches them by {cms.By ?? "reach"}, so it has no seconds (a bump's or pass's burn has).");
                        if (cms.By == "drafted" && !cms.Steal) Error($"{which}: a burn on the racers drafting it is drafted's drain; a sap by drafted is for one that steals.");
                    }
                }
            }
            // Clause rivals narrow the clause's push, rival spurt, calm or sap, so the clause
            // needs one of them. Double needs a sap in particular, and that test runs only when
            // the first one passes.
            if (clause.Rivals is { } crivals)
            {
                CheckRivals(pack, crivals, $"Always clause {n}: its rivals", Error);
                if (clause.Push is null && clause.RivalSpurt is null && !clause.Calm && clause.Sap is null)
                    Error($"Always clause {n}: its rivals narrow who its push, rival spurt, calm or sap reaches, and it has none of them.");
                else if (crivals.Double is { Length: > 0 } && clause.Sap is null)
                    Error($"Always clause {n}: its rivals' double doubles its sap, and it has none.");
            }
            // A clause's jump goes each time the clause comes on. With no when the clause comes on
            // only once, so a when is required.
            if (clause.Jump is { } cjump)
            {
                CheckJump(cjump, $"Always clause {n}: its jump", Error);
                if (clause.When == "") Error($"Always clause {n}: its jump goes each time the clause comes on, and with no when it comes on only once, at the start or as its signature fires: give it a when (a jump as it fires goes on the signature).");
            }
            if (clause.Grab is { } cgrab) CheckGrab(cgrab, $"Always clause {n}: its grab", Error);
            if (clause.Immune is { } cimmune) CheckImmune(cimmune, $"Always clause {n}: its immune", Error);
            // react delays taking a gap and starting the late spurt by 0 to 10 seconds each; both
            // at 0 means no change.
            if (clause.React is { } creact)
            {
                if (creact.Gap is < 0 or > 10 || creact.Spurt is < 0 or > 10)
                    Error($"Always clause {n}: react gap and spurt are how many seconds late it takes a gap and starts its late spurt, 0 to 10.");
                if (creact is { Gap: 0, Spurt: 0 }) Error($"Always clause {n}: react changes nothing: give it gap or spurt.");
            }
            // duel hold has three states: false repeats the usual and is an error, and true means
            // the racer never yields a duel. With hold null, the cost must be above 0.
            if (clause.Duel is { } cduel)
            {
                if (cduel.Cost is < 0 or > 10)
                    Error($"Always clause {n}: duel cost is the share of its stamina each duel takes, 0 to 10 %.");
                if (cduel.Hold == false) Error($"Always clause {n}: duel hold false is how every racer duels; only true (it never yields a duel) changes anything.");
                else if (cduel is { Hold: null, Cost: 0 }) Error($"Always clause {n}: duel changes nothing: give it hold or cost.");
            }
            // A stumble comes about every 10 to 300 s and lasts 1 to 30 tenths of a second; each
            // value is range-checked as written.
            if (clause.Stumble is { } cstum)
            {
                if (cstum.Every is < 10 or > 300) Error($"Always clause {n}: its stumble comes about once every 10 to 300 s (every).");
                if (cstum.Tenths is < 1 or > 30) Error($"Always clause {n}: its stumble lasts 1 to 30 tenths of a second (tenths; left out, 10).");
            }
            // A chase must follow the line, keep pace at up to 30 % faster, or be only. All three
            // off means no change.
            if (clause.Chase is { } chase)
            {
                if (chase.Keep is < 0 or > 30) Error($"Always clause {n}: chase keep is the most percent faster it runs to keep its locked rival's pace, 0 to 30.");
                if (chase is { Line: false, Keep: 0, Only: false }) Error($"Always clause {n}: chase changes nothing: give it line, keep or only.");
            }
            // A clause changes nothing when, with its until cleared, it equals a clause built from
            // its when and phase alone under record equality, so every other member sits at the
            // constructor's defaults. Until is cleared first, because an until on a clause with no
            // effect still does nothing.
            var stripped = clause with { Until = null };
            if (stripped == new SignatureClause(clause.When, clause.Phase)) Error($"Always clause {n} changes nothing: give it speed, drain, accel, wade, bend, climb, floor, aura, bumped, bumps, lanes, push, spurt, rivalSpurt, firedUp or calm, or a shield, marked, covered, covers, drafts, drafted, sap, jump, grab, immune, react, duel, stumble or chase.");
        }
    }

    /// <summary>The rivals a part reaches (only, skip, double), checked like the whole signature's own.</summary>
    private static void CheckRivals(ContentPack pack, SignatureRivals rivals, string what, Action<string> error)
    {
        // Only, skip and double are each a list that may be null. Null means left out, while an
        // empty list is its own error.
        var parts = new[] { ("only", rivals.Only), ("skip", rivals.Skip), ("double", rivals.Double) };
        if (parts.All(l => l.Item2 is null))
            error($"{what} change nothing: give them only, skip or double, each a list of types, species, or bigger, smaller, stronger or weaker.");
        foreach (var (name, items) in parts)
        {
            if (items is { Length: 0 }) error($"{what}: {name} is empty; name a type, a species, or bigger, smaller, stronger or weaker, or leave it out.");
            // Bad keys are deduplicated, so a key repeated within one list is reported once for
            // that list. The same bad key in two lists is reported for each list.
            foreach (var key in (items ?? []).Where(k => !FieldKey(pack, k)).Distinct())
                error($"{what}: {name} names '{key}', which isn't a type, a species, or bigger, smaller, stronger or weaker.");
        }
        // A key in both only and skip is an error because skip wins. Intersect reports each shared
        // key once.
        foreach (var key in (rivals.Only ?? []).Intersect(rivals.Skip ?? []))
            error($"{what}: '{key}' is in both only and skip; skip wins, so take it out of one.");
    }

    /// <summary>A sap's settings: what each key may be and that it takes something.</summary>
    private static void CheckSap(SignatureSap sap, string what, Action<string> error)
    {
        // Now takes 0 to 10 % of the rival's stamina at once, burn adds 0 to 100 % to its stamina
        // use, and seconds of 0 mean to the line. A sap must take something, through now or burn
        // above 0. Seconds without a burn is reported only when the sap does take something.
        if (sap.Now is < 0 or > 10 || sap.Burn is < 0 or > 100 || sap.Seconds is < 0 or > 300)
            error($"{what}: now is 0 to 10 % of the rival's stamina, burn 0 to 100 % more stamina use and seconds 0 (to the line) to 300.");
        if (sap.Now <= 0 && sap.Burn <= 0) error($"{what} takes nothing: give it now or burn.");
        else if (sap.Seconds > 0 && sap.Burn <= 0) error($"{what}'s seconds are how long its burn lasts, and it has no burn.");
    }

    private static void CheckJump(SignatureJump jump, string what, Action<string> error)
    {
        // A jump goes either past 1 to 3 racers ahead or to the end of its section, and exactly
        // one of the two. Example: end true with past 2 is an error, and end false with past 0
        // goes nowhere.
        if (jump.End && jump.Past != 0) error($"{what} goes past the racers ahead or to the end of its section, not both: give it past or end.");
        else if (!jump.End && jump.Past == 0) error($"{what} goes nowhere: give it past (the 1 to 3 racers ahead in its lane) or end (the far end of its section).");
        if (jump.Past is < 0 or > 3) error($"{what} passes 1 to 3 racers ahead (past).");
        // Metres bounds how far ahead the racers it passes may be, so it fits only a past jump.
        // With end set, any metres is an error; otherwise metres must be 1 to 30.
        if (jump.Metres is int mps)
        {
            if (jump.End) error($"{what}: metres is how far ahead the racers it passes may be, and a jump to the end of its section passes none.");
            else if (mps is < 1 or > 30) error($"{what}: metres is how far ahead the racers it passes may be, 1 to 30.");
        }
        if (jump.Lane is not (null or "in" or "out"))
            error($"{what} lands a lane \"in\" or \"out\" (left out: in its own lane), not \"{jump.Lane}\".");
    }

    private static void CheckGrab(SignatureGrab grab, string what, Action<string> error)
    {
        // The grab ranges are lanes 0 to 2 either side, seek 0 to 40 m and taste 0 to 3 s. A seek
        // or taste of 0 means no steering or no stopping.
        if (grab.Lanes is < 0 or > 2) error($"{what} reaches 0 to 2 lanes either side (lanes; 0 is its own lane).");
        if (grab.Seek is < 0 or > 40) error($"{what}: seek is how far ahead it steers for an item, 1 to 40 m (0 or left out: it doesn't steer).");
        if (grab.Taste is < 0 or > 3) error($"{what}: taste is how long it stops for each item, 1 to 3 s (0 or left out: it doesn't stop).");
    }

    private static void CheckImmune(string[] immune, string what, Action<string> error)
    {
        // Each unknown immune word gets its own error that lists the known words.
        foreach (var key in immune.Where(k => !SignatureImmune.All.Contains(k)))
            error($"{what} is to {string.Join(", ", SignatureImmune.All)}, not \"{key}\".");
    }

    private static void CheckGrades(SignatureGrades g, Action<string> error)
    {
        // as maps a grade name to the grade it is read as, and a missing map counts as empty.
        // Grades with neither a shift nor any reads change nothing.
        var reads = g.As ?? new();
        if (g.Shift == 0 && reads.Count == 0)
            error("Its grades change nothing: give them shift (one grade up and another down each race) or as (a grade read as another).");
        if (g.Shift is < 0 or > 3) error("Its grades' shift moves one grade up and another down 1 to 3 steps.");
        // of lists the grades a shift draws from, so it needs a shift. Each name must be a grade,
        // appear once, and not be read as another grade, because a read grade can't be moved.
        if (g.Of is { } of)
        {
            if (g.Shift == 0) error("Its grades' of are the grades its shift draws from, and they have no shift.");
            foreach (var n in of.Where(n => GradeNames.FamilyOf(n) is null))
                error($"Its grades' of names '{n}', which isn't a grade: run, swim, fly, climb, sprint, mile, medium, long, front, pace, late or end.");
            foreach (var dup in of.GroupBy(n => n).Where(x => x.Count() > 1))
                error($"Its grades' of names {dup.Key} twice.");
            foreach (var n in of.Distinct().Where(reads.ContainsKey))
                error($"Its grades read {n} as {reads[n]}, so its shift can't move {n}: leave {n} out of of.");
            // A shift moves one grade up and another down, so of needs at least two distinct real
            // grades that aren't read as others. Example: of [run, run, swim] with swim read as
            // fly leaves only run, so this error joins the duplicate and read errors.
            if (g.Shift > 0 && of.Distinct().Count(n => GradeNames.FamilyOf(n) is not null && !reads.ContainsKey(n)) < 2)
                error($"Its grades' shift moves one grade up and another down: of needs two grades or more (left out: the eight route and distance grades).");
        }
        // Each read goes through a chain that stops at its first fault. Both names must be grades,
        // they must differ, they must share a family, and the target must not itself be read.
        // Example: run as swim with swim as fly fails the last test, and run as mile fails the
        // family test.
        foreach (var (name, read) in reads)
        {
            if (GradeNames.FamilyOf(name) is null) error($"Its grades read '{name}' as {read}, and '{name}' isn't a grade: run, swim, fly, climb, sprint, mile, medium, long, front, pace, late or end.");
            else if (GradeNames.FamilyOf(read) is null) error($"Its grades read {name} as '{read}', which isn't a grade: run, swim, fly, climb, sprint, mile, medium, long, front, pace, late or end.");
            else if (name == read) error($"Its grades read {name} as {name}: that changes nothing.");
            else if (GradeNames.FamilyOf(name) != GradeNames.FamilyOf(read))
                error($"Its grades read {name} as {read}: a grade reads one of its own family (run, swim, fly, climb; sprint, mile, medium, long; front, pace, late, end).");
            else if (reads.ContainsKey(read)) error($"Its grades read {name} as {read}, and {read} as {reads[read]}: read {name} as a grade that is read as itself.");
        }
    }

    private static void CheckPush(SignaturePush push, string what, Action<string> error)
    {
        // A push moves rivals 1 to 3 lanes in one of four ways, may hold them for 0 to 10 s, and
        // lasts 0 to 300 s, where 0 is the moment it fires.
        if (push.Lanes is < 1 or > 3) error($"{what} moves rivals 1 to 3 lanes (lanes).");
        if (push.Way is not ("away" or "out" or "in" or "to"))
            error($"{what}'s way is \"away\", \"out\", \"in\" or \"to\", not \"{push.Way}\".");
        if (push.Hold is < 0 or > 10) error($"{what}'s hold is 0 to 10 seconds.");
        if (push.Seconds is < 0 or > 300) error($"{what} lasts 0 (the moment it fires) to 300 seconds.");
    }

    private static void CheckShield(ContentPack pack, SignatureShield shield, string what, string file, string name, Adder add)
    {
        // NoGood adds the caller's label as a prefix. CheckShield takes add rather than an error
        // callback so that its regrow condition can go through Condition.
        void NoGood(string text) => add(Severity.Error, "Signatures", file, name, $"{what}: {text}");
        if (shield.Of is not null and not ("bumps" or "throws"))
            NoGood($"a shield is of \"bumps\" or \"throws\" (left out: both), not \"{shield.Of}\".");
        // A count of 0 means the shield never breaks, so breaks and regrow then have nothing to
        // act on. A shield of throws can't take from, hard or breaks, which apply to bumps. A
        // shield limited to soft bumps never meets the hard bump that would break it.
        if (shield.Count is < 0 or > 10) NoGood("a shield stops 1 to 10 hits before it breaks (count; 0: no end).");
        if (shield.From is not null and not ("front" or "side" or "behind"))
            NoGood($"a shield's from is \"front\", \"side\" or \"behind\", not \"{shield.From}\".");
        if (shield.Breaks is not null and not "hard")
            NoGood($"a shield breaks only on \"hard\" bumps (breaks), not \"{shield.Breaks}\".");
        if ((shield.Of == "throws" && (shield.From is not null || shield.Hard is not null || shield.Breaks is not null)))
            NoGood("from, hard and breaks are for bumps, and this shield stops only throws.");
        if (shield.Count == 0 && (shield.Breaks is not null || shield.Regrow is not null))
            NoGood("a shield with no count never breaks: give it a count to break or regrow.");
        if (shield.Breaks == "hard" && shield.Hard == false)
            NoGood("a shield of soft bumps never meets the hard bump that would break it.");
        if (shield.Regrow is { } regrow)
        {
            if (string.IsNullOrWhiteSpace(regrow)) NoGood("its regrow is empty: write a condition such as \"snow\", or leave it out.");
            else Condition(pack, regrow, "Signatures", file, name, add);
        }
        // Study is the seconds spent beside a rival, 0 to 30. keepers in CheckKinds counts a
        // shield with study above 0 as a rival effect.
        if (shield.Study is < 0 or > 30) NoGood("a shield's study is 0 to 30 seconds beside a rival.");
    }

    private static void CheckSpurt(SignatureSpurt spurt, string what, Action<string> error)
    {
        // Cap is a percent of the usual top spurt. A margin of 0 means the usual, and any other
        // margin must be 50 to 200. A spurt equal to (100, 0) is the neutral record and changes
        // nothing.
        if (spurt.Cap is < 0 or > 200) error($"{what}: cap is a percent of the usual top spurt, 0 to 200.");
        if (spurt.Margin != 0 && spurt.Margin is < 50 or > 200)
            error($"{what}: margin is 50 to 200 % of what the rest of the race needs (0: the usual).");
        if (spurt == new SignatureSpurt(100, 0)) error($"{what} changes nothing: give it cap or margin.");
    }

    private static void CheckMoves(ContentPack pack, Dictionary<string, Species> species, Adder add)
    {
        // Move keys are gathered first so the learnsets can be tested against them. Each move's
        // when is optional.
        var moves = pack.Moves.Select(m => m.Key).ToHashSet();
        foreach (var move in pack.Moves)
        {
            if (move.When != "") Condition(pack, move.When, "Moves", "game/content/pokemon/moves.json", move.Name, add);
            if (!pack.TypeChart.Types.Contains(move.Type))
                add(Severity.Error, "Moves", "game/content/pokemon/moves.json", move.Name, $"Type '{move.Type}' isn't a type.");
        }
        // Each learnset's species should be on the roster, or a warning follows. Each listed move
        // must exist, with one error per missing move, named by the species' display name when it
        // is known.
        foreach (var (key, keys) in pack.Learnsets)
        {
            if (!species.ContainsKey(key)) add(Severity.Warning, "Moves", "game/content/pokemon/moves.json", key, "A learnset for a species that isn't on the roster.");
            foreach (var m in keys.Where(m => !moves.Contains(m)))
                add(Severity.Error, "Moves", "game/content/pokemon/moves.json", species.TryGetValue(key, out var s) ? s.Name : key, $"Learns '{m}', which isn't a race move.");
        }
    }

    private static void CheckMoveTable(ContentWorkspace ws, Adder add)
    {
        // The move table check runs only when both source files exist; without them there is
        // nothing to rebuild.
        if (ws.ReadOptional("content-src/pokemon/moves.json") is null || ws.ReadOptional("content-src/pokemon/move-triggers.json") is null) return;
        try
        {
            // Rebuild produces the text the game's moves.json should have, plus notes on moves not
            // yet imported. The built text is compared with the game file as exact strings, so any
            // difference, spacing included, warns.
            var (built, notes) = MoveBook.Rebuild(ws);
            foreach (var key in notes.NotImported)
                add(Severity.Warning, "Moves", "content-src/pokemon/moves.json", key,
                    $"'{key}' is in the family table but not in the game's moves.json yet: `-- moves` brings in its PokeAPI data.");
            if (built != ws.Read("game/content/pokemon/moves.json"))
                add(Severity.Warning, "Moves", "content-src/pokemon/moves.json", "Race moves",
                    "The game's moves.json doesn't match the family table or triggers (a hand edit?): `content sync` brings it in line.");
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidDataException)
        {
            // Format, JSON and data errors from the rebuild are caught and reported; other
            // exception types are not caught here.
            add(Severity.Error, "Moves", "content-src/pokemon/moves.json", "Race moves", Plain(e));
        }
    }

    private static void CheckAbilityTable(ContentWorkspace ws, Adder add)
    {
        // Without abilities.json there is no ability table, and the reaction entries below also go
        // unchecked.
        if (ws.ReadOptional("content-src/pokemon/abilities.json") is null) return;
        try
        {
            // Each ability entry is tagged with a family, a weather and a hazard, and an entry
            // with no values is passed as null. A weather family with clear weather, or a hazard
            // family with no hazard, has no effect and warns.
            foreach (var ability in RuleSets.Abilities.Entries(ws))
            {
                var (family, weather, hazard) = AbilityBook.TagOf(ability.Values.Count == 0 ? null : ability.Values, ability.Key);
                if (AbilityBook.UsesWeather(family) && weather == Weather.Clear)
                    add(Severity.Warning, "Abilities", "content-src/pokemon/abilities.json", ability.Name, $"A {Words(family)} with no weather does nothing. Give it one.");
                if (AbilityBook.UsesHazard(family) && hazard == Hazard.None)
                    add(Severity.Warning, "Abilities", "content-src/pokemon/abilities.json", ability.Name, "A hazard immunity with no hazard does nothing. Give it one.");
            }
            // Stale yields pairs whose second item is an ability key. Grouping by that key gives
            // one warning per ability with the count of out-of-date racers, labelled with the
            // game's ability name or, failing that, the key.
            var game = AbilityBook.All(ws).ToDictionary(a => a.Key, a => a.Name);
            foreach (var drift in AbilityBook.Stale(ws).GroupBy(s => s.Item2))
                add(Severity.Warning, "Abilities", "content-src/pokemon/abilities.json", game.GetValueOrDefault(drift.Key, drift.Key),
                    $"species.json gives {drift.Count()} racer{(drift.Count() == 1 ? "" : "s")} an old family for it (abilities.json edited by hand?): `content sync` brings them in line.");
        }
        catch (Exception e) when (e is FormatException or ArgumentException or JsonException)
        {
            add(Severity.Error, "Abilities", "content-src/pokemon/abilities.json", "Abilities", Plain(e));
            // A failure to read the ability table ends the check, so the reaction rules below
            // aren't read after it.
            return;
        }

        IReadOnlyList<RuleEntry> all;
        try { all = RuleSets.Reactions.Entries(ws); }
        catch (FormatException) { return; } // already reported once, above
        // The match field's choices depend on each entry, so they are requested per reaction, and
        // only when match is set. A match outside the entry's choices warns and lists them; an
        // empty choice list means the match does nothing for that effect.
        var field = RuleSets.Reactions.Field("match");
        foreach (var r in all)
        {
            var on = r.Str("on");
            var effect = r.Str("effect");
            var match = r.Str("match");
            var says = match.Length > 0 ? field.ChoicesFor!(r) : null;
            if (says is not null && !says.Contains(match))
                Warn(says.Count == 0 ? $"Match '{match}' means nothing for {Words(effect)}." : $"Match '{match}' means nothing for {Words(effect)}: it's one of {string.Join(", ", says)}.");
            // Entries that react to or absorb a type need a type. Entries that work in weather
            // need a weather other than clear. An entry that gives a rival a status needs a status
            // other than none.
            if ((on == "hitByType" || effect == "absorb") && r.Str("type").Length == 0)
                Warn(on == "hitByType" ? "Reacts to moves of a type, but names none." : "Absorbs moves of a type, but names none.");
            var inWeather = on == "inWeather" || effect == "weatherSpeed";
            if (inWeather && (r.Str("weather") is "" or "clear")) Warn("Works in a weather, but names none.");
            var giveStatus = effect == "rivalStatus";
            if (giveStatus && r.Str("status") is "" or "none") Warn("Gives a rival a status, but names none.");
            // Warn is a local function, so it can be called above its declaration. It files under
            // the reactions file with the entry's name.
            void Warn(string message) => add(Severity.Warning, "Abilities", "game/content/pokemon/reactions.json", r.Name, message);
        }
    }

    /// <summary>The words an enum's name is made of, lower-cased: "rockSlide" is "rock slide".</summary>
    static string Words(object value)
    {
        // Splits a camel-case name: each upper-case letter after the first character starts a new
        // word, and every letter is lower-cased. Example: WeatherSpeed gives weather speed,
        // because the leading W opens no gap.
        var name = value.ToString()!;
        var words = new System.Text.StringBuilder();
        foreach (var c in name)
        {
            if (char.IsUpper(c) && words.Length > 0) words.Append(' ');
            words.Append(char.ToLowerInvariant(c));
        }
        return words.ToString();
    }

    private static void CheckReactions(ContentPack pack, Adder add)
    {
        // Maps each ability key to the name from the first species that lists it. Grouping first
        // lets several species share an ability without a duplicate-key failure.
        var owner = pack.Species.SelectMany(s => s.Abilities).GroupBy(a => a.Key)
            .ToDictionary(g => g.Key, g => g.First().Name);
        foreach (var (key, rs) in pack.Reactions)
        {
            // who is the ability's display name when some racer has it, and otherwise the key. An
            // ability that no racer has still gets its reactions checked.
            var who = owner.GetValueOrDefault(key, key);
            if (!owner.ContainsKey(key))
                add(Severity.Warning, "Abilities", "game/content/pokemon/reactions.json", key, "Reacts in races, but no racer on the roster has this ability.");
            foreach (var r in rs)
            {
                if (r.Type != "" && !pack.TypeChart.Types.Contains(r.Type))
                    add(Severity.Error, "Abilities", "game/content/pokemon/reactions.json", who, $"Type '{r.Type}' isn't a type.");
                // Chance is a percent, from 0 to 100 inclusive.
                if (r.Chance is < 0 or > 100) add(Severity.Error, "Abilities", "game/content/pokemon/reactions.json", who, $"Chance {r.Chance} is outside 0-100.");
            }
        }
    }

    /// <summary>
    /// The files the Designer tools write: nothing else may edit these, or the tool's
    /// sync copies mistake the hand edit for changes of their own.
    /// </summary>
    private static void CheckRuleSets(ContentWorkspace ws, Adder add)
    {
        // Each rule set is read on its own. A set that fails to read gives one error under its
        // title, and the remaining sets still run.
        foreach (var set in RuleSets.All)
        {
            IReadOnlyList<RuleEntry> entries;
            try { entries = set.Entries(ws); }
            catch (FormatException ex) { add(Severity.Error, set.Area, set.File, set.Title, ex.Message); continue; }
            var keys = new HashSet<string>();
            foreach (var entry in entries)
            {
                // An empty key gets a suggested unique key built from the entry's name. Empty keys
                // aren't added to the set, so two keyless entries aren't also reported as
                // duplicates.
                if (entry.Key.Length == 0)
                    add(Severity.Error, set.Area, set.File, entry.Name, $"Has no key. Give it one such as \"{RuleSet.UniqueKey(entries, entry.Name)}\".");
                else if (!keys.Add(entry.Key))
                    add(Severity.Error, set.Area, set.File, entry.Name, $"Another {set.Singular} has the key '{entry.Key}' too. Keys name entries, so each needs its own.");
                // Sets with a text-kind name field need a non-empty name; a missing or null value
                // counts as empty.
                if (set.Fields.Any(f => f.Name == "name" && f.Kind == FieldKind.Text) && entry.Values["name"]?.ToString() is not { Length: > 0 })
                    add(Severity.Error, set.Area, set.File, entry.Key, "Has no name.");
                // A race text with a hole the Designer can't fill shows as it was written.
                if (set.Fields.All(f => f.Name != "text")) continue;
                var text = entry.Str("text");
                // string.Format is called with TextArguments copies of "x". A placeholder index
                // past the arguments, or an unbalanced brace, throws FormatException. Example:
                // with one argument, "{0} passes {1}" throws, while "{0} pulls ahead" passes.
                try { string.Format(text, Enumerable.Repeat<object>("x", set.TextArguments).ToArray()); }
                catch (FormatException)
                {
                    add(Severity.Error, set.Area, set.File, entry.Name,
                        $"Its race text \"{text}\" has a {{ }} the game can't fill: " + (set.TextArguments == 1 ? "{0} is the racer." : "{0} is the holder and {1} the rival."));
                }
            }
        }
    }

    private static void CheckAptitudes(ContentPack pack, Dictionary<string, Species> species, Adder add)
    {
        if (pack.Aptitudes.Count == 0) return; // the Aptitudes tool hasn't run
        // Each grid entry must belong to a racer and hold both style and distance as four grade
        // letters.
        foreach (var (key, g) in pack.Aptitudes)
        {
            if (!species.ContainsKey(key)) add(Severity.Error, "Grade grid", "game/content/pokemon/aptitudes.json", key, $"'{key}' isn't a racer.");
            if (!IsGrades(g.Style)) add(Severity.Error, "Grade grid", "game/content/pokemon/aptitudes.json", key, $"Style '{g.Style}' should be four grades from S to G: front, pace, late, end.");
            if (!IsGrades(g.Distance)) add(Severity.Error, "Grade grid", "game/content/pokemon/aptitudes.json", key, $"Distance '{g.Distance}' should be four grades from S to G: sprint, mile, medium, long.");
        }
        // A racer missing from the grid only warns, since it then runs on its own distance grades.
        foreach (var s in pack.Species.Where(s => !pack.Aptitudes.ContainsKey(s.Key)))
            add(Severity.Warning, "Grade grid", "game/content/pokemon/aptitudes.json", s.Name, "No grades: with the grade grid on it runs on its own distance grades and any style.");
    }

    private static void CheckStyleTuning(ContentPack pack, Adder add)
    {
        // seen keys on where plus message, so a fault shared by several tuning variants is listed
        // once.
        var seen = new HashSet<string>();
        void Bad(string where, string message)
        {
            if (seen.Add(where + message))
                add(Severity.Error, "Race numbers", "game/content/pokemon/tuning.json", where, message);
        }
        // The same checks run over four tunings: the base tuning and its even, grid and even-grid
        // variants.
        foreach (var tune in new[] { pack.Tuning, pack.Tuning.Even, pack.Tuning.Grid, pack.Tuning.Even.Grid })
        {
            var hold = tune.StyleHold;
            // Six checks a fixed count and an inclusive range. Hold places, charge and kick are
            // each four style values.
            if (!Six(hold.Places, 4, 0, 100)) Bad("styleHold", "Style hold places are four percents of the rest of the field, 0 to 100: front, pace, late, end.");
            if (!Six(hold.Charge, 4, 0, 99)) Bad("styleHold", "Style hold charge points are four percents of the course, 0 (with the late race) to 99: front, pace, late, end.");
            if (!Six(hold.Kick, 4, 0, 100)) Bad("styleHold", "Style hold kicks are four per-mille speed gains in the charge, 0 to 100: front, pace, late, end.");
            if (hold.Gap < 0 || hold.Ease is < 0 or > 1000 || hold.EaseMetre < 0 || hold.Floor is < 0 or > 1000 || hold.Drain is < 0 or > 2000)
                Bad("styleHold", "Style hold gap and easeMetre are 0 or more, ease and floor per-mille from 0 to 1000, drain 0 to 2000.");
            var cost = tune.StyleCost;
            // Each off-style cost is eight numbers, one per grade from S to G, with bounds of its
            // own; places may be negative.
            foreach (var (name, values, lo, hi) in new[] { ("firedUp", cost.FiredUp, 0, 1000), ("keep", cost.Keep, 0, 100),
                                                           ("charge", cost.Charge, 0, 200), ("places", cost.Places, -120, 120) })
            {
                if (!Six(values, 8, lo, hi)) Bad("styleCost", $"Off-style cost {name} is eight numbers, one per grade S to G, from {lo} to {hi}.");
            }
        }
    }

    /// <summary>An aptitude's letters: four grades from S to G, in order.</summary>
    internal static bool IsGrades(string? g) => g is not null && g.Length == 4 && g.All(c => "SABCDEFG".Contains(c));

    /// <summary>A run of count numbers, each from lo to hi.</summary>
    internal static bool Six(int[]? values, int count, int lo, int hi) =>
        values is { } six && six.Length == count && six.All(x => x >= lo && x <= hi);

    private static void CheckCornerSkills(ContentPack pack, Adder add)
    {
        var file = RuleSets.CornerSkills.File;
        // The accepted stats come from the stat field's choices in the corner skill rule set.
        var stats = RuleSets.CornerSkills.Field("stat").Choices;
        foreach (var s in pack.CornerSkills)
        {
            if (!stats.Contains(s.Stat)) add(Severity.Error, "Corner skills", file, s.Name, $"Stat '{s.Stat}' should be one of {string.Join(", ", stats)}.");
            // Bend is 1 to 4 in either direction, and lanes from the rail are 0 to 11. A skill
            // with no speed and no heal only warns.
            if (s.Bend is < 1 or > 4) add(Severity.Error, "Corner skills", file, s.Name, $"Bend {s.Bend} never comes: bends go 1 (gentle) to 4 (a hairpin), either way round.");
            if (s.MaxLane is < 0 or > 11) add(Severity.Error, "Corner skills", file, s.Name, $"Lanes from the rail {s.MaxLane} should be 0 to 11.");
            if (s.Speed == 0 && s.Heal == 0) add(Severity.Warning, "Corner skills", file, s.Name, "Does nothing: no speed and no heal.");
        }
    }

    private static void CheckFlight(ContentWorkspace ws, ContentPack pack, Adder add)
    {
        // flight.json is optional. Its poses object is read by property name, each name being a
        // sprite folder, and the start of Run has already parsed the file.
        var flight = ws.ReadOptional("game/content/pokemon/flight.json");
        if (flight is null) return;
        var sprites = pack.Species.Select(s => s.Sprite).ToHashSet();
        var poses = JsoncDocument.Parse(flight).Root["poses"]?.Props ?? [];
        foreach (var pose in poses)
            if (!sprites.Contains(pose.Name))
                add(Severity.Warning, "Flight poses", "game/content/pokemon/flight.json", pose.Name, "A flight pose for a sprite folder no racer uses.");
    }

    /// <summary>Release.json: who each habitat lets go of, and nothing vanishes.</summary>
    private static void CheckRelease(ContentWorkspace ws, ContentPack pack, Adder add)
    {
        // release.json is optional. If it doesn't load, one error is filed and the rest of the
        // release check is skipped.
        var json = ws.ReadOptional("game/content/pokemon/release.json");
        if (json is null) return;
        ReleaseInfo release;
        try { release = ReleaseInfo.FromJson(json); }
        catch (Exception ex) { add(Severity.Error, "Release", "game/content/pokemon/release.json", "Loading", Plain(ex)); return; }

        IReadOnlyList<string> regions;
        // Region keys come from the track plan when tracks.json exists. If the plan fails to load,
        // regions stay empty and the region check is skipped, leaving CheckPlan to report the load
        // failure.
        try { regions = ws.ReadOptional("game/content/pokemon/tracks.json") is null ? [] : TrackPlan.Catalog(ws).Regions.Select(r => r.Key).ToArray(); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or ArgumentException or NullReferenceException) { regions = []; }
        var problems = release.Check(pack.AllSpecies)
            .Concat(regions.Count == 0 ? [] : release.CheckRegions(regions));
        foreach (var problem in problems)
        {
            // Each problem reads as a where, a colon and a space, then the text. The part before
            // the separator becomes the where, and the rest is capitalised and ends with a period.
            // Example: "meadow: lets go of nobody" files under meadow as "Lets go of nobody.", and
            // text with no separator files under Release.
            var separator = problem.IndexOf(": ", StringComparison.Ordinal);
            add(Severity.Error, "Release", "game/content/pokemon/release.json",
                separator > 0 ? problem[..separator] : "Release",
                Capital(separator > 0 ? problem[(separator + 2)..] : problem) + ".");
        }
    }

    private static void CheckCourses(ContentWorkspace ws, ContentPack pack, Adder add)
    {
        // First pass over the course files. Each file's key and name come straight from its JSONC,
        // which Run has already parsed once, and a missing key reads as empty.
        var paths = ws.List("game/content/pokemon/courses", "*.json", recursive: true);
        var fileFor = new Dictionary<string, string>();
        foreach (var path in paths)
        {
            var c = JsoncDocument.Parse(ws.Read(path));
            var key = c.Root["key"]?.AsString() ?? "";
            var name = c.Root["name"]?.AsString() ?? key;
            // A course is named for its own key: courses/3-gust-hill.json, or the key alone
            // under the legacy one-file-per-track layout.
            var file = Path.GetFileNameWithoutExtension(path);
            // A file may be named for its key alone, or as a number, a dash and the key. Example:
            // 3-gust-hill.json with key gust-hill passes; gust-hill-3.json warns, and so does
            // x-gust-hill.json, whose first character isn't a digit.
            if (file != key && (!file.EndsWith("-" + key) || !char.IsDigit(file[0])))
                add(Severity.Warning, "Courses", path, name, $"The file is named {Path.GetFileName(path)} but the course's key is '{key}'.");
            // The first file to claim a key keeps it, and each later file with that key is an
            // error that points at the first.
            if (!fileFor.TryAdd(key, path)) add(Severity.Error, "Courses", path, name, $"Key '{key}' is also used by {fileFor[key]}.");
        }
        // Bridges are read once for all courses and looked up per course key.
        var bridges = CourseCrossings.AllBridges(ws);
        foreach (var course in pack.Courses)
        {
            // Courses with no matching file are filed under the courses folder.
            var file = fileFor.GetValueOrDefault(course.Key, "game/content/pokemon/courses");
            // A course with no sections gets one error and is skipped, because Last and the slice
            // below need at least one section.
            if (course.Segments.Length == 0) { add(Severity.Error, "Courses", file, course.Name, "Has no sections."); continue; }
            // Crossings are looked for only when every section has a positive length and a bend
            // from -4 to 4. A course that fails this shows the section errors below instead.
            if (course.Segments.All(s => s.Length > 0 && s.Bend is >= -4 and <= 4))
            {
                foreach (var crossing in CourseCrossings.Problems(
                    CourseCrossings.Find(course, bridges.GetValueOrDefault(course.Key))))
                    add(Severity.Warning, "Courses", file, course.Name, CourseCrossings.Warning(course, crossing));
            }
            // The last section, and only the last, is the final straight; a final section earlier
            // in the list is a separate error. Segments[..^1] is every section except the last.
            if (course.Segments.Last().Kind != SegmentKind.Final) add(Severity.Error, "Courses", file, course.Name, "The last section should be the final straight (kind final).");
            if (course.Segments[..^1].Any(s => s.Kind == SegmentKind.Final)) add(Severity.Error, "Courses", file, course.Name, "Only the last section can be the final straight.");
            for (var i = 0; i < course.Segments.Length; i++)
            {
                var s = course.Segments[i];
                // Sections are numbered from 1, with the label in brackets when it isn't empty.
                var where = $"section {i + 1}{(s.Label != "" ? " (" + s.Label + ")" : "")}";
                if (s.Length <= 0) add(Severity.Error, "Courses", file, course.Name, $"{where} is {s.Length} m long.");
                if (s.Kind == SegmentKind.Hazard && s.Hazard == Hazard.None) add(Severity.Error, "Courses", file, course.Name, $"{where} is a hazard section with no hazard.");
                if (s.Bend is < -4 or > 4) add(Severity.Error, "Courses", file, course.Name, $"{where} has bend {s.Bend}; bends go -4 (a hairpin right) to 4 (a hairpin left), 0 straight.");
                if (s.Downhill && s.Kind is not (SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final)) add(Severity.Error, "Courses", file, course.Name, $"{where} is a {s.Kind.ToString().ToLowerInvariant()} section marked downhill; only running, hazard and final sections run downhill.");
                if (s.Banked && s.Bend == 0) add(Severity.Error, "Courses", file, course.Name, $"{where} is banked but doesn't bend; only bends are banked.");
                // Obstacle lanes must be a pair whose first value is 0 or more and whose second is
                // 11 or less, with the first not above the second. Example: [2, 5] passes; [5, 2],
                // [3, 12] and [1, 2, 3] fail.
                if (s.Obstacle?.Lanes is { } l && (l is not [>= 0, <= 11] || l[0] > l[1])) add(Severity.Error, "Courses", file, course.Name, $"{where}'s obstacle covers lanes {string.Join("-", l)}; lanes go 0 to 11.");
                // The obstacle may sit anywhere from 0 to the section's length, both ends
                // included.
                if (s.Obstacle is { } ob && (ob.At < 0 || ob.At > s.Length)) add(Severity.Error, "Courses", file, course.Name, $"{where}'s obstacle sits {ob.At} m in, past the section's {s.Length} m.");
                if (s.Fork is { } fork && fork.Length <= 0) add(Severity.Error, "Courses", file, course.Name, $"{where}'s other path is {fork.Length} m long.");
                // The fork's requires text goes through RequiresProblem with the pack's types, and
                // any problem is appended after the where.
                if (s.Fork is { } other && RequiresProblem(other.Requires, pack.TypeChart.Types) is { } reqProblem)
                    add(Severity.Error, "Courses", file, course.Name, $"{where}'s other path: {reqProblem}");
            }
            var weather = course.Weather;
            if (weather is not null)
            {
                foreach (var name in weather.Keys.Where(w => !Enum.TryParse<Weather>(w, true, out _)))
                    add(Severity.Error, "Courses", file, course.Name, $"Weather '{name}' isn't one of clear, rain, sun, sandstorm, snow.");
                // A non-empty weather table needs some positive chance, and zero or negative
                // entries add nothing. An empty table is allowed. Example: rain 0 with sun 0 is an
                // error; rain 0 with sun 3 passes.
                if (weather.Count > 0 && weather.Values.Where(n => n > 0).Sum() <= 0)
                    add(Severity.Error, "Courses", file, course.Name, "Its weather odds add up to nothing: give one weather a chance.");
            }
        }

        // The track plan is optional; without it the planned-course checks and CheckPlan are
        // skipped.
        var planPath = ws.ReadOptional("game/content/pokemon/tracks.json");
        if (planPath is null) return;

        // Every course a venue is planned to run is written, and every written course is planned.
        var planned = new HashSet<string>();
        var plan = JsoncDocument.Parse(planPath).Root;
        // Every planned course key is collected, with an empty string when a course entry has no
        // key. A planned key without a course file warns under the venue's name.
        foreach (var v in plan["venues"]?.Items ?? [])
            foreach (var c in v["courses"]?.Items ?? [])
            {
                var key = c["key"]?.AsString() ?? "";
                planned.Add(key);
                if (!fileFor.ContainsKey(key)) add(Severity.Warning, "Track plan", "game/content/pokemon/tracks.json", v["name"]?.AsString() ?? "?", $"Plans course '{key}', which has no file yet.");
            }
        // Every course file whose key no venue lists then gets a warning.
        foreach (var (key, file) in fileFor.Where(kv => !planned.Contains(kv.Key)))
            add(Severity.Warning, "Track plan", "game/content/pokemon/tracks.json", key, $"{file} isn't in any venue's course list.");

        CheckPlan(ws, add);
    }

    /// <summary>A reason a course section is marked to branch to a path only some racers walk, or null.</summary>
    public static string? RequiresProblem(string requires, IReadOnlyList<string> types)
    {
        // Requires says who may take the fork, written as kind:value with exactly one colon.
        // Grades parse case-insensitively, route must be air or phase, and type must be in the
        // given list. Example: fly:B gives null, as does type:ghost when ghost is a type; fly:Q
        // gives a grade message; walk:B gives the message naming the allowed kinds.
        var parts = requires.Split(':');
        if (parts.Length is not 2) return $"who takes it, \"{requires}\", should read like fly:B, route:air or type:ghost.";
        if (parts[0] is "fly" or "swim" or "climb")
            return Enum.TryParse(parts[1], true, out Grade _) ? null : $"'{parts[1]}' isn't a grade (S to G).";
        if (parts[0] == "route")
            return parts[1] is "air" or "phase" ? null : $"route '{parts[1]}' should be air or phase.";
        if (parts[0] == "type")
            return types.Contains(parts[1]) ? null : $"'{parts[1]}' isn't a type.";
        return $"\"{requires}\" should start with fly, swim, climb, route or type.";
    }

    /// <summary>Venues, planned courses and track files: the Designer links all three, so none may dangle.</summary>
    private static void CheckPlan(ContentWorkspace ws, Adder add)
    {
        const string file = "game/content/pokemon/tracks.json";
        Catalog catalog;
        IReadOnlyList<TrackInfo> tracks;
        try
        {
            // The catalog and the track list both come from the plan. If either throws one of
            // these exceptions, one error is filed and the plan check stops.
            catalog = TrackPlan.Catalog(ws);
            tracks = TrackPlan.Tracks(ws);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or NullReferenceException)
        {
            add(Severity.Error, "Track plan", file, "Loading", Plain(ex));
            return;
        }
        // Venues must name a known region, and each region's crown race must be a course key among
        // the tracks.
        var regions = catalog.Regions.Select(r => r.Key).ToHashSet();
        var keys = tracks.Select(t => t.Course.Key).ToHashSet();
        foreach (var v in catalog.Venues.Where(v => !regions.Contains(v.Region)))
            add(Severity.Error, "Track plan", file, v.Name, $"Region '{v.Region}' isn't one of the plan's regions ({string.Join(", ", regions)}).");
        foreach (var r in catalog.Regions.Where(r => !keys.Contains(r.Crown)))
            add(Severity.Error, "Track plan", file, r.Name, $"Its crown race is on '{r.Crown}', which has no course file.");

        // Prototype tracks are left out of the venue checks.
        foreach (var track in tracks.Where(t => !CourseBook.IsPrototype(t)))
        {
            var name = track.Course.Name;
            var venue = catalog.Venue(track.Venue);
            // A track whose venue isn't in the plan gets one error and no further checks, since
            // the remaining tests compare against the venue.
            if (venue is null) { add(Severity.Error, "Courses", track.File, name, $"Venue '{track.Venue}' isn't in the track plan. Pick one of its venues."); continue; }
            if (track.Region != venue.Region)
                add(Severity.Warning, "Courses", track.File, name, $"Its region is '{track.Region}' but {venue.Name} is in '{venue.Region}'. Pick its venue again in the Designer to fix both.");
            // The folder a track's file sits in should be named for its venue's region.
            var dir = Path.GetFileName(Path.GetDirectoryName(track.File));
            if (dir is not null && dir != venue.Region)
                add(Severity.Warning, "Courses", track.File, name, $"Its file is in courses/{dir}/ but {venue.Name} is in {venue.Region}.");
            // When the plan lists this course, it should list it under the same venue. Only then
            // is the planned distance compared with the file's.
            if (catalog.Planned(track.Course.Key) is (var at, var planned))
            {
                if (at.Key != venue.Key) add(Severity.Warning, "Track plan", file, name, $"The plan lists it under {at.Name}, but its file says {venue.Name}.");
                else if (planned.Distance != track.Distance) add(Severity.Warning, "Track plan", file, name, $"The plan has it as a {planned.Distance.ToString().ToLowerInvariant()} course, its file as a {track.Distance.ToString().ToLowerInvariant()}.");
            }
        }
    }

    private static void CheckCareer(CareerContent career, ContentPack pack, Dictionary<string, Species> species, Func<string, string> name, Adder add)
    {
        // Career checks return problems written as where, colon, text. Bad splits them the way
        // CheckRelease does, falling back to the area as the where.
        void Bad(string area, string file, IEnumerable<string> problems)
        {
            foreach (var problem in problems)
            {
                var separator = problem.IndexOf(": ", StringComparison.Ordinal);
                add(Severity.Error, area, file, separator > 0 ? problem[..separator] : area, Capital(separator > 0 ? problem[(separator + 2)..] : problem) + ".");
            }
        }
        Bad("Evolutions", "game/content/career/evolutions.json", career.CheckEvolutions(pack));
        Bad("Race calendar", "game/content/career/scenario.json", career.CheckScenario(pack));
        // Per-region scenarios are checked in ordinal key order, so the report comes out in the
        // same order on each run.
        foreach (var region in career.Regions.Keys.OrderBy(k => k, StringComparer.Ordinal))
            Bad("Race calendar", "game/content/career/scenario-" + region + ".json", career.ForRegion(region).CheckScenario(pack));
        Bad("Skills", "game/content/career/partners.json", career.CheckSkills(pack));
        Bad("Events", "game/content/career/events.json", career.CheckEvents(pack));
        var facilities = career.Rules.Facilities.Select(f => f.Key).ToHashSet();
        // Each specialty must belong to a roster species and name a training facility key from the
        // career rules.
        foreach (var (key, special) in career.Partners.Specialties)
        {
            if (!species.ContainsKey(key)) add(Severity.Error, "Companions", "game/content/career/partners.json", key, "Has a specialty but isn't on the roster.");
            if (!facilities.Contains(special)) add(Severity.Error, "Companions", "game/content/career/partners.json", name(key), $"Specialty '{special}' isn't a training facility ({string.Join(", ", facilities)}).");
        }
        // Every auto-deck key must be a roster species.
        foreach (var key in career.Partners.AutoDeck.Where(k => !species.ContainsKey(k)))
            add(Severity.Error, "Companions", "game/content/career/partners.json", key, "In the auto deck but not on the roster.");
    }

    /// <summary>A message with its first letter capitalised.</summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>An exception without its stack trace, for the list.</summary>
    public static string Plain(Exception e)
    {
        // Plain walks down to the innermost exception. A JsonException instead keeps its own
        // message, cut before " Path:", with " at " and its path appended; any other exception
        // uses the innermost message.
        var inner = e;
        while (inner.InnerException is not null) inner = inner.InnerException;
        var message = e is JsonException json
            ? json.Message.Split(" Path:")[0] + (json.Path is not null ? " at " + json.Path : "")
            : inner.Message;
        // Trailing periods are trimmed and one is added, so the result ends with exactly one
        // period. Example: "Bad value.." becomes "Bad value.".
        return message.TrimEnd('.') + ".";
    }

    /// <summary>
    /// The accepted values for a skill's style, distance and kind. Array Contains compares strings
    /// exactly and case-sensitively, and CheckSkills lists these values in its messages.
    /// </summary>
    private static readonly string[] Styles = ["frontRunner", "paceChaser", "lateSurger", "endCloser"];
    private static readonly string[] Distances = ["sprint", "mile", "medium", "long"];
    private static readonly string[] SkillKinds = ["speed", "accel", "recovery", "debuff", "passive"];
}
