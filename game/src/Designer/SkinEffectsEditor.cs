namespace TorsaTec.Game.Designer;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using TorsaTec.Design.Skins;

/// <summary>
/// The skin's per-kind effects.
/// </summary>
public partial class SkinEffectsEditor : VBoxContainer
{
    /// <summary>
    /// What Effects the preview shows at: full, reduced, off.
    /// </summary>
    private int _preview;

    /// <summary>
    /// Raised whenever an effect is added, removed, moved or edited.
    /// </summary>
    public event Action Changed;

    /// <summary>
    /// Asks for the preview to be run over again.
    /// </summary>
    public event Action PreviewChanged;

    /// <summary>
    /// The button that adds an effect.
    /// </summary>
    public MenuButton AddMenu { get; private set; }

    /// <summary>
    /// The Full/Reduced/Off preview buttons, offered to the preview row.
    /// </summary>
    public IReadOnlyList<Button> PreviewButtons => _previewButtons;

    /// <summary>
    /// What is being shown.
    /// </summary>
    private JsonArray _fx = [];

    /// <summary>
    /// What it is being edited through.
    /// </summary>
    private SkinEditContext _ctx = new();

    /// <summary>
    /// The Full/Reduced/Off buttons, offered to the preview row.
    /// </summary>
    private readonly List<Button> _previewButtons = [];

    /// <summary>
    /// The preview modes' labels.
    /// </summary>
    private static readonly string[] PreviewNames = ["Full", "Reduced", "Off"];

    /// <summary>
    /// What each blend mode does to the racer's own colour.
    /// </summary>
    private static readonly string[] BlendTips =
        [
            "Mix: its colour replaces the racer's, as strong as Strength",
            "Add: its colour lightens the racer's, like light",
            "Multiply: its colour darkens the racer's, like tinted glass",
            "Screen: its colour lightens the racer's softly, never past white",
        ];

    /// <summary>
    /// Picture key, label.
    /// </summary>
    private static readonly (string Key, string Label)[] WherePictures =
        [
            ("race", "Race"),
            ("portrait", "Portraits"),
            ("cutaway", "Cutaways"),
        ];

