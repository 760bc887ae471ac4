using Godot;

namespace TorsaTec.Game.Designer;

/// Plays a character animation from SpriteSets and draws the current frame,
/// nearest-filtered and scaled up for readability.
public partial class SpritePreview : Control
{
    /// How much each sprite pixel grows. Whole numbers keep the pixels square.
    public float Zoom { get; set; } = 3;

    private SpriteSet _set;
    private SpriteAnim _anim;
    private double _ticks;
    private int _row = 2;

    /// Which sheet row to draw. Setting it redraws straight away.
    public int Row
    {
        get => _row;
        set { _row = value; QueueRedraw(); }
    }

    public SpritePreview()
    {
        // Nearest filtering keeps the scaled pixels sharp instead of blurred.
        TextureFilter = TextureFilterEnum.Nearest;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// Loads the named sprite set and starts the given animation.
    public void SetSprite(string sprite, string anim)
    {
        _set = SpriteSet.Get(sprite);
        Play(anim);
    }

    /// Returns false if the sprite has no such animation; the preview then
    /// draws the static portrait.
    public bool Play(string anim)
    {
        _anim = _set?[anim];
        // Restarts from the first frame even when the same animation is played again.
        _ticks = 0;
        QueueRedraw();
        return _anim != null;
    }

    public bool Has(string anim) => _set?[anim] != null;

    public override void _Process(double delta)
    {
        // Hidden previews skip ticking, so the animation resumes where it stopped when shown
        // again.
        if (_anim == null || !IsVisibleInTree()) return;
        int was = _anim.FrameAt(_ticks);
        // Ticks count 60 per second, independent of frame rate; e.g. at 30 fps each call adds 2
        // ticks.
        _ticks += delta * 60;
        // Redraws only when the shown frame changes, not every process call.
        if (_anim.FrameAt(_ticks) != was) QueueRedraw();
    }

    public override void _Draw()
    {
        if (_anim == null)
        {
            // A null set and a missing animation both end here; with no portrait nothing is drawn.
            Texture2D portrait = _set?.Portrait;
            if (portrait != null)
                DrawTextureRect(portrait, CenteredRect(portrait.GetSize() * 2f),
                    false);
            return;
        }
        Rect2 cell = _anim.Region(_anim.FrameAt(_ticks), _row);
        DrawTextureRectRegion(_anim.Texture, CenteredRect(cell.Size * Zoom), cell);
    }

    private Rect2 CenteredRect(Vector2 size) =>
        new Rect2((Size - size) / 2, size);
}
