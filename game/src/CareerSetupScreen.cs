/*
 * Sets up a career run on one Godot screen: it picks the racer, fills the partner deck, chooses
 * coaches and sets the difficulty before the run starts. _Ready takes any launch handoff first,
 * then parses command-line arguments. It reads the collection and may hand off to the opening film
 * or the starter pick instead. Otherwise it loads the pack and content, builds the roster, and
 * restores the last setup from a save slot named after the current slot. Then it builds the UI and
 * queues two one-time guide walkthroughs. Remember writes the current picks back to that same
 * slot, so later visits reopen where this one ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;
namespace TorsaTec.Game;

public partial class CareerSetupScreen : Control
{
    /// <summary>
    /// Controls the guide pages point at when they walk the player through the screen.
    /// </summary>
    Godot.Control _coachesBlock;
    Godot.Control _startButton;
    Godot.Control _lureCard;
    /// <summary>
    /// Base touch-target size; TapH passes it through CareerTheme.Tap to get the height actually
    /// used.
    /// </summary>
    public const int Tap = 64;
    /// <summary>
    /// Seed from --career-seed; a handoff replaces it with the first hour's seed.
    /// </summary>
    ulong? _seedArg;
    /// <summary>
    /// Command-line values. A non-null _shotDir also creates that directory and makes guide pages
    /// turn by themselves every six seconds.
    /// </summary>
    string _handedRacer, _racerArg, _deckArg, _pickArg, _searchArg, _typeArg, _statArg, _selectArg,
        _shotDir, _shotName, _lureArg, _hoverArg, _keywordArg;
    bool _keywordShot, _startArg, _demoArg, _demoCards, _every, _filtersArg;
    string _coachesArg;
    bool _demoCoaches, _demoEggs, _demoFriend;
    bool _goalsTab, _goalsAll, _naturesTab;
    /// <summary>
    /// Set by --setup-nature-of, which also turns the natures tab on; a handoff resets it to zero.
    /// </summary>
    int _natureShowing;
    string _natureArg;
    bool _abilitiesTab, _trainerTab;
    Godot.Button _trainerTabButton;
    Godot.Control _trainerBody;
    /// <summary>
    /// _difficulty holds the raw pick; the Difficulty property reports it only while the pack still
    /// allows it.
    /// </summary>
    string _abilityArg, _difficultyArg, _difficulty;
    ContentPack _pack;
    CareerContent _content;
    IReadOnlyList<Species> _roster;
    CareerCollection _collection;
    /// <summary>
    /// The next three are restored from memory only when memory names the same racer and no
    /// --setup-racer was given; otherwise they are 0, null and null.
    /// </summary>
    int _racerEntry;
    string _racerNature;
    string _racerAbility;
    CareerSave _saved;
    string _note;
    string _lure;
    int? _egg;
    string _eggArg;
    /// <summary>
    /// Computed once in _Ready from the content and the collection, which may be null.
    /// </summary>
    TrainerStanding _rank;
    CareerCoachPicker _coachPicker;
    /// <summary>
    /// Restored from memory as saved; Remember writes it back only while coaching is on.
    /// </summary>
    CoachBorrowed _friendCoach;
    CareerCoachBorrowPanel _coachBorrow;
    Func<string, CoachLoanReply> _coachDemo;
    string _coachFriendArg;
    Dictionary<Apt, Grade> _shownGrades;
    Godot.Control _rankRow;
    Godot.Control _natureRow;
    CareerCardSheet _sheet;
    bool _hovered;
    Mode _mode;
    int _pickSlot;
    string _highlight;
    string _type;
    Stat? _stat;
    double _clock;
    bool _shotDone;
    Godot.Control _topBar;
    Godot.Control _deckView;
    Godot.Control _pickView;
    Godot.HBoxContainer _racerStrip;
    Godot.HBoxContainer _coverage;
    Godot.HBoxContainer _headButtons;
    CareerCardRow _slotRow;
    Godot.Button _partnersTab;
    Godot.Button _goalsTabButton, _goalsAllButton;
    Godot.Control _goalsHead;
    Godot.Label _goalsTitle, _goalsSub;
    Godot.Control _goalsBody;
    Godot.Button _naturesTabButton;
    Godot.Label _naturesCount;
    Godot.Control _naturesHead;
    Godot.Control _naturesTitles;
    Godot.Control _naturesBody;
    Godot.Button _abilitiesTabButton;
    Godot.Label _abilitiesCount;
    Godot.Control _abilitiesHead;
    Godot.Control _abilitiesTitles;
    Godot.Control _abilitiesBody;
    bool _looksTab;
    Godot.Button _looksTabButton;
    Godot.Label _looksCount, _looksTitle, _looksSub;
    Godot.Control _looksHead, _looksBody;
    int[] _shownGrowth;
    Godot.Label _deckCount, _noteLabel;
    Godot.Label _pickTitle, _pickCount;
    CareerCompanionCard _lockedSlot;
    Godot.LineEdit _search;
    CareerRosterGrid _grid;
    Godot.VBoxContainer _preview;
    CareerCard _filterButton;
    Godot.Label _filterWhat, _drawerCount;
    Godot.Control _drawer;
    CareerHallScreen _hall;
    const int BagIcons = 6;
    CareerCard _bagButton;
    Godot.HBoxContainer _bagFits;
    CareerTrainerBag _trainerBag;
    CareerEggBoxPanel _eggBox;
    CareerFriendPanel _friendPanel;
    Func<string, PartnerLoanReply> _friendDemo;
    Godot.Control _friendButton, _eggButton;
    IEnumerator<(double, Action)> _demo;
    const float DeskPoints = 0.6f;
    /// <summary>
    /// The phone layout opens on the racer tab.
    /// </summary>
    PhoneTab _phoneTab = PhoneTab.Racer;
    Godot.Control _phoneFoot;
    Godot.VBoxContainer _phoneCoaches;
    Godot.Control _difficultyPop;
    float _pageWide;
    Godot.Vector2 _fitFor;
    string _phoneTabArg;

    /// <summary>
    /// With no collection (every-species runs), this is always false, so nothing is locked.
    /// </summary>
    bool GuideOff(GuideSwitch s) => _collection != null && !CareerGuide.Now.IsOn(s, CareerGuide.Finished(_collection));
    bool GuideLocked => GuideOff(GuideSwitch.Setup);
    /// <summary>Shows the phone tab, then gives the rect of the control
    /// to point at.</summary>
    Godot.Rect2? PhoneAt(PhoneTab tab, Godot.Control c)
    {
        // The tab is shown before the rect is taken, so the control is on the visible tab when it
        // is measured.
        ShowPhoneTab(tab);
        return ChanseyLine.At(c);
    }
    /// <summary>A locked screen's one line: the padlock beside the
    /// guide's text.</summary>
    Godot.Control GuideLockedLine()
    {
        // The 16 by 19 padlock shrinks to its centre beside the label, and the label does not
        // wrap, so the row stays on one line.
        var row = HBox(8);
        row.AddChild(new CareerLockIcon
        {
            CustomMinimumSize = new Godot.Vector2(16, 19),
            SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter
        });
        var line = KeywordLine.Of(GameText.Get("guide.locked"), CareerTheme.LabelSemi, CareerTheme.Size(17), CareerTheme.Muted);
        line.Wrap = false;
        line.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
        row.AddChild(line);
        return row;
    }
    /// <summary>Once: Chansey's walk through what changed after a race,
    /// one page at a time, pointing at each card she names.</summary>
    void GuideAfter()
    {
        // Runs deferred from _Ready, so it checks that the screen is still in the tree and still
        // has a collection.
        if (_collection == null || !IsInsideTree()) return;
        // Due is checked and Meet is called together, so this walkthrough is shown once.
        if (!CareerGuide.Now.Due("after", CareerGuide.Finished(_collection))) return;
        CareerGuide.Meet("after");
        // The newest hall entry names the racer. It is null when the hall is empty or that species
        // is not in the pack, and then the name is empty.
        var latest = _collection.Hall.LastOrDefault();
        string who = latest == null ? null
            : _pack.AllSpecies.FirstOrDefault(s => s.Key == latest.Species) is Species s ? GameText.Name(s) : null;
        // Chansey is looked up in Species first, then in AllSpecies; First throws if neither holds
        // her.
        var after = new ChanseyLine { Key = "after",
            Values = new Dictionary<string, string> { ["racer"] = who ?? "" },
            Chansey = _pack.Species.FirstOrDefault(s => s.Key == "chansey")
                ?? _pack.AllSpecies.First(s => s.Key == "chansey"),
            // a screenshot run turns the pages by itself
            AutoAfter = _shotDir == null ? null : 6.0 };
        // The first page's text depends on whether a finished racer could be named.
        after.Pages.Add(new ChanseyPage(
            GameText.Get(who != null ? "guide.after.coaches" : "guide.line.after"),
            "Joyous", () => PhoneAt(PhoneTab.Coaches, _coachesBlock)));
        // to the trainer tab, because that is where eggs are
        if (who != null && _eggButton != null)
            after.Pages.Add(new ChanseyPage(GameText.Get("guide.after.egg"),
                "Happy", () => { ShowTrainerTab(); return ChanseyLine.At(_eggButton); }));
        // The last page always points at the lure card.
        after.Pages.Add(new ChanseyPage(GameText.Get("guide.after.lures"),
            "Inspired", () => ChanseyLine.At(_lureCard)));
        AddChild(after);
    }

    /// <summary>Once: Chansey's tour of the setup screen, tab by tab,
    /// ending on the start button.</summary>
    void GuideSetup()
    {
        // Also deferred; TipDue gates it to a single showing, like GuideAfter.
        if (_collection == null || !IsInsideTree() || !CareerGuide.TipDue("setup", _collection)) return;
        CareerGuide.Say("setup");
        var racer = _racerStrip;
        var tab = _goalsTabButton;
        var start = _startButton;
        // Counts the current racer's scenario goals and passes the number as "n" in invariant
        // culture, so 12 goals read "12".
        int races = _content.ForRacer(_racer).Scenario.Goals.Count();
        var after = new ChanseyLine { Key = "setup",
            Values = new Dictionary<string, string> { ["racer"] = GameText.SpeciesName(_pack, _racer),
                ["n"] = races.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["start"] = GameText.Get("setup.screen.top.start") },
            Chansey = _pack.AllSpecies.First(s => s.Key == "chansey"),
            AutoAfter = _shotDir == null ? null : 6.0 };
        after.Pages.Add(new ChanseyPage(GameText.Get("guide.tip.setup.racer"),
            "Normal", () => PhoneAt(PhoneTab.Racer, racer)));
        // No control is given here, so the page shows the partners tab and points around the whole
        // card area.
        after.Pages.Add(new ChanseyPage(GameText.Get("guide.tip.setup.partners"),
            "Happy", () => { PhoneAt(PhoneTab.Partners, null); return ChanseyLine.Around(_cards); }));
        // Points at the phone's More tab when that button exists, else at the desk goals tab. Its
        // extra action opens More and the goals view, then relights the phone tabs.
        after.Pages.Add(new ChanseyPage(GameText.Get("guide.tip.setup.goals", races),
            "Normal",
            () => _phoneTabs.TryGetValue(PhoneTab.More, out var mo) ? ChanseyLine.At(mo) : ChanseyLine.At(tab),
            () => { ShowPhoneTab(PhoneTab.More); ShowTab(goals: true); LightPhoneTabs(); }));
        // Finishing this page runs StartCareer, so the tour ends by starting the run.
        after.Pages.Add(new ChanseyPage(GameText.Get("guide.tip.setup.start"),
            "Joyous", () => ChanseyLine.At(start), StartCareer,
            Hint: GameText.Get("guide.hint.tap").Replace(
                "{thing}", GameText.Get("setup.screen.top.start"))));
        AddChild(after);
    }
    /// <summary>A touch target's floor.</summary>
    static int TapH => CareerTheme.Tap(Tap);
    /// <inheritdoc />
    public override void _ExitTree()
    {
        // Screens that left _Ready for the opening film or the starter pick with no collection
        // never loaded content, so they skip the unhook.
        if (_content != null)
            GetViewport().SizeChanged -= OnViewportResized;
        CareerTheme.Restore(default);
    }
    /// <summary>
    /// True only when the opening film is due and no collection file can be read.
    /// </summary>
    public static bool OpeningNext => Film.OpeningFilm.Due && CareerFiles.ReadCollection() == null;
    /// <summary>True when the opening film plays instead of this screen.</summary>
    public bool PlaysOpening { get; private set; }
    public override void _Ready()
    {
        // The handoff is taken before parsing because ParseArgs clears demo arguments when one is
        // present.
        bool handed = CareerLaunch.TakeHandoff();
        ParseArgs(handed);
        if (handed)
        {
            // The launcher's slot wins over any --save-slot.
            _slot = CareerLaunch.Slot;
            // Handed straight from the first hour: the racer they just
            // trained is the one picked.
            _handedRacer = CareerLaunch.TakeRacer();
        }
        // --every-species reads no collection: every species races.
        if (!_every)
        {
            // With no collection, processing and input stop before returning, so nothing below
            // runs against a half-built screen.
            _collection = CareerFiles.ReadCollection();
            if (_collection == null)
            {
                SetProcess(false);
                SetProcessUnhandledInput(false);
                // The opening film, when due, plays before the starter pick.
                if (Film.OpeningFilm.Due)
                {
                    PlaysOpening = true;
                    // The last argument is true when not handed off, which is the same rule the
                    // starter screen's scripted flag uses.
                    Film.OpeningFilm.Play(this, _slot, !handed);
                }
                else
                    CareerStarterScreen.Open(this, _slot, scripted: !handed);
                return;
            }
        }
        // The pack and content load only after the collection check, so early exits never load
        // them.
        _pack = GameContent.LoadPack(false);
        _content = CareerFiles.LoadContent();
        CareerFindLook.KnowTms(_content, _pack);
        // A collection holding nobody who can race goes back to the starter
        // pick; dev builds offer every species instead.
        if (_collection != null && CareerSetup.DefaultRacer(_pack, _collection) == "")
        {
            if (!GameSettings.Dev)
            {
                Godot.GD.PushError(CareerFiles.CollectionPath
                    + " holds nobody who can race; offering the starter pick.");
                SetProcess(false);
                SetProcessUnhandledInput(false);
                CareerStarterScreen.Open(this, _slot, scripted: false);
                return;
            }
            Godot.GD.PushError(CareerFiles.CollectionPath
                + " holds nobody who can race; offering every species (dev).");
            // In dev builds the collection is dropped, so the roster below becomes every racer in
            // the pack.
            _collection = null;
            _every = true;
        }
        _roster = _collection != null
            ? CareerSetup.Owned(_pack, _collection)
            : CareerSetup.Racers(_pack);
        // Rank is computed even with a null collection.
        _rank = TrainerRank.Standing(_content, _collection);
        if (_collection != null)
            HomeSeen.SawSetup(_pack, _content, _collection);
        // Slots are set before LoadSetup, which trims the deck to this count.
        _slots = CareerSetup.DeckSlots(_content, _collection);
        _saved = ReadSaved();
        // LoadSetup fills the state before BuildUi; ApplyScript then applies arguments to the
        // built UI, and RefreshAll draws the result.
        LoadSetup();
        BuildUi();
        GetViewport().SizeChanged += OnViewportResized;
        ApplyScript();
        RefreshAll();
        // Deferred so both guides run after this frame's setup. GuideAfter is queued first, so it
        // goes ahead of GuideSetup.
        Callable.From(GuideAfter).CallDeferred();
        Callable.From(GuideSetup).CallDeferred();
    }
    void ParseArgs(bool handoff)
    {
        string[] args = OS.GetCmdlineUserArgs();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        for (int i = 0; i < args.Length; i++)
        {
            // Consumes the following argument and returns "" when none follows.
            string Next() => i + 1 < args.Length ? args[++i] : "";
            switch (args[i])
            {
                case "--skin": CareerTheme.Use(CareerSkins.Get(Next())); break;
                case "--save-slot": _slot = Next(); break;
                case "--bond": _bondArg = int.Parse(Next(), inv); break;
                case "--career-seed": _seedArg = ulong.Parse(Next(), inv); break;
                case "--setup-racer": _racerArg = Next(); break;
                case "--setup-deck": _deckArg = Next(); break;
                case "--setup-pick": _pickArg = Next(); break;
                case "--setup-search": _searchArg = Next(); break;
                case "--setup-type": _typeArg = Next(); break;
                case "--setup-stat": _statArg = Next(); break;
                case "--setup-select": _selectArg = Next(); break;
                case "--setup-lure": _lureArg = Next(); break;
                case "--setup-egg": _eggArg = Next(); break;
                case "--setup-hover": _hoverArg = Next(); break;
                case "--setup-keyword": _keywordArg = Next(); break;
                case "--setup-filters": _filtersArg = true; break;
                case "--screenshot": _shotDir = Next(); break;
                case "--shot-name": _shotName = Next(); break;
                case "--setup-start": _startArg = true; break;
                case "--setup-demo": _demoArg = true; break;
                case "--setup-demo-cards": _demoArg = _demoCards = true; break;
                case "--setup-coaches": _coachesArg = Next(); break;
                case "--setup-demo-coaches": _demoArg = _demoCoaches = true; break;
                case "--setup-demo-eggs": _demoArg = _demoEggs = _trainerTab = true; break;
                case "--setup-demo-friend": _demoArg = _demoFriend = true; break;
                // name[:index] of the hall entry to demo
                case "--setup-hall-code":
                {
                    // Reads name[:index]. For example, "abc:2" gives ("abc", 2), and "abc" or
                    // "abc:x" gives index 0.
                    string[] parts = Next().Split(':');
                    CareerHallPage.Demo = (parts[0], parts.Length > 1 && int.TryParse(
                        parts[1], System.Globalization.NumberStyles.Integer, inv, out int at) ? at : 0);
                    break;
                }
                case "--setup-coach-friend": _coachFriendArg = Next(); break;
                case "--every-species": _every = true; break;
                case "--setup-goals": _goalsTab = true; break;
                case "--setup-goals-all": _goalsTab = _goalsAll = true; break;
                case "--setup-natures": _naturesTab = true; break;
                case "--setup-looks": _looksTab = true; break;
                case "--setup-tab": _phoneTabArg = Next(); break;
                case "--setup-abilities": _abilitiesTab = true; break;
                case "--setup-trainer": _trainerTab = true; break;
                case "--setup-ability": _abilityArg = Next(); break;
                case "--setup-nature-of":
                    _naturesTab = true;
                    _natureShowing = int.Parse(Next(), inv);
                    break;
                case "--setup-nature": _natureArg = Next(); break;
                case "--setup-difficulty": _difficultyArg = Next(); break;
                case "--setup-partner-nature":
                {
                    string[] p = Next().Split(':');
                    // Reads slot:key with a 1-based slot. For example, "3:calm" stores (2,
                    // "calm"); malformed values are ignored.
                    if (p is [string at, string key] && int.TryParse(at, System.Globalization.NumberStyles.Integer, inv, out int slot))
                        _partnerNatureArgs.Add((slot - 1, key));
                    break;
                }
            }
        }
        // On a handoff, the first hour's seed carries on and the listed demo and screenshot
        // arguments are cleared.
        if (handoff)
        {
            // A handoff carries on the first hour's seed and drops every
            // demo argument.
            _seedArg = FirstHourClock.Seed;
            _racerArg = _deckArg = _pickArg = _searchArg = _typeArg = _statArg = _selectArg = _shotDir = _shotName = _lureArg = _hoverArg = _keywordArg = null;
            _startArg = _demoArg = _demoCards = _filtersArg = _demoCoaches = _demoEggs = _demoFriend = _goalsTab = _goalsAll = _naturesTab = _abilitiesTab = _trainerTab = false;
            _coachesArg = _coachFriendArg = _eggArg = _abilityArg = _difficultyArg = _natureArg = null;
            _natureShowing = 0;
            _partnerNatureArgs.Clear();
        }
        if (_shotDir != null)
            Godot.DirAccess.MakeDirRecursiveAbsolute(_shotDir);
    }
    /// <summary>
    /// For example, slot "a" remembers its setup under "a-setup".
    /// </summary>
    string MemorySlot => _slot + "-setup";
    void LoadSetup()
    {
        // With no collection, the default species depends on a new seed.
        string Fallback() => _collection == null
            ? CareerHistory.DefaultSpecies(_pack, NewSeed())
            : CareerSetup.DefaultRacer(_pack, _collection);
        // Last time's pick comes back; a racer no longer on the roster falls
        // to the default.
        SetupMemory mem = CareerSetup.Recall(_content, _pack,
            CareerFiles.ReadSave(MemorySlot), _collection);
        // Memory saved against a different collection is discarded, so its picks do not leak
        // across collections.
        if (_collection != null && mem?.Collection != CareerFiles.CollectionName)
            mem = null;
        // The order is: --setup-racer, then the handed racer, then the remembered racer, then the
        // fallback.
        _racer = _racerArg ?? _handedRacer ?? (string.IsNullOrEmpty(mem?.Racer) ? Fallback() : mem.Racer);
        // Any racer not on the roster, whatever its source, falls back.
        if (_roster.All(s => s.Key != _racer))
            _racer = Fallback();
        // Entry, nature and ability follow the remembered racer only.
        _racerEntry = _racerArg == null && mem?.Racer == _racer ? mem.Entry : 0;
        _racerNature = _racerArg == null && mem?.Racer == _racer ? mem.Nature : null;
        _racerAbility = _racerArg == null && mem?.Racer == _racer ? mem.Ability : null;
        _deck.Clear();
        if (_deckArg != null)
        {
            // cards for species this pack lacks drop out
            var fresh = CareerFiles.Deck(_pack, _content, _deckArg, _racer, _bondArg)
                .Where(c => _pack.Species.Any(s => s.Key == c.Species));
            _deck.AddRange(CareerSetup.OnePerLine(_content,
                _collection == null ? fresh : fresh
                    .Select(c => CareerSetup.Card(_collection, c.Species, c.Nature))
                    .OfType<PartnerCard>()
                    .Where(c => c.Species != _racer)));
        }
        else if (mem != null)
        {
            // Remembered cards keep their one-per-line rule, minus the current racer.
            _deck.AddRange(CareerSetup.OnePerLine(_content,
                mem.Deck.Where(c => c.Species != _racer)));
        }
        else if (_collection != null)
        {
            // a first look fills the deck from the collection's own partners
            _deck.AddRange(CareerSetup.FillDeck(_content, _pack,
                _racer, [], _collection));
        }
        else
            _deck.AddRange(_content.AutoDeck(_pack, _racer, _bondArg));
        // Extra cards are removed from the end until the deck fits the slot count.
        while (_deck.Count > _slots)
            _deck.RemoveAt(_deck.Count - 1);
        // coaches come back by key, found again in the hall
        Array.Clear(_coaches);
        // Coaches are restored only with a collection. Each remembered key is matched against hall
        // entries by its Is test, and an unmatched or empty key leaves the seat null. The loop
        // stops at whichever of the saved list and the seats is shorter.
        if (_collection != null)
            for (int i = 0; i < Math.Min(mem?.Coaches?.Length ?? 0, _coaches.Length); i++)
                _coaches[i] = string.IsNullOrEmpty(mem.Coaches[i]?.Racer)
                    ? null
                    : _collection.Hall
                        .FirstOrDefault(mem.Coaches[i].Is);
        // the borrowed coach comes back as saved
        _friendCoach = mem?.Borrowed;
        ValidateCoaches();
        // --setup-difficulty wins over the remembered difficulty.
        _difficulty = _difficultyArg ?? mem?.Difficulty;
    }
    /// <summary>
    /// The collection name is saved with the picks so LoadSetup can reject them for another
    /// collection. Coaches and the borrowed coach are saved only while CoachesOn.
    /// </summary>
    void Remember() => CareerFiles.WriteSave(MemorySlot, CareerSetup.Remember(_racer, _deck,
                // the collection it was picked from, when there is one
                _collection != null ? CareerFiles.CollectionName : null, _racerEntry,
                // coaches only while coaching is on
                CoachesOn ? _coaches.Select(h => h?.Key).ToArray() : null, RacerNature, Difficulty,
                RacerAbility,
                // and the borrowed coach, on the same terms
                CoachesOn ? _friendCoach : null));
    /// <summary>The difficulty this setup will be played on, or null when
    /// none is picked or the pack rules the pick out.</summary>
    string Difficulty => _difficulty is not null
        && CareerSetup.WhyNotDifficulty(_content, _difficulty, _collection) is null
        ? _difficulty : null;
    /// <summary>What is shown: what will actually be played on, the
    /// scenario's default when nothing valid is picked.</summary>
    string DifficultyShown => Difficulty
        ?? _content.Scenario.Difficulty?.DefaultLevel.Key ?? "";
    void PickDifficulty(string key)
    {
        // Picking what is already shown does nothing. This includes the scenario default while
        // nothing is picked, so no sound or save happens.
        if (key == DifficultyShown)
            return;
        _difficulty = key;
        CampSound.Sfx("Confirm", 1f, 0f, 0.03);
        // Saved before rebuilding, so the new difficulty persists even if the rebuild changes
        // other state.
        Remember();
        BuildUi();
        RefreshAll();
    }
    /// <summary>
    /// Coaching needs both a collection and coaches being on in the content.
    /// </summary>
    bool CoachesOn => _collection != null && _content.Coaches.On;
    /// <summary>
    /// Returns 0 when there is no racer entry.
    /// </summary>
    int CoachRacerEntry => RacerEntry?.Id ?? 0;
}