    public SkinEffectsEditor()
    {
        AddThemeConstantOverride("separation", 8);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    /// <summary>
    /// Takes a manifest's effect list, as the editor's working copy.
    /// </summary>
    public void Show(JsonArray effects, SkinEditContext ctx)
    {
        // The array is kept, not copied: edits here change the manifest's list in place.
        _fx = effects;
        _ctx = ctx;
        Build();
    }

    /// <summary>
    /// Rebuilds, but never while a control is still firing.
    /// </summary>
    private void Rebuild() => Callable.From(Build).CallDeferred();

    /// <summary>
    /// Lays out the preview row and one card per effect.
    /// </summary>
    private void Build()
    {
        // RemoveChild first so the new layout is built at once; QueueFree alone would leave the
        // old children in place until the frame ends.
        foreach (var child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }
        // The preview buttons are made again below, so stale ones from the last build must not
        // stay in the list.
        _previewButtons.Clear();
        AddChild(PreviewRow());
        // The moment row only shows while some effect plays or strengthens at a moment.
        if (_fx.OfType<JsonObject>().Any(e => e["when"] != null || e["boost"] != null))
        {
            AddChild(MomentRow());
        }
        if (_fx.Count == 0)
        {
            AddChild(SkinControls.Note("No effects: the skin is its colours alone."));
        }
        for (var i = 0; i < _fx.Count; i++)
        {
            if (_fx[i] is JsonObject effect)
            {
                AddChild(Card(effect, i));
            }
        }
        AddMenu = new MenuButton
        {
            Text = "Add effect ▾",
            FocusMode = FocusModeEnum.None,
            Flat = false,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        var menu = AddMenu.GetPopup();
        menu.AddSeparator("On the body");
        foreach (var kind in SkinRecipeSpec.EffectKinds.Where(k => SkinEffect.BodyKinds.Contains(k.Key)))
        {
            AddKind(menu, kind);
        }
        menu.AddSeparator("Round it");
        foreach (var kind in SkinRecipeSpec.EffectKinds.Where(k => SkinEffect.ParticleKinds.Contains(k.Key)))
        {
            AddKind(menu, kind);
        }
        // Ids were set to the kind's index in EffectKinds, so the id picks the kind directly.
        menu.IdPressed += id => Add(SkinRecipeSpec.EffectKinds[id].Key);
        AddChild(AddMenu);
    }

    /// <summary>
    /// Puts a kind in the add menu, a body effect once only.
    /// </summary>
    /// <remarks>
    /// The tooltip is set on the item index, which a separator shifts, so the index is looked up from the item's id.
    /// </remarks>
    private void AddKind(PopupMenu menu, SkinEffectKind k)
    {
        // The item id is the kind's index in EffectKinds, so IdPressed can map straight back to
        // the kind whatever separators sit between items.
        var i = Array.IndexOf(SkinRecipeSpec.EffectKinds, k);
        menu.AddItem(k.Label, i);
        // Separators take item indices too, so the id's index differs from the id; tooltip and
        // disabled state go by index.
        var n = menu.GetItemIndex(i);
        menu.SetItemTooltip(n, k.Tip);
        // Body kinds may appear once per skin, so one already on is greyed out; particle kinds can
        // be added again and again.
        if (SkinEffect.BodyKinds.Contains(k.Key) && Kinds().Contains(k.Key))
        {
            menu.SetItemDisabled(n, true);
        }
    }

    /// <summary>
    /// Kinds already on, the one being edited left out of it.
    /// </summary>
    private IEnumerable<string> Kinds(JsonObject except = null) =>
        _fx.OfType<JsonObject>().Where(e => e != except).Select(e => (string)e["kind"] ?? "");

    /// <summary>
    /// What to show the skin as: players' Effects settings, or none of them.
    /// </summary>
    private Control PreviewRow()
    {
        var row = SkinControls.Line();
        var label = DesignerTheme.Text("Players on", DesignerTheme.Semi, 14, DesignerTheme.Soft);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TooltipText = "The Effects setting in Options. Reduced drops the flicker (Ghostly flicker, Glitch) and half the particles; Off shows the colours alone.";
        label.MouseFilter = MouseFilterEnum.Stop;
        row.AddChild(label);
        var group = new ButtonGroup();
        for (var i = 0; i < PreviewNames.Length; i++)
        {
            var mode = i;
            var button = new Button
            {
                Text = PreviewNames[i],
                ToggleMode = true,
                ButtonGroup = group,
                ButtonPressed = i == _preview,
                FocusMode = FocusModeEnum.None,
                TooltipText = "Preview the skin as players with Effects on " + PreviewNames[i] + " see it",
            };
            button.Pressed += () => SetPreview(mode);
            _previewButtons.Add(button);
            row.AddChild(button);
        }
        row.AddChild(DesignerTheme.Text("see", DesignerTheme.Semi, 14, DesignerTheme.Soft));
        return row;
    }

    /// <summary>
    /// A button per race moment that plays it on the previews, shown when an effect plays or strengthens at moments.
    /// </summary>
    private Control MomentRow()
    {
        var row = SkinControls.Line();
        var label = DesignerTheme.Text("Try", DesignerTheme.Semi, 14, DesignerTheme.Soft);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);
        foreach (var moment in SkinMoments.Names)
        {
            var button = SkinControls.Small(
                SkinMoments.Label(moment),
                "Play the " + SkinMoments.Label(moment).ToLowerInvariant() + " on the previews, as a race would",
                () => SkinRacePreview.Try(moment));
            row.AddChild(button);
        }
        return row;
    }

    /// <summary>
    /// Turns a Full/Reduced/Off value into what the preview asks of <see cref="SkinFx"/>.
    /// </summary>
    /// <remarks>Full is effects on, Reduced is effects on and reduced, anything else is effects off.</remarks>
    public void SetPreview(int mode)
    {
        _preview = mode;
        for (var i = 0; i < _previewButtons.Count; i++)
        {
            // SetPressedNoSignal keeps this from firing Pressed and calling SetPreview again.
            _previewButtons[i].SetPressedNoSignal(i == mode);
        }
        // The pair handed to SkinFx is (effects on, reduced): 0 is (true, false), 1 is (true,
        // true), anything else (false, false).
        SkinFx.Preview = mode switch
        {
            0 => (true, false),
            1 => (true, true),
            _ => (false, false),
        };
        PreviewChanged?.Invoke();
    }

    /// <summary>
    /// Puts a new effect of the kind at the end, drawing from the racer's first part where the kind takes parts.
    /// </summary>
    public void Add(string kind)
    {
        var effect = new JsonObject { ["kind"] = kind };
        var spec = SkinRecipeSpec.EffectKind(kind);
        // A new cycle starts with a warm ramp that climbs and comes back down, so it loops
        // smoothly.
        if (kind == "cycle")
        {
            effect["ramp"] = SkinControls.Plain(["#d43400", "#ff7a10", "#ffc23a", "#fff2a8", "#ffc23a", "#ff7a10"]);
        }
        if (spec != null && spec.From)
        {
            // Kinds that take parts start drawing from the racer's first part, except stars, where
            // no part means the whole body.
            var first = _ctx.PartNames(null).FirstOrDefault();
            if (first != null && kind != "stars")
            {
                effect["from"] = new JsonArray((JsonNode)first);
            }
        }
        _fx.Add(effect);
        Changed?.Invoke();
        Rebuild();
    }

    /// <summary>
    /// A card for one effect: what it is, the controls it calls for, when it shows.
    /// </summary>
    private Control Card(JsonObject e, int i)
    {
        var kind = (string)e["kind"] ?? "";
        var spec = SkinRecipeSpec.EffectKind(kind);
        VBoxContainer column = new();
        column.AddThemeConstantOverride("separation", 6);

        var picker = new OptionButton { FocusMode = FocusModeEnum.None };
        // This effect's own kind is left out so it stays pickable on its own card.
        var taken = Kinds(e).ToHashSet();
        foreach (var k in SkinRecipeSpec.EffectKinds)
        {
            picker.AddItem(k.Label);
            picker.SetItemTooltip(picker.ItemCount - 1, k.Tip);
            if (SkinEffect.BodyKinds.Contains(k.Key) && taken.Contains(k.Key))
            {
                picker.SetItemDisabled(picker.ItemCount - 1, true);
            }
        }
        // Gives -1, no selection, when the kind is not a known one.
        picker.Selected = Array.FindIndex(SkinRecipeSpec.EffectKinds, k => k.Key == kind);
        picker.ItemSelected += n => SetKind(e, SkinRecipeSpec.EffectKinds[n].Key);

        var number = DesignerTheme.Text($"{i + 1}", DesignerTheme.Bold, 16, DesignerTheme.AccentInk);
        number.VerticalAlignment = VerticalAlignment.Center;
        number.CustomMinimumSize = new Vector2(18, 0);
        // The index is captured at build time; every move rebuilds, so the cards' indices stay
        // current.
        var up = SkinControls.Small("↑", "Run it earlier (colour effects lay over the ones before them)", () => Swap(i, i - 1));
        up.Disabled = i == 0;
        var down = SkinControls.Small("↓", "Run it later", () => Swap(i, i + 1));
        down.Disabled = i == _fx.Count - 1;
        var remove = SkinControls.Small("×", "Take this effect out", () =>
        {
            // Removes by the build-time index, which the rebuild below keeps in step.
            _fx.RemoveAt(i);
            Changed?.Invoke();
            Rebuild();
        });
        column.AddChild(SkinControls.Line(6, number, picker, new() { SizeFlagsHorizontal = SizeFlags.ExpandFill }, up, down, remove));

        // An unknown kind gets only the picker, so it can be switched to a real one.
        if (spec == null)
        {
            column.AddChild(SkinControls.Note("There is no effect \"" + kind + "\". Pick one above."));
            return Panel(column);
        }
        column.AddChild(SkinControls.Note(spec.Tip));

        if (spec.From)
        {
            column.AddChild(SkinControls.Row("From", kind == "stars" ? "None picked: the whole body." : "The parts it comes from.", FromChips(e), 96));
        }
        if (spec.Colour)
        {
            column.AddChild(SkinControls.Row("Colour", "Off uses the effect's own colour.", ColourRow(e), 96));
        }
        if (spec.Ramp)
        {
            var ramp = new SkinRampField();
            var raw = e["ramp"];
            // When the effect holds no readable ramp, a two-colour ramp stands in for the display
            // until it is edited.
            ramp.Show(raw, SkinControls.Ramp(raw, _ctx.Palettes) ?? SkinRamp.Parse(["#402010", "#ffd080"]), SkinRampEditor.Look.Steps, _ctx, $"fx/{i}");
            ramp.Changed += (value, _) =>
            {
                e["ramp"] = value;
                Changed?.Invoke();
            };
            column.AddChild(SkinControls.Row("Colours", "The colours it flows through, in order and round again. Repeat colours back down for a smooth loop.", ramp, 96));
        }
        if (spec.Hues)
        {
            var band = e["hues"] as JsonArray;
            SkinHueRange hues = new();
            // No hue band stored shows 150 to 300.
            hues.Show(SkinControls.Num(band?[0]) ?? 150, SkinControls.Num(band?[1]) ?? 300);
            hues.Changed += (a, b) =>
            {
                e["hues"] = new JsonArray(SkinControls.Number(a), SkinControls.Number(b));
                Changed?.Invoke();
            };
            column.AddChild(SkinControls.Row("Hues", "The band of colours the lights drift through.", hues, 96));
        }
        if (spec.Wave)
        {
            column.AddChild(Slider(e, "wave", "Ripple", "How much the flow slants across the body. 0 moves every row together.", 0, 0.3, 0.005, 0.05));
            column.AddChild(Slider(e, "stops", "Across a part", "How many of its colours span a part from dark to light at once.", 2, 8, 1, 4));
        }
        column.AddChild(Slider(e, "strength", "Strength", StrengthTip(kind), 0, 1, 0.05, 1));
        var cycle = kind == "cycle";
        // On a cycle speed is turns a second with range 0–2; on other kinds a pace factor up to 3
        // with 1 as usual.
        column.AddChild(Slider(e, "speed", cycle ? "Speed" : "Pace", cycle ? "Times a second the colours go round." : "How fast it runs. 1 is the usual pace.", 0, cycle ? 2 : 3, 0.05, SkinEffect.DefaultSpeed(kind)));

        if (spec.Blends)
        {
            var blend = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
            for (var m = 0; m < SkinEffect.BlendModes.Length; m++)
            {
                blend.AddItem(char.ToUpperInvariant(SkinEffect.BlendModes[m][0]) + SkinEffect.BlendModes[m][1..]);
                blend.SetItemTooltip(m, BlendTips[m]);
            }
            // An unset or unknown blend shows as the first mode, mix.
            blend.Selected = Math.Max(0, Array.IndexOf(SkinEffect.BlendModes, (string)e["blend"] ?? "mix"));
            blend.ItemSelected += n =>
            {
                // The first mode, mix, is the default, so it is stored as no "blend" key.
                if (n == 0)
                {
                    e.Remove("blend");
                }
                else
                {
                    e["blend"] = SkinEffect.BlendModes[n];
                }
                Changed?.Invoke();
            };
            column.AddChild(SkinControls.Row("Blend", "How its colour lays over the racer's: Mix replaces it, Add lightens it like light, Multiply darkens it like tinted glass, Screen lightens it softly.", SkinControls.Line(6, blend, new() { SizeFlagsHorizontal = SizeFlags.ExpandFill }), 96));
        }

        column.AddChild(SkinControls.Row("Plays", "Always, or only at a race moment: as the signature move fires, through the last spurt, just after an overtake, from the win on, or while it rains.", MomentPick(e, "when", "Always"), 96));
        column.AddChild(SkinControls.Row("Stronger", "Turns it up to full at a race moment, with particles coming three times as fast.", MomentPick(e, "boost", "Never"), 96));
        column.AddChild(SkinControls.Row("Shows on", "The kinds of picture it runs on. None picked: all of them.", WhereChips(e), 96));
        var during = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        foreach (var label in new[] { "Always", "Running", "Standing" })
        {
            during.AddItem(label);
        }
        // IndexOf gives -1 for no or an unknown pose; +1 makes that item 0, "Always".
        during.Selected = Math.Max(0, Array.IndexOf(SkinEffect.Poses, (string)e["during"]) + 1);
        during.ItemSelected += n =>
        {
            if (n == 0)
            {
                e.Remove("during");
            }
            else
            {
                // Items after the first line up with Poses shifted by one.
                e["during"] = SkinEffect.Poses[n - 1];
            }
            Changed?.Invoke();
        };
        var beat = SkinControls.Toggle(e["beat"] is JsonValue v && v.TryGetValue(out bool b) && b, "Pulses in time with the racer's steps, like a flame flickering as it runs");
        beat.Text = "Pulses with its steps";
        beat.Toggled += pressed =>
        {
            if (pressed)
            {
                e["beat"] = true;
            }
            else
            {
                e.Remove("beat");
            }
            Changed?.Invoke();
        };
        column.AddChild(SkinControls.Row("While", "Running or standing (at the gate, after the finish), or always. Pulsing is left out on Reduced effects.", SkinControls.Line(10, during, beat, new() { SizeFlagsHorizontal = SizeFlags.ExpandFill }), 96));
        return Panel(column);
    }

    /// <summary>
    /// Which pictures an effect runs on, a chip per picture.
    /// </summary>
    /// <remarks>
    /// The list is written in picture order, each picture once, and all three picked is written as no
    /// <c>"where"</c> at all.
    /// </remarks>
    private Control WhereChips(JsonObject e)
    {
        var where = e["where"] switch
        {
            // Accepts a single string as well as a list.
            JsonArray a => a.Select(n => (string)n ?? "").ToList(),
            JsonValue v when v.TryGetValue(out string text) => [text],
            _ => [],
        };
        HFlowContainer flow = DesignerTheme.Flow();
        foreach (var (key, label) in WherePictures)
        {
            var chip = new Button { Text = label, ToggleMode = true, ButtonPressed = where.Count == 0 || where.Contains(key), FocusMode = FocusModeEnum.None };
            chip.Toggled += pressed =>
            {
                // No "where" means every picture, so an empty list is filled with all of them
                // before this chip is unpicked from it.
                if (where.Count == 0 && !pressed)
                {
                    where.AddRange(WherePictures.Select(w => w.Key));
                }
                if (pressed && !where.Contains(key))
                {
                    where.Add(key);
                }
                if (!pressed)
                {
                    where.Remove(key);
                }
                // Both none picked and all picked mean every picture, so either is stored as no
                // "where".
                if (where.Count == 0 || where.Count == WherePictures.Length)
                {
                    e.Remove("where");
                }
                else
                {
                    // Written in WherePictures order, whatever order the chips were toggled in.
                    e["where"] = new JsonArray([.. WherePictures.Select(w => w.Key).Where(where.Contains).Select(k => (JsonNode)JsonValue.Create(k))]);
                }
                Changed?.Invoke();
            };
            flow.AddChild(chip);
        }
        return flow;
    }

    /// <summary>
    /// A pick of race moments for one key, the first item meaning none.
    /// </summary>
    private Control MomentPick(JsonObject e, string key, string none)
    {
        var picker = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        picker.AddItem(none);
        foreach (var moment in SkinMoments.Names)
        {
            picker.AddItem(SkinMoments.Label(moment));
        }
        // IndexOf gives -1 for an unset or unknown moment, which +1 turns into item 0, the "none"
        // item.
        picker.Selected = Math.Max(0, Array.IndexOf(SkinMoments.Names, (string)e[key]) + 1);
        picker.ItemSelected += n =>
        {
            // Taken before the change to tell whether this edit turned the effect's trigger on or
            // off.
            var wasTrigger = e["when"] != null || e["boost"] != null;
            if (n == 0)
            {
                e.Remove(key);
            }
            else
            {
                e[key] = SkinMoments.Names[n - 1];
            }
            Changed?.Invoke();
            // The moment row depends on whether any effect has a trigger, so rebuild when this
            // effect gained or lost one, or when it is the only one that had one (the row may have
            // to go).
            if (wasTrigger != (e["when"] != null || e["boost"] != null) || _fx.OfType<JsonObject>().Count(x => x["when"] != null || x["boost"] != null) <= 1)
            {
                Rebuild();
            }
        };
        return SkinControls.Line(6, picker, new() { SizeFlagsHorizontal = SizeFlags.ExpandFill });
    }

    /// <summary>The strength slider's tip, what it amounts to for this kind.</summary>
    private static string StrengthTip(string kind) => kind switch
    {
        "cycle" or "sheen" or "aurora" or "holo" => "How much of its colour shows over the racer's.",
        "shimmer" => "How many rows waver.",
        "ghost" => "How far the body fades.",
        "glitch" => "How often rows tear.",
        "aura" => "How bright the ring is.",
        _ => "How many there are.",
    };

    /// <summary>Wraps a card's column in the panel the rest of the recolour page uses.</summary>
    private static PanelContainer Panel(Control content)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", DesignerTheme.Box(DesignerTheme.Well, 8, 10, 8));
        panel.AddChild(content);
        return panel;
    }

