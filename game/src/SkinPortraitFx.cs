using System;
using Godot;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;

namespace TorsaTec.Game;

/// <summary>A detail portrait with the skin: the gentle pass (gloss, recolour, a couple of embers) plus the one from the gallery, sparked and stepped from the page like the cast and the podium, drawn over the face so it sits on the paint.</summary>
public partial class SkinPortraitFx : Control
{
    private TextureRect _face = null!;
    private SkinFx _fx = null!;
    private ShaderMaterial? _material;
    private SkinParticles? _particles;
    private double _at = -1;

    /// Gives the portrait its life and answers when it can; null for a turned Pokemon, a skin without paint, or nothing to call on.
    public static SkinPortraitFx? Attach(TextureRect face, Skin? skin, string sprite, int seed = 5)
    {
        // A texture with no paint gets no overlay at all, so a null return leaves the face
        // untouched.
        if (SkinArt.Of(face.Texture) is null) return null;
        var fx = SkinFx.For(skin, sprite, "portrait");
        if (fx is null) return null;
        fx.Gentle = true;

        // Clipping keeps particles that drift past the face from drawing outside the portrait.
        var step = new SkinPortraitFx { _face = face, _fx = fx, MouseFilter = MouseFilterEnum.Ignore, TextureFilter = TextureFilterEnum.Nearest, ClipContents = true };
        step._material = fx.Material();
        if (step._material is not null) face.Material = step._material;
        // Half-rate particles (0.5f) keep the portrait sparse; the seed fixes their pattern per
        // portrait.
        if (fx.Particles.Length > 0) step._particles = new SkinParticles(fx, seed, 0.5f);
        step.SetAnchorsPreset(LayoutPreset.FullRect);
        face.AddChild(step);
        return step;
    }

    /// Carries the moments and the pose into this frame's effect; the pages call it every frame they have the body.
    public void Step(double time, SkinMoments moments, string? pose = null)
    {
        var drawn = _face.Texture;
        if (drawn is null || SkinArt.Of(drawn) is not { } painting) return;
        _fx.Moments = moments;
        _fx.Pose = pose;
        var frame = new Rect2(0, 0, painting.Width, painting.Height);
        if (_material is not null)
        {
            _fx.ShowMoments(_material);
            SkinFx.Show(_material, drawn, frame, (float)time);
        }
        if (_particles is null) return;
        // The first call or a clock that went backwards steps one 60 Hz frame; long gaps cap at a
        // quarter second so particles don't leap.
        var dt = _at < 0 || time < _at ? 0.016f : (float)Math.Min(0.25, time - _at);
        _at = time;
        _particles.Step(dt, painting.Fx, painting.Width, (0, 0, painting.Width, painting.Height));
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_particles is null || _face.Texture is not { } drawn) return;
        var source = drawn.GetSize();
        // Scales the paint to fit whole inside the control, centred: a 40x40 face in a 120x80 box
        // fits at 2, with corner (20, 0).
        var fit = Mathf.Min(Size.X / source.X, Size.Y / source.Y);
        var corner = (Size - source * fit) / 2f;
        DrawSetTransform(corner, 0, new Vector2(fit, fit));
        // Dots stay at least two screen pixels: at fit 4 a dot is one paint pixel, at fit 0.5 it
        // is four, centred on its spot by off.
        var dot = Mathf.Max(1, 2 / fit);
        var off = (dot - 1) / 2;
        _particles.Draw((x, y, c) => DrawRect(new Rect2(x - off, y - off, dot, dot), c));
        // Resets the transform so later drawing on this control is unscaled.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }
}
