using System.Linq;
using System.Text.Json.Serialization;

namespace TorsaTec.Online;

/// <summary>
/// Shared by quick match, room creation and pick changes.
/// </summary>
public sealed record LivePick(ulong Seed, string Start, string[] Moves, string Style);

/// <summary>
/// Deserialize as LiveIn so "t" selects the record; serializing a derived type as its own static
/// type omits "t". Under .NET 8, "t" must come first in the object, and an unregistered tag fails
/// deserialization.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(LiveHello), "hello")]
[JsonDerivedType(typeof(LivePing), "ping")]
[JsonDerivedType(typeof(LiveQuick), "quick")]
[JsonDerivedType(typeof(LiveMake), "make")]
[JsonDerivedType(typeof(LiveJoin), "join")]
[JsonDerivedType(typeof(LiveSetPick), "pick")]
[JsonDerivedType(typeof(LiveReady), "ready")]
[JsonDerivedType(typeof(LiveSetCourse), "course")]
[JsonDerivedType(typeof(LiveStart), "start")]
[JsonDerivedType(typeof(LiveRemove), "remove")]
[JsonDerivedType(typeof(LiveCheer), "cheer")]
[JsonDerivedType(typeof(LiveLeave), "leave")]
public abstract record LiveIn;

public sealed record LiveHello(string Token, string Rules) : LiveIn;

public sealed record LivePing(long Sent) : LiveIn;

public sealed record LiveQuick(LivePick Pick) : LiveIn;

public sealed record LiveMake(string Course, LivePick Pick) : LiveIn;

public sealed record LiveJoin(string Code, bool Watch) : LiveIn;

public sealed record LiveSetPick(LivePick Pick) : LiveIn;

public sealed record LiveReady(bool Ready) : LiveIn;

public sealed record LiveSetCourse(string Course) : LiveIn;

/// <summary>
/// Carries no fields, so its JSON is only the "t" tag.
/// </summary>
public sealed record LiveStart : LiveIn;

public sealed record LiveRemove(long Account) : LiveIn;

public sealed record LiveCheer(string Cheer) : LiveIn;

/// <summary>
/// Carries no fields, like LiveStart; after it there is no room to rejoin.
/// </summary>
public sealed record LiveLeave : LiveIn;

/// <summary>
/// What the server sends down the line; read as LiveOut so "t" selects the record.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(LiveWelcome), "welcome")]
[JsonDerivedType(typeof(LivePong), "pong")]
[JsonDerivedType(typeof(LiveRoom), "room")]
[JsonDerivedType(typeof(LiveRaceStart), "race-start")]
[JsonDerivedType(typeof(LiveCheered), "cheered")]
[JsonDerivedType(typeof(LiveRefused), "refused")]
[JsonDerivedType(typeof(LiveClosed), "closed")]
public abstract record LiveOut;

/// <summary>The hello answered: who the line is signed in as, and the server's clock in ms.</summary>
public sealed record LiveWelcome(long Account, string Name, long ServerTime) : LiveOut;

/// <summary>A ping sent back with the server's clock (ms) at the moment it was read.</summary>
public sealed record LivePong(long Sent, long ServerTime) : LiveOut;

/// <summary>
/// The room you sit in: Kind is "quick" or "room", Code only for a private room, Phase "lobby"
/// until its race; GateCloses is the server's ms when the quick gate shuts, 0 when no gate runs.
/// </summary>
public sealed record LiveRoom(string Kind, string? Code, string Course, long Host, string Phase, long GateCloses,
    LiveSeat[] Seats, int Watching, bool Watch) : LiveOut;

/// <summary>A seat; Species and Style are null while its trainer is still picking.</summary>
public sealed record LiveSeat(long Account, string Name, string? Species, string? Style, bool Ready);

/// <summary>A trainer in a race and the entry (index in the setup's field) that is theirs.</summary>
public sealed record LiveTrainer(int Entry, long Account, string Name);

/// <summary>
/// A race is on: its setup as JSON, the hash of the server's run (x16), when it starts and ends on
/// the server's clock (ms), the trainers, and your entry (-1 when you watch).
/// </summary>
public sealed record LiveRaceStart(long Race, string Setup, string Hash, long StartsAt, long EndsAt,
    LiveTrainer[] Trainers, int Yours) : LiveOut;

/// <summary>Somebody in the room cheered; Entry is -1 for a watcher.</summary>
public sealed record LiveCheered(long Account, string Name, int Entry, string Cheer) : LiveOut;

public sealed record LiveRefused(ErrorReply Why) : LiveOut;

/// <summary>The server closed the line; Why.Code says whether asking again can help.</summary>
public sealed record LiveClosed(ErrorReply Why) : LiveOut;

/// <summary>The /live/now probe: how many race now, the quick course and its gate, and your tally.</summary>
public sealed record LiveNow(int Racing, string Course, long GateCloses, int InGate, int Races, int Wins);

/// <summary>One of your last live races; Place 0 or less means you watched it.</summary>
public sealed record LiveRaceInfo(long Id, string Kind, string Course, string Species, int Place, int Trainers, bool Won,
    System.DateTimeOffset When);

/// <summary>A past race to watch again, as its start carried it.</summary>
public sealed record LiveReplay(LiveRaceInfo Race, string Setup, string Hash, LiveTrainer[] Trainers, int Yours);

public static class Live
{
    /// <summary>The cheers a room passes on, in the order of their keys 1 to 5.</summary>
    public static readonly string[] Cheers = { "go", "wow", "close", "gg", "nooo" };

    public const int CodeDigits = 5;

    /// <summary>A typed room code as the code it means (its digits), or null.</summary>
    public static string? CleanCode(string? typed)
    {
        if (typed == null) return null;
        string digits = new(typed.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        return digits.Length == CodeDigits && digits.All(c => c >= '0' && c <= '9') ? digits : null;
    }
}
