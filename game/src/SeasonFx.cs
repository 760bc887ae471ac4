/*
 * Draws a drifting seasonal particle overlay over the camp's screen rect. _Ready fills a list of
 * flecks using a fixed-seed generator; _Process moves each one by its velocity plus a sine sway
 * and replaces any that leave the rect through Make; _Draw paints them on the stage pixel grid,
 * adding light shafts in summer. Season must be set before _Ready, because both the fleck count
 * and each fleck's look are chosen from it.
 */
using Godot;

namespace TorsaTec.Game;

public partial class SeasonFx : Node2D {
    /// <summary>Winter snow, autumn leaves, spring blossoms, summer pollen and sun glints.</summary>
    public Season Season;
    /// <summary>
    /// A class rather than a struct, so the f.At change in _Process lands on the stored fleck
    /// instead of a copy.
    /// </summary>
    private sealed class Fleck {
        public Vector2 At, V;
        public float Size, Phase, Spin;
        public Color Color;
    }
    private readonly System.Collections.Generic.List<Fleck> _flecks = new();
    /// <summary>
    /// The fixed seed gives the same fleck layout on every run.
    /// </summary>
    private readonly RandomNumberGenerator _rng = new() { Seed = 21UL };
    private double _t;
    public override void _Ready() {
        Rect2 rect = CampLayout.ScreenIn(this);
        // Example: Winter starts at 90 flecks; on a rect twice the frame width, the scaling below
        // makes 180.
        int count = Season switch {
            Season.Winter => 90, Season.Autumn => 34, Season.Spring => 40, _ => 22
        };
        // Pixel density follows the camp's world size, so the cover matches what
        // the zones were dressed against rather than the device's screenful.
        count = Mathf.RoundToInt(count * rect.Size.X / CampLayout.FrameSize.X);
        for (int i = 0; i < count; i++) {
            // Flecks start 40px past either side and up to 40px above the top, so some are already
            // entering from off screen.
            _flecks.Add(Make(_rng.RandfRange(rect.Position.X - 40, rect.End.X + 40),
                _rng.RandfRange(rect.Position.Y - 40, rect.End.Y)));
        }
    }
    private Fleck Make(float x, float y) {
        Fleck f = new() { At = new Vector2(x, y), Phase = _rng.RandfRange(0, Mathf.Tau),
            Spin = _rng.RandfRange(1.5f, 4f) };
        // Y grows downward, so Winter, Autumn and Spring fall, while summer's negative Y makes
        // motes rise. Autumn and Spring also drift left.
        switch (Season) {
            case Season.Winter:
                f.V = new Vector2(_rng.RandfRange(-30f, 10f), _rng.RandfRange(50f, 110f));
                f.Size = _rng.RandfRange(2f, 5f);
                f.Color = new Color(1, 1, 1, _rng.RandfRange(0.6f, 0.95f));
                break;
            case Season.Autumn:
                f.V = new Vector2(_rng.RandfRange(-70f, -20f), _rng.RandfRange(40, 80));
                f.Size = _rng.RandfRange(6, 10);
                // RandiRange is inclusive, so 0..3 picks any of the four colours.
                f.Color = new[] { new Color("d9542b"), new Color("f2a33a"), new Color("b8321f"), new Color("f4cf4f") }[_rng.RandiRange(0, 3)];
                break;
            case Season.Spring:
                f.V = new Vector2(_rng.RandfRange(-60f, -20f), _rng.RandfRange(25, 60));
                f.Size = _rng.RandfRange(4, 7);
                f.Color = new[] { new Color("ffc3d8"), new Color("ffd9e6"), new Color("ff9fc0") }[_rng.RandiRange(0, 2)];
                break;
            default: // summer pollen motes and glints
                f.V = new Vector2(_rng.RandfRange(-8f, 8f), _rng.RandfRange(-14f, -4f));
                f.Size = _rng.RandfRange(2, 4);
                f.Color = new Color(1, 0.96f, 0.7f, 0.7f);
                break;
        }
        return f;
    }
    public override void _Process(double delta) {
        _t += delta;
        float dt = (float)delta;
        Rect2 rect = CampLayout.ScreenIn(this);
        for (int i = 0; i < _flecks.Count; i++) {
            Fleck f = _flecks[i];
            // The sway only adds to horizontal speed: at most 18px/s in Winter and 40px/s
            // otherwise.
            float sway = Mathf.Sin((float)_t * f.Spin * 0.7f + f.Phase) * (Season == Season.Winter ? 18f : 40f);
            // A fleck is replaced once it passes 20px below the bottom or 60px beyond the left or
            // top edge. Replacements spawn across the width plus 80px to the right.
            f.At += (f.V + new Vector2(sway, 0)) * dt;
            if (f.At.Y > rect.End.Y + 20 || f.At.X < rect.Position.X - 60
                    || f.At.Y < rect.Position.Y - 60) {
                // Summer pollen drifts back up from the bottom; the rest fall again.
                _flecks[i] = Make(_rng.RandfRange(rect.Position.X, rect.End.X + 80),
                    Season == Season.Summer ? rect.End.Y + 20 : rect.Position.Y - 30);
            }
        }
        // Drawing happens only in _Draw, so each frame asks for a repaint after the positions
        // move.
        QueueRedraw();
    }
    public override void _Draw() {
        // All quantised to the stage's pixel grid so they sit on the scene.
        PixelPen pen = StagePixels.Pen(this, StagePixels.Corner);
        float step = StagePixels.Step(_t);
        if (Season == Season.Summer) {
            for (int i = 0; i < 4; i++) {
                float x = 80 + i * 210 + 30 * Mathf.Sin((float)_t * 0.3f + i);
                // This gives widths of 70, 90, 110 and 80 for the four shafts, each a slanted band
                // from y=-10 to 730 with alpha 0.03 to 0.07.
                float w = 70 + (20 * i) % 50;
                StagePixels.Poly(StagePixels.Flat(pen), new[] {
                    new Vector2(x, -10), new Vector2(x + w, -10),
                    new Vector2(x + w + 420, 730), new Vector2(x + 420, 730)
                }, new Color(1f, 0.95f, 0.7f, 0.05f + 0.02f * Mathf.Sin(step + i)));
            }
        }
        foreach (Fleck f in _flecks) {
            float spin = step * f.Spin + f.Phase;
            switch (Season) {
                case Season.Winter:
                    // Two tiers only: alpha 0.78 or above draws opaque, and size 3.5 or above
                    // draws 6 units wide; everything else draws at half alpha and 3 units.
                    pen.Dot(f.At, new Color(f.Color, f.Color.A >= 0.78f ? 1f : 0.5f),
                        StagePixels.Px(pen, f.Size >= 3.5f ? 6 : 3));
                    break;
                case Season.Summer:
                    // Brightness runs from 0.4 to 1.0; only above 0.85 is the mote drawn opaque.
                    float bright = 0.7f + 0.3f * Mathf.Sin(spin * 2f);
                    pen.Dot(f.At, new Color(f.Color, bright > 0.85f ? 1f : 0.5f),
                        StagePixels.Px(pen, f.Size * bright >= 2.4f ? 6 : 3));
                    break;
                default:
                    // The height shrinks with |cos| to fake a flip, floored at 0.2: an autumn leaf
                    // of size 8 at cos 0 is 8 × 0.45 × 0.2 = 0.72 tall.
                    StagePixels.Leaf(pen, f.At, spin, f.Size, f.Size
                            * (Season == Season.Autumn ? 0.45f : 0.6f)
                            * Mathf.Max(0.2f, Mathf.Abs(Mathf.Cos(spin * 0.7f))),
                        f.Color);
                    break;
            }
        }
    }
}
