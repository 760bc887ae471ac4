namespace TorsaTec.Game.Designer;

using System;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using TorsaTec.Design.Skins;

/// <summary>The controls for one recipe, in the grammar's own words. Rebuilt whole when the kind changes, because a kind brings its own fields.</summary>
public partial class SkinRecipeEditor : VBoxContainer
{
    private static readonly string[] Grey = ["#2a2836", "#8c8a9c", "#f4f2fa"];
    private static readonly string[] Paints = ["Keep", "One colour", "Palette"];

    /// <summary>
    /// Until Show is called, the editor holds a lone shiny recipe of its own, so Kind and Build
    /// have something to read.
    /// </summary>
    private JsonObject _r = new() { ["kind"] = "shiny" };
    private SkinEditContext _ctx = new();
    private string _prefix = "";
    private bool _nested;

    /// <summary>Fires on every edit, so the preview and the pins can follow without anyone asking.</summary>
    public event Action Changed;
    /// <summary>Some parents edit the same object in place (a match's blend); the rest take this back when the kind changes.</summary>
    public event Action<JsonObject> Replaced;

    public JsonObject Recipe => _r;

    public OptionButton KindPick { get; private set; }

    // A created node carries its initial values.
    public SkinRecipeEditor()
    {
        AddThemeConstantOverride("separation", 8);
        // Each kind's fields share the inspector's space: the ramp's behind its well runs to the panel's edge, and nesting adds an indent column of its own, where a fixed width overran it.
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    /// <summary>Shows one recipe. Nested ones (a match's blend) leave out what only a top-level recipe means.</summary>
    public void Show(JsonObject recipe, SkinEditContext ctx, string prefix = "", bool nested = false)
    {
        _r = recipe;
        _ctx = ctx;
        _prefix = prefix;
        _nested = nested;
        Build();
    }

    private string Kind => (string)_r["kind"] ?? "shiny";

    private void Build()
    {
        // Children are detached at once and freed later. The fresh rows are added in this same
        // call, and detaching first keeps them from sitting beside the outgoing ones for a frame.
        foreach (var child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }
        // The grammar's own list: what the designer shows and what the player's client understands are the same list.
        var kinds = SkinRecipeSpec.Kinds.Where(k => !_nested || k.Key != "gradient").ToArray();
        KindPick = new OptionButton { FocusMode = FocusModeEnum.None };
        foreach (var k in kinds)
        {
            KindPick.AddItem(k.Label);
        }
        // If the current kind is not in this list (a gradient shown nested, or an unknown key),
        // FindIndex gives -1 and the picker shows no selection.
        KindPick.Selected = Array.FindIndex(kinds, k => k.Key == Kind);
        KindPick.ItemSelected += i => SetKind(kinds[i].Key);
        var here = SkinRecipeSpec.Kinds.FirstOrDefault(k => k.Key == Kind);
        AddChild(SkinControls.Row("Kind", here?.Tip ?? "", KindPick));
        if (!_nested && Kind is not ("theme" or "shiny"))
        {
            AddChild(SkinControls.Note("Palette bars go dark to light. Drag a colour along, click it to change it, double-click the bar to add one, right-click to take one out. Ticks above a bar show where this racer's shades land on it."));
        }
        foreach (var f in SkinRecipeSpec.Fields(Kind))
        {
            var row = Field(f);
            if (row != null)
            {
                AddChild(row);
            }
        }
    }

    /// <summary>
    /// Rebuilds run deferred because they are triggered from inside a child control's own signal.
    /// Freeing that control while its handler is still running would pull it out from under the
    /// call.
    /// </summary>
    private void Rebuild() => Callable.From(Build).CallDeferred();

    private void Set(string key, JsonNode value)
    {
        _r[key] = value;
        Changed?.Invoke();
    }

    private void Drop(string key)
    {
        // Removing a key that was never there reports nothing, so turning a toggle off on an
        // absent key raises no Changed.
        if (!_r.Remove(key))
        {
            return;
        }
        Changed?.Invoke();
    }

    private void SetKind(string kind)
    {
        if (kind == Kind)
        {
            return;
        }
        // The new recipe is built from the old one, so Start can carry fields across before the
        // old object is dropped.
        var fresh = SkinRecipeSpec.Start(kind, _r);
        // Parents hear of the new object before this editor adopts it and reports the change. A
        // Changed handler that reads the parent's copy therefore already sees the new recipe.
        Replaced?.Invoke(fresh);
        _r = fresh;
        Changed?.Invoke();
        Rebuild();
    }

    /// <summary>
    /// A null result means no row: Build skips it, and Duration fields never get a control here.
    /// </summary>
    private Control Field(SkinField f) => f.Type switch
    {
        SkinFieldType.Number => SkinControls.Row(f.Label, f.Tip, Number(f, false)),
        SkinFieldType.OptionalNumber => SkinControls.Row(f.Label, f.Tip, Number(f, true)),
        SkinFieldType.Colour => SkinControls.Row(f.Label, f.Tip, Colour(f, false)),
        SkinFieldType.OptionalColour => SkinControls.Row(f.Label, f.Tip, Colour(f, true)),
        SkinFieldType.Ramp => SkinControls.Row(f.Label, f.Tip, Ramp(f, false, SkinRampEditor.Look.Smooth)),
        SkinFieldType.OptionalRamp => SkinControls.Row(f.Label, f.Tip, Ramp(f, true, SkinRampEditor.Look.Smooth)),
        SkinFieldType.SmoothSteps => SkinControls.Row(f.Label, f.Tip, Ramp(f, false, SkinRampEditor.Look.Steps)),
        // No left-hand tag width: a ramp's pins sit over the strip and below it, and a tag in column one blanked them.
        SkinFieldType.Ramps => SkinControls.Row(f.Label, f.Tip, Ramps(), 0),
        SkinFieldType.Levels => SkinControls.Row(f.Label, f.Tip + " Drag a handle to move where its colour starts.", Levels()),
        SkinFieldType.Duration => null,
        SkinFieldType.Toggle => SkinControls.Row(f.Label, f.Tip, Bool(f)),
        SkinFieldType.PartOverrides => SkinControls.Row(f.Label, f.Tip, Parts(), 0),
        SkinFieldType.HueBands => SkinControls.Row(f.Label, f.Tip, Bands(), 0),
        SkinFieldType.Nested => Nested(f),
        SkinFieldType.Span => SkinControls.Row(f.Label, f.Tip, Span()),
        _ => null,
    };

    // Off leaves a key out, which is "the default" (empty sandbox, a match with no hue checkbox).
    private Control Number(SkinField f, bool optional)
    {
        var value = SkinControls.Num(_r[f.Key]);
        var line = SkinControls.Line(6);
        CheckBox toggle = null;
        if (optional)
        {
            toggle = SkinControls.Toggle(value != null, "Off leaves it out");
            line.AddChild(toggle);
        }
        // Each slider move writes the value rounded to the field's step. A slider with no value
        // yet starts at the field's default without writing it.
        var slider = SkinControls.Slider(f.Min, f.Max, f.Step, value ?? f.Default, v => { if (toggle == null || toggle.ButtonPressed) Set(f.Key, SkinControls.Number(v, f.Step)); }, out var s);
        slider.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(slider);
        // A number that is a hue or a colour's place *is* a colour: show it.
        ColorRect swatch = null;
        // Only the hue and pivot keys get a swatch. It paints the slider's value as a hue at a
        // fixed lightness of 0.68 and chroma of 0.14.
        if (f.Key is "hue" or "pivot")
        {
            swatch = new ColorRect { CustomMinimumSize = new Vector2(22, 22), SizeFlagsVertical = SizeFlags.ShrinkCenter };
            void Paint(double h) => swatch.Color = SkinControls.Colour(SkinColour.FromLch(0.68, 0.14, h));
            Paint(value ?? f.Default);
            s.ValueChanged += Paint;
            line.AddChild(swatch);
        }
        if (toggle != null)
        {
            // An optional number that is off stays movable but is dimmed to 45% alpha. Moving it
            // writes nothing until the box is checked.
            slider.Modulate = value != null ? Colors.White : new Color(1, 1, 1, 0.45f);
            toggle.Toggled += pressed =>
            {
                slider.Modulate = pressed ? Colors.White : new Color(1, 1, 1, 0.45f);
                if (pressed)
                {
                    Set(f.Key, SkinControls.Number(s.Value, f.Step));
                }
                else
                {
                    Drop(f.Key);
                }
            };
        }
        else if (value == null)
        {
            // A required number with no stored value shows its default dimmed to 60%. The key is
            // only written, and the dimming only lifted, once the slider moves.
            slider.Modulate = new Color(1, 1, 1, 0.6f);
            s.ValueChanged += _ => slider.Modulate = Colors.White;
        }
        return line;
    }

    private Control Colour(SkinField f, bool optional)
    {
        var hex = (string)_r[f.Key];
        // With no stored colour, the "line" key starts the picker near black and every other key
        // starts at a pink. Neither value is written until the picker changes.
        var picker = SkinControls.Picker(hex != null ? SkinColour.Parse(hex) : f.Key == "line" ? 0x181420U : 0xff3c7aU,
            hex0 => Set(f.Key, hex0));
        if (!optional)
        {
            return picker;
        }
        var toggle = SkinControls.Toggle(hex != null, "Off leaves it out");
        picker.Disabled = hex == null;
        toggle.Toggled += pressed =>
        {
            picker.Disabled = !pressed;
            if (pressed)
            {
                Set(f.Key, SkinControls.Hex(picker.Color));
            }
            else
            {
                Drop(f.Key);
            }
        };
        return SkinControls.Line(6, toggle, picker, new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
    }

    private Control Bool(SkinField f)
    {
        // The box is checked only for a stored JSON true. Unchecking removes the key instead of
        // storing false.
        var check = new CheckBox { Text = "yes", ButtonPressed = _r[f.Key] is JsonValue v && v.TryGetValue<bool>(out var on) && on, FocusMode = FocusModeEnum.None };
        check.Toggled += on =>
        {
            if (on)
            {
                Set(f.Key, true);
            }
            else
            {
                Drop(f.Key);
            }
        };
        // A check is pressed in the middle; its row is wide. Say what's checked where the eye wants it.
        return SkinControls.Line(6, check, new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
    }

    private Control Span()
    {
        var span = _r["span"] as JsonArray;
        // An absent or short span shows 0.35 to 0.75. Both ends live in captured locals, so moving
        // either slider writes the full pair, e.g. [0.35, 0.6].
        double from = SkinControls.Num(span?[0]) ?? 0.35, to = SkinControls.Num(span?[1]) ?? 0.75;
        void Persist() => Set("span", new JsonArray(SkinControls.Number(from, 0.01), SkinControls.Number(to, 0.01)));
        var box = new VBoxContainer();
        // No caption and no boundary labels: the drag handles' twins do both jobs (two bare ladders issue report 22).
        box.AddChild(SkinControls.Line(6, Tag("From"), SkinControls.Slider(0, 1, 0.01, from, v => { from = v; Persist(); }, out var a)));
        box.AddChild(SkinControls.Line(6, Tag("To"), SkinControls.Slider(0, 1, 0.01, to, v => { to = v; Persist(); }, out var b)));
        foreach (var row in box.GetChildren().OfType<HBoxContainer>())
        {
            // Index 1 of each line is its slider, after the tag, and it takes the spare width.
            row.GetChild<Control>(1).SizeFlagsHorizontal = SizeFlags.ExpandFill;
        }
        return box;
    }

    private static Label Tag(string text, int width = 52)
    {
        var l = DesignerTheme.Text(text, DesignerTheme.Medium, 13, DesignerTheme.Soft);
        l.CustomMinimumSize = new Vector2(width, 0);
        l.VerticalAlignment = VerticalAlignment.Center;
        return l;
    }

    private SkinRampField RampField(JsonNode node, SkinRampEditor.Look look, string tickKey, Action<JsonNode, SkinRamp> changed)
    {
        var field = new SkinRampField();
        // A node that does not resolve to a ramp (absent, or a palette name not in the context) is
        // shown as the three-grey bar.
        var at = SkinControls.Ramp(node, _ctx.Palettes) ?? SkinRamp.Parse(Grey);
        field.Show(node, at, look, _ctx, _prefix + tickKey);
        field.Changed += changed;
        return field;
    }

    private Control Ramp(SkinField f, bool optional, SkinRampEditor.Look look)
    {
        var field = RampField(_r[f.Key], look, f.Key, (node, _) => Set(f.Key, node));
        if (!optional)
        {
            return field;
        }
        // Optional ramps (a filter's pair, a match's each end): off keeps the object's own colours.
        var key = _r[f.Key] != null;
        var toggle = SkinControls.Toggle(key, "Off leaves it out: those shades keep the racer's own colours");
        field.Visible = key;
        toggle.Toggled += pressed =>
        {
            field.Visible = pressed;
            if (pressed)
            {
                // Turning the ramp back on stores the colours the field currently shows, as plain
                // colours.
                Set(f.Key, SkinControls.Plain(field.Bar.Ramp.Colours));
            }
            else
            {
                Drop(f.Key);
            }
        };
        return SkinControls.Line(6, toggle, field);
    }

    // Index 0 is the palette above: the part that carries the most base colours.
    private static string Ordinal(int i) => i switch { 0 => "Biggest part", 1 => "2nd part", 2 => "3rd part", _ => $"{i + 1}th part" };

    private Control Ramps()
    {
        var list = _r["ramps"] as JsonArray;
        if (list == null)
        {
            // A missing list is seeded with one grey palette directly in the recipe. This fires no
            // Changed, so the preview only sees it with the next edit.
            _r["ramps"] = list = [SkinControls.Plain(Grey)];
        }
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        for (var i = 0; i < list.Count; i++)
        {
            // The handlers below capture this copy; capturing i would leave every one of them at
            // list.Count.
            var at = i;
            // Bigger parts take the earlier ramps: say which is which (issue report 22: G/P/W read as noise).
            var row = RampField(list[i], SkinRampEditor.Look.Smooth, $"ramps/{i}", (node, _) => { list[at] = node; Changed?.Invoke(); });
            var up = SkinControls.Small("↑", "Swap with the palette above (the bigger part's)", () =>
            {
                var moved = list[at];
                list.RemoveAt(at);
                // This only runs for at ≥ 1, because the first row's button is disabled, so at - 1
                // is never negative.
                list.Insert(at - 1, moved);
                Changed?.Invoke();
                Rebuild();
            });
            up.Disabled = i == 0;
            var remove = SkinControls.Small("×", "Take this palette out", () => { list.RemoveAt(at); Changed?.Invoke(); Rebuild(); });
            // The last palette can't be removed, so the list never empties.
            remove.Disabled = list.Count == 1;
            box.AddChild(SkinControls.Line(6, Tag(Ordinal(i), 88), row, up, remove));
        }
        var add = new Button { Text = "Add a palette", FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin, TooltipText = "A copy of the last palette, for the next part down" };
        // The new entry is a deep copy of the last one: a JsonNode can belong to one parent only,
        // and the two palettes must be edited apart.
        add.Pressed += () => { list.Add(list[^1]?.DeepClone()); Changed?.Invoke(); Rebuild(); };
        box.AddChild(add);
        return box;
    }

    private Control Levels()
    {
        var node = _r["levels"];
        var at = SkinControls.Ramp(node, _ctx.Palettes) ?? SkinRamp.Parse(Grey);
        var cuts = _r["cuts"] as JsonArray;
        var raw = cuts?.Select(c => SkinControls.Num(c) ?? 0.5).ToList();
        raw ??= [];
        // Pads to one cut per boundary, each halfway from the last cut to 1. With four colours and
        // no cuts this gives 0.5, 0.75, 0.875.
        while (raw.Count < at.Colours.Length - 1)
        {
            raw.Add(raw.Count == 0 ? 0.5 : Math.Min(1, (raw[^1] + 1) / 2));
        }
        // The first level always starts at 0. Any stored cuts beyond colours - 1 are left out of
        // the view.
        var cutsArr = new[] { 0.0 }.Concat(raw.Take(at.Colours.Length - 1)).ToArray(); // fewer stops means the top ones aren't cuts any more
        // Cuts are forced non-decreasing, so [0, 0.6, 0.4] shows as [0, 0.6, 0.6].
        for (var i = 1; i < cutsArr.Length; i++)
        {
            cutsArr[i] = Math.Max(cutsArr[i], cutsArr[i - 1]);
        }
        var editor = new SkinRampField();
        editor.Show(node, new SkinRamp(at.Colours, cutsArr), SkinRampEditor.Look.Hard, _ctx, _prefix + "levels");
        editor.Changed += (value, ramp) =>
        {
            _r["levels"] = value;
            // The leading 0 is not stored: cuts hold only the inner boundaries, rounded to 0.001.
            // Padding and clamping reach the recipe only on the first edit.
            _r["cuts"] = new JsonArray(ramp.At.Skip(1).Select(c => SkinControls.Number(c, 0.001)).ToArray());
            Changed?.Invoke();
        };
        return editor;
    }

    private Control Parts()
    {
        var parts = _r["parts"] as JsonObject;
        if (parts == null)
        {
            // An empty parts object is written straight into the recipe without a Changed.
            _r["parts"] = parts = [];
        }
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        var names = _ctx.PartNames(parts.Select(p => p.Key));
        if (names.Count == 0)
        {
            box.AddChild(SkinControls.Note("This racer has no colour parts baked."));
        }
        foreach (var name in names)
        {
            var part = _ctx.Parts?.Parts.FirstOrDefault(p => p.Name == name);
            // The part's own base colour: the swatch shows the race seed's face, so a designer sees what the part reads as today.
            var own = part?.Race is { } r ? SkinColour.FromLch(r.L, r.C, r.H) : 0x808080U;
            // Keep leaves the part alone; One colour points every shade at the new one; Palette walks the parent's ramp.
            var paint = parts[name] as JsonObject;
            // 0 Keep, 1 One colour, 2 Palette, matching Paints. A paint holding both keys reads as
            // Palette, and one holding neither reads as Keep.
            var mode = paint == null ? 0 : paint["ramp"] != null ? 2 : paint["to"] != null ? 1 : 0;
            var ownColour = SkinControls.Colour(own);
            // The share shows as a whole percent, so 0.237 reads 24%. Parts not on this racer get
            // muted colours and just the name.
            var role = DesignerTheme.Chip(part != null ? $"{name} · {Math.Round(part.Share * 100)}%" : name,
                part != null ? ownColour : DesignerTheme.Band, 13, part != null ? DesignerTheme.TextOn(ownColour) : DesignerTheme.Muted);
            role.TooltipText = part != null ? $"{part.Role} part, {Math.Round(part.Share * 100)}% of the racer" : "Not on this racer: another of its line has it";
            role.MouseFilter = MouseFilterEnum.Stop; // the tooltip rides a control that takes the pointer
            role.CustomMinimumSize = new Vector2(132, 0);
            role.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            var pick = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            foreach (var m in Paints)
            {
                pick.AddItem(m);
            }
            pick.Selected = mode;
            pick.TooltipText = "Keep its colours, give it one new colour (its shades keep their place), or walk a palette";
            pick.ItemSelected += i =>
            {
                if (i == 0)
                {
                    parts.Remove(name);
                }
                else if (i == 1)
                {
                    // One colour starts at the part's own base colour, so picking it changes
                    // little until the colour is edited.
                    parts[name] = new JsonObject { ["to"] = SkinColour.Hex(own) };
                }
                else
                {
                    // A fresh copy per pin: mutating one shared array would rewrite every part that was linked to it.
                    parts[name] = new JsonObject { ["ramp"] = Around(part?.Race is { } race ? ((double, double))(race.C, race.H) : null) };
                }
                Changed?.Invoke();
                Rebuild();
            };
            var row = SkinControls.Line(8, role, pick);
            // The nested controls are shown only when the paint object exists.
            if (mode == 1 && paint != null)
            {
                row.AddChild(SkinControls.Picker(SkinColour.Parse((string)paint["to"]), hex =>
                {
                    paint["to"] = hex;
                    Changed?.Invoke();
                }));
                // The spread and the follow: at the defaults this is what the part painted already.
                row.AddChild(SmallNumber(paint, "contrast", "Contrast", "How far apart its shades sit: above 1 darker darks and lighter lights", 0.3, 2, 0.05, 1));
                row.AddChild(SmallNumber(paint, "chromaFollow", "Follow", "How much each shade's own colour strength carries over (0 every shade as strong as the new colour)", 0, 1, 0.05, 0.6));
            }
            else if (mode == 2 && paint != null)
            {
                row.AddChild(RampField(paint["ramp"], SkinRampEditor.Look.Smooth, $"parts/{name}", (node, _) => { paint["ramp"] = node; Changed?.Invoke(); }));
            }
            box.AddChild(row);
        }
        return box;
    }

    // Four stops from dark to light in the part's own hue, each scaling the part's own chroma.
    private static JsonArray Around((double C, double H)? colour)
    {
        // Without a part colour the stops use chroma 0.08 at hue 0.
        var (c, h) = colour ?? (0.08, 0.0);
        // Each pair is a lightness and a chroma scale. With c = 0.1, the first stop is L 0.24 at
        // chroma 0.08 and the last is L 0.93 at chroma 0.045.
        return SkinControls.Plain(new[] { (0.24, 0.80), (0.48, 1.0), (0.72, 1.0), (0.93, 0.45) }
            .Select(s => SkinColour.FromLch(s.Item1, c * s.Item2, h)));
    }

    // A number's step and tip belong to one key each; a row owns its spin box rather than sharing one.
    private HBoxContainer SmallNumber(JsonObject owner, string key, string label, string tip, double min, double max, double step, double fallback)
    {
        var box = new SpinBox
        {
            MinValue = min,
            MaxValue = max,
            Step = step,
            Value = SkinControls.Num(owner[key]) ?? fallback,
            TooltipText = tip,
            CustomMinimumSize = new Vector2(76, 0),
            Alignment = HorizontalAlignment.Right,
            SelectAllOnFocus = true,
        };
        box.ValueChanged += v =>
        {
            // The key disappears where it is the default, so "off" writes itself without a checkbox per spin.
            if (Math.Abs(v - fallback) < step / 2)
            {
                owner.Remove(key);
            }
            else
            {
                owner[key] = SkinControls.Number(v, step);
            }
            Changed?.Invoke();
        };
        // Say what the small number is with its own name: the label before this box tells which key each spin edits.
        var lbl = Tag(label, 0);
        lbl.TooltipText = tip;
        lbl.MouseFilter = MouseFilterEnum.Stop; // the bubble rides a control that listens; a bare label showed nothing
        return SkinControls.Line(4, lbl, box);
    }

    private Control Bands()
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        var bands = _r["byHue"] as JsonArray;
        // When there is no byHue list, the loop does not run and only the add button shows.
        for (var i = 0; bands != null && i < bands.Count; i++)
        {
            if (bands[i] is not JsonObject band)
            {
                continue;
            }
            var at = i;
            var hues = band["hues"] as JsonArray;
            // A band missing either end of its hues shows 0 to 60 until it is dragged.
            double from = SkinControls.Num(hues?[0]) ?? 0, to = SkinControls.Num(hues?[1]) ?? 60;
            var label = new LineEdit { Text = (string)band["label"] ?? "", PlaceholderText = "Leaves", CustomMinimumSize = new Vector2(96, 0), TooltipText = "A name for the band, for you" };
            label.TextSubmitted += t => SetLabel(band, t);
            // Leaving the box commits too, or the name dies unless Enter was remembered.
            label.FocusExited += () => SetLabel(band, label.Text);
            // The hue range shown where it's cut, with the band's reach in degrees beside it.
            var range = new SkinHueRange();
            range.Show(from, to);
            var shown = DesignerTheme.Text($"{from:0}°–{to:0}°", DesignerTheme.Mono, 13, DesignerTheme.Soft);
            shown.CustomMinimumSize = new Vector2(84, 0);
            shown.VerticalAlignment = VerticalAlignment.Center;
            range.Changed += (a, b) =>
            {
                band["hues"] = new JsonArray(SkinControls.Number(a, 1), SkinControls.Number(b, 1));
                shown.Text = $"{a:0}°–{b:0}°";
                Changed?.Invoke();
            };
            // The row then: name, the band's hue marks, its reach, where it starts pushing (0 every colourful part counts).
            var row = SkinControls.Line(6, label, range, shown, SmallNumber(band, "minChroma", "Min colour", "Only parts at least this colourful join the band, so greys and pale shades don't", 0, 0.3, 0.01, 0), SkinControls.Small("×", "Take this band out", () =>
            {
                bands.RemoveAt(at);
                // Removing the last band drops the key, so an empty list is never stored.
                if (bands.Count == 0)
                {
                    _r.Remove("byHue");
                }
                Changed?.Invoke();
                Rebuild();
            }));
            box.AddChild(row);
            box.AddChild(RampField(band["ramp"], SkinRampEditor.Look.Smooth, $"byHue/{i}", (node, _) => { band["ramp"] = node; Changed?.Invoke(); }));
        }
        var add = new Button { Text = "Add a hue band", FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        add.Pressed += () =>
        {
            // The list is created on the first add.
            var list = _r["byHue"] as JsonArray ?? (JsonArray)(_r["byHue"] = new JsonArray());
            list.Add(new JsonObject
            {
                ["hues"] = new JsonArray((JsonNode)100, (JsonNode)170),
                ["minChroma"] = 0.1,
                ["ramp"] = SkinControls.Plain("#1e3a1a", "#3a6e30", "#76b050", "#c0e890"),
                ["label"] = "Leaves",
            });
            Changed?.Invoke();
            Rebuild();
        };
        box.AddChild(add);
        return box;
    }

    private void SetLabel(JsonObject band, string text)
    {
        // Pressing Enter and then leaving the box reaches here twice. Only the first call, the one
        // that changes the text, reports a change.
        if (((string)band["label"] ?? "") == text)
        {
            return;
        }
        // An empty name removes the key rather than storing an empty string.
        if (text.Length == 0)
        {
            band.Remove("label");
        }
        else
        {
            band["label"] = text;
        }

        Changed?.Invoke();
    }

    private Control Nested(SkinField f)
    {
        var inner = _r[f.Key] as JsonObject;
        if (inner == null)
        {
            // A missing nested recipe starts as a ramps recipe and is written in place without a
            // Changed.
            _r[f.Key] = inner = SkinRecipeSpec.Start("ramps");
        }
        var editor = new SkinRecipeEditor();
        editor.Show(inner, _ctx, _prefix + f.Key + "/", nested: true);
        // The nested editor swaps its kind into this recipe's key, and forwards its edits up as
        // this editor's own.
        editor.Replaced += o => _r[f.Key] = o;
        editor.Changed += () => Changed?.Invoke();
        var panel = new VBoxContainer();
        panel.AddChild(DesignerTheme.Heading(f.Label));
        panel.AddChild(SkinControls.Note(f.Tip));
        panel.AddChild(editor);
        var box = new PanelContainer();
        box.AddThemeStyleboxOverride("panel", DesignerTheme.Box(DesignerTheme.Well, 8, 10, 8, null, 1));
        box.AddChild(panel);
        return box;
    }
}