    /// <summary>Moves an effect up or down, which is where it runs in the stack.</summary>
    private void Swap(int a, int b)
    {
        // Only the target is checked; the arrows are disabled at the ends, so b is the only index
        // that can leave the list.
        if (b < 0 || b >= _fx.Count)
        {
            return;
        }
        // Removing then inserting at b moves the effect one step for adjacent a and b, the only
        // way the arrows call it.
        var from = _fx[a];
        _fx.RemoveAt(a);
        _fx.Insert(b, from);
        Changed?.Invoke();
        Rebuild();
    }

    /// <summary>A different kind on an existing effect: the controls change to match, and dead ones go.</summary>
    private void SetKind(JsonObject e, string kind)
    {
        var was = (string)e["kind"] ?? "";
        if (was == kind)
        {
            return;
        }
        var spec = SkinRecipeSpec.EffectKind(kind);
        e["kind"] = kind;
        // Keys the new kind has no control for are dropped, so they do not linger unseen in the
        // manifest.
        if (!spec.From)
        {
            e.Remove("from");
        }
        if (!spec.Colour)
        {
            e.Remove("color");
        }
        if (!spec.Ramp)
        {
            e.Remove("ramp");
        }
        else if (e["ramp"] == null)
        {
            e["ramp"] = SkinControls.Plain(["#d43400", "#ff7a10", "#ffc23a", "#fff2a8", "#ffc23a", "#ff7a10"]);
        }
        if (!spec.Hues)
        {
            e.Remove("hues");
        }
        if (!spec.Wave)
        {
            e.Remove("wave");
            e.Remove("stops");
        }
        if (!spec.Blends)
        {
            e.Remove("blend");
        }
        // Speed means something else on a cycle, so it goes when switching to or from one.
        if ((was == "cycle") != (kind == "cycle"))
        {
            e.Remove("speed");
        }
        Changed?.Invoke();
        Rebuild();
    }

