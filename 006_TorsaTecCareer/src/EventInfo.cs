/*
 * Records that hold event data for System.Text.Json: an event with its trigger conditions,
 * speaker, choices and optional evolve, version and catch parts. A choice inherits every outcome
 * field, so it can state one effect inline or list weighted Outcomes, and Each turns both forms
 * into one list. JsonIgnore keeps Teaches and the computed Each, IsVersion and Pick out of
 * serialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public record EventOutcomeInfo
{
	public int		Chance { get; init; }
	public StatBlock	Stats { get; init; }
	public int		All { get; init; }
	public int		Energy { get; init; }
	public int		Mood { get; init; }
	public int		SkillPoints { get; init; }
	public int		Bond { get; init; }
	public int		BondAll { get; init; }
	public int		Hint { get; init; }
	public int		Exp { get; init; }
	public int		Friendship { get; init; }
	public string[]	Add { get; init; }
	public string[]	Cure { get; init; }
	public string	Text { get; init; }
	public string	Style { get; init; }
}

/// <summary>
/// A choice is itself an outcome, so its inherited fields hold the effect when Outcomes is null or
/// empty.
/// </summary>
public record EventChoiceInfo : EventOutcomeInfo
{
	public string		  Label { get; init; } = "";
	public EventOutcomeInfo[] Outcomes { get; init; }
	public bool		  Bag { get; init; }
	public bool		  Evolves { get; init; }
	public string		  Into { get; init; }
	public bool		  Stays { get; init; }
	[JsonIgnore]
	public string		  Teaches { get; init; }

	[JsonIgnore]
	public IReadOnlyList<EventOutcomeInfo> Each
	{
		get
		{
			// A non-empty Outcomes array wins, and the choice's own inherited effect fields are
			// then ignored.
			if (Outcomes is { Length: > 0 } outcomes)
				return outcomes;

			// Otherwise the inline fields become one outcome with Chance 100, leaving out Label,
			// Bag, Evolves, Into, Stays and Teaches; a choice with Energy 10 and no Outcomes
			// yields one outcome of Chance 100, Energy 10.
			return [new EventOutcomeInfo
			{
				Chance = 100,
				Stats = Stats,
				All = All,
				Energy = Energy,
				Mood = Mood,
				SkillPoints = SkillPoints,
				Bond = Bond,
				BondAll = BondAll,
				Hint = Hint,
				Exp = Exp,
				Friendship = Friendship,
				Add = Add,
				Cure = Cure,
				Text = Text,
				Style = Style
			}];
		}
	}
}

public sealed record EventEvolveInfo : EventChoiceInfo
{
	public int			FromTurn { get; init; }
	public string			Title { get; init; }
	public EventChoiceInfo[]	Choices { get; init; }

	/// <summary>
	/// True whenever Choices is non-null, even for an empty array.
	/// </summary>
	[JsonIgnore]
	public bool IsVersion => Choices is not null;
}

public sealed record EventCatchInfo
{
	/// <summary>
	/// Chance is 100 when the JSON omits it.
	/// </summary>
	public int	Chance	{ get; init; } = 100;
	public string	Species	{ get; init; }
	public string	Pool	{ get; init; }
	public bool	Egg	{ get; init; }
	public int	Level	{ get; init; }
	public string	Text	{ get; init; }
}

/// <summary>One entry of events.json: when it may fire, who speaks, and its choices.</summary>
public sealed record EventInfo
{
	public string			Key { get; init; } = "";
	public string			Kind { get; init; }
	public string			Title { get; init; }
	public string			Text { get; init; }
	public string			Speaker { get; init; }
	public string			SpeakerName { get; init; }
	public string			Stranger { get; init; }
	public int			Weight { get; init; }
	public int?			Max { get; init; }
	public int?			Cooldown { get; init; }
	public bool			Once { get; init; }
	public int			MinTurn { get; init; }
	public int			MaxTurn { get; init; }
	public int			MinPlacing { get; init; }
	public int			MaxPlacing { get; init; }
	public bool			Failed { get; init; }
	public bool			Hints { get; init; }
	public int			BondLevel { get; init; }
	public int			Gauge { get; init; }
	public int?			StoryChoice { get; init; }
	public string[]			After { get; init; }
	public string[]			Needs { get; init; }
	public string[]			Without { get; init; }
	public string[]			Types { get; init; }
	/// <summary>
	/// Choices is an empty array, not null, when the JSON omits the key.
	/// </summary>
	public EventChoiceInfo[]	Choices { get; init; } = [];
	public EventEvolveInfo		Evolve { get; init; }
	public EventEvolveInfo		Version { get; init; }
	public EventInfo		Evolving { get; init; }
	public EventCatchInfo		Catch { get; init; }

	/// <summary>The weight a draw picks this event by.</summary>
	[JsonIgnore] public int Pick => Weight;
}
