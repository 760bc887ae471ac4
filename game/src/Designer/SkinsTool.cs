/*
 * Runs the designer's skin editor: every skin in skins.json and the line-skins files is read
 * twice, as raw JSON objects (each with the file and array slot it came from) and as a parsed
 * SkinBook that drives the list and the previews. A picked skin is edited through form fields,
 * visual editors or raw JSON text. Each change is written back through the workspace as a JSONC
 * edit at that skin's own slot in its own file, so other skins and comments stay as they are.
 * Visual edits are debounced by timers counted down in _Process: the canvas is repainted from a
 * probe copy after 0.05 s, and the file is written after 0.5 s without changes. A write bumps the
 * workspace version, and Refresh or WriteEntry then calls Reload, which rebuilds both views and
 * hands SkinArt the book and the unsaved parts maps so previews show unsaved work until _ExitTree
 * clears them. Five modes share the right pane and show one racer, a sweep over all racers, parts,
 * the palette library, or the track.
 */
using Godot;
using Path = System.IO.Path;
using TorsaTec.Art;
using TorsaTec.Design;
using TorsaTec.Design.Jsonc;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;
using TorsaTec.Sim;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorsaTec.Game.Designer
{
    /// <summary>Work with the skins in skins.json: view and edit recipes and effects.</summary>
    public partial class SkinsTool : DesignerTool
    {
        private ItemList _list = null!;
        private Label _title = null!;
        private Label _error = null!;
        private Label _count = null!;
        private Label _on = null!;
        private LineEdit _name = null!;
        private LineEdit _fits = null!;
        private LineEdit _unlockText = null!;
        private LineEdit _blurb = null!;
        private OptionButton _unlockKind = null!;
        private OptionButton _goalCount = null!;
        private OptionButton _species = null!;
        private SpinBox _goalNeed = null!;
        private CheckBox _ready = null!;
        private TextEdit _recipe = null!;
        private TextEdit _effects = null!;
        private SkinRecipeEditor _recipeEditor = null!;
        private SkinEffectsEditor _effectsEditor = null!;
        private SkinPatternsEditor _patternsEditor = null!;
        private SkinTuneEditor _tuneEditor = null!;
        private Control _textBox = null!;
        private OptionButton _for = null!;
        /// <summary>
        /// Which part of the picked skin the visual editors write to: everyone who wears it, one
        /// racer, a rare variant, or shiny racers.
        /// </summary>
        private SkinTarget _target = SkinTarget.Everyone;
        /// <summary>
        /// Kept in step with the items of _for, so item i of the combo is _targets[i]; FillTargets
        /// rebuilds both together.
        /// </summary>
        private readonly List<SkinTarget> _targets = [];
        private CheckBox _shinyBox = null!;
        /// <summary>
        /// Index into Pages; the last page is the raw JSON text, which Advanced tests for.
        /// </summary>
        private int _page;
        private readonly List<Button> _pageButtons = [];
        private ScrollContainer _editScroll = null!;
        /// <summary>
        /// Handed to every visual editor; BuildVisual rebuilds it for the shown racer and Reload
        /// refreshes its palettes.
        /// </summary>
        private SkinEditContext _ctx = new();
        /// <summary>
        /// Working copies the visual editors change in place, for the current target only;
        /// WriteVisual compares them with what the file holds to decide whether anything needs
        /// writing.
        /// </summary>
        private JsonObject _recipeNode = new();
        private JsonArray _effectsNode = new();
        /// <summary>
        /// The skin key, racer and target the boxes were last built for; Fill compares this and
        /// _paletteSig to skip a rebuild that would throw away what is on screen.
        /// </summary>
        private (string key, string species, SkinTarget target) _visualFor;
        private string _paletteSig = "";
        private SkinPalettesView _palettesView = null!;
        /// <summary>
        /// Its order is the order of _unlockKind's items, so a kind maps to an item by index and an
        /// unknown kind falls to item 0.
        /// </summary>
        private static readonly string[] UnlockKinds = ["achievement", "event", "multiplayer", "collection"];
        /// <summary>
        /// The index of each label is the mode number SetMode takes: 0 one racer, 1 all racers, 2
        /// parts, 3 palettes, 4 on the track.
        /// </summary>
        private static readonly string[] Modes = ["One racer", "All racers", "Parts", "Palettes", "On the track"];
        /// <summary>
        /// JSON has to stay last, since Advanced and SetPage treat the last page as the text page.
        /// </summary>
        private static readonly string[] Pages = ["Recipe", "Patterns", "Tune", "Effects", "JSON"];
        private SkinTrackView _track = null!;
        private SkinRacePreview _raceOwn = null!, _raceSkin = null!;
        private TextureRect _portraitOwn = null!, _portrait = null!, _determined = null!, _shouting = null!;
        private SkinBattlePreview _battle = null!;
        private HFlowContainer _parts = null!, _swatches = null!;
        private Button _race = null!;
        private Control _one = null!;
        private SkinSweepView _sweep = null!;
        private SkinPartsView _partsView = null!;
        private SkinSources? _art;
        private int _mode;
        /// <summary>
        /// Seconds left before a pending preview or write runs; -1 means nothing is pending, and
        /// the method that fires sets it back to -1.
        /// </summary>
        private double _previewAt = -1, _writeAt = -1;
        private readonly List<Button> _modeButtons = [];
        /// <summary>
        /// The art version and skin key the sweep last ran for, so _Process reruns it only when one
        /// of them moves.
        /// </summary>
        private int _sweptVersion = -1;
        private string? _sweptKey;

        /// <summary>
        /// Raw JSON of every skin that has a key, skins.json first and then each line-skins file in
        /// listed order.
        /// </summary>
        private readonly List<JsonObject> _entries = [];
        /// <summary>
        /// Matches _entries item for item: the file each skin came from and its slot in that file's
        /// skins array.
        /// </summary>
        private readonly List<(string file, int at)> _where = [];
        private SkinBook _book = new([], null, null, null);
        private List<Species> _roster = [];
        /// <summary>
        /// _loaded is the workspace version last read by Reload; _shownVersion is the SkinArt
        /// version the previews were last drawn for.
        /// </summary>
        private int _loaded = -1, _shownVersion = -1;
        private string? _key, _speciesKey;
        private double _applyAt = -1;
        private bool _filling;

        /// <summary>
        /// Position of the picked key in _entries, found by a scan on every use; -1 when nothing is
        /// picked or the key is not read yet, and every writer stops on -1.
        /// </summary>
        private int Index => _entries.FindIndex(e => (string?)e["key"] == _key);
        /// <summary>
        /// Can be null while Index is not, or the other way round, when the raw entries and the
        /// parsed book disagree after a failed read.
        /// </summary>
        private Skin? Picked => _book.Find(_key);
        /// <summary>
        /// Made on first use and then kept; Reload calls Forget on it so palettes edited since are
        /// read again.
        /// </summary>
        private SkinSources Art => _art ??= new SkinSources(App.Workspace.Root, App.Workspace.ReadOptional);

        /// <summary>
        /// Builds the whole layout in code, then reads the files; Reload comes last because it
        /// fills the list, labels and pickers made here.
        /// </summary>
        public override void _Ready()
        {
            AddThemeConstantOverride("separation", 10);

            var head = new HBoxContainer();
            head.AddThemeConstantOverride("separation", 8);
            head.AddChild(DesignerTheme.Text("SKINS", DesignerTheme.Display, 26));
            head.AddChild(DesignerTheme.Gap(8));
            var modes = new ButtonGroup();
            // One toggle per mode in a ButtonGroup, so only one shows pressed; the first starts
            // pressed to match _mode's starting 0.
            for (int i = 0; i < Modes.Length; i++)
            {
                string m = Modes[i];
                var b = new Button
                {
                    Text = m,
                    ToggleMode = true,
                    ButtonGroup = modes,
                    FocusMode = FocusModeEnum.None,
                    ButtonPressed = i == 0,
                    TooltipText = i switch
                    {
                        0 => "The skin on one racer, and the skin to edit",
                        1 => "The skin on every racer it fits, with what the checks found",
                        2 => "Fix which colours make up each of the racer's parts",
                        3 => "The palette library the skins share",
                        _ => "The racer in the skin in a full field: any course, hour and weather, colour-blind sight, and its race moments",
                    },
                };
                // A fresh copy for each lambda: the for loop's i is a single variable, and
                // capturing it would hand every button the value it ends at.
                int mode = i;
                b.Pressed += () => SetMode(mode);
                _modeButtons.Add(b);
                head.AddChild(b);
            }
            _count = DesignerTheme.Text("", DesignerTheme.Semi, 15, DesignerTheme.Soft);
            _count.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _count.HorizontalAlignment = HorizontalAlignment.Right;
            _count.VerticalAlignment = VerticalAlignment.Center;
            head.AddChild(_count);
            AddChild(head);

            var split = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
            AddChild(split);

            var left = new VBoxContainer { CustomMinimumSize = new Vector2(220, 0) };
            _list = new ItemList { SizeFlagsVertical = SizeFlags.ExpandFill, FocusMode = FocusModeEnum.None };
            // Each row's metadata holds the skin key, so a click finds the skin by key, not by row
            // order.
            _list.ItemSelected += i => Pick((string)_list.GetItemMetadata((int)i));
            left.AddChild(_list);
            var skins = new HBoxContainer();
            skins.AddChild(Button("New skin", NewSkin, "A copy of the picked skin to start from"));
            skins.AddChild(Button("Delete", DeleteSkin, "Removes the picked skin from skins.json (undo brings it back)"));
            left.AddChild(skins);
            split.AddChild(left);

            var right = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            right.AddThemeConstantOverride("separation", 10);
            split.AddChild(right);

            right.AddChild(BuildHead());

            // Mode 0's pane: the edit column on the left and the preview stage on the right.
            _one = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
            right.AddChild(_one);

            _editScroll = new ScrollContainer
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            _one.AddChild(_editScroll);
            var detail = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            detail.AddThemeConstantOverride("separation", 10);
            _editScroll.AddChild(detail);

            var stageScroll = new ScrollContainer
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                CustomMinimumSize = new Vector2(340, 0),
            };
            _one.AddChild(stageScroll);
            var stage = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            stage.AddThemeConstantOverride("separation", 10);
            stageScroll.AddChild(stage);

            BuildStage(stage);
            BuildDetail(detail);

            _sweep = new SkinSweepView { SizeFlagsVertical = SizeFlags.ExpandFill, Visible = false };
            // A racer clicked in the sweep opens in mode 0 through OpenRacer.
            _sweep.Open = OpenRacer;
            right.AddChild(_sweep);

            // Parts gets the middle of the tool: rows of repeated names crammed into a
            // corner stage are where spots on the wrong part cost the most to spot
            var partsScroll = new ScrollContainer
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                SizeFlagsVertical = SizeFlags.ExpandFill, Visible = false,
            };
            _partsView = new SkinPartsView { App = App, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            partsScroll.AddChild(_partsView);
            right.AddChild(partsScroll);

            var palScroll = new ScrollContainer
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                SizeFlagsVertical = SizeFlags.ExpandFill, Visible = false,
            };
            // Palette edits go through the same Write as skin edits, so they get undo labels and
            // the error line; OpenSkin jumps from a palette's user to that skin in mode 0.
            _palettesView = new SkinPalettesView
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill,
                Write = (label, change) => Write(label, change),
                RacerFor = RacerFor,
                OpenSkin = key =>
                {
                    Pick(key);
                    SetMode(0);
                },
            };
            palScroll.AddChild(_palettesView);
            right.AddChild(palScroll);

            _track = new SkinTrackView
            {
                SizeFlagsVertical = SizeFlags.ExpandFill, Visible = false,
            };
            right.AddChild(_track);

            // The first read of the files, once every control exists.
            Reload();
        }

        // Shows one of the modes, and the racer picker where the mode has a racer on screen
        private void SetMode(int mode)
        {
            _mode = mode;
            // Pressed state is set without a signal, so no button's Pressed handler calls SetMode
            // again.
            for (int i = 0; i < _modeButtons.Count; i++) _modeButtons[i].SetPressedNoSignal(i == mode);
            _one.Visible = mode == 0;
            _sweep.Visible = mode == 1;
            // The parts and palettes views sit inside their own scroll containers, so it is the
            // container that is hidden or shown.
            _partsView.GetParent<Control>().Visible = mode == 2;
            _palettesView.GetParent<Control>().Visible = mode == 3;
            _track.Visible = mode == 4;
            // The track view stops once its mode is left, so it does not keep running while
            // hidden.
            if (mode != 4) _track.Stop();
            // The racer picker and its "On" label show only in modes that draw a racer: one racer,
            // parts and track.
            _species.Visible = _on.Visible = mode is 0 or 2 or 4;
            _title.Text = mode == 3 ? "Palettes" : Picked?.Name ?? "No skin picked";
            _race.Visible = mode == 0;
            // Opening palettes hands the view the current book and skins.json text each time, so
            // it never shows a library from before the last reload.
            if (mode == 3) _palettesView.Show(_book, Text);
            ShowPreviews();
        }

        // A racer picked in the sweep opens on its own
        private void OpenRacer(int dex)
        {
            // dex is a species Id; a racer not on the roster (no baked parts map) opens nothing.
            var racer = _roster.FirstOrDefault(s => s.Id == dex);
            if (racer == null) return;
            _speciesKey = racer.Key;
            // Fill runs before the mode switch so the picker and previews already hold the new
            // racer when mode 0 shows.
            Fill();
            SetMode(0);
        }

        // Whatever is on screen between the main designer's reloads
        public override void Refresh() { if (IsNodeReady() && App.Workspace.Version != _loaded) Reload(); }

        public override void _Process(double delta)
        {
            // Each timer counts down by the frame's delta and fires once it drops below zero; the
            // order means typed JSON is applied before a preview or a write in the same frame.
            if (_applyAt >= 0 && (_applyAt -= delta) < 0) ApplyEditors();
            if (_previewAt >= 0 && (_previewAt -= delta) < 0) PreviewVisual();
            if (_writeAt >= 0 && (_writeAt -= delta) < 0) WriteVisual();
            // Previews redraw whenever SkinArt's version has moved since they were drawn, but only
            // while the tool is visible.
            if (SkinArt.Version != _shownVersion && Visible) ShowPreviews();
            // The sweep is costly, so it runs only in mode 1 with a skin picked, and only when the
            // art version or the picked skin changed; both are recorded before the run.
            if (_mode == 1 && Visible && Picked is { } skin
                && (SkinArt.Version != _sweptVersion || skin.Key != _sweptKey))
            {
                _sweptVersion = SkinArt.Version;
                _sweptKey = skin.Key;
                _sweep.Run(skin, Art, _roster, App.Workspace.ReadOptional, App.Workspace.Root);
            }
            // Racing needs a picked skin, and it is off in exported builds, where Godot sets the
            // "template" feature.
            _race.Disabled = _key == null || OS.HasFeature("template");
        }

        // The skins edited here are only for the designer: the game goes back to its own
        public override void _ExitTree()
        {
            // Hands SkinArt and SkinFx back their own state: no edited book, no unsaved parts
            // maps, no effect preview.
            SkinArt.Edit(null);
            SkinArt.EditParts(new Dictionary<string, SkinParts>());
            SkinFx.Preview = null;
        }

        /// <summary>
        /// Read fresh from the workspace each time it is used, not cached.
        /// </summary>
        private string Text => App.Workspace.Read("game/content/pokemon/skins.json");

        // --- loading skins.json ----------------------------------------------------------

        private void Reload()
        {
            // The version is recorded first, so Refresh will not reload again for this same
            // version even if reading fails below.
            _loaded = App.Workspace.Version;
            _entries.Clear();
            _where.Clear();
            // Names the file being parsed, so the error line can blame the right one; Read moves
            // it on as each file starts.
            string reading = "game/content/pokemon/skins.json";
            try
            {
                Read("game/content/pokemon/skins.json", Text, ref reading);
                var lines = new List<(string file, string text)>();
                // Every line-skins file is read into _entries and kept as name and text for
                // SkinBook.FromJson.
                foreach (string line in App.Workspace.List("game/content/pokemon/line-skins", "*.json", false))
                {
                    string lineText = App.Workspace.Read(line);
                    Read(line, lineText, ref reading);
                    lines.Add((Path.GetFileName(line), lineText));
                }
                // Reset after the loop, so a failure inside SkinBook.FromJson is blamed on
                // skins.json, not on the last line file.
                reading = "game/content/pokemon/skins.json";
                _book = SkinBook.FromJson(Text, lines);
                _error.Text = "";
            }
            catch (Exception e)
            {
                _error.Text = $"{Path.GetFileName(reading)} doesn't read: {e.Message}";
            }
            // Art is cached, so it forgets it and a palette edited since last look is read again
            Art.Forget();
            // The unsaved parts maps, layered over what's been baked; a file that doesn't
            // read yet says so
            var baked = new Dictionary<string, SkinParts>();
            // Only unsaved .json files under skins/ are layered over the baked maps, keyed by file
            // name without extension; one that fails to parse is reported and the rest still load.
            foreach (string file in App.Workspace.Dirty)
                if (file.StartsWith("game/content/pokemon/skins/", StringComparison.Ordinal)
                    && file.EndsWith(".json", StringComparison.Ordinal)
                    && App.Workspace.ReadOptional(file) is { } bakedText)
                    try { baked[Path.GetFileNameWithoutExtension(file)] = SkinParts.FromJson(bakedText); }
                    catch (Exception e) { _error.Text = $"{file} doesn't read: {e.Message}"; }
            // Parts go in before the book, and both before the roster below, which asks SkinArt
            // for parts.
            SkinArt.EditParts(baked);
            SkinArt.Edit(_book);
            // A racer is on the roster once its parts map is baked
            _roster = GameContent.LoadPack(false).Species
                .Where(s => SkinArt.Parts(s.Sprite) != null)
                .OrderBy(s => s.Id).ToList();
            _list.Clear();
            // Each row shows the name and either "any racer" or the dex numbers of its line, with
            // key, recipe kind, effect kinds and file in the tooltip.
            foreach (Skin skin in _book.Skins)
            {
                int i = _list.AddItem(
                    $"{skin.Name}   {(skin.Line.Length == 0 ? "any racer" : "line " + string.Join(",", skin.Line))}");
                _list.SetItemMetadata(i, skin.Key);
                _list.SetItemTooltip(i, $"{skin.Key} · {skin.Recipe.Kind} · {string.Join(", ", skin.Effects.Select(e => e.Kind))} · {skin.File}");
            }
            _count.Text = $"{_book.Skins.Count} skins · {_book.Palettes.Count} palettes · parts baked for {_roster.Count} racers";
            // Editors that keep the old context still see the freshly read palettes before any
            // rebuild.
            _ctx.Palettes = _book.Palettes;
            if (_mode == 3) _palettesView.Show(_book, Text);
            // A picked skin that no longer exists (deleted or renamed) moves the pick to the first
            // skin, or to none when the book is empty.
            if (_book.Find(_key) == null)
                _key = _book.Skins.FirstOrDefault()?.Key;
            Fill();
        }

        // Reads one file's skins into the list of all skins in order
        private void Read(string file, string text, ref string reading)
        {
            // Set before parsing, so a throw here is reported against this file.
            reading = file;
            // Read as JSONC: comments skipped and trailing commas allowed, like the workspace
            // files themselves.
            var root = JsonNode.Parse(text, null, new JsonDocumentOptions
            { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            int at = 0;
            // A file with no skins array adds nothing.
            foreach (JsonNode? e in root?["skins"]?.AsArray() ?? [])
            {
                // Items without a key are skipped, but at still counts them, so at is always the
                // item's true slot in the array: for [ {key a}, 5, {key b} ], b gets at 2.
                if (e is JsonObject entry && entry["key"] != null)
                {
                    _entries.Add(entry);
                    _where.Add((file, at));
                }
                at++;
            }
        }

        // --- saving: edits go through the workspace --------------------------------------

        private void Write(string label, Func<string, string> change, string? file = null)
        {
            // Reads the file's current text, applies the change and writes it back under the label
            // for undo; a throw from the change or the write leaves the file unchanged and is
            // shown on the error line and as a toast.
            file ??= "game/content/pokemon/skins.json";
            try { App.Workspace.Write(file, change(App.Workspace.Read(file)), label); }
            catch (Exception e) { _error.Text = e.Message; App.Toast(e.Message, true); }
        }

        // Writes a set in whichever file the skin was read out of
        private void WriteSkin(int i, string label, Func<string, int, string> change) =>
            Write(label, text => change(text, _where[i].at), _where[i].file);
        private void SetField(string field, string value)
        {
            // Nothing is written while Fill sets the controls, with no skin picked, or when the
            // value matches what the file holds, so leaving a field untouched writes nothing.
            if (_filling || Index < 0 || (string?)_entries[Index][field] == value) return;
            WriteSkin(Index, $"{Picked?.Name}: {field}",
                (text, at) => JsoncEdit.Set(text, JPath.Of("skins", at, field), JsonValue.Create(value)!));
        }
        private void SetFits(string value)
        {
            if (_filling || Index < 0) return;
            // Splits on commas and spaces and drops anything that is not a positive whole number:
            // "4, 5, x, 6" gives [4, 5, 6], and "any" gives nothing.
            int[] dex = value.Split(',', ' ')
                .Select(v => int.TryParse(v.Trim(), out int d) ? d : 0).Where(d => d > 0).ToArray();
            // Any dex numbers make a {"line": [...]} object; none make {"any": true}.
            var fits = dex.Length > 0
                ? new JsonObject { ["line"] = new JsonArray(dex.Select(d => (JsonNode?)d).ToArray()) }
                : new JsonObject { ["any"] = true };
            // Compared as compact JSON text, so the same content with its keys in another order
            // counts as a change.
            if (_entries[Index]["for"]?.ToJsonString() == fits.ToJsonString()) return;
            WriteSkin(Index, $"{Picked?.Name}: worn by",
                (text, at) => JsoncEdit.Set(text, JPath.Of("skins", at, "for"), fits));
        }
        private void SetReady(bool ready)
        {
            // With no parsed skin the skin counts as ready; ready is stored by removing the key,
            // not-ready as an explicit false.
            if (_filling || Index < 0 || ready == (Picked?.Ready ?? true)) return;
            WriteSkin(Index, $"{Picked?.Name}: {(ready ? "ready" : "not ready")} for players", (text, at) =>
                ready
                    ? JsoncEdit.Remove(text, JPath.Of("skins", at, "ready"))
                    : JsoncEdit.Set(text, JPath.Of("skins", at, "ready"), JsonValue.Create(false)!));
        }
        private void SetUnlock()
        {
            if (_filling || Index < 0) return;
            // A clone of the stored unlock, so keys this form does not show survive the write.
            var unlock = (_entries[Index]["unlock"]?.DeepClone() as JsonObject) ?? new JsonObject();
            // Math.Max guards against Selected being -1 when no item is picked.
            unlock["kind"] = UnlockKinds[Math.Max(0, _unlockKind.Selected)];
            unlock["text"] = _unlockText.Text;
            string count = SkinGoal.Counts[Math.Max(0, _goalCount.Selected)];
            unlock["count"] = count;
            int need = (int)_goalNeed.Value;
            // need is left out while it equals its default, 0 for "dex" and 1 for other counts,
            // unless the file already has one: count "wins" with need 1 writes no need, and need
            // 10 writes it.
            if (need != (count == "dex" ? 0 : 1) || unlock.ContainsKey("need"))
                unlock["need"] = need;
            if (_entries[Index]["unlock"]?.ToJsonString() == unlock.ToJsonString()) return;
            WriteSkin(Index, $"{Picked?.Name}: earned by",
                (text, at) => JsoncEdit.Set(text, JPath.Of("skins", at, "unlock"), unlock));
        }
        // Whatever was typed: applied after a pause, and straight away when the skin changes
        private void ApplyEditors()
        {
            // Cleared first, so a failure below does not fire again every frame; the next
            // keystroke sets it again.
            _applyAt = -1;
            if (Index < 0) return;
            JsonNode? recipe, effects;
            try
            {
                // Parsed as strict JSON, where comments and trailing commas throw, and a throw on
                // either box leaves the file untouched.
                recipe = JsonNode.Parse(_recipe.Text);
                effects = JsonNode.Parse(_effects.Text);
                // Checked on a throw-away copy, so a half-typed edit never reaches skins.json
                var probe = (JsonObject)_entries[Index].DeepClone();
                probe["recipe"] = recipe?.DeepClone();
                probe["effects"] = effects?.DeepClone();
                Check(probe);
            }
            catch (Exception e)
            {
                _error.Text = $"Not applied yet: {e.Message}";
                return;
            }
            _error.Text = "";
            // Only the changed runs are written; when both changed, the undo label says recipe.
            bool sameRecipe = _entries[Index]["recipe"]?.ToJsonString() == recipe?.ToJsonString();
            bool sameEffects = _entries[Index]["effects"]?.ToJsonString() == effects?.ToJsonString();
            if (sameRecipe && sameEffects) return;
            WriteSkin(Index, $"{Picked?.Name}: {(sameRecipe ? "effects" : "recipe")}", (text, at) =>
            {
                if (!sameRecipe) text = JsoncEdit.Set(text, JPath.Of("skins", at, "recipe"), recipe!);
                if (!sameEffects) text = JsoncEdit.Set(text, JPath.Of("skins", at, "effects"), effects!);
                return text;
            });
        }

        // Builds the skin exactly as SkinBook.Read would, so anything read from it will.
        // Recipes read unknown keys fine, so they're checked here instead of by a throw —
        // a skins.json typo would have come out as plain colours with nothing said
        private Skin Check(JsonObject probe)
        {
            // Check's callers count on a throw for anything that should not be saved or shown.
            var skin = SkinBook.Read(probe, _book.Palettes);
            if (skin.Effects.FirstOrDefault(e => !SkinEffect.Kinds.Contains(e.Kind)) is { } bad)
                throw new FormatException($"there is no effect \"{bad.Kind}\"");
            if (SkinRecipeSpec.Kinds.All(k => k.Key != skin.Recipe.Kind))
                throw new FormatException($"there is no recipe kind \"{skin.Recipe.Kind}\"");
            return skin;
        }

        // The strip only needs redoing when a palette changes; most edits don't touch one
        private string PaletteSig() =>
            string.Join("|", _book.Palettes.Select(p => $"{p.Key}={p.Value.ToJson().ToJsonString()}"));

        // A racer the skin can be shown on: the one it names if it fits, else the first it does
        private Species? RacerFor(Skin skin) =>
            _roster.FirstOrDefault(s => s.Id == skin.Show && skin.Fits(s.Id)) ?? _roster.FirstOrDefault(s => skin.Fits(s.Id));

        // What the editors work with: the palettes, the racer's parts, and ways to save or pick colours
        private SkinEditContext Context(Species? species) => new()
        {
            Palettes = _book.Palettes,
            Parts = species != null ? SkinArt.Parts(species.Sprite) : null,
            SavePalette = AskPaletteName,
            FromPicture = (n, got) => SkinPalettesView.AskPicture(this, path =>
            {
                // Asks for a picture, reads n colours out of it, and passes the first item of what
                // Colours gives back; an unreadable file is reported as a toast.
                if (SkinPalettesView.Colours(path, n) is { } picked) got(picked.Item1);
                else App.Toast($"Couldn't read {path} as a picture.", true);
            }),
        };

        // The picked skin's runs, recipe first and effects after, in the boxes
        private void BuildVisual()
        {
            // The boxes show the current target's view of the entry, from SkinEdits.Shown.
            if (Index < 0) return;
            (_recipeNode, _effectsNode) = SkinEdits.Shown(_entries[Index], _target);
            _ctx = Context(_roster.FirstOrDefault(s => s.Key == _speciesKey));
            // Recorded with the palette signature, so Fill can tell next time whether a rebuild is
            // needed.
            _visualFor = (_key!, _speciesKey!, _target);
            _paletteSig = PaletteSig();
            _recipeEditor.Show(_recipeNode, _ctx);
            _patternsEditor.Show(_recipeNode, _ctx);
            ShowTune();
            _effectsEditor.Show(_effectsNode, _ctx);
            // Passing null makes ShowTicks probe the boxes it just filled.
            ShowTicks(null);
        }

        // The tune divides one skin, so it has to be set beside the right one: the racer
        // or variant being edited, else the whole skin is shown
        private void ShowTune()
        {
            if (Index < 0) return;
            // The raw entry, the target and the shown racer go with the recipe, so the tune editor
            // can place its changes on the right target.
            _tuneEditor.Show(_recipeNode, _ctx, _entries[Index], _target,
                _roster.FirstOrDefault(s => s.Key == _speciesKey));
        }

        // What the boxes add up to: just the current target's changes
        private JsonObject Edited() => SkinEdits.With(_entries[Index], _target, _recipeNode, _effectsNode);

        // Picks what the editors write to, through their combo
        private void EditFor(SkinTarget target)
        {
            // A pending write is flushed first, so an edit made for the old target is saved
            // against it, not against the new one.
            if (_writeAt >= 0) WriteVisual();
            if (target.Kind == "racer")
            {
                // A racer target also moves the shown racer to that dex, found by matching the Id
                // as text.
                var species = _roster.FirstOrDefault(s => s.Id.ToString() == target.Id);
                if (species != null) _speciesKey = species.Key;
            }
            _target = target;
            Fill();
            // On the JSON page the boxes are not rebuilt; SetPage rebuilds them on the way out.
            if (!Advanced) BuildVisual();
        }
        private void WriteEntry(string label, JsonObject entry)
        {
            // Writes the whole entry at its slot, skipping when it already matches; a pending
            // visual write goes in first so it is not lost under this one.
            if (Index < 0 || SkinPatch.Same(_entries[Index], entry)) return;
            if (_writeAt >= 0) WriteVisual();
            WriteSkin(Index, $"{Picked?.Name}: {label}", (text, at) =>
                JsoncEdit.Set(text, JPath.Of("skins", at), entry));
            // Reloads at once, so _entries and the book hold the written entry before the tune
            // editor's next change.
            if (App.Workspace.Version != _loaded) Reload();
        }
        private void FillTargets(JsonObject entry, Species? racer)
        {
            // Rebuilds the combo and _targets together: everyone, the shown racer if any, each
            // rare variant, and shiny racers last.
            _targets.Clear();
            _for.Clear();
            Add(SkinTarget.Everyone, "Everyone who wears it");
            if (racer != null)
                Add(SkinTarget.Racer(racer.Id), $"Just #{racer.Id} {racer.Name}" +
                    (entry["racers"]?[racer.Id.ToString()] != null ? " (has a change)" : ""));
            foreach (JsonObject variant in SkinEdits.Variants(entry))
            {
                var target = SkinTarget.Variant((string?)variant["key"] ?? "");
                // A variant with no chance is shown at 5%; a chance of 0.125 shows as 12.5%.
                Add(target, $"Rare variant: {(string?)variant["name"] ?? (string?)variant["key"]} ({Math.Round((SkinControls.Num(variant["chance"]) ?? 0.05) * 100, 1)}%)");
            }
            Add(SkinTarget.ShinyRacers, $"Shiny racers{(SkinEdits.ShinyOwn(entry) ? " (own look)" : SkinEdits.ShinySame(entry) ? " (same as everyone)" : "")}");
            // When the current target is no longer offered, a racer target moves to the shown
            // racer and anything else falls back to everyone.
            if (!_targets.Contains(_target))
                _target = _target.Kind == "racer" && racer != null ? SkinTarget.Racer(racer.Id) : SkinTarget.Everyone;
            _for.Selected = _targets.IndexOf(_target);
        }
        private void Add(SkinTarget target, string label)
        {
            _targets.Add(target);
            _for.AddItem(label);
        }
        // The canvas follows sooner than the file does
        private void VisualChanged()
        {
            // The preview is scheduled only when none is pending, so steady changes repaint about
            // every 0.05 s; the write timer restarts on each change, so the file is written 0.5 s
            // after the last one.
            if (_previewAt < 0) _previewAt = 0.05;
            _writeAt = 0.5;
        }
        private Skin? Probe(out string? error)
        {
            error = null;
            if (Index < 0) return null;
            try { return Check(Edited()); }
            catch (Exception e) { error = e.Message; return null; }
        }
        private void PreviewVisual()
        {
            // Shows the probe without saving it: SkinArt gets a copy of the book with only this
            // skin swapped, so every preview draws the unsaved look.
            _previewAt = -1;
            var skin = Probe(out string? error);
            if (skin == null) { _error.Text = $"Not shown yet: {error}"; return; }
            _error.Text = "";
            SkinArt.Edit(new SkinBook(_book.Skins.Select(s => s.Key == skin.Key ? skin : s).ToList(),
                _book.Palettes, _book.Events, null));
            ShowTicks(skin);
        }
        private void WriteVisual()
        {
            // Cleared first, so an invalid edit is tried again only after the next change.
            _writeAt = -1;
            if (Index < 0) return;
            // An invalid edit is reported and kept in the boxes; nothing is written.
            if (Probe(out string? error) == null) { _error.Text = $"Not saved yet: {error}"; return; }
            // What the file holds now for this target; with no difference from the boxes there is
            // nothing to write.
            var (now, nowEffects) = SkinEdits.Shown(_entries[Index], _target);
            bool sameRecipe = SkinPatch.Same(now, _recipeNode), sameEffects = SkinPatch.Same(nowEffects, _effectsNode);
            if (sameRecipe && sameEffects) return;
            // The slot is read once, before building the entry, so the lambda writes at the skin
            // found here.
            int at = Index;
            var entry = Edited();
            // The undo label names the target, for example " for #6", a variant's name in
            // brackets, or " for shiny racers".
            string where = _target.Kind switch
            {
                "racer" => $" for #{_target.Id}",
                "variant" => $" ({Enumerable.FirstOrDefault(SkinEdits.Variants(entry), v => (string?)v["key"] == _target.Id)?["name"]})",
                "shiny" => " for shiny racers",
                _ => "",
            };
            // The whole merged entry is written, since a target's changes live inside it, not in
            // the recipe and effects keys alone.
            WriteSkin(at, $"{Picked?.Name}{where}: {(sameRecipe ? "effects" : "recipe")}",
                (t, n) => JsoncEdit.Set(t, JPath.Of("skins", n), entry));
        }

        // How many parts each shade ramp covers, for the ticks under it
        private void ShowTicks(Skin? skin)
        {
            // With no skin passed, the boxes are probed; an invalid edit, no shown racer or no
            // parts map leaves the ticks as they were.
            skin ??= Probe(out _);
            var species = _roster.FirstOrDefault(s => s.Key == _speciesKey);
            if (skin == null || species == null || SkinArt.Parts(species.Sprite) is not { } parts) return;
            try
            {
                // What it is shown with, the variant worn too: the ticks count that sprite
                var use = SkinPainter.RampUse(Worn(skin, species).Recipe, parts,
                    SkinSurface.Palette, Art.RaceCounts(SkinArt.BaseSprite(species.Sprite)));
                _ctx.ShowTicks(use);
            }
            catch (Exception e) { Godot.GD.PushWarning($"Skin ticks: {e.Message}"); }
        }

        // Advanced is the JSON page: the boxes above are gone then, and reading it again
        // would bring stale ones back with whatever was on screen last.
        // The boxes stop writing while it's up, so it can't be half-edited
        private bool Advanced => _page == Pages.Length - 1;

        private void SetPage(int page)
        {
            // What the boxes above have on screen writes to skins.json, so it has to go in
            // before the boxes do – which would leave the one just shown as before
            if (_writeAt >= 0) WriteVisual();
            if (_applyAt >= 0) ApplyEditors();
            bool was = Advanced;
            _page = page;
            for (int i = 0; i < _pageButtons.Count; i++) _pageButtons[i].SetPressedNoSignal(i == page);
            _recipeEditor.Visible = page == 0;
            _patternsEditor.Visible = page == 1;
            _tuneEditor.Visible = page == 2;
            _effectsEditor.Visible = page == 3;
            _textBox.Visible = page == Pages.Length - 1;
            // The target combo is hidden on the JSON page, which edits the base recipe and effects
            // as text.
            _for.GetParent<Control>().Visible = !Advanced;
            Fill();
            // Leaving the JSON page forces a rebuild, so the boxes start from what the file holds
            // after any text edits.
            if (was && !Advanced) BuildVisual();
        }

        // A named shade ramp lands in skins.json's palettes, so every skin that does @name uses it
        private void AskPaletteName(SkinRamp ramp, Action<string> done)
        {
            // Built in code and freed on confirm or cancel.
            var dlg = new ConfirmationDialog { Title = "Save as a new palette", OkButtonText = "Save" };
            var list = new VBoxContainer { CustomMinimumSize = new Vector2(380, 0) };
            list.AddThemeConstantOverride("separation", 6);
            list.AddChild(DesignerTheme.Text("Name", DesignerTheme.Semi, 15));
            var name = new LineEdit { PlaceholderText = "sunset" };
            list.AddChild(name);
            list.AddChild(DesignerTheme.Wrap("Skins name it @name. Change it in Palettes and every skin using it changes.",
                DesignerTheme.Medium, 14, DesignerTheme.Soft));
            dlg.AddChild(list);
            dlg.Confirmed += () =>
            {
                // A blank name falls back to "palette"; the text and the existing keys go to
                // SkinPaletteEdit.Name, which gives the key used from here on.
                string key = SkinPaletteEdit.Name(name.Text.Trim().Length > 0 ? name.Text : "palette", _book.Palettes.Keys);
                // The caller gets the key before the palette is written, so it can point its ramp
                // at @key.
                done(key);
                Write($"New palette {key}", text => SkinPaletteEdit.Set(text, key, ramp));
                // Reloads so the book and the editors' context hold the new palette at once.
                if (App.Workspace.Version != _loaded) Reload();
                dlg.QueueFree();
            };
            dlg.Canceled += dlg.QueueFree;
            // Enter in the name box confirms the dialog.
            dlg.RegisterTextEnter(name);
            AddChild(dlg);
            dlg.PopupCentered();
            name.GrabFocus();
        }

        // Skins are colours on sprites the repo can't make, so they add as a copy to edit
        private void NewSkin()
        {
            // Copies the picked skin, or the first when none is picked.
            int at = Math.Max(0, Index);
            if (_entries.Count == 0) return;
            // A key no other skin uses
            var used = _entries.Select(e => (string?)e["key"]).ToHashSet();
            int n = 1;
            while (used.Contains($"new-skin-{n}")) n++;
            string key = $"new-skin-{n}";
            // The copy lands right after its source in the same file, then its key and name are
            // set on the copy.
            WriteSkin(at, $"New skin", (text, at) =>
            {
                text = JsoncEdit.Duplicate(text, JPath.Of("skins"), at, at + 1);
                text = JsoncEdit.Set(text, JPath.Of("skins", at + 1, "key"), JsonValue.Create(key)!);
                return JsoncEdit.Set(text, JPath.Of("skins", at + 1, "name"), JsonValue.Create($"New skin {n}")!);
            });
            // The new key is not in _entries until the next reload reads it, so Index stays -1 and
            // writers do nothing until then.
            Pick(key);
        }
        private void DeleteSkin()
        {
            // After the delete, Reload finds the key gone and moves the pick to the first skin.
            if (Index < 0) return;
            string name = Picked?.Name ?? _key!;
            WriteSkin(Index, $"Delete {name}", (text, at) => JsoncEdit.Remove(text, JPath.Of("skins", at)));
        }

        // --- selection ---------------------------------------------------------------

        private void Pick(string? key) { _key = key; _speciesKey = null; _target = SkinTarget.Everyone; Fill(); }

        private static string Pretty(JsonNode? node) => node?.ToJsonString(new JsonSerializerOptions
        { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) ?? "";

        private void Fill()
        {
            // Handlers check _filling, so setting the controls from the file writes nothing and
            // schedules nothing.
            _filling = true;
            for (int i = 0; i < _list.ItemCount; i++)
                if ((string)_list.GetItemMetadata(i) == _key) _list.Select(i);
            var skin = Picked;
            // Palettes mode keeps its own title whatever skin is picked.
            _title.Text = _mode == 3 ? "Palettes" : skin == null ? "No skin picked" : skin.Name ?? "";
            // The form needs both the parsed skin and its raw entry; with either missing it keeps
            // what it shows.
            if (skin != null && Index >= 0)
            {
                var entry = _entries[Index];
                _name.Text = skin.Name;
                _fits.Text = skin.Line.Length == 0 ? "any" : string.Join(", ", skin.Line);
                // A kind missing from UnlockKinds gives IndexOf -1, clamped to the first item; the
                // count works the same way with "wins" as its default.
                _unlockKind.Selected = Math.Max(0, Array.IndexOf(UnlockKinds, skin.Unlock?.Kind ?? "achievement"));
                _unlockText.Text = skin.Unlock?.Text ?? "";
                _goalCount.Selected = Math.Max(0, Array.IndexOf(SkinGoal.Counts, skin.Unlock?.Goal?.Count ?? "wins"));
                // Set without a signal, so the spin box's ValueChanged does not call SetUnlock
                // while filling.
                _goalNeed.SetValueNoSignal(skin.Unlock?.Goal?.Need ?? 1);
                _ready.SetPressedNoSignal(skin.Ready);
                _blurb.Text = skin.Blurb;
                // A line being typed in shouldn't get clobbered by the reload it triggers
                if (!_recipe.HasFocus() && _applyAt < 0) _recipe.Text = Pretty(entry["recipe"]);
                if (!_effects.HasFocus() && _applyAt < 0) _effects.Text = Pretty(entry["effects"]);
                Clear(_swatches);
                // One swatch for each distinct #rrggbb in the recipe, matched without regard to
                // case, so #FF7A10 and #ff7a10 show once.
                foreach (Match m in Regex.Matches(entry["recipe"]?.ToJsonString() ?? "", "#[0-9a-fA-F]{6}")
                    .DistinctBy(m => m.Value.ToLowerInvariant()))
                    _swatches.AddChild(new ColorRect { Color = new Color(m.Value), CustomMinimumSize = new Vector2(18, 18), TooltipText = m.Value });

                _species.Clear();
                // Only racers the skin fits can be shown on: Charmander's fire has no shape on a Gyarados
                var shown = _roster.Where(s => skin.Fits(s.Id)).ToList();
                // Keeps a racer already shown, else the skin's Show racer if it fits, else the
                // first that fits.
                _speciesKey ??= shown.FirstOrDefault(s => s.Id == skin.Show)?.Key ?? shown.FirstOrDefault()?.Key;
                foreach (var s in shown)
                {
                    _species.AddItem($"#{s.Id} {s.Name}");
                    _species.SetItemMetadata(_species.ItemCount - 1, s.Key);
                    if (s.Key == _speciesKey) _species.Select(_species.ItemCount - 1);
                }
                FillTargets(entry, _roster.FirstOrDefault(s => s.Key == _speciesKey));
                // The boxes are for rebuilding this skin's look, not for showing it: once
                // they hold it, editing should change the thing the eye already has
                var (newRecipe, newEffects) = SkinEdits.Shown(entry, _target);
                // The boxes are left as they are when the same skin, racer, target and palettes
                // would give what they already hold.
                bool same = _visualFor == (_key, _speciesKey, _target) && _paletteSig == PaletteSig()
                    && SkinPatch.Same(newRecipe, _recipeNode)
                    && SkinPatch.Same(newEffects, _effectsNode);
                // Rebuilt unless the user is mid-edit in the boxes
                if (!Advanced && _writeAt < 0 && _previewAt < 0 && !same) BuildVisual();
            }
            // Cleared before ShowPreviews, which changes no form control.
            _filling = false;
            ShowPreviews();
        }

        // The sprite on both sides, with the racer and skin picked above it
        private void ShowPreviews()
        {
            // Recorded first, so _Process does not redraw again for this version.
            _shownVersion = SkinArt.Version;
            // SkinArt's copy comes first, since it holds any unsaved preview from PreviewVisual.
            var skin = SkinArt.Find(_key) ?? Picked;
            var species = _roster.FirstOrDefault(s => s.Key == _speciesKey);
            if (skin == null || species == null) return;
            bool shiny = Shiny;
            var worn = Worn(skin, species);
            // The left side is the racer's own look, with shiny art when the box is ticked; the
            // skinned side passes false because Worn already chose the shiny look.
            _raceOwn.Show(species, null, shiny);
            _raceSkin.Show(species, worn, false);
            _portraitOwn.Texture = CareerArt.Portrait(species, shiny)!;
            _portrait.Texture = SkinArt.Portrait(species, worn)!;
            _determined.Texture = SkinArt.Emotion(species, "Determined", worn)!;
            _shouting.Texture = SkinArt.Emotion(species, "Shouting", worn)!;
            _battle.Show(species, worn);
            // The parts view and track view are costly, so they are fed only in their own modes,
            // and the track only when the skin fits the racer.
            if (_mode == 2) _partsView.Show(Art, species, worn, _book);
            if (_mode == 4 && skin.Fits(species.Id)) _track.Show(species, skin, Wearing, _roster);
            Clear(_parts);
            // The colours show where the parts are replaced and where they fall back
            if (SkinArt.Parts(species.Sprite) is { } mapped)
                foreach (var part in mapped.Parts)
                {
                    // A part with a race colour is drawn in it, from its LCH values; a part
                    // without one gets the muted colour.
                    var colour = part.Race is { } r ? new Color(SkinColour.Hex(SkinColour.FromLch(r.Item1, r.Item2, r.Item3))) : DesignerTheme.Muted;
                    // Share is a fraction, so 0.374 shows as 37%.
                    var chip = DesignerTheme.Chip($"{part.Name} · {Math.Round(part.Share * 100)}%{(part.Accent ? " · accent" : "")}",
                        colour, 13, DesignerTheme.TextOn(colour));
                    chip.TooltipText = $"{part.Role} part; {part.Name} in a parts recipe";
                    _parts.AddChild(chip);
                }
        }

        /// <summary>
        /// The skin key, with "+" and the variant id after it while a variant is being edited; Race
        /// and the track view pass it as the worn skin.
        /// </summary>
        private string Wearing => _key + (_target.Kind == "variant" ? "+" + _target.Id : "");
        /// <summary>
        /// Shiny when the box is ticked or when the shiny target is being edited.
        /// </summary>
        private bool Shiny => _shinyBox.ButtonPressed || _target == SkinTarget.ShinyRacers;

        public override void Select(string key) => Pick(key);

        // The skin as the shown racer wears it: shiny or not, and the variant being edited
        private Skin Worn(Skin skin, Species species) => !skin.Fits(species.Id) ? skin
            : skin.Wear(species.Id, Shiny, _target.Kind == "variant" ? _target.Id : null);


        private static void Clear(Node node)
        {
            // QueueFree removes the children at the end of the frame, not at once.
            foreach (var child in node.GetChildren()) child.QueueFree();
        }

        // Opens the race view with the shown racer wearing the skin as it stands on disk
        private void Race()
        {
            // The race view needs a shown racer and a picked skin.
            var species = _roster.FirstOrDefault(s => s.Key == _speciesKey);
            if (species == null || _key == null) return;
            if (App.Workspace.IsDirty)
                App.Toast("The race view reads the saved files: save to race your version.", false);
            // Starts the same executable on the project with the Race scene; arguments after "--"
            // go to the game, fielding and following the racer and wearing the skin on it.
            var args = new List<string>
            {
                "--path", ProjectSettings.GlobalizePath("res://"), "res://scenes/Race.tscn", "--",
                "--field", species.Key, "--follow", species.Key,
                "--wear", species.Key + "=" + Wearing, "--playtest",
            };
            // Starts without waiting or a console; a negative result means the process did not
            // start.
            if (OS.CreateProcess(OS.GetExecutablePath(), args.ToArray(), false) < 0)
                App.Toast("Couldn't open the race view.", true);
        }

        // --- building the form ---------------------------------------------------------

        private HBoxContainer BuildHead()
        {
            var head = new HBoxContainer();
            head.AddThemeConstantOverride("separation", 10);
            _title = DesignerTheme.Text("", DesignerTheme.Bold, 22);
            _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            head.AddChild(_title);
            _on = DesignerTheme.Text("On", DesignerTheme.Semi, 15, DesignerTheme.Soft);
            head.AddChild(_on);
            _species = new OptionButton { FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(180, 0) };
            // A pending write is flushed before the racer changes, since a racer target's edit
            // belongs to the racer it was made on.
            _species.ItemSelected += i =>
            {
                if (_writeAt >= 0) WriteVisual();
                _speciesKey = (string)_species.GetItemMetadata((int)i);
                Fill();
            };
            head.AddChild(_species);
            _shinyBox = new CheckBox
            {
                Text = "Shiny",
                FocusMode = FocusModeEnum.None,
                TooltipText = "Show the racer as a shiny: its own shiny art, and the skin as a shiny wears it",
            };
            // Shiny only changes how things are drawn, so it redraws the previews and writes
            // nothing.
            _shinyBox.Toggled += _ => ShowPreviews();
            head.AddChild(_shinyBox);
            _race = Button("Race it", Race, "Opens the race view with this racer wearing the skin. It reads the saved files, so save first.");
            head.AddChild(_race);
            return head;
        }

        private void BuildStage(VBoxContainer stage)
        {
            _raceOwn = new SkinRacePreview { CustomMinimumSize = new Vector2(100, 200), Zoom = 2 };
            _raceSkin = new SkinRacePreview { CustomMinimumSize = new Vector2(200, 200), Zoom = 4 };
            var racePair = new HBoxContainer();
            // The skinned racer goes first at twice the zoom, its own colours beside it.
            racePair.AddChild(_raceSkin);
            racePair.AddChild(_raceOwn);
            _raceOwn.TooltipText = "Its own colours";
            stage.AddChild(Card(Labelled("In a race", racePair)));
            var portraits = new GridContainer { Columns = 2 };
            portraits.AddThemeConstantOverride("h_separation", 8);
            portraits.AddThemeConstantOverride("v_separation", 8);
            _portraitOwn = Picture(120);
            _portrait = Picture(120);
            _determined = Picture(120);
            _shouting = Picture(120);
            // The grid fills row by row: skinned and own portraits on top, the two emotions below.
            portraits.AddChild(_portrait);
            portraits.AddChild(_portraitOwn);
            portraits.AddChild(_determined);
            portraits.AddChild(_shouting);
            stage.AddChild(Card(Labelled("Portraits", portraits)));
            _battle = new SkinBattlePreview { CustomMinimumSize = new Vector2(280, 200) };
            stage.AddChild(Card(Labelled("Cutaway", _battle)));
            _parts = DesignerTheme.Flow(6);
            stage.AddChild(Labelled("Parts of this racer", _parts));
        }
        private void BuildDetail(VBoxContainer detail)
        {
            var fields = new GridContainer { Columns = 2 };
            fields.AddThemeConstantOverride("h_separation", 10);
            fields.AddThemeConstantOverride("v_separation", 6);
            // Name and blurb write straight to their keys; Worn by goes through SetFits to become
            // a for object.
            _name = Field(fields, "Name", "The skin's name on its card", v => SetField("name", v));
            _fits = Field(fields, "Worn by", "any, or the dex numbers of the line it is made for: 4, 5, 6", SetFits);

            fields.AddChild(DesignerTheme.Text("Earned by", DesignerTheme.Semi, 15, DesignerTheme.Soft));
            var unlock = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _unlockKind = new OptionButton { FocusMode = FocusModeEnum.None };
            // Items show each kind with its first letter capitalised, in UnlockKinds order.
            foreach (string k in UnlockKinds) _unlockKind.AddItem(char.ToUpperInvariant(k[0]) + k[1..]);
            _unlockKind.ItemSelected += _ => SetUnlock();
            unlock.AddChild(_unlockKind);
            _unlockText = new LineEdit { SizeFlagsHorizontal = SizeFlags.ExpandFill, PlaceholderText = "Win 10 career races with the Charmander line" };
            // The unlock text is applied on Enter and when focus leaves; SetUnlock's comparison
            // makes the second a no-op.
            _unlockText.TextSubmitted += _ => SetUnlock();
            _unlockText.FocusExited += SetUnlock;
            unlock.AddChild(_unlockText);
            fields.AddChild(unlock);
            fields.AddChild(DesignerTheme.Text("Counts", DesignerTheme.Semi, 15, DesignerTheme.Soft));
            var goal = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            goal.AddThemeConstantOverride("separation", 8);
            _goalCount = new OptionButton
            {
                FocusMode = FocusModeEnum.None,
                TooltipText = "Wins and the Kanto Dex are counted today; the rest stay locked until the game keeps them",
            };
            // Items follow SkinGoal.Counts, which SetUnlock and Fill index by the same position.
            foreach (string count in SkinGoal.Counts) _goalCount.AddItem(count);
            _goalCount.ItemSelected += _ => SetUnlock();
            goal.AddChild(_goalCount);
            _goalNeed = new SpinBox
            {
                MinValue = 0, MaxValue = 999,
                TooltipText = "How many (0 for the Dex: every racer)",
            };
            _goalNeed.ValueChanged += _ => SetUnlock();
            goal.AddChild(_goalNeed);
            fields.AddChild(goal);
            fields.AddChild(DesignerTheme.Text("Players", DesignerTheme.Semi, 15, DesignerTheme.Soft));
            _ready = new CheckBox
            {
                Text = "Ready: in the Skins sheet and earned in play",
                FocusMode = FocusModeEnum.None,
                TooltipText = "Off while its look waits for art: players don't see it, and the race view's --wear still shows it",
            };
            _ready.Toggled += SetReady;
            fields.AddChild(_ready);
            _blurb = Field(fields, "Blurb", "One or two short sentences for its card", v => SetField("blurb", v));
            detail.AddChild(fields);

            _for = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            // The combo's index maps straight into _targets, which FillTargets keeps in step.
            _for.ItemSelected += i => EditFor(_targets[(int)i]);
            var editFor = new HBoxContainer();
            editFor.AddThemeConstantOverride("separation", 10);
            editFor.AddChild(DesignerTheme.Text("Editing for", DesignerTheme.Semi, 15, DesignerTheme.Soft));
            editFor.AddChild(_for);
            editFor.TooltipText = "Changes for one racer, a rare variant or shiny racers are kept as changes to the skin, so the skin's own edits still reach them.";
            detail.AddChild(editFor);

            // One look at a time: the tune divides whatever the recipe and effects show
            // — and the JSON page holds the recipe and effects as text for the edits
            // the boxes can't make
            var pageRow = new HBoxContainer();
            pageRow.AddThemeConstantOverride("separation", 6);
            var pages = new ButtonGroup();
            for (int p = 0; p < Pages.Length; p++)
            {
                var b = new Button
                {
                    Text = Pages[p], ToggleMode = true, ButtonGroup = pages,
                    FocusMode = FocusModeEnum.None, ButtonPressed = p == 0,
                    TooltipText = p switch
                    {
                        0 => "How the skin repaints the racer",
                        1 => "Stripes, spots, checks or scales inside parts, and small marks like a star",
                        2 => "Parts kept or tuned, every hue turned, strength by picture, shiny racers, rare variants and racer changes",
                        3 => "What runs on top of its colours, in races and cutaways, always or at race moments",
                        _ => "The recipe and effects as skins.json writes them, to type in",
                    },
                };
                int at = p;
                b.Pressed += () => SetPage(at);
                _pageButtons.Add(b);
                pageRow.AddChild(b);
            }
            detail.AddChild(pageRow);

            _recipeEditor = new SkinRecipeEditor();
            _recipeEditor.Changed += VisualChanged;
            // A recipe replaced whole keeps the runs the other pages edit
            _recipeEditor.Replaced += o =>
            {
                foreach (string run in new[] { "patterns", "marks" })
                {
                    var was = _recipeNode[run];
                    if (was != null && o[run] == null) o[run] = was.DeepClone();
                }
                foreach (string keep in new[] { "keep", "tune", "hueShift", "from", "strength" })
                {
                    var was = _recipeNode[keep];
                    if (was != null && o[keep] == null) o[keep] = was.DeepClone();
                }
                // The patterns and tune editors still hold the old object, so they are shown the
                // new one.
                _recipeNode = o;
                _patternsEditor.Show(o, _ctx);
                ShowTune();
            };
            _patternsEditor = new SkinPatternsEditor { Visible = false };
            _patternsEditor.Changed += VisualChanged;
            _tuneEditor = new SkinTuneEditor
            {
                Visible = false,
                WriteEntry = WriteEntry,
                EditFor = EditFor,
                RacerName = dex =>
                {
                    var racer = _roster.FirstOrDefault(r => r.Id == dex);
                    return racer == null ? $"#{dex}" : $"#{dex} {racer.Name}";
                },
            };
            _tuneEditor.Changed += VisualChanged;
            _effectsEditor = new SkinEffectsEditor { Visible = false };
            _effectsEditor.Changed += VisualChanged;
            // Effect preview changes only redraw the previews; they schedule no write.
            _effectsEditor.PreviewChanged += ShowPreviews;
            detail.AddChild(_recipeEditor);
            detail.AddChild(_patternsEditor);
            detail.AddChild(_tuneEditor);
            detail.AddChild(_effectsEditor);
            _textBox = new VBoxContainer { Visible = false };
            // The swatches sit on the JSON page, above the text boxes.
            _swatches = DesignerTheme.Flow(4);
            _textBox.AddChild(_swatches);
            var row = new HBoxContainer { CustomMinimumSize = new Vector2(0, 320) };
            row.AddThemeConstantOverride("separation", 10);
            _recipe = Editor();
            _effects = Editor();
            _recipe.TooltipText = "kind: parts (named parts get a colour or a palette), levels, metal, theme, ramps or gradient (a top and a bottom recipe). A palette is a list of #rrggbb, any of them with its place (#ff7a10@0.4), or @name from the library. tools/skins/skinlab.py explains each.";
            _effects.TooltipText = $"On the body: {string.Join(", ", SkinEffect.BodyKinds)}. Round it: {string.Join(", ", SkinEffect.ParticleKinds)}. from names parts (cycle, aurora, embers, sparks, stars); color is #rrggbb; strength 0 to 1; speed; blend mix, add, multiply or screen (cycle, aurora, holo, sheen).";
            var recipeBox = Labelled("Recipe", _recipe);
            recipeBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            recipeBox.SizeFlagsStretchRatio = 1.6f;
            var effectsBox = Labelled("Effects", _effects);
            effectsBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(recipeBox);
            row.AddChild(effectsBox);
            _textBox.AddChild(row);
            detail.AddChild(_textBox);
            _error = DesignerTheme.Wrap("", DesignerTheme.Semi, 14, DesignerTheme.Bad);
            detail.AddChild(_error);
        }

        /// <summary>
        /// Nearest filtering keeps each sprite pixel square when the portraits are scaled up.
        /// </summary>
        private static TextureRect Picture(int size) => new()
        {
            CustomMinimumSize = new Vector2(size, size),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        };

        // A box for JSON to type in; what's typed is applied after a short pause
        private TextEdit Editor()
        {
            var edit = new TextEdit { SizeFlagsVertical = SizeFlags.ExpandFill, WrapMode = TextEdit.LineWrappingMode.None };
            edit.AddThemeFontOverride("font", DesignerTheme.Mono);
            edit.AddThemeFontSizeOverride("font_size", 14);
            // Every keystroke restarts the 0.35 s wait, so the text is applied once typing pauses;
            // filling from the file starts no wait.
            edit.TextChanged += () =>
            {
                if (!_filling) _applyAt = 0.35;
            };
            return edit;
        }

        // A labelled line in the grid, set when it's submitted or left
        private static LineEdit Field(GridContainer grid, string label, string tip, Action<string> set)
        {
            grid.AddChild(DesignerTheme.Text(label, DesignerTheme.Semi, 15, DesignerTheme.Soft));
            var edit = new LineEdit { SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = tip };
            // The value is set on Enter and on leaving the field; setters that skip unchanged
            // values make the second call harmless.
            edit.TextSubmitted += v => set(v);
            edit.FocusExited += () => set(edit.Text);
            grid.AddChild(edit);
            return edit;
        }

        // A tile of bordered content on the sheet, for the look's parts
        private static PanelContainer Card(Control content)
        {
            var card = new PanelContainer();
            card.AddThemeStyleboxOverride("panel", DesignerTheme.Card(12, false));
            card.AddChild(content);
            return card;
        }
        private static VBoxContainer Labelled(string heading, Control content)
        {
            var box = new VBoxContainer();
            box.AddChild(DesignerTheme.Heading(heading));
            box.AddChild(content);
            return box;
        }
        private static Button Button(string text, Action pressed, string tip)
        {
            var button = new Button { Text = text, FocusMode = FocusModeEnum.None, TooltipText = tip };
            button.Pressed += pressed;
            return button;
        }

        // --- The designer's view, for tests -------------------------------------------

        // A mode button, to be opened through instead of clicked by position
        public Button ModeButton(int mode) => _modeButtons[mode];

        // The views and editors the tool keeps
        public SkinSweepView Sweep => _sweep;
        public SkinPartsView PartsView => _partsView;
        public SkinPalettesView PalettesView => _palettesView;
        public SkinTrackView TrackView => _track;
        public SkinRecipeEditor RecipeEditor => _recipeEditor;
        public SkinEffectsEditor EffectsEditor => _effectsEditor;
        public SkinPatternsEditor PatternsEditor => _patternsEditor;
        public SkinTuneEditor TuneEditor => _tuneEditor;
        public OptionButton EditingFor => _for;
        public OptionButton SpeciesPicker => _species;
        public CheckBox ShinyBox => _shinyBox;
        public ScrollContainer OneScroll => _editScroll;
        public Button PageButton(int page) => _pageButtons[page];
        public Control RacePreview => _raceSkin;
        /// <summary>
        /// The portrait's parent is the portraits grid, so this gives the whole block of four.
        /// </summary>
        public Control PortraitPreview => _portrait.GetParent<Control>();

        public ItemList List => _list;

        // Where a skin's row sits in the list
        public Rect2 ListRect(string key)
        {
            // A key with no row gives an empty rect.
            for (int i = 0; i < _list.ItemCount; i++)
                if ((string)_list.GetItemMetadata(i) == key) return _list.GetItemRect(i);
            return new Rect2();
        }

        /// <summary>
        /// Coming into view reloads when the workspace changed while the tool was hidden.
        /// </summary>
        public override void Shown() => Refresh();
    }
}
