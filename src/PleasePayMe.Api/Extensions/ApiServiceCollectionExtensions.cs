using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using PleasePayMe.Api.Options;

namespace PleasePayMe.Api.Extensions;

public static class Cors
{
    public const string MiniAppPolicy = "MiniApp";
}

public static class ApiServiceCollectionExtensions
{
    /// <summary>
    /// Bearer authentication for the tokens JwtTokenService signs with App:JwtSecret (HMAC-SHA256,
    /// no issuer or audience). Claims keep the names they were written with, such as user_id.
    /// </summary>
    public static IServiceCollection AddPleasePayApi(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
        services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
            .Configure<IOptions<AppOptions>>((o, app) =>
            {
                o.MapInboundClaims = false;
                o.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(app.Value.JwtSecret)),
                };
            });
        return services;
    }
}
