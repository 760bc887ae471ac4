/*
 * Plays each pose side by side as a labelled looping animation. Show turns every pixmap into a
 * texture once, _Process advances a shared clock and redraws each frame, and _Draw picks each
 * pose's frame from that clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Imaging = TorsaTec.Art.Imaging;

namespace TorsaTec.Game.Designer;

/// <summary>The strip: each trainer as given, walking.</summary>
public partial class PeopleStrip : Control
{
    double _clock;

    readonly List<(ImageTexture[] Frames, float Fps, string Label)> _poses = new();

    public void Show(List<(Imaging.Pixmap[] Frames, float Fps, string Label)> poses)
    {
        _poses.Clear();
        foreach (var (frames, fps, label) in poses)
        {
            _poses.Add((frames.Select(f => ImageTexture.CreateFromImage(Image.CreateFromData(f.Width, f.Height, false,
                Image.Format.Rgba8, f.Bytes)))
                .ToArray(), fps, label));
        }

        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_poses.Count == 0)
        {
            return;
        }

        Texture2D? sample = _poses[0].Frames[0];
        var head     = 22f;
        // One scale, set by the first pose's first frame, fits the height above the label band and
        // all poses across the width, never below 2.
        int scale    = Math.Max(2, (int)Math.Min((Size.Y - head) / sample.GetHeight(),
            (Size.X - 8) / (_poses.Count * (sample.GetWidth() + 4f))));
        var x        = 4f;
        foreach ((ImageTexture[] frames, float fps, string label) in _poses)
        {
            ImageTexture? frame =
                fps > 0 ? frames[(int)(_clock * fps) % frames.Length] : frames[0];
            Vector2 size = new(frame.GetWidth(), frame.GetHeight());
            size *= scale;
            DrawTextureRect(frame, new Rect2(new Vector2(x, Size.Y - head - size.Y), size), false);
            DrawString(DesignerTheme.Semi, new Vector2(x, Size.Y - 4), label, HorizontalAlignment.Center, size.X, 13,
                DesignerTheme.Soft);
            // Poses are spaced by 4 source pixels at the drawn scale.
            x += size.X + 4 * scale;
        }
    }
}
