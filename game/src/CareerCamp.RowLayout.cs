using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// PokéTown. The racer walks, the dock at the bottom has every choice on
/// it, and a growing sheet of the week's chat rolls up the right. Pressing
/// something walks the racer over, tells you what it does, and does it
/// when you confirm (mockup-v3 `camp-final.html`).
///
/// The band above the dock lights up with what the cursor is resting on —
/// `CampRowSpot` owns the per-spot part of that, and this file owns the
/// layout, the cursor and the step-through.
/// </summary>
public partial class CareerCamp : Control
{
    /// <summary>
    /// Walks up from the labelled node to the nearest focusable PanelContainer, which is the card
    /// itself; null when no ancestor qualifies or the label is not found.
    /// </summary>
    private static Control CardFor(Node menu, string text)
    {
        Node node = Labelled(menu, text);
        while (node != null && !(node is PanelContainer { FocusMode: FocusModeEnum.All }))
            node = node.GetParent();
        return node as Control;
    }

    /// <summary>
    /// Pick a race. An event race and the last race of the day open the PickRace
    /// sheet — its own card, the dock hidden behind it; a pinned day's race
    /// takes the confirm's direct entry (`§2.1`). The bot and the demo skip it;
    /// the first race has nothing to pick yet (U.6).
    /// </summary>
    private bool RacesToPick => CareerRacePicker.Wanted(_preview);
    /// <summary>
    /// The way into the race window from the dock: a day with races to pick
    /// (`RacesToPick`) opens the picker, and so does a day with the week's
    /// gambit to set — the turn preview carries one date field of each, and
    /// the sheet has both (`AIM.md` §5.4). Every other day takes the option's
    /// confirm directly (`AIM.md` §10.2.4).
    /// </summary>
    private void OpenRaces()
    {
        // On a day with nothing to pick, the race option's action is confirmed straight away; if
        // there is no option, nothing happens.
        OptionPreview option = RaceOption();
        if (!RacesToPick)
        {
            if (option != null) Choose(option.Action);
            return;
        }
        // The picker is refused under a bot, while busy, or with results or a picker already open,
        // so two sheets can never stack.
        if (_policy != null || _busy || _raceResults != null || _racePicker != null) return;
        _card.Visible = false;
        CampTip.Close();
        var picker = new CampRacePicker { Run = _run, Preview = _preview };
        picker.Previewed += ShowHover;
        picker.Picked += action =>
        {
            ShutRaces();
            Choose(action);
        };
        picker.Closed += () =>
        {
            ShutRaces();
            // Closing the picker without a pick resets the idle clock and clears the hover, the
            // same way the rival card's Back does.
            _clock = 0;
            Hover(null);
        };
        _racePicker = picker;
        _busy = true;
        CampSound.Sfx("Confirm", 1f, 0f, 0.03);
        Lift(true);
        _fx.AddChild(picker);
    }
    private void ShutRaces() { _racePicker = null; _busy = false; Lift(false); }
    /// <summary>
    /// Raising the row's node above the panels paints its whole subtree on top
    /// of them — and the chips stay mounted with `modulate.a` at 0, which is
    /// transparent, not absent — so the panels are what move, not the node the
    /// panels sit in: the chips are part of the dock, and raising them' whole
    /// node lifted the dead footer slot with them. A raised row hovers — its
    /// subtree with `MouseFilter.Ignore` in it takes no pointer events, so a
    /// pane only gets the scrim's tap. The scrim covers the turn stats (which
    /// sit on top of any HUD) but NOT the date window, which is why turning the
    /// pen this way left the menu over the sheet. The dock is HUD too:
    /// opening the Pen has to lift it above the window and the strip as well,
    /// or the window slides out from under the sheet while the menu stays put
    /// (`§12.1`).
    /// </summary>
    private void Lift(bool on)
    {
        // The strip and date window go up to 1 and the card to 2, so the card stays above both
        // while the picker is open; off puts all three back at 0.
        foreach (Control control in new[] { _statStrip, _dateWindow }) control.ZIndex = on ? 1 : 0;
        _card.ZIndex = on ? 2 : 0;
    }

    /// <summary>
    /// The whole camp for the demo. Pressing a row walks the racer over and
    /// says what it does; the button presses that line (docs/demo.md).
    /// </summary>
    private void PlayToRaces()
    {
        if (_demoRaces < 0) return;
        PlayDemoBot(p =>
            _run.State.Turn >= _demoRaces && CareerRacePicker.Wanted(p));
    }

