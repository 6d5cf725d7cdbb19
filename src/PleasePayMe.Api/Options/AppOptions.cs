/*
 * Holds the settings bound from the App configuration section and derives from them the session
 * secret, the Yandex readiness check, the list of redirect URIs and the browser URL for Telegram
 * login.
 */
namespace PleasePayMe.Api.Options;

public sealed class AppOptions
{
    public const string SectionName = "App";

    public string BotToken { get; set; } = "";
    public string ApiToken { get; set; } = "";
    public string JwtSecret { get; set; } = "";
    public int JwtTtlSeconds { get; set; } = 86400;
    public int TelegramAuthMaxAgeSeconds { get; set; } = 300;
    public string CorsOrigins { get; set; } = "*";
    public string YandexClientId { get; set; } = "";
    public string YandexClientSecret { get; set; } = "";
    public string YandexRedirectUri { get; set; } = "";
    public string YandexRedirectUris { get; set; } = "";
    public string PublicWebOrigin { get; set; } = "";

    /// <summary>Yandex's OAuth host (authorize, token).</summary>
    public string YandexOAuthBaseUrl { get; set; } = "https://oauth.yandex.ru";

    /// <summary>Yandex's profile host (info).</summary>
    public string YandexLoginBaseUrl { get; set; } = "https://login.yandex.ru";

    /// <summary>
    /// Joins the three secrets with newlines and trims the ends, so changing any one of them
    /// changes the combined value.
    /// </summary>
    public string SessionSecret =>
        string.Join("\n", BotToken, ApiToken, JwtSecret).Trim();

    public bool IsYandexConfigured =>
        !string.IsNullOrWhiteSpace(YandexClientId)
        && !string.IsNullOrWhiteSpace(YandexClientSecret)
        && ResolvedYandexRedirectUris.Count > 0;

    public IReadOnlyList<string> ResolvedYandexRedirectUris
    {
        get
        {
            var raw = string.IsNullOrWhiteSpace(YandexRedirectUris) ? YandexRedirectUri : YandexRedirectUris;
            // YandexRedirectUris wins when it has content; either way the value is split on
            // commas, with entries trimmed and blanks dropped, so "a, b,," gives ["a", "b"].
            return raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public string TelegramYandexLoginUrl(string token)
    {
        // Trailing slashes are trimmed so the path joins with exactly one slash; the token is
        // URL-escaped, and an empty origin yields a relative path.
        var origin = PublicWebOrigin.TrimEnd('/');
        return string.IsNullOrWhiteSpace(origin)
            ? $"/Account/TelegramLogin?token={Uri.EscapeDataString(token)}"
            : $"{origin}/Account/TelegramLogin?token={Uri.EscapeDataString(token)}";
    }
}
