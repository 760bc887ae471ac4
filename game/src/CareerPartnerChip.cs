using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

// A partner, at a glance: a square portrait inside a themed frame, a role pennant (or a folded corner
// when the word doesn't fit) at the top left, and a bond gauge under it that fills to their level
// (CareerTheme.BondColor) with a tick at BondAt, plus a ! badge when Hint is set. The own-stat lean
// is shown as "+stat"/"-stat" text on a dark strip along the bottom of the portrait; when both don't
// fit, only the "+stat" stays. TextFloor is the minimum text size. With a Tip the chip shows a
// wrapped hover card (a tap shows it too). The frame is a StyleBoxFlat like every other panel.
public partial class CareerPartnerChip : Control
{
    // The last positive and the last negative entry of the lean, as stats (null where there is none).
    public static (Stat? up, Stat? down) LeanOf(IReadOnlyList<int> lean)
    {
        // Index -1 means not found; a later entry overwrites an earlier one, so with several
        // positives or negatives the highest index wins.
        int up = -1, down = -1;
        for (int s = 0; s < lean.Count; s++)
        {
            if (lean[s] > 0) up = s;
            if (lean[s] < 0) down = s;
        }
        // Each index is cast straight to Stat, so entry order in lean must match the Stat enum
        // order.
        return (up < 0 ? null : (Stat)up, down < 0 ? null : (Stat)down);
    }
    public Texture2D Portrait;
    public int Bond;
    public int BondAt = 80;
    public int BondMax = 100;
    public bool Hint;
    public bool BondTraining; // training the bond: a rainbow ring turns around the frame
    public bool Away;
    public Stat? LeanUp;
    public Stat? LeanDown;
    public Color Frame = Colors.Gray;
    public int Face = 72;
    public int TextFloor = CareerTheme.TextFloor;
    public string Tip; // hover card — wrapped to 62; null = no tooltip, mouse ignored
    public string Role; // CareerCardLook role word — pennant in the corner (null = none)
    public bool GoldFrame; // gold edge around the frame
    public bool StoryGold; // gold star in the bottom-right corner
    private float _t;
    private StyleBoxFlat _frame; // built once — _Draw reuses these, not a new box to chase GC spikes
    private StyleBoxFlat _strip;
    private StyleBoxFlat _trough;
    private StyleBoxFlat _bar;
    private StyleBoxFlat _edge;
    private bool Big => Face >= 72;
    private int Gauge => Big ? 9 : 6;

