using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Abilities - every ability a species has, one pick at the start, shown as a flavour line about how it plays in a race.
/// </summary>
public partial class CareerSetupAbilities : HBoxContainer
{
    /// <summary>The abilities a species has come down with; one pick both fields and brings it on race day.</summary>
    public static IReadOnlyList<string> Choices(Species s, CollectionEntry e) => CareerSetup.AbilityChoices(s, e);

    /// <summary>Title has to fill the section's width tracking is glyph advance plus one X-advance between glyphs, so a wide tracking on a short word hangs off the right edge.</summary>
    public static Control Title(Species s)
    {
        var line = KeywordLine.Of(GameText.Get("career.abilities.title"),
            CareerTheme.Display, CareerTheme.Size(24), CareerTheme.Ink,
            new KeywordArgs().Set("who", CareerSetupText.Name(s).ToUpperInvariant(), Tone.Plain));
        line.Wrap = false;
        return line;
    }

    /// <summary>Count of abilities this species has come with, and so how deep the register is against it this page.</summary>
    public static string Sub(int count) => count > 1
        ? GameText.Format("career.abilities.caught", new KeywordArgs().Set("count", count.ToString(CultureInfo.InvariantCulture), Tone.Plain))
        : GameText.Get("career.abilities.caught-one");

    /// <summary>
    /// Builds the two-column page: the scrolling list of every ability on the left, and the detail
    /// card for the picked ability on the right. Only abilities in the caught list get a pick
    /// callback, so a row the species has not come down with can never report a pick.
    /// </summary>
    public static CareerSetupAbilities For(CareerContent content, ContentPack pack, Species s, CollectionEntry e, string picked, Action<string> pick)
    {
        var h = new CareerSetupAbilities { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ExpandFill };
        h.AddThemeConstantOverride("separation", 14);
        var rules = content.Scenario.Rules;
        var caught = Choices(s, e);

        var list = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1.35f };
        list.AddThemeConstantOverride("separation", 6);
        h.AddChild(list);
        // Every ability a species has is on view - more than the four an entry registers, so the list scrolls,
        // same as the races list it sits beside.
        var rows = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, MouseFilter = MouseFilterEnum.Pass };
        list.AddChild(rows);
        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 6);
        rows.AddChild(col);
        foreach (var a in s.Abilities)
        {
            // have is checked against the caught list by key. An ability with the same key as
            // picked shows as on even when it is locked, though a locked row still gets no radio
            // and no callback.
            var key = a.Key; var have = caught.Contains(key);
            // The key is copied to a local first so each row's lambda picks its own ability, not
            // whatever the loop variable holds at the end.
            col.AddChild(Row(pack, rules, a, have, key == picked, have ? () => pick(key) : null));
        }
        // The foot changes wording once every ability is caught. With no abilities at all, All is
        // true, so the foot-all line shows.
        var foot = CareerTheme.Text(GameText.Format(s.Abilities.All(a => caught.Contains(a.Key)) ? "career.abilities.foot-all" : "career.abilities.foot", new KeywordArgs().Set("who", CareerSetupText.Name(s))), CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        foot.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(foot);

        // The card shows whatever RaceAbility.Of resolves for picked, whether or not that ability
        // is in the caught list.
        var picked1 = RaceAbility.Of(s, picked);
        h.AddChild(Detail(content, pack, rules, s, e, picked1));
        return h;
    }

    /// <summary>One line of rules text for a race, with the sheets discount floor mapped onto the ability before its words are read.</summary>
    public static string Words(ContentPack pack, RaceRules rules, AbilityInfo a) => RaceAbility.Text(pack, a, rules, CampRacerSheet.AbilityText(a, rules));

    private static Control Row(ContentPack pack, RaceRules rules, AbilityInfo a, bool have, bool on, Action pick)
    {
        // Picking an ability is a row action, a click anywhere on the row is the confirm tap. An ability this trainer has not come down with is drawn as not selectable.
        var row = new NatureRow { On = on, Locked = !have };
        // A null pick means a locked row. It is left unwired, so clicking it does nothing.
        if (pick != null) row.Picked += pick;
        // The tooltip is cleared to empty for a caught ability, so only locked rows explain
        // themselves on hover.
        row.TooltipText = have ? "" : GameText.Get("career.abilities.locked-tip");
        var line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", 10);
        row.AddChild(line);
        // The empty 22x22 control keeps a locked row's name in line with rows that have a radio.
        if (have) line.AddChild(new NatureRadio { On = on, CustomMinimumSize = new Vector2(22, 22), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        else line.AddChild(new Control { CustomMinimumSize = new Vector2(22, 22), MouseFilter = MouseFilterEnum.Ignore });

        var name = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(176, 0) };
        name.AddThemeConstantOverride("separation", 2);
        line.AddChild(name);
        var label = CareerTheme.Text(GameText.Name(a), CareerTheme.Display, 22, have ? CareerTheme.Ink : CareerTheme.Muted);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.AddChild(label);
        // Not caught yet gets its own chip rather than the hidden colour, so the two ideas are not read as one.
        var tags = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        tags.AddThemeConstantOverride("separation", 6);
        if (a.Hidden) tags.AddChild(HiddenChip());
        if (!have) tags.AddChild(CareerTheme.Chip(GameText.Get("career.abilities.not-caught"), CareerTheme.Inset.Lerp(CareerTheme.FrameMid, 0.6f), 12, CareerTheme.Muted, 6, CareerTheme.Label));
        // The tags strip is only added when it holds a chip, so a plain caught ability leaves no
        // empty gap under its name.
        if (tags.GetChildCount() > 0) name.AddChild(tags);

        var words = CareerTheme.Text(Words(pack, rules, a), CareerTheme.LabelSemi, 16, have ? CareerTheme.Ink : CareerTheme.Muted);
        words.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Longest rules text runs to about five lines - cap the row at three and let the fourth go with an ellipsis, so seven rows still fit the section's height without clipping.
        words.MaxLinesVisible = 3; words.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        line.AddChild(words);
        return row;
    }

    private static Control Detail(CareerContent content, ContentPack pack, RaceRules rules, Species s, CollectionEntry e, AbilityInfo a)
    {
        var card = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkBegin };
        card.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 16, 12, false, Math.Max(8, CareerTheme.Skin.Radius - 2)));
        var v = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        v.AddThemeConstantOverride("separation", 8);
        card.AddChild(v);

        // Same portrait frame as everywhere else that works with a species, so the ability page reads as the same one it came from.
        var head = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        head.AddThemeConstantOverride("separation", 12);
        v.AddChild(head);
        // The portrait frame takes its colour from the first type, so a species needs at least one
        // entry in Types.
        head.AddChild(CareerSetupScreen.PortraitFrame(s, 1, CareerTheme.TypeColor(s.Types[0]), e.Shiny, 56));

        var words = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        words.AddThemeConstantOverride("separation", 0);
        head.AddChild(words);
        words.AddChild(CareerTheme.Text(GameText.Format("career.abilities.races-with", new KeywordArgs().Set("who", CareerSetupText.Name(s).ToUpperInvariant())), CareerTheme.Label, 14, CareerTheme.Readable(CareerTheme.Accent)));
        var head1 = CareerTheme.Text(GameText.Name(a).ToUpperInvariant(), CareerTheme.Display, 30);
        // A long name in the 30-size display font is clipped with an ellipsis rather than widening
        // the card.
        head1.ClipText = true; head1.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        words.AddChild(head1);

        // Hidden/family rides under the name, out of the same place the body text uses, so the reader's eye keeps one column through the page.
        var tags = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        tags.AddThemeConstantOverride("separation", 6);
        if (a.Hidden) tags.AddChild(HiddenChip(13));
        // The family chip appears only when FamilyName gives back a non-null name for the
        // ability's family.
        if (CampRacerSheet.FamilyName(a.Family) is { } family) tags.AddChild(CareerTheme.Chip(family, CareerTheme.FrameMid, 13, CareerTheme.Ink));
        // Both chips go on v, under the head, not into the words column beside the portrait.
        if (tags.GetChildCount() > 0) v.AddChild(tags);

        // One column of rules text, and a note under it where rolls are involved - the hidden ability does not always come through, so the page says so where the ability's words are.
        var words1 = CareerTheme.Text(Words(pack, rules, a), CareerTheme.LabelSemi, 17, CareerTheme.Ink);
        words1.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        v.AddChild(words1);
        // This is the inheritance chance used for a hidden ability. It is printed as it stands
        // with invariant culture, so the page shows the same digits in every locale.
        var save = content.HaulRules.Eggs.Inheritance.Hidden;
        // The egg note is skipped when the chance is zero or below, so the page never promises a
        // hidden ability that cannot come through.
        if (a.Hidden && save > 0)
        {
            var line = CareerTheme.Text(GameText.Format("career.abilities.egg", new KeywordArgs().Set("chance", save.ToString(CultureInfo.InvariantCulture))), CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            v.AddChild(line);
        }
        return card;
    }

    /// <summary>Sized for the row or card it sits in; body text is not, so the letters match whichever font holds the words this is inside.</summary>
    private static Control HiddenChip(int size = 12)
    {
        // The chip colour is fixed here rather than taken from the theme, so it reads the same in
        // the row and the card.
        var c = (Control)CareerTheme.Chip(GameText.Get("camp.sheet.hidden"), new Color("8b5cf6"), size, Colors.White);
        c.SizeFlagsVertical = SizeFlags.ShrinkCenter; c.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        return c;
    }
}
