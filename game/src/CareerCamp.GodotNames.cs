/*
 * Holds part of the CareerCamp Control: a nested PropertyName table with one cached StringName per
 * member name, an empty SignalName table, and one lookup, SettledButton, that finds the teach
 * action on the sheet. The two tables derive from Godot's Control.PropertyName and
 * Control.SignalName, so names declared on Control stay reachable through the same nested type
 * names alongside the new entries. SettledButton reads _sheet.Actions at the moment it is called,
 * so it depends on the sheet already holding its action buttons. It also depends on GameText
 * resolving the teach label to the same text those buttons show.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Art;
using Godot;
using Online;
using TorsaTec.Sim;
using SimMove = TorsaTec.Sim.Move;
using TorsaTec.BattleFx;
using TorsaTec.Career;
using static Godot.Colors;
using static TorsaTec.Game.CampLayout;
using static TorsaTec.Game.CareerTheme;

namespace TorsaTec.Game;

/// The run, alive. The screen embodies the rule it teaches: FIVE QUARTERS, and both
/// clocks land: the turn when the stopwatch stops, the play when the horses come in.
///
/// What it believes about itself, because the "practise with Zazz" returns proved how
/// cheaply this image can lie: the mons are where the facility is. The overlay is the
/// menu's colours at the training computer's own size and template, so what you see in
/// camp is what the facility answers with. The soma positions ARE the row. The mons are
/// one scene in two poses, so talking to one is moving it one pose, never a second
/// animation. The wipe is the rule shown; timing bows to stakes (finale quickens).
[ScriptPath("res://scripts/Career/Camp/CareerCamp.cs")]
public partial class CareerCamp : Control
{
    public new partial class PropertyName : Godot.Control.PropertyName
    {
        /// <summary>
        /// Each entry pairs a StringName with text that matches a member's name exactly, so code
        /// that addresses members by name resolves to that member. Renaming a member without
        /// renaming its string here makes such lookups miss. Being static readonly, each StringName
        /// is built once when the type initializes, rather than being converted from a string on
        /// every use.
        /// </summary>
        public static readonly StringName ClockIdle = "ClockIdle";
        public static readonly StringName ClockResults = "ClockResults";
        public static readonly StringName EdgeGap = "EdgeGap";
        public static readonly StringName BeatSeconds = "BeatSeconds";
        /// <summary>
        /// Entries without a leading underscore keep the member's own casing, such as Folded or
        /// RaceDay. StringName comparison is exact, so the casing must match character for
        /// character.
        /// </summary>
        public static readonly StringName Folded = "Folded";
        public static readonly StringName DateTarget = "DateTarget";
        public static readonly StringName EnergyTarget = "EnergyTarget";
        public static readonly StringName GoalCard = "GoalCard";
        public static readonly StringName RacerName = "RacerName";
        public static readonly StringName TourRaceDay = "TourRaceDay";
        public static readonly StringName TourRaceTag = "TourRaceTag";
        public static readonly StringName TourPlaying = "TourPlaying";
        public static readonly StringName MomentWaiting = "MomentWaiting";
        public static readonly StringName RacesToPick = "RacesToPick";
        public static readonly StringName RowLive = "RowLive";
        public static readonly StringName RaceDay = "RaceDay";
        public static readonly StringName RaceControl = "RaceControl";
        public static readonly StringName DockMain = "DockMain";
        public static readonly StringName ShopShown = "ShopShown";
        public static readonly StringName Buyable = "Buyable";
        /// <summary>
        /// Entries from here on carry the leading underscore of private field names. The underscore
        /// is part of the name, so dropping it would point at a different, nonexistent member.
        /// </summary>
        public static readonly StringName _bagButton = "_bagButton";
        public static readonly StringName _bagReady = "_bagReady";
        public static readonly StringName _bagReadyText = "_bagReadyText";
        public static readonly StringName _bag = "_bag";
        public static readonly StringName _useSettled = "_useSettled";
        public static readonly StringName _teachSettled = "_teachSettled";
        public static readonly StringName _nurse = "_nurse";
        public static readonly StringName _conditions = "_conditions";
        public static readonly StringName _coachArg = "_coachArg";
        public static readonly StringName _demoCoachVisit = "_demoCoachVisit";
        public static readonly StringName _coachVisitShown = "_coachVisitShown";
        public static readonly StringName _speciesArg = "_speciesArg";
        public static readonly StringName _deckArg = "_deckArg";
        public static readonly StringName _bondArg = "_bondArg";
        public static readonly StringName _lureArg = "_lureArg";
        public static readonly StringName _rumorArg = "_rumorArg";
        public static readonly StringName _fansArg = "_fansArg";
        public static readonly StringName _slotsArg = "_slotsArg";
        public static readonly StringName _eggArg = "_eggArg";
        public static readonly StringName _newArg = "_newArg";
        public static readonly StringName _continueArg = "_continueArg";
        /// <summary>
        /// The order of entries in this table has no effect. Every entry is an independent static
        /// field looked up by its own name, so new names can be added anywhere without shifting the
        /// others.
        /// </summary>
        public static readonly StringName _watchRaces = "_watchRaces";
        public static readonly StringName _shotStage = "_shotStage";
        public static readonly StringName _autoplayArg = "_autoplayArg";
        public static readonly StringName _difficultyArg = "_difficultyArg";
        public static readonly StringName _turnDelay = "_turnDelay";
        public static readonly StringName _quitAtTurn = "_quitAtTurn";
        public static readonly StringName _shotDir = "_shotDir";
        public static readonly StringName _slot = "_slot";
        public static readonly StringName _raceSpeed = "_raceSpeed";
        public static readonly StringName _raceShots = "_raceShots";
        public static readonly StringName _clock = "_clock";
        public static readonly StringName _shotIn = "_shotIn";
        public static readonly StringName _shotTaken = "_shotTaken";
        public static readonly StringName _busy = "_busy";
        public static readonly StringName _world = "_world";
        public static readonly StringName _mons = "_mons";
        public static readonly StringName _overlay = "_overlay";
        public static readonly StringName _night = "_night";
        public static readonly StringName _racer = "_racer";
        public static readonly StringName _hud = "_hud";
        public static readonly StringName _fx = "_fx";
        public static readonly StringName _year = "_year";
        public static readonly StringName _month = "_month";
        public static readonly StringName _turnLine = "_turnLine";
        public static readonly StringName _goalLine = "_goalLine";
        public static readonly StringName _energyValue = "_energyValue";
        public static readonly StringName _energy = "_energy";
        public static readonly StringName _mood = "_mood";
        public static readonly StringName _energyRow = "_energyRow";
        public static readonly StringName _level = "_level";
        public static readonly StringName _exp = "_exp";
        public static readonly StringName _campChip = "_campChip";
        public static readonly StringName _autoChip = "_autoChip";
        public static readonly StringName _card = "_card";
        public static readonly StringName _orbs = "_orbs";
        public static readonly StringName _statsBefore = "_statsBefore";
        public static readonly StringName _end = "_end";
        public static readonly StringName _raceResults = "_raceResults";
        public static readonly StringName _ending = "_ending";
        public static readonly StringName _resultsShot = "_resultsShot";
        public static readonly StringName _shopSettled = "_shopSettled";
        public static readonly StringName _fromRace = "_fromRace";
        public static readonly StringName _endHover = "_endHover";
        /// <summary>
        /// The many _demo-prefixed entries are spread through the table rather than grouped. This
        /// does not matter, because each one is reached only through its own field name.
        /// </summary>
        public static readonly StringName _demoEvolve = "_demoEvolve";
        public static readonly StringName _demoStages = "_demoStages";
        public static readonly StringName _demoCatching = "_demoCatching";
        public static readonly StringName _demoUse = "_demoUse";
        public static readonly StringName _demoTeach = "_demoTeach";
        public static readonly StringName _demoBag = "_demoBag";
        public static readonly StringName _demoShop = "_demoShop";
        public static readonly StringName _evolutionShown = "_evolutionShown";
        public static readonly StringName _demoTalk = "_demoTalk";
        public static readonly StringName _demoPartnerMove = "_demoPartnerMove";
        public static readonly StringName _heldEverstone = "_heldEverstone";
        public static readonly StringName _foldChip = "_foldChip";
        public static readonly StringName _foldMonth = "_foldMonth";
        public static readonly StringName _foldTurn = "_foldTurn";
        public static readonly StringName _foldEnergyValue = "_foldEnergyValue";
        public static readonly StringName _foldGoal = "_foldGoal";
        public static readonly StringName _foldGoalRow = "_foldGoalRow";
        public static readonly StringName _foldEnergy = "_foldEnergy";
        public static readonly StringName _foldEnergyRow = "_foldEnergyRow";
        public static readonly StringName _hudOpen = "_hudOpen";
        public static readonly StringName _goalWanted = "_goalWanted";
        public static readonly StringName _goalCard = "_goalCard";
        public static readonly StringName _goalWindow = "_goalWindow";
        public static readonly StringName _demoGoal = "_demoGoal";
        public static readonly StringName _guideLine = "_guideLine";
        public static readonly StringName _guideRead = "_guideRead";
        public static readonly StringName _guideTurn = "_guideTurn";
        public static readonly StringName _tourRaceAfter = "_tourRaceAfter";
        public static readonly StringName _hook = "_hook";
        public static readonly StringName _hookAsked = "_hookAsked";
        public static readonly StringName _paddock = "_paddock";
        public static readonly StringName _demoPaddock = "_demoPaddock";
        public static readonly StringName _demoQuick = "_demoQuick";
        public static readonly StringName _infoButton = "_infoButton";
        public static readonly StringName _menuButton = "_menuButton";
        public static readonly StringName _badgeFrame = "_badgeFrame";
        public static readonly StringName _badgeArt = "_badgeArt";
        public static readonly StringName _badgeName = "_badgeName";
        public static readonly StringName _sheet = "_sheet";
        public static readonly StringName _demoInfo = "_demoInfo";
        public static readonly StringName _demoCards = "_demoCards";
        public static readonly StringName _demoCardOnly = "_demoCardOnly";
        public static readonly StringName _demoCardMark = "_demoCardMark";
        public static readonly StringName _pointer = "_pointer";
        public static readonly StringName _badgeRow = "_badgeRow";
        public static readonly StringName _racePicker = "_racePicker";
        public static readonly StringName _dateWindow = "_dateWindow";
        public static readonly StringName _statStrip = "_statStrip";
        public static readonly StringName _demoRaces = "_demoRaces";
        public static readonly StringName _demoHold = "_demoHold";
        public static readonly StringName _retryLine = "_retryLine";
        public static readonly StringName _retryHolder = "_retryHolder";
        public static readonly StringName _botTo = "_botTo";
        public static readonly StringName _rivalCard = "_rivalCard";
        public static readonly StringName _row = "_row";
        public static readonly StringName _statsBox = "_statsBox";
        public static readonly StringName _bigButton = "_bigButton";
        public static readonly StringName _backButton = "_backButton";
        public static readonly StringName _trainSmall = "_trainSmall";
        public static readonly StringName _restTile = "_restTile";
        public static readonly StringName _picnicTile = "_picnicTile";
        public static readonly StringName _shopTile = "_shopTile";
        public static readonly StringName _raceTile = "_raceTile";
        public static readonly StringName _centerTile = "_centerTile";
        public static readonly StringName _spValue = "_spValue";
        public static readonly StringName _spGain = "_spGain";
        public static readonly StringName _evolveChip = "_evolveChip";
        public static readonly StringName _sky = "_sky";
        public static readonly StringName _rowKeys = "_rowKeys";
        public static readonly StringName _rowInput = "_rowInput";
        public static readonly StringName _demoRow = "_demoRow";
        public static readonly StringName _trainView = "_trainView";
        public static readonly StringName _trainSticky = "_trainSticky";
        public static readonly StringName _viewTurn = "_viewTurn";
        public static readonly StringName _talkAway = "_talkAway";
        public static readonly StringName _talkTween = "_talkTween";
        public static readonly StringName _demoWaiting = "_demoWaiting";
        public static readonly StringName _keeper = "_keeper";
        public static readonly StringName _shopTag = "_shopTag";
        public static readonly StringName _shop = "_shop";
        public static readonly StringName _signatureShown = "_signatureShown";
        public static readonly StringName _demoSignatureCheck = "_demoSignatureCheck";
        public static readonly StringName _wildMon = "_wildMon";
        public static readonly StringName _chaseMon = "_chaseMon";
        public static readonly StringName _hatchMon = "_hatchMon";
        public static readonly StringName _wildTag = "_wildTag";
        public static readonly StringName _wildHit = "_wildHit";
        public static readonly StringName _eggSpot = "_eggSpot";
        public static readonly StringName _notices = "_notices";
        /// <summary>
        /// The last entry closes the list. A member left out of this table still exists on the
        /// class, but has no cached StringName here for name-based access.
        /// </summary>
        public static readonly StringName _hatching = "_hatching";
    }
    /// <summary>
    /// No signals are declared in this part, so the table is empty. Because it derives from
    /// Control.SignalName, a lookup like CareerCamp.SignalName.Resized still resolves to the
    /// inherited static entry.
    /// </summary>
    public new class SignalName : Godot.Control.SignalName
    {
    }

    /// <summary>
    /// Returns the first visible Button among the direct children of _sheet.Actions whose trimmed
    /// text equals the localized "camp.bag.teach" label, or null when no such button exists.
    /// GetChildren is not recursive, so a button nested inside a container under Actions is never
    /// found. Non-Button children such as labels or spacers are filtered out by OfType before any
    /// text is read.
    /// </summary>
    Button SettledButton()
    {
        // Trim lets padded text match: a button showing " Teach " matches a label of "Teach". The
        // == comparison is ordinal and case-sensitive, so "teach" would not match. GameText.Get
        // runs inside the lambda, once for each Button tested, and stops at the first hit because
        // FirstOrDefault ends the lazy Where. IsVisibleInTree is false when the button or any
        // ancestor is hidden. For example, with three buttons where the first has other text, the
        // second is the teach button but sits under a hidden parent, and the third is the visible
        // teach button, the result is the third. If only the second existed, the result would be
        // null.
        return _sheet.Actions.GetChildren().OfType<Button>()
            .Where(b => b.Text.Trim() == GameText.Get("camp.bag.teach") && b.IsVisibleInTree()).FirstOrDefault();
    }

}
