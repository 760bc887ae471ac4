using System;
using System.Linq;
using Godot;
using TorsaTec.Sim;
using RaceEffects = TorsaTec.Sim.RaceEffect;

namespace TorsaTec.Game;

/// <summary>
/// Look and behaviour of race effects, in one place: the text panel in the race UI and
/// the pictures on the field share these, so they cannot drift apart.
/// </summary>
public static class EffectLook
{
    /// <summary>Displayed, never stored: built from the race's spurts.</summary>
    public const string Charging = "charging";
    /// <summary>The callout's name for what a bump caused.</summary>
    public const string Bumped = "bumped";
    /// <summary>
    /// This is in seconds, and Charges turns it into ticks at 20 per second.
    /// </summary>
    public const int ChargeSeconds = 10;

    /// <summary>Which symbol an effect shows: the bump's own mark for what a bump caused.</summary>
    public static string CardKey(RaceEffect e) =>
        e.Source == "bump" ? Bumped : e.Key;

    /// <summary>
    /// Its look, or the plain one for a key without its own. The look carries its own rank:
    /// who speaks for a racer comes from it, not from a list written in two places at once.
    /// </summary>
    public static Look For(string key) =>
        Looks.TryGetValue(key, out Look look) ? look : Plain;

    /// <summary>Its word, sharing the game's vocabulary with the keyword cards.</summary>
    public static string Name(string key) => key switch
    {
        RaceEffects.SpeedUp => GameText.Get("race.effect.speed-up"),
        RaceEffects.Slowed => GameText.Get("race.effect.slowed"),
        RaceEffects.Saving => GameText.Get("race.effect.saving"),
        RaceEffects.Draining => GameText.Get("race.effect.draining"),
        RaceEffects.Poisoned => GameText.Get("race.effect.poisoned"),
        RaceEffects.Burned => GameText.Get("race.effect.burned"),
        RaceEffects.Paralyzed => GameText.Get("race.effect.paralyzed"),
        RaceEffects.Confused => GameText.Get("race.effect.confused"),
        RaceEffects.Drowsy => GameText.Get("race.effect.drowsy"),
        RaceEffects.Asleep => GameText.Get("race.effect.asleep"),
        RaceEffects.FiredUp => GameText.Get("race.effect.fired-up"),
        RaceEffects.Shielded => GameText.Get("race.effect.shielded"),
        RaceEffects.Braced => GameText.Get("race.effect.braced"),
        RaceEffects.Enduring => GameText.Get("race.effect.enduring"),
        RaceEffects.LineLost => GameText.Get("race.effect.line-lost"),
        RaceEffects.Calm => GameText.Get("race.effect.calm"),
        RaceEffects.Held => GameText.Get("race.effect.held"),
        RaceEffects.Floating => GameText.Get("race.effect.floating"),
        RaceEffects.WindingUp => GameText.Get("race.effect.winding-up"),
        RaceEffects.Frozen => GameText.Get("race.effect.frozen"),
        RaceEffects.Screened => GameText.Get("race.effect.screened"),
        RaceEffects.Evasive => GameText.Get("race.effect.evasive"),
        RaceEffects.Decoy => GameText.Get("race.effect.decoy"),
        RaceEffects.Countering => GameText.Get("race.effect.countering"),
        RaceEffects.Raging => GameText.Get("race.effect.raging"),
        RaceEffects.Biding => GameText.Get("race.effect.biding"),
        Charging => GameText.Get("race.effect.charging"),
        _ => key,
    };

    /// <summary>Its keyword card, where it has one: the card the card popup can open.</summary>
    public static string Keyword(string key) => key switch
    {
        RaceEffects.SpeedUp => "speed-up",
        RaceEffects.Slowed => "slowed",
        RaceEffects.FiredUp => "fired-up",
        RaceEffects.Poisoned or RaceEffects.Confused or RaceEffects.Drowsy or RaceEffects.Frozen
            or RaceEffects.Burned or RaceEffects.Asleep or RaceEffects.Paralyzed
            => "status",
        Charging => "spurt",
        Bumped => Bumped,
        RaceEffects.Shielded or RaceEffects.Enduring or RaceEffects.Floating
        or RaceEffects.Screened or RaceEffects.Draining or RaceEffects.Braced
        or RaceEffects.Raging or RaceEffects.Biding or RaceEffects.Saving or RaceEffects.LineLost
        or RaceEffects.WindingUp or RaceEffects.Countering or RaceEffects.Evasive
        or RaceEffects.Decoy or RaceEffects.Calm or RaceEffects.Held
            => key,
        _ => null,
    };

