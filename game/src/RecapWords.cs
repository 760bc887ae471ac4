using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Every sentence the Boardwalk says about a race that happened — one word bank for all three beats
/// (<c>boardwalk.md</c>): the <b>recap</b>, where what happened is restated from the record; the
/// <b>ghost</b>, where the race is re-run without your picks; and your own <b>results</b> card.
///
/// <para>The record's reasons stay <i>coded</i> in it — a reason is data, as
/// <c>sim-tooling.md</c> asks, so the words live here, behind a lookup (<c>game-boardwalk.md</c>
/// §4.4's pick table): sim code never turns a reason, a content key or a stat into English.
/// Everything here reads the recap record and nothing else — these methods are the record given its
/// words, not a simulation.</para>
///
/// <para>Every sentence here comes from the string table — under category <c>recap.*</c> — and
/// reaches it through <see cref="GameText"/>. The record's words themselves (<c>What</c> is one; so are
/// a hint's moves' and skills' names) are <i>content's</i> — themed per pack per locale, the string
/// bank's <c>content.</c> namespace (<c>../docs/game-i18n.md</c>) — and arrive wherever a callback
/// hands us a <see cref="TorsaTec.Sim.RecapMoment"/> or a content record.</para>
/// </summary>
public static class RecapWords
{
    /// <summary>A signed quantity as it reads in running text (+2, –2) — an en dash, not a hyphen.</summary>
    public static string Delta(int n) => (n >= 0 ? "+" : "–") + System.Math.Abs(n);

    /// <summary>A phase tag as a player reads it — "in the opening furlongs", "on the final straight".</summary>
    public static string Where(string where) => where switch
    {
        "start" => GameText.Get("recap.where.start"),
        "early" => GameText.Get("recap.where.early"),
        "mid" => GameText.Get("recap.where.mid"),
        "late" => GameText.Get("recap.where.late"),
        _ => GameText.Get("recap.where.final-straight"),
    };

    /// <summary>
    /// Places in the recap sentences' own placeholders — {name}/{rival} here, {where} above, {place}
    /// and {value} in <see cref="Why"/>: these sentences' few parts are this report's business alone,
    /// so they're plain tokens here.
    /// </summary>
    private static string Inline(string text, params (string from, string to)[] values)
    {
        foreach (var (from, to) in values)
        {
            // Replacements run in order, so a value inserted earlier can be rewritten by a later
            // token it happens to contain.
            text = text.Replace("{" + from + "}", to);
        }

        return text;
    }

    /// <summary>The racer another entry caused, by name — or <c>a rival</c> for the field's noise.</summary>
    private static string Rival(RaceResult r, int by) =>
        by >= 0 && by < r.Racers.Length ? GameText.Name(r.Racers[by].Species) : GameText.Get("recap.a-rival");

    /// <summary>
    /// The <b>what</b> sentence: what <i>happened</i>, factually, with no causal word in it — "Hit a
    /// mud puddle on the home stretch", "Bumped by a rival mid-pack", "Used Iron Tail mid-race".
    /// Returns the sentence with its keyword args (always empty, but <see cref="KeywordArgs"/> is what
    /// <see cref="GameText.Format"/> and the journal speak — <c>../docs/game-i18n.md</c>).
    /// </summary>
    public static (string, KeywordArgs) What(RaceResult r, RecapMoment m)
    {
        var sentence = m.What switch
        {
            "fired-up" => GameText.Get("recap.what.fired-up"),
            "stumble:ice" => GameText.Get("recap.what.ice"),
            "stumble:mud" => GameText.Get("recap.what.mud"),
            "stumble:puzzle" => GameText.Get("recap.what.puzzle"),
            "stumble:signature" => GameText.Get("recap.what.tripped"), // the card it tripped on
            "hit:move:spikes" => GameText.Get("recap.what.spikes"), // a hazard, not a move in use
            "bump:hard" => GameText.Get("recap.what.bump-hard"),
            "bump:soft" => GameText.Get("recap.what.bump"),
            _ when m.What.StartsWith("hit:", System.StringComparison.Ordinal) => GameText.Get("recap.what.hit"),
            _ => GameText.Get("recap.what.used"),
        };
        // {where} is replaced before the other tokens, so a name or rival containing "{where}" is
        // left as typed.
        return (Inline(
            sentence.Replace("{where}", Where(m.Where)),
            ("name", Named(m)), ("rival", Rival(r, m.By))),
            new());
    }

