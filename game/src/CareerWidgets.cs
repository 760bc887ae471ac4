using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

// Career widgets — each is a Control with its own _Ready/_Draw.

/// <summary>
/// A Poké / Great / Ultra / Master ball drawn as a tiny vector item.
/// </summary>
public partial class CareerBallIcon : Godot.Control
{
    /// <summary>poke / great / ultra / master.</summary>
    public string Ball = "poke";

    public override void _Ready() // @dont-port: engine virtual
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // A size set before _Ready is kept; 20×20 is only a fallback.
        if (CustomMinimumSize == Vector2.Zero)
        {
            CustomMinimumSize = new Vector2(20, 20);
        }

        // Keeps the pivot centered so scale and rotation happen around the middle of the control.
        Resized += () => PivotOffset = Size / 2;
        PivotOffset = Size / 2;
    }

    public override void _Draw() // @dont-port: engine virtual
    {
        // Radius comes from the shorter side, minus one pixel so the outer rim stays inside the
        // control. A 20×20 control gives r = 9.
        var r = Math.Min(Size.X, Size.Y) / 2 - 1;
        var c = Size / 2;
        var ink = new Color("1b1d24");
        var top = Ball switch
        {
            "great" => new Color("2f6fd6"),
            "ultra" => new Color("34343c"),
            "master" => new Color("7a3fb8"),
            _ => new Color("e3350d"), // poké red
        };

        // On a dark skin a translucent white disc one pixel wider than the ball sets the outline
        // apart from the background.
        if (!CareerTheme.Skin.Light)
        {
            DrawCircle(c, r + 1f, new Color(1f, 1f, 1f, 0.75f)); // knockout rim
        }

        // On the light skin the outline takes that extra pixel of radius instead, so the ball is
        // the same size on both skins.
        DrawCircle(c, r + (CareerTheme.Skin.Light ? 1 : 0), ink); // outline
        DrawCircle(c, r - 0.5f, Colors.White); // body
        // Godot's y axis points down, so the span from π to 2π is the upper half of the ball.
        DrawPolygon(Arc(c, r - 0.5f, Mathf.Pi, Mathf.Pi * 2), [top]); // upper half

        if (Ball == "great")
        {
            // The GREAT Ball's two red patches up top.
            var red = new Color("e3350d");
            DrawPolygon(
                Arc(c + new Vector2(-r * 0.62f, -r * 0.42f), r * 0.32f, 0f, Mathf.Pi * 2, 10),
                [red]
            );
            DrawPolygon(
                Arc(c + new Vector2(r * 0.62f, -r * 0.42f), r * 0.32f, 0f, Mathf.Pi * 2, 10),
                [red]
            );
        }
        else if (Ball == "master")
        {
            // The MASTER Ball's two magenta lobes up top.
            var lobe = new Color("e85aa0");
            DrawPolygon(
                Arc(c + new Vector2(-r * 0.6f, -r * 0.46f), r * 0.28f, 0f, Mathf.Pi * 2, 10),
                [lobe]
            );
            DrawPolygon(
                Arc(c + new Vector2(r * 0.6f, -r * 0.46f), r * 0.28f, 0f, Mathf.Pi * 2, 10),
                [lobe]
            );
        }
        else if (Ball == "ultra")
        {
            // The ULTRA Ball's two gold bars up top.
            var band = new Color("FFCB05");
            var bw = r * 0.28f;
            DrawRect(
                new Rect2(c.X - r * 0.62f - bw / 2, c.Y - r * 0.8f, bw, r * 0.72f),
                band,
                true
            );
            DrawRect(
                new Rect2(c.X + r * 0.62f - bw / 2, c.Y - r * 0.8f, bw, r * 0.72f),
                band,
                true
            );
        }

        // The belt is at least 1.5 px thick so it stays visible on very small balls. With r = 9 it
        // is exactly 1.5.
        var thick = Math.Max(1.5f, r * 0.16f);
        DrawRect(new Rect2(c.X - r, c.Y - thick / 2, r * 2, thick), ink); // belt
        DrawCircle(c, r * 0.34f, ink); // button
        DrawCircle(c, r * 0.22f, Colors.White);
        DrawCircle(
            c + new Vector2(-r * 0.35f, -r * 0.55f),
            Math.Max(1f, r * 0.13f),
            new Color(1f, 1f, 1f, 0.55f)
        ); // highlight
    }

    /// <summary>
    /// An arc as a polygon. A partial arc is a fan from the center; a full
    /// circle gets no center point. Steps are even over the span.
    /// </summary>
    private static Vector2[] Arc(Vector2 c, float r, float from, float to, int steps = 18)
    {
        var pts = new List<Vector2>();
        // A span of exactly 2π is drawn as a closed ring with no center point; any other span adds
        // the center so the points form a fan that closes into a pie slice.
        if (Math.Abs(to - from - Mathf.Pi * 2) >= 0.001f)
        {
            pts.Add(c);
        }

        // Uses steps + 1 points so both ends of the span are included; with a full circle the last
        // point repeats the first.
        for (var i = 0; i <= steps; i++)
        {
            var a = from + ((to - from) * i / steps);
            pts.Add(c + (new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r));
        }

        return [.. pts];
    }
}

