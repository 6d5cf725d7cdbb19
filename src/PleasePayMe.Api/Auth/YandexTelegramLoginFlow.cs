using Microsoft.Extensions.Options;
using PleasePayMe.Api.Options;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Domain;

namespace PleasePayMe.Api.Auth;

/// <summary>
/// The browser round trip of /Account/TelegramLogin: to Yandex's authorize page and back with a
/// code, which links the Telegram user behind the state token to the Yandex account.
/// </summary>
public interface IYandexTelegramLoginFlow
{
    string BuildAuthorizeUrl(string redirectUri, string? state);

    Task CompleteAsync(string code, string state, string redirectUri, CancellationToken ct);
}

public sealed class YandexTelegramLoginFlow(
    IYandexOAuthClient yandex,
    ITelegramLinkService links,
    IOptions<AppOptions> options) : IYandexTelegramLoginFlow
{
    public string BuildAuthorizeUrl(string redirectUri, string? state)
    {
        var cfg = options.Value;
        var url = $"{cfg.YandexOAuthBaseUrl.TrimEnd('/')}/authorize?response_type=code"
                  + $"&client_id={Uri.EscapeDataString(cfg.YandexClientId)}"
                  + $"&redirect_uri={Uri.EscapeDataString(redirectUri)}";
        return state is null ? url : $"{url}&state={Uri.EscapeDataString(state)}";
    }

    public async Task CompleteAsync(string code, string state, string redirectUri, CancellationToken ct)
    {
        var accessToken = await yandex.ExchangeCodeAsync(code, redirectUri, ct);
        var profile = await yandex.GetProfileAsync(accessToken, ct);
        await links.CompleteAsync(state, YandexIdentity.ToInternalUserId(profile.YandexId), ct);
    }
}
