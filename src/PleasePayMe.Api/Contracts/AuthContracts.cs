/*
 * Request and response records for sign-in. Inbound records cover a Telegram login, a Yandex code
 * exchange, InternalAuthIn and completing a Telegram link, each bounded by DataAnnotations
 * attributes. Outbound records return a bearer session with its user, link results and Yandex
 * provider settings.
 */
using System.ComponentModel.DataAnnotations;

namespace PleasePayMe.Api.Contracts;

public sealed record AuthUserOut(
    long UserId,
    string? FirstName,
    string? LastName,
    string? Username,
    string? PhotoUrl);

/// <summary>
/// TokenType defaults to "Bearer", so a session can be built from just the token and the user.
/// </summary>
public sealed record AuthSessionOut(
    string AccessToken,
    AuthUserOut User,
    string TokenType = "Bearer");

/// <summary>
/// Id and AuthDate must be at least 1, FirstName must be 1–256 characters and Hash exactly 64
/// characters; the other fields may be null.
/// </summary>
public sealed record TelegramLoginIn(
    [Range(1, long.MaxValue)] long Id,
    [StringLength(256, MinimumLength = 1)] string FirstName,
    string? LastName,
    string? Username,
    string? PhotoUrl,
    [Range(1, long.MaxValue)] long AuthDate,
    [Length(64, 64)] string Hash);

public sealed record InternalAuthIn(
    [Range(1, long.MaxValue)] long UserId,
    [StringLength(256, MinimumLength = 1)] string FirstName,
    string? LastName,
    string? Username);

/// <summary>
/// Both values must be non-empty; Code allows up to 8192 characters and RedirectUri up to 2048.
/// </summary>
public sealed record YandexLoginIn(
    [StringLength(8192, MinimumLength = 1)] string Code,
    [StringLength(2048, MinimumLength = 1)] string RedirectUri);

public sealed record TelegramLinkCompleteIn(
    [StringLength(256, MinimumLength = 1)] string Token);

public sealed record TelegramLinkCompleteOut(bool Linked);

public sealed record TelegramLinkRequiredOut(
    string Detail,
    string Code,
    string LoginUrl);

public sealed record YandexProviderOut(
    bool Enabled,
    string? ClientId,
    string? RedirectUri);

public sealed record AuthProvidersOut(YandexProviderOut Yandex);
