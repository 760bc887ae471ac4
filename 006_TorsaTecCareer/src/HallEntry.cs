/*
 * Holds one finished career as a record that System.Text.Json reads and writes, with most fields
 * defaulted so sparse rows still load. The later optional fields are left out of the JSON when
 * null, so rows without them stay small. The JsonIgnore properties turn those nullable fields into
 * non-null views for callers and are never serialized themselves. Of matches an entry to a live
 * run by seed and racer together.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>one finished career, kept as a small bronze row — never enough to rebuild the run, only enough to stand next to one</summary>
public sealed record HallEntry(ulong Seed, string Racer, string Species, bool Shiny = false, int Stars = 1,
                               string? Nature = null, string? Ability = null, bool Hidden = false, int Entry = 0,
                               string Grade = "", int Score = 0, int StatTotal = 0, int[]? Stats = null,
                               RunningStyle Style = RunningStyle.PaceChaser, string[]? Skills = null, int Level = 0,
                               int GoalsCleared = 0, int Goals = 0, bool Completed = false, string Ending = "",
                               int LastTurn = 0, int Races = 0, int Wins = 0, int Fans = 0,
                               HallWin[]? BigWins = null, CareerEgg? Egg = null, int Career = 0, string? Date = null,
                               [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] HallTitle[]? Titles = null,
                               [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<string, Grade>? Grades = null,
                               [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<string, AptitudeSteps>? Steps = null,
                               [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CoachLessons? Teaches = null,
                               [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CoachCard[]? Coaches = null,
                               [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] HallCup[]? Cups = null,
                               [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Streak = null,
                               [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Difficulty = null,
                               [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PartnerCard[]? Deck = null,
                               [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? SignatureLevel = null)
{
    // Each list view falls back to an empty collection when its field is null, so callers can
    // enumerate without null checks; JsonIgnore keeps these views from being written as extra JSON
    // keys.
    [JsonIgnore] public IReadOnlyList<PartnerCard> DeckList => Deck ?? [];
    [JsonIgnore] public IReadOnlyList<CoachCard> CoachList => Coaches ?? [];
    // The coach key pairs Seed with Racer, the same two values Of checks.
    [JsonIgnore] public CoachKey Key => new(Seed, Racer);
    // Stats is used only when it has exactly five entries; null, or an array of four or six,
    // yields five zeros instead. A valid array is returned as the same instance, so writing into
    // the result changes Stats.
    [JsonIgnore] public int[] StatList => Stats is { Length: 5 } s ? s : [0, 0, 0, 0, 0];
    [JsonIgnore] public IReadOnlyList<HallWin> WinList => BigWins ?? [];
    [JsonIgnore] public IReadOnlyList<HallCup> CupList => Cups ?? [];
    [JsonIgnore] public IReadOnlyList<HallTitle> TitleList => Titles ?? [];
    [JsonIgnore] public IReadOnlyList<string> SkillList => Skills ?? [];
    // Stars is raised to at least 1, so a row with Stars 0 or -2 builds Traits with 1.
    [JsonIgnore] public Traits Traits => new(Nature, Math.Max(1, Stars), Ability, Hidden);

    /// <summary>do we own this canvas — the seed and the pony together</summary>
    /// <remarks>seed alone is not enough: a trainer can back a second pony with a
    /// seed the board already holds</remarks>
    public bool Of(CareerRun run) => Seed == run.Start.Seed && Racer == run.Start.Species;
}
