/*
 * Shows a species' battle sprite wearing a given skin, advancing the animation clock each frame
 * only while the control is visible and has a sprite. Drawing scales the sprite by the largest
 * whole factor that fits and centres it on whole pixels.
 */
using System.Linq;
using Godot;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

/// <summary>
/// The battle sprite with the skin painted, animated and scaled up by whole
/// steps so the pixels stay crisp.
/// </summary>
public partial class SkinBattlePreview : Control
{
    private BattleSprite? _sprite;
    private double        _time;

    public SkinBattlePreview()
    {
        MouseFilter   = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
    }

    public void Show(Species species, Skin skin)
    {
        _sprite = BattleSprite.Load(species.Id, skin: skin);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // While hidden the clock stops, so the animation resumes from where it paused rather than
        // jumping ahead.
        if (_sprite is null || !IsVisibleInTree()) return;
        _time += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_sprite is null) return;
        // For example, a 200x150 control and a 64x48 sprite give min(3.125, 3.125), floored to 3.
        // A control smaller than the sprite floors to 0, and Max raises that to 1, so the sprite
        // overflows instead of vanishing.
        float scale  = Mathf.Max(1, Mathf.Floor(Mathf.Min(Size.X / _sprite.Size.X, Size.Y / _sprite.Size.Y)));
        Vector2 pos  = ((Size - (Vector2)_sprite.Size * scale) / 2).Floor();
        DrawSetTransform(pos, 0, new Vector2(scale, scale));
        // The frame index runs at 12 frames per second, so 0.5 seconds in gives frame 6.
        _sprite.Draw(this, (int)(_time * 12), Vector2.Zero, Colors.White, false, 0, int.MaxValue, false);
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }
}
