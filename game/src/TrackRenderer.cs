/*
 * Draws a side-scrolling race track onto a Godot canvas in one _Draw pass. BuildPieces cuts the
 * course into tile-wide pieces and TypesFor rolls each piece's band rows into Secondary or Floor
 * cells. DrawPiece then draws each piece sheared from its left surface height to its right, with
 * its edge and its look's set. _Draw layers stands, per-segment set pieces, rails, bends, berry
 * trees, puzzles, forks, distance posts, signs and start/finish lines over the ground, and many of
 * these are skipped when Props3d is on. Text plates are only recorded by DrawPlate into Plates and
 * _plateText, and DrawPlates paints them on whatever canvas item it is given. _Draw clears both
 * lists at its start and ends by queuing a redraw of the child TrackPlates node. All variation
 * comes from the stateless Hash, so the same course draws identically every frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorsaTec.Game.Art;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Draws the track, its obstacle scenery shaped to the surface, and the sign plates over it.
/// </summary>
public partial class TrackRenderer : Node2D
{
    /// <summary>
    /// Course positions and surface heights that every drawing method reads. They are dereferenced
    /// with ! throughout, so this must be set before the node first draws.
    /// </summary>
    public TrackGeometry? Geometry;

    /// <summary>The themed looks <see cref="Geometry"/>'s segments draw with.</summary>
    public TrackTheme? Theme;

    /// <summary>Show the bend markers on curving segments. Off by default.</summary>
    public bool Bends;

    /// <summary>Plates for the node to draw itself. <see cref="_Draw"/> queues against this, not itself,
    /// because Godot clears a node's canvas item before it is drawn — the plates came out for the
    /// first one drawn this frame and not the rest.</summary>
    private TrackPlates? _plates;

    /// <summary>
    /// Boxes of every plate queued during this draw, plus name-board boxes when Props3d is on.
    /// Cleared at the start of each _Draw together with _plateText.
    /// </summary>
    public readonly List<Rect2> Plates = new();
    /// <summary>
    /// Text plates recorded by DrawPlate, in the order queued. DrawPlates reads this list and
    /// paints one box, border and string per entry.
    /// </summary>
    private readonly List<(Rect2 Box, string Text, Font Font, int Size, Color Border)> _plateText = new();

    /// <summary>
    /// Timber tones shared by bridges, piers, interiors, ladders, jumps and rails.
    /// </summary>
    static readonly Color Timber = new("8a5a35");
    static readonly Color TimberDark = new("4f321f");
    static readonly Color TimberLight = new("b98552");

    /// <summary>
    /// Static, so every renderer in the process shares these switches. Style "canopy" makes
    /// DrawPiece draw DrawCanopy for every piece, and any other value leaves the look's Top to
    /// choose the edge.
    /// </summary>
    public static string Style = "ledge";
    public static bool StyleForced;
    public static string? GroundForced;
    /// <summary>
    /// When true, _Draw and DrawSegmentSets skip many of their 2D props, and the name signs only
    /// record a box in Plates.
    /// </summary>
    public static bool Props3d;
    public static bool SetPieces = true;
    public static bool FinishStands = true;
    public static bool Vista = true;
    /// <summary>
    /// Gates both the per-piece ground pass in _Draw and the dune mounds in DrawSegmentSets.
    /// </summary>
    public static bool Ground = true;

    /// <summary>
    /// World units per drawn tile. Source cells are sampled at half this size, so the tile art
    /// appears at double scale.
    /// </summary>
    public const float Tile = 48;
    public const float BandTop = -Tile / 2;

    /// <summary>Rows above the band in a piece's grid.</summary>
    public const int BackRows = 2;

    public const int BandRows = 7;

    /// <summary>Rows below the band in a piece's grid.</summary>
    public const int FrontRows = 7;

    /// <summary>
    /// With Tile 48, BandTop is -24 and BandBottom is -24 + 7·48 = 312. The band is therefore 336
    /// units deep below each surface point.
    /// </summary>
    public const float BandBottom = BandTop + BandRows * Tile;
    const int Air = -1;

    /// <summary>
    /// Extra world distance before x 0 and past TotalX that pieces and stands cover.
    /// </summary>
    public const float RunUp = 2000;
    public const float RunOut = 3000;
    /// <summary>
    /// Height of banners and post tops relative to the surface: -72 - 2·48 = -168.
    /// </summary>
    public const float BannerY = -72 - Tile * 2;
    public const float GateBack = Tile * 1.5f;
    /// <summary>
    /// Number of receding wall rows DrawCanopy builds.
    /// </summary>
    public const int CanopyRows = 20;
    /// <summary>
    /// Grandstand roof height above the band top: 4·48 = 192.
    /// </summary>
    public const float StandHeight = Tile * 4;

    // ---- support structures -----------------------------------------------

    /// <summary>
    /// A body of water under a route whose own tileset has no water to show (GDD 12): a slab of the
    /// source's own water — or the game's default travel-sea tile — behind the bridge's flagstones.
    /// </summary>
    DungeonTileset WaterUnder(SegmentLook look)
    {
        // Uses the look's own Secondary tileset when it has one. Otherwise it uses the theme's Far
        // tileset when the horizon is "sea", and the named tileset in every other case. Theme must
        // be set.
        return look.Secondary
            ?? (Theme!.Horizon == "sea" ? Theme.Far : DungeonTileset.Get("MiracleSea"));
    }

    /// <summary>
    /// Runs inside DrawPiece's shear transform, so x 0..w spans the piece and y is measured from
    /// its surface. Repeated marks start at PosModStep(piece.A, step), which keeps them on a
    /// world-wide grid so they continue across piece boundaries.
    /// </summary>
    void DrawPieceSet(SegmentLook look, Piece piece, float w, float srcX)
    {
        // band is the top of the back rows (-24 - 96 = -120). bot is the bottom of the front rows
        // (312 + 7·48 = 648).
        float band = BandTop - Tile * BackRows;
        float bot = BandBottom + Tile * FrontRows;
        // A Set value without a case here draws nothing extra.
        switch (look.Set)
        {
            case "bridge":
            case "pier":
                {
                    // no water surface to show on the deep routes (GDD 12)
                    var water = WaterUnder(look);
                    // Water above the band runs from -264 to -24, and water below runs from 312 to
                    // 648. The band itself gets the timber deck.
                    Fill(water, TileKind.Secondary, w, srcX, band - Tile * 3, BandTop, WaterMark);
                    Fill(water, TileKind.Secondary, w, srcX, BandBottom, bot, WaterMark);
                    // The extra 0.5 in width overlaps the next piece by half a unit, so no
                    // hairline gap shows between sheared pieces. The same pad appears on every
                    // full-width rect here.
                    DrawRect(new Rect2(0, BandTop, w + 0.5f, BandBottom - BandTop), Timber with { A = 0.45f });
                    // Planks fall every 14 world units. For piece.A = 100, PosMod(-100, 14) = 12,
                    // so the first seam is at world 112 = 8·14.
                    for (float x = PosModStep(piece.A, 14); x < w; x += 14)
                        DrawRect(new Rect2(x, BandTop, 2, BandBottom - BandTop), TimberDark with { A = 0.45f });
                    DrawRect(new Rect2(0, BandTop - 8, w + 0.5f, 8), TimberLight);
                    DrawRect(new Rect2(0, BandBottom, w + 0.5f, 18), Timber);
                    DrawRect(new Rect2(0, BandBottom, w + 0.5f, 3), TimberLight);
                    DrawRect(new Rect2(0, BandTop - 2, w + 0.5f, 2), TimberDark);
                    DrawRect(new Rect2(0, BandBottom + 18 - 3, w + 0.5f, 3), TimberDark);
                    // Piles stand every three tiles (144 units) below the deck's skirt, each with
                    // a pale rim where it meets the water.
                    for (float px = PosModStep(piece.A, 3 * Tile); px < w; px += 3 * Tile)
                    {
                        DrawRect(new Rect2(px, BandBottom + 18, 14, 3 * Tile), TimberDark);
                        DrawRect(new Rect2(px + 2, BandBottom + 18, 4, 3 * Tile), Timber);
                        DrawRect(new Rect2(px - 4, BandBottom + 18 + 3 * Tile, 22, 4), new Color(1, 1, 1, 0.35f));
                    }
                    break;
                }
            case "lava":
                {
                    // Magma fills both margins. The polygon then darkens the back rows, fading to
                    // clear at the band's top edge.
                    var magma = DungeonTileset.Get("MagmaCavern2");
                    Fill(magma, TileKind.Secondary, w, srcX, band, BandTop, LavaMark);
                    Fill(magma, TileKind.Secondary, w, srcX, BandBottom, bot, LavaMark);
                    DrawPolygon(new[]
                    {
                        new Vector2(0, band), new Vector2(w + 0.5f, band),
                        new Vector2(w + 0.5f, BandTop), new Vector2(0, BandTop),
                    }, new[]
                    {
                        new Color(0.15f, 0.05f, 0.05f, 0.6f), new Color(0.15f, 0.05f, 0.05f, 0.6f),
                        new Color(0.15f, 0.05f, 0.05f, 0), new Color(0.15f, 0.05f, 0.05f, 0),
                    });
                    // A negative depth makes Glow rise upward from the band top. The positive
                    // depth on the next line makes it spill downward from the band bottom.
                    Glow(0, w, BandTop, -18, new Color("ffb347"));
                    Glow(0, w, BandBottom, 18, new Color("ffb347"));
                    DrawRect(new Rect2(0, BandTop, w + 0.5f, 4), new Color(0.1f, 0.05f, 0.05f, 0.6f));
                    DrawRect(new Rect2(0, BandBottom - 4, w + 0.5f, 4), new Color(0.1f, 0.05f, 0.05f, 0.6f));
                    break;
                }
            case "ladder":
            case "cave":
            case "current":
                // The roof is drawn first so the light pools below sit over the band.
                Ceiling(look, piece, w, srcX);
                for (float cx = PosModStep(piece.A, 2 * Tile); cx < w; cx += 2 * Tile)
                {
                    // n is the world index of a 96-wide column, so a given column is always lit or
                    // unlit. Hash ≤ 0.35 lights about a third of the columns. cy lands between
                    // BandTop + 48 = 24 and BandTop + 6·48 = 264.
                    int n = (int)Mathf.Floor((piece.A + cx) / (2 * Tile));
                    if (Hash(n, 7, 81) <= 0.35f)
                    {
                        float cy = BandTop + (1 + Hash(n, 8, 81) * 5) * Tile;
                        Ellipse(new Vector2(cx + Tile, cy), 46, 18, new Color(1, 0.97f, 0.85f, 0.08f));
                        Ellipse(new Vector2(cx + Tile, cy), 28, 11, new Color(1, 0.97f, 0.85f, 0.1f));
                    }
                }
                break;
            case "interior":
                Interior(look, piece, w, srcX);
                break;
            case "waterfall":
                {
                    var water = WaterUnder(look);
                    // The whole band is water, with a faint white film over it.
                    Fill(water, TileKind.Secondary, w, srcX, BandTop, BandBottom, WaterMark);
                    DrawRect(new Rect2(0, BandTop, w + 0.5f, BandBottom - BandTop),
                        new Color(1, 1, 1, 0.12f));
                    break;
                }
            case "ice":
                // Each tile column and band row is rolled separately, and about 30% of cells get a
                // two-stroke glint inside their own row.
                for (float ix = PosModStep(piece.A, Tile); ix < w; ix += Tile)
                {
                    int n = (int)Mathf.Floor((piece.A + ix) / Tile);
                    for (int k = 0; k < BandRows; k++)
                    {
                        if (Hash(n, k, 91) <= 0.3f)
                        {
                            float y = BandTop + (k + Hash(n, k, 92)) * Tile;
                            DrawLine(new Vector2(ix, y + 10), new Vector2(ix + 26, y), new Color(1, 1, 1, 0.55f), 2);
                            DrawLine(new Vector2(ix + 6, y + 14), new Vector2(ix + 18, y + 9), new Color(1, 1, 1, 0.3f), 2);
                        }
                    }
                }
                break;
            case "dive":
                {
                    // No ocean asset in the source game (GDD 12): open sea above, a gradient down to
                    // dark water at the band, and darker water below it.
                    float bandTop = band - Tile * 7;
                    var light = new Color("1d5d99");
                    var dark = new Color("0d3a6b");
                    DrawRect(new Rect2(0, bandTop - RunOut, w + 0.5f, RunOut), light);
                    DrawPolygon(new[]
                    {
                        new Vector2(0, bandTop), new Vector2(w + 0.5f, bandTop),
                        new Vector2(w + 0.5f, BandTop), new Vector2(0, BandTop),
                    }, new[] { new Color("2f7fc0"), new Color("2f7fc0"), dark, dark });
                    DrawRect(new Rect2(0, BandBottom, w + 0.5f, bot - BandBottom), dark.Darkened(0.2f));
                    // Wavelets every 8 units ride 3·sin(worldX·0.05) about the sea line. Because
                    // the sine is keyed on piece.A + wx, the wave continues across pieces.
                    for (float wx = PosModStep(piece.A, 8); wx < w; wx += 8)
                    {
                        DrawRect(new Rect2(wx, bandTop - 3 + 3 * Mathf.Sin((piece.A + wx) * 0.05f), 8, 3),
                            new Color(0.75f, 0.92f, 1, 0.8f));
                    }
                    break;
                }
            case "dunes":
                // 12-wide columns by 14 half-tile rows, and 14·24 = 336 fills the band exactly.
                // About 45% of cells get a shaded ripple with a lit edge.
                for (float dx = PosModStep(piece.A, 12); dx < w; dx += 12)
                {
                    int n = (int)Mathf.Floor((piece.A + dx) / 12);
                    for (int k = 0; k < 14; k++)
                    {
                        if (Hash(n, k, 61) <= 0.45f)
                        {
                            float y = BandTop + (k + Hash(n, k, 62)) * Tile / 2;
                            DrawLine(new Vector2(dx, y + 4), new Vector2(dx + 10, y),
                                new Color(0.45f, 0.3f, 0.12f, 0.22f), 2);
                            DrawLine(new Vector2(dx + 1, y + 2), new Vector2(dx + 9, y - 1),
                                new Color(1, 0.95f, 0.8f, 0.3f), 1);
                        }
                    }
                }
                // A sand lip just above the band, solid at -30 and fading to clear at -2.
                DrawPolygon(new[]
                {
                    new Vector2(0, -30), new Vector2(w + 0.5f, -30),
                    new Vector2(w + 0.5f, -2), new Vector2(0, -2),
                }, new[]
                {
                    new Color("e2c181"), new Color("e2c181"),
                    new Color(0.89f, 0.76f, 0.5f, 0), new Color(0.89f, 0.76f, 0.5f, 0),
                });
                break;
            case "dig":
                // Each tile cell rolls one kind: below 0.35 draws rubble, 0.35 up to 0.4 draws a
                // fossil, and anything above draws nothing. Marks sit between 30% and 70% down
                // their row.
                for (float dx = PosModStep(piece.A, Tile); dx < w; dx += Tile)
                {
                    int n = (int)Mathf.Floor((piece.A + dx) / Tile);
                    for (int k = 0; k < BandRows; k++)
                    {
                        float kind = Hash(n, k, 95);
                        float y = BandTop + (k + 0.3f + 0.4f * Hash(n, k, 96)) * Tile;
                        // fossils fall out of any wall; rubble thins them out
                        if (kind < 0.35f)
                            Rubble(new Vector2(dx + 8 + 20 * Hash(n, k, 97), y), look.Walls.WallTone);
                        else if (kind < 0.4f)
                            Fossil(new Vector2(dx + 24, y), Hash(n, k, 98) < 0.5f);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// A cave's rock roof over the band: the walls' own stone filling the back rows and above,
    /// darkening toward the top.
    /// </summary>
    void Ceiling(SegmentLook look, Piece piece, float w, float srcX)
    {
        // The roof reaches from -24 - 6·48 = -312 down to the band. The polygon darkens it from
        // 0.7 black at the top to 0.1 at the band.
        float top = BandTop - Tile * (BackRows + 4);
        Fill(look.Walls, TileKind.Wall, w, srcX, top, BandTop, new Color(0.55f, 0.5f, 0.5f, 1));
        DrawPolygon(new[]
        {
            new Vector2(0, top), new Vector2(w + 0.5f, top),
            new Vector2(w + 0.5f, BandTop), new Vector2(0, BandTop),
        }, new[] { new Color(0, 0, 0, 0.7f), new Color(0, 0, 0, 0.7f), new Color(0, 0, 0, 0.1f), new Color(0, 0, 0, 0.1f) });
        // the roof's lip, a dark edge just over the band
        DrawRect(new Rect2(0, BandTop - 6, w + 0.5f, 6), new Color(0, 0, 0, 0.4f));
    }

    /// <summary>
    /// Indoors: the walls' panels standing in the back rows, a skirting line along the band's top
    /// and floorboard seams every tile across the band.
    /// </summary>
    void Interior(SegmentLook look, Piece piece, float w, float srcX)
    {
        // Panels fill the two back rows, from -120 down to the band top.
        float top = BandTop - Tile * BackRows;
        Fill(look.Walls, TileKind.Wall, w, srcX, top, BandTop, Colors.White);
        DrawRect(new Rect2(0, BandTop - 8, w + 0.5f, 8), TimberDark);
        DrawRect(new Rect2(0, BandTop - 8, w + 0.5f, 2), TimberLight);
        for (float ix = PosModStep(piece.A, Tile); ix < w; ix += Tile)
            DrawRect(new Rect2(ix, BandTop, 2, BandBottom - BandTop), new Color(0, 0, 0, 0.12f));
    }

    /// <summary>DrawColoredPolygon needs raw points.</summary>
    void Ellipse(Vector2 c, float rx, float ry, Color color)
    {
        // DrawColoredPolygon takes a point array, so the ellipse is approximated by a 20-point
        // ring.
        var ring = new Vector2[20];
        for (int i = 0; i < ring.Length; i++)
            ring[i] = c + new Vector2(Mathf.Cos(i * Mathf.Tau / ring.Length) * rx,
                                      Mathf.Sin(i * Mathf.Tau / ring.Length) * ry);
        DrawColoredPolygon(ring, color);
    }

    /// <summary>
    /// Where the first whole step falls along a piece starting at <paramref name="a"/>, so seams
    /// line up across pieces.
    /// </summary>
    static float PosModStep(float a, float step) => Mathf.PosMod(-a, step);

    /// <summary>
    /// Tiles one cell of the set down from top to bottom in Tile-high strips, clipping the last
    /// strip to fit. The source rect is half the drawn size and starts srcX into the cell, so the
    /// fill lines up world-wide. mark is the modulate colour. For top -264 and bottom -24, the fill
    /// draws five full strips.
    /// </summary>
    void Fill(DungeonTileset set, TileKind kind, float w, float srcX, float top, float bottom, Color mark)
    {
        var region = set.Region(kind, 7);
        for (float y = top; y < bottom; y += Tile)
        {
            float h = Mathf.Min(Tile, bottom - y);
            DrawTextureRectRegion(set.Texture, new Rect2(0, y, w + 0.5f, h + 0.5f),
                new Rect2(region.Position.X + srcX, region.Position.Y, w / 2, h / 2), mark);
        }
    }

    /// <summary>
    /// A gradient quad from y to y + depth, 0.55 alpha at y and clear at the far edge. A negative
    /// depth grows upward.
    /// </summary>
    void Glow(float a, float b, float y, float depth, Color c)
    {
        var lit = new Color(c, 0.55f);
        var clear = new Color(c, 0);
        DrawPolygon(new[]
        {
            new Vector2(a, y), new Vector2(b + 0.5f, y),
            new Vector2(b + 0.5f, y + depth), new Vector2(a, y + depth),
        }, new[] { lit, lit, clear, clear });
    }

    /// <summary>
    /// Four offset rects in shades lifted from the wall tone, so the rubble matches the route's
    /// stone.
    /// </summary>
    void Rubble(Vector2 at, Color tone)
    {
        var lit = tone.Lightened(0.2f);
        DrawRect(new Rect2(at.X - 5, at.Y - 4, 10, 6), lit.Darkened(0.4f));
        DrawRect(new Rect2(at.X - 4, at.Y - 5, 8, 5), lit);
        DrawRect(new Rect2(at.X + 6, at.Y - 1, 5, 3), lit.Darkened(0.2f));
        DrawRect(new Rect2(at.X - 3, at.Y - 5, 3, 2), lit.Lightened(0.3f));
    }

    /// <summary>A hand-drawn snail or ammonite — two palette colours, so it reads as a fossil, not a bug.</summary>
    void Fossil(Vector2 at, bool helix)
    {
        var stone = new Color("e8dcc0");
        var ink = new Color("6b5a40");
        // Both shapes share the ink ring and stone disc. The helix adds an open spiral arc, and
        // the other shape adds three ribs.
        if (helix)
        {
            DrawCircle(at, 9, ink);
            DrawCircle(at, 7.5f, stone);
            DrawArc(at + new Vector2(1, 0), 4, 0, Mathf.Tau * 0.8f, 10, ink, 2);
        }
        else
        {
            DrawCircle(at, 9, ink);
            DrawCircle(at, 7.5f, stone);
            DrawLine(at + new Vector2(-7, 2), at + new Vector2(7, 2), ink, 2);
            DrawLine(at + new Vector2(-3, -6), at + new Vector2(-3, 2), ink, 2);
            DrawLine(at + new Vector2(3, -6), at + new Vector2(3, 2), ink, 2);
        }
    }

    // ============================================================ staged pieces

    /// <summary>Each segment's set dressing, skipped where the 3D props already draw it.</summary>
    void DrawSegmentSets()
    {
        // Draws in world coordinates, one segment at a time between StartX[i] and StartX[i + 1],
        // so StartX holds one more entry than there are segments. Most cases skip their 2D version
        // when Props3d is on and the Hd2dTerrain test for the segment kind, or ArtCourse.Dresses,
        // is true.
        var g = Geometry!;
        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            var look = Theme!.Looks[i];
            // Segments with no Set get no dressing here.
            if (look.Set == null) continue;
            float sx = g.StartX[i], ex = g.StartX[i + 1];
            switch (look.Set)
            {
                case "town":
                    if (Props3d && (Hd2d.Hd2dTerrain.SolidTown(g.Course.Segments[i].Kind) || Art.ArtCourse.Dresses(g.Course))) break;
                    Town(sx, ex, i);
                    break;
                case "gate":
                    // The gate house follows the skip rule, but the post is drawn in every case.
                    if (!Props3d || (!Hd2d.Hd2dTerrain.SolidGate(g.Course.Segments[i].Kind) && !Art.ArtCourse.Dresses(g.Course))) GateHouse(sx, i);
                    GatePost(sx);
                    break;
                case "ladder":
                    if (Props3d && (Hd2d.Hd2dVoxel.On || Art.ArtCourse.Dresses(g.Course))) break;
                    Ladders(sx, ex, look);
                    break;
                case "interior":
                    if (Props3d && (Hd2d.Hd2dTerrain.SolidHall(g.Course.Segments[i].Kind) || Art.ArtCourse.Dresses(g.Course))) break;
                    Windows(sx, ex, look);
                    break;
                case "ledges":
                    if (Props3d && Hd2d.Hd2dTerrain.SkipLedges(g.Course.Segments[i].Kind)) break;
                    Ledges(sx, ex);
                    break;
                case "stairs":
                    if (Props3d && (Hd2d.Hd2dTerrain.SolidStairs(g.Course.Segments[i].Kind) || Art.ArtCourse.Dresses(g.Course))) break;
                    Stairs(sx, ex, look);
                    break;
                case "jump":
                    if (Props3d && (Hd2d.Hd2dTerrain.SolidJump(g.Course.Segments[i].Kind) || Art.ArtCourse.Dresses(g.Course))) break;
                    Jump(ex, look);
                    break;
                case "vents":
                    if (Props3d && (Hd2d.Hd2dTerrain.SolidVents(g.Course.Segments[i].Kind) || Art.ArtCourse.Dresses(g.Course))) break;
                    Vents(sx, ex);
                    break;
                case "pond":
                    if ((Props3d && Hd2d.Hd2dTerrain.SolidPond(g.Course.Segments[i].Kind)) || (Props3d && Art.ArtCourse.Dresses(g.Course))) break;
                    Pond(sx, ex);
                    break;
                case "ruins":
                    if (Props3d && Hd2d.Hd2dTerrain.SolidRuins(g.Course.Segments[i].Kind)) break;
                    Ruins(sx, ex, i, look);
                    break;
                case "dunes":
                    // Dunes depend on the Ground switch rather than on Props3d.
                    if (!TrackRenderer.Ground) break;
                    Dunes(sx, ex, i);
                    break;
                case "pier":
                case "bridge":
                    if (Props3d && Art.ArtCourse.Dresses(g.Course)) break;
                    // Piers and bridges get a timber rail 30 above the surface, unless the Props3d
                    // and Dresses check skips it.
                    DrawRail(sx, ex, -30, TimberLight);
                    break;
                case "puzzle":
                    // a puzzle segment gets its block from the segment pass in _Draw
                    if (g.Course.Segments[i].Kind != SegmentKind.Focus)
                        DrawPuzzle(sx + 40, g.StartY[i], look);
                    break;
            }
        }
    }

    /// <summary>
    /// World y of the bank behind the band: the surface at x, plus BandTop - 2·48 + 10 = -110. x is
    /// clamped into 0..TotalX, so props in the lead-in or run-out read the end heights.
    /// </summary>
    float BankLine(float x) =>
        Geometry!.SurfaceY(Mathf.Clamp(x, 0, Geometry.TotalX), true) + BandTop - Tile * 2 + 10;

    // ---- regional ground (GDD 5) ----------------------------------------
    void Town(float x0, float x1, int seg)
    {
        // Roof colours. One is picked per building by hash.
        var palette = new[]
        {
            new Color("d0453a"), new Color("3f6fc4"), new Color("4f9a4a"),
            new Color("c9783a"), new Color("8a4fb0"),
        };
        float x = x0 + 40;
        int n = 0;
        // A new building only starts while x is more than 2.5 tiles (120) before the segment end.
        while (x < x1 - Tile * 2.5f)
        {
            // Each building is 150–200 wide, and every roll is keyed on (seg, n), so a street
            // redraws identically. style 0 is a hut, 1 is a tent, 2 is a big house and 3–9 are
            // small houses.
            float w = 150 + 50 * Hash(seg, n, 41);
            int style = (int)(Hash(seg, n, 42) * 10);
            var roof = palette[(int)(Hash(seg, n, 43) * palette.Length)];
            // The building stands on the bank under its own middle.
            float here = BankLine(x + w / 2);
            if (style == 0) Hut(x, here, "House_Normal", 1.6f);
            else if (style == 1) Hut(x, here, "Tent", 1.8f);
            else House(x, here, w, 110 + 40 * Hash(seg, n, 44), roof, style == 2);
            // The building's width plus a 20-unit gap is consumed before the yard.
            x += w + 20;

            // a fenced yard or a hedge along this side of the street
            float fenced = 60 + 80 * Hash(seg, n, 45);
            // The yard is 60–140 long. It is fenced or hedged with even odds, and clipped 20 short
            // of the segment end.
            if (Hash(seg, n, 46) < 0.5f) Fence(x, Mathf.Min(x + fenced, x1 - 20));
            else Hedges(x, Mathf.Min(x + fenced, x1 - 20));
            x += fenced;
            n++;
        }
    }

    void Hut(float x, float baseY, string name, float scale)
    {
        // A missing texture returns before drawing, so the building simply leaves its slot empty.
        var tex = GameContent.Texture("tiles/objects/" + name + ".png");
        if (tex == null) return;
        float w = tex.GetWidth() * scale, h = tex.GetHeight() * scale;
        // The base sits 6 below baseY, so the sprite sinks slightly into the bank.
        DrawTextureRect(tex, new Rect2(x, baseY - h + 6, w, h), false);
    }

    void House(float x, float baseY, float w, float h, Color roof, bool big)
    {
        var line = new Color("2d2a32");
        var wall = new Color("f2ead8");
        // The wall takes the lower 55% of h, and the roof rises from there to the full height.
        float bodyTop = baseY - h * 0.55f;
        float roofTop = baseY - h;
        // shadow on the bank
        DrawRect(new Rect2(x + 6, baseY - 4, w, 8), new Color(0, 0, 0, 0.25f));
        // wall
        DrawRect(new Rect2(x, bodyTop, w, baseY - bodyTop), line);
        DrawRect(new Rect2(x + 2, bodyTop + 2, w - 4, baseY - bodyTop - 4), wall);
        // wooden course at the base
        DrawRect(new Rect2(x + 2, baseY - 12, w - 4, 10), wall.Darkened(0.12f));

        // roof: a trapezoid wider than the wall, so the eaves read as eaves
        var eave = new[]
        {
            new Vector2(x - 10, bodyTop + 4), new Vector2(x + 14, roofTop),
            new Vector2(x + w - 14, roofTop), new Vector2(x + w + 10, bodyTop + 4),
        };
        DrawColoredPolygon(eave, line);
        DrawColoredPolygon(new[]
        {
            eave[0] + new Vector2(3, -2), eave[1] + new Vector2(2, 2),
            eave[2] + new Vector2(-2, 2), eave[3] + new Vector2(-3, -2),
        }, roof);
        // shingle courses
        for (float yy = roofTop + 10; yy < bodyTop; yy += 10)
        {
            // t runs from 0 at the roof top to 1 at the eaves line (bodyTop + 4). Each course
            // therefore spans the roof's width at its own height, inset 4 on each side.
            float t = (yy - roofTop) / (bodyTop + 4 - roofTop);
            float l = Mathf.Lerp(x + 14, x - 10, t) + 4;
            float rgt = Mathf.Lerp(x + w - 14, x + w + 10, t) - 4;
            DrawRect(new Rect2(l, yy, rgt - l, 2), roof.Darkened(0.25f));
        }
        DrawRect(new Rect2(x + 16, roofTop + 2, w - 32, 4), roof.Lightened(0.3f));

        // door
        float dx = x + w * (big ? 0.45f : 0.62f);
        DrawRect(new Rect2(dx, baseY - 40, 24, 38), line);
        DrawRect(new Rect2(dx + 2, baseY - 38, 20, 36), new Color("7a4a2a"));
        DrawRect(new Rect2(dx + 16, baseY - 22, 3, 3), new Color("f6e05e"));

        // windows: glowing squares with muntins
        for (float wx = x + 14; wx + 28 < x + w - 8; wx += 46)
        {
            if (wx + 28 > dx - 4 && wx < dx + 28) continue; // never on the door
            DrawRect(new Rect2(wx, bodyTop + 14, 28, 24), line);
            DrawRect(new Rect2(wx + 2, bodyTop + 16, 24, 20), new Color("8fc7e8"));
            DrawRect(new Rect2(wx + 2, bodyTop + 16, 24, 8), new Color("c4e4f5"));
            DrawRect(new Rect2(wx + 13, bodyTop + 16, 2, 20), line);
        }

        if (big)
        {
            // a dormer window
            DrawRect(new Rect2(x + w / 2 - 34, bodyTop - 4, 68, 16), line);
            DrawRect(new Rect2(x + w / 2 - 32, bodyTop - 2, 64, 12), roof.Lightened(0.15f));
            DrawRect(new Rect2(x + w / 2 - 20, bodyTop + 3, 40, 2), Colors.White);
        }
        else
        {
            // a chimney
            DrawRect(new Rect2(x + w - 40, roofTop - 14, 16, 26), line);
            DrawRect(new Rect2(x + w - 38, roofTop - 12, 12, 24), new Color("a05a45"));
        }
    }

    void Fence(float a, float b)
    {
        var tex = GameContent.Texture("tiles/objects/Fence.png");
        if (tex == null) return;
        // A panel every tile, for as long as 36 units still fit before b. Each panel sits on the
        // bank height under its right part.
        for (float x = a; x + 36 < b; x += Tile)
        {
            float y = BankLine(x + 36);
            DrawTextureRect(tex, new Rect2(x, y - Tile + 14, Tile, Tile), false);
        }
    }

    void Hedges(float a, float b)
    {
        var tex = GameContent.Texture("tiles/objects/Hedge.png");
        if (tex == null) return;
        // Hedges go every 42 units while 24 still fit. Each is set on the bank under its middle, 8
        // lower than fence panels.
        for (float x = a; x + 24 < b; x += 42)
        {
            float y = BankLine(x + 24);
            DrawTextureRect(tex, new Rect2(x, y - Tile + 8, Tile, Tile), false);
        }
    }

    // ---- gate court and post (GDD 4) -------------------------------------
    void GateHouse(float x0, int seg)
    {
        // With GateX this puts the hut at x0 + 7·48 = x0 + 336.
        float gx = GateX(x0) + Tile * 3; // the hut stands well behind the post
        float y = BankLine(gx);
        var line = new Color("2d2a32");
        var wall = new Color("d8d2c4");
        var roof = new Color("4a6fa5");
        // The hut is 192 wide by 163.2 tall, standing on the bank.
        float w = Tile * 4, h = Tile * 3.4f;

        // the far end of the race is a station, not a gate (GDD 5): windows
        // and a door into the back of the hut
        DrawRect(new Rect2(gx - w / 2 + 6, y - 4, w, 8), new Color(0, 0, 0, 0.25f));
        DrawRect(new Rect2(gx - w / 2, y - h, w, h), line);
        DrawRect(new Rect2(gx - w / 2 + 2, y - h + 2, w - 4, h - 4), wall);
        // Siding lines every 14 units down the wall.
        for (float yy = y - h + 14; yy < y - 4; yy += 14)
            DrawRect(new Rect2(gx - w / 2 + 2, yy, w - 4, 2), wall.Darkened(0.12f));
        DrawRect(new Rect2(gx - w / 2 - 10, y - h - 18, w + 20, 22), line);
        DrawRect(new Rect2(gx - w / 2 - 8, y - h - 16, w + 16, 18), roof);
        DrawRect(new Rect2(gx - w / 2 - 8, y - h - 16, w + 16, 4), roof.Lightened(0.3f));
        // the door opens on the back wall the camera can see into
        DrawRect(new Rect2(gx - 28, y - Tile * 2.2f, 56, Tile * 2.2f), line);
        DrawRect(new Rect2(gx - 26, y - Tile * 2.2f + 2, 52, Tile * 2.2f), new Color("1c1a24"));
        foreach (float wx in new[] { gx - w / 2 + 14, gx + w / 2 - 40 })
        {
            DrawRect(new Rect2(wx, y - h + 18, 26, 22), line);
            DrawRect(new Rect2(wx + 2, y - h + 20, 22, 18), new Color("8fc7e8"));
        }
    }

    /// <summary>
    /// The gate's white post, standing from the banner height down towards the surface (GDD 5).
    /// </summary>
    void GatePost(float x0)
    {
        // The post is 148 long, starting at BannerY (-168) above the surface, so its foot ends 20
        // units above the surface.
        float cx = GateX(x0);
        float y = Geometry!.SurfaceY(cx, true);
        DrawRect(new Rect2(cx - 4, y + BannerY, 8, 148), new Color("e2e8f0"));
        DrawRect(new Rect2(cx + 2, y + BannerY, 2, 148), new Color(0, 0, 0, 0.25f));
    }

    // ---- ruins (GDD 5) ----------------------------------------------------
    void Ruins(float x0, float x1, int seg, SegmentLook look)
    {
        var stone = new Color("cbbd9c").Lerp(look.Walls.WallTone, 0.3f);
        var shade = stone.Darkened(0.3f);
        var line = new Color("3a3228");

        int n = 0;
        // Items are spaced 70–130 apart, stopping 40 short of the segment end. Each item's own
        // rolls use the running count n.
        for (float x = x0 + 30; x < x1 - 40; x += 70 + 60 * Hash(seg, n++, 51))
        {
            float y = BankLine(x);
            float s = Hash(seg, n, 52);
            // 55% are columns and the rest are fallen slabs. Columns with s below 0.15 stand 150
            // tall with a capital. Other columns are 50–130 tall with a broken top and a fragment
            // at the foot.
            if (s < 0.55f)
            {
                // a broken column: plinth, shaft, capital, cracked off high on some
                bool tall = s < 0.15f;
                float h = tall ? 150 : 50 + 80 * Hash(seg, n, 53);
                float w = 26;
                DrawRect(new Rect2(x - 4, y - 10, w + 8, 12), line);
                DrawRect(new Rect2(x - 2, y - 8, w + 4, 8), shade);
                DrawRect(new Rect2(x, y - h, w, h - 8), line);
                DrawRect(new Rect2(x + 2, y - h + 2, w - 4, h - 10), stone);
                DrawRect(new Rect2(x + w - 8, y - h + 2, 6, h - 10), shade);
                // Flutes every 6 units across the shaft.
                for (float fl = x + 7; fl < x + w - 8; fl += 6)
                    DrawRect(new Rect2(fl, y - h + 4, 1, h - 14), shade);
                if (tall)
                {
                    DrawRect(new Rect2(x - 8, y - h - 14, w + 16, 16), line);
                    DrawRect(new Rect2(x - 6, y - h - 12, w + 12, 12), stone);
                    DrawRect(new Rect2(x - 6, y - h - 4, w + 12, 2), shade);
                }
                else
                {
                    DrawColoredPolygon(new[]
                    {
                        new Vector2(x, y - h + 1), new Vector2(x + 8, y - h - 10),
                        new Vector2(x + 14, y - h - 2), new Vector2(x + 20, y - h - 14),
                        new Vector2(x + w, y - h + 1),
                    }, stone);
                    DrawPolyline(new[]
                    {
                        new Vector2(x, y - h + 1), new Vector2(x + 8, y - h - 10),
                        new Vector2(x + 14, y - h - 2), new Vector2(x + 20, y - h - 14),
                        new Vector2(x + w, y - h + 1),
                    }, line, 2);
                    // the broken-off piece lying at the foot
                    Ellipse(new Vector2(x + w + 30, y - 8), 18, 9, line);
                    DrawRect(new Rect2(x + w + 14, y - 18, 22, 16), stone);
                    Ellipse(new Vector2(x + w + 36, y - 10), 8, 8, shade);
                }
            }
            else
            {
                // a fallen slab, propped where it lies
                float wide = 44 + 30 * Hash(seg, n, 54), thick = 34 + 30 * Hash(seg, n, 55);
                // The lean is within ±0.1 radians. DrawSetTransform moves the origin to the slab's
                // foot and rotates about it, so the rects below are drawn upward from (0, 0).
                float lean = (Hash(seg, n, 56) - 0.5f) * 0.2f;
                DrawSetTransform(new Vector2(x, y), lean);
                DrawRect(new Rect2(-2, -thick - 2, wide + 4, thick + 4), line);
                DrawRect(new Rect2(0, -thick, wide, thick), stone);
                DrawRect(new Rect2(wide - 6, -thick, 6, thick), shade);
                // chiselled glyphs, one face each
                for (int gx = 0; gx < (int)((wide - 12) / 12); gx++)
                    for (int gy = 0; gy < (int)((thick - 8) / 14); gy++)
                        Glyph(new Vector2(6 + gx * 12, -thick + 6 + gy * 14), (int)(Hash(seg * 31 + gx, n * 7 + gy, 57) * 6), shade);
                // Resets the transform so later drawing is neither moved nor rotated.
                DrawSetTransform(Vector2.Zero);
            }
        }
    }

    void Glyph(Vector2 at, int kind, Color c)
    {
        // Kinds 0–4 are distinct marks, and any other value draws a cross.
        switch (kind)
        {
            case 0: DrawArc(at + new Vector2(4, 4), 4, 0, Mathf.Tau, 8, c, 2); DrawRect(new Rect2(at.X + 3, at.Y + 3, 2, 2), c); break;
            case 1: DrawArc(at + new Vector2(4, 4), 4, 0, Mathf.Tau, 8, c, 2); break;
            case 2: DrawRect(new Rect2(at.X, at.Y, 2, 9), c); DrawRect(new Rect2(at.X + 4, at.Y, 2, 9), c); break;
            case 3: DrawPolyline(new[] { at, at + new Vector2(8, 0), at + new Vector2(8, 8), at + new Vector2(2, 8) }, c, 2); break;
            case 4: DrawPolyline(new[] { at + new Vector2(0, 8), at + new Vector2(4, 0), at + new Vector2(8, 8) }, c, 2); break;
            default: DrawRect(new Rect2(at.X, at.Y + 3, 9, 2), c); DrawRect(new Rect2(at.X + 3, at.Y, 2, 9), c); break;
        }
    }

    // ---- dunes (GDD 5) ----------------------------------------------------
    /// <summary>
    /// Overlapping dune rows along the bank of a desert branch.
    /// </summary>
    void Dunes(float x0, float x1, int seg)
    {
        var sand = new Color("e6c483");
        var drift = sand.Darkened(0.18f);
        int n = 0;
        for (float x = x0; x < x1; )
        {
            // Dunes are 160–300 wide and 30–70 high. The base sits 6 below the bank line under the
            // dune's middle.
            float w = 160 + 140 * Hash(seg, n, 58), h = 30 + 40 * Hash(seg, n, 59);
            float y = BankLine(x + w / 2) + 6;
            // a dune is a mound of its own: it crowns off its own boundary, not the track's
            var crest = new List<Vector2> { new(x, y) };
            var slip = new List<Vector2> { new(x + 0.62f * w, y - h) };
            // Seventeen samples at t = k/16. The sine brings the profile to full height at t 0.62,
            // and the cosine brings it back to the base at t 1. For example, t = 0.31 gives
            // sin(π/4) ≈ 0.707, so that point is 0.707·h above the base.
            for (int k = 0; k <= 16; k++)
            {
                // these rise like a proper mound, steep behind and easing off down the slip face
                float t = k / 16f;
                float top = y - h * (t < 0.62f
                    ? Mathf.Sin(t / 0.62f * Mathf.Pi / 2)
                    : Mathf.Cos((t - 0.62f) / (1 - 0.62f) * Mathf.Pi / 2));
                var at = new Vector2(x + t * w, top);
                // The peak at t = 0.62 is added to both lists outside this loop, so the two
                // polygons share their peak vertex.
                if (t <= 0.62f) crest.Add(at);
                if (t >= 0.62f) slip.Add(at);
            }
            crest.Add(new Vector2(x + 0.62f * w, y - h));
            crest.Add(new Vector2(x + 0.62f * w, y));
            slip.Add(new Vector2(x + w, y));
            slip.Add(new Vector2(x + 0.62f * w, y));
            // The mass and the face share an anchor — the bank under the dune's middle — so no
            // seam opens between them.
            DrawColoredPolygon(crest.ToArray(), sand);
            DrawColoredPolygon(slip.ToArray(), drift);
            // The outline drops crest's first and last points (the two base corners), so only the
            // lit top edge is stroked.
            DrawPolyline(crest.GetRange(1, crest.Count - 2).ToArray(), sand.Lightened(0.3f), 2);
            // Advancing by 70% of the width makes each dune overlap the next. The loop runs until
            // x reaches x1, so the last dune can extend past the segment.
            x += w * 0.7f; // dunes overlap, the way they do on the ground
            n++;
        }
    }

    /// <summary>
    /// Gate positions are four tiles (192) into the segment. GateHouse and GatePost both build on
    /// this.
    /// </summary>
    public static float GateX(float x0) => x0 + Tile * 4;

    void Ladders(float x0, float x1, SegmentLook look)
    {
        // A ladder every 7 tiles, starting 3 in and stopping a tile before the end. Each rises 264
        // from just above the band, with rails 30 apart and rungs every 16.
        for (float x = x0 + Tile * 3; x < x1 - Tile; x += Tile * 7)
        {
            float foot = Geometry!.SurfaceY(x, true) + BandTop - 4;
            float top = foot - 264;
            foreach (float rail in new[] { x, x + 30 })
            {
                DrawRect(new Rect2(rail - 1, top, 8, foot - top), TimberDark);
                DrawRect(new Rect2(rail, top, 4, foot - top), TimberLight);
            }
            for (float rung = top + 10; rung < foot - 4; rung += 16)
            {
                DrawRect(new Rect2(x + 4, rung - 1, 28, 6), TimberDark);
                DrawRect(new Rect2(x + 4, rung, 28, 3), Timber);
            }
        }
    }

    /// <summary>Lit windows along an indoor stretch's back wall, one every five tiles.</summary>
    void Windows(float x0, float x1, SegmentLook look)
    {
        var g = Geometry!;
        for (float x = x0 + Tile * 2; x < x1 - Tile * 2; x += Tile * 5)
        {
            // The surface plus BandTop - 96 + 12 puts each window near the bank line, 2 units
            // under BankLine's height.
            float y = g.SurfaceY(x, true) + BandTop - Tile * 2 + 12;
            DrawRect(new Rect2(x - 4, y - 4, Tile + 8, Tile + 8), look.Walls.WallTone.Darkened(0.4f));
            DrawRect(new Rect2(x, y, Tile, Tile), new Color("ffe9a8"));
            DrawRect(new Rect2(x + Tile / 2 - 2, y, 4, Tile), TimberDark);
            DrawRect(new Rect2(x, y + Tile / 2 - 2, Tile, 4), TimberDark);
        }
    }

    /// <summary>Flights of steps up the bank behind the band, one every six tiles.</summary>
    void Stairs(float x0, float x1, SegmentLook look)
    {
        var g = Geometry!;
        var stone = look.Walls.WallTone;
        for (float x = x0 + Tile * 2; x < x1 - Tile * 2; x += Tile * 6)
        {
            // Each flight starts at the band top under its left edge. For tread k the width is 72
            // - 4k and the offset 2k, so tread 7 is 44 wide.
            float foot = g.SurfaceY(x, true) + BandTop;
            // Eight treads, each 12 up and 8 back, narrowing toward the top.
            for (int k = 0; k < 8; k++)
            {
                float y = foot - (k + 1) * 12;
                DrawRect(new Rect2(x + k * 2, y, Tile * 1.5f - k * 4, 12), stone.Darkened(0.1f + k * 0.03f));
                DrawRect(new Rect2(x + k * 2, y, Tile * 1.5f - k * 4, 3), stone.Lightened(0.25f));
            }
        }
    }

    void Ledges(float x0, float x1)
    {
        var g = Geometry!;
        // A lip every 240 units from two tiles in: a pale 8-wide strip down the whole band, then a
        // shadow fading out over the next 22 units.
        for (float x = x0 + Tile * 2; x < x1 - Tile; x += 240)
        {
            float y = g.SurfaceY(x, true);
            var lip = new[]
            {
                new Vector2(x, y + BandTop), new Vector2(x + 8, y + BandTop),
                new Vector2(x + 8, y + BandBottom), new Vector2(x, y + BandBottom),
            };
            DrawColoredPolygon(lip, new Color(1, 1, 0.9f, 0.45f));
            DrawPolygon(new[]
            {
                new Vector2(x + 8, y + BandTop), new Vector2(x + 30, y + BandTop),
                new Vector2(x + 30, y + BandBottom), new Vector2(x + 8, y + BandBottom),
            }, new[]
            {
                new Color(0, 0, 0, 0.4f), new Color(0, 0, 0, 0),
                new Color(0, 0, 0, 0), new Color(0, 0, 0, 0.4f),
            });
            // A short dark drop just below the band under the lip.
            DrawRect(new Rect2(x, y + BandBottom, 10, 18), new Color(0, 0, 0, 0.35f));
        }
    }

    void Jump(float x1, SegmentLook look)
    {
        var g = Geometry!;
        // The ramp covers the last two tiles of the segment. Its 6-wide slats follow the surface,
        // and Timber falls on d values that are multiples of 12, so the colours alternate.
        float ramp = x1 - Tile * 2;
        for (float d = 0; d < Tile * 2; d += 6)
        {
            float y = g.SurfaceY(ramp + d, true);
            DrawRect(new Rect2(ramp + d, y + BandTop, 6, BandBottom - BandTop),
                new Color(d % 12 == 0 ? Timber : TimberLight, 0.75f));
        }
        // Reads the surface at the segment's very end with the false flag. BuildPieces uses that
        // flag for a piece's right end.
        float lip = g.SurfaceY(x1 - 1, false);
        DrawRect(new Rect2(x1 - 6, lip + BandTop, 6, BandBottom - BandTop), TimberDark);
        // chevrons pointing at the ramp
        for (int k = 0; k < 3; k++)
        {
            // Three chevrons start three tiles before the ramp, 28 apart, and are centred in the
            // band at BandTop + 168 = 144 below the surface.
            float ax = ramp - Tile * 3 + k * 28;
            float ay = g.SurfaceY(ax, true) + BandTop + BandRows * Tile / 2;
            DrawPolyline(new[]
            {
                new Vector2(ax, ay - 30), new Vector2(ax + 16, ay), new Vector2(ax, ay + 30),
            }, new Color("f6e05e"), 6);
        }
    }

    void Vents(float x0, float x1)
    {
        // Uses the same spots VentSpots yields for the given range. Each vent is squashed to 40%
        // height with a transform, which is reset after every one.
        foreach (var (at, _) in VentSpots(Geometry!, x0, x1))
        {
            DrawSetTransform(at, 0, new Vector2(1, 0.4f));
            DrawCircle(Vector2.Zero, 20, new Color("2a2320"));
            DrawCircle(Vector2.Zero, 14, new Color("0d0a09"));
            DrawArc(Vector2.Zero, 20, Mathf.Pi, Mathf.Tau, 12, new Color(1, 1, 1, 0.25f), 3);
            DrawSetTransform(Vector2.Zero);
        }
    }

    /// <summary>Where a vent segment's vents sit, with each one's phase.</summary>
    public static IEnumerable<(Vector2 At, float Phase)> VentSpots(TrackGeometry g, float x0, float x1)
    {
        int n = 0;
        // A vent every 90 units from 60 in, stopping 40 before the end.
        for (float x = x0 + 60; x < x1 - 40; x += 90, n++)
        {
            // n·5 mod 11 steps through the rows 0, 5, 10, 4, 9 … before repeating. n = 2 gives row
            // 10.5, so that vent sits 10.5·24 + 6 = 258 below the surface. Every offset falls
            // between 18 and 258, inside the band. The phase is n·0.37 wrapped into [0, 1).
            float row = n * 5 % 11 + 0.5f;
            yield return (new Vector2(x, g.SurfaceY(x, true) + row * 24 + 6), n * 0.37f % 1);
        }
    }

    void Pond(float x0, float x1)
    {
        var g = Geometry!;
        var pad = new Color("4f9a4a");
        for (float x = x0 + 20; x < x1 - 20; x += 22)
        {
            // The column index comes from world x, so reed heights and pads stay fixed for a given
            // place.
            int n = (int)(x / 22);
            float y = g.SurfaceY(x, true);
            // reeds along both banks
            for (int k = 0; k < 3; k++)
            {
                float rx = x + k * 7;
                float back = 18 + 16 * Hash(n, k, 31);
                float front = 22 + 18 * Hash(n, k, 32);
                // Back reeds rise 18–34 from the band top, and front reeds rise 22–40 from just
                // below the band bottom.
                DrawLine(new Vector2(rx, y + BandTop + 4), new Vector2(rx + 2, y + BandTop + 4 - back), new Color("3e7d3a"), 3);
                DrawLine(new Vector2(rx, y + BandBottom + 6), new Vector2(rx - 2, y + BandBottom + 6 - front), new Color("5aa54f"), 3);
                // The middle reed of a column gets a brown head 40% of the time.
                if (k == 1 && Hash(n, k, 33) < 0.4f)
                    DrawRect(new Rect2(rx - 1, y + BandBottom + 6 - front - 4, 5, 10), new Color("7a4a2a"));
            }
            // a lily pad near one edge
            if (Hash(n, 0, 34) < 0.45f)
            {
                // Pads sit either 0.6 tiles (y 4.8) or 5.8 tiles (y 254.4) into the band, near one
                // edge or the other.
                float py = y + BandTop + (Hash(n, 1, 34) < 0.5f ? 0.6f : 5.8f) * Tile;
                DrawSetTransform(new Vector2(x, py), 0, new Vector2(1, 0.45f));
                DrawCircle(Vector2.Zero, 12, pad.Darkened(0.3f));
                DrawCircle(Vector2.Zero, 10, pad);
                DrawSetTransform(Vector2.Zero);
            }
        }
    }

    /// <summary>
    /// Height of a scenery top relative to the surface. Unlisted tops get -120.
    /// </summary>
    public static float SceneryTop(string top) => top switch
    {
        "canopy" => -1080,
        "fields" => -72,
        "stands" => -216,
        _ => -120,
    };

    static int TopRow(string top) => top switch
    {
        "fields" => 1,
        "stands" => 2,
        _ => 0,
    };

    /// <summary>
    /// Ground tint per hazard. Unlisted hazards get the default tan.
    /// </summary>
    public static Color HazardColor(Hazard h) => h switch
    {
        Hazard.Sand => new Color("e6c97c"),
        Hazard.Ice => new Color("c4ecf7"),
        Hazard.Mud => new Color("72502f"),
        Hazard.TallGrass => new Color("3e8e3a"),
        Hazard.Embers => new Color("b8452b"),
        Hazard.ToxicMarsh => new Color("8f5aa9"),
        _ => new Color("caa36a"),
    };

    public override void _Ready()
    {
        // The plates child keeps a reference back to this node. _Draw dereferences _plates with !,
        // so it assumes _Ready has already run.
        _plates = new TrackPlates { Track = this };
        AddChild(_plates);
    }

    public override void _Draw()
    {
        // Both lists are rebuilt from scratch every draw, so boxes never carry over from a
        // previous frame.
        Plates.Clear();
        _plateText.Clear();
        var pieces = BuildPieces();
        // types[p] has Rows entries per piece: 0 for the margins, and 1 or 2 for band rows.
        var types = pieces.Select(TypesFor).ToArray();
        if (Ground)
        {
            for (int p = 0; p < pieces.Count; p++)
                DrawPiece(pieces, types, p);
        }

        var g = Geometry!;
        var font = ThemeDB.FallbackFont;
        int count = g.Course.Segments.Length;
        for (int i = 0; i < count; i++)
        {
            // Props3d skips stands entirely.
            if (Props3d) continue;
            // Stands go behind any segment whose look's Top is "stands", and behind the final
            // segment when FinishStands is on. The first segment's stands reach back to -RunUp and
            // the last one's forward to TotalX + RunOut.
            if (Theme!.Looks[i].Top == "stands" || (FinishStands && g.Course.Segments[i].Kind == SegmentKind.Final))
                DrawStands(i == 0 ? -RunUp : g.StartX[i], i + 1 == count ? g.TotalX + RunOut : g.StartX[i + 1]);
        }

        // Set dressing is drawn after the ground and stands, so it lies over them.
        DrawSegmentSets();

        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            var seg = g.Course.Segments[i];
            // Rails run 18 above the surface along any segment whose look asks for them, unless
            // Props3d is on.
            if (Theme!.Looks[i].Rails && !Props3d)
                DrawRail(g.StartX[i], g.StartX[i + 1], -18);
            // Bend kerbs only show when Bends is switched on.
            if (Bends && seg.Bend != 0)
                DrawBend(g.StartX[i], g.StartX[i + 1], seg.Bend);
            // Berry segments get a tree 200 units in, unless the Props3d checks skip it.
            if (seg.Kind == SegmentKind.Berry
                && (!Props3d || (!Hd2d.Hd2dTerrain.SolidBerryTree(seg.Kind) && !Art.ArtCourse.Dresses(g.Course))))
                DrawBerryTree(g.StartX[i] + 200, g.StartY[i], seg.Label);
            if (seg.Kind == SegmentKind.Focus
                && (!Props3d || (!Hd2d.Hd2dTerrain.SolidPuzzle(seg.Kind) && !Art.ArtCourse.Dresses(g.Course))))
                DrawPuzzle(g.StartX[i] + 40, g.StartY[i], Theme.Looks[i]);
            if (seg.Fork != null)
                DrawFork(i, seg, font);
        }

        // distance posts every hundred
        for (int m = 100; m < g.Course.Length; m += 100)
        {
            float x = m * 10f;
            float y = g.SurfaceY(x, false) + BandTop + 4;
            if (Props3d) continue;
            DrawRect(new Rect2(x - 2, y - 26, 4, 26), Colors.White);
            DrawRect(new Rect2(x - 2, y - 26, 4, 26), new Color(0, 0, 0, 0.35f), false, 1);
            DrawPlate(new Vector2(x + 4, y - 38), $"{m}", font, 11, new Color("f6e05e"));
        }

        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            // With Props3d, only the name board's box is recorded in Plates and no sign is drawn
            // here.
            var (name, length) = SignText(g.Course, i);
            var at = new Vector2(g.StartX[i] + 30, g.SurfaceY(g.StartX[i] + 30, true) + BandTop);
            if (Props3d)
                Plates.Add(Hd2d.Hd2dTerrain.NameBoardBox(g, i, at.Y));
            else
                DrawSign(at, name + " · " + length, font);
        }

        // The start line is at x 0 with its post 1.5 tiles behind it. The finish line and its post
        // are both at TotalX.
        DrawStartFinish(0, g.StartY[0], -Tile * 1.5f);
        DrawStartFinish(g.TotalX, g.StartY[^1], g.TotalX);
        // Queued after _plateText is filled, so the plates node redraws with this frame's plates.
        _plates!.QueueRedraw();
    }

    /// <summary>
    /// Paints the recorded plates onto the given canvas item, not onto this node. Each plate is a
    /// dark translucent box, a 2-unit border inset 2, and white text 7 from the left edge and 6 up
    /// from the bottom.
    /// </summary>
    public void DrawPlates(CanvasItem on)
    {
        foreach (var (box, text, font, size, border) in _plateText)
        {
            on.DrawRect(box, new Color(0.08f, 0.12f, 0.26f, 0.88f));
            on.DrawRect(box.Grow(-2), new Color(border, 0.9f), false, 2);
            on.DrawString(font, new Vector2(box.Position.X + 7, box.End.Y - 6), text,
                HorizontalAlignment.Left, -1, size, Colors.White);
        }
    }

    /// <summary>A segment's sign: its name, and its kind with its length.</summary>
    public static (string Name, string Length) SignText(Course course, int i)
    {
        // An empty label names the segment by its kind. Otherwise the label is looked up in
        // GameText under a key built from the course key, the segment index and "label".
        var seg = course.Segments[i];
        string kind = CourseInfo.KindName(seg.Kind.ToString().ToLowerInvariant());
        string name = string.IsNullOrEmpty(seg.Label)
            ? kind
            : GameText.Content(ContentKeys.Segment(course.Key, i, "label"), seg.Label);
        // Hazard segments show the hazard's name in the length line instead of the kind.
        string what = seg.Kind == SegmentKind.Hazard ? PaddockText.HazardName(seg.Hazard) : kind;
        // The length is formatted with the invariant culture, so its digits do not change with the
        // player's locale.
        return (name, GameText.Format("race.sign.length", new KeywordArgs()
            .Set("kind", what, Tone.Plain)
            .Set("length", seg.Length.ToString(CultureInfo.InvariantCulture), Tone.Plain)));
    }

    // ============================================================ drawn pieces

    /// <summary>
    /// Cuts the course into tile-wide pieces, plus a cut at every segment boundary, from the
    /// lead-in to the run-out.
    /// </summary>
    List<Piece> BuildPieces()
    {
        // Pieces are world-space spans, each tied to one segment and holding its two end heights.
        var g = Geometry!;

        // Piece boundaries are GLOBAL multiples of a tile plus every segment boundary — the same
        // `startX = index·48` basis the whole track shares (GDD 12).
        var bounds = new SortedSet<float>();
        // Cuts fall every tile from Floor(-2000 / 48)·48 = -42·48 = -2016 up to TotalX + RunOut.
        for (float b = Mathf.Floor(-RunUp / Tile) * Tile; b <= g.TotalX + RunOut; b += Tile)
            bounds.Add(b);
        // Segment starts are cut too. The SortedSet drops any start that already lies on the tile
        // grid, and keeps every cut in order.
        foreach (var sx in g.StartX) bounds.Add(sx);
        var cuts = bounds.ToArray();

        var pieces = new List<Piece>();
        for (int k = 0; k + 1 < cuts.Length; k++)
        {
            float a = cuts[k], b = cuts[k + 1];
            // Skips slivers under half a unit, where a segment start lands just off a tile line.
            if (b - a < 0.5f) continue;
            // The segment is the one at the piece's midpoint, clamped to a valid index. Lead-in
            // pieces left of 0 are forced to segment 0.
            int seg = Mathf.Clamp(g.SegmentAt((a + b) / 2), 0, g.Course.Segments.Length - 1);
            if ((a + b) / 2 < 0) seg = 0;
            // The left end reads the surface with true and the right end with false.
            float ya = g.SurfaceY(a, true), yb = g.SurfaceY(b, false);
            // the run-out past the finish and the lead-in before the start are held at their
            // ends' own ground level
            if (a >= g.TotalX) ya = yb = g.StartY.Last();
            if (b <= 0) ya = yb = g.StartY[0];
            // Lower is set when this piece's left end lies more than half a tile (24) further down
            // the screen than the previous piece's right end. For example, a previous YB of 100
            // and a ya of 130 gives 30 > 24.
            pieces.Add(new Piece(a, b, (int)Mathf.Floor(a / Tile), ya, yb, seg,
                pieces.Count > 0 && ya - pieces[^1].YB > Tile / 2));
        }
        return pieces;
    }

    /// <summary>
    /// One piece of ground: its rows of tiles sheared from its left height to its right (the back
    /// and front margins in the walls' stone, the band's rolled cells in wall or floor, ragged
    /// into the previous look at a seam), the route's edge over it, then its look's set.
    /// </summary>
    void DrawPiece(List<Piece> pieces, int[][] types, int p)
    {
        // Every band row is drawn whole, including rows the Seam swap replaces with the previous
        // segment's tileset.
        var piece = pieces[p];
        var look = Theme!.Looks[piece.Segment];
        float w = piece.B - piece.A;
        // The source maps world-wide at half the drawn size, so seams line up piece to piece.
        float srcX = Mathf.PosMod(piece.A, Tile) / 2;
        // The x axis (1, slope) with the y axis (0, 1) maps local (x, y) to world (A + x, YA + y +
        // x·slope). Columns stay upright while rows follow the slope. For w 48, YA 100 and YB 124,
        // the slope is 0.5 and the right edge sits 24 lower.
        DrawSetTransformMatrix(new Transform2D(new Vector2(1, (piece.YB - piece.YA) / w), new Vector2(0, 1), new Vector2(piece.A, piece.YA)));
        for (int r = 0; r < Rows; r++)
        {
            // Row 0 starts at -120, two tiles above the band, and the last of the 16 rows ends at
            // 648.
            float y = BandTop + (r - BackRows) * Tile;
            int type = types[p][r];
            // Type 1 draws the Secondary tileset and type 2 the Floor tileset, each possibly
            // swapped by Seam at a segment's start. Anything else draws the walls in a dimmed
            // blue-grey tone.
            var (set, kind, tone) = type switch
            {
                1 => (Seam(piece, r, l => l.Secondary) ?? look.Secondary, TileKind.Secondary, Colors.White),
                2 => (Seam(piece, r, l => l.Floor) ?? look.Floor, TileKind.Floor, Colors.White),
                _ => (look.Walls, TileKind.Wall, new Color(0.7f, 0.7f, 0.75f, 1)),
            };
            var region = set.Region(kind, 7);
            DrawTextureRectRegion(set.Texture, new Rect2(0, y, w + 0.5f, Tile + 0.5f),
                new Rect2(region.Position.X + srcX, region.Position.Y, w / 2, Tile / 2), tone);
        }
        // The canopy style overrides the look's own Top. Without it, only "ledge" tops get an edge
        // face.
        if (Style == "canopy") DrawCanopy(look, w, srcX, piece.Column);
        else if (look.Top == "ledge") DrawLedgeFace(look, w, srcX);
        // The set is drawn before the transform is reset, so it shears with the piece.
        DrawPieceSet(look, piece, w, srcX);
        // A piece that drops more than half a tile below the last shows the step's shadow.
        if (piece.Lower) DrawRect(new Rect2(0, BandTop, 6, BandBottom - BandTop), new Color(0, 0, 0, 0.35f));
        // Later drawing in _Draw is in plain world coordinates, so the shear must be removed here.
        DrawSetTransformMatrix(Transform2D.Identity);
    }

    /// <summary>
    /// 2 + 7 + 7 = 16 rows per piece.
    /// </summary>
    static int Rows => BackRows + BandRows + FrontRows;

    int[] TypesFor(Piece p)
    {
        var look = Theme!.Looks[p.Segment];
        var types = new int[Rows];
        // Margin rows are always type 0. Only the seven band rows are rolled.
        for (int r = 0; r < Rows; r++)
        {
            int k = r - BackRows;
            if (k is < 0 or >= BandRows)
            {
                types[r] = 0;
                continue;
            }
            // the wall is rolled per 2×2 block of source cells, the same key both floor kinds use:
            // at cell-level keys a mostly-wall route streaks into per-cell horizontal noise
            bool wall = look.Secondary != null
                && (look.Cover >= 1 || Hash((p.Column + k / 2) / 2, k / 2, 11) < look.Cover);
            types[r] = wall ? 1 : 2;
        }
        return types;
    }

    void DrawCanopy(SegmentLook look, float w, float srcX, int column)
    {
        var walls = look.Walls;
        var wallShape = walls.Region(TileKind.Wall, Autotile.Shape(124));
        var sky = walls.Region(TileKind.Wall, 7);
        // Rows of wall shrinking toward the horizon, each darker and bluer than the last and
        // staggered half a tile on alternate rows.
        var steps = new (float Y, float H, Color Tone, float Shift)[CanopyRows];
        // Starts at -100.8, a little above the back rows' lower tile.
        var y = -2.1f * Tile; // the wall starts resolving where the band ends
        var step = Tile;
        for (int k = 0; k < CanopyRows; k++)
        {
            // Each row is 8% shorter than the last, so row 0 is 44.16 tall.
            step *= 0.92f;
            // depth reaches 1 at k = 13 and stays there. The tone then holds at (0.45, 0.5, 0.7),
            // the darkest and bluest it gets.
            float depth = Mathf.Min(1, (k + 1) / 14f);
            steps[k] = (y - step, step,
                new Color(1 - 0.55f * depth, 1 - 0.5f * depth, 1 - 0.3f * depth, 1),
                (k % 2 == 0 ? 0.5f : 0) * Tile + k * 7);
            // Rows move up by 60% of their height but are drawn 1.6 times as tall, so each one
            // overlaps its neighbours.
            y -= step * 0.6f;
        }
        // above the farthest row, one strip of the sky cell stretched up in that row's tone, darkened
        var top = steps[^1];
        // The strip runs from 400 above the farthest row down to -1.5·Tile = -72, where its height
        // expression lands its bottom edge.
        DrawTextureRectRegion(walls.Texture, new Rect2(0, top.Y - 400, w + 0.5f, -1.5f * Tile - top.Y + 400),
            new Rect2(sky.Position.X + srcX, sky.Position.Y, w / 2, Tile / 2),
            top.Tone.Darkened(0.35f));
        // The farthest row is drawn first, so each nearer row covers the one behind it.
        for (int i = CanopyRows - 1; i >= 0; i--)
        {
            var (y0, h, tone, shift) = steps[i];
            for (float x = 0; x < w;)
            {
                // Source mapping is world-wide: the view x plus the row's own shift, as the floor's.
                float off = Mathf.PosMod(srcX * 2 + x + shift, Tile) / 2;
                float ww = Mathf.Min(w - x, Tile - off * 2);
                DrawTextureRectRegion(walls.Texture, new Rect2(x, y0, ww + 0.5f, h * 1.6f + 0.5f),
                    new Rect2(wallShape.Position.X + off, wallShape.Position.Y, ww / 2, Tile / 2), tone);
                x += ww;
            }
        }
    }

    /// <summary>
    /// The high route's edge: a grey face a tile tall above the band, shading darker toward the
    /// surface and lined with the source's ledge courses.
    /// </summary>
    void DrawLedgeFace(SegmentLook look, float w, float srcX)
    {
        var walls = look.Walls;
        var face = walls.Region(TileKind.Wall, 7);
        // The face spans one tile, from -72 to the band top at -24.
        float top = BandTop - Tile;
        // a grey slab across the reach, broken by the source's own shading tiles
        DrawTextureRectRegion(walls.Texture, new Rect2(0, top, w + 0.5f, Tile + 0.5f),
            new Rect2(face.Position.X + srcX, face.Position.Y + 6, w / 2, 18),
            new Color(0.5f, 0.5f, 0.58f, 1));
        DrawPolygon(new[]
        {
            new Vector2(0, top), new Vector2(w + 0.5f, top),
            new Vector2(w + 0.5f, BandTop), new Vector2(0, BandTop),
        }, new[] { new Color(0, 0, 0, 0.05f), new Color(0, 0, 0, 0.05f),
                   new Color(0, 0, 0, 0.45f), new Color(0, 0, 0, 0.45f) });
        // the source's own ledge line under the surface
        for (float y = top + 10; y < BandTop - 4; y += 10)
            DrawRect(new Rect2(0, y, w + 0.5f, 2), new Color(0, 0, 0, 0.2f));
        DrawRect(new Rect2(0, top, w + 0.5f, 4), new Color(1, 1, 0.9f, 0.35f));
        DrawRect(new Rect2(0, top + 4, w + 0.5f, 2), new Color(0, 0, 0, 0.3f));
    }

    /// <summary>
    /// The previous segment's tileset carried a cell or two into this segment at its start, so
    /// the transition between two looks is a ragged edge rather than a straight cut. Null where
    /// this piece keeps its own tileset.
    /// </summary>
    DungeonTileset? Seam(Piece piece, int row, Func<SegmentLook, DungeonTileset> part)
    {
        int seg = piece.Segment;
        // The first segment has nothing before it to carry in.
        if (seg == 0) return null;
        var g = Geometry!;
        // 0.01: a piece can begin a hair inside its own cell through float error
        int cell = (int)Mathf.Floor((piece.A - g.StartX[seg]) / Tile + 0.01f);
        if (cell > 1) return null;
        var above = part(Theme!.Looks[seg - 1]);
        // Neighbouring looks with the same tileset have no seam to show.
        if (above == part(Theme.Looks[seg])) return null;
        // keyed on the segment's column and pairs of rows, so each edge is a crisp drawn line
        if (Hash((int)Mathf.Floor(g.StartX[seg] / Tile),
                 (row - BackRows) / 2 * 2 + (Hash(seg, row, 9) < 0.35f ? 1 : 0), 21)
            >= (cell == 0 ? 0.6f : 0.25f))
            return null; // indented into its whole cell
        return above;
    }

    /// <summary>A stable pseudo-random value in [0, 1) for a cell and a salt.</summary>
    static float Hash(int a, int b, int salt)
    {
        // Each input is widened to 64 bits and multiplied by its own fixed odd constant, and the
        // three products are XORed. Negative ints are reinterpreted as uint, so they hash as well.
        ulong h = (uint)a * 0x9E3779B97F4A7C15UL ^ (uint)b * 0xC2B2AE3D27D4EB4FUL ^ (ulong)salt * 0x165667B19E3779F9UL;
        // Shift-XOR and multiply steps spread every input bit across the word.
        h = (h ^ h >> 31) * 0xBF58476D1CE4E5B9UL;
        // Keeps the top 24 bits and divides by 2^24, so the result lies in [0, 1) with 24-bit
        // steps.
        return ((h ^ h >> 29) >> 40) / 16777216f;
    }

    void DrawFork(int i, Segment seg, Font font)
    {
        var g = Geometry!;
        float x0 = g.StartX[i], x1 = g.StartX[i + 1];
        // Swim forks draw as white, thinner dashes with wave crests. Every other fork draws as
        // purple dashes.
        bool surf = seg.Fork.Kind == SegmentKind.Swim;
        var colour = surf ? new Color(1, 1, 1, 0.75f) : new Color("b794f4");
        // a dashed line along the alternative route, with wave crests over a water route
        int n = 0;
        // Steps of 20 where only even n draw, so the route shows as 12-unit dashes every 40 units.
        // Each dash follows AltY at its fraction across the segment.
        for (float x = x0; x + 20 <= x1; x += 20, n++)
        {
            if (n % 2 == 1) continue;
            var from = new Vector2(x, g.AltY(i, (x - x0) / (x1 - x0)) + 4);
            var to = new Vector2(x + 12, g.AltY(i, (x + 12 - x0) / (x1 - x0)) + 4);
            DrawLine(from, to, colour, surf ? 3 : 4);
            // Wave crests appear on every sixth step, one per 120 units, 16 above the dash.
            if (surf && n % 6 == 0)
                DrawArc(from + new Vector2(0, -16), 8, Mathf.Pi * 0.9f, Mathf.Pi * 1.9f, 8, new Color(1, 1, 1, 0.5f), 2);
        }
        float px = x0 + 260;
        string text = GameText.Format("race.sign.fork", new KeywordArgs()
            .Set("name", GameText.Content(ContentKeys.Segment(g.Course.Key, i, "fork"), seg.Fork.Label), Tone.Plain)
            .Set("who", PaddockText.ForkWho(seg.Fork.Requires), Tone.Plain)
            .Set("length", seg.Fork.Length.ToString(CultureInfo.InvariantCulture), Tone.Plain));
        // The plate sits 260 units in, 46 above the alternative route's height there.
        DrawPlate(new Vector2(px, g.AltY(i, 260 / (x1 - x0)) - 46), text, font, 13, colour);
    }

    void DrawSign(Vector2 at, string text, Font font)
    {
        var tex = GameContent.Texture("tiles/objects/Sign.png");
        if (tex != null)
            DrawTextureRect(tex, new Rect2(at.X - 40, at.Y - 64, 80, 80), false);
        // The plate goes 92 above at.Y, over the sign board.
        DrawPlate(new Vector2(at.X - 8, at.Y - 92), text, font, 13, new Color("f6e05e"));
    }

    /// <summary>Queues a text plate for the plates node and records its box.</summary>
    public void DrawPlate(Vector2 at, string text, Font font, int size, Color border)
    {
        // The box is the text extent plus 14 wide and 6 tall. Its top is at at.Y - extent.Y + 2,
        // so with DrawPlates' 6-up offset the text baseline lands 2 below at.Y.
        var extent = font.GetStringSize(text, HorizontalAlignment.Left, -1, size);
        var box = new Rect2(at.X, at.Y - extent.Y + 2, extent.X + 14, extent.Y + 6);
        Plates.Add(box);
        _plateText.Add((box, text, font, size, border));
    }

    void DrawBerryTree(float x, float y, string label)
    {
        var tree = GameContent.Texture("tiles/objects/Tree_Town.png");
        // Labels containing "Sitrus" in any letter case get that berry, and every other label gets
        // the other one.
        var berry = GameContent.Texture(label.Contains("Sitrus", StringComparison.OrdinalIgnoreCase)
            ? "tiles/items/Berry_Sitrus.png"
            : "tiles/items/Berry_Oran.png");
        // The foot is 10 below the band top. If the tree texture is missing the berries are still
        // drawn at the same offsets.
        float foot = y + BandTop + 10;
        if (tree != null)
            DrawTextureRect(tree, new Rect2(x - 80, foot - 160, 160, 160), false);
        if (berry == null) return;
        foreach (var at in new[]
        {
            new Vector2(-40, -112), new Vector2(18, -128), new Vector2(34, -92),
            new Vector2(-14, -84), new Vector2(-50, -76),
        })
            DrawTextureRect(berry, new Rect2(x + at.X, foot + at.Y, 24, 24), false);
    }

    void DrawPuzzle(float x, float y, SegmentLook look)
    {
        var walls = look.Walls;
        // A 2×2 block of wall cells starts 2 tiles minus 8 above the band top. Each of its four
        // cells uses a fixed index in the walls' region table, and the "?" is drawn roughly
        // centred over it.
        float top = y + BandTop - Tile * 2 + 8;
        for (int r = 0; r < 2; r++)
            DrawTextureRectRegion(walls.Texture, new Rect2(x, top + r * Tile, Tile, Tile),
                walls.Region(TileKind.Wall, r == 0 ? 0 : 12));
        for (int r = 0; r < 2; r++)
            DrawTextureRectRegion(walls.Texture, new Rect2(x + Tile, top + r * Tile, Tile, Tile),
                walls.Region(TileKind.Wall, r == 0 ? 2 : 14));
        DrawString(ThemeDB.FallbackFont, new Vector2(x + 34, top + 66), "?",
            HorizontalAlignment.Left, -1, 40, new Color("faf089"));
    }

    /// <summary>Grandstands behind the track, tiers of spectators under a roof.</summary>
    void DrawStands(float from, float to)
    {
        var g = Geometry!;
        var shirts = new[]
        {
            new Color("e53e3e"), new Color("3182ce"), new Color("f6e05e"), new Color("38a169"),
            new Color("ed64a6"), new Color("f7fafc"), new Color("805ad5"), new Color("ed8936"),
        };
        var skins = new[] { new Color("f6d5b5"), new Color("e0ac69"), new Color("8d5524"), new Color("ffe0bd") };
        // Columns on the world tile grid, each on the surface clamped into 0..TotalX, so stands in
        // the lead-in or run-out stay level with the course ends.
        for (float x = Mathf.Floor(from / Tile) * Tile; x < to; x += Tile)
        {
            float y = g.SurfaceY(Math.Max(0, Math.Min(x, g.TotalX)), true) + BandTop;
            float end = x + Tile + 0.5f;
            float tier = 32.4f;
            DrawRect(new Rect2(x, y - 14, Tile + 0.5f, 14), new Color("4a5568"));
            DrawRect(new Rect2(x, y - 14, Tile + 0.5f, 2), new Color("a0aec0"));
            // Five tiers of 32.4 over a 14-unit base: 14 + 162 = 176, the same length as the
            // pillars below the roof.
            for (int k = 0; k < 5; k++)
            {
                float ty = y - 14 - (k + 1) * tier;
                float shade = 1 - k * 0.07f;
                DrawRect(new Rect2(x, ty, Tile + 0.5f, tier), new Color(0.62f * shade, 0.64f * shade, 0.68f * shade, 1));
                DrawRect(new Rect2(x, ty + tier - 2, Tile + 0.5f, 2), new Color(0.35f, 0.37f, 0.42f, 1));
                for (float sx = x; sx < end - 2; sx += 8)
                {
                    // Seats every 8 units are keyed on their world column and tier, so the crowd
                    // is fixed in place. About 15% of seats stay empty.
                    int seat = (int)(sx / 8) * 7 + k;
                    if (Hash(seat, k, 51) < 0.15f) continue; // an empty seat
                    var shirt = shirts[(int)(Hash(seat, k, 52) * shirts.Length)];
                    DrawRect(new Rect2(sx + 1, ty + tier - 8, 6, 6), shirt);
                    DrawRect(new Rect2(sx + 2, ty + tier - 12, 4, 4), skins[(int)(Hash(seat, k, 53) * skins.Length)]);
                }
            }
            float roof = y - StandHeight;
            DrawRect(new Rect2(x, roof - 8, Tile + 0.5f, 10), new Color("2d3748"));
            DrawRect(new Rect2(x, roof + 2, Tile + 0.5f, 4), new Color(0, 0, 0, 0.3f));
            // A pillar stands only at columns on the 384-unit (8-tile) grid.
            if (Mathf.PosMod(x, 384) < 1)
                DrawRect(new Rect2(x, roof, 4, 176), new Color("718096"));
        }
    }

    /// <summary>A red and white kerb on the outside of the bend, and chevron signs, more the sharper it is.</summary>
    void DrawBend(float x0, float x1, int bend)
    {
        var g = Geometry!;
        // A positive bend puts the kerb 22 above the surface, and a negative one 302 below, near
        // the band bottom at 312. The magnitude is then capped at 4.
        float dy = bend > 0 ? -22 : 302;
        bend = Math.Min(Math.Abs(bend), 4);
        // 12-wide stripes alternate red and white by their index from x0. Each is a sheared quad
        // following the surface and is 8 tall. Props3d stops the loop before it draws anything.
        for (float x = x0; x < x1 && !Props3d; x += 12)
        {
            float w = Mathf.Min(12, x1 - x);
            float ya = g.SurfaceY(x, true) + dy;
            float yb = g.SurfaceY(x + w, false) + dy;
            var colour = (int)((x - x0) / 12) % 2 == 0 ? new Color("e53e3e") : new Color("f7fafc");
            DrawColoredPolygon(new[]
            {
                new Vector2(x, ya), new Vector2(x + w, yb),
                new Vector2(x + w, yb + 8), new Vector2(x, ya + 8),
            }, colour);
            DrawLine(new Vector2(x, ya + 8), new Vector2(x + w, yb + 8), new Color(0, 0, 0, 0.3f), 2);
        }
        // Sharper bends place signs closer together: magnitude 1 gives 3·96 + 96 = 384, and
        // magnitude 4 gives 96.
        float gap = (4 - bend) * 2 * Tile + 96;
        var board = new Color("f6e05e");
        var ink = new Color("1a202c");
        for (float x = x0 + Tile; x + 96 < x1 && !Props3d; x += gap)
        {
            float foot = g.SurfaceY(x, true) + BandTop - 4;
            // The board widens by 14 per chevron and holds one chevron per step of magnitude.
            float w = 18 + bend * 14;
            float top = foot - 34;
            DrawRect(new Rect2(x + w / 2 - 2, top + 20, 4, foot - top - 20), new Color("a0aec0"));
            DrawRect(new Rect2(x - 2, top - 2, w + 4, 24), ink);
            DrawRect(new Rect2(x, top, w, 20), board);
            for (int k = 0; k < bend; k++)
            {
                float ax = x + 8 + k * 14;
                DrawPolyline(new[]
                {
                    new Vector2(ax, top + 4), new Vector2(ax + 7, top + 10), new Vector2(ax, top + 16),
                }, ink, 4);
            }
        }
    }

    void DrawRail(float x0, float x1, float dy, Color? colour = null)
    {
        var g = Geometry!;
        var rail = colour ?? new Color("f7fafc");
        var shadow = new Color(0, 0, 0, 0.3f);
        // Posts every tile from x0, including x1 when it falls on that step.
        for (float x = x0; x <= x1; x += Tile)
        {
            float y = g.SurfaceY(x, false) + dy;
            DrawRect(new Rect2(x - 2, y - 22, 5, 24), rail);
            DrawRect(new Rect2(x + 3, y - 20, 2, 22), shadow);
        }
        var line = new List<Vector2>();
        // The rail line is sampled every 24 units at the posts' tops. The shadow is the same line
        // moved 4 down.
        for (float x = x0; x <= x1; x += 24)
            line.Add(new Vector2(x, g.SurfaceY(x, false) + dy - 22));
        DrawPolyline(line.ToArray(), rail, 5);
        DrawPolyline(line.Select(p => p + new Vector2(0, 4)).ToArray(), shadow, 2);
    }

    /// <summary>A chequered line across the band and a post beside it.</summary>
    void DrawStartFinish(float x, float y, float post)
    {
        float cell = 12;
        // Two columns by 28 rows of 12-unit squares, and 28·12 = 336 spans the band exactly. The
        // checker starts one cell left of x.
        for (int r = 0; r < 28 && !Props3d; r++)
            for (int c = 0; c < 2; c++)
                DrawRect(new Rect2(x - cell + c * cell, y + BandTop + r * cell, cell, cell),
                    (r + c) % 2 == 0 ? Colors.White : new Color("1a202c"));
        float foot = y + BandTop + 4;
        float top = y + BannerY;
        if (Props3d) return;
        // The post runs from banner height down to 4 below the band top.
        DrawRect(new Rect2(post - 4, top, 8, foot - top), new Color("e2e8f0"));
        DrawRect(new Rect2(post + 2, top, 2, foot - top), new Color(0, 0, 0, 0.25f));
    }

    /// <summary>
    /// Modulate colours that Fill uses for water and magma fills.
    /// </summary>
    static readonly Color WaterMark = new("fffffe");
    static readonly Color LavaMark = new("fffffd");

    /// <summary>
    /// A and B are the piece's world x ends, and Column is floor(A/48). YA and YB are the surface
    /// heights at the two ends. Segment is the look to draw with, and Lower marks a step down from
    /// the previous piece.
    /// </summary>
    readonly record struct Piece(float A, float B, int Column, float YA, float YB, int Segment, bool Lower);
}