    public override void _Ready()
    {
        // With no Tip the chip ignores the mouse, so clicks and hovers reach whatever lies beneath
        // it.
        MouseFilter = Tip == null ? MouseFilterEnum.Ignore : MouseFilterEnum.Pass;
        if (Tip != null)
        {
            TooltipText = CareerRankLook.Wrap(Tip, 62);
            MouseDefaultCursorShape = CursorShape.Help;
            CareerRankLook.TapShows(this);
        }
        TextureFilter = TextureFilterEnum.Linear;
        // The frame is Face + 4 square, then a 4 px gap before the gauge. For Face 72 (Big, gauge
        // 9) that is 76 × 89.
        CustomMinimumSize = new Vector2(Face + 4, Face + 4 + 4 + Gauge);
        // Modulate also fades child controls, not just what _Draw paints.
        if (Away) Modulate = new Color(1, 1, 1, 0.4f);
        // _Process only feeds the rainbow ring's turn, so it runs only while BondTraining is set.
        SetProcess(BondTraining);
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var frame = new Rect2(0, 0, Face + 4, Face + 4);
        var panel = _frame ??= new StyleBoxFlat();
        panel.BgColor = CareerTheme.Inset;
        panel.BorderColor = GoldFrame ? CareerCardLook.Gold : Frame;
        panel.AntiAliasing = true;
        panel.SetBorderWidthAll(GoldFrame ? 3 : 2);
        panel.SetCornerRadiusAll(Big ? 8 : 5);
        DrawStyleBox(panel, frame);
        if (Portrait != null)
        {
            int src = Big ? 2 : 1;
            var ts = Portrait.GetSize();
            // Samples a centred square of Face / src texels, capped at the texture size. A Big 72
            // px face reads the middle 36 × 36 and draws it at twice the size.
            var side = new Vector2(Math.Min(ts.X, Face / src), Math.Min(ts.Y, Face / src));
            DrawTextureRectRegion(Portrait, new Rect2(2, 2, Face, Face), new Rect2((ts - side) / 2, side));
        }
        // Lean text is drawn only on big chips, or on small ones when TextFloor is 0.
        if ((LeanUp != null || LeanDown != null) && (Big || TextFloor == 0))
        {
            var parts = new List<(string s, Color c)>();
            if (LeanUp is Stat up) parts.Add((GameText.Format("flow.widgets.lean-up", new KeywordArgs().Set("stat", CareerScreenWords.StatShort((int)up))), new Color("7ee2a0")));
            if (LeanDown is Stat down) parts.Add((GameText.Format("flow.widgets.lean-down", new KeywordArgs().Set("stat", CareerScreenWords.StatShort((int)down))), new Color("ff9c9c")));
            var font = CareerTheme.Label;
            int size = Math.Max(Big ? 12 : 10, TextFloor);
            float gap = Big ? 4 : 2;
            float PartsWidth() => parts.Sum(p => font.GetStringSize(p.s, fontSize: size).X) + gap * (parts.Count - 1);
            // When both tags are wider than the portrait, the "-stat" tag (added second) is
            // dropped. PartsWidth is re-measured afterwards so centring uses only what is left.
            if (PartsWidth() > Face - 2 && parts.Count == 2) parts.RemoveAt(1);
            // With a text floor the strip grows with the text. For example, a floor of 16 gives
            // size 16 and a 20 px strip.
            float pw = TextFloor == 0 ? (Big ? 17 : 13) : Math.Max(17, size + 4);
            var strip = new Rect2(2, 2 + Face - pw, Face, pw);
            DrawRect(strip, new Color(0.02f, 0.04f, 0.1f, 0.72f));
            float x = strip.Position.X + (strip.Size.X - PartsWidth()) / 2;
            // Baseline that centres the glyph box vertically in the strip: (height + ascent −
            // descent) / 2.
            float y = strip.Position.Y + (pw + font.GetAscent(size) - font.GetDescent(size)) / 2;
            foreach (var (s, c) in parts)
            {
                DrawString(font, new Vector2(x, y), s, fontSize: size, modulate: c);
                x += font.GetStringSize(s, fontSize: size).X + gap;
            }
        }
        // Stays 0 unless a pennant is drawn. The ! badge uses it to move below the pennant.
        float stripH = 0;
        if (Role != null)
        {
            var rc = CareerCardLook.RoleColor(Role);
            var nameFont = CareerTheme.Display;
            int nameSize = Math.Max(Big ? 13 : 10, TextFloor);
            string roleWord = CareerCardLook.RoleText(Role);
            float nameW = nameFont.GetStringSize(roleWord, fontSize: nameSize).X;
            // The pennant needs a big chip and a word that fits. Anything else falls back to the
            // folded corner.
            if (Big && nameW <= Face - 2)
            {
                stripH = Math.Max(17, nameSize + 3);
                // 4 px padding each side, never wider than the portrait.
                float sw = Math.Min(Face, nameW + 8);
                var strip = _strip ??= new StyleBoxFlat();
                strip.BgColor = rc;
                strip.AntiAliasing = true;
                strip.CornerRadiusTopLeft = 6;
                strip.CornerRadiusBottomRight = 6;
                DrawStyleBox(strip, new Rect2(2, 2, sw, stripH));
                DrawString(nameFont, new Vector2(2 + (sw - nameW) / 2, 2 + (stripH + nameFont.GetAscent(nameSize) - nameFont.GetDescent(nameSize)) / 2),
                    roleWord, fontSize: nameSize, modulate: CareerCardLook.RoleInk);
            }
            else
            {
                float fold = Big ? 18 : 14;
                DrawColoredPolygon(new[] { new Vector2(2, 2), new Vector2(2 + fold, 2), new Vector2(2, 2 + fold) }, rc);
            }
        }
        var track = new Rect2(0, Face + 8, Face + 4, Gauge);
        var troughBox = _trough ??= new StyleBoxFlat();
        troughBox.BgColor = CareerTheme.FrameMid;
        troughBox.AntiAliasing = true;
        troughBox.SetCornerRadiusAll(Gauge / 2);
        DrawStyleBox(troughBox, track);
        float f = Math.Clamp((float)Bond / BondMax, 0f, 1f);
        // An empty bond draws no fill. Any bond above 0 draws at least a Gauge-wide pill, so a
        // bond of 1/100 still shows a round dot rather than a sliver.
        if (f > 0f)
        {
            var bar = _bar ??= new StyleBoxFlat();
            bar.BgColor = CareerTheme.BondColor(Bond, BondAt, BondMax);
            bar.AntiAliasing = true;
            bar.SetCornerRadiusAll(Gauge / 2);
            DrawStyleBox(bar, new Rect2(track.Position, new Vector2(Math.Max(Gauge, track.Size.X * f), Gauge)));
        }
        // Threshold tick. For BondAt 80 of 100 on a 76 px track it lands at x = 60.8.
        float tickX = track.Size.X * BondAt / BondMax;
        DrawLine(new Vector2(tickX, track.Position.Y - 1), new Vector2(tickX, track.End.Y + 1), CareerTheme.Skin.Light ? CareerTheme.Ink : Colors.White, 1.5f);
        // Drawn after the gauge as a thin deep-gold line over the frame's outer edge.
        if (GoldFrame)
        {
            var keep = _edge ??= new StyleBoxFlat();
            keep.DrawCenter = false;
            keep.BorderColor = CareerCardLook.GoldDeep;
            keep.AntiAliasing = true;
            keep.SetBorderWidthAll(1);
            keep.SetCornerRadiusAll(Big ? 8 : 5);
            DrawStyleBox(keep, frame);
        }
        // Negative time makes the ring turn backwards, at half a unit per second.
        if (BondTraining) CareerRainbowLook.DrawRing(this, frame.Grow(-1), Big ? 8 : 5, Big ? 4 : 3, -_t * 0.5f, 1f, Big ? 9 : 6);
        if (StoryGold)
        {
            float sr = Big ? 12 : 9;
            var sc = new Vector2(frame.End.X - sr + 1, frame.End.Y - sr + 1);
            DrawColoredPolygon(CareerCardLook.Star(sc, sr + 2), CareerCardLook.GoldInk);
            DrawColoredPolygon(CareerCardLook.Star(sc, sr), CareerCardLook.Gold);
        }
        if (Hint)
        {
            float r = Big ? 12 : 9;
            // The badge sits near the top-right corner, partly hanging past the frame. It is
            // pushed down by the pennant's height plus 2 when a pennant is present.
            var badge = new Vector2(frame.End.X - r + 3, r - 3 + (stripH > 0 ? stripH + 2 : 0));
            DrawCircle(badge, r + 2, Colors.White);
            DrawCircle(badge, r, new Color("e8384f"));
            var font = CareerTheme.Display;
            // The glyph scales with the badge: r 12 gives size 18.
            int size = (int)(r * 1.5f);
            DrawString(font, new Vector2(badge.X - r, badge.Y + (font.GetAscent(size) - font.GetDescent(size)) / 2), "!", HorizontalAlignment.Center, r * 2, size, Colors.White);
        }
    }
}