    /// <summary>
    /// The <b>why</b> sentence: what the sim says it cost or gained and why — "Lost two places — the
    /// ice threw you", "Kept your signature — the key fits your course". Returns the sentence plus
    /// its <c>value</c> arg.
    /// </summary>
    public static (string, KeywordArgs) Why(RaceResult r, RecapMoment m, int entry, System.Func<string, bool>? changes = null)
    {
        var action = new KeywordArgs();
        // The value arg is set for every reason, even ones whose sentence has no {value}.
        action = action.Set("value", m.WhyValue.ToString(), Tone.Plain);
        var stumbled = m.What.StartsWith("stumble:", System.StringComparison.Ordinal);
        var text = m.Why switch
        {
            "picked" => GameText.Get("recap.why.picked"),
            "earned" => GameText.Get("recap.why.earned"),
            "equipped" => changes != null && !changes("move")
                ? GameText.Get("recap.why.picked")
                : GameText.Get("recap.why.equipped"),
            "held" => GameText.Get("recap.why.held"),
            "kit" => GameText.Get("recap.why.kit"),
            "signature" when stumbled && m.By >= 0 && m.By < r.Racers.Length && m.By != entry =>
                GameText.Get("recap.why.rival-signature"),
            "signature" when stumbled => GameText.Get("recap.why.a-signature"),
            "signature" => GameText.Get("recap.why.signature"),
            "stat:focus" => GameText.Get("recap.why.focus"),
            "rival" when m.What.StartsWith("bump:", System.StringComparison.Ordinal) => GameText.Get("recap.why.bump"),
            "rival" => GameText.Get("recap.why.rival"),
            _ => GameText.Get("recap.why.course"),
        };
        // {rival} resolves through Rival, so a By outside the racer list reads as the generic
        // rival phrase.
        return (Inline(text, ("place", GameText.Ordinal(m.PlaceThen)), ("rival", Rival(r, m.By))), action);
    }

    /// <summary>
    /// The player's loadout that would have shone — "the right chest plate had Speed +6"! named at
    /// the <i>deciding</i> beat (<c>boardwalk.md</c> §8.4.1), as long as the beat isn't already about
    /// the card itself. Null when nothing in the kit would have helped, or when the
    /// <paramref name="changes"/> check says this kind isn't the player's to redo.
    /// </summary>
    public static (string, KeywordArgs)? Helps(ContentPack pack, RecapMoment m, System.Func<string, bool>? changes = null)
    {
        var v = m.Helps;
        // A missing colon and a null hint both return null, so a bare key like "speed" never
        // reaches the kind split.
        var colon = v?.IndexOf(':') ?? -1;
        if (v == null || colon < 0)
        {
            return null;
        }

        var kind = v[..colon];
        var key = v[(colon + 1)..];
        // Only skill hints are suppressed on kit or signature beats; a move or item hint on the
        // same beat still shows.
        if (kind == "skill" && m.Why is "kit" or "signature")
        {
            return null; // the card's own moment — it's already in the story
        }
        // Stats are never filtered by the changes check; training is always the player's to redo,
        // so a stat hint survives any callback.
        if (kind != "stat" && changes != null && !changes(kind))
        {
            return null;
        }
        // A skill hint needs an explicit yes: with no changes callback, or one that says no,
        // skills are dropped, unlike moves and items, which pass when no callback is given.
        if (kind == "skill" && !(changes?.Invoke(kind) ?? false))
        {
            return null;
        }

        // When an alternative exists for a stat hint, the item named is taken from after the first
        // colon of HelpsAlt, while {stat} below still uses the primary key; e.g. HelpsAlt
        // "item:band" names "band".
        var item = m.HelpsAlt is { } w && kind == "stat" ? ItemName(pack, w[(w.IndexOf(':') + 1)..]) : kind switch
        {
            "move" => pack.Moves.FirstOrDefault(x => x.Key == key) is { } mv ? GameText.Name(mv) : key,
            "skill" => pack.Skills.TryGetValue(key, out var s) ? Clean(GameText.Name(s)) : key,
            _ => ItemName(pack, key),
        };
        var line = (m.HelpsVerb, kind) switch
        {
            ("keep", "move") => GameText.Get("recap.helps.keep-move"),
            ("drop", "move") => GameText.Get("recap.helps.drop-move"),
            ("keep", "item") => GameText.Get("recap.helps.keep-item"),
            ("drop", "item") => GameText.Get("recap.helps.drop-item"),
            ("keep", "skill") => GameText.Get("recap.helps.keep-skill"),
            ("drop", "skill") => GameText.Get("recap.helps.drop-skill"),
            ("train", "stat") when m.HelpsAlt != null => GameText.Get("recap.helps.train-or"),
            ("train", "stat") => GameText.Get("recap.helps.train"),
            ("hold", "item") => GameText.Get("recap.helps.hold"),
            _ => null,
        };
        return line == null ? null : (Inline(line.Replace("{stat}", Stat(key)), ("item", item)), new());
    }

