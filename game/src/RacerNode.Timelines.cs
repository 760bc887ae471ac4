/*
 * Holds the per-racer timelines and visual state for RacerNode. Most public lists store records
 * stamped with a time T, and many also carry an Until or End time, so each entry marks either an
 * instant or an interval. All list fields are readonly, so the list objects stay fixed for the
 * node's lifetime while their entries can still be added or removed. The private scalars and lists
 * hold drawing state with fixed starting values.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RacerNode : Node2D
{
	/// <summary>
	/// Readonly only stops this field from pointing at a different list, so any holder of the
	/// reference sees the same entries as they change.
	/// </summary>
	public readonly List<double> AbilityTimes = new();
	public readonly List<(double T, string Content, bool Star)> Signatures = new();
	/// <summary>
	/// Unlike Signatures, each entry pairs a start T with an Until end, so it describes an interval
	/// rather than an instant.
	/// </summary>
	public readonly List<(double T, double Until, string Content, bool Star)> SignatureSpells = new();

	public readonly List<MoveUse> Moves = new();

	public readonly List<(double T, string Type)> Hits = new();

	public readonly List<(double T, string Thing, Outcome Out, RacerNode Foe)> Shrugs = new();

	public readonly List<(double Born, MoveInfo What)> Hazards = new();

	public readonly List<(double T, double Until, FieldObstacle What)> Stuck = new();

	public readonly List<(double T, FieldObstacle What, int SimLane)> Passes = new();

	public readonly List<(double T, double Until, RacerStatus Status)> Statuses = new();

	public readonly List<(double T, bool Boost)> StatChanges = new();

	public readonly List<(double T, double Until)> FiredUp = new();

	public readonly List<(double T, double Until)> Spurts = new();

	public readonly List<(double T, double Until)> Glides = new();

	public readonly List<(double T, string Power)> Powers = new();

	/// <summary>
	/// Starts as an empty array instead of null, so enumerating it before assignment yields no
	/// rectangles.
	/// </summary>
	public IReadOnlyList<Rect2> TrackLabels = Array.Empty<Rect2>();

	public float RoundShadow = 1f;

	private bool _shadow = true;
	/// <summary>
	/// _facing starts at 2, and _heading starts as the unit vector (1, 0).
	/// </summary>
	private int _facing = 2;
	private Vector2 _heading = Vector2.Right;

	/// <summary>
	/// These markers start at -1, while the two scale fields start at 1f.
	/// </summary>
	private float _flare = -1;
	private float _signatureScale = 1f;
	private float _spellScale = 1f;
	private float _fired = -1, _spurt = -1;

	private double _cheerAt = -1;

	public readonly List<(double At, RacerNode A, Color Collar, bool Clash)> Duels = new();

	public double FinishedAt = -1;
	public int Place = -1;

	public readonly List<(double T, string Item)> ItemMoments = new();

	public readonly List<(double T, double Until)> Balloons = new();
	private float _pop = -1f;

	public readonly List<(double T, double Until)> Boxed = new();
	public readonly List<double> Shocks = new();

	private float _angry = -1f;
	private float _shock = -1f;
	private float _gap = -1f;

	private float _passiveAge = -1f;

	/// <summary>
	/// Starts empty rather than null, so a loop over it does nothing until canvases are assigned.
	/// </summary>
	private PixelCanvas[] _canvases = Array.Empty<PixelCanvas>();

	public readonly List<double> Plans = new();
	private float _plan = -1f;

	public readonly List<SignatureCast> Casts = new();
	/// <summary>
	/// Private, so only RacerNode's own code can change these cast-related lists.
	/// </summary>
	private readonly List<(double Start, double Until, SignatureCast Cast, Own Own)> _castRows = new();
	private readonly List<(double Age, double W, SignatureCast Cast, RacerNode Target)> _caught = new();
	private readonly List<(double T, SignatureCast Cast, RacerNode Target)> _waves = new();

	public readonly List<(double T, SkillInfo What)> SkillUses = new();

	public readonly List<(double T, double Until)> Slowed = new();

	private double _strideClock = -1;

	private Vector2 _motion = Vector2.Right;
	private Vector2 _screenMotion = Vector2.Right;

	public readonly List<(double Start, double End, MoveInfo Move, Hazard Hazard)> Traverses = new();

	public readonly List<double> Overtakes = new();

	public readonly List<double> Gaps = new();
	private readonly List<(double T, Vector2 P, float H, float V, float Age, string Effect, float Off, Vector2 O, int K)> _motes = new();
	private readonly List<(double T, Vector2 P, float H, float V, Kick Kind, Color Tint, float Off, Vector2 Dir)> _strides = new();

	/// <summary>
	/// The body is empty, so every field gets its starting value from its own initializer.
	/// </summary>
	public RacerNode()
	{
	}
}
