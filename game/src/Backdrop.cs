/*
 * Paints a scrolling backdrop behind the track using Godot's immediate-mode draw calls, so its
 * helpers only work while the node is drawing. Every layer takes the shared CameraPosition X and
 * multiplies it by its own parallax factor: distant layers at 0.012 or 0.02 barely move, while the
 * field band at 0.8 nearly follows the camera. BankTop is the common ground line that every
 * silhouette rises from. Time animates clouds, birds, smoke and the sun, and most shapes are drawn
 * as 2-pixel columns with heights rounded to even values.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Parallax backdrop behind the track, drawn procedurally from the track theme.
/// </summary>
public partial class Backdrop : Node2D
{
    /// <summary>
    /// Only X is read, as the scroll source for every layer.
    /// </summary>
    public Vector2 CameraPosition;

    private TrackTheme _theme;
    public TrackTheme Theme
    {
        get => _theme;
        // Caches the top-left and bottom-left pixels of the sky texture. Assigning null stores
        // null but leaves the previously cached colours untouched.
        set
        {
            _theme = value;
            if (value == null) return;
            var img = value.Sky.GetImage();
            _top = img.GetPixel(0, 0);
            _bottom = img.GetPixel(0, img.GetHeight() - 1);
        }
    }
    private Color _top, _bottom;

    /// <summary>Screen Y of the ground line; scenery layers rise from it.</summary>
    public float BankTop;

    /// <summary>Height of the tiled field band above the ground, in multiples of the field depth.</summary>
    public float Fields;

    /// <summary>Tileset for the field band; the theme's walls are used when null.</summary>
    public DungeonTileset Ground;

    public WeatherMix Mix;
    public double Time;

    /// <summary>
    /// Full field band height at Zoom 1. DrawFields scales it by Zoom and Fields to find the
    /// highest row start.
    /// </summary>
    private const float FieldDepth = 170f;

    public float Zoom = 1f;

    private static Texture2D Vis(string name) => GameContent.Texture("tiles/vista/" + name + ".png");

    /// <summary>
    /// Triangle wave with period 1 and range 0..1. For example, Tri(0) = 0, Tri(0.25) = 0.5 and
    /// Tri(0.5) = 1.
    /// </summary>
    private static float Tri(float u) => 1f - 2f * Mathf.Abs(u - Mathf.Floor(u) - 0.5f);

    /// <summary>
    /// Each tile is drawn one pixel wider and taller than its step, with its left edge floored, so
    /// rounding never leaves a gap between neighbouring tiles.
    /// </summary>
    private void TileBand(Texture2D tex, Rect2 region, float scale, float off, float top, float bottom, float width, Color mod)
    {
        float tileW = region.Size.X * scale;
        float height = bottom - top;
        // PosMod keeps the start in (-tileW, 0] for any offset, including a negative one, so the
        // first tile always covers x = 0.
        for (float x = -Mathf.PosMod(off, tileW); x < width; x += tileW)
            DrawTextureRectRegion(tex, new Rect2(Mathf.Floor(x), top, Mathf.Ceil(tileW) + 1f, height + 1f), region, mod);
    }

    /// <summary>
    /// height maps a world X to a rise above BankTop, and the texture is sampled at that same world
    /// X so it scrolls with the silhouette. The default snowline of -1 disables snow, and the
    /// default fog has zero alpha, which skips the overlay.
    /// </summary>
    private void Ridge(Vector2 size, Texture2D tex, Rect2 region, float scale, float parallax, Func<float, float> height, Color mod, float snowline = -1f, Color fog = default)
    {
        var snow = new Color("eef3fa").Lerp(mod, 0.25f);
        snow.A = 1f;
        float scroll = CameraPosition.X * parallax;
        float tileW = region.Size.X * scale;
        float tileH = region.Size.Y * scale;
        float floor = BankTop + 4f;
        for (float x = 0f; x < size.X; x += 2f)
        {
            float wx = x + scroll;
            float top = Mathf.Floor(BankTop - height(wx));
            float srcX = Mathf.PosMod(wx, tileW) / scale;
            // Fills the column one texture repeat at a time; each strip stops at the tile's bottom
            // or at floor. With tileH = 40 and top = 100, the first strip spans 100–140 and the
            // next restarts at v = 0.
            for (float y = top; y < floor;)
            {
                float v = Mathf.PosMod(y - top, tileH);
                float step = Mathf.Min(tileH - v, floor - y);
                DrawTextureRectRegion(tex, new Rect2(x, y, 2f, step),
                    new Rect2(region.Position.X + srcX, region.Position.Y + v / scale, 2f / scale, step / scale), mod);
                y += step;
            }
            float rise = BankTop - top;
            if (snowline >= 0f && rise > snowline)
            {
                bool lit = height(wx + 2f) >= height(wx);
                // Snow depth is 0.7 of the rise above the snowline, rounded to even, plus 2. A
                // rise of 60 over a snowline of 40 gives 14 + 2 = 16 px.
                DrawRect(new Rect2(x, top, 2f, Mathf.Round((rise - snowline) * 0.7f / 2f) * 2f + 2f), lit ? snow : snow.Darkened(0.12f));
            }
            DrawRect(new Rect2(x, top, 2f, 2f), mod.Darkened(0.35f));
            if (fog.A > 0f)
                DrawRect(new Rect2(x, top, 2f, floor - top), fog);
        }
    }

    /// <summary>
    /// Trees sit on a 150-px world grid. Each cell hashes to a skip (below 0.3), a scale from 1.28
    /// to 1.76 and an offset of up to 90 px. As a result, a cell keeps the same tree while the
    /// camera moves.
    /// </summary>
    private void DrawTrees(Vector2 size, float parallax, Color haze, float tint)
    {
        const float spacing = 150f;
        var tree = GameContent.Texture("tiles/objects/Tree_Town.png");
        var color = Colors.White.Lerp(haze, Mathf.Min(0.8f, tint));
        float scroll = CameraPosition.X * parallax;
        // Starts one cell left of the first visible cell and ends one cell past the right edge, so
        // trees overhanging either edge still appear.
        for (int cell = (int)Mathf.Floor(scroll / spacing) - 1; cell * spacing - scroll < size.X + spacing; cell++)
        {
            if (Hash01(cell, 61) < 0.3f) continue;
            float scale = 1.6f * (0.8f + 0.3f * Hash01(cell, 62));
            float x = cell * spacing + Hash01(cell, 63) * spacing * 0.6f - scroll;
            float w = tree.GetWidth() * scale;
            float h = tree.GetHeight() * scale;
            DrawTextureRect(tree, new Rect2(Mathf.Floor(x - w / 2f), Mathf.Floor(BankTop + 14f - h), w, h), false, color);
        }
    }

    private void DrawIsles(Vector2 size, float horizon, Color haze, float tint)
    {
        float scroll = CameraPosition.X * 0.02f;
        var color = new Color("6f8f8a").Lerp(haze, 0.5f + Mathf.Min(tint, 0.9f) * 0.4f);
        for (int isle = -1; isle < 4; isle++)
        {
            // Five slots 520 px apart wrap in a 2080-px cycle shifted by 260, which keeps every
            // centre in [-260, 1820).
            float cx = Mathf.PosMod(isle * 520 + 180 - scroll, 2080f) - 260f;
            // In C#, -1 % 2 is -1, so only isles 0 and 2 get full height.
            float peak = isle % 2 == 0 ? 1f : 0.6f;
            for (float dx = -90f; dx <= 90f; dx += 2f)
            {
                // Half-ellipse 180 px wide, since 8100 is 90 squared. At dx = 0 the height is 18
                // px. An isle at 0.6 peaks at 10.8, which rounds to 10.
                float h = Mathf.Round(18f * Mathf.Sqrt(Mathf.Max(0f, 1f - dx * dx / 8100f)) * peak / 2f) * 2f;
                if (h > 0f)
                    DrawRect(new Rect2(cx + dx, horizon - h, 2f, h), color);
            }
        }
    }

    /// <summary>
    /// Stacks tile rows upward from just below BankTop. Each row is 0.82 times the previous one in
    /// height, tile scale and parallax, and hazier by 0.055 per row plus extra, capped at 0.9.
    /// </summary>
    private void DrawFields(Vector2 size, Color haze, float extra)
    {
        // Without Ground the theme's wall tiles are used, so Theme must be set.
        var tiles = Ground ?? Theme.Walls;
        var kind = Ground != null ? TileKind.Floor : TileKind.Wall;
        float bottom = BankTop + 6f * Zoom;
        float rowHeight = 34f * Zoom;
        float tileScale = 1.7f * Zoom;
        float parallax = 0.8f;
        // Row heights shrink geometrically from 34·Zoom, so the whole stack can rise at most about
        // 34/0.18 ≈ 189·Zoom px. When Fields asks for more than that, the 16-row cap is what ends
        // the loop.
        for (int row = 0; bottom > BankTop - FieldDepth * Zoom * Fields && row < 16; row++)
        {
            float tileW = 24f * tileScale;
            float top = Mathf.Floor(bottom - rowHeight);
            var color = Colors.White.Lerp(haze, Mathf.Min(0.9f, 0.05f + row * 0.055f + extra));
            float scroll = CameraPosition.X * parallax;
            for (float x = -Mathf.PosMod(scroll, tileW); x < size.X; x += tileW)
            {
                int col = (int)Mathf.Floor((x + scroll) / tileW);
                // Columns are indexed by world X, so the pattern stays fixed while scrolling.
                // Columns whose hash is below 0.25 get a tile from 0 to 46; all others, and tile
                // 17, use tile 7.
                int index = Hash01(col, row) < 0.25f ? (int)(Hash01(col, row + 50) * 47f) : 7;
                if (index == 17) index = 7;
                DrawTextureRectRegion(tiles.Texture, new Rect2(Mathf.Floor(x), top, Mathf.Ceil(tileW) + 1f, Mathf.Ceil(bottom - top) + 1f), tiles.Region(kind, index), color);
            }
            bottom = top;
            rowHeight *= 0.82f;
            tileScale *= 0.82f;
            parallax *= 0.82f;
        }
    }

    private void DrawPeaks(Vector2 size, float parallax, float height, float spread, Color rock, Color haze, float tint, Color? cap = null)
    {
        // Two triangle waves weighted 0.62 and 0.38, so the profile ranges from 0 to height.
        float H(float x) => height * (0.62f * Tri(x / spread) + 0.38f * Tri(x / (spread * 0.41f) + 0.3f));

        float fade = Mathf.Min(tint, 0.9f);
        rock = rock.Lerp(haze, fade);
        var shade = rock.Darkened(0.12f);
        var snow = (cap ?? new Color("eef3fa")).Lerp(haze, fade * 0.6f);
        var snowShade = snow.Darkened(0.1f);
        // The 7·spread term shifts the profile sideways, so the pattern does not start at a peak
        // base at camera X = 0.
        float scroll = CameraPosition.X * parallax + spread * 7f;
        for (float x = 0f; x < size.X; x += 2f)
        {
            float wx = x + scroll;
            float h = Mathf.Round(H(wx) / 2f) * 2f;
            bool lit = H(wx + 2f) >= H(wx);
            float top = BankTop - h;
            // Snow covers anything above 55% of height. Its lower edge wobbles by up to 2 px
            // through Tri(wx / 37).
            float snowline = height * 0.55f;
            DrawRect(new Rect2(x, top, 2f, BankTop - top + 2f), lit ? rock : shade);
            if (h > snowline)
                DrawRect(new Rect2(x, top, 2f, h - snowline + 2f * Tri(wx / 37f)), lit ? snow : snowShade);
        }
    }

    private void DrawDunes(Vector2 size, float parallax, float height, float spread, Color sand, Color haze, float tint, float seed)
    {
        // Ranges from 0.1·height to height. seed sets both the minor sine's phase and an extra
        // scroll offset.
        float H(float x) => height * (0.55f + 0.3f * Mathf.Sin(x / spread * Mathf.Tau) + 0.15f * Mathf.Sin(x / (spread * 0.37f) * Mathf.Tau + seed));

        sand = sand.Lerp(haze, Mathf.Min(tint, 0.9f));
        var shade = sand.Darkened(0.16f);
        var crest = sand.Lightened(0.25f);
        float scroll = CameraPosition.X * parallax + spread * seed;
        for (float x = 0f; x < size.X; x += 2f)
        {
            float wx = x + scroll;
            float h = Mathf.Round(H(wx) / 2f) * 2f;
            bool lit = H(wx + 2f) >= H(wx);
            float top = BankTop - h;
            DrawRect(new Rect2(x, top, 2f, h + 2f), lit ? sand : shade);
            // A lighter cap marks each column where the slope flips between rising and falling,
            // which happens at crests and troughs.
            if (lit != H(wx + 4f) >= H(wx + 2f))
                DrawRect(new Rect2(x, top, 2f, 2f), crest);
        }
    }

    private void DrawVolcano(Vector2 size, Color haze, float extra, float t)
    {
        float scroll = CameraPosition.X * 0.012f;
        // Wraps the centre with a period of screen width plus 900, placing it in [-300, size.X +
        // 600). This lets it leave one side fully before reappearing on the other.
        float cx = Mathf.PosMod(size.X * 0.62f - scroll, size.X + 900f) - 300f;
        var rock = new Color("4a3b3b").Lerp(haze, Mathf.Min(0.8f, 0.3f + extra));
        var lit = rock.Lightened(0.12f);
        var lava = new Color("ff7a2f");
        for (float dx = -420f; dx <= 420f; dx += 2f)
        {
            float ax = Mathf.Abs(dx);
            // Within |dx| < 46 is the crater, rising from 286 px at the centre toward 296 at its
            // edge. Beyond it, the flank falls from 300 to 0 at |dx| = 420 along a 1.35 power
            // curve.
            float h = ax < 46f ? 286f + 10f * (ax / 46f) : 300f * Mathf.Pow(1f - (ax - 46f) / 374f, 1.35f);
            h = Mathf.Round(h / 2f) * 2f;
            if (h <= 0f) continue;
            DrawRect(new Rect2(cx + dx, BankTop - h, 2f, h + 2f), dx < 0f ? lit : rock);
            // These tests pass only at dx = -116, 116 and 118, producing streaks 50–90 px long
            // whose length is hashed from dx.
            if (ax > 46f && ax < 206f && Mathf.PosMod(dx, 58f) < 4f && ax % 116f < 58f)
                DrawRect(new Rect2(cx + dx, BankTop - h, 2f, 50f + 40f * Hash01((int)dx, 9)), new Color(lava, 0.8f));
        }
        float summit = BankTop - 300f;
        DrawRect(new Rect2(cx - 46f + 6f, summit + 10f, 80f, 6f), new Color(lava, 0.9f));
        DrawCircle(new Vector2(cx, summit + 8f), 40f, new Color(lava, 0.18f + 0.06f * Mathf.Sin(t * 2f)));
        // Ten puffs cycle every 20 units of t, each a tenth of a cycle apart. A puff rises 220 px
        // and drifts 160 px right while its radius grows from 22 to 72 and it fades out.
        for (int puff = 0; puff < 10; puff++)
        {
            float rise = Mathf.PosMod(t * 0.05f + puff / 10f, 1f);
            var at = new Vector2(cx + rise * 160f + 10f * Mathf.Sin(puff * 1.7f + t * 0.4f), summit - rise * 220f);
            DrawCircle(at, 22f + 50f * rise, new Color(0.35f, 0.32f, 0.33f, 0.55f * (1f - rise)));
        }
    }

    private void DrawHills(Vector2 size, float parallax, float height, Color green, Color haze, float tint)
    {
        green = green.Lerp(haze, Mathf.Min(tint, 0.9f));
        var rim = green.Lightened(0.08f);
        float scroll = CameraPosition.X * parallax;
        for (float x = 0f; x < size.X; x += 2f)
        {
            float wx = x + scroll;
            // Two sines keep heights between 0.2 and 1.0 of height.
            float h = Mathf.Round(height * (0.6f + 0.25f * Mathf.Sin(wx * 0.009f) + 0.15f * Mathf.Sin(wx * 0.023f + 2f)) / 2f) * 2f;
            DrawRect(new Rect2(x, BankTop - h, 2f, h + 2f), green);
            DrawRect(new Rect2(x, BankTop - h, 2f, 4f), rim);
        }
    }

    private void DrawBirds(Vector2 size)
    {
        float t = (float)Time;
        bool sea = Theme.Horizon == "sea";
        bool peaks = Theme.Horizon == "peaks";
        // Over "peaks" a single bird circles. Over "sea" three white birds cross the screen, and
        // otherwise four dark ones do, once every 24 units of Time.
        int count = sea ? 3 : peaks ? 1 : 4;
        float phase = Mathf.PosMod(t / 24f, 1f);
        var color = sea ? new Color("f4f6f8") : new Color("3a3f4b");
        for (int bird = 0; bird < count; bird++)
        {
            float lag = bird * 0.025f;
            // Each crossing bird trails the previous one by 0.025 of a cycle. Because of the 1.4
            // factor, on a 1280-px screen the lead bird passes size.X + 20 at phase ≈ 0.68, and
            // birds beyond the 20-px margin are skipped.
            float x = peaks
                ? size.X * 0.6f + 150f * Mathf.Cos(t * 0.25f)
                : -40f + (phase - lag) * (size.X + 120f) * 1.4f;
            float y = BankTop - (peaks
                ? 150f + 20f * Mathf.Sin(t * 0.5f)
                : 70 + bird % 2 * 12 + 18f * bird / count + 6f * Mathf.Sin(t + bird));
            if (x < -20f || x > size.X + 20f) continue;

            // n runs while n ≤ span / 2, giving four segments per wing when span is 8 and two when
            // span is 5. Raised wings climb one pixel per segment; lowered wings drop half a
            // pixel.
            bool wingsUp = Mathf.Sin(t * (peaks ? 3 : 9) + bird * 2) > 0f;
            float span = peaks ? 8 : 5;
            var at = new Vector2(Mathf.Floor(x), Mathf.Floor(y));
            DrawRect(new Rect2(at.X - 1f, at.Y, 2f, 2f), color);
            for (int side = -1; side <= 1; side += 2)
                for (int n = 1; n <= span / 2f; n++)
                    DrawRect(new Rect2(at.X + side * n * 2 - 1f, at.Y + (wingsUp ? -n : n * 0.5f), 2f, 2f), color);
        }
    }

    /// <summary>
    /// Deterministic value in [0, 1) for each (cell, salt) pair, so hashed scenery looks the same
    /// every frame. Different salts decorrelate values for the same cell.
    /// </summary>
    private static float Hash01(int cell, int salt) =>
        Mathf.PosMod(Mathf.Sin(cell * 12.9898f + salt * 78.233f) * 43758.547f, 1f);

    private void DrawCeiling(Vector2 size, WeatherMix m)
    {
        var deep = m.Blend(Colors.Gray, new Color("3b4351"), Colors.Gray, new Color("a77a44"), new Color("9aa5b5"));
        var light = m.Blend(Colors.Gray, new Color("5d6676"), Colors.Gray, new Color("c99f62"), new Color("c3cbd7"));
        float cover = Mathf.Min(1f, m.Overcast);
        for (int layer = 0; layer < 3; layer++)
        {
            float y = size.Y * (0.12f + layer * 0.06f);
            // The three layers sit at 12%, 18% and 24% of screen height, with radii 46, 38 and 30
            // and drift speeds 6, 10 and 14 per unit of Time.
            float radius = 46 - layer * 8;
            float drift = (float)Time * (6 + layer * 4) + CameraPosition.X * (0.03f + layer * 0.01f);
            var puff = new Color(layer % 2 == 0 ? deep : light, cover * (0.95f - layer * 0.2f));
            for (int i = -1; i * radius * 1.3f < size.X + 2f * radius; i++)
            {
                float x = i * radius * 1.3f - Mathf.PosMod(drift, radius * 1.3f);
                // Uses the unwrapped puff index, so each puff keeps its bob as it slides instead
                // of jumping when the drift wraps.
                float bob = 10f * Mathf.Sin((i + Mathf.Floor(drift / (radius * 1.3f))) * 1.7f + layer);
                DrawCircle(new Vector2(Mathf.Floor(x), Mathf.Floor(y + bob)), radius, puff);
            }
            // Covers the sky above each layer's line with the deep colour.
            DrawRect(new Rect2(0f, 0f, size.X, y), new Color(deep, cover * 0.95f));
        }
    }

    /// <summary>
    /// The two outer halos pulse by ±4% while the core stays fixed; every alpha scales with amount.
    /// </summary>
    private void DrawSun(Vector2 at, float amount)
    {
        at = at.Floor();
        float pulse = 1f + 0.04f * Mathf.Sin((float)Time * 2f);
        DrawCircle(at, 120f * pulse, new Color(1f, 0.95f, 0.7f, 0.12f * amount));
        DrawCircle(at, 78f * pulse, new Color(1f, 0.93f, 0.62f, 0.2f * amount));
        DrawCircle(at, 50f, new Color(1f, 0.96f, 0.75f, 0.45f * amount));
        DrawCircle(at, 34f, new Color(1f, 1f, 0.92f, amount));
    }

    private void DrawRange(Vector2 size, DungeonTileset tiles, int scale, float parallax, float baseY, Color haze, float tint)
    {
        float tile = 24 * scale;
        var color = Colors.White.Lerp(haze, Mathf.Min(tint, 0.92f));
        // Wrapping at 64 tiles keeps the scroll small. Column heights use the unwrapped index, so
        // the skyline stays continuous across the wrap.
        float scroll = Mathf.PosMod(CameraPosition.X * parallax, tile * 64f);
        int wrap = (int)Mathf.Floor(CameraPosition.X * parallax / (tile * 64f)) * 64;
        int first = (int)Mathf.Floor(scroll / tile);
        float offset = scroll - first * tile;
        for (int i = 0; i * tile - offset < size.X + tile; i++)
        {
            int col = wrap + first + i;
            float x = i * tile - offset;
            // Truncation keeps steps between 0 and 5. Each step lowers the column's cap by half a
            // tile below baseY.
            int steps = (int)(2.5f + 1.5f * Mathf.Sin(col * 0.37f) + Mathf.Sin(col * 0.11f + 1.7f));
            float top = baseY + steps * tile * 0.5f;
            DrawTextureRectRegion(tiles.Texture, new Rect2(x, top, tile, tile), tiles.Region(TileKind.Wall, 1), color);
            for (int k = 1; k <= 3; k++)
                DrawTextureRectRegion(tiles.Texture, new Rect2(x, top + k * tile, tile, tile), tiles.Region(TileKind.Wall, 7), color);
            // Max stops the fill from getting a negative height when the column already reaches
            // past the screen bottom.
            DrawRect(new Rect2(x, top + 4f * tile, tile, Mathf.Max(0f, size.Y - top - 4f * tile)), tiles.WallTone * color);
        }
    }
}

public partial class Backdrop
{
    #region Gym hills

    /// <summary>
    /// Paired top and low colours for rain, snow, sand and sun.
    /// </summary>
    private static readonly Color RainTop = new("4a5568"), RainLow = new("8792a2");
    private static readonly Color SnowTop = new("a9b4c4"), SnowLow = new("dfe5ee");
    private static readonly Color SandTop = new("b98a4e"), SandLow = new("e3c48d");
    private static readonly Color SunTop = new("1f74e0"), SunLow = new("8fd0f5");

    /// <summary>
    /// Texture source rectangles, given as position then size.
    /// </summary>
    private static readonly Rect2 TreeTops = new(512, 0, 64, 80);

    private static readonly Rect2 Waves = new(0, 30, 224, 110);

    #endregion Gym hills

    public readonly System.Collections.Generic.List<(float, float)> Canopy = new System.Collections.Generic.List<(float, float)>();
}
