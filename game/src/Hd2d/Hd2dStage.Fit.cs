/*
 * Fits a camera rig to a pack of racers so that their projected positions sit in the open parts of
 * the screen, clear of a standings panel on the left and a feed panel on the right. FitPack sets
 * the camera's rotation and lens and then fits ever shorter leading slices of the racer list until
 * one fits. TryFit may run a second fit that lets racers sit above the feed and keeps whichever
 * fit needs less pull. FitTo moves the shared _camera on every pass, so the camera ends wherever
 * the last fit left it.
 */
namespace TorsaTec.Game.Hd2d;

using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Frames the field from screen-centre targets while the course bows on screen.
/// </summary>
public sealed partial class Hd2dStage : Node3D
{
	private struct Screen
	{
		public Vector2 aim;
		public Rect2   standings;
		public Rect2   feed;
		public Vector2 view;
		public Vector2 open;
		public Vector2 centre;
		public float   ground;
	}

	/// <summary>
	/// Kept is the number of leading racers that were framed. If no slice of two or more fits, only
	/// the first racer is fitted. With no racers, n is 0 and the fit returns a zero offset and a
	/// pull of 1.
	/// </summary>
	private (Vector3 Offset, float Pull, int Kept) FitPack(Rig rig, IReadOnlyList<Vector3> racers, float limit, ref Screen screen)
	{
		this._camera.Rotation = rig.Rotation;
		this._camera.Fov      = rig.Lens;
		var  offset           = Vector3.Zero;
		var  pull             = 1f;
		var  n                = racers.Count;
		for (; n > 1; n--)
		{
			if (this.TryFit(rig, racers, n, limit, out offset, out pull, ref screen))
				break;
		}

		if (n <= 1)
			this.TryFit(rig, racers, Mathf.Min(1, racers.Count), limit, out offset, out pull, ref screen);
		return (offset, pull, n);
	}

	private bool TryFit(Rig rig, IReadOnlyList<Vector3> pack, int n, float limit, out Vector3 offset, out float pull, ref Screen screen)
	{
		var ok = this.FitTo(rig, pack, n, limit, false, out offset, out pull, ref screen);
		// The second fit runs only when AboveFeed is set and the first fit either failed or had to
		// pull the camera back.
		if (!AboveFeed || (ok && pull <= 1f))
			return ok;
		if (!this.FitTo(rig, pack, n, limit, true, out var over, out var overPull, ref screen) || (ok && overPull >= pull))
			return ok;
		(offset, pull) = (over, overPull);
		return true;
	}

	private bool FitTo(Rig rig, IReadOnlyList<Vector3> pack, int n, float limit, bool above, out Vector3 offset, out float pull, ref Screen screen)
	{
		offset = Vector3.Zero;
		pull   = 1f;
		if (n == 0)
			return true;
		var  c     = Vector3.Zero;
		var  top   = float.MinValue;
		var  low   = float.MaxValue;
		for (var i = 0; i < n; i++)
		{
			c   += pack[i];
			top =  Mathf.Max(top, pack[i].Y);
			low =  Mathf.Min(low, pack[i].Y);
		}

		c /= n;

		// An explicit limit caps the pull. Otherwise a pack whose heights differ by more than 3
		// units is capped at 2, and any other pack at MaxPullBack.
		var most = limit > 0f ? limit : top - low > 3f ? 2f : MaxPullBack;
		var half = Mathf.Tan(Mathf.DegToRad(rig.Lens / 2f));
		var ok   = true;
		// Each projection depends on the offset from the previous pass, so the fit repeats a fixed
		// eight times to settle.
		for (var pass = 0; pass < 8; pass++)
		{
			this._camera.Position = rig.Look + offset + rig.Back * rig.Distance * pull;
			var ap = screen.aim - this._camera.UnprojectPosition(c);
			if (screen.standings.Size.X > 0f)
			{
				var front  = float.MinValue;
				var back   = float.MaxValue;
				var floor = float.MinValue;
				var ceiling = float.MaxValue;
				var left    = float.MaxValue;
				var right   = float.MinValue;
				var bottom  = float.MaxValue;
				var high    = float.MinValue;
				for (var i = 0; i < n; i++)
				{
					var at = this._camera.UnprojectPosition(pack[i]);
					var hi = at.Y - RoomAbove;
					var lo = at.Y + 34f;
					// A racer's band runs from RoomAbove pixels above its point to 34 below it.
					// Only a racer whose band overlaps the standings rows is pushed right of that
					// panel.
					var fend = (lo > screen.standings.Position.Y && hi < screen.standings.End.Y
					          ? screen.standings.End.X
					          : 0f) + 8f;
					var fedge = (!above && lo > screen.feed.Position.Y && hi < screen.feed.End.Y ? screen.feed.Position.X : screen.view.X) - 8f;
					// The allowed horizontal shift lies between front, the smallest shift that
					// clears every left edge, and back, the largest shift that stays inside every
					// right edge.
					front   = Mathf.Max(front, fend - (at.X - RoomBehind));
					back    = Mathf.Min(back, fedge - (at.X + RoomAhead));
					floor   = Mathf.Max(floor, screen.open.X + 8f - hi);
					ceiling = Mathf.Min(ceiling, (above ? Mathf.Min(screen.open.Y, screen.feed.Position.Y) : screen.open.Y) - 8f - lo);
					left    = Mathf.Min(left, at.X);
					right   = Mathf.Max(right, at.X);
					bottom  = Mathf.Min(bottom, at.Y);
					high    = Mathf.Max(high, at.Y);
				}

				// This shift centres the pack's padded extent in the strip between the panels,
				// then moves it by Aside times the strip's width.
				var heart = ((screen.standings.End.X + 8f) + (screen.view.X - 8f)) / 2f + Aside * (screen.view.X - 8f - screen.standings.End.X - 8f) - ((left - RoomBehind) + (right + RoomAhead)) / 2f;
				ap.X = front <= back ? Mathf.Clamp(heart, front, back) : (front + back) / 2f;
				ap.Y = floor <= ceiling ? Mathf.Clamp(ap.Y, floor, ceiling) : (floor + ceiling) / 2f;
				// A single racer always counts as fitted. Larger packs may overflow by up to 2
				// pixels on each axis.
				ok   = n == 1 || (front <= back + 2f && floor <= ceiling + 2f);
				var widen = Mathf.Max(Widen(front - back, right - left, most),
				                      Widen(floor - ceiling, high - bottom, most));
				if (widen > 1f)
					pull = Mathf.Min(most, pull * Mathf.Min(widen, 1.25f));
			}

			// Depth along the view axis times twice the half-lens tangent gives the visible
			// height, which is then divided by the height in pixels. For example, depth 10,
			// tangent 0.5 and height 1000 give 0.01 units per pixel.
			var unitsPerPixel = 2f * (c - this._camera.Position).Dot(-rig.Back) * half / screen.view.Y;
			offset += rig.Right * (-ap.X * unitsPerPixel) + rig.Up * (ap.Y * unitsPerPixel);
		}

		return ok;
	}

