// The bag and the inventory: what the bag button does, what a choice in it does with an item, and
// the bots that do the same on their own turn; also the healing centre, the bag demos, and the
// hooks the upkeep clock drives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

using Color = Godot.Color;
using Control = Godot.Control;

/// The run, alive. The screen embodies the rule it teaches: FIVE QUARTERS, and both
/// clocks land: the turn when the stopwatch stops, the play when the horses come in.
///
/// What it believes about itself, because the "practise with Zazz" returns proved how
/// cheaply this image can lie: the mons are where the facility is. The overlay is the
/// menu's colours at the training computer's own size and template, so what you see in
/// camp is what the facility answers with. The soma positions ARE the row. The mons are
/// one scene in two poses, so talking to one is moving it one pose, never a second
/// animation. The wipe is the rule shown; timing bows to stakes (finale quickens).
public partial class CareerCamp : Control {
    private CampHudButton _bagButton;
    private PanelContainer _bagReady;
    private Label _bagReadyText;
    private CampBagSheet _bag;
    private CampMon _nurse;
    private HFlowContainer _conditions;
    private string _coachArg;
    private bool _demoCoachVisit;
    private CoachVisitReport _loadedVisit;
    private ulong? _seedArg;
    private string _speciesArg;
    private string _lureArg;
    private int _fansArg;
    private int _slotsArg;
    private Dictionary<string, int> _itemsArg;
    private Dictionary<string, int> _bagArg;
    private string _eggArg;
    private bool _newArg;
    private bool _continueArg;
    private bool _watchRaces;
    private bool _shotStage;
    private string _autoplayArg;
    private string _difficultyArg;
    private int _quitAtTurn;
    private string _shotDir;
    private HashSet<int> _shotTurns;
    private ContentPack _pack;
    private CareerContent _content;
    private CareerRun _run;
    private TurnPreview _preview;
    private ICareerPolicy _policy;
    private double _clock;
    private CareerAction _pick;
    private CareerAction _hover;
    private bool _shotTaken;
    private bool _busy;
    private Node2D _world;
    private Node2D _mons;
    private CampOverlay _overlay;
    private ColorRect _night;
    private CampMon _racer;
    private Control _hud;
    private Control _fx;
    private Label _year;
    private Label _month;
    private Label _turnLine;
    private Label _goalLine;
    private Label _energyValue;
    private CareerBar _energy;
    private PanelContainer _mood;
    private Control _energyRow;
    private Label _level;
    private CareerBar _exp;
    private Control _campChip;
    private Control _autoChip;
    private PanelContainer _card;
    private CampOrbs _orbs;
    private int[] _statsBefore;
    private Control _end;
    private Control _raceResults;
    private bool _ending;
    private RaceDay _resultsDay;
    private bool _resultsShot;
    private (bool, int, int) _floors;
    private const float CardTop = 506f;
    private bool _fromRace;
    private string _endHover;
    private string _demoEvolve;
    private string _demoStages;
    private bool _demoCatching;
    private bool _demoUse;
    private bool _demoTeach;
    private bool _demoBag;
    private bool _demoShop;
    private StatBlock _eventJump;
    private int _demoTalk;
    private bool _demoPartnerMove;
    private bool _heldEverstone;
    private PanelContainer _foldChip;
    private Label _foldMonth;
    private Label _foldTurn;
    private Label _foldEnergyValue;
    private Label _foldGoal;
    private Control _foldGoalRow;
    private CareerBar _foldEnergy;
    private Control _foldEnergyRow;
    private bool _hudOpen;
    private bool _goalWanted;
    private const float FoldGoalWidth = 330f;
    private CampGoalCard _goalCard;
    private CampGoalWindow _goalWindow;
    private (int, StatBlock, Mood, int)? _goalKey;
    private Task<StaminaCheck> _goalStamina;
    private bool _demoGoal;
    private ChanseyLine _guideLine;
    private int? _guideFinished;
    private bool _guideRead;
    private CampHook _hook;
    private bool _hookAsked;
    private CareerPaddock _paddock;
    private bool _demoQuick;
    private CampHudButton _infoButton, _menuButton;
    private PanelContainer _badgeFrame;
    private TextureRect _badgeArt;
    private Label _badgeName;
    private Species _racerSpecies;
    private CampRacerSheet _sheet;
    private bool _demoInfo;
    private bool _demoCards;
    private CampPointer _pointer;
    private Control _badgeRow;
    private CampRacePicker _racePicker;
    private Control _dateWindow;
    private Control _statStrip;
    private bool _demoHold;
    private Control _retryLine;
    private VBoxContainer _retryHolder;
    private CareerRival _rivalCard;
    private Control _row;
    private Control _statsBox;
    private CampRoundButton _bigButton;
    private CampRoundButton _backButton;
    private CampRoundButton _trainSmall;
    private CampRoundButton _restTile;
    private CampRoundButton _picnicTile;
    private CampRoundButton _shopTile;
    private CampRoundButton _raceTile;
    private CampRoundButton _centerTile;
    private Label _spValue;
    private CampGainPill _spGain;
    private PanelContainer _evolveChip;
    private CampRainbowSky _sky;
    private CampRowChoice? _rowCursor;
    private CampRowChoice? _rowPicked;
    private CampRowChoice? _rowHot;
    private CampRowChoice? _rowPeek;
    private bool _rowKeys;
    private RowInput _rowInput;
    private DockGeo _geo;
    private string _demoRow;
    private bool _trainView;
    private bool _trainSticky;
    private const float NotesTop = 82f;
    private bool _talkAway;
    private Tween _talkTween;
    private bool _demoWaiting;
    private CampMon _keeper;
    private CampTag _shopTag;
    private CampShop _shop;
    private SignatureCheck _loadedCheck;
    private bool _demoSignatureCheck;
    private CampMon _wildMon;
    private CampMon _chaseMon;
    private CampMon _hatchMon;
    private WildSpot _wildSpot;
    private Control _wildTag;
    private Control _wildHit;
    private Control _eggSpot;
    private Control _notices;
    private ChaseReport _chasing;
    private bool _hatching;