    /// <summary>Its card, for an effect the card popup cannot look up by keyword.</summary>
    public static KeywordCardContent Card(string key) =>
        new(Name(key), For(key).Color, null, null, null);

    public static void OpenCard(Control anchor, string key, bool stay)
    {
        // An effect with a keyword opens the shared card by name. Without one, a card is built
        // from its own name and colour.
        if (Keyword(key) is { } word)
            KeywordCards.Open(anchor, word, null, stay);
        else
            KeywordCards.OpenCard(anchor, Card(key), stay, false);
    }

    /// <summary>
    /// One spurt charge per racer that started its spurt: it lasts from the start until the
    /// racer finishes, at most <see cref="ChargeSeconds"/>. Local to this race: nothing is stored.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<RaceEffect> Charges(RaceResult r)
    {
        foreach (RaceEvent e in r.Events)
        {
            // Only spurt starts whose racer index falls within Racers are turned into charges. Any
            // other index is skipped so that FinishTimes is never read out of range.
            if ((e.Kind != RaceEventKind.Charge && !RaceEventReading.IsLastSpurt(e)) || e.Racer < 0 || e.Racer >= r.Racers.Length)
                continue;
            // The tick the racer finished on.
            int bar = (int)Math.Ceiling(r.FinishTimes[e.Racer].ToDouble() * 20d);
            // Ticks run at 20 per second, so the charge ends at the finish tick but at most 200
            // ticks after the start, and always at least one tick after it. For a spurt at tick
            // 100 and a finish at 7.3 s, bar is 146 and the charge lasts 46 ticks. A finish at or
            // before the start still gives a charge of 1 tick, so Ticks is never 0 here, since 0
            // would read as "until hit".
            int end = Math.Max(e.Tick + 1, Math.Min(bar, e.Tick + ChargeSeconds * 20));
            // The charge takes Charging as its key and keeps the event's source. Since Ticks is
            // end minus start, it always agrees with Start and End.
            yield return new RaceEffect(e.Racer, Charging, e.Source, e.Racer, e.Tick, end, end - e.Tick);
        }
    }

    /// <summary>The race's own effects and its spurt charges, together: what every view reads.</summary>
    public static System.Collections.Generic.IReadOnlyList<RaceEffect> WithCharges(RaceResult r) =>
        (r.Effects ?? []).Concat(Charges(r)).ToList();

    /// <summary>How much of it is left, in whole seconds rounded up; an untimed one lasts until hit.</summary>
    public static string Time(RaceEffect e, double tick)
    {
        // A Ticks value of 0 marks an effect with no clock, whatever its End holds.
        if (e.Ticks == 0)
            return GameText.Get("race.callout.until-hit");
        // Taking 0.01 s off keeps a hair over a whole second from showing one second more. With
        // 40.1 ticks left the time is 2.005 s, which shows as 2 and not 3. Once End has passed,
        // the figure stays at 0 and does not go negative.
        int left = Math.Max(0, (int)Math.Ceiling((e.End - tick) / 20d - 0.01));
        return GameText.Format("race.callout.seconds",
            new KeywordArgs().Set("n", left.ToString(), Tone.Plain));
    }

    /// <summary>How long it lasts, whole: what the card says alongside the live figure.</summary>
    public static string Lasts(RaceEffect e)
    {
        if (e.Ticks == 0)
            return GameText.Get("race.callout.until-hit");
        // The whole length is rounded to the nearest second, with a floor of 1 so a short effect
        // never reads "0". 46 ticks is 2.3 s and shows as 2. 5 ticks is 0.25 s and shows as 1.
        int s = Math.Max(1, (int)Math.Round((e.End - e.Start) / 20d));
        return GameText.Format("race.callout.seconds",
            new KeywordArgs().Set("n", s.ToString(), Tone.Plain));
    }

    /// <summary>What is left of it, 0..1, by its own clock.</summary>
    public static float Left(RaceEffect e, double tick) => e.Ticks == 0 ? 1f
        : (float)Math.Clamp((e.End - tick) / Math.Max(1, e.End - e.Start), 0, 1);

    /// <summary>
    /// Which effect speaks for a racer that holds several: the one whose look ranks highest,
    /// with what a bump passed on set below all others.
    /// </summary>
    public static int Rank(RaceEffect e) =>
        For(e.Key).Rank - (e.Source == "bump" ? 1000 : 0);

