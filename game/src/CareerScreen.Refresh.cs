/*
 * Rebuilds the whole career view from the run each time `Refresh` is called, and routes player and
 * bot input into actions and side panels. `Refresh` takes a fresh preview of the turn and rewrites
 * every label, chip, card and stat bar from `_run` and that preview. `Hover` only restyles what
 * `Refresh` built and previews gains and energy, while `Choose` and the race, calendar and goals
 * openers check the shared `_policy`, `_raceResults`, `_moment` and `_end` fields first. Each
 * panel's close handler clears `_moment` and calls `Refresh` again, unless the race picker closes
 * with a race picked, in which case that race is played.
 */
namespace TorsaTec.Game;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

/// <summary>The career view.</summary>
public partial class CareerScreen : Control
{
    /// <summary>The evolution offer still waiting on the player, unless it was
    /// settled on this turn.</summary>
    private EvolutionOffer? EvolutionWaits =>
        _run.PendingEvolution is { } now && _evolveSettled != _run.State.Turn ? now : null;

    /// <summary>
    /// Rebuilds everything from current state; each container is emptied with `QueueFree` before
    /// refilling, so repeated calls never stack duplicate children.
    /// </summary>
    private void Refresh()
    {
        var st = _run.State;
        var rules = _content!.Rules;
        // Once the run is over there is no preview, and every later `_preview?.` check then leaves
        // options disabled and layout spots empty.
        _preview = _run.IsOver ? null : _run.Preview();
        _pick = null;
        _clock = 0;
        // Per-turn pick and timing state is reset here, so a stale choice never carries into the
        // new turn.
        _shotTaken = false; // a new turn is a new press.
        if (_run.IsOver)
        {
            // Once the run is over, the date line says how it ended.
            _year.Text = _run.State.Ended != null ? GameText.Get("career.main.over")
                : GameText.Get("career.main.complete");
            _month.Text = GameText.Get("scenario.date.finals");
        }
        else
        {
            _year.Text = CareerScreenWords.Year(_content, st.Turn).ToUpperInvariant();
            _month.Text = CareerScreenWords.Half(_content, st.Turn);
        }
        // The shown turn is capped at the rule's turn count in case the state's turn runs past it.
        _turn.Text = Math.Min(st.Turn, rules.Turns).ToString();
        _turnOf.Text = $"/{rules.Turns}";
        // The current turn counts as left: with 72 turns, turn 1 shows 72 and turn 72 shows 1.
        _left.Text = _run.IsOver ? "0" : Math.Max(0, rules.Turns - st.Turn + 1).ToString();
        _camp.Visible = _preview?.Camp == true;

        // With no next goal, the line reads missed if the run ended early and cleared otherwise.
        var goal = _run.NextGoal;
        _goalName.Text = goal != null
            ? GameText.Format("career.main.goal-line", new KeywordArgs()
                .Set("name", CareerShown.Shown(goal), Tone.Plain)
                .Set("need", goal.NeedText, Tone.Plain))
            : st.Ended != null ? GameText.Get("career.main.goal-missed")
            : GameText.Get("career.main.goal-cleared");
        _goalName.AddThemeColorOverride("font_color", goal != null ? CareerTheme.Ink : CareerTheme.Muted);
        // Turns until the goal: with the goal on turn 24 and the state on turn 20 this shows 4; on
        // turn 24 it shows the now text.
        _goalTurns.Text = goal == null ? "—"
            : goal.Turn == st.Turn ? GameText.Get("career.main.goal-now")
            : (goal.Turn - st.Turn).ToString();
        _goalTurns.AddThemeColorOverride("font_color",
            goal == null ? CareerTheme.Muted : goal.Turn == st.Turn ? CareerTheme.Readable(CareerTheme.Accent) : CareerTheme.Ink);
        // Own goals replace the generic caption with their own mark and colour.
        _goalCaption.Text = goal?.Own != null
            ? GameText.Format("career.main.goal-caption-own", new KeywordArgs().Set(
                "goal", CareerOwnGoalLook.Mark(_run, goal, false), Tone.Plain))
            : GameText.Get("career.main.goal-caption");
        _goalCaption.AddThemeColorOverride("font_color",
            CareerTheme.Readable(goal?.Own != null ? CareerOwnGoalLook.Color(_run, goal) : CareerTheme.Accent));
        // While an evolution offer waits, the portrait and name show the species it would evolve
        // from, and the stats further down show pre-evolution values.
        var pendingNow = EvolutionWaits;
        var species = pendingNow != null ? _run.Pack.GetSpecies(pendingNow.From) : _run.Species;
        // The frame and name shadow take the colour of the species' first type.
        var kind = CareerTheme.TypeColor(species.Types[0]);
        _portrait.Texture = CareerArt.Portrait(species, _run.Start.Shiny);
        _portraitFrame.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, kind, 2, 2, false, 8));
        // A shiny trainee's name carries the shiny prefix.
        var shownName = _run.Start.Shiny ? CareerScreenWords.ShinyName(GameText.Name(species)) : GameText.Name(species);
        _name.Text = shownName.ToUpperInvariant();
        FitName(); // one line, shrink to fit
        // On a light skin the shadow is the type colour at 35% alpha; otherwise it is that colour
        // darkened.
        _name.AddThemeColorOverride("font_shadow_color", CareerTheme.Skin.Light ? new Color(kind, 0.35f) : kind.Darkened(0.2f));
        _name.AddThemeConstantOverride("shadow_offset_x", 0);
        _name.AddThemeConstantOverride("shadow_offset_y", 2);

        foreach (Node child in _types.GetChildren(false)) child.QueueFree();
        foreach (string type in species.Types)
        {
            var c = CareerTheme.TypeColor(type);
            _types.AddChild(CareerTheme.Chip(GameText.TypeName(type).ToUpperInvariant(), c, 13, CareerTheme.TextOn(c)));
        }

        _skillPoints.Text = st.SkillPoints.ToString();
        _energyValue.Text = $"{st.Energy}/{st.EnergyMax}";
        // Draws the bar with no previewed change; `Hover` later redraws it with one.
        ShowEnergy(0);
        var mood = CareerTheme.MoodColor(st.Mood);
        _mood.AddThemeStyleboxOverride("panel", CareerTheme.Box(mood, null, 10, 1));
        foreach (Node child in _mood.GetChildren(false)) child.QueueFree();
        _mood.AddChild(CareerTheme.Text(Hud.MoodName(st.Mood).ToUpperInvariant(), CareerTheme.Label, 16, CareerTheme.TextOn(mood)));
        // The training percentage is looked up by the mood's numeric value.
        _moodNote.Text = GameText.Format("career.main.mood-training", new KeywordArgs()
            .Set("pct", rules.MoodPercent[(int)st.Mood].ToString(), Tone.Plain));
        ShowNature();
        CareerCoachLook.FillCoached(_coachedRow, _run);

        // The week's global conditions, one chip each.
        foreach (Node child in _conditions.GetChildren(false)) child.QueueFree();
        foreach (var c in _run.Conditions)
            _conditions.AddChild(CareerMoment.ConditionChip(c, 14));
        // The row hides itself when the run has no conditions.
        _conditionsRow.Visible = _run.Conditions.Count > 0;

        // Balls under the trainer's name, with the caught tally.
        foreach (Node child in _balls.GetChildren(false)) child.QueueFree();
        _balls.AddChild(CareerWildLook.Balls(_run.Balls));
        _caught.Text = _run.Catches.Count.ToString();
        // The finds in the bag.
        foreach (Node child in _bag.GetChildren(false)) child.QueueFree();
        var bag = _run.Items;
        // The bag control is only built when the bag has finds.
        if (bag.Count > 0) _bag.AddChild(CareerFindLook.Bag(bag));
        _bagRow.Visible = bag.Count > 0;
        // One use button per stone on offer.
        foreach (Node child in _useRow.GetChildren(false)) child.QueueFree();
        // No stone buttons are offered once the run is over.
        var stones = _run.IsOver ? Array.Empty<StoneOffer>() : _run.Stones;
        foreach (var stone in stones)
        {
            CareerCard chip = CareerFindLook.UseButton(stone, _policy == null);
            // The foreach variable is fresh on each pass, so each button opens its own stone.
            chip.Chosen += () => OpenStone(stone, false);
            _useRow.AddChild(chip);
        }
        _useRow.Visible = stones.Count > 0;

        // The egg and the notices rows show only when there is something to say.
        foreach (Node child in _eggRow.GetChildren(false)) child.QueueFree();
        if (_run.Egg is { } egg)
        {
            var row = CareerEggLook.Row(_run, egg);
            row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _eggRow.AddChild(row);
        }
        _eggRow.Visible = _run.Egg != null;
        foreach (Node child in _noticeRow.GetChildren(false)) child.QueueFree();
        if (CareerLureLook.Notices(_run) is { } notices) _noticeRow.AddChild(notices);
        // Visibility follows the run's notice count, not whether `Notices` returned a control.
        _noticeRow.Visible = _run.Notices.Count > 0;

        foreach (Node child in _deck.GetChildren(false)) child.QueueFree();
        var bond = _content!.Partners.Bond;
        // Partner slots are matched by index, and `st.Bonds[i]` is read for slot `i`, so bonds and
        // deck must stay in the same order.
        for (var i = 0; i < _run.Deck.Count; i++)
        {
            // A partner is away when the layout gives it a spot with no facility; without a
            // preview the spot is null, so it is neither away nor bond training.
            var spot = _preview?.Layout.FirstOrDefault(s => s.Index == i);
            var (lean, soft) = CareerPartnerChip.LeanOf(_content.PartnerLean(_run.Deck[i].Nature));
            _deck.AddChild(new CareerPartnerChip
            {
                Portrait = CareerArt.Portrait(_run.Partner(i)),
                Bond = st.Bonds[i], BondAt = bond.BondTrainingAt, BondMax = bond.Max,
                Frame = CareerTheme.StatColors[(int)_run.PartnerSpecialty(i).Stat], Face = 40,
                Away = spot != null && spot.Facility == null,
                LeanUp = lean, LeanDown = soft,
                BondTraining = spot?.BondTraining == true,
                Tip = CareerRainbowLook.Partner(_run, i, spot),
                Role = _run.PartnerCard(i) is { Own: true, Role: not null } mine ? mine.Role : null,
                GoldFrame = _run.PartnerCard(i).GoldFrame,
                StoryGold = _run.StoryGiven(i).Any(h => h.Gold),
            });
        }
        if (_run.Deck.Count == 0)
            _deck.AddChild(CareerTheme.Text(GameText.Get("career.main.no-partners"),
                CareerTheme.LabelSemi, 15, CareerTheme.Muted));
        ShowLog();

        // All highlights are cleared first, since hover state from the previous turn would
        // otherwise stick.
        foreach (var c in _cards) c.Hot = false;
        for (var i = 0; i < _cards.Count; i++)
        {
            // A facility card is enabled only when the preview offers a training action at that
            // facility's key.
            var opt = _preview?.Options.FirstOrDefault(o =>
                o.Action.Kind == ActionKind.Train && o.Action.Facility == _cards[i].Facility.Key);
            _cards[i].SetEnabled(opt != null);
            if (opt != null) _cards[i].Bind(_run, opt);
            else _cards[i].Clear(_run.FacilityLevel(i),
                _preview == null ? "" : RaceOption()?.Race?.Race.Goal == true
                    ? GameText.Get("career.main.goal-race-today") : GameText.Get("career.main.not-this-turn"));
            // The caught Pokémon roaming this facility, if any.
            _cards[i].ShowWild(_run, _preview?.Wild is { } wild && wild.Facility == _cards[i].Facility.Key ? wild : null);
        }

        var rest = _content.Rules.Rest;
        // The rest card's subtitle shows the lowest and highest energy a rest can give.
        _restSub.Text = GameText.Format("career.main.rest-sub", new KeywordArgs()
            .Set("min", rest.Energy.Min().ToString(), Tone.Plain)
            .Set("max", rest.Energy.Max().ToString(), Tone.Plain));
        _rest.SetEnabled(Offered(CareerAction.Rest));
        _rest.Hot = false;
        _picnicSub.Text = GameText.Format("career.main.picnic-sub", new KeywordArgs()
            .Set("energy", _content.Rules.Picnic.Energy.ToString(), Tone.Plain));
        _picnic.SetEnabled(Offered(CareerAction.Picnic));
        _picnic.Hot = false;
        var race = CardRace();
        _race.SetEnabled(race != null);
        _race.Hot = false;
        // A booked race is the plan kept; a plan whose race is closed today
        // has been declined.
        var goaled = race?.Race?.Race.Goal == true;
        var plan = _preview == null ? null : _run.PlanFor(_preview.Turn);
        var planned = plan != null && race?.Race?.Race.Key == plan;
        var declined = plan != null && !planned && _preview!.Closed.Any(c => c.Race.Key == plan);
        // Only a goal race defined as one of the player's own goals gets its own title, colour and
        // tooltip.
        var ownSkinned = goaled && race?.Race?.Race.Own != null ? race!.Race!.Race : null;
        _raceTitle.Text = ownSkinned != null ? CareerOwnGoalLook.Mark(_run, ownSkinned, false) :
            goaled ? GameText.Get("career.main.goal-race") : GameText.Get("career.main.race");
        _raceTitle.AddThemeColorOverride("font_color", race == null ? CareerTheme.Muted
            : ownSkinned != null ? CareerTheme.Readable(CareerOwnGoalLook.Color(_run, ownSkinned))
            : goaled ? CareerTheme.Readable(CareerTheme.Accent) : CareerTheme.Ink);
        _raceTitle.TooltipText = ownSkinned != null ? CareerRankLook.Wrap(CareerOwnGoalLook.Why(_run, ownSkinned), 62) : "";
        // Mouse input is caught only when there is an own-goal tooltip to show.
        _raceTitle.MouseFilter = ownSkinned != null ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        _raceName.Text = race?.Race?.Race is { } shownRace ? CareerShown.Shown(shownRace) : "";
        FitRaceName();
        _raceSub.Text = race?.Race is { } rw
            ? WhereText(rw) + "\n" + string.Join(" · ", RaceFacts(rw))
            : GameText.Get("career.main.no-race");
        _raceWatch.Bind(_run, race?.Race is { } raceW ? RaceWatchers.Watchers(_run, raceW, _preview) : null);
        _raceSavvy.Bind(_run, race?.Race?.Savvy);
        _raceKit.Bind(_run, race?.Race);
        // The other races today and the closed ones sit behind the race count tab.
        _raceMore.Show(CareerRacePicker.Wanted(_preview)
            ? _preview!.Races.Count() + _preview.Closed.Count : 0, planned ? true : declined ? false : null);

        // Today's other options are rebuilt from the preview.
        foreach (var (_, card) in _extraCards) card.QueueFree();
        _extraCards.Clear();
        // Only non-core options without a race become extra cards.
        foreach (var opt in _preview?.Options.Where(o => !IsCore(o.Action.Kind) && o.Race == null) ?? Enumerable.Empty<OptionPreview>())
        {
            var (card, detail) = ActionCard(opt.Label.ToUpperInvariant(), opt.Action, 150, 1.2f);
            // A cure option reads as the cure, plus the energy change when it is not zero; other
            // options show only a non-zero energy change or nothing.
            detail.Text = opt.Cures != null
                ? GameText.Format("career.main.cures", new KeywordArgs().Set(
                    "condition", _content.Events.ConditionName(opt.Cures), Tone.Plain))
                  + (opt.Energy != 0 ? $" · {GameText.Format("career.main.energy-change", new KeywordArgs().Set("change", CareerTheme.Signed(opt.Energy), Tone.Plain))}" : "")
                : opt.Energy == 0 ? "" : GameText.Format("career.main.energy-change", new KeywordArgs().Set("change", CareerTheme.Signed(opt.Energy), Tone.Plain));
            _actions.AddChild(card);
            // Each new card is inserted at the race card's index, pushing the race card right, so
            // the extras keep preview order just before it.
            _actions.MoveChild(card, _race.GetIndex());
            _extraCards.Add((opt.Action, card));
        }

        // While an evolution waits, each stat shows its value minus the evolution's jump, floored
        // at 0, with the caps and growth that apply if it is cancelled: stat 300 with a jump of 40
        // shows 260.
        for (var i = 0; i < 5; i++)
        {
            if (pendingNow != null)
                _stats[i].Bind(Math.Max(0, st.Stats[i] - (pendingNow.Jump?[i] ?? 0)), pendingNow.CapsIfCancelled[i],
                               pendingNow.GrowthIfCancelled[i]);
            else _stats[i].Bind(st.Stats[i], _run.Caps[i], _run.Growth[i]);
        }

        // Race results take precedence, then a pending moment; the end screen only opens when
        // neither is shown and the run is over.
        if (_raceResults == null && !ShowMoment() && _run.IsOver) ShowEnd();
    }

    /// <summary>Where the race is: the venue's label, or the course name when
    /// there is no venue.</summary>
    private static string WhereText(RacePreview r) => r.Venue?.Label ?? r.Course.Name;

    /// <summary>The race card's facts: its tier and favourite rank, then the
    /// goal's need and the mood risk when they apply.</summary>
    private static IEnumerable<string> RaceFacts(RacePreview rp)
    {
        yield return CareerShown.Shown(rp.Tier);
        yield return GameText.Format("career.main.race-fav", new KeywordArgs().Set("rank", rp.Favourite.ToString(), Tone.Plain));
        // The need and the mood risk are added only for goal races and for a risk above zero.
        if (rp.Race.Goal) yield return GameText.Format("career.main.race-goal", new KeywordArgs().Set("need", rp.Race.NeedText, Tone.Plain));
        if (rp.MoodRisk > 0) yield return GameText.Format("career.main.race-risk", new KeywordArgs().Set("pct", rp.MoodRisk.ToString(), Tone.Plain));
    }

    /// <summary>Fits the name to one line.</summary>
    private void FitName()
    {
        // Before layout has given the label a width, 170 is used; 8 is taken off as margin.
        CareerTheme.Fit(_name, (_name.Size.X > 0 ? _name.Size.X : 170) - 8, 30, 18);
    }


    /// <summary>Draws the energy bar, with a previewed change.</summary>
    private void ShowEnergy(int change)
    {
        var st = _run.State;
        // At 50 energy or more the bar is good, from 30 to 49 a warning, and below 30 bad.
        var col = st.Energy >= 50 ? CareerTheme.Good : st.Energy >= 30 ? CareerTheme.Warn : CareerTheme.Bad;
        // The previewed change is clamped so the bar stays within range: energy 90 of 100 with a
        // change of +20 previews +10.
        _energy.Set(st.Energy, st.EnergyMax, col, Math.Clamp(st.Energy + change, 0, st.EnergyMax) - st.Energy);
    }

    /// <summary>Replays the turn's reports and answers in the log.</summary>
    private void ShowLog() => _log.Retell(_run, _reports, _answers, EvolutionWaits != null);

    /// <summary>Highlights the hovered action's card and previews its gains
    /// and energy.</summary>
    private void Hover(CareerAction? action)
    {
        // Without a preview, once the run is over, hovering does nothing.
        if (_preview == null) return;
        var opt = action == null ? null : _preview.Options.FirstOrDefault(o => o.Action == action);
        foreach (var c in _cards) c.Hot = opt != null && opt.Action.Kind == ActionKind.Train && c.Facility.Key == opt.Action.Facility;
        _rest.Hot = opt?.Action.Kind == ActionKind.Rest;
        _picnic.Hot = opt?.Action.Kind == ActionKind.Picnic;
        // The race kind is matched by its enum name rather than by value.
        _race.Hot = opt != null && opt.Action.Kind.ToString() == "Race";
        foreach (var (a, c) in _extraCards) c.Hot = opt != null && opt.Action == a;
        // With no matching option, every stat preview and the energy preview are reset to zero.
        for (var i = 0; i < 5; i++) _stats[i].ShowPreview(opt?.Gains[i] ?? 0);
        ShowEnergy(opt?.Energy ?? 0);
    }

    private void Choose(CareerAction action)
    {
        // Input is ignored while a policy plays, results or a moment are open, or the action is
        // not offered this turn.
        if (_policy != null || _raceResults != null || _moment != null || !Offered(action)) return;
        Play(action);
    }

    /// <summary>Plays the card's race straight away when no picker is wanted,
    /// else opens the race picker.</summary>
    private void OpenRaces()
    {
        var races = CardRace();
        if (races == null) return;
        if (!CareerRacePicker.Wanted(_preview))
        {
            // With no picker wanted, the card's race goes through `Choose`, so its gates still
            // apply.
            Choose(races.Action);
            return;
        }
        if (_policy == null && _raceResults == null && _moment == null) OpenPicker(null);
    }

    /// <summary>Opens the race picker; a pending event is shown first.</summary>
    private void OpenPicker(CareerAction? bot)
    {
        // A pending event takes the turn first, and the picker is not opened this time.
        if (_run.PendingEvent != null) { ShowMoment(); return; }
        var picker = new CareerRacePicker
        {
            Run = _run,
            Preview = _preview!,
            Interactive = bot == null,
            Planned = _run.PlanFor(_preview!.Turn),
        };
        picker.Closed += () =>
        {
            _moment = null;
            // If no race is picked on close, the view is refreshed instead.
            if (picker.Picked is { } allRaces) Play(allRaces);
            else Refresh();
        };
        Open(picker);
    }


    /// <summary>Opens the calendar panel; plan changes are saved at once.</summary>
    private void OpenCalendar()
    {
        if (_raceResults != null || _moment != null || _end != null) return;
        var panel = new CareerCalendarPanel { Run = _run };
        // Each plan change writes the save to the slot at once, not when the panel closes.
        panel.PlansChanged += () => CareerFiles.WriteSave(_slot, _run.Save());
        panel.Closed += () => { _moment = null; Refresh(); };
        Open(panel);
    }

    /// <summary>Opens the goals panel.</summary>
    private void OpenGoals()
    {
        if (_raceResults != null || _moment != null || _end != null) return;
        var panel = new CareerGoalsPanel { Run = _run };
        panel.Closed += () => { _moment = null; Refresh(); };
        Open(panel);
    }

    /// <summary>Demo aid: once a turn listed for the goals demo is reached,
    /// clicks the goal box and runs the goals panel's demo. Turns not yet
    /// used fire in order.</summary>
    private bool GoalsDemo()
    {
        if (_goalsDemoArg == null || _run.IsOver) return false;
        // Returns false unless at least one listed turn at or before the current turn has not
        // fired: with turns 5 and 10, turn 12 and 5 done, turn 10 is found.
        if (_goalsAt.Where(t => t <= _run.State.Turn && !_goalsDemoDone.Contains(t)).DefaultIfEmpty(-1).Max() < 0) return false;
        // Every reached turn is marked done, so several passed turns fire only once, together.
        _goalsDemoDone.UnionWith(_goalsAt.Where(t => t <= _run.State.Turn));
        var press = _goalBox.GetGlobalRect().GetCenter();
        var vp = GetViewport();
        // A move, then a press and a release, are pushed at the goal box's centre, as a real click
        // would arrive.
        var move = new InputEventMouseMotion { Position = press, GlobalPosition = press };
        vp.PushInput(move, true);
        foreach (bool down in new[] { true, false })
        {
            var click = new InputEventMouseButton
            {
                Position = press, GlobalPosition = press, ButtonIndex = MouseButton.Left,
                Pressed = down, ButtonMask = down ? MouseButtonMask.Left : 0
            };
            vp.PushInput(click, true);
        }
        // The goals panel is only opened if it is not already the open moment.
        if (_moment is not CareerGoalsPanel) OpenGoals();
        (_moment as CareerGoalsPanel)?.Demo(press, int.TryParse(_goalsDemoArg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var which) ? which : -1);
        return true;
    }
}
