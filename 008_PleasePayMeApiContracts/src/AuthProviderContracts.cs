/*
 * Immutable records for a link-required reply with a login URL, and for Yandex provider settings
 * wrapped per provider.
 */
namespace PleasePayMe.Api.Contracts;

public sealed record TelegramLinkRequiredOut(string Detail, string Code, string LoginUrl);

public sealed record YandexProviderOut(bool Enabled, string? ClientId, string? RedirectUri);

public sealed record AuthProvidersOut(YandexProviderOut Yandex);