    /// <summary>Parts an effect draws from, a chip per part of the racer's, the picked ones toggled on.</summary>
    private Control FromChips(JsonObject e)
    {
        var from = e["from"] switch
        {
            JsonArray a => a.Select(n => (string)n ?? "").ToList(),
            JsonValue v when v.TryGetValue(out string one) => [one],
            _ => [],
        };
        HFlowContainer flow = DesignerTheme.Flow();
        var names = _ctx.PartNames(from);
        // PartNames is given the picked names, so a picked part the racer lacks can still be
        // listed and unpicked.
        if (names.Count == 0)
        {
            flow.AddChild(SkinControls.Note("This racer has no colour parts baked."));
        }
        foreach (var name in names)
        {
            var part = _ctx.Parts?.Parts.FirstOrDefault(p => p.Name == name);
            var chip = new Button
            {
                Text = part != null ? name : name + " (not on this racer)",
                ToggleMode = true,
                ButtonPressed = from.Contains(name),
                FocusMode = FocusModeEnum.None,
                TooltipText = part != null ? $"{Math.Round(part.Share * 100)}% of the racer" : "Named here, but this racer has no part by that name",
            };
            // Only parts with a five-value Race colour get a swatch; its first three values are
            // read as LCh.
            if (part?.Race is (double r, double g, double l, double _, double _))
            {
                chip.Icon = SkinControls.Strip(SkinRamp.Even([SkinColour.FromLch(r, g, l)]), 12, 12);
            }
            chip.Toggled += on =>
            {
                if (on && !from.Contains(name))
                {
                    from.Add(name);
                }
                if (!on)
                {
                    from.Remove(name);
                }
                // No parts picked is stored as no "from".
                if (from.Count == 0)
                {
                    e.Remove("from");
                }
                else
                {
                    e["from"] = new JsonArray([.. from.Select(n => (JsonNode)JsonValue.Create(n))]);
                }
                Changed?.Invoke();
            };
            flow.AddChild(chip);
        }
        return flow;
    }

