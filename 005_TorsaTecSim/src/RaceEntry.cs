namespace TorsaTec.Sim;

/// <summary>One runner as it lines up: species, trained stats, style, ability and cheer plan, plus
/// what the career, lobby or picker added (grades, moves, item, plan, skills, mood, nature, skin).
/// Null fields fall back to the species or to a roll at the gate.</summary>
public sealed record RaceEntry(
    string Species,
    StatBlock Stats,
    RunningStyle Style,
    string Ability,
    CheerPush[] Cheer,
    string Trainer = "",
    MovementGrades? Grades = null,
    string[]? Moves = null,
    bool Shiny = false,
    string? Item = null,
    RacePlan Plan = RacePlan.None,
    string[]? Skills = null,
    Mood? Mood = null,
    int? Savvy = null,
    string? Nature = null,
    DistanceGrades? Distance = null,
    string[]? Equipped = null,
    string? Skin = null,
    StyleGrades? Styles = null,
    int? SignatureLevel = null)
{
    /// <summary>Per-stat boosts (speed, stamina, power, guts, focus) applied when stats are field-relative.</summary>
    public int[] Boost { get; init; } = new int[5];

    /// <summary>This entry carrying exactly these moves; an unknown, repeated or fifth move throws.</summary>
    public RaceEntry Equip(ContentPack pack, IReadOnlyList<string> keys) => this with { Equipped = MoveLoadout.Checked(pack, keys) };
}
