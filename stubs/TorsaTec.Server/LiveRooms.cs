// Stand-in for the game server's live line (WebSocket <server>/live) and the live routes beside
// it: hello -> welcome, ping -> pong, and the room messages answered with room, race-start,
// cheered, refused and closed, as the game's LiveLine reads them. Races are run with the Sim part.
using System.Net.WebSockets;
using System.Text;
using TorsaTec.Online;

namespace TorsaTec.Server;

public sealed class LiveSeatState
{
    public required long Account;
    public required string Name;
    public LivePick? Pick;
    public string? Species;
    public bool Ready;
}

public sealed class Room
{
    public required string Kind;
    public string? Code;
    public required string Course;
    public long Host;
    public string Phase = "lobby";
    public long GateCloses;
    public readonly List<LiveSeatState> Seats = new();
    public readonly HashSet<long> Watchers = new();
    public LiveRaceStart? Race;
}

public static class LiveRooms
{
    const int FullRoom = 12;
    const long GateMs = 30_000, StartDelayMs = 5_000;
    static readonly Dictionary<long, LivePeer> Peers = new();
    static readonly List<Room> Rooms = new();
    static readonly object Gate = new();

    public sealed class LivePeer(WebSocket socket, Account account)
    {
        public readonly WebSocket Socket = socket;
        public readonly Account Account = account;
        public Room? Room;
        private readonly SemaphoreSlim _send = new(1, 1);

        public async Task Send(LiveOut message)
        {
            var bytes = Encoding.UTF8.GetBytes(OnlineJson.Write<LiveOut>(message));
            await _send.WaitAsync();
            try { if (Socket.State == WebSocketState.Open) await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, default); }
            catch (WebSocketException) { }
            finally { _send.Release(); }
        }
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static void Map(WebApplication app, Store store)
    {
        app.Map(Routes.Live, async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            await Serve(store, socket);
            return Results.Empty;
        });

        app.MapGet(Routes.LiveNow, (HttpContext http) =>
        {
            if (store.Who(http) is not { } a) return Reply.SignedOut();
            lock (Gate)
            {
                var quick = Rooms.FirstOrDefault(r => r.Kind == "quick" && r.Phase == "lobby");
                int racing = Rooms.Where(r => r.Race != null && Now < r.Race.EndsAt).Sum(r => r.Race!.Trainers.Length);
                var mine = Races.LiveOf(a.Id);
                return Reply.Json(new LiveNow(racing, quick?.Course ?? Races.QuickCourse, quick?.GateCloses ?? 0, quick?.Seats.Count ?? 0,
                    mine.Count(r => r.Place > 0), mine.Count(r => r.Won)));
            }
        });

        app.MapGet(Routes.LiveRaces, (HttpContext http) =>
            store.Who(http) is { } a ? Reply.Json(Races.LiveOf(a.Id).ToArray()) : Reply.SignedOut());

        app.MapGet(Routes.LiveRaces + "/{id:long}", (HttpContext http, long id) =>
            store.Who(http) is not { } a ? Reply.SignedOut()
            : Races.LiveReplayOf(a.Id, id) is { } replay ? Reply.Json(replay)
            : Reply.Error(404, ErrorCodes.NoSuchLiveRace, "There is no such live race."));

