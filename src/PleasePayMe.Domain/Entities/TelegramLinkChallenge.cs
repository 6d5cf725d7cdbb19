namespace PleasePayMe.Domain.Entities;

/// <summary>
/// A one-time token that lets a Telegram user link a Yandex account in the browser.
/// </summary>
public sealed class TelegramLinkChallenge
{
    public string Token { get; set; } = "";
    public long TelegramUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? ConsumedAt { get; set; }
}
