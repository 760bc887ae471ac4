/*
 * Declares each race-tuning table the content editor can show and change as a RuleSet value. A
 * RuleSet names the table's file, its list or keyed layout, its record type and its fields, where
 * each field carries defaults, limits, hints and the conditions under which it shows. The sets are
 * plain static data, gathered into four per-tool lists and one All list. The lambdas inside them
 * (Read, ShowWhen, ChoicesFor, Refuse, UsedBy, AfterEdit, Names) call MoveBook, AbilityBook,
 * WorkspaceContent and RuleRefs only when invoked, against whatever workspace is passed in.
 * Sentence and ReactionSentence turn an entry's values into a one-line summary, and TrialPlan
 * picks an entry's trial races by its set's key. Static initializers run top to bottom, so every
 * dictionary or array a set reads eagerly is declared above that set.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Design.Rules;

/// <summary>The sim's tuning tables, editable: each <see cref="RuleSet"/> is one lump of
/// numbers and the file it lives in, and the editor knows nothing else about their shape.</summary>
public static class RuleSets
{
    /// <summary>
    /// Folder prefix for the packaged content files. Skills, both signature sets, corner skills,
    /// items and reactions build their File from it. Moves, MoveTriggers and Abilities name files
    /// under content-src instead.
    /// </summary>
    private const string Pack = "game/content/pokemon";
    /// <summary>
    /// The running-style values a skill's style field may hold. It is declared before any set that
    /// reads it, because static field initializers run in declaration order and a later one would
    /// still be null here.
    /// </summary>
    private static readonly string[] Styles =
        ["frontRunner", "paceChaser", "lateSurger", "endCloser"];

    /// <summary>
    /// The course distances a skill can be limited to; only Skills' distance field uses this array.
    /// </summary>
    private static readonly string[] Distances = ["sprint", "mile", "medium", "long"];
    /// <summary>
    /// The weathers a skill can be limited to. This is a short list of its own, not the sim's
    /// Weather enum that Items, Moves, Reactions and Abilities camel-case, so a skill offers only
    /// these four names.
    /// </summary>
    private static readonly string[] Weathers = ["rain", "sun", "sandstorm", "snow"];
    /// <summary>
    /// The race stats a corner skill can be earned by; CornerSkills' stat field chooses among these
    /// five.
    /// </summary>
    private static readonly string[] StatNames = ["speed", "stamina", "power", "guts", "focus"];

    /// <summary>
    /// Builds the required key field that opens every set except Reactions, whose fields begin with
    /// its trigger. Each call returns a new RuleField, so no two sets share one instance. The
    /// argument is spliced into the hint: KeyField("move") gives "How other files and saved careers
    /// name this move. Set when it is made."
    /// </summary>
    private static RuleField KeyField(string what) =>
        new("key", "Key", FieldKind.Key, "How other files and saved careers name this " + what + ". Set when it is made.")
        {
            Required = true, Group = "About",
        };

    /// <summary>
    /// The display-name field, required and empty by default. Moves, MoveTriggers, Abilities and
    /// Reactions don't use it; Moves and Abilities show a name through an Info field read from
    /// MoveBook or the entry instead.
    /// </summary>
    private static RuleField NameField() =>
        new("name", "Name", FieldKind.Text, "What players see.")
        {
            Required = true, Group = "About", Default = "",
        };

    /// <summary>
    /// The callout field, always named "text" in group About. Each caller passes a hint saying what
    /// the placeholders stand for, here {0} for the racer. Items and Reactions declare their own
    /// "text" field instead of calling this.
    /// </summary>
    private static RuleField TextField(string hint) =>
        new("text", "Race text", FieldKind.Line, hint) { Default = "", Group = "About" };

    /// <summary>
    /// Skills live in the "skills" array of skills.json, load as SkillInfo records, and are named
    /// in events and trials as "skill:" plus the key. Tier and kind are required choices with a
    /// hint per value. Style, distance, weather, handed and venue have no Default, unlike the
    /// numeric fields, and each narrows when the skill readies. The Ref fields point elsewhere by
    /// the names "venue", "skill" and "species". Uses alone sets a Min, 1. Inherits is an Info
    /// field with no Read hook. UsedBy hands the whole entry to SkillUsers.
    /// </summary>
    public static readonly RuleSet Skills = new()
    {
        Key = "skills",
        Title = "Earned skills",
        Singular = "skill",
        Area = "Skills",
        File = Pack + "/skills.json",
        List = "skills",
        Record = typeof(SkillInfo),
        EventPrefix = "skill:",
        Blurb = "Umamusume's white and gold skills in Pokemon form, for a career to buy with skill points. "
            + "Rivals with no list get four white skills that fit their style and the course.",
        Fields =
        [
            KeyField("skill"),
            NameField(),
            new("tier", "Tier", FieldKind.Choice,
                "A gold skill replaces the white skill it upgrades; its cost is on top of that skill's.")
            {
                Required = true,
                Default = "normal", Choices = ["normal", "gold"], Column = "Tier", Group = "About",
                ChoiceHints = new() { ["normal"] = "White: rivals can draw it into their kit.",
                                      ["gold"] = "Gold: only careers buy it; it replaces the white skill it upgrades." },
            },
            new("kind", "Kind", FieldKind.Choice, "What the career shop and the race viewer show it as.")
            {
                Required = true,
                Default = "speed", Choices = ["speed", "accel", "recovery", "debuff", "passive"],
                Column = "Kind", Group = "About",
                ChoiceHints = new() { ["speed"] = "A burst of speed.", ["accel"] = "Acceleration: a burst, shown as accel.",
                                      ["recovery"] = "Stamina back at once.", ["debuff"] = "Slows the rivals near it.",
                                      ["passive"] = "Green skill: always on, no Focus roll and no condition." },
            },
            new("when", "Condition", FieldKind.Condition, "When it goes off. Passive skills need none.")
                  { Default = "", Column = "When", Group = "When" },
            new("speed", "Speed", FieldKind.Int, "% faster for the seconds below (all race, for a passive skill).")
                  { Default = 0, Max = 30, Unit = "%", Column = "Spd" },
            new("slow", "Slow rivals", FieldKind.Int, "Rivals within the range are this % slower for the seconds.")
                  { Default = 0, Max = 30, Unit = "%", Column = "Slow" },
            new("seconds", "Seconds", FieldKind.Int, "How long the speed or slow lasts.")
                  { Default = 0, Max = 60, Unit = " s", Column = "Secs" },
            new("drain", "Stamina use", FieldKind.Int, "% stamina use while it lasts (100 = normal).")
                  { Default = 100, Max = 300, Unit = "%" },
            new("heal", "Heal", FieldKind.Int, "% stamina back at once (two thirds under late pacing).")
                  { Default = 0, Max = 50, Unit = "%", Column = "Heal" },
            new("range", "Range", FieldKind.Int, "Metres around it that a debuff reaches.")
                  { Default = 6, Max = 50, Unit = " m" },
            new("uses", "Uses", FieldKind.Int, "Times a race it can go off.")
                  { Default = 1, Min = 1, Max = 10, Group = "When" },
            new("cooldown", "Cooldown", FieldKind.Int, "Seconds between two goes.")
                  { Default = 30, Max = 120, Unit = " s", Group = "When" },
            new("style", "Running style", FieldKind.Choice, "Only readies for this running style.")
                  { Choices = Styles, Column = "Style", Group = "When" },
            new("distance", "Distance", FieldKind.Choice, "Only readies on courses of this distance.")
                  { Choices = Distances, Column = "Dist", Group = "When" },
            new("weather", "Weather", FieldKind.Choice, "Only goes off in this weather. Rivals never draw weather skills.")
                  { Choices = Weathers, Group = "When" },
            new("handed", "Handed", FieldKind.Choice, "Only readies on a course that turns this way most. Rivals never draw handed skills.")
                  { Choices = ["left", "right"], Group = "When" },
            new("venue", "Venue", FieldKind.Ref, "Only readies on this venue's courses. Rivals never draw venue skills.")
                  { RefTo = "venue", Group = "When" },
            new("upgrades", "Upgrades", FieldKind.Ref, "A gold skill's white skill, which it replaces.")
                  { RefTo = "skill", Group = "Career" },
            new("partner", "Partner", FieldKind.Ref,
                "A star skill's partner: only that partner's story card teaches it (its story's star), "
                + "and the shop lists it once hinted. Coaches, Eggs and rivals never pass it on.")
                  { RefTo = "species", Group = "Career" },
            new("cost", "Cost", FieldKind.Int,
                "Skill points in the career shop (a gold skill's is on top of its white skill's; "
                + "a star's is its whole price).")
                  { Default = 0, Max = 1000, Column = "Cost", Group = "Career" },
            new("inherits", "Inherits", FieldKind.Info,
                "An inherited copy's signature. The game makes one copy of each signature as it loads, "
                + "from skills.json's inherited block (about half the signature's strength, taught only "
                + "by a coach's green spark), so none is written here.")
                  { Group = "Career" },
            TextField("The callout when it goes off. {0} is the racer."),
        ],
        UsedBy = (ws, e) => SkillUsers(ws, e),
    };

    /// <summary>Which entries a skill is tied to, plainly: the gold skills that upgrade it, the
    /// white skill it upgrades, and the facilities whose companion hints at it.</summary>
    private static IEnumerable<string> SkillUsers(ContentWorkspace ws, RuleEntry e)
    {
        // This is an iterator method, so nothing runs until the caller enumerates, and every
        // enumeration reads the workspace afresh. First come the skills whose upgrades value is
        // this entry's key, that is each gold skill built on it. A gold skill named X with
        // upgrades equal to this key yields "X upgrades it".
        foreach (var other in Skills.Entries(ws).Where(o => o.Str("upgrades") == e.Key))
            yield return other.Name + " upgrades it";
        // Only a non-empty upgrades value names a white skill. RuleRefs.Name looks up its display
        // name under the "skill" reference kind, the same kind the upgrades field's RefTo names.
        if (e.Str("upgrades") is { Length: > 0 } white)
            yield return "Upgrades " + RuleRefs.Name(ws, "skill", white);
        // Career content is loaded from the same workspace to reach the partner hints, which the
        // yielded line places in partners.json rather than skills.json.
        var career = WorkspaceContent.Career(ws);
        // Hint.Skills maps a facility name to the skill keys its companion can hint. A null map is
        // swapped for an empty one, so a career with no hints adds nothing. Each facility listing
        // this key yields one line; a key listed twice under one facility still yields one line,
        // because Contains is asked once per facility.
        foreach (var (facility, keys) in career.Partners.Hint.Skills ?? new())
            if (keys.Contains(e.Key)) yield return "Companion hints at the " + facility + " facility (partners.json)";
    }

    /// <summary>
    /// Signatures and TypeSignatures both read signatures.json, this one from its "signatures"
    /// array and the other from "typeDefaults". They share the SignatureInfo record and the
    /// "signature:" event prefix. They differ in the fields SignatureFields builds for each, and in
    /// Signatures having no UsedBy hook.
    /// </summary>
    public static readonly RuleSet Signatures = new()
    {
        Key = "signatures",
        Title = "Signatures",
        Singular = "signature",
        Area = "Signatures",
        File = Pack + "/signatures.json",
        List = "signatures",
        Record = typeof(SignatureInfo),
        EventPrefix = "signature:",
        Blurb = "One unique skill per evolution line, Umamusume's unique skills in Pokemon form. "
            + "Each fires once a race, the first time its condition holds.",
        Fields = SignatureFields(species: true),
    };

    /// <summary>
    /// One entry per type; TypeSignatureUsers counts the racers that fall back on it. TrialPlan has
    /// no case for "type-signatures", so this set gets the default plan, which names only
    /// "signature:" plus the key.
    /// </summary>
    public static readonly RuleSet TypeSignatures = new()
    {
        Key = "type-signatures",
        Title = "Type signatures",
        Singular = "type signature",
        Area = "Signatures",
        File = Pack + "/signatures.json",
        List = "typeDefaults",
        Record = typeof(SignatureInfo),
        EventPrefix = "signature:",
        Blurb = "One per type: the signature of every line that has none of its own, by its first type.",
        Fields = SignatureFields(species: false),
        UsedBy = (ws, e) => TypeSignatureUsers(ws, e),
    };

    /// <summary>
    /// Corner skills are given, not bought: CornerSkillUsers counts the species that
    /// CornerSkillInfo.For picks this entry for. Min is required and capped at 1200. Bend runs from
    /// 1 to 4. maxLane's top value, 11, reads as no lane limit, as its hint says.
    /// </summary>
    public static readonly RuleSet CornerSkills = new()
    {
        Key = "corner-skills",
        Title = "Corner skills",
        Singular = "corner skill",
        Area = "Corner skills",
        File = Pack + "/corner-skills.json",
        List = "skills",
        Record = typeof(CornerSkillInfo),
        EventPrefix = "corner:",
        Blurb = "Each racer gets the one corner skill whose stat it beats the minimum by most. "
            + "It fires once a race, on the first bend it enters close enough to the rail; "
            + "Focus decides at the gate whether it is ready.",
        Fields =
        [
            KeyField("corner skill"),
            NameField(),
            new("stat", "Stat", FieldKind.Choice, "The race stat that earns it.")
            {
                Required = true, Default = "speed", Choices = StatNames, Column = "Stat", Group = "Who gets it",
            },
            new("min", "Minimum", FieldKind.Int, "The stat a racer needs; the racer gets the skill it beats by most.")
            {
                Required = true, Default = 650, Max = 1200, Column = "Min", Group = "Who gets it",
            },
            new("bend", "Bend", FieldKind.Int,
                "The first bend at least this tight (1 gentle to 3 tight, 4 a hairpin), either way round, sets it off.")
            {
                Default = 1, Min = 1, Max = 4, Column = "Bend", Group = "When",
            },
            new("maxLane", "Lanes from the rail", FieldKind.Int, "Only within this many lanes of the rail (11: anywhere).")
            {
                Default = 11, Max = 11, Column = "Lane", Group = "When",
            },
            new("speed", "Speed", FieldKind.Int,
                "% faster for the seconds below (damped to 60% before the late race under late pacing).")
            {
                Default = 0, Max = 30, Unit = "%", Column = "Spd",
            },
            new("seconds", "Seconds", FieldKind.Int, "How long it lasts.")
            {
                Default = 0, Max = 60, Unit = " s", Column = "Secs",
            },
            new("heal", "Heal", FieldKind.Int, "Stamina back, in % of the pool (two thirds under late pacing).")
            {
                Default = 0, Max = 50, Unit = "%", Column = "Heal",
            },
            TextField("The callout when it fires. {0} is the racer."),
        ],
        UsedBy = (ws, e) => CornerSkillUsers(ws, e),
    };

    /// <summary>
    /// Builds the signature fields afresh on each call; species selects which set they are for. For
    /// Signatures the species list is required, sits in group About and has a "Line" column. For
    /// TypeSignatures the same list moves to group "Hidden" with no column, though it stays
    /// required with an empty-array default. Speed may go down to -30 and heal to -50 here, unlike
    /// in the skill sets. The trailing Kind fields are Info fields in group "Pokédex kind". Their
    /// Read deep-clones e.Values[name], giving null when the value is absent, so the node handed
    /// out is never the entry's own.
    /// </summary>
    private static RuleField[] SignatureFields(bool species) =>
    [
        KeyField("signature"),
        NameField(),
        new("type", "Type", FieldKind.Ref,
            species
                ? "Its line's type, for the callout's colour."
                : "The type whose lines use it.")
        {
            RefTo = "type",
            Column = "Type", Required = true, Default = "normal", Group = "About",
        },
        new("species", "Line", FieldKind.RefList,
            species
                ? "The evolution line it belongs to; a racer has one signature."
                : "Type signatures name no racers.")
        {
            RefTo = "species", Default = new JsonArray(),
            Column = species ? "Line" : null, Required = true,
            Group = species ? "About" : "Hidden",
        },
        new("when", "Condition", FieldKind.Condition, "When it fires (once a race).")
        {
            Group = "When", Required = true,
            Default = "phase == 2", Column = "When",
        },
        new("speed", "Speed", FieldKind.Int, "% faster for the seconds below (below 0: slower).")
        {
            Default = 0,
            Min = -30, Max = 30, Unit = "%", Column = "Spd",
        },
        new("seconds", "Seconds", FieldKind.Int, "How long it lasts (300: the rest of the race).")
        {
            Default = 0, Max = 300, Unit = " s",
            Column = "Secs",
        },
        new("drain", "Stamina use", FieldKind.Int, "% stamina use while it lasts (100 = normal).")
        {
            Default = 100, Max = 300, Unit = "%",
            Column = "Drain",
        },
        new("heal", "Heal", FieldKind.Int, "% stamina back at once (below 0: stamina lost).")
        {
            Default = 0, Min = -50, Max = 50,
            Unit = "%", Column = "Heal",
        },
        new("slow", "Slow rivals", FieldKind.Int, "Rivals within 6 m are this % slower for the same seconds.")
        {
            Default = 0, Max = 30, Unit = "%",
            Column = "Slow",
        },
        TextField("The callout when it fires. {0} is the racer."),
        Kind("charge", "Charge", "Charges over a stretch, then fires."),
        Kind("stack", "Stack", "Grows each time it passes or is passed, a rival touches it, "
            + "or each second a condition holds; growing, its burst keeps growing "
            + "while it runs (a burst that grows each second of a duel)."),
        Kind("release", "Release", "Builds up while blocked, then bursts out."),
        Kind("blink", "Blink", "Jumps to an open lane when boxed in."),
        Kind("reach", "Reach", "Slows the racers right beside it."),
        Kind("throw", "Throw", "Hits the racer ahead."),
        Kind("spent", "Spent", "Spent after the burst; a hit can set it off early."),
        Kind("after", "After", "Fires right after it eats a berry"
            + " (berry), or grabs an item off the track and is done tasting it (grab)."),
        Kind("weather", "Weather", "Lasts longer or shorter in a weather, fires more than once,"
            + " or runs slower all race there."),
        Kind("before", "Before", "Its own way of running until it fires."),
        Kind("aura", "Aura", "After it fires: rivals it bumps slow, or nobody can draft"
            + " behind it or stalk it."),
        Kind("prefer", "Prefer", "Species it always goes for when one is in the race."),
        Kind("flier", "Flier", "Its slow for racers in the air."),
        Kind("blind", "Blind", "The racers it hits lose their line."),
        Kind("slip", "Slip", "Always on: slips into gaps half the usual size."),
        Kind("uses", "Uses", "Fires up to this many times a race, 1 to 3"
            + " (a weather's uses win in that weather)."),
        Kind("always", "Always", "Always-on clauses: while a condition holds, or from one condition until another, "
            + "before or after it fires, faster or slower, more or less stamina, quicker off the mark, "
            + "hazards, bends or climbs felt less, a floor on empty, its aura on, bumps felt or dealt "
            + "more or less (with bump effects), its own lane rules (quicker or slower lane changes, "
            + "the room it needs for a gap, how far ahead it spots a slower racer and the gap beside it, "
            + "what a box costs it, slipping out of each box after a moment, no passing on its inside in bends), "
            + "rivals in its reach pushed across, "
            + "its own late spurt or its rivals' held back, cut or timed, itself fired up or kept from it, "
            + "the rivals in its reach kept calm, "
            + "rivals' bumps and throws missing it (always, for the first few, or the rivals it has studied; "
            + "broken and grown back), marked by nobody (no drafting behind it or stalking it) or by every "
            + "stalker, never covered, covering every pass or none, drafting for nothing, "
            + "the racers drafting it slowed or tiring faster, or rivals' stamina taken (at once from the "
            + "rivals it bumps or passes, or burnt faster for a while, or while they are in its reach, "
            + "it drafts them or they draft it), maybe to feed its own; what it does to rivals for only some "
            + "of them, or twice as hard on some (by type, species, size or strength); "
            + "a jump forward each time it comes on; "
            + "grabbing the items rivals use up and leave on the track as it passes them "
            + "(a lane or two away, steering for them, or stopping for a taste of each); "
            + "immunities (no rival's hit or bump slowing it, nothing pushing it off its line, "
            + "no rival's Intimidate or the like unsettling it); slow reactions (taking a gap or starting "
            + "its late spurt a few seconds late); duel hooks (never yielding a duel, or each duel costing it stamina); "
            + "stumbling now and then, at random (about once every so many seconds, for a moment or a few seconds); "
            + "a chase after the rival its lock picked (onto that rival's line, losing no more ground to it, ignoring every other rival)."),
        Kind("push", "Push", "From when it fires, rivals in its reach pushed lanes across: away from it,"
            + " wide, in, or towards it, and held from coming straight back."),
        Kind("rivalSpurt", "Rival spurt", "The rivals it hits spurt less hard, or not at all, for its seconds"
            + " (or keep more stamina in hand)."),
        Kind("firedUp", "Fired up", "Its racer is fired up for its seconds (with skill triggers): no dice, and no confusion after."),
        Kind("calm", "Calm", "The rivals it hits are kept calm for its seconds: a fired-up one calms down, and none gets fired up or rattled."),
        Kind("sap", "Sap", "The rivals it hits as it fires lose stamina at once, or burn it faster for a while or to the line; with steal it feeds its own."),
        Kind("rivals", "Rivals", "Which rivals what it does to them reaches: only some, all but some, or some twice as hard; by type, species, or bigger, smaller, stronger or weaker than it."),
        Kind("until", "Until", "Its burst ends early the first time this condition holds, and with it its push, aura and fired-up; it doesn't fire while the condition holds."),
        Kind("jump", "Jump", "As it fires, at once past the racer (or two or three) ahead in its lane, landing 2 m in front,"
            + " or to the far end of its section; maybe a lane inside or outside."
            + " Never off its section or path, over the line, into a taken spot or past an obstacle it hasn't met:"
            + " it waits for somewhere to land."
        ),
        Kind("copy", "Copy", "At the gate it copies the racer beside it (just inside it, or just outside it from the rail): "
            + "its grades, its running style or both, for the whole race. Never its signature. "
            + "With off-style cost, a copied style costs what its grade for it says; with style hold, it keeps to the copied style."
        ),
        Kind("grades", "Grades", "The grades it races with, set at the gate for the whole race: each race one of its grades "
            + "(from those it names, or its route and distance grades) goes up 1 to 3 steps and another goes down as many, at random; "
            + "and a grade read as another of its family (swims at its run grade)."
        ),
        Kind("hold", "Hold", "As it fires, the racer right behind it (the nearest within 3 m, or its metres, under a lane across) "
            + "can't get past it for its seconds: it runs no faster than it while behind it, and doesn't jump past it. "
            + "It waits for a racer right behind."
        ),
        Kind("brings", "Brings", "A weather it brings to the race, as Drought brings sun: in clear weather, from the gate "
            + "for the first stretch of the race (longer with a weather rock), whether it fires or not."
        ),
        Kind("lock", "Lock", "A rival its clauses' chase runs after, for the rest of the race: passer, the first rival to pass it (it fires as one does)."
        ),
        Kind("lift", "Lift", "For a signature with no number of its own to grow (signature levels): above Lv 1, as it fires its racer "
            + "runs 0.5% faster for 6 s a level (2% at Lv 5)."
        ),
    ];

    /// <summary>An info field showing one of a signature's kind values, which is edited in
    /// signatures.json.</summary>
    private static RuleField Kind(string name, string label, string hint) =>
        new(name, label, FieldKind.Info, hint + " Edit it in signatures.json.")
        {
            Group = "Pokédex kind",
            Read = (ws, e) => e.Values[name]?.DeepClone(),
        };

    /// <summary>Shows a field only for moves of one of these families.</summary>
    private static Func<RuleEntry, bool> FamilyIs(params string[] families) =>
        e => families.Contains(e.Str("family"));

    /// <summary>An info field that reads a race move's sim data (<see cref="MoveBook"/>).
    /// Empty when the entry has no move record yet.</summary>
    private static RuleField MoveInfoField(string name, string label, string hint,
        Func<MoveInfo, JsonNode?> read, string? column = null) =>
        new(name, label, FieldKind.Info, hint)
        {
            Column = column, Group = "About",
            Read = (ws, e) => MoveBook.Find(ws, e.Key) is { } m ? read(m) : null,
        };

    /// <summary>A value of its own only where it fits. null: <paramref name="fits"/> or
    /// <paramref name="value"/> is the empty reading; otherwise why not.</summary>
    private static string? Unless(bool fits, JsonNode? value, JsonNode? none, string why)
        => !fits && !JsonNode.DeepEquals(value, none) ? why : null;

    /// <summary>An ability entry's family, or the default one when it can't be read.</summary>
    private static AbilityFamily FamilyOf(RuleEntry e)
        => Enum.TryParse(e.Str("family"), ignoreCase: true, out AbilityFamily family) ? family : default;

    /// <summary>A held item's effect in one line.</summary>
    private static readonly Dictionary<string, string> ItemEffects = new()
    {
        ["scarf"] = "Faster all race (amount %), but locked into the first move it uses.",
        ["lifeOrb"] = "Faster all race (amount %) for more stamina drain (amount 2 %).",
        ["leftovers"] = "A little stamina back (amount %) every amount 2 seconds.",
        ["blackSludge"] = "Leftovers for Poison types (amount % every amount 2 s); others lose stamina.",
        ["sitrus"] = "Berry: stamina back (amount %) once, when stamina drops under amount 2 %.",
        ["salac"] = "Berry: a burst of speed (amount %) once, when stamina drops under amount 2 %.",
        ["quickClaw"] = "Amount % chance of a flying start out of the gate.",
        ["focusSash"] = "Holds off exhaustion for amount seconds, once, like Endure.",
        ["lum"] = "Berry: cures the first status condition.",
        ["mentalHerb"] = "Calms the racer the first time it would get fired up.",
        ["airBalloon"] = "Floats over ground hazards and dodges ground moves until a move pops it.",
        ["boots"] = "Ignores entry hazards; hazards slow it amount % less.",
        ["goggles"] = "Ignores sandstorm and powder moves.",
        ["weaknessPolicy"] = "A super-effective hit makes it amount % faster for amount 2 s, once.",
        ["wideLens"] = "Its moves are amount % more accurate.",
        ["brightPowder"] = "Rivals' moves miss it amount % more often.",
        ["kingsRock"] = "Its hits make the target flinch amount % of the time.",
        ["expertBelt"] = "Super-effective moves hit amount % harder.",
        ["shellBell"] = "Drains heal amount % more; finishers restore amount 2 % stamina.",
        ["typeBoost"] = "Moves of its type are amount % stronger (Charcoal, Mystic Water ...).",
        ["weatherRock"] = "Weather it sets lasts to amount % of the course instead of 35%.",
        ["powerHerb"] = "Amount % faster up its first climb.",
        ["muscleBand"] = "Amount % faster on climbs and through hazards.",
        ["wiseGlasses"] = "Amount % better odds at focus checks.",
        ["clearAmulet"] = "Rivals' speed-lowering moves don't work on it.",
    };

    /// <summary>
    /// Effect choices are the ItemEffect enum's names passed through Camel, which lowercases only
    /// the first letter. An enum name LifeOrb is therefore offered as "lifeOrb" and finds its hint
    /// in ItemEffects; a hint key that differs from an enum name in any later letter matches no
    /// choice. Weather choices come from the sim's Weather enum in the same way. Amount and amount2
    /// hold whatever numbers the chosen effect reads, as each ItemEffects line names them ("amount
    /// 2 %" and the like). ItemEffects is declared above this set because the effect field reads it
    /// while the set is being initialized.
    /// </summary>
    public static readonly RuleSet Items = new()
    {
        Key = "items",
        Title = "Held items",
        Singular = "item",
        Area = "Items",
        File = Pack + "/items.json",
        List = "items",
        Record = typeof(ItemInfo),
        EventPrefix = "item:",
        Blurb = "Held items for races. Each folds into an effect the race code knows; amounts are percent "
            + "unless the effect says otherwise, so a balance pass can tune them here.",
        Fields =
        [
            KeyField("item"),
            NameField(),
            new("effect", "Effect", FieldKind.Choice, "What it does in a race. New effects need code (src/TorsaTec.Sim/Items.cs).")
            {
                Required = true, Default = "none", Column = "Effect", Group = "About",
                ChoiceHints = ItemEffects, Choices = [.. Enum.GetNames<ItemEffect>().Select(Camel)],
            },
            new("type", "Type", FieldKind.Ref, "The type it boosts or belongs to, for effects that use one.")
            {
                RefTo = "type", Default = "", Column = "Type",
            },
            new("weather", "Weather", FieldKind.Choice, "The weather it works with, for effects that use one.")
            {
                Default = "clear", Choices = [.. Enum.GetNames<TorsaTec.Sim.Weather>().Select(Camel)],
            },
            new("amount", "Amount", FieldKind.Int, "Its main number; the effect says what it means.")
            {
                Default = 0, Max = 1000, Column = "Amt",
            },
            new("amount2", "Amount 2", FieldKind.Int, "A second number, for effects that use one.")
            {
                Default = 0, Max = 1000, Column = "Amt 2",
            },
            new("needsMoves", "Needs race moves", FieldKind.Bool, "Only does anything with race moves on.")
            {
                Default = false, Column = "Moves",
            },
            new("text", "Tooltip", FieldKind.Line, "One line saying what it does, with its numbers.")
            {
                Default = "", Group = "About",
            },
        ],
    };

    /// <summary>A move family's effect in one line, for the entry's sentence and its card.</summary>
    private static readonly Dictionary<string, string> MoveFamilies = new()
    {
        ["flavor"] = "Does nothing in a race, gloriously.",
        ["dash"] = "Priority moves: a short burst at the gate or to slip out of a box. "
            + "Note \"blink\": only out of a box, into the nearest open lane at once (Teleport).",
        ["finisher"] = "Strong attacks: a burst on the final straight; recoil moves cost stamina.",
        ["boost"] = "Stat-up moves: speed for a long stretch of the late race (or power on climbs).",
        ["recover"] = "Healing moves: stamina back once, when it runs low before the final straight.",
        ["drain"] = "Draining attacks: take stamina from a rival alongside (less under 75 power). "
            + "Note \"sleeper\": lots, from a sleeping rival only (Dream Eater).",
        ["slow"] = "Speed-drop attacks: slow a rival just ahead (type matchups apply). "
            + "Note \"blows away\": the rival on its tail, out of the slipstream too (Whirlwind).",
        ["status"] = "Paralysis, burns, poison, sleep and confusion on a rival ahead.",
        ["guard"] = "Blocks the first hostile move or stumble (Endure: ignores running on empty once). "
            + "Gen 1 TMs' notes: \"half as hard\" (Reflect), \"evasive\" (Double Team), "
            + "\"decoy\" (Substitute), \"counter\".",
        ["weather"] = "Sets the weather for the early race.",
        ["tailwind"] = "A gust that carries this racer and whoever drafts right behind it.",
        ["traverse"] = "Field moves (the old HMs): faster on one kind of section.",
        ["hazardLay"] = "Entry hazards left on the track for the racers behind.",
        ["comeback"] = "Hits harder from behind or on low stamina. Note \"rage\": a short burst each time it's hit "
            + "or bumped hard; \"bide\": a burst 3 s on, bigger for each hit.",
        ["terrain"] = "Lays a terrain on the track ahead (with terrains on; see terrains.json).",
        ["trick"] = "Calls another race move, which goes off half a second later as the racer's own (Gen 1 TMs). "
            + "Note \"copies\": the move a rival close by just used (Mimic); "
            + "\"random move\": any that would do something right now (Metronome).",
        ["strike"] = "Attacks on a rival ahead (Gen 1 TMs): it loses stamina by the move's power, "
            + "so its last spurt is weaker (type matchups apply). Its note can give it a shape: "
            + "\"alongside\", \"two ahead\", \"hits everyone\", \"fixed\", \"random size\", \"pay day\" or \"one-hit\".",
    };

    /// <summary>
    /// Race moves are keyed rather than listed (Keyed with an empty List) and come from
    /// content-src/pokemon/moves.json; the AfterEdit hook is MoveBook.Sync. Names maps each move
    /// key to its name through ToDictionary, which throws if MoveBook returns one key twice. Name,
    /// type, power, accuracy and uses are Info fields that MoveInfoField fills from MoveBook.Find,
    /// null when the move has no record yet. ShowWhen = FamilyIs(...) hides a field unless the
    /// entry's family string is one of those named, so bonus and recoil appear only for finishers.
    /// </summary>
    public static readonly RuleSet Moves = new()
    {
        Key = "moves",
        Title = "Race moves",
        Singular = "race move",
        Area = "Moves",
        File = "content-src/pokemon/moves.json",
        List = "",
        Keyed = true,
        Record = typeof(MoveInfo),
        EventPrefix = "move:",
        AfterEdit = ws => MoveBook.Sync(ws),
        CanAdd = false,
        CantAddReason = "A new race move needs PokeAPI's data (type, power, who learns it): add its key to content-src/pokemon/moves.json and run `-- moves`.",
        Names = ws => MoveBook.Read(ws).Moves.ToDictionary(m => m.Key, m => m.Name),
        Blurb = "Which main-series moves do something in a race, by family. Type, power, accuracy and who "
            + "learns them come from PokeAPI; each racer takes four into a race.",
        Fields =
        [
            KeyField("move"),
            MoveInfoField("name", "Name", "From PokeAPI.", m => m.Name),
            new("family", "Family", FieldKind.Choice, "What it does in a race.")
            {
                Default = "flavor",
                Required = true, Column = "Family", Group = "About", Choices = [.. MoveFamilies.Keys],
                ChoiceHints = MoveFamilies,
            },
            MoveInfoField("type", "Type", "From PokeAPI.", m => m.Type, column: "Type"),
            MoveInfoField("power", "Power", "From PokeAPI; finishers, drains and strikes hit harder with more.",
                m => m.Power, column: "Pow"),
            MoveInfoField("accuracy", "Accuracy", "From PokeAPI (0: never misses).",
                m => m.Accuracy, column: "Acc"),
            MoveInfoField("uses", "Uses", "Times a race: two for dash, slow and traverse moves with 15 PP or more "
                + "and strikes with 20 or more, else one.",
                m => m.Uses, column: "Uses"),
            new("learners", "Learned by", FieldKind.Info, "Racers that can learn it (PokeAPI).")
            {
                Group = "About",
                Column = "Racers",
                Read = (ws, e) => MoveBook.Learners(ws, e.Key).Count,
            },
            new("bonus", "Bonus", FieldKind.Int, "Extra % on top of the family's effect.")
            {
                Default = 0, Max = 30, Unit = "%",
                ShowWhen = FamilyIs("finisher"),
            },
            new("recoil", "Recoil", FieldKind.Bool, "Costs the user stamina.")
            {
                Default = false,
                ShowWhen = FamilyIs("finisher"),
            },
            new("stat", "Stat", FieldKind.Choice, "The stat it raises: speed for the late race, power for climbs and hazards.")
            {
                Default = "",
                Choices = ["speed", "power"], ShowWhen = FamilyIs("boost"),
            },
            new("stages", "Stages", FieldKind.Int, "+1 or +2: the main games' \"rose\" and \"rose sharply\".")
            {
                Default = 0, Max = 3,
                ShowWhen = FamilyIs("boost"),
            },
            new("status", "Status", FieldKind.Choice, "The condition it gives a rival (a strike: as its side effect).")
            {
                Default = "none",
                Choices = [.. Enum.GetNames<StatusCondition>().Select(Camel)],
                ShowWhen = FamilyIs("status", "strike"),
            },
            new("chance", "Side effect", FieldKind.Int,
                "A strike's chance of its side effect: its status, a freeze (note \"can freeze\"), "
                + "a burn, freeze or paralysis (note \"tri\"), or a flinch (note \"two ahead\").")
            {
                Default = 0, Max = 100, Unit = "%",
                ShowWhen = FamilyIs("strike"),
            },
            new("weather", "Weather", FieldKind.Choice,
                "The weather it sets, or (healing) the weather it heals more in, "
                + "or (a strike) the weather it never misses in.")
            {
                Default = "clear",
                Choices = [.. Enum.GetNames<TorsaTec.Sim.Weather>().Select(Camel)],
                ShowWhen = FamilyIs("weather", "recover", "strike"),
            },
            new("terrain", "Terrain", FieldKind.Choice, "The terrain it lays.")
            {
                Default = "none",
                Choices = [.. Enum.GetNames<Terrain>().Select(Camel)],
                ShowWhen = FamilyIs("terrain"),
            },
            new("segment", "Section", FieldKind.Choice, "The kind of section it's faster on.")
            {
                Default = "run",
                Choices = ["run", "swim", "fly", "climb", "hazard"],
                ShowWhen = FamilyIs("traverse"),
            },
            new("hazard", "Hazard", FieldKind.Choice, "Only this hazard (for a hazard section).")
            {
                Default = "none",
                Choices = [.. Enum.GetNames<Hazard>().Select(Camel)],
                ShowWhen = FamilyIs("traverse"),
            },
            new("needs", "Needs", FieldKind.Choice, "A playtest switch it only appears with.")
            {
                Unset = "Nothing",
                Choices = ["fieldMoves"], Group = "About",
            },
            new("tmOnly", "TM only", FieldKind.Bool,
                "A Gen 1 TM move: a career teaches it only by TM or a partner, never at a level up. "
                + "Rivals still pick it.")
            {
                Default = false, Group = "About",
            },
            new("note", "Note", FieldKind.Text, "A word on what's special about it (\"gate only\", \"must recharge\").")
            {
                Default = "", Group = "About",
            },
            new("when", "Own condition", FieldKind.Condition, "When it fires, in place of its family's trigger. Empty: the family's.")
            {
                Default = "",
                Column = "Own when", Group = "When",
            },
        ],
        UsedBy = (ws, e) => MoveUsers(ws, e),
    };

    /// <summary>
    /// One entry per move family, keyed by the family's camel name, with Scalar = "when" and the
    /// same MoveBook.Sync hook. Names humanizes each MoveFamilies key, so "hazardLay" shows as
    /// "Hazard lay". The moves count and UsedBy both match a move to this trigger in two steps:
    /// Camel(m.Family.ToString()) must equal the key, and m.When must equal this entry's condition
    /// string. A move whose own condition matches the family's trigger character for character
    /// therefore counts as using it.
    /// </summary>
    public static readonly RuleSet MoveTriggers = new()
    {
        Key = "move-triggers",
        Title = "Family triggers",
        Singular = "family trigger",
        Area = "Moves",
        File = "content-src/pokemon/move-triggers.json",
        List = "",
        Keyed = true,
        Scalar = "when",
        AfterEdit = ws => MoveBook.Sync(ws),
        CanAdd = false,
        CantAddReason = "Each move family has one trigger; a new family needs code (src/TorsaTec.Sim/Moves.cs).",
        Names = ws => MoveFamilies.Keys.ToDictionary(k => k, k => Humanize(k)),
        Blurb = "When each move family fires, written the way Umamusume writes skill conditions. "
            + "A move can set its own condition instead.",
        Fields =
        [
            KeyField("family"),
            new("when", "Condition", FieldKind.Condition,
                "When the family's moves fire. The move still needs what it acts on: a rival in reach, "
                + "its weather, a section it fits.")
            {
                Required = true, Default = "start", Column = "When", Group = "When",
            },
            new("moves", "Moves", FieldKind.Info, "Race moves in the family that use this trigger.")
            {
                Column = "Moves", Group = "When",
                Read = (ws, e) => MoveBook.Read(ws).Moves
                    .Count(m => Camel(m.Family.ToString()) == e.Key && m.When == e.Str("when")),
            },
        ],
        UsedBy = (ws, e) => MoveBook.Read(ws).Moves
            .Where(m => Camel(m.Family.ToString()) == e.Key)
            .Select(m => m.When == e.Str("when") ? m.Name + " uses it" : m.Name + " has its own condition"),
    };

    /// <summary>Which racers can learn a move, plainly, counted.</summary>
    private static IEnumerable<string> MoveUsers(ContentWorkspace ws, RuleEntry e)
    {
        // Learners come from MoveBook by move key. Every path through this method yields exactly
        // one line; with no learners the line says so and the sequence ends.
        var learners = MoveBook.Learners(ws, e.Key);
        // The yield break stops the method before the pack is loaded, so a move nobody learns
        // never needs the content pack.
        if (learners.Count == 0) { yield return "No racer learns it"; yield break; }
        // The ! asserts that Pack(ws, true) is not null. Species names come from the pack, and a
        // learner with no species entry falls back to its raw key.
        var pack = WorkspaceContent.Pack(ws, true)!;
        // A handful of names, then a count.
        var names = learners.Take(8).Select(k => pack.Species.FirstOrDefault(s => s.Key == k)?.Name ?? k);
        // Examples: 11 learners give "11 racers can learn it: " followed by eight names and " …".
        // Exactly 8 learners list all eight with no ellipsis, and 1 learner reads "1 racer".
        yield return learners.Count + " racer" + (learners.Count == 1 ? "" : "s") + " can learn it: "
            + string.Join(", ", names) + (learners.Count > 8 ? " …" : "");
    }

    /// <summary>Which racers fall back on a type signature: those of its type whose line has
    /// none of its own.</summary>
    private static IEnumerable<string> TypeSignatureUsers(ContentWorkspace ws, RuleEntry e)
    {
        // The pack supplies both the signatures and the species they are checked against.
        var pack = WorkspaceContent.Pack(ws, true)!;
        // Every species key claimed by any signature's Species list; a line with its own signature
        // never falls back to a type signature.
        var own = pack.Signatures.SelectMany(s => s.Species).ToHashSet();
        // The type signature's own type field, as stored; it is printed raw below, not looked up
        // through RuleRefs.
        var type = e.Str("type");
        // Only a species' first type is compared, so a dual-typed racer falls back on the
        // signature of Types[0] and never on its second type's.
        var users = pack.Species.Where(s => s.Types[0] == type && !own.Contains(s.Key)).ToList();
        // Example: three unclaimed fire racers give "3 fire racers without their own signature use
        // it".
        yield return users.Count == 0
            ? "No " + type + " racer uses it: every line has its own"
            : $"{users.Count} {type} racers without their own signature use it";
    }

    /// <summary>How many racers get a corner skill at their imported stats.</summary>
    private static IEnumerable<string> CornerSkillUsers(ContentWorkspace ws, RuleEntry e)
    {
        // Counts run over the pack's species with their imported stats, not any career's.
        var pack = WorkspaceContent.Pack(ws, true)!;
        // For each species, CornerSkillInfo.For picks one skill from the pack's corner-skill list
        // for that species' stats. The ?. turns a species that gets no skill into a non-match.
        var count = pack.Species.Count(s => CornerSkillInfo.For(pack.CornerSkills, s.Stats)?.Key == e.Key);
        // The total is every species, so "12 of 300" means the other 288 get another corner skill
        // or none.
        yield return $"{count} of {pack.Species.Count} racers get it at their imported stats (a career's stats differ)";
    }

    /// <summary>One entry's line in the editor's list: a move's family sentence plus the uses and the
    /// trigger it fires on, a family trigger's condition, an ability's family, or a reaction.</summary>
    public static string? Sentence(ContentWorkspace ws, RuleEntry e)
    {
        // Dispatches on the set's key string, so a set whose key isn't listed here falls through
        // to null.
        switch (e.Set.Key)
        {
            // A move's line is built from its detail, then its family meaning, then the trigger in
            // force.
            case "moves":
                // The entry's own family value picks the meaning, not MoveBook's. An unknown
                // family gives an empty meaning rather than throwing, because GetValueOrDefault is
                // given "".
                var family = e.Str("family");
                var meaning = MoveFamilies.GetValueOrDefault(family, "");
                // With no MoveBook record there is no type, power or use count to show, so the
                // line is the family meaning alone.
                if (MoveBook.Find(ws, e.Key) is not { } m) return meaning;
                // Example: a fire move with power 90 and one use reads "Fire, power 90, 1 use a
                // race.". Power 0 drops the power part, and 2 uses reads "2 uses".
                var detail = $"{Humanize(m.Type)}{(m.Power > 0 ? $", power {m.Power}" : "")}, " +
                    $"{m.Uses} use{(m.Uses == 1 ? "" : "s")} a race.";
                // Flavor's family line is its effect, and "Flavor triggers at gate" is not a trigger.
                if (family == "flavor") return detail + " " + meaning;
                // A move's own condition wins over its family's.
                bool own = e.Str("when").Length > 0;
                // own comes from the entry's when string, but the condition printed is m.When from
                // MoveBook, which this line treats as the one in force. When Condition.Describe
                // returns null the raw condition is shown. Lower changes only the first letter, so
                // the text reads on after the colon.
                return $"{detail} {meaning} {(own ? "Its own condition" : "Its family's trigger")}: "
                    + Lower(Condition.Describe(m.When) ?? m.When) + ".";
            // A family trigger reads as its condition, then the family's moves.
            case "move-triggers":
                // Example: for the hazardLay trigger, Humanize gives "Hazard lay" and
                // ToLowerInvariant lowers all of it, so the line ends ": hazard lay moves fire,
                // unless they have a condition of their own.".
                return (Condition.Describe(e.Str("when")) ?? e.Str("when")) + ": "
                    + Humanize(e.Key).ToLowerInvariant() + " moves fire, unless they have a condition of their own.";
            // The braces give the abilities case its own scope for its locals.
            case "abilities":
            {
                // FamilyOf parses the family string into AbilityFamily, ignoring case, and falls
                // back to the enum's default value when parsing fails. The where part then works
                // in order. Weather comes first, shown only when the family uses weather and the
                // value is neither empty nor "clear". Next is hazard, when the family uses one and
                // the value isn't "none". Otherwise nothing is shown. Example: a family that uses
                // weather, set to "rain", shows " (rain)" after its humanized name.
                var abilityFamily = e.Str("family");
                // What the ability does in any race, then where it has reactions.
                var where = AbilityBook.UsesWeather(FamilyOf(e)) && e.Str("weather") is { Length: > 0 } w and not "clear"
                    ? " (" + w + ")" : AbilityBook.UsesHazard(FamilyOf(e)) && e.Str("hazard") is { Length: > 0 } hz and not "none"
                    ? " (" + Humanize(hz).ToLowerInvariant() + ")" : "";
                // Reactions are counted through AbilityBook against the Reactions set. That field
                // is assigned during type initialization, before any call to this method can run.
                var reacts = AbilityBook.ReactionsOf(ws, Reactions, e.Key).Count;
                // Examples: two reactions append " With reactive abilities on, 2 reactions too.";
                // none appends nothing.
                var suffix = reacts == 0 ? "" : $" With reactive abilities on, {reacts} reaction{(reacts == 1 ? "" : "s")} too.";
                // The family word is Humanize of the raw string, and its meaning comes from
                // AbilityFamilies under that same string, empty for a family the dictionary lacks.
                return $"{Humanize(abilityFamily)}{where}: {AbilityFamilies.GetValueOrDefault(abilityFamily, "")}{suffix}";
            }
            // Reactions need a fuller sentence that combines trigger, frequency and effect, so
            // they get a method of their own.
            case "reactions":
                return ReactionSentence(ws, e);
        }
        // Every other set (skills, both signature sets, corner skills and items) has no sentence
        // of its own.
        return null;
    }

    /// <summary>Lowercases the first letter.</summary>
    private static string Lower(string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];

    /// <summary>A key written as words: "hazardLay" reads "Hazard lay".</summary>
    private static string Humanize(string key)
    {
        // Walks the key one character at a time. The first character is uppercased; each later
        // uppercase letter starts a new word with a space and is lowercased; everything else is
        // lowercased. An empty key returns "".
        var text = new StringBuilder();
        foreach (var c in key)
        {
            if (char.IsUpper(c) && text.Length > 0) text.Append(' ');
            // Example: "hazardLay" gives H, a, z, a, r, d, then a space and l, a, y, which reads
            // "Hazard lay". A key that starts with a capital gets no leading space, because the
            // builder is still empty when it arrives. Runs of capitals split letter by letter:
            // "ABC" becomes "A b c".
            text.Append(text.Length == 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
        }
        return text.ToString();
    }

    /// <summary>The trial races that try out one entry of a set.</summary>
    public static EntryTrialPlan TrialPlan(RuleSet set, RuleEntry e)
    {
        // Chooses the trial races by set key, passing set.Rules into every plan.
        switch (set.Key)
        {
            // Skills, items, moves and abilities each use a factory of EntryTrialPlan that takes
            // only the key and the rules.
            case "skills":
                return EntryTrialPlan.Skill(e.Key, set.Rules);
            case "items":
                return EntryTrialPlan.Item(e.Key, set.Rules);
            case "signatures":
                // A signature is tried with its event name (the set prefix plus the key, such as
                // "signature:" followed by its key) and with the entry's species list as the
                // fourth argument.
                return new EntryTrialPlan(set.EventPrefix + e.Key, set.Rules, null, e.List("species"));
            case "moves":
                return EntryTrialPlan.Move(e.Key, set.Rules);
            case "abilities":
                return EntryTrialPlan.Ability(e.Key, set.Rules);
            case "reactions":
                // A reaction's key splits into its ability part and its reaction part. Only the
                // ability part is used, so the trial is the owning ability's.
                return EntryTrialPlan.Ability(AbilityBook.SplitReactionKey(e.Key).Item1, set.Rules);
            default:
                // Type signatures, corner skills and family triggers land here: just the event
                // name built from prefix and key, with null for both other arguments.
                return new EntryTrialPlan(set.EventPrefix + e.Key, set.Rules, null, null);
        }
    }

    /// <summary>An enum name as the content files write it: "SandStorm" reads "sandStorm".</summary>
    public static string Camel(string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];

    /// <summary>An ability family's effect in one line.</summary>
    private static readonly Dictionary<string, string> AbilityFamilies = new()
    {
        ["flavor"] = "No race effect of its own (a small edge on focus sections). Its reactions still work.",
        ["weatherRider"] = "Faster in its weather. With late pacing, only on its home sections: rain on swims, "
            + "sand and snow on hazards, sun on the flat.",
        ["weatherSetter"] = "Brings its weather to the race at the gate.",
        ["momentum"] = "Builds speed as the race goes on (Moody: a little up or down every 10 s).",
        ["comeback"] = "Faster when 7th or worse late on, or below 35% stamina. Strong on purpose (about 1.6 places "
            + "a race over flavour at today's tuning), so moving an ability in or out moves every holder about that much.",
        ["fade"] = "Slower below half stamina.",
        ["aura"] = "Racers just behind it on the same path tire faster.",
        ["hazardImmunity"] = "Faster through its hazard, which can't stop it.",
        ["durability"] = "Uses less stamina.",
        ["items"] = "Eats berries in half the time (Unburden: and is faster after).",
        ["rhythm"] = "A pattern of its own: Truant runs in bursts, Slow Start warms up, "
            + "Quick Draw and Run Away get away fast.",
    };

    /// <summary>A reaction's trigger in one line.</summary>
    private static readonly Dictionary<string, string> ReactionTriggers = new()
    {
        ["always"] = "A standing modifier: immunities, stronger moves, speed in a weather or on a kind of section.",
        ["gate"] = "Once, as the gates open.",
        ["contact"] = "A rival runs right up behind it, in its lane.",
        ["hitByMove"] = "A rival's move lands on it (Match: only moves of one family).",
        ["hitByType"] = "A rival's move of the type below lands on it, or would.",
        ["hitSuper"] = "A super-effective move lands on it.",
        ["intimidated"] = "A rival's Intimidate reaches it.",
        ["overtaken"] = "A rival passes it.",
        ["overtaking"] = "It passes a rival.",
        ["stumble"] = "It stumbles.",
        ["inWeather"] = "Every second while the weather is the one below.",
        ["tick"] = "Every second (with a chance, for the likes of Shed Skin).",
    };

    /// <summary>A reaction's effect in one line.</summary>
    private static readonly Dictionary<string, string> ReactionEffects = new()
    {
        ["speedUp"] = "Amount % faster for the seconds.",
        ["rivalsSlow"] = "Rivals within the range (lanes or metres): amount % slower for the seconds.",
        ["rivalStatus"] = "The rival that touched or hit it gets the status (chance %).",
        ["rivalStamina"] = "The rival that touched it loses amount % stamina.",
        ["disableMove"] = "The move that hit it can't be used again by that rival (chance %).",
        ["absorb"] = "A move of the type aimed at it does nothing; it heals amount % (or, with seconds, speeds up).",
        ["cure"] = "Clears its status condition.",
        ["immune"] = "Nothing of the match's kind gets to it.",
        ["boostMoves"] = "Its moves of the match's kind are amount % stronger.",
        ["neverMiss"] = "Its moves, and moves aimed at it, never miss.",
        ["bypassGuard"] = "Its moves go through Protect and Detect.",
        ["shortStumble"] = "Its stumbles last amount % less.",
        ["statusSpeed"] = "Amount % faster while it has a status condition.",
        ["berryEarly"] = "Eats its berry amount stamina points earlier.",
        ["weatherSpeed"] = "Amount % faster on the flat in the weather.",
        ["dodge"] = "Rivals' moves miss it amount % more often.",
        ["accuracy"] = "Its moves are amount % more accurate (negative: less).",
        ["resist"] = "Super-effective moves on it are amount % weaker.",
        ["heal"] = "Amount % stamina back.",
        ["segmentSpeed"] = "Amount % faster on the match's kind of section.",
        ["harvest"] = "Its eaten berry grows back once (chance %).",
        ["ignoreAbilities"] = "Its moves ignore rivals' absorbing and immunity abilities (Mold Breaker).",
    };

    /// <summary>The immunity matches and their names.</summary>
    private static readonly Dictionary<string, string> ImmuneTo = new()
    {
        ["intimidate"] = "Intimidate", ["flinch"] = "flinching", ["slow"] = "speed-drop moves",
        ["firedUp"] = "getting fired up", ["confusion"] = "confusion", ["sleep"] = "sleep",
        ["paralysis"] = "paralysis", ["burn"] = "burns", ["poison"] = "poison",
        ["status"] = "every status condition", ["weather"] = "the weather's harm",
        ["traps"] = "entry hazards and traps", ["slip"] = "slipping on ice and mud",
        ["notSuper"] = "moves that aren't super effective",
    };

    /// <summary>The match names for boostMoves.</summary>
    private static readonly Dictionary<string, string> BoostedMoves = new()
    {
        ["punch"] = "punching moves", ["recoil"] = "recoil moves", ["finisher"] = "finishers",
        ["stab"] = "moves of its own type", ["all"] = "all its moves",
        ["weak"] = "moves of power 60 or less", ["boost"] = "stat boosts",
    };

    /// <summary>The section kinds a segmentSpeed reaction matches over.</summary>
    private static readonly string[] Sections = ["run", "swim", "fly", "climb", "hazard"];

    /// <summary>Effects whose number is on/off, not a percent: no amount.</summary>
    private static readonly HashSet<string> NoAmount =
        ["rivalStatus", "disableMove", "cure", "immune", "neverMiss", "bypassGuard", "harvest", "ignoreAbilities"];

    /// <summary>The match-field choices a reaction's effect or trigger takes: the immunity's names,
    /// the boostMoves names, the segmentSpeed sections, or a hitByMove's move families (minus Flavor).
    /// Empty: no match field.</summary>
    private static IReadOnlyList<string> MatchChoices(RuleEntry e) => (e.Str("effect")) switch
    {
        "immune" => ImmuneTo.Keys.ToList(),
        "boostMoves" => BoostedMoves.Keys.ToList(),
        "segmentSpeed" => Sections,
        _ when e.Str("on") == "hitByMove" => MoveFamilies.Keys.Where(k => k != "flavor").ToList(),
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Reactions hang off abilities. Source pulls entries from AbilityBook.Reactions, Copy and
    /// Remove go through AbilityBook, and TextArguments = 2 matches the callout's {0} holder and
    /// {1} rival. Copy splits the key into its ability and reaction parts and passes both to
    /// AddReaction; Remove deletes by the full key. These lambdas name Reactions inside its own
    /// initializer. That works because a lambda reads the static field only when it runs, after the
    /// assignment.
    /// </summary>
    public static readonly RuleSet Reactions = new()
    {
        Key = "reactions",
        Title = "Reactions",
        Singular = "reaction",
        Area = "Abilities",
        File = Pack + "/reactions.json",
        List = "abilities",
        Record = typeof(ReactionInfo),
        EventPrefix = "ability:",
        Source = AbilityBook.Reactions,
        TextArguments = 2,
        CanAdd = false,
        CantAddReason = "A reaction belongs to an ability: add one from the ability's page (Abilities tab).",
        Copy = (ws, key) => AbilityBook.AddReaction(ws, Reactions,
            AbilityBook.SplitReactionKey(key).Item1, AbilityBook.SplitReactionKey(key).Item2),
        Remove = (ws, key) => AbilityBook.DeleteReaction(ws, Reactions, key),
        Blurb = "What an ability does in a race with reactive abilities on, on top of its family. "
            + "An ability can have several.",
        Fields =
        [
            new("on", "Trigger", FieldKind.Choice, "What sets it off.")
            {
                // Visibility depends on the trigger and the effect. Type shows for hitByType or
                // absorb, weather for inWeather or weatherSpeed, status only for rivalStatus.
                // Seconds shows for speedUp, rivalsSlow and absorb, and range for rivalsSlow.
                // Amount shows unless the effect is in NoAmount. Chance shows unless the trigger
                // is always, with harvest excepted. Cooldown shows for every trigger but always
                // and gate. Match's Choices are the union of all match vocabularies; Distinct
                // drops "slow", "status", "weather", "finisher" and "boost", which appear twice.
                // ChoicesFor narrows that union per entry.
                Group = "When",
                Default = "always", Required = true, Column = "On",
                Choices = [.. ReactionTriggers.Keys], ChoiceHints = ReactionTriggers,
            },
            new("type", "Type", FieldKind.Ref, "The move type it reacts to or absorbs.")
            {
                RefTo = "type", Default = "",
                Group = "When", ShowWhen = e => e.Str("on") == "hitByType" || e.Str("effect") == "absorb",
            },
            new("effect", "Effect", FieldKind.Choice, "What it does. New effects need code (src/TorsaTec.Sim/Reactions.cs).")
            {
                Default = "speedUp",
                Required = true, Column = "Effect",
                Choices = [.. ReactionEffects.Keys], ChoiceHints = ReactionEffects,
            },
            new("match", "Match", FieldKind.Choice, "What kind of thing it covers.")
            {
                Default = "", Unset = "Any",
                Choices = [.. ImmuneTo.Keys.Concat(BoostedMoves.Keys).Concat(Sections)
                              .Concat(MoveFamilies.Keys).Distinct()],
                Column = "Match", ChoicesFor = e => MatchChoices(e),
                ShowWhen = e => MatchChoices(e) is { Count: > 0 },
            },
            new("weather", "Weather", FieldKind.Choice, "The weather it works in.")
            {
                Default = "clear",
                Unset = "None", Choices = [.. Enum.GetNames<TorsaTec.Sim.Weather>().Select(Camel)],
                ShowWhen = e => e.Str("on") == "inWeather" || e.Str("effect") == "weatherSpeed",
            },
            new("status", "Status", FieldKind.Choice, "The condition it gives the rival.")
            {
                Default = "none",
                Unset = "None", Choices = [.. Enum.GetNames<StatusCondition>().Select(Camel)],
                ShowWhen = e => e.Str("effect") == "rivalStatus",
            },
            new("amount", "Amount", FieldKind.Int, "Its main number; the effect says what it means.")
            {
                Default = 0, Min = -50, Max = 100,
                Column = "Amt", ShowWhen = e => !NoAmount.Contains(e.Str("effect")),
            },
            new("seconds", "Seconds", FieldKind.Int, "How long a speed change lasts.")
            {
                Default = 0, Max = 60, Unit = " s",
                Column = "Secs",
                ShowWhen = e => e.Str("effect") is "speedUp" or "rivalsSlow" or "absorb",
            },
            new("chance", "Chance", FieldKind.Int, "% chance each time it could go off.")
            {
                Default = 100, Max = 100, Unit = "%",
                Column = "Chance", Group = "When",
                ShowWhen = e => e.Str("on") != "always" || e.Str("effect") == "harvest",
            },
            new("range", "Range", FieldKind.Int, "Lanes either side that a slow reaches (rivals within 10 m).")
            {
                Default = 0, Max = 20,
                ShowWhen = e => e.Str("effect") == "rivalsSlow",
            },
            new("cooldown", "Cooldown", FieldKind.Int, "Seconds before it can go off again.")
            {
                Default = 5, Max = 120,
                Unit = " s", Group = "When",
                ShowWhen = e => e.Str("on") is not ("always" or "gate"),
            },
            new("text", "Race text", FieldKind.Line,
                "The callout when it goes off. {0} is the holder, {1} the rival. "
                + "Empty: it goes off quietly.")
            {
                Default = "", Group = "About",
            },
        ],
    };

    /// <summary>
    /// Abilities come from content-src/pokemon/abilities.json through AbilityBook.Entries, keyed,
    /// and their AfterEdit hook is AbilityBook.AfterTableEdit. Refuse rejects a weather or hazard
    /// the family can't use. Unless returns the message only when the family doesn't fit and the
    /// value differs, by JsonNode.DeepEquals, from the empty reading ("clear" or "none"). Example:
    /// for a family that UsesWeather rejects, "rain" is refused and "clear" passes. Racers, hidden
    /// and reactions are counts read through AbilityBook and are zero when the ability isn't found.
    /// </summary>
    public static readonly RuleSet Abilities = new()
    {
        Key = "abilities",
        Title = "Abilities",
        Singular = "ability",
        Area = "Abilities",
        File = "content-src/pokemon/abilities.json",
        List = "",
        Keyed = true,
        Record = typeof(AbilityInfo),
        EventPrefix = "ability:",
        AfterEdit = AbilityBook.AfterTableEdit,
        Source = AbilityBook.Entries,
        CanAdd = false,
        CantAddReason = "Abilities come from PokeAPI with the racers that have them: `-- import` brings in a new racer's.",
        Blurb = "Every ability a racer has. Its family is what it does in any race; its reactions are what it does "
            + "with reactive abilities on.",
        Fields =
        [
            KeyField("ability"),
            new("name", "Name", FieldKind.Info, "From PokeAPI.")
            {
                Group = "About", Read = (ws, e) => e.Name,
            },
            new("family", "Family", FieldKind.Choice, "What it does in every race.")
            {
                Default = "flavor",
                Required = true, Column = "Family", Group = "About",
                Choices = [.. AbilityFamilies.Keys], ChoiceHints = AbilityFamilies,
            },
            new("weather", "Weather", FieldKind.Choice, "The weather it rides or brings.")
            {
                Default = "clear",
                Unset = "None", Choices = [.. Enum.GetNames<TorsaTec.Sim.Weather>().Select(Camel)],
                Column = "Weather", Group = "About",
                ShowWhen = e => AbilityBook.UsesWeather(FamilyOf(e)),
                Refuse = (e, v) => Unless(AbilityBook.UsesWeather(FamilyOf(e)), v, "clear",
                    "Only weather riders and setters work with a weather."),
            },
            new("hazard", "Hazard", FieldKind.Choice, "The hazard it races through.")
            {
                Default = "none",
                Unset = "None", Choices = [.. Enum.GetNames<Hazard>().Select(Camel)],
                Column = "Hazard", Group = "About",
                ShowWhen = e => AbilityBook.UsesHazard(FamilyOf(e)),
                Refuse = (e, v) => Unless(AbilityBook.UsesHazard(FamilyOf(e)), v, "none",
                    "Only hazard immunities work with a hazard."),
            },
            new("racers", "Racers", FieldKind.Info, "Racers that have it.")
            {
                Group = "About", Column = "Racers",
                Read = (ws, e) => AbilityBook.Find(ws, e.Key)?.Holders.Count ?? 0,
            },
            new("hidden", "Hidden for", FieldKind.Info, "Racers that have it as their hidden ability.")
            {
                Group = "About",
                Read = (ws, e) => AbilityBook.Find(ws, e.Key)?.Holders.Count(h => h.Hidden) ?? 0,
            },
            new("reactions", "Reactions", FieldKind.Info, "What it does with reactive abilities on.")
            {
                Group = "About",
                Column = "Reacts",
                Read = (ws, e) => AbilityBook.ReactionsOf(ws, Reactions, e.Key).Count,
            },
        ],
        UsedBy = (ws, e) => AbilityUsers(ws, e),
    };

    /// <summary>
    /// Per-tool groups of sets, in this order. They must stay below all nine sets: static readonly
    /// fields initialize in declaration order, and a set read before its initializer has run would
    /// be captured as null.
    /// </summary>
    public static readonly IReadOnlyList<RuleSet> SkillTool = [Skills, Signatures, TypeSignatures, CornerSkills];
    /// <summary>
    /// Items form a group of their own.
    /// </summary>
    public static readonly IReadOnlyList<RuleSet> ItemTool = [Items];
    /// <summary>
    /// Moves and their family triggers are grouped together; both share the MoveBook.Sync hook.
    /// </summary>
    public static readonly IReadOnlyList<RuleSet> MoveTool = [Moves, MoveTriggers];
    /// <summary>
    /// Abilities and their reactions are grouped together; both go through AbilityBook.
    /// </summary>
    public static readonly IReadOnlyList<RuleSet> AbilityTool = [Abilities, Reactions];

    /// <summary>
    /// All nine sets, in tool order: skills, items, moves, then abilities. ToList copies them once,
    /// during type initialization.
    /// </summary>
    public static readonly IReadOnlyList<RuleSet> All =
        SkillTool.Concat(ItemTool).Concat(MoveTool).Concat(AbilityTool).ToList();

    /// <summary>Which racers have an ability, marking the hidden ones.</summary>
    private static IEnumerable<string> AbilityUsers(ContentWorkspace ws, RuleEntry e)
    {
        // Holders come from AbilityBook.Find. An unknown ability and an ability with an empty
        // holder list both give the single line "No racer has it yet".
        var holders = AbilityBook.Find(ws, e.Key) is { } ability ? ability.Holders : null;
        if (holders is not { Count: > 0 }) { yield return "No racer has it yet"; yield break; }
        // The pack is loaded only once there are holders to name.
        var pack = WorkspaceContent.Pack(ws, true)!;
        // A local helper returning the species' display name from the pack, or the raw key when no
        // species matches.
        string Name(string k) => pack.Species.FirstOrDefault(s => s.Key == k)?.Name ?? k;
        // Only the first eight holders are named, each marked " (hidden)" where Hidden is set,
        // while the count covers them all. Example: 10 holders give "10 racers: ", eight names and
        // " …".
        var names = holders.Take(8).Select(h => h.Hidden ? Name(h.Racer) + " (hidden)" : Name(h.Racer)).ToList();
        yield return holders.Count + " racer" + (holders.Count == 1 ? "" : "s") + ": "
            + string.Join(", ", names) + (holders.Count > 8 ? " …" : "");
    }

    /// <summary>One reaction's line in the editor's list: when it fires, how often, and what it
    /// does; an immunity or boost with no match says so.</summary>
    private static string ReactionSentence(ContentWorkspace ws, RuleEntry e)
    {
        // The type's display name through RuleRefs when one is set. With none, the phrase is "a
        // type's", so an absorb left without a type reads "a type's moves at it do nothing".
        var holder = e.Str("type") is { Length: > 0 } at ? RuleRefs.Name(ws, "type", at) : "a type's";
        // "clear" and an empty value both read "its weather", so "Each second in its weather"
        // means no weather was picked.
        var weather = e.Str("weather") is { Length: > 0 } w and not "clear" ? w : "its weather";
        var match = e.Str("match");                         // the one match vocabulary's key, "" when its effect needs none
        // The numbers are read once, up front, for both switches; the cooldown is read inline
        // where it is needed.
        var amount = e.Int("amount");
        var seconds = e.Int("seconds");
        var chance = e.Int("chance");
        var range = e.Int("range");
        // Trigger phrasing. A hitByMove match is humanized and lowered, so "hazardLay" reads "When
        // a rival's hazard lay move hits it". MatchChoices checks the effect before the trigger,
        // so an immune reaction on hitByMove stores an immunity name, not a family. A tick with a
        // cooldown above 1 reads "Every 5 s" and the like; an unknown trigger reads as its
        // humanized key.
        var when = e.Str("on") switch
        {
            "always" => "Always",
            "gate" => "At the gate",
            "contact" => "When a rival runs up behind it",
            "hitByMove" => match.Length > 0 ? "When a rival's " + Humanize(match).ToLowerInvariant() + " move hits it" : "When a rival's move hits it",
            "hitByType" => "When a rival's " + holder + " move hits it",
            "hitSuper" => "When a super-effective move hits it",
            "intimidated" => "When a rival's Intimidate reaches it",
            "overtaken" => "When a rival passes it",
            "overtaking" => "When it passes a rival",
            "stumble" => "When it stumbles",
            "inWeather" => "Each second in " + weather,
            "tick" => e.Int("cooldown") > 1 ? $"Every {e.Int("cooldown")} s" : "Each second",
            var raw => Humanize(raw),
        };
        // Chance defaults to 100, which adds nothing; a chance of 30 appends " (30% chance)".
        if (chance < 100) when += $" ({chance}% chance)";
        // A reaction that can fire again says how often; standing, gate and tick ones don't.
        if (e.Str("on") is not ("always" or "gate" or "tick") && e.Int("cooldown") > 1) when += $", at most every {e.Int("cooldown")} s";
        // Each arm states the finished effect in full ("heals 25% stamina"): a trailing
        // "; heals" where the number comes later is unreadable.
        string Len() => seconds > 0 ? $" for {seconds} s" : "";
        // Effect phrasing uses the raw numbers, and an unknown effect falls back to its humanized
        // key. Immune and boostMoves look the match up in their own vocabularies and say "pick a
        // match" when it isn't found, while segmentSpeed prints the match key itself, or "no".
        // Accuracy flips the sign for negative amounts: -10 reads "its moves are 10% less
        // accurate". For absorb, an amount of 0 adds nothing, seconds above 0 turn the amount into
        // speed, and otherwise it is stamina.
        var effect = e.Str("effect") switch
        {
            "speedUp" => $"+{amount}% speed{Len()}",
            "rivalsSlow" => $"rivals within {range} lane{(range == 1 ? "" : "s")} are {amount}% slower{Len()}",
            "rivalStatus" => "the rival gets " + (e.Str("status") is { Length: > 0 } status and not "none"
                ? status : "no status (pick one)"),
            "rivalStamina" => $"the rival loses {amount}% stamina",
            "disableMove" => "the rival can't use that move again",
            "absorb" => $"{holder} moves at it do nothing"
                + (amount == 0 ? ""
                : seconds > 0 ? $"; +{amount}% speed{Len()}"
                : $"; {amount}% stamina back"),
            "cure" => "its status condition clears",
            "immune" => "immune to " + (ImmuneTo.TryGetValue(match, out var imm) ? imm : "nothing (pick a match)"),
            "boostMoves" => $"{(BoostedMoves.TryGetValue(match, out var kind) ? kind : "no moves (pick a match)")} are {amount}% stronger",
            "neverMiss" => "its moves, and moves at it, never miss",
            "bypassGuard" => "its moves go through Protect and Detect",
            "shortStumble" => $"its stumbles last {amount}% less",
            "statusSpeed" => $"+{amount}% speed while it has a status condition",
            "berryEarly" => $"eats its berry {amount} stamina points earlier",
            "weatherSpeed" => $"+{amount}% speed on the flat in {weather}",
            "dodge" => $"rivals' moves miss it {amount}% more often",
            "accuracy" => amount >= 0 ? $"its moves are {amount}% more accurate" : $"its moves are {-amount}% less accurate",
            "resist" => $"super-effective moves on it are {amount}% weaker",
            "heal" => $"{amount}% stamina back",
            "segmentSpeed" => $"+{amount}% speed on {(match.Length > 0 ? match : "no")} sections",
            "harvest" => "its eaten berry grows back once",
            "ignoreAbilities" => "its moves ignore rivals' absorbing and immunity abilities",
            var raw => Humanize(raw),
        };
        // Example: trigger overtaken, chance 100, cooldown 5, effect speedUp with amount 10 and
        // seconds 3 gives "When a rival passes it, at most every 5 s: +10% speed for 3 s.".
        return when + ": " + effect + ".";
    }
}
