using TorsaTec.Sim;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

/// <summary>One evolution-branch requirement: a level, an item, a held
/// item, a party member, a location, a known move or move type, and a few
/// niche kinds. Only <c>level</c>, with its stat gate, fires inside this
/// simulator; <see cref="FiresOnLevel"/> and
/// <see cref="Met(int,StatBlock)"/> are the gate.</summary>
public sealed record EvolutionCondition(
    string Kind,
    int Level = 0,
    string? Item = null,
    string? HeldItem = null,
    string? Time = null,
    string? Gender = null,
    string? Stats = null,
    int Friendship = 0,
    string? Move = null,
    string? MoveType = null,
    string? Party = null,
    string? Location = null,
    int Beauty = 0,
    int Chance = 0,
    string? Note = null)
{
    public const string LevelKind = "level";

    /// <summary>The only condition criterion evaluated inside the simulator.
    /// </summary>
    [JsonIgnore] public bool FiresOnLevel => Kind == LevelKind && Time == null;

    /// <summary>Whether the branch is reachable at this level with these
    /// stats: the level reached, and the stat gate when one exists.
    /// </summary>
    public bool Met(int level, StatBlock stats) => FiresOnLevel && level >= Level && StatsHold(stats);

    /// <summary>
    /// A missing or unrecognised stat gate passes, so only the three listed comparisons can block a
    /// branch.
    /// </summary>
    public bool StatsHold(StatBlock stats) => Stats switch
    {
        "power>guts" => stats.Power > stats.Guts,
        "power<guts" => stats.Power < stats.Guts,
        "power=guts" => stats.Power == stats.Guts,
        _ => true,
    };

    /// <summary>The condition as an agent-facing sentence.
    /// <paramref name="name"/> localises an item, move, type, species or
    /// location, given its kind and identifier.</summary>
    public string Text(Func<string, string, string> name)
    {
        // Each optional part becomes an empty string when absent, so the template for the kind can
        // place it unconditionally.
        var when = Time switch
        {
            "day" => CareerText.Get("evolve.when.day"),
            "night" => CareerText.Get("evolve.when.night"),
            null => "",
            _ => CareerText.Format("evolve.when.other", ("time", Time)),
        };
        var gender = Gender switch
        {
            "female" => CareerText.Get("evolve.gender.female"),
            "male" => CareerText.Get("evolve.gender.male"),
            null => "",
            _ => CareerText.Format("evolve.gender.other", ("gender", Gender)),
        };
        var stats = Stats switch
        {
            "power>guts" => CareerText.Get("evolve.stats.above"),
            "power<guts" => CareerText.Get("evolve.stats.below"),
            "power=guts" => CareerText.Get("evolve.stats.equal"),
            _ => "",
        };
        // A chance of zero or below leaves the chance clause out entirely.
        var chance = Chance > 0 ? CareerText.Format("evolve.chance", ("chance", Chance)) : "";
        var anItem = CareerText.Get("evolve.an-item");

        // The level template's placeholder is named by the kind constant itself, so renaming the
        // constant changes which placeholder is filled.
        return Kind switch
        {
            LevelKind => CareerText.Format(
                "evolve.level",
                (LevelKind, Level),
                ("stats", stats),
                ("gender", gender),
                ("chance", chance),
                ("when", when)),
            "item" => CareerText.Format(
                "evolve.item",
                ("item", Item == null ? anItem : name("item", Item)),
                ("gender", gender)),
            "trade" => HeldItem == null
                ? CareerText.Get("evolve.trade")
                : CareerText.Format("evolve.trade-holding", ("item", name("item", HeldItem))),
            "friendship" => CareerText.Format("evolve.friendship", ("friendship", Friendship), ("when", when)),
            "held-item" => CareerText.Format(
                "evolve.held-item",
                ("item", HeldItem == null ? anItem : name("item", HeldItem)),
                ("when", when)),
            "move" => Move != null
                ? CareerText.Format("evolve.move", ("move", name("move", Move)))
                : MoveTypeText(name),
            "party" => CareerText.Format("evolve.party", ("species", name("species", Party ?? ""))),
            "location" => CareerText.Format("evolve.location", ("location", name("location", Location ?? ""))),
            "beauty" => CareerText.Format("evolve.beauty", ("beauty", Beauty)),
            "shed" => CareerText.Get("evolve.shed"),
            _ => Note ?? Kind,
        };
    }

    /// <summary>
    /// A null move type yields the generic key and an empty identifier for the name lookup.
    /// </summary>
    private string MoveTypeText(Func<string, string, string> name)
    {
        // A type with its own text key picks its own sentence; any other
        // uses the generic one.
        var key = CareerText.Has("evolve.move-type." + MoveType)
            ? "evolve.move-type." + MoveType
            : "evolve.move-type";
        return CareerText.Format(key, ("type", name("type", MoveType ?? "")));
    }

    /// <summary>The level-gate clause alone, without stat, gender, chance
    /// or time parts.</summary>
    public static string LevelText(int level) => CareerText.Format(
        "evolve.level",
        (LevelKind, level), ("stats", ""), ("gender", ""), ("chance", ""), ("when", ""));
}