    /// <summary>
    /// An effect with a higher Rank wins. Among equal ranks, the one that started later wins. An
    /// empty sequence gives the default value.
    /// </summary>
    public static RaceEffect Strongest(System.Collections.Generic.IEnumerable<RaceEffect> on) =>
        on.OrderByDescending(Rank).ThenByDescending(e => e.Start).FirstOrDefault();

    /// <summary>
    /// A round badge centred on a point: a dark rim, a ring filled clockwise in the effect's
    /// colour by how much is left, a white face with its icon, and an optional halo outside.
    /// </summary>
    public static void DrawBadge(CanvasItem canvas, Vector2 centre, float texel, string key, float left,
        float alpha = 1f, Color? halo = null)
    {
        Look look = For(key);
        // The 17x17 grid is centred on the point, with texel (8, 8) over it, and its corner is
        // snapped to whole pixels so the texels stay sharp.
        var pen = new PixelPen(canvas, texel, (centre - new Vector2(8.5f, 8.5f) * texel).Round(), true, null, default, null);
        var rim = new Color(0.12f, 0.16f, 0.27f, alpha);
        var track = new Color(0.86f, 0.89f, 0.94f, alpha);
        var face = new Color(1f, 1f, 1f, alpha);
        var fill = new Color(look.Color, alpha);
        for (int y = 0; y <= 16; y++)
        {
            int runStart = 0;
            Color? run = null;
            // One step past the edge closes the last run.
            for (int x = 0; x <= 17; x++)
            {
                Color? ink = null;
                // The extra step at x = 17 draws nothing and only closes the last run.
                if (x <= 16)
                {
                    float dx = x - 8, dy = y - 8;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // These are bands by distance from the centre. The halo sits between 7.3 and
                    // 8.3 and stays empty when no halo is given. The rim sits between 6.3 and 7.3.
                    // The progress ring sits between 4.6 and 6.3. The white face is everything
                    // inside that.
                    if (dist <= 8.3f && dist > 7.3f)
                        ink = halo is { } h ? new Color(h, alpha) : null;
                    else if (dist <= 7.3f)
                        ink = dist > 6.3f ? rim : dist > 4.6f ? (Clockwise(dx, dy) < left ? fill : track) : face;
                }
                // Equal texels in a row are merged into one Row call. A run is flushed only when
                // the ink changes, so empty (null) stretches are skipped without drawing.
                if (ink != run)
                {
                    if (run is { } c)
                        pen.Row(runStart, y, x - runStart, c);
                    runStart = x;
                    run = ink;
                }
            }
        }
        // The 7x7 icon placed at (5, 5) covers texels 5..11, which centres it on texel 8.
        DrawIcon(pen, new Vector2I(5, 5), look.Icon, IconInk(look.Color, alpha));
    }