    /// <summary>
    /// The run's daily weakness, at race time — "The rival's weak spot was Speed: it faded down the
    /// final straight" (<c>game-boardwalk.md</c> §4.4 — the moment's own words by <see cref="What"/>).
    /// Null when nothing stood out.
    /// </summary>
    public static (string, KeywordArgs)? Weakness(RaceResult r, Recap recap)
    {
        if (recap.Weakness is not { } w)
        {
            return null;
        }

        switch (w.Key)
        {
            case "out-of-stamina":
                return (GameText.Get("recap.weak.out-of-stamina"), new KeywordArgs().Set("m", w.Value.ToString(), Tone.Plain));
            case "faded-late":
                return (GameText.Get("recap.weak.faded-late"), new KeywordArgs().Set("n", w.Value.ToString(), Tone.Plain));
            // If no replayed moment lost places, Worst is null and this case falls through to
            // default, showing the sim's own text.
            case "moment" when Worst(recap) is { } m:
                {
                    var (what, whatArgs) = What(r, m);
                    // The weakness value is stored as a negative place change, so it is negated
                    // for the count: -1 selects the singular sentence, -3 the plural with n = 3.
                    return (GameText.Get(-w.Value == 1 ? "recap.weak.moment.one" : "recap.weak.moment.other").Replace("{what}", what), whatArgs.Set("n", (-w.Value).ToString(), Tone.Plain));
                }
            default:
                // Unknown weakness keys keep the sim's phrasing rather than going blank.
                return (w.Text, new()); // sim-phrased
        }
    }

    /// <summary>
    /// The moment that cost most ground, for the weakness record: the largest loss, earliest tick.
    /// Any replayed moment that lost places counts, not only the decisive ones.
    /// </summary>
    public static RecapMoment? Worst(Recap recap) => recap.Replayed
        .Where(x => x.Delta < 0)
        .OrderBy(x => x.Delta)
        .ThenBy(x => x.Tick)
        .FirstOrDefault();

    /// <summary>
    /// A hint (<c>boardwalk.md</c> §8.3): what to train, keep, drop or hold, with the content's name for
    /// it. A key that doesn't split into growth, kind and key keeps the sim's own text. Null when there
    /// is no tip or the <paramref name="changes"/> check rules the kind out.
    /// </summary>
    public static (string, KeywordArgs)? Tip(ContentPack pack, Recap recap, System.Func<string, bool>? changes = null)
    {
        if (recap.Tip is not { } t)
        {
            return null;
        }

        // Keys need at least three parts; any parts past the third are ignored, so
        // "keep:move:tail:extra" is read as key "tail".
        var parts = t.Key.Split(':');
        if (parts.Length < 3)
        {
            return (t.Text, new()); // sim-phrased, not one of ours
        }

        var (growth, kind, key) = (parts[0], parts[1], parts[2]);
        if (kind != "stat" && changes != null && !changes(kind))
        {
            return null;
        }

        // Mirrors Helps: a skill tip is shown only when a callback exists and approves skills.
        if (kind == "skill" && !(changes?.Invoke(kind) ?? false))
        {
            return null;
        }

        var name = kind switch
        {
            "move" => pack.Moves.FirstOrDefault(x => x.Key == key) is { } m ? GameText.Name(m) : key,
            "item" => ItemName(pack, key),
            "skill" => pack.Skills.TryGetValue(key, out var s) ? Clean(GameText.Name(s)) : key,
            _ => key,
        };
        var line = (growth, kind) switch
        {
            ("train", "stat") => GameText.Get("recap.tip.train"),
            ("keep", "move") => GameText.Get("recap.tip.keep-move"),
            ("drop", "move") => GameText.Get("recap.tip.drop-move"),
            ("keep", "item") => GameText.Get("recap.tip.keep-item"),
            ("keep", "skill") => GameText.Get("recap.tip.keep-skill"),
            ("drop", _) => GameText.Get("recap.tip.drop"),
            ("hold", "item") => GameText.Get("recap.tip.hold"),
            _ => null,
        };
        // A known kind with an unmatched growth, such as ("train", "move"), falls back to the
        // sim's text instead of returning null.
        return line == null ? (t.Text, new()) : (Inline(line.Replace("{stat}", Stat(key)), ("name", name)), new());
    }

