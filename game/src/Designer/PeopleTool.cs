/*
 * Shows and edits the people kit, built from a JSON book and a text sheet of parts. A side list
 * shows either kinds of people or single parts, and selecting one goes through Open. Open stores
 * _kind or _part, rebuilds the list, palette and canvas, and ends in ShowPerson, which dresses the
 * model with _seed and the picked team and renders every pose into the strip. Reload parses both
 * files again only when the workspace version moves on, and then starts background checks whose
 * result lands in the header label. Finished canvas strokes are written back into the parts sheet
 * through the workspace.
 */
using System.Linq;
using Godot;
using TorsaTec.Art.Imaging;
using TorsaTec.Art.People;

namespace TorsaTec.Game.Designer;

/// <summary>
/// Draws people from parts. The kind list holds kinds, generated names and single
/// parts; a kind shows in every pose with the invariants checked per look, and a part shows
/// at full scale inked over one of the witnessing kinds.
/// </summary>
public partial class PeopleTool : DesignerTool
{
    /// <summary>
    /// Both files are read together in Reload; only PartsRel is ever written, by Stroked.
    /// </summary>
    private const string JsonRel = "game/content/people/people.json";
    private const string PartsRel = "game/content/people/parts.txt";

    private ItemList _list = null!;
    private OptionButton _what = null!, _posture = null!, _team = null!;
    private Button _again = null!;
    private Label _title = null!, _note = null!, _checks = null!;
    private PeopleStrip _strip = null!;
    private PeoplePartCanvas _canvas = null!;
    private HFlowContainer _palette = null!;
    private Control _partBox = null!;
    /// <summary>
    /// _loaded starts at -1 so the first Reload always parses; _checking numbers check runs so that
    /// only the newest run's result is shown.
    /// </summary>
    private int _loaded = -1, _checking;
    private PeopleBook? _book;
    private string? _kind, _part;
    /// <summary>
    /// Seed passed to the Rng that Dress uses; "New person" increments it to get a different draw
    /// of looks and colours for the same kind.
    /// </summary>
    private long _seed = 1;
    /// <summary>
    /// Current palette letter, kept across BuildPalette rebuilds so the right button starts toggled
    /// and the canvas gets the same ink.
    /// </summary>
    private char _ink = 'c';
    private bool Standing => _posture.Selected == 1;
    /// <summary>
    /// Max(0, ...) maps an unselected picker (-1) to index 0, "Own colours", whose null Wear means
    /// no team colour.
    /// </summary>
    private Color? Team => TeamChoices[System.Math.Max(0, _team.Selected)].Wear;

    /// <summary>
    /// Palette order and tooltips; '.' keeps the pixel below, and is also what the right mouse
    /// button paints according to PartNote.
    /// </summary>
    private static readonly (char Letter, string Name)[] Letters =
    [
        ('.', "Keep what is under"),
        ('_', "Clear what is under"),
        ('s', "Skin"), ('S', "Skin, shade"),
        ('e', "Eyes"), ('o', "Mouth"),
        ('h', "Hair"), ('H', "Hair, shade"), ('l', "Hair shine"),
        ('c', "Clothes"), ('C', "Clothes, shade"),
        ('v', "Sleeves below the elbow"), ('n', "Hands (arms only)"),
        ('d', "Trim"), ('D', "Trim, shade"),
        ('p', "Trousers"), ('P', "Trousers, shade"),
        ('a', "Hat or accent"), ('A', "Accent, shade"),
        ('f', "Team colour (flags, scarves)"), ('F', "Team colour, shade"),
        ('w', "White"), ('W', "Pale grey"), ('k', "Near black"),
        ('r', "Red"), ('R', "Red, shade"),
        ('y', "Yellow"), ('Y', "Yellow, shade"),
        ('m', "Leather brown"),
        ('b', "Blue"), ('t', "Light blue"),
        ('g', "Gold"), ('z', "Blush"),
    ];