    /// <summary>
    /// The races demo: the same week, walked down to the last
    /// race, then the picker shown with one pick lit — the race it picked on
    /// (the name ticked, the pen a face's width), or INTERNAL while it still
    /// lacks the entry — and one pick click opens the tier's first battle,
    /// ticking on the news. A day whose pick is already entered draws the
    /// card and the name's tick with no lit pen, and moves on.
    /// </summary>
    private void PlayRacesDemo()
    {
        DemoPointer();
        // With nothing to pick, the demo ends here rather than clicking into a direct race entry.
        if (!RacesToPick) { FinishDemo(); return; }
        Shot("races-tag");
        DemoClick(RaceControl, 0.9, () =>
        {
            CampRacePicker picker = _racePicker;
            // If the click did not open a picker, the demo ends instead of pressing a pick on a
            // null sheet.
            if (picker == null) { FinishDemo(); return; }
            Shot("races");
            DemoPress(DemoPick(picker, "map0"), () => DemoPicked(picker));
        });
    }

    /// <summary>
    /// Plays the steady bot up to the requested turn — stopping early at a
    /// move-teaching event when the partner-move demo is on — then saves.
    /// </summary>
    private void PlayToTurn()
    {
        if (_botTo < 0) return;
        var steady = CareerPolicies.Get("steady", _run.Start.Seed);
        // The bot stops at the target turn, at the end of the run, or, with the partner-move demo
        // on, at the first pending teaching event.
        while (!_run.IsOver && _run.State.Turn < _botTo
               && (!_demoPartnerMove || TeachIndex(_run.PendingEvent) == null))
            _reports.Add(CareerPolicies.PlayTurn(_run, steady).Report);
        CareerFiles.WriteSave(_slot, _run.Save());
        // Marks the pending evolution as already shown so the camp does not replay it after the
        // bot run; -1 when there is none.
        _evolutionShown = _run.PendingEvolution?.Turn ?? -1;
    }

    /// <summary>
    /// Play the race it was advancing to, again: the record trades the old
    /// report for the new one (`CareerRaceDay.Retry`), and because camp plays
    /// its race itself rather than through a session, the next turn has to be
    /// saved before the screen is in the race's hands — otherwise a slot
    /// bounced out of the race would be left with the race unrun. The curtain
    /// explains the pause (U.6): read, simulated and rebuilt before the race.
    /// </summary>
    private void RetryRace(RaceDay day)
    {
        _raceResults = null;
        _busy = true;
        // Process and input are stopped so that no dock action can run while the retry is being
        // simulated.
        SetProcess(false);
        SetProcessUnhandledInput(false);
        LoadingCurtain.Drop(this, CareerShown.Shown(day.Race));
        LoadingCurtain.Run<RaceDay>(this,
            () => CareerRaceDay.Retry(_run, day),
            again =>
            {
                // The last report for the same turn and race is replaced, so the list holds one
                // result per race; if none is found, the new report is appended.
                int earlier = _reports.FindLastIndex(r =>
                    r.Turn == day.Report.Turn
                    && r.Race == day.Report.Race);
                if (earlier >= 0) _reports[earlier] = again.Report;
                else _reports.Add(again.Report);
                _ending = _run.IsOver;
                // The save is written before handing over to the race, so a slot that leaves the
                // race still has the retried result.
                CareerFiles.WriteSave(_slot, _run.Save());
                GD.Print($"Ran the {day.Race.Name} again (turn {day.Report.Turn}): " +
                         $"{CareerRun.Ordinal(day.Placing)}, then {CareerRun.Ordinal(again.Placing)}");
                // Race screenshots are passed on only when a shot folder, shot times and this turn
                // are all wanted.
                bool wanted = _shotDir != null && _raceShots.Length > 0 && ShotWanted(again.Report.Turn);
                CareerLaunch.ToRace(this, new CareerSession
                {
                    Run = _run, Reports = _reports, Policy = _policy, Slot = _slot,
                    Day = again, Look = CareerTheme.Skin.Key, Speed = _raceSpeed,
                    ShotDir = wanted ? _shotDir : null,
                    Shots = wanted ? _raceShots : Array.Empty<double>()
                });
            });
    }

