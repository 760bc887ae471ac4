using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A named move-effect sheet, loaded from res://content/fx/&lt;name&gt;.png (the folder <see cref="PmdFx"/>
/// reads): square cells <c>bound</c> px wide laid out left to right, top to bottom. A frame is drawn
/// centred on its spot, scaled to <c>to</c> px. A missing sheet leaves <see cref="Sheet"/> null and draws
/// nothing, so a scene can check for it in Load.
/// </summary>
public sealed class MoveSheet
{
    private const string Dir = "res://content/fx";

    /// <summary>Loaded sheets by name, so every scene that names one shares the texture.</summary>
    private static readonly Dictionary<string, Texture2D> Loaded = new();

    /// <summary>The sheet's name, e.g. "PRAS-Strike".</summary>
    public readonly string Name;

    /// <summary>The sheet as loaded (or recoloured); null while the file is missing.</summary>
    public readonly Texture2D Sheet;

    public MoveSheet(string name)
    {
        Name = name;
        if (!Loaded.TryGetValue(name, out var sheet))
        {
            var path = $"{Dir}/{name}.png";
            sheet = Loaded[name] = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        }
        Sheet = sheet;
    }

    private MoveSheet(string name, Texture2D sheet)
    {
        Name = name;
        Sheet = sheet;
    }

    /// <summary>
    /// The same sheet with each distinct colour mapped once; each pixel keeps its own alpha, so clear
    /// pixels stay clear. A missing sheet stays missing.
    /// </summary>
    public MoveSheet Recolored(Func<Color, Color> map)
    {
        if (Sheet?.GetImage() is not { } image) return this;
        image.Decompress();
        image.Convert(Image.Format.Rgba8);
        var data = image.GetData();
        var done = new Dictionary<uint, Color>();
        for (int i = 0; i + 3 < data.Length; i += 4)
        {
            if (data[i + 3] == 0) continue;
            uint key = (uint)data[i] << 24 | (uint)data[i + 1] << 16 | (uint)data[i + 2] << 8 | data[i + 3];
            if (!done.TryGetValue(key, out var to))
                done[key] = to = map(Color.Color8(data[i], data[i + 1], data[i + 2], data[i + 3]));
            data[i] = (byte)Math.Clamp(to.R8, 0, 255); data[i + 1] = (byte)Math.Clamp(to.G8, 0, 255);
            data[i + 2] = (byte)Math.Clamp(to.B8, 0, 255);
        }
        return new MoveSheet(Name, ImageTexture.CreateFromImage(Image.CreateFromData(image.GetWidth(), image.GetHeight(), false, Image.Format.Rgba8, data)));
    }

    /// <summary>
    /// Draws <paramref name="frame"/> centred at <paramref name="at"/>, <paramref name="to"/> px square
    /// (<c>chest</c> says the same), from cells <paramref name="bound"/> px square (<c>size</c> says the
    /// same), mirrored when <paramref name="flipH"/> (or <c>flip</c>, <c>mirror</c>), turned
    /// <paramref name="turn"/> quarter turns clockwise. The colour arguments all tint it together;
    /// <c>additive</c> adds it onto what is below. Frames past the sheet's end, and a missing sheet, draw nothing.
    /// </summary>
    public void Draw(CanvasItem c, int frame, Vector2 at, int to = 48, bool flipH = false, int turn = 0, int bound = 96,
        Color? modulate = null, bool additive = false, int chest = 0, int size = 0, bool flip = false, bool mirror = false,
        Color? tint = null, Color? fade = null, Color? color = null)
    {
        if (Sheet == null || frame < 0) return;
        int cell = size > 0 ? size : bound;
        int across = Math.Max(1, Sheet.GetWidth() / cell), down = Math.Max(1, Sheet.GetHeight() / cell);
        if (frame >= across * down) return;
        float drawn = chest > 0 ? chest : to;
        var shade = (modulate ?? Colors.White) * (tint ?? Colors.White) * (fade ?? Colors.White) * (color ?? Colors.White);
        var source = new Rect2(frame % across * cell, frame / across * cell, cell, cell);
        bool flipped = flipH || flip || mirror;
        var centre = at.Floor();
        c.DrawSetTransform(centre, turn * Mathf.Pi / 2f);
        var half = new Vector2(drawn, drawn) / 2f;
        var rect = new Rect2(-half.Floor(), new Vector2(flipped ? -drawn : drawn, drawn));
        if (flipped) rect.Position += new Vector2(drawn, 0);
        if (additive)
        {
            // A blend mode belongs to the whole canvas item, so an additive frame is brightened instead.
            shade = shade with { R = shade.R * 1.5f, G = shade.G * 1.5f, B = shade.B * 1.5f };
        }
        c.DrawTextureRectRegion(Sheet, rect, source, shade);
        c.DrawSetTransform(Vector2.Zero);
    }
}
