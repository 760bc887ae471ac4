// Stand-in for the game server's storage: everything is held in memory for the life of the process.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using TorsaTec.Online;

namespace TorsaTec.Server;

public sealed class Account
{
    public required long Id { get; init; }
    public required string TrainerId { get; init; }
    public required string Name { get; set; }
    public DateTimeOffset Created { get; init; } = DateTimeOffset.UtcNow;
    public HashSet<ulong> Seeds { get; } = new();
    public AccountInfo Info => new(TrainerId, Name, Created, []);
}

public sealed class Store
{
    private long _next;
    public readonly object Lock = new();
    public readonly ConcurrentDictionary<long, Account> Accounts = new();
    public readonly ConcurrentDictionary<string, long> Tokens = new();
    public readonly ConcurrentDictionary<string, (long Account, DateTimeOffset Expires)> LinkCodes = new();
    /// <summary>Saves by account, then by "kind/slot".</summary>
    public readonly ConcurrentDictionary<long, ConcurrentDictionary<string, CloudSave>> Saves = new();

    public long NextId() => Interlocked.Increment(ref _next);

    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>A code of <paramref name="letters"/> from A–Z and 0–9 behind a prefix.</summary>
    public static string Code(string prefix, int letters) =>
        prefix + new string(Enumerable.Range(0, letters).Select(_ => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[RandomNumberGenerator.GetInt32(36)]).ToArray());

    public ulong Seed() => BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));

    public SignedIn SignIn(Account a)
    {
        var token = Token();
        Tokens[token] = a.Id;
        return new SignedIn(a.Info, token);
    }

    /// <summary>The account behind the request's bearer token, or null.</summary>
    public Account? Who(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
            && Tokens.TryGetValue(header[7..], out var id) && Accounts.TryGetValue(id, out var a) ? a : null;
    }

    public static string? TokenOf(HttpContext http) =>
        http.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : null;

    public ConcurrentDictionary<string, CloudSave> SavesOf(Account a) => Saves.GetOrAdd(a.Id, _ => new());
}

/// <summary>Replies in the client's JSON form (OnlineJson), errors as ErrorReply.</summary>
public static class Reply
{
    public static IResult Json(object value, int status = 200) => Results.Json(value, OnlineJson.Options, statusCode: status);

    public static IResult Error(int status, string code, string error) => Json(new ErrorReply(error, code), status);

    public static IResult SignedOut() => Error(401, ErrorCodes.SignedOut, "Not signed in.");

    public static IResult Bad() => Error(400, ErrorCodes.BadRequest, "The request could not be read.");

    /// <summary>The request's JSON body as T, or null when it is missing or malformed.</summary>
    public static async Task<T?> Body<T>(HttpContext http) where T : class
    {
        try { return await JsonSerializer.DeserializeAsync<T>(http.Request.Body, OnlineJson.Options); }
        catch (JsonException) { return null; }
    }
}
