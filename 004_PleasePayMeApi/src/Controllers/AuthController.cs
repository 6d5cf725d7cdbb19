using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PleasePayMe.Api.Auth;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Api.Options;
using PleasePayMe.Infrastructure.Yandex;

namespace PleasePayMe.Api.Controllers;

[ApiController]
[Route("api/auth")]
public sealed class AuthController : ControllerBase
{
    /// <summary>
    /// Kept only to answer old clients with 410 instead of 404.
    /// </summary>
    [HttpPost("telegram")]
    [AllowAnonymous]
    public IActionResult Telegram() =>
        StatusCode(StatusCodes.Status410Gone, new { detail = "Telegram initData sign-in was removed. Sign in with Yandex in the mini app." });

    [HttpGet("providers")]
    [AllowAnonymous]
    public ActionResult<AuthProvidersOut> Providers()
    {
        // A fresh scope is used because the login flow may be absent; GetService returns null
        // rather than throwing.
        using var scope = HttpContext.RequestServices.CreateScope();
        var tgFlow = scope.ServiceProvider.GetService<IYandexTelegramLoginFlow>();
        var yandexConfigured = tgFlow is not null;
        // Both flags reflect the same condition: Yandex login and Telegram linking share one
        // configuration.
        return Ok(new AuthProvidersOut(yandexConfigured, yandexConfigured));
    }

    [HttpPost("yandex")]
    [AllowAnonymous]
    public async Task<ActionResult<AuthSessionOut>> Yandex(
        [FromBody] YandexLoginIn body,
        [FromServices] IYandexOAuthClient yandex,
        CancellationToken cancellationToken)
    {
        using var scope = HttpContext.RequestServices.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<IUserResolver>();
        var jwtIssuer = scope.ServiceProvider.GetRequiredService<JwtIssuer>();

        // Identity comes only from the user info Yandex returns for the access token, not from the
        // request body.
        var yandexUser = await yandex.GetUserInfoAsync(body.AccessToken, cancellationToken);
        var display = JwtIssuer.BuildDisplayName(yandexUser.RealName, yandexUser.FirstName, yandexUser.LastName);

        var user = await users.ResolveByYandexIdAsync(yandexUser.Id, display, yandexUser.Email, yandexUser.Login);

        var token = jwtIssuer.EncodeSession(user.Id, "yandex");
        var out_ = new AuthSessionOut
        {
            Token = token,
            ExpiresIn = jwtIssuer.TtlSeconds,
            User = new AuthUserOut
            {
                Id = user.Id,
                Provider = "yandex",
                DisplayName = user.FullName ?? display ?? $"Пользователь {user.Id}",
                Login = user.Login,
            },
        };
        return Ok(out_);
    }

    [HttpPost("internal")]
    [AllowAnonymous]
    [RequireApiToken]
    public async Task<ActionResult<AuthSessionOut>> Internal(
        [FromBody] InternalAuthIn body,
        CancellationToken cancellationToken)
    {
        // Zero or negative ids are refused before any lookup.
        if (body.UserId <= 0)
            return BadRequest(new { detail = "user_id is required" });

        using var scope = HttpContext.RequestServices.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<IUserResolver>();
        var jwtIssuer = scope.ServiceProvider.GetRequiredService<JwtIssuer>();

        // Only users who already linked Telegram get a session here; unknown ids get 401.
        var existing = await users.FindExistingByTelegramIdAsync(body.UserId);
        if (existing is null)
        {
            return Unauthorized(new
            {
                detail = "Сначала привяжите Telegram в мини-аппе: вход через Яндекс → «Привязать Telegram».",
            });
        }

        // When the caller sends no auth date, the current Unix time in seconds is used.
        var authDate = body.AuthDate ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The session subject is the Telegram id from the body, not the resolved user record.
        var token = jwtIssuer.EncodeSession(body.UserId, "internal", authDate, body.UserName);
        return Ok(new AuthSessionOut
        {
            Token = token,
            ExpiresIn = jwtIssuer.TtlSeconds,
            User = new AuthUserOut
            {
                Id = body.UserId, Provider = "internal", DisplayName = body.UserName ?? $"id={body.UserId}",
            },
        });
    }

    [HttpPost("telegram-link/complete")]
    [Authorize]
    public async Task<ActionResult<TelegramLinkCompleteOut>> CompleteTelegramLink(
        [FromBody] TelegramLinkCompleteIn body,
        CancellationToken cancellationToken)
    {
        // Parameters are kept for binding only; this endpoint always ends in 503 or 410.
        _ = body;
        _ = cancellationToken;
        using var scope = HttpContext.RequestServices.CreateScope();
        var yandexTgFlow = scope.ServiceProvider.GetService<IYandexTelegramLoginFlow>();
        if (yandexTgFlow is null)
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { detail = "Yandex login is not configured" });
        return StatusCode(StatusCodes.Status410Gone, new { detail = "Use /Account/TelegramLogin — OAuth in the browser." });
    }
}