    /// <summary>
    /// Indices match the _team items, which _Ready adds in this same order, so _team.Selected
    /// indexes straight into this array.
    /// </summary>
    private static readonly (string Name, Color? Wear)[] TeamChoices =
    [
        ("Own colours", null),
        ("White team", new Color("ffffff")), ("Black team", new Color("1f2a44")),
        ("Red team", new Color("e2484f")), ("Blue team", new Color("2f7cf6")),
        ("Yellow team", new Color("f8d030")), ("Green team", new Color("2fae6b")),
        ("Orange team", new Color("f08a1c")), ("Pink team", new Color("f58fb5")),
    ];

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 8);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 8);
        AddChild(head);
        head.AddChild(DesignerTheme.Text("PEOPLE", DesignerTheme.Display, 26));
        _checks = DesignerTheme.Text("", DesignerTheme.Semi, 15, DesignerTheme.Soft);
        _checks.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _checks.HorizontalAlignment = HorizontalAlignment.Right;
        head.AddChild(_checks);
        AddChild(DesignerTheme.Wrap("The people in the stands, at the rail and in camp, built from parts drawn letter by letter. Pick a kind to see it in every pose, or a part to draw it.",
            DesignerTheme.Medium, 14, DesignerTheme.Soft));

        var split = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        AddChild(split);

        var side = new VBoxContainer { CustomMinimumSize = new Vector2(260, 0) };
        side.AddThemeConstantOverride("separation", 6);
        split.AddChild(side);
        _what = new OptionButton { FocusMode = FocusModeEnum.None };
        _what.AddItem("Kinds of people");
        _what.AddItem("Parts");
        // Switching between kinds and parts only refills the list; the current selection and view
        // stay open.
        _what.ItemSelected += _ =>
        {
            FillList();
        };
        side.AddChild(_what);
        _list = new ItemList { SizeFlagsVertical = SizeFlags.ExpandFill };
        // Each item's metadata is its full key, "kind:Name" or "part:Name", which Open splits
        // apart again.
        _list.ItemSelected += i => Open(_list.GetItemMetadata((int)i).AsString());
        side.AddChild(_list);

        var right = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        right.AddThemeConstantOverride("separation", 8);
        split.AddChild(right);
        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 8);
        right.AddChild(top);
        _title = DesignerTheme.Text("", DesignerTheme.Bold, 20);
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        top.AddChild(_title);
        _posture = new OptionButton { FocusMode = FocusModeEnum.None };
        _posture.AddItem("Seated");
        _posture.AddItem("Standing");
        _posture.ItemSelected += _ => ShowPerson();
        top.AddChild(_posture);
        _team = new OptionButton { FocusMode = FocusModeEnum.None, TooltipText = "Dress them as a supporter of a team (its colour on their shirt, cap, scarf and flag)" };
        foreach (var (name, _) in TeamChoices)
            _team.AddItem(name);
        _team.ItemSelected += _ => ShowPerson();
        top.AddChild(_team);
        _again = new Button { Text = "New person", FocusMode = FocusModeEnum.None, TooltipText = "Another person of the kind: other looks and colours" };
        _again.Pressed += () =>
        {
            _seed++;
            ShowPerson();
        };
        top.AddChild(_again);

        var frame = new PanelContainer();
        frame.AddThemeStyleboxOverride("panel", DesignerTheme.Card(14));
        right.AddChild(frame);
        // 200 tall for a kind; Open shrinks it to 112 while a part is open, to make room for the
        // canvas.
        _strip = new PeopleStrip { CustomMinimumSize = new Vector2(0f, 200f) };
        frame.AddChild(_strip);
        _note = DesignerTheme.Wrap("", DesignerTheme.Medium, 14, DesignerTheme.Soft);
        right.AddChild(_note);

        _partBox = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill, Visible = false };
        _partBox.AddThemeConstantOverride("separation", 10);
        right.AddChild(_partBox);
        _canvas = new PeoplePartCanvas
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(220f, 220f),
        };
        // Stroked saves the finished rows to disk, while Drawing redraws the strip from the
        // canvas's unsaved preview during a stroke.
        _canvas.Stroked += Stroked;
        _canvas.Drawing += () =>
        {
            ShowPerson(true);
        };
        _partBox.AddChild(_canvas);
        _palette = new HFlowContainer { CustomMinimumSize = new Vector2(300f, 0f) };
        _palette.AddThemeConstantOverride("h_separation", 4);
        _palette.AddThemeConstantOverride("v_separation", 4);
        _partBox.AddChild(_palette);
    }

    public override void Shown()
    {
        Reload();
        // A null book gives a null count, so the comparison is false and nothing is opened.
        if (_kind == null && _part == null && _book?.Folks.Count > 0)
            Open("kind:" + _book.Folks[0].Name);
    }

    public override void Refresh()
    {
        // Refresh may run before the tool is added to the tree; the guard returns early in that
        // case. The canvas is reloaded because the part's rows may have changed on disk.
        if (!IsInsideTree()) return;
        Reload();
        if (_part != null) _canvas.Load(_book!, PartToDraw());
        ShowPerson();
    }

    // --- Test handles ---
    public ItemList List => _list;
    public OptionButton What => _what;
    public OptionButton Posture => _posture;
    public OptionButton TeamPick => _team;
    public Button Again => _again;
    public Control Strip => _strip;
    public PeoplePartCanvas Canvas => _canvas;
    public Label Checks => _checks;
    public Button? InkButton(char letter)
    {
        // Buttons are matched by their one-letter text, as BuildPalette labels them.
        foreach (var node in _palette.GetChildren().OfType<Button>())
            if (node.Text == letter.ToString()) return node;
        return null;
    }

    /// <summary>
    /// Scrolls the item into view when it falls outside the visible band (8 px bottom margin),
    /// putting it about a third of the way down. Example: item at Y 900, list 300 high, scroll 0
    /// gives scroll 800 and a returned Y of 100. Returns an empty rect for an unknown key.
    /// </summary>
    public Rect2 ListRect(string key)
    {
        for (int i = 0; i < _list.ItemCount; i++)
        {
            if ((string)_list.GetItemMetadata(i) != key) continue;
            var r = _list.GetItemRect(i);
            var bar = _list.GetVScrollBar();
            if (r.Position.Y < bar.Value || r.End.Y > bar.Value + _list.Size.Y - 8)
                bar.Value = System.Math.Max(0f, r.Position.Y - _list.Size.Y / 3f);
            var screen = r;
            screen.Position = r.Position - new Vector2(0f, (float)bar.Value);
            return screen;
        }
        return new Rect2();
    }

    public override void Select(string key)
    {
        // A bare key containing '/' is taken as a part and anything else as a kind, so "a/b" opens
        // "part:a/b" and "a" opens "kind:a".
        Open(key.Contains(':') ? key : (key.Contains('/') ? "part:" : "kind:") + key);
    }

    // --- The book ---
    private void Reload()
    {
        // Skips parsing when the version is unchanged; a failed parse leaves _book null, so the
        // next call retries even at the same version.
        if (_loaded == App.Workspace.Version && _book != null) return;
        _loaded = App.Workspace.Version;
        try
        {
            _book = PeopleBook.Parse(App.Workspace.Read(JsonRel), App.Workspace.Read(PartsRel));
            FillList();
            RunChecks(_book);
        }
        catch (System.Exception ex)
        {
            // The list is left as it was, because FillList returns early while the book is null.
            _book = null;
            _checks.Text = "The kit doesn't read: " + ex.Message;
            _checks.AddThemeColorOverride("font_color", DesignerTheme.Bad);
        }
    }

    private void FillList()
    {
        if (_book == null) return;
        _list.Clear();
        if (_what.Selected == 0)
        {
            foreach (var folk in _book.Folks)
            {
                int i = _list.AddItem(folk.Name);
                _list.SetItemMetadata(i, "kind:" + folk.Name);
                // Clear drops the selection, so the open key is selected again as its item is
                // added.
                if ("kind:" + folk.Name == Key) _list.Select(i);
            }
            return;
        }

        // Parts are grouped by the position of their slot in Layers, then by ordinal name; a slot
        // missing from Layers gets IndexOf -1 and sorts first.
        var order = new System.Collections.Generic.List<string>(_book.Layers);
        foreach (var part in _book.Parts.Values.OrderBy(p => order.IndexOf(p.Slot)).ThenBy(p => p.Name, System.StringComparer.Ordinal))
        {
            int i = _list.AddItem(part.MirrorOf != null ? part.Name + "  (mirror)" : part.Name);
            _list.SetItemMetadata(i, "part:" + part.Name);
            if ("part:" + part.Name == Key) _list.Select(i);
        }
    }

    /// <summary>
    /// An open part takes precedence over the kind, matching how Open clears _part only for kinds.
    /// </summary>
    private string? Key => _part != null ? "part:" + _part : _kind != null ? "kind:" + _kind : null;

    private void Open(string key)
    {
        Reload();
        if (_book == null) return;
        if (key.StartsWith("kind:"))
        {
            // "kind:" and "part:" are both five characters, and any key that does not start with
            // "kind:" is treated as a part.
            _kind = key[5..];
            _part = null;
            _what.Select(0);
        }
        else
        {
            // _kind is kept, so Model can go on showing the chosen kind if it wears this part.
            _part = key[5..];
            _what.Select(1);
            // Opening a standing legs part while seated switches to Standing so that the part
            // actually shows in the strip.
            if (_book.Parts.TryGetValue(_part, out var pick) && pick.Slot == "legs"
                && !Standing && _part.EndsWith("@standing"))
                _posture.Select(1);
        }
        FillList();
        _partBox.Visible = _part != null;
        _strip.CustomMinimumSize = new Vector2(0f, _part != null ? 112 : 200);
        if (_part != null) _canvas.Load(_book, PartToDraw());
        BuildPalette();
        ShowPerson();
    }

    /// <summary>
    /// The part the canvas draws and the strip shows. A mirror of another part
    /// shows (and draws onto) that part.
    /// </summary>
    private Part? PartToDraw()
    {
        if (_book == null || _part == null
            || !_book.Parts.TryGetValue(_part, out var part)) return null;
        return part.MirrorOf != null && _book.Parts.TryGetValue(part.MirrorOf, out var other)
            ? other
            : part;
    }

    /// <summary>
    /// Shows the kind in every pose, in the posture and team picked, and an open part over its
    /// first frame; while a stroke is in progress (<paramref name="drawing"/>) the canvas's
    /// unsaved rows stand in the book.
    /// </summary>
    private void ShowPerson(bool drawing = false)
    {
        // During a stroke the canvas preview stands in for the book; if the preview is null the
        // loaded book is used.
        var book = (drawing ? _canvas.Preview() : null) ?? _book;
        var folk = Model();
        if (book == null || folk == null) return;
        // Converts the Godot colour into the art library's byte RGBA; it stays null for "Own
        // colours".
        TorsaTec.Art.Color.Rgba? team = Team is { } t ? new((byte)t.R8, (byte)t.G8, (byte)t.B8) : null;
        // The with-expression replaces only Posture on the dressed person and leaves everything
        // Dress chose.
        var person = PeoplePainter.Dress(book, folk, new TorsaTec.Art.Rng(_seed), team) with
            { Posture = Standing ? PeopleBook.Standing : PeopleBook.Seated };
        // One face dictionary is shared by every frame of every pose rendered in this call.
        var face = new System.Collections.Generic.Dictionary<string, string>();
        // Pose names the book does not define are skipped; each remaining pose renders all of its
        // frames at its own Fps.
        var poses = book.PosesOf(folk).Where(book.Poses.ContainsKey).Select(name => book.Poses[name])
            .Select(p => (Enumerable.Range(0, p.Frames.Length).Select(f => PeoplePainter.Frame(book, person, p.Name, face, f)).ToArray(), p.Fps, p.Name))
            .ToList();
        _strip.Show(poses);
        _title.Text = _part ?? folk.Name;
        if (_part != null)
        {
            // The canvas draws over the first frame of the first pose, or over nothing when no
            // pose rendered.
            _canvas.Underlay = poses.Count > 0 && poses[0].Item1.Length > 0 ? poses[0].Item1[0] : null;
            _canvas.Palette = person.Palette;
            _canvas.QueueRedraw();
            _note.Text = PartNote(book, folk);
            return;
        }
        _note.Text = $"{folk.Name}: {folk.Parts.Length} parts, in {poses.Count} poses."
            + (team is null ? "" : $" The team colour goes on the {string.Join(", ", (folk.Team ?? book.TeamRoles).Select(RoleName))}.");
    }

    /// <summary>
    /// With no part open, returns the chosen kind or else the first kind. With a part, strips any
    /// '@' suffix, keeps the chosen kind if it wears that part, else takes the first kind that
    /// does, then falls back as before.
    /// </summary>
    private Folk? Model()
    {
        if (_book == null) return null;
        var folk = _book.Folks.FirstOrDefault(f => f.Name == _kind);
        if (_part == null) return folk ?? _book.Folks.FirstOrDefault();
        var bare = _part.Split('@')[0];
        if (folk != null && FolkWears(folk, bare)) return folk;
        return _book.Folks.FirstOrDefault(f => FolkWears(f, bare))
            ?? folk ?? _book.Folks.FirstOrDefault();

        // A kind wears a part if it lists the part directly, or if any key of any of its looks
        // contains the part according to PartsOf.
        bool FolkWears(Folk f, string p) => f.Parts.Contains(p)
            || _book.LooksOf(f).Values.Any(l => l.Keys.Any(c => PeopleBook.PartsOf(c).Contains(p)));
    }

    private string PartNote(PeopleBook book, Folk folk)
    {
        var part = book.Parts[_part!];
        // A part with no At anchor is placed by its row instead.
        var placed = part.At == null ? $"Placed from row {part.Row}" : "Sits on " + part.At;
        var mirror = part.MirrorOf != null ? " The mirror image of " + part.MirrorOf + ": drawing here draws that one." : "";
        return $"{placed}, on the {part.Slot} layer, shown on a {folk.Name}.{mirror} Click or drag to paint; right button clears to \".\" (keep what is under).";
    }

    /// <summary>
    /// Role letters share their meaning with the palette letters: c clothes, a accent, d trim, p
    /// trousers.
    /// </summary>
    private static string RoleName(char r) => r switch
    {
        'c' => "shirt", 'a' => "accent", 'd' => "trim", 'p' => "trousers", _ => r.ToString(),
    };

    // --- Palette ---
    private void BuildPalette()
    {
        // Old buttons are freed at the end of the frame, so rebuilding on each Open does not leave
        // duplicates behind.
        foreach (var node in _palette.GetChildren()) node.QueueFree();
        foreach (var (letter, name) in Letters)
        {
            var button = new Button
            {
                Text = letter.ToString(),
                ToggleMode = true,
                ButtonPressed = letter == _ink,
                FocusMode = FocusModeEnum.None,
                TooltipText = name,
                CustomMinimumSize = new Vector2(34f, 30f),
            };
            button.AddThemeFontOverride("font", DesignerTheme.Mono);
            // Each handler captures its own letter and button and untoggles every other palette
            // button, so they work like a radio group.
            button.Pressed += () =>
            {
                _ink = letter;
                _canvas.Ink = letter;
                foreach (var node in _palette.GetChildren().OfType<Button>())
                    node.ButtonPressed = node == button;
            };
            _palette.AddChild(button);
        }
        _canvas.Ink = _ink;
    }

    /// <summary>
    /// Rows go to the part PartToDraw resolves, so drawing on a mirror rewrites the mirrored part.
    /// Any write error is shown in the header label.
    /// </summary>
    private void Stroked(string[] rows)
    {
        var part = PartToDraw();
        if (part == null)
            return;
        try
        {
            App.Workspace.Write(PartsRel, PartSheet.Redraw(App.Workspace.Read(PartsRel), part.Name, rows), "Draw " + part.Name);
        }
        catch (System.Exception ex)
        {
            _checks.Text = ex.Message;
        }
    }

    private void RunChecks(PeopleBook book)
    {
        // Later runs increase _checking, so a slower earlier run finds its number stale and drops
        // its result.
        int run = ++_checking;
        _checks.Text = "Checking...";
        _checks.AddThemeColorOverride("font_color", DesignerTheme.Soft);
        // The checks run on the thread pool; CallDeferred moves the label update back to Godot's
        // main thread.
        System.Threading.Tasks.Task.Run(() => PeopleChecks.Run(book)).ContinueWith(t => Callable.From(() =>
        {
            // The label may have been freed while the checks were running.
            if (run != _checking || !IsInstanceValid(_checks)) return;
            var problems = t.IsFaulted
                ? new System.Collections.Generic.List<string> { t.Exception?.InnerException?.Message ?? "the check failed" }
                : t.Result;
            _checks.Text = problems.Count == 0
                ? $"{book.Folks.Count} kinds keep the rules in every pose"
                : $"{problems.Count} problems: {problems[0]}";
            // The tooltip lists at most the first 30 problems, one per line.
            _checks.TooltipText = string.Join("\n", problems.Take(30));
            _checks.AddThemeColorOverride("font_color", problems.Count == 0 ? DesignerTheme.Good : DesignerTheme.Bad);
        }).CallDeferred());
    }
}
