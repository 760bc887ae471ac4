/*
 * Two pieces of race presentation. The first extends RaceDirector: VistaSpans walks the recorded
 * race frames to find when the leader enters and leaves each scenic course segment, and turns
 * those moments into hold windows in seconds. The second is RacerCard, a static builder that
 * assembles one Godot control tree per racer. In order, it adds a framed portrait with the name
 * and type chips, then style, route and mood lines, then stat bars on one shared scale, then
 * terrain grades, and finally a two-column grid of kit facts. Build stacks everything in one
 * column, or, when wide is set, splits identity and stats from the fact grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using RacePlan = TorsaTec.Sim.RacePlan;
using TorsaTec.Design;

namespace TorsaTec.Game;

public sealed partial class RaceDirector
{
    public enum Kind { Gate, Pack, Leaders, Duel, Overview, Profile, Climbers, Push, Rail, Finish, Winner, Front, Yours, Wall, Ahead, Chasers, Bend, Swimmers, Fliers, Sky }

    /// <summary>
    /// For each scenic segment of the course, when the leader reaches it (a few seconds early) and how long to hold
    /// until the leader has passed it, never shorter than two and a half seconds.
    /// </summary>
    private static IEnumerable<(double From, double Hold)> VistaSpans(RaceResult race, IReadOnlySet<int> vistas)
    {
        // Frame ticks are turned into seconds by dividing by this rate, so the tick 400 frame sits
        // at 20 seconds.
        var rate = 20.0;
        var segments = race.Course.Segments;
        var start = 0.0;
        for (var i = 0; i < segments.Length; i++)
        {
            var from = start;
            var to = start + segments[i].Length;
            // The running offset advances before the vista check, so segments that are skipped
            // still push later segments further along the course.
            start = to;
            if (!vistas.Contains(i)) continue;
            double? enter = null;
            foreach (var frame in race.Frames)
            {
                // The leader's position is the furthest position among racers ranked 0, or 0 when
                // a frame has no such racer.
                var lead = frame.Racers.Where(r => r.Rank == 0).Select(r => r.Pos.ToDouble()).DefaultIfEmpty(0).Max();
                // Only the first frame whose leader has reached the segment start sets the entry
                // time, which is pulled 5 seconds earlier.
                if (enter is null && lead >= from) enter = frame.Tick / rate - 5;
                if (enter is not null && lead >= to)
                {
                    // For example, take a segment spanning 100 to 300. The leader reaches 100 at
                    // tick 200, so entry is 10 - 5 = 5. It passes 300 at tick 400, so the hold is
                    // max(2.5, 20 - 5 - 4) = 11. If the leader never passes the segment end, that
                    // segment yields nothing.
                    yield return (enter.Value, Math.Max(2.5, frame.Tick / rate - enter.Value - 4));
                    break;
                }
            }
        }
    }
}

/// <summary>
/// One race card: the portrait with its type frame, the name, the routing line, and the stats the player is shopping by.
/// </summary>
public static class RacerCard
{
    /// <summary>The longest stat bar. One shared scale: a 55-speed card must stay visibly emptier beside a 180.</summary>
    public const int StatMax = 1200;

    /// <summary>
    /// Any grade other than S through E falls through to the grey-blue default.
    /// </summary>
    public static Color GradeColor(Grade g) => g switch
    {
        Grade.S => new Color("ffd34d"),
        Grade.A => new Color("f6ad55"),
        Grade.B => new Color("fc8181"),
        Grade.C => new Color("68d391"),
        Grade.D => new Color("63b3ed"),
        Grade.E => new Color("b794f4"),
        _ => new Color("8f9cc8"),
    };

    // The catalogue's stat names, in the order a race card reports them.
    public static readonly (Func<string> Label, Color Color)[] Stats =
    {
        (() => GameText.Get("race.card.speed"), new Color("2f7cf6")),
        (() => GameText.Get("race.card.stamina"), new Color("e2484f")),
        (() => GameText.Get("race.card.power"), new Color("f08a1c")),
        (() => GameText.Get("race.card.guts"), new Color("e5559f")),
        (() => GameText.Get("race.card.focus"), new Color("2fae6b")),
    };

    /// <summary>
    /// Builds a single card control. The outer box is always returned; in wide mode it holds the
    /// two columns, and otherwise the content goes straight into it. Optional facts appear only
    /// when their argument is present: a non-null item or signature, a plan other than None, or a
    /// non-empty moves array. The hint line is added when hint is true.
    /// </summary>
    public static Control Build(RacerInfo info, Color color, string[] moves, ItemInfo item, SignatureInfo signature, RacePlan plan, bool hint,
                                bool latePacing = false, bool signatureLevel = false, bool wide = false)
    {
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(300, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 6);
        var left = box;
        VBoxContainer right = null;
        if (wide) // Two columns on roomy screens: identity and stats on the left; the kit facts on the right.
        {
            var split = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            split.AddThemeConstantOverride("separation", 18);
            box.AddChild(split);
            left = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            left.AddThemeConstantOverride("separation", 6);
            split.AddChild(left);
            // The right column shrinks to its content and is centred vertically against the taller
            // left column.
            right = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            split.AddChild(right);
        }
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 10);
        left.AddChild(head);
        var frame = new PanelContainer { CustomMinimumSize = new Vector2(88, 88) };
        // The frame's border uses the colour passed in, so each card carries its racer's colour.
        frame.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Inset, UiTheme.Inset, color, 2, 2));
        head.AddChild(frame);
        // When the sprite set has no portrait texture, the frame stays empty but still keeps its
        // 88 by 88 size.
        if (SpriteSet.For(info).Portrait is Texture2D portrait)
        {
            var image = new TextureRect
            {
                Texture = portrait,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(80, 80),
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            };
            if (info.Entry.Shiny)
                image.AddChild(new ShinyMark { Position = new Vector2(64, -4), Size = new Vector2(18, 18) });
            frame.AddChild(image);
        }
        var text = new VBoxContainer();
        text.AddThemeConstantOverride("separation", 2);
        head.AddChild(text);
        // Shiny racers have their species name wrapped in a separate localised format; all others
        // show the plain species name.
        var title = UiTheme.Text(info.Entry.Shiny ? GameText.Format("race.shiny-name", new KeywordArgs().Set("racer", GameText.Name(info.Species), Tone.Plain)) : GameText.Name(info.Species), UiTheme.Display, 26);
        title.Uppercase = true;
        // On a light skin the shadow is fully transparent; on a dark skin it is a darkened copy of
        // the card colour.
        title.AddThemeColorOverride("font_shadow_color", UiTheme.Skin.Light ? new Color(0, 0, 0, 0) : color.Darkened(0.2f));
        title.AddThemeConstantOverride("shadow_offset_x", 0);
        title.AddThemeConstantOverride("shadow_offset_y", 2);
        text.AddChild(title);
        var types = new HBoxContainer();
        types.AddThemeConstantOverride("separation", 4);
        text.AddChild(types);
        foreach (var type in info.Species.Types)
        {
            var c = RacerNode.TypeColor(type);
            var chip = new PanelContainer();
            chip.AddThemeStyleboxOverride("panel", UiTheme.Box(c, c.Lightened(0.35f), null, 5, 0));
            // Chip text switches to the dark frame colour on bright type colours (luminance above
            // 0.55) so it stays readable.
            chip.AddChild(UiTheme.Text(GameText.TypeName(type).ToUpperInvariant(), UiTheme.Label, 13, c.Luminance > 0.55f ? UiTheme.FrameDark : UiTheme.Ink));
            types.AddChild(chip);
        }
        text.AddChild(UiTheme.Text(GameText.Format("race.card.style-route", new KeywordArgs().Set("style", Hud.StyleName(info.Entry.Style), Tone.Plain).Set("route", Hud.RouteName(info.Species.Route), Tone.Plain)), UiTheme.LabelSemi, 16, UiTheme.FrameLight));
        text.AddChild(UiTheme.Text(GameText.Format("race.card.mood", new KeywordArgs().Set("mood", Hud.MoodName(info.Mood), Tone.Plain)), UiTheme.LabelSemi, 16, UiTheme.Muted));

        // The racer's raw catalogue stats, each as a coloured bar. These are the numbers the whole
        // simulation reads from, and a player who trains them watches the bar move.
        var s = info.Entry.Stats;
        // This array must list stats in the same order as Stats, because the loop below reads both
        // arrays by the same index.
        var values = new[] { s.Speed, s.Stamina, s.Power, s.Guts, s.Focus };
        // Each stat fills one row of three cells: label, bar and number. Adding a cell anywhere in
        // the loop would shift every later row.
        var bars = new GridContainer { Columns = 3 };
        bars.AddThemeConstantOverride("h_separation", 8);
        bars.AddThemeConstantOverride("v_separation", 1);
        left.AddChild(bars);
        for (var i = 0; i < Stats.Length; i++)
        {
            var name = UiTheme.Text(Stats[i].Label(), UiTheme.Label, 14, UiTheme.Readable(Stats[i].Color));
            name.CustomMinimumSize = new Vector2(58, 0);
            bars.AddChild(name);
            // Every bar shares MaxValue StatMax, so a 600 fills half the bar, and a value over
            // 1200 is clamped by the Range to a full bar.
            var bar = new ProgressBar
            {
                MinValue = 0,
                MaxValue = StatMax,
                Value = values[i],
                ShowPercentage = false,
                CustomMinimumSize = new Vector2(180, 10),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            bar.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = UiTheme.Inset, BorderColor = UiTheme.FrameDark, BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1 });
            bar.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = Stats[i].Color, BorderColor = UiTheme.FrameDark, BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1 });
            bars.AddChild(bar);
            var number = UiTheme.Text(values[i].ToString(), UiTheme.Data, 14);
            number.HorizontalAlignment = HorizontalAlignment.Right;
            number.CustomMinimumSize = new Vector2(38, 0);
            bars.AddChild(number);
        }

        var grades = new HBoxContainer();
        grades.AddThemeConstantOverride("separation", 10);
        left.AddChild(grades);
        // Each of the four terrain abilities gets a label with its grade letter, coloured by
        // GradeColor.
        foreach (var (ability, grade) in new[] { (GameText.Get("race.card.run"), info.Grades.Run), (GameText.Get("race.card.swim"), info.Grades.Swim), (GameText.Get("race.card.fly"), info.Grades.Fly), (GameText.Get("race.card.climb"), info.Grades.Climb) })
        {
            var cell = new HBoxContainer();
            cell.AddThemeConstantOverride("separation", 4);
            cell.AddChild(UiTheme.Text(ability, UiTheme.Label, 14, UiTheme.FrameLight));
            var letter = UiTheme.Text(grade.ToString(), UiTheme.Display, 20, GradeColor(grade));
            letter.AddThemeColorOverride("font_outline_color", UiTheme.FrameDark);
            letter.AddThemeConstantOverride("outline_size", 4);
            cell.AddChild(letter);
            grades.AddChild(cell);
        }

        // Facts, two plain cells each where there is anything to say: only a fact this racer actually has gets a row.
        var kit = new GridContainer { Columns = 2 };
        kit.AddThemeConstantOverride("h_separation", 10);
        kit.AddThemeConstantOverride("v_separation", 0);
        (right ?? left).AddChild(kit);
        // Fact always adds a label cell and a value cell together, which keeps the two-column grid
        // aligned. Any other addition to kit has to come in pairs as well.
        void Fact(string label, string text, Color? tint = null)
        {
            kit.AddChild(UiTheme.Text(label, UiTheme.Label, 14, UiTheme.FrameLight));
            var value = UiTheme.Text(text, UiTheme.LabelSemi, 16, tint ?? UiTheme.Ink);
            value.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            value.CustomMinimumSize = new Vector2(230, 0);
            kit.AddChild(value);
        }

        // The ability row is the one fact that is always shown.
        Fact(GameText.Get("race.card.ability"), GameText.Name(info.Ability));
        var nature = info.Entry.Nature;
        // A nature is listed only when it is set and recognised by Natures. Its description uses
        // the short temperament text and falls back to Natures.Describe when that text is null.
        if (nature is not null && Natures.IsNature(nature)) Fact(GameText.Get("race.card.nature"), GameText.Format("race.card.nature-line", new KeywordArgs().Set("name", GameText.NatureName(nature), Tone.Plain).Set("description", RaceTemperament.Short(nature) ?? Natures.Describe(nature), Tone.Plain)));
        if (item is not null) Fact(GameText.Get("race.card.item"), GameText.Name(item));
        if (signature is not null)
        {
            Fact(GameText.Get("signature.short"), GameText.Name(signature), UiTheme.Readable(RacerNode.TypeColor(signature.Type)));
            // An empty label cell, so the lines below sit in the value column.
            kit.AddChild(new Control { MouseFilter = Control.MouseFilterEnum.Ignore });
            // The signature's level and its pips, only when asked for.
            if (signatureLevel)
            {
                var level = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                level.AddThemeConstantOverride("separation", 6);
                level.AddChild(UiTheme.Text(GameText.Format("signature.level", new KeywordArgs().Set("level", signature.Level.ToString(), Tone.Plain)), UiTheme.Label, 14, UiTheme.Gold));
                level.AddChild(new SignaturePips { Level = signature.Level, Pip = 10, Lit = UiTheme.Gold, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
                kit.AddChild(level);
                // This fills the label cell of the next row, so the signature description that
                // follows lands in the value column.
                kit.AddChild(new Control { MouseFilter = Control.MouseFilterEnum.Ignore });
            }
            // The latePacing flag is passed through to SignatureWords.Line, which builds the
            // signature description text.
            var shape = UiTheme.Text(SignatureWords.Line(signature, latePacing, GameText.Find), UiTheme.LabelSemi, 14, UiTheme.Muted);
            shape.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            shape.CustomMinimumSize = new Vector2(230, 0);
            kit.AddChild(shape);
        }
        // Only the first character of the plan name is upper-cased, so a name like "steady" is
        // shown as "Steady".
        if (plan != RacePlan.None) Fact(GameText.Get("race.card.plan"), char.ToUpperInvariant(Hud.PlanName(plan)[0]) + Hud.PlanName(plan)[1..]);
        if (moves is { Length: > 0 })
        {
            Fact(GameText.Get("race.card.moves"), string.Join(", ", moves));
        }

        // The hint goes on the outer box, so in wide mode it sits below both columns rather than
        // inside either one.
        if (hint) box.AddChild(UiTheme.Text(GameText.Get("race.row.follow"), UiTheme.LabelSemi, 14, UiTheme.Muted));
        return box;
    }
}
