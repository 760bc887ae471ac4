using System.Globalization;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The marked-text vocabulary of the menu strip: the little forms of the words the player sees often enough to want them
/// underlined and explained — a running style, a distance class, a prize, a cup count, a countdown — turned into the
/// engine’s own keyword elements, laid out by KeywordLine and taught by the keyword popup.
/// </summary>
public static class MenuWords
{
    /// <summary>
    /// Invariant digits keep counts from following the machine's culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Sets the skin's keyword look.</summary>
    public static void UseLook()
    {
        KeywordLook.Use(UiTheme.Skin);
    }

    /// <summary>A running tendency's text key.</summary>
    public static string StyleId(RunningStyle s) => s switch
    {
        RunningStyle.FrontRunner => "front-runner",
        RunningStyle.PaceChaser => "pace-chaser",
        RunningStyle.LateSurger => "late-surger",
        _ => "end-closer",
    };

    /// <summary>A running tendency's prose form from the neutral word list.</summary>
    public static string StyleName(RunningStyle s) => GameText.Term(StyleId(s));

    /// <summary>A race's distance class in prose.</summary>
    public static string DistanceName(DistanceClass d) => d switch
    {
        DistanceClass.Sprint => GameText.Get("race.distance.sprint"),
        DistanceClass.Mile => GameText.Get("race.distance.mile"),
        DistanceClass.Medium => GameText.Get("race.distance.medium"),
        _ => GameText.Get("race.distance.long"),
    };

    /// <summary>How far off a moment is, in the clearest whole units the UI has for it — days and hours, hours and minutes,
    /// minutes — as a sentence with its counts filled ("2 days 3 hours", "11 minutes"); never negative (a moment that has
    /// passed reads "0 minutes").</summary>
    public static string Countdown(TimeSpan left)
    {
        // Rounds up, so any part of a minute still left counts as a whole minute: 30 seconds reads
        // "1 minutes", never "0", until the moment is reached. A negative span clamps to 0.
        long m = Math.Max(0, (long)Math.Ceiling(left.TotalMinutes));
        // Splits total minutes into units: 3,061 minutes gives 2 days, 3 hours, 1 minute.
        long d = m / 1440, h = (m / 60) % 24, min = m % 60;
        // All three counts are set every time, and the chosen sentence uses the ones it needs.
        var a = new KeywordArgs().Set("d", d.ToString(Inv), Tone.Plain).Set("h", h.ToString(Inv), Tone.Plain)
            .Set("m", min.ToString(Inv), Tone.Plain);
        // The largest non-zero unit picks the sentence: any day gives the days form, else any hour
        // gives the hours form, else minutes.
        return d > 0 ? GameText.Format("menu.countdown.days", a)
            : h > 0 ? GameText.Format("menu.countdown.hours", a)
                : GameText.Format("menu.countdown.minutes", a);
    }

    /// <summary>How far off an absolute local moment is.</summary>
    public static string Countdown(DateTimeOffset at) => Countdown(at - DateTimeOffset.Now);

    /// <summary>A count of cups with its own word, "1 cup" alone and the plural otherwise.</summary>
    public static string Cups(int n) => GameText.Format("menu.words.cups", n, new KeywordArgs().Set("n", n.ToString("N0", Inv), Tone.Plain));

    /// <summary>How many cups this record holds.</summary>
    public static int CupCount(HallEntry h, CareerContent content) => RacingDex.CupsOf(h, content).Count();

    /// <summary>A name slot's placeholder mark — a private-use character the text never spells itself.</summary>
    static string SlotMark(int slot) => "\uE000" + slot;

    /// <summary>A plain line (the full form below) whose lines are set in the middle of its width when <paramref name="centered"/>.</summary>
    public static KeywordLine Line(string text, int size, Color? ink, bool centered)
    {
        var line = Line(text, size, ink);
        line.Centered = centered;
        return line;
    }

