using System.Globalization;
using System.Linq;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// The skill shop's wanted-race line, worth lines and badge, as translatable text (spec §6.2,
/// §19.3, §36.9) - used by the shop and by the placemats it brings out.
/// </summary>
public static class ShopWords
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The message key a shop run's condition wording is kept under (spec §20.8).</summary>
    public static string WhenKey(WhenWord w) => w.Kind switch
    {
        WhenKind.Weather => "shop.when.weather." + w.Key,
        WhenKind.DistanceClass => "shop.when.distance." + w.Key,
        WhenKind.Handed => "shop.when.handed." + w.Key,
        WhenKind.Venue => "shop.when.venue." + w.Key,
        WhenKind.RivalsClose when w.A >= 3 => "shop.when.crowded",
        _ => "shop.when." + Kebab(w.Kind.ToString()),
    };

    /// <summary>A keyword's numbers, for the message that takes them.</summary>
    public static KeywordArgs WhenArgs(WhenWord w) => new KeywordArgs()
        .Set("a", w.A.ToString(Inv)).Set("b", w.B.ToString(Inv));

    /// <summary>Whether a stored sentence is really one link chip, which lights on its own line.</summary>
    public static bool IsChip(string markup)
    {
        // Trimmed first so surrounding whitespace does not count as a second piece.
        var pieces = GameTextMarkup.Parse(markup.Trim());
        return pieces.Count == 1 && pieces[0].Kind == MarkupKind.Link;
    }

    /// <summary>
    /// One line of the per-race fit report (spec §18.6, §20.8) as a message key: the stated
    /// conditions keys packaged per run, so every run says why it counts.
    /// </summary>
    public static string FitKey(FitLine l) => l.Kind switch
    {
        FitKind.AnyStyle => "shop.fit.any-style",
        FitKind.YourStyle => "shop.fit.your-style",
        FitKind.OtherStyle => "shop.fit.other-style",
        FitKind.AnyCourse => "shop.fit.any-course",
        FitKind.Feature => "shop.fit.feature." + l.Need,
        FitKind.NoFeature => "shop.fit.no-feature." + l.Need,
        FitKind.FeatureElsewhere => "shop.fit.elsewhere." + l.Need,
        FitKind.Distance => "shop.fit.distance",
        FitKind.OtherDistance => "shop.fit.other-distance",
        FitKind.Weather => "shop.fit.weather",
        FitKind.OtherWeather => "shop.fit.other-weather",
        FitKind.Handed => "shop.fit.handed." + l.Need,
        FitKind.OtherHanded => "shop.fit.other-handed." + l.Need + "." + l.Have,
        FitKind.Venue => "shop.fit.venue",
        FitKind.OtherVenue => "shop.fit.other-venue",
        _ => "shop.fit.no-rule." + l.Need,
    };

    /// <summary>A fit line's light - which tag a line is kept under (spec §20.4, §24.10).</summary>
    public static string TagKey(FitLine l, bool goal) => l.Mark == FitMark.Never ? "shop.tag.never"
        : l.Kind is FitKind.AnyStyle or FitKind.YourStyle or FitKind.OtherStyle ? "shop.tag.style"
        : goal ? "shop.tag.goal" : "shop.tag.race";

    /// <summary>A fit line's bindings, each its own message (spec §19.3, §20.8).</summary>
    public static KeywordArgs FitArgs(FitLine l, string race, System.Func<string, string> text)
    {
        // A line marked Never colours every binding as a warning; all other marks are plain.
        var tone = l.Mark == FitMark.Never ? Tone.Bad : Tone.Plain;
        var args = new KeywordArgs()
            .Words("race", race, tone)
            .Set("n", l.N.ToString(Inv), tone).Set("m", l.M.ToString(Inv), tone);
        // Only distance, weather and venue lines get their need and have words translated; every
        // other kind binds neither.
        string? Said(string? v)
        {
            if (v is null) { return null; }
            return l.Kind switch
            {
                FitKind.Distance or FitKind.OtherDistance => text("race.distance." + v),
                FitKind.Weather or FitKind.OtherWeather => text("shop.weather." + v),
                FitKind.Venue or FitKind.OtherVenue when v == l.Need => text("shop.venue." + v),
                _ => null,
            };
        }
        if (Said(l.Need) is string n) { args.Set("need", n, tone); }
        if (Said(l.Have) is string h) { args.Set("have", h, tone); }
        return args;
    }

    /// <summary>The word-links the game exposes, keyed by their link group (spec §19.3).</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> FitLinks(FitLine l) => l.Kind switch
    {
        FitKind.YourStyle => new System.Collections.Generic.Dictionary<string, string> { ["style"] = l.Need },
        FitKind.OtherStyle => new System.Collections.Generic.Dictionary<string, string>
            { ["need"] = l.Need, ["have"] = l.Have },
        _ => new System.Collections.Generic.Dictionary<string, string>(),
    };

    /// <summary>A wanted-race sentence wrapped into link markup from a group-to-value map.</summary>
    public static string Markup(string text, System.Collections.Generic.IReadOnlyDictionary<string, string> links)
    {
        // Ordinal replace of every "{group}" with "[[value]]"; a placeholder whose group is absent
        // from the map is left as it stands.
        foreach (var (group, value) in links) { text = text.Replace("{" + group + "}", "[[" + value + "]]", System.StringComparison.Ordinal); }
        return text;
    }

    /// <summary>How a worth measures up on either side of level, whatever the effect (spec §18.5).</summary>
    public static string WorthWay(int hundredths, EffectWay way = EffectWay.Own) =>
        hundredths > 0 ? (way == EffectWay.Rivals ? "rivals" : "faster") : hundredths < 0 ? "slower" : "same";

    /// <summary>The message key for a worth's number (spec §18.5, §20.8).</summary>
    public static string WorthNumberKey(int hundredths, EffectWay way = EffectWay.Own) => "shop.worth.secs." + WorthWay(hundredths, way);

    /// <summary>The message key for a worth's single chosen word (spec §18.5, §20.8).</summary>
    public static string WorthWordsKey(int hundredths, EffectWay way = EffectWay.Own) => "shop.worth." + WorthWay(hundredths, way);

    /// <summary>The key of a worth's placemat line, by what the skill does and by the synthesis's achieved evidence (spec §18.8).</summary>
    public static string WorthCardKey(int hundredths, SkillEffectWorth? e)
    {
        // No evidence and zero firings both give "none", except weather effects, which get their
        // own none line when they never fired.
        if (e is null) { return "shop.worth.card.none"; }
        if (e.Firings == 0) { return e.Way == EffectWay.Weather ? "shop.worth.card.weather.none" : "shop.worth.card.none"; }
        // A single firing adds ".one" for the singular wording; only the run-time, rivals and own
        // scopes use it.
        var n = e.Firings == 1 ? ".one" : "";
        var way = WorthWay(hundredths, e.Way);
        var scope = e.Way switch
        {
            EffectWay.Stamina when hundredths == 0 && e.ShortRuns * 2 < e.Runs => "stamina.spare",
            EffectWay.Stamina => (hundredths > 0 ? "stamina.faster" : "stamina.same") + n,
            EffectWay.Rivals when e.Hit < 0.5 => "rivals.nobody",
            EffectWay.Rivals => (hundredths > 0 ? "rivals.faster" : "rivals.same") + n,
            EffectWay.Weather => hundredths > 0 ? "weather.faster" : "weather.same",
            EffectWay.AllRace => hundredths > 0 ? "all-race.faster" : "all-race.same",
            EffectWay.LateRace => hundredths > 0 ? "late-race.faster" : "late-race.same",
            _ => "own." + way + n,
        };
        return "shop.worth.card." + scope;
    }

    /// <summary>A card's numbers and words, each under its own message key (spec §18.8, §20.8).</summary>
    public static KeywordArgs WorthArgs(int hundredths, SkillEffectWorth? e, string race, int pct = 0) =>
        new KeywordArgs()
            .Set("secs", Secs(hundredths / 100d), hundredths > 0 ? Tone.Good : hundredths < 0 ? Tone.Bad : Tone.Dim)
            .Words("race", race, Tone.Plain)
            .Set("runs", (e?.Runs ?? 3).ToString(Inv)).Set("fired", (e?.FiredRuns ?? 0).ToString(Inv))
            .Set("firings", (e?.Firings ?? 0).ToString(Inv)).Set("each", Secs(e?.Each ?? 0))
            .Set("hit", System.Math.Max(1, (int)System.Math.Round(e?.Hit ?? 0, System.MidpointRounding.AwayFromZero)).ToString(Inv))
            .Set("left", System.Math.Round(e?.Left ?? 0, System.MidpointRounding.AwayFromZero).ToString("0", Inv))
            .Set("pct", pct.ToString(Inv)).Set("least", Secs(0.01))
            .Num(WorthCardKey(hundredths, e));

    /// <summary>
    /// Absolute value with two decimals in invariant culture, for example -0.125 gives "0.13".
    /// </summary>
    private static string Secs(double seconds) => System.Math.Abs(seconds).ToString("0.00", Inv);

    /// <summary>Every key the worth lines can draw on, for the tests to keep covered (spec §20.8).</summary>
    public static System.Collections.Generic.IEnumerable<string> WorthKeys()
    {
        // The null case yields the plain none key.
        var keys = new System.Collections.Generic.List<string> { "shop.worth.never", WorthCardKey(0, null!) };
        // Sweeps the sign (4, -4, 0), every effect, firing counts 0, 1 and 3, short runs 0 and 3
        // and hit 0 or 2, so every branch of WorthCardKey is reached, including the "nobody" and
        // "spare" cases.
        foreach (var h in new[] { 4, -4, 0 }) { foreach (EffectWay way in System.Enum.GetValues<EffectWay>()) { keys.Add(WorthNumberKey(h, way)); keys.Add(WorthWordsKey(h, way)); foreach (var n in new[] { 0, 1, 3 }) { foreach (var sr in new[] { 0, 3 }) { foreach (var rv in new[] { 0.0, 2.0 }) { keys.Add(WorthCardKey(h, new SkillEffectWorth(way, 3, System.Math.Min(3, n), n, 0.04, rv, sr, 20)!)); } } } } }
        // The sweep repeats many keys, so duplicates are dropped.
        return keys.Distinct();
    }

    /// <summary>Every key a shop judgement can draw on, for the tests to keep covered (spec §20.8).</summary>
    public static System.Collections.Generic.IEnumerable<string> Keys(ShopJudgement j, bool goal) =>
        j.When.SelectMany(alt => alt.Select(WhenKey)).Concat(j.Fit.Lines.Select(FitKey)).Concat(j.Fit.Lines.Select(l => TagKey(l, goal)));

    /// <summary>A PascalCase name as its message key's kebab form (spec §20.8).</summary>
    public static string Kebab(string name) => string.Concat(name.Select((c, i) => char.IsUpper(c) ? (i > 0 ? "-" : "") + char.ToLowerInvariant(c) : c.ToString()));
}
