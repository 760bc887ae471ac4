// Stand-in for the game server's codes and the races behind them: friend codes (issued, then
// raced), partner and coach codes (issued, then borrowed), team trials and the cup.
using System.Collections.Concurrent;
using TorsaTec.Career;
using TorsaTec.Online;

namespace TorsaTec.Server;

public static class Codes
{
    static readonly ConcurrentDictionary<string, (long Owner, FriendCodeInfo Info)> Friends = new();
    static readonly ConcurrentDictionary<string, (long Owner, PartnerCodeInfo Info)> Partners = new();
    static readonly ConcurrentDictionary<string, (long Owner, CoachCodeInfo Info)> Coaches = new();
    static long _loan;

    public static Dictionary<string, int> PartnerLent(long owner) =>
        Partners.Values.Where(p => p.Owner == owner && p.Info.Lent > 0).GroupBy(p => p.Info.Species).ToDictionary(g => g.Key, g => g.Sum(p => p.Info.Lent));

    public static Dictionary<string, int> CoachLent(long owner) =>
        Coaches.Values.Where(c => c.Owner == owner && c.Info.Lent > 0).ToDictionary(c => CoachCodes.Key(c.Info.Seed, c.Info.Racer), c => c.Info.Lent);

    static string Fresh<T>(ConcurrentDictionary<string, T> taken, string prefix)
    {
        string code;
        do code = Store.Code(prefix, 4); while (taken.ContainsKey(code));
        return code;
    }

