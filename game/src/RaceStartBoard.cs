/*
 * Draws the race-start sequence on a Control, driven each frame by the clock and data of the
 * assigned RaceStart. The strip of contestant cards rolls in slot by slot, then slides away. A
 * panel for the followed racer sweeps in and out. Then a 3-2-1 count and GO play, with a skip chip
 * in the corner until counting begins. Taps forward to Start.Skip, and _Process switches the mouse
 * filter so input is only caught while skipping is still possible.
 */
using Godot;
using TorsaTec.Sim;
using TorsaTec.Career;
using TorsaTec.Art;

namespace TorsaTec.Game;

/// <summary>
/// The race-start "spotlight": each contestant's card rolls onto the bottom strip
/// in starting-post order; the player's racer is picked out; then the count (3, 2, 1, GO).
/// </summary>
public partial class RaceStartBoard : Control
{
    /// <summary>
    /// Seconds each card takes to ease in; the countdown digits reuse it for their shrink-to-size
    /// time.
    /// </summary>
    const double CardIn = 0.22;
    /// <summary>
    /// StripBottom is also the margin that keeps the skip chip off the top-right corner.
    /// </summary>
    const float CardWidth = 100, CardHeight = 150, Gap = 6, StripBottom = 16;
    // Held-hand cards: bigger, so fewer fit across.
    const float PhoneCardWidth = 122, PhoneCardHeight = 168;
    internal const float StripTop = 166f;

    /// <summary>
    /// Every method dereferences this, so it must be assigned before the node first processes or
    /// draws.
    /// </summary>
    public RaceStart Start;

    /// <summary>A tap or left click while counting skips it.</summary>
    public override void _GuiInput(InputEvent e)
    {
        // AcceptEvent stops the press from reaching controls underneath. Input only arrives here
        // while _Process has set the filter to Stop.
        if (e is InputEventMouseButton mouse && mouse.Pressed &&
            mouse.ButtonIndex == MouseButton.Left) { Start.Skip(); AcceptEvent(); return; }
        if (e is InputEventScreenTouch touch && touch.Pressed) { Start.Skip(); AcceptEvent(); return; }
    }

    // The Control must not eat the inspection panel's clicks once the count is done.
    public override void _Process(double delta)
    {
        // Stop only while visible, before the count starts and with no shared clock. This is the
        // same condition under which _Draw shows the skip chip, so the chip is never shown when
        // tapping would do nothing.
        MouseFilter = Start.Visible && Start.Clock < Start.CountFrom &&
            Start.SharedClock == null ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        // Later draws paint over earlier ones: strip, then spotlight, then count, then the skip
        // chip on top. A negative Racer means no spotlight.
        double t = Start.Clock;
        DrawStrip(t);
        if (Start.Racer >= 0) DrawSpotlight(t);
        DrawCount(t);
        if (t < Start.CountFrom && Start.SharedClock == null) DrawSkip(t);
    }

    /// <summary>
    /// Cubic ease-out over a clamped input: anything ≤0 gives 0 and anything ≥1 gives 1, and u =
    /// 0.5 gives 0.875. Callers use a result ≤0 as "not started yet".
    /// </summary>
    static float Ease(double u) => 1f - Mathf.Pow(1f - Mathf.Clamp((float)u, 0f, 1f), 3);