    /// <summary>
    /// The bot's answer to the retry panel: one strike per try (`CareerPolicies`),
    /// and nothing when there is nothing to retry or the strikes are off —
    /// `retryOdds` 0. The policy's judgement is one `Hash.Unit` under a
    /// dedicated salt, so every platform and every replay agrees.
    /// </summary>
    private TurnReport BotRetry(TurnReport report)
    {
        // Only a training turn under a bot policy is offered a retry; any other turn passes its
        // report back unchanged.
        if (_policy != null && report.Action.Kind == ActionKind.Train)
        {
            var retried = CareerPolicies.Retry(_run, _policy);
            if (retried != null) return retried;
        }
        return report;
    }

    /// <summary>
    /// A bot in a retry window runs the race again once, or leaves it (the
    /// fold's unit, `CareerPolicies.Retries`) — and a run with no result to
    /// shake off turns the window straight over, which is how a turn cannot
    /// bounce backwards (U.34).
    /// </summary>
    private void BotLeavesResults(CareerRaceResults results)
    {
        // A window with nothing to retry closes at once; otherwise the policy decides between
        // retrying and closing.
        if (!results.CanRetry) { results.Close(); return; }
        var offer = _run.RetryOffer;
        if (offer != null && _policy.Retries(_run, offer)) results.Retry();
        else results.Close();
    }

    /// <summary>
    /// The year that never ran says so (U.34): the month gives the race's name
    /// back and the year its office and goal, dimmed — a write-off on the
    /// calendar, not a season with nothing in it.
    /// </summary>
    private void MissedWithRetry(CareerRaceResults results)
    {
        // The dimmed write-off text is shown only for a run that has ended on a missed race that
        // can still be retried.
        if (!_run.IsOver || !results.CanRetry || _run.RetryOffer?.Missed != true) return;
        _year.Text = GameText.Get("career.retry.camp-year");
        _month.Text = GameText.Get("career.retry.camp-month");
    }

    /// <summary>
    /// The retry-odds line, spoken under the window save that staked the try
    /// (`§4.5`, `AIM.md` §6.2) — `_run.RetryOffer.RaceSeed`. One builder shared with the
    /// festival window, so the two screens can't drift on the pitch.
    /// </summary>
    private void BuildRetryLine(VBoxContainer into)
    {
        _retryHolder = into;
        RefreshRetryLine();
    }

    private void RefreshRetryLine()
    {
        if (_retryHolder == null || !GodotObject.IsInstanceValid(_retryHolder)) return;
        // The old line's index is remembered so the new line takes the same slot in the holder.
        int at = _retryLine != null && GodotObject.IsInstanceValid(_retryLine)
            ? _retryLine.GetIndex() : -1;
        if (_retryLine != null && GodotObject.IsInstanceValid(_retryLine)) _retryLine.QueueFree();
        _retryLine = CareerDifficultyLook.CampLine(_run);
        // When no line is wanted the old one is freed and nothing replaces it.
        if (_retryLine == null) return;
        _retryHolder.AddChild(_retryLine);
        if (at >= 0) _retryHolder.MoveChild(_retryLine, at);
    }
    /// <summary>
    /// Open the rival's card and hand it a way forward; `false` when there is
    /// no race to show (docs/careers/training-complex.md). The card steps aside
    /// — CAMP button or Skip via `Back` — rather than leaving the camp
    /// behind, so races and passes reopen the window on the other rival
    /// instead of dropping the player back to the dock. A scripted watcher
    /// spends long on it the way the libero and BATTLE RECAP default do
    /// (`§14.3.1` — 2.4 s or 2.5× the beat).
    /// </summary>
    private bool OpenRival(CareerAction action, Action then)
    {
        // A card already open counts as success, so a second call does not stack another card.
        if (_rivalCard != null) return true;
        RacePreview race = _preview?.Options
            .FirstOrDefault(o => o.Action.RaceKey == action.RaceKey)?.Race;
        if (race?.Rival == null) return false;
        _card.Visible = false;
        CampTip.Close(false);
        var card = new CareerRival
        {
            Run = _run, Race = race,
            AutoAfter = _policy != null ? Math.Max(2.4, BeatSeconds * 2.5) : null
        };
        // Go only clears the reference and hands control to the continuation; busy stays set for
        // that path.
        card.Go += () => { _rivalCard = null; then(); };
        card.Back += () =>
        {
            _rivalCard = null;
            _busy = false;
            GuidebookToast.AtCamp();
            _clock = 0;
            Hover(null);
        };
        _rivalCard = card;
        _busy = true;
        CampSound.Sfx("Confirm", 1f, 0f, 0.03);
        _fx.AddChild(card);
        GuideRival(card);
        if (_shotDir != null && ShotWanted(_run.State.Turn))
            GetTree().CreateTimer(0.9).Timeout += () => Shot($"t{_run.State.Turn:00}-rival");
        return true;
    }

