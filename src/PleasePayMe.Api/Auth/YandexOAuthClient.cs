/*
 * Talks to Yandex OAuth: ExchangeCodeAsync trades an authorization code for an access token, and
 * GetProfileAsync uses that token to fetch the user's profile and map it to YandexProfile. Both
 * use the injected HttpClient and base URLs from AppOptions, and both read the JSON body without
 * checking the HTTP status, so errors surface through what the body contains.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using PleasePayMe.Api.Options;
using Microsoft.Extensions.Options;

namespace PleasePayMe.Api.Auth;

public interface IYandexOAuthClient
{
    Task<string> ExchangeCodeAsync(string code, string redirectUri, CancellationToken cancellationToken);
    Task<YandexProfile> GetProfileAsync(string accessToken, CancellationToken cancellationToken);
}

public sealed record YandexProfile(long YandexId, string? Login, string? FirstName, string? LastName, string? PhotoUrl);

public sealed class YandexOAuthClient(
    HttpClient httpClient,
    IOptions<AppOptions> options) : IYandexOAuthClient
{
    public async Task<string> ExchangeCodeAsync(string code, string redirectUri, CancellationToken cancellationToken)
    {
        var cfg = options.Value;
        // Both client settings must be non-blank before any request is sent.
        if (string.IsNullOrWhiteSpace(cfg.YandexClientId) || string.IsNullOrWhiteSpace(cfg.YandexClientSecret))
        {
            throw new InvalidOperationException("Yandex OAuth env is not configured.");
        }

        using var response = await httpClient.PostAsync(
            $"{cfg.YandexOAuthBaseUrl.TrimEnd('/')}/token",
            new FormUrlEncodedContent(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["client_id"] = cfg.YandexClientId,
                ["client_secret"] = cfg.YandexClientSecret,
                ["redirect_uri"] = redirectUri
            }),
            cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<YandexTokenResponse>(cancellationToken: cancellationToken)
                   ?? throw new InvalidOperationException("Yandex token endpoint returned empty response.");
        // A body without access_token is treated as an error, reported with error_description,
        // else error, else a fixed message.
        if (string.IsNullOrWhiteSpace(body.AccessToken))
        {
            throw new InvalidOperationException(body.ErrorDescription ?? body.Error ?? "Yandex OAuth token not found.");
        }

        return body.AccessToken;
    }

    public async Task<YandexProfile> GetProfileAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{options.Value.YandexLoginBaseUrl.TrimEnd('/')}/info?format=json");
        // The token goes in an Authorization header with the OAuth scheme; TryAddWithoutValidation
        // skips header format checks.
        request.Headers.TryAddWithoutValidation("Authorization", $"OAuth {accessToken}");
        using var response = await httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadFromJsonAsync<YandexProfileResponse>(cancellationToken: cancellationToken)
                   ?? throw new InvalidOperationException("Yandex profile endpoint returned empty response.");
        // A missing or non-numeric id yields 0 rather than an error.
        var yandexId = long.TryParse(body.Id, out var parsedId) ? parsedId : 0;
        // The photo URL is built only when the avatar is not marked empty and default_avatar_id is
        // non-blank; otherwise PhotoUrl is null.
        return new YandexProfile(
            yandexId,
            body.Login,
            body.FirstName,
            body.LastName,
            body.IsAvatarEmpty || string.IsNullOrWhiteSpace(body.DefaultAvatarId)
                ? null
                : $"https://avatars.yandex.net/get-yapic/{body.DefaultAvatarId}/islands-200");
    }

    /// <summary>
    /// Wire shapes for the token and profile JSON; JsonPropertyName maps their snake_case field
    /// names.
    /// </summary>
    private sealed class YandexTokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("error_description")]
        public string? ErrorDescription { get; set; }
    }

    private sealed class YandexProfileResponse
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("login")]
        public string? Login { get; set; }

        [JsonPropertyName("first_name")]
        public string? FirstName { get; set; }

        [JsonPropertyName("last_name")]
        public string? LastName { get; set; }
        [JsonPropertyName("display_name")]
        public string? DisplayName { get; set; }

        [JsonPropertyName("default_avatar_id")]
        public string? DefaultAvatarId { get; set; }

        [JsonPropertyName("is_avatar_empty")]
        public bool IsAvatarEmpty { get; set; }
    }
}
