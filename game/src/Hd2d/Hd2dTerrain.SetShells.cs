using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain
{
    /// <summary>A bay's windows, in texels from its pier's centre across and from the ground up: two rows of two.</summary>
    private static readonly (int X0, int Y0, int X1, int Y1)[] HallLights =
        [(36, 40, 86, 130), (106, 40, 156, 130), (36, 160, 86, 260), (106, 160, 156, 260)];

    /// <summary>The dark frame the windows sit in, in the same texels.</summary>
    private static readonly (int X0, int Y0, int X1, int Y1) HallFrame = (30, 34, 162, 266);

    /// <summary>Where a bay's picture is cut along the hall: the windows' edges, from the pier's centre.</summary>
    private static readonly int[] HallCuts = [36, 86, 106, 156];

    private static readonly Color HallGlass = new("4a6a8c"), HallGlassLight = new("7fa3c4"), HallWall = new("c9b89c");

    private static readonly Color GateWall = new("cdbb9a"), GateLine = new("5a4632"), GateFascia = new("a8322a"),
        GateDeck = new("8a7a62"), GateGlass = new("3c5474");

    /// <summary>
    /// The gatehouse's sheet: the front (<see cref="GateWide"/> by <see cref="GateTall"/>, its arch open),
    /// the end (<see cref="GateDeep"/> wide), and the strip of plain columns the parapet and caps read.
    /// </summary>
    private static Texture2D GateAtlas(out Vector2I front, out Vector2I end, out Vector2I strip)
    {
        front = Vector2I.Zero;
        end = new Vector2I(GateWide, 0);
        strip = new Vector2I(GateWide + GateDeep, 0);
        var sheet = Image.CreateEmpty((int)ShellSheet.X, (int)ShellSheet.Y, false, Image.Format.Rgba8);
        for (int y = 0; y < GateTall; y++)
        {
            int row = GateTall - 1 - y;
            Color course = GateCourse(y) ? GateLine : GateWall;
            for (int x = 0; x < GateWide; x++)
            {
                int dx = Mathf.Abs(x - GateWide / 2);
                // The arch: open up to its spring, then a round head.
                bool arch = dx < GateArchHalf && (y < GateArchTall - GateArchHalf
                    || dx * dx + (y - (GateArchTall - GateArchHalf)) * (y - (GateArchTall - GateArchHalf)) < GateArchHalf * GateArchHalf);
                if (arch) continue;
                int fromTop = GateTall - y;
                int edge = Mathf.Min(x, GateWide - 1 - x);
                bool window = edge >= GateWindowIn && edge < GateWindowIn + GateWindowWide
                    && fromTop >= GateWindowDown && fromTop < GateWindowDown + GateWindowTall;
                Color c = fromTop >= GateFasciaDown && fromTop < GateFasciaUp ? GateFascia
                    : window ? (edge < GateWindowIn + GateGlassIn || fromTop < GateWindowDown + GateGlassIn ? GateLine : GateGlass)
                    : fromTop < GateEave ? GateDeck : course;
                sheet.SetPixel(front.X + x, front.Y + row, c);
            }
            for (int x = 0; x < GateDeep; x++) sheet.SetPixel(end.X + x, end.Y + row, course);
        }
        for (int y = 0; y < GateTop; y++)
            for (int k = 0; k < GateStrip; k++)
                sheet.SetPixel(strip.X + k, strip.Y + y, k switch
                {
                    GateLineCol => GateLine,
                    GateWallCol => GateWall,
                    GateRevealCol => GateWall.Darkened(0.3f),
                    GateSillCol => GateWall.Lightened(0.2f),
                    GateFasciaCol => GateFascia,
                    GateDeckCol => GateDeck,
                    _ => GateWall.Lightened(0.1f),
                });
        return ImageTexture.CreateFromImage(sheet);
    }

    /// <summary>The halls along the course, all in one painted mesh bent round the course.</summary>
    private void AddHalls(Node3D into)
    {
        var halls = Halls();
        if (halls.Count == 0) return;
        var front = Vector2I.Zero;
        var strip = new Vector2I(HallBay, 0);
        int width = (int)ShellSheet.X;
        var data = new byte[width * (int)ShellSheet.Y * 4];
        for (int y = 0; y < HallTall; y++)
        {
            int row = HallTall - 1 - y;
            for (int i = 0; i < HallBay; i++)
            {
                var c = HallFrontAt(i, y, HallWall, out bool glass);
                HallTexel(data, width, front.X + i, front.Y + row, c, glass ? HallGlow : 0f);
            }
            for (int k = 0; k < HallStrip; k++) HallTexel(data, width, strip.X + k, strip.Y + row, HallStripAt(k, y, HallWall), 0f);
        }
        var atlas = ImageTexture.CreateFromImage(Image.CreateFromData(width, (int)ShellSheet.Y, false, Image.Format.Rgba8, data));
        var faces = new List<(Vector3, Vector3, Vector2)>();
        foreach (var hall in halls) HallFaces(faces, hall, front, strip);
        into.AddChild(PaintedMesh(faces, atlas, GeometryInstance3D.ShadowCastingSetting.On));
    }
}
