using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
namespace TorsaTec.Game;

// How finds and owned items look: their colours, and the rows, tooltips and log lines that show them.
public static class CareerFindLook
{
    private static readonly Dictionary<string, string> TmTypes = new();

    // Records the type of the move each TM teaches, so a TM takes that type's colour.
    public static void KnowTms(CareerContent content, ContentPack pack)
    {
        // Only entries whose Kind is "tm" and that name a Move are looked at, so berries, stones
        // and TMs with no move add nothing to the table.
        foreach (var i in content.WildRules.FindRule.ItemList.Where(i => i.Kind == "tm" && i.Move != null))
        {
            // The first pack move with a matching Key is used; a TM whose move is not in the pack
            // gets no entry, and Color then gives it the default arm.
            var m = pack.Moves.FirstOrDefault(m => m.Key == i.Move);
            if (m != null) TmTypes[i.Key] = m.Type;
        }
    }

    /// <summary>
    /// A key that KnowTms recorded takes its move type's colour from CareerTheme.TypeColor, and
    /// that check comes before the fixed table. Any other key that is not listed, including a TM
    /// that was never recorded, gets the default arm. For example, once KnowTms has mapped a TM to
    /// "water", this returns TypeColor("water") for it.
    /// </summary>
    public static Color Color(string item) => TmTypes.TryGetValue(item, out var t) ? CareerTheme.TypeColor(t)
        : item switch
        {
            "oran-berry" => new Color("3b7fe0"),
            "sitrus-berry" => new Color("f2c230"),
            "pecha-berry" => new Color("f28cb6"),
            "pomeg-berry" => new Color("d8404a"),
            "water-stone" => new Color("3aa6ea"),
            "fire-stone" => new Color("f2762e"),
            "thunder-stone" => new Color("8fd14f"),
            "leaf-stone" => new Color("3fae5a"),
            "moon-stone" => new Color("8a7fb0"),
            "sun-stone" => new Color("f5a524"),
            "ice-stone" => new Color("9fe3f2"),
            "shiny-stone" => new Color("efe6c4"),
            "dusk-stone" => new Color("5c4a86"),
            "dawn-stone" => new Color("5fd0c4"),
            "razor-fang" => new Color("e9e4d4"),
            "razor-claw" => new Color("c9cdd6"),
            "oval-stone" => new Color("f3eedf"),
            "everstone" => new Color("a3a19a"),
            "mental-herb" => new Color("3a8ee6"),
            _ => new Color("b0b0b0"),
        };

    /// <summary>
    /// Names are upper-cased with the invariant culture so the result does not depend on the
    /// player's locale.
    /// </summary>
    public static string Name(string name) => name.ToUpperInvariant();

    // The name of what a find evolves into, if anything.
    private static string? Evolves(ChaseFind f) => f.Evolves == null ? f.EvolvesName : GameText.Name("species", f.Evolves, f.EvolvesName ?? f.Evolves);

    /// <summary>
    /// Berries list each nonzero stat change in a fixed order: energy, then mood, then friendship.
    /// A berry with all three at zero shows the "best" phrase instead, so the list is never empty.
    /// Every other kind gets exactly one phrase, chosen in this order: an evolution target, then
    /// the TM-learn note for a TM that teaches something, then the bag note.
    /// </summary>
    public static List<(string Text, Color Tint)> Effects(ChaseFind f)
    {
        var effects = new List<(string, Color)>();
        if (f.Kind == "berry")
        {
            if (f.Energy != 0) effects.Add((GameText.Format("find.effect.energy", CareerTheme.Args(("n", CareerTheme.Signed(f.Energy)))), CareerTheme.GoodText));
            // Only the sign of Mood counts here: any positive value reads as mood up and any
            // negative one as mood down, and both use the same tint.
            if (f.Mood != 0) effects.Add((GameText.Get(f.Mood > 0 ? "find.effect.mood-up" : "find.effect.mood-down"), CareerTheme.Readable(CareerTheme.MoodColor(Mood.Great))));
            if (f.Friendship != 0) effects.Add((GameText.Format("find.effect.friendship", CareerTheme.Args(("n", CareerTheme.Signed(f.Friendship)))), CareerTheme.Readable(new Color("e8384f"))));
            if (effects.Count == 0) effects.Add((GameText.Get("find.effect.best"), CareerTheme.Muted));
        }
        else
        {
            // Evolves uses the localised species name when a species key is set, and otherwise
            // falls back to EvolvesName; null from it means nothing to evolve.
            var to = Evolves(f);
            // what cannot evolve something says how it is used
            if (to != null) effects.Add((GameText.Format("find.effect.evolve", CareerTheme.Args(("to", to.ToUpperInvariant()))), CareerTheme.Readable(CareerTheme.Accent)));
            else if (f.Kind == "tm" && f.Teaches != null) effects.Add((GameText.Get("find.effect.tm-learn"), CareerTheme.Readable(CareerTheme.Accent)));
            else effects.Add((GameText.Get("find.bag"), CareerTheme.Muted));
        }
        return effects;
    }

