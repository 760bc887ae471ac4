/*
 * Immutable record shapes for sign-in exchanges: a provider flow whose SignInStarted carries the
 * Poll string that SignInPollRequest takes, plus password sign-up, sign-in and reset payloads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Online;

public sealed record SignInStartRequest(string Provider, string? Name = null, string? Language = null);

public sealed record SignInStarted(string Url, string Poll);

public sealed record SignInPollRequest(string Poll);

public sealed record SignInDone(AccountInfo Account, string Token, bool Switched);

public sealed record PasswordSignUpRequest(string Login, string Password, string? Name = null);

/// <summary>
/// Token defaults to null, so it can be built without one.
/// </summary>
public sealed record PasswordMade(AccountInfo Account, string RecoveryCode, string? Token = null);

public sealed record PasswordSignInRequest(string Login, string Password);

/// <summary>
/// EmailCode is the only optional member and defaults to null.
/// </summary>
public sealed record PasswordResetRequest(
    string Login,
    string RecoveryCode,
    string Password,
    string? EmailCode = null);

public sealed record PasswordResetEmailRequest(string Login, string? Language = null);
