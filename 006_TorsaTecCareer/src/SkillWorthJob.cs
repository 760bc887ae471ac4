using TorsaTec.Sim;

namespace TorsaTec.Career;

/// Values a run's skills a chance at a time: each entry of `keys` in each of `Runs` races, the races seeded from `SeedStream`.
/// The number of runs is odd, so the worth quoted is the middle one.
/// `StepInTicks` lets an app run a little between frames and stop at any point; `Without` and `WorthIn` read what has settled, `WorthOf` only once a skill is valued in every race.
public sealed class SkillWorthJob
{
	public const ulong SeedStream = 73_000;
	private readonly ContentPack _pack;
	private readonly RaceSetup _setup;
	private readonly string[] _keys;
	private readonly bool[] _replaces;
	private readonly ulong[] _seeds;
	private readonly Dictionary<string, int> _index;
	/// What `Step` counts: the races without the skill first, one per run, then each key in every run in turn.
	private readonly (int Run, int Chance)[] _queue;
	private readonly int[] _place;
	private readonly double[] _time;
	private readonly bool[] _acted;
	/// Whether each slot has a valid result: `_acted` alone couldn't tell "not yet" from "did not act".
	private readonly bool[] _in;
	/// What each race ran without the skill. Every chance of a race waits for this before it is judged.
	private readonly RaceResult?[] _withouts;
	private readonly SkillEffectRun[] _effect;
	/// How many chances of each key are still to come.
	private readonly int[] _left;
	private int _next, _done;
	private long _ticks;
	private volatile bool _cancelled;
	private readonly object _gate = new();

	public SkillWorthJob(ContentPack pack, RaceSetup setup, IEnumerable<string> keys, int runs = 1)
	{
		// Zero or an even count is rejected: with 3 runs the middle is the 2nd sorted result, an
		// actual race.
		if (runs < 1 || runs % 2 == 0)
			throw new ArgumentOutOfRangeException(nameof(runs), "an odd number of runs, so the middle is one of them");
		_pack = pack;
		_setup = setup;
		// Duplicates are dropped so each key owns exactly one slot per run.
		_keys = keys.Distinct().ToArray();
		_index = _keys.Select((k, i) => (k, i)).ToDictionary(x => x.k, x => x.i);
		_replaces = _keys.Select(k => SkillWorth.Replaces(pack, setup, k)).ToArray();
		_seeds = Enumerable.Range(0, runs).Select(i => SeedOf(setup.Seed, i)).ToArray();
		// Each run has one slot for the race without skills, then one per key: with 2 keys, run 1
		// uses slots 3, 4 and 5.
		int slots = runs * (_keys.Length + 1);
		_place = new int[slots];
		_time = new double[slots];
		_acted = new bool[slots];
		_in = new bool[slots];
		_withouts = new RaceResult[runs];
		_effect = new SkillEffectRun[slots];
		_left = Enumerable.Repeat(runs, _keys.Length).ToArray();
		// Without-races are queued first so that, stepping in order, every keyed chance finds its
		// run's base race already settled. With no keys there is nothing to value, so not even the
		// base races run.
		_queue = _keys.Length == 0
			? []
			: Enumerable.Range(0, runs).Select(r => (r, 0))
				.Concat(Enumerable.Range(0, _keys.Length).SelectMany(i => Enumerable.Range(0, runs).Select(r => (r, i + 1)))).ToArray();
	}

	/// The seed of run `run`: the race's own seed first, then ones derived from `SeedStream`.
	public static ulong SeedOf(ulong raceSeed, int run)
		=> run == 0 ? raceSeed : Rng.Derive(raceSeed, SeedStream + (ulong)run).NextULong();

	/// The middle of an odd number of results.
	public static double Middle(IReadOnlyCollection<double> results)
	{
		if (results.Count % 2 == 0)
			throw new ArgumentException("an odd number of results, so the middle is one of them", nameof(results));
		// Sorted copy; index Count/2 of 5 results is the 3rd smallest.
		return results.OrderBy(x => x).ElementAt(results.Count / 2);
	}

