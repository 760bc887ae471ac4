// Stand-in for the game server's races: friend races, team trials, the cup and live races. Every
// race is built and run with the project's own code (Career's FriendRaces and HallRacers, Sim's
// FieldBuilder and RaceSimulator), so the hash the game checks is the one its own run gives.
using System.Collections.Concurrent;
using System.Globalization;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Server;

public static class Races
{
    /// <summary>The rules the server holds: the career content and the species pack under game/content.</summary>
    public static readonly (CareerContent Content, ContentPack Pack) Rules =
        CareerReplay.LoadRules(Path.GetDirectoryName(ContentPack.FindDefaultDir())!);
    public static readonly ContentPack Pack = FriendRaces.PackFor(Rules.Content, Rules.Pack);
    public static string RulesId => RulesStamp.Id;
    public static IReadOnlyList<Course> Offered => FriendRaces.Offered(Rules.Content, Rules.Pack);
    public static string QuickCourse => Offered[0].Key;
    public static bool HasCourse(string? key) => Offered.Any(c => c.Key == key);

    static readonly ConcurrentDictionary<long, (long Account, LiveRaceInfo Info, LiveReplay Replay)> LiveRuns = new();
    static readonly ConcurrentDictionary<long, List<(long Id, FriendRaceInfo Info, FriendRaceReply Reply)>> FriendRuns = new();
    static readonly ConcurrentDictionary<long, List<FriendWin>> Wins = new();
    static long _race;

    public static CareerCollection? CollectionOf(Store store, Account a) =>
        store.SavesOf(a).Values.FirstOrDefault(s => s.Kind == CloudSaves.Collection) is { } save ? CareerCollection.FromJson(save.Body) : null;

    /// <summary>A racer of the account's hall, by its career seed and racer key.</summary>
    public static HallEntry? Racer(Store store, Account a, ulong seed, string? racer) =>
        CollectionOf(store, a)?.Hall.FirstOrDefault(h => h.Seed == seed && h.Racer == racer && HallRacers.Races(Rules.Pack, h));

    public static string? SpeciesOf(Store store, Account a, LivePick pick) => Racer(store, a, pick.Seed, pick.Start)?.Species;

    /// <summary>The racer's row under its style and moves, as a friend race has it.</summary>
    static RaceEntry Row(HallEntry h, Course course, string? style, IReadOnlyList<string>? moves)
    {
        var run = TeamRacers.ParseStyle(style ?? "") ?? h.Style;
        var row = HallRacers.Entry(Pack, h, course, run);
        return FriendRaces.Build(row, run, moves ?? HallRacers.DefaultMoves(Pack, h, course, FriendRaces.Rules));
    }

    /// <summary>Runs a field and gives its setup as the game reads it, and the hash of the run.</summary>
    static (RaceSetup Setup, RaceResult Result, string Hash) Run(string course, IReadOnlyList<(RaceEntry Row, string Trainer)> racers)
    {
        var setup = FriendRaces.Setup(Pack, course, Seed(), racers);
        var result = RaceSimulator.Run(Pack, setup);
        return (setup, result, result.Hash().ToString("x16", CultureInfo.InvariantCulture));
    }

    static ulong Seed() => (ulong)Random.Shared.NextInt64() ^ ((ulong)Random.Shared.Next() << 63);

    static int Place(RaceResult result, int entry) => Array.IndexOf(result.Placings, entry) + 1;

    // ---- live ----

