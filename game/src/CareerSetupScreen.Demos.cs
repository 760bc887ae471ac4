/*
 * Drives the career setup screen from script arguments and from timed demo steps. ApplyScript
 * reads the argument fields once and applies natures, an ability, coach choices, a coach loan, a
 * lure and an egg. It then either opens one picker, box or hall and returns, or falls through to
 * set search, type, stat and selection on an opened racer or partner picker. Demo picks one script
 * by its flag and yields (time, action) pairs, and many later steps act on controls that earlier
 * steps opened. TapAt and TapSheetRow send synthetic mouse clicks through Godot's input path, so
 * the screen's real click handlers run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerSetupScreen : Control
{
    /// <summary>
    /// Each branch that opens a pick returns at once, so the lines below it run only when that
    /// branch does not match; the coach branches return before the lure and egg are loaded.
    /// </summary>
    private void ApplyScript()
    {
        // The phone screen opens on the asked tab; the old script buttons land on MORE.
        if (_phoneTabArg != null && Enum.TryParse(_phoneTabArg, true, out PhoneTab tab)) ShowPhoneTab(tab);
        else if (_goalsTab || _naturesTab || _looksTab || _abilitiesTab || _trainerTab)
            ShowPhoneTab(PhoneTab.More);
        if (_natureArg != null || _partnerNatureArgs.Count > 0)
        {
            // Slot 0 takes the racer's nature, and partner index k takes slot k + 1; Changed runs
            // once after all picks, and the shown growth is cleared before RefreshAll.
            if (_natureArg != null) PickNature(0, _natureArg, false);
            foreach (var (partner, arg) in _partnerNatureArgs) PickNature(partner + 1, arg, false);
            Changed();
            _shownGrowth = null;
            RefreshAll();
        }
        if (_abilityArg != null)
        {
            PickAbility(_abilityArg, false);
            RefreshAll();
        }
        // Coach picks come as hall places, one per slot ("3,,1"), or as "auto".
        if (_coachesArg != null && CoachesOn)
        {
            // Clearing first leaves unnamed slots empty. For "3,,1", part "3" puts hall place 3
            // (index 2) in slot 0, the empty part fails to parse and leaves slot 1 empty, and "1"
            // is used only if the array has a third slot.
            Array.Clear(_coaches);
            if (_coachesArg == "auto")
            {
                var hall = HallOfFame.Best(_collection!);
                var picked = CoachPicks.Auto(_content!, _pack, hall, _racer, CoachRacerEntry);
                // Automatic picks beyond the number of slots are dropped.
                for (int i = 0; i < Math.Min(picked.Count, _coaches.Length); i++)
                    _coaches[i] = picked[i];
            }
            else
            {
                var hall = HallOfFame.Best(_collection!);
                string[] parts = _coachesArg.Split(',');
                for (int i = 0; i < Math.Min(parts.Length, _coaches.Length); i++)
                {
                    // Places are 1-based, and a non-numeric or out-of-range place leaves that slot
                    // empty.
                    if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int place)
                        && place >= 1 && place <= hall.Count)
                        _coaches[i] = hall[place - 1];
                }
            }
            Changed();
            _shownGrades = null;
            RefreshAll();
        }
        // A coach borrow by code gets a canned reply for the demos.
        if (_coachFriendArg != null && CoachesOn)
        {
            string[] parts = _coachFriendArg.Split(':');
            // The argument must be "owner:place"; any other count of colon-separated parts is
            // ignored.
            if (parts.Length == 2)
            {
                string owner = parts[0], place = parts[1];
                if (int.TryParse(place, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p)
                    && p >= 1 && p <= HallOfFame.Best(_collection!).Count)
                {
                    var entry = HallOfFame.Best(_collection!)[p - 1];
                    if (CoachPicks.Lessons(_content!, entry, _pack) is { } lessons)
                    {
                        var lent = CoachLoans.Lent(_content!, _pack, entry, lessons);
                        // The stored function answers any typed code with the same reply, carrying
                        // the wired loan and the owner from the argument.
                        _coachDemo = code => new CoachLoanReply(7, code, owner, CoachLoans.Wire(lent));
                        // Without a scripted borrow picker, the loan goes straight into the second
                        // slot and that slot's own coach is cleared; with one, the picker below
                        // plays the loan out.
                        if (_pickArg?.StartsWith("coach-borrow", StringComparison.Ordinal) != true)
                        {
                            _friendCoach = new CoachBorrowed(1, CoachLoans.Take(lent, 7, owner));
                            _coaches[1] = null;
                            Changed();
                            _shownGrades = null;
                            RefreshAll();
                        }
                    }
                }
            }
        }
        if (_pickArg?.StartsWith("coach-borrow", StringComparison.Ordinal) == true)
        {
            string[] parts = _pickArg.Split(':');
            // "coach-borrow:2" gives slot index 1, and a missing or unparsable number also gives
            // 1; the clamp keeps the index at 0 or 1.
            int slot = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n - 1 : 1;
            OpenCoachBorrow(Math.Clamp(slot, 0, 1));
            var borrow = _coachBorrow;
            if (borrow != null && _coachDemo != null)
            {
                // The timer also runs while the tree is paused; after 0.8 s it types a code and
                // presses Borrow, but only if the borrow panel and both its controls still exist.
                GetTree().CreateTimer(0.8, processAlways: true).Timeout += () =>
                {
                    if (!GodotObject.IsInstanceValid(borrow) || borrow.CodeField is not { } field
                        || borrow.BorrowButton is not { } button) return;
                    field.Text = "CO-7K2Q";
                    button.EmitSignal(BaseButton.SignalName.Pressed);
                };
            }
            return;
        }
        // Every "coach-borrow" argument also starts with "coach", so this check works only because
        // the borrow branch above has already returned.
        if (_pickArg?.StartsWith("coach", StringComparison.Ordinal) == true)
        {
            string[] parts = _pickArg.Split(':');
            // Here a missing number defaults to the first slot, not the second.
            int slot = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n - 1 : 0;
            OpenCoachPicker(Math.Clamp(slot, 0, 1));
            if (_coachPicker != null && _selectArg != null
                && int.TryParse(_selectArg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int place))
                _coachPicker.HighlightPlace(place);
            return;
        }
        // A featured card's Lure button runs here with the lure loaded, so the headshots
        // behind the screen match the pick before the first frame of the next screen draws.
        // Only when a lure was due: Feature removes the card, so a stale demo run finds it gone.
        if (_lureArg != null
            && CareerNotices.Offer(_content!, _collection).Any(f => f.Species == _lureArg))
        {
            // A lure loads only when the collection is absent or still has lures, and the UI is
            // rebuilt so the headshots show it.
            if (_collection == null || _collection.Lures > 0)
            {
                _lure = _lureArg;
                BuildUi();
                RefreshAll();
            }
        }
        if (_pickArg == "lure")
        {
            OpenLures();
            return;
        }
        // Loading the egg here, before RefreshAll, lets an egg pick switch the racer's
        // card back to portrait sprites before the first frame draws.
        if (_eggArg != null && _collection != null)
        {
            // The list is reversed, so place 1 is the last carriable entry; "none" sets the egg to
            // 0, and a bad or out-of-range place sets it to null.
            var eggs = _collection.Carriable(_pack).Reverse().ToList();
            _egg = _eggArg == "none" ? 0
                : int.TryParse(_eggArg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int spot)
                  && spot >= 1 && spot <= eggs.Count ? eggs[spot - 1].Id : null;
            BuildUi();
            RefreshAll();
        }
        if (_pickArg == "eggs")
        {
            OpenEggBox();
            return;
        }
        if (_pickArg == "bag")
        {
            OpenTrainerBag();
            return;
        }
        if (_pickArg == "hall")
        {
            OpenHall();
            // Page turns defer past the pages' own layout.
            if (_hall != null && _selectArg != null
                && int.TryParse(_selectArg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int page))
            {
                // The hall is captured in a local, so the deferred call checks the same hall is
                // still in the tree before turning the page.
                var hall = _hall;
                Callable.From(() => { if (hall.IsInsideTree()) hall.OpenPage(page); }).CallDeferred();
            }
            return;
        }
        if (_pickArg != null)
        {
            string[] parts = _pickArg.Split(':');
            // "racer:2" opens the racer picker for slot 1; without a number the slot is
            // _deck.Count, one past the last card. Any first part other than "racer" opens the
            // partner picker.
            int slot = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) - 1 : _deck.Count;
            OpenPicker(parts[0] == "racer" ? Mode.Racer : Mode.Partner, slot);
        }
        // If no picker was opened, the mode is still Deck and the filter arguments are ignored.
        if (_mode == Mode.Deck) return;
        if (_searchArg != null)
        {
            _text = _searchArg;
            _search.Text = _searchArg;
        }
        if (_typeArg != null) _type = _typeArg;
        if (_statArg != null && Enum.TryParse(_statArg, true, out Stat stat)) _stat = stat;
        // Search, type and stat are set before the refresh, so the selection test below sees the
        // filtered list.
        RefreshPicker();
        // The selection applies only when its key is among the entries the grid shows after
        // filtering.
        if (_selectArg != null && _grid.Shown.Any(s => s.Key == _selectArg))
        {
            _highlight = _selectArg;
            _grid.Select(_selectArg);
            RefreshPreview();
        }
        if (_filtersArg) ShowDrawer(true);
    }

    /// <summary>Scripted steps for the drivers.</summary>
    private IEnumerable<(double Go, Action Then)> Demo()
    {
        // The demo flags are checked in this order, and the first one set picks the script.
        if (_demoCards)
        {
            foreach (var step in DemoCards()) yield return step;
        }
        else if (_demoCoaches)
        {
            foreach (var step in DemoCoaches()) yield return step;
        }
        else if (_demoEggs)
        {
            foreach (var step in DemoEggs()) yield return step;
        }
        else if (_demoFriend)
        {
            foreach (var step in DemoFriend()) yield return step;
        }
        else
        {
            // The default script opens the picker at 2.0 s and types four letters 0.3 s apart from
            // 2.8 s, leaving t at 4.0. It then chooses at 5.4 s, bonds at 6.8 s and 7.3 s, and
            // starts the career at 8.8 s.
            yield return (2.0, () => OpenPicker(Mode.Partner, _deck.Count));
            double t = 2.8;
            foreach (char c in "gard")
            {
                yield return (t, () =>
                {
                    // Each letter is added to the field and also copied into _text by hand before
                    // the picker refreshes.
                    _search.Text += c;
                    _search.CaretColumn = _search.Text.Length;
                    _text = _search.Text;
                    RefreshPicker();
                });
                t += 0.30;
            }
            yield return (t + 1.4, ChooseHighlight);
            // The index is read when the step runs, so both bonds go to whichever card is last at
            // that moment.
            yield return (t + 2.8, () => Bond(_deck.Count - 1, 1));
            yield return (t + 3.3, () => Bond(_deck.Count - 1, 1));
            yield return (t + 4.8, StartCareer);
        }
    }

    /// <summary>Script demo: the card look, on its own. It picks two partners by search,
    /// opening a sheet row's tip for each, then closes the game.</summary>
    private IEnumerable<(double Go, Action Then)> DemoCards()
    {
        // For "rapid": the picker opens at 1.6 s and letters go at 2.4 s to 3.4 s, leaving t at
        // 3.65. The row is tapped at 5.25 s, tips close at 7.85 s and the choice is made at 9.05
        // s, and the next search opens at 10.85 s.
        double t = 1.6;
        foreach (var (search, row) in new[] { ("rapid", 4), ("pidg", 4) })
        {
            double open = t;
            yield return (open, () => OpenPicker(Mode.Partner, _deck.Count));
            t = open + 0.8;
            foreach (char c in search)
            {
                yield return (t, () =>
                {
                    _search.Text += c;
                    _search.CaretColumn = _search.Text.Length;
                    _text = _search.Text;
                    RefreshPicker();
                });
                t += 0.25;
            }
            int shot = row;
            yield return (t + 1.6, () => TapSheetRow(shot));
            yield return (t + 4.2, CloseTips);
            yield return (t + 5.4, ChooseHighlight);
            t += 7.2;
        }
        yield return (t + 2.6, () => GetTree().Quit(0));
    }

    /// <summary>Demo: the tapping finger fills each coach slot with the automatic pick
    /// through the coach picker, then opens an aptitude tile's tip and closes the game.</summary>
    private IEnumerable<(double Go, Action Then)> DemoCoaches()
    {
        var finger = new CareerFinger { ZIndex = 100 };
        // The finger is added as the first step; with coaches off the script ends there and the
        // game does not quit.
        yield return (0.05, () => AddChild(finger));
        if (!CoachesOn) yield break;
        var best = HallOfFame.Best(_collection!);
        var picks = CoachPicks.Auto(_content!, _pack, best, _racer, CoachRacerEntry);
        double t = 1.6;
        for (int slot = 0; slot < picks.Count; slot++)
        {
            int sl = slot;
            // The hall place is 1-based and found by matching keys against the best list.
            int place = best.ToList().FindIndex(h => h.Key == picks[sl].Key) + 1;
            // Each slot takes a 6.6 s cycle: tap the slot, tap the picked hall row, then tap
            // Choose. Controls are looked up when each step runs, so the picker opened by the
            // earlier tap is found.
            yield return (t, () => Point(finger, sl < _coachSlots.Count ? _coachSlots[sl] : null));
            yield return (t + 0.45, () => TapAt(finger, sl < _coachSlots.Count ? _coachSlots[sl] : null));
            yield return (t + 1.7, () => Point(finger, _coachPicker?.RowAt(place)));
            yield return (t + 2.15, () => TapAt(finger, _coachPicker?.RowAt(place)));
            yield return (t + 4.4, () => Point(finger, _coachPicker?.ChooseButton));
            yield return (t + 4.85, () => TapAt(finger, _coachPicker?.ChooseButton));
            t += 6.6;
        }
        // The first aptitude tile with a tooltip is clicked through the game's own mouse path,
        // then its popups are closed.
        yield return (t, () => Point(finger, _aptTiles.Values.FirstOrDefault(c => !string.IsNullOrEmpty(c.TooltipText))));
        yield return (t + 0.45, () => TapAt(finger, _aptTiles.Values.FirstOrDefault(c => !string.IsNullOrEmpty(c.TooltipText))));
        yield return (t + 3.6, () =>
        {
            // Only popups that are direct children of the tiles are hidden.
            foreach (var tile in _aptTiles.Values)
                foreach (var popup in tile.GetChildren(false).OfType<PopupPanel>())
                    popup.Hide();
            finger.Visible = false;
        });
        yield return (t + 4.6, () => GetTree().Quit(0));
    }

    private static void Point(CareerFinger finger, Control c)
    {
        // Null or freed controls are skipped, and the finger moves to the control's centre in
        // global coordinates.
        if (c == null || !GodotObject.IsInstanceValid(c)) return;
        finger.Move(c.GetGlobalRect().GetCenter());
    }

    /// <summary>Script demo: a friend's partner loan arrives by a typed code, answered
    /// by one canned reply so no network is needed.</summary>
    private IEnumerable<(double Go, Action Then)> DemoFriend()
    {
        var finger = new CareerFinger { ZIndex = 100 };
        // The finger is added as soon as the steps are first enumerated, not as a timed step.
        AddChild(finger);
        // Lends Pikachu when it is neither owned nor the racer, else the first such racer species.
        string lent = TorsaTec.Career.CareerSetup.Racers(_pack).Select(s => s.Key)
            .FirstOrDefault(k => k == "pikachu" && _collection?.Owns(k) != true && k != _racer)
            ?? TorsaTec.Career.CareerSetup.Racers(_pack).First(s => _collection?.Owns(s.Key) != true && s.Key != _racer).Key;
        const string code = "PA-7K2Q";
        double t = 1.4;
        yield return (t, () => Point(finger, _friendButton));
        // The reply function is assigned during enumeration, between yielding the point step and
        // the tap step on the friend button.
        _friendDemo = c => new PartnerLoanReply(7, c, "Misty", lent, 9, 4, null, false);
        yield return (t + 0.45, () => TapAt(finger, _friendButton));
        t += 1.6;
        yield return (t, () => Point(finger, _friendPanel?.CodeField));
        t += 0.6;
        // Seven characters go in 0.18 s apart from 3.6 s, leaving t at 4.86. Borrow is tapped at
        // 5.71 s, Done at 8.51 s, the borrowed card is pointed at from 9.46 s, and the game quits
        // at 12.46 s.
        foreach (char ch in code)
        {
            yield return (t, () =>
            {
                var field = _friendPanel?.CodeField;
                if (field == null) return;
                field.Text += ch;
                field.CaretColumn = field.Text.Length;
            });
            t += 0.18;
        }
        yield return (t + 0.4, () => Point(finger, _friendPanel?.BorrowButton));
        yield return (t + 0.85, () => TapAt(finger, _friendPanel?.BorrowButton));
        t += 3.2;
        yield return (t, () => Point(finger, _friendPanel?.DoneButton));
        yield return (t + 0.45, () => TapAt(finger, _friendPanel?.DoneButton));
        // When no borrowed card is found, the index -1 is raised to 0 and the first card is shown.
        yield return (t + 1.4, () => Point(finger, _cards.Count > 0 ? _cards[Math.Max(0, FriendSlotAt())] : null));
        yield return (t + 4.4, () => GetTree().Quit(0));
    }

    /// <summary>
    /// Returns the index of the first deck entry that FriendSlot.Borrowed accepts, or -1 when there
    /// is none.
    /// </summary>
    private int FriendSlotAt() => _deck.FindIndex(c => FriendSlot.Borrowed(c));

    private void TapAt(CareerFinger finger, Control c)
    {
        if (c == null || !GodotObject.IsInstanceValid(c)) return;
        var at = c.GetGlobalRect().GetCenter();
        // The finger is drawn pressed before the press and release are pushed to the viewport, and
        // the left button mask is set only on the press.
        finger.Press(at, true);
        // A synthetic left click through the game's own input path.
        foreach (bool down in new[] { true, false })
        {
            var ev = new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = MouseButton.Left, Pressed = down, ButtonMask = down ? MouseButtonMask.Left : 0 };
            GetViewport().PushInput(ev, true);
        }
        // After 0.15 s the finger is drawn released again, but only if it still exists.
        GetTree().CreateTimer(0.15, processAlways: true).Timeout += () => { if (GodotObject.IsInstanceValid(finger)) finger.Press(at, false); };
    }

    /// <summary>Script demo: warps the mouse onto the sheet's Nth row and clicks it
    /// through the input path, so the row's tip can open.</summary>
    private void TapSheetRow(int n)
    {
        if (_sheet == null || !GodotObject.IsInstanceValid(_sheet) || _sheet.Rows.Count == 0) return;
        // The row index is clamped, so out-of-range numbers tap the first or last row.
        var at = _sheet.Rows[Math.Clamp(n, 0, _sheet.Rows.Count - 1)].GetGlobalRect().GetCenter();
        // The mouse is warped and moved onto the row before the click, so hover state is in place
        // when the press arrives.
        GetViewport().WarpMouse(at);
        // One motion event through the input path.
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        // A press and a release on the row through the input path.
        foreach (bool down in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton
            {
                Position = at,
                GlobalPosition = at,
                ButtonIndex = MouseButton.Left,
                Pressed = down
            });
    }

    private void CloseTips()
    {
        if (_sheet == null || !GodotObject.IsInstanceValid(_sheet)) return;
        // Only popups that are direct children of the sheet rows are hidden.
        foreach (var row in _sheet.Rows)
            foreach (var tip in row.GetChildren(false).OfType<PopupPanel>())
                tip.Hide();
    }

}
