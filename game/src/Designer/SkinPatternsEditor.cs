/*
 * Builds the Godot panel that edits the "patterns" and "marks" arrays of a skin recipe held as a
 * JsonObject. Each control writes its change straight into that object and raises Changed. Show
 * stores the recipe and context, then builds the panel. Structural edits (adding, removing, moving
 * or changing kind) change the JSON first and then queue a deferred Build. That Build throws away
 * every child and recreates the cards from the JSON, so the JSON is the only state that survives a
 * rebuild. Values equal to their defaults are removed, and emptied lists are dropped, which keeps
 * a saved skin small.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using TorsaTec.Design.Skins;

namespace TorsaTec.Game.Designer;

/// <summary>
/// The optional decoration sections of the skin editor: flood patterns through the body,
/// and small picture marks in a corner of a part.
/// </summary>
public partial class SkinPatternsEditor : VBoxContainer
{
    /// <summary>The things a pattern can be, with what the kit shows beside it.</summary>
    private static readonly (string Kind, string Label, string Tip)[] PatternKinds =
    {
        ("stripes", "Stripes", "Bands across the parts, straight or bent, across, down or aslant"),
        ("spots", "Spots", "Round spots scattered over the parts"),
        ("checks", "Checks", "A chequerboard, like a finish flag"),
        ("scales", "Scales", "Rows of overlapping scales"),
    };

    /// <summary>
    /// The fixed part picks offered before any racer-specific names. "biggest" must stay first,
    /// because a missing "on" means biggest and the mark dropdown treats index 0 as that default.
    /// </summary>
    private static readonly (string Key, string Label)[] Picks =
    {
        ("biggest", "Biggest part"), ("second", "2nd part"), ("third", "3rd part"),
        ("whites", "Whites"), ("accents", "Accents"),
    };

    /// <summary>
    /// Empty placeholders until Show replaces both; building before Show would show no cards.
    /// </summary>
    private JsonObject _recipe = new();
    private SkinEditContext _ctx = new();

    /// <summary>
    /// Recreated on every Build, so a reference held from before a rebuild points at a freed
    /// control.
    /// </summary>
    public MenuButton? AddMenu { get; private set; }

    public Button? AddMarkButton { get; private set; }

    /// <summary>The recipe changed; the portrait and palette strip are repainted.</summary>
    public event Action? Changed;

    public SkinPatternsEditor()
    {
        AddThemeConstantOverride("separation", 8);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    /// <summary>The racer's recipe to edit, and the palettes patterns can be drawn in.</summary>
    public void Show(JsonObject recipe, SkinEditContext ctx)
    {
        _recipe = recipe;
        _ctx = ctx;
        Build();
    }

    /// <summary>
    /// Deferred because it is called from the signal handlers of controls that Build removes. This
    /// lets the handler finish before its own control leaves the tree.
    /// </summary>
    private void Rebuild() => Callable.From(Build).CallDeferred();

    /// <summary>
    /// Returns the stored array, or stores a new empty one, replacing any non-array value under
    /// that key. Only writers call this; Build reads without creating, so viewing a recipe never
    /// adds empty lists.
    /// </summary>
    private JsonArray List(string key)
    {
        if (_recipe[key] is JsonArray a)
        {
            return a;
        }

        JsonArray list = new();
        _recipe[key] = list;
        return list;
    }

    /// <summary>Drops an emptied list, so it reads as "none" rather than "0" when saved.</summary>
    private void Tidy(string key)
    {
        if (_recipe[key] is JsonArray a && a.Count == 0)
        {
            _recipe.Remove(key);
        }
    }

    private void Build()
    {
        // RemoveChild acts at once, so the new cards lay out alone, while QueueFree lets the old
        // nodes be freed later.
        foreach (Node n in GetChildren())
        {
            RemoveChild(n);
            n.QueueFree();
        }

        AddChild(DesignerTheme.Heading("Patterns"));
        AddChild(SkinControls.Note(
            "Painted inside parts over the skin's colours, in order. Each pixel keeps the racer's shading, and the pattern moves with the body."));

        // Entries that are not objects get no card but still count, so i stays the real array
        // index that Move and removal use.
        JsonArray patterns = _recipe["patterns"] as JsonArray ?? new JsonArray();
        for (int i = 0; i < patterns.Count; i++)
        {
            if (patterns[i] is JsonObject p)
            {
                AddChild(PatternCard(p, i, patterns.Count));
            }
        }

        // Each popup item id is its index in PatternKinds, which lets IdPressed map the id
        // straight back to a kind.
        AddMenu = new MenuButton { Text = "Add pattern ▾", FocusMode = FocusModeEnum.None, Flat = false, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        PopupMenu popup = AddMenu.GetPopup();
        for (int i = 0; i < PatternKinds.Length; i++)
        {
            popup.AddItem(PatternKinds[i].Label, i);
            popup.SetItemTooltip(i, PatternKinds[i].Tip);
        }

        popup.IdPressed += id => AddPattern(PatternKinds[id].Kind);
        AddChild(AddMenu);

        AddChild(DesignerTheme.Heading("Marks"));
        AddChild(SkinControls.Note(
            "Small pixel pictures drawn on a part in every frame, like a star on the forehead. Only on the part's own pixels."));

        JsonArray marks = _recipe["marks"] as JsonArray ?? new JsonArray();
        for (int i = 0; i < marks.Count; i++)
        {
            if (marks[i] is JsonObject m)
            {
                AddChild(MarkCard(m, i, marks.Count));
            }
        }

        AddMarkButton = SkinControls.Small("Add mark", "A new mark: a small star to start from", AddMark);
        AddMarkButton.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        AddChild(AddMarkButton);
    }

    /// <summary>Appends a pattern of <paramref name="kind"/> with sensible defaults.</summary>
    public void AddPattern(string kind)
    {
        // Checks and scales store size 2 explicitly because the size slider's default is 1.
        // Stripes and spots leave size out and read as 1.
        JsonObject p = new() { ["kind"] = kind, ["colour"] = "#2a1a14" };
        if (kind == "checks" || kind == "scales")
        {
            p["size"] = 2;
        }

        List("patterns").Add(p);
        Changed?.Invoke();
        Rebuild();
    }

    private Control PatternCard(JsonObject p, int i, int count)
    {
        VBoxContainer card = new();
        card.AddThemeConstantOverride("separation", 6);

        // A missing kind reads as stripes. An unknown kind gives FindIndex -1, so Math.Max shows
        // Stripes, but the JSON keeps the unknown kind until the maker picks another.
        string kind = (string?)p["kind"] ?? "stripes";
        OptionButton kind_pick = new() { FocusMode = FocusModeEnum.None };
        for (int k = 0; k < PatternKinds.Length; k++)
        {
            kind_pick.AddItem(PatternKinds[k].Label);
            kind_pick.SetItemTooltip(k, PatternKinds[k].Tip);
        }

        kind_pick.Selected = Math.Max(0, Array.FindIndex(PatternKinds, k => k.Kind == kind));
        // Only "kind" is replaced; keys such as angle or gap stay in the JSON even when their rows
        // no longer show. The rebuild is needed because which rows appear depends on the kind.
        kind_pick.ItemSelected += n =>
        {
            p["kind"] = PatternKinds[n].Kind;
            Changed?.Invoke();
            Rebuild();
        };
        card.AddChild(Header(DesignerTheme.Text($"{i + 1}", DesignerTheme.Semi, 15, DesignerTheme.Soft), kind_pick, "patterns", i, count));

        card.AddChild(SkinControls.Row("On", "The parts it covers. Biggest, 2nd and 3rd go by size, so a skin for every racer finds them on each.", OnChips(p)));
        card.AddChild(SkinControls.Row("Colour", "One colour, shaded like the racer, or a palette from dark to light.", ColourRow(p, i)));

        string size_tip = kind switch
        {
            "stripes" => "How wide each stripe is, in race pixels. Portraits and cutaways draw it bigger to match.",
            "spots" => "How wide each spot is, in race pixels.",
            "checks" => "How wide each square is, in race pixels.",
            _ => "How big each scale is, in race pixels.",
        };
        // Size runs 1 to 6 with default 1; gap runs 0 to 8 with default 2, and only stripes and
        // spots use it.
        card.AddChild(Slider(p, "size", "Size", size_tip, 1, 6, 1, 1));
        if (kind is "stripes" or "spots")
        {
            card.AddChild(Slider(p, "gap", "Gap", kind == "stripes" ? "How far apart the stripes are." : "How far apart the spots are.", 0, 8, 1, 2));
        }

        if (kind == "stripes")
        {
            // The runs dropdown entries must line up index by index with SkinPattern.Angles. An
            // angle not in that list shows the first entry.
            int angle = (int?)SkinControls.Num(p["angle"]) ?? 0;
            OptionButton runs = new() { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
            foreach (string k in new[] { "Across", "Aslant ╲", "Down", "Aslant ╱" })
            {
                runs.AddItem(k);
            }

            runs.Selected = Math.Max(0, Array.IndexOf(SkinPattern.Angles, angle));
            runs.ItemSelected += n =>
            {
                // The first entry removes "angle", which reads back as 0, so the first angle is
                // treated as the default direction.
                if (n == 0)
                {
                    p.Remove("angle");
                }
                else
                {
                    p["angle"] = SkinPattern.Angles[n];
                }

                Changed?.Invoke();
                Rebuild();
            };
            card.AddChild(SkinControls.Row("Runs", "Which way the stripes run.", SkinControls.Line(6, runs, new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill })));

            card.AddChild(Slider(p, "wave", "Bend", "How far each stripe bends back and forth. 0 keeps them straight.", 0, 3, 1, 0));
            // Taper depends on the angle as read at build time, which is why changing the
            // direction triggers a rebuild.
            if (angle != 0)
            {
                card.AddChild(Slider(p, "taper", "Taper", "How short some stripes stop, hanging from the top like a tiger's. 0 runs them all the way.", 0, 1, 0.05, 0));
            }
        }

        // Shuffle is offered for spots, and for stripes only once a taper above 0 is stored.
        if (kind == "spots" || (kind == "stripes" && (SkinControls.Num(p["taper"]) ?? 0) > 0))
        {
            card.AddChild(Slider(p, "seed", "Shuffle", kind == "spots" ? "Scatters the spots another way." : "Gives the stripes other lengths.", 0, 20, 1, 0));
        }

        return Card(card);
    }

    /// <summary>
    /// Which parts a pattern covers: "biggest" by default, plus any of the named picks the
    /// racer's drawing has. A wing-and-body skin and a whole-body skin differ only here.
    /// </summary>
    private Control OnChips(JsonObject p)
    {
        // "on" may be an array, a single string, or absent; any other value gives an empty list,
        // and non-string array entries become "".
        JsonNode? n = p["on"];
        List<string> on = n is JsonArray a
            ? a.Select(x => (string?)x ?? "").ToList()
            : n is JsonValue v && v.TryGetValue<string>(out string? one) ? [one] : [];
        // None means nothing explicit is stored, so the biggest chip shows pressed as the implied
        // default.
        bool none = on.Count == 0;

        HFlowContainer row = DesignerTheme.Flow(4);
        // Fixed picks come first, then named entries from _ctx.PartNames, which receives only the
        // "on" words that are not SkinPick.Words. Named entries use the name as both key and
        // label.
        IEnumerable<(string Key, string Label, bool Named)> items = Picks
            .Select(c => (c.Key, c.Label, false))
            .Concat(_ctx.PartNames(on.Where(n => !SkinPick.Words.Contains(n)))
                .Select(n => (n, n, true)));
        foreach ((string key, string label, bool named) in items)
        {
            // Indices of the racer's parts this pick matches, empty when the context has no parts.
            // These feed the tooltip and the chip icon.
            HashSet<int> hits = _ctx.Parts is { } parts ? SkinPick.Parts(parts, [key]) : [];
            Button chip = new()
            {
                Text = label,
                ToggleMode = true,
                ButtonPressed = on.Contains(key) || (none && key == "biggest"),
                FocusMode = FocusModeEnum.None,
                TooltipText = named
                    ? "Only this racer's part by this name (for a skin made for one line)"
                    : "On this racer: " + (hits.Count == 0 ? "none" : string.Join(", ", hits.Select(i => _ctx.Parts.Parts[i].Name))),
            };
            // The icon is a small swatch of the first matched part's race colour, built from its
            // L, C and H.
            if (hits.Count > 0 && _ctx.Parts.Parts[hits.First()].Race is (double l, double c, double h, _, _))
            {
                chip.Icon = SkinControls.Strip(SkinRamp.Even([SkinColour.FromLch(l, c, h)]), 12, 12);
            }

            // All chips in the row share the one "on" list, so toggles build on each other without
            // a rebuild. The first toggle while none is set seeds "biggest", which turns the
            // implied default into an explicit entry.
            chip.Toggled += pressed =>
            {
                if (none && on.Count == 0)
                {
                    on.Add("biggest");
                }

                none = false;
                if (pressed && !on.Contains(key)) on.Add(key);
                if (!pressed) on.Remove(key);

                // Only biggest, or nothing, collapses to no key. For example, starting from no
                // "on" and pressing Whites stores ["biggest", "whites"].
                if (on.Count == 0 || (on.Count == 1 && on[0] == "biggest"))
                {
                    p.Remove("on");
                }
                else
                {
                    p["on"] = new JsonArray(on.Select(n => (JsonNode)JsonValue.Create(n)!).ToArray());
                }

                Changed?.Invoke();
            };
            row.AddChild(chip);
        }

        return row;
    }

    /// <summary>One colour for the whole thing, or a ramp from dark to light through it.</summary>
    private Control ColourRow(JsonObject p, int i)
    {
        bool ramped = p["ramp"] != null;
        OptionButton how = new() { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        how.AddItem("One colour");
        how.AddItem("Palette");
        how.Selected = ramped ? 1 : 0;
        how.ItemSelected += n =>
        {
            // Switching mode takes the first colour the current ramp or colour resolves to (or
            // #2a1a14), removes both keys, and writes the one the chosen mode uses.
            SkinRamp? from = SkinControls.Ramp(p["ramp"] ?? p["colour"], _ctx.Palettes);
            uint start = from is { Length: > 0 } ? from.Colours[0] : 0x2a1a14;
            p.Remove("ramp");
            p.Remove("colour");
            if (n == 0)
            {
                p["colour"] = SkinColour.Hex(start);
            }
            else
            {
                (double l, double c, double h) = SkinColour.Lch(start);
                // The new palette runs from that colour to a copy 0.35 lighter, capped at 0.95.
                // For example, l 0.3 gives 0.65 and l 0.8 gives 0.95.
                p["ramp"] = SkinControls.Plain([start, SkinColour.FromLch(Math.Min(0.95, l + 0.35), c, h)]);
            }

            Changed?.Invoke();
            Rebuild();
        };

        VBoxContainer wrap = new();
        wrap.AddThemeConstantOverride("separation", 4);
        wrap.AddChild(SkinControls.Line(6, how, new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill }));
        if (ramped)
        {
            // The pattern's own palette: dark to light through it, nothing like another
            // part's, so it gets its own small editor instead of the part's ramp field.
            SkinRampField ramp = new();
            // If the stored ramp cannot be resolved, the editor starts from a two-stop dark-brown
            // palette. "patterns/{i}" names this field within the context.
            ramp.Show(p["ramp"], SkinControls.Ramp(p["ramp"], _ctx.Palettes) ?? SkinRamp.Parse(["#2a1a14", "#806050"]),
                SkinRampEditor.Look.Smooth, _ctx, $"patterns/{i}");
            // The node is cloned because a JsonNode can belong to only one parent.
            ramp.Changed += (node, _) => { p["ramp"] = node.DeepClone(); Changed?.Invoke(); };
            wrap.AddChild(ramp);
        }
        else
        {
            uint start = SkinControls.Ramp(p["colour"], _ctx.Palettes) is { Length: > 0 } r ? r.Colours[0] : 0x2a1a14;
            ColorPickerButton pick = SkinControls.Picker(start, hex => { p["colour"] = hex; Changed?.Invoke(); });
            wrap.AddChild(SkinControls.Line(6, pick, new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill }));
        }

        return wrap;
    }

    /// <summary>Appends a blank mark.</summary>
    public void AddMark()
    {
        // The default mark is a 3 by 3 plus sign whose centre uses colour 2, placed halfway across
        // and 0.2 down the biggest part.
        JsonArray list = List("marks");
        list.Add(new JsonObject
        {
            ["on"] = "biggest",
            ["at"] = new JsonArray(0.5, 0.2),
            ["pixels"] = new JsonArray(".1.", "121", ".1."),
            ["colours"] = new JsonArray("#ffd23a", "#fff6c0"),
        });
        Changed?.Invoke();
        Rebuild();
    }

    private Control MarkCard(JsonObject m, int i, int count)
    {
        VBoxContainer card = new();
        card.AddThemeConstantOverride("separation", 6);

        string on = (string?)m["on"] ?? "biggest";
        OptionButton part = new() { FocusMode = FocusModeEnum.None };
        // The list holds the fixed picks, then the current name if it is not a pick word, so index
        // positions match the keys list.
        List<string> keys = [.. Picks.Select(c => c.Key), .. _ctx.PartNames(new[] { on }.Where(n => !SkinPick.Words.Contains(n)))];
        foreach (string key in keys)
        {
            part.AddItem(Picks.FirstOrDefault(c => c.Key == key).Label ?? key);
        }

        // An unknown "on" falls back to showing the first pick.
        part.Selected = Math.Max(0, keys.IndexOf(on));
        part.TooltipText = "The part it goes on";
        part.ItemSelected += n =>
        {
            // Index 0 is biggest, the meaning of a missing "on", so the key is removed rather than
            // stored.
            if (n == 0)
            {
                m.Remove("on");
            }
            else
            {
                m["on"] = keys[(int)n];
            }

            Changed?.Invoke();
        };
        card.AddChild(Header(DesignerTheme.Text($"Mark {i + 1} on", DesignerTheme.Semi, 15, DesignerTheme.Soft), part, "marks", i, count));

        // A missing place reads as 0.5 across and 0.3 down. Both sliders share x and y, so either
        // change rewrites the whole pair, rounded to 0.01.
        JsonArray? at = m["at"] as JsonArray;
        double x = (double?)SkinControls.Num(at?[0]) ?? 0.5;
        double y = (double?)SkinControls.Num(at?[1]) ?? 0.3;
        void PlaceChanged()
        {
            m["at"] = new JsonArray(SkinControls.Number(x, 0.01)!, SkinControls.Number(y, 0.01)!);
            Changed?.Invoke();
        }

        card.AddChild(SkinControls.Row("Across", "Where it sits from the part's left (0) to right (1), in each frame.",
            SkinControls.Slider(0, 1, 0.01, x, v => { x = v; PlaceChanged(); }, out _)));
        card.AddChild(SkinControls.Row("Down", "Where it sits from the part's top (0) to bottom (1).",
            SkinControls.Slider(0, 1, 0.01, y, v => { y = v; PlaceChanged(); }, out _)));

        // Non-string entries read as white. A missing list becomes ["#ffffff"], then padding adds
        // "#fff6c0". The padding is written back only when a colour is picked.
        List<string> colours = (m["colours"] as JsonArray)?.Select(n => (string?)n ?? "#ffffff").ToList() ?? ["#ffffff"];

        while (colours.Count < 2)
        {
            colours.Add(colours.Count == 0 ? "#ffd23a" : "#fff6c0");
        }

        // A mark with no pixels starts as a single "1" pixel.
        SkinMarkGrid grid = new()
        {
            Pixels = (m["pixels"] as JsonArray)?.Select(n => (string?)n ?? "").ToArray() ?? ["1"],
            Colours = colours.Select(SkinColour.Parse).ToArray(),
        };
        grid.Changed += pixels =>
        {
            m["pixels"] = new JsonArray(pixels.Select(r => (JsonNode)JsonValue.Create(r)!).ToArray());
            Changed?.Invoke();
        };

        // The two colours it is drawn in, which the portrait shows: pixel 1 and pixel 2.
        HBoxContainer swatches = new();
        swatches.AddThemeConstantOverride("separation", 6);
        for (int k = 0; k < 2; k++)
        {
            // The copy is needed because each closure would otherwise capture the shared loop
            // variable and see k as 2 when clicked.
            int idx = k;
            swatches.AddChild(DesignerTheme.Text($"{idx + 1}", DesignerTheme.Semi, 13, DesignerTheme.Soft));
            swatches.AddChild(SkinControls.Picker(SkinColour.Parse(colours[idx]), hex =>
            {
                colours[idx] = hex;
                // The whole list is rewritten, padded entries included, and the grid repaints in
                // the new colours.
                m["colours"] = new JsonArray(colours.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray());
                grid.Colours = colours.Select(SkinColour.Parse).ToArray();
                Changed?.Invoke();
            }));
        }

        card.AddChild(SkinControls.Row("Colours", "Click a square to paint it colour 1, again for colour 2, again to clear it.", swatches));

        // Its size: width is the longest row, so short rows pad out with clear.
        SpinBox rows = new() { MinValue = 1, MaxValue = 9, Step = 1, Value = grid.Pixels.Length, Prefix = "Rows", TooltipText = "How many rows it has", CustomMinimumSize = new Vector2(130, 0) };
        SpinBox cols = new() { MinValue = 1, MaxValue = 9, Step = 1, Value = grid.Pixels.Max(r => r.Length), Prefix = "Across", TooltipText = "How many pixels across", CustomMinimumSize = new Vector2(130, 0) };
        // Each spinner keeps the other dimension: rows keeps the width of the longest row, and
        // across keeps the current row count. Both range from 1 to 9.
        rows.ValueChanged += v => grid.Resize(grid.Pixels.Max(r => r.Length), (int)v);
        cols.ValueChanged += v => grid.Resize((int)v, grid.Pixels.Length);
        VBoxContainer steppers = new();
        steppers.AddChild(cols);
        steppers.AddChild(rows);
        card.AddChild(SkinControls.Row("Picture", "Its pixels as the race sprite draws them. Portraits and cutaways draw each one bigger.", SkinControls.Line(10, grid, steppers)));

        // A missing "front" means true, so the box starts unchecked. Checking it stores false, and
        // unchecking removes the key again.
        bool front = m["front"]?.GetValue<bool>() ?? true;
        CheckBox shows = SkinControls.Toggle(!front, "On: it shows from behind too (race frames facing away)");
        shows.Toggled += v =>
        {
            if (v)
            {
                m["front"] = false;
            }
            else
            {
                m.Remove("front");
            }

            Changed?.Invoke();
        };
        card.AddChild(SkinControls.Row("From behind", "Off hides it on race frames facing away, for a mark on the face.", SkinControls.Line(6, shows)));

        return Card(card);
    }

    /// <summary>
    /// i is captured at build time; the rebuild after each move or removal refreshes every card's
    /// index.
    /// </summary>
    private HBoxContainer Header(Control label, Control pick, string list, int i, int count)
    {
        HBoxContainer head = SkinControls.Line(6, label, pick, new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        head.AddChild(SkinControls.Small("↑", "Move it up: earlier ones are painted first", () => Move(list, i, i - 1)));
        head.AddChild(SkinControls.Small("↓", "Move it down", () => Move(list, i, i + 1)));
        head.AddChild(SkinControls.Small("×", "Take it out", () =>
        {
            List(list).RemoveAt(i);
            Tidy(list);
            Changed?.Invoke();
            Rebuild();
        }));
        return head;
    }

    private void Move(string list, int a, int b)
    {
        JsonArray l = List(list);
        // A target outside the list is ignored, so "up" on the first card and "down" on the last
        // do nothing.
        if (b < 0 || b >= l.Count)
        {
            return;
        }

        JsonNode item = l[a]!;
        // Removing and then inserting moves one slot. For example, a = 1 and b = 2 turn [A, B, C]
        // into [A, C] and then [A, C, B].
        l.RemoveAt(a);
        l.Insert(b, item);
        Changed?.Invoke();
        Rebuild();
    }

    /// <summary>A labelled number, where the default deletes the key (so a saved skin stays small).</summary>
    private Control Slider(JsonObject p, string key, string label, string tip, double min, double max, double step, double fallback)
    {
        double value = SkinControls.Num(p[key]) ?? fallback;
        Control control = SkinControls.Slider(min, max, step, value, v =>
        {
            // A value within half a step of the fallback counts as the default and removes the
            // key. For example, a gap of 2 (step 1) removes "gap", while 3 stores 3; a taper of
            // 0.02 (step 0.05) removes "taper".
            if (Math.Abs(v - fallback) < step / 2)
            {
                p.Remove(key);
            }
            else
            {
                p[key] = SkinControls.Number(v, step);
            }

            Changed?.Invoke();
        }, out _);
        return SkinControls.Row(label, tip, control);
    }

    /// <summary>
    /// Wraps a card's content in the shared well-styled panel, with 8 and 10 padding and a border
    /// width of 1.
    /// </summary>
    private static PanelContainer Card(Control content)
    {
        PanelContainer card = new();
        card.AddThemeStyleboxOverride("panel", DesignerTheme.Box(DesignerTheme.Well, 8, 10, 8, null, 1));
        card.AddChild(content);
        return card;
    }
}
