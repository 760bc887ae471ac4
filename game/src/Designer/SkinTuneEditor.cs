/*
 * Builds the Godot panel that edits a JSON skin recipe and the skin's saved entry. Show stores the
 * recipe, test context, entry, target and racer, then Build throws away every child and lays out
 * each section again from that state. Recipe edits (keep, tune, hue, source colours, strength)
 * change `_recipe` in place and raise Changed. Entry edits (shiny policy, variants, racer changes)
 * are handed to WriteEntry with a name for undo, and target switches go through EditFor. Handlers
 * that add, rename or drop a card call Rebuild so the layout follows the new recipe.
 */
using System.Text.Json.Nodes;
using Godot;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

/// The Tune tab of the skin editor: what the artist adds to the painted recipe. Keep
/// chips (parts left in the racer's own colours, by name), tune cards (contrast, light,
/// colour per part), strength sliders per picture, the shiny policy, rare variants,
/// and the per-racer changes (change this racer only, edit just one). Entry writes
/// go through WriteEntry, each named for undo.
public partial class SkinTuneEditor : VBoxContainer
{
    // The part words the keep chips offer, and the tune cards bar the outlines: the
    // recipe's own part names come after these.
    static readonly (string, string)[] Picks = [
        ("lines", "Outlines"), ("accents", "Accents"), ("whites", "Whites"),
        ("biggest", "Biggest part"), ("second", "2nd part"), ("third", "3rd part")];

    // The three pictures a skin paints, for the strength sliders: key, title, tooltip.
    static readonly (string, string, string)[] Pictures = [
        ("race", "Race", "The race sprite, and the HUD's small portrait"),
        ("portrait", "Portraits", "Career and standings portraits, and the cutaways' emotion portraits"),
        ("cutaway", "Cutaways", "The battle sprite in a signature cutaway")];

    /// <summary>
    /// Only read for the "Change just…" button at the end of Build, which is hidden when this is
    /// null.
    /// </summary>
    Species? _racer;             // the sheet's racer, for the edit-just-this-racer row

    /// <summary>
    /// Raised after edits to `_recipe` only; entry edits in this class go to WriteEntry instead and
    /// do not raise it.
    /// </summary>
    public event Action? Changed;        // a change to the recipe
    public Button AddVariantButton { get; private set; } = null!;

    JsonObject _recipe = [], _entry = [];       // what to show, from Show; both edited in place
    SkinEditContext _ctx = new();
    SkinTarget _target = SkinTarget.Everyone;

    /// <summary>
    /// Both hooks default to no-ops, so the panel edits nothing outside itself until a host sets
    /// them.
    /// </summary>
    public Action<string, JsonObject?> WriteEntry { get; set; } = (_, _) => { };    // an edit's whole saved entry, named for undo
    public Action<SkinTarget> EditFor { get; set; } = _ => { };                     // move the editor to another target
    /// <summary>
    /// The default labels a racer by number, e.g. dex 25 gives "#25".
    /// </summary>
    public Func<int, string> RacerName { get; set; } = dex => $"#{dex}";

