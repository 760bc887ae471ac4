using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game;

// The egg box is full: the player picks from the eggs in the box, or none, before
// going on. Escape, Accept and the done button all close the panel and report the
// current pick.
//
// The row shows every carriable egg, newest first; the oldest one is marked as
// the one that leaves, so the player sees what they are giving up.
public partial class CareerEggBoxPanel : ColorRect
{
    public event Action<int> Picked;

    public ContentPack Pack;
    public CareerContent Content;
    public CareerCollection Collection;

    // 0 stands for the "none" card.
    public int Chosen;

    private readonly List<(CareerCard Card, int Egg)> _cards = new();
    private Control _leaves;
    private bool _closing;

    // The card shown for an egg id.
    public Control CardFor(int id) => _cards.FirstOrDefault(c => c.Egg == id).Card;
    public Control DoneButton { get; private set; }

    /// <summary>
    /// Floored at 1, so the count chip and the full-box check never work against a zero or negative
    /// box size.
    /// </summary>
    private int Box => Math.Max(1, Content.HaulRules.Eggs.Box);

    private static Color Gold => CareerEggLook.Hatched;

    public override void _Ready()
    {
        // The dimming is lighter on a light skin.
        Color = new Color(0f, 0f, 0f, CareerTheme.Skin.Light ? 0.30f : 0.55f);
        // Stop keeps clicks from reaching the screen underneath while the box is open.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var win = new PanelContainer
        {
            CustomMinimumSize = new Vector2(860, 0),
        };
        win.AddThemeStyleboxOverride("panel", CareerTheme.Window(26, 18));
        center.AddChild(win);

        var pad = CareerSetupScreen.VBox(14);
        win.AddChild(pad);

        // Heading: the icon, the title with the count, what it means.
        var head = CareerSetupScreen.HBox(12);
        pad.AddChild(head);
        head.AddChild(new CareerEggIcon { Look = CareerEggLook.Gold, CustomMinimumSize = new Vector2(38, 46), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        var copy = CareerSetupScreen.VBox(0);
        copy.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(copy);
        var titleRow = CareerSetupScreen.HBox(10);
        copy.AddChild(titleRow);
        titleRow.AddChild(CareerTheme.Text(GameText.Get("eggbox.title"), CareerTheme.Display, 32));
        // Gold panel with the matching ink for contrast.
        var count = CareerTheme.Chip(
            GameText.Format("eggbox.count", CareerTheme.Args(("n", N(Collection.Eggs.Count)), ("max", N(Box)))),
            Gold, 14, CareerTheme.TextOn(Gold), 8);
        count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        titleRow.AddChild(count);
        copy.AddChild(CareerTheme.Text(GameText.Format("eggbox.sub", Content.HaulRules.Eggs.Sessions),
            CareerTheme.LabelSemi, 16, CareerTheme.Muted));

        // Carriable is reversed so index 0 is the newest egg. The card order built below is also
        // the order that left and right arrow moves follow.
        var eggs = Collection.Carriable(Pack).AsEnumerable().Reverse().ToList();

        var row = CareerSetupScreen.HBox(12);
        pad.AddChild(row);
        for (var i = 0; i < eggs.Count; i++)
        {
            // The oldest flag needs more than one egg, so a lone egg is marked newest and never
            // marked as the one that leaves.
            row.AddChild(Card(eggs[i], i == 0, i == eggs.Count - 1 && eggs.Count > 1));
        }
        // The none card is added last, so it is always the rightmost stop for arrow keys.
        row.AddChild(NoneCard(eggs.Count));

        pad.AddChild(Line(GameText.Format("eggbox.rule", Box)));

        var foot = CareerSetupScreen.HBox(12);
        pad.AddChild(foot);
        foot.AddChild(CareerSetupScreen.Spacer());
        var done = CareerSetupScreen.MakeButton(GameText.Get("lure.done"), main: true, fontSize: 24);
        done.CustomMinimumSize = new Vector2(220, CareerTheme.Tap(64));
        done.TooltipText = GameText.Get("eggbox.done-tip");
        done.Pressed += Close;
        foot.AddChild(done);
        DoneButton = done;

        Restyle();

        // The pivot follows the size so the scale tween grows from the middle. The size is not
        // known yet in _Ready, hence the hook.
        win.Resized += () => win.PivotOffset = win.Size / 2f;
        win.Scale = new Vector2(0.94f, 0.94f);
        win.Modulate = new Color(1, 1, 1, 0);
        var enter = win.CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Back);
        enter.TweenProperty(win, "scale", Vector2.One, 0.30);
        enter.TweenProperty(win, "modulate:a", 1.0f, 0.18);
    }

    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    private static Label Line(string text, Color? color = null)
    {
        var l = CareerTheme.Text(text, CareerTheme.LabelSemi, 16, color ?? CareerTheme.Muted);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.CustomMinimumSize = new Vector2(800, 0);
        return l;
    }

    // Centered under a column: a label starts from the column's left edge if
    // nobody says where the text goes.
    private static Label Centered(Label l)
    {
        l.HorizontalAlignment = HorizontalAlignment.Center;
        return l;
    }

    private CareerCard Card(CareerEgg egg, bool newest, bool oldest)
    {
        // Egg cards expand to share the row, while the none card stays at its own width.
        var card = new CareerCard { SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(180, 0) };
        var slot = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        foreach (var side in new[] { "left", "right", "top", "bottom" })
        {
            slot.AddThemeConstantOverride("margin_" + side, 10);
        }
        card.AddChild(slot);

        var col = CareerSetupScreen.VBox(4);
        slot.AddChild(col);

        // The newest egg wears a badge rather than standing out by colour alone.
        // The badge row has a fixed height: a missing badge must not shift the egg up.
        var badgeRow = CareerSetupScreen.HBox(0);
        badgeRow.Alignment = BoxContainer.AlignmentMode.Center;
        // This fixed height is what keeps egg art level across cards with and without the badge.
        badgeRow.CustomMinimumSize = new Vector2(0, 22);
        col.AddChild(badgeRow);
        if (newest)
        {
            badgeRow.AddChild(CareerTheme.Chip(GameText.Get("eggbox.newest"), Gold, 12, CareerTheme.TextOn(Gold), 6));
        }

        var art = CareerSetupScreen.HBox(0);
        art.Alignment = BoxContainer.AlignmentMode.Center;
        col.AddChild(art);
        art.AddChild(new CareerEggIcon
        {
            Look = CareerEggLook.Of(Pack, egg.Species),
            CustomMinimumSize = new Vector2(52, 62),
        });

        var speciesName = GameText.SpeciesName(Pack, egg.Species);
        // Clipped and fitted to the column, so a long name cannot run past the card's edge.
        var name = Centered(CareerTheme.Text(speciesName.ToUpperInvariant(), CareerTheme.Display, 22));
        name.ClipText = true;
        col.AddChild(name);
        // Resizes too: cards are laid out as the screen is, so a first measure taken
        // in _Ready would predate them.
        col.Resized += () => CareerTheme.Fit(name, col.Size.X - 2f, 22, 15);

        if (egg.Parent is not null)
        {
            col.AddChild(Centered(CareerTheme.Text(GameText.Format("egg.hatch.from", CareerTheme.Args(
                ("parent", GameText.SpeciesName(Pack, egg.Parent).ToUpperInvariant()))),
                CareerTheme.Label, 14, CareerTheme.Readable(Gold))));
        }

        // The skill this egg carries, if any.
        var skill = egg.Skill is not null && Pack.Skills.TryGetValue(egg.Skill, out var skillInfo)
            ? GameText.Name(skillInfo) : null;
        var detail = Centered(CareerTheme.Text(
            skill is not null ? GameText.Format("egg.card.carries", CareerTheme.Args(("skill", skill))) : GameText.Get("egg.card.no-skill"),
            CareerTheme.LabelSemi, 15, CareerTheme.Muted));
        detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        detail.CustomMinimumSize = new Vector2(150, 0);
        col.AddChild(detail);

        // What this one would pass on, in chips, so the decision is made knowing
        // what is actually in this egg.
        var chips = CareerEggLook.InheritChips(Content, egg);
        if (chips is not null)
        {
            chips.Alignment = FlowContainer.AlignmentMode.Center;
            col.AddChild(chips);
        }

        // Marks the oldest egg as the one that leaves, only when the box is full.
        if (oldest && Collection.Eggs.Count >= Box)
        {
            var leaves = Centered(CareerTheme.Text(GameText.Get("eggbox.leaves"), CareerTheme.Label, 13, CareerTheme.Readable(CareerTheme.Warn)));
            leaves.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            leaves.CustomMinimumSize = new Vector2(150, 0);
            col.AddChild(leaves);
            _leaves = leaves;
        }

        card.TooltipText = GameText.Format(
            skill is not null ? "eggbox.card.tip-hint" : "eggbox.card.tip",
            Content.HaulRules.Eggs.Sessions, CareerTheme.Args(("name", speciesName), ("skill", skill ?? "")));
        // The chips above show what it carries; say what it does to the offspring too.
        if (egg.Inherits)
        {
            card.TooltipText += " " + GameText.Format("egg.tip.inherits",
                CareerTheme.Args(("what", string.Join(", ", TorsaTec.Career.EggInheritance.Words(egg, Content, Pack)))));
        }
        card.Chosen += () => Choose(egg.Id);
        // Entries are added in row order; Restyle and the arrow keys both walk this list.
        _cards.Add((card, egg.Id));
        return card;
    }

    private CareerCard NoneCard(int eggs)
    {
        var card = new CareerCard { SizeFlagsHorizontal = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(150, 0) };
        var slot = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        foreach (var side in new[] { "left", "right", "top", "bottom" })
        {
            slot.AddThemeConstantOverride("margin_" + side, 10);
        }
        card.AddChild(slot);

        var col = CareerSetupScreen.VBox(4);
        col.Alignment = BoxContainer.AlignmentMode.Center;
        slot.AddChild(col);
        col.AddChild(Centered(CareerTheme.Text(GameText.Get("eggbox.none.title"), CareerTheme.Display, 22)));
        col.AddChild(Centered(CareerTheme.Text(
            GameText.Get(eggs == 1 ? "eggbox.none.keep-one" : "eggbox.none.keep"),
            CareerTheme.Label, 14, CareerTheme.Muted)));

        card.TooltipText = GameText.Get("eggbox.none.tip");
        card.Chosen += () => Choose(0);
        // Id 0 is the none card's entry, matching what Chosen uses for none.
        _cards.Add((card, 0));
        return card;
    }

    private void Choose(int id)
    {
        // Picking the card that is already chosen plays no sound and skips the restyle.
        if (id == Chosen) { return; }
        Chosen = id;
        CampSound.Sfx("Confirm", 1f, 0f, 0.03);
        Restyle();
    }

    private void Restyle()
    {
        foreach (var (card, id) in _cards)
        {
            var on = id == Chosen;
            // Only the chosen card gets the gold fill and border; every other card falls back to
            // the inset look.
            card.AddThemeStyleboxOverride("panel", CareerTheme.Box(
                on ? new Color(Gold, CareerTheme.Skin.Light ? 0.18f : 0.22f) : CareerTheme.Inset,
                on ? Gold : null, 0, 0, false, CareerTheme.Skin.Radius));
        }

        // The "leaves" note shows only while the none card is picked.
        if (_leaves is not null)
        {
            // Transparent rather than hidden, so the note keeps its space and the card height does
            // not jump as the pick changes.
            _leaves.Modulate = Chosen == 0 ? Colors.White : Colors.Transparent;
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (Controls.Back(e) || Controls.Accept(e))
        {
            // The event is marked handled before closing, so nothing below this modal acts on the
            // same Escape or Accept.
            GetViewport().SetInputAsHandled();
            Close();
            return;
        }

        var step = e.IsActionPressed("ui_left") ? -1 : e.IsActionPressed("ui_right") ? 1 : 0;
        if (step == 0 || _cards.Count == 0) { return; }

        GetViewport().SetInputAsHandled();
        // FindIndex gives -1 when Chosen matches no card; clamping it to 0 makes the first card
        // the starting point. For example, with three eggs the none card sits at index 3, Left
        // moves to index 2 (the oldest egg), and Right stays at 3 because the clamp stops at the
        // ends without wrapping.
        var at = Math.Max(0, _cards.FindIndex(c => c.Egg == Chosen));
        Choose(_cards[Math.Clamp(at + step, 0, _cards.Count - 1)].Egg);
    }

    private void Close()
    {
        // Guards against a second report: the button and a key press can both arrive before
        // QueueFree removes the node, and Picked must fire only once.
        if (_closing) { return; }
        _closing = true;
        Picked?.Invoke(Chosen);
        QueueFree();
    }
}
