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