    public static LiveRaceStart RunLive(Store store, string kind, string course, List<LiveSeatState> seats, long delayMs)
    {
        var c = Pack.GetCourse(course);
        var rows = new List<(RaceEntry, string)>();
        var trainers = new List<LiveTrainer>();
        foreach (var seat in seats)
            if (store.Accounts.TryGetValue(seat.Account, out var a) && seat.Pick is { } pick && Racer(store, a, pick.Seed, pick.Start) is { } h)
            {
                trainers.Add(new LiveTrainer(rows.Count, a.Id, a.Name));
                rows.Add((Row(h, c, pick.Style, pick.Moves), a.Name));
            }
        var (setup, result, hash) = Run(course, rows);
        long id = Interlocked.Increment(ref _race), now = LiveRooms.Now;
        long ends = now + delayMs + (long)Math.Ceiling(result.FinishTimes.Max().ToDouble() * 1000) + 5000;
        var start = new LiveRaceStart(id, OnlineJson.Write(setup), hash, now + delayMs, ends, [.. trainers], -1);
        foreach (var t in trainers)
        {
            int place = Place(result, t.Entry);
            var info = new LiveRaceInfo(id, kind, course, setup.Entries[t.Entry].Species, place, trainers.Count, place == 1, DateTimeOffset.UtcNow);
            LiveRuns[id * 1000 + t.Entry] = (t.Account, info, new LiveReplay(info, start.Setup, hash, start.Trainers, t.Entry));
        }
        return start;
    }

    public static IEnumerable<LiveRaceInfo> LiveOf(long account) =>
        LiveRuns.Values.Where(r => r.Account == account).Select(r => r.Info).OrderByDescending(r => r.Id);

    public static LiveReplay? LiveReplayOf(long account, long id) =>
        LiveRuns.Values.FirstOrDefault(r => r.Account == account && r.Info.Id == id).Replay;

    // ---- friend races ----

    public static FriendRaceReply RunFriend(Store store, Account me, HallEntry mine, FriendRaceRequest ask, Account owner, HallEntry theirs, FriendCodeInfo code)
    {
        var course = Pack.GetCourse(code.Course);
        var (setup, result, hash) = Run(code.Course, [(Row(mine, course, ask.Style, ask.Moves), me.Name), (Row(theirs, course, code.Style, code.Moves), owner.Name)]);
        long id = Interlocked.Increment(ref _race);
        string margin = FriendRaces.Margin(result, 0, 1);
        int p0 = Place(result, 0), p1 = Place(result, 1);
        var json = OnlineJson.Write(setup);
        var at = DateTimeOffset.UtcNow;
        var asker = new FriendRaceInfo(id, owner.Name, mine.Species, theirs.Species, p0, p1, margin, code.Course, false, at);
        var maker = new FriendRaceInfo(id, me.Name, theirs.Species, mine.Species, p1, p0, margin, code.Course, true, at);
        lock (FriendRuns)
        {
            FriendRuns.GetOrAdd(me.Id, _ => new()).Add((id, asker, new FriendRaceReply(asker, json, hash, 0)));
            FriendRuns.GetOrAdd(owner.Id, _ => new()).Add((id, maker, new FriendRaceReply(maker, json, hash, 1)));
            var (winner, racer) = p0 < p1 ? (me, mine) : (owner, theirs);
            Wins.GetOrAdd(winner.Id, _ => new()).Add(new FriendWin(id, racer.Seed, racer.Racer, racer.Species));
        }
        return new FriendRaceReply(asker, json, hash, 0);
    }

    public static FriendRaceInfo[] FriendsOf(long account)
    {
        lock (FriendRuns) return FriendRuns.TryGetValue(account, out var list) ? [.. list.Select(r => r.Info).OrderByDescending(r => r.Id)] : [];
    }

    public static FriendRaceReply? FriendReplay(long account, long id)
    {
        lock (FriendRuns) return FriendRuns.TryGetValue(account, out var list) ? list.FirstOrDefault(r => r.Id == id).Reply : null;
    }

    public static TrainerRecords Records(Store store, Account a)
    {
        FriendWin[] wins;
        lock (FriendRuns) wins = Wins.TryGetValue(a.Id, out var list) ? [.. list.TakeLast(TrainerRecords.MaxFriendWins)] : [];
        return new TrainerRecords(wins.Length, wins, Codes.PartnerLent(a.Id), Codes.CoachLent(a.Id));
    }

