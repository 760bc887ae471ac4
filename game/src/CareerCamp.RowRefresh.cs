/*
 * Lays invisible tap hotspots over the camp art and repaints the training row, dock tiles, big
 * centre button and rainbow sky from the run's live state. RefreshRowIn rebuilds _rowSpots and
 * _rowOrder, binds each spot, shows or hides the ground hotspots, then calls RefreshDock (which
 * calls LayoutDock and RefreshBig), RefreshSky and MarkRow (which calls PeekRow and RefreshBig).
 * Shared fields (_rowPicked, _rowHot, _rowCursor, _trainView) decide what gets highlighted and
 * what BigTap acts on. Choice values at or below 4 are treated as spot indices, and higher values
 * as dock tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;
using TorsaTec.Career;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
    /// <summary>
    /// The tap targets over the art, directly over what you tap. Each trail spans its sign and
    /// slots; the rest are custom hotspots.
    /// </summary>
    void BuildPlaces()
    {
        // One screen span around a camp point.
        Rect2 Around(Vector2 camp, float half, float up, float down)
        {
            // Centres the rect horizontally on the point and stretches it up and down separately;
            // for half 70, up 54, down 24 at screen (100,200), the result is at (30,146) with size
            // 140x78.
            var g = CampLayout.ToScreen(camp);
            return new(g.X - half, g.Y - up, half * 2, up + down);
        }

        var facilities = _content.Rules.Facilities;
        // Facility index i becomes the choice value, so trail order must match facility order; the
        // loop stops at whichever list is shorter.
        for (int i = 0; i < facilities.Length && i < CampLayout.Trails.Length; i++)
        {
            var t = CampLayout.Trails[i];
            // Starts as a zero-size rect at the sign and grows to cover at most four slots; the
            // padding then adds 26 left, 76 top, 26 right and 14 bottom.
            var span = new Rect2(CampLayout.ToScreen(t.Sign), Vector2.Zero);
            foreach (var slot in t.Slots.Take(4)) span = span.Expand(CampLayout.ToScreen(slot));
            Place(span.GrowIndividual(26, 76, 26, 14), (CampRowChoice)i);
        }
        Place(Around(CampLayout.Tent, 70, 54, 24), CampRowChoice.Rest);
        Place(Around(CampLayout.Board, 64, 128, 12), CampRowChoice.Race);
        Place(Around(new Vector2(398, 70), 62, 76, 34), CampRowChoice.Shop);
        Place(Around(new Vector2(552, 134), 38, 74, 14), CampRowChoice.Center);
        Place(Around(CampLayout.Table, 70, 70, 40), CampRowChoice.Picnic);
    }

    void Place(Rect2 r, CampRowChoice choice)
    {
        // Cut off above the ribbon so no target reaches into the dock.
        float top = _geo.Ribbon.Position.Y - 4;
        // Pulls the bottom up to the cutoff, but the height never drops below 24: with the cutoff
        // at 500 and the rect at y 480, the height becomes 24 and the target still ends at 504.
        if (r.End.Y > top) r = new Rect2(r.Position, r.Size.X, Math.Max(24, top - r.Position.Y));
        var hit = new Control
        {
            Position = r.Position, Size = r.Size,
            MouseFilter = MouseFilterEnum.Stop,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        // Both the press and the release of the left button are accepted, so neither falls through
        // to controls beneath; only the release triggers the tap, and other input passes on.
        hit.GuiInput += e =>
        {
            if (e is not InputEventMouseButton b || b.ButtonIndex != MouseButton.Left)
                return;
            hit.AcceptEvent();
            if (!b.Pressed)
                RowTap(choice, true);
        };
        hit.MouseEntered += () => RowHover(choice);
        hit.MouseExited += () => RowHover(null);
        _hud.AddChild(hit);
        // As the first child it is drawn first, and any later hud control over the same area gets
        // the input first.
        _hud.MoveChild(hit, 0);      // under the rest of the hud
        // Kept so RefreshRowIn can show or hide each target by its choice.
        _places.Add((hit, choice));
    }

    /// <summary>
    /// Paints the row: the spots, which grounds are tappable, the wild sign, the SP readout and
    /// the dock. Built from live data every time, so nothing goes stale.
    /// </summary>
    void RefreshRow() => this.Floored(() =>
    {
        // The lambda returns 0 only because Floored takes a delegate that returns a value.
        RefreshRowIn();
        return 0;
    });

    void RefreshRowIn()
    {
        // Stops any talk tween and resets position and tint, so an interrupted step-off animation
        // cannot leave the row offset or faded.
        _talkTween?.Kill();
        _talkAway = false;
        _row.Position = Vector2.Zero;            // leave no step-off half done
        _row.Modulate = Colors.White;
        _row.Visible = !_run.IsOver;
        // Rebuilt from _run and _preview on every call; the pick and hover are cleared below, so a
        // refresh always drops any selection.
        _rowSpots = CampRowModel.Spots(_run, _preview);
        bool shown = ShopShown;
        _rowOrder = CampRowModel.Order(_rowSpots, _preview, shown);
        _rowPicked = _rowHot = null;
        // A fresh turn opens on the default view unless training comes first this turn.
        if (_viewTurn != _run.State.Turn)
        {
            _viewTurn = _run.State.Turn;
            // Runs only when the turn number changes, so later refreshes in the same turn keep
            // whichever view the player switched to.
            _trainView = CampRowModel.TrainingFirst(_preview, _trainSticky) && !_run.IsOver;
        }
        // With no offered spot, training view is forced off, even on a fresh turn.
        if (!_rowSpots.Any(s => s.Offered)) _trainView = false;
        _rowCursor = _trainView ? CampRowModel.Start(_rowOrder, _rowSpots, _run.Choices) : DockMain;

        // Shared per-turn values the spot binding keeps pulling.
        bool phone = CareerTheme.Phone;
        var bond = _content.Partners.Bond;
        // Divided by 100, so Mark's result is read as a percentage and matches the fractional Bond
        // set on each face.
        float marker = CampRowModel.Mark(bond) / 100f;
        var fc = _content.Rules.Facilities;
        int cap = _content.Rules.FacilityLevels.Max;
        // Points are computed for every spot; the single index returned by Most gets the marker,
        // and only if that spot is offered.
        int? most = CampRowModel.Most(Enumerable.Range(0, _rowSpots.Count)
            .Select(i => CampRowModel.Points(_run, _preview, i)).ToList());

        // Bounded by both counts; spot controls beyond the model count keep whatever they were
        // last bound with.
        for (int i = 0; i < _spots.Count && i < _rowSpots.Count; i++)
        {
            var s = _rowSpots[i];
            var spot = _spots[i];
            // The for-loop variable is shared across iterations, so this copy gives the tip lambda
            // this spot's index instead of the final one.
            int index = i;
            var faces = new List<Control>();
            foreach (var f in s.Faces)
            {
                int w = f.Index;
                var specialty = _run.PartnerSpecialty(w);
                var face = new CampRowFace
                {
                    Portrait = CareerArt.Portrait(_run.Partner(w)),
                    Frame = CareerTheme.StatColors[(int)specialty.Stat],
                    Bond = (float)f.Bond / bond.Max, Mark = marker,
                    BondFill = CareerTheme.BondColor(f.Bond, bond.BondTrainingAt, bond.Max),
                    Rainbow = f.Rainbow && s.Offered, Hint = f.Hint && s.Offered,
                    Face = spot.Face,
                };
                // Recomputed with the same rule as the face's Hint, so the tip and the face agree.
                bool hint = f.Hint && s.Offered;
                CampTip.Attach(face, () => FaceTip(w, index, hint));
                faces.Add(face);
            }
            Control wild = null;
            if (s.Wild is WildSpot ws)
            {
                var badge = new CampWildBadge
                {
                    Ball = CareerWildLook.BallKey(ws.Chase?.Ball), Tier = CareerWildLook.Tier(ws.Rarity, ws.Shiny),
                    Text = s.Catch is int cc ? GameText.Format("camp.row.catch", new KeywordArgs().Set("chance", cc.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain)) : "",
                    FontSize = phone ? 20 : 13,
                };
                var wildSpot = ws;
                CampTip.Attach(badge, () => CampExplain.Wild(_run, wildSpot));
                wild = badge;
            }
            string gain = s.Offered ? CareerTheme.Signed(s.Energy) : null;
            string fail = s.Offered && s.Fail > 0 ? GameText.Format("camp.row.fail", new KeywordArgs().Set("fail", s.Fail.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain)) : null;
            // An offered spot reports its own level; otherwise the place's level is looked up from
            // the run.
            int level = s.Offered ? s.Level : GuideFacts.PlaceLevelOf(_run, i);
            // Energy gain is coloured good when non-negative and muted otherwise; the multiplier
            // text is passed only for offered rainbow spots.
            spot.Bind(CareerShown.Shown(fc[i]).ToUpperInvariant(),
                level, cap, faces, gain, s.Energy >= 0 ? CareerTheme.GoodText : CareerTheme.Muted,
                fail, GameText.Get("camp.row.not-today").ToUpperInvariant(),
                s.Offered && s.Rainbow ? CampRowModel.Times(s.Multiplier) : null, wild);
            int failValue = s.Fail;
            // Answers the fail-chance keyword with the value, toned good when the fail tone is
            // fine and bad otherwise; every other keyword goes to RowWords.
            spot.FailLink.Context = new KeywordContext(id => id == "fail-chance"
                ? new KeywordArgs().Set("value", failValue.ToString(System.Globalization.CultureInfo.InvariantCulture), CampRowModel.Tone(failValue) == FailTone.Fine ? Tone.Good : Tone.Bad)
                : RowWords(id));
            spot.Rainbow = s.Offered && s.Rainbow;
            spot.ShowMost(s.Offered && most == i);
            spot.Shown = _trainView;
        }

        _shopTag.Visible = false;
        foreach (var (button, choice) in _places)
        {
            // Hidden once the run is over; the shop ground also needs the shop shown, and the
            // center and race grounds need their choice in the row order.
            button.Visible = !_run.IsOver
                && (choice != CampRowChoice.Shop || shown)
                && (choice != CampRowChoice.Center || _rowOrder.Contains(CampRowChoice.Center))
                && (choice != CampRowChoice.Race || _rowOrder.Contains(CampRowChoice.Race));
            // Moved back to index 0 on every refresh, so hud controls added after Place still sit
            // above the grounds.
            _hud.MoveChild(button, 0);      // the grounds stay underneath everything
        }
        // The wild sign's hit target is wired once; the meta marks it as done.
        if (_wildHit is { } wh && !wh.HasMeta("camp_row"))
        {
            wh.SetMeta("camp_row", true);
            wh.MouseDefaultCursorShape = CursorShape.PointingHand;
            wh.GuiInput += e =>
            {
                if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left && !b.Pressed
                    && _preview?.Wild is { } ww)
                {
                    // Maps the wild's facility key to its index in the facility list; an unknown
                    // key gives -1 and the tap is ignored.
                    int k = Array.FindIndex(_content.Rules.Facilities, f => f.Key == ww.Facility);
                    if (k >= 0) RowTap((CampRowChoice)k, true);
                }
            };
        }
        _spValue.Text = _run.State.SkillPoints.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Clears the SP gain readout; PeekRow sets it again when a choice is peeked or picked.
        _spGain.Show(0, false);
        RefreshDock(false);
        RefreshSky();
        MarkRow();
    }

    /// <summary>
    /// The dock's tiles: race (or a small train tile on race day), rest, picnic, shop and center,
    /// with a back button in the training view.
    /// </summary>
    void RefreshDock(bool pop)
    {
        void Show(CampRoundButton b, bool on, double delay)
        {
            // Plays the appear animation only when pop is requested and the tile goes from hidden
            // to shown; the delays stagger the tiles.
            if (on && pop && !b.Visible) b.Appear(delay);
            b.Visible = on;
        }
        bool normal = !_trainView && !_run.IsOver;
        bool race = RaceDay;
        var rc = RaceOption();
        var closed = _preview?.Closed ?? [];

        // On race day the small train tile takes the race tile's place; the two never show
        // together.
        Show(_raceTile, normal && !race, 0.09);
        Show(_trainSmall, normal && race, 0.09);
        Show(_restTile, normal, 0.06);
        Show(_picnicTile, normal, 0.03);
        Show(_shopTile, normal && ShopShown, 0);
        Show(_centerTile, normal && _rowOrder.Contains(CampRowChoice.Center), 0.12);
        Show(_backButton, _trainView && !_run.IsOver, 0);

        // The race tile is enabled when a race option exists or any closed entries are listed;
        // with no preview, closed is empty.
        _raceTile.On = rc != null || closed.Count > 0;
        _restTile.On = Offered(CareerAction.Rest);
        _picnicTile.On = Offered(CareerAction.Picnic);
        _shopTile.On = ShopShown;
        // The dot shows only while something is buyable and no policy is set.
        _shopTile.Dot = !_run.IsOver && Buyable > 0 && _policy == null;
        _centerTile.On = _rowOrder.Contains(CampRowChoice.Center);
        LayoutDock();
        RefreshBig();
    }

    /// <summary>The centre button: the big one wears whatever the row offers today.</summary>
    void RefreshBig()
    {
        string Word(string key) => GameText.Get(key).ToUpperInvariant();
        var b = _bigButton;
        b.On = !_run.IsOver;
        b.Sub = "";
        // Branch order sets priority: a picked spot, then rest, picnic and center picks, then
        // training view, then race day; the default train face is enabled only if some spot is
        // offered.
        if (_rowPicked is { } pk && (int)pk <= 4 && (int)pk < _rowSpots.Count)
        { b.Icon = CampIcon.None; b.Word = Word("camp.dock.train"); b.Sub = _rowSpots[(int)pk].Name; }
        else if (_rowPicked == CampRowChoice.Rest) { b.Icon = CampIcon.Rest; b.Word = Word("camp.row.rest"); }
        else if (_rowPicked == CampRowChoice.Picnic) { b.Icon = CampIcon.Picnic; b.Word = Word("camp.row.picnic"); }
        else if (_rowPicked == CampRowChoice.Center) { b.Icon = CampIcon.Center; b.Word = Word("camp.dock.center"); }
        else if (_trainView) { b.Icon = CampIcon.None; b.Word = Word("camp.dock.train"); }
        else if (RaceDay && RaceOption()?.Race is { } dr)
        { b.Icon = CampIcon.Races; b.Word = Word("camp.dock.race"); b.Sub = RacesToPick ? "" : CareerShown.Shown(dr.Race); }
        else { b.Icon = CampIcon.Train; b.Word = Word("camp.dock.train"); b.On = !_run.IsOver && _rowSpots.Any(s => s.Offered); }
        // The rainbow ring shows only in the default view, off race day, with nothing picked and a
        // spot for Notice to report.
        b.RainbowRing = !_trainView && !RaceDay && _rowPicked == null && CampRowModel.Notice(_rowSpots) != null;
    }

    /// <summary>The gold sky: one arch over each rainbow spot's mons, and a ring under each rainbow mon.</summary>
    void RefreshSky()
    {
        _sky.Clear();
        if (_preview == null || _run.IsOver) return;
        foreach (var s in _rowSpots)
        {
            if (!s.Offered || !s.Rainbow) continue;
            // Faces whose index has no partner control are skipped.
            var faces = s.Faces.Where(f => f.Index < _partners.Count)
                .Select(f => (f, m: _partners[f.Index])).ToList();
            if (faces.Count == 0) continue;
            float left = faces.Min(m => m.m.Position.X), right = faces.Max(m => m.m.Position.X);
            // Top takes the largest Y, the lowest mon on screen, and spot takes the tallest mon.
            float top = faces.Max(m => m.m.Position.Y), spot = faces.Max(m => m.m.Height);
            // Example: mons from x 100 to 260 give 80+42=122, and height 60 gives 90/0.86≈104.7,
            // so the radius is 122, inside the 64–130 clamp.
            float radius = Mathf.Clamp(Mathf.Max((right - left) / 2 + 42, (spot + 30) / 0.86f), 64, 130);
            // Centred on the rounded midpoint, 6 px below top, and flagged when this spot is the
            // picked one.
            _sky.Arcs.Add(new CampRainbowSky.Arc(new(Mathf.Round((left + right) / 2), top + 6), radius,
                _rowPicked == (CampRowChoice)s.Index));
            // One ring, 4 px below the mon, for each face with its own rainbow flag.
            foreach (var (_, m) in faces.Where(f => f.f.Rainbow)) _sky.Rings.Add(m.Position + new Vector2(0, 4));
        }
        _sky.QueueRedraw();
    }

    /// <summary>Marks the picked, cursor and hovered spot and tile, then refreshes the peek and the big button.</summary>
    void MarkRow()
    {
        for (int i = 0; i < _spots.Count; i++)
        {
            var c = (CampRowChoice)i;
            _spots[i].Picked = _rowPicked == c;
            // The cursor mark shows only under keyboard input while the row is live.
            _spots[i].Cursor = _rowKeys && _rowCursor == c && RowLive;
            _spots[i].Hot = _rowHot == c;
        }
        // Before the dock buttons exist, only the spots are marked.
        if (_bigButton == null) return;
        foreach (var (b, c) in Tiles())
        {
            // The big button never shows as picked, since it already displays the pick.
            b.Picked = _rowPicked == c && b != _bigButton;
            b.Cursor = _rowKeys && _rowCursor == c && RowLive;
            b.Hot = _rowHot == c;
        }
        PeekRow();
        RefreshBig();
    }

    /// <summary>Shows the gains and SP of whichever choice is peeked, or else picked.</summary>
    void PeekRow()
    {
        // While the row is live in training view, only spots can be peeked.
        bool spotOnly = _trainView && RowLive;
        var c = CampRowModel.Peek(spotOnly, _rowHot, _rowKeys ? _rowCursor : null, _rowSpots);
        // An unchanged peek returns early and skips redrawing the gains.
        if (c == _rowPeek) return;
        _rowPeek = c;
        // Falls back to the picked choice when nothing is peeked; no match in the preview options
        // yields null gains and 0 SP.
        var action = (c ?? _rowPicked) is { } shownChoice ? CampRowModel.ActionOf(shownChoice, _rowSpots) : null;
        var opt = action == null ? null : _preview?.Options.FirstOrDefault(x => x.Action == action.Option);
        ShowGains(opt);
        _spGain.Show(opt?.SkillPoints ?? 0, false);
    }

    IEnumerable<(CampRoundButton Button, CampRowChoice Choice)> Tiles()
    {
        // On race day the first slot is the small train tile bound to Train; otherwise it is the
        // race tile bound to Race.
        yield return (RaceDay ? _trainSmall : _raceTile, RaceDay ? CampRowChoice.Train : CampRowChoice.Race);
        yield return (_restTile, CampRowChoice.Rest);
        yield return (_picnicTile, CampRowChoice.Picnic);
        yield return (_shopTile, CampRowChoice.Shop);
        yield return (_centerTile, CampRowChoice.Center);
        yield return (_bigButton, DockMain);
    }

    /// <summary>
    /// Spot choices map to spot controls, or null past the spot count; other choices are looked up
    /// among the tiles.
    /// </summary>
    Control RowControl(CampRowChoice c) => (int)c <= 4
        ? (_spots.Count > (int)c ? _spots[(int)c] : null)
        : Tiles().Where(t => t.Choice == c).Select(t => t.Button).FirstOrDefault();

    IReadOnlyList<CampRowChoice> WalkOrder()
    {
        // Training view walks the spots in row order; otherwise visible, enabled tiles go left to
        // right by X, and the big button comes last if it is on.
        if (_trainView) return _rowOrder.Where(c => (int)c <= 4).ToList();
        var list = new List<CampRowChoice>();
        foreach (var (b, c) in Tiles())
            if (b.Visible && b.On && b != _bigButton) list.Add(c);
        list.Sort((a, b) => RowControl(a).Position.X.CompareTo(RowControl(b).Position.X));
        if (_bigButton.On) list.Add(DockMain);
        return list;
    }

    void ShowTrainView(bool on, bool sound = true)
    {
        // No-op when unchanged, and the view will not open without an offered spot.
        if (_trainView == on || on && !_rowSpots.Any(s => s.Offered)) return;
        _trainView = on;
        // Leaving the view with a spot picked calls Hover(null).
        if (!on && _rowPicked is { } pk && (int)pk <= 4) Hover(null);
        foreach (var s in _spots) s.Shown = on;
        // Matches RefreshRowIn: Start's spot in training view, DockMain otherwise.
        _rowCursor = on ? CampRowModel.Start(_rowOrder, _rowSpots, _run.Choices) : DockMain;
        this.Floored(() =>
        {
            RefreshDock(true);
            return 0;
        });
        MarkRow();
        // The open sound is pitched slightly higher than the close sound.
        if (sound) CampSound.Sfx(on ? "Select" : "Cancel", on ? 1.1f : 1f, -6, 0.03);
    }

    /// <summary>
    /// Clears the sticky flag that TrainingFirst reads when a new turn starts.
    /// </summary>
    void TrainBack() { _trainSticky = false; ShowTrainView(false); }
    void BigTap()
    {
        if (!RowLive) return;
        // Marks the input as a tap and drops the keyboard cursor display.
        _rowInput = RowInput.Tap; _rowKeys = false;
        // A pick always wins; otherwise training view acts on the cursor spot or Start's choice,
        // and DockMain is the last resort when Start gives none.
        if (_rowPicked is { } pk) { RowAct(pk); return; }
        if (_trainView)
        {
            var cursor = _rowCursor is { } c && (int)c <= 4
                ? c
                : CampRowModel.Start(_rowOrder, _rowSpots, _run.Choices);
            if (cursor is { } c0) { RowAct(c0); return; }
        }
        RowAct(DockMain);
    }

    /// <summary>
    /// Maps an action back to its row choice; a train action resolves through the current spots'
    /// facilities and gives null when none matches, as do kinds not listed.
    /// </summary>
    CampRowChoice? ChoiceOf(CareerAction a) => a.Kind switch
    {
        ActionKind.Train => _rowSpots.FirstOrDefault(s => s.Facility == a.Facility)?.Index is int i ? (CampRowChoice?)i : null,
        ActionKind.Rest => CampRowChoice.Rest,
        ActionKind.Picnic => CampRowChoice.Picnic,
        ActionKind.Center => CampRowChoice.Center,
        ActionKind.Race => CampRowChoice.Race,
        _ => null,
    };
}
