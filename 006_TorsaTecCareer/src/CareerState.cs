/*
 * Holds the bond growth rule, the record of one partner's growth and the mutable state of a career
 * as it is saved to JSON. The properties marked JsonIgnore are worked out from other values when
 * read and are never written to a save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

public sealed record BondGrowthRules(int Career = 0, int EveryGoal = 0)
{
	public static readonly BondGrowthRules None = new(0, 0);
	/// <summary>
	/// With Career 1 and EveryGoal 2, a completed run that cleared 5 of 5 goals grows by 2,
	/// clearing 4 of 5 grows by 1, and passing over as false gives 0.
	/// </summary>
	public int For(CareerResult result, bool over = true) =>
		over ? (result.Completed && result.GoalsCleared >= result.Goals ? EveryGoal : Career) : 0;
}

public sealed record BondGrowth(int Entry, string Species, int From, int To, int Top)
{
	/// <summary>
	/// This value and AtTop are derived from the stored numbers, so they are left out of the JSON.
	/// </summary>
	[JsonIgnore] public bool Grew => To > From;
	[JsonIgnore] public bool AtTop => To >= Top;
}

/// <summary>
/// The career's mutable state: what a save stores beside the start and the choices.
/// Mutate only through CareerRun.
/// </summary>
public sealed class CareerState
{
	public int Turn { get; set; } = 1;
	public string Species { get; set; } = "";
	/// <summary>
	/// StatBlock reads indexes 0 to 4, so this array needs at least five values.
	/// </summary>
	public int[] Stats { get; set; } = new int[5];
	public int Level { get; set; } = 1;
	public int Exp { get; set; }
	public int Energy { get; set; }
	public int EnergyMax { get; set; }
	public TorsaTec.Sim.Mood Mood { get; set; }
	public int SkillPoints { get; set; }
	public string[] Skills { get; set; } = [];
	public Dictionary<string, int> SkillHints { get; set; } = new();
	public int Fans { get; set; }
	public int Friendship { get; set; }
	public int RaceStreak { get; set; }
	public int[] Bonds { get; set; } = [];
	public int[] FacilityUses { get; set; } = [];
	/// <summary>
	/// This property and the others below it with no initial value start as null in a new state.
	/// </summary>
	public string[] PartnerForms { get; set; }
	public RaceRecord[] Races { get; set; } = [];
	public EventRecord[] Events { get; set; } = [];
	public string[] Conditions { get; set; } = [];
	public EvolutionRecord[] Evolutions { get; set; } = [];
	public Dictionary<string, int> Items { get; set; } = new();
	public Dictionary<string, int> Balls { get; set; } = new();
	public Dictionary<string, int> Friends { get; set; } = new();
	public Dictionary<string, int> HeldItems { get; set; } = new();
	public WildSighting[] Sightings { get; set; } = [];
	public WildVisit[] Visits { get; set; } = [];
	public WildCatch[] Catches { get; set; } = [];
	public WildFind[] Finds { get; set; } = [];
	public string[] Moves { get; set; }
	public string[] Equipped { get; set; }
	public HatchRecord Hatched { get; set; }
	public int EggSteps { get; set; }
	public TitleRecord[] Titles { get; set; }
	public CoachVisitRecord[] CoachVisits { get; set; }
	public SignatureCheck[] SignatureChecks { get; set; }
	public Dictionary<string, AptitudeSteps> Steps { get; set; }
	public string Ended { get; set; }

	/// <summary>
	/// A new StatBlock is built from the current Stats array on each read.
	/// </summary>
	[JsonIgnore] public TorsaTec.Sim.StatBlock StatBlock => new(Stats[0], Stats[1], Stats[2], Stats[3], Stats[4]);
	[JsonIgnore] public int StatTotal => Stats.Sum();
}
