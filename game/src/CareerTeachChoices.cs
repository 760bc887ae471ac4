/*
 * Builds the row of tappable lesson chips for a coach visit and keeps it in step with the current
 * CoachLessons selection. _Ready adds one chip per stat option, then a spacer and the aptitude
 * chips, then a favourite-skill pill when any favourites exist, and records each chip's stat or
 * aptitude in _toggles. A tap goes to Pick, which asks CoachTeaching.Pick for a new lesson set
 * built on the current selection, stores it, redraws everything through Refresh and raises Picked.
 * Content, Pack, Entry, Selected and Editable are read from _Ready onward, so they must be set
 * before the node enters the tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using static TorsaTec.Game.CareerTheme;
using Stat = TorsaTec.Career.Stat;

namespace TorsaTec.Game;

/// Lesson chips for a coach visit: stat chips first, then aptitude chips with their grade, and a
/// pill for the favourite skill. When nothing is editable the chips are read-only and a tap only
/// pops their tooltip.
public partial class CareerTeachChoices : HFlowContainer
{
    /// <summary>
    /// Selected must be non-null by _Ready, since Refresh, RefreshFavourite and OpenFavourites read
    /// its members without a check.
    /// </summary>
    public CareerContent Content;
    public ContentPack Pack;
    public HallEntry Entry;
    public CoachLessons Selected;
    public bool Editable;
    /// <summary>
    /// One entry per stat or aptitude chip, in creation order; exactly one of Stat and Apt is set,
    /// which Refresh and Toggle use to tell the two kinds apart.
    /// </summary>
    readonly List<(Control Panel, Stat? Stat, Apt? Apt)> _toggles = [];
    /// <summary>
    /// Stays null when there are no favourites, so every method that touches the pill checks it
    /// first.
    /// </summary>
    PanelContainer _favourite;
    /// <summary>
    /// Starts empty so ShowFavourites and the favourite checks see a count of zero before _Ready
    /// fills it.
    /// </summary>
    IReadOnlyList<string> _favourites = Array.Empty<string>();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public event Action<CoachLessons> Picked;

    public override void _Ready()
    {
        // The container ignores the mouse so clicks in the gaps fall through; the chips themselves
        // stop input.
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("h_separation", 6);
        AddThemeConstantOverride("v_separation", 6);
        // The star ladder is data-driven; its first bars are spelled out in each stat's tooltip.
        int[] bars = Content.Coaches.LessonRules.StatStars ?? [];
        // Only the first four bars are spelled out: index 0 uses the first-bar text and later ones
        // the next-bar text, with the word key coach.bar.num.{i + 2}, so four bars use words 2 to
        // 5. An empty ladder gives an empty string and the tooltip gets no parenthesis.
        string bars1 = bars.Length == 0 ? "" : $" ({string.Join(", ", bars.Take(4).Select((b, i) => GameText.Format(i == 0 ? "coach.bar.first" : "coach.bar.next", Args(("bar", b.ToString(Inv)), ("word", GameText.Get($"coach.bar.num.{i + 2}"))))))})";
        // StatShort and StatColors are indexed by the stat's integer value.
        foreach (CoachTeaching.StatOption t in CoachPicks.StatOptions(Content, Entry))
            Add(StatShort[(int)t.Stat], StatColors[(int)t.Stat], t.Stars, t.Stat, null, null,
                GameText.Format("coach.tip.stat", t.Stars, Args(("stat", CareerCoachLook.StatName(t.Stat)), ("value", t.Value.ToString(Inv)), ("bars", bars1))));
        IReadOnlyList<CoachTeaching.AptitudeOption> apts = CoachPicks.AptitudeOptions(Content, Entry, Pack);
        // The 10-pixel spacer separates the aptitude group and is added only when that group is
        // not empty.
        if (apts.Count > 0) AddChild(new Control { CustomMinimumSize = new Vector2(10, 0), MouseFilter = MouseFilterEnum.Ignore });
        foreach (CoachTeaching.AptitudeOption a in apts)
            Add(CareerCoachLook.AptName(a.Aptitude).ToUpperInvariant(), CareerCoachLook.Pink, a.Stars, null, a.Aptitude, a.Grade,
                GameText.Format(a.Coached ? "coach.tip.apt-coached" : "coach.tip.apt", Args(("apt", CareerCoachLook.AptName(a.Aptitude)), ("grade", a.Grade.ToString()), ("stars", a.Stars.ToString(Inv)))));
        _favourites = CoachTeaching.Favourites(Content.Coaches, Entry.SkillList, Pack);
        if (_favourites.Count > 0)
        {
            AddChild(new Control { CustomMinimumSize = new Vector2(10, 0), MouseFilter = MouseFilterEnum.Ignore });
            // The pill gets the tap-sized minimum height and pointing cursor only when editable.
            _favourite = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, CustomMinimumSize = new Vector2(0, Tap(Editable ? 64 : 0)), MouseDefaultCursorShape = Editable ? CursorShape.PointingHand : CursorShape.Arrow };
            // Acts on release of the left button; with a single favourite, or when read-only, the
            // tap only shows the tooltip.
            _favourite.GuiInput += e => { if (e is not InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }) return; _favourite.AcceptEvent(); if (Editable && _favourites.Count > 1) OpenFavourites(); else CareerRankLook.PopTip(_favourite); };
            AddChild(_favourite);
        }
        Refresh();
    }

    /// A grid picker for the favourite skill, opened below its pill, or above it when it would
    /// run off the bottom of the screen.
    void OpenFavourites()
    {
        if (_favourite == null) return;
        var popup = new PopupPanel { WrapControls = true };
        popup.AddThemeStyleboxOverride("panel", Box(WindowFill, FrameDark, 12, 10, false, 8));
        VBoxContainer body = new() { MouseFilter = MouseFilterEnum.Ignore };
        body.AddThemeConstantOverride("separation", 8);
        popup.AddChild(body);
        body.AddChild(Text(GameText.Get("coach.favourite.pick"), CareerTheme.Label, 14, Muted));
        // Columns are capped at three and rows are rounded up: seven favourites give 3 columns and
        // (7 + 2) / 3 = 3 rows.
        int columns = Math.Min(_favourites.Count, 3);
        int rows = (_favourites.Count + columns - 1) / columns;
        GridContainer grid = new() { Columns = columns, MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        // The scroll area is as tall as the grid but, when the grid is taller, is held to the room
        // estimate, never below 120.
        float contentHeight = rows * (Tap(40) + 6);
        float roomAbove = GetViewportRect().Size.Y - Size(14) * 2 - 60;
        ScrollContainer scroll = new() { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, CustomMinimumSize = new Vector2(0, Math.Min(contentHeight, Math.Max(120, roomAbove))), MouseFilter = MouseFilterEnum.Pass };
        scroll.AddChild(grid);
        body.AddChild(scroll);
        foreach (string key in _favourites)
        {
            SkillInfo info = Pack.Skills[key];
            bool picked = key == Selected.Favourite;
            // Style level 3 marks the current pick, 2 a gold-tier skill, 1 any other.
            PanelContainer chip = CareerSparkLook.WhiteChip(GameText.Name(info).ToUpperInvariant(), picked ? 3 : info.Tier == "gold" ? 2 : 1, 14, picked);
            chip.MouseFilter = MouseFilterEnum.Stop;
            chip.MouseDefaultCursorShape = CursorShape.PointingHand;
            chip.CustomMinimumSize = new Vector2(0, Tap(40));
            chip.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            // Passing null for stat and aptitude makes Pick keep the current ones and change only
            // the favourite.
            chip.GuiInput += e => { if (e is not InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }) return; chip.AcceptEvent(); popup.Hide(); Pick(null, null, key); };
            grid.AddChild(chip);
        }
        // Freeing on hide means every opening builds a new popup.
        popup.PopupHide += popup.QueueFree;
        _favourite.AddChild(popup);
        Rect2 bounds = _favourite.GetGlobalRect();
        Vector2 screenSize = GetViewportRect().Size;
        // The popup first opens 4 pixels below the pill; its size is known only after this call.
        popup.Popup(new Rect2I((int)bounds.Position.X, (int)bounds.End.Y + 4, 0, 0));
        // Horizontal position is clamped to an 8-pixel screen margin.
        int x = Mathf.Clamp(popup.Position.X, 8, Math.Max(8, (int)screenSize.X - popup.Size.X - 8));
        // If the bottom would pass the screen edge less 8 pixels, the popup is moved above the
        // pill, but not above y = 8.
        int y = popup.Position.Y + popup.Size.Y > screenSize.Y - 8 ? Math.Max(8, (int)bounds.Position.Y - popup.Size.Y - 4) : popup.Position.Y;
        popup.Position = new Vector2I(x, y);
    }

    /// Rebuild the favourite pill: its label, the chosen skill's chip, and a caret when there is a
    /// choice to make. The tooltip gives the skill chance and the hint levels.
    void RefreshFavourite()
    {
        if (_favourite == null) return;
        // Children are removed before being queued for freeing so the old row is out of the pill
        // before the new one is added.
        foreach (Control child in _favourite.GetChildren().OfType<Control>().ToList()) { _favourite.RemoveChild(child); child.QueueFree(); }
        // The coloured rim appears only when the pill can be edited.
        _favourite.AddThemeStyleboxOverride("panel", Box(Inset, Editable ? new Color(CareerSparkLook.FavouriteRim, 0.55f) : null, 8, 2, false, 8));
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 6);
        _favourite.AddChild(row);
        Label word = Text(GameText.Get("coach.favourite"), CareerTheme.Label, 14, Muted);
        word.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(word);
        string current = Selected.Favourite;
        // A missing favourite, or a key unknown to the pack, shows an empty name.
        string name = current != null && Pack.Skills.TryGetValue(current, out SkillInfo info) ? GameText.Name(info) : "";
        row.AddChild(CareerSparkLook.WhiteChip(name.ToUpperInvariant(), 3, 14, true));
        if (Editable && _favourites.Count > 1)
        {
            Label caret = Text("▾", CareerTheme.Label, 14, Muted);
            caret.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(caret);
        }
        CoachVisitRules rules = Content.Coaches.VisitRules;
        // The tooltip quotes the visit rules' skill chance and hint levels for the value 3,
        // wrapped by CareerRankLook.Wrap at 62.
        _favourite.TooltipText = CareerRankLook.Wrap(GameText.Format(Editable && _favourites.Count > 1 ? "coach.tip.favourite-edit" : "coach.tip.favourite", Args(("skill", name), ("chance", rules.SkillChance(3).ToString(Inv)), ("levels", rules.HintLevelsFor(3).ToString(Inv)))), 62);
    }

    void Add(string text, Color color, int stars, Stat? stat, Apt? apt, Grade? grade, string tip)
    {
        var toggle = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, CustomMinimumSize = new Vector2(0, Tap(Editable ? 64 : 0)), MouseDefaultCursorShape = Editable ? CursorShape.PointingHand : CursorShape.Arrow, TooltipText = tip };
        // The chip colour is kept as metadata so Refresh can restyle the chip later.
        toggle.SetMeta("color", color);
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 5);
        toggle.AddChild(row);
        Label label = Text(text, CareerTheme.Label, 15, Ink);
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(label);
        if (grade != null)
        {
            Label gradeLabel = Text(grade.Value.ToString(), Display, 18, PaddockText.GradeInk(grade.Value));
            // The grade's ink is stored so Refresh can keep the grade coloured when the chip is
            // not selected.
            gradeLabel.SetMeta("ink", PaddockText.GradeInk(grade.Value));
            gradeLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(gradeLabel);
        }
        row.AddChild(CareerTraitsLook.Stars(stars, 0, Mathf.Round(Size(15) * 0.85f)));
        // Read-only chips only pop their tooltip; editable ones send their stat or aptitude to
        // Pick.
        toggle.GuiInput += e => { if (e is not InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }) return; toggle.AcceptEvent(); if (!Editable) { CareerRankLook.PopTip(toggle); } else Pick(stat, apt); };
        AddChild(toggle);
        _toggles.Add((toggle, stat, apt));
    }

    /// Apply the pick, refresh the chips and fire [Picked]. Returns false when the pick was not
    /// accepted.
    public bool Pick(Stat? stat, Apt? apt, string favourite = null)
    {
        GradeSource sources = Content.GradesFor(Pack);
        CoachRules coaches = Content.Coaches;
        int[] stats = Entry.StatList;
        IReadOnlyDictionary<Apt, Grade> finalGrades = CoachPicks.FinalGrades(Entry, sources);
        IReadOnlyDictionary<Apt, Grade> ownGrades = CoachPicks.OwnGrades(Entry, sources);
        // Null arguments fall back to the current selection, so one tap changes only one part of
        // the lessons.
        CoachLessons next = CoachTeaching.Pick(coaches, stats, finalGrades, ownGrades, stat ?? Selected.Stat, apt ?? Selected.Aptitude, favourite ?? Selected.Favourite, Entry.SkillList, Pack);
        // A null result leaves Selected, the chips and the Picked event untouched.
        if (next == null) return false;
        Selected = next;
        Refresh();
        Picked?.Invoke(next);
        return true;
    }

    /// <summary>
    /// With no matching chip the default tuple comes back, so the result is null.
    /// </summary>
    public Control Toggle(Stat? stat, Apt? apt) => _toggles.FirstOrDefault(t => (stat != null && t.Stat == stat) || (apt != null && t.Apt == apt)).Panel;

    public Control FavouriteChip => _favourite;

    public void ShowFavourites()
    {
        // Uses the same condition as a tap on the pill, so it does nothing when there is no choice
        // to make.
        if (Editable && _favourites.Count > 1) OpenFavourites();
    }

    /// Echo the selection: the picked one gets its own colour, the rest go quiet; read-only pills
    /// read as muted while nothing is editable.
    void Refresh()
    {
        RefreshFavourite();
        foreach ((Control panel, Stat? stat, Apt? apt) in _toggles)
        {
            // Stat chips compare against Selected.Stat and aptitude chips against
            // Selected.Aptitude.
            bool on = stat != null ? Selected.Stat == stat.Value : Selected.Aptitude == apt;
            var color = (Color)panel.GetMeta("color");
            panel.AddThemeStyleboxOverride("panel", on
                ? Box(FillFor(color, Colors.White, 4.55f), null, 10, 2, false, 8)
                : Box(Inset, Editable ? new Color(color, 0.55f) : null, 10, 2, false, 8));
            Color labelText = on || Editable ? Ink : Muted;
            // The first label is the chip name; later labels are grades. When off, a grade keeps
            // its stored ink, and the name is Ink if editable, Muted if not; when on, every label
            // turns white.
            int text = 0;
            foreach (Label l in panel.GetChild(0).GetChildren().OfType<Label>())
                l.AddThemeColorOverride("font_color", on ? Colors.White : text++ == 0 ? labelText : (l.HasMeta("ink") ? (Color)l.GetMeta("ink") : labelText));
        }
    }
}
