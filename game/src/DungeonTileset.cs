using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;
using static Godot.Colors;
using Array = Godot.Collections.Array;

namespace TorsaTec.Game;

/// <summary>Dungeon tileset that can fit on dungeon background. Loads relevant file based on tileset name.</summary>
public sealed class DungeonTileset
{
    public const int Size = 24;
    public const string Dir = "res://content/tiles";
    public readonly string Name;
    public readonly Texture2D Texture;
    public readonly Color WallTone;
    public readonly Color FloorTone;
    public readonly Color SecondaryTone;
    private Texture2D _lone;

    private DungeonTileset(string name)
    {
        Name = name;
        // Sheets are read from the dtef folder under Dir, named after the tileset.
        Texture = GD.Load<Texture2D>(Dir + "/dtef/" + name + ".png");
        
        // needs CPU pixels → RGBA8
        Image img = Texture.GetImage();
        // Pixel reads need an uncompressed image; GetData on a compressed one would not hold four
        // bytes per pixel.
        img.Decompress();
        // Average indexes four bytes per pixel, so the image must be RGBA8 first.
        img.Convert(Image.Format.Rgba8);
        WallTone = Average(img, TileKind.Wall);
        SecondaryTone = Average(img, TileKind.Secondary);
        FloorTone = Average(img, TileKind.Floor);
    }

    /// <summary>The tileset by name - loads it on first use, then reuses it</summary>
    public static DungeonTileset Get(string name)
    {
        // Each name builds its tileset once; later calls with the same name return the cached
        // instance.
        if (!Cache.TryGetValue(name, out DungeonTileset t))
            Cache[name] = t = new DungeonTileset(name);
        return t;
    }

    private static readonly Dictionary<string, DungeonTileset> Cache = new();

    /// <summary>Where the tile lives in the sheet - kind picks the block of six columns, shape the
    /// cell in it, row by row</summary>
    public Rect2 Region(TileKind kind, int shape) =>
        new(((int)kind * 6 + shape % 6) * Size, shape / 6 * Size, Size, Size);

    // 0..1 channel → byte
    private static byte Byte(float channel) =>
        (byte)Math.Clamp(channel * 255d, 0d, 255d);

    // mean opaque color of the tile at column 1, row 1 of the kind's block
    private static Color Average(Image img, TileKind kind)
    {
        // Samples cell (1,1) of the kind's block; for kind 2 that is x 168..191, y 24..47.
        Rect2I block = new(((int)kind * 6 + 1) * Size, Size, Size, Size);
        // Sheets too small to hold the sample cell get gray instead of a read past the data.
        if (block.End.X > img.GetWidth() || block.End.Y > img.GetHeight()) return Colors.Gray;
        
        byte[] data = img.GetData();
        int width = img.GetWidth();
        float r = 0, g = 0, b = 0;
        int n = 0;
        for (int y = block.Position.Y; y < block.End.Y; y++)
        for (int x = block.Position.X; x < block.End.X; x++)
        {
            // Row-major index into RGBA8 data, four bytes per pixel.
            int i = (y * width + x) * 4;
            // Pixels under half alpha are left out of the mean.
            if (data[i + 3] / 255f < 0.5f) continue; // skip transparent
            r += data[i] / 255f;
            g += data[i + 1] / 255f;
            b += data[i + 2] / 255f;
            n++;
        }
        // A fully transparent cell also gives gray, which avoids dividing by zero.
        return n > 0 ? new Color(r / n, g / n, b / n) : Colors.Gray;
    }

    internal static uint u32(byte[] d, int i) =>
        ((uint)d[i] << 24) | ((uint)d[i + 1] << 16) | ((uint)d[i + 2] << 8) | d[i + 3];

    [StructLayout(LayoutKind.Auto)]
    private struct Grid
    {
        public bool[,] clear;
    }

    private static bool solid(int x, int y, ref Grid m) =>
        x >= 0 && y >= 0 && x < Size && y < Size && !m.clear[x, y];

    /// <summary>The wall's lone block (the cell drawn with no walkable neighbour) cut out on its
    /// own, clear where the sheet is clear and rimmed dark where it meets the clear; made once.</summary>
    public Texture2D Lone()
    {
        if (_lone != null) return _lone;
        Image img = Texture.GetImage();
        img.Decompress();
        img.Convert(Image.Format.Rgba8);
        Rect2 cell = Region(TileKind.Wall, Autotile.Shape(0));
        Image lone = img.GetRegion(new Rect2I((Vector2I)cell.Position, new Vector2I(Size, Size)));
        var m = new Grid { clear = new bool[Size, Size] };
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
            m.clear[x, y] = lone.GetPixel(x, y).A < 0.5f;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
            // A solid pixel with a clear side is the block's rim.
            if (!m.clear[x, y] && cornersClear(x, y, ref m) < 4)
                lone.SetPixel(x, y, lone.GetPixel(x, y).Darkened(0.45f));
        return _lone = ImageTexture.CreateFromImage(lone);
    }

    private static int cornersClear(int x, int y, ref Grid m) =>
        (solid(x + 1, y, ref m) ? 1 : 0) + (solid(x - 1, y, ref m) ? 1 : 0)
        + (solid(x, y + 1, ref m) ? 1 : 0) + (solid(x, y - 1, ref m) ? 1 : 0);
}
