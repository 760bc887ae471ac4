using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Frame atlases for effect sprites, loaded from res://content/fx/&lt;name&gt;.png and cached by name. Every sheet is
/// square frames laid side by side on one row, the frame size being the sheet's height.
/// </summary>
public static class PmdFx
{
    private const string Dir = "res://content/fx";

    private static readonly Dictionary<string, (Texture2D Atlas, int Frames, int Cell)> Sheets = new();

    private static (Texture2D Atlas, int Frames, int Cell) Sheet(string name)
    {
        if (Sheets.TryGetValue(name, out var sheet))
            return sheet;
        var path = $"{Dir}/{name}.png";
        var tex = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        // A missing sheet gets cell 1 and 0 frames; an existing sheet narrower than it is tall
        // still counts as 1 frame. E.g. 96x24 gives cell 24, 4 frames.
        int cell = tex?.GetHeight() ?? 1, frames = tex is null ? 0 : Math.Max(1, tex.GetWidth() / cell);
        // Missing sheets are cached too, so the file check runs once per name.
        return Sheets[name] = (tex, frames, cell);
    }

    /// <summary>Atlas frame count - 0 while the sheet is missing.</summary>
    public static int Frames(string name) => Sheet(name).Frames;

    /// <summary>
    /// Frame for normalized playback position p (0..1); -1 outside that range or while the sheet is missing.
    /// </summary>
    public static int FrameAt(string name, float p)
    {
        int n = Frames(name);
        // Min guards float rounding where p*n lands on n; e.g. p 0.5 with 4 frames gives frame 2.
        return p < 0 || p >= 1 || n == 0 ? -1 : Math.Min(n - 1, (int)(p * n));
    }

    /// <summary>
    /// Draws one frame centred at <paramref name="at"/> (its top-left corner there when <paramref name="center"/> is false), each source pixel <paramref name="texel"/> times
    /// <paramref name="scale"/> wide; rows reaching past <paramref name="below"/> are cropped. True when the sheet drew.
    /// </summary>
    public static bool Draw(CanvasItem canvas, string name, int frame, Vector2 at, Color? tint = null,
        int scale = 1, bool mirror = false, bool upsideDown = false, float texel = 2f, float below = float.PositiveInfinity, bool center = true)
    {
        var (atlas, nFrames, cell) = Sheet(name);
        if (atlas is null || frame < 0)
            return false;  // no frame to show, or the sheet is missing
        // Frames past the end repeat the last frame rather than failing.
        frame = Math.Min(frame, nFrames - 1);
        float ts = texel * Math.Max(1, scale);
        var ext = new Vector2(cell, cell) * ts;
        // Round keeps the drawn origin on whole pixels.
        var origin = (center ? at - ext / 2f : at).Round();
        // Sprites reaching below the cutoff crop their own drawn rows out instead of being covered from above.
        int h = cell;
        if (!upsideDown && origin.Y + ext.Y > below)
        {
            // Only whole source rows are kept; e.g. 10 px to the cutoff at ts 4 keeps 2 rows.
            h = Math.Min(cell, (int)Math.Floor((below - origin.Y) / ts));
            // Fully cropped still reports true, since the sheet exists.
            if (h <= 0)
                return true;
        }
        // Mirroring and flipping shift the origin to the far edge and use a negative size.
        var dst = new Rect2(origin + new Vector2(mirror ? ext.X : 0, upsideDown ? ext.Y : 0),
            new Vector2(mirror ? -ext.X : ext.X, upsideDown ? -ext.Y : h * ts));
        canvas.DrawTextureRectRegion(atlas, dst, new Rect2(frame * cell, 0, cell, h), tint ?? Colors.White);
        return true;
    }
}
