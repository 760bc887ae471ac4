using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>A Hall of Fame racer together with the lineup to run them with.</summary>
public sealed record HallLineup(
    HallEntry Racer, RunningStyle Style, string[] Moves,
    IReadOnlyList<HallEntry> Others)
{
    /// <summary>The racer's own species first, then the foes — what the race runs on.</summary>
    public IReadOnlyList<string> Species => [Racer.Species, .. Others.Take(11).Select(h => h.Species)];
}

/// <summary>A human's pinned loadout for a Hall racer; null fields run automatic.</summary>
public sealed record RacerPick(string[]? Moves = null, string? Style = null);

/// <summary>
/// Free-Race state across CLI runs: persona-scoped so one human's choices never leak into
/// another's stable or Hall, and never part of career or scenario state. Covers both the
/// Hall lineup the human has chosen and the last field laid down, so neither a single-racer
/// nor a 12-way bout comes back different next run.
/// </summary>
public sealed record FreeRaceMemory(string? Racer = null, string? Course = null,
    string Field = "hall", Dictionary<string, RacerPick>? Picks = null)
{
    public static FreeRaceMemory FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new(); try
        {
            var parsed = JsonSerializer.Deserialize<FreeRaceMemory>(json, Options); if (parsed is null) return new();
            // Any Field value other than "random" is stored as "hall", so an unknown or missing
            // field falls back to the Hall lineup. A null Picks is replaced with an empty
            // dictionary, so callers never see null after loading.
            return parsed with { Field = parsed.Field == "random" ? "random" : "hall", Picks = parsed.Picks ?? [] };
        }
        catch (JsonException) { return new(); }   // a corrupt file reads as no memory, not a dead bout
    }
    public string ToJson() => JsonSerializer.Serialize(this, Options);
    /// <summary>Picks are per seeded racer, not per species: two Magikarp get different kickers.</summary>
    public static string KeyOf(HallEntry h) => $"{h.Seed}:{h.Racer}";
    /// <summary>
    /// A racer with no saved pick gets an empty RacerPick, which runs automatic.
    /// </summary>
    public RacerPick PickFor(HallEntry h) => Picks is not null && Picks.TryGetValue(KeyOf(h), out var p) ? p : new();
    /// <summary>The remembered racer within the current pool, or its first entry.</summary>
    public HallEntry RacerIn(IReadOnlyList<HallEntry> racers) =>
        racers.FirstOrDefault(h => KeyOf(h) == Racer) ?? racers.FirstOrDefault()!;

    public FreeRaceMemory With(HallEntry h, RacerPick pick)
    {
        // Copies the map before changing it, so the original memory is left as it was and the
        // record stays immutable.
        Dictionary<string, RacerPick> picks = new(Picks ?? []);
        // A pick with neither moves nor style means fully automatic, so its entry is dropped
        // instead of stored empty. This keeps the saved JSON free of no-op picks.
        if (pick.Moves is null && pick.Style is null) picks.Remove(KeyOf(h));
        else picks[KeyOf(h)] = pick;
        return this with { Picks = picks };
    }

    /// <summary>
    /// Null fields are left out when writing, so automatic picks and an unset racer or course do
    /// not show up in the file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };
}
