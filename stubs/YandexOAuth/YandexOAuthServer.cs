// Stand-in for Yandex's OAuth server (oauth.yandex.ru: /authorize, /token) and profile server
// (login.yandex.ru: /info), which can't be reached here. Not Yandex's code: it answers only what
// PleasePayMe calls, for local runs and tests. Start it with
//   dotnet run --project stubs/YandexOAuth -- --urls http://127.0.0.1:5055 --ClientId <id> --ClientSecret <secret>
// and point App:YandexOAuthBaseUrl and App:YandexLoginBaseUrl at it.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace YandexOAuth;

public static class YandexOAuthServer
{
    private sealed record Grant(string RedirectUri, Profile Profile);

    private sealed record Profile(string Login, string FirstName, string LastName);

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>
    /// The stand-in's web app; ClientId and ClientSecret come from its configuration (arguments).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var clientId = builder.Configuration["ClientId"] ?? "";
        var clientSecret = builder.Configuration["ClientSecret"] ?? "";
        var app = builder.Build();

        var codes = new ConcurrentDictionary<string, Grant>();
        var tokens = new ConcurrentDictionary<string, Profile>();

        // The person signing in picks a login; without one the page asks for it.
        app.MapGet("/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            string? redirectUri = q["redirect_uri"];
            if (q["response_type"] != "code" || q["client_id"] != clientId || string.IsNullOrEmpty(redirectUri))
                return Results.BadRequest("unknown client_id, response_type or redirect_uri");

            string? login = q["login"];
            if (string.IsNullOrWhiteSpace(login))
            {
                var hidden = string.Concat(new[] { "response_type", "client_id", "redirect_uri", "state" }
                    .Where(k => q.ContainsKey(k))
                    .Select(k => $"<input type=\"hidden\" name=\"{k}\" value=\"{WebUtility.HtmlEncode(q[k])}\">"));
                return Results.Content(
                    "<!DOCTYPE html><html><body><h1>Yandex stand-in: sign in</h1>"
                    + $"<form method=\"get\" action=\"/authorize\">{hidden}"
                    + "<p>login <input name=\"login\"> first name <input name=\"first_name\"> last name <input name=\"last_name\"></p>"
                    + "<button type=\"submit\">Sign in</button></form></body></html>",
                    "text/html; charset=utf-8");
            }

            login = login.Trim();
            string? firstName = q["first_name"];
            var code = NewSecret();
            codes[code] = new Grant(redirectUri, new Profile(
                login,
                string.IsNullOrWhiteSpace(firstName) ? login : firstName,
                q["last_name"].ToString()));

            var target = $"{redirectUri}{(redirectUri.Contains('?') ? '&' : '?')}code={code}";
            if (q.ContainsKey("state"))
                target += $"&state={Uri.EscapeDataString(q["state"].ToString())}";
            return Results.Redirect(target);
        });

        // A code is good once, for the client and redirect_uri it was issued to.
        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
                return Results.Json(new { error = "invalid_client", error_description = "Client authentication failed" }, statusCode: 401);
            if (form["grant_type"] != "authorization_code"
                || !codes.TryRemove(form["code"].ToString(), out var grant)
                || grant.RedirectUri != form["redirect_uri"])
                return Results.Json(new { error = "invalid_grant", error_description = "Code has expired or is invalid" }, statusCode: 400);

            var accessToken = NewSecret();
            tokens[accessToken] = grant.Profile;
            return Results.Json(new { access_token = accessToken, token_type = "bearer", expires_in = 31536000 });
        });

        app.MapGet("/info", (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("OAuth ", StringComparison.Ordinal) || !tokens.TryGetValue(header[6..].Trim(), out var profile))
                return Results.Unauthorized();

            return Results.Json(new
            {
                id = IdOf(profile.Login).ToString(),
                login = profile.Login,
                first_name = profile.FirstName,
                last_name = profile.LastName,
                display_name = profile.Login,
                default_avatar_id = "0/0-0",
                is_avatar_empty = true,
            });
        });

        return app;
    }

    /// <summary>The same login always gets the same id, in 1..2^40.</summary>
    private static long IdOf(string login) =>
        (long)(BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(login))) % (1UL << 40)) + 1;

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
