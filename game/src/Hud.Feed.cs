/*
 * Lays out and fills the race HUD: it resizes the thumb controls for phone screens, works out
 * where subtitles, the feed and the charge callout may sit without covering other panels, and
 * loads each new race into the rule switches, standings rows and overlays. `Refit` must run after
 * the screen size changes, and `OnNewRace` must run before `Board`, `PushEvent` or `OnRestart`,
 * because they read `_result` and the rows it builds. During playback, `Board` turns each frame
 * into a standings order, and `PushEvent` filters race events and adds them as coloured feed
 * lines. Whether the feed shows at all comes from the `--feed` argument or the settings file, and
 * is cached in a static.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using TorsaTec.Sim;
using TorsaTec.Game.Hd2d;

namespace TorsaTec.Game;

/// <summary>Steering panel, standings strip, live feed.</summary>
public partial class Hud : CanvasLayer
{
    // Thumb buttons: one tap high, at least square when icon-only, icon width capped to a multiple of 8
    void SizeThumb(Button b, bool iconOnly, float width) { b.CustomMinimumSize = new Vector2(Math.Max(width, iconOnly ? _tap : 0), _tap); b.AddThemeConstantOverride("icon_max_width", (int)(_tap * (iconOnly ? .5f : .35f) / 8) * 8); }
    /// <summary>
    /// Records the size it fitted for, then rescales everything keyed to the phone's text and tap
    /// floors; it stops early off a phone or when both floors are unchanged. `&amp;&amp;` binds
    /// tighter than `||`, so a change in either floor triggers a refit.
    /// </summary>
    void Refit()
    {
        // This is set before the early return, so the size is remembered even when nothing needs
        // to change.
        _fitFor = _root.Size;
        var f = PhoneScreen.Floors(_root);
        if (!f.Phone || f.Text == _text && f.Tap == _tap) return;
        // Overlays grow with the text size but never shrink below 1; for example, text 21 gives
        // `_grow` 1.4 and `_big` 1.68, while text 12 gives `_grow` 1.
        _text = f.Text; _tap = f.Tap; _grow = Math.Max(1, _text / 15f); _big = _grow * 1.2f;
        foreach (var (b, icon, font) in _thumbs) SizeThumb(b, icon, font);
        SizeSpeedStep();
        _camera.AddThemeFontSizeOverride("font_size", _text);
        // Rebuild the audio controls at the new tap size, in the same slot
        var p = _audio.GetParent(); int i = _audio.GetIndex(); p.RemoveChild(_audio); _audio.QueueFree();
        // `MoveChild` puts the new controls back at the index the old ones held, so their order
        // among their siblings does not change.
        _audio = new AudioControls { Tap = _tap }; p.AddChild(_audio); p.MoveChild(_audio, i);
        foreach (var o in Overlays) o.Scale = new Vector2(_grow, _grow);
        _results.FitPhone(_text, _tap);
        _watchChip.Scale = new Vector2(_grow, _grow);
        // The minimum height is the tap size divided by the growth factor, rounded up; for
        // example, tap 48 with `_grow` 1.4 gives 35.
        _watchBack.CustomMinimumSize = new Vector2(0, MathF.Ceiling(_tap / _grow));
        RefitPhone();
    }
    /// <summary>Tap height, a third wider for three figures.</summary>
    void SizeSpeedStep()
    {
        if (_speedStep == null) return;
        // For example, tap 48 gives a button 62.4 wide and 48 high.
        _speedStep.CustomMinimumSize = new Vector2(_tap * 1.3f, _tap);
        // The font never drops below 15; text 9 gives 15, and text 14 gives 18.
        _speedStep.AddThemeFontSizeOverride("font_size", Math.Max(15, _text + 4));
    }
    /// <summary>Label for the current playback speed and its key; the tooltip names the next step</summary>
    void ShowSpeed()
    {
        if (_speedStep == null) return;
        // If no entry in `Speeds` is within 0.01 of the current speed, `FindIndex` returns -1 and
        // this clamps it to the first step. The key shown to the user is 1-based.
        int i = Math.Max(0, Array.FindIndex(Speeds, x => Math.Abs(x - _view.PlaybackSpeed) < .01f));
        string text = GameText.Format("race.hud.speed", new KeywordArgs().Set("n", Speeds[i].ToString()).Set("key", (i + 1).ToString()));
        // When the label text has not changed, this returns before reformatting the tooltip.
        if (_speedStep.Text == text) return;
        // Wraps around, so the tooltip on the last speed names the first one.
        int next = (i + 1) % Speeds.Length;
        _speedStep.Text = text;
        _speedStep.TooltipText = GameText.Format("race.hud.speed-tip", new KeywordArgs().Set("n", Speeds[next].ToString()).Set("key", (next + 1).ToString()));
    }
    /// <summary>
    /// These are the overlays that `Refit` scales by `_grow`.
    /// </summary>
    Control[] Overlays => [_intro, _cutIns, _callouts, _move, _charge];
    public bool TitleCard { set => _intro.Visible = value; }
    /// <summary>(bottom edge of the top strip, top edge of the steering panel, standings strip, feed strip) in screen points; null before layout</summary>
    public (float Top, float Race, Rect2 Standings, Rect2 Feed)? Covered =>
        _topBar.Size.Y > 0 && _standingsPanel.Size.Y > 0
            ? (_topBar.GetGlobalRect().End.Y, _controls.GetGlobalRect().Position.Y, StandingsRect, _feedPanel.GetGlobalRect())
            : null;
    /// <summary>
    /// On a phone, the mini standings rectangle takes the place of the full panel.
    /// </summary>
    Rect2 StandingsRect => !_phone ? _standingsPanel.GetGlobalRect() : _miniRect;
    /// <summary>Where subtitles go: beside the steering panel when the gap there is wide enough, otherwise a row above the foot panels</summary>
    public Rect2? SubtitleRow
    {
        get
        {
            // Null until the steering panel and the root have been laid out.
            if (_controls.Size.Y <= 0 || _root.Size.X <= 0) return null;
            var row = _controls.GetGlobalRect();
            var setup = _setupPanel.IsVisibleInTree() && _setupPanel.Size.X > 0 ? (Rect2?)_setupPanel.GetGlobalRect() : null;
            // On a phone, the row is as tall as the steering panel and sits 8 points above the
            // higher of the steering and setup panels. It starts after the mini standings, or
            // after the left inset `_safe.Item1`, and runs to the right inset `_safe.Item3`.
            if (_phone)
            {
                float top = Math.Min(row.Position.Y, setup?.Position.Y ?? row.Position.Y) - 8;
                float left = _standingsPanel.IsVisibleInTree() ? _miniRect.End.X + 8 : _safe.Item1 + 8;
                float h = row.Size.Y;
                return new Rect2(left, top - h, _root.Size.X - _safe.Item3 - 8 - left, h);
            }
            // On a desk screen, the lane starts 12 points right of the steering panel and ends 8
            // points short of the screen's right edge. Each foot panel then narrows the lane from
            // the side its centre falls on.
            float mid = _root.Size.X / 2;
            float right = row.End.X + 12;
            float top2 = row.Position.Y, left2 = _root.Size.X - 8; bool overRaceMid = false;
            foreach (var r in FootPanels(row))
            {
                top2 = Math.Min(top2, r.Position.Y);
                // A panel that spans the middle stops the side lane from being used. A panel whose
                // centre lies exactly on the middle pushes the left edge of the lane, not the
                // right.
                if (r.Position.X < mid && r.End.X > mid) overRaceMid = true;
                else if (r.GetCenter().X > mid) left2 = Math.Min(left2, r.Position.X - 12);
                else right = Math.Max(right, r.End.X + 12);
            }
            // The lane also ends 12 points before the feed panel when the feed is showing.
            float end = _feedPanel.Visible && _feedPanel.Size.X > 0 ? _feedPanel.GetGlobalRect().Position.X - 12 : _root.Size.X - 8;
            left2 = Math.Min(left2, end);
            // The side lane is used only if it is at least `SubtitleLane` wide; for example, right
            // 600 and left2 1100 give a 500-wide lane.
            if (!overRaceMid && left2 - right >= SubtitleLane) return new Rect2(right, row.Position.Y, left2 - right, row.Size.Y);
            // Otherwise a full-width row goes 8 points above the highest foot panel, and its width
            // is clamped so it is never negative.
            return new Rect2(8, top2 - 8 - row.Size.Y, Math.Max(0, end - 8), row.Size.Y);
        }
    }
    /// <summary>
    /// Yields the visible setup panel first. It then yields the view's foot panels whose bottom
    /// edge comes within 4 points of the top of the steering panel.
    /// </summary>
    IEnumerable<Rect2> FootPanels(Rect2 controls)
    {
        if (_setupPanel.IsVisibleInTree() && _setupPanel.Size.X > 0) yield return _setupPanel.GetGlobalRect();
        foreach (var r in _view.FootPanels()) if (r.End.Y > controls.Position.Y - 4) yield return r;
    }
    /// <summary>Ends the feed and rules panels just above the steering panel, or above any foot panel on the right half</summary>
    void PlaceFeed()
    {
        // Does nothing before layout.
        if (_controls.Size.Y <= 0 || _root.Size.Y <= 0) return;
        var hud = _controls.GetGlobalRect();
        float foot = hud.Position.Y, mid = _root.Size.X / 2;
        // Only panels centred on the right half can raise the foot edge, since the feed sits on
        // that side.
        foreach (var r in FootPanels(hud)) if (r.GetCenter().X > mid) foot = Math.Min(foot, r.Position.Y);
        // The offset is foot minus 6 minus the root height; for example, a foot at 900 in a
        // 1080-high root gives -186.
        _feedPanel.OffsetBottom = _rulesPanel.OffsetBottom = MathF.Round(foot - 6 - _root.Size.Y);
    }
    /// <summary>Where the charge callout sits: right of the standings panel, just under the top bar</summary>
    public Rect2 ChargeSpot => new Rect2(StandingsRect.End.X + 12, _topBar.GetGlobalRect().End.Y + 8, 440, 96);
    public static bool FeedOn
    {
        get
        {
            // After the first read, the cached value is returned, so later changes to the
            // arguments or the file are not read again.
            if (_feedOn is { } on) return on;
            var args = OS.GetCmdlineUserArgs();
            int i = Array.IndexOf(args, "--feed");
            // `--feed` followed by "on" in any letter case turns the feed on; any other following
            // word turns it off.
            if (i >= 0 && i + 1 < args.Length) return (_feedOn = args[i + 1].Equals("on", StringComparison.OrdinalIgnoreCase)).Value;
            var c = new ConfigFile();
            // Without the argument, the `view/feed` key is read from the settings file. It falls
            // back to off when the file fails to load or the key is missing.
            return (_feedOn = c.Load(SettingsPath) == Error.Ok && (bool)c.GetValue("view", "feed", false)).Value;
        }
    }
    public static void SetFeed(bool on)
    {
        _feedOn = on;
        // The file is loaded before saving so that its other keys are kept; a failed load leaves
        // an empty file holding only this key.
        var c = new ConfigFile(); c.Load(SettingsPath); c.SetValue("view", "feed", on); c.Save(SettingsPath);
    }
    public void Open(string panel)
    {
        if (panel == "rules") _rules.ButtonPressed = true;
        // `"racer:N"` opens the card of standings row N when N is below the row count.
        if (panel.StartsWith("racer:") && int.TryParse(panel["racer:".Length..], out int i) && i < _rows.Count)
        {
            var popup = _rows[i].CardWindow(true);
            // The card is placed 18 points past the standings width, which is 334 on a phone and
            // 307 otherwise.
            popup.Position = new Vector2((_phone ? 334 : 307) + 18, 100);
            _standingsPanel.GetParent().AddChild(popup);
        }
    }
    public void OnCameraChanged()
    {
        var m = Hd2dStage.Mode;
        // Any mode other than Dynamic or Hybrid is labelled as the side camera.
        _camera.Text = (m == CameraMode.Dynamic ? GameText.Get("race.hud.camera.dynamic") : m == CameraMode.Hybrid ? GameText.Get("race.hud.camera.hybrid") : GameText.Get("race.hud.camera.side")).ToUpperInvariant();
        _camera.TooltipText = m == CameraMode.Dynamic ? GameText.Get("race.hud.camera.dynamic-tip") : m == CameraMode.Hybrid ? GameText.Get("race.hud.camera.hybrid-tip") : GameText.Get("race.hud.camera.side-tip");
    }
    public void OnNewRace(RaceResult r)
    {
        _result = r;
        _effects = EffectLook.WithCharges(r);
        _topBar.TooltipText = GameText.Format("race.hud.course-info", new KeywordArgs().Set("course", GameText.Name(r.Course)).Set("length", r.Course.Length.ToString()).Set("class", DistanceName(r.Course.DistanceClass)).Set("ground", GroundName(r.Course)));
        // Gives -1 when the race's course is not in the view's list.
        _courses.Selected = _view.Courses.ToList().FindIndex(x => x.Key == r.Course.Key);
        _seed.Text = r.Setup.Seed.ToString();
        // `SetPressedNoSignal` syncs the switches to the race's rules without firing their toggle
        // handlers.
        _duels.SetPressedNoSignal(r.Setup.EffectiveRules.TypeDuels);
        _latePacing.SetPressedNoSignal(r.Setup.EffectiveRules.LatePacing);
        _moves.SetPressedNoSignal(r.Setup.EffectiveRules.Moves);
        _skills.SetPressedNoSignal(r.Setup.EffectiveRules.SkillTriggers);
        _items.SetPressedNoSignal(r.Setup.EffectiveRules.HeldItems);
        _abilities.SetPressedNoSignal(r.Setup.EffectiveRules.ReactiveAbilities);
        _corners.SetPressedNoSignal(r.Setup.EffectiveRules.Corners);
        _struggles.SetPressedNoSignal(r.Setup.EffectiveRules.Struggles);
        _obstacles.SetPressedNoSignal(r.Setup.EffectiveRules.FieldObstacles);
        _signatures.SetPressedNoSignal(r.Setup.EffectiveRules.Signatures);
        _plans.SetPressedNoSignal(r.Setup.EffectiveRules.RacePlans);
        _terrains.SetPressedNoSignal(r.Setup.EffectiveRules.Terrains);
        _itemAbilities.SetPressedNoSignal(r.Setup.EffectiveRules.ItemAbilities);
        _pressure.SetPressedNoSignal(r.Setup.EffectiveRules.Pressure);
        _cornerSkills.SetPressedNoSignal(r.Setup.EffectiveRules.CornerSkills);
        _fieldMoves.SetPressedNoSignal(r.Setup.EffectiveRules.FieldMoves);
        _regrowth.SetPressedNoSignal(r.Setup.EffectiveRules.ObstacleRegrowth);
        _itemClause.SetPressedNoSignal(r.Setup.EffectiveRules.ItemClause);
        // A child switch is disabled whenever its parent switch is off.
        foreach (var (child, parent) in _ruleSwitches) child.Disabled = parent != null && !parent.ButtonPressed;
        _rules.Text = GameText.Format("race.hud.rules-count", new KeywordArgs().Set("on", _ruleSwitches.Count(y => y.Item1.ButtonPressed).ToString()).Set("total", _ruleSwitches.Count.ToString()));
        _followYours.Visible = _view.Yours >= 0;
        if (_view.Yours >= 0) _followYours.TooltipText = GameText.Format("race.hud.follow-tip", new KeywordArgs().Set("name", GameText.Name(r.Racers[_view.Yours].Species)));
        _map.Setup(r);
        _cutIns.Setup(r, _view.Pack);
        _callouts.Setup(r);
        _badges.Setup(r);
        _move.Setup(r, _view.Pack);
        _charge.Setup(r);
        ResultsPanel.Prepare(_view, _view.Pack, r, _view.Yours);
        // Holds one flag per racer.
        _near = new bool[r.Racers.Length];
        _intro.Setup(r);
        // The previous race's rows are freed before new ones are built.
        foreach (var old in _rows) old.QueueFree();
        _rows.Clear();
        // Each row is 28 tall, less one for the final gap; for example, 8 racers give 223.
        _standings.CustomMinimumSize = new Vector2(307, r.Racers.Length * 28 - 1);
        for (int i = 0; i < r.Racers.Length; i++)
        {
            var info = r.Racers[i];
            var row = new StandingRow { Phone = _phone };
            // Move names appear only when moves are on and the entry has any. A move is marked not
            // ready only when `MoveReady` exists and holds false at that slot.
            string[] names = r.Setup.EffectiveRules.Moves && info.Entry.Moves is { } mk ? [.. mk.Select((k, i) => info.MoveReady is not { } on || on[i] ? GameText.Name(_view.Pack.GetMove(k)) : GameText.Format("race.row.move-not-ready", new KeywordArgs().Set("move", GameText.Name(_view.Pack.GetMove(k)))))] : null;
            // Racer colours wrap around the palette by racer index.
            row.Setup(info, RacerNode.Palette[info.Index % RacerNode.Palette.Length], names,
                r.Setup.EffectiveRules.HeldItems && info.Entry.Item is { } k2 ? _view.Pack.GetItem(k2) : null,
                r.Setup.EffectiveRules.Signatures ? _view.Pack.SignatureFor(info.Species, r.Setup.EffectiveRules.SignatureKinds)?.AtLevel(info.Entry.SignatureLevel) : null,
                r.Setup.EffectiveRules.RacePlans ? info.Entry.Plan : RacePlan.None, r.Setup.EffectiveRules.LatePacing, SignatureLevelsShown(r.Setup));
            // On a phone, tapping a row goes to the phone handler; on a desk screen, it follows
            // that racer.
            if (_phone) row.Pressed += () => PhoneRowTapped(info.Index);
            else row.Pressed += () => _view.SetFollow(info.Index);
            _standings.AddChild(row);
            _rows.Add(row);
        }
        if (_phone) SetupPhoneStandings(r);
        else SetupDeskStandings();
        // Clears the old feed; `OnRestart` then refills it with the opening lines.
        foreach (var c in _feed.GetChildren()) c.QueueFree();
        OnRestart();
    }
    public static bool SignatureLevelsShown(RaceSetup setup) =>
        setup.EffectiveRules.Signatures && setup.Entries.Any(e => e.SignatureLevel != null);
    int[] Board(Frame frame)
    {
        var rs = frame.Racers;
        // The order is rebuilt only when the racer count changes, with exhausted racers put last;
        // otherwise the previous frame's order is kept as a starting point.
        if (_board.Length != rs.Length) _board = [.. Enumerable.Range(0, rs.Length).OrderBy(i => (byte)(rs[i].Action == RacerAction.Exhausted ? 1 : 0))];
        // A bubble sort that repeats passes until no neighbours swap. Among racers in the same
        // exhaustion state, lower `Rank` goes first; starting from a nearly sorted order, it
        // usually needs few passes.
        for (bool moved = true; moved;)
        {
            moved = false;
            for (int j = 1; j < _board.Length; j++)
            {
                int a = _board[j - 1], b = _board[j];
                var ra = rs[a]; bool wa = ra.Action == RacerAction.Exhausted;
                var rb = rs[b]; bool wb = rb.Action == RacerAction.Exhausted;
                if (wa == wb ? ra.Rank > rb.Rank : wb) (_board[j], _board[j - 1]) = (a, b); else continue;
                moved = true;
            }
        }
        if (_boardRank.Length != rs.Length) _boardRank = new int[rs.Length];
        // Inverts the order into a map from racer index to board position; for example, board
        // [2,0,1] gives ranks [1,2,0].
        for (int i = 0; i < _board.Length; i++) _boardRank[_board[i]] = i;
        return _boardRank;
    }
    public void OnRestart()
    {
        // Emptying the board forces `Board` to rebuild its order on the next frame.
        _board = [];
        if (_phone) CloseField();
        // Back to the top: put the follow back from before the watch
        if (_watching != null) _view.Follow = _followBefore;
        EndWatch();
        _results.Visible = false; _view.OwnResults?.Invoke(false); _resultsShown = false;
        foreach (var c in _feed.GetChildren())
        {
            // Removing each child before freeing it empties the feed at once, so the shiny lines
            // added next are the only ones left.
            _feed.RemoveChild(c); c.QueueFree();
        }
        foreach (var r in _result.Racers) if (r.Entry.Shiny) AddLine(0, GameText.Get("race.feed.shiny"), ShinyGold, GameText.Format("race.feed.shiny-line", new KeywordArgs().Set("racer", GameText.Name(r.Species))));
    }
    public void PushEvent(RaceEvent e, Frame frame)
    {
        // A mid-pack move by an unmarked racer would drown the feed unless it is super effective
        if (e.Kind == RaceEventKind.Move && frame.Racers[e.Racer].Rank >= 4 && e.Racer != _view.Marked && !RaceEventReading.SuperEffective(e)) return;
        // Signature reveals only for racers whose signature is shown
        if (e.Kind == RaceEventKind.Signature && !_view.ShowsSignature(e.Racer)) return;
        // Any kind not listed gets an empty label and the frame colour. Signature and Skill share
        // one label key.
        var (text, color) = e.Kind switch
        {
            RaceEventKind.LeadChange => (GameText.Get("race.feed.lead"), UiTheme.Gold),
            RaceEventKind.Finish => (GameText.Get("race.feed.finish"), UiTheme.Good),
            RaceEventKind.Stumble => (GameText.Get("race.feed.stumble"), UiTheme.Bad),
            RaceEventKind.Exhausted => (GameText.Get("race.feed.tired"), UiTheme.Bad),
            RaceEventKind.WeatherChange => (GameText.Get("race.feed.weather"), new Color("90cdf4")),
            RaceEventKind.Fork => (GameText.Get("race.feed.route"), new Color("b794f4")),
            RaceEventKind.Move => (GameText.Get("race.feed.move"), MoveColor(e.Source)),
            RaceEventKind.FiredUp => (GameText.Get("race.feed.fired-up"), UiTheme.Warn),
            RaceEventKind.Item => (GameText.Get("race.feed.item"), new Color("76e4f7")),
            RaceEventKind.Ability => (GameText.Get("race.feed.ability"), new Color("f6e05e")),
            RaceEventKind.Corner => (GameText.Get("race.feed.corner"), new Color("9ae6b4")),
            RaceEventKind.Duel => (GameText.Get("race.feed.duel"), new Color("fc8181")),
            RaceEventKind.Obstacle => (GameText.Get("race.feed.field"), new Color("b794f4")),
            RaceEventKind.Signature => (GameText.Get("race.feed.skill"), new Color("f687b3")),
            RaceEventKind.Plan => (GameText.Get("race.feed.plan"), UiTheme.Gold),
            RaceEventKind.Terrain => (GameText.Get("race.feed.terrain"), new Color("81e6d9")),
            RaceEventKind.Focus => (GameText.Get("race.feed.focus"), new Color("f6e05e")),
            RaceEventKind.Skill => (GameText.Get("race.feed.skill"), new Color("fefcbf")),
            RaceEventKind.Racecraft => (GameText.Get("race.feed.pass"), new Color("bee3f8")),
            RaceEventKind.Reading => (GameText.Get("race.feed.read"), new Color("d6bcfa")),
            RaceEventKind.Defending => (GameText.Get("race.feed.cover"), new Color("fbb6ce")),
            RaceEventKind.Temperament => (GameText.Get("race.feed.nature"), new Color("c6f6d5")),
            RaceEventKind.Box => (GameText.Get("race.feed.box"), new Color("fefcbf")),
            _ => ("", UiTheme.FrameLight)
        };
        // The first argument is the event tick divided by `BadgeMetres`.
        AddLine(e.Tick / BadgeMetres, text, color, RaceLines.Of(e, _result, _view.Pack));
    }
    /// <summary>A move's own type colour for a "move:" source that names a known move, otherwise a plain amber</summary>
    Color MoveColor(string source)
    {
        // Strips the `"move:"` prefix and looks the remaining key up among the pack's moves.
        var m = source.StartsWith("move:") ? _view.Pack.Moves.FirstOrDefault(x => x.Key == source["move:".Length..]) : null;
        // Falls back to amber for unknown keys or sources without the prefix.
        return m == null ? new Color("fbd38d") : RacerNode.TypeColor(m.Type);
    }
}
