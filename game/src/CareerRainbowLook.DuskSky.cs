namespace TorsaTec.Game;

using Godot;

/// <summary>
/// The dusk sky for the whole career — a slanted night band (lighter at the top, darker at the
/// bottom) with faint drifting light strips, rainbow edges and twinkling rainbow stars, drawn
/// behind the screen.
/// </summary>
public partial class CareerCutBand : Godot.Control
{
    private float _t;

    public override void _Process(double delta) { _t += (float)delta; QueueRedraw(); }

    public override void _Draw()
    {
        float w = Size.X, h = Size.Y;
        // The slant is 18% of the height, so the band leans the same way at any window size; the
        // extra 40 px either side hides the quad's corners past the screen edges.
        float slant = h * 0.18f;
        // the dusk itself — a full-screen quad in four corner colours
        Vector2[] quad = { new(slant - 40f, 0f), new(w + 40f, 0f),
                           new(w - slant + 40f, h), new(-40f, h) };
        Color night = CareerRainbowLook.Night.Lightened(0.08f);
        Color plum = CareerRainbowLook.Night.Darkened(0.35f);
        DrawPolygon(quad, new[] { night, night, plum, plum });
        // soft drifting light strips on top
        for (int i = 0; i < 9; i++)
        {
            // Strips wrap over w + 400 and shift back 200 so each leaves and re-enters fully
            // offscreen; each strip moves at its own speed, 380 plus 37 per index, so they never
            // march in step.
            float x = Mathf.PosMod(i * 211f + _t * (380f + i * 37f), w + 400f) - 200f;
            float width = 18f + (i % 3) * 22f;
            Color c = new Color(1f, 1f, 1f, 0.045f + (i % 2) * 0.03f);
            DrawPolygon(new[] { new Vector2(x + slant, 0f), new Vector2(x + slant + width, 0f),
                                new Vector2(x + width, h), new Vector2(x, h) },
                        new[] { c, c, c, c });
        }
        // a rainbow edge along top + bottom, the shift flowing one way
        const int step = 48;
        for (int edge = 0; edge < 2; edge++)
        {
            Vector2 a = quad[edge == 0 ? 0 : 3];
            Vector2 b = quad[edge == 0 ? 1 : 2];
            Vector2[] pts = new Vector2[step + 1];
            Color[] cols = new Color[step + 1];
            for (int i = 0; i <= step; i++)
            {
                pts[i] = a.Lerp(b, i / (float)step);
                // Colour index 1.5 spans one and a half rainbow cycles along each edge, and
                // subtracting time makes the hues flow toward the far end.
                cols[i] = CareerRainbowLook.At(i / (float)step * 1.5f - _t * 0.6f, 1f);
            }
            DrawPolylineColors(pts, cols, 7f, true);
        }
        for (int i = 0; i < 16; i++)
        {
            // Golden-ratio and root-two fractional steps spread the sixteen stars evenly without a
            // table; y keeps within 12% to 88% of the height.
            float x = Mathf.PosMod(i * 0.618034f, 1f) * w;
            float y = (0.12f + Mathf.PosMod(i * 0.414214f, 1f) * 0.76f) * h;
            float twinkle = 0.5f + 0.5f * Mathf.Sin(_t * (3.1f + i * 0.37f) + i);
            // stars that breathe out to nothing — never snap off
            float r = (6f + (i % 4) * 3f) * twinkle;
            // Stars under one pixel are skipped rather than drawn as a degenerate polygon.
            if (r < 1f) continue;
            Color c = CareerRainbowLook.At(i / 16f + _t * 0.2f, 0.85f * twinkle);
            Vector2 p = new(x, y);
            DrawColoredPolygon(new[] { p + new Vector2(0, -r), p + new Vector2(r * 0.22f, -r * 0.22f),
                                       p + new Vector2(r, 0), p + new Vector2(r * 0.22f, r * 0.22f),
                                       p + new Vector2(0, r), p + new Vector2(-r * 0.22f, r * 0.22f),
                                       p + new Vector2(-r, 0), p + new Vector2(-r * 0.22f, -r * 0.22f) }, c);
        }
    }
}

/// <summary>
/// A Pokémon portrait dead centre in its own rounded paper well, a two-tone gold frame when
/// earned, and a slow rainbow ring turning around it.
/// </summary>
public partial class CareerRainbowPortrait : Godot.Control
{
    public Godot.Texture2D Art;
    public int Side = 128;
    public bool Gold;

    private float _t;
    private Godot.StyleBoxFlat _well, _frame, _edge;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
        // Minimum size is taken from Side only here, so changing Side later does not resize the
        // layout slot.
        CustomMinimumSize = new Godot.Vector2(Side, Side);
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var rect = new Godot.Rect2(Godot.Vector2.Zero, new Godot.Vector2(Side, Side));
        // Style boxes are made once and reused on every redraw instead of allocated each frame.
        var well = _well ??= new Godot.StyleBoxFlat();
        well.BgColor = new Godot.Color("f4f0ff");
        well.AntiAliasing = true;
        well.SetCornerRadiusAll(14);
        DrawStyleBox(well, rect);                       // the paper well behind it
        if (Art != null)                                // nearest-neighbour native
        {                                               // pixel art, scaled whole-number
            Godot.Vector2 sz = Art.GetSize();
            // Whole-number scale keeps every source pixel the same size; 12 leaves 6 px margin a
            // side. A 40 px art at Side 128 gives 116/40 = 2, so 80 px; art larger than 116 still
            // draws at 1 and overflows the well.
            int scale = System.Math.Max(1, (int)((Side - 12) / System.Math.Max(sz.X, sz.Y)));
            Godot.Vector2 drawn = sz * scale;
            // Centring splits the leftover evenly: (128 - 80) / 2 puts the 80 px art at 24,24.
            DrawTextureRect(Art, new Godot.Rect2((rect.Size - drawn) / 2f, drawn), false);
        }
        if (Gold)                                       // earned: the gold frame (two-tone edge)
        {
            var frame = _frame ??= new Godot.StyleBoxFlat();
            frame.DrawCenter = false;
            frame.BorderColor = CareerCardLook.Gold;
            frame.AntiAliasing = true;
            frame.SetBorderWidthAll(5);
            frame.SetCornerRadiusAll(11);
            // The 6 px inset with a 5 px border ends at 11, where the 1 px deep-gold edge starts,
            // giving the two-tone seam.
            DrawStyleBox(frame, rect.Grow(-6f));
            var edge = _edge ??= new Godot.StyleBoxFlat();
            edge.DrawCenter = false;
            edge.BorderColor = CareerCardLook.GoldDeep;
            edge.AntiAliasing = true;
            edge.SetBorderWidthAll(1);
            edge.SetCornerRadiusAll(8);
            DrawStyleBox(edge, rect.Grow(-11f));
        }
        CareerRainbowLook.DrawRing(this, rect.Grow(-2f), 14f, 5f, -_t * 0.5f, 1.0f, 12f);
    }
}
