namespace TorsaTec.Online;

/// <summary>One racer out of a borrowed code: the seed a real person trained, and
/// what they made of it.</summary>
public sealed record FriendRacer(ulong Seed, string Start, string Species);

/// <summary>The parts a friend's code is made of.</summary>
public sealed record FriendCodeRequest(
    ulong Seed,
    string Start,
    string[] Moves,
    string Style,
    string Course);
