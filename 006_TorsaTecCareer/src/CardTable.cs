/*
 * Loads a JSON card file into a table of sheets keyed by species, and defines the rules for
 * scaling effect values and the effect lines whose name, value text and tip come from CardEffects.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorsaTec.Sim;
namespace TorsaTec.Career;
public sealed record CardNext(IReadOnlyList<string> Into, int Step, int FromTurn);
public sealed record CardFile(Dictionary<string, CardSheet> Cards);
public sealed class CardTable {
  public static readonly CardTable Empty = new(new CardFile(new Dictionary<string, CardSheet>()));

  public CardTable(CardFile file) {
    Sheets = file.Cards;
  }

  public IReadOnlyDictionary<string, CardSheet> Sheets { get; }

  /// <summary>
  /// Returns null instead of throwing when the species has no sheet.
  /// </summary>
  public CardSheet For(string species) {
    return Sheets.TryGetValue(species, out var sheet) ? sheet : null;
  }

  public static CardTable FromJson(string json) {
    return new CardTable(JsonSerializer.Deserialize<CardFile>(json, ContentJson.Options));
  }
}
public sealed record CardRules(int EffectScale = 100, CardStoryRules Story = null) {
  public int Scale(int value) {
    // A scale of 100 and zero or negative values pass through unchanged.
    if (EffectScale == 100 || value <= 0) {
      return value;
    }

    // Rounds to the nearest whole number and keeps positive values at least 1. For example, value
    // 3 at scale 10 gives (30+50)/100 = 0, which is raised to 1.
    return EffectScale <= 0 ? 0 : System.Math.Max(1, (value * EffectScale + 50) / 100);
  }

  /// <summary>
  /// Falls back to fixed defaults when no story rules were given.
  /// </summary>
  public CardStoryRules StoryRule => Story ?? new CardStoryRules(3, 3, 3, 70, 6);
}
public sealed record CardLine(string Kind, int Value, int From, Stat? Stat, bool On) {
  public bool Raised { get; init; }

  public bool Perk { get; init; }

  public bool Evolved { get; init; }

  /// <summary>
  /// Only "kick" lines pass their Stat to the name lookup.
  /// </summary>
  public string Name => CardEffects.Name(Kind, Kind == "kick" ? Stat : null);

  public string Text => CardEffects.Value(Kind, Value, Stat);

  public string Tip => CardEffects.Tip(Kind);
}
