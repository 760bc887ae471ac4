/*
 * Lays out the visible child controls side by side in equal-width slots and picks one card size
 * that all of them share. The size is scaled from 240 by 340, and the Sized event is raised only
 * when the size changes.
 */
using System;
using System.Linq;
using Godot;

namespace TorsaTec.Game
{
	/// <summary>Horizontal row of party cards, scaled with a cap.</summary>
	public partial class CareerCardRow : Container
	{
		public int Gap = 12;
		public int Under = 70;
		public int MinHeight = 120;
		public Vector2 CardSize { get; private set; } = new(240, 340);
		public event Action<Vector2> Sized;

		public override Vector2 _GetMinimumSize() => new(0, MinHeight);
		public override void _Notification(int what)
		{
			if (what != NotificationSortChildren) return;
			var children = GetChildren(false).OfType<Control>().Where(c => c.Visible).ToList();
			if (children.Count == 0) return;
			int n = children.Count;
			float per = (Size.X - Gap * (n - 1)) / n;
			// The scale must fit both the slot width and the height left after Under, clamped to
			// 0.3–1. For example, a height of 240 with Under 70 gives 0.5, so cards are 120 by 170
			// when the slots are wide enough.
			float s = Math.Clamp(Math.Min(per / 240f, (Size.Y - Under) / 340f), 0.3f, 1f);
			var size = new Vector2(Mathf.Floor(240f * s), Mathf.Floor(340f * s));
			if (size != CardSize) { CardSize = size; Sized?.Invoke(size); }
			float top = Mathf.Floor(Math.Max(0f, (Size.Y - size.Y - Under) / 2f));
			// Each slot spans the full per width rather than the card width, with Under added
			// below the card.
			for (int i = 0; i < n; i++) FitChildInRect(children[i], new Rect2(i * (per + Gap), top, per, size.Y + Under));
		}
	}
}
