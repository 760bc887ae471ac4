using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;
using System;
using System.Globalization;
using System.Linq;

namespace TorsaTec.Game;

/// <summary>
/// The career loop screen.
/// </summary>
public partial class CareerScreen : Control
{
    private void ShowEnd()
    {
        // Guards against stacking a second end panel and paying the haul twice.
        if (_end != null) return;
        var panel = new CareerEndPanel { Run = _run, Paid = CareerFiles.PayHaul(_run) };
        panel.NewCareer += () => CareerLaunch.ToSetup(this, _slot);
        _fx.AddChild(panel);
        _end = panel;
        // The title demo starts after the panel is in the tree, so it can find its own controls.
        if (_titleDemoArg) panel.TitleDemo();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Arrows walk the report's stats rows; works with the pad's focus engine idle.
        if (_raceResults == null && _moment == null
            && GetViewport().GuiGetFocusOwner() == null && _stats.Count > 0 && _stats[0].Link is { } entry
            && (e.IsActionPressed("ui_left") || e.IsActionPressed("ui_right")
                || e.IsActionPressed("ui_up") || e.IsActionPressed("ui_down")))
        {
            // The first arrow press only gives focus to the stats row; later presses move through
            // Godot's focus engine, because the guard needs no focus owner.
            GetViewport().SetInputAsHandled();
            entry.GrabFocus();
            return;
        }
        // The pad's Sel opens the calendar; keys live on the keyboard too.
        if (e is InputEventJoypadButton jb && jb.Pressed
            && jb.ButtonIndex == JoyButton.Back
            && _raceResults == null && _moment == null && !_run.IsOver)
        {
            GetViewport().SetInputAsHandled();
            OpenCalendar();
            return;
        }
        // Only fresh key presses count: held-key echoes would choose the same action again on
        // repeat.
        if (e is not InputEventKey { Pressed: true, Echo: false } k
            || _raceResults != null || _moment != null) return;
        switch (k.Keycode)
        {
            case Key.C when !_run.IsOver:
                GetViewport().SetInputAsHandled();
                OpenCalendar();
                return;
            case Key.G:
                GetViewport().SetInputAsHandled();
                OpenGoals();
                return;
            case Key.T:
                // Cycles the skins; the modulo wraps the last back to the first. The UI is rebuilt
                // because the theme is applied at build time.
                CareerTheme.Use(CareerSkins.All[(Array.IndexOf(CareerSkins.All, CareerTheme.Skin) + 1) % CareerSkins.All.Length]);
                BuildUi();
                Refresh();
                return;
            case Key.N when _run.IsOver:
                CareerLaunch.ToSetup(this, _slot);
                return;
            case Key.R:
                Choose(CareerAction.Rest);
                return;
            case Key.P:
                Choose(CareerAction.Picnic);
                return;
            // U uses the first stone, and only when a human is playing, so it cannot race the bot.
            case Key.U when _policy == null && !_run.IsOver && _run.Stones.Count > 0:
                OpenStone(_run.Stones[0]);
                return;
        }
        // Digit keys map to training cards in order: Key1 is slot 0, Key2 slot 1. Other keys give
        // negative or out-of-range slots and do nothing.
        var slot = (int)k.Keycode - (int)Key.Key1;
        if (slot >= 0 && slot < _cards.Count)
            Choose(CareerAction.Train(_cards[slot].Facility.Key));
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        // Assignment inside the condition counts the timer down; the still fires once, on the
        // frame it crosses zero.
        if (_bondAfterShot > 0 && (_bondAfterShot -= delta) <= 0)
        {
            var path = $"{_shotDir}/career-{CareerTheme.Skin.Key}-t{_run.State.Turn:00}-bond-after.png";
            GetViewport().GetTexture().GetImage().SavePng(path);
            GD.Print("Saved " + path);
            CareerMeasure.Still(this, path);
        }
        if (_raceResults != null)
        {
            bool shoot = _shotDir != null && _raceShots.Length > 0
                && (_shotTurns == null || _shotTurns.Contains(_resultsDay.Report.Turn));
            if (shoot && !_resultsShot && _clock >= 1.0)
            {
                _resultsShot = true;
                var path = $"{_shotDir}/career-{CareerTheme.Skin.Key}"
                    + $"-t{_resultsDay.Report.Turn:00}-results.png";
                GetViewport().GetTexture().GetImage().SavePng(path);
                GD.Print("Saved " + path);
                CareerMeasure.Still(this, path);
            }
            // The bot closes results only after at least 2.4 seconds or two turn delays, and, when
            // this turn wants a still, only after it is saved.
            if (_policy != null && _clock >= Math.Max(2.4, _turnDelay * 2) && (!shoot || _resultsShot))
                _raceResults.Close();
            return;
        }
        if (_moment != null && _policy != null) { BotMoment(delta); return; }
        if (_preview != null && _policy != null)
        {
            if (_pick == null && _clock >= _turnDelay * 0.45)
            {
                // Each demo step takes a whole frame and returns early; the policy picks only once
                // none of them has anything to show.
                if (ShowMoment() || BotUses() || BotShops() || CalendarDemo() || GoalsDemo() || RacesShot()) return;
                _pick = _policy.Choose(_run, _preview);
                Hover(_pick);
                // Room for the chip's fly-to-bar animation, so its arrival reads.
                _shotIn = HoverNature()
                    ? (_hoverArg.StartsWith("partner", StringComparison.Ordinal) ? 150 : 40)
                    : TapRaceSavvy() ? 50 : PointAtKeyword() ? 8 : 2;
            }
            else if (_pick != null && _shotIn < 0 && _clock >= _turnDelay
                && !QuitHere())
            {
                // A race pick goes through the picker only when the preview wants a choice;
                // otherwise it plays directly.
                if (_pick.Kind == ActionKind.Race && CareerRacePicker.Wanted(_preview))
                    OpenPicker(_pick);
                else Play(_pick);
            }
        }
        else if (!_shotTaken && _shotIn < 0 && _clock >= 0.6)
            _shotIn = PointAtTitle() ? 90 : 1;
        // The countdown pauses while KeywordDemo is busy, so the still is not taken mid-demo; -1
        // after firing keeps the end-of-career branch from re-arming it, since that branch only
        // starts when the counter is negative.
        if (_shotIn > 0 && !KeywordDemo.Busy && --_shotIn == 0)
        {
            _shotIn = -1;
            _shotTaken = true;
            TakeShot();
            // With no policy and a shot directory, the run exists only to take one still, so it
            // quits after the first one.
            if (QuitHere() || (_policy == null && _shotDir != null))
                GetTree().Quit();
        }
        // Without shots, a quit turn still waits for the bot's pick (or for no preview) and one
        // full turn delay, so the last turn is seen before exit.
        if (_shotDir == null && QuitHere()
            && (_pick != null || _preview == null) && _clock >= _turnDelay)
            GetTree().Quit();
    }

