/*
 * Issues API sessions in two ways. A Yandex OAuth code is exchanged for a profile and a JWT, and a
 * token-guarded internal call turns a Telegram user id into a JWT for the Yandex account it is
 * linked to. Providers tells clients whether the Yandex flow is available, and the old Telegram
 * endpoints answer 410 Gone.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PleasePayMe.Api.Auth;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Api.Options;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Domain;
using Microsoft.Extensions.Options;

namespace PleasePayMe.Api.Controllers;

[ApiController]
[Route("api/auth")]
public sealed class AuthController : ControllerBase
{
    /// <summary>
    /// Answers every call with 410 and a message pointing to Yandex sign-in; no request body is
    /// read.
    /// </summary>
    [HttpPost("telegram")]
    [AllowAnonymous]
    public IActionResult Telegram() =>
        StatusCode(StatusCodes.Status410Gone, new { detail = "Telegram initData sign-in was removed. Sign in with Yandex in the mini app." });

    [HttpGet("providers")]
    [AllowAnonymous]
    public ActionResult<AuthProvidersOut> Providers()
    {
        // IYandexTelegramLoginFlow is registered only when the startup options pass
        // IsYandexConfigured, so resolving it optionally from a fresh scope serves as the
        // configuration check.
        using var scope = HttpContext.RequestServices.CreateScope();
        var tgFlow = scope.ServiceProvider.GetService<IYandexTelegramLoginFlow>();
        var yandexConfigured = tgFlow is not null;
        // Yandex login and Telegram linking share one configuration; client id and redirect URI
        // are given only when it is complete.
        var opts = scope.ServiceProvider.GetRequiredService<IOptions<AppOptions>>().Value;
        // The first resolved redirect URI is offered; the startup check that registers the flow
        // requires at least one.
        return Ok(new AuthProvidersOut(new YandexProviderOut(
            yandexConfigured,
            yandexConfigured ? opts.YandexClientId : null,
            yandexConfigured ? opts.ResolvedYandexRedirectUris[0] : null)));
    }

    [HttpPost("yandex")]
    [AllowAnonymous]
    public async Task<ActionResult<AuthSessionOut>> Yandex(
        [FromBody] YandexLoginIn body,
        [FromServices] IYandexOAuthClient yandex,
        CancellationToken cancellationToken)
    {
        using var scope = HttpContext.RequestServices.CreateScope();
        var jwtIssuer = scope.ServiceProvider.GetRequiredService<JwtTokenService>();

        YandexProfile yandexUser;
        try
        {
            // Any InvalidOperationException from the code exchange or the profile fetch becomes
            // 401 with its message; other exception types are not caught here.
            var accessToken = await yandex.ExchangeCodeAsync(body.Code, body.RedirectUri, cancellationToken);
            yandexUser = await yandex.GetProfileAsync(accessToken, cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            // A code Yandex does not accept is the caller's failed sign-in, not a server fault.
            return Unauthorized(new { detail = ex.Message });
        }

        // The Yandex id is mapped into the internal user id space, and that value is the subject
        // put in the token and returned to the client.
        var userId = YandexIdentity.ToInternalUserId(yandexUser.YandexId);

        var token = jwtIssuer.CreateAccessToken(userId, yandexUser.FirstName, yandexUser.LastName, yandexUser.Login);
        return Ok(new AuthSessionOut(
            token,
            new AuthUserOut(userId, yandexUser.FirstName, yandexUser.LastName, yandexUser.Login, yandexUser.PhotoUrl)));
    }

    [HttpPost("internal")]
    [AllowAnonymous]
    [RequireApiToken]
    public async Task<ActionResult<AuthSessionOut>> Internal(
        [FromBody] InternalAuthIn body,
        CancellationToken cancellationToken)
    {
        // Zero or negative ids are rejected before any lookup or link challenge is made.
        if (body.UserId <= 0)
            return BadRequest(new { detail = "user_id is required" });

        using var scope = HttpContext.RequestServices.CreateScope();
        var links = scope.ServiceProvider.GetRequiredService<ITelegramLinkService>();
        var jwtIssuer = scope.ServiceProvider.GetRequiredService<JwtTokenService>();

        // Only users who already linked Telegram get a session here; unknown ids get 401 with the
        // link that signs them in with Yandex.
        var existing = await links.FindYandexUserIdAsync(body.UserId, cancellationToken);
        if (existing is null)
        {
            var opts = scope.ServiceProvider.GetRequiredService<IOptions<AppOptions>>().Value;
            // The challenge token is created or reused for this Telegram id and put into a login
            // URL, which is relative when PublicWebOrigin is empty.
            return Unauthorized(new TelegramLinkRequiredOut(
                "Сначала привяжите Telegram в мини-аппе: вход через Яндекс → «Привязать Telegram».",
                "telegram_link_required",
                opts.TelegramYandexLoginUrl(await links.CreateOrReuseChallengeTokenAsync(body.UserId, cancellationToken))));
        }

        // The session subject is the linked Yandex user, so the bot and the web share one account's
        // data.
        var token = jwtIssuer.CreateAccessToken(existing.Value, body.FirstName, body.LastName, body.Username);
        return Ok(new AuthSessionOut(
            token,
            new AuthUserOut(existing.Value, body.FirstName, body.LastName, body.Username, null)));
    }

    [HttpPost("telegram-link/complete")]
    [Authorize]
    public async Task<ActionResult<TelegramLinkCompleteOut>> CompleteTelegramLink(
        [FromBody] TelegramLinkCompleteIn body,
        CancellationToken cancellationToken)
    {
        // Body and token are discarded; the endpoint answers 503 when the Yandex flow is not
        // registered and 410 otherwise, pointing to the browser OAuth page.
        _ = body;
        _ = cancellationToken;
        using var scope = HttpContext.RequestServices.CreateScope();
        var yandexTgFlow = scope.ServiceProvider.GetService<IYandexTelegramLoginFlow>();
        if (yandexTgFlow is null)
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { detail = "Yandex login is not configured" });
        return StatusCode(StatusCodes.Status410Gone, new { detail = "Use /Account/TelegramLogin — OAuth in the browser." });
    }
}
