using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The panel that opens when a race run would change a racer's form (PLAN
/// 10.6.3). It has two shapes:
///
///   turn     a level-up change reached partway through a run: OFFERED, so
///            EVOLVE IS THE DEFAULT and cancelling is the way out.
///   stone    a stone used from the state screen (15.4): "Evolve now" spends
///            it, and "Not now" keeps it in the bag.
///
/// "Cancelling" means turning the form change down, which can be done in
/// three ways: the Everstone, "press B" on this panel, and the cancel card.
/// One panel, the same two form cards. After the answer the title and the
/// text underneath are rewritten in place to say what was decided, and the
/// panel closes on its own a moment later.
/// </summary>
public partial class CareerEvolutionPanel : CareerMoment
{
    /// <summary>Fires once with the answer: true for the cancel routes,
    /// false for evolving.</summary>
    public event System.Action<bool> Decided;

    public EvolutionOffer Offer;
    public StoneOffer Use;

    private CareerCard _stay;
    private CareerCard _evolve;
    private CareerCard _everstone;
    private Label _title;
    private Label _sub;
    private double _closeIn = -1;

    /// <summary>Null while the player has not answered; true after
    /// "Cancel evolution" or "Everstone", false after "Evolve now".</summary>
    public bool? Cancelled { get; private set; }

    /// <summary>True when the cancel came from the Everstone rather than
    /// from "Cancel evolution".</summary>
    public bool HeldEverstone { get; private set; }

    /// <summary>
    /// The stone panel builds its offer from the stone's own numbers. Offer.Item is taken from the
    /// stone, so Stone and the item icon follow from it.
    /// </summary>
    public static CareerEvolutionPanel ForStone(CareerRun run, StoneOffer stone,
        bool interactive) => new()
    {
        Run = run, Use = stone, Interactive = interactive,
        Offer = new EvolutionOffer(run.State.Turn - 1, stone.From, stone.FromName,
            stone.To, stone.ToName, run.State.Level, stone.Name, stone.Caps,
            stone.Growth, stone.CapsNow, stone.GrowthNow, stone.Use, stone.Jump,
            stone.Item, null),
    };

    /// <summary>
    /// The reason text is read as a stone name only when the offer carries an item.
    /// </summary>
    private string Stone => Offer.Item == null ? null : Offer.Why;

    /// <summary>A species' name, from the run's own pack, so a mod's name
    /// shows where a mod is loaded (34.2).</summary>
    private string Sp(string key) => GameText.SpeciesName(Run.Pack, key);

    // The level-up jump only. Null when there is none, which hides the column.
    private StatBlock Jump => Offer.Jump is { } j && Total(j) > 0 ? j : null;

    /// <summary>
    /// The window widens with the jump column because each form card grows from 370 to 410.
    /// </summary>
    protected override float Width => Wide(Jump == null ? 900 : 960);

