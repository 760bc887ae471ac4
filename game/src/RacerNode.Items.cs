/*
 * Turns a finished race's item, balloon and position events into timed overlays drawn around one
 * racer. The static passes AddHeldItems and LearnMarks run once over a RaceResult. They fill each
 * racer's lists (ItemMoments, Balloons, Boxed, Shocks, Gaps) with times in seconds, converting
 * ticks at 20 per second. Each frame, ShowItems and ShowMarks compare the racer's current time _t
 * against those lists and set fields such as _item, _itemAge, _pop, _angry, _shock and _gap, where
 * -1 means nothing is showing. The Draw methods then read only those fields. Icons and pixel-art
 * textures are built on first use and cached in statics.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// One racer on screen: a sprite placed on its lane of the course by distance (plus a jump
/// squash and a fading flare after a skill). The cosmetic layer only; it reads RacerFrames.
/// </summary>
public partial class RacerNode : Node2D
{
    /// <summary>
    /// Pins each held item's onset time from the sim's own usage events.
    /// </summary>
    public static void AddHeldItems(RaceResult result, IReadOnlyList<RacerNode> racers)
    {
        // With held items ruled off, no list is filled, so ShowItems never finds an item or
        // balloon for any racer.
        if (!result.Setup.EffectiveRules.HeldItems)
            return;
        // A starting Air Balloon hangs from the first course frame.
        foreach (var node in racers)
            if (node.Info.Entry.Item == "air-balloon")
            {
                // A starting balloon opens at time 0 with no end; a later usage event can shorten
                // it to the moment it is spent.
                node.Balloons.Add((0, double.MaxValue));
                // ZAsRelative false makes ZIndex 9 absolute rather than added to the racer's own
                // Z.
                node._balloonLayer = new BalloonLayer { Racer = node, ZAsRelative = false, ZIndex = 9 };
                node.AddChild(node._balloonLayer);
            }
        foreach (var e in result.Events)
        {
            // Events with a negative racer index belong to no racer and are skipped before
            // indexing racers.
            if (e.Racer < 0) continue;
            // Ticks become seconds at 20 per second, so tick 50 is 2.5 s.
            double at = e.Tick / 20d;
            var node = racers[e.Racer];
            if (e.Source == "rule:item-clause")
            {
                // The item clause removes every balloon window for this racer, the starting one
                // included, so neither balloon nor pop ever shows.
                node.Balloons.Clear();
                continue;
            }
            if (!e.Source.StartsWith("item:", StringComparison.Ordinal)) continue;
            // Strips the prefix, so "item:sitrus-berry" yields "sitrus-berry".
            string item = e.Source["item:".Length..];
            // Other items record a moment; a balloon usage only ends the last window if it is
            // still open past this time. Example: (0, MaxValue) used at 12.3 s becomes (0, 12.3),
            // and the pop then plays from 12.3 to 12.8 s.
            if (item != "air-balloon") node.ItemMoments.Add((at, item));
            else if (node.Balloons.Count > 0 && node.Balloons[^1].Until > at)
                node.Balloons[^1] = (node.Balloons[^1].T, at);   // spent early: it leaves sooner
        }
        // Builds every icon that will be used now, so no outlined texture is first built during
        // drawing.
        foreach (var node in racers)
            foreach (var (_, item) in node.ItemMoments) ItemIcon(item);
    }

    /// <summary>
    /// Each matching moment overwrites the previous one, so when two items overlap in their 1.4 s
    /// window, the later entry in the list wins.
    /// </summary>
    void ShowItems()
    {
        _item = null;
        foreach (var (at, item) in ItemMoments)
            if (_t >= at && _t - at < 1.4f)
                { _item = item; _itemAge = (float)(_t - at); }
        // A balloon shows inside any window; for 0.5 s after a window ends, _pop holds the seconds
        // since it ended.
        _balloon = false;
        _pop = -1f;
        foreach (var (from, to) in Balloons)
        {
            if (_t >= from && _t < to) _balloon = true;
            else if (_t >= to && _t - to < 0.5) _pop = (float)(_t - to);
        }
        // The balloon layer exists only for racers that started with a balloon.
        _balloonLayer?.QueueRedraw();
    }

    /// <summary>Space the item icon needs above the race's running head top.</summary>
    float ItemTop
    {
        get
        {
            // Reserves 44 px while the icon is up: 0.8 s for a berry, whose icon is fully eaten by
            // then, and 1.4 s otherwise. A balloon or pop raises this to clear the balloon base
            // plus 15.
            float top = _item != null && _itemAge < (IsBerry(_item) ? 0.8f : 1.4f) ? 44f : 0f;
            return _balloon || _pop >= 0 ? Mathf.Max(top, _headY - BalloonBase.Y + 15f) : top;
        }
    }

    static bool IsBerry(string item) => item.EndsWith("-berry", StringComparison.Ordinal);

    /// <summary>The held-item colour per item.</summary>
    static Color ItemColor(string item) => new(item switch
    {
        "sitrus-berry" => "58d858",
        "salac-berry" or "weakness-policy" => "f85838",
        "lum-berry" => "c8f0f8",
        "quick-claw" or "kings-rock" => "f8d030",
        "power-herb" => "f08030",
        "mental-herb" => "f85888",
        "focus-sash" => "f8a0b8",
        _ => "f8f8f8"
    });

    /// <summary>A berry's own colour for the bite blocks.</summary>
    static Color BerryColor(string item) => new(item switch
    {
        "sitrus-berry" => "f8e058",
        "salac-berry" => "a0d848",
        _ => "68c050"
    });

    /// <summary>
    /// A berry flashes only after its eat beat at 0.8 s; other items flash at once. Either flash
    /// lasts 0.6 s, and null means no flash.
    /// </summary>
    Color? ItemFlash()
    {
        if (_item is null) return null;
        float flash = IsBerry(_item) ? _itemAge - 0.8f : _itemAge;
        return flash is >= 0 and < 0.6f ? Flash(ItemColor(_item), flash, 0.6f, 3f) : null;
    }

    /// <summary>An item's icon with a white and a dark outline, cached per icon.</summary>
    static Texture2D ItemIcon(string item)
    {
        // Maps a 0..1 colour channel to a byte, clamped to 0..255.
        static byte Byte(float channel) => (byte)Math.Clamp(channel * 255d, 0, 255);
        // Items with no mapped icon yield null, and DrawItem then skips the picture.
        if (!ItemIcons.TryGetValue(item, out string icon)) return null;
        if (OutlinedIcons.TryGetValue(icon, out var hit)) return hit;
        var art = GameContent.Texture($"tiles/items/{icon}.png");
        // A missing picture is cached as null, so the file lookup is not repeated.
        if (art is null) return OutlinedIcons[icon] = null;
        var image = art.GetImage();
        image.Convert(Image.Format.Rgba8);
        int w = image.GetWidth(), h = image.GetHeight();
        // Two pixels of padding on each side leave room for both outline rings.
        var padded = Image.CreateEmpty(w + 4, h + 4, false, Image.Format.Rgba8);
        padded.BlitRect(image, new Rect2I(0, 0, w, h), new Vector2I(2, 2));
        int pw = w + 4, ph = h + 4;
        var px = padded.GetData();
        // A pixel counts as solid when it lies in bounds and its alpha is at least 128; anything
        // outside the image counts as empty.
        bool Solid(int x, int y) => x >= 0 && y >= 0 && x < pw && y < ph && px[(y * pw + x) * 4 + 3] >= 128;
        // The white pass paints empty pixels that touch the art, using four neighbours. The dark
        // pass then treats that white ring as solid, so it lands one pixel further out. Each pass
        // collects its border before painting, so it never grows into pixels it has just painted.
        foreach (var colour in new[] { Colors.White, new Color("182030") })
        {
            var border = new List<int>();
            for (int y = 0; y < ph; y++)
                for (int x = 0; x < pw; x++)
                    if (!Solid(x, y) && (Solid(x - 1, y) || Solid(x + 1, y) || Solid(x, y - 1) || Solid(x, y + 1)))
                        border.Add((y * pw + x) * 4);
            foreach (int at in border)
                (px[at], px[at + 1], px[at + 2], px[at + 3]) = (Byte(colour.R), Byte(colour.G), Byte(colour.B), Byte(colour.A));
        }
        padded.SetData(pw, ph, false, Image.Format.Rgba8, px);
        // The cache is keyed by icon name, so items sharing an icon share one texture.
        return OutlinedIcons[icon] = ImageTexture.CreateFromImage(padded);
    }

    /// <summary>
    /// Expects _item to be set. It is drawn twice, behind and in front of the sprite: sparkles
    /// split by index parity, while the rays and the icon appear only in the front pass.
    /// </summary>
    void DrawItem(CanvasItem canvas, bool front)
    {
        string item = _item;
        float age = _itemAge;
        bool berry = IsBerry(item);
        Color lit = ItemColor(item);
        Color shade = lit.Darkened(0.7f);
        // Body height is taken as at least 16 px; the sideways spread is half of it, kept within
        // 14..34 px.
        float gait = Mathf.Max(16f, _footY - _headY);
        float step = Mathf.Clamp(gait * 0.5f, 14f, 34f);
        float br = berry ? age - 0.8f + 0.1f : age;   // the berry band opens a tenth behind the eat beat
        for (int i = 0; i < 12; i++)
        {
            // Each of the 12 sparkles starts 0.045 s after the previous one and rises over 0.55 s.
            // For example, i=4 appears at br=0.18 and is gone at 0.73.
            float fade = (br - i * 0.045f) / 0.55f;
            if (fade is < 0 or > 1 || i % 2 != (front ? 0 : 1)) continue;
            // Sparkles fall on alternating sides in pairs (i%4<2 goes right), 0.7 to 1.0 steps out
            // with a sine wobble, rising from the feet by up to gait+10.
            var at = new Vector2((i % 4 < 2 ? 1 : -1) * (0.7f + 0.15f * (i % 3)) * step + 3f * Mathf.Sin(fade * 6 + i),
                _footY - 4 - fade * (gait + 10)).Round();
            float size = 10f * (1 - 0.4f * fade);
            float a = 1 - fade * fade;
            DrawStar(canvas, at, size + 3, (size + 3) * 0.35f, 4, -Mathf.Pi / 2, new Color(shade, a), null, 4);
            DrawSparkle(canvas, at, size, new Color(lit, a));
        }
        if (!front) return;
        var spout = new Vector2(0, _headY - 22);
        // A quarter-second burst of rays from the spout.
        if (age < 0.3f)
            for (int i = 0; i < 8; i++)
            {
                var dir = Vector2.Right.Rotated(i * Mathf.Tau / 8);
                float p = age / 0.3f;
                var pos = spout + dir * (16 + 14 * p);
                var pos2 = spout + dir * (24 + 16 * p);
                canvas.DrawLine(pos - dir, pos2 + dir, new Color(shade, 0.8f * (1 - p)), 6, false);
                canvas.DrawLine(pos, pos2, new Color(Colors.White, 1 - p), 3, false);
            }
        // The item's own picture lifts off over the spout; a berry's is eaten away in bites.
        var icon = ItemIcon(item);
        if (icon is null) return;
        // For the first 0.12 s the icon starts up to StepRate px lower and settles onto the spout.
        float rise = age < 0.12f ? Mathf.Round((1 - age / 0.12f) * StepRate) : 0;
        // Non-berry icons fade out and drift 14 px up between 1.0 and 1.4 s.
        float vanish = berry ? 0 : Mathf.Max(0f, (age - 1) / 0.4f);
        int m = icon.GetHeight();
        // Berry bites: the whole icon until 0.5 s, its bottom 6 rows cut at 0.5 s, 11 rows at 0.65
        // s, and all gone at 0.8 s. These times match the spray starts below.
        int pinch = !berry || age < 0.5f ? 0 : age < 0.65f ? 6 : age < 0.8f ? 11 : m;
        if (pinch < m)
        {
            var at = (spout + new Vector2(-m, -m + rise - vanish * 14)).Round();
            float tint = age > 0.15f && age < 0.3f ? SkillTagSeconds : 1f;
            // The source keeps the top m-pinch rows and is drawn at double size, so m=24 at 0.7 s
            // draws a 24x13 region as 48x26. Alpha ramps in over 0.06 s.
            canvas.DrawTextureRectRegion(icon, new Rect2(at, new Vector2(2 * m, 2 * (m - pinch))),
                new Rect2(0, 0, m, m - pinch), new Color(tint, tint, tint, Mathf.Min(1f, age / 0.06f) * (1 - vanish)));
            if (age is > 0.15f and < 0.45f)
                DrawSparkle(canvas, at + new Vector2(2 * m - 6, 6), 8 * Mathf.Sin((age - 0.15f) / 0.3f * Mathf.Pi), Colors.White);
        }
        // Each bite of a berry sprays small blocks of its colour out and down.
        if (!berry) return;
        // One spray per bite, at the same three times that shrink the icon.
        foreach (float start in new[] { 0.5f, 0.65f, 0.8f })
        {
            float pop = (age - start) / 0.35f;
            if (pop is < 0 or > 1) continue;
            var colour = BerryColor(item);
            for (int i = 0; i < 4; i++)
            {
                // Four blocks spaced 22 px apart, shifted 6 px right for the later bites and 6 px
                // left for the first.
                float dx = (i - 1.5f) * 22 + (start > 0.6f ? 6 : -6);
                float lift = -20 - 10 * ((i * 2 + (int)(start * 20)) % 3);
                // Blocks fly outward and upward, then the 60*pop² term pulls them down. With lift
                // -20 at pop=1, a block ends 48 px below the spout.
                var at = (spout + new Vector2(dx * pop, 8 + lift * pop + 60 * pop * pop)).Round();
                float s = i % 2 == 0 ? 4 : 3;                                   // alternating square sizes in one frame
                canvas.DrawRect(new Rect2(at - new Vector2(s, s), new Vector2(2 * s, 2 * s)),
                    new Color(colour.Darkened(0.7f), 1 - pop * pop), true);
                canvas.DrawRect(new Rect2(at - new Vector2(s - 2, s - 2), new Vector2(2 * s - 4, 2 * s - 4)),
                    new Color(colour, 1 - pop * pop), true);
            }
        }
    }

    /// <summary>Air Balloon: lifts the racer with a gentle bob while held.</summary>
    float BalloonLift => _balloon && _action is not (RacerAction.Swim or RacerAction.Wade) && !_swimming
        ? 6f + Mathf.Round(Mathf.Sin((float)_t * 3 + Info.Index)) : 0;
    /// <summary>
    /// The balloon trails up to 6 px further back at speed 16 and above. Its y is the higher of 16
    /// above the head and 28 above the badge.
    /// </summary>
    Vector2 BalloonBase => new Vector2(-14 - Mathf.Clamp(_speed / 16, 0f, 1f) * 6,
        Mathf.Min(_headY - 16, Badge.Y - 28)).Round();   // follows the body upward, never above the name board
    Vector2 BalloonAt => BalloonBase + new Vector2(0, Mathf.Round(2 * Mathf.Sin((float)_t * 3 + Info.Index - 0.6f)));   // tether anchor, held back at the racer's back

    /// <summary>
    /// Built once from the BalloonArt character grid, with the width taken from its first row.
    /// </summary>
    static ImageTexture BalloonTexture()
    {
        if (_balloonTexture != null) return _balloonTexture;
        var image = Image.CreateEmpty(BalloonArt[0].Length, BalloonArt.Length, false, Image.Format.Rgba8);
        for (int y = 0; y < BalloonArt.Length; y++)
            for (int x = 0; x < BalloonArt[y].Length; x++)
                image.SetPixel(x, y, BalloonArt[y][x] switch
                {
                    '#' => new Color("401018"), 'r' => new Color("e83838"), 's' => new Color("a81828"),
                    'w' => new Color("fff0f0"), _ => Colors.Transparent
                });
        return _balloonTexture = ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// The pop: a burst replacing the balloon in place, red flakes blowing out, and the string falling.
    /// </summary>
    void DrawPop()
    {
        var top = BalloonAt;
        var c = top + new Vector2(0, 15);
        // p runs 0..1 over the pop's 0.5 s. The star grows to full size in 0.06 s, and alpha stays
        // full until p=0.5, then falls to 0.
        float p = _pop / 0.5f;                    // lasts 0.5 s
        float burst = Mathf.Min(1f, _pop / 0.06f);
        float alpha = Mathf.Min(1f, 2 - 2 * p);
        DrawStar(_fx, top, 28 * burst, 11 * burst, 8, 0.2f, new Color(Colors.White, alpha), new Color("a81828", alpha), 4);
        for (int i = 0; i < 7; i++)
        {
            var dir = Vector2.Right.Rotated(i * Mathf.Tau / 7 + 0.3f);
            var at = (top + dir * (14 + 30 * p) + new Vector2(0, 50 * p * p)).Round();
            _fx.DrawRect(new Rect2(at - new Vector2(4, 4), new Vector2(8, 8)), new Color("401018", 1 - p));
            _fx.DrawRect(new Rect2(at - new Vector2(2, 2), new Vector2(4, 4)), new Color("e83838", 1 - p));
        }
        // The loose string drops with p², so it falls faster as it goes.
        _fx.DrawLine(c + new Vector2(0, 40 * p * p), c + new Vector2(2, 20 + 40 * p * p), new Color("f0f0f0", 1 - p), 2);
    }

    void AddMarks()
    {
        _markLayer = new MarkLayer { Racer = this, ZIndex = 20 };
        AddChild(_markLayer);
    }

    /// <summary>
    /// Resets every mark to none and redraws before any check. While _under is above 0.5 nothing
    /// shows; a finished racer still shows shocks but no boxed or gap marks.
    /// </summary>
    void ShowMarks()
    {
        _angry = _shock = _gap = -1f;
        _markLayer?.QueueRedraw();
        if (_under > 0.5f) return;
        foreach (double at in Shocks)
            if (_t >= at && _t - at < 1.1f) _shock = (float)(_t - at);
        if (_action == RacerAction.Finished) return;
        // Boxed windows linger 0.25 s past their end while _angryFade falls from 1 to 0. For
        // example, with to=10 at t=10.1, the fade is 0.6.
        foreach (var (from, to) in Boxed)
            if (_t >= from && _t < to + 0.25)
            {
                _angry = (float)(_t - from);
                _angryFade = Mathf.Clamp((float)(to + 0.25 - _t) / 0.25f, 0f, 1f);
            }
        foreach (double at in Gaps)
            if (_t >= at && _t - at < 0.8f) _gap = (float)(_t - at);
    }

    /// <summary>
    /// A shock counts as showing only while _plan is negative.
    /// </summary>
    bool ShockShowing => _shock >= 0 && _plan < 0;
    /// <summary>How far the role chips must lift off the head for a mark drawn over it.</summary>
    float MarkTop => ShockShowing ? EmoteRaise + EmoteTop : _angry >= 0 ? EmoteRaise + 34 : _gap >= 0 ? EmoteRaise + 34 : 0;

    /// <summary>
    /// Holds behind a slower racer, late overtakes and breaks into the open, re-derived from the
    /// committed frames so the course stands alone without the sim's intent stream.
    /// </summary>
    public static void LearnMarks(RaceResult r, IReadOnlyList<RacerNode> racers, double gateBreak)
    {
        // Clearing first lets the pass be rerun without duplicating marks.
        foreach (var n in racers) { n.Boxed.Clear(); n.Shocks.Clear(); n.Gaps.Clear(); }
        const int tps = 20;
        int N = r.Racers.Length, frames = r.Frames.Count;
        // Marks start (gateBreak+4)*20 frames in, so gateBreak 3 gives 140. It is at least 1, so
        // frame f-1 always exists.
        int gateEnd = Math.Max(1, (int)((gateBreak + 4d) * tps));  // the sim's glide-out boundary
        double ssLen = r.Course.Length * 0.75;
        // from is -1 while no hold is open; last is the most recent blocked frame, and blocker is
        // the racer ahead on that frame.
        var from = new int[N]; var last = new int[N]; var blocker = new int[N];
        void Close(int i)
        {
            if (from[i] < 0) return;
            int a = from[i], b = last[i]; from[i] = -1;
            // Holds under 1.2 s are dropped, and a kept window opens 0.6 s late. Frames 200..260
            // span 3 s and give (10.6, 13.0).
            if ((b - a) / (double)tps < 1.2f) return;                         // a beat, not a hold
            racers[i].Boxed.Add((a / (double)tps + 0.6f, b / (double)tps));
            int who = blocker[i];
            // Within 60 frames after the hold, a gap mark is placed at the first frame where the
            // racer is past its blocker and at least 0.6 lanes off the held line. Finishing ends
            // the search.
            int end = Math.Min(frames - 1, b + 3 * tps);                   // ~3 s after the hold decides whether it broke free
            double lane = r.Frames[b].Racers[i].Lane.ToDouble();
            for (int f = b + 1; f <= end; f++)
            {
                var me = r.Frames[f].Racers[i];
                if (me.Action == RacerAction.Finished) break;
                if (me.Pos <= r.Frames[f].Racers[who].Pos || Math.Abs(me.Lane.ToDouble() - lane) < 0.6) continue;  // still behind, or back on the held line
                racers[i].Gaps.Add((b + 1) / (double)tps); break;            // one mark per stretch
            }
        }
        // The cooldown starts far in the past, so a racer's first shock is never blocked.
        var shockCd = new int[N]; Array.Fill(shockCd, -1 << 30);
        Array.Fill(from, -1);
        // A leader in the last quarter who is passed and stays passed gets a shock mark, 8 s apart.
        for (int f = gateEnd; f < frames; f++)
        {
            var now = r.Frames[f].Racers; var was = r.Frames[f - 1].Racers;
            for (int i = 0; i < N; i++)
            {
                int who = BlockerOf(r, now, i);
                if (who >= 0)
                {
                    // Blocked frames less than half a second apart join into one hold; a longer
                    // break closes it before a new one opens.
                    if (from[i] >= 0 && f - last[i] > tps / 2) Close(i);
                    if (from[i] < 0) from[i] = f;
                    last[i] = f; blocker[i] = who;
                }
                else if (from[i] >= 0 && f - last[i] > tps / 2) Close(i);
                var mine = now[i];
                // A shock needs the racer unfinished, in the last quarter, ranked 1 or 2 on the
                // previous frame, and at least 8 s since its last shock.
                if (mine.Action == RacerAction.Finished || mine.Pos.ToDouble() < ssLen || was[i].Rank > 2 || f - shockCd[i] < 8 * tps) continue;
                for (int j = 0; j < N; j++)
                {
                    // j must have been behind last frame, be ahead now, and be on the same route.
                    if (j == i || was[j].Pos >= was[i].Pos || now[j].Pos <= mine.Pos || now[j].OnAlt != mine.OnAlt) continue;
                    int end = Math.Min(frames - 1, f + 2 * tps);
                    var later = r.Frames[end].Racers;
                    // Checked 2 s later, or on the last frame. If j has finished, the pass holds
                    // when i has not or j finished first; otherwise j must still be ahead.
                    if (!(later[j].Action == RacerAction.Finished ? later[i].Action != RacerAction.Finished || r.FinishTimes[j] < r.FinishTimes[i] : later[j].Pos > later[i].Pos)) continue;
                    racers[i].Shocks.Add(f / (double)tps); shockCd[i] = f; break;
                }
            }
        }
        // Closes holds still open when the frames run out, so a late hold is judged too.
        for (int i = 0; i < N; i++) Close(i);
        // Cover events add a flat 1.6 s boxed window to their target, with no delay or gap check;
        // out-of-range targets are ignored.
        foreach (var e in r.Events)
            if (e.Source == "defending:cover" && e.Target >= 0 && e.Target < N)
            {
                double at = e.Tick / (double)tps;
                racers[e.Target].Boxed.Add((at, at + 1.6));
            }
    }

    /// <summary>
    /// Returns the nearest racer ahead, less than 2 units away, on the same segment and route,
    /// under one lane apart and more than 0.02 slower. It returns -1 if there is none, if i is
    /// finished or exhausted, or off run, hazard and final ground, using the fork's kind while on
    /// the alternate route.
    /// </summary>
    static int BlockerOf(RaceResult r, RacerFrame[] now, int i)
    {
        var mine = now[i];
        if (mine.Action is RacerAction.Finished or RacerAction.Exhausted) return -1;
        var seg = r.Course.Segments[mine.Segment];
        var kind = mine.OnAlt && seg.Fork is not null ? seg.Fork.Kind : seg.Kind;
        if (kind is not (SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final)) return -1;
        int who = -1; double best = 2;                                   // within the gap's own length
        for (int j = 0; j < now.Length; j++)
        {
            var b = now[j];
            if (j == i || b.Action == RacerAction.Finished || b.Segment != mine.Segment || b.OnAlt != mine.OnAlt) continue;
            double d = (b.Pos - mine.Pos).ToDouble();
            if (d <= 0 || d >= best || Math.Abs((b.Lane - mine.Lane).ToDouble()) >= 1 || mine.Speed.ToDouble() <= b.Speed.ToDouble() + 0.02) continue;
            who = j; best = d;
        }
        return who;
    }

    void DrawAngry(CanvasItem canvas)
    {
        float p = Step(_angry);
        // When the pixel canvas is on and the sprite draws, the vector fallback below is skipped.
        if (PixelCanvas.On && PmdFx.Draw(canvas, "Emote_Angry", (int)(p * StepRate) % 9, new Vector2(-8, _headY - 6 - EmoteRaise), new Color(new Color("ff4830"), _angryFade), 1, false, false, 2, float.PositiveInfinity)) return;
        // The mark pops from 0.3 to 1.25 scale within 0.18, then settles to 1 by 0.3.
        float e = p < 0.18f ? Mathf.Lerp(0.3f, 1.25f, p / 0.18f)
            : p < 0.3f ? Mathf.Lerp(1.25f, 1f, (p - 0.18f) / 0.12f) : 1f;
        float flare = Mathf.Pow(Mathf.Max(0, Mathf.Sin(p * Mathf.Tau * 2.2f)), 3f);
        // Scale follows body height, clamped to 1.6..2.1, and swells 20% on each cubed-sine flare.
        float k = Mathf.Clamp((_footY - _headY) * 0.036f, 1.6f, 2.1f) * e * (1f + 0.2f * flare);
        float a = _angryFade;
        var disc = new Vector2(-8, _headY - 8 - EmoteRaise).Round();
        var dark = new Color(EmoteDark, a);
        var red = new Color(new Color("f03830").Lerp(new Color("ff6a50"), flare), a);
        var light = new Color(1, 0.86f, 0.8f, 0.9f * a);
        // Each quadrant draws a quadratic curve from p0 to p2, bent toward p1 near the centre and
        // sampled at 7 points, stroked dark, then red, then a highlight.
        for (int q = 0; q < 4; q++)                                         // one curved stroke per quadrant
        {
            var dir = new Vector2(q % 2 == 0 ? -1 : 1, q < 2 ? -1 : 1);
            var pts = new Vector2[7];
            var p0 = disc + new Vector2(dir.X * 2.1f, dir.Y * 5.2f) * k;
            var p1 = disc + new Vector2(dir.X * 0.7f, dir.Y * 0.7f) * k;
            var p2 = disc + new Vector2(dir.X * 5.2f, dir.Y * 2.1f) * k;
            for (int i = 0; i < pts.Length; i++)
            {
                float t = i / (float)(pts.Length - 1);
                pts[i] = (1 - t) * (1 - t) * p0 + 2 * (1 - t) * t * p1 + t * t * p2;
            }
            canvas.DrawPolyline(pts, dark, 2.9f * k, true);
            canvas.DrawPolyline(pts, red, 1.5f * k, true);
            canvas.DrawLine(pts[1], pts[2], light, 0.5f * k, true);
        }
    }

    static ImageTexture ShockTexture()
    {
        if (_shockTexture != null) return _shockTexture;
        var image = Image.CreateEmpty(ShockArt[0].Length, ShockArt.Length, false, Image.Format.Rgba8);
        for (int y = 0; y < ShockArt.Length; y++)
            for (int x = 0; x < ShockArt[y].Length; x++)
                image.SetPixel(x, y, ShockArt[y][x] switch
                {
                    '#' => EmoteDark, 'w' => new Color("f8f8f8"), 's' => new Color("c8d0e0"),
                    'r' => new Color("f03830"), 'd' => new Color("a81820"), _ => Colors.Transparent
                });
        return _shockTexture = ImageTexture.CreateFromImage(image);
    }
    void DrawShock(CanvasItem canvas)
    {
        float p = Step(_shock);
        var art = ShockTexture();
        // The art shows at single size for the first 0.05, then doubles.
        float mag = p < 0.05f ? 1f : 2f;
        var pos = new Vector2(6, _headY - 2 - EmoteRaise);
        float dx = p < 0.35f ? Mathf.Round(DuelSeconds * Mathf.Sin(p * 70) * (1 - p / 0.35f)) : 0;
        // A 5 px hop between 0.05 and 0.2, on top of the sideways shake that dies out by 0.35.
        float rise = p > 0.05f && p < 0.2f ? Mathf.Round(5 * Mathf.Sin((p - 0.05f) / 0.15f * Mathf.Pi)) : 0;
        var at = (pos - (EmoteTail + new Vector2(0.5f, 1f)) * mag + new Vector2(dx, -rise)).Round();
        var size = new Vector2(art.GetWidth(), art.GetHeight()) * mag;
        // The fade starts at 0.9 and reaches zero at 1.1, the end of ShowMarks' 1.1 s shock
        // window.
        float fade = Mathf.Min(1, (1.1f - p) / 0.2f);                   // gone by the mark's end
        // three spikes over the shocked head for 0.05-0.5
        if (p is > 0.05f and < 0.5f)
        {
            float t = (p - 0.05f) / 0.45f;
            var c = at + new Vector2(size.X * 0.5f, 0);
            // Three angles in radians fanned around straight up (-1.57), about 0.73 apart.
            foreach (float d in new[] { -2.3f, -1.57f, -0.84f })
            {
                var u = Vector2.Right.Rotated(d);
                var a1 = c + u * (8 + 6 * t); var a2 = c + u * (17 + 8 * t);
                canvas.DrawLine(a1 - u * 2, a2 + u * 2, new Color(EmoteDark, 0.8f * (1 - t)), 8, false);
                canvas.DrawLine(a1, a2, new Color(Colors.White, 1 - t), 4, false);
            }
        }
        canvas.DrawTextureRect(art, new Rect2(at, size), false, new Color(1, 1, 1, fade));
    }

    void DrawGap(CanvasItem canvas)
    {
        // Dividing by 0.8 maps the gap mark's 0.8 s window onto 0..1.
        float p = Step(_gap) / 0.8f;
        var dots = new[] { new Vector2(-14, _headY - 4), new Vector2(4, _headY - 16),
            new Vector2(18, _headY - 2), new Vector2(-4, _headY - 26) };
        for (int i = 0; i < dots.Length; i++)
        {
            // Each of the four motes starts 0.12 after the previous one and lasts 0.55 of the
            // window, so the last is done at 0.91.
            float d = (p - i * 0.12f) / 0.55f;
            if (d <= 0 || d >= 1) continue;
            float size = 13 * Mathf.Sin(d * Mathf.Pi);                   // grow and fade
            var pos = dots[i] + new Vector2(0, -6 * d - EmoteRaise);         // rising motes
            // When the pixel sprite draws, this mote skips the vector sparkles.
            if (PixelCanvas.On && PmdFx.Draw(canvas, "Pfx_Sparkle", PmdFx.FrameAt("Pfx_Sparkle", d), pos, Colors.White, 1, false, false, 2, float.PositiveInfinity)) continue;
            DrawSparkle(canvas, pos, size + 3, new Color(EmoteDark, 0.55f));
            DrawSparkle(canvas, pos, size, new Color(i % 2 == 0 ? SkillGold : new Color("fffbe0")));
        }
    }
}