    private void ShowNature()
    {
        // QueueFree defers removal, so old children are still in the tree this frame; the new ones
        // are added after them.
        foreach (var c in _natureRow.GetChildren()) c.QueueFree();
        var nature = _content.Individual.Nature(_run.Start.Nature);
        _natureRow.Visible = nature != null;
        if (nature == null) return;

        // The name reads as a tag the operator already knows, so it takes the
        // warm UPPERCASE face and the quiet border: it is an ID, not a result.
        var tag = CareerTheme.Chip(GameText.NatureName(nature.Key).ToUpperInvariant(),
            CareerTheme.Inset, 15, CareerTheme.Ink, padX: 8);
        tag.SizeFlagsVertical = 0;
        _natureRow.AddChild(tag);

        // What it means, in the same mono voice as every other record line about a
        // runner: the up/down fact, not a sentence to read out loud.
        const string s = "career.main.nature-";
        var fact = RaceTemperament.Short(nature.Key);
        var text = CareerTheme.Text(
            fact != null && _content.Scenario.Rules.Temperament ? fact
            : nature.Neutral ? GameText.Get(s + "neutral")
            : GameText.Format(s + "lean", new KeywordArgs()
                .Set("up", CareerScreenWords.StatShort((int)nature.Up.Value), Tone.Plain)
                .Set("down", CareerScreenWords.StatShort((int)nature.Down.Value), Tone.Plain)),
            CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _natureRow.AddChild(text);
        _natureRow.TooltipText = CareerRankLook.Wrap(
            CareerTraitsLook.NatureTip(_content, _pack, nature.Key), 62);
    }

    /// <summary>
    /// A quit turn of zero or less turns this off; a finished career also counts as reached.
    /// </summary>
    private bool QuitHere() => _quitAtTurn > 0 && (_run.State.Turn >= _quitAtTurn || _run.IsOver);

    /// <summary>Park the arrow on a condition stripe: the Scenarios ones, or in
    /// Career mode its own Nature and Own Goal stripes, each with its tip held.</summary>
    private bool HoverNature()
    {
        if (_hovered || _hoverArg == null || _shotDir == null) return false;
        // A target that is hidden or has no tooltip gives null, so nothing is hovered and _hovered
        // stays false for a later try.
        Control target = _hoverArg is "nature" or "nature-tap" ? (_natureRow.Visible ? _natureRow : null)
            : _hoverArg is "own-goal" or "own-goal-tap" ? (string.IsNullOrEmpty(_raceTitle.TooltipText) ? null : _raceTitle)
            // The fired chip's own tip, the plan card's voice: arrive at the chip the
            // recap handed in rather than only the small inline face.
            : _hoverArg is "kit-fired" or "kit-fired-tap" ? _raceKit.Fired
            : _hoverArg is "kit-plan" or "kit-plan-tap" ? _raceKit.Plan
            : _hoverArg.StartsWith("coached", StringComparison.Ordinal) ? CoachedChip()
            : PartnerFace();
        if (target == null) return false;
        // Turn filters shoot one situation: on other turns there is nothing to
        // frame, and the ordinary end shot runs once the career is through.
        if (_shotTurns != null && !_shotTurns.Contains(_run.State.Turn) && !QuitHere())
            return false;
        _hovered = true;
        var c = target.GetGlobalRect().GetCenter();
        GetViewport().WarpMouse(c);
        // Warping alone moves no hover state in a headless run; the synthetic motion event makes
        // the control see the cursor.
        Input.ParseInputEvent(new InputEventMouseMotion { Position = c, GlobalPosition = c });
        // "-tap" also presses the row: the stripe opens its explanation, in Career too.
        if (_hoverArg is "nature-tap" or "own-goal-tap" or "kit-fired-tap" or "kit-plan-tap" || _hoverArg.StartsWith("partner-tap", StringComparison.Ordinal)
            || _hoverArg.StartsWith("coached-tap", StringComparison.Ordinal))
            foreach (var pressed in new[] { true, false })
                Input.ParseInputEvent(new InputEventMouseButton { Position = c, GlobalPosition = c,
                    ButtonIndex = MouseButton.Left, Pressed = pressed });
        return true;
    }

    private bool PointAtKeyword()
    {
        if (_keywordArg == null || _shotDir == null
            || (_shotTurns != null && !_shotTurns.Contains(_run.State.Turn) && !QuitHere()))
            return false;
        var arg = _keywordArg;
        // Cleared before running, so a failed demo is not retried every frame.
        _keywordArg = null;
        if (!KeywordDemo.Run(this, arg)) return false;
        _keywordShot = arg;
        return true;
    }

    /// <summary>One coached skill's exact chip, named by its index in the whole
    /// row: grouping for width must not move what the cursor points at.</summary>
    private Control CoachedChip()
    {
        if (!_coachedRow.Visible) return null;
        var chips = _coachedRow.GetChildren().OfType<HFlowContainer>()
            .SelectMany(f => f.GetChildren().OfType<Control>())
            .Where(c => !c.IsQueuedForDeletion()).ToList();
        // "coached:3" points at chip 3; a missing or unparsable index is 0, and out-of-range ones
        // clamp to the ends.
        var i = _hoverArg.Split(':') is { Length: > 1 } p
            && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        return chips.Count > 0 ? chips[Math.Clamp(i, 0, chips.Count - 1)] : null;
    }

    /// <summary>One of the save's partners by index: distinct partners and their
    /// faces share the chip counter, which is what the shot line reports.</summary>
    private Control PartnerFace()
    {
        // Any other hover argument that reaches here has no target.
        if (_hoverArg?.StartsWith("partner", StringComparison.Ordinal) != true) return null;
        var faces = _deck.GetChildren().OfType<CareerPartnerChip>()
            .Where(c => !c.IsQueuedForDeletion()).ToList();
        var i = _hoverArg.Split(':') is { Length: > 1 } p
            && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        return faces.Count > 0 ? faces[Math.Clamp(i, 0, faces.Count - 1)] : null;
    }

    /// <summary>Park the cursor on the race's own savvy tab and hold it until the
    /// timer reads its details, so the still catches the live reading. A click
    /// variant ("tap") also presses it once the reading is up: the still follows.</summary>
    private bool TapRaceSavvy()
    {
        if (_raceTapArg == null || _shotDir == null
            || _shotTurns?.Contains(_run.State.Turn) == false
            || _raceSavvy.Chip is not { } chip) return false;
        var c = chip.GetGlobalRect().GetCenter();
        GetViewport().WarpMouse(c);
        Input.ParseInputEvent(new InputEventMouseMotion { Position = c, GlobalPosition = c });
        // The button's own down/up sequence, so a press counts as one click.
        if (_raceTapArg == "tap") foreach (var pressed in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton { Position = c, GlobalPosition = c,
                ButtonIndex = MouseButton.Left, Pressed = pressed });
        return true;
    }

    /// <summary>Park the cursor on the ending panel's title cell, or on its
    /// teaches when the hover argument asks for them, before that still.</summary>
    private bool PointAtTitle()
    {
        if (_hovered || _shotDir == null || _end is not CareerEndPanel panel) return false;
        // Both teach and title branches set _hovered before the panel tries, so a failed attempt
        // is not repeated.
        if (_hoverArg?.StartsWith("teach", StringComparison.Ordinal) ?? false)
        {
            _hovered = true;
            return panel.PointAtTeaches(_hoverArg);
        }
        if (_hoverArg?.StartsWith("title", StringComparison.Ordinal) != true) return false;
        _hovered = true;
        return panel.PointAtTitle(_hoverArg);
    }

    private void TakeShot()
    {
        if (_shotDir == null) return;
        var turn = _run.State.Turn;
        // Same turn rule as the demos, so the filter and the still agree on which turns count.
        if (_shotTurns != null && !_shotTurns.Contains(turn) && !QuitHere())
            return;
        // Name parts: "end" or a two-digit turn, then keyword, savvy, kit and end-title suffixes;
        // ">" and ":" are removed so the argument fits a file name, e.g.
        // career-skin-t07-kw-a-b.png.
        var tag = $"{(_run.IsOver ? "end" : $"t{turn:00}")}"
            + $"{(_keywordShot != null ? "-kw-" + (_keywordShot.StartsWith("keys:", StringComparison.Ordinal) ? "keys" : _keywordShot.Replace('>', '-')) : "")}"
            + $"{(_raceTapArg != null && _raceSavvy.Chip != null && !_run.IsOver ? "-savvy-" + _raceTapArg : "")}"
            + $"{(_hovered && (_hoverArg?.StartsWith("kit-", StringComparison.Ordinal) ?? false) && !_run.IsOver ? "-" + _hoverArg : "")}"
            + $"{(_run.IsOver && _hovered && ((_hoverArg?.StartsWith("title", StringComparison.Ordinal) ?? false) || (_hoverArg?.StartsWith("teach", StringComparison.Ordinal) ?? false)) ? "-" + _hoverArg.Replace(":", "") : "")}";
        var path = $"{_shotDir}/career-{CareerTheme.Skin.Key}-{tag}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("Saved " + path);
        CareerMeasure.Still(this, path);
    }
}
