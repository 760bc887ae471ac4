/*
 * Drives the camp action row, where the player previews and commits one action per turn. Mouse
 * taps, hover and keyboard or gamepad events all end in RowAct, which opens the shop or race
 * screens, enters the train view, previews an action or commits the one already picked. The fields
 * _rowPicked, _rowCursor, _rowHot, _rowKeys, _rowInput and _trainView are the shared state these
 * handlers read and update, and MarkRow is called after changes so the row redraws. The row slides
 * out while dialogue or a low guide line is showing. Tooltip builders fill keyword text for stats,
 * partner faces, facility levels and races. A scripted demo runs from a command-line argument:
 * ParseRowArg stores it, StartRowDemo consumes it, and RowStep plays one step at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
    /// <summary>
    /// Shows option o as the picked row entry, or clears the pick when o is null. It returns early
    /// once the big button has been freed.
    /// </summary>
    void ShowRowPick(OptionPreview o)
    {
        if (!IsInstanceValid(_bigButton))
            return;
        this.Floored(() =>
        {
            // A null option clears the pick, so the later skill-point and evolve displays fall
            // back to zero and hidden.
            _rowPicked = o != null ? ChoiceOf(o.Action) : null;
            if (_rowPicked is { } picked)
            {
                // Choices 0 to 4 are the training spots (keys 1 to 5 in RowKey), so picking one
                // switches to the train view and picking any other choice switches away from it.
                ShowTrainView((int)picked <= 4, false);
                _rowCursor = picked;
            }
            // With no option the gain display shows 0, not the previous value.
            _spGain.Show(o?.SkillPoints ?? 0, false);
            // Old chips are freed before any new one is added, so the container holds at most one
            // evolve chip.
            foreach (var child in _evolveChip.GetChildren())
                child.QueueFree();
            _evolveChip.Visible = o?.Evolves != null;
            if (o?.Evolves is { } species)
            {
                var chip = CareerTheme.Chip(
                    GameText.Format("camp.row.evolves", new KeywordArgs().Set("species", GameText.Name(_pack.GetSpecies(species)), Tone.Plain)).ToUpperInvariant(),
                    new Color("8a5cf6"), CareerTheme.Phone ? 11 : 14, Colors.White, 8, null);
                _evolveChip.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
                _evolveChip.AddChild(chip);
                // The layout pass is deferred so it runs after the newly added chip is in the
                // tree.
                Callable.From(LayoutDock).CallDeferred();
            }
            RefreshSky();
            MarkRow();
            // The lambda returns 0 only because Floored takes a value-returning callback.
            return 0;
        });
    }

    /// <summary>
    /// A tap clears _rowKeys. The next left or right press then only switches back into key mode
    /// without moving the cursor (see the walk flag in RowKey).
    /// </summary>
    void RowTap(CampRowChoice c, bool place = false)
    {
        if (!RowLive)
            return;
        _rowInput = RowInput.Tap;
        _rowKeys = false;
        RowAct(c);
    }

    /// <summary>
    /// The shop, race and train entries open their own views directly. Other choices resolve to a
    /// spot action. A first activation previews it, and activating the already picked choice
    /// commits it through Choose.
    /// </summary>
    void RowAct(CampRowChoice c)
    {
        if (c == CampRowChoice.Shop)
        {
            OpenShop();
            return;
        }
        if (c == CampRowChoice.Race)
        {
            OpenRaces();
            return;
        }
        if (c == CampRowChoice.Train)
        {
            if (!_trainView)
                ShowTrainView(true, true);
            return;
        }
        var action = CampRowModel.ActionOf(c, _rowSpots);
        // An unavailable action still moves the cursor, so the player can see where they are
        // without anything being picked.
        if (action == null || !Offered(action))
        {
            _rowCursor = c;
            MarkRow();
            return;
        }
        if (_rowPicked == c)
        {
            Choose(action);
            return;
        }
        CampSound.Sfx("Select", 1f, -4f, 0.03);
        _rowCursor = c;
        Hover(action);
    }

    void RowHover(CampRowChoice? c)
    {
        // Repeated hover events over the same entry are ignored, so the sound plays once per entry
        // change.
        if (_rowHot == c)
            return;
        _rowHot = c;
        var live = c.HasValue && RowLive;
        if (live)
        {
            // The hover sound plays only for an enabled spot or round button; a disabled entry or
            // an unknown control stays silent.
            live = RowControl(c.Value) switch
            {
                CampRowSpot spot => spot.On,
                CampRoundButton button => button.On,
                _ => false,
            };
        }
        if (live)
            CampSound.Sfx("Select", 1.2f, -12f, 0.03);
        // Hovering an enabled shop tile starts loading shop worth early, before the shop is
        // opened.
        if (c == CampRowChoice.Shop && RowLive && _shopTile.On)
            PrefetchShopWorth();
        MarkRow();
    }

    /// <summary>
    /// Returns true when the event was consumed by the row. It returns false to let the event pass
    /// on while the row is inactive, a demo step waits, keyword cards are open, or the event comes
    /// from a mouse.
    /// </summary>
    bool RowKey(InputEvent e)
    {
        if (!RowLive || _demoWaiting || KeywordCards.IsOpen || e is InputEventMouse)
            return false;
        var input = e is InputEventJoypadButton or InputEventJoypadMotion ? RowInput.Pad : RowInput.Keys;
        if (Controls.Back(e))
        {
            // Back with nothing picked and no train view open is not handled here, so an outer
            // screen can take it.
            if (!_rowPicked.HasValue && !_trainView)
                return false;
            _rowInput = input;
            // Back first cancels a pick. Only when nothing is picked does it leave the train view,
            // so two presses are needed to undo both.
            if (_rowPicked.HasValue)
            {
                CampSound.Sfx("Cancel", 1f, -6f, 0.03);
                Hover(null);
            }
            else
            {
                TrainBack();
            }
            return true;
        }
        var dx = e.IsActionPressed("ui_left") ? -1 : e.IsActionPressed("ui_right") ? 1 : 0;
        var dy = e.IsActionPressed("ui_up") ? -1 : e.IsActionPressed("ui_down") ? 1 : 0;
        if (dy != 0)
        {
            _rowInput = input;
            _rowKeys = true;
            // Up enters the train view and down leaves it; any other vertical press changes only
            // the input mode and redraws.
            if (dy < 0 && !_trainView)
                ShowTrainView(true, true);
            else if (dy > 0 && _trainView)
                TrainBack();
            MarkRow();
            return true;
        }
        if (dx != 0)
        {
            _rowInput = input;
            // The first horizontal press after mouse use only turns on key mode, unless something
            // is picked. Later presses step the cursor through WalkOrder.
            var walk = _rowKeys || _rowPicked.HasValue;
            _rowKeys = true;
            if (walk)
                _rowCursor = CampRowModel.Step(WalkOrder(), _rowCursor, dx);
            if (walk && _rowCursor == CampRowChoice.Shop && _shopTile.On)
                PrefetchShopWorth();
            CampSound.Sfx("Select", 1.1f, -10f, 0.03);
            MarkRow();
            return true;
        }
        if (Controls.Accept(e))
        {
            _rowInput = input;
            _rowKeys = true;
            // Accept commits or re-previews the pick when the cursor is on it or on the dock's
            // main entry. Otherwise a missing cursor is first set to the train view's start spot
            // or to DockMain.
            if (_rowPicked is { } picked && (_rowCursor == picked || _rowCursor == DockMain))
            {
                RowAct(picked);
            }
            else
            {
                _rowCursor ??= _trainView ? CampRowModel.Start(_rowOrder, _rowSpots, _run.Choices) : DockMain;
                if (_rowCursor is { } cursor)
                    RowAct(cursor);
            }
            MarkRow();
            return true;
        }
        if (e is InputEventKey { Pressed: true, Echo: false } key)
        {
            CampRowChoice? pick = null;
            // Key1 to Key5 map to choices 0 to 4 by keycode offset; for example Key3 minus Key1
            // gives choice 2.
            if (key.Keycode >= Key.Key1 && key.Keycode <= Key.Key5)
                pick = (CampRowChoice)(key.Keycode - Key.Key1);
            else if (key.Keycode == Key.R)
                pick = CampRowChoice.Rest;
            else if (key.Keycode == Key.P)
                pick = CampRowChoice.Picnic;
            // Spot choices below 5 must exist in _rowSpots, so with three spots the keys 4 and 5
            // are not handled and fall through.
            if (!pick.HasValue || (int)pick.Value < 5 && (int)pick.Value >= _rowSpots.Count)
                return false;
            _rowInput = RowInput.Keys;
            _rowKeys = true;
            // A spot number key enters the train view. Rest or Picnic pressed inside the train
            // view leaves it, clearing _trainSticky, unless that choice is already the pick.
            if ((int)pick.Value <= 4)
            {
                ShowTrainView(true, true);
            }
            else if (_trainView && _rowPicked != pick)
            {
                _trainSticky = false;
                ShowTrainView(false, true);
            }
            _rowCursor = pick;
            RowAct(pick.Value);
            MarkRow();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears hover and sky state, then slides the row 240 pixels down while fading it out. Both
    /// tweens run in parallel.
    /// </summary>
    void RowAway()
    {
        _rowHot = null;
        _sky.Clear();
        var tween = CreateTween().SetParallel(true);
        tween.TweenProperty(_row, "position", new Vector2(0, 240), 0.35)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
        tween.TweenProperty(_row, "modulate:a", 0f, 0.3);
    }

    /// <summary>
    /// Hides the row while a live dialogue is open or the guide line's hole is missing or ends
    /// higher than 170 pixels above the viewport bottom, and brings it back once neither holds.
    /// </summary>
    void TalkWatch()
    {
        if (_row == null || !IsInstanceValid(_row))
            return;
        bool away;
        if (_fx.GetChildren().Any(n => n is CampDialogue d && !d.IsQueuedForDeletion()))
            away = true;
        else if (_guideLine is { } line && IsInstanceValid(line))
            away = line.Hole is not { } hole || hole.End.Y < GetViewportRect().Size.Y - 170f;
        else
            away = false;

        // The slide-out starts only from the row's resting, fully opaque state, so a row already
        // moving or faded is not tweened again.
        if (away && !_talkAway && _row.Visible && _row.Position == Vector2.Zero && _row.Modulate.A > 0.99f)
        {
            _talkAway = true;
            // The running talk tween is killed before a new one starts, so slide-out and slide-in
            // never fight over position and alpha.
            _talkTween?.Kill();
            _talkTween = CreateTween().SetParallel(true);
            _talkTween.TweenProperty(_row, "position", new Vector2(0, 240), 0.3)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
            _talkTween.TweenProperty(_row, "modulate:a", 0f, 0.25);
            return;
        }
        if (!away && _talkAway)
        {
            _talkAway = false;
            _talkTween?.Kill();
            _talkTween = CreateTween().SetParallel(true);
            _talkTween.TweenProperty(_row, "position", Vector2.Zero, 0.3)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            _talkTween.TweenProperty(_row, "modulate:a", 1f, 0.25);
        }
    }

    /// <summary>
    /// Builds keyword arguments for a stat keyword id and returns null for unknown ids. At least
    /// five stats are required because the ready chance is read from stat 4.
    /// </summary>
    KeywordArgs RowWords(string id)
    {
        if (_stats.Count < 5)
            return null;
        var ready = $"{SkillTriggers.ReadyChance(_stats[4].Shown)}%";
        if (id == "skills-ready")
            return new KeywordArgs().Set("ready", ready, Tone.Good);
        // The position of the id in KeywordIds is used directly as the index into _stats.
        var index = System.Array.IndexOf(CareerStatBlock.KeywordIds, id);
        if (index < 0)
            return null;
        var words = new KeywordArgs()
            .Set("value", _stats[index].Shown.ToString(CultureInfo.InvariantCulture), Tone.Plain)
            .Set("cap", _stats[index].Cap.ToString(CultureInfo.InvariantCulture), Tone.Dim);
        // Only stat 4 also gets the ready chance, next to its value and cap.
        if (index != 4)
            return words;
        return words.Set("ready", ready, Tone.Good);
    }

    /// <summary>
    /// Builds the tooltip for partner j's face on row spot spot. A spot past the end of _rowSpots
    /// gives no face and no option, so the multiplier falls back to 100 and the plain bond text is
    /// used.
    /// </summary>
    CampTipText FaceTip(int j, int spot, bool hint)
    {
        var bond = _content.Partners.Bond;
        var face = spot < _rowSpots.Count ? _rowSpots[spot].Faces.FirstOrDefault(f => f.Index == j) : null;
        var option = spot < _rowSpots.Count
            ? _preview?.Options.FirstOrDefault(x => x.Action == _rowSpots[spot].Action)
            : null;
        var words = new KeywordArgs()
            .Set("bond", _run.State.Bonds[j].ToString(CultureInfo.InvariantCulture), Tone.Plain)
            .Set("max", bond.Max.ToString(CultureInfo.InvariantCulture), Tone.Plain)
            .Set("at", bond.BondTrainingAt.ToString(CultureInfo.InvariantCulture), Tone.Plain)
            .Set("home", CareerShown.Shown(_run.PartnerSpecialty(j)), Tone.Plain)
            .Set("times", CampRowModel.Times(option?.BondMultiplier ?? 100), Tone.Plain);
        var rainbow = face != null && face.Rainbow;
        // The rainbow wording is used only when the face is rainbow and a preview option exists
        // for that spot.
        var text = GameText.Format(rainbow && option != null ? "camp.row.face-rainbow" : "camp.row.face-bond", words);
        if (hint)
            text = text + " " + GameText.Format("camp.row.hint", new KeywordArgs().Set("partner", GameText.Name(_run.Partner(j)), Tone.Plain));
        var cards = option?.Cards;
        // The card list is built lazily and only when the option has cards; otherwise the tip has
        // no extra panel.
        Func<Control> more = cards != null && cards.Any
            ? () =>
            {
                var box = VBox(4);
                CampCards.Session(box, cards);
                return box;
            }
            : null;
        return new CampTipText(GameText.Name(_run.Partner(j)).ToUpperInvariant(), text, null, RoleOf(j), more);
    }

    /// <summary>
    /// Builds the facility level tooltip. Level is 1 plus completed uses divided by the step size,
    /// capped at the max, and left is the uses still needed. For example, with Every 4, uses 6 and
    /// a max of 5, the level is 2 and 2 uses are left.
    /// </summary>
    CampTipText LevelTip(int fi)
    {
        var facility = _content.Rules.Facilities[fi];
        var levels = _content.Rules.FacilityLevels;
        var uses = _run.State.FacilityUses[fi];
        var level = Math.Min(levels.Max, 1 + uses / levels.Every);
        var left = levels.Every - uses % levels.Every;
        // An offered spot shows its own level value; otherwise the level computed from uses is
        // shown.
        var shown = fi < _rowSpots.Count && _rowSpots[fi].Offered ? _rowSpots[fi].Level : level;
        // The camp preview text takes priority, then the top-level text, then the count of uses
        // left.
        var text = _preview?.Camp == true
            ? GameText.Get("camp.row.level-tip-camp")
            : level >= levels.Max
                ? GameText.Get("camp.row.level-tip-top")
                : GameText.Format("camp.row.level-tip", new KeywordArgs().Set("left", left.ToString(CultureInfo.InvariantCulture), Tone.Plain));
        var title = GameText.Format("camp.row.level-tip-title", new KeywordArgs()
            .Set("facility", CareerShown.Shown(facility), Tone.Plain)
            .Set("level", shown.ToString(CultureInfo.InvariantCulture), Tone.Plain)).ToUpperInvariant();
        return new CampTipText(title, text, null, CareerTheme.StatColors[(int)facility.Stat], null);
    }

    /// <summary>
    /// Builds the race tooltip. With no open race it shows the first closed race and its gate, or
    /// the generic race title with the no-race text when nothing is closed.
    /// </summary>
    CampTipText RaceTip()
    {
        var race = RaceOption()?.Race;
        IReadOnlyList<ClosedRace> closed = _preview?.Closed ?? System.Array.Empty<ClosedRace>();
        if (race == null)
        {
            if (closed.Count > 0)
                return new CampTipText(CareerShown.Shown(closed[0].Race).ToUpperInvariant(),
                    GameText.Format("camp.row.race-tip-closed", new KeywordArgs().Set("need", closed[0].Gate.Text, Tone.Plain)),
                    null, new Color("f2b600"), null);
            return new CampTipText(GameText.Get("camp.row.race").ToUpperInvariant(), RaceNoneText(), null, new Color("f2b600"), null);
        }
        // The first line is the venue label when present, falling back to the course name.
        var lines = new List<string>
        {
            race.Venue?.Label ?? GameText.Name(race.Course),
            GameText.Format("camp.row.race-tip", new KeywordArgs()
                .Set("tier", CareerShown.Shown(race.Tier), Tone.Plain)
                .Set("favourite", race.Favourite.ToString(CultureInfo.InvariantCulture), Tone.Plain)),
        };
        // A goal race shows its requirement. A compulsory race that is not a goal shows the
        // first-race tip instead.
        if (race.Race.Goal)
            lines.Add(GameText.Format("camp.row.race-tip-goal", new KeywordArgs().Set("need", race.Race.NeedText, Tone.Plain)));
        else if (race.Race.Compulsory)
            lines.Add(GameText.Get("first.race.tip"));
        if (race.MoodRisk > 0)
            lines.Add(GameText.Format("camp.row.race-tip-mood", new KeywordArgs().Set("risk", race.MoodRisk.ToString(CultureInfo.InvariantCulture), Tone.Plain)));
        // The race is copied into a local so the card callback captures this race rather than the
        // variable.
        var watched = race;
        var title = CareerShown.Shown(race.Race).ToUpperInvariant();
        var text = string.Join("\n", lines);
        string foot = null;
        if (RacesToPick)
        {
            // The footer counts open and closed races together.
            var count = (_preview?.Races.Count() ?? 0) + closed.Count;
            foot = GameText.Format("camp.row.races", new KeywordArgs().Set("count", count.ToString(CultureInfo.InvariantCulture), Tone.Plain));
        }
        return new CampTipText(title, text, foot, new Color("f2b600"), () => RaceCard(watched));
    }

    /// <summary>
    /// Returns true when it consumed the demo-row flag, taking the following argument through next
    /// as the step list.
    /// </summary>
    bool ParseRowArg(string arg, Func<string> next)
    {
        if (arg == "--demo-row")
        {
            _demoRow = next();
            return true;
        }
        return false;
    }

    void StartRowDemo()
    {
        if (_demoRow == null)
            return;
        // Steps are comma-separated with empty entries dropped, so "hover:shop,,tap:shop" gives
        // two steps. _demoRow is cleared so the demo starts only once.
        var steps = _demoRow.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        _demoRow = null;
        _demoHold = true;
        DemoPointer();
        _pointer.Position = new Vector2(640, 420);
        DemoAfter(0.8, () => RowStep(steps, 0));
    }

    /// <summary>
    /// Runs step i, then schedules step i+1 through RowNext or a callback. After the last step,
    /// RowDemoDone runs after half a second.
    /// </summary>
    void RowStep(List<string> steps, int i)
    {
        if (i >= steps.Count)
        {
            DemoAfter(0.5, RowDemoDone);
            return;
        }
        // The step is split at the first colon only, so "tap:face:2" gives kind "tap" and argument
        // "face:2".
        var parts = steps[i].Split(':', 2);
        var kind = parts[0];
        var arg = parts.Length > 1 ? parts[1] : "";
        var pickedText = _rowPicked is { } picked ? $", picked {picked}" : "";
        GD.Print($"Row demo: {steps[i]} (turn {_run.State.Turn}{pickedText})");
        switch (kind)
        {
            case "shot":
                Shot(arg);
                RowNext(steps, i, 0.2);
                return;
            case "sleep":
                // Sleep takes its delay in seconds, parsed with the invariant culture so "1.5"
                // reads the same in every locale.
                RowNext(steps, i, double.Parse(arg, CultureInfo.InvariantCulture));
                return;
            case "quit":
                GetTree().Quit();
                return;
            // Wait does not call RowNext; RowWait continues the sequence while _demoWaiting blocks
            // key input in RowKey.
            case "wait":
                _demoWaiting = true;
                DemoAfter(0.5, () => RowWait(steps, i));
                return;
            case "seek":
                // Seek picks a turn predicate: tired, race day, or by default any training option
                // whose bond multiplier is above 100. The run is then saved and refreshed.
                Func<TurnPreview, bool> want = arg switch
                {
                    "tired" => p => CampRowModel.Tired(p),
                    "race" => p => CampRowModel.RaceDay(p),
                    _ => p => p.Options.Any(o => o.Action.Kind == ActionKind.Train && o.BondMultiplier > 100),
                };
                PlayDemoBot(want);
                CareerFiles.WriteSave(_slot, _run.Save());
                Refresh();
                RowNext(steps, i, 0.8);
                return;
            case "top":
                OpenFold(!_hudOpen);
                RowNext(steps, i, 0.6);
                return;
            case "key":
            case "pad":
                // Each key or pad step sends a press followed by a release, so the action fires
                // once.
                foreach (var down in new[] { true, false })
                    Input.ParseInputEvent(kind == "key" ? KeyEvent(arg, down) : PadEvent(arg, down));
                RowNext(steps, i, 0.6);
                return;
            case "hover":
            case "tap":
                // A missing or hidden target logs a line and moves on quickly instead of stopping
                // the demo.
                if (DemoTarget(arg) is not { } at)
                {
                    GD.Print("Row demo: no " + arg + " to " + kind);
                    RowNext(steps, i, 0.1);
                    return;
                }
                if (kind == "hover")
                {
                    PointTo(at, 0.5, () => RowHovered(steps, i));
                    return;
                }
                PointTo(at, 0.5, () => RowTapAt(steps, i, at));
                return;
            default:
                GD.Print("Row demo: unknown step " + steps[i]);
                RowNext(steps, i, 0.1);
                return;
        }
    }

    /// <summary>
    /// Maps a demo target name to a screen point, returning null when the control is hidden or
    /// absent. An optional number after a colon defaults to 0.
    /// </summary>
    Vector2? DemoTarget(string what)
    {
        Vector2 Mid(Control h) => h.GetGlobalRect().GetCenter();

        var parts = what.Split(':');
        var n = parts.Length > 1 && int.TryParse(parts[1], out var parsed) ? parsed : 0;
        switch (parts[0])
        {
            case "train":
                return Mid(_bigButton);
            case "big":
                return Mid(_bigButton);
            case "back":
                return _backButton.Visible ? Mid(_backButton) : null;
            case "rest":
                return _restTile.Visible ? Mid(_restTile) : null;
            case "picnic":
                return _picnicTile.Visible ? Mid(_picnicTile) : null;
            case "shop":
                return _shopTile.Visible ? Mid(_shopTile) : null;
            case "race":
                return RaceControl.Visible ? Mid(RaceControl) : null;
            case "center":
                return _centerTile.Visible ? Mid(_centerTile) : null;
            case "rainbow":
                var notice = CampRowModel.Notice(_rowSpots);
                if (notice == null)
                    return null;
                return SpotPoint(_spots[notice.Index]);
            case "face":
                if (n >= _spots.Count || _spots[n].FirstFace == null)
                    return null;
                SpotPoint(_spots[n]);
                // The face centre is shifted by the spot's offset from its home position, so the
                // point matches where the face sits at home.
                return Mid(_spots[n].FirstFace) + (_spots[n].Home - _spots[n].Position);
            case "badge":
            case "wildspot":
                var marked = _spots.FirstOrDefault(s => s.Badge != null);
                if (marked == null)
                    return null;
                var point = SpotPoint(marked);
                // Wildspot targets the marked spot itself, and badge targets the badge on that
                // spot.
                if (parts[0] != "badge")
                    return point;
                return Mid(marked.Badge) + (marked.Home - marked.Position);
            case "place":
                var place = _places.FirstOrDefault(p => PlaceIs(p, n)).Item1;
                if (place == null)
                    return null;
                return Mid(place);
            case "ground":
                return new Vector2(560, 400);
            default:
                // A plain number targets that spot index; anything else, including negative or
                // out-of-range numbers, gives null.
                if (!int.TryParse(parts[0], out var index) || index < 0 || index >= _spots.Count)
                    return null;
                return SpotPoint(_spots[index]);
        }
    }

    static InputEvent KeyEvent(string name, bool down)
    {
        var lower = name.ToLowerInvariant();
        Key key;
        switch (lower)
        {
            case "right":
                key = Key.Right;
                break;
            case "left":
                key = Key.Left;
                break;
            case "up":
                key = Key.Up;
                break;
            case "down":
                key = Key.Down;
                break;
            case "enter":
                key = Key.Enter;
                break;
            case "esc":
                key = Key.Escape;
                break;
            case "r":
                key = Key.R;
                break;
            case "p":
                key = Key.P;
                break;
            case "s":
                key = Key.S;
                break;
            default:
                // A single digit maps by offset from Key0, for example "7" to Key7. Any other name
                // gives Key.None.
                key = lower.Length == 1 && char.IsDigit(lower[0]) ? Key.Key0 + (lower[0] - '0') : Key.None;
                break;
        }
        // Keycode and PhysicalKeycode are both set, so checks on either field match.
        return new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = down };
    }

    static InputEvent PadEvent(string name, bool down)
    {
        JoyButton button;
        switch (name.ToLowerInvariant())
        {
            case "right":
                button = JoyButton.DpadRight;
                break;
            case "left":
                button = JoyButton.DpadLeft;
                break;
            case "up":
                button = JoyButton.DpadUp;
                break;
            case "down":
                button = JoyButton.DpadDown;
                break;
            case "a":
                button = JoyButton.A;
                break;
            case "b":
                button = JoyButton.B;
                break;
            case "start":
                button = JoyButton.Start;
                break;
            default:
                // Unknown button names produce JoyButton.Invalid instead of throwing.
                button = JoyButton.Invalid;
                break;
        }
        return new InputEventJoypadButton { ButtonIndex = button, Pressed = down };
    }
}