    void DrawStrip(double t)
    {
        var s = Start;
        int n = s.Runners;
        // Held hand: bigger cards, fewer across.
        bool phone = PhoneScreen.Floors(this).Phone;
        var (safeLeft, _, safeRight, safeBottom) = PhoneScreen.SafeArea(this);
        float area = Size.X - safeLeft - safeRight;
        // Cards shrink to share the safe width minus a 40px margin. For example, 8 runners in
        // 600px give (600 − 40 − 42) / 8 = 64.75. In 1200px the result is capped at 100.
        float cardWidth = Mathf.Min(phone ? PhoneCardWidth : CardWidth, (area - 40 - (n - 1) * Gap) / n);
        float cardHeight = phone ? PhoneCardHeight : CardHeight;
        // Centres the row. With the 600px example, (600 − 518 − 42) / 2 = 20px on each side.
        float left = safeLeft + (area - n * cardWidth - (n - 1) * Gap) / 2f;
        // The strip sits clear of the safe-area bottom.
        float top = Size.Y - safeBottom - cardHeight - StripBottom;
        // Once the lineup ends the cards slide down off the strip.
        float exit = Ease((t - s.LineupEnd + 0.05) / 0.35) * (cardHeight + 60);
        if (exit >= cardHeight + 60) return;          // nothing left to draw
        // The title card captions the strip.
        float labelIn = Ease((t - 2.4 + 0.1) / CardIn);
        if (labelIn > 0)
            Tag(new Vector2(left, top - 30 + (1 - labelIn) * 40 + exit),
                GameText.Get("race.start.lineup"),
                UiTheme.AccentFill, UiTheme.OnAccent, labelIn);
        for (int rank = 0; rank < n; rank++)
        {
            // rank is the slot on the strip, and Order maps it to the racer index that Card and
            // the other per-racer arrays use.
            double start = s.LineupAt(rank);
            float entry = Ease((t - start) / CardIn);
            if (entry <= 0) continue;
            int i = s.Order[rank];
            // A card is lit only from its own start until the next rank's start, so exactly one
            // card is lifted at a time during the lineup.
            bool lit = t < s.LineupEnd && t >= start && t < s.LineupAt(rank + 1);
            float lift = lit ? 10 : 0;
            var r = new Rect2(left + rank * (cardWidth + Gap),
                top + (1 - entry) * 50 - lift + exit, cardWidth, cardHeight);
            Card(r, i, lit, entry, phone);
        }
    }

    void Card(Rect2 r, int i, bool lit, float alpha, bool phone)
    {
        var s = Start;
        var info = s.View.Result.Racers[i];
        // The "you" marking needs both Yours and a matching index. A followed racer that isn't the
        // player's only gets the spotlight.
        bool you = s.Yours && i == s.Racer;
        int gate = s.Gates[i];
        // Gate fill and ink come from one colour map.
        var (gateFill, gateInk) = GateColors.Print(gate, s.Runners);

        DrawRect(r, new Color(UiTheme.WindowFill, 0.94f * alpha));
        // The gate number sits on a flat band across the top.
        var band = new Rect2(r.Position, new Vector2(r.Size.X, 22));
        DrawRect(band, gateFill with { A = alpha });
        Centred(UiTheme.Data, gate.ToString(), new Vector2(band.GetCenter().X, band.End.Y - 4),
            18, gateInk with { A = alpha });

        // Keeps a 6px border on each side of narrow cards. At 64.75 wide the portrait box becomes
        // 52.75.
        float boxSize = Mathf.Min(80, r.Size.X - 12);
        var box = new Rect2(r.Position.X + (r.Size.X - boxSize) / 2, r.Position.Y + 27,
            boxSize, boxSize);
        DrawRect(box, new Color(UiTheme.Inset, alpha));
        var tex = CareerArt.Portrait(info.Species, info.Entry.Shiny, info.Entry.Skin);
        if (tex != null) DrawTextureRect(tex, box, false, new Color(1, 1, 1, alpha));
        if (info.Entry.Shiny) Centred(UiTheme.Label, "★", box.Position + new Vector2(10, 16),
            16, Hud.ShinyGold with { A = alpha });

        string name = GameText.Name(info.Species).ToUpperInvariant();
        Centred(UiTheme.Label, name, new Vector2(r.GetCenter().X, box.End.Y + (phone ? 24 : 19)),
            Fit(UiTheme.Label, name, phone ? 21 : 17, r.Size.X - 8, phone ? 17 : 11),
            UiTheme.Ink with { A = alpha });
        string style = PaddockText.StyleShort(info.Entry.Style);
        Centred(UiTheme.Label, style, new Vector2(r.GetCenter().X, r.End.Y - 8),
            phone ? 20 : 15, UiTheme.Muted with { A = alpha });

        // Both lit and own cards get the thick gold frame.
        var frame = (lit || you) ? UiTheme.Gold : UiTheme.FrameMid;
        DrawRect(r, frame with { A = alpha }, false, (lit || you) ? 3.0f : 1.5f);
        if (you) Tag(new Vector2(r.GetCenter().X - 22, r.Position.Y - (phone ? 28 : 24)),
            GameText.Get("race.start.you"), UiTheme.AccentFill, UiTheme.OnAccent, alpha, phone ? 20 : 16);
        else if (i == s.Rival && s.RivalName != "")
        {
            // The rival is tagged on their card.
            string tagText = GameText.Format("race.start.rival", new KeywordArgs().Set("name", s.RivalName.ToUpperInvariant(), Tone.Plain));
            int size = phone ? 20 : 16;
            // The +28 matches the width Tag actually draws (text + 20 padding + 8 slant). The
            // clamp then keeps the whole tag 4px inside the control.
            float w = UiTheme.Label.GetStringSize(tagText, fontSize: size).X + 28;
            Tag(new Vector2(Mathf.Clamp(r.GetCenter().X - w / 2, 4, Size.X - w - 4), r.Position.Y - size - 14),
                tagText, UiTheme.Ink, UiTheme.WindowFill, alpha, size);
        }
    }

