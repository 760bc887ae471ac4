using Godot;

namespace TorsaTec.Game
{
	public partial class CareerScreen : Control
	{
	}
}
