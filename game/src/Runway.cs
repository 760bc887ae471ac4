using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A scrolling row of hurdles, and what lifts a mon over one: each hurdle raises a mon
/// by how close its centre is to it, and heights ease back to the grid once the run slows.
/// </summary>
public sealed class Runway
{
	public readonly List<float> Xs = new();             // each hurdle's x on camp-local axis
	public float Spacing = 520f;
	public float Reach = 78f;             // how far along its lane a mon still feels a hurdle rise under it
	public float Height = 62f;
	public float Pair;                    // when set, every other gap is this pair-gap instead
	private readonly Dictionary<CampMon, bool> _air = new();

	public void Fill(float from, int n)
	{
		Xs.Clear();
		float x = from;
		_count = 0;
		while (_count < n)
		{
			Xs.Add(x);
			x += Gap(_count);
			_count++;
		}
	}

	/// <summary>
	/// Gap after hurdle index `after`; with Pair set, even indices take the pair gap, so hurdles
	/// come in close twos.
	/// </summary>
	private float Gap(int after) => Pair > 0f && after % 2 == 0 ? Pair : Spacing;

	public void Step(float dx)
	{
		for (int i = 0; i < Xs.Count; i++) Xs[i] -= dx;
		if (Xs.Count > 0 && Xs[0] < -200f)
		{
			Xs.RemoveAt(0);
			// The new hurdle extends the row from the last one, using the gap pattern of the
			// running count so pairing survives recycling.
			Xs.Add(Xs[^1] + Gap(_count - 1));
			_count++;
		}
	}

	public void Hop(IEnumerable<CampMon> mons, float run, float dt)
	{
		foreach (CampMon m in mons)
		{
			float lift = 0f;
			if (run > 0.25f)
				foreach (float x in Xs)
				{
					float d = Mathf.Abs(x - m.Position.X);
					// Parabolic rise: full Height directly over a hurdle, zero at Reach; with
					// Reach 78, a mon 39 off rises three quarters of Height.
					if (d < Reach) lift = Mathf.Max(lift, Height * (1f - d * d / (Reach * Reach)));
				}
			// The 4 px threshold keeps shallow edge lifts from firing take-off and land events.
			bool airborne = lift > 4f;
			bool was = _air.GetValueOrDefault(m);
			if (airborne && !was) TakeOff?.Invoke(m);
			else if (was && !airborne) Land?.Invoke(m);
			_air[m] = airborne;
			// Above run 0.25 the lift tracks the hurdles exactly; below it, heights settle to zero
			// at 300 px per second.
			m.Lift = StagePixels.Grid(run > 0.25f ? lift : Mathf.MoveToward(m.Lift, 0f, dt * 300f));
		}
	}

	public System.Action<CampMon> TakeOff, Land;
	private int _count;
}
