using System;
using System.Collections.Generic;
using System.Globalization;
using TorsaTec.Career;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The nature pick of the career setup. The left column lists the showing
/// subject's natures, each row with its words and its stat leans, followed
/// by a foot line. The right column is a grid of every subject's tile, and
/// a click on a tile shows that subject. A neutral nature carries no lean
/// chips and shows a neutral chip instead.
/// </summary>
public partial class CareerSetupNatures : HBoxContainer
{
    /// <summary>The natures a subject may pick from.</summary>
    public static IReadOnlyList<string> Choices(CareerContent content, CollectionEntry e)
    {
        return CareerSetup.NatureChoices(content, e);
    }

    /// <summary>The nature step's heading, naming the subject in capitals.</summary>
    public static Control Title(CareerContent content, NatureSubject who)
    {
        KeywordLine line = KeywordLine.Of(GameText.Get("career.natures.title"),
            CareerTheme.Display, CareerTheme.Size(24), CareerTheme.Ink,
            new KeywordArgs().Set("who",
                CareerSetupText.Name(who.Species).ToUpperInvariant()),
            Context(content, who));
        // The heading stays on a single line.
        line.Wrap = false;
        return line;
    }

    /// <summary>The caught-count line: blank at none, the single form at
    /// one, and the formatted count otherwise.</summary>
    public static string Sub(int count)
    {
        switch (count)
        {
            case 0: return "";
            case 1: return GameText.Get("career.natures.caught-one");
            default: return GameText.Format("career.natures.caught",
                new KeywordArgs().Set("count",
                    count.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>The nature step's body. The left column shows the picked
    /// subject's nature rows in a scroller, followed by the racer's foot
    /// or the partners' line. The right column holds a two-column grid
    /// of every subject's tile. A row click reports the subject index and
    /// the nature key to <paramref name="pick"/>. A tile click reports
    /// the subject index to <paramref name="show"/>.</summary>
    public static CareerSetupNatures For(CareerContent content,
        IReadOnlyList<NatureSubject> subjects, int showing,
        Action<int> show, Action<int, string> pick)
    {
        CareerSetupNatures band = new CareerSetupNatures
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        band.AddThemeConstantOverride("separation", 14);
        // The clamp keeps a stale or out-of-range index on a real subject, so a shrunken subject
        // list still shows its last subject. The list must hold at least one subject: with none,
        // the upper bound falls below the lower and Math.Clamp throws.
        showing = Math.Clamp(showing, 0, subjects.Count - 1);
        NatureSubject who = subjects[showing];
        KeywordContext wordsContext = Context(content, who);
        VBoxContainer column = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        column.AddThemeConstantOverride("separation", 6);
        band.AddChild(column);

        // The nature rows scroll on their own, so the grid beside them
        // keeps its place at any window height.
        ScrollContainer nodeScroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,
        };
        column.AddChild(nodeScroll);
        VBoxContainer nodes = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        nodes.AddThemeConstantOverride("separation", 6);
        nodeScroll.AddChild(nodes);

        // One row for each nature the subject may pick.
        foreach (string key in Choices(content, who.Entry))
        {
            // A copy per pass, so each row's click reports its own nature key.
            string show0 = key;
            // The row counts as picked when its key equals the subject's picked nature, so a
            // picked key outside the choices leaves every radio off.
            nodes.AddChild(Row(content, who, show0, show0 == who.Picked,
                () => pick(showing, show0), wordsContext));
        }
        // A subject with no nature to pick says so.
        if (nodes.GetChildCount() == 0)
            nodes.AddChild(CareerTheme.Text(
                GameText.Format("career.natures.none",
                    new KeywordArgs().Set("who",
                        CareerSetupText.Name(who.Species))),
                CareerTheme.LabelSemi, 15, CareerTheme.Muted));
        // A racer gets its stars foot. A partner gets the partners' lean
        // line, but only when there is a lean.
        Control lineFoot = who.Racer ? Foot(content, who, wordsContext)
            : PartnersLine(content);
        if (lineFoot != null) nodes.AddChild(lineFoot);

        // The subject grid: one tile per subject, two columns, in its own
        // scroller.
        VBoxContainer tiled = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        tiled.AddThemeConstantOverride("separation", 6);
        band.AddChild(tiled);
        ScrollContainer bannerScroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,
        };
        tiled.AddChild(bannerScroll);
        GridContainer grid = new GridContainer
        {
            Columns = 2,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        bannerScroll.AddChild(grid);
        for (int i = 0; i < subjects.Count; i++)
        {
            // A copy of the loop index, so each tile reports its own position and not the index
            // left after the loop.
            int at = i;
            // The tile for the clamped showing index is the one drawn as picked.
            grid.AddChild(Tile(content, subjects[i], i == showing,
                () => show(at)));
        }
        return band;
    }

    /// <summary>A subject's keyword context. [[nature]] resolves to the
    /// picked nature's name. For a firm nature it also gives the raised
    /// and lowered stats. [[stars]] resolves, for a racer only, to the
    /// racer's stars over the cap, its start bonus and its caps change.
    /// Any other id resolves to nothing.</summary>
    public static KeywordContext Context(CareerContent content, NatureSubject who)
    {
        return new KeywordContext(delegate (string id)
        {
            IndividualRules ind = content.Individual;
            if (id == "nature")
            {
                NatureInfo n = ind.Nature(who.Picked);
                if (n != null)
                {
                    // A zero step turns even a firm nature neutral, so the text never shows a +0%
                    // and -0% pair.
                    return n.Neutral || Step(content, who) == 0
                        ? new KeywordArgs().Num("career.natures.num-neutral")
                            .Set("name", GameText.NatureName(n.Key))
                        : new KeywordArgs().Set("name", GameText.NatureName(n.Key))
                            .Set("up", LeanText(n.Up.Value, Step(content, who)), Tone.Good)
                            .Set("down", LeanText(n.Down.Value,
                                -Step(content, who)), Tone.Bad);
                }
            }
            // A stars lookup for a partner, and any unknown id, returns null, which is the
            // "resolves to nothing" case.
            return id == "stars" && who.Racer
                ? new KeywordArgs()
                    .Set("stars",
                        Math.Clamp(who.Entry.Stars, 1, ind.MaxStars)
                            .ToString(CultureInfo.InvariantCulture))
                    .Set("max", ind.MaxStars.ToString(CultureInfo.InvariantCulture))
                    // The start bonus for the stars held, and the caps
                    // change for every star past the first.
                    .Change("start", ind.StartBonus(Math.Clamp(who.Entry.Stars,
                        1, ind.MaxStars)))
                    .Change("caps", ind.StarRule.Caps * (Math.Clamp(
                        who.Entry.Stars, 1, ind.MaxStars) - 1), "%")
                : null;
        });
    }

    /// <summary>A subject's lean size. A racer uses the individual nature
    /// step and a partner uses the partners' nature lean.</summary>
    private static int Step(CareerContent content, NatureSubject who)
    {
        return who.Racer ? content.Individual.NatureStep : content.Partners.NatureLean;
    }

    /// <summary>One stat's lean in running text: the stat's short name and
    /// its signed percent change.</summary>
    private static string LeanText(Stat stat, int change)
    {
        return GameText.Format("career.natures.lean", new KeywordArgs()
            .Set("stat", CareerScreenWords.StatShort((int)stat))
            .Set("change", CareerTheme.Signed(change) + "%"));
    }

    /// <summary>One nature row: the radio, the nature's name, its words
    /// line clipped to one line, and a neutral chip or the two lean
    /// chips.</summary>
    private static Control Row(CareerContent content, NatureSubject who, string key,
        bool on, Action pick, KeywordContext context)
    {
        // The key comes from the subject's own choices, and the code below uses the result without
        // a null check, so every choice key must name a known nature.
        NatureInfo ni = content.Individual.Nature(key);
        NatureRow panel = new NatureRow { On = on };
        panel.Picked += pick;
        HBoxContainer band = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        band.AddThemeConstantOverride("separation", 10);
        panel.AddChild(band);
        band.AddChild(new NatureRadio
        {
            On = on,
            CustomMinimumSize = new Vector2(22, 22),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });
        // The name column keeps a fixed width, so the rows line up.
        Label nameLabel = CareerTheme.Text(GameText.NatureName(ni.Key),
            CareerTheme.Display, 24);
        nameLabel.CustomMinimumSize = new Vector2(124, 0);
        nameLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        band.AddChild(nameLabel);
        string words = NatureRowWordsLine(content, who, ni);
        if (words != null)
        {
            // The words are held to one line and clipped where the width
            // runs out.
            int size = CareerTheme.Size(17);
            KeywordLine line = KeywordLine.Of(words, CareerTheme.LabelSemi,
                size, CareerTheme.Muted, null, context);
            line.Wrap = false;
            // The clip ignores the mouse, so a click anywhere on the row
            // reaches the row.
            Control clip = new Control
            {
                ClipContents = true,
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                CustomMinimumSize = new Vector2(0, CareerTheme.LabelSemi
                    .GetHeight(size) + 2),
            };
            clip.AddChild(line);
            band.AddChild(clip);
        }
        else
        {
            // Without words, a spacer takes the words' column, so the
            // chips stay at the right edge.
            band.AddChild(new Control
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                MouseFilter = MouseFilterEnum.Ignore,
            });
        }
        HBoxContainer chips = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        chips.AddThemeConstantOverride("separation", 6);
        band.AddChild(chips);
        // The same step drives the chips and the words context, so a row's chips and its text
        // always agree on the lean.
        int step = Step(content, who);
        if (ni.Neutral || step == 0)
        {
            chips.AddChild(CareerTheme.Chip(GameText.Get("career.natures.neutral"),
                CareerTheme.Inset.Lerp(CareerTheme.FrameMid, .5f), 15,
                CareerTheme.Muted, 7, CareerTheme.Data));
            // The neutral path ends here, so a neutral nature never reads its up and down stats.
            return panel;
        }
        chips.AddChild(Lean(ni.Up.Value, step, CareerTheme.Good));
        chips.AddChild(Lean(ni.Down.Value, -step, CareerTheme.Bad));
        return panel;
    }

    /// <summary>A nature row's words line. A racer gets its race
    /// temperament line when the scenario uses temperaments and the
    /// nature is a known one, and no line otherwise. A partner gets the
    /// neutral line for a neutral nature or when there is no lean.
    /// Otherwise it gets the partner line, with stat links for the raised
    /// and lowered stats.</summary>
    private static string NatureRowWordsLine(CareerContent content,
        NatureSubject who, NatureInfo ni)
    {
        // A [[id|word]] keyword link for a stat.
        string StatLink(Stat s) => $"[[{CareerStatBlock.KeywordIds[(int)s]}|"
            + $"{CareerTheme.StatWord((int)s)}]]";
        if (who.Racer)
        {
            // A racer's line is looked up by the nature key itself, so every known firm nature
            // needs its own race text entry.
            return content.Scenario.Rules.Temperament && RaceTemperament.Known(ni.Key)
                ? (ni.Neutral
                    ? GameText.Get("career.natures.race.neutral")
                    : GameText.Get("career.natures.race."
                        + ni.Key))
                : null;
        }
        // A zero partner lean counts as neutral here too, matching the neutral chip in the row.
        if (ni.Neutral || content.Partners.NatureLean == 0)
            return GameText.Get("career.natures.partner-neutral");
        // Plain string replacement of the {up} and {down} markers puts in the keyword links before
        // the words line is parsed for links.
        return GameText.Get("career.natures.partner-line")
            .Replace("{up}", StatLink(ni.Up.Value)).Replace("{down}", StatLink(ni.Down.Value));
    }

    /// <summary>One signed lean chip: the stat's keyword link over a pill
    /// tinted toward the given tone.</summary>
    private static Control Lean(Stat stat, int change, Color tone)
    {
        PanelContainer pill = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        pill.AddThemeStyleboxOverride("panel", CareerTheme.Box(
            CareerTheme.Inset.Lerp(tone, CareerTheme.Skin.Light ? 0.16f : 0.22f),
            null, 7, 3, false, 6));
        pill.AddChild(new KeywordLink
        {
            Id = CareerStatBlock.KeywordIds[(int)stat],
            Words = LeanText(stat, change),
            Style = KeywordStyle.OnChip,
            // The ink stays readable against the tinted pill.
            Ink = CareerTheme.Readable(tone),
            Font = CareerTheme.Data,
            FontSize = CareerTheme.Size(15),
            HitPad = 6,
        });
        return pill;
    }

    /// <summary>The racer's foot line under the nature rows. A racer at
    /// the star cap gets the max form.</summary>
    private static Control Foot(CareerContent content, NatureSubject who,
        KeywordContext context)
    {
        IndividualRules ind = content.Individual;
        return KeywordLine.Of(
            GameText.Get(who.Entry.Stars >= ind.MaxStars
                ? "career.natures.foot-max"
                : "career.natures.foot"),
            CareerTheme.LabelSemi, CareerTheme.Size(15), CareerTheme.Muted,
            new KeywordArgs().Set("who", CareerSetupText.Name(who.Species)), context);
    }

    /// <summary>The partners' lean line under the nature rows, or null
    /// when partners have no lean.</summary>
    private static Control PartnersLine(CareerContent content)
    {
        int lean = content.Partners.NatureLean;
        // The lowered lean has no sign added, so the partner lean text reads as given.
        return lean == 0 ? null : KeywordLine.Of(
            GameText.Get("career.natures.partners-sub"),
            CareerTheme.LabelSemi, CareerTheme.Size(15), CareerTheme.Muted,
            new KeywordArgs().Set("up", $"+{lean}%",
                    Tone.Good).Set("down", $"{lean}%", Tone.Bad));
    }

    /// <summary>A subject's tile in the grid. It shows the portrait, the
    /// name, a racer or partner tag, the picked nature's traits and, when
    /// there is more than one choice, the number of choices. A click shows
    /// that subject.</summary>
    private static Control Tile(CareerContent content, NatureSubject who,
        bool on, Action show)
    {
        NatureRow button = new NatureRow
        {
            On = on,
            Tile = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        button.TooltipText = CareerSetupText.Name(who.Species);
        button.Picked += show;
        HBoxContainer contents = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        contents.AddThemeConstantOverride("separation", 8);
        button.AddChild(contents);
        contents.AddChild(CareerSetupScreen.PortraitFrame(who.Species, 1,
            CareerTheme.TypeColor(who.Species.Types[0]), who.Entry.Shiny, 44, null));
        VBoxContainer right = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        right.AddThemeConstantOverride("separation", 2);
        contents.AddChild(right);
        // The name and the tag flow together, so the tag wraps below a
        // long name.
        HFlowContainer topStack = new HFlowContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        topStack.AddThemeConstantOverride("h_separation", 6);
        topStack.AddThemeConstantOverride("v_separation", 0);
        right.AddChild(topStack);
        Label title = CareerTheme.Text(CareerSetupText.Name(who.Species).ToUpperInvariant(),
            CareerTheme.Label, 16);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        topStack.AddChild(title);
        // One choice gives nothing to switch between, so the count shows only from two choices on.
        int groups = Choices(content, who.Entry).Count;
        Label tag = CareerTheme.Text(who.Racer
            ? GameText.Get("career.natures.racer") : GameText.Get("career.natures.partner"),
            CareerTheme.Label, 12,
            who.Racer ? CareerTheme.Readable(CareerTheme.Accent) : CareerTheme.Muted);
        tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        topStack.AddChild(tag);
        HBoxContainer meta = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        meta.AddThemeConstantOverride("separation", 6);
        right.AddChild(meta);
        // The picked nature's traits, ahead of the choice count.
        Control look = CareerTraitsLook.Nature(content.Individual,
            who.Picked, 12);
        if (look != null) meta.AddChild(look);
        if (groups > 1)
        {
            Label count = CareerTheme.Text(GameText.Format("career.natures.count",
                new KeywordArgs().Set("count",
                    groups.ToString(CultureInfo.InvariantCulture))),
                CareerTheme.LabelSemi, 12, CareerTheme.Muted);
            count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            meta.AddChild(count);
        }
        return button;
    }
}