/// <summary>
/// A wild mon's portrait on a colored tile inset, its shimmer when shiny.
/// </summary>
public partial class CareerWildFace : Godot.Control
{
    public Color Frame = Colors.Gray;
    public int Face = 60;
    public Texture2D Portrait;
    public bool Shiny = false;

    public override void _Ready() // @dont-port: engine virtual
    {
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
        // Three pixels of frame on each side around the portrait, so the tile is Face + 6 square.
        CustomMinimumSize = new Vector2(Face + 6, Face + 6);
        Resized += () => PivotOffset = Size / 2;
    }

    public override void _Draw() // @dont-port: engine virtual
    {
        // The tile is drawn at its set size and does not stretch when the control is resized.
        var rect = new Rect2(0, 0, Face + 6, Face + 6);
        if (Shiny)
        {
            // The fill is transparent, so only the shadow shows, as a soft gem-colored halo around
            // the tile.
            var glow = new StyleBoxFlat
            {
                BgColor = new Color(CareerTheme.Gem, 0f),
                ShadowColor = new Color(CareerTheme.Gem, 0.85f),
                ShadowSize = 8,
                AntiAliasing = true,
            };
            glow.SetCornerRadiusAll(9);
            DrawStyleBox(glow, rect);
        }

        var tile = new StyleBoxFlat
        {
            BgColor = CareerTheme.Inset,
            BorderColor = Frame,
            AntiAliasing = true,
        };
        tile.SetBorderWidthAll(3);
        tile.SetCornerRadiusAll(9);
        DrawStyleBox(tile, rect);
        if (Portrait != null)
        {
            DrawTextureRect(Portrait, new Rect2(3, 3, Face, Face), false);
        }

        if (Shiny)
        {
            // The sparkle is centered 7 px in from the top-right corner, with a radius of at least
            // 7. Face = 60 gives a radius of 10.
            Sparkle(this, new Vector2(rect.End.X - 7, 7), Math.Max(7f, Face / 6f));
        }
    }

    /// <summary>The shimmer (draws on whatever item it's handed).</summary>
    public static void Sparkle(CanvasItem on, Vector2 c, float r)
    {
        Vector2[] Star(float rr) =>
            Enumerable
                .Range(0, 8)
                .Select(i =>
                {
                    // Eight points 45° apart, starting straight up (-π/2). Even points are tips
                    // and odd points are pulled in to 0.32 of the radius, which makes a
                    // four-pointed star.
                    var a = (i * Mathf.Pi / 4) - (Mathf.Pi / 2);
                    var len = i % 2 == 0 ? rr : rr * 0.32f;
                    return c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * len;
                })
                .ToArray();

        // A darker star 2 px larger is drawn first so it shows as an outline behind the
        // gem-colored star.
        on.DrawPolygon(Star(r + 2f), [new Color("7a5200")]);
        on.DrawPolygon(Star(r), [CareerTheme.Gem]);
        on.DrawCircle(c, r * 0.22f, Colors.White);
    }
}