    /// <summary>
    /// A sentence with its marked terms as the skin's live keywords: KeywordLine composes the text and the popup
    /// teaches whichever word the pointer rests on. slots fill their named holes in order with the given links, and caps
    /// upper-cases the sentence's words. args fills the rest of the line's free text.
    /// </summary>
    public static KeywordLine Line(string text, int size, Color? ink = null, KeywordArgs args = null,
        KeywordContext context = null, bool caps = false, bool wrap = true,
        Font font = null, Font valueFont = null, params (string Slot, KeywordLink Link)[] slots)
    {
        // The skin's keyword look is applied before any keyword element is built.
        UseLook();
        // A caller's args object is filled with the slot marks in place, not copied.
        args ??= new KeywordArgs();
        for (int i = 0; i < slots.Length; i++) args.Set(slots[i].Slot, SlotMark(i), Tone.Plain);
        // Capitals use the tracked label face; other text uses the semi face unless a font is
        // given.
        Font face = font ?? (caps ? MenuStyle.Tracked(MenuStyle.Label, 1) : MenuStyle.Semi);
        var line = KeywordLine.Of(text, face, size, ink ?? MenuStyle.Light, args, context, valueFont: valueFont);
        line.Wrap = wrap;
        // Plain words are upper-cased directly; links are flagged and told to redraw, so their
        // shown words change too.
        if (caps)
            foreach (Node child in line.GetChildren())
                if (child is Label word) word.Text = word.Text.ToUpperInvariant();
                else if (child is KeywordLink link) { link.Upper = true; link.Changed(); }
        // Runs after the capitals pass, so the placeholder words are upper-cased first; the marks
        // have no case, so the match still holds. Each slot replaces only the first word equal to
        // its mark, and a slot whose mark never appears is left unplaced.
        for (int i = 0; i < slots.Length; i++)
            foreach (Node child in line.GetChildren())
                if (child is Label word && word.Text == SlotMark(i))
                {
                    // The index is read before removal so the link takes the same place among the
                    // line's children and the sentence keeps its word order.
                    int at = word.GetIndex();
                    line.RemoveChild(word);
                    // RemoveChild only detaches the label; QueueFree releases it at the end of the
                    // frame.
                    word.QueueFree();
                    line.AddChild(slots[i].Link);
                    line.MoveChild(slots[i].Link, at);
                    break;
                }
        return line;
    }

    /// <summary>A marked word by card id — a fact, a distance, any keyword — with the words it shows (words), spelled
    /// in capitals when caps is set and in the given ink.</summary>
    public static KeywordLink Link(string id, int size, string words = null, bool caps = false, Font font = null,
        Color? ink = null, KeywordContext context = null)
    {
        UseLook();
        return new KeywordLink { Id = id, Words = words, Upper = caps,
            Font = font ?? (caps ? MenuStyle.Tracked(MenuStyle.Label, 1) : MenuStyle.Semi), FontSize = size, Ink = ink, Context = context,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
    }

    /// <summary>A running style as its keyword link.</summary>
    public static KeywordLink StyleLink(RunningStyle s, int size, bool caps = false, Font font = null,
        Color? ink = null, KeywordContext context = null) => Link(StyleId(s), size, null, caps, font, ink, context);

    /// <summary>A race's distance as its keyword link — the term wears its class.</summary>
    public static KeywordLink DistanceLink(DistanceClass d, int size, bool caps = false, Font font = null,
        Color? ink = null, KeywordContext context = null)
        => Link("distance", size, DistanceName(d), caps, font, ink, context);

    /// <summary>The keyword-ink colour of a tone.</summary>
    public static Color ToneColor(Tone tone) { UseLook(); return KeywordLook.ToneColor(tone); }

    /// <summary>A soft chip around any inner control, on the given fill.</summary>
    public static PanelContainer Chip(Control inner, Color fill)
    {
        // The chip ignores the mouse, so pointer events reach the links inside and their popups
        // still show.
        var chip = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        // The fill only sets the panel stylebox; the ink and size come from the inner control.
        chip.AddThemeStyleboxOverride("panel", MenuStyle.ChipBox(fill));
        chip.AddChild(inner);
        return chip;
    }

    /// <summary>
    /// A chip with a marked sentence inside, in capitals and unwrapped — one styling path for every call site
    /// (see Line).
    /// </summary>
    public static PanelContainer Chip(string text, Color fill, Color ink, int size, KeywordArgs args = null,
        KeywordContext context = null, params (string Slot, KeywordLink Link)[] slots)
        => Chip(Line(text, size, ink, args, context, caps: true, wrap: false, slots: slots), fill);

    /// <summary>A soft chip on the inset ground in the light ink.</summary>
    public static PanelContainer Soft(string text, int size = 12, KeywordArgs args = null,
        KeywordContext context = null)
        => Chip(text, MenuStyle.Inset, MenuStyle.Light, size, args, context);
}

/// <summary>
/// What the friends board holds right now: the friends' racers, their friend codes and their races.
/// </summary>
public sealed record FriendsNow(FriendRacer[] Racers, FriendCodeInfo[] Codes, FriendRaceInfo[] Races);
