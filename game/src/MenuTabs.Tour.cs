using Godot;

namespace TorsaTec.Game
{
    public partial class MenuTabs : Control
    {
        /// <summary>In-canvas centre of a tab, where the tour hands on a touch.</summary>
        public Vector2 TabCenter(int i) => TabScreenRect(i).GetCenter();
    }
}
