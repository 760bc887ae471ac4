/*
 * Builds a modal overlay that lists a turn's race choices from a TurnPreview: each open race
 * becomes a pickable CampRaceRow and each closed race a muted row naming its gate. _Ready builds
 * everything once: a dimmed backdrop, a framed panel placed by Place, a header from Head, and one
 * row per race filled by Fill. On the phone it then measures the panel and may widen it or move
 * savvy chips to their own line. Lighting an open row marks it hot and raises Previewed. Pressing
 * a row goes through Pick, which frees the panel at once and raises Picked; Close fades out, frees
 * the panel and raises Closed, and the shared _closing flag lets only the first of these two calls
 * act.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// CampRacePicker: the panel listing the turn's race choices — one row per race,
/// tier · name · course thumb · grade letters · reward — and the chosen row picks.
/// Lighting a row previews it; closed races are listed after, muted and not pickable.
public partial class CampRacePicker : Control
{
    /// <summary>
    /// Desktop position of the panel; on the phone only its Y is kept.
    /// </summary>
    static readonly Vector2 At = new(326, 88);
    /// <summary>
    /// Both required members must be set before the node enters the tree, because _Ready reads them
    /// to build every row.
    /// </summary>
    public required CareerRun Run;
    public required TurnPreview Preview;
    /// <summary>
    /// Raised with the lit row's action, or with null when a closed row is lit.
    /// </summary>
    public event System.Action<CareerAction> Previewed;
    public event System.Action<CareerAction> Picked;
    public event System.Action Closed;
    PanelContainer _frame;
    /// <summary>
    /// Set by the first Pick or Close; after that both return without acting.
    /// </summary>
    bool _closing;
    // The panel's width; on the phone it grows to the safe area's right edge.
    const float Wide = 940;
    (Vector2 At, float Width) Place()
    {
        // Desktop keeps the fixed spot; the phone puts the panel right of the camp
        // buttons, inside the safe area, and stretches it to the safe area's right edge.
        if (!CareerTheme.Phone) return (At, Wide);
        // Worked example: screen X 0, safe area from 40 to 2000 gives x = max(350, 54) = 350 and
        // width = max(940, 2000 − 14 − 350) = 1636; a safe end of 1200 gives 836, so the width
        // stays at 940.
        var screen = CampLayout.ScreenIn(this);
        var safe = PhoneScreen.SafeRect(this);
        float x = Mathf.Max(screen.Position.X + 350, safe.Position.X + 14);
        return (new(x, At.Y), Mathf.Max(Wide, safe.End.X - 14 - x));
    }
    public override void _Ready()
    {
        // The overlay covers the screen but ignores the mouse itself; the backdrop and the frame
        // below do the catching.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Linear;
        // The backdrop stops mouse input, so a left press anywhere outside the frame closes the
        // picker; the frame also stops input, so clicks on the panel never reach the backdrop.
        var dim = CampLayout.Bleed(new ColorRect { Color = new(0.03f, 0.05f, 0.14f, 0.5f), MouseFilter = MouseFilterEnum.Stop });
        dim.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) { dim.AcceptEvent(); Close(); } };
        AddChild(dim);
        var (at, width) = Place();
        _frame = new() { Position = at, CustomMinimumSize = new(width, 0), MouseFilter = MouseFilterEnum.Stop };
        _frame.AddThemeStyleboxOverride("panel", CareerTheme.Window(14, 12));
        AddChild(_frame);
        var col = VBox(8);
        _frame.AddChild(col);
        col.AddChild(Head());
        var list = VBox(CareerTheme.Phone ? 8 : 6); col.AddChild(list);
        // Passed into every Fill call and used only by closed rows' gate tips.
        var best = Preview.Races.FirstOrDefault()?.Race;   // the first race, for the gate tips
        int i = 0;
        foreach (var o in Preview.Races)
        {
            var race = o.Race;
            var row = new CampRaceRow { Open = true, Edge = CareerRacePicker.TierColors(race.Tier).fill };
            // Open rows get the index as key, the race's preview as `open` and no gate, which
            // makes Fill treat them as pickable.
            Fill(row, $"{i}", race.Race, race.Tier, race.Course, race.Venue, race.Aptitude, race.Distance, race.Reward(1),
                race.FanBonus, race, null, best); var action = o.Action;
            // Only the lit row stays hot; every other open row is cleared before the preview is
            // raised.
            row.Lit += () => { foreach (var other in _rows) other.Row.Hot = other.Row == row; CampSound.Sfx("Select", 1, -6); Previewed?.Invoke(action); };
            row.Pressed += () => Pick(action);
            list.AddChild(row);
            // _rows keeps Preview.Races order; Pick accepts only actions found here.
            _rows.Add((action, row));
            // Open rows get keys row0, row1, … and closed rows closed0, closed1, …, each with its
            // own index counter.
            Spots[$"row{i}"] = row;
            i++;
        }
        // Closed races: listed after the open ones, muted, never pickable.
        int j = 0;
        foreach (var c in Preview.Closed)
        {
            var row = new CampRaceRow { Open = false, Edge = CareerTheme.Muted };
            // A closed race shows its tier's reward with the fans swapped for the race's own, a
            // zero fan bonus, and its gate, so Fill marks it closed.
            Fill(row, $"c{j}", c.Race, c.Tier, c.Course, c.Venue, c.Aptitude, c.Distance, c.Tier.For(1) with { Fans = c.Fans }, 0, null, c.Gate, best);
            // Lighting a closed race clears the open rows and previews nothing.
            row.Lit += () =>
            {
                // Focus is released too, so keyboard focus is not left on an open row while a
                // closed one is lit.
                foreach (var other in _rows) { other.Row.Hot = false; if (other.Row.HasFocus()) other.Row.ReleaseFocus(); }
                Previewed?.Invoke(null);
            };
            list.AddChild(row);
            Spots[$"closed{j}"] = row;
            j++;
        }
        if (CareerTheme.Phone)                               // widen the panel to fit the untrimmed bend words, up to the safe area
        {
            var safe = PhoneScreen.SafeRect(this);
            // 14 px is kept on each side, the same margin Place uses.
            float ceiling = safe.Size.X - 28;
            float wide = Fit();
            if (wide > ceiling)                              // too wide even at full width: the notice chips move to their own line
            {
                // Each savvy chip leaves its name row and goes into a new line appended to the
                // race's text column, below the venue line.
                foreach (var (word, line, holder) in _fieldChips)
                {
                    line.RemoveChild(word); var row = HBox(8); row.AddChild(word);
                    holder.AddChild(row);
                }
                wide = Fit();
            }
            // The panel only grows: it is capped at the ceiling and right-aligned to the safe
            // area's edge less 14, e.g. safe end 2000 and width 1300 put it at x 686.
            if (wide > width)
            {
                width = Mathf.Min(wide, ceiling);
                at = new(safe.End.X - 14 - width, at.Y);
                _frame.Position = at; _frame.CustomMinimumSize = new(width, 0);
            }
        }
        // Deferred so focus is grabbed after _Ready returns and the row is in the tree.
        if (_rows.Count > 0) _rows[0].Row.CallDeferred(Control.MethodName.GrabFocus);
        // Starts transparent at 97% scale, pivoting on the top centre of the final width, so the
        // panel grows in from the top middle.
        Modulate = new(1, 1, 1, 0); _frame.PivotOffset = new(width / 2, 0); _frame.Scale = new(0.97f, 0.97f);
        // Fade in over 0.12 s and scale up over 0.16 s run together; the Back transition
        // overshoots slightly before settling.
        var t = CreateTween().SetParallel(); t.TweenProperty(this, "modulate:a", 1f, 0.12);
        t.TweenProperty(_frame, "scale", Vector2.One, 0.16).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);

        // The unwrapped width the panel needs: bend words lay out untrimmed to measure,
        // then trim again.
        float Fit()
        {
            // Trimming is switched off and each label's minimum size refreshed, so the frame's
            // combined minimum is the full untrimmed width.
            foreach (var label in _bendWords) { label.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming; label.UpdateMinimumSize(); }
            float wide = _frame.GetCombinedMinimumSize().X;
            // Trimming is restored afterwards, so only the measurement sees untrimmed text.
            foreach (var label in _bendWords) label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            return wide;
        }
    }
    Control Head()
    {
        var head = HBox(12);
        var title = CareerTheme.Text(GameText.Get("camp.picker.races"), CareerTheme.Display, 26);
        title.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(title);
        // The date is uppercased and combined with the turn number through the localised format
        // string.
        var when = CareerTheme.Text(GameText.Format("camp.picker.when", CampExplain.Args(
            ("date", Run.Date(Preview.Turn).ToUpperInvariant()), ("turn", Preview.Turn))), CareerTheme.Label, 15, CareerTheme.Muted);
        when.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(when);
        // Expanding spacer that pushes the mood chip and the back button to the right end.
        head.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        // The first race's mood risk, as a warning chip.
        if (Preview.Races.FirstOrDefault()?.Race is { MoodRisk: > 0 } risk)
        {
            // Only the first race's mood risk is shown, and only when it is above zero.
            var warn = Info(CareerTheme.Chip(GameText.Format("camp.tip.mood-risk.title",
                CampExplain.Args(("risk", risk.MoodRisk))), CareerTheme.Warn, 14, CareerTheme.TextOn(CareerTheme.Warn), 8),
                () => CampExplain.MoodRisk(Run, risk.MoodRisk));
            warn.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            head.AddChild(warn);
        }
        var back = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand,
            CustomMinimumSize = new(0, CareerTheme.Tap()) };
        // Hovered, the back button gets an accent border; otherwise it has none.
        void Hot(bool h) => back.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, h ? CareerTheme.Accent : null, 12, 4, false, 8));
        Hot(false); back.MouseEntered += () => { Hot(true); CampSound.Sfx("Select", 1, -6); }; back.MouseExited += () => Hot(false);
        // A left press on the back button closes the picker, just as the backdrop does.
        back.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) { back.AcceptEvent(); Close(); } };
        var b = HBox(8); back.AddChild(b);
        var label = CareerTheme.Text(GameText.Get("camp.picker.back"), CareerTheme.Display, 18);
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter; b.AddChild(label);
        var key = CareerTheme.Chip("ESC", CareerTheme.FrameMid, 12, CareerTheme.Ink, 5);
        // The ESC key hint is hidden on the phone.
        key.SizeFlagsVertical = SizeFlags.ShrinkCenter; key.Visible = !CareerTheme.Phone; b.AddChild(key);
        head.AddChild(back);
        Spots["back"] = back;
        return head;
    }

    // The notice chips' (chip, line, holder), for moving a chip to its own line
    // on the phone when the panel would grow too wide.
    readonly List<(Control Chip, BoxContainer Line, BoxContainer Holder)> _fieldChips = [];
    // The course lines' trimmable bend words, measured untrimmed on the phone.
    readonly List<Label> _bendWords = [];

    /// <summary>
    /// Builds one row left to right: tier chip, course thumb, name and venue column, terrain and
    /// distance letters, then the reward column. A non-null `open` makes the row an open race; a
    /// null `open` with a non-null `gate` makes it closed and muted.
    /// </summary>
    void Fill(CampRaceRow card, string key, CalendarRace race, RaceTier tier, Course course, RaceVenue venue,
        Grade aptitude, Grade distance, RaceReward win, int fanBonus, RacePreview open, RaceGate gate, RacePreview best)
    {
        var row = HBox(12);
        card.AddChild(row);
        bool closed = open == null && gate != null;
        var ink = closed ? CareerTheme.Muted : CareerTheme.Ink;
        // Collects the ball icon and thumb so a closed row can dim them at the end.
        var lit = new List<Control>();
        // Closed rows drop the tier colours for a plain FrameMid chip with Ink text.
        var (chipFill, chipInk) = closed ? (CareerTheme.FrameMid, (Color)CareerTheme.Ink) : CareerRacePicker.TierColors(tier);
        var tierChip = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new(104, 0) };
        tierChip.AddThemeStyleboxOverride("panel", CareerTheme.Box(chipFill, null, 8, 3));
        var tierRow = HBox(5); tierRow.Alignment = BoxContainer.AlignmentMode.Center; tierChip.AddChild(tierRow);
        // Only these three tier keys get a ball icon; the icon is drawn from the key.
        if (tier.Key is "poke" or "great" or "ultra")
        {
            // The ball tiers show their ball beside the tier name.
            var ball = new CareerBallIcon { Ball = tier.Key, CustomMinimumSize = new(18, 18), SizeFlagsVertical = SizeFlags.ShrinkCenter };
            tierRow.AddChild(ball); lit.Add(ball);
        }
        tierRow.AddChild(CareerTheme.Text(CareerShown.Shown(tier).ToUpperInvariant(), CareerTheme.Label, 15, chipInk));
        Info(tierChip, () => CampExplain.Tier(Run, tier, win));
        row.AddChild(tierChip);
        Spots["tier" + key] = tierChip;
        var map = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new(78, 48) };
        map.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 0, 0, false));
        map.AddChild(new CourseThumb { Course = course, Width = 1.6f, Pad = 3, Edge = CareerTheme.FrameDark, Shadow = false });
        Info(map, () => CampExplain.Turns(course));
        row.AddChild(map); lit.Add(map);
        Spots["map" + key] = map;
        var text = CareerRankLook.Spaced(VBox(0), "separation");
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(text);
        var nameRow = HBox(8); text.AddChild(nameRow);
        var name = CareerTheme.Text(CareerShown.Shown(race), CareerTheme.Label, 20, ink);
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        nameRow.AddChild(name);
        // A race run in only one year shows that year, for the great tiers and up.
        if (Run.Content.OnlyIn(race) is { } year && tier.Strength >= CareerRacePicker.GreatStrength(Run.Content))
            nameRow.AddChild(Info(Small(CampExplain.YearTitle(year), CareerTheme.FrameMid, CareerTheme.Ink),
                () => CampExplain.Year(race, year)));
        // The maiden chip opens the same tier tip as the tier chip.
        if (tier.Maiden) nameRow.AddChild(Info(Small(GameText.Get("camp.picker.maiden"), CareerTheme.FrameMid, CareerTheme.Ink),
            () => CampExplain.Tier(Run, tier, win)));
        // Spacer that pushes a savvy chip to the name row's right end.
        nameRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        // The field's savvy chip, when the open race has one; on a narrow phone it
        // moves to its own line.
        Control notice = null;
        var savvy = open?.Savvy;
        if (savvy != null)
        {
            var fill = CareerSavvyLook.Color(Run.Content.Scenario.Savvy, savvy);
            // When the fill would need white text, FillFor's colour is used instead, and the
            // chip's ink is taken from the new fill.
            if (CareerTheme.TextOn(fill) == Colors.White) fill = CareerTheme.FillFor(fill);
            notice = Info(Small(CareerSavvyLook.ChipText(savvy), fill, CareerTheme.TextOn(fill)),
                () => CampExplain.Savvy(Run, savvy));
            nameRow.AddChild(notice);
        }
        // The venue's label is used when there is a venue, otherwise the course name; length goes
        // through PaddockText.Kilo.
        var sub = CareerTheme.Text((venue?.Label ?? course.Name) + " · " + PaddockText.Kilo(course.Length) + " m", CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        var subRow = HBox(10); subRow.AddChild(sub);
        var turns = CareerTurns.Line(course, 15, CourseWords.Short(course));
        // Only direct children of the turn line that trim with an ellipsis are collected; those
        // are the labels Fit measures.
        _bendWords.AddRange(turns.GetChildren(false).OfType<Label>().Where(l => l.TextOverrunBehavior == TextServer.OverrunBehavior.TrimEllipsis));
        subRow.AddChild(Info(turns, () => CampExplain.Turns(course)));
        text.AddChild(subRow);
        // Recorded with its row and column so _Ready can move it to its own line.
        if (notice != null) _fieldChips.Add((notice, nameRow, text));
        card.PickSpot = text;
        var kind = CareerField.AptitudeKind(course);
        var ground = PaddockText.KindWord(kind);
        // Any course kind other than Swim, Fly or Climb reads as running in the terrain tip.
        var doing = kind switch
        {
            SegmentKind.Swim => "swimming",
            SegmentKind.Fly => "flying",
            SegmentKind.Climb => "climbing",
            _ => "running",
        };
        // RaisedFrom gives the grade the letter was raised from, if any, which switches Letter to
        // the raise display; closed rows mute the letter.
        var apt = Letter(ground.ToUpperInvariant(), aptitude,
            () => CampExplain.Terrain(Run, ground.ToUpperInvariant(), doing, aptitude), CareerCoachLook.RaisedFrom(Run, Apts.RouteOf(course), aptitude), closed);
        var dist = Letter(course.DistanceClass.ToString().ToUpperInvariant(), distance,
            () => CampExplain.Distance(Run, course.DistanceClass.ToString().ToUpperInvariant(), course.DistanceClass, distance),
            CareerCoachLook.RaisedFrom(Run, Apts.DistanceOf(course), distance), closed);
        row.AddChild(apt); row.AddChild(dist);
        Spots["apt" + key] = apt;
        Spots["dist" + key] = dist;
        var rewards = CareerRankLook.Spaced(VBox(0), "separation");
        rewards.CustomMinimumSize = new(150, 0);
        rewards.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(rewards);
        // WIN shows the win's fans; its tip adds the fan bonus and the pay share.
        var look = Pair(GameText.Get("camp.picker.win"),
            GameText.Format("camp.picker.fans", win.Fans, new KeywordArgs().Set("fans", PaddockText.Kilo(win.Fans), Tone.Plain)), ink);
        // The tip's pay share is the open race's Pay, the run's pay percent for a closed race, and
        // 0 when the row is neither.
        Info(look, () => CampExplain.Fans(Run, tier, win.Fans, fanBonus,
            open != null ? open.Pay : gate != null ? Run.PayPercent(race) : 0));
        rewards.AddChild(look);
        if (open != null)
        {
            var fav = Pair(GameText.Get("camp.picker.favourite"), open.Favourite.ToString());
            Info(fav, () => CampExplain.Favourite(Run, open));
            rewards.AddChild(fav);
        }
        else if (gate != null)
        {
            // A closed race names its gate in red, and its ball and thumb dim.
            var gateLabel = CareerTheme.Text(gate.Text, CareerTheme.Label, 16, CareerTheme.Readable(CareerTheme.Bad));
            gateLabel.HorizontalAlignment = HorizontalAlignment.Right;
            var gateLine = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
            gateLine.AddChild(gateLabel);
            Info(gateLine, () => CampExplain.Gate(Run, tier, gate, best));
            rewards.AddChild(gateLine);
            Spots["gate" + key] = gateLine;
            // A closed row's ball and thumb drop to 55% opacity.
            foreach (var dim in lit) dim.Modulate = new(1, 1, 1, 0.55f);
        }
    }

    /// <summary>
    /// Caption and value, aligned to the right; a null ink leaves the value's colour to
    /// CareerTheme.Text.
    /// </summary>
    static HBoxContainer Pair(string caption, string value, Color? ink = null)
    {
        var row = HBox(6); row.Alignment = BoxContainer.AlignmentMode.End;
        var lbl = CareerTheme.Text(caption, CareerTheme.Label, 13, CareerTheme.Muted);
        lbl.SizeFlagsVertical = SizeFlags.ShrinkCenter; row.AddChild(lbl);
        row.AddChild(CareerTheme.Text(value, CareerTheme.Data, 17, ink)); return row;
    }

    /// A grade letter under its caption; passing `from` turns the caption pink and
    /// shows the raise from that grade. `quiet` mutes the letter instead of giving
    /// it the grade's colour.
    static Control Letter(string caption, Grade g, System.Func<CampTipText> tip, Grade? from = null, bool quiet = false)
    {
        // Negative separation pulls the grade letter up under its caption.
        var col = VBox(-4);
        col.CustomMinimumSize = new(54, 0);
        col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var lbl = CareerTheme.Text(caption, CareerTheme.Label, 13, from != null ? CareerTheme.Readable(CareerCoachLook.Pink) : CareerTheme.Muted);
        lbl.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(lbl);
        // With a `from` grade the raise display replaces the plain letter, so `quiet` has no
        // effect.
        if (from is { } start)
            col.AddChild(CareerCoachLook.Raised(start, g, 24));
        else
        {
            var big = CareerTheme.Text(g.ToString(), CareerTheme.Display, 24, quiet ? CareerTheme.Muted : CareerTheme.Readable(CampExplain.GradeColor(g)));
            big.HorizontalAlignment = HorizontalAlignment.Center; col.AddChild(big);
        }
        return Info(col, tip);
    }

    static PanelContainer Small(string text, Color fill, Color ink)
    { var p = CareerTheme.Chip(text, fill, 13, ink, 7); p.SizeFlagsVertical = SizeFlags.ShrinkCenter; return p; }

    static T Info<T>(T c, System.Func<CampTipText> tip) where T : Control
    {
        // Left clicks on the chip stop there instead of reaching the row behind.
        c.MouseFilter = MouseFilterEnum.Pass;
        // The help cursor marks every control that opens a tip.
        c.MouseDefaultCursorShape = CursorShape.Help;
        // Left-button events, press and release, are accepted here so they never reach the row and
        // pick it.
        c.GuiInput += e => { if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left }) c.AcceptEvent(); };
        CampTip.Attach(c, tip);
        // Returning the same control lets callers wrap a control and add it in one expression.
        return c;
    }
    /// <summary>
    /// Layout boxes ignore the mouse, so hover and clicks fall through to the rows and chips they
    /// hold.
    /// </summary>
    static VBoxContainer VBox(int sep) { var b = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore }; b.AddThemeConstantOverride("separation", sep); return b; }
    static HBoxContainer HBox(int sep) { var b = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore }; b.AddThemeConstantOverride("separation", sep); return b; }
    /// Every open-race row, in choice order.
    public IReadOnlyList<Control> Rows => _rows.Select(r => (Control)r.Row).ToList();
    /// <summary>
    /// Open rows only, paired with the action each one picks; closed rows are never added.
    /// </summary>
    readonly List<(CareerAction Action, CampRaceRow Row)> _rows = [];
    /// The panel's named parts, by key.
    public readonly Dictionary<string, Control> Spots = new();

    public void Pick(CareerAction action)
    {
        // Ignored after the picker is already closing, or when the action belongs to no open row.
        if (_closing || _rows.All(r => r.Action != action)) return;
        _closing = true;
        // The picked row alone is left hot.
        foreach (var (a, row) in _rows) row.Hot = a == action;
        // QueueFree frees the node at the end of the frame, so Picked handlers still see a live
        // picker; there is no fade on this path.
        QueueFree();
        Picked?.Invoke(action);
    }
    public void Close()
    {
        if (_closing) return;
        // The cancel sound plays and Closed is raised at once, before the 0.1 s fade finishes and
        // the node is freed.
        _closing = true; CampSound.Sfx("Cancel", 1, 0, 0.03); var t = CreateTween(); t.TweenProperty(this, "modulate:a", 0f, 0.1); t.TweenCallback(Callable.From(QueueFree)); Closed?.Invoke();
    }
    public override void _UnhandledInput(InputEvent e)
    {
        // A fresh Escape press or the back or menu control closes the picker; marking the input
        // handled stops other nodes from also acting on it.
        if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape } || Controls.Back(e) || Controls.Pressed(e, "menu")) { GetViewport().SetInputAsHandled(); Close(); }
    }
}
