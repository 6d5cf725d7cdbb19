/*
 * Builds a signed access token for one user. It reads the signing key and lifetime from
 * ReminderOptions, puts the id and names into claims, and signs them with HMAC-SHA256. The id goes
 * into both sub and NameIdentifier, so GetUserId finds it under either claim type.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using PleasePayMe.Application.Configuration;

namespace PleasePayMe.Api.Auth;

/// <summary>Creates HS256-signed JWT access tokens.</summary>
public sealed class JwtTokenService
{
    private readonly ReminderOptions _options;

    public JwtTokenService(Microsoft.Extensions.Options.IOptions<ReminderOptions> options) => _options = options.Value;

    public string CreateAccessToken(long userId, string firstName, string lastName, string? username)
    {
        var signing = _options.ApiSessionJwtSigningKey;
        var now = DateTimeOffset.UtcNow;
        // The configured lifetime is kept between 1 and 168 hours (one week). A value of 0 gives 1
        // hour, and 500 gives 168 hours.
        var expires = now.AddHours(Math.Clamp(_options.ApiSessionJwtHours, 1, 168));
        // A username claim is added only when the username is not blank, and it is trimmed first.
        // Null first and last names become empty strings instead of being left out.
        var descriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity([
                new Claim(System.IdentityModel.Tokens.Jwt.JwtRegisteredClaimNames.Sub, userId.ToString()),
                new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
                new Claim(ClaimTypes.GivenName, firstName ?? string.Empty),
                new Claim(ClaimTypes.Surname, lastName ?? string.Empty),
                ..string.IsNullOrWhiteSpace(username)
                    ? Array.Empty<Claim>()
                    : [new Claim(ClaimTypes.Name, username.Trim())],
            ]),
            Expires = expires.UtcDateTime,
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signing.Trim())),
                SecurityAlgorithms.HmacSha256Signature),
        };
        var handler = new JwtSecurityTokenHandler();

        // Returns the compact serialized token string.
        return handler.CreateEncodedJwt(descriptor);
    }
}