    void DrawSpotlight(double t)
    {
        var s = Start;
        // Eases in over 0.30s after the lineup ends, and starts leaving 0.15s before the count so
        // the panel is gone when the first digit appears.
        float inAlpha = Ease((t - s.LineupEnd) / 0.30);
        float outAlpha = Ease((t - s.CountFrom + 0.15) / 0.30);
        if (inAlpha <= 0 || outAlpha >= 1) return;
        bool phone = PhoneScreen.Floors(this).Phone;
        var info = s.View.Result.Racers[s.Racer];
        // Sweep in from off-screen left: the game-show "light it up".
        // Left edge in the safe area.
        float safeLeft = PhoneScreen.SafeArea(this).Left;
        // At inAlpha 0 the panel sits at safeLeft + 32 − 520 − safeLeft = −488, so its 470px width
        // ends at −18, fully off-screen. Leaving uses the same distance in the same direction.
        var r = new Rect2(safeLeft + 32 - (1 - inAlpha) * (520 + safeLeft) - outAlpha * (520 + safeLeft),
            118, 470, 196);
        DrawRect(r, new Color(UiTheme.WindowFill, 0.95f));
        DrawRect(new Rect2(r.Position, new Vector2(8, r.Size.Y)), UiTheme.Gold);
        DrawRect(r, UiTheme.Gold, false, 2.0f);
        Tag(r.Position + new Vector2(20, -16), s.Yours ? GameText.Get("race.start.your-racer") : GameText.Get("race.start.following"),
            UiTheme.AccentFill, UiTheme.OnAccent, 1f, 20);

        var box = new Rect2(r.Position + new Vector2(26, 26), new Vector2(144, 144));
        DrawRect(box, UiTheme.Inset);
        var tex = CareerArt.Portrait(info.Species, info.Entry.Shiny, info.Entry.Skin);
        if (tex != null) DrawTextureRect(tex, box, false);
        DrawRect(box, UiTheme.FrameMid, false, 2.0f);

        float tx = box.End.X + 18;
        // Every line must fit the card — on a phone
        // the caption and the style line shrink to the card, not past its right edge.
        float width = r.End.X - tx - 16;
        // Name in the display face.
        string name = GameText.Name(info.Species).ToUpperInvariant();
        int nameSize = Fit(UiTheme.Display, name, 40, width, 24);
        DrawStringOutline(UiTheme.Display, new Vector2(tx, box.Position.Y + 44), name,
            HorizontalAlignment.Left, fontSize: nameSize, size: 5, modulate: UiTheme.FrameDark);
        DrawString(UiTheme.Display, new Vector2(tx, box.Position.Y + 44), name,
            HorizontalAlignment.Left, fontSize: nameSize, modulate: UiTheme.Ink);
        int gate = s.Gates[s.Racer];
        var (gateFill, gateInk) = GateColors.Print(gate, s.Runners);
        int lineSize = phone ? 22 : 20;
        float rowY = box.Position.Y + 70;
        var chip = new Rect2(tx, rowY, 36, 28);
        DrawRect(chip, gateFill);
        DrawRect(chip, UiTheme.FrameMid, false, 1.0f);
        Centred(UiTheme.Data, gate.ToString(), new Vector2(chip.GetCenter().X, chip.End.Y - 5), 20, gateInk);
        string gateLine = GameText.Format("race.start.gate", new KeywordArgs().Set("gate", gate.ToString(), Tone.Plain).Set("runners", s.Runners.ToString(), Tone.Plain));
        // width − 46 subtracts the 36px gate chip and its 10px gap.
        DrawString(UiTheme.Label, new Vector2(chip.End.X + 10, chip.End.Y - 5), gateLine,
            fontSize: Fit(UiTheme.Label, gateLine, lineSize, width - 46, 16), modulate: UiTheme.Ink);
        rowY += 62;
        string style = Hud.StyleName(info.Entry.Style).ToUpperInvariant();
        DrawString(UiTheme.Label, new Vector2(tx, rowY), style,
            fontSize: Fit(UiTheme.Label, style, lineSize + 2, width, 16), modulate: UiTheme.Readable(UiTheme.Gold));
    }

