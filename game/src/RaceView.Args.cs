/*
 * Reads the user's command-line arguments into RaceView's switches and fields, then turns those
 * switches into the race setup the sim runs. ParseArgs only records choices; BuildSetup reads them
 * when a setup is made, so arguments take effect only if they are parsed before the setup is
 * built. The rest of the file exposes view state to other code, works out the signed bend under
 * each screen column for the tilt shader, and places nodes either straight into the world or into
 * anchored HD-2D slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RaceView : Node2D
{
    /// <summary>
    /// Walks the arguments with one index that value-taking options advance past their value. A
    /// value option given last, with nothing after it, fails its `when` guard, matches no case and
    /// is ignored, as is any unknown argument. A later argument overwrites an earlier one that sets
    /// the same field. A malformed number makes the matching Parse call throw.
    /// </summary>
    private void ParseArgs()
    {
        // Godot returns only the user arguments placed after the "--" separator, not the engine's
        // own.
        string[] args = OS.GetCmdlineUserArgs();
        for (int i = 0; i < args.Length; i++)
        {
            // ParseLook gets first pick and may consume a value by moving i; when it takes the
            // argument, the switch below is skipped.
            if (ParseLook(args, ref i)) continue;
            switch (args[i])
            {
                case "--course" when i + 1 < args.Length: CourseKey = args[++i]; break;
                // This parses with the current culture and throws on anything that is not an
                // unsigned whole number.
                case "--seed" when i + 1 < args.Length: Seed = ulong.Parse(args[++i]); break;
                case "--no-type-duels": TypeDuels = false; break;
                case "--late-pacing": LatePacing = true; break;
                case "--moves": Moves = true; break;
                // Skill triggers switch moves on as well.
                case "--skill-triggers": Moves = SkillTriggers = true; break;
                case "--items": HeldItems = true; break;
                case "--abilities": ReactiveAbilities = true; break;
                case "--corners": Corners = true; break;
                case "--struggles": Struggles = true; break;
                case "--obstacles": FieldObstacles = true; break;
                case "--signatures": Signatures = true; break;
                // The parsed kinds go to _kindsArg, which BuildSetup prefers over SignatureKinds
                // through `??`. A later --depth or --playtest setting SignatureKinds therefore
                // does not widen this choice.
                case "--signature-kinds" when i + 1 < args.Length:
                    Signatures = true;
                    _kindsArg = SignatureKindNames.Parse(args[++i]); break;
                case "--plans": RacePlans = true; break;
                case "--terrains": Terrains = true; break;
                case "--item-abilities": ItemAbilities = true; break;
                case "--pressure": Pressure = true; break;
                case "--corner-skills": CornerSkills = true; break;
                case "--field-moves": FieldMoves = true; break;
                case "--regrowth": ObstacleRegrowth = true; break;
                case "--item-clause": ItemClause = true; break;
                case "--tilt" when i + 1 < args.Length:
                    // The invariant culture keeps "0.5" reading as one half on machines whose
                    // locale uses a decimal comma.
                    _tilt = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--no-vista": TrackRenderer.Vista = false; break;
                case "--no-finish-stands": TrackRenderer.FinishStands = false; break;
                case "--no-sets": TrackRenderer.SetPieces = false; break;
                case "--bends" when i + 1 < args.Length: _bendLook = args[++i]; break;
                case "--track-style" when i + 1 < args.Length:
                    TrackRenderer.Style = args[++i];
                    TrackRenderer.StyleForced = true; break;
                case "--moments": AbilityMoments = true; break;
                case "--hd2d": _hd2d = true; break;
                // Attract hides the chrome: Covered then reports null instead of the HUD's rects.
                case "--no-hud": Attract = true; break;
                case "--2d": _hd2d = false; break; // the flat course
                case "--crowd" when i + 1 < args.Length:
                    TorsaTec.Game.Hd2d.Hd2dTerrain.Crowd = args[++i]; break;
                case "--bake-scenery" when i + 1 < args.Length: // design: rasterise the hand art
                    _bakeOut = args[++i];
                    TorsaTec.Game.Hd2d.Hd2dTerrain.Baking = true; break;
                case "--bake-courses" when i + 1 < args.Length: // the courses to bake
                    _bakeCourses = args[++i]; break;
                case "--bake-quantise" when i + 1 < args.Length: // design: 0 re-bakes unrounded
                    _bakeQuantise = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--baked-scenery" when i + 1 < args.Length:
                    TorsaTec.Game.Hd2d.BakedScenery.Folder = args[++i]; break;
                case "--scenery-inputs": _sceneryInputs = true; break; // design read: print the scene's geometry
                case "--dress-plan" when i + 1 < args.Length: // design: write the scene's dressing plan
                    _dressPlanOut = args[++i]; break;
                case "--dress-courses" when i + 1 < args.Length: // the courses to plan
                    _dressCourses = args[++i]; break;
                case "--look-moments" when i + 1 < args.Length: // design: write the journey's settled frames
                    _lookMomentsOut = args[++i]; break;
                case "--no-curve": TorsaTec.Game.Hd2d.Hd2dCurve.On = false; break;
                case "--no-bank": TorsaTec.Game.Hd2d.Hd2dCurve.Banking = false; break;
                case "--ground" when i + 1 < args.Length:
                    TrackRenderer.GroundForced = args[++i]; break;
                case "--lean" when i + 1 < args.Length:
                    _leanMost = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--steer" when i + 1 < args.Length:
                    _steerMost = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--camera" when i + 1 < args.Length:
                    // The mode name is matched ignoring case, so "hybrid" and "Hybrid" both work;
                    // an unknown name throws.
                    Hd2d.Hd2dStage.UseMode(Enum.Parse<Hd2d.CameraMode>(args[++i], true)); break;
                case "--pitch-add" when i + 1 < args.Length:
                    RaceDirector.PitchAdd = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--shot-list": _printShots = true; break;
                case "--watch" when i + 1 < args.Length: _watchArg = int.Parse(args[++i]); break;
                case "--orbit" when i + 1 < args.Length: _orbit = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--frame-stats": _frameStats = true; break; // print frames that dragged and why
                case "--camera-check" when i + 1 < args.Length: _cameraCheckPath = args[++i]; break;
                case "--facing-check" when i + 1 < args.Length: _facingCheckPath = args[++i]; break;
                case "--hide" when i + 1 < args.Length: _hides = args[++i].Split(','); break;
                case "--race-start": _openingArg = true; break;
                case "--no-race-start": _openingArg = false; break;
                case "--angle" when i + 1 < args.Length:
                    string angle = args[++i];
                    // Any value other than "hybrid" picks the side camera. A value that is neither
                    // word is read as degrees, so "--angle 30" gives the side mode turned to yaw
                    // 30, with racer turning taken from RaceDirector.Rows. A non-numeric value
                    // here throws only after the mode has already been switched.
                    Hd2d.Hd2dStage.UseMode(angle == "hybrid" ? Hd2d.CameraMode.Hybrid : Hd2d.CameraMode.Side);
                    if (angle != "hybrid" && angle != "side") // --angle N: turned N degrees
                    {
                        Hd2d.Hd2dStage.Turned = true;
                        Hd2d.Hd2dStage.Yaw = float.Parse(angle, CultureInfo.InvariantCulture);
                        RacerNode.Turn = RaceDirector.Rows(Hd2d.Hd2dStage.Yaw);
                    }
                    break;
                case "--skills":
                    Skills = true;
                    break;
                case "--racecraft":
                    Racecraft = true;
                    break;
                // Each "no-" form sets its own flag rather than clearing the positive one.
                // BuildSetup passes X && !NoX, so "--depth --no-racecraft" and "--no-racecraft
                // --depth" both leave racecraft off.
                case "--no-racecraft":
                    NoRacecraft = true;
                    break;
                case "--no-defending":
                    NoDefending = true;
                    break;
                case "--no-plan-switching":
                    NoPlanSwitching = true;
                    break;
                case "--race-reading":
                    RaceReading = true;
                    break;
                case "--no-race-reading":
                    NoRaceReading = true;
                    break;
                case "--field-relative":
                    FieldRelative = true;
                    break;
                case "--defending":
                    Defending = true;
                    break;
                case "--plan-switching":
                    PlanSwitching = true;
                    break;
                case "--savvy":
                    Savvy = true;
                    break;
                case "--rival-savvy" when i + 1 < args.Length:
                    Savvy = true;
                    // BuildSetup gives this savvy, and the "hardy" nature, to every entry whose
                    // Trainer is empty.
                    _rivalSavvy = int.Parse(args[++i]);
                    break;
                case "--temperament":
                    Temperament = true;
                    break;
                case "--no-temperament":
                    NoTemperament = true;
                    break;
                case "--nature" when i + 1 < args.Length:
                    Temperament = true;
                    // The nature is stored lowercased and applied in BuildSetup only to the entry
                    // whose lowercased species equals _followName. That name is set only when
                    // --follow gives a name rather than a lane number.
                    _followNature = args[++i].ToLowerInvariant();
                    break;
                case "--box-escape":
                    BoxEscape = true;
                    break;
                case "--no-box-escape":
                    NoBoxEscape = true;
                    break;
                case "--even-stats":
                    EvenStats = true;
                    break;
                case "--no-even-stats":
                    NoEvenStats = true;
                    break;
                case "--aptitude-grid":
                    AptitudeGrid = true;
                    break;
                case "--no-aptitude-grid":
                    NoAptitudeGrid = true;
                    break;
                case "--ability-splits":
                    AbilitySplits = true;
                    break;
                case "--no-ability-splits":
                    NoAbilitySplits = true;
                    break;
                case "--bump-effects":
                    BumpEffects = true;
                    break;
                case "--no-bump-effects":
                    NoBumpEffects = true;
                    break;
                case "--style-hold":
                    StyleHold = true;
                    break;
                case "--no-style-hold":
                    NoStyleHold = true;
                    break;
                case "--off-style-cost":
                    OffStyleCost = true;
                    break;
                case "--no-off-style-cost":
                    NoOffStyleCost = true;
                    break;
                case "--hairpins":
                    Hairpins = true;
                    break;
                case "--no-hairpins":
                    NoHairpins = true;
                    break;
                case "--banked-bends":
                    BankedBends = true;
                    break;
                case "--no-banked-bends":
                    NoBankedBends = true;
                    break;
                case "--downhill-bends":
                    DownhillBends = true;
                    break;
                case "--no-downhill-bends":
                    NoDownhillBends = true;
                    break;
                case "--sbend-line":
                    SBendLine = true;
                    break;
                case "--no-sbend-line":
                    NoSBendLine = true;
                    break;
                case "--no-signatures":
                    NoSignatures = true;
                    break;
                case "--depth":
                    // The fuller sim: every rule the runners can meet, and every signature kind.
                    Moves = LatePacing = SkillTriggers = HeldItems = ReactiveAbilities = Corners
                        = Struggles = FieldObstacles = true;
                    RacePlans = Terrains = ItemAbilities = Pressure = CornerSkills = FieldMoves = ObstacleRegrowth
                        = ItemClause = AbilityMoments = true;
                    RaceReading = true;
                    Skills = Racecraft = true;
                    Defending = PlanSwitching = Temperament = BoxEscape = true;
                    Signatures = EvenStats = AptitudeGrid = AbilitySplits = BumpEffects = true;
                    StyleHold = OffStyleCost = Hairpins = BankedBends = DownhillBends = SBendLine = true;
                    // Sets every bit of the byte-wide flag value, which the comment above calls
                    // every signature kind.
                    SignatureKinds = (SignatureKinds)0xFF;
                    break;
                case "--playtest":
                    // every watchable rule
                    UsePlaytest();
                    break;
                case "--speed" when i + 1 < args.Length:
                    _speed = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--speed-at" when i + 1 < args.Length:
                    // Takes "seconds:speed" steps such as "10:2,30:0.5", queued as (10, 2) then
                    // (30, 0.5) in the order given. A step without a colon throws when pair[1] is
                    // read.
                    foreach (string step in args[++i].Split(','))
                    {
                        string[] pair = step.Split(':');
                        _speedAt.Enqueue((double.Parse(pair[0], CultureInfo.InvariantCulture),
                            float.Parse(pair[1], CultureInfo.InvariantCulture)));
                    }
                    break;
                case "--screenshot" when i + 1 < args.Length:
                    _shotDir = args[++i]; break;
                case "--follow" when i + 1 < args.Length:
                    // A whole number is taken as a lane index; any other text is kept as a racer
                    // name. After the ++i, args[i] is that same value.
                    if (int.TryParse(args[++i], out int followLane)) _followArg = followLane;
                    else _followName = args[i]; break;
                case "--follow-zoom" when i + 1 < args.Length:
                    // Zoom is held at 1 or more, so "0.5" becomes 1.
                    _followZoom = Math.Max(1f, float.Parse(args[++i], CultureInfo.InvariantCulture)); break;
                case "--player" when i + 1 < args.Length:
                    if (int.TryParse(args[++i], out int playerLane)) _playerArg = playerLane;
                    else _playerName = args[i];
                    break;
                case "--field" when i + 1 < args.Length:
                    // Empty items are dropped, so "a,,b" gives two keys. BuildSetup rebuilds the
                    // field from these keys.
                    _field = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries);
                    break;
                case "--wear" when i + 1 < args.Length:
                    // Takes "name=skin" pairs such as "Pika=gold", giving {"pika": "gold"}. An
                    // item without exactly one "=" is dropped. A name given twice, in any case,
                    // makes ToDictionary throw.
                    _wear = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(w => w.Split('=')).Where(w => w.Length == 2)
                        .ToDictionary(w => w[0].ToLowerInvariant(), w => w[1]);
                    break;
                case "--shiny" when i + 1 < args.Length: // comma-separated names: a shiny palette
                    // The whole list is lowercased before splitting, and the set merges repeated
                    // names.
                    _shinies = args[++i].ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                    break;
                case "--from" when i + 1 < args.Length: // autoplay: start replay at SECONDS
                    _from = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--open" when i + 1 < args.Length: // autoplay: open a panel after SECONDS (e.g. log)
                    _open = args[++i]; break;
                case "--skin" when i + 1 < args.Length: // autoplay: jump to this HUD skin
                    _skin = args[++i]; break;
                case "--quit-at" when i + 1 < args.Length: // autoplay: quit after SECONDS (stills)
                    _quitAt = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--tap-at" when i + 1 < args.Length: // autoplay: press a HUD key on cue: "t:key,t:key"
                    // Unlike --speed-at, a step that does not split into exactly two parts is
                    // skipped rather than throwing.
                    foreach (string step in args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] pair = step.Split(':');
                        if (pair.Length == 2)
                            _taps.Enqueue((double.Parse(pair[0], CultureInfo.InvariantCulture), pair[1]));
                    }
                    break;
                case "--at" when i + 1 < args.Length: // autoplay: screenshots at these SECONDS instead of the judged moments
                    // Empty items are kept here, so a stray comma reaches double.Parse with an
                    // empty string and throws.
                    foreach (string t in args[++i].Split(','))
                        _shotTimes.Enqueue(double.Parse(t, CultureInfo.InvariantCulture));
                    break;
            }
        }
    }

    // Every rule a watcher would meet, on, with every signature kind.
    public void UsePlaytest()
    {
        // Public, so code other than the argument parser can switch the playtest rules on. Like
        // --depth, it sets switches only and leaves the "no-" flags in force.
        Moves = LatePacing = SkillTriggers = HeldItems = ReactiveAbilities = Corners
            = Struggles = FieldObstacles = true;
        RacePlans = Terrains = CornerSkills = FieldMoves = ItemClause
            = AbilityMoments = Skills = Racecraft = RaceReading = true;
        Defending = PlanSwitching = Temperament = BoxEscape = Signatures = EvenStats
            = AptitudeGrid = AbilitySplits = BumpEffects = true;
        StyleHold = OffStyleCost = Hairpins = BankedBends = DownhillBends = SBendLine = true;
        SignatureKinds = (SignatureKinds)0xFF;
    }

    // What the chrome covers this frame; nothing when the HUD is off.
    private (float X, float Height, Rect2 Scene, Rect2 Names)? Covered => Attract ? null : _hud.Covered;

    public IReadOnlyList<Course> Courses => _pack.Courses;
    public ContentPack Pack => _pack;
    public RaceResult Result => _result;
    public double Time => _time;
    public float PlaybackSpeed => _speed;
    public bool Paused => _paused;
    /// <summary>
    /// Both the getter and the setter use _follow directly; a negative value makes Marked fall back
    /// to Yours.
    /// </summary>
    public int Follow { get => _follow; set => _follow = value; }
    public Hud HudShown => _hud;

    public bool OwnResultsUp { get; set; }

    // A control whose rect must be kept clear.
    public void KeepClear(Control panel) { if (!_footPanels.Contains(panel)) _footPanels.Add(panel); }

    // The rects of the kept-clear panels: freed panels drop off; hidden ones and ones with no width yet are skipped.
    public IEnumerable<Rect2> FootPanels()
    {
        // Freed panels are pruned before any rect is read, so GetGlobalRect is never called on a
        // disposed control. This is an iterator, so the pruning runs only when enumeration starts.
        // Calling KeepClear while the result is being enumerated changes the list and makes the
        // enumerator throw.
        _footPanels.RemoveAll(p => !GodotObject.IsInstanceValid(p));
        foreach (Control panel in _footPanels)
            if (panel.IsInsideTree() && panel.IsVisibleInTree() && panel.Size.X > 0) yield return panel.GetGlobalRect();
    }

    public bool OnlyWatched { get; set; }

    public string[] Field { get => _field; set => _field = value; }
    public Dictionary<string, string> Wear { get => _wear; set => _wear = value; }

    // A last refinement of the built setup.
    public Func<ContentPack, RaceSetup, RaceSetup> Tailor { get; set; }
    /// <summary>
    /// This is the same field --player fills when its value is not a lane number.
    /// </summary>
    public string Player { get => _playerName; set => _playerName = value; }

    // Whether this racer's signature is on screen: the followed racer, yours, and the contenders.
    public bool ShowsSignature(int racer) => racer == _follow || racer == Yours || (racer >= 0 && racer < _contenders.Length && _contenders[racer]);
    /// <summary>
    /// The followed racer when one is set; with _follow at -1 it is your racer.
    /// </summary>
    public int Marked => _follow < 0 ? Yours : _follow;

    public IReadOnlyList<RacerNode> Racers => _racers;
    public RacerNode Ghost => _ghost;
    public Vector2 CameraPosition => _camera.Position;

    // The weather at this moment.
    public WeatherMix WeatherNow => _weather.At(_time);

    // The theme the track was built with.
    public TrackTheme CourseTheme => _theme;
    public TrackGeometry Geometry => _geometry;
    // The close-up, when one is up.
    public SignatureCutaway Cutaway { get; private set; }

    // The signed bend at a course position, eased in and out over its segment. Only a
    // cornering course, and only inside the course; elsewhere it is 0.
    private float BendAt(float x)
    {
        // The bend is 0 with corners off and outside [0, TotalX). This check keeps SegmentAt from
        // being asked about positions off the course.
        if (!_result.Setup.EffectiveRules.Corners || x < 0 || x >= _geometry.TotalX) return 0f;
        // Uses StartX[seg + 1] below, so StartX must hold one entry past the last segment.
        int seg = _geometry.SegmentAt(x);
        int bend = _result.Course.Segments[seg].Bend;
        if (bend == 0) return 0f;
        // half is the fraction of the way through the segment, from 0 at its start towards 1 at
        // its end.
        float half = (x - _geometry.StartX[seg]) / (_geometry.StartX[seg + 1] - _geometry.StartX[seg]);
        // The magnitude is capped at 3 and scaled to at most 1, and the sine eases it from 0 at
        // the segment ends to full at the middle. For bend -5 at the midpoint this gives -1 × 3/3
        // × 1 = -1. For bend 2 a quarter of the way in it gives 2/3 × sin(π/4) ≈ 0.47.
        return Math.Sign(bend) * Math.Min(Math.Abs(bend), 3) / 3f * Mathf.Sin(Mathf.Pi * half);
    }

    // The bends on screen, for the tilt shader; --bends decides how a turn shows:
    //   sweep — each column lifts with the bend under it
    //   bank — the view rolls with the mean bend on screen
    //   both — lift and roll together
    //   anything else — flat
    private void ShowBends(Vector2 view, float z)
    {
        // Any value other than "sweep", "bank" or "both", including no --bends at all, leaves both
        // effects off.
        string bends = _bendLook;
        bool sweep = bends == "sweep" || bends == "both";
        bool bank = bends == "bank" || bends == "both";
        float seen = 0f;
        for (int i = 0; i < _lift.Length; i++)
        {
            // Samples the bend at each column's centre across the visible width (view.X / z)
            // around the camera. With 4 columns the offsets are -0.375, -0.125, 0.125 and 0.375 of
            // that width.
            float x = _camera.Position.X + ((i + 0.5f) / _lift.Length - 0.5f) * view.X / z;
            float bend = BendAt(x);
            _lift[i] = sweep ? MinZoom * bend : 0f;
            // The mean bend is summed in every mode but used only for bank. With no columns the
            // loop is skipped and the roll is 0.
            seen += bend / _lift.Length;
        }
        _tiltMaterial.SetShaderParameter("lift", _lift);
        // The view rolls against the mean bend, so a mean of 0.5 gives a roll of -0.025.
        _tiltMaterial.SetShaderParameter("roll", bank ? -.05f * seen : 0f);
    }

    // In HD-2D a node goes into its own slot, held to its anchor; otherwise straight into the world.
    private void Place(Node2D node, Func<(Vector2 ground, float bank)> anchor)
    {
        // Without HD-2D no slot is recorded, so Slot hands back the node itself.
        if (!_hd2d) { _world.AddChild(node); return; }
        Node2D slot = new();
        slot.AddChild(node);
        _world.AddChild(slot);
        // Code that moves or hides a placed node should go through Slot(node), since in HD-2D the
        // wrapper carries the position.
        _slots[node] = slot;
        // Pairs the slot with the function that gives its ground point and bank, so it can be held
        // to its anchor.
        _anchored.Add((slot, anchor));
    }

    // The scene's node when there is one; the node itself in any race that has none.
    private Node2D Slot(Node2D node) => _slots.TryGetValue(node, out Node2D slot) ? slot : node;

    // Where the course wants something on its own dirt: along distance x, lane rows out.
    private Vector2 OnGround(float x, float lane)
        => new(x, _geometry.MainY(Mathf.Clamp(x, 0f, _geometry.TotalX)) + lane * 24f);

    /// <summary>
    /// Builds the field under the rules chosen by the arguments, then rewrites the entries in a
    /// fixed order: field, rival savvy, followed nature, Tailor, wear, shiny. Wear and shiny come
    /// after Tailor, so they override any skin or shiny flag Tailor sets.
    /// </summary>
    private RaceSetup BuildSetup(string courseKey, ulong seed)
    {
        // The rules are positional and their order must match RaceRules. The second argument is
        // always true, and each opt-out pair collapses to X && !NoX. Chosen signature kinds from
        // --signature-kinds take priority over SignatureKinds.
        RaceSetup setup = FieldBuilder.Build(_pack, courseKey, seed, rules: new RaceRules(
            TypeDuels, true, Moves, LatePacing, SkillTriggers, HeldItems, ReactiveAbilities,
            Corners, Struggles, FieldObstacles, Signatures && !NoSignatures, RacePlans, Terrains,
            ItemAbilities, Pressure, CornerSkills, FieldMoves, ObstacleRegrowth, ItemClause,
            AbilityMoments, Skills, Racecraft && !NoRacecraft,
            RaceReading && !NoRaceReading, FieldRelative, Defending && !NoDefending,
            PlanSwitching && !NoPlanSwitching, Savvy, Temperament && !NoTemperament,
            BoxEscape && !NoBoxEscape, _kindsArg ?? SignatureKinds,
            EvenStats && !NoEvenStats,
            AptitudeGrid && !NoAptitudeGrid,
            AbilitySplits && !NoAbilitySplits,
            BumpEffects && !NoBumpEffects,
            StyleHold && !NoStyleHold,
            OffStyleCost && !NoOffStyleCost,
            Hairpins && !NoHairpins,
            BankedBends && !NoBankedBends,
            DownhillBends && !NoDownhillBends,
            SBendLine && !NoSBendLine));
        if (_field != null)
            setup = FieldBuilder.Build(_pack, courseKey, seed, rules: setup.Rules, speciesKeys: _field);
        // Entries with a trainer are kept as they are; each entry with an empty Trainer gets the
        // "hardy" nature and the rival savvy value.
        if (_rivalSavvy is int rivalSavvy)
            setup = setup with
            {
                Entries = setup.Entries.Select(e => e.Trainer != "" ? e : e with
                {
                    Nature = "hardy", Savvy = rivalSavvy
                }).ToArray()
            };
        // A nature that Natures.IsNature does not recognise leaves the matching entry's nature
        // unchanged.
        if (_followNature != null)
            setup = setup with
            {
                Entries = setup.Entries.Select(e =>
                    e.Species.ToLowerInvariant() == _followName && e.Nature != _followNature
                        ? e with { Nature = Natures.IsNature(_followNature!) ? _followNature : e.Nature }
                        : e).ToArray()
            };
        // With no Tailor the setup is unchanged, and a Tailor that returns null also keeps the
        // setup built so far.
        setup = Tailor?.Invoke(_pack, setup) ?? setup;
        // Looks up each entry by its lowercased species; species not named in --wear keep their
        // skin.
        if (_wear != null)
            setup = setup with
            {
                Entries = setup.Entries.Select(e =>
                    _wear.TryGetValue(e.Species.ToLowerInvariant(), out string wear)
                        ? e with { Skin = wear }
                        : e).ToArray()
            };
        // Marks as shiny every entry whose lowercased species is in the set; the others keep their
        // own Shiny value.
        if (_shinies != null)
            setup = setup with
            {
                Entries = setup.Entries.Select(e =>
                    _shinies.Contains(e.Species.ToLowerInvariant())
                        ? e with { Shiny = true }
                        : e).ToArray()
            };
        return setup;
    }
}
