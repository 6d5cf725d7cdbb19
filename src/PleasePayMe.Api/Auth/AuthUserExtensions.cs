/*
 * Reads the user_id claim as a long; a missing claim throws InvalidOperationException.
 */
using System.Security.Claims;

namespace PleasePayMe.Api.Auth;

public static class AuthUserExtensions
{
    public static long GetUserId(this ClaimsPrincipal user) =>
        long.Parse(user.FindFirst("user_id")?.Value ?? throw new InvalidOperationException("Missing user_id claim."));
}
