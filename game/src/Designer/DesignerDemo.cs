/*
 * Plays the Designer editor through on its own, for recording. It puts a pointer and a caption on
 * a top canvas layer, picks one scripted tour by name, and quits the game when the tour ends. Each
 * tour is a chain of awaited steps: captions fade, the app node is scaled and moved as a camera,
 * scroll containers are animated, and mouse and key events go through Input.ParseInputEvent at the
 * pointer's place so the real controls react. _zoom and _offset hold the camera for CameraTo,
 * Choose and the pointer, which rides along with every zoom. Tool properties cast
 * _app.CurrentTool, so they must be read after the click that opens that tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Design.Courses;
using TorsaTec.Design.Racers;
using TorsaTec.Design.Rules;

namespace TorsaTec.Game.Designer;

/// <summary>
/// Plays the editor through on its own, for the record shots: a pointer on an
/// overlay, zooms that follow the work, and a caption over the picture.
/// </summary>
public partial class DesignerDemo : Node
{
    /// <summary>
    /// The editor root. Its Scale and Position act as the camera, and its CurrentTool is cast by
    /// the Racers, Rules, Courses, Skins and People properties.
    /// </summary>
    private readonly DesignerApp _app;
    /// <summary>
    /// Picks the tour in Run; any value that matches none of the names there runs the racers tour.
    /// </summary>
    private readonly string _script;
    /// <summary>
    /// Set in _Ready; null! marks that these four are unset until then.
    /// </summary>
    private CanvasLayer _layer = null!;
    private DemoCursor _cursor = null!;
    private PanelContainer _captionPanel = null!;
    private Label _caption = null!;
    /// <summary>
    /// The camera last written by ApplyCamera, kept so CameraTo can animate from it; starts as
    /// identity (offset zero, zoom 1).
    /// </summary>
    private Vector2 _offset;
    private float _zoom = 1f;

    /// <summary>
    /// The demo is built with the app it drives; "racers" is the tour used when no name is passed.
    /// </summary>
    public DesignerDemo(DesignerApp app, string script = "racers")
    {
        _app = app;
        _script = script;
    }

    public override void _Ready()
    {
        // Layer 100 draws above canvas layers at the default layer 1, so the pointer and caption
        // show over the editor.
        _layer = new CanvasLayer { Layer = 100 };
        AddChild(_layer);

        // Ignore lets injected clicks at the pointer's position reach the editor controls under
        // the overlay.
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(root);

        // Starts fully transparent; Caption checks this alpha to decide whether a fade-out is
        // needed first.
        _captionPanel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Modulate = Colors.Transparent };
        _captionPanel.AddThemeStyleboxOverride("panel",
            DesignerTheme.Box(DesignerTheme.Ink with { A = 0.92f }, 14, 26, 12, null, 1));
        _caption = DesignerTheme.Text("", DesignerTheme.Bold, 34, Colors.White);
        _caption.HorizontalAlignment = HorizontalAlignment.Center;
        _captionPanel.AddChild(_caption);
        root.AddChild(_captionPanel);

        // The pointer starts at the middle of the visible viewport.
        _cursor = new DemoCursor { Position = GetViewport().GetVisibleRect().Size / 2f };
        root.AddChild(_cursor);
        // Not awaited: _Ready returns and the tour goes on across later frames through its awaits.
        Run();
    }

    /// <summary>
    /// Read fresh on every use, so layout maths follows the current viewport size.
    /// </summary>
    private Vector2 Screen => GetViewport().GetVisibleRect().Size;
    /// <summary>
    /// These casts throw if another tool is open; inside Run that exception stops the tour and
    /// still quits.
    /// </summary>
    private RacersTool Racers => (RacersTool)_app.CurrentTool;
    private RulesTool Rules => (RulesTool)_app.CurrentTool;

    /// <summary>
    /// Waits one second, then a frame at a time until the app's Issues list holds at least one
    /// entry, so the tour starts once the content check has reported.
    /// </summary>
    private async Task Run()
    {
        await Wait(1.0);
        while (_app.Issues.Count == 0) await Frame();

        try
        {
            // Each known name runs its tour; anything else falls to RunRacers.
            if (_script == "rules") await RunRules();
            else if (_script == "abilities") await RunAbilities();
            else if (_script == "courses") await RunCourses();
            else if (_script == "skins") await RunSkins();
            else if (_script == "skins-editor") await RunSkinEditor();
            else if (_script == "skins-patterns") await RunSkinPatterns();
            else if (_script == "skins-tune") await RunSkinTune();
            else if (_script == "skins-track") await RunSkinTrack();
            else if (_script == "people") await RunPeople();
            else await RunRacers();
        }
        catch (Exception e)
        {
            // An exception ends the tour early but is only printed, so the caption still clears
            // and the game still quits.
            GD.PrintErr($"Demo {_script} stopped: {e}");
        }

        // An empty caption only fades out the current one.
        await Caption("");
        await Wait(0.8);
        // Ends the program once the tour is over.
        GetTree().Quit();
    }

    /// <summary>
    /// The default tour: sorting and searching the racers table, editing a grade and a stat,
    /// running a trial, opening a content-check issue, undo and save.
    /// </summary>
    private async Task RunRacers()
    {
        await Caption("The Designer: the game's content, without opening a file");
        await Wait(3.2);

        // Clicking the column title sorts the table by that column.
        await Caption("All 850 racers in one table: sort by any column");
        var table = Racers.Table;
        await Click(table, Racers.TitleCentre("Spe"));
        await Wait(0.6);

        // Local turns the table's screen rect into app-local space, the space ZoomToRect works in;
        // the frame keeps the table's top-left and width but only its first 360 px of height.
        var list = Local(table);
        await ZoomToRect(new Rect2(list.Position, list.Size.X, 360f));
        await Wait(2.4);
        await ZoomOut();

        await Caption("Search by name, type or ability");
        await Click(Racers.Search);
        await Type("pikachu");
        await Wait(0.6);
        // ItemFor can give null when the search finds no row; then no row is clicked and the tour
        // goes on with whatever is shown.
        var pikachu = Racers.ItemFor("pikachu");
        if (pikachu != null)
        {
            var box = table.GetItemAreaRect(pikachu);
            // The point is in the table's own space: the row's vertical centre, with X replaced by
            // 90 so the click lands near the row's left.
            await Click(table, box.GetCenter() with { X = 90 });
        }
        await Wait(0.8);

        var detail = Racers.Detail;
        await Caption("Each racer: sprite, grades, stats, abilities, moves");
        await ZoomTo(detail.CardFor("Header"), 2f);
        await Wait(2.6);

        var chosen = detail.Racer;
        // The grade is read before the edit so the click can pick the button one step lower.
        var run = chosen.Value(RacerField.Run);
        await Caption("Change a grade with one click; the ring is the imported value");
        await ScrollTo(detail, detail.CardFor("Grades"));
        await ZoomTo(detail.CardFor("Grades"), 1.9f);
        // Math.Max keeps the index at 0 or more; for a grade of 0 the same button is clicked.
        await Click(detail.GradeRowFor(RacerField.Run).ButtonFor(Math.Max(0, run - 1)));
        await Wait(2.2);

        await Caption("Stats save as a shift on the import, so re-imports keep them");
        await ScrollTo(detail, detail.CardFor("Race stats"));
        await ZoomTo(detail.CardFor("Race stats"), 1.9f);
        var spin = detail.StatRowFor(RacerField.Stamina).Spin;
        // A point 8 px in from the right edge and a quarter down, where the SpinBox draws its
        // increase arrow.
        var arrow = new Vector2(spin.Size.X - 8f, spin.Size.Y * 0.25f);
        for (var i = 0; i < 8; i++)
        {
            // The first click moves the pointer there; the other seven click in place, so eight
            // steps in all.
            await Click(spin, arrow, quick: i > 0);
            await Wait(0.12);
        }
        await Wait(1.6);

        await Caption("Try it: the same 240 races, before and after the edit");
        await ScrollTo(detail, detail.CardFor("Try it"));
        await ZoomTo(detail.CardFor("Try it"));
        await Click(detail.Trial.RunButton);
        await Wait(1.5);

        await Caption("They race in the background while you look around");
        await ZoomOut();
        await ScrollTo(detail, detail.CardFor("Abilities"));
        await ZoomTo(detail.CardFor("Abilities"), 1.7f);
        await Wait(2.8);
        await ScrollTo(detail, detail.CardFor("Race moves"));
        await ZoomTo(detail.CardFor("Race moves"), 1.7f);
        await Wait(2.4);

        while (detail.Trial.Running) await Frame();
        await ZoomOut();
        await ScrollTo(detail, detail.CardFor("Try it"));
        await Wait(0.3);
        // The trial's verdict becomes the caption, with one phrase and the trailing full stop
        // removed.
        await Caption(detail.Trial.Verdict.Replace(" with your version.", "").TrimEnd('.'));
        await ZoomTo(detail.Trial.ResultBox, 1.9f);
        await Wait(4.5);

        await ZoomOut();
        await ScrollTo(detail, detail.CardFor("Header"));

        await Caption("The content check runs after every edit: click a problem to open it", top: true);
        // Clicks the issues summary at a fixed point in its own space to open the list of
        // problems.
        await Click(_app.IssuesBar.Summary, new Vector2(140, 14));
        await Wait(0.5);
        var lines = Local(_app.IssuesBar);
        // Frames the issues bar at its own height but at most 900 px wide, from its left edge.
        await ZoomToRect(new Rect2(lines.Position, 900f, lines.Size.Y));
        await Wait(1.6);
        // RowFor gives null when no issue row matches; then only the wait and zoom-out run.
        var ditto = _app.IssuesBar.RowFor("Ditto");
        if (ditto != null)
        {
            await Click(ditto, new Vector2(160, ditto.Size.Y / 2f));
            await Caption("Ditto: no movement grade better than E");
            await Wait(0.2);
            await ScrollTo(Racers.Detail, Racers.Detail.CardFor("Grades"));
            await ZoomTo(Racers.Detail.CardFor("Grades"));
        }
        await Wait(3.0);
        await ZoomOut();

        await Caption("Ctrl+Z undoes any edit, Ctrl+Y redoes it");
        // Zoom 1.5 with offset X = Screen.X − 1.5·Screen.X; on a 1920 px screen that is −960, so
        // screen x 0 shows app x 640 and the right two thirds of the top of the app fill the view.
        await CameraTo(1.5f, new Vector2(Screen.X - Screen.X * 1.5f, 0));
        // Clears GUI focus so the Ctrl+Z key event is not taken by a focused control.
        GetViewport().GuiReleaseFocus();
        await Press(Key.Z, ctrl: true);
        await Wait(2.4);

        await Caption("Save writes overrides.json and species.json");
        await Click(_app.SaveButton);
        await Wait(2.8);
        await ZoomOut();
        await Caption("Next: abilities, race moves, skills, items, then courses");
        // Only moves the pointer onto the next tool's button; nothing is clicked, so the tour ends
        // on that view.
        await Move(_app.NavButton("abilities"));
        await Wait(3);
    }

    /// <summary>
    /// The rules tour: sorting skills, duplicating one, editing its condition, effect numbers and
    /// text, a trial, then the signatures, corner skills and held items sets, and save.
    /// </summary>
    private async Task RunRules()
    {
        // Both references are taken once here; they stay valid while the same tool is open, and
        // are read again after the navigation further down.
        var tool = Rules;
        var form = tool.Form;
        await Caption("Skills, signatures, corner skills and held items, as tables");
        await Wait(3.2);

        await Caption("Sort by any column: the fastest skills first");
        // Sorts by the "Spd" column before the first rows are framed.
        await Click(tool.Table, tool.TitleCentre("Spd"));
        await Wait(0.6);

        var box = Local(tool.Table);
        await ZoomToRect(new Rect2(box.Position, box.Size.X, 340f), 1.9f);
        await Wait(2.6);
        await ZoomOut();

        await Caption("Each skill reads as one sentence: when, and what it does");
        await Click(tool.Search);
        await Type("homestretch");
        await Wait(0.5);
        // Null when the search leaves no such row; then the click is skipped.
        var haste = tool.ItemFor("homestretch-haste");
        if (haste != null)
        {
            var at = tool.Table.GetItemAreaRect(haste);
            await Click(tool.Table, at.GetCenter() with { X = 90 });
        }
        await Wait(0.6);
        await ZoomTo(form.CardFor("Header"), 2f);
        await Wait(3.0);
        await ZoomOut();

        await Caption("Duplicate the closest one to start a new skill");
        await Click(tool.DuplicateButton);
        await Wait(0.3);
        // The duplicate dialog can be null; when present it is enlarged to 1.6 and centred, and
        // its name field is focused with all text selected so the typed name replaces it.
        var dialog = tool.Dialog;
        if (dialog != null)
        {
            dialog.ContentScaleFactor = 1.6f;
            dialog.ResetSize();
            dialog.PopupCentered();
            tool.DialogName.GrabFocus();
            tool.DialogName.SelectAll();
        }
        await Wait(1.0);
        await Type("Last Push");
        await Wait(1.2);
        // Enter confirms the dialog with the typed name.
        await Press(Key.Enter);
        await Wait(0.6);

        await Caption("It goes in after the original, with its own key");
        await ZoomTo(form.CardFor("Header"), 2f);
        await Wait(2.6);
        await ZoomOut();

        await Caption("Conditions read back in plain words as you type");
        // The "when" editor is cast to ConditionEditor so its text field and Words button can be
        // used.
        var when = (ConditionEditor)form.EditorFor("when");
        await ScrollTo(form, form.CardFor("When"));
        await ZoomTo(form.CardFor("When"), 1.9f);
        await Click(when.Edit);
        // Ctrl+A selects the current condition so typing replaces it; Enter then commits.
        await Press(Key.A, ctrl: true);
        await Type("final & order >= 2");
        await Press(Key.Enter);
        await Wait(2.0);

        await Caption("Words lists everything a condition can look at");
        // The Words panel opened by this click is resized, scaled and pinned 40 px from the
        // top-right corner.
        await Click(when.WordsButton);
        var words = when.WordsPanel;
        words.ContentScaleFactor = 1.7f;
        words.Size = new Vector2I(884, 748);
        words.Position = new Vector2I((int)Screen.X - 884 - 40, 40);
        await Wait(3.6);
        // Hidden and set back to scale 1, so a later opening is not left enlarged.
        words.Hide();
        words.ContentScaleFactor = 1f;
        await Wait(0.3);

        await Caption("Stronger: +7% speed for 5 s");
        await ZoomOut();
        await ScrollTo(form, form.CardFor("Effect"));
        await ZoomTo(form.CardFor("Effect"), 1.9f);
        // Four clicks on the speed spin box and two on the seconds spin box; each spin box's first
        // click moves the pointer there.
        foreach (var (label, clicks) in new[] { ("speed", 4), ("seconds", 2) })
        {
            var spin = ((IntEditor)form.EditorFor(label)).Spin;
            var arrow = new Vector2(spin.Size.X - 8f, spin.Size.Y * 0.25f);
            for (var i = 0; i < clicks; i++)
            {
                await Click(spin, arrow, quick: i > 0);
                await Wait(0.25);
            }
        }
        await Wait(1.4);
        await ZoomOut();

        await Caption("Text the game can't fill is refused, and it says why");
        // The same select-and-type pattern is used twice on the text field: once with text the
        // form refuses, then with text it takes.
        var text = (TextEditor)form.EditorFor("text");
        await ScrollTo(form, form.CardFor("About"));
        await ZoomTo(form.CardFor("About"));
        await Click(text.Edit);
        await Press(Key.A, ctrl: true);
        await Type("{0} passes {1}!");
        await Press(Key.Enter);
        await Wait(2.8);

        await Caption("Race text shows how it reads in a race");
        await Click(text.Edit);
        await Press(Key.A, ctrl: true);
        await Type("{0} digs in for a last push!");
        await Press(Key.Enter);
        await Wait(2.2);
        await ZoomOut();

        await Caption("Try it: one racer in each race holds the new skill");
        await ScrollTo(form, form.CardFor("Try it"));
        await ZoomTo(form.CardFor("Try it"));
        await Click(form.Trial.RunButton);
        await Wait(1.5);
        await ZoomOut();

        await Caption("The new skill sits under the one it came from");
        // Finds the new entry's row by the key its form now shows; skipped if the table has no
        // such row.
        var row = tool.ItemFor(form.Entry.Key);
        if (row != null)
        {
            var at = tool.Table.GetItemAreaRect(row);
            // The row's top in app space: table top-left plus the row's offset inside the table.
            var top = Local(tool.Table).Position + at.Position;
            // A band the table's width, from 60 px above the row and 150 px high, so the row and
            // its neighbours show.
            await ZoomToRect(new Rect2(Local(tool.Table).Position.X, top.Y - 60, Local(tool.Table).Size.X, 150), 1.9f);
        }
        await Wait(2.4);
        await ZoomOut();
        await ScrollTo(form, form.CardFor("Try it"));
        await ZoomTo(form.CardFor("Try it"));
        await Caption("It says whether the change beats the noise of 240 races");
        while (form.Trial.Running) await Frame();
        await Wait(0.6);
        await ScrollTo(form, form.CardFor("Try it"));
        await Caption(form.Trial.Verdict.TrimEnd('.'));
        await ZoomTo(form.Trial.ResultBox, 1.9f);
        await Wait(4.5);
        await ZoomOut();

        await Caption("Signatures: one per evolution line");
        // Switching tab changes the set the search and ItemFor work on.
        await Click(tool.TabFor(RuleSets.Signatures));
        await Wait(0.4);
        await Click(tool.Search);
        // Ctrl+A so the new search replaces the earlier one.
        await Press(Key.A, ctrl: true);
        await Type("pikachu");
        await Wait(0.4);
        var bolt = tool.ItemFor("volt-tackle-dash");
        if (bolt != null)
        {
            var at = tool.Table.GetItemAreaRect(bolt);
            await Click(tool.Table, at.GetCenter() with { X = 90 });
        }
        await Wait(0.4);
        var header = Local(form.CardFor("Header"));
        // Merge gives the smallest rect holding both cards, so they are framed together.
        await ZoomToRect(header.Merge(Local(form.CardFor("About"))), 1.7f);
        await Wait(3.0);
        await ZoomOut();

        await Caption("Corner skills: who gets one, and on which bends");
        await Click(tool.TabFor(RuleSets.CornerSkills));
        await Wait(0.4);
        await ZoomToRect(Local(form.CardFor("Header")).Merge(Local(form.CardFor("Who gets it"))));
        await Wait(2.8);
        await ZoomOut();

        await Caption("Held items: each effect says what its numbers mean");
        // Navigating swaps CurrentTool, so the Rules property below is read fresh for the items
        // tool.
        await Click(_app.NavButton("items"));
        await Wait(0.6);
        await ZoomTo(Rules.Form.CardFor("About"));
        await Wait(3.0);
        await ZoomOut();

        await Caption("Save writes the rule files, keeping their comments and layout");
        await Click(_app.SaveButton);
        await Wait(2.6);
        await Caption("Next: abilities and race moves");
        await Move(_app.NavButton("abilities"));
        await Wait(2.6);
    }

    /// <summary>Search a rule table, open the row, and wait for its form.</summary>
    private async Task Open(RulesTool tool, string search, string key)
    {
        await Click(tool.Search);
        await Press(Key.A, ctrl: true);
        await Type(search);
        await Wait(0.5);
        var row = tool.ItemFor(key);
        if (row != null)
        {
            // Scrolls the row to the middle, then waits two frames so the row's area rect is read
            // after layout.
            tool.Table.ScrollToItem(row, true);
            await Frame();
            await Frame();
            var at = tool.Table.GetItemAreaRect(row);
            await Click(tool.Table, at.GetCenter() with { X = 90 });
        }
        await Wait(0.5);
        // Fallback for a row that was not found or not selected by the click.
        if (tool.Selected != key) tool.OpenIn(tool.Set, key);
    }

    /// <summary>Drive a dropdown the way a player does, and zoom with us.</summary>
    private async Task Choose(OptionButton pick, string label)
    {
        await Click(pick);
        var popup = pick.GetPopup();
        // The popup is scaled by the current camera zoom so it matches the zoomed app, and reset
        // to 1 after it is hidden.
        popup.ContentScaleFactor = _zoom;
        popup.ResetSize();
        await Wait(1.2);
        popup.Hide();
        popup.ContentScaleFactor = 1f;
        // The first item whose text equals label is chosen; if none matches, nothing changes.
        for (var i = 0; i < pick.ItemCount; i++)
            if (pick.GetItemText(i) == label)
            {
                pick.Select(i);
                // Select alone does not emit ItemSelected, so the signal is raised by hand for the
                // editor to react.
                pick.EmitSignal(OptionButton.SignalName.ItemSelected, i);
                break;
            }
        await Frame();
    }

    /// <summary>Back to the first row, where the choice is being made.</summary>
    private static void TopOf(Tree table)
    {
        // GetRoot can be null and the root can have no children; then nothing scrolls.
        var first = table.GetRoot()?.GetFirstChild();
        if (first != null) table.ScrollToItem(first, true);
    }

    /// <summary>Replace a number and commit it with Enter.</summary>
    private async Task TypeInto(SpinBox spin, string value)
    {
        await Click(spin.GetLineEdit());
        await Press(Key.A, ctrl: true);
        await Type(value);
        await Press(Key.Enter);
    }

    /// <summary>
    /// The abilities tour: race moves first (the tool open when it starts), then their trigger
    /// families, then the abilities set, with a reaction edit, a family change, a trial and three
    /// undos.
    /// </summary>
    private async Task RunAbilities()
    {
        var moves = Rules;
        var form = moves.Form;
        await Caption("Race moves: which moves do something in a race");
        await Wait(3.0);

        await Caption("Type, power and who learns each come from PokeAPI");
        await Click(moves.Table, moves.TitleCentre("Racers"));
        await Wait(0.5);
        // After a sort the table is scrolled back to its first row before it is framed.
        TopOf(moves.Table);
        var table = Local(moves.Table);
        await ZoomToRect(new Rect2(table.Position, table.Size.X, 340f), 1.9f);
        await Wait(2.8);
        await ZoomOut();

        await Caption("Each move reads as a sentence: what it does, and when");
        await Open(moves, "agility", "agility");
        await ZoomTo(form.CardFor("Header"), 2f);
        await Wait(3.4);
        await ZoomOut();

        await Caption("Give it a condition of its own: late, 2nd or lower");
        var when = (ConditionEditor)form.EditorFor("when");
        await ScrollTo(form, form.CardFor("When"));
        await ZoomTo(form.CardFor("When"), 1.9f);
        await Click(when.Edit);
        await Press(Key.A, ctrl: true);
        await Type("phase == 2 & order >= 2");
        await Press(Key.Enter);
        await Wait(2.2);
        await ZoomOut();

        await Caption("One edit: the family table and the game's moves.json, one undo step");
        await ScrollTo(form, form.CardFor("Header"));
        await ZoomTo(form.CardFor("Header"), 2f);
        await Wait(3.4);
        await ZoomOut();

        await Caption("Family triggers: when each family fires");
        await Click(moves.TabFor(RuleSets.MoveTriggers));
        await Wait(0.5);
        await ZoomToRect(Local(form.CardFor("Header")).Merge(Local(form.CardFor("Where it's used"))), 1.6f);
        await Wait(3.4);
        await ZoomOut();

        await Caption("Abilities: every ability a racer has");
        await Click(_app.NavButton("abilities"));
        await Wait(0.6);
        var abilities = Rules;
        form = abilities.Form;
        // Rules and its form are read again after the navigation, since CurrentTool is now the
        // abilities tool.
        table = Local(abilities.Table);
        await Click(abilities.Table, abilities.TitleCentre("Family"));
        await Wait(0.4);
        TopOf(abilities.Table);
        await ZoomToRect(new Rect2(table.Position, table.Size.X, 340f), 1.9f);
        await Wait(2.8);
        await ZoomOut();

        await Caption("Static: flavor, with two reactions");
        await Open(abilities, "static", "static");
        await ZoomToRect(Local(form.CardFor("Header")).Merge(Local(form.CardFor("About"))), 1.6f);
        await Wait(3.0);
        await ZoomOut();

        await Caption("Its reactions, in plain words");
        await ScrollTo(form, form.CardFor("Reactions"));
        await ZoomTo(form.CardFor("Reactions"), 1.9f);
        await Wait(3.2);

        await Caption("Open one to change it: a 50% chance to paralyze");
        // The first Button under the Reactions card with the text "Open"; First throws if there is
        // none, which ends the tour through Run's catch.
        var open = form.CardFor("Reactions").FindChildren("*", "Button", true, false)
            .OfType<Button>().First(b => b.Text == "Open");
        await Click(open);
        await Wait(0.6);
        await ZoomOut();
        await ScrollTo(form, form.CardFor("Header"));
        await ZoomToRect(Local(form.CardFor("Header")).Merge(Local(form.CardFor("When"))), 1.6f);
        // The form now shows the opened reaction; its "chance" spin box is set to 50.
        await TypeInto(((IntEditor)form.EditorFor("chance")).Spin, "50");
        await Wait(2.6);
        await ZoomOut();

        await Caption("Back to Static, to change what it does in every race");
        // Clicks the first Button found under the Header card; the caption says this goes back to
        // the ability.
        await Click(form.CardFor("Header").FindChildren("*", "Button", true, false).OfType<Button>().First());
        await Wait(0.6);
        // Form is read again after that click rather than reused from before it.
        form = abilities.Form;
        await ZoomTo(form.CardFor("About"), 1.9f);
        // Choose sets the family by item text and raises ItemSelected itself.
        await Choose(((ChoiceEditor)form.EditorFor("family")).Pick, "Comeback");
        await Caption("Its 18 racers change with it, in species.json, in the same step");
        await Wait(3.4);
        await ZoomOut();

        await Caption("Try it: a racer with Static in each of 240 races");
        await ScrollTo(form, form.CardFor("Try it"));
        await ZoomTo(form.CardFor("Try it"));
        await Click(form.Trial.RunButton);
        await Wait(1.2);
        await ZoomOut();

        await Caption("While it races: the 18 racers that have Static");
        await ScrollTo(form, form.CardFor("Where it's used"));
        await ZoomTo(form.CardFor("Where it's used"), 1.9f);
        while (form.Trial.Running) await Frame();
        await Wait(0.6);
        await ZoomOut();
        await ScrollTo(form, form.CardFor("Try it"));
        await Caption(form.Trial.Verdict.TrimEnd('.'));
        await ZoomTo(form.Trial.ResultBox, 1.9f);
        await Wait(4.6);
        await ZoomOut();

        await Caption("Undo takes back each step, every file it touched");
        // Three undo clicks, one per edit made in this tour; only the first moves the pointer.
        for (var i = 0; i < 3; i++)
        {
            await Click(_app.UndoButton, quick: i > 0);
            await Wait(0.5);
        }
        await Wait(1.6);
        await Caption("Next: courses and the track plan");
        await Move(_app.NavButton("courses"));
        await Wait(2.6);
    }

    /// <summary>
    /// Throws on cast, like the other tool properties, when the courses tool is not open.
    /// </summary>
    private CoursesTool Courses => (CoursesTool)_app.CurrentTool;

    /// <summary>
    /// The courses tour: sorting by time, opening one course, editing a section's bend, adding an
    /// obstacle, a fork and a section, weather odds, a track check, a new course, the track plan,
    /// and eleven undos.
    /// </summary>
    private async Task RunCourses()
    {
        var tool = Courses;
        var detail = tool.Detail;
        await Caption("Courses: all 69, with venue, class, ground and length");
        await Wait(3.0);

        await Caption("An estimated winning time against each class's band");
        await Click(tool.Table, tool.TitleCentre("Time"));
        await Wait(0.5);
        TopOf(tool.Table);
        var list = Local(tool.Table);
        await ZoomToRect(new Rect2(list.Position, list.Size.X, 340f), 1.9f);
        await Wait(2.8);
        await ZoomOut();

        await Caption("A course from gate to finish, each section as long as its metres");
        await Click(tool.Search);
        await Type("route 1 mile");
        await Wait(0.5);
        var row = tool.ItemFor("route-1-mile");
        if (row != null)
        {
            // Scrolls the row into view and waits a frame so its area rect is current before
            // clicking.
            tool.Table.ScrollToItem(row, true);
            await Frame();
            var at = tool.Table.GetItemAreaRect(row);
            await Click(tool.Table, at.GetCenter() with { X = 90 });
        }
        await Wait(0.5);
        // Selects the course in code if the click did not, so the detail below always shows it.
        if (tool.Selected != "route-1-mile") tool.Select("route-1-mile");
        await Frame();
        await ZoomToRect(Local(detail.SectionsCard), 1.6f);
        await Wait(3.4);

        await Caption("Pick a section on the strip: Route 1 lane");
        // Clicks the strip at the point the profile gives for section index 1.
        await Click(detail.Profile, detail.Profile.CentreOf(1));
        await Wait(1.2);
        await ZoomOut();

        await Caption("Make its bend tight: the strip bows with it");
        await ScrollTo(detail, detail.SectionCard);
        await ZoomToRect(Local(detail.SectionCard), 1.6f);
        // The bend spin box of the selected section is set to 3.
        await TypeInto(((IntEditor)detail.EditorFor(CourseSets.Sections, "bend")).Spin, "3");
        await Wait(1.0);
        await ScrollTo(detail, detail.SectionsCard);
        await ZoomToRect(Local(detail.SectionsCard), 1.6f);
        await Wait(2.2);
        await ZoomOut();

        await Caption("Add an obstacle: a tree to Cut, halfway along");
        await ScrollTo(detail, detail.SectionCard);
        await Click(detail.AddObstacleButton);
        await Wait(0.4);
        await ZoomToRect(Local(detail.ObstacleBox), 1.8f);
        // The obstacle's kind is set by label through Choose.
        await Choose(((ChoiceEditor)detail.EditorFor(CourseSets.Obstacles, "kind")).Pick, "Tree");
        await Wait(2.4);
        await ZoomOut();

        await Caption("Another path: a glide over the Viridian loop for good fliers");
        await ScrollTo(detail, detail.SectionsCard);
        // Section rows are picked by index, 4 here and 7 below, before the fork and the new
        // section are added after them.
        await Click(detail.RowFor(4));
        await Wait(0.4);
        await ScrollTo(detail, detail.SectionCard);
        await Click(detail.AddForkButton);
        await Wait(0.5);
        await ZoomToRect(Local(detail.SectionCard), 1.5f);
        await Wait(2.8);
        await ZoomOut();

        await Caption("Add a section: a climb up to the League gate");
        await ScrollTo(detail, detail.SectionsCard);
        await Click(detail.RowFor(7));
        await Wait(0.3);
        await Click(detail.AddSectionButton);
        await Wait(0.4);
        await ScrollTo(detail, detail.SectionCard);
        await ZoomToRect(Local(detail.SectionCard), 1.6f);
        await Choose(((ChoiceEditor)detail.EditorFor(CourseSets.Sections, "kind")).Pick, "Climb");
        // The new section's length is typed in as 160.
        await TypeInto(((IntEditor)detail.EditorFor(CourseSets.Sections, "length")).Spin, "160");
        var name = ((TextEditor)detail.EditorFor(CourseSets.Sections, "label")).Edit;
        await Click(name);
        await Press(Key.A, ctrl: true);
        await Type("Gate cliffs");
        await Press(Key.Enter);
        await Wait(0.8);
        await ZoomOut();

        await Caption("The strip and the time estimate follow every edit");
        await ScrollTo(detail, detail.SectionsCard);
        await ZoomToRect(Local(detail.SectionsCard), 1.6f);
        await Wait(3.4);
        await ZoomOut();

        await Caption("Weather: the odds of each at the gate");
        await ScrollTo(detail, detail.WeatherCard);
        await ZoomToRect(Local(detail.WeatherCard), 1.8f);
        var weather = (OddsEditor)detail.EditorFor(CourseSets.Courses, "weather");
        // Rain is set to 40 and clear to 50 in the weather odds editor.
        await TypeInto(weather.SpinFor("rain"), "40");
        await TypeInto(weather.SpinFor("clear"), "50");
        await Wait(2.4);
        await ZoomOut();

        await Caption("The track check: the saved course and yours, on the same seeds");
        await ScrollTo(detail, detail.CheckCard);
        await ZoomToRect(Local(detail.CheckCard), 1.7f);
        // The check is set to 60 races before it runs.
        await Choose(detail.Check.RaceCount, "60 races");
        await Click(detail.Check.RunButton);
        await Wait(1.0);
        while (detail.Check.Running) await Frame();
        await Wait(0.4);
        await ZoomOut();
        await ScrollTo(detail, detail.CheckCard);
        // Shows the check's first miss, or its verdict when there are none, without a trailing
        // full stop.
        await Caption((detail.Check.Misses.FirstOrDefault() ?? detail.Check.Verdict).TrimEnd('.'));
        await ZoomToRect(Local(detail.CheckCard), 1.7f);
        await Wait(5.0);
        await ZoomOut();

        await Caption("A new course: pick its venue, and its file and plan entry follow");
        await Click(tool.NewButton);
        await Wait(0.3);
        var dialog = tool.Dialog;
        if (dialog != null)
        {
            dialog.ContentScaleFactor = 1.6f;
            dialog.ResetSize();
            dialog.PopupCentered();
            tool.DialogName.GrabFocus();
            tool.DialogName.SelectAll();
        }
        await Wait(0.8);
        await Type("Route 1 Ledges");
        await Wait(1.8);
        await Press(Key.Enter);
        await Wait(0.6);

        await Caption("It starts as a plain mile of six sections, ready to change");
        // Frames the sections card together with the first child of the card's parent.
        await ZoomToRect(Local(detail.SectionsCard).Merge(Local(detail.SectionsCard.GetParent().GetChild<Control>(0))), 1.5f);
        await Wait(3.2);
        await ZoomOut();

        await Caption("The track plan: venues and regions, with each venue's weather");
        await Click(_app.NavButton("plan"));
        await Wait(0.5);
        // After navigating to the plan, the "route-1" entry is opened in code in the current set.
        Rules.OpenIn(Rules.Set, "route-1");
        await Wait(0.5);
        await ZoomToRect(Local(Rules.Form.CardFor("Header")).Merge(Local(Rules.Form.CardFor("Weather"))), 1.6f);
        await Wait(3.6);
        await ZoomOut();

        await Caption("Undo takes back each step, in every file it touched");
        // Eleven undo clicks; only the first moves the pointer.
        for (var i = 0; i < 11; i++)
        {
            await Click(_app.UndoButton, quick: i > 0);
            await Wait(0.3);
        }
        await Wait(1.6);
    }

    /// <summary>
    /// Cast like the other tool properties; throws when the skins tool is not open.
    /// </summary>
    private SkinsTool Skins => (SkinsTool)_app.CurrentTool;

    /// <summary>A slider dragged along with the pointer staying down, from
    /// where it is to a value, over a second.</summary>
    private async Task SlideTo(HSlider slider, double value)
    {
        await Drag(slider, new Vector2((float)((slider.Value - slider.MinValue) / (slider.MaxValue - slider.MinValue)) * (slider.Size.X - 16f) + 8f, slider.Size.Y / 2f),
            new Vector2((float)((value - slider.MinValue) / (slider.MaxValue - slider.MinValue)) * (slider.Size.X - 16f) + 8f, slider.Size.Y / 2f),
            seconds: 1.0);
    }

    /// <summary>Controls of a type below a node, in order.</summary>
    private static IEnumerable<T> Descendants<T>(Node node) where T : Node
    {
        foreach (var child in node.GetChildren())
        {
            if (child is T found) yield return found;
            foreach (var deeper in Descendants<T>(child)) yield return deeper;
        }
    }

    /// <summary>The slider in the row whose label has this text.</summary>
    private static HSlider SliderBy(Node within, string label) =>
        Descendants<HSlider>(((Label)Descendants<Label>(within).First(l => l.Text == label)).GetParent()).First();

    /// <summary>The pointer takes hold, travels, and lets go.</summary>
    private async Task Drag(Control target, Vector2 from, Vector2 to, double seconds = 0.9)
    {
        await Move(target, from);
        var start = _cursor.Position;
        // The end point is taken after Move, from the target's global transform at that moment;
        // the camera is not moving during a drag.
        var end = target.GetGlobalTransform() * to;
        _cursor.Ripple();

        var down = new InputEventMouseButton();
        down.Position = start;
        down.GlobalPosition = start;
        down.ButtonIndex = MouseButton.Left;
        down.ButtonMask = MouseButtonMask.Left;
        down.Pressed = true;
        Input.ParseInputEvent(down);
        await Frame();

        await Animate(seconds, t =>
        {
            _cursor.Position = start.Lerp(end, t);
            var motion = new InputEventMouseMotion();
            motion.Position = _cursor.Position;
            motion.GlobalPosition = _cursor.Position;
            // The button mask tells receiving controls the left button is still held, so they
            // treat each motion as dragging.
            motion.ButtonMask = MouseButtonMask.Left;
            Input.ParseInputEvent(motion);
        });

        var up = new InputEventMouseButton();
        up.Position = end;
        up.GlobalPosition = end;
        up.ButtonIndex = MouseButton.Left;
        up.Pressed = false;
        Input.ParseInputEvent(up);
        await Frame();
    }

    /// <summary>
    /// The skins tour: the sweep over all racers, a skin checked on one line, and moving a colour
    /// to another part in the parts view, then undo.
    /// </summary>
    private async Task RunSkins()
    {
        await Caption("Skins: one skin on one racer, the way the game paints it");
        await Wait(2.6);

        await Caption("All racers: the skin on every racer it fits, at once");
        await Click(Skins.ModeButton(1));
        while (Skins.Sweep.Busy || Skins.Sweep.FirstTile == null) await Frame();
        await Wait(0.6);
        await ZoomToRect(new Rect2(Local(Skins.Sweep).Position, Local(Skins.Sweep).Size.X, 420f), 1.7f);
        await Wait(2.6);

        await Caption("Red is something to fix: here the outline fades into the body");
        await Move(Skins.Sweep.FirstTile!);
        await Wait(3.0);
        await ZoomOut();

        await Caption("A skin made for one line is checked on that line");
        // Clicks the centre of the list entry for the "magma" skin, which starts a new sweep; the
        // loop waits for it.
        await Click(Skins.List, Skins.ListRect("magma").GetCenter());
        while (Skins.Sweep.Busy) await Frame();
        await Wait(0.4);
        await ZoomToRect(new Rect2(Local(Skins.Sweep).Position, Local(Skins.Sweep).Size.X, 420f), 1.7f);
        await Wait(2.6);
        await ZoomOut();

        await Caption("Parts: each colour of the racer, tinted by the part it belongs to");
        await Click(Skins.ModeButton(2));
        await Wait(0.5);
        var parts = Skins.PartsView!;
        await ZoomToRect(Local(parts.Canvas).Merge(Local(parts.Painted)), 1.6f);
        await Wait(2.8);
        await Caption("Click a colour to pick it");
        // PointOf can give null; then the colour click is skipped.
        if (parts.PointOf("belly") is { } swatch)
            await Click(parts.Canvas, swatch);
        await Wait(2.2);
        await ZoomOut();

        await Caption("Then a part to move it to: the skin's paint follows at once");
        if (parts.ChipFor("flame") is { } flame)
            await Click(flame);
        await Wait(0.4);
        await ZoomToRect(Local(parts.Canvas).Merge(Local(parts.Painted)), 1.6f);
        await Wait(3.0);
        await Caption("The fix goes in the bake's hand fixes too, so a new bake keeps it");
        await Wait(3.0);
        await Caption("Undo takes it back");
        await Press(Key.Z, ctrl: true);
        await Wait(2.4);
        await ZoomOut();
    }

    /// <summary>
    /// Throws on cast when the people tool is not open.
    /// </summary>
    private PeopleTool People => (PeopleTool)_app.CurrentTool;

    /// <summary>
    /// The people tour: poses and postures for one kind, team colours, re-rolling a person, then
    /// painting a part pixel by pixel, the checks, and undo.
    /// </summary>
    private async Task RunPeople()
    {
        var tool = People;
        await Caption("People: everyone in the stands, at the rail and at camp");
        await Wait(2.4);

        await Caption("Pick a kind to see one in every pose");
        // List entries are keyed with a prefix, "kind:" here and "part:" later.
        await Click(tool.List, tool.ListRect("kind:Juggler").GetCenter());
        await Wait(0.4);
        await ZoomTo(tool.Strip);
        await Wait(3.0);
        await ZoomOut();

        await Caption("Standing, the way they wait at the rail and at camp");
        await Choose(tool.Posture, "Standing");
        await ZoomTo(tool.Strip);
        await Wait(3.0);
        await ZoomOut();

        await Caption("In a team's colours: shirt or cap, scarf and flag");
        await Click(tool.List, tool.ListRect("kind:Youngster").GetCenter());
        await Choose(tool.TeamPick, "Red team");
        // Frames the preview strip and the button that dresses a new person together.
        await ZoomToRect(Local(tool.Strip).Merge(Local(tool.Again)));
        await Wait(2.4);

        await Caption("New person dresses another one");
        await Click(tool.Again);
        await Wait(1.8);
        await Click(tool.Again, quick: true);
        await Wait(1.8);
        await ZoomOut();

        await Caption("Pick a part to draw it, pixel by pixel");
        await Choose(tool.What, "Parts");
        // Two frames after switching the list to parts, so the new entries are laid out before
        // ListRect is read.
        await Frame();
        await Frame();
        await Click(tool.List, tool.ListRect("part:outfit/scarf").GetCenter());
        await Wait(0.6);
        await Wait(2.0);

        await Caption("Paint with a letter: white, for a stripe");
        var white = tool.InkButton('w');
        // InkButton can give null for a letter with no button; then the colour stays as it was.
        if (white != null) await Click(white);
        await Wait(0.4);
        await ZoomTo(tool.Canvas, 1.6f);
        // Drags across the canvas from the centre of cell (10, 0) to cell (15, 0).
        await Drag(tool.Canvas, tool.Canvas.CellCentre(10, 0), tool.Canvas.CellCentre(15, 0), 1.0);
        await Wait(1.0);
        await Caption("They wear it as you paint");
        await ZoomTo(tool.Strip);
        await Wait(2.6);
        await ZoomOut();

        await Caption("The kit's rules are checked after every stroke");
        await Move(tool.Checks);
        await Wait(2.6);

        await Caption("Undo takes it back");
        await Press(Key.Z, ctrl: true);
        await Wait(2.4);
        await ZoomOut();
    }

    /// <summary>
    /// Either takes still shots of chosen views, when the SKIN_SHOTS environment variable is set,
    /// or plays the skin editor tour.
    /// </summary>
    private async Task RunSkinEditor()
    {
        var shots = OS.GetEnvironment("SKIN_SHOTS");
        if (!string.IsNullOrEmpty(shots))
        {
            // Keys are comma-separated. "palettes" opens mode 3; "fx:" and "pat:" keys select the
            // skin after the first colon and open page 3 or page 1; other keys select that skin on
            // page 0. "fx:galaxy" selects "galaxy" and opens the effects page.
            foreach (var key in shots.Split(','))
            {
                if (key == "palettes")
                {
                    await Click(Skins.ModeButton(3));
                    await Wait(1.0);
                    // Prints the key with Engine.GetFramesDrawn, so each shot's frame can be found
                    // in the output.
                    GD.Print($"SHOT {key} {Engine.GetFramesDrawn()}");
                    await Wait(0.3);
                    continue;
                }
                var effects = key.StartsWith("fx:");
                var patterns = key.StartsWith("pat:");
                await Click(Skins.List, Skins.ListRect(effects || patterns ? key[(key.IndexOf(':') + 1)..] : key).GetCenter());
                await Click(Skins.PageButton(effects ? 3 : patterns ? 1 : 0));
                await Wait(0.6);
                await ScrollTo(Skins.OneScroll,
                    effects ? Skins.EffectsEditor : patterns ? Skins.PatternsEditor : Skins.RecipeEditor);
                // Parks the pointer 10 px in from the bottom-left of the list before the shot.
                await Move(Skins.List, new Vector2(10, Skins.List.Size.Y - 10f));
                await Wait(0.6);
                GD.Print($"SHOT {key} {Engine.GetFramesDrawn()}");
                await Wait(0.3);
            }
            // In shot mode the tour below does not run.
            return;
        }

        await Click(Skins.List, Skins.ListRect("galaxy").GetCenter());
        await Caption("The skin editor: sliders, colour pickers and palettes instead of JSON");
        await Wait(3.2);

        // Three bars are used by index, so the recipe editor must hold at least three
        // SkinRampField controls.
        var fields = Descendants<SkinRampField>(Skins.RecipeEditor).ToList();
        var second = fields[1];

        await Caption("Each palette is a bar, dark to light. Ticks show where this racer's shades land");
        await ZoomToRect(Local(fields[0]).Merge(Local(fields[2])));
        await Wait(3.4);

        await Caption("Drag a colour along: the shades near it follow, in every picture");
        var bar = second.Bar;
        await ZoomToRect(Local(bar).Merge(Local(Skins.RacePreview)), 1.5f);
        // Handle 2 is dragged 90 px left, then from where it now is 60 px right.
        await Drag(bar, bar.HandlePoint(2), bar.HandlePoint(2) + new Vector2(-90, 0), 0.9);
        await Wait(1.2);
        await Drag(bar, bar.HandlePoint(2), bar.HandlePoint(2) + new Vector2(60, 0), 0.9);
        await Wait(1.6);

        await Caption("Click a colour to change it");
        await Click(bar, bar.HandlePoint(3));
        await Wait(0.9);
        foreach (var hex in new[] { "f05ab8", "ff6a9a", "ff8a5a" })
        {
            // Colours are set on the open picker in code, one every 0.7 s, then the picker is
            // closed.
            bar.PickColour(new Color(hex));
            await Wait(0.7);
        }
        await Wait(1.0);
        bar.ClosePicker();
        await Wait(0.4);

        await Caption("This one comes from the palette library, shared by every skin that uses it");
        await ZoomToRect(Local(fields[0]));
        await Move(fields[0].PaletteMenu);
        await Wait(3.0);

        await Caption("Save any palette to the library to share it");
        await Move(second.PaletteMenu);
        // The ripple shows a click, but saving is started in code; the typed name and Enter then
        // answer the prompt it opens.
        _cursor.Ripple();
        second.SaveToLibrary();
        await Wait(0.7);
        await Type("deep space");
        await Wait(0.5);
        await Press(Key.Enter);
        await Wait(2.2);
        await ZoomOut();

        await Caption("Effects run top to bottom, each with its strength, speed and blend");
        await Click(Skins.PageButton(3));
        await Wait(0.6);
        var fx = Skins.EffectsEditor;
        await Click(fx.AddMenu);
        await Wait(1.2);
        // The add menu is shown, then hidden, and "holo" is added in code.
        fx.AddMenu.GetPopup().Hide();
        fx.Add("holo");
        await Frame();
        await Frame();
        await ZoomToRect(Local(fx).Merge(Local(Skins.RacePreview)), 1.4f);
        // The last OptionButton in the effects editor is set to "Screen".
        await Choose(Descendants<OptionButton>(fx).Last(), "Screen");
        // The second-to-last HSlider in the effects editor, dragged from 6 px before its right end
        // to 55% of its width.
        var slider = Descendants<HSlider>(fx).Reverse().Skip(1).First();
        await Drag(slider, new Vector2(slider.Size.X - 6, slider.Size.Y / 2f),
            new Vector2(slider.Size.X * 0.55f, slider.Size.Y / 2f));
        await Wait(2.4);

        await Caption("Preview what players on Reduced effects see: no flicker, half the particles");
        await Click(fx.PreviewButtons[1]);
        await Wait(2.6);
        await Click(fx.PreviewButtons[0]);
        await ZoomOut();

        await Click(Skins.PageButton(0));
        await Click(Skins.List, Skins.ListRect("haunted").GetCenter());
        await Wait(0.8);
        // The last HSlider in the recipe editor is the one the caption calls outline lift.
        var body = Descendants<HSlider>(Skins.RecipeEditor).Last();
        await ScrollTo(Skins.OneScroll, body.GetParent<Control>());
        await Caption("Outline lift: lower keeps a dark skin's outlines from fading into it");
        await ZoomToRect(Local(body).Merge(Local(Skins.PortraitPreview)), 1.5f);
        // The same value-to-x mapping as SlideTo, used for a 1.2 s drag from the current value to
        // 0.6 and then to 0.15.
        float X(double v) => (float)((v - body.MinValue) / (body.MaxValue - body.MinValue))
            * (body.Size.X - 16) + 8;
        await Drag(body, new Vector2(X(body.Value), body.Size.Y / 2f), new Vector2(X(0.6), body.Size.Y / 2f),
            seconds: 1.2);
        await Wait(1.6);
        await Drag(body, new Vector2(X(body.Value), body.Size.Y / 2f), new Vector2(X(0.15), body.Size.Y / 2f),
            seconds: 1.2);
        await Wait(2.2);
        await ZoomOut();

        await Caption("Palettes: the library the skins share");
        await Click(Skins.ModeButton(3));
        await Wait(2);
        var tool = Skins.PalettesView;
        await Caption("Change one and every skin using it changes");
        await Drag(tool.Bar, tool.Bar.HandlePoint(2), tool.Bar.HandlePoint(2) + new Vector2(-160, 0), 0.9);
        await Wait(2.8);
        await Caption("Or start one from a picture's main colours");
        await Move(tool.FromPictureButton);
        _cursor.Ripple();
        tool.FromPicture(ProjectSettings.GlobalizePath("res://content/camp/waterfall.png"));
        await Wait(3.4);

        await Caption("And the JSON is one click away");
        await Click(Skins.ModeButton(0));
        // Page 4 is the one the caption calls the JSON.
        await Click(Skins.PageButton(4));
        await Wait(3);
    }

    private async Task RunSkinPatterns()
    {
        // Selects a skin, opens a page, waits, and scrolls the editor part into view.
        async Task Load(string key, int page, Control part)
        {
            await Click(Skins.List, Skins.ListRect(key).GetCenter());
            await Click(Skins.PageButton(page));
            await Wait(0.6);
            await ScrollTo(Skins.OneScroll, part);
        }

        await Load("tiger-stripe", 1, Skins.PatternsEditor);
        await Caption("Patterns: stripes, spots, checks and scales, painted on the racer");
        await Wait(3.0);
        var pat = Skins.PatternsEditor;
        await ZoomToRect(Local(pat).Merge(Local(Skins.RacePreview)), 1.3f);
        await Caption("They move with the run and keep the racer's shading");
        await Wait(3.2);
        await Caption("Taper lets some stripes stop short, hanging from the top like a tiger's");
        await SlideTo(SliderBy(pat, "Taper"), 0.0);
        await Wait(1.4);
        await SlideTo(SliderBy(pat, "Taper"), 0.8);
        await Wait(1.8);
        await Caption("Bend waves them");
        await SlideTo(SliderBy(pat, "Bend"), 3.0);
        await Wait(1.4);
        await SlideTo(SliderBy(pat, "Bend"), 1.0);
        await Wait(1.4);
        await Caption("Which way they run");
        // The direction dropdown is found as the OptionButton with four items whose first is
        // "Across", and found again before each choice.
        await Choose(Descendants<OptionButton>(pat).First(o => o.ItemCount == 4 && o.GetItemText(0) == "Across"), "Aslant ╲");
        await Wait(2.0);
        await Choose(Descendants<OptionButton>(pat).First(o => o.ItemCount == 4 && o.GetItemText(0) == "Across"), "Down");
        await Wait(1.0);
        await ZoomOut();

        await Caption("On picks parts by size, so one skin finds them on every racer");
        await ZoomToRect(Local(Descendants<Label>(pat).First(l => l.Text == "On").GetParent<Control>()).Merge(Local(Skins.RacePreview)), 1.4f);
        await Wait(3.0);
        await ZoomOut();

        // Each pair is a skin key and the caption shown before loading it.
        foreach (var (key, found) in new[] { ("dragon-scale", "Scales"), ("polka-dot", "Spots"), ("checkered-flag", "Checks") })
        {
            await Caption(found);
            await Load(key, 1, Skins.PatternsEditor);
            await Wait(2.4);
        }

        await Caption("Marks: a small detail drawn on its part in every frame");
        await Load("lucky-star", 1, Skins.PatternsEditor);
        var grid = Descendants<SkinMarkGrid>(Skins.PatternsEditor).First();
        await ScrollTo(Skins.OneScroll, grid.GetParent<Control>());
        await ZoomToRect(Local(grid).Merge(Local(Skins.PortraitPreview)), 1.4f);
        await Wait(3.0);
        await Caption("Click a square for colour 1, colour 2, or clear");
        // (27, 27) in the grid's own space; the same point is clicked three times while the
        // caption names what a click steps through.
        var middle = new Vector2(1.5f, 1.5f) * 18f;
        foreach (var click in new[] { "clear", "1", "2" })
        {
            // The grid is found again before each click rather than reused.
            await Click(Descendants<SkinMarkGrid>(Skins.PatternsEditor).First(), middle);
            await Wait(1.3);
        }
        await ZoomOut();

        await Caption("Effects can answer the race: this confetti only plays on a win");
        await Load("checkered-flag", 3, Skins.EffectsEditor);
        var fx = Skins.EffectsEditor;
        await ZoomToRect(Local(fx).Merge(Local(Skins.RacePreview)), 1.3f);
        await Wait(2.4);
        // The effects editor's buttons are found by their exact text; First throws if one is
        // missing.
        await Click(Descendants<Button>(fx).First(b => b.Text == "Winning"));
        await Wait(3.6);
        await Caption("And the sheen comes on as it overtakes");
        await Click(Descendants<Button>(fx).First(b => b.Text == "Overtaking"));
        await Wait(3.0);
        await ZoomOut();
        await Caption("Stronger turns an effect up for a moment: the last spurt here");
        await Load("dragon-scale", 3, Skins.EffectsEditor);
        await ZoomToRect(Local(fx).Merge(Local(Skins.RacePreview)), 1.3f);
        await Wait(2.0);
        await Click(Descendants<Button>(fx).First(b => b.Text == "Last spurt"));
        await Wait(3.4);
        await Caption("And sparks on its signature move");
        await Click(Descendants<Button>(fx).First(b => b.Text == "Signature move"));
        await Wait(3.4);
        await ZoomOut();
    }

    /// <summary>
    /// The track tour: a skinned racer in a full field, changing hour and weather, jumping to race
    /// moments, a sight filter, the racer without its skin, and a win.
    /// </summary>
    private async Task RunSkinTrack()
    {
        var tool = Skins;
        var track = tool.TrackView;
        await Click(tool.List, tool.ListRect("magma").GetCenter());
        await Choose(tool.SpeciesPicker, "#6 Charizard");
        await Click(tool.ModeButton(4));
        await Caption("On the track: the racer in its skin, in a full field");
        await Wait(4.5);
        await Caption("Any hour the course is raced at");
        await Choose(track.Hour, "Night");
        await Wait(3.5);
        await Caption("And any weather, all race long");
        await Choose(track.WeatherPicker, "Rain");
        await Wait(3.5);
        await Caption("Jump to a race moment: its signature move");
        await Click(track.JumpButton("signature"));
        await Wait(5.5);
        // Moments the race may not have are checked with Has before their jump buttons are
        // clicked.
        if (track.Has("spurt"))
        {
            await Caption("Its last spurt: Magma's embers pick up");
            await Click(track.JumpButton("spurt"));
            await Wait(4.5);
        }
        if (track.Has("overtake"))
        {
            await Caption("An overtake");
            await Click(track.JumpButton("overtake"));
            await Wait(3.5);
        }
        await Caption("As players with green-weak sight see it");
        await Choose(track.Sight, "Green-weak sight");
        await Wait(3.5);
        await Choose(track.Sight, "Normal sight");
        await Caption("Without the skin, in the same race");
        // Two clicks: the first turns the view to the unskinned racer, the second turns it back.
        await Click(track.Without);
        await Wait(3);
        await Click(track.Without);
        await Wait(1.5);
        await Caption("Its win: the view finds a race it wins");
        // Weather and hour are set back before the jump to a win.
        await Choose(track.WeatherPicker, "Race's own weather");
        await Choose(track.Hour, "Day");
        await Click(track.JumpButton("win"));
        await Wait(6);
    }

    /// <summary>
    /// The tune tour: a per-racer change, a part tune with contrast and light, rare variants and
    /// hue turning, strength per picture, shiny racers, step-pulsed effects, and the parts view
    /// across pictures.
    /// </summary>
    private async Task RunSkinTune()
    {
        var tool = Skins;
        var tune = tool.TuneEditor;

        // Same steps as the Load in RunSkinPatterns, through the local tool reference.
        async Task Load(string key, int page, Control part)
        {
            await Click(tool.List, tool.ListRect(key).GetCenter());
            await Click(tool.PageButton(page));
            await Wait(0.6);
            await ScrollTo(tool.OneScroll, part);
        }

        await Load("frost", 2, tune);
        await Choose(tool.SpeciesPicker, "#25 Pikachu");
        await Wait(0.6);
        await Caption("Tune: finer control of a skin, for everyone or just some");
        await Wait(2.6);
        await Caption("A change for one racer: Pikachu keeps its red cheeks in Frost");
        // EditingFilter gives the full item text that starts with the prefix, so Choose can match
        // it exactly.
        await Choose(tool.EditingFor, EditingFilter(tool.EditingFor, "Just #25"));
        await Wait(0.8);
        await ScrollTo(tool.OneScroll, tune);
        await ZoomToRect(Local(RowOf("Keep as drawn").GetParent<Control>()).Merge(Local(tool.RacePreview)), 1.3f);
        await Wait(1.6);
        // Clicked twice: the second click puts the part back as it was.
        await Click(Descendants<Button>(tune).First(b => b.Text == "cheeks"));
        await Wait(1.8);
        await Click(Descendants<Button>(tune).First(b => b.Text == "cheeks"));
        await Wait(2);
        await ZoomOut();

        await Caption("Tune a part after painting: spread its lights and darks, lift it, make it stronger");
        await Choose(tool.EditingFor, "Everyone who wears it");
        await Wait(0.6);
        await Move(Descendants<Button>(tune).First(b => b.Text == "Tune a part"));
        _cursor.Ripple();
        // The ripple shows a click on "Tune a part", but the tune is added in code; two frames
        // pass before its rows are found.
        tune.AddTune();
        await Frame();
        await Frame();
        await ScrollTo(tool.OneScroll, RowOf("Tune parts"));
        await ZoomToRect(Local(RowOf("Tune parts")).Merge(Local(tool.RacePreview)), 1.3f);
        await SlideTo(SliderBy(tune, "Contrast"), 2.0);
        await Wait(1.4);
        await SlideTo(SliderBy(tune, "Light"), -0.15);
        await Wait(1.8);
        await ZoomOut();

        await Caption("Rare variants: a rarer version, earned now and then");
        await Load("trophy-gold", 2, tune);
        await Choose(tool.SpeciesPicker, "#6 Charizard");
        await Wait(0.6);
        await ZoomToRect(Local(tool.RacePreview).Merge(Local(tool.PortraitPreview)), 1.4f);
        await Wait(1.6);
        await Choose(tool.EditingFor, EditingFilter(tool.EditingFor, "Rare variant: Rose Gold"));
        await Wait(3.0);
        await ZoomOut();
        await Load("galaxy", 2, tune);
        await Choose(tool.EditingFor, EditingFilter(tool.EditingFor, "Rare variant: Nebula"));
        await Wait(0.8);
        await Caption("Turn hues makes a new one in a moment");
        var hues = SliderBy(tune, "Turn hues");
        await ScrollTo(tool.OneScroll, hues.GetParent<Control>());
        await ZoomToRect(Local(hues).Merge(Local(tool.RacePreview)), 1.3f);
        // Hues are turned to 150, then −60, then 50.
        await SlideTo(hues, 150);
        await Wait(1.6);
        await SlideTo(hues, -60);
        await Wait(1.6);
        await SlideTo(hues, 50);
        await Wait(1.2);
        await ZoomOut();

        await Caption("Strength by picture: the whole skin in the race, softer on portraits");
        await Choose(tool.EditingFor, "Everyone who wears it");
        await Wait(0.6);
        var portraits = SliderBy(tune, "Portraits");
        await ScrollTo(tool.OneScroll, portraits.GetParent<Control>());
        await ZoomToRect(Local(portraits).Merge(Local(tool.PortraitPreview)), 1.3f);
        await SlideTo(portraits, 0.35);
        await Wait(2.2);
        await SlideTo(portraits, 1.0);
        await Wait(1.0);
        await ZoomOut();

        await Caption("A shiny racer keeps its shiny colours under a skin");
        await Load("shadow", 2, tune);
        await Choose(tool.SpeciesPicker, "#6 Charizard");
        await Wait(0.6);
        await ZoomToRect(Local(tool.RacePreview).Merge(Local(tool.PortraitPreview)), 1.4f);
        await Wait(1.2);
        // The shiny box is clicked twice, on and then off again.
        await Click(tool.ShinyBox);
        await Wait(2.8);
        await Click(tool.ShinyBox);
        await Wait(1.6);
        await ZoomOut();

        await Caption("Or wears a look of its own: Trophy Gold shines platinum on a shiny");
        await Load("trophy-gold", 2, tune);
        await ScrollTo(tool.OneScroll, RowOf("On a shiny racer"));
        await ZoomToRect(Local(tool.RacePreview).Merge(Local(tool.PortraitPreview)), 1.4f);
        await Wait(1.2);
        await Click(tool.ShinyBox);
        await Wait(3.0);
        await Click(tool.ShinyBox);
        await Wait(1.6);
        await ZoomOut();

        await Caption("Effects can keep to some pictures, play while running, and pulse with its steps");
        await Load("shadow", 3, tool.EffectsEditor);
        await Choose(tool.SpeciesPicker, "#6 Charizard");
        var fx = tool.EffectsEditor;
        await ZoomToRect(Local(fx).Merge(Local(tool.RacePreview)), 1.3f);
        await Wait(1.4);
        await Click(Descendants<Button>(fx).First(b => b.Text == "Pulses with its steps"));
        await Wait(3.6);
        await ZoomOut();

        await Caption("Parts: one part lit on every picture, side by side");
        await Click(tool.ModeButton(2));
        await Wait(1.2);
        var parts = tool.PartsView!;
        // Scrolls the parts view's ScrollContainer parent to the thumbnails.
        await ScrollTo(parts.GetParent<ScrollContainer>(), parts.Thumbs);
        await ZoomToRect(Local(parts.Thumbs), 1.4f);
        await Wait(2.2);
        // AcrossChip can give null for a part this racer lacks; that part is then skipped.
        foreach (var id in new[] { "wings", "flame", "belly" })
            if (parts.AcrossChip(id) is { } chip)
            {
                await Click(chip);
                await Wait(1.8);
            }
        await ZoomOut();

        // Matches the label text in upper case, so RowOf("Tune parts") finds a label reading "TUNE
        // PARTS"; First throws if none.
        Control RowOf(string label) =>
            Descendants<Label>(tune).First(l => l.Text == label.ToUpperInvariant());
        // The first item text that starts with the prefix, compared ordinally; First throws if
        // none does.
        static string EditingFilter(OptionButton pick, string start) =>
            Enumerable.Range(0, pick.ItemCount).Select(pick.GetItemText)
                .First(t => t.StartsWith(start, StringComparison.Ordinal));
    }

    /// <summary>
    /// Completes when a scene-tree timer of that length times out.
    /// </summary>
    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    /// <summary>
    /// Completes on the tree's next process frame; used where layout must settle before a rect is
    /// read.
    /// </summary>
    private async Task Frame() => await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

    /// <summary>Eased from 0 to 1 over the time given.</summary>
    private async Task Animate(double seconds, Action<float> step)
    {
        // The tween belongs to this node and calls step with t from 0 to 1 on a cubic in-out
        // curve; the task completes on Finished.
        var tween = CreateTween();
        tween.TweenMethod(Callable.From(step), 0f, 1f, seconds)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        await ToSignal(tween, Tween.SignalName.Finished);
    }

    private async Task Caption(string text, bool top = false)
    {
        // A visible caption (alpha above 0.01) fades out over 0.18 s before the next one; an empty
        // text stops after that.
        if (_captionPanel.Modulate.A > 0.01f)
        {
            await Animate(0.18, t => _captionPanel.Modulate = Colors.White with { A = 1f - t });
        }
        if (text.Length == 0) return;

        _caption.Text = text;
        // Text measured at 34 px bold wider than the screen less 200 px wraps at a minimum width
        // of screen less 260 px; on a 1920 px screen, text over 1720 px wraps at 1660 px.
        var wide = DesignerTheme.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, 34).X > Screen.X - 200f;
        _caption.AutowrapMode = wide ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
        _caption.CustomMinimumSize = new Vector2(wide ? Screen.X - 260f : 0, 0);
        // Size is reset and a frame passes so the panel's combined minimum size reflects the new
        // text before it is applied.
        _captionPanel.Size = Vector2.Zero;
        await Frame();
        _captionPanel.Size = _captionPanel.GetCombinedMinimumSize();
        // Centred across, 34 px from the top when top is set, otherwise 34 px from the bottom.
        _captionPanel.Position = new Vector2((Screen.X - _captionPanel.Size.X) / 2f,
            top ? 34f : Screen.Y - _captionPanel.Size.Y - 34f);

        await Animate(0.22, t => _captionPanel.Modulate = Colors.White with { A = t });
    }

    private void ApplyCamera(float zoom, Vector2 offset)
    {
        // The only place the camera is written; _zoom and _offset stay equal to the app's Scale
        // and Position.
        _zoom = zoom;
        _offset = offset;
        _app.Scale = new Vector2(zoom, zoom);
        _app.Position = offset;
    }

    /// <summary>
    /// Undoes the app's current transform, so a rect is in app space whatever the camera; rects
    /// from it can be framed at any zoom.
    /// </summary>
    private Rect2 Local(Control c) => _app.GetGlobalTransform().AffineInverse() * c.GetGlobalRect();

    private Task ZoomTo(Control target, float maxZoom = 1.8f) => ZoomToRect(Local(target), maxZoom);

    /// <summary>
    /// Grows the rect by 24 px, zooms so it fits the screen width and the height less 120 px
    /// (clamped to 1 … maxZoom), and centres it at (Screen.X/2, (Screen.Y − 90)/2). Offsets are
    /// clamped to [Screen − Screen·zoom, 0] so the app still covers the view: on 1920×1080, a
    /// 600×300 rect at (100, 200) gives zoom 1.8, offset (240, −135), clamped to (0, −135).
    /// </summary>
    private async Task ZoomToRect(Rect2 rect, float maxZoom = 1.8f)
    {
        var padded = rect.Grow(24f);
        var zoom = Mathf.Clamp(Mathf.Min(Screen.X / padded.Size.X, (Screen.Y - 120f) / padded.Size.Y), 1f, maxZoom);
        var offset = new Vector2(Screen.X / 2f, (Screen.Y - 90f) / 2f) - padded.GetCenter() * zoom;
        offset.X = Mathf.Clamp(offset.X, Screen.X - Screen.X * zoom, 0f);
        offset.Y = Mathf.Clamp(offset.Y, Screen.Y - Screen.Y * zoom, 0f);
        await CameraTo(zoom, offset);
    }

    private Task ZoomOut() => CameraTo(1f, Vector2.Zero);

    /// <summary>
    /// Animates zoom and offset from their current values over 0.7 s.
    /// </summary>
    private async Task CameraTo(float zoom, Vector2 offset)
    {
        var z0 = _zoom;
        var o0 = _offset;
        // The pointer's place in app space, computed before the animation, so each step puts the
        // pointer back over the same app point as the camera moves.
        var cursorApp = (_cursor.Position - o0) / z0;
        await Animate(0.7, t =>
        {
            ApplyCamera(Mathf.Lerp(z0, zoom, t), o0.Lerp(offset, t));
            _cursor.Position = _offset + cursorApp * _zoom;
        });
    }

    private async Task ScrollTo(ScrollContainer scroll, Control card)
    {
        var from = scroll.ScrollVertical;
        // The card's top relative to the scroll area, plus the current scroll, minus 4 px of
        // margin; the frame after the animation lets layout catch up.
        var to = (int)(Local(card).Position.Y - Local(scroll).Position.Y + from - 4);
        await Animate(0.6, t => scroll.ScrollVertical = (int)Mathf.Lerp(from, to, t));
        await Frame();
    }

    private async Task Move(Control target, Vector2? at = null)
    {
        var transform = target.GetGlobalTransform();
        // The point is in the target's own space, its centre by default, and becomes a screen
        // point through its global transform.
        var to = transform * (at ?? target.Size / 2f);
        var from = _cursor.Position;
        // Travel time is the distance over 1400 px per second, held between 0.25 and 0.8 s: 700 px
        // takes 0.5 s, 2000 px takes 0.8 s.
        var seconds = Mathf.Clamp(from.DistanceTo(to) / 1400.0, 0.25, 0.8);
        await Animate(seconds, t =>
        {
            _cursor.Position = from.Lerp(to, t);
            // A motion event each step lets controls under the pointer see it hover.
            var motion = new InputEventMouseMotion();
            motion.Position = _cursor.Position;
            motion.GlobalPosition = _cursor.Position;
            Input.ParseInputEvent(motion);
        });
    }

    /// <summary>
    /// Moves there unless quick, then presses and releases the left button at the pointer's current
    /// position with 0.08 s between, and waits a frame.
    /// </summary>
    private async Task Click(Control target, Vector2? at = null, bool quick = false)
    {
        if (!quick) await Move(target, at);
        // The click uses the pointer's position, so a quick click hits where the pointer already
        // is.
        var point = _cursor.Position;
        _cursor.Ripple();

        var down = new InputEventMouseButton();
        down.Position = point;
        down.GlobalPosition = point;
        down.ButtonIndex = MouseButton.Left;
        down.ButtonMask = MouseButtonMask.Left;
        down.Pressed = true;
        Input.ParseInputEvent(down);
        await Wait(0.08);

        var up = new InputEventMouseButton();
        up.Position = point;
        up.GlobalPosition = point;
        up.ButtonIndex = MouseButton.Left;
        up.Pressed = false;
        Input.ParseInputEvent(up);
        await Frame();
    }

    private async Task Press(Key key, bool ctrl = false)
    {
        // Ctrl is set on both the press and the release, with 0.06 s between and a frame after.
        var down = new InputEventKey { Pressed = true, Keycode = key };
        down.CtrlPressed = ctrl;
        Input.ParseInputEvent(down);
        await Wait(0.06);
        var up = new InputEventKey { Pressed = false, Keycode = key };
        up.CtrlPressed = ctrl;
        Input.ParseInputEvent(up);
        await Frame();
    }

    private async Task Type(string text)
    {
        foreach (var c in text)
        {
            // Each character is pressed and released with its Unicode value and a Keycode from its
            // upper-case code, 0.09 s apart.
            Input.ParseInputEvent(new InputEventKey { Pressed = true, Unicode = c, Keycode = (Key)char.ToUpperInvariant(c) });
            Input.ParseInputEvent(new InputEventKey { Pressed = false, Unicode = c, Keycode = (Key)char.ToUpperInvariant(c) });
            await Wait(0.09);
        }
    }
}