	/// <summary>
	/// For example, an overflow of 20 pixels across a spread of 100 widens by 100/80, which is
	/// 1.25. A spread no larger than the overflow asks for the full cap.
	/// </summary>
	private static float Widen(float over, float spread, float most) => over <= 0f ? 1f : spread > over ? spread / (spread - over) : most;

	/// <summary>
	/// The span is given as fractions of the view height. Racers behind the camera are skipped, so
	/// with none visible top stays above low and a fixed span around the ground line is used
	/// instead.
	/// </summary>
	private (float Top, float Foot) BodySpan(IReadOnlyList<Vector3> racers, int n, ref Screen screen)
	{
		var   top  = float.MaxValue;
		var   low  = float.MinValue;
		for (var i = 0; i < n; i++)
		{
			if (this._camera.IsPositionBehind(racers[i]))
				continue;
			var flat = Hd2dCurve.Unwarp(racers[i] - Vector3.Up);
			var foot = this._camera.UnprojectPosition(racers[i]).Y / screen.view.Y;
			var headY = this._camera.UnprojectPosition(Hd2dCurve.Warp(new Vector3(flat.X, flat.Y + 30f * U, 0f))).Y / screen.view.Y;
			var nearY = this._camera.UnprojectPosition(Hd2dCurve.Warp(new Vector3(flat.X, flat.Y, 11f))).Y / screen.view.Y;
			top = Mathf.Min(top, Mathf.Min(headY, foot - 0.12f));
			low = Mathf.Max(low, Mathf.Max(nearY, foot + 0.06f));
		}

		if (top > low)
		{
			top = this.Project(new Vector2(screen.centre.X, screen.ground - 30f), 0f).Y  / screen.view.Y;
			low = this.Project(new Vector2(screen.centre.X, screen.ground + 264f), 11f).Y / screen.view.Y;
		}

		return (top, low);
	}

	/// <summary>
	/// The path starts 0.3 above from, moves linearly by velocity and drops by 9u².
	/// </summary>
	private static Vector3 Arc(float u, Vector3 from, Vector3 velocity) => Bent(from.X + velocity.X * u, from.Y + 0.3f + velocity.Y * u - 9f * u * u, from.Z + velocity.Z * u);

	/// <summary>One look at a horse pack: the point to look at, how close the camera has come, and how much lens the bodies want (a wider lens spreads this group without pulling back).</summary>
	public readonly record struct Framing(Vector2 Centre, float Zoom, float Yaw, float Tilt, float Near, float PullLimit, IReadOnlyList<Vector3> Pack, float Lens = Fov);

	private readonly record struct Rig(
		Vector3 Look, Vector3 Back, Vector3 Up, Vector3 Right,
		float Distance, Vector3 Rotation, float Lens);

	public readonly record struct Moment(Vector3 Moved, IReadOnlyList<(Vector3 Position, Vector3 Look)> Racers);

	/// <summary>A full grade setting: the sky, the light and the tone, carried together so each turn is one swap.</summary>
	public readonly partial record struct FilmTurn(float Stars, float Cover, float SunSize, float Haze, Vector3 Lift, Vector3 Gain, float Sat, float Shade = 1f);
}
