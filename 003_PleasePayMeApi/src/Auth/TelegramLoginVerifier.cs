/*
 * Checks a Telegram login payload. It rebuilds the sorted key=value data-check string, computes
 * its HMAC-SHA256 with a key derived from the bot token, and compares the result with the supplied
 * hash. It can then reject a stale auth_date. On success it returns the same payload unchanged;
 * any failure throws TelegramAuthException.
 */
using System.Security.Cryptography;
using System.Text;
using PleasePayMe.Application.Configuration;

namespace PleasePayMe.Api.Auth;

/// <summary>
/// Verifies Telegram Login Widget parameters (<see href="https://core.telegram.org/widgets/login#checking-authorization"/>).
/// </summary>
public static class TelegramLoginVerifier
{
    public static IReadOnlyDictionary<string, object> Verify(
        IReadOnlyDictionary<string, object> payload,
        string botToken,
        int maxAgeSeconds)
    {
        // A blank token throws before the payload is looked at.
        if (string.IsNullOrWhiteSpace(botToken))
        {
            throw new TelegramAuthException("Telegram bot username (AppSettings:TelegramBotUsername) is not configured.");
        }

        // The hash must be a string of 32 or 64 characters; anything else is rejected before any
        // hashing.
        if (!payload.TryGetValue("hash", out var hashObj) || hashObj is not string receivedHashHex
            || receivedHashHex!.Length is not 32 and not 64)
        {
            throw new TelegramAuthException("Telegram authorization payload did not include a valid signature.");
        }

        // Every field except hash is sorted by key in ordinal order.
        var pairs = payload
            .Where(kvp => !string.Equals(kvp.Key, "hash", StringComparison.OrdinalIgnoreCase))
            .OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
            .ToList();

        var stringBuilder = new StringBuilder();
        // For example, {id=42, auth_date=1700000000} becomes "auth_date=1700000000\nid=42". A null
        // value is written as an empty string.
        foreach (var kvp in pairs)
        {
            stringBuilder.Append(kvp.Key);
            stringBuilder.Append('=');
            stringBuilder.Append(kvp.Value?.ToString() ?? string.Empty);
            stringBuilder.Append('\n');
        }

        var dataCheck = stringBuilder.ToString().TrimEnd('\n');
        // The HMAC key is the SHA-256 digest of the trimmed bot token, not the token itself.
        var secret = SHA256.HashData(Encoding.UTF8.GetBytes(botToken.Trim()));
        var computed = Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(dataCheck)));

        // Convert.ToHexString produces uppercase hex, so the comparison ignores case to accept
        // lowercase hashes.
        const StringComparison cmp = StringComparison.OrdinalIgnoreCase;
        if (!computed.Equals(receivedHashHex, cmp))
        {
            throw new TelegramAuthException("Telegram signature check failed.");
        }

        // The age check runs only when auth_date is present and parses as an integer. If it is
        // missing or not numeric, the check is skipped.
        if (payload.TryGetValue("auth_date", out var authDateObj)
            && authDateObj != null
            && long.TryParse(authDateObj.ToString(), out var authDateUnix))
        {
            var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(authDateUnix);
            // With maxAgeSeconds of 86400, an auth_date two days old gives an age of 172800
            // seconds and throws.
            if (age > TimeSpan.FromSeconds(maxAgeSeconds))
            {
                throw new TelegramAuthException("Telegram authorization expired.");
            }
        }

        return payload;
    }
}
