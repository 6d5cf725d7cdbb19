/*
 * Checks a Telegram login payload by recomputing its HMAC signature from the bot token, then
 * rejects stale logins and returns a plain copy of the fields. Values may arrive as JsonElement
 * from deserialized JSON or as ordinary CLR objects, so each step converts both forms to text or
 * primitives. Every rejection throws InvalidOperationException with a reason.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PleasePayMe.Api.Auth;

/// <summary>Проверка Telegram Login Widget payload.</summary>
public static class TelegramLoginVerifier
{
    public static IReadOnlyDictionary<string, object?> Verify(
        IReadOnlyDictionary<string, object?>? payload,
        string? botToken,
        int maxAgeSeconds)
    {
        if (payload is null || payload.Count == 0)
        {
            throw new InvalidOperationException("Telegram login payload is empty.");
        }

        if (string.IsNullOrEmpty(botToken))
        {
            throw new InvalidOperationException("TELEGRAM_BOT_TOKEN is not configured.");
        }

        payload.TryGetValue("hash", out var hashRaw);
        // The hash must be a string; a numeric or missing hash is rejected before any other work.
        var hashValue = hashRaw switch
        {
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } hashEl => hashEl.GetString(),
            _ => null
        };
        if (hashValue is null)
        {
            throw new InvalidOperationException("Telegram login payload has no hash.");
        }

        var pairs = new List<(string Key, string Value)>();
        foreach (var (key, raw) in payload)
        {
            if (key == "hash")
            {
                continue;
            }

            // Each field becomes the text it is signed as: numbers keep their raw JSON text,
            // booleans become lowercase, null becomes empty, and objects or arrays yield null so
            // they are left out of the signed string.
            string? value = raw switch
            {
                JsonElement el => el.ValueKind switch
                {
                    JsonValueKind.Object or JsonValueKind.Array => null,
                    JsonValueKind.String => el.GetString() ?? string.Empty,
                    JsonValueKind.Number => el.ToString(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => ""
                },
                null => "",
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => raw.ToString() ?? string.Empty
            };

            if (value is null)
            {
                continue;
            }

            pairs.Add((key, value));
        }

        // Keys are sorted ordinally and joined with newlines, e.g. {id:5, auth_date:100} gives
        // "auth_date=100\nid=5"; the HMAC key is the SHA-256 of the bot token's UTF-8 bytes.
        pairs.Sort((a, b) => StringComparer.Ordinal.Compare(a.Key, b.Key));
        var dataCheckString = string.Join("\n", pairs.Select(p => $"{p.Key}={p.Value}"));
        var secretKey = SHA256.HashData(Encoding.UTF8.GetBytes(botToken));
        var expectedHex = Convert.ToHexString(HMACSHA256.HashData(secretKey, Encoding.UTF8.GetBytes(dataCheckString))).ToLowerInvariant();

        // The expected digest is lowercase hex, so an uppercase hash fails; FixedTimeEquals also
        // returns false when the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expectedHex), Encoding.UTF8.GetBytes(hashValue)))
        {
            throw new InvalidOperationException("Telegram login hash mismatch.");
        }

        // The age check runs only after the hash matches, and is skipped when auth_date is absent
        // or not an integer, whether sent as a number or as a string.
        if (payload.TryGetValue("auth_date", out var authRaw))
        {
            long? authDate = authRaw switch
            {
                JsonElement { ValueKind: JsonValueKind.Number } authEl when authEl.TryGetInt64(out var n) => n,
                JsonElement { ValueKind: JsonValueKind.String } authText when long.TryParse(authText.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) => t,
                string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) => t,
                long l => l,
                int i => i,
                _ => null
            };
            if (authDate is not null)
            {
                // With now 1000, auth_date 900 and maxAgeSeconds 60 the age is 100 and the login
                // is expired; a future auth_date gives a negative age and passes.
                var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - authDate.Value;
                if (age > maxAgeSeconds)
                {
                    throw new InvalidOperationException("Telegram login data is expired.");
                }
            }
        }

        // The returned copy keeps every field, including hash and any object or array fields;
        // JsonElement strings and booleans are unwrapped, numbers are read as long, and other
        // kinds become their JSON text.
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (key, raw) in payload)
        {
            if (raw is not JsonElement el)
            {
                dict[key] = raw;
                continue;
            }

            dict[key] = el.ValueKind switch
            {
                JsonValueKind.String => el.GetString(),
                JsonValueKind.Number => el.GetInt64(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => el.ToString()
            };
        }
        return dict;
    }
}