    // A count of what the bag can use right now; the tip names them.
    private void BuildBag(HBoxContainer row) {
        _bagButton = new CampHudButton();
        _bagButton.Pressed += () => OpenBag();
        row.AddChild(_bagButton);
        var content = HBox(10);
        _bagButton.AddChild(content);
        content.AddChild(new CampBagIcon { CustomMinimumSize = new Vector2(38, 38), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        var words = VBox(2);
        words.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        content.AddChild(words);
        words.AddChild(CareerTheme.Text(GameText.Get("camp.bag.pill"), CareerTheme.Display, 22));
        var badge = HBox(6);
        words.AddChild(badge);
        _bagReady = CareerTheme.Chip("", CareerTheme.FillFor(CareerTheme.Good, null, 4.5f), 12, Colors.White, 6);
        _bagReady.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _bagReadyText = _bagReady.GetChild<Label>(0);
        badge.AddChild(_bagReady);
        badge.AddChild(KeyChip("B"));
        CampTip.Attach(_bagButton, BagTip);
    }

    private void RefreshBag() {
        // A finished run shows no ready count even if items remain.
        var ready = _run.IsOver ? 0 : _run.BagReady;
        _bagReady.Visible = ready > 0;
        _bagReadyText.Text = GameText.Format("camp.bag.tab-ready", ready);
        // While a bot drives the run, the player can't open the bag.
        _bagButton.Enabled = _policy == null;
    }

    private CampTipText BagTip() {
        // Ready items are named as their move for machines and as their item name otherwise.
        var ready = _run.IsOver ? [] : _run.Bag.Where(i => i.Ready).ToList();
        var body = ready.Count == 0
            ? GameText.Get("camp.bag.pill-tip")
            : GameText.Format("camp.bag.pill-tip-ready", ready.Count,
                CareerTheme.Args(("n", ready.Count.ToString()),
                    ("items", GameText.List(ready.Select(i => i.Tm is { } tm ? tm.MoveName : GameText.Name("item", i.Key, i.Name)).ToList()))));
        return new CampTipText(GameText.Get("camp.bag.title"), body, null, null, null);
    }

    // Open the bag sheet over the camp, holding the evolution stones and teaching machines; a choice
    // made in it runs once the sheet has closed. Not while busy, or while another sheet or the race
    // results are up.
    private void OpenBag(string pick = null) {
        if (_busy || _sheet != null || _bag != null || _raceResults != null) {
            return;
        }
        // Hide the shared preview card under the sheet.
        _card.Visible = false;
        CampTip.Close(true);
        _bag = new CampBagSheet {
            Run = _run,
            CanUse = _policy == null && !_run.IsOver,
            Pick = pick
        };
        Action then = null;
        // Only the last choice made before closing survives, since each event overwrites the same
        // captured action; nothing runs until Closed fires.
        _bag.Use += stone => then = () => UseFromBag(stone);
        _bag.Teach += tm => then = () => TeachFromBag(tm);
        _bag.Closed += () => {
            // A close with no choice counts as a cancel and gets the cancel sound; a close after a
            // choice stays silent here.
            if (then == null) {
                CampSound.Sfx("Cancel");
            }
            _bag = null;
            _busy = false;
            // Resetting the upkeep clock stops time spent browsing the bag from counting toward an
            // automatic turn.
            _clock = 0;
            Hover(null);
            if (then != null) {
                // The choice is deferred to the next idle frame so the sheet is fully gone and
                // _busy is cleared before UseFromBag or TeachFromBag checks its guards; run
                // inline, those guards would still see the sheet's state.
                Callable.From(then).CallDeferred();
            }
        };
        _busy = true;
        CampSound.Sfx("Confirm");
        _fx.AddChild(_bag);
    }

    // The item arcs from where a find card sat to the bag's pill, shrinking into it as the sum lands
    // on the chip: the reward visibly travels to the bag.
    private void FlyToBag(string item, string kind, Vector2 from) {
        // A hidden bag button has no meaningful screen rectangle to aim at, so the flight is
        // skipped rather than sent to a stray point.
        if (!_bagButton.IsVisibleInTree()) {
            return;
        }
        var size = new Vector2(36, 36);
        var icon = new CareerItemIcon { Item = item, Kind = kind, CustomMinimumSize = size, Size = size, ZIndex = 50 };
        _hud.AddChild(icon);
        icon.GlobalPosition = from - size / 2;
        var to = _bagButton.GetGlobalRect().GetCenter() - size / 2;
        var mid = (icon.GlobalPosition + to) / 2 + new Vector2(0, -80);
        var flight = icon.CreateTween();
        flight.TweenMethod(Callable.From((float k) => {
            var arc = 1 - k;
            // Quadratic Bezier from the start point through a control point 80 pixels above the
            // midpoint to the pill: at k = 0.5 the icon sits a quarter of the way up to that
            // control point, so the arc peaks about 40 pixels above the straight line.
            icon.GlobalPosition = arc * arc * (from - size / 2) + 2 * arc * k * mid + k * k * to;
            // Scale runs from 1.2 at the start to 0.65 on arrival, so the icon visibly shrinks
            // into the pill.
            icon.Scale = Vector2.One * (1.2f - 0.55f * k);
            // The pivot is set inside the step because Scale is applied about the pivot; with a
            // zero pivot the icon would shrink toward its top-left corner.
            icon.PivotOffset = size / 2;
        }), 0f, 1f, 0.7).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
        flight.TweenCallback(Callable.From(() => {
            icon.QueueFree();
            CampSound.Sfx("Select", 1.2f, -6f);
            // The pivot moves to the button centre before the bump so it grows about its middle
            // rather than its corner.
            _bagButton.PivotOffset = _bagButton.Size / 2;
            var bump = _bagButton.CreateTween();
            bump.TweenProperty(_bagButton, "scale", new Vector2(1.08f, 1.08f), 0.07);
            bump.TweenProperty(_bagButton, "scale", Vector2.One, 0.16).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }));
    }

    // Open the bag on its first usable item.
    private void UseFirst() {
        var ready = _run.Bag.FirstOrDefault(i => i.Ready);
        if (ready != null) {
            OpenBag(ready.Key);
        }
    }

    // Teach a machine's move to the racer from the bag, unless an event or an unseen evolution is
    // still pending.
    private void TeachFromBag(TmOffer tm) {
        if (_policy != null || _busy || _sheet != null || _bag != null || _raceResults != null || _run.IsOver ||
            _run.PendingEvent != null || _run.PendingEvolution is { Turn: var mature } && mature != _evolutionShown) {
            return;
        }
        var pocket = _run.TmFor(tm.Item);
        if (pocket == null || !pocket.CanUse) {
            return;
        }
        _busy = true;
        Hover(null);
        OfferTm(pocket, () => {
            _busy = false;
            _clock = 0;
        }, false);
    }

    // The bot teaches a machine once per turn when its policy picks one: true when a lesson is
    // offered, settled for the turn otherwise.
    private bool BotTeaches(Action then = null) {
        // At most once per turn: _teachSettled holds the turn on which the bot last decided
        // against teaching.
        if (_policy == null || _teachSettled == _run.State.Turn || _run.IsOver) {
            return false;
        }
        string move;
        TmOffer tm;
        // The offer goes ahead only if the policy names a move and a usable machine for it is
        // held; a name with no usable machine falls through and settles the turn.
        if (_run.Tms.Any(t => t.CanUse) && (move = _policy.UsesTm(_run)) != null && (tm = _run.TmFor(move)) is { CanUse: true }) {
            _busy = true;
            // With no continuation given, finishing the lesson only clears _busy.
            OfferTm(tm, then ?? (() => _busy = false), bot: true);
            return true;
        }
        // Marked settled only when nothing was offered, so after a lesson this method may be asked
        // again on the same turn.
        _teachSettled = _run.State.Turn;
        return false;
    }

    /// <summary>
    /// Stones come before machines: the teaching check runs after a stone's offer finishes, or
    /// straight away when no stone is offered, and then always ends in the continuation.
    /// </summary>
    private void BotBag(Action then) {
        if (!BotUses(() => {
            if (!BotTeaches(then)) {
                then();
            }
        })) {
            if (!BotTeaches(then)) {
                then();
            }
        }
    }

    // Use an evolution stone from the bag, unless an event or an unseen evolution is still pending.
    private void UseFromBag(StoneOffer stone) {
        if (_policy != null || _busy || _sheet != null || _bag != null || _raceResults != null || _run.IsOver ||
            _run.PendingEvent != null || _run.PendingEvolution is { Turn: var surfaced } && surfaced != _evolutionShown) {
            return;
        }
        var held = _run.Stones.FirstOrDefault(s => s.Item == stone.Item);
        if (held == null) {
            return;
        }
        _busy = true;
        Hover(null);
        OfferStone(held, () => {
            _busy = false;
            _clock = 0;
        }, false);
    }

    // The bot's versions of the same actions a person gets. Settled once per turn so a bag
    // holding more than one ends in one of them, not a chain.
    private bool BotUses(Action then = null) {
        if (_policy == null || _useSettled == _run.State.Turn) {
            return false;
        }
        // Settled before the policy is asked, so a turn with no stone, or a stone declined, still
        // takes no second look.
        _useSettled = _run.State.Turn;
        string stone;
        if (_run.Stones.Count == 0 || (stone = _policy.UsesStone(_run)) == null) {
            return false;
        }
        _busy = true;
        // First throws if the policy names a stone not held in _run.Stones.
        OfferStone(_run.Stones.First(s => s.Item == stone), then ?? (() => _busy = false), bot: true);
        return true;
    }

    // The stone offer from the bag: evolve now, with the jump it gives, or keep it for later.
    private void OfferStone(StoneOffer s, Action done, bool bot = false) {
        var before = _pack.GetSpecies(s.From);
        var after = _pack.GetSpecies(s.To);
        var item = GameText.Name("item", s.Item, s.Name);
        // Dialogues are layers: hide the shared preview card under them.
        _card.Visible = false;
        var box = new CampDialogue { Speaker = before, Shiny = _run.Start.Shiny, Name0 = GameText.Name(before),
            Title = item, Color = CareerFindLook.Color(s.Item),
            AutoAfter = BotWait, AutoChoice = 0 };
        _fx.AddChild(box);
        _racer.Beat(0, "Hop", "Idle");
        CampSound.Sfx("EVT_Emote_Exclaim", 1f, -4f);
        var jump = s.Jump != null ? GameText.Format("camp.bag.jump", new KeywordArgs().Set("jump", CareerTheme.Signed(CareerMoment.Total(s.Jump)), Tone.Plain)) + " " : "";
        box.Ask(GameText.Format("camp.bag.ask", new KeywordArgs().Set("stone", item, Tone.Plain).Set("from", GameText.Name(before), Tone.Plain).Set("to", GameText.Name(after), Tone.Plain)),
            [new CampChoice(GameText.Get("camp.bag.evolve"), jump + GameText.Format("camp.bag.evolve-note", new KeywordArgs().Set("to", GameText.Name(after), Tone.Plain))),
                new CampChoice(GameText.Get("camp.bag.not-now"), GameText.Get("camp.bag.not-now-note"))]);
        if (bot && _shotDir != null) {
            // The screenshot fires at most one second in, and before 80% of the bot's auto-answer
            // wait (1.2 seconds when none is set), so the question is still on screen.
            GetTree().CreateTimer(Math.Min(1, BotWait.GetValueOrDefault(1.2) * 0.8)).Timeout += () => Shot($"t{_run.State.Turn:00}-stone");
        }
        EvolutionReport used = null;
        box.Chosen += i => {
            if (i == 0) {
                // The stone is spent and the save written the moment the player agrees, before the
                // evolution plays, so quitting mid-animation keeps the result.
                used = _run.UseStone(s.Item);
                CareerFiles.WriteSave(_slot, _run.Save());
            }
            box.Close();
        };
        box.Closed += () => {
            // A null report means "not now" was picked, or using the stone gave nothing back;
            // either way the camp just carries on.
            if (used == null) {
                done();
                return;
            }
            // The jump is held in _eventJump while the evolution plays, then cleared and rolled
            // onto the stats after the racer sprite is rebuilt for the new species.
            _eventJump = used.Jump;
            Refresh();
            PlayEvolution(before, after, null, false, _ => {
                _eventJump = null;
                MakeRacer();
                Refresh();
                RollJump(used.Jump);
                done();
            }, used.Jump, false, false);
        };
    }

    // The teaching offer from the bag: what the move does and what teaching it does, narrated by
    // the racer, with teach and keep as the two answers.
    private void OfferTm(TmOffer t, Action done, bool bot = false) {
        var racer = _run.Species;
        var shown = _pack.GetMove(t.Move);
        var color = CareerFindLook.Color(t.Item);
        _card.Visible = false;
        var box = new CampDialogue { Speaker = racer, Shiny = _run.Start.Shiny, Name0 = GameText.Name(racer),
            Title = t.Name.ToUpperInvariant(), Color = color,
            AutoAfter = BotWait, AutoChoice = 0 };
        _fx.AddChild(box);
        _racer.Beat(0, "Hop", "Idle");
        CampSound.Sfx("EVT_Emote_Exclaim", 1f, -4f);
        var args = new KeywordArgs().Set("tm", t.Name, Tone.Plain).Set("racer", GameText.Name(racer), Tone.Plain).Set("move", t.MoveName, Tone.Plain).Set("type", GameText.TypeName(t.Type), Tone.Plain);
        var about = GameText.Format(MoveWords.AboutKey(shown), MoveWords.Args(shown, MoveWords.OwnType(shown, racer.Types), GameText.Find));
        box.Ask(GameText.Format("camp.bag.tm-ask", args),
            [new CampChoice(GameText.Get("camp.bag.teach"), about + " " + GameText.Format(t.Equips ? "camp.bag.teach-note" : "camp.bag.teach-bench", args)),
                new CampChoice(GameText.Get("camp.bag.not-now"), GameText.Get("camp.bag.tm-keep-note"))]);
        if (bot && _shotDir != null) {
            GetTree().CreateTimer(Math.Min(1, BotWait.GetValueOrDefault(1.2) * 0.8)).Timeout += () => Shot($"t{_run.State.Turn:00}-tm");
        }
        LearnedMove learned = null;
        box.Chosen += i => {
            if (i == 0) {
                // As with stones, the machine is used and saved before any of the result is shown.
                learned = _run.UseTm(t.Item);
                CareerFiles.WriteSave(_slot, _run.Save());
            }
            box.Close();
        };
        box.Closed += () => {
            if (learned == null) {
                done();
                return;
            }
            Refresh();
            Banner(learned.Text, color);
            CampSound.Sfx("Item", 1f, -2f);
            _racer.Beat(0, "Hop", "Idle");
            // done waits one beat so the banner and hop can play before the camp moves on.
            GetTree().CreateTimer(BeatSeconds).Timeout += done;
        };
    }

    private void PlayTeachDemo(bool pockets = false) {
        DemoPointer();
        DemoHover([() => _bagButton], 2.4, () => {
            DemoClick(_bagButton, 1.8, () => DemoClick(_bag?.Marks["item.hm_cut"], 0.6, () => {
                DemoClick(_bag?.Marks["mon.0"], 0.6, () => {
                    DemoClick(_bag?.Marks["use"], 0.8, () => {
                        DemoClick(_bag?.Marks["confirm"], 0.6, () => {
                            // With pockets set, the bot takes over after the confirm click instead
                            // of freezing the frame for a screenshot.
                            if (pockets) {
                                StartBot();
                                return;
                            }
                            DemoUnpress(_bag?.Marks["confirm"]);
                            DemoUnpress(_bag?.Marks["use"]);
                            DemoShot("t08-bag");
                        });
                    });
                });
            }));
        });
    }

    // Open the bag, point to the stone, give it, and launch the evolution.
    private void PlayUseDemo() {
        // A use demo needs a ready stone; without one the process quits with code 0 rather than
        // leaving a screenshot run hanging.
        if (_run.Bag.FirstOrDefault(i => i.Ready && i.Stone != null) == null) {
            GetTree().Quit(0);
            return;
        }
        DemoPointer();
        DemoHover([() => _bagButton], 2.0, () => {
            DemoClick(_bagButton, 1.6, () => {
                // The bag sheet may not have made its button mark yet; missing, the demo ends the
                // same way.
                var chip = _bag?.Marks.GetValueOrDefault("button");
                if (chip == null) {
                    GetTree().Quit(0);
                    return;
                }
                DemoClick(chip, 0.6, () => WaitForEvolveButton(0));
            });
        });
    }

    private void BuildCenter() {
        _nurse = CampMon.Make(_pack.GetSpecies("chansey"), false, 2);
        _nurse.Position = CampLayout.ToScreen(Nurse);
        _nurse.Phase = 29;
        _nurse.Beat(1, 2, "Idle");
        _mons.AddChild(_nurse);
    }

    private void RefreshCenter() {
        // QueueFree frees at the end of the frame, so the old chips are still children while the
        // new ones are added this frame.
        foreach (var old in _conditions.GetChildren())
            old.QueueFree();
        foreach (var info in _run.Conditions) {
            var color = info.Good ? CareerTheme.Good : CareerTheme.Bad;
            var chip = CareerTheme.Chip(CareerShown.Shown(info).ToUpperInvariant(), color, 13, CareerTheme.TextOn(color), 8);
            CampTip.Attach(chip, () => CampExplain.Condition(info));
            _conditions.AddChild(chip);
        }
        _conditions.Visible = _run.Conditions.Count > 0;
    }

    private void PlayCenter(TurnReport report) {
        CanvasItem glow;
        Action<float> level;
        var at = _nurse.Position + new Vector2(-40, 10);
        var back = _racer.Position;
        _racer.WalkTo(at, BeatSeconds * 0.30, 2, "Idle");
        CampSound.Sfx("Confirm");
        GetTree().CreateTimer(BeatSeconds * 0.28).Timeout += () => CampSound.Cry(_pack.GetSpecies("chansey"), 1f, -4f);
        GetTree().CreateTimer(BeatSeconds * 0.36).Timeout += () => CampSound.Sfx("DUN_Heal");
        _nurse.Beat(6, "Charge", "Idle");
        // Pixel mode draws a healing circle at the racer's middle; otherwise a full-screen pink
        // wash fades up to 45% alpha. Both are driven through the same level callback.
        if (PixelCanvas.On) {
            var circle = new CampHeal { Position = at - new Vector2(0, _racer.Height / 2f) };
            _fx.AddChild(circle);
            glow = circle;
            level = value => circle.Strength = value;
        } else {
            var wash = CampLayout.Bleed(new ColorRect {
                Color = new Color(1f, 0.6f, 0.75f, 0f), MouseFilter = Control.MouseFilterEnum.Ignore
            });
            _fx.AddChild(wash);
            glow = wash;
            level = value => wash.Color = new Color(wash.Color, 0.45f * value);
        }
        var tween = CreateTween();
        // The glow waits until the racer has walked over, about 0.32 of a beat after the walk of
        // 0.30 starts.
        tween.TweenInterval(BeatSeconds * 0.32);
        tween.TweenMethod(Callable.From(level), 0f, 1f, BeatSeconds * 0.12);
        tween.TweenCallback(Callable.From(() =>
            Pop(_racer.Position - new Vector2(50, _racer.Height + 40), GameText.Get("camp.center.healed"),
                new Color("ff7fa8"), CareerTheme.Label)));
        tween.TweenMethod(Callable.From(level), 1f, 0f, BeatSeconds * 0.2);
        tween.TweenCallback(Callable.From(() => {
            glow.QueueFree();
            _nurse.Beat(1, 2, "Idle");
            _racer.WalkTo(back, BeatSeconds * 0.30, 0, "Idle");
        }));
        tween.TweenInterval(BeatSeconds * 0.32);
        // Back runs only after the racer has started its walk home and a further 0.32 beat has
        // passed, so the turn does not resume mid-heal.
        tween.TweenCallback(Callable.From(() => Back(report)));
    }

    // Whether the upkeep clock should advance right now. Off while there is no preview yet, while a
    // beat is playing or a sheet, card or chooser is up, and while the run is over.
    public bool ClockIdle =>
        _policy == null && !_busy && _preview != null && !_run.IsOver && _raceResults == null && _paddock == null &&
        _racePicker == null && _shop == null && _rivalCard == null && _guideLine == null && _end == null &&
        !_demoHold && _hook == null;

    public TurnPreview ClockPreview => _preview;

    // The timer's turn: hover the action, then take it exactly as choosing it by hand would.
    public void ClockPlay(CareerAction action) {
        Hover(action);
        Choose(action);
    }

    // Spend on the shop's ladder for the automatic player and keep the save current.
    public IReadOnlyList<SkillPurchase> ClockBuy(ICareerPolicy policy) {
        var bought = CareerPolicies.Shop(_run, policy, _preview);
        if (bought.Count == 0) {
            return bought;
        }
        CareerFiles.WriteSave(_slot, _run.Save());
        Refresh();
        return bought;
    }

    /// <summary>
    /// Returns the first action button on the bag sheet whose trimmed label equals the localized
    /// "camp.bag.teach" text and that is visible in the tree, or null when none matches. The match
    /// is on label text, so it follows the current language: if the "camp.bag.teach" entry changes,
    /// or a second visible action is given the same wording, this finds a different button or the
    /// first of the two in child order.
    /// </summary>
    Button SettledButton()
    {
        // Trim comes before the comparison so padding around the label doesn't stop a match; the
        // game-text lookup is not trimmed, so a key whose text has its own leading or trailing
        // spaces never matches. IsVisibleInTree skips a button that is hidden itself or sits under
        // a hidden parent, so a teach button left behind but hidden doesn't count. OfType drops
        // every child that isn't a Button before the test, so labels and containers among the
        // actions are passed over. Only direct children of Actions are searched; a button nested
        // one level deeper is never found. An empty Actions gives null, so callers must handle the
        // no-button case.
        return _sheet.Actions.GetChildren().OfType<Button>()
            .Where(b => b.Text.Trim() == GameText.Get("camp.bag.teach") && b.IsVisibleInTree()).FirstOrDefault();
    }
}