	public RaceSetup Setup => _setup;
	public IReadOnlyList<string> Keys => _keys;
	public int Runs => _seeds.Length;
	public int Done { get { lock (_gate) return _done; } }
	public int Total => _queue.Length;
	public bool Finished { get { lock (_gate) return _cancelled || _done >= Total; } }
	/// Chances still to be taken, none once cancelled.
	public int ToTake { get { lock (_gate) return _cancelled ? 0 : _queue.Length - _next; } }
	public bool Cancelled => _cancelled;
	public TimeSpan Spent => TimeSpan.FromTicks(Interlocked.Read(ref _ticks));

	/// The race without skills, as place and time, once `Step` has settled it.
	public (int Place, double Time)? Without(int run = 0)
	{
		lock (_gate)
			return Got(run * (_keys.Length + 1));
	}

	/// `key`'s worth in run `run`, 0 when it neither acted nor upgrades a skill, or `null` until both races have settled.
	public double? WorthIn(string key, int run) => In(key, run)?.Worth;
	/// The places it gained in the same race.
	public int? PlacesIn(string key, int run) => In(key, run)?.Places;

	/// The middle of the worths over all `Runs`, or `null` until every one of them has settled.
	public double? WorthOf(string key) => All(key) is { } a ? Middle(a.Select(x => x.Worth).ToArray()) : null;
	/// <summary>
	/// Places are whole numbers, and the middle of an odd count is one of them, so the cast loses
	/// nothing.
	/// </summary>
	public int? PlacesOf(string key) => All(key) is { } a ? (int)Middle(a.Select(x => (double)x.Places).ToArray()) : null;
	/// How many races it acted in, `null` while one is undecided.
	public int? ActedIn(string key) => All(key) is { } a ? Enumerable.Range(0, Runs).Count(r => ActedIn(key, r)) : null;

	public bool ActedIn(string key, int run)
	{
		if (!_index.TryGetValue(key, out var i))
			return false;
		// Slot 0 of a run is the base race, so key i sits at i + 1.
		var at = run * (_keys.Length + 1) + i + 1;
		lock (_gate)
			return _in[at] && _acted[at];
	}

	public void Cancel() => _cancelled = true;

	/// Takes one chance. True once its result is in.
	public bool Step()
	{
		var done = false;
		foreach (var tick in StepInTicks()) done = tick;
		return done;
	}

	/// Takes one chance in ticks: `false` after each tick while its race is still running, `true` once its result is in. `Spent` counts only the time inside the ticks.
	public IEnumerable<bool> StepInTicks()
	{
		(int Run, int Chance) next;
		lock (_gate)
		{
			// A cancelled or empty queue yields nothing, so Step returns false and RunAll stops.
			if (_cancelled || _next >= _queue.Length)
				yield break;
			// Claimed under the lock so concurrent callers never take the same chance.
			next = _queue[_next++];
		}
		var clock = System.Diagnostics.Stopwatch.StartNew();
		var setup = _setup with { Seed = _seeds[next.Run] };
		var slot = next.Run * (_keys.Length + 1);
		var key = next.Chance == 0 ? null : _keys[next.Chance - 1];
		var seen = key is null ? null : new List<RaceMoment>();
		var ticks = key is null
			? RaceSimulator.RunInTicks(_pack, setup)
			: RaceSimulator.RunInTicks(_pack, SkillWorth.With(_pack, setup, key), skip: null, seen: seen);
		RaceResult? race = null;
		foreach (var tick in ticks)
		{
			if (tick is not null)
			{
				race = tick;
				break;
			}
			// The clock pauses while the caller holds the tick, so Spent excludes time between
			// frames.
			clock.Stop();
			yield return false;
			clock.Start();
		}
		if (key is null)
		{
			// The race without the skill is shared by every skill's chance in the same run.
			var (place, time) = SkillWorth.Finish(race!);
			// Race time is added outside the lock; Interlocked keeps concurrent adds whole.
			Interlocked.Add(ref _ticks, clock.Elapsed.Ticks);
			lock (_gate)
			{
				// Published before the pulse so waiting keyed chances see it when they wake.
				_withouts[next.Run] = race;
				(_place[slot], _time[slot], _in[slot]) = (place, time, true);
				_done++;
				// Wakes every keyed chance of any run waiting on a base race.
				Monitor.PulseAll(_gate);
			}
			yield return true;
			yield break;
		}
		// The race and whether the skill's activation played come from the same run.
		var with = race!;
		var acted = SkillWorth.Acted(with, seen!, key);
		var (withPlace, withTime) = SkillWorth.Finish(with);
		Interlocked.Add(ref _ticks, clock.Elapsed.Ticks);
		RaceResult without;
		lock (_gate)
		{
			RaceResult? l;
			// The timed wait rechecks cancellation at least every 100 ms, since Cancel does not
			// pulse.
			while ((l = _withouts[next.Run]) is null && !_cancelled)
				Monitor.Wait(_gate, 100);
			// Cancelled before the base race arrived: this chance ends with no result and is never
			// counted done.
			if (l is null)
				yield break;
			without = l;
		}
		// Waiting time is left out of Spent; only the effect comparison is timed.
		clock.Restart();
		var effect = SkillEffect.In(_pack, key, with, without);
		Interlocked.Add(ref _ticks, clock.Elapsed.Ticks);
		lock (_gate)
		{
			(_place[slot + next.Chance], _time[slot + next.Chance], _acted[slot + next.Chance], _effect[slot + next.Chance], _in[slot + next.Chance])
				= (withPlace, withTime, acted, effect, true);
			_done++;
			// Only keyed chances count down, so EffectOf and All wait for every run of that key.
			_left[next.Chance - 1]--;
		}
		yield return true;
	}

