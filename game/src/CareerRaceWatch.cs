/*
 * Builds the hint at the end of a career race row: a block for the spotlight wild, the crowd the
 * race may bring, or both, plus the tooltip on the card. Bind stores the run and the watch, clears
 * the cached shape and lays out. After that, each resize of Card reruns Relayout, which picks one
 * of three shapes from the card's width and rebuilds the children only when the shape changes. A
 * spotlight wins the space: the crowd is folded under it only in the full shape, and Crowd builds
 * a block on its own only when there is no spotlight.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The race row's trailing hint: the spotlight wild or the crowd the race may bring,
/// laid out in one of three shapes by the width the card has.</summary>
public partial class CareerRaceWatch : HBoxContainer
{
    /// <summary>
    /// Its width picks the shape and it carries the tooltip text; it must be assigned before
    /// _Ready, since the Resized hookup happens only there.
    /// </summary>
    public Control? Card;
    private CareerRun? _run;
    private RaceWatch? _watch;

    /// The spotlight wild's chip color: the theme's gold rather than a fixed color.
    public static Color SpotlightColor => CareerTheme.Gem;

    /// <summary>
    /// A fixed hex color, unlike SpotlightColor, which follows the theme.
    /// </summary>
    public static readonly Color CrowdColor = new("3f9fe0");
    public override void _Ready()
    {
        // Every container built below is also set to Ignore, so the hint itself takes no mouse
        // input and the tooltip lives on Card instead.
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        AddThemeConstantOverride("separation", 8);
        // If Card is assigned after _Ready, resizes are never tracked and the shape stays whatever
        // Bind first chose.
        if (Card != null) Card.Resized += Relayout;
    }

    public void Bind(CareerRun run, RaceWatch watch)
    {
        _run = run;
        _watch = watch;
        // Resetting to -1 gets Relayout past its same-shape early return, so new run or watch data
        // is drawn even when the width's shape has not changed.
        _mode = -1;
        Relayout();
    }

    /// <summary>
    /// The shape last built; -1 means none, which differs from every value Mode returns.
    /// </summary>
    private int _mode = -1;

    // —— responsive ——
    // Three shapes, by the room the cell actually has: below CompactFrom a single tag, between
    // it and FullFrom a tag over the name, from FullFrom up all the lines.
    private const float FullFrom = 470, CompactFrom = 360;

    /// <summary>
    /// A width of zero or less is treated as the full shape; otherwise, for example, 400 gives 1
    /// (at least 360, below 470), 470 gives 2 and 359 gives 0.
    /// </summary>
    private int Mode(float width)
    {
        if (width <= 0) return 2;
        return width >= FullFrom ? 2 : width >= CompactFrom ? 1 : 0;
    }

    private void Relayout()
    {
        // With no Card the width is 0, which Mode maps to the full shape.
        int mode = Mode(Card?.Size.X ?? 0);
        if (mode == _mode) return;
        _mode = mode;
        foreach (Node child in GetChildren())
        {
            // Detaching before QueueFree takes the old children out of this container's layout at
            // once, instead of when they are freed at the end of the frame.
            RemoveChild(child);
            child.QueueFree();
        }
        if (Card != null) Card.TooltipText = "";
        Visible = false;
        // The row stays hidden with no tooltip when there is no run, no watch, or neither a
        // spotlight nor a crowd.
        if (_run == null || _watch is not { } w
            || (w.Spotlight == null && w.Crowd == null))
            return;
        Visible = true;
        if (Card != null) Card.TooltipText = Tooltip(w);
        // Spotlight first.
        if (w.Spotlight is { } s)
            Spotlight(_run, s, mode == 2 ? w.Crowd : null, mode);
        else
            Crowd(w.Crowd!, mode);
    }

    // —— builders ——

    private void Spotlight(CareerRun run, SpotlightWatch s, CrowdWatch? crowd, int mode)
    {
        // The rarity frame color serves both the portrait ring and the rarity word in the full
        // shape.
        var frame = CareerWildLook.Tier(s.Rarity, false);

        var cell = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        cell.AddThemeConstantOverride("separation", 3);
        AddChild(cell);

        // The portrait in its rarity frame, the friendship gauge beneath it.
        var disc = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(50, 50),
        };
        cell.AddChild(disc);
        // The portrait is null when the pack has no species under this key.
        disc.AddChild(new CareerWildFace
        {
            Portrait = run.Pack.FindSpecies(s.Species) is { } sp ? CareerArt.Portrait(sp, false) : null,
            Frame = frame,
            Face = 44,
        });
        var gauge = new CareerBar
        {
            CustomMinimumSize = new Vector2(50, 8),
            Ticks = 4,
        };
        // The gauge is filled to friendship out of FriendshipMax, drawn in four tick segments.
        gauge.Set(s.Friendship, s.FriendshipMax, GaugeColor, 0);
        cell.AddChild(gauge);

        if (mode == 0)
        {
            // Compact: the "win" chip sits on the portrait and is the whole hint.
            var pip = Tag(GameText.Get("career.watch.win"), SpotlightColor);
            // This offset places the chip over the lower left of the 50-by-50 disc, so the compact
            // shape needs no text column.
            pip.Position = new Vector2(-3, 36);
            disc.AddChild(pip);
            return;
        }

        // Lines adds a second column to this container, beside the portrait cell, for the text.
        var lines = Lines();

        // Shape 2 uses the display face at 18 and shape 1 uses the label face at 15.
        var nameStyle = mode == 2 ? CareerTheme.Display : CareerTheme.Label;
        int nameSize = mode == 2 ? 18 : 15;
        var name = CareerTheme.Text(s.Name.ToUpperInvariant(), nameStyle, nameSize);
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;

        if (mode == 1)
        {
            // Tight: the chip over the name.
            var pip = Tag(GameText.Get("career.watch.win"), SpotlightColor);
            pip.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            lines.AddChild(pip);
            lines.AddChild(name);
            return;
        }

        var row = Row(6);
        lines.AddChild(row);
        row.AddChild(Tag(GameText.Get("career.watch.win"), SpotlightColor));
        row.AddChild(name);
        var how = Row(0);
        lines.AddChild(how);
        // A "friend" spotlight reads as coming along, in the good color; any other value reads as
        // "may come", muted.
        how.AddChild(CareerTheme.Text(
            (s.How == "friend" ? GameText.Get("career.watch.comes-along")
                               : GameText.Get("career.watch.may-come")) + " · ",
            CareerTheme.LabelSemi, 14,
            s.How == "friend" ? CareerTheme.Good : CareerTheme.Muted));
        how.AddChild(CareerTheme.Text(s.RarityName.ToUpperInvariant(), CareerTheme.Label, 14,
            CareerTheme.Readable(frame)));

        // The full shape also names the crowd the race will draw.
        if (crowd != null)
            lines.AddChild(CrowdRow(crowd, 14));
    }

    private void Crowd(CrowdWatch c, int mode)
    {
        var lines = Lines();
        if (mode == 0)
        {
            // No fans line: the chip and the facility name are the whole hint.
            var chip = Tag(GameText.Format("career.watch.top",
                new KeywordArgs().Set("n", c.Placing.ToString(), Tone.Plain)), CrowdColor);
            chip.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            lines.AddChild(chip);
            lines.AddChild(CareerTheme.Text(c.FacilityName, CareerTheme.Label, 14,
                FacilityColor(c)));
            return;
        }
        // The crowd row's text is 16 in the full shape and 14 in the tight one.
        lines.AddChild(CrowdRow(c, mode == 2 ? 16 : 14));
        // Tight: the row stays; the second line does not (prose, not a chip).
        if (mode == 2)
            lines.AddChild(CareerTheme.Text(
                c.Joins ? GameText.Get("career.watch.fan-joins")
                        : GameText.Get("career.watch.fan-comes"),
                CareerTheme.LabelSemi, 14, CareerTheme.Muted));
    }

    // The facility's own stat color; ink when no facility matches.
    private Color FacilityColor(CrowdWatch c) =>
        _run!.Content.Rules.Facilities.FirstOrDefault(f => f.Key == c.Facility) is { } fac
            ? CareerTheme.Readable(CareerTheme.StatColors[(int)fac.Stat]) : CareerTheme.Ink;

    /// <summary>
    /// Lays out a chip with the placing, then the fans sentence, with the facility name styled
    /// separately in its stat color.
    /// </summary>
    private Control CrowdRow(CrowdWatch c, int size)
    {
        var row = Row(6);
        row.AddChild(Tag(GameText.Format("career.watch.top",
            new KeywordArgs().Set("n", c.Placing.ToString(), Tone.Plain)), CrowdColor));
        var fans = Row(0);
        void Words(string text)
        {
            if (text.Length == 0) return;
            var l = CareerTheme.Text(text, CareerTheme.LabelSemi, size, CareerTheme.Ink);
            l.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            fans.AddChild(l);
        }
        row.AddChild(fans);
        // The fans line wraps the facility name: the text around {facility} in plain ink.
        string fansFmt = GameText.Get("career.watch.fans");
        // This splits the localized template around its placeholder. For "{facility} fans", ph is
        // 0, so the empty prefix is skipped and " fans" follows the name. With no placeholder, the
        // whole template follows the name.
        int ph = fansFmt.IndexOf("{facility}", System.StringComparison.Ordinal);
        Words(ph < 0 ? "" : fansFmt[..ph]);
        var word = CareerTheme.Text(c.FacilityName, CareerTheme.Label, size, FacilityColor(c));
        word.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        fans.AddChild(word);
        Words(ph < 0 ? fansFmt : fansFmt[(ph + "{facility}".Length)..]);
        return row;
    }

    /// <summary>
    /// A light skin swaps the theme gold for a darker fixed gold.
    /// </summary>
    private static Color GaugeColor => CareerTheme.Skin.Light ? new("e0a800") : CareerTheme.Gem;

    /// <summary>
    /// Each call adds a new column to this container and returns it for the caller to fill.
    /// </summary>
    private VBoxContainer Lines()
    {
        var vbox = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        vbox.AddThemeConstantOverride("separation", 1);
        AddChild(vbox);
        return vbox;
    }

    /// <summary>
    /// The row is not attached; the caller adds it where needed.
    /// </summary>
    private static HBoxContainer Row(int separation)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", separation);
        return row;
    }

    /// <summary>Every chip at the same text height.</summary>
    private static Control Tag(string text, Color fill)
    {
        // The text color comes from the fill through TextOn, so each chip pairs its own ink with
        // its background.
        var chip = (Control)CareerTheme.Chip(text, fill, 13, CareerTheme.TextOn(fill));
        chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return chip;
    }

    /// <summary>The card's tooltip: the spotlight wild's line, then the crowd's.</summary>
    public static string Tooltip(RaceWatch w)
    {
        // Each of the spotlight and crowd parts adds at most one sentence; with neither, the
        // result is an empty string.
        var parts = new List<string>();
        if (w.Spotlight is { } s)
        {
            // There are three cases. A "friend" spotlight needs no throw, no ball gives the
            // no-throw text, and otherwise a ball is named along with the throw and the friendship
            // out of its max.
            string how = s.How == "friend" ? GameText.Get("career.watch.throw-friend")
                : s.Ball == null ? GameText.Get("career.watch.throw-none")
                : GameText.Format("career.watch.throw",
                    new KeywordArgs().Set("ball", OneBall(s.Ball, s.BallName ?? s.Ball), Tone.Plain)
                        .Set("throw", s.Throw.ToString(), Tone.Plain)
                        .Set("friendship", s.Friendship.ToString(), Tone.Plain)
                        .Set("max", s.FriendshipMax.ToString(), Tone.Plain));
            var args = new KeywordArgs().Set("name", s.Name, Tone.Plain).Set("chance", s.Chance.ToString(), Tone.Plain)
                .Set("rarity", s.RarityName.ToLowerInvariant(), Tone.Plain)
                .Set("level", s.Level.ToString(), Tone.Plain).Set("throw", how, Tone.Plain)
                .Set("placing", s.Placing.ToString(), Tone.Plain);
            // A placing of 1 or less uses the win wording; anything higher uses the top-N wording
            // with that placing.
            parts.Add(s.Placing <= 1 ? GameText.Format("career.watch.tip-win", args)
                                     : GameText.Format("career.watch.tip-top", args));
        }
        if (w.Crowd is { } c)
        {
            var args = new KeywordArgs().Set("placing", c.Placing.ToString(), Tone.Plain)
                .Set("facility", c.FacilityName, Tone.Plain).Set("chance", c.Chance.ToString(), Tone.Plain);
            // Joins picks which crowd sentence is used; both take the same placing, facility and
            // chance.
            parts.Add(c.Joins ? GameText.Format("career.watch.tip-crowd-joins", args)
                              : GameText.Format("career.watch.tip-crowd", args));
        }
        // The parts are joined with a single space, spotlight sentence first.
        return string.Join(" ", parts);
    }

    /// <summary>Catch-key → "One X Ball".</summary>
    private static string OneBall(string key, string name) => key switch
    {
        "poke" => GameText.Format("turn.ball.poke", 1),
        "great" => GameText.Format("turn.ball.great", 1),
        "ultra" => GameText.Format("turn.ball.ultra", 1),
        _ => GameText.Format("turn.ball.other", 1, new KeywordArgs().Set("name", name, Tone.Plain)),
    };
}
