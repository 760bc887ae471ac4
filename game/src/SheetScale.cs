using Godot;

namespace TorsaTec.Game;

/// <summary>The floors one sheet wears on the device it is on: its text floor and its tap-target floor, worked out
/// from points and scaled to the canvas. A desktop window passes <see cref="Phone"/> false and meets the literal
/// sizes untouched.</summary>
public readonly record struct SheetScale(bool Phone, int TextFloor, int TapFloor, Vector2 Canvas, float Px = 1f)
{
	/// <summary>A window whose shorter side is below this many points is treated as a phone.</summary>
	public const float PhoneBelowPoints = 600f;
	/// <summary>The text floor, in points.</summary>
	public const float TextPoints = 11f;
	/// <summary>The tap-target floor, in points.</summary>
	public const float TapPoints = 44f;

	/// <summary>A canvas at least one and a quarter times as wide as it is tall.</summary>
	public bool Wide => Canvas.X >= 1.25f * Canvas.Y;

	/// <summary>The scale told in points: a canvas that is not wide gets the floors in points and its size divided
	/// by <see cref="Px"/>; a wide one stays as it is.</summary>
	public SheetScale InPoints() => Wide ? this : new(Phone, Phone ? (int)TextPoints : 0, Phone ? (int)TapPoints : 0, Canvas / Px, Px);

	/// <summary>The scale for the window that holds the node.</summary>
	public static SheetScale For(Node node) {
		var window = node.GetWindow();
		var canvas = node.GetViewport().GetVisibleRect().Size;
		var device = PhoneScreen.DevicePixels(window);
		var points = Mathf.Min(window.Size.X, window.Size.Y) / device;
		// A zero-size window never counts as a phone.
		var phone = points > 0f && points < PhoneBelowPoints;
		// Points per canvas unit; a zero-width canvas falls back to 1 rather than dividing by
		// zero. For example, a window 1170 wide, DevicePixels 3 and canvas 780 gives 0.5, so the
		// floors become 22 and 88.
		var px = canvas.X > 0f ? window.Size.X / device / canvas.X : 1f;
		// Text rounds but taps round up, so a tap target never drops below 44 points; Px is stored
		// inverted, as canvas units per point.
		return new(phone, phone ? (int)Mathf.Round(TextPoints / px) : 0, phone ? (int)Mathf.Ceil(TapPoints / px) : 0, canvas, 1f / px);
	}

	/// <summary>This size granted the text floor, or the literal when the system doesn't ask.</summary>
	public int T(int size) => Mathf.Max(size, TextFloor);

	/// <summary>This height granted the target floor, or the literal when the system doesn't ask.</summary>
	public int H(int height) => Mathf.Max(height, TapFloor);
}