    void DrawCount(double t)
    {
        var s = Start;
        var at = new Vector2(Size.X / 2, Size.Y * 0.40f);
        if (t >= s.CountFrom && t < s.GoAt)
        {
            var e = t - s.CountFrom;
            // beat is the whole seconds since CountFrom and picks the digit 3 − beat. b is the
            // fraction within that second.
            int beat = (int)e;
            float b = (float)(e - beat);
            // Starts at 1.6× and shrinks to 1.0 within CardIn. At b = 0.11 the ease gives 0.875,
            // so the scale is 1.075.
            float scale = 1.6f - 0.6f * Ease(b / CardIn);          // lands at 1.0
            // Fades in over 0.08s, holds, then fades out over the last quarter second. For
            // example, b = 0.04 gives 0.5 and b = 0.875 gives 0.5.
            float a = b < 0.75f ? Mathf.Min(1, b / 0.08f) : 1f - (b - 0.75f) / 0.25f;
            Big((3 - beat).ToString(), at, scale, 160, Colors.White, UiTheme.FrameDark, a);
        }
        else if (t >= s.GoAt && t < s.GoAt + 0.9)
        {
            // e is normalised over GO's 0.9s. Scale grows from 0.7 to 1.2 in the first 0.27s, and
            // alpha holds until e = 0.6, then falls to 0 at e = 1.
            var e = (float)((t - s.GoAt) / 0.9);
            Big(GameText.Get("race.start.go"), at, 0.7f + 0.5f * Ease(e / 0.3), 170,
                UiTheme.Gold, UiTheme.FrameDark, e < 0.6f ? 1 : 1f - (e - 0.6f) / 0.4f);
        }
    }

