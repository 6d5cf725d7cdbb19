/*
 * Links a Telegram user id to a Yandex user id through short-lived one-time tokens. The Telegram
 * side calls CreateOrReuseChallengeTokenAsync to get a token. After Yandex sign-in, CompleteAsync
 * redeems that token in a transaction. It enforces a one-to-one link, moves the Telegram user's
 * data to the Yandex id and marks the token consumed. FindYandexUserIdAsync reads the resulting
 * link.
 */
using Microsoft.EntityFrameworkCore;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Domain;
using PleasePayMe.Domain.Entities;
using PleasePayMe.Infrastructure.Data;
using System.Security.Cryptography;

namespace PleasePayMe.Infrastructure.Services;

public sealed partial class TelegramLinkService(AppDbContext db) : ITelegramLinkService
{
    /// <summary>
    /// Used both when a token is created and when an unexpired one is reused.
    /// </summary>
    private static readonly TimeSpan ChallengeTtl = TimeSpan.FromMinutes(30);

    public async Task<long?> FindYandexUserIdAsync(long telegramUserId, CancellationToken ct)
    {
        // Casting to long? makes a missing link return null instead of 0.
        return await db.TelegramYandexLinks.AsNoTracking()
            .Where(x => x.TelegramUserId == telegramUserId)
            .Select(x => (long?)x.YandexUserId)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<string> CreateOrReuseChallengeTokenAsync(long telegramUserId, CancellationToken ct)
    {
        if (telegramUserId <= 0 || YandexIdentity.IsYandexUserId(telegramUserId))
            throw new DomainException("user_id must be a Telegram id");

        var now = DateTimeOffset.UtcNow;
        // Picks the latest-expiring token that is neither consumed nor expired.
        var existing = await db.TelegramLinkChallenges
            .Where(x => x.TelegramUserId == telegramUserId && x.ConsumedAt == null && x.ExpiresAt > now)
            .OrderByDescending(x => x.ExpiresAt)
            .FirstOrDefaultAsync(ct);

        if (existing is not null)
        {
            // Reuse keeps the same token but pushes its expiry to 30 minutes from now.
            existing.ExpiresAt = now.Add(ChallengeTtl);
            await db.SaveChangesAsync(ct);
            return existing.Token;
        }

        var challenge = new TelegramLinkChallenge
        {
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            TelegramUserId = telegramUserId,
            CreatedAt = now,
            ExpiresAt = now.Add(ChallengeTtl),
        };

        db.TelegramLinkChallenges.Add(challenge);
        await db.SaveChangesAsync(ct);
        return challenge.Token;
    }

    public async Task CompleteAsync(string token, long yandexUserId, CancellationToken ct)
    {
        if (!YandexIdentity.IsYandexUserId(yandexUserId))
            throw new DomainException("Войдите через Яндекс, чтобы привязать Telegram");

        // A null token becomes empty and fails the length check. Lowercasing lets uppercase hex
        // match the stored token.
        var normalized = (token ?? "").Trim().ToLowerInvariant();
        if (normalized.Length != 64)
            throw new DomainException("Ссылка для входа недействительна. Откройте новую из Telegram-бота.");

        // Any exception skips the commit, so the data move, the link insert and the token
        // consumption are either all saved or none are.
        var tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            var challenge = await db.TelegramLinkChallenges
                .FirstOrDefaultAsync(x => x.Token == normalized, ct);

            if (challenge is null)
                throw new DomainException("Ссылка для входа недействительна. Откройте новую из Telegram-бота.");

            var now = DateTimeOffset.UtcNow;
            // Redeeming a consumed token again is accepted only for the Yandex user it already
            // linked. This is checked before expiry, so a late repeat by that user still succeeds.
            if (challenge.ConsumedAt is not null)
            {
                var already = await db.TelegramYandexLinks.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.TelegramUserId == challenge.TelegramUserId, ct);
                if (already?.YandexUserId == yandexUserId)
                {
                    await tx.CommitAsync(ct);
                    return;
                }

                throw new DomainException("Ссылка уже использована. Откройте новую из Telegram-бота.");
            }

            if (challenge.ExpiresAt <= now)
                throw new DomainException("Ссылка для входа устарела. Откройте новую из Telegram-бота.");

            var telegramId = challenge.TelegramUserId;
            var existingLink = await db.TelegramYandexLinks
                .FirstOrDefaultAsync(x => x.TelegramUserId == telegramId, ct);

            // The link already exists for this same account, so the token is only marked consumed
            // and no data is moved.
            if (existingLink is not null)
            {
                if (existingLink.YandexUserId != yandexUserId)
                    throw new DomainException("Этот Telegram уже привязан к другому Яндекс-аккаунту");

                challenge.ConsumedAt = now;
                await db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                return;
            }

            // Each Yandex account may be linked to at most one Telegram id.
            var yandexTaken = await db.TelegramYandexLinks
                .AnyAsync(x => x.YandexUserId == yandexUserId, ct);
            if (yandexTaken)
                throw new DomainException("Этот Яндекс уже привязан к другому Telegram");

            // The data move, the new link and ConsumedAt are all written by the single
            // SaveChangesAsync below.
            await ReassignTelegramDataAsync(telegramId, yandexUserId, ct);

            db.TelegramYandexLinks.Add(new TelegramYandexLink
            {
                TelegramUserId = telegramId,
                YandexUserId = yandexUserId,
                LinkedAt = now,
            });

            challenge.ConsumedAt = now;
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }
}
