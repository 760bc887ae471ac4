/*
 * Runs a race tick by tick and handles how racers take bends. The constructor builds lookup tables
 * from the course and the entries, settles any weather shift and any weather setter, creates the
 * racers and starts each enabled subsystem. Ticks records a frame, then calls Step and records
 * again until every racer has finished or a tick cap is hit, and finally yields the RaceResult.
 * Step copies every racer's position, lane, speed, segment, alternate-path flag and finished flag
 * into one snapshot before anything changes. Every check in that tick then reads the same starting
 * state, and each racer's speed, stamina and position are updated afterwards. The corner methods
 * slow racers in bends, steer their target lane, call the leader's line through a bend, and fire
 * one-shot corner skills whose timed speed effects are multiplied into speed each tick.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace TorsaTec.Sim;

/// <summary>Runs one race, tick by tick, against catalog data.</summary>
public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        /// <summary>
        /// Scales speed by the bend loss, then may move TargetLane one step toward the rail, or
        /// toward the side of a flat bend that starts within 60 of the racer. Worked example: a
        /// loss of 0.1 with ClauseBend 500 becomes 0.05, so a speed of 20 drops to 19.
        /// </summary>
        private void ApplyCorner(Racer r, Segment seg, (Fix, Fix, Fix, int, bool, bool)[] snap, ref Fix speed)
        {
            // A bend of 0 means a straight, so no loss is applied.
            int bend = BendOf(r, seg);
            if (bend > 0)
            {
                Fix cornerLoss = BendLoss(r, seg, bend);
                // ClauseBend is in thousandths: 1000 leaves the loss unchanged and 500 halves it.
                if (r.ClauseBend != 1000) cornerLoss *= F(r.ClauseBend, 1000);
                speed = speed * (Fix.One - Fix.Max(Fix.Zero, cornerLoss));
            }

            // Heading: toward the apex when a bend is close, else toward the rail.
            int rail = RailDir(r.Segment);
            // On the last segment next is null, so the look-ahead is skipped.
            Segment next = r.Segment + 1 < _course.Segments.Length ? _course.Segments[r.Segment + 1] : null;
            // _segStart of the next segment minus Pos is the distance left in this segment, so
            // this checks whether a flat bend begins within 60.
            if (next is not null && next.Bend != 0 && Flat(next) && (_segStart[r.Segment + 1] - r.Pos <= F(60, 1)))
            {
                rail = Side(next);
            }

            bool holdsSLine = HoldsSLine(r);
            // No new step is picked while the racer is still moving to another lane, or when
            // FromRail is zero or less for the current lane.
            bool rechoose = r.TargetLane != r.Lane || FromRail(r.Lane, rail) <= Fix.Zero;
            if (!rechoose && !HoldsLane(r) && !holdsSLine)
            {
                // In phase 2, front runners and pace chasers keep their lane instead of drifting.
                bool phaseOk = PhaseOf(r.Pos) is not 2 || r.Style is not (RunningStyle.FrontRunner or RunningStyle.PaceChaser);
                if (phaseOk)
                {
                    // && binds tighter than ||, so the 60 limit applies only to the
                    // upcoming-segment case; being in a bend qualifies on its own.
                    bool apex = bend > 0
                        || next is { Bend: not 0, Kind: SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final }
                            && _segStart[r.Segment + 1] - r.Pos <= F(60, 1);
                    // The step is taken only if the lane that is rail lanes away is inside the
                    // course and clear of nearby racers in the snapshot.
                    if (apex && LaneFree(r, r.Lane + Fix.FromInt(rail), snap))
                    {
                        r.TargetLane = r.Lane + Fix.FromInt(rail);
                    }
                }
            }
        }

        // Same-segment sweep: is anyone within a few body lengths of this lane?
        private bool LaneFree(Racer r, Fix lane, (Fix, Fix, Fix, int, bool, bool)[] snap, Fix? scale = null)
        {
            // Lanes below 0 or beyond OuterLane are never free.
            if (lane < Fix.Zero || lane > F(OuterLane, 1)) return false;
            // The window runs from 2 behind to 3 ahead in position; a scale stretches or shrinks
            // both ends.
            Fix back = F(-2, 1), front = F(3, 1);
            if (scale is { } sc) { back *= sc; front *= sc; }
            for (int i = 0; i < snap.Length; i++)
            {
                var o = snap[i];
                // Skips the entry at r.Index, finished racers, racers on another segment and
                // racers on the other path of a fork.
                if (i == r.Index || o.Item6 || o.Item4 != r.Segment || o.Item5 != r.OnAlt) continue;
                Fix gap = o.Item1 - r.Pos;
                // Any racer inside the window whose lane is less than one lane from the tested
                // lane blocks it.
                if (gap > back && gap < front && Fix.Abs(o.Item2 - lane) < Fix.One) return false;
            }
            return true;
        }

        // Only the leader's line through a bend is called.
        private void AnnounceBend(Racer r, Segment seg)
        {
            // Only the leader (Rank 0), and only while in a bend, gets a call.
            if (BendOf(r, seg) == 0 || r.Rank != 0) return;

            int s = r.Segment;
            bool titled = !string.IsNullOrEmpty(seg.Label);
            // pin is the leader's distance from the rail on the bend's side: 1 or less counts as
            // hugging, 5 or more as wide, and anything between is not announced.
            Fix pin = FromRail(r.Lane, Side(seg));
            bool hug = pin <= Fix.One;
            bool wide = pin >= F(5, 1);

            if (Hairpin(seg) && SwitchbackHairpin(s))
            {
                // A run of switchback hairpins is called once: the call is skipped when the
                // hairpin two segments back was also a switchback.
                if (!SwitchbackHairpin(s - 2)) AddEvent(RaceEventKind.Corner, r.Index, Line("event.corner.switchback", [Who(r, "racer")]), "course:bend");
            }
            else if (Hairpin(seg))
            {
                if (hug) AddEvent(RaceEventKind.Corner, r.Index, Line("event.corner.hairpin-rail", [Who(r, "racer")]), "course:bend");
                else if (wide) AddEvent(RaceEventKind.Corner, r.Index, Line("event.corner.hairpin-wide", [Who(r, "racer")]), "course:bend");
            }
            else if (SHalf(s))
            {
                // The second half of a tight S is just a bend to steer.
                Segment[] segs = _course.Segments;
                // A flat segment just before this one that bends the other way (opposite signs
                // give a negative product) makes this the second half of the S, which stays
                // silent.
                if (s > 0 && Flat(segs[s - 1]) && segs[s - 1].Bend * seg.Bend < 0) return;
                // A middle lane is called as taking the S line ahead of the rail and wide checks.
                if (Middle(r.Lane)) AddEvent(RaceEventKind.Corner, r.Index, Line("event.corner.s-line", [Who(r, "racer")]), "course:bend");
                else if (hug) AddEvent(RaceEventKind.Corner, r.Index, Line("event.corner.s-rail", [Who(r, "racer")]), "course:bend");
                else if (wide) AddEvent(RaceEventKind.Corner, r.Index, titled
                    ? Line("event.corner.wide", [Who(r, "racer"), LabelArg(seg.Label)])
                    : Line("event.corner.wide-bend", [Who(r, "racer")]), "course:bend");
            }
            else if (seg.Banked)
            {
                if (hug) AddEvent(RaceEventKind.Corner, r.Index, Line("event.corner.banked-rail", [Who(r, "racer")]), "course:bend");
                else if (wide) AddEvent(RaceEventKind.Corner, r.Index, Line("event.corner.banked-wide", [Who(r, "racer")]), "course:bend");
            }
            else if (hug) AddEvent(RaceEventKind.Corner, r.Index, titled
                ? Line(seg.Bend < 0 ? "event.corner.rail-right" : "event.corner.rail-left", [Who(r, "racer"), LabelArg(seg.Label)])
                : Line("event.corner.rail-bend", [Who(r, "racer")]), "course:bend");
            else if (wide) AddEvent(RaceEventKind.Corner, r.Index, titled
                ? Line("event.corner.wide", [Who(r, "racer"), LabelArg(seg.Label)])
                : Line("event.corner.wide-bend", [Who(r, "racer")]), "course:bend");
        }

        // A hairpin with a climb on either side of it.
        private bool SwitchbackHairpin(int s)
        {
            Segment[] segs = _course.Segments;
            if (s < 0 || s >= segs.Length || !Hairpin(segs[s])) return false;
            // && binds tighter than ||: true when either neighbouring segment is a climb.
            return s > 0 && segs[s - 1].Kind == SegmentKind.Climb || s + 1 < segs.Length && segs[s + 1].Kind == SegmentKind.Climb;
        }

        // Corner-skill helpers.
        private bool CornerSkillsOn => _rules.CornerSkills && _rules.Corners;

        /// <summary>
        /// Each racer draws from its own generator, derived from the seed and 1100 plus its index,
        /// so the outcome does not depend on other draws. The skill is kept when the draw from 100
        /// falls below the Wits-based chance.
        /// </summary>
        private void InitCornerSkills()
        {
            foreach (Racer r in _racers)
            {
                CornerSkillInfo cs = CornerSkillInfo.For(_pack.CornerSkills, r.Stats);
                if (cs is null) continue;
                Rng cr = Rng.Derive(_setup.Seed, 1100ul + (ulong)r.Index);
                int chance = ReadyChance(r.Wits);
                if (cr.Next(100) < chance) r.CornerSkill = cs;
            }
        }

        /// <summary>
        /// One-shot: the skill fires the first time the bend reaches cs.Bend and the racer is
        /// within cs.MaxLane of the rail on the bend's side.
        /// </summary>
        private void TryCornerSkill(Racer r, Segment seg)
        {
            CornerSkillInfo cs = r.CornerSkill;
            if (cs is null || r.CornerSkillUsed) return;

            int bend = BendOf(r, seg);
            // The bend == 0 check stops a skill with a threshold of zero or less from firing on a
            // straight.
            if (bend < cs.Bend || bend == 0) return;
            if (FromRail(r.Lane, Side(seg)) > F(cs.MaxLane, 1)) return;

            // Marked used before the effects are applied, so the skill cannot fire twice even if a
            // later step throws.
            r.CornerSkillUsed = true;

            if (cs.Speed > 0)
            {
                // Speed is a percent bonus lasting Seconds worth of ticks: Speed 10 gives a 1.10
                // multiplier.
                r.CornerEffects.Add(Logged(r, new TimedEffect(Fix.One + F(cs.Speed, 100), Fix.One, cs.Seconds * TicksPerSecond), "corner:" + cs.Key, r.Index, null));
            }

            if (cs.Heal > 0)
            {
                // Heals a percent of StaminaMax, cut to two thirds under LatePacing and capped at
                // the maximum. With a maximum of 1000 and Heal 15, that is 150, or 100 under
                // LatePacing.
                r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.StaminaMax * F(cs.Heal, 100) * (_rules.LatePacing ? F(2, 3) : Fix.One));
                // Any stamina above zero lifts exhaustion.
                if (r.Exhausted && r.Stamina > Fix.Zero) r.Exhausted = false;
            }

            ContentEvent(RaceEventKind.Corner, r, ContentKeys.Key("corner-skill", cs.Key, "text"),
                string.Format(cs.Text, Name(r)), "corner:" + cs.Key);
        }

        /// <summary>
        /// All active corner effects are multiplied together. Under LatePacing before phase 2, only
        /// 60% of the bonus is kept: 1.10 becomes 1.06.
        /// </summary>
        private void ApplyCornerSkill(Racer r, int phase, ref Fix speed)
        {
            if (r.CornerEffects.Count == 0) return;

            Fix mult = Fix.One;
            foreach (TimedEffect e in r.CornerEffects) mult *= e.Speed;

            if (_rules.LatePacing && phase < 2)
                mult = Fix.One + (mult - Fix.One) * F(6, 10);

            speed = speed * mult;
        }

        /// <summary>
        /// Runs backwards so RemoveAt does not skip the next entry. An effect on its last tick is
        /// removed, and the others count down by one.
        /// </summary>
        private void TickCornerSkill(Racer r)
        {
            for (int j = r.CornerEffects.Count - 1; j >= 0; j--)
            {
                TimedEffect e = r.CornerEffects[j];
                if (e.Ticks <= 1) r.CornerEffects.RemoveAt(j);
                else r.CornerEffects[j] = e with { Ticks = e.Ticks - 1 };
            }
        }

        internal Weather GateWeather { get; }
        /// <summary>
        /// Stays -1 unless a racer sets the weather at the gate.
        /// </summary>
        internal int GateSetter { get; } = -1;
        private readonly List<RaceEvent> _events = [];
        private readonly List<Frame> _frames = [];
        private Fix _setterUntil = Fix.Zero;
        /// <summary>
        /// -1 means no leader has been picked yet.
        /// </summary>
        private int _leader = -1;
        private int _leaderCandidate = -1;
        /// <summary>
        /// Racers that crossed the line during the current tick; AnnounceFinishes empties it.
        /// </summary>
        private readonly List<Racer> _crossed = [];
        private readonly List<Span> _spans = [];
        private readonly List<TrackItem> _drops = [];
        private readonly List<Trap> _traps = [];
        private (Fix Pos, Fix Lane, Fix Speed, int Segment, bool OffPath, bool Gone)[] _tSnap = [];
        // Obstacle/regrowth arrays.
        private bool[] _obstacleCleared = [];
        private int[] _obstacleWear = [];
        private int[] _obstacleClearedAt = [];
        private readonly List<Action> _afterMove = [];
        private int _paceLeader = -1;
        // Sap outcomes — hits and wasted use.
        private readonly List<(int Eater, int Host, SignatureSap Sap, int Drained, int Wasted)> _sapHits = [];
        private readonly Dictionary<int, int> _duelPairs = [];
        private readonly List<(Fix Pos, int Index)> _ahead = [];

        private readonly List<TerrainPatch> _patches = [];
        private int _activePatch = -1;
        private readonly HashSet<int> _zonesAnnounced = [];
        private readonly HashSet<(int Patch, int Racer)> _terrainBoosted = [];

        /// <summary>
        /// Validates every loadout first and throws with the entry's index and species, before any
        /// state is built.
        /// </summary>
        public Simulation(ContentPack pack, RaceSetup setup)
        {
            _pack = pack;
            _setup = setup;
            _course = pack.GetCourse(setup.CourseKey);
            _rules = setup.EffectiveRules;
            _tune = TuningFor(pack, _rules);
            for (int i = 0; i < setup.Entries.Length; i++)
            {
                if (setup.Entries[i].Equipped is { } ids && MoveLoadout.Problem(pack, ids) is { } why)
                    throw new ArgumentException($"Entry {i} ({setup.Entries[i].Species}): {why}", nameof(setup));
            }
            _skills = _rules.Moves && _rules.SkillTriggers;
            _total = Fix.FromInt(_course.Length);
            _distance = _course.DistanceClass;
            // Holds one more entry than there are segments: _segStart[i] is where segment i begins
            // and the last entry is the course length. Lengths 200 and 300 give 0, 200, 500.
            _segStart = new Fix[_course.Segments.Length + 1];
            for (int i = 0; i < _course.Segments.Length; i++)
                _segStart[i + 1] = _segStart[i] + Fix.FromInt(_course.Segments[i].Length);
            // Totals the metres of each segment kind, and of each hazard type on hazard segments,
            // indexed by enum value.
            _kindMetres = new int[Enum.GetValues<SegmentKind>().Length];
            _hazardMetres = new int[Enum.GetValues<Hazard>().Length];
            foreach (Segment s in _course.Segments)
            {
                _kindMetres[(int)s.Kind] += s.Length;
                if (s.Kind == SegmentKind.Hazard) _hazardMetres[(int)s.Hazard] += s.Length;
            }
            _handed = _course.Handed;
            _weather = _baseWeather = setup.Weather;
            // The weather generator is derived from the seed with stream 2, so weather draws stay
            // fixed for a given seed. A shift happens on 40 of 100 draws, at Range(35, 75) percent
            // of the course, to a weather other than the base one.
            Rng wrng = Rng.Derive(setup.Seed, 2);
            if (_rules.WeatherShifts && wrng.Next(100) < 40)
            {
                _shiftAt = _total * F(wrng.Range(35, 75), 100);
                Weather[] others = [.. Enum.GetValues<Weather>().Where(w => w != setup.Weather)];
                _shiftTo = others[wrng.Next(others.Length)];
            }
            Fix[] lanes = [.. Gates(setup).Select(g => Fix.FromInt(g))];
            StatBlock[] stats = RaceStats(setup);
            _racers = [.. setup.Entries.Select((e, i) => MakeRacer(pack, setup, stats, lanes, e, i))];

            _varOf = (v, token) => VarOf(v, token);
            if (_rules.Moves) InitMoves();
            if (_rules.HeldItems) InitItems();
            if (_rules.ReactiveAbilities) InitReactions();
            if (_rules.FieldObstacles) InitObstacles();
            if (_rules.Signatures) InitSignatures();
            if (_rules.RacePlans) InitPlans();
            if (CornerSkillsOn) InitCornerSkills();
            if (_rules.Skills) InitSkills();
            // A weather setter acts only when the race starts clear. _setterUntil is the course
            // share its weather lasts.
            if (_baseWeather == Weather.Clear)
            {
                // Two bearers pull the same way; an ability outranks a signature,
                // then the earlier entry names it.
                Racer setter = _racers
                    .Where(r => SetsWeather(r) is not null)
                    .OrderByDescending(r => r.Ability.Family == AbilityFamily.WeatherSetter ? 1 : 0)
                    .ThenBy(r => r.Index)
                    .FirstOrDefault();
                if (setter is not null)
                {
                    _setterWeather = SetsWeather(setter)!.Value;
                    _setterUntil = _total * WeatherShare(setter, _setterWeather);
                    _weather = _setterWeather;
                    GateSetter = setter.Index;
                    if (setter.Ability.Family == AbilityFamily.WeatherSetter)
                        AddEvent(RaceEventKind.WeatherChange, setter.Index,
                            Line("event.weather.brings-ability", [Who(setter, "racer"), AbilityArg(setter.Ability, "ability"), WeatherArg(_weather)]),
                            "ability:" + setter.Ability.Key);
                    else
                        AddEvent(RaceEventKind.WeatherChange, setter.Index,
                            Line("event.weather.brings-signature", [Who(setter, "racer"), SignatureArg(setter.Signature, "signature"), WeatherArg(_weather)]),
                            "signature:" + setter.Signature!.Key);
                }
            }
            GateWeather = _weather;
        }

        /// <summary>
        /// An ability setter returns its own weather. A signature's Brings is parsed
        /// case-insensitively, and any text that fails to parse or names Clear yields null.
        /// </summary>
        private static Weather? SetsWeather(Racer r)
        {
            if (r.Ability.Family == AbilityFamily.WeatherSetter) return r.Ability.Weather;
            string brings = r.Signature?.Brings;
            if (brings is null || !Enum.TryParse(brings, true, out Weather w) || w == Weather.Clear) return null;
            return w;
        }

        /// <summary>
        /// Counts halvings until v is 1 or less, giving the floor of log base 2: 8 gives 3, 10
        /// gives 3, and 1 or less gives 0.
        /// </summary>
        private static int Log2(int v)
        {
            int n = 0;
            while (v > 1)
            {
                v >>= 1;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Ticks yields null for every tick and the result last, so Last returns the RaceResult.
        /// </summary>
        public RaceResult Run() => Ticks().Last();

        public IEnumerable<RaceResult> Ticks()
        {
            // The frame before the first tick is recorded too; the loop stops after 12000 ticks
            // even if racers are still running.
            Record();
            int maxTicks = 12000;
            while (_tick < maxTicks && !_racers.All(r => r.Finished))
            {
                _tick++;
                Step();
                Record();
                yield return null;
            }
            // Finished racers come first, ordered by finish time; unfinished racers follow,
            // furthest first because Pos is negated; index breaks ties.
            int[] placings = [.. _racers
                .OrderBy(r => r.Finished ? 0 : 1)
                .ThenBy(r => r.Finished ? r.FinishTime : -r.Pos)
                .ThenBy(r => r.Index)
                .Select(r => r.Index)];
            // Terrain patches and drops are included only when their features are on, otherwise
            // null.
            yield return new RaceResult(_setup, _course, [.. _racers.Select(r => RacerInfoOf(r))], _frames, _events, placings,
                [.. _racers.Select(r => r.FinishTime)],
                _rules.Terrains ? _patches.ToArray() : null,
                _grabs ? _drops.ToArray() : null,
                EffectLog());
        }

        private void Step()
        {
            UpdateWeather();
            if (_rules.Terrains) UpdateTerrain();
            if (_rules.FieldObstacles && _rules.ObstacleRegrowth) UpdateObstacles();
            (Fix, Fix, Fix, int, bool, bool)[] snap = [.. _racers.Select(r => (r.Pos, r.Lane, r.Speed, r.Segment, r.OnAlt, r.Finished))];
            Fix dt = F(1, TicksPerSecond);
            UpdateBumps(snap);
            if (_rules.Skills) TrySkills(snap);
            if (_rules.Moves)
            {
                foreach (Racer r in _racers)
                    if (!r.Finished) TryMoves(r, snap);
            }
            if (_rules.Struggles) UpdateStruggles(snap);
            if (_rules.Signatures)
            {
                TrySignatures(snap);
                UpdateClauses(snap);
                UpdatePushes(snap);
                UpdateSpurts(snap);
                UpdateFiredUps(snap);
                UpdateSaps(snap);
            }
            if (_rules.Moves || _rules.Skills || _rules.Signatures)
            {
                // Cleared after moves, skills and signatures have all had one tick to react to a
                // racer's entry.
                foreach (Racer r in _racers) r.JustEntered = false;
            }
            if (_rules.RaceReading) ReadPace(snap);
            foreach (Racer r in _racers)
            {
                // Drafting is reset every tick and rebuilt during movement.
                r.Drafting = false;
                r.Drafted = 0;
            }
            if (_slips is not null) Array.Clear(_slips);
            foreach (Racer r in _racers)
            {
                // PrevPos is kept before movement so crossings during this tick can be found.
                r.PrevPos = r.Pos;
                if (r.Finished)
                {
                    // Finished racers coast, losing 4 speed per second until they stop.
                    r.Speed = Fix.Max(Fix.Zero, r.Speed - F(4, 1) * dt);
                    r.Pos += r.Speed * dt;
                    r.Action = RacerAction.Finished;
                    continue;
                }

                Segment seg = _course.Segments[r.Segment];
                SegmentKind kind = CurrentKind(r, seg);
                Fix target = TargetSpeed(r, seg, kind, snap, out Fix drain);
                if (Refuels)
                {
                    BerryApproach(r);
                    if (r.BerryBrake) target = Fix.Zero;
                }
                // Weight lowers acceleration by Accel thousandths per weight class, clamped to
                // 0.6–1.3 times. Accel 50 with class 2 gives 0.9.
                Fix accel = Acceleration(r) * Fix.Clamp(Fix.One - F(_tune.Weight.Accel, 1000) * r.WeightClass, F(60, 100), F(130, 100));
                // Covers only the first 100 ticks, and only racers whose Rhythm ability has one of
                // these two keys.
                if (_tick <= 100 && r.Ability.Family == AbilityFamily.Rhythm && r.Ability.Key is "quick-draw" or "run-away")
                    accel *= F(16, 10);
                if (r.QuickClawTicks > 0) accel *= F(16, 10);
                if (r.Temper.Speed != 0 && _tick <= _tune.Temperament.StartSeconds * TicksPerSecond)
                    accel *= Fix.One + F(r.Temper.Speed > 0 ? _tune.Temperament.Start : -_tune.Temperament.SlowStart, 100);
                if (r.Signature?.Always is not null) accel *= r.ClauseAccel;
                if (r.BerryQuick > 0) accel *= F(Berry.Restart, 100);
                // Speeds up toward the target without passing it. Otherwise slows at 8 per second,
                // or at the berry brake rate, but not below the target.
                if (target > r.Speed) r.Speed = Fix.Min(target, r.Speed + accel * dt);
                else r.Speed = Fix.Max(target, r.Speed - (r.BerryBrake ? F(Berry.Brake, 100) : F(8, 1)) * dt);
                if (r.BerryQuick > 0 && r.Speed >= target) r.BerryQuick = 0;
                // A berry brake ends once speed is 0.5 or less, and the racer starts eating.
                if (r.BerryBrake && r.Speed <= F(1, 2))
                {
                    r.BerryBrake = false;
                    StartEating(r);
                }
                // Eating, sleeping or being frozen overrides the new speed, so the racer does not
                // move this tick.
                if (r.EatTicks > 0 || r.SleepTicks > 0 || r.FreezeTicks > 0) r.Speed = Fix.Zero;
                if (_holds && HeldPace(r, seg, snap) is { } held && r.Speed > held) r.Speed = held;

                Fix moved = r.Speed * dt;
                // Cost is distance times the per-metre drain times the segment's drain factor. A
                // negative cost restores stamina, capped at the maximum.
                Fix cost = moved * DrainPerMetre * drain;
                if (_saps && cost > Fix.Zero) cost += Sapped(r, cost);
                r.Stamina -= cost;
                if (cost < Fix.Zero)
                {
                    r.Stamina = Fix.Min(r.Stamina, r.StaminaMax);
                    if (r.Exhausted && r.Stamina > Fix.Zero) r.Exhausted = false;
                }
                // Stamina is floored at zero. Exhaustion, the endure or sash attempt and the event
                // happen only on the tick the racer first runs dry.
                if (r.Stamina <= Fix.Zero)
                {
                    r.Stamina = Fix.Zero;
                    if (!r.Exhausted)
                    {
                        r.Exhausted = true;
                        if (r.EndureArmed) Endure(r);
                        else if (_rules.HeldItems) TrySash(r);
                        AddEvent(RaceEventKind.Exhausted, r.Index, Line("event.stamina.empty", [Who(r, "racer")]), "");
                    }
                }
                // With corners on, the advance is divided by the bend path factor, while stamina
                // was charged on the full distance moved.
                Advance(r, _rules.Corners ? moved / BendPathFactor(r, seg) : moved);
                if (_rules.FieldObstacles && !r.Finished) CheckObstacle(r);
                TickTimers(r);
            }
            if (_saps)
            {
                // Refilling runs after every racer has moved, so sap drains in this tick are
                // settled first.
                foreach (Racer r in _racers) Refill(r);
            }
            if (_grabs) UpdateGrabs(snap);
            AnnounceFinishes();
            UpdateRanks();
            if (SplitsOn) UpdateSplits();
            TickReactions();
            // The temperament call fires only on the exact tick the start window ends.
            if (_rules.Temperament && _tick == _tune.Temperament.StartSeconds * TicksPerSecond) AnnounceStarts();
        }

        private void AnnounceFinishes()
        {
            if (_crossed.Count == 0) return;
            // Racers finished before this tick equal all finished minus this tick's crossers, so
            // ++place numbers the crossers in order. With 3 finished and 2 crossing now, they get
            // 2 and 3.
            int place = _racers.Count(x => x.Finished) - _crossed.Count;
            foreach (Racer r in _crossed.OrderBy(x => x.FinishTime).ThenBy(x => x.Index))
                AddEvent(RaceEventKind.Finish, r.Index, Line("event.finish.place", [Who(r, "racer"), PlaceArg(++place)]), "");
            _crossed.Clear();
        }

        /// <summary>
        /// A racer on the alternate path of a fork runs that fork's segment kind.
        /// </summary>
        private SegmentKind CurrentKind(Racer r, Segment seg) => r.OnAlt && seg.Fork is not null ? seg.Fork.Kind : seg.Kind;
    }

}