    protected override void Build(VBoxContainer col)
    {
        // A stone panel names the stone in its title; a turn panel names the
        // racer only.
        string title = Use != null
            ? GameText.Format("evolution.title.use", CareerTheme.Args(("stone", Use.Name), ("racer", Sp(Use.From)))).ToUpperInvariant()
            : GameText.Format("evolution.title.turn", CareerTheme.Args(("racer", Sp(Offer.From)))).ToUpperInvariant();
        _title = CareerTheme.Text(title, CareerTheme.Display, 38);
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        CareerTheme.Fit(_title, Width - 60, 38, 24);
        col.AddChild(_title);

        // The condition that was met is the reason this panel exists. The
        // bonus line (18.9.11) comes after it, and the way out last.
        var lines = new List<string>();
        // The bonus sentence exists only when there is a jump. Both branches below place it
        // between the reason and the way out.
        string bonus = Jump is { } j
            ? GameText.Format("evolution.jump", CareerTheme.Args(("total", CareerTheme.Signed(Total(j))))) : null;
        if (Use != null)
        {
            lines.Add(GameText.Format("evolution.sub.use", CareerTheme.Args(("racer", Sp(Offer.From)), ("to", Sp(Offer.To)))));
            if (bonus != null) lines.Add(bonus);
            lines.Add(GameText.Get("evolution.sub.use-keep"));
        }
        else
        {
            // The plain level wording is used only when the reason is exactly the level text for
            // this level. Any other condition is shown next to the level.
            lines.Add(Stone != null
                ? GameText.Format("evolution.why.stone", CareerTheme.Args(("stone", Stone)))
                : Offer.Why == EvolutionCondition.LevelText(Offer.Level)
                    ? GameText.Format("evolution.why.level", CareerTheme.Args(("level", Offer.Level.ToString())))
                    : GameText.Format("evolution.why.other", CareerTheme.Args(("level", Offer.Level.ToString()), ("why", Offer.Why))));
            if (bonus != null) lines.Add(bonus);
            lines.Add(Stone != null
                ? GameText.Format("evolution.cancel-stone", CareerTheme.Args(("racer", Sp(Offer.From))))
                : GameText.Format("evolution.cancel", CareerTheme.Args(("racer", Sp(Offer.From)))));
        }

        _sub = CareerTheme.Text(string.Join(" ", lines), CareerTheme.LabelSemi, 18, CareerTheme.Muted);
        _sub.HorizontalAlignment = HorizontalAlignment.Center;
        _sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // With an item, the sentence gets a fixed minimum width. This lets it wrap beside the
        // 34-pixel icon instead of collapsing.
        if (Offer.Item != null)
        {
            // The item goes in next to the sentence, not in a card of its
            // own.
            var with = Box(true, 10);
            with.Alignment = BoxContainer.AlignmentMode.Center;
            col.AddChild(with);
            with.AddChild(new CareerItemIcon
            {
                Item = Offer.Item, Kind = "stone",
                CustomMinimumSize = new Vector2(34, 34),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            });
            _sub.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            _sub.CustomMinimumSize = new Vector2(Width - 140, 0);
            with.AddChild(_sub);
        }
        else col.AddChild(_sub);

        // Two cards side by side: the racer AS IT IS and AS IT WOULD BE,
        // with an arrow in the gap between them.
        var pair = Box(true, 16);
        pair.Alignment = BoxContainer.AlignmentMode.Center;
        col.AddChild(pair);

        var from = Run.Pack.GetSpecies(Offer.From);
        var to = Run.Pack.GetSpecies(Offer.To);

        int[] now = Run.State.Stats.ToArray();
        // A stone panel has not taken the level-up jump yet, so evolving adds
        // it; a level panel already has it, so staying takes it back.
        int[] stay = Use != null ? now : now.Select((v, i) => Math.Max(0, v - (Jump?[i] ?? 0))).ToArray();
        // A stone panel adds the jump only on the evolve side, so its stay side shows the current
        // stats unchanged.
        int[] go = Use != null ? now.Select((v, i) => v + (Jump?[i] ?? 0)).ToArray() : now;
        // The stay card gets no other caps to compare against, so its caps are drawn in plain ink.
        // The evolve card compares against the stay caps.
        _stay = FormCard(from, GameText.Get("evolution.stay"), stay, Offer.CapsIfCancelled,
            Offer.GrowthIfCancelled, null, false,
            Use != null ? GameText.Get("evolution.not-now") : GameText.Get("evolution.cancel-button"), "B");
        pair.AddChild(_stay);

        var gap = CareerTheme.Text("▶", CareerTheme.Label, 34, CareerTheme.Readable(CareerTheme.Accent));
        gap.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        pair.AddChild(gap);

        _evolve = FormCard(to, GameText.Get("evolution.evolve"), go, Offer.Caps, Offer.Growth,
            Offer.CapsIfCancelled, true, GameText.Get("evolution.evolve"), "ENTER");
        pair.AddChild(_evolve);

        // Both cards route through Pick, so a click after the answer closes the panel instead of
        // answering again.
        _stay.Chosen += () => Pick(cancel: true);
        _evolve.Chosen += () => Pick(cancel: false);
        // Hover lighting stops once answered, so moving the mouse cannot relight a card that was
        // dimmed.
        _stay.Hovered += on => { if (Interactive && !Cancelled.HasValue) Light(on ? true : null); };
        _evolve.Hovered += on => { if (Interactive && !Cancelled.HasValue) Light(on ? false : null); };

        if (Offer.Everstone != null)
        {
            // The third route, in a card of its own: the Everstone, with the
            // item beside its button. It answers to clicks, hover and the E
            // key like the two form cards.
            _everstone = new CareerCard { CustomMinimumSize = new Vector2(0, CareerTheme.Tap(0)) };
            var holdPad = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            foreach (var (side, px) in new[] { ("left", 18), ("right", 18), ("top", 8), ("bottom", 8) })
                holdPad.AddThemeConstantOverride($"margin_{side}", px);
            _everstone.AddChild(holdPad);
            var hold = Box(true, 12);
            holdPad.AddChild(hold);
            hold.AddChild(new CareerItemIcon
            {
                Item = "everstone", Kind = "everstone",
                CustomMinimumSize = new Vector2(34, 34),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            });
            var holdText = Box(false, 0);
            holdText.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            holdText.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            hold.AddChild(holdText);
            holdText.AddChild(CareerTheme.Text(
                GameText.Get("evolution.everstone.or"), CareerTheme.Label, 17));
            var note = CareerTheme.Text(
                GameText.Format("evolution.everstone.note", CareerTheme.Args(("racer", Sp(Offer.From)))),
                CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            holdText.AddChild(note);
            var holdButton = CareerTheme.Chip(GameText.Get("evolution.everstone.button"),
                CareerTheme.FrameMid, 18, CareerTheme.Ink, 16);
            holdButton.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            holdButton.CustomMinimumSize = new Vector2(0, 40);
            hold.AddChild(holdButton);
            var holdKey = CareerTheme.Text("E", CareerTheme.Label, 14, CareerTheme.Muted);
            holdKey.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            hold.AddChild(holdKey);
            col.AddChild(_everstone);
            _everstone.Chosen += () =>
            {
                if (!Interactive) return;
                // After the answer, the Everstone card closes the panel like the form cards do.
                if (Cancelled.HasValue) Close();
                else Decide(cancel: true, everstone: true);
            };
            _everstone.Hovered += on =>
            {
                // Hovering the Everstone card lights it together with the cancel card, since both
                // mean turning the change down.
                if (Interactive && !Cancelled.HasValue) Light(on ? true : null, on);
            };
        }
    }

    /// <summary>One form's card: a portrait, what kind it is, and the three
    /// numbers of the dialog's table. `button` is what the card says when it
    /// is the one to press; `key` is the shortcut drawn beside it.</summary>
    private CareerCard FormCard(Species s, string caption, IReadOnlyList<int> stats,
        IReadOnlyList<int> caps, IReadOnlyList<int> growth,
        IReadOnlyList<int> capsOther, bool evolves, string button, string key)
    {
        // The dialog's table is Statistic · Jump · Fitness cap · Future growth
        // (18.4.4): the jump column shows only when there is a level-up jump,
        // so the shape goes with the jump.
        var jump = Jump;
        var card = new CareerCard { CustomMinimumSize = new Vector2(jump == null ? 370 : 410, 0) };
        var pad = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        foreach (var (side, px) in new[] { ("left", 18), ("right", 18), ("top", 12), ("bottom", 14) })
            pad.AddThemeConstantOverride($"margin_{side}", px);
        card.AddChild(pad);
        var col = Box(false, 6);
        pad.AddChild(col);

        var head = Box(true, 14);
        col.AddChild(head);
        head.AddChild(Portrait(CareerArt.Portrait(s, Run.Start.Shiny), CareerTheme.TypeColor(s.Types[0]), 88));
        var meta = Box(false, 2);
        meta.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        head.AddChild(meta);
        meta.AddChild(CareerTheme.Text(caption, CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Accent)));
        meta.AddChild(CareerTheme.Text(GameText.Name(s).ToUpperInvariant(), CareerTheme.Display, 28));
        var types = Box(true, 4);
        foreach (var tp in s.Types)
        {
            var c = CareerTheme.TypeColor(tp);
            types.AddChild(CareerTheme.Chip(GameText.TypeName(tp).ToUpperInvariant(), c, 13,
                CareerTheme.TextOn(c), 6));
        }
        meta.AddChild(types);

        // The three numbers the dialog's table has (18.4.4), with a Jump column
        // where the level-up boost is aimed. A grid's columns are fixed at
        // creation, so the shape goes with it.
        bool none = !evolves && Use != null;
        var jumpMod = none ? CareerTheme.Muted
            : evolves ? CareerTheme.GoodText : CareerTheme.BadText;
        // The grid needs one column per header entry: four without a jump and five with one.
        var grid = new GridContainer { Columns = jump == null ? 4 : 5, MouseFilter = Control.MouseFilterEnum.Ignore };
        Label Cell(string text, Font font, int size, Color color, int width)
        {
            var l = CareerTheme.Text(text, font, size, color);
            l.HorizontalAlignment = HorizontalAlignment.Right;
            l.CustomMinimumSize = new Vector2(width, 0);
            grid.AddChild(l);
            return l;
        }
        // The same jump reads as a gain on the evolve card and as a loss on the stay card. For
        // example, a jump of 6 shows as Signed(6) on one and Signed(-6) on the other.
        string JumpText(int j) => j == 0 || none ? "0" : CareerTheme.Signed(evolves ? j : -j);
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 2);
        col.AddChild(grid);
        string[] header = { "", GameText.Get("evolution.col.stat"),
            GameText.Get("evolution.col.cap"), GameText.Get("evolution.col.growth") };
        if (jump != null)
            header = new[] { "", GameText.Get("evolution.col.stat"),
                GameText.Get("evolution.col.jump"), GameText.Get("evolution.col.cap"), GameText.Get("evolution.col.growth") };
        foreach (string h in header) Cell(h, CareerTheme.Label, 14, CareerTheme.Muted, 0);
        // Exactly five stat rows are drawn, so the stats, caps, growth and jump arrays must each
        // hold at least five values.
        for (int i = 0; i < 5; i++)
        {
            Cell(CareerTheme.StatNames[i], CareerTheme.Label, 17,
                CareerTheme.Readable(CareerTheme.StatColors[i]), 92).HorizontalAlignment =
                HorizontalAlignment.Left;
            Cell(stats[i].ToString(), CareerTheme.Data, 21, CareerTheme.Ink, 52);
            if (jump != null) Cell(JumpText(jump[i]), CareerTheme.Data, 21,
                jump[i] == 0 || none ? CareerTheme.Muted : jumpMod, 52);
            // Each cap is green when it beats the other form's cap, red when it is lower, and
            // plain when equal.
            var cap = capsOther == null || caps[i] == capsOther[i] ? CareerTheme.Ink
                : caps[i] > capsOther[i] ? CareerTheme.GoodText : CareerTheme.BadText;
            Cell(caps[i].ToString(), CareerTheme.DataMedium, 18, cap, 56);
            // Growth is drawn as a signed percentage, with zero shown as a muted "0%".
            Cell(growth[i] == 0 ? "0%" : CareerTheme.Signed(growth[i]) + "%", CareerTheme.DataMedium, 18,
                growth[i] > 0 ? CareerTheme.GoodText : growth[i] < 0 ? CareerTheme.BadText : CareerTheme.Muted, 64);
        }
        // The total row fills all five columns so the grid stays aligned. Its cap and growth cells
        // are left blank.
        if (jump != null)
        {
            var tj = jump;
            Label[] bottom =
            {
                Cell(GameText.Get("evolution.col.total"), CareerTheme.Label, 15, CareerTheme.Muted, 0),
                Cell(stats.Sum().ToString(), CareerTheme.Data, 21, CareerTheme.Ink, 0),
                Cell(JumpText(Total(tj)), CareerTheme.Data, 21, jumpMod, 0),
                Cell("", CareerTheme.Label, 14, CareerTheme.Muted, 0),
                Cell("", CareerTheme.Label, 14, CareerTheme.Muted, 0),
            };
            bottom[0].HorizontalAlignment = HorizontalAlignment.Left;
            foreach (var b in bottom)
            {
                // A taller, bottom-aligned total row sets it apart from the stat rows without a
                // separate divider.
                b.CustomMinimumSize = new Vector2(b.CustomMinimumSize.X, 36);
                b.VerticalAlignment = VerticalAlignment.Bottom;
            }
        }

