using System;
using Godot;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The pen's walk-on: shows the body like the editor's body shot, with the skin's two effects on a node with no size and a shader and no race behind them. Zoom is the page's whole size knob (per breakpoint, from Godot); Row picks the animation row the paint was masked to.</summary>
public partial class SkinRacePreview : Control
{
    /// Moment flags for the next opening visits; expires after six seconds. The shot's own clock, off the page.
    public static void Try(string moment) => _trying = (moment, Time.GetTicksMsec() / 1000.0);
    private static (string Moment, double Then)? _trying;

    public static SkinMoments MomentsNow()
    {
        // With nothing tried, the moments are empty and the shot stays still.
        if (_trying is not var (moment, then)) return new SkinMoments();
        var ago = Time.GetTicksMsec() / 1000.0 - then;
        float shown = moment switch
        {
            "signature" => SkinMoments.Burst(ago, 0.15, 1.6, 0.8),
            "overtake" => SkinMoments.Burst(ago, 0.1, 0.6, 0.6),
            _ => SkinMoments.Spell(ago, 0, 3.5, 0.4, 0.6),
        };
        // The slot clears only when read after six seconds, so a moment tried while hidden can
        // still show on the next read.
        if (ago > 6) _trying = null;
        return SkinMoments.Only(moment, shown);
    }

    /// What the preview reacts to: the page hands its own (the race's food and prizes); without one, the pen's shot above and nothing else.
    public Func<SkinMoments>? Moments { get; set; }

    public int Zoom { get; set; } = 3;
    /// Which row the body walk plays: the paint's, so the mask stays on it.
    public int Row { get; set; } = 2;

    private readonly Control _body = new() { MouseFilter = MouseFilterEnum.Ignore, TextureFilter = TextureFilterEnum.Nearest };
    private readonly Control _over = new() { MouseFilter = MouseFilterEnum.Ignore, TextureFilter = TextureFilterEnum.Nearest };
    private SpriteSet? _set;
    private SpriteAnim? _anim;
    private SkinFx? _fx;
    private SkinParticles? _particles;
    private double _ticks;
    private double _time;
    /// <summary>
    /// Region of the current animation frame in the chosen row; only valid once Show has set _anim.
    /// </summary>
    private Rect2 Frame => _anim!.Region(_anim.FrameAt(_ticks), Row);
    /// <summary>
    /// Floored so the zoomed body lands on whole pixels and stays crisp.
    /// </summary>
    private Vector2 Corner => ((Size - Frame.Size * Zoom) / 2).Floor();

    public SkinRacePreview()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
        foreach (var layer in new[] { _body, _over })
        {
            layer.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(layer);
        }
        _body.Draw += DrawBody;
        _over.Draw += DrawOver;
    }

    /// The page hands it the Pokemon and the skin, and the skin's two effects turn on.
    public void Show(Species species, Skin? skin, bool shiny = false)
    {
        var low = species.Sprite + "/0000/0001";
        // The shiny folder is taken only for an unskinned body whose animation data exists;
        // otherwise the plain sprite is used.
        _set = SpriteSet.Get(skin == null && shiny && Godot.FileAccess.FileExists($"res://content/pokemon/sprites/{low}/AnimData.xml") ? low : species.Sprite, skin);
        _anim = _set.First("Walk", "Idle");
        var fx = _fx = SkinFx.For(skin, species.Sprite, "race");
        _body.Material = fx?.Material();
        // Particles at full rate here, unlike the portrait's half rate.
        _particles = fx is { Particles.Length: > 0 } ? new SkinParticles(fx, 3, 1) : null;
        QueueRedraws();
    }

    public override void _Process(double delta)
    {
        if (_anim is null || !IsVisibleInTree()) return;
        // Its own clock, sixty steps a second, so the shot walks the way the race does.
        _ticks += delta * 60;
        _time += delta;
        if (_fx is { Reacts: true })
        {
            _fx.Moments = Moments?.Invoke() ?? MomentsNow();
            _fx.Pose = "run";
            // Even walk frames beat at full strength, odd ones at 0.45, pulsing the effect with
            // the steps.
            _fx.Beat = _anim.FrameAt(_ticks) % 2 == 0 ? 1 : 0.45f;
            if (_body.Material is ShaderMaterial m) _fx.ShowMoments(m);
        }
        // Shows the effect from the current frame even when the skin doesn't react to moments.
        if (_body.Material is ShaderMaterial material) SkinFx.Show(material, _anim.Texture, Frame, (float)_time);
        if (_particles is not null && SkinArt.Of(_anim.Texture) is { } painting)
        {
            var frame = Frame;
            // Particles are confined to the current frame's region of the sheet.
            _particles.Step((float)delta, painting.Fx, painting.Width, ((int)frame.Position.X, (int)frame.Position.Y, (int)frame.Size.X, (int)frame.Size.Y));
        }
        QueueRedraws();
    }

    private void QueueRedraws()
    {
        _body.QueueRedraw();
        _over.QueueRedraw();
    }

    private void DrawBody()
    {
        if (_anim is null) return;
        _body.DrawTextureRectRegion(_anim.Texture, new Rect2(Corner, Frame.Size * Zoom), Frame);
    }

    private void DrawOver()
    {
        if (_anim is null || _particles is null) return;
        // Particles draw in sheet-pixel space scaled by Zoom from the body's corner, so each lands
        // on one body pixel.
        _over.DrawSetTransform(Corner, 0, new Vector2(Zoom, Zoom));
        _particles.Draw((x, y, c) => _over.DrawRect(new Rect2(x, y, 1, 1), c));
        _over.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }
}
