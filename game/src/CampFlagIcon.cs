using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Draws the races pennant icon in the ink colour, centred and sized to fit
/// the control. The control ignores mouse input.
/// </summary>
public partial class CampFlagIcon : Control
{
	public Color Ink = Colors.Black;

	public override void _Ready()
		=> MouseFilter = MouseFilterEnum.Ignore;

	public override void _Draw()
		=> CampIcons.Draw(this, CampIcon.Races, Size / 2, Mathf.Min(Size.X, Size.Y), Ink, Colors.White);
}
