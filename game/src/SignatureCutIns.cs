using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The art from ability-activation.md §9 at the Signature's own moment. Every event of a committed
/// Signature cuts in on the event's own tick, with the speaker's art, Rank badge and the Effect it
/// committed, then slides back out after two seconds. When two cut-ins meet they STACK rather than
/// over-writing: a new one waits for the previous one's slide-out, and one pushed too far past its
/// own moment is skipped outright. It is non-interactive and says what the Racer has already seen
/// happen (§7).
///
/// The Player's own cut-ins take the TOP of the stack — on a crowded card the one that explains the
/// race they are racing beats a rival's.
/// </summary>
public partial class SignatureCutIns : Control
{
    /// <summary>How long each cut-in holds the card (§9).</summary>
    public const float Seconds = 2f;

    /// <summary>How long the cut-in takes to arrive and to leave.</summary>
    private const float Slide = 0.15f;

    /// <summary>The card's side — one Racer's square portrait.</summary>
    private const float Box = 126f;

    /// <summary>The pixel step the cut-in's art lands on when the pixel canvas is on (§107).</summary>
    private const float CutInPixel = 3f;

    /// <summary>How far the slant runs on past the right edge, so the band tears across the screen.</summary>
    private const float Reach = 300f;

    /// <summary>A cut-in pushed this far past its moment is dropped (§9: at the Signature's moment).</summary>
    private const float Late = 1.2f;

    /// <summary>The whole race's cut-ins, shown or not.</summary>
    private readonly List<CutIn> _all = new();

    /// <summary>The cards on this race's stack with when each one holds the card.</summary>
    private readonly List<(CutIn Cut, double From, double To)> _cutIns = new();

    /// <summary>The Player's own Racer — its cut-in outranks a rival's.</summary>
    private int _mine = -1;

    /// <summary>Whether each Racer's cut-ins are shown, as last stacked.</summary>
    private bool[] _shown;

    /// <summary>The frame being drawn.</summary>
    private Frame _frame;

    /// <summary>The race clock of the frame being drawn.</summary>
    private double _time;

    /// <summary>The bottom and right edges the card sits against.</summary>
    private float _bottom, _right;

    /// <summary>The Signature a race event's source names, or null.</summary>
    public static SignatureInfo Find(ContentPack pack, string source)
    {
        // The match is ordinal, so the prefix must be exactly "signature:" in lowercase.
        if (!source.StartsWith("signature:", System.StringComparison.Ordinal)) return null;
        string key = source["signature:".Length..];
        return pack.Signatures.Concat(pack.TypeSignatures).FirstOrDefault(s => s.Key == key);
    }

    public void Setup(RaceResult r, ContentPack pack)
    {
        _all.Clear();
        bool levels = Hud.SignatureLevelsShown(r.Setup);
        foreach (RaceEvent e in r.Events)
        {
            // Events with no Racer cannot have a cut-in.
            if (e.Racer < 0) continue;
            SignatureInfo skill = Find(pack, e.Source);
            if (skill == null) continue;
            RacerInfo mine = r.Racers[e.Racer];
            // Only an effect from this same Signature and Racer that starts within 40 ticks of the
            // event counts, and the strongest of those is shown. A race with no effect list gives
            // no effect rather than failing.
            RaceEffect made = EffectLook.Strongest((r.Effects ?? System.Array.Empty<RaceEffect>())
                .Where(x => x.Source == e.Source && x.By == e.Racer && x.Start >= e.Tick && x.Start <= e.Tick + 40));
            // Ticks become seconds at twenty per tick-second, so tick 100 cuts in at 5.0 s. The
            // 40-tick effect window below is the same two seconds as a card's hold.
            _all.Add(new CutIn(e.Tick / 20.0, e.Racer, GameText.Name(mine.Species), skill,
                RaceLines.Of(e, r, pack), SpriteSet.For(mine).Portrait, made,
                levels ? SignatureLevels.Clamp(r.Setup.Entries[e.Racer].SignatureLevel) : null));
        }
        // A null here forces the next UpdateFrame to restack whatever the shown set is.
        _shown = null;       // first stack is unconditional — the set of shown Racers may be anything
        _cutIns.Clear();
        QueueRedraw();
    }

