/*
 * Keyed by TelegramUserId in AppDbContext, so a Telegram id has at most one link.
 */
namespace PleasePayMe.Domain.Entities;

public sealed class TelegramYandexLink
{
    public long TelegramUserId { get; set; }
    public long YandexUserId { get; set; }
    public DateTimeOffset LinkedAt { get; set; }
}