    // "Tap to skip", with vector chevrons rather than a glyph.
    void DrawSkip(double t)
    {
        // Fades in from 0.6s over 0.3s, to at most 0.85 opacity.
        float a = Ease((t - 0.6) / 0.3) * 0.85f;
        if (a <= 0) return;
        bool phone = PhoneScreen.Floors(this).Phone;
        int size = phone ? 20 : 18;
        string text = GameText.Get("race.start.skip");
        float wordW = UiTheme.Label.GetStringSize(text, fontSize: size).X;
        // 14 left padding, the word, a 10 gap, 18 for the two chevrons, and 12 right padding.
        float chipW = 14 + wordW + 10 + 18 + 12;
        // Top-right corner, inside the safe area.
        var (_, safeTop, safeRight, _) = PhoneScreen.SafeArea(this);
        var chip = new Rect2(Size.X - safeRight - StripBottom - chipW,
            safeTop + StripBottom, chipW, phone ? 40 : 34);
        DrawRect(chip, new Color(UiTheme.WindowFill, 0.8f * a));
        DrawRect(chip, UiTheme.FrameMid with { A = a }, false, 1.5f);
        DrawString(UiTheme.Label, new Vector2(chip.Position.X + 14, chip.GetCenter().Y + size * 0.36f),
            text, fontSize: size, modulate: UiTheme.Ink with { A = a });
        for (int k = 0; k < 2; k++)
        {
            // The chevrons start at End − 30 and End − 20 and are each 8 wide, so the second ends
            // exactly at the 12px right padding.
            float x = chip.End.X - 12 - 18 + k * 10, y = chip.GetCenter().Y;
            DrawColoredPolygon(new[] { new Vector2(x, y - 6), new Vector2(x + 8, y),
                new Vector2(x, y + 6) }, UiTheme.Gold with { A = a });
        }
    }

    void Big(string text, Vector2 at, float scale, int size, Color fill, Color outline, float alpha)
    {
        if (alpha <= 0) return;
        // The display face.
        var font = UiTheme.Display;
        var dims = font.GetStringSize(text, HorizontalAlignment.Left, -1, size);
        // Scales around the anchor so the text grows from its centre. The transform is reset at
        // the end, or every later draw this frame would be scaled too.
        DrawSetTransform(at, 0, new Vector2(scale, scale));
        // Centres the text horizontally, and size × 0.36 drops the baseline so the glyphs sit
        // roughly centred on the anchor.
        var o = new Vector2(-dims.X / 2, size * 0.36f);
        // A second outline offset 6px down acts as a drop shadow under the main outline and fill.
        DrawStringOutline(font, o + new Vector2(0, 6), text, HorizontalAlignment.Left, -1, size, 14,
            outline with { A = alpha });
        DrawStringOutline(font, o, text, HorizontalAlignment.Left, -1, size, 14, outline with { A = alpha });
        DrawString(font, o, text, HorizontalAlignment.Left, -1, size, fill with { A = alpha });
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    void Tag(Vector2 at, string text, Color fill, Color ink, float alpha, int size = 16)
    {
        float w = UiTheme.Label.GetStringSize(text, fontSize: size).X;
        float h = size + 10, slant = 8;
        // A parallelogram whose top edge is shifted right by the slant. Its total width is text +
        // 28, which callers use for clamping.
        DrawColoredPolygon(new[] { at + new Vector2(slant, 0), at + new Vector2(w + 20 + slant, 0),
            at + new Vector2(w + 20, h), at + new Vector2(0, h) }, fill with { A = alpha });
        DrawString(UiTheme.Label, at + new Vector2(10 + slant / 2, h - 6), text, fontSize: size,
            modulate: ink with { A = alpha });
    }

    void Centred(Font font, string text, Vector2 baseline, int size, Color color)
    {
        float w = font.GetStringSize(text, fontSize: size).X;
        DrawString(font, baseline - new Vector2(w / 2, 0), text, fontSize: size, modulate: color);
    }

    /// <summary>The largest size at or below the given one (but not below the minimum)
    /// that fits the width.</summary>
    static int Fit(Font font, string text, int size, float width, int min = 11)
    {
        while (size > min && font.GetStringSize(text, fontSize: size).X > width) size--;
        // Steps down one size at a time. If even the minimum is too wide, the minimum is returned
        // anyway, and a starting size at or below the minimum is returned unchanged.
        return size;
    }
}
