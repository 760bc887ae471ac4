/*
 * Runs the camp screen's turn cycle for a career run. Refresh rebuilds the HUD, partner placement
 * and stat bars from the run state and a fresh preview. Hovering an option previews its stat
 * gains, energy change and training trail. Choose and Play commit an action, save the run and
 * animate it by kind, after which Back refreshes the screen and hands off through AfterTurn to
 * Settled. _busy is set by Play and cleared only in Settled, and Choose ignores input while it is
 * set; when _policy is set, pacing follows _turnDelay instead of fixed timings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using Option = TorsaTec.Career.OptionPreview;
namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
    void Refresh()
    {
        var state = _run.State;
        var rules = _content.Rules;
        // The preview is null once the run is over, and ShowHover then hides the card, the trail
        // and the row pick.
        _preview = _run.IsOver ? null : _run.Preview();
        // Clears last turn's pick, hover, clock and shot flag so that nothing carries into the new
        // turn.
        _pick = null;
        _hover = null;
        _clock = 0;
        _shotTaken = false;
        RefreshRetryLine();
        if (_run.IsOver)
        {
            _year.Text = GameText.Get("camp.hud.career-over");
            _month.Text = GameText.Get("scenario.date.finals");
        }
        else
        {
            (_year.Text, _month.Text) = CampExplain.DateParts(_content, state.Turn);
        }

        // The shown turn is capped at rules.Turns, so a state turn past the last one still reads
        // as the maximum.
        _turnLine.Text = GameText.Format("camp.hud.turn", CampExplain.Args(("turn", Math.Min(state.Turn, rules.Turns)), ("max", rules.Turns)));
        _campChip.Visible = _preview?.Camp ?? false;
        var goal = _run.NextGoal;
        var today = _run.IsOver ? null : _run.Content.RacesOn(state.Turn).FirstOrDefault(race => race.Goal);
        // A goal race held today takes priority. Otherwise the next goal reads as due today (with
        // its need) or due in N turns, and with no goal the text is empty.
        _goalLine.Text = today != null
            ? GameText.Format("camp.hud.race-today", new KeywordArgs().Set("race", CareerShown.Shown(today), Tone.Plain))
            : goal == null
            ? ""
            : goal.Turn == state.Turn
                ? GameText.Format("camp.hud.goal-today", new KeywordArgs().Set("goal", CareerShown.Shown(goal), Tone.Plain).Set("need", goal.NeedText, Tone.Plain))
                : GameText.Format("camp.hud.goal-in", goal.Turn - state.Turn, new KeywordArgs().Set("goal", CareerShown.Shown(goal), Tone.Plain));
        _goalLine.Visible = goal != null || today != null;
        RefreshGoalCheck();
        ApplyFold(true);
        _energyValue.Text = $"{state.Energy}";
        ShowEnergy(0);
        var mood = CareerTheme.MoodColor(state.Mood);
        _mood.AddThemeStyleboxOverride("panel", CareerTheme.Box(mood));
        // The mood chip is rebuilt from scratch on each refresh so its colour and name always
        // match the current mood.
        foreach (var child in _mood.GetChildren(false)) child.QueueFree();
        _mood.AddChild(CareerTheme.Text(Hud.MoodName(state.Mood).ToUpperInvariant(), CareerTheme.Label, 15, CareerTheme.TextOn(mood)));
        var progress = _run.Progress;
        _level.Text = GameText.Format("camp.word.level", CampExplain.Args(("level", progress.Level)));
        // At max level the bar is drawn full as 1/1. Otherwise it shows progress within the level,
        // for example Exp 150, LevelExp 100, NextExp 200 gives 50/100, and the denominator is kept
        // at least 1.
        var full = progress.Level >= progress.MaxLevel;
        _exp.Set(full ? 1 : progress.Exp - progress.LevelExp, full ? 1 : Math.Max(1, progress.NextExp - progress.LevelExp), CareerTheme.Accent);
        _racer.Position = CampLayout.ToScreen(CampLayout.Racer);
        _racer.Beat(0, "Idle");
        var bonds = _content.Partners.Bond;
        var facilities = rules.Facilities;
        // Counts how many partners have been placed at each facility so that each one takes the
        // next trail slot; RefreshWild gets these counts.
        var corner = new int[facilities.Length];
        var night = 0;
        // Hint bubbles from the previous refresh are removed before new ones are added.
        foreach (var child in _fx.GetChildren(false))
            if (child is HintBubble)
                child.QueueFree();
        for (var index = 0; index < _partners.Count; index++)
        {
            var spot = _preview?.Layout.FirstOrDefault(s => s.Index == index);
            // -1 when the partner has no spot in the layout, has no facility, or the facility key
            // is not in the rules.
            var f = spot?.Facility == null ? -1 : Array.FindIndex(facilities, g => g.Key == spot.Facility);
            _partners[index].Gauge = state.Bonds[index] / (float)bonds.Max;
            _partners[index].GaugeColor = CareerTheme.BondColor(state.Bonds[index], bonds.BondTrainingAt, bonds.Max);
            _partners[index].GaugeRole = RoleOf(index);
            _partners[index].GaugeGold = _run.PartnerCard(index).GoldFrame;
            if (f >= 0 && f < CampLayout.Trails.Length)
            {
                var slots = CampLayout.Trails[f].Slots;
                // The post-increment hands out slots in order, and once a trail's slots run out
                // every further partner shares the last slot.
                _partners[index].Position = CampLayout.ToScreen(slots[Math.Min(corner[f]++, slots.Length - 1)]);
                _partners[index].Beat(0, 2, "Idle", "Idle");
                if (spot.Hint) _fx.AddChild(new HintBubble { Position = _partners[index].Position - new Vector2(0, _partners[index].Height + 30) });
            }
            else
            {
                // Partners not training go to fireside spots in turn, and the modulo wraps around
                // when there are more partners than spots.
                _partners[index].Position = CampLayout.ToScreen(CampLayout.Fireside[night++ % CampLayout.Fireside.Length]);
                _partners[index].Beat(0, "Sleep");
            }
        }
        RefreshWild(corner);
        RefreshFans();
        RefreshEgg();
        RefreshNotices();
        RefreshShop();
        RefreshCenter();
        var jumped = HeldJump;
        var visited = HeldVisit;
        // Each of the five stat bars shows the stat minus any held jump or visit amounts, with a
        // null held array counting as zero.
        for (var i = 0; i < 5; i++)
            _stats[i].Bind(state.Stats[i] - (jumped?[i] ?? 0) - (visited?[i] ?? 0), _run.Caps[i]);
        RefreshBadge();
        RefreshRow();
        Hover(null);
        // The end screen is shown here only when the run is over and _ending is false; Settled
        // clears _ending and refreshes, which reaches this line.
        if (_run.IsOver && !_ending) ShowEnd();
    }

    void ShowEnergy(int change)
    {
        var state = _run.State;
        // Colour thresholds: 50 or more is good, 30 to 49 is a warning, below 30 is bad.
        var color = state.Energy >= 50 ? CareerTheme.Good : state.Energy >= 30 ? CareerTheme.Warn : CareerTheme.Bad;
        _energy.Cost = change < 0 ? CareerTheme.Bad : null;
        // The preview delta is clamped to the bar's range. For example, energy 20 with change -30
        // clamps to 0, giving a delta of -20 and not -30.
        _energy.Set(state.Energy, state.EnergyMax, color,
            Math.Clamp(state.Energy + change, 0, state.EnergyMax) - state.Energy);
        FoldEnergy(color, Math.Clamp(state.Energy + change, 0, state.EnergyMax) - state.Energy);
    }

    void Hover(CareerAction action)
    {
        // While the race picker is open, plain hovering is ignored.
        if (_racePicker == null) ShowHover(action);
    }

    void ShowHover(CareerAction action)
    {
        _rowPeek = null;
        if (_preview == null)
        {
            _card.Visible = false;
            _overlay.Path = null;
            ShowRowPick(null);
            return;
        }
        // The option is matched on action.Option; a null action clears the hover and the gains
        // preview.
        var option = action == null ? null : _preview.Options.FirstOrDefault(x => x.Action == action.Option);
        _hover = option?.Action;
        ShowGains(option);
        var facilities = _content.Rules.Facilities;
        // Only Train options draw a trail, which starts at the racer's spot and follows the
        // facility's path.
        var index = option is { Action.Kind: ActionKind.Train } ? Array.FindIndex(facilities, f => f.Key == option.Action.Facility) : -1;
        _overlay.Path = index >= 0 && index < CampLayout.Trails.Length
            ? CampLayout.Trails[index].Path.Prepend(CampLayout.Racer).Select(CampLayout.ToScreen).ToArray()
            : null;
        if (_racePicker != null) RaceCard(option);
        else
        {
            _card.Visible = false;
            ShowRowPick(option);
        }
    }

    void ShowGains(Option o)
    {
        var previewed = o == null || _preview == null ? null : CampRowModel.Preview(_run, _preview, o.Action);
        // Stat gains are flagged as friendship gains only when the bond multiplier is above 100
        // and that stat's bond gain is positive.
        var friendship = o?.BondMultiplier > 100;
        for (var i = 0; i < 5; i++)
            _stats[i].Preview(o?.Gains[i] ?? 0, friendship && o?.BondGains?[i] > 0);
        ShowEnergy(previewed?.Energy ?? 0);
    }

    void KeepCardOnScreen()
    {
        var needed = _card.GetCombinedMinimumSize();
        // On phones the card's bottom limit is the safe area's bottom minus 8; elsewhere it is a
        // fixed 712.
        var ceiling = CareerTheme.Phone ? PhoneScreen.SafeRect(_hud).End.Y - 8 : 712;
        // The card sits at CardTop unless its needed height would cross the limit, in which case
        // it is moved up just enough to fit.
        _card.Position = new Vector2(_card.Position.X, Mathf.Min(CardTop, ceiling - needed.Y));
        _card.Size = needed;
    }

    void RaceCard(Option option)
    {
        // Old children are detached right away, not only queued, so the new column's size is
        // measured without them.
        foreach (var child in _card.GetChildren(false))
        {
            _card.RemoveChild(child);
            child.QueueFree();
        }
        _card.Visible = option?.Race != null;
        if (option?.Race is not { } race) return;
        var column = VBox(8);
        _card.AddChild(column);
        column.AddChild(CareerTheme.Text(CareerShown.Shown(race.Race).ToUpperInvariant(), CareerTheme.Display, 28, CareerTheme.Readable(CareerTheme.Accent)));
        column.AddChild(CareerTheme.Text(race.Venue?.Label ?? race.Course.Name, CareerTheme.LabelSemi, 18, CareerTheme.Ink));
        column.AddChild(CareerTurns.Line(race.Course, 16));
        column.AddChild(CareerTheme.Text(race.Race.Goal
            ? GameText.Format("camp.card.tier-favourite-goal", CampExplain.Args(("tier", CareerShown.Shown(race.Tier)), ("favourite", race.Favourite), ("need", race.Race.NeedText)))
            : GameText.Format("camp.card.tier-favourite", CampExplain.Args(("tier", CareerShown.Shown(race.Tier)), ("favourite", race.Favourite))), CareerTheme.LabelSemi, 17, CareerTheme.Muted));
        if (race.MoodRisk > 0) column.AddChild(CareerTheme.Text(GameText.Format("camp.card.mood-risk", CampExplain.Args(("risk", race.MoodRisk))),
            CareerTheme.LabelSemi, 16, CareerTheme.Muted));
        WatchRows(column, race);
        if (!CareerTheme.Phone) return;
        // The usable width runs from the card's left edge to the safe area's right edge, less 8
        // and another 32 of margin.
        var width = PhoneScreen.SafeRect(_hud).End.X - 8 - _card.Position.X - 32;
        if (column.GetCombinedMinimumSize().X <= width) return;
        column.CustomMinimumSize = new Vector2(width, 0);
        foreach (var child in column.GetChildren(false))
        {
            // For a row, the label to wrap is the one that expands to fill; only children wider
            // than the available width get word wrap, and a minimum width of 1 lets them shrink.
            var text = child as Label ?? (child as HBoxContainer)?.GetChildren(false).OfType<Label>().FirstOrDefault(l => l.SizeFlagsHorizontal.HasFlag(SizeFlags.ExpandFill));
            if (text != null && ((Control)child).GetCombinedMinimumSize().X > width) (text.AutowrapMode, text.CustomMinimumSize) = (TextServer.AutowrapMode.WordSmart, new Vector2(1, 0));
        }
    }

    void Choose(CareerAction action)
    {
        // Choices are refused while a policy is playing, while a turn is animating, while race
        // results are open, or when the action is not in the current preview.
        if (_policy != null || _busy || _raceResults != null || !Offered(action)) return;
        Play(action);
    }

    /// <summary>
    /// Comparing with true turns a null preview into false.
    /// </summary>
    bool Offered(CareerAction action) => _preview?.Options.Any(o => o.Action == action) == true;

    /// <summary>
    /// With a policy, a beat is 0.9 times the turn delay clamped to 0.8–2.6 seconds, so a delay of
    /// 1 gives 0.9; without one it is 2.4 seconds.
    /// </summary>
    double BeatSeconds => _policy != null ? Math.Clamp(_turnDelay * 0.9, 0.8, 2.6) : 2.4;

    void Play(CareerAction action)
    {
        // First throws if no option matches action.Option, so Play relies on Choose having checked
        // the offer.
        var option = _preview.Options.First(o => o.Action == action.Option);
        _trainSticky = action.Kind == ActionKind.Train;
        // A race returns here only when PlayRace takes it over; otherwise it is played as an
        // ordinary turn below.
        if (action.Kind == ActionKind.Race && PlayRace(action)) return;
        var bond = _content.Partners.Bond;
        // Bonds, stats, level, facility uses and the camp flag are captured before _run.Play so
        // the animation can compare before and after.
        var before = _run.State.Bonds.ToArray();
        _statsBefore = Enumerable.Range(0, 5).Select(i => _run.State.Stats[i]).ToArray();
        var level = _run.Progress.Level;
        var uses = _run.State.FacilityUses.ToArray();
        var camp = _preview.Camp;
        var report = BotRetry(_run.Play(action));
        _reports.Add(report);
        _ending = _run.IsOver;
        // The save is written right after the turn resolves, before any animation runs.
        CareerFiles.WriteSave(_slot, _run.Save());
        _busy = true;
        _card.Visible = false;
        CampTip.Close(true);
        _overlay.Path = null;
        if (action.Kind != ActionKind.Train) RowAway();
        switch (action.Kind)
        {
            case ActionKind.Train:
                var index = Array.FindIndex(_content.Rules.Facilities, f => f.Key == action.Facility);
                // Each staged partner carries its bond fraction before and after the turn, and a
                // hint shows only on a turn that did not fail.
                var staged = option.Partners.Select(p => new StagePartner(_run.Partner(p.Index),
                    p.Name, before[p.Index] / (float)bond.Max, _run.State.Bonds[p.Index] / (float)bond.Max,
                    CareerTheme.BondColor(_run.State.Bonds[p.Index], bond.BondTrainingAt, bond.Max),
                    p.Hint && !report.Failed, RoleOf(p.Index),
                    _run.PartnerCard(p.Index).GoldFrame)).ToList();
                var levelUp = _run.Progress.Level > level ? _run.Progress.Level : 0;
                CampSound.Sfx("Confirm", 1, 0, 0.03);
                if (index >= 0 && index < _spots.Count) Jump(_spots[index]);
                _racer.Beat(0, "Hop", "Idle");
                foreach (var spot in option.Partners)
                    if (spot.Index < _partners.Count)
                        _partners[spot.Index].Beat(0, "Hop", "Idle");
                // The choice history already includes this turn, so the first use of a facility
                // gives variant 0.
                var variant = _run.Choices.Count(c => c == "train:" + action.Facility) - 1;
                var levelRules = _content.Rules.FacilityLevels;
                // Facility level is 1 + uses / Every, capped at Max. With Every 4 and Max 5, 3
                // uses give level 1 and 4 uses give level 2.
                int Normal(int uses) => Math.Min(levelRules.Max, 1 + uses / levelRules.Every);
                // Set to the new level only when this turn crossed a level boundary; otherwise it
                // is 0.
                var facilityUp = index >= 0 && Normal(_run.State.FacilityUses[index]) > Normal(uses[index])
                    ? Normal(_run.State.FacilityUses[index]) : 0;
                ShowStage(index, staged, report, levelUp, option.Level, variant, () => Back(report),
                    facilityUp, camp);
                break;
            case ActionKind.Rest:
                CampSound.Sfx("Confirm", 1, 0, 0.03);
                GetTree().CreateTimer(BeatSeconds * 0.3, true, false, false).Timeout += () => CampSound.Sfx("DUN_Sleep", 1, -2, 0.03);
                GetTree().CreateTimer(BeatSeconds * 0.95, true, false, false).Timeout += () => CampSound.Sfx("_UNK_DUN_Spreading_Light", 1, -6, 0.03);
                _racer.WalkTo(CampLayout.ToScreen(CampLayout.TentDoor), BeatSeconds * 0.3, 0, "Sleep");
                // The night overlay fades in for 35% of a beat, holds for 30% and fades out for
                // 35%, so Back runs after one full beat.
                var tween = CreateTween();
                tween.TweenProperty(_night, "color:a", 0.62f, BeatSeconds * 0.35);
                tween.TweenInterval(BeatSeconds * 0.3);
                tween.TweenProperty(_night, "color:a", 0f, BeatSeconds * 0.35);
                tween.TweenCallback(Callable.From(() => Back(report)));
                break;
            case ActionKind.Picnic:
                var picnic = CampLayout.Picnic.Select(CampLayout.ToScreen).ToArray();
                CampSound.Sfx("Confirm", 1, 0, 0.03);
                GetTree().CreateTimer(BeatSeconds * 0.35, true, false, false).Timeout += () => CampSound.Sfx("DUN_Berry", 1, 0, 0.03);
                GetTree().CreateTimer(BeatSeconds * 0.6, true, false, false).Timeout += () => CampSound.Sfx("DUN_Food", 1, -2, 0.03);
                _racer.WalkTo(picnic[0], BeatSeconds * 0.35, 0, "Hop", "Idle");
                for (var p = 0; p < _partners.Count; p++)
                    _partners[p].WalkTo(picnic[(p + 1) % picnic.Length], BeatSeconds * 0.35, 0, "Idle", "Hop");
                var relax = CreateTween();
                relax.TweenInterval(BeatSeconds);
                relax.TweenCallback(Callable.From(() => Back(report)));
                break;
            case ActionKind.Center:
                PlayCenter(report);
                break;
            default:
                // Action kinds with no animation of their own show the report as a banner without
                // its action part, then return after one beat.
                Banner(report.TextWithout(TurnPart.Action), CareerTheme.Accent);
                var done = CreateTween();
                done.TweenInterval(BeatSeconds);
                done.TweenCallback(Callable.From(() => Back(report)));
                break;
        }
    }

    void ShowStage(int fi, IReadOnlyList<StagePartner> partners, TurnReport report, int levelUp, int level, int variant, Action back, int facilityUp = 0, bool camp = false, int month = -1)
    {
        var facility = _content.Rules.Facilities[fi];
        // Manual play gets 4.2 seconds; with a policy it is 1.75 beats clamped to 1.2–4.2.
        var seconds = _policy == null ? 4.2 : Math.Clamp(BeatSeconds * 1.75, 1.2, 4.2);
        // Scales the wipe's start delay: 1 for manual play, or beats relative to 2.4 clamped to
        // 0.45–1.
        var pace = _policy == null ? 1 : Math.Clamp(BeatSeconds / 2.4, 0.45, 1);
        var sub = partners.Count == 0 ? GameText.Get("camp.stage.solo") : GameText.Format("camp.stage.with", new KeywordArgs().Set("names", string.Join(" · ", partners.Select(p => GameText.Name(p.Species).ToUpperInvariant())), Tone.Plain));
        // The session plays under a wipe named for the facility; StagePlay.Play puts the TrainingStage in
        // under it once the wipe covers the camp.
        var call = new StageCall { owner = this, fi = fi, facility = facility, partners = partners, report = report,
            seconds = seconds, levelUp = levelUp, level = level, month = month, variant = variant,
            facilityUp = facilityUp, camp = camp, back = back };
        var play = new StagePlay { call = call, wipe = new CampWipe { Title = CareerShown.Shown(facility).ToUpperInvariant(), Sub = sub,
            Color = CareerTheme.StatColors[(int)facility.Stat] } };
        play.wipe.Covered += play.Play;
        // The wipe is added after a short delay, and its Covered event then starts the session.
        GetTree().CreateTimer(0.22 * pace, true, false, false).Timeout += () => AddChild(play.wipe);
    }

    bool BotShops()
    {
        // Bot shopping runs at most once per turn, tracked by _shopSettled.
        if (_policy == null || _shopSettled == _run.State.Turn) return false;
        _shopSettled = _run.State.Turn;
        var bought = CareerPolicies.Shop(_run, _policy, _preview);
        if (bought.Count == 0) return false;
        CareerFiles.WriteSave(_slot, _run.Save());
        // Purchases change the run state, so the screen is refreshed before the purchases are
        // shown.
        Refresh();
        ShowBotPurchases(bought);
        return true;
    }

    void Settled(Action then = null)
    {
        // On the final settle of a finished run, a policy gets one last shop with no preview, and
        // Refresh then shows the end screen because _ending is now false.
        if (_run.IsOver && _ending)
        {
            _ending = false;
            if (_policy != null && CareerPolicies.Shop(_run, _policy, null).Count > 0)
                CareerFiles.WriteSave(_slot, _run.Save());
            Refresh();
        }
        _busy = false;
        then?.Invoke();
        GuideCheck();
    }

    void MakeRacer()
    {
        if (GodotObject.IsInstanceValid(_racer)) _racer.QueueFree();
        // Right after a race with an unshown evolution offer, the racer keeps the offer's From
        // species until that offer's turn is recorded in _evolutionShown.
        var species = _fromRace && _run.PendingEvolution is { } offer && offer.Turn != _evolutionShown
            ? _pack.GetSpecies(offer.From)
            : _run.Species;
        _racerSpecies = species;
        _racer = CampMon.Make(species, _run.Start.Shiny, 2);
        _racer.Position = CampLayout.ToScreen(CampLayout.Racer);
        _racer.Beat(0, "Idle");
        _mons.AddChild(_racer);
    }

    void Back(TurnReport report)
    {
        _chasing = report.Chase;
        _hatching = report.Hatch != null;
        Refresh();
        // Pops run only while the run continues, and the success flag is set only for a training
        // turn that did not fail.
        if (!_run.IsOver) Pops(report, report.Action.Kind == ActionKind.Train && !report.Failed);
        AfterTurn(report, () => Settled());
    }

    static void Jump(Control tag)
    {
        // Centring the pivot makes the tag scale from its middle.
        tag.PivotOffset = tag.Size / 2;
        var tween = tag.CreateTween();
        tween.TweenProperty(tag, "scale", new Vector2(1.25f, 1.25f), 0.06);
        tween.TweenProperty(tag, "scale", Vector2.One, 0.2).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    bool PlayRace(CareerAction action)
    {
        // A policy that is not watching races returns false, so the race plays as an ordinary
        // turn.
        if (_policy != null && !_watchRaces) return false;
        if (_policy == null)
        {
            // A rival intro, when OpenRival shows one, runs first and then opens the paddock (or
            // runs the race for a policy); when it returns false, the next step opens directly.
            if (!OpenRival(action, () => OpenPaddock(action))) OpenPaddock(action);
        }
        else if (!OpenRival(action, () => RunRace(action))) RunRace(action);
        return true;
    }
}
