namespace TorsaTec.Sim;

/// <summary>
/// THE RECAP'S SCRIPT — its vocabulary and its readers, and they are the
/// same list. What the report may say (<see cref="RecapNote"/>,
/// <see cref="RecapMoment"/>) and what reading the sources by must surface
/// (<see cref="RaceRecapData.Build"/>) are one decision; a value no reader
/// declares is a value the reader never transports. The names keep the
/// report's scene-grammar origin; the class outgrew it into the
/// comprehension layer.
/// </summary>
/// <remarks>
/// Nothing decides meaning here — only which values exist and which
/// readers carry them, so producers, builder and renderer cannot drift
/// apart. Rendering stays English: the moment twins'
/// English form became <see cref="RecapData.MomentText"/>'s line; the
/// callouts clause (with its YouCheering twin) rides
/// <see cref="RaceRecapData"/>'s <c>CalloutBy</c> /
/// <c> CalloutVerb</c>, structured per PrepareLines-FULL.
///
/// One sentence, twice — the duplication rule:
/// <see cref="RecapMoment.Text"/> IS the werewolf's low-HP delay line
/// (<see cref="RecapData.MomentText"/>) and ColdToughness's crit-delay
/// log (<see cref="ItemEffect.DelayCritPhrase"/>); the tactic layer holds
/// the second sentence, not a third.
/// </remarks>
public sealed record RecapNote(
    string Key, int Value, string Helps, string Text);

/// <summary>
/// What a named racer did — the structured twin of the delay and relief
/// log entries the payofs watch for, filed when the mechanism fires:
/// ColdToughness's crit delay (Ice Shard/Icicle Spear), the werewolf's
/// low-HP relief in full or partial (<see cref="WerewolfFormForm"/> — ONE
/// decision, two fold steps, the `WhyItems.Key` discipline). Realized
/// facts only: the pawning die is not refunded and
/// Focus-Sash-clamped relief is not partial.
/// </summary>
public sealed record RecapMoment(
    MomentKey Key, int Tick, int WatchFrom, string What,
    string Name, string Where, int PlaceThen, int By,
    string Why, int WhyValue, string Helps, string HelpsAlt,
    string HelpsVerb, int PlaceWithout, int Delta, string Text);