    /// <summary>
    /// Someone joins (`CareerRun.ChaseRecruit`): a line watching down out of
    /// the runway, her sprite walking over, and the card said over her head.
    /// </summary>
    private void PlayRecruit(ChaseReport r, Action then)
    {
        Species species = SpeciesOrNull(r.Species);
        // An unknown species skips the scene but still calls then, so the turn flow is never held
        // up.
        if (species == null) { then(); return; }
        _card.Visible = false;

        // The rival's name is used when there is one; otherwise the species name.
        string name = _run.Rival?.Name ?? GameText.Name(species);
        var mon = CampMon.Make(species, r.Shiny, 2);
        mon.Position = CampLayout.ToScreen(new Vector2(-12, 168));
        _mons.AddChild(mon);
        Vector2 beside = _racer.Position + new Vector2(-74, 14);
        mon.WalkTo(beside, 1.4, 2, "Idle").Finished += () =>
        {
            _racer.Beat(6, "Idle");
            mon.Beat(2, 1, "Hop", "Idle");
            CampSound.Cry(species);
            var talk = new CampDialogue { Speaker = species, Shiny = r.Shiny, Name0 = name,
                Spoken = true, Title = GameText.Get("rival.join.title"),
                Color = CareerRival.Yellow, AutoAfter = BotWait };
            _fx.AddChild(talk);
            var chips = new List<CampChip> { new(GameText.Format("camp.word.name-level", CampExplain.Args(
                new (string, object)[] { ("name", GameText.Name(species).ToUpperInvariant()), ("level", r.Level) })),
                CareerRival.Yellow) };
            if (r.Shiny) chips.Add(new(GameText.Get("camp.word.shiny"), CareerTheme.Gem));
            // the card carries what her own team showed: stars, then nature
            Traits traits = r.Traits;
            if (traits != null)
            {
                chips.Add(new(GameText.Format("camp.word.stars", traits.Stars), CareerTheme.Gem));
                NatureInfo nature = _content.Individual.Nature(traits.Nature);
                if (nature != null) chips.Add(new(GameText.Format("camp.word.nature",
                    new KeywordArgs().Set("nature", GameText.NatureName(nature.Key).ToUpperInvariant(),
                                          Tone.Plain)),
                    new Color("8a94aa")));
            }
            CampSound.Fanfare("JoinTeam");
            talk.Say(GameText.Get("rival.join.text"), chips);
            talk.Closed += () =>
            {
                _racer.Beat(0, "Idle");
                mon.WalkTo(CampLayout.ToScreen(CampLayout.Racer) + new Vector2(80, 30), 0.8, 0, "Idle").Finished += () =>
                {
                    // The mon may already be freed by the time the walk ends, so validity is
                    // checked before freeing it.
                    if (GodotObject.IsInstanceValid(mon)) mon.QueueFree();
                    Refresh();
                    then();
                };
            };
            if (_shotDir != null && _policy != null)
                talk.Said += () => GetTree().CreateTimer(0.3).Timeout += () =>
                    Shot($"t{_run.State.Turn - 1:00}-recruit");
        };
    }