    /// <summary>Takes the frame being drawn. <paramref name="shows"/> says whether each Racer's cut-ins
    /// are shown; the stack is re-laid only when that or <paramref name="mine"/> (the Player's own
    /// Racer, whose cut-in goes on top) changes.</summary>
    public void UpdateFrame(Frame f, double time, float bottom, float right, System.Func<int, bool> shows, int mine = -1)
    {
        _frame = f; _time = time; _bottom = bottom; _right = right;
        // The check runs over the previous frame's Racer count. If that count changes while every
        // old answer stays the same, no restack happens.
        if (_shown == null || mine != _mine || System.Linq.Enumerable.Range(0, _shown.Length).Any(i => shows(i) != _shown[i]))
        {
            // This is sized to the frame's Racers, and Stack indexes it by each cut-in's Racer.
            // Every event Racer must therefore be inside the frame's range.
            _shown = System.Linq.Enumerable.Range(0, f.Racers.Length).Select(shows).ToArray();
            _mine = mine;
            Stack();
        }
        QueueRedraw();
    }

    /// <summary>Lay the cut-ins into the stack (§9) — each runs from its moment, or from when the last
    /// card slides out, whichever is later (the last card of a run that ran late keeps its two seconds
    /// rather than sharing the time with the next one), and a cut-in only a little behind its own
    /// moment plays at all; anything later would sit on a race that has already moved on.</summary>
    private void Stack()
    {
        _cutIns.Clear();
        foreach (var c in _all.Where(c => _shown[c.Racer]).OrderBy(c => c.At))
        {
            double from = c.At;
            // Only the last kept card can overlap, because cards are taken in time order and each
            // one starts no earlier than the one before. For example, A at 10.0 holds 10–12. B at
            // 11.0 waits until 12.0, running 1.0 s late, which is within Late, so it plays 12–14.
            // C at 11.5 would start at 14.0, 2.5 s late, so it is dropped.
            if (_cutIns.Count > 0 && _cutIns[^1].To > c.At)
            {
                var (last, start, _) = _cutIns[^1];
                if (c.Racer == _mine && last.Racer != _mine)
                {
                    // The Player's own Racer's cut-in outranks one already holding the card —
                    // it takes the card now, cutting the other short rather than waiting behind it.
                    double preempt = System.Math.Max(start + Slide * 2, c.At);
                    _cutIns[^1] = (last, start, preempt);
                    from = preempt;
                }
                else from = _cutIns[^1].To;
            }
            // A dropped cut-in takes no slot, so the next one is measured against the last card
            // that was kept.
            if (from - c.At > Late) continue;
            _cutIns.Add((c, from, from + 2.0));
        }
    }

    public override void _Draw()
    {
        if (_frame == null) return;
        foreach (var (c, from, to) in _cutIns)
        {
            float age = (float)(_time - from), left = (float)(to - _time);
            if (age < 0 || left <= 0) continue;
            // The card eases in with a cubic ease-out over Slide, so at age 0.075 t is 1 − 0.5³ =
            // 0.875. It holds at t = 1 and eases out quadratically over the last Slide.
            float t = age < Slide ? 1f - Mathf.Pow(1f - age / Slide, 3f) : Mathf.Pow(Mathf.Min(1f, left / Slide), 2f);
            // At t = 0 the band's tail sits at 8 − 40 = −32, so the whole band, tail and overhang
            // included, starts off the left edge.
            var at = new Vector2(8 - (1f - t) * (_right + Reach + 40f), _bottom - 8f - Box);
            DrawCutIn(c, at, age);
        }
    }

