/*
 * Holds the JSON settings, server route paths and request/reply records the online client and
 * server exchange. OnlineJson uses web defaults, so names are camelCase and reads ignore case; it
 * also drops nulls on write and writes enums as camelCase strings. Routes builds relative paths,
 * some from a provider, kind, slot or numeric id. Read returns null for blank or malformed JSON
 * instead of throwing, so callers must check for null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Online;

/// <summary>The client's JSON settings.</summary>
public static class OnlineJson
{
    /// <summary>
    /// One shared instance; System.Text.Json makes options read-only after first use, so later
    /// changes to it throw.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// The class constraint lets null mean "nothing usable".
    /// </summary>
    public static T? Read<T>(string json) where T : class
    {
        // Returns null early because the deserializer throws on empty input.
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Only JsonException is caught, so other serializer errors still propagate; the literal
        // "null" also yields null.
        try { return JsonSerializer.Deserialize<T>(json, Options); }
        catch (JsonException) { return null; }
    }
}

/// <summary>Where each verb lives.</summary>
public static class Routes
{
    public const int Version = 1;

    public const string Status = "/status";
    public const string Guest = "/auth/guest";
    public const string LinkCode = "/auth/link-code";
    public const string Redeem = "/auth/redeem";
    public const string SignOut = "/auth/sign-out";
    public const string SignInStart = "/auth/oauth/start";
    public const string SignInPoll = "/auth/oauth/poll";
    /// <summary>
    /// The provider is inserted unescaped, so SignInCallback("google") gives
    /// "/auth/google/callback".
    /// </summary>
    public static string SignInCallback(string provider) => "/auth/" + provider + "/callback";

    public const string PasswordSignUp = "/auth/password/sign-up";
    public const string PasswordSignIn = "/auth/password/sign-in";
    public const string PasswordReset = "/auth/password/reset";
    public const string PasswordResetEmail = "/auth/password/reset-email";
    public const string MePassword = "/me/password";
    public const string MeRecoveryCode = "/me/password/recovery-code";
    public const string MeEmail = "/me/email";
    public const string MeEmailConfirm = "/me/email/confirm";

    public const string Me = "/me";
    public static string MeLogin(string provider) => "/me/logins/" + provider;
    public const string MeLogins = "/me/logins";
    public const string Saves = "/saves";
    public const string CareerSeed = "/careers/seed";
    /// <summary>
    /// Save("career", "1") gives "/saves/career/1".
    /// </summary>
    public static string Save(string kind, string slot) => $"{Saves}/{kind}/{slot}";

    public const string TeamTrials = "/team-trials";
    public const string TeamRacers = "/team-trials/racers";
    public const string Team = "/team-trials/team";
    public const string TeamRaces = "/team-trials/races";
    /// <summary>
    /// TeamRace(42) gives "/team-trials/races/42".
    /// </summary>
    public static string TeamRace(long id) => $"{TeamRaces}/{id}";
    public const string Cup = "/cup";

    public const string Reports = "/reports";

    public const string Collection = "/collection";

    public const string FriendRacers = "/friends/racers";
    public const string FriendCode = "/friends/code";
    public const string FriendCodes = "/friends/codes";
    public const string FriendRace = "/friends/race";
    public const string FriendRaces = "/friends/races";
    public static string FriendRaceById(long id) => $"{FriendRaces}/{id}";

    public const string PartnerCode = "/partners/code";
    public const string PartnerBorrow = "/partners/borrow";

    public const string CoachCode = "/coaches/code";
    public const string CoachBorrow = "/coaches/borrow";

    public const string Live = "/live";
    public const string LiveNow = "/live/now";
    public const string LiveRaces = "/live/races";
    public static string LiveRaceById(long id) => $"{LiveRaces}/{id}";

    public static readonly string[] OldTrials = { "/trials", "/trials/racers", "/trials/entry", "/trials/race" };
}

public static class Providers
{
    public const string Google = "google";
    public const string Discord = "discord";
    public const string Password = "password";
    public const string Email = "email";
    /// <summary>
    /// Holds only Google and Discord. Password and Email are not in it, so looping over All covers
    /// just those two.
    /// </summary>
    public static readonly string[] All = { Google, Discord };
}

/// <summary>
/// Optional fields default to null and, under WhenWritingNull, are omitted when written.
/// </summary>
public sealed record ServerStatus(
    string Name, int Api, string[] SignIn, DateTimeOffset Time,
    string? Latest = null, string? Download = null, string? Version = null, string? Server = null);

public sealed record GuestRequest(string Name);

/// <summary>
/// Pairs the account with the token returned on sign-in.
/// </summary>
public sealed record SignedIn(AccountInfo Account, string Token);

public sealed record AccountInfo(
    string TrainerId, string Name, DateTimeOffset Created, string[] Linked, string? Login = null,
    string? Email = null, bool NameLocked = false);

public sealed record RenameRequest(string Name);

public sealed record LinkCodeReply(string Code, DateTimeOffset Expires);

public sealed record RedeemRequest(string Code);
