/*
 * Shows a full-screen scouting card for one runner in a paddock and sets its stats, course grades,
 * ability, moves and skills against the player's own racer. _Ready lays a dimmed shade and a
 * framed panel over the room, calls Build, then fades and scales the card in. Build empties the
 * frame and rebuilds every section for the runner whose Index matches, so ShowRunner and Step
 * switch runners in place. Paddock and Pack must be set before the node enters the tree, because
 * Build reads them at once. Close fades out, raises Closed and frees the node, and from then on
 * input is ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The scouting report opened by picking a runner's saddlecloth — everything that is known about one
/// rival, and the honest little comparison against your own build.
/// <para>Whole-paddock again, in the Talk family: a framed card on a dimmed room.</para></summary>
public partial class ScoutCard : Control
{
    /// <summary>The run — who's star-marked, and what the fitting skills pay.</summary>
    public CareerRun Run;

    /// <summary>Whose paddock this reads: its own course, its own field of runners.</summary>
    public Paddock Paddock;

    /// <summary>The pack — ability and move copy, with the Sim-English behind it.</summary>
    public ContentPack Pack;

    /// <summary>Which saddlecloth this is showing.</summary>
    public int Index;

    /// <summary>Every named spot on the card, by key.</summary>
    public readonly Dictionary<string, Control> Spots = new Dictionary<string, Control>();

    /// <summary>Raised as the card goes, just before it frees itself.</summary>
    public event Action Closed;

    /// <summary>
    /// The one panel that every Build empties and refills; it is also what scales during the
    /// opening animation.
    /// </summary>
    PanelContainer _frame;
    /// <summary>
    /// Set once by Close and never cleared, so a second Close and any later input do nothing while
    /// the fade-out runs.
    /// </summary>
    bool _closing;

    /// <summary>
    /// Numbers on the card are formatted with the invariant culture, so digits and separators look
    /// the same in every locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The report framed into its place, the room behind fading rather than cutting.</summary>
    public override void _Ready()
    {
        // Covering the full rect with a Stop filter means clicks meant for the room underneath are
        // swallowed by the card.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        var shade = CampLayout.Bleed(new ColorRect
        {
            Color = new Color(0.03f, 0.05f, 0.14f, 0.55f), MouseFilter = MouseFilterEnum.Stop,
        });
        // A left press on the shade closes the card. The frame is added after the shade and also
        // stops the mouse, so only clicks outside the frame get here.
        shade.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) Close();
        };
        AddChild(shade);

        // On desktop the frame keeps this fixed 880×608 rectangle; the phone branch below replaces
        // both position and size.
        _frame = new PanelContainer
        {
            Position = new Vector2(200f, 56f), Size = new Vector2(880f, 608f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        if (CareerTheme.Phone)
        {
            // Physical fit: layout impact applies before the screen transition adds its lighter scale.
            var rect = PhoneScreen.SafeRect(this, 6f);
            _frame.Position = rect.Position;
            _frame.Size = rect.Size;
        }
        _frame.AddThemeStyleboxOverride("panel", CareerTheme.Window(22, 14, true));
        AddChild(_frame);
        // The frame's size is already final here, so the pivot worked out after Build sits at the
        // frame's centre.
        Build();

        // The whole control starts at alpha 0, shade included, so the room dims in rather than
        // snapping dark.
        Modulate = new Color(1f, 1f, 1f, 0f);
        _frame.PivotOffset = _frame.Size / 2f;
        _frame.Scale = new Vector2(0.97f, 0.97f);
        // In parallel mode the fade (0.14 s) and the scale (0.16 s) start together. The Back/Out
        // curve carries the scale from 0.97 slightly past 1 before it settles.
        var t = CreateTween().SetParallel();
        t.TweenProperty(this, "modulate:a", 1f, 0.14);
        t.TweenProperty(_frame, "scale", Vector2.One, 0.16).SetTrans(Tween.TransitionType.Back)
            .SetEase(Tween.EaseType.Out);
    }

    /// <summary>Read a different runner without closing and reopening.</summary>
    public void ShowRunner(int index)
    {
        // Build reads Index, so it has to be set first. The rebuild also replaces every entry in
        // Spots.
        Index = index;
        Build();
    }

    /// <summary>◀ ▶ — round the paddock, wrapping at the ends.</summary>
    public void Step(int by)
    {
        // Stepping follows the paddock's list order, not the numeric order of the indices. The
        // double modulo is there because C# % keeps the sign: with 8 runners, at 0 and by −1 gives
        // ((−1 % 8) + 8) % 8 = 7, the last runner. If Index is missing from the list, at is −1, so
        // a step of +1 lands on the first runner.
        var order = Paddock.Runners.Select(r => r.Index).ToList();
        var at = order.IndexOf(Index);
        ShowRunner(order[(((at + by) % order.Count) + order.Count) % order.Count]);
        CampSound.Sfx("Select", 1f, -8f, 0.03);
    }

    /// <summary>Down the same road it came up: fades out, tells the listener, then frees itself.</summary>
    public void Close()
    {
        // Guards against a second fade and a second Closed event when both the shade and the
        // button fire.
        if (_closing) return;
        _closing = true;
        var t = CreateTween();
        t.TweenProperty(this, "modulate:a", 0f, 0.12);
        // The callback runs only after the fade ends. Closed is raised before QueueFree, so
        // listeners still see a live node.
        t.TweenCallback(Callable.From(() => { Closed?.Invoke(); QueueFree(); }));
    }

    /// <summary>◀ ▶ walk the field; the way out (<see cref="Controls.Back"/>) shuts it.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // Once closing has begun, arrow presses can no longer step to another runner during the
        // fade.
        if (_closing) return;
        if (Controls.Back(e)) Close();
        else if (e.IsActionPressed("ui_left")) Step(-1);
        else if (e.IsActionPressed("ui_right")) Step(1);
        else return;
        // Reached only when one of the three actions matched; marking it handled keeps other nodes
        // from reacting to the same press.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Head to shoes: the head strip; stats beside a compare column; the rest in words. On a phone the
    /// body scrolls under the head, so the commands stay in reach.</summary>
    private void Build()
    {
        // The old content is dropped and Spots is cleared, so each key points only at controls
        // from this build.
        foreach (Node child in _frame.GetChildren()) child.QueueFree();
        Spots.Clear();
        // First throws if no runner carries Index, so callers must pass an index that exists in
        // the paddock.
        var r = Paddock.Runners.First(x => x.Index == Index);
        // The player's own runner is the baseline for every comparison below, even on the player's
        // own card.
        var me = Paddock.Racer;
        var root = VBox(12);
        _frame.AddChild(root);
        root.AddChild(Head(r));

        var body = HBox(24);
        body.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        // On a phone, the body sits in a scroller that moves only vertically. Expanding it
        // horizontally makes it fill the scroll width instead of shrinking to fit its content.
        if (CareerTheme.Phone)
        {
            var scroll = new ScrollContainer
            {
                SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                MouseFilter = Control.MouseFilterEnum.Pass,
            };
            root.AddChild(scroll);
            body.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            scroll.AddChild(body);
        }
        else
        {
            root.AddChild(body);
        }
        // The left column holds stats, grades and nature at a minimum of 400 px; the right column
        // takes whatever width is left.
        var left = VBox(8); left.CustomMinimumSize = new Vector2(400f, 0f); body.AddChild(left);
        Stats(left, r, me);
        Aptitude(left, r, me);
        Nature(left, r);

        // A 2 px vertical keyline divides the two columns.
        body.AddChild(new ColorRect
        {
            Color = Hairline, CustomMinimumSize = new Vector2(2f, 0f), MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        var right = VBox(8); right.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; body.AddChild(right);
        Ability(right, r);
        Moves(right, r);
        Skills(right, r);
    }

    /// <summary>Face, name, types and total; the gate, style and favourite; then the ◀ ▶ and close
    /// commands.</summary>
    private Control Head(PaddockRunner r)
    {
        var strip = HBox(16);
        // The first listed type colours the portrait's border, so a species needs at least one
        // type.
        var body = CareerTheme.TypeColor(r.Species.Types[0]);
        var frame = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        frame.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, body, 3, 3, false, 10));
        frame.AddChild(new TextureRect
        {
            Texture = CareerArt.Portrait(r.Species, r.Entry.Shiny), CustomMinimumSize = new Vector2(92f, 92f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        strip.AddChild(frame);

        var column = VBox(2);
        column.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        column.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        strip.AddChild(column);

        var tagRow = HBox(8);
        column.AddChild(tagRow);
        // On the player's own card the tag names it as yours; on any other card it shows the
        // scouting title.
        tagRow.AddChild(CareerTheme.Text(r.Racer ? GameText.Get("paddock.screen.your-pokemon") : GameText.Get("paddock.scout.title"),
            CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Accent)));
        if (r.Entry.Shiny)
            tagRow.AddChild(CareerTheme.Chip(GameText.Get("paddock.scout.shiny"), CareerTheme.Gem, 13, new Color("1f2a44"), 6));

        var name = CareerTheme.Text(CareerSetupText.Name(r.Species).ToUpperInvariant(), CareerTheme.Display, 40);
        CareerTheme.Fit(name, 380f, 40, 24);
        column.AddChild(name);
        var types = HBox(6);
        column.AddChild(types);
        foreach (var type in r.Species.Types)
        {
            var tc = CareerTheme.TypeColor(type);
            types.AddChild(CareerTheme.Chip(GameText.TypeName(type).ToUpperInvariant(),
                CareerTheme.FillFor(tc, CareerTheme.TextOn(tc)), 13, CareerTheme.TextOn(tc), 6));
        }
        // Total and rating both pass through Kilo; hovering the line explains the rating.
        var total = CareerTheme.Text(GameText.Format("paddock.scout.total", new KeywordArgs()
            .Set("total", PaddockText.Kilo(r.Total)).Set("rating", PaddockText.Kilo(r.Rating))), CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        total.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; total.MouseFilter = Control.MouseFilterEnum.Pass;
        types.AddChild(total);
        InfoTips.Attach(total, () => PaddockText.Rating(r.Rating));

        // The assets: gate, running style, favourite — each worth a tap.
        var assets = VBox(6);
        assets.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        strip.AddChild(assets);
        var facts = HBox(8);
        assets.AddChild(facts);
        // The gate chip and its tip both get the field size, so the gate is read in the context of
        // how many runners there are.
        var gate = GateColors.Chip(r.Gate, Paddock.Runners.Count, 34);
        gate.MouseFilter = Control.MouseFilterEnum.Pass;
        facts.AddChild(gate);
        InfoTips.Attach(gate, () => PaddockText.Gate(r.Gate, Paddock.Runners.Count));
        var chip = CareerTheme.Chip(PaddockText.StyleName(r.Entry.Style).ToUpperInvariant(), CareerPaddock.StyleColor(r.Entry.Style), 15, Colors.White, 9);
        chip.MouseFilter = Control.MouseFilterEnum.Pass;
        facts.AddChild(chip);
        // The style tip ends with a different line for your own runner than for a rival.
        InfoTips.Attach(chip, () => Tip.From(CampExplain.Style(Run, r.Entry.Style), r.Racer ? GameText.Get("paddock.scout.style-you") : GameText.Get("paddock.scout.style-rival")));

        var fav = HBox(8);
        fav.MouseFilter = Control.MouseFilterEnum.Pass;
        assets.AddChild(fav);
        // Only favourites ranked 1 to 3 get the mark's colour, made readable. From 4th down the
        // text is plain ink and the icon is muted: a 2nd favourite is coloured, a 4th is not.
        var ink = r.Favourite <= 3 ? CareerTheme.Readable(PaddockText.MarkColor(r.Mark)) : CareerTheme.Ink;
        fav.AddChild(new MarkIcon { Mark = r.Mark, Ink = r.Favourite <= 3 ? ink : CareerTheme.Muted,
            CustomMinimumSize = new Vector2(26f, 26f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        fav.AddChild(CareerTheme.Text(GameText.Format("paddock.favourite.title", new KeywordArgs().Set("place", PaddockText.Ordinal(r.Favourite))).ToUpperInvariant(), CareerTheme.Display, 22, ink));
        InfoTips.Attach(fav, () => PaddockText.Favourite(r.Favourite, Paddock.Runners.Count, r.Racer));

        // The commands: ◀ ▶ round the field, and the way out.
        var nav = VBox(6);
        nav.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        strip.AddChild(nav);
        var steps = HBox(6);
        nav.AddChild(steps);
        // With no focus mode, keyboard focus never lands on these buttons, so arrow presses reach
        // _UnhandledInput instead of being spent on moving focus.
        var prev = new Button
        {
            Text = "◀", CustomMinimumSize = new Vector2(CareerTheme.Tap(48), CareerTheme.Tap(40)),
            FocusMode = Control.FocusModeEnum.None, TooltipText = GameText.Get("paddock.scout.prev"),
        };
        prev.Pressed += () => Step(-1);
        steps.AddChild(prev);
        var next = new Button
        {
            Text = "▶", CustomMinimumSize = new Vector2(CareerTheme.Tap(48), CareerTheme.Tap(40)),
            FocusMode = Control.FocusModeEnum.None, TooltipText = GameText.Get("paddock.scout.next"),
        };
        next.Pressed += () => Step(1);
        steps.AddChild(next);
        // Next and close are stored as spots so other code can find them by key after each build.
        Spots["next"] = next;
        var close = new Button
        {
            Text = GameText.Get("paddock.scout.close"), CustomMinimumSize = new Vector2(102f, CareerTheme.Tap(40)),
            FocusMode = Control.FocusModeEnum.None,
        };
        close.Pressed += Close;
        nav.AddChild(close);
        // All three commands get the same paper-on-slate outline.
        foreach (var button in new[] { prev, next, close })
            CareerPaddock.Outline(button, TalkLook.Paper, TalkLook.Slate, 10, 8f, true);
        Spots["close"] = close;
        return strip;
    }

    /// <summary>The five numbers beside a compare column: the rival's figure, its colour-keyed bar against
    /// yours, and the difference in words — the whole point of scouting, in the place the eye expects it.</summary>
    private void Stats(VBoxContainer into, PaddockRunner r, PaddockRunner me)
    {
        into.AddChild(Section(GameText.Get("paddock.scout.stats"),
            r.Racer ? GameText.Get("paddock.scout.stats-note-you") : GameText.Get("paddock.scout.stats-note-rival")));
        // Exactly five stats are shown, indices 0 to 4, so each entry's Stats needs at least five
        // values.
        for (var i = 0; i < 5; i++)
        {
            // The loop variable is copied here because the tooltip lambda runs later. Capturing i
            // directly would read the final value, 5, from every row.
            var stat = i;
            var value = r.Entry.Stats[i];
            var mine = me.Entry.Stats[i];
            // The bar's scale is the field's highest value for this stat, counting every runner
            // including the one shown.
            var best = Paddock.Runners.Max(x => x.Entry.Stats[stat]);
            var row = HBox(10);
            row.MouseFilter = Control.MouseFilterEnum.Pass;
            into.AddChild(row);
            var chip = CareerTheme.Chip(CareerScreenWords.StatName(i), CareerTheme.StatColors[i], 14, Colors.White, 8);
            chip.CustomMinimumSize = new Vector2(92f, 0f);
            chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(chip);
            var num = CareerTheme.Text(value.ToString(Inv), CareerTheme.Data, 24);
            num.CustomMinimumSize = new Vector2(52f, 0f);
            num.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(num);
            // Mark −1 draws no marker on your own card; on a rival's card your own value is marked
            // on the bar.
            row.AddChild(new CompareBar
            {
                Value = value, Max = best, Mark = r.Racer ? -1 : mine, Fill = CareerTheme.StatColors[i],
                MarkColor = CareerTheme.Accent, CustomMinimumSize = new Vector2(0f, 10f),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            });
            // Positive means the rival is ahead. A rival at 620 against your 580 reads +40 in the
            // bad colour, −30 reads in the good colour, and 0 reads as even. On your own card the
            // word is "best" only when your value equals the field's maximum, and is empty
            // otherwise.
            var diff = value - mine;
            var word = CareerTheme.Text(r.Racer ? (value == best ? GameText.Get("paddock.scout.best") : "")
                : diff == 0 ? GameText.Get("paddock.scout.even") : GameText.Format("paddock.scout.vs-you", new KeywordArgs().Set("diff", CareerTheme.Signed(diff))),
                CareerTheme.LabelSemi, 15, r.Racer ? CareerTheme.GoodText : diff > 0 ? CareerTheme.BadText
                : diff < 0 ? CareerTheme.GoodText : CareerTheme.Muted);
            word.CustomMinimumSize = new Vector2(84f, 0f);
            word.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(word);
            // Passing null on your own card makes the stat tip skip the comparison.
            InfoTips.Attach(row, () => PaddockText.Stat(stat, value, r.Racer ? null : mine));
            // Only the first stat row is kept as the "stat" spot.
            if (i == 0) Spots["stat"] = row;
        }
    }

    /// <summary>The course's terrain and distance against this runner's grades, your own beside each when it is a
    /// rival's card.</summary>
    private void Aptitude(VBoxContainer into, PaddockRunner r, PaddockRunner me)
    {
        var course = Paddock.Course;
        // The course decides which aptitude kind applies, and that kind names the terrain tile and
        // is passed to its tip.
        var kind = CareerField.AptitudeKind(course);
        into.AddChild(Section(GameText.Get("paddock.scout.aptitude")));
        var row = HBox(8);
        into.AddChild(row);
        // The third argument is null on your own card, so the tile shows no "you" grade beside the
        // runner's grade.
        var terrain = Tile(PaddockText.KindWord(kind).ToUpperInvariant(),
            r.Terrain, r.Racer ? (Grade?)null : me.Terrain);
        row.AddChild(terrain);
        InfoTips.Attach(terrain, () => PaddockText.TerrainGrade(Run, r.Terrain, kind));
        var distance = Tile(CareerScreenWords.Distance(course.DistanceClass).ToUpperInvariant(),
            r.Distance, r.Racer ? (Grade?)null : me.Distance);
        row.AddChild(distance);
        InfoTips.Attach(distance, () => PaddockText.DistanceGrade(Run, r.Distance, course.DistanceClass));
        // A closing note whose wording depends on whose card this is.
        into.AddChild(Note(r.Racer ? GameText.Get("paddock.scout.mood-you") : GameText.Get("paddock.scout.mood-rival")));
    }

    /// <summary>The rival's nature tag, kept small under the comparison; nothing at all when there is no tag.</summary>
    private void Nature(VBoxContainer into, PaddockRunner r)
    {
        var tag = CareerPaddock.NatureTag(Paddock, r, 16, Pack.Tuning);
        // With no tag, the section header is skipped too, and "nature" stays absent from Spots
        // because Build cleared it.
        if (tag == null) return;
        into.AddChild(Section(GameText.Get("paddock.scout.nature"),
            r.Racer ? GameText.Get("paddock.scout.nature-you") : GameText.Get("paddock.scout.nature-rival")));
        into.AddChild(tag);
        Spots["nature"] = tag;
    }

    /// <summary>One aptitude tile: the keyword, your own mark where you're comparing, and the mark itself.</summary>
    private PanelContainer Tile(string caption, Grade g, Grade? yours)
    {
        var tile = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Pass, CustomMinimumSize = new Vector2(190f, 0f) };
        tile.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 10, 3));
        var row = HBox(8);
        tile.AddChild(row);
        var label = CareerTheme.Text(caption, CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(label);
        // The grade is only shown on a rival's card, where the caller passes your grade.
        if (yours.HasValue)
        {
            var you = CareerTheme.Text(GameText.Format("paddock.scout.you-grade", new KeywordArgs().Set("grade", yours.Value.ToString())),
                CareerTheme.LabelSemi, 14, CareerTheme.Muted);
            you.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(you);
        }
        // The runner's grade letter comes last, largest, and inked by GradeInk.
        row.AddChild(CareerTheme.Text(g.ToString(), CareerTheme.Display, 30, PaddockText.GradeInk(g)));
        return tile;
    }

    /// <summary>The rival's equipped ability — its name, and what it does under this race's rules.</summary>
    private void Ability(VBoxContainer into, PaddockRunner r)
    {
        // If the entry's ability key matches none of the species' abilities, the first ability is
        // shown instead; that fallback throws when the list is empty.
        var ability = r.Species.Abilities.FirstOrDefault(x => x.Key == r.Entry.Ability) ?? r.Species.Abilities[0];
        into.AddChild(Section(GameText.Get("paddock.scout.ability")));
        var name = CareerTheme.Text(GameText.Name(ability), CareerTheme.Display, 24);
        name.MouseFilter = Control.MouseFilterEnum.Pass;
        into.AddChild(name);
        // The effect text is worked out once, under the race's effective rules, and reused for
        // both the visible paragraph and the tip.
        var effect = RaceAbility.Text(Pack, ability, Paddock.Setup.EffectiveRules,
            CampRacerSheet.AbilityText(ability, Paddock.Setup.EffectiveRules));
        into.AddChild(Wrap(effect, 15, CareerTheme.Ink));
        InfoTips.Attach(name, () => new Tip(GameText.Format("paddock.scout.ability-title", new KeywordArgs().Set("name", GameText.Name(ability))), effect));
        Spots["ability"] = name;
    }

    /// <summary>The rival's moves, and what each one does — shown only where the rules run moves.</summary>
    private void Moves(VBoxContainer into, PaddockRunner r)
    {
        // A null move list counts as empty. Keys missing from the pack turn into nulls, which
        // OfType filters out, so unknown moves are dropped silently.
        var moves = (r.Entry.Moves ?? System.Array.Empty<string>())
            .Select(k => Pack.Moves.FirstOrDefault(m => m.Key == k)).OfType<MoveInfo>().ToList();
        // The whole section is skipped when the rules don't run moves or no move could be
        // resolved.
        if (!Paddock.Setup.EffectiveRules.Moves || moves.Count == 0) return;
        into.AddChild(Section(GameText.Get("paddock.scout.moves")));
        foreach (var m in moves)
        {
            var tile = VBox(0);
            tile.MouseFilter = Control.MouseFilterEnum.Pass;
            into.AddChild(tile);
            var head = HBox(8);
            tile.AddChild(head);
            var tc = CareerTheme.TypeColor(m.Type);
            var type = CareerTheme.Chip(GameText.TypeName(m.Type).ToUpperInvariant(), CareerTheme.FillFor(tc, CareerTheme.TextOn(tc)), 12, CareerTheme.TextOn(tc), 5);
            type.CustomMinimumSize = new Vector2(70f, 0f);
            type.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            head.AddChild(type);
            head.AddChild(CareerTheme.Text(GameText.Name(m), CareerTheme.Label, 16));
            var desc = CareerTheme.Text(PaddockText.Move(m), CareerTheme.LabelSemi, 14, CareerTheme.Muted);
            // Descriptions wrap to at most two lines. The 78 px left margin lines them up under
            // the name: a 70 px type chip plus the 8 px row gap.
            desc.AutowrapMode = TextServer.AutowrapMode.WordSmart; desc.MaxLinesVisible = 2;
            var wrap = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            wrap.AddThemeConstantOverride("margin_left", 78);
            wrap.AddChild(desc);
            tile.AddChild(wrap);
            // A move that shares one of the species' types adds the own-type line to its tip.
            var stab = r.Species.Types.Contains(m.Type);
            InfoTips.Attach(tile, () => new Tip(GameText.Name(m), PaddockText.Move(m) + (stab ? "\n" + GameText.Get("paddock.move.own-type") : "") + "\n" + GameText.Get("paddock.move.type-chart"), tc));
            // TryAdd keeps the first move tile as the "move" spot; later moves leave it unchanged.
            Spots.TryAdd("move", tile);
        }
    }

    /// <summary>Each of the rival's named skills, dimmed where it won't fit this race; gold in its gold, with what
    /// it does and, for an active skill, how ready it is.</summary>
    private void Skills(VBoxContainer into, PaddockRunner r)
    {
        // Without skills in the effective rules, no skills section is drawn at all, not even an
        // empty one.
        if (!Paddock.Setup.EffectiveRules.Skills) return;
        into.AddChild(Section(GameText.Get("paddock.scout.skills"),
            r.Racer ? GameText.Get("paddock.scout.skills-you") : GameText.Get("paddock.scout.skills-rival")));
        // An empty skill list shows a note instead of the chip row and ends the section there.
        if (r.Skills.Count == 0) { into.AddChild(Note(r.Racer ? GameText.Get("paddock.scout.none-you") : GameText.Get("paddock.scout.none-rival"))); return; }
        var row = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("h_separation", 6);
        row.AddThemeConstantOverride("v_separation", 6);
        into.AddChild(row);
        var gold = new Color("ffc83d");
        foreach (var skill in r.Skills)
        {
            // Whether a skill fits depends on the runner's style, the course and this race's
            // weather.
            var fits = SkillTriggers.Fits(skill, r.Entry.Style, Paddock.Course, Paddock.Race.Weather);
            var chip = skill.Tier == "gold"
                ? CareerTheme.Chip(GameText.Name(skill), gold, 15, new Color("1f2a44"), 8)
                : CareerTheme.Chip(GameText.Name(skill), CareerTheme.FrameMid, 15, CareerTheme.Ink, 8);
            // A skill that doesn't fit is dimmed to 72% alpha, not hidden, and its tip adds the
            // no-fit line.
            if (!fits) chip.Modulate = new Color(1f, 1f, 1f, 0.72f);
            chip.MouseFilter = Control.MouseFilterEnum.Pass;
            row.AddChild(chip);
            // The fifth stat feeds ReadyChance, which appears in the tip for active skills;
            // passive skills show the passive label instead.
            var focus = r.Entry.Stats[4];
            InfoTips.Attach(chip, () => new Tip(GameText.Name(skill),
                PaddockText.Skill(skill, Pack) + (fits ? "" : "\n" + GameText.Get("paddock.scout.no-fit")),
                skill.Tier == "gold" ? gold : null,
                skill.Passive ? GameText.Get("paddock.scout.passive") : GameText.Format("paddock.scout.ready", new KeywordArgs().Set("chance", SkillTriggers.ReadyChance(focus).ToString(Inv)))));
            // As with moves, only the first skill chip becomes the "skill" spot.
            Spots.TryAdd("skill", chip);
        }
    }

    /// <summary>The thin keyline that divides comparison pairs and facing pages; backing rather than shadow.</summary>
    private static Color Hairline => CareerTheme.Skin.Light
        ? CareerTheme.FrameMid : CareerTheme.FrameMid.Darkened(0.2f);

    /// <summary>
    /// A section header: the accent title, an optional muted note, then a 2 px keyline that
    /// stretches across the rest of the row.
    /// </summary>
    private static Control Section(string title, string? note = null)
    {
        var row = HBox(10);
        row.AddChild(CareerTheme.Text(title, CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Accent)));
        if (note != null)
        {
            var n = CareerTheme.Text(note, CareerTheme.LabelSemi, 14, CareerTheme.Muted);
            n.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(n);
        }
        row.AddChild(new ColorRect
        {
            Color = Hairline, CustomMinimumSize = new Vector2(0f, 2f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        return row;
    }

    /// <summary>
    /// Notes are the muted, 14-point form of Wrap.
    /// </summary>
    private static Label Note(string text) => Wrap(text, 14, CareerTheme.Muted);

    /// <summary>
    /// Word-smart autowrap lets long copy break between words inside the column's width instead of
    /// widening it.
    /// </summary>
    private static Label Wrap(string text, int size, Color color)
    {
        var l = CareerTheme.Text(text, CareerTheme.LabelSemi, size, color);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart; return l;
    }

    /// <summary>
    /// Layout boxes ignore the mouse, so hovering and clicking fall to the chips, rows and tiles
    /// that set Pass for their tips.
    /// </summary>
    private static VBoxContainer VBox(int sep) { var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore }; box.AddThemeConstantOverride("separation", sep); return box; }
    private static HBoxContainer HBox(int sep) { var box = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore }; box.AddThemeConstantOverride("separation", sep); return box; }
}
