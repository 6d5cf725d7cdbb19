/*
 * Links a Telegram user to a Yandex user id, either by finding an existing link or through a
 * challenge token that CompleteAsync accepts.
 */
namespace PleasePayMe.Application.Abstractions;

public interface ITelegramLinkService
{
    Task<long?> FindYandexUserIdAsync(long telegramUserId, CancellationToken ct);

    Task<string> CreateOrReuseChallengeTokenAsync(long telegramUserId, CancellationToken ct);

    Task CompleteAsync(string token, long yandexUserId, CancellationToken ct);
}