    // ---- team trials and the cup ----

    static readonly ConcurrentDictionary<long, (TeamSlot[] Team, TeamRaceInfo[] Last, DateTimeOffset? Night, int Points)> Teams = new();
    static readonly ConcurrentDictionary<long, TeamRaceReplay> TeamRuns = new();
    static string Week => ISOWeek.GetYear(DateTime.UtcNow) + "-W" + ISOWeek.GetWeekOfYear(DateTime.UtcNow).ToString("D2", CultureInfo.InvariantCulture);

    static Course TeamCourse(DistanceClass d)
    {
        var courses = TeamRacers.Courses(Rules.Content, Rules.Pack, d);
        return courses.Count > 0 ? TeamRacers.CourseOn(courses, DateTime.UtcNow.DayOfYear) : Offered[0];
    }

    public static TeamRacer[] TeamRacersOf(Store store, Account a) =>
        CollectionOf(store, a) is { } c
            ? [.. HallRacers.Racers(Rules.Pack, c).Select(h => new TeamRacer(h.Seed, h.Racer, h.Species, h.Grade, h.Score, h.StatTotal, CareerAction.StyleKey(h.Style), h.Shiny, ""))]
            : [];

    public static TeamTrialsNow TeamNow(Account a)
    {
        Teams.TryGetValue(a.Id, out var team);
        var courses = TeamRacers.Distances.Select(d => (d, c: TeamCourse(d)))
            .Select(x => new Online.TeamCourse(TeamRacers.Key(x.d), x.c.Key, x.c.Name, x.c.Length)).ToArray();
        var table = Teams.OrderByDescending(t => t.Value.Points)
            .Select((t, i) => new LeagueRow(i + 1, t.Key == a.Id ? a.Name : "Team " + t.Key, t.Value.Points, t.Value.Last?.Count(r => r.Placing == 1) ?? 0, 0, t.Key == a.Id)).ToArray();
        int? place = table.FirstOrDefault(r => r.You)?.Place;
        var now = DateTimeOffset.UtcNow;
        return new TeamTrialsNow(Week, 1, now.AddDays(7 - (int)now.DayOfWeek), now.Date.AddDays(1), courses, team.Team ?? [],
            Teams.Values.Sum(t => t.Team?.Length ?? 0), Teams.Count, place, team.Points, 0, table, team.Night, team.Last ?? []);
    }

    /// <summary>Takes a team and runs its race night at once, one race a slot.</summary>
    public static IResult SetTeam(Store store, Account a, TeamRequest ask)
    {
        if (ask.Slots is not { Length: > 0 } slots) return Reply.Error(400, ErrorCodes.TeamEmpty, "The team is empty.");
        if (slots.Length > TeamRacers.Distances.Length) return Reply.Error(400, ErrorCodes.TeamTooMany, "Too many racers.");
        var team = new List<TeamSlot>();
        var last = new List<TeamRaceInfo>();
        int points = 0;
        foreach (var slot in slots)
        {
            if (TeamRacers.Parse(slot.Distance) is not { } d) return Reply.Error(400, ErrorCodes.TeamDistance, "Unknown distance.");
            if (slots.Count(s => s.Distance == slot.Distance) > 1) return Reply.Error(400, ErrorCodes.TeamDistanceTwice, "A distance is picked twice.");
            if (slots.Count(s => s.Seed == slot.Seed && s.Start == slot.Start) > 1) return Reply.Error(400, ErrorCodes.TeamRacerTwice, "A racer is picked twice.");
            if (slot.Style is { } style && TeamRacers.ParseStyle(style) is null) return Reply.Error(400, ErrorCodes.StyleUnknown, "Unknown running style.");
            if (Racer(store, a, slot.Seed, slot.Start) is not { } h) return Reply.Error(400, ErrorCodes.TeamCareerUnknown, "That racer is not in your hall.");
            var course = TeamCourse(d);
            if (slot.Moves is { } moves && !FriendRaces.MovesFit(Pack, Pack.GetSpecies(h.Species), moves, FriendRaces.Rules))
                return Reply.Error(400, ErrorCodes.TeamMoves, "Those moves don't fit.");
            var (setup, result, hash) = Run(course.Key, [(Row(h, course, slot.Style, slot.Moves), a.Name)]);
            long id = Interlocked.Increment(ref _race);
            int placing = Place(result, 0), got = Math.Max(0, setup.Entries.Length + 1 - placing);
            points += got;
            TeamRuns[id] = new TeamRaceReplay(id, Week, 1, slot.Distance, course.Key, course.Name, OnlineJson.Write(setup), hash, 0, DateTimeOffset.UtcNow);
            last.Add(new TeamRaceInfo(id, slot.Distance, course.Key, course.Name, h.Species, placing, got));
            team.Add(new TeamSlot(slot.Distance, slot.Seed, slot.Start, h.Species, h.Grade, slot.Style ?? CareerAction.StyleKey(h.Style), slot.Moves, h.Shiny));
        }
        Teams[a.Id] = ([.. team], [.. last], DateTimeOffset.UtcNow, points);
        RunCup(store);
        return Reply.Json(TeamNow(a));
    }

