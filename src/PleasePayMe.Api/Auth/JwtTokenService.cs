/*
 * Builds HMAC-SHA256 signed JWT access tokens from the configured secret and lifetime, carrying
 * the user_id claim that GetUserId later reads back.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using PleasePayMe.Api.Options;

namespace PleasePayMe.Api.Auth;

public sealed class JwtTokenService(IOptions<AppOptions> options)
{
    public string CreateAccessToken(long userId, string? firstName, string? lastName, string? username)
    {
        var opts = options.Value;
        var creds = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(opts.JwtSecret)),
            SecurityAlgorithms.HmacSha256);

        // user_id is always present; the name parts and username are added only when non-blank,
        // and the first name goes under the standard Name claim type.
        var claims = new List<Claim>
        {
            new("user_id", userId.ToString())
        };
        if (!string.IsNullOrWhiteSpace(firstName)) claims.Add(new Claim(ClaimTypes.Name, firstName));
        if (!string.IsNullOrWhiteSpace(lastName)) claims.Add(new Claim("last_name", lastName));
        if (!string.IsNullOrWhiteSpace(username)) claims.Add(new Claim("username", username));

        // No issuer or audience is set; the token expires JwtTtlSeconds after creation, so 3600
        // gives one hour.
        var token = new JwtSecurityToken(
            issuer: null,
            audience: null,
            claims: claims,
            expires: DateTime.UtcNow.AddSeconds(opts.JwtTtlSeconds),
            signingCredentials: creds);
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
