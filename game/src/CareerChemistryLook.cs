using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The chemistry chip, the sibling of <see cref="CareerRankLook"/>: the glyph with its
/// word, and the one reason behind it on tap — the same <c>PanelContainer</c>-whose-child-
/// keeps-the-mouse chip the rank wears, reusing its tap dialect verbatim.</summary>
public static class CareerChemistryLook
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The colour of the mark, the one place the ink is decided. A good fit is the
    /// rank's gold; the other fit is the coaches scene's pink; no fit at all is muted.</summary>
    public static Color Color(ChemistryMark m) => m switch
    {
        ChemistryMark.Good => CareerTheme.Readable(CareerTheme.Good),
        ChemistryMark.Great => CareerCoachLook.Pink,
        _ => CareerTheme.Muted,
    };

    /// <summary>The one place the mark earns its word, the way <see cref="CareerRankLook.RankWord"/>
    /// speaks the rank's.</summary>
    private static string MarkWord(ChemistryMark m) => m switch
    {
        ChemistryMark.Good => GameText.Get("flow.coach-visit.chem.good"),
        ChemistryMark.Great => GameText.Get("flow.coach-visit.chem.great"),
        _ => GameText.Get("flow.coach-visit.chem.fair"),
    };

    /// <summary>The word the mark speaks beside the glyph, shown loud.</summary>
    public static string Word(ChemistryMark m) => MarkWord(m).ToUpperInvariant();

    /// <summary>The appearance note for a share in hundredths: the usual share and twice it have
    /// their own words, every other share prints as a multiple.</summary>
    private static string Often(int share) => share switch
    {
        100 => GameText.Get("flow.coach-visit.chem.often-usual"),
        200 => GameText.Get("flow.coach-visit.chem.often-twice"),
        _ => GameText.Format("flow.coach-visit.chem.often-times", new KeywordArgs()
            .Set("n", (share / 100.0).ToString("0.##", Inv))),
    };

    /// <summary>The tap-reveal: which mark, who with and why, with the appearance share; a mentor
    /// below the full share also names the mentor's share.</summary>
    public static string Tip(TorsaTec.Career.CareerContent content, string racer, CoachChemistry c, bool mentor)
    {
        CoachRules rules = content.Coaches;
        // The share is in hundredths of the usual rate, so 100 is the usual share.
        int share = rules.ChemistryRule.ShareOf(c.Mark);
        string why = c.Why(mentor);
        KeywordArgs args = new KeywordArgs()
            .Set("mark", MarkWord(c.Mark))
            .Set("racer", racer)
            .Set("why", char.ToLowerInvariant(why[0]) + why[1..])
            .Set("often", Often(share));
        // A mentor at the full share or above reads like the main coach, with no share clause.
        if (!mentor || rules.VisitRules.MentorShare >= 100)
        {
            return GameText.Format("flow.coach-visit.chem.tip", args);
        }

        int mentorShare = rules.VisitRules.MentorShare;
        // Half has its own wording; any other share prints as a whole percentage, such as 30.
        string mentorClause = mentorShare == 50
            ? GameText.Get("flow.coach-visit.chem.share-half")
            : GameText.Format("flow.coach-visit.chem.share-pct",
                new KeywordArgs().Set("n", mentorShare.ToString(Inv)));
        return GameText.Format("flow.coach-visit.chem.tip-mentor", args.Set("share", mentorClause));
    }

    /// <summary>The roster's one-shot chip: a fit stamped outright with its word, the way
    /// <see cref="CareerRankLook.Chip"/> is the rank's — a pair with no fit wears no border.
    /// <paramref name="mentor"/> is the caller's slot — a swap tile asks as one, every other host
    /// as the main coach — and <paramref name="size"/> the text's; <paramref name="word"/> keeps the
    /// word for the hosts that draw it themselves (e.g. a chip inverted onto a deepened tile).</summary>
    public static PanelContainer Chip(TorsaTec.Career.CareerContent content, string racer, CoachChemistry c,
        bool mentor, int size = 14, bool word = true)
    {
        // The chip stops the mouse while its children ignore it, so the whole chip takes the tap
        // for the tooltip.
        var chip = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        Color color = Color(c.Mark);
        // A pair with no fit gets a null border colour, so only a real fit is outlined.
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset,
            c.Mark == ChemistryMark.Fair ? null : color, 7, 1));
        var inner = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        inner.AddThemeConstantOverride("separation", 4);
        chip.AddChild(inner);
        inner.AddChild(new CareerChemistryMark
        {
            Mark = c.Mark,
            Side = Mathf.Round(CareerTheme.Size(size) * 1.05f),
        });
        if (word)
        {
            Label text = CareerTheme.Text(Word(c.Mark), CareerTheme.Label, size, CareerTheme.Readable(color));
            text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            inner.AddChild(text);
        }

        // The tooltip is set before the tap handler is attached so a tap always shows the finished
        // text.
        chip.TooltipText = CareerRankLook.Wrap(Tip(content, racer, c, mentor));
        CareerRankLook.TapShows(chip);
        return chip;
    }

    /// <summary>The chemistry against a pair: the species resolved by name, then the fits with the
    /// one coach card.</summary>
    public static IReadOnlyList<CoachChemistry> OfEntry(TorsaTec.Career.CareerContent content, ContentPack pack,
        string racer, CoachCard card)
    {
        Species? species = pack.FindSpecies(racer);
        // A racer name with no matching species yields no fits instead of failing.
        return species is null
            ? Array.Empty<CoachChemistry>()
            : Chemistries.Of(content.Coaches, pack, species, new[] { card });
    }
}