    public static void Map(WebApplication app, Store store)
    {
        // ---- friends ----
        app.MapGet(Routes.FriendRacers, (HttpContext http) =>
            store.Who(http) is not { } a ? Reply.SignedOut()
            : Reply.Json(Races.CollectionOf(store, a) is { } c ? HallRacers.Racers(Races.Rules.Pack, c).Select(h => new FriendRacer(h.Seed, h.Racer, h.Species)).ToArray() : []));

        app.MapGet(Routes.FriendCodes, (HttpContext http) =>
            store.Who(http) is not { } a ? Reply.SignedOut()
            : Reply.Json(Friends.Values.Where(f => f.Owner == a.Id).Select(f => f.Info).OrderByDescending(f => f.Updated).ToArray()));

        app.MapPost(Routes.FriendCode, async (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            if (await Reply.Body<FriendCodeRequest>(http) is not { } ask) return Reply.Bad();
            if (Races.Racer(store, a, ask.Seed, ask.Start) is not { } h) return Reply.Error(400, ErrorCodes.FriendCareerUnknown, "That racer is not in your hall.");
            if (TeamRacers.ParseStyle(ask.Style ?? "") is null) return Reply.Error(400, ErrorCodes.StyleUnknown, "Unknown running style.");
            if (!Races.HasCourse(ask.Course)) return Reply.Error(400, ErrorCodes.FriendCourse, "That course is not raced.");
            if (!FriendRaces.MovesFit(Races.Pack, Races.Pack.GetSpecies(h.Species), ask.Moves, FriendRaces.Rules))
                return Reply.Error(400, ErrorCodes.FriendMoves, "Those moves don't fit.");
            lock (Friends)
            {
                // One code a racer: asking again updates the racer's code.
                var code = Friends.FirstOrDefault(f => f.Value.Owner == a.Id && f.Value.Info.Seed == ask.Seed && f.Value.Info.Start == ask.Start).Key
                    ?? Fresh(Friends, FriendCodes.Prefix);
                var info = new FriendCodeInfo(code, ask.Seed, ask.Start, h.Species, ask.Moves, ask.Style, ask.Course, DateTimeOffset.UtcNow);
                Friends[code] = (a.Id, info);
                return Reply.Json(info);
            }
        });

        app.MapPost(Routes.FriendRace, async (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            if (await Reply.Body<FriendRaceRequest>(http) is not { } ask) return Reply.Bad();
            if (FriendCodes.Clean(ask.Code) is not { } clean) return Reply.Error(400, ErrorCodes.FriendCodeForm, "That is not a friend code.");
            if (!Friends.TryGetValue(clean, out var code) || !store.Accounts.TryGetValue(code.Owner, out var owner))
                return Reply.Error(404, ErrorCodes.FriendCodeUnknown, "No such friend code.");
            if (owner.Id == a.Id) return Reply.Error(400, ErrorCodes.FriendCodeOwn, "That is your own code.");
            if (Races.Racer(store, owner, code.Info.Seed, code.Info.Start) is not { } theirs) return Reply.Error(409, ErrorCodes.FriendCodeStale, "The racer behind that code is gone.");
            if (Races.Racer(store, a, ask.Seed, ask.Start) is not { } mine) return Reply.Error(400, ErrorCodes.FriendCareerUnknown, "That racer is not in your hall.");
            if (TeamRacers.ParseStyle(ask.Style ?? "") is null) return Reply.Error(400, ErrorCodes.StyleUnknown, "Unknown running style.");
            if (!FriendRaces.MovesFit(Races.Pack, Races.Pack.GetSpecies(mine.Species), ask.Moves, FriendRaces.Rules))
                return Reply.Error(400, ErrorCodes.FriendMoves, "Those moves don't fit.");
            return Reply.Json(Races.RunFriend(store, a, mine, ask, owner, theirs, code.Info));
        });

        app.MapGet(Routes.FriendRaces, (HttpContext http) =>
            store.Who(http) is { } a ? Reply.Json(Races.FriendsOf(a.Id)) : Reply.SignedOut());

        app.MapGet(Routes.FriendRaces + "/{id:long}", (HttpContext http, long id) =>
            store.Who(http) is not { } a ? Reply.SignedOut()
            : Races.FriendReplay(a.Id, id) is { } race ? Reply.Json(race)
            : Reply.Error(404, ErrorCodes.NoSuchFriendRace, "There is no such friend race."));

        // ---- partners ----
        app.MapPost(Routes.PartnerCode, async (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            if (await Reply.Body<PartnerCodeRequest>(http) is not { } ask) return Reply.Bad();
            if (Races.CollectionOf(store, a) is not { } c) return Reply.Error(400, ErrorCodes.PartnerNoCollection, "No collection is saved.");
            if (c.Best(ask.Species) is not { } e) return Reply.Error(400, ErrorCodes.PartnerNotOwned, "That partner is not in your collection.");
            lock (Partners)
            {
                var old = Partners.FirstOrDefault(p => p.Value.Owner == a.Id && p.Value.Info.Species == e.Species);
                var code = old.Key ?? Fresh(Partners, PartnerCodes.Prefix);
                var info = new PartnerCodeInfo(code, e.Species, e.BondLevel, e.Stars, e.Nature, old.Value.Info?.Lent ?? 0);
                Partners[code] = (a.Id, info);
                return Reply.Json(info);
            }
        });

        app.MapPost(Routes.PartnerBorrow, async (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            var ask = await Reply.Body<PartnerBorrowRequest>(http);
            if (PartnerCodes.Clean(ask?.Code) is not { } clean) return Reply.Error(400, ErrorCodes.PartnerCodeForm, "That is not a partner code.");
            if (!Partners.TryGetValue(clean, out var code) || !store.Accounts.TryGetValue(code.Owner, out var owner))
                return Reply.Error(404, ErrorCodes.PartnerCodeUnknown, "No such partner code.");
            if (owner.Id == a.Id) return Reply.Error(400, ErrorCodes.PartnerCodeOwn, "That is your own code.");
            if (Races.CollectionOf(store, owner)?.Best(code.Info.Species) is not { } e) return Reply.Error(409, ErrorCodes.PartnerCodeStale, "That partner is gone.");
            lock (Partners) Partners[clean] = (code.Owner, code.Info with { Lent = code.Info.Lent + 1 });
            return Reply.Json(new PartnerLoanReply(Interlocked.Increment(ref _loan), clean, owner.Name, e.Species, e.BondLevel, e.Stars, e.Nature, e.Shiny));
        });

        // ---- coaches ----
        // Without coach rules (CoachRules.On false) no lessons can be taught or borrowed.
        static IResult CoachesOff() => Reply.Error(503, ErrorCodes.CoachesOff, "Coaches are off here.");
        app.MapPost(Routes.CoachCode, async (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            if (!Races.Rules.Content.Coaches.On) return CoachesOff();
            if (await Reply.Body<CoachCodeRequest>(http) is not { } ask) return Reply.Bad();
            if (Races.CollectionOf(store, a) is not { } c) return Reply.Error(400, ErrorCodes.CoachNoCollection, "No collection is saved.");
            if (c.Hall.FirstOrDefault(h => h.Seed == ask.Seed && h.Racer == ask.Racer) is not { } h) return Reply.Error(400, ErrorCodes.CoachNotOwned, "That racer is not in your hall.");
            if (!Enum.TryParse<Stat>(ask.Stat, true, out var stat) || ask.Aptitude is { } key && Apts.Parse(key) is null)
                return Reply.Error(400, ErrorCodes.CoachLessonsBad, "Those lessons can't be taught.");
            var lessons = CoachLoans.Picked(Races.Rules.Content, Races.Rules.Pack, h, stat, Apts.Parse(ask.Aptitude), ask.Favourite);
            if (lessons is not { Valid: true }) return Reply.Error(400, ErrorCodes.CoachLessonsBad, "Those lessons can't be taught.");
            var card = CoachLoans.Wire(CoachLoans.Lent(Races.Rules.Content, Races.Rules.Pack, h, lessons));
            lock (Coaches)
            {
                var old = Coaches.FirstOrDefault(x => x.Value.Owner == a.Id && x.Value.Info.Seed == ask.Seed && x.Value.Info.Racer == ask.Racer);
                var code = old.Key ?? Fresh(Coaches, CoachCodes.Prefix);
                var info = new CoachCodeInfo(code, ask.Seed, ask.Racer, card, old.Value.Info?.Lent ?? 0);
                Coaches[code] = (a.Id, info);
                return Reply.Json(info);
            }
        });

        app.MapPost(Routes.CoachBorrow, async (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            if (!Races.Rules.Content.Coaches.On) return CoachesOff();
            var ask = await Reply.Body<CoachBorrowRequest>(http);
            if (CoachCodes.Clean(ask?.Code) is not { } clean) return Reply.Error(400, ErrorCodes.CoachCodeForm, "That is not a coach code.");
            if (!Coaches.TryGetValue(clean, out var code) || !store.Accounts.TryGetValue(code.Owner, out var owner))
                return Reply.Error(404, ErrorCodes.CoachCodeUnknown, "No such coach code.");
            if (owner.Id == a.Id) return Reply.Error(400, ErrorCodes.CoachCodeOwn, "That is your own code.");
            lock (Coaches) Coaches[clean] = (code.Owner, code.Info with { Lent = code.Info.Lent + 1 });
            return Reply.Json(new CoachLoanReply(Interlocked.Increment(ref _loan), clean, owner.Name, code.Info.Card));
        });

        // ---- team trials and the cup ----
        app.MapGet(Routes.TeamTrials, (HttpContext http) => store.Who(http) is { } a ? Reply.Json(Races.TeamNow(a)) : Reply.SignedOut());
        app.MapGet(Routes.TeamRacers, (HttpContext http) => store.Who(http) is { } a ? Reply.Json(Races.TeamRacersOf(store, a)) : Reply.SignedOut());
        app.MapPut(Routes.Team, async (HttpContext http) =>
            store.Who(http) is not { } a ? Reply.SignedOut()
            : await Reply.Body<TeamRequest>(http) is { } ask ? Races.SetTeam(store, a, ask) : Reply.Bad());
        app.MapGet(Routes.TeamRaces + "/{id:long}", (HttpContext http, long id) =>
            store.Who(http) is null ? Reply.SignedOut()
            : Races.TeamRace(id) is { } race ? Reply.Json(race) : Reply.Error(404, ErrorCodes.NoSuchRace, "There is no such race."));
        app.MapGet(Routes.Cup, (HttpContext http) => store.Who(http) is { } a ? Reply.Json(Races.Cup(a)) : Reply.SignedOut());
    }
}