    /// <summary>
    /// A small outlined icon from its top-left corner, with a bar underneath for how much is
    /// left when the effect is timed.
    /// </summary>
    public static void DrawMini(CanvasItem canvas, Vector2 corner, float texel, string key, float left, bool timed)
    {
        Look look = For(key);
        var pen = new PixelPen(canvas, texel, corner.Round(), true, null, default, null);
        var rim = new Color(0.12f, 0.16f, 0.27f, 1f);
        Color ink = look.Color.Lightened(0.15f);
        // Drawing the icon shifted one texel each way in the rim colour, and then the icon itself
        // on top, gives a one-texel outline. If the order were reversed, the outline would cover
        // the icon.
        foreach ((int dx, int dy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
            DrawIcon(pen, new Vector2I(1 + dx, 1 + dy), look.Icon, rim);
        DrawIcon(pen, new Vector2I(1, 1), look.Icon, ink);
        if (!timed)
            return;
        // The bar covers rows 10..12 and is 9 texels wide. It has a 7-texel track inside a rim,
        // which is why MiniSize is 9x13.
        pen.Row(0, 10, 9, rim);
        pen.Row(0, 11, 9, rim);
        pen.Row(1, 11, 7, new Color(0.86f, 0.89f, 0.94f, 1f));
        // Rounding up means any time left shows at least one texel. The fill is clamped so a value
        // of left outside 0..1 stays inside the track.
        pen.Row(1, 11, Mathf.Clamp(Mathf.CeilToInt(left * 7f), 0, 7), ink);
        pen.Row(0, 12, 9, rim);
    }

    /// <summary>The bare icon from its top-left corner, in the given ink or the effect's colour.</summary>
    public static void DrawIcon(CanvasItem canvas, Vector2 corner, float texel, string key, Color? ink = null)
    {
        var pen = new PixelPen(canvas, texel, corner.Round(), true, null, default, null);
        DrawIcon(pen, Vector2I.Zero, For(key).Icon, ink ?? For(key).Color);
    }

    private static void DrawIcon(PixelPen pen, Vector2I at, string[] icon, Color ink)
    {
        for (int y = 0; y < icon.Length; y++)
        {
            string line = icon[y];
            int x = 0;
            while (x < line.Length)
            {
                // Only 'X' is inked, and any other character leaves a gap. Each run of X's is
                // drawn as one Row.
                if (line[x] != 'X')
                {
                    x++;
                    continue;
                }
                int end = x;
                while (end < line.Length && line[end] == 'X')
                    end++;
                pen.Row(at.X + x, at.Y + y, end - x, ink);
                x = end;
            }
        }
    }

    /// <summary>Light colours are darkened so the icon stays readable on the white face.</summary>
    private static Color IconInk(Color c, float alpha) =>
        new(c.Luminance > 0.55f ? c.Darkened(0.25f) : c, alpha);

    /// <summary>The angle from twelve o'clock, clockwise, as 0..1.</summary>
    private static float Clockwise(float dx, float dy) =>
        Mathf.PosMod(Mathf.Atan2(dx, -dy) / Mathf.Tau, 1f);

    private static readonly string[] Chevrons = { "X..X...", "XX.XX..", ".XX.XX.", "..XX.XX", ".XX.XX.", "XX.XX..", "X..X..." };
    private static readonly string[] Down = { "..XXX..", "..XXX..", "..XXX..", "XXXXXXX", ".XXXXX.", "..XXX..", "...X..." };
    private static readonly string[] Leaf = { "....XXX", "..XXXXX", ".XXXXXX", ".XXXXX.", "XXXXX..", "X.X....", "X......" };
    private static readonly string[] Drop = { "...X...", "..XXX..", ".XXXXX.", "XXXXXXX", "XXXXXXX", ".XXXXX.", "..XXX.." };
    private static readonly string[] Skull = { ".XXXXX.", "XXXXXXX", "X..X..X", "XXXXXXX", ".XX.XX.", ".XXXXX.", ".X.X.X." };
    private static readonly string[] Flame = { "...X...", "..XX...", "..XXX.X", ".XXXXXX", "XXX.XXX", "XX...XX", ".XX.XX." };
    private static readonly string[] Ember = { "...X...", "..XX...", ".XXX.X.", ".XX.XXX", "XX...XX", "XX...XX", ".XXXXX." };
    private static readonly string[] Bolt = { "....XX.", "...XX..", "..XX...", ".XXXXX.", "...XX..", "..XX...", ".XX...." };
    private static readonly string[] Question = { ".XXXXX.", "XX...XX", ".....XX", "...XXX.", "...XX..", ".......", "...XX.." };
    private static readonly string[] SmallZ = { ".......", ".......", ".XXXXX.", "....XX.", "..XX...", ".XX....", ".XXXXX." };
    private static readonly string[] BigZ = { "XXXXXXX", ".....XX", "....XX.", "...XX..", "..XX...", ".XX....", "XXXXXXX" };
    private static readonly string[] Shield = { "XXXXXXX", "XXXXXXX", "XXXXXXX", "XXXXXXX", ".XXXXX.", "..XXX..", "...X..." };
    private static readonly string[] Outline = { "XXXXXXX", "X.....X", "X.....X", "X.....X", ".X...X.", "..X.X..", "...X..." };
    private static readonly string[] Heart = { ".XX.XX.", "XXXXXXX", "XXXXXXX", "XXXXXXX", ".XXXXX.", "..XXX..", "...X..." };
    private static readonly string[] Cross = { "XX...XX", ".XX.XX.", "..XXX..", "...X...", "..XXX..", ".XX.XX.", "XX...XX" };
    private static readonly string[] Waves = { ".......", ".XX...X", "X..X.X.", "....X..", ".XX...X", "X..X.X.", "....X.." };
    private static readonly string[] Bars = { ".......", "XX...XX", "XX...XX", "XX...XX", "XX...XX", "XX...XX", "......." };
    private static readonly string[] Balloon = { "..XXX..", ".XXXXX.", ".XXXXX.", ".XXXXX.", "..XXX..", "...X...", "....X.." };
    private static readonly string[] Dot = { ".......", "..XXX..", ".XXXXX.", ".XXXXX.", ".XXXXX.", "..XXX..", "......." };
    private static readonly string[] Arrow = { "...X...", "...XX..", "XXXXXX.", "XXXXXXX", "XXXXXX.", "...XX..", "...X..." };
    private static readonly string[] Coil = { "XXXXXX.", "X....X.", "X.XX.X.", "X.X..X.", "X.XXXX.", "X......", "XXXXXXX" };
    private static readonly string[] Flake = { "X..X..X", ".X.X.X.", "..XXX..", "XXXXXXX", "..XXX..", ".X.X.X.", "X..X..X" };
    private static readonly string[] Pane = { "XXXXXXX", "X...X.X", "X..X..X", "X.X...X", "XX...XX", "X...X.X", "XXXXXXX" };
    private static readonly string[] Twins = { "XX..XX.", "XX..XX.", ".......", ".XX..XX", ".XX..XX", ".......", "......." };
    private static readonly string[] Doll = { "..XXX..", "..XXX..", "...X...", ".XXXXX.", "...X...", "..X.X..", ".X...X." };
    private static readonly string[] Back = { "...X...", "..XX...", ".XXXXXX", "XXXXXXX", ".XXXXXX", "..XX...", "...X..." };
    private static readonly string[] Anger = { "XX...XX", "X.X.X.X", "..X.X..", ".......", "..X.X..", "X.X.X.X", "XX...XX" };
    private static readonly string[] Glass = { "XXXXXXX", ".XXXXX.", "..XXX..", "...X...", "..X.X..", ".X...X.", "XXXXXXX" };

    /// <summary>
    /// Rank, not the order written here, decides which effect speaks for a racer. Keep ranks
    /// distinct so the tie-break on Start is the only one that matters. Shielded and braced share a
    /// colour and differ only by icon.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Look> Looks = new()
    {
        ["asleep"] = new Look(new Color("3e4fb0"), BigZ, 100),
        ["frozen"] = new Look(new Color("2f8fc4"), Flake, 98),
        ["paralyzed"] = new Look(new Color("c99a00"), Bolt, 95),
        ["held"] = new Look(new Color("8a5a3c"), Bars, 90),
        ["confused"] = new Look(new Color("c4428a"), Question, 85),
        ["line-lost"] = new Look(new Color("5a6b8c"), Cross, 70),
        ["slowed"] = new Look(new Color("d33a44"), Down, 60),
        ["winding-up"] = new Look(new Color("d98e04"), Coil, 58),
        ["biding"] = new Look(new Color("a08a3c"), Glass, 57),
        ["fired-up"] = new Look(new Color("7a4fd8"), Flame, 55),
        ["speed-up"] = new Look(new Color("2f7cf6"), Chevrons, 50),
        [Charging] = new Look(new Color("f0457a"), Arrow, 48),
        ["drowsy"] = new Look(new Color("6b7fd6"), SmallZ, 45),
        ["burned"] = new Look(new Color("e2622a"), Ember, 40),
        ["poisoned"] = new Look(new Color("a040a0"), Skull, 38),
        ["draining"] = new Look(new Color("e08a00"), Drop, 35),
        ["screened"] = new Look(new Color("8a63d2"), Pane, 32),
        ["evasive"] = new Look(new Color("6f8aa8"), Twins, 31),
        ["shielded"] = new Look(new Color("11a3b8"), Shield, 30),
        ["decoy"] = new Look(new Color("b0803c"), Doll, 29),
        ["enduring"] = new Look(new Color("b5651d"), Heart, 28),
        ["braced"] = new Look(new Color("11a3b8"), Outline, 27),
        ["countering"] = new Look(new Color("c03028"), Back, 26),
        ["raging"] = new Look(new Color("e8483c"), Anger, 24),
        ["floating"] = new Look(new Color("6c8a2e"), Balloon, 25),
        ["saving"] = new Look(new Color("2fae6b"), Leaf, 20),
        ["calm"] = new Look(new Color("3aa0c8"), Waves, 15),
    };

    /// <summary>
    /// Keys without their own look fall back to this one. Its rank of 0 places it under every
    /// listed effect.
    /// </summary>
    private static readonly Look Plain = new(new Color("5a6b8c"), Dot, 0);

    /// <summary>The size of a mini icon with its bar, in texels.</summary>
    public static readonly Vector2I MiniSize = new(9, 13);

    /// <summary>An effect's colour, its 7x7 icon rows and its rank among the effects a racer holds.</summary>
    public sealed record Look(Color Color, string[] Icon, int Rank);
}
