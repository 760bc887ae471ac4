/*
 * Declares five private enumerations nested in the partial terrain node, usable only within this
 * class's own partial declarations.
 */
using Godot;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Node3D
{
	private enum Band
	{
		/// <summary>
		/// Values count from zero in declaration order, so reordering changes their integer values.
		/// </summary>
		Plateau,
		Apron,
		Rim,
		BankFace,
		WallIn,
		Track,
		WallOut,
		Lip,
		Verge,
		NearFace,
		Flank,
	}

	private enum RuinKind
	{
		Column,
		Drum,
		Slab,
	}

	private enum Scene
	{
		Wall,
		Flat,
		Open,
		Framed,
		Enclosed,
		Valley,
		Shore,
		Headland,
	}

	private enum TownKind
	{
		House,
		Hut,
		Tent,
		Fence,
		Hedge,
	}

	private enum WildDoes
	{
		Watch,
		Flock,
		Hover,
		Hang,
		Swim,
		High,
	}
}
