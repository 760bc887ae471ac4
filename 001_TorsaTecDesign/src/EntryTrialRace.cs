namespace TorsaTec.Design;

/// <summary>
/// One race of a build trial: where the signed student finished before and after the
/// change. A lower place is better; the train-time grade reads it.
/// </summary>
public sealed record EntryTrialRace(
	string Course,
	ulong Seed,
	(int Lane, int Before, int After)[] Places,
	int AllBefore,
	int AllAfter,
	int HolderBefore,
	int HolderAfter);
