using TorsaTec.Sim;

namespace TorsaTec.Career;

#region view records

/// <summary>One support-card portrait in a support event's speaker strip.</summary>
public sealed record EventSpeaker(SpeakerKind Kind, string Species, string Name,
	 int Partner = -1)
{
	/// <summary>Marks the speaker as a rival.</summary>
	public bool Rival { get; init; }
	/// <summary>Marks the card as shiny.</summary>
	public bool Shiny { get; init; }
}

/// <summary>The outcome facts a story-event button shows, in one place.</summary>
public sealed record EventOutcomeView(int Chance, StatBlock Stats,
	 int Energy, int Mood, int SkillPoints, int Bond, int BondAll,
	 int Hint, string HintSkill, int Exp, int Friendship,
	 IReadOnlyList<string> Adds, IReadOnlyList<string> Cures,
	 string? Evolves, string Summary)
{
	/// <summary>The text item the pick acquires.</summary>
	public string? Item { get; init; }
	/// <summary>The text item's display name, passed beside the id.</summary>
	public string? ItemName { get; init; }

	/// <summary>The Evolve-Item text item the pick acquires.</summary>
	public string? ItemEvolves { get; init; }

	/// <summary>The chosen partner's own stat boost.</summary>
	public StatBlock CardStats { get; init; } = new StatBlock(0, 0, 0, 0, 0);
	/// <summary>The chosen partner's own energy change.</summary>
	public int CardEnergy { get; init; }
	/// <summary>The aptitude whose grade the pick moves, if any.</summary>
	public Apt? Style { get; init; }
	/// <summary>The aptitude grade before the move.</summary>
	public Grade StyleFrom { get; init; }
	/// <summary>The aptitude grade after the move.</summary>
	public Grade StyleTo { get; init; }

	/// <summary>The story seeds the pick sends.</summary>
	public IReadOnlyList<StoryHint> Story { get; init; } = ValueList<StoryHint>.Empty;
	/// <summary>Whether any pick seed is the gold style.</summary>
	public bool StoryGold => Story.Any(s => s.Gold);

	/// <summary>A partner's friend-Evolve: the species the card becomes.</summary>
	public string? PartnerEvolves { get; init; }
	/// <summary>A partner's stay-Evolve: the card stays and transforms.</summary>
	public bool PartnerStays { get; init; }
	/// <summary>The skill a partner teaches.</summary>
	public string? Teaches { get; init; }
	/// <summary>The taught skill's display name, passed beside the id.</summary>
	public string? TeachesName { get; init; }

	/// <summary>The chosen partner's own stat boost, for the upper stats
	///     panel beside the card portrait.</summary>
	public StatBlock PartnerBoost { get; init; } = new StatBlock(0, 0, 0, 0, 0);
}
#endregion