    public SkinTuneEditor()
    {
        AddThemeConstantOverride("separation", 8);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    /// Shows the edit's state: the recipe, its test context, its saved entry (for variants
    /// and per-racer ends), naming the target for the notes.
    public void Show(JsonObject recipe, SkinEditContext ctx, JsonObject entry,
                     SkinTarget target, Species? racer)
    {
        (_recipe, _ctx, _entry, _target, _racer) = (recipe, ctx, entry, target, racer);
        // Every Show rebuilds from scratch, so any control built earlier reads only the state
        // passed here.
        Build();
    }

    /// <summary>
    /// Build is deferred to idle time so that the control whose signal asked for it can finish that
    /// signal before it is removed and freed.
    /// </summary>
    void Rebuild() => Callable.From(Build).CallDeferred();

    void Build()
    {
        // GetChildren returns an array, so removing children while looping over it is fine.
        foreach (var child in GetChildren())
        {
            // Children are detached at once because QueueFree only frees them at the end of the
            // frame, and the new rows must not sit alongside them until then.
            RemoveChild(child);
            child.QueueFree();
        }

        // A racer target's Id is parsed as a whole number, so it must hold a dex number. A variant
        // target shows its saved name, or its key if no variant with that key has one.
        string whom = _target.Kind switch
        {
            "racer" => $"just {RacerName(int.Parse(_target.Id))}",
            "variant" => $"the rare {SkinEdits.Variants(_entry).FirstOrDefault(v => (string?)v["key"] == _target.Id)?["name"] ?? _target.Id}",
            "shiny" => "shiny racers",
            _ => "everyone who wears it",
        };
        AddChild(SkinControls.Note($"These change the skin for {whom}."));

        AddChild(DesignerTheme.Heading("Keep as drawn"));
        AddChild(SkinControls.Note("Parts left in the racer's own colours, like red cheeks or a tail flame."));
        AddChild(KeepChips());

        AddChild(DesignerTheme.Heading("Tune parts"));
        AddChild(SkinControls.Note("After painting, nudge a part: spread its lights and darks or pull them in, lift or darken it, make it stronger or greyer."));
        // A recipe with no "tune" object shows no cards. The list copy keeps the loop steady while
        // card handlers change the map.
        var tuneMap = _recipe["tune"] as JsonObject ?? [];
        foreach (var (key, card) in tuneMap.ToList())
            if (card is JsonObject c) AddChild(TuneCard(key, c));
        var tuneAdd = SkinControls.Small("Tune a part", "A new card for a part to nudge", AddTune);
        tuneAdd.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        AddChild(tuneAdd);

        AddChild(DesignerTheme.Heading("Colour"));
        // With fallback 0, turning back to 0° drops "hueShift" from the recipe.
        AddChild(SkinControls.Row("Turn hues", "Turns every colour round the colour wheel by this many degrees, outlines and greys aside. A quick way to make a rare variant.", Slider(_recipe, "hueShift", -180, 180, 5, 0), 110));
        var from = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        from.AddItem("Its own colours");
        from.AddItem("Its shiny colours");
        from.Selected = (string?)_recipe["from"] == "shiny" ? 1 : 0;
        // Only the shiny choice is stored; choosing own colours removes "from", so an absent key
        // means own colours.
        from.ItemSelected += n => { if (n == 1) _recipe["from"] = "shiny"; else _recipe.Remove("from"); Changed?.Invoke(); };
        AddChild(SkinControls.Row("Paints from", "The colours the recipe starts from, and what kept parts show.", from, 110));

        AddChild(DesignerTheme.Heading("Strength by picture"));
        AddChild(SkinControls.Note("How far each kind of picture goes from the racer's own colours to the skin's. 1 is the whole skin."));
        foreach (var (picture, title, tip) in Pictures)
            AddChild(SkinControls.Row(title, tip, StrengthSlider(picture), 110));

        AddChild(DesignerTheme.Heading("On a shiny racer"));
        var shinyOptions = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        shinyOptions.AddItem("Painted from its shiny colours");
        shinyOptions.AddItem("The same as everyone");
        shinyOptions.AddItem("Its own look");
        // "Same" is checked before "own", so an entry that reports both shows as "The same as
        // everyone".
        shinyOptions.Selected = SkinEdits.ShinySame(_entry) ? 1 : SkinEdits.ShinyOwn(_entry) ? 2 : 0;
        shinyOptions.ItemSelected += n =>
        {
            // "Its own look" writes nothing here; it only moves the editor to the shiny-racers
            // target, where that look is edited.
            if (n == 2) { EditFor(SkinTarget.ShinyRacers); return; }
            // Index 1 sets shiny-same to true and index 0 sets it to false, each under its own
            // undo name.
            WriteEntry(n == 1 ? "shiny racers wear it the same" : "shiny racers paint from their shiny colours", SkinEdits.SetShinySame(_entry, n == 1));
        };
        var shinyLine = SkinControls.Line(6, shinyOptions);
        // The Edit shortcut appears only when shinies have their own look and the editor is not
        // already on them.
        if (SkinEdits.ShinyOwn(_entry) && _target != SkinTarget.ShinyRacers)
            shinyLine.AddChild(SkinControls.Small("Edit", "Set the editor to shiny racers", () => EditFor(SkinTarget.ShinyRacers)));
        AddChild(SkinControls.Row("Wears", "A shiny keeps its shiny colours where the skin doesn't paint, unless it wears the skin the same. Its own look is a change for shiny racers only.", shinyLine, 110));

        AddChild(DesignerTheme.Heading("Rare variants"));
        AddChild(SkinControls.Note("A rarer version of the skin, earned instead of it now and then. Each is a change to the skin: edit it like the skin itself."));
        foreach (var v in SkinEdits.Variants(_entry).ToList())        // snapshot: rows write back
            AddChild(VariantRow(v));
        // The new entry is written before the editor is moved to the new variant's key, so that
        // key is in the saved entry when EditFor runs.
        AddVariantButton = SkinControls.Small("Add a rare variant", "A new variant with every hue turned, to start from", () =>
        {
            var entry = SkinEdits.AddVariant(_entry, out string key);
            WriteEntry("new rare variant", entry);
            EditFor(SkinTarget.Variant(key));
        });
        AddVariantButton.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        AddChild(AddVariantButton);

        AddChild(DesignerTheme.Heading("Racer changes"));
        AddChild(SkinControls.Note("Touches for single racers, on top of the skin: keep Pikachu's cheeks red, darken one racer's belly."));
        // Racer changes are keyed by dex as text. Keys that are not whole numbers, and patches
        // that are not objects, get no row.
        if (_entry["racers"] is JsonObject racers)
            foreach (var (k, patch) in racers.ToList())
                if (int.TryParse(k, out int dex) && patch is JsonObject p)
                    AddChild(RacerRow(dex, p));
        // The button is left out when the editor already targets this racer.
        if (_racer is not null && _target != SkinTarget.Racer(_racer.Id))
        {
            var edit = SkinControls.Small($"Change just {RacerName(_racer.Id)}",
                                          "Set the editor to this racer only", () => EditFor(SkinTarget.Racer(_racer.Id)));
            edit.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            AddChild(edit);
        }
    }

    /// The 'keep' chips: the part-name words (named once, shared) plus this recipe's own
    /// names, toggled on or off; a chip is pressed while its parts are kept.
    Control KeepChips()
    {
        // "keep" can be an array, where null items become "", or a single string, read as a
        // one-item list. Anything else counts as nothing kept.
        var keep = _recipe["keep"] is JsonArray a ? a.Select(n => (string?)n ?? "").ToList()
                 : _recipe["keep"] is JsonValue v && v.TryGetValue(out string? s) ? [s]
                 : [];
        var flow = DesignerTheme.Flow(4);
        // The fixed part words come first, marked not owned. The names `_ctx.PartNames` returns
        // for kept names that are not part words follow, each used as both key and label.
        var all = Picks.Select(c => (c.Item1, c.Item2, owned: false))
            .Concat(_ctx.PartNames(keep.Where(n => !SkinPick.Words.Contains(n))).Select(n => (n, n, true)));
        foreach (var (key, label, owned) in all)
        {
            // Without parts in the context, no parts match, and the tooltip reads "none".
            var parts = _ctx.Parts is { } sp ? SkinPick.Parts(sp, [key]) : [];
            var chip = new Button
            {
                Text = label,
                ToggleMode = true,
                ButtonPressed = keep.Contains(key),
                FocusMode = FocusModeEnum.None,
                TooltipText = owned ? "Only this racer's part by this name"
                            : $"On this racer: {(string.Join(", ", parts.Select(i => _ctx.Parts!.Parts[i].Name)) is { Length: > 0 } names ? names : "none")}",
            };
            // The chip's swatch is the LCH race colour of the first matching part, when that part
            // has one.
            if (parts.Count > 0 && _ctx.Parts!.Parts[parts.First()].Race is { } rc)
                chip.Icon = SkinControls.Strip(SkinRamp.Even([SkinColour.FromLch(rc.Item1, rc.Item2, rc.Item3)]), 12, 12);
            // All chips share the one `keep` list, so each toggle rewrites the whole set. Even a
            // set read from a single string is written back as an array, and an empty set removes
            // "keep".
            chip.Toggled += pressed =>
            {
                if (pressed && !keep.Contains(key)) keep.Add(key);
                if (!pressed) keep.Remove(key);
                if (keep.Count == 0) _recipe.Remove("keep");
                else _recipe["keep"] = new JsonArray(keep.Select(n => JsonValue.Create(n)).ToArray());
                Changed?.Invoke();
            };
            flow.AddChild(chip);
        }
        return flow;
    }

    /// The tune map, created on need.
    JsonObject TuneList()
        => _recipe["tune"] as JsonObject ?? (JsonObject)(_recipe["tune"] = new JsonObject());

    /// <summary>
    /// Adds a card for the first untuned part word other than outlines, then for the first untuned
    /// part name. If all are taken, "biggest" gets a fresh card in place of its old one. The card
    /// starts at contrast 1.3, so it does something at once.
    /// </summary>
    public void AddTune()
    {
        var tune = TuneList();
        string key = Picks.Select(p => p.Item1).Where(k => k != "lines").Concat(_ctx.PartNames(null))
            .FirstOrDefault(k => !tune.ContainsKey(k)) ?? "biggest";
        tune[key] = new JsonObject { ["contrast"] = 1.3 };
        Changed?.Invoke();
        Rebuild();
    }

    /// <summary>
    /// `on` is the part key this card tunes, and `t` is its settings object inside the tune map.
    /// </summary>
    Control TuneCard(string on, JsonObject t)
    {
        var card = new VBoxContainer();
        card.AddThemeConstantOverride("separation", 6);
        // The choices are the part words without outlines, plus `on` itself when it is one of the
        // recipe's own names, passed through PartNames.
        var keys = Picks.Where(p => p.Item1 != "lines")
            .Concat(_ctx.PartNames(new[] { on }.Where(n => !SkinPick.Words.Contains(n))).Select(n => (n, n))).ToList();
        var which = new OptionButton { FocusMode = FocusModeEnum.None };
        foreach (var (_, label) in keys) which.AddItem(label);
        // A key that is not among the choices shows the first item instead of no selection.
        which.Selected = Math.Max(0, keys.FindIndex(k => k.Item1 == on));
        which.ItemSelected += n =>
        {
            var tune = TuneList();
            string to = keys[(int)n].Item1;
            if (to == on || tune.ContainsKey(to)) { Rebuild(); return; }        // not an option: put it back
            var others = tune.ToList();                                          // replace this card's key, keeping the map's place
            // The map is emptied and filled again in its old order, with each value written back
            // as a deep clone.
            tune.Clear();
            // others holds the map snapshot: this card's key is 'on' in it
            foreach (var (k, v) in others)
                tune[k == on ? to : k] = v?.DeepClone();
            // Rebuild is needed because this card's handlers still hold the old key in `on`.
            Changed?.Invoke();
            Rebuild();
        };
        var head = SkinControls.Line(6, which, new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        head.AddChild(SkinControls.Small("×", "Take it out", () =>
        {
            var tune = TuneList();
            tune.Remove(on);
            // Taking out the last card removes "tune" altogether rather than leaving an empty
            // object.
            if (tune.Count == 0) _recipe.Remove("tune");
            Changed?.Invoke();
            Rebuild();
        }));
        card.AddChild(head);
        // Each slider's fallback (contrast 1, light 0, colour 1) is the as-painted value, and a
        // slider set back to it drops its key from `t`.
        card.AddChild(SkinControls.Row("Contrast", "Spreads its lights and darks apart. 1 as painted, 0 one flat colour.", Slider(t, "contrast", 0, 2, 0.05, 1), 96));
        card.AddChild(SkinControls.Row("Light", "Lifts it lighter or darker.", Slider(t, "light", -0.5, 0.5, 0.01, 0), 96));
        card.AddChild(SkinControls.Row("Colour", "Makes its colour stronger, or greyer. 1 as painted.", Slider(t, "chroma", 0, 2, 0.05, 1), 96));
        return Card(card);
    }

    /// <summary>
    /// A missing strength reads as 1, the whole skin.
    /// </summary>
    Control StrengthSlider(string picture) => SkinControls.Slider(0, 1, 0.05,
        SkinControls.Num(_recipe["strength"]?[picture]) ?? 1.0,
        v =>
        {
            var map = _recipe["strength"] as JsonObject ?? new JsonObject();
            // Values above 0.975 count as full: at step 0.05, 1.0 removes the picture's key while
            // 0.95 is stored.
            if (v > 0.975) map.Remove(picture); else map[picture] = SkinControls.Number(v, 0.05);
            // An empty map removes "strength", so a recipe at full strength everywhere has no such
            // key.
            if (map.Count == 0) _recipe.Remove("strength"); else _recipe["strength"] = map;
            Changed?.Invoke();
        }, out _);

    Control VariantRow(JsonObject v)
    {
        string key = (string?)v["key"] ?? "";
        var name = new LineEdit
        {
            Text = (string?)v["name"] ?? key,
            CustomMinimumSize = new Vector2(150, 0),
            TooltipText = "Its name on its card",
        };
        // Enter and leaving the field both commit.
        void commit()
        {
            // A blank name is never written. The check uses the untrimmed text but writes the
            // trimmed one, so "  Gold " against a stored "Gold" writes "Gold".
            if (name.Text.Trim() is { Length: > 0 } n && name.Text != ((string?)v["name"] ?? key))
                WriteEntry("rare variant name", SkinEdits.SetVariant(_entry, key, name: n));
        }
        name.TextSubmitted += _ => commit();
        name.FocusExited += commit;
        // Chance is stored as a fraction and shown as a percent: the default 0.05 shows as 5%,
        // within the box's range of 0.1% to 25%.
        double chance = SkinControls.Num(v["chance"]) ?? 0.05;
        var pct = new SpinBox
        {
            MinValue = 0.1, MaxValue = 25, Step = 0.1, Value = Math.Round(chance * 100, 1),
            Suffix = "%", CustomMinimumSize = new Vector2(96, 0),
            TooltipText = "How often it comes instead of the skin",
            SelectAllOnFocus = true,
        };
        // Each spin change writes the fraction back, e.g. 2.5 becomes 0.025.
        pct.ValueChanged += p => WriteEntry("rare variant chance", SkinEdits.SetVariant(_entry, key, chance: p / 100));
        var card = SkinControls.Line(6, name, pct);
        bool editing = _target == SkinTarget.Variant(key);
        var edit = SkinControls.Small(editing ? "Editing" : "Edit", "Set the editor to this variant", () =>
            EditFor(editing ? SkinTarget.Everyone : SkinTarget.Variant(key)));
        edit.Disabled = editing;
        card.AddChild(edit);
        card.AddChild(SkinControls.Small("×", "Take this variant out", () =>
        {
            // When the variant being edited is removed, the editor first moves back to everyone,
            // then the entry without it is written.
            if (editing) EditFor(SkinTarget.Everyone);
            WriteEntry("rare variant out", SkinEdits.RemoveVariant(_entry, key));
        }));
        var host = new VBoxContainer();
        host.AddChild(card);
        host.AddChild(SkinControls.Note(SkinEdits.Describe(v)));
        return Card(host);
    }

    Control RacerRow(int dex, JsonObject patch)
    {
        // Racer rows show the racer's name and a description of the patch; the patch's values are
        // not edited here.
        var head = SkinControls.Line(6, DesignerTheme.Text(RacerName(dex), DesignerTheme.Semi, 14));
        head.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        bool editing = _target == SkinTarget.Racer(dex);
        var edit = SkinControls.Small(editing ? "Editing" : "Edit", "Show this racer and set the editor to it",
                                      () => EditFor(SkinTarget.Racer(dex)));
        edit.Disabled = editing;
        head.AddChild(edit);
        head.AddChild(SkinControls.Small("×", "Take this racer's change out", () =>
        {
            // As with variants, the editor leaves a racer target before that racer's change is
            // removed.
            if (editing) EditFor(SkinTarget.Everyone);
            WriteEntry("racer change out", SkinEdits.RemoveRacer(_entry, dex));
        }));
        var host = new VBoxContainer();
        host.AddChild(head);
        host.AddChild(SkinControls.Note(SkinEdits.Describe(patch)));
        return Card(host);
    }

    // -- helpers -----------------------------------------------------------------------

    /// A slider writing one key of the given object; the default is left out.
    Control Slider(JsonObject o, string key, double min, double max, double step, double fallback)
        => SkinControls.Slider(min, max, step, SkinControls.Num(o[key]) ?? fallback, v =>
        {
            // A value within half a step of the fallback removes the key. With contrast's step
            // 0.05 and fallback 1, 1.02 removes "contrast" and 1.05 stores it.
            if (Math.Abs(v - fallback) < step / 2) o.Remove(key);
            else o[key] = SkinControls.Number(v, step);
            Changed?.Invoke();
        }, out _);

    /// <summary>
    /// Wraps each tune card, variant row and racer row in a panel with the designer's well box, so
    /// the rows stand apart.
    /// </summary>
    static PanelContainer Card(Control content)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", DesignerTheme.Box(DesignerTheme.Well, 8, 10, 8, null, 1));
        panel.AddChild(content);
        return panel;
    }
}