    /// <summary>
    /// Where the dock stands, in the same coordinates the hover writes into
    /// (`§2.2.1`). Laid back-to-front: the side stack along the phone's bottom
    /// inset, the big white shop on top — the `height: 72%` column in the
    /// prototype. ESP cards hang above the ribbon, bottom-left beside the shop,
    /// up to the round; they are not part of the `os-bottom-ui` collision land,
    /// so they read as floating over the world.
    /// </summary>
    private DockGeo Geometry()
    {
        // the race window's 0.8 (`§12.2`), scaled to the phone's pixels
        const float K = 0.8f;
        // Desktop returns fixed numbers, so none of the safe-area or unit arithmetic below applies
        // to it.
        if (!CareerTheme.Phone)
        {
            // Desktop keeps one fixed dock on the 1280x720 world.
            return new DockGeo(1f,
                new Rect2(16f, 638f, 712f, 68f), 16f, 86f,
                new Vector2(1188f, 634f), 140f, 78f, 657f, 84f, 1071f,
                new Rect2(16f, 508f, 712f, 116f), 10f);
        }
        var land = CampLayout.ScreenIn(this);
        var (left, _, right, bottom) = Safe;
        // One step of width so a label's glyphs rendering at their drawn size.
        float unit = 1f / Mathf.Max(0.05f, CareerTheme.PointsPerPixel(this));
        float stripX = Mathf.Round(land.Position.X + left + 12f * unit);
        float r = land.End.X - right;
        float floorY = land.End.Y - bottom;
        float bigDiameter = Mathf.Round(96f * unit), smallD = Mathf.Round(56f * unit);
        float pad = Mathf.Round(64f * unit);
        var big = new Vector2(
            Mathf.Round(r - 14f * unit - bigDiameter / 2f),
            Mathf.Round(floorY - 10f * unit - bigDiameter / 2f));
        float bySX = Mathf.Round(big.X - bigDiameter / 2f - 8f * unit - smallD / 2f);
        // Small tiles sit three pad steps left of the small-stack x, less half a diameter; the
        // strip must end before them.
        float smallY = bySX - 3f * pad - smallD / 2f;
        // The strip's width is a whole number too: every height above it is an
        // `Estimate`'d one that lands integral, so the strip's top does too — a
        // width that came out .5 was the last stage that wasn't (the launch
        // measured it at landscape).
        float stripW = Mathf.Round(Mathf.Min(474f * unit, smallY - 10f * unit - stripX));
        float rowH = Mathf.Round(54f * unit);
        var strip = new Rect2(stripX, Mathf.Round(floorY - 10f * unit - rowH),
            stripW, rowH);
        // Room for the store's RIBBON, name and price above the strip, so the
        // racer walking up never runs under them (U.12, play 162).
        float shopH = Mathf.Round(88f * unit);
        // The shop panel takes the same cap but stops 10 units short of the stack's left edge, so
        // it may be wider than the strip.
        float shopW = Mathf.Round(Mathf.Min(474f * unit, bySX - smallD / 2f - 10f * unit - stripX));
        // The shop rect sits 8 units above the strip, with its height stacked upward from there.
        return new DockGeo(K * unit, strip, Mathf.Round(10f * unit), Mathf.Round(56f * unit),
            big, bigDiameter, smallD, Mathf.Round(floorY - 14f * unit - smallD / 2f), pad,
            bySX, new Rect2(stripX, strip.Position.Y - Mathf.Round(8f * unit) - shopH,
                shopW, shopH), Mathf.Round(6f * unit));
    }

    /// <summary>
    /// The row takes hover and taps only when no bot is playing, nothing is busy, a preview exists,
    /// the run goes on, and no overlay, sheet, picker, shop, bag, guide line or ending is open.
    /// </summary>
    private bool RowLive => _policy == null && !_busy && _preview != null && !_run.IsOver
        && _raceResults == null && _paddock == null && _racePicker == null
        && _shop == null && _sheet == null&& _bag == null && _guideLine == null
        && _end == null;
    private bool RaceDay => CampRowModel.RaceDay(_preview);
    private Control RaceControl => RaceDay ? _bigButton : _raceTile;
    private CampRowChoice DockMain => RaceDay ? CampRowChoice.Race : CampRowChoice.Train;

    /// <summary>
    /// Both the rows and the stat ribbon, under the same floor: on desktop the
    /// two read CareerTheme's live screen rect while the racer's walk works in
    /// the world's 1280×720 space, so the ribbon measured full-screen pixels on
    /// the reference screen and landed off it.
    /// </summary>
    private T Floored<T>(Func<T> build)
    {
        // The theme is switched to the window's rect for the build and always restored, even when
        // the build throws.
        var saved = CareerTheme.UseWindow(this);
        try { return build(); }
        finally { CareerTheme.Restore(saved); }
    }

    /// <summary>
    /// The dock, bottom out. The column is four panels, and two of them wear
    /// house colours: the ribbon carries the skill store's id, and the white
    /// button is the camp's shop in this build (`§2.2.1`). ESP cards spill
    /// above the ribbon toward the round, not only on the race-day button. Top
    /// row: SMALL RACE DAY / REST / PICNIC. Bottom row: less and Start day
    /// (sandbox goes to the Center). Evolve overlays above the big white button.
    /// </summary>
    private void BuildRow() => Floored(() =>
    {
        BuildRowIn();
        return 0;
    });