        var foot = Box(true, 10);
        col.AddChild(foot);
        var answer = CareerTheme.Chip(button, evolves ? CareerTheme.Accent : CareerTheme.FrameMid,
            20, evolves ? CareerTheme.OnAccent : CareerTheme.Ink, 18);
        answer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        answer.CustomMinimumSize = new Vector2(0, 44);
        foot.AddChild(answer);
        var hint = CareerTheme.Text(key, CareerTheme.Label, 14, CareerTheme.Muted);
        hint.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        foot.AddChild(hint);
        return card;
    }

    private void Pick(bool cancel)
    {
        if (!Interactive) return;
        if (Cancelled.HasValue) { Close(); return; }
        Decide(cancel);
    }

    /// <summary>Lights the card that the given answer would pick.</summary>
    /// <param name="cancel">Null for neither (hover off); true lights the
    /// cancel card, and the Everstone card too when
    /// <paramref name="everstone"/> is set.</param>
    public void Light(bool? cancel, bool everstone = false)
    {
        // Only an explicit true lights the stay card. Null cools it.
        _stay.Hot = cancel == true;
        // cancel == false, not "not true": null (neither) cools both.
        _evolve.Hot = cancel == false;
        // The Everstone card lights only together with a cancel, and only when asked to.
        if (_everstone != null) _everstone.Hot = cancel == true && everstone;
    }

    /// <param name="cancel">True for either cancel route (Everstone turning
    /// the level-up change DOWN, or B), false for "Evolve now".</param>
    /// <param name="everstone">Only with <paramref name="cancel"/>: that it
    /// was the Everstone the player spent (18.9.11).</param>
    public void Decide(bool cancel, bool everstone = false)
    {
        // Once answered, later calls do nothing. This keeps the run from being changed twice and
        // keeps Decided from firing more than once.
        if (Cancelled.HasValue) return;
        // The Everstone flag survives only on a cancel and only when the offer carries an
        // Everstone. A stray true from a key or a caller cannot record an Everstone that was never
        // offered.
        everstone &= cancel && Offer.Everstone != null;
        // On a stone panel a cancel touches the run not at all. Only a turn panel reports a cancel
        // or an Everstone to the run.
        if (Use != null)
        {   // Cancelling keeps the stone in the bag (25.3); only evolving
            // spends it.
            if (!cancel) Run.UseStone(Use.Item);
        }
        else if (everstone) Run.HoldEverstone();
        else if (cancel) Run.CancelEvolution();

        // Cancelled is set only after the run has been updated. Hover and key handlers check it,
        // so from here on they treat the panel as answered.
        Cancelled = cancel;
        HeldEverstone = everstone;
        Light(cancel, everstone);
        (cancel ? _evolve : _stay).Modulate = new Color(1, 1, 1, 0.35f);
        // The Everstone card stays bright only when it was the route taken. A plain cancel dims it
        // too.
        if (_everstone != null && !everstone) _everstone.Modulate = new Color(1, 1, 1, 0.35f);

        // Title priority is Everstone first, then a kept stone, then a plain cancel, then
        // evolving. An Everstone cancel therefore never shows the generic cancel title.
        _title.Text = (everstone
            ? GameText.Format("evolution.title.everstone", CareerTheme.Args(("racer", Sp(Offer.From))))
            : cancel && Use != null ? GameText.Format("evolution.title.stone-stays", CareerTheme.Args(("stone", Use.Name)))
            : cancel ? GameText.Format("evolution.title.stopped", CareerTheme.Args(("racer", Sp(Offer.From))))
            : GameText.Format("evolution.title.evolved", CareerTheme.Args(("racer", Sp(Offer.From)), ("to", Sp(Offer.To)))))
            .ToUpperInvariant();
        CareerTheme.Fit(_title, Width - 60, 38, 24);

        var done = new List<string>();
        string total = Jump is { } j ? CareerTheme.Signed(Total(j)) : "";
        // A cancelled stone panel gets a single sentence. The jump and "again" lines apply only to
        // level-up offers.
        if (Use != null && cancel)
            done.Add(GameText.Format("evolution.done.use-cancel", CareerTheme.Args(("racer", Sp(Offer.From)), ("stone", Use.Name))));
        else
        {
            // The bonus line says what was decided, not just what was offered
            // (18.9.11).
            done.Add(cancel
                ? Jump == null ? GameText.Format("evolution.done.cancel", CareerTheme.Args(("racer", Sp(Offer.From))))
                    : GameText.Format("evolution.done.cancel-jump", CareerTheme.Args(("racer", Sp(Offer.From)), ("total", total)))
                : Jump == null ? GameText.Format("evolution.done.evolve", CareerTheme.Args(("to", Sp(Offer.To))))
                    : GameText.Format("evolution.done.evolve-jump", CareerTheme.Args(("to", Sp(Offer.To)), ("total", total))));
            // Stone is non-null only when the offer has an item. On a cancel the stone is reported
            // as given back; on evolving it is reported as used.
            if (Stone != null)
                done.Add(cancel
                    ? GameText.Format("evolution.done.stone-back", CareerTheme.Args(("stone", Stone)))
                    : GameText.Format("evolution.done.stone-used", CareerTheme.Args(("stone", Stone))));
            if (cancel)
                done.Add(everstone ? GameText.Get("evolution.done.again-everstone") : GameText.Get("evolution.done.again"));
        }
        _sub.Text = string.Join(" ", done);

        // Listeners hear the answer only after the run and the text have been updated.
        Decided?.Invoke(cancel);
        // The panel closes itself 1.4 seconds after the answer, unless a press closes it sooner.
        _closeIn = 1.4;
    }

    public override void _Process(double delta)
    {
        // A negative countdown means no answer has been given yet. A panel that is not interactive
        // never counts down, so it stays open for whoever owns it.
        if (_closeIn < 0 || !Interactive) return;
        _closeIn -= delta;
        if (_closeIn <= 0) Close();
    }

    public override void _GuiInput(InputEvent e)
    {
        // Before an answer, clicks on the panel background do nothing. Only the cards can answer.
        if (!Interactive || Cancelled == null) return;
        if (e is InputEventMouseButton b && b.Pressed) Close();
    }

    // Back picks "Cancel evolution" and accept picks "Evolve now", even
    // sitting on a card: the shortcut labels beside the buttons say so, and
    // either route ends the moment, so taking its input as it opens is safe
    // where a dismissing screen is not (34.1.3). E is the Everstone, when
    // there is one. Once answered, any press closes the panel.
    public override void _UnhandledInput(InputEvent e)
    {
        // Key repeats are excluded, so holding a key down cannot answer and then immediately
        // close.
        bool press = e is InputEventKey k && k.Pressed && !k.Echo
            || e is InputEventJoypadButton jb && jb.Pressed;
        if (!Interactive || !press) return;
        // After the answer, any key or pad press is consumed and closes the panel. It does not
        // reach the screen underneath.
        if (Cancelled.HasValue) { GetViewport().SetInputAsHandled(); Close(); return; }
        // The B key is checked alongside the back binding, so the "B" hint beside the cancel card
        // works even if back is bound elsewhere.
        if (Controls.Back(e) || e is InputEventKey { Keycode: Key.B })
        {
            GetViewport().SetInputAsHandled();
            Decide(cancel: true);
        }
        else if (e is InputEventKey { Keycode: Key.E } && Offer.Everstone != null)
        {
            GetViewport().SetInputAsHandled();
            Decide(cancel: true, everstone: true);
        }
        else if (Controls.Accept(e))
        {
            GetViewport().SetInputAsHandled();
            Decide(cancel: false);
        }
    }
}
