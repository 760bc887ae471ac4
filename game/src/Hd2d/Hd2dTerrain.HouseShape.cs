using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Node3D
{
	// A house's footprint, eaves and ridge, with its door, windows and openings.
	private sealed partial record HouseShape(int W, int D, int E, int T, int Run, int Slope, int End, int Door, int[] Windows, List<(int, int, int, int, int)> Openings)
	{
		/// <summary>
		/// Height from eaves to ridge, so it is negative when T is below E; e.g. E 6 and T 10 give
		/// a rise of 4.
		/// </summary>
		public int Rise => T - E;
		/// <summary>
		/// Walls stand four above the eaves, so E 6 gives a wall of 10.
		/// </summary>
		public int Wall => E + 4;
	}

	// Colours for a bend: the two kerb stripes, the board and its arrow.
	private readonly record struct TurnStyle(Color KerbA, Color KerbB, Color Board, Color Arrow, bool Logs = false);

	// One wild creature beside the course and what it is doing.
	private sealed class WildOne
	{
		public required Sprite3D Node;
		public required SpriteAnim Anim;
		public SpriteAnim? Moving;
		public required WildDoes Does;
		public required Vector3 Home;
		public Vector3 Away;
		public required float Phase;
		public required float X0;
		public required float X1;
		public int Facing;
		public int Glance;
		public MeshInstance3D? Shadow;
		public MeshInstance3D? Thread;
		public bool Ducks;
		public float Dip;
		public Vector3 From;
		public Vector3 Way;
		public float Floor;
		public float Alt;
		public float Span;
		public float Reach;
		public float CapFrom;
		public float CapTo;
		/// <summary>
		/// NaN marks a time not yet recorded; any comparison against it is false until a real value
		/// is set.
		/// </summary>
		public double Last = double.NaN;
		public double Since = double.NaN;
	}
}
