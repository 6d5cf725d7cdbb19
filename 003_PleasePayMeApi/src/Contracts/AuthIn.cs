namespace PleasePayMe.Api.Contracts;

/// <summary>Полный пользователь в ответе тестового входа.</summary>
public sealed record AuthUserOut(
    long UserId,
    string FirstName,
    string? LastName,
    string? Username,
    string? PhotoUrl);

/// <summary>Ответ успешного входа.</summary>
public sealed record AuthSessionOut(
    string AccessToken,
    AuthUserOut User,
    string TokenType);

/// <summary>Данные для входа через Telegram Login Widget.</summary>
public sealed record TelegramLoginIn(
    long Id,
    string FirstName,
    string? LastName,
    string? Username,
    string? PhotoUrl,
    long AuthDate,
    string Hash);

/// <summary>Тестовый вход без проверки Telegram.</summary>
public sealed record InternalAuthIn(
    long UserId,
    string FirstName,
    string? LastName,
    string? Username);