    private void BuildRowIn()
    {
        // The spot, place and stat lists are refilled below, so they are cleared first to keep a
        // rebuild from doubling them.
        _spots.Clear(); _places.Clear(); _stats.Clear();
        // TWICE per turn, and the turn's answer must survive it: `_preview` is
        // replaced by the NEXT one, so a preview still on the dock is a turn
        // AHEAD — `_rowCursor` only ever holds the current turn's pick, so
        // without this reset a pick left unconfirmed pre-selects the next turn's
        // preview (lighting that turn's button, popping its plate), and the
        // confirm that follows plays THAT turn — trained, or for the picture, a
        // day the player never touched. Nulling it lets the confirm take the
        // FRESH preview's unhovered branch: one path, every turn hands it the
        // turn it shows, even a day skipped while the window was closed.
        _rowHot = _rowCursor = _rowPicked = null;
        _geo = Geometry();
        // The rendering size (`§12.2`): the dock is the window's design — the
        // races sit at 0.8, and this half is what makes that half true.
        float K = _geo.K, s = K / 0.8f;
        bool phone = CareerTheme.Phone;

        BuildPlaces();

        _row = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _hud.AddChild(_row);

        // Matched to the races window behind it, which was a third wider than
        // the strip. The store's half — glyph stack over name and price — is
        // `_shop`, in `Ribbon` below (U.12, play 162).
        var statsBox = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        var statsPanel = new StyleBoxFlat { BgColor = new Color(CareerTheme.WindowFill, 0.95f),
            AntiAliasing = true,
            ContentMarginLeft = _geo.Pad, ContentMarginRight = _geo.Pad,
            ShadowColor = new Color(0.12f, 0.16f, 0.27f, 0.16f),
            ShadowSize = 1, ShadowOffset = new Vector2(0, 4 * K) }; // R.11
        statsPanel.SetCornerRadiusAll(Mathf.RoundToInt(14 * K));
        statsBox.AddThemeStyleboxOverride("panel", statsPanel);
        _row.AddChild(statsBox); _statsBox = statsBox; _statStrip = statsBox;
        var stats = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        stats.AddThemeConstantOverride("separation", Mathf.RoundToInt(12 * K));
        statsBox.AddChild(stats);
        // Five stat bars, one for each stat index 0–4; LayoutDock also divides the row into five
        // places.
        for (int i = 0; i < 5; i++)
        {
            var bar = new CampStat { Stat = i, Words = new KeywordContext(RowWords), Short = phone,
                NameSize = phone ? 11 : 12, ValueSize = phone ? Mathf.RoundToInt(18 * s) : 24,
                GainSize = phone ? 20 : 14, BarHeight = Mathf.Round(4 * K),
                SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            stats.AddChild(bar); _stats.Add(bar);
        }
        // The skill-point readout gets its own frame at the strip's right end,
        // each word boxed and centred on a shared edge, color standing in for
        // tint — separated from the training graph it was an instrument on.
        var skillsHouse = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(_geo.Sp, 0),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        var skillsFrame = new StyleBoxFlat { BgColor = Colors.Transparent,
            BorderColor = CareerTheme.Skin.Light ? new Color("e4e9f2") : CareerTheme.FrameDark };
        // The border never drops below 1 px, so it stays visible at small K.
        skillsFrame.BorderWidthLeft = Mathf.Max(1, Mathf.RoundToInt(2 * K)); // R.21
        skillsFrame.ContentMarginLeft = Mathf.Round((phone ? 7 : 12) * K);
        skillsHouse.AddThemeStyleboxOverride("panel", skillsFrame);
        stats.AddChild(skillsHouse);
        var skills = VBox(1);
        skillsHouse.AddChild(skills);
        var spHeader = CareerTheme.Text(GameText.Get("career.main.skill-points"), CareerTheme.Label,
            phone ? 11 : 12, CareerTheme.Muted);
        skills.AddChild(spHeader);
        // The header's name beside the guide pill — the only label of the
        // "Skill Points Guide" window, after it lost the plate (R.1, play 191).
        CareerTheme.Fit(spHeader, _geo.Sp - skillsFrame.ContentMarginLeft, phone ? 11 : 12, 9);
        var spRow = HBox(4); skills.AddChild(spRow);
        _spValue = CareerTheme.Text("", CareerTheme.Data,
            phone ? Mathf.RoundToInt(18 * s) : 24);
        spRow.AddChild(_spValue);
        _spGain = new CampGainPill { FontSize = phone ? 20 : 14 };
        spRow.AddChild(_spGain);
        // One spot per facility; index is copied so that each closure captures its own value
        // instead of the loop variable.
        for (int i = 0; i < _content.Rules.Facilities.Length; i++)
        {
            var facility = _content.Rules.Facilities[i];
            int index = i;
            var spot = new CampRowSpot
            {
                Edge = CareerTheme.StatColors[(int)facility.Stat],
                K = K,
                NameSize = phone ? Mathf.RoundToInt(13 * s) : 15,
                SmallSize = phone ? 11 : 12,
                MetaSize = phone ? Mathf.RoundToInt(12 * s) : 13,
                Face = phone ? 36 : 30,
                Visible = false,
            };
            _row.AddChild(spot);
            // A spot starts hidden and unshown; the hover logic reveals it later.
            spot.Shown = false;
            spot.Tapped += () => OnBarTapped(index);
            // A hover while the row is not live is ignored; the discard only makes the conditional
            // a statement.
            spot.Hovered += over => { if (RowLive) RowHover(over ? (CampRowChoice)index : null); };
            // Its state, read as a tooltip too (U.33) — the spot carries the
            // same words in the card, where touch has no hover to learn them.
            CampTip.Attach(spot.LevelLabel, () => LevelTip(index));
            _spots.Add(spot);
        }

        // The big white Start day (incl. EVOLVE overlay) + race tiles (`§12.3`)
        Color ring = CampRoundButton.DockRing;
        _raceTile = TileButton(CampRowChoice.Race, CampIcon.Races, ring, false);
        _raceTile.Word = GameText.Get("camp.dock.races").ToUpperInvariant();
        _trainSmall = TileButton(null, CampIcon.Train, ring, false);
        _trainSmall.Word = GameText.Get("camp.dock.train").ToUpperInvariant();
        _trainSmall.Sub = GameText.Get("camp.row.not-today");
        _trainSmall.On = false;
        _restTile = TileButton(CampRowChoice.Rest, CampIcon.Rest, ring, false);
        _restTile.Word = GameText.Get("camp.row.rest").ToUpperInvariant();
        _picnicTile = TileButton(CampRowChoice.Picnic, CampIcon.Picnic, ring, false);
        _picnicTile.Word = GameText.Get("camp.row.picnic").ToUpperInvariant();
        // "SKILLS", not "Skill Store": the tile is the button and the place is
        // the skill store — the strip's SKILL POINTS readout is the large-card
        // label for skill-point value, so one word stood for two things (and
        // the store is known as Skills to the phone's menu and pill too).
        _shopTile = TileButton(CampRowChoice.Shop, CampIcon.Skills, ring, false);
        _shopTile.Word = GameText.Get("camp.dock.skills").ToUpperInvariant();
        _centerTile = TileButton(CampRowChoice.Center, CampIcon.Center, ring, false);
        _centerTile.Word = GameText.Get("camp.dock.center").ToUpperInvariant();
        // Back-only pill beside the white power tile (`§12.3.1`)
        _backButton = TileButton(null, CampIcon.Back, ring, false);
        _backButton.Word = GameText.Get("camp.picker.back").ToUpperInvariant();
        _backButton.Tapped += TrainBack;
        _bigButton = TileButton(null, CampIcon.Train, CareerTheme.Accent, true);
        _bigButton.Tapped += BigTap;
        _bigButton.Hovered += over => { if (RowLive) RowHover(over ? DockMain : null); };

        CampTip.Attach(_raceTile, RaceTip);
        CampTip.Attach(_restTile, () => GuideOn(GuideSwitch.StayActive) ? StayActiveTip() : new(
            GameText.Get("camp.row.rest").ToUpperInvariant(),
            GameText.Get("camp.row.rest-sub"),
            GameText.Format("camp.row.rest-info", CampExplain.Args(("n", 15), ("line", 1)))));
        CampTip.Attach(_picnicTile, () => new(GameText.Get("camp.row.picnic").ToUpperInvariant(),
            GameText.Get("camp.row.picnic-sub"), null, new Color("e5559f")));
        CampTip.Attach(_shopTile, () => GuideOn(GuideSwitch.Shop)
            ? ShopTip(false) : default);
        CampTip.Attach(_centerTile, () => new(GameText.Get("camp.dock.center"), null,
            GameText.Format("camp.center.tip", CampExplain.Args(("n", 5), ("line", 1)))));
        _evolveChip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false,
            TextureFilter = TextureFilterEnum.Linear };
        _row.AddChild(_evolveChip);

        LayoutDock();
    }