    /// <summary>
    /// The row is caption, icon, coloured name, a stretching spacer, then one label per effect, so
    /// the effects sit at the right end. icon sets the icon's square minimum side and size sets the
    /// name's font size, with effect labels four points smaller; the defaults give 40, 22 and 18.
    /// </summary>
    public static Control Row(ChaseFind f, int icon = 40, int size = 22)
    {
        // Pass lets the row take the pointer for its tooltip while still handing events up to its
        // parents.
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = Tooltip(f) };
        row.AddThemeConstantOverride("separation", 12);
        var cap = CareerTheme.Text(GameText.Get(f.AfterCatch ? "find.cap-also" : "find.cap"), CareerTheme.Label, 15, CareerTheme.Muted);
        cap.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;       // not compressed into the row's taller items
        row.AddChild(cap);
        row.AddChild(new CareerItemIcon { Item = f.Item, Kind = f.Kind, CustomMinimumSize = new Vector2(icon, icon), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        var name = CareerTheme.Text(Name(f.Name), CareerTheme.Display, size, CareerTheme.Readable(Color(f.Item)));
        name.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(name);
        // The empty ExpandFill control soaks up spare width to push the effect labels right; it
        // ignores the mouse, so hovering over the gap still reaches the row and its tooltip.
        row.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
        foreach (var (text, tint) in Effects(f))
        {
            var label = CareerTheme.Text(text, CareerTheme.Label, size - 4, tint);
            label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(label);
        }
        return row;
    }

    // One gifted stone as a row: what it is and, if it can evolve something, a use chip and what it becomes.
    public static Control GiftRow(string item, string name, string? evolvesName, int icon = 40, int size = 22)
    {
        // It uses the same tooltip keys as Tooltip does for stones, and passes a "to" argument
        // only when there is an evolution name.
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = evolvesName != null ? GameText.Format("find.tip.stone-use", CareerTheme.Args(("name", name), ("to", evolvesName))) : GameText.Format("find.tip.stone", CareerTheme.Args(("name", name))) };
        row.AddThemeConstantOverride("separation", 12);
        var bag = CareerTheme.Text(GameText.Get("find.bag"), CareerTheme.Label, 15, CareerTheme.Muted);
        bag.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(bag);
        row.AddChild(new CareerItemIcon { Item = item, Kind = "stone", CustomMinimumSize = new Vector2(icon, icon), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        var label = CareerTheme.Text(Name(name), CareerTheme.Display, size, CareerTheme.Readable(Color(item)));
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(label);
        row.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
        // The use chip and an accented arrow with the target appear only when evolvesName is set;
        // without one, the trailing text is the muted collection note.
        if (evolvesName != null)
        {
            var use = CareerTheme.Chip(GameText.Get("find.use"), CareerTheme.Accent, size - 6, CareerTheme.OnAccent);
            use.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(use);
        }
        var text = CareerTheme.Text(evolvesName != null ? "▶ " + evolvesName.ToUpperInvariant() : GameText.Get("find.collection"), CareerTheme.Label, size - 4, evolvesName != null ? CareerTheme.Readable(CareerTheme.Accent) : CareerTheme.Muted);
        text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(text);
        return row;
    }

    /// <summary>
    /// A stone with no evolution target gets the plain stone tip, and a TM gets the learn tip only
    /// when Teaches is set. Any Kind other than berry, stone or tm, null included, falls to the
    /// everstone tip.
    /// </summary>
    public static string Tooltip(ChaseFind f)
    {
        var to = Evolves(f);
        return f.Kind switch
        {
            "berry" => GameText.Format("find.tip.berry", CareerTheme.Args(("name", f.Name))),
            "stone" => to == null
                ? GameText.Format("find.tip.stone", CareerTheme.Args(("name", f.Name)))
                : GameText.Format("find.tip.stone-use", CareerTheme.Args(("name", f.Name), ("to", to))),
            "tm" => GameText.Format(f.Teaches != null ? "find.tip.tm-learn" : "find.tip.tm", CareerTheme.Args(("name", f.Name))),
            _ => GameText.Format("find.tip.everstone", CareerTheme.Args(("name", f.Name))),
        };
    }

    // The bag as a wrapping row of item icons, each with its count, or a held mark in the item's colour.
    public static Control Bag(IReadOnlyList<ItemCount> items, int icon = 20, int size = 16, int gap = 8)
    {
        var flow = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        flow.AddThemeConstantOverride("h_separation", gap);
        flow.AddThemeConstantOverride("v_separation", 2);
        foreach (var c in items)
        {
            var item = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = c.Held ? GameText.Format("find.bag.held-tip", CareerTheme.Args(("name", c.Name))) : GameText.Format("find.bag.count-tip", CareerTheme.Args(("name", c.Name), ("n", c.Count.ToString()))) };
            item.AddThemeConstantOverride("separation", 2);
            item.AddChild(new CareerItemIcon { Item = c.Key, Kind = c.Kind, CustomMinimumSize = new Vector2(icon, icon), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
            // Held items show the held word, two sizes smaller, in the item's own colour instead
            // of a count. Other items show the count in the data font, so a count of 3 reads "×3".
            var text = c.Held
                ? CareerTheme.Text(GameText.Get("find.held"), CareerTheme.Label, size - 2, CareerTheme.Readable(Color(c.Key)))
                : CareerTheme.Text($"×{c.Count}", CareerTheme.Data, size);
            text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            item.AddChild(text);
            flow.AddChild(item);
        }
        return flow;
    }

    // A button that uses a stone: its icon, a use chip and the species it evolves into.
    public static CareerCard UseButton(StoneOffer s, bool enabled, int icon = 20, int size = 15)
    {
        // Height is at least CareerTheme.Tap(), and width is left at zero so the layout decides
        // it.
        var card = new CareerCard { Enabled = enabled, CustomMinimumSize = new Vector2(0, CareerTheme.Tap()) };
        // The jump argument is the signed CareerMoment.Total of the offer's Jump, and the jump key
        // is chosen, only when Jump is set. Otherwise an empty string is passed and the plain key
        // is used.
        card.TooltipText = GameText.Format(s.Jump != null ? "find.use.tip-jump" : "find.use.tip", CareerTheme.Args(("stone", s.Name), ("from", GameText.Name("species", s.From, s.FromName)), ("to", GameText.Name("species", s.To, s.ToName)), ("jump", s.Jump != null ? CareerTheme.Signed(CareerMoment.Total(s.Jump)) : "")));
        var pad = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // Each margin constant name is built as "margin_" plus the edge: 8 on the left, 10 on the
        // right, and 2 at top and bottom.
        foreach (var edge in new[] { ("left", 8), ("right", 10), ("top", 2), ("bottom", 2) }) pad.AddThemeConstantOverride("margin_" + edge.Item1, edge.Item2);
        card.AddChild(pad);
        // The inner containers ignore the mouse, so hover and clicks fall through to the card,
        // which holds the tooltip and the enabled state.
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        pad.AddChild(row);
        row.AddChild(new CareerItemIcon { Item = s.Item, Kind = "stone", CustomMinimumSize = new Vector2(icon, icon), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        var word = CareerTheme.Chip(GameText.Get("find.use"), CareerTheme.Accent, size - 2, CareerTheme.OnAccent);
        word.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(word);
        var to = CareerTheme.Text("▶ " + GameText.Name("species", s.To, s.ToName).ToUpperInvariant(), CareerTheme.Label, size, CareerTheme.Ink);
        to.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(to);
        return card;
    }

    // A find as a coloured log line: the find in its colour, then its effects.
    public static string LogText(ChaseFind f)
    {
        // C wraps text in a BBCode colour tag using the colour's hex without alpha.
        string C(Color c, string s) => $"[color=#{c.ToHtml(false)}]{s}[/color]";
        // The found phrase is bold and uses the same readable item colour that Row gives the name.
        var line = "[b]" + C(CareerTheme.Readable(Color(f.Item)), GameText.Format("find.log.found", CareerTheme.Args(("item", f.Name)))) + "[/b]";
        var parts = new List<string>();
        if (f.Kind == "berry")
        {
            // Unlike Effects, every berry stat change here uses the good colour, whatever its
            // sign.
            if (f.Energy != 0) parts.Add(C(CareerTheme.GoodText, GameText.Format("find.log.energy", CareerTheme.Args(("n", CareerTheme.Signed(f.Energy))))));
            if (f.Mood != 0) parts.Add(C(CareerTheme.GoodText, GameText.Get(f.Mood > 0 ? "find.log.mood-up" : "find.log.mood-down")));
            if (f.Friendship != 0) parts.Add(C(CareerTheme.GoodText, GameText.Format("find.log.friendship", CareerTheme.Args(("n", CareerTheme.Signed(f.Friendship))))));
            // As in Effects, a berry with no stat change gets the "best" phrase, so the line
            // always has at least one part.
            if (parts.Count == 0) parts.Add(C(CareerTheme.Muted, GameText.Get("find.log.best")));
        }
        else
        {
            var to = Evolves(f);
            if (to != null) parts.Add(C(CareerTheme.Readable(CareerTheme.Accent), GameText.Format("find.log.evolve", CareerTheme.Args(("to", to)))));
            else if (f.Kind == "tm" && f.Teaches != null) parts.Add(C(CareerTheme.Readable(CareerTheme.Accent), GameText.Get("find.log.tm-learn")));
            else parts.Add(C(CareerTheme.Muted, GameText.Get("find.log.bag")));
        }
        // Two spaces separate the found phrase from the parts and each part from the next. The
        // tags only render in a control that parses BBCode.
        return line + "  " + string.Join("  ", parts);
    }
}
