/*
 * Builds the Godot controls for lure and rumor promises on the career screens, plus a small
 * hand-drawn framed face. CareerLureLook turns a run's notices into rows or board lines. Each
 * notice's status comes from checking its sighting, its Over flag and its promised turn window
 * against the run's current turn. Earned lays out a run's lure haul and its research tasks, using
 * Pays to write each reward. SetupCard builds the setup screen's card from an optional chosen
 * featured entry. Every builder returns a new, detached node tree that the caller must add to the
 * scene.
 */
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;
using System.Linq;
using static Godot.Control;
using System.Collections.Generic;

namespace TorsaTec.Game;

/// <summary>A square face: the art on an inset tile inside a coloured border, faded when
/// dimmed and with a sparkle when shiny.</summary>
public partial class CareerLogFace : Control
{
    /// <summary>
    /// When Art is null only the bordered inset tile is drawn.
    /// </summary>
    public Texture2D? Art;
    public Color Frame = Colors.Gray;
    public bool Shiny;
    public bool Dim;
    /// <summary>
    /// Side sets the minimum size once, in _Ready, and is read again on every draw, so changing it
    /// after _Ready changes the drawing but not the minimum size.
    /// </summary>
    public int Side = 22;

    public override void _Ready()
    {
        // Ignoring the mouse lets hover and clicks reach the parent, such as a row that carries a
        // tooltip.
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Linear;
        CustomMinimumSize = new Vector2(Side, Side);
    }

    public override void _Draw()
    {
        // The style box is rebuilt on every draw. Its 2 px border matches the 2 px art inset, so
        // with Side 22 the art covers 18×18 at (2,2) inside the frame.
        var rect = new Rect2(0, 0, Side, Side);
        var border = new StyleBoxFlat { BgColor = CareerTheme.Inset, BorderColor = Frame, AntiAliasing = true };
        border.SetBorderWidthAll(2);
        border.SetCornerRadiusAll(6);
        DrawStyleBox(border, rect);
        if (Art is not null)
            DrawTextureRect(Art, new Rect2(2, 2, Side - 4, Side - 4), false, Dim ? new Color(1, 1, 1, 0.55f) : Colors.White);
        // The sparkle sits 4 px in from the right and top edges, near the top-right corner.
        if (Shiny) CareerWildFace.Sparkle(this, new Vector2(Side - 4, 4), 4.5f);
    }
}

/// <summary>Lure and rumor promises: their colours and words, the notice rows, the lures a run
/// earned and the setup's lure card.</summary>
public static class CareerLureLook
{
    public static readonly Color Lure = new("f05a9a");
    public static readonly Color Rumor = new("e0a03a");

    /// <summary>The source's colour: lures raspberry, rumors warm yellow, any other source the
    /// rare tier's colour.</summary>
    public static Color Color(string source) => source switch
    {
        "lure" => Lure,
        "rumor" => Rumor,
        _ => CareerWildLook.Tier("rare", false)
    };

    /// <summary>The source's one-word tag: the lure tag for lures, the rumor tag otherwise.</summary>
    public static string Tag(string source)
    {
        return source == "lure" ? GameText.Get("lure.tag.lure") : GameText.Get("lure.tag.rumor");
    }

    /// <summary>The source's narrated word; shiny promises read as shiny.</summary>
    public static string Word(string source, bool shiny)
    {
        if (shiny) return GameText.Get("lure.word.shiny");
        return source switch
        {
            "lure" => GameText.Get("lure.word.lured"),
            "rumor" => GameText.Get("lure.word.rumored"),
            _ => GameText.Get("lure.word.wild")
        };
    }

    /// <summary>"3 LURES" — the count with its word.</summary>
    public static string Count(int n) => GameText.Format("lure.count", n);

    /// <summary>Every notice of the run as a row; null when there are none.</summary>
    public static Control? Notices(CareerRun run, int face = 26)
    {
        var board = run.Notices;
        // Returning null for an empty board lets the caller leave the whole section out.
        if (board.Count == 0) return null;
        var rows = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        rows.AddThemeConstantOverride("separation", 4);
        foreach (var n in board) rows.AddChild(NoticeRow(run, n, face));
        return rows;
    }

