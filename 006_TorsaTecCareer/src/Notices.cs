namespace TorsaTec.Career;

/// <summary>One line of a poster's window block: which window, the label that reads in the session's voice, and
/// the days it opens.</summary>
public sealed record NoticeWindow(string Name, string Label, int From, int To, bool Lure = false, bool Rumor = false);

/// <summary>One featured appearance: which Dex entry it names and where it stands.</summary>
public sealed record FeaturedPokemon(string Species, string Facility);

/// <summary>What a lure has done for a test: times completed, and the best grade turned in.</summary>
public sealed record LureEarnRules(int Completed = 0, string? Grade = null);

/// <summary>What a rumor listing takes: the tier filter, if any, and the unowned flag.</summary>
public sealed record RumorRules(string? Tier = null, bool Unowned = true);
