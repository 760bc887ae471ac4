/*
 * Small helper classes for the camp screen, each holding the state that one chain of callbacks
 * shares, with methods handed out as delegates to Godot timers, node events and camp methods.
 * StagePlay builds a TrainingStage from a StageCall and slots it in under the wipe. TurnFollowUp
 * drives what follows a turn: each pending event plays, then any partner evolution, racer
 * evolution and catch it produced, then it loops back until no event is left, then the evolution
 * offer, then the bag. The Demo, Bag and Evolve classes script demo runs by clicking controls on
 * timers and quitting the tree when done or stuck. Delegate fields are filled with ??= so a chain
 * reuses one delegate instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerCamp
{
    /// <summary>What a training session is played with: the camp (owner), the arguments of the call that
    /// asked for it, and the screenshot taken once the session has run (Shot, cached as shot).</summary>
    private sealed class StageCall
    {
        public CareerCamp owner;
        /// <summary>
        /// Index into CampLayout.Stages; Play clamps it, so -1 picks the first layout and any index
        /// past the end picks the last.
        /// </summary>
        public int fi;
        public Facility facility;
        public IReadOnlyList<StagePartner> partners;
        public TurnReport report;
        public double seconds;
        /// <summary>
        /// A negative month means Play derives it from the report's turn through Seasons.MonthOf;
        /// facilityUp above zero is also appended to the log line.
        /// </summary>
        public int levelUp, level, month, variant, facilityUp;
        public bool camp;
        public Action back;
        /// <summary>
        /// Filled with ??= in StagePlay.Play, so every screenshot timer for this call subscribes
        /// the same cached Shot delegate.
        /// </summary>
        public Action shot;
        /// <summary>
        /// The turn is zero-padded to two digits, so turn 7 gives "t07-stage-" followed by the
        /// facility key.
        /// </summary>
        public void Shot() => owner.Shot($"t{report.Turn:00}-stage-{facility.Key}");
    }

    private sealed partial class StagePlay
    {
        /// <summary>The session's call, and the wipe it plays under.</summary>
        public StageCall call;
        /// <summary>
        /// The stage is moved to this node's child index, which pushes the wipe one place later so
        /// it draws above the stage.
        /// </summary>
        public CampWipe wipe;

        /// <summary>
        /// Builds the stage from the call, hooks its Done to call.back, adds it under the wipe,
        /// logs it and, when stage shots are on for this turn, schedules the screenshot.
        /// </summary>
        public void Play()
        {
            var owner = call.owner;
            foreach (CampRowSpot sp in owner._spots) sp.ShowMost(false);
            var layout = CampLayout.Stages[Math.Clamp(call.fi, 0, CampLayout.Stages.Length - 1)];
            // The with expression builds a new report whose Change has gone through LessJump,
            // leaving call.report itself unchanged; Tint picks the colour by the facility stat's
            // integer value.
            var stage = new TrainingStage {
                Stage      = layout,
                FacilityName = CareerShown.Shown(call.facility),
                Racer      = owner._run.Species,
                Shiny      = owner._run.Start.Shiny,
                Partners   = call.partners,
                Report     = call.report with { Change = owner.LessJump(call.report.Change) },
                Seconds    = call.seconds,
                LevelUp    = call.levelUp,
                Wiped      = true,
                Level      = call.level,
                Month      = call.month >= 0 ? call.month : Seasons.MonthOf(owner._content, call.report.Turn),
                Variant    = call.variant,
                FacilityUp = call.facilityUp,
                Camp       = call.camp,
                Tint       = CareerTheme.StatColors[(int)call.facility.Stat]
            };
            // Subscribed before AddChild, so the handler is in place before the stage enters the
            // tree and can raise Done.
            stage.Done += call.back;
            owner.AddChild(stage);
            owner.MoveChild(stage, wipe.GetIndex());
            // Facility up and camp parts appear only when set, e.g. facilityUp 2 with camp true
            // ends the line with " up 2 camp".
            GD.Print($"Stage {call.facility.Key} {stage.PieceName} turn {call.report.Turn} month {stage.Month} level {call.level}{(call.facilityUp > 0 ? $" up {call.facilityUp}" : "")}{(call.camp ? " camp" : "")}");
            // The shot fires at the earlier of 85% of the session or the wipe's hold and out plus
            // 70% of it: seconds 4, Hold 0.5, Out 0.3 gives min(3.4, 3.6) = 3.4. The true argument
            // lets the timer run while the tree is paused.
            if (owner._shotStage && owner.ShotWanted(call.report.Turn))
                owner.GetTree().CreateTimer(Math.Min(call.seconds * 0.85,
                        wipe.Hold + wipe.Out + call.seconds * 0.7), true).Timeout += call.shot ??= call.Shot;
        }
    }

    /// <summary>
    /// Run hands itself to BotTeaches as the callback; when BotTeaches returns false, then runs at
    /// once, otherwise the loop resumes each time Run is called back.
    /// </summary>
    private sealed class BotTeachLoop
    {
        public CareerCamp owner;
        public System.Action then;
        public void Run()
        {
            if (!owner.BotTeaches(Run)) then();
        }
    }

    private sealed class RaceStart
    {
        public CareerAction action;
        public CareerCamp owner;
        /// <summary>
        /// Matches a preview whose action has the same race key as the chosen action.
        /// </summary>
        public bool IsRace(OptionPreview o)
        {
            return o.Action.RaceKey == action.RaceKey;
        }

        public RaceDay Play()
        {
            return CareerRaceDay.Play(owner._run, action);
        }

        /// <summary>
        /// Order matters: the day's report is appended, the ending flag taken and the save written
        /// before control leaves the camp for the race.
        /// </summary>
        public void ToRace(RaceDay day)
        {
            owner._reports.Add(day.Report);
            owner._ending = owner._run.IsOver;
            CareerFiles.WriteSave(owner._slot, owner._run.Save());
            // Race screenshots are passed on only with a shot directory, at least one shot time
            // and a wanted turn; otherwise the session gets a null directory and an empty time
            // list.
            var shots = owner._shotDir != null && owner._raceShots.Length > 0 && owner.ShotWanted(day.Report.Turn);
            CareerLaunch.ToRace(owner, new CareerSession {
                Run    = owner._run,
                Reports = owner._reports,
                Policy = owner._policy,
                Slot   = owner._slot,
                Day    = day,
                Look   = CareerTheme.Skin.Key,
                Speed  = owner._raceSpeed,
                ShotDir = shots ? owner._shotDir : null,
                Shots   = shots ? owner._raceShots : Array.Empty<double>()
            });
        }
    }

    /// <summary>
    /// names[0] is the species evolved from and names[^1] the one evolved to; the done delegates
    /// are cached here so each demo step reuses them.
    /// </summary>
    private sealed class DemoLaunch
    {
        public CareerCamp owner;
        public string[] names;
        public bool stop;
        public bool everstone;
        public System.Action turnDone;
        public System.Action visitDone;
        public System.Action checkDone;
        public System.Action<bool> evolutionDone;

        public void PlayTurn()
        {
            // A null report is passed, so the turn follow-up plays with no real turn behind it.
            owner.AfterTurn(null, OnTurnDone);
        }

        /// <summary>
        /// The turn, visit and check handlers all do the same thing: wait for the camp to settle,
        /// then start the next demo.
        /// </summary>
        public void OnTurnDone()
        {
            owner.Settled(owner.StartDemos);
        }

        public void OnVisitDone()
        {
            owner.Settled(owner.StartDemos);
        }

        public void OnCheckDone()
        {
            owner.Settled(owner.StartDemos);
        }

        public void PlayEvolution()
        {
            // stop passes a 3.2-second value, otherwise null; the everstone flag fills both of the
            // last two arguments, and the jump is computed from the same two species.
            owner.PlayEvolution(owner._pack.GetSpecies(names[0]),
                    owner._pack.GetSpecies(names[^1]), stop ? 3.2 : null, true, evolutionDone ??= OnEvolved,
                    owner._run.EvolutionJump(owner._pack.GetSpecies(names[0]), owner._pack.GetSpecies(names[^1])),
                    everstone, everstone);
        }

        public void OnEvolved(bool evolved)
        {
            // Clears the busy flag whether or not the evolution went through.
            owner._busy = false;
        }
    }

    private sealed class DemoVisit
    {
        public CoachVisitReport shown;
        public DemoLaunch demo;
        public void Play()
        {
            // Plays the visit with no turn report, using the stored report as what is shown.
            demo.owner.PlayCoachVisit(null, demo.visitDone ??= demo.OnVisitDone, shown);
        }
    }

    private sealed class DemoCheck
    {
        public SignatureCheck check;
        public DemoLaunch demo;
        public void Play()
        {
            demo.owner.PlaySignatureCheck(null, demo.checkDone ??= demo.OnCheckDone, check);
        }
    }

    private sealed class DemoTeach
    {
        public bool pockets;
        public DemoLaunch demo;
        public void Play()
        {
            demo.owner.PlayTeachDemo(pockets);
        }
    }

    private sealed class DemoStages
    {
        public List<string[]> list;
        public DemoLaunch demo;
        public void Play()
        {
            // Starts the stage demo at the first entry; each step later advances the index through
            // PlayNext.
            demo.owner.PlayDemoStage(list, 0);
        }
    }

    private sealed class DemoStageStep
    {
        public CareerCamp owner;
        /// <summary>
        /// d[0] is the facility key that IsPicked compares against.
        /// </summary>
        public string[] d;
        public Facility[] facilities;
        public int fi;
        public OptionPreview o;
        public int stat;
        public BondRules bond;
        public bool fail;
        public List<string[]> list;
        public int i;
        public System.Action quit;
        public void Quit()
        {
            owner.GetTree().Quit(0);
        }

        public bool IsPicked(Facility f)
        {
            return f.Key == d[0];
        }

        public bool IsPickedTraining(OptionPreview x)
        {
            return x.Action.Kind == ActionKind.Train && x.Action.Facility == facilities[fi].Key;
        }

        /// <summary>
        /// Without a preview, only the demo's stat gains 14 and every other stat 0: with stat 2,
        /// GainOf(2) is 14 and GainOf(0) is 0.
        /// </summary>
        public int GainOf(int k)
        {
            return o?.Gains[k] ?? (k == stat ? 14 : 0);
        }

        public StagePartner PartnerOf(int k)
        {
            // Bonds are cast to float before dividing so the fill is fractional: bond 40 of max
            // 100 gives 0.4 now and min(1, 48/100) = 0.48 after the +8 step. The highlight flag is
            // true only for partner 1 when the stage is not a failure.
            return new StagePartner(owner._run.Partner(k), owner._run.Partner(k).Name,
                    (float)owner._run.State.Bonds[k] / bond.Max,
                    Math.Min(1f, (float)(owner._run.State.Bonds[k] + 8) / bond.Max),
                    CareerTheme.BondColor(owner._run.State.Bonds[k], bond.BondTrainingAt, bond.Max),
                    k == 1 && !fail, owner.RoleOf(k), owner._run.PartnerCard(k).GoldFrame);
        }

        public void WaitNext()
        {
            // Leaves half a second, on a pause-proof timer, between one demo stage and the next.
            owner.GetTree().CreateTimer(0.5, true).Timeout += PlayNext;
        }

        public void PlayNext()
        {
            owner.PlayDemoStage(list, i + 1);
        }
    }

    /// <summary>
    /// Post-turn chain: PlayVisit leads to PlayCheck and then settle, while OfferEvent leads
    /// through events and the evolution offer to OpenBag and finally then.
    /// </summary>
    private sealed class TurnFollowUp
    {
        public CareerCamp owner;
        public TurnReport report;
        public System.Action settle;
        public System.Action then;
        public System.Action next;
        public System.Action<EventResult> offerDone;
        public void PlayVisit()
        {
            owner.PlayCoachVisit(report, PlayCheck);
        }

        public void PlayCheck()
        {
            owner.PlaySignatureCheck(report, settle);
        }

        public void Pause(System.Action next)
        {
            // Without a bot policy the pause is 0.7 s; with one it is capped at 30% of a beat, so
            // BeatSeconds 1.0 gives 0.3 s.
            owner.GetTree().CreateTimer(owner._policy == null ? 0.7 : Math.Min(0.7, owner.BeatSeconds * 0.3), true).Timeout += next;
        }

        public void OfferEvent()
        {
            // With no pending event the chain skips straight to the evolution offer; otherwise it
            // pauses before the event plays.
            var step = new PendingEventStep { turn = this, offer = owner._run.PendingEvent };
            if (step.offer == null)
            {
                OfferEvolution();
                return;
            }
            Pause(step.Play);
        }

        /// <summary>
        /// The event's jump is kept while its results play. Partner evolution plays first, then
        /// racer evolution, then any catch; the catch step calls OfferEvent again, so events keep
        /// coming until none is pending.
        /// </summary>
        public void OnEventDone(EventResult result)
        {
            var step = new EventOutcomeStep { turn = this, result = result };
            owner._eventJump = step.result.Evolution?.Jump;
            owner.Refresh();
            var partner = step.result.Partner;
            if (partner != null)
                owner.PlayPartnerEvolution(partner, step.PlayEvolution);
            else step.PlayEvolution();
        }

        public void OfferEvolution()
        {
            var step = new PendingEvolutionStep { turn = this, offer = owner._run.PendingEvolution };
            // _evolutionShown stores the offer's turn, so a second call for the same turn skips
            // the offer and goes straight to the bag.
            if (step.offer == null || owner._evolutionShown == step.offer.Turn)
            {
                OpenBag();
                return;
            }
            owner._evolutionShown = step.offer.Turn;
            // EverstoneHeld is read before CareerPolicies.Evolve, so botHolds is true only when
            // the bot stops and the held state went from false to true across that call.
            var heldBefore = owner._run.EverstoneHeld;
            step.botStops = owner._policy != null && CareerPolicies.Evolve(owner._run, owner._policy) != null;
            step.botHolds = step.botStops && !heldBefore && owner._run.EverstoneHeld;
            Pause(step.Guide);
        }

        public void OpenBag()
        {
            owner.BotBag(then);
        }
    }

    private sealed class PendingEventStep
    {
        public EventOffer offer;
        public TurnFollowUp turn;
        public void Play()
        {
            // The done delegate is cached on the follow-up, so every event in the loop reuses it.
            turn.owner.PlayOffer(offer, turn.offerDone ??= turn.OnEventDone);
        }
    }

    private sealed class EventOutcomeStep
    {
        public EventResult result;
        public TurnFollowUp turn;
        /// <summary>
        /// Plays any catch from the event, then returns to OfferEvent in both branches.
        /// </summary>
        public void PlayCatch()
        {
            var tame = result.Catch;
            if (tame != null)
                turn.owner.PlayCatch(tame, true, turn.OfferEvent);
            else turn.OfferEvent();
        }

        /// <summary>
        /// An evolution from the event plays before the catch; with none, the catch step runs
        /// directly.
        /// </summary>
        public void PlayEvolution()
        {
            var evo = result.Evolution;
            if (evo != null)
            {
                var evolved = new EventEvolvedStep { outcome = this, evo = evo };
                turn.owner.PlayEvolution(turn.owner._pack.GetSpecies(evo.From), turn.owner._pack.GetSpecies(evo.To), null, false,
                        evolved.OnEvolved, evo.Jump, false, false);
            }
            else PlayCatch();
        }
    }

    private sealed class EventEvolvedStep
    {
        public EvolutionReport evo;
        public EventOutcomeStep outcome;
        /// <summary>
        /// The evolved flag is ignored: the held jump is cleared, the racer is rebuilt and
        /// refreshed, the jump rolled, then the catch step continues.
        /// </summary>
        public void OnEvolved(bool _)
        {
            var owner = outcome.turn.owner;
            owner._eventJump = null;
            owner.MakeRacer();
            owner.Refresh();
            owner.RollJump(evo.Jump);
            outcome.PlayCatch();
        }
    }

    private sealed class PendingEvolutionStep
    {
        public EvolutionOffer offer;
        public bool botStops;
        public bool botHolds;
        public TurnFollowUp turn;
        public System.Func<List<ChanseyPage>> pages;
        public System.Action<bool> evolvedDone;
        public System.Action play;
        public void Guide()
        {
            // Both delegates are cached, so repeated guide calls reuse the same page factory and
            // play callback.
            turn.owner.GuideMoment("evolve", pages ??= Pages, play ??= Play);
        }

        public List<ChanseyPage> Pages()
        {
            return new List<ChanseyPage> {
                Page(GameText.Get("guide.tip.evolve"), "Surprised", Array.Empty<Control>(), null, null,
                        new Dictionary<string, string> {
                            ["racer"] = GameText.Name(turn.owner._pack.GetSpecies(offer.From)),
                            ["stop"] = ButtonWord(GameText.Get("camp.evolve.stop"))
                        }, null)
            };
        }

        public void Play()
        {
            // A bot that stops passes 3.2 s, otherwise null; the held flag comes from whether the
            // offer carries an item and from botHolds.
            turn.owner.PlayEvolution(turn.owner._pack.GetSpecies(offer.From),
                    turn.owner._pack.GetSpecies(offer.To), botStops ? 3.2 : null, true, OnEvolved, offer.Jump,
                    offer.Everstone != null, botHolds);
        }

        /// <summary>
        /// When evolution did not happen and is still pending, it is held if the camp flag is set
        /// and the offer has the item, otherwise cancelled. The save is written after that choice,
        /// and the jump is rolled only for a real evolution.
        /// </summary>
        public void OnEvolved(bool evolved)
        {
            var owner = turn.owner;
            if (!evolved && owner._run.PendingEvolution != null)
            {
                if (owner._heldEverstone && offer.Everstone != null) owner._run.HoldEverstone();
                else owner._run.CancelEvolution();
            }
            CareerFiles.WriteSave(owner._slot, owner._run.Save());
            owner.MakeRacer();
            owner.Refresh();
            if (evolved) owner.RollJump(offer.Jump);
            turn.OpenBag();
        }
    }

    private sealed class EventScene
    {
        public EventOffer offer;
        public CareerCamp owner;
        public CampMon mon;
        public Species face;
        public EventSpeaker who;
        public int pick;
        public bool visitor;
        public System.Action<EventResult> done;
        public Vector2 home;
        public int homeRow;
        public System.Action quit;
        /// <summary>
        /// The guide page is shown first only when the event offers more than one choice; otherwise
        /// the scene opens directly.
        /// </summary>
        public void Play()
        {
            if (offer.Choices.Count > 1)
                owner.GuideMoment("event", () => new List<ChanseyPage> {
                        Page(GameText.Get("guide.tip.event"), "Inspired", Array.Empty<Control>(), null, null, null, null)
                    }, Show);
            else Show();
        }

        public void Show()
        {
            var choices = new EventSceneChoices { scene = this };
            if (mon != null) owner._racer.Beat(6, "Idle");
            if (face != null) CampSound.Cry(face, 1f, -4f);
            CampSound.Sfx("EVT_Emote_Exclaim", 1f, -4f, 0.03);
            // The speaker counts as an ally only when it is a partner whose index falls inside the
            // deck.
            var ally = who.Kind == SpeakerKind.Partner && who.Partner >= 0 && who.Partner < owner._run.Deck.Count
                    ? owner._run.PartnerCard(who.Partner) : null;
            // Rewards exist only when there are choices, so the dialogue falls back to null tops
            // and an empty label otherwise. The Shiny test reads as (racer speaker and shiny
            // start) or (shiny rival). The colour is rival yellow, else the face's first type
            // colour, else a fixed colour.
            choices.rewards = offer.Choices.Count > 0 ? new CampRewards(owner._run, offer) : null;
            choices.box = new CampDialogue {
                Tops = choices.rewards?.Tops(),
                TopsLabel = choices.rewards?.TopsLabel ?? "",
                Speaker = face,
                Shiny = who.Kind == SpeakerKind.Racer && owner._run.Start.Shiny || who.Rival && who.Shiny,
                Name0 = face != null && who.Name == face.Name ? GameText.Name(face) : who.Name,
                Title = offer.Title,
                Color = who.Rival ? CareerRival.Yellow
                    : face != null ? CareerTheme.TypeColor(face.Types[0]) : new Color("a8c4ff"),
                Role = ally is { Own: true } ? ally.Role : null,
                Gold = ally?.GoldFrame == true,
                AutoAfter = owner.BotWait,
                AutoChoice = pick
            };
            owner._fx.AddChild(choices.box);
            // The indexed Select overload passes each choice's position to Choice, so index i
            // lines up with ChooseEvent(i).
            var chips = offer.Choices.Select<EventChoice, CampChoice>(choices.Choice).ToList();
            if (owner._demoTalk >= 3 && OS.IsDebugBuild()) owner.DemoTalk(choices.box, chips);
            choices.box.Ask(offer.Text, chips);
            choices.tag = owner.EventShot(offer.Turn, offer.Key);
            // With a bot and a shot directory, the event is shot after min(1.0, 0.8 × BotWait),
            // which is 0.96 s when BotWait is null; the choices shot at 1.9 s happens only when
            // there are choices.
            if (owner._shotDir != null && owner._policy != null) owner.GetTree().CreateTimer(Math.Min(1.0,
                        owner.BotWait.GetValueOrDefault(1.2) * 0.8), true).Timeout += choices.ShotEvent;
            if (owner._shotDir != null && owner._policy != null && offer.Choices.Count > 0)
                owner.GetTree().CreateTimer(1.9, true).Timeout += choices.ShotChoices;
            // Reset before Chosen and Closed are subscribed, so a dialogue closed without a pick
            // reports a null result.
            choices.result = null;
            choices.box.Chosen += choices.Choose;
            choices.box.Closed += choices.Close;
        }

        public void Quit()
        {
            owner.GetTree().Quit(0);
        }
    }

    private sealed class EventSceneChoices
    {
        public CampRewards rewards;
        public string tag;
        public CampDialogue box;
        public EventResult result;
        public EventScene scene;
        public System.Action shown;
        public System.Action closed;
        /// <summary>
        /// Called only through the Select over the choices, and rewards is built whenever choices
        /// exist, so it is not null here. The detail card is built lazily, only when requested.
        /// </summary>
        public CampChoice Choice(EventChoice c, int i)
        {
            var (drop, cost) = rewards.Headline(i);
            return new CampChoice(c.Label)
            {
                Headline = drop, Cost = cost,
                Detail = () => rewards.Card(i)
            };
        }

        public void ShotEvent()
        {
            scene.owner.Shot(tag + "-event");
        }

        public void ShotChoices()
        {
            // The dialogue may be gone 1.9 s after opening, so the shot is taken only while the
            // node is still valid.
            if (GodotObject.IsInstanceValid(box)) scene.owner.Shot(tag + "-event-choices");
        }

        /// <summary>
        /// The choice is applied and the save written at once. For a rival speaker a chip with the
        /// head-to-head win and loss counts is added before the result text is said.
        /// </summary>
        public void Choose(int i)
        {
            var owner = scene.owner;
            result = owner._run.ChooseEvent(i);
            CareerFiles.WriteSave(owner._slot, owner._run.Save());
            if (scene.mon != null) scene.mon.Beat(2, 1, "Hop", "Idle");
            var parts = owner.Chips(result);
            if (scene.who.Rival)
            {
                var (wins, losses) = owner._run.HeadToHead();
                parts.Add(new CampChip(GameText.Format("camp.event.chip.rival",
                            new KeywordArgs().Set("wins", wins.ToString(), Tone.Plain)
                                .Set("losses", losses.ToString(), Tone.Plain)),
                        CareerRival.Yellow));
            }
            box.Say(result.Text, parts);
            // With a bot and a shot directory, the result is shot 0.3 s after the text finishes.
            if (owner._shotDir != null && owner._policy != null) box.Said += ShotLater;
        }

        public void ShotLater()
        {
            scene.owner.GetTree().CreateTimer(0.3, true).Timeout += ShotResult;
        }

        public void ShotResult()
        {
            scene.owner.Shot(tag + "-event-result");
        }

        /// <summary>
        /// In the partner-move demo, once a move was taught the tree quits after 10 s when a
        /// partner was involved and after 3 s otherwise. Without a mon the scene finishes at once;
        /// otherwise it finishes when the mon has walked back home.
        /// </summary>
        public void Close()
        {
            var owner = scene.owner;
            owner._racer.Beat(0, "Idle");
            if (owner._demoPartnerMove && result?.Taught != null)
                owner.GetTree().CreateTimer(result.Partner != null ? 10.0 : 3.0, true).Timeout += scene.quit ??= scene.Quit;
            if (scene.mon == null) {
                Finish();
                return;
            }
            scene.mon.WalkTo(scene.home, 0.7, scene.homeRow, "Idle").Finished += Finish;
        }

        public void Finish()
        {
            // A visiting mon is freed before the result, which may be null, goes to the done
            // callback.
            if (scene.visitor) scene.mon.QueueFree();
            scene.done(result);
        }
    }

    private sealed class TaughtMoveMatch
    {
        public LearnedMove taught;
        public bool Matches(MoveInfo m)
        {
            return m.Key == taught.Key;
        }
    }

    private sealed class BagDemo
    {
        public CareerCamp owner;
        public bool pockets;
        public System.Action quit;
        public System.Action restart;
        public System.Action openBag;
        /// <summary>
        /// Looks in the most recent dialogue for a visible button whose trimmed text matches the
        /// teach label, retrying every 0.2 s; after 42 failed looks (tries 0 to 41) the tree quits.
        /// </summary>
        public void FindTeach(int tries)
        {
            var chat = owner._fx.GetChildren().OfType<CampDialogue>().LastOrDefault();
            var button = new BagTeachButton {
                demo = this,
                tries = tries,
                yes = chat?.FindChildren("*", "Button", true).OfType<Button>().FirstOrDefault(b
                        => b.Text.Trim() == GameText.Get("camp.bag.teach") && b.IsVisibleInTree())
            };
            if (button.yes != null)
                owner.DemoAfter(1.6, button.Click);
            else if (tries > 40) owner.GetTree().Quit(0);
            else owner.DemoAfter(0.2, button.Retry);
        }

        public void Quit()
        {
            owner.GetTree().Quit(0);
        }

        public Control BagButton()
        {
            return owner._bagButton;
        }

        public void OpenBag()
        {
            owner.DemoClick(owner._bagButton, 1.0, Tour);
        }

        /// <summary>
        /// Quits when no bag sheet is open. Without pockets the tour goes straight to the TM
        /// pocket; with pockets it runs evolution items, held, balls, then TMs.
        /// </summary>
        public void Tour()
        {
            var tour = new BagTour { demo = this };
            if (owner._bag == null)
            {
                owner.GetTree().Quit(0);
                return;
            }
            tour.bag = owner._bag;
            var tms = owner._run.Bag.Where(i => i.Pocket == BagPocket.Tms).ToList();
            // later is the first TM not yet ready and ready the first that is; either may be null.
            tour.later = tms.FirstOrDefault(i => !i.Ready);
            tour.ready = tms.FirstOrDefault(i => i.Ready);
            if (!pockets)
            {
                tour.Tms();
                return;
            }
            tour.evo = owner._run.Bag.Where(i => i.Pocket == BagPocket.Evolution).Select(i => i.Key).ToList();
            tour.After("pocket-evolution", 1.0, tour.Evolutions);
        }

        public void Start()
        {
            FindTeach(0);
        }
    }

    private sealed class BagTeachButton
    {
        public Button yes;
        public int tries;
        public BagDemo demo;
        public void Click()
        {
            demo.owner.DemoClick(yes, 4.5, demo.quit ??= demo.Quit);
        }

        public void Retry()
        {
            demo.FindTeach(tries + 1);
        }
    }

    private sealed class BagTour
    {
        public CampBagSheet bag;
        public BagItem ready;
        public BagItem later;
        public List<string> evo;
        public BagDemo demo;
        public System.Action teach;
        public Control At(string key)
        {
            return bag.Marks.GetValueOrDefault(key);
        }

        /// <summary>
        /// A mark that is missing, freed or hidden is skipped and the next step runs at once, so
        /// the tour never waits on a control that is not there.
        /// </summary>
        public void After(string key, double wait, System.Action then)
        {
            var t = At(key);
            if (t != null && GodotObject.IsInstanceValid(t) && t.IsVisibleInTree())
                demo.owner.DemoClick(t, wait, then);
            else then();
        }

        public void Tms()
        {
            After("pocket-tms", 1.2, () => {
                    if (later != null)
                        After(later.Key, 3.2, Ready);
                    else Ready();
                });
        }

        public void Ready()
        {
            After(ready?.Key ?? "", 1.6, teach ??= Teach);
        }

        /// <summary>
        /// Quits when the sheet has no button mark; otherwise clicks it and then searches for the
        /// teach button again from zero tries.
        /// </summary>
        public void Teach()
        {
            var go = At("button");
            if (go == null)
            {
                demo.owner.GetTree().Quit(0);
                return;
            }
            demo.owner.DemoClick(go, 0.6, demo.restart ??= () => demo.FindTeach(0));
        }

        /// <summary>
        /// Walks the evolution items one at a time through BagTourStep, each clicking item k and
        /// then calling Evolution(k + 1); past the last item it moves on to the held pocket.
        /// </summary>
        public void Evolution(int k)
        {
            var step = new BagTourStep { tour = this, k = k };
            if (step.k >= evo.Count)
            {
                After("pocket-held", 2.6, Balls);
                return;
            }
            After(evo[step.k], 2.8, step.Next);
        }

        public void Balls()
        {
            After("pocket-balls", 2.6, Tms);
        }

        public void Evolutions()
        {
            Evolution(0);
        }
    }

    private sealed class BagTourStep
    {
        public int k;
        public BagTour tour;
        public void Next()
        {
            tour.Evolution(k + 1);
        }
    }

    private sealed class EvolveDemo
    {
        public Button evolve;
        public int tries;
        public CareerCamp owner;
        public void Click()
        {
            // Clicks the evolve button and quits the tree 9.5 s later.
            owner.DemoClick(evolve, 9.5, () => owner.GetTree().Quit(0));
        }

        public void Retry()
        {
            owner.WaitForEvolveButton(tries + 1);
        }
    }

    private sealed class GoalShotWait
    {
        public double waited;
        public CareerCamp owner;
        /// <summary>
        /// Polls every 0.3 s while the goal card is checking, until 30 s have built up; then shoots
        /// the card, opens the check, and 0.9 s later shoots the check and quits.
        /// </summary>
        public void Wait()
        {
            waited += 0.3;
            if (owner._goalCard?.Check is { } && owner._goalCard.Checking && waited < 30)
            {
                owner.GetTree().CreateTimer(0.3, true).Timeout += Wait;
                return;
            }
            owner.Shot($"t{owner._run.State.Turn:00}-goal-card");
            owner.OpenGoalCheck();
            owner.GetTree().CreateTimer(0.9, true).Timeout += Finish;
        }

        public void Finish()
        {
            owner.Shot($"t{owner._run.State.Turn:00}-goal-check");
            owner.GetTree().Quit(0);
        }
    }
}