    /// <summary>A moment's name for the ghost's marks — plain nouns with no verb, different from <see cref="Named"/>.</summary>
    public static string Tag(RecapMoment m) => m.What switch
    {
        "fired-up" => GameText.Get("recap.tag.fired-up"),
        "stumble:ice" => GameText.Get("recap.tag.ice"),
        "stumble:mud" => GameText.Get("recap.tag.mud"),
        "stumble:puzzle" => GameText.Get("recap.tag.puzzle"),
        "stumble:signature" => GameText.Get("recap.tag.tripped"),
        "bump:hard" => GameText.Get("recap.tag.bump-hard"),
        "bump:soft" => GameText.Get("recap.tag.bump"),
        _ => Named(m), // a move's name, said plainly
    };

    /// <summary>"you'd have finished fifth" — the ghost record's finish place.</summary>
    public static string Outcome(int placeWithout) => Inline(GameText.Get("recap.ghost.finish"), ("place", GameText.Ordinal(placeWithout)));

    /// <summary>"You finished third." / "You'd have finished fifth." — the ghost record's own finish sentence.</summary>
    public static string Placed(bool ghost, int place) => Inline(
        GameText.Get(ghost ? "recap.ghost.tag-place" : "recap.ghost.you-place"), ("place", GameText.Ordinal(place)));

    // ---- naming: keyword labels where the WordBank knows them, plain keys otherwise

    private static string Stat(string key) => GameText.Keyword(key) != null ? $"[[{key}]]" : key;

    /// <summary>Content text the content bank wears its colours into ("Signature Best of the Benched○") — for prose.</summary>
    private static string Clean(string name) => name.TrimEnd('○', '◎', ' ');

    /// <summary>
    /// The live content's display name for the <c>hit:move:</c>, <c>hit:item:</c>, <c>hit:signature:</c>
    /// and <c>hit:skill:</c> keys — a key the pack has lost falls back to the literal name on the
    /// moment — with colour notation removed (<see cref="Clean"/>).
    /// </summary>
    private static string Named(RecapMoment m)
    {
        // Only one "hit:" prefix is stripped; "hit:move:x" leaves "move:x" to split into kind and
        // key.
        var wire = m.What.StartsWith("hit:", System.StringComparison.Ordinal) ? m.What["hit:".Length..] : m.What;
        var colon = wire.IndexOf(':');
        // A colon at index 0 or none at all yields an empty kind, so the moment's literal name is
        // used.
        var (kind, key) = colon > 0 ? (wire[..colon], wire[(colon + 1)..]) : ("", "");
        var name = kind switch
        {
            "move" or "item" => GameText.Name(kind, key, m.Name), // tl.{move|item}.* if this locale has it
            "signature" or "skill" => GameText.Content(ContentKeys.Key(kind, key, "name"), m.Name),
            _ => m.Name, // the terrain phrase's name for a hazard, or nothing on its key
        };
        // Colour marks are trimmed only from the end, together with trailing spaces.
        return Clean(name);
    }

    /// <summary>
    /// A key missing from the pack shows as the raw key.
    /// </summary>
    private static string ItemName(ContentPack pack, string key) =>
        pack.Items.FirstOrDefault(x => x.Key == key) is { } i ? GameText.Name(i) : key;
}
