/*
 * Builds the text and Godot controls that show career titles wherever they are listed. Words and
 * Short turn a title's name, its taken wording and its paid stat values into sentences. Chip wraps
 * them in a gold-bordered card with a CareerTitleIcon crown and a full-wording tooltip. EndRow and
 * HallRow lay chips out for one run or for a hall entry, and HallRow measures each chip before
 * adding it so it can stop at the room it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// How giving a title reads anywhere it is listed — the title's own gold,
/// its crown mark, and the two wordings (in full, and set down the way the
/// player enters it). One place, so the plan, a receipt, and the title hall's
/// end-of-run list never read differently.
/// </summary>
public static class CareerTitleLook
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static Color Gold => CareerHallLook.Gold;
    /// <summary>
    /// Read fresh each time, so the shade follows the skin: darker on a light skin, lighter
    /// otherwise.
    /// </summary>
    public static Color Blue => CareerTheme.Skin.Light ? new Color("2c5bd6") : new Color("5b8cff");

    /// <summary>"He'll become Mudsdale and give 2 Stamina" → how it reads in a sentence.</summary>
    public static string Words(string name, string takes, IReadOnlyList<int> paid)
    {
        // A paid list that sums to zero gets the paid-nothing wording instead of a stat list.
        // "takes" is added to the same args only when non-empty, with its trailing full stops
        // trimmed, and the choice between the two templates follows from that.
        KeywordArgs args = new KeywordArgs().Set("name", name, Tone.Plain)
            .Set("paid", paid.Sum() == 0 ? GameText.Get("flow.title.paid-nothing") : TitleTexts.Stats(paid), Tone.Plain);
        return !string.IsNullOrEmpty(takes)
            ? GameText.Format("flow.title.words", args.Set("takes", takes.TrimEnd('.'), Tone.Plain))
            : GameText.Format("flow.title.words-bare", args);
    }

    /// <summary>"+1 Power" / "+3 Speed" / "+3 all".</summary>
    public static string Short(IReadOnlyList<int> paid)
    {
        // Five equal positive values collapse to the "all" form, so [3,3,3,3,3] reads with n=3.
        // All zeros fail the paid[0] > 0 test and fall through.
        if (paid.Count == 5 && paid[0] > 0 && paid.All(p => p == paid[0]))
        {
            return GameText.Format("flow.title.short-all", new KeywordArgs().Set("n", paid[0].ToString(Inv), Tone.Plain));
        }

        // Each non-zero value among the first five becomes one gain piece, joined with spaces, so
        // [0,1,0,0,2] gives pieces for indices 1 and 4. Values past index four are ignored, and a
        // list with no non-zero values gives short-none.
        string[] parts = Enumerable.Range(0, Math.Min(5, paid.Count)).Where(i => paid[i] != 0)
            .Select(i => GameText.Format("flow.stat-gain", new KeywordArgs()
                .Set("n", paid[i].ToString(Inv), Tone.Plain)
                .Set("stat", CareerScreenWords.StatShort(i), Tone.Plain))).ToArray();
        return parts.Length > 0 ? string.Join(" ", parts) : GameText.Get("flow.title.short-none");
    }

    /// <summary>
    /// Fixes the index order that Short's StatShort(i) lookup reads EndRow's values in.
    /// </summary>
    private static int[] Five(CareerTitle t) => [t.Paid.Speed, t.Paid.Stamina, t.Paid.Power, t.Paid.Guts, t.Paid.Focus];

    /// <summary>One title, gold and crowned — the title hall's own.</summary>
    public static Control Chip(string name, string takes, IReadOnlyList<int> paid, int nameSize = 16)
    {
        // Stop lets the card take the mouse so its tooltip and TapShows can respond. The minimum
        // height comes from the theme's tap size.
        PanelContainer card = new()
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = CareerRankLook.Wrap(Words(name, takes, paid)),
            CustomMinimumSize = new Vector2(0, CareerTheme.Tap()),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        card.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, Gold, 10, 5, false, 9));
        HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 7);
        card.AddChild(row);
        // The 20-wide icon and the row's 7 separation are counted in HallRow's width estimate.
        // Changing them here leaves that estimate out of step.
        row.AddChild(new CareerTitleIcon { CustomMinimumSize = new Vector2(20, 26), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        VBoxContainer words = new() { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        // A negative separation pulls the name and the short line closer together.
        words.AddThemeConstantOverride("separation", -2);
        row.AddChild(words);
        words.AddChild(CareerTheme.Text(name.ToUpperInvariant(), CareerTheme.Label, nameSize));
        // The short line sits three sizes under the name but never below 12: a name at 16 gives
        // 13, and a name at 14 gives 12.
        words.AddChild(CareerTheme.Text(Short(paid), CareerTheme.Data, Math.Max(12, nameSize - 3), CareerTheme.Readable(Gold)));
        CareerRankLook.TapShows(card);
        return card;
    }

    /// <summary>The end-of-run list on the finish and the shelf: every title the finish gave.</summary>
    public static Control EndRow(CareerRun run)
    {
        IReadOnlyList<CareerTitle> titles = run.Titles;
        // Null rather than an empty row, so the caller can leave the list out.
        if (titles.Count == 0)
        {
            return null;
        }

        // Sums every paid value of every title. For example, one title paying 2 Stamina and one
        // paying 1 each in all five gives 7.
        int total = titles.Sum(t => Five(t).Sum());
        HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 10);
        VBoxContainer said = new() { MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(90, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        said.AddThemeConstantOverride("separation", -2);
        row.AddChild(said);
        said.AddChild(CareerTheme.Text(GameText.Get("flow.title.caption"), CareerTheme.Label, 15, CareerTheme.Muted));
        said.AddChild(CareerTheme.Text(GameText.Format("flow.title.total", new KeywordArgs().Set("n", total.ToString(Inv), Tone.Plain)), CareerTheme.Data, 18, CareerTheme.Readable(CareerTheme.Accent)));
        said.AddChild(CareerTheme.Text(GameText.Format("flow.title.earned", titles.Count, null), CareerTheme.LabelSemi, 12, CareerTheme.Muted));
        HFlowContainer wrap = new() { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        wrap.AddThemeConstantOverride("h_separation", 8);
        wrap.AddThemeConstantOverride("v_separation", 6);
        row.AddChild(wrap);
        foreach (CareerTitle title in titles)
        {
            // With no Rule, takes is null and Words falls back to the bare wording.
            wrap.AddChild(Chip(CareerShown.Shown(title), title.Rule?.ShownTakes(), Five(title)));
        }

        return row;
    }

    /// <summary>
    /// The title hall's finish — every title ever given up, overall — up to
    /// <paramref name="room"/> pixels, the rest set aside behind the list.
    /// </summary>
    public static Control HallRow(CareerContent content, HallEntry h, float room)
    {
        IReadOnlyList<HallTitle> titles = h.TitleList;
        if (titles.Count == 0)
        {
            return null;
        }

        // Stop so the row's tooltip, which lists every title including hidden ones, can show.
        HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Stop };
        row.AddThemeConstantOverride("separation", 6);
        Label caption = CareerTheme.Text(GameText.Format("flow.title.hall-caption", new KeywordArgs().Set("n", titles.Count.ToString(Inv), Tone.Plain)), CareerTheme.Label, 15, CareerTheme.Readable(Gold));
        caption.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(caption);

        float used = 0;
        int shown = 0;
        foreach (HallTitle t in titles)
        {
            // The estimate is the upper-cased name at size 14 plus fixed amounts for the icon, the
            // gap, the card's padding and the row separation. A name measuring 60 gives 113.
            float chip = CareerTheme.Label.GetStringSize(CareerShown.Shown(t).ToUpperInvariant(), HorizontalAlignment.Left, -1, 14).X + 20 + 7 + 20 + 6;
            // The first chip is always shown, even if it alone overflows. After that the loop
            // stops at the first chip that would pass room. With room 200 and chips of 113 and
            // 120, only the first is shown, since 233 > 200.
            if (shown > 0 && used + chip > room)
            {
                break;
            }

            used += chip;
            shown++;
            // Takes comes from the content title with the same Key. With no match it is null and
            // the bare wording is used.
            row.AddChild(Chip(CareerShown.Shown(t), content.Titles.FirstOrDefault(r => r.Key == t.Key)?.ShownTakes(), t.PaidList, 14));
        }

        // Counts the titles left out, so 5 titles with 2 shown reads 3.
        if (titles.Count > shown)
        {
            Label more = CareerTheme.Text(GameText.Format("flow.title.hall-more", new KeywordArgs().Set("n", (titles.Count - shown).ToString(Inv), Tone.Plain)), CareerTheme.Label, 15, CareerTheme.Muted);
            more.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(more);
        }

        List<string> items = titles.Select(t => GameText.Format("flow.title.hall-tip-item", new KeywordArgs().Set("title", CareerShown.Shown(t), Tone.Plain).Set("stats", TitleTexts.Stats(t.PaidList), Tone.Plain))).ToList();
        row.TooltipText = CareerRankLook.Wrap(GameText.Format("flow.title.hall-tip", new KeywordArgs().Set("list", GameTextMarkup.List(items, GameText.Get("flow.title.hall-tip-middle"), GameText.Get("flow.title.hall-tip-end")), Tone.Plain)));
        CareerRankLook.TapShows(row);
        return row;
    }
}

/// <summary>A title's own mark — a crown in the title's gold.</summary>
public partial class CareerTitleIcon : Control
{
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        float w = Size.X, h = Size.Y;
        Color gold = CareerTitleLook.Gold;
        Color ink = gold.Darkened(0.45f);
        Color blue = CareerTitleLook.Blue;
        // The radius fits the width and 78% of the height, leaving the bottom for the tails.
        // Chip's 20×26 gives min(20, 20.28) × 0.5 = 10, with the centre at (10, 10.5).
        float r = Math.Min(w, h * 0.78f) * 0.5f;
        Vector2 c = new(w * 0.5f, r + 0.5f);
        // Draws a ribbon from just below the centre down to the bottom edge, mirrored by dx. Both
        // are drawn before the disc so the disc covers their necks.
        void Tail(float dx)
        {
            Vector2 neck = c + new Vector2(dx * r * 0.35f, r * 0.3f);
            Vector2 tip = new(c.X + dx * r * 0.75f, h - 0.5f);
            DrawColoredPolygon(
            [
                neck + new Vector2(-r * 0.28f, 0),
                neck + new Vector2(r * 0.28f, 0),
                tip + new Vector2(r * 0.28f, 0),
                tip + new Vector2(0, -r * 0.3f),
                tip + new Vector2(-r * 0.28f, 0),
            ], blue.Darkened(0.15f));
        }

        Tail(-1);
        Tail(1);
        List<Vector2> disc = [];
        // Twenty-four points alternating between r and 0.86r give the rim its notched edge.
        for (int k = 0; k < 24; k++)
        {
            float a = k * Mathf.Pi * 2 / 24, rr = k % 2 == 0 ? r : r * 0.86f;
            disc.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr);
        }

        // Layered back to front: dark notched rim, gold disc, blue centre, then a half-transparent
        // white highlight up and to the left.
        DrawColoredPolygon([.. disc], ink);
        DrawCircle(c, r * 0.8f, gold);
        DrawCircle(c, r * 0.5f, blue);
        DrawCircle(c + new Vector2(-r * 0.16f, -r * 0.16f), r * 0.15f, new Color(1, 1, 1, 0.55f));
    }
}