	/// What skill `key` did in run `run`, once it settled.
	public SkillEffectRun? EffectIn(string key, int run)
	{
		if (!_index.TryGetValue(key, out var i))
			return null;
		var at = run * (_keys.Length + 1) + i + 1;
		lock (_gate)
			return _in[at] ? _effect[at] : null;
	}

	/// When entry 0 ran out of stamina in run `run`, once that race without the skill has settled.
	public StaminaEmpty? Empty(int run)
	{
		RaceResult? result;
		// Read under the lock; the comparison itself runs outside it.
		lock (_gate) result = _withouts[run];
		return result is null ? null : SkillEffect.Empty(result);
	}

	/// What `key` did across all runs, once every one of them has settled.
	public SkillEffectWorth? EffectOf(string key)
	{
		if (!_index.TryGetValue(key, out var i))
			return null;
		var runs = new SkillEffectRun[Runs];
		lock (_gate)
		{
			// Every run's effect must be in before the runs are combined.
			if (_left[i] > 0)
				return null;
			for (var r = 0; r < Runs; r++)
				runs[r] = _effect[r * (_keys.Length + 1) + i + 1];
		}
		return SkillEffectWorth.Of(_pack.Skills[key], runs);
	}

	/// Takes all of them.
	public SkillWorthJob RunAll()
	{
		// Step yields false once nothing is left or the job is cancelled, which ends the loop.
		while (Step()) { }
		return this;
	}

	private (int Place, double Time)? Got(int at) => _in[at] ? (_place[at], _time[at]) : null;

	private (double Worth, int Places)? In(string key, int run)
	{
		if (!_index.TryGetValue(key, out var i))
			return null;
		var slot = run * (_keys.Length + 1);
		lock (_gate)
		{
			if (Got(slot) is not { } without || Got(slot + i + 1) is not { } withSkill)
				return null;
			// A skill that neither acted nor replaces one is worth exactly 0, so random variance
			// between seeds is not credited to it.
			return _acted[slot + i + 1] || _replaces[i] ? (without.Time - withSkill.Time, without.Place - withSkill.Place) : (0, 0);
		}
	}

	/// Once every one of a skill's chances in every run has settled, its values from the individual races.
	private (double Worth, int Places)[]? All(string key)
	{
		if (!_index.TryGetValue(key, out var i))
			return null;
		lock (_gate)
			if (_left[i] > 0)
				return null;
		var all = new (double, int)[Runs];
		for (var r = 0; r < Runs; r++)
			if (In(key, r) is { } a)
				all[r] = a;
			else
				return null;
		return all;
	}
}
