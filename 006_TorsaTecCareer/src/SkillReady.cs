using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>The game's own reading of a race in progress — thin conveniences
/// over <see cref="RaceSimulator"/>.</summary>
public static class SkillReady
{
    /// <summary>The style the runner is racing as: the one the engine's grades
    /// settle on, else the entry's own.</summary>
    public static RunningStyle RacedStyle(ContentPack pack, RaceSetup setup, int entry = 0) =>
        RaceSimulator.RaceGrades(pack, setup, entry).Style ?? setup.Entries[entry].Style;

    /// <summary>The focus the engine judges the runner on.</summary>
    public static int Focus(ContentPack pack, RaceSetup setup, int entry = 0) =>
        RaceSimulator.JudgingFocus(pack, setup, entry);

    /// <summary>The engine's own chance for the skill to trigger for this entry.</summary>
    public static int Chance(ContentPack pack, RaceSetup setup, SkillInfo s, int entry = 0) =>
        RaceSimulator.SkillReady(pack, setup, entry, s.Key);
}
