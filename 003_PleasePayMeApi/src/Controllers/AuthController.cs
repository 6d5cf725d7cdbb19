/*
 * Issues access sessions through AuthenticateTelegramHandler and returns the token, its lifetime
 * and the chat and user ids as AuthSessionOut. The telegram action takes client init data and maps
 * each init-data exception to its own 400 or 401 error code. The internal action builds the
 * request from explicit chat and user ids, carries RequireApiToken, and has no local exception
 * handling.
 */
using System.Security.Claims;
using PleasePayMe.Api.Auth;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Api.Options;
using PleasePayMe.Application.UseCases.AuthenticateTelegram;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace PleasePayMe.Api.Controllers;

[ApiController]
[Route("api/auth")]
public sealed class AuthController : ControllerBase
{
    [HttpPost("telegram")]
    [AllowAnonymous]
    public ActionResult<AuthSessionOut> Telegram([FromBody] TelegramLoginIn body)
    {
        try
        {
            // The body's ChatId is passed as FallbackChatId, not as ChatId, so the two actions
            // share one request type but fill different members of it.
            var session = AuthenticateTelegramHandler.Handle(new AuthenticateTelegramRequest(
                InitData: body.InitData,
                FallbackChatId: body.ChatId,
                FirstName: body.FirstName));
            return Ok(new AuthSessionOut(
                AccessToken: session.AccessToken,
                ExpiresIn: session.ExpiresIn,
                Chat: new AuthChatInfo(session.Chat.Id),
                User: new AuthUserInfo(session.User.Id)));
        }
        catch (Domain.Errors.InitDataMissingException)
        {
            return BadRequest(new { error = "init_data_missing" });
        }
        catch (Domain.Errors.InitDataHashMismatchException)
        {
            // Hash mismatch and expiry answer 401, while missing, malformed or user-less init data
            // answers 400, which keeps rejected credentials apart from bad input.
            return Unauthorized(new { error = "init_data_hash_mismatch" });
        }
        catch (Domain.Errors.InitDataExpiredException)
        {
            return Unauthorized(new { error = "init_data_expired" });
        }
        catch (Domain.Errors.InitDataInvalidHashFormatException)
        {
            return BadRequest(new { error = "init_data_invalid_hash_format" });
        }
        catch (Domain.Errors.InitDataUserMissingException)
        {
            return BadRequest(new { error = "init_data_user_missing" });
        }
    }

    [HttpPost("internal")]
    [AllowAnonymous]
    [RequireApiToken]
    public ActionResult<AuthSessionOut> Internal([FromBody] InternalAuthIn body)
    {
        var session = AuthenticateTelegramHandler.Handle(new AuthenticateTelegramRequest(
            ChatId: body.ChatId,
            UserId: body.UserId,
            FallbackUserId: body.FallbackUserId,
            AdminName: body.AdminName));
        return Ok(new AuthSessionOut(
            AccessToken: session.AccessToken,
            ExpiresIn: session.ExpiresIn,
            Chat: new AuthChatInfo(session.Chat.Id),
            User: new AuthUserInfo(session.User.Id)));
    }
}
