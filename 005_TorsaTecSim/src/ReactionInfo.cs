/*
 * Records describing one reaction: a trigger, an effect and optional tuning values; ReactionFile
 * groups reaction arrays under string keys with a source string.
 */
namespace TorsaTec.Sim;

public sealed record ReactionInfo(
    ReactionTrigger On,
    ReactionEffect Effect,
    int Amount = 0,
    int Seconds = 0,
    int Chance = 100,
    int Range = 0,
    int Cooldown = 5,
    string Type = "",
    string Match = "",
    StatusCondition Status = StatusCondition.None,
    Weather Weather = Weather.Clear,
    string Text = "");

public sealed record ReactionFile(
    string Source,
    Dictionary<string, ReactionInfo[]> Abilities);
