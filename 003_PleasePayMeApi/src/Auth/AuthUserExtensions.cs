/*
 * Reads the caller's numeric user id from token claims, preferring NameIdentifier over sub; when
 * neither claim exists it throws UnauthorizedAccessException.
 */
using System.Security.Claims;

namespace PleasePayMe.Api.Auth;

public static class AuthUserExtensions
{
    /// <summary>Reads numeric user id from JWT <c>sub</c> / <c>NameIdentifier</c>.</summary>
    public static long GetUserId(this ClaimsPrincipal user)
    {
        var raw = user.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)
            ?? user.FindFirstValue(System.IdentityModel.Tokens.Jwt.JwtRegisteredClaimNames.Sub)
            ?? throw new UnauthorizedAccessException("Missing user id in token.");

        // The parse uses the invariant culture. A non-numeric id throws FormatException instead of
        // UnauthorizedAccessException.
        return long.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
    }
}