    /// <summary>One notice: source chip, the promised face, species and facility, then its live
    /// state. Read-only.</summary>
    public static Control NoticeRow(CareerRun run, NoticeStatus n, int face = 30)
    {
        Color tint = Color(n.Source);
        // Pass, unlike the ignoring containers, lets the row show the notice's text as a tooltip
        // on hover.
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Pass, TooltipText = n.Text };
        row.AddThemeConstantOverride("separation", 7);
        var chip = CareerTheme.Chip(Tag(n.Source), tint, 13, CareerTheme.TextOn(tint), 6);
        chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // The fixed 58 px chip width keeps the faces and text lined up across rows with different
        // tags.
        chip.CustomMinimumSize = new Vector2(58, 0);
        row.AddChild(chip);
        // FindSpecies may find nothing; the face is then drawn as an empty frame in the source's
        // colour.
        var species = run.Pack.FindSpecies(n.Promise.Species);
        // Shininess comes only from a sighting, so a promise that has not been sighted shows the
        // plain portrait.
        row.AddChild(new CareerWildFace
        {
            Portrait = species is null ? null : CareerArt.Portrait(species, n.Sighting?.Shiny ?? false),
            Frame = tint, Face = face, Shiny = n.Sighting?.Shiny ?? false,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        });
        var text = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // A negative separation pulls the name line and the status line closer together.
        text.AddThemeConstantOverride("separation", -2);
        row.AddChild(text);
        var name = CareerTheme.Text(GameText.SpeciesName(run.Pack, n.Promise.Species).ToUpperInvariant()
            + " · " + n.FacilityName.ToUpperInvariant(), CareerTheme.LabelSemi, 15);
        // Clipping stops a long species or facility name from widening the row.
        name.ClipText = true;
        text.AddChild(name);
        (string status, Color color) = Status(run, n);
        var live = CareerTheme.Text(status, CareerTheme.Label, 13, color);
        live.ClipText = true;
        text.AddChild(live);
        return row;
    }

    /// <summary>One notice as a board line: the promised face, then the source's tag in its
    /// colour ahead of the notice's text.</summary>
    public static Control BoardLine(CareerRun run, NoticeStatus n)
    {
        Color tint = Color(n.Source);
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        var slot = new CenterContainer { CustomMinimumSize = new Vector2(36, 0), MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkBegin };
        var species = run.Pack.FindSpecies(n.Promise.Species);
        // The board line always uses the plain, non-shiny portrait at a fixed 26 px, whatever the
        // sighting.
        slot.AddChild(new CareerWildFace { Portrait = species is null ? null : CareerArt.Portrait(species, false), Frame = tint, Face = 26 });
        row.AddChild(slot);
        var line = new RichTextLabel
        {
            BbcodeEnabled = true, FitContent = true, ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
            Text = $"[b][color=#{CareerTheme.Readable(tint).ToHtml(false)}]{Tag(n.Source)}[/color][/b] {n.Text}"
        };
        line.AddThemeFontOverride("normal_font", CareerTheme.LabelSemi);
        line.AddThemeFontOverride("bold_font", CareerTheme.Label);
        line.AddThemeFontSizeOverride("normal_font_size", CareerTheme.Size(15));
        line.AddThemeFontSizeOverride("bold_font_size", CareerTheme.Size(15));
        line.AddThemeColorOverride("default_color", CareerTheme.Ink);
        row.AddChild(line);
        return row;
    }

    /// <summary>
    /// Numbers are formatted with the invariant culture so they do not follow the player's locale.
    /// </summary>
    private static string N(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Checks run in order: sighting, then Over, then before the window, then open. For example,
    /// with From 5 and To 8 and no sighting, turn 3 reads as due and turn 6 reads as any time.
    /// </summary>
    private static (string, Color) Status(CareerRun run, NoticeStatus n)
    {
        var from = N(n.Promise.From); var to = N(n.Promise.To);
        // The promise's own label from CareerShown is used when there is one, else the from–to
        // window text. Only the due case uses it.
        var shown = (CareerShown.LabelShown(n.Promise) ?? GameText.Format("lures.window",
            CareerTheme.Args(("from", from), ("to", to)))).ToUpperInvariant();
        // Caught is tested before Chased, so a caught sighting never reads as broke free. A
        // sighting with Chased 0 and not caught reads as here now.
        if (n.Sighting is { } sighting)
            return sighting switch
            {
                { Caught: true } => (GameText.Format("lure.status.caught", CareerTheme.Args(("turn", N(sighting.Chased)))), CareerTheme.GoodText),
                { Chased: > 0 } => (GameText.Format("lure.status.broke-free", CareerTheme.Args(("turn", N(sighting.Chased)))),
                    CareerTheme.Readable(CareerTheme.Warn)),
                _ => (GameText.Get("lure.status.here"), CareerTheme.Readable(Color(n.Source))),
            };
        // Over matters only when there is no sighting. A sighted promise keeps its sighting status
        // even after it is over.
        if (n.Over) return (GameText.Get("lure.status.never"), CareerTheme.Muted);
        if (run.State.Turn < n.Promise.From)
            return (GameText.Format("lure.status.due", CareerTheme.Args(("when", shown), ("from", from), ("to", to))), CareerTheme.Muted);
        return (GameText.Get("lure.status.any"), CareerTheme.Readable(Color(n.Source)));
    }

    /// <summary>The lures earned this run: the total, a headline by the run's result, each
    /// research task with what it pays, then the pays line when kept or a note when not.</summary>
    public static Control Earned(CareerRun run, CareerHaul haul, bool kept)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 10);

        // The fixed 90 px width keeps the earned total in a steady left column.
        var left = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(90, 0), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        left.AddThemeConstantOverride("separation", -2);
        row.AddChild(left);
        left.AddChild(CareerTheme.Text(GameText.Get("lure.earned.title"), CareerTheme.Label, 15, CareerTheme.Muted));
        var countRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        countRow.AddThemeConstantOverride("separation", 5);
        left.AddChild(countRow);
        // The icon and the "+N" count both read AllLures, and both fade when it is zero.
        countRow.AddChild(new CareerLureIcon { CustomMinimumSize = new Vector2(20, 20), SizeFlagsVertical = SizeFlags.ShrinkCenter, Dim = haul.AllLures == 0 });
        countRow.AddChild(CareerTheme.Text($"+{haul.AllLures}", CareerTheme.Data, 18, haul.AllLures == 0 ? CareerTheme.Muted : CareerTheme.Readable(Lure)));

        var column = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        column.AddThemeConstantOverride("h_separation", 22);
        column.AddThemeConstantOverride("v_separation", 4);
        row.AddChild(column);
        var result = run.Result();
        // The headline uses haul.Lures, not AllLures. If it is 0 or less it shows none; on an
        // incomplete run it shows the grade text. On a completed run, more than Earns.Completed
        // adds the grade. For example, with Earns.Completed 3, a completed run with 5 lures gets
        // goals-grade and one with 3 gets goals.
        var headline = CareerTheme.Text(
            haul.Lures <= 0 ? GameText.Get("lure.earned.none")
                : !result.Completed ? GameText.Format("lure.earned.grade", CareerTheme.Args(("n", N(haul.Lures))))
                : haul.Lures > run.Content.Lures.Earns.Completed ? GameText.Format("lure.earned.goals-grade", CareerTheme.Args(("n", N(haul.Lures)), ("grade", result.Grade.ToString())))
                : GameText.Format("lure.earned.goals", CareerTheme.Args(("n", N(haul.Lures)))),
            CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        // Pass lets the headline show its tooltip, which names how many lures completing earns.
        headline.MouseFilter = MouseFilterEnum.Pass;
        headline.TooltipText = GameText.Format("lure.earned.tip", CareerTheme.Args(("earns", Count(run.Content.Lures.Earns.Completed))));
        column.AddChild(headline);
        foreach (var t in haul.Research)
        {
            var line = new HBoxContainer { MouseFilter = MouseFilterEnum.Pass, TooltipText = GameText.Format("lure.research.tip", CareerTheme.Args(("task", CareerShown.Shown(t)), ("pays", Pays(run, t)))) };
            line.AddThemeConstantOverride("separation", 6);
            column.AddChild(line);
            var chip = CareerTheme.Chip(GameText.Get("lure.research.chip"), CareerTheme.Good, 12, CareerTheme.TextOn(CareerTheme.Good), 5);
            chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(chip);
            var text = CareerTheme.Text(CareerShown.Shown(t), CareerTheme.LabelSemi, 15);
            text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(text);
            // The reward text takes the lure colour when the task pays lures, else the accent
            // colour, as for ball-only rewards.
            var pays = CareerTheme.Text(Pays(run, t).ToUpperInvariant(), CareerTheme.Label, 14, CareerTheme.Readable(t.Lures > 0 ? Lure : CareerTheme.Accent));
            pays.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(pays);
        }
        // When kept, PaysLine may return null and nothing is added. When not kept, the note
        // appears only if some lures were earned.
        if (kept && CareerRankLook.PaysLine(run, haul) is Control paid) column.AddChild(paid);
        if (!kept && haul.AllLures > 0) column.AddChild(CareerTheme.Text(GameText.Get("lure.earned.not-kept"),
            CareerTheme.LabelSemi, 14, CareerTheme.Muted));
        return row;
    }

    /// <summary>A research task's reward as line fragments, in the page's lure vocabulary.</summary>
    public static string Pays(CareerRun run, ResearchTask t) => Pays(run.Content, t);

    /// <summary>
    /// The lure count comes first when positive, then one fragment per ball entry, joined by " · ".
    /// A task with no lures and no balls gives an empty string.
    /// </summary>
    public static string Pays(CareerContent content, ResearchTask t)
    {
        var parts = new List<string>();
        if (t.Lures > 0) parts.Add("+" + Count(t.Lures));
        foreach (var (ball, n) in t.BallList)
        {
            var name = content.WildRules.BallName(ball);
            parts.Add(GameText.Format("lure.pays.balls", n, CareerTheme.Args(("ball", CareerWildLook.BallLabel(name, ball)))));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>The setup's lure card: the chosen featured species and its facility when there
    /// is one, else the lure icon, under the lure count.</summary>
    public static CareerCard SetupCard(ContentPack pack, CareerContent content, int lures, bool dev, string? chosen)
    {
        var card = new CareerCard { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        pad.AddThemeConstantOverride("margin_left", 10); pad.AddThemeConstantOverride("margin_right", 16);
        pad.AddThemeConstantOverride("margin_top", 6); pad.AddThemeConstantOverride("margin_bottom", 6);
        card.AddChild(pad);
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 10);
        pad.AddChild(row);
        // With no choice, or a choice that has no featured entry, the card falls back to the lure
        // icon.
        var featured = chosen is not null ? content.Lures.FeaturedFor(chosen) : null;
        // A featured species key missing from the pack also leaves hero null and falls back to the
        // icon.
        var hero = featured is not null ? pack.Species.FirstOrDefault(s => s.Key == featured.Species) : null;
        if (hero is not null)
            row.AddChild(new CareerWildFace { Portrait = CareerArt.Portrait(hero), Frame = Lure, Face = 40, SizeFlagsVertical = SizeFlags.ShrinkCenter });
        else row.AddChild(new CareerLureIcon { CustomMinimumSize = new Vector2(40, 40), SizeFlagsVertical = SizeFlags.ShrinkCenter, Dim = !dev && lures == 0 });
        var text = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        text.AddThemeConstantOverride("separation", 0);
        row.AddChild(text);
        // Dev mode shows the dev title in place of the count. The colour is null, the default ink,
        // unless lures are zero outside dev mode.
        text.AddChild(CareerTheme.Text(dev ? GameText.Get("lure.card.dev") : GameText.Format("lure.title", CareerTheme.Args(("n", N(lures)))),
            CareerTheme.Display, 20, dev || lures != 0 ? null : CareerTheme.Muted));
        var line = hero is not null
            ? GameText.Name(hero).ToUpperInvariant() + " · " + CareerShown.Shown(content.GetFacility(featured!.Facility)).ToUpperInvariant()
            : !dev && lures == 0 ? GameText.Get("lure.card.offer") : GameText.Get("lure.card.choose");
        text.AddChild(CareerTheme.Text(line, CareerTheme.Label, 14, hero is not null ? CareerTheme.Readable(Lure) : CareerTheme.Muted));
        return card;
    }
}
