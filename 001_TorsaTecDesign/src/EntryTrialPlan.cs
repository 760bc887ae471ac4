using TorsaTec.Sim;

namespace TorsaTec.Design;

/// <summary>
/// A candidate aimed with teeth: the learnset rows whose legality the change
/// needs, handed to <see cref="BuildTrial"/>'s encoder so the action can always
/// legalise -- the normal gate otherwise has nothing legal to teach and skips
/// the change, and the training never learns it exists. <c>Source</c> names
/// the ability, move, item or skill trial, all legalising the same way.
/// </summary>
public sealed record EntryTrialPlan(
	string Source,
	RaceRules Rules,
	Func<ContentPack, RaceSetup, RaceSetup>? Give = null,
	IReadOnlyList<string>? Required = null)
{
	/// <summary>The change lives in a skill: the racer enters with it.</summary>
	public static EntryTrialPlan Skill(string key, RaceRules rules) =>
		new("skill:" + key, rules with { Skills = true }, (pack, s) =>
			GiveFirst(s, e => e with
			{
				// Override the whole list rather than appending: the racer
				// may enter with no skill, and a grader without one grades
				// the race instead of the candidate. Empty (not null) when
				// the key is unknown resolves to no skills at all.
				Skills = pack.Skills.ContainsKey(key) ? new[] { key } : Array.Empty<string>(),
			}));

	/// <summary>The change lives in an item: the racer carries it.</summary>
	public static EntryTrialPlan Item(string key, RaceRules rules) =>
		new("item:" + key, rules with { HeldItems = true }, (pack, s) =>
			GiveFirst(s, e => e with
			{
				// Held only if the pack actually has it; otherwise the racer
				// holds no item, which grades the race instead of the candidate.
				Item = pack.Items.Any(i => i.Key == key) ? key : null,
			}));

	/// <summary>The change lives in a move: the racer knows it.</summary>
	public static EntryTrialPlan Move(string key, RaceRules rules)
	{
		// A racer that already knows the move is left as it is, so the move never appears twice.
		// Otherwise at most the first three existing moves are kept and the new one is appended,
		// giving four or fewer: a racer with five moves ends with its first three plus the
		// candidate. A null move list counts as empty, so the racer then knows only the candidate.
		EntryTrialPlan plan = new("move:" + key, rules with { Moves = true },
			(_, s) => GiveFirst(s, e => e.Moves is not null && e.Moves.Contains(key)
				? e
				: e with { Moves = (e.Moves ?? Array.Empty<string>()).Take(3).Append(key).ToArray() }))
		{
			// Read from the pack when the trial is built: every learnset key whose list contains
			// the move. When no learnset has it the list is empty, not null, so the encoder is
			// told that no species can carry the move.
			RequiredFrom = pack => pack.Learnsets
				.Where(kv => kv.Value.Contains(key)).Select(kv => kv.Key).ToList(),
		};
		return plan;
	}

	/// <summary>The change lives in an ability.</summary>
	public static EntryTrialPlan Ability(string key, RaceRules rules) =>
		new("ability:" + key, rules, (_, s) =>
			GiveFirst(s, e => e with { Ability = key }))
		{
			// A fixed single-ability species has no legal encoding for another
			// ability, so the perturbation can never land. Tell the encoder
			// which species can carry it.
			RequiredFrom = pack => pack.Species
				.Where(s => s.Abilities.Any(a => a.Key == key))
				.Select(s => s.Key)
				.ToList(),
		};

	/// <summary>The species whose legality the change needs, read from the pack.</summary>
	public Func<ContentPack, IReadOnlyList<string>>? RequiredFrom { get; init; }

	/// <summary>Gives the change to the first entrant.</summary>
	private static RaceSetup GiveFirst(RaceSetup s, Func<RaceEntry, RaceEntry> change) =>
		s with { Entries = s.Entries.Select((e, i) => i == 0 ? change(e) : e).ToArray() };
}