        _ = Task.Run(async () =>
        {
            // The quick gate: once it closes, its room races.
            while (!app.Lifetime.ApplicationStopping.IsCancellationRequested)
            {
                await Task.Delay(500);
                List<Room> due;
                lock (Gate) due = Rooms.Where(r => r.Kind == "quick" && r.Phase == "lobby" && r.GateCloses > 0 && Now >= r.GateCloses).ToList();
                foreach (var room in due) await StartRace(store, room);
            }
        });
    }

    static async Task Serve(Store store, WebSocket socket)
    {
        LivePeer? peer = null;
        var buffer = new byte[64 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var text = new MemoryStream();
                WebSocketReceiveResult got;
                do
                {
                    got = await socket.ReceiveAsync(buffer, default);
                    if (got.MessageType == WebSocketMessageType.Close) return;
                    text.Write(buffer, 0, got.Count);
                } while (!got.EndOfMessage);
                var message = OnlineJson.Read<LiveIn>(Encoding.UTF8.GetString(text.ToArray()));
                if (peer == null)
                {
                    peer = await Hello(store, socket, message);
                    if (peer == null) return;
                    continue;
                }
                if (message == null) { await peer.Send(new LiveRefused(new ErrorReply("Unreadable message.", ErrorCodes.BadRequest))); continue; }
                await Handle(store, peer, message);
            }
        }
        catch (WebSocketException) { }
        finally
        {
            if (peer != null)
            {
                Room? left;
                lock (Gate)
                {
                    if (Peers.TryGetValue(peer.Account.Id, out var p) && p == peer) Peers.Remove(peer.Account.Id);
                    left = Leave(peer);
                }
                if (left != null) await Broadcast(left);
            }
        }
    }

    static async Task<LivePeer?> Hello(Store store, WebSocket socket, LiveIn? message)
    {
        async Task<LivePeer?> Close(string code, string why)
        {
            var bytes = Encoding.UTF8.GetBytes(OnlineJson.Write<LiveOut>(new LiveClosed(new ErrorReply(why, code))));
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, default);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, code, default);
            return null;
        }
        if (message is not LiveHello hello) return await Close(ErrorCodes.BadRequest, "The line opens with a hello.");
        if (!store.Tokens.TryGetValue(hello.Token ?? "", out var id) || !store.Accounts.TryGetValue(id, out var account))
            return await Close(ErrorCodes.SignedOut, "Not signed in.");
        if (hello.Rules != Races.RulesId) return await Close(ErrorCodes.LiveUpdate, "This game's rules are out of date.");
        var peer = new LivePeer(socket, account);
        LivePeer? old;
        lock (Gate) { Peers.TryGetValue(id, out old); Peers[id] = peer; }
        if (old != null)
        {
            await old.Send(new LiveClosed(new ErrorReply("Signed in on the line elsewhere.", ErrorCodes.LiveElsewhere)));
            Room? left;
            lock (Gate) left = Leave(old);
            if (left != null) await Broadcast(left);
        }
        await peer.Send(new LiveWelcome(account.Id, account.Name, Now));
        return peer;
    }

    static Task Refuse(LivePeer peer, string code, string why) => peer.Send(new LiveRefused(new ErrorReply(why, code)));

    static async Task Handle(Store store, LivePeer peer, LiveIn message)
    {
        Room? changed = null, left = null;
        string? refused = null;
        switch (message)
        {
            case LivePing ping:
                await peer.Send(new LivePong(ping.Sent, Now));
                return;
            case LiveQuick quick:
                if (Races.SpeciesOf(store, peer.Account, quick.Pick) is not { } qs) { refused = ErrorCodes.LiveNoRacers; break; }
                lock (Gate)
                {
                    left = Leave(peer);
                    var room = Rooms.FirstOrDefault(r => r.Kind == "quick" && r.Phase == "lobby" && r.Seats.Count < FullRoom);
                    if (room == null) Rooms.Add(room = new Room { Kind = "quick", Course = Races.QuickCourse });
                    if (room.GateCloses == 0) room.GateCloses = Now + GateMs;
                    room.Seats.Add(new LiveSeatState { Account = peer.Account.Id, Name = peer.Account.Name, Pick = quick.Pick, Species = qs, Ready = true });
                    peer.Room = changed = room;
                }
                break;
            case LiveMake make:
                string? ms = make.Pick == null ? null : Races.SpeciesOf(store, peer.Account, make.Pick);
                if (make.Pick != null && ms == null) { refused = ErrorCodes.LiveNoRacers; break; }
                if (!Races.HasCourse(make.Course)) { refused = ErrorCodes.BadRequest; break; }
                lock (Gate)
                {
                    left = Leave(peer);
                    string code;
                    do code = Random.Shared.Next(10000, 100000).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    while (Rooms.Any(r => r.Code == code));
                    var room = new Room { Kind = "room", Code = code, Course = make.Course, Host = peer.Account.Id };
                    if (make.Pick != null) room.Seats.Add(new LiveSeatState { Account = peer.Account.Id, Name = peer.Account.Name, Pick = make.Pick, Species = ms });
                    else room.Watchers.Add(peer.Account.Id);
                    Rooms.Add(room);
                    peer.Room = changed = room;
                }
                break;
            case LiveJoin join:
                lock (Gate)
                {
                    var room = Live.CleanCode(join.Code) is { } code ? Rooms.FirstOrDefault(r => r.Code == code) : null;
                    if (Live.CleanCode(join.Code) == null) refused = ErrorCodes.LiveCodeForm;
                    else if (room == null) refused = ErrorCodes.LiveRoomUnknown;
                    else
                    {
                        if (peer.Room != room) left = Leave(peer);
                        room.Watchers.Add(peer.Account.Id);
                        peer.Room = changed = room;
                    }
                }
                break;
            case LiveSetPick set:
                string? ps = set.Pick == null ? null : Races.SpeciesOf(store, peer.Account, set.Pick);
                if (set.Pick != null && ps == null) { refused = ErrorCodes.LiveNoRacers; break; }
                lock (Gate)
                {
                    if (peer.Room is not { } room) { refused = ErrorCodes.LiveNoRoom; break; }
                    if (room.Race != null) { refused = ErrorCodes.LiveRacing; break; }
                    var seat = room.Seats.FirstOrDefault(s => s.Account == peer.Account.Id);
                    if (set.Pick == null)
                    {
                        if (seat != null) room.Seats.Remove(seat);
                        room.Watchers.Add(peer.Account.Id);
                    }
                    else if (seat != null) { seat.Pick = set.Pick; seat.Species = ps; seat.Ready = false; }
                    else if (room.Seats.Count >= FullRoom) { refused = ErrorCodes.LiveRoomFull; break; }
                    else
                    {
                        room.Watchers.Remove(peer.Account.Id);
                        room.Seats.Add(new LiveSeatState { Account = peer.Account.Id, Name = peer.Account.Name, Pick = set.Pick, Species = ps, Ready = room.Kind == "quick" });
                    }
                    changed = room;
                }
                break;
            case LiveReady ready:
                lock (Gate)
                {
                    var seat = peer.Room?.Seats.FirstOrDefault(s => s.Account == peer.Account.Id);
                    if (seat == null) { refused = ErrorCodes.LiveNoRoom; break; }
                    seat.Ready = ready.Ready;
                    changed = peer.Room;
                }
                break;
            case LiveSetCourse course:
                lock (Gate)
                {
                    if (peer.Room is not { } room) { refused = ErrorCodes.LiveNoRoom; break; }
                    if (room.Host != peer.Account.Id) { refused = ErrorCodes.LiveNotHost; break; }
                    if (!Races.HasCourse(course.Course)) { refused = ErrorCodes.BadRequest; break; }
                    room.Course = course.Course;
                    changed = room;
                }
                break;
            case LiveStart:
                Room? starting = null;
                lock (Gate)
                {
                    if (peer.Room is not { } room) refused = ErrorCodes.LiveNoRoom;
                    else if (room.Host != peer.Account.Id) refused = ErrorCodes.LiveNotHost;
                    else if (room.Race != null) refused = ErrorCodes.LiveRacing;
                    else if (room.Seats.Count == 0) refused = ErrorCodes.LiveNoRacers;
                    else if (room.Seats.Any(s => s.Account != room.Host && !s.Ready)) refused = ErrorCodes.LiveNotReady;
                    else starting = room;
                }
                if (starting != null) { await StartRace(store, starting); return; }
                break;
            case LiveRemove remove:
                LivePeer? gone = null;
                lock (Gate)
                {
                    if (peer.Room is not { } room) { refused = ErrorCodes.LiveNoRoom; break; }
                    if (room.Host != peer.Account.Id) { refused = ErrorCodes.LiveNotHost; break; }
                    if (Peers.TryGetValue(remove.Account, out var other) && other.Room == room && other != peer)
                    {
                        Leave(other);
                        gone = other;
                    }
                    changed = room;
                }
                if (gone != null) await Refuse(gone, ErrorCodes.LiveRemoved, "The host took you out of the room.");
                break;
            case LiveCheer cheer:
                Room? at;
                lock (Gate) at = peer.Room;
                if (at?.Race is not { } race || !Live.Cheers.Contains(cheer.Cheer)) return;
                var entry = race.Trainers.FirstOrDefault(t => t.Account == peer.Account.Id)?.Entry ?? -1;
                foreach (var p in InRoom(at)) await p.Send(new LiveCheered(peer.Account.Id, peer.Account.Name, entry, cheer.Cheer));
                return;
            case LiveLeave:
                lock (Gate) left = Leave(peer);
                break;
        }
        if (refused != null) await Refuse(peer, refused, refused);
        if (left != null && left != changed) await Broadcast(left);
        if (changed != null) await Broadcast(changed);
    }

    /// <summary>Takes the peer out of its room (under Gate); gives the room when others are still in it.</summary>
    static Room? Leave(LivePeer peer)
    {
        if (peer.Room is not { } room) return null;
        peer.Room = null;
        room.Seats.RemoveAll(s => s.Account == peer.Account.Id);
        room.Watchers.Remove(peer.Account.Id);
        if (room.Host == peer.Account.Id) room.Host = room.Seats.FirstOrDefault()?.Account ?? room.Watchers.FirstOrDefault();
        if (room.Seats.Count == 0 && room.Watchers.Count == 0) { Rooms.Remove(room); return null; }
        if (room.Kind == "quick" && room.Seats.Count == 0) room.GateCloses = 0;
        return room;
    }

    static List<LivePeer> InRoom(Room room)
    {
        lock (Gate) return Peers.Values.Where(p => p.Room == room).ToList();
    }

    static async Task Broadcast(Room room)
    {
        foreach (var p in InRoom(room))
        {
            LiveRoom view;
            lock (Gate)
                view = new LiveRoom(room.Kind, room.Code, room.Course, room.Host, room.Phase, room.GateCloses,
                    [.. room.Seats.Select(s => new LiveSeat(s.Account, s.Name, s.Species, s.Pick?.Style, s.Ready))],
                    room.Watchers.Count, room.Watchers.Contains(p.Account.Id));
            await p.Send(view);
        }
    }

    static async Task StartRace(Store store, Room room)
    {
        List<LiveSeatState> seats;
        lock (Gate)
        {
            if (room.Phase != "lobby") return;
            room.Phase = "racing";
            seats = [.. room.Seats];
        }
        var start = Races.RunLive(store, room.Kind, room.Course, seats, StartDelayMs);
        lock (Gate)
        {
            room.Race = start;
            if (room.Kind == "quick") Rooms.Remove(room);
        }
        foreach (var p in InRoom(room))
            await p.Send(start with { Yours = start.Trainers.FirstOrDefault(t => t.Account == p.Account.Id)?.Entry ?? -1 });
        // A private room is open again for the next race once this one is over.
        _ = Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, start.EndsAt - Now))).ContinueWith(_ =>
        {
            lock (Gate) { room.Race = null; room.Phase = "lobby"; foreach (var s in room.Seats) s.Ready = false; }
            return Broadcast(room);
        });
    }
}
