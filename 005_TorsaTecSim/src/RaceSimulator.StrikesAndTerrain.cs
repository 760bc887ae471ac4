namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
	private sealed partial class Simulation {
		// Who a spread move reaches: every grounded racer within five metres on the same
		// stretch, nearest first.
		private List<Racer> QuakeReaches (Racer r, (Fix Pos, Fix Speed, Fix Roll, int Segment, bool Alt, bool Out)[] snap) {
			List<Racer> reached = [];
			for (int other = 0; other < snap.Length; other++) {
				if (other == r.Index || snap[other].Out || snap[other].Segment != r.Segment || snap[other].Alt != r.OnAlt) continue;
				if (Fix.Abs(snap[other].Pos - r.Pos) > F(QuakeReach, 1)) continue;
				var o = _racers[other];
				if (o.Species.Route == RouteType.Air || o.BalloonUp) continue;
				reached.Add(o);
			}
			// Ties in distance go by index so the order is the same on every run.
			return [.. reached.OrderBy(t => Fix.Abs(snap[t.Index].Pos - r.Pos)).ThenBy(t => t.Index)];
		}

		private List<Racer> TwoAhead (Racer r, (Fix Pos, Fix Speed, Fix Roll, int Segment, bool Alt, bool Out)[] snap) {
			List<Racer> reached = [];
			for (int other = 0; other < snap.Length; other++) {
				if (other == r.Index || snap[other].Out || snap[other].Segment != r.Segment || snap[other].Alt != r.OnAlt) continue;
				var gap = snap[other].Pos - r.Pos;
				if (gap >= F(1, 1) && gap <= F(StrikeReach, 1)) reached.Add(_racers[other]);
			}
			// Only racers 1 to 12 metres ahead count, and at most the two nearest are kept.
			return [.. reached.OrderBy(t => snap[t.Index].Pos - r.Pos).ThenBy(t => t.Index).Take(2)];
		}

		private void Strike (Racer r, MoveInfo m, int target, Fix stabMul, (Fix Pos, Fix Speed, Fix Roll, int Segment, bool Alt, bool Out)[]? snap) {
			if (m.Note == "hits everyone") { StrikeMany(r, m, QuakeReaches(r, snap!), stabMul); return; }
			if (m.Note == "two ahead") { StrikeMany(r, m, TwoAhead(r, snap!), stabMul); return; }
			if (m.Note == "one-hit") { OneHit(r, m, _racers[target]); return; }
			var t = _racers[target];
			if (!Lands(r, t, m, out var eff, out var note)) { SayStopped(r, m, t, note); return; }
			Hurt(r, m, t, eff, stabMul);
			SayHit(r, m, t, note, "strike");
			StrikeSide(r, m, t);
		}

		private void StrikeMany (Racer r, MoveInfo m, List<Racer> reached, Fix stabMul) {
			List<(Racer got, HitNote note)> hit = [];
			HitNote? missNote = null;
			foreach (var t in reached) {
				if (!Lands(r, t, m, out var eff, out var note)) { missNote ??= note; continue; }
				Hurt(r, m, t, eff, stabMul);
				hit.Add((t, note));
			}
			if (hit.Count == 0) {
				// A miss stops at the missed racer, with that racer's own note. An empty
				// reach is a swing at nothing, and says no more than that.
				if (reached.Count > 0) SayStopped(r, m, reached[0], missNote!.Value);
				else Say(r, Line("event.move.failed", Who(r, "racer"), MoveArg(m)));
				return;
			}
			// The body names whoever went down, so the first down is the person the line
			// is about. The names are listed in racer order.
			if (hit.Count == 1) SayHit(r, m, hit[0].got, hit[0].note, "strike");
			else Say(r, Line("event.move.strike-all", Who(r, "racer"), MoveArg(m), Whos(hit.Select(h => h.got).OrderBy(t => t.Index), "racers")), hit[0].got.Index, true);
			foreach (var (o, _) in hit) StrikeSide(r, m, o);
		}

		private void Hurt (Racer r, MoveInfo m, Racer t, Fix eff, Fix stabMul) {
			var dmg = m.Note switch {
				"fixed" => F(StrikeShape.FixedPower, StrikeDivisor) * eff,
				"random size" => F(r.MoveRng.Range(StrikeShape.RandomLeast, StrikeShape.RandomMost), StrikeDivisor) * eff,
				_ => F(m.Power, StrikeDivisor) * eff * stabMul,
			};
			// Moves that reach several racers deal three quarters of the damage to each.
			if (m.Note is "hits everyone" or "two ahead") dmg *= F(75, 100);
			// Damage is a share of maximum stamina, clamped so stamina never goes below zero.
			t.Stamina -= Fix.Min(t.Stamina, t.StaminaMax * dmg);
		}

		private void OneHit (Racer r, MoveInfo m, Racer t) {
			// A faster target is refused before any roll, so no draw is taken from the move
			// stream.
			if (t.Stats.Speed > r.Stats.Speed) { Say(r, Line("event.move.too-fast", Who(r, "racer"), MoveArg(m), Who(t, "target")), t.Index, false); return; }
			if (!Lands(r, t, m, out _, out var note)) { SayStopped(r, m, t, note); return; }
			// A shield keeps one racer standing, and nobody else's shield comes into it.
			if (t.StumbleShield) { t.StumbleShield = false; SayStopped(r, m, t, new HitNote(NoteKind.AbilityShield, Terrain.None)); return; }
			Say(r, Line("event.move.one-hit", Who(r, "racer"), MoveArg(m), Who(t, "target")), t.Index, true);
			t.Effects.Add(Logged(t, new TimedEffect(F(StrikeShape.OneHitSpeed, 100), Fix.One, StrikeShape.OneHitSeconds * TicksPerSecond, -1), MoveSource, r.Index));
		}

		private void StrikeSide (Racer r, MoveInfo m, Racer t) {
			if (m.Note == "pay day") AddEvent(RaceEventKind.Move, t.Index, Line("event.move.side.coins", Who(t, "racer")), MoveSource, r.Index, true);
			// A chance of zero or less skips the roll, so the move stream is not advanced. The
			// coins line comes before the roll and does not depend on it.
			if (m.Chance <= 0 || !r.MoveRng.Chance(F(m.Chance, 100))) return;
			if (m.Note == "two ahead") {
				// A sleeping racer cannot flinch; an ability that reacts to flinching shows
				// itself instead, and a daze immunity stops it quietly.
				if (t.SleepTicks > 0) return;
				if (ReactImmune(t, "flinch")) { ImmuneMoment(t, "flinch", r); return; }
				if (Immune(t, Immunities.Daze)) return;
				t.FreezeTicks = Math.Max(t.FreezeTicks, FlinchFor);
				AddEvent(RaceEventKind.Move, t.Index, Line("event.move.side.flinch", Who(t, "racer")), MoveSource, r.Index, true);
				return;
			}
			var status = m.Note switch {
				// One of the three side effects, chosen uniformly on the move stream.
				"tri" => TriSides[r.MoveRng.Next(TriSides.Length)],
				// Always a plain freeze.
				"can freeze" =>
					StatusCondition.Freeze,
				_ => m.Status,
			};
			// The immunity check sees the status actually chosen, not the move's listed one.
			if (status == 0 || t.SleepTicks > 0 || StatusImmune(t, m with { Status = status }) || TerrainBlocksStatus(t, status)) return;
			Inflict(t, status, MoveSource, r.Index);
			// Announced only when the status took hold.
			if (t.Status == status) AddEvent(RaceEventKind.Move, t.Index, Line("event.move.side." + status.ToString().ToLowerInvariant(), Who(t, "racer")), MoveSource, r.Index, true);
		}

		private void UpdateStruggles ((Fix Pos, Fix Speed, Fix Roll, int Segment, bool Alt, bool Out)[] snap) {
			Fix leaderPos = Fix.Zero;
			// Racers that are out do not count. When everyone is out the leader stays at zero.
			for (int i = 0; i < snap.Length; i++) if (!snap[i].Out && snap[i].Pos > leaderPos) leaderPos = snap[i].Pos;

			foreach (var r in _racers) {
				if (r.SpotTicks > 0) {
					var other = _racers[r.SpotWith];
					if (--r.SpotTicks == 0 && r.DuelHold && other.SpotTicks > 0 && other.SpotWith == r.Index)
						r.SpotTicks = 1; // A racer holding a duel keeps the spot while the partner still has it.
					// The spot also ends when the partner is more than six metres away, past the
					// chase line, or when this racer is spent.
					if (r.SpotTicks == 0 || r.Finished || Fix.Abs(r.Pos - other.Pos) > F(6, 1)
						|| r.Pos * 10 > _total * 3 || r.Exhausted) r.SpotTicks = 0;
				}
				if (r.DuelWith >= 0) {
					var other = _racers[r.DuelWith];
					if (r.Finished || other.Finished || Fix.Abs(r.Pos - other.Pos) > F(5, 1)
						|| (r.Exhausted && !r.DuelHold)) r.DuelWith = -1;
				}
			}
			for (int a = 0; a < _racers.Length; a++) {
				var ra = _racers[a];
				if (!SpotEligible(ra, leaderPos)) continue;
				for (int b = a + 1; b < _racers.Length; b++) {
					var rb = _racers[b];
					if (!SpotEligible(rb, leaderPos) || Fix.Abs(ra.Pos - rb.Pos) > F(375, 100)) continue;
					StartSpot(ra, rb); StartSpot(rb, ra);
					PayDuel(ra); PayDuel(rb);
					AddEvent(RaceEventKind.Duel, ra.Index, Line("event.duel.spot", Who(ra, "racer"), Who(rb, "target")), "duel:spot", rb.Index);
					// Each racer opens at most one spot per tick. StartSpot sets SpotDone, so
					// neither racer ever opens another spot.
					break;
				}
			}
			for (int a = 0; a < _racers.Length; a++)
				for (int b = a + 1; b < _racers.Length; b++) {
					var ra = _racers[a];
					var rb = _racers[b];
					// The key is distinct for every pair with a below b as long as there are fewer
					// than 64 racers, and it must stay the same from tick to tick so the count of
					// a pair carries over.
					int key = a * 64 + b;
					bool held = DuelEligible(ra) && DuelEligible(rb) && ra.Segment == rb.Segment
						&& Fix.Abs(ra.Pos - rb.Pos) <= F(25, 10) && Fix.Abs(ra.Lane - rb.Lane) <= F(3, 1);
					if (!held) { _duelPairs.Remove(key); continue; }
					// This counts ticks of unbroken contact. Any tick the pair falls apart removes
					// the count, so a duel locks only after DuelLockTicks consecutive held ticks.
					int ticks = _duelPairs.GetValueOrDefault(key) + 1;
					_duelPairs[key] = ticks;
					if (ticks < DuelLockTicks) continue;
					// The count is dropped on locking, so a later pairing of the same two starts
					// again from zero. DuelEligible also fails while DuelWith is set, which ends
					// the count on the next tick anyway.
					_duelPairs.Remove(key);
					ra.DuelWith = b;
					rb.DuelWith = a;
					ra.DuelCount++; rb.DuelCount++;
					PayDuel(ra); PayDuel(rb);
					var lead = ra.Pos >= rb.Pos ? ra : rb;
					var chase = ReferenceEquals(lead, ra) ? rb : ra;
					AddEvent(RaceEventKind.Duel, lead.Index, Line("event.duel.final", Who(lead, "racer"), Who(chase, "target")), "duel:final", chase.Index);
				}
		}

		private bool SpotEligible (Racer r, Fix leaderPos) => !r.Finished && !r.SpotDone && !r.Exhausted && r.SpotTicks == 0
			&& (r.Style == RunningStyle.FrontRunner || FiredUp(r))
			&& r.Pos >= F(100, 1) && r.Pos * 10 <= _total * 3 && leaderPos - r.Pos <= F(5, 1);
		// A duel only starts in the final stretch, between racers with more than a tenth of
		// their stamina left or holding on regardless.
		private bool DuelEligible (Racer r) => !r.Finished && r.DuelWith < 0 && !r.Exhausted
			&& (r.Stamina * 10 > r.StaminaMax || r.DuelHold) && CurrentKind(r, _course.Segments[r.Segment]) == SegmentKind.Final;

		private void StartSpot (Racer r, Racer with) {
			r.SpotDone = true;
			r.SpotWith = with.Index;
			// Whole seconds: floor(3 + 5 × SGuts). For example, SGuts 0.4 gives 5 seconds.
			r.SpotTicks = (Fix.FromInt(3) + F(5, 1) * r.SGuts).Floor * TicksPerSecond;
		}

		private void ApplyStruggle (Racer r, ref Fix speed, ref Fix drain) {
			if (r.SpotTicks > 0) {
				speed *= Fix.One + F(2, 100) + F(2, 100) * r.SGuts;
				drain *= F(140, 100);
			}
			if (r.DuelWith >= 0) {
				speed *= Fix.One + F(15, 1000) + F(3, 100) * r.SGuts;
				drain *= F(120, 100);
			}
		}

		// Random stumbles run per racer, on a stream of their own, so they never perturb the
		// skill stream.
		private void InitStumbles (Racer r) {
			var always = r.Signature.Always;
			// Each racer gets its own stream offset by index. Racers without a stumble clause get
			// no stream at all.
			if (always != null && always.Any(c => c.Stumble != null)) r.TripRng = Rng.Derive(_setup.Seed, TripStream + (ulong)r.Index);
		}

		// A stumble lasts a whole number of tenths of a second, rounded up to the next step
		// of the fixed-point value.
		private static Fix Tenths (int tenths) => Fix.FromRaw((tenths * 65536L + 9) / 10);

		private void Trip (Racer r) {
			// Rolled only on whole-second ticks, and never while any other stoppage runs, so
			// stumbles cannot stack.
			if (_tick % TicksPerSecond != 0 || r.Finished || r.StumbleTicks > 0 || r.EatTicks > 0 || r.SleepTicks > 0 || r.FreezeTicks > 0) return;
			var always = r.Signature.Always;
			for (int i = 0; i < always.Length; i++) {
				var stumble = always[i].Stumble;
				if (stumble is null || !r.ClauseOn[i]) continue;
				// Rolled once a second. At level one the chance is one in Every; above it, ten
				// in the signature's scaled value, which is never below ten.
				bool tripped = r.Signature.Level == 1
					? r.TripRng.Next(Math.Max(1, stumble.Every)) == 0
					: r.TripRng.Next((int)Math.Max(10, r.Signature.Tenths(SignatureField.StumbleEvery, stumble.Every))) < 10;
				if (tripped) { Stumble(r, Tenths(Math.Clamp(stumble.Tenths, 1, 30)), "event.stumble.feet"); return; }
			}
		}

		// The grade the off-style costs apply to, or none while that rule is off.
		private Grade? CostGrade (Racer r) => _rules.OffStyleCost ? r.StyleGrade : null;

		private Fix Kept (Racer r, Fix mul) {
			if (CostGrade(r) is not { } g || _tune.StyleCost.Keep[(int)g] == 100) return mul;
			// Only the part of the multiplier above one is scaled. For example, 1.2 with Keep 50
			// gives 1.1.
			return Fix.One + (mul - Fix.One) * F(_tune.StyleCost.Keep[(int)g], 100);
		}
		private bool Charging (Racer r) {
			if (PhaseOf(r.Pos) < 2) return false;
			int start = _tune.StyleHold.Charge[(int)r.Style];
			// A start of zero or less charges from phase two at once. Otherwise the start is a
			// percentage of the course: 75 on 2000 m charges from 1500 m.
			return start <= 0 || r.Pos * 100 >= _total * start;
		}

		private RunningStyle KeptStyle (Racer r) => FiredUp(r) ? RunningStyle.FrontRunner : r.ReadSettled > 0 ? RunningStyle.PaceChaser : r.Style;

		// The racers still running, front first with ties by index, sorted again only when a
		// new snapshot comes in.
		private List<(Fix Pos, int Index)> FrontFirst ((Fix Pos, Fix Speed, Fix Roll, int Segment, bool Alt, bool Out)[] snap) {
			// The cache is matched by array reference, so a new snapshot must be a new array to be
			// sorted again.
			if (snap == _aheadOf) return _ahead;
			_ahead.Clear();
			for (int i = 0; i < snap.Length; i++) if (!snap[i].Out) _ahead.Add((snap[i].Pos, i));
			_ahead.Sort(((Fix Pos, int Index) a, (Fix Pos, int Index) b) => a.Pos != b.Pos ? b.Pos.CompareTo(a.Pos) : a.Index.CompareTo(b.Index));
			_aheadOf = snap;
			return _ahead;
		}

		private void ApplyStyleHold (Racer r, (Fix Pos, Fix Speed, Fix Roll, int Segment, bool Alt, bool Out)[] snap, ref Fix speed, ref Fix drain) {
			if (Charging(r)) return;
			var h = _tune.StyleHold;
			var kept = KeptStyle(r);
			int place = h.Places[(int)kept];
			if (place <= 0) return;
			int field = 0, behind = 0;
			for (int i = 0; i < snap.Length; i++) if (i != r.Index && !snap[i].Out) { field++; if (_racers[i].Style < kept) behind++; }
			// The place rate is a percentage of the other runners, rounded half up and capped at
			// how many run a lower style. For example, 9 others at 30 gives (270 + 50) / 100 = 3.
			int ahead = Math.Min((field * place + 50) / 100, behind);
			if (ahead <= 0) return;
			int who = -1, n = 0;
			// The ahead-th runner counted from the front, skipping this racer. Both ahead and
			// FrontFirst count only runners not out, so with ahead at least one and at most
			// behind, who is always found.
			foreach (var (_, i) in FrontFirst(snap)) if (i != r.Index && ++n == ahead) { who = i; break; }
			var leader = snap[who];
			if (r.Pos <= leader.Pos - F(h.Gap, 1)) return;
			var behind2 = r.Pos - (leader.Pos - F(h.Gap, 1));
			// The ease grows with every metre past the gap line and is capped so the floor share
			// of speed always remains. For example, Ease 20, EaseMetre 10 and 2 m past give 0.02 +
			// 0.02 = 0.04.
			var ease = Fix.Min(F(h.Ease, 1000) + F(h.EaseMetre, 1000) * behind2, Fix.One - F(h.Floor, 1000));
			// Speed is capped near the target's roll but never pushed below the floor fraction of
			// its own speed.
			var limited = Fix.Max(Fix.Min(speed, leader.Roll * (Fix.One - ease)), speed * F(h.Floor, 1000));
			if (limited >= speed) return;
			speed = limited;
			if (h.Drain != 1000) drain *= F(h.Drain, 1000);
		}

		// Whether the racer's style is held back at all, and so has a charge to begin.
		private bool Charges (Racer r) => _tune.StyleHold.Places[(int)r.Style] > 0;

		// The per-tick speed edges of the charge: once charging, the style's kick applies and
		// the first charge is announced once; the off-style cost takes its share for the grade.
		private void ApplyCharge (Racer r, int phase, ref Fix speed) {
			// With style hold off, the charge edges apply from phase two regardless of position.
			if (phase < 2 || (_rules.StyleHold && !Charging(r))) return;
			if (_rules.StyleHold && !r.Exhausted) {
				if (!r.ChargeShown && Charges(r)) {
					r.ChargeShown = true;
					AddEvent(RaceEventKind.Charge, r.Index, Line("event.charge.begins", Who(r, "racer")), "charge:" + StyleKey(r.Style));
				}
				int kick = _tune.StyleHold.Kick[(int)r.Style];
				if (kick > 0) speed *= Fix.One + F(kick, 1000);
			}
			if (CostGrade(r) is { } g && _tune.StyleCost.Charge[(int)g] != 0)
				speed *= Fix.One - F(_tune.StyleCost.Charge[(int)g], 1000);
		}

		// The stream the fired-up roll draws on: the cost stream when there is one, the skill
		// stream otherwise.
		private Rng FiredRng (Racer r) => r.CostRng ?? r.SkillRng;

		private Fix? GapScale (Racer r) => r.Temper.Power != 0 ? Fix.One - F(r.Temper.Power * _tune.Temperament.Gap, 100) : null;

		// One line when the race starts for each racer whose nature moves its start: a quick one
		// near the front, a slow one near the back.
		private void AnnounceStarts () {
			int field = _racers.Length;
			foreach (var r in _racers) {
				// The top two get a quick start, the last two a slow one.
				if (r.Temper.Speed > 0 && r.Rank <= 1)
					AddEvent(RaceEventKind.Temperament, r.Index, Line("event.temperament.jump", NatureArg(r), Who(r, "racer")), "temperament:start");
				else if (r.Temper.Speed < 0 && r.Rank >= field - 2)
					AddEvent(RaceEventKind.Temperament, r.Index, Line("event.temperament.slow", NatureArg(r), Who(r, "racer")), "temperament:start");
			}
		}

		// What the pack says about this kind of ground, or none.
		private TerrainInfo? Info (Terrain t) => _pack.Terrains?.For(t);
		private static string TerrainKey (Terrain t) => t.ToString().ToLowerInvariant();
		// Whether the ground touches this racer at all: not while flying, held up by a balloon
		// or levitating.
		private bool Grounded (Racer r) => r.Species.Route != RouteType.Air && !r.BalloonUp && r.Ability.Key != "levitate";
		private Terrain TerrainAt (Racer r) => TerrainAt(r, out _);
		// Which ground is under a racer, and where it comes from: a laid patch by its index, the
		// segment as a negative number otherwise. A patch covers every lane, so it reads ahead of
		// the segment.
		private Terrain TerrainAt (Racer r, out int where) {
			where = -1 - r.Segment;
			if (!_rules.Terrains) return Terrain.None;
			var seg = _course.Segments[r.Segment];
			var kind = CurrentKind(r, seg);
			bool running = kind is SegmentKind.Run or SegmentKind.Final or SegmentKind.Berry or SegmentKind.Hazard;
			if (!running) return Terrain.None;
			// A laid patch is checked before the segment's own ground. When the racer is off the
			// patch, where falls back to the segment.
			if (_activePatch >= 0) {
				var patch = _patches[_activePatch];
				where = _activePatch;
				if (r.Pos >= patch.From && r.Pos <= patch.To) return patch.Kind;
			}
			where = -1 - r.Segment;
			return r.OnAlt ? Terrain.None : seg.Terrain;
		}
		private TerrainInfo? TerrainUnder (Racer r) => Grounded(r) ? Info(TerrainAt(r)) : null;
		private Terrain TerrainUnderKind (Racer r) => Grounded(r) ? TerrainAt(r) : Terrain.None;

		// Ground of a racer's own type speeds it up. Under late pacing only part of that applies
		// before the second phase.
		private void ApplyTerrain (Racer r, int phase, ref Fix speed) {
			if (!Grounded(r)) return;
			var terrain = TerrainAt(r, out int where);
			var info = Info(terrain);
			if (info is null || info.Speed == 0 || !HasType(r, info.Type)) return;
			var bonus = F(info.Speed, 100);
			// Before phase two under late pacing only 40 percent of the bonus applies. For
			// example, 10 becomes 4.
			if (_rules.LatePacing && phase < 2) bonus *= F(4, 10);
			speed *= Fix.One + bonus;
			// Said once per racer per stretch of ground, not every tick.
			if (_terrainBoosted.Add(new(r.Index, where)))
				AddEvent(RaceEventKind.Terrain, r.Index, Line("event.terrain.power", Who(r, "racer"), TerrainArg(terrain)), "terrain:" + TerrainKey(terrain));
		}

		private bool CanLay (Racer r, MoveInfo m) {
			if (!_rules.Terrains || Info(m.Terrain) is null) return false;
			var seg = _course.Segments[r.Segment];
			if (CurrentKind(r, seg) is not (SegmentKind.Run or SegmentKind.Final or SegmentKind.Hazard)) return false;
			// Not while on a laid patch, and not while already on ground of this kind.
			if (TerrainAt(r, out int where) == m.Terrain || where >= 0) return false;
			// A patch laid this tick cannot be replaced in the same tick.
			return _activePatch < 0 || _patches[_activePatch].StartTick < _tick;
		}

		// Lays a patch of ground around the layer, ending any patch already down, and says so.
		private void LayTerrain (Racer r, MoveInfo m) {
			var file = _pack.Terrains!;
			if (_activePatch >= 0) EndPatch(silent: true);
			// The patch is clamped to the course at both ends.
			var from = Fix.Max(Fix.Zero, r.Pos - F(file.PatchBehind, 1));
			var to = Fix.Min(_total, r.Pos + F(file.PatchLength, 1));
			_patches.Add(new(m.Terrain, from, to, _tick, _tick + file.PatchSeconds * TicksPerSecond, r.Index, m.Key));
			_activePatch = _patches.Count - 1;
			Say(r, Line("event.terrain.lay", Who(r, "racer"), MoveArg(m), TerrainLayArg(m.Terrain)));
		}

		private void UpdateTerrain () {
			if (_activePatch >= 0 && _tick >= _patches[_activePatch].EndTick) EndPatch(silent: false);
		}

		// Ends the laid patch: which is what happens when its ground runs out, and what happens the
		// moment another patch is laid over this one.
		private void EndPatch (bool silent) {
			var patch = _patches[_activePatch];
			// The end tick is moved up to now, so the record shows when the patch really ended.
			if (_tick < patch.EndTick) _patches[_activePatch] = patch with { EndTick = _tick };
			_activePatch = -1;
			if (!silent) ContentEvent(RaceEventKind.Terrain, null, ContentKeys.Key("terrain", TerrainKey(patch.Kind), "fade"), Info(patch.Kind)!.Fade, "terrain:" + TerrainKey(patch.Kind));
		}

		// The leader crossing onto a zone of ground says so, once per zone.
		private void AnnounceTerrain (Racer r, Segment seg) {
			// The zone is marked as soon as the leader reaches it. A zone without pack info is
			// marked too and is never announced.
			if (seg.Terrain == Terrain.None || r.OnAlt || r.Rank != 0 || !_zonesAnnounced.Add(r.Segment)) return;
			if (Info(seg.Terrain) is null) return;
			AddEvent(RaceEventKind.Terrain, r.Index,
				string.IsNullOrEmpty(seg.Label) ? Line("event.terrain.zone-next", Who(r, "racer"), TerrainZoneArg(seg.Terrain))
												: Line("event.terrain.zone", Who(r, "racer"), LabelArg(seg.Label), TerrainZoneArg(seg.Terrain)),
				"terrain:" + TerrainKey(seg.Terrain));
		}

		// The move lands harder on ground of its own type.
		private Fix TerrainMoveMul (Racer r, MoveInfo m) {
			bool guarded = !_rules.Terrains || m.Family is not (MoveFamily.Finisher or MoveFamily.Drain or MoveFamily.Slow or MoveFamily.Traverse or MoveFamily.Strike);
			if (guarded) return Fix.One;
			var info = TerrainUnder(r);
			if (info is null || info.MoveBoost == 0 || info.Type != m.Type) return Fix.One;
			AddEvent(RaceEventKind.Terrain, r.Index, Line("event.terrain.boost", TerrainArg(TerrainUnderKind(r)), Who(r, "racer"), MoveArg(m)), "terrain:" + TerrainKey(TerrainUnderKind(r)));
			return Fix.One + F(info.MoveBoost, 100);
		}

		// A move that the target's ground gives way to, by type or by name, lands softer, and the
		// note records which ground softened it.
		private void TerrainWeaken (Racer target, MoveInfo m, ref Fix eff, ref HitNote note) {
			var info = TerrainUnder(target);
			if (info is null || info.Weaken == 0) return;
			// An empty WeakenType never matches by type, so only the listed moves apply.
			bool wayward = info.WeakenType != "" && info.WeakenType == m.Type
				|| info.WeakenMoves != null && Array.IndexOf(info.WeakenMoves, m.Key) >= 0;
			if (!wayward) return;
			eff *= Fix.One - F(info.Weaken, 100);
			note = note with { Softened = TerrainUnderKind(target) };
			AddEvent(RaceEventKind.Terrain, target.Index, Line("event.terrain.shield", TerrainArg(TerrainUnderKind(target)), Who(target, "racer"), MoveArg(m)), "terrain:" + TerrainKey(TerrainUnderKind(target)));
		}
	}

}
