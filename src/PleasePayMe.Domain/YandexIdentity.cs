namespace PleasePayMe.Domain;

/// <summary>
/// Yandex ids are moved into their own range of internal user ids, [2^50 + 1, 2^51), so they never
/// clash with Telegram ids and stay below 2^53 for JavaScript clients.
/// </summary>
public static class YandexIdentity
{
    private const long Offset = 1L << 50;

    public static long ToInternalUserId(long yandexId)
    {
        if (yandexId <= 0 || yandexId >= Offset)
            throw new DomainException("Некорректный идентификатор Яндекса");
        return Offset + yandexId;
    }

    public static bool IsYandexUserId(long userId) => userId > Offset && userId < 2 * Offset;
}
