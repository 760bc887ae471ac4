using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Measurement hook: each F9 press hands CareerMeasure.Still a numbered "key-N" marker; F10 quits the game.
/// </summary>
public partial class CareerMeasureKey : Node
{
    private int _count;
    public override void _Input(InputEvent e)
    {
        // Echo repeats are skipped so holding the key records one marker; pre-increment makes the
        // first marker key-1.
        if (e is InputEventKey k && k.Pressed && !k.Echo && (long)k.Keycode == 4194340L) CareerMeasure.Still(this, $"key-{++_count}");
        // Held-key repeats are ignored here too; the quit exit code is 0.
        if (e is InputEventKey q && q.Pressed && !q.Echo && (long)q.Keycode == 4194341L) GetTree().Quit(0);
    }
}