    private void DrawCutIn(CutIn c, Vector2 at, float a)
    {
        Color accent = RacerNode.TypeColor(c.Skill.Type), dark = accent.Darkened(0.7f);
        // The named surface (§119.10) — the slant-cut, never a squared-off slab: the top edge runs out
        // to the right and the bottom edge pulls back off it.
        float top = at.Y + 18, bottom = at.Y + Box - 14;
        // The card is 94 high (126 − 18 − 14), giving a lean of 37.6.
        float lean = (bottom - top) * 0.4f;
        float tail = at.X + _right + Reach;
        Vector2[] slab = { new(at.X - 40, top), new(tail, top), new(tail - lean, bottom), new(at.X - 40, bottom) };
        DrawColoredPolygon(slab, accent.Darkened(0.25f));
        DrawColoredPolygon(new[]
        {
            slab[0], slab[1], new Vector2(tail - lean * 6 / (bottom - top), top + 6), new Vector2(at.X - 40, top + 6),
        }, accent.Lightened(0.3f));                                   // a lighter strip along the top edge
        bool pixel = PixelCanvas.On;                                  // §107: art and motion land on pixel steps
        var pc = new PixelPen(this, CutInPixel, at);
        for (int k = 0; k < 4; k++)   // moving streaks across it
        {
            // Each streak's phase wraps from 0 to 1, and the four streaks are offset by 0.29 so
            // they never line up. A streak fades as it travels toward the portrait.
            float p = Mathf.PosMod(PixelCanvas.Step(a) * 2.2f + k * 0.29f, 1f);
            float y = top + 16 + k * 14, x = Mathf.Lerp(tail - lean, at.X + Box, p);
            if (pixel) pc.Box(new Rect2(x, y, 40, 3), new Color(1, 1, 1, 0.6f * (1 - p)));
            else DrawLine(new Vector2(x, y), new Vector2(x + 40, y), new Color(1, 1, 1, 0.3f * (1 - p)), 2);
        }
        // The flash is full until the slide-in ends, then fades over 0.2 s. On the pixel canvas it
        // snaps to full, half or none.
        float flash = 1f - Mathf.Clamp((a - Slide) / 0.2f, 0f, 1f);
        if (pixel) flash = flash > 0.5f ? 1 : flash > 0f ? 0.5f : 0;
        if (flash > 0) DrawColoredPolygon(slab, new Color(1, 1, 1, 0.7f * flash));
        DrawPolyline(new[] { slab[0], slab[1], slab[2], slab[3] }, dark, 2);
        var frame = new Rect2(at, new Vector2(Box, Box));
        DrawRect(frame, dark);
        DrawRect(frame.Grow(-1), accent.Lightened(0.7f));
        if (c.Portrait != null) DrawTextureRect(c.Portrait, frame.Grow(-3), false);
        else DrawRect(frame.Grow(-3), accent);

        var portrait = at + new Vector2(120, 120);           // the Rank badge, in the Racer's colour
        // The modulo wraps Racer indexes past the palette's length back onto it.
        DrawCircle(portrait, 13, RacerNode.Palette[c.Racer % RacerNode.Palette.Length]);
        DrawArc(portrait, 13, 0, Mathf.Tau, 20, Colors.White, 2);
        var bf = UiTheme.Data;
        // Rank is zero-based, so the leader shows 1.
        string rank = (_frame.Racers[c.Racer].Rank + 1).ToString();
        DrawString(bf, portrait + new Vector2(-bf.GetStringSize(rank, HorizontalAlignment.Left, -1, 15).X / 2, 6), rank,
            HorizontalAlignment.Left, -1, 15, Colors.White);

        float tagX = at.X + Box + 12, tagW = tail - lean - 10 - tagX;
        string tag = GameText.Get("race.hud.signature-tag");   // INTERFACE.md §119 styled-tag-chip
        float tagTextW = UiTheme.Label.GetStringSize(tag, HorizontalAlignment.Left, -1, 13).X;
        DrawRect(new Rect2(tagX, at.Y + 24, tagTextW + 10, 17), UiTheme.AccentFill);   // one restrained moment
        DrawString(UiTheme.Label, new Vector2(tagX + 5, at.Y + 37), tag,
            HorizontalAlignment.Left, -1, 13, UiTheme.OnAccent);
        if (c.Level is int level) // the Signature's level, where the race shows levels
        {
            string badge = GameText.Format("signature.level", new KeywordArgs().Set("level", level.ToString())).ToUpperInvariant();
            float badgeW = UiTheme.Label.GetStringSize(badge, HorizontalAlignment.Left, -1, 13).X;
            var badgeRect = new Rect2(tagX + tagTextW + 14, at.Y + 24, badgeW + 10, 17);
            DrawRect(badgeRect, dark);
            DrawRect(badgeRect, UiTheme.Gold, false, 2);
            DrawString(UiTheme.Label, new Vector2(badgeRect.Position.X + 5, at.Y + 37), badge,
                HorizontalAlignment.Left, -1, 13, CareerTheme.LegibleOn(UiTheme.Gold, 4.5f, false, dark));
            // The badge width is folded into the tag's width so the Racer's name and the effect
            // sticker land after the badge.
            tagTextW += badgeW + 14;
        }
        DrawString(UiTheme.Label, new Vector2(tagX + tagTextW + 18, at.Y + 38), c.Name.ToUpperInvariant(),
            HorizontalAlignment.Left, -1, 16, new Color(1, 1, 1, 0.95f));
        RaceEffect what = c.Effect;
        if (what != null)                                    // ability-activation §25: what the Racer did right now
        {
            // The sticker is placed after the Racer's name. That name is measured at the default
            // size while it is drawn at 16, so the two measures can differ.
            float ex = tagX + tagTextW + 18 + UiTheme.Label.GetStringSize(c.Name.ToUpperInvariant()).X + 14;
            string lasts = EffectLook.Name(what.Key) + "  " + EffectLook.Lasts(what);
            float lastsW = UiTheme.Label.GetStringSize(lasts, HorizontalAlignment.Left, -1, 15).X;
            // a tinted sticker for the icon-and-label moment on the named surface
            var okRect = new Rect2(ex - 3, at.Y + 22, lastsW + 26, 20);
            // Color is a struct, so only this copy gets the alpha and the darker shade used
            // elsewhere keeps its own.
            var okShade = dark; okShade.A = 0.85f;
            DrawRect(okRect, okShade);
            EffectLook.DrawIcon(this, new Vector2(ex, at.Y + 25), 2, what.Key, EffectLook.For(what.Key).Color.Lightened(0.35f));
            DrawString(UiTheme.Label, new Vector2(ex + 19, at.Y + 38), lasts,
                HorizontalAlignment.Left, -1, 15, Colors.White);
        }

        // One line for what it is — the display face, stepped down until the name fits the room,
        // with the Signature's line just under it.
        var skillFont = UiTheme.Display;
        int skillFont_size = 34;
        string name = GameText.Name(c.Skill).ToUpperInvariant();
        // The size steps down by 2 from 34 and stops at 22. A name that is still too wide at 22 is
        // drawn at that size anyway.
        while (skillFont_size > 22 && skillFont.GetStringSize(name, HorizontalAlignment.Left, -1, skillFont_size).X > tagW)
            skillFont_size -= 2;
        // This sits far enough down to clear the tag, level and effect row drawn above.
        var nameAt = new Vector2(tagX, at.Y + 72);                     // clear of the badges above
        DrawStringOutline(skillFont, nameAt, name, HorizontalAlignment.Left, -1, skillFont_size, 6, dark);
        DrawString(skillFont, nameAt, name, HorizontalAlignment.Left, -1, skillFont_size, Colors.White);
        // The Signature's line, on one row at the room's width.
        var lineW = tail - lean - 10 - tagX;
        // The line is held to the same width as the name, from the tag's left edge to just short
        // of the slanted edge.
        DrawString(UiTheme.LabelSemi, new Vector2(tagX, at.Y + 94),
            c.Text, HorizontalAlignment.Left, lineW, 15, new Color(1, 1, 1, 0.85f), TextServer.JustificationFlag.None);
    }

    /// <summary>One Signature's cut-in: when, whose, what it is called and what it did.</summary>
    private sealed record CutIn(double At, int Racer, string Name, SignatureInfo Skill, string Text,
        Texture2D Portrait, RaceEffect Effect, int? Level = null);
}
