/*
 * Stages the camp's turn-end animations and builds preview rows and HUD cards. Catches plays the
 * announced chase's catch and then hands the visit or recruit to PlayReport. RefreshEgg and
 * PlayHatch manage the egg nest and its hatch sequence. RefreshNotices rebuilds the notice cards,
 * and WatchRows and WildRow fill preview columns. Steps are chained through `then` continuations:
 * a play method calls `then` when its effect finishes, or at once when it cannot play. When
 * `_policy` is set, pacing follows BeatSeconds and screenshots are scheduled if `_shotDir` is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

partial class CareerCamp
{
    /// <summary>Play this turn's announced chaser's catch, then the visitor's.</summary>
    void Catches(TurnReport report, System.Action then)
    {
        // With no policy the delay is a fixed 0.5 s; otherwise it is a quarter beat, capped at 0.5
        // s. For example, BeatSeconds 1.2 gives 0.3 s.
        var wait = _policy == null ? 0.5 : Math.Min(0.5, BeatSeconds * 0.25);
        var chase = report?.Chase;
        if (chase != null)
        {
            // The chase plays first. Its completion passes Visit if present, else Recruit, to
            // PlayReport, and the flag is true only when a Visit exists.
            GetTree().CreateTimer(wait).Timeout += () => PlayCatch(chase, false, () =>
                PlayReport(report.Visit ?? report.Recruit, report.Visit != null, then));
        }
        else if (report?.Visit != null || report?.Recruit != null || report?.Hatch != null)
        {
            // With no chase but something left to show, including a Hatch alone, only the short
            // delay runs before PlayReport.
            GetTree().CreateTimer(wait).Timeout += () =>
                PlayReport(report.Visit ?? report.Recruit, report.Visit != null, then);
        }
        else PlayReport(report?.Visit ?? report?.Recruit, report?.Visit != null, then);
    }

    /// <summary>
    /// Runs one catch effect for a chase or visitor report, creating or reusing the wild mon. It
    /// calls `then` after the effect's Done event, or immediately if the species is unknown.
    /// </summary>
    void PlayCatch(ChaseReport c, bool visitor, System.Action then)
    {
        _chasing = null;
        _card.Visible = false;
        CampMon mon;
        // The announced chase mon is reused for non-visitor catches. The field is cleared so the
        // mon is taken over here and freed when the effect ends.
        if (!visitor && _chaseMon != null) { mon = _chaseMon; _chaseMon = null; }
        else
        {
            var species = SpeciesOrNull(c.Species);
            // An unknown species skips the animation but still continues the chain.
            if (species == null) { then(); return; }
            mon = CampMon.Make(species, c.Shiny, 2);
            var fi = Array.FindIndex(_content.Rules.Facilities, f => f.Key == c.Facility);
            // Visitors, and facilities without a matching trail index, enter from a fixed
            // off-screen-left layout point. Otherwise WildSpotAt picks a spot on that trail using
            // the count of partners within 90 px of the trail's first slot.
            mon.Position = visitor || fi < 0 || fi >= CampLayout.Trails.Length
                ? CampLayout.ToScreen(new Vector2(-12, 190))
                : WildSpotAt(fi, _partners.Count(p => p.Position.DistanceTo(
                    CampLayout.ToScreen(CampLayout.Trails[fi].Slots[0])) < 90));
            _mons.AddChild(mon);
        }
        // If the caught mon is the displayed wild, its tag, hit area and spot references are
        // released so those fields no longer point at nodes that are being freed.
        if (_wildMon == mon) { _wildMon = null; _wildTag?.QueueFree(); _wildHit?.QueueFree(); _wildTag = _wildHit = null; _wildSpot = null; }
        // Pace is BeatSeconds/2.4 clamped to [0.45, 1]; for example, BeatSeconds 1.2 gives 0.5,
        // and interactive play is always 1.
        var fx = new CampCatch
        {
            Run = _run, Chase = c, Racer = _racer, Wild = mon,
            Home = CampLayout.ToScreen(CampLayout.Racer), Visitor = visitor,
            Pace = _policy == null ? 1 : Math.Clamp(BeatSeconds / 2.4, 0.45, 1.0),
            Interactive = _policy == null,
        };
        // The mon may already be gone when Done fires, so validity is checked before freeing.
        // Refresh then redraws the camp and the chain continues.
        fx.Done += () => { if (GodotObject.IsInstanceValid(mon)) mon.QueueFree(); Refresh(); then(); };
        var find = c.Find;
        // Find is captured before the handler is attached; the effect reports where the item
        // leaves from so it can fly to the bag.
        if (find != null) fx.FindLeaving += from => FlyToBag(find.Item, find.Kind, from);
        _fx.AddChild(fx);
        if (_shotDir != null && _policy != null)
        {
            // The key uses the previous turn number, padded to two digits; for example, Turn 5 on
            // a chase gives "t04-chase".
            var key = $"t{_run.State.Turn - 1:00}-{(visitor ? "visit" : "chase")}";
            // Shot times go through fx.Seconds so they follow the effect's pace.
            GetTree().CreateTimer(fx.Seconds(1.2)).Timeout += () => Shot(key + "-run");
            GetTree().CreateTimer(fx.Seconds(1.95)).Timeout += () => Shot(key + "-throw");
            GetTree().CreateTimer(fx.Seconds(fx.ResultTime + 0.5)).Timeout += () => Shot(key);
        }
    }

    /// <summary>
    /// Screen position of the egg nest and hatchling, at layout x FoldGoalWidth and y 252.
    /// </summary>
    static Vector2 Nest => CampLayout.ToScreen(new Vector2(FoldGoalWidth, 252));

    /// <summary>
    /// Syncs the nest or hatched mon with the run's egg state, and is safe to call repeatedly. It
    /// creates each node once and frees the nest when there is no egg or the egg has hatched.
    /// </summary>
    void RefreshEgg()
    {
        var egg = _run.Egg;
        // While a hatch is staged and the nest is still held, nothing is touched, so a refresh
        // cannot free the nest first.
        if (egg != null && egg.IsHatched && _hatching && _eggSpot != null) return;
        if (egg == null || egg.IsHatched) { _eggSpot?.QueueFree(); _eggSpot = null; }
        if (egg == null) return;
        if (egg.IsHatched)
        {
            // An already-hatched egg gets one resting hatchling at the nest, created only if none
            // exists.
            if (_hatchMon == null)
            {
                var species = SpeciesOrNull(egg.Egg.Species);
                if (species != null)
                {
                    _hatchMon = CampMon.Make(species, egg.Hatched.Shiny, 2);
                    _hatchMon.Position = Nest;
                    _mons.AddChild(_hatchMon);
                }
            }
            _hatchMon?.Beat(0, 3, new[] { "Idle", "Sleep" });
            return;
        }
        // The nest is created once and moved to index 0, drawing behind the other HUD children.
        // Its tooltip reads `_run.Egg` when shown.
        if (_eggSpot == null)
        {
            var nest = new CampNest { Look = CareerEggLook.Of(_pack, egg.Egg.Species) };
            nest.Position = Nest - new Vector2(24, 40);
            _hud.AddChild(nest);
            _hud.MoveChild(nest, 0);
            CampTip.Attach(nest, () => CampExplain.Egg(_run, _run.Egg));
            _eggSpot = nest;
        }
        // The nest shows a partial crack of 0.4 only when hatching needs progress and two or fewer
        // steps remain.
        if (_eggSpot is CampNest spot)
            spot.Crack = egg.Needed > 0 && egg.ToGo <= 2 ? 0.4f : 0f;
    }

    /// <summary>
    /// Animates the nest wobbling and cracking, a white flash, the hatchling's appearance, and then
    /// a dialogue listing hint, shiny, star and nature chips. It calls `then` when the dialogue
    /// closes, or at once if the nest or species is missing.
    /// </summary>
    void PlayHatch(EggHatch h, System.Action then)
    {
        _card.Visible = false;
        _hatching = false;
        var nest = _eggSpot as CampNest;
        var species = SpeciesOrNull(h.Species);
        if (nest == null || species == null) { Refresh(); then(); return; }
        // Detaching the nest keeps RefreshEgg from freeing it mid-animation; it is freed when the
        // dialogue closes.
        _eggSpot = null;
        var pace = _policy == null ? 1 : Math.Clamp(BeatSeconds / 2.4, 0.45, 1.0);
        CampSound.Sfx("EVT_Emote_Exclaim", 1f, -4f, 0.03);
        var tween = nest.CreateTween();
        // Three wobble cycles, each 0.4×pace of swing plus a 0.25×pace pause. The crack steps
        // through 0.35, 0.65 and 0.95, and Math.Max stops it from shrinking below a higher
        // existing value.
        for (var i = 0; i < 3; i++)
        {
            tween.TweenCallback(Callable.From(() => { CampSound.Sfx("Toggle", 0.8f, -4f, 0.03); }));
            var wobble = Callable.From((float v) => { nest.Wobble = v; });
            tween.TweenMethod(wobble, 0f, 0.4f, 0.12 * pace).SetTrans(Tween.TransitionType.Sine);
            tween.TweenMethod(wobble, 0.4f, -0.4f, 0.16 * pace).SetTrans(Tween.TransitionType.Sine);
            tween.TweenMethod(wobble, -0.4f, 0f, 0.12 * pace).SetTrans(Tween.TransitionType.Sine);
            // The crack value is computed per iteration so each callback captures its own step.
            var crack = 0.35f + 0.3f * i;
            tween.TweenCallback(Callable.From(() => nest.Crack = Math.Max(nest.Crack, crack)));
            tween.TweenInterval(0.25 * pace);
        }
        tween.TweenCallback(Callable.From(() =>
        {
            CampSound.Sfx("EVT_Fade_White", 1f, -4f, 0.03);
            var flash = CampLayout.Bleed(new ColorRect { Color = new Color(1, 1, 1, 0.9f), MouseFilter = MouseFilterEnum.Ignore });
            _fx.AddChild(flash);
            flash.CreateTween().TweenProperty(flash, "color:a", 0f, 0.6);
            // A second tween frees the flash at 0.7 s, just after its 0.6 s fade ends.
            flash.CreateTween().TweenCallback(Callable.From(flash.QueueFree)).SetDelay(0.7);
            nest.Hatched = true;
            // Any existing hatchling is replaced by the new one, which starts fully whitened and
            // fades to normal colour.
            _hatchMon?.QueueFree();
            _hatchMon = CampMon.Make(species, h.Shiny, 2);
            _hatchMon.Position = Nest;
            _hatchMon.Whiten = 1f;
            _mons.AddChild(_hatchMon);
            // A local copy is kept so the fade lambda targets this node even if `_hatchMon` later
            // changes.
            var hatchling = _hatchMon;
            hatchling.CreateTween().TweenMethod(Callable.From((float v) => { hatchling.Whiten = v; }), 1f, 0f, 0.6);
            hatchling.Beat(0, new[] { "Hop", "Idle" });
            CampSound.Cry(species, 1f, 0f);
        }));
        tween.TweenInterval(0.9 * pace);
        tween.TweenCallback(Callable.From(() =>
        {
            // AutoAfter uses BotWait so the dialogue can close by itself.
            var say = new CampDialogue
            {
                Speaker = species, Shiny = h.Shiny, Name0 = GameText.Name(species),
                Title = GameText.Get("camp.hatch.title"), Color = CareerEggLook.Hatched, AutoAfter = BotWait,
            };
            _fx.AddChild(say);
            var chips = new List<CampChip>();
            if (h.SkillName != null)
            {
                // The skill's pack name is preferred when the key resolves; otherwise the report's
                // SkillName is shown.
                var skill = h.Skill != null && _pack.Skills.TryGetValue(h.Skill, out var info) ? GameText.Name(info) : h.SkillName;
                chips.Add(new CampChip(GameText.Format("camp.hatch.hint", CampExplain.Args(new (string, object)[]
                {
                    ("skill", skill.ToUpperInvariant()), ("level", h.HintLevel),
                })), new Color("e8384f"), false, null));
            }
            if (h.Shiny) chips.Add(new CampChip(GameText.Get("camp.word.shiny"), CareerTheme.Gem, false, null));
            var traits = h.Traits;
            if (traits != null)
            {
                chips.Add(new CampChip(GameText.Format("camp.word.stars", traits.Stars), CareerTheme.Gem, false, null));
                var nature = _content.Individual.Nature(traits.Nature);
                if (nature != null)
                    chips.Add(new CampChip(GameText.Format("camp.word.nature",
                        new KeywordArgs().Set("nature", GameText.NatureName(nature.Key).ToUpperInvariant(), Tone.Plain)),
                        new Color("8a94aa"), false, null));
            }
            CampSound.Fanfare("JoinTeam", -4f);
            say.Say(h.Text + " " + GameText.Get("camp.tip.catch.joins"), chips);
            say.Closed += () => { nest.QueueFree(); Refresh(); then(); };
            // The screenshot delay is 0.8×BotWait, capped at 1 s; without BotWait it is 0.96 s.
            if (_shotDir != null && _policy != null)
                GetTree().CreateTimer(Math.Min(1, BotWait.GetValueOrDefault(1.2) * 0.8)).Timeout +=
                    () => Shot($"t{_run.State.Turn - 1:00}-hatch");
        }));
    }

    /// <summary>
    /// Rebuilds the notice strip from scratch on every call. It shows one card per run notice, or
    /// nothing when the list is empty or hints are off.
    /// </summary>
    void RefreshNotices()
    {
        _notices?.QueueFree();
        _notices = null;
        var notices = _run.Notices;
        if (notices.Count == 0 || !GuideOn(GuideSwitch.Hints)) return;
        var col = HBox(6);
        _hud.AddChild(col);
        _hud.MoveChild(col, 0);
        foreach (var n in notices)
        {
            var frame = CareerLureLook.Color(n.Source);
            var card = new PanelContainer { MouseFilter = MouseFilterEnum.Pass };
            card.AddThemeStyleboxOverride("panel", CareerTheme.Box(
                CareerTheme.Skin.Light ? new Color("fffaf0") : CareerTheme.FrameMid, frame, 7, 3, true, null));
            var row = HBox(6);
            card.AddChild(row);
            var species = SpeciesOrNull(n.Promise.Species);
            row.AddChild(new CareerWildFace
            {
                Portrait = species != null ? CareerArt.Portrait(species, n.Sighting?.Shiny ?? false, null) : null,
                Frame = frame, Face = 24, Shiny = n.Sighting?.Shiny ?? false, SizeFlagsVertical = SizeFlags.ShrinkCenter,
            });
            var text = VBox(-3);
            text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(text);
            text.AddChild(CareerTheme.Text(CareerLureLook.Tag(n.Source), CareerTheme.Label, 12, CareerTheme.Readable(frame)));
            var name = CareerTheme.Text((species != null ? GameText.Name(species) : n.Name).ToUpperInvariant(),
                CareerTheme.Label, 14, CareerTheme.Skin.Light ? CareerTheme.Ink : (Color?)null);
            CareerTheme.Fit(name, 96, 14, 10);
            text.AddChild(name);
            string state;
            // An open notice reads "here" once sighted, otherwise the facility name.
            if (!n.Over)
                state = n.Sighting != null ? GameText.Get("camp.notice.here") : n.FacilityName.ToUpperInvariant();
            else
            {
                var chased = n.Sighting?.Chased;
                // "Caught" requires a positive chased turn and a recorded catch of the same
                // species on that turn; otherwise the notice reads "gone".
                state = GameText.Get(chased > 0 && _run.Catches.Any(c => c.Species == n.Promise.Species && c.Turn == n.Sighting.Chased)
                    ? "camp.notice.caught" : "camp.notice.gone");
            }
            text.AddChild(CareerTheme.Text(state, CareerTheme.LabelSemi, 11, CareerTheme.Skin.Light ? CareerTheme.Muted : (Color?)null));
            CampTip.Attach(card, () => CampExplain.Notice(_run, n));
            col.AddChild(card);
        }
        var mid = CampLayout.ToScreen(CampLayout.Board).X;
        // Cards are centred on the board. Before layout the width is guessed at 140 px per card,
        // so three notices start at mid−210, and the strip is re-centred whenever it resizes.
        col.Resized += () => col.Position = new Vector2(mid - col.Size.X / 2, NotesTop);
        col.Position = new Vector2(mid - 70 * notices.Count, NotesTop);
        _notices = col;
    }

    /// <summary>
    /// Adds the race preview rows when hints are on. These are a spotlight row with portrait,
    /// placing text and an odds pill, and a muted crowd line.
    /// </summary>
    void WatchRows(VBoxContainer col, RacePreview race)
    {
        if (!GuideOn(GuideSwitch.Hints)) return;
        var watch = RaceWatchers.Watchers(_run, race, _preview);
        var spot = watch.Spotlight;
        if (spot != null)
        {
            var row = HBox(8);
            col.AddChild(row);
            var tier = CareerWildLook.Tier(spot.Rarity, false);
            var species = SpeciesOrNull(spot.Species);
            row.AddChild(new CareerWildFace
            {
                Portrait = species != null ? CareerArt.Portrait(species, false, null) : null,
                Frame = tier, Face = 28, SizeFlagsVertical = SizeFlags.ShrinkCenter,
            });
            // A placing of 1 or better uses the win wording; anything else uses the top-placing
            // wording.
            var line = CareerTheme.Text(GameText.Format(spot.Placing <= 1 ? "camp.watch.spotlight-win" : "camp.watch.spotlight-top",
                CampExplain.Args(new (string, object)[]
                {
                    ("placing", spot.Placing),
                    ("name", (species != null ? GameText.Name(species) : spot.Name).ToUpperInvariant()),
                    ("chance", spot.Chance),
                })), CareerTheme.Label, 16, CareerTheme.Readable(tier));
            line.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(line);
            var pill = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            pill.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 8, 2, true, null));
            var odds = HBox(5);
            pill.AddChild(odds);
            if (spot.Ball != null)
                odds.AddChild(new CareerBallIcon { Ball = spot.Ball, CustomMinimumSize = new Vector2(18, 18), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            // The pill text shows the friend wording, then the no-ball wording when there is no
            // ball, else the throw chance.
            odds.AddChild(CareerTheme.Text(spot.How == "friend" ? GameText.Get("camp.wild.comes-along")
                : spot.Ball == null ? GameText.Get("camp.wild.no-ball")
                : GameText.Format("camp.wild.catch", CampExplain.Args(new (string, object)[] { ("chance", spot.Throw) })),
                CareerTheme.Label, 15, null));
            row.AddChild(pill);
        }
        var crowd = watch.Crowd;
        if (crowd != null)
        {
            // Picks one of four keys from the win or top placing and whether the crowd joins.
            var key = crowd.Placing <= 1
                ? crowd.Joins ? "camp.watch.crowd-win-joins" : "camp.watch.crowd-win"
                : crowd.Joins ? "camp.watch.crowd-top-joins" : "camp.watch.crowd-top";
            col.AddChild(CareerTheme.Text(GameText.Format(key, CampExplain.Args(new (string, object)[]
            {
                ("placing", crowd.Placing), ("facility", crowd.FacilityName), ("chance", crowd.Chance),
            })), CareerTheme.LabelSemi, 16, CareerTheme.Muted));
        }
    }

    /// <summary>
    /// Adds one row for an option's wild mon, or nothing when the option has none. The odds pill
    /// appears only when a chase is attached.
    /// </summary>
    void WildRow(VBoxContainer col, OptionPreview o)
    {
        var wild = o.Wild;
        if (wild == null) return;
        var row = HBox(8);
        col.AddChild(row);
        var tier = CareerWildLook.Tier(wild.Rarity, wild.Shiny);
        var species = SpeciesOrNull(wild.Species);
        row.AddChild(new CareerWildFace
        {
            Portrait = species != null ? CareerArt.Portrait(species, wild.Shiny, null) : null,
            Frame = tier, Shiny = wild.Shiny, Face = 28, SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });
        var line = CareerTheme.Text(GameText.Format(wild.Shiny ? "camp.wild.joins-in-shiny" : "camp.wild.joins-in",
            CampExplain.Args(new (string, object)[]
            {
                ("name", (species != null ? GameText.Name(species) : wild.Name).ToUpperInvariant()),
            })), CareerTheme.Label, 16, CareerTheme.Readable(tier));
        line.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(line);
        var chase = wild.Chase;
        if (chase != null)
        {
            var pill = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            pill.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 8, 2, true, null));
            var odds = HBox(5);
            pill.AddChild(odds);
            if (chase.Ball != null)
                odds.AddChild(new CareerBallIcon { Ball = chase.Ball, CustomMinimumSize = new Vector2(18, 18), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            // The pill shows the friend wording or the catch chance; the ball icon above appears
            // only when a ball is set.
            odds.AddChild(CareerTheme.Text(chase.How == "friend" ? GameText.Get("camp.wild.comes-along")
                : GameText.Format("camp.wild.catch", CampExplain.Args(new (string, object)[] { ("chance", chase.Chance) })),
                CareerTheme.Label, 15, null));
            row.AddChild(pill);
        }
    }
}