    /// <summary>
    /// Move the dock to fit `_geo`.
    /// </summary>
    private void LayoutDock()
    {
        var g = _geo;
        _statsBox.Position = g.Ribbon.Position; _statsBox.Size = g.Ribbon.Size;

        // Five equal places share the row width less four gaps, floored so every place is a whole
        // pixel wide. For a 712-wide rect with a 10 gap: (712 - 40) / 5 = 134.4, floored to 134.
        float place = Mathf.Floor((g.Places.Size.X - 4f * g.PlaceGap) / 5f);
        for (int i = 0; i < _spots.Count; i++)
        {
            var spot = _spots[i];
            spot.Size = new Vector2(place, g.Places.Size.Y);
            spot.FitName();
        }
        float nameRoom = 0f;
        // Every spot gets the same name room and the same fail height, so the names and fail lines
        // line up across the row even when only one spot needs the extra room.
        foreach (var spot in _spots) nameRoom = Mathf.Max(nameRoom, spot.NameHeight);
        bool failCrowded = _spots.Any(s => s.FailCrowded);
        float failHeight = failCrowded ? _spots.Max(s => s.FailHeight) : 0f;
        float rowHeight = g.Places.Size.Y;
        foreach (var spot in _spots)
        {
            spot.NameRoom = nameRoom;
            spot.PlaceFail(failCrowded, failHeight);
            // The row grows to the tallest spot's need, rounded up, so no spot is clipped; it
            // never shrinks below the geometry's own height.
            rowHeight = Mathf.Max(rowHeight, Mathf.Ceil(spot.Needed));
        }
        for (int i = 0; i < _spots.Count; i++)
        {
            var spot = _spots[i];
            // Spots are anchored by their bottom edge: a taller row pushes the tops up and keeps
            // the bottoms on the places' floor.
            spot.Home = new Vector2(g.Places.Position.X + i * (place + g.PlaceGap),
                g.Places.End.Y - rowHeight);spot.Size = new Vector2(place, rowHeight);
        }

        _bigButton.Center = g.Big;
        _backButton.Center = new Vector2(g.SmallX, g.SmallY);
        var smalls = new List<CampRoundButton>();
        if (ShopShown) smalls.Add(_shopTile);
        // Small tiles are laid right to left from SmallX, so the order here is the order from the
        // big button outward. On a race day the small slot takes Train, because Race has moved
        // onto the big button.
        smalls.AddRange(new[] { _picnicTile, _restTile, RaceDay ? _trainSmall : _raceTile });
        float x = g.SmallX;
        for (int i = 0; i < smalls.Count; i++)
        {
            x = g.SmallX - i * g.Step;
            smalls[i].Center = new Vector2(x, g.SmallY);
        }
        // A hidden shop tile is parked one step to the right of the first slot rather than
        // dropped, so it keeps a defined position.
        if (!ShopShown) _shopTile.Center = new Vector2(g.SmallX + g.Step, g.SmallY);
        (RaceDay ? _raceTile : _trainSmall).Center = new Vector2(x, g.SmallY);
        // Center stacks one step above the leftmost small tile, with a further 6·K of clearance.
        _centerTile.Center = new Vector2(x, g.SmallY - g.Step - 6 * g.K);

        Vector2 chipSize = _evolveChip.GetCombinedMinimumSize();
        _evolveChip.Size = chipSize;
        // The evolve chip centres over the big button but is clamped 8 px inside the screen's
        // right edge; its bottom sits 20·K above the button's top.
        _evolveChip.Position = new Vector2(Mathf.Round(Mathf.Min(g.Big.X - chipSize.X / 2f,
                CampLayout.ScreenIn(this).End.X - chipSize.X - 8)),
            Mathf.Round(g.Big.Y - g.BigD / 2f - 20 * g.K - chipSize.Y));
    }

    /// <summary>Whether the shop place is part of the dock right now.</summary>
    private bool ShopShown => GuideOn(GuideSwitch.Shop) && !_run.IsOver;
}