    public static TeamRaceReplay? TeamRace(long id) => TeamRuns.TryGetValue(id, out var r) ? r : null;

    /// <summary>The last cup run, unmarked, with the account behind each entry and each place (0 for the field's own racers).</summary>
    static (CupResult Result, long[] Entries, long[] ByPlace)? _cup;
    static readonly object CupLock = new();

    /// <summary>Runs the cup as a night is run, at once: one field of each entered team's racer (the one set for the
    /// cup's distance, else its first) on the cup course.</summary>
    static void RunCup(Store store)
    {
        lock (CupLock)
        {
            var course = Pack.GetCourse(QuickCourse);
            var distance = TeamRacers.Key(course.DistanceClass);
            var entries = new List<long>();
            var rows = new List<(RaceEntry, string)>();
            foreach (var (id, team) in Teams)
                if (store.Accounts.TryGetValue(id, out var a) && team.Team is { Length: > 0 } slots
                    && (slots.FirstOrDefault(s => s.Distance == distance) ?? slots[0]) is var slot
                    && Racer(store, a, slot.Seed, slot.Start) is { } h)
                {
                    entries.Add(id);
                    rows.Add((Row(h, course, slot.Style, slot.Moves), a.Name));
                }
            var (setup, result, hash) = Run(course.Key, rows);
            long Owner(int entry) => entry < entries.Count ? entries[entry] : 0;
            var standings = result.Placings.Select((e, i) => new CupStanding(i + 1, setup.Entries[e].Trainer, setup.Entries[e].Species)).ToArray();
            _cup = (new CupResult(Week, course.Key, course.Name, OnlineJson.Write(setup), hash, -1, standings, DateTimeOffset.UtcNow),
                [.. Enumerable.Range(0, setup.Entries.Length).Select(Owner)], [.. result.Placings.Select(Owner)]);
        }
    }

    public static CupNow Cup(Account a)
    {
        var course = Pack.GetCourse(QuickCourse);
        CupResult? last = null;
        int? place = null;
        if (_cup is { } run)
        {
            // The asker's entry and place marked, when the asker raced in it.
            int yours = Array.IndexOf(run.Entries, a.Id);
            if (yours >= 0) place = Array.IndexOf(run.ByPlace, a.Id) + 1;
            last = run.Result with { Yours = yours, Standings = [.. run.Result.Standings.Select((s, i) => s with { You = run.ByPlace[i] == a.Id })] };
        }
        return new CupNow(Week, course.Key, course.Name, DateTimeOffset.UtcNow.Date.AddDays(1), Teams.Count, place,
            Teams.ContainsKey(a.Id), last!, TeamRacers.Key(course.DistanceClass));
    }
}