    /// <summary>An Off button beside the colour picker: the effect's own colour shows instead.</summary>
    private Control ColourRow(JsonObject e)
    {
        var hex = (string)e["color"];
        // With no colour set the picker starts at white and stays disabled until the toggle turns
        // it on.
        ColorPickerButton picker = SkinControls.Picker(hex != null ? (uint)SkinColour.Parse(hex) : 0xffffff, v =>
        {
            e["color"] = v;
            Changed?.Invoke();
        });
        picker.Disabled = hex == null;
        var off = SkinControls.Toggle(hex != null, "Off uses the effect's own colour");
        off.Toggled += on =>
        {
            picker.Disabled = !on;
            if (on)
            {
                // Turning it on writes the picker's current colour, so the effect has a colour
                // right away.
                e["color"] = SkinControls.Hex(picker.Color);
            }
            else
            {
                e.Remove("color");
            }
            Changed?.Invoke();
        };
        return SkinControls.Line(6, off, picker, new() { SizeFlagsHorizontal = SizeFlags.ExpandFill });
    }

    /// <summary>
    /// A labelled slider for one numeric key, left unset when it is at its default.
    /// </summary>
    private Control Slider(JsonObject e, string key, string label, string tip, double min, double max, double step, double fallback)
    {
        var value = SkinControls.Num(e[key]) ?? fallback;
        var row = SkinControls.Slider(min, max, step, value, v =>
        {
            // Within half a step of the default counts as the default and is stored as no key;
            // e.g. strength 0.98 with step 0.05 and default 1 is removed.
            if (Math.Abs(v - fallback) < step / 2)
            {
                e.Remove(key);
            }
            else
            {
                e[key] = SkinControls.Number(v, step);
            }
            Changed?.Invoke();
        }, out _);
        return SkinControls.Row(label, tip, row, 96);
    }
}
