/*
 * Links a Telegram user id to a Yandex user id through a challenge token that CompleteAsync
 * receives.
 */
namespace PleasePayMe.Application.Abstractions;

public interface ITelegramLinkService
{
    Task<long?> FindYandexUserIdAsync(long telegramUserId, CancellationToken ct);

    Task<string> CreateOrReuseChallengeTokenAsync(long telegramUserId, CancellationToken ct);

    Task CompleteAsync(string token, long yandexUserId, CancellationToken ct);
}
