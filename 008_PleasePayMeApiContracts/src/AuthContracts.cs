namespace PleasePayMe.Api.Contracts;

public sealed record AuthUserOut(
    long UserId,
    string FirstName,
    string LastName,
    string? Username,
    string? PhotoUrl);

/// <summary>
/// TokenType defaults to "bearer", so a caller that leaves it out still gets the scheme clients put
/// before AccessToken in the Authorization header.
/// </summary>
public sealed record AuthSessionOut(
    string AccessToken,
    AuthUserOut User,
    string TokenType = "bearer");

/// <summary>Данные после подписи Telegram Login Widget (<c>hash</c>).</summary>
public sealed record TelegramLoginIn(
    long Id,
    string FirstName,
    string LastName,
    string? Username,
    string? PhotoUrl,
    long AuthDate,
    string Hash);

/// <summary>
/// Unlike TelegramLoginIn, this carries no AuthDate or Hash to verify.
/// </summary>
public sealed record InternalAuthIn(
    long UserId,
    string FirstName,
    string LastName,
    string? Username);

/// <summary>Код из редиректа Yandex OAuth (<c>?code=&amp;state=</c>), тот же <paramref name="RedirectUri"/>, что при обмене.</summary>
public sealed record YandexLoginIn(string Code, string RedirectUri);

/// <summary>
/// Token is sent on its own, so the account to link has to be found from the token alone.
/// </summary>
public sealed record TelegramLinkCompleteIn(string Token);

public sealed record TelegramLinkCompleteOut(bool Linked);
